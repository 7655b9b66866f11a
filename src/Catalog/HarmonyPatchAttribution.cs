/*
 * Records which mod added each item, creature prefab and status effect by timing other mods'
 * Harmony patches on ObjectDB.Awake and ZNetScene.Awake. Three setup hooks call WrapAll, which
 * reads Harmony's patch info for both Awake methods and patches each foreign patch method with a
 * snapshot prefix and a diff postfix. The prefix pushes a copy of the current list, keyed by that
 * patch method. The postfix pops it and writes every new name, mapped to the owner resolved at
 * wrap time, into one of three name maps. ItemOwner, CreatureOwner and StatusEffectOwner read
 * those maps, so they only know about additions made by patches that ran after being wrapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValheimAdminForge.Catalog
{
    // Wraps every other mod's Harmony prefix and postfix on ObjectDB.Awake and ZNetScene.Awake. Admin Forge's own
    // patches and Jotunn's are skipped. Each wrapper snapshots the prefab and status effect lists before the wrapped
    // patch runs. It diffs them afterwards, so every new entry is attributed to the mod that owns that patch.
    internal static class HarmonyPatchAttribution
    {
        /// <summary>
        /// Jotunn's patches are excluded from wrapping; ModAttribution asks Jotunn's own registry
        /// first for those names.
        /// </summary>
        private const string JotunnGuid = "com.jotunn.jotunn";

        /// <summary>
        /// Name-to-mod maps filled only by Diff and DiffEffects, compared ordinally; if two diffs
        /// record the same name, the later owner replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, string> _itemOwners = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _creatureOwners = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _statusEffectOwners = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each wrapped patch method maps to the owner resolved at wrap time (null if it couldn't be resolved).
        private static readonly Dictionary<MethodBase, string> _wrappedOwner = new Dictionary<MethodBase, string>();
        /// <summary>
        /// Keyed by the wrapped patch method, not by Awake, so each foreign patch keeps its own
        /// snapshots.
        /// </summary>
        private static readonly Dictionary<MethodBase, Stack<HashSet<GameObject>>> _before = new Dictionary<MethodBase, Stack<HashSet<GameObject>>>();
        private static readonly Dictionary<MethodBase, Stack<HashSet<StatusEffect>>> _beforeEffects = new Dictionary<MethodBase, Stack<HashSet<StatusEffect>>>();
        /// <summary>
        /// Created on the first wrap that finds patch info and reused for every later wrap.
        /// </summary>
        private static Harmony _wrapper;
        // While Awake runs, the instance statics may not be set yet, so the awaking instances are kept here.
        private static ZNetScene _awakingScene;
        /// <summary>
        /// Set by the setup prefixes and never cleared, so Db() and ScenePrefabs() fall back to the
        /// last instance that ran Awake.
        /// </summary>
        private static ObjectDB _awakingDb;

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class ItemsSetup
        {
            /// <summary>
            /// First priority makes this prefix run ahead of other mods' prefixes on
            /// ObjectDB.Awake, so the awaking instance is stored before any wrapped patch needs it.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(ObjectDB __instance)
            {
                _awakingDb = __instance;
                WrapAll();
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class CreaturesSetup
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(ZNetScene __instance)
            {
                _awakingScene = __instance;
                // WrapAll runs on each Awake as well as at startup, so patches added after
                // FejdStartup.Awake are also wrapped, while ones wrapped earlier are skipped.
                WrapAll();
            }
        }

        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Awake))]
        private static class EarlySetup
        {
            /// <summary>
            /// Last priority lets this postfix run after other FejdStartup.Awake postfixes, so
            /// patches they add on the two Awake methods can be wrapped.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                WrapAll();
            }
        }

        private static List<GameObject> ScenePrefabs()
        {
            // Before ZNetScene.instance is set, e.g. during ZNetScene.Awake, the instance stored
            // by the CreaturesSetup prefix is used.
            ZNetScene scene = ZNetScene.instance != null ? ZNetScene.instance : _awakingScene;
            return scene != null ? scene.m_prefabs : null;
        }

        private static ObjectDB Db()
        {
            return ObjectDB.instance != null ? ObjectDB.instance : _awakingDb;
        }

        public static string ItemOwner(string prefabName)
        {
            // Returns null both for an empty or null name and for a name no diff has recorded.
            return !string.IsNullOrEmpty(prefabName) && _itemOwners.TryGetValue(prefabName, out string owner) ? owner : null;
        }
        public static string CreatureOwner(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) && _creatureOwners.TryGetValue(prefabName, out string owner) ? owner : null;
        }
        public static string StatusEffectOwner(string effectName)
        {
            return !string.IsNullOrEmpty(effectName) && _statusEffectOwners.TryGetValue(effectName, out string owner) ? owner : null;
        }

        /// <summary>
        /// Both targets are wrapped on every call, whichever Awake triggered it.
        /// </summary>
        private static void WrapAll()
        {
            WrapOtherPatches(typeof(ObjectDB), nameof(ObjectDB.Awake), isItems: true);
            WrapOtherPatches(typeof(ZNetScene), nameof(ZNetScene.Awake), isItems: false);
        }

        private static void WrapOtherPatches(Type targetType, string methodName, bool isItems)
        {
            try
            {
                MethodInfo original = AccessTools.Method(targetType, methodName);
                HarmonyLib.Patches info = original != null ? Harmony.GetPatchInfo(original) : null;
                // No patch info means no mod patches this method yet, so nothing is wrapped and
                // the Harmony instance isn't created.
                if (info == null) return;
                _wrapper = _wrapper ?? new Harmony("com.lansafen.valheimadminforge.modattrib");
                HarmonyMethod prefix = new HarmonyMethod(AccessTools.Method(typeof(HarmonyPatchAttribution),
                    isItems ? nameof(ItemWrapPrefix) : nameof(CreatureWrapPrefix)));
                HarmonyMethod postfix = new HarmonyMethod(AccessTools.Method(typeof(HarmonyPatchAttribution),
                    isItems ? nameof(ItemWrapPostfix) : nameof(CreatureWrapPostfix)));
                // Only prefixes and postfixes are wrapped; transpilers and finalizers on Awake get
                // no attribution.
                foreach (Patch patch in info.Prefixes.Concat(info.Postfixes))
                {
                    // The check against _wrappedOwner keeps the three WrapAll calls from wrapping
                    // the same patch method twice.
                    if (patch.owner == "com.lansafen.valheimadminforge" || patch.owner == JotunnGuid || patch.PatchMethod == null
                        || _wrappedOwner.ContainsKey(patch.PatchMethod)) continue;
                    // The owner is stored before patching, so a patch whose wrap fails is still
                    // marked and is not tried again; a null owner makes its diffs record nothing.
                    _wrappedOwner[patch.PatchMethod] = ResolveModName(patch.owner, patch.PatchMethod);
                    // Harmony passes the wrapped patch method as __originalMethod to the wrapper
                    // prefix and postfix, which is how the snapshot is matched to its owner.
                    try { _wrapper.Patch(patch.PatchMethod, prefix: prefix, postfix: postfix); }
                    catch (Exception ex) { Plugin.Log.LogDebug($"Admin Forge: couldn't wrap {patch.owner}'s patch on {targetType.Name}.{methodName}: {ex.Message}"); }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Admin Forge: mod-attribution wrap setup failed for {targetType.Name}.{methodName}: {ex.Message}"); }
        }

        // The BepInPlugin name of the Harmony owner. It falls back to the plugin whose assembly declares the patch
        // method and is null if neither is found.
        private static string ResolveModName(string owner, MethodBase patchMethod)
        {
            // First tries the Harmony owner id as a BepInEx plugin GUID.
            if (Chainloader.PluginInfos.TryGetValue(owner, out PluginInfo info) && info?.Metadata != null)
                return info.Metadata.Name;

            Assembly assembly = patchMethod.DeclaringType?.Assembly;
            if (assembly != null)
            {
                // Otherwise the first loaded plugin whose instance type lives in the patch
                // method's assembly wins.
                foreach (PluginInfo pi in Chainloader.PluginInfos.Values)
                {
                    if (pi?.Instance != null && pi.Instance.GetType().Assembly == assembly)
                        return pi.Metadata.Name;
                }
            }
            return null;
        }

        private static void ItemWrapPrefix(MethodBase __originalMethod)
        {
            // ObjectDB holds both items and status effects, so one item patch is snapshotted for
            // both lists.
            ObjectDB db = Db();
            Snapshot(__originalMethod, db != null ? db.m_items : null);
            SnapshotEffects(__originalMethod, db != null ? db.m_StatusEffects : null);
        }
        private static void ItemWrapPostfix(MethodBase __originalMethod)
        {
            ObjectDB db = Db();
            Diff(__originalMethod, db != null ? db.m_items : null, _itemOwners);
            DiffEffects(__originalMethod, db != null ? db.m_StatusEffects : null, _statusEffectOwners);
        }
        private static void CreatureWrapPrefix(MethodBase __originalMethod) { Snapshot(__originalMethod, ScenePrefabs()); }
        private static void CreatureWrapPostfix(MethodBase __originalMethod) { Diff(__originalMethod, ScenePrefabs(), _creatureOwners); }

        private static void Snapshot(MethodBase originalMethod, List<GameObject> list)
        {
            // A null list snapshots as empty; if the list exists by the postfix, every entry in it
            // counts as new, e.g. 300 items all attributed to that patch's mod.
            HashSet<GameObject> set = list != null ? new HashSet<GameObject>(list) : new HashSet<GameObject>();
            if (!_before.TryGetValue(originalMethod, out Stack<HashSet<GameObject>> stack))
                _before[originalMethod] = stack = new Stack<HashSet<GameObject>>();
            stack.Push(set);
        }

        // The stack pairs each postfix with its own prefix when calls nest.
        private static void Diff(MethodBase originalMethod, List<GameObject> list, Dictionary<string, string> owners)
        {
            // No pushed snapshot means the prefix didn't run for this call, so nothing is diffed.
            if (!_before.TryGetValue(originalMethod, out Stack<HashSet<GameObject>> stack) || stack.Count == 0) return;
            // The snapshot is popped before the other checks, keeping the stack balanced even when
            // nothing gets recorded.
            HashSet<GameObject> before = stack.Pop();
            if (list == null || !_wrappedOwner.TryGetValue(originalMethod, out string owner) || owner == null) return;
            foreach (GameObject go in list)
                if (go != null && !before.Contains(go)) owners[go.name] = owner;
        }

        private static void SnapshotEffects(MethodBase originalMethod, List<StatusEffect> list)
        {
            HashSet<StatusEffect> set = list != null ? new HashSet<StatusEffect>(list) : new HashSet<StatusEffect>();
            if (!_beforeEffects.TryGetValue(originalMethod, out Stack<HashSet<StatusEffect>> stack))
                _beforeEffects[originalMethod] = stack = new Stack<HashSet<StatusEffect>>();
            stack.Push(set);
        }

        private static void DiffEffects(MethodBase originalMethod, List<StatusEffect> list, Dictionary<string, string> owners)
        {
            // Mirrors Diff for status effects, using its own snapshot stack so item and effect
            // snapshots of the same patch stay paired.
            if (!_beforeEffects.TryGetValue(originalMethod, out Stack<HashSet<StatusEffect>> stack) || stack.Count == 0) return;
            HashSet<StatusEffect> before = stack.Pop();
            if (list == null || !_wrappedOwner.TryGetValue(originalMethod, out string owner) || owner == null) return;
            foreach (StatusEffect effect in list)
                if (effect != null && !before.Contains(effect)) owners[effect.name] = owner;
        }
    }
}
