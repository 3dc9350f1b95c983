using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BrasaVo.Host
{
    /// <summary>
    /// The start: plays the loader's and the game's part. Loads the plug-ins, starts the game stand-in as a host,
    /// a dedicated server or a player joining one, runs its frames, and takes lines on standard input.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// The target frame length: 0.02 s, which is 50 frames per second.
        /// </summary>
        private const float FrameSeconds = 0.02f;
        /// <summary>
        /// The reader thread enqueues lines while the main loop dequeues them, so a concurrent
        /// queue is needed; null marks the end of input.
        /// </summary>
        private static readonly ConcurrentQueue<string> Input = new ConcurrentQueue<string>();
        /// <summary>
        /// Built once by reflection, with words matched case-insensitively. Two methods using the
        /// same word make ToDictionary throw when the type is first used.
        /// </summary>
        private static readonly Dictionary<string, (MethodInfo run, string usage)> LineMethods = typeof(Lines)
            .GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(m => m.GetCustomAttribute<LineAttribute>() != null)
            .ToDictionary(m => m.GetCustomAttribute<LineAttribute>().Word, m => (m, m.GetCustomAttribute<LineAttribute>().Usage), StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Queued lines stay unread until Time.time reaches this value; only "wait" sets it.
        /// </summary>
        private static float _waitUntil;

        public static void Say(string text) => Terminal.Print(text);

        private static int Main(string[] args)
        {
            var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every argument must start with "--", and anything else returns exit code 2. An
            // option followed by another option, or by nothing, is a flag with value "". For
            // example, "--server --port 2457" gives server "" and port "2457". A repeated option
            // keeps its last value.
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) { Say("unknown argument: " + args[i]); return 2; }
                bool flag = i + 1 >= args.Length || args[i + 1].StartsWith("--");
                o[args[i].Substring(2)] = flag ? "" : args[++i];
            }
            // Returns the default only when the option is absent; a flag that is present returns
            // "".
            string Opt(string name, string def) => o.TryGetValue(name, out string v) ? v : def;

            string dir = Path.GetFullPath(Opt("dir", "run"));
            Paths.ConfigPath = Path.Combine(dir, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            ZNet.StandInDataDir = dir;
            // Only the presence of --server matters, not its value.
            ZNet.StandInDedicated = o.ContainsKey("server");
            ZNet.StandInConnect = Opt("connect", null);
            // A port that is not a number, including the "" of a bare --port, makes int.Parse
            // throw before anything is loaded.
            ZNet.StandInPort = int.Parse(Opt("port", "2456"));
            ZNet.StandInWorld = Opt("world", "Dedicated");
            Game.StandInPlayerName = Opt("name", "Player");
            // The user id defaults to the player name.
            ZNet.StandInUserId = Opt("id", Game.StandInPlayerName);
            Localization.StandInLanguage = Opt("language", "English");
            if (o.TryGetValue("device", out string device)) SystemInfo.deviceUniqueIdentifier = device;

            string plugins = Path.GetFullPath(Opt("plugins", AppContext.BaseDirectory));
            // Only BrasaVo.*.dll files are loaded, .Tests.dll files are skipped, and the list is
            // sorted by path so the order is the same on every run.
            var assemblies = Directory.GetFiles(plugins, "BrasaVo.*.dll").Where(f => !f.EndsWith(".Tests.dll")).OrderBy(f => f).Select(Load).ToList();
            Chainloader.Load(assemblies);

            var main = new GameObject("_GameMain");
            // While the object is inactive, the Awake of ObjectDB and ZNetScene is held back until
            // SetActive(true), after the content methods have filled them.
            main.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(main);
            var db = main.AddComponent<ObjectDB>();
            var scene = main.AddComponent<ZNetScene>();
            // Every [Content] method is called with exactly (ObjectDB, ZNetScene), so each must
            // take those two parameters in that order.
            foreach (MethodInfo content in typeof(Lines).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                         .Where(m => m.GetCustomAttribute<ContentAttribute>() != null))
                content.Invoke(null, new object[] { db, scene });
            main.SetActive(true);
            // Localization.instance is read only for the effect of reading it, which makes it
            // exist before the session objects are created.
            _ = Localization.instance;
            new GameObject("_Console", typeof(Console));
            new GameObject("_Session", typeof(ZoneSystem), typeof(MessageHud), typeof(ZNet), typeof(Game));
            new GameObject("_Env", typeof(EnvMan));
            // A dedicated server gets no map, HUD or text input.
            if (!ZNet.StandInDedicated) new GameObject("_Hud", typeof(Minimap), typeof(Hud), typeof(TextInput));

            // IsBackground keeps this thread from holding the process open while it is blocked in
            // ReadLine.
            new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null) Input.Enqueue(line);
                Input.Enqueue(null);
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            double last = 0;
            while (true)
            {
                // Worked example: a frame that starts 0.005 s after the last one advances the game
                // by 0.02 s, and one that starts 0.3 s after advances it by 0.1 s.
                double frameStart = clock.Elapsed.TotalSeconds;
                // The game's time follows the clock, as the engine's does (a slow frame is a long one, up to 0.1 s).
                StandIn.Frame((float)Math.Min(Math.Max(frameStart - last, FrameSeconds), 0.1));
                last = frameStart;
                if (Application.QuitRequested) return Quit();
                // Many lines can run in one frame. After "wait 2", _waitUntil moves 2 s ahead and
                // this loop stops taking lines until Time.time catches up, while new lines keep
                // queueing.
                while (Time.time >= _waitUntil && Input.TryDequeue(out string line))
                {
                    if (line == null) return Quit();
                    if (!Run(line.Trim())) return Quit();
                }
                // Sleeps for whatever is left of the 0.02 s; a frame that ran over does not sleep.
                double left = FrameSeconds - (clock.Elapsed.TotalSeconds - frameStart);
                if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
            }
        }

        private static Assembly Load(string path)
        {
            // Loading by the file's assembly name goes through normal binding first; if that
            // throws, LoadFrom loads the assembly from its path.
            try { return Assembly.Load(AssemblyName.GetAssemblyName(path)); }
            catch (Exception) { return Assembly.LoadFrom(path); }
        }

        /// <summary>One line: the host's own, a part's stand-in line, or a line for the game's console.</summary>
        private static bool Run(string line)
        {
            // Empty lines and lines starting with "#" are skipped without being echoed.
            if (line.Length == 0 || line.StartsWith("#")) return true;
            Say("> " + line);
            // Run receives a trimmed line that is not empty, so words[0] always exists.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0].ToLowerInvariant())
            {
                case "quit": return false;
                case "wait":
                    // The seconds are parsed with the invariant culture, so "0.5" reads the same
                    // on every machine; with no number, the wait is 1 s.
                    _waitUntil = Time.time + float.Parse(words.Length > 1 ? words[1] : "1", System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                case "save":
                    if (ZNet.instance != null && ZNet.instance.IsServer()) ZNet.instance.Save(true);
                    else Say("only the server saves the world");
                    return true;
                case "lines":
                    Say("quit | wait SECONDS | save | lines | a console line (help lists them)");
                    foreach (var l in LineMethods.Values) Say(l.usage);
                    return true;
            }
            // Host words are matched first, so a [Line] method named "quit", "wait", "save" or
            // "lines" is never reached.
            if (LineMethods.TryGetValue(words[0], out var method))
            {
                // Invoke wraps any exception a line throws, so only its message is printed and the
                // loop keeps running.
                try { method.run.Invoke(null, new object[] { words }); }
                catch (TargetInvocationException e) { Say("error: " + e.InnerException?.Message); }
                return true;
            }
            // Any line that is not a host word or a [Line] word goes whole, original case
            // included, to the game's console.
            Console.instance.TryRunCommand(line);
            return true;
        }

        private static int Quit()
        {
            Say("Quitting");
            // Only a server saves the world, and it does so before the session object is
            // destroyed.
            if (ZNet.instance != null && ZNet.instance.IsServer()) ZNet.instance.Save(true);
            // The session ends before the plug-ins go, as the game's does.
            if (ZNet.instance != null) UnityEngine.Object.DestroyImmediate(ZNet.instance.gameObject);
            StandIn.Quit();
            return 0;
        }
    }

    /// <summary>The parts' stand-in lines (Lines.Part.cs files).</summary>
    internal static partial class Lines { }
}
