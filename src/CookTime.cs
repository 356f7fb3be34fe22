/*
 * Adds the time left to hover text, reading progress from each object's network data. A cooking
 * station gets a line per filled slot: burnt, ready, or the time left from the matching
 * conversion's cook time. A fermenter gets one line from its stored start time. Lines are placed
 * before the first line beginning with "[", and Spell formats the seconds.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    // Puts the time left on the hover text of what is cooking in a fire pit and of what is fermenting in a barrel.
    internal static class CookTime
    {
        internal static bool Enabled = true;

        /// <summary>
        /// Values compared against each slot's stored slotstatus; a missing value reads as not
        /// done.
        /// </summary>
        private const int NotDone = 0;
        private const int Done = 1;
        private const int Burnt = 2;

        /// <summary>
        /// Private network views whose ZDOs hold slot contents, status and fermentation start.
        /// </summary>
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> CookView = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fermenter, ZNetView> BarrelView = AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");

        [HarmonyPatch(typeof(CookingStation), "GetHoverText")]
        [HarmonyPostfix]
        private static void CookingLeft(CookingStation __instance, ref string __result)
        {
            try
            {
                if (!Enabled || string.IsNullOrEmpty(__result) || __instance == null)
                    return;
                ZNetView view = CookView(__instance);
                if (view == null || !view.IsValid())
                    return;
                ZDO zdo = view.GetZDO();
                string lines = "";
                for (int slot = 0; slot < __instance.m_slots.Length; slot++)
                {
                    string item = zdo.GetString("slot" + slot, "");
                    if (string.IsNullOrEmpty(item))
                        continue;
                    int status = zdo.GetInt("slotstatus" + slot, NotDone);
                    string name = Name(item);
                    if (status == Burnt)
                    {
                        lines += "\n" + name + ": burnt";
                    }
                    else if (status == Done)
                    {
                        lines += "\n" + name + ": ready";
                    }
                    else
                    {
                        // A cooking slot with no matching conversion gets no line.
                        CookingStation.ItemConversion conversion = Conversion(__instance, item);
                        if (conversion != null)
                        {
                            // The slot's float holds seconds cooked so far; example: cook time 25
                            // with 10 done leaves 15, shown as 15s.
                            float left = conversion.m_cookTime - zdo.GetFloat("slot" + slot, 0f);
                            lines += "\n" + name + ": ready in " + Spell(left);
                        }
                    }
                }
                if (lines.Length > 0)
                    __result = Insert(__result, lines);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no tempo da fogueira: " + e.Message);
            }
        }

        /// <summary>
        /// The start time is stored as DateTime ticks and measured against network time. Nothing is
        /// added when there is no start or when fermentation is over. Example: duration 2400 with
        /// 600 seconds elapsed shows 30m.
        /// </summary>
        [HarmonyPatch(typeof(Fermenter), "GetHoverText")]
        [HarmonyPostfix]
        private static void FermentingLeft(Fermenter __instance, ref string __result)
        {
            try
            {
                if (!Enabled || string.IsNullOrEmpty(__result) || __instance == null)
                    return;
                if (ZNet.instance == null)
                    return;
                ZNetView view = BarrelView(__instance);
                if (view == null || !view.IsValid())
                    return;
                long start = view.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
                if (start == 0L)
                    return;
                double elapsed = (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
                float left = __instance.m_fermentationDuration - (float)elapsed;
                if (left <= 0f)
                    return;
                __result = Insert(__result, "\nReady in " + Spell(left));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no tempo do fermentador: " + e.Message);
            }
        }

        /// <summary>
        /// Puts the new lines before the first line that begins with "[", so they sit above those
        /// lines; with none, they are appended.
        /// </summary>
        private static string Insert(string hover, string lines)
        {
            int at = hover.IndexOf("\n[");
            if (at >= 0)
                return hover.Substring(0, at) + lines + hover.Substring(at);
            return hover + lines;
        }

        /// <summary>
        /// Matches on the prefab object name, the form stored in the slot.
        /// </summary>
        private static CookingStation.ItemConversion Conversion(CookingStation station, string itemName)
        {
            foreach (CookingStation.ItemConversion conversion in station.m_conversion)
            {
                if (conversion?.m_from != null && conversion.m_from.name == itemName)
                    return conversion;
            }
            return null;
        }

        /// <summary>
        /// Shows the item's localized name, falling back to the raw prefab name when no item prefab
        /// is found.
        /// </summary>
        private static string Name(string prefab)
        {
            GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
            if (drop == null)
                return prefab;
            return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// Rounds up to whole seconds and shows at most two units. 3725.2 becomes 3726, shown as 1h
        /// 2m; 90 shows 1m 30s; 120 shows 2m; a negative value shows 0s.
        /// </summary>
        private static string Spell(float seconds)
        {
            int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
            int hours = total / 3600;
            int minutes = total % 3600 / 60;
            int secs = total % 60;
            if (hours > 0)
                return minutes <= 0 ? hours + "h" : hours + "h " + minutes + "m";
            if (minutes > 0)
                return secs <= 0 ? minutes + "m" : minutes + "m " + secs + "s";
            return secs + "s";
        }
    }
}
