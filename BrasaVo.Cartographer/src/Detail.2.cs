using UnityEngine;

namespace BrasaVo.Cartographer
{
    /// The tile grid: the size of a tile on the ground and in pixels, and the keys
    /// of its cells.
    internal static class Detail
    {
        /// One tile on the grid; its edge on the ground.
        public const float TileSize = 32f;

        /// Pixels along a tile's edge, and ground units per pixel.
        public const int Pixels = 64;
        /// <summary>
        /// 32 ground units across 64 pixels gives 0.5 per pixel.
        /// </summary>
        public const float PixelSize = 0.5f;

        /// The tile's centre on the ground, from its grid cell.
        public static Vector3 Centre(int x, int z) => new Vector3((x + 0.5f) * TileSize, 0f, (z + 0.5f) * TileSize);

        /// The grid cell a point is in.
        public static (int x, int z) TileOf(Vector3 p)
            => (Mathf.FloorToInt(p.x / TileSize), Mathf.FloorToInt(p.z / TileSize));

        /// A grid cell packed into one key, and back.
        public static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
        /// <summary>
        /// The high 32 bits hold x, sign kept by the arithmetic shift.
        /// </summary>
        public static int KeyX(long key) => (int)(key >> 32);
        /// <summary>
        /// z was stored as unsigned to keep its sign bits out of x; casting back restores
        /// negatives.
        /// </summary>
        public static int KeyZ(long key) => (int)(uint)key;

        /// The inner part of a tile, as fractions of its edge.
        public static Rect Own => new Rect(0.1f, 0.1f, 0.8f, 0.8f);

        /// Pixels of overlap at every edge.
        public const int Overlap = 8;

        /// A tile's picture with its overlap on both sides.
        public const int Painted = Pixels + 2 * Overlap;

        public const uint Style = 20u;
        public const uint StyleMask = 0xFFu;
    }
}
