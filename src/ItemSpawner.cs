/*
 * Gives a named item prefab to the local player by adding it to their inventory in pieces no
 * larger than the item's maximum stack size. Each missing precondition (player, ObjectDB, prefab,
 * ItemDrop component) returns early through Fail. A run that adds at least one piece reports the
 * count actually added, which can be less than requested.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimAdminForge
{
    /// <summary>Spawns items into the local player's inventory in stack-sized chunks.</summary>
    internal static class ItemSpawner
    {
        public static bool GiveToLocalPlayer(string prefabName, int amount)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return Fail(null, $"can't spawn '{prefabName}': no local player");
            }

            var objectDb = ObjectDB.instance;
            if (objectDb == null)
            {
                return Fail(player, $"can't spawn '{prefabName}': ObjectDB not ready");
            }

            var itemPrefab = objectDb.GetItemPrefab(prefabName);
            if (itemPrefab == null)
            {
                return Fail(player, $"unknown item '{prefabName}'");
            }

            var itemDrop = itemPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                return Fail(player, $"'{prefabName}' is not an item (no ItemDrop)");
            }

            // A maximum stack size of 0 or below is treated as 1, so every loop pass removes at
            // least one from remaining.
            int stackSize = Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize);
            var inventory = player.GetInventory();
            // A requested amount of 0 or below still gives one item.
            int remaining = Mathf.Max(1, amount);
            int added = 0;

            while (remaining > 0)
            {
                // Example: amount 120 with stack size 50 gives pieces of 50, 50 and 20.
                int chunk = Mathf.Min(remaining, stackSize);
                // The first refused add ends the loop, but the pieces already added stay, so a
                // partial give still returns true.
                if (!inventory.AddItem(itemPrefab, chunk))
                {
                    break; // inventory full
                }
                added += chunk;
                remaining -= chunk;
            }

            if (added == 0)
            {
                return Fail(player, $"inventory full — gave 0x {prefabName}");
            }

            Plugin.Log.LogInfo($"Gave {added}x {prefabName} (requested {amount})");
            player.Message(MessageHud.MessageType.Center, $"Spawned {added}x {prefabName}");
            return true;
        }

        /// <summary>
        /// Every code path that can't spawn lands here: the reason is logged and, when there
        /// is a player, shown on screen. Always returns <c>false</c>.
        /// </summary>
        private static bool Fail(Player player, string message)
        {
            Plugin.Log.LogWarning(message);
            player?.Message(MessageHud.MessageType.Center, message);
            return false;
        }
    }
}
