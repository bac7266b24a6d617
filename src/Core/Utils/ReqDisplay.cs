/*
 * Changes crafting requirement labels to show "Free" when the player has the no-placement-cost
 * flag set. A postfix on InventoryGui.SetupRequirement edits the "res_amount" text child after the
 * game has filled it in. Any exception is logged as a warning instead of breaking the crafting UI.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace YouAreBeingLogged.Core.Utils;

public class ReqDisplay : Base
{
    public override void ApplyPatches(Harmony harmony)
    {
        harmony.PatchAll(typeof(InventoryGui_SetupRequirement_Patch));
    }
    
    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    private static class InventoryGui_SetupRequirement_Patch
    {
        private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
        {
            try
            {
                // Applies only to crafting requirements. Other uses of SetupRequirement keep their
                // normal amounts.
                if (craft && player != null && player.m_noPlacementCost && elementRoot != null)
                {
                    Transform resAmountTransform = elementRoot.Find("res_amount");
                    if (resAmountTransform != null)
                    {
                        TextMesh text_component = resAmountTransform.GetComponent<TextMesh>();
                        if (text_component != null)
                        {
                            text_component.text = "Free";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"YouAreBeingLogged: Error in SetupRequirement patch: {e.Message}");
            }
        }
    }
}
