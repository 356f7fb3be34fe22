/*
 * Lifts the portal restriction on carried items and hides its signs. The IsTeleportable postfix
 * turns a refusal into approval unless an item has a tool tier of 1000 or more, the InventoryGrid
 * postfix disables each cell's no-teleport icon after every GUI update, and the tooltip postfix
 * removes the no-teleport line from item tooltips.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    internal static class Teleport
    {
        internal static bool Enabled = true;

        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> ElementsRef =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        /// <summary>
        /// Must match the tooltip text exactly, leading newline included, or the Replace below
        /// finds nothing.
        /// </summary>
        private const string NoTeleportLine = "\n<color=orange>$item_noteleport</color>";

        [HarmonyPatch(typeof(Inventory), "IsTeleportable")]
        [HarmonyPostfix]
        private static void AllowAll(Inventory __instance, ref bool __result)
        {
            try
            {
                // An inventory already allowed is left alone, so the item loop runs only on a
                // refusal.
                if (!Enabled || __result) return;

                foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                {
                    // A single such item keeps the whole inventory blocked.
                    if (item.m_shared.m_toolTier >= 1000) return;
                }

                __result = true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha na liberação do portal: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        [HarmonyPostfix]
        private static void HideCellIcon(InventoryGrid __instance)
        {
            try
            {
                if (!Enabled) return;

                List<InventoryElement> elements = ElementsRef(__instance);
                if (elements == null) return;

                foreach (InventoryElement e in elements)
                {
                    if (e != null && e.m_noteleport != null) e.m_noteleport.enabled = false;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao esconder o ícone de teleporte: " + e.Message);
            }
        }

        /// <summary>
        /// The type list selects the six-parameter overload of GetTooltip.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        private static void CleanTooltip(ref string __result)
        {
            try
            {
                if (!Enabled || string.IsNullOrEmpty(__result)) return;

                if (__result.Contains(NoTeleportLine))
                {
                    __result = __result.Replace(NoTeleportLine, "");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao limpar o tooltip: " + e.Message);
            }
        }
    }
}
