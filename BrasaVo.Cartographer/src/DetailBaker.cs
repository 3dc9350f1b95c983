using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    /// <summary>
    /// What the map shows of the ground and what is built on it: the kind of each placed prefab,
    /// the colours of ground and rock, and boards of marks for the doors and trees standing on a zone.
    /// </summary>
    internal static class DetailBaker
    {
        /// <summary>What ground a point is, blended from the four cells around it: a painted cell by
        /// its paint colour, a bare cell with height as dirt. Less than half covered is no ground.</summary>
        internal static Ground GroundAt(bool[] height, bool[] paint, UnityEngine.Color[] mask, int width, Vector3 origin, Vector3 at)
        {
            // Without both grids the point is no ground at all. The colour mask may be null, and
            // then painted cells read by their height alone.
            if (height == null || paint == null) return Ground.None;
            // The grids hold corner points, one more than the cells on each side, so a width of 64
            // gives 65 by 65.
            int n = width + 1;
            // The half width moves the origin from the grid's middle to its corner. With width 64,
            // a point 10 m west of the origin sits at column 22.
            float fx = at.x - origin.x + width / 2f;
            float fz = at.z - origin.z + width / 2f;
            int cx = Mathf.FloorToInt(fx), cz = Mathf.FloorToInt(fz);
            float tx = fx - cx, tz = fz - cz;
            float any = 0, rd = 0, gr = 0, bl = 0;
            // k walks the four corners: bit 0 steps x and bit 1 steps z. The bilinear weights sum
            // to 1 when all four corners lie on the grid.
            for (int k = 0; k < 4; k++)
            {
                int x = cx + (k & 1), z = cz + (k >> 1);
                // Corners off the grid add no weight, so ground near the edge can fall below the
                // half cover and read as none.
                if (x < 0 || z < 0 || x >= n || z >= n) continue;
                float weight = ((k & 1) == 1 ? tx : 1 - tx) * ((k >> 1) == 1 ? tz : 1 - tz);
                int i = z * n + x;
                // A painted corner whose colour sums to 0.05 or less falls through to the height
                // test and counts as dirt.
                if (paint[i] && mask != null && i < mask.Length && mask[i].r + mask[i].g + mask[i].b > 0.05f)
                {
                    any += weight;
                    rd += weight * mask[i].r;
                    gr += weight * mask[i].g;
                    bl += weight * mask[i].b;
                }
                else if (height[i])
                {
                    // bare ground counts towards dirt
                    any += weight;
                    rd += weight;
                }
            }
            // An example: two corners of dirt at weight 0.2 each give 0.4, which is under the
            // half, so the point is no ground.
            if (any < .5f) return Ground.None;
            // Blue wins every tie, then green wins over red. A point with equal blue and red reads
            // as paved.
            if (bl >= rd && bl >= gr) return Ground.Paved;
            if (gr >= rd) return Ground.Tilled;
            return Ground.Dirt;
        }

        /// <summary>A cell of ground of each kind. Dirt is even earth, tilled is earth with a furrow
        /// every third row, and paved is cobbles with mortar between them and a dark rim.</summary>
        internal static Color GroundColour(Ground kind, Vector3 at, bool rim)
        {
            // The pattern runs on half-metre steps of world position. Neighbouring zones therefore
            // line up.
            int x = Mathf.FloorToInt(at.x / 0.5f), z = Mathf.FloorToInt(at.z / 0.5f);
            // A rim cell is always the rim line, whatever lies under it.
            if (kind == Ground.Paved) return rim ? CobbleLine
                : Mod(z, 3) != 0 && Mod(x + (Mod(z / 3, 2) == 0 ? 0 : 2), 4) != 0 ? Cobble : Mortar;
            // Tilled ground draws a furrow on every third half-metre row. Dirt is one flat colour.
            return kind == Ground.Tilled ? Mod(z, 3) == 0 ? Furrow : Soil : Earth;
        }

        /// <summary>Never negative: C#'s % keeps the sign of the dividend.</summary>
        private static int Mod(int a, int m) { return ((a % m) + m) % m; }

        /// <summary>Every colour the ground drawing writes.</summary>
        internal static (Color Earth, Color Soil, Color Furrow, Color Cobble, Color Mortar, Color CobbleLine) MadeColours
        {
            get { return (Earth, Soil, Furrow, Cobble, Mortar, CobbleLine); }
        }

        /// <summary>How wide a prefab stands, by all its renderers together.</summary>
        private static float Across(GameObject go)
        {
            bool any = false;
            Bounds b = default(Bounds);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                // Particle bounds change as the sparks drift, so they are left out and the width
                // stays steady.
                if (r is ParticleSystemRenderer) continue; // the drift of sparks round a fire
                if (!any) b = r.bounds; else b.Encapsulate(r.bounds);
                any = true;
            }
            // A prefab with no renderer but particles has width 0, so it is never big enough to be
            // rock.
            return any ? Mathf.Max(b.size.x, b.size.z) : 0;
        }

        // Things a player builds to use rather than to stand as walls. Decided on the component, not the name.
        private static bool Furniture(GameObject go)
        {
            if (go.GetComponent<CraftingStation>() != null
                || go.GetComponent<StationExtension>() != null
                || go.GetComponent<Container>() != null
                || go.GetComponent<Fireplace>() != null
                || go.GetComponent<Bed>() != null
                || go.GetComponent<Chair>() != null
                || go.GetComponent<Sign>() != null
                || go.GetComponent<ItemStand>() != null
                || go.GetComponent<ArmorStand>() != null
                || go.GetComponent<Smelter>() != null
                || go.GetComponent<Fermenter>() != null
                || go.GetComponent<Beehive>() != null
                || go.GetComponent<CookingStation>() != null
                || go.GetComponent<PrivateArea>() != null
                || go.GetComponent<TeleportWorld>() != null)
            {
                return true;
            }
            Piece piece = go.GetComponent<Piece>();
            // Only a piece in the furniture category counts here. Other pieces go on to be judged
            // as built.
            return piece != null && piece.m_category == Piece.PieceCategory.Furniture;
        }

        /// <summary>What a placed object is, by its own components and name. A prefab is one thing,
        /// so the answer is worked out once per prefab and kept.
        ///
        /// Across only for what nothing here classifies: big enough, it is drawn as rock.</summary>
        internal static Kind KindOf(ZNetView view, int prefab)
        {
            // The first object seen for a prefab decides its kind for every later one, so nothing
            // that differs by instance may steer this choice.
            if (KindByPrefab.TryGetValue(prefab, out Kind kind)) return kind;
            GameObject go = view.gameObject;
            // Things that move, are carried, grow or are picked are never drawn, and neither is
            // anything with no renderer. A non-kinematic rigidbody counts as moving.
            if (go.GetComponent<Character>() != null || go.GetComponent<ItemDrop>() != null
                || go.GetComponent<Ship>() != null || go.GetComponentInChildren<Renderer>() == null
                || (go.GetComponent<Rigidbody>() is var rb && rb != null && !rb.isKinematic)
                || go.GetComponent<Fish>() != null || go.GetComponent<RandomFlyingBird>() != null
                || go.GetComponent<Plant>() != null || go.GetComponent<TreeLog>() != null
                || go.GetComponent<Pickable>() != null || go.GetComponent<LocationProxy>() != null
                || go.name.IndexOf("Spawner", StringComparison.OrdinalIgnoreCase) >= 0
                || go.name.StartsWith("marker") || go.name.StartsWith("GuckSack")
                || go.name.IndexOf("Ragdoll", StringComparison.OrdinalIgnoreCase) >= 0
                || go.name.IndexOf("web", StringComparison.OrdinalIgnoreCase) >= 0
                || go.name.IndexOf("stub", StringComparison.OrdinalIgnoreCase) >= 0
                || go.name.IndexOf("shrub", StringComparison.OrdinalIgnoreCase) >= 0
                || go.name.IndexOf("bush", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                kind = Kind.None;
            }
            else if (go.name.IndexOf("oldLog", StringComparison.OrdinalIgnoreCase) >= 0
                     || (go.name.IndexOf("_log", StringComparison.OrdinalIgnoreCase) >= 0
                         && go.GetComponent<Piece>() == null))
            {
                kind = Kind.Log;
            }
            else if (Furniture(go))
            {
                kind = Kind.None;
            }
            else if (go.GetComponent<Door>() != null)
            {
                kind = Kind.Door;
            }
            else if (go.GetComponent<Piece>() != null || go.GetComponent<WearNTear>() != null)
            {
                kind = Kind.Built;
            }
            else if (go.name.StartsWith("SwampTree")
                     || go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null
                     || (go.GetComponent<Destructible>() is var des && des != null
                         && des.m_destructibleType == DestructibleType.Tree))
            {
                kind = Kind.Tree;
            }
            else if (go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null
                     || go.GetComponent<Destructible>() != null)
            {
                kind = Kind.Rock;
            }
            else
            {
                kind = Across(go) >= BigEnough ? Kind.Rock : Kind.None;
            }
            // The cache has no bound and is never cleared, so it grows by one entry per distinct
            // prefab.
            KindByPrefab[prefab] = kind;
            return kind;
        }

        private static readonly Dictionary<int, Kind> KindByPrefab = new Dictionary<int, Kind>();

        /// A colour written the web way, as the door colours are below.
        internal static Color Hex(string hex) { ColorUtility.TryParseHtmlString(hex, out Color c); return c; }

        /// <summary>A rock's colours - the fill and the line - by its name for the known ones, and
        /// otherwise by the biome it stands in.</summary>
        internal static (Color fill, Color line) RockColours(string name, Heightmap.Biome biome)
        {
            // The first name that matches wins, so a name holding two of these keys takes the
            // colour listed earlier.
            if (name.StartsWith("giant_ribs") || name.IndexOf("giant_ribs", StringComparison.OrdinalIgnoreCase) >= 0)
                return (new Color(0.824f, 0.8f, 0.718f), new Color(0.365f, 0.353f, 0.345f));
            if (name.StartsWith("giant_sword") || name.IndexOf("giant_sword", StringComparison.OrdinalIgnoreCase) >= 0)
                return (new Color(0.659f, 0.659f, 0.667f), new Color(0.275f, 0.275f, 0.31f));
            if (name.StartsWith("giant_helmet") || name.IndexOf("giant_helmet", StringComparison.OrdinalIgnoreCase) >= 0)
                return (new Color(0.773f, 0.769f, 0.725f), new Color(0.333f, 0.329f, 0.361f));
            if (name.StartsWith("YggdrasilRoot") || name.IndexOf("YggdrasilRoot", StringComparison.OrdinalIgnoreCase) >= 0)
                return (new Color(0.294f, 0.4f, 0.427f), new Color(0.161f, 0.224f, 0.263f));
            if (name.StartsWith("MineRock_Obsidian") || name.IndexOf("MineRock_Obsidian", StringComparison.OrdinalIgnoreCase) >= 0)
                return (new Color(0.188f, 0.192f, 0.243f), new Color(0.09f, 0.11f, 0.153f));
            if (name.StartsWith("silvervein") || name.IndexOf("silvervein", StringComparison.OrdinalIgnoreCase) >= 0)
                return (new Color(0.612f, 0.682f, 0.718f), new Color(0.322f, 0.38f, 0.42f));
            if (name.StartsWith("Lava") || name.IndexOf("Lava", StringComparison.OrdinalIgnoreCase) >= 0)
                return (new Color(0.271f, 0.251f, 0.239f), new Color(0.11f, 0.114f, 0.125f));
            if (name.StartsWith("Ashlands_Wall") || name.IndexOf("Ashlands_Wall", StringComparison.OrdinalIgnoreCase) >= 0)
                return (new Color(0.396f, 0.361f, 0.337f), new Color(0.188f, 0.169f, 0.161f));
            if (name.StartsWith("Frozen") || name.IndexOf("Frozen", StringComparison.OrdinalIgnoreCase) >= 0)
                return (new Color(0.839f, 0.843f, 0.8f), new Color(0.29f, 0.333f, 0.357f));
            if (name.StartsWith("Rock_4_plains") || name.IndexOf("Rock_4_plains", StringComparison.OrdinalIgnoreCase) >= 0)
                return (new Color(0.655f, 0.639f, 0.604f), new Color(0.384f, 0.365f, 0.333f));
            if (name.StartsWith("heath") || name.IndexOf("heath", StringComparison.OrdinalIgnoreCase) >= 0)
                return (new Color(0.576f, 0.518f, 0.463f), new Color(0.349f, 0.306f, 0.286f));
            if (name.StartsWith("cliff_ashlands") || name.IndexOf("cliff_ashlands", StringComparison.OrdinalIgnoreCase) >= 0)
                return (new Color(0.471f, 0.357f, 0.322f), new Color(0.29f, 0.216f, 0.196f));
            if (name.StartsWith("cliff_mistlands") || name.IndexOf("cliff_mistlands", StringComparison.OrdinalIgnoreCase) >= 0)
                return (new Color(0.502f, 0.475f, 0.541f), new Color(0.333f, 0.306f, 0.376f));
            // A rock with none of the names above takes its biome's colours. A biome listed
            // nowhere here, or a blend of biomes, falls to the plain default.
            switch (biome)
            {
                case Heightmap.Biome.Meadows:   return (new Color(0.573f, 0.616f, 0.51f), new Color(0.349f, 0.412f, 0.318f));
                case Heightmap.Biome.AshLands:  return (new Color(0.518f, 0.4f, 0.365f), new Color(0.349f, 0.267f, 0.247f));
                case Heightmap.Biome.BlackForest: return (new Color(0.392f, 0.463f, 0.369f), new Color(0.224f, 0.294f, 0.227f));
                case Heightmap.Biome.DeepNorth: return (new Color(0.792f, 0.851f, 0.871f), new Color(0.518f, 0.624f, 0.663f));
                case Heightmap.Biome.Plains:    return (new Color(0.718f, 0.686f, 0.545f), new Color(0.467f, 0.455f, 0.373f));
                case Heightmap.Biome.Swamp:     return (new Color(0.506f, 0.549f, 0.416f), new Color(0.294f, 0.345f, 0.259f));
                case Heightmap.Biome.Mountain:  return (new Color(0.745f, 0.773f, 0.776f), new Color(0.522f, 0.561f, 0.576f));
                case Heightmap.Biome.Mistlands: return (new Color(0.537f, 0.514f, 0.584f), new Color(0.376f, 0.353f, 0.439f));
                default:                        return (RockFill, RockLine);
            }
        }

        internal static readonly Color RockFill = new Color(0.565f, 0.569f, 0.541f);
        internal static readonly Color RockLine = new Color(0.282f, 0.286f, 0.251f);
        internal static readonly Color DoorFill = Hex("#D69A37"), GateFill = Hex("#E1B75B"), DoorLine = Hex("#67451E");
        internal static readonly Color LogFill = new Color(0.459f, 0.392f, 0.31f), LogLine = new Color(0.204f, 0.184f, 0.157f);

        /// <summary>Whether a mask cell has an empty cell within two cells of it.</summary>
        internal static bool Edge(bool[] mask, int px, int py, int n)
        {
            // The test reaches two cells out within a circle of radius 2, so 13 cells in all.
            for (int oy = -2; oy <= 2; oy++) for (int ox = -2; ox <= 2; ox++)
            {
                int x = px + ox, y = py + oy;
                // Cells past the board count as filled, so the board's own border is never an
                // edge.
                if (ox * ox + oy * oy <= 4 && x >= 0 && y >= 0 && x < n && y < n && !mask[y * n + x]) return true;
            }
            return false;
        }

        /// <summary>Whether any of a mask cell's four neighbours is empty.</summary>
        internal static bool OuterEdge(bool[] mask, int px, int py, int n)
        {
            int i = py * n + px;
            // The board's border counts as filled, the same as in Edge.
            return (px > 0 && !mask[i - 1]) || (px < n - 1 && !mask[i + 1])
                   || (py > 0 && !mask[i - n]) || (py < n - 1 && !mask[i + n]);
        }

        /// <summary>Whether an empty cell has a mask cell beside it.</summary>
        internal static bool Beside(bool[] mask, int px, int py, int n)
        {
            int i = py * n + px;
            // The caller must keep px and py inside the board. The cell itself must be empty and
            // have a filled side neighbour.
            return !mask[i] && ((px > 0 && mask[i - 1]) || (px < n - 1 && mask[i + 1])
                                || (py > 0 && mask[i - n]) || (py < n - 1 && mask[i + n]));
        }

        /// <summary>Marks for the doors standing on a zone: a fill across the door's width with a
        /// line round it. A gate is drawn wider and lighter than a door.</summary>
        internal static Color32[] DoorMarks(List<(Vector3 at, Vector3 forward, string name)> doors, int x, int z, int n)
        {
            // Cells with no door stay at Color32 zero, which is fully clear. Where doors overlap,
            // the later one in the list wins.
            Color32[] marks = new Color32[n * n];
            // Zones are 32 m. The board starts 4 m before the zone on each axis, so marks can run
            // past the zone's edge.
            float originX = x * Detail.TileSize - 4f, originZ = z * Detail.TileSize - 4f;
            foreach ((Vector3 at, Vector3 forward, string name) in doors)
            {
                bool gate = name.IndexOf("gate", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("grate", StringComparison.OrdinalIgnoreCase) >= 0;
                // Widths are in metres, turned into cells of half a metre. A door at 2 m gives a
                // half width of 2 cells and a gate at 4 m gives 4.
                float halfWidth = (gate ? 4 : 2) / 2f / 0.5f;
                // Forward is flattened onto the ground. A zero or straight-up forward normalises
                // to zero and draws the whole mark on one point.
                Vector2 f = new Vector2(forward.x, forward.z).normalized;
                Vector2 side = new Vector2(-f.y, f.x);
                float sx = (at.x - originX) / 0.5f, sz = (at.z - originZ) / 0.5f;
                // For a door this is ceil(2 + 2.6), which is 5 cells, enough to cover the mark's
                // extent plus the line.
                int reach = Mathf.CeilToInt(halfWidth + 1.6f + 1f);
                for (int j = Mathf.FloorToInt(sz) - reach; j <= Mathf.CeilToInt(sz) + reach; j++)
                    for (int i = Mathf.FloorToInt(sx) - reach; i <= Mathf.CeilToInt(sx) + reach; i++)
                    {
                        if (i < 0 || j < 0 || i >= n || j >= n) continue;
                        Vector2 c = new Vector2(i + 0.5f - sx, j + 0.5f - sz);
                        float out_ = Mathf.Abs(Vector2.Dot(c, f)), along = Mathf.Abs(Vector2.Dot(c, side));
                        // The mark reaches half its width plus half a cell along forward and 2.1
                        // cells along the side.
                        if (out_ > halfWidth + .5f || along > 2.1f) continue;
                        // The outer 0.6 cell of the forward extent, and anything past 1 cell to
                        // the side, become the line. The rest is fill.
                        marks[j * n + i] = out_ > halfWidth - .6f || along > 1 ? DoorLine : gate ? GateFill : DoorFill;
                    }
            }
            return marks;
        }

        /// <summary>The style a tree prefab is drawn in, by its name.</summary>
        internal static TreeStyle TreeLook(string name)
        {
            bool small = name.IndexOf("small", StringComparison.OrdinalIgnoreCase) >= 0;
            bool snow = name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0;
            // Dead is tested first, so a dead snowy tree takes the dead-snow style before any snow
            // test.
            if (name.IndexOf("dead", StringComparison.OrdinalIgnoreCase) >= 0)
                return snow ? DeadSnow : small ? DeadSmall : DeadLarge;

            // The snow tests come before the name prefixes, so a snowy pine or fir never falls to
            // the plain styles below.
            if (snow && name.IndexOf("pine", StringComparison.OrdinalIgnoreCase) >= 0) return SnowPine;
            if (snow && name.IndexOf("fir", StringComparison.OrdinalIgnoreCase) >= 0) return small ? SmallSnowFir : SnowFir;

            if (name.StartsWith("AshlandsBranch")) return AshBranch;
            // The numbered Ashlands trees must be tested before the bare "AshlandsTree" prefix,
            // which would match them too.
            if (name.StartsWith("AshlandsTree3")) return AshTree3;
            if (name.StartsWith("AshlandsTree6")) return AshTree6;
            if (name.StartsWith("AshlandsTree")) return AshTree;

            if (name.StartsWith("Mountain:FirTree")) return small ? SmallMountainFir : MountainFir;

            if (name.StartsWith("Pinetree")) return Pine;
            if (name.StartsWith("FirTree")) return small ? SmallFir : Fir;
            if (name.StartsWith("Birch")) return name.Contains("aut") ? AutumnBirch : Birch;
            if (name.StartsWith("Oak")) return Oak;
            if (name.StartsWith("SwampTree")) return name.StartsWith("SwampTree1") ? DeadLarge : DeadSmall;
            if (name.StartsWith("Ygga") || name.StartsWith("Yggdrasil")) return small ? SmallYgga : Ygga;
            if (name.StartsWith("Beech")) return small ? SmallBeech : Beech;
            // Any name not known above is drawn as beech.
            return Beech;
        }

        /// <summary>How far a tree's crown reaches from its trunk.</summary>
        internal static float CrownReach(string name)
        {
            // This gives the widest a crown can reach in metres: the largest jitter of 1.08, the
            // 1.35 reach that TreeMarks allows, and 0.5 m per cell. A beech at 0.9 gives 6.5 × 0.9
            // × 1.08 × 1.35 × 0.5, about 4.3 m.
            return BaseRadius * TreeLook(name).Size * 1.08f * 1.35f * .5f;
        }

        internal static Color32[] TreeMarks(List<(Vector3 at, string name)> trees, int x, int z, int n)
        {
            // ConvertAll makes a new list, so the sort in the other overload leaves the caller's
            // list alone.
            return TreeMarks(trees.ConvertAll(t => (t.at, t.name, 1f)), x, z, n);
        }

        /// <summary>Marks for the trees standing on a zone, each at its own scale, the crowns blended
        /// where they overlap.</summary>
        internal static Color32[] TreeMarks(List<(Vector3 at, string name, float scale)> trees, int x, int z, int n)
        {
            Color32[] marks = new Color32[n * n];
            float originX = x * Detail.TileSize - 4f, originZ = z * Detail.TileSize - 4f;
            // This sorts the caller's list in place. Trees are drawn from the largest z down, so
            // the one drawn last lies over the others.
            trees.Sort((a, b) => b.at.z.CompareTo(a.at.z)); // nearer the camera goes over the top
            foreach ((Vector3 at, string name, float scale) in trees)
            {
                TreeStyle s = TreeLook(name.Replace("(Clone)", ""));
                // a hash of the position, for a small spread in size, turn and tone
                uint h = (uint)(Mathf.RoundToInt(at.x * 4) * 73856093 ^ Mathf.RoundToInt(at.z * 4) * 19349663);
                h ^= h >> 13; h *= 0x4BF19F61;
                // The scale is clamped to 0.6 to 1.6 and the size jitter runs from 0.92 to 1.08.
                // An oak at scale 1 and no jitter has a radius of 6.5 × 1.75, about 11.4 cells.
                float radius = BaseRadius * s.Size * Mathf.Clamp(scale, .6f, 1.6f)
                    * (.92f + (h & 255) / 255f * .16f);
                // Turn and tone take other bytes of the hash, so they vary apart from size. The
                // tone runs from 0.94 to 1.06.
                float turn = (h >> 8 & 255) / 255f * Mathf.PI * 2;
                float tone = .94f + (h >> 16 & 255) / 255f * .12f;
                var tree = new Tree(s, radius, turn, tone);
                float sx = (at.x - originX) / 0.5f, sz = (at.z - originZ) / 0.5f;
                // The 1.35 leaves room for lobes, the wobble and the lean of reaching trees past
                // the radius. For that oak it gives ceil(15.4 + 2), which is 19 cells.
                int reach = Mathf.CeilToInt(radius * 1.35f + 2);
                for (int j = Mathf.FloorToInt(sz) - reach; j <= Mathf.CeilToInt(sz) + reach; j++)
                    for (int i = Mathf.FloorToInt(sx) - reach; i <= Mathf.CeilToInt(sx) + reach; i++)
                    {
                        if (i < 0 || j < 0 || i >= n || j >= n) continue;
                        // four points inside the cell rather than its middle, so a crown's edge
                        // blends across the cells it runs through
                        float r = 0, g = 0, b = 0; int hits = 0;
                        for (int dy = 0; dy < 2; dy++) for (int dx = 0; dx < 2; dx++)
                            if (tree.ColourAt(i + (dx + .5f) / 2 - sx, j + (dy + .5f) / 2 - sz, out Color c))
                            { r += c.r; g += c.g; b += c.b; hits++; }
                        if (hits == 0) continue;
                        // fraction of the cell covered
                        float cover = hits / 4f;
                        Color colour = new Color(r / hits, g / hits, b / hits, 1);
                        int li = j * n + i;
                        Color under = marks[li];
                        // Over bare board the colour goes straight in. Over an earlier crown it
                        // mixes in by how much of the cell this one covers.
                        Color blended = Color.Lerp(under.a > 0 ? under : colour, colour, cover);
                        // Alpha keeps the most cover either crown gave, so overlaps never thin
                        // out.
                        blended.a = Mathf.Max(under.a, cover);
                        marks[li] = blended;
                    }
            }
            return marks;
        }

        /// <summary>The outline a crown is drawn with: a pointed star, scallops, rounded lobes, or
        /// bare limbs.</summary>
        internal enum TreeShape { Star, Scallops, Lobes, Bare }

        /// <summary>One kind of tree to draw: its colours, its size against BaseRadius, its outline,
        /// how many lobes or limbs it has and how deep the notch between them cuts. Reaching trees
        /// lean out on two sides; Snowy ones carry more of their light colour.</summary>
        internal sealed class TreeStyle
        {
            public Color Fill, Shade, Line, Light;
            public float Size, Depth;
            public int Lobes;
            public TreeShape Shape;
            public bool Reaching, Snowy;
            public TreeStyle(string fill, string shade, string line, string light, float size,
                             TreeShape shape, int lobes, float depth, bool reaching = false, bool snowy = false)
            {
                Size = size; Shape = shape; Lobes = lobes; Depth = depth; Reaching = reaching;
                Snowy = snowy;
                ColorUtility.TryParseHtmlString(fill, out Fill);
                ColorUtility.TryParseHtmlString(shade, out Shade);
                ColorUtility.TryParseHtmlString(line, out Line);
                ColorUtility.TryParseHtmlString(light, out Light);
            }
        }

        private static readonly Color Earth = new Color(0.725f, 0.541f, 0.341f);   // dirt
        private static readonly Color Soil = new Color(0.384f, 0.294f, 0.208f);    // tilled earth
        private static readonly Color Furrow = new Color(0.478f, 0.361f, 0.247f);  // every third row of tilled earth
        private static readonly Color Cobble = new Color(0.706f, 0.714f, 0.722f);
        private static readonly Color Mortar = new Color(0.557f, 0.565f, 0.576f);
        private static readonly Color CobbleLine = new Color(0.4f, 0.4f, 0.4f);    // the rim round paved ground

        private static readonly TreeStyle Pine = new TreeStyle("#285C4B", "#204738", "#172E26", "#427A62", 0.9f, TreeShape.Star, 8, 0.32f);
        private static readonly TreeStyle Fir = new TreeStyle("#326A49", "#254E37", "#193525", "#4C8960", 0.95f, TreeShape.Scallops, 10, 0.14f);
        private static readonly TreeStyle SmallFir = new TreeStyle("#326A49", "#254E37", "#193525", "#4C8960", 0.6f, TreeShape.Scallops, 7, 0.16f);
        private static readonly TreeStyle Birch = new TreeStyle("#76A35D", "#527D48", "#29472C", "#B1D38B", 0.85f, TreeShape.Lobes, 6, 0.07f);
        private static readonly TreeStyle AutumnBirch = new TreeStyle("#E0A83E", "#B67A28", "#60421D", "#F4CE73", 0.85f, TreeShape.Lobes, 6, 0.07f);
        private static readonly TreeStyle Oak = new TreeStyle("#397D54", "#285D40", "#1C3C2C", "#59966A", 1.75f, TreeShape.Lobes, 5, 0.16f);
        private static readonly TreeStyle Beech = new TreeStyle("#609E62", "#447D4D", "#25472E", "#86B978", 0.9f, TreeShape.Lobes, 4, 0.06f);
        private static readonly TreeStyle SmallBeech = new TreeStyle("#609E62", "#447D4D", "#25472E", "#86B978", 0.6f, TreeShape.Lobes, 4, 0.06f);
        private static readonly TreeStyle DeadLarge = new TreeStyle("#806F57", "#594D3F", "#342F28", "#A18C70", 1.15f, TreeShape.Bare, 5, 0f);
        private static readonly TreeStyle DeadSmall = new TreeStyle("#806F57", "#594D3F", "#342F28", "#A18C70", 0.7f, TreeShape.Bare, 4, 0f);
        private static readonly TreeStyle SnowPine = new TreeStyle("#D7E8ED", "#83B4C4", "#354F5A", "#F7FCFF", 0.95f, TreeShape.Star, 8, 0.32f, snowy: true);
        private static readonly TreeStyle SnowFir = new TreeStyle("#C7E0E8", "#679DAE", "#304C57", "#FFFFFF", 1f, TreeShape.Scallops, 10, 0.14f, snowy: true);
        private static readonly TreeStyle SmallSnowFir = new TreeStyle("#C7E0E8", "#679DAE", "#304C57", "#FFFFFF", 0.62f, TreeShape.Scallops, 7, 0.16f, snowy: true);
        private static readonly TreeStyle DeadSnow = new TreeStyle("#91A4A8", "#61777F", "#34444B", "#E0EBED", 1f, TreeShape.Bare, 5, 0f);
        private static readonly TreeStyle AshTree = new TreeStyle("#34363A", "#252629", "#17191B", "#8A5542", 1.15f, TreeShape.Bare, 6, 0f);
        private static readonly TreeStyle AshTree3 = new TreeStyle("#393638", "#272528", "#171719", "#A15B3C", 1f, TreeShape.Bare, 5, 0f);
        private static readonly TreeStyle AshTree6 = new TreeStyle("#303338", "#222529", "#15191C", "#7B4A3A", 1.25f, TreeShape.Bare, 6, 0f);
        private static readonly TreeStyle MountainFir = new TreeStyle("#37646A", "#294B52", "#243D43", "#C8E3E8", 0.95f, TreeShape.Scallops, 10, 0.14f, snowy: true);
        private static readonly TreeStyle SmallMountainFir = new TreeStyle("#37646A", "#294B52", "#243D43", "#C8E3E8", 0.6f, TreeShape.Scallops, 7, 0.16f, snowy: true);
        private static readonly TreeStyle AshBranch = new TreeStyle("#3B3432", "#282524", "#191817", "#8D5038", 0.55f, TreeShape.Bare, 4, 0f);
        private static readonly TreeStyle SmallYgga = new TreeStyle("#397C88", "#285D6B", "#203B45", "#619EAC", 0.62f, TreeShape.Lobes, 6, 0.12f, reaching: true);
        private static readonly TreeStyle Ygga = new TreeStyle("#397C88", "#285D6B", "#203B45", "#619EAC", 1f, TreeShape.Lobes, 6, 0.12f, reaching: true);

        /// <summary>Every tree style there is.</summary>
        internal static readonly TreeStyle[] TreeStyles =
        {
            Pine, Fir, SmallFir, Birch, AutumnBirch, Oak, Beech, SmallBeech, DeadLarge, DeadSmall,
            SnowPine, SnowFir, SmallSnowFir, DeadSnow, AshTree, AshTree3, AshTree6, MountainFir,
            SmallMountainFir, AshBranch, SmallYgga, Ygga
        };

        /// <summary>One tree as drawn: its style, its crown radius in cells, a turn so neighbours
        /// don't line up, and a tone so they don't all match.</summary>
        private readonly struct Tree
        {
            private readonly TreeStyle _style;
            private readonly float _radius, _turn, _tone;
            private const float Line = 1.1f; // outline width, in cells

            public Tree(TreeStyle style, float radius, float turn, float tone)
            {
                _style = style; _radius = radius; _turn = turn; _tone = tone;
            }

            /// <summary>
            /// The tone scales colour only, and alpha is always 1.
            /// </summary>
            private Color Tint(Color c) { return new Color(c.r * _tone, c.g * _tone, c.b * _tone, 1); }

            /// <summary>The colour of the tree at an offset from its trunk, or false where it isn't.</summary>
            public bool ColourAt(float dx, float dz, out Color colour)
            {
                colour = default(Color);
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                float angle = Mathf.Atan2(dz, dx);
                if (_style.Shape == TreeShape.Bare) return Bare(dx, dz, dist, out colour);
                float edge = Edge(angle);
                if (dist > edge) return false;
                if (dist > edge - Line)
                {
                    colour = _style.Line;
                    return true;
                }
                // u and v are offsets in crown radii, so the light and shade patches scale with
                // the tree.
                float u = dx / _radius, v = dz / _radius;
                // The light spot is centred a little up and left of the trunk.
                float lx = u + .28f, lz = v - .28f;
                // light up to the top left, shade down to the bottom right
                if (lx * lx + lz * lz < (_style.Snowy ? .3f : .1f) || (_style.Snowy && v - u > .35f && dist > edge * .55f))
                    colour = Tint(_style.Light);
                else if (u * .7f - v * .7f > .3f)
                    colour = Tint(_style.Shade);
                else
                    colour = Tint(_style.Fill);
                return true;
            }

            /// <summary>How far the crown reaches at an angle, by its shape.</summary>
            private float Edge(float angle)
            {
                float a = angle + _turn;
                float lobes = _style.Lobes, depth = _style.Depth;
                float r;
                switch (_style.Shape)
                {
                    case TreeShape.Star:
                        // r runs from 1 - depth to 1. Half the lobe count is taken because |cos|
                        // peaks twice per period, which gives Lobes points. The cube sharpens the
                        // points into a star.
                        r = 1 - depth + depth * Mathf.Pow(Mathf.Abs(Mathf.Cos(lobes / 2 * a)), 3);
                        break;
                    case TreeShape.Scallops:
                        // |sin| makes rounded scallops between notches of depth Depth.
                        r = 1 - depth + depth * Mathf.Abs(Mathf.Sin(lobes / 2 * a));
                        break;
                    default:
                        // The small ninefold wobble keeps lobed crowns from looking drawn with a
                        // compass.
                        r = 1 - depth + depth * Mathf.Abs(Mathf.Sin(lobes / 2 * a)) + .03f * Mathf.Sin(9 * a);
                        // Reaching trees add two narrow bulges, about 2.3 radians apart, that lean
                        // the crown out on two sides.
                        if (_style.Reaching)
                            r += .16f * Mathf.Pow(Mathf.Max(0, Mathf.Cos(angle - _turn)), 8)
                                 + .12f * Mathf.Pow(Mathf.Max(0, Mathf.Cos(angle - _turn - 2.3f)), 8);
                        break;
                }
                return _radius * r;
            }

            /// <summary>A bare tree: limbs out from the trunk, each with a twig off its middle, and a
            /// dark hub where they meet.</summary>
            private bool Bare(float dx, float dz, float dist, out Color colour)
            {
                colour = default(Color);
                // Nothing past the radius plus the line can be a limb, so such points skip the
                // limb work.
                if (dist > _radius + Line) return false;
                int limbs = _style.Lobes;
                float best = 99, bestWidth = 0;
                Vector2 p = new Vector2(dx, dz);
                for (int k = 0; k < limbs; k++)
                {
                    // Each limb's angle and length wobble by its index and the turn, so the limbs
                    // are not evenly spaced.
                    float angle = _turn + k * Mathf.PI * 2 / limbs + .35f * Mathf.Sin(k * 2.1f + _turn);
                    float length = _radius * (.8f + .2f * Mathf.Sin(k * 1.7f + _turn * 2));
                    Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    Limb(p, Vector2.zero, dir * length, 2.1f, .8f, ref best, ref bestWidth);
                    // The twig leaves each limb at its middle and turns to alternate sides.
                    Vector2 fork = dir * length * .5f;
                    float twig = angle + (k % 2 == 0 ? .6f : -.6f);
                    Limb(p, fork, fork + new Vector2(Mathf.Cos(twig), Mathf.Sin(twig)) * length * .45f, 1.2f, .6f, ref best, ref bestWidth);
                }
                // A point lies inside a limb when its distance is under the width there.
                if (best < bestWidth)
                {
                    // The 2.2 cells around the trunk are shade. Inside a limb the outer 0.6 is
                    // line, and the upper-left limbs are lit.
                    colour = dist < 2.2f ? Tint(_style.Shade)
                        : best < bestWidth - .6f ? Tint(dx < 0 && dz > 0 ? _style.Light : _style.Fill)
                        : _style.Line;
                    return true;
                }
                // The hub is a wavy disc of about 0.62 radius, drawn under the limbs and outlined.
                float hub = _radius * (.62f + .08f * Mathf.Sin(5 * Mathf.Atan2(dz, dx) + _turn));
                if (dist < hub)
                {
                    colour = Tint(dist > hub - Line ? _style.Line : Color.Lerp(_style.Shade, _style.Line, .35f));
                    return true;
                }
                return false;
            }

            /// <summary>Keeps the nearest limb to a point, judged by its distance less its width there.</summary>
            private static void Limb(Vector2 p, Vector2 from, Vector2 to, float startWidth, float endWidth, ref float best, ref float bestWidth)
            {
                Vector2 span = to - from;
                // The floor of 0.001 stops a zero-length limb from dividing by zero. t is the
                // nearest point's place along the limb.
                float t = Mathf.Clamp01(Vector2.Dot(p - from, span) / Mathf.Max(span.sqrMagnitude, .001f));
                float distance = Vector2.Distance(p, from + span * t);
                // Width runs from start to end and gains 0.6 so thin twigs still show with their
                // line.
                float width = Mathf.Lerp(startWidth, endWidth, t) + .6f;
                // The limb kept is the one whose edge lies nearest the point, not the one whose
                // centre line does.
                if (distance - width < best - bestWidth)
                {
                    best = distance;
                    bestWidth = width;
                }
            }
        }

        /// <summary>What a placed prefab is drawn as.</summary>
        internal enum Kind { None, Built, Tree, Rock, Door, Log }

        /// <summary>What ground a cell is drawn as.</summary>
        internal enum Ground : byte { None, Dirt, Tilled, Paved }

        /// <summary>How wide, in metres, a prefab nothing else classifies must stand to be drawn as rock.</summary>
        private const float BigEnough = 3;

        /// <summary>A tree's crown radius in cells at Size 1 and full scale. TreeStyle.Size keeps each
        /// kind's own proportions against this.</summary>
        const float BaseRadius = 6.5f;
    }
}
