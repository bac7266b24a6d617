/*
 * Receives log entries on the server and appends them to files, per player and per log type.
 * Initialize runs once at startup and sets the base folder and filter settings. UpdateSettings can
 * replace those settings later. Each entry from OnLog (routed RPC) or OnLogLocal gets a timestamp
 * and passes a bit-flag filter in WriteToFile. That filter uses a separate mask for Steam IDs on
 * the override list. Entries are then written to a folder per Steam ID, or to one shared chat
 * file. OnLog also records when each Steam ID last sent something, and CheckLogsRoutine reads that
 * to note players who have gone quiet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System.IO;
using System.Linq;
using UnityEngine;
using YouAreBeingLogged.Registration;

namespace YouAreBeingLogged.Core;

public class Logger
{
    /// <summary>
    /// Each value is one bit, so masks such as AllowedLogs can combine any set of types with | and
    /// be tested with &amp;.
    /// </summary>
    [Flags] 
    public enum LogType
    {
        None = 0,
        LoggedIn = 1 << 0,
        LoggedOut = 1 << 1,
        Crouch = 1 << 2,
        Inventory = 1 << 3,
        SkillDecrease = 1 << 4,
        SkillIncrease = 1 << 5,
        Ping = 1 << 6,
        Coords = 1 << 7,
        Interact = 1 << 8,
        WardActivation = 1 << 9,
        Craft = 1 << 10,
        EquipItem = 1 << 11,
        UnequipItem = 1 << 12,
        ItemUse = 1 << 13,
        ItemDrop = 1 << 14,
        ItemPickup = 1 << 15,
        MovingItem = 1 << 16,
        DamageDealt = 1 << 17,
        DamageReceived = 1 << 18,
        Kill = 1 << 19,
        Death = 1 << 20,
        PlacedPiece = 1 << 21,
        DestroyedPiece = 1 << 22,
        GraveItems = 1 << 23,
        ItemUseOnPiece = 1 << 24,
        Chat = 1 << 25,
        Pin = 1 << 26,
        Plugins = 1 << 27,
    }

    /// <summary>
    /// Stays empty on clients, and WriteToFile writes nothing while it is empty.
    /// </summary>
    public static string MainPath = string.Empty;
    /// <summary>
    /// Zero or less turns off the pruning of old log files.
    /// </summary>
    public static int MaxLogFilesPerPlayer = 20;
    private static LogType AllowedLogs;
    private static string OverrideLogsSteamIDs = string.Empty;
    /// <summary>
    /// Parsed form of OverrideLogsSteamIDs. It is rebuilt by FillOverrideLogs whenever settings are
    /// applied.
    /// </summary>
    private static readonly HashSet<string> _overrideLogsSteamIDsSet = new();
    /// <summary>
    /// Mask used instead of AllowedLogs for Steam IDs in the override set.
    /// </summary>
    private static LogType OverrideLogsType;
    /// <summary>
    /// Every defined type. Used for the inactivity notes, so they pass the filter whenever the mask
    /// allows at least one type.
    /// </summary>
    public const LogType All = LogType.LoggedIn | LogType.LoggedOut | LogType.Crouch | LogType.Inventory | LogType.SkillDecrease | LogType.SkillIncrease | LogType.Ping | LogType.Coords | LogType.Interact | LogType.WardActivation | LogType.Craft | LogType.EquipItem | LogType.UnequipItem | LogType.ItemUse | LogType.ItemDrop | LogType.ItemPickup | LogType.MovingItem | LogType.DamageDealt | LogType.DamageReceived | LogType.Kill | LogType.Death | LogType.PlacedPiece | LogType.DestroyedPiece | LogType.GraveItems | LogType.ItemUseOnPiece | LogType.Chat | LogType.Pin | LogType.Plugins;

    public static int PingFrequency = 5;
    public static int CoordsFrequency = 15;
    public static int InventoryFrequency = 300;
    public static bool IsServer = false;
    public static DateFormat DateFormat = DateFormat.DD_MM_YYYY;
    public static bool Use24HourTime = true;
    public static string PlayerLogFilenameFormat = "[Date].log";
    public static string PluginLogFilenameFormat = "Plugins-[Date].log";
    public static string ChatLogFilenameFormat = "Chat.log";
    /// <summary>
    /// Steam ID mapped to the local time of its last received RPC entry. Entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _lastLog = new();

    public static void Initialize(string configPath, LogType allowedLogs, string overrideLogsSteamIDs, LogType overrideLogsType, bool isServer, int pingFrequency, int coordsFrequency, int inventoryFrequency, int maxLogFilesPerPlayer = 20, DateFormat dateFormat = DateFormat.DD_MM_YYYY, bool use24HourTime = true)
    {
        // On a client, only IsServer is set, so filters and paths keep their defaults.
        IsServer = isServer;
        if (IsServer)
        {
            // Files go under configPath/WelriDor/YouAreBeingLogged, with folders created as
            // needed.
            string welriDorPath = Path.Combine(configPath, "WelriDor");
            if (!Directory.Exists(welriDorPath)) Directory.CreateDirectory(welriDorPath);
            MainPath = Path.Combine(welriDorPath, "YouAreBeingLogged");
            if (!Directory.Exists(MainPath)) Directory.CreateDirectory(MainPath);

            AllowedLogs = allowedLogs;
            OverrideLogsSteamIDs = overrideLogsSteamIDs;
            OverrideLogsType = overrideLogsType;
            // Frequencies are clamped to at least 1, so a configured 0 or a negative value still
            // throttles to one per unit.
            PingFrequency = Mathf.Max(1, pingFrequency);
            CoordsFrequency = Mathf.Max(1, coordsFrequency);
            InventoryFrequency = Mathf.Max(1, inventoryFrequency);
            MaxLogFilesPerPlayer = maxLogFilesPerPlayer;
            DateFormat = dateFormat;
            Use24HourTime = use24HourTime;
            FillOverrideLogs();
        }
    }

    public static void UpdateSettings(LogType allowedLogs, string overrideLogsSteamIDs, LogType overrideLogsType, int pingFrequency, int coordsFrequency, int inventoryFrequency, int maxLogFilesPerPlayer = 20, DateFormat dateFormat = DateFormat.DD_MM_YYYY, bool use24HourTime = true)
    {
        AllowedLogs = allowedLogs;
        OverrideLogsSteamIDs = overrideLogsSteamIDs;
        OverrideLogsType = overrideLogsType;
        PingFrequency = Mathf.Max(1, pingFrequency);
        CoordsFrequency = Mathf.Max(1, coordsFrequency);
        InventoryFrequency = Mathf.Max(1, inventoryFrequency);
        MaxLogFilesPerPlayer = maxLogFilesPerPlayer;
        DateFormat = dateFormat;
        Use24HourTime = use24HourTime;
        FillOverrideLogs();
    }

    private static void FillOverrideLogs()
    {
        // Rebuild the HashSet from current config string
        _overrideLogsSteamIDsSet.Clear();
        // Spaces are removed before splitting and empty pieces are skipped. For example "123,
        // 456,,789" yields {123, 456, 789}, and an empty string yields an empty set.
        string[] parts = OverrideLogsSteamIDs.Replace(" ", "").Split(',');
        foreach (string part in parts)
        {
            if (string.IsNullOrWhiteSpace(part))
            {
                continue;
            }
            _overrideLogsSteamIDsSet.Add(part);
        }
    }

    public static string GetFormattedTimestamp()
    {
        DateTime now = DateTime.Now;
        string dateString = DateFormat switch
        {
            DateFormat.YYYY_MM_DD => now.ToString("yyyy-MM-dd"),
            DateFormat.MM_DD_YYYY => now.ToString("MM-dd-yyyy"),
            _ => now.ToString("dd-MM-yyyy")
        };
        // The format strings carry no culture argument, so the AM/PM text and the time separators
        // follow the current culture.
        string timeString = Use24HourTime ? now.ToString("HH:mm:ss") : now.ToString("hh:mm:ss tt");
        return $"[{dateString} {timeString}]";
    }

    public static string GetFormattedFileDate()
    {
        DateTime now = DateTime.Now;
        return DateFormat switch
        {
            DateFormat.YYYY_MM_DD => now.ToString("yyyy-MM-dd"),
            DateFormat.MM_DD_YYYY => now.ToString("MM-dd-yyyy"),
            _ => now.ToString("dd-MM-yyyy")
        };
    }

    /// <summary>
    /// The chat file is named without a Steam ID or player, so those tokens become empty there.
    /// </summary>
    private static string FormatFilename(string format, string steamID = "", string playerName = "")
    {
        return format
            .Replace("[Date]", GetFormattedFileDate())
            .Replace("[SteamID]", steamID)
            .Replace("[Player]", playerName);
    }

    public static IEnumerator CheckLogsRoutine()
    {
        while (true)
        {
            // Checks every 180 seconds, the same three-minute window named in the message.
            yield return new WaitForSeconds(180f);
            if (ZNet.instance == null || ZNet.instance.m_peers == null) continue;
            bool had_error = false;
            try
            {
                foreach (ZNetPeer peer in ZNet.instance.m_peers)
                {
                    if (peer == null || peer.m_socket == null) continue;
                    try
                    {
                        string steam_id = peer.m_socket.GetHostName();
                        if (string.IsNullOrWhiteSpace(steam_id) || steam_id == "0") continue;
                        // A connected peer that has never sent an RPC entry gets the note on every
                        // pass.
                        if (!_lastLog.TryGetValue(steam_id, out DateTime lastLog))
                        {
                            WriteToFile(steam_id, GetFormattedTimestamp() + " No logs for 3 minutes\n", All);
                            continue;
                        }
                        if ((DateTime.Now - lastLog).TotalMinutes > 3)
                            WriteToFile(steam_id, GetFormattedTimestamp() + " No logs for 3 minutes\n", All);
                    }
                    catch { }
                }
            }
            catch
            {
                had_error = true;
            }
            if (had_error)
            {
                yield return new WaitForSeconds(60f);
                continue;
            }
        }
    }

    /// <summary>
    /// Target of the routed log RPC. The sender's peer ID is resolved to a Steam ID through its
    /// socket host name, and entries with no usable ID, or the ID "0", are dropped.
    /// </summary>
    public static void OnLog(long sender, int type, string data)
    {
        try
        {
            if (ZNet.instance == null) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || peer.m_socket == null) return;
            string steamID = peer.m_socket.GetHostName();
            if (string.IsNullOrWhiteSpace(steamID) || steamID == "0") return;
            // Refreshed before filtering, so even entries the masks reject count as activity for
            // CheckLogsRoutine.
            _lastLog[steamID] = DateTime.Now;
            string playerName = peer.m_playerName ?? "Unknown";
            string localized = data;
            if (Localization.instance != null)
            {
                // Localize expands in-game tokens such as item names. If it fails, the raw text is
                // kept.
                try { localized = Localization.instance.Localize(data); } catch { }
            }
            string formatted = GetFormattedTimestamp() + " " + localized + "\n";
            WriteToFile(steamID, formatted, (LogType)type, playerName);
        }
        catch { }
    }

    /// <summary>
    /// Writes server-side entries directly, without an RPC. It does not update _lastLog.
    /// </summary>
    public static void OnLogLocal(LogType type, string steamID, string playerName, string data)
    {
        try
        {
            if (!IsServer) return;
            if (string.IsNullOrWhiteSpace(steamID) || steamID == "0") return;
            string localized = data;
            if (Localization.instance != null)
            {
                try { localized = Localization.instance.Localize(data); } catch { }
            }
            string formatted = GetFormattedTimestamp() + " " + localized + "\n";
            WriteToFile(steamID, formatted, type, playerName);
        }
        catch { }
    }

    private static void WriteToFile(string id, string data, LogType type, string playerName = "")
    {
        try
        {
            // A Steam ID on the override list is checked only against OverrideLogsType, and the
            // global AllowedLogs mask is ignored for it.
            if (_overrideLogsSteamIDsSet.Contains(id))
            {
                if ((OverrideLogsType & type) == 0) return;
            }
            else if ((AllowedLogs & type) == 0) return;
            if (string.IsNullOrEmpty(MainPath)) return;
            if (type != LogType.Chat)
            {
                try
                {
                    string userDir = Path.Combine(MainPath, id);
                    if (!Directory.Exists(userDir))
                    {
                        Directory.CreateDirectory(userDir);
                    }
                    // Plugin reports and all other non-chat types go to separate filenames, but in
                    // the same per-player folder.
                    string filenameFormat = type == LogType.Plugins ? PluginLogFilenameFormat :  PlayerLogFilenameFormat;
                    string filename = FormatFilename(filenameFormat, steamID: id, playerName: playerName);
                    string filepath = Path.Combine(userDir, filename);
                    if (!File.Exists(filepath))
                    {
                        using (File.Create(filepath)) { }
                    }
                    File.AppendAllText(filepath, data);
                    // Keeps only the newest files by last write time. For example, with a limit of
                    // 20 and 23 .log files, the 3 oldest are deleted. Plugin and player logs count
                    // against the same limit.
                    if (MaxLogFilesPerPlayer > 0)
                    {
                        try
                        {
                            var files = Directory.GetFiles(userDir, "*.log").Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTime).ToList();
                            if (files.Count > MaxLogFilesPerPlayer)
                            {
                                foreach (var oldFile in files.Skip(MaxLogFilesPerPlayer))
                                {
                                    try { oldFile.Delete(); } catch { }
                                }
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            else
            {
                try
                {
                    // Chat from all players is appended to one file in the base folder. The
                    // playerName argument is not used here.
                    string chatFilename = FormatFilename(ChatLogFilenameFormat);
                    string chatFile = Path.Combine(MainPath, chatFilename);
                    if (!File.Exists(chatFile))
                    {
                        using (File.Create(chatFile)) { }
                    }
                    File.AppendAllText(chatFile, data);
                }
                catch { }
            }
        }
        catch { }
    }
}
