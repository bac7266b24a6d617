/*
 * Wraps BepInEx config entries and custom values so that each can hold a local value apart from
 * the value in use.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
    public object? LocalBaseValue;
    public abstract ConfigEntryBase BaseConfig { get; }
    public bool SynchronizedConfig = true;
}

[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
    public readonly ConfigEntry<T> SourceConfig;

    public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;
    public override ConfigEntryBase BaseConfig => SourceConfig;

    public T Value { get => SourceConfig.Value; set => SourceConfig.Value = value; }

    /// <summary>
    /// When LocalBaseValue is null the value goes straight into the config entry; otherwise it is
    /// stored in LocalBaseValue and the active value is left unchanged.
    /// </summary>
    public void AssignLocalValue(T value)
    {
        if (LocalBaseValue == null)
            Value = value;
        else
            LocalBaseValue = value;
    }
}

[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
    public T Value { get => (T)BoxedValue; set => BoxedValue = value; }
  
    public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(configSync, identifier, typeof(T), priority) => Value = value;

    public void AssignLocalValue(T value)
    {
        // Writes the live value only when localIsOwner is set; otherwise the value is kept in
        // LocalBaseValue.
        if (localIsOwner)
            Value = value;
        else
            LocalBaseValue = value;
    }
}

internal class ConfigurationManagerAttributes
{
    /// <summary>
    /// Nullable flag that defaults to false.
    /// </summary>
    [UsedImplicitly] public bool? ReadOnly = false;
}
