/*
 * Keeps one persistent world object as the home for gzip-compressed UTF-8 mark text and a
 * sight-defaults count. The object is identified by its prefab hash in the zone around a fixed
 * position. Find scans that zone on each call through a reflected ZDOMan.FindObjects and returns
 * the first valid ZDO with the record's prefab; Make creates one when a server write finds none.
 * ReadLines and ReadSightDefaults read through Find, while Write and KeepSightDefaultsGiven change
 * the object only on the server. A Harmony prefix calls Server.SaveIntoWorld before each
 * ZNet.SaveWorld.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    // One ZDO per world that carries the server's marks, stored compressed at one fixed place
    // together with the count of sight defaults the world was given
    internal static class WorldRecord
    {
        private static readonly int Prefab = "BrasaVo_CartographerRecord".GetStableHashCode();
        private static readonly int Data = "brasavo_cartographer_marks".GetStableHashCode();
        private static readonly int SightKey = "brasavo_cartographer_sight_defaults".GetStableHashCode();
        private static readonly Vector3 Place = new Vector3(10240f, 0f, 10240f);
        /// <summary>
        /// Bound once through reflection, so a missing or renamed FindObjects method fails when the
        /// class is first used.
        /// </summary>
        private static readonly FindObjectsFn FindObjects = AccessTools.MethodDelegate<FindObjectsFn>(
            AccessTools.Method(typeof(ZDOMan), "FindObjects"));

        private delegate void FindObjectsFn(ZDOMan man, Vector2s sector, List<ZDO> objects,
            HashSet<ZoneSystem.SectorIndex> visited);

        // how many sight defaults the world was last given
        internal static int SightDefaultsGiven;

        /// <summary>
        /// When set, Find logs every object it sees in the record's zone.
        /// </summary>
        internal static bool Trace;

        public static void ReadSightDefaults()
        {
            // Falls back to 0 when there is no ZDOMan, no record, or no stored count.
            SightDefaultsGiven = Find()?.GetInt(SightKey) ?? 0;
        }

        public static void KeepSightDefaultsGiven(int given)
        {
            // The field is updated on every peer, but the world object is created or changed only
            // on the server.
            SightDefaultsGiven = given;
            if (ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            var zdo = Find() ?? Make();
            zdo.Set(SightKey, given);
        }

        private static ZDO Make()
        {
            // The prefab is set again, and the object is made persistent and owned by this
            // session, so it is saved with the world.
            var zdo = ZDOMan.instance.CreateNewZDO(Place, Prefab);
            zdo.SetPrefab(Prefab);
            zdo.Persistent = true;
            zdo.SetOwner(ZDOMan.GetSessionID());
            return zdo;
        }

        internal static ZDO Holder { get { return Find(); } }

        private static ZDO Find()
        {
            if (ZDOMan.instance == null) { return null; }
            var objects = new List<ZDO>();
            // Only the zone containing Place is searched, so a record moved elsewhere would not be
            // found.
            FindObjects(ZDOMan.instance, ZoneSystem.GetZone(Place), objects,
                new HashSet<ZoneSystem.SectorIndex>());
            if (Trace)
            {
                foreach (var o in objects)
                {
                    Plugin.Log.LogInfo(
                        $"WorldRecord: in the record's zone: {o.m_uid} prefab {o.GetPrefab()} (record {Prefab}) valid {o.IsValid()} at {o.GetPosition()}");
                }
            }
            foreach (var o in objects)
            {
                if (o != null && o.IsValid() && o.GetPrefab() == Prefab) { return o; }
            }
            return null;
        }

        // what the world has set down, or none at all, and THROWN when a record is there that will
        // not read, rather than read as nothing
        public static List<string> ReadLines()
        {
            var bytes = Find()?.GetByteArray(Data);
            // An empty byte array counts the same as no record.
            if (bytes == null || bytes.Length == 0) { return null; }
            try
            {
                using (var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
                using (var reader = new StreamReader(gzip, Encoding.UTF8))
                {
                    var lines = new List<string>();
                    string line;
                    while ((line = reader.ReadLine()) != null) { lines.Add(line); }
                    return lines;
                }
            }
            catch (System.Exception e)
            {
                // Decompression or decoding errors are rethrown as InvalidDataException, keeping
                // the cause as the inner exception.
                throw new InvalidDataException("the world's copy of the marks could not be read: " + e.Message, e);
            }
        }

        public static void Write(string text)
        {
            if (ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            var zdo = Find() ?? Make();
            using (var stream = new MemoryStream())
            {
                // leaveOpen lets the outer stream outlive the gzip stream, whose disposal writes
                // the gzip footer before ToArray is read.
                using (var gzip = new GZipStream(stream, CompressionLevel.Optimal, true))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    gzip.Write(bytes, 0, bytes.Length);
                }
                zdo.Set(Data, stream.ToArray());
            }
            // A count of 0 is not written, so it never overwrites a count already stored.
            if (SightDefaultsGiven > 0) { zdo.Set(SightKey, SightDefaultsGiven); }
        }
    }

    // the marks go into the world's record right before the world is saved
    [HarmonyPatch(typeof(ZNet), "SaveWorld")]
    static class SaveWorldWithMarks
    {
        /// <summary>
        /// Harmony runs this before each ZNet.SaveWorld call, so whatever SaveIntoWorld sets is in
        /// place when the save is written.
        /// </summary>
        static void Prefix()
        {
            Server.SaveIntoWorld();
        }
    }
}
