/*
 * Replaces a fixed bound in three TerrainComp methods with the configurable Limit by rewriting
 * their IL through transpilers that all share Widen.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    internal static class Terrain
    {
        /// <summary>
        /// Read when each transpiler runs, so changing it afterwards does not alter methods that
        /// are already patched.
        /// </summary>
        internal static float Limit = 16f;

        [HarmonyPatch(typeof(TerrainComp), "LevelTerrain")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> WidenLevel(IEnumerable<CodeInstruction> code)
        {
            return Widen(code);
        }

        [HarmonyPatch(typeof(TerrainComp), "RaiseTerrain")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> WidenRaise(IEnumerable<CodeInstruction> code)
        {
            return Widen(code);
        }

        [HarmonyPatch(typeof(TerrainComp), "ApplyToHeightmap")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> WidenApply(IEnumerable<CodeInstruction> code)
        {
            return Widen(code);
        }

        // Troca os literais de 8 (e -8) do IL do método pelo limite configurado; demais constantes ficam.
        // Frágil contra atualização do jogo — o log avisa se não achar literal nenhum.
        private static IEnumerable<CodeInstruction> Widen(IEnumerable<CodeInstruction> code)
        {
            int changed = 0;
            foreach (CodeInstruction instruction in code)
            {
                // Matches values within 0.01 of either sign, so 8 and -8 both match while 7.5 does
                // not.
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_R4
                    && instruction.operand is float f
                    && Mathf.Abs(Mathf.Abs(f) - 8f) < 0.01f)
                {
                    changed++;
                    // The sign is kept: with the default 16, 8 becomes 16 and -8 becomes -16.
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_R4,
                        f > 0f ? Limit : -Limit);
                    continue;
                }
                yield return instruction;
            }
            // Widen is lazy, so this check runs only after Harmony has read every instruction.
            if (changed == 0)
            {
                Debug.LogWarning("[QOL TORDETOR] limite de terreno não encontrado; o jogo pode ter mudado");
            }
        }
    }
}
