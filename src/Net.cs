/*
 * Talks JSON over HTTP to the game server. Call sends the request on a pool thread, so the UI
 * thread never waits, and queues the callback on Ui, which Game.Tick drains on the UI thread. GET
 * parameters go into the query string and POST bodies are sent as a JSON object. The session
 * token rides along in the Authorization header; it is kept in a file under the user's
 * ApplicationData folder so the next start is still logged in. A 401 reply reaches the callback
 * as the error "401"; every other failure as a readable text, the server's own message when it
 * sends one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Maneside
{
    public static class Net
    {
        /// <summary>
        /// Callbacks waiting for the UI thread; Game.Tick runs them in order.
        /// </summary>
        public static readonly ConcurrentQueue<Action> Ui = new ConcurrentQueue<Action>();
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public static string Token;
        static int busy;
        /// <summary>
        /// Calls sent and not yet answered.
        /// </summary>
        public static int Busy => busy;

        static string TokenFile => Path.Combine(Settings.Folder, "token");

        public static void LoadToken()
        {
            try { Token = File.Exists(TokenFile) ? File.ReadAllText(TokenFile).Trim() : null; }
            catch { Token = null; }
            if (Token == "") Token = null;
        }

        /// <summary>
        /// Keeps the token for this run and the next; null logs out and deletes the file.
        /// </summary>
        public static void SaveToken(string token)
        {
            Token = string.IsNullOrEmpty(token) ? null : token;
            try
            {
                if (Token == null) { if (File.Exists(TokenFile)) File.Delete(TokenFile); }
                else { Directory.CreateDirectory(Settings.Folder); File.WriteAllText(TokenFile, Token); }
            }
            catch (Exception ex) { Game.Log(ex); }
        }

        /// <summary>
        /// Builds a body from alternating keys and values: NewDictionary("id", 5, "name", "Bella").
        /// </summary>
        public static Dictionary<string, object> NewDictionary(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        public static void Call(string method, string path, Dictionary<string, object> body, Action<Dictionary<string, object>, string> done)
        {
            // Address and token are read now, so a logout right after a call does not change it.
            string url = Game.Instance?.Set?.Server ?? Settings.DefaultServer, token = Token;
            url = url.TrimEnd('/') + path;
            if (method == "GET" && body != null && body.Count > 0)
                url += "?" + string.Join("&", body.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? "")));
            Interlocked.Increment(ref busy);
            Task.Run(() =>
            {
                Dictionary<string, object> r = null; string err = null;
                try { r = Send(method, url, method == "GET" ? null : Json.Serialize(body ?? new Dictionary<string, object>()), token); }
                catch (Exception ex) { err = ex.Message; }
                Interlocked.Decrement(ref busy);
                if (done != null) Ui.Enqueue(() => done(r, err));
            });
        }

        static Dictionary<string, object> Send(string method, string url, string json, string token)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 15000;
            req.Accept = "application/json";
            if (token != null) req.Headers["Authorization"] = "Bearer " + token;
            if (json != null)
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                req.ContentType = "application/json; charset=utf-8";
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return Parse(Read(resp)) ?? new Dictionary<string, object>();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse bad)
            {
                // The server's own message is preferred; a 401 is passed on as "401" so callers can
                // log out.
                if (bad.StatusCode == HttpStatusCode.Unauthorized) throw new Exception("401");
                string text = Read(bad), msg = null;
                try { msg = JsonReader.GetString(Parse(text), "error"); } catch { }
                throw new Exception(!string.IsNullOrEmpty(msg) ? msg : (int)bad.StatusCode + " " + bad.StatusDescription);
            }
        }

        static string Read(HttpWebResponse resp)
        {
            using (resp)
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
        }

        static Dictionary<string, object> Parse(string text) =>
            string.IsNullOrWhiteSpace(text) ? null : Json.DeserializeObject(text) as Dictionary<string, object>;
    }

    /// <summary>
    /// Reads values out of parsed JSON dictionaries. Every getter accepts a null dictionary or a
    /// missing key and then gives "", 0, false, null or an empty list, so results can be passed
    /// straight on. Numbers may arrive as int, long, decimal or double.
    /// </summary>
    public static class JsonReader
    {
        static object Get(object d, string k) => d is Dictionary<string, object> m && k != null && m.TryGetValue(k, out var v) ? v : null;

        public static bool Has(object d, string k) => Get(d, k) != null;

        public static string GetString(object d, string k)
        {
            var v = Get(d, k);
            return v == null ? "" : v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static long GetLong(object d, string k)
        {
            var v = Get(d, k);
            try
            {
                if (v is string s) return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
                return v == null || v is bool ? 0 : (long)Math.Round(Convert.ToDouble(v, CultureInfo.InvariantCulture));
            }
            catch { return 0; }
        }

        public static float GetFloat(object d, string k)
        {
            var v = Get(d, k);
            try
            {
                if (v is string s) return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0;
                return v == null || v is bool ? 0 : Convert.ToSingle(v, CultureInfo.InvariantCulture);
            }
            catch { return 0; }
        }

        public static bool GetBool(object d, string k)
        {
            var v = Get(d, k);
            return v is bool b ? b : v != null && !(v is string) && GetLong(d, k) != 0;
        }

        public static Dictionary<string, object> GetDictionary(object d, string k) => Get(d, k) as Dictionary<string, object>;

        public static List<Dictionary<string, object>> GetList(object d, string k) =>
            Get(d, k) is System.Collections.IEnumerable e && !(e is string) && !(e is Dictionary<string, object>)
                ? e.OfType<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
    }
}
