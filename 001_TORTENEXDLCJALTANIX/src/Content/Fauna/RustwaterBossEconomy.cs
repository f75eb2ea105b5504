/*
 * Sets the worth of items 232, 233 and 234 from a fixed base and compresses the kill-score
 * multipliers given to them. Install patches the TotalWorth getter, whose prefix returns false to
 * replace the native result for these items. It also patches SetKillscoreMultiplier, whose prefix
 * rewrites the argument before the native method stores it.
 */
using HarmonyLib;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Fauna
{
    /// <summary>
    /// Fixed worth and capped kill-score bonus for the Rustwater boss catches.
    /// </summary>
    internal static class RustwaterBossEconomy
    {
        internal static bool Encounter(Item item)
        {
            return item && (item.ID == 232 || item.ID == 233 || item.ID == 234);
        }

        internal static int Base(byte id) => id switch { 234 => 560000, 233 => 18000, 232 => 320000, _ => 0 };

        /// <summary>
        /// NaN and infinity become the fallback, so one bad input cannot poison the clamped
        /// product.
        /// </summary>
        static float Finite(float value, float fallback) => float.IsNaN(value) || float.IsInfinity(value) ? fallback : value;

        /// <summary>
        /// Keeps 6% of the gain above 1: a raw 3 gives 1.12, a raw 6 would give 1.30 and is capped
        /// at 1.25, and anything below 1 gives 1.
        /// </summary>
        internal static float Bonus(float raw) => Mathf.Clamp(1f + (Finite(raw, 1f) - 1f) * .06f, 1f, 1.25f);

        internal static int Value(Item item)
        {
            float weight = Mathf.Clamp(Finite(item.RandomizedWeight, 1f), .9f, 1.08f);
            float cook = Mathf.Clamp(Finite(GameInfo.CooknessWorthCurve.Evaluate(item.Cookness), 1f), .95f, 1.05f);
            float bet = Mathf.Clamp(Finite(item.BettingMultiplier, 1f), 1f, 1.05f);
            float kill = Mathf.Clamp(Finite(item.KillScoreMultiplier, 1f), 1f, 1.25f);
            // Each factor is clamped and then the product is clamped again, so item 232 at a
            // factor of 1.1 is worth 352000.
            float factor = Mathf.Clamp(weight * cook * bet * kill, .9f, 1.25f);
            return Mathf.RoundToInt(Base(item.ID) * factor);
        }

        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.PropertyGetter(typeof(Item), nameof(Item.TotalWorth)),
                prefix: new HarmonyMethod(typeof(RustwaterBossEconomy), nameof(Worth)));
            harmony.Patch(AccessTools.Method(typeof(Item), nameof(Item.SetKillscoreMultiplier)),
                prefix: new HarmonyMethod(typeof(RustwaterBossEconomy), nameof(Multiplier)));
        }

        static bool Worth(Item __instance, ref int __result)
        {
            if (!Encounter(__instance)) return true;
            __result = Value(__instance);
            return false;
        }

        static void Multiplier(Item __instance, ref float to)
        {
            if (Encounter(__instance)) to = Bonus(to);
        }
    }
}
