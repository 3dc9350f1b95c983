using System.IO;
using Xunit;

namespace BrasaVo.Tests
{
    /// <summary>Core's jobs, run from the host as a user runs them.</summary>
    public class CoreJobs
    {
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
            using (var first = new HostProcess(dir, "--world Keep"))
                first.Finish("brasavo set CycleSeconds 300", "brasavo set RequireMods true", "save");
            string cfg = Path.Combine(dir, "config", "com.brasavo.core.cfg");
            using (var again = new HostProcess(dir, "--world Keep"))
            {
                string output = again.Finish("brasavo get CycleSeconds");
                Assert.Contains("Core.CycleSeconds = 300", output);
                // The join check's two settings stay with the computer: the world keeps the other two.
                Assert.Contains("this world's own settings are in force (2 kept in it)", output);
            }
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("CycleSeconds = 300", "CycleSeconds = 250"));
                        using (var edited = new HostProcess(dir, "--world Keep"))
                Assert.Contains("Core.CycleSeconds = 250", edited.Finish("brasavo get CycleSeconds"));
        }

        [Fact]
        public void PlayerGetsServerValuesAndLaterChanges()
        {
            int port = HostProcess.FreePort();
            using var server = new HostProcess(HostProcess.NewDir(), $"--server --port {port}");
            server.WaitFor("Server listening");
            using var player = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Bo");
            player.WaitFor("Applied 4 server setting(s)");
            server.Send("brasavo set CycleSeconds 42");
            player.WaitFor("Applied 4 server setting(s)");
            player.Send("brasavo list");
            player.WaitFor("Core.CycleSeconds = 42  (from server)");
        }

        [Fact]
        public void PlayersSetIsAppliedOnlyForAdmins()
        {
            int port = HostProcess.FreePort();
            string serverDir = HostProcess.NewDir();
            File.WriteAllText(Path.Combine(serverDir, "adminlist.txt"), "76561190000000001\n");
            using var server = new HostProcess(serverDir, $"--server --port {port}");
            server.WaitFor("Server listening");
            using var admin = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Ada --id 76561190000000001");
            using var other = new HostProcess(HostProcess.NewDir(), $"--connect 127.0.0.1:{port} --name Eve --id 76561190000000002");
            admin.WaitFor("Applied 4");
            other.WaitFor("Applied 4");
            other.Send("brasavo set CycleSeconds 11");
            other.WaitFor("BrasaVo: You must be a server admin to change BrasaVo settings.");
            admin.Send("brasavo set CycleSeconds 77");
            admin.WaitFor("BrasaVo: BrasaVo Core.CycleSeconds = 77");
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
            player.WaitFor("Applied 4");
            File.WriteAllText(Path.Combine(core, "restart.txt"), "soon\n");
            server.WaitFor("Restart: asked for, in 5 minute(s)");
            File.WriteAllText(Path.Combine(core, "restart-cancel.txt"), "");
            server.WaitFor("Restart: called off");
            File.WriteAllText(Path.Combine(core, "restart.txt"), "0.25\nBack in a minute.");
            player.WaitFor("[screen] The server restarts in 15 seconds. Find somewhere safe and log out. Back in a minute.");
            player.WaitFor("[screen] The server restarts in 10 seconds.");
            player.WaitFor("[screen] The server is restarting now.");
            Assert.True(server.Exited(10));
            Assert.Contains("World saved", server.Output);
        }
    }
}
