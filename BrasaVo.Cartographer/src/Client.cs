/*
 * Keeps the client's copy of the shared map: pins, the explored-fog grid, hidden pin ids and the
 * covered ground the server reports. Server packets come in through ReadAll (full state, sets
 * Synced), ReadChanges (pin updates, removals and fog pixels), ReadHidden and ReadCover. Local
 * finds come in through Propose and Explore, which queue pins and fog pixels; Tick sends them in
 * batches through Net.Report. The explored grid is mirrored into a texture that is created on
 * first use, painted one pixel at a time and applied in Tick. CoverOverlay compares CoverVersion
 * to decide when to repaint, and Reset clears all of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    internal static class Client
    {
        public static readonly PinSet Pins = new PinSet();
        public static readonly Explored Fog = new Explored();
        /// <summary>
        /// Pin ids the server reports as hidden. The first ReadHidden packet replaces the set, and
        /// a pin in it is never marked as new when it grows.
        /// </summary>
        public static readonly HashSet<int> Hidden = new HashSet<int>();

        /// <summary>
        /// Outgoing queues, capped at Net.MaxPins and Net.MaxPixels. Anything past the cap is
        /// dropped, not held back. Tick clears both only after a send succeeds.
        /// </summary>
        private static readonly List<Pin> PendingPins = new List<Pin>();
        private static readonly List<int> PendingPixels = new List<int>();
        /// <summary>
        /// Key() of each proposed pin, mapped to the Clock time it was last proposed. The same key
        /// is not queued again within ProposeAgainAfter, and old entries are pruned once there are
        /// more than 4000.
        /// </summary>
        private static readonly Dictionary<string, double> Proposed = new Dictionary<string, double>();
        /// <summary>
        /// Recently revealed pins with the time each was seen, at most 64, with the oldest dropped
        /// first.
        /// </summary>
        internal static readonly List<(Pin Pin, double When)> NewMarks = new List<(Pin, double)>();

        // The covered ground as the server reports it, one group of shapes per piece, keyed by
        // that piece's id. Cover is the flattened list the overlay paints from.
        private static readonly Dictionary<ZDOID, CoverShape[]> CoverPieces = new Dictionary<ZDOID, CoverShape[]>();
        internal static readonly List<CoverShape> Cover = new List<CoverShape>();
        internal static int CoverVersion;
        internal static bool CoverAnswered;
        internal static bool CoverAllowed;

        /// <summary>
        /// Packet layout: version byte, the allowed, cleared and whole flags, a piece count, then
        /// for each piece its ZDOID and a shape count byte followed by that many shapes.
        /// </summary>
        public static void ReadCover(ZPackage pkg)
        {
            if (pkg.ReadByte() != 1) return;   // unknown version; nothing is covered

            bool allowed = pkg.ReadBool();
            bool cleared = pkg.ReadBool();
            bool whole  = pkg.ReadBool();
            int  n      = pkg.ReadInt();

            // When the cover is not allowed, the kept pieces are dropped, so Cover ends up holding
            // only the pieces sent in this packet.
            if (cleared || !allowed) CoverPieces.Clear();
            for (int i = 0; i < n; i++)
            {
                ZDOID id = pkg.ReadZDOID();
                int   k  = pkg.ReadByte();
                // A shape count of zero removes the piece.
                if (k == 0) CoverPieces.Remove(id);
                else
                {
                    var s = new CoverShape[k];
                    for (int j = 0; j < k; j++) s[j] = CoverShape.Read(pkg);
                    CoverPieces[id] = s;
                }
            }

            // The version still moves on the first answer or when allowed flips, even if Cover is
            // not rebuilt below.
            bool changed = !CoverAnswered || CoverAllowed != allowed;
            CoverAnswered = true;
            CoverAllowed = allowed;

            // Cover is rebuilt only on a whole packet or when the cover is not allowed; partial
            // updates wait in CoverPieces until then.
            if (whole || !allowed)
            {
                Cover.Clear();
                foreach (var g in CoverPieces.Values) Cover.AddRange(g);
                changed = true;
            }

            if (changed) CoverVersion++;
        }

        /// <summary>
        /// Returns to the state before any server data, and destroys the fog texture. Version and
        /// CoverVersion are bumped so anything comparing them sees the change.
        /// </summary>
        public static void Reset()
        {
            CoverPieces.Clear();
            Cover.Clear();
            CoverOverlay.Clear();
            CoverAnswered = CoverAllowed = false;
            CoverVersion++;
            NewMarks.Clear();
            _joining = false;
            Pins.Clear();
            Hidden.Clear();
            Fog.Reset(0);
            PendingPins.Clear();
            PendingPixels.Clear();
            Proposed.Clear();
            Synced = false;
            if (_fog != null) UnityEngine.Object.Destroy(_fog);
            _fog = null;
            Version++;
        }

        /// <summary>
        /// Zero when there is no minimap; the fog code treats zero as size unknown.
        /// </summary>
        public static int MapSize => Minimap.instance != null ? Minimap.instance.m_textureSize : 0;

        /// <summary>
        /// Full state: the pin count and pins, then the fog size and its byte array.
        /// </summary>
        public static void ReadAll(ZPackage pkg)
        {
            Pins.Clear();
            int pins = pkg.ReadInt();
            for (int i = 0; i < pins; i++) Pins.Add(Pin.Read(pkg));

            int size = pkg.ReadInt();
            byte[] fog = pkg.ReadByteArray();

            int mine = MapSize;
            // Server fog is taken only when its size is positive and matches the local map, or the
            // local size is unknown. For example, 2048 against a local 2048 loads; 2048 against
            // 4096 gives an empty 4096 grid.
            if (size > 0 && (mine == 0 || size == mine)) Fog.Load(size, fog);
            else Fog.Reset(mine);

            Proposed.Clear();
            Synced = true;
            // Starts the join window: ReadChanges marks nothing as new until 300 seconds have
            // passed, or until the first ReadHidden packet ends the window.
            _joining = true;
            _joinedAt = Clock.Now;
            RepaintFog();
            Version++;
        }

        public static void ReadChanges(ZPackage pkg)
        {
            int n = pkg.ReadInt();
            if (_joining && Clock.Now - _joinedAt > 300d) _joining = false;
            for (int i = 0; i < n; i++)
            {
                Pin pin = Pin.Read(pkg);
                bool known = Pins.ById.TryGetValue(pin.Id, out Pin was);
                // Marked as new only once synced and past the join: a pin not seen before, or a
                // known one that has just grown big enough and is not hidden.
                bool reveal = Synced && !_joining && !pin.MinedOut
                              && (!known || !Kinds.BigEnough(was) && Kinds.BigEnough(pin)
                                          && !Hidden.Contains(pin.Id));
                Pins.Add(pin);
                if (reveal)
                {
                    if (NewMarks.Count >= 64) NewMarks.RemoveAt(0);
                    NewMarks.Add((pin, Clock.Now));
                }
            }

            // Dropping the removed pin's Proposed entry lets the same spot be proposed again at
            // once, without waiting out the 30 seconds.
            int gone = pkg.ReadInt();
            for (int i = 0; i < gone; i++)
            {
                int id = pkg.ReadInt();
                if (Pins.ById.TryGetValue(id, out Pin gonePin))
                    Proposed.Remove(Key(gonePin.Kind, gonePin.Pos, gonePin.Link));
                Pins.Remove(id);
            }

            int size  = pkg.ReadInt();
            int count = pkg.ReadInt();
            // The grid is created here only if it is still empty and the sent size matches the
            // map. Pixels for any other size are read but ignored.
            if (Fog.Size == 0 && size > 0 && size == MapSize) Fog.Reset(size);
            for (int i = 0; i < count; i++)
            {
                int idx = pkg.ReadInt();
                // Only pixels not already set are painted.
                if (size == Fog.Size && Fog.Set(idx)) Paint(idx);
            }

            Version++;
        }

        /// <summary>
        /// One packet's slice of the hidden pins. The first packet replaces what was held.
        /// </summary>
        public static void ReadHidden(bool first, List<int> ids)
        {
            if (first) { Hidden.Clear(); _joining = false; }
            foreach (int id in ids) Hidden.Add(id);
            Version++;
        }

        /// <summary>
        /// Returns false when the map already holds the pin. It returns true when the pin was
        /// queued or was proposed within the last 30 seconds. For sized kinds with a patch, the
        /// check looks within the kind's Fold radius (10 by default): it rejects the pin if more
        /// than one pin is there, or if the nearest already holds at least this size.
        /// </summary>
        public static bool Propose(string kind, string source, Vector3 pos, ZDOID link, int size = 0)
        {
            if (size > 0 && Kinds.PatchOf(kind, source) != null)
            {
                var def = Kinds.Get(kind);
                var here = Pins.Nearest(kind, pos, def != null && def.Fold > 0 ? def.Fold : 10f, out int n);
                if (n > 1 || here != null && size <= Kinds.Held(here)) return false;
            }
            else if (Pins.Same(kind, pos, link, Kinds.IsMined((source ?? "").GetStableHashCode())) != null) return false;

            string key = Key(kind, pos, link);
            double now = Clock.Now;
            // A repeat within the window counts as done without queuing again.
            if (Proposed.TryGetValue(key, out double last) && now - last < ProposeAgainAfter) return true;
            Proposed[key] = now;
            if (Proposed.Count > 4000)
            {
                foreach (string k in Proposed.Where(kv => now - kv.Value >= ProposeAgainAfter).Select(kv => kv.Key).ToList())
                    Proposed.Remove(k);
            }

            // When the queue is full, the pin is not queued but the call still returns true.
            if (PendingPins.Count < Net.MaxPins)
                PendingPins.Add(new Pin { Kind = kind, Source = source, Pos = pos, Link = link, Count = Mathf.Clamp(size, 0, Kinds.MostCounted) });
            // Brings the next send forward to 0.1 seconds from now, but never pushes it later.
            _nextSend = Mathf.Min(_nextSend, Time.time + SendNewAfter);
            return true;
        }

        /// <summary>
        /// Unlinked pins are keyed by kind and position rounded to 5-unit cells. For example, kind
        /// "k" at x 12, z -7 gives "k@2,-1", since 2.4 rounds to 2 and -1.4 to -1. Linked pins are
        /// keyed by kind and link.
        /// </summary>
        private static string Key(string kind, Vector3 pos, ZDOID link)
            => link.IsNone() ? kind + "@" + Mathf.RoundToInt(pos.x / 5f) + "," + Mathf.RoundToInt(pos.z / 5f)
                              : kind + "#" + link;

        public static void Explore(Vector3 at, float radius)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            int size = map.m_textureSize;
            if (Fog.Size == 0) Fog.Reset(size);
            // A grid of another size is left untouched.
            if (Fog.Size != size) return;

            float px = map.m_pixelSize;
            // World to pixel, with the origin at the grid centre. For example, size 2048 and pixel
            // size 12 put x 120 at 10 + 1024 = 1034.
            int cx = Mathf.RoundToInt(at.x / px + size / 2f);
            int cy = Mathf.RoundToInt(at.z / px + size / 2f);
            int r = Mathf.CeilToInt(radius / px);
            for (int y = cy - r; y <= cy + r; y++)
            {
                if (y < 0 || y >= size) continue;
                for (int x = cx - r; x <= cx + r; x++)
                {
                    if (x < 0 || x >= size) continue;
                    // Keeps only pixels inside the circle of radius r.
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > r * r) continue;
                    int idx = y * size + x;
                    if (!Fog.Set(idx)) continue;                // already seen
                    Paint(idx);
                    if (PendingPixels.Count < Net.MaxPixels) PendingPixels.Add(idx);
                }
            }
        }

        /// <summary>
        /// Applies the painted pixels at most once per call, then sends what is queued. After any
        /// send attempt the next one waits 3 seconds; a failed batch stays queued for then.
        /// </summary>
        public static void Tick()
        {
            if (_fogDirty && _fog != null)
            {
                _fog.Apply(false);
                _fogDirty = false;
            }

            if (Time.time < _nextSend || (PendingPins.Count == 0 && PendingPixels.Count == 0)) return;
            _nextSend = Time.time + 3f;
            if (Net.Report(PendingPins, Fog.Size, PendingPixels))
            {
                PendingPins.Clear();
                PendingPixels.Clear();
                Version++;
            }
        }

        /// <summary>
        /// Uses the same world-to-pixel mapping as Explore. Returns false off the grid or when the
        /// size is unknown.
        /// </summary>
        public static bool IsExplored(Vector3 at, Minimap map)
        {
            int size = Fog.Size;
            if (size == 0 || map == null) return false;
            int x = Mathf.RoundToInt(at.x / map.m_pixelSize + size / 2f);
            int y = Mathf.RoundToInt(at.z / map.m_pixelSize + size / 2f);
            return x >= 0 && x < size && y >= 0 && y < size && Fog.Has(y * size + x);
        }

        private const float ProposeAgainAfter = 30f;
        private const float SendNewAfter = 0.1f;

        public static int Version { get; private set; }

        /// <summary>
        /// False until the full state has been read; changes that arrive before then are not
        /// marked as new.
        /// </summary>
        public static bool Synced { get; private set; }

        /// <summary>
        /// Time.time before which Tick will not send; Propose can only lower it.
        /// </summary>
        private static float _nextSend;
        private static bool _joining;
        private static double _joinedAt;

        private static Texture2D _fog;
        /// <summary>
        /// Set by Paint and cleared once Tick applies the texture.
        /// </summary>
        private static bool _fogDirty;

        /// <summary>
        /// Creates the texture on first use and fills it from Fog. It returns null while the map
        /// size is unknown.
        /// </summary>
        public static Texture2D FogTexture
        {
            get
            {
                if (Fog.Size == 0 && MapSize > 0) Fog.Reset(MapSize);
                if (_fog == null && Fog.Size > 0)
                {
                    _fog = new Texture2D(Fog.Size, Fog.Size, TextureFormat.RGBA32, false, true);
                    _fog.name = "BrasaVo_Cartographer_fog";
                    _fog.wrapMode = TextureWrapMode.Clamp;
                    RepaintFog();
                }
                return _fog;
            }
        }

        private static void RepaintFog()
        {
            if (_fog == null) return;
            if (_fog.width != Fog.Size)
            {
                // The map size has changed and the texture no longer fits it; drop it so it is
                // made again at the right size.
                UnityEngine.Object.Destroy(_fog);
                _fog = null;
                return;
            }
            // Rebuilds every pixel from the grid: Seen where explored, Fogged elsewhere.
            var pixels = new Color32[Fog.Size * Fog.Size];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = Fog.Has(i) ? Seen : Fogged;
            _fog.SetPixels32(pixels);
            _fog.Apply(false);
        }

        /// <summary>
        /// The index splits back into x = idx % size and y = idx / size, matching y * size + x in
        /// Explore.
        /// </summary>
        private static void Paint(int idx)
        {
            if (_fog == null || Fog.Size == 0) return;
            _fog.SetPixel(idx % Fog.Size, idx / Fog.Size, Seen);
            _fogDirty = true;
        }

        internal static readonly Color32 Fogged = new Color32(255, 255, 255, 255);
        internal static readonly Color32 Seen = new Color32(0, 0, 255, 255);
    }
}
