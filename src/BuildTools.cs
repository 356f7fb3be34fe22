/*
 * Takes the stamina and durability costs out of building for the local player, each behind its own
 * switch.
 */
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    internal static class BuildTools
    {
        internal static bool NoStamina = true;
        internal static bool NoDurability = true;
        internal static bool NoMoveStamina = true;

        private static bool IsLocal(Player p) => p != null && p == Player.m_localPlayer;

        [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
        [HarmonyPrefix]
        private static bool FreeWhileBuilding(Player __instance)
        {
            // Returning false skips UseStamina entirely, so while the local player is in place
            // mode no stamina is spent at all, not only for moving.
            if (!NoMoveStamina || !IsLocal(__instance) || !__instance.InPlaceMode()) return true;
            return false;
        }

        [HarmonyPatch(typeof(Player), "GetBuildStamina")]
        [HarmonyPostfix]
        private static void NoBuildStamina(Player __instance, ref float __result)
        { if (NoStamina && IsLocal(__instance)) __result = 0f; }

        [HarmonyPatch(typeof(Player), "GetPlaceDurability")]
        [HarmonyPostfix]
        private static void NoPlaceWear(Player __instance, ref float __result)
        { if (NoDurability && IsLocal(__instance)) __result = 0f; }

        [HarmonyPatch(typeof(Player), "Repair")]
        [HarmonyPrefix]
        private static void KeepWear(ItemDrop.ItemData __0, out float __state)
        { __state = __0 != null ? __0.m_durability : -1f; }

        [HarmonyPatch(typeof(Player), "Repair")]
        [HarmonyPostfix]
        private static void RestoreWear(Player __instance, ItemDrop.ItemData __0, float __state)
        { if (NoDurability && __state >= 0f && __0 != null && IsLocal(__instance)) __0.m_durability = __state; }
    }
}
