using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimAdminForge.Catalog
{
    // Remembers the names the game's own lists hold before any mod adds to them: ObjectDB's items and status
    // effects and ZNetScene's prefabs, read at the very start of their Awake. Everything else counts as modded.
    internal static class VanillaSnapshot
    {
        private static readonly HashSet<string> _names = new HashSet<string>(StringComparer.Ordinal);

        public static bool IsVanilla(string name)
        {
            return !string.IsNullOrEmpty(name) && _names.Contains(name);
        }

        private static void Record(List<GameObject> prefabs)
        {
            if (prefabs == null) return;
            foreach (GameObject prefab in prefabs)
                if (prefab != null) _names.Add(prefab.name);
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class ObjectDbSnapshot
        {
            /// <summary>
            /// Runs first, before other mods' prefixes on the same Awake can add their content.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(ObjectDB __instance)
            {
                Record(__instance.m_items);
                if (__instance.m_StatusEffects == null) return;
                foreach (StatusEffect effect in __instance.m_StatusEffects)
                    if (effect != null) _names.Add(effect.name);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class ZNetSceneSnapshot
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(ZNetScene __instance)
            {
                Record(__instance.m_prefabs);
            }
        }
    }
}
