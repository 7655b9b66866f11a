/*
 * Reads Jotunn's ModRegistry through reflection to map each registered item, creature and status
 * effect name to the mod that registered it. Each map is built on first lookup and kept until
 * Invalidate, which ObjectDB.Awake's postfix calls; without Jotunn loaded every map is empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ValheimAdminForge.Catalog
{
    internal static class JotunnAttribution
    {
        private const string JotunnGuid = "com.jotunn.jotunn";

        private static Dictionary<string, (string, string)> _items;
        private static Dictionary<string, (string, string)> _creatures;
        private static Dictionary<string, (string, string)> _statusEffects;

        public static void Invalidate()
        {
            _items = null;
            _creatures = null;
            _statusEffects = null;
        }

        public static (string guid, string name)? ItemOwner(string prefabName) => Lookup(Items, prefabName);
        public static (string guid, string name)? CreatureOwner(string prefabName) => Lookup(Creatures, prefabName);
        public static (string guid, string name)? StatusEffectOwner(string effectName) => Lookup(StatusEffects, effectName);

        /// <summary>
        /// Each category names its registry getter and the property holding the prefab or effect
        /// object.
        /// </summary>
        private static Dictionary<string, (string guid, string name)> Items => _items ?? (_items = Build("GetItems", "ItemPrefab"));
        private static Dictionary<string, (string guid, string name)> Creatures => _creatures ?? (_creatures = Build("GetCreatures", "Prefab"));
        private static Dictionary<string, (string guid, string name)> StatusEffects => _statusEffects ?? (_statusEffects = Build("GetStatusEffects", "StatusEffect"));

        private static (string guid, string name)? Lookup(Dictionary<string, (string guid, string name)> map, string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            // Names missing from the map give null, letting ModAttribution fall through to the
            // Harmony-patch source.
            return map.TryGetValue(prefabName, out (string guid, string name) source) ? source : ((string, string)?)null;
        }

        private static Dictionary<string, (string guid, string name)> Build(string registryGetterName, string prefabPropertyName)
        {
            var map = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
            try
            {
                if (!Chainloader.PluginInfos.ContainsKey(JotunnGuid)) return map; // Jotunn not installed
                Type registry = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "Jotunn")?.GetType("Jotunn.Utils.ModRegistry");
                MethodInfo getter = registry?.GetMethod(registryGetterName, BindingFlags.Static | BindingFlags.Public);
                // A missing assembly, type or getter, or a non-enumerable result, yields an empty
                // map that stays cached until Invalidate.
                if (!(getter?.Invoke(null, null) is IEnumerable infos)) return map;

                PropertyInfo prefabProp = null, sourceModProp = null;
                foreach (object info in infos)
                {
                    if (info == null) continue;
                    Type t = info.GetType();
                    // The prefab property is looked up again whenever the entry's type differs
                    // from the type declaring the cached property.
                    if (prefabProp == null || prefabProp.DeclaringType != t) prefabProp = t.GetProperty(prefabPropertyName);
                    if (sourceModProp == null) sourceModProp = t.GetProperty("SourceMod") ?? sourceModProp;
                    // Entries whose prefab is missing or a destroyed Unity object are skipped.
                    if (!(prefabProp?.GetValue(info) is UnityEngine.Object prefab) || prefab == null) continue;
                    if (!(sourceModProp?.GetValue(info) is BepInPlugin mod)) continue;
                    // Keyed by object name; a later entry with the same name overwrites an earlier
                    // one.
                    map[prefab.name] = (mod.GUID, mod.Name);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Admin Forge: Jotunn mod-attribution lookup ({registryGetterName}) failed: {ex.Message}");
                // Partial results are discarded on failure, so the cached map is empty rather than
                // half built.
                map.Clear();
            }
            return map;
        }
    }
}
