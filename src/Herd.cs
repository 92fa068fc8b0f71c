/*
 * Turns a horse's appearance data from a server dictionary into a Look that has defaults for every
 * field, and holds the tack item and colour chosen for each tack slot.
 */
using System;
using System.Collections.Generic;

namespace Maneside
{
    public sealed class Look
    {
        public uint Body = 0xFFA5532Bu, Mane = 0xFF8A3F1Eu, Points = 0xFFA5532Bu,
                    Eye = 0xFF2A1D18u, Muzzle = 0xFF3A2C2Au;
        public bool Dun, Sooty, Roan, Tobiano, Feather;
        public int Sabino, Face;
        public float Grey;
        public string LegPattern = "none";
        public string Type = "warmblood";
        public float Size = 0.55f, Build = 0.45f, ManeLen = 0.5f;
        public int[] Legs = new int[4];
        public int Seed = 1;

        public static Look From(Dictionary<string, object> d)
        {
            var l = new Look();
            // Null data gives the default look.
            if (d == null) return l;
            // Only 7-character strings become colours; anything else keeps the default.
            uint c(string k, uint def) => d.TryGetValue(k, out var v) && v is string s && s.Length == 7 ? Col.Hex(s) : def;
            // True only for a boolean true; missing or non-bool values count as false.
            bool b(string k) => d.TryGetValue(k, out var v) && v is bool bb && bb;
            // Any non-null value other than a string or bool is converted as a number; sab, face
            // and seed are then truncated to int, the others narrowed to float.
            double n(string k, double def) => d.TryGetValue(k, out var v) && v != null && !(v is string) && !(v is bool) ? Convert.ToDouble(v) : def;
            l.Body = c("body", l.Body); l.Mane = c("mane", l.Mane); l.Points = c("points", l.Points);
            l.Eye = c("eye", l.Eye); l.Muzzle = c("muzzle", l.Muzzle);
            l.Dun = b("dun"); l.Sooty = b("sooty"); l.Roan = b("roan"); l.Tobiano = b("tob"); l.Feather = b("feather");
            l.Sabino = (int)n("sab", 0); l.Face = (int)n("face", 0); l.Grey = (float)n("grey", 0);
            if (d.TryGetValue("lp", out var lp) && lp is string ls) l.LegPattern = ls;
            if (d.TryGetValue("type", out var ty) && ty is string ts) l.Type = ts;
            l.Size = (float)n("size", 0.55f); l.Build = (float)n("build", 0.45f); l.ManeLen = (float)n("maneLen", 0.5f);
            l.Seed = (int)n("seed", 1);
            // Leg values are read only from a list of exactly four entries; otherwise all four
            // stay 0.
            if (d.TryGetValue("legs", out var legs) && legs is System.Collections.IList li && li.Count == 4)
                for (int i = 0; i < 4; i++) l.Legs[i] = Convert.ToInt32(li[i]);
            return l;
        }
    }

    public sealed class Tack
    {
        public string Head, HeadCol, Saddle, SaddleCol, Pad, PadCol, Blanket, BlanketCol, Legs, LegsCol;
        /// <summary>
        /// True when any slot holds an item; the colour fields are not checked.
        /// </summary>
        public bool Any => Head != null || Saddle != null || Pad != null || Blanket != null || Legs != null;
    }
}
