using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in once per run, as example/ does, and builds the few stand-in objects
/// a test needs in a fresh scene: a server session, the prefab registry, game, zones and messages.</summary>
internal static class World
{
    internal const Skills.SkillType Agility = (Skills.SkillType)715293104;
    internal const Skills.SkillType Exploring = (Skills.SkillType)715293105;

    internal static BaseUnityPlugin Plugin;
    internal static readonly List<string> Warnings = new List<string>();
    private static GameObject prefabs;

    internal static void Start()
    {
        if (Plugin == null)
        {
            Application.logMessageReceived += (text, stack, type) => { if (type != LogType.Log) Warnings.Add(text); };
            Plugin = Host.Load(Path.Combine(Path.GetTempPath(), "dalritia-tests-" + Guid.NewGuid().ToString("N")));
        }
        Engine.NewScene();
        UnityEngine.Random.Fixed = 0.99f;
        ZDOMan.s_sessionID = 1L;
        prefabs = new GameObject("prefabs");
        prefabs.SetActive(false);
        Add<ZNet>();
        Add<ZNetScene>();
        Add<Game>();
        Add<ZoneSystem>();
        Add<MessageHud>();
        // A new frame a second on, so no per-frame or timed cache of an earlier test is read.
        Engine.Step(1f);
        Warnings.Clear();
    }

    internal static List<string> Messages => MessageHud.instance.m_messages;

    internal static T Add<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

    /// <summary>A component set up before it wakes, as a loaded scene's objects are.</summary>
    internal static T Wake<T>(Action<T> setup) where T : Component
    {
        GameObject go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        T component = go.AddComponent<T>();
        setup(component);
        go.SetActive(true);
        return component;
    }

    /// <summary>A prefab: it sleeps under an inactive root; only its copies wake.</summary>
    internal static GameObject Prefab(string name, params Type[] components)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(prefabs.transform, false);
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    internal static ItemDrop Item(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, int stack = 50)
    {
        ItemDrop drop = Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        return drop;
    }

    internal static ObjectDB Db(params ItemDrop[] items) => Wake<ObjectDB>(db => db.m_items.AddRange(Array.ConvertAll(items, i => i.gameObject)));

    internal static Recipe Recipe(ItemDrop result, params (ItemDrop item, int amount)[] costs)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + result.name;
        recipe.m_item = result;
        recipe.m_resources = Array.ConvertAll(costs, c => new Piece.Requirement { m_resItem = c.item, m_amount = c.amount });
        return recipe;
    }

    /// <summary>The local player, with a def for every game skill, at the given spot.</summary>
    internal static Player NewPlayer(Vector3 at = default)
    {
        GameObject go = new GameObject("Player");
        go.SetActive(false);
        go.transform.position = at;
        Skills skills = go.AddComponent<Skills>();
        foreach (Skills.SkillType type in Enum.GetValues<Skills.SkillType>())
            if (type != Skills.SkillType.None) skills.m_skills.Add(new Skills.SkillDef { m_skill = type });
        go.AddComponent<Rigidbody>();
        Player player = go.AddComponent<Player>();
        go.SetActive(true);
        Player.m_localPlayer = player;
        return player;
    }

    internal static void Level(Player player, Skills.SkillType skill, float level) => player.GetSkills().GetSkill(skill).m_level = level;
    internal static float Level(Player player, Skills.SkillType skill) => player.GetSkills().GetSkillLevel(skill);

    internal static ItemDrop.ItemData Give(Player player, ItemDrop item, int amount = 1)
    {
        player.GetInventory().AddItem(item.gameObject, amount);
        return player.GetInventory().GetAllItems().FindLast(i => i.m_dropPrefab == item.gameObject);
    }

    /// <summary>A hammer in the player's right hand, so the player is in place mode.</summary>
    internal static ItemDrop.ItemData Hammer(Player player)
    {
        ItemDrop.ItemData hammer = Give(player, Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1));
        hammer.m_shared.m_buildPieces = ScriptableObject.CreateInstance<PieceTable>();
        player.EquipItem(hammer);
        return hammer;
    }

    /// <summary>Sets a setting as its file would, pushes it to the features, and puts it back on dispose.</summary>
    internal static IDisposable Setting<T>(string section, string key, T value)
    {
        ConfigEntry<T> entry = (ConfigEntry<T>)Plugin.Config[new ConfigDefinition(section, key)];
        T old = entry.Value;
        entry.Value = value;
        DalriTia.Plugin.ApplyConfig();
        return new Undo(() => { entry.Value = old; DalriTia.Plugin.ApplyConfig(); });
    }

    private sealed class Undo : IDisposable
    {
        private readonly Action undo;
        public Undo(Action undo) { this.undo = undo; }
        public void Dispose() => undo();
    }

    internal static RectTransform Rect(string name, Transform parent, float w, float h, params Type[] components)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(w, h);
        foreach (Type type in components) go.AddComponent(type);
        return rect;
    }

    /// <summary>The inventory window: the bag panel with its grid, armour box, trash and weight,
    /// the craft button, take-all and stack-all, and the recipe list.</summary>
    internal static InventoryGui Gui()
    {
        RectTransform screen = Rect("Screen", null, 1920f, 1080f);
        InventoryGui gui = screen.gameObject.AddComponent<InventoryGui>();
        gui.m_player = Rect("Player", screen, 640f, 320f);
        gui.m_playerGrid = Rect("PlayerGrid", gui.m_player, 560f, 280f).gameObject.AddComponent<InventoryGrid>();
        RectTransform armor = Rect("Armor", gui.m_player, 60f, 60f);
        Rect("armor_icon", armor, 40f, 40f, typeof(Image));
        gui.m_armor = Rect("ac_text", armor, 60f, 20f, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        Rect("Trash", gui.m_player, 60f, 60f);
        gui.m_weight = Rect("weight_text", Rect("Weight", gui.m_player, 60f, 60f), 60f, 20f, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        RectTransform crafting = Rect("Crafting", screen, 600f, 600f);
        gui.m_craftButton = Rect("Craft", crafting, 200f, 40f, typeof(Image), typeof(Button)).GetComponent<Button>();
        Rect("Text", gui.m_craftButton.transform, 200f, 40f, typeof(TextMeshProUGUI));
        gui.m_recipeListRoot = Rect("ListRoot", Rect("RecipeList", crafting, 300f, 400f), 300f, 400f);
        gui.m_takeAllButton = Rect("TakeAll", screen, 100f, 30f, typeof(Button)).GetComponent<Button>();
        gui.m_stackAllButton = Rect("StackAll", screen, 100f, 30f, typeof(Button)).GetComponent<Button>();
        return gui;
    }
}
