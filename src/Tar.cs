/*
 * Two postfixes make dropped items and floating objects report that they are not in tar while
 * Enabled is set.
 */
using HarmonyLib;

namespace DalriTia
{
    internal static class Tar
    {
        internal static bool Enabled = true;

        [HarmonyPatch(typeof(ItemDrop), "InTar")]
        [HarmonyPostfix]
        private static void Items(ref bool __result)
        {
            if (Enabled) __result = false;
        }

        [HarmonyPatch(typeof(Floating), "IsInTar")]
        [HarmonyPostfix]
        private static void Floats(ref bool __result)
        {
            if (Enabled) __result = false;
        }
    }
}
