/*
 * Exercises the Cartographer plug-in at two levels. Some tests start real game processes through
 * HostProcess: a hosted world, a dedicated server and joining players. They drive these with
 * console lines and check the printed output and the marks file the server saves. Other tests load
 * the plug-in inside the test process and call its sight, thinning, patch-size, pin-file and PNG
 * code directly. Tests that change a plug-in setting restore it in a finally block, because the
 * settings are static and shared by every test in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrasaVo.Cartographer;
using UnityEngine;
using Xunit;

namespace BrasaVo.Tests
{
    /// <summary>The Cartographer in the running game (its start and its settings), and the rules its later jobs rest on.</summary>
    public class CartographerBasics
    {
        // The pixels of the map the server keeps as explored, read from its marks file.
        private static int Explored(string dir)
        {
            // The marks file is expected to be the only .txt file in the world's
            // BrasaVo.Cartographer config folder; Single throws if there are none or several.
            string file = Directory.GetFiles(Path.Combine(dir, "config", "BrasaVo.Cartographer"), "*.txt").Single();
            // A marks line is tab-separated. The third field of the one line starting with
            // "explored" holds the explored bitmap in Base64.
            string[] line = File.ReadAllLines(file).Single(l => l.StartsWith("explored\t")).Split('\t');
            // Counts the set bits of every decoded byte, so each explored pixel counts once. For
            // example, the bytes 0x05 and 0x80 give 2 + 1 = 3.
            return Convert.FromBase64String(line[2]).Sum(b => Convert.ToString(b, 2).Count(c => c == '1'));
        }

        /// <summary>
        /// The first half uses a hosted world, where host and player are one process. The second
        /// half uses a dedicated server and a joining player. Both halves require that the server
        /// saves a non-empty explored map.
        /// </summary>
        [Fact]
        public void LoadsAndRunsInAHostedWorldOnAServerAndOnAJoiningPlayer()
        {
            // The directory is kept after the host finishes so that Explored can read the saved
            // marks file.
            string hostDir = HostProcess.NewDir();
            using (var host = new HostProcess(hostDir, "--world Mapped"))
                Assert.DoesNotContain("[Error", host.Finish("brasavo set Cartographer.AlwaysOn true", "wait 1", "save"));
            Assert.True(Explored(hostDir) > 0);

            int port = HostProcess.FreePort();
            string serverDir = HostProcess.NewDir();
            using var server = new HostProcess(serverDir, $"--server --port {port}");
            // Waits for the plug-in's load line, then for the server to report an empty mark set
            // for the new world, before any command is sent.
            server.WaitFor("BrasaVo Cartographer 0.10.9 loaded");
            server.WaitFor("Cartographer: 0 marks for world");
            server.Send("brasavo set Cartographer.AlwaysOn true");
            using var player = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Ann");
            // The player is ready once it has received the server's settings, so AlwaysOn already
            // applies to it.
            player.WaitFor("server setting(s)");
            Assert.DoesNotContain("[Error", player.Finish("wait 1"));
            // Only the server's save is checked on disk, because the explored map is kept by the
            // server and not by the player.
            Assert.DoesNotContain("[Error", server.Finish("save"));
            Assert.True(Explored(serverDir) > 0);
        }

        /// <summary>
        /// Some settings belong to the server and others to each player. The server's PlaceRange
        /// reaches the player marked as coming from the server, and the player's own changes are
        /// checked against each setting's range and choices.
        /// </summary>
        [Fact]
        public void SettingsAreCoreSettingsServerWideOrEachPlayersOwn()
        {
            int port = HostProcess.FreePort();
            using var server = new HostProcess(HostProcess.NewDir(), $"--server --port {port}");
            server.WaitFor("Server listening");
            server.Send("brasavo set Cartographer.PlaceRange 500");
            // The server is asked for 500, and the test expects the stored value to be capped at
            // 100.
            server.WaitFor("Cartographer.PlaceRange = 100");
            using (var ann = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Ann"))
            {
                ann.WaitFor("server setting(s)");
                string output = ann.Finish("brasavo list", "brasavo set Cartographer.PatchSize Small", "brasavo set Cartographer.ShowNames true",
                    "brasavo set Cartographer.PatchSize Huge", "brasavo set Cartographer.IconSize 500");
                Assert.Contains("  BrasaVo Cartographer", output);
                Assert.Contains("Cartographer.PlaceRange = 100  (from server)", output);
                // The newline makes sure the default Medium is matched exactly, with no suffix
                // such as "(from server)".
                Assert.Contains("Cartographer.PatchSize = Medium\n", output);
                Assert.Contains("BrasaVo Cartographer.PatchSize = Small", output);
                Assert.Contains("BrasaVo Cartographer.ShowNames = true", output);
                // "Huge" is refused with the list of valid choices, so PatchSize stays Small.
                Assert.Contains("invalid value for BrasaVo Cartographer.PatchSize: expected one of: Small, Medium, Large", output);
                // IconSize 500 is expected to be capped at 200 rather than refused.
                Assert.Contains("BrasaVo Cartographer.IconSize = 200", output);
            }
            // The same player on another computer gets their own settings back from the world.
            using var again = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Ann --device other");
            // The same name from a new device gets the settings that the world stored for Ann in
            // the earlier session.
            again.WaitFor("your own settings kept in this world are in use");
            string back = again.Finish("brasavo get Cartographer.PatchSize", "brasavo get Cartographer.ShowNames");
            Assert.Contains("Cartographer.PatchSize = Small  [", back);
            Assert.Contains("Cartographer.ShowNames = true  [", back);
        }

        // The plug-in loaded in the test's process beside Core, as the loader loads it.
        private static void Load()
        {
            // Adds the Plugin component only while Plugin.PatchSize is still null, so tests that
            // share the process do not add a second copy.
            InProcess.Start();
            if (Plugin.PatchSize == null) new GameObject(Plugin.PluginGuid).AddComponent<Plugin>();
        }

        /// <summary>
        /// Asserts that the text is accepted, so a refused value fails the test instead of quietly
        /// leaving the old setting in place.
        /// </summary>
        private static void Set(BrasaVo.Core.SettingBase setting, string value) => Assert.True(setting.TrySetFromText(value, out _));

        [Fact]
        public void SightRangesFollowTheKindsAndTheSettings()
        {
            Load();
            Find cave = Kinds.LocationFinds["TrollCave02"], tower = Kinds.LocationFinds["StoneTower1"];
            Find copper = Kinds.ObjectFinds["rock4_copper".GetStableHashCode()];
            // The same cave reaches 51 at a sight of 32 and 60 at a sight of 100. The tower
            // reaches 102 and 120. So a larger sight range lengthens each place's reach, and each
            // kind has its own reach.
            Assert.Equal(51f, Kinds.Reach(cave, 32f));
            Assert.Equal(60f, Kinds.Reach(cave, 100f));
            Assert.Equal(102f, Kinds.Reach(tower, 32f));
            Assert.Equal(120f, Kinds.Reach(tower, 100f));
            Assert.Equal(15f, Kinds.ThingReach(copper));
            Assert.Equal(0.75f, Kinds.Weather(0.035f), 3);
            Assert.Equal(0.75f, Kinds.Night(0.25f), 3);
            Assert.Equal(0.8f, Kinds.Night(0f, lit: true), 3);
            Assert.Equal(0.8f, Kinds.Woods(9), 3);
            Assert.Equal(1.4f, Kinds.Open(Heightmap.Biome.Plains, 0), 3);
            Assert.Equal(1f, Kinds.Open(Heightmap.Biome.Mountain, 0));
            // Combined keeps a factor below 1: 0.75 against 1.4 gives 0.75. When both factors are
            // above 1 it keeps the larger one: 1.2 against 1.4 gives 1.4.
            Assert.Equal(0.75f, Kinds.Combined(0.75f, 1.4f));
            Assert.Equal(1.4f, Kinds.Combined(1.2f, 1.4f));
            try
            {
                Set(Plugin.PlaceRange, "20");
                Set(Plugin.ThingRange, "100");
                // Lowering PlaceRange from 35 to 20 takes 15 off the cave's reach, from 51 to 36.
                // Lowering ThingRange from 150 to 100 scales the copper reach from 15 to 10.
                Assert.Equal(36f, Kinds.Reach(cave, 32f));
                Assert.Equal(10f, Kinds.ThingReach(copper));
            }
            finally { Set(Plugin.PlaceRange, "35"); Set(Plugin.ThingRange, "150"); }
        }

        [Fact]
        public void MarksThinOutAsTheMapZoomsOut()
        {
            Load();
            // Copper marks survive at a zoom of 0.03 and thin out at 0.04. Boss marks never thin,
            // even at 100.
            Assert.False(Kinds.Thinned("copper", 0.03f));
            Assert.True(Kinds.Thinned("copper", 0.04f));
            Assert.False(Kinds.Thinned("boss", 100f));
            // The same zoom of 0.15 thins one tower location but keeps the lighthouse, so thinning
            // can depend on the location name as well as the kind.
            Assert.True(Kinds.Thinned("tower", "StoneTower1", 0.15f));
            Assert.False(Kinds.Thinned("tower", "Mistlands_Lighthouse1_new", 0.15f));
            Assert.Equal(3, Kinds.TiersPast(0.15f));
            try
            {
                Set(Plugin.FadeDistance, "200");
                // A FadeDistance of 200 keeps copper at 0.04. A FadeDistance of 50 thins dungeons
                // at 0.15, which the default of 100 does not.
                Assert.False(Kinds.Thinned("copper", 0.04f));
                Set(Plugin.FadeDistance, "50");
                Assert.True(Kinds.Thinned("dungeon", 0.15f));
            }
            finally { Set(Plugin.FadeDistance, "100"); }
        }

        [Fact]
        public void PatchSizeChoosesWhichPatchesShow()
        {
            Load();
            // Raspberry patches need 1, 4 and 8 bushes for Small, Medium and Large. Copper needs
            // only 1 even at Large.
            Assert.Equal(new[] { 1, 4, 8 }, new[] { Plugin.PatchSizes.Small, Plugin.PatchSizes.Medium, Plugin.PatchSizes.Large }.Select(s => Kinds.Need("raspberry", s)));
            Assert.Equal(1, Kinds.Need("copper", Plugin.PatchSizes.Large));
            var three = new Pin { Kind = "raspberry", Count = 3 };
            var uncounted = new Pin { Kind = "raspberry" };
            var minedOut = new Pin { Kind = "copper", MinedOut = true };
            // At the default Medium a count of 3 is under the 4 needed. A pin with no count passes
            // at Medium, and a mined-out pin passes as well.
            Assert.False(Kinds.BigEnough(three));
            Assert.True(Kinds.BigEnough(uncounted));
            Assert.True(Kinds.BigEnough(minedOut));
            try
            {
                Set(Plugin.PatchSize, "Small");
                Assert.True(Kinds.BigEnough(three));
                Set(Plugin.PatchSize, "Large");
                // At Large the uncounted pin no longer passes. With CrossOffMinedOut turned off,
                // the mined-out pin stops passing too.
                Assert.False(Kinds.BigEnough(uncounted));
                Set(Plugin.CrossOffMinedOut, "false");
                Assert.False(Kinds.BigEnough(minedOut));
            }
            finally { Set(Plugin.PatchSize, "Medium"); Set(Plugin.CrossOffMinedOut, "true"); }
        }

        /// <summary>
        /// Round-trips a full pin set through PinFile, then loads an older layout and a layout that
        /// is too new.
        /// </summary>
        [Fact]
        public void PinFileIsWrittenAndReadBackAndOlderLayoutsAreBroughtUpToDate()
        {
            Load();
            var pins = new PinSet();
            // The label holds a tab, the same character that separates fields in the file. It is
            // expected to come back with a space in its place.
            pins.Add(new Pin { Id = 7, Kind = "portal", Source = "portal_wood", Pos = new Vector3(1.5f, 2f, -3.25f), Link = new ZDOID(5L, 9u), Label = "home\tgate", Crossed = true });
            pins.Add(new Pin { Id = 2, Kind = "raspberry", Source = "RaspberryBush", Pos = new Vector3(10f, 0f, 20f), Hidden = true, Count = 6, MinedOut = true });
            var explored = new Explored();
            explored.Reset(16);
            explored.Set(37);
            string path = Path.Combine(HostProcess.NewDir(), "World-1.txt");
            PinFile.Save(path, pins, 3, explored, new[] { new ZDOID(4L, 8u) }, 99L);

            var read = new PinSet();
            var back = new Explored();
            var wisps = new List<ZDOID>();
            Assert.True(PinFile.Load(path, read, out int next, back, wisps));
            // The file was saved with 3 as the next id, yet it loads as 8, one past the highest
            // saved id of 7.
            Assert.Equal(8, next);
            Assert.Equal(new[] { new ZDOID(4L, 8u) }, wisps);
            Assert.True(back.Has(37) && !back.Has(36) && back.Size == 16);
            Pin portal = read.ById[7], patch = read.ById[2];
            Assert.Equal(("portal", "portal_wood", new Vector3(1.5f, 2f, -3.25f), new ZDOID(5L, 9u), "home gate", true), (portal.Kind, portal.Source, portal.Pos, portal.Link, portal.Label, portal.Crossed));
            Assert.Equal((true, 6, true), (patch.Hidden, patch.Count, patch.MinedOut));

            // A hand-written layout-2 file with one copper pin. It has no explored line and no
            // mined-out field.
            File.WriteAllLines(path, new[] { "BrasaVo.Cartographer 2", "next\t3", "pin\t1\tcopper\trock4_copper\t4\t5\t6\t0\t0\tvein\t1\t0\t5" });
            PinFile.Load(path, read, out next, back, wisps);
            // Loading the old layout keeps a copy of the file with a ".v2.bak" suffix.
            Assert.True(File.Exists(path + ".v2.bak"));
            Assert.Equal(0, back.Size);
            // The layout-2 fields are read as label "vein", crossed, and count 5, with MinedOut
            // left false.
            Assert.Equal(("vein", true, 5, false), (read.ById[1].Label, read.ById[1].Crossed, read.ById[1].Count, read.ById[1].MinedOut));

            File.WriteAllLines(path, new[] { "BrasaVo.Cartographer 6", "next\t3" });
            // A layout newer than the code understands throws instead of being read or rewritten.
            Assert.Throws<PinFile.TooNewException>(() => PinFile.Load(path, read, out next, back, wisps));
        }

        [Fact]
        public void PngDecodesToTheSamePixels()
        {
            var pixels = new Color32[5 * 3];
            // Each of the 15 pixels differs in every channel, and odd pixels have alpha 128. This
            // means both colour and transparency must survive the round trip.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32((byte)(i * 17), (byte)(255 - i), (byte)(i * i), (byte)(i % 2 == 0 ? 255 : 128));
            var texture = new Texture2D(1, 1);
            // Unity's own PNG loader decodes the encoder's output, so the bytes must be a valid
            // PNG at 5 by 3.
            Assert.True(ImageConversion.LoadImage(texture, Png.Encode(pixels, 5, 3)));
            Assert.Equal((5, 3), (texture.width, texture.height));
            Assert.Equal(pixels, texture.GetPixels32());
        }
    }
}
