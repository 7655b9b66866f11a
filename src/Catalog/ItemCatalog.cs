/*
 * Builds the list of spawnable items from ObjectDB's prefabs and caches it. Each qualifying
 * ItemDrop becomes an ItemEntry with localized text, a category derived from its item type, and a
 * vanilla or modded origin with a mod name looked up through ModAttribution. ItemCatalog builds
 * lazily through LazyCatalog and adds a by-name index; a last-priority postfix on ObjectDB.Awake
 * invalidates it and the status effect and Jotunn caches, so the next read rebuilds from the new
 * ObjectDB.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimAdminForge.Catalog
{
    /// <summary>
    /// Immutable snapshot of one item prefab's shared data, taken when the catalog is built.
    /// </summary>
    internal sealed class ItemEntry
    {
        public readonly GameObject Prefab;
        public readonly string PrefabName;
        public readonly string DisplayName;
        public readonly string Description;
        public readonly Sprite Icon;
        public readonly ItemDrop.ItemData.ItemType ItemType;
        public readonly ItemCategory Category;
        public readonly ItemOrigin Origin;
        public readonly string ModName;
        public readonly int MaxStackSize;
        public readonly int MaxQuality;
        public readonly float Weight;
        public readonly int Value;
        public readonly bool IsTeleportable;

        public ItemEntry(GameObject prefab, ItemDrop itemDrop, string displayName, string description)
        {
            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            Prefab = prefab;
            PrefabName = prefab.name;
            // An empty resolved name falls back to the prefab name, so DisplayName is never empty.
            DisplayName = string.IsNullOrEmpty(displayName) ? prefab.name : displayName;
            Description = description ?? string.Empty;
            Icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
            ItemType = shared.m_itemType;
            Category = Categorize(shared.m_itemType);
            // Vanilla entries get "" as ModName; modded ones ask ModAttribution, which also yields
            // "" when no source knows the prefab.
            Origin = VanillaSnapshot.IsVanilla(prefab.name) ? ItemOrigin.Vanilla : ItemOrigin.Modded;
            ModName = Origin == ItemOrigin.Modded ? ModAttribution.ItemModName(PrefabName) : "";
            // Stack size and quality are clamped to at least 1, e.g. a stored 0 becomes 1.
            MaxStackSize = Mathf.Max(1, shared.m_maxStackSize);
            MaxQuality = Mathf.Max(1, shared.m_maxQuality);
            Weight = shared.m_weight;
            Value = shared.m_value;
            IsTeleportable = shared.m_teleportable;
        }

        /// <summary>
        /// Item types not listed below fall through to Other; Torch counts as a weapon, Shield and
        /// Trinket as armor, Fish as food and ammo as resources.
        /// </summary>
        public static ItemCategory Categorize(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return ItemCategory.Weapons;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Trinket:
                case ItemDrop.ItemData.ItemType.Hands:
                    return ItemCategory.Armor;
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Fish:
                    return ItemCategory.Food;
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return ItemCategory.Resources;
                default:
                    return ItemCategory.Other;
            }
        }
    }

    // The catalog holds every ItemDrop registered with ObjectDB that has an icon, a name and an item type, sorted
    // by display name. It is cached until the next ObjectDB.Awake, and Invalidate() bumps Version so hosts can rebuild.
    internal static class ItemCatalog
    {
        /// <summary>
        /// The list is built on first read of Entries and rebuilt after Invalidate.
        /// </summary>
        private static readonly LazyCatalog<ItemEntry> _cat = new LazyCatalog<ItemEntry>(Build);
        /// <summary>
        /// Lazy name index over Entries; it must be cleared with the list or lookups would return
        /// entries from the old build.
        /// </summary>
        private static Dictionary<string, ItemEntry> _byPrefab;

        public static int Version => _cat.Version;
        public static IReadOnlyList<ItemEntry> Entries => _cat.Entries;

        public static void Invalidate()
        {
            _cat.Invalidate();
            _byPrefab = null;
        }

        public static ItemEntry ByPrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
                return null;
            if (_byPrefab == null)
            {
                // Built in sorted order, so if two entries share a prefab name the later one in
                // display-name order wins.
                _byPrefab = new Dictionary<string, ItemEntry>(Entries.Count, System.StringComparer.Ordinal);
                foreach (ItemEntry entry in Entries)
                    _byPrefab[entry.PrefabName] = entry;
            }
            _byPrefab.TryGetValue(prefabName, out ItemEntry value);
            return value;
        }

        private static List<ItemEntry> Build()
        {
            ObjectDB db = ObjectDB.instance;
            // With no ObjectDB or item list the empty result is cached until the next Invalidate.
            if (db == null || db.m_items == null)
                return new List<ItemEntry>();
            List<ItemEntry> result = new List<ItemEntry>(db.m_items.Count);
            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null)
                    continue;
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop == null)
                    continue;

                ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData?.m_shared;
                // Items without an icon, localizable name or real item type are left out as not
                // spawnable.
                if (shared == null || shared.m_icons == null || shared.m_icons.Length == 0)
                    continue;
                if (string.IsNullOrEmpty(shared.m_name) || shared.m_itemType == ItemDrop.ItemData.ItemType.None)
                    continue;

                // The prefab name is passed as the fallback when the shared name can't be
                // resolved.
                var displayName = CatalogLoc.ResolveOr(shared.m_name, prefab.name);
                var description = CatalogLoc.Resolve(shared.m_description);
                result.Add(new ItemEntry(prefab, itemDrop, displayName, description));
            }
            // Case-insensitive ordinal sort, e.g. "bronze axe" comes before "Club".
            result.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, System.StringComparison.OrdinalIgnoreCase));
            return result;
        }

        public static void LogSummary()
        {
            ManualLogSource log = Plugin.Log;
            var entries = Entries;
            var vanilla = entries.Count(e => e.Origin == ItemOrigin.Vanilla);
            var modded = entries.Count(e => e.Origin == ItemOrigin.Modded);
            log.LogInfo($"ItemCatalog: {entries.Count} spawnable items ({vanilla} vanilla, {modded} modded)");
            // Categories are ordered by their enum name text, not their numeric value.
            foreach (var group in entries.GroupBy(e => e.Category).OrderBy(g => g.Key.ToString()))
                log.LogDebug($"  {group.Key}: {group.Count()}");
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class ObjectDbAwakePatch
    {
        /// <summary>
        /// Last priority places this after other Awake postfixes, so caches are dropped after those
        /// mods have added their items.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            ItemCatalog.Invalidate();
            StatusEffectCatalog.Invalidate();
            JotunnAttribution.Invalidate();

            var count = ObjectDB.instance?.m_items?.Count ?? 0;
            // Summaries are only logged when ObjectDB holds more than 200 items, e.g. 150 logs
            // nothing.
            if (count > 200)
            {
                // A failing summary is logged as a warning instead of throwing out of
                // ObjectDB.Awake.
                try { ItemCatalog.LogSummary(); StatusEffectCatalog.LogSummary(); }
                catch (System.Exception ex) { Plugin.Log.LogWarning("catalog summary failed: " + ex.Message); }
            }
        }
    }
}
