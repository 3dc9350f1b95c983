/*
 * Checks that crafting and upgrading draw materials from the containers around a station, using
 * real hosts whose command echoes and inventory printouts are matched against expected text. A
 * final test checks the transpiler's guard against an unexpected method body. Each host test
 * builds a small scene of stations and chests by coordinates and runs its commands. It then reads
 * either single lines with WaitFor or the whole output that Finish returns.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using BrasaVo.NearbyChests;
using HarmonyLib;
using Xunit;

namespace BrasaVo.Tests
{
    /// <summary>Nearby Chests: its jobs in the host, then the rules they rest on.</summary>
    public class NearbyChestsTests
    {
        [Fact]
        public void CountsOnlyTheContainersInRangeThePlayerMayTakeFrom()
        {
            int port = HostProcess.FreePort();
            using var host = new HostProcess(HostProcess.NewDir(), $"--port {port}");
            // Only the chest at (3, 0) may be drawn from. The one at 15 is out of range, the one
            // at -7 sits in a ward of owner 999, the private chest at (0, 4) belongs to owner 999,
            // and the one at (0, -4) is opened by the second player. Wood therefore counts as 2
            // carried plus 8 = 10.
            host.Send("place piece_workbench 0 0", "place piece_chest_wood 3 0 Wood 8 Stone 2", "place piece_chest_wood 15 0 Wood 10",
                "place guard_stone -15 0 by 999", "place piece_chest_wood -7 0 Wood 20", "place piece_chest_private 0 4 Wood 40 by 999",
                "place piece_chest_wood 0 -4 Wood 80", "give Wood 2");
            // The server must be listening before the second host connects to its port.
            host.WaitFor("Server listening");
            // Another player opens the last chest.
            using var other = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Bo");
            other.Send("wait 2", "use piece_chest_wood 0 -4");
            other.WaitFor("opened piece_chest_wood (0, -4)");
            // Disabling the feature between the two recipe checks leaves only what the player
            // carries: 2 wood and no stone.
            host.Send("wait 1", "use piece_workbench", "wait 0.3", "recipe Club", "brasavo set Enabled false", "recipe Club");
            Assert.Equal("requirements: $item_wood 10/10, $item_stone 2/2", host.WaitFor("requirements:"));
            Assert.Equal("can craft: yes", host.WaitFor("can craft:"));
            Assert.Equal("requirements: $item_wood 2/10, $item_stone 0/2", host.WaitFor("requirements:"));
            Assert.Equal("can craft: no", host.WaitFor("can craft:"));
        }

        [Fact]
        public void CraftTakesNearestFirstAndMovesNothingItCannotUse()
        {
            using var host = new HostProcess(HostProcess.NewDir(), "");
            // Club takes 10 wood and 2 stone. The first craft uses 1 carried, 6 from the nearest
            // chest at (2, 0), then 3 wood and the stone from (5, 0), leaving 7 wood there. The
            // second craft finds only 7 of the 10 wood and takes nothing.
            string output = host.Finish("place piece_workbench 0 0", "place piece_chest_wood 2 0 Wood 6",
                "place piece_chest_wood 5 0 Wood 10 Stone 2", "give Wood 1", "use piece_workbench", "wait 0.3",
                "craft Club", "inventory piece_chest_wood 2 0", "inventory piece_chest_wood 5 0",
                // The containers fall short.
                "craft Club", "inventory piece_chest_wood 5 0",
                // The stone would need a slot the full inventory lacks.
                "place piece_chest_wood 0 5 Stone 2", "give Wood 3", "give Idol 300", "wait 0.3",
                "craft Club", "inventory piece_chest_wood 5 0", "inventory piece_chest_wood 0 5");
            // Finish output echoes each command after a prompt, so the expected text pins the
            // order of commands and results.
            Assert.Contains("> craft Club\ninventory: Club x1\n> inventory piece_chest_wood 2 0\npiece_chest_wood (2, 0): empty\n"
                + "> inventory piece_chest_wood 5 0\npiece_chest_wood (5, 0): Wood x7\n"
                + "> craft Club\n[screen] $msg_missingrequirement\ninventory: Club x1\n"
                + "> inventory piece_chest_wood 5 0\npiece_chest_wood (5, 0): Wood x7", output);
            // The 3 carried plus the 7 in the chest cover the wood, but the stone would need a
            // free slot. The craft is refused, and both chests keep their contents.
            Assert.Contains("> craft Club\n[screen] Not enough room in your inventory for the materials from nearby chests; nothing was crafted", output);
            Assert.Contains("piece_chest_wood (5, 0): Wood x7\n> inventory piece_chest_wood 0 5\npiece_chest_wood (0, 5): Stone x2", output);
        }

        [Fact]
        public void BeamsShowTheContainersWhileTheWindowIsOpenAndAfterACraft()
        {
            using var host = new HostProcess(HostProcess.NewDir(), "");
            // The chest at (0, 12) never gets a beam in these checks; every beam comes from (3,
            // 0).
            host.Send("place piece_workbench 0 0", "place piece_chest_wood 3 0 Wood 10 Stone 2", "place piece_chest_wood 0 12 Wood 10",
                "brasavo set ShowConnection false", "use piece_workbench", "wait 0.3", "beams",
                "brasavo set ShowConnection true", "wait 0.3", "beams", "brasavo set Range 2", "wait 1.1", "beams",
                "brasavo set Range 10", "wait 0.3", "close", "wait 1.1", "beams",
                "use piece_workbench", "craft Club", "close", "wait 2", "beams", "wait 2.2", "beams");
            // The expected order is: none while ShowConnection is off, one while it is on, none
            // once Range 2 falls below the chest's distance, none after the window closes, one
            // just after a craft, and none 2.2 seconds later.
            Assert.Equal("0 beam(s)", host.WaitFor("beam(s)"));
            Assert.Equal("1 beam(s); from (3, 0) length 3.04", host.WaitFor("beam(s)"));
            Assert.Equal("0 beam(s)", host.WaitFor("beam(s)"));
            Assert.Equal("0 beam(s)", host.WaitFor("beam(s)"));
            Assert.Equal("1 beam(s); from (3, 0) length 3.04", host.WaitFor("beam(s)"));
            Assert.Equal("0 beam(s)", host.WaitFor("beam(s)"));
        }

        [Fact]
        public void PlanFetchesTheFirstIngredientTheContainersMeetAndTheUpgradeShortfall()
        {
            using var host = new HostProcess(HostProcess.NewDir(), "");
            // FailChance 0 rules out a failed upgrade, so the forge step always reaches quality 3.
            string output = host.Finish("brasavo set FailChance 0", "place piece_workbench 0 0", "place piece_chest_wood 2 0 Stone 5",
                "use piece_workbench", "wait 0.3", "craft Idol", "inventory piece_chest_wood 2 0", "craft Idol",
                // Upgrading quality 2 asks for 2 idols; the player carries 1.
                "place forge 50 0", "place piece_chest_wood 52 0 Idol 5", "give SwordIron 1 2", "use forge", "wait 0.3",
                "upgrade SwordIron", "inventory piece_chest_wood 52 0", "inventory");
            // The first craft empties the chest at (2, 0), so the second has nothing to draw from
            // and fails.
            Assert.Contains("> craft Idol\ninventory: Idol x1\n> inventory piece_chest_wood 2 0\npiece_chest_wood (2, 0): empty\n"
                + "> craft Idol\n[screen] $msg_missingrequirement\ninventory: Idol x1", output);
            // The idol made by the first craft covers one of the two needed. The other comes from
            // the chest at (52, 0), leaving 4 there, and both idols are spent.
            Assert.Contains("SwordIron quality 2 -> 3\n> inventory piece_chest_wood 52 0\npiece_chest_wood (52, 0): Idol x4\n"
                + "> inventory\ninventory: SwordIron q3 x1", output);
        }

        [Fact]
        public void ACraftThatFailsPutsBackWhatWasTakenWhereItCameFrom()
        {
            using var host = new HostProcess(HostProcess.NewDir(), "");
            // Room for the wood, none for the club.
            string output = host.Finish("place piece_workbench 0 0", "place piece_chest_wood 2 0 Wood 4", "place piece_chest_wood 4 0 Wood 4",
                "give Wood 2", "give Stone 2", "give Idol 300", "use piece_workbench", "wait 0.3", "craft Club",
                "inventory piece_chest_wood 2 0", "inventory piece_chest_wood 4 0");
            Assert.Contains("[screen] $inventory_full", output);
            // Club needs 10 wood: 2 carried plus 4 from each chest, so 8 are fetched. When the
            // club finds no room, all 8 return.
            Assert.Contains("the craft did not go through, so 8 fetched material(s) went back", output);
            // The search starts at the craft command, so this inventory line must show the carried
            // amounts restored.
            Assert.Contains("inventory: Wood x2, Stone x2, Idol x10", output.Substring(output.IndexOf("> craft Club")));
            // Each chest gets back exactly the 4 it gave.
            Assert.Contains("piece_chest_wood (2, 0): Wood x4\n> inventory piece_chest_wood 4 0\npiece_chest_wood (4, 0): Wood x4", output);
        }

        [Fact]
        public void TranspilerLeavesAMethodWithoutExactlyOneCountAlone()
        {
            InProcess.Start();
            // The count call is built by hand as a callvirt to CountItems(string, int, bool), the
            // overload the redirect looks for.
            var count = new CodeInstruction(OpCodes.Callvirt, AccessTools.Method(typeof(Inventory), "CountItems",
                new[] { typeof(string), typeof(int), typeof(bool) }));
            var replacement = AccessTools.Method(typeof(RequirementCounting), nameof(RequirementCounting.CountForCrafting));
            var none = new List<CodeInstruction> { new CodeInstruction(OpCodes.Ret) };
            var two = new List<CodeInstruction> { count, count.Clone(), new CodeInstruction(OpCodes.Ret) };
            // Assert.Same shows that Redirect hands back the very list it was given when the call
            // does not appear exactly once.
            Assert.Same(none, RequirementCounting.Redirect(none, replacement, "None"));
            Assert.Same(two, RequirementCounting.Redirect(two, replacement, "Two"));
            lock (InProcess.Log)
            {
                // Each refusal is logged with the name passed in and the number of counts found.
                Assert.Contains(InProcess.Log, l => l.Contains("NearbyChests could not patch None (found 0 item counts, expected 1)"));
                Assert.Contains(InProcess.Log, l => l.Contains("NearbyChests could not patch Two (found 2 item counts, expected 1)"));
            }
        }
    }
}
