using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    /// <summary>
    /// Pula o vídeo que toca ao abrir o jogo.
    /// </summary>
    internal static class Intro
    {
        internal static bool Enabled = true;

        /// <summary>Returning false keeps the splash from starting its video.</summary>
        [HarmonyPatch(typeof(SplashVideo), "Awake")]
        [HarmonyPrefix]
        private static bool Skip()
        {
            if (!Enabled) return true;
            Debug.Log("[QOL TORDETOR] vídeo de abertura pulado");
            return false;
        }
    }
}
