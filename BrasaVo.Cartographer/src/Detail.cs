/*
 * Tile-grid helpers: the world is split into 32-unit tiles, each sampled 64 a side, half a unit
 * per sample. They pack tile coordinates into one long key and back, and find a point's tile and a
 * tile's centre.
 */
using UnityEngine;

namespace BrasaVo.Cartographer
{
    internal static class Detail
    {
        public const float TileSize = 32f;     // world size of a tile
        public const int Pixels = 64;          // samples a side
        public const int Overlap = 8;
        public const int Painted = 80;         // overlap included
        public const float PixelSize = TileSize / Pixels;
        public const uint Style = 20u;

        public const uint StyleMask = 255u;

        public static Rect Own { get { return new Rect(.1f, .1f, .8f, .8f); } }

        /// <summary>
        /// x goes in the high 32 bits and z, as unsigned, in the low 32. KeyZ turns the stored
        /// 0xFFFFFFFF back into -1.
        /// </summary>
        public static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }
        public static int KeyX(long key) { return (int)(key >> 32); }
        public static int KeyZ(long key) { return (int)(uint)key; }

        public static (int x, int z) TileOf(Vector3 p)
        {
            return (Mathf.FloorToInt(p.x / TileSize), Mathf.FloorToInt(p.z / TileSize));
        }

        public static Vector3 Centre(int x, int z) { return new Vector3((x + .5f) * TileSize, 0f, (z + .5f) * TileSize); }
    }
}
