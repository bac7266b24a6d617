/*
 * Logs each equip by the local player on the client, as a prefix that runs before
 * Humanoid.EquipItem, so the attempt is logged whatever the original then does. The item's prefab
 * name, stack, crafter, crafter ID, quality and custom data are gathered, then the Humanoid is
 * cast to Player for SafeLogWithAction.
 */
using HarmonyLib;

namespace YouAreBeingLogged.Core.Types.Items;

public class EquipItem : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(
            typeof(Humanoid_EquipItem_Patch)
        );
    }

    /*
     * Prefix patch for equipping items.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;ItemEquipped;CurrentUnixTimeStamp
     * Harmony patch to call EquipItem.Humanoid_EquipItem_Patch.Prefix() on Humanoid.EquipItem()
     */
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    private static class Humanoid_EquipItem_Patch
    {
        private static void Prefix(Humanoid __instance, global::ItemDrop.ItemData item)
        {
            if (Logger.IsServer) return;
            if (__instance != global::Player.m_localPlayer) return;
            if (item == null) return;
            
            // A missing drop prefab gives "unknown"; a null crafter name becomes an empty string.
            string itemName = item.m_dropPrefab?.name ?? "unknown";
            int count = item.m_stack;
            string crafter = item.m_crafterName ?? "";
            long crafterId = item.m_crafterID;
            int quality = item.m_quality;
            string customDataJson = "{}";
            try {
                // If fastJSON throws, a placeholder text is logged instead of the custom data, and
                // the exception does not leave the prefix.
                customDataJson = fastJSON.JSON.ToJSON(item.m_customData);
            } catch {
                customDataJson = "<error serializing>";
            }
            
            // Cast to Player object
            global::Player playerInstance = __instance as global::Player;
            if (playerInstance == null) return;

            SafeLogWithAction(Logger.LogType.EquipItem, playerInstance, $"Equipped: {itemName} x{count} {{\"CrafterName\":\"{crafter}\", \"CrafterId\":\"{crafterId}\", \"Quality\":\"{quality}\", \"CustomData\":\"{customDataJson}\"}}");
        }
    }

}
