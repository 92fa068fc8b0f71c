/*
 * Runs the wild-horse encounter. Update polls the server for a wild horse, spawns an actor that
 * gallops back and forth along the bottom of the home monitor's work area, and removes it at an
 * edge once its time is up. Clicking the horse opens a centered window that runs a stage machine:
 * lasso throws, then a trust phase, then a tame request or a flight. Draw both renders the window
 * and reads its buttons, so input arrives through the Widgets state that the mouse handlers set.
 * The stage and the 0..1 meters are shared by Throw, Tick and Draw.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Maneside
{
    public sealed class Wild
    {
        private readonly Game g;
        private Actor a;
        private string id;
        /// <summary>
        /// Time after which reaching an edge removes the horse instead of turning it around.
        /// </summary>
        private double endAt;
        /// <summary>
        /// Time of the next server poll. It starts at 8, so the first poll waits until `now` passes
        /// 8.
        /// </summary>
        private double pollAt;

        public Wild(Game gm)
        {
            g = gm; pollAt = 8;
            // The window is the logical W×H scaled by g.UiScale, and the mouse handlers divide by
            // UiScale so widgets work in logical pixels.
            win = new LayerWindow(W * g.UiScale, H * g.UiScale, false, true, false);
            g.Own.Add(win.Handle);
            win.MouseMove += (x, y) => { u.Mx = x / g.UiScale; u.My = y / g.UiScale; };
            win.MouseDown += (x, y) =>
            {
                u.Cx = x / g.UiScale; u.Cy = y / g.UiScale;
                // Clicked is true only during this one Draw, so each button hit test sees a
                // mouse-down exactly once.
                u.Clicked = true; Draw(); u.Clicked = false;
            };
            win.KeyDown += k => { if (k == 32) Throw(); };
        }

        private LayerWindow win;
        private readonly Widgets u = new Widgets();
        private const int W = 260, H = 190;
        private int stage; // 0 running, 1 rope, 2 trust, 3 tamed, 4 away
        /// <summary>
        /// ring is the phase of the throw marker and ringV its speed. stress and trust are meters
        /// from 0 to 1, ears is 1 when forward, earT counts down to the next ear change, and talk
        /// holds the seconds of soft talk left.
        /// </summary>
        private float ring, ringV = 1.2f, stress, trust, ears, earT, talk;
        private int hits, miss;
        private string msg;

        public void Update(float dt, double now, bool hide)
        {
            if (now > pollAt && g.LoggedIn)
            {
                pollAt = now + 60;
                Net.Call("GET", "/wild", null, (r, e) =>
                {
                    var w = JsonReader.GetDictionary(r, "wild");
                    // A poll result that arrives while a horse is already out is dropped.
                    if (w != null && a == null) Spawn(w, now);
                });
            }
            if (a == null) return;
            if (stage == 0)
            {
                var mo = g.HomeMon();
                a.Pose = Anim.Gallop;
                a.AnimTime += dt;
                a.Face = dir > 0 ? 1 : -1;
                // At Scale 3 this is 150 pixels per second.
                a.X += dir * 150 * g.Scale / 3f * dt;
                a.Y = mo.Work.Bottom;
                // The horse spawns 60*Scale past an edge and turns 80*Scale past one, so it keeps
                // crossing the screen until endAt passes. After that it is removed at the next
                // turn.
                if (a.X > mo.Work.Right + 80 * g.Scale) { dir = -1; if (now > endAt) { Gone(false); return; } }
                if (a.X < mo.Work.Left - 80 * g.Scale) { dir = 1; if (now > endAt) { Gone(false); return; } }
            }
            else
            {
                a.AnimTime += dt;
                if (stage == 1) a.Pose = Anim.Gallop;
                else a.Pose = stress > 0.6f ? Anim.Rear : (trust > 0.6f ? Anim.Stand : Anim.HeadToss);
            }
            a.Render(hide);
            // Tick runs only while the window is shown, so the meters stay frozen while it is
            // hidden.
            if (win.Visible) { Tick(dt, now); Draw(); }
        }
        private float dir = 1;

        private void Spawn(Dictionary<string, object> w, double now)
        {
            id = JsonReader.GetString(w, "id");
            var d = new Dictionary<string, object>(w);
            d["name"] = Localization.Pick("Wildpferd", "Wild horse");
            a = new Actor(d, g.Scale, g.Rnd) { Wild = true };
            var mo = g.HomeMon();
            dir = g.Rnd.Next(2) == 0 ? 1 : -1;
            a.X = dir > 0 ? mo.Work.Left - 60 * g.Scale : mo.Work.Right + 60 * g.Scale;
            a.Y = mo.Work.Bottom;
            a.Win.MouseDown += (x, y) => Clicked();
            g.Own.Add(a.Win.Handle);
            // The horse stays for at least 20 seconds, whatever "left" the server reports.
            endAt = now + Math.Max(20, JsonReader.GetLong(w, "left"));
            stage = 0;
            g.Toast(Localization.Pick("Ein Wildpferd galoppiert vorbei! Schnell, klick es an!",
                "A wild horse gallops past! Quick, click it!"));
        }

        private void Gone(bool tamed)
        {
            if (a != null) { g.Own.Remove(a.Win.Handle); a.Dispose(); a = null; }
            win.Hide();
            // A tamed horse skips the flee request.
            if (!tamed) Net.Call("POST", "/wild/flee", null, null);
        }

        // ---- minigame ----
        public void Clicked()
        {
            if (a == null || win.Visible) return;
            // A lasso count of at least 1 is required. The count is only checked here, not
            // lowered.
            if (JsonReader.GetLong(JsonReader.GetDictionary(g.Player, "stock"), "lasso") <= 0)
            { g.Toast(Localization.Pick("Du brauchst ein Lasso – gibt es im Laden unter „Hof“.",
                "You need a lasso – buy one in the shop under “Yard”.")); return; }
            stage = 1; hits = 0; miss = 0; ring = 0; ringV = 1.2f; stress = 0; trust = 0;
            msg = Localization.Pick("Wirf das Lasso, wenn der Ring im grünen Bereich ist! (Leertaste)",
                "Throw the lasso when the ring is in the green zone! (Space)");
            var mo = g.HomeMon();
            // Centers the scaled window inside the work area.
            win.Present(mo.Work.Left + (mo.Work.Width - W * g.UiScale) / 2,
                        mo.Work.Top + (mo.Work.Height - H * g.UiScale) / 2);
            win.Show(); win.Topmost();
            NativeMethods.SetForegroundWindow(win.Handle);
        }

        private void Throw()
        {
            if (stage != 1) return;
            // The zone is a half-width around 0.5 that shrinks from 0.12 to 0.10 to 0.08 as hits
            // go up. For example, ring = 0 gives c = 0.5 and dist = 0, which is a hit.
            float c = (float)(Math.Sin(ring) * 0.5 + 0.5);           // 0..1 position of the ring
            float dist = Math.Abs(c - 0.5f);
            float zone = 0.12f - hits * 0.02f;                       // gets pickier
            // Each hit speeds up the ring by 0.5, so later throws of this game are also faster.
            if (dist < zone) { hits++; ringV += 0.5f;
                msg = hits >= 3 ? Localization.Pick("Gefangen! Jetzt Vertrauen aufbauen.", "Caught! Now build trust.")
                                : Localization.Pick("Treffer! Noch " + (3 - hits) + ".", "Hit! " + (3 - hits) + " more."); }
            else { miss++; msg = miss >= 3 ? Localization.Pick("Daneben – das Pferd ist geflohen.", "Missed – the horse ran away.")
                                           : Localization.Pick("Daneben!", "Missed!"); }
            // A throw adds either a hit or a miss, never both, so only one of these two
            // transitions can fire on a given throw.
            if (hits >= 3) { stage = 2; trust = 0.1f; stress = 0.3f; earT = 0; }
            if (miss >= 3) stage = 4;
        }

        private void Tick(float dt, double now)
        {
            // At the starting ringV of 1.2, the phase grows 2.64 rad/s, which is about 2.4 s per
            // full back-and-forth.
            if (stage == 1) ring += ringV * dt * 2.2f;
            if (stage == 2)
            {
                earT -= dt;
                // The ears are re-rolled every 1.2–2.7 s and point forward with probability 0.55.
                if (earT <= 0) { ears = g.Rnd.NextDouble() < 0.55 ? 1 : 0; earT = 1.2f + (float)g.Rnd.NextDouble() * 1.5f; }
                stress = Math.Max(0, stress - dt * 0.04f);
                talk = Math.Max(0, talk - dt);
                // A 3-second talk adds about 0.15 trust and lowers stress by 0.12 per second on top
                // of the normal decay.
                if (talk > 0) { trust = Math.Min(1f, trust + dt * 0.05f); stress = Math.Max(0, stress - dt * 0.12f); }
                if (stress >= 1f) { stage = 4; msg = Localization.Pick("Zu viel Aufregung – das Pferd ist geflohen.", "Too much stress – the horse ran away."); }
                // Once stage is 3, this branch is skipped, so Tame is called a single time.
                if (trust >= 1f) { stage = 3; Tame(); }
            }
        }

        private void Tame()
        {
            msg = Localization.Pick("Das Pferd vertraut dir …", "The horse trusts you …");
            // On a response, the server-given name is toasted and Gone(true) hides the window
            // without posting a flee.
            g.Do("/wild/tame", Net.NewDictionary("id", id), r =>
            {
                g.Toast(Localization.Pick(JsonReader.GetString(r, "name") + " gehört jetzt zu deiner Herde!",
                    JsonReader.GetString(r, "name") + " is now part of your herd!"));
                Gone(true);
            });
        }

        // ---- draw ----
        private void Draw()
        {
            var p = new Pixmap(W, H); u.P = p;
            u.Panel(0, 0, W, H, Palette.Paper, 0);
            p.RoundRect(1, 1, W - 2, 22, 2, Palette.Red);
            Font.Draw(p, Localization.Pick("Wildpferd zähmen", "Tame the wild horse"), 8, 7, Palette.White, 1, true, Col.Dark(Palette.Red, 0.4f));
            // Closing during the throws or the trust phase sets stage back to 0, so the horse
            // resumes galloping and can be clicked again. After a flight, or once the tame request
            // is sent, it removes the horse instead. The return skips presenting this frame.
            if (u.Close(W - 18, 5)) { if (stage < 3) stage = 0; else Gone(stage == 3); win.Hide(); return; }

            if (a != null)
            {
                // In the trust stage the preview shows Stand when the ears are forward and
                // HeadToss when they are pinned; in every other stage it shows Gallop.
                var h = HorseArt.Draw(a.Look, null,
                    stage == 2 && ears > 0.5f ? Anim.Stand : (stage == 2 ? Anim.HeadToss : Anim.Gallop),
                    a.AnimTime, a.Age, false);
                p.Draw(h, W - 112, 18, false, 1f);
            }
            Font.Wrap(p, msg ?? "", 8, 30, W - 120, Palette.Ink, 1, true);

            if (stage == 1)
            {
                float c = (float)(Math.Sin(ring) * 0.5 + 0.5);
                int bx = 10,by = 96, bw = W - 120;
                p.RoundRect(bx, by, bw, 14, 3, Palette.Ink);
                p.Rect(bx + 1, by + 1, bw - 2, 12, Col.Hex("E8C890"));
                float zone = 0.24f - hits * 0.04f;
                // The drawn width is zone*bw, which is twice Throw's half-width, so the green area
                // matches the hit test.
                p.Rect(bx + (int)(bw / 2 - zone * bw / 2), by + 1, (int)(zone * bw), 12, Palette.GreenL);
                int rx = bx + (int)(c * (bw - 6));
                p.RoundRect(rx, by - 3, 6, 20, 2, Palette.WoodD);
                Icons.Draw(p, "lasso", rx - 3, by - 16, 1, 0);
                Font.Draw(p, Localization.Pick("Treffer " + hits + "/3  ·  daneben " + miss + "/3", "Hits " + hits + "/3  ·  misses " + miss + "/3"),
                    10, 118, Palette.Muted, 1, false, 0);
                // The button is a second way to throw besides the space key.
                if (u.Button(10, 140, 140, 24, Localization.Pick("Lasso werfen!", "Throw lasso!"), Palette.Wood, true, "lasso", false)) Throw();
            }
            else if (stage == 2)
            {
                u.Bar(10, 96, 140, trust, Palette.Pink, null, "heart");
                Font.Draw(p, Localization.Pick("Vertrauen", "Trust"), 10, 106, Palette.Muted, 1, false, 0);
                u.Bar(10, 120, 140, stress, Palette.Red, null, "x");
                Font.Draw(p, Localization.Pick("Aufregung", "Stress"), 10, 130, Palette.Muted, 1, false, 0);
                Font.Draw(p, ears > 0.5f ? Localization.Pick("Ohren nach vorne – jetzt!", "Ears forward – now!")
                                         : Localization.Pick("Ohren angelegt – warte …", "Ears pinned – wait …"),
                    10, 82, ears > 0.5f ? Palette.GreenD : Palette.Red, 1, false, 0);
                long sugar = JsonReader.GetLong(JsonReader.GetDictionary(g.Player, "stock"), "sugar");
                // Enabled only with 3 or more sugar. Each good feed adds 0.22 trust, so starting
                // from 0.1 it takes five feeds (0.98, then clamped at 1), not counting talk.
                if (u.Button(10, 146, 92, 24, Localization.Pick("Zucker (" + sugar + ")", "Sugar (" + sugar + ")"), Palette.White, sugar >= 3, "sugar", false))
                {
                    // Feeding while the ears are pinned adds 0.35 stress, and Tick turns stress ≥ 1
                    // into a flight.
                    if (ears > 0.5f) { trust = Math.Min(1, trust + 0.22f); msg = Localization.Pick("Es nimmt den Zucker vorsichtig.", "It carefully takes the sugar."); }
                    else { stress += 0.35f; msg = Localization.Pick("Es erschrickt!", "It startles!"); }
                }
                // Disabled while a talk is still running, so talks cannot overlap.
                if (u.Button(106, 146, 92, 24, Localization.Pick("Ruhig reden", "Talk softly"), Palette.Teal, talk <= 0, null, false))
                { talk = 3; msg = Localization.Pick("Du sprichst leise mit ihm …", "You talk to it softly …"); }
                if (sugar < 3) Font.Draw(p, Localization.Pick("Du brauchst 3 Zuckerwürfel (Laden).", "You need 3 sugar cubes (shop)."), 10, 176, Palette.Red, 1, false, 0);
            }
            else if (stage == 4)
            {
                // Removes the horse and reports the flight.
                if (u.Button(10, 140, 140, 24, Localization.Pick("Schade …", "Too bad …"), Palette.WoodL, true, null, false)) Gone(false);
            }
            win.Clear();
            win.Blit(p, 0, 0, g.UiScale);
            // Redraws in place at the window's current position.
            win.Present(win.X, win.Y);
        }
    }
}
