using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    /// <summary>
    /// One object kept in the world: not a mark to be looked at, just a record, so that
    /// the world carries everything about its marks with it.
    /// </summary>
    internal static class WorldRecord
    {
        /// <summary>
        /// These hashes are the keys already saved in worlds. Changing any of these strings orphans
        /// the values kept under the old key.
        /// </summary>
        private static readonly int Prefab = "BrasaVo_CartographerRecord".GetStableHashCode();
        private static readonly int Data = "brasavo_cartographer_marks".GetStableHashCode();
        private static readonly int SightKey = "brasavo_cartographer_sight_defaults".GetStableHashCode();
        private static readonly int MinedOutKey = "brasavo_cartographer_mined_out_copies".GetStableHashCode();
        /// <summary>
        /// Find searches only the zone around this point, so the record has to be created here and
        /// must never move.
        /// </summary>
        private static readonly Vector3 Place = new Vector3(10240f, 0f, 10240f);

        internal static int SightDefaultsGiven;

        internal static int MinedOutCopiesRead;
        internal const int CopiesReadNow = 2;

        internal static bool Trace;

        /// <summary>Reads the sight default value from the record, or 0 if there is none.</summary>
        public static void ReadSightDefaults()
        {
            // A world with no record reads as 0.
            SightDefaultsGiven = Find()?.GetInt(SightKey, 0) ?? 0;
        }

        /// <summary>Reads the mined-out copies value from the record, or 0 if there is none.</summary>
        public static void ReadMinedOutCopies()
        {
            MinedOutCopiesRead = Find()?.GetInt(MinedOutKey, 0) ?? 0;
        }

        public static void KeepMinedOutCopiesRead()
        {
            SetMinedOutCopiesRead(CopiesReadNow);
        }

        internal static void ForgetMinedOutCopiesRead()
        {
            SetMinedOutCopiesRead(0);
        }

        internal static void SetMinedOutCopiesRead(int read)
        {
            MinedOutCopiesRead = read;
            // Only the server keeps the record, and a missing one is made only to hold a value above zero.
            if (ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var hold = Find() ?? (read > 0 ? Make() : null);
            if (hold == null) return;
            hold.Set(MinedOutKey, read, false);
        }

        public static void KeepSightDefaultsGiven(int given)
        {
            SightDefaultsGiven = given;
            if (ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;

            var hold = Find() ?? Make();
            hold.Set(SightKey, given, false);
        }

        private static ZDO Make()
        {
            var hold = ZDOMan.instance.CreateNewZDO(Place, Prefab);
            hold.SetPrefab(Prefab);
            // Marked persistent so that it is saved with the world.
            hold.Persistent = true;
            // Owned by this session, as it is created.
            hold.SetOwner(ZDOMan.GetSessionID());
            return hold;
        }

        /// <summary>The record, if the world has one.</summary>
        internal static ZDO Holder => Find();

        /// <summary>
        /// The record, if the zone it is kept in holds one - matched on prefab among the
        /// objects of that zone.
        /// </summary>
        private static ZDO Find()
        {
            // With no object manager there is no loaded world to search.
            if (ZDOMan.instance == null) return null;
            var list = new List<ZDO>();
            // FindObjects is reached by reflection. The visited set is fresh on each call, so
            // every search starts from scratch.
            FindObjects(ZDOMan.instance, ZoneSystem.GetZone(Place), list, new HashSet<ZoneSystem.SectorIndex>());
            if (Trace)
                foreach (var o in list)
                    Plugin.Log.LogInfo($"WorldRecord: in the record's zone: {o.m_uid} prefab {o.GetPrefab()} (record {Prefab}) valid {o.IsValid()} at {o.GetPosition()}");
            foreach (var o in list)
                if (o != null && o.IsValid() && o.GetPrefab() == Prefab) return o;
            return null;
        }

        private delegate void FindObjectsFn(ZDOMan man, Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited);
        /// <summary>
        /// The method is looked up by name once, when the class is first used.
        /// </summary>
        private static readonly FindObjectsFn FindObjects =
            AccessTools.MethodDelegate<FindObjectsFn>(AccessTools.Method(typeof(ZDOMan), "FindObjects"));

        /// <summary>The marks the world has kept, or null if it has none.</summary>
        public static List<string> ReadLines()
        {
            // A missing or empty value means no marks, returned as null rather than an empty list.
            var bytes = Find()?.GetByteArray(Data, null);
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                using (var gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
                using (var r = new StreamReader(gz, Encoding.UTF8))
                {
                    var lines = new List<string>();
                    string line;
                    while ((line = r.ReadLine()) != null) lines.Add(line);
                    return lines;
                }
            }
            catch (Exception ex)
            {
                // Any failure to decompress or decode comes out as InvalidDataException, with the
                // original error kept as the inner exception.
                throw new InvalidDataException("the world's copy of the marks could not be read: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Keeps the world's copy of the marks. The server is the only side that writes
        /// one.
        /// </summary>
        public static void Write(string text)
        {
            // Clients return without writing, so only the server's copy changes.
            if (ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;

            var hold = Find() ?? Make();

            using (var buf = new MemoryStream())
            {
                // The gzip stream is disposed before ToArray so its trailer is in buf. leaveOpen
                // keeps buf readable afterwards.
                using (var gz = new GZipStream(buf, CompressionLevel.Optimal, true))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    gz.Write(bytes, 0, bytes.Length);
                }
                hold.Set(Data, buf.ToArray());
            }
            // The two values ride along with the marks.
            if (SightDefaultsGiven > 0) hold.Set(SightKey, SightDefaultsGiven);
            // Only values above zero are written here, so a zero never overwrites a value already
            // kept.
            if (MinedOutCopiesRead > 0) hold.Set(MinedOutKey, MinedOutCopiesRead);
        }
    }
}
