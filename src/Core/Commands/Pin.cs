/*
 * Lets the local player write a free-text pin entry stamped with their current position, through
 * either the "pin" console command or a "/pin message" chat line. Both paths extract the text and
 * call LogPinMessage. That method does nothing for a null player or when Logger.IsServer is true;
 * otherwise it passes the text with whole-number coordinates to SafeLogWithAction.
 */
using HarmonyLib;
using UnityEngine;

namespace YouAreBeingLogged.Core.Commands;

public class Pin : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(typeof(Chat_InputText_Patch));
        harmony.PatchAll(typeof(Terminal_InitTerminal_Patch));
    }

    private static void LogPinMessage(Player player, string message)
    {
        if (player == null) return;
        if (Logger.IsServer) return;

        // Uses the player's position at logging time, rounded to whole units: standing at (101.4,
        // 32.7, -55.2) gives "@ (101, 33, -55)".
        SafeLogWithAction(Logger.LogType.Pin, player,
            $"Pinned: {message} @ ({player.transform.position.x:F0}, {player.transform.position.y:F0}, {player.transform.position.z:F0})");
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class Terminal_InitTerminal_Patch
    {
        private static void Postfix()
        {
            var consoleCommand = new Terminal.ConsoleCommand(
                "pin",
                "[text] - Adds a custom pin entry to the log",
                (Terminal.ConsoleEventArgs args) =>
                {
                    // Fewer than two tokens means there is no text; a missing local player gets
                    // the same usage reply.
                    if (args.Length < 2 || Player.m_localPlayer == null)
                    {
                        args.Context?.AddString("Usage: pin [text]");
                        return;
                    }

                    // Takes the raw line after the command word and one separator, keeping inner
                    // spacing: "pin north gate  ruin" logs "north gate  ruin".
                    string pinText = args.FullLine.Substring(args[0].Length + 1);
                    LogPinMessage(Player.m_localPlayer, pinText);
                    args.Context?.AddString($"Pin logged: {pinText}");
                },
                isCheat: false,
                isNetwork: false,
                onlyServer: false,
                isSecret: false,
                allowInDevBuild: false
            );

            if (!Terminal.commands.ContainsKey("pin"))
            {
                Terminal.commands.Add("pin", consoleCommand);
            }
        }
    }

    [HarmonyPatch(typeof(Chat), nameof(Chat.InputText))]
    private static class Chat_InputText_Patch
    {
        private static bool Prefix(Chat __instance)
        {
            if (Logger.IsServer || Player.m_localPlayer == null) return true;

            string inputText = __instance.m_input.text;
            if (string.IsNullOrEmpty(inputText)) return true;

            // Check if input starts with "/pin"
            if (inputText.StartsWith("/pin", System.StringComparison.OrdinalIgnoreCase))
            {
                // Parse the message after "/pin " - require a space after /pin
                if (inputText.Length <= 5 || inputText[4] != ' ')
                {
                    // Reached for "/pin" alone, for "/pin " with nothing after it, and for lines
                    // such as "/pinx" whose fifth character is not a space; the line is still
                    // consumed below.
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Usage: /pin [message]");
                }
                else
                {
                    // Trimming sends "/pin    " to the usage branch instead of logging an empty
                    // pin.
                    string pinMessage = inputText.Substring(5).Trim(); // Skip "/pin " (5 characters)
                    if (!string.IsNullOrEmpty(pinMessage))
                    {
                        LogPinMessage(Player.m_localPlayer, pinMessage);
                    }
                    else
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Usage: /pin [message]");
                    }
                }

                // Clear input and don't send to server
                __instance.m_input.text = "";
                __instance.m_input.gameObject.SetActive(false);
                // Every line starting with /pin, valid or not, skips Chat.InputText, so none of
                // them reach chat.
                return false;
            }

            return true;
        }
    }
}
