/*
 * Draws the status-effect tab: a search box, duration and power fields, an origin toolbar with an
 * optional mod picker, a target selector, a scrollable effect list and a detail panel for the
 * clicked effect. Each frame a cache key is built from the catalog version, origin, mod filter and
 * lowercased search, and the shared FilteredList refills through Fill only when that key changes.
 * The row buttons and the detail panel all send through RequestApply, which reads the duration and
 * power text at click time, clamps both, and issues one "apply_effect" RPC. Selection is stored as
 * a name hash and looked up again on every draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimAdminForge.Catalog;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Net;
using UnityEngine;

namespace ValheimAdminForge.Gui
{
    // Apply a status effect to the selected target.
    internal static class EffectsTab
    {
        private const float RowHeight = 34f; // room for the 28px icon with a little breathing space

        /// <summary>
        /// The index positions carry meaning: 0 applies no origin filter, 1 keeps only vanilla
        /// entries, and 2 keeps only modded entries and shows the mod picker. Draw and Fill test
        /// these indices directly.
        /// </summary>
        private static readonly string[] OriginTabs = { "All", "Vanilla", "Modded" };

        private static int _originIdx;
        private static string _search = "";
        private static string _durationText = "0";
        private static string _powerText = "0";
        /// <summary>
        /// The name hash of the clicked row, read by DrawRow for highlighting and by
        /// DrawDetailPanel. It starts at 0, so the panel shows its prompt unless ByHash(0) resolves
        /// to an entry.
        /// </summary>
        private static int _selectedHash;
        private static string _modFilter = "";
        private static string[] _modNames = Array.Empty<string>();
        /// <summary>
        /// Starts at -1 so the first DrawModRow call always builds the mod name list.
        /// </summary>
        private static int _modNamesVersion = -1;

        // The Modded-tab mod picker.
        private static readonly ModFilterRow _modPicker = new ModFilterRow();

        // The cached, filtered view.
        private static readonly FilteredList<StatusEffectEntry> _list = new FilteredList<StatusEffectEntry>();

        public static void Draw()
        {
            // Runs before any list drawing so that a rebuild from an earlier event resets the
            // scroll only at the start of a Layout pass.
            _list.BeginFrame();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", GUILayout.Width(46));
            _search = GUILayout.TextField(_search ?? "", GUILayout.MinWidth(140), GUILayout.Height(22));
            if (GUILayout.Button("clear", GUILayout.Width(44), GUILayout.Height(22))) _search = "";
            GUILayout.Space(8);
            GUILayout.Label("Dur s", GUILayout.Width(38));
            _durationText = GUILayout.TextField(_durationText, GUILayout.Width(46), GUILayout.Height(22));
            GUILayout.Label("Power", GUILayout.Width(40));
            _powerText = GUILayout.TextField(_powerText, GUILayout.Width(46), GUILayout.Height(22));
            GUILayout.EndHorizontal();
            GUILayout.Label("<color=" + GuiStyles.DimColor + ">Dur 0 = effect default. Power > 0 needed for Poison / Burning / Frost to deal damage.</color>",
                GuiStyles.Info);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Origin", GUILayout.Width(46));
            // The toolbar result is held here and stored only at the end of Draw. The rest of this
            // pass (mod row, cache key, Fill) therefore still uses the old origin, and the Layout
            // and Repaint passes of one frame lay out the same controls.
            int newOrigin = GUILayout.Toolbar(_originIdx, OriginTabs, GUILayout.Width(180));
            GUILayout.EndHorizontal();

            var entries = StatusEffectCatalog.Entries;
            if (_originIdx == 2) DrawModRow(entries);

            GUILayout.BeginHorizontal();
            TargetSelector.Draw();
            GUILayout.EndHorizontal();

            string filter = (_search ?? "").Trim();
            // For example, catalog version 3, Modded, mod "Foo" and search "Frost" give
            // "3|2|Foo|frost". Because the search is lowercased, a change of case alone does not
            // trigger a rebuild, while Fill still receives the trimmed text as typed.
            string key = StatusEffectCatalog.Version + "|" + _originIdx + "|" + _modFilter + "|" + filter.ToLowerInvariant();
            if (_list.KeyChanged(key))
                _list.Rebuild(m => Fill(entries, filter, m));

            // Shows the filtered count against the full catalog count, e.g. "12 / 140 effects".
            GUILayout.Label(_list.Count + " / " + entries.Count + " effects");
            ScrollList.Draw(_list.Matches, RowHeight, TabLayout.ListHeight(TabLayout.EffectsReserve), ref _list.Scroll, DrawRow);
            DrawDetailPanel();

            _originIdx = newOrigin;
        }

        // Lists the mods that ship a status effect; the list is rebuilt whenever the catalog version changes.
        private static void DrawModRow(IReadOnlyList<StatusEffectEntry> entries)
        {
            if (_modNamesVersion != StatusEffectCatalog.Version)
            {
                _modNamesVersion = StatusEffectCatalog.Version;
                _modNames = entries
                    .Where(e => !e.IsVanilla && !string.IsNullOrEmpty(e.ModName))
                    .Select(e => e.ModName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
                // Array.IndexOf uses case-sensitive equality, so a kept filter must match a listed
                // name exactly; otherwise it falls back to "", meaning all mods. When no mod names
                // exist this always resets the filter to "".
                if (Array.IndexOf(_modNames, _modFilter) < 0) _modFilter = "";
            }

            // Without any named modded entries no picker is drawn, and the Modded tab lists every
            // non-vanilla effect.
            if (_modNames.Length == 0) return;
            _modFilter = _modPicker.Draw(_modNames, _modFilter);
        }

        private static void DrawRow(StatusEffectEntry e)
        {
            var rowStyle = e.NameHash == _selectedHash ? "box" : GUIStyle.none;
            GUILayout.BeginHorizontal(rowStyle, GUILayout.Height(RowHeight));
            IconDrawer.Draw(e.Icon, 28);
            // The origin tag is "V" for vanilla, the mod name when one is known, and "M"
            // otherwise.
            string origin = e.IsVanilla ? "V" : e.ModName.Length > 0 ? e.ModName : "M";
            string cat = string.IsNullOrEmpty(e.Category) ? "" : " · " + e.Category;
            if (GUILayout.Button(e.DisplayName + "   <color=" + GuiStyles.DimColor + ">" + origin + " · " + e.InternalName + cat + "</color>",
                GuiStyles.RowLabel, GUILayout.Height(30f)))
                _selectedHash = e.NameHash;

            GUILayout.FlexibleSpace();
            // Apply / Clear stay inline, and every apply flows through RequestApply
            if (GUILayout.Button(new GUIContent("Apply", "Apply this effect to the target (uses Dur / Power above)."), GUILayout.Width(52), GUILayout.Height(26f))) RequestApply(e.NameHash, false);
            if (GUILayout.Button(new GUIContent("Clear", "Remove this effect from the target — for effects that ignore their timer."), GUILayout.Width(52), GUILayout.Height(26f))) RequestApply(e.NameHash, true);
            GUILayout.EndHorizontal();
        }

        private static void RequestApply(int nameHash, bool remove, bool toMe = false)
        {
            float dur = Parse(_durationText, 0f, ApplyEffectCommand.MaxDuration);   // both are clamped before sending
            float power = Parse(_powerText, 0f, ApplyEffectCommand.MaxPower);
            // With toMe set, ZDOID.None is passed in place of the selector's current target. The
            // remove flag is what separates Apply from Clear/Remove; both use the same clamped
            // duration and power.
            AdminRpc.Send("apply_effect", ApplyEffectCommand.BuildArgs(nameHash, toMe ? ZDOID.None : TargetSelector.Current, dur, power, remove));
        }

        private static float Parse(string text, float min, float max)
        {
            // Unparseable text counts as 0, and the clamp then bounds the result. For example,
            // "abc" and "-5" both send 0, and a value above the maximum sends
            // ApplyEffectCommand.MaxDuration or MaxPower.
            if (!float.TryParse(text, out float v)) v = 0f;
            return Mathf.Clamp(v, min, max);
        }

        private static void DrawDetailPanel()
        {
            GUILayout.BeginVertical("box", GUILayout.Height(140f));
            var selected = StatusEffectCatalog.ByHash(_selectedHash);
            if (selected == null) { GUILayout.Label("Select an effect to see details."); }
            else
            {
                GUILayout.Label("<b>" + selected.DisplayName + "</b>   <color=" + GuiStyles.DimColor + ">" + selected.InternalName + "</color>", GuiStyles.Info);
                if (!string.IsNullOrEmpty(selected.Tooltip)) GUILayout.Label(selected.Tooltip, GuiStyles.Info);
                // A positive Ttl is shown with at most one decimal, e.g. 30 gives "30s" and 7.5
                // gives "7.5s". Zero or a negative value reads "until removed".
                string dur = selected.Ttl > 0 ? selected.Ttl.ToString("0.#") + "s" : "until removed";
                string origin = selected.IsVanilla ? "vanilla" : selected.ModName.Length > 0 ? "modded (" + selected.ModName + ")" : "modded";
                GUILayout.Label("Category: " + (string.IsNullOrEmpty(selected.Category) ? "-" : selected.Category) + "    Duration: " + dur + "    Origin: " + origin, GuiStyles.Info);
                GUILayout.FlexibleSpace();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Apply to me", GUILayout.Width(110), GUILayout.Height(26f))) RequestApply(selected.NameHash, false, true);
                // Unlike "Apply to me", Remove targets TargetSelector.Current, the same target as
                // the row's Clear button.
                if (GUILayout.Button("Remove", GUILayout.Width(90), GUILayout.Height(26f))) RequestApply(selected.NameHash, true);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        // The one place the tab-level filters are applied.
        // A non-empty search is ranked exactly like every other searchable tab, not a bare Contains.
        private static void Fill(IReadOnlyList<StatusEffectEntry> entries, string filter, List<StatusEffectEntry> outList)
        {
            bool searching = filter.Length > 0;
            // The scores list is created only when searching and is kept index-aligned with
            // outList, which ApplyRankedOrder relies on.
            var scores = searching ? new List<int>() : null;
            foreach (var e in entries)
            {
                // These checks read the static origin and mod filter, the same values that went
                // into the cache key for this rebuild.
                if (_originIdx == 1 && !e.IsVanilla) continue;
                if (_originIdx == 2 && e.IsVanilla) continue;
                // The mod filter ignores case, as the picker list is deduplicated ignoring case.
                if (_originIdx == 2 && _modFilter.Length > 0 && !string.Equals(e.ModName, _modFilter, StringComparison.OrdinalIgnoreCase)) continue;
                int score = 0;
                // A negative score means the entry does not match the search and is dropped.
                if (searching) { score = SearchRank.Score(e.DisplayName, e.InternalName, filter); if (score < 0) continue; }
                outList.Add(e);
                scores?.Add(score);
            }
            if (searching) SearchRank.ApplyRankedOrder(outList, scores, e => e.DisplayName);   // a non-empty search ranks; an empty one keeps its order
        }
    }
}
