using HarmonyLib;

namespace DalriTia
{
    /// <summary>
    /// Placas só abrem com Shift+E, a interação alternativa do jogo; o E sozinho não faz nada.
    /// </summary>
    internal static class Signs
    {
        internal static bool Enabled = true;

        [HarmonyPatch(typeof(Sign), "Interact")]
        [HarmonyPrefix]
        private static bool ShiftOnly(bool alt, ref bool __result)
        {
            if (!Enabled || alt) return true;
            // Skips the game's Interact and reports that nothing happened.
            __result = false;
            return false;
        }
    }
}
