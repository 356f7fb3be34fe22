/*
 * Gives smelters a storage box and feeds from it. Attach adds a Container to each smelter that has
 * a live network object and no container yet, and the Container.Awake prefix names and sizes that
 * box from the settings. About once a second Tick walks the tracked smelters and, where this peer
 * owns one, moves one ore item picked by Charcoal.BestFit, or else one fuel item, from the box
 * into it. The inventory screen hides the take-all and stack-all buttons while such a box is open.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    internal static class SmelterBox
    {
        internal static bool Enabled = true;
        internal static int Width = 5;
        internal static int Rows = 2;

        private static readonly List<Smelter> known = new List<Smelter>();
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> NView =
            AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");

        private static readonly Func<Smelter, float> Fuel =
            AccessTools.MethodDelegate<Func<Smelter, float>>(AccessTools.Method(typeof(Smelter), "GetFuel"));

        private const float FeedInterval = 1f;
        private static float timer;
        private static Sprite bkg;

        [HarmonyPatch(typeof(Smelter), "Awake")]
        [HarmonyPostfix]
        private static void Attach(Smelter __instance)
        {
            try
            {
                if (!Enabled || __instance == null) return;

                ZNetView nview = NView(__instance);
                if (nview == null || nview.GetZDO() == null) return;       // só vale no mundo salvo; prefab não
                if (__instance.GetComponent<Container>() != null) return;  // não sobrepõe o baú nativo

                // Adding the component triggers Container.Awake, so Configure below sets the box
                // up as it is created.
                __instance.gameObject.AddComponent<Container>();
                known.Add(__instance);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao pendurar o baú na fundição: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPrefix]
        private static void Configure(Container __instance)
        {
            try
            {
                // Only containers on the same object as a smelter are changed; as a prefix it puts
                // size, name and background in place before the original Awake runs.
                Smelter smelter = __instance.GetComponent<Smelter>();
                if (!Enabled || smelter == null) return;

                __instance.m_name = smelter.m_name;
                __instance.m_width = Width;
                __instance.m_height = Rows;
                __instance.m_bkg = Background();
                __instance.m_checkGuardStone = true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao configurar o baú da fundição: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        [HarmonyPostfix]
        private static void HideButtons(InventoryGui __instance, Container container)
        {
            try
            {
                bool mine = Enabled && container != null && container.GetComponent<Smelter>() != null;
                // The state is set on every show, so the buttons come back for any container that
                // is not a smelter box.
                if (__instance.m_takeAllButton != null) __instance.m_takeAllButton.gameObject.SetActive(!mine);
                if (__instance.m_stackAllButton != null) __instance.m_stackAllButton.gameObject.SetActive(!mine);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao esconder os botões: " + e.Message);
            }
        }

        private static Sprite Background()
        {
            // The sprite is looked up once from the chest prefab and cached; before the scene
            // exists the cached value, possibly null, is returned.
            if (bkg != null || ZNetScene.instance == null) return bkg;
            GameObject crate = ZNetScene.instance.GetPrefab("piece_chest");
            Container nativo = crate != null ? crate.GetComponent<Container>() : null;
            if (nativo != null) bkg = nativo.m_bkg;
            return bkg;
        }

        internal static void Tick(float dt)
        {
            try
            {
                if (!Enabled) return;
                timer += dt;
                if (timer < FeedInterval) return;
                // The timer resets instead of carrying the remainder, so feeding happens at most
                // once per call and roughly once a second.
                timer = 0f;

                // Walking backwards lets RemoveAt drop a destroyed smelter without skipping the
                // one after it.
                for (int i = known.Count - 1; i >= 0; i--)
                {
                    Smelter smelter = known[i];
                    if (smelter == null)
                    {
                        known.RemoveAt(i);
                        continue;
                    }
                    Feed(smelter);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao alimentar a fundição: " + e.Message);
            }
        }

        private static void Feed(Smelter smelter)
        {
            ZNetView nview = NView(smelter);
            Container box = smelter.GetComponent<Container>();
            if (nview == null || box == null || !nview.IsValid() || !nview.IsOwner()) return;

            Inventory inv = box.GetInventory();
            if (inv == null) return;

            // Ore takes precedence: when an item is found one unit goes in and fuel waits for a
            // later tick.
            ItemDrop.ItemData metal = Charcoal.BestFit(smelter, inv);
            if (metal != null)
            {
                nview.InvokeRPC("RPC_AddOre", metal.m_dropPrefab.name, metal.m_cheated);
                inv.RemoveItem(metal, 1);
                return;
            }

            string keeps = smelter.m_fuelItem != null ? Utils.GetPrefabName(smelter.m_fuelItem.gameObject) : null;
            // Fuel is added only when the smelter names a fuel item and its current fuel is below
            // the maximum.
            if (keeps == null || Fuel(smelter) >= smelter.m_maxFuel) return;

            // The items are copied because RemoveItem changes the inventory inside the loop; the
            // first stack whose prefab name matches gives one unit.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (item?.m_dropPrefab == null || item.m_dropPrefab.name != keeps) continue;
                nview.InvokeRPC("RPC_AddFuel");
                inv.RemoveItem(item, 1);
                return;
            }
        }
    }
}
