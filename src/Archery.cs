/*
 * Adjusts bow use for the local player by that player's Bows skill factor. Two postfixes scale
 * stamina: the draw drain of any bow item and the stamina of each shot. A prefix and postfix pair
 * around FireProjectileBurst moves the attack's spread toward its minimum for one burst, then
 * writes back the value saved in Harmony's state argument.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace DalriTia
{
    internal static class Archery
    {
        internal static bool Enabled = true;
        internal static float StaminaReduction = 0.5f;
        internal static float AccuracyBonus = 1f;

        private static Player Local => Player.m_localPlayer;

        private static bool IsLocalBow(Character c, ItemDrop.ItemData weapon)
            => Enabled && Local != null && c == Local && weapon != null
               && weapon.m_shared.m_skillType == Skills.SkillType.Bows;

        /// <summary>
        /// This is read on each use, so a skill gain takes effect on the next shot. Callers must
        /// have checked first that the local player exists.
        /// </summary>
        private static float Factor => Local.GetSkillFactor(Skills.SkillType.Bows);

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain")]
        [HarmonyPostfix]
        private static void DrawDrain(ItemDrop.ItemData __instance, ref float __result)
        {
            try
            {
                // Unlike the shot patch, this does not check who holds the bow, and a zero or
                // negative drain is left alone. With a factor of 0.6 and a reduction of 0.5, the
                // drain is multiplied by 0.7.
                if (!Enabled || __result <= 0f || Local == null) return;
                if (__instance.m_shared.m_skillType != Skills.SkillType.Bows) return;
                __result *= 1f - Factor * StaminaReduction;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha na stamina do arco: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
        [HarmonyPostfix]
        private static void ShotStamina(ref float __result, Character ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            try
            {
                if (__result <= 0f || !IsLocalBow(___m_character, ___m_weapon)) return;
                __result *= 1f - Factor * StaminaReduction;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha na stamina do disparo: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        [HarmonyPrefix]
        private static void AimBefore(Attack __instance, Character ___m_character, ItemDrop.ItemData ___m_weapon, out float __state)
        {
            // NaN marks that nothing was changed. The postfix then leaves the accuracy alone when
            // the checks fail or the prefix throws before saving.
            __state = float.NaN;
            try
            {
                if (!IsLocalBow(___m_character, ___m_weapon)) return;
                // The running attack is its own copy of the bow's attack and fires with its own
                // spread. The postfix puts the old value back once the burst is fired.
                __state = __instance.m_projectileAccuracy;
                // With accuracy 20, minimum 2 and a factor of 0.5, the burst fires with spread 11.
                // A factor of 1 or more gives the minimum.
                __instance.m_projectileAccuracy = Mathf.Lerp(__instance.m_projectileAccuracy, __instance.m_projectileAccuracyMin,
                    Mathf.Clamp01(Factor * AccuracyBonus));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha na precisão do arco: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        [HarmonyPostfix]
        private static void AimAfter(Attack __instance, float __state)
        {
            if (float.IsNaN(__state)) return;
            __instance.m_projectileAccuracy = __state;
        }
    }
}
