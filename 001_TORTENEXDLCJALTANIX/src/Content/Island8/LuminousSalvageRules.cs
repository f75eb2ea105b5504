/*
 * Pure rules for fishing and salvage on this island. They classify a position into a zone, decide
 * from the bait whether a catch is junk, and pick the junk item from a weighted table for that
 * zone. They also fix a primary item for each of 24 salvage containers, roll loot count and bonus
 * item, and reserve containers in a saved dictionary with an undo path. Separately, they scale a
 * fish weight array for the Abyss zone. No method keeps state of its own; reservations live in the
 * dictionary the caller passes in.
 */
using System;
using System.Collections.Generic;

namespace TORTENEX.DLC.JALTANIX.Content.Island8
{
    internal static class LuminousSalvageRules
    {
        internal const int ContainerCount = 24;
        /// <summary>
        /// One primary item id for each container index 0 to 23, read by ContainerPrimary.
        /// </summary>
        private static readonly byte[] primary =
        {
            132, 139,
            134, 133,
            132, 137,
            138, 135,
            139, 132,
            133, 136,
            135, 139,
            138, 132,
            133, 135,
            132, 139,
            136, 138,
            134, 137
        };
        /// <summary>
        /// One row of eight weights per zone, indexed by the zone's integer value; each row sums to
        /// 100 (e.g. 42+12+2+8+3+2+6+25), so Junk always finds an item for a roll from 0 to 99.
        /// </summary>
        private static readonly int[][] junk =
        {
            new[] { 42,12,2,8,3,2,6,25 }, new[] { 30,15,5,10,5,5,7,23 }, new[] { 24,16,4,12,10,4,10,20 }
        };
        /// <summary>
        /// Within 110 units of the origin on the XZ plane is Abyss; otherwise within 48 units of
        /// (159, -133) is Research, else Coast. Example: (150, -120) is 192 from the origin, while
        /// dx = -9 and dz = 13 give 250 &lt; 2304, so it is Research.
        /// </summary>
        internal static LuminousFishingZone Zone(float x, float z)
        {
            var distanceSquared = x * x + z * z;
            if (distanceSquared < 110f * 110f) return LuminousFishingZone.Abyss;
            var dx = x - 159f; var dz = z + 133f;
            return dx * dx + dz * dz < 48f * 48f ? LuminousFishingZone.Research : LuminousFishingZone.Coast;
        }
        /// <summary>
        /// Bait 142 gives 800, bait 141 gives 850, and any other bait gives 1000; IsJunk is true
        /// for a roll in [0, that value).
        /// </summary>
        internal static int JunkBasisPoints(byte bait)
        {
            return bait == 142 ? 800
                : bait == 141 ? 850 : 1000;
        }
        internal static bool IsJunk(byte bait, int roll)
        {
            return roll >= 0 && roll < JunkBasisPoints(bait);
        }
        /// <summary>
        /// Walks the zone's row, subtracting weights until the roll goes negative. Example: row 0
        /// with roll 50 gives 50-42 = 8, then 8-12 = -4, which stops at index 1 and returns item
        /// 133.
        /// </summary>
        internal static byte Junk(LuminousFishingZone zone, int roll100)
        {
            if (roll100 < 0 || roll100 >= 100) throw new ArgumentOutOfRangeException("roll100");
            var table = junk[(int)zone];
            for (int i = 0; i < 8; i++)
            {
                roll100 -= table[i];
                if (roll100 < 0) return (byte)(132 + i);
            }
            throw new InvalidOperationException("Incomplete junk table");
        }
        internal static byte ContainerPrimary(int index)
        {
            if (index < 0 || index >= ContainerCount) throw new ArgumentOutOfRangeException("index");
            return primary[index];
        }
        /// <summary>
        /// Containers whose primary item is 134 or 137 always give 2; every other container gives 2
        /// only on a roll below 20.
        /// </summary>
        internal static int LootCount(int index, int roll100)
        {
            return ContainerPrimary(index) == 134
                || ContainerPrimary(index) == 137 || roll100 < 20
                ? 2 : 1;
        }
        /// <summary>
        /// For rolls 0 to 99: 0-44 gives 132 (45%), 45-74 gives 139 (30%), 75-89 gives 133 (15%),
        /// and 90 or more gives 135 (10%).
        /// </summary>
        internal static byte Bonus(int roll100)
        {
            return roll100 < 45 ? (byte)132
                : roll100 < 75 ? (byte)139
                : roll100 < 90 ? (byte)133 : (byte)135;
        }
        internal static bool Consumed(long saved)
        {
            return saved > 0L;
        }
        /// <summary>
        /// A stored value above zero means the container is taken. Otherwise long.MaxValue is
        /// written and the earlier value (0 if absent) is returned, so a second reservation fails
        /// until Restore runs. Null dictionaries and out-of-range indexes return false without
        /// writing.
        /// </summary>
        internal static bool TryReserve(Dictionary<string, long> ready, int index, out long previous)
        {
            previous = 0L;
            if (ready == null || index < 0 || index >= ContainerCount) return false;
            var key = "Salvage" + index;
            ready.TryGetValue(key, out previous);
            if (Consumed(previous)) return false;
            ready[key] = long.MaxValue;
            return true;
        }
        /// <summary>
        /// A previous value of 0 removes the key, because an absent key and 0 both mean unclaimed;
        /// any other value is written back.
        /// </summary>
        internal static void Restore(Dictionary<string, long> ready, int index, long previous)
        {
            if (previous == 0L) ready.Remove("Salvage" + index);
            else ready["Salvage" + index] = previous;
        }
        /// <summary>
        /// Changes the array in place and only for Abyss, where it needs at least 15 entries
        /// because index 14 is touched. Example: a weight of 1 at index 14 becomes 2, and one at
        /// index 0 becomes 0.65.
        /// </summary>
        internal static void DeepWeights(float[] weights, LuminousFishingZone zone)
        {
            if (zone != LuminousFishingZone.Abyss) return;
            weights[0] *= 0.65f; weights[1] *= 0.65f; weights[2] *= 1.4f;
            weights[5] *= 1.8f; weights[6] *= 1.5f; weights[7] *= 1.8f;
            weights[11] *= 0.65f; weights[12] *= 0.75f; weights[13] *= 1.3f; weights[14] *= 2f;
        }
    }
}
