/*
 * Draws an item browser on each GUI pass. The search, sort, category and origin controls feed a
 * cache key, and the filtered, ordered list is rebuilt through Fill only when that key changes.
 * Rows and the detail panel share the selected prefab name, and both Give buttons send a give_item
 * request over AdminRpc with the current quantity and target. The origin toolbar's new value is
 * held back until the end of Draw, so every part of one pass sees the same origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimAdminForge.Catalog;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Gui
{
    /// <summary>Items tab: search, type/origin filter, quantity stepper, give action.</summary>
    internal static class ItemsTab
    {
        /// <summary>
        /// Handed to ScrollList.Draw as the row height, and DrawRow gives each row this same
        /// height.
        /// </summary>
        private const float RowHeight = 34f;

        /// <summary>
        /// Index 0 means no category filter. Any other index i keeps entries whose Category enum
        /// value is i - 1, so Armor (index 2) matches Category value 1.
        /// </summary>
        private static readonly string[] CategoryTabs =
        {
            "All", "Weapons", "Armor", "Food", "Resources", "Other"
        };

        /// <summary>
        /// Tested by index: 1 keeps vanilla items only, and 2 keeps modded items only and also
        /// shows the mod filter row.
        /// </summary>
        private static readonly string[] OriginTabs =
        {
            "All", "Vanilla", "Modded"
        };

        /// <summary>
        /// Index 0 ranks search hits when a search is typed, otherwise it keeps catalog order.
        /// Index 1 sorts by category, then item type, then name.
        /// </summary>
        private static readonly string[] SortTabs = { "Name", "Type" };

        private static int _categoryIdx;
        private static int _originIdx;
        private static int _sortIdx;
        private static string _search = "";
        private static int _quantity = 1;
        /// <summary>
        /// The text shown in the quantity box, kept apart from _quantity so that half-typed or
        /// unparsable input stays visible while _quantity keeps its last valid value.
        /// </summary>
        private static string _qtyText = "1";
        private static string _selectedPrefab;

        /// <summary>Active mod-name filter for the Modded origin; empty = all mods.</summary>
        private static string _modFilter = "";
        private static string[] _modNames = Array.Empty<string>();
        /// <summary>
        /// The catalog version that _modNames was built for. The starting value of -1 forces a
        /// build on first use.
        /// </summary>
        private static int _modNamesVersion = -1;
        private static readonly ModFilterRow _modPicker = new ModFilterRow();

        private static readonly FilteredList<ItemEntry> _list = new FilteredList<ItemEntry>();

        public static void Draw()
        {
            _list.BeginFrame();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", GUILayout.Width(46f));
            _search = GUILayout.TextField(_search ?? "", GUILayout.MinWidth(160f), GUILayout.Height(22f));
            if (GUILayout.Button("clear", GUILayout.Width(44f), GUILayout.Height(22f)))
            {
                _search = "";
            }
            GUILayout.Space(10f);
            GUILayout.Label("Sort", GUILayout.Width(32f));
            _sortIdx = GUILayout.Toolbar(_sortIdx, SortTabs, GUILayout.Width(120f));
            GUILayout.EndHorizontal();

            _categoryIdx = GUILayout.Toolbar(_categoryIdx, CategoryTabs);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Origin", GUILayout.Width(46f));
            // This pass keeps using prevOrigin, and _originIdx is only updated at the end of Draw.
            // This way the presence of the mod row, the cache key and Fill's origin checks all
            // agree within one pass.
            int prevOrigin = _originIdx;
            int newOrigin = GUILayout.Toolbar(prevOrigin, OriginTabs, GUILayout.Width(210f));
            GUILayout.FlexibleSpace();
            DrawQuantityStepper();
            GUILayout.EndHorizontal();

            var entries = ItemCatalog.Entries;

            if (prevOrigin == 2)
            {
                DrawModRow(entries);
            }

            GUILayout.BeginHorizontal();
            TargetSelector.Draw();
            GUILayout.EndHorizontal();

            string filter = (_search ?? "").Trim();
            // Every input that shapes the list goes into the key, including the catalog version,
            // so a catalog change forces a rebuild. The search text is lowercased only here, so
            // changing just its letter case does not rebuild the list.
            string key = $"{ItemCatalog.Version}|{_categoryIdx}|{prevOrigin}|{_modFilter}|{_sortIdx}|{filter.ToLowerInvariant()}";
            if (_list.KeyChanged(key))
            {
                // Fill runs while _originIdx still equals prevOrigin, so its origin checks match
                // the origin in the key.
                _list.Rebuild(m => Fill(entries, filter, m));
            }

            GUILayout.Label($"{_list.Count} / {entries.Count} items");
            ScrollList.Draw(_list.Matches, RowHeight, TabLayout.ListHeight(TabLayout.ItemsReserve), ref _list.Scroll, DrawRow);
            DrawDetailPanel();
            _originIdx = newOrigin;
        }

        /// <summary>
        /// Draws the mod-name filter row when the Modded origin tab is picked. The unique list
        /// of mod names across the catalog is cached and rebuilt only when the catalog version
        /// changes.
        /// </summary>
        private static void DrawModRow(IReadOnlyList<ItemEntry> entries)
        {
            if (_modNamesVersion != ItemCatalog.Version)
            {
                _modNamesVersion = ItemCatalog.Version;
                _modNames = entries
                    .Where(e => e.Origin == ItemOrigin.Modded && !string.IsNullOrEmpty(e.ModName))
                    .Select(e => e.ModName)
                    .Distinct()
                    .OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // If the selected mod no longer appears in the rebuilt name list, the selection
                // falls back to all mods.
                if (Array.IndexOf(_modNames, _modFilter) < 0)
                {
                    _modFilter = "";
                }
            }

            // With no named mods the row is skipped and _modFilter stays empty, so Fill applies no
            // mod filter.
            if (_modNames.Length == 0)
            {
                return;
            }

            _modFilter = _modPicker.Draw(_modNames, _modFilter);
        }

        private static void DrawQuantityStepper()
        {
            GUILayout.Label("Qty", GUILayout.Width(28f));
            if (GUILayout.Button("-10", GUILayout.Width(34f), GUILayout.Height(22f))) SetQuantity(_quantity - 10);
            if (GUILayout.Button("-", GUILayout.Width(24f), GUILayout.Height(22f))) SetQuantity(_quantity - 1);
            string text = GUILayout.TextField(_qtyText, GUILayout.Width(50f), GUILayout.Height(22f));
            // Text is parsed only when it changes. Unparsable text leaves _quantity as it was. A
            // parsed number is clamped, but the box keeps the typed text; for example, typing 0
            // sets the quantity to 1 while 0 stays shown.
            if (text != _qtyText)
            {
                _qtyText = text;
                if (int.TryParse(text, out int parsed))
                {
                    _quantity = Mathf.Clamp(parsed, 1, PluginConfig.MaxQuantity.Value);
                }
            }
            if (GUILayout.Button("+", GUILayout.Width(24f), GUILayout.Height(22f))) SetQuantity(_quantity + 1);
            if (GUILayout.Button("+10", GUILayout.Width(34f), GUILayout.Height(22f))) SetQuantity(_quantity + 10);
        }

        private static void SetQuantity(int value)
        {
            // The clamp keeps the value between 1 and MaxQuantity; for example, 5 minus 10 gives
            // 1. Rewriting _qtyText makes the box show the clamped value.
            _quantity = Mathf.Clamp(value, 1, PluginConfig.MaxQuantity.Value);
            _qtyText = _quantity.ToString();
        }

        private static void DrawRow(ItemEntry e)
        {
            GUILayout.BeginHorizontal(e.PrefabName == _selectedPrefab ? "box" : GUIStyle.none, GUILayout.Height(RowHeight));
            IconDrawer.Draw(e.Icon, 28f);
            // Vanilla items show V, and modded items show their mod name, or M when the name is
            // empty.
            string origin = e.Origin == ItemOrigin.Vanilla ? "V" : e.ModName.Length > 0 ? e.ModName : "M";
            if (GUILayout.Button($"{e.DisplayName}   <color={GuiStyles.DimColor}>{origin} · {e.ItemType}</color>", GuiStyles.RowLabel, GUILayout.Height(30f)))
            {
                _selectedPrefab = e.PrefabName;
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(new GUIContent("Give", "Give the quantity set above to the selected target."), GUILayout.Width(52f), GUILayout.Height(26f)))
            {
                RequestGive(e.PrefabName);
            }
            GUILayout.EndHorizontal();
        }

        private static void RequestGive(string prefabName)
        {
            AdminRpc.Send("give_item", GiveItemCommand.BuildArgs(prefabName, _quantity, TargetSelector.Current));
        }

        private static void DrawDetailPanel()
        {
            GUILayout.BeginVertical("box", GUILayout.Height(150f));
            var entry = ItemCatalog.ByPrefab(_selectedPrefab);
            if (entry == null)
            {
                GUILayout.Label("Select an item to see details.");
            }
            else
            {
                GUILayout.Label($"<b>{entry.DisplayName}</b>   <color={GuiStyles.DimColor}>{entry.PrefabName}</color>", GuiStyles.Info);
                if (!string.IsNullOrEmpty(entry.Description))
                {
                    GUILayout.Label(entry.Description, GuiStyles.Info);
                }
                // The mod name is added only for modded entries that have one. Otherwise the enum
                // name is printed.
                string originLabel = entry.Origin == ItemOrigin.Vanilla || entry.ModName.Length == 0
                    ? entry.Origin.ToString()
                    : $"Modded ({entry.ModName})";
                GUILayout.Label(
                    $"Type: {entry.ItemType}    Origin: {originLabel}    " +
                    $"Max stack: {entry.MaxStackSize}    Max quality: {entry.MaxQuality}\n" +
                    $"Weight: {entry.Weight:0.##}    Value: {entry.Value}    " +
                    $"Teleportable: {(entry.IsTeleportable ? "yes" : "no")}",
                    GuiStyles.Info);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button($"Give {_quantity}", GUILayout.Width(120f), GUILayout.Height(26f)))
                {
                    RequestGive(entry.PrefabName);
                }
            }
            GUILayout.EndVertical();
        }

        private static void Fill(IReadOnlyList<ItemEntry> entries, string filter, List<ItemEntry> outList)
        {
            // Ranking applies only when a search is typed and Name sort is chosen. In that case,
            // scores is kept parallel to outList, one score per added item, for ApplyRankedOrder.
            bool rank = filter.Length > 0 && _sortIdx == 0;
            var scores = rank ? new List<int>() : null;
            foreach (var e in entries)
            {
                if (_categoryIdx > 0 && (int)e.Category != _categoryIdx - 1) continue;
                if (_originIdx == 1 && e.Origin != ItemOrigin.Vanilla) continue;
                if (_originIdx == 2 && e.Origin != ItemOrigin.Modded) continue;
                if (_originIdx == 2 && _modFilter.Length > 0 && e.ModName != _modFilter) continue;
                int score = 0;
                if (filter.Length > 0)
                {
                    score = SearchRank.Score(e.DisplayName, e.PrefabName, filter);
                    // A negative score drops the entry. With no search, every entry that passes
                    // the filters is kept with score 0.
                    if (score < 0) continue;
                }
                outList.Add(e);
                scores?.Add(score);
            }
            if (rank)
            {
                SearchRank.ApplyRankedOrder(outList, scores, e => e.DisplayName);
                return;
            }
            // With no search and Name sort, neither branch runs, so the list keeps the catalog's
            // order.
            if (_sortIdx == 1)
            {
                // Ties on category fall through to item type, and then to a case-insensitive
                // comparison of display names.
                outList.Sort((a, b) =>
                {
                    int c = a.Category.CompareTo(b.Category);
                    if (c != 0) return c;
                    c = a.ItemType.CompareTo(b.ItemType);
                    if (c != 0) return c;
                    return string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
                });
            }
        }
    }
}
