/*
 * After the game fills in a crafting requirement row for the local player, the row's amount text
 * is rewritten to show the needed quantity followed, in parentheses, by the player's inventory
 * count plus what ChestCrafting.Reachable returns for the same item name.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DalriTia
{
    // Shows next to each requirement's amount how many you have, in the
    // backpack and in the chests within reach.
    internal static class Requirements
    {
        internal static bool Enabled = true;

        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        [HarmonyPostfix]
        private static void ShowAvailable(Transform elementRoot, Piece.Requirement req, Player player,
            int quality, int craftMultiplier, bool __result)
        {
            try
            {
                if (!Enabled || !__result || req == null || !req.m_resItem) return;
                if (player == null || player != Player.m_localPlayer) return;
                // The per-quality amount times the craft multiplier; 5 per craft at a multiplier
                // of 3 needs 15, and zero or less leaves the row as the game drew it.
                int needed = req.GetAmount(quality) * craftMultiplier;
                if (needed <= 0) return;
                TMP_Text amount = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
                if (amount == null) return;
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                // Needing 15 with 4 carried and 10 reachable shows "15 (14)".
                amount.text = needed + " (" + (InBackpack(player, name) + ChestCrafting.Reachable(name)) + ")";
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao mostrar o estoque do requisito: " + ex.Message);
            }
        }

        private static int InBackpack(Player player, string name)
        {
            int count = 0;
            // Matches on the shared name, and counts only stacks whose world level is at least the
            // game's current one.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_name == name && item.m_worldLevel >= Game.m_worldLevel)
                    count += item.m_stack;
            return count;
        }
    }
}
