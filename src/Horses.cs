/*
 * Lists the horse animation poses and defines Surf, a horizontal span with its Y, left and right
 * edges, depth and window handle.
 */
using System;

namespace Maneside
{
    public enum Anim { Stand, Walk, Trot, Gallop, Graze, Lie, SleepLie, SleepStand, Roll, Rear, Buck, Whinny, HeadToss, Nuzzle, Suckle, Jump, Scratch, Drink, Shake }

    public struct Surf
    {
        public int Y;
        public int Left;
        public int Right;
        public int Depth;
        public IntPtr Win;
    }
}
