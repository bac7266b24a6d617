using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace YouAreBeingLogged.Core.Types.System;

/// <summary>
/// Sends one report per player ID to the server from the client. The report lists the loaded
/// BepInEx plugins and the state of the cheat, console, debug, god, ghost, free-placement and
/// free-fly camera flags. It hooks Player.Update and runs once the owned local player and routed
/// RPC are ready. It then records the player ID so later frames skip it.
/// </summary>
public class Plugins : Base
{
    /// <summary>
    /// Player IDs already reported in this process. Switching to another character reports again,
    /// but reconnecting with the same one does not.
    /// </summary>
    private static readonly HashSet<string> _loggedPlayers = new();
    
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(typeof(Player_Update_Plugins_Patch));
    }
    
    [HarmonyPatch(typeof(global::Player), "Update")]
    private static class Player_Update_Plugins_Patch
    {
        private static void Postfix(global::Player __instance)
        {
            if (Logger.IsServer || __instance == null || global::Player.m_localPlayer == null || EnvMan.instance == null || ZRoutedRpc.instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            string playerID = global::Player.m_localPlayer.GetPlayerID().ToString();
            if (_loggedPlayers.Contains(playerID))
            {
                return;
            }
            _loggedPlayers.Add(playerID);
            string playerInfo = FormatPlayerInfo(global::Player.m_localPlayer);
            // Gather and log plugin info
            string pluginNames = "Plugins:\n";

            if (Chainloader.PluginInfos != null)
            {
                foreach (var pluginInfo in Chainloader.PluginInfos)
                {
                    // PluginInfos keys are the plugins' GUID strings, written one per line.
                    pluginNames += $"{pluginInfo.Key}\n";
                }
            }
            pluginNames += "\n";
            pluginNames += $"Cheats Enabled: {Terminal.m_cheat}\n";
            pluginNames += $"Console Enabled: {Console.m_consoleEnabled}\n";
            bool debugMode = global::Player.m_debugMode;
            pluginNames += $"Debug Mode: {debugMode}\n";

            if (global::Player.m_localPlayer != null)
            {
                bool godMode = global::Player.m_localPlayer.m_godMode;
                bool ghostMode = global::Player.m_localPlayer.m_ghostMode;
                bool noCost = global::Player.m_localPlayer.m_noPlacementCost;
                pluginNames += $"God Mode: {godMode}\n";
                pluginNames += $"Ghost Mode: {ghostMode}\n";
                pluginNames += $"Free Place: {noCost}\n";
            }

            if (GameCamera.instance != null)
            {
                pluginNames += $"Camera Free Fly: {GameCamera.instance.m_freeFly}\n";
            }

            if (global::Player.m_localPlayer != null)
            {
                // The whole report becomes the [Action] part of LogFormatTemplate.
                SafeLogWithAction(Logger.LogType.Plugins, global::Player.m_localPlayer, pluginNames);
            }
        }
    }
}
