/*
 * Keeps one desktop horse's state from its server record, chooses its behaviour, moves it along
 * the bottom of the screen it stands on, and draws it into its own layered window. Step advances
 * the timers by dt and moves any walk; when an action or pause runs out, it either returns the
 * horse to standing or calls Think to roll a new walk or action. Render turns the current pose and
 * animation time into a frame, caches frames, and adds name, heart and speech overlays on a copy.
 * Update swaps in a new record and drops cached frames only when the tack changes.
 */
using System;
using System.Collections.Generic;

namespace Maneside
{
    /// <summary>One horse living on the desk. Each horse has its own window (holder) so Windows can stack.</summary>
    public sealed class Actor : IDisposable
    {
        public Dictionary<string, object> Data;     // server record
        public int Id;
        public bool Guest, Wild;
        public Look Look;
        public Tack Tack;
        public float Age;

        public float X, Y;                  // feet anchor, screen coords
        public Anim Pose = Anim.Stand;
        public float AnimTime;              // animation time
        /// <summary>
        /// Also serves as a timeout for walks, since Walk sets it to 30 seconds.
        /// </summary>
        public float StateT;                // time until new decision
        public float Speed;                 // walk px/sec
        private float targetX;
        /// <summary>
        /// Mode 3 differs from 1 only on arrival, where it turns into a Drink action.
        /// </summary>
        private int mode;                   // 0 idle, 1 walking, 2 doing, 3 going to water
        public int Face = 1;                // 1 right, -1 left
        public LayerWindow Win;
        public bool Hover;
        public float HeartT;
        public string Say;
        public float SayT;
        public Actor Mother;                // foal: runs to nurse
        public float Bob;                   // sleep bob phase
        /// <summary>
        /// Keyed by pose, frame index, facing left and hover; entries are unscaled art, and Scale
        /// is applied only when blitting.
        /// </summary>
        private readonly Dictionary<(Anim,int,bool,bool), Pixmap> cache = new Dictionary<(Anim,int,bool,bool), Pixmap>();
        private readonly Random rnd;
        public int Scale;

        /// <summary>
        /// The window is 140×112 art pixels times the scale; Update runs first so Data, Look and
        /// Tack exist before the first Render.
        /// </summary>
        public Actor(Dictionary<string, object> d, int s, Random r) { rnd = r; Scale = s; Update(d); Win = new LayerWindow(HorseArt.CanvasWidth * s, HorseArt.CanvasHeight * s, false, false, false) { Cursor = LayerWindow.Hand }; }
        public string Name => JsonReader.GetString(Data, "name");
        public Dictionary<string, object> Needs => JsonReader.GetDictionary(Data, "needs");
        /// <summary>
        /// The server mood of 0–100 becomes 0–1; without a needs record it defaults to 0.7.
        /// </summary>
        public float Mood => Needs == null ? 0.7f : JsonReader.GetFloat(Needs, "mood") / 100f;

        public void Update(Dictionary<string, object> d)
        {
            Data = d;
            Id = (int)JsonReader.GetLong(d, "id");
            Look = Look.From(JsonReader.GetDictionary(d, "look"));
            Age = JsonReader.GetFloat(d, "age");
            var tk = TackFrom(JsonReader.GetDictionary(d, "deco"));
            // Rebuilt frames are needed only when the tack differs, so the string keys are
            // compared instead of the objects.
            if (Tack == null || Key(tk) != Key(Tack)) { Tack = tk; cache.Clear(); }
        }

        static string Key(Tack t) => t == null ? "" : t.Head + t.HeadCol + t.Saddle + t.SaddleCol + t.Pad + t.PadCol + t.Blanket + t.BlanketCol + t.Legs + t.LegsCol;

        /// <summary>
        /// Each deco value is an id looked up in Game.TackDefs, and the definition's slot chooses
        /// which style and colour pair it fills. Unknown ids and slots are skipped, a later entry
        /// for the same slot overwrites an earlier one, and null comes back when Any reports
        /// nothing set.
        /// </summary>
        public static Tack TackFrom(Dictionary<string, object> deco)
        {
            if (deco == null || deco.Count == 0 || Game.TackDefs == null) return null;
            var tk = new Tack();
            foreach (var kv in deco)
            {
                var def = JsonReader.GetDictionary(Game.TackDefs, Convert.ToString(kv.Value));
                if (def == null) continue;
                var style = JsonReader.GetString(def, "style");
                var col = JsonReader.GetString(def, "color");
                switch (JsonReader.GetString(def, "slot"))
                {
                    case "head": tk.Head = style; tk.HeadCol = col; break;
                    case "saddle": tk.Saddle = style; tk.SaddleCol = col; break;
                    case "pad": tk.Pad = style; tk.PadCol = col; break;
                    case "blanket": tk.Blanket = style; tk.BlanketCol = col; break;
                    case "legs": tk.Legs = style; tk.LegsCol = col; break;
                }
            }
            return tk.Any ? tk : null;
        }

        public void Rescale(int s)
        {
            if (s == Scale) return;
            Scale = s;
            // Cached frames are kept because they are stored at art size.
            Win.Resize(HorseArt.CanvasWidth * s, HorseArt.CanvasHeight * s);
        }

        /// <summary>Weighted idle behaviour.</summary>
        public void Think(Game g, Monitor m)
        {
            // Random walk targets stay 50 px times Scale inside the work area.
            float left = m.Work.Left + 50 * Scale; float right = m.Work.Right - 50 * Scale;
            var hr = DateTime.Now.Hour;
            bool night = hr >= 22 || hr < 6;
            float mood = Mood;
            // With no needs record, thirst counts as 100, so the horse never heads for water.
            float thirst = Needs != null ? JsonReader.GetFloat(Needs, "thirst") : 100;
            bool foal = Age < 3;

            // foal: shadows its mother
            if (foal && Mother != null && Mother.Win != null && !Mother.Wild)
            {
                var dx = Mother.X - X;
                // A foal more than 70×Scale from its mother walks, or trots beyond 200×Scale, to a
                // point 30×Scale short of her on its own side. For example, at Scale 2 with dx 500
                // it trots to Mother.X − 60.
                if (Math.Abs(dx) > 70 * Scale) { Walk(Mother.X - Math.Sign(dx) * 30 * Scale, Math.Abs(dx) > 200 * Scale ? 2 : 1); return; }
                // Foals under 1.5 years suckle for 4–7 seconds on 35% of decisions, placed just
                // behind the mother and facing her way.
                if (Age < 1.5f && Mother.Pose == Anim.Stand && rnd.NextDouble() < 0.35) { X = Mother.X - Mother.Face * 4 * Scale; Face = Mother.Face; Act(Anim.Suckle, 4f + (float)rnd.NextDouble() * 3); return; }
            }
            // One roll picks the behaviour through cumulative bands; a band whose extra condition
            // fails falls through to the next.
            double r = rnd.NextDouble();
            // go drink if a trough exists and we're thirsty-ish
            if (!Guest && g.Trough != null && thirst < 70 && r < 0.5)
            {
                // The horse stands 22×Scale on the side of the trough it approaches from.
                var tx = g.TroughX + (X < g.TroughX ? -22 : 22) * Scale;
                Walk(tx, 1); mode = 3; return;
            }
            // From 22:00 to 05:59 local time, rolls below 0.5 that did not go to water become
            // 20–50 seconds of sleep, so the walk band and the low graze band never occur at
            // night.
            if (night && r < 0.5) { Act(rnd.NextDouble() < 0.5 ? Anim.SleepLie : Anim.SleepStand, 20 + (float)rnd.NextDouble() * 30); return; }

            if (r < 0.34) { Walk(left + (float)rnd.NextDouble() * (right - left), 1); return; }
            if (r < 0.58) { Act(Anim.Graze, 5 + (float)rnd.NextDouble() * 9); return; }
            if (r < 0.72) { Act(Anim.Stand, 3 + (float)rnd.NextDouble() * 5); return; }
            // Lying and rolling happen only without a saddle; a saddled horse falls through to the
            // later bands.
            if (r < 0.77 && Tack?.Saddle == null) { Act(Anim.Lie, 8 + (float)rnd.NextDouble() * 10); return; }
            if (r < (foal ? 0.81 : 0.80)) { if (Tack?.Saddle == null) { Act(Anim.Roll, 2.4f); return; } }
            // Moods above 0.45 trot to a random spot, and above 0.7 half of these are gallops.
            if (r < 0.86 && mood > 0.45f) { Walk(left + (float)rnd.NextDouble() * (right - left), mood > 0.7f && rnd.NextDouble() < 0.5 ? 3 : 2); return; }
            if (r < 0.90 && mood > 0.6f) { Act(rnd.NextDouble() < 0.5 ? Anim.Buck : Anim.Rear, 2.2f); return; }
            if (r < 0.93) { Act(Anim.Whinny, 2); return; }
            if (r < 0.96) { Act(Anim.HeadToss, 1.2f); return; }
            if (r < 0.98) { Act(Anim.Shake, 1); return; }
            Act(Anim.Scratch, 2.5f);
        }

        /// <summary>
        /// Base speeds of 150, 70 and 28 px/s are scaled by Scale/3, and foals move at 90%. For
        /// example, a foal trotting at Scale 3 moves 63 px/s.
        /// </summary>
        public void Walk(float tx, int gait) { targetX = tx; mode = 1; Pose = gait == 3 ? Anim.Gallop : gait == 2 ? Anim.Trot : Anim.Walk; Speed = (gait == 3 ? 150 : gait == 2 ? 70 : 28) * Scale / 3f * (Age < 3 ? .9f : 1); StateT = 30; }
        /// <summary>
        /// Resetting AnimTime starts the action at its first frame.
        /// </summary>
        public void Act(Anim a, float sec) { mode = 2; Pose = a; StateT = sec; AnimTime = 0; }

        public void Step(Game g, float dt)
        {
            AnimTime += dt; StateT -= dt; HeartT -= dt; SayT -= dt;
            // Feet always snap to the bottom of the work area of the monitor under a point 10 px
            // above them.
            var m = Desk.MonAt(X, Y - 10); Y = m.Work.Bottom;
            if (mode == 1 || mode == 3)
            {
                var dx = targetX - X;
                Face = dx >= 0 ? 1 : -1;
                var step = Speed * dt;
                // Finishes on arrival or when the 30-second walk timeout ends; on timeout the
                // horse stays where it is and stands.
                if (Math.Abs(dx) <= step || StateT <= 0)
                {
                    X = Math.Abs(dx) <= step ? targetX : X;
                    // An arriving water trip ends by facing the trough and drinking for 5 seconds.
                    if (mode == 3 && Math.Abs(dx) <= step) { Face = g.TroughX > X ? 1 : -1; Act(Anim.Drink, 5); }
                    else { mode = 0; Pose = Anim.Stand; StateT = 0.6f + (float)rnd.NextDouble() * 1.5f; }
                }
                else X += Math.Sign(dx) * step;
            }
            else if (StateT <= 0)
            {
                // A finished action first stands for 0.8 seconds; only a finished stand or pause
                // calls Think.
                if (mode == 2 && Pose != Anim.Stand) { mode = 0; Pose = Anim.Stand; StateT = 0.8f; }
                else Think(g, m);
            }
            // keep on monitor
            X = Math.Max(m.Work.Left + 30 * Scale, Math.Min(m.Work.Right - 30 * Scale, X));
        }

        public void Render(bool hide)
        {
            if (hide) { Win.Hide(); return; }
            // Still poses use 6 frames per second of animation time and other poses use 12.
            bool still = Pose == Anim.Stand || Pose == Anim.Graze || Pose == Anim.Lie || Pose == Anim.SleepLie || Pose == Anim.SleepStand;
            int fps = still ? 6 : 12;
            // This is the wrap period in seconds: about 1.11 for walk, 0.67 for trot, 0.5 for
            // gallop, 8 for stand and graze, and 6 for other still poses. A value of 100 marks
            // one-shot actions that never wrap.
            var per = Pose == Anim.Walk ? 1 / 0.9f : Pose == Anim.Trot ? 1 / 1.5f : Pose == Anim.Gallop ? 1 / 2.0f : Pose == Anim.Stand || Pose == Anim.Graze ? 8f : still ? 6f : 100f;
            // For example, a walk at AnimTime 1.5 wraps to about 0.39 and gives frame 4, phase
            // 4/12.
            int f = (int)((per < 99 ? AnimTime % per : AnimTime) * fps);
            bool loop = per >= 99;
            var key = (Pose, f, Face < 0, Hover);
            if (!cache.TryGetValue(key, out var px))
            {
                px = HorseArt.Draw(Look, Tack, Pose, f / (float)fps, Age, Face < 0);
                // One-shot frames are never cached, and the cache is emptied once it passes 220
                // entries.
                if (!loop) { if (cache.Count > 220) cache.Clear(); cache[key] = px; }
            }
            // overlays
            Pixmap draw = px;
            if (Hover || HeartT > 0 || SayT > 0 || Guest || Wild)
            {
                // Overlays go on a copy so the cached frame stays plain.
                draw = new Pixmap(px.W, px.H); Array.Copy(px.D, draw.D, px.D.Length);
                string nm = Wild ? Localization.Pick("Wildpferd!", "Wild horse!") : Guest ? Name + " (" + JsonReader.GetString(Data, "owner") + ")" : Name;
                if (Hover || Guest || Wild)
                {
                    // Labels are centred on art x 68, the horse's centre.
                    int w = Font.Width(nm, 1) + 6; int bx = HorseArt.OriginX - w / 2;
                    draw.RoundRect(bx, 2, w, 13, 3, Palette.Ink); draw.RoundRect(bx + 1, 3, w - 2, 11, 2, Wild ? Palette.Red : Guest ? Palette.Teal : Palette.Paper);
                    Font.Draw(draw, nm, bx + 3, 4, Wild || Guest ? Palette.White : Palette.Ink);
                }
                // The heart rises 8 px per second as HeartT counts down from 1.5.
                if (HeartT > 0) { int ry = 18 - (int)((1.5f - HeartT) * 8); Icons.Draw(draw, "heart", HorseArt.OriginX + Face * 14 - 6, Math.Max(0, ry - 6)); }
                if (SayT > 0 && Say != null)
                {
                    int w = Font.Width(Say, 1) + 8; int bx = HorseArt.OriginX - w / 2;
                    draw.RoundRect(bx, 16, w, 14, 4, Palette.Ink); draw.RoundRect(bx + 1, 17, w - 2, 12, 3, Palette.White);
                    Font.Draw(draw, Say, bx + 4, 19, Palette.Ink);
                }
            }
            Win.Clear(); Win.Blit(draw, 0, 0, Scale);
            // Art x 68 lands on X, and the feet sit 102 art pixels below the window top.
            Win.Present((int)X - HorseArt.OriginX * Scale, (int)Y - HorseArt.GroundY * Scale + 2 * Scale);
            // Only the first show after a hide raises the window to topmost.
            if (!Win.Visible) { Win.Show(); Win.Topmost(); }
        }

        /// <summary>
        /// A second call does nothing, because Win is null by then.
        /// </summary>
        public void Dispose() { Win?.Hide(); Win?.Dispose(); Win = null; }
    }
}
