using HarmonyLib;
using UnityEngine;

namespace DalriTia;

/// <summary>Exploration progress probe: counts the map pixels the game newly
/// explores.</summary>
internal static class Exploration
{
    /// <summary>
    /// Only grows. Nothing here resets it.
    /// </summary>
    internal static int NewPixels;

    [HarmonyPatch(typeof(Minimap), "Explore", typeof(int), typeof(int))]
    [HarmonyPostfix]
    private static void Count(bool __result)
    {
        // Only calls that report a newly explored pixel count.
        if (__result)
            NewPixels++;
    }
}
