using System;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    // Makes fabricating come easier the more you do it. The discount never takes a cost
    // below 1.
    //
    // Three things:
    //  1. Discount - what a recipe or a build asks for drops a little with each level of the
    //     skill, up to MaxDiscount.
    //  2. Speed - the time a bench recipe takes shortens with the skill, up to MaxTimeCut.
    //  3. Experience - each craft and each build stamina read raises the skill by XpPerCraft.
    internal static class Crafting
    {
        internal static float MaxDiscount = 0.25f;
        internal static float MaxTimeCut = 0.5f;
        internal static float XpPerCraft = 0.2f;
        internal static Skills.SkillType Skill;
        internal static bool Enabled = true;

        private static Player Local { get { return Player.m_localPlayer; } }

        // Every amount read through Piece.Requirement.GetAmount() is lowered by the skill,
        // never below 1.
        [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        [HarmonyPostfix]
        private static void Discount(ref int __result)
        {
            try
            {
                // Costs of 1 or less are left alone, so a 1 stays 1 and a 0 stays 0.
                if (!Enabled || __result <= 1 || Local == null) return;
                // At skill factor 0.5 with MaxDiscount 0.25, factor = 0.875, so a cost of 10
                // becomes 8.75, which rounds to 9.
                float factor = 1f - Local.GetSkillFactor(Skill) * MaxDiscount;
                __result = Round(__result * factor);
            }
            catch (Exception err)
            {
                Debug.LogWarning("[DALRITIA] falha no desconto de criação: " + err.Message);
            }
        }

        // The same discount, applied to an amount that has already been read.
        private static int Discounted(int amount)
        {
            if (amount <= 1 || Local == null)
            {
                return amount;
            }
            float factor = 1f - Local.GetSkillFactor(Skill) * MaxDiscount;
            return Round(amount * factor);
        }

        // Whether a piece can be built is checked against `piece.m_resources`. The amounts
        // are lowered around the check and put straight back afterwards. Finalized, not
        // postfixed, so a check that throws inside the game's own code still has them put back.
        private static Piece.Requirement[] lowered;
        private static int[] originalAmounts;

        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPrefix]
        private static void DiscountBuildCheck(Player __instance, Piece piece, Player.RequirementMode mode)
        {
            // Cleared first, so when this prefix returns early the finalizer restores nothing.
            lowered = null;
            try
            {
                if (!Enabled || __instance != Local || mode != Player.RequirementMode.CanBuild) return;
                Piece.Requirement[] resources = piece != null ? piece.m_resources : null;
                if (resources == null || resources.Length == 0) return;
                lowered = resources;
                // Saves each amount in the same order, so the finalizer can put it back by index.
                originalAmounts = new int[resources.Length];
                for (int i = 0; i < resources.Length; i++)
                {
                    originalAmounts[i] = resources[i].m_amount;
                    // Discounts the raw field, since the check reads `m_resources` directly.
                    resources[i].m_amount = Discounted(resources[i].m_amount);
                }
            }
            catch (Exception err)
            {
                lowered = null;
                Debug.LogWarning("[DALRITIA] falha no desconto da checagem de construção: " + err.Message);
            }
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyFinalizer]
        private static void RestoreBuildCheck()
        {
            // Taken and cleared before restoring, so the same array is never put back twice.
            Piece.Requirement[] resources = lowered;
            lowered = null;
            if (resources == null) return;
            // Stops at the shorter of the two arrays.
            for (int i = 0; i < resources.Length && i < originalAmounts.Length; i++)
            {
                resources[i].m_amount = originalAmounts[i];
            }
        }

        private static int Round(float value)
        {
            // Rounds half up with a floor of 1: 1.5 becomes 2, 2.25 becomes 2, 0.4 becomes 1.
            return Mathf.Max(1, Mathf.FloorToInt(value + 0.5f));
        }

        private static void Gain()
        {
            if (!Enabled || Local == null) return;
            Local.RaiseSkill(Skill, XpPerCraft);
        }

        // The recipe panel's time step is stretched by the skill, so the craft timer fills
        // sooner.
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        [HarmonyPrefix]
        private static void Faster(ref float dt)
        {
            try
            {
                if (!Enabled || MaxTimeCut <= 0f || Local == null) return;
                // With MaxTimeCut 0.5 at skill factor 1, factor = 0.5, so dt doubles and the timer
                // fills in half the time.
                float factor = 1f - Local.GetSkillFactor(Skill) * Mathf.Clamp01(MaxTimeCut);
                // Near a full cut the factor nears 0. Below 0.05 dt is left as is rather than
                // divided by almost nothing.
                if (factor > 0.05f) dt = dt / factor;
            }
            catch (Exception err)
            {
                Debug.LogWarning("[DALRITIA] falha na pressa da bancada: " + err.Message);
            }
        }

        // Each craft done by the local player raises the skill.
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPostfix]
        private static void CraftXp(Player player)
        {
            try
            {
                // Only the local player's crafts raise the skill.
                if (player == Local) Gain();
            }
            catch (Exception err)
            {
                Debug.LogWarning("[DALRITIA] falha no XP de criação: " + err.Message);
            }
        }

        // Each time the local player's build stamina is read, the skill is raised.
        [HarmonyPatch(typeof(Player), "GetBuildStamina")]
        [HarmonyPostfix]
        private static void HammerXp(Player __instance)
        {
            try
            {
                if (__instance == Local) Gain();
            }
            catch (Exception err)
            {
                Debug.LogWarning("[DALRITIA] falha no XP de martelo: " + err.Message);
            }
        }
    }
}
