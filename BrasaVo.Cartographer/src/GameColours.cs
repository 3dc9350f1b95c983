/*
 * Turns colours from an atlas of painted tiles into the colours the game uses for the same things,
 * and supplies fixed ground and water swatches per biome. The first call to Recolour runs
 * Counterparts once, which fills three static tables: exact atlas-to-game pairs for building
 * materials, doors, stone and rocks, per-tree swatch groups, and a lookup keyed by packed RGB.
 * Pixels with no exact match go to Swap, which searches tree swatches, their blends and then the
 * other pairs. Each result is cached in Swapped. All of this state is static and is filled on
 * first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrasaVo.Cartographer;

internal static class GameColours
{
    /// <summary>
    /// Returns four tones: the plain biome colour, its wooded shade, a 10% lighter tone and a 12%
    /// darker one, each channel capped at 1. For Meadows the red channel of the wooded tone is
    /// 136/255 × 0.8014706 ≈ 0.4275, about 109 in 8-bit.
    /// </summary>
    public static Color[] Ground(Heightmap.Biome biome)
    {
        var flat = Flat(biome);
        return new[]
        {
            flat,
            Times(flat, Woods(biome)),
            Times(flat, new Color(1.1f, 1.1f, 1.1f)),
            Times(flat, new Color(0.88f, 0.88f, 0.88f)),
        };
    }

    /// <summary>
    /// AshLands gets its own darker set of four tones; every other biome shares the second set.
    /// </summary>
    public static Color[] Water(Heightmap.Biome biome) => biome == Heightmap.Biome.AshLands
        ? new[] { Rgb8(72, 58, 50), Rgb8(92, 74, 63), Rgb8(98, 83, 84), Rgb8(48, 35, 31) }
        : new[] { Rgb8(118, 104, 96), Rgb8(145, 123, 112), Rgb8(128, 121, 118), Rgb8(78, 64, 56) };

    /// <summary>
    /// The biome's plain colour multiplied by 0.8 in each channel.
    /// </summary>
    public static Color Strip(Heightmap.Biome biome) => Times(Flat(biome), new Color(0.8f, 0.8f, 0.8f));

    /// <summary>
    /// Any biome not listed here, Mountain and DeepNorth included, falls to the pale default.
    /// </summary>
    private static Color Flat(Heightmap.Biome biome) => biome switch
    {
        Heightmap.Biome.Meadows => Rgb8(136, 146, 76),
        Heightmap.Biome.BlackForest => Rgb8(101, 102, 54),
        Heightmap.Biome.Swamp => Rgb8(152, 101, 73),
        Heightmap.Biome.Plains => Rgb8(214, 150, 99),
        Heightmap.Biome.Mistlands => Rgb8(54, 49, 44),
        Heightmap.Biome.AshLands => Rgb8(116, 36, 31),
        _ => Rgb8(235, 222, 210),
    };

    // the wooded shade of each biome's ground
    private static Color Woods(Heightmap.Biome biome) => biome switch
    {
        Heightmap.Biome.Meadows => new Color(0.8014706f, 0.7808219f, 0.7631579f),
        Heightmap.Biome.BlackForest => new Color(0.8910891f, 0.872549f, 0.8333333f),
        Heightmap.Biome.Plains => new Color(0.7196262f, 0.7733333f, 0.7171717f),
        _ => new Color(0.88f, 0.88f, 0.88f),
    };

    /// <summary>
    /// Packed RGB to game colour, filled once by Counterparts; it stays null until the first
    /// Recolour call.
    /// </summary>
    private static Dictionary<uint, Color32> _exact;
    /// <summary>
    /// A cache of Swap results for colours that had no exact match, capped at 65536 entries.
    /// </summary>
    private static readonly Dictionary<uint, Color32> Swapped = new();
    /// <summary>
    /// Mix fractions used when Swap blends two swatches.
    /// </summary>
    private static readonly float[] Blends = { 0.25f, 1f / 3f, 0.5f, 2f / 3f, 0.75f };

    /// <summary>
    /// Repaints every opaque pixel with its game colour, keeping its alpha: an exact match where one is
    /// known, otherwise the nearest swatch found by <see cref="Swap"/>, remembered for later pixels.
    /// </summary>
    public static void Recolour(Color32[] px)
    {
        // The tables are built lazily, so every other private method here relies on this call
        // having run first.
        if (_exact == null) Counterparts();
        for (var i = 0; i < px.Length; i++)
        {
            var p = px[i];
            // Fully transparent pixels are left untouched.
            if (p.a == 0) continue;
            // Packs RGB into 24 bits, ignoring alpha, so (10, 20, 30) gives 655360 + 5120 + 30 =
            // 660510.
            var key = ((uint)p.r << 16) | ((uint)p.g << 8) | p.b;
            if (!_exact.TryGetValue(key, out var c) && !Swapped.TryGetValue(key, out c))
            {
                c = Swap(p);
                // Once the cache is full, new results are still used but are no longer stored.
                if (Swapped.Count < 65536) Swapped[key] = c;
            }
            px[i] = new Color32(c.r, c.g, c.b, p.a);
        }
    }

    /// <summary>
    /// Finds the closest swatch by squared RGB distance and returns that swatch's game colour,
    /// scaled to the pixel's brightness. The search runs in widening stages: single tree swatches,
    /// blends within one tree, then blends of the nearest swatch with all tree swatches. It stops
    /// early at any stage once the distance reaches the threshold. Last of all, the non-tree pairs
    /// are checked.
    /// </summary>
    private static Color32 Swap(Color c)
    {
        var lum = Lum(c);
        var best = float.MaxValue;
        var found = c;
        void Try(Color atlas, Color game)
        {
            // scale is the pixel's luminance over the swatch's. For example, 0.4 against 0.5 gives
            // 0.8.
            var scale = lum / Mathf.Max(Lum(atlas), 0.01f);
            // The swatch is brightened or darkened by at most 8% for the distance test, while the
            // returned game colour takes the full unclamped scale. In the example above, distance
            // is measured at 0.92 but the colour is scaled by 0.8.
            var k = Mathf.Clamp(scale, 0.92f, 1.08f);
            var (dr, dg, db) = (c.r - atlas.r * k, c.g - atlas.g * k, c.b - atlas.b * k);
            var d = dr * dr + dg * dg + db * db;
            if (d >= best) return;
            best = d;
            // Scaled caps each channel at 1, so a very bright pixel on a dark swatch can saturate.
            found = Scaled(game, scale);
        }
        // Tracks the single tree swatch that improved best last, which is the closest one, for use
        // by the final blend pass.
        var nearest = _trees[0][0];
        foreach (var tree in _trees)
            foreach (var s in tree)
            {
                var before = best;
                Try(s.Item1, s.Item2);
                if (best < before) nearest = s;
            }
        // Close enough after the single-swatch pass, so the blend passes are skipped.
        if (best <= 0.00018454443f) return found;
        // Each unordered pair within one tree, at each of the five fractions, blends atlas and
        // game colours by the same amount.
        foreach (var tree in _trees)
            for (var i = 0; i < tree.Length; i++)
                for (var j = i + 1; j < tree.Length; j++)
                    foreach (var t in Blends)
                        Try(Color.Lerp(tree[i].Item1, tree[j].Item1, t), Color.Lerp(tree[i].Item2, tree[j].Item2, t));
        if (best <= 0.00018454443f) return found;
        // blends of the nearest tree swatch with every other tree swatch
        foreach (var tree in _trees)
            foreach (var s in tree)
                foreach (var t in Blends)
                    Try(Color.Lerp(nearest.Item1, s.Item1, t), Color.Lerp(nearest.Item2, s.Item2, t));

        // Non-tree pairs are compared without brightness scaling, and they keep their own best
        // distance separate from the tree search.
        var bestThing = float.MaxValue;
        var foundThing = found;
        foreach (var s in _things)
        {
            var (dr, dg, db) = (c.r - s.Item1.r, c.g - s.Item1.g, c.b - s.Item1.b);
            var d = dr * dr + dg * dg + db * db;
            if (d >= bestThing) continue;
            bestThing = d;
            foundThing = Scaled(s.Item2, lum / Mathf.Max(Lum(s.Item1), 0.01f));
        }
        // A non-tree pair wins only if its distance is under a quarter of the best tree distance,
        // so tree matches are strongly favoured.
        return bestThing < best * 0.25f ? foundThing : found;
    }

    /// <summary>
    /// Builds the pairs of atlas colour and game colour: building materials, doors, gates and logs,
    /// made stone, rocks and trees, and from them the table of exact matches.
    /// </summary>
    private static void Counterparts()
    {
        var exact = new List<(Color, Color)>();

        foreach (WearNTear.MaterialType material in Enum.GetValues(typeof(WearNTear.MaterialType)))
        {
            var palette = TilePainter.Palette.Of(material);
            var (medium, dark, light, floor) = Material(material);
            AddPairs(exact, palette.Roof, light, palette.Line);
            AddPairs(exact, palette.Floor, floor);
            // The wall tone lies 45% of the way from medium to dark. For Wood, red is 82 + 0.45 ×
            // (130 − 82) = 103.6 on the 8-bit scale.
            AddPairs(exact, palette.Wall, Color.Lerp(medium, dark, 0.45f));
        }
        // doors, gates and logs
        AddPairs(exact, DetailBaker.DoorFill, Rgb8(181, 133, 70), DetailBaker.DoorLine);
        AddPairs(exact, DetailBaker.GateFill, Rgb8(197, 160, 98));
        AddPairs(exact, DetailBaker.LogFill, Rgb8(117, 99, 74), DetailBaker.LogLine);

        // made stone
        var made = DetailBaker.MadeColours;
        AddPairs(exact, made.Earth, Rgb8(128, 102, 78));
        AddPairs(exact, made.Soil, Rgb8(98, 73, 53));
        AddPairs(exact, made.Furrow, Rgb8(138, 108, 74));
        AddPairs(exact, made.Cobble, Rgb8(151, 146, 133), made.Mortar, made.CobbleLine);

        // rocks, with their shade, light and line colours alongside
        var rockBead = Rgb8(131, 129, 121);
        var stoneBead = Rgb8(133, 137, 139);
        foreach (var (fill, line, ashlandsFloor, isStone) in RockSets())
        {
            var lum = Lum(fill);
            // Named rocks take the rock bead mixed 60% toward a half-greyed copy of their fill.
            // Plain rock from Mountain or DeepNorth takes the stone bead, and all other plain rock
            // takes the rock bead.
            var beadFill = ashlandsFloor
                ? Color.Lerp(rockBead, Color.Lerp(new Color(lum, lum, lum), fill, 0.5f), 0.6f)
                : isStone
                    ? stoneBead
                    : rockBead;
            AddPairs(exact, fill, beadFill,
                TilePainter.ShadeOfRock(fill), TilePainter.LightOfRock(fill), line, Color.Lerp(line, fill, 0.5f));
        }

        // and every tree
        var trees = new List<(Color, Color)[]>();
        foreach (var look in DetailBaker.TreeStyles)
        {
            var (shade, fill, light) = TreeTones(look);
            var pairs = new List<(Color, Color)>();
            AddPairs(pairs, look.Fill, fill);
            AddPairs(pairs, look.Shade, shade, look.Line, Color.Lerp(look.Shade, look.Line, 0.35f));
            AddPairs(pairs, look.Light, light);
            trees.Add(pairs.ToArray());
        }

        var map = new Dictionary<uint, Color32>();
        // Exact pairs come before tree pairs, but order does not decide ties: when two pairs share
        // a packed key, the darker game colour by Lum is kept.
        foreach (var (atlas, game) in exact.Concat(trees.SelectMany(t => t)))
        {
            var a = (Color32)atlas;
            var key = ((uint)a.r << 16) | ((uint)a.g << 8) | a.b;
            if (!map.TryGetValue(key, out var taken) || Lum(game) < Lum(taken)) map[key] = game;
        }

        // _things holds only the non-tree pairs; the tree pairs are held separately in _trees.
        _things = exact;
        _trees = trees;
        _exact = map;
    }

    /// <summary>A material's medium and dark wall tones, its roof tone and its floor tone.</summary>
    private static (Color medium, Color dark, Color light, Color floor) Material(WearNTear.MaterialType material)
    {
        switch (material)
        {
            case WearNTear.MaterialType.Wood:
                return (Rgb8(82, 67, 50), Rgb8(130, 106, 78), Rgb8(148, 121, 91), Rgb8(134, 108, 80));
            case WearNTear.MaterialType.HardWood:
            case WearNTear.MaterialType.ClothWall:
                return (Rgb8(56, 52, 43), Rgb8(90, 78, 61), Rgb8(101, 84, 64), Rgb8(105, 92, 72));
            case WearNTear.MaterialType.Stone:
                return (Rgb8(98, 94, 84), Rgb8(145, 140, 126), Rgb8(145, 140, 126), Rgb8(159, 154, 139));
            case WearNTear.MaterialType.Iron:
                return (Rgb8(48, 52, 52), Rgb8(86, 88, 88), Rgb8(86, 88, 88), Rgb8(106, 110, 109));
            case WearNTear.MaterialType.Marble:
                return (Rgb8(57, 57, 59), Rgb8(89, 88, 92), Rgb8(89, 88, 92), Rgb8(109, 108, 113));
            case WearNTear.MaterialType.Ashstone:
                return (Rgb8(55, 45, 42), Rgb8(97, 81, 76), Rgb8(97, 81, 76), Rgb8(116, 97, 91));
            case WearNTear.MaterialType.Ancient:
                return (Rgb8(61, 52, 40), Rgb8(107, 90, 69), Rgb8(107, 90, 69), Rgb8(122, 104, 79));
            case WearNTear.MaterialType.HardWood_WetDecay:
                return (Rgb8(156, 171, 173), Rgb8(219, 226, 223), Rgb8(219, 226, 223), Rgb8(228, 233, 230));
            default:
                return (Rgb8(82, 67, 50), Rgb8(130, 106, 78), Rgb8(130, 106, 78), Rgb8(145, 120, 91));
        }
    }

    /// <summary>A tree's shade, fill and light tones as the game paints them.</summary>
    private static (Color shade, Color fill, Color light) TreeTones(DetailBaker.TreeStyle style)
    {
        // Styles are matched by equality with the named looks, and the first match wins. Unnamed
        // styles fall through to the snowy, bare and default groups.
        if (style == DetailBaker.TreeLook("Oak1")) return (Rgb8(73, 86, 46), Rgb8(106, 117, 64), Rgb8(132, 144, 81));
        if (style == DetailBaker.TreeLook("Beech1") || style == DetailBaker.TreeLook("Beech_small1"))
            return (Rgb8(83, 99, 58), Rgb8(116, 131, 78), Rgb8(145, 161, 98));
        if (style == DetailBaker.TreeLook("Birch1")) return (Rgb8(103, 115, 80), Rgb8(141, 157, 117), Rgb8(167, 179, 147));
        if (style == DetailBaker.TreeLook("Birch1_aut")) return (Rgb8(110, 90, 51), Rgb8(156, 126, 68), Rgb8(194, 166, 102));
        if (style == DetailBaker.TreeLook("Pinetree_01")) return (Rgb8(52, 73, 47), Rgb8(86, 106, 74), Rgb8(111, 124, 85));
        if (style == DetailBaker.TreeLook("YggaShoot1") || style == DetailBaker.TreeLook("YggaShoot_small1"))
            return (Rgb8(70, 93, 87), Rgb8(113, 135, 125), Rgb8(154, 173, 167));
        if (style == DetailBaker.TreeLook("FirTree_dead_snow")) return (Rgb8(98, 100, 97), Rgb8(147, 148, 143), Rgb8(222, 218, 210));
        if (style.Snowy)
        {
            // Snowy styles whose fill channels sum under 1.5 keep green tones; the rest get pale
            // ones. Both share the same light tone.
            if (style.Fill.r + style.Fill.g + style.Fill.b < 1.5f)  // the green firs
                return (Rgb8(48, 62, 44), Rgb8(80, 98, 66), Rgb8(242, 233, 220));
            return (Rgb8(104, 113, 106), Rgb8(216, 213, 206), Rgb8(242, 233, 220));
        }

        if (style.Shape == DetailBaker.TreeShape.Bare)
        {
            // Bare styles are split by fill brightness at a channel sum of 0.75.
            if (style.Fill.r + style.Fill.g + style.Fill.b >= 0.75f)  // the lighter bare trees
                return (Rgb8(47, 40, 35), Rgb8(70, 56, 46), Rgb8(114, 89, 74));
            return (Rgb8(30, 27, 26), Rgb8(52, 48, 46), Rgb8(90, 74, 64));
        }

        return (Rgb8(48, 62, 44), Rgb8(80, 98, 66), Rgb8(101, 116, 72));
    }

    /// <summary>
    /// Yields the fill and line colours of each rock, with two flags that Counterparts uses to pick
    /// a bead colour.
    /// </summary>
    private static IEnumerable<(Color fill, Color line, bool ashlandsFloor, bool isStone)> RockSets()
    {
        // named rocks, looked up by name
        foreach (var name in new[] { "giant_ribs", "giant_sword", "giant_helmet", "YggdrasilRoot", "MineRock_Obsidian",
                     "silvervein", "Lava", "Ashlands_Wall", "Frozen", "Rock_4_plains", "heath", "cliff_ashlands", "cliff_mistlands" })
        {
            var (fill, line) = DetailBaker.RockColours(name, Heightmap.Biome.Meadows);
            // Named rocks are looked up with Meadows as the biome and are all flagged the first
            // way.
            yield return (fill, line, true, false);
        }
        // and each biome's plain rock
        foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
        {
            // An empty name asks for each biome's plain rock, one entry per value of the biome
            // enum.
            var (fill, line) = DetailBaker.RockColours("", biome);
            yield return (fill, line, false, biome is Heightmap.Biome.Mountain or Heightmap.Biome.DeepNorth);
        }
    }

    /// <summary>
    /// Non-tree atlas-to-game pairs, used as Swap's last resort.
    /// </summary>
    private static List<(Color, Color)> _things;
    /// <summary>
    /// One array of pairs per tree style. Swap blends only within an array, apart from its final
    /// pass.
    /// </summary>
    private static List<(Color, Color)[]> _trees;

    /// <summary>
    /// For example, if the atlas colour has luminance 0.5 and another colour has 0.4, that other
    /// colour maps to the game colour scaled by 0.8.
    /// </summary>
    internal static void AddPairs(List<(Color, Color)> list, Color atlas, Color game, params Color[] others)
    {
        list.Add((atlas, game));
        // each further atlas colour maps to the game colour scaled by its brightness relative to the first
        foreach (var o in others)
            list.Add((o, Scaled(game, Lum(o) / Mathf.Max(Lum(atlas), 0.01f))));
    }

    /// <summary>
    /// A weighted luminance in which green counts most and blue least.
    /// </summary>
    private static float Lum(Color c) => c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;

    /// <summary>
    /// Multiplies RGB by k, caps each channel at 1 and sets alpha to 1.
    /// </summary>
    private static Color Scaled(Color c, float k) =>
        new(Mathf.Min(1, c.r * k), Mathf.Min(1, c.g * k), Mathf.Min(1, c.b * k), 1);

    /// <summary>
    /// Channel-wise product, capped at 1 and fully opaque.
    /// </summary>
    private static Color Times(Color a, Color b) => new(Mathf.Min(1, a.r * b.r), Mathf.Min(1, a.g * b.g), Mathf.Min(1, a.b * b.b), 1);

    /// <summary>
    /// Converts 0–255 components to Unity's 0–1 range.
    /// </summary>
    private static Color Rgb8(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f, 1);
}
