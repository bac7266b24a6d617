// Replacement for the rest of the ServerSync library, compiled into the plugin: ConfigSync, which
// registers the plugin's synced settings, and CustomSyncedValueBase.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal class ConfigSync
{
    public readonly string Name;
    public string? DisplayName;
    public string? CurrentVersion;
    public string? MinimumRequiredVersion;
    public bool ModRequired = false;
    private readonly List<OwnConfigEntryBase> allConfigs = new();
    private OwnConfigEntryBase? lockedConfig;

    public ConfigSync(string name) => Name = name;

    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        var syncedEntry = new SyncedConfigEntry<T>(configEntry);
        allConfigs.Add(syncedEntry);
        return syncedEntry;
    }

    public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible =>
        lockedConfig = AddConfigEntry(lockingConfig);
}

[PublicAPI]
internal abstract class CustomSyncedValueBase
{
    public object? LocalBaseValue;
    public readonly string Identifier;
    public readonly Type Type;
    public readonly int Priority;
    protected bool localIsOwner = true;
    public object? BoxedValue { get; set; }

    protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
    {
        Identifier = identifier;
        Type = type;
        Priority = priority;
    }
}
