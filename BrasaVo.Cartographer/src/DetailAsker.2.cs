using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    // ---------------------------------------------------------------------------
    // The client's asking for detail: of the tiles the map is showing, the ones this machine
    // has nothing for and whose ground has been explored are asked of the server, nearest
    // first. A tile asked for is not asked for again until a while has passed.
    #region == DetailAsker ==
    internal static class DetailAsker
    {
        // How many tiles across a look may span before it is left alone, and how long before a
        // tile that has not come is asked for again.
        private const int MostAcross = 40;
        private const float AskAgain = 30f;

        // Tiles this client has already asked for, and when.
        private static readonly Dictionary<long, float> AskedAt = new Dictionary<long, float>();
        private static float _nextSend;

        // How many tiles have been asked for, for whoever is reading the numbers.
        public static int Asked { get; private set; }

        // Asks for the explored tiles in the given range that this machine has nothing for,
        // nearest first and a message's worth at a time.
        //    middle: what the distances are measured from.
        public static void Look(int x0, int z0, int x1, int z1, Vector3 middle, Minimap map)
        {
            // Throttled to one ask every half second, and a view wider than MostAcross tiles
            // either way asks nothing at all.
            if (Time.unscaledTime < _nextSend || x1 - x0 > MostAcross || z1 - z0 > MostAcross)
            {
                return;
            }
            _nextSend = Time.unscaledTime + 0.5f;
            ToAsk.Clear();
            for (int tx = x0; tx <= x1; tx++)
            {
                for (int tz = z0; tz <= z1; tz++)
                {
                    long key = Detail.Key(tx, tz);
                    // Empty tiles are skipped too, or ground answered as empty would be asked for
                    // every AskAgain seconds.
                    if (DetailTiles.All.ContainsKey(key) || DetailTiles.Empty.Contains(key))
                    {
                        continue;    // this machine has something for it - an empty tile is an
                                     // answer like any other
                    }
                    float when;
                    // The timestamp is only set for keys actually sent, so tiles left out by the
                    // 64 cap are asked for on a later call.
                    if (AskedAt.TryGetValue(key, out when) && Time.unscaledTime - when < AskAgain)
                    {
                        continue;    // asked for not long ago
                    }
                    if (!Explored(tx, tz, map))
                    {
                        continue;
                    }
                    Vector3 at = Detail.Centre(tx, tz);
                    // Squared distance in the x-z plane is enough for ordering nearest first and
                    // avoids a square root.
                    ToAsk.Add(new ValueTuple<long, float>(key,
                        (at.x - middle.x) * (at.x - middle.x) + (at.z - middle.z) * (at.z - middle.z)));
                }
            }
            if (ToAsk.Count == 0)
            {
                return;
            }
            ToAsk.Sort(delegate(ValueTuple<long, float> a, ValueTuple<long, float> b) { return a.Item2.CompareTo(b.Item2); });

            List<long> keys = new List<long>();
            // At most 64 keys in one message; the server keeps up to 4096 asks per client.
            for (int i = 0; i < ToAsk.Count && keys.Count < 64; i++)
            {
                keys.Add(ToAsk[i].Item1);
                AskedAt[ToAsk[i].Item1] = Time.unscaledTime;
            }
            Asked += keys.Count;
            Net.AskTiles(keys);
        }

        /// <summary>
        /// Reused between calls to spare an allocation every half second; only touched on the main
        /// thread.
        /// </summary>
        private static readonly List<ValueTuple<long, float>> ToAsk = new List<ValueTuple<long, float>>();

        // Whether a tile is worth asking for: its centre or any of its corners has been
        // explored.
        private static bool Explored(int x, int z, Minimap map)
        {
            Vector3 at = Detail.Centre(x, z);
            // Offsets of 16 either side of the centre; a tile only partly explored still counts if
            // one of these points is.
            float inset = 16f;
            return Client.IsExplored(at, map) ||
                   Client.IsExplored(at + new Vector3(-inset, 0f, -inset), map) ||
                   Client.IsExplored(at + new Vector3(inset, 0f, -inset), map) ||
                   Client.IsExplored(at + new Vector3(-inset, 0f, inset), map) ||
                   Client.IsExplored(at + new Vector3(inset, 0f, inset), map);
        }

        // Forgets what has been asked for, so that everything is asked for afresh.
        public static void Clear()
        {
            AskedAt.Clear();
            Asked = 0;
        }
    }
    #endregion
}
