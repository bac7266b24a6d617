/*
 * Tracks when the local player has finished a first spawn. A very-low-priority Harmony postfix on
 * Game.RequestRespawn reads the private m_firstSpawn flag and, on a first spawn, starts a
 * coroutine that sets PlayerHasSpawned five seconds later. OnConfigReloaded only logs its
 * confirmation once that flag is set.
 */
using System.Collections;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace YouAreBeingLogged.Utils;

[HarmonyPatch(typeof(Game), nameof(Game.RequestRespawn))]
[HarmonyPriority(Priority.VeryLow)]
public static class Reload
{
    /// <summary>
    /// Only ever set to true, never reset back to false.
    /// </summary>
    public static bool PlayerHasSpawned { get; private set; } = false;
    
    [UsedImplicitly]
    private static void Postfix(bool ___m_firstSpawn)
    {
        if (___m_firstSpawn)
        {
            Game.instance.StartCoroutine(DelayedEnableMessages());
        }
    }

    private static IEnumerator DelayedEnableMessages()
    {
        // Wait a few seconds to ensure all messages are processed
        yield return new WaitForSeconds(5f);
        PlayerHasSpawned = true;
    }
    
    // Called when the configuration is reloaded
    public static void OnConfigReloaded()
    {
        if (PlayerHasSpawned)
        {
            YouAreBeingLoggedPlugin.YouAreBeingLoggedLogger.LogInfo("✓ Configuration reloaded successfully");
        }
    }
}
