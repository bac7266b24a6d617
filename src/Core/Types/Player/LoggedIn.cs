using HarmonyLib;
using YouAreBeingLogged.Core.Utils;

namespace YouAreBeingLogged.Core.Types.Player;

/**
 * Logged in
 * ZOwnerId;PlayerOriginalName;PlayerNewName;SteamId;SteamName;IPAddress;Endpoint;World;Position;Message;CurrentUnixTimeStamp
 */
public class LoggedIn : Base
{
    /// <summary>
    /// Public static so LoggedOut can clear it on ZNet shutdown. It ensures one login entry per
    /// session even though OnSpawned fires on every respawn.
    /// </summary>
    public static bool HasLoggedIn = false;

    public override void ApplyPatches(Harmony harmony)
    {
        // Patch to Player.OnSpawned as this is called when logging into a server.
        harmony.PatchAll(
            typeof(Player_OnSpawned_Patch)
        );
    }

    [HarmonyPatch(typeof(global::Player), "OnSpawned")]
    private static class Player_OnSpawned_Patch
    {
        /// <summary>
        /// Runs after every player spawn, including respawns after death. Only the first qualifying
        /// spawn per connection is logged.
        /// </summary>
        private static void Postfix(global::Player __instance)
        {
            // Only process for the local player, not other players
            if (__instance != global::Player.m_localPlayer) return;
            
            // Check if we've already logged in to prevent repeated calls
            if (HasLoggedIn) return;
            
            // Try to detect when we've actually connected to a server
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            
            // Mark player as logged in once they have spawned
            HasLoggedIn = true;
            
            // Log the actual connection event immediately
            string connectionInfo = Server.GetServerEndpointInfo();
            // Login is logged at first spawn, when the local player object exists to supply the
            // identity fields.
            SafeLogWithAction(Logger.LogType.LoggedIn, __instance, $"Logged in to server: {connectionInfo}");
            
            // Set flag to suppress Coords logging on first update
            Coords.SuppressNextLog = true;
        }
    }
}
