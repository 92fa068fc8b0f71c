/*
 * Jobs 1 and 2: the start as Game.Run makes it, and the account pages: register, log in, a
 * stored token on the next start, a wrong password and a 401 from the server.
 */
using System.IO;
using System.Linq;
using Maneside;
using Xunit;

namespace Maneside.Tests
{
    public class AccountTests
    {
        [Fact]
        public void StartShowsLoginMenuAndLoadsTack() => H.Run(null, g =>
        {
            Assert.True(g.Menu.Visible);
            Assert.False(g.LoggedIn);
            Assert.Equal(3, g.Scale);                           // Xvfb's 1080 rows
            var tray = H.Get<System.Windows.Forms.NotifyIcon>(g, "tray");
            Assert.Equal(3, tray.ContextMenuStrip.Items.Count);
            H.Pump(g, () => Game.TackDefs != null);
            Assert.True(Game.TackDefs.Count > 0);
            Assert.Contains(g.Menu.Win.Handle, g.Own);
        });

        [Fact]
        public void RegisterThenNextStartIsLoggedIn()
        {
            string name = H.NewName();
            H.Ui(() =>
            {
                var g = H.Start();
                // The login card: name field at y 84, password at 106, Create account at (314, 128).
                H.ClickMenu(g, 200, 90); H.Type(g.Menu.Win, name);
                H.ClickMenu(g, 200, 112); H.Type(g.Menu.Win, "geheim");
                H.ClickMenu(g, 330, 135);
                H.Pump(g, () => g.LoggedIn && g.Horses.Count == 3);
                Assert.Equal(name, JsonReader.GetString(g.Player, "name"));
                Assert.True(File.Exists(Path.Combine(Settings.Folder, "token")));
                // The next start loads the stored token and refreshes without the login page.
                var g2 = new Game(); Game.Instance = g2; H.Call(g2, "Start");
                H.Pump(g2, () => g2.LoggedIn);
                Assert.Equal(name, JsonReader.GetString(g2.Player, "name"));
                H.Stop(g2); H.Stop(g);
            });
        }

        [Fact]
        public void WrongPasswordShowsServerError()
        {
            string name = H.NewName();
            H.Api("POST", "/register", Net.NewDictionary("name", name, "pass", "richtig", "lang", "de"));
            H.Run(null, g =>
            {
                H.ClickMenu(g, 200, 90); H.Type(g.Menu.Win, name);
                H.ClickMenu(g, 200, 112); H.Type(g.Menu.Win, "falsch");
                H.ClickMenu(g, 200, 135);                         // Log in
                H.Pump(g, () => g.Menu.Error != null);
                Assert.False(g.LoggedIn);
                Assert.Null(Net.Token);
                Assert.DoesNotContain("401", g.Menu.Error);
            });
        }

        [Fact]
        public void RejectedTokenLogsOut() => H.Run(H.NewName(), g =>
        {
            g.Menu.Hide();
            Net.Token = "abgelaufen";
            g.Refresh(() => Assert.Fail("then must not run after a 401"));
            H.Pump(g, () => !g.LoggedIn);
            H.Settle(g);
            Assert.Empty(g.Actors);
            Assert.True(g.Menu.Visible);
            Assert.False(File.Exists(Path.Combine(Settings.Folder, "token")));
        });
    }
}
