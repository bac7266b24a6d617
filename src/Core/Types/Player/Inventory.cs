/*
 * Writes a periodic snapshot of the local player's equipment and inventory on the client. A
 * postfix on Player.Update runs each frame but logs only once EnvMan's game-clock seconds are at
 * least Logger.InventoryFrequency away from the last snapshot time, kept in a static field shared
 * by all Player instances. Each snapshot is one multi-line text block, with item lines formatted
 * by FormatItemData, sent through SafeLogWithAction.
 */
using System;
using HarmonyLib;

namespace YouAreBeingLogged.Core.Types.Player;
using System = global::System;

public class Inventory : Base
{
    /// <summary>
    /// Starts at 0, so the first snapshot comes once the clock is at least InventoryFrequency
    /// seconds away from 0.
    /// </summary>
    private static double LastInventory = 0;
    
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(
            typeof(Player_Update_Inventory_Patch)
        );
    }

    [HarmonyPatch(typeof(global::Player), "Update")]
    private static class Player_Update_Inventory_Patch
    {
        private static void Postfix(global::Player __instance)
        {
            if (Logger.IsServer) return;
            if (__instance == null) return;
            if (global::Player.m_localPlayer == null) return;
            if (EnvMan.instance == null) return;
            if (ZNet.instance == null) return;
            if (ZRoutedRpc.instance == null) return;
            // These checks limit the work to the Player object whose network view this client
            // owns.
            if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            if (!__instance.m_nview.IsOwner()) return;
            
            double currentSeconds = EnvMan.instance.m_totalSeconds;
            // Math.Abs makes a backward jump in the clock count as elapsed time too: with a last
            // snapshot at 900 and the clock now at 300, the delta is 600.
            double deltaInventory = Math.Abs(currentSeconds - LastInventory);

            if (deltaInventory >= Logger.InventoryFrequency)
            {
                // The timestamp is set before the inventory checks, so a missing inventory also
                // waits a full interval before the next attempt.
                LastInventory = currentSeconds;

                // Log full inventory contents
                if (global::Player.m_localPlayer.m_inventory != null && global::Player.m_localPlayer.m_inventory.m_inventory != null)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    
                    // Header
                    sb.Append("\n=== INVENTORY BEGIN ===\n\n");
                    
                    // Equipped items
                    sb.Append("EQUIPPED:\n");
                    // Seven equipment slots are checked in a fixed order; each filled one adds a
                    // line and raises this count.
                    int equippedCount = 0;
                    
                    if (global::Player.m_localPlayer.m_rightItem != null)
                    {
                        equippedCount++;
                        sb.Append(FormatItemData(global::Player.m_localPlayer.m_rightItem, "Right Hand"));
                    }
                    if (global::Player.m_localPlayer.m_leftItem != null)
                    {
                        equippedCount++;
                        sb.Append(FormatItemData(global::Player.m_localPlayer.m_leftItem, "Left Hand"));
                    }
                    if (global::Player.m_localPlayer.m_chestItem != null)
                    {
                        equippedCount++;
                        sb.Append(FormatItemData(global::Player.m_localPlayer.m_chestItem, "Chest"));
                    }
                    if (global::Player.m_localPlayer.m_legItem != null)
                    {
                        equippedCount++;
                        sb.Append(FormatItemData(global::Player.m_localPlayer.m_legItem, "Legs"));
                    }
                    if (global::Player.m_localPlayer.m_helmetItem != null)
                    {
                        equippedCount++;
                        sb.Append(FormatItemData(global::Player.m_localPlayer.m_helmetItem, "Helmet"));
                    }
                    if (global::Player.m_localPlayer.m_shoulderItem != null)
                    {
                        equippedCount++;
                        sb.Append(FormatItemData(global::Player.m_localPlayer.m_shoulderItem, "Shoulder"));
                    }
                    if (global::Player.m_localPlayer.m_utilityItem != null)
                    {
                        equippedCount++;
                        sb.Append(FormatItemData(global::Player.m_localPlayer.m_utilityItem, "Utility"));
                    }
                    
                    if (equippedCount == 0)
                    {
                        sb.Append("  (none)\n");
                    }
                    
                    // Inventory items
                    sb.Append("\nINVENTORY:\n");
                    int inventoryCount = 0;
                    
                    foreach (var item in global::Player.m_localPlayer.m_inventory.m_inventory)
                    {
                        if (item == null) continue;
                        // The count rises before the prefab check, so an item without a drop
                        // prefab still takes a slot number and counts in the total but prints no
                        // line: items A, B without prefab, C print Slot 1 and Slot 3 with a total
                        // of 3.
                        inventoryCount++;
                        if (item.m_dropPrefab == null) continue;

                        sb.Append(FormatItemData(item, $"Slot {inventoryCount}"));
                    }
                    
                    if (inventoryCount == 0)
                    {
                        sb.Append("  (empty)\n");
                    }
                    
                    // Footer
                    sb.Append($"\nTotal: {equippedCount} equipped, {inventoryCount} in inventory");
                    sb.Append("\n\n=== INVENTORY END ===");

                    SafeLogWithAction(Logger.LogType.Inventory, global::Player.m_localPlayer, sb.ToString());
                }
            }

        }
    }

    /**
     * Format item data with location and custom data
     */
    private static string FormatItemData(ItemDrop.ItemData itemData, string location)
    {
        // An item without a drop prefab yields an empty string, so an equipped one adds no line
        // although it was counted.
        if (itemData == null || itemData.m_dropPrefab == null) return "";
        
        string customDataJson = "{}";
        try {
            customDataJson = fastJSON.JSON.ToJSON(itemData.m_customData);
        } catch {
            customDataJson = "<error>";
        }
        
        // Durability is printed with one decimal, for example 87.46 as 87.5, and the custom data
        // JSON is inserted unquoted, unlike in the single-item loggers.
        return $"  [{location}] {itemData.m_dropPrefab.name} x{itemData.m_stack} " +
               $"{{\"Quality\":{itemData.m_quality}, \"Durability\":{itemData.m_durability:F1}, " +
               $"\"Crafter\":\"{itemData.m_crafterName}\", \"CrafterId\":{itemData.m_crafterID}, " +
               $"\"CustomData\":{customDataJson}}}\n";
    }
}
