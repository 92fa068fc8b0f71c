/*
 * Shows a popup card for one horse as an immediate-mode panel, where each Draw rebuilds everything
 * and each Widgets call both draws a control and reports whether it was hit. Mouse events store
 * coordinates divided by g.UiScale and set Dirty; a click runs Draw once with Clicked set so the
 * hit control acts, and Update redraws dirty cards on later ticks. Care actions animate the actor
 * locally, send the action to the server, and mark the card dirty when the reply arrives. Owned
 * horses are read from g.Horses by id, while guests use their own record.
 */
using System;
using System.Linq;

namespace Maneside
{
    /// <summary>Popup info / care card for one horse.</summary>
    public sealed class Card
    {
        readonly Game g;
        public LayerWindow Win;
        public bool Dirty;
        Actor a;                                // whose info we show
        /// <summary>
        /// These are art pixels; the window is this size times g.UiScale.
        /// </summary>
        const int W = 212, H = 176;
        readonly Widgets u = new Widgets();

        public Card(Game gm)
        {
            g = gm;
            Win = new LayerWindow(W * g.UiScale, H * g.UiScale, false, true, false);
            Win.MouseMove += (x, y) => { u.Mx = x / g.UiScale; u.My = y / g.UiScale; Dirty = true; };
            // Clicked is true only during this one Draw, so no other redraw can trigger a button.
            Win.MouseDown += (x, y) => { u.Cx = x / g.UiScale; u.Cy = y / g.UiScale; u.Clicked = true; Draw(); u.Clicked = false; Dirty = true; };
            Win.MouseLeave += () => { u.Mx = -1; Dirty = true; };
            // Any loss of activation closes the card.
            Win.Deactivated += () => Hide();
        }
        public void Rescale() => Win.Resize(W * g.UiScale, H * g.UiScale);
        public void Hide() { a = null; Win.Hide(); }

        public void Open(Actor ac)
        {
            if (ac == null) return;
            // Wild horses get no card and are handed to g.Wild instead.
            if (ac.Wild) { g.Wild.Clicked(); return; }
            a = ac; Dirty = true; Draw();
            // place above the horse, inside the screen it stands on
            var m = Desk.MonAt(a.X, a.Y - 10);
            // Centred on the horse, with its bottom edge 60×g.Scale above the feet.
            int x = (int)a.X - W * g.UiScale / 2, y = (int)a.Y - 60 * g.Scale - H * g.UiScale;
            // Kept 4 px inside the work area horizontally; only the top edge is clamped
            // vertically.
            x = Math.Max(m.Work.Left + 4, Math.Min(m.Work.Right - W * g.UiScale - 4, x));
            y = Math.Max(m.Work.Top + 4, y);
            Win.Present(x, y); Win.Show(); Win.Topmost();
            // Taking the foreground lets a later click elsewhere raise Deactivated and close the
            // card.
            NativeMethods.SetForegroundWindow(Win.Handle);
        }

        public void Update(float dt) { if (a != null && Win.Visible && Dirty) { Dirty = false; Draw(); } }

        void Draw()
        {
            if (a == null) return;
            // Owned horses are looked up fresh each draw, so refreshed server data shows at once;
            // a horse that is no longer listed closes the card.
            var h = a.Guest ? a.Data : g.Horses.FirstOrDefault(x => JsonReader.GetLong(x, "id") == a.Id);
            if (h == null) { Hide(); return; }
            var panel = new Pixmap(W, H); u.P = panel;
            u.Panel(0, 0, W, H, Palette.Paper);
            panel.RoundRect(1, 1, W - 2, 24, 2, Palette.Wood); panel.HLine(3, W - 4, 2, Palette.WoodL);
            Font.Draw(panel, (JsonReader.GetLong(h, "sex") == 0 ? "♀ " : "♂ ") + JsonReader.GetString(h, "name"), 7, 7, Palette.White, 1, true, Palette.WoodD);
            // Closing returns before Present, so the hidden window is not redrawn.
            if (u.Close(W - 18, 6)) { Hide(); return; }
            var breed = Localization.PickText(JsonReader.GetDictionary(h, "color")) + " · " + Localization.PickText(JsonReader.GetDictionary(h, "type")) + " · " + Age(JsonReader.GetFloat(h, "age"));
            Font.Draw(panel, breed, 8, 30, Palette.Muted);
            if (a.Guest)
            {
                Font.Wrap(panel, Localization.Pick("Zu Besuch von " + JsonReader.GetString(h, "owner") + ". Noch " + Widgets.Time(JsonReader.GetLong(h, "left")) + ".", "Visiting from " + JsonReader.GetString(h, "owner") + ". " + Widgets.Time(JsonReader.GetLong(h, "left")) + " left."), 8, 48, 196, Palette.Ink, 1, true);
                if (u.Button(8, 80, 196, 22, Localization.Pick("Streicheln", "Pet"), Palette.Pink, true, "heart", false)) { a.HeartT = 1.5f; g.Do("/guest/care", Net.NewDictionary("horse", a.Id), null); }
                Present(panel); return;
            }
            var needs = JsonReader.GetDictionary(h, "needs");
            int rowY = 46;
            // need bars
            void DrawBar(string lab, string key, uint c, string ic) { var v = JsonReader.GetFloat(needs, key) / 100f; u.Bar(8, rowY, 112, v, v < 0.25f ? Palette.Red : c, null, ic); Font.Draw(panel, lab, 126, rowY - 2, v < 0.25f ? Palette.Red : Palette.Muted); rowY += 12; }
            DrawBar(Localization.Pick("Hunger", "Food"), "hunger", Palette.Gold, "hay");
            DrawBar(Localization.Pick("Durst", "Water"), "thirst", Palette.Blue, "water");
            DrawBar(Localization.Pick("Sauber", "Clean"), "clean", Palette.Teal, "brush");
            DrawBar(Localization.Pick("Laune", "Mood"), "mood", Palette.Pink, "heart");
            DrawBar(Localization.Pick("Gesund", "Health"), "health", Palette.Green, "star");
            DrawBar(Localization.Pick("Bindung", "Bond"), "bond", Palette.Purple, "horse");

            // care buttons (quick, from stock)
            var stock = JsonReader.GetDictionary(g.Player, "stock");
            // Care rows start at 120 and 146, so the lower row ends at 168, inside the 176 px
            // height.
            rowY += 2;
            // Four buttons 46 wide with 3 px gaps span x 8 to 201.
            int cw = 46;
            for (int i = 0; i < 4; i++)
            {
                string[] ks = { "hay", "oats", "carrot", "mineral" };
                long c = JsonReader.GetLong(stock, ks[i]);
                // Each button shows the stock count and is disabled at zero.
                if (u.Button(8 + i * (cw + 3), rowY, cw, 22, c.ToString(), Palette.WoodL, c > 0, ks[i], false)) Care(ks[i]);
            }
            rowY += 26;
            int bw = 63;
            long hoofWait = JsonReader.GetLong(h, "hoofLeft");
            if (u.Button(8, rowY, bw, 22, Localization.Pick("Putzen", "Brush"), Palette.Teal, true, "brush", false)) Care("brush");
            // While hoofLeft is positive, the button shows the wait and stays disabled.
            if (u.Button(8 + bw + 3, rowY, bw, 22, hoofWait > 0 ? Widgets.Time(hoofWait) : Localization.Pick("Hufe", "Hooves"), Palette.WoodL, hoofWait <= 0, "hoof", false)) Care("hooves");
            if (u.Button(8 + 2 * (bw + 3), rowY, bw, 22, Localization.Pick("Mehr", "More"), Palette.Green, true, null, false)) { g.Menu.OpenHorse(a.Id); Hide(); }
            // pet by clicking the strip below the title
            if (u.Area(0, 26, W, 16)) { a.HeartT = 1.5f; Care("pet"); }
            Present(panel);
        }

        void Care(string act)
        {
            // The actor is captured so the server reply updates this horse even if the card has
            // since switched or closed.
            var ac = a; if (ac == null) return;
            if (act == "pet" || act == "carrot") ac.HeartT = 1.6f;
            if (act == "hay" || act == "oats") ac.Act(Anim.Graze, 4);
            else if (act == "brush") { ac.Act(Anim.Stand, 2); ac.HeartT = 1.4f; ac.Say = "♥"; }
            else if (act == "hooves") ac.Act(Anim.Stand, 2);
            g.Do("/care", Net.NewDictionary("horse", ac.Id, "act", act), r =>
            {
                // Only a positive coin reward shows as a speech bubble.
                var c = JsonReader.GetLong(r, "coins"); if (c > 0) { ac.Say = "+" + c; ac.SayT = 1.6f; }
                Dirty = true;
            });
        }

        void Present(Pixmap p)
        {
            // When MANESIDE_DUMP names a folder, each panel is also saved there as card.png at
            // double size, and any failure is ignored.
            var dump = Environment.GetEnvironmentVariable("MANESIDE_DUMP");
            if (dump != null) { try { p.SavePng(System.IO.Path.Combine(dump, "card.png"), 2); } catch { } }
            // The panel is presented at the window's current position, so redraws do not move the
            // card.
            Win.Clear(); Win.Blit(p, 0, 0, g.UiScale); Win.Present(Win.X, Win.Y);
        }

        public static string Age(float y)
        {
            // Age is truncated, not rounded: 0.75 becomes 9 months and 2.9 becomes 2 years.
            if (y < 1) return Localization.Pick((int)(y * 12) + " Monate", (int)(y * 12) + " months");
            return Localization.Pick((int)y + " Jahre", (int)y + " years");
        }
    }
}
