namespace ValheimAdminForge.Catalog
{
    // Resolves which mod a prefab or status effect came from. Jotunn's registry is checked first. After that comes
    // the Harmony patch owner recorded around ObjectDB.Awake and ZNetScene.Awake. The result is "" if neither knows.
    internal static class ModAttribution
    {
        /// <summary>
        /// Jotunn's answer wins over the Harmony diff when both know the prefab.
        /// </summary>
        public static string ItemModName(string prefabName)
            => JotunnAttribution.ItemOwner(prefabName)?.name ?? HarmonyPatchAttribution.ItemOwner(prefabName) ?? "";

        public static string CreatureModName(string prefabName)
            => JotunnAttribution.CreatureOwner(prefabName)?.name ?? HarmonyPatchAttribution.CreatureOwner(prefabName) ?? "";

        public static string StatusEffectModName(string effectName)
            => JotunnAttribution.StatusEffectOwner(effectName)?.name ?? HarmonyPatchAttribution.StatusEffectOwner(effectName) ?? "";
    }
}
