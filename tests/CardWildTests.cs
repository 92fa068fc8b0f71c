/*
 * Jobs 5 and 12: the horse card (need bars, care buttons, the link into the studbook, a guest's
 * pet) and the wild horse (poll, gallop, encounter window with lasso throws and trust, tame);
 * then the encounter's other stages: misses, stress and closing lead to flight or back to the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Maneside;
using Xunit;

namespace Maneside.Tests
{
    public class CardWildTests
    {
        static Dictionary<string, object> St(string tok) => H.Api("GET", "/state", null, tok);
        static Dictionary<string, object> Needs(string tok, long id) =>
            JsonReader.GetDictionary(JsonReader.GetList(St(tok), "horses").Single(h => JsonReader.GetLong(h, "id") == id), "needs");
        static void Poll(Game g) { H.Set(g, "pollAt", 0.0); H.Settle(g); }

        /// <summary>A click at logical (x, y) of a window drawn at g.UiScale.</summary>
        static void Tap(Game g, LayerWindow w, int x, int y) => H.Click(w, x * g.UiScale + g.UiScale / 2, y * g.UiScale + g.UiScale / 2);

        /// <summary>The filled length of need bar `row` on the card (fill starts at x 23, 96 wide).</summary>
        static int Fill(Game g, int row)
        {
            using (var b = g.Card.Win.ToBitmap())
            {
                int y = (48 + 12 * row) * g.UiScale, c = b.GetPixel(23 * g.UiScale, y).ToArgb(), n = 0;
                while (n < 96 && b.GetPixel((23 + n) * g.UiScale, y).ToArgb() == c) n++;
                return n;
            }
        }

        [Fact]
        public void CardShowsNeedsCaresAndLinksToStudbook() => H.Run(H.NewName(), g =>
        {
            H.Settle(g);
            var mare = g.Actors.Values.Single(a => a.Age >= 3 && JsonReader.GetLong(a.Data, "sex") == 0);
            H.Click(mare.Win, 200, 200);
            Assert.True(g.Card.Win.Visible);
            Assert.Equal(77, Fill(g, 0));                                  // hunger 80
            // Brush, hooves, pet (the strip under the title) and hay from stock.
            foreach (var (x, y) in new[] { (30, 155), (100, 155), (100, 34), (25, 130) }) { Tap(g, g.Card.Win, x, y); H.Settle(g); }
            var n = Needs(Net.Token, mare.Id);
            Assert.Equal((100L, 100L, 86L, 55L), (JsonReader.GetLong(n, "hunger"), JsonReader.GetLong(n, "clean"), JsonReader.GetLong(n, "mood"), JsonReader.GetLong(n, "bond")));
            Assert.Equal(9, JsonReader.GetLong(JsonReader.GetDictionary(g.Player, "stock"), "hay"));
            Assert.Equal((508L, 16L), (JsonReader.GetLong(g.Player, "coins"), JsonReader.GetLong(g.Player, "careLeft")));
            Assert.Equal(96, Fill(g, 0));
            // The hooves button now waits; a click on it sends nothing.
            Tap(g, g.Card.Win, 100, 155); H.Settle(g);
            Assert.Equal(16, JsonReader.GetLong(g.Player, "careLeft"));
            // More opens the horse in the studbook, closing a dialog left open for another horse.
            H.Set(g.Menu, "dlg", "dealer");
            Tap(g, g.Card.Win, 170, 155);
            Assert.False(g.Card.Win.Visible);
            Assert.True(g.Menu.Visible);
            Assert.Equal((1, 0, mare.Id, null), (H.Get<int>(g.Menu, "tab"), H.Get<int>(g.Menu, "sub"), H.Get<int>(g.Menu, "sel"), H.Get<string>(g.Menu, "dlg")));
        });

        [Fact]
        public void GuestCardOnlyPetsThroughGuestCare() => H.Run(H.NewName(), g =>
        {
            H.Settle(g);
            var name = H.NewName();
            var tb = (string)H.Api("POST", "/register", Net.NewDictionary("name", name, "pass", "p"))["token"];
            H.Api("POST", "/friend/add", Net.NewDictionary("code", JsonReader.GetString(g.Player, "code")), tb);
            long bid = JsonReader.GetLong(JsonReader.GetDictionary(St(tb), "me"), "id");
            H.Api("POST", "/friend/accept", Net.NewDictionary("id", bid), Net.Token);
            long hid = JsonReader.GetLong(JsonReader.GetList(St(tb), "horses").First(h => JsonReader.GetBool(h, "adult")), "id");
            H.Api("POST", "/visit", Net.NewDictionary("horse", hid, "friend", JsonReader.GetLong(g.Player, "id")), tb);
            Poll(g);
            var guest = g.Actors[(int)hid];
            H.Click(guest.Win, 200, 200);
            Assert.True(g.Card.Win.Visible);
            long mood = JsonReader.GetLong(Needs(tb, hid), "mood"), care = JsonReader.GetLong(g.Player, "careLeft");
            Tap(g, g.Card.Win, 30, 155); H.Settle(g);                      // where Brush is on an own card
            Tap(g, g.Card.Win, 100, 90); H.Settle(g);                      // Pet
            Assert.Equal(mood + 8, JsonReader.GetLong(Needs(tb, hid), "mood"));
            Assert.Equal(care, JsonReader.GetLong(g.Player, "careLeft"));
            Assert.True(g.Card.Win.Visible);
        });

        /// <summary>Buys a lasso, polls /wild at once and returns the wild horse once it runs.</summary>
        static Actor Spawn(Game g, bool lasso = true)
        {
            if (lasso) H.Api("POST", "/buy", Net.NewDictionary("item", "lasso"), Net.Token);
            Poll(g);
            H.Set(g.Wild, "pollAt", 0.0);
            H.Pump(g, () => H.Get<Actor>(g.Wild, "a") != null);
            return H.Get<Actor>(g.Wild, "a");
        }

        static LayerWindow Win(Game g) => H.Get<LayerWindow>(g.Wild, "win");
        static int Stage(Game g) => H.Get<int>(g.Wild, "stage");

        /// <summary>Throws the lasso with the ring at the given phase (0 is the middle of the zone).</summary>
        static void Throw(Game g, float ring) { H.Set(g.Wild, "ring", ring); Tap(g, Win(g), 80, 150); }

        /// <summary>Feeds sugar with the ears forward or pinned.</summary>
        static void Sugar(Game g, bool ears) { H.Set(g.Wild, "ears", ears ? 1f : 0f); H.Set(g.Wild, "earT", 100f); Tap(g, Win(g), 50, 156); }

        [Fact]
        public void WildHorseGallopsAndIsTamedWithLassoAndSugar() => H.Run(H.NewName(), g =>
        {
            var w = Spawn(g);
            Assert.Contains(w.Win.Handle, g.Own);
            float x = w.X;
            H.Wait(g, 0.3);
            Assert.NotEqual(x, w.X);
            Assert.Equal((Anim.Gallop, g.HomeMon().Work.Bottom), (w.Pose, (int)w.Y));
            H.Click(w.Win, 200, 200);
            Assert.True(Win(g).Visible);
            for (int i = 0; i < 3; i++) Throw(g, 0);
            Assert.Equal(2, Stage(g));
            for (int i = 0; i < 5; i++) Sugar(g, true);
            Assert.Equal(1f, H.Get<float>(g.Wild, "trust"));
            H.Pump(g, () => H.Get<Actor>(g.Wild, "a") == null);
            H.Settle(g);
            Assert.False(Win(g).Visible);
            Assert.Equal(4, g.Horses.Count);
            Assert.Equal(0, JsonReader.GetLong(JsonReader.GetDictionary(g.Player, "stock"), "sugar"));
        });

        [Fact]
        public void WildEncounterStressCloseAndMissesEndInFlight() => H.Run(H.NewName(), g =>
        {
            // Without a lasso a click opens nothing.
            var w = Spawn(g, false);
            H.Click(w.Win, 200, 200);
            Assert.False(Win(g).Visible);
            H.Api("POST", "/buy", Net.NewDictionary("item", "lasso"), Net.Token); Poll(g);
            H.Click(w.Win, 200, 200);
            // Closing during the throws returns the horse to its run; a new click starts them
            // afresh, the ring at its first speed.
            Throw(g, 0); Throw(g, (float)Math.PI / 2);
            Tap(g, Win(g), 247, 10);
            Assert.Equal(0, Stage(g));
            Assert.False(Win(g).Visible);
            H.Click(w.Win, 200, 200);
            Assert.Equal((1, 0, 0, 1.2f), (Stage(g), H.Get<int>(g.Wild, "hits"), H.Get<int>(g.Wild, "miss"), H.Get<float>(g.Wild, "ringV")));
            for (int i = 0; i < 3; i++) Throw(g, 0);
            // Soft talk raises trust; sugar with pinned ears stresses the horse into flight.
            Tap(g, Win(g), 150, 156);
            H.Wait(g, 0.5);
            Assert.InRange(H.Get<float>(g.Wild, "trust"), 0.11f, 0.5f);
            for (int i = 0; i < 3; i++) Sugar(g, false);
            H.Tick(g);
            Assert.Equal(4, Stage(g));
            // Closing after the flight removes the horse and reports it.
            Tap(g, Win(g), 247, 10); H.Settle(g);
            Assert.Null(H.Get<Actor>(g.Wild, "a"));
            Assert.False(Win(g).Visible);
            Assert.Null(H.Api("GET", "/wild", null, Net.Token)["wild"]);
            // Three misses on the next horse end in flight; "Too bad" removes it.
            H.Call(g.Wild, "Spawn", Net.NewDictionary("id", "w0", "left", 60), 0.0);
            w = H.Get<Actor>(g.Wild, "a");
            H.Click(w.Win, 200, 200);
            Throw(g, 0); Throw(g, (float)Math.PI / 2); Throw(g, (float)Math.PI / 2);
            Assert.Equal(1, Stage(g));
            Throw(g, (float)Math.PI / 2);
            Assert.Equal(4, Stage(g));
            Tap(g, Win(g), 80, 150); H.Settle(g);
            Assert.Null(H.Get<Actor>(g.Wild, "a"));
            Assert.False(Win(g).Visible);
        });
    }
}
