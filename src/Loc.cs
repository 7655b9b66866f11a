using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimAdminForge
{
    /// <summary>
    /// Optional localization. English is embedded in the assembly; an external file for the
    /// selected language overrides it per key. A key missing from that file falls back to
    /// English, and an unreadable file is logged and ignored. Format per line is
    /// <c>key=text</c>; key order doesn't matter.
    /// </summary>
    internal static class Loc
    {
        /// <summary>
        /// User translations live here — external files override the embedded English
        /// per key.
        /// </summary>
        public static string OverrideDir =>
            Path.Combine(Paths.ConfigPath, "ValheimAdminForge_Localization");

        // English, embedded from Assets/Localization/en.txt. Ordinal comparer:
        // keys are case-sensitive; the lang value is lowercased instead.
        private static Dictionary<string, string> _en;

        // Override file cache for the current language (invalidated on change).
        private static Dictionary<string, string> _override;
        private static string _overrideLang; // last resolved override language (null = none)
        private static int _lastResolvedFrame = -1;

        /// <summary>Resolve a key, format with <c>args</c>. Unknown keys → the key itself.</summary>
        public static string T(string key, params object[] args)
        {
            EnsureLoaded();
            string value = null;
            if (_override != null && _override.TryGetValue(key, out var ov)) value = ov;
            else if (_en != null && _en.TryGetValue(key, out var ev)) value = ev;
            if (value == null) return key; // fallback: key name, never a crash
            if (args == null || args.Length == 0) return value;
            try { return string.Format(value, args); }
            catch (FormatException) { return value; } // bad {n} in an override: raw text
        }

        private static void EnsureLoaded()
        {
            if (_en == null)
                _en = LoadEmbedded() ?? new Dictionary<string, string>();

            // Re-resolve the override language when it changes (Auto follows the game).
            // Resolved at most once per frame — T() runs a lot per GUI frame (every label).
            int frame = Time.frameCount;
            // Several lookups in the same frame reuse the language resolved by the first one.
            if (frame == _lastResolvedFrame) return;
            _lastResolvedFrame = frame;
            string lang = ResolveLanguage();
            // The override file is only reread when the resolved language changes, not on every
            // resolve.
            if (lang == _overrideLang) return;
            _overrideLang = lang;
            // A null or empty language clears the override, so every key comes from English.
            _override = string.IsNullOrEmpty(lang) ? null : LoadOverride(lang);
        }

        private static string ResolveLanguage()
        {
            string cfg = PluginConfig.Language.Value;
            // Any value other than Auto, in any case, is taken as a file name after trimming and
            // lowercasing; Auto is compared case-insensitively.
            if (!string.Equals(cfg, "Auto", StringComparison.OrdinalIgnoreCase))
                return cfg.Trim().ToLowerInvariant();
            try
            {
                // A null here gives a null language, which EnsureLoaded treats as English only.
                var game = Localization.instance; // null when Valheim's not up yet
                return game?.GetSelectedLanguage()?.Trim().ToLowerInvariant();
            }
            catch { return null; } // any hiccup on the game side → English is shown
        }

        private static Dictionary<string, string> LoadEmbedded()
        {
            try
            {
                var asm = typeof(Loc).Assembly;
                // Matched by suffix because the manifest name carries the assembly's namespace
                // prefix.
                string resName = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("Localization.en.txt", StringComparison.OrdinalIgnoreCase));
                if (resName == null)
                {
                    Plugin.Log.LogWarning("[loc] embedded en.txt not found in the assembly");
                    return null;
                }
                using (var s = asm.GetManifestResourceStream(resName))
                using (var r = new StreamReader(s))
                {
                    return Parse(r.ReadToEnd());
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[loc] couldn't load embedded en.txt: " + e.Message);
                return null;
            }
        }

        private static Dictionary<string, string> LoadOverride(string language)
        {
            try
            {
                string path = Path.Combine(OverrideDir, language + ".txt");
                // Returns null rather than an empty map, so lookups skip the override and go
                // straight to English.
                if (!File.Exists(path)) return null; // no file = all English, silently
                return Parse(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[loc] couldn't load {language}.txt: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Parser: first <c>=</c> splits key from value; trailing/leading whitespace
        /// around both is trimmed; empty lines and <c>#</c> comments are skipped. A later
        /// occurrence of a key overwrites an earlier one (last wins). No escapes, no
        /// interpolation, no section syntax.
        /// </summary>
        internal static Dictionary<string, string> Parse(string text)
        {
            // Ordinal comparer: keys are case-sensitive and culture-independent.
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text)) return dict;
            using (var reader = new StringReader(text))
            {
                string raw;
                while ((raw = reader.ReadLine()) != null)
                {
                    string line = raw.Trim();
                    // Only a '#' at the start of the trimmed line marks a comment; a '#' later in
                    // a value is kept.
                    if (line.Length == 0 || line[0] == '#') continue;
                    int eq = line.IndexOf('=');
                    // Example: "a=b=c" gives key "a" and value "b=c", since only the first '='
                    // splits.
                    if (eq <= 0) continue; // no '=' or empty key → skip
                    string key = line.Substring(0, eq).Trim();
                    // Catches keys that were only whitespace before the '=', which trim to empty.
                    if (key.Length == 0) continue;
                    dict[key] = line.Substring(eq + 1).Trim();
                }
            }
            return dict;
        }
    }
}
