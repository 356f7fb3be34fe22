/*
 * Raises the local player's chop damage on trees and logs. Both Damage prefixes route into Boost
 * through Safe, so an exception is logged as a warning rather than thrown into the game's Damage
 * call. Boost scales chop damage by skill factor and the hit's tool tier, may multiply it again
 * for a one-strike fell, and then grants skill XP.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    /// <summary>
    /// Bônus no dano dos machados em árvores e toras e chance de derrubar num golpe só.
    /// </summary>
    internal static class Woodcutting
    {
        internal static bool Enabled = true;
        internal static float MaxDamageBonus = 1f;
        internal static float TierWeight = 0.25f;
        internal static float XpPerHit = 1f;

        /// <summary>Skill usada pelo bônus de lenhador.</summary>
        internal static Skills.SkillType Skill;

        private static Player Local => Player.m_localPlayer;

        /// <summary>
        /// The Mining rule on chop damage: at factor 0.5 with tier 2, 10 chop becomes 17.5.
        /// </summary>
        private static void Boost(HitData hit, int minToolTier)
        {
            if (!Enabled || hit == null || Local == null || !ReferenceEquals(hit.GetAttacker(), Local)) return;
            if (hit.m_damage.m_chop <= 0f) return;
            // Hits whose tool tier is below the target's minimum get no bonus, no XP and no
            // one-strike roll.
            if (!hit.CheckToolTier(minToolTier, false)) return;

            float factor = Local.GetSkillFactor(Skill);
            hit.m_damage.m_chop *= 1f + factor * MaxDamageBonus * (1f + hit.m_toolTier * TierWeight);

            if (UnityEngine.Random.value < Mining.OneShotChance(factor))
            {
                // This 1000-fold multiplier is what turns the hit into the one-strike fell.
                hit.m_damage.m_chop *= 1000f;
                Local.Message(MessageHud.MessageType.TopLeft, "Felled in one strike!");
            }

            // XP is given once for each qualifying hit, whether or not the one-strike roll
            // succeeded.
            Local.RaiseSkill(Skill, XpPerHit);
            Strength.Effort();
        }

        [HarmonyPatch(typeof(TreeBase), "Damage")]
        [HarmonyPrefix]
        private static void Tree(TreeBase __instance, HitData __0) => Safe(() => Boost(__0, __instance.m_minToolTier));

        [HarmonyPatch(typeof(TreeLog), "Damage")]
        [HarmonyPrefix]
        private static void Log(TreeLog __instance, HitData __0) => Safe(() => Boost(__0, __instance.m_minToolTier));

        private static void Safe(Action a)
        {
            try { a(); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha no bônus de lenhador: " + ex.Message); }
        }
    }
}
