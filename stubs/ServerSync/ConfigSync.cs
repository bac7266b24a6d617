// Replacement for the rest of the ServerSync library, compiled into the plugin. ConfigSync syncs the
// registered settings from the server to its clients over the game's peer RPC:
// - on connecting, both sides send their version; a peer below the other side's MinimumRequiredVersion
//   is refused, and with ModRequired the server refuses a client that sent none (it lacks the mod);
// - the server sends its values at connect and every change after; a client keeps its own value in
//   LocalBaseValue, its file keeps its own values, and they come back when it disconnects;
// - a client's own edit goes to the server, which applies it and hands it to every client, unless the
//   locking entry is on and the client's SteamID is not in the admin list: then the edit is undone.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal class ConfigSync
{
    private static readonly List<ConfigSync> configSyncs = new();
    private static readonly Dictionary<ConfigEntryBase, OwnConfigEntryBase> syncedEntries = new();
    public readonly string Name;
    public string? DisplayName;
    public string? CurrentVersion;
    public string? MinimumRequiredVersion;
    public bool ModRequired = false;
    private readonly List<OwnConfigEntryBase> allConfigs = new();
    private OwnConfigEntryBase? lockedConfig;
    private readonly HashSet<ZRpc> peersWithMod = new();
    /// <summary>On a connected client, the server's value of each synced entry.</summary>
    private readonly Dictionary<OwnConfigEntryBase, object> serverValues = new();
    private bool applyingValues;
    private string connectionError = "";

    public ConfigSync(string name)
    {
        Name = name;
        configSyncs.Add(this);
    }

    private string RpcName => Name + " ConfigSync";

    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        var syncedEntry = new SyncedConfigEntry<T>(configEntry);
        allConfigs.Add(syncedEntry);
        syncedEntries[configEntry] = syncedEntry;
        configEntry.SettingChanged += (_, _) =>
        {
            if (!applyingValues && syncedEntry.SynchronizedConfig) OnLocalChange(syncedEntry);
        };
        return syncedEntry;
    }

    public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible =>
        lockedConfig = AddConfigEntry(lockingConfig);

    private bool IsLocked => lockedConfig != null && Convert.ToBoolean(lockedConfig.BaseConfig.BoxedValue);

    /// <summary>
    /// The server hands a change to every client. On a connected client an edit of its own goes to
    /// the server; a reload that brings back the client's own unchanged value keeps the server's.
    /// </summary>
    private void OnLocalChange(OwnConfigEntryBase entry)
    {
        if (ZNet.instance == null) return;
        if (ZNet.instance.IsServer())
        {
            foreach (var peer in ZNet.instance.m_peers) SendValues(peer.m_rpc, [entry]);
            return;
        }
        if (!serverValues.TryGetValue(entry, out var serverValue) || ZNet.instance.GetServerPeer() is not { } server) return;
        var value = entry.BaseConfig.BoxedValue;
        if (Equals(value, entry.LocalBaseValue))
        {
            Apply(entry, serverValue);
            return;
        }
        entry.LocalBaseValue = value;
        SendValues(server.m_rpc, [entry]);
    }

    private void Apply(OwnConfigEntryBase entry, object value)
    {
        var file = entry.BaseConfig.ConfigFile;
        var saveOnConfigSet = file.SaveOnConfigSet;
        applyingValues = true;
        file.SaveOnConfigSet = false;
        try
        {
            entry.BaseConfig.BoxedValue = value;
        }
        finally
        {
            file.SaveOnConfigSet = saveOnConfigSet;
            applyingValues = false;
        }
    }

    private void SendValues(ZRpc rpc, IEnumerable<OwnConfigEntryBase> entries)
    {
        var synced = entries.Where(e => e.SynchronizedConfig).ToList();
        var pkg = new ZPackage();
        pkg.Write(false);
        pkg.Write(synced.Count);
        foreach (var entry in synced)
        {
            pkg.Write(entry.BaseConfig.Section);
            pkg.Write(entry.BaseConfig.Key);
            pkg.Write(TomlTypeConverter.ConvertToString(entry.BaseConfig.BoxedValue, entry.BaseConfig.SettingType));
        }
        rpc.Invoke(RpcName, pkg);
    }

    private void SendVersion(ZRpc rpc)
    {
        var pkg = new ZPackage();
        pkg.Write(true);
        pkg.Write(CurrentVersion ?? "");
        pkg.Write(MinimumRequiredVersion ?? "");
        rpc.Invoke(RpcName, pkg);
    }

    private static bool IsOlder(string? version, string? minimum) =>
        Version.TryParse(minimum, out var min) && (!Version.TryParse(version, out var v) || v < min);

    private void RPC_ConfigSync(ZRpc rpc, ZPackage pkg)
    {
        var isServer = ZNet.instance.IsServer();
        if (pkg.ReadBool())
        {
            var version = pkg.ReadString();
            var minimum = pkg.ReadString();
            peersWithMod.Add(rpc);
            if (IsOlder(CurrentVersion, minimum))
            {
                connectionError = $"{DisplayName} {CurrentVersion} is installed, but the other side requires {minimum} or newer";
            }
            if (IsOlder(version, MinimumRequiredVersion))
            {
                connectionError = $"{DisplayName} {version} is installed on the other side, but {MinimumRequiredVersion} or newer is required";
                Refuse(rpc, connectionError);
            }
            else if (isServer)
            {
                SendValues(rpc, allConfigs);
            }
            return;
        }

        var received = new List<(OwnConfigEntryBase entry, object value)>();
        for (var count = pkg.ReadInt(); count > 0; count--)
        {
            var (section, key, text) = (pkg.ReadString(), pkg.ReadString(), pkg.ReadString());
            var entry = allConfigs.FirstOrDefault(e => e.SynchronizedConfig && e.BaseConfig.Section == section && e.BaseConfig.Key == key);
            if (entry != null) received.Add((entry, TomlTypeConverter.ConvertToValue(text, entry.BaseConfig.SettingType)));
        }
        if (!isServer)
        {
            foreach (var (entry, value) in received)
            {
                serverValues[entry] = value;
                entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
                Apply(entry, value);
            }
        }
        else if (IsLocked && !ZNet.instance.m_adminList.Contains(rpc.GetSocket().GetHostName()))
        {
            SendValues(rpc, received.Select(r => r.entry));
        }
        else
        {
            foreach (var (entry, value) in received) entry.BaseConfig.BoxedValue = value;
        }
    }

    /// <summary>The server refuses the client; a client leaves the server and shows why.</summary>
    private static void Refuse(ZRpc rpc, string reason)
    {
        if (ZNet.instance.IsServer())
        {
            UnityEngine.Debug.LogWarning($"ServerSync: peer ({rpc.GetSocket().GetHostName()}) refused: {reason}");
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
        }
        else if (ZNet.instance.GetServerPeer() is { } server)
        {
            ZNet.instance.Disconnect(server);
            FejdStartup.instance?.ShowConnectError(ZNet.ConnectionStatus.ErrorVersion);
        }
    }

    /// <summary>Back to the client's own values when it leaves the server.</summary>
    private void ResetToLocalValues()
    {
        foreach (var entry in allConfigs.Where(e => e.LocalBaseValue != null))
        {
            var local = entry.LocalBaseValue!;
            entry.LocalBaseValue = null;
            Apply(entry, local);
        }
        serverValues.Clear();
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    private static class SendVersionOnConnect
    {
        private static void Postfix(ZNetPeer peer)
        {
            foreach (var configSync in configSyncs)
            {
                peer.m_rpc.Register<ZPackage>(configSync.RpcName, configSync.RPC_ConfigSync);
                configSync.SendVersion(peer.m_rpc);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    private static class RefuseClientsWithoutMod
    {
        private static bool Prefix(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer()) return true;
            foreach (var configSync in configSyncs.Where(c => c.ModRequired && !c.peersWithMod.Contains(rpc)))
            {
                Refuse(rpc, $"{configSync.DisplayName} is not installed");
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    private static class ResetOnDisconnect
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            foreach (var configSync in configSyncs)
            {
                configSync.peersWithMod.Remove(peer.m_rpc);
                if (!__instance.IsServer()) configSync.ResetToLocalValues();
            }
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
    private static class ShowVersionError
    {
        private static void Postfix(FejdStartup __instance)
        {
            foreach (var configSync in configSyncs.Where(c => c.connectionError != ""))
                __instance.m_connectionFailedError.text += "\n" + configSync.connectionError;
        }
    }

    /// <summary>A connected client's file keeps its own values, not the server's.</summary>
    [HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.GetSerializedValue))]
    private static class SaveLocalValues
    {
        private static bool Prefix(ConfigEntryBase __instance, ref string __result)
        {
            if (!syncedEntries.TryGetValue(__instance, out var entry) || entry.LocalBaseValue == null) return true;
            __result = TomlTypeConverter.ConvertToString(entry.LocalBaseValue, __instance.SettingType);
            return false;
        }
    }
}

/// <summary>The base of CustomSyncedValue; the plugin creates none, so none is synced.</summary>
[PublicAPI]
internal abstract class CustomSyncedValueBase
{
    public object? LocalBaseValue;
    protected bool localIsOwner = true;
    public object? BoxedValue { get; set; }

    protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
    {
    }
}
