using HarmonyLib;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Patches
{
    /// <summary>
    /// GetHoverName → prefixes the player's name with their tag, in the tag's colour.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    internal static class PlayerHoverNameTagPatch
    {
        private static void Postfix(Player __instance, ref string __result)
        {
            if (__instance == null)
            {
                return;
            }

            // A character without a received tag keeps its name unchanged.
            var tag = PlayerTags.For(__instance.GetZDOID());
            if (tag != null)
            {
                // Unity rich-text markup; the colour string from the file is inserted as it is.
                __result = $"<color={tag.Color}>[{tag.Text}]</color> " + __result;
            }
        }
    }

}
