/*
 * Tests the Cartographer's detailed map, which is a per-tile drawing of built pieces, trees, rocks
 * and paving, and its no-spawn areas around fires and pieces. The first tests run real server and
 * player processes: they build a fixed set of things on one tile, open the map tab, and read back
 * the console reports. These cover the tiles each side holds, the colours shown, and the areas in
 * force. The remaining tests load the plug-in in the test process. They paint a tile directly and
 * check chosen pixels, read hand-written tiles files, and use reflection to call the private cover
 * layout and painting methods.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BrasaVo.Cartographer;
using UnityEngine;
using Xunit;
using Kind = BrasaVo.Cartographer.DetailBaker.Kind;

namespace BrasaVo.Tests
{
    /// <summary>The Cartographer's detailed map and no-spawn areas: in the running game, then the rules they rest on.</summary>
    public class CartographerDetailTests
    {
        // A wall, a stone floor and a door, a beech, a rock, a fallen trunk and paving, all on the tile (-1, -1).
        private static readonly string[] Built = { "stand wood_wall -20 -20", "stand stone_floor_2x2 -16 -20", "stand wood_door -12 -20",
            "stand Beech1 -20 -8", "stand Rock_3 -8 -8", "stand FirTree_oldLog -24 -28", "terrain pave -8 -24 2" };

        /// <summary>
        /// Turns on opening at the Cartographer tab, opens the large map with M, and zooms in
        /// twice.
        /// </summary>
        private static readonly string[] OpenTab = { "brasavo set Cartographer.OpenOnCartographerTab true", "key M", "wait 1", "key KeypadPlus", "wait 0.1", "key KeypadPlus" };

        /// <summary>
        /// The server draws the tiles and keeps them in a file across restarts. Turning
        /// DetailedMapAllowed off empties both sides and, after a restart, removes the file.
        /// </summary>
        [Fact]
        public void ServerDrawsWhatIsExploredKeepsItSendsItAndForgetsItWhenNotAllowed()
        {
            int port = HostProcess.FreePort();
            string serverDir = HostProcess.NewDir();
            using (var server = new HostProcess(serverDir, $"--server --port {port}"))
            {
                server.WaitFor("Cartographer: 0 marks for world");
                server.Send("brasavo set Cartographer.AlwaysOn true");
                using var player = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Ann");
                player.WaitFor("server setting(s)");
                // Builds the pieces, opens the tab, picks the Atlas style, and waits for the tile
                // to be drawn before asking the player for its copy of tile -1,-1.
                player.Send(Built).Send(OpenTab).Send("brasavo set Cartographer.DetailedMapStyle Atlas", "wait 4", "tile -20 -20 player");
                Assert.Contains("at (-20, -20): Wood wall", player.WaitFor("tile -1,-1:"));
                // The server's own copy must list every kind that was built, including the
                // outline, the door and the paving.
                string tile = server.Send("tile -20 -20").WaitFor("tile -1,-1:");
                foreach (string drawn in new[] { "at (-20, -20): Wood wall", "Wood outline", "Stone floor", "door", "tree Beech1", "rock", "trunk", "paved" })
                    Assert.Contains(drawn, tile);

                server.Send("brasavo set Cartographer.DetailedMapAllowed false", "wait 1", "tiles");
                // Turning the setting off clears the tiles on the server and then, after a wait,
                // on the player.
                Assert.Contains("the server keeps 0 tiles", server.WaitFor("the server keeps"));
                Assert.Contains("the player holds 0 tiles", player.Send("wait 1", "tiles").WaitFor("the player holds"));
                server.Send("brasavo set Cartographer.DetailedMapAllowed true", "wait 4", "tiles");
                // Turning the setting back on makes the server hold tiles again after a few
                // seconds.
                Assert.DoesNotContain("keeps 0 tiles", server.WaitFor("the server keeps"));
                Assert.DoesNotContain("[Error", player.Finish());
                Assert.DoesNotContain("[Error", server.Finish());
            }
            // Reuses the same directory, so the restarted server reads the tiles saved by the
            // first run.
            using var again = new HostProcess(serverDir, $"--server --port {port}");
            Assert.DoesNotContain(": 0 tiles", again.WaitFor("tiles of map detail"));
            Assert.Contains("; file Dedicated-", again.Send("tiles").WaitFor("the server keeps"));
            // Turning the setting off on the restarted server leaves it with no tiles file.
            Assert.EndsWith("no file", again.Send("brasavo set Cartographer.DetailedMapAllowed false", "tiles").WaitFor("the server keeps"));
        }

        [Fact]
        public void TabShowsTheDetailOverTheSharpMapInTheColoursChosen()
        {
            using var host = new HostProcess(HostProcess.NewDir(), $"--port {HostProcess.FreePort()}");
            string output = host.Finish(new[] { "brasavo set Cartographer.AlwaysOn true" }.Concat(Built).Concat(OpenTab).Concat(new[] {
                "wait 3", "tiles", "tile -20 -20 player", "brasavo set Cartographer.DetailedMapStyle Atlas", "wait 1", "tiles", "zoom 0.5", "wait 1", "tiles" }).ToArray());
            // In the default Game style the map shows drawn tiles, some fading in, over the sharp
            // map. The counts only need to be non-zero.
            Assert.Matches(@"in Game colours; on the map: [1-9]\d* showing \([1-9]\d* faded in\) over [1-9]\d* pieces of sharp map", output);
            Assert.Contains("at (-20, -20): Wood wall", output);
            Assert.Matches(@"in Atlas colours; on the map: [1-9]\d* showing", output);
            // After zooming out to 0.5, the Atlas style shows no tiles at all.
            Assert.Contains("in Atlas colours; on the map: 0 showing", output);
        }

        [Fact]
        public void NoSpawnAreasFollowTheFiresAndPiecesBuilt()
        {
            int port = HostProcess.FreePort();
            using var server = new HostProcess(HostProcess.NewDir(), $"--server --port {port}");
            server.WaitFor("Cartographer: 0 marks for world");
            using var player = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Ann");
            player.WaitFor("server setting(s)");
            // Places a ground torch, a fire pit and a workbench as three separate areas, then
            // waits before asking for the cover report.
            player.Send("brasavo set Cartographer.NoSpawnAreas true", "brasavo set Cartographer.OpenOnCartographerTab true", "stand piece_groundtorch -14 -14",
                "stand fire_pit -40 -20", "stand piece_workbench 30 -10", "wait 24", "cover");
            Assert.Contains("the player has 3 no-spawn areas (3 in force), shown; on the minimap: 3 patches", player.WaitFor("the player has", 40));
            // The torch's area is painted yellow while its fire burns.
            Assert.EndsWith("yellow", player.WaitFor("area at (-14, -14)"));
            // Emptying the torch's fuel leaves three areas but only two in force. The report is
            // taken with the large map open, so the patches are counted on the map rather than the
            // minimap.
            player.Send("fuel -14 -14 0", "key M", "wait 3", "cover");
            Assert.Contains("(2 in force), shown; on the map: 3 patches", player.WaitFor("the player has"));
            // An area whose fire is out is reported as out and painted grey.
            Assert.EndsWith(", out, grey", player.WaitFor("area at (-14, -14)"));
            player.Send("destroy fire_pit -40 -20", "wait 3", "cover");
            Assert.Contains("the player has 2 no-spawn areas", player.WaitFor("the player has"));
            server.Send("brasavo set Cartographer.NoSpawnAreasAllowed false");
            // When the server disallows the areas, the player drops all of them and stops showing
            // them.
            Assert.Contains("the player has 0 no-spawn areas (0 in force), not shown", player.Send("wait 2", "cover").WaitFor("the player has"));
        }

        // The plug-in loaded in the test's process beside Core, as the loader loads it.
        private static void Load()
        {
            InProcess.Start();
            if (Plugin.PatchSize == null) new GameObject(Plugin.PluginGuid).AddComponent<Plugin>();
        }

        [Fact]
        public void TileShowsEachThingInItsColoursWhereItStands()
        {
            Load();
            // A paint job built by hand, with no game objects. Each thing is a single box standing
            // on the ground at its position, with the ground at height 0.
            var job = new TilePainter.Job { Sig = 1 };
            void Put(Kind kind, string name, float x, float z, Vector3 size, WearNTear.MaterialType material = WearNTear.MaterialType.Wood)
            {
                var look = new TilePainter.Look { Kind = kind, Name = name, Material = material, Area = new int[0] };
                // The box centre is raised by half the height, so the box sits on the ground and
                // does not sink halfway into it.
                look.Boxes.Add((new Vector3(0f, size.y / 2f, 0f), size / 2f, Quaternion.identity));
                job.Things.Add((new Vector3(x, 0f, z), Quaternion.identity, Vector3.one, look, Heightmap.Biome.Meadows, null));
            }
            Put(Kind.Built, "stone_wall", 6f, 6f, new Vector3(4f, 2f, 0.4f), WearNTear.MaterialType.Stone);
            Put(Kind.Door, "wood_door", 6f, 20f, new Vector3(2f, 2f, 0.2f));
            Put(Kind.Tree, "Beech1", 20f, 20f, new Vector3(0.8f, 8f, 0.8f));
            Put(Kind.Rock, "Rock_3", 26f, 6f, new Vector3(4f, 4f, 4f));
            Put(Kind.Log, "FirTree_oldLog", 14f, 30.25f, new Vector3(8f, 1f, 1f));
            // A 65 by 65 grid of ground cells with no height changes. Only the cells from 57 to 59
            // on both axes are marked as painted, with a blue mask.
            var ground = new TilePainter.GroundData { Width = 64, Height = new bool[65 * 65], Paint = new bool[65 * 65], Mask = new Color[65 * 65] };
            for (int k = 57; k <= 59; k++) for (int l = 57; l <= 59; l++) { ground.Paint[k * 65 + l] = true; ground.Mask[k * 65 + l] = new Color(0f, 0f, 1f, 1f); }
            job.Grounds.Add(ground);
            TilePainter.Draw(job);

            // Tile pixels are half a metre square and start at -4 m. For example, (6, 6) maps to
            // row and column (6 + 4) / 0.5 = 20.
            Color32 At(float x, float z) => job.Pixels[Mathf.FloorToInt((z + 4f) / 0.5f) * Detail.Painted + Mathf.FloorToInt((x + 4f) / 0.5f)];
            TilePainter.Palette stone = TilePainter.Palette.Of(WearNTear.MaterialType.Stone);
            Assert.Equal(stone.Wall, At(6f, 6f));
            // The stone wall is 0.4 m deep, so it ends 0.2 m from its centre. The point 0.75 m off
            // that centre lands in its outline and not in the wall fill.
            Assert.Equal(stone.Line, At(6f, 6.75f));
            Assert.Equal((Color32)DetailBaker.DoorFill, At(6f, 20f));
            Assert.Equal((Color32)DetailBaker.LogFill, At(14f, 30.25f));
            var (fill, _) = DetailBaker.RockColours("Rock_3", Heightmap.Biome.Meadows);
            // A rock pixel may be the rock's fill, its shade or its light, depending on the side
            // being drawn.
            Assert.Contains(At(26f, 6f), new Color32[] { fill, TilePainter.ShadeOfRock(fill), TilePainter.LightOfRock(fill) });
            Color crown = At(20f, 20f), beech = DetailBaker.TreeLook("Beech1").Fill;
            // The beech crown is shaded, so it is compared with the tree's fill colour within a
            // total channel difference of 0.1 rather than exactly.
            Assert.True(Mathf.Abs(crown.r - beech.r) + Mathf.Abs(crown.g - beech.g) + Mathf.Abs(crown.b - beech.b) < 0.1f);
            // The painted ground cells are expected to show as cobble or mortar at (26, 26).
            Assert.Contains(At(26f, 26f), new Color32[] { DetailBaker.MadeColours.Cobble, DetailBaker.MadeColours.Mortar });
            // At (14, 14) nothing was placed or painted, so that pixel stays fully transparent.
            Assert.Equal(0, At(14f, 14f).a);
        }

        [Fact]
        public void TilesFileIsReadBackAndOneThatCannotBeReadIsLeftAsItIs()
        {
            Load();
            var world = new World { m_name = "Tiles", m_uid = 7 };
            string path = DetailServer.PathFor(world);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes a tiles file by hand: the magic text, the layout, a count of 1, and one tile
            // made of its key, a uint, and a length of 3 followed by three bytes.
            void Write(string magic, int layout)
            {
                using var w = new BinaryWriter(File.Create(path));
                w.Write(magic); w.Write(layout); w.Write(1);
                w.Write(Detail.Key(-1, 2)); w.Write(20u); w.Write(3); w.Write(new byte[] { 1, 2, 3 });
            }
            Write("BrasaVo.Cartographer.Tiles", 2);
            DetailServer.Load(world);
            // A layout-2 tiles file loads its one tile under the same key it was written with.
            Assert.True(DetailServer.Count == 1 && DetailServer.Has(Detail.Key(-1, 2)));
            DetailServer.Unload();
            foreach (var (magic, layout) in new[] { ("BrasaVo.Cartographer.Tiles", 3), ("BrasaVo.Cartographer.Pins", 2) })
            {
                Write(magic, layout);
                byte[] before = File.ReadAllBytes(path);
                DetailServer.Load(world);
                Assert.Equal(0, DetailServer.Count);
                DetailServer.Unload();
                // A file with an unknown layout, or with another file's magic, loads no tiles and
                // is left byte for byte as it was.
                Assert.Equal(before, File.ReadAllBytes(path));
            }
            Write("BrasaVo.Cartographer.Tiles", 2);
            Assert.True(Plugin.DetailedMapAllowed.TrySetFromText("false", out _));
            try
            {
                DetailServer.Load(world);
                // When the detailed map is not allowed, loading deletes the file instead of
                // reading it.
                Assert.False(File.Exists(path));
            }
            finally { Plugin.DetailedMapAllowed.TrySetFromText("true", out _); DetailServer.Unload(); }
        }

        [Fact]
        public void AreaReachesAsFarAsTheGroundKeepsWithinItAndIsPaintedYellow()
        {
            Load();
            // Lay is private and takes an out parameter. Invoke writes that parameter back into
            // args[3], and the shape is read from there only when Lay returns true.
            MethodInfo layOut = typeof(BaseCover).GetMethod("Lay", BindingFlags.NonPublic | BindingFlags.Static);
            CoverShape? Lay(Vector3 c)
            {
                var args = new object[] { c, 8f, 0f, null };
                return (bool)layOut.Invoke(null, args) ? (CoverShape)args[3] : null;
            }
            var at = new Vector3(1000f, 0f, 1000f);
            at.y = Ground.HeightAt(at.x, at.z);
            // A centre 20 m above the ground gives no area.
            Assert.Null(Lay(at + Vector3.up * 20f));
            CoverShape open = Lay(at).Value;
            // On open ground the area reaches more than 7 of its 8 m in directions 0 and 16.
            Assert.True(open.ReachAt(0) > 7f && open.ReachAt(16) > 7f);

            // A pit dug 8 m deep from 3 m east of it: the area stops at its edge on that side only.
            var terrain = new GameObject("_TerrainCompiler", typeof(ZNetView), typeof(TerrainComp)).GetComponent<TerrainComp>();
            Vector2s zone = ZoneSystem.GetZone(at);
            Vector3 centre = ZoneSystem.GetZonePos(zone);
            terrain.GetComponent<ZNetView>().GetZDO().SetPosition(centre);
            for (int i = 0; i < 65 * 65; i++)
                if (centre.x - 32f + i % 65 > at.x + 3f) { terrain.m_modifiedHeight[i] = true; terrain.m_levelDelta[i] = -8f; }
            terrain.Save();
            // Forgets the cached heights for the zone, so the next Lay reads the new pit.
            Ground.Forget(zone);
            CoverShape cut = Lay(at).Value;
            // Direction 0 now stops before 4.5 m at the pit's edge, while direction 16 still
            // reaches past 7 m. So direction 0 is the one facing the pit.
            Assert.True(cut.ReachAt(0) < 4.5f && cut.ReachAt(16) > 7f);

            // Painted: yellow within an area in force, grey within one whose fire is out, clear round them.
            MethodInfo paint = typeof(CoverOverlay).GetMethod("PaintAll", BindingFlags.NonPublic | BindingFlags.Static);
            var shapes = new List<CoverShape> { new CoverShape { X = 0f, Z = 0f, R = 8f, On = true }, new CoverShape { X = 60f, Z = 0f, R = 5f } };
            // PaintAll is private and static. It is given the two shapes and an empty cache, and
            // it returns the patches it painted.
            var patches = (List<CoverOverlay.Patch>)paint.Invoke(null, new object[] { shapes, new Dictionary<ulong, CoverOverlay.Patch>() });
            Color32 Pixel(float x, float z)
            {
                // Picks the one patch whose x span covers the point. Single fails the test if
                // patches overlap or none covers the point.
                CoverOverlay.Patch p = patches.Single(a => x >= a.X0 && x < a.X0 + a.W * a.Texel);
                return p.Pixels[Mathf.FloorToInt((z - p.Z0) / p.Texel) * p.W + Mathf.FloorToInt((x - p.X0) / p.Texel)];
            }
            Assert.Equal(CoverOverlay.Fill, Pixel(0f, 0f));
            Assert.Equal(CoverOverlay.OutFill, Pixel(60f, 0f));
            // The point (-11, -11) lies outside both circles, so it is clear.
            Assert.Equal(0, Pixel(-11f, -11f).a);
        }
    }
}
