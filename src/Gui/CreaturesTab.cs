/*
 * Lists the creatures in CreatureCatalog, filtered by origin, mod and search text and ranked by
 * search score, with a detail panel for the selected row. The Spawn buttons send spawn_creature
 * and the despawn block sends despawn through AdminRpc, with arguments built from static fields
 * that persist between uses. The filtered list is rebuilt only when a key made of the catalog
 * version, origin mode, mod filter and lowercased search changes. A new origin choice takes effect
 * only at the end of Draw, so each pass draws with one mode throughout.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimAdminForge.Catalog;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Gui
{
    internal static class CreaturesTab
    {
        /// <summary>
        /// Used both as the scroll list's row stride and as each row's height; the 26 px row button
        /// fits inside it.
        /// </summary>
        private const float RowHeight = 30f;
        /// <summary>
        /// Index 0 = all, 1 = vanilla only, 2 = modded only, as tested in Draw and Fill.
        /// </summary>
        private static readonly string[] OriginTabs = { "All", "Vanilla", "Modded" };
        /// <summary>
        /// The chosen index is sent as the despawn scope byte.
        /// </summary>
        private static readonly string[] ScopeTabs = { "Wild", "Tamed", "All" };
        private static int _originIdx;
        private static string _search = "", _modFilter = "";
        private static string[] _modNames = System.Array.Empty<string>();
        /// <summary>
        /// -1 never equals a catalog version, so the mod names are built on the first draw.
        /// </summary>
        private static int _modNamesVersion = -1;
        private static readonly ModFilterRow _modPicker = new ModFilterRow();
        /// <summary>
        /// Prefab name of the selected row; when the catalog has no entry for it, the detail panel
        /// shows a prompt.
        /// </summary>
        private static string _selectedPrefab;

        // Spawn parameters (persist between spawns).
        private static int _count = 1;
        // Edited as text; _count follows only when the text is a valid number.
        private static string _countText = "1";
        /// <summary>
        /// Kept in 1..9 by the -/+ buttons.
        /// </summary>
        private static int _level = 1;
        private static bool _tamed;
        private static string _healthText = "0"; // 0 = creature's own health × star scaling
        /// <summary>
        /// Parsed only when sending; text that does not parse becomes 0.
        /// </summary>
        private static string _scatterText = "3";

        // Despawn parameters.
        private static string _despRadiusText = "30";
        private static string _despNameText = "";
        private static int _despScope;
        /// <summary>
        /// Kept in 0..9 by the -/+ buttons; 0 means any level.
        /// </summary>
        private static int _despMinLevel;
        private static bool _despItems, _despFish, _despBirds;

        // Spawn target.
        private static readonly PositionPicker _where = new PositionPicker();

        /// <summary>
        /// Holds the filtered matches and the scroll position; BeginFrame is called at the start of
        /// each pass.
        /// </summary>
        private static readonly FilteredList<CreatureEntry> _list = new FilteredList<CreatureEntry>();
        public static void Draw()
        {
            _list.BeginFrame();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", GUILayout.Width(46));
            _search = GUILayout.TextField(_search ?? "", GUILayout.MinWidth(150), GUILayout.Height(22));
            if (GUILayout.Button("clear", GUILayout.Width(44), GUILayout.Height(22))) _search = "";
            GUILayout.Space(10);
            GUILayout.Label("Origin", GUILayout.Width(46));
            int prevMode = _originIdx;
            // The result is held in newMode and applied at the end of Draw. This keeps the mod
            // row, the key and Fill on the previous mode for this pass, so IMGUI sees the same
            // controls in its layout and repaint events.
            int newMode = GUILayout.Toolbar(_originIdx, OriginTabs, GUILayout.Width(180));
            GUILayout.EndHorizontal();

            var entries = CreatureCatalog.Entries;
            // The mod picker row appears only while the applied mode is Modded.
            if (prevMode == 2) DrawModRow(entries);

            // Per-spawn parameters.
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("Count", "How many to spawn. The server caps this at Server/MaxCreatureSpawn."), GUILayout.Width(44));
            string cText = GUILayout.TextField(_countText, GUILayout.Width(40), GUILayout.Height(22));
            // _count follows the text only when it parses, with a floor of 1: "0" or "-5" gives 1,
            // and "abc" leaves _count unchanged while the text stays as typed.
            if (cText != _countText) { _countText = cText; if (int.TryParse(cText, out int c)) _count = Mathf.Max(1, c); }
            GUILayout.Label(new GUIContent("Level", "Star level (1 = no stars, up to 9)."), GUILayout.Width(40));
            if (GUILayout.Button("-", GUILayout.Width(22), GUILayout.Height(22))) _level = Mathf.Max(1, _level - 1);
            GUILayout.Label($"{_level}", GUILayout.Width(14));
            if (GUILayout.Button("+", GUILayout.Width(22), GUILayout.Height(22))) _level = Mathf.Min(9, _level + 1);
            _tamed = GUILayout.Toggle(_tamed, new GUIContent(" Tamed", "Spawn friendly. Tameable creatures follow you; others just stay passive and won't attack."));
            GUILayout.Label(new GUIContent("HP", "Health override per creature. 0 = use the creature's own (scaled by level)."), GUILayout.Width(24));
            _healthText = GUILayout.TextField(_healthText, GUILayout.Width(46), GUILayout.Height(22));
            GUILayout.Label(new GUIContent("Spread", "Random scatter radius (m) when spawning more than one."), GUILayout.Width(46));
            _scatterText = GUILayout.TextField(_scatterText, GUILayout.Width(34), GUILayout.Height(22));
            GUILayout.EndHorizontal();

            _where.Draw();

            string filter = (_search ?? "").Trim();
            // For catalog version 3, mode 2, mod "MyMod" and search " Troll ", the key is
            // "3|2|MyMod|troll". Fill still gets the trimmed text in its own case.
            string key = CreatureCatalog.Version + "|" + prevMode + "|" + _modFilter + "|" + filter.ToLowerInvariant();
            if (_list.KeyChanged(key)) _list.Rebuild(delegate(List<CreatureEntry> o) { Fill(entries, filter, o); });
            GUILayout.Label(string.Format("{0} / {1} creatures", _list.Count, entries.Count));
            // The list height is whatever TabLayout leaves after reserving room for the detail
            // panel and the despawn block.
            ScrollList.Draw(_list.Matches, RowHeight, TabLayout.ListHeight(TabLayout.CreaturesReserve), ref _list.Scroll, DrawRow);

            DrawDetailPanel();
            DrawDespawnBlock();
            _originIdx = newMode;
        }

        /// <summary>
        /// Rebuilds the sorted, distinct, case-insensitively ordered names of non-vanilla mods only
        /// when the catalog version changes, and clears a mod filter whose mod has gone.
        /// </summary>
        private static void DrawModRow(IReadOnlyList<CreatureEntry> entries)
        {
            if (_modNamesVersion != CreatureCatalog.Version)
            {
                _modNamesVersion = CreatureCatalog.Version;
                _modNames = entries.Where(delegate(CreatureEntry e) { return !e.IsVanilla && !string.IsNullOrEmpty(e.ModName); }).Select(delegate(CreatureEntry e) { return e.ModName; })
                .Distinct().OrderBy(delegate(string n) { return n; }, System.StringComparer.OrdinalIgnoreCase).ToArray();
                if (System.Array.IndexOf(_modNames, _modFilter) < 0) _modFilter = "";
            }
            // With no modded creatures the picker row is not drawn at all.
            if (_modNames.Length == 0) return;
            _modFilter = _modPicker.Draw(_modNames, _modFilter);
        }

        // ---- Despawn ----

        private static void DrawDespawnBlock()
        {
            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>Despawn</b> around", GuiStyles.Info, GUILayout.Width(110));
            TargetSelector.Draw();
            GUILayout.Label(new GUIContent("radius", "Metres around the target. Server caps at Server/MaxDespawnRadius."), GUILayout.Width(44));
            _despRadiusText = GUILayout.TextField(_despRadiusText, GUILayout.Width(44), GUILayout.Height(22));
            _despScope = GUILayout.Toolbar(_despScope, ScopeTabs, GUILayout.Width(170));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("name", "Only creatures whose prefab name contains this. Blank = any."), GUILayout.Width(44));
            _despNameText = GUILayout.TextField(_despNameText ?? "", GUILayout.Width(110), GUILayout.Height(22));
            GUILayout.Label(new GUIContent("lvl ≥", "Only creatures at this star level or higher. 0 = any."), GUILayout.Width(34));
            if (GUILayout.Button("-", GUILayout.Width(22), GUILayout.Height(22))) _despMinLevel = Mathf.Max(0, _despMinLevel - 1);
            GUILayout.Label($"{_despMinLevel}", GUILayout.Width(14));
            if (GUILayout.Button("+", GUILayout.Width(22), GUILayout.Height(22))) _despMinLevel = Mathf.Min(9, _despMinLevel + 1);
            _despItems = GUILayout.Toggle(_despItems, new GUIContent(" items", "Also remove dropped items on the ground (tombstones are never touched)."));
            _despFish = GUILayout.Toggle(_despFish, new GUIContent(" fish", "Also remove fish."));
            _despBirds = GUILayout.Toggle(_despBirds, new GUIContent(" birds", "Also remove birds."));
            GUILayout.FlexibleSpace();
            // The button's result goes straight to RequestDespawn, so a click sends one request
            // with the current field values.
            if (GUILayout.Button(new GUIContent("Despawn", "Remove matching objects — no loot, no death, no progress credit. Players and tombstones are always safe."),
                GUILayout.Width(80), GUILayout.Height(22))) RequestDespawn();
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
        }

        private static void RequestDespawn()
        {
            // A radius that fails to parse gives 0, and 0 or a negative radius falls back to 20 m.
            float.TryParse(_despRadiusText, out float r);
            // The scope index is cast to a byte; the centre is whatever TargetSelector currently
            // holds.
            AdminRpc.Send("despawn", DespawnCommand.BuildArgs(r <= 0 ? 20f : r, (byte)_despScope, _despNameText, _despMinLevel, _despItems, _despFish, _despBirds, TargetSelector.Current));
        }

        // Table row: a Button styled as a label selects the row (the selected row uses the box style).
        private static void DrawRow(CreatureEntry e)
        {
            // The selected row is drawn in a box so it stands out.
            GUILayout.BeginHorizontal(e.PrefabName == _selectedPrefab ? "box" : GUIStyle.none, GUILayout.Height(RowHeight));
            // The origin reads "V" for vanilla, the mod name when one is known, or "M" otherwise.
            string origin = e.IsVanilla ? "V" : (e.ModName.Length > 0 ? e.ModName : "M");
            string boss = e.IsBoss ? " · <b>BOSS</b>" : "";
            if (GUILayout.Button($"{e.DisplayName}   <color={GuiStyles.DimColor}>{origin} · {e.Faction} · {e.BaseHealth:0} hp{boss}</color>",
                GuiStyles.RowLabel, GUILayout.Height(26))) _selectedPrefab = e.PrefabName;
            GUILayout.FlexibleSpace();
            // Spawn also selects the row, so the detail panel follows the last creature spawned.
            if (GUILayout.Button(new GUIContent("Spawn", "Spawn with the parameters above."), GUILayout.Width(58), GUILayout.Height(24)))
            {
                _selectedPrefab = e.PrefabName;
                RequestSpawn(e.PrefabName);
            }
            GUILayout.EndHorizontal();
        }

        private static void DrawDetailPanel()
        {
            // A fixed height keeps the list above from jumping when the selection changes.
            GUILayout.BeginVertical("box", GUILayout.Height(120));
            CreatureEntry sel = CreatureCatalog.ByPrefab(_selectedPrefab);
            if (sel == null)
            {
                GUILayout.Label("Select a creature to see details.");
                GUILayout.EndVertical();
                return;
            }
            GUILayout.Label($"<b>{sel.DisplayName}</b>   <color={GuiStyles.DimColor}>{sel.PrefabName}</color>", GuiStyles.Info);
            string originLabel = sel.IsVanilla ? "vanilla" : (sel.ModName.Length > 0 ? "modded (" + sel.ModName + ")" : "modded");
            GUILayout.Label($"Faction: {sel.Faction}    Base health: {sel.BaseHealth:0}\n" +
                            "Boss: " + (sel.IsBoss ? "yes" : "no") + "    Tameable: " + (sel.IsTameable ? "yes" : "no") +
                            "    Origin: " + originLabel, GuiStyles.Info);
            GUILayout.FlexibleSpace();
            // The label shows the current parameters, for example "Spawn 3x  (lvl 2, tamed)".
            if (GUILayout.Button(new GUIContent($"Spawn {_count}x  (lvl {_level}{(_tamed ? ", tamed" : "")})", "Spawn with the parameters above."),
                GUILayout.Width(200), GUILayout.Height(26))) RequestSpawn(sel.PrefabName);
            GUILayout.EndVertical();
        }

        private static void RequestSpawn(string prefabName)
        {
            // Text that fails to parse gives 0 for hp, meaning the creature's own health, and 0
            // for scatter.
            float.TryParse(_healthText, out float hp);
            float.TryParse(_scatterText, out float scat);
            // The position comes from the picker as a mode byte, an anchor and typed coordinates;
            // the server resolves them.
            AdminRpc.Send("spawn_creature", SpawnCreatureCommand.BuildArgs(prefabName, _count, _level,
                _tamed, hp, scat, _where.ModeByte, _where.Anchor, _where.Coords));
        }

        /// <summary>
        /// Keeps entries that pass the origin and mod filters. When searching, it also drops
        /// entries with a negative SearchRank score and reorders the rest by score with the display
        /// name as key; otherwise catalog order is kept.
        /// </summary>
        private static void Fill(IReadOnlyList<CreatureEntry> entries, string filter, List<CreatureEntry> outList)
        {
            bool filtering = filter.Length > 0;
            // Scores run in step with outList; the list is null when not searching, so scores?.Add
            // does nothing.
            List<int> scores = filtering ? new List<int>() : null;
            foreach (CreatureEntry e in entries)
            {
                if (_originIdx == 1 && !e.IsVanilla) continue;
                if (_originIdx == 2 && e.IsVanilla) continue;
                // An empty mod filter lets every modded entry through.
                if (_originIdx == 2 && _modFilter.Length > 0 && e.ModName != _modFilter) continue;
                int s = 0;
                if (filtering) { s = SearchRank.Score(e.DisplayName, e.PrefabName, filter); if (s < 0) continue; }
                outList.Add(e); scores?.Add(s);
            }
            if (filtering) SearchRank.ApplyRankedOrder(outList, scores, delegate(CreatureEntry e) { return e.DisplayName; });
        }
    }
}
