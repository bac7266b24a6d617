/*
 * Exercises the server-side Logger. It covers which entries Allowed Logs and the override settings
 * let through, log file pruning, the plugin and chat files, timestamp and file name formats, the
 * startup copy of settings into Base and Logger, and the inactivity check. Most tests change a
 * setting with game.SetServerSetting, act through chat commands, read the server's files and then
 * restore each setting, because the rest of the collection relies on the defaults. Tests that call
 * Logger directly wrap it in ServerModeLogger, so writes go to a temporary folder and the config
 * settings come back on dispose.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using YouAreBeingLogged.Core;
using YouAreBeingLogged.Registration;
using Config = YouAreBeingLogged.Registration.Config;
using Logger = YouAreBeingLogged.Core.Logger;

namespace YouAreBeingLogged.Tests;

/// <summary>The server's sink: what lands in which file, under the settings of the server's config file.</summary>
[Collection("game")]
public class LoggerTests(GameFixture game)
{
    /// <summary>
    /// Same shape as the default DD_MM_YYYY date, which also names player files under the default
    /// [Date].log format.
    /// </summary>
    private string Today => DateTime.Now.ToString("dd-MM-yyyy");

    [Fact]
    public void AllowedLogsDropUnlistedTypesAndOverrideSteamIdsGetTheOverrideTypes()
    {
        var allowed = Config.AllowedLogs.Value;
        // Pin is left out of this set, so pins are dropped while inventory entries still pass.
        const Logger.LogType fewer = Logger.LogType.LoggedIn | Logger.LogType.LoggedOut | Logger.LogType.Inventory;
        game.SetServerSetting("01 - Allowed Logs", fewer.ToString(), () => Config.AllowedLogs.Value == fewer);
        Host.Type("/pin dropped by the filter");
        // Sent after the pin, so once the inventory entry has arrived the pin has been handled
        // too, and its absence can be checked.
        Host.Type("/inventory");
        Assert.True(game.WaitForLog("INVENTORY (via command)"));
        Assert.DoesNotContain("dropped by the filter", GameFixture.Read(game.ServerLog()));

        // Listing the player's id (spaces and another id around it) puts that player under the
        // override types: now only Pin is logged for them.
        game.SetServerSetting("01 - Override SteamIDs", " 1, " + GameFixture.SteamId, () => Config.OverrideLogsSteamIDs.Value != "");
        game.SetServerSetting("02 - Override Log Types", "Pin", () => Config.OverrideLogsType.Value == Logger.LogType.Pin);
        var inventories = GameFixture.Count(GameFixture.Read(game.ServerLog()), "INVENTORY (via command)");
        Host.Type("/inventory");
        // The pin comes after the inventory request, so waiting for the pin also covers the
        // inventory, whose count must not have grown.
        Host.Type("/pin kept by the override");
        Assert.True(game.WaitForLog("Pinned: kept by the override"));
        Assert.Equal(inventories, GameFixture.Count(GameFixture.Read(game.ServerLog()), "INVENTORY (via command)"));

        // Restored in reverse order, ending with the original Allowed Logs.
        game.SetServerSetting("01 - Override SteamIDs", "", () => Config.OverrideLogsSteamIDs.Value == "");
        game.SetServerSetting("02 - Override Log Types", "None", () => Config.OverrideLogsType.Value == Logger.LogType.None);
        game.SetServerSetting("01 - Allowed Logs", allowed.ToString(), () => Config.AllowedLogs.Value == allowed);
    }

    [Fact]
    public void MaxLogFilesPerPlayerKeepsTheNewestFilesAndZeroKeepsThemAll()
    {
        // Pass (0, 26): the 25 old files plus today's all remain. Pass (3, 3): only today's file
        // and the two newest old ones, old-1 and old-2, survive.
        foreach (var (max, kept) in new[] { (0, 26), (3, 3) })
        {
            // Disposed at the end of each pass, which deletes the folder, so the second pass
            // starts empty.
            using var server = new ServerModeLogger(max);
            var folder = Directory.CreateDirectory(Path.Combine(Logger.MainPath, "76561198000000076")).FullName;
            foreach (var days in Enumerable.Range(1, 25))
            {
                File.WriteAllText(Path.Combine(folder, $"old-{days}.log"), "old\n");
                // Each old file is dated n days back, so old-1 is the newest and old-25 the
                // oldest.
                File.SetLastWriteTime(Path.Combine(folder, $"old-{days}.log"), DateTime.Now.AddDays(-days));
            }
            // After this single write the folder must hold exactly the kept count, including
            // today's newly created file.
            Logger.OnLogLocal(Logger.LogType.Pin, "76561198000000076", "Many", "one more");
            var files = Directory.GetFiles(folder, "*.log").Select(Path.GetFileName).ToList();
            Assert.Equal(kept, files.Count);
            Assert.Contains($"{Today}.log", files);
            Assert.Contains("old-2.log", files);
        }
    }

    [Fact]
    public void PluginListsGoToThePluginFileOncePerPlayerAndChatToTheOneChatFileBesideThePlayerFolders()
    {
        var plugins = game.ServerLog(file: $"Plugins-{Today}.log");
        // The plugin list is followed by the cheat and mode flags, all False for this host.
        Assert.True(GameFixture.RunUntil(() => GameFixture.Read(plugins).Contains("Plugins:\nWelriDor.YouAreBeingLogged\n\nCheats Enabled: False\n" +
            "Console Enabled: False\nDebug Mode: False\nGod Mode: False\nGhost Mode: False\nFree Place: False\nCamera Free Fly: False\n")));
        // A reconnect must not add a second plugin list for the same player.
        game.Reconnect();
        Assert.Equal(1, GameFixture.Count(GameFixture.Read(plugins), "Plugins:"));
        // Plain chat goes only to the chat file, and the plugin list never enters the player file.
        Host.Type("hello to everyone");
        var chat = game.ServerChatLog;
        Assert.True(game.WaitForLog("Message in chat: [Normal] hello to everyone\n", chat));
        Assert.DoesNotContain("hello to everyone", GameFixture.Read(game.ServerLog()));
        Assert.DoesNotContain("Plugins:", GameFixture.Read(game.ServerLog()));
    }

    [Fact]
    public void DateFormatAndClockShapeTheTimestampAndPlaceholdersFillTheFileName()
    {
        game.SetServerSetting("06 - Date Format", "YYYY_MM_DD", () => Config.DateFormat.Value == DateFormat.YYYY_MM_DD);
        game.SetServerSetting("05 - Use 24 Hour Time", "false", () => !Config.Use24HourTime.Value);
        // The wait only checks that the value moved away from the default.
        game.SetServerSetting("01 - Player Log Filename Format", "[Player]-[SteamID]-[Date].log", () => Config.PlayerLogFilenameFormat.Value != "[Date].log");
        Host.Type("/pin on a twelve hour clock");
        // The placeholders expand to name, id and a dashed year-month-day date.
        var file = game.ServerLog(file: $"Tester-{GameFixture.SteamId}-{DateTime.Now:yyyy-MM-dd}.log");
        Assert.True(game.WaitForLog("Pinned: on a twelve hour clock", file));
        // With 24-hour time off, the hour reads 00 to 12 and an AM or PM suffix follows the
        // seconds.
        Assert.Matches(@"\[\d{4}-\d\d-\d\d (0\d|1[0-2]):\d\d:\d\d (AM|PM)\] Tester .*Pinned: on a twelve hour clock", GameFixture.Read(file));

        // Restored in reverse order to the defaults other tests expect.
        game.SetServerSetting("01 - Player Log Filename Format", "[Date].log", () => Config.PlayerLogFilenameFormat.Value == "[Date].log");
        game.SetServerSetting("05 - Use 24 Hour Time", "true", () => Config.Use24HourTime.Value);
        game.SetServerSetting("06 - Date Format", "DD_MM_YYYY", () => Config.DateFormat.Value == DateFormat.DD_MM_YYYY);
    }

    [Fact]
    public void WithActionOnNewLineTheActionStartsALineOfItsOwn()
    {
        game.SetServerSetting("04 - Action On New Line", "true", () => Base.ActionOnNewLine);
        Host.Type("/pin on its own line");
        Assert.True(game.WaitForLog("Pinned: on its own line"));
        // The info part ends with a space before the line break, then the action starts the next
        // line. The player stands at the origin.
        Assert.Matches(@"\] Tester \(\d+, \d+\) @ X:0,Y:0,Z:0 \nPinned: on its own line @ \(0, 0, 0\)\n", GameFixture.Read(game.ServerLog()));
        game.SetServerSetting("04 - Action On New Line", "false", () => !Base.ActionOnNewLine);
    }

    [Fact]
    public void AtStartupEverySettingReachesBaseAndLogger()
    {
        // Every target gets a value that differs from config, so each assertion below proves
        // ApplyLoggerSettings overwrote it.
        Base.PingInfoTemplate = Base.CoordsInfoTemplate = "stale";
        // Negating the configured value guarantees a change whatever it is.
        Base.ShowAxisLabels = !Config.ShowAxisLabels.Value;
        Base.CoordinateFormatOption = CoordinateFormat.ZYX;
        Logger.PlayerLogFilenameFormat = Logger.PluginLogFilenameFormat = Logger.ChatLogFilenameFormat = "stale";
        Logger.PingFrequency = Logger.CoordsFrequency = Logger.InventoryFrequency = 1;

        Config.ApplyLoggerSettings();

        Assert.Equal(Config.PingInfoTemplate.Value, Base.PingInfoTemplate);
        Assert.Equal(Config.CoordsInfoTemplate.Value, Base.CoordsInfoTemplate);
        Assert.Equal(Config.ShowAxisLabels.Value, Base.ShowAxisLabels);
        Assert.Equal(Config.CoordinateFormatOption.Value, Base.CoordinateFormatOption);
        Assert.Equal((Config.PlayerLogFilenameFormat.Value, Config.PluginLogFilenameFormat.Value, Config.ChatLogFilenameFormat.Value),
            (Logger.PlayerLogFilenameFormat, Logger.PluginLogFilenameFormat, Logger.ChatLogFilenameFormat));
        Assert.Equal((Config.PingFrequency.Value, Config.CoordsFrequency.Value, Config.InventoryFrequency.Value),
            (Logger.PingFrequency, Logger.CoordsFrequency, Logger.InventoryFrequency));
    }

    [Fact]
    public void OnLogLocalWritesAsOnLogDoesOnTheServerAndNothingOnAClient()
    {
        using var server = new ServerModeLogger();
        var file = Path.Combine(Logger.MainPath, "76561198000000077", Today + ".log");
        // With IsServer false OnLogLocal writes nothing. With it true the line is the text after a
        // bare timestamp, with no player info part.
        Logger.IsServer = false;
        Logger.OnLogLocal(Logger.LogType.Pin, "76561198000000077", "Local", "from a client");
        Assert.False(File.Exists(file));

        Logger.IsServer = true;
        Logger.OnLogLocal(Logger.LogType.Pin, "76561198000000077", "Local", "from server code");
        Assert.Matches(@"^\[\d\d-\d\d-\d{4} \d\d:\d\d:\d\d\] from server code\n$", File.ReadAllText(file));
    }

    [Fact]
    public void TheInactivityCheckWritesItsOwnLineForAConnectedPlayerWithoutEntriesForThreeMinutes()
    {
        using var server = new ServerModeLogger();
        // A peer whose socket stays connected and reports the id as its host name. It is added to
        // the peer list, so the check sees a connected player with no entries.
        var idle = new ZNetPeer(new IdleSocket("76561198000000078")) { m_uid = 78, m_playerName = "Idle" };
        ZNet.instance.m_peers.Add(idle);
        try
        {
            var file = Path.Combine(Logger.MainPath, "76561198000000078", Today + ".log");
            // The coroutine is stepped by hand; after two steps the idle line has been written
            // once.
            var check = Logger.CheckLogsRoutine();
            check.MoveNext();
            check.MoveNext();
            Assert.Matches(@"^\[[^\]]+\] No logs for 3 minutes\n$", File.ReadAllText(file));

            // After a real entry for uid 78, the next step writes no further idle line.
            Logger.OnLog(78, (int)Logger.LogType.Pin, "an entry");
            check.MoveNext();
            Assert.Equal(1, GameFixture.Count(File.ReadAllText(file), "No logs for 3 minutes"));
        }
        finally
        {
            // Removed even when an assertion fails, so no other test sees the idle peer.
            ZNet.instance.m_peers.Remove(idle);
        }
    }

    /// <summary>This process's Logger as a dedicated server's, writing under a temp folder, until disposed.</summary>
    private sealed class ServerModeLogger : IDisposable
    {
        /// <summary>
        /// A fresh game folder without the plugin, used only as Logger's root and deleted on
        /// dispose.
        /// </summary>
        private readonly string _dir = GameFixture.NewGameDir(withPlugin: false);

        /// <summary>
        /// Initialize with all types allowed, an empty override id list, no override types, true,
        /// and frequencies 5, 15 and 300. The file limit can be set per test.
        /// </summary>
        public ServerModeLogger(int maxLogFilesPerPlayer = 20) =>
            Logger.Initialize(_dir, Logger.All, "", Logger.LogType.None, true, 5, 15, 300, maxLogFilesPerPlayer);

        public void Dispose()
        {
            // Undoes Initialize: clears MainPath, reapplies the config file's settings, then
            // deletes the temp folder and everything in it.
            Logger.MainPath = "";
            Config.ApplyLoggerSettings();
            Directory.Delete(_dir, true);
        }
    }

    /// <summary>
    /// Socket that always reports connected, never receives, discards sends and gives the id it was
    /// built with as its host name.
    /// </summary>
    private sealed class IdleSocket(string steamId) : ISocket
    {
        public bool IsConnected() => true;
        public void Send(ZPackage pkg) { }
        public ZPackage Recv() => null;
        public string GetHostName() => steamId;
        public string GetEndPointString() => "127.0.0.1:0";
        public void Close() { }
    }
}
