/*
 * Drives the Forge of Potential through a real host process in each failure mode and reads the
 * upgrade outcome lines the host prints, then checks the chance clamp and the patch withdrawal
 * inside the test's own process. AtForge gives every host test the same start: its settings first,
 * then a forge at the origin opened for use and ten idols for upgrade costs. Each roll is fixed by
 * a seed command sent just before an upgrade, so every outcome follows from the seed table and the
 * configured chance.
 */
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BrasaVo.Core;
using BrasaVo.ForgeOfPotential;
using HarmonyLib;
using Xunit;

namespace BrasaVo.Tests
{
    /// <summary>Forge of Potential: its modes in the host, then the chance rule and the withdrawn patch.</summary>
    public class ForgeTests
    {
        // Seeds for the upgrade roll (the first Random.value): 1 gives 0.25, 2 gives 0.77, 9 gives 0.43.
        private static HostProcess AtForge(params string[] settings)
        {
            var host = new HostProcess(HostProcess.NewDir(), "");
            // Settings are sent before the forge is placed and used, so every later upgrade runs
            // under them.
            host.Send(settings).Send("place forge 0 0", "use forge", "give Idol 10");
            return host;
        }

        [Fact]
        public void VanillaRollsTheGameChancesAndAFailureDestroysTheItem()
        {
            // Vanilla mode follows the game's own roll even with FailChance 1: seed 1 rolls 0.25
            // and upgrades, and seed 2 rolls 0.77 and destroys the item.
            using var host = AtForge("brasavo set Mode Vanilla", "brasavo set FailChance 1");
            host.Send("give SwordIron 1 1", "seed 1", "upgrade SwordIron", "seed 2", "upgrade SwordIron");
            Assert.Equal("SwordIron quality 1 -> 2", host.WaitFor("SwordIron quality"));
            // WaitFor only reads forward, so the failure message must be printed after the first
            // outcome line and before the second.
            host.WaitFor("[screen] $msg_upgrader_failed");
            Assert.Equal("SwordIron quality 2 -> gone, failure effect played", host.WaitFor("SwordIron quality"));
        }

        [Fact]
        public void NeverBreakFailsAtFailChanceAndKeepsTheItemOneLevelBelowTheTarget()
        {
            // The upgrade chance here is 1 - 0.6 = 0.4. Seed 9 rolls 0.43, which is not below 0.4,
            // so quality 2 stays 2. Seed 1 rolls 0.25 and reaches 3.
            using var host = AtForge("brasavo set FailChance 0.6");
            host.Send("give SwordIron 1 2", "seed 9", "upgrade SwordIron", "seed 1", "upgrade SwordIron");
            host.WaitFor("[screen] The refinement did not take, but your item is unharmed");
            Assert.Equal("SwordIron quality 2 -> 2", host.WaitFor("SwordIron quality"));
            Assert.Equal("SwordIron quality 2 -> 3", host.WaitFor("SwordIron quality"));
        }

        [Fact]
        public void GambleFallsTwoLevelsBelowTheTargetButNeverBelowOne()
        {
            // FailChance 1 makes both upgrades fail. Quality 3 aims at 4 and drops to 2. Quality 1
            // aims at 2, where two below would be 0, so it stays at 1.
            using var host = AtForge("brasavo set Mode Gamble", "brasavo set FailChance 1");
            host.Send("give SwordIron 1 3", "upgrade SwordIron", "give SwordIron 1 1", "upgrade SwordIron");
            host.WaitFor("[screen] The refinement did not take, and your item lost a level");
            Assert.Equal("SwordIron quality 3 -> 2", host.WaitFor("SwordIron quality"));
            Assert.Equal("SwordIron quality 1 -> 1", host.WaitFor("SwordIron quality"));
        }

        [Fact]
        public void TheEffectPlaysWhenAskedAndOutcomesAreLogged()
        {
            using var host = AtForge("brasavo set FailChance 1", "brasavo set FailureEffect true", "brasavo set LogOutcomes true");
            // The load line confirms that the default mode is NeverBreak and that the patch went
            // in before any upgrade.
            host.WaitFor("loaded; mode NeverBreak, patch applied");
            host.Send("give SwordIron 1 1", "upgrade SwordIron");
            // Quality 1 aims at level 2. The log gives the game's own chances for that level and
            // the level handed back.
            host.WaitFor("ForgeOfPotential [NeverBreak]: target level 2, the game would have rolled upgrade 0.65 / break 1, handing back level 1");
            Assert.Equal("SwordIron quality 1 -> 1, failure effect played", host.WaitFor("SwordIron quality"));
        }

        [Fact]
        public void FailChanceIsClampedToZeroAndOne()
        {
            // Loads the core in this process so Settings and ForgeHooks exist; later calls to
            // Start do nothing.
            InProcess.Start();
            var config = new ConfigFile(Path.Combine(HostProcess.NewDir(), "forge.cfg"), false);
            // These assignments replace the static entries ForgeHooks reads for every test in the
            // process; the assembly runs its tests one at a time.
            ForgeHooks.Mode = Settings.Register("Forge test", config.Bind("Forge", "Mode", ForgeMode.NeverBreak));
            ForgeHooks.FailChance = Settings.Register("Forge test", config.Bind("Forge", "FailChance", 1.2f));
            // 1.2 is clamped to 1, so the chance is 1 - 1 = 0, whatever the game's 0.65.
            Assert.Equal(0f, ForgeHooks.UpgradeChance(0.65f));
            // The text -0.3 is accepted as a value and clamped only when read, giving 1 - 0 = 1.
            Assert.True(ForgeHooks.FailChance.TrySetFromText("-0.3", out _));
            Assert.Equal(1f, ForgeHooks.UpgradeChance(0.65f));
        }

        /// <summary>
        /// NoInlining keeps this a real call, so the patched body is what runs. It holds the
        /// failure message the transpiler looks for, while the expected log counts show no chance
        /// hooks and no level pattern in it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string LacksThePattern(int quality) => (quality - 2) + "$msg_upgrader_failed";

        [Fact]
        public void APartialMatchWithdrawsThePatchWithTheError()
        {
            InProcess.Start();
            // A separate Harmony id lets the finally block remove only this test's patch.
            var harmony = new Harmony("brasavo.tests.forge");
            var method = AccessTools.Method(typeof(ForgeTests), nameof(LacksThePattern));
            harmony.Patch(method, transpiler: new HarmonyMethod(AccessTools.Method(typeof(DoCraftingPatch), "Transpiler")));
            try
            {
                // 3 - 2 gives 1, the unpatched result, which shows that the transpiler returned
                // the body unchanged after matching only the message.
                Assert.Equal("1$msg_upgrader_failed", LacksThePattern(3));
                // Log is filled from the logger callback, so it is read under the same lock.
                lock (InProcess.Log)
                    Assert.Contains(InProcess.Log, l => l.Contains("ForgeOfPotential could not patch DoCrafting (chance hooks 0/2, message 1/1, level 0/1)"));
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }
    }
}
