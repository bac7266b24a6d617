/*
 * Logs each drop by the local player on the client, as a prefix that runs before
 * Humanoid.DropItem. It serializes the item's custom data with fastJSON, casts the Humanoid to
 * Player and passes a line with prefab name, stack, crafter, crafter ID and quality to
 * SafeLogWithAction.
 */
using HarmonyLib;

namespace YouAreBeingLogged.Core.Types.Items;

public class ItemDrop : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(
            typeof(Humanoid_DropItem_Patch)
        );
    }

    /*
     * Prefix patch for dropping items.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;ItemDropped;CurrentUnixTimeStamp
     * Harmony patch to call ItemDrop.Humanoid_DropItem_Patch.Prefix() on Humanoid.DropItem()
     */
    [HarmonyPatch(typeof(Humanoid), "DropItem")]
    private static class Humanoid_DropItem_Patch
    {
        private static void Prefix(Humanoid __instance, global::ItemDrop.ItemData item)
        {
            if (Logger.IsServer) return;
            if (__instance != global::Player.m_localPlayer) return;
            if (item == null) return;
            
            string customDataJson = "{}";
            try {
                // On a serialization error the placeholder text is logged in place of the custom
                // data.
                customDataJson = fastJSON.JSON.ToJSON(item.m_customData);
            } catch {
                customDataJson = "<error serializing>";
            }
            
            // Cast to Player object
            global::Player playerInstance = __instance as global::Player;
            if (playerInstance == null) return;

            // Unlike the equip logger, a null prefab or crafter name is interpolated here as an
            // empty string, not "unknown".
            SafeLogWithAction(Logger.LogType.ItemDrop, playerInstance, $"Dropped: {item.m_dropPrefab?.name} x{item.m_stack} {{\"CrafterName\":\"{item.m_crafterName}\", \"CrafterId\":\"{item.m_crafterID}\", \"Quality\":\"{item.m_quality}\", \"CustomData\":\"{customDataJson}\"}}");
        }
    }

}
