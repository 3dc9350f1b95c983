/*
 * Keeps this client's copy of the shared map pins and explored fog, merges what the server sends
 * into it, and queues the player's own finds to report back. ReadAll replaces the state whole and
 * marks it synced, while ReadChanges and ReadHidden add to it. Propose and Explore queue new pins
 * and pixels, and Tick sends them in batches, trying again every 3 seconds until Net.Report
 * returns true. The fog is mirrored in a lazily built texture: Paint sets single pixels and marks
 * it dirty, Tick applies them, and RepaintFog rebuilds it whole.
 */
using System.Linq;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    /// The shared map as this client knows it: the pins and the explored fog,
    /// kept in step with the server.
    internal static class Client
    {
        /// Bumped whenever what we have changes.
        public static int Version { get; private set; }
        public static bool Synced { get; private set; }

        public static readonly PinSet Pins = new PinSet();
        public static readonly Explored Fog = new Explored();

        /// <summary>
        /// Ids from the server; ReadHidden replaces them when its first flag is set and otherwise
        /// adds to them.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<int> Hidden = new System.Collections.Generic.HashSet<int>();

        // What we have not shown the server yet.
        private static readonly System.Collections.Generic.List<Pin> PendingPins = new System.Collections.Generic.List<Pin>();
        /// <summary>
        /// Fog indices in the form z * size + x. Explore stops adding at 20000 and Propose at 500
        /// pins; anything past a cap is not reported, though the pixel stays set locally.
        /// </summary>
        private static readonly System.Collections.Generic.List<int> PendingPixels = new System.Collections.Generic.List<int>();

        // What we have already proposed, and when; it may be proposed again after a while.
        private static readonly System.Collections.Generic.Dictionary<string, float> Proposed = new System.Collections.Generic.Dictionary<string, float>();
        /// <summary>
        /// Seconds of Time.realtimeSinceStartup.
        /// </summary>
        private const float ProposeAgainAfter = 30f;
        /// <summary>
        /// Compared with Time.time; Propose pulls it in to at most 0.1 s ahead, and Tick pushes it
        /// 3 s ahead on each attempt.
        /// </summary>
        private static float _nextSend;

        public static void Reset()
        {
            Pins.Clear();
            Hidden.Clear();
            Fog.Reset(0);
            PendingPins.Clear();
            PendingPixels.Clear();
            Proposed.Clear();
            Synced = false;
            // Destroyed so FogTexture builds a new one at whatever size the fog has next.
            if (_fog != null) Object.Destroy(_fog);
            _fog = null;
            Version++;
        }

        // ---------------- from the server ----------------

        public static int MapSize => Minimap.instance != null ? Minimap.instance.m_textureSize : 0;

        public static void ReadAll(ZPackage pkg)
        {
            Pins.Clear();
            var pins = pkg.ReadInt();
            for (var i = 0; i < pins; i++) Pins.Add(Pin.Read(pkg));

            var fog = pkg.ReadInt();
            var bytes = pkg.ReadByteArray();
            var size = MapSize;
            // The server's fog is taken only if it has a size and that size matches the map, or
            // the map is not loaded yet; a 2048 fog against a 1024 map gives a blank 1024 fog.
            if (fog > 0 && (size == 0 || fog == size)) Fog.Load(fog, bytes);
            else Fog.Reset(size); // a different world: start the fog again
            // Cleared so finds may be proposed again against the fresh pin list.
            Proposed.Clear();
            Synced = true;

            RepaintFog();
            Version++;
        }

        public static void ReadChanges(ZPackage pkg)
        {
            var pins = pkg.ReadInt();
            for (var i = 0; i < pins; i++) Pins.Add(Pin.Read(pkg));
            var removals = pkg.ReadInt();
            for (var i = 0; i < removals; i++)
            {
                var id = pkg.ReadInt();
                // Dropping the key lets the same find be proposed again at once instead of after
                // 30 seconds.
                if (Pins.ById.TryGetValue(id, out var pin)) Proposed.Remove(Key(pin.Kind, pin.Pos, pin.Link));
                Pins.Remove(id);
            }

            var fog = pkg.ReadInt();
            var pixels = pkg.ReadInt();
            // With no fog yet, a blank one of the server's size is started if it matches the map,
            // so the pixels below can land.
            if (Fog.Size == 0 && fog > 0 && fog == MapSize) Fog.Reset(fog);
            for (var i = 0; i < pixels; i++)
            {
                var index = pkg.ReadInt();
                // Pixels are applied only when the server's fog size equals ours, and painted only
                // when Fog.Set returns true.
                if (fog == Fog.Size && Fog.Set(index)) Paint(index);
            }
            Version++;
        }

        public static void ReadHidden(bool first, System.Collections.Generic.List<int> ids)
        {
            if (first) Hidden.Clear();
            foreach (var id in ids) Hidden.Add(id);
            Version++;
        }

        // ---------------- what the player has found ----------------

        public static void Propose(string kind, string source, Vector3 pos, ZDOID link)
        {
            if (Pins.Same(kind, pos, link) != null) return;
            var key = Key(kind, pos, link);
            var now = Time.realtimeSinceStartup;
            // The same key is not queued twice within 30 seconds.
            if (Proposed.TryGetValue(key, out var tried) && now - tried < ProposeAgainAfter) return;
            Proposed[key] = now;
            // Only entries older than 30 seconds are pruned, so the count can stay above 4000.
            if (Proposed.Count > 4000) // forget what may be proposed again anyway
                foreach (var stale in Proposed.Where(kv => now - kv.Value >= ProposeAgainAfter).Select(kv => kv.Key).ToList())
                    Proposed.Remove(stale);

            if (PendingPins.Count < 500) PendingPins.Add(new Pin { Kind = kind, Source = source, Pos = pos, Link = link });
            // Min brings the next send forward but never delays one already due sooner.
            _nextSend = Mathf.Min(_nextSend, Time.time + SendNewAfter);
        }

        /// <summary>
        /// Unlinked finds share a key per 5-unit cell: x 12, z -7 gives 2.4 and -1.4, so
        /// "kind@2,-1".
        /// </summary>
        private static string Key(string kind, Vector3 pos, ZDOID link)
            => link.IsNone() ? $"{kind}@{Mathf.RoundToInt(pos.x / 5f)},{Mathf.RoundToInt(pos.z / 5f)}" : $"{kind}#{link}";

        /// Marks the map pixels within the radius as explored.
        public static void Explore(Vector3 at, float radius)
        {
            var map = Minimap.instance;
            if (map == null) return;
            var size = map.m_textureSize;
            if (Fog.Size == 0) Fog.Reset(size);
            // If the map size differs from the fog's, exploring is ignored.
            if (Fog.Size != size) return;

            var px = map.m_pixelSize;
            // The world origin is the map's centre pixel: with size 2048 and pixel size 12, x 120
            // gives 10 + 1024 = 1034. A radius of 50 gives r = ceil(4.17) = 5 pixels for the
            // circle test.
            var cx = Mathf.RoundToInt(at.x / px + size / 2f);
            var cz = Mathf.RoundToInt(at.z / px + size / 2f);
            var r = Mathf.CeilToInt(radius / px);
            for (var z = cz - r; z <= cz + r; z++)
            {
                if (z < 0 || z >= size) continue;
                for (var x = cx - r; x <= cx + r; x++)
                {
                    if (x < 0 || x >= size) continue;
                    if ((x - cx) * (x - cx) + (z - cz) * (z - cz) > r * r) continue;
                    var i = z * size + x;
                    if (!Fog.Set(i)) continue;
                    Paint(i);
                    if (PendingPixels.Count < 20000) PendingPixels.Add(i);
                }
            }
        }

        // ---------------- sending ----------------

        public static void Tick()
        {
            // The SetPixel calls from Paint are uploaded once per tick rather than once per pixel.
            if (_fogDirty && _fog != null) { _fog.Apply(false); _fogDirty = false; }
            if (Time.time < _nextSend || (PendingPins.Count == 0 && PendingPixels.Count == 0)) return;
            // Set before sending, so a failed report waits 3 seconds before the next try.
            _nextSend = Time.time + 3f; // a retry, if this one does not arrive
            if (Net.Report(PendingPins, Fog.Size, PendingPixels))
            {
                PendingPins.Clear();
                PendingPixels.Clear();
                Version++;
            }
        }

        private const float SendNewAfter = 0.1f;

        // ---------------- the fog, as the map's texture ----------------

        // Unseen pixels are white, seen ones blue.
        internal static readonly UnityEngine.Color32 Fogged  = new UnityEngine.Color32(255, 255, 255, 255);
        internal static readonly UnityEngine.Color32 Seen   = new UnityEngine.Color32(0, 0, 255, 255);

        private static UnityEngine.Texture2D _fog;
        private static bool _fogDirty;

        public static bool IsExplored(UnityEngine.Vector3 at, Minimap map)
        {
            var size = Fog.Size;
            if (size == 0 || map == null) return false;
            // The same world-to-pixel mapping as Explore.
            var x = UnityEngine.Mathf.RoundToInt(at.x / map.m_pixelSize + size / 2f);
            var z = UnityEngine.Mathf.RoundToInt(at.z / map.m_pixelSize + size / 2f);
            if (x < 0 || x >= size || z < 0 || z >= size) return false;
            return Fog.Has(z * size + x);
        }

        public static UnityEngine.Texture2D FogTexture
        {
            get
            {
                // First use may be before the server's copy arrives: start unexplored
                // rather than leaving the game without a map.
                if (Fog.Size == 0 && MapSize > 0) Fog.Reset(MapSize);
                if (_fog == null && Fog.Size > 0)
                {
                    _fog = new UnityEngine.Texture2D(Fog.Size, Fog.Size, UnityEngine.TextureFormat.RGBA32, false, true)
                    { name = "BrasaVo_Cartographer_fog", wrapMode = UnityEngine.TextureWrapMode.Clamp };
                    RepaintFog();
                }
                return _fog;
            }
        }

        private static void RepaintFog()
        {
            if (_fog == null) return;
            // A size change drops the texture; FogTexture makes one at the new size on next use.
            if (_fog.width != Fog.Size) { UnityEngine.Object.Destroy(_fog); _fog = null; return; }
            var pixels = new UnityEngine.Color32[Fog.Size * Fog.Size];
            for (var i = 0; i < pixels.Length; i++) pixels[i] = Fog.Has(i) ? Seen : Fogged;
            _fog.SetPixels32(pixels);
            _fog.Apply(false);
        }

        private static void Paint(int i)
        {
            if (_fog == null || Fog.Size == 0) return;
            // Reverses z * size + x into column and row.
            _fog.SetPixel(i % Fog.Size, i / Fog.Size, Seen);
            _fogDirty = true;
        }
    }
}
