/*
 * Adds an "inventory" console command and a "/inventory" chat command. Both resolve a player by
 * name, or use the local player for "me" or no name, and write one report of that player's
 * equipped items and inventory list through SafeLogWithAction. PrintPlayerInventory does the
 * lookup and assembles the text. FormatItemData turns each item into one line with quantity,
 * quality, durability, crafter and serialized custom data. Nothing is logged when Logger.IsServer
 * is true, and the chat prefix swallows a matching line so it is not sent.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace YouAreBeingLogged.Core.Commands;

public class Inventory : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(typeof(Terminal_InitTerminal_Patch));
        harmony.PatchAll(typeof(Chat_InputText_Patch));
    }

    private static void PrintPlayerInventory(string playerName)
    {
        // On the server side this returns at once, before any lookup or HUD message.
        if (Logger.IsServer) return;
        
        Player targetPlayer = null;

        // Find the player
        if (string.IsNullOrEmpty(playerName) || playerName.Equals("me", System.StringComparison.OrdinalIgnoreCase))
        {
            targetPlayer = Player.m_localPlayer;
        }
        else
        {
            var allPlayers = Player.GetAllPlayers();
            // Finds the first player whose display name equals playerName ignoring case; no match
            // leaves null for the check below.
            targetPlayer = allPlayers.FirstOrDefault(p => p.GetPlayerName().Equals(playerName, System.StringComparison.OrdinalIgnoreCase));
        }

        if (targetPlayer == null)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Player '{playerName}' not found");
            return;
        }

        // Guards the later read of m_inventory.m_inventory, which would otherwise throw on a
        // missing inventory.
        if (targetPlayer.m_inventory == null)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Player has no inventory");
            return;
        }

        // Build the inventory log
        string inventoryLog = "\n=== INVENTORY (via command) ===\n\n";

        // Show equipped items first
        inventoryLog += "EQUIPPED ITEMS:\n";
        // Counts only filled equipment slots; a count of zero adds the "(none)" line.
        int equippedCount = 0;

        // Slots are checked in a fixed order, right hand through utility, so the equipped section
        // always lists them in that order with one line per filled slot.
        if (targetPlayer.m_rightItem != null) { equippedCount++; inventoryLog += FormatItemData(targetPlayer.m_rightItem, "Right Hand"); }
        if (targetPlayer.m_leftItem != null) { equippedCount++; inventoryLog += FormatItemData(targetPlayer.m_leftItem, "Left Hand"); }
        if (targetPlayer.m_chestItem != null) { equippedCount++; inventoryLog += FormatItemData(targetPlayer.m_chestItem, "Chest"); }
        if (targetPlayer.m_legItem != null) { equippedCount++; inventoryLog += FormatItemData(targetPlayer.m_legItem, "Legs"); }
        if (targetPlayer.m_helmetItem != null) { equippedCount++; inventoryLog += FormatItemData(targetPlayer.m_helmetItem, "Helmet"); }
        if (targetPlayer.m_shoulderItem != null) { equippedCount++; inventoryLog += FormatItemData(targetPlayer.m_shoulderItem, "Shoulder"); }
        if (targetPlayer.m_utilityItem != null) { equippedCount++; inventoryLog += FormatItemData(targetPlayer.m_utilityItem, "Utility"); }

        if (equippedCount == 0)
        {
            inventoryLog += "  (none)\n";
        }

        // Show inventory items
        inventoryLog += "\nINVENTORY ITEMS:\n";
        int inventoryCount = 0;

        // Slot labels are a running count of non-null items in list order, not grid positions: the
        // third item found is "Slot 3" wherever it sits.
        foreach (var item in targetPlayer.m_inventory.m_inventory)
        {
            if (item == null) continue;
            inventoryCount++;
            // The counter advances before formatting, so an item for which FormatItemData returns
            // an empty string still uses up a slot number.
            inventoryLog += FormatItemData(item, $"Slot {inventoryCount}");
        }

        if (inventoryCount == 0)
        {
            inventoryLog += "  (empty)\n";
        }

        // For example, with two items equipped and 12 listed, this line reads "Total: 2 equipped,
        // 12 in inventory".
        inventoryLog += $"\nTotal: {equippedCount} equipped, {inventoryCount} in inventory";

        SafeLogWithAction(Logger.LogType.Inventory, targetPlayer, inventoryLog);

        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Inventory logged for {targetPlayer.GetPlayerName()}");
    }

    /// <summary>
    /// Returns an empty string for a null item or one without a drop prefab, so callers can append
    /// the result without checking it.
    /// </summary>
    private static string FormatItemData(ItemDrop.ItemData itemData, string location)
    {
        if (itemData == null || itemData.m_dropPrefab == null) return "";

        string customData = "{}";
        // A serialization failure is caught and shown as "<error>", so one item cannot break the
        // whole report.
        try { customData = fastJSON.JSON.ToJSON(itemData.m_customData); } catch { customData = "<error>"; }

        // Durability is rounded to one decimal place (F1); doubled braces produce literal braces,
        // and custom data is embedded as raw JSON.
        return $"  [{location}] {itemData.m_dropPrefab.name} x{itemData.m_stack} " +
               $"{{\"Quality\":{itemData.m_quality}, \"Durability\":{itemData.m_durability:F1}, " +
               $"\"Crafter\":\"{itemData.m_crafterName}\", \"CrafterId\":{itemData.m_crafterID}, " +
               $"\"CustomData\":{customData}}}\n";
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class Terminal_InitTerminal_Patch
    {
        private static void Postfix()
        {
            // Built on each InitTerminal postfix; in the handler args[0] is the command word and
            // args[1] the optional player name.
            var consoleCommand = new Terminal.ConsoleCommand(
                "inventory",
                "[player] - Logs complete inventory including equipped items for specified player",
                (Terminal.ConsoleEventArgs args) =>
                {
                    if (Player.m_localPlayer == null)
                    {
                        args.Context?.AddString("No local player found");
                        return;
                    }

                    string playerName = args.Length > 1 ? args[1] : "me";
                    PrintPlayerInventory(playerName);
                    args.Context?.AddString($"Inventory logged for: {playerName}");
                },
                isCheat: false,
                isNetwork: false,
                onlyServer: false,
                isSecret: false,
                allowInDevBuild: false
            );

            // Adds the command only while "inventory" is not yet a key, so a repeated InitTerminal
            // call adds no duplicate.
            if (!Terminal.commands.ContainsKey("inventory"))
            {
                Terminal.commands.Add("inventory", consoleCommand);
            }
        }
    }

    [HarmonyPatch(typeof(Chat), nameof(Chat.InputText))]
    private static class Chat_InputText_Patch
    {
        private static bool Prefix(Chat __instance)
        {
            // Leaves chat untouched on the server side or while there is no local player.
            if (Logger.IsServer || Player.m_localPlayer == null) return true;

            string inputText = __instance.m_input.text;
            if (string.IsNullOrEmpty(inputText)) return true;

            // Check if input starts with "/inventory"
            if (inputText.StartsWith("/inventory", System.StringComparison.OrdinalIgnoreCase))
            {
                // Parse arguments: /inventory [player]
                string[] args = inputText.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);

                // Tokens after the player name are ignored, so "/inventory Bob extra" still
                // targets Bob.
                string playerName = args.Length > 1 ? args[1] : "me";

                // Execute inventory logging
                PrintPlayerInventory(playerName);

                // Clear input and don't send to server
                __instance.m_input.text = "";
                __instance.m_input.gameObject.SetActive(false);
                // Returning false skips the original Chat.InputText, so the command is not sent as
                // chat.
                return false;
            }

            return true;
        }
    }
}
