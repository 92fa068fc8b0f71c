/*
 * Immediate-mode controls for the menu, the horse card, the wild-horse window and the toasts.
 * Each owner keeps one Widgets, points P at the pixmap of the frame it is drawing, and copies
 * window input into it: the mouse position into Mx and My, a mouse press into Cx, Cy and Clicked
 * just before drawing a frame, typed characters and keys through Char and Key. Each control call
 * then draws itself into P and reports what happened to it in that frame. A control that takes
 * the pending click clears Clicked, so one press acts on one control only, and an owner that
 * still finds Clicked set afterwards knows the press hit no control. Field text lives in Text by
 * field id, and Focus names the field that receives typing.
 */
using System;
using System.Collections.Generic;

namespace Maneside
{
    public sealed class Widgets
    {
        /// <summary>
        /// Target pixmap of every control call; owners swap it to draw into a sub-view.
        /// </summary>
        public Pixmap P;
        /// <summary>
        /// Mouse position in P's pixels; -1 while the mouse is outside the window.
        /// </summary>
        public int Mx = -1, My = -1;
        /// <summary>
        /// Position of the pending press, valid only while Clicked is true.
        /// </summary>
        public int Cx, Cy;
        public bool Clicked;
        /// <summary>
        /// Text typed into each field, by field id; Field adds an empty entry the first time it
        /// draws an id.
        /// </summary>
        public readonly Dictionary<string, string> Text = new Dictionary<string, string>();
        /// <summary>
        /// Id of the field that receives Char and Key, or null for none.
        /// </summary>
        public string Focus;

        // ------------------------------------------------------------- input

        /// <summary>
        /// Types c into the focused field unless it already holds max characters.
        /// </summary>
        public void Char(char c, int max)
        {
            if (Focus == null) return;
            string s = Get(Focus);
            if (s.Length < max) Text[Focus] = s + c;
        }

        /// <summary>
        /// Editing keys for the focused field, by virtual-key code: Backspace (8) deletes the last
        /// character and Delete (46) empties the field. Other keys are ignored.
        /// </summary>
        public void Key(int vk)
        {
            if (Focus == null) return;
            string s = Get(Focus);
            if (vk == 8 && s.Length > 0) Text[Focus] = s.Substring(0, s.Length - 1);
            else if (vk == 46) Text[Focus] = "";
        }

        string Get(string id)
        {
            string s;
            return Text.TryGetValue(id, out s) && s != null ? s : "";
        }

        public bool Hover(int x, int y, int w, int h) => Mx >= x && My >= y && Mx < x + w && My < y + h;

        /// <summary>
        /// True once when the pending press lies in the rectangle; the press is used up then.
        /// </summary>
        bool Take(int x, int y, int w, int h)
        {
            if (!Clicked || Cx < x || Cy < y || Cx >= x + w || Cy >= y + h) return false;
            Clicked = false;
            return true;
        }

        /// <summary>
        /// An invisible click area, for rows and cards that are drawn by hand.
        /// </summary>
        public bool Area(int x, int y, int w, int h) => Take(x, y, w, h);

        // ------------------------------------------------------------ drawing

        /// <summary>
        /// A rounded panel with a 1 px border and a light top edge. border 0 leaves the border
        /// out and fills the whole rectangle instead.
        /// </summary>
        public void Panel(int x, int y, int w, int h, uint fill, uint border = Palette.Ink)
        {
            if (border >> 24 == 0) P.RoundRect(x, y, w, h, 3, fill);
            else { P.RoundRect(x, y, w, h, 3, border); P.RoundRect(x + 1, y + 1, w - 2, h - 2, 2, fill); }
            P.HLine(x + 3, x + w - 4, y + 1, Col.Light(fill, 0.4f));
        }

        /// <summary>
        /// A push button with an optional icon left of its label. It returns true when the pending
        /// press falls on it while it is enabled; a disabled button is greyed and swallows presses
        /// without acting. Labels that do not fit are cut with an ellipsis.
        /// </summary>
        public bool Button(int x, int y, int w, int h, string label, uint col, bool enabled = true, string icon = null, bool bold = true)
        {
            bool hov = enabled && Hover(x, y, w, h);
            uint fill = !enabled ? Col.Mix(col, Palette.PaperDark, 0.65f) : hov ? Col.Light(col, 0.15f) : col;
            // A 2 px darker lip along the bottom makes the face look raised.
            P.RoundRect(x, y, w, h, 3, Palette.Ink);
            P.RoundRect(x + 1, y + 1, w - 2, h - 2, 2, Col.Dark(fill, 0.25f));
            P.RoundRect(x + 1, y + 1, w - 2, h - 4, 2, fill);
            P.HLine(x + 3, x + w - 4, y + 2, Col.Light(fill, 0.3f));

            uint tc = !enabled ? Palette.Muted : Bright(fill) ? Palette.Ink : Palette.White;
            uint sh = !enabled || Bright(fill) ? 0u : Col.Dark(fill, 0.45f);
            int iw = icon != null ? 13 : 0;
            // Bold only where the bold label fits, as callers size buttons for plain text.
            bold = bold && Font.Width(label ?? "", 1, true) <= w - 8 - iw;
            string s = Fit(label ?? "", w - 8 - iw, bold);
            int tw = Font.Width(s, 1, bold);
            int cx = x + (w - iw - tw) / 2;
            // The face spans rows y+1 to y+h-4; icon (10 px) and caps (7 px) are centred on it.
            int face = h - 4;
            if (icon != null) Icons.Draw(P, icon, s.Length == 0 ? x + (w - 10) / 2 : cx, y + 1 + (face - 10) / 2, 1, 0);
            if (s.Length > 0) Font.Draw(P, s, cx + iw, y + 1 + (face - Font.CapHeight + 1) / 2, tc, 1, bold, sh);
            return Take(x, y, w, h) && enabled;
        }

        /// <summary>
        /// A 22 px tab whose bottom meets the panel drawn under it; the active tab is paper
        /// coloured and higher, the others sit 3 px lower and darker.
        /// </summary>
        public bool Tab(int x, int y, int w, string label, bool active, string icon = null)
        {
            const int h = 22;
            bool hov = !active && Hover(x, y, w, h);
            int top = active ? y : y + 3;
            uint fill = active ? Palette.Paper : hov ? Col.Light(Palette.PaperDark, 0.3f) : Palette.PaperDark;
            // Drawn 3 px too tall so the rounded bottom corners hide under the panel border.
            P.RoundRect(x, top, w, y + h + 3 - top, 3, Palette.Ink);
            P.RoundRect(x + 1, top + 1, w - 2, y + h + 1 - top, 2, fill);
            P.HLine(x + 3, x + w - 4, top + 1, Col.Light(fill, 0.5f));
            int iw = icon != null ? 14 : 0;
            // The active label is bold only where the bold one fits, as tabs are sized for plain text.
            bool bold = active && Font.Width(label ?? "", 1, true) <= w - 6 - iw;
            string s = Fit(label ?? "", w - 6 - iw, bold);
            int cx = x + (w - iw - Font.Width(s, 1, bold)) / 2;
            int mid = top + (y + h - top) / 2;
            if (icon != null) Icons.Draw(P, icon, cx, mid - 5, 1, 0);
            Font.Draw(P, s, cx + iw, mid - 3, active ? Palette.Ink : Palette.Muted, 1, bold);
            return Take(x, top, w, y + h - top);
        }

        /// <summary>
        /// A 6 px meter filled to v (0..1) in col. With an icon the icon takes the first 14 px of
        /// w and the bar the rest; a label is written over the middle of the bar.
        /// </summary>
        public void Bar(int x, int y, int w, float v, uint col, string label = null, string icon = null)
        {
            if (float.IsNaN(v)) v = 0;
            v = Math.Max(0f, Math.Min(1f, v));
            int bx = x;
            if (icon != null) { Icons.Draw(P, icon, x, y - 3, 1, 0); bx = x + 14; }
            int bw = x + w - bx;
            if (bw < 3) return;
            P.RoundRect(bx, y, bw, 6, 1, Palette.Ink);
            P.Rect(bx + 1, y + 1, bw - 2, 4, Col.Dark(Palette.PaperDark, 0.1f));
            int fw = (int)Math.Round((bw - 2) * v);
            if (fw > 0)
            {
                P.Rect(bx + 1, y + 1, fw, 4, col);
                P.HLine(bx + 1, bx + fw, y + 1, Col.Light(col, 0.35f));
                P.HLine(bx + 1, bx + fw, y + 4, Col.Dark(col, 0.2f));
            }
            if (!string.IsNullOrEmpty(label))
                Font.Center(P, label, bx + bw / 2, y - 1, Palette.White, 1, false, Palette.Ink);
        }

        /// <summary>
        /// A one-line text field for Text[id]. A press on it takes the focus. Empty fields show
        /// hint in muted ink; password fields show a dot per character. When the text is wider
        /// than the box its end stays visible.
        /// </summary>
        public void Field(string id, int x, int y, int w, string hint = "", bool password = false, int h = 18)
        {
            if (!Text.ContainsKey(id) || Text[id] == null) Text[id] = "";
            if (Take(x, y, w, h)) Focus = id;
            bool on = Focus == id;
            P.RoundRect(x, y, w, h, 2, on ? Palette.Wood : Palette.Ink);
            P.RoundRect(x + 1, y + 1, w - 2, h - 2, 1, on ? Palette.White : 0xFFFFFBF2u);
            P.HLine(x + 2, x + w - 3, y + 1, Palette.PaperDark);

            string s = Text[id];
            if (password) s = new string('\u2022', s.Length);
            int tx = x + 4, ty = y + (h - Font.CapHeight + 1) / 2, room = w - 10;
            // Leading characters are dropped until the rest fits.
            while (s.Length > 0 && Font.Width(s) > room) s = s.Substring(1);
            int end = tx - 1;
            if (s.Length > 0) end = Font.Draw(P, s, tx, ty, Palette.Ink);
            else if (!string.IsNullOrEmpty(hint)) Font.Draw(P, Fit(hint, room, false), tx, ty, Palette.Muted);
            if (on) P.VLine(s.Length > 0 ? end + 2 : tx, ty - 1, ty + Font.CapHeight, Palette.Ink);
        }

        /// <summary>
        /// The 12×12 red close box of window and dialog title bars.
        /// </summary>
        public bool Close(int x, int y)
        {
            bool hov = Hover(x, y, 12, 12);
            P.RoundRect(x, y, 12, 12, 2, Palette.Ink);
            P.RoundRect(x + 1, y + 1, 10, 10, 1, hov ? Col.Light(Palette.Red, 0.2f) : Palette.Red);
            P.Line(x + 3, y + 3, x + 8, y + 8, Palette.White);
            P.Line(x + 8, y + 3, x + 3, y + 8, Palette.White);
            return Take(x, y, 12, 12);
        }

        /// <summary>
        /// An amount of horseshoes: the shoe icon and the number in bold, caps at y.
        /// </summary>
        public void Coins(int x, int y, long n, uint col = Palette.Ink)
        {
            Icons.Draw(P, "shoe", x, y - 1, 1, 0);
            Font.Draw(P, n.ToString(), x + 13, y, col, 1, true);
        }

        /// <summary>
        /// Underlined text that acts like a button.
        /// </summary>
        public bool Link(int x, int y, string label, uint col)
        {
            int w = Font.Width(label);
            bool hov = Hover(x, y - 1, w + 1, Font.CapHeight + 3);
            uint c = hov ? Col.Dark(col, 0.25f) : col;
            Font.Draw(P, label, x, y, c);
            P.HLine(x, x + w - 1, y + Font.CapHeight + 1, c);
            return Take(x, y - 1, w + 1, Font.CapHeight + 3);
        }

        // ------------------------------------------------------------ helpers

        /// <summary>
        /// Compact countdown: "12s", "4m 10s", "2h 05m", "3d 04h"; negative times show as "0s".
        /// </summary>
        public static string Time(long seconds)
        {
            long s = Math.Max(0, seconds);
            if (s < 60) return s + "s";
            if (s < 3600) return (s / 60) + "m " + (s % 60).ToString("00") + "s";
            if (s < 86400) return (s / 3600) + "h " + (s % 3600 / 60).ToString("00") + "m";
            return (s / 86400) + "d " + (s % 86400 / 3600).ToString("00") + "h";
        }

        /// <summary>
        /// Dark text goes on colours brighter than this, white text on the rest.
        /// </summary>
        static bool Bright(uint c) => (0.299f * ((c >> 16) & 0xFF) + 0.587f * ((c >> 8) & 0xFF) + 0.114f * (c & 0xFF)) > 150f;

        /// <summary>
        /// s shortened with an ellipsis until it is at most room pixels wide.
        /// </summary>
        static string Fit(string s, int room, bool bold)
        {
            if (Font.Width(s, 1, bold) <= room) return s;
            while (s.Length > 0 && Font.Width(s + "\u2026", 1, bold) > room) s = s.Substring(0, s.Length - 1);
            return s.Length > 0 ? s + "\u2026" : "";
        }
    }
}
