/*
 * Logs successful ward interactions by any Player. The postfix runs after PrivateArea.Interact, so
 * it can read the original's bool result through __result and skip failed attempts; the
 * interacting Humanoid must also be a Player, and the ward's cleaned prefab name goes into the
 * message.
 */
using HarmonyLib;
using UnityEngine;
using YouAreBeingLogged.Core.Utils;
using fastJSON;

namespace YouAreBeingLogged.Core.Types.Interaction;

public class WardActivation : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(
            typeof(PrivateArea_Interact_Patch)
        );
    }

    /*
     * Postfix for interacting with a ward.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;Interaction;CurrentUnixTimeStamp
     * Harmony patch to call WardActivation.PrivateArea_Interact_Patch.Postfix() on PrivateArea.Interact()
     */
    [HarmonyPatch(typeof(PrivateArea), "Interact")]
    private static class PrivateArea_Interact_Patch
    {
        private static void Postfix(PrivateArea __instance, Humanoid human, bool __result)
        {
            if (!__result) return; // Interaction must be successful

            // Creatures and other non-player humanoids give null here and are not logged.
            global::Player playerInstance = human as global::Player;
            if (playerInstance != null)
            {
                SafeLogWithAction(Logger.LogType.WardActivation, playerInstance, $"Interacted with ward: {CleanPrefabName(__instance.name)}");
            }
        }
    }


}
