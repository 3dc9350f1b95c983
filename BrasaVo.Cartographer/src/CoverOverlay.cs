using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    /// <summary>
    /// Paints the covered ground into textures on a worker thread, one patch per group of shapes
    /// that lie within <see cref="Gap"/> of one another. Patches whose shapes are unchanged are
    /// kept rather than painted again.
    /// </summary>
    internal static class CoverOverlay
    {
        internal static readonly Color32 Fill = new Color32(255, 214, 64, 72);
        internal static readonly Color32 Edge = new Color32(255, 190, 30, 176);
        internal static readonly Color32 OutFill = new Color32(190, 190, 190, 64);
        internal static readonly Color32 OutEdge = new Color32(165, 165, 165, 160);
        /// <summary>
        /// World units per texel before any doubling. Rim is the width of the edge band in world
        /// units.
        /// </summary>
        public const float Texel = 0.5f;
        public const float Rim = 1.5f;
        /// <summary>
        /// How close two shapes' edges may run and still be painted as one patch.
        /// </summary>
        public const float Gap = 8f;
        /// <summary>
        /// Margin added around a group's bounds.
        /// </summary>
        public const float Pad = 4f;
        // The texel is doubled until the larger side of a patch fits within this.
        public const int MostTexels = 1024;

        internal static readonly List<Patch> Areas = new List<Patch>();
        /// <summary>
        /// -1 so the first tick always paints.
        /// </summary>
        private static int _paintedFrom = -1;

        private sealed class Job
        {
            public int Id;
            public List<Patch> Made;
        }

        // Only the most recently started job is taken; replaced textures are destroyed on the
        // next tick.
        private static int _job;
        private static bool _running;
        private static readonly object Lock = new object();
        private static Job _finished;
        private static readonly List<Texture2D> Retired = new List<Texture2D>();

        internal static bool KeepPixels;
        internal static int Version;

        internal sealed class Patch
        {
            public float X0, Z0, Texel;
            public int W, H;
            public ulong Signature;
            public Texture2D Texture;
            public Color32[] Pixels;
        }

        public static void Clear()
        {
            lock (Lock) _finished = null;
            // A new job id makes Tick drop any result still being painted.
            ++_job;
            _running = false;
            // Textures are only queued here; they are destroyed at the start of the next Tick.
            foreach (Patch h in Areas) if (h.Texture != null) Retired.Add(h.Texture);
            Areas.Clear();
            _paintedFrom = -1;
            ++Version;
        }

        public static void Tick()
        {
            if (Retired.Count > 0)
            {
                foreach (Texture2D t in Retired) if (t != null) UnityEngine.Object.Destroy(t);
                Retired.Clear();
            }

            Job finished;
            lock (Lock) { finished = _finished; _finished = null; }
            // Results of older jobs are dropped unused.
            if (finished != null && finished.Id == _job)
            {
                _running = false;
                Take(finished.Made);
            }

            // Only one job runs at a time. A new one starts only when the cover has changed since
            // the last start and the overlay is shown.
            if (_running || Client.CoverVersion == _paintedFrom || !Plugin.NoSpawnShown) return;

            _paintedFrom = Client.CoverVersion;
            _running = true;
            int id = ++_job;
            // The worker gets its own copies of the shapes and of the patches by signature, so
            // later changes on this thread do not reach it.
            var shapes = new List<CoverShape>(Client.Cover);
            var have = new Dictionary<ulong, Patch>();
            foreach (Patch a in Areas) have[a.Signature] = a;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                List<Patch> made;
                try { made = PaintAll(shapes, have); }
                catch (Exception e) { made = new List<Patch>(); Plugin.LogOnce("no-spawn areas: " + e); }
                // If two jobs finish between ticks, the newer one is kept.
                lock (Lock) { if (_finished == null || id > _finished.Id) _finished = new Job { Id = id, Made = made }; }
            });
        }

        private static void Take(List<Patch> made)
        {
            // Patches carried over keep their textures; only those no longer produced are retired.
            var keep = new HashSet<Patch>(made);
            foreach (Patch a in Areas)
                if (!keep.Contains(a) && a.Texture != null) Retired.Add(a.Texture);
            Areas.Clear();
            foreach (Patch a in made)
            {
                if (a.Texture == null)
                {
                    var t = new Texture2D(a.W, a.H, TextureFormat.RGBA32, true);
                    t.name = "BrasaVo_NoSpawn";
                    t.wrapMode = TextureWrapMode.Clamp;
                    t.filterMode = FilterMode.Bilinear;
                    t.ignoreMipmapLimit = true;
                    t.SetPixels32(a.Pixels);
                    // Builds mipmaps and releases the CPU copy, so the texture cannot be read
                    // back. Pixels stays only when KeepPixels is set.
                    t.Apply(true, true);
                    a.Texture = t;
                    if (!KeepPixels) a.Pixels = null;
                }
                Areas.Add(a);
            }
            ++Version;
        }

        /// <param name="c">The shapes to paint.</param>
        /// <param name="have">Patches already painted, by signature, reused where a group is unchanged.</param>
        private static List<Patch> PaintAll(List<CoverShape> c, Dictionary<ulong, Patch> have)
        {
            int n = c.Count;
            var outs = new List<Patch>();
            if (n == 0) return outs;
            var up = new int[n];
            // Union-find with path halving; each group ends up under one root.
            int Root(int i) { while (up[i] != i) { up[i] = up[up[i]]; i = up[i]; } return i; }
            // x goes in the high 32 bits and z in the low; the uint cast stops a negative z from
            // overwriting x. Key(1, -1) is 0x1FFFFFFFF.
            long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
            float biggest = 0f;
            for (int i = 0; i < n; i++) { up[i] = i; biggest = Mathf.Max(biggest, c[i].R); }
            // Buckets this wide: any shape within reach of another lies in the same or a
            // neighbouring bucket.
            float cell = 2f * biggest + Gap;
            // With a largest radius of 20 the cell is 48. Shapes join when their centres are under
            // R_i + R_j + 8 ≤ 48 apart, which is less than one cell on each axis.
            var bag = new Dictionary<long, List<int>>();
            for (int i = 0; i < n; i++)
            {
                long key = Key(Mathf.FloorToInt(c[i].X / cell), Mathf.FloorToInt(c[i].Z / cell));
                if (!bag.TryGetValue(key, out List<int> list)) bag[key] = list = new List<int>();
                list.Add(i);
            }
            for (int i = 0; i < n; i++)
            {
                int cx = Mathf.FloorToInt(c[i].X / cell), cz = Mathf.FloorToInt(c[i].Z / cell);
                for (int ox = -1; ox <= 1; ox++)
                    for (int oz = -1; oz <= 1; oz++)
                    {
                        if (!bag.TryGetValue(Key(cx + ox, cz + oz), out List<int> at)) continue;
                        foreach (int j in at)
                        {
                            // Larger index only, so each pair is met once.
                            if (j <= i) continue;
                            float dx = c[i].X - c[j].X, dz = c[i].Z - c[j].Z;
                            float r = c[i].R + c[j].R + Gap;
                            // Joined when the gap between the circles is under Gap; the reach is
                            // not taken into account here.
                            if (dx * dx + dz * dz >= r * r) continue;
                            up[Root(i)] = Root(j);
                        }
                    }
            }
            var by = new Dictionary<int, List<CoverShape>>();
            for (int i = 0; i < n; i++)
            {
                int r = Root(i);
                if (!by.TryGetValue(r, out var g)) by[r] = g = new List<CoverShape>();
                g.Add(c[i]);
            }
            foreach (var g in by.Values)
            {
                // Sorted so the signature does not depend on the order the shapes arrived in.
                g.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Z != b.Z ? a.Z.CompareTo(b.Z) : a.R.CompareTo(b.R));
                ulong sig = Signature(g);
                // An unchanged group reuses the last run's patch and its texture.
                if (have.TryGetValue(sig, out var was)) { outs.Add(was); continue; }
                // The group's bounds with padding, snapped to a texel that doubles until the
                // larger side fits.
                float x0 = float.MaxValue, z0 = float.MaxValue, x1 = float.MinValue, z1 = float.MinValue;
                foreach (var s in g)
                {
                    x0 = Mathf.Min(x0, s.X - s.R - Pad); x1 = Mathf.Max(x1, s.X + s.R + Pad);
                    z0 = Mathf.Min(z0, s.Z - s.R - Pad); z1 = Mathf.Max(z1, s.Z + s.R + Pad);
                }
                float t = Texel;
                while (Mathf.Max(x1 - x0, z1 - z0) / t > MostTexels) t *= 2f;
                // The origin snaps down to a multiple of t, so W and H can be one more than the
                // span alone needs.
                float gx = Mathf.Floor(x0 / t) * t, gz = Mathf.Floor(z0 / t) * t;
                int W = Mathf.CeilToInt((x1 - gx) / t), H = Mathf.CeilToInt((z1 - gz) / t);
                var pix = Paint(g, gx, gz, W, H, t);
                outs.Add(new Patch { X0 = gx, Z0 = gz, Texel = t, W = W, H = H, Signature = sig, Pixels = pix });
            }
            return outs;
        }

        /// <summary>
        /// A hash of everything in the group that changes the picture: position, radius, kind and
        /// reach of each shape, at a twentieth of a unit.
        /// </summary>
        private static ulong Signature(List<CoverShape> g)
        {
            // 64-bit FNV-1a over each value's four bytes, low byte first.
            ulong h = 14695981039346656037UL;
            void Mix(uint v)
            {
                for (int k = 0; k < 4; k++) { h = (h ^ ((v >> 8 * k) & 0xff)) * 1099511628211UL; }
            }
            foreach (var s in g)
            {
                // At a twentieth of a unit, shifts under 0.05 keep the same signature.
                Mix((uint)Mathf.RoundToInt(s.X * 20f));
                Mix((uint)Mathf.RoundToInt(s.Z * 20f));
                Mix((uint)Mathf.RoundToInt(s.R * 20f));
                Mix(s.On ? 1u : 0u);
                if (s.Reach != null) foreach (var b in s.Reach) Mix(b);
            }
            return h;
        }

        /// <summary>
        /// How far a point lies outside the shape, negative within it. Without a reach this is
        /// measured against the radius; with one, against the reach at that bearing, interpolated
        /// between its 32 samples.
        /// </summary>
        private static float Outside(CoverShape s, float dx, float dz)
        {
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            if (s.Reach == null) return d - s.R;
            // Bearing in sectors from 0 to 32. A point straight along +z gives 8, so reach sample
            // 8 is used alone.
            float f = Mathf.Atan2(dz, dx) * (32f / (2f * Mathf.PI));
            if (f < 0f) f += 32f;
            // The modulo catches f landing on 32 after a tiny negative value has 32 added.
            int k = Mathf.FloorToInt(f) % 32;
            float t = f - Mathf.Floor(f);
            return d - Mathf.Lerp(s.ReachAt(k), s.ReachAt((k + 1) % 32), t);
        }

        /// <summary>
        /// The smallest distance outside any shape of the given kind for each sample, or null if
        /// there is none of that kind. A shape only reaches its own span, grown by the rim and two
        /// texels.
        /// </summary>
        private static float[] Depth(List<CoverShape> shapes, bool on, float x0, float z0, int w, int h, float t)
        {
            int n = w * h;
            float[] dist = null;
            var inside = default(byte[]);
            // The band on either side of an edge that counts toward inside. It is also how far
            // past its radius a shape is sampled.
            float span = Rim + 2f * t;
            foreach (CoverShape s in shapes)
            {
                if (s.On != on) continue;
                if (dist == null)
                {
                    dist = new float[n]; inside = new byte[n];
                    for (int k = 0; k < n; k++) dist[k] = float.MaxValue;
                }
                float reach = s.R + span;
                int loX = Mathf.Max(0, Mathf.FloorToInt((s.X - reach - x0) / t));
                int hiX = Mathf.Min(w - 1, Mathf.FloorToInt((s.X + reach - x0) / t));
                int loZ = Mathf.Max(0, Mathf.FloorToInt((s.Z - reach - z0) / t));
                int hiZ = Mathf.Min(h - 1, Mathf.FloorToInt((s.Z + reach - z0) / t));
                for (int y = loZ; y <= hiZ; y++)
                {
                    float dz = z0 + (y + .5f) * t - s.Z;
                    for (int x = loX; x <= hiX; x++)
                    {
                        float o = Outside(s, x0 + (x + .5f) * t - s.X, dz);
                        int k = y * w + x;
                        if (o < dist[k]) dist[k] = o;
                        // Counts the edge bands met here, capped at 2 so the byte never overflows.
                        if (o > -span && o < span && inside[k] < 2) inside[k]++;
                    }
                }
            }
            if (dist == null) return null;
            // Samples just inside where two edges meet take their depth from the nearest sample
            // outside every shape, so the inner edges of overlapping shapes are not drawn.
            var f = (float[])dist.Clone();
            int ring = Mathf.CeilToInt(span / t);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int k = y * w + x;
                    // Only samples inside some shape, within an edge band, and in the bands of two
                    // or more shapes.
                    if (inside[k] < 2 || dist[k] >= 0f || dist[k] <= -span) continue;
                    float between = span;
                    for (int yy = Mathf.Max(0, y - ring); yy <= Mathf.Min(h - 1, y + ring); yy++)
                        for (int xx = Mathf.Max(0, x - ring); xx <= Mathf.Min(w - 1, x + ring); xx++)
                        {
                            float d = dist[yy * w + xx];
                            if (d <= 0f) continue;
                            // Distance to the outside sample less how far out that sample lies.
                            // With no such sample in reach, the value stays at -span and paints as
                            // fill.
                            float disc = Mathf.Sqrt((xx - x) * (xx - x) + (yy - y) * (yy - y)) * t - d;
                            if (disc < between) between = disc;
                        }
                    f[k] = -(between);
                }
            return f;
        }

        private static Color32[] Paint(List<CoverShape> shapes, float x0, float z0, int w, int h, float t)
        {
            var onDepth = Depth(shapes, true, x0, z0, w, h, t);
            var offDepth = Depth(shapes, false, x0, z0, w, h, t);
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                float d = onDepth != null ? onDepth[i] : float.MaxValue;
                // cov goes from 1 at half a texel inside to 0 at half a texel outside. At t = 0.5,
                // edge is 1 at d = -1.25 and 0 at d = -2.
                float cov = Mathf.Clamp01(0.5f - d / t);
                float edge = Mathf.Clamp01(0.5f + (d + Rim) / t);
                float r = Mathf.Lerp(Fill.r, Edge.r, edge);
                float g = Mathf.Lerp(Fill.g, Edge.g, edge);
                float b = Mathf.Lerp(Fill.b, Edge.b, edge);
                float a = Mathf.Lerp(Fill.a, Edge.a, edge) * cov;
                float oa = 0f;
                if (offDepth != null)
                {
                    float dp = offDepth[i];
                    float po = Mathf.Clamp01(0.5f - dp / t);
                    float pe = Mathf.Clamp01(0.5f + (dp + Rim) / t);
                    oa = Mathf.Lerp(OutFill.a, OutEdge.a, pe) * po;
                    if (oa > 0f)
                    {
                        // Blend the grey under the coloured shapes by how far the sample is covered.
                        r = Mathf.Lerp(Mathf.Lerp(OutFill.r, OutEdge.r, pe), r, cov);
                        g = Mathf.Lerp(Mathf.Lerp(OutFill.g, OutEdge.g, pe), g, cov);
                        b = Mathf.Lerp(Mathf.Lerp(OutFill.b, OutEdge.b, pe), b, cov);
                        a = Mathf.Lerp(oa, Mathf.Lerp(Fill.a, Edge.a, edge), cov);
                    }
                }
                // Outside both kinds: take the grey edge colour where the grey shapes are nearer.
                if (offDepth != null && cov <= 0f && oa <= 0f)
                {
                    // Alpha is zero here, so this colour shows only through bilinear filtering and
                    // mipmaps next to the edge.
                    if (onDepth == null || offDepth[i] < d)
                    {
                        r = OutEdge.r; g = OutEdge.g; b = OutEdge.b;
                    }
                }
                // Colour is truncated and alpha rounded.
                px[i] = new Color32((byte)r, (byte)g, (byte)b, (byte)(a + 0.5f));
            }
            return px;
        }
    }
}
