/*
 * Reads ObjectDB's status effects into immutable entries holding the name hash, localized name and
 * tooltip, icon, category, duration and vanilla or mod origin, sorted by display name in a
 * LazyCatalog. ByHash lazily builds a hash-keyed dictionary over that list, and Invalidate clears
 * both together. LogSummary counts how many entries are vanilla and how many are modded.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAdminForge.Catalog
{
    /// <summary>
    /// Immutable view of one status effect, read from ObjectDB at catalog build time.
    /// </summary>
    internal sealed class StatusEffectEntry
    {
        /// <summary>The hash ObjectDB.GetStatusEffect and SEMan look effects up by.</summary>
        public readonly int NameHash;
        public readonly string InternalName;
        public readonly string DisplayName;
        public readonly Sprite Icon;
        public readonly string Category;
        public readonly string Tooltip;
        public readonly float Ttl;
        public readonly bool IsVanilla;
        public readonly string ModName;

        public StatusEffectEntry(StatusEffect effect, string displayName, string tooltip)
        {
            NameHash = effect.NameHash();
            InternalName = effect.name;
            // Build already falls back to the object name. This also covers an empty display name
            // passed in.
            DisplayName = string.IsNullOrEmpty(displayName) ? effect.name : displayName;
            Icon = effect.m_icon;
            Category = effect.m_category ?? string.Empty;
            Tooltip = tooltip ?? string.Empty;
            Ttl = effect.m_ttl;
            // Checked by the asset name, not m_name, matching what VanillaSnapshot records from
            // ObjectDB.m_StatusEffects.
            IsVanilla = VanillaSnapshot.IsVanilla(effect.name);
            ModName = IsVanilla ? "" : ModAttribution.StatusEffectModName(effect.name);
        }
    }

    // Every status effect registered with ObjectDB, sorted by display name; cached until the next ObjectDB.Awake
    // (ObjectDbAwakePatch invalidates it).
    internal static class StatusEffectCatalog
    {
        private static readonly LazyCatalog<StatusEffectEntry> _cat = new LazyCatalog<StatusEffectEntry>(Build);
        /// <summary>
        /// Built on the first ByHash call and cleared by Invalidate along with the list.
        /// </summary>
        private static Dictionary<int, StatusEffectEntry> _byHash;

        public static int Version => _cat.Version;
        public static IReadOnlyList<StatusEffectEntry> Entries => _cat.Entries;

        public static void Invalidate()
        {
            _cat.Invalidate();
            _byHash = null;
        }

        public static StatusEffectEntry ByHash(int nameHash)
        {
            // A hash of 0 returns null without building the dictionary.
            if (nameHash == 0)
                return null;
            if (_byHash == null)
            {
                // If two effects share a hash, the later one in sorted order overwrites the
                // earlier.
                _byHash = new Dictionary<int, StatusEffectEntry>(Entries.Count);
                foreach (StatusEffectEntry entry in Entries)
                    _byHash[entry.NameHash] = entry;
            }
            _byHash.TryGetValue(nameHash, out StatusEffectEntry value);
            return value;
        }

        private static List<StatusEffectEntry> Build()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_StatusEffects == null)
                return new List<StatusEffectEntry>();
            // Sized to ObjectDB's count, but null effects are skipped, so the list may end up
            // shorter.
            List<StatusEffectEntry> result = new List<StatusEffectEntry>(db.m_StatusEffects.Count);
            foreach (StatusEffect effect in db.m_StatusEffects)
            {
                if (effect == null)
                    continue;
                // The display name falls back to the asset name, and the tooltip to "" when there
                // is no translation.
                result.Add(new StatusEffectEntry(effect, CatalogLoc.ResolveOr(effect.m_name, effect.name), CatalogLoc.Resolve(effect.m_tooltip)));
            }
            result.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, System.StringComparison.OrdinalIgnoreCase));
            return result;
        }

        public static void LogSummary()
        {
            var entries = Entries;
            // For example, 120 entries with 100 vanilla logs "120 status effects (100 vanilla, 20
            // modded)".
            var vanilla = entries.Count(e => e.IsVanilla);
            Plugin.Log.LogInfo($"StatusEffectCatalog: {entries.Count} status effects ({vanilla} vanilla, {entries.Count - vanilla} modded)");
        }
    }
}
