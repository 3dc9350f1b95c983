/*
 * Checks who may raise the Accessibility Shield and what others see of it, using real hosts. A
 * dedicated server pushes its AllowedPlayers setting to joining players, and players press the
 * shield key and print what they see. Server and Join each wait for a confirming line before
 * returning, so a test never acts before the setting has been applied or received. The last two
 * tests call the list matcher and the flash limiter directly.
 */
using System.IO;
using System.Text.RegularExpressions;
using BrasaVo.AccessibilityShield;
using Xunit;

namespace BrasaVo.Tests
{
    /// <summary>The Accessibility Shield's jobs, run from the host as players run them, and the rules they rest on.</summary>
    public class ShieldTests
    {
        private static HostProcess Server(int port, string allowed)
        {
            var server = new HostProcess(HostProcess.NewDir(), $"--server --port {port}");
            server.WaitFor("Server listening");
            server.Send("brasavo set AllowedPlayers " + allowed);
            // Waiting for the echoed value ensures the list is in force before anyone joins.
            server.WaitFor("AllowedPlayers = " + allowed);
            return server;
        }

        private static HostProcess Join(int port, string name, int id, string dir = null)
        {
            var player = new HostProcess(dir ?? HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name {name} --id {id}");
            // A player counts as joined once the server's settings have arrived.
            player.WaitFor("server setting(s)");
            return player;
        }

        /// <summary>
        /// Reads the number just before the word, for example 3 from "3 bolts". If the word is
        /// missing, the group is empty and int.Parse throws.
        /// </summary>
        private static int Count(string line, string what) => int.Parse(Regex.Match(line, @"(\d+) " + what).Groups[1].Value);

        [Fact]
        public void KeyRaisesAndLowersTheShieldOnlyForPlayersOnTheList()
        {
            using var host = new HostProcess(HostProcess.NewDir(), "--name Alice --id 76561198000000001");
            // Key Z toggles the shield. The list as first loaded lacks Alice, so the first press
            // is refused. The name in lower case, the prefixed id and the bare id after a
            // semicolon each allow a raise, and replacing the list while the shield is up lowers
            // it.
            host.Send("key Z", "wait 0.1", "brasavo set AllowedPlayers alice", "key Z", "wait 0.1", "key Z", "wait 0.1",
                "brasavo set AllowedPlayers Steam_76561198000000001", "key Z", "wait 0.1", "key Z", "wait 0.1",
                "brasavo set AllowedPlayers Bob; 76561198000000001", "key Z", "wait 0.1", "brasavo set AllowedPlayers Someone");
            host.WaitFor("[screen] You are not on the list of players allowed the shield");
            foreach (string _ in new[] { "by name", "by id" })
            {
                host.WaitFor("[screen] Shield up");
                host.WaitFor("[screen] Shield down");
            }
            host.WaitFor("[screen] Shield up");
            host.WaitFor("[screen] Shield lowered: you are no longer on the list of players allowed it");
        }

        [Fact]
        public void OnAServerOnlyTheServersListCounts()
        {
            int port = HostProcess.FreePort();
            using var server = Server(port, "Steam_111");
            string bobDir = HostProcess.NewDir();
            Directory.CreateDirectory(Path.Combine(bobDir, "config"));
            // Bob's own config allows him, yet the server's list is the one applied.
            File.WriteAllText(Path.Combine(bobDir, "config", "com.brasavo.accessibilityshield.cfg"), "[AccessibilityShield]\nAllowedPlayers = Bob\n");
            using var bob = Join(port, "Bob", 222, bobDir);
            using var alice = Join(port, "Alice", 111);
            bob.Send("key Z");
            bob.WaitFor("[screen] You are not on the list of players allowed the shield");
            alice.Send("key Z");
            alice.WaitFor("[screen] Shield up");
            // The new server list drops Alice, and the change reaches her while her shield is up.
            server.Send("brasavo set AllowedPlayers Bob");
            alice.WaitFor("[screen] Shield lowered: you are no longer on the list of players allowed it");
        }

        [Fact]
        public void OthersSeeTheBubbleCalmWithoutCrackleOrWithReducedFlashing()
        {
            int port = HostProcess.FreePort();
            using var server = Server(port, "Alice");
            using var alice = Join(port, "Alice", 111);
            using var bob = Join(port, "Bob", 222);
            alice.Send("key Z");
            alice.WaitFor("[screen] Shield up");
            alice.Send("wait 2", "shield");
            alice.WaitFor("Alice: bubble shown, sparks playing");
            bob.Send("wait 2", "shield");
            bob.WaitFor("Alice: bubble shown, sparks playing");
            // Without calming settings, the other player's view has drawn at least one arc.
            Assert.NotEqual(0, Count(bob.WaitFor("seen in"), "arcs"));
            foreach (string calm in new[] { "brasavo set Crackle false", "reduceflashing on" })
            {
                // Each pass first restores the noisy settings, then applies one calming setting.
                // The report taken right after the switch is passed over; only the one two seconds
                // later must show no arcs or bolts.
                bob.Send("brasavo set Crackle true", "reduceflashing off", calm, "wait 0.1", "shield", "wait 2", "shield");
                bob.WaitFor("seen in");
                bob.WaitFor("Alice: bubble shown, sparks still");
                Assert.Contains(" 0 arcs, 0 bolts", bob.WaitFor("seen in"));
            }
        }

        [Fact]
        public void ACreatureHittingARaisedShieldIsStruckAndEveryoneSeesTheBolt()
        {
            int port = HostProcess.FreePort();
            using var server = Server(port, "Alice");
            using var alice = Join(port, "Alice", 111);
            using var bob = Join(port, "Bob", 222);
            // Bob's own bubble view stays calm, so only bolts spend his flashes.
            bob.Send("brasavo set Crackle false");
            // The troll's hit on the raised shield strikes it back, taking it from 600 to 540
            // health and staggering it.
            alice.Send("key Z", "wait 0.5", "attack Troll");
            alice.WaitFor("Troll has 540 of 600 health, staggered");
            bob.Send("wait 1", "shield");
            Assert.Equal(1, Count(bob.WaitFor("seen in"), "bolts"));
            server.Send("brasavo set LightningPercent 0");
            // Alice waits for the new setting before attacking.
            alice.WaitFor("server setting(s)");
            // Five hits about 0.1 seconds apart fall within one second, so Bob's view shows only 3
            // bolts. The boar stays at 10 of 10 because LightningPercent is 0.
            alice.Send("attack Boar", "wait 0.1", "attack Boar", "wait 0.1", "attack Boar", "wait 0.1", "attack Boar", "wait 0.1", "attack Boar");
            alice.WaitFor("Boar has 10 of 10 health, staggered");
            bob.Send("wait 2", "shield");
            string seen = bob.WaitFor("seen in");
            Assert.Equal(3, Count(seen, "bolts"));
            Assert.Contains("at most 3 flashes", seen);
        }

        /// <summary>
        /// The cases show that names and ids match without regard to case, and entries split on
        /// semicolons, commas and line breaks with spaces and quotes trimmed. A bare number matches
        /// a Steam_ id but not an Xbox_ one, and none or - does not match a player of that name.
        /// </summary>
        [Theory]
        [InlineData("alice", "Alice", "Steam_1", true)]
        [InlineData("steam_765", "Bob", "Steam_765", true)]
        [InlineData("Bob; 765", "Alice", "Steam_765", true)]
        [InlineData("x,\n 'Alice' ", "alice", "", true)]
        [InlineData("765", "Alice", "Xbox_765", false)]
        [InlineData("none, -", "none", "Steam_1", false)]
        [InlineData("Someone", "Alice", "Steam_1", false)]
        public void AllowedListMatchesNamesAndIds(string list, string name, string id, bool allowed)
        {
            Assert.Equal(allowed, Access.Matches(list, name, id));
        }

        [Fact]
        public void AtMostThreeFlashesInAnyOneSecond()
        {
            // The limiter keeps its state between calls, so it is cleared first.
            FlashBudget.ResetForTest();
            Assert.True(FlashBudget.TryFlash(10f) && FlashBudget.TryFlash(10.2f) && FlashBudget.TryFlash(10.4f));
            // 10.9 is refused because 10, 10.2 and 10.4 all lie within the last second. The
            // refused flash is not recorded.
            Assert.False(FlashBudget.TryFlash(10.9f));
            // At 11 the flash at 10 is a full second old and drops out, leaving two.
            Assert.True(FlashBudget.TryFlash(11f));
            // At 11.1 the window holds 10.2, 10.4 and 11, so it is full again.
            Assert.False(FlashBudget.TryFlash(11.1f));
        }
    }
}
