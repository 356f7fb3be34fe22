/*
 * Adjusts equipping for the local player around the swim timer. Around Humanoid.EquipItem a prefix
 * raises the private swim timer and a finalizer puts it back, and around UpdateEquipment a flag
 * lets the HideHandItems prefix skip hiding for the local player.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    internal static class Swim
    {
        internal static bool Enabled = true;

        private static readonly AccessTools.FieldRef<Character, float> SwimTimer =
            AccessTools.FieldRefAccess<Character, float>("m_swimTimer");

        private static bool inEquipmentUpdate;
        private static float savedTimer;
        private static bool timerHeld;

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        [HarmonyPrefix]
        private static void AllowEquipInWater(Humanoid __instance)
        {
            // Cleared first so a call that returns early never restores a value saved by an
            // earlier call.
            timerHeld = false;
            try
            {
                if (!Enabled || __instance != Player.m_localPlayer) return;
                // Only a timer under 0.5 is changed; its value is saved and it is set to 1 for the
                // duration of the call.
                if (SwimTimer(__instance) >= 0.5f) return;

                savedTimer = SwimTimer(__instance);
                SwimTimer(__instance) = 1f;
                timerHeld = true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao permitir equipar na água: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        [HarmonyFinalizer]
        private static void RestoreSwimTimer(Humanoid __instance)
        {
            // As a finalizer this also runs when EquipItem throws, so the timer is not left at 1.
            if (!timerHeld) return;
            timerHeld = false;
            try { SwimTimer(__instance) = savedTimer; } catch { }
        }

        [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
        [HarmonyPrefix]
        private static void OpenWindow()
        {
            inEquipmentUpdate = Enabled;
        }

        [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
        [HarmonyPostfix]
        private static void CloseWindow()
        {
            inEquipmentUpdate = false;
        }

        [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
        [HarmonyPrefix]
        private static bool KeepInHand(Humanoid __instance, ref bool __result)
        {
            try
            {
                if (!inEquipmentUpdate || !Enabled)                return true;
                if (__instance != Player.m_localPlayer)            return true;

                // Returning false skips the original method and reports that nothing was hidden.
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao manter o item na mão: " + e.Message);
                return true;
            }
        }
    }
}
