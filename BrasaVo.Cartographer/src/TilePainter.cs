using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    /// <summary>
    /// Draws a tile of the map from what's standing there: trees and doors as marks, rocks as
    /// shaded balls coloured per biome, logs as brown capsules, buildings by their floor, wall
    /// and roof parts in their material's palette, and ground the players have made over.
    /// Each tile carries a signature of what it was drawn from, so it is only redrawn when
    /// something on it changes.
    /// </summary>
    internal static class TilePainter
    {
        /// <summary>Metres past the tile's own edge that the world's sectors are searched for
        /// things that may reach into it.</summary>
        private const float Margin = 40f;

        /// <summary>How far, in metres, a roof may sit below a wall's foot and still count as
        /// covering it.</summary>
        internal const float CoverSlack = 0.15f;

        // ------------------------------------------------------------------
        // What a prefab looks like from overhead
        // ------------------------------------------------------------------

        /// <summary>The parts of a prefab that are solid matter, in the prefab's own space.</summary>
        internal sealed class Look
        {
            public DetailBaker.Kind Kind;
            public string Name;                  // the prefab's own name, for painting
            public WearNTear.MaterialType Material;   // what the piece is built of (building colour)
            public bool Roof;                    // the piece is a roof
            public bool Frame;                   // a beam or pole, left off the picture
            public float Reach;                  // how far past its own middle any of its solid reaches, m
            public bool Pieces;                  // the ZDO stores whether each part is still there
            /// <summary>Which area each of Boxes comes from (index into Burial.GameAreas), or -1
            /// for parts the game never hides.</summary>
            public int[] Area;
            public readonly List<(Vector3 c, Vector3 h, Quaternion q)> Boxes =
                new List<(Vector3, Vector3, Quaternion)>();
        }

        private static readonly Dictionary<int, Look> Looks = new Dictionary<int, Look>();

        internal static IEnumerable<Look> AllLooks => Looks.Values;

        internal static Look LookOf(int prefabHash)
        {
            if (Looks.TryGetValue(prefabHash, out var known)) return known;

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            var zNetView = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            var kind = zNetView != null
                ? DetailBaker.KindOf(zNetView, prefabHash)
                : DetailBaker.Kind.None;
            // Prefabs that don't draw are cached as null too, so the lookup isn't repeated.
            if (kind == DetailBaker.Kind.None) { Looks[prefabHash] = null; return null; }
            var look = new Look { Kind = kind, Name = prefab.name };
            var wearNTear = prefab.GetComponent<WearNTear>();
            if (wearNTear != null) look.Material = wearNTear.m_materialType;
            // a roof by its prefab name (but not a wall under one), or by the piece's own name
            var pieceName = prefab.GetComponent<Piece>()?.m_name ?? "";
            look.Roof = prefab.name.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0 && prefab.name.IndexOf("wall", StringComparison.OrdinalIgnoreCase) < 0
                || pieceName.IndexOf("rooftop", StringComparison.OrdinalIgnoreCase) >= 0
                || pieceName.IndexOf("cross", StringComparison.OrdinalIgnoreCase) >= 0;
            look.Frame = prefab.name.IndexOf("beam", StringComparison.OrdinalIgnoreCase) >= 0
                || prefab.name.IndexOf("pole", StringComparison.OrdinalIgnoreCase) >= 0;
            var root = prefab.transform;
            // Every solid part of the prefab, each in the prefab's own space.
            look.Pieces = prefab.GetComponent<MineRock5>() != null;
            var areas = look.Pieces ? Burial.GameAreas(prefab) : null;
            var inAreas = new List<int>();
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger) continue;   // triggers aren't solid
                Bounds local;
                switch (collider)
                {
                    case BoxCollider b: local = new Bounds(b.center, b.size); break;
                    case MeshCollider m when m.sharedMesh != null: local = m.sharedMesh.bounds; break;
                    case SphereCollider s: local = new Bounds(s.center, Vector3.one * (s.radius * 2f)); break;
                    case CapsuleCollider c:
                        var size = Vector3.one * (c.radius * 2f);
                        // The capsule's long axis is at least its diameter, so a capsule shorter
                        // than it is wide becomes a sphere box.
                        size[c.direction] = Mathf.Max(c.height, c.radius * 2f);
                        local = new Bounds(c.center, size);
                        break;
                    default: continue;   // an unreadable collider counts nothing
                }
                Add(look, root, collider.transform, local);
                // Area stays parallel to Boxes: one entry per box added in this loop, in the same
                // order.
                inAreas.Add(areas != null ? areas.IndexOf(collider) : -1);   // -1: a part the game never hides
            }
            look.Area = inAreas.ToArray();
            // A prefab with nothing to collide with accounts for the rest by the meshes it draws.
            if (look.Boxes.Count == 0)
            {
                // Boxes taken from meshes have no area, so the per-piece flags cannot apply to
                // them.
                look.Pieces = false;
                foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                    if (filter.sharedMesh != null)
                        Add(look, root, filter.transform, filter.sharedMesh.bounds);
            }
            if (kind == DetailBaker.Kind.Tree)
                // a tree reaches as far as its crown spreads
                look.Reach = Mathf.Max(look.Reach, DetailBaker.CrownReach(prefab.name));
            // Trees and doors are drawn as marks and are kept even with no box; anything else with
            // no box is not drawn.
            if (look.Boxes.Count == 0 && kind != DetailBaker.Kind.Tree && kind != DetailBaker.Kind.Door) { Looks[prefabHash] = null; return null; }
            Looks[prefabHash] = look;
            return look;
        }

        private static void Add(Look look, Transform root, Transform part, Bounds local)
        {
            // Maps the part's local space into the prefab root's; scale is read from the column
            // lengths, rotation from the z and y columns.
            var fromPart = root.worldToLocalMatrix * part.localToWorldMatrix;
            var centre = fromPart.MultiplyPoint3x4(local.center);
            var scale = new Vector3(fromPart.GetColumn(0).magnitude, fromPart.GetColumn(1).magnitude,
                                    fromPart.GetColumn(2).magnitude);
            var rotation = Quaternion.LookRotation(fromPart.GetColumn(2), fromPart.GetColumn(1));
            var half = Vector3.Scale(local.extents, scale);
            look.Boxes.Add((centre, half, rotation));
            // Reach is the part's flat distance from the prefab's middle plus its half-diagonal, a
            // bound that holds at any rotation.
            look.Reach = Mathf.Max(look.Reach, new Vector2(centre.x, centre.z).magnitude + half.magnitude);
        }

        // ------------------------------------------------------------------
        // Reading the tile's ground out of the world's records
        // ------------------------------------------------------------------

        private delegate void FindObjectsFn(ZDOMan man, Vector2s sector, List<ZDO> objects,
                                            HashSet<ZoneSystem.SectorIndex> visited);
        private static readonly FindObjectsFn FindObjects = AccessTools.MethodDelegate<FindObjectsFn>(
            AccessTools.Method(typeof(ZDOMan), "FindObjects"));

        private static readonly List<ZDO> Found = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited =
            new HashSet<ZoneSystem.SectorIndex>();

        private static readonly int TerrainPrefab = "_TerrainCompiler".GetStableHashCode();

        private static readonly List<(ZDO zdo, Look look, bool[] pieces)> Things =
            new List<(ZDO, Look, bool[])>();
        private static readonly List<ZDO> GroundZdos = new List<ZDO>();

        private static void Gather(int tx, int tz, List<(ZDO zdo, Look look, bool[] pieces)> things,
                                   List<ZDO> ground)
        {
            things.Clear();
            ground.Clear();
            var centre = Detail.Centre(tx, tz);
            const float Half = 20f;
            // Sectors are searched Margin past the tile so large things centred outside it are
            // still found.
            var from = ZoneSystem.GetZone(centre - new Vector3(Half + Margin, 0f, Half + Margin));
            var to = ZoneSystem.GetZone(centre + new Vector3(Half + Margin, 0f, Half + Margin));
            for (int sx = from.x; sx <= to.x; sx++)
                for (int sz = from.y; sz <= to.y; sz++)
                {
                    Found.Clear();
                    Visited.Clear();
                    FindObjects(ZDOMan.instance, new Vector2s(sx, sz), Found, Visited);
                    foreach (var zdo in Found)
                    {
                        if (zdo == null || !zdo.IsValid()) continue;
                        var hash = zdo.GetPrefab();
                        if (hash == TerrainPrefab) { ground.Add(zdo); continue; }
                        var look = LookOf(hash);
                        if (look == null) continue;
                        // Things in interiors aren't on the map.
                        var at = zdo.GetPosition();
                        if (Character.InInterior(at)) continue;
                        // Only what reaches into the tile.
                        var reach = Half + look.Reach * Scale(zdo).x + 1f;
                        if (Mathf.Abs(at.x - centre.x) > reach ||
                            Mathf.Abs(at.z - centre.z) > reach) continue;
                        // buried things count only once exposed
                        if (Kinds.IsBuried(hash) && !Burial.Exposed(zdo)) continue;
                        var pieces = look.Pieces ? Kept(zdo, look) : null;
                        // A rock whose every piece is gone is dropped; pieces being null means the
                        // record keeps no per-piece flags.
                        if (pieces != null && Array.IndexOf(pieces, true) < 0) continue;  // it's all mined out
                        things.Add((zdo, look, pieces));
                    }
                }
        }

        /// <summary>Which parts of a rock are still there, per the record's per-area flags.</summary>
        private static bool[] Kept(ZDO zdo, Look look)
        {
            var areas = Burial.AreasOf(zdo.GetPrefab());
            var left = Burial.Left(zdo, areas);
            var showing = Burial.PiecesShowing(zdo);
            var kept = new bool[look.Boxes.Count];
            for (int i = 0; i < kept.Length; i++)
            {
                int a = i < look.Area.Length ? look.Area[i] : -1;
                // Parts outside any area, or with an area index past what the record knows, always
                // count as kept.
                kept[i] = a < 0 || a >= areas || (left[a] && showing[a]);
            }
            return kept;
        }

        internal static Vector3 Scale(ZDO zdo)
        {
            var scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            // A stored zero vector means no per-axis scale; the uniform scalar, default 1, is used
            // instead.
            if (scale != Vector3.zero) return scale;
            float uniform = zdo.GetFloat(ZDOVars.s_scaleScalarHash, 1f);
            return new Vector3(uniform, uniform, uniform);
        }

        // ------------------------------------------------------------------
        // The picture of a tile
        // ------------------------------------------------------------------

        public static uint Signature(int tx, int tz)
        {
            Gather(tx, tz, Things, GroundZdos);
            return SignatureOf(Things, GroundZdos, tx, tz);
        }

        /// <summary>The picture's signature, from what <see cref="Gather"/> found: each thing's
        /// prefab, position, angle and standing pieces, and the revision of each ground record
        /// the tile covers. 0 when there is nothing to draw.</summary>
        private static uint SignatureOf(List<(ZDO zdo, Look look, bool[] pieces)> things, List<ZDO> ground,
                                        int tx, int tz)
        {
            uint hash = 0;
            foreach (var (zdo, _, pieces) in things)
            {
                // Position, angle, model and which pieces are still standing.
                var position = zdo.GetPosition();
                var angle = zdo.GetRotation();
                uint h = (uint)zdo.GetPrefab();
                // Positions are hashed at 0.1 m and the rotation's y and w at 0.01, so smaller
                // movements do not trigger a redraw.
                h = h * 31u + (uint)Mathf.RoundToInt(position.x * 10f);
                h = h * 31u + (uint)Mathf.RoundToInt(position.z * 10f);
                h = h * 31u + (uint)Mathf.RoundToInt(angle.y * 100f);
                h = h * 31u + (uint)Mathf.RoundToInt(angle.w * 100f);
                if (pieces != null)
                    for (int i = 0; i < pieces.Length; i++)
                        if (pieces[i]) h = h * 31u + (uint)i + 1u;
                // Each thing's hash is spread by a large odd multiplier and then summed, so the
                // signature does not depend on the order things were found in.
                h *= 2654435761u;
                hash += h;
            }
            // Made ground: its data revision only.
            for (int i = 0; i < ground.Count; i++)
                if (Covers(ground[i], tx, tz))
                    hash += ground[i].DataRevision * 40503u + 7u;
            // Zero is kept for "nothing to draw": a hash that lands on zero by chance also reads
            // as empty.
            if (hash == 0) return 0;
            // The low byte marks the version of the drawing.
            return (hash & ~Detail.StyleMask) | Detail.Style;
        }

        /// <summary>Whether a world zone's ground belongs on a tile's picture: the zone's middle
        /// decides.</summary>
        private static bool Covers(ZDO terrain, int tx, int tz)
        {
            var at = terrain.GetPosition();
            var centre = Detail.Centre(tx, tz);
            const float Half = 50f;
            // Only the zone's middle is tested, against 50 m, so a zone is included or left out as
            // a whole.
            return Mathf.Abs(at.x - centre.x) < Half && Mathf.Abs(at.z - centre.z) < Half;
        }

        /// <summary>Everything a tile's picture needs, as plain data: each thing's position, angle,
        /// scale, look, biome and standing pieces, and the ground records it covers.</summary>
        internal sealed class Job
        {
            public int Tx, Tz;
            public uint Sig;
            /// <summary>Who asked for the tile, or 0.</summary>
            public long Asker;
            public byte[] Png;         // the encoded picture, null until drawn
            public UnityEngine.Color32[] Pixels;   // the picture's pixels, null until drawn
            public readonly List<(Vector3 pos, Quaternion rot, Vector3 scale, Look look, Heightmap.Biome biome,
                                  bool[] pieces)> Things
                = new List<(Vector3, Quaternion, Vector3, Look, Heightmap.Biome, bool[])>();
            public readonly List<GroundData> Grounds = new List<GroundData>();
        }

        public static Job Snapshot(int tx, int tz)
        {
            Gather(tx, tz, Things, GroundZdos);
            var job = new Job { Tx = tx, Tz = tz, Sig = SignatureOf(Things, GroundZdos, tx, tz) };
            if (job.Sig == 0) return job;
            var world = WorldGenerator.instance;
            foreach (var (zdo, look, pieces) in Things)
            {
                var at = zdo.GetPosition();
                // only rocks and trees are coloured by their biome
                var biome = world != null && (look.Kind == DetailBaker.Kind.Rock || look.Kind == DetailBaker.Kind.Tree)
                    ? world.GetBiome(at)
                    : Heightmap.Biome.Meadows;
                job.Things.Add((at, zdo.GetRotation(), Scale(zdo), look, biome, pieces));
            }
            foreach (var terrain in GroundZdos)
            {
                if (!Covers(terrain, tx, tz)) continue;
                var data = GroundData.Of(terrain);
                if (data != null) job.Grounds.Add(data);
            }
            return job;
        }

        public static (uint sig, byte[] png) Paint(int tx, int tz)
        {
            var job = Snapshot(tx, tz);
            Draw(job);
            return (job.Sig, job.Png);
        }

        public static void Draw(Job job)
        {
            if (job.Sig == 0) return;
            int tx = job.Tx, tz = job.Tz;
            const int n = Detail.Painted;
            // The picture is 80 pixels of 0.5 m (40 m) starting 4 m before the tile's 32 m grid
            // step, so neighbouring tiles overlap by 4 m on each side.
            float ox = tx * Detail.TileSize - 4f;
            float oz = tz * Detail.TileSize - 4f;
            var trees = new List<(Vector3 pos, string name, float scale)>();
            var doors = new List<(Vector3 pos, Vector3 across, string name)>();
            var rock = new bool[n * n];
            var rockStyle = new byte[n * n];
            var rockColours = new List<(Color fill, Color line)>();
            var rockTone = new byte[n * n];
            var rockBig = new bool[n * n];
            var log = new bool[n * n];
            var top = new float[n * n];
            for (int i = 0; i < top.Length; i++) top[i] = float.MinValue;
            var built = new byte[n * n];
            var material = new WearNTear.MaterialType[n * n];
            var roof = new bool[n * n];
            var roofs = new List<Slab>();
            var cover = new float[n * n];
            for (int i = 0; i < cover.Length; i++) cover[i] = float.MinValue;

            // Roofs first, so walls under them can be left out.
            foreach (var (pos, rot, _, look, _, _) in job.Things)
            {
                if (look.Kind != DetailBaker.Kind.Built || !look.Roof) continue;
                foreach (var box in look.Boxes)
                {
                    if (RoleOf(look, rot, box, out _) != PartRole.Roof) continue;
                    var slab = new Slab(pos, rot, box);
                    roofs.Add(slab);
                    Raster(Corners(ox, oz, pos, rot, Vector3.one, box), n, i =>
                    {
                        // Cover holds the lowest face of the highest roof over each pixel centre;
                        // MinValue means no roof.
                        if (slab.Column(ox + (i % n + 0.5f) * 0.5f, oz + (i / n + 0.5f) * 0.5f, out var under, out _))
                            cover[i] = Mathf.Max(cover[i], under);
                    });
                }
            }

            foreach (var (pos, rot, scale, look, biome, pieces) in job.Things)
            {
                switch (look.Kind)
                {
                    case DetailBaker.Kind.Tree:
                        bool mountain = look.Name.StartsWith("FirTree") && biome == Heightmap.Biome.Mountain;
                        trees.Add((pos, mountain ? "Mountain:" + look.Name : look.Name, scale.x));
                        break;
                    case DetailBaker.Kind.Door:
                        // A door with roof 1–3 m out on both sides of it is taken to be indoors
                        // and gets no mark.
                        if (!UnderRoof(roofs, pos, rot * Vector3.forward))
                            doors.Add((pos, rot * Vector3.right, look.Name));
                        break;
                    case DetailBaker.Kind.Rock:
                    {
                        var colours = DetailBaker.RockColours(look.Name, biome);
                        // Styles are indices into rockColours and stored in a byte, so more than
                        // 256 distinct colour pairs on one tile would wrap.
                        int style = rockColours.IndexOf(colours);
                        if (style < 0)
                        {
                            style = rockColours.Count;
                            rockColours.Add(colours);
                        }
                        for (int i = 0; i < look.Boxes.Count; i++)
                            if (pieces == null || pieces[i])
                                Ellipse(rock, rockStyle, (byte)style, rockTone, rockBig, n, ox, oz, pos, rot, scale, look.Boxes[i]);
                        break;
                    }
                    case DetailBaker.Kind.Log:
                        foreach (var box in look.Boxes)
                            Capsule(log, n, ox, oz, pos, rot, scale, box);
                        break;
                    case DetailBaker.Kind.Built:
                        foreach (var box in look.Boxes)
                            Piece(top, built, material, roof, cover, roofs, n, ox, oz, pos, rot, box, look);
                        break;
                }
            }

            // Later branches only draw where earlier ones left nothing, in this order: doors,
            // trees, floors, walls, wall outlines, logs, rocks, ground.
            var treeMarks = DetailBaker.TreeMarks(trees, tx, tz, n);
            var doorMarks = DetailBaker.DoorMarks(doors, tx, tz, n);
            var grounds = new DetailBaker.Ground[n * n];
            if (job.Grounds.Count > 0)
                for (int row = 0; row < n; row++)
                    for (int col = 0; col < n; col++)
                    {
                        var at = new Vector3(ox + (col + 0.5f) * 0.5f, 0f, oz + (row + 0.5f) * 0.5f);
                        foreach (var data in job.Grounds)
                            if (data.Has(at)) { grounds[row * n + col] = data.At(at); break; }
                    }

            var floors = new bool[n * n];
            var walls = new bool[n * n];
            for (int i = 0; i < n * n; i++)
            {
                floors[i] = built[i] == 1;
                walls[i] = built[i] == 2;
            }

            var pixels = new Color32[n * n];
            for (int row = 0; row < n; row++)
                for (int col = 0; col < n; col++)
                {
                    int i = row * n + col;
                    Color32 pixel;
                    if (doorMarks[i].a > 0)
                        pixel = doorMarks[i];
                    else if (treeMarks[i].a > 0)
                        pixel = treeMarks[i];
                    else if (floors[i])
                    {
                        var palette = Palette.Of(material[i]);
                        pixel = Outline(floors, col, row, n) ? palette.Line : roof[i] ? palette.Roof : palette.Floor;
                    }
                    else if (walls[i])
                        pixel = Palette.Of(material[i]).Wall;
                    else if (DetailBaker.Beside(walls, col, row, n))
                        pixel = Palette.Of(material[Neighbour(walls, col, row, n)]).Line;
                    else if (log[i])
                        pixel = DetailBaker.OuterEdge(log, col, row, n) ? DetailBaker.LogLine : DetailBaker.LogFill;
                    else if (rock[i])
                    {
                        var (fill, line) = rockColours[rockStyle[i]];
                        Color body = rockTone[i] == 1 ? ShadeOf(fill) : rockTone[i] == 2 ? LightOf(fill) : fill;
                        Color edge = rockBig[i] ? Color.Lerp(line, fill, 0.5f) : line;
                        pixel = DetailBaker.OuterEdge(rock, col, row, n) ? edge : body;
                    }
                    else if (grounds[i] != DetailBaker.Ground.None)
                    {
                        // paving gets its edge where it meets anything else
                        bool pavedEdge = grounds[i] == DetailBaker.Ground.Paved &&
                            (col > 0 && grounds[i - 1] != DetailBaker.Ground.Paved
                             || col < n - 1 && grounds[i + 1] != DetailBaker.Ground.Paved
                             || row > 0 && grounds[i - n] != DetailBaker.Ground.Paved
                             || row < n - 1 && grounds[i + n] != DetailBaker.Ground.Paved);
                        pixel = DetailBaker.GroundColour(grounds[i],
                            new Vector3(ox + (col + 0.5f) * 0.5f, 0f, oz + (row + 0.5f) * 0.5f), pavedEdge);
                    }
                    else
                        pixel = new Color32(0, 0, 0, 0);
                    pixels[i] = pixel;
                }
            job.Pixels = pixels;
            job.Png = Png.Encode(pixels, n, n);
        }

        /// <summary>Whether a floor pixel is drawn as outline: on the edge, or on the inner edge
        /// near a part of the floor that isn't edge.</summary>
        private static bool Outline(bool[] mask, int px, int py, int n)
        {
            if (DetailBaker.OuterEdge(mask, px, py, n)) return true;
            if (!DetailBaker.Edge(mask, px, py, n)) return false;
            // A pixel on the inner ring is drawn as line only if a non-edge floor pixel lies
            // within 3 pixels, so floors too narrow to have an inside get no double line.
            for (int dy = -3; dy <= 3; dy++)
                for (int dx = -3; dx <= 3; dx++)
                {
                    int x = px + dx, y = py + dy;
                    if (x >= 0 && y >= 0 && x < n && y < n && mask[y * n + x] && !DetailBaker.Edge(mask, x, y, n))
                        return true;
                }
            return false;
        }

        private static Color ShadeOf(Color c) => new Color(c.r * 0.86f, c.g * 0.86f, c.b * 0.86f, 1f);

        private static Color LightOf(Color c) => Color.Lerp(c, Color.white, 0.14f);

        internal static Color ShadeOfRock(Color c) => ShadeOf(c);

        internal static Color LightOfRock(Color c) => LightOf(c);

        /// <summary>The index of a set pixel beside (px, py).</summary>
        private static int Neighbour(bool[] mask, int px, int py, int n)
        {
            int i = py * n + px;
            if (px > 0 && mask[i - 1]) return i - 1;
            if (px < n - 1 && mask[i + 1]) return i + 1;
            if (py > 0 && mask[i - n]) return i - n;
            // When no set pixel is left, right or above, the one below is returned unchecked;
            // callers only ask where DetailBaker.Beside said a wall is adjacent.
            return i + n;
        }

        /// <summary>The outline, in pixels, of a box seen from above; a box thinner than
        /// <paramref name="thinnest"/> across is widened to it.</summary>
        private static Vector2[] Corners(float ox, float oz, Vector3 p, Quaternion q, Vector3 s,
                                         (Vector3 c, Vector3 h, Quaternion q) box, float thinnest = 0f)
        {
            var half = box.h;
            if (thinnest > 0f)
            {
                if (half.x < half.z && half.x < thinnest) half.x = thinnest;
                else if (half.z <= half.x && half.z < thinnest) half.z = thinnest;
            }
            var points = new Vector2[8];
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -half.x : half.x,
                                         (i & 2) == 0 ? -half.y : half.y,
                                         (i & 4) == 0 ? -half.z : half.z);
                var world = p + q * Vector3.Scale(box.c + box.q * corner, s);
                points[i] = new Vector2((world.x - ox) / 0.5f, (world.z - oz) / 0.5f);
            }
            return Hull(points);
        }

        internal static List<string> Gathered(int tx, int tz)
        {
            Gather(tx, tz, Things, GroundZdos);
            return Things.Select(t => t.look.Name).ToList();
        }

        internal static List<(string name, Vector3 at)> GatheredAt(int tx, int tz)
        {
            Gather(tx, tz, Things, GroundZdos);
            return Things.Select(t => (t.look.Name, t.zdo.GetPosition())).ToList();
        }

        internal static List<(ZDOID id, string name, List<int> areas)> GatheredPieces(int tx, int tz)
        {
            Gather(tx, tz, Things, GroundZdos);
            return Things.Select(t => (t.zdo.m_uid, t.look.Name,
                t.pieces == null
                    ? null
                    : Enumerable.Range(0, t.pieces.Length).Where(b => t.pieces[b]).Select(b => t.look.Area[b]).ToList()))
                .ToList();
        }

        /// <summary>One line per building part on the tile: its name, material, role, top and height.</summary>
        internal static List<string> Explain(int tx, int tz)
        {
            var lines = new List<string>();
            Gather(tx, tz, Things, GroundZdos);
            foreach (var (zdo, look, _) in Things)
            {
                if (look.Kind != DetailBaker.Kind.Built) continue;
                var rotation = zdo.GetRotation();
                foreach (var box in look.Boxes)
                {
                    var role = RoleOf(look, rotation, box, out float high);
                    float partTop = zdo.GetPosition().y + (rotation * box.c).y + high / 2f;
                    lines.Add(string.Format("{0}\t{1}\t{2}\ttop {3:0.0}\thigh {4:0.00}",
                                            look.Name, look.Material, role, partTop, high));
                }
            }
            lines.Sort();
            return lines;
        }

        /// <summary>Oriented box of a part in world space, asked where it spans a vertical column.</summary>
        internal readonly struct Slab
        {
            readonly Vector3 _centre, _half;
            readonly Quaternion _back;   // world into this box's own space
            public Slab(Vector3 p, Quaternion q, (Vector3 c, Vector3 h, Quaternion q) box)
            {
                _centre = p + q * box.c;
                _back = Quaternion.Inverse(q * box.q);
                _half = box.h;
            }

            /// <summary>The slab's span in the column over (x, z), if it's there at all.</summary>
            public bool Column(float x, float z, out float under, out float over, float spare = 0f)
            {
                // Finds the vertical ray through (x, z) in the box's own space and clips it
                // against each slab of the box; under and over are the heights where it enters and
                // leaves.
                var local = _back * new Vector3(x - _centre.x, -_centre.y, z - _centre.z);
                var direction = _back * Vector3.up;
                under = float.MinValue; over = float.MaxValue;
                for (int axis = 0; axis < 3; axis++)
                {
                    var reach = _half[axis] + spare;
                    // A ray parallel to an axis either lies within that slab everywhere or misses
                    // the box.
                    if (Mathf.Abs(direction[axis]) < 1e-6f) { if (Mathf.Abs(local[axis]) > reach) return false; continue; }
                    var a = (-reach - local[axis]) / direction[axis];
                    var b = (reach - local[axis]) / direction[axis];
                    if (a > b) { (a, b) = (b, a); }
                    under = Mathf.Max(under, a); over = Mathf.Min(over, b);
                }
                return under <= over;
            }
        }

        internal enum Role : byte
        {
            Roof,
            Floor,
            Wall,
        }

        /// <summary>What a standing part of a build is given on the picture.</summary>
        internal enum PartRole : byte
        {
            LeftOff,
            Floor,
            Roof,
            Wall,
        }

        /// <summary>A part's role by its shape: frames and small parts are left off, roofs are
        /// roofs, tall thin long parts are walls and the rest floors. <paramref name="high"/> is
        /// the part's height.</summary>
        internal static PartRole RoleOf(Look look, Quaternion q, (Vector3 c, Vector3 h, Quaternion q) box, out float high)
        {
            var right = q * box.q * Vector3.right;
            var up = q * box.q * Vector3.up;
            var forward = q * box.q * Vector3.forward;
            // Height is the box's vertical extent after rotation, summed over its three axes;
            // widths are its flattened extents the same way.
            high = (Mathf.Abs(right.y) * box.h.x + Mathf.Abs(up.y) * box.h.y + Mathf.Abs(forward.y) * box.h.z) * 2f;
            float acrossX = Flat(right) * box.h.x * 2f;
            float acrossY = Flat(up) * box.h.y * 2f;
            float acrossZ = Flat(forward) * box.h.z * 2f;
            float longest = Mathf.Max(acrossX, Mathf.Max(acrossY, acrossZ));
            float middle = acrossX + acrossY + acrossZ - longest - Mathf.Min(acrossX, Mathf.Min(acrossY, acrossZ));
            // Frames and parts under 0.9 m at their longest are left off; e.g. a 2×2×0.2 m part
            // lying flat has high 0.2 and becomes a floor.
            if (look.Frame || longest < 0.9f) return PartRole.LeftOff;
            if (look.Roof) return PartRole.Roof;
            // A wall is at least 0.9 m high, at most 1.2 m across its middle width and at least 1
            // m long.
            if (high >= 0.9f && middle <= 1.2f && longest >= 1f) return PartRole.Wall;
            return PartRole.Floor;
        }

        private static void Piece(float[] top, byte[] built, WearNTear.MaterialType[] material, bool[] roof,
                                  float[] cover, List<Slab> roofs, int n, float ox, float oz, Vector3 p,
                                  Quaternion q, (Vector3 c, Vector3 h, Quaternion q) box, Look look)
        {
            var role = RoleOf(look, q, box, out float high);
            if (role == PartRole.LeftOff) return;
            bool isWall = role == PartRole.Wall;
            // a wall under a roof along its whole length isn't seen
            if (isWall && roofs.Count > 0 &&
                UnderRoofAlong(roofs, p + q * box.c, Along(q, box), (q * box.c).y + p.y - high / 2f))
                return;
            // Walls are widened to at least 0.4 m half-width (0.8 m, 1.6 pixels) so a thin wall
            // still shows.
            var hull = Corners(ox, oz, p, q, Vector3.one, box, isWall ? 0.4f : 0f);
            float height = p.y + (q * box.c).y + high / 2f;
            float foot = height - high;
            Raster(hull, n, i =>
            {
                // Higher parts overwrite lower ones; a wall whose foot is within CoverSlack of the
                // roof above is left off that pixel.
                if (height < top[i] || isWall && cover[i] >= foot - CoverSlack) return;
                top[i] = height;
                built[i] = isWall ? (byte)2 : (byte)1;
                material[i] = look.Material;
                roof[i] = look.Roof;
            });
        }

        private static float Flat(Vector3 axis) => new Vector2(axis.x, axis.z).magnitude;

        /// <summary>The box's longest half-axis, flattened onto the ground.</summary>
        private static Vector3 Along(Quaternion q, (Vector3 c, Vector3 h, Quaternion q) box)
        {
            var longest = Vector3.zero;
            foreach (var axis in new[]
                     {
                         q * box.q * new Vector3(box.h.x, 0f, 0f),
                         q * box.q * new Vector3(0f, box.h.y, 0f),
                         q * box.q * new Vector3(0f, 0f, box.h.z),
                     })
            {
                var flat = new Vector3(axis.x, 0f, axis.z);
                if (flat.sqrMagnitude > longest.sqrMagnitude) longest = flat;
            }
            return longest;
        }

        private static bool UnderRoofAlong(List<Slab> roofs, Vector3 centre, Vector3 along, float foot)
        {
            foreach (float step in new[] { -0.4f, 0f, 0.4f })
            {
                var at = centre + along * step;
                bool covered = false;
                foreach (var slab in roofs)
                    if (slab.Column(at.x, at.z, out var under, out _, CoverSlack) && under >= foot - CoverSlack)
                    {
                        covered = true;
                        break;
                    }
                if (!covered) return false;
            }
            return true;
        }

        /// <summary>Whether a door has roof over it for three metres on either side.</summary>
        internal static bool UnderRoof(List<Slab> roofs, Vector3 at, Vector3 facing)
        {
            if (roofs.Count == 0) return false;
            var direction = new Vector3(facing.x, 0f, facing.z).normalized;
            foreach (float side in new[] { 1f, -1f })
                for (float metres = 1f; metres <= 3f; metres++)
                {
                    var probe = at + direction * (side * metres);
                    bool covered = false;
                    foreach (var slab in roofs)
                        if (slab.Column(probe.x, probe.z, out var under, out _) && under >= at.y - CoverSlack)
                        {
                            covered = true;
                            break;
                        }
                    if (!covered) return false;
                }
            return true;
        }

        /// <summary>A rock box as a shaded ellipse: tone 1 on the shaded side, 2 in the highlight.</summary>
        private static void Ellipse(bool[] mask, byte[] styles, byte style, byte[] tones, bool[] big, int n,
                                    float ox, float oz, Vector3 p, Quaternion q, Vector3 s,
                                    (Vector3 c, Vector3 h, Quaternion q) box)
        {
            var c = p + q * Vector3.Scale(box.c, s);
            var axisX = q * box.q * new Vector3(box.h.x * s.x, 0f, 0f);
            var axisZ = q * box.q * new Vector3(0f, 0f, box.h.z * s.z);
            var axisY = q * box.q * new Vector3(0f, box.h.y * s.y, 0f);
            var axes = new List<Vector3> { axisX, axisY, axisZ };
            axes.Sort((a, b) => (b.x * b.x + b.z * b.z).CompareTo(a.x * a.x + a.z * a.z));
            // Axes are converted to pixels and shrunk to 0.8, so rocks draw a little smaller than
            // their collision box; e.g. a 2 m half-axis gives a 3.2 pixel radius.
            var u = new Vector2(axes[0].x, axes[0].z) / 0.5f * 0.8f;
            var w = new Vector2(axes[1].x, axes[1].z) / 0.5f * 0.8f;
            // Ellipses under 1.2 pixels on both axes are skipped, as are degenerate ones with a
            // near-zero determinant.
            if (u.magnitude < 1.2f && w.magnitude < 1.2f) return;
            var centre = new Vector2((c.x - ox) / 0.5f, (c.z - oz) / 0.5f);
            float det = u.x * w.y - u.y * w.x;
            if (Mathf.Abs(det) < 0.01f) return;
            float reach = u.magnitude + w.magnitude;
            var light = new Vector2(-0.7071f, 0.7071f);
            // The light direction (up-left) is written in the ellipse's own u, w coordinates so
            // shading follows the rock's orientation.
            float lu = (light.x * w.y - light.y * w.x) / det;
            float lw = (u.x * light.y - u.y * light.x) / det;
            float length = Mathf.Max(Mathf.Sqrt(lu * lu + lw * lw), 0.0001f);
            lu /= length;
            lw /= length;
            bool large = Mathf.Max(u.magnitude, w.magnitude) > 8f;
            for (int row = Mathf.Max(0, Mathf.FloorToInt(centre.y - reach)); row <= Mathf.Min(n - 1, Mathf.CeilToInt(centre.y + reach)); row++)
                for (int col = Mathf.Max(0, Mathf.FloorToInt(centre.x - reach)); col <= Mathf.Min(n - 1, Mathf.CeilToInt(centre.x + reach)); col++)
                {
                    var d = new Vector2(col + 0.5f - centre.x, row + 0.5f - centre.y);
                    float a = (d.x * w.y - d.y * w.x) / det;
                    float b = (u.x * d.y - u.y * d.x) / det;
                    if (a * a + b * b > 1f) continue;
                    int i = row * n + col;
                    mask[i] = true;
                    styles[i] = style;
                    big[i] = large;
                    float sa = a - lu * 0.32f, sb = b - lw * 0.32f;
                    float ha = a - lu * 0.42f, hb = b - lw * 0.42f;
                    // Tone 1 where a circle offset 0.32 toward the light no longer covers the
                    // pixel, 2 within a small spot offset 0.42 toward it, else 0.
                    tones[i] = sa * sa + sb * sb > 1f ? (byte)1 : ha * ha + hb * hb < 0.2f ? (byte)2 : (byte)0;
                }
        }

        /// <summary>A log box as a capsule along its longest flat axis.</summary>
        private static void Capsule(bool[] mask, int n, float ox, float oz, Vector3 p, Quaternion q, Vector3 s,
                                    (Vector3 c, Vector3 h, Quaternion q) box)
        {
            var c = p + q * Vector3.Scale(box.c, s);
            var axes = new[]
            {
                q * box.q * new Vector3(box.h.x * s.x, 0f, 0f),
                q * box.q * new Vector3(0f, box.h.y * s.y, 0f),
                q * box.q * new Vector3(0f, 0f, box.h.z * s.z),
            };
            Array.Sort(axes, (a, b) => (b.x * b.x + b.z * b.z).CompareTo(a.x * a.x + a.z * a.z));
            var half = new Vector2(axes[0].x, axes[0].z) / 0.5f;
            // Log radius is the second-widest flat half-axis in pixels, held to 1.2–2.2 pixels
            // (0.6–1.1 m).
            float radius = Mathf.Clamp(new Vector2(axes[1].x, axes[1].z).magnitude / 0.5f, 1.2f, 2.2f);
            var centre = new Vector2((c.x - ox) / 0.5f, (c.z - oz) / 0.5f);
            // The ends are pulled in by the radius so the rounded caps end where the box ends.
            var start = centre - half * (1f - radius / Mathf.Max(half.magnitude, 0.01f));
            var span = centre + half * (1f - radius / Mathf.Max(half.magnitude, 0.01f)) - start;
            float reach = half.magnitude + radius;
            for (int row = Mathf.Max(0, Mathf.FloorToInt(centre.y - reach)); row <= Mathf.Min(n - 1, Mathf.CeilToInt(centre.y + reach)); row++)
                for (int col = Mathf.Max(0, Mathf.FloorToInt(centre.x - reach)); col <= Mathf.Min(n - 1, Mathf.CeilToInt(centre.x + reach)); col++)
                {
                    var at = new Vector2(col + 0.5f, row + 0.5f);
                    float t = Mathf.Clamp01(Vector2.Dot(at - start, span) / Mathf.Max(span.sqrMagnitude, 0.001f));
                    if (Vector2.Distance(at, start + span * t) <= radius)
                        mask[row * n + col] = true;
                }
        }

        /// <summary>Calls <paramref name="set"/> for every pixel whose middle is inside the convex hull.</summary>
        private static void Raster(Vector2[] hull, int n, Action<int> set)
        {
            // A box that flattens to a line or a point yields fewer than three hull points and
            // fills nothing.
            if (hull.Length < 3) return;
            float minX = float.MaxValue, maxX = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (var point in hull)
            {
                minX = Mathf.Min(minX, point.x);
                maxX = Mathf.Max(maxX, point.x);
                minY = Mathf.Min(minY, point.y);
                maxY = Mathf.Max(maxY, point.y);
            }
            for (int row = Mathf.Max(0, Mathf.FloorToInt(minY)); row <= Mathf.Min(n - 1, Mathf.CeilToInt(maxY)); row++)
                for (int col = Mathf.Max(0, Mathf.FloorToInt(minX)); col <= Mathf.Min(n - 1, Mathf.CeilToInt(maxX)); col++)
                {
                    var at = new Vector2(col + 0.5f, row + 0.5f);
                    bool inside = true;
                    for (int k = 0; k < hull.Length && inside; k++)
                    {
                        var a = hull[k];
                        var b = hull[(k + 1) % hull.Length];
                        // Inside means on the left of every edge; this relies on Hull returning
                        // counter-clockwise order.
                        inside = (b.x - a.x) * (at.y - a.y) - (b.y - a.y) * (at.x - a.x) >= 0f;
                    }
                    if (inside) set(row * n + col);
                }
        }

        /// <summary>The convex hull of the points, counter-clockwise.</summary>
        private static Vector2[] Hull(Vector2[] points)
        {
            var sorted = new List<Vector2>(points);
            sorted.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            var hull = new List<Vector2>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                foreach (var point in sorted)
                {
                    // Monotone chain: collinear points are dropped (<= 0), and each pass's last
                    // point is removed because it starts the next pass.
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0f)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(point);
                }
                hull.RemoveAt(hull.Count - 1);
                sorted.Reverse();
            }
            return hull.ToArray();
        }

        private static float Cross(Vector2 o, Vector2 a, Vector2 b) =>
            (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

        internal sealed class Palette
        {
            public Color32 Roof, Floor, Wall, Line;

            Palette(string roof, string floor, string wall, string line)
            {
                Roof = DetailBaker.Hex(roof);
                Floor = DetailBaker.Hex(floor);
                Wall = DetailBaker.Hex(wall);
                Line = DetailBaker.Hex(line);
            }

            public static Palette Of(WearNTear.MaterialType material) => material switch
            {
                WearNTear.MaterialType.Stone => Stone,
                WearNTear.MaterialType.Iron => Iron,
                WearNTear.MaterialType.HardWood => HardWood,
                WearNTear.MaterialType.Marble => Marble,
                WearNTear.MaterialType.Ashstone => Ashstone,
                WearNTear.MaterialType.Ancient => Ancient,
                WearNTear.MaterialType.Ice => Ice,
                WearNTear.MaterialType.Silver => HardWood,
                _ => Wood,
            };
            static readonly Palette Wood = new Palette("#CDBB9A", "#BFA27A", "#A77949", "#503923");
            static readonly Palette HardWood = new Palette("#B39A78", "#A0835F", "#8C6440", "#43301F");
            static readonly Palette Stone = new Palette("#C0BAAD", "#B3AC9E", "#A8A39A", "#51473C");
            static readonly Palette Marble = new Palette("#7D8389", "#6E747A", "#5C6166", "#2B2F33");
            static readonly Palette Iron = new Palette("#8A8E92", "#7A7E82", "#6F7377", "#2E3033");
            static readonly Palette Ashstone = new Palette("#8A7C76", "#7B6E69", "#6E615C", "#362C29");
            static readonly Palette Ancient = new Palette("#9C8467", "#8A7357", "#6E5A44", "#3A2C20");
            static readonly Palette Ice = new Palette("#DDEFF6", "#CDE6F0", "#B5D6E4", "#6A8A99");
        }

        /// <summary>One zone's made ground, read out of its terrain record and kept until the
        /// record's data revision changes.</summary>
        internal sealed class GroundData
        {
            public bool[] Height;
            public bool[] Paint;
            public Color[] Mask;        // the paint colour per vertex, in Paint's order
            public float[] Level;       // the height edit per vertex, when the record holds the whole grid
            public float[] Smooth;      // the smoothing edit per vertex, likewise
            public int Operations;
            public int Width;           // cells across
            public Vector3 Origin;      // where the middle of the grid sits in the world
            public int Revision;

            static readonly System.Collections.Generic.Dictionary<ZDOID, GroundData> Cache =
                new System.Collections.Generic.Dictionary<ZDOID, GroundData>();

            /// <summary>Forget what each piece of ground said last time it was read.</summary>
            public static void Clear() => Cache.Clear();

            public static GroundData Of(ZDO zdo)
            {
                Ground.CheckWorld();
                // An unreadable record is cached too (Height left null), so it is not decoded
                // again until its revision moves.
                if (Cache.TryGetValue(zdo.m_uid, out var cached) && cached.Revision == (int)zdo.DataRevision)
                    return cached.Height != null ? cached : null;   // that the record is unreadable is worth remembering too
                var read = Read(zdo);
                Cache[zdo.m_uid] = read;
                return read.Height != null ? read : null;
            }

            static GroundData Read(ZDO zdo)
            {
                var data = new GroundData { Revision = (int)zdo.DataRevision, Origin = zdo.GetPosition(), Width = 64 };
                var raw = zdo.GetByteArray(ZDOVars.s_TCData);
                if (raw == null) return data;
                try
                {
                    var pack = new ZPackage(Utils.Decompress(raw));
                    pack.ReadInt();                                   // revision, already in the ZDO's own
                    var operations = pack.ReadInt();
                    pack.ReadVector3(); pack.ReadSingle();            // position, rotation
                    var saved = pack.ReadInt();
                    int expected = (data.Width + 1) * (data.Width + 1);
                    var height = new bool[expected];
                    var level = new float[expected];
                    var smooth = new float[expected];
                    for (int i = 0; i < saved; i++)
                    {
                        bool edited = pack.ReadBool();
                        float l = 0f, s = 0f;
                        if (edited) { l = pack.ReadSingle(); s = pack.ReadSingle(); }
                        // Entries are still read past the grid so the package stays aligned for
                        // the paint section that follows.
                        if (i < height.Length) { height[i] = edited; level[i] = l; smooth[i] = s; }   // entries past the grid are dropped
                    }
                    // Paint is saved either at the vertex grid's size or at the cell grid's; the latter is
                    // spread onto the vertex grid.
                    var paint = new bool[expected];
                    var masks = new Color[expected];
                    int cells = pack.ReadInt();
                    var ringPaint = new bool[cells];
                    var ringMask = new Color[cells];
                    for (int i = 0; i < cells; i++)
                    {
                        ringPaint[i] = pack.ReadBool();
                        if (ringPaint[i]) ringMask[i] = new Color(pack.ReadSingle(), pack.ReadSingle(), pack.ReadSingle(), pack.ReadSingle());
                    }
                    // Paint saved at the vertex grid's own size, (64+1)² = 4225 entries, is used
                    // as it stands.
                    if (cells == expected) { paint = ringPaint; masks = ringMask; }
                    else if (cells == data.Width * data.Width)
                    {
                        int g = data.Width;
                        for (int v = 0; v < expected; v++)
                        {
                            int z = v / (g + 1), x = (v + 1) / (g + 1);
                            int c = v - z;
                            if (z == g) c -= g;
                            // Maps a vertex of the (Width+1)² grid back to a cell of the Width²
                            // grid; c is clamped below and skipped when out of range.
                            if (v > 0 && (v - z) % g == 0 && (v + 1 - x) % g == 0) c--;
                            if (c < 0 || c >= cells) continue;
                            paint[v] = ringPaint[c]; masks[v] = ringMask[c];
                        }
                    }
                    else
                        for (int i = 0; i < cells && i < paint.Length; i++) { paint[i] = ringPaint[i]; masks[i] = ringMask[i]; }
                    data.Height = height;
                    data.Paint = paint;
                    data.Mask = masks;
                    // Level and Smooth are kept only when every vertex was saved; a shorter list
                    // would misplace them.
                    if (saved == expected) { data.Level = level; data.Smooth = smooth; }
                    data.Operations = operations;
                }
                catch (Exception ex)
                {
                    Plugin.LogOnce("Cartographer: a zone's ground record could not be read (" + ex.Message +
                                   "); its made ground is left off the live map.");
                }
                return data;
            }

            /// <summary>
            /// The ground record covers a square of Width metres centred on Origin, edges included.
            /// </summary>
            public bool Has(Vector3 at) =>
                Mathf.Abs(at.x - Origin.x) <= Width / 2f && Mathf.Abs(at.z - Origin.z) <= Width / 2f;

            public DetailBaker.Ground At(Vector3 at) => DetailBaker.GroundAt(Height, Paint, Mask, Width, Origin, at);
        }
    }
}
