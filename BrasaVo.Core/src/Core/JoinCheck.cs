using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Core
{
    /// <summary>
    /// On a dedicated server, compares each joining player's mods with the
    /// server's own (less NotRequired): with RequireMods on, a player who
    /// lacks one or has an older version is turned away and told why; off,
    /// the server only logs whom it would turn away. joincheck.txt in the
    /// config folder, first line on or off, switches it. A player's game
    /// sends its list as it connects.
    /// </summary>
    internal static class JoinCheck
    {
        private const string RpcMods = "BrasaVo_JoinCheckMods";
        /// <summary>Seconds a joining player has to send their list; one without BrasaVo Core sends none.</summary>
        private const float Patience = 10f;

        public static Setting<bool> RequireMods;
        public static Setting<string> NotRequired;

        internal struct Mod
        {
            public string Guid, Name, Version;
        }

        private static readonly Dictionary<ZNetPeer, float> Waiting = new Dictionary<ZNetPeer, float>();
        private static float _nextLook;
        private static bool _started;

        public static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
                postfix: new HarmonyMethod(typeof(JoinCheck), nameof(AfterNewConnection)));
        }

        private static void AfterNewConnection(ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(RpcMods, OnMods);
            if (ZNet.instance.IsServer())
            {
                if (ZNet.instance.IsDedicated()) Waiting[peer] = Time.realtimeSinceStartup;
                return;
            }
            var pkg = new ZPackage();
            List<Mod> mine = Mine().ToList();
            pkg.Write(mine.Count);
            foreach (Mod m in mine) { pkg.Write(m.Guid); pkg.Write(m.Name); pkg.Write(m.Version); }
            peer.m_rpc.Invoke(RpcMods, pkg);
        }

        private static IEnumerable<Mod> Mine() => Chainloader.PluginInfos.Values.Select(p => new Mod
            { Guid = p.Metadata.GUID, Name = p.Metadata.Name, Version = p.Metadata.Version.ToString() });

        // On the server: the list a joining player sent.
        private static void OnMods(ZRpc rpc, ZPackage pkg)
        {
            ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
            if (peer == null || !ZNet.instance.IsDedicated()) return;
            Waiting.Remove(peer);
            var theirs = new List<Mod>();
            for (int i = pkg.ReadInt(); i > 0; i--) theirs.Add(new Mod { Guid = pkg.ReadString(), Name = pkg.ReadString(), Version = pkg.ReadString() });
            Judge(peer, theirs);
        }

        private static void Judge(ZNetPeer peer, List<Mod> theirs)
        {
            List<string> lacking = Lacking(Mine(), theirs, NotRequired?.Value);
            string who = string.IsNullOrEmpty(peer.m_playerName) ? peer.m_socket.GetHostName() : peer.m_playerName;
            if (lacking.Count == 0)
            {
                CorePlugin.Log.LogInfo($"Join check: {who} has every mod this server needs");
                return;
            }
            string reason = "This server needs these mods: " + string.Join(", ", lacking);
            if (RequireMods != null && RequireMods.Value)
            {
                CorePlugin.Log.LogWarning($"Join check: turned away {who}: {reason}");
                ZNet.instance.Disconnect(peer, reason);
            }
            else CorePlugin.Log.LogInfo($"Join check: would turn away {who} (RequireMods is off): {reason}");
        }

        /// <summary>
        /// The server's mods, less those NotRequired names by GUID or name, that the player lacks or has
        /// in an older version, each as it is told to them.
        /// </summary>
        internal static List<string> Lacking(IEnumerable<Mod> server, IEnumerable<Mod> player, string notRequired)
        {
            var exempt = new HashSet<string>((notRequired ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            var lacking = new List<string>();
            foreach (Mod need in server)
            {
                if (exempt.Contains(need.Guid) || exempt.Contains(need.Name)) continue;
                Mod? has = player.Where(m => string.Equals(m.Guid, need.Guid, StringComparison.OrdinalIgnoreCase)).Cast<Mod?>().FirstOrDefault();
                if (has == null) lacking.Add($"{need.Name} {need.Version} (missing)");
                else if (Version.TryParse(has.Value.Version, out Version v) && Version.TryParse(need.Version, out Version w) && v < w)
                    lacking.Add($"{need.Name} {need.Version} (you have {has.Value.Version})");
            }
            return lacking;
        }

        public static void ServerStarted()
        {
            if (ZNet.instance == null || !ZNet.instance.IsDedicated()) return;
            _started = true;
            Waiting.Clear();
            SettingChanged();
        }

        public static void SettingChanged()
        {
            if (!_started) return;
            List<string> needed = Lacking(Mine(), Enumerable.Empty<Mod>(), NotRequired?.Value);
            CorePlugin.Log.LogInfo("Join check: " + (RequireMods.Value ? "on" : "off, only logged")
                + "; players need: " + (needed.Count == 0 ? "nothing" : string.Join(", ", needed.Select(n => n.Replace(" (missing)", "")))));
        }

        public static void Tick(float now)
        {
            foreach (KeyValuePair<ZNetPeer, float> wait in Waiting.ToList())
            {
                if (!ZNet.instance.GetPeers().Contains(wait.Key)) Waiting.Remove(wait.Key);
                else if (now - wait.Value > Patience)
                {
                    Waiting.Remove(wait.Key);
                    Judge(wait.Key, new List<Mod>());
                }
            }
            if (now < _nextLook) return;
            _nextLook = now + 2f;
            string file = Path.Combine(Paths.ConfigPath, "BrasaVo.Core", "joincheck.txt");
            if (!File.Exists(file)) return;
            string first = File.ReadAllLines(file).FirstOrDefault()?.Trim().ToLowerInvariant() ?? "";
            File.Delete(file);
            if (first != "on" && first != "off")
            {
                CorePlugin.Log.LogWarning("Join check: joincheck.txt should say on or off, not: " + first);
                return;
            }
            RequireMods.TrySetFromText(first == "on" ? "true" : "false", out _);
        }

        /// <summary>What an admin changing a setting should know about the join check; never null.</summary>
        public static IEnumerable<string> WarningsAbout(SettingBase setting)
        {
            if (setting != RequireMods && setting != NotRequired) yield break;
            if (ZNet.instance == null || !ZNet.instance.IsDedicated())
                yield return "The join check runs only on a dedicated server.";
            else yield return "The join check uses this for players who join from now on.";
        }
    }
}
