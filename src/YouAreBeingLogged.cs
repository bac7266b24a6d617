/*
 * Entry point of the plugin. Awake publishes the instance for the Registration helpers, binds the
 * ServerSync lock entry and all settings with autosave off, pushes them into the Logger, and
 * starts the log-check coroutine on headless hosts. It then applies every Harmony patch in the
 * assembly, starts a watcher on the cfg file, and saves once. Watcher events reload the file from
 * disk and push the settings again. The patch classes register the server's log RPC, send the
 * version package to each new peer, add ConnectionError to the connect-failed panel, and drop
 * disconnected peers from the validated set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using UnityEngine.Rendering;
using YouAreBeingLogged.Core;
using YouAreBeingLogged.Registration;
using YouAreBeingLogged.Utils;

namespace YouAreBeingLogged;

[BepInPlugin(ModGUID, ModName, ModVersion)]
public class YouAreBeingLoggedPlugin : BaseUnityPlugin
{
    internal const string ModName = "YouAreBeingLogged";
    internal const string ModVersion = "1.0.9";
    internal const string Author = "WelriDor";
    private const string ModGUID = Author + "." + ModName;
    /// <summary>
    /// File events within this second of the last reload are ignored, so a burst of watcher
    /// events from one save causes at most one reload.
    /// </summary>
    private const long RELOAD_DELAY = TimeSpan.TicksPerSecond;
    private static readonly string ConfigFileName = ModGUID + ".cfg";
    private static readonly string ConfigFileFullPath = Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;
    internal static string ConnectionError = "";
    private readonly Harmony _harmony = new(ModGUID);
    /// <summary>
    /// Assigned first thing in Awake. Before that, the Registration.Config helpers see null and
    /// bind nothing.
    /// </summary>
    internal static YouAreBeingLoggedPlugin context = null!;

    public static readonly ManualLogSource YouAreBeingLoggedLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);
    /// <summary>
    /// The minimum required version is set to the current version, so any peer reporting an older
    /// version falls below the minimum.
    /// </summary>
    private static readonly ConfigSync ConfigSync = new(ModGUID) { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion, ModRequired = true};

    private readonly object _reloadLock = new();
    /// <summary>
    /// Starts at DateTime.MinValue, whose tick count is 0, so the first file event is never held
    /// back by the reload delay.
    /// </summary>
    private DateTime _lastConfigReloadTime;
    private static ConfigEntry<bool> _serverConfigLocked = null!;
    private FileSystemWatcher? _watcher;

    public void Awake()
    {
        context = this;

        // Autosave is turned off so that each Bind below does not rewrite the file. A single Save
        // happens at the end, and autosave is only switched back on if it was on before.
        var saveOnConfigSet = Config.SaveOnConfigSet;
        Config.SaveOnConfigSet = false;

        _serverConfigLocked = config("01 - ServerSync", "01 - Lock Configuration", true,
            "Whether to enable or disable if the configuration is locked in which only server admins can change");
        ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

        // Registration must come before ApplyLoggerSettings, which reads the Value of every
        // property assigned here.
        Registration.Config.RegisterAll(this);
        Registration.Config.ApplyLoggerSettings();

        var isHeadless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        if (isHeadless)
        {
            StartCoroutine(Core.Logger.CheckLogsRoutine());
        }

        var assembly = Assembly.GetExecutingAssembly();
        _harmony.PatchAll(assembly);
        SetupWatcher();
        Config.Save();
        if (saveOnConfigSet)
        {
            Config.SaveOnConfigSet = saveOnConfigSet;
        }
    }

    private void OnDestroy()
    {
        SaveWithRespectToConfigSet();
        _watcher?.Dispose();
    }

    private void SetupWatcher()
    {
        // Watches only files with this exact name. With subdirectories included, a same-named file
        // elsewhere also raises events, but the handler only reloads the file at
        // ConfigFileFullPath.
        _watcher = new FileSystemWatcher(Paths.ConfigPath, ConfigFileName);
        _watcher.Changed += ReadConfigValues;
        _watcher.Created += ReadConfigValues;
        _watcher.Renamed += ReadConfigValues;
        _watcher.IncludeSubdirectories = true;
        // Handlers are dispatched through BepInEx's synchronizing object rather than run directly
        // on the watcher's own thread.
        _watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
        _watcher.EnableRaisingEvents = true;
    }

    private void ReadConfigValues(object sender, FileSystemEventArgs e)
    {
        var now = DateTime.Now;
        var elapsed = now.Ticks - _lastConfigReloadTime.Ticks;
        // For example, with the last reload at 10.0 s and an event at 10.4 s, elapsed is 4,000,000
        // ticks, which is below 10,000,000, so the event is dropped.
        if (elapsed < RELOAD_DELAY) return;

        lock (_reloadLock)
        {
            // A delete or a rename away from the name leaves the settings as they are.
            if (!File.Exists(ConfigFileFullPath)) 
            {
                return;
            }

            try 
            {
                YouAreBeingLoggedLogger.LogDebug("Reloading configuration...");
                
                try 
                {
                    // The file is re-read from disk, saved back without autosave, and only then
                    // pushed into the Logger and Base.
                    SaveWithRespectToConfigSet(reload: true);
                    Registration.Config.UpdateLoggerSettings();
                    
                    // Notify the system that config has been reloaded if needed
                    Utils.Reload.OnConfigReloaded();
                } 
                catch (Exception ex) 
                {
                    YouAreBeingLoggedLogger.LogError($"Error reloading configuration: {ex.Message}");
                }
            } 
            catch (Exception ex) 
            {
                YouAreBeingLoggedLogger.LogError($"Error reloading configuration: {ex.Message}");
            }
        }

        // Only reached after the lock body ran without returning early, so an event for a missing
        // file does not restart the delay window.
        _lastConfigReloadTime = now;
    }

    private void SaveWithRespectToConfigSet(bool reload = false)
    {
        // The same pattern as in Awake: disable autosave, optionally reload, save once, then
        // restore autosave only if it was on.
        var saveOnConfigSet = Config.SaveOnConfigSet;
        Config.SaveOnConfigSet = false;
        if (reload) Config.Reload();
        Config.Save();
        if (saveOnConfigSet)
        {
            Config.SaveOnConfigSet = saveOnConfigSet;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class RPC_Patch
    {
        private static void Postfix()
        {
            // Only the server registers the routed "YouAreBeingLogged Log" handler (int and string
            // arguments), and it does so each time ZNetScene wakes.
            if (!Core.Logger.IsServer) return;
            ZRoutedRpc.instance.Register<int, string>("YouAreBeingLogged Log", Core.Logger.OnLog);
        }
    }

    internal ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
    {
        // For example, "How often to log ping information in seconds" becomes "How often to log
        // ping information in seconds [Synced with Server]". Range limits and tags are carried
        // over unchanged.
        var extendedDescription = new ConfigDescription(
            description.Description + (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
            description.AcceptableValues, description.Tags);
        var configEntry = Config.Bind(group, name, value, extendedDescription);
        var syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
        syncedConfigEntry.SynchronizedConfig = synchronizedSetting;
        return configEntry;
    }

    internal ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true) =>
        config(group, name, value, new ConfigDescription(description), synchronizedSetting);

    private class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public string? Category;
        public Action<ConfigEntryBase>? CustomDrawer;
        public int? Order;
        public string? Tooltip;
    }

    /// <summary>
    /// Accepts any value: Clamp returns its input unchanged and IsValid is always true. The
    /// description lists every key code the current input system supports.
    /// </summary>
    private class AcceptableShortcuts : AcceptableValueBase
    {
        public AcceptableShortcuts() : base(typeof(KeyboardShortcut))
        {
        }

        public override object Clamp(object value) => value;
        public override bool IsValid(object value) => true;

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", UnityInput.Current.SupportedKeyCodes);
    }
}

public static class KeyboardExtensions
{
    public static bool IsKeyDown(this KeyboardShortcut shortcut)
    {
        // True only on the frame the main key goes down while every modifier is held. A shortcut
        // whose main key is None never fires.
        return shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
    }

    public static bool IsKeyHeld(this KeyboardShortcut shortcut)
    {
        return shortcut.MainKey != KeyCode.None && Input.GetKey(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
    }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
public static class RegisterAndCheckVersion
{
    /// <summary>
    /// Runs before ZNet.OnNewConnection for every new peer. It registers the version-check handler
    /// on the peer's RPC and then immediately sends this side's version string to the peer.
    /// </summary>
    private static void Prefix(ZNetPeer peer, ref ZNet __instance)
    {
        YouAreBeingLoggedPlugin.YouAreBeingLoggedLogger.LogDebug("Registering version RPC handler");
        peer.m_rpc.Register<ZPackage>("YouAreBeingLogged_VersionCheck", RpcHandlers.RPC_YouAreBeingLogged_Version);

        YouAreBeingLoggedPlugin.YouAreBeingLoggedLogger.LogInfo("Invoking version check");
        ZPackage zpackage = new();
        zpackage.Write(YouAreBeingLoggedPlugin.ModVersion);
        peer.m_rpc.Invoke("YouAreBeingLogged_VersionCheck", zpackage);
    }
}

[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
public class ShowConnectionError
{
    private static void Postfix(FejdStartup __instance)
    {
        // Only when the failure panel is showing, the text auto-size range is set to 15–25 and
        // ConnectionError is appended on its own line.
        if (__instance.m_connectionFailedPanel.activeSelf)
        {
            __instance.m_connectionFailedError.fontSizeMax = 25f;
            __instance.m_connectionFailedError.fontSizeMin = 15f;
            __instance.m_connectionFailedError.text += "\n" + YouAreBeingLoggedPlugin.ConnectionError;
        }
    }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
public static class RemoveDisconnectedPeerFromVerified
{
    private static void Prefix(ZNetPeer peer, ref ZNet __instance)
    {
        // Only the server keeps the validated set, so clients skip this. The removal keys on the
        // peer's RPC object.
        if (!__instance.IsServer()) return;

        YouAreBeingLoggedPlugin.YouAreBeingLoggedLogger.LogInfo(
            $"Peer ({peer.m_rpc.m_socket.GetHostName()}) disconnected, removing from validated list");
        RpcHandlers.ValidatedPeers.Remove(peer.m_rpc);
    }
}
