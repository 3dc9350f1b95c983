/*
 * Runs Core's user-facing jobs in separate host processes. These cover the brasavo console
 * command, settings kept with a world, settings pushed to players, admin-only changes, the restart
 * countdown, players' own settings and the join check. Each test uses fresh directories from
 * HostProcess.NewDir, and servers listen on a free port that players reach over loopback. Files
 * dropped into config/BrasaVo.Core while a server runs (restart.txt, restart-cancel.txt and
 * joincheck.txt) act as requests that the server notices and reports in its output.
 */
using System.IO;
using Xunit;

namespace BrasaVo.Tests
{
    /// <summary>Core's jobs, run from the host as a user runs them.</summary>
    public class CoreJobs
    {
        /// <summary>
        /// A bare "brasavo" lists the features, and a short name such as CycleSeconds resolves to
        /// Core.CycleSeconds. Text that is not a number and an unknown name are both refused with a
        /// reason, and the set given by full name is written to com.brasavo.core.cfg.
        /// </summary>
        [Fact]
        public void ConsoleCommandListsGetsSetsAndRefuses()
        {
            string dir = HostProcess.NewDir();
            using var host = new HostProcess(dir, "");
            string output = host.Finish("brasavo", "brasavo get CycleSeconds", "brasavo set CycleSeconds abc",
                "brasavo set Nope 1", "brasavo set Core.CycleSeconds 300");
            Assert.Contains("  BrasaVo Core", output);
            Assert.Contains("Core.CycleSeconds = 600  (from server)", output);
            Assert.Contains("BrasaVo Core.CycleSeconds = 600  [number, default 600, server-owned", output);
            Assert.Contains("invalid value for BrasaVo Core.CycleSeconds: expected a number", output);
            Assert.Contains("unknown setting: Nope", output);
            Assert.Contains("CycleSeconds = 300", File.ReadAllText(Path.Combine(dir, "config", "com.brasavo.core.cfg")));
        }

        [Fact]
        public void WorldKeepsItsOwnServerSettings()
        {
            string dir = HostProcess.NewDir();
            // The first computer saves CycleSeconds 300 and RequireMods true into the world.
            using (var first = new HostProcess(dir, "--world Keep --device one"))
                first.Finish("brasavo set CycleSeconds 300", "brasavo set RequireMods true", "save");
            // Another computer, with its own settings file, hosts the same world: the world's value is in force,
            // and the join check's settings stay with the computer.
            string other = HostProcess.NewDir();
            Directory.CreateDirectory(Path.Combine(other, "worlds"));
            File.Copy(Path.Combine(dir, "worlds", "Keep.db"), Path.Combine(other, "worlds", "Keep.db"));
            // Only the world database is copied, so the second computer's settings file holds
            // defaults.
            using (var again = new HostProcess(other, "--world Keep --device two"))
            {
                string output = again.Finish("brasavo get CycleSeconds", "brasavo get RequireMods");
                Assert.Contains("Core.CycleSeconds = 300", output);
                Assert.Contains("Core.RequireMods = false", output);
            }
            // A value changed in the settings file since the world was saved wins.
            string cfg = Path.Combine(dir, "config", "com.brasavo.core.cfg");
            // The Replace depends on the exact "CycleSeconds = 300" text that the earlier set
            // wrote into the settings file.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("CycleSeconds = 300", "CycleSeconds = 250"));
            using (var edited = new HostProcess(dir, "--world Keep --device one"))
                Assert.Contains("Core.CycleSeconds = 250", edited.Finish("brasavo get CycleSeconds"));
        }

        [Fact]
        public void PlayerGetsServerValuesAndLaterChanges()
        {
            int port = HostProcess.FreePort();
            using var server = new HostProcess(HostProcess.NewDir(), $"--server --port {port}");
            server.WaitFor("Server listening");
            using var player = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Bo");
            // "server setting(s)" shows up once when the player joins and again after the server's
            // change below.
            player.WaitFor("server setting(s)");
            server.Send("brasavo set CycleSeconds 42");
            player.WaitFor("server setting(s)");
            player.Send("brasavo list");
            // The player's list shows the new value marked as coming from the server.
            player.WaitFor("Core.CycleSeconds = 42  (from server)");
        }

        [Fact]
        public void PlayersSetIsAppliedOnlyForAdmins()
        {
            int port = HostProcess.FreePort();
            string serverDir = HostProcess.NewDir();
            // Only the first player's id is written to adminlist.txt.
            File.WriteAllText(Path.Combine(serverDir, "adminlist.txt"), "76561190000000001\n");
            using var server = new HostProcess(serverDir, $"--server --port {port}");
            server.WaitFor("Server listening");
            using var admin = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Ada --id 76561190000000001");
            using var other = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Eve --id 76561190000000002");
            admin.WaitFor("server setting(s)");
            other.WaitFor("server setting(s)");
            other.Send("brasavo set CycleSeconds 11");
            // The other player's set is refused and the value stays unchanged.
            other.WaitFor("BrasaVo: You must be a server admin to change BrasaVo settings.");
            admin.Send("brasavo set CycleSeconds 77");
            admin.WaitFor("BrasaVo: BrasaVo Core.CycleSeconds = 77");
            // After a second, the other player reads the admin's value, so the admin's change went
            // through the server to every player.
            other.Send("wait 1", "brasavo get CycleSeconds");
            other.WaitFor("Core.CycleSeconds = 77");
        }

        [Fact]
        public void RestartCountsDownAndQuitsTheServer()
        {
            int port = HostProcess.FreePort();
            string dir = HostProcess.NewDir();
            string core = Directory.CreateDirectory(Path.Combine(dir, "config", "BrasaVo.Core")).FullName;
            using var server = new HostProcess(dir, $"--server --port {port}");
            server.WaitFor("Server listening");
            using var player = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port}");
            player.WaitFor("server setting(s)");
            File.WriteAllText(Path.Combine(core, "restart.txt"), "soon\n");
            // "soon" asks for a restart in 5 minutes.
            server.WaitFor("Restart: asked for, in 5 minute(s)");
            File.WriteAllText(Path.Combine(core, "restart-cancel.txt"), "");
            // The empty cancel file calls off the pending restart.
            server.WaitFor("Restart: called off");
            // The first line gives the delay in minutes, here 0.25 × 60 = 15 seconds, and the
            // second line is added to the warning.
            File.WriteAllText(Path.Combine(core, "restart.txt"), "0.25\nBack in a minute.");
            player.WaitFor("[screen] The server restarts in 15 seconds. Find somewhere safe and log out. Back in a minute.");
            player.WaitFor("[screen] The server restarts in 10 seconds.");
            player.WaitFor("[screen] The server is restarting now.");
            // The server has to exit within 30 s of the countdown and save the world first.
            Assert.True(server.Exited(30));
            Assert.Contains("World saved", server.Output);
        }
    
        [Fact]
        public void PlayersOwnSettingsAreKeptWithTheWorld()
        {
            int port = HostProcess.FreePort();
            string serverDir = HostProcess.NewDir();
            using (var server = new HostProcess(serverDir, $"--server --port {port}"))
            {
                server.WaitFor("Server listening");
                using var player = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Kit --device one");
                player.WaitFor("server setting(s)");
                // A player sets one of their own player settings and then quits.
                player.Send("brasavo set NearbyChests.ShowConnection false", "wait 1", "quit");
                Assert.True(player.Exited(20));
                server.Finish("save");
            }
            using (var server = new HostProcess(serverDir, $"--server --port {port}"))
            {
                // On restart the server reports the settings it kept for one player.
                server.WaitFor("this world keeps its players' own settings (1 players)");
                // The same character from another computer gets the kept value back.
                using var player = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Kit --device two");
                // The same character name, now on another device, gets the kept value back in
                // place of this computer's own.
                player.WaitFor("your own settings kept in this world are in use (1 differed from this computer's)");
                player.Send("brasavo get NearbyChests.ShowConnection");
                player.WaitFor("ShowConnection = false");
            }
        }

        [Fact]
        public void JoinCheckTurnsAwayOrLogsAPlayerWhoLacksAMod()
        {
            int port = HostProcess.FreePort();
            string dir = HostProcess.NewDir();
            string core = Directory.CreateDirectory(Path.Combine(dir, "config", "BrasaVo.Core")).FullName;
            string coreOnly = HostProcess.NewDir();
            // A plugins folder holding only the Core dll makes a player who lacks every other mod.
            File.Copy(Path.Combine(System.AppContext.BaseDirectory, "BrasaVo.Core.dll"), Path.Combine(coreOnly, "BrasaVo.Core.dll"));
            using var server = new HostProcess(dir, $"--server --port {port}");
            server.WaitFor("Join check: off, only logged");
            using (var first = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --plugins {coreOnly} --name Lo"))
                server.WaitFor("Join check: would turn away Lo (RequireMods is off): This server needs these mods: BrasaVo Accessibility Shield");
            // "on" in joincheck.txt switches the check on while the server runs.
            File.WriteAllText(Path.Combine(core, "joincheck.txt"), "on\n");
            server.WaitFor("Join check: on");
            using (var second = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --plugins {coreOnly} --name Mo"))
            {
                second.WaitFor("[screen] This server needs these mods: BrasaVo Accessibility Shield 0.1.1 (missing)");
                second.WaitFor("Disconnected from the server");
            }
            // The exempt list mixes guids and names and lists the shield mod in two forms; after
            // it, the core-only player is let in.
            server.Send("brasavo set NotRequired com.brasavo.nearbychests, BrasaVo Forge of Potential, com.brasavo.cartographer, Accessibility Shield, BrasaVo Accessibility Shield");
            using (var third = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --plugins {coreOnly} --name No"))
                server.WaitFor("Join check: No has every mod this server needs");
        }
    }
}
