/*
 * Logs a dodge roll by the local player under the Crouch log type. The prefix on Player.Dodge runs
 * before the roll starts.
 */
using HarmonyLib;

namespace YouAreBeingLogged.Core.Types.Player;

public class Crouch : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(typeof(Player_Dodge_Patch));
    }
    
    [HarmonyPatch(typeof(global::Player), "Dodge")]
    private static class Player_Dodge_Patch
    {
        private static void Prefix(global::Player __instance)
        {
            // Skipped while a dodge is already under way, so one roll is logged only once.
            if (__instance != global::Player.m_localPlayer || __instance.InDodge()) return;
            SafeLogWithAction(Logger.LogType.Crouch, __instance, "Dodge Roll");
        }
    }
}
