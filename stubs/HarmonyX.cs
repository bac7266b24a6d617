// Stand-in for the one member of HarmonyX (the mod loader's Harmony) that Lib.Harmony lacks:
// Harmony.PatchAll(Type), which applies the patches of one annotated class.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
