/*
 * Drives the plugin's console and chat commands on the in-process host and checks what each one
 * writes to the server log, the chat log or the message HUD. It also covers the "Free" requirement
 * label, keyboard shortcut polling and the config-reload notice. All tests share one game through
 * the "game" collection, so each test that moves the local player, spawns chests, presses keys or
 * edits config puts it back, and later tests rely on those resets. Host.Type feeds a line as if
 * typed, and game.Expect or RunUntil wait for the server side to catch up.
 */
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using static YouAreBeingLogged.Tests.GameFixture;

namespace YouAreBeingLogged.Tests;

/// <summary>The console and chat commands, the "Free" requirement text, key shortcuts and the reload notice.</summary>
[Collection("game")]
public class CommandTests(GameFixture game)
{
    /// <summary>
    /// JSON tail the log appends to each item made by Item here: quality 1, no crafter, crafter id
    /// 0 and no custom data.
    /// </summary>
    private const string Fields = "{\"Quality\":1, \"Crafter\":\"\", \"CrafterId\":0, \"CustomData\":{}}";
    private static Player Local => Player.m_localPlayer;
    /// <summary>
    /// Re-read on every access, so a check made after a command sees whatever the server has
    /// written by then.
    /// </summary>
    private string Log => GameFixture.Read(game.ServerLog());
    /// <summary>
    /// Older HUD messages stay in the list, so a comparison is only meaningful right after the
    /// command that should have added one.
    /// </summary>
    private static string LastMessage => MessageHud.instance.m_messages[^1];

    /// <summary>
    /// Builds a bare Container at a world position and appends the items straight to its inner item
    /// list; the caller must destroy it.
    /// </summary>
    private static Container Chest(string name, Vector3 position, params ItemDrop.ItemData[] items)
    {
        var chest = new GameObject("piece_chest(Clone)").AddComponent<Container>();
        (chest.m_name, chest.transform.position) = (name, position);
        chest.m_inventory.m_inventory.AddRange(items);
        return chest;
    }

    [Fact]
    public void ChestLogsTheContainersNearAPlayerNearestFirstWithinTheClampedRadius()
    {
        // From (1000, 0, 1000) the chests lie 30m east (Far), 6m north (Empty) and 3m east (Wood).
        Local.transform.position = new Vector3(1000, 0, 1000);
        var chests = new[]
        {
            Chest("Far Chest", new Vector3(1030, 0, 1000)),
            Chest("Empty Chest", new Vector3(1000, 0, 1006)),
            Chest("Wood Chest", new Vector3(1003, 0, 1000), Item("WoodInChest", stack: 5)),
        };
        // With the default 10m radius Far is left out and the other two are listed nearest first,
        // numbered from 1. A chest with no items prints "(empty)".
        Host.Type("console chest");
        game.Expect("\n=== NEARBY CHESTS (within 10m) BEGIN ===\n\nCHEST #1: Wood Chest\n  Distance: 3.0m\n  Position: (1003, 0, 1000)\n  Items: 1\n" +
               $"    [1] WoodInChest x5 {Fields}\n\nCHEST #2: Empty Chest\n  Distance: 6.0m\n  Position: (1000, 0, 1006)\n  Items: 0\n    (empty)\n\n" +
               "Total chests found: 2\n\n=== NEARBY CHESTS END ===\n");
        Assert.Equal("Logged 2 chest(s) near Tester", LastMessage);

        // A radius of 200 is clamped to 50m, so Far at 30m is now listed, third after the two
        // nearer ones. The chat command is consumed and never reaches the chat log.
        Host.Type("/chest me 200");
        game.Expect("CHEST #3: Far Chest\n  Distance: 30.0m\n");
        Assert.Contains("(within 50m)", Log);
        Assert.DoesNotContain("/chest", GameFixture.Read(game.ServerChatLog));

        Host.Type("/chest Nobody");
        Assert.Equal("Player 'Nobody' not found", LastMessage);
        // The lowercase "tester" still finds Tester, and a radius of 0 is raised to 1m, which
        // holds no chest.
        Host.Type("console chest tester 0");
        Assert.Equal("No chests found within 1m of Tester", LastMessage);

        // Later tests expect no extra containers and a player standing at the origin.
        foreach (var chest in chests) Object.Destroy(chest.gameObject);
        Local.transform.position = Vector3.zero;
    }

    [Fact]
    public void InventoryLogsThePlayersEquippedSlotsAndInventoryAsOneEntry()
    {
        // The expected entry counts exactly one equipped and one carried item, so the player must
        // start with nothing.
        Respawn();
        var shield = Item("ShieldCommand", ItemType.Shield);
        Local.m_inventory.AddItem(shield);
        Local.EquipItem(shield);
        // The console form naming the player and the chat form for oneself write the same entry.
        // The shield name appears nowhere else, so a count of exactly 2 means each form logged
        // once.
        Host.Type("console inventory Tester");
        Host.Type("/inventory");
        var entry = $"\n=== INVENTORY (via command) ===\n\nEQUIPPED ITEMS:\n  [Left Hand] ShieldCommand x1 {NewItemFields}\n\nINVENTORY ITEMS:\n" +
                    $"  [Slot 1] ShieldCommand x1 {NewItemFields}\n\nTotal: 1 equipped, 1 in inventory\n";
        Assert.True(GameFixture.RunUntil(() => GameFixture.Count(Log, entry) == 2));
    }

    [Fact]
    public void PinLogsItsTextAndPositionAndWithoutTextShowsTheUsage()
    {
        // The pin line rounds each coordinate: 12.6 gives 13, 30.2 gives 30 and -4.7 gives -5. The
        // double space in the text is kept as typed.
        Local.transform.position = new Vector3(12.6f, 30.2f, -4.7f);
        Host.Type("console pin north  gate");
        game.Expect("Pinned: north  gate @ (13, 30, -5)\n");
        Local.transform.position = Vector3.zero;

        var pins = GameFixture.Count(Log, "Pinned: ");
        // The console usage text goes to standard output, not to the log. Output is captured for
        // the one call and restored in finally so later output isn't lost if it throws.
        var console = new StringWriter();
        var stdout = System.Console.Out;
        System.Console.SetOut(console);
        try { Host.Type("console pin"); }
        finally { System.Console.SetOut(stdout); }
        Assert.Contains("Usage: pin [text]", console.ToString());
        // A bare /pin, one followed only by spaces and a longer word starting with /pin must each
        // answer with the chat usage text.
        foreach (var line in new[] { "/pin", "/pin   ", "/pinboard" })
        {
            // Cleared each time, so the assertion can't pass on the previous line's usage message.
            MessageHud.instance.m_messages.Clear();
            Host.Type(line);
            Assert.Equal("Usage: /pin [message]", LastMessage);
        }
        Host.Type("/pin last");
        game.Expect("Pinned: last @");
        // Exactly one new pin since the count taken above shows that none of the usage cases
        // logged anything.
        Assert.Equal(pins + 1, GameFixture.Count(Log, "Pinned: "));
        var chat = game.ServerChatLog;
        // A slash command the plugin doesn't handle is not swallowed; it reaches the server chat
        // log as normal chat.
        Host.Type("/hello there");
        Assert.True(game.WaitForLog("Message in chat: [Normal] /hello there\n", chat));
    }

    [Fact]
    public void WithNoPlacementCostARequirementReadsFree()
    {
        // A minimal requirement element: a root with a res_amount child carrying a TextMesh, whose
        // text is read back after each call.
        var root = new GameObject("requirement").transform;
        var amount = new GameObject("res_amount");
        amount.transform.parent = root;
        var text = amount.AddComponent<TextMesh>();
        var requirement = new Piece.Requirement { m_amount = 3 };

        // With the flag on, the amount 3 is replaced by "Free". The flag is switched back off so
        // the next call shows the real amount and later tests see normal costs.
        Local.m_noPlacementCost = true;
        InventoryGui.instance.SetupRequirement(root, requirement, Local, true, 1);
        Assert.Equal("Free", text.text);
        Local.m_noPlacementCost = false;
        InventoryGui.instance.SetupRequirement(root, requirement, Local, true, 1);
        Assert.Equal("3", text.text);
    }

    [Fact]
    public void AShortcutIsDownOnTheFrameItsKeyGoesDownWithEveryModifierHeldAndHeldWhileItStaysDown()
    {
        var shortcut = new KeyboardShortcut(KeyCode.A, KeyCode.LeftControl);
        // A without the Control modifier: the shortcut is neither down nor held.
        Input.SetKey(KeyCode.A, true);
        PlayerLoop.RunFrame();
        Assert.False(shortcut.IsKeyDown() || shortcut.IsKeyHeld());

        // A is released first, so pressing it again while Control is held is a fresh key-down on
        // the next frame.
        Input.SetKey(KeyCode.A, false);
        Input.SetKey(KeyCode.LeftControl, true);
        Input.SetKey(KeyCode.A, true);
        PlayerLoop.RunFrame();
        Assert.True(shortcut.IsKeyDown() && shortcut.IsKeyHeld());
        // One frame later with both keys still down, "down" has passed but "held" remains.
        PlayerLoop.RunFrame();
        Assert.False(shortcut.IsKeyDown());
        Assert.True(shortcut.IsKeyHeld());

        // A shortcut whose main key is None never fires, even with None set as pressed and Control
        // still held.
        Input.SetKey(KeyCode.None, true);
        PlayerLoop.RunFrame();
        var none = new KeyboardShortcut(KeyCode.None, KeyCode.LeftControl);
        Assert.False(none.IsKeyDown() || none.IsKeyHeld());
        // Releases every key pressed here so no later test sees a stuck key.
        foreach (var key in new[] { KeyCode.A, KeyCode.LeftControl, KeyCode.None }) Input.SetKey(key, false);
    }

    [Fact]
    public void TheReloadNoticeIsSilentUntilFiveSecondsAfterTheFirstSpawn()
    {
        const string notice = "✓ Configuration reloaded successfully";
        // A second client runs from its own game folder under the admin id; its config file is the
        // one edited below.
        var dir = GameFixture.NewGameDir();
        var config = Path.Combine(dir, "BepInEx", "config", GameFixture.ConfigName);
        // Counts login entries in the admin's server log, so a new one marks when the admin has
        // spawned.
        int Logins() => GameFixture.Count(GameFixture.Read(game.ServerLog(GameFixture.AdminSteamId)), "Logged in");
        var logins = Logins();
        using var admin = new HostProcess("client", dir, "Admin", GameFixture.AdminSteamId, "--port", game.Port.ToString());
        Assert.True(GameFixture.RunUntil(() => Logins() > logins, 20));
        // The server's login entry stands for the first spawn; the five-second window below is
        // measured from here.
        var spawned = System.DateTime.Now;
        GameFixture.RunFrames(1.2);
        GameFixture.EditConfig(config, "03 - Inventory Frequency", "299");
        // The edit still syncs to the server, so only the notice is withheld, not the reload
        // itself.
        Assert.True(GameFixture.RunUntil(() => File.ReadAllText(game.ServerConfig).Contains("03 - Inventory Frequency = 299")));
        // Confirms the first edit really fell inside the quiet window; otherwise the missing
        // notice would prove nothing.
        Assert.True((System.DateTime.Now - spawned).TotalSeconds < 4.5);
        Assert.DoesNotContain(notice, admin.Output);

        // Runs out the rest of the five seconds, after which a further edit must print the notice
        // on the admin's output.
        GameFixture.RunFrames(5 - (System.DateTime.Now - spawned).TotalSeconds);
        GameFixture.EditConfig(config, "03 - Inventory Frequency", "300");
        Assert.True(GameFixture.RunUntil(() => admin.Output.Contains(notice)));
        Assert.True(GameFixture.RunUntil(() => File.ReadAllText(game.ServerConfig).Contains("03 - Inventory Frequency = 300")));
        // Closing the admin's input lets the process end; it must exit cleanly.
        admin.CloseInput();
        Assert.True(admin.WaitForExit());
    }
}
