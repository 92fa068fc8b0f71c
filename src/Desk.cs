/*
 * Knows the desktop the horses live on. ScanMonitors lists every monitor with its bounds and work
 * area, left to right, and picks the ones the horses may use: the primary monitor when Only is 0,
 * or monitor number Only (counted from 1 in that left-to-right order) when it exists. MonAt finds
 * the usable monitor under a point and falls back to the first usable one, so it never returns
 * null. ScanWindows looks at the visible top-level windows of other programs, front to back, and
 * notes the first one that covers a whole usable monitor, together with a guess from its process
 * and class name whether it is showing video.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Maneside
{
    public static class Desk
    {
        /// Every monitor found by the last scan, sorted by left edge, then top edge.
        public static List<Monitor> AllMons = new List<Monitor>();
        /// The monitors the horses may use after Only is applied; never empty after a scan.
        public static List<Monitor> Mons = new List<Monitor>();
        /// 0 = the primary monitor; n = AllMons[n - 1], or the primary one when there is no such monitor.
        public static int Only;

        /// Another program's window covering a whole usable monitor, or zero; set by ScanWindows.
        public static IntPtr FullscreenWin;
        /// Whether FullscreenWin looks like a video player or a browser (which fullscreen almost
        /// only for video).
        public static bool FullscreenVideo;

        public static void ScanMonitors()
        {
            var all = new List<Monitor>();
            Monitor primary = null;
            try
            {
                NativeMethods.MonitorEnumProc proc = (h, dc, rc, data) =>
                {
                    var mi = new NativeMethods.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.MONITORINFO)) };
                    if (NativeMethods.GetMonitorInfo(h, ref mi))
                    {
                        var m = new Monitor { Handle = h, Bounds = ToRect(mi.rcMonitor), Work = ToRect(mi.rcWork) };
                        if (m.Bounds.Width > 0 && m.Bounds.Height > 0)
                        {
                            // An empty work area would leave the horses nowhere to stand.
                            if (m.Work.Width <= 0 || m.Work.Height <= 0) m.Work = m.Bounds;
                            all.Add(m);
                            if ((mi.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0 && primary == null) primary = m;
                        }
                    }
                    return true;
                };
                NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, proc, IntPtr.Zero);
                GC.KeepAlive(proc);
            }
            catch (Exception) { all.Clear(); primary = null; }

            // Without a usable answer from the system the screens the forms library knows stand in.
            if (all.Count == 0)
            {
                foreach (var s in Screen.AllScreens)
                {
                    var m = new Monitor { Bounds = s.Bounds, Work = s.WorkingArea.Width > 0 && s.WorkingArea.Height > 0 ? s.WorkingArea : s.Bounds };
                    all.Add(m);
                    if (s.Primary && primary == null) primary = m;
                }
            }
            if (all.Count == 0)
                all.Add(new Monitor { Bounds = new Rectangle(0, 0, 1920, 1080), Work = new Rectangle(0, 0, 1920, 1080) });

            all.Sort((a, b) => a.Bounds.Left != b.Bounds.Left ? a.Bounds.Left.CompareTo(b.Bounds.Left) : a.Bounds.Top.CompareTo(b.Bounds.Top));
            // The primary monitor is the one holding the origin when no flag marked it.
            if (primary == null) primary = all.Find(m => m.Bounds.Contains(0, 0)) ?? all[0];

            AllMons = all;
            var use = Only >= 1 && Only <= all.Count ? all[Only - 1] : primary;
            Mons = new List<Monitor> { use };
        }

        /// The usable monitor containing (x, y), else the first usable one (or any one).
        public static Monitor MonAt(int x, int y)
        {
            if (Mons.Count == 0 && AllMons.Count == 0) ScanMonitors();
            foreach (var m in Mons) if (m.Bounds.Contains(x, y)) return m;
            return Mons.Count > 0 ? Mons[0] : AllMons[0];
        }

        public static Monitor MonAt(float x, float y)
        {
            return MonAt((int)Math.Floor(Math.Max(int.MinValue, Math.Min(int.MaxValue, x))),
                         (int)Math.Floor(Math.Max(int.MinValue, Math.Min(int.MaxValue, y))));
        }

        /// <summary>
        /// Looks at the visible, not minimized top-level windows of other programs, front to back;
        /// own holds this program's window handles. The first one whose rectangle covers a whole
        /// usable monitor becomes FullscreenWin; maximized, desktop and taskbar windows do not count.
        /// </summary>
        public static void ScanWindows(HashSet<IntPtr> own)
        {
            IntPtr found = IntPtr.Zero;
            int myPid = 0;
            try { myPid = Process.GetCurrentProcess().Id; } catch (Exception) { }
            var cls = new StringBuilder(256);
            try
            {
                NativeMethods.EnumWindowsProc proc = (h, data) =>
                {
                    if (own != null && own.Contains(h)) return true;
                    if (!NativeMethods.IsWindowVisible(h) || NativeMethods.IsIconic(h)) return true;
                    // A maximized window reaches past the monitor edges when the taskbar hides
                    // itself, but it is not fullscreen (style bit WS_MAXIMIZE).
                    if ((NativeMethods.GetWindowLong(h, -16) & 0x01000000) != 0) return true;
                    NativeMethods.RECT r;
                    if (!NativeMethods.GetWindowRect(h, out r)) return true;
                    var rect = ToRect(r);
                    bool covers = false;
                    foreach (var m in Mons) if (rect.Contains(m.Bounds)) { covers = true; break; }
                    if (!covers) return true;
                    uint pid;
                    NativeMethods.GetWindowThreadProcessId(h, out pid);
                    if (myPid != 0 && pid == (uint)myPid) return true;
                    cls.Length = 0;
                    NativeMethods.GetClassName(h, cls, cls.Capacity);
                    if (IsShell(cls.ToString())) return true;
                    found = h;
                    return false;
                };
                NativeMethods.EnumWindows(proc, IntPtr.Zero);
                GC.KeepAlive(proc);
            }
            catch (Exception) { found = IntPtr.Zero; }

            if (found != FullscreenWin)
            {
                FullscreenWin = found;
                FullscreenVideo = found != IntPtr.Zero && LooksLikeVideo(found);
            }
        }

        static bool IsShell(string cls)
        {
            return cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd"
                || cls == "Windows.UI.Core.CoreWindow";
        }

        // Players and browsers by process name (without .exe), lower case.
        static readonly string[] VideoProcs = {
            "vlc", "mpv", "mpc-hc", "mpc-hc64", "mpc-be", "mpc-be64", "potplayer", "potplayer64", "potplayermini", "potplayermini64",
            "wmplayer", "video.ui", "microsoft.media.player", "kmplayer", "gom", "smplayer", "mediaplayer",
            "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "iexplore",
            "netflix", "disneyplus", "primevideo", "plex", "kodi", "jellyfin", "twitch",
        };
        // Window classes of common players and browsers.
        static readonly string[] VideoClasses = {
            "MediaPlayerClassicW", "VLC", "mpv", "PotPlayer", "WMPlayerApp", "WMP Skin Host",
            "Chrome_WidgetWin_1", "MozillaWindowClass",
        };

        static bool LooksLikeVideo(IntPtr h)
        {
            try
            {
                uint pid;
                NativeMethods.GetWindowThreadProcessId(h, out pid);
                if (pid != 0)
                    using (var p = Process.GetProcessById((int)pid))
                    {
                        var name = p.ProcessName.ToLowerInvariant();
                        foreach (var v in VideoProcs) if (name == v) return true;
                    }
            }
            catch (Exception) { }
            var cls = new StringBuilder(256);
            try { NativeMethods.GetClassName(h, cls, cls.Capacity); } catch (Exception) { return false; }
            var c = cls.ToString();
            foreach (var v in VideoClasses) if (c.StartsWith(v, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static Rectangle ToRect(NativeMethods.RECT r) { return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom); }
    }
}
