/*
 * Jobs 9, 10 and 11: the shop (feed, upgrades, slots, manure, the horse market and the auction
 * house with the item auction dialog), the friends page (add by code, accept, gift, a friend's
 * herd, remove, the show sub-tab) and the settings page (language, horse size, autostart, log
 * out, and the language read again at the next start).
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maneside;
using Xunit;

namespace Maneside.Tests
{
    public class ShopFriendsTests
    {
        /// <summary>
        /// Me reads the server's "me" record through the API with the given token, so assertions
        /// check the server state and not only the client's copy in g.Player.
        /// </summary>
        static Dictionary<string, object> Me(string tok) => JsonReader.GetDictionary(H.Api("GET", "/state", null, tok), "me");
        static long Stock(string tok, string k) => JsonReader.GetLong(JsonReader.GetDictionary(Me(tok), "stock"), k);
        /// <summary>
        /// NewPlayer registers a second account straight through the API under a fresh name and
        /// returns its token, so each test's other players never clash with earlier runs.
        /// </summary>
        static string NewPlayer(out string name)
        {
            name = H.NewName();
            return (string)H.Api("POST", "/register", Net.NewDictionary("name", name, "pass", "p"))["token"];
        }
        /// <summary>
        /// Every test reaches a page through Go: TestGo switches to the tab and sub-tab, then
        /// H.Settle, H.Tick and H.Settle run in that order before any click.
        /// </summary>
        static void Go(Game g, int tab, int sub) { g.Menu.TestGo(tab, sub); H.Settle(g); H.Tick(g); H.Settle(g); }

        [Fact]
        public void ShopBuysFeedUpgradeSlotsAndSellsManure() => H.Run(H.NewName(), g =>
        {
            // Two manure are added on the server first, and g.Refresh afterwards lets the client
            // pick up that change before the shop opens.
            H.Api("POST", "/muck", Net.NewDictionary("n", 2), Net.Token);
            H.Settle(g); g.Refresh(); Go(g, 2, 0);
            H.ClickMenu(g, 480, 104);                    // hay +1 (2 coins)
            H.Settle(g);
            // Hay reads 11 after buying one, and the gift test below sees 10 + 3 = 13, so a new
            // player holds 10 hay.
            Assert.Equal(11, Stock(Net.Token, "hay"));
            H.ClickMenu(g, 100, 272);                    // sell manure, 2 × 2
            H.Settle(g);
            Assert.Equal(0, Stock(Net.Token, "manure"));
            Go(g, 2, 2);
            H.ClickMenu(g, 540, 180);                    // lasso, 150
            H.Settle(g);
            H.ClickMenu(g, 540, 220);                    // pasture +2, 300
            H.Settle(g);
            Assert.Equal(1, Stock(Net.Token, "lasso"));
            // Seven slots after the pasture upgrade adds two means the account had five before.
            Assert.Equal(7, JsonReader.GetLong(g.Player, "slots"));
            // The expected total traces every step: 500 − 2 for hay + 4 for manure − 150 for the
            // lasso − 300 for the pasture = 52.
            Assert.Equal(500 - 2 + 4 - 150 - 300, JsonReader.GetLong(g.Player, "coins"));
            // An owned upgrade shows no button any more: the same click buys nothing.
            H.ClickMenu(g, 540, 180); H.Settle(g);
            Assert.Equal(52, JsonReader.GetLong(g.Player, "coins"));
        });

        [Fact]
        public void MarketBuyAndAuctionBidCreateCancel() => H.Run(H.NewName(), g =>
        {
            var tb = NewPlayer(out var seller);
            // The seller's herd is searched for the first horse with sex 1 that is adult, and that
            // horse is put on the market.
            var stallion = JsonReader.GetList(H.Api("GET", "/state", null, tb), "horses").First(h => JsonReader.GetLong(h, "sex") == 1 && JsonReader.GetBool(h, "adult"));
            H.Api("POST", "/market/sell", Net.NewDictionary("horse", JsonReader.GetLong(stallion, "id"), "price", 40), tb);
            H.Api("POST", "/auction/create", Net.NewDictionary("item", "blanket_blue", "start", 20, "hours", 1), tb);
            Go(g, 2, 4);
            H.ClickMenu(g, 540, 116);                    // the newest listing: the seller's stallion
            H.Settle(g);
            // The count of 4 includes the bought horse, and the next line checks that it is the
            // seller's stallion by its id.
            Assert.Equal(4, g.Horses.Count);
            Assert.Contains(g.Horses, h => JsonReader.GetLong(h, "id") == JsonReader.GetLong(stallion, "id"));
            // The seller's 540 is 500 plus the full price of 40, so the shown sale takes no fee.
            Assert.Equal(540, JsonReader.GetLong(Me(tb), "coins"));
            Go(g, 2, 5);
            H.ClickMenu(g, 430, 116);                    // bid the minimum on the first lot
            H.Settle(g);
            var lot = JsonReader.GetList(H.Api("GET", "/auction", null, Net.Token), "items").First();
            Assert.True(JsonReader.GetBool(lot, "leading"));
            // 500 − 40 for the stallion − 20 for the minimum bid: the bid equals the lot's start
            // price and is taken from the coins at once.
            Assert.Equal(500 - 40 - 20, JsonReader.GetLong(g.Player, "coins"));
            // Storage: auction the red halter through the dialog, then cancel it on the auction page.
            Go(g, 2, 3);
            H.ClickMenu(g, 540, 118);
            // This click opens the auctionItem dialog instead of listing the item directly, so the
            // next click confirms inside it.
            Assert.Equal("auctionItem", H.Get<string>(g.Menu, "dlg"));
            H.ClickMenu(g, 300, 246);
            H.Settle(g);
            var mine = JsonReader.GetList(H.Api("GET", "/auction", null, Net.Token), "items").Single(l => JsonReader.GetBool(l, "mine"));
            Assert.Equal(("halter_red", 50L), (JsonReader.GetString(mine, "item"), JsonReader.GetLong(mine, "start")));
            // The halter stock drops to 0 while the lot is listed, and after the cancel below it
            // is back to 1.
            Assert.Equal(0, Stock(Net.Token, "halter_red"));
            Go(g, 2, 5);
            H.ClickMenu(g, 540, 176);                    // Cancel on the second lot, ours
            H.Settle(g);
            Assert.DoesNotContain(JsonReader.GetList(H.Api("GET", "/auction", null, Net.Token), "items"), l => JsonReader.GetBool(l, "mine"));
            Assert.Equal(1, Stock(Net.Token, "halter_red"));
        });

        [Fact]
        public void FriendsAddAcceptGiftViewHerdRemoveAndShow() => H.Run(H.NewName(), g =>
        {
            var tb = NewPlayer(out var nb);
            var tc = NewPlayer(out var nc);
            // nc sends a request to the test player by its friend code; this is the request
            // accepted further down.
            H.Api("POST", "/friend/add", Net.NewDictionary("code", JsonReader.GetString(g.Player, "code")), tc);
            Go(g, 3, 0);
            // The first click selects the code field, then tb's friend code is typed into the menu
            // window.
            H.ClickMenu(g, 440, 96); H.Type(g.Menu.Win, JsonReader.GetString(Me(tb), "code"));
            H.ClickMenu(g, 540, 96);                     // Add
            H.Settle(g);
            // The add leaves a pending entry in tb's list, not a friendship.
            Assert.Contains(JsonReader.GetList(H.Api("GET", "/friends", null, tb), "pending"), r => JsonReader.GetString(r, "name") == JsonReader.GetString(g.Player, "name"));
            H.Tick(g); H.Settle(g);
            H.ClickMenu(g, 550, 126);                    // Accept nc's request
            H.Settle(g); H.Tick(g); H.Settle(g);
            var fr = H.Get<Dictionary<string, object>>(g.Menu, "friends");
            // After the accept only nc is in the list; the request to tb is still pending and does
            // not appear there.
            Assert.Equal(nc, JsonReader.GetString(JsonReader.GetList(fr, "list").Single(), "name"));
            H.ClickMenu(g, 457, 146);                    // gift 3 hay
            H.Settle(g);
            Assert.Equal(13, Stock(tc, "hay"));
            // One gift of 3 hay leaves giftsLeft at 2.
            Assert.Equal(2, JsonReader.GetLong(Me(Net.Token), "giftsLeft"));
            H.Tick(g); H.Settle(g);
            H.ClickMenu(g, 148, 155);                    // View herd
            H.Settle(g); H.Tick(g); H.Settle(g);
            var fh = H.Get<Dictionary<string, object>>(g.Menu, "friendHerd");
            Assert.Equal(nc, JsonReader.GetString(fh, "name"));
            // nc is a new player, and the friend's herd shows 3 horses.
            Assert.Equal(3, JsonReader.GetList(fh, "horses").Count);
            H.ClickMenu(g, 50, 98);                      // Back
            H.Tick(g);
            H.ClickMenu(g, 205, 153);                    // remove
            H.Settle(g);
            Assert.Empty(JsonReader.GetList(H.Api("GET", "/friends", null, Net.Token), "list"));
            Go(g, 3, 1);
            // The show sub-tab has loaded a show with a non-empty week value.
            Assert.NotEqual("", JsonReader.GetString(H.Get<Dictionary<string, object>>(g.Menu, "show"), "week"));
        });

        [Fact]
        public void SettingsLanguageSizeAutostartLogoutAndRestart() => H.Run(H.NewName(), g =>
        {
            Go(g, 4, 0);
            H.ClickMenu(g, 270, 78);                     // English
            H.Settle(g);
            Assert.True(Localization.English);
            // The language switch changes both the client flag and the lang stored on the server.
            Assert.Equal("en", JsonReader.GetString(Me(Net.Token), "lang"));
            H.ClickMenu(g, 325, 138);                    // 4×
            // Horse size 4 is set in the settings and on the game, and the next line checks that
            // each actor took the new scale.
            Assert.Equal((4, 4), (g.Set.Scale, g.Scale));
            Assert.All(g.Actors.Values, a => Assert.Equal(4, a.Scale));
            H.ClickMenu(g, 230, 168); Assert.True(g.Set.Autostart);
            // A second click toggles autostart back off.
            H.ClickMenu(g, 230, 168); Assert.False(g.Set.Autostart);
            var file = File.ReadAllLines(Path.Combine(Settings.Folder, "settings.txt"));
            // The settings file is written as key=value lines, so the new language and scale can
            // be read back as whole lines.
            Assert.Contains("lang=en", file); Assert.Contains("scale=4", file);
            H.ClickMenu(g, 80, 256);                     // Log out
            H.Settle(g);
            Assert.False(g.LoggedIn);
            Assert.Empty(g.Actors);
            // Logging out clears the login state and the actors and deletes the saved token file.
            Assert.False(File.Exists(Path.Combine(Settings.Folder, "token")));
            // The next start reads the language from the file.
            Localization.English = false;
            var g2 = new Game(); Game.Instance = g2; H.Call(g2, "Start");
            // The finally block stops g2 and puts g back as Game.Instance even when an assertion
            // fails.
            try { Assert.Equal("en", g2.Set.Lang); Assert.True(Localization.English); Assert.Equal(4, g2.Scale); }
            finally { H.Stop(g2); Game.Instance = g; }
        });
    }
}
