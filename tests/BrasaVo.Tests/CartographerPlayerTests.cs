/*
 * Tests the player's side of the Cartographer by driving hosted games with console lines as a
 * player would. These include crafting and releasing it, marking what is seen, the map tab's
 * marks, legend, options and caption, and editing marks by mouse and by gamepad. Screen captures
 * everything printed between a "screen" command and an end marker, and most assertions search that
 * text. One test instead runs in the test process, moving the time of day, fog, weather and
 * position to check which sight factor rules.
 */
using System.Linq;
using BrasaVo.Cartographer;
using UnityEngine;
using Xunit;

namespace BrasaVo.Tests
{
    /// <summary>The player's Cartographer and its map tab (issue 8), run from the host as players run them, and its rules.</summary>
    public class CartographerPlayerTests
    {
        private static HostProcess Host(int port, params string[] lines)
        {
            // A hosted world, so the host is also the local player.
            var host = new HostProcess(HostProcess.NewDir(), $"--port {port}");
            // Commands are only sent once the local player has spawned.
            host.WaitFor("Spawned");
            return host.Send(lines);
        }

        private static HostProcess Join(int port, string name)
        {
            var player = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name {name}");
            // A joining player is ready once it has received the server's settings.
            player.WaitFor("server setting(s)");
            return player;
        }

        // The large map open on the Cartographer tab.
        private static readonly string[] OnTab = { "key M", "wait 0.2", "press BrasaVo_Cartographer_TabAuto", "wait 1.2" };

        private static string Screen(HostProcess host, params string[] lines)
        {
            // The "wait 0.001" after "screen" acts as an end marker for the dump.
            host.Send(lines).Send("screen", "wait 0.001");
            string shown = host.WaitFor("> screen");
            // Every line contains the empty string, so WaitFor("") takes the next printed line.
            // Lines are collected until the marker's echo appears.
            for (string line = ""; !line.Contains("> wait 0.001"); line = host.WaitFor("")) shown += line + "\n";
            return shown;
        }

        [Fact]
        public void ACaughtRedWispIsCraftedIntoACartographerThatCirclesItsPlayer()
        {
            int port = HostProcess.FreePort();
            // A lore runestone near the players is where the red wisps are set.
            using var host = Host(port, "location Runestone_Meadows 20 0");
            using var ann = Join(port, "Ann");
            host.WaitFor("red wisp(s) set by lore runestones near players", 60);
            // The first pick finds nothing. The second pick, made after the time is moved to 0.9,
            // catches the wisp. Raspberries and wood at a workbench then craft the Cartographer,
            // and using the item lets it out.
            ann.Send("wait 1", "pick BrasaVo_RedWisp", "time 0.9", "wait 1", "pick BrasaVo_RedWisp", "give Raspberry 5", "give Wood 2", "place piece_workbench 5 5",
                "use piece_workbench", "craft BrasaVo_Cartographer", "close", "useitem BrasaVo_Cartographer", "wait 1", "around 10");
            ann.WaitFor("nothing to pick here");
            ann.WaitFor("picked BrasaVo_RedWisp");
            ann.WaitFor("inventory: BrasaVo_Cartographer x1");
            ann.WaitFor("[screen] Your Cartographer is out");
            Assert.Contains("BrasaVo_CartographerBall", ann.WaitFor("thing(s) within 10 m"));
            host.Send("around 10");
            // The ball circling Ann is also seen by the host.
            Assert.Contains("BrasaVo_CartographerBall", host.WaitFor("thing(s) within 10 m"));

            ann.Send("brasavo set Cartographer.HideMyCartographer true").WaitFor("HideMyCartographer = true");
            host.Send("wait 0.5", "around 10");
            // With HideMyCartographer on, the ball no longer shows to the other player.
            Assert.DoesNotContain("BrasaVo_CartographerBall", host.WaitFor("thing(s) within 10 m"));
            ann.Send("useitem BrasaVo_Cartographer").WaitFor("[screen] Your Cartographer is put away");
            host.Send("brasavo set Cartographer.AlwaysOn true");
            ann.WaitFor("server setting(s)");
            // Once the server sets AlwaysOn, using the item only reports that everyone maps all
            // the time.
            ann.Send("useitem BrasaVo_Cartographer").WaitFor("[screen] On this world everyone maps all the time");
        }

        [Fact]
        public void WhatThePlayerComesNearIsMarkedAsFarAsTheyCanSeeAndADartFliesToIt()
        {
            using var host = Host(HostProcess.FreePort(), "give BrasaVo_Cartographer", "useitem BrasaVo_Cartographer", "time 0",
                "spawn RaspberryBush 12 0", "spawn RaspberryBush 13 1", "spawn RaspberryBush 12 2", "spawn RaspberryBush 14 -1",
                "location Runestone_Meadows 40 0", "wait 4", "marks player");
            // At time 0 nothing is marked within the sight left after the night cut.
            Assert.Contains("the player sees 0 marks", host.WaitFor("the player sees"));
            host.Send("time 0.5", "wait 4", "marks player", "around 60");
            host.WaitFor("the player sees 2 marks");
            host.WaitFor("runestone Runestone_Meadows at (40, 0)");
            // The four bushes make one patch at their mean position: x is (12 + 13 + 12 + 14) / 4
            // = 12.75 and z is (0 + 1 + 2 - 1) / 4 = 0.5.
            host.WaitFor("raspberry RaspberryBush at (12.75, 0.5) count 4");
            Assert.Contains("BrasaVo_CartographerDart", host.WaitFor("thing(s) within 60 m"));
        }

        [Fact]
        public void TheTabShowsTheMarksWithTheirNamesLegendOptionsAndCaption()
        {
            using var host = Host(HostProcess.FreePort(), "location Runestone_Meadows 20 0", "location TrollCave02 -45 0", "spawn RaspberryBush 10 10",
                "spawn RaspberryBush 11 10", "spawn RaspberryBush 10 11", "wait 0.1", "brasavo set Cartographer.AlwaysOn true", "wait 4");
            // Opens the tab, zooms in to 0.02, and points at the runestone so the hover caption
            // shows its name and biome.
            string tab = Screen(host, OnTab.Concat(new[] { "zoom 0.02", "wait 0.1", "point 20 0", "wait 0.5" }).ToArray());
            Assert.Contains("BrasaVo_Cartographer_TabAuto button chosen", tab);
            Assert.Contains("BrasaVo_Cartographer_Marks/mark [runestone 44]", tab);
            Assert.Contains("BrasaVo_Cartographer_Marks/mark [dungeon 54]", tab);
            // Three bushes are under the 4 needed at the default Medium, so no raspberry mark
            // shows and the legend row reads 0, faded.
            Assert.DoesNotContain("mark [raspberry", tab);
            Assert.Contains("text 'Raspberries  0' faded 0.6", tab);
            Assert.Contains("BrasaVo_Cartographer_Hover/PinName 'Lore runestone'", tab);
            Assert.Contains("BiomeName '$biome_meadows'", tab);
            Assert.Contains("BrasaVo_Cartographer_Options/shownames unticked", tab);

            // Sets PatchSize to its smallest, raises IconSize, and turns names and short place
            // names on. The icons double in size, 44 to 88 and 54 to 108, and the cave's name
            // becomes 'TC'.
            string set = Screen(host, "point -20 -40", "press patchsize 0", "press iconsize 10", "press shownames", "brasavo set Cartographer.ShortPlaceNames true", "wait 1.2");
            Assert.Contains("mark [raspberry 56]", set);
            Assert.Contains("mark [runestone 88]\n    PinNameRoot/PinName 'Lore runestone'", set);
            Assert.Contains("mark [dungeon 108]\n    PinNameRoot/PinName 'TC'", set);
            Assert.Contains("Options/shownames ticked", set);
            // The first capture, with colour off, must show the grey runestone icon. The second,
            // with colour back on, must show the coloured one.
            Assert.Matches(@"mark \[runestone_grey 88\][\s\S]*mark \[runestone 88\]", Screen(host, "brasavo set Cartographer.IconsInColour false", "wait 1.2")
                + Screen(host, "brasavo set Cartographer.IconsInColour true", "wait 1.2"));

            string far = Screen(host, "zoom 0.2", "wait 1.2");
            Assert.DoesNotContain("mark [runestone", far);
            Assert.Contains("rows/runestone button\n    icon [runestone 26] faded 0.6\n    text 'Runestones  1' faded 0.6\n    lens", far);
            // At zoom 0.2 the runestone marks are thinned away. A lower fade distance brings them
            // back.
            Assert.Contains("mark [runestone", Screen(host, "press fadedistance 10", "wait 1.2"));

            // Closing the large map from each tab leaves the minimap at the zoom it checks.
            Assert.Contains("minimap, zoom 0.005", Screen(host, "key M", "wait 0.2"));
            Assert.Contains("minimap, zoom 0.01", Screen(host, "zoom 0.004", "wait 0.1", "key M", "wait 0.2", "press BrasaVo_Cartographer_TabMap", "key M", "wait 0.2"));
            Assert.Contains("minimap, zoom 0.004", Screen(host, "key M", "wait 0.2", "press BrasaVo_Cartographer_TabAuto", "key M", "wait 0.2"));
        }

        [Fact]
        public void OnTheTabAClickCrossesOffAltNamesAndRemoveHidesForEveryoneAndSoDoesThePad()
        {
            int port = HostProcess.FreePort();
            using var host = Host(port, "brasavo set Cartographer.AlwaysOn true");
            using var ann = Join(port, "Ann");
            ann.Send(new[] { "location Runestone_Meadows 20 0", "wait 4" }.Concat(OnTab).ToArray());
            // A click crosses the mark off, an alt-click opens the name box for the typed name,
            // and a right-click hides the mark.
            ann.Send("click 20 0", "click 20 0 alt", "type Old stone", "click 20 0 right", "wait 1");
            ann.WaitFor("text box open: $brasavo_cartographer_name_mark");
            host.Send("wait 1", "marks player");
            host.WaitFor("mark 1 runestone Runestone_Meadows at (20, 0) 'Old stone' crossed hidden");
            ann.Send("press hidden", "pad on", "key JoystickButton4", "wait 0.1", "key JoystickButton5", "wait 0.1", "key JoystickButton0", "wait 0.1", "type New name",
                "key DownArrow", "wait 0.1", "key RightArrow", "wait 0.1");
            Assert.Contains("Options/shownames ticked", Screen(ann, "wait 1"));
            host.Send("marks player");
            // After the gamepad steps the mark is renamed. Its line ends at the name, so it is no
            // longer reported as crossed or hidden.
            Assert.EndsWith("(20, 0) 'New name'", host.WaitFor("mark 1 runestone"));
        }

        [Fact]
        public void TheSightFactorThatRulesShowsBesideTheGamesOwnStatusIcons()
        {
            using var host = Host(HostProcess.FreePort(), "give BrasaVo_Cartographer", "useitem BrasaVo_Cartographer", "time 0");
            string night = Screen(host, "wait 1.5");
            Assert.Contains("StatusEffect/Icon [Demister_red", night);
            // At time 0 the night factor rules. It shows beside the game's own status icons as
            // -50%, or as -20% once a light is on.
            Assert.Contains("BrasaVo_Sight0/Icon [sight_night 100]\n  BrasaVo_Sight0/Name 'Night'\n  BrasaVo_Sight0/TimeText '-50%'", night);
            Assert.Contains("BrasaVo_Sight0/Icon [sight_light 100]\n  BrasaVo_Sight0/Name 'Night, with a light'\n  BrasaVo_Sight0/TimeText '-20%'", Screen(host, "light on", "wait 1.5"));
            // With the large map open, no sight icon appears in the part of the dump after "hud".
            Assert.DoesNotContain("BrasaVo_Sight", Screen(host, "key M", "wait 0.2").Split("hud")[1]);
        }

        [Fact]
        public void SightIsCutByTheWorstFactorElseWidenedByTheBest()
        {
            InProcess.Start();
            if (Plugin.PatchSize == null) new GameObject(Plugin.PluginGuid).AddComponent<Plugin>();
            EnvMan env = EnvMan.instance ?? new GameObject("_Env", typeof(EnvMan)).GetComponent<EnvMan>();
            // Steps frames until the local player exists, giving up after 100 frames.
            for (int i = 0; i < 100 && Player.m_localPlayer == null; i++) StandIn.Frame(0.02f);
            Player player = Player.m_localPlayer;
            // Lists each row's icon name without its first 10 characters, with "!" after the
            // factor that rules.
            string Rows() => string.Join(", ", Detector.Status(player).rows.Select(r => r.Icon.Substring(10) + (r.Rules ? "!" : "")));
            // Start fraction is set to 0 first, so that GetDayFraction gives the current fraction
            // without any offset. Adding 1 before the modulo keeps the result in 0 to 1. For
            // example, going from 0.3 to 0.5 gives an offset of 0.2.
            void Day(float fraction) { env.m_startFraction = 0f; env.m_startFraction = (fraction - env.GetDayFraction() + 1f) % 1f; }
            // Without a Cartographer or AlwaysOn the sight is 0%, and the missing Cartographer
            // rules.
            Assert.Equal((0, "nocartographer!"), (Detector.Status(player).percent, Rows()));
            try
            {
                Assert.True(Plugin.AlwaysOn.TrySetFromText("true", out _));
                Day(0.5f);
                // At noon the open-ground factor widens the sight to 140%. At night the night
                // factor cuts it to 50% and rules over the open ground.
                Assert.Equal((140, "open!"), (Detector.Status(player).percent, Rows()));
                Day(0f);
                Assert.Equal((50, "night!, open"), (Detector.Status(player).percent, Rows()));
                Assert.True(Detector.InSight(Vector3.zero, new Vector3(9f, 0f, 0f), 5f));
                Assert.True(Detector.InSight(Vector3.zero, new Vector3(12f, 0f, 0f), 25f));
                Assert.False(Detector.InSight(Vector3.zero, new Vector3(12f, 0f, 0f), 20f));
                RenderSettings.fogDensity = 0.06f;
                env.m_currentEnv = new EnvSetup { m_name = "SnowStorm" };
                // Thick fog in a snowstorm cuts deeper, to 40%, so the storm rules over night.
                Assert.Equal((40, "snowstorm!, night, open"), (Detector.Status(player).percent, Rows()));
                player.transform.position = new Vector3(5000f, 0f, 0f);
                // At x = 5000 the mist factor rules and the sight drops to 0%.
                Assert.Equal((0, "mist!"), (Detector.Status(player).percent, Rows()));
            }
            finally
            {
                Plugin.AlwaysOn.TrySetFromText("false", out _);
                RenderSettings.fogDensity = 0.01f;
                env.m_currentEnv = new EnvSetup { m_name = "Clear" };
                player.transform.position = Vector3.zero;
            }
        }

        [Fact]
        public void ThingsWithinTenMetresMakeOnePatchAndOneWithinItsFoldOfABiggerIsLeftOut()
        {
            using var host = Host(HostProcess.FreePort(), "spawn RaspberryBush 12 0", "spawn RaspberryBush 13 2", "spawn RaspberryBush 11 -2",
                "spawn RaspberryBush 14 -1", "spawn RaspberryBush 15 1", "spawn RaspberryBush -12 0", "spawn RaspberryBush -13 2", "spawn RaspberryBush -11 -2",
                "spawn RaspberryBush -14 -1", "spawn RaspberryBush 6 12", "wait 0.1", "brasavo set Cartographer.AlwaysOn true", "wait 4", "marks player");
            host.WaitFor("the player sees 2 marks");
            // The patch centre is the mean position. The five eastern bushes give x = (12 + 13 +
            // 11 + 14 + 15) / 5 = 13 and z = 0. The four western bushes give x = (-12 - 13 - 11 -
            // 14) / 4 = -12.5 and z = -0.25. The tenth bush adds no third mark.
            host.WaitFor("raspberry RaspberryBush at (13, 0) count 5");
            host.WaitFor("raspberry RaspberryBush at (-12.5, -0.25) count 4");
        }

        [Fact]
        public void TheLegendCountsEachKindFoldsItsGroupsAndHidesKindsAndTheHiddenShowFaded()
        {
            using var host = Host(HostProcess.FreePort(), "brasavo set Cartographer.AlwaysOn true", "location Runestone_Meadows 20 0",
                "location Runestone_Boars 0 50", "location TrollCave02 -45 0", "wait 4");
            string counted = Screen(host, OnTab);
            // The Places group counts all three locations: two runestones and one cave.
            Assert.Contains("rows/group:places button\n    icon [picture 15]\n    text 'Places  3'", counted);
            Assert.Contains("text 'Dungeons  1'", counted);
            Assert.Contains("text 'Runestones  2'", counted);
            // Folding the group keeps its own row and count but hides the rows for its kinds.
            string folded = Screen(host, "press group:places", "wait 1.2");
            Assert.Contains("text 'Places  3'", folded);
            Assert.DoesNotContain("Runestones", folded);
            string hidden = Screen(host, "press group:places", "wait 0.1", "press runestone", "wait 1.2");
            // A hidden kind keeps its legend row, faded to 0.35, while its marks leave the map.
            // Other kinds still show.
            Assert.Contains("text 'Runestones  2' faded 0.35", hidden);
            Assert.DoesNotContain("mark [runestone", hidden);
            Assert.Contains("mark [dungeon", hidden);
            // Showing runestones again, right-clicking the one at (0, 50) to hide that mark, and
            // turning on "hidden" shows the hidden mark faded to 0.35 beside the other, which is
            // shown in full.
            string faded = Screen(host, "press runestone", "click 0 50 right", "press hidden", "wait 1.2");
            Assert.Contains("mark [runestone 44]\n", faded);
            Assert.Contains("mark [runestone 44] faded 0.35", faded);
        }
    }
}
