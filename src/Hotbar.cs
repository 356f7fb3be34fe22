using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DalriTia
{
    /// <summary>
    /// A barra de atalhos do HUD mostra também os slots 9 e 0, as duas colunas novas da linha de
    /// cima que as teclas de ExtraSlots usam.
    /// </summary>
    internal static class Hotbar
    {
        private const int Slots = 10;

        /// <summary>
        /// The game's count of 8 hotkeys becomes 10. The instruction is changed in place so any
        /// label on it stays.
        /// </summary>
        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> TenSlots(IEnumerable<CodeInstruction> code)
        {
            int changed = 0;
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.opcode == OpCodes.Ldc_I4_8)
                {
                    instruction.opcode = OpCodes.Ldc_I4;
                    instruction.operand = Slots;
                    changed++;
                }
                yield return instruction;
            }
            if (changed == 0)
            {
                Debug.LogWarning("[QOL TORDETOR] número de teclas da barra não encontrado; o jogo pode ter mudado");
            }
        }

        /// <summary>The tenth key is labelled 0, like the key that uses it.</summary>
        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        [HarmonyPostfix]
        private static void ZeroKey(List<GameObject> ___m_elements)
        {
            try
            {
                if (___m_elements == null || ___m_elements.Count < Slots) return;
                TMP_Text key = ___m_elements[Slots - 1].transform.Find("binding")?.GetComponent<TMP_Text>();
                if (key != null && key.text != "0") key.text = "0";
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha na tecla 0 da barra: " + e.Message);
            }
        }
    }
}
