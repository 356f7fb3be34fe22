/*
 * Scales a ship's sail force by how many players are aboard: a Harmony postfix on
 * Ship.GetSailForce reads the ship's private player list and multiplies the returned force vector.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    internal static class Sailing
    {
        internal static bool Enabled  = true;
        internal static float PerPlayer = 0.25f;

        private static readonly AccessTools.FieldRef<Ship, List<Player>> Crew =
            AccessTools.FieldRefAccess<Ship, List<Player>>("m_players");

        [HarmonyPatch(typeof(Ship), "GetSailForce")]
        [HarmonyPostfix]
        private static void Crewed(Ship __instance, ref Vector3 __result)
        {
            try
            {
                if (!Enabled || PerPlayer <= 0f || __instance == null) return;

                List<Player> crew = Crew(__instance);
                if (crew == null || crew.Count == 0) return;

                // Each player adds PerPlayer to the factor; with 0.25 and three players aboard the
                // force is multiplied by 1.75.
                __result *= 1f + PerPlayer * crew.Count;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha na velocidade do barco: " + e.Message);
            }
        }
    }
}
