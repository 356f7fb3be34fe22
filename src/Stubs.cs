/*
 * Lowers the health of tree stumps once the prefab list is loaded: the ZNetScene.Awake postfix
 * follows each prefab with a TreeBase to its stump prefab and caps that stump's Destructible
 * health at Health.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    internal static class Stubs
    {
        internal static bool  Enabled = true;
        internal static float Health  = 1f;

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void Weaken(ZNetScene __instance)
        {
            try
            {
                if (!Enabled || __instance == null) return;

                int fixedCount = 0;
                // The prefabs themselves are edited, so objects spawned from them afterwards carry
                // the lowered value.
                foreach (GameObject prefab in __instance.m_prefabs)
                {
                    if (prefab == null) continue;
                    TreeBase tree = prefab.GetComponent<TreeBase>();
                    if (tree == null || tree.m_stubPrefab == null) continue;

                    Destructible destructible = tree.m_stubPrefab.GetComponent<Destructible>();
                    if (destructible == null) continue;

                    // Only values above the cap change, so stumps that are already weaker keep
                    // their health and are not counted.
                    if (destructible.m_health > Health)
                    {
                        destructible.m_health = Health;
                        fixedCount++;
                    }
                }
                Debug.Log("[QOL TORDETOR] [Stubs] tocos enfraquecidos: " + fixedCount);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao enfraquecer os tocos: " + e.Message);
            }
        }
    }
}
