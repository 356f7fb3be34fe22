/*
 * Removes run, jump and swim stamina costs while FreeMovement is set: Tick saves a player's own
 * costs the first time it sees that player, then writes either zero or the saved values on every
 * call.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    internal static class Stamina
    {
        internal static bool FreeMovement = true;

        private static Player tracked;
        private static float run;
        private static float jump;
        private static float swimMin;
        private static float swimMax;

        internal static void Tick(Player p)
        {
            try
            {
                if (p == null)
                {
                    tracked = null;
                    return;
                }

                // Saving only when the player changes keeps the zeroed values from overwriting the
                // saved ones, so turning FreeMovement off brings back the real costs.
                if (p != tracked)
                {
                    tracked = p;
                    run = p.m_runStaminaDrain;
                    jump = p.m_jumpStaminaUsage;
                    swimMin = p.m_swimStaminaDrainMinSkill;
                    swimMax = p.m_swimStaminaDrainMaxSkill;
                }

                p.m_runStaminaDrain = FreeMovement ? 0f : run;
                p.m_jumpStaminaUsage = FreeMovement ? 0f : jump;
                p.m_swimStaminaDrainMinSkill = FreeMovement ? 0f : swimMin;
                p.m_swimStaminaDrainMaxSkill = FreeMovement ? 0f : swimMax;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha na stamina de movimento: " + e.Message);
            }
        }
    }
}
