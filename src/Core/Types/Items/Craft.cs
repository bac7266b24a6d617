/*
 * Logs a craft or upgrade on the client just before InventoryGui.DoCrafting runs. The prefix reads
 * the recipe, the upgrade item and the multi-craft state held on the InventoryGui instance, so it
 * reports what is about to be crafted; the server, a missing player and a missing or disabled
 * recipe are skipped.
 */
using HarmonyLib;
using YouAreBeingLogged.Core.Utils;

namespace YouAreBeingLogged.Core.Types.Items;

public class Craft : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(
            typeof(InventoryGui_DoCrafting_Patch)
        );
    }

    /*
     * Prefix patch for crafting items.
     * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;ItemCrafted;CurrentUnixTimeStamp
     * Harmony patch to call Craft.InventoryGui_DoCrafting_Patch.Prefix() on InventoryGui.DoCrafting()
     */
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class InventoryGui_DoCrafting_Patch
    {
        private static void Prefix(InventoryGui __instance, global::Player player)
        {
            if (Logger.IsServer) return;
            if (player == null || global::Player.m_localPlayer == null) return;
            if (__instance.m_craftRecipe == null) return;
            if (!__instance.m_craftRecipe.m_enabled) return;

            // Get recipe information.
            string recipeName = __instance.m_craftRecipe.m_item?.m_itemData?.m_shared?.m_name ?? "unknown";

            int quality = 1; // Always, our base crafting, will be quality 1
            if (__instance.m_craftUpgradeItem != null)
            {
                // An upgrade targets one level above the item's current quality: an item at
                // quality 2 is logged as Quality 3.
                quality = __instance.m_craftUpgradeItem.m_quality + 1;
            }

            // Without multi-crafting the count is 1; with it, the chosen m_multiCraftAmount, such
            // as 5.
            int itemsCrafted = __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1;

            // Log the crafting event.
            SafeLogWithAction(Logger.LogType.Craft, player, $"Crafted: {recipeName} x{itemsCrafted} (Quality: {quality})");
        }
    }
}
