/*
 * Draws the World tab with IMGUI and turns each button press into an admin request: time, weather,
 * wind and spawn changes go to the env_override command, and time skips and global keys go to
 * world_state. Draw runs every GUI frame, so text-field contents, scroll position and picker
 * indices are kept in static fields between frames. Environment names are read from EnvMan and
 * cached, and FilteredEnv caches the filtered matches under a key built from the cached name count
 * and the search text. Only the global-key list reads the local ZoneSystem directly; every other
 * change goes through AdminRpc.Send.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Gui
{
    /// <summary>
    /// Toolbox 'World' tab: weather / time / wind / spawn overrides forwarded
    /// to the server, which relays them to every client; global world keys
    /// (set and removed server-side) and a time skip.
    /// </summary>
    internal static class WorldTab
    {
        private static string _todText = "0.50";
        private static string _windAngle = "0";
        private static string _windIntensity = "1";
        private static string _skipSecs = "600";
        private static string _keyText = "";
        private static string _envSearch = "";
        private static string[] _envNames;
        /// <summary>
        /// Starts at -1 so the first count seen, even 0, differs from it and triggers a build.
        /// </summary>
        private static int _envNamesCount = -1;
        /// <summary>
        /// Matches for the current search; FilteredEnv rebuilds it only when _envMatchKey changes.
        /// </summary>
        private static string[] _envMatches = new string[0];
        /// <summary>
        /// Only ever increases; FilteredEnv wraps it into the range of the current matches.
        /// </summary>
        private static int _envIdx;
        /// <summary>
        /// Changed only by the modulo step in Draw, so it always stays a valid index into
        /// KnownKeys.
        /// </summary>
        private static int _knownIdx;
        private static Vector2 _keyScroll;
        /// <summary>
        /// Cache key for _envMatches; setting it to null forces a rebuild on the next call.
        /// </summary>
        private static string _envMatchKey;

        private static readonly KeyValuePair<string, string>[] KnownKeys =
        {
            new KeyValuePair<string, string>("noportals", "Disables all portals."),
            new KeyValuePair<string, string>("nobossportals", "Disables the portals in boss arenas."),
            new KeyValuePair<string, string>("nomap", "Disables the map and minimap for everyone."),
            new KeyValuePair<string, string>("passivemobs", "All creatures ignore players (won't attack)."),
            new KeyValuePair<string, string>("nobuildcost", "Building costs no materials."),
            new KeyValuePair<string, string>("nocraftcost", "Crafting and upgrading cost no materials."),
            new KeyValuePair<string, string>("noworkbench", "Build anywhere without a crafting station in range."),
            new KeyValuePair<string, string>("allpiecesunlocked", "Every build piece is available."),
            new KeyValuePair<string, string>("allrecipesunlocked", "Every crafting recipe is available."),
            new KeyValuePair<string, string>("dungeonbuild", "Allow building inside dungeons / crypts."),
            new KeyValuePair<string, string>("nobuildingfall", "Build pieces don't collapse without support."),
            new KeyValuePair<string, string>("teleportall", "Any item can be carried through a portal."),
            new KeyValuePair<string, string>("noheavysnow", "Disables the Deep North blizzard."),
            new KeyValuePair<string, string>("allheavysnow", "Forces the Deep North blizzard everywhere."),
        };

        public static void Draw()
        {
            EnsureEnvNames();

            GUILayout.BeginHorizontal("box");
            GUILayout.Label(new GUIContent("Time of day", "Force the sky to a fixed point in the cycle (0 = midnight, 0.5 = noon) on every client. While this is set, Skip time has no visible effect — Clear it first."), GUILayout.Width(90));
            _todText = GUILayout.TextField(_todText, GUILayout.Width(50), GUILayout.Height(22));
            GUILayout.Label("<color=" + GuiStyles.DimColor + ">0..1</color>", GuiStyles.Info, GUILayout.Width(40));
            // float.TryParse uses the current culture and leaves v at 0 when parsing fails, so
            // invalid text sets the time to 0 (midnight) instead of doing nothing.
            if (Btn("Set", 50)) { float v; float.TryParse(_todText, out v); Env(EnvCommand.OpTod, Mathf.Clamp01(v), 0, "", false); }
            // Clear sends -1, a value that Set can never produce because it clamps to 0..1.
            if (Btn("Clear", 56)) Env(EnvCommand.OpTod, -1f, 0, "", false);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal("box");
            GUILayout.Label(new GUIContent("Weather", "Force an environment (weather preset) on every client. Type to filter, click the name to cycle matches."), GUILayout.Width(90));
            string search = GUILayout.TextField(_envSearch ?? "", GUILayout.Width(90), GUILayout.Height(22));
            // Changing the search text resets cycling, so the first match appears again.
            if (search != _envSearch) { _envSearch = search; _envIdx = 0; }
            string match = FilteredEnv();
            // Each click moves to the next match; after the last one, FilteredEnv wraps back to
            // the first.
            if (GUILayout.Button(match ?? "(no match)", GUILayout.Width(160), GUILayout.Height(22)) && match != null) _envIdx++;
            if (Btn("Set", 50) && match != null) Env(EnvCommand.OpEnv, 0, 0, match, false);
            // An empty environment name is the clear request.
            if (Btn("Clear", 56)) Env(EnvCommand.OpEnv, 0, 0, "", false);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal("box");
            GUILayout.Label(new GUIContent("Wind", "Force wind angle (deg) and intensity (0..1) on every client."), GUILayout.Width(90));
            GUILayout.Label("angle", GUILayout.Width(40));
            _windAngle = GUILayout.TextField(_windAngle, GUILayout.Width(48), GUILayout.Height(22));
            GUILayout.Label("power", GUILayout.Width(42));
            _windIntensity = GUILayout.TextField(_windIntensity, GUILayout.Width(44), GUILayout.Height(22));
            // Only intensity is clamped; the angle is sent as typed, and any text that fails to
            // parse becomes 0.
            if (Btn("Set", 50)) { float a, p; float.TryParse(_windAngle, out a); float.TryParse(_windIntensity, out p); Env(EnvCommand.OpWind, a, Mathf.Clamp01(p), "", false); }
            // Reset sends intensity -1, outside the 0..1 range that Set produces.
            if (Btn("Reset", 56)) Env(EnvCommand.OpWind, 0f, -1f, "", false);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal("box");
            GUILayout.Label(new GUIContent("Spawns", "Toggle natural monster spawning on every client + the server."), GUILayout.Width(90));
            // Shows the local static flag, which is what this client itself reports, not a value
            // read from the server.
            GUILayout.Label("<color=" + GuiStyles.DimColor + ">currently " + (SpawnSystem.m_nospawn ? "OFF" : "ON") + "</color>", GuiStyles.Info, GUILayout.Width(120));
            if (Btn("Enable", 66)) Env(EnvCommand.OpNoSpawn, 0f, 0f, "", false);
            // The bool argument carries the disable flag: true turns natural spawning off, and
            // false (Enable) turns it back on.
            if (Btn("Disable", 66)) Env(EnvCommand.OpNoSpawn, 0f, 0f, "", true);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal("box");
            GUILayout.Label(new GUIContent("Skip time", "Advance the shared net time. Affects everyone. No visible effect while a Time-of-day override is set."), GUILayout.Width(90));
            _skipSecs = GUILayout.TextField(_skipSecs, GUILayout.Width(60), GUILayout.Height(22));
            GUILayout.Label("sec", GUILayout.Width(28));
            // The seconds value is sent unclamped; unparsable text becomes 0.
            if (Btn("Skip", 56)) { float sec; float.TryParse(_skipSecs, out sec); World(WorldCommand.OpSkipTime, sec, ""); }
            if (Btn("To morning", 92)) World(WorldCommand.OpMorning, 0, "");
            GUILayout.EndHorizontal();

            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("Global key", "Server world keys. Free text for boss / mod keys; use the picker below for the common toggles."), GUILayout.Width(90));
            _keyText = GUILayout.TextField(_keyText ?? "", GUILayout.Width(180), GUILayout.Height(22));
            // The free-text key is sent exactly as typed, including when the field is empty.
            if (Btn("Set key", 70)) World(WorldCommand.OpSetKey, 0, _keyText);
            if (Btn("Remove", 70)) World(WorldCommand.OpRemoveKey, 0, _keyText);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("known", GUILayout.Width(90));
            var known = KnownKeys[_knownIdx];
            if (GUILayout.Button(new GUIContent(known.Key, known.Value), GUILayout.Width(180), GUILayout.Height(22)))
                _knownIdx = (_knownIdx + 1) % KnownKeys.Length;
            if (Btn("Set", 50)) World(WorldCommand.OpSetKey, 0, known.Key);
            if (Btn("Remove", 70)) World(WorldCommand.OpRemoveKey, 0, known.Key);
            GUILayout.Label(new GUIContent("?", known.Value), GUILayout.Width(20));
            GUILayout.EndHorizontal();

            // Returns null until ZoneSystem exists, and the count label then shows 0.
            var keys = ZoneSystem.instance != null ? ZoneSystem.instance.GetGlobalKeys() : null;
            GUILayout.Label($"<color={GuiStyles.DimColor}>{(keys != null ? keys.Count : 0)} keys set</color>", GuiStyles.Info);
            _keyScroll = GUILayout.BeginScrollView(_keyScroll, GUILayout.Height(TabLayout.ListHeight(TabLayout.WorldReserve)));
            if (keys != null)
            {
                foreach (var k in keys)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(k, GuiStyles.RowLabel);
                    GUILayout.FlexibleSpace();
                    // The button only sends a remove request and does not change the collection
                    // being enumerated, so the loop is not disturbed; the row disappears once the
                    // local key list changes.
                    if (GUILayout.Button("x", GUILayout.Width(24), GUILayout.Height(20)))
                        World(WorldCommand.OpRemoveKey, 0, k);
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndScrollView();

            GUILayout.EndVertical();
        }

        private static bool Btn(string label, float w) => GUILayout.Button(label, GUILayout.Width(w), GUILayout.Height(22));

        private static void Env(int op, float f1, float f2, string s, bool b)
        {
            AdminRpc.Send("env_override", EnvCommand.BuildArgs(op, f1, f2, s, b));
        }

        private static void World(int op, float f, string s)
        {
            AdminRpc.Send("world_state", WorldCommand.BuildArgs(op, f, s));
        }

        /// <summary>Filtered environment name(s); matches cached and cycled by <see cref="_envIdx"/>.</summary>
        private static string FilteredEnv()
        {
            // Trimmed so leading or trailing spaces do not stop matches.
            string filter = (_envSearch ?? "").Trim();
            // Combining the name count with the lowercased filter rebuilds matches when either
            // changes; for example, 12 names and the filter "Rain" give "12|rain".
            string key = _envNamesCount + "|" + filter.ToLowerInvariant();
            if (key != _envMatchKey)
            {
                _envMatchKey = key;
                var list = new List<string>();
                foreach (var name in _envNames)
                    if (filter.Length == 0 || name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                        list.Add(name);
                _envMatches = list.ToArray();
            }
            if (_envMatches.Length == 0) return null;
            // The double modulo keeps the index non-negative; with 3 matches and _envIdx 4, this
            // gives (4 % 3 + 3) % 3 = 1.
            return _envMatches[(_envIdx % _envMatches.Length + _envMatches.Length) % _envMatches.Length];
        }

        private static void EnsureEnvNames()
        {
            var em = EnvMan.instance;
            int count = em != null && em.m_environments != null ? em.m_environments.Count : 0;
            // Rebuilds only on the first call or when the environment count differs from the
            // cached one.
            if (_envNames != null && count == _envNamesCount) return;
            // With no environments, any earlier names are kept and _envNamesCount is left
            // unchanged, so the check runs again on the next frame until EnvMan has loaded.
            if (count == 0) { _envNames = _envNames ?? new string[0]; return; }
            var list = new List<string>(count);
            foreach (var env in em.m_environments)
                if (env != null && !string.IsNullOrEmpty(env.m_name)) list.Add(env.m_name);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            _envNames = list.ToArray();
            _envNamesCount = count;
            // Forces FilteredEnv to rebuild its matches against the new names.
            _envMatchKey = null;
        }
    }
}
