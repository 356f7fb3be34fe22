using HarmonyLib;

namespace DalriTia;

/// <summary>Never-empty fuel on every fire while the setting is on: each
/// fireplace update sets the game's own m_infiniteFuel flag.</summary>
internal static class Fires
{
    internal static bool Enabled = true;

    [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
    [HarmonyPrefix]
    private static void NeverRunOut(Fireplace __instance)
    {
        try
        {
            // Nothing here sets the flag back to false. Fires updated while the setting was on
            // keep infinite fuel after it is turned off.
            if (Enabled && __instance != null)
                __instance.m_infiniteFuel = true;
        }
        catch (System.Exception e)
        {
            UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha no combustível infinito: " + e.Message);
        }
    }
}
