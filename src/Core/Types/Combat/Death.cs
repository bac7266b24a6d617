/*
 * Runs before Player.OnDeath and writes two entries for the local player. The first is a numbered
 * list of every non-null item still in their inventory. The second gives the killer's name, taken
 * from the last recorded hit.
 */
using HarmonyLib;
using UnityEngine;

namespace YouAreBeingLogged.Core.Types.Combat;
using Player = global::Player;

public class Death : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(typeof(Player_OnDeath_Patch));
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    private static class Player_OnDeath_Patch
    {
        private static void Prefix(Player __instance)
        {
            var local = Player.m_localPlayer;
            // Returns on the server side, or when the local player or either inventory level is
            // missing, before either entry is written.
            if (Logger.IsServer || local == null || local.m_inventory == null || local.m_inventory.m_inventory == null) return;

            // === Log grave inventory contents ===
            string graveLog = "\n=== GRAVE ITEMS ===\n\n";
            // Numbering starts at 1 and advances only for non-null items.
            int i = 1;
            foreach (ItemDrop.ItemData itemData in local.m_inventory.m_inventory)
            {
                if (itemData == null) continue;
                string customData = "{}";
                // A serialization error is caught and logged as "<error serializing>"; here custom
                // data is wrapped in quotes, unlike the command reports.
                try { customData = fastJSON.JSON.ToJSON(itemData.m_customData); } catch { customData = "<error serializing>"; }
                // m_dropPrefab?.name leaves the name blank instead of throwing when an item has no
                // prefab.
                graveLog += $"{i++}: {itemData.m_dropPrefab?.name} x{itemData.m_stack} {{\"CrafterName\":\"{itemData.m_crafterName}\", \"CrafterId\":\"{itemData.m_crafterID}\", \"Quality\":\"{itemData.m_quality}\", \"CustomData\":\"{customData}\"}}\n";
            }
            SafeLogWithAction(Logger.LogType.GraveItems, Player.m_localPlayer, graveLog);

            // === Log death by killer info ===
            string killer = "unknown";
            // With no recorded last hit the killer stays "unknown"; a hit without an attacker is
            // reported as environmental damage, players appear by display name and others by
            // cleaned prefab name.
            if (__instance.m_lastHit != null)
            {
                var attacker = __instance.m_lastHit.GetAttacker();
                if (attacker != null)
                {
                    if (attacker.IsPlayer())
                    {
                        killer = ((Player)attacker).GetPlayerName();
                    }
                    else
                    {
                        killer = CleanPrefabName(attacker.name);
                    }
                }
                else
                {
                    killer = "environmental damage";
                }
            }
            SafeLogWithAction(Logger.LogType.Death, Player.m_localPlayer, $"Killed by: {killer}");
        }
    }
}
