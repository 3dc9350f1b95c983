/*
 * Tests the Cartographer's mark store in two ways. The first tests start separate host processes
 * with command-line flags, send them console lines and wait for text in their output. The later
 * tests run the plug-in inside the test process through InProcess and StandIn and call Server
 * directly. Those in-process tests share one loaded world, so each begins with Loaded, which
 * starts the harness, adds the plug-in once and steps frames until Server.Relinked is true. Reload
 * and Text let a test put chosen marks into the world record before it loads again.
 */
using System.IO;
using System.Linq;
using BrasaVo.Cartographer;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BrasaVo.Tests
{
    /// <summary>The Cartographer's server: its jobs run from the host, then the rules of its store of marks.</summary>
    public class CartographerServerTests
    {
        // The server looks the world over 20 s after it loads: then it marks what it marks on its own.
        private const string Relinked = "marks matched again";

        /// <summary>
        /// Follows one mark through a save: it appears in the per-world marks file under config,
        /// saving leaves a .bak copy beside that file, and a fresh directory that receives only the
        /// world's .db still lists the mark.
        /// </summary>
        [Fact]
        public void MarksAreKeptInTheFileAndInTheWorld()
        {
            string dir = HostProcess.NewDir();
            string file;
            using (var host = new HostProcess(dir, "--world Keep"))
            {
                host.Send("portal 10 10 gate");
                host.WaitFor(Relinked);
                // Waiting 32 more seconds lets the printout come after the server has marked the
                // portal on its own.
                host.Send("wait 32", "marks");
                host.WaitFor("mark 1 portal portal_wood at (10, 10) 'gate'", 60);
                // Single also asserts that exactly one marks file matches this world's name
                // followed by a dash.
                file = Directory.GetFiles(Path.Combine(dir, "config", "BrasaVo.Cartographer"), "Keep-*.txt").Single();
                Assert.Contains("portal_wood", File.ReadAllText(file));
                host.Finish("save");
            }
            // This runs after the using block has disposed the host, so it sees the file as it was
            // left on exit.
            Assert.True(File.Exists(file + ".bak"));
            string other = HostProcess.NewDir();
            Directory.CreateDirectory(Path.Combine(other, "worlds"));
            // Only the world database is copied and no config folder, so the mark in the second
            // run can only come from the world itself.
            File.Copy(Path.Combine(dir, "worlds", "Keep.db"), Path.Combine(other, "worlds", "Keep.db"));
            using var again = new HostProcess(other, "--world Keep");
            Assert.Contains("mark 1 portal portal_wood at (10, 10) 'gate'", again.Finish("wait 1", "marks"));
        }

        /// <summary>
        /// A dedicated server and a connected player talk over loopback on a free port; the
        /// player's changes must reach the server's copy and the server's marks must reach the
        /// player.
        /// </summary>
        [Fact]
        public void AJoiningPlayerGetsTheMarksAndWhatPlayersDoReachesEveryone()
        {
            int port = HostProcess.FreePort();
            using var server = new HostProcess(HostProcess.NewDir(), $"--server --port {port}");
            server.Send("portal 10 10 gate");
            server.WaitFor(Relinked);
            using var player = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Joe");
            // The player crosses off, hides and renames the server's portal mark and finds a
            // raspberry patch, which becomes mark 2. Both lists still read 'gate' after "rename 1
            // mine".
            player.Send("wait 3", "marks player", "find raspberry RaspberryBush 40 -40 5", "explore 0 0 200", "crossoff 1", "hidemark 1", "rename 1 mine", "wait 4");
            player.WaitFor("mark 1 portal portal_wood at (10, 10) 'gate'");
            string seen = player.Finish("marks player");
            Assert.Contains("mark 1 portal portal_wood at (10, 10) 'gate' crossed hidden", seen);
            Assert.Contains("mark 2 raspberry RaspberryBush at (40, -40) count 5", seen);
            string kept = server.Finish("marks");
            Assert.Contains("mark 1 portal portal_wood at (10, 10) 'gate' crossed hidden", kept);
            // Two marks come from the server's portal and the player's patch; the pixel count
            // comes from the player's "explore 0 0 200".
            Assert.Contains("the server keeps 2 marks, 901 pixels explored", kept);
        }

        /// <summary>
        /// Five things are placed but the server keeps only four marks; the hearth at (60, 60) is
        /// never among them. After the changes, retagging the portal yields a new mark 4, the
        /// sailed karve's mark 1 follows it to (60, 0), and the emptied grave and the destroyed
        /// fire pit lose their marks, which leaves 2.
        /// </summary>
        [Fact]
        public void TheServerMarksPortalsBoatsGravesAndHomesUntilTheyAreGone()
        {
            using var host = new HostProcess(HostProcess.NewDir(), "--world Own");
            host.Send("portal 10 10 gate", "spawn Karve 30 0", "grave Ann 5 5 Wood 5", "hearth -20 -20 12", "hearth 60 60 4");
            host.WaitFor(Relinked);
            host.Send("wait 3", "marks");
            Assert.Contains("the server keeps 4 marks", host.WaitFor("the server keeps"));
            host.Send("portal 10 10 north", "sail Karve 60 0", "emptygrave 5 5", "destroy fire_pit -20 -20", "wait 12");
            string output = host.Finish("marks");
            Assert.Contains("mark 4 portal portal_wood at (10, 10) 'north'", output);
            Assert.Contains("mark 1 karve Karve at (60, 0)", output);
            Assert.Contains("the server keeps 2 marks", output);
        }

        [Fact]
        public void RedWispsGatherByLoreRunestonesAndComeBack()
        {
            using var host = new HostProcess(HostProcess.NewDir(), "--world Wisps");
            host.Send("location Runestone_Meadows 40 40", "location Runestone_Swamps 900 900", "brasavo set Cartographer.RedWisps 3");
            host.WaitFor(Relinked);
            // The stone at (40, 40) gets three wisps. One is destroyed and counted, and after 11 s
            // they are counted again. Then AlwaysOn is switched on and the player moves to (890,
            // 890), next to the second stone.
            host.Send("wait 12", "destroy BrasaVo_RedWisp 40 40", "wisps", "wait 11", "wisps", "brasavo set Cartographer.AlwaysOn true", "goto 890 890", "wait 11");
            // The same text is awaited twice, so the second wait has to find the later printout,
            // when the wisp count is back at 3.
            Assert.Contains("2 by the stone at (40, 40)", host.WaitFor("by the stone", 40));
            Assert.Contains("3 by the stone at (40, 40)", host.WaitFor("by the stone", 40));
            string output = host.Finish("wisps");
            // Only the last "wisps" printout, taken after the move, is checked.
            Assert.Contains("3 red wisps", output.Substring(output.LastIndexOf("> wisps")));
        }

        [Fact]
        public void PatchesKeepTheirCountAndMinedOutOreStaysCrossedOff()
        {
            string dir = HostProcess.NewDir();
            using (var host = new HostProcess(dir, "--world Ore"))
            {
                // The second find, 4 units from the first, folds into the same patch. Its count
                // becomes 9 because a patch keeps the larger count, not the sum.
                host.Send("spawn rock4_copper 50 0", "find raspberry RaspberryBush 100 100 5", "wait 4", "find raspberry RaspberryBush 104 100 9");
                host.WaitFor(Relinked);
                // The ore is destroyed first and then its _frac piece; only after both is the vein
                // expected to be crossed off as mined-out.
                host.Send("find copper rock4_copper 50 0", "wait 2", "destroy rock4_copper 50 0", "wait 5", "destroy rock4_copper_frac 50 0", "wait 3");
                host.Finish("save");
            }
            using var again = new HostProcess(dir, "--world Ore");
            string output = again.Finish("marks");
            Assert.Contains("raspberry RaspberryBush at (100, 100) count 9", output);
            Assert.Contains("copper rock4_copper at (50, 0) crossed mined-out", output);
        }

        [Fact]
        public void SightSettingsAtAnOlderDefaultMoveOnOncePerWorld()
        {
            string dir = HostProcess.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            // The settings file starts with PlaceRange at 20, which the plug-in treats as an
            // earlier default.
            File.WriteAllText(Path.Combine(dir, "config", "com.brasavo.cartographer.cfg"), "[Sight]\nPlaceRange = 20\n");
            using (var host = new HostProcess(dir, "--world Sight"))
            {
                // On first load the value is moved to 35 and a notice is given. Setting 20 again
                // afterwards is the user's own choice and must outlast the restart.
                string output = host.Finish("brasavo get Cartographer.PlaceRange", "brasavo set Cartographer.PlaceRange 20", "save");
                Assert.Contains("Sight.PlaceRange was 20, an earlier default; this world now has the new default, 35", output);
                Assert.Contains("Cartographer.PlaceRange = 35  [", output);
            }
            using var again = new HostProcess(dir, "--world Sight");
            string back = again.Finish("brasavo get Cartographer.PlaceRange");
            Assert.Contains("Cartographer.PlaceRange = 20  [", back);
            // The second load keeps 20 with no notice, so the move happens only once for this
            // world.
            Assert.DoesNotContain("an earlier default", back);
        }

        // The plug-in in the test's process beside Core, its world loaded and looked over.
        private static void Loaded()
        {
            InProcess.Start();
            // The plug-in is added only while Plugin.PatchSize is null, so repeated calls in one
            // test process do not create a second one.
            if (Plugin.PatchSize == null) new GameObject(Plugin.PluginGuid).AddComponent<Plugin>();
            // Up to 12 frames of 3 s each, 36 s in all, which passes the 20 s look-over.
            for (int i = 0; i < 12 && !Server.Relinked; i++) StandIn.Frame(3f);
            Assert.True(Server.Relinked);
        }

        /// <summary>
        /// Builds a layout-5 marks file whose next id is 1, with one tab-separated pin line per
        /// argument. For example, Text("a") gives "BrasaVo.Cartographer 5\nnext\t1\npin\ta\n".
        /// </summary>
        private static string Text(params string[] pins) => "BrasaVo.Cartographer 5\nnext\t1\n" + string.Concat(pins.Select(p => "pin\t" + p + "\n"));

        // The world's record holds these marks when the world loads again.
        private static void Reload(string marks)
        {
            Server.Unload();
            // The record is written while the server is unloaded, so the next load reads it.
            WorldRecord.Write(marks);
            Loaded();
        }

        private static string MarksFile => PinFile.PathFor(ZNet.GetWorldIfIsHost());

        /// <summary>
        /// The lock guards reads of the log list that the harness shares.
        /// </summary>
        private static bool Logged(string text) { lock (InProcess.Log) return InProcess.Log.Any(l => l.Contains(text)); }

        [Fact]
        public void OfferingFoldsTheSameKindAndTakesGravesAndBuriedThingsFromTheWorld()
        {
            Loaded();
            // Folding with the patch at 3000: the point at 3015 joins and the count goes from 5 to
            // 8; the point at 3010 joins and the count stays 8. The point at 3030 does not fold,
            // nor does a different kind at 3005, and the kind "nothing" gives no mark.
            Pin patch = Server.Offer("raspberry", "RaspberryBush", new Vector3(3000f, 0f, 0f), ZDOID.None, "", 5);
            Assert.Same(patch, Server.Offer("raspberry", "RaspberryBush", new Vector3(3015f, 0f, 0f), ZDOID.None, "", 8));
            Assert.Same(patch, Server.Offer("raspberry", "RaspberryBush", new Vector3(3010f, 0f, 0f), ZDOID.None, "", 3));
            Assert.Equal(8, patch.Count);
            Assert.NotSame(patch, Server.Offer("raspberry", "RaspberryBush", new Vector3(3030f, 0f, 0f), ZDOID.None));
            Assert.NotSame(patch, Server.Offer("mushroom", "Pickable_Mushroom", new Vector3(3005f, 0f, 0f), ZDOID.None));
            Assert.Null(Server.Offer("nothing", "RaspberryBush", new Vector3(3000f, 0f, 0f), ZDOID.None));

            if (ZNetScene.instance.m_prefabs.All(p => p.name != "Player_tombstone"))
                ZNetScene.instance.m_prefabs.Add(ZNetScene.NewPrefab("Player_tombstone", typeof(TombStone)));
            // Clears the cached grave set through reflection so that the tombstone prefab added
            // just above is counted.
            AccessTools.Field(typeof(Kinds), "_graves").SetValue(null, null);
            ZDO grave = ZDOMan.instance.CreateNewZDO(new Vector3(3100f, 0f, 0f), "Player_tombstone".GetStableHashCode());
            grave.Set(ZDOVars.s_ownerName, "Ann");
            grave.Set(ZDOVars.s_spawnPoint, new Vector3(3102f, 0f, 0f));
            // A grave offered without an object id is refused.
            Assert.Null(Server.Offer("grave", "Player_tombstone", new Vector3(3100f, 0f, 0f), ZDOID.None, "Bob"));
            Pin marked = Server.Offer("grave", "Player_tombstone", Vector3.zero, grave.m_uid, "Bob");
            // With the object id, the mark takes the grave's stored owner name instead of the
            // offered label, and takes the stored spawn point (x 3102) instead of the offered
            // position.
            Assert.Equal(("Ann", 3102f), (marked.Label, marked.Pos.x));

            int chest = "BuriedChest".GetStableHashCode();
            Kinds.Buried.Add(chest);
            ZDOMan.instance.CreateNewZDO(new Vector3(3200f, -5f, 0f), chest);
            // The buried chest object lies 5 units below the offered point, and the offer is
            // refused.
            Assert.Null(Server.Offer("treasure", "BuriedChest", new Vector3(3200f, 0f, 0f), ZDOID.None));
        }

        [Fact]
        public void RelinkingTiesMarksToTheirThingsAndTakesOffTheRestKeepingACopy()
        {
            Loaded();
            ZDO portal = ZDOMan.instance.CreateNewZDO(new Vector3(5001f, 0f, 5000f), "portal_wood".GetStableHashCode());
            // The portal object sits 1 unit from its mark at (5000, 5000) and is linked; no karve
            // is near (5100, 5000), so that mark is dropped and logged, and the file before
            // tidying is kept as .before-tidy.bak.
            Reload(Text("1\tportal\tportal_wood\t5000\t0\t5000\t7\t7\tgate", "2\tkarve\tKarve\t5100\t0\t5000\t7\t8"));
            Assert.Equal(portal.m_uid, Server.All.Single(p => p.Id == 1).Link);
            Assert.DoesNotContain(Server.All, p => p.Id == 2);
            Assert.True(Logged("karve (Karve) at (5100, 5000): its thing is not where it was"));
            Assert.Contains("pin\t2\tkarve", File.ReadAllText(MarksFile + ".before-tidy.bak"));

            ZDOMan.instance.DestroyZDO(portal);
            // Two frames of 1.1 s each give the server time to notice the destroyed portal and
            // take off its mark.
            StandIn.Frame(1.1f);
            StandIn.Frame(1.1f);
            Assert.DoesNotContain(Server.All, p => p.Id == 1);
        }

        [Fact]
        public void MinedOutOreIsCrossedOffAndComesBackFromTheCopiesOncePerWorld()
        {
            Loaded();
            int copper = "rock4_copper".GetStableHashCode();
            // Registering copper as both OneOff and Mined makes its destruction count as mined out
            // rather than as a plain removal.
            Kinds.OneOff.Add(copper);
            Kinds.Mined.Add(copper);
            ZDO ore = ZDOMan.instance.CreateNewZDO(new Vector3(6100f, 0f, 6000f), copper);
            Pin vein = Server.Offer("copper", "rock4_copper", ore.GetPosition(), ore.m_uid);
            ZDOMan.instance.DestroyZDO(ore);
            StandIn.Frame(1.1f);
            StandIn.Frame(1.1f);
            Assert.Equal((true, true, true), (vein.MinedOut, vein.Crossed, vein.Link.IsNone()));

            // Resets the once-per-world flag so that the copies are read again on the next load.
            WorldRecord.ForgetMinedOutCopiesRead();
            Directory.CreateDirectory(Path.GetDirectoryName(MarksFile));
            File.WriteAllText(MarksFile + ".before-tidy.bak", Text("900\tcopper\trock4_copper\t6000\t0\t6000\t0\t0\told vein"));
            // The world record is empty, yet the old vein returns from the .before-tidy.bak copy,
            // still crossed and mined-out.
            Reload(Text());
            Pin back = Server.All.Single(p => p.Label == "old vein");
            Assert.Equal((true, true), (back.MinedOut, back.Crossed));
            Server.Remove(back.Id);
            // After the vein is removed, reloading does not bring it back, because the copies have
            // already been read for this world.
            Reload(Text());
            Assert.DoesNotContain(Server.All, p => p.Label == "old vein");
        }

        [Fact]
        public void AllTheMarksGoOutInPackagesOfAtMost250()
        {
            Loaded();
            // Fills up to 520 marks on a grid 100 wide with points 30 apart; i = 150 lands at
            // (-6500, -7970). Points 30 apart do not fold into one patch.
            for (int i = Server.Count; i < 520; i++)
                Server.Offer("raspberry", "RaspberryBush", new Vector3(-8000f + 30f * (i % 100), 0f, -8000f + 30f * (i / 100)), ZDOID.None);
            // Each package is rewound and starts with the protocol number, followed by its count
            // of marks.
            var counts = Server.WriteAll().Select(pkg => { pkg.SetPos(0); Assert.Equal(Net.Protocol, pkg.ReadInt()); return pkg.ReadInt(); }).ToList();
            Assert.Equal(new[] { 250, 250, Server.Count - 500 }, counts.Take(3));
            Assert.Equal(Server.Count, counts.Sum());
        }

        [Fact]
        public void MarksOfANewerLayoutAreLeftAloneAndSaidSo()
        {
            Loaded();
            Server.Unload();
            // Destroying the world record's holder leaves only the marks file for the load to
            // read.
            ZDOMan.instance.DestroyZDO(WorldRecord.Holder);
            const string newer = "BrasaVo.Cartographer 9\nnext\t4\n";
            Directory.CreateDirectory(Path.GetDirectoryName(MarksFile));
            File.WriteAllText(MarksFile, newer);
            // A single frame is enough to load; the server counts as loaded even though it reads
            // none of the marks.
            StandIn.Frame(0.1f);
            Assert.True(Server.Loaded);
            Assert.True(Logged("it was written by a newer Cartographer (layout 9; this one reads up to 5)"));
            Server.SaveIntoWorld();
            Server.Unload();
            // Saving and unloading leave the newer file exactly as it was written.
            Assert.Equal(newer, File.ReadAllText(MarksFile));
            File.Delete(MarksFile);
            // Deleting the file and loading again gives the following tests an ordinary world.
            Loaded();
        }
    }
}
