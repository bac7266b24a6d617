using HarmonyLib;

namespace YouAreBeingLogged.Core.Types.Combat;
using Player = global::Player;

public class Kill : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(typeof(Character_OnDeath_Patch));
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    private static class Character_OnDeath_Patch
    {
        /// <summary>
        /// Runs for every dying character. Only deaths whose last hit came from a player are
        /// logged, with that player as the log author.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            if (Logger.IsServer) return;
            
            // If the last hit was by a player kill, then set player name as the log author
            var killer = __instance.m_lastHit?.GetAttacker();
            if (killer == null || !killer.IsPlayer()) return;
            
            var player = killer as Player;
            // Additional check, even though it auto-casts without null
            if (player == null) return;

            string killedName = CleanPrefabName(__instance.name);
            // The weapon is read at death time, so it is whatever the killer holds now. With no
            // weapon this logs "unknown, lvl0".
            string weaponName = player.GetCurrentWeapon()?.m_dropPrefab?.name ?? "unknown";
            weaponName = CleanPrefabName(weaponName);
            int weaponLevel = player.GetCurrentWeapon()?.m_quality ?? 0;
            SafeLogWithAction(Logger.LogType.Kill, player,
                $"Killed: {killedName} with Weapon: {weaponName}, lvl{weaponLevel}");
        }
    }
}
