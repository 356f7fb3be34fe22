using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DalriTia;

/// <summary>Food effects that never wear off: on each of the game's food
/// passes every eaten food is put back to its full health, stamina and eitr
/// values, the maximums are recomputed with them, and the food icons stay
/// solid.</summary>
internal static class FoodDecay
{
    internal static bool Enabled = true;

    // ---- effect values never wear off ---------------------------------
    private static readonly AccessTools.FieldRef<Player, List<Player.Food>> FoodsRef =
        AccessTools.FieldRefAccess<Player, List<Player.Food>>("m_foods");
    private static readonly AccessTools.FieldRef<Player, float> BaseHpRef =
        AccessTools.FieldRefAccess<Player, float>("m_baseHP");
    private static readonly AccessTools.FieldRef<Player, float> BaseStaminaRef =
        AccessTools.FieldRefAccess<Player, float>("m_baseStamina");
    private static readonly MethodInfo SetMaxEitrMethod =
        AccessTools.Method(typeof(Player), "SetMaxEitr",
            new Type[] { typeof(float), typeof(bool) });

    /// <summary>The game tints the food icons as their effect runs low; they
    /// are reset to white so they look solid.</summary>
    [HarmonyPatch(typeof(Hud), "UpdateFood")]
    [HarmonyPostfix]
    private static void SolidFoodIcons(Hud __instance)
    {
        try
        {
            if (!Enabled || __instance == null || __instance.m_foodIcons == null)
                return;
            foreach (var icon in __instance.m_foodIcons)
            {
                if (icon != null && icon.gameObject.activeSelf)
                    icon.color = Color.white;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[QOL TORDETOR] falha ao fixar o ícone da comida: " + e.Message);
        }
    }

    /// <summary>Snapshot of the current health and stamina before the game
    /// recalculates them on its food pass.</summary>
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    [HarmonyPrefix]
    private static void SaveCurrent(Player __instance, out float[] __state)
    {
        // Null for other players, which makes the postfix skip the health and stamina restore.
        __state = __instance == Player.m_localPlayer
            ? new float[] { __instance.GetHealth(), __instance.GetStamina() }
            : null;
    }

    /// <summary>Forces every food in the list back to its full values and puts
    /// the maximums back on, then restores the health and stamina the pass
    /// would have clamped away.</summary>
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    [HarmonyPostfix]
    private static void KeepFull(Player __instance, float[] __state)
    {
        try
        {
            if (!Enabled || __instance != Player.m_localPlayer)
                return;
            var foods = FoodsRef(__instance);
            if (foods == null || foods.Count == 0)
                return;

            // The game recalculates every maximum from the BASE each pass:
            // this pass's final maximum is recomputed here with the full
            // effect still inside.
            float hp = BaseHpRef(__instance);
            float st = BaseStaminaRef(__instance);
            float eitr = 0f;
            foreach (var food in foods)
            {
                var shared = food.m_item.m_shared;
                // Each pass undoes that pass's decay by writing the item's full values back.
                food.m_health = shared.m_food;
                food.m_stamina = shared.m_foodStamina;
                food.m_eitr = shared.m_foodEitr;
                hp += food.m_health;
                st += food.m_stamina;
                eitr += food.m_eitr;
            }
            __instance.SetMaxHealth(hp, false);
            __instance.SetMaxStamina(st, false);
            // Eitr has no base value here, so its maximum is the food sum alone.
            SetMaxEitrMethod?.Invoke(__instance, new object[] { eitr, false });

            if (__state == null)
                return;

            // …and the values from before the pass stay too (the game clamps
            // the value to the maximum on this same pass).
            float hpNow = Mathf.Min(__state[0], __instance.GetMaxHealth());
            if (__instance.GetHealth() < hpNow)
                __instance.SetHealth(hpNow);
            // Stamina is raised by the difference and never lowered.
            float stDiff = Mathf.Min(__state[1], __instance.GetMaxStamina()) - __instance.GetStamina();
            if (stDiff > 0f)
                __instance.AddStamina(stDiff);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[QOL TORDETOR] falha no efeito da comida: " + e.Message);
        }
    }

}
