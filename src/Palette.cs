/*
 * The shared colours of the interface and the small colour helpers everything else uses. Colours
 * are ARGB words with straight alpha, 0xAARRGGBB. Palette names the warm ranch colours of the
 * menus, cards and toasts (paper, ink, wood, grass and a few accents) and maps a tack rarity key
 * to its colour. Col parses "RRGGBB" text from the server and code, and mixes, darkens and
 * lightens colours; alpha is mixed along with the channels but never changed by Dark or Light.
 */
using System;

namespace Maneside
{
    public static class Palette
    {
        /// <summary>
        /// Text and outlines: a brown so dark it reads as black on paper.
        /// </summary>
        public const uint Ink = 0xFF2B1D16;
        public const uint Muted = 0xFF7A6656;                       // secondary text
        /// <summary>
        /// Paper is the window and card background, Paper2 the slightly darker inner panel, and
        /// PaperDark hover rows and switched-off buttons, so White &gt; Paper &gt; Paper2 &gt; PaperDark.
        /// </summary>
        public const uint Paper = 0xFFF7ECD5;
        public const uint Paper2 = 0xFFEEDFC0;
        public const uint PaperDark = 0xFFD9C49C;
        public const uint White = 0xFFFFFFFF;

        public const uint Green = 0xFF5FA04A;
        public const uint GreenD = 0xFF3C7A32;                      // readable as text on paper
        public const uint GreenL = 0xFF9CD27A;
        public const uint Red = 0xFFC2493F;
        public const uint Wood = 0xFF9A6236;
        public const uint WoodL = 0xFFC8955E;
        public const uint WoodD = 0xFF5E3A22;
        public const uint Gold = 0xFFE8B83A;
        public const uint Teal = 0xFF3A9A8E;
        public const uint Blue = 0xFF4A84C4;
        public const uint Pink = 0xFFE27AA0;
        public const uint Purple = 0xFF8A5CC0;

        /// <summary>
        /// Colour of a tack rarity key from the /tack definitions: common grey-brown, uncommon
        /// green, rare blue, epic purple, legendary orange-gold. Unknown or missing keys get Muted.
        /// </summary>
        public static uint Rarity(string rar)
        {
            switch (rar)
            {
                case "common": return 0xFF9A8A78;
                case "uncommon": return GreenD;
                case "rare": return Blue;
                case "epic": return Purple;
                case "legendary": case "legend": return 0xFFE0922A;
                default: return Muted;
            }
        }
    }

    public static class Col
    {
        /// <summary>
        /// "RRGGBB" or "#RRGGBB" gives 0xFFRRGGBB; "AARRGGBB" keeps its alpha and "RGB" doubles each
        /// digit. Null, empty or unreadable text gives a neutral opaque grey, so a missing tack
        /// colour still draws something visible.
        /// </summary>
        public static uint Hex(string s)
        {
            const uint fallback = 0xFF808080;
            if (string.IsNullOrEmpty(s)) return fallback;
            s = s.Trim();
            if (s.StartsWith("#")) s = s.Substring(1);
            uint v = 0;
            foreach (char ch in s)
            {
                int d = ch >= '0' && ch <= '9' ? ch - '0' : ch >= 'a' && ch <= 'f' ? ch - 'a' + 10 : ch >= 'A' && ch <= 'F' ? ch - 'A' + 10 : -1;
                if (d < 0) return fallback;
                v = (v << 4) | (uint)d;
            }
            switch (s.Length)
            {
                case 6: return 0xFF000000 | v;
                case 8: return v;
                case 3: return 0xFF000000 | ((v >> 8 & 0xF) * 0x110000) | ((v >> 4 & 0xF) * 0x1100) | ((v & 0xF) * 0x11);
                default: return fallback;
            }
        }

        /// <summary>
        /// Linear mix of all four channels: t 0 gives a, t 1 gives b; t is clamped to 0..1.
        /// </summary>
        public static uint Mix(uint a, uint b, float t)
        {
            if (!(t > 0)) return a;
            if (t >= 1) return b;
            uint r = 0;
            for (int sh = 0; sh < 32; sh += 8)
            {
                float ca = (a >> sh) & 0xFF, cb = (b >> sh) & 0xFF;
                r |= (uint)(int)(ca + (cb - ca) * t + 0.5f) << sh;
            }
            return r;
        }

        /// <summary>
        /// Scales the colour channels toward black by amount (0.3 keeps 70%); alpha is kept.
        /// </summary>
        public static uint Dark(uint c, float amount)
        {
            float k = 1f - Math.Max(0f, Math.Min(1f, amount));
            uint r = (uint)(((c >> 16) & 0xFF) * k), g = (uint)(((c >> 8) & 0xFF) * k), b = (uint)((c & 0xFF) * k);
            return (c & 0xFF000000) | (r << 16) | (g << 8) | b;
        }

        /// <summary>
        /// Moves the colour channels toward white by amount (0.3 covers 30% of the way); alpha is
        /// kept.
        /// </summary>
        public static uint Light(uint c, float amount)
        {
            float k = Math.Max(0f, Math.Min(1f, amount));
            uint r = (c >> 16) & 0xFF, g = (c >> 8) & 0xFF, b = c & 0xFF;
            r = (uint)(r + (255 - r) * k + 0.5f); g = (uint)(g + (255 - g) * k + 0.5f); b = (uint)(b + (255 - b) * k + 0.5f);
            return (c & 0xFF000000) | (r << 16) | (g << 8) | b;
        }
    }
}
