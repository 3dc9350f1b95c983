/*
 * Answers height and paint questions about the world's ground, zone by zone. ZoneOf caches each
 * 64-unit zone's four corner biomes, and Vertex caches the zone's generated base heights on
 * demand. Made looks for the zone's terrain object among the objects FindObjects returns and reads
 * its GroundData. With that, HeightAt adds the terrain's level and smooth offsets to the base
 * heights, and Cultivated compares the paint mask against the biome's own colour. HeightAt,
 * Cultivated and TerrainRevision first call CheckWorld, which drops every cache when the generator
 * instance changes.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    /// <summary>
    /// The map's ground: each zone's height and paint, read from the zone's own
    /// terrain object where one is found, and otherwise from the heights the
    /// world generator builds the world from.
    /// </summary>
    internal static class Ground
    {
        /// <summary>
        /// One world unit per grid cell. Pitch is 65 because 64 cells along a side have 65
        /// vertices.
        /// </summary>
        private const int Width = 64;
        private const int Pitch = Width + 1;
        /// <summary>
        /// When the cache reaches this many zones it is emptied completely before the next zone is
        /// added.
        /// </summary>
        private const int MostZones = 1024;
        /// <summary>
        /// Compared with each object's prefab hash to find a zone's terrain object.
        /// </summary>
        private static readonly int TerrainPrefab = "_TerrainCompiler".GetStableHashCode();
        private static readonly Dictionary<Vector2s, Zone> Zones = new Dictionary<Vector2s, Zone>();

        // FindObjects is private, so it is reached through a delegate.
        private delegate void FindObjectsFn(ZDOMan man, Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited);
        private static readonly FindObjectsFn FindObjects = AccessTools.MethodDelegate<FindObjectsFn>(AccessTools.Method(typeof(ZDOMan), "FindObjects"));
        /// <summary>
        /// Scratch collections shared by Made and ObjectsIn. Each is emptied before a search so no
        /// earlier results carry over.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();

        /// <summary>
        /// The generator the cached data was built from. It is compared by reference.
        /// </summary>
        private static WorldGenerator _world;

        /// <summary>
        /// B0 is the biome at the zone's minimum corner, B1 one zone width along x, B2 along z and
        /// B3 along both. Base holds 65 * 65 base heights, with NaN meaning not yet computed.
        /// </summary>
        private sealed class Zone
        {
            public Heightmap.Biome B0;
            public Heightmap.Biome B1;
            public Heightmap.Biome B2;
            public Heightmap.Biome B3;
            public float[] Base;
            public ZDO Terrain;
            /// <summary>
            /// MinValue makes the first Made call search at once.
            /// </summary>
            public float TerrainCheckedAt = float.MinValue;
        }

        public static void Clear()
        {
            // The zone cache and the two other caches named here are emptied together.
            Zones.Clear();
            Burial.Clear();
            TilePainter.GroundData.Clear();
        }

        /// <summary>The caches are per world, so they are thrown away when the world is.</summary>
        internal static void CheckWorld()
        {
            WorldGenerator world = WorldGenerator.instance;
            if (world == _world)
            {
                return;
            }

            _world = world;
            Clear();
        }

        /// <summary>The ground of a zone changed: its terrain object is looked for again on the next read.</summary>
        public static void Forget(Vector2s zone)
        {
            // A zone that is not cached needs nothing, because it searches for its terrain when it
            // is built.
            if (Zones.TryGetValue(zone, out Zone held))
            {
                held.TerrainCheckedAt = float.MinValue;
            }
        }

        internal static void ObjectsIn(Vector2s zone, List<ZDO> into)
        {
            if (ZDOMan.instance == null)
            {
                return;
            }

            // Only Visited is emptied here; results are appended to the caller's list.
            Visited.Clear();
            FindObjects(ZDOMan.instance, zone, into, Visited);
        }

        public static float HeightAt(float x, float z)
        {
            CheckWorld();
            Vector2s id = ZoneSystem.GetZone(new Vector3(x, 0f, z));
            Zone zone = ZoneOf(id);
            Vector3 centre = ZoneSystem.GetZonePos(id);

            // The zone's own grid, which its corner vertices are spaced on.
            float fx = x - (centre.x - Width * 0.5f);
            float fz = z - (centre.z - Width * 0.5f);
            // Clamping keeps a point on the far edge inside the last cell, with u or v equal to 1,
            // rather than reading a vertex past 64.
            int column = Mathf.Clamp(Mathf.FloorToInt(fx), 0, Width - 1);
            int row = Mathf.Clamp(Mathf.FloorToInt(fz), 0, Width - 1);
            float u = Mathf.Clamp01(fx - column);
            float v = Mathf.Clamp01(fz - row);
            // Looked up once here and shared by all four corner reads.
            TilePainter.GroundData made = Made(zone, id);

            float c00 = Vertex(zone, centre, made, column, row);
            float c10 = Vertex(zone, centre, made, column + 1, row);
            float c01 = Vertex(zone, centre, made, column, row + 1);
            float c11 = Vertex(zone, centre, made, column + 1, row + 1);

            // Two triangles per grid cell: whichever this point is on.
            if (u + v <= 1f)
            {
                return c00 + u * (c10 - c00) + v * (c01 - c00);
            }

            // Otherwise the point is interpolated from the opposite corner c11. Both formulas
            // agree on the diagonal itself.
            return c11 + (1f - u) * (c01 - c11) + (1f - v) * (c10 - c11);
        }

        /// <summary>
        /// Whether the ground at a point has been painted: the zone's terrain paint
        /// mask holds more green there than the biome's own ground would.
        /// </summary>
        public static bool Cultivated(Vector3 at)
        {
            CheckWorld();
            Vector2s id = ZoneSystem.GetZone(at);
            TilePainter.GroundData made = Made(ZoneOf(id), id);
            if (made == null || made.Paint == null || made.Mask == null)
            {
                return false;
            }

            Vector3 centre = ZoneSystem.GetZonePos(id);
            int half = Width / 2;
            // Adding 0.5 before the floor rounds to the nearest vertex. Example: an offset of 31.6
            // from the centre gives floor(64.1) = 64, the last vertex.
            int column = Mathf.FloorToInt(at.x - centre.x + 0.5f + half);
            int row = Mathf.FloorToInt(at.z - centre.z + 0.5f + half);
            // Vertex indices run from 0 to 64 on each axis; anything outside belongs to another
            // zone.
            if (column < 0 || row < 0 || column >= Pitch || row >= Pitch)
            {
                return false;
            }

            int vertex = row * Pitch + column;
            // The vertex must be marked painted and have mask green above 0.5.
            if (vertex >= made.Paint.Length || !made.Paint[vertex] || made.Mask[vertex].g <= 0.5f)
            {
                return false;
            }

            // It must also beat the biome's own green by more than 0.05, so ground that is only
            // naturally green does not count.
            return made.Mask[vertex].g > BaseGreen(ZoneOf(id), centre, column, row) + 0.05f;
        }

        private static float BaseGreen(Zone zone, Vector3 centre, int l, int k)
        {
            WorldGenerator world = WorldGenerator.instance;
            float x0 = centre.x - Width / 2f;
            float z = (centre.z - Width / 2f) + k;
            float x = x0 + l;
            // If all four corners share one biome, a single sample is enough.
            if (zone.B2 == zone.B0 && zone.B1 == zone.B0 && zone.B3 == zone.B0)
            {
                world.GetBiomeHeight(zone.B0, x, z, out Color biome, false, true);
                return biome.g;
            }

            // Otherwise the four corner biomes are blended, weighted by DUtils.SmoothStep of the
            // vertex's fraction across the zone: l / 64 along x and k / 64 along z.
            float rowT = DUtils.SmoothStep(0f, 1f, (float)(k / (double)Width));
            float t = DUtils.SmoothStep(0f, 1f, (float)(l / (double)Width));
            world.GetBiomeHeight(zone.B0, x, z, out Color a, false, true);
            world.GetBiomeHeight(zone.B1, x, z, out Color b, false, true);
            world.GetBiomeHeight(zone.B2, x, z, out Color c, false, true);
            world.GetBiomeHeight(zone.B3, x, z, out Color d, false, true);
            return Color.Lerp(Color.Lerp(a, b, t), Color.Lerp(c, d, t), rowT).g;
        }

        /// <summary>
        /// The revision of the zone's own terrain data, or 0 when the zone has no
        /// terrain object. A render made before a change has to be thrown away
        /// against it.
        /// </summary>
        public static uint TerrainRevision(Vector2s id)
        {
            CheckWorld();
            Zone zone = ZoneOf(id);
            // Called so a stale or invalid terrain object is searched for again before its
            // revision is read.
            Made(zone, id);
            if (zone.Terrain == null || !zone.Terrain.IsValid())
            {
                return 0u;
            }

            // odd, so an absent terrain object can never read the same as a
            // present one whose data was never drawn
            return zone.Terrain.DataRevision * 2u + 1u;
        }

        private static Zone ZoneOf(Vector2s id)
        {
            if (Zones.TryGetValue(id, out Zone zone))
            {
                return zone;
            }

            // All cached zones go at once, including their base heights and chosen terrain
            // objects.
            if (Zones.Count >= MostZones)
            {
                Zones.Clear();
            }

            WorldGenerator world = WorldGenerator.instance;
            Vector3 centre = ZoneSystem.GetZonePos(id);
            float x = centre.x - Width / 2f;
            float z = centre.z - Width / 2f;
            // The corner biomes are sampled once per zone, and BaseHeight and BaseGreen blend
            // between them.
            zone = new Zone
            {
                B0 = world.GetBiome(x, z, 0.02f, false),
                B1 = world.GetBiome(x + Width, z, 0.02f, false),
                B2 = world.GetBiome(x, z + Width, 0.02f, false),
                B3 = world.GetBiome(x + Width, z + Width, 0.02f, false)
            };
            Zones[id] = zone;
            return zone;
        }

        private static TilePainter.GroundData Made(Zone zone, Vector2s id)
        {
            // The terrain object is looked for again every five seconds; a held one
            // that is no longer valid is dropped at once.
            float now = Time.realtimeSinceStartup;
            // Starting from float.MinValue, the difference is huge, so a new or forgotten zone
            // searches at once.
            if (now - zone.TerrainCheckedAt > 5f || (zone.Terrain != null && !zone.Terrain.IsValid()))
            {
                zone.TerrainCheckedAt = now;
                // Reset first, so a search that finds nothing leaves no terrain. Because the time
                // was already stamped, even a missing ZDOMan waits five seconds before retrying.
                zone.Terrain = null;
                if (ZDOMan.instance != null)
                {
                    Found.Clear();
                    Visited.Clear();
                    FindObjects(ZDOMan.instance, id, Found, Visited);
                    // The one with the most operations wins.
                    int mostOperations = -1;
                    // The comparison is strict, so among equal operation counts the first one
                    // found is kept. Objects with no GroundData are skipped.
                    foreach (ZDO z in Found)
                    {
                        if (z == null || !z.IsValid() || z.GetPrefab() != TerrainPrefab)
                        {
                            continue;
                        }

                        TilePainter.GroundData candidate = TilePainter.GroundData.Of(z);
                        if (candidate != null && candidate.Operations > mostOperations)
                        {
                            mostOperations = candidate.Operations;
                            zone.Terrain = z;
                        }
                    }
                }
            }

            // The data is read through GroundData.Of again on every call rather than kept on the
            // zone.
            return zone.Terrain == null ? null : TilePainter.GroundData.Of(zone.Terrain);
        }

        private static float Vertex(Zone zone, Vector3 centre, TilePainter.GroundData made, int l, int k)
        {
            // Row-major index: vertex (l, k) = (3, 2) is at 2 * 65 + 3 = 133.
            int at = k * Pitch + l;
            // The array is made on the first read, and each base height is computed only when
            // first needed, then kept until the zone leaves the cache.
            if (zone.Base == null)
            {
                zone.Base = new float[Pitch * Pitch];
                for (int i = 0; i < zone.Base.Length; i++)
                {
                    zone.Base[i] = float.NaN;
                }
            }

            float baseHeight = zone.Base[at];
            if (float.IsNaN(baseHeight))
            {
                zone.Base[at] = baseHeight = BaseHeight(zone, centre, l, k);
            }

            // With no level data for this vertex, the generated height is used as it is.
            if (made == null || made.Level == null || at >= made.Level.Length)
            {
                return baseHeight;
            }

            // Example: base 30 with level 10 and smooth 1 gives 41, which is clamped to 38.
            float level = made.Level[at];
            float smooth = made.Smooth[at];
            if (level == 0f && smooth == 0f)
            {
                return baseHeight;
            }

            // held to within 8 of the base height
            return Mathf.Clamp(baseHeight + level + smooth, baseHeight - 8f, baseHeight + 8f);
        }

        private static float BaseHeight(Zone zone, Vector3 centre, int l, int k)
        {
            WorldGenerator world = WorldGenerator.instance;
            float x0 = centre.x - Width / 2f;
            float z = (centre.z - Width / 2f) + k;
            float x = x0 + l;
            // Same corner-biome choice and blending as BaseGreen, but using the returned height.
            if (zone.B2 == zone.B0 && zone.B1 == zone.B0 && zone.B3 == zone.B0)
            {
                return world.GetBiomeHeight(zone.B0, x, z, out _, false, true);
            }

            float rowT = DUtils.SmoothStep(0f, 1f, (float)(k / (double)Width));
            float t = DUtils.SmoothStep(0f, 1f, (float)(l / (double)Width));
            float a = world.GetBiomeHeight(zone.B0, x, z, out _, false, true);
            float b = world.GetBiomeHeight(zone.B1, x, z, out _, false, true);
            float c = world.GetBiomeHeight(zone.B2, x, z, out _, false, true);
            float d = world.GetBiomeHeight(zone.B3, x, z, out _, false, true);
            float top = DUtils.Lerp(a, b, t);
            float bottom = DUtils.Lerp(c, d, t);
            return DUtils.Lerp(top, bottom, rowT);
        }
    }
}
