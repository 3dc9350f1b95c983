/*
 * Loads the core plugin into the test process once and builds a minimal hosted session around it.
 * Every logged line is collected in Log for assertions.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.Tests
{
    /// <summary>Core loaded in the test's own process, as the loader loads it, with a hosted session.</summary>
    public static class InProcess
    {
        public static readonly List<string> Log = new List<string>();
        public static readonly List<Role> ReadyRoles = new List<Role>();
        private static bool _started;

        public static void Start()
        {
            // Several tests call Start, and the flag makes every call after the first return at
            // once.
            if (_started) return;
            _started = true;
            ManualLogSource.Logged += line => { lock (Log) Log.Add(line); };
            string dir = HostProcess.NewDir();
            // Config files and the session's data directory and port point at a fresh temp
            // directory and a free port, so nothing clashes with other runs.
            Paths.ConfigPath = Path.Combine(dir, "config");
            ZNet.StandInDataDir = dir;
            ZNet.StandInPort = HostProcess.FreePort();
            BepInEx.Bootstrap.Chainloader.Load(new[] { typeof(CorePlugin).Assembly });
            CorePlugin.Ready += ReadyRoles.Add;
            var main = new GameObject("_GameMain", typeof(ZNetScene));
            new GameObject("_Console", typeof(global::Console));
            new GameObject("_Session", typeof(ZoneSystem), typeof(MessageHud), typeof(ZNet), typeof(global::Game));
            StandIn.Frame(0.02f);
        }
    }
}
