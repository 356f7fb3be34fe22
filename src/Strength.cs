/*
 * Adds a configurable skill that raises carry capacity. Tick grants experience once per second of
 * moving while carrying at least LoadThreshold of the maximum weight, Effort grants a fixed amount
 * per call, and the GetMaxCarryWeight postfix multiplies the local player's limit by the skill
 * factor.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    internal static class Strength
    {
        internal static Skills.SkillType Skill;
        internal static float MaxBonus = 1f;
        internal static float XpPerEffort = 0.5f;
        internal static float XpPerSecond = 0.5f;
        internal static float LoadThreshold = 0.75f;
        internal static bool Enabled = true;

        private static float loadTimer;

        private static Player Local { get { return Player.m_localPlayer; } }

        internal static bool IsEffortSkill(Skills.SkillType t)
        {
            switch (t)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Jump:
                case Skills.SkillType.Run:
                    return true;
                default:
                    return false;
            }
        }

        internal static void Effort()
        {
            if (!Enabled || Local == null) return;
            Local.RaiseSkill(Skill, XpPerEffort);
        }

        internal static void Tick(float dt)
        {
            try
            {
                Player p = Local;
                if (!Enabled || p == null) return;

                float max = p.GetMaxCarryWeight();
                if (max <= 0f) return;
                // Max already includes this skill's bonus, since the postfix below applies to this
                // call. Example: with a limit of 300 and threshold 0.75, experience needs at least
                // 225 weight and a speed of at least 0.5.
                if (p.GetInventory().GetTotalWeight() < max * LoadThreshold) return;
                if (p.GetVelocity().magnitude < 0.5f) return;

                // Progress is kept when a check above fails, so the second accumulates across
                // interrupted movement.
                loadTimer += dt;
                if (loadTimer < 1f) return;
                loadTimer = 0f;

                p.RaiseSkill(Skill, XpPerSecond);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no XP de força: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        [HarmonyPostfix]
        private static void Carry(Player __instance, ref float __result)
        {
            try
            {
                if (!Enabled || Local == null || __instance != Local) return;
                // Only the local player gets the bonus; with a skill factor of 0.5 and MaxBonus 1
                // the limit is multiplied by 1.5.
                __result *= 1f + Local.GetSkillFactor(Skill) * MaxBonus;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no bônus de peso: " + e.Message);
            }
        }
    }
}
