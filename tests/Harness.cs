/*
 * Test harness: runs the program's own classes as Game joins them, headless, against the
 * stand-in game server (stubs/server.py, started once on a free port on 127.0.0.1). All UI work
 * runs on one STA thread; Pump drives Game.Tick as the program's timer does, until a condition
 * holds. Clicks go through LayerWindow's window procedure as mouse messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Maneside;
using Xunit;

namespace Maneside.Tests
{
    public static class H
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static Process server;
        static int port;
        static int names;

        public static string Url => "http://127.0.0.1:" + port;

        static H()
        {
            var t = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            string dir = Path.GetDirectoryName(Path.GetFullPath(typeof(H).Assembly.Location));
            while (!File.Exists(Path.Combine(dir, "stubs", "server.py"))) dir = Path.GetDirectoryName(dir);
            server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(dir, "stubs", "server.py")}\" {port}") { UseShellExecute = false });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { server.Kill(); } catch { } };
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new TcpClient("127.0.0.1", port)) break; } catch { Thread.Sleep(100); }
            }
        }

        /// <summary>Runs the action on the UI thread and waits for it, passing on its failure.</summary>
        public static void Ui(Action a)
        {
            Exception err = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() => { try { a(); } catch (Exception ex) { err = ex; } finally { done.Set(); } });
                done.Wait();
            }
            if (err != null) throw new Exception(err.Message, err);
        }

        public static string NewName() => "t" + Process.GetCurrentProcess().Id % 10000 + "_" + Interlocked.Increment(ref names);

        /// <summary>
        /// A fresh Game started as Game.Run starts it, with settings pointing at the stand-in;
        /// extra lines go into settings.txt. With a name, the login page registers that account
        /// and the first state arrives. Call on the UI thread.
        /// </summary>
        public static Game Start(string name = null, params string[] settings)
        {
            LayerWindow.Headless = true;
            while (Net.Ui.TryDequeue(out _)) { }
            Net.SaveToken(null);
            Directory.CreateDirectory(Settings.Folder);
            var lines = new List<string>(settings) { "server=" + Url };
            File.WriteAllLines(Path.Combine(Settings.Folder, "settings.txt"), lines);
            File.Delete(Path.Combine(Settings.Folder, "fehler.log"));
            var g = new Game();
            Game.Instance = g;
            Call(g, "Start");
            if (name != null)
            {
                g.Menu.TestGo(0, 0, name, "pass");
                Pump(g, () => g.LoggedIn && g.Horses.Count > 0);
            }
            return g;
        }

        /// <summary>Ticks the game as its 15 ms timer does until the condition holds.</summary>
        public static void Pump(Game g, Func<bool> until, double seconds = 10)
        {
            var sw = Stopwatch.StartNew();
            while (!until())
            {
                if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not reached; " + Log());
                Tick(g);
            }
        }

        /// <summary>Ticks for the given time, so that answers to calls sent meanwhile arrive.</summary>
        public static void Wait(Game g, double seconds)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds) Tick(g);
        }

        /// <summary>Ticks until no call is in flight and every callback has run.</summary>
        public static void Settle(Game g)
        {
            // Net lowers Busy just before it queues the callback, so the check is made twice,
            // a tick apart, to catch a callback that sends the next call.
            for (int i = 0; i < 2; i++)
            {
                Tick(g);
                Pump(g, () => Net.Busy == 0 && Net.Ui.IsEmpty);
            }
            Tick(g);
        }

        public static void Tick(Game g)
        {
            Call(g, "Tick");
            Application.DoEvents();
            Thread.Sleep(15);
        }

        /// <summary>A left click at window pixel (x, y), sent as the window's mouse messages.</summary>
        public static void Click(LayerWindow w, int x, int y)
        {
            Send(w, 0x0201, x, y);
            Send(w, 0x0202, x, y);
        }

        /// <summary>A click at logical menu coordinates, scaled by UiScale as the window is.</summary>
        public static void ClickMenu(Game g, int x, int y) => Click(g.Menu.Win, x * g.UiScale + g.UiScale / 2, y * g.UiScale + g.UiScale / 2);

        /// <summary>Types the text into the focused field, one WM_CHAR per character.</summary>
        public static void Type(LayerWindow w, string text)
        {
            foreach (char c in text) Send(w, 0x0102, 0, 0, c);
        }

        public static void Send(LayerWindow w, int msg, int x, int y, int wparam = 0)
        {
            var m = Message.Create(w.Handle, msg, (IntPtr)wparam, (IntPtr)((y & 0xFFFF) << 16 | (x & 0xFFFF)));
            typeof(LayerWindow).GetMethod("WndProc", Any).Invoke(w, new object[] { m });
        }

        public static object Call(object o, string method, params object[] args) =>
            o.GetType().GetMethod(method, Any).Invoke(o, args);

        public static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Any).GetValue(o);

        public static void Set(object o, string field, object v) => o.GetType().GetField(field, Any).SetValue(o, v);

        /// <summary>Disposes the windows and the tray icon of a test's game.</summary>
        public static void Stop(Game g)
        {
            foreach (var a in g.Actors.Values) a.Dispose();
            g.Actors.Clear();
            var tray = Get<NotifyIcon>(g, "tray");
            tray.Visible = false; tray.Dispose();
            g.Menu.Win.Dispose(); g.Card.Win.Dispose(); g.Yard.Win.Dispose();
            Net.SaveToken(null);
        }

        public static string Log()
        {
            var f = Path.Combine(Settings.Folder, "fehler.log");
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        /// <summary>
        /// Calls the stand-in server directly, as another player would, with the given token.
        /// </summary>
        public static Dictionary<string, object> Api(string method, string path, Dictionary<string, object> body = null, string token = null)
        {
            var req = (HttpWebRequest)WebRequest.Create(Url + path);
            req.Method = method;
            if (token != null) req.Headers["Authorization"] = "Bearer " + token;
            if (method != "GET")
            {
                var b = Encoding.UTF8.GetBytes(Net.Json.Serialize(body ?? new Dictionary<string, object>()));
                req.ContentType = "application/json";
                using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            using (var r = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                return (Dictionary<string, object>)Net.Json.DeserializeObject(sr.ReadToEnd());
        }

        /// <summary>Runs a whole test on the UI thread with a fresh game, stopping it afterwards.</summary>
        public static void Run(string name, Action<Game> test, params string[] settings)
        {
            Ui(() =>
            {
                var g = Start(name, settings);
                try
                {
                    test(g);
                    Assert.Equal("", Log());
                }
                finally { Stop(g); }
            });
        }
    }
}
