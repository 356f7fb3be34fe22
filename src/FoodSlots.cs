/*
 * Eats food automatically from the reserved row's food columns. Tick adds up frame times and
 * checks those columns about every half second. The columns are checked left to right, and the
 * first food found is eaten if its effect is not already running and the game's CanEat allows it.
 * At most one item is eaten per check. The eaten-food list is read from the game's private field.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DalriTia;

/// <summary>Auto-eat por slot: a cada meio segundo, a primeira comida das
/// colunas de comida da linha reservada cujo efeito não está ativo e que o
/// jogador pode comer é comida.</summary>
internal static class FoodSlots
{
    internal static bool Enabled = true;
    private static readonly AccessTools.FieldRef<Player, List<Player.Food>> FoodsRef =
        AccessTools.FieldRefAccess<Player, List<Player.Food>>("m_foods");
    private static float timer;

    /// <summary>
    /// Foods match by shared name, so a second stack of a food already eaten is skipped.
    /// </summary>
    private static bool IsActive(List<Player.Food> foods, ItemDrop.ItemData item)
    {
        foreach (var f in foods)
        {
            if (f.m_item.m_shared.m_name == item.m_shared.m_name)
                return true;
        }
        return false;
    }

    internal static void Tick(float dt)
    {
        try
        {
            Player p = Player.m_localPlayer;
            if (!Enabled || p == null)
                return;

            timer += dt;
            if (timer < 0.5f)
                return;
            // The timer resets to zero, so time past 0.5 s is dropped: with 0.3 s frames, checks
            // fall every 0.6 s.
            timer = 0f;
            Inventory inv = p.GetInventory();
            List<Player.Food> foods = FoodsRef(p);
            if (inv == null || foods == null)
                return;

            for (int i = 0; i < Equipment.FoodCount; i++)
            {
                var item = inv.GetItemAt(Equipment.FoodColumn(i), Equipment.Row);
                if (item != null && Equipment.IsFood(item) && !IsActive(foods, item) && p.CanEat(item, false))
                {
                    p.ConsumeItem(inv, item, false);
                    // Returning right after one meal keeps it to one item per check.
                    return;
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[QOL TORDETOR] falha ao comer automaticamente: " + e.Message);
        }
    }
}
