using HarmonyLib;
using System;
using UnityEngine;

namespace DalriTia
{
    /// <summary>
    /// The troll hide cape gets an upgrade level that costs resin, and worn at that level or above
    /// it keeps the local player from getting wet.
    /// </summary>
    internal static class TrollCape
    {
        internal static bool Enabled = true;
        internal static int Level = 4;
        internal static int ResinCost = 50;

        private const string Cape = "CapeTrollHide";
        private const string Resin = "Resin";

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ShoulderRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

        /// <summary>The resin line of the cape's recipe; GetAmount answers it by level.</summary>
        private static Piece.Requirement resin;

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        private static void OnDbAwake(ObjectDB __instance) => Upgrade(__instance);

        /// <summary>
        /// Copying another DB replaces the recipe list, so the cape is adjusted again.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        private static void OnDbCopied(ObjectDB __instance) => Upgrade(__instance);

        private static void Upgrade(ObjectDB db)
        {
            try
            {
                if (!Enabled || db?.m_recipes == null) return;
                GameObject prefab = db.GetItemPrefab(Resin);
                ItemDrop resinItem = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (resinItem == null) return;
                foreach (Recipe recipe in db.m_recipes)
                {
                    if (recipe?.m_item == null || recipe.m_item.gameObject.name != Cape) continue;
                    // The immunity level has to exist as an upgrade.
                    ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
                    if (shared.m_maxQuality < Level) shared.m_maxQuality = Level;
                    // An existing resin line is reused, so a repeated call adds nothing.
                    resin = Array.Find(recipe.m_resources, r => r?.m_resItem != null && r.m_resItem.gameObject.name == Resin);
                    if (resin != null) continue;
                    resin = new Piece.Requirement { m_resItem = resinItem, m_amount = 0, m_amountPerLevel = 0 };
                    Piece.Requirement[] resources = recipe.m_resources;
                    Array.Resize(ref resources, resources.Length + 1);
                    resources[resources.Length - 1] = resin;
                    recipe.m_resources = resources;
                    Debug.Log("[QOL TORDETOR] [TrollCape] melhoria " + Level + " da capa pede " + ResinCost + " de resina");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao ajustar a capa de troll: " + e.Message);
            }
        }

        /// <summary>
        /// Resin is asked only at the immunity level. High priority runs this before the crafting
        /// discount, which then applies to it like to any other cost.
        /// </summary>
        [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.High)]
        private static void ResinAtLevel(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            if (Enabled && resin != null && __instance == resin) __result = qualityLevel == Level ? ResinCost : 0;
        }

        /// <summary>
        /// Skips the wet effect for the local player wearing the cape at Level or above.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float) })]
        [HarmonyPrefix]
        private static bool StayDry(int nameHash, Character ___m_character, ref StatusEffect __result)
        {
            try
            {
                if (!Enabled || nameHash != SEMan.s_statusEffectWet) return true;
                Player local = Player.m_localPlayer;
                if (local == null || ___m_character != local) return true;
                ItemDrop.ItemData cape = ShoulderRef(local);
                if (cape?.m_dropPrefab == null || cape.m_dropPrefab.name != Cape || cape.m_quality < Level) return true;
                __result = null;
                return false;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha na capa contra chuva: " + e.Message);
                return true;
            }
        }
    }
}
