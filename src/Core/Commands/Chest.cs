/*
 * Adds a "chest" console command and a "/chest" chat command. Both parse an optional player name
 * and radius and call PrintNearbyChests. That method finds the target player, scans every
 * Container in the scene, keeps those within the radius and sorts them nearest first. It then
 * builds one multi-line report of names, distances, positions and item details and passes it to
 * SafeLogWithAction in a single call. Nothing is logged when Logger.IsServer is true, and the chat
 * path consumes a matching line so it is not sent as chat.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace YouAreBeingLogged.Core.Commands;

public class Chest : Base
{
    /// <summary>
    /// Registers both nested patch classes; without them the command neither appears in the console
    /// nor is intercepted in chat.
    /// </summary>
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(typeof(Terminal_InitTerminal_Patch));
        harmony.PatchAll(typeof(Chat_InputText_Patch));
    }

    /// <summary>
    /// Radius is in world units and is compared with straight-line Vector3.Distance, so height
    /// differences count; both callers clamp it to 1–50 before calling.
    /// </summary>
    private static void PrintNearbyChests(string playerName, float radius = 10f)
    {
        // Returns on the server side before any search, so no HUD message or log entry is produced
        // there.
        if (Logger.IsServer) return;
        
        Player targetPlayer = null;

        // Find the player
        if (string.IsNullOrEmpty(playerName) || playerName.Equals("me", System.StringComparison.OrdinalIgnoreCase))
        {
            // An empty name or "me" in any letter case selects the local player.
            targetPlayer = Player.m_localPlayer;
        }
        else
        {
            var allPlayers = Player.GetAllPlayers();
            // Takes the first player whose display name matches ignoring case; with no match
            // targetPlayer stays null and the not-found message below is shown.
            targetPlayer = allPlayers.FirstOrDefault(p => p.GetPlayerName().Equals(playerName, System.StringComparison.OrdinalIgnoreCase));
        }

        if (targetPlayer == null)
        {
            // Feedback goes to the local player's HUD whoever the target is; the ?. skips it when
            // there is no local player.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Player '{playerName}' not found");
            return;
        }

        // Find all containers within radius
        var chestsInRange = new System.Collections.Generic.List<Container>();
        Vector3 playerPos = targetPlayer.transform.position;

        // Check for null transforms to prevent errors during logout/cleanup
        foreach (Container container in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            // Unity's overloaded == treats destroyed objects as null, so this also skips
            // containers that were destroyed but are still enumerated.
            if (container == null || container.transform == null)
            {
                continue;
            }

            float distance = Vector3.Distance(playerPos, container.transform.position);
            // The bound is inclusive: with radius 10, a chest at exactly 10.0 m is kept and one at
            // 10.01 m is not.
            if (distance <= radius)
            {
                chestsInRange.Add(container);
            }
        }

        if (chestsInRange.Count == 0)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"No chests found within {radius}m of {targetPlayer.GetPlayerName()}");
            return;
        }

        // Sort by distance
        var sortedChests = chestsInRange.OrderBy(c => Vector3.Distance(playerPos, c.transform.position)).ToList();

        // Build log message
        string chestLog = $"\n=== NEARBY CHESTS (within {radius}m) BEGIN ===\n\n";
        // Chests are numbered in sorted order, so CHEST #1 is the nearest; the final count is the
        // total written at the end and shown on the HUD.
        int count = 0;

        foreach (var chest in sortedChests)
        {
            count++;
            // Distance is computed again rather than kept from the filter pass; a chest at (3, 0,
            // 4) with the player at the origin prints 5.0m.
            float distance = Vector3.Distance(playerPos, chest.transform.position);
            Vector3 pos = chest.transform.position;

            // Prefer m_name, fall back to the object name
            string chestName = chest.m_name;
            if (string.IsNullOrEmpty(chestName))
            {
                chestName = chest.gameObject.name;
            }

            chestLog += $"CHEST #{count}: {chestName}\n";
            chestLog += $"  Distance: {distance:F1}m\n";
            // Coordinates print rounded to whole units (F0), so 12.6 shows as 13.
            chestLog += $"  Position: ({pos.x:F0}, {pos.y:F0}, {pos.z:F0})\n";

            // Check if chest has inventory
            if (chest.m_inventory != null && chest.m_inventory.m_inventory != null)
            {
                // itemCount is the raw list size, while itemIndex below only advances for items
                // that are printed.
                int itemCount = chest.m_inventory.m_inventory.Count;
                chestLog += $"  Items: {itemCount}\n";

                if (itemCount > 0)
                {
                    int itemIndex = 0;
                    foreach (var item in chest.m_inventory.m_inventory)
                    {
                        if (item == null || item.m_dropPrefab == null) continue;
                        itemIndex++;

                        string customData = "{}";
                        // A serialization failure is caught per item and shown as "<error>", so
                        // one bad custom data map does not abort the whole report.
                        try { customData = fastJSON.JSON.ToJSON(item.m_customData); } catch { customData = "<error>"; }

                        // Doubled braces become literal braces, giving lines like [1] prefab x20
                        // {"Quality":2, "Crafter":"name", "CrafterId":123, "CustomData":{...}};
                        // custom data is inserted as raw, unquoted JSON.
                        chestLog += $"    [{itemIndex}] {item.m_dropPrefab.name} x{item.m_stack} " +
                                   $"{{\"Quality\":{item.m_quality}, \"Crafter\":\"{item.m_crafterName}\", " +
                                   $"\"CrafterId\":{item.m_crafterID}, \"CustomData\":{customData}}}\n";
                    }
                }
                else
                {
                    chestLog += "    (empty)\n";
                }
            }
            else
            {
                chestLog += "  (no inventory)\n";
            }

            chestLog += "\n";
        }

        chestLog += $"Total chests found: {count}";
        chestLog += "\n\n=== NEARBY CHESTS END ===";

        // Log once
        SafeLogWithAction(Logger.LogType.Interact, targetPlayer, chestLog);

        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Logged {count} chest(s) near {targetPlayer.GetPlayerName()}");
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class Terminal_InitTerminal_Patch
    {
        private static void Postfix()
        {
            // The command object is built on every InitTerminal postfix; in its handler args[0] is
            // the command word, args[1] the player and args[2] the radius.
            var consoleCommand = new Terminal.ConsoleCommand(
                "chest",
                "[player] [radius] - Logs contents of all chests near specified player",
                (Terminal.ConsoleEventArgs args) =>
                {
                    if (Player.m_localPlayer == null)
                    {
                        args.Context?.AddString("No local player found");
                        return;
                    }

                    string playerName = args.Length > 1 ? args[1] : "me";
                    float radius = 10f; // Default radius

                    if (args.Length > 2 && float.TryParse(args[2], out float parsedRadius))
                    {
                        // Out-of-range radii are clamped, not rejected: 80 becomes 50 and 0.2
                        // becomes 1; a value that does not parse leaves the default of 10.
                        radius = Mathf.Clamp(parsedRadius, 1f, 50f); // Limit radius
                    }

                    PrintNearbyChests(playerName, radius);
                    args.Context?.AddString($"Chest contents logged for: {playerName} (radius: {radius}m)");
                },
                isCheat: false,
                isNetwork: false,
                onlyServer: false,
                isSecret: false,
                allowInDevBuild: false
            );

            // Adds the command only while "chest" is not yet a key, so a repeated InitTerminal
            // call adds no second entry.
            if (!Terminal.commands.ContainsKey("chest"))
            {
                Terminal.commands.Add("chest", consoleCommand);
            }
        }
    }

    [HarmonyPatch(typeof(Chat), nameof(Chat.InputText))]
    private static class Chat_InputText_Patch
    {
        private static bool Prefix(Chat __instance)
        {
            // Returning true lets Chat.InputText run normally, which leaves chat untouched on the
            // server side or before a local player exists.
            if (Logger.IsServer || Player.m_localPlayer == null) return true;

            string inputText = __instance.m_input.text;
            if (string.IsNullOrEmpty(inputText)) return true;

            // Check if input starts with "/chest"
            if (inputText.StartsWith("/chest", System.StringComparison.OrdinalIgnoreCase))
            {
                // Parse arguments: /chest [player] [radius]
                string[] args = inputText.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);

                // Split drops empty entries, so "/chest  Bob   20" gives ["/chest", "Bob", "20"];
                // args[0] is the command itself.
                string playerName = args.Length > 1 ? args[1] : "me";
                float radius = 10f;

                if (args.Length > 2 && float.TryParse(args[2], out float parsedRadius))
                {
                    // Uses the same clamp as the console path, so both entry points share the same
                    // limits.
                    radius = Mathf.Clamp(parsedRadius, 1f, 50f);
                }

                // Execute chest logging
                PrintNearbyChests(playerName, radius);

                // Clear input and don't send to server
                __instance.m_input.text = "";
                __instance.m_input.gameObject.SetActive(false);
                // Returning false from a Harmony prefix skips the original InputText, which keeps
                // the command text out of chat; the input is cleared and hidden first.
                return false;
            }

            return true;
        }
    }
}
