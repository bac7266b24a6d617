/*
 * Runs each event logger end to end: a test calls a game method on the local player, and the entry
 * has to appear in the server's log file, which is re-read through game.ServerLog() every time Log
 * is read. game.Expect waits for a text to appear. Mark sends a chat pin and waits for it to come
 * back, so assertions that something is absent, or counts taken after it, see every entry that was
 * sent earlier. Loggers driven by time are pushed forward with Jump, which advances EnvMan's game
 * clock. All tests in the "game" collection share one fixture, one local player and one set of
 * server settings, so a test that changes a setting puts it back before it ends.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using YouAreBeingLogged.Core;
using Logger = YouAreBeingLogged.Core.Logger;
using ItemType = ItemDrop.ItemData.ItemType;
using static YouAreBeingLogged.Tests.GameFixture;

namespace YouAreBeingLogged.Tests;

/// <summary>Each event logger: the game's method runs on this client and its entry lands in the server's file.</summary>
[Collection("game")]
public class ClientEventTests(GameFixture game)
{
    /// <summary>
    /// Static and only ever increased, so every pin text is unique across the run and Expect cannot
    /// match a pin left by an earlier test.
    /// </summary>
    private static int _marks;
    private static Player Local => Player.m_localPlayer;
    private string Log => GameFixture.Read(game.ServerLog());

    private static Character Creature(string name) => new GameObject(name).AddComponent<Character>();

    /// <summary>
    /// Builds the field block that item entries end with; customData defaults to "{}" for an item
    /// without custom data. For crafter Smith, id 7 and quality 2 it gives {"CrafterName":"Smith",
    /// "CrafterId":"7", "Quality":"2", "CustomData":"..."}.
    /// </summary>
    private static string Fields(ItemDrop.ItemData item, string customData = "{}") =>
        $"{{\"CrafterName\":\"{item.m_crafterName}\", \"CrafterId\":\"{item.m_crafterID}\", \"Quality\":\"{item.m_quality}\", \"CustomData\":\"{customData}\"}}";

    /// <summary>Sends a pin and waits for it, so every entry sent before it has landed.</summary>
    private void Mark()
    {
        Host.Type($"/pin mark {++_marks}");
        game.Expect($"Pinned: mark {_marks} @");
    }

    /// <summary>
    /// Moves game time only; no frame runs here, so a logger that is now due writes its entry
    /// during the frames that RunUntil, RunFrames or Expect run later.
    /// </summary>
    private static void Jump(double seconds) => EnvMan.instance.m_totalSeconds += seconds;

    [Fact]
    public void PingIsLoggedEveryPingFrequencySecondsOfGameTime()
    {
        // Counts the lines for Tester that end in a millisecond ping, across the whole log.
        int Pings() => Regex.Matches(Log, @"\] Tester \(\d+, 76561198000000001\) \d+ms\n").Count;
        Mark();
        var before = Pings();
        Jump(Logger.PingFrequency);
        Assert.True(GameFixture.RunUntil(() => Pings() == before + 1));
        // One second short of a full interval after the last ping, so the Mark below has to find
        // no new ping; the Jump(1) that follows completes the interval and the second ping
        // appears.
        Jump(Logger.PingFrequency - 1);
        Mark();
        Assert.Equal(before + 1, Pings());
        Jump(1);
        Assert.True(GameFixture.RunUntil(() => Pings() == before + 2));
    }

    [Fact]
    public void CoordsAreLoggedEveryCoordsFrequencySecondsInTheAxisOrderSetAndNotFirstAfterLogin()
    {
        // With axis labels off and ZYX order, position (1,2,3) is expected as "3,2,1"; each lambda
        // waits until the client sees the new value.
        game.SetServerSetting("07 - Show Axis Labels", "false", () => !Base.ShowAxisLabels);
        game.SetServerSetting("08 - Coordinate Format", "ZYX", () => Base.CoordinateFormatOption == Registration.CoordinateFormat.ZYX);
        // Lets a coordinate entry that is already due go out before the reconnect, so it cannot be
        // taken for one written after login.
        Jump(Logger.CoordsFrequency);
        GameFixture.RunFrames(0.1);
        // A player copy this machine does not own; the assertion at the end checks that its
        // position never reaches the log.
        var other = new GameObject("Player").AddComponent<Player>();
        (other.m_playerName, other.m_nview.m_owner) = ("Other", false);
        game.Reconnect();
        Local.transform.position = new Vector3(1, 2, 3);
        // The first interval after the reconnect has to log nothing, which the Mark and the
        // assertion that follow check; only the second interval's entry is expected.
        Jump(Logger.CoordsFrequency);
        GameFixture.RunFrames(0.1);
        Mark();
        Assert.DoesNotContain("@ 3,2,1\n", Log);
        Jump(Logger.CoordsFrequency);
        game.Expect($"] Tester ({Local.GetPlayerID()}, {GameFixture.SteamId}) @ 3,2,1\n");
        Object.Destroy(other.gameObject);
        Assert.DoesNotContain("Other (", Log);

        // Puts the shared server settings and the player's position back for the tests that run
        // after this one.
        game.SetServerSetting("08 - Coordinate Format", "XYZ", () => Base.CoordinateFormatOption == Registration.CoordinateFormat.XYZ);
        game.SetServerSetting("07 - Show Axis Labels", "true", () => Base.ShowAxisLabels);
        Local.transform.position = Vector3.zero;
    }

    [Fact]
    public void TheInventorySnapshotListsEquippedSlotsThenTheInventory()
    {
        Respawn();
        var sword = Item("SwordSnap", ItemType.OneHandedWeapon);
        Local.m_inventory.AddItem(sword);
        Local.m_inventory.AddItem(Item("Resin", stack: 7));
        Local.EquipItem(sword);
        Jump(Logger.InventoryFrequency);
        // The sword shows up both under EQUIPPED and as Slot 1, so equipping it does not take it
        // out of the inventory; the totals count the two sections apart.
        game.Expect($"\n=== INVENTORY BEGIN ===\n\nEQUIPPED:\n  [Right Hand] SwordSnap x1 {NewItemFields}\n\nINVENTORY:\n  [Slot 1] SwordSnap x1 {NewItemFields}\n" +
               $"  [Slot 2] Resin x7 {NewItemFields}\n\nTotal: 1 equipped, 2 in inventory\n\n=== INVENTORY END ===\n");
    }

    [Fact]
    public void ADodgeRollIsLoggedOnceWhileItLasts()
    {
        // The Mark comes before the count so that rolls logged by earlier tests have already
        // landed; the second Dodge comes while the first roll still lasts.
        Mark();
        var before = GameFixture.Count(Log, "Dodge Roll\n");
        Local.Dodge(Vector3.zero);
        Local.Dodge(Vector3.zero);
        Mark();
        Assert.Equal(before + 1, GameFixture.Count(Log, "Dodge Roll\n"));
    }

    [Fact]
    public void ASkillLevelUpIsLoggedAfterItsFirstRaiseIsRecorded()
    {
        // The first raise is only recorded; the entry "from level 0 to 1" is expected once the
        // second raise has run.
        Local.m_skills.RaiseSkill(Skills.SkillType.Axes, 1f);
        Local.m_skills.RaiseSkill(Skills.SkillType.Axes, 1f);
        game.Expect("Skill level up: Axes from level 0 to 1\n");
    }

    [Fact]
    public void SkillLevelsLostAreLoggedAfterTheFirstLoweringIsRecorded()
    {
        Respawn();
        // Each lowering by 0.5 halves the level here: 40.5 becomes 20.25 with no entry, and the
        // second lowering, to 10.125, is logged as "20 → 10", with the fractions left off.
        Local.m_skills.GetSkill(Skills.SkillType.Bows).m_level = 40.5f;
        Local.m_skills.LowerAllSkills(0.5f);
        Mark();
        Assert.DoesNotContain("Skill levels lost", Log);
        Local.m_skills.LowerAllSkills(0.5f);
        game.Expect("Skill levels lost (death penalty factor: 0.50):\n  Bows: 20 → 10\n");
        // Lowerings after the first are each logged: 30.5 becomes 15.25, shown as "30 → 15".
        Local.m_skills.GetSkill(Skills.SkillType.Bows).m_level = 30.5f;
        Local.m_skills.LowerAllSkills(0.5f);
        game.Expect("Skill levels lost (death penalty factor: 0.50):\n  Bows: 30 → 15\n");
    }

    [Fact]
    public void EquippingAnItemIsLoggedWithItsCrafterQualityAndCustomData()
    {
        var item = Item("SwordEquip", ItemType.OneHandedWeapon);
        (item.m_crafterName, item.m_crafterID, item.m_quality) = ("Smith", 7, 2);
        item.m_customData["rune"] = "fire";
        Local.EquipItem(item);
        // The item's custom data appears as JSON inside the CustomData field.
        game.Expect("Equipped: SwordEquip x1 " + Fields(item, "{\"rune\":\"fire\"}"));
    }

    [Fact]
    public void UnequippingAnItemIsLogged()
    {
        var item = Item("HelmetUnequip", ItemType.Helmet);
        Local.EquipItem(item);
        Local.UnequipItem(item);
        game.Expect("Unequipped: HelmetUnequip x1 " + Fields(item));
    }

    [Fact]
    public void ConsumingAnItemIsLoggedWithTheStackBeforeIt()
    {
        var item = Item("Mushroom", ItemType.Consumable, 3);
        Local.m_inventory.AddItem(item);
        Local.ConsumeItem(Local.m_inventory, item);
        // The entry shows x3, the stack as it was before the item was used.
        game.Expect("Used item: Mushroom x3 {");
    }

    [Fact]
    public void DroppingAnItemIsLogged()
    {
        var item = Item("WoodDrop", stack: 10);
        Local.m_inventory.AddItem(item);
        Local.DropItem(Local.m_inventory, item, 4);
        // Four of the ten are dropped, but the entry shows x10.
        game.Expect("Dropped: WoodDrop x10 {");
    }

    [Fact]
    public void PickingUpAnItemIsLoggedAsWantedWithItsStackAndCleanName()
    {
        var drop = ItemDrop.Spawn(Item("StonePickup", stack: 5), Vector3.zero);
        Local.Pickup(drop.gameObject);
        // Unlike the other item entries, the amount here comes before the name.
        game.Expect("Wants to pickup: x5 StonePickup\n");
    }

    [Fact]
    public void CraftingLogsTheMultiCraftAmountAndAnUpgradeLogsTheNextQuality()
    {
        var gui = InventoryGui.instance;
        var recipeItem = new GameObject("AxeCraft").AddComponent<ItemDrop>();
        recipeItem.m_itemData = Item("AxeCraft", ItemType.OneHandedWeapon);
        gui.m_craftRecipe = new Recipe { m_item = recipeItem };
        (gui.m_multiCrafting, gui.m_multiCraftAmount) = (true, 3);
        gui.DoCrafting(Local);
        game.Expect("Crafted: $item_axecraft x3 (Quality: 1)\n");

        (gui.m_multiCrafting, gui.m_craftUpgradeItem) = (false, Item("AxeCraft", ItemType.OneHandedWeapon));
        gui.m_craftUpgradeItem.m_quality = 2;
        gui.DoCrafting(Local);
        gui.m_craftUpgradeItem = null;
        game.Expect("Crafted: $item_axecraft x1 (Quality: 3)\n");
    }

    [Fact]
    public void MovingItemsToAndFromAnOpenContainerIsLoggedWithItsDirectionThroughBothOverloads()
    {
        var chest = new GameObject("piece_chest_wood(Clone)").AddComponent<Container>();
        // Opening the chest makes it the GUI's current container; the moves are logged with its
        // name, and it is cleared again at the end of this test.
        chest.Interact(Local, false, false);
        var ore = Item("CopperOre", stack: 4);
        Local.m_inventory.AddItem(ore);
        // The two-argument overload moves from the player into the chest; the five-argument one
        // below moves from the chest to the player, and its entry also shows x4 although an amount
        // of 2 is passed.
        chest.GetInventory().MoveItemToThis(Local.m_inventory, ore);
        game.Expect("Moved item: CopperOre x4 " + Fields(ore) + " from their inventory inside piece_chest_wood(Clone)\n");
        Local.m_inventory.MoveItemToThis(chest.GetInventory(), ore, 2, 0, 0);
        InventoryGui.instance.m_currentContainer = null;
        game.Expect("Moved item: CopperOre x4 " + Fields(ore) + " from piece_chest_wood(Clone) into their inventory\n");
    }

    [Fact]
    public void DamageDealtByTheLocalPlayerIsLoggedWithTheWeaponAndItsLevel()
    {
        var sword = Item("SwordHit", ItemType.OneHandedWeapon);
        sword.m_quality = 2;
        Local.EquipItem(sword);
        // The "(Clone)" suffix is left out of the target's name, and the weapon's level comes from
        // its quality of 2.
        Creature("Boar(Clone)").Damage(new HitData { m_damage = 12.5f, m_attacker = Local });
        game.Expect("Dealt damage: 12.5 to Boar. Weapon SwordHit, lvl2\n");
    }

    [Fact]
    public void DamageReceivedIsLoggedWithTheAttackersNameWithoutClone()
    {
        // This hit has no weapon; the attacker is named without "(Clone)", and the amount is the
        // damage before resistances.
        Local.RPC_Damage(0L, new HitData { m_damage = 5f, m_attacker = Creature("Troll(Clone)") });
        game.Expect("Took damage (before resistances): 5 from Troll\n");
    }

    [Fact]
    public void AKillByThePlayerIsLoggedWithItsWeapon()
    {
        Local.EquipItem(Item("AxeKill", ItemType.OneHandedWeapon));
        Creature("Greyling(Clone)").Damage(new HitData { m_damage = 500f, m_attacker = Local });
        game.Expect("Killed: Greyling with Weapon: AxeKill, lvl1\n");
    }

    [Fact]
    public void TheLocalPlayersDeathLogsTheGraveItemsThenTheKiller()
    {
        Respawn();
        var coins = Item("Coins", stack: 20);
        Local.m_inventory.AddItem(coins);
        // A hit with no attacker kills the player and names "environmental damage" as the killer;
        // the check at the end compares the last occurrences to make sure the grave items come
        // before the killer.
        Local.RPC_Damage(0L, new HitData { m_damage = 1000f });
        game.Expect("\n=== GRAVE ITEMS ===\n\n1: Coins x20 " + Fields(coins) + "\n\n");
        game.Expect("Killed by: environmental damage\n");
        Assert.True(Log.LastIndexOf("=== GRAVE ITEMS") < Log.LastIndexOf("Killed by: environmental damage"));
        // Respawns the shared local player again after its death, for the tests that follow.
        Respawn();
    }

    [Fact]
    public void InteractingWithStandsStationsSignsDoorsAndPortalsIsLogged()
    {
        new GameObject("ItemStand(Clone)").AddComponent<ItemStand>().Interact(Local, false, false);
        new GameObject("piece_workbench(Clone)").AddComponent<CraftingStation>().Interact(Local, false, false);
        new GameObject("sign(Clone)").AddComponent<Sign>().Interact(Local, false, false);
        new GameObject("wood_door(Clone)").AddComponent<Door>().Interact(Local, false, false);
        new GameObject("portal_wood(Clone)").AddComponent<TeleportWorld>().Interact(Local, false, false);
        // Each entry names the kind of object and the object's name without "(Clone)".
        foreach (var line in new[] { "item stand: ItemStand", "crafting station: piece_workbench", "sign: sign", "door: wood_door", "portal: portal_wood" })
            game.Expect($"Interacted with {line}\n");
    }

    [Fact]
    public void ViewingTheBlackmetalSwordsTooltipIsLogged()
    {
        var sword = Item("SwordBlackmetal", ItemType.OneHandedWeapon);
        sword.m_shared.m_name = "$item_blackmetal_sword";
        ItemDrop.ItemData.GetTooltip(sword, 1, false, 0f);
        game.Expect("] Viewed tooltip for: $item_blackmetal_sword\n");
    }

    [Fact]
    public void AWardIsLoggedOnlyWhenItsInteractionSucceeds()
    {
        // This ward has no creator set, unlike the next one, whose creator is the local player;
        // only the second interaction may leave an entry.
        new GameObject("guard_stone_refused(Clone)").AddComponent<PrivateArea>().Interact(Local, false, false);
        var ward = new GameObject("guard_stone(Clone)").AddComponent<PrivateArea>();
        ward.m_creator = Local.GetPlayerID();
        ward.Interact(Local, false, false);
        game.Expect("Interacted with ward: guard_stone\n");
        Assert.DoesNotContain("guard_stone_refused", Log);
    }

    [Fact]
    public void PlacingAndDestroyingAPieceIsLoggedWithThePiecesName()
    {
        var prefab = new GameObject("piece_stonewall").AddComponent<Piece>();
        Local.PlacePiece(prefab, new Vector3(4, 0, 4), Quaternion.identity, false);
        game.Expect("Placed piece: piece_stonewall\n");
        // The stub returns pieces in the order they were created, so the last one is the piece
        // just placed.
        Local.m_hovering = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)[^1].gameObject;
        Assert.True(Local.RemovePiece());
        game.Expect("Destroyed piece: piece_stonewall\n");
    }

    [Fact]
    public void EventsOfAnotherPlayerThanTheLocalOneLogNothing()
    {
        // Everything this player does runs on a copy this machine does not own; after the Mark,
        // neither its name nor its sword may appear in the log.
        var other = new GameObject("Player").AddComponent<Player>();
        (other.m_playerName, other.m_nview.m_owner) = ("Other", false);
        other.Dodge(Vector3.zero);
        other.EquipItem(Item("OthersSword", ItemType.OneHandedWeapon));
        other.m_skills.RaiseSkill(Skills.SkillType.Run, 1f);
        other.m_skills.RaiseSkill(Skills.SkillType.Run, 1f);
        Object.Destroy(other.gameObject);
        Mark();
        Assert.DoesNotContain("Other (", Log);
        Assert.DoesNotContain("OthersSword", Log);
    }
}
