// Stand-in for the game's own assembly: its types in the global namespace, with plain bodies that do
// the plain part of each action (no rendering, physics, animation or AI). Members the plugin reads
// that the game keeps private are public here. The networking types are in Network.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class HitData
{
    public float m_damage;
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage;
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public HitData m_lastHit;
    public ZNetView m_nview;

    protected virtual void Awake() => m_nview = gameObject.GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0f;

    /// <summary>A hit goes to the character's owner, which applies it in RPC_Damage.</summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    /// <summary>
    /// Total damage comes straight off health here. Valheim's RPC_Damage also applies armor,
    /// resistances and blocking before health changes.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        m_lastHit = hit;
        m_health -= hit.GetTotalDamage();
        if (IsDead()) OnDeath();
    }

    public virtual void OnDeath() => Destroy(gameObject);
}

public class Humanoid : Character
{
    public Inventory m_inventory = new("Inventory");
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;

    /// <summary>Puts the item in the slot its type takes.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // The item that was in the slot keeps m_equipped true, and a two-handed weapon leaves the
        // left hand as it is. In Valheim, equipping unequips whatever the new item displaces.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Tool: m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Bow: m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
    }

    /// <summary>Takes the amount out of the inventory and leaves it on the ground as an ItemDrop.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !inventory.m_inventory.Contains(item)) return false;
        if (item.m_equipped && amount >= item.m_stack) UnequipItem(item);
        var dropped = item.Clone();
        dropped.m_stack = Math.Min(amount, item.m_stack);
        inventory.RemoveItem(item, dropped.m_stack);
        ItemDrop.Spawn(dropped, transform.position);
        return true;
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.AddItem(drop.m_itemData)) return false;
        Destroy(go);
        return true;
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_debugMode;
    private static readonly List<Player> s_players = new();
    public bool m_godMode, m_ghostMode, m_noPlacementCost;
    public string m_playerName = "";
    public long m_playerID;
    public Skills m_skills;
    /// <summary>The object the player is aiming at.</summary>
    public GameObject m_hovering;
    private float m_dodgeEnd = -1f;

    protected override void Awake()
    {
        base.Awake();
        m_skills = new Skills { m_player = this };
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers() => s_players.Where(p => !p.gameObject.destroyed).ToList();
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);

    /// <summary>
    /// An empty body here, while Valheim's Player.Update drives input, stamina, interaction and
    /// much more each frame.
    /// </summary>
    protected void Update()
    {
    }

    public void OnSpawned() => m_health = 100f;

    public void Dodge(Vector3 dodgeDir)
    {
        if (!InDodge()) m_dodgeEnd = Time.time + 0.7f;
    }

    public bool InDodge() => Time.time < m_dodgeEnd;

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        return inventory.RemoveItem(item, 1);
    }

    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        var placed = new GameObject(piece.name + "(Clone)").AddComponent<Piece>();
        placed.m_name = piece.m_name;
        placed.transform.position = pos;
        return true;
    }

    /// <summary>Removes the piece the player is aiming at.</summary>
    public bool RemovePiece()
    {
        var piece = m_hovering?.GetComponent<Piece>();
        if (piece == null || piece.gameObject.destroyed) return false;
        Destroy(piece.gameObject);
        return true;
    }

    /// <summary>The inventory goes into a grave at the place of death.</summary>
    public override void OnDeath()
    {
        var grave = new GameObject("Player_tombstone(Clone)").AddComponent<Container>();
        grave.m_name = "Grave";
        grave.transform.position = transform.position;
        grave.m_inventory.m_inventory.AddRange(m_inventory.m_inventory);
        m_inventory.m_inventory.Clear();
        m_rightItem = m_leftItem = m_chestItem = m_legItem = m_helmetItem = m_shoulderItem = m_utilityItem = null;
    }
}

public class Skills
{
    public enum SkillType { None, Axes, Bows, Run, All }

    public class Skill
    {
        public float m_level;
    }

    public Player m_player;
    public Dictionary<SkillType, Skill> m_skillData = new();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out var skill)) m_skillData[skillType] = skill = new Skill();
        return skill;
    }

    /// <summary>
    /// The factor is added straight to the level, capped at 100. Valheim instead adds to an
    /// accumulator and raises the level by one when it reaches the next threshold.
    /// </summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        var skill = GetSkill(skillType);
        skill.m_level = Math.Min(100f, skill.m_level + factor);
    }

    /// <summary>Each level becomes level × factor.</summary>
    public void LowerAllSkills(float factor)
    {
        // Here level 50 with factor 0.05 becomes 2.5. In Valheim, factor is the share taken off,
        // so the same call leaves 47.5.
        foreach (var skill in m_skillData.Values) skill.m_level *= factor;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public static ItemDrop Spawn(ItemData item, Vector3 position)
    {
        var drop = new GameObject((item.m_dropPrefab?.name ?? "Item") + "(Clone)").AddComponent<ItemDrop>();
        drop.m_itemData = item;
        drop.transform.position = position;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Shoulder, Utility, Tool }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
        }

        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public string m_crafterName = "";
        public long m_crafterID;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            copy.m_equipped = false;
            return copy;
        }

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1) =>
            $"{Localization.instance.Localize(item.m_shared.m_name)}\nQuality: {qualityLevel}\nDurability: {item.m_durability:F0}";
    }
}

public class Inventory
{
    public string m_name;
    public List<ItemDrop.ItemData> m_inventory = new();

    public Inventory(string name) => m_name = name;

    /// <summary>
    /// Every item is accepted and appended as its own entry. Valheim's inventory checks grid space
    /// and merges into existing stacks, and can refuse.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.m_inventory.Remove(item)) return false;
        return AddItem(item);
    }

    /// <summary>Moves the amount to the grid place (x, y); the stand-in keeps no grid.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        var moved = item;
        if (amount < item.m_stack)
        {
            moved = item.Clone();
            moved.m_stack = amount;
            item.m_stack -= amount;
        }
        else if (!fromInventory.m_inventory.Remove(item)) return false;
        return AddItem(moved);
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public Inventory m_inventory = new("Chest");
    public Inventory GetInventory() => m_inventory;

    /// <summary>Opens the container in the inventory panel.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        InventoryGui.instance.m_currentContainer = this;
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";

    public class Requirement
    {
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public bool m_enabled = true;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;

    private void Awake() => instance = this;

    /// <summary>Makes the selected recipe's item, or raises the quality of the item to upgrade.</summary>
    public void DoCrafting(Player player)
    {
        // No resources are checked or taken from the player here, unlike Valheim's crafting, which
        // requires and consumes the recipe's materials.
        if (m_craftRecipe == null || !m_craftRecipe.m_enabled) return;
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality++;
            return;
        }
        for (var i = 0; i < (m_multiCrafting ? m_multiCraftAmount : 1); i++)
        {
            var item = m_craftRecipe.m_item.m_itemData.Clone();
            item.m_crafterName = player.GetPlayerName();
            item.m_crafterID = player.GetPlayerID();
            player.m_inventory.AddItem(item);
        }
    }

    /// <summary>Shows the amount a requirement asks for in the element's "res_amount" text.</summary>
    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        var amount = elementRoot.Find("res_amount")?.GetComponent<TextMesh>();
        if (amount == null || req == null) return false;
        amount.text = req.GetAmount(quality).ToString();
        return true;
    }
}

public class ItemStand : MonoBehaviour
{
    public ItemDrop.ItemData m_item;

    /// <summary>Puts the held weapon on the stand, or takes back the one on it.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (m_item != null) { character.m_inventory.AddItem(m_item); m_item = null; return true; }
        m_item = character.GetCurrentWeapon();
        if (m_item == null) return false;
        character.UnequipItem(m_item);
        character.m_inventory.RemoveItem(m_item, m_item.m_stack);
        return true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;
}

public class Sign : MonoBehaviour
{
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;
}

public class Door : MonoBehaviour
{
    public bool m_open;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_open = !m_open;
        return true;
    }
}

public class TeleportWorld : MonoBehaviour
{
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;
}

public class PrivateArea : MonoBehaviour
{
    public long m_creator;
    public bool m_enabled;

    /// <summary>Only the ward's creator can switch it on or off.</summary>
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        // Anyone but the creator just gets false here. In Valheim, another player interacting with
        // a ward changes whether they are on its permitted list.
        if (hold || human is not Player player || player.GetPlayerID() != m_creator) return false;
        m_enabled = !m_enabled;
        return true;
    }
}

public class GuiInputField : Component
{
    public string text = "";
}

public class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new();
    public static bool m_cheat;
    public GuiInputField m_input;

    protected virtual void Awake()
    {
        var field = new GameObject("Input");
        field.transform.parent = transform;
        m_input = field.AddComponent<GuiInputField>();
    }

    public static void InitTerminal()
    {
    }

    public void AddString(string text) => System.Console.WriteLine(text);

    /// <summary>Runs the command that the line's first word names.</summary>
    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var command)) command.RunAction(args);
        else AddString($"Unknown command: {args[0]}");
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent action;

        /// <summary>
        /// The command name and flags are ignored, and the command is not added to
        /// Terminal.commands. Valheim's ConsoleCommand constructor registers itself there under its
        /// lower-cased name, so here callers must add it themselves for TryRunCommand to find it.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false) => this.action = action;

        public void RunAction(ConsoleEventArgs args) => action(args);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public static bool m_consoleEnabled;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }
}

public class Talker
{
    public enum Type { Normal }
}

public class Chat : Terminal
{
    public static Chat instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    /// <summary>Sends what is typed in the input field as a normal chat message.</summary>
    public void InputText()
    {
        var text = m_input.text;
        m_input.text = "";
        if (!string.IsNullOrWhiteSpace(text)) SendText(Talker.Type.Normal, text);
    }

    public void SendText(Talker.Type type, string text) => AddString($"{Player.m_localPlayer?.GetPlayerName()}: {text}");
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_freeFly;
    private void Awake() => instance = this;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_messages = new();
    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        m_messages.Add(text);
        System.Console.WriteLine($"[{type}] {text}");
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    /// <summary>The world's time in seconds; it advances with time.</summary>
    public double m_totalSeconds;
    private void Awake() => instance = this;
    private void Update() => m_totalSeconds += Time.deltaTime;
}

public class Localization
{
    public static Localization instance = new();

    /// <summary>The stand-in holds no translations: text comes back as it is.</summary>
    public string Localize(string text) => text;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public bool m_firstSpawn = true;
    public string m_playerName = "Player";
    public long m_playerID = Random.Shared.NextInt64(1, long.MaxValue);
    private bool m_requestRespawn;

    private void Awake() => instance = this;

    public void RequestRespawn(float delay, bool afterDeath = false) => m_requestRespawn = true;

    /// <summary>Spawns the requested player: a new local player object, then Player.OnSpawned.</summary>
    private void Update()
    {
        if (!m_requestRespawn) return;
        m_requestRespawn = false;
        if (Player.m_localPlayer != null) Destroy(Player.m_localPlayer.gameObject);
        var player = new GameObject("Player").AddComponent<Player>();
        player.m_playerName = m_playerName;
        player.m_playerID = m_playerID;
        Player.m_localPlayer = player;
        m_firstSpawn = false;
        player.OnSpawned();
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_connectionFailedPanel = new("ConnectionFailed");
    public TMPro.TMP_Text m_connectionFailedError;

    private void Awake()
    {
        instance = this;
        m_connectionFailedPanel.SetActive(false);
        m_connectionFailedError = m_connectionFailedPanel.AddComponent<TMPro.TMP_Text>();
    }

    /// <summary>Shows the panel with the text of the status the connection ended with.</summary>
    public void ShowConnectError(ZNet.ConnectionStatus statusOverride = ZNet.ConnectionStatus.None)
    {
        var status = statusOverride == ZNet.ConnectionStatus.None ? ZNet.GetConnectionStatus() : statusOverride;
        m_connectionFailedPanel.SetActive(true);
        m_connectionFailedError.text = status switch
        {
            ZNet.ConnectionStatus.ErrorVersion => "Incompatible version",
            ZNet.ConnectionStatus.ErrorDisconnected => "Disconnected",
            _ => "Failed to connect"
        };
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public void Awake() => instance = this;
}
