// Stand-in for the game's world pieces: smelters and kilns with their ore queue and fuel,
// cooking stations, fermenters, fires, rocks and trees, building supports, ships, portals,
// signs, a small terrain grid that remembers its generated heights and paint, the terrain
// operations of hoe and cultivator, mist and fog, the start-up video and achievements.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// Runs the world pieces, some of them on the shared ZDO store. The Smelter keeps its queue as
/// item0, item1 and so on, plus a queued count, and only the owner acts on RPC_AddOre. Its Update
/// turns the head of the queue into the product once the bake timer reaches m_secPerProduct and the
/// fuel covers m_fuelPerProduct. For terrain, a TerrainOp's Awake finds the TerrainComp whose grid
/// holds its point and has it record level, raise, smooth and paint deltas. ApplyToHeightmap then
/// rebuilds the Heightmap's shown heights and paint from the generated ones plus those deltas, and
/// the TerrainOp destroys itself. Portals pair by equal tag text, and the first other match found
/// wins.
/// </summary>
public class Switch : MonoBehaviour
{
}

/// <summary>Turns queued ore into its product, one every m_secPerProduct seconds while fuelled.</summary>
public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "$piece_smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private void Update() => UpdateSmelter();

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    private int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);
    private string GetQueuedOre() => GetQueueSize() > 0 ? m_nview.GetZDO().GetString("item0") : "";
    private ItemConversion GetItemConversion(string itemName) => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    private bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;

    private void QueueOre(string name, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1, false);
        zdo.Set(ZDOVars.s_cheatedQueued, cheated);
    }

    private void RemoveOneOre()
    {
        ZDO zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        for (int i = 0; i < queued - 1; i++) zdo.Set("item" + i, zdo.GetString("item" + (i + 1)));
        zdo.Set(ZDOVars.s_queued, queued - 1, false);
    }

    /// <summary>The first item in the bag that this smelter takes.</summary>
    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
        => inventory.GetAllItems().Find(i => i.m_dropPrefab != null && IsItemAllowed(i.m_dropPrefab.name));

    /// <summary>Loads one of the item (or of the first cookable one) from the user's bag.</summary>
    private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item = item ?? FindCookableItem(user.GetInventory());
        if (item == null || !IsItemAllowed(item.m_dropPrefab.name)) return false;
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }

    private void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (m_nview.IsOwner() && IsItemAllowed(name)) QueueOre(name, cheated);
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    private void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        ItemConversion conversion = GetItemConversion(GetQueuedOre());
        if (conversion == null || GetFuel() < m_fuelPerProduct)
        {
            zdo.Set(ZDOVars.s_bakeTimer, 0f);
            return;
        }
        float timer = zdo.GetFloat(ZDOVars.s_bakeTimer) + Time.deltaTime;
        if (timer >= m_secPerProduct)
        {
            timer = 0f;
            RemoveOneOre();
            zdo.Set(ZDOVars.s_fuel, GetFuel() - m_fuelPerProduct);
            Instantiate(conversion.m_to.gameObject, transform.position + Vector3.up, Quaternion.identity);
        }
        zdo.Set(ZDOVars.s_bakeTimer, timer);
    }
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetHoverText() => m_name + "\n[<color=yellow><b>E</b></color>] Cook";
}

public class Fermenter : MonoBehaviour
{
    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// This text always says Fermenting, whatever the fermenter holds; in the game, the hover text
    /// follows the fermenter's state, such as empty or ready.
    /// </summary>
    public string GetHoverText() => m_name + " ( Fermenting )\n[<color=yellow><b>E</b></color>] Tap";
}

/// <summary>Burns one unit of fuel every m_secPerFuel seconds unless its fuel is infinite.</summary>
public class Fireplace : MonoBehaviour
{
    public bool m_infiniteFuel;
    public float m_secPerFuel = 3f;
    public float m_fuel = 5f;

    private void Update() => UpdateFireplace();

    private void UpdateFireplace()
    {
        if (!m_infiniteFuel) m_fuel = Mathf.Max(0f, m_fuel - Time.deltaTime / m_secPerFuel);
    }
}

public class MineRock : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public int m_minToolTier;
    public float m_health = 100f;

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    /// <summary>A pickaxe of a high enough tier takes its pickaxe damage off the rock.</summary>
    public void Damage(HitData hit)
    {
        if (hit.CheckToolTier(m_minToolTier)) m_health -= hit.m_damage.m_pickaxe;
    }
}

public class MineRock5 : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public int m_minToolTier;
    public float m_health = 100f;

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    public void Damage(HitData hit)
    {
        if (hit.CheckToolTier(m_minToolTier)) m_health -= hit.m_damage.m_pickaxe;
    }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public int m_minToolTier;
    public GameObject m_stubPrefab;

    /// <summary>An axe of a high enough tier takes its chop damage off the tree.</summary>
    public void Damage(HitData hit)
    {
        if (hit.CheckToolTier(m_minToolTier)) m_health -= hit.m_damage.m_chop;
    }
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 100f;
    public int m_minToolTier;

    public void Damage(HitData hit)
    {
        if (hit.CheckToolTier(m_minToolTier)) m_health -= hit.m_damage.m_chop;
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }

    public MaterialType m_materialType;
    public float m_health = 100f;
    public float m_maxHealth = 100f;

    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: maxSupport = 1000f; minSupport = 100f; horizontalLoss = 1f; verticalLoss = 0.125f; break;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; horizontalLoss = 0.07692308f; verticalLoss = 0.07692308f; break;
            default: maxSupport = 100f; minSupport = 10f; horizontalLoss = 0.125f; verticalLoss = 0.1f; break;
        }
    }
}

public class Ship : MonoBehaviour
{
    public float m_sailForceFactor = 0.1f;
    private readonly List<Player> m_players = new List<Player>();

    public Vector3 GetSailForce(float sailSize, float dt) => transform.forward * (sailSize * m_sailForceFactor);
}

/// <summary>A portal: its name is its tag, and it leads to the other portal with the same tag.</summary>
public class TeleportWorld : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag);

    public void SetText(string text) => m_nview.GetZDO().Set(ZDOVars.s_tag, text);

    public void Teleport(Player player)
    {
        foreach (TeleportWorld other in FindObjectsOfType<TeleportWorld>())
        {
            if (other == this || other.GetText() != GetText()) continue;
            player.TeleportTo(other.transform.position + other.transform.forward * 2f, other.transform.rotation, true);
            return;
        }
    }
}

public class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public int m_characterLimit = 50;
    private string m_text = "";

    public string GetHoverText() => "\"" + m_text + "\"";
    public string GetHoverName() => m_text;
    public string GetText() => m_text;
    public void SetText(string text) => m_text = text;

    /// <summary>Opens the text input to write on the sign.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || TextInput.instance == null) return false;
        TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }
}

/// <summary>A square of terrain vertices a metre apart around its position, with the heights and
/// paint the world generated and the ones it shows now.</summary>
public class Heightmap : MonoBehaviour
{
    public int m_width = 16;
    public float m_scale = 1f;
    public float[] m_baseHeights;
    public Color[] m_basePaint;
    public float[] m_heights;
    public Color[] m_paint;

    public int VertexCount => (m_width + 1) * (m_width + 1);

    private void Awake()
    {
        if (m_baseHeights == null || m_baseHeights.Length != VertexCount) m_baseHeights = new float[VertexCount];
        if (m_basePaint == null || m_basePaint.Length != VertexCount) m_basePaint = new Color[VertexCount];
        m_heights = (float[])m_baseHeights.Clone();
        m_paint = (Color[])m_basePaint.Clone();
    }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.RoundToInt(local.x / m_scale) + m_width / 2;
        y = Mathf.RoundToInt(local.z / m_scale) + m_width / 2;
    }

    public float GetHeight(int x, int y) => transform.position.y + m_heights[y * (m_width + 1) + x];
}

/// <summary>What hoe, pickaxe and cultivator changed on one heightmap: height deltas clamped to
/// ±8 of the generated ground, and paint.</summary>
public class TerrainComp : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }

    private Heightmap m_hmap;
    private int m_width;
    public float[] m_levelDelta;
    public float[] m_smoothDelta;
    public bool[] m_modifiedHeight;
    public Color[] m_paintMask;
    public bool[] m_modifiedPaint;

    private void Awake()
    {
        m_hmap = GetComponent<Heightmap>();
        m_width = m_hmap.m_width + 1;
        m_levelDelta = new float[m_hmap.VertexCount];
        m_smoothDelta = new float[m_hmap.VertexCount];
        m_modifiedHeight = new bool[m_hmap.VertexCount];
        m_paintMask = new Color[m_hmap.VertexCount];
        m_modifiedPaint = new bool[m_hmap.VertexCount];
    }

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (TerrainComp comp in FindObjectsOfType<TerrainComp>())
        {
            comp.m_hmap.WorldToVertex(pos, out int x, out int y);
            if (x >= 0 && y >= 0 && x < comp.m_width && y < comp.m_width) return comp;
        }
        return null;
    }

    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        if (modifier.m_level) LevelTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_levelRadius, modifier.m_square);
        if (modifier.m_raise) RaiseTerrain(pos, modifier.m_raiseRadius, modifier.m_raiseDelta, modifier.m_square);
        if (modifier.m_smooth) SmoothTerrain(pos, modifier.m_smoothRadius, modifier.m_square);
        if (modifier.m_paintCleared) PaintCleared(pos, modifier.m_paintRadius, modifier.m_paintType);
        ApplyToHeightmap();
    }

    /// <summary>Every vertex inside the circle (or square) of the point, as grid indexes.</summary>
    private List<int> Inside(Vector3 pos, float radius, bool square)
    {
        List<int> inside = new List<int>();
        m_hmap.WorldToVertex(pos, out int cx, out int cy);
        float r = radius / m_hmap.m_scale;
        int reach = Mathf.CeilToInt(r);
        for (int y = Math.Max(0, cy - reach); y <= Math.Min(m_width - 1, cy + reach); y++)
            for (int x = Math.Max(0, cx - reach); x <= Math.Min(m_width - 1, cx + reach); x++)
                if (square ? Math.Abs(x - cx) <= r && Math.Abs(y - cy) <= r : (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                    inside.Add(y * m_width + x);
        return inside;
    }

    private float Ground(int i) => m_hmap.transform.position.y + m_hmap.m_baseHeights[i];

    private void LevelTerrain(Vector3 worldPos, float radius, bool square)
    {
        foreach (int i in Inside(worldPos, radius, square))
        {
            m_levelDelta[i] = Mathf.Clamp(worldPos.y - Ground(i) - m_smoothDelta[i], -8f, 8f);
            m_modifiedHeight[i] = true;
        }
    }

    private void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square)
    {
        foreach (int i in Inside(worldPos, radius, square))
        {
            m_levelDelta[i] = Mathf.Clamp(m_levelDelta[i] + delta, -8f, 8f);
            m_modifiedHeight[i] = true;
        }
    }

    /// <summary>Moves each vertex halfway to the mean of its neighbours.</summary>
    private void SmoothTerrain(Vector3 worldPos, float radius, bool square)
    {
        float[] heights = (float[])m_hmap.m_heights.Clone();
        foreach (int i in Inside(worldPos, radius, square))
        {
            int x = i % m_width, y = i / m_width;
            float sum = 0f;
            int n = 0;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if (x + dx >= 0 && y + dy >= 0 && x + dx < m_width && y + dy < m_width) { sum += heights[(y + dy) * m_width + x + dx]; n++; }
            m_smoothDelta[i] += (sum / n - heights[i]) * 0.5f;
            m_modifiedHeight[i] = true;
        }
    }

    private void PaintCleared(Vector3 worldPos, float radius, PaintType paintType)
    {
        Color color = paintType == PaintType.Dirt ? new Color(1f, 0f, 0f) : paintType == PaintType.Cultivate ? new Color(0f, 1f, 0f)
            : paintType == PaintType.Paved ? new Color(0f, 0f, 1f) : new Color(0f, 0f, 0f);
        foreach (int i in Inside(worldPos, radius, false))
        {
            m_paintMask[i] = color;
            m_modifiedPaint[i] = true;
        }
    }

    /// <summary>Shows the generated ground plus the changes, never more than 8 above or below it.</summary>
    public void ApplyToHeightmap()
    {
        for (int i = 0; i < m_levelDelta.Length; i++)
        {
            m_hmap.m_heights[i] = m_hmap.m_baseHeights[i] + Mathf.Clamp(m_levelDelta[i] + m_smoothDelta[i], -8f, 8f);
            m_hmap.m_paint[i] = m_modifiedPaint[i] ? m_paintMask[i] : m_hmap.m_basePaint[i];
        }
    }
}

/// <summary>A terrain change placed by a tool: applied to the ground where it lands, then gone.</summary>
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public bool m_paintCleared;
        public float m_paintRadius = 2f;
        public TerrainComp.PaintType m_paintType;
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();

    private void Awake()
    {
        OnPlaced();
        Destroy(gameObject);
    }

    private void OnPlaced()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp != null) comp.DoOperation(transform.position, m_settings);
        m_onPlacedEffect.Create(transform.position, Quaternion.identity);
    }
}

/// <summary>The ring drawn on the ground under a tool's placement.</summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
}

/// <summary>Mist particles that hide what lies inside their radius.</summary>
public class ParticleMist : MonoBehaviour
{
    public float m_radius = 20f;
    private ParticleSystem m_ps;

    private void Awake() => m_ps = GetComponent<ParticleSystem>();

    private void Update()
    {
        if (m_ps.emission.enabled) m_ps.Emit(1);
    }

    public static bool IsMistBlocked(Vector3 pos)
    {
        foreach (ParticleMist mist in FindObjectsOfType<ParticleMist>())
            if (mist.m_ps != null && mist.m_ps.particleCount > 0 && Vector3.Distance(mist.transform.position, pos) < mist.m_radius) return true;
        return false;
    }
}

/// <summary>Puts a puff of ground mist out each update.</summary>
public class MistEmitter : MonoBehaviour
{
    public int m_emitted;

    /// <summary>
    /// Update here only raises m_emitted and puts out no mist; the game's emitter spawns mist
    /// particles.
    /// </summary>
    private void Update() => m_emitted++;
}

/// <summary>Places a distant fog bank each update.</summary>
public class DistantFogEmitter : MonoBehaviour
{
    public int m_placed;

    /// <summary>
    /// Update here only raises m_placed and places no fog; the game's emitter spawns fog around the
    /// view.
    /// </summary>
    private void Update() => m_placed++;
}

/// <summary>Plays the start-up video when the game opens.</summary>
public class SplashVideo : MonoBehaviour
{
    public VideoPlayer m_video;

    private void Awake()
    {
        if (m_video != null) m_video.Play();
    }
}

/// <summary>The platform's achievements: barred in a modded session and after cheats.</summary>
public static class Achievements
{
    /// <summary>True while a mod loader runs the game.</summary>
    public static bool s_modded = true;
    public static readonly HashSet<string> s_unlocked = new HashSet<string>();

    public static bool IsModded() => s_modded;

    public static void Unlock(string id)
    {
        if (!IsModded() && !Console.m_cheat) s_unlocked.Add(id);
    }
}
