using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    // The smallest thing we draw: a 256 pixel square of the map, on its own,
    // sampled from the world generator over a square of the world. The
    // sampling runs on a background thread, and everything that touches a
    // game object is left on the main thread.
    internal static class SharpMap
    {
        // The side of one chunk in pixels, and the levels it can be kept at.
        public const int ChunkPixels = 256;
        public const int Levels = 7;

        // How many chunks to keep around once the map has moved past them.
        // Dropping one frees its texture, and it is made again if it comes
        // back into view.
        public const int Kept = 120;

        private static readonly Dictionary<long, Chunk> Chunks = new Dictionary<long, Chunk>();
        private static readonly List<Chunk> ToMake = new List<Chunk>();
        private static readonly object Lock = new object();
        private static bool _running;
        private static volatile float _now;

        // The single colour of each biome, set up on the first ask and
        // cleared with everything else.
        private static Color32[] _biomeColours;

        // How far from land, in pixels, water is drawn as shore.
        private const int ShoreReach = 2;

        // Below this height a pixel is water, drawn at this alpha.
        private const float WaterAlpha = 1f;
        private const float Water = 30f;

        // Plain water and sand colours.
        private static readonly Color Shallow = new Color(0.514f, 0.757f, 0.863f);
        private static readonly Color Sea = new Color(0.314f, 0.604f, 0.792f);
        private static readonly Color Deep = new Color(0.173f, 0.435f, 0.639f);
        private static readonly Color Shore = new Color(0.278f, 0.435f, 0.514f);
        private static readonly Color Sand = new Color(0.898f, 0.831f, 0.647f);

        // The atlas look's colours, a row per biome: plain, forest, lit and
        // shaded ground, and shallow, mid, deep and shore water.
        private static readonly Color[][] GroundColours =
        {
            new Color[] { new Color(0.651f, 0.722f, 0.42f), new Color(0.553f, 0.627f, 0.361f), new Color(0.722f, 0.78f, 0.49f), new Color(0.576f, 0.655f, 0.361f) },
            new Color[] { new Color(0.502f, 0.337f, 0.298f), new Color(0.384f, 0.255f, 0.239f), new Color(0.584f, 0.408f, 0.353f), new Color(0.439f, 0.29f, 0.263f) },
            new Color[] { new Color(0.345f, 0.451f, 0.294f), new Color(0.251f, 0.357f, 0.243f), new Color(0.412f, 0.514f, 0.345f), new Color(0.294f, 0.396f, 0.263f) },
            new Color[] { new Color(0.894f, 0.933f, 0.945f), new Color(0.788f, 0.867f, 0.898f), new Color(0.961f, 0.98f, 0.984f), new Color(0.824f, 0.89f, 0.914f) },
            new Color[] { new Color(0.843f, 0.769f, 0.525f), new Color(0.725f, 0.667f, 0.439f), new Color(0.914f, 0.839f, 0.608f), new Color(0.78f, 0.706f, 0.478f) },
            new Color[] { new Color(0.506f, 0.58f, 0.361f), new Color(0.38f, 0.451f, 0.29f), new Color(0.58f, 0.655f, 0.416f), new Color(0.439f, 0.51f, 0.31f) },
            new Color[] { new Color(0.863f, 0.886f, 0.882f), new Color(0.745f, 0.792f, 0.796f), new Color(0.941f, 0.953f, 0.941f), new Color(0.776f, 0.812f, 0.816f) },
            new Color[] { new Color(0.467f, 0.443f, 0.522f), new Color(0.369f, 0.353f, 0.439f), new Color(0.537f, 0.514f, 0.6f), new Color(0.412f, 0.392f, 0.471f) },
            new Color[] { new Color(0.224f, 0.416f, 0.514f), new Color(0.161f, 0.31f, 0.408f), new Color(0.278f, 0.482f, 0.58f), new Color(0.192f, 0.365f, 0.459f) },
        };
        private static readonly Color[][] WaterColours =
        {
            new Color[] { new Color(0.506f, 0.773f, 0.875f), new Color(0.29f, 0.624f, 0.816f), new Color(0.184f, 0.463f, 0.682f), new Color(0.333f, 0.498f, 0.514f) },
            new Color[] { new Color(0.541f, 0.475f, 0.451f), new Color(0.357f, 0.349f, 0.388f), new Color(0.188f, 0.227f, 0.294f), new Color(0.416f, 0.263f, 0.231f) },
            new Color[] { new Color(0.416f, 0.671f, 0.718f), new Color(0.247f, 0.51f, 0.616f), new Color(0.157f, 0.353f, 0.475f), new Color(0.235f, 0.384f, 0.388f) },
            new Color[] { new Color(0.765f, 0.91f, 0.941f), new Color(0.545f, 0.773f, 0.878f), new Color(0.318f, 0.553f, 0.686f), new Color(0.475f, 0.624f, 0.682f) },
            new Color[] { new Color(0.58f, 0.816f, 0.843f), new Color(0.357f, 0.682f, 0.745f), new Color(0.196f, 0.514f, 0.592f), new Color(0.467f, 0.494f, 0.388f) },
            new Color[] { new Color(0.518f, 0.612f, 0.439f), new Color(0.345f, 0.494f, 0.424f), new Color(0.204f, 0.365f, 0.361f), new Color(0.251f, 0.353f, 0.243f) },
            new Color[] { new Color(0.69f, 0.863f, 0.91f), new Color(0.486f, 0.722f, 0.82f), new Color(0.278f, 0.494f, 0.667f), new Color(0.447f, 0.561f, 0.608f) },
            new Color[] { new Color(0.596f, 0.6f, 0.749f), new Color(0.424f, 0.467f, 0.624f), new Color(0.271f, 0.31f, 0.482f), new Color(0.365f, 0.353f, 0.463f) },
            new Color[] { new Color(0.463f, 0.71f, 0.855f), new Color(0.224f, 0.498f, 0.729f), new Color(0.125f, 0.345f, 0.561f), new Color(0.282f, 0.435f, 0.541f) },
        };

        private static readonly LandColours AtlasLand = new LandColours
        {
            Ground = GroundColours,
            Water = WaterColours,
            Strip = new[] { Sand, Sand, Sand, Sand, Sand, Sand, Sand, Sand, Sand },
        };

        // The biome order the colour tables follow; any other biome takes the
        // last row.
        private static readonly Heightmap.Biome[] Biomes =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.AshLands, Heightmap.Biome.BlackForest,
            Heightmap.Biome.DeepNorth, Heightmap.Biome.Plains, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Mistlands,
        };

        private static readonly LandColours GameLand = new LandColours
        {
            Ground = Array.ConvertAll(LandBiomes, GameColours.Ground),
            Water = Array.ConvertAll(LandBiomes, GameColours.Water),
            Strip = Array.ConvertAll(LandBiomes, GameColours.Strip),
        };

        // The row of a biome in the colour tables, or the last row for one
        // that is not listed.
        private static int BiomeIndex(Heightmap.Biome biome)
        {
            for (int i = 0; i < Biomes.Length; i++)
            {
                if (Biomes[i] == biome)
                {
                    return i;
                }
            }
            // This is one past the listed biomes, so every table needs a ninth row. The ocean and
            // any unlisted biome share that row.
            return Biomes.Length;
        }

        // The single colour of each biome, in the tables' order with the
        // ocean last.
        private static Color32[] BiomeColours(Minimap map)
        {
            return new Color32[]
            {
                new Color(0.651f, 0.722f, 0.42f),
                new Color(0.42f, 0.3f, 0.26f),
                new Color(0.345f, 0.451f, 0.294f),
                new Color(0.88f, 0.9f, 0.92f),
                new Color(0.835f, 0.773f, 0.541f),
                new Color(0.455f, 0.463f, 0.353f),
                new Color(0.824f, 0.839f, 0.827f),
                new Color(0.45f, 0.44f, 0.5f),
                new Color(0.173f, 0.435f, 0.639f),
            };
        }

        // The size of one pixel at a level, in metres. Level zero is half a
        // metre a pixel and level six is 32, and a chunk is always 256 pixels,
        // so its own side doubles with each level.
        public static float PixelSizeAt(int level)
        {
            // 0.5 * 2^level: level 3 is 4 metres a pixel, so a chunk is 1024 metres.
            return 0.5f * (1 << level);
        }

        public static float ChunkSizeAt(int level)
        {
            // 256 pixels at level 0 is 128 metres and at level 6 is 8192 metres.
            return ChunkPixels * PixelSizeAt(level);
        }

        // A chunk key packs the look, the level and the two indices, with the
        // indices offset so a negative one still packs.
        public static long Key(int x, int z, int level, Plugin.MapLook look = Plugin.MapLook.Atlas)
        {
            // Bits from 59 up hold the look, bits 56 to 58 the level (0 to 6 fits in three), bits
            // 28 to 55 the x index and bits 0 to 27 the z index. The offset of 134217728 (2^27)
            // maps indices from -134217728 through 134217727 onto 0 through 2^28-1, so a negative
            // index packs without setting bits in another field. For example, x = -1 is stored as
            // 134217727.
            return ((long)(int)look << 59) | ((long)level << 56) | ((long)(x + 134217728) << 28) | (z + 134217728);
        }

        // What has been made so far, for the patches. Only the ones that
        // already have a texture: `MainTex` is made on the main thread in
        // `Tick`.
        public static IEnumerable<Chunk> Ready
        {
            get
            {
                // This reads `Chunks` without the lock, so it must run on the main thread, which
                // is the only thread that changes the dictionary.
                foreach (Chunk c in Chunks.Values)
                {
                    if (c.MainTex != null)
                    {
                        yield return c;
                    }
                }
            }
        }

        // Asks for every chunk over a square of the world, in map metres, at
        // one level. Anything not made yet is put on the queue, closest to the
        // centre of the square first, so the middle of the map is what shows
        // first.
        public static void Want(float x0, float z0, float x1, float z1, int level)
        {
            float size = ChunkSizeAt(level);
            // Both are needed, because the biome colours come from the minimap and the sampling
            // from the generator. Until they exist nothing is queued.
            if (WorldGenerator.instance == null || Minimap.instance == null)
            {
                return;
            }
            if (_biomeColours == null)
            {
                _biomeColours = BiomeColours(Minimap.instance);
            }
            int cx0 = Mathf.FloorToInt(x0 / size);
            int cz0 = Mathf.FloorToInt(z0 / size);
            int cx1 = Mathf.FloorToInt(x1 / size);
            int cz1 = Mathf.FloorToInt(z1 / size);
            // A square this big at the fine levels means the map is still
            // framing, and it settles and asks again. Cap it so the first
            // frames of a load cannot queue the world.
            if ((cx1 - cx0 + 1) * (cz1 - cz0 + 1) > 64)
            {
                return;
            }
            float now = Time.unscaledTime;
            _now = now;
            // The look these chunks are made at is whatever the map is using at the moment
            // it asks, and the key is per look, so one look's chunk cannot be drawn against
            // the other's textures.
            Plugin.MapLook look = Plugin.Look;
            // The middle of the square, to order the new chunks by.
            float mx = (x0 + x1) / 2f;
            float mz = (z0 + z1) / 2f;
            var fresh = new List<Chunk>();
            for (int x = cx0; x <= cx1; x++)
            {
                for (int z = cz0; z <= cz1; z++)
                {
                    long id = Key(x, z, level, look);
                    Chunk c;
                    if (!Chunks.TryGetValue(id, out c))
                    {
                        c = new Chunk { X = x, Z = z, Level = level, Look = look };
                        Chunks[id] = c;
                        // New chunks are added to `Chunks` at once, before they are made. A second
                        // `Want` call therefore finds them and does not queue them twice.
                        fresh.Add(c);
                    }
                    else if (c.Dropped)
                    {
                        // It was taken off the queue after it left view, so it
                        // goes back on.
                        c.Dropped = false;
                        fresh.Add(c);
                    }
                    c.LastSeen = now;
                }
            }
            if (fresh.Count > 0)
            {
                fresh.Sort(delegate (Chunk a, Chunk b)
                {
                    return Distance(a, mx, mz).CompareTo(Distance(b, mx, mz));
                });
                bool wake = false;
                lock (Lock)
                {
                    ToMake.AddRange(fresh);
                    // `_running` is checked and set under the same lock the worker clears it
                    // under. This means at most one worker runs, and a worker that is just
                    // finishing cannot miss new work.
                    if (!_running)
                    {
                        _running = wake = true;
                    }
                }
                if (wake)
                {
                    var t = new Thread(Work)
                    {
                        IsBackground = true,
                        Name = "BrasaVo Cartographer sharp map",
                        Priority = ThreadPriority.BelowNormal,
                    };
                    t.Start();
                }
            }
            Forget();
        }

        private static float Distance(Chunk c, float x, float z)
        {
            float dx = (c.X + 0.5f) * c.ChunkSize - x;
            float dz = (c.Z + 0.5f) * c.ChunkSize - z;
            // This is the squared distance, which is enough for ordering.
            return dx * dx + dz * dz;
        }

        // Lets the old chunks go once there are more than the keep count,
        // least recently wanted first. Only on the main thread, since the
        // textures are destroyed here.
        private static void Forget()
        {
            if (Chunks.Count <= Kept)
            {
                return;
            }
            var all = new List<Chunk>(Chunks.Values);
            all.Sort(delegate (Chunk a, Chunk b)
            {
                return a.LastSeen.CompareTo(b.LastSeen);
            });
            // Everything past the `Kept` most recently seen is dropped, including chunks still on
            // the queue or being made. A dropped one is made again if `Want` asks for it.
            for (int i = 0; i < all.Count - Kept; i++)
            {
                Drop(all[i]);
                Chunks.Remove(all[i].Id);
            }
        }

        private static void Drop(Chunk c)
        {
            // `Destroy` must run on the main thread, so `Drop` is only called from `Forget` and
            // `Clear`.
            foreach (Texture2D t in new[] { c.MainTex })
            {
                if (t != null)
                {
                    UnityEngine.Object.Destroy(t);
                }
            }
            c.MainTex = null;
        }

        // The one worker that makes every fine chunk, one at a time, the most
        // recently asked first, skipping what has left view.
        private static void Work()
        {
            for (;;)
            {
                Chunk c = null;
                lock (Lock)
                {
                    if (ToMake.Count == 0)
                    {
                        _running = false;
                        break;
                    }
                    // What has left view is not needed, so take it off the queue.
                    float now = _now;
                    for (int i = ToMake.Count - 1; i >= 0; i--)
                    {
                        // A chunk not wanted for three seconds is marked `Dropped` and taken off
                        // the queue. `Want` checks that flag to queue it again, so a chunk that
                        // comes back into view is not left unmade in `Chunks`.
                        if (now - ToMake[i].LastSeen > 3f)
                        {
                            ToMake[i].Dropped = true;
                            ToMake.RemoveAt(i);
                        }
                    }
                    // The chunk asked for most recently first, and among those
                    // asked in the same moment the one queued first, which is
                    // the one nearest the middle.
                    float best = float.MinValue;
                    int at = -1;
                    for (int j = 0; j < ToMake.Count; j++)
                    {
                        // A chunk wins only if it was seen more than 0.05 seconds after the best
                        // so far. Chunks queued by the same `Want` call therefore tie, and the
                        // earliest in the list wins, which is the one nearest the middle because
                        // `Want` sorted them.
                        if (ToMake[j].LastSeen > best + 0.05f)
                        {
                            best = ToMake[j].LastSeen;
                            at = j;
                        }
                    }
                    if (at < 0)
                    {
                        _running = false;
                        break;
                    }
                    c = ToMake[at];
                    ToMake.RemoveAt(at);
                }
                try
                {
                    Make(c);
                }
                catch (Exception e)
                {
                    Plugin.LogOnce("sharp map: " + e.Message);
                    // A failed chunk stays unmade with no texture and is not queued again here. It
                    // comes back only if it is forgotten and then wanted anew.
                    c.Made = false;
                }
            }
        }

        // Makes the texture for a chunk the worker has finished, one a
        // frame.
        public static void Tick()
        {
            foreach (Chunk c in Chunks.Values)
            {
                if (!c.Made || c.MainTex != null)
                {
                    continue;
                }
                int n = ChunkPixels;
                var t = new Texture2D(n, n, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    name = "BrasaVo_sharp_map",
                };
                c.MainTex = t;
                c.MainTex.SetPixels32(c.Pixels);
                c.MainTex.Apply();
                // The pixel array is released once the texture holds it. `MainTex` being non-null
                // is what keeps this chunk from being uploaded again.
                c.Pixels = null;
                c.ReadyAt = Time.unscaledTime;
                // Only one texture is uploaded per call, which spreads the `Apply` cost across
                // frames.
                return;
            }
        }

        // Drops everything, so no texture outlives its scene.
        public static void Clear()
        {
            lock (Lock)
            {
                // Chunks already taken by the worker may still finish. Their pixels then go to
                // chunks no longer in `Chunks` and are never uploaded.
                ToMake.Clear();
            }
            foreach (Chunk c in Chunks.Values)
            {
                Drop(c);
            }
            Chunks.Clear();
            _biomeColours = null;
        }

        // ------------------------------------------------------------------
        // Sampling: the game's own functions on a background thread.
        // ------------------------------------------------------------------
        private static Fine Sample(Chunk c)
        {
            float size = c.ChunkSize;
            float pixel = c.PixelSize;
            // The coarse grid the world is read on: every two pixels, but
            // never finer than two metres, with a border all round.
            float step = Mathf.Max(2f, pixel * 2f);
            WorldGenerator world = WorldGenerator.instance;
            Color32[] colours = _biomeColours;
            if (world == null || colours == null)
            {
                // A chunk left unmade here keeps `Made` false and gets no texture.
                return null;
            }
            // The coarse grid has one point every `step` metres plus `Edge` points on each side.
            // At level 0: pixel 0.5, step 2, size 128, so n = 64 + 4 = 68. At level 6: pixel 32,
            // step 64, size 8192, so n = 128 + 4 = 132.
            int n = Mathf.CeilToInt(size / step) + 2 * Fine.Edge;
            float ox = c.X * size - Fine.Edge * step;
            float oz = c.Z * size - Fine.Edge * step;
            var height = new float[n * n];
            var biome = new Heightmap.Biome[n * n];
            var margin = new float[n * n];
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    float wx = ox + col * step;
                    float wz = oz + row * step;
                    // Runs on the worker thread, so only the generator's sampling calls are used
                    // here and nothing that creates or touches game objects.
                    Heightmap.Biome here = world.GetBiome(wx, wz, 0.02f, false);
                    int at = row * n + col;
                    biome[at] = here;
                    Color unused;
                    height[at] = world.GetBiomeHeight(here, wx, wz, out unused, false, true);
                    margin[at] = ForestMargin(wx, wz, here);
                }
            }

            // The light on each coarse point, from the slope around it.
            Vector3 sun = new Vector3(-0.6f, 0.55f, 0.58f).normalized;
            var light = new float[n * n];
            // The outermost ring of the grid has no neighbour on one side, so its light stays 0.
            // Pixels are read far enough inside that this ring carries little weight.
            for (int row = 1; row < n - 1; row++)
            {
                for (int col = 1; col < n - 1; col++)
                {
                    int at = row * n + col;
                    // This is a central difference across two steps, so the horizontal run is 2 *
                    // step, matching the height difference taken between at-1 and at+1.
                    Vector3 normal = new Vector3(height[at - 1] - height[at + 1], 2f * step, height[at - n] - height[at + n]).normalized;
                    light[at] = Vector3.Dot(normal, sun);
                }
            }

            // Every pixel, and a border of its own, read bilinearly from the
            // coarse grid.
            int pixels = ChunkPixels;
            int m = pixels + 2 * Fine.Edge;
            var fineHeight = new float[m * m];
            var fineBiome = new Heightmap.Biome[m * m];
            var fineForest = new bool[m * m];
            var fineLit = new float[m * m];
            for (int row = 0; row < m; row++)
            {
                // The +0.5 samples each pixel at its centre. Subtracting `oz` and dividing by
                // `step` turns world metres into coarse-grid units.
                float gz = (c.Z * size + (row - Fine.Edge + 0.5f) * pixel - oz) / step;
                // The index is clamped to n-2 so that the +1 and +n corners below stay inside the
                // grid at the last row and column.
                int iz = Mathf.Clamp(Mathf.FloorToInt(gz), 0, n - 2);
                float fz = gz - iz;
                for (int col = 0; col < m; col++)
                {
                    float gx = (c.X * size + (col - Fine.Edge + 0.5f) * pixel - ox) / step;
                    int ix = Mathf.Clamp(Mathf.FloorToInt(gx), 0, n - 2);
                    float fx = gx - ix;
                    int i00 = iz * n + ix;
                    int i10 = i00 + 1;
                    int i01 = i00 + n;
                    int i11 = i01 + 1;
                    float w00 = (1f - fx) * (1f - fz);
                    float w10 = fx * (1f - fz);
                    float w01 = (1f - fx) * fz;
                    float w11 = fx * fz;
                    int at = row * m + col;
                    fineHeight[at] = height[i00] * w00 + height[i10] * w10 + height[i01] * w01 + height[i11] * w11;
                    // Forest is decided on the blended margin, not per corner. The forest edge
                    // therefore follows where the blend crosses zero, which gives smooth outlines.
                    fineForest[at] = margin[i00] * w00 + margin[i10] * w10 + margin[i01] * w01 + margin[i11] * w11 > 0f;
                    fineLit[at] = light[i00] * w00 + light[i10] * w10 + light[i01] * w01 + light[i11] * w11;
                    // The biome with the most weight among the four corners.
                    Heightmap.Biome b00 = biome[i00];
                    Heightmap.Biome b10 = biome[i10];
                    Heightmap.Biome b01 = biome[i01];
                    Heightmap.Biome b11 = biome[i11];
                    Heightmap.Biome best = b00;
                    float bestWeight = Weight(b00, b00, b10, b01, b11, w00, w10, w01, w11);
                    // A corner that shares the current best biome is skipped, because its weight
                    // is already part of that biome's total.
                    if (b10 != best && Weight(b10, b00, b10, b01, b11, w00, w10, w01, w11) > bestWeight)
                    {
                        best = b10;
                        bestWeight = Weight(b10, b00, b10, b01, b11, w00, w10, w01, w11);
                    }
                    if (b01 != best && Weight(b01, b00, b10, b01, b11, w00, w10, w01, w11) > bestWeight)
                    {
                        best = b01;
                        bestWeight = Weight(b01, b00, b10, b01, b11, w00, w10, w01, w11);
                    }
                    if (b11 != best && Weight(b11, b00, b10, b01, b11, w00, w10, w01, w11) > bestWeight)
                    {
                        best = b11;
                    }
                    fineBiome[at] = best;
                }
            }
            return new Fine { N = pixels, M = m, Height = fineHeight, Biome = fineBiome, Forest = fineForest, Lit = fineLit };
        }

        // Colours every pixel of a chunk from its fine sample, in the look the
        // chunk was asked at, and hands the pixels over to `Tick`.
        private static void Make(Chunk c)
        {
            Fine fine = Sample(c);
            if (fine == null)
            {
                return;
            }
            float size = c.ChunkSize;
            float pixel = c.PixelSize;
            int n = fine.N;
            int m = fine.M;
            float[] height = fine.Height;
            float[] lit = fine.Lit;
            Heightmap.Biome[] biome = fine.Biome;
            bool[] forest = fine.Forest;
            LandColours land = c.Look == Plugin.MapLook.Game ? GameLand : AtlasLand;
            var pixels = new Color32[n * n];
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    // Fine arrays carry an `Edge` border of 2 pixels. The shore search with
                    // `ShoreReach` 2 and the ±1 and ±m border checks therefore never leave the
                    // array.
                    int at = (row + Fine.Edge) * m + (col + Fine.Edge);
                    float h = height[at];
                    Color colour;
                    if (h < Water)
                    {
                        // Water with land close by is drawn as shore.
                        bool shore = false;
                        for (int dz = -ShoreReach; dz <= ShoreReach && !shore; dz++)
                        {
                            for (int dx = -ShoreReach; dx <= ShoreReach && !shore; dx++)
                            {
                                // Only the disc of radius `ShoreReach` counts, so the four corner
                                // cells at distance (2, 2) are left out.
                                shore = dx * dx + dz * dz <= ShoreReach * ShoreReach && height[at + dz * m + dx] >= Water;
                            }
                        }
                        float depth = Water - h;
                        Color[] water = land.Water[BiomeIndex(biome[at])];
                        float wobble = Wobble(c.X * size + (col + 0.5f) * pixel, c.Z * size + (row + 0.5f) * pixel);
                        // The wobble shifts the depth bands so they do not follow the height
                        // contours exactly. Wobble lies in -1 through 1, so the shallow cut at
                        // depth 1.5 moves by up to 3 metres and the mid cut at 4 by up to 7.
                        colour = shore ? water[3]
                            : depth + wobble * 3f < 1.5f ? water[0]
                            : depth + wobble * 7f < 4f ? water[1]
                            : water[2];
                        colour.a = WaterAlpha;
                        pixels[row * n + col] = colour;
                    }
                    else
                    {
                        Heightmap.Biome here = biome[at];
                        // Land less than one metre above `Water` becomes the strip colour (sand in
                        // the atlas look), except in the biomes listed here, which keep their
                        // ground colour down to the water.
                        if (h < 31f && here != Heightmap.Biome.Swamp && here != Heightmap.Biome.AshLands
                            && here != Heightmap.Biome.DeepNorth && here != Heightmap.Biome.Mountain)
                        {
                            colour = land.Strip[BiomeIndex(here)];
                        }
                        else
                        {
                            Color[] ground = land.Ground[BiomeIndex(here)];
                            colour = forest[at] ? ground[1] : ground[0];
                            // A border with another biome on land is drawn darker.
                            if ((biome[at - 1] != here && height[at - 1] >= Water)
                                || (biome[at + 1] != here && height[at + 1] >= Water)
                                || (biome[at - m] != here && height[at - m] >= Water)
                                || (biome[at + m] != here && height[at + m] >= Water))
                            {
                                // Multiplying a `Color` also scales its alpha, so alpha is set
                                // back to 1 afterwards.
                                colour *= 0.6f;
                                colour.a = 1f;
                                pixels[row * n + col] = colour;
                                continue;
                            }
                            // Above 0.62 the pixel is lit and below 0.38 shaded. Forest pixels
                            // only go halfway toward those colours so they stay darker than open
                            // ground.
                            if (lit[at] > 0.62f)
                            {
                                colour = forest[at] ? Color.Lerp(colour, ground[2], 0.5f) : ground[2];
                            }
                            else if (lit[at] < 0.38f)
                            {
                                colour = forest[at] ? Color.Lerp(colour, ground[3], 0.5f) : ground[3];
                            }
                        }
                        colour.a = 1f;
                        pixels[row * n + col] = colour;
                    }
                }
            }
            // `Pixels` must be set before `Made`. `Made` is volatile, so its write cannot move
            // ahead of the `Pixels` write, and `Tick` on the main thread never sees `Made` without
            // the pixels.
            c.Pixels = pixels;
            c.Made = true;
        }

        // The colour tables of one look, a row per biome.
        private sealed class LandColours
        {
            public Color[][] Ground;
            public Color[][] Water;
            public Color[] Strip;
        }

        // The water's wobble: two layers of noise, at 45 and at 16 metres,
        // re-centred from 0 through 1 to -1 through 1.
        internal static float Wobble(float x, float z)
        {
            // Each noise layer is 0 through 1, and the 0.6 and 0.4 weights sum to 1, so the result
            // before re-centring is also 0 through 1. The offsets 41 and -17 keep the two layers
            // from lining up.
            return (Noise(x / 45f, z / 45f) * 0.6f + Noise(x / 16f + 41f, z / 16f - 17f) * 0.4f) * 2f - 1f;
        }

        // Above zero where a biome is drawn as forest: the game's forest
        // factor under a threshold in the meadows and the plains, all of the
        // black forest, and nothing elsewhere.
        private static float ForestMargin(float wx, float wz, Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows:
                    // The meadows count as forest where the factor is under 1.15, and the plains
                    // where it is under 0.8.
                    return 1.15f - WorldGenerator.GetForestFactor(new Vector3(wx, 0f, wz));
                case Heightmap.Biome.Plains:
                    return 0.8f - WorldGenerator.GetForestFactor(new Vector3(wx, 0f, wz));
                case Heightmap.Biome.BlackForest:
                    return 1f;
                default:
                    return -1f;
            }
        }

        private sealed class Fine
        {
            /// <summary>
            /// The border width in samples on each side, used for both the coarse grid and the fine
            /// pixels.
            /// </summary>
            public const int Edge = 2;
            public int N;
            public int M;
            public float[] Height;
            // The lighting term of each pixel.
            public float[] Lit;
            public bool[] Forest;
            public Heightmap.Biome[] Biome;
        }

        // The share of the four corners' bilinear weights that falls on one
        // biome.
        private static float Weight(Heightmap.Biome of, Heightmap.Biome a, Heightmap.Biome b,
                                    Heightmap.Biome d, Heightmap.Biome e,
                                    float wa, float wb, float wd, float we)
        {
            float w = 0f;
            if (a == of) w += wa;
            if (b == of) w += wb;
            if (d == of) w += wd;
            if (e == of) w += we;
            return w;
        }

        // Smoothed value noise over a whole number grid, 0 through 1.
        private static float Noise(float x, float z)
        {
            int ix = Mathf.FloorToInt(x);
            int iz = Mathf.FloorToInt(z);
            float fx = x - ix;
            float fz = z - iz;
            // The smoothstep 3f² - 2f³ keeps the slope at zero on grid lines, so cell edges do not
            // show.
            fx = fx * fx * (3f - 2f * fx);
            fz = fz * fz * (3f - 2f * fz);
            float h00 = Hash(ix, iz);
            float h10 = Hash(ix + 1, iz);
            float h01 = Hash(ix, iz + 1);
            float h11 = Hash(ix + 1, iz + 1);
            return Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fz);
        }

        // A 16 bit integer hash of a grid point, 0 through 1.
        private static float Hash(int x, int z)
        {
            // Integer overflow wraps here because C# arithmetic is unchecked by default. Only the
            // low 16 bits are kept, divided by 65535 to give 0 through 1.
            int h = x * 73856093 ^ z * 19349663;
            int mixed = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (uint)((mixed ^ (int)((uint)mixed >> 16)) & 65535) / 65535f;
        }

        // The biome order with the ocean's row added, for the game look's
        // tables.
        private static Heightmap.Biome[] LandBiomes
        {
            get
            {
                // A new array is built on every read. It is read only while the static `GameLand`
                // tables are set up.
                return new List<Heightmap.Biome>(Biomes) { Heightmap.Biome.Ocean }.ToArray();
            }
        }

        internal sealed class Chunk
        {
            public int X;
            public int Z;
            public int Level;
            public Plugin.MapLook Look;
            public Color32[] Pixels;
            /// <summary>
            /// Set by the worker and read by `Tick`. Volatile orders it after the `Pixels` write.
            /// </summary>
            public volatile bool Made;
            public Texture2D MainTex;
            public float LastSeen;
            public float ReadyAt;
            public volatile bool Dropped;

            public long Id
            {
                get { return Key(X, Z, Level, Look); }
            }

            public float ChunkSize
            {
                get { return ChunkSizeAt(Level); }
            }

            public float PixelSize
            {
                get { return PixelSizeAt(Level); }
            }
        }
    }
}
