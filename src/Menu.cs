/*
 * Runs the game's main window as an immediate-mode interface. Every Draw builds a fresh 620×420
 * pixmap, paints the title bar, the tabs and the active page, and reacts to clicks while it
 * paints, because calls such as u.Button both draw and return whether they were clicked. Window
 * events only record mouse, key and click state and set Dirty. Update, called each tick, moves a
 * dragged window and redraws when Dirty is set and at least once a second. Server data arrives
 * through Net.Call and g.Do callbacks that store dictionaries in fields and set Dirty; pages that
 * show server lists fetch again when their field is null or their timestamp is too old. The
 * logical frame is blitted scaled by g.UiScale, so mouse coordinates are divided by the same
 * factor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Maneside
{
    // --------------------------------------------------------------- Menu
    public sealed class Menu
    {
        /// <summary>
        /// Logical frame size in unscaled pixels; the real window is W × g.UiScale by H × g.UiScale,
        /// and all layout and hit tests below use these logical units.
        /// </summary>
        public const int W = 620, H = 420;
        /// <summary>
        /// When the MANESIDE_DUMP environment variable names a folder, Finish writes every drawn
        /// frame there as a PNG; when it is unset this stays null and nothing is saved.
        /// </summary>
        static readonly string Dump = Environment.GetEnvironmentVariable("MANESIDE_DUMP");
        readonly Game g;
        public LayerWindow Win;
        /// <summary>
        /// Widget state shared by every page: mouse position (Mx, My), the pending click (Cx, Cy,
        /// Clicked), the focused field and the typed text keyed by field id. Its P is the pixmap
        /// that widgets paint into, which Herd swaps out for a while.
        /// </summary>
        readonly Widgets u = new Widgets();
        /// <summary>
        /// Rendered horse thumbnails keyed by Thumb's composite key; emptied on Rescale and
        /// whenever the cache grows past 300 entries.
        /// </summary>
        readonly Dictionary<string, Pixmap> thumbs = new Dictionary<string, Pixmap>();
        /// <summary>
        /// tab selects the top page (0 herd, 1 studbook, 2 shop, 3 friends, anything else settings)
        /// and sub the page's inner tab. scroll is one offset shared by whatever page is showing,
        /// so it is reset to 0 whenever tab or sub changes. sel is the studbook horse id and
        /// breedPick the chosen stallion id, with 0 meaning none.
        /// </summary>
        int tab, sub, scroll, sel, breedPick;
        /// <summary>
        /// Id of the friend whose herd the friends page shows; null shows the friend list instead.
        /// </summary>
        string friendView;
        /// <summary>
        /// Detailed studbook data from GET /horse for horseInfoId, with infoAt as its request time
        /// in seconds; Book fetches again when another horse is selected or after 30 seconds.
        /// </summary>
        Dictionary<string, object> horseInfo;
        int horseInfoId;
        double infoAt;
        /// <summary>
        /// Cached server replies for the market, the auctions, the friend list, a viewed friend's
        /// herd and the horse show. Null means not yet loaded or cleared after an action, which
        /// makes the page fetch again on its next draw.
        /// </summary>
        Dictionary<string, object> market, auction, friends, friendHerd, show;
        /// <summary>
        /// Times in seconds (Environment.TickCount / 1000) of the last request for each list,
        /// compared with that page's refresh interval; redrawAt is the time at which Update next
        /// forces a redraw.
        /// </summary>
        double marketAt, auctionAt, friendsAt, showAt, redrawAt;
        /// <summary>
        /// Name of the open modal dialog, "rename", "dealer" or "auctionItem", or null when none is
        /// open; dlgData carries the dialog's input, here the id of the item to auction.
        /// </summary>
        string dlg;
        Dictionary<string, object> dlgData;
        /// <summary>
        /// Foal colour odds from POST /odds for the current mare and breedPick; cleared whenever
        /// another stallion or another horse is chosen.
        /// </summary>
        List<Dictionary<string, object>> odds;
        /// <summary>
        /// Set by events and server callbacks to ask for a redraw; Update draws the frame and
        /// clears it.
        /// </summary>
        public bool Dirty = true;
        /// <summary>
        /// Message shown in a red banner at the bottom of the frame; failed server calls put their
        /// error text here.
        /// </summary>
        public string Error;
        float errT;
        /// <summary>
        /// True between a title-bar mouse press and the release; while it is set, Update moves the
        /// window so it follows the cursor.
        /// </summary>
        bool dragging;
        /// <summary>
        /// Set by the Enter key and cleared at the end of each Finish, so one Enter press acts on
        /// at most one drawn frame, either as a login or as a rename confirmation.
        /// </summary>
        bool enter;

        /// <summary>
        /// Creates the scaled window and wires its events. Most handlers only record input in u and
        /// set Dirty; MouseDown draws at once, so the widgets in that same pass handle the click.
        /// </summary>
        public Menu(Game gm)
        {
            g = gm;
            Win = new LayerWindow(W * g.UiScale, H * g.UiScale, false, true, true);
            // Window pixels are divided by g.UiScale to get logical coordinates: with UiScale 2, a
            // cursor at (300, 80) becomes (150, 40).
            Win.MouseMove += (x, y) => { u.Mx = x / g.UiScale; u.My = y / g.UiScale; Dirty = true; };
            Win.MouseDown += (x, y) =>
            {
                // The click position is stored and Draw runs immediately, so whichever widget
                // contains (Cx, Cy) reacts during that pass.
                u.Cx = x / g.UiScale; u.Cy = y / g.UiScale; u.Clicked = true;
                // A press in the top 30 logical rows left of x 480 starts a window drag, which
                // leaves the coin plaque and the close button at x 600 clickable. dragX and dragY
                // keep the cursor's offset from the window's top-left corner.
                if (u.Cy < 30 && u.Cx < 480)
                { dragging = true; NativeMethods.POINT p; NativeMethods.GetCursorPos(out p); dragX = p.X - Win.X; dragY = p.Y - Win.Y; }
                Draw();
                // If the click is still flagged after the pass, focus is dropped from any text
                // field. Clicked is then reset, so a later redraw never handles the same click
                // again.
                if (u.Clicked) u.Focus = null;
                u.Clicked = false;
                Dirty = true;
            };
            Win.MouseUp += (x, y) => { dragging = false; };
            Win.MouseLeave += () => { u.Mx = -1; Dirty = true; };
            // Each wheel notch moves 24 logical pixels; scrolling up (a positive delta) lowers
            // scroll, with 0 as the floor. The upper limit is applied by each page, for example
            // Herd clamps it to its grid height.
            Win.Wheel += d => { scroll = Math.Max(0, scroll - Math.Sign(d) * 24); Dirty = true; };
            Win.KeyDown += k =>
            {
                // Key 13 is Enter and 27 is Escape: Escape closes an open dialog first and hides
                // the window only when no dialog is open; every other key goes to the widgets.
                if (k == 13) enter = true;
                else if (k == 27) { if (dlg != null) dlg = null; else Hide(); }
                else u.Key(k);
                Dirty = true;
            };
            // Characters below 32 (control codes) are dropped. Fields whose id starts with "n_",
            // the price and bid inputs, get 7 as the second argument; all other fields get 24.
            Win.Char += c => { if (c >= 32) u.Char(c, u.Focus != null && u.Focus.StartsWith("n_") ? 7 : 24); Dirty = true; };
            Win.CloseRequested += Hide;

            Win.SetIcon(null, null);
        }

        /// <summary>Opens a tab directly (for tests and screenshots).</summary>
        public void TestGo(int t, int s, string name = null, string pass = null)
        {
            // Jumps straight to a tab and sub-tab. With a name it also fills the login fields and
            // registers that account; a successful reply then switches back to the herd tab
            // through Auth's callback.
            tab = t; sub = s; scroll = 0;
            if (name != null) { u.Text["name"] = name; u.Text["pass"] = pass; Auth("/register"); }
            Dirty = true;
        }

        public void Rescale()
        {
            // Resizes the window for a new g.UiScale and drops every cached thumbnail, so each one
            // is rendered again on the next draw.
            Win.Resize(W * g.UiScale, H * g.UiScale);
            thumbs.Clear();
            Dirty = true;
        }

        public void Show()
        {
            // Centres the window on the home monitor's work area only when it is becoming visible;
            // an already shown window keeps its current, possibly dragged, position. Example: a
            // work area at Left 0 that is 1920 wide, with UiScale 2, gives x = (1920 - 1240) / 2 =
            // 340.
            if (!Win.Visible)
            {
                var m = g.HomeMon();
                Win.Present(m.Work.Left + (m.Work.Width - W * g.UiScale) / 2, m.Work.Top + (m.Work.Height - H * g.UiScale) / 2);
            }
            Dirty = true;
            // A frame is drawn before Win.Show, so the window does not appear with stale content.
            Draw();
            Win.Show();
            Win.Restore();
        }
        /// <summary>
        /// Hiding also closes any open dialog.
        /// </summary>
        public void Hide() { Win.Hide(); dlg = null; }
        public void Toggle() { if (Win.Visible) Hide(); else Show(); }
        /// <summary>
        /// Opens the studbook Overview sub-tab for the given horse id, closing any open dialog;
        /// Book falls back to the first horse if that id is not in the herd.
        /// </summary>
        public void OpenHorse(int id) { tab = 1; sub = 0; sel = id; scroll = 0; dlg = null; Show(); }

        public bool Visible { get { return Win.Visible; } }

        /// <summary>
        /// Per-tick driver: moves a dragged window, runs the error timer and redraws only when
        /// something set Dirty, plus once a second. Nothing here runs while the window is hidden.
        /// </summary>
        public void Update(float dt)
        {
            if (!Win.Visible) return;
            if (dragging)
            {
                // The window's top-left becomes the cursor position minus the offset captured at
                // MouseDown, so the point that was grabbed stays under the cursor.
                NativeMethods.POINT p; NativeMethods.GetCursorPos(out p);
                Win.Present(p.X - dragX, p.Y - dragY);
            }
            if (Error != null && errT <= 0) errT = 4;
            errT -= dt;
            if (errT < 0 && Error != null) { Error = null; Dirty = true; }
            double now = Environment.TickCount / 1000.0;
            if (now > redrawAt) { redrawAt = now + 1.0; Dirty = true; }  // keeps sprite loops and timers live
            if (Dirty) { Dirty = false; Draw(); }
        }

        /// <summary>
        /// Cursor offset from the window's top-left corner, captured when a title-bar drag starts.
        /// </summary>
        int dragX, dragY;

        // --------------------------------------------------------------- frame

        void Draw()
        {
            // Builds the whole frame into a fresh W×H pixmap. Clicks are handled while drawing, so
            // the order matters: the close button and the tabs act before the page content, the
            // dialog is drawn after the page, and Finish must run last to blit the frame and clear
            // the Enter flag.
            var p = new Pixmap(W, H);
            u.P = p;
            u.Panel(0, 0, W, H, Palette.Paper, 0);

            // Title bar.
            p.RoundRect(1, 1, W - 2, 30, 2, Palette.Wood);
            // Vertical plank seams every 37 px across the title bar.
            for (int x = 4; x < W - 4; x += 37) p.VLine(x, 3, 29, Palette.WoodD);
            p.HLine(3, W - 4, 2, Palette.WoodL);
            Logo(p, 10, 5);
            // Closing returns before Finish, so this frame is never blitted; the window is hidden
            // at that point anyway.
            if (u.Close(600, 8)) { Hide(); return; }
            if (g.LoggedIn)
            {
                // The coin balance sits in a dark plaque from x 486, right of the 480 px drag
                // zone.
                int cx = 490;
                p.RoundRect(cx - 4, 7, 100, 17, 3, Palette.WoodD);
                u.Coins(cx, 11, JsonReader.GetLong(g.Player, "coins"), Palette.Gold);
            }

            // A logged-out player sees only the login page; no tabs and no page content are drawn.
            if (!g.LoggedIn) { Login(p); Finish(p); return; }

            // Tabs.
            var names = new[] { Localization.Pick("Herde", "Herd"), Localization.Pick("Stutbuch", "Studbook"), Localization.Pick("Laden", "Shop"), Localization.Pick("Freunde", "Friends"), Localization.Pick("Einstellungen", "Settings") };
            var icons = new[] { "horse", "dna", "gift", "heart", "star" };
            int cur = 8;
            for (int i = 0; i < names.Length; i++)
            {
                // Each tab is as wide as its label plus 34 px, and tabs are laid out left to right
                // with 3 px gaps. Switching tabs resets the sub-tab, the scroll offset, any dialog
                // and the friend-herd view.
                int tw = Font.Width(names[i]) + 34;
                if (u.Tab(cur, 34, tw, names[i], tab == i, icons[i])) { tab = i; sub = 0; scroll = 0; dlg = null; friendView = null; }
                cur += tw + 3;
            }

            p.RoundRect(4, 56, W - 8, H - 60, 3, Palette.Ink);
            p.RoundRect(5, 57, W - 10, H - 62, 2, Palette.Paper);

            // While a dialog is open the page gets no press; the press is held back for the dialog.
            bool held = dlg != null && u.Clicked;
            if (held) u.Clicked = false;
            // Page drawing is wrapped so that an exception, for example from missing or malformed
            // server data, is logged and the dialog and Finish still run for this frame.
            try
            {
                switch (tab)
                {
                    case 0: Herd(p); break;
                    case 1: Book(p); break;
                    case 2: Shop(p); break;
                    case 3: Friends(p); break;
                    default: SettingsTab(p); break;
                }
            }
            catch (Exception ex) { Game.Log(ex); }

            // The dialog is drawn over the page and handles the press held back from it.
            if (held) u.Clicked = true;
            if (dlg != null) Dialog(p);
            Finish(p);
        }

        /// <summary>
        /// Adds the error banner and the busy indicator, then pushes the logical frame to the
        /// window scaled by g.UiScale.
        /// </summary>
        void Finish(Pixmap p)
        {
            if (Error != null)
            {
                // The banner is as wide as the message plus 8 px of padding on each side and is
                // centred horizontally.
                int ew = Font.Width(Error) + 16;
                u.Panel(W / 2 - ew / 2, H - 28, ew, 20, Col.Hex("F6D3C8"), Palette.Red);
                Font.Draw(p, Error, W / 2 - ew / 2 + 8, H - 23, Palette.Red);
            }
            if (Net.Busy > 0)
            {
                // While Net.Busy is above 0, three dots near the top right animate. a steps
                // through 0 to 3 every 150 ms, lighting dot 0, 1 and 2 in turn and then none; at
                // TickCount 450, a = 3 and all dots are dark.
                int a = (Environment.TickCount / 150) % 4;
                for (int i = 0; i < 3; i++) p.Rect(W - 60 + i * 5, 46, 3, 3, i == a ? Palette.Wood : Palette.PaperDark);
            }
            // Enter is used up here, so it cannot trigger a second action on the next frame.
            enter = false;
            // The file name records the tab and the sub-tab, with tab 9 standing for the login
            // page; any error while saving is ignored.
            if (Dump != null) try { p.SavePng(Path.Combine(Dump, string.Format("menu_{0}_{1}.png", g.LoggedIn ? tab : 9, sub)), 2); } catch { }
            // The window is cleared, the frame is scaled up by g.UiScale, and the window is
            // presented again at its current position.
            Win.Clear();
            Win.Blit(p, 0, 0, g.UiScale);
            Win.Present(Win.X, Win.Y);
        }

        static void Logo(Pixmap p, int x, int y)
        {
            Icons.Draw(p, "horse", x, y + 4, 1);
            Font.Draw(p, "Maneside", x + 16, y, Palette.Paper, 2, false, Palette.WoodD);
        }

        // --------------------------------------------------------------- tabs

        void Login(Pixmap p)
        {
            // Logged-out page: a decorative pasture with three animated sample horses, the login
            // card and the language switches.
            int cx = W / 2;
            // Pasture scene behind the card: grass and three horses.
            p.Rect(6, 140, W - 12, 120, Col.Hex("9CCB6A"));
            p.Rect(6, 140, W - 12, 3, Col.Hex("B8E08A"));
            // Sixty darker grass tufts are scattered by stepping through fixed multiples modulo
            // the area, so they land in the same places every frame: tuft 1 at (107, 183) and tuft
            // 7 at (89, 185).
            for (int i = 0; i < 60; i++)
            {
                int x = 10 + i * 97 % (W - 20), y = 146 + i * 37 % 110;
                p.Set(x, y, Col.Hex("6FA048")); p.Set(x + 1, y - 1, Col.Hex("6FA048"));
            }
            // The animation time comes from the system tick, and each horse adds its index to it
            // so the three move out of step.
            float tt = Environment.TickCount / 1000f;
            for (int i = 0; i < 3; i++)
            {
                var lk = new Look { Seed = 7 + i * 13 };
                // Horse 1 grazes with a pale mane. Horse 2 walks with a dark coat, leg values and
                // Tobiano set, and is drawn at age 1.2 instead of 6; horse 0 stands with default
                // looks.
                if (i == 1) { lk.Body = Col.Hex("D9A85A"); lk.Mane = Col.Hex("F3E8CF"); lk.Points = lk.Body; lk.Face = 2; }
                if (i == 2) { lk.Body = Col.Hex("24201F"); lk.Mane = Col.Hex("141111"); lk.Points = lk.Body; lk.Tobiano = true; lk.Legs = new[] { 1, 2, 1, 2 }; }
                var spr = HorseArt.Draw(lk, null, i == 1 ? Anim.Graze : (i == 0 ? Anim.Stand : Anim.Walk), tt + i, i == 2 ? 1.2f : 6f, i == 2);
                p.Draw(spr, 40 + i * 190 - (i == 2 ? 20 : 0), 150 + (i == 1 ? -4 : 0));
            }
            // Card.
            u.Panel(cx - 130, 60, 260, 92, Palette.Paper2);
            Font.Center(p, Localization.Pick("Willkommen auf deinem Hof!", "Welcome to your ranch!"), cx, 68, Palette.Ink);
            u.Field("name", cx - 120, 84, 240, Localization.Pick("Name", "Name"), false);
            u.Field("pass", cx - 120, 106, 240, Localization.Pick("Passwort", "Password"), true);
            // Enter is read before the buttons, so pressing Enter on this page submits a login
            // exactly like the Log in button.
            bool e = enter;
            if (u.Button(cx - 120, 128, 116, 20, Localization.Pick("Anmelden", "Log in"), Palette.Green) || e) Auth("/login");
            if (u.Button(cx + 4, 128, 116, 20, Localization.Pick("Konto erstellen", "Create account"), Palette.WoodL)) Auth("/register");
            // The language buttons highlight the active language in gold and apply a change at
            // once through g.ApplySettings.
            if (u.Button(cx - 60, 270, 56, 18, "Deutsch", Localization.English ? Palette.PaperDark : Palette.Gold)) { g.Set.Lang = "de"; g.ApplySettings(); }
            if (u.Button(cx + 4, 270, 56, 18, "English", Localization.English ? Palette.Gold : Palette.PaperDark)) { g.Set.Lang = "en"; g.ApplySettings(); }
            Font.Center(p, Localization.Pick("Dein Hof wird auf dem Server gespeichert – auf jedem PC derselbe.", "Your ranch is saved on the server – the same on every PC."), cx, 300, Palette.Muted);
            Font.Center(p, "ranch-game.example", cx, 316, Palette.Blue);
        }

        /// <summary>
        /// Sends the typed name and password to /login or /register. The name is trimmed, the
        /// password is sent exactly as typed, and the chosen language goes along.
        /// </summary>
        void Auth(string path)
        {
            string name = u.Text.ContainsKey("name") ? u.Text["name"].Trim() : "";
            string pass = u.Text.ContainsKey("pass") ? u.Text["pass"] : "";
            Net.Call("POST", path, Net.NewDictionary("name", name, "pass", pass, "lang", g.Set.Lang), (r, e) =>
            {
                // A null reply means failure: e becomes the banner text and nothing else changes,
                // so the typed fields stay filled.
                if (r == null) { Error = e; Dirty = true; return; }
                // On success the session token is stored, the password field is emptied, the herd
                // tab is selected, and the game refreshes its state before the next redraw.
                Net.SaveToken(JsonReader.GetString(r, "token"));
                u.Text["pass"] = "";
                tab = 0;
                g.Refresh(() => { Dirty = true; });
            });
        }

        // ------------------------------------------------------------ herd / book

        Pixmap Thumb(Dictionary<string, object> h, int cw, int ch, Anim a = Anim.Stand, float t = 0.4f)
        {
            // Returns a cached, cropped and scaled still of a horse that fits a cw×ch cell. The
            // key combines the id, the cell size, the animation, the serialized tack, the
            // whole-year part of the age text and the look's grey value, so a thumbnail is rebuilt
            // when the tack changes, a year of age passes or the grey value changes. Example: id
            // 12 standing in a 137×58 cell with no tack at age "4.7" gives 12|137|58|Stand|{}4,
            // followed by the grey value.
            string key = JsonReader.GetString(h, "id") + "|" + cw + "|" + ch + "|" + a + "|" + Net.Json.Serialize(JsonReader.GetDictionary(h, "deco") ?? new Dictionary<string, object>()) + JsonReader.GetString(h, "age").Split('.')[0] + JsonReader.GetString(JsonReader.GetDictionary(h, "look"), "grey");
            Pixmap cached;
            if (thumbs.TryGetValue(key, out cached)) return cached;
            var spr = HorseArt.Draw(Look.From(JsonReader.GetDictionary(h, "look")), Actor.TackFrom(JsonReader.GetDictionary(h, "deco")), a, t, JsonReader.GetFloat(h, "age"), false);
            // Find the opaque bounds of the whole standing horse.
            int minX = HorseArt.CanvasWidth, minY = HorseArt.CanvasHeight, maxX = 0, maxY = 0;
            for (int y = 0; y < spr.H; y++) for (int x = 0; x < spr.W; x++)
                    if (spr.D[y * spr.W + x] >> 24 != 0) { minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y); }
            // bw and bh are the size of the opaque box, counting both edges.
            int bw = maxX - minX + 1, bh = maxY - minY + 1;
            var thumb = new Pixmap(cw, ch);
            // Prefer a whole-pixel zoom (keeps pixel art crisp), else shrink-to-fit.
            if ((bw * 2 <= cw && bh * 2 <= ch - 4) || (bw <= cw && bh <= ch - 2))
            {
                int z = bw * 2 <= cw && bh * 2 <= ch - 4 ? 2 : 1;
                // The horse is centred horizontally and bottom-aligned with a gap of 2 px per zoom
                // step; in the 50×40 example, ox = (137 - 50) / 2 = 43 and oy = 58 - 40 - 2 = 16.
                int ox = (cw - bw * z) / 2, oy = ch - bh * z - 2 * z;
                for (int y = 0; y < bh * z; y++) for (int x = 0; x < bw * z; x++)
                    {
                        // Nearest-neighbour copy: each target pixel reads source pixel (x / z, y /
                        // z) inside the box. Transparent pixels are skipped, so the cell stays
                        // transparent there and the pasture drawn beneath it shows through.
                        uint px = spr.D[(minY + y / z) * spr.W + minX + x / z];
                        if (px >> 24 != 0) thumb.Put(ox + x, oy + y, px);
                    }
            }
            else
            {
                // The scale is the tighter of the width and height ratios, with 1 px kept free at
                // the bottom. Example: a 120×80 box in a 110×50 cell gives s = min(0.917, 0.6) =
                // 0.6, so the horse is drawn 72×48 at ox 19, oy 1.
                float s = Math.Min((float)cw / bw, (float)(ch - 2) / bh);
                int dw = (int)(bw * s), dh = (int)(bh * s);
                int ox = (cw - dw) / 2, oy = ch - dh - 1;
                for (int y = 0; y < dh; y++) for (int x = 0; x < dw; x++)
                    {
                        // Each target pixel maps back by dividing by s and truncating, which
                        // samples the source without any filtering.
                        uint px = spr.D[(minY + (int)(y / s)) * spr.W + minX + (int)(x / s)];
                        if (px >> 24 != 0) thumb.Put(ox + x, oy + y, px);
                    }
            }
            // Once more than 300 entries are cached, the whole cache is dropped rather than
            // trimmed.
            if (thumbs.Count > 300) thumbs.Clear();
            thumbs[key] = thumb;
            return thumb;
        }

        /// <summary>
        /// Paints the backdrop behind thumbnails: a dark outline, grass, sky over the top half, a
        /// horizon line and five bushes.
        /// </summary>
        void Pasture(Pixmap p, int x, int y, int w, int h)
        {
            p.RoundRect(x, y, w, h, 3, Col.Hex("6E9A48"));
            p.RoundRect(x + 1, y + 1, w - 2, h - 2, 2, Col.Hex("A8D27A"));
            p.Rect(x + 1, y + 1, w - 2, h / 2, Col.Hex("BFE3F0"));
            p.HLine(x + 1, x + w - 2, y + h / 2, Col.Hex("8CC06A"));
            for (int i = 0; i < 5; i++)
            {
                // The five bushes have radius w/14 and are spread evenly, so the first and the
                // last touch the inner margins. For w 137 the radius is about 9.8 and the centres
                // are about 28.4 px apart.
                float r = w / 14f;
                p.Ellipse(x + 2 + r + i * (w - 4 - 2 * r) / 4, y + h / 2 - 2, r, 2.5f, Col.Hex("8CB860"));
            }
        }

        /// <summary>
        /// Any non-zero sex value shows the male sign and 0 shows the female sign; the breeding
        /// code tests for exactly 1 as a stallion.
        /// </summary>
        static string SexSign(object h) { return JsonReader.GetLong(h, "sex") != 0 ? "♂" : "♀"; }

        /// <summary>
        /// Herd page: ranch supplies at the top, a scrollable 4-column card grid of every horse,
        /// and up to two notes at the bottom. Clicking a card opens that horse in the studbook.
        /// </summary>
        void Herd(Pixmap p)
        {
            var m = g.Player;
            var stock = JsonReader.GetDictionary(m, "stock");

            // Trough, manure and feed stock.
            u.Panel(10, 62, 600, 40, Palette.Paper2);
            // The trough level is read as a value from 0 to 100 and shown as a fraction of the
            // bar; Pump calls /trough through g.Do.
            u.Bar(18, 72, 90, JsonReader.GetLong(m, "trough") / 100f, Palette.Blue, null, "water");
            Font.Draw(p, Localization.Pick("Wassertrog", "Water trough"), 32, 84, Palette.Muted);
            if (u.Button(112, 68, 60, 18, Localization.Pick("Pumpen", "Pump"), Palette.Blue)) g.Do("/trough");
            int poops = (int)JsonReader.GetLong(m, "poops");
            Icons.Draw(p, "poop", 182, 66, 1);
            Font.Draw(p, poops.ToString(), 196, 70, Palette.Ink);
            // Mucking out sends the current manure count. The button gets poops > 0 as its extra
            // flag, in the same place where the shop buttons pass whether the player can afford an
            // item.
            if (u.Button(182, 82, 70, 16, Localization.Pick("Ausmisten", "Muck out"), Palette.WoodL, poops > 0)) g.Do("/muck", Net.NewDictionary("n", poops));
            int ix = 268;
            // Feed stock counts are drawn 44 px apart, starting at x 268.
            foreach (var item in new[] { "hay", "oats", "carrot", "mineral", "sugar" })
            {
                Icons.Draw(p, item, ix, 66, 1);
                Font.Draw(p, JsonReader.GetLong(stock, item).ToString(), ix + 14, 70, Palette.Ink);
                ix += 44;
            }
            Font.Draw(p, Localization.Pick("Pflege-Hufeisen heute noch: " + JsonReader.GetLong(m, "careLeft"), "Care horseshoes left today: " + JsonReader.GetLong(m, "careLeft")), 268, 86, Palette.Muted);
            if (u.Button(524, 68, 80, 28, Localization.Pick("Laden", "Shop"), Palette.Green, true, "gift")) { tab = 2; sub = 0; scroll = 0; }

            // Pasture grid with scroll.
            var list = g.Horses;
            // Card grid geometry: 4 columns of 145 px plus a 4 px gap (596 of the 600 px view),
            // rows of 126 px, and a view H - 108 - 46 = 266 px high. Scroll is clamped so the last
            // row can just reach the bottom: 9 horses make 3 rows, which allows at most 378 - 266
            // = 112.
            int cols = 4, cw = 145, ch = 122, gx = 10, gy = 108;
            int gh = H - gy - 46;
            int rows = (list.Count + cols - 1) / cols;
            scroll = Math.Min(scroll, Math.Max(0, rows * (ch + 4) - gh));
            // Cards are drawn into a separate view pixmap, so cards scrolled partly out are
            // clipped at its edges. The widgets are pointed at that pixmap and the mouse and click
            // positions are shifted by the grid origin, so hit tests work in view coordinates.
            var view = new Pixmap(600, gh);
            var old = u.P; u.P = view;
            int ly = u.My, lx = u.Mx, cy = u.Cy, cx = u.Cx;
            u.My -= gy; u.Mx -= gx; u.Cy -= gy; u.Cx -= gx;
            for (int i = 0; i < list.Count; i++)
            {
                var h = list[i];
                int x = (i % cols) * (cw + 4), y = (i / cols) * (ch + 4) - scroll;
                // Cards lying entirely above or below the view are skipped.
                if (y > gh || y + ch < 0) continue;
                bool hov = u.Hover(x, y, cw, ch);
                u.Panel(x, y, cw, ch, hov ? Palette.White : Palette.Paper2);
                Pasture(view, x + 4, y + 4, cw - 8, 58);
                view.Draw(Thumb(h, cw - 8, 58), x + 4, y + 4);
                Font.Draw(view, SexSign(h) + " " + Cut(JsonReader.GetString(h, "name"), 15), x + 6, y + 64, Palette.Ink, 1, true);
                Font.Draw(view, Cut(Localization.PickText(JsonReader.GetDictionary(h, "color")), 22), x + 6, y + 76, Palette.Muted);
                var needs = JsonReader.GetDictionary(h, "needs");
                u.Bar(x + 6, y + 90, 64, JsonReader.GetFloat(needs, "hunger") / 100, Palette.Gold, null, "hay");
                u.Bar(x + 76, y + 90, 64, JsonReader.GetFloat(needs, "thirst") / 100, Palette.Blue, null, "water");
                u.Bar(x + 6, y + 103, 64, JsonReader.GetFloat(needs, "mood") / 100, Palette.Pink, null, "heart");
                u.Bar(x + 76, y + 103, 64, JsonReader.GetFloat(needs, "clean") / 100, Palette.Teal, null, "brush");
                // Only one badge is shown, chosen in this order: visiting, in foal (pregLeft ≥ 0),
                // foal, then for sale on the market or at auction.
                string tag = JsonReader.Has(h, "visiting") ? Localization.Pick("zu Besuch", "visiting") : JsonReader.GetLong(h, "pregLeft") >= 0 ? Localization.Pick("tragend", "in foal") : JsonReader.GetBool(h, "foal") ? Localization.Pick("Fohlen", "foal") : (JsonReader.GetBool(h, "selling") || JsonReader.GetBool(h, "auction")) ? Localization.Pick("im Verkauf", "for sale") : null;
                if (tag != null)
                {
                    // The badge is right-aligned in the card's top corner and sized to its text.
                    int tw = Font.Width(tag) + 6;
                    view.RoundRect(x + cw - tw - 6, y + 6, tw, 12, 3, Palette.Ink);
                    view.RoundRect(x + cw - tw - 5, y + 7, tw - 2, 10, 2, Palette.Gold);
                    Font.Draw(view, tag, x + cw - tw - 3, y + 7, Palette.Ink);
                }
                // Clicking a card opens the studbook Overview for that horse; only a press inside
                // the view counts, so rows scrolled out of it take none.
                if (u.Cy >= 0 && u.Cy < gh && u.Area(x, y, cw, ch)) { tab = 1; sub = 0; sel = (int)JsonReader.GetLong(h, "id"); scroll = 0; }
            }
            // Restores the real pixmap and the input coordinates; everything drawn after this
            // point uses frame coordinates again.
            u.P = old; u.My = ly; u.Mx = lx; u.Cy = cy; u.Cx = cx;
            p.Draw(view, gx, gy);

            // Memory strip at the bottom.
            var notes = JsonReader.GetList(g.State, "notes").Take(2).ToList();
            // Up to two notes from the game state, in the current language, each drawn 13 px below
            // the previous one, starting at y 384.
            int my = 384;
            p.HLine(10, W - 10, my - 3, Palette.PaperDark);
            foreach (var n in notes)
            {
                Icons.Draw(p, "star", 12, my - 2, 1);
                Font.Draw(p, Cut(Localization.English ? JsonReader.GetString(n, "en") : JsonReader.GetString(n, "de"), 96), 28, my, Palette.Ink);
                my += 13;
            }
        }

        /// <summary>
        /// Shortens s to at most n characters, replacing the last kept character with an ellipsis:
        /// Cut("Thunderstorm", 6) gives "Thund…". A string of length n or less is returned
        /// unchanged.
        /// </summary>
        static string Cut(string s, int n) { return s.Length <= n ? s : s.Substring(0, n - 1) + "…"; }

        void Book(Pixmap p)
        {
            // Studbook page: a scrollable name list on the left, a header for the selected horse
            // and six sub-tabs. With an empty herd it returns without drawing anything. When sel
            // is not in the herd, for example after a sale, it falls back to the first horse.
            var list = g.Horses;
            if (list.Count == 0) return;
            if (!list.Any(h => JsonReader.GetLong(h, "id") == sel)) sel = (int)JsonReader.GetLong(list[0], "id");
            int top = 62;
            // Selector column.
            var col = new Pixmap(150, 350);
            // The selector is drawn into its own 150×350 pixmap, so long lists clip at its edges.
            // Its offset is the shared scroll clamped to the list's overflow: 20 horses in 22 px
            // rows allow at most 440 - 350 = 90.
            int off = Math.Min(scroll, Math.Max(0, list.Count * 22 - 350));
            for (int i = 0; i < list.Count; i++)
            {
                var h = list[i];
                int ry = i * 22 - off;
                bool on = JsonReader.GetLong(h, "id") == sel;
                // Hit tests use the row's frame position, because the column is drawn at (10,
                // top). A click only counts while the row lies inside the visible 350 px, and
                // selecting a horse clears horseInfo so its details are fetched.
                bool hov = u.Hover(10, top + ry, 150, 20);
                col.RoundRect(0, ry, 150, 20, 3, on ? Palette.Wood : hov ? Palette.PaperDark : Palette.Paper2);
                Font.Draw(col, SexSign(h) + " " + Cut(JsonReader.GetString(h, "name"), 18), 6, ry + 5, on ? Palette.White : Palette.Ink);
                if (u.Area(10, top + ry, 150, 20) && ry >= 0 && ry < 350) { sel = (int)JsonReader.GetLong(h, "id"); sub = Math.Min(sub, 5); horseInfo = null; }
            }
            p.Draw(col, 10, top);

            var horse = list.First(h => JsonReader.GetLong(h, "id") == sel);
            // Details are fetched again when they are missing, belong to a different horse, or are
            // older than 30 seconds. Another horse drops the last one's details and foal odds.
            if (horseInfoId != sel) { horseInfo = null; odds = null; }
            if (horseInfo == null || horseInfoId != sel || Environment.TickCount / 1000.0 - infoAt > 30) LoadInfo(sel);
            int bx = 168, bw = W - bx - 10;
            Pasture(p, bx, 62, 200, 120);
            p.Draw(Thumb(horse, 200, 118, Anim.Stand, Environment.TickCount / 1000f % 8), bx, 62);
            Font.Draw(p, SexSign(horse) + " " + JsonReader.GetString(horse, "name"), bx + 210, 64, Palette.Ink, 2);
            Font.Draw(p, Localization.PickText(JsonReader.GetDictionary(horse, "color")), bx + 210, 88, Palette.Ink, 1, true);
            Font.Draw(p, Localization.PickText(JsonReader.GetDictionary(horse, "type")) + " · " + JsonReader.GetLong(horse, "height") + " cm · " + Card.Age(JsonReader.GetFloat(horse, "age")), bx + 210, 102, Palette.Muted);
            Font.Draw(p, Localization.Pick("Wert ca. ", "Value approx. ") + JsonReader.GetLong(horse, "value"), bx + 210, 116, Palette.Muted);
            // The horseshoe icon is placed right after the value text by measuring that same
            // string.
            Icons.Draw(p, "shoe", bx + 210 + Font.Width(Localization.Pick("Wert ca. ", "Value approx. ") + JsonReader.GetLong(horse, "value")) + 2, 114, 1);
            // Rename opens the dialog with the current name filled in and the text field focused.
            if (u.Button(bx + 210, 132, 90, 18, Localization.Pick("Umbenennen", "Rename"), Palette.WoodL)) { dlg = "rename"; u.Text["n_rename"] = ""; u.Text["rename"] = JsonReader.GetString(horse, "name"); u.Focus = "rename"; }

            string[] subs = { Localization.Pick("Übersicht", "Overview"), Localization.Pick("Gene", "Genes"), Localization.Pick("Familie", "Family"), Localization.Pick("Zucht", "Breeding"), Localization.Pick("Ausrüstung", "Tack"), Localization.Pick("Handel", "Trade") };
            int sx = bx;
            for (int i = 0; i < subs.Length; i++)
            {
                int w = Font.Width(subs[i]) + 14;
                // Sub-tabs are 0 overview, 1 genes, 2 family, 3 breeding, 4 tack and 5 trade.
                // Switching resets scroll, because the genes and tack lists use it.
                if (u.Tab(sx, 186, w, subs[i], sub == i)) { sub = i; scroll = 0; }
                sx += w + 2;
            }
            p.RoundRect(bx, 208, bw, 206, 3, Palette.Ink);
            p.RoundRect(bx + 1, 209, bw - 2, 204, 2, Palette.Paper2);
            int x = bx + 8, y = 216;
            // Each sub-tab draws into the panel from (x, y) with 8 px of padding on both sides;
            // the default case handles 5, trade.
            switch (sub)
            {
                case 0: Overview(p, horse, x, y, bw - 16); break;
                case 1: Genes(p, horse, x, y, bw - 16); break;
                case 2: Family(p, x, y, bw - 16); break;
                case 3: Breed(p, horse, x, y, bw - 16); break;
                case 4: TackTab(p, horse, x, y, bw - 16); break;
                default: Trade(p, horse, x, y, bw - 16); break;
            }
        }

        /// <summary>
        /// Fetches /horse for id. horseInfoId and infoAt are set when the request is made, so
        /// Book's 30-second check counts from the request. A reply is kept only if its id still
        /// matches sel, which drops replies for a horse the player has already left.
        /// </summary>
        void LoadInfo(int id)
        {
            horseInfoId = id; infoAt = Environment.TickCount / 1000.0;
            Net.Call("GET", "/horse", Net.NewDictionary("id", id), (r, e) =>
            {
                if (r != null && JsonReader.GetLong(r, "id") == sel) { horseInfo = r; Dirty = true; }
            });
        }

        /// <summary>
        /// Translates the temper key; any key other than the four listed shows as gentle.
        /// </summary>
        static string Temper(string t) { switch (t) { case "calm": return Localization.Pick("ruhig", "calm"); case "curious": return Localization.Pick("neugierig", "curious"); case "playful": return Localization.Pick("verspielt", "playful"); case "stubborn": return Localization.Pick("stur", "stubborn"); default: return Localization.Pick("sanft", "gentle"); } }

        /// <summary>
        /// Overview sub-tab: six need bars in the left column from the herd entry, five trait bars
        /// and the temper in the right column from horseInfo, then status lines for pregnancy,
        /// visiting and breeder.
        /// </summary>
        void Overview(Pixmap p, Dictionary<string, object> h, int x, int y, int w)
        {
            var n = JsonReader.GetDictionary(h, "needs");
            int yy = y;
            // Local helper that draws one bar with its label and moves the shared yy down by 13,
            // so the bars stack in call order.
            void Bar(string lab, float v, uint c, string ic)
            {
                u.Bar(x, yy, 120, v, c, null, ic);
                Font.Draw(p, lab, x + 124, yy - 2, Palette.Muted);
                yy += 13;
            }
            Bar(Localization.Pick("Hunger", "Food"), JsonReader.GetFloat(n, "hunger") / 100, Palette.Gold, "hay"); Bar(Localization.Pick("Durst", "Water"), JsonReader.GetFloat(n, "thirst") / 100, Palette.Blue, "water");
            Bar(Localization.Pick("Sauberkeit", "Clean"), JsonReader.GetFloat(n, "clean") / 100, Palette.Teal, "brush"); Bar(Localization.Pick("Laune", "Mood"), JsonReader.GetFloat(n, "mood") / 100, Palette.Pink, "heart");
            Bar(Localization.Pick("Gesundheit", "Health"), JsonReader.GetFloat(n, "health") / 100, Palette.Green, "star"); Bar(Localization.Pick("Bindung", "Bond"), JsonReader.GetFloat(n, "bond") / 100, Palette.Purple, "horse");
            // The trait column starts again at the top, 210 px to the right. Trait moves yy down
            // through its ref parameter, and each trait value from 0 to 100 is shown both as a bar
            // and as a number.
            int x2 = x + 210; yy = y;
            var tr = JsonReader.GetDictionary(horseInfo, "traits");
            void Trait(string lab, string k, ref int ty)
            {
                Font.Draw(p, lab, x2, ty, Palette.Muted);
                u.Bar(x2 + 70, ty + 2, 100, JsonReader.GetFloat(tr, k) / 100, Palette.Wood, null, null);
                Font.Draw(p, JsonReader.GetLong(tr, k).ToString(), x2 + 176, ty, Palette.Ink);
                ty += 13;
            }
            Trait(Localization.Pick("Tempo", "Speed"), "speed", ref yy); Trait(Localization.Pick("Ausdauer", "Stamina"), "stamina", ref yy);
            Trait(Localization.Pick("Größe", "Size"), "size", ref yy); Trait(Localization.Pick("Kraft", "Build"), "build", ref yy); Trait(Localization.Pick("Mähne", "Mane"), "mane", ref yy);
            Font.Draw(p, Localization.Pick("Wesen: ", "Temper: ") + Temper(JsonReader.GetString(h, "temper")), x2, yy + 2, Palette.Ink);
            // The status lines start below the six need bars (6 × 13 = 78 px), with a small gap.
            yy = y + 84;
            long preg = JsonReader.GetLong(h, "pregLeft");
            // Pregnancy shows only when pregLeft exists and is 0 or more; Widgets.Time formats the
            // remaining time.
            if (JsonReader.Has(h, "pregLeft") && preg >= 0) Font.Draw(p, Localization.Pick("Tragend – Fohlen in " + Widgets.Time(preg), "In foal – due in " + Widgets.Time(preg)), x, yy, Palette.GreenD, 1, true);
            if (JsonReader.Has(h, "visiting"))
            {
                var v = JsonReader.GetDictionary(h, "visiting");
                Font.Draw(p, Localization.Pick("Zu Besuch bei " + JsonReader.GetString(v, "name") + " – zurück in " + Widgets.Time(JsonReader.GetLong(v, "left")), "Visiting " + JsonReader.GetString(v, "name") + " – back in " + Widgets.Time(JsonReader.GetLong(v, "left"))), x, yy + 13, Palette.Teal);
            }
            Font.Draw(p, Localization.Pick("Züchter: ", "Breeder: ") + JsonReader.GetString(horseInfo, "breeder"), x, yy + 28, Palette.Muted);
        }

        /// <summary>
        /// Maps a locus key to its display name, German description and English description; Genes
        /// looks up each genotype entry's key here.
        /// </summary>
        static readonly Dictionary<string, string[]> LocusInfo = new Dictionary<string, string[]>
        {
            ["E"] = new[] { "Extension", "Schwarz möglich (E) oder nur Rot (e/e = Fuchs)", "Black possible (E) or red only (e/e = chestnut)" },
            ["A"] = new[] { "Agouti", "Schwarz nur an Beinen/Mähne (A) = Brauner", "Black limited to points (A) = bay" },
            ["Cr"] = new[] { "Creme", "1× hellt auf (Palomino/Buckskin), 2× fast weiß", "1× dilutes (palomino/buckskin), 2× nearly white" },
            ["D"] = new[] { "Falbe", "Aalstrich und Zebrastreifen", "Dorsal stripe and leg barring" },
            ["G"] = new[] { "Schimmel", "Wird mit dem Alter weiß", "Turns white with age" },
            ["Z"] = new[] { "Silver", "Helle Mähne – wirkt nur auf Schwarz", "Light mane – only on black" },
            ["Ch"] = new[] { "Champagne", "Goldener Glanz, helle Augen", "Golden sheen, light eyes" },
            ["Rn"] = new[] { "Stichelhaar", "Weiße Haare im Fell", "White hairs mixed in" },
            ["To"] = new[] { "Tobiano", "Große weiße Platten", "Large white patches" },
            ["Sb"] = new[] { "Sabino", "Weißer Bauch, hohe Abzeichen", "White belly, high markings" },
            ["Lp"] = new[] { "Leopard", "Tigerschecken-Muster", "Leopard spotting" },
            ["P"] = new[] { "PATN1", "Mit Leopard: viele Punkte", "With leopard: lots of spots" },
            ["F"] = new[] { "Flaxen", "f/f: helle Mähne beim Fuchs", "f/f: light mane on chestnuts" },
            ["Sty"] = new[] { "Sooty", "Dunkler Rücken", "Darker topline" },
        };

        /// <summary>
        /// Genes sub-tab. An untested horse gets a gene-test offer; a tested one lists each locus
        /// from horseInfo in two columns, moved by the shared scroll offset.
        /// </summary>
        void Genes(Pixmap p, Dictionary<string, object> h, int x, int y, int w)
        {
            if (!JsonReader.GetBool(h, "tested"))
            {
                Font.Wrap(p, Localization.Pick("Die Gene sieht man erst nach einem Gentest. Danach kannst du jedes Gen nachschlagen und im Fohlenrechner planen.", "Genes are revealed by a gene test. Then you can look up every gene and plan foals with the calculator."), x, y, w, Palette.Ink, 1, true);
                // After a successful test, clearing horseInfo makes Book fetch the details again,
                // and they then include the genotype.
                if (u.Button(x, y + 40, 160, 22, Localization.Pick("Gentest (25)", "Gene test (25)"), Palette.Green, true, "dna")) g.Do("/gentest", Net.NewDictionary("horse", sel), r => { horseInfo = null; });
                return;
            }
            var gens = JsonReader.GetList(horseInfo, "genotype");
            int yy = y - scroll;
            int n = 0;
            foreach (var gen in gens)
            {
                string k = JsonReader.GetString(gen, "k"), v = JsonReader.GetString(gen, "a");
                string[] info = LocusInfo.ContainsKey(k) ? LocusInfo[k] : new[] { k, "", "" };
                // Even entries go into the left column and odd ones into the right. An entry is
                // drawn only while its row lies between the panel top and 20 px above the window
                // bottom.
                int cx = x + (n % 2) * (w / 2), cy = yy;
                if (cy > y - 4 && cy < H - 20)
                {
                    // The allele chip is highlighted when one allele equals the locus key exactly.
                    // "Cr/n" lights for Cr, but "e/e" does not light for E, because the comparison
                    // is case-sensitive; for F only "f/f" lights.
                    bool on = k == "F" ? v == "f/f" : v.Split('/').Any(s => s == k);
                    p.RoundRect(cx, cy, 42, 22, 3, on ? Palette.Wood : Palette.PaperDark);
                    Font.Center(p, v, cx + 21, cy + 6, on ? Palette.White : Palette.Ink);
                    Font.Draw(p, info[0], cx + 46, cy, Palette.Ink, 1, true);
                    Font.Draw(p, Cut(Localization.English ? info[2] : info[1], 36), cx + 46, cy + 11, Palette.Muted);
                }
                // Every second entry starts a new row 26 px lower.
                if (++n % 2 == 0) yy += 26;
            }
        }

        /// <summary>
        /// Pedigree sub-tab built from horseInfo: sire and dam, the four grandparents beside them,
        /// and up to ten offspring. Nothing is drawn until the details have loaded.
        /// </summary>
        void Family(Pixmap p, int x, int y, int w)
        {
            if (horseInfo == null) return;
            var sire = JsonReader.GetDictionary(horseInfo, "sire"); var dam = JsonReader.GetDictionary(horseInfo, "dam");
            // Draws one ancestor box; a null ancestor gets a paler fill and a dash in place of the
            // name.
            void Box(Dictionary<string, object> o, int bx, int by, int bw, string role)
            {
                p.RoundRect(bx, by, bw, 30, 3, Palette.Ink);
                p.RoundRect(bx + 1, by + 1, bw - 2, 28, 2, o == null ? Palette.Paper : Palette.White);
                Font.Draw(p, role, bx + 4, by + 3, Palette.Muted);
                if (o != null)
                {
                    Font.Draw(p, SexSign(o) + " " + Cut(JsonReader.GetString(o, "name"), 14), bx + 4, by + 15, Palette.Ink, 1, true);
                }
                else Font.Draw(p, "–", bx + 4, by + 15, Palette.Muted);
            }
            Box(sire, x, y, 120, Localization.Pick("Vater", "Sire")); Box(dam, x, y + 70, 120, Localization.Pick("Mutter", "Dam"));
            // Grandparents are read from the nested sire and dam entries.
            Box(JsonReader.GetDictionary(sire, "sire"), x + 130, y - 4, 120, Localization.Pick("Großvater", "Grandsire"));
            Box(JsonReader.GetDictionary(sire, "dam"), x + 130, y + 30, 120, Localization.Pick("Großmutter", "Granddam"));
            Box(JsonReader.GetDictionary(dam, "sire"), x + 130, y + 66, 120, Localization.Pick("Großvater", "Grandsire"));
            Box(JsonReader.GetDictionary(dam, "dam"), x + 130, y + 100, 120, Localization.Pick("Großmutter", "Granddam"));
            var kids = JsonReader.GetList(horseInfo, "kids").Take(10).ToList();
            int kx = x + 264;
            Font.Draw(p, Localization.Pick("Nachkommen", "Offspring"), kx, y, Palette.Ink, 1, true);
            int ky = y + 14;
            foreach (var k in kids) { Font.Draw(p, SexSign(k) + " " + Cut(JsonReader.GetString(k, "name"), 12) + " – " + Cut(Localization.PickText(JsonReader.GetDictionary(k, "color")), 16), kx, ky, Palette.Ink); ky += 12; }
            if (!kids.Any()) Font.Draw(p, Localization.Pick("noch keine", "none yet"), kx, ky, Palette.Muted);
        }

        /// <summary>
        /// Breeding sub-tab, split by sex. A stallion (sex 1) manages its stud offer and fee. A
        /// mare picks a stallion from the player's own herd or from friends' studs, can ask for
        /// foal colour odds, and can be bred.
        /// </summary>
        void Breed(Pixmap p, Dictionary<string, object> h, int x, int y, int w)
        {
            // A horse counts as adult from 3 years; this gates both the stud offer and breeding a
            // mare.
            bool adult = JsonReader.GetFloat(h, "age") >= 3;
            if (JsonReader.GetLong(h, "sex") == 1)
            {
                long fee = JsonReader.GetLong(h, "studFee");
                Font.Wrap(p, Localization.Pick("Hengste können Freunden als Deckhengst angeboten werden. Die Decktaxe bekommst du.", "Stallions can be offered to friends as studs. You receive the stud fee."), x, y, w, Palette.Ink, 1, true);
                // A missing or negative studFee means the stallion is not offered; offering him
                // starts at a fee of 50.
                if (!JsonReader.Has(h, "studFee") || fee < 0)
                {
                    if (u.Button(x, y + 34, 200, 20, Localization.Pick("Als Deckhengst anbieten (50)", "Offer as stud (50)"), Palette.Green, adult)) g.Do("/stud", Net.NewDictionary("horse", sel, "fee", 50));
                }
                else
                {
                    Font.Draw(p, Localization.Pick("Deckhengst für Freunde – Taxe " + fee, "Stud for friends – fee " + fee), x, y + 36, Palette.GreenD, 1, true);
                    // The fee moves in steps of 25 and never drops below 0: from 10, minus gives
                    // 0. Sending -1 withdraws the offer.
                    if (u.Button(x, y + 52, 30, 18, "-", Palette.WoodL)) g.Do("/stud", Net.NewDictionary("horse", sel, "fee", Math.Max(0, fee - 25)));
                    if (u.Button(x + 34, y + 52, 30, 18, "+", Palette.WoodL)) g.Do("/stud", Net.NewDictionary("horse", sel, "fee", fee + 25));
                    if (u.Button(x + 70, y + 52, 120, 18, Localization.Pick("Nicht mehr anbieten", "Stop offering"), Palette.Red)) g.Do("/stud", Net.NewDictionary("horse", sel, "fee", -1));
                }
                long rest = JsonReader.GetLong(h, "breedLeft");
                if (rest > 0) Font.Draw(p, Localization.Pick("Pause noch " + Widgets.Time(rest), "Rest for " + Widgets.Time(rest)), x, y + 80, Palette.Muted);
            }
            else
            {
                // A mare must be adult, not in foal and not resting before the stallion list
                // appears; each of these cases shows its reason and stops.
                if (!adult) { Font.Draw(p, Localization.Pick("Stuten können ab 3 Jahren gedeckt werden.", "Mares can be bred from 3 years."), x, y, Palette.Muted); return; }
                if (JsonReader.GetLong(h, "pregLeft") >= 0 && JsonReader.Has(h, "pregLeft")) { Font.Draw(p, Localization.Pick("Tragend – das Fohlen kommt in " + Widgets.Time(JsonReader.GetLong(h, "pregLeft")) + ".", "In foal – due in " + Widgets.Time(JsonReader.GetLong(h, "pregLeft")) + "."), x, y, Palette.GreenD, 1, true); return; }
                if (JsonReader.GetLong(h, "breedLeft") > 0) { Font.Draw(p, Localization.Pick("Ruht sich noch " + Widgets.Time(JsonReader.GetLong(h, "breedLeft")) + " aus.", "Resting for " + Widgets.Time(JsonReader.GetLong(h, "breedLeft")) + "."), x, y, Palette.Muted); return; }
                // Candidates are the player's own adult stallions with a null owner, followed by
                // friends' studs gathered by LoadFriends, which carry the friend's name.
                var stallions = g.Horses.Where(o => JsonReader.GetLong(o, "sex") == 1 && JsonReader.GetFloat(o, "age") >= 3).Select(o => (o: o, owner: (string)null)).ToList();
                if (friendStuds != null) stallions.AddRange(friendStuds);
                // Friends and their studs are fetched again when the data is missing or older than
                // 60 seconds.
                if (friends == null || Environment.TickCount / 1000.0 - friendsAt > 60) LoadFriends(true);
                Font.Draw(p, Localization.Pick("Hengst wählen:", "Choose stallion:"), x, y, Palette.Ink, 1, true);
                int ly = y + 14;
                // Only the first six candidates get buttons, and friends' studs also show the
                // owner and the fee. Choosing a stallion clears the previous odds.
                foreach (var s in stallions.Take(6))
                {
                    var o = s.o; bool on = breedPick == JsonReader.GetLong(o, "id");
                    string label = SexSign(o) + " " + Cut(JsonReader.GetString(o, "name"), 12) + " · " + Cut(Localization.PickText(JsonReader.GetDictionary(o, "color")), 14) + (s.owner != null ? " (" + s.owner + ", " + JsonReader.GetLong(o, "studFee") + ")" : "");
                    if (u.Button(x, ly, 260, 16, label, on ? Palette.Gold : Palette.Paper)) { breedPick = (int)JsonReader.GetLong(o, "id"); odds = null; }
                    ly += 18;
                }
                if (!stallions.Any()) Font.Draw(p, Localization.Pick("Kein Hengst verfügbar.", "No stallion available."), x, ly, Palette.Muted);
                int rx = x + 272;
                if (breedPick > 0)
                {
                    // With a stallion chosen, the calculator posts the mare and stallion ids to
                    // /odds; on failure the error goes to the banner.
                    if (u.Button(rx, y, 150, 20, Localization.Pick("Fohlenrechner", "Foal calculator"), Palette.Blue, true, "dna"))
                        Net.Call("POST", "/odds", Net.NewDictionary("mare", sel, "stallion", breedPick), (r, e) => { if (r == null) Error = e; else odds = JsonReader.GetList(r, "odds"); Dirty = true; });
                    if (odds != null)
                    {
                        int oy = y + 24;
                        // Shows up to eight outcomes, each as a percentage followed by its
                        // localized colour text.
                        foreach (var o in odds.Take(8))
                        {
                            Font.Draw(p, JsonReader.GetString(o, "pct") + "%", rx, oy, Palette.Ink, 1, true);
                            Font.Draw(p, Cut(Localization.PickText(o), 24), rx + 36, oy, Palette.Ink);
                            oy += 12;
                        }
                    }
                    // Breed sits at the fixed y 386 near the panel bottom. On success the pick is
                    // cleared and a toast announces the foal.
                    if (u.Button(x, 386, 260, 22, Localization.Pick("Decken lassen", "Breed"), Palette.Green, true, "heart"))
                        g.Do("/breed", Net.NewDictionary("mare", sel, "stallion", breedPick), _ => { breedPick = 0; g.Toast(Localization.Pick("Die Stute ist tragend! In 2 Tagen kommt das Fohlen.", "The mare is in foal! The foal arrives in 2 days.")); });
                }
            }
        }

        /// <summary>
        /// Tack sub-tab: five equipment slots on the left and the stored tack items on the right.
        /// Equipping and removing go through /equip, and Remove all uses /undress.
        /// </summary>
        void TackTab(Pixmap p, Dictionary<string, object> h, int x, int y, int w)
        {
            var deco = JsonReader.GetDictionary(h, "deco") ?? new Dictionary<string, object>();
            var stock = JsonReader.GetDictionary(g.Player, "stock");
            string[] slots = { "head", "saddle", "pad", "blanket", "legs" };
            string[] names = { Localization.Pick("Kopf", "Head"), Localization.Pick("Sattel", "Saddle"), Localization.Pick("Schabracke", "Pad"), Localization.Pick("Decke", "Blanket"), Localization.Pick("Beine", "Legs") };
            int yy = y;
            for (int i = 0; i < 5; i++)
            {
                Icons.Draw(p, Icons.ForSlot(slots[i]), x, yy, 1);
                Font.Draw(p, names[i] + ":", x + 14, yy + 2, Palette.Muted);
                // A slot's value is a tack id that is looked up in Game.TackDefs; an empty or
                // unknown id shows a dash.
                string have = JsonReader.GetString(deco, slots[i]);
                var d = JsonReader.GetDictionary(Game.TackDefs, have);
                if (d != null)
                {
                    Font.Draw(p, Cut(Localization.English ? JsonReader.GetString(d, "en") : JsonReader.GetString(d, "de"), 26), x + 84, yy + 2, Palette.Rarity(JsonReader.GetString(d, "rar")), 1, true);
                    // Removing sends an empty item for that slot.
                    if (u.Button(x + 250, yy, 60, 15, Localization.Pick("Ablegen", "Remove"), Palette.WoodL)) g.Do("/equip", Net.NewDictionary("horse", sel, "slot", slots[i], "item", ""));
                }
                else Font.Draw(p, "–", x + 84, yy + 2, Palette.Muted);
                yy += 18;
            }
            if (deco.Count > 0 && u.Button(x, yy + 2, 120, 16, Localization.Pick("Alles ablegen", "Remove all"), Palette.Red)) g.Do("/undress", Net.NewDictionary("horse", sel));
            // Storage on the right.
            int storageX = x + 322;
            Font.Draw(p, Localization.Pick("Im Lager:", "In storage:"), storageX, y, Palette.Ink, 1, true);
            // Storage lists the stock entries that are tack definitions and have a count above 0.
            var owned = stock == null ? new List<KeyValuePair<string, object>>() : stock.Where(kv => Game.TackDefs != null && Game.TackDefs.ContainsKey(kv.Key) && Convert.ToInt64(kv.Value) > 0).ToList();
            int oy = y + 14 - scroll;
            foreach (var kv in owned)
            {
                var d = JsonReader.GetDictionary(Game.TackDefs, kv.Key);
                // Rows are drawn only while they fall inside the panel band, but every row moves
                // oy down by 17 px, so positions stay consistent while scrolling.
                if (oy > y && oy < H - 24)
                {
                    Icons.Draw(p, Icons.ForSlot(JsonReader.GetString(d, "slot")), storageX, oy - 1, 1, Col.Hex(JsonReader.GetString(d, "color")));
                    // Clicking a stored item equips it on this horse; only the item id is sent, no
                    // slot.
                    if (u.Button(storageX + 14, oy, w - (storageX - x) - 16, 15, Cut((Localization.English ? JsonReader.GetString(d, "en") : JsonReader.GetString(d, "de")) + " ×" + kv.Value, 28), Palette.Paper)) g.Do("/equip", Net.NewDictionary("horse", sel, "item", kv.Key));
                    p.Rect(storageX + 14, oy + 2, 2, 10, Palette.Rarity(JsonReader.GetString(d, "rar")));
                }
                oy += 17;
            }
            if (owned.Count == 0) Font.Wrap(p, Localization.Pick("Noch keine Ausrüstung. Gibt's im Laden, als Fundstück beim Pflegen und im Auktionshaus.", "No tack yet. Find it in the shop, while caring, or at the auction house."), storageX, y + 14, w - (storageX - x), Palette.Muted, 1, true);
        }

        /// <summary>
        /// Trade sub-tab. A horse wearing any tack only gets a prompt to take it off. A horse that
        /// is already listed gets a withdraw button or a link to the auction house. Otherwise the
        /// tab offers a market listing, an auction, a dealer sale, a show entry and friend visits.
        /// </summary>
        void Trade(Pixmap p, Dictionary<string, object> h, int x, int y, int w)
        {
            // The flag is true when the horse has no tack dictionary or an empty one, and trading
            // only continues in that case.
            bool bare = JsonReader.GetDictionary(h, "deco") == null || JsonReader.GetDictionary(h, "deco").Count == 0;
            if (!bare)
            {
                Font.Wrap(p, Localization.Pick("Zum Verkaufen, Versteigern oder Tauschen muss das Pferd erst alle Ausrüstung ablegen.", "To sell, auction or trade, the horse must first take off all tack."), x, y, w, Palette.Red, 1, true);
                if (u.Button(x, y + 28, 140, 18, Localization.Pick("Alles ablegen", "Remove all"), Palette.WoodL)) g.Do("/undress", Net.NewDictionary("horse", sel));
                return;
            }
            // A horse on the market can only be withdrawn; one at auction links to the shop's
            // auction sub-tab (sub 5).
            if (JsonReader.GetBool(h, "selling")) { Font.Draw(p, Localization.Pick("Steht im Pferdemarkt.", "Listed on the horse market."), x, y, Palette.GreenD, 1, true); if (u.Button(x, y + 16, 140, 18, Localization.Pick("Zurückziehen", "Withdraw"), Palette.Red)) g.Do("/market/cancel", Net.NewDictionary("horse", sel)); return; }
            if (JsonReader.GetBool(h, "auction")) { Font.Draw(p, Localization.Pick("Ist im Auktionshaus.", "Is in the auction house."), x, y, Palette.GreenD, 1, true); if (u.Button(x, y + 16, 160, 18, Localization.Pick("Zum Auktionshaus", "Go to auctions"), Palette.Blue)) { tab = 2; sub = 5; scroll = 0; } return; }
            long val = JsonReader.GetLong(h, "value");
            Font.Draw(p, Localization.Pick("Preis:", "Price:"), x, y + 3, Palette.Ink);
            // The price field shows the horse's value as its hint. Num sends the typed number, or
            // that value when the field is empty or not a number.
            u.Field("n_price", x + 44, y, 80, val.ToString(), false, 16);
            if (u.Button(x + 130, y, 150, 18, Localization.Pick("Im Pferdemarkt anbieten", "List on market"), Palette.Green)) g.Do("/market/sell", Net.NewDictionary("horse", sel, "price", Num("n_price", val)));
            Font.Draw(p, Localization.Pick("Startgebot:", "Start bid:"), x, y + 29, Palette.Ink);
            // The start bid defaults to half the value and the buyout to 0 when left empty;
            // auctions run for 24 hours.
            u.Field("n_start", x + 74, y + 26, 60, (val / 2).ToString(), false, 16);
            Font.Draw(p, Localization.Pick("Sofort:", "Buyout:"), x + 142, y + 29, Palette.Ink);
            u.Field("n_buy", x + 190, y + 26, 60, "", false, 16);
            if (u.Button(x + 256, y + 26, 130, 18, Localization.Pick("Versteigern (24 h)", "Auction (24 h)"), Palette.Gold)) g.Do("/auction/create", Net.NewDictionary("horse", sel, "start", Num("n_start", val / 2), "buyout", Num("n_buy", 0), "hours", 24));
            // The dealer pays 40% of the value in whole coins, multiplying before dividing: a
            // value of 1255 gives 5020 / 10 = 502. The sale itself waits for the confirmation
            // dialog.
            if (u.Button(x, y + 54, 230, 18, Localization.Pick("An den Händler (" + (val * 4 / 10) + ")", "Sell to dealer (" + (val * 4 / 10) + ")"), Palette.Red)) dlg = "dealer";
            // Show entry is offered only to horses aged 3 or more.
            if (JsonReader.GetFloat(h, "age") >= 3 && u.Button(x, y + 80, 230, 18, Localization.Pick("Zur Pferdeschau anmelden", "Enter horse show"), Palette.Purple, true, "trophy"))
                g.Do("/show/enter", Net.NewDictionary("horse", sel), r => g.Toast(Localization.Pick("Angemeldet! Die Schau endet am Sonntag.", "Entered! The show ends on Sunday.")));
            // The friend list is loaded here once if it is missing; the Friends page handles the
            // timed refreshes.
            if (friends == null) LoadFriends(false);
            Font.Draw(p, Localization.Pick("Zu Besuch schicken (3 Std.):", "Send to visit (3 h):"), x, y + 108, Palette.Ink, 1, true);
            int fx = x;
            // Up to five friends get a visit button sized to their name, laid out left to right.
            foreach (var f in JsonReader.GetList(friends, "list").Take(5))
            {
                int fw = Font.Width(JsonReader.GetString(f, "name")) + 14;
                if (u.Button(fx, y + 122, fw, 16, JsonReader.GetString(f, "name"), Palette.Teal)) g.Do("/visit", Net.NewDictionary("horse", sel, "friend", JsonReader.GetLong(f, "id")), r => g.Toast(Localization.Pick("Gute Reise!", "Have a nice trip!")));
                fx += fw + 4;
            }
            if (!JsonReader.GetList(friends, "list").Any()) Font.Draw(p, Localization.Pick("Noch keine Freunde.", "No friends yet."), x, y + 124, Palette.Muted);
        }

        /// <summary>
        /// Parses the typed text of a field id as a long; missing, empty or non-numeric text gives
        /// def. Callers pass here the same default that the field shows as its hint.
        /// </summary>
        long Num(string id, long def) { string v; long r; return u.Text.TryGetValue(id, out v) && long.TryParse(v, out r) ? r : def; }

        // --------------------------------------------------------------- shop, friends

        void Shop(Pixmap p)
        {
            // Shop page with six sub-tabs: feed, tack catalogue, yard upgrades, storage, horse
            // market and auction house. Purchases go through g.Do("/buy") with an item id.
            string[] subs = { Localization.Pick("Futter", "Feed"), Localization.Pick("Ausrüstung", "Tack"), Localization.Pick("Hof", "Yard"), Localization.Pick("Lager", "Storage"), Localization.Pick("Pferdemarkt", "Horse market"), Localization.Pick("Auktionshaus", "Auction house") };
            int cur = 10;
            for (int i = 0; i < subs.Length; i++)
            {
                int w = Font.Width(subs[i]) + 16;
                if (u.Tab(cur, 60, w, subs[i], sub == i)) { sub = i; scroll = 0; }
                cur += w + 2;
            }
            p.RoundRect(10, 82, W - 20, H - 88, 3, Palette.Ink);
            p.RoundRect(11, 83, W - 22, H - 90, 2, Palette.Paper2);
            int x = 18, y = 90, w0 = W - 36;
            var stock = JsonReader.GetDictionary(g.Player, "stock");
            var pr = JsonReader.GetDictionary(g.State, "prices");
            if (sub == 0)
            {
                // Each feed entry is a tuple of id, German name, English name, German effect and
                // English effect.
                foreach (var f in new[] { ("hay", "Heu", "Hay", "+45 Hunger", "+45 food"), ("oats", "Hafer", "Oats", "+30 Hunger, gute Laune", "+30 food, good mood"), ("carrot", "Karotte", "Carrot", "Leckerli: +Bindung", "Treat: +bond"), ("mineral", "Mineralleckstein", "Mineral lick", "+15 Gesundheit", "+15 health"), ("sugar", "Zuckerwürfel", "Sugar cube", "Zum Zähmen von Wildpferden", "For taming wild horses") })
                {
                    u.Panel(x, y, w0, 30, Palette.Paper);
                    Icons.Draw(p, f.Item1, x + 8, y + 9, 1);
                    Font.Draw(p, Localization.Pick(f.Item2, f.Item3), x + 26, y + 5, Palette.Ink, 1, true);
                    Font.Draw(p, Localization.Pick(f.Item4, f.Item5), x + 26, y + 17, Palette.Muted);
                    Font.Draw(p, Localization.Pick("Vorrat ", "Stock ") + JsonReader.GetLong(stock, f.Item1), x + 250, y + 11, Palette.Ink);
                    // Prices come from the server state, keyed by the same id.
                    u.Coins(x + 330, y + 11, JsonReader.GetLong(pr, f.Item1));
                    if (u.Button(x + w0 - 150, y + 6, 60, 18, "+1", Palette.Green)) g.Do("/buy", Net.NewDictionary("item", f.Item1, "n", 1));
                    if (u.Button(x + w0 - 84, y + 6, 76, 18, "+10", Palette.Green)) g.Do("/buy", Net.NewDictionary("item", f.Item1, "n", 10));
                    y += 34;
                }
                // The sell button gets whether any manure is in stock as its extra flag, and its
                // label shows the count × 2.
                if (u.Button(x, y + 4, 220, 20, Localization.Pick("Mist verkaufen (" + JsonReader.GetLong(stock, "manure") + " × 2)", "Sell manure (" + JsonReader.GetLong(stock, "manure") + " × 2)"), Palette.WoodL, JsonReader.GetLong(stock, "manure") > 0, "poop")) g.Do("/sellmanure");
            }
            else if (sub == 1)
            {
                if (Game.TackDefs == null) return;
                // The state's deco map holds tack id → price for the items on sale. Entries
                // without a definition are skipped and take no grid cell.
                var deco = JsonReader.GetDictionary(g.State, "deco"); int ix = y - scroll;
                int cnt = 0;
                foreach (var kv in deco)
                {
                    var d = JsonReader.GetDictionary(Game.TackDefs, kv.Key);
                    if (d == null) continue;
                    // Two columns, with a new row 30 px lower after every second item. Items
                    // outside the band between the sub-tabs and the bottom line are not drawn.
                    int tx = x + (cnt % 2) * (w0 / 2);
                    if (ix > 84 && ix < H - 30)
                    {
                        u.Panel(tx, ix, w0 / 2 - 4, 26, Palette.Paper);
                        Icons.Draw(p, Icons.ForSlot(JsonReader.GetString(d, "slot")), tx + 6, ix + 7, 1, Col.Hex(JsonReader.GetString(d, "color")));
                        Font.Draw(p, Cut(Localization.English ? JsonReader.GetString(d, "en") : JsonReader.GetString(d, "de"), 24), tx + 22, ix + 9, Palette.Ink);
                        if (u.Button(tx + w0 / 2 - 76, ix + 4, 68, 18, kv.Value + "", Palette.Green, true, "shoe")) g.Do("/buy", Net.NewDictionary("item", kv.Key));
                    }
                    if (++cnt % 2 == 0) ix += 30;
                }
                Font.Draw(p, Localization.Pick("Seltene, epische und legendäre Teile gibt es nur als Fundstück oder im Auktionshaus.", "Rare, epic and legendary items only as finds or at the auction house."), x, H - 24, Palette.Muted);
            }
            else if (sub == 2)
            {
                // up maps upgrade id → price. Up draws one row and moves y down by 40. An upgrade
                // counts as owned when the stock holds it, and an owned upgrade shows no buy
                // button.
                var up = JsonReader.GetDictionary(g.State, "upgrades");
                void Up(string id, string de, string en, string dde, string den, string ic)
                {
                    u.Panel(x, y, w0, 36, Palette.Paper);
                    Icons.Draw(p, ic, x + 8, y + 12, 1);
                    Font.Draw(p, Localization.Pick(de, en), x + 26, y + 7, Palette.Ink, 1, true);
                    Font.Draw(p, Localization.Pick(dde, den), x + 26, y + 20, Palette.Muted);
                    if (JsonReader.GetLong(stock, id) > 0) Font.Draw(p, Localization.Pick("vorhanden ✓", "owned"), x + w0 - 90, y + 14, Palette.GreenD, 1, true);
                    else if (u.Button(x + w0 - 100, y + 9, 92, 18, JsonReader.GetLong(up, id) + "", Palette.Green, true, "shoe")) g.Do("/buy", Net.NewDictionary("item", id));
                    y += 40;
                }
                Up("autowater", "Selbsttränke", "Automatic waterer", "Der Wassertrog wird nie mehr leer.", "The trough never runs dry.", "water");
                Up("haynet", "Heunetz", "Hay net", "Hungrige Pferde nehmen sich selbst Heu aus dem Vorrat.", "Hungry horses help themselves to hay from storage.", "hay");
                Up("lasso", "Lasso", "Lasso", "Damit kannst du Wildpferde fangen, die manchmal vorbeigaloppieren.", "Catch the wild horses that sometimes gallop past.", "lasso");
                // The pasture expansion can be bought again and again, so it always shows a buy
                // button along with the current slot count and price.
                u.Panel(x, y, w0, 36, Palette.Paper);
                Icons.Draw(p, "horse", x + 8, y + 12, 1);
                Font.Draw(p, Localization.Pick("Weide vergrößern (+2 Plätze, jetzt " + JsonReader.GetLong(g.Player, "slots") + ")", "Bigger pasture (+2 spots, now " + JsonReader.GetLong(g.Player, "slots") + ")"), x + 26, y + 7, Palette.Ink, 1, true);
                Font.Draw(p, Localization.Pick("Mehr Platz für deine Herde. Fohlen dürfen die Weide überfüllen.", "More room for your herd. Foals may overfill the pasture."), x + 26, y + 20, Palette.Muted);
                if (u.Button(x + w0 - 100, y + 9, 92, 18, JsonReader.GetLong(g.Player, "slotPrice") + "", Palette.Green, true, "shoe")) g.Do("/buy", Net.NewDictionary("item", "slots"));
            }
            else if (sub == 3)
            {
                if (Game.TackDefs == null) return;
                // The collection count is the length of the state's found list, or 0 when it is
                // missing or not a list.
                int owned = g.State.ContainsKey("found") && g.State["found"] is System.Collections.IList lst ? lst.Count : 0;
                Font.Draw(p, Localization.Pick(string.Format("Sammlung: {0} von {1} Teilen gefunden", owned, Game.TackDefs.Count), string.Format("Collection: {0} of {1} items found", owned, Game.TackDefs.Count)), x, y, Palette.Ink, 1, true);
                // The progress bar divides by at least 1, so an empty definition table gives 0
                // rather than a division by zero.
                u.Bar(x + 260, y + 2, 200, owned / (float)Math.Max(1, Game.TackDefs.Count), Palette.Gold);
                int iy = y + 18 - scroll;
                foreach (var kv in stock.Where(kv => Game.TackDefs.ContainsKey(kv.Key) && Convert.ToInt64(kv.Value) > 0))
                {
                    var d = JsonReader.GetDictionary(Game.TackDefs, kv.Key);
                    if (iy > 100 && iy < H - 26)
                    {
                        u.Panel(x, iy, w0, 22, Palette.Paper);
                        p.Rect(x + 2, iy + 3, 3, 16, Palette.Rarity(JsonReader.GetString(d, "rar")));
                        Icons.Draw(p, Icons.ForSlot(JsonReader.GetString(d, "slot")), x + 8, iy + 5, 1, Col.Hex(JsonReader.GetString(d, "color")));
                        Font.Draw(p, (Localization.English ? JsonReader.GetString(d, "en") : JsonReader.GetString(d, "de")) + "  ×" + kv.Value, x + 24, iy + 6, Palette.Ink);
                        Font.Draw(p, Localization.PickText(Rarity(JsonReader.GetString(d, "rar"))), x + 280, iy + 6, Palette.Rarity(JsonReader.GetString(d, "rar")), 1, true);
                        // Auctioning an item opens a dialog filled in with a start bid of 50 and
                        // no buyout.
                        if (u.Button(x + w0 - 110, iy + 2, 102, 17, Localization.Pick("Versteigern", "Auction"), Palette.Gold)) { dlg = "auctionItem"; dlgData = Net.NewDictionary("item", kv.Key); u.Text["n_astart"] = "50"; u.Text["n_abuy"] = ""; }
                    }
                    iy += 25;
                }
            }
            else if (sub == 4) Market(p, x, y, w0);
            else Auction(p, x, y, w0);
        }

        /// <summary>
        /// Returns the localized text dictionary for a rarity key from Game.RarityDefs.
        /// </summary>
        static Dictionary<string, object> Rarity(string r) => JsonReader.GetDictionary(Game.RarityDefs, r);

        /// <summary>
        /// Horse market sub-tab. Listings are fetched when missing or older than 20 seconds, and
        /// each 60 px row shows a thumbnail, the details and a buy or withdraw button.
        /// </summary>
        void Market(Pixmap p, int x, int y, int w)
        {
            if (market == null || Environment.TickCount / 1000.0 - marketAt > 20) { marketAt = Environment.TickCount / 1000.0; Net.Call("GET", "/market", null, (r, e) => { market = r; Dirty = true; }); }
            var items = JsonReader.GetList(market, "items");
            int ly = y - scroll;
            foreach (var o in items)
            {
                if (ly > 84 && ly < H - 40)
                {
                    u.Panel(x, ly, w, 56, Palette.Paper);
                    Pasture(p, x + 3, ly + 3, 110, 50);
                    p.Draw(Thumb(o, 110, 50), x + 3, ly + 3);
                    Font.Draw(p, SexSign(o) + " " + JsonReader.GetString(o, "name") + " · " + Card.Age(JsonReader.GetFloat(o, "age")), x + 120, ly + 8, Palette.Ink, 1, true);
                    Font.Draw(p, Localization.PickText(JsonReader.GetDictionary(o, "color")) + " · " + Localization.PickText(JsonReader.GetDictionary(o, "type")), x + 120, ly + 21, Palette.Muted);
                    // When the seller is empty, the line ends with the dealer word instead, for
                    // example "Speed 5 · Stamina 7 · by Dealer".
                    Font.Draw(p, Localization.Pick("Tempo " + JsonReader.GetLong(o, "speed") + " · Ausdauer " + JsonReader.GetLong(o, "stamina") + " · von " + JsonReader.GetString(o, "seller"), "Speed " + JsonReader.GetLong(o, "speed") + " · Stamina " + JsonReader.GetLong(o, "stamina") + " · by " + JsonReader.GetString(o, "seller")).Replace("von  ", "").Replace("· von ·", "") + (JsonReader.GetString(o, "seller") == "" ? Localization.Pick("Händler", "Dealer") : ""), x + 120, ly + 34, Palette.Muted);
                    if (JsonReader.GetBool(o, "mine"))
                    {
                        // The player's own listings are withdrawn by horse id; clearing market
                        // forces a fresh fetch.
                        if (u.Button(x + w - 110, ly + 18, 100, 20, Localization.Pick("Zurückziehen", "Withdraw"), Palette.Red)) g.Do("/market/cancel", Net.NewDictionary("horse", JsonReader.GetLong(o, "id")), r => { market = null; });
                    }
                    else if (u.Button(x + w - 110, ly + 18, 100, 20, JsonReader.GetLong(o, "price") + "", Palette.Green, JsonReader.GetLong(g.Player, "coins") >= JsonReader.GetLong(o, "price"), "shoe"))
                        g.Do("/market/buy", Net.NewDictionary("id", JsonReader.GetLong(o, "mid")), r => { market = null; g.Toast(Localization.Pick("Gekauft! Dein neues Pferd ist auf dem Weg.", "Bought! Your new horse is on its way.")); });
                }
                ly += 60;
            }
            if (!items.Any()) Font.Draw(p, Localization.Pick("Gerade nichts im Angebot.", "Nothing for sale right now."), x, y, Palette.Muted);
        }

        /// <summary>
        /// Auction sub-tab, fetched every 10 seconds. Each lot is either a horse or a stack of
        /// tack. The player can cancel their own lots that have no bids, bid the server's minimum,
        /// or buy out.
        /// </summary>
        void Auction(Pixmap p, int x, int y, int w)
        {
            if (auction == null || Environment.TickCount / 1000.0 - auctionAt > 10) { auctionAt = Environment.TickCount / 1000.0; Net.Call("GET", "/auction", null, (r, e) => { auction = r; Dirty = true; }); }
            var items = JsonReader.GetList(auction, "items");
            int ly = y - scroll;
            foreach (var o in items)
            {
                if (ly > 84 && ly < H - 40)
                {
                    // Lots the player currently leads are tinted green and get no bid buttons.
                    bool leading = JsonReader.GetBool(o, "leading");
                    u.Panel(x, ly, w, 56, leading ? Col.Hex("E6F2D2") : Palette.Paper);
                    var horse = JsonReader.GetDictionary(o, "horse");
                    string line;
                    if (horse != null) { Pasture(p, x + 3, ly + 3, 110, 50); p.Draw(Thumb(horse, 110, 50), x + 3, ly + 3); line = SexSign(horse) + " " + JsonReader.GetString(horse, "name") + " – " + Localization.PickText(JsonReader.GetDictionary(horse, "color")); }
                    else { var d = JsonReader.GetDictionary(Game.TackDefs, JsonReader.GetString(o, "item")); Icons.Draw(p, d != null ? Icons.ForSlot(JsonReader.GetString(d, "slot")) : JsonReader.GetString(o, "item"), x + 24, ly + 10, 2, d != null ? Col.Hex(JsonReader.GetString(d, "color")) : 0); line = JsonReader.GetLong(o, "n") + "× " + (d != null ? (Localization.English ? JsonReader.GetString(d, "en") : JsonReader.GetString(d, "de")) : JsonReader.GetString(o, "item")); if (d != null) p.Rect(x + 3, ly + 3, 3, 38, Palette.Rarity(JsonReader.GetString(d, "rar"))); }
                    Font.Draw(p, Cut(line, 44), x + 120, ly + 8, Palette.Ink, 1, true);
                    // Before the first bid the start price shows; after it, the amount, the bidder
                    // and the bid count.
                    string bid = JsonReader.GetLong(o, "bid") > 0 ? Localization.Pick("Gebot " + JsonReader.GetLong(o, "bid") + " von " + JsonReader.GetString(o, "bidder") + " (" + JsonReader.GetLong(o, "bids") + ")", "Bid " + JsonReader.GetLong(o, "bid") + " by " + JsonReader.GetString(o, "bidder") + " (" + JsonReader.GetLong(o, "bids") + ")") : Localization.Pick("Start " + JsonReader.GetLong(o, "start"), "Start " + JsonReader.GetLong(o, "start"));
                    Font.Draw(p, bid + " · " + Localization.Pick("noch ", "") + Widgets.Time(JsonReader.GetLong(o, "left")) + Localization.Pick("", " left"), x + 120, ly + 21, Palette.Muted);
                    Font.Draw(p, Localization.Pick("von ", "by ") + JsonReader.GetString(o, "seller") + (JsonReader.GetLong(o, "buyout") > 0 ? Localization.Pick(" · Sofortkauf " + JsonReader.GetLong(o, "buyout"), " · Buyout " + JsonReader.GetLong(o, "buyout")) : ""), x + 120, ly + 34, Palette.Muted);
                    if (JsonReader.GetBool(o, "mine"))
                    {
                        // A seller can cancel only while nobody has bid.
                        if (JsonReader.GetLong(o, "bids") == 0 && u.Button(x + w - 110, ly + 18, 100, 20, Localization.Pick("Abbrechen", "Cancel"), Palette.Red)) g.Do("/auction/cancel", Net.NewDictionary("id", JsonReader.GetLong(o, "id")), r => { auction = null; });
                    }
                    else if (!leading)
                    {
                        // A bid always offers exactly the lot's min amount. Each success clears
                        // auction, so the next frame fetches the current bids.
                        if (u.Button(x + w - 214, ly + 18, 100, 20, JsonReader.GetLong(o, "min") + "", Palette.Gold, JsonReader.GetLong(g.Player, "coins") >= JsonReader.GetLong(o, "min"), "shoe")) g.Do("/auction/bid", Net.NewDictionary("id", JsonReader.GetLong(o, "id"), "amount", JsonReader.GetLong(o, "min")), r => { auction = null; });
                        if (JsonReader.GetLong(o, "buyout") > 0 && u.Button(x + w - 110, ly + 18, 100, 20, Localization.Pick("Sofort", "Buyout"), Palette.Green, JsonReader.GetLong(g.Player, "coins") >= JsonReader.GetLong(o, "buyout"))) g.Do("/auction/bid", Net.NewDictionary("id", JsonReader.GetLong(o, "id"), "buyout", true), r => { auction = null; });
                    }
                    else Font.Draw(p, Localization.Pick("Du führst!", "You lead!"), x + w - 100, ly + 18, Palette.GreenD, 1, true);
                }
                ly += 60;
            }
            if (!items.Any()) Font.Wrap(p, Localization.Pick("Keine Auktionen. Versteigere Pferde im Stutbuch (Handel) oder Ausrüstung im Lager.", "No auctions. Auction horses in the studbook (Trade) or tack from storage."), x, y, w, Palette.Muted, 1, true);
        }

        /// <summary>
        /// Fetches the friend list. Then, for every friend offering studs, it fetches that friend's
        /// herd and keeps the adult stallions with a stud fee of 0 or more, tagged with the
        /// friend's name. The herd requests run independently, and after each reply friendStuds is set
        /// to the shared list, so Breed shows studs as they arrive.
        /// </summary>
        void LoadFriends(bool herds)
        {
            friendsAt = Environment.TickCount / 1000.0;
            Net.Call("GET", "/friends", null, (r, e) =>
            {
                // friends is replaced even by a failed (null) reply, and in that case nothing more
                // is requested.
                friends = r; Dirty = true; if (r == null) return;
                var all = new List<(Dictionary<string, object> o, string owner)>();
                foreach (var f in JsonReader.GetList(r, "list").Where(f => JsonReader.GetLong(f, "studs") > 0))
                {
                    string nm = JsonReader.GetString(f, "name");
                    Net.Call("GET", "/friend/herd", Net.NewDictionary("id", JsonReader.GetLong(f, "id")), (rh, e2) =>
                    {
                        if (rh == null) return;
                        foreach (var o in JsonReader.GetList(rh, "horses").Where(h => JsonReader.GetLong(h, "sex") == 1 && JsonReader.GetLong(h, "studFee") >= 0 && JsonReader.GetBool(h, "adult")))
                            all.Add((o, nm));
                        friendStuds = all; Dirty = true;
                    });
                }
            });
        }
        /// <summary>
        /// Friends' studs collected by LoadFriends, each paired with its owner's name; null until
        /// the first herd reply arrives.
        /// </summary>
        List<(Dictionary<string, object> o, string owner)> friendStuds;

        /// <summary>
        /// Friends page: a Friends sub-tab with code exchange, pending requests and the friend
        /// list, and a Horse show sub-tab. Viewing a friend's herd replaces the list until Back is
        /// pressed.
        /// </summary>
        void Friends(Pixmap p)
        {
            string[] subs = { Localization.Pick("Freunde", "Friends"), Localization.Pick("Pferdeschau", "Horse show") };
            int cur = 10;
            for (int i = 0; i < subs.Length; i++)
            {
                int w = Font.Width(subs[i]) + 16;
                if (u.Tab(cur, 60, w, subs[i], sub == i)) { sub = i; scroll = 0; friendView = null; }
                cur += w + 2;
            }
            p.RoundRect(10, 82, W - 20, H - 88, 3, Palette.Ink);
            p.RoundRect(11, 83, W - 22, H - 90, 2, Palette.Paper2);
            int x = 18, y = 90, w0 = W - 36;
            if (sub == 1) { Show(p, x, y, w0); return; }
            // Friend data is fetched again when it is missing or older than 30 seconds, which
            // includes after any action that cleared it.
            if (friends == null || Environment.TickCount / 1000.0 - friendsAt > 30) LoadFriends(true);

            if (friendView != null) { FriendHerd(p, x, y, w0); return; }

            Font.Draw(p, Localization.Pick("Dein Freundescode:", "Your friend code:"), x, y + 4, Palette.Ink);
            Font.Draw(p, JsonReader.GetString(friends, "code"), x + 120, y, Palette.Wood, 2, true);
            Font.Draw(p, Localization.Pick("Code eines Freundes:", "Friend's code:"), x + 260, y + 4, Palette.Ink);
            u.Field("fcode", x + 390, y, 90, "ABC123", false, 16);
            // The reply says whether a request was sent or the friendship started at once;
            // clearing friends makes the list reload.
            if (u.Button(x + 486, y, 80, 18, Localization.Pick("Hinzufügen", "Add"), Palette.Green)) g.Do("/friend/add", Net.NewDictionary("code", u.Text["fcode"]), r => { u.Text["fcode"] = ""; friends = null; g.Toast(JsonReader.Has(r, "sent") ? Localization.Pick("Anfrage gesendet.", "Request sent.") : Localization.Pick("Ihr seid jetzt Freunde!", "You are friends now!")); });

            int ly = y + 28;
            foreach (var r in JsonReader.GetList(friends, "pending"))
            {
                u.Panel(x, ly, w0, 22, Col.Hex("FFF1C8"));
                Font.Draw(p, Localization.Pick(JsonReader.GetString(r, "name") + " möchte dein Freund sein.", JsonReader.GetString(r, "name") + " wants to be your friend."), x + 8, ly + 6, Palette.Ink);
                if (u.Button(x + w0 - 90, ly + 2, 82, 17, Localization.Pick("Annehmen", "Accept"), Palette.Green)) g.Do("/friend/accept", Net.NewDictionary("id", JsonReader.GetLong(r, "id")), r2 => friends = null);
                ly += 25;
            }
            // The number of gifts left today enables or disables every gift button; each friend
            // row offers hay, oats and carrot.
            long left = JsonReader.GetLong(friends, "giftsLeft");
            foreach (var f in JsonReader.GetList(friends, "list"))
            {
                u.Panel(x, ly, w0, 48, Palette.Paper);
                var star = JsonReader.GetDictionary(f, "star");
                if (star != null) { Pasture(p, x + 3, ly + 3, 70, 42); p.Draw(Thumb(star, 70, 42), x + 3, ly + 3); }
                p.Rect(x + 80, ly + 8, 5, 5, JsonReader.GetBool(f, "online") ? Palette.Green : Col.Hex("A0A0A0"));
                Font.Draw(p, JsonReader.GetString(f, "name"), x + 90, ly + 6, Palette.Ink, 1, true);
                Font.Draw(p, Localization.Pick(JsonReader.GetLong(f, "herd") + " Pferde · " + JsonReader.GetLong(f, "studs") + " Deckhengste", JsonReader.GetLong(f, "herd") + " horses · " + JsonReader.GetLong(f, "studs") + " studs"), x + 90, ly + 19, Palette.Muted);
                if (u.Button(x + 90, ly + 30, 80, 15, Localization.Pick("Herde ansehen", "View herd"), Palette.Teal))
                {
                    // The friend id is kept as text and sent as it is; clearing friendHerd makes that
                    // friend's herd load.
                    friendView = JsonReader.GetString(f, "id"); friendHerd = null; scroll = 0;
                }
                // Gift buttons.
                int gx = x + w0 - 170;
                Font.Draw(p, Localization.Pick("Schenken:", "Gift:"), gx - 2, ly + 6, Palette.Muted);
                foreach (var item in new[] { "hay", "oats", "carrot" })
                {
                    if (u.Button(gx, ly + 18, 50, 20, "3", Palette.WoodL, left > 0, item))
                        g.Do("/gift", Net.NewDictionary("friend", JsonReader.GetLong(f, "id"), "item", item), r => { friends = null; g.Toast(Localization.Pick("Geschenk verschickt!", "Gift sent!")); });
                    gx += 54;
                }
                if (u.Link(x + 180, ly + 33, Localization.Pick("entfernen", "remove"), Palette.Red))
                    g.Do("/friend/remove", Net.NewDictionary("id", JsonReader.GetLong(f, "id")), r => friends = null);
                ly += 52;
            }
            if (!JsonReader.GetList(friends, "list").Any()) Font.Wrap(p, Localization.Pick("Teile deinen Code mit Freunden. Dann könnt ihr euch Pferde zu Besuch schicken, Deckhengste ausleihen und Futter schenken.", "Share your code with friends. Then you can send horses to visit, borrow studs and gift feed."), x, ly + 4, w0, Palette.Muted, 1, true);
            Font.Draw(p, Localization.Pick("Geschenke heute noch: " + left, "Gifts left today: " + left), x, H - 22, Palette.Muted);
        }

        /// <summary>
        /// Shows a friend's herd in three columns with rows 90 px apart. friendHerd is set to an empty
        /// dictionary before the request, so the herd is requested only once, and a failed reply
        /// leaves it empty.
        /// </summary>
        void FriendHerd(Pixmap p, int x, int y, int w)
        {
            if (friendHerd == null) { friendHerd = new Dictionary<string, object>(); Net.Call("GET", "/friend/herd", Net.NewDictionary("id", friendView), (r, e) => { friendHerd = r ?? new Dictionary<string, object>(); Dirty = true; }); }
            if (u.Button(x, y, 70, 18, Localization.Pick("‹ Zurück", "‹ Back"), Palette.WoodL)) { friendView = null; return; }
            Font.Draw(p, Localization.Pick("Herde von ", "Herd of ") + JsonReader.GetString(friendHerd, "name"), x + 80, y + 2, Palette.Ink, 2);
            int ly = y + 28 - scroll;
            int cnt = 0;
            foreach (var o in JsonReader.GetList(friendHerd, "horses"))
            {
                int tx = x + (cnt % 3) * (w / 3), ww = w / 3 - 4;
                if (ly > 84 && ly < H - 60)
                {
                    u.Panel(tx, ly, ww, 86, Palette.Paper);
                    Pasture(p, tx + 3, ly + 3, ww - 6, 44);
                    p.Draw(Thumb(o, ww - 6, 44), tx + 3, ly + 3);
                    Font.Draw(p, SexSign(o) + " " + Cut(JsonReader.GetString(o, "name"), 14), tx + 6, ly + 50, Palette.Ink, 1, true);
                    Font.Draw(p, Cut(Localization.PickText(JsonReader.GetDictionary(o, "color")), 26), tx + 6, ly + 62, Palette.Muted);
                    // Stallions with a fee of 0 or more are marked as studs, with their fee.
                    if (JsonReader.GetLong(o, "studFee") >= 0 && JsonReader.GetLong(o, "sex") == 1)
                        Font.Draw(p, Localization.Pick("Deckhengst · " + JsonReader.GetLong(o, "studFee"), "Stud · " + JsonReader.GetLong(o, "studFee")), tx + 6, ly + 74, Palette.GreenD);
                }
                if (++cnt % 3 == 0) ly += 90;
            }
            Font.Draw(p, Localization.Pick("Deckhengste wählst du im Stutbuch deiner Stute unter „Zucht“.", "Pick studs in your mare's studbook under “Breeding”."), x, H - 22, Palette.Muted);
        }

        /// <summary>
        /// Horse-show sub-tab, fetched when missing or older than 30 seconds. It shows the week,
        /// the number of entries, the time left, the player's entered horse (found by id in their
        /// herd), and last week's top six in a 3 × 2 grid with the winner highlighted.
        /// </summary>
        void Show(Pixmap p, int x, int y, int w)
        {
            if (show == null || Environment.TickCount / 1000.0 - showAt > 30) { showAt = Environment.TickCount / 1000.0; Net.Call("GET", "/show", null, (r, e) => { show = r; Dirty = true; }); }
            Icons.Draw(p, "trophy", x, y, 2);
            Font.Draw(p, Localization.Pick("Pferdeschau", "Horse show") + " " + JsonReader.GetString(show, "week"), x + 30, y, Palette.Ink, 2);
            Font.Draw(p, Localization.Pick(JsonReader.GetLong(show, "count") + " Teilnehmer · endet in " + Widgets.Time(JsonReader.GetLong(show, "endsIn")), JsonReader.GetLong(show, "count") + " entries · ends in " + Widgets.Time(JsonReader.GetLong(show, "endsIn"))), x + 30, y + 22, Palette.Muted);
            long entered = JsonReader.GetLong(show, "entered");
            var me = g.Horses.FirstOrDefault(h => JsonReader.GetLong(h, "id") == entered);
            Font.Draw(p, me != null ? Localization.Pick("Dein Pferd: ", "Your horse: ") + JsonReader.GetString(me, "name") : Localization.Pick("Melde ein erwachsenes Pferd im Stutbuch unter „Handel“ an.", "Enter an adult horse in the studbook under “Trade”."), x, y + 40, me != null ? Palette.GreenD : Palette.Ink, 1, me != null);
            Font.Wrap(p, Localization.Pick("Bewertet werden seltene Farben, Bindung, Gesundheit und Pflege. Die besten drei gewinnen Hufeisen und seltene Ausrüstung.", "Judged on rare colours, bond, health and grooming. The top three win horseshoes and rare tack."), x, y + 56, w, Palette.Muted, 1, true);
            var lastWeek = JsonReader.GetDictionary(show, "last");
            if (lastWeek == null) return;
            Font.Draw(p, Localization.Pick("Letzte Woche:", "Last week:"), x, y + 84, Palette.Ink, 1, true);
            int cnt = 0;
            foreach (var t in JsonReader.GetList(lastWeek, "top").Take(6))
            {
                int tx = x + (cnt % 3) * (w / 3), ty = y + 98 + (cnt / 3) * 96, ww = w / 3 - 4;
                u.Panel(tx, ty, ww, 92, cnt == 0 ? Col.Hex("FFF1C8") : Palette.Paper);
                Pasture(p, tx + 3, ty + 3, ww - 6, 46);
                p.Draw(Thumb(t, ww - 6, 46), tx + 3, ty + 3);
                Font.Draw(p, "#" + JsonReader.GetLong(t, "place") + " " + Cut(JsonReader.GetString(t, "name"), 14), tx + 6, ty + 52, Palette.Ink, 1, true);
                Font.Draw(p, Cut(Localization.PickText(JsonReader.GetDictionary(t, "color")), 26), tx + 6, ty + 64, Palette.Muted);
                Font.Draw(p, JsonReader.GetString(t, "owner"), tx + 6, ty + 76, Palette.Muted);
                cnt++;
            }
        }


        /// <summary>
        /// Settings page. Every change writes g.Set and calls g.ApplySettings at once; log out and
        /// quit sit at the bottom.
        /// </summary>
        void SettingsTab(Pixmap p)
        {
            int x = 24, y = 70;
            Font.Draw(p, Localization.Pick("Sprache", "Language"), x, y + 4, Palette.Ink, 1, true);
            if (u.Button(x + 130, y, 80, 18, "Deutsch", Localization.English ? Palette.PaperDark : Palette.Gold)) { g.Set.Lang = "de"; g.ApplySettings(); }
            if (u.Button(x + 214, y, 80, 18, "English", Localization.English ? Palette.Gold : Palette.PaperDark)) { g.Set.Lang = "en"; g.ApplySettings(); }
            y += 30;
            Font.Draw(p, Localization.Pick("Bildschirm", "Screen"), x, y + 4, Palette.Ink, 1, true);
            // Button 0 is the main screen, and buttons 1 to min(4, count) pick a monitor; with a
            // single monitor only the main button shows. Example: 3 monitors give Main, Nr. 1, Nr.
            // 2 and Nr. 3.
            int mons = Desk.AllMons.Count;
            for (int i = 0; i <= Math.Min(4, mons); i++)
            {
                if (mons < 2 && i > 0) break;
                if (u.Button(x + 130 + i * 64, y, 60, 18, i == 0 ? Localization.Pick("Haupt", "Main") : "Nr. " + i, g.Set.Mon == i ? Palette.Gold : Palette.PaperDark))
                { g.Set.Mon = i; g.ApplySettings(); }
            }
            y += 30;
            Font.Draw(p, Localization.Pick("Pferdegröße", "Horse size"), x, y + 4, Palette.Ink, 1, true);
            for (int i = 0; i <= 5; i++)
            {
                // The scale options are 0 (Auto) followed by 2× to 6×: i 1 gives 2 and i 5 gives
                // 6.
                int v = i == 0 ? 0 : (i + 1);
                if (u.Button(x + 130 + i * 50, y, 46, 18, v == 0 ? "Auto" : v + "×", g.Set.Scale == v ? Palette.Gold : Palette.PaperDark)) { g.Set.Scale = v; g.ApplySettings(); }
            }
            y += 30;
            Font.Draw(p, Localization.Pick("Mit Windows starten", "Start with Windows"), x, y + 4, Palette.Ink, 1, true);
            if (u.Button(x + 180, y, 60, 18, g.Set.Autostart ? Localization.Pick("An", "On") : Localization.Pick("Aus", "Off"), g.Set.Autostart ? Palette.Green : Palette.PaperDark))
            { g.Set.Autostart = !g.Set.Autostart; g.ApplySettings(); }
            y += 40;
            u.Panel(x - 6, y, W - 36, 74, Palette.Paper2);
            Font.Draw(p, Localization.Pick("Konto: ", "Account: ") + JsonReader.GetString(g.Player, "name"), x, y + 8, Palette.Ink, 1, true);
            Font.Wrap(p, Localization.Pick("Dein Hof liegt sicher auf dem Server. Auf einem anderen PC einfach anmelden.", "Your ranch is stored safely on the server. Just log in on another PC."), x, y + 22, W - 60, Palette.Muted, 1, true);
            if (u.Button(x, y + 48, 120, 18, Localization.Pick("Abmelden", "Log out"), Palette.Red))
            {
                // Log out: the server call's result is not awaited, the stored token is cleared,
                // Player is set to null, and every actor leaves Own and is disposed before the
                // dictionary is emptied.
                Net.Call("POST", "/logout", null, null);
                Net.SaveToken(null);
                g.Player = null;
                foreach (var a in g.Actors.Values) { g.Own.Remove(a.Win?.Handle ?? IntPtr.Zero); a.Dispose(); }
                g.Actors.Clear();
                Dirty = true;
            }
            if (u.Button(x + 130, y + 48, 120, 18, Localization.Pick("Beenden", "Quit"), Palette.WoodL)) g.Quit();
            // Shows the assembly version with three parts, such as 1.4.2.
            Font.Draw(p, "Maneside " + typeof(Menu).Assembly.GetName().Version.ToString(3) + " · ranch-game.example", x, H - 24, Palette.Muted);
        }

        // --------------------------------------------------------------- dialogs

        void Dialog(Pixmap p)
        {
            // Modal dialogs over the page: the page is darkened, a 300×120 card is drawn centred
            // at (160, 150), and the dialog named by dlg runs on it. Confirming an action closes
            // the dialog by setting dlg to null.
            p.Rect(4, 56, W - 8, H - 60, 0x661A1214u);
            // Every pixel from row 57 down (index / W) is blended 45% toward ink, on top of the
            // translucent rectangle that has already darkened the content panel.
            for (int i = 0; i < p.D.Length; i++) if (i / W > 56) p.D[i] = Col.Mix(p.D[i], Palette.Ink, 0.45f);
            int w = 300, h = 120, x = (W - w) / 2, y = (H - h) / 2;
            u.Panel(x, y, w, h, Palette.Paper);
            if (u.Close(x + w - 18, y + 4)) { dlg = null; return; }
            if (dlg == "rename")
            {
                Font.Draw(p, Localization.Pick("Neuer Name:", "New name:"), x + 12, y + 14, Palette.Ink, 1, true);
                u.Field("rename", x + 12, y + 30, w - 24);
                // Enter also saves, and the name is sent as typed.
                if (u.Button(x + 12, y + 80, w - 24, 22, Localization.Pick("Speichern", "Save"), Palette.Green) || enter) { g.Do("/rename", Net.NewDictionary("horse", sel, "name", u.Text["rename"])); dlg = null; }
            }
            else if (dlg == "dealer")
            {
                Font.Wrap(p, Localization.Pick("Wirklich an den Händler verkaufen? Das Pferd kommt danach in den Pferdemarkt und ist weg.", "Really sell to the dealer? The horse goes to the horse market and is gone."), x + 12, y + 14, w - 24, Palette.Ink, 1, true);
                // The dealer sale happens only here, and the toast shows the coins from the reply.
                if (u.Button(x + 12, y + 80, 130, 22, Localization.Pick("Ja, verkaufen", "Yes, sell"), Palette.Red)) { g.Do("/dealer", Net.NewDictionary("horse", sel), r => g.Toast(Localization.Pick("Verkauft für " + JsonReader.GetLong(r, "coins") + " Hufeisen.", "Sold for " + JsonReader.GetLong(r, "coins") + " horseshoes."))); dlg = null; }
                if (u.Button(x + w - 142, y + 80, 130, 22, Localization.Pick("Abbrechen", "Cancel"), Palette.WoodL)) { dlg = null; return; }
            }
            else if (dlg == "auctionItem")
            {
                var d = JsonReader.GetDictionary(Game.TackDefs, JsonReader.GetString(dlgData, "item"));
                Font.Draw(p, d != null ? (Localization.English ? JsonReader.GetString(d, "en") : JsonReader.GetString(d, "de")) : "", x + 12, y + 12, Palette.Ink, 1, true);
                Font.Draw(p, Localization.Pick("Startgebot:", "Start bid:"), x + 12, y + 36, Palette.Ink);
                u.Field("n_astart", x + 100, y + 32, 80, "50", false, 16);
                Font.Draw(p, Localization.Pick("Sofortkauf:", "Buyout:"), x + 12, y + 58, Palette.Ink);
                u.Field("n_abuy", x + 100, y + 54, 80, Localization.Pick("optional", "optional"), false, 16);
                // Posts a single unit for 24 hours, with the start and the buyout parsed from the
                // fields (50 and 0 if unusable), then clears auction so the auction list reloads.
                if (u.Button(x + 12, y + 86, w - 24, 22, Localization.Pick("Versteigern (24 h)", "Auction (24 h)"), Palette.Gold))
                { g.Do("/auction/create", Net.NewDictionary("item", JsonReader.GetString(dlgData, "item"), "n", 1, "start", Num("n_astart", 50), "buyout", Num("n_abuy", 0), "hours", 24), r => { auction = null; g.Toast(Localization.Pick("Im Auktionshaus!", "Listed at the auction house!")); }); dlg = null; }
            }
        }
    }
}
