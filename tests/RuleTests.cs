/*
 * The rules the jobs rest on below the pages: JsonReader's tolerance, Net's error paths, a
 * button's hit and disabled state, and Wrap's measured height.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Maneside;
using Xunit;

namespace Maneside.Tests
{
    /// <summary>
    /// These tests run mostly without a started Game. Only Net needs Game.Instance, because it
    /// reads the server address from its settings.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void JsonReaderToleratesMissingKeysAndMixedNumbers()
        {
            // The JSON mixes an int, a float, a numeric string, a number beyond Int32, a bool, a
            // list mixing an object and a number, and a nested object.
            var d = (Dictionary<string, object>)Net.Json.DeserializeObject("{\"a\":5,\"b\":2.6,\"c\":\"7\",\"big\":12345678901,\"t\":true,\"l\":[{\"x\":1},2],\"m\":{\"n\":1}}");
            Assert.Equal(5, JsonReader.GetLong(d, "a"));
            // 2.6 rounds to 3 instead of being truncated.
            Assert.Equal(3, JsonReader.GetLong(d, "b"));
            Assert.Equal(2.6f, JsonReader.GetFloat(d, "b"), 3);
            Assert.Equal(7, JsonReader.GetLong(d, "c"));
            Assert.Equal(12345678901L, JsonReader.GetLong(d, "big"));
            Assert.Equal(5f, JsonReader.GetFloat(d, "a"));
            Assert.True(JsonReader.GetBool(d, "t"));
            // A non-zero number reads as true.
            Assert.True(JsonReader.GetBool(d, "a"));
            // GetList keeps only the dictionary entries, so [{"x":1},2] yields one, and a non-list
            // value yields an empty list.
            Assert.Single(JsonReader.GetList(d, "l"));
            Assert.Empty(JsonReader.GetList(d, "m"));
            Assert.Equal(1, JsonReader.GetLong(JsonReader.GetDictionary(d, "m"), "n"));
            // Missing keys and a null dictionary, as GetDictionary's results are passed on.
            var none = JsonReader.GetDictionary(d, "zz");
            Assert.Null(none);
            // The getters accept a null dictionary and return "", 0 or an empty list.
            Assert.Equal("", JsonReader.GetString(none, "x"));
            Assert.Equal(0, JsonReader.GetLong(none, "x"));
            Assert.Equal(0f, JsonReader.GetFloat(d, "zz"));
            Assert.False(JsonReader.GetBool(d, "zz"));
            Assert.False(JsonReader.Has(d, "zz"));
            Assert.Empty(JsonReader.GetList(none, "l"));
            Assert.Equal("5", JsonReader.GetString(d, "a"));
        }

        static (Dictionary<string, object> r, string err) Call(string server, string method, string path, Dictionary<string, object> body = null)
        {
            // A fresh Game is made Instance so that Net picks up the given server. The loop runs
            // Net.Ui's queued callbacks itself, because no harness tick drives them here, and
            // gives up after 20 seconds.
            Game.Instance = new Game();
            Game.Instance.Set.Server = server;
            Dictionary<string, object> r = null; string err = null; bool done = false;
            Net.Call(method, path, body, (a, b) => { r = a; err = b; done = true; });
            var sw = Stopwatch.StartNew();
            while (!done && sw.Elapsed.TotalSeconds < 20)
                if (Net.Ui.TryDequeue(out var u)) u(); else Thread.Sleep(10);
            Assert.True(done);
            return (r, err);
        }

        [Fact]
        public void NetErrorPaths()
        {
            string name = H.NewName();
            H.Api("POST", "/register", Net.NewDictionary("name", name, "pass", "p", "lang", "en"));
            try
            {
                Net.Token = "unbekannt";
                var unauthorized = Call(H.Url, "GET", "/state");
                Assert.Null(unauthorized.r);
                // An unknown token comes back as the error "401" with no result.
                Assert.Equal("401", unauthorized.err);
                // Other failures carry the server's own message.
                Net.Token = null;
                var wrong = Call(H.Url, "POST", "/login", Net.NewDictionary("name", name, "pass", "x", "lang", "en"));
                Assert.Null(wrong.r);
                Assert.False(string.IsNullOrEmpty(wrong.err));
                // A wrong password yields the server's own non-empty message, which differs from
                // "401".
                Assert.NotEqual("401", wrong.err);
                var ok = Call(H.Url, "POST", "/login", Net.NewDictionary("name", name, "pass", "p", "lang", "en"));
                Assert.Null(ok.err);
                Assert.NotEqual("", JsonReader.GetString(ok.r, "token"));
                // Nothing listens on port 1.
                var gone = Call("http://127.0.0.1:1", "GET", "/tack");
                Assert.Null(gone.r);
                Assert.False(string.IsNullOrEmpty(gone.err));
                // Busy falls back to 0 even after a failed connection.
                Assert.Equal(0, Net.Busy);
            }
            finally { Net.Token = null; Game.Instance = null; }
        }

        [Fact]
        public void ButtonTakesOnePressAndDisabledSwallowsIt()
        {
            // The cursor is at (15, 15) with a click pending.
            var u = new Widgets { P = new Pixmap(100, 60), Cx = 15, Cy = 15, Clicked = true };
            // A button spanning x 40 to 70 misses the cursor, returns false and leaves the click
            // pending.
            Assert.False(u.Button(40, 10, 30, 20, "Nein", Palette.Green));      // press elsewhere
            Assert.True(u.Clicked);
            // A button spanning x 10 to 40 contains the cursor, returns true and consumes the
            // click, so the repeated call returns false.
            Assert.True(u.Button(10, 10, 30, 20, "Ja", Palette.Green));
            Assert.False(u.Button(10, 10, 30, 20, "Ja", Palette.Green));       // used up
            u.Clicked = true;
            // A disabled button under the cursor returns false but still consumes the click.
            Assert.False(u.Button(10, 10, 30, 20, "Aus", Palette.Green, enabled: false));
            Assert.False(u.Clicked);
        }

        [Fact]
        public void WrapMeasuresOnASmallPixmap()
        {
            // The pixmap is only 10 px high, while the text needs at least three lines. Wrap still
            // reports the full height: line count × LineHeight.
            var p = new Pixmap(230, 10);
            string s = "Bella hat Durst. Der Wassertrog ist fast leer – fülle ihn bald wieder auf, sonst wird sie unruhig.";
            int h = Font.Wrap(p, s, 0, 0, 196, 0, 1, false);
            Assert.Equal(Font.Lines(s, 196).Count * Font.LineHeight, h);
            Assert.True(h >= 3 * Font.LineHeight);
            foreach (var line in Font.Lines(s, 196)) Assert.True(Font.Width(line) <= 196);
            // Text that fits on one line measures a single LineHeight.
            Assert.Equal(Font.LineHeight, Font.Wrap(p, "kurz", 0, 0, 196, 0));
        }
    }
}
