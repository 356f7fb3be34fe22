// Stand-in for the game's items and their containers: item prefabs and their data, a grid
// inventory that really holds, stacks and moves items, the object DB with recipes and status
// effects, pieces and their requirements, chests, crafting stations, effects and floating.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class ItemDrop : MonoBehaviour, Hoverable
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => m_itemData.m_shared.m_name;

    public bool InTar() => Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Tar) > transform.position.y;

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization,
            Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, AttachAtgeir, Fish,
            TwoHandedWeaponLeft, AmmoNonEquipable
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        /// <summary>A copy that shares the item's shared data, as the game's item copies do.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetWeight() => m_shared.m_weight * m_stack;
        /// <summary>
        /// Quality is not used here, so every level has the same maximum. In the game, maximum
        /// durability grows with the item's quality by a per-level amount.
        /// </summary>
        public float GetMaxDurability() => m_shared.m_maxDurability;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public float GetDrawStaminaDrain() => m_shared.m_attack.m_drawStaminaDrain;

        /// <summary>
        /// The qualityLevel, crafting, worldLevel, stackOverride and compact arguments are ignored.
        /// The game's own tooltip lists many more stats, chosen by the item's type and quality.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool compact)
        {
            string text = item.m_shared.m_description;
            if (!item.m_shared.m_teleportable) text += "\n<color=orange>$item_noteleport</color>";
            return text + "\n$item_weight: " + item.GetWeight();
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime = 1800f;
            public StatusEffect m_consumeStatusEffect;
            public bool m_teleportable = true;
            public int m_toolTier;
            public float m_maxDurability = 100f;
            public bool m_canBeReparied = true;
            public float m_useDurabilityDrain = 1f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
        }
    }
}

/// <summary>A grid of items: stacks fill first, then the first empty slot.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public string m_name;
    public int m_width;
    public int m_height;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);

    public void Changed(bool notify, bool structural) => m_onChanged?.Invoke();

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    public int FindFreeStackSpace(string name, float worldLevel)
        => m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel == (int)worldLevel).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int empty = m_width * m_height - m_inventory.Count;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + empty * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>Adds onto stacks of the same item, then into empty slots; false when not all fit,
    /// with the rest left in the item.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (stack == item || stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality || stack.m_worldLevel != item.m_worldLevel) continue;
            int moved = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
            if (moved <= 0) continue;
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        bool all = true;
        while (item.m_stack > 0)
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x < 0) { all = false; break; }
            ItemDrop.ItemData placed = item.m_stack <= item.m_shared.m_maxStackSize ? item : item.Clone();
            placed.m_gridPos = slot;
            m_inventory.Add(placed);
            if (placed == item) break;
            placed.m_stack = item.m_shared.m_maxStackSize;
            item.m_stack -= placed.m_stack;
        }
        Changed(false, false);
        return all;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool unused)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return null;
        AddItem(prefab, stack);
        return m_inventory.FindLast(i => i.m_dropPrefab == prefab);
    }

    /// <summary>Puts the item at a slot of this grid, merging into a stack of the same item there.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed(false, false);
        return removed;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int taken = Math.Min(item.m_stack, amount);
            RemoveItem(item, taken);
            amount -= taken;
        }
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)
            && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel)).Sum(i => i.m_stack);

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;

    /// <summary>Moves as much of the stack as fits from the other inventory into this one.</summary>
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData moving = item.Clone();
        if (AddItem(moving)) fromInventory.RemoveItem(item);
        else fromInventory.RemoveItem(item, item.m_stack - moving.m_stack);
    }

    /// <summary>Moves every item over, each to its own grid position when that is free.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            Vector2i p = item.m_gridPos;
            if (p.x < m_width && p.y < m_height && GetItemAt(p.x, p.y) == null) AddItem(item, item.m_stack, p.x, p.y);
            else AddItem(item.Clone());
            fromInventory.RemoveItem(item);
        }
    }

    /// <summary>Places every bag stack that this inventory already holds, except equipped items.</summary>
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        Player player = Player.m_localPlayer;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (item.m_shared.m_maxStackSize <= 1 || !ContainsItemByName(item.m_shared.m_name)) continue;
            if (player != null && player.IsItemEquiped(item)) continue;
            int before = item.m_stack;
            MoveItemToThis(fromInventory, item);
            moved += before - (fromInventory.ContainsItem(item) ? item.m_stack : 0);
        }
        if (message && player != null)
            player.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
        return moved;
    }

    /// <summary>Puts each saved item back at its saved slot if the grid has it, else anywhere.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            int stack = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt();
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (x < m_width && y < m_height) AddItem(item, stack, x, y);
            else { item.m_stack = stack; AddItem(item); }
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class PieceTable : ScriptableObject
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selectedPiece;

    public Piece GetSelectedPiece() => m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    private long m_creator;

    public long GetCreator() => m_creator;
    public void SetCreator(long uid) => m_creator = uid;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private uint m_lastRevision;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = () => m_lastRevision++;
    }

    public Inventory GetInventory() => m_inventory;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    /// <summary>
    /// The window opens at once here, with privacy, guard stones and another player's use of the
    /// chest not checked. The game's own chest refuses to open when the user has no access.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public void StackAll() => m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
}

public class TombStone : MonoBehaviour
{
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "$piece_workbench";
    public float m_rangeBuild = 20f;
    public bool m_upgrader;

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    public float GetStationBuildRange() => m_rangeBuild;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    [NonSerialized] public Character m_character;
    [NonSerialized] public float m_time;

    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (m_startMessage.Length > 0) character.Message(m_startMessageType, m_startMessage);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
}

/// <summary>The status effects on one character, each a copy of the DB's effect.</summary>
public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character, ZNetView nview) { m_character = character; }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect effect = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return effect != null ? AddStatusEffect(effect, resetTime, itemLevel, skillLevel) : null;
    }

    /// <summary>
    /// The itemLevel and skillLevel arguments are ignored here. The game's own manager passes them
    /// on to the new effect's level.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect active = GetStatusEffect(statusEffect.NameHash());
        if (active != null)
        {
            if (resetTime) active.ResetTime();
            return active;
        }
        StatusEffect copy = UnityEngine.Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_statusEffects.Remove(effect);
        }
    }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// The baseParent and scale arguments are ignored, so each effect is spawned unparented and at
    /// its prefab's size. The game's own version can attach effects to the parent and scale them.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
        => m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null).Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public enum LiquidType { Water, Tar, All = 10 }

/// <summary>A pool of liquid (tar) whose surface stands at its height within its radius.</summary>
public class LiquidVolume : MonoBehaviour
{
    public LiquidType m_liquidType = LiquidType.Tar;
    public float m_radius = 10f;
}

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;

    public bool IsInTar() => GetLiquidLevel(transform.position, 1f, LiquidType.Tar) > transform.position.y;

    /// <summary>The sea's level, or a pool's surface where one covers the point.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        float level = -10000f;
        if (type != LiquidType.Tar && ZoneSystem.instance != null) level = ZoneSystem.instance.m_waterLevel;
        foreach (LiquidVolume pool in FindObjectsOfType<LiquidVolume>())
            if ((type == LiquidType.All || pool.m_liquidType == type) && Utils.DistanceXZ(pool.transform.position, p) < pool.m_radius)
                level = Mathf.Max(level, pool.transform.position.y);
        return level;
    }
}
