using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    // Valheim's "place stacks" moves everything that already has a stack in
    // the chest. This holds back the hotbar, ammo and potions, and joins the
    // stacks left scattered afterwards.
    internal static class QuickStack
    {
        internal static bool Enabled = true;
        // Joins the stacks left scattered in the chest and in the backpack.
        internal static bool Merge = true;
        // Ammo stays in the backpack
        internal static bool KeepAmmo = true;
        // And so do potions
        internal static bool KeepPotions = true;

        private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed");
        private static readonly object[] ChangedArgs = { false, false };
        private static bool stacking;
        private static bool rows;
        // When set, only this item is moved
        private static ItemDrop.ItemData only;

        private static bool Ammo(ItemDrop.ItemData item)
        {
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }

        // A potion: a consumable with no food value that gives a status effect.
        private static bool Potion(ItemDrop.ItemData item)
        {
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && item.m_shared.m_food <= 0f
                && item.m_shared.m_consumeStatusEffect != null;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
        [HarmonyPrefix]
        private static void Enter(Inventory __instance, Inventory fromInventory, out bool __state)
        {
            // Only stacking out of the local player's own inventory is touched; a chest-to-chest
            // stack has __state false.
            __state = Player.m_localPlayer != null
                && fromInventory == Player.m_localPlayer.GetInventory();
            if (!__state) return;
            stacking = true;
            // The hotbar rows are held back when enabled, or when the stacking
            // is the deposit's own
            rows = Enabled || Deposit.Owns(__instance);
            only = Deposit.Owns(__instance) ? Deposit.Chosen : null;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
        [HarmonyFinalizer]
        private static void Leave(bool __state)
        {
            // A finalizer resets the flags even when StackAll throws, so Keep never stays active
            // after.
            if (!__state) return;
            stacking = false; rows = false; only = null;
        }

        // Afterwards the stacks left scattered are joined, in the chest and in
        // the backpack.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
        [HarmonyPostfix]
        private static void MergeLeftovers(Inventory __instance, Inventory fromInventory)
        {
            try
            {
                if (!Merge || Player.m_localPlayer == null) return;
                // Only when stacking from your own inventory
                if (fromInventory != Player.m_localPlayer.GetInventory()) return;
                // The chest is merged over every row; the backpack skips the equipment row.
                MergeStacks(__instance, true);
                MergeStacks(fromInventory, false);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao juntar as pilhas: " + ex.Message);
            }
        }

        private static void MergeStacks(Inventory inv, bool wholeGrid)
        {
            if (inv == null) return;
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            // In the backpack the equipment row is left as it is.
            if (!wholeGrid && Equipment.Active) items.RemoveAll(i => i.m_gridPos.y == Equipment.Row);
            // Sorted by row then column, so leftovers flow into the earliest slot.
            items.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y
                ? a.m_gridPos.y.CompareTo(b.m_gridPos.y)
                : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
            bool moved = false;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData target = items[i];
                int cap = target.m_shared.m_maxStackSize;
                // Unstackable items (cap 1) and full stacks are never targets.
                if (cap <= 1 || target.m_stack >= cap) continue;
                for (int j = i + 1; j < items.Count && target.m_stack < cap; j++)
                {
                    ItemDrop.ItemData other = items[j];
                    // Stacks emptied earlier in this pass are skipped, since they stay in the
                    // local list after removal.
                    if (other.m_stack <= 0 || !Stackable(target, other)) continue;
                    // Example: cap 50, target 45, other 20: 5 move, leaving 50 and 15.
                    int amount = Mathf.Min(cap - target.m_stack, other.m_stack);
                    target.m_stack += amount;
                    other.m_stack -= amount;
                    moved = true;
                    if (other.m_stack <= 0) inv.RemoveItem(other);
                }
            }
            // Valheim only updates the panel when something is put or taken,
            // not when stacks merge under it.
            if (moved) Changed?.Invoke(inv, ChangedArgs);
        }

        private static bool Stackable(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Name, quality and world level must all match; nothing else, like durability, is
            // compared.
            return a.m_shared.m_name == b.m_shared.m_name
                && a.m_quality == b.m_quality
                && a.m_worldLevel == b.m_worldLevel;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
        [HarmonyPostfix]
        private static void Keep(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // Reporting an item as equipped is how it is held back: StackAll leaves equipped
                // items where they are.
                if (__result || item == null || __instance != Player.m_localPlayer) return;
                // Only while the backpack is being stacked.
                if (!stacking) return;
                // A deposit of one chosen item moves only that one.
                if (only != null)
                {
                    // Compared by reference, so only that exact stack leaves, not others of the
                    // same name.
                    if (item != only) __result = true;
                    return;
                }
                if (KeepAmmo && Ammo(item)) { __result = true; return; }
                if (KeepPotions && Potion(item)) { __result = true; return; }
                if (!rows) return;
                int slot = item.m_gridPos.y;
                // Row 0 is the hotbar.
                if (slot == 0 || (Equipment.Active && slot == Equipment.Row)) __result = true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao preservar a barra de atalhos: " + ex.Message);
            }
        }
    }
}
