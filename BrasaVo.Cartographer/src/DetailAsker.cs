using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    // What the client asks its server for: every explored tile in view that it has no detail of
    // yet, nearest to the middle of the view first.
    internal static class DetailAsker
    {
        /// <summary>
        /// A running count of the keys asked for, reset by Clear.
        /// </summary>
        public static int Asked { get; private set; }

        // The widest view, in tiles, that is asked about at all.
        private const int MostAcross = 40;

        // How soon a tile that has been asked for and not arrived is asked for again.
        private const float AskAgain = 30f;

        /// <summary>
        /// Asks go out at most once every half second.
        /// </summary>
        private static float _nextSend;

        /// <summary>
        /// When each tile was last asked for. Only Clear drops entries, so a tile that never
        /// arrives is asked for again only after AskAgain seconds.
        /// </summary>
        private static readonly Dictionary<long, float> AskedAt = new Dictionary<long, float>();

        private static readonly List<(long Key, float Distance)> ToAsk = new List<(long, float)>();

        /// <summary>
        /// x0 to x1 and z0 to z1 are inclusive tile bounds. A view wider than MostAcross on either
        /// axis asks nothing; 40 across still means up to 41 x 41 = 1681 tiles scanned.
        /// </summary>
        public static void Look(int x0, int z0, int x1, int z1, Vector3 middle, Minimap map)
        {
            float now = Time.unscaledTime;
            if (now < _nextSend || x1 - x0 > MostAcross || z1 - z0 > MostAcross)
            {
                return;
            }
            _nextSend = now + 0.5f;
            ToAsk.Clear();
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    var key = Detail.Key(x, z);
                    if (DetailTiles.All.ContainsKey(key) || DetailTiles.Empty.Contains(key))
                    {
                        continue;
                    }
                    if (AskedAt.TryGetValue(key, out var asked) && now - asked < AskAgain)
                    {
                        continue;
                    }
                    if (!Explored(x, z, map))
                    {
                        continue;
                    }
                    var c = Detail.Centre(x, z);
                    // Squared distance on the ground plane, which orders the same as the true
                    // distance without a square root.
                    ToAsk.Add((key, (c.x - middle.x) * (c.x - middle.x) + (c.z - middle.z) * (c.z - middle.z)));
                }
            }
            if (ToAsk.Count == 0)
            {
                return;
            }
            // The nearest first: when an answer is cut short, what arrived is what is close to
            // where the player is looking.
            ToAsk.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            var keys = new List<long>();
            // At most 64 keys go in one ask. The rest are not marked as asked, so they are picked
            // up by the next call half a second later.
            for (int i = 0; i < ToAsk.Count && keys.Count < 64; i++)
            {
                keys.Add(ToAsk[i].Key);
                AskedAt[ToAsk[i].Key] = now;
            }
            Asked += keys.Count;
            Net.AskTiles(keys);
        }

        // Whether any of five points across the tile has been explored - the middle, and four
        // points 16 metres from it along each diagonal.
        private static bool Explored(int x, int z, Minimap map)
        {
            var c = Detail.Centre(x, z);
            const float r = 16f;
            return Client.IsExplored(c, map)
                || Client.IsExplored(c + new Vector3(-r, 0, -r), map)
                || Client.IsExplored(c + new Vector3(r, 0, -r), map)
                || Client.IsExplored(c + new Vector3(-r, 0, r), map)
                || Client.IsExplored(c + new Vector3(r, 0, r), map);
        }

        public static void Clear()
        {
            AskedAt.Clear();
            Asked = 0;
        }
    }
}
