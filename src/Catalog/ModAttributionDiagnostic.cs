/*
 * Logs the Harmony owner ids patching ObjectDB.Awake and ZNetScene.Awake, to show which mods
 * attribution could see. These prefixes use default priority, unlike the attribution hooks.
 */
using System.Linq;
using HarmonyLib;

namespace ValheimAdminForge.Catalog
{
    // Logs which Harmony owners patch ObjectDB.Awake and ZNetScene.Awake. Each method is logged once, at LogInfo,
    // on its first Awake.
    internal static class ModAttributionDiagnostic
    {
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class ItemsPatch
        {
            private static void Prefix()
            {
                // The flag is set before logging, so a throw while logging won't cause a retry on
                // the next Awake.
                if (_itemsLogged) return;
                _itemsLogged = true;
                LogPatchOwners(typeof(ObjectDB), nameof(ObjectDB.Awake));
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class CreaturesPatch
        {
            private static void Prefix()
            {
                if (_creaturesLogged) return;
                _creaturesLogged = true;
                LogPatchOwners(typeof(ZNetScene), nameof(ZNetScene.Awake));
            }
        }

        private static void LogPatchOwners(System.Type type, string methodName)
        {
            var original = AccessTools.Method(type, methodName);
            HarmonyLib.Patches info = original != null ? Harmony.GetPatchInfo(original) : null;
            if (info == null)
            {
                Plugin.Log.LogInfo($"Admin Forge: mod-attribution check — nothing patches {type.Name}.{methodName}");
                return;
            }
            // Owners from all four patch kinds are merged, de-duplicated and sorted ordinally, so
            // a mod with several patches appears once.
            string[] owners = info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                .Select(p => p.owner).Distinct().OrderBy(o => o, System.StringComparer.Ordinal).ToArray();
            // An empty owner list is logged separately from the "nothing patches" case.
            Plugin.Log.LogInfo(owners.Length == 0
                ? $"Admin Forge: mod-attribution check — {type.Name}.{methodName} has patch entries but no owners?"
                : $"Admin Forge: mod-attribution check — {type.Name}.{methodName} patched by: " + string.Join(", ", owners));
        }

        private static bool _itemsLogged, _creaturesLogged;
    }
}
