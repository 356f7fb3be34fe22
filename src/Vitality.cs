using System;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    /// <summary>
    /// Vida curada de verdade dá XP; o nível aumenta a vida e a stamina máximas.
    /// </summary>
    internal static class Vitality
    {
        internal static bool Enabled = true;
        internal static float MaxHealthBonus = 0.5f;
        internal static float MaxStaminaBonus = 0.5f;
        internal static float XpPerHealth = 0.02f;

        /// <summary>Skill usada pelo bônus de vitalidade.</summary>
        internal static Skills.SkillType Skill;

        private static Player Local => Player.m_localPlayer;

        private static bool IsLocal(Character c) => Enabled && Local != null && c == Local;

        /// <summary>
        /// The health before the heal, or NaN for anyone else, so the postfix counts only what the
        /// local player really gained.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Heal")]
        [HarmonyPrefix]
        private static void BeforeHeal(Character __instance, out float __state)
        {
            __state = float.NaN;
            try
            {
                if (IsLocal(__instance)) __state = __instance.GetHealth();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao ler a vida antes da cura: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Character), "Heal")]
        [HarmonyPostfix]
        private static void AfterHeal(Character __instance, float __state)
        {
            try
            {
                if (float.IsNaN(__state) || !IsLocal(__instance)) return;
                // At full health nothing is gained, so nothing is earned. Example: 40 healed at
                // 0.02 gives 0.8.
                float gained = __instance.GetHealth() - __state;
                if (gained > 0f) Local.RaiseSkill(Skill, gained * XpPerHealth);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no XP de vitalidade: " + e.Message);
            }
        }

        /// <summary>
        /// Example: at factor 0.5 with MaxHealthBonus 0.5, a maximum of 100 becomes 125.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetMaxHealth")]
        [HarmonyPrefix]
        private static void MoreHealth(Player __instance, ref float health)
        {
            try
            {
                if (IsLocal(__instance)) health *= 1f + Local.GetSkillFactor(Skill) * MaxHealthBonus;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no bônus de vida: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Player), "SetMaxStamina")]
        [HarmonyPrefix]
        private static void MoreStamina(Player __instance, ref float stamina)
        {
            try
            {
                if (IsLocal(__instance)) stamina *= 1f + Local.GetSkillFactor(Skill) * MaxStaminaBonus;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no bônus de stamina: " + e.Message);
            }
        }
    }
}
