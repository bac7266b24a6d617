/*
 * Gets the connected server's endpoint string from ZNet's server peer socket. It returns "unknown"
 * when there is no peer or socket, and "unknown server" after logging any exception.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace YouAreBeingLogged.Core.Utils;

public static class Server
{
    public static string GetServerEndpointInfo()
    {
        string server_info = "unknown";
        try
        {
            ZNetPeer serverPeer = ZNet.instance?.GetServerPeer();
            if (serverPeer != null)
            {
                ISocket socket = serverPeer.m_socket;
                if (socket != null)
                {
                    server_info = socket.GetEndPointString();
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"YouAreBeingLogged: Failed to get server info: {e.Message}");
            server_info = "unknown server";
        }
        return server_info;
    }
}
