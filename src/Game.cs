/*
 * Runs the companion. Run creates the single Game, and Start builds the tray icon and the menu,
 * card and yard windows and loads the tack definitions. After that a 15 ms timer calls Tick for
 * the rest of the process. Tick runs Net callbacks queued for the UI thread, rescans windows each
 * second and polls /state every 20 seconds. It then steps and renders every actor, the yard, the
 * wild horses, the menu, the card and the toasts. Refresh stores the server state and hands it to
 * SyncHerd, which keeps one Actor per horse id. Yard draws the trough, hay rack and droppings from
 * the player's data and sends clicks to the server through Do.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Maneside
{
    public sealed class Game
    {
        /// <summary>
        /// Set once by Run; other classes reach the game through it.
        /// </summary>
        public static Game Instance;
        /// <summary>
        /// Both stay null until the /tack call returns, so readers such as Do check for null first.
        /// </summary>
        public static Dictionary<string, object> TackDefs;
        public static Dictionary<string, object> RarityDefs;

        public Settings Set = Settings.Load();
        public Dictionary<string, object> State;                    // /state
        public List<Dictionary<string, object>> Horses = new List<Dictionary<string, object>>();
        public Dictionary<string, object> Player;
        /// <summary>
        /// Keyed by horse id, so one server horse maps to at most one on-screen actor, whether own
        /// or guest.
        /// </summary>
        public readonly Dictionary<int, Actor> Actors = new Dictionary<int, Actor>();

        public Menu Menu;
        public Card Card;
        public Yard Yard;
        public Wild Wild;

        public int Scale = 3;
        public int UiScale = 2;                                      // rendered UI pixels per native pixel
        public readonly Random Rnd = new Random();
        /// <summary>
        /// Screen x of the trough centre, recomputed every tick from the home monitor; Yard uses it
        /// for drawing and hit-testing.
        /// </summary>
        public float TroughX;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private double last;
        private double pollAt, scanAt;
        private NotifyIcon tray;
        /// <summary>
        /// Handles of every window this program creates, passed to Desk.ScanWindows; each window is
        /// added when it is made and removed when its actor goes.
        /// </summary>
        public readonly HashSet<IntPtr> Own = new HashSet<IntPtr>();
        private long lastNote;
        private LayerWindow toastWin;
        /// <summary>
        /// Seconds left for the current toast; at zero the next queued message is shown or the
        /// window hidden.
        /// </summary>
        private float toastT;
        private readonly Queue<string> toasts = new Queue<string>();

        public static void Run(string[] args)
        {
            Instance = new Game();
            Instance.Start();
            // A Windows Forms timer ticks on the UI thread, so Tick and everything it calls run on
            // the same thread as the windows.
            var t = new Timer { Interval = 15 };
            t.Tick += (s, e) => Instance.Tick();
            t.Start();
            // Runs the message loop with no main form; it ends only through Quit.
            Application.Run();
        }

        static readonly string Test = Environment.GetEnvironmentVariable("MANESIDE_TEST");
        private int lastTestStep = -1;

        /// <summary>
        /// Menu (tab, sub-tab) pairs visited one per test step, in this order.
        /// </summary>
        static readonly (int, int)[] TestTabs = {
            (0, 0),
            (1, 0), (1, 1), (1, 2), (1, 3), (1, 4), (1, 5),
            (2, 0), (2, 1), (2, 2), (2, 3), (2, 4), (2, 5),
            (3, 0), (3, 1), (4, 0) };

        void Start()
        {
            // Language, monitors and scale are set before the windows below are created.
            Localization.English = Set.Lang == "en";
            if (Environment.GetEnvironmentVariable("MANESIDE_HEADLESS") == "1") LayerWindow.Headless = true;
            Desk.Only = Set.Mon;
            Desk.ScanMonitors();
            ComputeScale();
            // The stored token must be loaded here, because the Token check further down decides
            // between showing the login menu and a first Refresh.
            Net.LoadToken();

            Menu = new Menu(this);
            Card = new Card(this);
            Yard = new Yard(this);
            Wild = new Wild(this);
            Own.Add(Menu.Win.Handle);
            Own.Add(Card.Win.Handle);
            Own.Add(Yard.Win.Handle);

            tray = new NotifyIcon
            {
                Text = "Maneside",
                Visible = true,
                Icon = TrayIcon()
            };
            var ms = new ContextMenuStrip();
            ms.Items.Add(Localization.Pick("Menü öffnen", "Open menu"), null, (s, e) => Menu.Show());
            ms.Items.Add(Localization.Pick("Pferde herholen", "Call horses"), null, (s, e) => CallHorses());
            ms.Items.Add(Localization.Pick("Beenden", "Quit"), null, (s, e) => Quit());
            tray.ContextMenuStrip = ms;
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Menu.Toggle(); };

            Net.Call("GET", "/tack", null, (r, err) =>
            {
                if (r != null)
                {
                    TackDefs = JsonReader.GetDictionary(r, "items");
                    RarityDefs = JsonReader.GetDictionary(r, "rar");
                    // Actors created before the definitions arrived are updated again so that they
                    // pick the definitions up.
                    foreach (var a in Actors.Values) a.Update(a.Data);
                }
            });
            if (Net.Token == null) Menu.Show();
            else Refresh(null);
            if (Test == null && !LayerWindow.Headless) Autostart(Set.Autostart);   // never dirty the dev's registry in tests
        }

        public void ComputeScale()
        {
            // Scale comes from the first scanned monitor, or 1080 when none was found. With 1080
            // rows, 1080/400 = 2.7 rounds to 3 and UiScale = max(2, 4/2) = 2. With 2160 rows, 5.4
            // rounds to 5 and UiScale = 3. A positive Scale in the settings overrides this.
            var p = Desk.Mons.Count > 0 ? Desk.Mons[0] : null;
            int h = p != null ? p.Bounds.Height : 1080;
            Scale = Set.Scale > 0 ? Set.Scale : Math.Max(2, (int)Math.Round(h / 400.0));
            UiScale = Math.Max(2, (Scale + 1) / 2);
        }

        public void Quit()
        {
            // Actor windows are disposed and the tray icon hidden before the exit, so the icon
            // does not stay in the notification area.
            foreach (var a in Actors.Values) a.Dispose();
            tray.Visible = false;
            tray.Dispose();
            Application.Exit();
            Environment.Exit(0);
        }

        // ------------------------------------------------------------- state

        public void Refresh(Action then = null)
        {
            // Without a token nothing is requested; the menu handles login.
            if (Net.Token == null) return;
            Net.Call("GET", "/state", null, (r, err) =>
            {
                // A 401 means the token was rejected, so it is dropped and the herd cleared. The
                // menu then opens for a new login.
                if (err == "401")
                {
                    Net.SaveToken(null); Player = null; ClearHerd(); Menu.Show();
                    return;
                }
                // On any other failure the previous State and herd are kept and only the error is
                // shown.
                if (r == null) { Menu.Error = err; return; }
                State = r;
                Player = JsonReader.GetDictionary(r, "me");
                Horses = JsonReader.GetList(r, "horses");
                if (JsonReader.GetString(Player, "lang") != Set.Lang)         // tell the server the chosen UI language
                    Net.Call("POST", "/lang", Net.NewDictionary("lang", Set.Lang), null);
                SyncHerd();
                Yard.Dirty = true; Menu.Dirty = true; Card.Dirty = true;

                // At most three unseen notes newer than lastNote are toasted, oldest id first.
                // Because lastNote then jumps to the highest id in the list, the others are not
                // toasted later. For example, with lastNote 0 and unseen ids 5 to 8, toasts show
                // 5, 6 and 7 and lastNote becomes 8.
                foreach (var n in JsonReader.GetList(r, "notes").Where(n => JsonReader.GetLong(n, "id") > lastNote && !JsonReader.GetBool(n, "seen")).OrderBy(n => JsonReader.GetLong(n, "id")).Take(3))
                    Toast(Localization.English ? JsonReader.GetString(n, "en") : JsonReader.GetString(n, "de"));
                long max = JsonReader.GetList(r, "notes").Select(n => JsonReader.GetLong(n, "id")).DefaultIfEmpty(0).Max();
                // /seen is posted only when a newer id shows up, not on every poll.
                if (max > lastNote) { lastNote = max; Net.Call("POST", "/seen", null, null); }
                // Runs only after a successful load, never on the 401 or error paths.
                then?.Invoke();
            });
        }

        void ClearHerd()
        {
            foreach (var a in Actors.Values) { Own.Remove(a.Win?.Handle ?? IntPtr.Zero); a.Dispose(); }
            Actors.Clear();
        }

        void SyncHerd()
        {
            var want = new Dictionary<int, (Dictionary<string, object> d, bool g)>();
            // Own horses that carry a visiting key are left out. Guests are added afterwards, so a
            // guest entry with the same id replaces the own one.
            foreach (var h in Horses) if (!JsonReader.Has(h, "visiting")) want[(int)JsonReader.GetLong(h, "id")] = (h, false);
            foreach (var g in JsonReader.GetList(State, "guests")) want[(int)JsonReader.GetLong(g, "id")] = (g, true);

            // Keys are copied with ToList because entries are removed while looping. The window
            // handle leaves Own together with the actor.
            foreach (var id in Actors.Keys.ToList())
                if (!want.ContainsKey(id)) { Own.Remove(Actors[id].Win?.Handle ?? IntPtr.Zero); Actors[id].Dispose(); Actors.Remove(id); }

            // new arrivals are placed on the home monitor
            var home = HomeMon();
            foreach (var kv in want)
            {
                // An existing actor keeps its position and only takes the new data and guest flag.
                if (Actors.TryGetValue(kv.Key, out var a)) { a.Update(kv.Value.d); a.Guest = kv.Value.g; continue; }
                a = new Actor(kv.Value.d, Scale, Rnd) { Guest = kv.Value.g };
                // Spawn x falls between 140 Scale pixels from the left edge and a random span of
                // at least 100 pixels. With a 1920-wide work area and Scale 3, that is left + 420
                // plus up to 1020 pixels.
                a.X = home.Work.Left + 140 * Scale + (float)Rnd.NextDouble() * Math.Max(100, home.Work.Width - 300 * Scale);
                a.Y = home.Work.Bottom;
                a.Face = Rnd.Next(2) == 0 ? 1 : -1;
                int id = kv.Key;
                // The handlers capture the id rather than the actor and look it up at event time,
                // so they always act on the actor currently stored under that id. If the id is
                // gone, Card.Open gets null.
                a.Win.MouseDown += (x, y) => Card.Open(Actors.TryGetValue(id, out var b) ? b : null);
                a.Win.MouseMove += (x, y) => { if (Actors.TryGetValue(id, out var b)) b.Hover = true; };
                a.Win.MouseLeave += () => { if (Actors.TryGetValue(id, out var b)) b.Hover = false; };
                Actors[kv.Key] = a;
                Own.Add(a.Win.Handle);
            }

            // foals walk alongside their dam
            foreach (var a in Actors.Values)
            {
                // Reset each sync so that a foal whose dam has left, or who has turned three,
                // stops following.
                a.Mother = null;
                var h = Horses.FirstOrDefault(x => JsonReader.GetLong(x, "id") == a.Id);
                // Only own horses younger than 3 are looked up, because guests are not in Horses;
                // the dam must also have an actor on screen.
                if (h != null && JsonReader.GetFloat(h, "age") < 3)
                {
                    int d = (int)JsonReader.GetLong(h, "dam");
                    if (d > 0 && Actors.TryGetValue(d, out var m)) a.Mother = m;
                }
            }
        }

        public Monitor HomeMon()
        {
            if (Desk.Mons.Count > 0) return Desk.Mons[0];
            // Falls back to the primary screen when the monitor scan found nothing.
            return new Monitor { Bounds = Screen.PrimaryScreen.Bounds, Work = Screen.PrimaryScreen.WorkingArea };
        }

        void CallHorses()
        {
            var c = Cursor.Position;
            var m = Desk.MonAt(c.X, c.Y);
            foreach (var a in Actors.Values)
            {
                // Horses with Wild set are skipped. The others land within 150 pixels either side
                // of the cursor, on the bottom edge of the monitor under it.
                if (a.Wild) continue;
                a.X = c.X + (float)(Rnd.NextDouble() - 0.5) * 300f;
                a.Y = m.Work.Bottom;
                a.Act(Anim.Whinny, 1.8f);
            }
        }

        // --------------------------------------------------------------- tick

        void Tick()
        {
            double now = clock.Elapsed.TotalSeconds;
            // Runs before dt is computed so that test steps follow wall-clock time.
            TestStep(now);
            // dt is capped at 0.1 s so a stalled tick does not make actors jump.
            float dt = (float)Math.Min(0.1, now - last);
            last = now;

            // Callbacks from Net are run here on the UI thread. Each has its own try, so one
            // failing callback does not block the others or the frame.
            while (Net.Ui.TryDequeue(out var u))
                try { u(); } catch (Exception ex) { Log(ex); }

            try
            {
                if (now > scanAt) { scanAt = now + 1; Desk.ScanWindows(Own); }
                // pollAt starts at 0, so the first tick polls at once and then every 20 seconds.
                if (now > pollAt) { pollAt = now + 20; Refresh(); }

                // && binds tighter than ||: everything hides while a fullscreen window is showing
                // video, or while not logged in.
                bool hide = Desk.FullscreenWin != IntPtr.Zero && Desk.FullscreenVideo || !LoggedIn;

                var home = HomeMon();
                TroughX = home.Work.Left + 96 * Scale;

                foreach (var a in Actors.Values) { a.Step(this, dt); a.Render(hide); }
                Yard.Update(dt, hide);
                Wild.Update(dt, now, hide);
                Menu.Update(dt);
                Card.Update(dt);
                UpdateToast(dt);
            }
            catch (Exception ex) { Log(ex); }
        }

        void TestStep(double now)
        {
            if (Test == null) return;
            // One test step every 2.5 seconds. Step 1 logs in with the two colon-separated parts
            // of MANESIDE_TEST. Step 3 posts /gentest and also opens tab (0,0). The next steps
            // walk TestTabs. Then one step opens the first actor's card and one dumps sprite PNGs,
            // and the step after that quits.
            int step = (int)(now / 2.5);
            // Each step acts only once, on the first tick that reaches it.
            if (step == lastTestStep) return;
            lastTestStep = step;

            if (step == 1)
            {
                var parts = Test.Split(':');
                Menu.TestGo(0, 0, parts[0], parts[1]);
                return;
            }
            if (step == 3)
                Do("/gentest", Net.NewDictionary("horse", Horses.Count > 0 ? JsonReader.GetLong(Horses[0], "id") : 0L));

            int tab = step - 3;
            if (tab >= 0 && tab < TestTabs.Length)
            {
                Menu.TestGo(TestTabs[tab].Item1, TestTabs[tab].Item2, null, null);
                return;
            }
            if (tab == TestTabs.Length)
            {
                var first = Actors.Values.FirstOrDefault();
                if (first != null) Card.Open(first);
                return;
            }
            if (tab == TestTabs.Length + 1)
            {
                string dir = Environment.GetEnvironmentVariable("MANESIDE_DUMP");
                int i = 0;
                foreach (var a in Actors.Values)
                {
                    // Writes four poses per actor into the MANESIDE_DUMP folder, named by actor
                    // index and animation.
                    foreach (var anim in new[] { Anim.Walk, Anim.Graze, Anim.Gallop, Anim.Lie })
                        HorseArt.Draw(a.Look, a.Tack, anim, 0.3f, a.Age, false)
                            .SavePng(Path.Combine(dir, $"actor{i}_{anim}.png"), 3);
                    i++;
                }
                Yard.Dirty = true;
            }
            if (tab > TestTabs.Length + 1) Quit();
        }

        public static void Log(Exception ex)
        {
            // Write failures are swallowed so that logging can never throw back into Tick.
            try
            {
                File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Maneside", "fehler.log"), DateTime.Now + " " + ex + "\n");
            }
            catch { }
        }

        // ------------------------------------------------------------- toasts

        public void Toast(string s) => toasts.Enqueue(s);

        void UpdateToast(float dt)
        {
            // Created lazily on the first update and registered in Own like the other program
            // windows.
            if (toastWin == null) { toastWin = new LayerWindow(10, 10, clickThrough: false, activatable: false, taskbar: false); Own.Add(toastWin.Handle); }
            toastT -= dt;
            if (toastT <= 0 && toasts.Count > 0)
            {
                var s = toasts.Dequeue();
                int w = 230;
                var p = new Pixmap(w, 10);
                // The first Wrap call, on a throwaway 10-row pixmap, serves only for the text
                // height it returns. The real pixmap is then sized to that height plus 16, at
                // least 30 rows, and the text is drawn into it for real.
                int h = Font.Wrap(p, s, 0, 0, w - 34, 0, 1, false) + 16;
                p = new Pixmap(w, Math.Max(30, h));
                var ui = new Widgets { P = p };
                ui.Panel(0, 0, w, p.H, Palette.Paper, 0);
                Icons.Draw(p, "horse", 6, 7, 1, 0);
                Font.Wrap(p, s, 24, 8, w - 32, Palette.Ink, 1, true);
                var mon = HomeMon();
                // The toast is drawn at native size and scaled by UiScale when blitted. It is
                // placed 16 pixels in from the bottom-right corner of the home monitor's work
                // area.
                toastWin.Resize(w * UiScale, p.H * UiScale);
                toastWin.Clear();
                toastWin.Blit(p, 0, 0, UiScale);
                toastWin.Present(mon.Work.Right - w * UiScale - 16, mon.Work.Bottom - p.H * UiScale - 16);
                toastWin.Show();
                toastWin.Topmost();
                // Each toast stays 5.5 seconds; queued toasts follow one after another.
                toastT = 5.5f;
            }
            else if (toastT <= 0 && toastWin.Visible) toastWin.Hide();
        }

        // ------------------------------------------------------------- utils

        Icon TrayIcon()
        {
            var p = new Pixmap(16, 16);
            Icons.Draw(p, "horse", 2, 2, 1, 0);
            // The 16×16 sprite is converted to a bitmap with scale factor 2 before the icon handle
            // is taken.
            using (var bmp = p.ToBitmap(2))
                return Icon.FromHandle(bmp.GetHicon());
        }

        void Autostart(bool on)
        {
            try
            {
                // Writes the quoted executable path under the current user's Run key. Turning it
                // off deletes the value, and the false argument means no exception when the value
                // is absent. Any registry error is ignored.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (on) k.SetValue("Maneside", "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue("Maneside", false);
                }
            }
            catch { }
        }

        public void ApplySettings()
        {
            Set.Save();
            Localization.English = Set.Lang == "en";
            Desk.Only = Set.Mon;
            // Monitors are rescanned before ComputeScale, because the scale depends on the first
            // monitor's height; the actors and windows are rescaled after that.
            Desk.ScanMonitors();
            ComputeScale();
            foreach (var a in Actors.Values) a.Rescale(Scale);
            Yard.Dirty = true;
            Menu.Rescale(); Card.Rescale();
            Autostart(Set.Autostart);
            // The server is told the language only when logged in, since the call needs a token
            // and a player.
            if (LoggedIn) Net.Call("POST", "/lang", Net.NewDictionary("lang", Set.Lang), null);
        }

        public void Do(string path, Dictionary<string, object> body = null, Action<Dictionary<string, object>> ok = null)
        {
            Net.Call("POST", path, body, (r, err) =>
            {
                // A 401 logs out as in Refresh. Other errors are toasted and also shown in the
                // menu.
                if (r == null) { if (err == "401") { Net.SaveToken(null); Player = null; ClearHerd(); Menu.Show(); } else { Toast(err); Menu.Error = err; } return; }
                ok?.Invoke(r);
                // A string found value names a tack item; its localized name is toasted when the
                // definitions are loaded and contain it.
                if (r.TryGetValue("found", out var f) && f is string tk && TackDefs != null)
                {
                    var def = JsonReader.GetDictionary(TackDefs, tk);
                    if (def != null) Toast(Localization.Pick("Gefunden: ", "Found: ") + (Localization.English ? JsonReader.GetString(def, "en") : JsonReader.GetString(def, "de")) + "!");
                }
                // Every successful action is followed by a full refresh, so the herd and yard show
                // the new server state.
                Refresh();
            });
        }

        public bool LoggedIn => Net.Token != null && Player != null;

        public object Trough => State;
    }

    /// <summary>The water trough and hay rack, plus dung.</summary>
    public sealed class Yard
    {
        /// <summary>
        /// w is the native width the window was last sized to, and h is the fixed strip height in
        /// native pixels. poops holds native x positions of droppings. lastCount is the last server
        /// count handled, and -1 marks the first load.
        /// </summary>
        private readonly Game g;
        public LayerWindow Win;
        public bool Dirty = true;
        private int w, h = 40;
        private float waterAnim;
        private readonly List<float> poops = new List<float>();
        private int lastCount = -1;

        public Yard(Game gm)
        {
            g = gm;
            // The window is not topmost; Update raises it once whenever it is shown again.
            Win = new LayerWindow(10, 10, clickThrough: false, activatable: false, taskbar: false) { Cursor = LayerWindow.Hand };
            // Mouse positions are divided by Scale so that hit tests work in native pixels.
            Win.MouseDown += (x, y) => Click(x / g.Scale, y / g.Scale);
        }

        void Click(int x, int y)
        {
            var mon = g.HomeMon();
            // A click within 16 native pixels of the trough centre counts as the trough; the
            // trough is drawn from cx-15 to cx+14.
            float cx = (g.TroughX - mon.Work.Left) / g.Scale;
            // refill the trough
            if (Math.Abs(x - cx) < 16)
            {
                g.Do("/trough", null, r => g.Toast(Localization.Pick("Der Wassertrog ist wieder voll.", "The water trough is full again.")));
                // Forces redraws for the next second through the waterAnim check in Update.
                waterAnim = 1;
                return;
            }
            // muck a poop
            for (int i = 0; i < poops.Count; i++)
                if (Math.Abs(x - poops[i]) < 7 && y > h - 12)
                {
                    // The dropping is removed locally before the server confirms, so it disappears
                    // at once.
                    poops.RemoveAt(i); Dirty = true;
                    g.Do("/muck", Net.NewDictionary("n", 1));
                    return;
                }
        }

        /// <param name="hide">true while a fullscreen video plays or we are logged out</param>
        public void Update(float dt, bool hide)
        {
            if (hide || g.Player == null) { Win.Hide(); return; }
            var mon = g.HomeMon();
            // This local w is the current width; the field this.w holds the width the window was
            // last sized to.
            int w = mon.Work.Width / g.Scale;

            // spawn poops where actual horses get dropped — wherever the herd is just now
            int n = (int)JsonReader.GetLong(g.Player, "poops");
            if (n != lastCount)
            {
                while (poops.Count < n)
                {
                    // Default x lies between 40 and w-40.
                    float x = 40 + (float)g.Rnd.NextDouble() * (w - 80);
                    var loc = g.Actors.Values.Where(a => !a.Guest).ToList();
                    if (loc.Count > 0 && lastCount >= 0)        // not on first load: don't strew dung for past sins
                    {
                        var dropper = loc[g.Rnd.Next(loc.Count)];
                        // On later changes the dropping lands behind a random own horse. With X =
                        // left+600, Scale 3 and Face 1, that gives 600/3 - 14 = 186.
                        x = (dropper.X - mon.Work.Left) / g.Scale - 14 * dropper.Face;
                    }
                    // Clamped to stay at least 8 pixels from either edge.
                    poops.Add(Math.Max(8, Math.Min(w - 8, x)));
                }
                while (poops.Count > n) poops.RemoveAt(poops.Count - 1);
                lastCount = n;
                Dirty = true;
            }
            waterAnim = Math.Max(0, waterAnim - dt);

            // trough and hay don't change with the clock — don't redraw them
            if (!Dirty && Win.Visible && waterAnim <= 0) return;
            Dirty = false;

            // The window is resized only when the monitor width changes.
            if (w != this.w) { this.w = w; Win.Resize(w * g.Scale, h * g.Scale); }
            var lp = new Pixmap(w, h);

            // water trough
            float cx = (g.TroughX - mon.Work.Left) / g.Scale;
            int lvl = (int)JsonReader.GetLong(g.Player, "trough");
            DrawTrough(lp, (int)cx, h - 1, lvl / 100f);

            // hay rack left of it
            int stock = (int)JsonReader.GetLong(JsonReader.GetDictionary(g.Player, "stock"), "hay");
            DrawHay(lp, (int)cx - 40, h - 1, stock);

            foreach (var p in poops) DrawPoop(lp, (int)p, h - 1);

            Win.Clear();
            Win.Blit(lp, 0, 0, g.Scale);
            // Adding one Scale lowers the strip by one native row. With h 40 and Scale 3, the top
            // sits 117 pixels above the work-area bottom.
            Win.Present(mon.Work.Left, mon.Work.Bottom - h * g.Scale + g.Scale);
            if (!Win.Visible) { Win.Show(); Win.Topmost(); }
        }

        static void DrawTrough(Pixmap p, int cx, int gy, float lvl)
        {
            uint wood = Col.Hex("7A4E2E"), rim = Col.Hex("A0683E"), dark = Col.Hex("4A2E1A");
            // trough shape
            p.Rect(cx - 15, gy - 10, 30, 9, wood);
            p.HLine(cx - 15, cx + 14, gy - 10, rim);
            p.Rect(cx - 13, gy - 9, 26, 5, Col.Hex("3A2A1E")); // inside
            if (lvl > 0.02f)
            {
                // A full trough (100) puts the surface at gy-9 and fills 5 rows; at 50 it sits at
                // gy-7 with 3 rows. Below 2 % no water is drawn.
                int waterY = gy - 5 - (int)(lvl * 4f);
                p.Rect(cx - 13, waterY, 26, gy - 4 - waterY, Col.Hex("4A90C8"));
                p.HLine(cx - 12, cx + 11, waterY, Col.Hex("9AD0F0"));
            }
            // legs
            p.Rect(cx - 15, gy - 2, 3, 3, dark);
            p.Rect(cx + 12, gy - 2, 3, 3, dark);
            p.VLine(cx - 6, gy - 10, gy - 2, dark);
            p.VLine(cx + 6, gy - 10, gy - 2, dark);
            // tap
            p.Rect(cx + 15, gy - 22, 4, 21, Col.Hex("5A6A7A"));
            p.Rect(cx + 13, gy - 22, 8, 3, Col.Hex("6E7E8E"));
            p.Line(cx + 19, gy - 20, cx + 24, gy - 25, Col.Hex("3E4A56"));
            p.Rect(cx + 11, gy - 17, 4, 2, Col.Hex("6E7E8E"));
            p.Outline(Col.Hex("2B1D16"), 120);
            // A warning mark appears when the level is below a quarter.
            if (lvl < 0.25f) Font.Draw(p, "!", cx - 1, gy - 26, Col.Hex("C2493F"), 1, false, 0);
        }

        static void DrawHay(Pixmap p, int cx, int gy, int stock)
        {
            uint frame = Col.Hex("7A4E2E");
            p.Rect(cx - 11, gy - 18, 2, 18, frame);
            p.Rect(cx + 9, gy - 18, 2, 18, frame);
            // hay strands when stocked
            if (stock > 0)
                for (int i = 0; i < 40; i++)
                {
                    // The modular offsets give the same fixed pattern of 40 strands every time,
                    // inside the 18×12 area between the posts.
                    int x = cx - 9 + (i * 7) % 18, y = gy - 16 + (i * 5) % 12;
                    p.Set(x, y, i % 3 == 0 ? Col.Hex("B8922E") : Col.Hex("E8C860"));
                    p.Set(x + 1, y, Col.Hex("D8B050"));
                }
            // bars
            for (int i = 0; i < 5; i++) p.VLine(cx - 8 + i * 4, gy - 17, gy - 5, Col.Hex("5A3A22"));
            p.HLine(cx - 11, cx + 10, gy - 18, Col.Hex("A0683E"));
            p.HLine(cx - 11, cx + 10, gy - 5, frame);
        }

        static void DrawPoop(Pixmap p, int x, int gy)
        {
            uint d = Col.Hex("6A4A2A"), sh = Col.Hex("4A321C"), sc = Col.Hex("8A6A40");
            p.Ellipse(x - 2, gy - 2, 2.2f, 1.8f, d);
            p.Ellipse(x + 2, gy - 2, 2.2f, 1.8f, sh);
            p.Ellipse(x, gy - 4, 2.0f, 1.7f, d);
            p.Set(x - 1, gy - 5, sc); p.Set(x - 3, gy - 3, sc);
        }
    }
}
