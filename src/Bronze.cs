/*
 * Sets the output count of each recipe whose item is named Bronze to the sum of its ingredient
 * amounts times Ratio. It runs after ObjectDB wakes and after it copies another database, so the
 * amounts are set again whenever the item database is rebuilt.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace DalriTia
{
    internal static class Bronze
    {
        internal static bool Enabled = true;
        internal static float Ratio = 1f;

        private const string Item = "Bronze";

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        private static void OnDbAwake(ObjectDB __instance) => Rebalance(__instance);

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        private static void OnDbCopied(ObjectDB __instance) => Rebalance(__instance);

        private static void Rebalance(ObjectDB db)
        {
            try
            {
                if (!Enabled || db?.m_recipes == null) return;
                foreach (Recipe recipe in db.m_recipes)
                {
                    if (recipe?.m_item == null || recipe.m_item.gameObject.name != Item) continue;
                    if (recipe.m_resources == null || recipe.m_resources.Length == 0) continue;
                    // Only requirements that have an item are counted. With 2 copper and 1 tin and
                    // a ratio of 1, the recipe yields 3, and the result is never below 1.
                    int input = 0;
                    foreach (Piece.Requirement requirement in recipe.m_resources)
                    {
                        if (requirement?.m_resItem != null) input += requirement.m_amount;
                    }
                    if (input <= 0) continue;
                    int output = Mathf.Max(1, Mathf.RoundToInt(input * Ratio));
                    // An equal amount is skipped, so running twice changes nothing and logs
                    // nothing.
                    if (recipe.m_amount == output) continue;
                    Debug.Log(string.Format("[QOL TORDETOR] bronze: {0} de entrada passa a render {1} (era {2})",
                        input, output, recipe.m_amount));
                    recipe.m_amount = output;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao ajustar o bronze: " + e.Message);
            }
        }
    }
}
