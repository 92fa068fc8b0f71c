/*
 * Jobs 3, 4, 6 and 13: the state poll (herd sync, note toasts, /seen, /lang), the desktop horses
 * (walking on the home monitor, foals, hover and click, Call horses, hiding), the yard (trough,
 * hay, droppings, /trough and /muck) and the toast window; then Refresh's error path, the note
 * rules, SyncHerd's guests and foals, and ComputeScale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Maneside;
using Xunit;

namespace Maneside.Tests
{
    /// <summary>
    /// Each test runs through H.Run on the harness's UI thread with a fresh Game. A name passed in
    /// registers and logs in a new account before the test body starts; null leaves the game logged
    /// out.
    /// </summary>
    public class DesktopTests
    {
        static Dictionary<string, object> St(string tok) => H.Api("GET", "/state", null, tok);
        static Dictionary<string, object> Me(string tok) => JsonReader.GetDictionary(St(tok), "me");
        /// <summary>
        /// The game player's notes as the server holds them; the tests read their seen flags here
        /// rather than from the game's copy.
        /// </summary>
        static List<Dictionary<string, object>> Notes() => JsonReader.GetList(St(Net.Token), "notes");
        /// <summary>
        /// Setting pollAt to 0 is how these tests make the next Tick poll state at once; Settle
        /// then waits until that call and every callback it queues have run.
        /// </summary>
        static void Poll(Game g) { H.Set(g, "pollAt", 0.0); H.Settle(g); }

        /// <summary>A new player who asks the game's player for friendship (a note for him).</summary>
        static string Asker(Game g, out string name)
        {
            name = H.NewName();
            var tok = (string)H.Api("POST", "/register", Net.NewDictionary("name", name, "pass", "p"))["token"];
            // The request goes to the game player's friend code, which leaves a friend-request
            // note on the server for him. The returned token lets the caller act as the asker
            // afterwards.
            H.Api("POST", "/friend/add", Net.NewDictionary("code", JsonReader.GetString(g.Player, "code")), tok);
            return tok;
        }

        /// <summary>
        /// Masks off the alpha byte so that samples compare against plain 0xRRGGBB values, such as
        /// 0x4A90C8 for water.
        /// </summary>
        static int Rgb(LayerWindow w, int x, int y) { using (var b = w.ToBitmap()) return b.GetPixel(x, y).ToArgb() & 0xFFFFFF; }

        [Fact]
        public void StatePollSyncsHerdToastsNotesAndLanguage() => H.Run(H.NewName(), g =>
        {
            H.Settle(g);
            Assert.Equal(g.Horses.Select(h => (int)JsonReader.GetLong(h, "id")).OrderBy(i => i), g.Actors.Keys.OrderBy(i => i));
            Assert.All(g.Actors.Values, a => Assert.Contains(a.Win.Handle, g.Own));
            Assert.True(H.Get<LayerWindow>(g, "toastWin").Visible);          // the welcome note
            Assert.All(Notes(), n => Assert.True(JsonReader.GetBool(n, "seen")));
            // A friend request and another language on the server; the next poll toasts the note,
            // posts /seen and /lang, and keeps the actors.
            var actors = g.Actors.Values.ToList();
            // The server now holds an unseen note and "en" as the language, both set behind the
            // game's back.
            Asker(g, out var name);
            H.Api("POST", "/lang", Net.NewDictionary("lang", "en"), Net.Token);
            // toastT is raised before polling so that the toast for the new note is still waiting
            // in the queue when it is read below.
            H.Set(g, "toastT", 1000f);
            Poll(g);
            // The same Actor objects survive the poll, so an unchanged herd is not rebuilt.
            Assert.Equal(actors, g.Actors.Values.ToList());
            Assert.Contains(name, H.Get<Queue<string>>(g, "toasts").Single());
            // The poll posted the game's own language, "de", back over the "en" set directly on
            // the server.
            Assert.Equal("de", JsonReader.GetString(Me(Net.Token), "lang"));
            Assert.All(Notes(), n => Assert.True(JsonReader.GetBool(n, "seen")));
        });

        [Fact]
        public void HorsesWalkFollowOpenCardGatherAndHide() => H.Run(H.NewName(), g =>
        {
            var home = g.HomeMon();
            // One second of ticks lets every horse be placed and take some steps before positions
            // are checked.
            H.Wait(g, 1);
            var all = g.Actors.Values.ToList();
            Assert.All(all, a => { Assert.True(a.Win.Visible); Assert.Equal(home.Work.Bottom, a.Y); Assert.InRange(a.X, home.Work.Left, home.Work.Right); });
            // The foal trots after its dam when she grazes far away.
            var foal = all.Single(a => a.Age < 3); var dam = foal.Mother;
            // The dam is put 300 px inside the left edge and set grazing, and the foal is put 300
            // px inside the right edge, standing. Two ticks later it must be trotting left (Face
            // -1) toward her.
            dam.X = home.Work.Left + 300; dam.Act(Anim.Graze, 100);
            foal.X = home.Work.Right - 300; foal.Act(Anim.Stand, 0);
            H.Tick(g); H.Tick(g);
            Assert.Equal(Anim.Trot, foal.Pose);
            Assert.True(foal.X < home.Work.Right - 300 && foal.Face == -1);
            // A water trip drinks at the trough; one that times out on the way only stops.
            var mare = all.First(a => a.Age >= 3 && a != dam);
            // There are two cases. A start 300 px right of the trough must end the trip by
            // standing. A start already at the drinking spot, 22 × Scale left of TroughX, must end
            // it by drinking.
            foreach (var (x, pose) in new[] { (g.TroughX + 300, Anim.Stand), (g.TroughX - 22 * g.Scale, Anim.Drink) })
            {
                // Walk aims at the drinking spot. Mode 3 and StateT 0 are set by hand so that the
                // single tick settles how the trip ends.
                mare.X = x; mare.Walk(g.TroughX - 22 * g.Scale, 1); H.Set(mare, "mode", 3); mare.StateT = 0;
                H.Tick(g);
                Assert.Equal(pose, mare.Pose);
            }
            // Hover marks it, a click opens its card.
            H.Send(foal.Win, 0x0200, 200, 200); Assert.True(foal.Hover);
            H.Send(foal.Win, 0x02A3, 0, 0); Assert.False(foal.Hover);
            H.Click(foal.Win, 200, 200);
            Assert.True(g.Card.Win.Visible);
            Assert.Same(foal, H.Get<Actor>(g.Card, "a"));
            // Call horses from the tray menu gathers them at the cursor.
            Cursor.Position = new Point(900, 500);
            // Item 1 of the tray menu is the Call horses entry. With the cursor at x 900, each
            // horse must land within 150 px of it (750 to 1050) and whinny.
            H.Get<NotifyIcon>(g, "tray").ContextMenuStrip.Items[1].PerformClick();
            Assert.All(all, a => { Assert.InRange(a.X, 750, 1050); Assert.Equal(Anim.Whinny, a.Pose); });
            // A fullscreen video or a logout hides horses and yard.
            H.Set(g, "scanAt", 1e9);
            Desk.FullscreenWin = (IntPtr)1; Desk.FullscreenVideo = true;
            H.Tick(g);
            // The fullscreen flags are cleared right after one tick. The next tick shows the
            // horses again, so hiding follows each tick's state.
            Desk.FullscreenWin = IntPtr.Zero; Desk.FullscreenVideo = false;
            Assert.All(all, a => Assert.False(a.Win.Visible));
            Assert.False(g.Yard.Win.Visible);
            H.Tick(g);
            Assert.All(all, a => Assert.True(a.Win.Visible));
            // A null Player stands for a logout. It is restored afterwards because Stop and the
            // rest of the run expect a player.
            var p = g.Player; g.Player = null;
            H.Tick(g);
            Assert.All(all, a => Assert.False(a.Win.Visible));
            g.Player = p;
        });

        [Fact]
        public void YardDrawsPlayerDataPumpsAndMucks() => H.Run(H.NewName(), g =>
        {
            H.Settle(g); H.Tick(g);
            // The sample points below are in logical yard pixels and are multiplied by s (Scale)
            // to reach window pixels.
            var w = g.Yard.Win; int s = g.Scale, gy = 39;
            var poops = H.Get<List<float>>(g.Yard, "poops");
            Assert.True(w.Visible);
            Assert.Equal(JsonReader.GetLong(g.Player, "poops"), poops.Count);
            // cx is the trough's logical x, measured from the home monitor's work-area left. For
            // example, TroughX 500, Left 0 and Scale 4 give 125.
            int cx = (int)(g.TroughX - g.HomeMon().Work.Left) / s;
            Assert.Equal(0x4A90C8, Rgb(w, cx * s, (gy - 5) * s));                // water
            // A non-zero alpha at 49 left and 16 up from the trough means hay is drawn there.
            Assert.NotEqual(0u, w.Alpha((cx - 49) * s, (gy - 16) * s));          // hay
            // An empty trough and no hay show as such.
            g.Player["trough"] = 0; JsonReader.GetDictionary(g.Player, "stock")["hay"] = 0;
            // Only the local Player was changed, so Dirty forces the redraw that these asserts
            // sample.
            g.Yard.Dirty = true; H.Tick(g);
            Assert.Equal(0x3A2A1E, Rgb(w, cx * s, (gy - 5) * s));
            Assert.Equal(0u, w.Alpha((cx - 49) * s, (gy - 16) * s));
            // A click on the trough pumps it full.
            H.Click(w, cx * s, 30 * s);
            // Pumping until the local trough reads 100 means the server's answer to the pump has
            // been applied.
            H.Pump(g, () => JsonReader.GetLong(g.Player, "trough") == 100);
            H.Settle(g);
            Assert.Equal(0x4A90C8, Rgb(w, cx * s, (gy - 5) * s));
            // A click on a dropping mucks it out.
            int n = poops.Count;
            // If the first dropping lies within 20 logical px of the trough, it is moved to x 300
            // so that the click hits the dropping and not the trough.
            if (Math.Abs(poops[0] - cx) < 20) { poops[0] = 300; g.Yard.Dirty = true; H.Tick(g); }
            Assert.NotEqual(0u, w.Alpha((int)poops[0] * s, (gy - 4) * s));
            H.Click(w, (int)poops[0] * s, (gy - 2) * s);
            // The dropping leaves the local list at the click itself, before the server answers.
            // The server's poop count and the manure stock are checked after Settle.
            Assert.Equal(n - 1, poops.Count);
            H.Settle(g);
            Assert.Equal(n - 1, JsonReader.GetLong(g.Player, "poops"));
            Assert.Equal(1, JsonReader.GetLong(JsonReader.GetDictionary(g.Player, "stock"), "manure"));
        });

        [Fact]
        public void ToastsShowOneAfterAnother() => H.Run(null, g =>
        {
            g.Toast("eins"); g.Toast("zwei");
            H.Tick(g);
            var w = H.Get<LayerWindow>(g, "toastWin"); var q = H.Get<Queue<string>>(g, "toasts");
            var m = g.HomeMon();
            Assert.True(w.Visible);
            // After one tick, "eins" is showing and only "zwei" waits in the queue.
            Assert.Equal(new[] { "zwei" }, q);
            // The toast's bottom-right corner sits 16 px inside the home monitor's work area.
            Assert.Equal((m.Work.Right - 16, m.Work.Bottom - 16), (w.X + w.W, w.Y + w.H));
            H.Wait(g, 2);
            // Two seconds in, "zwei" is still queued, so one toast stays up for longer than that.
            Assert.Single(q);
            H.Pump(g, () => q.Count == 0);
            // The queue empties when "zwei" is taken for display, and the window stays visible
            // until that toast ends too.
            Assert.True(w.Visible);
            H.Pump(g, () => !w.Visible);
        });

        [Fact]
        public void FailedRefreshKeepsStateAndHerd() => H.Run(H.NewName(), g =>
        {
            H.Settle(g);
            var state = g.State; var actors = g.Actors.Values.ToList();
            // Nothing listens on port 1, so the refresh fails to connect.
            g.Set.Server = "http://127.0.0.1:1";
            // The callback fails the test if it runs, which shows that it runs only after a
            // successful load.
            g.Refresh(() => Assert.Fail("then runs only after a load"));
            H.Pump(g, () => g.Menu.Error != null);
            g.Set.Server = H.Url;
            // A failed refresh leaves the same State object, the same actors with their windows,
            // and the logged-in flag.
            Assert.Same(state, g.State);
            Assert.Equal(actors, g.Actors.Values.ToList());
            Assert.All(actors, a => Assert.NotNull(a.Win));
            Assert.True(g.LoggedIn);
        });

        [Fact]
        public void NotesToastThreeOldestNewOnesAndSeenOnlyOnNewIds() => H.Run(H.NewName(), g =>
        {
            H.Settle(g);
            H.Set(g, "toastT", 1000f);
            var q = H.Get<Queue<string>>(g, "toasts"); q.Clear();
            var names = new List<string>();
            // Four askers leave four new notes on the server.
            for (int i = 0; i < 4; i++) { Asker(g, out var nm); names.Add(nm); }
            Poll(g);
            // Only the three oldest notes are toasted, and each toast starts with the asker's
            // name.
            Assert.Equal(names.Take(3), q.Select(t => t.Split(' ')[0]));
            long max = Notes().Max(n => JsonReader.GetLong(n, "id"));
            // lastNote advances to the highest note id even though the fourth note was not
            // toasted.
            Assert.Equal(max, H.Get<long>(g, "lastNote"));
            // Seen notes are not toasted again, even when lastNote is behind.
            q.Clear(); H.Set(g, "lastNote", 0L);
            // With lastNote reset to 0, notes already seen are not toasted again, and lastNote
            // climbs back to the maximum id.
            Poll(g);
            Assert.Empty(q);
            Assert.Equal(max, H.Get<long>(g, "lastNote"));
            // No newer id: neither toast nor /seen.
            Asker(g, out _);
            // The new note's id equals lastNote, so it is not counted as newer. It gets no toast
            // and stays unseen on the server, which shows that /seen follows only ids above
            // lastNote.
            H.Set(g, "lastNote", Notes().Max(n => JsonReader.GetLong(n, "id")));
            Poll(g);
            Assert.Empty(q);
            Assert.Contains(Notes(), n => !JsonReader.GetBool(n, "seen"));
        });

        [Fact]
        public void SyncHerdTakesGuestsDropsVisitorsAndLinksOwnFoals() => H.Run(H.NewName(), g =>
        {
            H.Settle(g);
            var foal = g.Actors.Values.Single(a => a.Age < 3);
            int dam = (int)JsonReader.GetLong(foal.Data, "dam");
            // Only the own foal gets a Mother, namely the actor whose id matches its "dam".
            Assert.Same(g.Actors[dam], foal.Mother);
            Assert.All(g.Actors.Values.Where(a => a != foal), a => Assert.Null(a.Mother));
            // A friend sends her foal and its dam to visit; our dam visits her.
            var tb = Asker(g, out _);
            long bid = JsonReader.GetLong(Me(tb), "id"), me = JsonReader.GetLong(g.Player, "id");
            H.Api("POST", "/friend/accept", Net.NewDictionary("id", bid), Net.Token);
            var bh = JsonReader.GetList(St(tb), "horses");
            var bFoal = bh.Single(h => JsonReader.GetFloat(h, "age") < 3);
            foreach (var h in new[] { JsonReader.GetLong(bFoal, "dam"), JsonReader.GetLong(bFoal, "id") })
                H.Api("POST", "/visit", Net.NewDictionary("horse", h, "friend", me), tb);
            // The friend's foal and its dam come to visit the game player, while the game player's
            // dam visits the friend.
            H.Api("POST", "/visit", Net.NewDictionary("horse", dam, "friend", bid), Net.Token);
            var gone = g.Actors[dam]; var hw = gone.Win.Handle;
            Poll(g);
            // The visiting dam's actor is dropped: it leaves the dictionary, its window is
            // disposed and released from Own, and the foal's Mother link is cleared.
            Assert.False(g.Actors.ContainsKey(dam));
            Assert.Null(gone.Win);
            Assert.DoesNotContain(hw, g.Own);
            Assert.Null(foal.Mother);
            var guest = g.Actors[(int)JsonReader.GetLong(bFoal, "id")];
            Assert.True(guest.Guest);
            // The guest foal is marked Guest and gets no Mother, even though its dam visits
            // alongside it.
            Assert.Null(guest.Mother);
            Assert.Contains(guest.Win.Handle, g.Own);
            // Three own horses, minus the dam that went visiting, plus the two guests, give four
            // actors.
            Assert.Equal(4, g.Actors.Count);
        });

        [Fact]
        public void ScaleFollowsMonitorHeightUnlessSet() => H.Run(null, g =>
        {
            // The "scale=4" setting passed to Run fixes Scale at 4 and UiScale at 2.
            Assert.Equal((4, 2), (g.Scale, g.UiScale));
            // A Scale setting of 0 lets ComputeScale derive both values from the monitor height:
            // 1080 gives 3 and 2, and 2160 gives 5 and 3.
            g.Set.Scale = 0;
            var mons = Desk.Mons;
            try
            {
                foreach (var (h, s, m) in new[] { (1080, 3, 2), (2160, 5, 3) })
                {
                    Desk.Mons = new List<Monitor> { new Monitor { Bounds = new Rectangle(0, 0, 1920, h) } };
                    g.ComputeScale();
                    Assert.Equal((s, m), (g.Scale, g.UiScale));
                }
            }
            finally { Desk.Mons = mons; }
        }, "scale=4");
    }
}
