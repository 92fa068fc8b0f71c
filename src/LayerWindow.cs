/*
 * Wraps a native popup window as a layered window whose pixels come from a 32-bit top-down DIB
 * section selected into a memory DC. Callers write premultiplied ARGB into Bits, directly or
 * through the drawing helpers, then call Present to move the window and push the whole buffer, or
 * PresentDirty to push a sub-rectangle at the last presented position. Resize reallocates the
 * buffer, so Bits must be read again afterwards and nothing changes on screen until the next
 * Present. WndProc turns window messages into mouse, wheel, drop, activation and close events.
 * Keys can instead go through a message filter that finds windows in a static handle map kept by
 * the constructor and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Maneside
{
    /// Per-pixel-alpha layered window. Draw into Bits (premultiplied ARGB, top-down), Present to show.
    public sealed class LayerWindow : NativeWindow, IDisposable
    {
        /// <summary>
        /// X and Y are the screen position last passed to Present, which PresentDirty reuses; W and
        /// H are the buffer size, never below 1.
        /// </summary>
        public int X, Y, W, H;
        /// <summary>
        /// Points into the DIB memory, row y starting at Bits + y * W; it becomes null in FreeDib
        /// and is replaced on every reallocating Resize, so a copied pointer goes stale.
        /// </summary>
        public unsafe uint* Bits;
        /// <summary>
        /// memDc holds dib selected into it; oldBmp is the bitmap it held before, put back in
        /// FreeDib so the DIB can be deleted.
        /// </summary>
        IntPtr memDc, dib, oldBmp;
        readonly bool clickThrough, activatable, taskbar;

        public event Action CloseRequested;
        /// <summary>
        /// Only taskbar windows report being minimized, and only while shown.
        /// </summary>
        public bool Minimized { get { return taskbar && Visible && NativeMethods.IsIconic(Handle); } }
        /// <summary>
        /// Command 6 minimizes; non-taskbar windows are skipped because only taskbar windows get
        /// the minimize box style.
        /// </summary>
        public void Minimize() { if (taskbar && Visible && !Headless) NativeMethods.ShowWindow(Handle, 6); }
        public void Restore()
        {
            // Counted on every call, even when hidden or headless, before the early return.
            Raises++;
            if (!Visible || Headless) return;
            // Command 9 restores a minimized window before it is brought to the foreground.
            if (NativeMethods.IsIconic(Handle)) NativeMethods.ShowWindow(Handle, 9);
            NativeMethods.SetForegroundWindow(Handle);
        }
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        public void SetIcon(Icon big, Icon small = null)
        {
            if (big == null) return;
            // Message 0x80 with wParam 1 sets the large icon and with 0 the small one; with no
            // small icon the large one serves for both.
            SendMessage(Handle, 0x80, (IntPtr)1, big.Handle);
            SendMessage(Handle, 0x80, IntPtr.Zero, (small ?? big).Handle);
        }

        public bool Visible { get; private set; }

        public event Action<int, int> MouseDown, MouseUp, MouseMove, RightDown;
        public event Action<int> Wheel;          // delta
        public event Action<int> KeyDown;        // virtual-key code
        public event Action<char> Char;          // translated
        public event Action Deactivated, MouseLeave;

        public const int Arrow = 32512, Hand = 32649;
        /// <summary>
        /// Must be a system cursor id such as Arrow or Hand, since WM_SETCURSOR passes it to
        /// LoadCursor with no module handle.
        /// </summary>
        public int Cursor = Arrow;
        [DllImport("user32.dll")] static extern IntPtr LoadCursor(IntPtr inst, IntPtr name);
        [DllImport("user32.dll")] static extern IntPtr SetCursor(IntPtr cur);

        public LayerWindow(int w, int h, bool clickThrough = false, bool activatable = false, bool taskbar = false)
        {
            this.clickThrough = clickThrough; this.activatable = activatable; this.taskbar = taskbar;
            // The window starts 1×1 at -32000 without a visible style, so nothing appears until
            // Show and the first Present give it real size and position. ExStyle 0x80000 makes it
            // layered, 0x8 topmost, 0x08000000 non-activating unless activatable, 0x20
            // click-through, and 0x80 keeps non-taskbar windows off the taskbar.
            var cp = new CreateParams
            {
                Caption = "Maneside",
                Style = unchecked((int)0x80000000) | (taskbar ? 0x000A0000 : 0),  // taskbar: +WS_SYSMENU|WS_MINIMIZEBOX
                ExStyle = 0x00080000 | (taskbar ? 0x00040000 /*APPWINDOW*/ : 0x00000080) | 0x8 | (activatable ? 0 : 0x08000000) | (clickThrough ? 0x20 : 0),
                X = -32000, Y = -32000, Width = 1, Height = 1,
            };
            CreateHandle(cp);
            // Registered before Resize so the key filter can find the window as soon as the handle
            // exists.
            byHandle[Handle] = this;
            Resize(w, h);
        }

        public unsafe void Resize(int w, int h)
        {
            // An existing buffer of the same size is kept with its contents; otherwise the old
            // pixels are lost.
            if (w == W && h == H && dib != IntPtr.Zero) return;
            FreeDib();
            W = Math.Max(1, w); H = Math.Max(1, h);
            // The negative height asks for a top-down DIB, and at 32 bits per pixel rows have no
            // padding, so pixel (x,y) is Bits[y * W + x].
            var bi = new NativeMethods.BITMAPINFOHEADER { biSize = 40, biWidth = W, biHeight = -H, biPlanes = 1, biBitCount = 32 };
            IntPtr screenDc = NativeMethods.GetDC(IntPtr.Zero);
            memDc = NativeMethods.CreateCompatibleDC(screenDc);
            NativeMethods.ReleaseDC(IntPtr.Zero, screenDc);
            IntPtr bits;
            // The memory DC is made compatible with the screen only so the DIB can be selected
            // into it for UpdateLayeredWindow.
            dib = NativeMethods.CreateDIBSection(memDc, ref bi, 0, out bits, IntPtr.Zero, 0);
            if (dib == IntPtr.Zero) throw new OutOfMemoryException("DIB " + W + "x" + H);
            Bits = (uint*)bits;
            oldBmp = NativeMethods.SelectObject(memDc, dib);
        }

        unsafe void FreeDib()
        {
            // The old bitmap is selected back before the DC is deleted, so the DIB is no longer
            // selected when DeleteObject runs.
            if (memDc != IntPtr.Zero) { NativeMethods.SelectObject(memDc, oldBmp); NativeMethods.DeleteDC(memDc); memDc = IntPtr.Zero; }
            if (dib != IntPtr.Zero) { NativeMethods.DeleteObject(dib); dib = IntPtr.Zero; }
            Bits = null;
        }

        public unsafe void Clear()
        {
            // Zero is fully transparent in premultiplied ARGB, so this hides every pixel.
            int n = W * H;
            for (int i = 0; i < n; i++) Bits[i] = 0;
        }

        /// Blit a pixmap, nearest-neighbour upscaled by integer s, premultiplying alpha.
        public unsafe void Blit(Pixmap p, int dx, int dy, int s)
        {
            // Each source pixel becomes an s×s block at (dx + x*s, dy + y*s), clipped pixel by
            // pixel; with s = 3, dx = 10, dy = 5, source pixel (2,1) fills x 16..18, y 8..10.
            // Pixels are overwritten, not blended.
            for (int y = 0; y < p.H; y++)
                for (int x = 0; x < p.W; x++)
                {
                    uint a = p.D[y * p.W + x];
                    uint pre = Premul(a);
                    int ox = dx + x * s, oy = dy + y * s;
                    for (int yy = 0; yy < s; yy++)
                    {
                        int py = oy + yy; if (py < 0 || py >= H) continue;
                        uint* row = Bits + py * W;
                        for (int xx = 0; xx < s; xx++)
                        {
                            int px = ox + xx; if (px < 0 || px >= W) continue;
                            row[px] = pre;
                        }
                    }
                }
        }

        /// Copy a Bitmap (32pp ARGB, top-down) into the DIB, premultiplying.
        public unsafe void CopyFrom(Bitmap bmp)
        {
            // Only the overlap of window and bitmap is copied and the rest of Bits is left as it
            // was; asking LockBits for Format32bppPArgb makes GDI+ do the premultiplication.
            var data = bmp.LockBits(new Rectangle(0, 0, Math.Min(W, bmp.Width), Math.Min(H, bmp.Height)),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            for (int y = 0; y < data.Height; y++)
            {
                // The source stride can differ from W*4, so each source row is addressed through
                // Stride.
                uint* src = (uint*)((byte*)data.Scan0 + y * data.Stride);
                uint* dst = Bits + y * W;
                for (int x = 0; x < data.Width; x++) dst[x] = src[x];
            }
            bmp.UnlockBits(data);
        }

        /// Alpha-blend a solid rect onto the DIB (premultiplied).
        public unsafe void BlendBlock(int x0, int y0, int w, int h, uint argb)
        {
            // Source-over in premultiplied form: each channel becomes dst*(255-A)/255 + src. For
            // 0x80FF0000 the premultiplied colour is 0x80800000, and over opaque white (inv 127)
            // it gives alpha 255, red 255, green and blue 127, so 0xFFFF7F7F.
            uint a = Premul(argb);
            uint A = a >> 24; if (A == 0) return;
            uint inv = 255 - A;
            // The rectangle is clipped to the buffer on all sides; a zero or negative width or
            // height draws nothing.
            int xe = Math.Min(W, x0 + w), ye = Math.Min(H, y0 + h);
            for (int y = Math.Max(0, y0); y < ye; y++)
            {
                uint* row = Bits + y * W;
                for (int x = Math.Max(0, x0); x < xe; x++)
                {
                    uint d = row[x];
                    // A fully opaque source just replaces the pixel.
                    if (inv == 0) row[x] = a;
                    else
                    {
                        uint da = (d >> 24) * inv / 255 + A;
                        uint dr = (d >> 16 & 255) * inv / 255 + (a >> 16 & 255);
                        uint dg = (d >> 8 & 255) * inv / 255 + (a >> 8 & 255);
                        uint db = (d & 255) * inv / 255 + (a & 255);
                        // Each channel is capped at 255 before it is packed back into the pixel.
                        row[x] = (Math.Min(255u, da) << 24) | (Math.Min(255u, dr) << 16) | (Math.Min(255u, dg) << 8) | Math.Min(255u, db);
                    }
                }
            }
        }

        /// Clear a rect to fully transparent.
        public unsafe void ClearRect(int x0, int y0, int x1, int y1)
        {
            // The rectangle is half-open: x1 and y1 are excluded.
            x0 = Math.Max(0, x0); y0 = Math.Max(0, y0); x1 = Math.Min(W, x1); y1 = Math.Min(H, y1);
            for (int y = y0; y < y1; y++) { uint* row = Bits + y * W; for (int x = x0; x < x1; x++) row[x] = 0; }
        }

        /// Alpha of the DIB at (x,y); 0 outside.
        public unsafe uint Alpha(int x, int y) { return (x < 0 || y < 0 || x >= W || y >= H) ? 0u : (Bits[y * W + x] >> 24); }

        static uint Premul(uint c)
        {
            // Opaque and fully transparent colours skip the arithmetic; with a = 255 the channels
            // are unchanged and with a = 0 premultiplied black is transparent.
            uint a = c >> 24; if (a == 255) return c; if (a == 0) return 0;
            // Channels are scaled by a/255 with truncation: 0x80FF4000 gives r 128, g 32, b 0, so
            // 0x80802000.
            uint r = (c >> 16 & 255) * a / 255, g = (c >> 8 & 255) * a / 255, b = (c & 255) * a / 255;
            return (a << 24) | (r << 16) | (g << 8) | b;
        }

        /// <summary>
        /// Pushes the whole buffer and moves and resizes the window to W×H at (x,y); Format 1 makes
        /// the per-pixel alpha count, Alpha 255 adds no extra fading, and flag 2 chooses alpha
        /// blending.
        /// </summary>
        public void Present(int x, int y)
        {
            X = x; Y = y;
            var dst = new NativeMethods.POINT(x, y);
            var sz = new NativeMethods.SIZE(W, H);
            var src = new NativeMethods.POINT(0, 0);
            var bf = new NativeMethods.BLENDFUNCTION { BlendOp = 0, Flags = 0, Alpha = 255, Format = 1 };
            NativeMethods.UpdateLayeredWindow(Handle, IntPtr.Zero, ref dst, ref sz, memDc, ref src, 0, ref bf, 2);
        }

        /// Partial update of a dirty rect (alpha from the DIB, not flat).
        public void PresentDirty(int x0, int y0, int x1, int y1)
        {
            x0 = Math.Max(0, x0); y0 = Math.Max(0, y0); x1 = Math.Min(W, x1); y1 = Math.Min(H, y1);
            if (x1 <= x0 || y1 <= y0) return;
            // Reuses the position of the last Present, so a full Present must come first for the
            // window to be where it is expected.
            var dst = new NativeMethods.POINT(X, Y);
            var sz = new NativeMethods.SIZE(W, H);
            var src = new NativeMethods.POINT(0, 0);
            var bf = new NativeMethods.BLENDFUNCTION { BlendOp = 0, Flags = 0, Alpha = 255, Format = 1 };
            var rc = new NativeMethods.RECT { Left = x0, Top = y0, Right = x1, Bottom = y1 };
            // UPDATELAYEREDWINDOWINFO holds raw pointers, so each struct is boxed and pinned to
            // keep its address fixed during the call.
            GCHandle[] pins = new GCHandle[5];
            try
            {
                pins[0] = GCHandle.Alloc(dst, GCHandleType.Pinned);
                pins[1] = GCHandle.Alloc(sz, GCHandleType.Pinned);
                pins[2] = GCHandle.Alloc(src, GCHandleType.Pinned);
                pins[3] = GCHandle.Alloc(bf, GCHandleType.Pinned);
                pins[4] = GCHandle.Alloc(rc, GCHandleType.Pinned);
                var info = new NativeMethods.UPDATELAYEREDWINDOWINFO
                {
                    cbSize = Marshal.SizeOf(typeof(NativeMethods.UPDATELAYEREDWINDOWINFO)),
                    hdcSrc = memDc, pptDst = pins[0].AddrOfPinnedObject(), psize = pins[1].AddrOfPinnedObject(),
                    pptSrc = pins[2].AddrOfPinnedObject(), pblend = pins[3].AddrOfPinnedObject(),
                    dwFlags = 2, prcDirty = pins[4].AddrOfPinnedObject(),
                };
                // If the indirect call fails, the whole buffer is pushed instead.
                if (!NativeMethods.UpdateLayeredWindowIndirect(Handle, ref info)) Present(X, Y);
            }
            finally { foreach (var p in pins) if (p.IsAllocated) p.Free(); }
        }

        /// <summary>
        /// Returns a new bitmap owned and disposed by the caller; source and target are both
        /// premultiplied, so rows are copied without conversion.
        /// </summary>
        public unsafe Bitmap ToBitmap()
        {
            var bmp = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            for (int y = 0; y < H; y++)
            {
                uint* dst = (uint*)((byte*)data.Scan0 + y * data.Stride);
                uint* src = Bits + y * W;
                for (int x = 0; x < W; x++) dst[x] = src[x];
            }
            bmp.UnlockBits(data);
            return bmp;
        }

        /// Composite onto an opaque backdrop and save as PNG.
        public void SavePng(string path)
        {
            using (var bmp = ToBitmap())
            using (var flat = new Bitmap(W, H, PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(flat))
            {
                // The flattened copy has no alpha channel, so see-through pixels take this fixed
                // backdrop colour in the saved image.
                g.Clear(Color.FromArgb(0x78, 0x8C, 0xA0));
                g.DrawImage(bmp, 0, 0);
                flat.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Static, so it affects every window; Show, Restore and Minimize still update Visible and
        /// Raises but make no screen calls.
        /// </summary>
        public static bool Headless;   // when set, windows are never shown on a real screen
        public int Raises;             // how many times this window has been raised

        public void Show()
        {
            if (Visible) return;
            Visible = true; Raises++;
            if (Headless) return;
            // Taskbar windows are shown normally, activatable ones shown and brought forward, and
            // others shown without taking focus.
            NativeMethods.ShowWindow(Handle, taskbar ? 1 : (activatable ? 5 : 4)); // taskbar: SHOWNORMAL | activatable: SHOW | else SHOWNOACTIVATE
            if (activatable) NativeMethods.SetForegroundWindow(Handle);
        }
        public void Hide()
        {
            if (!Visible) return;
            Visible = false;
            NativeMethods.ShowWindow(Handle, 0);
        }
        /// <summary>
        /// Flags 0x1, 0x2 and 0x10 keep size and position and do not activate.
        /// </summary>
        public void Topmost() { NativeMethods.SetWindowPos(Handle, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); }
        public bool IsTopmost { get { return (NativeMethods.GetWindowLong(Handle, -20) & 0x8) != 0; } }

        /// Take the window out of the topmost band and, if front is a non-topmost window,
        /// place it directly behind front without changing focus.
        public void SendBehind(IntPtr front)
        {
            // HWND_NOTOPMOST puts the window above every non-topmost window; the second call, made
            // only when front is a different non-topmost window, then moves it just behind front.
            NativeMethods.SetWindowPos(Handle, NativeMethods.HWND_NOTOPMOST, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
            if (front != IntPtr.Zero && front != Handle && (NativeMethods.GetWindowLong(front, -20) & 0x8) == 0)
                NativeMethods.SetWindowPos(Handle, front, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
        }

        [StructLayout(LayoutKind.Sequential)] struct TRACKMOUSEEVENT { public int cbSize, dwFlags; public IntPtr hwnd; public int dwHoverTime; }
        /// <summary>
        /// Shared by all windows and filled in the constructor and emptied in Dispose; the key
        /// filter uses it to pick only messages for these windows.
        /// </summary>
        static readonly Dictionary<IntPtr, LayerWindow> byHandle = new Dictionary<IntPtr, LayerWindow>();

        sealed class KeyFilter : IMessageFilter
        {
            /// <summary>
            /// Returning true stops the message loop from translating and dispatching the message,
            /// so TranslateMessage is called here on WM_KEYDOWN; without it no WM_CHAR would be
            /// produced for Char.
            /// </summary>
            public bool PreFilterMessage(ref System.Windows.Forms.Message m)
            {
                if (m.Msg != 0x100 && m.Msg != 0x102) return false;  // WM_KEYDOWN / WM_CHAR
                LayerWindow lw;
                if (!byHandle.TryGetValue(m.HWnd, out lw)) return false;
                if (m.Msg == 0x100) { var msg = new MSG { hwnd = m.HWnd, message = m.Msg, wParam = m.WParam, lParam = m.LParam }; TranslateMessage(ref msg); if (lw.KeyDown != null) lw.KeyDown((int)(long)m.WParam); }
                else if (lw.Char != null) lw.Char((char)(long)m.WParam);
                return true;  // handled: WinForms won't navigate or beep
            }
        }

        public event Action<string[]> FilesDropped;
        /// Accept files dragged in from the shell.
        public void AcceptFiles() { try { DragAcceptFiles(Handle, true); } catch { } }
        [DllImport("shell32.dll")] static extern void DragAcceptFiles(IntPtr h, bool accept);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern uint DragQueryFile(IntPtr drop, uint index, System.Text.StringBuilder buf, uint size);
        [DllImport("shell32.dll")] static extern void DragFinish(IntPtr drop);
        [StructLayout(LayoutKind.Sequential)] struct MSG { public IntPtr hwnd; public int message; public IntPtr wParam, lParam; public int time, x, y; }
        [DllImport("user32.dll")] static extern bool TranslateMessage(ref MSG m);

        // Routes WM_KEYDOWN / WM_CHAR for our windows to KeyDown / Char. WM_CHAR carries the translated
        // characters, so shift/layout/umlauts work without conversion code (codes 8/13/27 are backspace/enter/esc).
        public static void InstallKeyFilter() { if (filterOn) return; filterOn = true; Application.AddMessageFilter(new KeyFilter()); }
        /// <summary>
        /// Keeps InstallKeyFilter from adding a second filter, which would raise each key event
        /// twice.
        /// </summary>
        static bool filterOn;

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // Index 0xFFFFFFFF asks for the file count; at most 20 names of up to 520 characters
            // are read, and DragFinish releases the drop handle once all queries are done.
            if (m.Msg == 0x233) // WM_DROPFILES
            {
                var list = new System.Collections.Generic.List<string>();
                for (uint n = DragQueryFile(m.WParam, 0xFFFFFFFF, null, 0), i = 0; i < n && i < 20; i++)
                {
                    var sb = new System.Text.StringBuilder(520);
                    if (DragQueryFile(m.WParam, i, sb, 520) > 0) list.Add(sb.ToString());
                }
                DragFinish(m.WParam);
                if (list.Count > 0 && FilesDropped != null) FilesDropped(list.ToArray());
                return;
            }
            int lp = (int)(long)m.LParam;
            // Both words are sign-extended so positions left of or above the window, which arrive
            // while the mouse is captured, come through negative: low word 5 and high word 0xFFF6
            // give x 5, y -10.
            int x = (short)(lp & 0xFFFF), y = (short)((lp >> 16) & 0xFFFF);
            switch (m.Msg)
            {
                case 0x0087: // WM_GETDLGCODE: want arrows, all keys and chars
                    m.Result = (IntPtr)0x85; return;
                case 0x0020: // WM_SETCURSOR
                    // Returning 1 keeps default handling from setting the cursor back.
                    SetCursor(LoadCursor(IntPtr.Zero, (IntPtr)Cursor));
                    m.Result = (IntPtr)1; return;
                case 0x0021: // WM_MOUSEACTIVATE
                    if (!activatable) { m.Result = (IntPtr)3; return; } // MA_NOACTIVATE
                    break;
                case 0x0201:
                // Double-clicks also count as presses, and capture keeps moves and the release
                // coming while dragging outside the window.
                case 0x0203: NativeMethods.SetCapture(Handle); MouseDown?.Invoke(x, y); return;
                case 0x0204: RightDown?.Invoke(x, y); return;
                case 0x0202: NativeMethods.ReleaseCapture(); MouseUp?.Invoke(x, y); return;
                // Flag 2 asks for one WM_MOUSELEAVE; tracking stops repeated requests and is
                // cleared when the leave message arrives so the next move asks again.
                case 0x0200: if (!tracking) { var t = new TRACKMOUSEEVENT { cbSize = Marshal.SizeOf(typeof(TRACKMOUSEEVENT)), dwFlags = 2, hwnd = Handle }; TrackMouseEvent(ref t); tracking = true; }
                             MouseMove?.Invoke(x, y); return;
                case 0x02A3: tracking = false; MouseLeave?.Invoke(); return;
                // The wheel delta is the signed high word of wParam.
                case 0x020A: Wheel?.Invoke((short)(((long)m.WParam >> 16) & 0xFFFF)); return;
                case 0x0100: KeyDown?.Invoke((int)(long)m.WParam); return;
                case 0x0102: Char?.Invoke((char)(long)m.WParam); return;
                case 0x0006: // WM_ACTIVATE
                    // A low word of 0 in wParam means the window is losing activation; the message
                    // still goes on to default handling.
                    if (((long)m.WParam & 0xFFFF) == 0) Deactivated?.Invoke();
                    break;
                // Close requests only raise the event and return early, so the window is not
                // destroyed by default handling; the handler decides what happens.
                case 0x10: CloseRequested?.Invoke(); return;                                    // WM_CLOSE
                // The low four bits of the system command are masked off before comparing with the
                // close command 0xF060.
                case 0x0112: if (((long)m.WParam & 0xFFF0) == 0xF060) { CloseRequested?.Invoke(); return; } break; // Alt+F4
            }
            base.WndProc(ref m);
        }
        [DllImport("user32.dll")] static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT t);
        bool tracking;

        public void Dispose()
        {
            // The handle is read before DestroyHandle, which clears it, so the map entry can still
            // be found and removed.
            byHandle.Remove(Handle);
            FreeDib();
            // Mono's X11 backend casts every window it destroys to a control's window and throws
            // for a plain NativeWindow; the handle is then only released.
            try { DestroyHandle(); } catch (InvalidCastException) { ReleaseHandle(); }
        }
    }
}
