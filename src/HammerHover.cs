using HarmonyLib;

namespace DalriTia
{
    /// <summary>
    /// Com martelo, enxada ou cultivador na mão, o jogador ainda mira e usa objetos como sem a
    /// ferramenta.
    /// </summary>
    internal static class HammerHover
    {
        internal static bool Enabled = true;

        /// <summary>
        /// Open only while the local player hovers or interacts. Inside it the game's place-mode
        /// check reads false, so those two act as with empty hands; building is untouched.
        /// </summary>
        private static bool window;

        [HarmonyPatch(typeof(Player), "UpdateHover")]
        [HarmonyPrefix]
        private static void OpenHover(Player __instance) => window = Enabled && __instance == Player.m_localPlayer;

        [HarmonyPatch(typeof(Player), "UpdateHover")]
        [HarmonyFinalizer]
        private static void CloseHover() => window = false;

        [HarmonyPatch(typeof(Player), "Interact")]
        [HarmonyPrefix]
        private static void OpenInteract(Player __instance) => window = Enabled && __instance == Player.m_localPlayer;

        [HarmonyPatch(typeof(Player), "Interact")]
        [HarmonyFinalizer]
        private static void CloseInteract() => window = false;

        [HarmonyPatch(typeof(Player), "InPlaceMode")]
        [HarmonyPostfix]
        private static void NotPlacing(ref bool __result)
        {
            if (window) __result = false;
        }
    }
}
