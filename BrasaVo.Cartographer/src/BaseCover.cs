using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.Cartographer;

/// One area laid out on the ground around a piece: a centre, a radius and,
/// where it is uneven, how far it reaches along each ray.
internal struct CoverShape
{
    public const int Rays = 32;

    public float X, Z, R;
    public byte[] Reach;
    public bool On;

    /// <summary>
    /// With no per-ray reach the area is a circle of R. Otherwise, for example, 128 of 255 with R
    /// 10 gives about 5.02 m.
    /// </summary>
    public float ReachAt(int ray) => Reach != null ? (Reach[ray] / 255f) * R : R;

    public bool Same(CoverShape o)
    {
        if (On != o.On) return false;
        // Positions and radius within 5 cm count as the same.
        if (Mathf.Abs(X - o.X) > 0.05f || Mathf.Abs(Z - o.Z) > 0.05f || Mathf.Abs(R - o.R) > 0.05f) return false;
        if ((Reach == null) != (o.Reach == null)) return false;
        if (Reach != null)
        {
            for (int a = 0; a < Rays; a++)
            {
                // Bytes are widened to int before subtracting, so this cannot wrap. One step of
                // 255 is allowed either way.
                if (Mathf.Abs(Reach[a] - o.Reach[a]) > 1) return false;
            }
        }
        return true;
    }

    /// Flags: bit 0 open, bit 1 per-ray reach given.
    public void Write(ZPackage pkg)
    {
        pkg.Write((byte)((On ? 1 : 0) | (Reach != null ? 2 : 0)));
        pkg.Write(X);
        pkg.Write(Z);
        pkg.Write(R);
        if (Reach != null) pkg.Write(Reach);
    }

    public static CoverShape Read(ZPackage pkg)
    {
        byte flags = pkg.ReadByte();
        var shape = new CoverShape
        {
            On = (flags & 1) != 0,
            X = pkg.ReadSingle(), Z = pkg.ReadSingle(), R = pkg.ReadSingle(),
        };
        if ((flags & 2) != 0) 
        {
            shape.Reach = pkg.ReadByteArray();
            // A reach of the wrong length is dropped and the area reads as a circle of R.
            if (shape.Reach.Length != Rays) shape.Reach = null;
        }
        return shape;
    }
}

/// <summary>
/// Server-side record of the areas where pieces players built keep creatures
/// from spawning, kept up to date as pieces are built, moved or removed, as
/// their fires change and as the ground under them changes, and sent to the
/// peers that ask for it.
/// </summary>
internal static class BaseCover
{
    private struct Area
    {
        public Vector3 Offset;
        public float Radius;
        public float Half;
        public byte Needs;
    }

    /// <summary>
    /// Bits combine when an area sits under more than one fire object, and Met then asks for all of
    /// them at once.
    /// </summary>
    private const byte NeedsBurning = 1, NeedsFull = 2, NeedsHalf = 4, NeedsEmpty = 8;

    private struct FireRule
    {
        public float Half;
        public bool HasEmpty, Infinite;
    }

    /// What a base piece covers, by its prefab: where, how wide, how far up
    /// and down it reaches, and which states of the piece's fire it needs.
    /// <c>Needs</c> of zero means the area always counts.
    private static Dictionary<int, Area[]> _table;
    private static Dictionary<int, FireRule> _fires;

    private static double _redoAt;
    /// <summary>Pieces whose ground changed and that need laying out again.</summary>
    private static readonly HashSet<ZDOID> Redo = new();
    /// <summary>The walk over every object in the world, done a few
    /// milliseconds per tick.</summary>
    private static List<ZDO> _scan;
    private static int _scanAt;
    private static bool _ready;
    /// <summary>Whether the areas were allowed last time round. A change
    /// forgets everything found so far, starts the walk of all the pieces
    /// again, and tells anyone watching that their list starts over.</summary>
    private static bool _wasAllowed;

    private static bool Allowed => Plugin.NoSpawnAreasAllowed == null || Plugin.NoSpawnAreasAllowed.Value;

    private sealed class Piece
    {
        public Vector3 Pos;
        public Quaternion Rot;
        /// <summary>One laid-out area for each distinct area of the piece.</summary>
        public CoverShape[] Shapes;
        /// <summary>What each area needs, one list per area across the areas
        /// of the piece merged into it.</summary>
        public byte[][] Needs;
        /// <summary>Whether some area only counts in certain states of the
        /// piece's fire, so the piece is looked at again as its fire changes.</summary>
        public bool Gated;
        public Vector2s[] Zones;
    }

    /// <summary>Every piece found so far, by its ZDO.</summary>
    private static readonly Dictionary<ZDOID, Piece> Pieces = new();
    /// <summary>
    /// Each zone lists the pieces whose area squares reach into it. A ground change uses it to find
    /// what to lay out again.
    /// </summary>
    private static readonly Dictionary<Vector2s, HashSet<ZDOID>> ByZone = new();
    /// <summary>Pieces whose areas depend on their fire.</summary>
    private static readonly HashSet<ZDOID> Gated = new();
    private static double _gatedAt;

    private sealed class Listener
    {
        public readonly HashSet<ZDOID> Dirty = new();
        public bool Reset = true;
        public double NextAt, SentAt;
    }
    private static readonly Dictionary<long, Listener> Listeners = new();

    /// <summary>Times the work done in one tick.</summary>
    private static readonly Stopwatch Clock = new();

    /// <summary>How many milliseconds the walks may take in one tick before
    /// the rest carries on in the next one.</summary>
    private const double Budget = 3;

    /// <summary>About how many bytes of cover go into one message before the
    /// rest waits for the next.</summary>
    private const int MessageBytes = 4096;

    /// <summary>The least time between two messages to a remote peer.</summary>
    private const float Pace = 0.1f;

    /// <summary>How many bytes may wait in a peer's send queue before sending
    /// to it holds off.</summary>
    private const int QueueRoom = 4096;

    /// <summary>The longest a full send queue holds back messages to a peer.</summary>
    private const float LongestWait = 1f;

    /// <summary>How far apart points along a ray are tried, and how many
    /// halvings then narrow down where the area ends.</summary>
    private const float Step = 1f;
    private const int Halvings = 4;

    /// <summary>Ground changes heard, pieces queued by them, and pieces laid
    /// out again, kept so an admin can see what the plugin is doing.</summary>
    internal static int GroundHeard, GroundQueued, Relaid;

    /// <summary>
    /// Counts every shape, including those turned off by their fire.
    /// </summary>
    internal static int Count => Pieces.Values.Sum(p => p.Shapes.Length);
    internal static bool Ready => _ready;
    internal static IEnumerable<int> Kinds => _table?.Keys ?? Enumerable.Empty<int>();

    /// <summary>Drops everything kept about pieces and listeners.</summary>
    public static void Unload()
    {
        Forget();
        Listeners.Clear();
        // Left false so the next allowed tick clears and starts the walk afresh.
        _wasAllowed = false;
    }

    private static void Forget()
    {
        Pieces.Clear();
        ByZone.Clear();
        Gated.Clear();
        Redo.Clear();
        _scan = null;
        _ready = false;
    }

    /// <summary>Finds, for each piece that makes creatures stay away from the
    /// ground around it, how wide their circle is; done once, since the prefabs
    /// stay the same from then on.</summary>
    private static bool Table()
    {
        // Built once. It stays unbuilt until the scene exists, and Tick waits for it.
        if (_table != null) return true;
        if (ZNetScene.instance == null) return false;

        _table = new();
        _fires = new();
        var kept = new List<string>();
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null || prefab.GetComponent<global::Piece>() == null) continue;

            var fireplace = prefab.GetComponent<Fireplace>();
            var areas = new List<Area>();
            foreach (var area in prefab.GetComponentsInChildren<EffectArea>(true))
            {
                if ((area.m_type & EffectArea.Type.PlayerBase) == 0) continue;

                byte needs = 0;
                bool missable = false;
                for (var t = area.transform; t != null && t != prefab.transform; t = t.parent)
                {
                    var o = t.gameObject;
                    // The object carrying the base area is passed over, so it never gates the area
                    // or makes it missable even when inactive.
                    if (fireplace != null && o == fireplace.m_playerBaseObject) continue;
                    // Full and half only gate an area when the fireplace has both objects.
                    if (fireplace != null && (o == fireplace.m_enabledObject || o == fireplace.m_enabledObjectLow || o == fireplace.m_enabledObjectHigh))
                        needs |= NeedsBurning;
                    else if (fireplace != null && fireplace.m_fullObject != null && fireplace.m_halfObject != null && o == fireplace.m_fullObject)
                        needs |= NeedsFull;
                    else if (fireplace != null && fireplace.m_fullObject != null && fireplace.m_halfObject != null && o == fireplace.m_halfObject)
                        needs |= NeedsHalf;
                    else if (fireplace != null && o == fireplace.m_emptyObject)
                        needs |= NeedsEmpty;
                    else if (!o.activeSelf)
                    {
                        missable = true;
                        break;
                    }
                }
                if (missable) continue;

                var scale = area.transform.lossyScale;
                float biggest = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                float radius, half = 0f;
                var sphere = area.GetComponent<SphereCollider>();
                if (sphere != null)
                {
                    radius = sphere.radius * biggest;
                }
                else
                {
                    // Some areas are capsules instead of spheres; an upright
                    // one also reaches up and down along its height.
                    var capsule = area.GetComponent<CapsuleCollider>();
                    if (capsule == null) continue;
                    radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                    // Only a capsule standing within a degree of upright gets a height. For
                    // example, height 10, scale 1 and radius 2 give half 3, the straight part
                    // above and below the centre.
                    if (capsule.direction == 1 && Vector3.Angle(area.transform.up, Vector3.up) < 1f)
                        half = Mathf.Max(0f, capsule.height * Mathf.Abs(scale.y) * 0.5f - radius);
                }
                if (radius < 1f) continue;
                areas.Add(new Area
                {
                    Offset = prefab.transform.InverseTransformPoint(area.transform.TransformPoint(sphere != null ? sphere.center : area.GetComponent<CapsuleCollider>().center)),
                    Radius = radius, Half = half, Needs = needs,
                });
            }

            if (areas.Count == 0) continue;
            // Keyed by the same stable hash that GetPrefab returns for objects in the world.
            int hash = prefab.name.GetStableHashCode();
            _table[hash] = areas.ToArray();
            if (fireplace != null && areas.Any(x => x.Needs != 0))
                _fires[hash] = new FireRule
                {
                    Half = fireplace.m_halfThreshold,
                    HasEmpty = fireplace.m_emptyObject != null,
                    Infinite = fireplace.m_infiniteFuel,
                };
            // Marked with its fire only when every area of the piece needs some fire state.
            kept.Add($"{prefab.name} {areas.Max(x => x.Radius):0} m{(areas.All(x => x.Needs != 0) ? " (with its fire)" : "")}");
        }
        Plugin.Log.LogInfo($"Cartographer: {_table.Count} kinds of piece keep creatures from spawning ({string.Join(", ", kept)})");
        return true;
    }

    /// <summary>Whether the piece's fire is in a state these needs ask for.</summary>
    private static bool Met(byte needs, ZDO zdo, FireRule fire)
    {
        if (needs == 0) return true;
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        bool empty = fuel <= 0f;
        // Written as !(fuel > 0) so a NaN fuel counts as not burning. A missing state reads as 1,
        // burning. Infinite fuel burns with none.
        if ((needs & NeedsBurning) != 0 && (zdo.GetInt(ZDOVars.s_state, 1) != 1 || (!(fuel > 0f) && !fire.Infinite))) return false;
        // With an empty object, full and half both fail at zero fuel, so only the empty area shows
        // then.
        if ((needs & NeedsFull) != 0 && (!(fuel >= fire.Half) || (fire.HasEmpty && empty))) return false;
        if ((needs & NeedsHalf) != 0 && (!(fuel < fire.Half) || (fire.HasEmpty && empty))) return false;
        if ((needs & NeedsEmpty) != 0 && !empty) return false;
        return true;
    }

    /// <summary>
    /// Lays an area out on the ground: how far along each ray it reaches
    /// before the ground leaves it. False where the ground at its centre is
    /// outside it or it reaches less than a metre anywhere.
    /// </summary>
    private static bool Lay(Vector3 c, float r, float half, out CoverShape shape)
    {
        shape = default;
        float r2 = r * r;
        bool Inside(float u, Vector2 o)
        {
            // The test treats the area as a sphere around a vertical segment of height twice half.
            // Vertical distance within half counts as zero. For example, with r 10, half 0, a
            // point 6 m out whose ground is 9 m below gives 36 + 81 = 117, above 100, so it lies
            // outside.
            float p = Mathf.Max(0f, Mathf.Abs(Ground.HeightAt(c.x + u * o.x, c.z + u * o.y) - c.y) - half);
            return u * u + p * p < r2;
        }
        if (!Inside(0f, Vector2.zero))
            return false;

        var reaches = new float[CoverShape.Rays];
        float least = float.MaxValue, far = 0f;
        for (int a = 0; a < CoverShape.Rays; a++)
        {
            var o = Dirs[a];
            float ground = 0f;
            float stop = r;
            // Steps out a metre at a time until the ground leaves the area. If it never does, stop
            // stays at r.
            for (float u = Step; u < r; u += Step)
            {
                if (Inside(u, o)) ground = u;
                else { stop = u; break; }
            }
            // Four halvings between the last point inside and the first outside narrow the edge to
            // within 1/16 of the step.
            for (int n = 0; n < Halvings; n++)
            {
                float mid = (ground + stop) * 0.5f;
                if (Inside(mid, o)) ground = mid;
                else stop = mid;
            }
            reaches[a] = ground;
            least = Mathf.Min(least, ground);
            far = Mathf.Max(far, ground);
        }
        if (far < 1f) return false;

        shape = new CoverShape { X = c.x, Z = c.z, R = far };
        // When the rays differ by under 0.15 m the shape is sent as a plain circle. It takes the
        // shortest reach, so no ray claims more ground than it had.
        if (far - least < 0.15f)
        {
            shape.R = least;
            return true;
        }
        shape.Reach = new byte[CoverShape.Rays];
        for (int a = 0; a < CoverShape.Rays; a++)
            shape.Reach[a] = (byte)Mathf.Clamp(Mathf.FloorToInt(reaches[a] / far * 255f), 0, 255);
        return true;
    }

    private static Piece Make(ZDO zdo, Area[] areas)
    {
        var start = zdo.GetPosition();
        var rot = zdo.GetRotation();
        var shapes = new List<CoverShape>();
        // Areas at the same spot and of the same size are laid out once,
        // keeping what each of them needs.
        var needs = new List<List<byte>>();
        var zones = new HashSet<Vector2s>();
        var done = new List<(Vector3 At, float Radius, float Half, int Slot)>();
        foreach (var a in areas)
        {
            var c = start + rot * a.Offset;

            // Every zone the area's square reaches into.
            var low = ZoneSystem.GetZone(new Vector3(c.x - a.Radius, 0f, c.z - a.Radius));
            // The square around the circle may take in a corner zone the circle itself misses.
            var high = ZoneSystem.GetZone(new Vector3(c.x + a.Radius, 0f, c.z + a.Radius));
            for (int x = low.x; x <= high.x; x++)
                for (int y = low.y; y <= high.y; y++)
                    zones.Add(new Vector2s(x, y));

            // 0.0025 is 5 cm squared. Areas within 5 cm and 5 cm of size share one laid-out shape.
            int at = done.FindIndex(p => (p.At - c).sqrMagnitude < 0.0025f && Mathf.Abs(p.Radius - a.Radius) < 0.05f && Mathf.Abs(p.Half - a.Half) < 0.05f);
            if (at >= 0)
            {
                // Slot -1 marks a copy that could not be laid out, so nothing is kept for it.
                if (done[at].Slot >= 0) needs[done[at].Slot].Add(a.Needs);
                continue;
            }
            if (!Lay(c, a.Radius, a.Half, out var shape))
            {
                // Remembered, so areas like it are not laid out again.
                done.Add((c, a.Radius, a.Half, -1));
                continue;
            }
            done.Add((c, a.Radius, a.Half, shapes.Count));
            // Shapes start on; Light then turns off those whose fire state is not met.
            shape.On = true;
            shapes.Add(shape);
            needs.Add(new() { a.Needs });
        }
        var all = needs.Select(l => l.ToArray()).ToArray();
        return new Piece
        {
            Pos = start, Rot = rot, Shapes = shapes.ToArray(), Needs = all,
            Gated = all.Any(l => l.All(x => x != 0)),
            Zones = zones.ToArray(),
        };
    }

    /// <summary>Sets each area on or off by the state of the piece's fire;
    /// true if any of them changed.</summary>
    private static bool Light(Piece piece, ZDO zdo, int prefab)
    {
        if (!piece.Gated || !_fires.TryGetValue(prefab, out var fire)) return false;
        bool changed = false;
        for (int a = 0; a < piece.Shapes.Length; a++)
        {
            // A merged shape is open when any one of its areas' needs is met.
            bool open = piece.Needs[a].Any(n => Met(n, zdo, fire));
            if (piece.Shapes[a].On == open) continue;
            piece.Shapes[a].On = open;
            changed = true;
        }
        return changed;
    }

    /// <summary>Keeps a piece under every zone it reaches into and tells
    /// the listeners.</summary>
    private static void Put(ZDOID uid, Piece piece)
    {
        // The old entry is taken out of its zones first, so a moved piece is not left under zones
        // it no longer reaches. Listeners are told once, at the end.
        Drop(uid, false);
        Pieces[uid] = piece;
        foreach (var zone in piece.Zones)
        {
            if (!ByZone.TryGetValue(zone, out var uids)) ByZone[zone] = uids = new();
            uids.Add(uid);
        }
        if (piece.Gated) Gated.Add(uid);
        Changed(uid);
    }

    /// <summary>Forgets a piece, telling the listeners if asked to.</summary>
    private static void Drop(ZDOID uid, bool tell)
    {
        // An unknown piece is ignored, and no listener is told.
        if (!Pieces.TryGetValue(uid, out var piece)) return;
        Pieces.Remove(uid);
        Gated.Remove(uid);
        foreach (var zone in piece.Zones)
        {
            if (!ByZone.TryGetValue(zone, out var uids)) continue;
            uids.Remove(uid);
            if (uids.Count == 0) ByZone.Remove(zone);
        }
        if (tell) Changed(uid);
    }

    /// <summary>Marks a piece as changed for every listener.</summary>
    private static void Changed(ZDOID uid)
    {
        foreach (var l in Listeners.Values) l.Dirty.Add(uid);
    }

    /// <summary>
    /// A piece was added or changed: lays out the areas it keeps creatures
    /// from, unless it is of a kind that has none. A piece no player built is
    /// forgotten.
    /// </summary>
    public static void Seen(ZDO zdo, int prefab)
    {
        // Before the walk starts nothing is recorded; the walk will find the object anyway.
        if (!_ready && _scan == null) return;
        if (_table == null || zdo == null || !_table.TryGetValue(prefab, out var areas)) return;
        // A creator of zero means no player built it, so any earlier record is dropped and
        // listeners are told.
        if (zdo.GetLong(ZDOVars.s_creator, 0) == 0)
        {
            Drop(zdo.m_uid, true);
            return;
        }
        // Under 5 cm and half a degree of movement the shapes are kept as they are.
        if (Pieces.TryGetValue(zdo.m_uid, out var had)
            && (had.Pos - zdo.GetPosition()).sqrMagnitude < 0.0025f
            && Quaternion.Angle(had.Rot, zdo.GetRotation()) < 0.5f)
        {
            // Not moved: only its fire may have changed.
            if (Light(had, zdo, prefab)) Changed(zdo.m_uid);
            return;
        }
        var piece = Make(zdo, areas);
        Light(piece, zdo, prefab);
        Put(zdo.m_uid, piece);
    }

    public static void Destroying(ZDOID uid)
    {
        Drop(uid, true);
    }

    /// <summary>The ground changed in a zone: the pieces reaching into it are
    /// laid out again a second later.</summary>
    public static void GroundChanged(Vector3 at)
    {
        GroundHeard++;
        if (!_ready && _scan == null) return;
        var zone = ZoneSystem.GetZone(at);
        Ground.Forget(zone);
        if (!ByZone.TryGetValue(zone, out var uids) || uids.Count == 0) return;
        GroundQueued += uids.Count;
        Redo.UnionWith(uids);
        // Only a new batch sets the time. Further edits within that second join it without putting
        // it off.
        if (_redoAt <= global::BrasaVo.Cartographer.Clock.Now) _redoAt = global::BrasaVo.Cartographer.Clock.Now + 1;
    }

    /// <summary>
    /// Whatever this tick has time for: the walk of all objects, the pieces
    /// whose fire may have changed, the pieces whose ground changed, and the
    /// messages to whoever is listening.
    /// </summary>
    public static void Tick()
    {
        bool allowed = Allowed;
        // Listeners get the new allowed flag at once in an empty message. Their lists start over
        // with the next message that holds pieces.
        if (allowed != _wasAllowed)
        {
            _wasAllowed = allowed;
            Forget();
            foreach (var peer in Listeners)
            {
                peer.Value.Dirty.Clear();
                peer.Value.Reset = true;
                Answer(peer.Key);
            }
        }
        // Until the prefab table can be built, or while areas are not allowed, nothing else is
        // done, not even sending.
        if (!allowed || !Server.Loaded || !Server.WorldReady || !Table()) return;

        Clock.Restart();

        if (!_ready)
        {
            // Every object is walked once, a few milliseconds per tick,
            // before anything else is done.
            if (_scan == null)
            {
                // A copy of the objects is walked, so objects added or removed meanwhile do not
                // disturb the walk.
                _scan = Objects(ZDOMan.instance).Values.ToList();
                _scanAt = 0;
            }
            while (_scanAt < _scan.Count && Clock.Elapsed.TotalMilliseconds < Budget)
            {
                var zdo = _scan[_scanAt];
                if (zdo != null && zdo.IsValid()) Seen(zdo, zdo.GetPrefab());
                _scanAt++;
            }
            // The fire checks, ground redos and sending all wait until the walk is done.
            if (_scanAt < _scan.Count) return;
            _scan = null;
            _ready = true;
            Plugin.Log.LogInfo($"Cartographer: {Pieces.Count} pieces players built keep creatures from spawning ({Count} areas)");
        }

        double now = global::BrasaVo.Cartographer.Clock.Now;

        // Pieces whose areas depend on their fire are looked at again every
        // two seconds; those that are gone are forgotten.
        if (now >= _gatedAt && Gated.Count > 0)
        {
            _gatedAt = now + 2;
            // A copy, since Drop removes from Gated. Every uid in Gated is also in Pieces, because
            // Put and Drop change both.
            foreach (var uid in Gated.ToList())
            {
                var zdo = ZDOMan.instance.GetZDO(uid);
                if (zdo == null) { Drop(uid, true); continue; }
                // Fire changes are picked up at most two seconds late.
                if (Light(Pieces[uid], zdo, zdo.GetPrefab())) Changed(uid);
            }
        }

        // Spread over as many ticks as need be.
        if (Redo.Count > 0 && now >= _redoAt)
        {
            // A copy, since entries are removed. What the budget leaves stays queued, and with
            // _redoAt passed it carries on next tick.
            foreach (var uid in Redo.ToList())
            {
                if (Clock.Elapsed.TotalMilliseconds >= Budget) break;
                Redo.Remove(uid);
                var zdo = ZDOMan.instance.GetZDO(uid);
                if (zdo == null || !_table.TryGetValue(zdo.GetPrefab(), out var areas)) { Drop(uid, true); continue; }
                var piece = Make(zdo, areas);
                Light(piece, zdo, zdo.GetPrefab());
                Relaid++;
                // Listeners are only told when the shapes differ, on or off included.
                if (!Pieces.TryGetValue(uid, out var had) || !SameShapes(had.Shapes, piece.Shapes))
                    Put(uid, piece);
            }
        }

        // A copy, since peers that have left are removed.
        foreach (var peer in Listeners.ToList())
        {
            if (!Here(peer.Key)) { Listeners.Remove(peer.Key); continue; }
            Send(peer.Key, peer.Value, now);
        }
    }

    private static bool SameShapes(CoverShape[] a, CoverShape[] b)
    {
        if (a.Length != b.Length) return false;
        for (int n = 0; n < a.Length; n++)
            if (!a[n].Same(b[n])) return false;
        return true;
    }

    /// <summary>
    /// The local session has no peer entry but still counts as here.
    /// </summary>
    private static bool Here(long peer) => peer == ZDOMan.GetSessionID() || ZNet.instance.GetPeer(peer) != null;

    /// <summary>A peer has asked for the cover of what has been built, or no
    /// longer wants it; whoever asks again gets it all once more.</summary>
    public static void Want(long peer, bool want)
    {
        if (want)
        {
            // A new listener gets every piece that has areas.
            var listener = new Listener();
            // Reset starts true, so the first message tells the peer to start over. Pieces with no
            // shapes are left out.
            listener.Dirty.UnionWith(Pieces.Where(p => p.Value.Shapes.Length > 0).Select(p => p.Key));
            Listeners[peer] = listener;
        }
        else
        {
            Listeners.Remove(peer);
        }
        // Every request, and every withdrawal, is answered at once with an empty message.
        Answer(peer);
    }

    /// <summary>Starts a cover message: its kind, whether the areas are
    /// allowed, whether the peer starts over, whether the list is complete,
    /// and how many pieces follow.</summary>
    private static ZPackage Header(bool reset, bool complete, int count)
    {
        var pkg = Net.NewPackage();
        pkg.Write((byte)1);
        pkg.Write(Allowed);
        pkg.Write(reset);
        pkg.Write(complete);
        pkg.Write(count);
        return pkg;
    }

    /// <summary>Answers a peer at once with a message that holds no pieces.</summary>
    private static void Answer(long peer)
    {
        Net.SendCover(peer, Header(false, false, 0));
    }

    /// <summary>
    /// Sends what this listener is behind with. The local peer gets it all at
    /// once; a remote peer gets one message at a time, paced, and none while
    /// its send queue is full, for up to a second since the last one.
    /// </summary>
    private static void Send(long peer, Listener l, double now)
    {
        bool here = peer == ZDOMan.GetSessionID();
        while (l.Reset || l.Dirty.Count > 0)
        {
            if (!here)
            {
                if (now < l.NextAt) return;
                var queue = ZNet.instance.GetPeer(peer)?.m_socket;
                // A send queue over 4096 bytes holds sending off, but never for more than a second
                // after the last message.
                if (queue != null && queue.GetSendQueueSize() > QueueRoom && now - l.SentAt < LongestWait) return;
                l.NextAt = now + Pace;
                l.SentAt = now;
            }
            var uids = new List<ZDOID>();
            int bytes = 0;
            foreach (var uid in l.Dirty)
            {
                // The size is checked before each piece is added, so a message can go past 4096 by
                // one piece.
                if (bytes >= MessageBytes) break;
                uids.Add(uid);
                // 13 bytes per uid and count. A round shape is 13: its flags and three floats. A
                // shape with reach adds its 32 bytes and their length, giving 49.
                bytes += 13;
                if (Pieces.TryGetValue(uid, out var piece))
                    foreach (var s in piece.Shapes) bytes += s.Reach != null ? 49 : 13;
            }
            foreach (var uid in uids) l.Dirty.Remove(uid);
            // Complete only once nothing is left to send and the walk is done.
            var pkg = Header(l.Reset, l.Dirty.Count == 0 && _ready, uids.Count);
            foreach (var uid in uids)
            {
                pkg.Write(uid);
                if (Pieces.TryGetValue(uid, out var piece))
                {
                    pkg.Write((byte)piece.Shapes.Length);
                    foreach (var s in piece.Shapes) s.Write(pkg);
                }
                else
                {
                    // Zero shapes tells the peer the piece is gone.
                    pkg.Write((byte)0);
                }
            }
            l.Reset = false;
            Net.SendCover(peer, pkg);
            // A remote peer gets one message per tick; the local peer gets everything now.
            if (!here) return;
        }
    }

    /// <summary>The directions of the rays an area is laid out along.</summary>
    private static readonly Vector2[] Dirs = Enumerable.Range(0, CoverShape.Rays)
        .Select(i => new Vector2(Mathf.Cos(i * 2f * Mathf.PI / CoverShape.Rays), Mathf.Sin(i * 2f * Mathf.PI / CoverShape.Rays))).ToArray();
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects =
        AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

    internal static readonly int TerrainPrefab = "_TerrainCompiler".GetStableHashCode();
}

// Every object added is looked at: a terrain compiler means the ground
// changed, any other piece may keep creatures away.
[HarmonyPatch(typeof(ZDOMan), "AddIfPortal")]
static class CoverPieceSeen
{
    private static void Postfix(ZDO zdo, int prefabHash)
    {
        // Only the server keeps the record.
        if (!BrasaVo.Core.CorePlugin.IsServerSide) return;
        if (prefabHash == BaseCover.TerrainPrefab)
        {
            BaseCover.GroundChanged(zdo.GetPosition());
            return;
        }
        BaseCover.Seen(zdo, prefabHash);
    }
}

// A piece just built gets its creator here, so it is laid out at once.
[HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
static class CoverPieceBuilt
{
    private static void Postfix(Piece __instance)
    {
        if (!BrasaVo.Core.CorePlugin.IsServerSide) return;
        var nview = __instance.GetComponent<ZNetView>();
        var zdo = nview != null ? nview.GetZDO() : null;
        if (zdo == null) return;
        BaseCover.Seen(zdo, zdo.GetPrefab());
    }
}

// Terrain edits are saved here; the pieces around them are laid out again.
[HarmonyPatch(typeof(TerrainComp), "Save")]
static class CoverGroundSaved
{
    private static void Postfix(TerrainComp __instance)
    {
        if (BrasaVo.Core.CorePlugin.IsServerSide && __instance != null)
            BaseCover.GroundChanged(__instance.transform.position);
    }
}
