/*
 * Prices bait, limits what each bait can catch and rolls catches. Zone maps a position to the
 * TempestZone that Select and Guardian use, and junk outcomes go to LuminousSalvageRules.
 */
using System.Linq;
using TORTENEX.DLC.JALTANIX.Content.Island8;
namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    internal static class TempestFishingRules
    {
        /// <summary>
        /// Unknown ids cost 0.
        /// </summary>
        internal static int BaitCost(byte id) => id == TempestDefinitions.MagnetBait ? 2500000 : id == TempestDefinitions.RareBait ? 2000000 : id == TempestDefinitions.CommonBait ? 900000 : id == TempestDefinitions.Bait ? 7000000 : 0;
        internal static bool RequiresReeling(byte id) => false;
        /// <summary>
        /// Magnet bait allows only salvage, plain Bait only Ray through Crownmaw inclusive, and any
        /// other bait ordinary fish or salvage.
        /// </summary>
        internal static bool CatchAllowed(byte bait, byte item)
            => bait == TempestDefinitions.MagnetBait ? TempestDefinitions.Salvage(item) : bait == TempestDefinitions.Bait ? item >= TempestDefinitions.Ray && item <= TempestDefinitions.Crownmaw : TempestDefinitions.Ordinary(item) || TempestDefinitions.Salvage(item);
        internal static byte MagnetCatch(bool fortress, LuminousFishingZone zone, int roll100)
        {
            if (roll100 is < 0 or >= 100) throw new System.ArgumentOutOfRangeException(nameof(roll100));
            // Fortress rolls 76 to 99 form three bands of eight: 76 gives Sensor and 99 gives
            // Sensor plus 2.
            if (fortress && roll100 >= 76) return (byte)(TempestDefinitions.Sensor + (roll100 - 76) / 8);
            // Lower fortress rolls are stretched over 0 to 99, so 75 becomes 98.
            return LuminousSalvageRules.Junk(zone, fortress ? roll100 * 100 / 76 : roll100);
        }
        internal static byte Guardian(TempestZone zone) => zone switch { TempestZone.Channel => TempestDefinitions.Ray, TempestZone.Harbor => TempestDefinitions.Saw, TempestZone.Courtyard or TempestZone.Keep => TempestDefinitions.Eel, TempestZone.Deep => TempestDefinitions.Crownmaw, _ => 0 };
        /// <summary>
        /// Picks the nearest of eight points by squared distance; on a tie the strict comparison
        /// keeps the lower index.
        /// </summary>
        internal static TempestZone Zone(float x, float z) { int best = 0; float nearest = float.MaxValue; for (int index = 0; index < 8; index++) { float dx = x - ZoneX[index], dz = z - ZoneZ[index], squared = dx * dx + dz * dz; if (squared < nearest) { nearest = squared; best = index; } } return (TempestZone)best; }
        internal static readonly float[] ZoneX = { -240f, -240f, -35f, 170f, 100f, 200f, 0f, -285f };
        internal static readonly float[] ZoneZ = { -285f, -50f, -120f, -210f, 0f, 132f, 238f, 208f };
        internal static byte Select(TempestZone zone, bool rareBait, int roll10000, int roll100, int fishRoll)
        {
            if (LuminousSalvageRules.IsJunk(rareBait ? (byte)142 : (byte)140, roll10000))
            {
                // In these zones, junk rolls 94 to 99 cycle through three sensor items: 94 gives
                // Sensor and 99 gives Sensor plus 2.
                if (roll100 >= 94 && (zone == TempestZone.Channel || zone == TempestZone.Keep || zone == TempestZone.Deep)) return (byte)(TempestDefinitions.Sensor + (roll100 - 94) % 3);
                int zoneIndex = zone == TempestZone.Deep ? 2 : zone == TempestZone.Keep ? 1 : 0;
                return LuminousSalvageRules.Junk((LuminousFishingZone)zoneIndex, roll100);
            }
            int[] weights = { 30, 23, 12, 10, 10, 5, 4, 3, 2, 1 };
            // Weights rise fourfold in a fish's own zone and threefold from index 5 with rare
            // bait. Wreckshore keeps only the first two, and outside Deep and Keep indices 6, 8
            // and 9 drop out.
            for (int index = 0; index < 10; index++)
            {
                if (TempestDefinitions.All[index].Zone == zone) weights[index] *= 4;
                if (rareBait && index >= 5) weights[index] *= 3;
                if (zone == TempestZone.Wreckshore && index >= 2) weights[index] = 0;
                if (zone != TempestZone.Deep && zone != TempestZone.Keep && (index == 6 || index == 8 || index == 9)) weights[index] = 0;
            }
            // The long arithmetic keeps fishRoll times sum from overflowing. With only 30 and 23
            // left, a roll of 600000 gives pick 31 and returns First plus 1.
            int sum = weights.Sum(), pick = (int)((long)fishRoll * sum / 1000000L);
            for (int index = 0; index < 10; index++) { pick -= weights[index]; if (pick < 0) return (byte)(TempestDefinitions.First + index); }
            return TempestDefinitions.First;
        }
    }
}
