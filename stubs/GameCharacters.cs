// Stand-in for the game's characters: health, motion, status effects and hits; the humanoid's
// equipment; the player's skills, stamina, food, crafting and building, hover and interaction,
// sleep, death and teleport; attacks, tames, localization and messages. Plain bodies only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces each $word with its translation; unknown words stay as they are.</summary>
    public string Localize(string text)
        => Regex.Replace(text ?? "", @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Only stores the text; type, amount and icon are dropped and nothing is shown on screen,
    /// unlike the game's message display.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_messages.Add(text);
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Tree }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public int m_toolTier;
    public float m_radius;
    private Character m_attacker;

    public Character GetAttacker() => m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public bool CheckToolTier(int minToolTier, bool alwaysAllowTierZero = false)
        => m_toolTier >= minToolTier || (alwaysAllowTierZero && minToolTier == 0);
}

[Serializable]
public class Attack
{
    public float m_attackStamina = 20f;
    public float m_drawStaminaDrain;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 1f;
    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    /// <summary>The spread the last burst flew with.</summary>
    [NonSerialized] public float m_lastSpread;

    /// <summary>
    /// Returns the base cost as is, whereas the game lowers it with the wielder's skill in the
    /// weapon.
    /// </summary>
    public float GetAttackStamina() => m_attackStamina;

    /// <summary>Fires the projectiles with this running attack's spread.</summary>
    public void FireProjectileBurst() => m_lastSpread = m_projectileAccuracy;
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Crafting = 107
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private void Awake()
    {
    }

    public bool IsSkillValid(SkillType type) => Enum.IsDefined(typeof(SkillType), type);

    public Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out Skill skill)) return skill;
        SkillDef def = m_skills.Find(d => d.m_skill == type);
        if (def == null) return null;
        return m_skillData[type] = new Skill { m_info = def };
    }

    /// <summary>Raises the level by factor times the skill's step, up to 100.</summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill skill = GetSkill(skillType);
        // Adds straight to the level; the game instead fills an accumulator and raises the level
        // one step at a time once the next level's requirement is met.
        if (skill != null) skill.m_level = Mathf.Min(100f, skill.m_level + factor * skill.m_info.m_increseStep);
    }

    public float GetSkillLevel(SkillType type) => GetSkill(type)?.m_level ?? 0f;
    public float GetSkillFactor(SkillType type) => GetSkillLevel(type) / 100f;

    public void Save(ZPackage pkg)
    {
        // Writes no format version and no per-skill accumulator, unlike the game's skill data.
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> skill in m_skillData)
        {
            pkg.Write((int)skill.Key);
            pkg.Write(skill.Value.m_level);
        }
    }

    /// <summary>Reads levels back, dropping skills that are not valid.</summary>
    public void Load(ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            SkillType type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            Skill skill = IsSkillValid(type) ? GetSkill(type) : null;
            if (skill != null) skill.m_level = level;
        }
    }
}

public class Character : MonoBehaviour, Hoverable
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_jumpForce = 8f;
    public bool m_tamed;
    public float m_swimTimer = 99f;
    public float m_lastGroundTouch;
    public float m_maxAirAltitude;
    public Rigidbody m_body;
    protected float m_health = 100f;
    protected float m_maxHealth = 100f;
    protected SEMan m_seman;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
        UpdateMotion();
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => m_name;
    public SEMan GetSEMan() => m_seman;
    public bool IsTamed() => m_tamed;
    public bool IsOnGround() => m_lastGroundTouch < 0.2f;
    public bool IsSwimming() => m_swimTimer < 0.5f;
    public float GetLiquidLevel() => Floating.GetLiquidLevel(transform.position);
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;

    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public void SetHealth(float health) => m_health = Mathf.Clamp(health, 0f, m_maxHealth);
    /// <summary>
    /// showText is ignored and no heal number is shown.
    /// </summary>
    public void Heal(float hp, bool showText = true) => m_health = Mathf.Min(m_health + hp, m_maxHealth);

    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    /// <summary>
    /// Subtracts the raw total with no armor, resistance, blocking or death handling, and health
    /// may fall below zero, unlike the game.
    /// </summary>
    public void Damage(HitData hit) => m_health -= hit.m_damage.GetTotalDamage();

    /// <summary>Moves the body by its velocity for this frame.</summary>
    public void UpdateMotion()
    {
        // Only moves by velocity; the game's ground, water, jump and fall handling is not here.
        if (m_body != null) transform.position += m_body.linearVelocity * Time.deltaTime;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;

    public Inventory GetInventory() => m_inventory;

    public bool IsItemEquiped(ItemDrop.ItemData item)
        => item != null && (item == m_rightItem || item == m_leftItem || item == m_helmetItem || item == m_chestItem || item == m_legItem || item == m_shoulderItem);

    /// <summary>Puts the item in its slot; refused while swimming.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item) || (IsSwimming() && !IsOnGround())) return false;
        // Shields go left and all else goes right; the game also puts bows in the left hand, frees
        // both hands for two-handed weapons and has utility and ammo slots.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: UnequipItem(m_leftItem); m_leftItem = item; break;
            default: UnequipItem(m_rightItem); m_rightItem = item; break;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        item.m_equipped = false;
    }

    /// <summary>Empties the hands; true when something was put away.</summary>
    public bool HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null) return false;
        UnequipItem(m_rightItem);
        UnequipItem(m_leftItem);
        return true;
    }

    public void UpdateEquipment(float dt)
    {
        if (IsSwimming() && !IsOnGround()) HideHandItems();
    }

    /// <summary>Drops every item that lies outside the grid.</summary>
    public void DropInvalidItems()
    {
        // Items are removed outright, whereas the game drops them into the world.
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            Vector2i p = item.m_gridPos;
            if (p.x < 0 || p.y < 0 || p.x >= m_inventory.GetWidth() || p.y >= m_inventory.GetHeight()) m_inventory.RemoveItem(item);
        }
    }

    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && this is Player player)
            return player.ConsumeItem(inventory ?? m_inventory, item);
        if (IsItemEquiped(item)) { UnequipItem(item); return true; }
        return EquipItem(item);
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;

    public string m_playerName = "Tester";
    public float m_maxCarryWeight = 300f;
    public float m_runStaminaDrain = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_swimStaminaDrainMinSkill = 5f;
    public float m_swimStaminaDrainMaxSkill = 2f;
    public float m_maxInteractDistance = 5f;
    public bool m_noPlacementCost;
    public int m_comfortLevel = 1;
    public GameObject m_tombstone;
    public CraftingStation m_currentStation;
    private Skills m_skills;
    private readonly List<Food> m_foods = new List<Food>();
    private readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private float m_baseHP = 25f;
    private float m_baseStamina = 50f;
    private float m_stamina = 50f;
    private float m_maxStamina = 50f;
    private float m_maxEitr;
    private bool m_sleeping;
    private bool m_teleporting;
    private Vector3 m_teleportTargetPos;
    private GameObject m_hovering;
    private Character m_hoveringCreature;

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        base.Update();
        UpdateTeleport(Time.deltaTime);
        UpdateFood(Time.deltaTime, false);
    }

    public string GetPlayerName() => m_playerName;
    /// <summary>Another peer's character carries its player's id in its world object.</summary>
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() && !m_nview.IsOwner() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID)
        : Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
    public static List<Player> GetAllPlayers() => GetAllCharacters().OfType<Player>().ToList();
    public Skills GetSkills() => m_skills;
    public List<Food> GetFoods() => m_foods;
    public int GetComfortLevel() => m_comfortLevel;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public GameObject GetHoverObject() => m_hovering;

    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null) m_skills.RaiseSkill(skill, value);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public void AddStamina(float v) => m_stamina = Mathf.Min(m_stamina + v, m_maxStamina);
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    public void SetMaxHealth(float health, bool flashBar)
    {
        m_maxHealth = health;
        m_health = Mathf.Min(m_health, health);
    }

    public void SetMaxStamina(float stamina, bool flashBar)
    {
        m_maxStamina = stamina;
        m_stamina = Mathf.Min(m_stamina, stamina);
    }

    public void SetMaxEitr(float eitr, bool flashBar) => m_maxEitr = eitr;

    public bool TryGetUniqueKeyValue(string key, out string value) => m_customData.TryGetValue(key, out value);
    public void AddUniqueKeyValue(string key, string value) => m_customData[key] = value;

    /// <summary>Sets how many storage rows the bag has.</summary>
    public void SetInventorySize(int rows) => m_inventory.m_height = rows;

    public void Load(ZPackage pkg) => m_inventory.Load(pkg);

    // ---- food ----

    /// <summary>Each food wears off over its burn time and its values shrink with it; the
    /// maximums are the base plus what the foods give.</summary>
    public void UpdateFood(float dt, bool forceUpdate)
    {
        // Values shrink linearly with time left, so half the burn time left gives half the food's
        // health here; the game keeps them higher for longer through a power curve.
        float hp = m_baseHP, stamina = m_baseStamina, eitr = 0f;
        foreach (Food food in m_foods.ToArray())
        {
            food.m_time -= dt;
            if (food.m_time <= 0f) { m_foods.Remove(food); continue; }
            float left = food.m_time / food.m_item.m_shared.m_foodBurnTime;
            food.m_health = food.m_item.m_shared.m_food * left;
            food.m_stamina = food.m_item.m_shared.m_foodStamina * left;
            food.m_eitr = food.m_item.m_shared.m_foodEitr * left;
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
        SetMaxHealth(hp, true);
        SetMaxStamina(stamina, true);
        SetMaxEitr(eitr, true);
    }

    /// <summary>
    /// The same food can never be eaten again while it is active here; the game allows it once
    /// enough of its time has passed.
    /// </summary>
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
        => m_foods.Count < 3 && !m_foods.Exists(f => f.m_item.m_shared.m_name == item.m_shared.m_name);

    /// <summary>Eats or drinks one of the item: food joins the foods, a drink gives its effect.</summary>
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        if (food && !CanEat(item, true)) return false;
        if (food)
            m_foods.Add(new Food
            {
                m_item = item.Clone(), m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food,
                m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr
            });
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveItem(item, 1);
        return true;
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    // ---- crafting and building ----

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        // mode is ignored and the full amounts are always checked; the game also checks the
        // crafting station and treats IsKnown as a check of known materials.
        foreach (Piece.Requirement resource in piece.m_resources)
            if (resource.m_resItem != null && m_inventory.CountItems(resource.m_resItem.m_itemData.m_shared.m_name) < resource.m_amount) return false;
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
        => HaveRequirementItems(recipe, discover, qualityLevel, amount);

    private bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        foreach (Piece.Requirement resource in piece.m_resources)
        {
            if (resource.m_resItem == null) continue;
            int need = discover ? 1 : resource.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(resource.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement resource in requirements)
            if (resource.m_resItem != null)
                m_inventory.RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, resource.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        // Lists recipes whether known or not and matches the station by name only, with no station
        // level check as the game makes.
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item != null && (recipe.m_craftingStation == null
                || (m_currentStation != null && recipe.m_craftingStation.m_name == m_currentStation.m_name)))
                available.Add(recipe);
    }

    /// <summary>A recipe becomes known once the player has held one of each of its materials.</summary>
    private void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item != null && HaveRequirements(recipe, true, 0))
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public float GetBuildStamina() => m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 0f;
    public float GetPlaceDurability() => m_rightItem != null ? m_rightItem.m_shared.m_useDurabilityDrain : 0f;

    /// <summary>Builds the piece there: it pays its cost, stamina and tool wear and plays its effect.</summary>
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        piece.m_placeEffect.Create(pos, rot, placed.transform);
        Piece built = placed.GetComponent<Piece>();
        if (built != null) built.SetCreator(GetPlayerID());
        if (!NoCostCheat()) ConsumeResources(piece.m_resources, 0);
        UseStamina(GetBuildStamina());
        if (m_rightItem != null) m_rightItem.m_durability -= GetPlaceDurability();
    }

    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        WearNTear wear = repairPiece.GetComponent<WearNTear>();
        if (wear != null) wear.m_health = wear.m_maxHealth;
        toolItem.m_durability -= toolItem.m_shared.m_useDurabilityDrain;
    }

    // ---- hover and interaction ----

    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        GameCamera cam = GameCamera.instance;
        if (cam == null || !Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 50f, ~0)) return;
        if (ParticleMist.IsMistBlocked(hit.point) || Vector3.Distance(hit.point, transform.position) > m_maxInteractDistance) return;
        hover = hit.collider.gameObject;
        hoverCreature = hover.GetComponentInParent<Character>();
    }

    /// <summary>Nothing is hovered while a build tool is in hand.</summary>
    public void UpdateHover()
    {
        if (InPlaceMode())
        {
            m_hovering = null;
            m_hoveringCreature = null;
            return;
        }
        FindHoverObject(out m_hovering, out m_hoveringCreature);
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InPlaceMode()) return false;
        Interactable target = go.GetComponentInParent<Interactable>();
        return target != null && target.Interact(this, hold, alt);
    }

    // ---- sleep, weather, death, teleport ----

    /// <summary>Waking up leaves the player rested.</summary>
    public void SetSleeping(bool sleep)
    {
        bool woke = m_sleeping && !sleep;
        m_sleeping = sleep;
        if (woke) m_seman.AddStatusEffect(SEMan.s_statusEffectRested, true);
    }

    /// <summary>Rain wets the player.</summary>
    public void UpdateEnvStatusEffects(float dt)
    {
        // Only wetness, with no roof check; the game also handles shelter, cold, freezing and
        // warmth here.
        if (EnvMan.instance != null && EnvMan.instance.IsWet()) m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
    }

    public void OnDeath() => CreateTombStone();

    /// <summary>Leaves the bag's items in a tombstone where the player died.</summary>
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || m_tombstone == null) return;
        GameObject grave = Instantiate(m_tombstone, transform.position, transform.rotation);
        grave.GetComponent<Container>().GetInventory().MoveAll(m_inventory);
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // rot and distantTeleport are ignored and the jump happens in the next Update; the game
        // waits for the target area to load first.
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportTargetPos = pos;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        transform.position = m_teleportTargetPos;
        m_teleporting = false;
    }
}

public class Tameable : MonoBehaviour
{
    public bool m_commandable;

    private void Awake()
    {
    }
}

public class MonsterAI : MonoBehaviour
{
    private GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
}
