using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    // On waking, the rested buff lasts a number of minutes per comfort level.
    // Only the buff this player carries is written, never the game's
    // definition asset.
    internal static class Rested
    {
        internal static bool Enabled = true;
        // Minutes a bed is worth per comfort level
        internal static float MinutesPerLevel = 10f;

        // Runs when sleeping ends.
        [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
        [HarmonyPostfix]
        private static void OnWake(Player __instance, bool __0)
        {
            try
            {
                // __0 is the new sleeping state; only false, waking up, goes on.
                if (!Enabled || __0 || __instance != Player.m_localPlayer) return;
                // At least one comfort level counts.
                int level = Mathf.Max(1, __instance.GetComfortLevel());
                SEMan man = __instance.GetSEMan();
                StatusEffect buff = man?.GetStatusEffect(SEMan.s_statusEffectRested);
                // Sets the remaining time in seconds: comfort 5 at 10 minutes gives 3000.
                if (buff != null) buff.m_ttl = level * MinutesPerLevel * 60f;
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no descanso: " + ex.Message);
            }
        }

    }
}
