/*
 * Describes one display: its handle, physical bounds, taskbar-free work area and scale factor.
 */
using System;

namespace Maneside
{
    public sealed class Monitor
    {
        public IntPtr Handle;
        public System.Drawing.Rectangle Bounds;   // physical px
        public System.Drawing.Rectangle Work;     // w.r.t. taskbar
        public float Scale = 1f;
    }
}
