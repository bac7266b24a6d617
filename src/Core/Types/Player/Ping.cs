/*
 * Logs the ping reported by ZNet.GetNetStats at a fixed game-clock interval on the client. A
 * postfix on Player.Update runs each frame but, for the owned Player object, reads the stats only
 * once EnvMan's total seconds are at least Logger.PingFrequency away from the last reading, kept
 * in a static field. The ping in milliseconds is formatted with PingInfoTemplate and written with
 * SafeLog.
 */
using System;
using HarmonyLib;
using UnityEngine;
using YouAreBeingLogged.Core.Utils;

namespace YouAreBeingLogged.Core.Types.Player;

public class Ping : Base
{
    private static double LastPing = 0;

    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(
            typeof(Player_Update_Ping_Patch)
        );
    }

    /*
     * Constantly monitor player ping.
     *
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;PingMS;CurrentUnixTimeStamp
     * Harmony patch to call Ping.Player_Update_Ping_Patch.Postfix() on Player.Update()
     */
    [HarmonyPatch(typeof(global::Player), "Update")]
    private static class Player_Update_Ping_Patch
    {
        private static void Postfix(global::Player __instance)
        {
            if (Logger.IsServer) return;
            if (__instance == null) return;
            if (global::Player.m_localPlayer == null) return;
            if (EnvMan.instance == null) return;
            if (ZNet.instance == null) return;
            if (ZRoutedRpc.instance == null) return;
            if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            if (!__instance.m_nview.IsOwner()) return;

            // We call this each frame. We don't desire that.
            double currentSeconds = EnvMan.instance.m_totalSeconds;
            // With a frequency of 30, a reading at 100 after one at 80 gives 20 and is skipped; at
            // 110 it gives 30 and logs.
            double deltaPing = Math.Abs(currentSeconds - LastPing);

            // frequency in seconds.
            if (deltaPing >= Logger.PingFrequency)
            {
                LastPing = currentSeconds;

                // Only pingMS is used; the quality and byte-rate outputs are discarded.
                ZNet.instance.GetNetStats(out float hostConnectionQuality, out float localQuality,
                    out int pingMS, out float outByteSec, out float inByteSec);

                string ping = pingMS.ToString();
                string logEntry = FormatTemplate(PingInfoTemplate, __instance, ping);
                SafeLog(Logger.LogType.Ping, logEntry);
            }
        }
    }
}
