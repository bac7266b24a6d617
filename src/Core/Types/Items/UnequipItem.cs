/*
 * Logs each unequip by the local player on the client, as a prefix that runs before
 * Humanoid.UnequipItem, so the attempt is logged whatever the original then does. It gathers the
 * item's prefab name, stack, crafter, crafter ID, quality and custom data, casts the Humanoid to
 * Player and hands one line to SafeLogWithAction.
 */
using HarmonyLib;

namespace YouAreBeingLogged.Core.Types.Items;

public class UnequipItem : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(
            typeof(Humanoid_UnequipItem_Patch)
        );
    }

    /*
     * Prefix patch for unequipping items.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;ItemUnequipped;CurrentUnixTimeStamp
     * Harmony patch to call UnequipItem.Humanoid_UnequipItem_Patch.Prefix() on Humanoid.UnequipItem()
     */
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    private static class Humanoid_UnequipItem_Patch
    {
        private static void Prefix(Humanoid __instance, global::ItemDrop.ItemData item)
        {
            if (Logger.IsServer) return;
            if (__instance != global::Player.m_localPlayer) return;
            if (item == null) return;
            
            // A missing drop prefab gives "unknown"; a null crafter name becomes an empty string,
            // as in the equip logger.
            string itemName = item.m_dropPrefab?.name ?? "unknown";
            int count = item.m_stack;
            string crafter = item.m_crafterName ?? "";
            long crafterId = item.m_crafterID;
            int quality = item.m_quality;
            string customDataJson = "{}";
            try {
                // If fastJSON throws, a placeholder text is logged in place of the custom data.
                customDataJson = fastJSON.JSON.ToJSON(item.m_customData);
            } catch {
                customDataJson = "<error serializing>";
            }
            
            // Cast to Player object
            global::Player playerInstance = __instance as global::Player;
            if (playerInstance == null) return;

            SafeLogWithAction(Logger.LogType.UnequipItem, playerInstance, $"Unequipped: {itemName} x{count} {{\"CrafterName\":\"{crafter}\", \"CrafterId\":\"{crafterId}\", \"Quality\":\"{quality}\", \"CustomData\":\"{customDataJson}\"}}");
        }
    }

}
