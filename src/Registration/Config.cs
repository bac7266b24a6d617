/*
 * Turns the plugin's settings into bound config entries and keeps the logger and formatting state
 * in step with them. RegisterAll binds every entry through SyncConfig and hooks each one's change
 * event to UpdateLoggerSettings. ApplyLoggerSettings then does the first Logger.Initialize and a
 * full push. After that, any change to any entry pushes the whole set again, so the Logger and
 * Base statics always reflect all current values, not just the one that changed. Every property
 * stays null until RegisterAll runs, so both apply methods must come after it.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using YouAreBeingLogged.Core;
using Logger = YouAreBeingLogged.Core.Logger;

namespace YouAreBeingLogged.Registration;

public static class Config
{
    // Configuration settings with defaults
    public static ConfigEntry<Logger.LogType> AllowedLogs { get; private set; } = null!;
    /// <summary>
    /// Kept as one raw comma-separated string; it is handed to the Logger unparsed on both the
    /// initial and the update path.
    /// </summary>
    public static ConfigEntry<string> OverrideLogsSteamIDs { get; private set; } = null!;
    public static ConfigEntry<Logger.LogType> OverrideLogsType { get; private set; } = null!;
    /// <summary>
    /// The three frequencies are in seconds per their descriptions. For example, the inventory
    /// default of 300 means one inventory entry every 5 minutes per player.
    /// </summary>
    public static ConfigEntry<int> PingFrequency { get; private set; } = null!;
    public static ConfigEntry<int> CoordsFrequency { get; private set; } = null!;
    public static ConfigEntry<int> InventoryFrequency { get; private set; } = null!;
    public static ConfigEntry<string> LogFormatTemplate { get; private set; } = null!;
    public static ConfigEntry<bool> ActionOnNewLine { get; private set; } = null!;
    public static ConfigEntry<string> PingInfoTemplate { get; private set; } = null!;
    public static ConfigEntry<string> CoordsInfoTemplate { get; private set; } = null!;
    public static ConfigEntry<bool> Use24HourTime { get; private set; } = null!;
    public static ConfigEntry<DateFormat> DateFormat { get; private set; } = null!;
    public static ConfigEntry<bool> ShowAxisLabels { get; private set; } = null!;
    public static ConfigEntry<CoordinateFormat> CoordinateFormatOption { get; private set; } = null!;
    
    // Settings for multiple log file handling
    public static ConfigEntry<int> MaxLogFilesPerPlayer { get; private set; } = null!;
    public static ConfigEntry<string> PlayerLogFilenameFormat { get; private set; } = null!;
    public static ConfigEntry<string> PluginLogFilenameFormat { get; private set; } = null!;
    public static ConfigEntry<string> ChatLogFilenameFormat { get; private set; } = null!;

    // Helper methods to create configuration entries
    public static ConfigEntry<T>? LocalConfig<T>(string section, string key, T defaultValue, string description)
    {
        // Returns null until the plugin's Awake has stored its instance in context. The entry is
        // bound straight on the BepInEx config file and is never registered with ServerSync,
        // unlike the SyncConfig helpers.
        if (YouAreBeingLoggedPlugin.context == null) return null;
        return YouAreBeingLoggedPlugin.context.Config.Bind(section, key, defaultValue, description);
    }
    
    public static ConfigEntry<T>? LocalConfig<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        // This overload also guards against a missing Config object before binding.
        if (YouAreBeingLoggedPlugin.context == null || YouAreBeingLoggedPlugin.context.Config == null) return null;
        return YouAreBeingLoggedPlugin.context.Config.Bind(section, key, defaultValue, description);
    }

    public static ConfigEntry<T>? SyncConfig<T>(string section, string key, T defaultValue, string description)
    {
        if (YouAreBeingLoggedPlugin.context == null) return null;
        // Goes through the plugin's config<T>, which adds a synced/not-synced note to the
        // description and registers the entry with ServerSync with synchronisation on.
        return YouAreBeingLoggedPlugin.context.config(section, key, defaultValue, description);
    }
    
    public static ConfigEntry<T>? SyncConfig<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        if (YouAreBeingLoggedPlugin.context == null) return null;
        return YouAreBeingLoggedPlugin.context.config(section, key, defaultValue, description);
    }
    
    // Register all configuration settings
    public static void RegisterAll(YouAreBeingLoggedPlugin plugin)
    {
        // Logging settings
        AllowedLogs = SyncConfig("02 - Log Types", "01 - Allowed Logs", 
        Logger.LogType.LoggedIn | Logger.LogType.LoggedOut | Logger.LogType.Crouch | 
        Logger.LogType.Inventory | Logger.LogType.SkillDecrease | Logger.LogType.SkillIncrease |
        Logger.LogType.Ping | Logger.LogType.Coords | Logger.LogType.Interact | 
        Logger.LogType.WardActivation | Logger.LogType.Craft | Logger.LogType.EquipItem |
        Logger.LogType.UnequipItem | Logger.LogType.ItemUse | Logger.LogType.ItemDrop |
        Logger.LogType.ItemPickup | Logger.LogType.MovingItem | Logger.LogType.DamageDealt |
        Logger.LogType.DamageReceived | Logger.LogType.Kill | Logger.LogType.Death |
        Logger.LogType.PlacedPiece | Logger.LogType.DestroyedPiece | Logger.LogType.GraveItems |
        Logger.LogType.ItemUseOnPiece | Logger.LogType.Chat | Logger.LogType.Pin | Logger.LogType.Plugins,
        "Which log types to enable")!;
        // The null-forgiving operators hold because RegisterAll is only called from Awake after
        // context is set, so SyncConfig cannot return null here. The numbered prefixes make
        // section and key names sort in the intended order, continuing after the plugin's own "01
        // - ServerSync" section.
        OverrideLogsSteamIDs = SyncConfig("03 - Log Filtering", "01 - Override SteamIDs", 
            "", "Comma-separated list of SteamIDs to use different log settings for")!;
        // Its default of None is paired with an empty ID list out of the box.
        OverrideLogsType = SyncConfig("03 - Log Filtering", "02 - Override Log Types", 
            Logger.LogType.None, "Which log types to enable for the override SteamIDs")!;
        PingFrequency = SyncConfig("04 - Logging Frequencies", "01 - Ping Frequency", 5, 
            "How often to log ping information in seconds")!;
        CoordsFrequency = SyncConfig("04 - Logging Frequencies", "02 - Coords Frequency", 15, 
            "How often to log player coordinates in seconds")!;
        InventoryFrequency = SyncConfig("04 - Logging Frequencies", "03 - Inventory Frequency", 300, 
            "How often to log player inventory in seconds")!;
            
        // Log formatting settings
        LogFormatTemplate = SyncConfig("05 - Log Formatting", "01 - Player Info Template", 
            "[Player] ([ID], [SteamID]) @ [Coords] [Action]", 
            "Format template for player information - Available placeholders: [Player], [ID], [SteamID], [Coords], [Ping], [Action], [NewLine]")!;
            
        PingInfoTemplate = SyncConfig("05 - Log Formatting", "02 - Ping Info Template", 
            "[Player] ([ID], [SteamID]) [Ping]ms", 
            "Format template for ping logs - Available placeholders: [Player], [ID], [SteamID], [Coords], [Ping], [NewLine]")!;
            
        CoordsInfoTemplate = SyncConfig("05 - Log Formatting", "03 - Coords Info Template", 
            "[Player] ([ID], [SteamID]) @ [Coords]", 
            "Format template for coords logs - Available placeholders: [Player], [ID], [SteamID], [Coords], [Ping], [NewLine]")!;
            
        // Assigned to Base on every update, unlike the player template, which is guarded against
        // blank values.
        ActionOnNewLine = SyncConfig("05 - Log Formatting", "04 - Action On New Line", 
            false, "Whether to place action text on a new line after player info")!;
            
        Use24HourTime = SyncConfig("05 - Log Formatting", "05 - Use 24 Hour Time", 
            true, "Whether to use 24-hour time format instead of 12-hour with AM/PM")!;
            
        // Inside this class the name DateFormat refers to the property, so the enum default has to
        // be qualified with its namespace.
        DateFormat = SyncConfig("05 - Log Formatting", "06 - Date Format", 
            Registration.DateFormat.DD_MM_YYYY, "Date format for log timestamps")!;
            
        ShowAxisLabels = SyncConfig("05 - Log Formatting", "07 - Show Axis Labels", 
            true, "Whether to show X: Y: Z: labels before coordinate values")!;
            
        // The property carries an Option suffix so it does not clash with the CoordinateFormat
        // enum used for its default.
        CoordinateFormatOption = SyncConfig("05 - Log Formatting", "08 - Coordinate Format", 
            CoordinateFormat.XYZ, "Order of coordinate axes in output")!;
            
        // File management settings
        PlayerLogFilenameFormat = SyncConfig("06 - File Management", "01 - Player Log Filename Format", 
            "[Date].log", 
            "Format for player log filenames - Available placeholders: [Date], [SteamID], [Player]")!;
            
        PluginLogFilenameFormat = SyncConfig("06 - File Management", "02 - Plugin Log Filename Format", 
            "Plugins-[Date].log", 
            "Format for plugin log filenames - Available placeholders: [Date]")!;
            
        // Its default has no [Date] placeholder, so the chat log name stays fixed unless the
        // template is edited.
        ChatLogFilenameFormat = SyncConfig("06 - File Management", "03 - Chat Log Filename Format", 
            "Chat.log", 
            "Format for chat log filename - Available placeholders: [Date]")!;
            
        // This value goes to the Logger both in Initialize and in every UpdateSettings call.
        MaxLogFilesPerPlayer = SyncConfig("06 - File Management", "04 - Max Log Files Per Player", 
            20, "Maximum number of log files to keep per player - Set to 0 for unlimited")!;
            
        // Setup change handlers
        AllowedLogs.SettingChanged += (_, _) => UpdateLoggerSettings();
        // Every entry bound above gets the same handler. Any single edit, whether local or from
        // the watcher, re-applies the complete settings set.
        OverrideLogsSteamIDs.SettingChanged += (_, _) => UpdateLoggerSettings();
        OverrideLogsType.SettingChanged += (_, _) => UpdateLoggerSettings();
        PingFrequency.SettingChanged += (_, _) => UpdateLoggerSettings();
        CoordsFrequency.SettingChanged += (_, _) => UpdateLoggerSettings();
        InventoryFrequency.SettingChanged += (_, _) => UpdateLoggerSettings();
        LogFormatTemplate.SettingChanged += (_, _) => UpdateLoggerSettings();
        ActionOnNewLine.SettingChanged += (_, _) => UpdateLoggerSettings();
        PingInfoTemplate.SettingChanged += (_, _) => UpdateLoggerSettings();
        CoordsInfoTemplate.SettingChanged += (_, _) => UpdateLoggerSettings();
        Use24HourTime.SettingChanged += (_, _) => UpdateLoggerSettings();
        DateFormat.SettingChanged += (_, _) => UpdateLoggerSettings();
        ShowAxisLabels.SettingChanged += (_, _) => UpdateLoggerSettings();
        CoordinateFormatOption.SettingChanged += (_, _) => UpdateLoggerSettings();
        MaxLogFilesPerPlayer.SettingChanged += (_, _) => UpdateLoggerSettings();
        PlayerLogFilenameFormat.SettingChanged += (_, _) => UpdateLoggerSettings();
        PluginLogFilenameFormat.SettingChanged += (_, _) => UpdateLoggerSettings();
        ChatLogFilenameFormat.SettingChanged += (_, _) => UpdateLoggerSettings();
    }
    
    // Apply settings to the logger
    public static void ApplyLoggerSettings()
    {
        // A Null graphics device is the Unity signature of a run without rendering, which is
        // treated here as the headless server case.
        var isHeadless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        
        // Log files are rooted under the BepInEx config directory. Only Initialize receives the
        // headless flag, so server or client mode is fixed at startup and later updates cannot
        // change it.
        Logger.Initialize(
            Paths.ConfigPath,
            AllowedLogs.Value,
            OverrideLogsSteamIDs.Value,
            OverrideLogsType.Value,
            isHeadless,
            PingFrequency.Value,
            CoordsFrequency.Value,
            InventoryFrequency.Value,
            MaxLogFilesPerPlayer.Value,
            DateFormat.Value,
            Use24HourTime.Value
        );
        
        // The rest is pushed as a live edit pushes it; on a client this also sets the frequencies,
        // which Initialize keeps only on the server.
        UpdateLoggerSettings();
    }
    
    // Update the logger settings when configs change
    public static void UpdateLoggerSettings()
    {
        // Re-sends the same values Initialize took, except the path and headless flag, so the
        // Logger can pick up edits made at runtime.
        Logger.UpdateSettings(
            AllowedLogs.Value,
            OverrideLogsSteamIDs.Value,
            OverrideLogsType.Value,
            PingFrequency.Value,
            CoordsFrequency.Value,
            InventoryFrequency.Value,
            MaxLogFilesPerPlayer.Value,
            DateFormat.Value,
            Use24HourTime.Value
        );
        
        // A blank player template is ignored, so the previous template stays in effect instead of
        // producing empty log lines. The other templates below are assigned as they are, even when
        // empty.
        if (!string.IsNullOrEmpty(LogFormatTemplate.Value))
        {
            Base.LogFormatTemplate = LogFormatTemplate.Value;
        }
        
        Base.ActionOnNewLine = ActionOnNewLine.Value;
        
        // Update formatting config
        Base.PingInfoTemplate = PingInfoTemplate.Value;
        Base.CoordsInfoTemplate = CoordsInfoTemplate.Value;
        Base.ShowAxisLabels = ShowAxisLabels.Value;
        Base.CoordinateFormatOption = CoordinateFormatOption.Value;
        
        // Update filename formats
        Logger.PlayerLogFilenameFormat = PlayerLogFilenameFormat.Value;
        // Filename formats are read by the Logger when it builds file names; changing them here
        // does not rename existing files.
        Logger.PluginLogFilenameFormat = PluginLogFilenameFormat.Value;
        Logger.ChatLogFilenameFormat = ChatLogFilenameFormat.Value;
    }
}
