/*
 * Tints this island's radar dot blue with a postfix on RadarUI.UpdateIslandDots. The postfix is
 * ordered last and after the fauna patch, so its colour wins each time the dots refresh.
 */
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    internal static class TempestMap
    {
        internal static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(RadarUI), "UpdateIslandDots"), postfix: new HarmonyMethod(typeof(TempestMap), "Color") { priority = Priority.Last, after = new[] { "jaltanix.tortenex.dlc.fauna" } });
        }
        private static void Color(RadarUI __instance)
        {
            // The index comes from reflection through a byte cast. An out-of-range index, a
            // missing dot or a missing image leaves everything unchanged, and alpha is kept.
            int index = (byte)AccessTools.Method(typeof(RustwaterProgression), "IslandIndex").Invoke(null, new object[] { TempestDefinitions.Scene });
            var dots = FaunaPack.Read<MapDot[]>(__instance, "_islandDots");
            if (dots == null || index >= dots.Length || dots[index] is null) return;
            var dot = FaunaPack.Read<UnityEngine.UI.Image>(dots[index], "_dot"); if (!dot) return;
            dot.color = new Color(0.42f, 0.62f, 1f, dot.color.a);
        }
        internal static void RefreshAccess() { }
    }
}
