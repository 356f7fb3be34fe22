// Stand-in for HarmonyX's Harmony.PatchAll(Type), which the plug-in calls; Lib.Harmony, the
// real patcher, lacks that form. It hands the class on to Lib.Harmony's class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
