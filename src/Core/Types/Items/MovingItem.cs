/*
 * Logs item moves between inventories while a container is open in the inventory screen. Two
 * nested prefixes cover the two MoveItemToThis overloads, the one taking an inventory and an item
 * and the one that also takes three ints; both build the same message from the item's prefab name,
 * stack, crafter, crafter ID, quality and custom data, then add a direction by comparing the open
 * container's inventory with the source and the target.
 */
using System;
using HarmonyLib;

namespace YouAreBeingLogged.Core.Types.Items;

public class MovingItem : Base
{
    /// <summary>
    /// Each overload needs its own patch class, because a HarmonyPatch attribute with an argument
    /// list selects exactly one overload.
    /// </summary>
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(
            typeof(Inventory_MoveItemToThis_Simple_Patch)
        );

        harmony.PatchAll(
            typeof(Inventory_MoveItemToThis_Extended_Patch)
        );
    }
    
    /*
     * Prefix patch for moving items with a container open.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;ItemMoved;CurrentUnixTimeStamp
     * Harmony patch to call MovingItem.Inventory_MoveItemToThis_Simple_Patch.Prefix() on Inventory.MoveItemToThis()
     */
    [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(global::ItemDrop.ItemData) })]
    private static class Inventory_MoveItemToThis_Simple_Patch
    {
        // Harmony binds these parameters by name to the original's; __instance is the inventory
        // receiving the item.
        private static void Prefix(Inventory __instance, Inventory fromInventory, global::ItemDrop.ItemData item)
        {
            // Casually to ensure the interacting is with containers.
            if (InventoryGui.instance.m_currentContainer == null) return;

            string customDataJson = "{}";
            try {
                customDataJson = fastJSON.JSON.ToJSON(item.m_customData);
            } catch {
                customDataJson = "<error serializing>";
            }
            string message = $"Moved item: {item.m_dropPrefab?.name} x{item.m_stack} {{\"CrafterName\":\"{item.m_crafterName}\", \"CrafterId\":\"{item.m_crafterID}\", \"Quality\":\"{item.m_quality}\", \"CustomData\":\"{customDataJson}\"}}";

            // The direction depends on which side is the open container: if its inventory is the
            // target, the suffix says the item went from the player's inventory inside it; if it
            // is the source, out of it into their inventory; if neither matches, no direction is
            // added.
            if (InventoryGui.instance.m_currentContainer.GetInventory() == __instance)
            {
                message += " from their inventory inside " + InventoryGui.instance.m_currentContainer.name;
            }
            else if (InventoryGui.instance.m_currentContainer.GetInventory() == fromInventory)
            {
                message += " from " + InventoryGui.instance.m_currentContainer.name + " into their inventory";
            }

            // The message is built before this check; without a local player it is dropped.
            if (global::Player.m_localPlayer == null) return;
            SafeLogWithAction(Logger.LogType.MovingItem, global::Player.m_localPlayer, message);
        }
    }

    /*
     * Prefix patch for moving items with a container open.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;ItemMoved;CurrentUnixTimeStamp
     * Harmony patch to call MovingItem.Inventory_MoveItemToThis_Extended_Patch.Prefix() on Inventory.MoveItemToThis()
     */
    [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(global::ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    private static class Inventory_MoveItemToThis_Extended_Patch
    {
        // The three int parameters are not read, so only the first two parameters are declared.
        private static void Prefix(Inventory __instance, Inventory fromInventory, global::ItemDrop.ItemData item)
        {
            // Casually to ensure the interacting is with containers.
            if (InventoryGui.instance.m_currentContainer == null) return;

            string customDataJson = "{}";
            try {
                customDataJson = fastJSON.JSON.ToJSON(item.m_customData);
            } catch {
                customDataJson = "<error serializing>";
            }
            string message = $"Moved item: {item.m_dropPrefab?.name} x{item.m_stack} {{\"CrafterName\":\"{item.m_crafterName}\", \"CrafterId\":\"{item.m_crafterID}\", \"Quality\":\"{item.m_quality}\", \"CustomData\":\"{customDataJson}\"}}";

            // Same direction logic as the two-argument overload above.
            if (InventoryGui.instance.m_currentContainer.GetInventory() == __instance)
            {
                message += " from their inventory inside " + InventoryGui.instance.m_currentContainer.name;
            }
            else if (InventoryGui.instance.m_currentContainer.GetInventory() == fromInventory)
            {
                message += " from " + InventoryGui.instance.m_currentContainer.name + " into their inventory";
            }

            if (global::Player.m_localPlayer == null) return;
            SafeLogWithAction(Logger.LogType.MovingItem, global::Player.m_localPlayer, message);
        }
    }
    
}
