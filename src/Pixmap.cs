/*
 * A plain in-memory image that every sprite, panel and strip is drawn into before a LayerWindow
 * blits it. Pixels are ARGB words with straight (not premultiplied) alpha in row-major order, so
 * pixel (x, y) is D[y * W + x]; a new pixmap is fully transparent. The drawing calls clip to the
 * image, and every colour goes through Set, which blends a translucent colour over what is there
 * and ignores a colour with alpha 0. Put writes a word unchanged. Draw copies another pixmap on
 * top, optionally mirrored and scaled nearest-neighbour. ToBitmap and SavePng turn the image into
 * a System.Drawing bitmap, for the tray icon and for the MANESIDE_DUMP frame files.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Maneside
{
    public sealed class Pixmap
    {
        /// <summary>
        /// Size in pixels, never below 1, and the pixels themselves, D[y * W + x].
        /// </summary>
        public readonly int W, H;
        public readonly uint[] D;

        public Pixmap(int w, int h)
        {
            W = Math.Max(1, w); H = Math.Max(1, h);
            D = new uint[W * H];
        }

        public bool In(int x, int y) => x >= 0 && y >= 0 && x < W && y < H;

        /// <summary>
        /// 0 (transparent) outside the image.
        /// </summary>
        public uint Get(int x, int y) => In(x, y) ? D[y * W + x] : 0u;

        /// <summary>
        /// Writes c as it is, replacing the pixel even when c is translucent.
        /// </summary>
        public void Put(int x, int y, uint c)
        {
            if (In(x, y)) D[y * W + x] = c;
        }

        /// <summary>
        /// Paints one pixel: alpha 255 replaces it, alpha 0 does nothing, anything between is
        /// blended over the pixel already there.
        /// </summary>
        public void Set(int x, int y, uint c)
        {
            if (!In(x, y)) return;
            uint a = c >> 24;
            if (a == 0) return;
            int i = y * W + x;
            D[i] = a == 255 ? c : Over(D[i], c);
        }

        /// <summary>
        /// Straight-alpha "source over": with a half-transparent red over opaque white the result
        /// is opaque pink; over a transparent pixel the source comes out unchanged.
        /// </summary>
        static uint Over(uint dst, uint src)
        {
            uint sa = src >> 24, da = dst >> 24;
            if (da == 0) return src;
            // Alphas in 0..255; oa is the combined coverage, at least sa, so never 0 here.
            uint oa = sa + da * (255 - sa) / 255;
            uint r = 0;
            for (int sh = 0; sh < 24; sh += 8)
            {
                uint cs = (src >> sh) & 0xFF, cd = (dst >> sh) & 0xFF;
                uint v = (cs * sa * 255 + cd * da * (255 - sa)) / (oa * 255);
                r |= Math.Min(255u, v) << sh;
            }
            return (oa << 24) | r;
        }

        /// <summary>
        /// Fills the w×h rectangle whose top-left corner is (x, y); nothing when w or h is 0 or
        /// less.
        /// </summary>
        public void Rect(int x, int y, int w, int h, uint c)
        {
            int x0 = Math.Max(0, x), y0 = Math.Max(0, y), x1 = Math.Min(W, x + w), y1 = Math.Min(H, y + h);
            if (x0 >= x1 || y0 >= y1 || c >> 24 == 0) return;
            bool solid = c >> 24 == 255;
            for (int yy = y0; yy < y1; yy++)
            {
                int row = yy * W;
                for (int xx = x0; xx < x1; xx++)
                    D[row + xx] = solid ? c : Over(D[row + xx], c);
            }
        }

        /// <summary>
        /// A filled rectangle with its corners cut in 45° steps of r pixels: r 2 leaves rows inset
        /// by 2 and 1. A RoundRect of radius r - 1 placed one pixel inside leaves an even 1 px
        /// border, which is how panels and buttons get their outline. r is limited to half the
        /// smaller side.
        /// </summary>
        public void RoundRect(int x, int y, int w, int h, int r, uint c)
        {
            if (w <= 0 || h <= 0) return;
            r = Math.Max(0, Math.Min(r, Math.Min(w, h) / 2));
            for (int i = 0; i < h; i++)
            {
                int edge = Math.Min(i, h - 1 - i);
                int inset = edge < r ? r - edge : 0;
                Rect(x + inset, y + i, w - 2 * inset, 1, c);
            }
        }

        /// <summary>
        /// Row y from x0 to x1, both ends included, in either order.
        /// </summary>
        public void HLine(int x0, int x1, int y, uint c)
        {
            if (x1 < x0) { int t = x0; x0 = x1; x1 = t; }
            Rect(x0, y, x1 - x0 + 1, 1, c);
        }

        /// <summary>
        /// Column x from y0 to y1, both ends included, in either order.
        /// </summary>
        public void VLine(int x, int y0, int y1, uint c)
        {
            if (y1 < y0) { int t = y0; y0 = y1; y1 = t; }
            Rect(x, y0, 1, y1 - y0 + 1, c);
        }

        /// <summary>
        /// A 1 px Bresenham line including both end points.
        /// </summary>
        public void Line(int x0, int y0, int x1, int y1, uint c)
        {
            int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, err = dx + dy;
            // The step count bounds the loop even for far-off coordinates.
            for (int n = dx - dy; n >= 0; n--)
            {
                Set(x0, y0, c);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }

        /// <summary>
        /// Fills every pixel whose coordinates lie inside the ellipse with centre (cx, cy) and
        /// radii rx, ry; pixel (px, py) is tested at its integer position, so an integer centre
        /// gives a symmetric blob, e.g. radii 2.2 × 1.8 make rows 3, 5, 3 wide.
        /// </summary>
        public void Ellipse(float cx, float cy, float rx, float ry, uint c)
        {
            if (rx <= 0 || ry <= 0) return;
            // The bounding box is clipped to the image first.
            int y0 = Math.Max(0, (int)Math.Floor(cy - ry)), y1 = Math.Min(H - 1, (int)Math.Ceiling(cy + ry));
            int x0 = Math.Max(0, (int)Math.Floor(cx - rx)), x1 = Math.Min(W - 1, (int)Math.Ceiling(cx + rx));
            for (int py = y0; py <= y1; py++)
            {
                float ny = (py - cy) / ry;
                for (int px = x0; px <= x1; px++)
                {
                    float nx = (px - cx) / rx;
                    if (nx * nx + ny * ny <= 1f) Set(px, py, c);
                }
            }
        }

        /// <summary>
        /// Draws a 1 px outline around everything already drawn: pixels with alpha at least
        /// minAlpha count as solid, and every pixel that is not solid but has a solid neighbour
        /// left, right, above or below gets c. Solidity is read before any outline pixel is
        /// written, so the outline does not grow into itself.
        /// </summary>
        public void Outline(uint c, int minAlpha = 1)
        {
            uint lim = (uint)Math.Max(1, Math.Min(255, minAlpha));
            var solid = new bool[D.Length];
            for (int i = 0; i < D.Length; i++) solid[i] = D[i] >> 24 >= lim;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    int i = y * W + x;
                    if (solid[i]) continue;
                    if ((x > 0 && solid[i - 1]) || (x < W - 1 && solid[i + 1]) || (y > 0 && solid[i - W]) || (y < H - 1 && solid[i + W]))
                        Set(x, y, c);
                }
        }

        /// <summary>
        /// Draws src with its top-left corner at (x, y), blending like Set. flip mirrors it left to
        /// right; scale resizes it nearest-neighbour, so 2 doubles every pixel and 0.5 keeps every
        /// second one.
        /// </summary>
        public void Draw(Pixmap src, int x, int y, bool flip = false, float scale = 1f)
        {
            if (src == null || !(scale > 0)) return;
            int dw = Math.Max(1, (int)(src.W * scale)), dh = Math.Max(1, (int)(src.H * scale));
            if (scale == 1f) { dw = src.W; dh = src.H; }
            // Only the part that lands inside this pixmap is visited.
            int ox0 = Math.Max(0, -x), oy0 = Math.Max(0, -y), ox1 = Math.Min(dw, W - x), oy1 = Math.Min(dh, H - y);
            for (int oy = oy0; oy < oy1; oy++)
            {
                int sy = Math.Min(src.H - 1, (int)(oy / scale));
                for (int ox = ox0; ox < ox1; ox++)
                {
                    int sx = Math.Min(src.W - 1, (int)(ox / scale));
                    if (flip) sx = src.W - 1 - sx;
                    uint c = src.D[sy * src.W + sx];
                    if (c >> 24 != 0) Set(x + ox, y + oy, c);
                }
            }
        }

        /// <summary>
        /// Mirrors the image left to right in place.
        /// </summary>
        public void FlipH()
        {
            for (int y = 0; y < H; y++)
            {
                int a = y * W, b = a + W - 1;
                while (a < b) { uint t = D[a]; D[a] = D[b]; D[b] = t; a++; b--; }
            }
        }

        /// <summary>
        /// A new 32-bit ARGB bitmap, each pixel an s×s block (s at least 1); the caller disposes
        /// it.
        /// </summary>
        public Bitmap ToBitmap(int scale)
        {
            int s = Math.Max(1, scale), bw = W * s, bh = H * s;
            var px = new int[bw * bh];
            for (int y = 0; y < bh; y++)
            {
                int src = (y / s) * W, dst = y * bw;
                for (int x = 0; x < bw; x++) px[dst + x] = (int)D[src + x / s];
            }
            var bmp = new Bitmap(bw, bh, PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, bw, bh), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Rows are copied one by one because the bitmap's stride may include padding.
                for (int y = 0; y < bh; y++)
                    Marshal.Copy(px, y * bw, data.Scan0 + y * data.Stride, bw);
            }
            finally { bmp.UnlockBits(data); }
            return bmp;
        }

        /// <summary>
        /// Writes the image as a PNG scaled by scale, creating the folder first when it is missing.
        /// </summary>
        public void SavePng(string path, int scale)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var bmp = ToBitmap(scale)) bmp.Save(path, ImageFormat.Png);
        }
    }
}
