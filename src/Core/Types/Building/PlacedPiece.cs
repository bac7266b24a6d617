/*
 * Logs each piece the local player places, hooking Player.PlacePiece after it runs and passing the
 * cleaned prefab name to SafeLogWithAction.
 */
using HarmonyLib;
using UnityEngine;

namespace YouAreBeingLogged.Core.Types.Building;
using Player = global::Player;

public class PlacedPiece : Base
{
  public override void ApplyPatches(Harmony harmony)
  {
    harmony.PatchAll(typeof(Player_PlacePiece_Patch));
  }

  /// <summary>
  /// The parameter-type list selects the PlacePiece overload that takes a Piece, a position, a
  /// rotation and a bool.
  /// </summary>
  [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece), [
    typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool)
    ])]
  private static class Player_PlacePiece_Patch
  {
    private static void Postfix(Player __instance, Piece piece, Vector3 pos)
    {
      if (__instance != Player.m_localPlayer) return; // Instances are client side plugins
            
      SafeLogWithAction(Logger.LogType.PlacedPiece, Player.m_localPlayer, $"Placed piece: {CleanPrefabName(piece.name)}");
    }
  }
}
