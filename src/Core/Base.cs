/*
 * Builds the log lines that players' actions produce and sends them to the server. Subclasses
 * install Harmony patches through ApplyPatches and report through SafeLog or SafeLogWithAction.
 * The shared static templates and coordinate options are read on every call, so changing them
 * alters every later line. A line is built by swapping bracketed tokens in a template for the
 * player's name, ID, Steam ID, rounded position and ping. It then goes over the "YouAreBeingLogged
 * Log" routed RPC, whose arguments match Logger.OnLog.
 */
using System.Globalization;
using BepInEx;
using HarmonyLib;
using BepInEx.Bootstrap;
using UnityEngine;
using YouAreBeingLogged.Registration;
using Steamworks;

namespace YouAreBeingLogged.Core;

public abstract class Base
{
    private const string NEW_LINE_PLACEHOLDER = "[NewLine]";
    
    /// <summary>
    /// Tokens this template may use: [Player], [ID], [SteamID], [Coords], plus [Action] and [Ping]
    /// when FormatTemplate builds the line, and [NewLine] for a line break.
    /// </summary>
    public static string LogFormatTemplate = "Player: [Player] (ID: [ID], SteamID: [SteamID]) @ [Coords]";
    /// <summary>
    /// When true, FormatTemplate puts a line break before the action text, so the action starts on
    /// its own line.
    /// </summary>
    public static bool ActionOnNewLine = false;
    public static string PingInfoTemplate = "Ping: [Ping]ms";
    public static string CoordsInfoTemplate = "@ [Coords]";
    public static bool ShowAxisLabels = false;
    public static CoordinateFormat CoordinateFormatOption = CoordinateFormat.XYZ;
    
    public abstract void ApplyPatches(Harmony harmony);
    
    protected static string CleanPrefabName(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;
        // Strips the "(Clone)" marker that Unity appends to instantiated objects. For example
        // "Wood(Clone) " becomes "Wood".
        return name.Replace("(Clone)", "").Trim();
    }

    protected static string FormatTemplate(string template, Player player, string action = "")
    {
        // With no player, the template comes back with all of its tokens left unreplaced.
        if (player == null) return template;
        string player_name = player.GetPlayerName();
        string player_id = player.GetPlayerID().ToString();
        // Falls back to the in-game player ID when no Steam ID can be found.
        string steam_id = player_id;
        try
        {
            if (player == Player.m_localPlayer)
            {
                steam_id = SteamUser.GetSteamID().ToString();
            }
            else if (ZNet.instance != null)
            {
                foreach (ZNetPeer peer in ZNet.instance.m_peers)
                {
                    // A remote player is matched to a peer by display name, so the first peer with
                    // the same name supplies the host name used as the Steam ID.
                    if (peer != null && peer.m_socket != null && peer.m_playerName == player_name)
                    {
                        steam_id = peer.m_socket.GetHostName();
                        break;
                    }
                }
            }
        }
        catch { }
        Vector3 position = player.transform.position;
        string coords = FormatCoordinates(position);
        // Stays empty when ZNet is missing or the stats call throws, so [Ping] is then replaced by
        // nothing.
        string ping = "";
        try
        {
            if (ZNet.instance != null)
            {
                ZNet.instance.GetNetStats(out float _, out float _, out int ping_ms, out float _, out float _);
                ping = ping_ms.ToString();
            }
        }
        catch { }
        // [Action] is replaced last, so tokens such as [Player] inside the action text stay
        // literal. The [NewLine] step must follow it, because the placeholder added for
        // ActionOnNewLine, and any "[NewLine]" in the action, only become line breaks there.
        return template
            .Replace("[Player]", player_name)
            .Replace("[ID]", player_id)
            .Replace("[SteamID]", steam_id)
            .Replace("[Coords]", coords)
            .Replace("[Ping]", ping)
            .Replace("[Action]", ActionOnNewLine ? NEW_LINE_PLACEHOLDER + action : action)
            .Replace(NEW_LINE_PLACEHOLDER, "\n");
    }

    /// <summary>
    /// Fills only LogFormatTemplate's identity and coordinate tokens. [Action] and [Ping] are left
    /// untouched.
    /// </summary>
    protected static string FormatPlayerInfo(Player player, bool includeCoords = true)
    {
        if (player == null) return "<unknown player>";

        string player_name = player.GetPlayerName();
        string player_id = player.GetPlayerID().ToString();
        string steam_id = player_id;
        try
        {
            if (player == Player.m_localPlayer)
            {
                steam_id = SteamUser.GetSteamID().ToString();
            }
            else if (ZNet.instance != null)
            {
                foreach (ZNetPeer peer in ZNet.instance.m_peers)
                {
                    if (peer != null && peer.m_socket != null && peer.m_playerName == player_name)
                    {
                        steam_id = peer.m_socket.GetHostName();
                        break;
                    }
                }
            }
        }
        catch { }
        Vector3 position = player.transform.position;
        string coords = includeCoords ? FormatCoordinates(position) : "";
        string result = LogFormatTemplate
            .Replace("[Player]", player_name)
            .Replace("[ID]", player_id)
            .Replace("[SteamID]", steam_id)
            .Replace("[Coords]", coords)
            .Replace(NEW_LINE_PLACEHOLDER, "\n");
        if (!includeCoords)
        {
            // Removes the dangling "@" left when [Coords] is empty. For example "Player: A (ID: 1,
            // SteamID: 7) @ " becomes "...SteamID: 7) " and then, after Trim, ends in ")".
            result = result.Replace(" @ ", " ").Replace("@ ", "").Replace(" @", "").Trim();
        }
        return result;
    }
    
    /// <summary>
    /// Rounds each axis to a whole number with invariant culture, so decimals and separators don't
    /// change with the machine's locale. For example (12.6, 30.2, -4.4) gives "13,30,-4", and with
    /// axis labels and XZY it gives "X:13,Z:-4,Y:30".
    /// </summary>
    protected static string FormatCoordinates(Vector3 position)
    {
        string x = position.x.ToString("F0", CultureInfo.InvariantCulture);
        string y = position.y.ToString("F0", CultureInfo.InvariantCulture);
        string z = position.z.ToString("F0", CultureInfo.InvariantCulture);
        if (ShowAxisLabels)
        {
            x = "X:" + x;
            y = "Y:" + y;
            z = "Z:" + z;
        }
        return CoordinateFormatOption switch
        {
            CoordinateFormat.XYZ => $"{x},{y},{z}",
            CoordinateFormat.XZY => $"{x},{z},{y}",
            CoordinateFormat.YXZ => $"{y},{x},{z}",
            CoordinateFormat.YZX => $"{y},{z},{x}",
            CoordinateFormat.ZXY => $"{z},{x},{y}",
            CoordinateFormat.ZYX => $"{z},{y},{x}",
            _ => $"{x},{y},{z}"
        };
    }
    
    protected static void SafeLog(Logger.LogType logType, string message)
    {
        // Nothing is sent when the routed RPC system does not exist yet, for example before
        // connecting. The message is then dropped.
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC("YouAreBeingLogged Log", (int)logType, message);
        }
    }
    
    protected static void SafeLogWithAction(Logger.LogType logType, Player player, string action)
    {
        // The action text fills the [Action] token of LogFormatTemplate.
        string formattedMessage = FormatTemplate(LogFormatTemplate, player, action);
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC("YouAreBeingLogged Log", (int)logType, formattedMessage);
        }
    }
}
