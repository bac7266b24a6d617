/*
 * Runs the client-server handshake and config sync across real processes. The host's entries must
 * reach the server log with one login per session and a logout on reconnect. The version check
 * admits matching peers and refuses an older build or a client without the plugin. Synced settings
 * follow the server, and the lock decides whose edits count. Extra clients run as HostProcess
 * against game.Port and must exit before the test ends. Every changed setting is put back, because
 * the collection shares one server and host.
 */
using System.IO;
using Xunit;
using YouAreBeingLogged.Core;

namespace YouAreBeingLogged.Tests;

[Collection("game")]
public class NetworkTests(GameFixture game)
{
    /// <summary>
    /// The player is at the origin when logging in, and the entry names the server's address and
    /// port.
    /// </summary>
    private string LoginLine => $"@ X:0,Y:0,Z:0 Logged in to server: 127.0.0.1:{game.Port}";

    [Fact]
    public void ClientEntriesReachTheServerItLogsInOnceASessionAndLogsOut()
    {
        // Timestamp, name, numeric id and SteamID precede the escaped login line; {{4}} is how the
        // interpolated string writes the regex quantifier {4}.
        Assert.Matches($@"\[\d\d-\d\d-\d{{4}} \d\d:\d\d:\d\d\] Tester \(\d+, {GameFixture.SteamId}\) " + System.Text.RegularExpressions.Regex.Escape(LoginLine), GameFixture.Read(game.ServerLog()));
        var logins = GameFixture.Count(GameFixture.Read(game.ServerLog()), "Logged in to server");

        // A respawn within the same session must not log in again, so the count stays as it was
        // before.
        Game.instance.RequestRespawn(0f);
        Host.Type("/pin after respawn");
        Assert.True(game.WaitForLog("Pinned: after respawn"));
        Assert.Equal(logins, GameFixture.Count(GameFixture.Read(game.ServerLog()), "Logged in to server"));

        // Reconnecting ends the session, and a logout entry with the same address appears.
        game.Reconnect();
        Assert.Contains($"Logged out from server: 127.0.0.1:{game.Port}", GameFixture.Read(game.ServerLog()));
    }

    [Fact]
    public void PeersWithTheSameVersionAreValidatedAndLeaveTheListOnDisconnect()
    {
        // While connected, this id has been validated once more than it has been removed. After a
        // reconnect the removals reach before + 1 and the validations before + 2.
        var validated = $"Peer ({GameFixture.SteamId}) has the same version, adding to validated list";
        var removed = $"Peer ({GameFixture.SteamId}) disconnected, removing from validated list";
        Assert.Contains(validated, game.Server.Output);
        var before = GameFixture.Count(game.Server.Output, removed);
        game.Reconnect();
        Assert.True(GameFixture.RunUntil(() => GameFixture.Count(game.Server.Output, removed) > before));
        Assert.True(GameFixture.RunUntil(() => GameFixture.Count(game.Server.Output, validated) == before + 2));
    }

    [Fact]
    public void AClientWithAnOlderBuildIsRefusedAndItsPanelSaysWhy()
    {
        // The old client is refused and exits by itself. Its output must say which version is
        // installed and which is needed.
        using var client = new HostProcess("client", GameFixture.NewGameDirWithPluginVersion("1.0.8"), "Old", "76561198000000002", "--port", game.Port.ToString());
        Assert.True(client.WaitForExit());
        Assert.Contains("Connection failed: Incompatible version\n", client.Output);
        Assert.Contains("YouAreBeingLogged Installed: 1.0.8\n Needed: 1.0.9", client.Output);
        Assert.Contains("YouAreBeingLogged 1.0.8 is installed, but the other side requires 1.0.9 or newer", client.Output);
        Assert.Contains("Peer (76561198000000002) has incompatible version 1.0.8, disconnecting", game.Server.Output);
        // No log folder exists for the refused id, so nothing was ever written for it.
        Assert.False(Directory.Exists(Path.GetDirectoryName(game.ServerLog("76561198000000002"))));
    }

    [Fact]
    public void TheServerRefusesAClientWithoutThePlugin()
    {
        // A client with no plugin at all is refused by the server in the same way.
        using var client = new HostProcess("client", GameFixture.NewGameDir(withPlugin: false), "Bare", "76561198000000003", "--port", game.Port.ToString());
        Assert.True(client.WaitForExit());
        Assert.Contains("Connection failed: Incompatible version", client.Output);
        Assert.Contains("peer (76561198000000003) refused: YouAreBeingLogged is not installed", game.Server.Output);
        Assert.False(Directory.Exists(Path.GetDirectoryName(game.ServerLog("76561198000000003"))));
    }

    [Fact]
    public void SyncedValuesFollowTheServerAndTheClientsOwnComeBackOnDisconnect()
    {
        // The server's 7 reaches the host's Logger, but the host's own file keeps 5, because
        // synced values aren't written to it.
        GameFixture.EditConfig(game.ServerConfig, "01 - Ping Frequency", "7");
        Assert.True(GameFixture.RunUntil(() => Logger.PingFrequency == 7));
        Assert.Contains("01 - Ping Frequency = 5", File.ReadAllText(game.ClientConfig));

        // Disconnecting brings back the host's own 5, and reconnecting brings back the server's 7.
        Host.Disconnect();
        Assert.True(GameFixture.RunUntil(() => Logger.PingFrequency == 5));
        game.Connect();
        Assert.True(GameFixture.RunUntil(() => Logger.PingFrequency == 7));

        GameFixture.EditConfig(game.ServerConfig, "01 - Ping Frequency", "5");
        Assert.True(GameFixture.RunUntil(() => Logger.PingFrequency == 5));
    }

    [Fact]
    public void WhileLockedOnlyAnAdminsEditReachesTheServerAndEveryClient()
    {
        // While locked, the host's edit stays in its file only: Logger keeps the server's 15.
        GameFixture.EditConfig(game.ClientConfig, "02 - Coords Frequency", "33");
        GameFixture.RunFrames(1);
        Assert.Equal(15, Logger.CoordsFrequency);
        Assert.Contains("02 - Coords Frequency = 33", File.ReadAllText(game.ClientConfig));
        Assert.Contains("02 - Coords Frequency = 15", File.ReadAllText(game.ServerConfig));

        var adminDir = GameFixture.NewGameDir();
        using (var admin = new HostProcess("client", adminDir, "Admin", GameFixture.AdminSteamId, "--port", game.Port.ToString()))
        {
            var adminConfig = Path.Combine(adminDir, "BepInEx", "config", GameFixture.ConfigName);
            // Waits for the admin's version check and for its config file to exist before editing
            // it.
            Assert.True(GameFixture.RunUntil(() => admin.Output.Contains("Version check") && File.Exists(adminConfig), 20));
            GameFixture.RunFrames(1.2);
            // The admin's 44 reaches both the server file and the host's Logger.
            GameFixture.EditConfig(adminConfig, "02 - Coords Frequency", "44");
            Assert.True(GameFixture.RunUntil(() => Logger.CoordsFrequency == 44));
            Assert.True(GameFixture.RunUntil(() => File.ReadAllText(game.ServerConfig).Contains("02 - Coords Frequency = 44")));
            admin.CloseInput();
            Assert.True(admin.WaitForExit());
        }

        // Once disconnected, the host falls back to its own file's 33.
        Host.Disconnect();
        Assert.True(GameFixture.RunUntil(() => Logger.CoordsFrequency == 33));
        game.Connect();
        // The server goes back to 15 first, then the host's file, so both match the default again.
        GameFixture.EditConfig(game.ServerConfig, "02 - Coords Frequency", "15");
        Assert.True(GameFixture.RunUntil(() => Logger.CoordsFrequency == 15));
        GameFixture.EditConfig(game.ClientConfig, "02 - Coords Frequency", "15");
    }

    [Fact]
    public void WhileUnlockedAnyClientsEditReachesTheServer()
    {
        // Unlocked, an edit in the host's file reaches the server's file and stays in effect
        // locally.
        GameFixture.EditConfig(game.ServerConfig, "01 - Lock Configuration", "false");
        GameFixture.RunFrames(1);
        GameFixture.EditConfig(game.ClientConfig, "03 - Inventory Frequency", "120");
        Assert.True(GameFixture.RunUntil(() => File.ReadAllText(game.ServerConfig).Contains("03 - Inventory Frequency = 120")));
        Assert.Equal(120, Logger.InventoryFrequency);

        GameFixture.EditConfig(game.ClientConfig, "03 - Inventory Frequency", "300");
        Assert.True(GameFixture.RunUntil(() => File.ReadAllText(game.ServerConfig).Contains("03 - Inventory Frequency = 300")));
        // Re-locking restores the default the other tests assume.
        GameFixture.EditConfig(game.ServerConfig, "01 - Lock Configuration", "true");
        GameFixture.RunFrames(1);
    }
}
