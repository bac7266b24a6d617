/*
 * Checks that the plugin starts on the dedicated server and that config file edits reach a running
 * client without a restart. The first test reads the server's config as first written and checks
 * for its log folder. The second disconnects the host so its local edits aren't masked by
 * server-synced values, then reconnects so later tests in the shared collection find it connected.
 */
using System.IO;
using Xunit;
using YouAreBeingLogged.Core;
using Logger = YouAreBeingLogged.Core.Logger;

namespace YouAreBeingLogged.Tests;

[Collection("game")]
public class LoadingTests(GameFixture game)
{
    [Fact]
    public void DedicatedServerLoadsThePluginWritesItsConfigAndMakesItsLogFolder()
    {
        // Player logs are kept under the config tree, in this nested folder.
        var logFolder = Path.Combine(game.ServerDir, "BepInEx", "config", "WelriDor", "YouAreBeingLogged");
        var config = game.InitialServerConfig;
        // Every section header and default must appear word for word. Allowed Logs is matched only
        // up to Inventory, so more flags may follow it on that line.
        foreach (var line in new[]
                 {
                     "[01 - ServerSync]", "01 - Lock Configuration = true",
                     "[02 - Log Types]", "01 - Allowed Logs = LoggedIn, LoggedOut, Crouch, Inventory,",
                     "[03 - Log Filtering]", "02 - Override Log Types = None",
                     "[04 - Logging Frequencies]", "01 - Ping Frequency = 5", "02 - Coords Frequency = 15", "03 - Inventory Frequency = 300",
                     "[05 - Log Formatting]", "01 - Player Info Template = [Player] ([ID], [SteamID]) @ [Coords] [Action]",
                     "04 - Action On New Line = false", "06 - Date Format = DD_MM_YYYY", "08 - Coordinate Format = XYZ",
                     "[06 - File Management]", "01 - Player Log Filename Format = [Date].log", "04 - Max Log Files Per Player = 20",
                 })
            Assert.Contains(line, config);
        Assert.True(Directory.Exists(logFolder));
    }

    [Fact]
    public void AnEditOfTheConfigFileReachesBaseAndLoggerWithoutRestart()
    {
        // While connected, synced values follow the server, so a local edit only shows after
        // disconnecting.
        Host.Disconnect();
        GameFixture.EditConfig(game.ClientConfig, "01 - Player Info Template", "<[Player]> [Action]");
        GameFixture.EditConfig(game.ClientConfig, "01 - Ping Frequency", "9");
        Assert.True(GameFixture.RunUntil(() => Base.LogFormatTemplate == "<[Player]> [Action]" && Logger.PingFrequency == 9, 3));

        // Defaults go back before reconnecting, because other tests match the default info
        // template and frequencies.
        GameFixture.EditConfig(game.ClientConfig, "01 - Player Info Template", "[Player] ([ID], [SteamID]) @ [Coords] [Action]");
        GameFixture.EditConfig(game.ClientConfig, "01 - Ping Frequency", "5");
        Assert.True(GameFixture.RunUntil(() => Logger.PingFrequency == 5, 3));
        game.Connect();
    }
}
