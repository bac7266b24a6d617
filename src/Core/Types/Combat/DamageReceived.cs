/*
 * Logs every hit the local player receives, with the attacker's name and the hit's total damage,
 * through SafeLogWithAction.
 */
using HarmonyLib;

namespace YouAreBeingLogged.Core.Types.Combat;
using Player = global::Player;

public class DamageReceived : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(typeof(Character_RPC_Damage_Patch));
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class Character_RPC_Damage_Patch
    {
        /// <summary>
        /// As a prefix it reads the hit before the original RPC_Damage handles it; other
        /// characters' hits return immediately.
        /// </summary>
        private static void Prefix(Character __instance, ref HitData hit)
        {
            // Only log damage taken by the local player
            if (__instance != Player.m_localPlayer) return;

            // The name stays "unknown" when the hit carries no attacker.
            var attackerName = "unknown";
            if (hit.GetAttacker() != null)
            {
                if (hit.GetAttacker().IsPlayer())
                {
                    attackerName = ((Player)hit.GetAttacker()).GetPlayerName();
                }
                else
                {
                    // Players are named by display name; other attackers use their object name
                    // without the "(Clone)" suffix, so "Boar(Clone)" logs as "Boar".
                    attackerName = hit.GetAttacker().name;
                    if (attackerName.EndsWith("(Clone)"))
                    {
                        attackerName = attackerName.Replace("(Clone)", "").Trim();
                    }
                }
            }

            float totalDamage = hit.GetTotalDamage();
            
            SafeLogWithAction(Logger.LogType.DamageReceived, Player.m_localPlayer,
                $"Took damage (before resistances): {totalDamage} from {attackerName}");
        }
    }
}
