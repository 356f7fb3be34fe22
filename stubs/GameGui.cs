// Stand-in for the game's screens: the inventory window with its grids, crafting, repair and
// dragging; the HUD with its food icons and hotkey bar; chat with world texts and pings; the
// map with its explored cells and pins; the console, text input, menu, camera and environment.
// Plain bodies only; the UI objects they lay out are built by whoever sets the screen up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public struct RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData)
        {
            Recipe = recipe;
            ItemData = itemData;
        }
    }

    public static InventoryGui instance;

    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_armor;
    public TMP_Text m_weight;
    public TMP_Text m_recipeName;
    public Button m_craftButton;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public RectTransform m_recipeListRoot;
    public int m_multiCraftAmount = 1;
    public float m_craftDuration = 2f;
    public float m_rowHeight = 70f;
    private bool m_isVisible;
    private bool m_upgradeTab;
    private Container m_currentContainer;
    private float m_craftTimer = -1f;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_multiCrafting;
    private bool m_touchMultiCrafting;
    private RecipeDataPair m_selectedRecipe;
    public readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private ItemDrop.ItemData m_splitItem;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_isVisible && player != null) UpdateRecipe(player, Time.deltaTime);
    }

    public static bool IsVisible() => instance != null && instance.m_isVisible;
    public bool InCraftTab() => !m_upgradeTab;

    /// <summary>Opens the window on the player's bag and, when given, a container.</summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_isVisible = true;
        m_currentContainer = container;
        Player player = Player.m_localPlayer;
        if (player != null && m_playerGrid != null) m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (container != null && m_containerGrid != null) m_containerGrid.UpdateInventory(container.GetInventory(), player, m_dragItem);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        m_isVisible = false;
        m_currentContainer = null;
    }

    /// <summary>Sets the bag panel's height for this many rows.</summary>
    public void SetInventorySize(int rows)
    {
        if (m_player != null) m_player.sizeDelta = new Vector2(m_player.sizeDelta.x, rows * m_rowHeight + m_rowHeight / 2f);
    }

    private void UpdateCraftingPanel(bool focusView1 = false)
    {
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null) return;
        List<Recipe> recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        foreach (Recipe recipe in recipes) AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
    }

    /// <summary>
    /// The player and canCraft arguments are ignored here, and no list row is built, so only
    /// m_availableRecipes is filled. The game's own window also makes a row for each recipe and
    /// shows recipes that cannot be crafted differently.
    /// </summary>
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
        => m_availableRecipes.Add(new RecipeDataPair(recipe, item));

    public void SetRecipe(int index) => m_selectedRecipe = m_availableRecipes[index];

    public void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null || Player.m_localPlayer == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_multiCrafting = m_touchMultiCrafting;
        m_craftTimer = 0f;
    }

    /// <summary>Runs the craft timer and crafts when it is full.</summary>
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(recipe, false, quality, amount)) return;
        player.ConsumeResources(recipe.m_resources, quality, -1, amount);
        if (m_craftUpgradeItem != null) m_craftUpgradeItem.m_quality = quality;
        else player.GetInventory().AddItem(recipe.m_item.gameObject.name, recipe.m_amount * amount, quality, 0, 0L, "", false, false);
    }

    /// <summary>Shows one requirement's amount; false when it is not shown.</summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        // Only the amount text is set here, and player and craft are ignored. The game's own
        // version also fills in the resource's icon and name, and marks the amount when the player
        // holds too little.
        if (req == null || req.m_resItem == null) return false;
        int needed = req.GetAmount(quality) * craftMultiplier;
        if (needed <= 0) return false;
        TMP_Text amount = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
        if (amount != null) amount.text = needed.ToString();
        return true;
    }

    private static bool CanRepair(ItemDrop.ItemData item) => item.m_shared.m_canBeReparied && item.m_durability < item.GetMaxDurability();

    private bool HaveRepairableItems()
    {
        Player player = Player.m_localPlayer;
        return player != null && player.GetCurrentCraftingStation() != null && player.GetInventory().GetAllItems().Any(CanRepair);
    }

    private void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = player.GetInventory().GetAllItems().FirstOrDefault(CanRepair);
        if (item == null) return;
        item.m_durability = item.GetMaxDurability();
        player.Message(MessageHud.MessageType.Center, "$msg_repaired");
    }

    /// <summary>The repair step at a station: one worn item is repaired.</summary>
    public void UpdateRepair()
    {
        if (HaveRepairableItems()) RepairOneItem();
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
    }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public Image m_icon;
    public Image m_noteleport;
}

/// <summary>One cell per grid slot, laid out a spacing apart from the top left.</summary>
public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) m_elements.Add(NewElement(x, y));
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            element.m_icon.enabled = item != null;
            element.m_noteleport.enabled = item != null && !item.m_shared.m_teleportable;
        }
    }

    private InventoryElement NewElement(int x, int y)
    {
        GameObject go = new GameObject("element", typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(m_gridRoot != null ? m_gridRoot : transform, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(64f, 64f);
        rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
        InventoryElement element = go.AddComponent<InventoryElement>();
        element.m_pos = new Vector2i(x, y);
        element.m_icon = new GameObject("icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        element.m_noteleport = new GameObject("noteleport", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        TMP_Text binding = new GameObject("binding", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        binding.text = y == 0 ? (x + 1).ToString() : "";
        foreach (Component part in new Component[] { element.m_icon, element.m_noteleport, binding }) part.transform.SetParent(rect, false);
        return element;
    }

    /// <summary>Drops the dragged item into an empty cell of this grid.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_inventory.GetWidth() || pos.y >= m_inventory.GetHeight()) return false;
        if (m_inventory.GetItemAt(pos.x, pos.y) != null) return false;
        if (fromInventory == m_inventory)
        {
            item.m_gridPos = pos;
            m_inventory.Changed(false, false);
            return true;
        }
        if (!m_inventory.AddItem(item, amount, pos.x, pos.y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public TMP_Text m_healthText;
    public Image[] m_foodIcons = new Image[0];

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateFood(Player.m_localPlayer);
    }

    /// <summary>One icon per eaten food, fading as the food wears off.</summary>
    private void UpdateFood(Player player)
    {
        List<Player.Food> foods = player.GetFoods();
        for (int i = 0; i < m_foodIcons.Length; i++)
        {
            bool eaten = i < foods.Count;
            m_foodIcons[i].gameObject.SetActive(eaten);
            if (eaten) m_foodIcons[i].color = new Color(1f, 1f, 1f, Mathf.Clamp01(foods[i].m_time / foods[i].m_item.m_shared.m_foodBurnTime));
        }
    }
}

/// <summary>The HUD's row of hotkeys: the bag's top-row items under their keys.</summary>
public class HotkeyBar : MonoBehaviour
{
    public readonly List<GameObject> m_elements = new List<GameObject>();

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateIcons(Player.m_localPlayer);
    }

    private void UpdateIcons(Player player)
    {
        int slots = 8;
        while (m_elements.Count < slots)
        {
            GameObject element = new GameObject("hotkey" + m_elements.Count, typeof(RectTransform), typeof(Image));
            element.transform.SetParent(transform, false);
            GameObject binding = new GameObject("binding", typeof(RectTransform), typeof(TextMeshProUGUI));
            binding.transform.SetParent(element.transform, false);
            binding.GetComponent<TMP_Text>().text = (m_elements.Count + 1).ToString();
            m_elements.Add(element);
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            ItemDrop.ItemData item = player.GetInventory().GetItemAt(i, 0);
            Image icon = m_elements[i].GetComponent<Image>();
            icon.enabled = item != null;
            icon.sprite = item?.GetIcon();
        }
    }
}

public class Chat : MonoBehaviour
{
    public class WorldTextInstance
    {
        public GameObject m_go;
        public float m_timer;
        public TMP_Text m_textMeshField;
        public string m_name;
        public string m_text;
    }

    public static Chat instance;

    public TMP_InputField m_input;
    public float m_worldTextTTL = 5f;
    private readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    public List<WorldTextInstance> WorldTexts => m_worldTexts;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register<Vector3, int, UserInfo, string>("ChatMessage", RPC_ChatMessage);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        foreach (WorldTextInstance text in m_worldTexts.ToArray())
        {
            text.m_timer += Time.deltaTime;
            if (text.m_timer < m_worldTextTTL) continue;
            Destroy(text.m_go);
            m_worldTexts.Remove(text);
        }
    }

    public bool HasFocus() => m_input != null && m_input.isFocused;

    public void SendPing(Vector3 position)
        => ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", position, (int)Talker.Type.Ping, UserInfo.GetLocalUser(), "");

    private void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo user, string text)
        => AddInworldText(null, sender, position, (Talker.Type)type, user, text);

    /// <summary>Shows "name: text" over the spot for the world text time.</summary>
    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        GameObject label = new GameObject("worldtext", typeof(RectTransform), typeof(TextMeshProUGUI));
        WorldTextInstance shown = new WorldTextInstance
        {
            m_go = label, m_name = user.Name, m_text = text,
            m_textMeshField = label.GetComponent<TMP_Text>()
        };
        shown.m_textMeshField.text = user.Name + ": " + text;
        m_worldTexts.Add(shown);
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Ping }
    public enum MapMode { None, Small, Large }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
    }

    public static Minimap instance;

    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    public MapMode m_mode = MapMode.Small;
    private BitArray m_explored;
    private BitArray m_exploredOthers;
    private Texture2D m_fogTexture;
    private readonly List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (Player.m_localPlayer != null) Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void WorldToPixel(Vector3 p, out int x, out int y)
    {
        x = Mathf.FloorToInt(p.x / m_pixelSize) + m_textureSize / 2;
        y = Mathf.FloorToInt(p.z / m_pixelSize) + m_textureSize / 2;
    }

    public bool IsExplored(int x, int y) => m_explored[y * m_textureSize + x];
    public bool IsExploredByOthers(int x, int y) => m_exploredOthers[y * m_textureSize + x];

    /// <summary>Uncovers every map pixel within the radius of the point.</summary>
    public void Explore(Vector3 p, float radius)
    {
        WorldToPixel(p, out int cx, out int cy);
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                    Explore(x, y);
    }

    public bool Explore(int x, int y)
    {
        int i = y * m_textureSize + x;
        if (m_explored[i]) return false;
        m_explored[i] = true;
        m_fogTexture.SetPixel(x, y, Color.clear);
        return true;
    }

    private bool ExploreOthers(int x, int y)
    {
        int i = y * m_textureSize + x;
        if (m_exploredOthers[i]) return false;
        m_exploredOthers[i] = true;
        m_fogTexture.SetPixel(x, y, new Color(0f, 0f, 0f, 0.5f));
        return true;
    }

    public List<PinData> GetPins() => m_pins;

    /// <summary>
    /// The save, isChecked, ownerID and author arguments are dropped here, because PinData keeps
    /// only name, type and position. The game's own pins keep these values for saving and for pins
    /// shared by other players.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class Console : MonoBehaviour
{
    public static Console instance;
    /// <summary>True once cheats have been turned on in the console.</summary>
    public static bool m_cheat;

    public bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private bool m_visible;
    private TextReceiver m_queuedSign;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>
    /// The topic and charLimit arguments are ignored, and only the visible flag is set. The game's
    /// own version opens a text field that shows the topic and limits the input to that many
    /// characters.
    /// </summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_visible = true;
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public bool m_open;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_open;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public float m_fogDensity = 0.01f;
    public bool m_isWet;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public float m_dayFraction = 0.5f;
    public int m_day = 1;
    private EnvSetup m_currentEnv;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public float GetDayFraction() => m_dayFraction;
    public int GetDay() => m_day;
    public bool IsWet() => m_currentEnv != null && m_currentEnv.m_isWet;

    /// <summary>
    /// Only the fog density is applied here, at once and with dt ignored. The game's own version
    /// also sets fog colour, ambient light and the sun from the setup.
    /// </summary>
    public void SetEnv(EnvSetup env, float dt)
    {
        m_currentEnv = env;
        RenderSettings.fogDensity = env.m_fogDensity;
    }
}
