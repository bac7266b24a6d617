/*
 * Logs pickups the local player attempts on the client. The prefix runs before Humanoid.Pickup, so
 * the message says the player wants to pick the object up; the stack size is read from the
 * object's ItemDrop component and the name from its cleaned object name.
 */
using HarmonyLib;
using UnityEngine;

namespace YouAreBeingLogged.Core.Types.Items;

public class ItemPickup : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(
            typeof(Humanoid_Pickup_Patch)
        );
    }
    
    /*
     * Prefix patch for picking up items.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;ItemPickedUp;CurrentUnixTimeStamp
     * Harmony patch to call ItemPickup.Humanoid_Pickup_Patch.Prefix() on Humanoid.Pickup()
     */
    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    private static class Humanoid_Pickup_Patch
    {
        private static void Prefix(Humanoid __instance, GameObject go)
        {
            if (Logger.IsServer) return;
            if (__instance != global::Player.m_localPlayer) return;
            if (go == null) return;
            // An object without an ItemDrop component is logged with a stack of 1.
            int stack = go.GetComponent<global::ItemDrop>()?.m_itemData.m_stack ?? 1;
            
            // Cast to Player object
            global::Player playerInstance = __instance as global::Player;
            if (playerInstance == null) return;

            SafeLogWithAction(Logger.LogType.ItemPickup, playerInstance,
                $"Wants to pickup: x{stack} {CleanPrefabName(go.name)}");

        }
    }
    
}
