// Stand-in for the two HarmonyX calls the plugin makes, handed on to the real Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXCalls
    {
        /// <summary>Applies the patches that one class declares.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
