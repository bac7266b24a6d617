/*
 * Logs items the local player consumes on the client, as a prefix that runs before
 * Player.ConsumeItem. The line holds the item's prefab name, stack, crafter, crafter ID, quality
 * and fastJSON-serialized custom data, or a placeholder if serializing throws.
 */
using HarmonyLib;

namespace YouAreBeingLogged.Core.Types.Items;

public class ItemUse : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(
            typeof(Player_ConsumeItem_Patch)
        );
    }

    /*
     * Prefix patch for using items.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;ItemUsed;CurrentUnixTimeStamp
     * Harmony patch to call ItemUse.Player_ConsumeItem_Patch.Prefix() on Player.ConsumeItem()
     */
    [HarmonyPatch(typeof(global::Player), "ConsumeItem")]
    private static class Player_ConsumeItem_Patch
    {
        /// <summary>
        /// The patch targets Player but takes __instance as Humanoid; Harmony accepts a base type
        /// here, and the value is compared with the local player and cast back to Player below.
        /// </summary>
        private static void Prefix(Humanoid __instance, global::ItemDrop.ItemData item)
        {
            if (Logger.IsServer) return;
            if (__instance != global::Player.m_localPlayer) return;
            if (item == null) return;

            string customDataJson = "{}";
            try {
                customDataJson = fastJSON.JSON.ToJSON(item.m_customData);
            } catch {
                customDataJson = "<error serializing>";
            }
            
            // Cast to Player object
            global::Player playerInstance = __instance as global::Player;
            if (playerInstance == null) return;

            SafeLogWithAction(Logger.LogType.ItemUse, playerInstance, $"Used item: {item.m_dropPrefab?.name} x{item.m_stack} {{\"CrafterName\":\"{item.m_crafterName}\", \"CrafterId\":\"{item.m_crafterID}\", \"Quality\":\"{item.m_quality}\", \"CustomData\":\"{customDataJson}\"}}");
        }
    }

}
