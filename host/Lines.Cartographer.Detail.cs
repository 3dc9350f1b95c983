/*
 * Console lines for testing the Cartographer's detail map and its no-spawn areas, plus the content
 * they need. DetailContent stocks the scene with the few prefabs the detail tiles and the areas
 * are drawn from: pieces and trees with colliders, a rock, a lying log, a terrain compiler, and
 * fires and a workbench carrying EffectAreas. The stand, terrain and fuel lines change the world.
 * The tiles, tile and cover lines read back what the server keeps, what the player holds, and what
 * the board on the screen shows through ShownOn. The tile line names each pixel by looking its
 * colour up in PixelNames, or by its nearest tree colour in TreeName.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BrasaVo.Cartographer;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVo.Host
{
    // What the Cartographer's detailed map and no-spawn areas are drawn from: things standing on the ground,
    // the ground dug, paved or tilled, fires burning down; and what the server keeps and the player holds of them.
    internal static partial class Lines
    {
        /// <summary>
        /// Each piece gets a box collider of its real footprint in metres, and the stone floor is
        /// set to Stone so it is painted with a different palette from the wood.
        /// </summary>
        [Content]
        private static void DetailContent(ObjectDB db, ZNetScene scene)
        {
            Solid(Piece(scene, "wood_wall", typeof(WearNTear)), new Vector3(2f, 2f, 0.2f));
            Solid(Piece(scene, "stone_floor_2x2", typeof(WearNTear)), new Vector3(2f, 0.5f, 2f)).GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Stone;
            Solid(Piece(scene, "wood_roof", typeof(WearNTear)), new Vector3(2f, 0.2f, 2f));
            Solid(Piece(scene, "wood_door", typeof(WearNTear), typeof(Door)), new Vector3(2f, 2f, 0.2f));
            // A size of zero gives no box, so each tree and the rock carry only the collider added
            // here.
            foreach (string tree in DetailTrees)
                Solid(Thing(scene, tree, typeof(TreeBase)), Vector3.zero).AddComponent<CapsuleCollider>().radius = 0.4f;
            Solid(Thing(scene, "Rock_3", typeof(Destructible)), Vector3.zero).AddComponent<SphereCollider>().radius = 2f;
            // Direction 0 lays the capsule along the local X axis, 8 m long, so the log lies on
            // its side.
            CapsuleCollider trunk = Solid(Thing(scene, "FirTree_oldLog"), Vector3.zero).AddComponent<CapsuleCollider>();
            trunk.direction = 0;
            trunk.height = 8f;
            // Registered here so DigPaveTill can instantiate a terrain compiler for a zone that
            // has none.
            Thing(scene, "_TerrainCompiler", typeof(TerrainComp));
            // What keeps creatures away: the fire's and the workbench's areas always, the torch's while it burns.
            GameObject fire = Piece(scene, "fire_pit", typeof(WearNTear), typeof(Fireplace));
            // An EffectArea already under the fire pit is reused, even an inactive one. Without
            // one, a Heat and PlayerBase area is added, and either way it gets a sphere collider
            // of radius 10.
            EffectArea heat = fire.GetComponentInChildren<EffectArea>(true) ?? BaseArea(fire.transform, EffectArea.Type.Heat | EffectArea.Type.PlayerBase);
            if (heat.GetComponent<SphereCollider>() == null) heat.gameObject.AddComponent<SphereCollider>();
            heat.GetComponent<SphereCollider>().radius = 10f;
            BaseArea(Piece(scene, "piece_workbench").transform, EffectArea.Type.PlayerBase).GetComponent<SphereCollider>().radius = 20f;
            Fireplace torch = Piece(scene, "piece_groundtorch", typeof(Fireplace)).GetComponent<Fireplace>();
            // The area is hung under m_enabledObject, not the torch itself, so it is active only
            // while that object is.
            torch.m_enabledObject = new GameObject("_enabled");
            torch.m_enabledObject.transform.SetParent(torch.transform, false);
            BaseArea(torch.m_enabledObject.transform, EffectArea.Type.Heat | EffectArea.Type.PlayerBase).GetComponent<SphereCollider>().radius = 8f;
        }

        // Something solid that is drawn: a renderer and, for a size, a box collider of that size standing on its foot.
        private static GameObject Solid(GameObject prefab, Vector3 size)
        {
            // Components are added only when missing, so calling this twice on a prefab changes
            // nothing.
            if (prefab.GetComponent<MeshRenderer>() == null) prefab.AddComponent<MeshRenderer>();
            if (size != Vector3.zero && prefab.GetComponent<BoxCollider>() == null)
            {
                BoxCollider box = prefab.AddComponent<BoxCollider>();
                box.size = size;
                // Raising the centre by half the height puts the bottom at the pivot. The 2×2×0.2
                // wall gets centre y 1 and spans 0 to 2.
                box.center = new Vector3(0f, size.y / 2f, 0f);
            }
            return prefab;
        }

        private static EffectArea BaseArea(Transform parent, EffectArea.Type type)
        {
            // The collider is a trigger, so the area marks a sphere without blocking anything.
            var go = new GameObject("PlayerBase", typeof(EffectArea), typeof(SphereCollider));
            go.transform.SetParent(parent, false);
            go.GetComponent<SphereCollider>().isTrigger = true;
            go.GetComponent<EffectArea>().m_type = type;
            return go.GetComponent<EffectArea>();
        }

        [Line("stand", "stand PREFAB X Z [DEGREES]: PREFAB stands on the ground at X Z, turned DEGREES (a piece is built by the local player)")]
        private static void StandOnGround(string[] words)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(words[1]);
            if (prefab == null) { Host.Say("no prefab " + words[1]); return; }
            // X and Z come from words 2 and 3, and the height is then replaced by the ground's.
            Vector3 at = Point(words, 2);
            ZoneSystem.instance.GetGroundHeight(at, out at.y);
            float turn = words.Length > 4 ? Number(words[4]) : 0f;
            GameObject made = Object.Instantiate(prefab, at, Quaternion.Euler(0f, turn, 0f));
            // A piece gets the local player's id as creator, or 1 when there is no local player.
            made.GetComponent<Piece>()?.SetCreator(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 1L);
            Host.Say(words[1] + " stands at " + At(at) + " turned " + turn);
        }

        [Line("terrain", "terrain dig|raise|pave|till X Z R [METRES]: the ground within R of X Z is dug down or raised (METRES, 1 by default), paved or tilled")]
        private static void DigPaveTill(string[] words)
        {
            Vector3 at = Point(words, 2);
            // R is words[4] and is required; METRES defaults to 1.
            float reach = Number(words[4]), metres = words.Length > 5 ? Number(words[5]) : 1f;
            Vector2s zone = ZoneSystem.GetZone(at);
            // An active TerrainComp whose position lies in the same zone as X Z is used; if there
            // is none, one is instantiated at the zone's position.
            TerrainComp ground = Resources.FindObjectsOfTypeAll<TerrainComp>().FirstOrDefault(t => t.gameObject.activeInHierarchy && ZoneSystem.GetZone(t.transform.position) == zone)
                ?? Object.Instantiate(ZNetScene.instance.GetPrefab("_TerrainCompiler"), ZoneSystem.GetZonePos(zone), Quaternion.identity).GetComponent<TerrainComp>();
            ground.GetComponent<ZNetView>().ClaimOwnership();
            // The grid starts at the compiler's south-west corner and has m_width + 1 points per
            // side, one metre apart.
            Vector3 corner = ground.transform.position - new Vector3(ground.m_width / 2f, 0f, ground.m_width / 2f);
            int edited = 0;
            for (int k = 0; k <= ground.m_width; k++)
                for (int l = 0; l <= ground.m_width; l++)
                {
                    if (Utils.DistanceXZ(corner + new Vector3(l, 0f, k), at) > reach) continue;
                    // Row k runs along z and column l along x. With m_width 64 there are 65 points
                    // to a row, so k 2, l 3 is index 133.
                    int i = k * (ground.m_width + 1) + l;
                    edited++;
                    if (words[1] == "dig" || words[1] == "raise")
                    {
                        ground.m_modifiedHeight[i] = true;
                        // Dig subtracts METRES from the point's level and raise adds it; repeated
                        // lines add up.
                        ground.m_levelDelta[i] += words[1] == "dig" ? -metres : metres;
                    }
                    else
                    {
                        ground.m_modifiedPaint[i] = true;
                        // Paving sets the blue channel of the paint mask and tilling the green.
                        ground.m_paintMask[i] = words[1] == "pave" ? new Color(0f, 0f, 1f, 1f) : new Color(0f, 1f, 0f, 1f);
                    }
                }
            // The operation count and the last point and radius are set before Save, so the edit
            // is recorded along with the points.
            ground.m_operations++;
            ground.m_lastOpPoint = at;
            ground.m_lastOpRadius = reach;
            ground.Save();
            Host.Say("ground " + words[1] + " within " + reach + " of " + At(at) + ": " + edited + " points");
        }

        [Line("fuel", "fuel X Z N: the fire nearest X Z has N fuel left (0: it has gone out)")]
        private static void FireFuel(string[] words)
        {
            // The nearest active fireplace on the XZ plane is taken, whatever its distance; Point
            // is read again for each fire.
            Fireplace fire = Resources.FindObjectsOfTypeAll<Fireplace>().Where(f => f.gameObject.activeInHierarchy)
                .OrderBy(f => Utils.DistanceXZ(f.transform.position, Point(words, 1))).FirstOrDefault();
            if (fire == null) { Host.Say("no fire here"); return; }
            fire.GetComponent<ZNetView>().ClaimOwnership();
            // The fuel is written straight into the fire's ZDO once it is owned here.
            fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, Number(words[3]));
            Host.Say(Prefab(fire) + " at " + At(fire.transform.position) + ": fuel " + words[3]);
        }

        /// <summary>
        /// Reaches DetailServer's private static Tiles; DetailTile reads it as a dictionary from
        /// key to checksum and image bytes.
        /// </summary>
        private static readonly FieldInfo KeptTiles = typeof(DetailServer).GetField("Tiles", BindingFlags.NonPublic | BindingFlags.Static);

        [Line("tiles", "tiles: the detailed map the server keeps (tiles drawn, still to draw, its file) and what the player holds and draws")]
        private static void DetailState(string[] words)
        {
            // The server's side is reported only on the server. A host that also has a player then
            // reports the player's side as well.
            if (ZNet.instance.IsServer())
            {
                string file = DetailServer.PathFor(ZNet.GetWorldIfIsHost());
                Host.Say($"the server keeps {DetailServer.Count} tiles ({DetailServer.Painted} painted, {DetailServer.Repainted} again, {DetailServer.StillToFill} explored still to look at); "
                    + (File.Exists(file) ? $"file {Path.GetFileName(file)} {new FileInfo(file).Length} bytes" : "no file"));
            }
            if (Player.m_localPlayer == null) return;
            // Counts the pictures named "now…" under the Detail layer; those with alpha 1 are the
            // ones faded in.
            List<RawImage> tiles = ShownOn("BrasaVo_Cartographer_Detail", "now");
            Host.Say($"the player holds {DetailTiles.All.Count} tiles ({DetailTiles.Empty.Count} known empty, {DetailAsker.Asked} asked for), in {Plugin.Look} colours; "
                + $"on {BoardShown}: {tiles.Count} showing ({tiles.Count(i => i.color.a >= 1f)} faded in) over {ShownOn("BrasaVo_Cartographer_Sharp", "chunk").Count} pieces of sharp map");
        }

        private static string BoardShown => Minimap.instance.m_mode == Minimap.MapMode.Large ? "the map" : "the minimap";

        // The pictures the board on the screen (the map, or the minimap) shows on one of the tab's layers.
        private static List<RawImage> ShownOn(string layer, string name)
        {
            var shown = new List<RawImage>();
            Minimap map = Minimap.instance;
            // For each RawImage the parents are climbed to the first one named after the layer;
            // pictures with no such parent are skipped. A picture counts only if its name starts
            // with the given prefix, it is enabled, it has a texture and it is not fully
            // transparent.
            foreach (RawImage image in (map.m_mode == Minimap.MapMode.Large ? map.m_largeRoot : map.m_smallRoot).GetComponentsInChildren<RawImage>())
                for (Transform t = image.transform; t != null; t = t.parent)
                    if (t.name == layer)
                    {
                        if (image.name.StartsWith(name) && image.enabled && image.texture != null && image.color.a > 0f) shown.Add(image);
                        break;
                    }
            return shown;
        }

        [Line("tile", "tile X Z [player]: the detail tile over X Z as the server keeps it (with 'player': as the player's tab draws it): what its pixels show, and what is at X Z")]
        private static void DetailTile(string[] words)
        {
            Vector3 at = Point(words, 1);
            var (tx, tz) = Detail.TileOf(at);
            long key = Detail.Key(tx, tz);
            // Any fourth word selects the player's tile, not only "player".
            bool player = words.Length > 3;
            Color32[] pixels = null;
            if (player)
            {
                // Pixels are taken only if the player holds the tile and it has a texture.
                if (DetailTiles.All.TryGetValue(key, out DetailTiles.Tile held) && DetailTiles.TextureOf(held) != null) pixels = held.Texture.GetPixels32();
            }
            else if (((Dictionary<long, (uint, byte[])>)KeptTiles.GetValue(null)).TryGetValue(key, out var kept))
            {
                // LoadImage decodes the kept bytes and resizes the texture to the image, so the
                // 2×2 size does not matter. If decoding fails, pixels stays null.
                var picture = new Texture2D(2, 2);
                if (ImageConversion.LoadImage(picture, kept.Item2)) pixels = picture.GetPixels32();
            }
            if (pixels == null) { Host.Say($"tile {tx},{tz}: none"); return; }
            bool game = player && Plugin.Look == Plugin.MapLook.Game;
            Dictionary<Color32, string> names = PixelNames(game);
            // Transparent pixels are "nothing". Others are looked up with their alpha forced to
            // 255, and a colour not in the table goes to TreeName.
            string Name(Color32 p) => p.a == 0 ? "nothing" : names.TryGetValue(new Color32(p.r, p.g, p.b, 255), out string n) ? n : TreeName(p, game);
            // The tile starts at tx·32 − 4 and each pixel is 0.5 m. With tx 0 and x 10, the column
            // is (10 + 4) / 0.5 = 28.
            int col = Mathf.FloorToInt((at.x - (tx * 32f - 4f)) / 0.5f), row = Mathf.FloorToInt((at.z - (tz * 32f - 4f)) / 0.5f);
            // Detail.Painted is used as the row width of the pixel array.
            Host.Say($"tile {tx},{tz}: " + string.Join(", ", pixels.Where(p => p.a > 0).GroupBy(Name).OrderByDescending(g => g.Count()).Select(g => g.Key + " " + g.Count()))
                + $"; at {At(at)}: {Name(pixels[row * Detail.Painted + col])}");
        }

        // In the game's look, the atlas colours as the player's tab recolours them.
        private static Color32[] InLook(bool game, params Color32[] colours)
        {
            // Recolour works on the array itself, and that same array is returned.
            if (game) GameColours.Recolour(colours);
            return colours;
        }

        // The colours tiles are drawn with, by what they show.
        private static Dictionary<Color32, string> PixelNames(bool game)
        {
            var names = new Dictionary<Color32, string>();
            // TryAdd keeps the first name a colour was given; a later kind with the same colour
            // does not replace it.
            void Name(string what, params Color[] colours) { foreach (Color32 c in InLook(game, colours.Select(c => (Color32)c).ToArray())) names.TryAdd(c, what); }
            foreach (WearNTear.MaterialType m in System.Enum.GetValues(typeof(WearNTear.MaterialType)))
            {
                TilePainter.Palette p = TilePainter.Palette.Of(m);
                Name(m + " wall", p.Wall);
                Name(m + " floor", p.Floor);
                Name(m + " roof", p.Roof);
                Name(m + " outline", p.Line);
            }
            Name("door", DetailBaker.DoorFill, DetailBaker.GateFill, DetailBaker.DoorLine);
            Name("trunk", DetailBaker.LogFill, DetailBaker.LogLine);
            var made = DetailBaker.MadeColours;
            Name("dug", made.Earth);
            Name("tilled", made.Soil, made.Furrow);
            Name("paved", made.Cobble, made.Mortar, made.CobbleLine);
            foreach (Heightmap.Biome biome in System.Enum.GetValues(typeof(Heightmap.Biome)))
            {
                var (fill, line) = DetailBaker.RockColours("Rock_3", biome);
                // The rock's colours for every biome, with its shade, its light and a half blend
                // of line and fill, all count as rock.
                Name("rock", fill, line, TilePainter.ShadeOfRock(fill), TilePainter.LightOfRock(fill), Color.Lerp(line, fill, 0.5f));
            }
            return names;
        }

        private static readonly string[] DetailTrees = { "Beech1", "FirTree", "Pinetree_01", "Birch1", "Oak1" };

        // A crown's colours are toned and blended: the kind of tree whose colours are nearest.
        private static string TreeName(Color32 p, bool game)
        {
            string best = "other";
            // A pixel further than 0.1 from every tree colour stays "other".
            float least = 0.1f;
            foreach (string tree in DetailTrees)
            {
                DetailBaker.TreeStyle s = DetailBaker.TreeLook(tree);
                foreach (Color c in InLook(game, s.Fill, s.Shade, s.Line, s.Light))
                {
                    // The sum of the three channel differences on a 0 to 1 scale. A pixel off by
                    // 0.04 in red and 0.03 in green is 0.07 away, which is close enough.
                    float far = Mathf.Abs(c.r - p.r / 255f) + Mathf.Abs(c.g - p.g / 255f) + Mathf.Abs(c.b - p.b / 255f);
                    if (far < least) { least = far; best = "tree " + tree; }
                }
            }
            return best;
        }

        [Line("cover", "cover: the no-spawn areas the server keeps, and those the player has and the board on the screen shows, in colour")]
        private static void DetailCover(string[] words)
        {
            // Ready false means the server is still walking the world for areas.
            if (ZNet.instance.IsServer()) Host.Say($"the server keeps {BaseCover.Count} no-spawn areas" + (BaseCover.Ready ? "" : " (still walking the world)"));
            if (Player.m_localPlayer == null) return;
            List<Texture> shown = ShownOn("BrasaVo_Cartographer_NoSpawn", "area").Select(i => i.texture).ToList();
            Host.Say($"the player has {Client.Cover.Count} no-spawn areas ({Client.Cover.Count(c => c.On)} in force), " + (Plugin.NoSpawnShown ? "shown" : "not shown")
                + $"; on {BoardShown}: {shown.Count} patches");
            foreach (CoverShape s in Client.Cover.OrderBy(c => c.X).ThenBy(c => c.Z))
            {
                // The patch taken is one whose texture is shown and whose rectangle, W·Texel by
                // H·Texel metres from X0 Z0, holds the area's centre.
                CoverOverlay.Patch patch = CoverOverlay.Areas.FirstOrDefault(p => shown.Contains(p.Texture) && s.X >= p.X0 && s.Z >= p.Z0 && s.X < p.X0 + p.W * p.Texel && s.Z < p.Z0 + p.H * p.Texel);
                // With no patch the colour stays default, with alpha 0, which reads as not on the
                // screen.
                Color32 colour = patch != null ? patch.Texture.GetPixel(Mathf.FloorToInt((s.X - patch.X0) / patch.Texel), Mathf.FloorToInt((s.Z - patch.Z0) / patch.Texel)) : default;
                // Only the red and blue channels are matched against Fill, and only red against
                // OutFill.
                string seen = colour.a == 0 ? "not on the screen" : colour.r == CoverOverlay.Fill.r && colour.b == CoverOverlay.Fill.b ? "yellow" : colour.r == CoverOverlay.OutFill.r ? "grey" : "other";
                // When per-ray reaches exist, the smallest over all CoverShape.Rays is shown next
                // to R.
                Host.Say($"  area at {At(new Vector3(s.X, 0f, s.Z))} reaching {s.R:0.#} m" + (s.Reach != null ? $" ({Enumerable.Range(0, CoverShape.Rays).Min(s.ReachAt):0.#} m at least)" : "")
                    + (s.On ? "" : ", out") + ", " + seen);
            }
        }
    }
}
