using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    // Tira a poeira de colocar peça e mexer no terreno, só com martelo, enxada ou cultivador na mão.
    internal static class Dust
    {
        /// <summary>
        /// When false, InHand always returns false and no effect is turned off.
        /// </summary>
        internal static bool Enabled = true;

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

        // Entries Mute turned off, turned back on once the game has made the effect.
        private static readonly List<EffectList.EffectData> muted = new List<EffectList.EffectData>();

        // As três ferramentas, pelo nome do item.
        private static bool InHand()
        {
            // Checked first, so turning it off stops all muting.
            if (!Enabled)
                return false;
            Player me = Player.m_localPlayer;
            if (me == null)
                return false;
            // Reads only the right-hand item, so a tool in the left hand does not count.
            ItemDrop.ItemData item = RightRef(me);
            if (item == null || item.m_shared == null)
                return false;
            string name = item.m_shared.m_name;
            // Matches the localization tokens, not the display names.
            return name == "$item_hammer" || name == "$item_hoe" || name == "$item_cultivator";
        }

        // Desliga só os efeitos visuais (vfx_) da lista; o resto fica.
        private static void Mute(EffectList list)
        {
            if (list == null || list.m_effectPrefabs == null)
                return;
            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                if (data == null || !data.m_enabled)
                    continue;
                if (data.m_prefab == null || !data.m_prefab.name.StartsWith("vfx_"))
                    continue;
                // This changes the list in place, so Unmute turns the entry back on after the
                // call, for later uses without a tool in hand.
                data.m_enabled = false;
                muted.Add(data);
                Debug.Log("[QOL TORDETOR] [Dust] efeito desligado: " + data.m_prefab.name);
            }
        }

        private static void Unmute()
        {
            foreach (EffectList.EffectData data in muted)
                data.m_enabled = true;
            muted.Clear();
        }

        // Prefix do PlacePiece, que lê m_placeEffect da peça e o cria: desligado antes, nem
        // nasce.
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPrefix]
        private static void OnPiece(Piece piece)
        {
            try
            {
                // Muting happens in the prefix, so the effect is already off when PlacePiece
                // spawns it.
                if (piece != null && InHand())
                    Mute(piece.m_placeEffect);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] [Dust] falha na peça: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPostfix]
        private static void AfterPiece() => Unmute();

        /// <summary>
        /// Same rule for terrain changes made with the hoe or cultivator.
        /// </summary>
        [HarmonyPatch(typeof(TerrainOp), "OnPlaced")]
        [HarmonyPrefix]
        private static void OnGround(TerrainOp __instance)
        {
            try
            {
                if (__instance != null && InHand())
                    Mute(__instance.m_onPlacedEffect);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] [Dust] falha no terreno: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(TerrainOp), "OnPlaced")]
        [HarmonyPostfix]
        private static void AfterGround() => Unmute();
    }
}
