/*
 * Lists every non-player creature prefab in ZNetScene, each captured once as an immutable entry
 * holding its faction, base health, boss and tame flags, and whether it is vanilla or which mod
 * added it. The list is sorted by localized display name and held in a LazyCatalog. A dictionary
 * built on the first ByPrefab call serves prefab-name lookups over that list. A last-running
 * postfix on ZNetScene.Awake drops both, so the next read rebuilds from the scene's current
 * prefabs.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimAdminForge.Catalog
{
    /// <summary>
    /// Immutable view of one spawnable creature, read from its ZNetScene prefab at catalog build
    /// time.
    /// </summary>
    internal sealed class CreatureEntry
    {
        public readonly string PrefabName;
        public readonly string DisplayName;
        public readonly Character.Faction Faction;
        public readonly float BaseHealth;
        public readonly bool IsBoss;
        public readonly bool IsTameable;
        public readonly bool IsVanilla;
        public readonly string ModName;

        public CreatureEntry(GameObject prefab, Character character, string displayName)
        {
            PrefabName = prefab.name;
            // Build already passes the prefab name as the localization fallback. This also covers
            // an empty display name from any other caller.
            DisplayName = string.IsNullOrEmpty(displayName) ? prefab.name : displayName;
            Faction = character.m_faction;
            BaseHealth = character.m_health;
            IsBoss = character.m_boss;
            IsTameable = prefab.GetComponent<Tameable>() != null;
            IsVanilla = VanillaSnapshot.IsVanilla(prefab.name);
            // Attribution is only looked up for non-vanilla prefabs, and vanilla ones get "".
            ModName = IsVanilla ? "" : ModAttribution.CreatureModName(prefab.name);
        }
    }

    // Every ZNetScene prefab that carries a Character and is not a player, sorted by display name; cached until the
    // next ZNetScene.Awake.
    internal static class CreatureCatalog
    {
        private static readonly LazyCatalog<CreatureEntry> _cat = new LazyCatalog<CreatureEntry>(Build);
        /// <summary>
        /// Built from Entries by the first ByPrefab call. Invalidate clears it together with the
        /// catalog, so lookups never outlive the list they were built from.
        /// </summary>
        private static Dictionary<string, CreatureEntry> _byPrefab;

        public static int Version => _cat.Version;
        public static IReadOnlyList<CreatureEntry> Entries => _cat.Entries;

        public static void Invalidate()
        {
            _cat.Invalidate();
            _byPrefab = null;
        }

        public static CreatureEntry ByPrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
                return null;
            if (_byPrefab == null)
            {
                // Keys are ordinal and case-sensitive. If two prefabs share a name, the one later
                // in sorted order wins.
                _byPrefab = new Dictionary<string, CreatureEntry>(Entries.Count, System.StringComparer.Ordinal);
                foreach (CreatureEntry entry in Entries)
                    _byPrefab[entry.PrefabName] = entry;
            }
            _byPrefab.TryGetValue(prefabName, out CreatureEntry value);
            return value;
        }

        private static List<CreatureEntry> Build()
        {
            ZNetScene scene = ZNetScene.instance;
            // With no scene or prefab list yet, this returns an empty list rather than null, so
            // Entries and ByPrefab still work.
            if (scene == null || scene.m_prefabs == null)
                return new List<CreatureEntry>();
            List<CreatureEntry> result = new List<CreatureEntry>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null)
                    continue;
                Character character = prefab.GetComponent<Character>();
                // Player prefabs also carry a Character, so they are excluded here.
                if (character == null || prefab.GetComponent<Player>() != null)
                    continue;
                result.Add(new CreatureEntry(prefab, character, CatalogLoc.ResolveOr(character.m_name, prefab.name)));
            }
            // Case-insensitive, so "boar" sorts before "Deer".
            result.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, System.StringComparison.OrdinalIgnoreCase));
            return result;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZNetSceneAwakePatch
    {
        /// <summary>
        /// Runs last, like ObjectDbAwakePatch, so a catalog read before the world loaded is rebuilt
        /// from the finished prefab list.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            CreatureCatalog.Invalidate();
        }
    }
}
