using System;
using HarmonyLib;
using UnityEngine;

namespace YouAreBeingLogged.Core.Types.Interaction;

/**
 * Interact that is logged.
 */
public class Interact : Base
{
    /// <summary>
    /// Each patch class is registered separately, and all of them must be listed here to take
    /// effect.
    /// </summary>
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(typeof(ItemStand_Interact_Patch));
        harmony.PatchAll(typeof(CraftingStation_Interact_Patch));
        harmony.PatchAll(typeof(Sign_Interact_Patch));
        harmony.PatchAll(typeof(Door_Interact_Patch));
        harmony.PatchAll(typeof(TeleportWorld_Interact_Patch));
        harmony.PatchAll(typeof(ItemData_GetTooltip_Patch));
    }
    
    /*
     * Prefix for interacting with logged items.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;Interaction;CurrentUnixTimeStamp
     * Harmony patch to call Interact.ItemStand_Interact_Patch.Prefix() on ItemStand.Interact()
     */
    [HarmonyPatch(typeof(ItemStand), "Interact")]
    private static class ItemStand_Interact_Patch
    {
        /// <summary>
        /// The prefixes log before Interact runs, so attempts that the game then refuses are still
        /// recorded. They attribute the action to the local player and do not use the interacting
        /// user argument.
        /// </summary>
        private static void Prefix(ItemStand __instance)
        {
            // Without a local player there is no identity to log against.
            if (global::Player.m_localPlayer == null) return;
            SafeLogWithAction(Logger.LogType.Interact, global::Player.m_localPlayer, $"Interacted with item stand: {CleanPrefabName(__instance.name)}");
        }
    }
    
    /*
     * Prefix for interacting with crafting stations.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;Interaction;CurrentUnixTimeStamp
     * Harmony patch to call CraftingStation_Interact_Patch.Prefix() on CraftingStation.Interact()
     */
    [HarmonyPatch(typeof(CraftingStation), "Interact")]
    private static class CraftingStation_Interact_Patch
    {
        /// <summary>
        /// Fires for every interaction attempt with any crafting station.
        /// </summary>
        private static void Prefix(CraftingStation __instance)
        {
            if (global::Player.m_localPlayer == null) return;
            SafeLogWithAction(Logger.LogType.Interact, global::Player.m_localPlayer, $"Interacted with crafting station: {CleanPrefabName(__instance.name)}");
        }
    }
    
    /*
     * Prefix for interacting with a sign.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;Interaction;CurrentUnixTimeStamp
     * Harmony patch to call Sign_Interact_Patch.Prefix() on Sign.Interact()
     */
    [HarmonyPatch(typeof(Sign), "Interact")]
    private static class Sign_Interact_Patch
    {
        /// <summary>
        /// A sign Interact typically opens the text editor; the new text is not captured here.
        /// </summary>
        private static void Prefix(Sign __instance)
        {
            if (global::Player.m_localPlayer == null) return;
            SafeLogWithAction(Logger.LogType.Interact, global::Player.m_localPlayer, $"Interacted with sign: {CleanPrefabName(__instance.name)}");
        }
    }

    /*
     * Prefix for interacting with a door.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;Interaction;CurrentUnixTimeStamp
     * Harmony patch to call Door_Interact_Patch.Prefix() on Door.Interact()
     */
    [HarmonyPatch(typeof(Door), "Interact")]
    private static class Door_Interact_Patch
    {
        /// <summary>
        /// Both opening and closing go through Interact, so each toggle is logged.
        /// </summary>
        private static void Prefix(Door __instance)
        {
            if (global::Player.m_localPlayer == null) return;
            SafeLogWithAction(Logger.LogType.Interact, global::Player.m_localPlayer, $"Interacted with door: {CleanPrefabName(__instance.name)}");
        }
    }

    /*
     * Prefix for interacting with a portal.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;Interaction;CurrentUnixTimeStamp
     * Harmony patch to call TeleportWorld_Interact_Patch.Prefix() on TeleportWorld.Interact()
     */
    [HarmonyPatch(typeof(TeleportWorld), "Interact")]
    private static class TeleportWorld_Interact_Patch
    {
        /// <summary>
        /// Logged on interaction, such as setting the tag; actual teleport travel is not logged
        /// here.
        /// </summary>
        private static void Prefix(TeleportWorld __instance)
        {
            if (global::Player.m_localPlayer == null) return;
            SafeLogWithAction(Logger.LogType.Interact, global::Player.m_localPlayer, $"Interacted with portal: {CleanPrefabName(__instance.name)}");
        }
    }
    
    /*
     * Log when the tooltip of a specific item is viewed.
     * Harmony patch to call ItemData_GetTooltip_Patch.Postfix() on ItemData.GetTooltip()
     */
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int) })]
    private static class ItemData_GetTooltip_Patch
    {
        // Only the item parameter is used; the others are bound just to match the patched
        // overload's signature.
        private static void Postfix(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride)
        {
            if (item != null)
            {
                // The comparison is against the item's localization token, so only that one item
                // type is logged, on every tooltip build.
                if (item.m_shared.m_name == "$item_blackmetal_sword")
                {
                    // SafeLog without a player means this entry carries no player identity fields.
                    SafeLog(Logger.LogType.Interact, $"Viewed tooltip for: {item.m_shared.m_name}");
                }
            }
        }
    }
}
