/*
 * Jobs 7 and 8: the herd page (thumbnails, pump, muck out) and the studbook's sub-tabs with their
 * buttons: gene test, breeding with the foal calculator, taking off tack, listing on the market
 * and withdrawing, the rename and the dealer dialogs, which alone take a press over the page.
 */
using System.Collections.Generic;
using System.Linq;
using Maneside;
using Xunit;

namespace Maneside.Tests
{
    public class BookTests
    {
        static Dictionary<string, object> Horse(Game g, long id) => g.Horses.FirstOrDefault(h => JsonReader.GetLong(h, "id") == id);
        static void Press(Game g, int x, int y) { H.ClickMenu(g, x, y); H.Settle(g); H.Tick(g); }

        [Fact]
        public void HerdPageShowsThumbnailsPumpsAndMucks() => H.Run(H.NewName(), g =>
        {
            g.Menu.TestGo(0, 0); g.Menu.Show(); H.Settle(g);
            Assert.Equal(3, H.Get<Dictionary<string, Pixmap>>(g.Menu, "thumbs").Count);
            long poops = JsonReader.GetLong(g.Player, "poops");
            Press(g, 130, 76);                                   // Pump
            Assert.Equal(100, JsonReader.GetLong(g.Player, "trough"));
            Press(g, 200, 89);                                   // Muck out
            Assert.Equal(0, JsonReader.GetLong(g.Player, "poops"));
            Assert.Equal(poops, JsonReader.GetLong(JsonReader.GetDictionary(g.Player, "stock"), "manure"));
            // With three rows, a press on the notes strip over the cut-off third row opens nothing.
            g.Horses = Enumerable.Repeat(g.Horses, 3).SelectMany(l => l).ToList();
            H.ClickMenu(g, 80, 390);
            Assert.Equal(0, H.Get<int>(g.Menu, "tab"));
        });

        [Fact]
        public void StudbookTestsBreedsTradesRenamesAndSells() => H.Run(H.NewName(), g =>
        {
            var mare = g.Horses.First(h => JsonReader.GetLong(h, "sex") == 0 && JsonReader.GetFloat(h, "age") >= 3);
            var stallion = g.Horses.First(h => JsonReader.GetLong(h, "sex") == 1 && JsonReader.GetFloat(h, "age") >= 3);
            long id = JsonReader.GetLong(mare, "id"), coins = JsonReader.GetLong(g.Player, "coins");
            g.Menu.OpenHorse((int)id); H.Settle(g); H.Tick(g);
            Assert.Equal(id, JsonReader.GetLong(H.Get<Dictionary<string, object>>(g.Menu, "horseInfo"), "id"));
            // Genes: the gene test costs 25.
            g.Menu.TestGo(1, 1); H.Tick(g);
            Press(g, 200, 265);
            Assert.Equal(coins - 25, JsonReader.GetLong(g.Player, "coins"));
            // Breeding: pick the stallion, the foal calculator, breed.
            g.Menu.TestGo(1, 3); H.Tick(g);
            Press(g, 200, 237);
            Assert.Equal(JsonReader.GetLong(stallion, "id"), H.Get<int>(g.Menu, "breedPick"));
            Press(g, 460, 225);
            Assert.NotEmpty(H.Get<List<Dictionary<string, object>>>(g.Menu, "odds"));
            // Another horse shows neither the mare's odds nor her details.
            H.Set(g.Menu, "sel", (int)JsonReader.GetLong(stallion, "id")); g.Menu.Dirty = true; H.Tick(g);
            Assert.Null(H.Get<List<Dictionary<string, object>>>(g.Menu, "odds"));
            Assert.Null(H.Get<Dictionary<string, object>>(g.Menu, "horseInfo"));
            H.Set(g.Menu, "sel", (int)id); H.Settle(g);
            Press(g, 200, 395);
            Assert.True(JsonReader.Has(Horse(g, id), "pregLeft"));
            // Trade: take off the tack (a new thumbnail, cached while the data stays), list on
            // the market, withdraw.
            g.Menu.TestGo(1, 5); H.Tick(g);
            var thumbs = H.Get<Dictionary<string, Pixmap>>(g.Menu, "thumbs"); int n = thumbs.Count;
            Press(g, 200, 252);
            Assert.Empty(JsonReader.GetDictionary(Horse(g, id), "deco"));
            Assert.Equal(n + 1, thumbs.Count);
            H.Wait(g, 1.2);
            Assert.Equal(n + 1, thumbs.Count);
            Press(g, 320, 224);
            Assert.True(JsonReader.GetBool(Horse(g, id), "selling"));
            Press(g, 200, 240);
            Assert.False(JsonReader.GetBool(Horse(g, id), "selling"));
            // Rename dialog.
            string name = JsonReader.GetString(mare, "name");
            H.ClickMenu(g, 400, 140); H.Type(g.Menu.Win, "ina");
            Press(g, 200, 240);
            Assert.Equal(name + "ina", JsonReader.GetString(Horse(g, id), "name"));
            // Dealer dialog for the stallion.
            H.Set(g.Menu, "sel", (int)JsonReader.GetLong(stallion, "id")); H.Tick(g);
            coins = JsonReader.GetLong(g.Player, "coins");
            H.ClickMenu(g, 200, 278);
            Assert.Equal("dealer", H.Get<string>(g.Menu, "dlg"));
            Press(g, 200, 240);
            Assert.Null(Horse(g, JsonReader.GetLong(stallion, "id")));
            Assert.Equal(2, g.Horses.Count);
            Assert.True(JsonReader.GetLong(g.Player, "coins") > coins);
        });

        [Fact]
        public void DialogButtonOverPageButtonRunsOnlyTheDialog() => H.Run(H.NewName(), g =>
        {
            var mare = g.Horses.First(h => JsonReader.GetLong(h, "sex") == 0 && JsonReader.GetFloat(h, "age") >= 3);
            long id = JsonReader.GetLong(mare, "id");
            g.Menu.OpenHorse((int)id); H.Settle(g);
            g.Menu.TestGo(1, 5); H.Tick(g);
            Press(g, 200, 252);                                  // Remove all
            // The dealer dialog's Cancel lies over the page's auction button.
            Press(g, 200, 278);
            Press(g, 440, 248);
            Assert.Null(H.Get<string>(g.Menu, "dlg"));
            Assert.False(JsonReader.GetBool(Horse(g, id), "auction"));
            // The rename dialog's Save lies over the market listing's withdraw button.
            Press(g, 320, 224);
            H.ClickMenu(g, 400, 140); H.Type(g.Menu.Win, "ina");
            Press(g, 310, 241);
            Assert.Null(H.Get<string>(g.Menu, "dlg"));
            Assert.Equal(JsonReader.GetString(mare, "name") + "ina", JsonReader.GetString(Horse(g, id), "name"));
            Assert.True(JsonReader.GetBool(Horse(g, id), "selling"));
        });
    }
}
