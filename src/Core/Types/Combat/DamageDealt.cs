/*
 * Logs each hit the local player lands on a Character, as a prefix that runs before
 * Character.Damage. ApplyPatches registers the nested patch class with Harmony; the prefix filters
 * by attacker, names the target and the held weapon, then hands one line to SafeLogWithAction.
 */
using HarmonyLib;

namespace YouAreBeingLogged.Core.Types.Combat;

public class DamageDealt : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(
            typeof(Character_Damage_Patch)
        );
    }

    /*
     * Prefix patch for Character.Damage.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;DamageDone;CurrentUnixTimeStamp
     * Harmony patch to call Character_Damage_Patch.Prefix() on Character.Damage()
     */
    [HarmonyPatch(typeof(Character), "Damage")]
    private static class Character_Damage_Patch
    {
        private static void Prefix(Character __instance, ref HitData hit)
        {
            if (hit.GetAttacker() != global::Player.m_localPlayer) return; // only log damage dealt by the local player
            
            // Players are named by their player name; anything else by its cleaned prefab name.
            var targetName = __instance.IsPlayer() ? ((global::Player)__instance).GetPlayerName() : CleanPrefabName(__instance.name);
            
            // With no weapon held, the name falls back to "unknown" and the level below to 0.
            var weaponName = global::Player.m_localPlayer.GetCurrentWeapon()?.m_dropPrefab?.name ?? "unknown";
            var weaponLevel = global::Player.m_localPlayer.GetCurrentWeapon()?.m_quality ?? 0;
            SafeLogWithAction(Logger.LogType.DamageDealt, global::Player.m_localPlayer, $"Dealt damage: {hit.GetTotalDamage()} to {targetName}. Weapon {weaponName}, lvl{weaponLevel}");
        }
    }

}
