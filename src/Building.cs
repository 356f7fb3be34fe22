/*
 * Makes every building material stronger by scaling the support values that WearNTear gets from
 * GetMaterialProperties.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace DalriTia
{
    internal static class Building
    {
        internal static bool Enabled = true;
        internal static float Multiplier = 3f;

        [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
        [HarmonyPostfix]
        private static void Reinforce(ref float maxSupport, ref float horizontalLoss, ref float verticalLoss)
        {
            try
            {
                if (!Enabled || Multiplier <= 0f) return;
                // With a multiplier of 3, a maximum support of 100 becomes 300 and a loss of 0.3
                // becomes 0.1.
                maxSupport *= Multiplier;
                horizontalLoss /= Multiplier;
                verticalLoss /= Multiplier;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no limite de construção: " + e.Message);
            }
        }
    }
}
