/*
 * Job 14: the built-in self-run. Maneside.exe runs as its own process with MANESIDE_TEST,
 * MANESIDE_HEADLESS and MANESIDE_DUMP against the stand-in server, from a fresh profile.
 */
using System;
using System.Diagnostics;
using System.IO;
using Maneside;
using Xunit;

namespace Maneside.Tests
{
    public class SelfRunTests
    {
        [Fact]
        public void SelfRunWalksEveryPageDumpsAndQuits()
        {
            // home is a fresh folder under the temp path with a new name, so every run starts from
            // an empty profile, and because XDG_CONFIG_HOME is set to home below, cfg is the
            // folder where the test later looks for the log and the token.
            string home = Path.Combine(Path.GetTempPath(), H.NewName()), cfg = Path.Combine(home, "Maneside"), dump = Path.Combine(home, "dump");
            Directory.CreateDirectory(cfg); Directory.CreateDirectory(dump);
            // The profile holds only a server line pointing at H.Url, so the child process talks
            // to the test server.
            File.WriteAllText(Path.Combine(cfg, "settings.txt"), "server=" + H.Url + "\n");
            // The game assembly runs under mono, and UseShellExecute must be false for the
            // EnvironmentVariables set below to reach the child.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Game).Assembly.Location + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
            psi.EnvironmentVariables["MANESIDE_HEADLESS"] = "1";
            // A new name joined to ":pass" gives each run an account name not used before.
            psi.EnvironmentVariables["MANESIDE_TEST"] = H.NewName() + ":pass";
            psi.EnvironmentVariables["MANESIDE_DUMP"] = dump;
            using (var p = Process.Start(psi))
            {
                // 120000 ms is two minutes; on timeout the child is killed so it does not outlive
                // the test.
                if (!p.WaitForExit(120000)) { p.Kill(); Assert.Fail("the self-run did not quit"); }
                Assert.Equal(0, p.ExitCode);
            }
            // When fehler.log exists its contents become the failure message, so a broken run
            // shows its own log.
            Assert.False(File.Exists(Path.Combine(cfg, "fehler.log")), File.Exists(Path.Combine(cfg, "fehler.log")) ? File.ReadAllText(Path.Combine(cfg, "fehler.log")) : "");
            // Each missing file is named in the failure message.
            foreach (var f in new[] { "menu_0_0.png", "menu_1_5.png", "menu_2_5.png", "menu_3_1.png", "menu_4_0.png", "card.png", "actor0_Walk.png", "actor2_Lie.png" })
                Assert.True(File.Exists(Path.Combine(dump, f)), f);
            // The token file in cfg shows the run logged in and kept its session.
            Assert.True(File.Exists(Path.Combine(cfg, "token")));
        }
    }
}
