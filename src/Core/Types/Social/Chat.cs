/*
 * Logs each chat message the local player sends, together with its talker type, through a prefix
 * on Chat.SendText. The prefix runs before the game sends the text and does nothing on the server.
 */
using HarmonyLib;
using UnityEngine;

namespace YouAreBeingLogged.Core.Types.Social;

public class Chat : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(typeof(Chat_SendMessage_Patch));
    }
    
    [HarmonyPatch(typeof(global::Chat), nameof(global::Chat.SendText))]
    private static class Chat_SendMessage_Patch
    {
        private static void Prefix(Talker.Type type, string text)
        {
            if (Logger.IsServer || global::Player.m_localPlayer == null) return;
            SafeLogWithAction(Logger.LogType.Chat, global::Player.m_localPlayer, $"Message in chat: [{type}] {text}");
        }
    }
}
