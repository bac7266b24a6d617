using System.Collections.Generic;

namespace YouAreBeingLogged;

/// <summary>
/// Handles the version a peer sends on connecting (see RegisterAndCheckVersion).
/// </summary>
public static class RpcHandlers
{
    /// <summary>On the server, the RPCs of the peers whose version matched.</summary>
    public static readonly List<ZRpc> ValidatedPeers = new();

    /// <summary>
    /// The same version as this build's: on the server the peer is validated. Another version:
    /// ConnectionError names both, and the server refuses the peer with the incompatible-version
    /// error.
    /// </summary>
    public static void RPC_YouAreBeingLogged_Version(ZRpc rpc, ZPackage pkg)
    {
        string version = pkg.ReadString();
        bool isServer = ZNet.instance.IsServer();
        YouAreBeingLoggedPlugin.YouAreBeingLoggedLogger.LogInfo(
            $"Version check, local: {YouAreBeingLoggedPlugin.ModVersion}, remote: {version}");
        if (version == YouAreBeingLoggedPlugin.ModVersion)
        {
            if (!isServer) return;
            YouAreBeingLoggedPlugin.YouAreBeingLoggedLogger.LogInfo(
                $"Peer ({rpc.m_socket.GetHostName()}) has the same version, adding to validated list");
            ValidatedPeers.Add(rpc);
            return;
        }

        YouAreBeingLoggedPlugin.ConnectionError =
            $"{YouAreBeingLoggedPlugin.ModName} Installed: {YouAreBeingLoggedPlugin.ModVersion}\n Needed: {version}";
        if (!isServer) return;
        YouAreBeingLoggedPlugin.YouAreBeingLoggedLogger.LogWarning(
            $"Peer ({rpc.m_socket.GetHostName()}) has incompatible version {version}, disconnecting");
        rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
    }
}
