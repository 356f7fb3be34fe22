using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DalriTia;

/// <summary>The equipment row under the usual inventory: one column per armour
/// type, followed by the food columns. The column of an armour piece is its
/// index in <see cref="Types"/>.</summary>
internal static class Equipment
{
    /// <summary>Left-to-right order of the armour columns.</summary>
    internal static readonly ItemDrop.ItemData.ItemType[] Types =
    {
        ItemDrop.ItemData.ItemType.Helmet,
        ItemDrop.ItemData.ItemType.Chest,
        ItemDrop.ItemData.ItemType.Legs
    };

    /// <summary>Grid width while the setting is on: the eight usual columns plus
    /// two more.</summary>
    internal const int Width = 10;

    /// <summary>
    /// Food columns sit at 3, 4 and 5 with three armour types. The reserved row's columns from 3 up
    /// to the width accept any food, but only these three are auto-eaten.
    /// </summary>
    internal const int FoodCount = 3;

    /// <summary>Food columns follow right after the armour columns.</summary>
    internal static int FoodColumn(int i) => Types.Length + i;

    /// <summary>Nome do ícone de cada coluna: as de equipamento usam o tipo,
    /// as seguintes usam o da comida.</summary>
    private static string IconKey(int k) =>
        k >= Types.Length ? "Food"
        : Types[k].ToString();

    /// <summary>Linha reservada para o painel (ajustável, padrão 4).</summary>
    internal static int Row => rows;
    /// <summary>
    /// Key of the row count saved in the player's custom data. A missing or non-numeric value falls
    /// back to 4.
    /// </summary>
    private const string RowsKey = "invrows";
    private const int MaxRows = 9;
    /// <summary>
    /// Storage rows are y = 0 .. rows-1, so the reserved row's index equals the row count. With 4
    /// rows, storage is y 0..3 and the reserved row is y 4.
    /// </summary>
    private static int rows = 4;

    private static readonly AccessTools.FieldRef<Inventory, int> HeightRef =
        AccessTools.FieldRefAccess<Inventory, int>("m_height");
    private static readonly AccessTools.FieldRef<Inventory, int> WidthRef =
        AccessTools.FieldRefAccess<Inventory, int>("m_width");
    private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> ElementsRef =
        AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
    /// <summary>
    /// Null when the lookup fails; every call goes through ?. so a missing method only skips the
    /// refresh.
    /// </summary>
    private static readonly System.Reflection.MethodInfo Changed =
        AccessTools.Method(typeof(Inventory), "Changed");
    private static readonly object[] ChangedArgs = { false, false };

    /// <summary>
    /// Written by every EnsureSize call, even with a null inventory. Later calls pass it back in to
    /// keep the last chosen layout.
    /// </summary>
    private static bool enabled;
    internal static bool Active => enabled;

    /* Painel da mochila: crescer a lista de colunas não mexe no tamanho do
    fundo (feito para 8), então a caixa do painel é esticada à medida com o
    tamanho da célula. */
    private static float basePanelWidth;
    private static Vector2 basePanelPos;
    private static bool logged;
    private static readonly Vector3[] PanelCorners = new Vector3[4];
    private static readonly Vector3[] CellCorners = new Vector3[4];

    private static bool IsPlayerInv(Inventory inv)
        => Player.m_localPlayer != null && inv != null
        && Player.m_localPlayer.GetInventory() == inv;

    private static int SlotFor(ItemDrop.ItemData item)
        => Array.IndexOf(Types, item.m_shared.m_itemType);

    internal static bool IsFood(ItemDrop.ItemData item)
    {
        var sh = item?.m_shared;
        return sh != null && (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f);
    }

    /// <summary>Sets the grid width and height to the mod's layout, or back to the
    /// game's own for the off switch.</summary>
    internal static void EnsureSize(Inventory inv, bool on)
    {
        enabled = on;
        if (inv == null)
            return;

        // On with 4 rows: 10 x 5. Off: 8 x 4, so the reserved row falls outside the grid.
        int width = on ? Width : 8;
        int height = on ? Row + 1 : Row;
        // Columns are emptied while the grid is still wide. An item with no free storage slot
        // stays past the new width, for Rescue to find.
        if (width < WidthRef(inv))
            VacateColumns(inv, width);   // removendo colunas: nada some na remontagem
        if (WidthRef(inv) != width)
            WidthRef(inv) = width;
        if (HeightRef(inv) != height)
            HeightRef(inv) = height;
    }

    /// <summary>Changes how many storage rows the mod reserves (capped to
    /// 4..9), moving whatever already sits in the old reserved row — nothing is
    /// lost to the change.</summary>
    private static void SetRows(Inventory inv, int want)
    {
        // Clamped to 4..9. A saved 12 becomes 9, a 2 becomes 4.
        want = Mathf.Clamp(want, 4, MaxRows);
        if (want == rows)
            return;

        // The new count is stored before the null check, so it holds even without an inventory to
        // move.
        int from = rows;
        rows = want;
        if (inv == null)
            return;

        // The grid is resized first so the new reserved row exists before items are placed in it.
        EnsureSize(inv, enabled);
        Migrate(inv, from, want);
        Debug.Log($"[QOL TORDETOR] linhas de estoque: {from} -> {want}; linha reservada agora é a {want}");
    }

    /// <summary>Reads the saved rows setting off the player's custom data and
    /// applies it.</summary>
    internal static void RefreshRows(Player p)
    {
        try
        {
            if (p == null)
                return;
            int want = 4;
            if (p.TryGetUniqueKeyValue(RowsKey, out string value) && int.TryParse(value, out int n))
                want = n;
            SetRows(p.GetInventory(), want);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[QOL TORDETOR] falha ao ler as linhas da mochila: " + e.Message);
        }
    }

    /// <summary>Player.SetInventorySize — how the game itself resizes the
    /// storage.</summary>
    [HarmonyPatch(typeof(Player), "SetInventorySize")]
    [HarmonyPrefix]
    private static void RowsChanged(Player __instance, int __0)
    {
        try
        {
            // Only the local player's bag follows the mod layout.
            if (__instance != Player.m_localPlayer)
                return;
            SetRows(__instance.GetInventory(), __0);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[QOL TORDETOR] falha ao mudar o tamanho da mochila: " + e.Message);
        }
    }

    /// <summary>Moves items from the old reserved row to the new one when the
    /// rows change. If the same column of the new row is taken, the item goes to
    /// the first free storage slot instead.</summary>
    private static void Migrate(Inventory inv, int from, int to)
    {
        try
        {
            int moved = 0;
            // Iterates a copy of the item list while positions are rewritten.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (item.m_gridPos.y != from)
                    continue;
                int x = item.m_gridPos.x;
                // Each item keeps its column. Going 4 -> 6, an item at (2,4) goes to (2,6).
                if (inv.GetItemAt(x, to) == null)
                {
                    item.m_gridPos = new Vector2i(x, to);
                }
                else if (!MoveToFreeSlot(inv, item))
                {
                    // Not counted, so no refresh is sent for it.
                    continue; // nothing empty: left where it is
                }
                moved++;
            }
            if (moved > 0)
            {
                Changed?.Invoke(inv, ChangedArgs);
                Debug.Log($"[QOL TORDETOR] {moved} item(ns) movido(s) da linha {from} para a {to}");
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[QOL TORDETOR] falha ao mover a linha reservada: " + e.Message);
        }
    }

    /// <summary>Turning the column group OFF narrows the grid — anything in
    /// those columns would sit outside the grid. They go to the storage first.</summary>
    private static void VacateColumns(Inventory inv, int keep)
    {
        try
        {
            int moved = 0;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                // Targets are limited to columns below keep, so an item is never moved into
                // another column that is about to be removed.
                if (item.m_gridPos.x >= keep && MoveToFreeSlot(inv, item, keep))
                    moved++;
            }
            if (moved > 0)
            {
                Changed?.Invoke(inv, ChangedArgs);
                Debug.Log($"[QOL TORDETOR] {moved} item(ns) tirado(s) das colunas que seriam removidas");
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[QOL TORDETOR] falha ao esvaziar colunas: " + e.Message);
        }
    }

    /// <summary>The mod's inventory size must be in place BEFORE the game reads
    /// the save, so items keep their saved grid positions.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Load), typeof(ZPackage))]
    [HarmonyPrefix]
    private static void GrowBeforeLoad(Player __instance)
    {
        try
        {
            if (__instance != null)
                EnsureSize(__instance.GetInventory(), enabled);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[QOL TORDETOR] falha ao preparar a mochila antes do load: " + e.Message);
        }
    }

    /// <summary>Estica o painel até a largura da grade, põe a linha reservada
    /// abaixo das outras com um espaço extra e centraliza a grade no painel.</summary>
    internal static void EnsurePanel(bool on, float gap)
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null || gui.m_playerGrid == null)
            return;

        RectTransform panel = gui.m_player;
        var grid = gui.m_playerGrid;
        if (panel == null)
            return;

        // The game's panel size and position are captured once. Later calls restore or grow from
        // them instead of compounding.
        if (basePanelWidth <= 0f)
        {
            basePanelWidth = panel.sizeDelta.x;
            basePanelPos = panel.anchoredPosition;
        }

        var elements = ElementsRef(grid);
        Inventory inv = grid.GetInventory();
        int width = inv != null ? inv.GetWidth() : 0;

        // Falls back to the game layout until the grid has built cells for Row + 1 rows. With Row
        // 4 and width 10, that is 50 elements.
        if (!on || elements == null || width == 0 || elements.Count < (Row + 1) * width)
        {
            gui.SetInventorySize(Row);
            panel.sizeDelta = new Vector2(basePanelWidth, panel.sizeDelta.y);
            panel.anchoredPosition = basePanelPos;
            return;
        }

        float space = grid.m_elementSpace;
        // Two extra columns at a spacing of 64 add 128 to the panel width.
        float extraW = (width - 8) * space;
        gui.SetInventorySize(Row + 1);
        panel.sizeDelta = new Vector2(basePanelWidth + extraW,
            panel.sizeDelta.y + gap);

        for (int x = 0; x < width; x++)
        {
            // Elements are row-major, index y * width + x. With Row 4 and width 10, column 2 uses
            // cell 42 below cell 32.
            var below = elements[Row * width + x];
            var above = elements[(Row - 1) * width + x];
            if (below == null || above == null)
                continue;
            var t = below.transform as RectTransform;
            var ta = above.transform as RectTransform;
            if (t == null || ta == null)
                continue;
            // Placed one spacing plus the gap below the last storage row.
            t.anchoredPosition = new Vector2(ta.anchoredPosition.x,
                ta.anchoredPosition.y - space - gap);
            // Only the armour and three food columns get icons.
            if (x < Types.Length + FoodCount)
                SlotIcons.Apply(t, IconKey(x));
        }

        // Tenth cell of the top row: its key label reads 0.
        if (width >= 10)
        {
            // Index 9 exists only when the grid has at least 10 columns.
            var tmp = elements[9]?.transform.Find("binding")?.GetComponent<TMPro.TMP_Text>();
            if (tmp != null && tmp.text != "0")
                tmp.text = "0";
        }

        // The panel's background is fixed at 8 cells, so the corners are
        // measured on screen and the whole grid is moved by the difference,
        // centring it on the panel.
        var first = elements[0]?.transform as RectTransform;
        // Last cell of the top row. Its right edge is the grid's right edge.
        var lastIn = elements[width - 1]?.transform as RectTransform;
        var gridRect = first?.parent as RectTransform;
        if (first == null || lastIn == null || gridRect == null)
            return;

        panel.GetWorldCorners(PanelCorners);
        float pLeft = PanelCorners[0].x, pRight = PanelCorners[2].x;
        first.GetWorldCorners(CellCorners);
        float gLeft = CellCorners[0].x;
        lastIn.GetWorldCorners(CellCorners);
        float gRight = CellCorners[2].x;
        // World-space offset between the two centres. A panel at 100..900 and a grid at 120..940
        // give 500 - 530 = -30.
        float wantX = (pLeft + pRight) * 0.5f - (gLeft + gRight) * 0.5f;
        // Converts the world offset into the grid's local units, matching the cells'
        // anchoredPosition under any scale.
        float dx = gridRect.InverseTransformVector(new Vector3(wantX, 0f, 0f)).x;
        // Once centred, later calls measure a near-zero offset and leave the cells alone.
        if (Mathf.Abs(dx) > 0.5f)
        {
            foreach (var element in elements)
            {
                var t = element?.transform as RectTransform;
                if (t != null)
                    t.anchoredPosition += new Vector2(dx, 0f);
            }
        }

        // Logs the measurements only on the first pass.
        if (!logged)
        {
            logged = true;
            Debug.Log($"[QOL TORDETOR-UI] painel=[{pLeft:F1}..{pRight:F1}] " +
                      $"grid=[{gLeft:F1}..{gRight:F1}] dx={dx:F1} " +
                      $"tam={panel.sizeDelta} space={space} pivoCelula={first.pivot}");
        }
    }

    /// <summary>Before the game drops items lying outside the grid, the mod's
    /// size is put back and stray items are returned to the storage.</summary>
    [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
    [HarmonyPrefix]
    private static void GrowBeforeValidation(Humanoid __instance)
    {
        // Only the local player's inventory is adjusted.
        if (__instance != Player.m_localPlayer)
            return;
        var inv = __instance.GetInventory();
        // Size first, so the reserved row counts as inside the grid before the out-of-bounds
        // check.
        EnsureSize(inv, enabled);
        Rescue(inv);
    }

    /// <summary>Returns items sitting outside the real grid to a free storage
    /// slot.</summary>
    private static void Rescue(Inventory inv)
    {
        try
        {
            if (inv == null)
                return;
            int w = inv.GetWidth(), h = inv.GetHeight();
            int rescued = 0;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                Vector2i p = item.m_gridPos;
                // Negative positions and those past the current width or height count as outside.
                // If no storage slot is free, the item stays out for the game's own pass after
                // this prefix.
                if (p.x < 0 || p.y < 0 || p.x >= w || p.y >= h)
                {
                    if (MoveToFreeSlot(inv, item))
                        rescued++;
                }
            }
            if (rescued > 0)
            {
                Changed?.Invoke(inv, ChangedArgs);
                Debug.Log($"[QOL TORDETOR] {rescued} item(ns) fora da grade devolvido(s) à mochila");
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[QOL TORDETOR] falha ao resgatar itens fora da grade: " + e.Message);
        }
    }

    /// <summary>First empty slot of the storage rows above the reserved row,
    /// within <paramref name="maxWidth"/> columns of the bag.</summary>
    private static bool MoveToFreeSlot(Inventory inv, ItemDrop.ItemData item,
                                       int maxWidth = int.MaxValue)
    {
        // Only storage rows are searched, never the reserved row, from top-left along each row.
        // Returns false and leaves the item unmoved when all are full.
        int width = Mathf.Min(inv.GetWidth(), maxWidth);
        for (int y = 0; y < Row; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (inv.GetItemAt(x, y) == null)
                {
                    item.m_gridPos = new Vector2i(x, y);
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Keeps the game's FindEmptySlot off the reserved row: when its
    /// pick is missing or falls on that row, the storage rows are walked again,
    /// top first or bottom first as the game asked.</summary>
    [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
    [HarmonyPostfix]
    private static void KeepRowFree(Inventory __instance, bool __0, ref Vector2i __result)
    {
        if (!IsPlayerInv(__instance)) return;
        // The game's pick is kept when one was found above the reserved row.
        if (__result.x >= 0 && __result.y < Row) return;

        // (-1, -1) stays when every storage slot is taken.
        __result = new Vector2i(-1, -1);
        int width = __instance.GetWidth();
        for (int pass = 0; pass < Row; pass++)
        {
            // __0 true walks from the top. False walks up from row Row-1, so with Row 4 the first
            // pass is y = 3.
            int y = __0 ? pass : Row - 1 - pass;
            for (int x = 0; x < width; x++)
            {
                if (__instance.GetItemAt(x, y) == null)
                {
                    __result = new Vector2i(x, y);
                    return;
                }
            }
        }
    }

    /// <summary>The empty slots of the reserved row do not count as free room
    /// for pick-ups and crafting.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
    [HarmonyPostfix]
    private static void FreeSlots(Inventory __instance, ref int __result)
    {
        // With the switch off the grid has no reserved row, and the count stays the game's.
        if (!IsPlayerInv(__instance) || __instance.GetHeight() <= Row)
            return;
        // Every empty cell in the reserved row is taken off the game's count. A reserved row with
        // 4 items on width 10 subtracts 6.
        for (int x = 0; x < __instance.GetWidth(); x++)
        {
            if (__instance.GetItemAt(x, Row) == null)
                __result--;
        }
    }

    /// <summary>Same exclusion for HaveEmptySlot — the game's yes/no before a
    /// pick-up.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
    [HarmonyPostfix]
    private static void HaveSlot(Inventory __instance, ref bool __result)
    {
        // A false answer from the game is kept. Only a true one is checked again.
        if (!__result || !IsPlayerInv(__instance))
            return;
        __result = false;
        for (int y = 0; y < Row && !__result; y++)
            for (int x = 0; x < __instance.GetWidth() && !__result; x++)
                if (__instance.GetItemAt(x, y) == null)
                    __result = true;
    }

    /// <summary>CanAddItem is the game's gate for pick-ups: with the reserved
    /// row excluded, free stack space plus the empty storage slots must cover
    /// the request.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem),
        typeof(ItemDrop.ItemData), typeof(int))]
    [HarmonyPostfix]
    private static void CanAdd(Inventory __instance, ItemDrop.ItemData __0, int __1, ref bool __result)
    {
        if (!__result || __0 == null || !IsPlayerInv(__instance))
            return;

        // A count of zero or less means the whole stack.
        int want = __1 > 0 ? __1 : __0.m_stack;
        int empty = 0;
        int width = __instance.GetWidth();
        for (int y = 0; y < Row; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (__instance.GetItemAt(x, y) == null)
                    empty++;
            }
        }

        // 20 free stack space plus 2 empty slots with a max stack of 50 gives 120, enough for up
        // to 120 items.
        __result = __instance.FindFreeStackSpace(__0.m_shared.m_name, __0.m_worldLevel)
                   + empty * __0.m_shared.m_maxStackSize >= want;
    }

    /// <summary>Cada coluna da linha reservada só aceita a peça dela: as de
    /// equipamento, o tipo da coluna; as demais, comida.</summary>
    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    [HarmonyPrefix]
    private static bool GuardDrop(InventoryGrid __instance, ItemDrop.ItemData __1,
                                  Vector2i __3, ref bool __result)
    {
        // Drops outside the reserved row, or into other inventories, run unchanged.
        if (!IsPlayerInv(__instance.GetInventory()) || __3.y != Row)
            return true;

        // Columns 0..2 need the matching armour type. Any later column needs a food.
        if (__3.x < Types.Length ? SlotFor(__1) == __3.x : IsFood(__1))
        {
            return true; // its own column: normal drop
        }

        // Returning false skips the game's DropItem, and the false result reports the drop as
        // refused.
        __result = false; // refuse the drop
        return false;
    }

    // Ao equipar, a peça vai para a coluna dela na linha reservada, se estiver livre.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    [HarmonyPostfix]
    private static void MoveToSlot(Humanoid __instance, ItemDrop.ItemData __0, bool __result)
    {
        try
        {
            if (!__result || !enabled || __instance != Player.m_localPlayer)
                return;
            // Negative for anything that is not one of the three armour types.
            int slot = SlotFor(__0);
            if (slot < 0)
                return;

            var inv = __instance.GetInventory();
            // The reserved row must exist before the piece is placed in it.
            EnsureSize(inv, enabled);
            if (inv.GetItemAt(slot, Row) != null)
                return; // column taken: the item stays where it is

            __0.m_gridPos = new Vector2i(slot, Row);
            Changed?.Invoke(inv, ChangedArgs);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[QOL TORDETOR] falha ao mover para o slot: " + e.Message);
        }
    }

    // Ao desequipar, uma peça da linha reservada volta ao primeiro slot livre da mochila.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    [HarmonyPostfix]
    private static void BackToBag(Humanoid __instance, ItemDrop.ItemData __0)
    {
        try
        {
            if (!enabled || __0 == null || __instance != Player.m_localPlayer)
                return;
            // Only pieces sitting in the reserved row are moved back.
            if (__0.m_gridPos.y != Row)
                return;

            var inv = __instance.GetInventory();
            // Same order as MoveToFreeSlot. With storage full, the piece stays in the reserved
            // row.
            for (int y = 0; y < Row; y++)
            {
                for (int x = 0; x < inv.GetWidth(); x++)
                {
                    if (inv.GetItemAt(x, y) == null)
                    {
                        __0.m_gridPos = new Vector2i(x, y);
                        Changed?.Invoke(inv, ChangedArgs);
                        return;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[QOL TORDETOR] falha ao devolver a peça: " + e.Message);
        }
    }
}
