/*
 * The built-in pixel font, drawn straight into a Pixmap. Each glyph is a few rows of '#' and '.'
 * kept in the table below; glyphs are proportional, mostly 5 px wide, with 1 px between them.
 * Capitals stand 7 rows tall from y, descenders hang 2 rows below that and a line takes 10 rows;
 * everything is multiplied by scale. Accented letters are built from a base letter plus a mark,
 * and the marks of capitals sit in the row above y. Characters missing from the table are drawn
 * as a small box. Draw, Width, Wrap and Center are the only entry points; a colour with alpha 0
 * draws nothing, so Wrap can measure text without touching the pixmap.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Maneside
{
    public static class Font
    {
        /// <summary>
        /// Rows from the top of one line to the top of the next, at scale 1.
        /// </summary>
        public const int LineHeight = 10;
        /// <summary>
        /// Capital height at scale 1; descenders reach two rows further down.
        /// </summary>
        public const int CapHeight = 7;

        private sealed class Glyph
        {
            public int W;                                           // columns
            public int Top;                                         // row of Rows[0] relative to y
            public string[] Rows;
        }

        private static readonly Dictionary<char, Glyph> glyphs = new Dictionary<char, Glyph>();
        private static readonly Glyph box;

        // Character, then its rows from the cap line down, separated by '|'. Rows left out at the
        // bottom are empty; all rows of a glyph have the glyph's width.
        private static readonly string[] Table =
        {
            " ", "...",
            "!", "#|#|#|#|#|.|#",
            "\"", "#.#|#.#",
            "#", ".#.#.|.#.#.|#####|.#.#.|#####|.#.#.|.#.#.",
            "$", "..#..|.####|#.#..|.###.|..#.#|####.|..#..",
            "%", "##..#|##..#|...#.|..#..|.#...|#..##|#..##",
            "&", ".#...|#.#..|#.#..|.#...|#.#.#|#..#.|.##.#",
            "'", "#|#",
            "(", "..#|.#.|#..|#..|#..|.#.|..#",
            ")", "#..|.#.|..#|..#|..#|.#.|#..",
            "*", "...|...|#.#|.#.|#.#",
            "+", ".....|..#..|..#..|#####|..#..|..#..",
            ",", "..|..|..|..|..|.#|.#|#.",
            "-", "...|...|...|###",
            ".", ".|.|.|.|.|.|#",
            "/", "....#|....#|...#.|..#..|.#...|#....|#....",
            "0", ".###.|#...#|#..##|#.#.#|##..#|#...#|.###.",
            "1", "..#..|.##..|#.#..|..#..|..#..|..#..|#####",
            "2", ".###.|#...#|....#|...#.|..#..|.#...|#####",
            "3", "#####|...#.|..#..|...#.|....#|#...#|.###.",
            "4", "...#.|..##.|.#.#.|#..#.|#####|...#.|...#.",
            "5", "#####|#....|####.|....#|....#|#...#|.###.",
            "6", "..##.|.#...|#....|####.|#...#|#...#|.###.",
            "7", "#####|....#|...#.|..#..|.#...|.#...|.#...",
            "8", ".###.|#...#|#...#|.###.|#...#|#...#|.###.",
            "9", ".###.|#...#|#...#|.####|....#|...#.|.##..",
            ":", ".|.|#|.|.|.|#",
            ";", "..|..|.#|..|..|..|.#|.#|#.",
            "<", "...#|..#.|.#..|#...|.#..|..#.|...#",
            "=", "....|....|####|....|####",
            ">", "#...|.#..|..#.|...#|..#.|.#..|#...",
            "?", ".###.|#...#|....#|...#.|..#..|.....|..#..",
            "@", ".###.|#...#|#.###|#.#.#|#.###|#....|.####",
            "A", ".###.|#...#|#...#|#####|#...#|#...#|#...#",
            "B", "####.|#...#|#...#|####.|#...#|#...#|####.",
            "C", ".###.|#...#|#....|#....|#....|#...#|.###.",
            "D", "####.|#...#|#...#|#...#|#...#|#...#|####.",
            "E", "#####|#....|#....|####.|#....|#....|#####",
            "F", "#####|#....|#....|####.|#....|#....|#....",
            "G", ".###.|#...#|#....|#.###|#...#|#...#|.####",
            "H", "#...#|#...#|#...#|#####|#...#|#...#|#...#",
            "I", "###|.#.|.#.|.#.|.#.|.#.|###",
            "J", "..###|...#.|...#.|...#.|...#.|#..#.|.##..",
            "K", "#...#|#..#.|#.#..|##...|#.#..|#..#.|#...#",
            "L", "#...|#...|#...|#...|#...|#...|####",
            "M", "#...#|##.##|#.#.#|#.#.#|#...#|#...#|#...#",
            "N", "#...#|#...#|##..#|#.#.#|#..##|#...#|#...#",
            "O", ".###.|#...#|#...#|#...#|#...#|#...#|.###.",
            "P", "####.|#...#|#...#|####.|#....|#....|#....",
            "Q", ".###.|#...#|#...#|#...#|#.#.#|#..#.|.##.#",
            "R", "####.|#...#|#...#|####.|#.#..|#..#.|#...#",
            "S", ".###.|#...#|#....|.###.|....#|#...#|.###.",
            "T", "#####|..#..|..#..|..#..|..#..|..#..|..#..",
            "U", "#...#|#...#|#...#|#...#|#...#|#...#|.###.",
            "V", "#...#|#...#|#...#|#...#|#...#|.#.#.|..#..",
            "W", "#...#|#...#|#...#|#.#.#|#.#.#|#.#.#|.#.#.",
            "X", "#...#|#...#|.#.#.|..#..|.#.#.|#...#|#...#",
            "Y", "#...#|#...#|.#.#.|..#..|..#..|..#..|..#..",
            "Z", "#####|....#|...#.|..#..|.#...|#....|#####",
            "[", "##|#.|#.|#.|#.|#.|##",
            "\\", "#....|#....|.#...|..#..|...#.|....#|....#",
            "]", "##|.#|.#|.#|.#|.#|##",
            "^", "..#..|.#.#.|#...#",
            "_", ".....|.....|.....|.....|.....|.....|.....|#####",
            "`", "#.|.#",
            "a", "....|....|.##.|...#|.###|#..#|.###",
            "b", "#...|#...|###.|#..#|#..#|#..#|###.",
            "c", "....|....|.###|#...|#...|#...|.###",
            "d", "...#|...#|.###|#..#|#..#|#..#|.###",
            "e", "....|....|.##.|#..#|####|#...|.###",
            "f", "..##|.#..|###.|.#..|.#..|.#..|.#..",
            "g", "....|....|.###|#..#|#..#|#..#|.###|...#|.##.",
            "h", "#...|#...|###.|#..#|#..#|#..#|#..#",
            "i", "#|.|#|#|#|#|#",
            "j", "..#|...|..#|..#|..#|..#|..#|..#|##.",
            "k", "#...|#...|#..#|#.#.|##..|#.#.|#..#",
            "l", "#.|#.|#.|#.|#.|#.|.#",
            "m", ".....|.....|##.#.|#.#.#|#.#.#|#.#.#|#.#.#",
            "n", "....|....|###.|#..#|#..#|#..#|#..#",
            "o", "....|....|.##.|#..#|#..#|#..#|.##.",
            "p", "....|....|###.|#..#|#..#|#..#|###.|#...|#...",
            "q", "....|....|.###|#..#|#..#|#..#|.###|...#|...#",
            "r", "...|...|#.#|##.|#..|#..|#..",
            "s", "....|....|.###|#...|.##.|...#|###.",
            "t", ".#.|.#.|###|.#.|.#.|.#.|..#",
            "u", "....|....|#..#|#..#|#..#|#..#|.###",
            "v", ".....|.....|#...#|#...#|#...#|.#.#.|..#..",
            "w", ".....|.....|#...#|#...#|#.#.#|#.#.#|.#.#.",
            "x", "....|....|#..#|#..#|.##.|#..#|#..#",
            "y", "....|....|#..#|#..#|#..#|#..#|.###|...#|.##.",
            "z", "....|....|####|...#|.##.|#...|####",
            "{", "..#|.#.|.#.|#..|.#.|.#.|..#",
            "|", "#|#|#|#|#|#|#|#",
            "}", "#..|.#.|.#.|..#|.#.|.#.|#..",
            "~", ".....|.....|.....|.##.#|#..#.",
            // beyond ASCII
            "\u00A0", "...",                                        // no-break space
            "\u00B0", ".#.|#.#|.#.",                                // degree
            "\u00B1", ".....|..#..|..#..|#####|..#..|..#..|.....|#####",
            "\u00B2", "##.|..#|.#.|###",
            "\u00B3", "##.|..#|.#.|..#|##.",
            "\u00B7", ".|.|.|#",                                    // middle dot
            "\u00D7", ".....|#...#|.#.#.|..#..|.#.#.|#...#",       // multiplication sign
            "\u00DF", ".##.|#..#|#..#|#.#.|#..#|#..#|#.#.",         // sharp s
            "\u2013", "....|....|....|####",                        // en dash
            "\u2014", ".......|.......|.......|#######",            // em dash
            "\u2212", ".....|.....|.....|#####",                    // minus
            "\u2026", ".......|.......|.......|.......|.......|.......|#..#..#",  // ellipsis, dots kept apart in bold
            "\u2018", ".#|#.|##",
            "\u2019", "##|.#|#.",
            "\u201A", "..|..|..|..|..|..|##|.#|#.",
            "\u201C", ".#..#|#..#.|##.##",
            "\u201D", "##.##|.#..#|#..#.",
            "\u201E", ".....|.....|.....|.....|.....|.....|##.##|.#..#|#..#.",
            "\u00AB", ".....|.....|..#.#|.#.#.|#.#..|.#.#.|..#.#",
            "\u00BB", ".....|.....|#.#..|.#.#.|..#.#|.#.#.|#.#..",
            "\u2039", "...|...|..#|.#.|#..|.#.|..#",
            "\u203A", "...|...|#..|.#.|..#|.#.|#..",
            "\u2190", ".....|..#..|.#...|#####|.#...|..#..",      // arrows
            "\u2192", ".....|..#..|...#.|#####|...#.|..#..",
            "\u2191", "..#..|.###.|#.#.#|..#..|..#..|..#..|..#..",
            "\u2193", "..#..|..#..|..#..|..#..|#.#.#|.###.|..#..",
            "\u2248", "....|....|.#.#|#.#.|....|.#.#|#.#.",        // almost equal
            "\u2264", "...#|..#.|.#..|..#.|...#|....|####",
            "\u2265", "#...|.#..|..#.|.#..|#...|....|####",
            "\u2260", "....|...#|####|..#.|####|.#..",
            "\u2208", "....|....|.###|#...|####|#...|.###",        // element of
            "\u03C0", ".....|.....|#####|.#.#.|.#.#.|.#.#.|.#..#", // pi
            "\u2640", ".###.|#...#|#...#|#...#|.###.|..#..|#####|..#..", // female
            "\u2642", "...###|....##|.###.#|#...#.|#...#.|#...#.|.###..", // male
            "\u2665", ".....|.#.#.|#####|#####|.###.|..#..",      // heart
            "\u2605", "..#..|..#..|#####|.###.|.###.|##.##|#...#", // star
            "\u2606", "..#..|..#..|##.##|.#.#.|.#.#.|##.##|#...#",
            "\u2713", ".....|....#|....#|...#.|#..#.|.#.#.|..#..", // check mark
            "\u2717", ".....|#...#|.#.#.|..#..|.#.#.|#...#",       // ballot x
            "\u20AC", "..###|.#...|####.|.#...|####.|.#...|..###", // euro
            "\u00A3", "..##.|.#..#|.#...|####.|.#...|.#...|#####",
            "\u00A7", ".###|#...|.##.|#..#|.##.|...#|###.",
            "\u00A9", ".#####.|#.....#|#..##.#|#.#...#|#..##.#|#.....#|.#####.",
            "\u2022", ".....|.....|.###.|.###.|.###.",              // bullet
            "\u00BF", "..#..|.....|..#..|.#...|#....|#...#|.###.",
            "\u00A1", "#|.|#|#|#|#|#",
        };

        static Font()
        {
            for (int i = 0; i + 1 < Table.Length; i += 2)
                glyphs[Table[i][0]] = Make(Table[i + 1], 0);
            box = Make("....|####|#..#|#..#|#..#|#..#|####", 0);

            // Marks of lowercase letters fill rows 0-1 above the x-height, those of capitals the
            // row above y; the cedilla hangs from the baseline.
            const string uml = "#.#", acute = ".#|#.", grave = "#.|.#", circ = ".#.|#.#", tilde = ".#.#|#.#.";
            Accent('\u00E4', 'a', uml, 0); Accent('\u00F6', 'o', uml, 0); Accent('\u00FC', 'u', uml, 0);
            Accent('\u00EB', 'e', uml, 0); Accent('\u00FF', 'y', uml, 0); Accent('\u00EF', '\u0131', uml, 0);
            Accent('\u00C4', 'A', uml, -1); Accent('\u00D6', 'O', uml, -1); Accent('\u00DC', 'U', uml, -1);
            Accent('\u00E1', 'a', acute, 0); Accent('\u00E9', 'e', acute, 0); Accent('\u00ED', '\u0131', acute, 0);
            Accent('\u00F3', 'o', acute, 0); Accent('\u00FA', 'u', acute, 0);
            Accent('\u00E0', 'a', grave, 0); Accent('\u00E8', 'e', grave, 0); Accent('\u00EC', '\u0131', grave, 0);
            Accent('\u00F2', 'o', grave, 0); Accent('\u00F9', 'u', grave, 0);
            Accent('\u00E2', 'a', circ, 0); Accent('\u00EA', 'e', circ, 0); Accent('\u00EE', '\u0131', circ, 0);
            Accent('\u00F4', 'o', circ, 0); Accent('\u00FB', 'u', circ, 0);
            Accent('\u00F1', 'n', tilde, 0); Accent('\u00E3', 'a', tilde, 0); Accent('\u00F5', 'o', tilde, 0);
            Accent('\u00E7', 'c', ".#|#.", 7);
            Accent('\u00C9', 'E', "..#", -1); Accent('\u00C8', 'E', "#..", -1);
            glyphs['\u1E9E'] = glyphs['\u00DF'];                   // capital sharp s
        }

        private static Glyph Make(string rows, int top)
        {
            var r = rows.Split('|');
            return new Glyph { W = r[0].Length, Top = top, Rows = r };
        }

        /// <summary>
        /// Adds c as base with mark laid over it, mark's first row at row top. Both are centred on
        /// the wider of the two. The dotless i (U+0131) is made here too as the base for ï, í, ì
        /// and î.
        /// </summary>
        private static void Accent(char c, char baseCh, string mark, int top)
        {
            if (!glyphs.ContainsKey('\u0131')) glyphs['\u0131'] = Make(".|.|#|#|#|#|#", 0);
            var b = glyphs[baseCh];
            var m = mark.Split('|');
            int w = Math.Max(b.W, m[0].Length);
            int t0 = Math.Min(b.Top, top), t1 = Math.Max(b.Top + b.Rows.Length, top + m.Length);
            var grid = new char[t1 - t0][];
            for (int r = 0; r < grid.Length; r++) { grid[r] = new char[w]; for (int x = 0; x < w; x++) grid[r][x] = '.'; }
            int bo = (w - b.W) / 2, mo = (w - m[0].Length + 1) / 2;
            for (int r = 0; r < b.Rows.Length; r++)
                for (int x = 0; x < b.Rows[r].Length; x++)
                    if (b.Rows[r][x] == '#') grid[b.Top + r - t0][bo + x] = '#';
            for (int r = 0; r < m.Length; r++)
                for (int x = 0; x < m[r].Length; x++)
                    if (m[r][x] == '#') grid[top + r - t0][mo + x] = '#';
            var rows = new string[grid.Length];
            for (int r = 0; r < grid.Length; r++) rows[r] = new string(grid[r]);
            glyphs[c] = new Glyph { W = w, Top = t0, Rows = rows };
        }

        private static Glyph Get(char c)
        {
            Glyph g;
            return glyphs.TryGetValue(c, out g) ? g : box;
        }

        /// <summary>
        /// Advance of one glyph including the 1 px gap after it; bold adds one more column.
        /// </summary>
        private static int Advance(char c, bool bold)
        {
            if (c == '\t') return 4 * (Get(' ').W + 1);
            return Get(c).W + 1 + (bold ? 1 : 0);
        }

        /// <summary>
        /// Width in pixels of the widest line of s, from the first glyph's left edge to the last
        /// glyph's right edge (no trailing gap). "" gives 0.
        /// </summary>
        public static int Width(string s, int scale = 1, bool bold = false)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int best = 0, cur = 0;
            foreach (char c in s)
            {
                if (c == '\r') continue;
                if (c == '\n') { best = Math.Max(best, cur - 1); cur = 0; continue; }
                cur += Advance(c, bold);
            }
            best = Math.Max(best, cur - 1);
            return Math.Max(0, best) * scale;
        }

        /// <summary>
        /// Draws s with its cap line at y and returns the x just right of the last line's last
        /// glyph, that is x + Width of that line. '\n' starts a new line 10·scale lower at x.
        /// bold draws every glyph a second time one pixel (times scale) to the right. A nonzero
        /// shadow draws the text first in that colour, shifted by scale both ways.
        /// </summary>
        public static int Draw(Pixmap p, string s, int x, int y, uint col, int scale = 1, bool bold = false, uint shadow = 0)
        {
            if (string.IsNullOrEmpty(s)) return x;
            if (scale < 1) scale = 1;
            if (shadow != 0) Run(p, s, x + scale, y + scale, shadow, scale, bold);
            return Run(p, s, x, y, col, scale, bold);
        }

        private static int Run(Pixmap p, string s, int x, int y, uint col, int scale, bool bold)
        {
            bool ink = p != null && (col >> 24) != 0;
            int cx = x, end = x;
            foreach (char c in s)
            {
                if (c == '\r') continue;
                if (c == '\n') { cx = x; y += LineHeight * scale; end = x; continue; }
                if (c != '\t' && ink)
                {
                    var g = Get(c);
                    DrawGlyph(p, g, cx, y, col, scale);
                    if (bold) DrawGlyph(p, g, cx + scale, y, col, scale);
                }
                end = cx + (Advance(c, bold) - 1) * scale;
                cx += Advance(c, bold) * scale;
            }
            return end;
        }

        private static void DrawGlyph(Pixmap p, Glyph g, int x, int y, uint col, int scale)
        {
            for (int r = 0; r < g.Rows.Length; r++)
            {
                string row = g.Rows[r];
                int py = y + (g.Top + r) * scale;
                for (int c = 0; c < row.Length; c++)
                    if (row[c] == '#') Block(p, x + c * scale, py, scale, col);
            }
        }

        private static void Block(Pixmap p, int x, int y, int scale, uint col)
        {
            bool solid = (col >> 24) == 255;
            for (int dy = 0; dy < scale; dy++)
            {
                int yy = y + dy;
                if (yy < 0 || yy >= p.H) continue;
                for (int dx = 0; dx < scale; dx++)
                {
                    int xx = x + dx;
                    if (xx < 0 || xx >= p.W) continue;
                    if (solid) p.D[yy * p.W + xx] = col;
                    else p.Set(xx, yy, col);
                }
            }
        }

        /// <summary>
        /// Draws s centred on cx, cap line at y.
        /// </summary>
        public static void Center(Pixmap p, string s, int cx, int y, uint col, int scale = 1, bool bold = false, uint shadow = 0)
        {
            Draw(p, s, cx - Width(s, scale, bold) / 2, y, col, scale, bold, shadow);
        }

        /// <summary>
        /// Splits s into lines no wider than w: at '\n', else at spaces, and inside a word only
        /// when the word alone is too wide.
        /// </summary>
        public static List<string> Lines(string s, int w, int scale = 1, bool bold = false)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(s)) return lines;
            foreach (var para in s.Replace("\r", "").Split('\n'))
            {
                var line = new StringBuilder();
                foreach (var word in para.Split(' '))
                {
                    string tryLine = line.Length == 0 ? word : line + " " + word;
                    if (Width(tryLine, scale, bold) <= w) { line.Clear().Append(tryLine); continue; }
                    if (line.Length > 0) { lines.Add(line.ToString()); line.Clear(); }
                    // a word wider than the whole line is cut wherever it overflows
                    string rest = word;
                    while (rest.Length > 1 && Width(rest, scale, bold) > w)
                    {
                        int n = 1;
                        while (n < rest.Length && Width(rest.Substring(0, n + 1), scale, bold) <= w) n++;
                        lines.Add(rest.Substring(0, n));
                        rest = rest.Substring(n);
                    }
                    line.Append(rest);
                }
                lines.Add(line.ToString());
            }
            return lines;
        }

        /// <summary>
        /// Word-wraps s into width w starting at (x, y), draws it and returns the height used:
        /// lines times 10·scale. With a colour of alpha 0 it only measures.
        /// </summary>
        public static int Wrap(Pixmap p, string s, int x, int y, int w, uint col, int scale = 1, bool bold = false)
        {
            if (scale < 1) scale = 1;
            var lines = Lines(s, w, scale, bold);
            for (int i = 0; i < lines.Count; i++)
                Draw(p, lines[i], x, y + i * LineHeight * scale, col, scale, bold);
            return lines.Count * LineHeight * scale;
        }
    }
}
