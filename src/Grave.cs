using System;
using HarmonyLib;

namespace DalriTia;

/// <summary>Grave options: the tombstone's box is made large enough for the
/// mod's grid, and with <see cref="KeepInventory"/> on no tombstone is created
/// at all, so the items stay in the inventory.</summary>
internal static class Grave
{
    internal static bool Enabled = true;
    /// <summary>
    /// Off by default, so tombstones are created as usual.
    /// </summary>
    internal static bool KeepInventory;

    /// <summary>A tombstone's container gets at least the mod's grid width and
    /// the rows up to and including the reserved one.</summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    [HarmonyPrefix]
    private static void Enlarge(Container __instance)
    {
        try
        {
            if (!Enabled || __instance == null)
                return;
            // Containers without a TombStone are left as they are.
            if (__instance.GetComponent<TombStone>() == null)
                return;
            // A grave's box keeps at least the rows the grid uses (Row + 1).
            if (__instance.m_width < Equipment.Width)
                __instance.m_width = Equipment.Width;
            // Only ever raised. With Row 4, the height is at least 5.
            if (__instance.m_height < Equipment.Row + 1)
                __instance.m_height = Equipment.Row + 1;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha ao dimensionar a lápide: " + e.Message);
        }
    }

    /// <summary>Returning false skips the game's tombstone creation, so the
    /// items are not moved out of the inventory.</summary>
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    [HarmonyPrefix]
    private static bool KeepEverything() => !KeepInventory;
}
