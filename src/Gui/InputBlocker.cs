/*
 * Stops gameplay from reacting to input while AdminWindow.IsOpen is true, using Harmony patches
 * that check that flag on every call instead of being switched on and off. The player and
 * controller TakeInput checks are forced false, ZInput button and key queries return false, axis
 * and trigger queries return 0, and the mouse delta returns zero. A postfix on the camera's
 * mouse-capture update unlocks and shows the cursor after the game has set it.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAdminForge.Gui
{
    /// <summary>
    /// Freezes the game world while the admin window is open by suppressing the raw input
    /// queries the gameplay controllers read, and frees the cursor so the window can be used.
    /// </summary>
    internal static class InputBlocker
    {
        private static bool Blocking => AdminWindow.IsOpen;

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class FreeCursor
        {
            /// <summary>
            /// Runs after the game's own capture logic, so the free, visible cursor overrides the
            /// lock state the game just set. When the window is closed, the game's choice stands.
            /// </summary>
            private static void Postfix()
            {
                if (!Blocking)
                {
                    return;
                }
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class SuppressTakeInput
        {
            /// <summary>
            /// A false result tells the caller the player is not taking input on this call. When
            /// the window is closed, the original result passes through unchanged.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (Blocking)
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class SuppressControllerTakeInput
        {
            private static void Postfix(ref bool __result)
            {
                if (Blocking)
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch]
        private static class BlockBoolGetters
        {
            /// <summary>
            /// Harmony patches every method in this list with the same Prefix and Postfix, which is
            /// why each of them must return a bool.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods() => new MethodInfo[]
            {
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton)),
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown)),
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonUp)),
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseButton)),
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseButtonDown)),
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseButtonUp)),
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetKey)),
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetKeyDown)),
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetKeyUp))
            };

            /// <summary>
            /// Returning false skips the original query, so no button or key state is read while
            /// blocking.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (!Blocking)
                {
                    return true;
                }
                __result = false;
                return false;
            }

            /// <summary>
            /// Harmony runs postfixes even when a prefix skipped the original, so this sets false
            /// again at the end of each patched call while blocking.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (Blocking)
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch]
        private static class BlockFloatGetters
        {
            private static IEnumerable<MethodBase> TargetMethods() => new MethodInfo[]
            {
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel)),
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetJoyLeftStickX)),
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetJoyLeftStickY)),
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetJoyRightStickX)),
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetJoyRightStickY)),
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetJoyLTrigger)),
                AccessTools.Method(typeof(ZInput), nameof(ZInput.GetJoyRTrigger))
            };

            /// <summary>
            /// Zero is the neutral value for the scroll wheel, the stick axes and the triggers, so
            /// the game sees no movement.
            /// </summary>
            private static bool Prefix(ref float __result)
            {
                if (!Blocking)
                {
                    return true;
                }
                __result = 0f;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseDelta))]
        private static class BlockMouseDelta
        {
            /// <summary>
            /// A zero delta leaves mouse-look nothing to act on while the window is open.
            /// </summary>
            private static bool Prefix(ref Vector2 __result)
            {
                if (!Blocking)
                {
                    return true;
                }
                __result = Vector2.zero;
                return false;
            }
        }
    }
}
