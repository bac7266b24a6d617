/*
 * Logs each successful removal by the local player after Player.RemovePiece returns, naming the
 * piece from the player's m_hovering object through CleanPrefabName.
 */
using HarmonyLib;

namespace YouAreBeingLogged.Core.Types.Building;
using Player = global::Player;

public class DestroyedPiece : Base
{
  public override void ApplyPatches(Harmony harmony)
  {
    harmony.PatchAll(typeof(Player_RemovePiece_Patch));
  }

  [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
  private static class Player_RemovePiece_Patch
  {
    private static void Postfix(Player __instance, bool __result)
    {
      // __result is RemovePiece's return value; false means nothing was removed, so nothing is
      // logged.
      if (!__result) return;
      if (__instance != Player.m_localPlayer) return; // Instances are client side plugins

      string desc = $"Destroyed piece: {CleanPrefabName(__instance.m_hovering?.name)}";
      SafeLogWithAction(Logger.LogType.DestroyedPiece, Player.m_localPlayer, desc);
    }
  }
}
