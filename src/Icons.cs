/*
 * The small pixel icons of the interface: the horse of the tray and toasts, the care and feed
 * items, the shop and tab symbols, and one icon per tack slot. Each icon is a few rows of
 * characters, one character per pixel, looked up in a shared colour key ('.' is transparent, 'k'
 * the dark outline). Draw paints an icon at any whole-number scale, either in its own colours or
 * recoloured to a tint that keeps the icon's light and shade, which is how tack items show their
 * colour. Unknown names draw a plain grey tag so a missing icon is visible but not alarming.
 */
using System;
using System.Collections.Generic;

namespace Maneside
{
    public static class Icons
    {
        /// <summary>
        /// The colour of every art character; characters missing here are skipped like '.'.
        /// </summary>
        static readonly Dictionary<char, uint> Key = new Dictionary<char, uint>
        {
            ['k'] = 0xFF2B1D16, ['w'] = 0xFFFFFFFF, ['W'] = 0xFFF2EADA,
            ['b'] = 0xFF9A5C30, ['B'] = 0xFF5E3418, ['l'] = 0xFFC98A52, ['e'] = 0xFFE6D3AE,
            ['r'] = 0xFFD8443A, ['R'] = 0xFF9A2A24, ['p'] = 0xFFF49AB8, ['P'] = 0xFFC8708E,
            ['y'] = 0xFFF2C94A, ['Y'] = 0xFFB8862A, ['o'] = 0xFFE8833A, ['O'] = 0xFFB85A1E,
            ['g'] = 0xFF6DB04A, ['G'] = 0xFF3E7A2E, ['u'] = 0xFF4A90D0, ['U'] = 0xFF2C5C96,
            ['c'] = 0xFFA8DCF4, ['s'] = 0xFFD0D4DC, ['S'] = 0xFF7C818C, ['h'] = 0xFFEBCB62,
            ['H'] = 0xFFB8902E, ['v'] = 0xFF9A66CC, ['V'] = 0xFF65408E, ['n'] = 0xFF46B0A0,
        };

        /// <summary>
        /// Icon art by name, top row first; rows of one icon have equal length.
        /// </summary>
        static readonly Dictionary<string, string[]> Art = new Dictionary<string, string[]>
        {
            // a horse's head looking left, with the mane down the right side
            ["horse"] = new[] {
                ".....k.k....",
                "....kbkbk...",
                "...kbbbbBk..",
                "..kbbbbbBBk.",
                ".kbbkbbbbBBk",
                "kbbbbbbbbBBk",
                "kbbbbbbbbbBk",
                "kBbkkbbbbbBk",
                ".kk..kbbbbBk",
                ".....kbbbbbk",
                ".....kbbbbbk",
                ".....kkkkkkk" },
            ["heart"] = new[] {
                ".kkk.kkk.",
                "krrrkrrrk",
                "krwrrrrrk",
                "krrrrrrRk",
                ".krrrrRk.",
                "..krrRk..",
                "...kRk...",
                "....k...." },
            ["star"] = new[] {
                "....k....",
                "...kyk...",
                "...kyk...",
                "kkkkyykkk",
                "kyywyyyYk",
                ".kyyyyYk.",
                "..kyyyYk.",
                ".kyyk.kYk",
                ".kyk..kYk",
                ".kk....kk" },
            // the horseshoe that is also the coin
            ["shoe"] = new[] {
                "..kkkkkk..",
                ".kswssssk.",
                "kswkkkksSk",
                "kssk..ksSk",
                "kSsk..kSSk",
                "kssk..ksSk",
                "kSsk..kSSk",
                "kssk..ksSk",
                "kkkk..kkkk" },
            ["poop"] = new[] {
                "....kk....",
                "...kbbk...",
                "..kbbbbk..",
                "..kklbkk..",
                ".kbbbbbbk.",
                ".kklbbbkk.",
                "kbbbbbbbbk",
                "kblbbbbbBk",
                ".kkkkkkkk." },
            ["dna"] = new[] {
                "kk......kk",
                "kuk....kpk",
                ".kuk..kpk.",
                "..kukkpk..",
                "...kuvk...",
                "...kvpk...",
                "..kpkkuk..",
                ".kpk..kuk.",
                "kpk....kuk",
                "kk......kk" },
            ["gift"] = new[] {
                ".kk....kk.",
                "kyyk..kyyk",
                ".kyykkyyk.",
                "kkkkkkkkkk",
                "krrrryrrrk",
                "kkkkkkkkkk",
                ".krrryrrk.",
                ".krrryrrk.",
                ".kRRRYRRk.",
                ".kkkkkkkk." },
            // a bale with two strings
            ["hay"] = new[] {
                "kkkkkkkkkk",
                "khhhBhhBhk",
                "khHhBhhBhk",
                "khhhBhHBhk",
                "kHhhBhhBhk",
                "khhhBhhBHk",
                "khHhBhhBhk",
                "kHHHBHHBHk",
                "kkkkkkkkkk" },
            // a tied sack with grains on it
            ["oats"] = new[] {
                "...kkkk...",
                "...keek...",
                "....kk....",
                "..keeeek..",
                ".keeeeeek.",
                "keeHeeHeek",
                "keHeeHeeek",
                "keeeHeeHek",
                ".keeeeelk.",
                "..kkkkkk.." },
            ["carrot"] = new[] {
                "......k.k.",
                ".....kgkgk",
                "......kgGk",
                ".....kookk",
                "....koook.",
                "...kooOk..",
                "..koook...",
                ".kooOk....",
                ".kok......",
                "kk........" },
            // a pink salt lick block
            ["mineral"] = new[] {
                "..kkkkkkk.",
                ".kWWWWWWkk",
                "kWWWWWWkPk",
                "kkkkkkkkPk",
                "kppppppkPk",
                "kppkkppkPk",
                "kppppppkk.",
                "kkkkkkkk.." },
            ["sugar"] = new[] {
                "..kkkkkk.",
                ".kwwwwwkk",
                "kwwwwwkSk",
                "kkkkkkksk",
                "kWWWWWkSk",
                "kWWWWWksk",
                "kWWWWWkk.",
                "kkkkkkk.." },
            ["water"] = new[] {
                "...kk...",
                "...kk...",
                "..kuuk..",
                "..kuuk..",
                ".kuuuuk.",
                "kucuuuuk",
                "kcuuuuuk",
                "kuuuuuUk",
                ".kuuuUk.",
                "..kkkk.." },
            // a grooming brush: wooden back, bristles below
            ["brush"] = new[] {
                "..kkkkkk..",
                ".kllllllk.",
                "kllwllllbk",
                "kbbbbbbbbk",
                "kkkkkkkkkk",
                ".S.S.S.S..",
                ".S.S.S.S..",
                "..S.S.S.S." },
            // a coiled rope with its end hanging out
            ["lasso"] = new[] {
                "..kkkkk...",
                ".kllllk...",
                "kllkkkllk.",
                "klk...klk.",
                "klk...klk.",
                "kllkkkllk.",
                ".kllllkk..",
                "..kkkklk..",
                "......klk.",
                ".......kk." },
            ["trophy"] = new[] {
                "kkkkkkkkkk",
                "kykwyyyYkk",
                "ykywyyyYky",
                "kkkyyyyYkk",
                "..kyyyYk..",
                "...kyYk...",
                "....kk....",
                "...kYYk...",
                "..kyyyYk..",
                "..kkkkkk.." },
            // a lower leg with its hoof and shoe
            ["hoof"] = new[] {
                "...kkk....",
                "...kbk....",
                "...kbk....",
                "...kbbk...",
                "..kbbbk...",
                "..kbbbbk..",
                ".kBBBBBBk.",
                "kBBBBBBBBk",
                "kSSSSSSSSk",
                "kkkkkkkkkk" },
            ["x"] = new[] {
                "kk.....kk",
                "krk...krk",
                ".krk.krk.",
                "..krkrk..",
                "...krk...",
                "..krkrk..",
                ".krk.krk.",
                "krk...krk",
                "kk.....kk" },
            // tack, one per slot (see ForSlot); drawn tinted to the item's colour
            ["halter"] = new[] {
                "..kkkkk...",
                ".kbbbbbk..",
                "kbk...kbk.",
                "kbk...kbk.",
                "kbkkkkkbk.",
                "kbbbbbbbbk",
                "kbkkkkkbk.",
                ".kbk.kbk..",
                "..kbbbk...",
                "...ksk....",
                "..ks.sk...",
                "...ksk...." },
            ["saddle"] = new[] {
                "kk.........",
                "kbk......kk",
                "kbbkkkkkkbk",
                ".kbbbbbbbbk",
                "..kkbbbbkk.",
                "...kllbbk..",
                "...kllbbk..",
                "...kkbkkk..",
                "....kSk....",
                "...kS.Sk...",
                "...kSSSk..." },
            ["pad"] = new[] {
                "kkkkkkkkkk",
                "kwwwwwwwwk",
                "kwuuuuuuwk",
                "kwuuuuuuwk",
                "kwuuuuuuwk",
                "kwuuuuuuwk",
                "kwwwwwwwwk",
                ".kkkkkkkk." },
            ["blanket"] = new[] {
                ".kkkkkkkk.",
                "kuuuuuuuuk",
                "kucuuuuuuk",
                "kuuuuuuuuk",
                "kyyyyyyyyk",
                "kuuuuuuuuk",
                "kuuuuuuUuk",
                "kUuUuUuUuk",
                "kkkkkkkkkk" },
            // a leg in wraps, for the legs slot
            ["wraps"] = new[] {
                "..kkkk....",
                "..kbbk....",
                "..kuuk....",
                "..kUUk....",
                "..kuuk....",
                "..kUUk....",
                "..kuuuk...",
                "..kUUUUk..",
                ".kSSSSSk..",
                ".kkkkkkk.." },
        };

        /// <summary>
        /// Drawn for names not in Art: a small grey tag with a hole.
        /// </summary>
        static readonly string[] Fallback = {
            ".kkkkkkk..",
            "kSSSSSSSk.",
            "kSSkSSSSSk",
            "kSkwkSSSSk",
            "kSSkSSSSSk",
            "kSSSSSSSk.",
            ".kkkkkkk.." };

        /// <summary>
        /// Paints icon name with its top-left corner at (x, y), each art pixel as a scale×scale
        /// block. tint 0 keeps the icon's own colours; any other tint recolours it, keeping the
        /// outline and turning the lighter and darker art pixels into lighter and darker shades of
        /// the tint.
        /// </summary>
        public static void Draw(Pixmap p, string name, int x, int y, int scale = 1, uint tint = 0)
        {
            if (p == null) return;
            if (scale < 1) scale = 1;
            string[] art;
            if (name == null || !Art.TryGetValue(name, out art)) art = Fallback;
            for (int r = 0; r < art.Length; r++)
                for (int c = 0; c < art[r].Length; c++)
                {
                    uint col;
                    if (!Key.TryGetValue(art[r][c], out col)) continue;
                    if (tint != 0) col = Tinted(col, tint);
                    p.Rect(x + c * scale, y + r * scale, scale, scale, col);
                }
        }

        /// <summary>
        /// Recolours one art pixel by its brightness: the near-black outline stays, highlights
        /// become a light tint, shadows a dark tint and everything else the tint itself.
        /// </summary>
        static uint Tinted(uint col, uint tint)
        {
            float lum = (0.299f * ((col >> 16) & 0xFF) + 0.587f * ((col >> 8) & 0xFF) + 0.114f * (col & 0xFF)) / 255f;
            tint |= 0xFF000000;
            if (lum < 0.2f) return col;
            if (lum > 0.8f) return Col.Light(tint, 0.45f);
            if (lum < 0.45f) return Col.Dark(tint, 0.28f);
            return tint;
        }

        /// <summary>
        /// The icon shown for a tack slot key from the /tack definitions; unknown slots get the
        /// gift box.
        /// </summary>
        public static string ForSlot(string slot)
        {
            switch (slot)
            {
                case "head": return "halter";
                case "saddle": return "saddle";
                case "pad": return "pad";
                case "blanket": return "blanket";
                case "legs": return "wraps";
                default: return "gift";
            }
        }
    }
}
