/*
 * Lets charcoal kilns burn more kinds of wood and gives each wood a weight counted in queue slots.
 * The weight list is parsed lazily into a shared dictionary. When the prefab scene wakes, each
 * smelter with a Coal output gets conversions for the listed woods and a larger load. When ore is
 * added, a prefix refuses or swaps an item that would not fit. After QueueOre, a postfix writes
 * extra copies into the networked queue, so one piece fills as many slots as it weighs.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DalriTia
{
    internal static class Charcoal
    {
        internal static bool Enabled = true;
        internal static int KilnCapacity = 100;
        internal static string WeightList =
            "Wood:1,RoundLog:5,FineWood:8,ElderBark:10,YggdrasilWood:15,Blackwood:20,Frostwood:25";

        /// <summary>
        /// These are delegates to private Smelter members, built once when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> NView =
            AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
        private static readonly Func<Smelter, int> QueueSize = AccessTools.MethodDelegate<Func<Smelter, int>>(
            AccessTools.Method(typeof(Smelter), "GetQueueSize"));
        private static readonly Func<Smelter, Inventory, ItemDrop.ItemData> FindCookable =
            AccessTools.MethodDelegate<Func<Smelter, Inventory, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Smelter), "FindCookableItem"));

        /// <summary>
        /// Holds the list text that was last parsed. Parse compares against it, so a changed
        /// setting is parsed again and an unchanged one reuses the dictionary.
        /// </summary>
        private static string parsedFrom;
        private static readonly Dictionary<string, int> weights = new Dictionary<string, int>();
        /// <summary>
        /// Holds the prefabs already warned about as too heavy. It is cleared on each new parse, so
        /// the warning can show again.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();
        private const string CoalName = "Coal";

        private static void Parse()
        {
            if (parsedFrom == WeightList) return;
            parsedFrom = WeightList;
            weights.Clear();
            warned.Clear();
            foreach (string entry in WeightList.Split(','))
            {
                string[] pair = entry.Split(':');
                // An entry must be name:weight with a positive whole number, or it is dropped. A
                // repeated name keeps its last weight.
                if (pair.Length == 2 && int.TryParse(pair[1].Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int w) && w > 0)
                    weights[pair[0].Trim()] = w;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void Prepare(ZNetScene __instance)
        {
            try
            {
                if (!Enabled || __instance == null) return;
                Parse();
                // Heaviest starts at 1. With the default list it becomes 25, so the load is at
                // least 25 even if the capacity setting is lower.
                int heaviest = 1;
                foreach (int w in weights.Values) if (w > heaviest) heaviest = w;

                foreach (GameObject prefab in __instance.m_prefabs)
                {
                    Smelter kiln = prefab != null ? prefab.GetComponent<Smelter>() : null;
                    if (kiln == null || kiln.m_conversion == null) continue;
                    ItemDrop coal = CoalFrom(kiln);
                    if (coal == null) continue;
                    int added = 0;
                    foreach (KeyValuePair<string, int> entry in weights)
                    {
                        // A wood the kiln already takes keeps its old conversion. A name with no
                        // ItemDrop prefab in the scene is skipped.
                        if (IsInput(kiln, entry.Key)) continue;
                        GameObject fromPrefab = __instance.GetPrefab(entry.Key);
                        ItemDrop from = fromPrefab != null ? fromPrefab.GetComponent<ItemDrop>() : null;
                        if (from == null) continue;
                        kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = coal });
                        added++;
                    }
                    int smaller = kiln.m_maxOre;
                    // The load only grows. A kiln with a maximum of 25 and a capacity of 100 ends
                    // at 100, and one already above both keeps its own value.
                    kiln.m_maxOre = Mathf.Max(smaller, Mathf.Max(KilnCapacity, heaviest));
                    Debug.Log("[QOL TORDETOR] [Charcoal] " + prefab.name + ": carga " + smaller
                        + " -> " + kiln.m_maxOre + ", madeiras novas: " + added);
                }
            }
            catch (Exception e) { Debug.LogWarning("[QOL TORDETOR] falha ao preparar o forno de carvão: " + e.Message); }
        }

        /// <summary>
        /// Returns the Coal item of the first complete conversion whose output prefab is named
        /// Coal. Null means the smelter is not treated as a kiln.
        /// </summary>
        private static ItemDrop CoalFrom(Smelter kiln)
        {
            foreach (Smelter.ItemConversion conversion in kiln.m_conversion)
            {
                if (conversion != null && conversion.m_from != null && conversion.m_to != null
                    && Utils.GetPrefabName(conversion.m_to.gameObject) == CoalName)
                    return conversion.m_to;
            }
            return null;
        }

        private static bool MakesCoal(Smelter smelter, string prefab)
        {
            foreach (Smelter.ItemConversion c in smelter.m_conversion)
            {
                if (c == null || c.m_from == null || c.m_to == null) continue;
                if (Utils.GetPrefabName(c.m_from.gameObject) != prefab) continue;
                return Utils.GetPrefabName(c.m_to.gameObject) == CoalName;
            }
            return false;
        }

        /// <summary>
        /// Gives the number of queue slots one piece takes: its listed weight when that is above 1
        /// and this smelter turns it into Coal, and 1 otherwise. Ores in other smelters therefore
        /// count as usual.
        /// </summary>
        internal static int Weight(Smelter smelter, string prefab)
        {
            if (!Enabled || smelter == null || string.IsNullOrEmpty(prefab)) return 1;
            Parse();
            if (!weights.TryGetValue(prefab, out int w) || w <= 1) return 1;
            if (!MakesCoal(smelter, prefab)) return 1;
            // A weight above the maximum load can never fit, since Fits compares against that
            // maximum.
            if (w > smelter.m_maxOre && warned.Add(prefab))
                Debug.LogWarning("[QOL TORDETOR] [Charcoal] " + prefab + " pesa " + w
                    + ", mas o forno só cabe " + smelter.m_maxOre + ": nunca vai entrar");
            return w;
        }

        /// <summary>
        /// With 90 slots queued and a maximum of 100, FineWood at 8 fits and Blackwood at 20 does
        /// not.
        /// </summary>
        internal static bool Fits(Smelter smelter, string prefab)
            => smelter != null && QueueSize(smelter) + Weight(smelter, prefab) <= smelter.m_maxOre;

        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        [HarmonyPrefix]
        private static bool OnlyWhatFits(Smelter __instance, Humanoid user, ref ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (!Enabled || __instance == null || user == null) return true;
                Inventory inv = user.GetInventory();
                bool chose = item != null;
                ItemDrop.ItemData pick = item ?? FindCookable(__instance, inv);
                string prefab = pick?.m_dropPrefab != null ? pick.m_dropPrefab.name : null;
                if (prefab == null) return true;
                if (Fits(__instance, prefab)) return true;
                // Only when the player did not choose an item is the heaviest fitting one put in
                // its place. A chosen item that does not fit is refused.
                if (!chose)
                {
                    ItemDrop.ItemData fit = BestFit(__instance, inv);
                    if (fit != null) { item = fit; return true; }
                }
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                // Setting the result and returning false skips OnAddOre and reports that nothing
                // was added.
                __result = false;
                return false;
            }
            catch (Exception e) { Debug.LogWarning("[QOL TORDETOR] falha ao conferir a carga do forno: " + e.Message); }
            return true;
        }

        internal static ItemDrop.ItemData BestFit(Smelter smelter, Inventory inv)
        {
            if (smelter == null || inv == null) return null;
            ItemDrop.ItemData best = null;
            int bestWeight = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                string p = it?.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                if (p == null || !IsInput(smelter, p) || !Fits(smelter, p)) continue;
                int w = Weight(smelter, p);
                // The heaviest item wins, and the first one found wins a tie. Since the bar starts
                // at 0, a weight-1 item is picked when nothing heavier fits.
                if (w <= bestWeight) continue;
                best = it;
                bestWeight = w;
            }
            return best;
        }

        internal static bool IsInput(Smelter smelter, string prefab)
        {
            foreach (Smelter.ItemConversion c in smelter.m_conversion)
                if (c?.m_from != null && Utils.GetPrefabName(c.m_from.gameObject) == prefab) return true;
            return false;
        }

        [HarmonyPatch(typeof(Smelter), "QueueOre")]
        [HarmonyPostfix]
        private static void Weigh(Smelter __instance, string name, bool cheated)
        {
            try
            {
                if (!Enabled || __instance == null || string.IsNullOrEmpty(name)) return;
                int w = Weight(__instance, name);
                if (w <= 1) return;
                ZDO zdo = NView(__instance)?.GetZDO();
                if (zdo == null) return;
                // The original has already queued one entry, so weight w adds w - 1 more, and a
                // RoundLog of weight 5 fills 5 slots. Each copy is written under the key item plus
                // the current count before the count is raised. Copying stops once the queue
                // reaches the maximum load.
                for (int i = 1; i < w; i++)
                {
                    int queued = zdo.GetInt(ZDOVars.s_queued, 0);
                    if (queued >= __instance.m_maxOre) break;
                    zdo.Set("item" + queued, name);
                    zdo.Set(ZDOVars.s_queued, queued + 1, false);
                    zdo.Set(ZDOVars.s_cheatedQueued, cheated);
                }
            }
            catch (Exception e) { Debug.LogWarning("[QOL TORDETOR] falha no peso da madeira: " + e.Message); }
        }
    }
}
