using HarmonyLib;
using YouAreBeingLogged.Core.Utils;

namespace YouAreBeingLogged.Core.Types.Player;

/**
 * LoggedOut
 * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;Message;CurrentUnixTimeStamp
 */
public class LoggedOut : Base
{
    /// <summary>
    /// Stops a second Shutdown call from writing a duplicate logout entry before the Postfix clears
    /// it.
    /// </summary>
    private static bool _hasLoggedOut = false;
    /// <summary>
    /// Shutdown runs when the local player may already be gone, so the player from the last spawn
    /// is kept here to fill the identity fields.
    /// </summary>
    private static global::Player _cachedPlayer = null;

    public override void ApplyPatches(Harmony harmony)
    {
        // Patch to cache the player instance when they spawn
        harmony.PatchAll(typeof(Player_OnSpawned_Patch));
        
        // Patch to ZNet.Shutdown as this is called when logging out of a server.
        harmony.PatchAll(typeof(ZNet_Shutdown_Patch));
    }

    [HarmonyPatch(typeof(global::Player), "OnSpawned")]
    private static class Player_OnSpawned_Patch
    {
        /// <summary>
        /// Each spawn overwrites the cache, so it always holds the latest local player object.
        /// </summary>
        private static void Postfix(global::Player __instance)
        {
            // Only process for the local player, not other players
            if (__instance != global::Player.m_localPlayer) return;
            if (Logger.IsServer) return;
            
            // Cache the player instance for later use in logout
            _cachedPlayer = __instance;
        }
    }

    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    private static class ZNet_Shutdown_Patch
    {
        /// <summary>
        /// A Prefix is used so the log is written while the network state still exists, before
        /// Shutdown tears it down.
        /// </summary>
        private static void Prefix()
        {
            if (Logger.IsServer) return;
            
            // Check if we've already logged out to prevent repeated calls
            if (_hasLoggedOut) return;
            
            // Only log if we have a valid cached player
            if (_cachedPlayer == null) return;
            
            // Mark as logged out to prevent repeated calls
            _hasLoggedOut = true;
            
            // Log the disconnection event before shutdown
            string disconnectionInfo = Server.GetServerEndpointInfo();
            SafeLogWithAction(Logger.LogType.LoggedOut, _cachedPlayer, $"Logged out from server: {disconnectionInfo}");
        }
        
        /// <summary>
        /// The flags are reset only after Shutdown completes, which rearms both login and logout
        /// for the next connection.
        /// </summary>
        private static void Postfix()
        {
            // Reset flags after successful shutdown to allow next login/logout cycle
            _hasLoggedOut = false;
            _cachedPlayer = null;
            LoggedIn.HasLoggedIn = false; // Also reset LoggedIn flag
        }
    }
}
