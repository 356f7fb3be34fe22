/*
 * Lets the blast furnace smelt what the plain smelter smelts, and runs those ores faster and on
 * less fuel. When the prefab scene wakes, the smelter's conversions are copied into the furnace's
 * list wherever the furnace lacks that input, and every smelter input name is kept in a shared
 * set. Around each UpdateSmelter call on a furnace, a prefix scales the time and fuel per product
 * when the queued ore is in that set. A finalizer then puts the saved values back, so the fields
 * stay changed only for that one update.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DalriTia
{
    internal static class BlastFurnace
    {
        internal static bool Enabled = true;
        internal static float Efficiency = 0.5f;

        private const string Furnace = "blastfurnace";
        private const string SmelterPrefab = "smelter";

        /// <summary>
        /// Holds the inputs of the plain smelter, including ones the furnace already knew; Cheaper
        /// discounts only these. The set is rebuilt on each scene wake.
        /// </summary>
        private static readonly HashSet<string> borrowed = new HashSet<string>();
        private static readonly Func<Smelter, string> QueuedOre = AccessTools.MethodDelegate<Func<Smelter, string>>(
            AccessTools.Method(typeof(Smelter), "GetQueuedOre"));

        /// <summary>
        /// Holds values between the prefix and the finalizer. The default has active set to false,
        /// which tells the finalizer there is nothing to restore.
        /// </summary>
        internal struct Saved
        {
            internal bool active;
            internal float seconds;
            internal int fuel;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void Teach(ZNetScene __instance)
        {
            try
            {
                if (!Enabled || __instance == null) return;
                Smelter furnace = Component(__instance, Furnace);
                Smelter smelter = Component(__instance, SmelterPrefab);
                if (furnace == null || smelter == null) return;

                borrowed.Clear();
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                {
                    if (conversion?.m_from != null && conversion.m_to != null)
                        borrowed.Add(conversion.m_from.gameObject.name);
                }

                HashSet<string> known = new HashSet<string>();
                foreach (Smelter.ItemConversion conversion in furnace.m_conversion)
                {
                    if (conversion?.m_from != null)
                        known.Add(conversion.m_from.gameObject.name);
                }

                int added = 0;
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                {
                    if (conversion?.m_from == null || conversion.m_to == null) continue;
                    if (!known.Add(conversion.m_from.gameObject.name)) continue;
                    // The smelter's own conversion object is added, so both prefabs share that
                    // entry.
                    furnace.m_conversion.Add(conversion);
                    added++;
                }
                Debug.Log("[QOL TORDETOR] [BlastFurnace] minérios com desconto: " + borrowed.Count
                    + ", receitas novas: " + added);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao ensinar o alto-forno: " + e.Message);
            }
        }

        private static Smelter Component(ZNetScene scene, string prefabName)
        {
            GameObject prefab = scene.GetPrefab(prefabName);
            return prefab != null ? prefab.GetComponent<Smelter>() : null;
        }

        [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        [HarmonyPrefix]
        private static void Cheaper(Smelter __instance, out Saved __state)
        {
            __state = default(Saved);
            try
            {
                // An efficiency of 0 or less, or of 1 or more, leaves the furnace as it is.
                if (!Enabled || Efficiency <= 0f || Efficiency >= 1f || __instance == null) return;
                if (borrowed.Count == 0) return;
                if (Utils.GetPrefabName(__instance.gameObject) != Furnace) return;
                if (!borrowed.Contains(QueuedOre(__instance))) return;
                __state.active = true;
                __state.seconds = __instance.m_secPerProduct;
                __state.fuel = __instance.m_fuelPerProduct;
                // With 30 seconds and 2 fuel per product and an efficiency of 0.5, this update
                // uses 15 seconds and 1 fuel. Fuel never drops below 1, so a cost of 1 stays 1.
                __instance.m_secPerProduct *= Efficiency;
                __instance.m_fuelPerProduct = Mathf.Max(1, Mathf.RoundToInt(__state.fuel * Efficiency));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no desconto do alto-forno: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        [HarmonyFinalizer]
        private static void Restore(Smelter __instance, Saved __state)
        {
            if (!__state.active || __instance == null) return;
            __instance.m_secPerProduct = __state.seconds;
            __instance.m_fuelPerProduct = __state.fuel;
        }
    }
}
