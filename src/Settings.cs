/*
 * The player's local choices, kept as name=value lines in settings.txt under the user's
 * ApplicationData folder (Maneside): language, monitor, horse size, autostart and the game
 * server's address. Load gives the defaults when there is no file or a line cannot be read.
 */
using System;
using System.Globalization;
using System.IO;

namespace Maneside
{
    public sealed class Settings
    {
        public const string DefaultServer = "https://ranch-game.example";
        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Maneside");
        static string FilePath => Path.Combine(Folder, "settings.txt");

        public string Lang = "de";
        /// <summary>0 is the main screen, n is monitor n.</summary>
        public int Mon;
        /// <summary>0 picks the scale from the monitor height.</summary>
        public int Scale;
        public bool Autostart;
        public string Server = DefaultServer;

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    int i = line.IndexOf('=');
                    if (i < 1) continue;
                    string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                    if (k == "lang" && (v == "de" || v == "en")) s.Lang = v;
                    else if (k == "mon") int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Mon);
                    else if (k == "scale") int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Scale);
                    else if (k == "autostart") s.Autostart = v == "1" || v == "true";
                    else if (k == "server" && v.Length > 0) s.Server = v;
                }
            }
            catch (Exception ex) { Game.Log(ex); }
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllLines(FilePath, new[] {
                    "lang=" + Lang, "mon=" + Mon.ToString(CultureInfo.InvariantCulture), "scale=" + Scale.ToString(CultureInfo.InvariantCulture),
                    "autostart=" + (Autostart ? "1" : "0"), "server=" + Server });
            }
            catch (Exception ex) { Game.Log(ex); }
        }
    }

    /// <summary>
    /// Picks the German or English text; English follows Settings.Lang.
    /// </summary>
    public static class Localization
    {
        public static bool English;

        public static string Pick(string de, string en) => English ? en : de;

        /// <summary>
        /// Picks from a server text given as { "de": …, "en": … }; "" for null.
        /// </summary>
        public static string PickText(System.Collections.Generic.Dictionary<string, object> d) =>
            JsonReader.GetString(d, English ? "en" : "de");
    }
}
