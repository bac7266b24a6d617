/*
 * Reports the local player's position on the client at a fixed interval of game time. A postfix on
 * Player.Update compares EnvMan's total elapsed seconds with the time of the last report. It sends
 * the CoordsInfoTemplate text once Logger.CoordsFrequency seconds have passed.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace YouAreBeingLogged.Core.Types.Player;

public class Coords : Base
{
    /// <summary>
    /// Game time of the last report. It starts at 0, so the first report waits until the total time
    /// reaches CoordsFrequency.
    /// </summary>
    private static double LastCoords;
    /// <summary>
    /// When set, the next due report is skipped and the flag is cleared.
    /// </summary>
    public static bool SuppressNextLog = false;

    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(typeof(Player_Update_Coords_Patch));
    }
    
    [HarmonyPatch(typeof(global::Player), "Update")]
    private static class Player_Update_Coords_Patch
    {
        private static void Postfix(global::Player __instance)
        {
            if (Logger.IsServer || __instance == null || __instance != global::Player.m_localPlayer || EnvMan.instance == null) return;
            double now = EnvMan.instance.m_totalSeconds;
            // Math.Abs means a large jump in game time in either direction also triggers a report.
            if (Math.Abs(now - LastCoords) < Logger.CoordsFrequency) return;
            // The timer resets before the suppression check, so a suppressed report still uses up
            // a whole interval.
            LastCoords = now;
            
            // Skip if flag is set
            if (SuppressNextLog)
            {
                SuppressNextLog = false;
                return;
            }
            
            // Use the coords template from config
            string formattedMessage = FormatTemplate(CoordsInfoTemplate, __instance);
            
            SafeLog(Logger.LogType.Coords, formattedMessage);
        }
    }
}
