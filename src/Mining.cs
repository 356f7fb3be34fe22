/*
 * Raises pickaxe damage that the local player deals to rocks, scaled by a skill factor and the
 * tool tier, and sometimes multiplies a hit so far that the rock breaks at once. Prefixes on both
 * rock types' Damage hand the hit to Boost before the game applies it.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    /// <summary>
    /// Bônus no dano das picaretas e chance de "Vein shattered!".
    /// </summary>
    internal static class Mining
    {
        internal static bool Enabled = true;
        internal static float MaxDamageBonus = 1f;
        internal static float TierWeight = 0.25f;
        internal static float XpPerHit = 1f;

        /// <summary>Skill usada pelo bônus de mineração.</summary>
        internal static Skills.SkillType Skill;

        private static Player Local => Player.m_localPlayer;

        /// <summary>
        /// At factor 1 the chance is 0.1 + 0.05 = 0.15; at 0.5 it is 0.05 + 0.00625 ≈ 0.056.
        /// </summary>
        internal static float OneShotChance(float factor) { return factor * 0.1f + factor * factor * factor * 0.05f; }

        /// <summary>
        /// Only hits by the local player that carry pickaxe damage and meet the tool tier change.
        /// Example: factor 0.5, tier 2 and the defaults give 1 + 0.5 * 1 * (1 + 0.5) = 1.75 times
        /// the damage.
        /// </summary>
        private static void Boost(HitData hit, int minToolTier, bool supportsRadius)
        {
            if (!Enabled || hit == null || Local == null || !ReferenceEquals(hit.GetAttacker(), Local)) return;
            if (hit.m_damage.m_pickaxe <= 0f) return;
            if (!hit.CheckToolTier(minToolTier, false)) return;

            float factor = Local.GetSkillFactor(Skill);
            hit.m_damage.m_pickaxe *= 1f + factor * MaxDamageBonus * (1f + hit.m_toolTier * TierWeight);

            if (UnityEngine.Random.value < OneShotChance(factor))
            {
                hit.m_damage.m_pickaxe *= 1000f;
                // The caller says whether widening the radius to at least 8 applies; only the
                // MineRock5 hook enables it.
                if (supportsRadius) hit.m_radius = Mathf.Max(hit.m_radius, 8f);
                Local.Message(MessageHud.MessageType.TopLeft, "Vein shattered!");
            }

            Local.RaiseSkill(Skill, XpPerHit);
            Strength.Effort();
        }

        [HarmonyPatch(typeof(MineRock5), "Damage")]
        [HarmonyPrefix]
        private static void Rock5(MineRock5 __instance, HitData __0) => Safe(() => Boost(__0, __instance.m_minToolTier, true));

        [HarmonyPatch(typeof(MineRock), "Damage")]
        [HarmonyPrefix]
        private static void Rock(MineRock __instance, HitData __0) => Safe(() => Boost(__0, __instance.m_minToolTier, false));

        /// <summary>
        /// Keeps an exception in the bonus from escaping the patched Damage call.
        /// </summary>
        private static void Safe(Action a)
        {
            try { a(); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha no bônus de mineração: " + ex.Message); }
        }
    }
}
