// Stand-in for the BepInEx mod loader: plugin attribute and base class, Paths, ThreadingHelper,
// the Chainloader that loads the [BepInPlugin] types of the DLLs in the plugins folder, log sources
// that print to standard output, and a ConfigFile that binds, saves and reloads a plain text file.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        /// <summary>
        /// Version stays a string here; BepInEx parses this argument into a System.Version, so its
        /// Version property has that type.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        /// <summary>
        /// Only Config is set up here; BepInEx's BaseUnityPlugin also gives each plugin a Logger
        /// log source and an Info property.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = "";
        public static string ConfigPath { get; private set; } = "";
        public static string PluginPath { get; private set; } = "";

        /// <summary>Set by the host for its game folder, as the loader does at start.</summary>
        public static void SetPaths(string gameRootPath)
        {
            GameRootPath = Path.GetFullPath(gameRootPath);
            ConfigPath = Path.Combine(GameRootPath, "BepInEx", "config");
            PluginPath = Path.Combine(GameRootPath, "BepInEx", "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    public static class ThreadingHelper
    {
        /// <summary>Runs what other threads hand it on the frame loop.</summary>
        public static ISynchronizeInvoke SynchronizingObject { get; } = new FrameLoopInvoker();

        private sealed class FrameLoopInvoker : ISynchronizeInvoke
        {
            public bool InvokeRequired => Environment.CurrentManagedThreadId != PlayerLoop.MainThreadId;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                var done = new ManualResetEvent(false);
                PlayerLoop.MainThreadWork.Enqueue(() => { method.DynamicInvoke(args); done.Set(); });
                return new Pending(done);
            }

            /// <summary>
            /// This always returns null, so Invoke called from another thread loses the delegate's
            /// return value; BepInEx's ThreadingHelper hands that value back.
            /// </summary>
            public object EndInvoke(IAsyncResult result) { result.AsyncWaitHandle.WaitOne(); return null; }

            public object Invoke(Delegate method, object[] args) =>
                InvokeRequired ? EndInvoke(BeginInvoke(method, args)) : method.DynamicInvoke(args);
        }

        private sealed class Pending(ManualResetEvent done) : IAsyncResult
        {
            public object AsyncState => null;
            public WaitHandle AsyncWaitHandle => done;
            public bool CompletedSynchronously => false;
            public bool IsCompleted => done.WaitOne(0);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class UnityInput
    {
        public static UnityInputSystem Current { get; } = new();
    }

    public class UnityInputSystem
    {
        public IEnumerable<KeyCode> SupportedKeyCodes => Enum.GetValues<KeyCode>();
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Loads every [BepInPlugin] type of the DLLs in Paths.PluginPath; Awake runs.</summary>
        public static void Start()
        {
            foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                var assembly = Assembly.LoadFrom(file);
                foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || PluginInfos.ContainsKey(metadata.GUID)) continue;
                    var info = new PluginInfo { Metadata = metadata };
                    PluginInfos[metadata.GUID] = info;
                    System.Console.WriteLine($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
                    // Each plugin gets its own GameObject named after its GUID, and no dependency,
                    // incompatibility or process attributes are checked; BepInEx adds every plugin
                    // to one shared manager object after sorting and checking them.
                    info.Instance = (BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(type);
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>Debug lines are left out, as the loader's console does by default.</summary>
        public void LogDebug(object data) { }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// This stub has no text converter for KeyboardShortcut, unlike BepInEx. A bound shortcut is
    /// saved as its type name, and reading it back throws InvalidCastException. SetSerializedValue
    /// catches that and keeps the current value.
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }
    }

    /// <summary>Turns setting values into the text of the file and back.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type) =>
            type == typeof(bool) ? value.ToString()!.ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        public static object ConvertToValue(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(text, SettingType);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException)
            {
                System.Console.WriteLine($"[Warning:   BepInEx] Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored: {text}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description) => _value = defaultValue;

        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A plain text file of [Section] headers, "## description" lines and "Key = Value" lines.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _orphans = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // If the same section and key are already bound with another type, the pattern fails
            // and a second entry is added. BepInEx throws an ArgumentException in that case.
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_orphans.Remove((section, key), out var text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Reads the file into the bound entries; each changed entry raises SettingChanged.</summary>
        public void Reload()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (line.Length > 0 && !line.StartsWith('#') && line.IndexOf('=') is var eq and > 0)
                {
                    var (key, value) = (line[..eq].Trim(), line[(eq + 1)..].Trim());
                    var entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                    if (entry != null) entry.SetSerializedValue(value);
                    else _orphans[(section, key)] = value;
                }
            }
        }

        public void Save()
        {
            var lines = new List<string>();
            var values = _entries.Select(e => (e.Section, e.Key, Value: e.GetSerializedValue(), Entry: e))
                .Concat(_orphans.Select(o => (Section: o.Key.Item1, Key: o.Key.Item2, o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var group in values.GroupBy(v => v.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var (_, key, value, entry) in group)
                {
                    if (!string.IsNullOrEmpty(entry?.Description.Description)) lines.Add("## " + entry.Description.Description);
                    // The "# Acceptable values" line that BepInEx writes from
                    // AcceptableValues.ToDescriptionString is not written by this stub.
                    if (entry != null) lines.Add($"# Setting type: {entry.SettingType.Name}, default value: {TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)}");
                    lines.Add($"{key} = {value}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
