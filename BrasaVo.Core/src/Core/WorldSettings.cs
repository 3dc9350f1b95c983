using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Core
{
    /// <summary>
    /// A world's own server settings, kept as text in a persistent object
    /// of the world, so they are saved and loaded with it.
    /// </summary>
    internal static class WorldSettings
    {
        private static readonly int Prefab = "BrasaVo_SettingsRecord".GetStableHashCode();
        private static readonly int Data = "brasavo_settings".GetStableHashCode();
        /// <summary>
        /// A fixed spot far out in the world, so the record is always looked up in the same zone.
        /// </summary>
        private static readonly Vector3 Place = new Vector3(-10240f, 0f, 10240f);
        private static readonly FindObjectsFn FindObjects =
            AccessTools.MethodDelegate<FindObjectsFn>(AccessTools.Method(typeof(ZDOMan), "FindObjects"));

        public static bool Active { get; private set; }
        /// <summary>
        /// Server-owned settings the world does not keep; they stay with
        /// this computer.
        /// </summary>
        internal static readonly HashSet<string> HostOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> OtherComputers = new List<string>();

        private static IEnumerable<SettingBase> Kept => Settings.ServerOwned.Where(s => !HostOnly.Contains(s.FullName));
        private static bool Hosting => ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null;

        private delegate void FindObjectsFn(ZDOMan man, Vector2s sector, List<ZDO> objects,
            HashSet<ZoneSystem.SectorIndex> visited);

        private static ZDO Find()
        {
            if (ZDOMan.instance == null) return null;
            var found = new List<ZDO>();
            FindObjects(ZDOMan.instance, ZoneSystem.GetZone(Place), found,
                new HashSet<ZoneSystem.SectorIndex>());
            // The first valid object with the record's prefab is taken; any others in that zone
            // are ignored.
            return found.FirstOrDefault(z => z != null && z.IsValid() && z.GetPrefab() == Prefab);
        }

        public static void Load()
        {
            // Cleared first, so records from another world are never written into this one.
            OtherComputers.Clear();
            if (!Hosting) return;
            Active = true;
            // A missing record and an empty one are treated alike, as a world with no settings
            // yet.
            var text = Find()?.GetString(Data, "") ?? "";
            if (text.Length == 0)
            {
                CorePlugin.Log.LogInfo("BrasaVo: this world keeps no settings yet: it takes this computer's, and keeps them from its next save");
                foreach (var s in Kept) s.ApplyRemoteText(s.LocalText);
                return;
            }
            var mine = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var theirs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // This computer's own records are "@id", a tab, then "name=value"; the tab ends the
            // id, so one id cannot match as a prefix of another.
            var ours = "@" + Computer.Id + "\t";
            foreach (var line in text.Split('\n'))
            {
                if (line.StartsWith("@"))
                {
                    // What a computer's own settings file said when it
                    // last saved this world: this computer's lines are
                    // read, the others are kept to be written back.
                    if (line.StartsWith(ours)) Split(line.Substring(ours.Length), theirs);
                    else OtherComputers.Add(line);
                    continue;
                }
                Split(line, mine);
            }
            var changed = new List<string>();
            var fromLocal = new List<string>();
            foreach (var s in Kept)
            {
                // A setting the world does not hold takes this computer's value.
                var remote = mine.TryGetValue(s.FullName, out var v) ? v : s.LocalText;
                // When this computer's settings file has changed since it
                // last saved this world, the file's value wins over the
                // world's.
                if (remote != s.LocalText && theirs.TryGetValue(s.FullName, out var was) && was != s.LocalText)
                {
                    fromLocal.Add($"{s.ShortName} {s.LocalText} (was {remote})");
                    remote = s.LocalText;
                }
                else if (remote != s.LocalText) changed.Add($"{s.ShortName} {remote} (this computer: {s.LocalText})");
                s.ApplyRemoteText(remote);
            }
            CorePlugin.Log.LogInfo($"BrasaVo: this world's own settings are in force ({mine.Count} kept in it)"
                + (changed.Count > 0 ? "; different from this computer's: " + string.Join(", ", changed) : "")
                + (fromLocal.Count > 0 ? "; changed in this computer's settings file since, so changed for the world: " + string.Join(", ", fromLocal) : ""));
        }

        private static void Split(string line, Dictionary<string, string> into)
        {
            int eq = line.IndexOf('=');
            // A line with no '=' or with an empty name is skipped; a later duplicate name
            // overwrites an earlier one.
            if (eq > 0) into[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }

        public static void Unload()
        {
            Active = false;
        }

        /// <summary>
        /// A server setting changed on the host: the world takes it unless
        /// it is host-only, and the values are sent out again.
        /// </summary>
        public static void LocalChanged(SettingBase s)
        {
            // Acts only while a world's settings are loaded on the hosting instance, and only for
            // server-scoped settings.
            if (!Active || !Hosting || s.Scope != Scope.Server) return;
            if (!HostOnly.Contains(s.FullName)) s.ApplyRemoteText(s.LocalText);
            ConfigSync.BroadcastValues();
        }

        public static void Save()
        {
            if (!Active || !Hosting) return;
            var sb = new StringBuilder();
            // The world's values come first, one "name=value" per line, as Load reads them back.
            foreach (var s in Kept) sb.Append(s.FullName).Append('=').Append(s.ValueText).Append('\n');
            // Then what this computer's own settings file says, so a later
            // edit to that file can be told apart from the world's value;
            // other computers' records are written back unchanged.
            foreach (var s in Kept) sb.Append('@').Append(Computer.Id).Append('\t').Append(s.FullName).Append('=').Append(s.LocalText).Append('\n');
            foreach (var s in OtherComputers) sb.Append(s).Append('\n');
            var z = Find();
            if (z == null)
            {
                // Created only when no record exists; marked persistent and owned by this session
                // so it is written with the save.
                z = ZDOMan.instance.CreateNewZDO(Place, Prefab);
                z.SetPrefab(Prefab);
                z.Persistent = true;
                z.SetOwner(ZDOMan.GetSessionID());
            }
            z.Set(Data, sb.ToString());
        }

        internal static ZDO Holder => Find();
    }
}
