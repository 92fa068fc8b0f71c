/*
 * Renders one 140×112 horse frame in three stages: a pose, then a rig, then a per-pixel raster.
 * Draw turns age, size, build and breed type into a growth factor and proportions. It asks
 * MakePose for joint angles and flags for the animation at time t, then fills a Rig with the
 * position and radius of every body piece in rig space, where x points forward and y points down
 * with the ground near y = 0. Raster maps each pixel centre back into rig space through the
 * inverse of the tilt-and-offset transform and keeps the first piece hit in a fixed near-to-far
 * order. It then runs whole-image passes for coat colour, banded lighting, depth darkening, face
 * and tack overlays drawn through the forward transform, and a one-pixel outline. Coat, Greyed,
 * SaddleCol and BlanketCol choose colours from Look and Tack, using seeded hashes and value noise
 * over rig or pixel coordinates.
 */
using System;
using System.Collections.Generic;

namespace Maneside
{
    /// <summary>
    /// Vector-skeleton horse renderer.
    ///
    ///   1. A joint tree where every piece (chest, barrel, hindquarters, neck, head,
    ///      four legs) is an ellipse or capsule placed relative to its parent.
    ///   2. Analytic forward lighting: every shaded primitive answers "how exposed
    ///      are you toward the light?" from its own surface normal.
    ///   3. A depth pass that darkens pixels bordering a part in front of them and
    ///      draws the far legs and ear darker than the near ones.
    ///   4. Coat textures tied to the parameter space of each piece (the leg's
    ///      length fraction, the body's u/v).
    /// </summary>
    public static class HorseArt
    {
        /// <summary>
        /// Frame size in pixels; every per-pixel buffer in Raster holds CanvasWidth × CanvasHeight
        /// entries, indexed row-major as py * CanvasWidth + px.
        /// </summary>
        public const int CanvasWidth = 140;
        public const int CanvasHeight = 112;
        /// <summary>
        /// With no tilt, rig point (0, 0) lands on (OriginX, GroundY) before ground snapping;
        /// GroundY is also the row the lowest hoof is pushed onto when a pose is grounded.
        /// </summary>
        public const int GroundY = 104, OriginX = 68;
        /// <summary>
        /// TAU is 2π, so a phase of t * freq * TAU completes freq cycles as t goes from 0 to 1.
        /// </summary>
        const float TAU = 6.2831853f;

        /// <summary>
        /// Float shorthands for Math.Sin and Math.Cos; every angle in this class is in radians.
        /// </summary>
        static float Sin(float x) => (float)Math.Sin(x);
        static float Cos(float x) => (float)Math.Cos(x);

        // ------------------------------------------------------------------
        //  Pose evaluation
        // ------------------------------------------------------------------
        sealed class Pose
        {
            /// <summary>
            /// Neck and Head are absolute angles read as (cos, sin) with y pointing down, so -1.0
            /// leans the neck up and forward and 1.15 points the head down and forward; Tilt
            /// rotates the whole rig about PivX (multiplied by Scale in Draw) at body-centre
            /// height, and Dy shifts it vertically in pixels.
            /// </summary>
            public float Neck = -1.0f, Head = 1.15f, Tilt, PivX, PivY, Dy;
            /// <summary>
            /// Indexed 0 near fore, 1 far fore, 2 near hind, 3 far hind, matching the LegHit calls
            /// in Raster; each lower angle is added to its upper angle in Draw, so it is the bend
            /// at knee or hock, not an absolute direction.
            /// </summary>
            public float[] UpperAngles = new float[4], LowerAngles = new float[4];
            /// <summary>
            /// Ear is added to an ear angle derived from the neck: negative values swing the ear
            /// back toward horizontal. EarFar adds only to the far ear, TailLift lowers the tail's
            /// starting angle, and Chew above 0.5 makes Face draw a green pixel at the mouth.
            /// </summary>
            public float TailLift, TailSway, Ear, EarFar, Chew;
            /// <summary>
            /// Lying lowers the body onto the ground, LegsUp moves the leg roots above the body
            /// centre, NoGround makes Draw skip the foot-to-ground snap, and Mouth and EyeClosed
            /// are read only by Face.
            /// </summary>
            public bool Lying, LegsUp, EyeClosed, Mouth, NoGround;
        }

        /// <summary>
        /// Sets a resting stance and idle motions shared by all animations first, then a
        /// per-animation switch either adds a gait on top of the stance or overwrites angles
        /// outright. The seed only shifts phases, so horses with different seeds blink and flick
        /// out of step. Animations such as Rear, Buck, Whinny, HeadToss and Jump build an envelope
        /// w from t that is clamped to 0..1.
        /// </summary>
        static Pose MakePose(Anim a, float t, int seed, bool foal)
        {
            var p = new Pose();
            // gait: freq cycles over t∈[0,1); off: phase per limb
            Action<float, float, float[], float, float> gait = (freq, amp, off, flexF, flexH) =>
            {
                // Leg phase is bw = (t·freq + off[b])·2π. The upper angle swings by sin(bw)·amp,
                // with hind legs at 85%, and the lower joint folds only while cos(bw) > 0, fore
                // legs negatively and hind legs positively. Example, walk leg 0 at t = 0: bw =
                // 0.25·2π, sin = 1, cos = 0, so the upper angle gains 0.32 and the knee is
                // unchanged. Because gait adds to the arrays, it has to run after the stance
                // defaults below are written.
                for (int b = 0; b < 4; b++)
                {
                    float bw = (t * freq + off[b]) * TAU; float y = Sin(bw), ac = Cos(bw);
                    p.UpperAngles[b] += y * amp * (b < 2 ? 1f : 0.85f);
                    float ext = Math.Max(0f, ac);
                    if (b < 2) p.LowerAngles[b] -= ext * flexF; else p.LowerAngles[b] += ext * flexH;
                }
            };
            // Per-seed phase offset: seed 10 gives 1.3 rad. It shifts the idle sines below and the
            // foal ear twitch.
            float seedPhase = (seed % 97) * 0.13f;
            // Stance: fore legs nearly vertical, hind legs slanted back from the hip with the hock
            // bent forward by 0.30. The next line staggers the far legs a little so each pair does
            // not overlap exactly.
            for (int i = 0; i < 4; i++) { p.UpperAngles[i] = i < 2 ? 0.02f : -0.28f; p.LowerAngles[i] = i < 2 ? 0f : 0.30f; }
            p.UpperAngles[1] = -0.09f; p.UpperAngles[3] = -0.12f; p.LowerAngles[3] = 0.22f;
            p.TailSway = Sin(t * 1.3f + seedPhase) * 0.12f;
            // The ear pins back only while this slow sine is above 0.93, a short fraction of each
            // cycle.
            p.Ear = (Sin(t * 0.7f + seedPhase) > 0.93f) ? -0.5f : 0f;
            p.EarFar = 0.15f;
            // The eye closes while the phase modulo 4.1 is under 0.12, about 3% of each cycle.
            float blink = (t * 0.37f + seedPhase) % 4.1f; p.EyeClosed = blink < 0.12f;
            // flick cycles through 0..1; while it is under 0.08 the tail sway gains two full sine
            // waves of amplitude 0.5 squeezed into that window.
            float flick = (t * 0.23f + seedPhase * 0.7f) % 1f;
            if (flick < 0.08f) p.TailSway += Sin((flick / 0.08f) * TAU * 2) * 0.5f; // tail flick

            switch (a)
            {
                case Anim.Stand:
                    // Standing idles use sines of t without TAU, so they are slow: the neck's
                    // cycle takes about 12.6 units of t.
                    p.Neck = -1.0f + Sin(t * 0.5f + seedPhase) * 0.04f;
                    p.Head = 1.15f + Sin(t * 0.4f) * 0.05f;
                    p.Dy = Sin(t * 1.6f) * 0.25f; break;
                case Anim.Walk:
                    // Walk offsets 0.25, 0.75, 0 and 0.5 put each leg a quarter cycle from the
                    // next.
                    gait(0.9f, 0.32f, new[] { 0.25f, 0.75f, 0f, 0.5f }, 0.9f, 0.7f);
                    p.Neck = -0.9f + Sin(t * 0.9f * TAU) * 0.05f; p.Head = 1.2f + Sin(t * 0.9f * TAU) * 0.06f; break;
                case Anim.Trot:
                    // Trot: diagonal pairs share a phase, near fore with far hind at 0 and far
                    // fore with near hind at 0.5. Dy uses |sin|, so the body lifts twice per
                    // stride, up to 1.2 px.
                    gait(1.5f, 0.42f, new[] { 0f, 0.5f, 0.5f, 0f }, 1.3f, 1.0f);
                    p.Dy = -Math.Abs(Sin(t * 1.5f * TAU)) * 1.2f;
                    p.Neck = -0.85f; p.Head = 1.15f; p.TailLift = 0.2f; break;
                case Anim.Gallop:
                {
                    // Gallop: fore legs are 0.1 apart, hind legs 0.1 apart, and the two pairs
                    // nearly half a cycle apart. The body rocks ±0.07 rad and bounds up to 2.5 px
                    // only on the positive half of a shifted sine.
                    gait(2.0f, 0.78f, new[] { 0.55f, 0.45f, 0.1f, 0f }, 0.95f, 0.55f);
                    float g = t * 2f * TAU;
                    p.Tilt = Sin(g) * 0.07f; p.Dy = -Math.Max(0f, Sin(g + 1.2f)) * 2.5f;
                    p.Neck = -0.55f + Sin(g) * 0.12f; p.Head = 0.95f + Sin(g) * 0.1f;
                    p.TailLift = 0.55f; p.Ear = 0.3f; p.EarFar = 0.4f; break;
                }
                case Anim.Graze: case Anim.Drink:
                    // Neck angle 0.95 swings the neck down and forward, and head angle 1.75 points
                    // the muzzle almost straight down; k cuts chewing and head bob to 40% for
                    // Drink.
                    p.Neck = 0.95f; p.Head = 1.75f; p.UpperAngles[0] = 0.18f; p.UpperAngles[1] = -0.05f;
                    float k = a == Anim.Drink ? 0.4f : 1f;
                    p.Chew = Sin(t * 7f) * k; p.Head += Sin(t * 3.5f) * 0.04f * k; break;
                case Anim.Lie: case Anim.SleepLie:
                    // NoGround keeps the rig where its own y = 0 sits on GroundY instead of
                    // snapping the folded feet to the ground.
                    p.Lying = true; p.NoGround = true;
                    // Each leg folds into a Z: fore forearms point back and cannons forward, hind
                    // thighs point forward and cannons back.
                    for (int i = 0; i < 4; i++) { p.UpperAngles[i] = i < 2 ? -1.35f : 1.25f; p.LowerAngles[i] = i < 2 ? 2.6f : -2.4f; }
                    p.UpperAngles[1] = -1.1f; p.LowerAngles[1] = 2.3f;
                    if (a == Anim.SleepLie)
                    {
                        p.Neck = -0.1f; p.Head = 1.65f; p.EyeClosed = true; p.Ear = 0.5f;
                        p.Dy = Sin(t * 1.1f) * 0.3f;
                    }
                    else { p.Neck = -0.85f; p.Head = 1.2f; }
                    break;
                case Anim.SleepStand:
                    p.Neck = -0.25f; p.Head = 1.55f; p.EyeClosed = true; p.Ear = 0.6f; p.EarFar = 0.6f;
                    p.UpperAngles[2] = -0.1f; p.LowerAngles[2] = 0.75f; p.TailSway *= 0.3f; break;
                case Anim.Roll:
                {
                    // Leg roots move above the body, and upper angles near π point every leg
                    // upward, each kicking on its own phase i·1.7.
                    p.Lying = true; p.NoGround = true; p.LegsUp = true;
                    p.Neck = -0.2f; p.Head = 1.6f;
                    for (int i = 0; i < 4; i++)
                    {
                        p.UpperAngles[i] = (float)Math.PI + Sin(t * 9f + i * 1.7f) * 0.45f;
                        p.LowerAngles[i] = (i < 2 ? -0.9f : 0.9f) + Sin(t * 9f + i) * 0.4f;
                    }
                    p.Tilt = Sin(t * 4.5f) * 0.12f; break;
                }
                case Anim.Rear:
                {
                    // Envelope ramps 0→1 over t in [0, 0.45], holds, then after t = 1.6 falls to 0
                    // by t = 2.0; e.g. t = 1.8 gives 1 − 0.2·2.5 = 0.5. A negative tilt about a
                    // pivot behind the centre raises the forehand.
                    float w = Math.Min(1f, t * 2.2f) * (t > 1.6f ? Math.Max(0, 1 - (t - 1.6f) * 2.5f) : 1f);
                    p.Tilt = -0.62f * w; p.PivX = -9f; p.PivY = 0;
                    p.Neck = -1.25f + 0.4f * w; p.Head = 1.0f;
                    // Fore legs lift and fold with a paw sway on alternate phases, and Mouth opens
                    // once w passes 0.7.
                    for (int i = 0; i < 2; i++) { p.UpperAngles[i] = 0.02f + 1.2f * w + Sin(t * 10f + i * 2) * 0.35f * w; p.LowerAngles[i] = -2.0f * w; }
                    for (int i = 2; i < 4; i++) { p.UpperAngles[i] = -0.28f + 0.62f * w; p.LowerAngles[i] = 0.30f; }
                    p.TailLift = -0.2f * w; p.Mouth = w > 0.7f; p.Ear = -0.4f; break;
                }
                case Anim.Buck:
                {
                    // w = sin(min(1, 1.6t)·π) peaks at t ≈ 0.31 and is back to 0 from t = 0.625
                    // on. A positive tilt about a pivot ahead of the centre raises the
                    // hindquarters while the hind legs kick backward.
                    float w = Math.Max(0, Sin(Math.Min(1f, t * 1.6f) * (float)Math.PI));
                    p.Tilt = 0.32f * w; p.PivX = 9f;
                    p.Neck = -0.5f + 0.9f * w; p.Head = 1.5f;
                    for (int i = 2; i < 4; i++) { p.UpperAngles[i] = -0.28f - 1.5f * w; p.LowerAngles[i] = 0.30f - 0.3f * w; }
                    p.UpperAngles[0] = 0.02f - 0.32f * w; p.UpperAngles[1] = 0.05f - 0.3f * w;
                    p.TailLift = 0.9f * w; p.Ear = 0.5f * w; break;
                }
                case Anim.Whinny:
                {
                    // Envelope rises over t in [0, 1/3], holds 1 until t = 5/3 and is 0 again from
                    // t = 2. The head angle falls toward 0.4, bringing the nose toward horizontal
                    // with a fast 0.05 tremble.
                    float w = Math.Min(1f, t * 3f) * Math.Max(0, Math.Min(1f, (2 - t) * 3));
                    p.Neck = -1.0f - 0.35f * w; p.Head = 1.15f - 0.75f * w + Sin(t * 22f) * 0.05f * w;
                    p.Mouth = w > 0.5f; p.Ear = -0.3f; p.TailLift = 0.3f * w; break;
                }
                case Anim.HeadToss:
                {
                    // Same half-sine shape as Buck, compressed into t in [0, 0.4].
                    float w = Math.Max(0, Sin(Math.Min(1f, t * 2.5f) * (float)Math.PI));
                    p.Neck = -1.0f - 0.3f * w; p.Head = 1.15f - 0.8f * w; p.Ear = -0.4f * w; break;
                }
                case Anim.Nuzzle:
                    p.Neck = -0.25f; p.Head = 0.75f + Sin(t * 4f) * 0.08f; p.Ear = -0.3f; p.EarFar = -0.2f; break;
                case Anim.Suckle:
                    // Head angle 0.25 holds the head nearly level and forward, and the tail
                    // swishes on a fast sine that replaces the idle sway.
                    p.Neck = -0.05f; p.Head = 0.25f + Sin(t * 6f) * 0.06f; p.TailSway = Sin(t * 8f) * 0.45f; break;
                case Anim.Jump:
                {
                    // s runs 0→1 over t in [0, 0.625], and w = sin(sπ) is the flight arc. Tilt is
                    // nose-up on the rise and nose-down on the descent, and Draw lifts the whole
                    // rig by w·26·Scale.
                    float s = Math.Min(1f, t * 1.6f); float w = Sin(s * (float)Math.PI);
                    p.NoGround = true; p.Tilt = (s < 0.5f ? -0.35f : 0.25f) * w;
                    p.Neck = -0.6f; p.Head = 1.0f; p.TailLift = 0.6f;
                    for (int i = 0; i < 2; i++) { p.UpperAngles[i] = 0.9f * w; p.LowerAngles[i] = -2.1f * w; }
                    for (int i = 2; i < 4; i++) { p.UpperAngles[i] = -0.28f - 0.8f * w; p.LowerAngles[i] = 0.30f + 0.5f * w; }
                    break;
                }
                case Anim.Scratch:
                    // Head angle 2.2 points the head down and back while the near fore is raised,
                    // with a fast rub driving both head and body.
                    p.Neck = -0.2f; p.Head = 2.2f + Sin(t * 9f) * 0.15f; p.UpperAngles[0] = 0.35f; p.LowerAngles[0] = -0.4f;
                    p.Dy = Sin(t * 9f) * 0.4f; break;
                case Anim.Shake:
                    // One fast sine at 26 rad per unit of t drives tilt, neck and ear together.
                    p.Tilt = Sin(t * 26f) * 0.05f; p.Neck = -0.7f + Sin(t * 26f) * 0.15f; p.Head = 1.2f;
                    p.Ear = Sin(t * 26f) * 0.6f; p.TailSway = Sin(t * 20f) * 0.6f; break;
            }
            // A foal-only extra ear twitch while standing, on its own slow phase.
            if (foal && a == Anim.Stand && Sin(t * 0.31f + seedPhase) > 0.97f) p.Ear = -0.4f; // foal curiosity
            return p;
        }

        /// <summary>
        /// Legs use this form: angle 0 gives (0, 1), straight down in this y-down space, and
        /// negative angles swing backward.
        /// </summary>
        static Vec2 Dir(float a) => new Vec2(Sin(a), Cos(a));                 // neck-like: up at rest
        static Vec2 DirH(float a) => new Vec2(Cos(a), Sin(a));                // head-like: right at rest

        // ------------------------------------------------------------------
        //  Geometric primitives
        // ------------------------------------------------------------------
        struct Vec2
        {
            /// <summary>
            /// Small value type; every operator returns a new vector.
            /// </summary>
            public float X, Y;
            public Vec2(float x, float y) { X = x; Y = y; }
            public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
            public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
            public static Vec2 operator *(Vec2 a, float k) => new Vec2(a.X * k, a.Y * k);
        }

        /// <summary>
        /// Every point and size here is in rig space, before tilt and offset. Draw fills a new Rig
        /// each frame, and Raster, the hit tests, Face and Straps only read it. Build widens body,
        /// neck, head and legs; Scale is the growth-adjusted size factor. Mane and Tail hold
        /// (start, end, radius) capsules, and cosT/sinT cache the tilt for Rot and Inv.
        /// </summary>
        sealed class Rig
        {
            public float Scale, LegLength, RadiusX, RadiusY, CenterY, Build;
            public Vec2 Body, Chest, Hind, NeckBase, HeadBase, Muzzle, JawCenter, TailRoot;
            public float NeckRadiusBase, NeckRadiusTip, HeadRadiusBase, HeadRadiusTip, HeadLength;
            public Vec2 EarTip, EarBase, FarEarTip;
            public float cosT, sinT, PivotX, PivotY, OffsetX, OffsetY;
            public Vec2 EyePosition;
            public Vec2[] LegTops = new Vec2[4], Knees = new Vec2[4], Feet = new Vec2[4];
            public float[] RadiusUpper = new float[4], RadiusKnee = new float[4], RadiusFoot = new float[4];
            public List<(Vec2, Vec2, float)> Mane = new List<(Vec2, Vec2, float)>();
            public List<(Vec2, Vec2, float)> Tail = new List<(Vec2, Vec2, float)>();
        }

        /// <summary>
        /// Returns the distance from p to segment ab; t is the projection of p onto ab, clamped to
        /// 0..1. A segment with squared length under 1e-4 uses t = 0, the distance to a. Example: p
        /// = (1, 1), a = (0, 0), b = (2, 0) gives t = 0.5 and distance 1.
        /// </summary>
        static float Seg(Vec2 p, Vec2 a, Vec2 b, out float t)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            t = l2 < 1e-4f ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
            float ex = a.X + dx * t - p.X, ey = a.Y + dy * t - p.Y;
            return (float)Math.Sqrt(ex * ex + ey * ey);
        }
        /// <summary>
        /// The radius varies linearly from ra at a to rb at b with the clamped t, so points beyond
        /// either end test against a round cap with that end's radius.
        /// </summary>
        static bool Caps(Vec2 p, Vec2 a, Vec2 b, float ra, float rb, out float t)
        {
            float d = Seg(p, a, b, out t);
            return d <= ra + (rb - ra) * t;
        }
        /// <summary>
        /// Axis-aligned in rig space; body ellipses only tilt through the rig transform. rx and ry
        /// must be non-zero.
        /// </summary>
        static bool Ell(Vec2 p, Vec2 c, float rx, float ry)
        {
            float ex = (p.X - c.X) / rx, ey = (p.Y - c.Y) / ry;
            return ex * ex + ey * ey <= 1f;
        }

        // Analytic shading, all "exposure to a fixed forward-left-above light".
        //  ShE: sphere-like normal for ellipses.
        //  ShC: tube normal for capsules, taken around the nearest axis point
        //       with the local (tapered) radius.
        static readonly float LX = -0.36f, LY = -0.78f, LZ = 0.51f; // normalised light dir
        /// <summary>
        /// Treats the ellipse as a hemisphere bulging toward the viewer: the normalised offsets
        /// give the normal's x and y, ez fills the rest, and the dot product with the light is
        /// returned. The centre scores LZ = 0.51, the rim facing the light about 0.86, and the far
        /// rim goes negative.
        /// </summary>
        static float ShE(Vec2 q, Vec2 c, float rx, float ry)
        {
            float ex = (q.X - c.X) / rx, ey = (q.Y - c.Y) / ry, s = ex * ex + ey * ey;
            float ez = (float)Math.Sqrt(Math.Max(0, 1 - s));
            return ex * LX + ey * LY + ez * LZ;
        }
        /// <summary>
        /// Same as ShE, but measured around the nearest axis point with the capsule's local radius,
        /// so a leg or neck shades like a cylinder.
        /// </summary>
        static float ShC(Vec2 q, Vec2 a, Vec2 b, float ra, float rb)
        {
            Seg(q, a, b, out float t);
            Vec2 c = a + (b - a) * t; float r = ra + (rb - ra) * t;
            float nx = (q.X - c.X) / r, ny = (q.Y - c.Y) / r;
            float s = nx * nx + ny * ny;
            float nz = (float)Math.Sqrt(Math.Max(0, 1 - s));
            return nx * LX + ny * LY + nz * LZ;
        }

        // ------------------------------------------------------------------
        //  Coat texture primitives, smooth in parameter space
        // ------------------------------------------------------------------
        static uint Hash(int x, int y, int s)
        {
            // Multiplications may wrap here instead of throwing in a checked build. The xor-shifts
            // mix high bits into the low bits that H01 reads.
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + s * 1442695041;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177; h = h ^ (int)((uint)h >> 16);
                return (uint)h;
            }
        }
        /// <summary>
        /// Low 16 bits scaled to 0..1 inclusive.
        /// </summary>
        static float H01(int x, int y, int s) => (Hash(x, y, s) & 0xFFFF) / 65535f;
        /// <summary>
        /// Value noise: hashes the four corners of the unit cell, eases the fractions with 3f² −
        /// 2f³, and blends bilinearly. The result stays within 0..1, is continuous across cells,
        /// and at a lattice point equals that corner's H01.
        /// </summary>
        static float Noise(float x, float y, int s)
        {
            int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            float a = H01(ix, iy, s), b = H01(ix + 1, iy, s), c = H01(ix, iy + 1, s), d = H01(ix + 1, iy + 1, s);
            return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
        }

        // ------------------------------------------------------------------
        //  Render one frame
        // ------------------------------------------------------------------
        public static Pixmap Draw(Look lk, Tack tk, Anim a, float t, float age = 5f, bool flip = false)
        {
            // growth model
            float g01 = Math.Max(0f, Math.Min(1f, age / 3f));
            // g01 rises linearly to 1 at age 3 and drives every age-dependent size. Below age 3
            // the horse is also drawn as a foal, with a shorter mane and tail, thicker joints and
            // crest tufts.
            bool foal = age < 3f;
            Pose p = MakePose(a, t, lk.Seed, foal);
            var r = new Rig();
            // Size 0.5 gives L = (0.78 + 0.21)·1.35 ≈ 1.34. Scale shrinks L to 58% at age 0, e.g.
            // 0.79·L at age 1.5.
            float L = (0.78f + lk.Size * 0.42f) * 1.35f;
            r.Build = lk.Build;
            r.Scale = L * (0.58f + 0.42f * g01);

            // Body: long-axis-horizontal ellipsoid, chest forward of barrel, rump behind.
            float legH = 17f * L * (0.8f + 0.2f * g01) * (1f + (lk.Type == "thoroughbred" ? 0.12f : 0f) - (lk.Type == "draft" ? 0.06f : 0f) - (lk.Type == "pony" ? 0.06f : 0f));
            // Leg length is 17·L, scaled by age (80% at birth) and by type: thoroughbred +12%,
            // draft and pony −6%. For L = 1.34 an adult of another type gets about 22.7 px.
            r.LegLength = legH;
            // Barrel half-length is 13·Scale and its half-height grows with Build. The centre sits
            // at the leg length plus 55% of that half-height above rig y = 0, so it is negative.
            r.RadiusX = 13f * r.Scale; r.RadiusY = (5.7f + 2.6f * r.Build) * r.Scale;
            r.CenterY = -(r.LegLength + r.RadiusY * 0.55f);
            r.Body = new Vec2(0, r.CenterY);
            r.Chest = new Vec2(r.RadiusX * 0.72f, r.CenterY - r.RadiusY * 0.05f);
            r.Hind = new Vec2(-r.RadiusX * 0.72f, r.CenterY - r.RadiusY * 0.12f);
            // Lying moves the centre so the belly rests just above y = 0. Chest and hind are
            // placed again because they were derived from the old centre; the neck, legs and tail
            // below read the new value.
            if (p.Lying) { r.CenterY = -(r.RadiusY * 1.05f); r.Body = new Vec2(0, r.CenterY); r.Chest = new Vec2(r.RadiusX * 0.72f, r.CenterY - r.RadiusY * 0.05f); r.Hind = new Vec2(-r.RadiusX * 0.72f, r.CenterY - r.RadiusY * 0.12f); }

            // neck and head
            r.HeadLength = 11.6f * L * (0.74f + 0.26f * g01);
            // Neck length, 8% longer for thoroughbreds. HeadBase is the neck tip at angle p.Neck
            // from NeckBase, and Muzzle is the head tip at angle p.Head, both as (cos, sin).
            float nk = 13.5f * r.Scale * (lk.Type == "thoroughbred" ? 1.08f : 1.0f);
            r.NeckBase = new Vec2(r.RadiusX * 0.74f, r.CenterY - r.RadiusY * 0.50f);
            r.HeadBase = new Vec2(r.NeckBase.X + Cos(p.Neck) * nk, r.NeckBase.Y + Sin(p.Neck) * nk);
            r.NeckRadiusBase = (3.7f + 1.5f * r.Build) * r.Scale; r.NeckRadiusTip = (2.0f + 0.5f * r.Build) * r.Scale;
            r.Muzzle = new Vec2(r.HeadBase.X + Cos(p.Head) * r.HeadLength, r.HeadBase.Y + Sin(p.Head) * r.HeadLength);
            r.HeadRadiusBase = (2.5f + 0.4f * r.Build) * L * (0.8f + 0.2f * g01);
            r.HeadRadiusTip = (1.55f + 0.35f * r.Build) * L * (0.80f + 0.20f * g01);
            // upH is fwdH turned a quarter turn toward −y, the top of the head. Jaw, ear root and
            // eye are placed along fwdH and upH, so they follow the head wherever it points.
            Vec2 fwdH = DirH(p.Head), upH = new Vec2(fwdH.Y, -fwdH.X);
            r.JawCenter = r.HeadBase + fwdH * (r.HeadLength * 0.22f) - upH * (r.HeadRadiusBase * 0.55f);
            r.EarBase = r.HeadBase - fwdH * (r.HeadRadiusBase * 0.2f) + upH * (r.HeadRadiusBase * 0.55f);
            // The ear angle follows the neck, not the head: Neck = −1.0 with Ear = 0 gives −2.6
            // rad, pointing up and back, and Ear = −0.5 turns it nearly horizontal. The far ear is
            // rotated a further 0.25 + EarFar and placed 0.8 px behind.
            float earA = p.Neck - 1.6f + p.Ear; r.EarTip = r.EarBase + DirH(earA) * (3.4f * L * (0.85f + 0.15f * g01));
            r.FarEarTip = r.EarBase + DirH(earA + 0.25f + p.EarFar) * (3.2f * L) + new Vec2(-0.8f, 0);
            r.EyePosition = r.HeadBase + fwdH * (r.HeadLength * 0.27f) + upH * (r.HeadRadiusBase * 0.28f);

            // legs
            r.LegTops[0] = new Vec2(r.RadiusX * 0.62f, r.CenterY + r.RadiusY * 0.25f); r.LegTops[1] = new Vec2(r.RadiusX * 0.5f, r.CenterY + r.RadiusY * 0.25f);
            // Fore roots sit under the chest and hind roots under the rump, the near leg of each
            // pair further out (62% vs 50% of the half-length). Fore roots are set lower on the
            // barrel, 25% of the half-height below centre against 5%.
            r.LegTops[2] = new Vec2(-r.RadiusX * 0.62f, r.CenterY + r.RadiusY * 0.05f); r.LegTops[3] = new Vec2(-r.RadiusX * 0.5f, r.CenterY + r.RadiusY * 0.05f);
            for (int i = 0; i < 4; i++)
            {
                bool front = i < 2;
                // The upper and lower segments together measure 1.03 (fore) and 1.08 (hind) times
                // LegLength.
                float up = r.LegLength * (front ? 0.50f : 0.52f), lo = r.LegLength * (front ? 0.53f : 0.56f);
                if (p.LegsUp) r.LegTops[i] = new Vec2(r.LegTops[i].X, r.CenterY - r.RadiusY * 0.20f);
                // The knee lies along the upper angle and the foot along upper plus lower, which
                // makes LowerAngles a bend relative to the upper segment.
                r.Knees[i] = r.LegTops[i] + Dir(p.UpperAngles[i]) * up;
                r.Feet[i] = r.Knees[i] + Dir(p.UpperAngles[i] + p.LowerAngles[i]) * lo;
                // Radii taper from the top of the leg through the knee to the foot. Hind tops are
                // thicker, and foals get 15% wider knees and 10% wider feet.
                r.RadiusUpper[i] = (front ? 2.1f + 0.9f * r.Build : 2.9f + 1.1f * r.Build) * r.Scale;
                r.RadiusKnee[i] = (1.15f + 0.5f * r.Build) * r.Scale * (front ? 1f : 1.1f);
                r.RadiusFoot[i] = (0.9f + 0.5f * r.Build) * r.Scale;
                if (foal) { r.RadiusKnee[i] *= 1.15f; r.RadiusFoot[i] *= 1.10f; }
            }

            // mane — strands hanging from the crest along the neck,
            // sampled as a fan of capsules.
            {
                // d is the neck axis from withers to head; side is its unit normal, flipped on the
                // next line when needed.
                Vec2 d = r.HeadBase - r.NeckBase; float al = (float)Math.Sqrt(d.X * d.X + d.Y * d.Y);
                Vec2 side = new Vec2(d.Y / al, -d.X / al);
                if (side.Y > 0) side = side * -1;                 // keep the upper side of the neck
                // Foals get a fixed 1.6·Scale; adults get 2.2 + 5.5·ManeLen, times Scale.
                float ml = (foal ? 1.6f : 2.2f + 5.5f * lk.ManeLen) * r.Scale;
                int n = 9;
                for (int i = 0; i < n; i++)
                {
                    // Nine strands sit at the centres of nine equal slices of the neck, each
                    // rooted 85% of the local neck radius out on the crest side.
                    float f = (i + 0.5f) / n;
                    Vec2 ax = r.NeckBase + d * f;
                    float rr = r.NeckRadiusBase + (r.NeckRadiusTip - r.NeckRadiusBase) * f;
                    Vec2 origin = ax + side * (rr * 0.85f);
                    float sway = Sin(t * 2.2f + i * 0.9f) * 0.35f;
                    // Strand direction is mostly +y (hanging down) with a backward lean and a
                    // per-strand sway phase i·0.9, normalised before use.
                    Vec2 dir = new Vec2(-side.X * 0.35f - 0.25f + sway * 0.3f, 1f);
                    float dl = (float)Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
                    dir = dir * (1f / dl);
                    // Length varies per strand from 75% to 125% by seeded hash, and drops to 70%
                    // when lying with the neck lowered past −0.3.
                    float len = ml * (0.75f + 0.5f * H01(i, 3, lk.Seed)) * (p.Lying && p.Neck > -0.3f ? 0.7f : 1f);
                    r.Mane.Add((origin, origin + dir * len, (foal ? 1.5f : 1.35f) * r.Scale));
                    // Foals get an extra short tuft per strand sticking straight out from the
                    // crest.
                    if (foal) r.Mane.Add((origin, origin + side * (1.6f * r.Scale), 1.2f * r.Scale));
                }
            }

            // tail from the rump, sweeping behind and down
            r.TailRoot = new Vec2(-r.RadiusX * 0.98f, r.CenterY - r.RadiusY * 0.62f);
            // Seven segments of length tailLen/7 are chained from the root. sw is the running
            // angle and starts lower when TailLift is high: TailLift 0.55 in the gallop starts at
            // 0.34 instead of 1.
            float tailLen = (foal ? 7f : 12f + 10f * lk.ManeLen) * r.Scale;
            float sw = 1f - p.TailLift * 1.2f;
            Vec2 v = r.TailRoot;
            int tn = 7;
            for (int i = 0; i < tn; i++)
            {
                float f = i / (float)(tn - 1);
                sw += 0.14f + p.TailSway * (0.6f + f) * 0.4f + Sin(t * 1.7f + i * 0.7f) * 0.03f;
                // Each segment turns the angle by 0.14 plus sway and a small ripple, so the tail
                // curls progressively. For sw = 1 the step is about (−0.66, 0.84) before
                // normalising, back and down.
                Vec2 dv = new Vec2(-Cos(sw) * 0.75f - 0.25f, Sin(sw)); var dl = (float)Math.Sqrt(dv.X * dv.X + dv.Y * dv.Y); dv = dv * (1f / dl);
                Vec2 nx = v + dv * (tailLen / tn);
                // Segments in the first 20% of the length are 1.15× the base radius. After that
                // the radius widens toward the tip as f² grows, reaching 1.6× at f = 1.
                float rad = (foal ? 1.1f : 1.7f) * r.Scale * (f < 0.2f ? 1.15f : 0.85f + 0.75f * f * f);
                // When lying, a segment end below y = −0.5 is clamped to that line and pulled back
                // 1 px, so the tail lies along the ground.
                if (p.Lying && nx.Y > -0.5f) nx = new Vec2(nx.X - 1.0f, -0.5f);
                r.Tail.Add((v, nx, rad)); v = nx;
            }

            // world placement
            r.cosT = Cos(p.Tilt); r.sinT = Sin(p.Tilt);
            // Tilt pivots about PivX·Scale at body-centre height. The offset puts the rig origin
            // at (OriginX, GroundY + Dy).
            r.PivotX = p.PivX * r.Scale; r.PivotY = r.CenterY;
            r.OffsetX = OriginX; r.OffsetY = GroundY + p.Dy;
            // Ground snap: every foot is rotated into canvas space, the lowest hoof bottom (foot
            // centre plus 60% of foot radius) is found, and the rig shifts vertically so that
            // point lands on GroundY for any tilt or leg angles. NoGround poses keep rig y = 0 on
            // GroundY instead; Jump also rises by the same arc w as in MakePose, up to 26·Scale at
            // mid-flight.
            if (!p.NoGround)
            {
                float maxy = -1e9f;
                for (int i = 0; i < 4; i++)
                {
                    var fp = Rot(r, r.Feet[i]);
                    maxy = Math.Max(maxy, fp.Y + r.RadiusFoot[i] * 0.6f);
                }
                r.OffsetY -= maxy - GroundY;
            }
            else if (a == Anim.Jump) r.OffsetY -= Sin(Math.Min(1f, t * 1.6f) * (float)Math.PI) * 26f * r.Scale;

            // Raster works unflipped; the finished image is mirrored afterwards, together with its
            // outline and overlays.
            var img = Raster(r, lk, tk, p, foal);
            if (flip) img.FlipH();
            return img;
        }

        /// <summary>
        /// Rig space to canvas: rotates about the pivot by Tilt, then adds the offset.
        /// </summary>
        static Vec2 Rot(Rig r, Vec2 v)
        {
            float wx = v.X - r.PivotX, wy = v.Y - r.PivotY;
            return new Vec2(r.PivotX + wx * r.cosT - wy * r.sinT + r.OffsetX, r.PivotY + wx * r.sinT + wy * r.cosT + r.OffsetY);
        }
        /// <summary>
        /// Inverse of Rot: rotates by −Tilt through the transposed matrix. Raster samples rig space
        /// at each pixel centre with it, so the filled shape has no gaps at any tilt.
        /// </summary>
        static Vec2 Inv(Rig r, float px, float py)
        {
            float wx = px - r.OffsetX - r.PivotX, wy = py - r.OffsetY - r.PivotY;
            return new Vec2(r.PivotX + wx * r.cosT + wy * r.sinT, r.PivotY - wx * r.sinT + wy * r.cosT);
        }

        // Part IDs, roughly from the nearest to the farthest
        enum PartKind : byte { None, LegFrontNear, LegHindNear, Mane, Forelock, Ear, Head, Neck, Saddle, Chest, Barrel, Hind, Tail, LegFrontFar, LegHindFar, EarFar }

        // ------------------------------------------------------------------
        static Pixmap Raster(Rig r, Look lk, Tack tk, Pose p, bool foal)
        {
            // Per-pixel buffers: id holds the winning part and tOf its parameter along that part
            // (legs run 0 at the root to 1.1 at the hoof). shd holds the raw light exposure, and
            // wxOf/wyOf hold the rig coordinates the colour pass needs.
            var img = new Pixmap(CanvasWidth, CanvasHeight);
            var id = new PartKind[CanvasWidth * CanvasHeight];
            var tOf = new float[CanvasWidth * CanvasHeight];
            var shd = new float[CanvasWidth * CanvasHeight];
            var wxOf = new float[CanvasWidth * CanvasHeight];
            var wyOf = new float[CanvasWidth * CanvasHeight];

            for (int py = 0; py < CanvasHeight; py++)
            for (int px = 0; px < CanvasWidth; px++)
            {
                // Samples at the pixel centre, hence the 0.5 offsets.
                var w = Inv(r, px + 0.5f, py + 0.5f);
                PartKind hit = PartKind.None; float t01 = 0;

                // This if-chain is the draw order: the first part hit wins. Near legs therefore
                // cover everything, the saddle covers the body, and far legs and the far ear show
                // only where nothing else does. The saddle is not tested while LegsUp is set.
                if (LegHit(r, w, 0, out float tt)) { hit = PartKind.LegFrontNear; t01 = tt; }
                else if (LegHit(r, w, 2, out tt)) { hit = PartKind.LegHindNear; t01 = tt; }
                else if (ManeHit(r, w, out tt)) { hit = PartKind.Mane; t01 = tt; }
                else if (tk != null && tk.Saddle != null && !p.LegsUp && SaddleHit(r, w, tk.Saddle)) hit = PartKind.Saddle;
                else if (Caps(w, r.EarBase, r.EarTip, 1.25f * r.Scale + 0.3f, 0.35f, out tt)) { hit = PartKind.Ear; t01 = tt; }
                else if (HeadHit(r, w, p, out tt)) { hit = PartKind.Head; t01 = tt; }
                else if (Caps(w, r.NeckBase, r.HeadBase, r.NeckRadiusBase, r.NeckRadiusTip, out tt) || Ell(w, r.NeckBase + (r.HeadBase - r.NeckBase) * 0.35f + new Vec2(-1.2f * r.Scale, -0.6f * r.Scale), r.NeckRadiusBase * 0.95f, r.NeckRadiusBase * 0.8f)) { hit = PartKind.Neck; Seg(w, r.NeckBase, r.HeadBase, out tt); t01 = tt; }
                else if (Ell(w, r.Chest, r.RadiusY * 0.95f + 1.2f * r.Scale, r.RadiusY * 0.98f)) hit = PartKind.Chest;
                else if (Ell(w, r.Body, r.RadiusX, r.RadiusY) || Ell(w, new Vec2(r.RadiusX * 0.42f, r.CenterY - r.RadiusY * 0.78f), 3.2f * r.Scale, 1.8f * r.Scale)) hit = PartKind.Barrel; // back swell
                else if (Ell(w, r.Hind, r.RadiusY * 1.02f + 1.5f * r.Scale, r.RadiusY * 1.06f)) hit = PartKind.Hind;
                else if (TailHit(r, w, out tt)) { hit = PartKind.Tail; t01 = tt; }
                else if (LegHit(r, w, 1, out tt)) { hit = PartKind.LegFrontFar; t01 = tt; }
                else if (LegHit(r, w, 3, out tt)) { hit = PartKind.LegHindFar; t01 = tt; }
                else if (Caps(w, r.EarBase, r.FarEarTip, 1.1f * r.Scale + 0.3f, 0.35f, out tt)) { hit = PartKind.EarFar; t01 = tt; }
                if (hit == PartKind.None) continue;
                int idx = py * CanvasWidth + px;
                id[idx] = hit; tOf[idx] = t01; wxOf[idx] = w.X; wyOf[idx] = w.Y;
                // 0.30 is the exposure for Ear and EarFar, which have no case below.
                float sh = 0.30f;
                switch (hit)
                {
                    case PartKind.Chest: sh = ShE(w, r.Chest, r.RadiusY * 0.95f + 1.2f * r.Scale, r.RadiusY * 0.98f); break;
                    case PartKind.Hind: sh = ShE(w, r.Hind, r.RadiusY * 1.02f + 1.5f * r.Scale, r.RadiusY * 1.06f); break;
                    case PartKind.Barrel: sh = ShE(w, r.Body, r.RadiusX, r.RadiusY * 1.05f); break;
                    case PartKind.Neck: sh = ShC(w, r.NeckBase, r.HeadBase, r.NeckRadiusBase, r.NeckRadiusTip); break;
                    // Pixels in the jaw circle but outside a slimmed head capsule shade as a
                    // sphere around the jaw; all other head pixels shade as the head tube, which
                    // rounds the cheek.
                    case PartKind.Head: sh = (Ell(w, r.JawCenter, r.HeadRadiusBase * 1.05f, r.HeadRadiusBase * 1.05f) && !Caps(w, r.HeadBase, r.Muzzle, r.HeadRadiusBase * 0.8f, r.HeadRadiusTip * 0.8f, out _)) ? ShE(w, r.JawCenter, r.HeadRadiusBase * 1.1f, r.HeadRadiusBase * 1.1f) : ShC(w, r.HeadBase, r.Muzzle, r.HeadRadiusBase, r.HeadRadiusTip); break;
                    case PartKind.LegFrontNear: case PartKind.LegHindNear: case PartKind.LegFrontFar: case PartKind.LegHindFar:
                        // Back to the leg index: 0 near fore, 1 far fore, 2 near hind, 3 far hind.
                        int leg = hit == PartKind.LegFrontFar ? 1 : hit == PartKind.LegFrontNear ? 0 : hit == PartKind.LegHindNear ? 2 : 3;
                        // Leg t below 0.5 is the upper segment and the rest the cannon, so each
                        // half shades around its own axis.
                        sh = t01 < 0.5f ? ShC(w, r.LegTops[leg], r.Knees[leg], r.RadiusUpper[leg], r.RadiusKnee[leg]) : ShC(w, r.Knees[leg], r.Feet[leg], r.RadiusKnee[leg], r.RadiusFoot[leg]);
                        break;
                    // Hair gets a flat value that is 0.2 higher over the first 30% of its length.
                    case PartKind.Mane: case PartKind.Tail: sh = 0.25f + (t01 < 0.3f ? 0.2f : 0f); break;
                    case PartKind.Saddle: sh = 0.35f; break;
                }
                shd[idx] = sh;
            }

            // base colour
            for (int i = 0; i < id.Length; i++) if (id[i] != PartKind.None)
                img.D[i] = Coat(r, lk, tk, p, id[i], tOf[i], wxOf[i], wyOf[i], i % CanvasWidth, i / CanvasWidth, foal);

            // analytic forward lighting, applied at the surface
            var tmp = (uint[])img.D.Clone();
            // Reads colours from tmp, a copy of the coat pass, so lighting written here never
            // feeds back into other pixels.
            for (int py = 0; py < CanvasHeight; py++)
            for (int px = 0; px < CanvasWidth; px++)
            {
                int i = py * CanvasWidth + px; if (id[i] == PartKind.None) continue;
                PartKind hit = id[i]; uint c = tmp[i]; float sh = shd[i];
                if (hit == PartKind.Mane || hit == PartKind.Tail || hit == PartKind.Forelock)
                {
                    // hair: coarse strand texture and a lighter top edge
                    uint hs = Hash(px / 2, py / 3, lk.Seed);
                    // A hash over 2×3-pixel cells lightens a quarter of hair cells, darkens
                    // another quarter and keeps the rest. Hair with empty space directly above
                    // gets a highlight.
                    c = (hs & 3) == 0 ? Col.Light(c, 0.16f) : (hs & 3) == 1 ? Col.Dark(c, 0.14f) : c;
                    if (py > 0 && id[i - CanvasWidth] == PartKind.None) c = Col.Light(c, 0.12f);
                    img.D[i] = c;
                    continue;
                }
                // Exposure is quantised into seven flat bands: sh 0.51 (an ellipse centre) gives
                // +0.05, and sh −0.1 gives −0.20. Positive bands mix toward a warm light colour;
                // negative ones mix toward a shadow made of purple blended with 30% of the pixel's
                // own colour, at weight −v·1.15.
                float v = sh > 0.82f ? 0.22f : sh > 0.62f ? 0.13f : sh > 0.40f ? 0.05f
                        : sh > 0.18f ? 0.00f : sh > -0.05f ? -0.10f : sh > -0.30f ? -0.20f : -0.30f;
                if (hit == PartKind.LegFrontFar || hit == PartKind.LegHindFar || hit == PartKind.EarFar) v -= 0.24f; // layer bias
                if (hit == PartKind.Barrel && wyOf[i] > r.CenterY + r.RadiusY * 0.62f) v -= 0.05f; // soft bottom light
                c = v >= 0 ? Col.Mix(c, 0xFFFFF0D2, v) : Col.Mix(c, Col.Mix(0xFF2A1E3A, c, 0.3f), -v * 1.15f);
                // rim light along the top edge of the trunk
                if (i >= CanvasWidth && id[i - CanvasWidth] == PartKind.None)
                    if (hit == PartKind.Barrel || hit == PartKind.Hind || hit == PartKind.Neck) c = Col.Mix(c, 0xFFFFF4DCu, 0.18f);
                // Sparse dither: only the brightest band (v = 0.22), at pixels where px + 2·py is
                // a multiple of 5, lightens a little more.
                if (v > 0.15f && ((px + py * 2) % 5) == 0) c = Col.Light(c, 0.06f);
                img.D[i] = c;
            }

            // depth shading: darken pixels that border a part lying in front of them
            tmp = (uint[])img.D.Clone();
            // Stays one pixel inside the border so the four neighbour indices never leave the
            // buffer, and takes source colours from a copy.
            for (int py = 1; py < CanvasHeight - 1; py++)
            for (int px = 1; px < CanvasWidth - 1; px++)
            {
                int i = py * CanvasWidth + px; if (id[i] == PartKind.None) continue;
                PartKind hit = id[i];
                bool dark = false;
                // A pixel darkens by 0.55 when any 4-neighbour belongs to a different part with a
                // higher Front rank. This leaves a one-pixel seam on the far side of each overlap.
                foreach (int j in new[] { i - 1, i + 1, i - CanvasWidth, i + CanvasWidth })
                {
                    PartKind o = id[j]; if (o == PartKind.None || o == hit) continue;
                    int ho = Front(hit), oo = Front(o);
                    if (ho >= oo) continue;
                    // the top of a near leg does not shade the trunk it grows out of
                    if ((o == PartKind.LegFrontNear || o == PartKind.LegHindNear) && tOf[j] < 0.3f
                        && (hit == PartKind.Barrel || hit == PartKind.Chest || hit == PartKind.Hind)) continue;
                    if (Trunk(o) && Trunk(hit)) continue;     // chest/gut/rump overlap is shared depth
                    // Where the head meets the neck (head t below 0.12) the neck is not darkened,
                    // so the throat has no seam.
                    if (o == PartKind.Head && hit == PartKind.Neck && tOf[j] < 0.12f) continue;
                    dark = true; break;
                }
                if (dark) img.D[i] = Col.Dark(tmp[i], 0.55f);
            }

            // marks on top
            Face(img, r, lk, p);
            if (tk != null) Straps(img, r, tk, p);

            // 1px dark outline around the silhouette
            tmp = (uint[])img.D.Clone();
            for (int py = 0; py < CanvasHeight; py++)
            for (int px = 0; px < CanvasWidth; px++)
            {
                // Each transparent pixel (alpha byte 0) takes the colour of its first opaque
                // 4-neighbour in left, right, up, down order, mixed with 0xFF1B1218 at 0.80, or at
                // 0.62 when the pixel below is opaque and the one above empty. Opacity is read
                // from tmp, so new outline pixels do not grow the outline further.
                int i = py * CanvasWidth + px; if (tmp[i] >> 24 != 0) continue;
                uint c = 0; int bi = -1;
                foreach (int j in new[] { px > 0 ? i - 1 : -1, px < CanvasWidth - 1 ? i + 1 : -1, py > 0 ? i - CanvasWidth : -1, py < CanvasHeight - 1 ? i + CanvasWidth : -1 })
                    if (j >= 0 && tmp[j] >> 24 != 0) { c = tmp[j]; bi = j; break; }
                if (bi >= 0) { bool topEdge = py < CanvasHeight - 1 && tmp[i + CanvasWidth] >> 24 != 0 && (py == 0 || tmp[i - CanvasWidth] >> 24 == 0);
                    img.D[i] = Col.Mix(c, 0xFF1B1218u, topEdge ? 0.62f : 0.80f); }
            }
            return img;
        }

        // which primitives form "the body" (used for intra-body depth bias)
        static bool Trunk(PartKind r) => r == PartKind.Neck || r == PartKind.Chest || r == PartKind.Barrel || r == PartKind.Hind;
        // larger = nearer the viewer
        static int Front(PartKind r)
        {
            // Only the relative order matters. It mirrors the hit order in Raster and tells the
            // depth pass which side of a boundary to darken. Forelock shares Mane's rank.
            switch (r)
            {
                case PartKind.LegFrontNear: return 15;
                case PartKind.LegHindNear: return 14;
                case PartKind.Mane: return 13;
                case PartKind.Forelock: return 13;
                case PartKind.Saddle: return 12;
                case PartKind.Ear: return 11;
                case PartKind.Head: return 10;
                case PartKind.Neck: return 9;
                case PartKind.Chest: return 8;
                case PartKind.Barrel: return 7;
                case PartKind.Hind: return 6;
                case PartKind.Tail: return 5;
                case PartKind.LegFrontFar: return 4;
                case PartKind.LegHindFar: return 3;
                case PartKind.EarFar: return 2;
                default: return 0;
            }
        }

        // ---- hit tests ----
        static bool LegHit(Rig r, Vec2 q, int i, out float t)
        {
            // The leg is tested as five pieces, and t is reported on one scale: upper capsule
            // 0–0.5, knee circle 0.5, cannon 0.5–1, fetlock ellipse 0.92, hoof capsule 1.0–1.1.
            // Coat treats t ≥ 1 as hoof, so this test order decides where hoof colour starts.
            t = 0;
            if (Caps(q, r.LegTops[i], r.Knees[i], r.RadiusUpper[i], r.RadiusKnee[i], out float t1)) { t = t1 * 0.5f; return true; }
            if (Ell(q, r.Knees[i], r.RadiusKnee[i] * 1.2f, r.RadiusKnee[i] * 1.2f)) { t = 0.5f; return true; }
            if (Caps(q, r.Knees[i], r.Feet[i], r.RadiusKnee[i] * 0.9f, r.RadiusFoot[i], out float t2)) { t = 0.5f + t2 * 0.5f; return true; }
            if (Ell(q, r.Feet[i] - (r.Feet[i] - r.Knees[i]) * 0.12f, r.RadiusFoot[i] * 1.25f, r.RadiusFoot[i] * 1.1f)) { t = 0.92f; return true; }
            Vec2 d = r.Feet[i] - r.Knees[i]; float l = (float)Math.Sqrt(d.X * d.X + d.Y * d.Y);
            // A cannon shorter than 0.01 has no direction to hang a hoof on, so no hoof is tested.
            if (l < 0.01f) return false; d = d * (1f / l);
            // The hoof capsule runs from just above the foot to 0.9 foot radii past it along the
            // cannon, shifted 0.6 px along the cannon's perpendicular, and widens toward its far
            // end.
            Vec2 a = r.Feet[i] - d * (r.RadiusFoot[i] * 0.3f), b = r.Feet[i] + d * (r.RadiusFoot[i] * 0.9f) + new Vec2(d.Y, -d.X) * -0.6f;
            if (Caps(q, a, b, r.RadiusFoot[i] * 1.18f, r.RadiusFoot[i] * 1.3f, out float t3)) { t = 1.0f + t3 * 0.1f; return true; }
            return false;
        }
        static bool ManeHit(Rig r, Vec2 q, out float t)
        {
            // Strands taper to 70% at their free end. After them comes a forelock capsule from the
            // poll forward along the top of the head, also reported as Mane, with t along it.
            t = 0;
            foreach (var (A, B, R) in r.Mane)
                if (Caps(q, A, B, R, R * 0.7f, out float t1)) { t = t1; return true; }
            Vec2 fwd = DirH((float)Math.Atan2(r.Muzzle.Y - r.HeadBase.Y, r.Muzzle.X - r.HeadBase.X));
            Vec2 side = new Vec2(fwd.Y, -fwd.X);
            Vec2 a = r.HeadBase + side * (r.HeadRadiusBase * 0.7f), b = r.HeadBase + fwd * (r.HeadLength * 0.32f) + side * (r.HeadRadiusBase * 0.6f);
            if (Caps(q, a, b, 1.3f * r.Scale, 0.6f * r.Scale, out t)) return true;
            return false;
        }
        /// <summary>
        /// t is the segment index plus the local fraction, divided by the count, so it runs from 0
        /// at the dock to 1 at the tip; halfway along segment 3 of 7 gives 3.5/7 = 0.5.
        /// </summary>
        static bool TailHit(Rig r, Vec2 q, out float t)
        {
            t = 0;
            int i = 0;
            foreach (var (A, B, R) in r.Tail)
            {
                if (Caps(q, A, B, R, R * 1.04f, out float t1))
                { t = (i + t1) / r.Tail.Count; return true; }
                i++;
            }
            return false;
        }
        /// <summary>
        /// The jaw circle is a fallback with fixed t = 0.15, so the muzzle blend in Coat, which
        /// starts at t = 0.72, never reaches it.
        /// </summary>
        static bool HeadHit(Rig r, Vec2 q, Pose p, out float t)
        {
            if (Caps(q, r.HeadBase, r.Muzzle, r.HeadRadiusBase, r.HeadRadiusTip, out t)) return true;
            if (Ell(q, r.JawCenter, r.HeadRadiusBase * 1.05f, r.HeadRadiusBase * 1.05f)) { t = 0.15f; return true; }
            return false;
        }
        // saddle profile over the barrel top
        static bool SaddleHit(Rig r, Vec2 q, string style)
        {
            // The profile is built in rig space: x0..x1 is the saddle's extent along the back
            // (shorter for racing), f the 0..1 position along it, pad the upper edge and lower the
            // lower edge just below the top of the back.
            float top = r.CenterY - r.RadiusY, L = r.Scale;
            float x0 = -4.5f * L, x1 = 4.8f * L;            // saddle extent along the back
            if (style == "racing") { x0 = -3.0f * L; x1 = 3.5f * L; }
            if (q.X < x0 - 0.5f || q.X > x1 + 0.5f) return false;
            float f = (q.X - x0) / (x1 - x0);
            // The upper edge rises away from f = 0.45 by (2|f − 0.45|)^2.2 · 2.2·Scale, and the
            // first 15% rises steeply again. At f = 0.95 the rise is the full 2.2·Scale above the
            // seat line.
            float pad = top - 1.4f * L + (float)(Math.Pow(Math.Abs(f - 0.45f) * 2, 2.2) * -2.2f * L)
                        - (f < 0.15f ? (0.15f - f) * 10f * L : 0f); // cantle
            // Western adds a horn that climbs 18·Scale per unit of f over the last 15%.
            if (style == "western" && f > 0.85f) pad -= (f - 0.85f) * 18f * L; // horn
            float lower = top + (style == "western" ? 2.8f : 1.2f) * L;
            // Pixels between the two edges hit. Non-racing styles add a flap rectangle below the
            // back that reaches 0.30 of the half-height below centre, or 0.55 for western.
            if (q.Y >= pad && q.Y <= lower) return true;
            if (style != "racing" && q.X > -1f * L && q.X < 4.2f * L && q.Y > top &&
                q.Y < r.CenterY + r.RadiusY * (style == "western" ? 0.55f : 0.30f))
                return true;
            return false;
        }

        // ------------------------------------------------------------------
        //  Coat
        // ------------------------------------------------------------------
        static uint Coat(Rig r, Look lk, Tack tk, Pose p, PartKind rg, float t, float x, float y, int px, int py, bool foal)
        {
            // Returns the unlit colour of one pixel of part rg. Hair, saddle, legs and ears return
            // early. Body parts stack layers that can override earlier ones: muzzle blend, sooty,
            // dun stripe, roan, sabino, tobiano, spots, fewspot head, then blanket or pad, and
            // finally greying.
            uint body = lk.Body; uint mane = lk.Mane, pts = lk.Points;
            float grey = lk.Grey;
            if (rg == PartKind.Mane || rg == PartKind.Forelock) return Greyed(Col.Mix(mane, Col.Dark(mane, 0.2f), t * 0.4f), grey * 0.95f, px, py, lk);
            if (rg == PartKind.Tail) return Greyed(Col.Mix(mane, Col.Light(mane, 0.06f), t * 0.3f), grey * 0.8f, px, py, lk);
            if (rg == PartKind.Saddle) return SaddleCol(tk, x, y, r);
            bool legs = rg == PartKind.LegFrontNear || rg == PartKind.LegFrontFar || rg == PartKind.LegHindNear || rg == PartKind.LegHindFar;
            uint c = body;
            if (legs)
            {
                // Same leg index mapping as in Raster.
                int i = rg == PartKind.LegFrontFar ? 1 : rg == PartKind.LegFrontNear ? 0 : rg == PartKind.LegHindNear ? 2 : 3;
                // Hoof (t ≥ 1): pale horn if this leg has any white or the pattern is fewspot,
                // dark horn otherwise.
                if (t >= 1f) return (lk.Legs[i] > 0 || lk.LegPattern == "fewspot") ? Col.Hex("C9B597") : Col.Hex("3A3230");
                // The points colour fades in from t = 0.42 and is full by about t = 0.59; t = 0.5
                // gives 0.48 of pts.
                float extent = Math.Max(0, Math.Min(1, (t - 0.42f) * 6f));
                c = Col.Mix(body, pts, extent);
                // Dun barring: within t 0.35–0.6, every third 1/30 slice of the leg is darkened,
                // giving stripes across it.
                if (lk.Dun && t > 0.35f && t < 0.6f && (int)(t * 30) % 3 == 0) c = Col.Dark(c, 0.3f);
                // White level is the leg's own level plus one for sabino. White covers t above
                // 0.5, 0.74 or 0.9 for levels 3+, 2 and 1; the 2.0 for level 0 is above the
                // largest leg t of 1.1, so that leg keeps its colour. A hash jitter of ±0.03
                // roughens the edge.
                int lv = lk.Legs[i] + (lk.Sabino > 0 ? 1 : 0);
                float thr = lv >= 3 ? 0.5f : lv == 2 ? 0.74f : lv == 1 ? 0.9f : 2.0f;
                float jitter = (H01(px, py, lk.Seed + i) - 0.5f) * 0.06f;
                if (t > thr + jitter) c = Col.Hex("EFEBE4");
                if (lk.Feather && t > 0.82f) c = Col.Mix(c, lv > 0 ? Col.Hex("F2EEE8") : lk.Mane, 0.55f);
                if (lk.Tobiano && t > 0.55f + i * 0.07f) c = Col.Hex("EFEBE4");
                // Leg tack covers t from 0.56 to 0.88 (0.9 for bells). Bells only place gold
                // pixels on a checkerboard above t 0.82 and otherwise leave the leg colour. Other
                // leg tack is solid, except wraps, whose even rows are lighter.
                if (tk != null && tk.Legs != null && t > 0.56f)
                    if (t < (tk.Legs == "bells" ? 0.9f : 0.88f))
                    {
                        uint tc = Col.Hex(tk.LegsCol);
                        if (tk.Legs == "bells") { if (t > 0.82f && (px + py) % 2 == 0) return Col.Hex("E8C04A"); }
                        else { if ((py % 2) == 1 || tk.Legs != "wraps") return tc; return Col.Light(tc, 0.10f); }
                    }
                // Greying is 10% weaker on the lower half of the leg.
                return Greyed(c, grey * (t > 0.5f ? 0.9f : 1f), px, py, lk);
            }
            // Ears take 35% of the points colour.
            if (rg == PartKind.Ear || rg == PartKind.EarFar) return Greyed(Col.Mix(body, pts, 0.35f), grey, px, py, lk);
            // nx is about −1 at the rump end of the barrel and +1 at the chest end; ny is 0 at the
            // top of the back and 1 at the belly line. Patterns threshold on these values.
            float nx = x / r.RadiusX, ny = (y - (r.CenterY - r.RadiusY)) / (2 * r.RadiusY);
            // The head blends toward the muzzle colour from t 0.72, reaching 0.62 at t = 1. Dun
            // darkens the head by 12%.
            if (rg == PartKind.Head) { c = Col.Mix(body, lk.Muzzle, Math.Max(0, (t - 0.72f) * 2.2f)); if (lk.Dun) c = Col.Dark(c, 0.12f); }
            if (rg == PartKind.Neck)
            {
                // the neck samples the patterns at fixed coordinates ahead of the chest
                nx = 1.1f + t * 0.4f; ny = 0.2f;
            }
            // Sooty darkens the upper half, most along the back: weight 0.3 at ny = 0, none from
            // ny = 0.5 down.
            if (lk.Sooty && rg != PartKind.Head) c = Col.Mix(c, Col.Dark(c, 0.35f), Math.Max(0, 0.5f - ny) * 0.6f);
            // Dun stripe: a band about 1.8 px tall centred 0.8 px below the top of the back, only
            // where nx < 0.7. It uses the points colour, or a darkened body colour when points
            // equal body.
            if (lk.Dun) { if (rg == PartKind.Barrel || rg == PartKind.Hind || rg == PartKind.Chest) if (Math.Abs(y - (r.CenterY - r.RadiusY) - 0.8f) < 0.9f && nx < 0.7f) c = pts == body ? Col.Dark(body, 0.35f) : pts; }
            // Roan: three quarters of pixels pass the hash-bit test and 55% of those pass the
            // second hash, so about 41% mix 65% toward white. Both hashes are keyed to pixel
            // position rather than rig coordinates.
            if (lk.Roan && rg != PartKind.Head && (Hash(px, py, lk.Seed) & 3) != 0 && H01(px, py, lk.Seed + 9) < 0.55f) c = Col.Mix(c, 0xFFF0ECE6u, 0.65f);
            // sabino white rising from below
            if (lk.Sabino > 0 && rg != PartKind.Head) { float n = Noise(px * 0.35f, py * 0.35f, lk.Seed + 3); if (ny + n * 0.35f > (lk.Sabino == 2 ? 0.55f : 0.85f)) c = 0xFFF1EDE6; }
            // tobiano
            if (lk.Tobiano && rg != PartKind.Head)
            {
                // Tobiano noise uses rig coordinates divided by Scale, so patches keep their place
                // on the body at every growth stage. The threshold favours white near nx ≈ −0.15
                // and lower on the body, and is 0.25 harder on the neck.
                float nn = Noise(x * 0.16f / r.Scale + 5f, y * 0.16f / r.Scale, lk.Seed + 1);
                float thr = 0.5f - Math.Abs(nx + 0.15f) * 0.45f + (ny - 0.5f) * 0.3f + (rg == PartKind.Neck ? -0.25f : 0);
                if (nn + thr > 0.72f) c = 0xFFF1EDE6;
            }
            // leopard / fewspot / blanket spots
            if (lk.LegPattern != "none" && rg != PartKind.Head && (lk.LegPattern == "leopard" || lk.LegPattern == "fewspot" || (nx < 0.15f + Noise(px * 0.30f, py * 0.30f, lk.Seed) * 0.3f && ny < 0.8f)))
            {
                // spot field on the parameter space
                uint light = 0xFFF0EBE2u;
                // Spot field: cells 3.2·Scale wide, each with one jittered centre and a radius of
                // 0.22–0.42 of a cell from seeded hashes. A cell shows a spot with probability
                // 0.12 for fewspot and 0.75 otherwise; snowcap shows none. Spots take a 40% points
                // tint; other pixels become plain light. Patterns other than leopard and fewspot
                // apply only at the rear of the body, with nx below a noisy 0.15–0.45 and ny below
                // 0.8.
                float cell = 3.2f * r.Scale;
                int ci = (int)Math.Floor(x / cell), cj = (int)Math.Floor(y / cell);
                float ccx = (ci + 0.5f + (H01(ci, cj, lk.Seed + 7) - 0.5f) * 0.6f) * cell;
                float ccy = (cj + 0.5f + (H01(ci, cj, lk.Seed + 8) - 0.5f) * 0.6f) * cell;
                float sr = cell * (0.22f + 0.2f * H01(ci, cj, lk.Seed + 11));
                bool inSpot = lk.LegPattern != "snowcap" && (x - ccx) * (x - ccx) + (y - ccy) * (y - ccy) < sr * sr && H01(ci, cj, lk.Seed + 12) < (lk.LegPattern == "fewspot" ? 0.12f : 0.75f);
                c = inSpot ? Col.Mix(body, pts, 0.4f) : light;
            }
            // fewspot: pale head
            if (rg == PartKind.Head && lk.LegPattern == "fewspot")
            {
                // Fewspot horses get a pale head, 60% toward the spot field's light colour.
                c = Col.Mix(c, 0xFFF0EBE2u, 0.6f);
            }
            // tack: blanket
            if (tk != null && tk.Blanket != null)
                if (rg == PartKind.Barrel || rg == PartKind.Hind || rg == PartKind.Chest || (rg == PartKind.Neck && t < 0.25f))
                    if (ny < 0.86f + Noise(px, 0, 3) * 0.02f && nx < 0.98f) return BlanketCol(tk, x, y, r, nx, ny, px, py);
            // tack: saddle pad
            if (tk != null && tk.Pad != null && tk.Saddle != null)
                if (rg == PartKind.Barrel || rg == PartKind.Chest || rg == PartKind.Hind)
                    if (x > -6.3f * r.Scale && x < 6.6f * r.Scale && y < r.CenterY + r.RadiusY * 0.42f)
                    {
                        // Reached only where no blanket pixel returned first. The pad fills a
                        // rectangle around the saddle on the upper body. Fleece gives a two-tone
                        // border, crest a gold centre square and gold edges, and other pads a
                        // lighter edge band.
                        uint pc = Col.Hex(tk.PadCol);
                        bool edge = x < -5.6f * r.Scale || x > 5.9f * r.Scale || y > r.CenterY + r.RadiusY * 0.3f;
                        if (tk.Pad == "fleece")
                            if (x < -5.4f * r.Scale || x > 5.7f * r.Scale || y > r.CenterY + r.RadiusY * 0.28f)
                                return ((Hash(px, py, 5) & 1) != 0) ? Col.Hex("E2DCD0") : Col.Hex("F4EFE6");
                        if (tk.Pad == "crest" && Math.Abs(x - 0.6f * r.Scale) < 1.6f * r.Scale && Math.Abs(y - (r.CenterY + r.RadiusY * 0.05f)) < 1.6f * r.Scale) return Col.Hex("E0B848");
                        return edge ? (tk.Pad == "crest" ? Col.Hex("E0B848") : Col.Light(pc, 0.35f)) : pc;
                    }
            // The head greys 15% harder, capped at 1; dappling is enabled for every part except
            // head and neck.
            return Greyed(c, rg == PartKind.Head ? Math.Min(1, grey * 1.15f) : grey, px, py, lk, rg != PartKind.Head && rg != PartKind.Neck);
        }

        /// <summary>
        /// Mixes toward a near-white by weight g; g ≤ 0 returns the colour unchanged. With dapple
        /// on and g between 0.2 and 0.9, noise over pixel coordinates splits the coat into patches
        /// at g + 0.35 (capped at 1) and 0.8·g; g = 0.5 gives 0.85 and 0.4.
        /// </summary>
        static uint Greyed(uint c, float g, int px, int py, Look lk, bool dapple=false)
        {
            if (g <= 0) return c;
            uint wh = 0xFFE9E6E2u;
            float gg = g;
            if (dapple && g > 0.2f && g < 0.9f) // swirly patches, not a 1px grid
            { if (Noise(px * 0.45f, py * 0.45f, lk.Seed + 21) > 0.55f) gg = Math.Min(1, g + 0.35f); else gg = g * 0.8f; }
            return Col.Mix(c, wh, gg);
        }

        /// <summary>
        /// A null SaddleCol falls back to brown. Parade uses a gold diagonal checker and returns at
        /// once. Other styles darken pixels more than 0.3 below the back-top line, and western adds
        /// a regular grid of lighter pixels.
        /// </summary>
        static uint SaddleCol(Tack tk, float x, float y, Rig r)
        {
            uint c = Col.Hex(tk.SaddleCol ?? "#6E4429");
            if (tk.Saddle == "parade") { c = (((int)(x * 1.3f) + (int)(y * 1.3f)) & 3) == 0 ? Col.Hex("FFF0B0") : Col.Hex("D8A93A"); return c; }
            if (y > r.CenterY - r.RadiusY + 0.3f) c = Col.Dark(c, 0.12f);
            if (tk.Saddle == "western" && ((int)(x * 2f) + (int)(y * 2f)) % 5 == 0) c = Col.Light(c, 0.18f);
            return c;
        }
        /// <summary>
        /// v above 0.78 is a lighter hem. Tartan repeats every 8 cells of 1.5 units, with a yellow
        /// line on row or column 0 and darker bands on 1–2. Stars puts yellow dots in about 1 of 16
        /// three-unit cells and darkens toward the belly. Aurora blends three colours on sines of x
        /// and y. The default style lightens the front and rear ends.
        /// </summary>
        static uint BlanketCol(Tack tk, float x, float y, Rig r, float u, float v, int px, int py)
        {
            uint c = Col.Hex(tk.BlanketCol ?? "#2F5FAE");
            if (v > 0.78f) return Col.Light(c, 0.30f);
            switch (tk.Blanket)
            {
                case "tartan": { int cx = ((int)(x / 1.5f)) & 7, cy2 = ((int)(y / 1.5f)) & 7; if (cx == 0 || cy2 == 0) return Col.Hex("E8D27A"); if (cx < 3 || cy2 < 3) return Col.Dark(c, 0.3f); return c; }
                case "stars": if ((Hash((int)(x / 3f), (int)(y / 3f), 77) & 0xF) == 0 && (px + py) % 3 == 0) return Col.Hex("FFE27A"); return Col.Mix(c, Col.Hex("101836"), v * 0.5f);
                case "aurora": { float k = Sin(x * 0.25f + y * 0.1f) * 0.5f + 0.5f; return Col.Mix(Col.Mix(Col.Hex("173A5A"), Col.Hex("3CD6B0"), k), Col.Hex("9A6CE0"), Math.Max(0, Sin(x * 0.13f - 1f) * 0.6f)); }
                default: if (u > 0.9f || u < -0.95f) return Col.Light(c, 0.25f); return c;
            }
        }

        // ------------------------------------------------------------------
        //  Head face painting, derived from the head axis, not fixed pixels
        // ------------------------------------------------------------------
        static void Face(Pixmap img, Rig r, Look lk, Pose p)
        {
            // fwd comes from the current head axis. The marking level is Face plus one for sabino,
            // capped at 3. It walks from 12% along the head to 24% (level 1) or 95%, stepping 0.5
            // px down from just under the upper edge over a width of 1.4, 1.1 or 2.2 times Scale.
            // Only opaque pixels are repainted, so the white stays inside the silhouette. Level 0
            // (fewspot only) uses the 1.4 width.
            Vec2 fwd = DirH((float)Math.Atan2(r.Muzzle.Y - r.HeadBase.Y, r.Muzzle.X - r.HeadBase.X));
            Vec2 up = new Vec2(fwd.Y, -fwd.X);
            if (lk.Face > 0 || lk.Sabino > 0 || lk.LegPattern == "fewspot")
            {
                int f = Math.Min(3, lk.Face + (lk.Sabino > 0 ? 1 : 0));
                float t0 = 0.12f, tEnd = f == 1 ? 0.24f : 0.95f, tLen = f == 3 ? 2.2f : f == 2 ? 1.1f : 1.4f;
                for (float fd = t0; fd <= tEnd; fd += 0.03f)
                    for (float w = 0; w < tLen * r.Scale; w += 0.5f)
                    {
                        Vec2 wp = r.HeadBase + fwd * (r.HeadLength * fd) + up * (r.HeadRadiusBase + (r.HeadRadiusTip - r.HeadRadiusBase) * fd - 0.6f - w);
                        Vec2 q = Rot(r, wp);
                        int x = (int)q.X, y = (int)q.Y;
                        if (img.In(x, y) && img.Get(x, y) >> 24 != 0) img.Set(x, y, 0xFFF2EEE8);
                    }
            }
            // Open eye: a 2×2 block of eye colour with a darker lower row, a white catchlight on
            // the left top pixel, and a dark lid line of three pixels above.
            Vec2 eye = Rot(r, r.EyePosition);
            int ex = (int)eye.X, ey = (int)eye.Y;
            if (p.EyeClosed) { img.Set(ex, ey, 0xFF2A1F1C); img.Set(ex - 1, ey, 0xFF2A1F1C); }
            else
            {
                uint e = lk.Eye; img.Set(ex, ey, e); img.Set(ex - 1, ey, e);
                img.Set(ex, ey + 1, Col.Dark(e, 0.3f)); img.Set(ex - 1, ey + 1, Col.Dark(e, 0.3f));
                img.Set(ex - 1, ey, 0xFFFFFFFF); img.Set(ex - 1, ey - 1, 0xFF1A1214);
                img.Set(ex, ey - 1, 0xFF1A1214); img.Set(ex + 1, ey - 1, 0xFF1A1214);
            }
            // nostril near the muzzle tip, whichever way the head is turned
            Vec2 nose = Rot(r, r.Muzzle + up * (r.HeadRadiusTip * 0.25f) - fwd * (r.HeadRadiusTip * 0.50f));
            img.Set((int)nose.X, (int)nose.Y, 0xFF231A18);
            if (p.Mouth)
            {
                // Open mouth: two dark red pixels below and behind the muzzle tip.
                Vec2 mo = Rot(r, r.Muzzle - up * (r.HeadRadiusTip * 0.55f) - fwd * (r.HeadRadiusTip * 0.40f));
                img.Set((int)mo.X, (int)mo.Y, 0xFF5A2A2A);
                img.Set((int)mo.X - 1, (int)mo.Y, 0xFF3A1A1A);
            }
            // Chew above 0.5 adds one green pixel just under the chin.
            if (p.Chew > 0.5f) { var ch = Rot(r, r.Muzzle - up * (r.HeadRadiusTip * 0.6f)); img.Set((int)ch.X, (int)ch.Y + 1, 0xFF6E8E40); }
        }

        // ------------------------------------------------------------------
        //  Tack drawn over the coat: head straps and girth
        // ------------------------------------------------------------------
        static void Straps(Pixmap img, Rig r, Tack tk, Pose p)
        {
            // Ln maps both ends through Rot and draws one canvas line, so every strap follows tilt
            // and head angle.
            Vec2 fwd = DirH((float)Math.Atan2(r.Muzzle.Y - r.HeadBase.Y, r.Muzzle.X - r.HeadBase.X));
            Vec2 up = new Vec2(fwd.Y, -fwd.X);
            void Ln(Vec2 a, Vec2 b, uint c) { var A = Rot(r, a); var B = Rot(r, b); img.Line((int)A.X, (int)A.Y, (int)B.X, (int)B.Y, c); }
            if (tk.Head != null)
            {
                // Head tack defaults to brown. Show bridles are near black with a gold poll strap;
                // western omits the noseband and adds one metal pixel 30% along the head.
                uint c = Col.Hex(tk.HeadCol ?? "#6E4429"); bool halter = tk.Head == "halter";
                if (tk.Head == "show") c = Col.Hex("2A2226");
                // strap around the nose
                Vec2 a = r.HeadBase + fwd * (r.HeadLength * 0.66f) + up * (r.HeadRadiusTip * 1.05f), b = r.HeadBase + fwd * (r.HeadLength * 0.60f) - up * (r.HeadRadiusTip * 1.15f);
                Vec2 cheek = r.HeadBase - fwd * (r.HeadRadiusBase * 0.3f) + up * (r.HeadRadiusBase * 0.4f);
                if (tk.Head != "western") Ln(a, b, c);
                Ln(cheek, r.HeadBase + fwd * (r.HeadLength * 0.62f) - up * (r.HeadRadiusTip * 0.1f), c);
                Vec2 nb = r.HeadBase + up * (r.HeadRadiusBase * 0.9f) + fwd * (r.HeadLength * 0.05f); // strap over the poll
                Ln(nb, cheek, tk.Head == "show" ? Col.Hex("D8A93A") : c);
                if (tk.Head == "flowers")
                    for (int i = 0; i < 4; i++)
                    {
                        // Four blossoms spaced evenly from cheek to poll, alternating pink and
                        // white above a yellow centre pixel.
                        var fl = Rot(r, cheek + (nb - cheek) * (i / 3f));
                        img.Set((int)fl.X, (int)fl.Y - 1, i % 2 == 0 ? Col.Hex("F4A6C8") : 0xFFFFFFFFu);
                        img.Set((int)fl.X, (int)fl.Y, Col.Hex("F0D060"));
                    }
                if (tk.Head == "western")
                {
                    Vec2 mo = Rot(r, r.HeadBase + fwd * (r.HeadLength * 0.3f));
                    img.Set((int)mo.X, (int)mo.Y, Col.Hex("D8D8E0"));
                }
                // rein from the chin back to the withers
                if (!halter && !p.Lying)
                {
                    // The rein runs from under the chin to a fixed point just above the back line.
                    // Show adds a second rein 1.2 px behind it, and a metal pixel marks the chin
                    // end.
                    Vec2 ch = r.Muzzle - fwd * (r.HeadRadiusTip * 0.9f) - up * (r.HeadRadiusTip * 0.6f);
                    Vec2 to = new Vec2(r.RadiusX * 0.35f, r.CenterY - r.RadiusY * 1.02f);
                    Ln(ch, to, Col.Dark(c, 0.15f));
                    if (tk.Head == "show") Ln(ch + fwd * -1.2f, to + new Vec2(-1f, 0.6f), Col.Dark(c, 0.15f));
                    var h = Rot(r, ch); img.Set((int)h.X, (int)h.Y, Col.Hex("C8C8D0"));
                }
            }
            if (tk.Saddle != null && !p.LegsUp && tk.Saddle != "racing") // cinch
            {
                // The cinch is a vertical line at x = 1.8·Scale through the barrel, with five
                // buckle pixels around its lower end: metal grey, or the saddle colour for
                // western.
                Vec2 a = new Vec2(1.8f * r.Scale, r.CenterY - r.RadiusY * 0.6f); Vec2 b = new Vec2(1.8f * r.Scale, r.CenterY + r.RadiusY * (tk.Saddle == "western" ? 0.85f : 0.75f));
                Ln(a, b, Col.Dark(Col.Hex(tk.SaddleCol ?? "#6E4429"), 0.3f));
                var h = Rot(r, b); uint m = tk.Saddle == "western" ? Col.Hex(tk.SaddleCol ?? "#6E4429") : Col.Hex("C9CDD6");
                img.Set((int)h.X - 1, (int)h.Y, m); img.Set((int)h.X + 1, (int)h.Y, m); img.Set((int)h.X - 1, (int)h.Y + 1, m); img.Set((int)h.X, (int)h.Y + 1, m); img.Set((int)h.X + 1, (int)h.Y + 1, m);
                // saddle flap edge behind the cinch
                Ln(new Vec2(3.4f * r.Scale, r.CenterY + r.RadiusY * 0.20f), new Vec2(3.0f * r.Scale, r.CenterY + r.RadiusY * 0.98f), Col.Dark(Col.Hex(tk.SaddleCol ?? "#6E4429"), 0.20f));
            }
        }
    }
}
