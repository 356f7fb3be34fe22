using HarmonyLib;

namespace DalriTia
{
    /// <summary>
    /// Ter mod instalado não desliga mais os achievements; trapaça de verdade continua
    /// bloqueando.
    /// </summary>
    internal static class KeepAchievements
    {
        internal static bool Enabled = true;

        /// <summary>Only the modded check is answered; the cheat check stays the game's.</summary>
        [HarmonyPatch(typeof(Achievements), "IsModded")]
        [HarmonyPostfix]
        private static void NotModded(ref bool __result)
        {
            if (Enabled) __result = false;
        }
    }
}
