/*
 * Holds the launcher's UI strings for German, English and Romanian and picks which language to
 * show. Get looks up texts through the Lang field, falling back to English and then to the key
 * itself. Apply merges language files into the built-in table and rebuilds the Languages list, and
 * LoadCache feeds it from JSON that SaveCache wrote to the user's application-data folder.
 * DetectLanguage derives a two-letter code from the Windows locale or the LANG variable, and Size
 * formats byte counts for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace MelriVex
{
    public static class Strings
    {
        public static void Apply(List<LangInfo> index, Dictionary<string, Dictionary<string, string>> texts)
        {
            // With a null or empty index nothing is merged at all, so the texts are ignored too.
            if (index == null || index.Count == 0) return;
            foreach (var (code, map) in texts)
            {
                if (map == null || map.Count == 0) continue;
                // Entries are merged into any existing table rather than replacing it, so built-in
                // keys missing from a downloaded map keep their values.
                if (!T.TryGetValue(code, out var target)) T[code] = target = new Dictionary<string, string>();
                // Empty values are skipped, so a blank translation never overwrites a usable
                // string.
                foreach (var (k, v) in map)
                    if (!string.IsNullOrEmpty(v)) target[k] = v;
            }
            // Only index entries whose code now has a table in T become selectable; a blank name
            // falls back to the upper-cased code, e.g. "fr" shows as "FR".
            var langs = index.Where(l => !string.IsNullOrWhiteSpace(l.code) && T.ContainsKey(l.code))
                .Select(l => (l.code, string.IsNullOrWhiteSpace(l.name) ? l.code.ToUpperInvariant() : l.name))
                .ToList();
            // If no entry qualifies, the built-in Languages list is left as it was.
            if (langs.Count > 0) Languages = langs;
        }

        private static string CacheDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelriVex", "lang");

        public static void SaveCache(List<LangInfo> index, Dictionary<string, Dictionary<string, string>> texts)
        {
            try
            {
                // Any I/O or serialization error is swallowed, so a failed save leaves the
                // launcher running without a cache.
                Directory.CreateDirectory(CacheDir);
                File.WriteAllText(Path.Combine(CacheDir, "index.json"), JsonSerializer.Serialize(index));
                foreach (var (code, map) in texts)
                    File.WriteAllText(Path.Combine(CacheDir, code + ".json"), JsonSerializer.Serialize(map));
            }
            catch { }
        }
        public static void LoadCache()
        {
            try
            {
                string idx = Path.Combine(CacheDir, "index.json");
                if (!File.Exists(idx)) return;
                // Apply runs only after every file has been read, so an error part-way through
                // leaves T and Languages unchanged.
                var index = JsonSerializer.Deserialize<List<LangInfo>>(File.ReadAllText(idx));
                var texts = new Dictionary<string, Dictionary<string, string>>();
                foreach (var l in index)
                {
                    // Path.GetFileName keeps only the last segment of the code, so the file looked
                    // up stays inside CacheDir.
                    string f = Path.Combine(CacheDir, Path.GetFileName(l.code ?? "") + ".json");
                    if (File.Exists(f))
                        texts[l.code!] = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f))!;
                }
                Apply(index, texts);
            }
            catch { }
        }

        public static bool Has(string code) => T.ContainsKey(code);

        public class LangInfo
        {
            public string? code { get; set; }
            public string? name { get; set; }
            public string? flag { get; set; }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetUserDefaultLocaleName(StringBuilder name, int size);

        // eingebaute Startsprachen
        public static List<(string code, string name)> Languages = new List<(string code, string name)>
        {
            ("de", "Deutsch"),
            ("en", "English"),
            ("ro", "Română")
        };

        /// <summary>
        /// Built-in fallback table; Get reads T["en"] directly, and Apply only adds entries, so the
        /// "en" table must stay present.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> T = new Dictionary<string, Dictionary<string, string>>
        {
            ["de"] = new Dictionary<string, string>
            {
                ["selfUpdate"] = "Launcher wird auf Version {0} aktualisiert …",
                ["play"] = "SPIELEN",
                ["install"] = "INSTALLIEREN",
                ["update"] = "AKTUALISIEREN",
                ["running"] = "LÄUFT …",
                ["wait"] = "BITTE WARTEN",
                ["retry"] = "ERNEUT VERSUCHEN",
                ["online"] = "Server online",
                ["offline"] = "Server offline",
                ["checking"] = "Verbinde …",
                ["checkFiles"] = "Prüfe Dateien … {0}/{1}",
                ["download"] = "Lade {0} von {1}  ·  {2}/s",
                ["ready"] = "Bereit zum Spielen",
                ["needInstall"] = "Spiel noch nicht installiert ({0})",
                ["needUpdate"] = "Update verfügbar ({0})",
                ["noConnection"] = "Keine Verbindung zum Update-Server",
                ["error"] = "Fehler: {0}",
                ["started"] = "Spiel läuft – viel Spaß, Legende!",
                ["news"] = "NEUIGKEITEN",
                ["noNews"] = "Willkommen zurück! Die Legenden von MicroVolts sind wieder da.",
                ["website"] = "Website",
                ["folder"] = "Spielordner",
                ["repair"] = "Reparieren",
                ["version"] = "Version {0}",
                ["notFound"] = "Microvolts.exe nicht gefunden – bitte „Reparieren“ klicken.",
            },
            ["en"] = new Dictionary<string, string>
            {
                ["selfUpdate"] = "Updating launcher to version {0} …",
                ["play"] = "PLAY",
                ["install"] = "INSTALL",
                ["update"] = "UPDATE",
                ["running"] = "RUNNING …",
                ["wait"] = "PLEASE WAIT",
                ["retry"] = "RETRY",
                ["online"] = "Server online",
                ["offline"] = "Server offline",
                ["checking"] = "Connecting …",
                ["checkFiles"] = "Checking files … {0}/{1}",
                ["download"] = "Downloading {0} of {1}  ·  {2}/s",
                ["ready"] = "Ready to play",
                ["needInstall"] = "Game not installed yet ({0})",
                ["needUpdate"] = "Update available ({0})",
                ["noConnection"] = "Can't reach the update server",
                ["error"] = "Error: {0}",
                ["started"] = "Game is running – have fun, legend!",
                ["news"] = "NEWS",
                ["noNews"] = "Welcome back! The legends of MicroVolts have returned.",
                ["website"] = "Website",
                ["folder"] = "Game folder",
                ["repair"] = "Repair",
                ["version"] = "Version {0}",
                ["notFound"] = "Microvolts.exe not found – please click “Repair”.",
            },
            ["ro"] = new Dictionary<string, string>
            {
                ["selfUpdate"] = "Launcherul se actualizează la versiunea {0} …",
                ["play"] = "JOACĂ",
                ["install"] = "INSTALEAZĂ",
                ["update"] = "ACTUALIZEAZĂ",
                ["running"] = "RULEAZĂ …",
                ["wait"] = "AȘTEAPTĂ",
                ["retry"] = "REÎNCEARCĂ",
                ["online"] = "Server online",
                ["offline"] = "Server offline",
                ["checking"] = "Se conectează …",
                ["checkFiles"] = "Se verifică fișierele … {0}/{1}",
                ["download"] = "Se descarcă {0} din {1}  ·  {2}/s",
                ["ready"] = "Gata de joc",
                ["needInstall"] = "Jocul nu este instalat încă ({0})",
                ["needUpdate"] = "Actualizare disponibilă ({0})",
                ["noConnection"] = "Serverul de actualizare nu răspunde",
                ["error"] = "Eroare: {0}",
                ["started"] = "Jocul rulează – distracție plăcută, legendă!",
                ["news"] = "NOUTĂȚI",
                ["noNews"] = "Bine ai revenit! Legendele MicroVolts s-au întors.",
                ["website"] = "Site web",
                ["folder"] = "Folderul jocului",
                ["repair"] = "Repară",
                ["version"] = "Versiunea {0}",
                ["notFound"] = "Microvolts.exe nu a fost găsit – apasă „Repară”.",
            },
        };

        /// <summary>
        /// Format arguments fill the {0}, {1} placeholders, e.g. Get("checkFiles", 3, 10) with Lang
        /// "de" gives "Prüfe Dateien … 3/10".
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            // An unknown Lang code falls back to the English table instead of failing.
            var dict = T.TryGetValue(Lang, out var d) ? d : T["en"];
            // A key missing from the chosen language falls back to English, then to the key
            // itself, e.g. Get("foo") returns "foo".
            string t = dict.TryGetValue(key, out var v) ? v : T["en"].GetValueOrDefault(key, key);
            // A template whose placeholders don't match the arguments is returned unformatted
            // instead of throwing.
            try { return args.Length > 0 ? string.Format(t, args) : t; }
            catch (FormatException) { return t; }
        }

        /// <summary>
        /// Current language code read by Get; it may hold a code with no table, in which case
        /// English is used.
        /// </summary>
        public static string Lang = "en";

        public static string DetectLanguage()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // 85 characters matches the Windows maximum locale name length, including the
                    // terminator.
                    var buffer = new StringBuilder(85);
                    // Only the first two letters are kept, e.g. "de-DE" becomes "de"; the result
                    // is not checked against T.
                    if (GetUserDefaultLocaleName(buffer, buffer.Capacity) > 0 && buffer.Length >= 2)
                        return buffer.ToString(0, 2).ToLowerInvariant();
                }
                // Outside Windows, or when the locale call fails, LANG is used the same way, e.g.
                // "ro_RO.UTF-8" becomes "ro".
                string env = Environment.GetEnvironmentVariable("LANG") ?? "";
                if (env.Length >= 2) return env.Substring(0, 2).ToLowerInvariant();
            }
            catch { }
            return "en";
        }

        public static string Size(double bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            int i = 0;
            // Divides by 1024 until below 1024 or at GB, so 1536 gives "1.5 KB", 500 gives "500 B"
            // and 5e12 stays in GB as "4656.6 GB".
            while (bytes >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
            return $"{bytes:0.#} {units[i]}";
        }
    }
}
