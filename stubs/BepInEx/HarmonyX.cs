// Stand-in for the two HarmonyX members that Lib.Harmony lacks (HarmonyLib): UnpatchSelf and Patch with an IL manipulator.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod transpiler = null, HarmonyMethod finalizer = null, HarmonyMethod ilmanipulator = null)
        {
            if (ilmanipulator != null) throw new NotSupportedException("IL manipulators are not supported by Lib.Harmony");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
