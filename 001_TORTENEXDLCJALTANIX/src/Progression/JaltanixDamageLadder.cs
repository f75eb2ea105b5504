/*
 * Holds the upgrade ladders of seven weapons with ids 0xF0 to 0xF6. Each ladder is a set of
 * parallel arrays indexed by tier: damage, cost and the lowest island that allows the step. Save
 * bytes store the tier plus 0x80. Decode turns untagged legacy bytes into a tier by rebuilding the
 * old damage with LegacyDamage and finding the first step that reaches it. Cap and Island8Cap
 * limit the tier reachable on an island.
 */
using System;
using System.Linq;

namespace TORTENEX.DLC.JALTANIX.Progression;

// Per-weapon upgrade table: damage, cost and island gate of every step.
internal sealed class JaltanixDamageLadder
{
    internal readonly byte Id; internal readonly string Name; internal readonly int Island; internal readonly int[] Damage; internal readonly int[] Cost; internal readonly int[] Gate;

    internal JaltanixDamageLadder(byte id, string name, int island, int[] damage, int[] cost, int[] gate)
    { Id = id; Name = name; Island = island; Damage = damage; Cost = cost; Gate = gate; }

    /// <summary>
    /// Tier 0 is always allowed, and the result is the last index whose gate is at or below the
    /// island. For Barracuda at island 7, indices 8 to 10 have gate 7 and later ones have 8, so the
    /// cap is 10.
    /// </summary>
    internal int Cap(int island) { int result = 0; for (int i = 1; i < Gate.Length; i++) if (Gate[i] <= island) result = i; return result; }

    internal int Equivalent(int damage)
    {
        // For example, Kalash with 300 damage gives tier 4 (350).
        for (int i = 0; i < Damage.Length; i++) if (Damage[i] >= damage) return i;
        return Damage.Length - 1;
    }
}

internal static class JaltanixDamageLadders
{
    internal const byte SaveTag = 0x80;
    internal static readonly JaltanixDamageLadder[] All =
    {
        new(0xF0, "Barracuda-12", 6,
            new[] { 9, 11, 14, 17, 21, 24, 27, 30, 36, 43, 52, 62, 74, 89, 107, 128, 154 },
            new[] { 0, 100000, 175000, 275000, 400000, 550000, 750000, 1000000, 1250000, 1600000, 2000000, 2500000, 3200000, 4000000, 4500000, 5500000, 6500000 },
            new[] { 6, 6, 6, 6, 6, 6, 6, 6, 7, 7, 7, 8, 8, 8, 9, 9, 9 }),
        new(0xF1, "Heavy Magnum", 6,
            new[] { 700, 850, 1050, 1372, 1647, 1900, 2150, 2371, 2846, 3415, 4097, 4917, 5900, 7080, 8496, 10196, 12233 },
            new[] { 0, 150000, 250000, 400000, 550000, 750000, 1000000, 1350000, 1750000, 2250000, 2800000, 3500000, 4400000, 5500000, 6500000, 8000000, 10000000 },
            new[] { 6, 6, 6, 6, 6, 6, 6, 6, 7, 7, 7, 8, 8, 8, 9, 9, 9 }),
        new(0xF2, "Kalash", 7,
            new[] { 100, 160, 220, 280, 350, 420, 460, 500, 600, 720, 864, 1037, 1245, 1493 },
            new[] { 0, 450000, 650000, 900000, 1200000, 1600000, 2100000, 2600000, 3360000, 4160000, 5000000, 6250000, 7750000, 9500000 },
            new[] { 7, 7, 7, 7, 7, 7, 7, 7, 8, 8, 8, 9, 9, 9 }),
        new(0xF3, "Blackfin DMR", 8, new[] { 235, 400, 650, 950, 1300, 1700, 2100, 2500, 3000, 3600, 4320 },
            new[] { 0, 400000, 800000, 1300000, 2000000, 3000000, 4200000, 5340000, 6500000, 8000000, 10000000 },
            new[] { 8, 8, 8, 8, 8, 8, 8, 8, 9, 9, 9 }),
        new(0xF4, "Ironstorm LMG", 8, new[] { 115, 200, 325, 475, 650, 850, 1050, 1250, 1500, 1800, 2160 },
            new[] { 0, 700000, 1400000, 2300000, 3500000, 5000000, 7000000, 8500000, 10000000, 12500000, 15500000 },
            new[] { 8, 8, 8, 8, 8, 8, 8, 8, 9, 9, 9 }),
        new(0xF5, "Abyss Lance .50", 9, new[] { 1150, 2000, 3400, 5300, 7600, 10300, 13200, 16000 },
            new[] { 0, 1000000, 2000000, 3500000, 5500000, 8000000, 11000000, 15000000 }, new[] { 9, 9, 9, 9, 9, 9, 9, 9 }),
        new(0xF6, "Maelstrom", 9, new[] { 48, 100, 180, 290, 430, 580, 720, 850 },
            new[] { 0, 1500000, 3000000, 5000000, 7500000, 11000000, 15000000, 20000000 }, new[] { 9, 9, 9, 9, 9, 9, 9, 9 }),
    };

    internal static readonly int[] BarracudaPrevious = { 35, 45, 55, 69, 83, 96, 108, 120, 144, 173, 207, 248, 297, 357, 428, 513, 616 };

    internal static bool Contains(byte id) => id >= 0xF0 && id <= 0xF6;
    /// <summary>
    /// The index is id minus 0xF0, so All must stay in id order. Ids outside the range throw.
    /// </summary>
    internal static JaltanixDamageLadder Get(byte id) => All[id - 0xF0];

    // Damage of a tier under the legacy save format.
    internal static int LegacyDamage(byte id, int tier)
    {
        if (tier < 0) throw new ArgumentOutOfRangeException(nameof(tier));
        int baseDamage = (id == 240) ? 35 : (id == 241) ? 700 : (id == 243) ? 235 : 115;
        if (id == 245 || id == 246) return id == 245 ? 1150 : 48;
        if (id == 242)
        {
            // Tiers 0 to 12 rise linearly from 100 to 350, so tier 6 gives 225. Then come 420 and
            // 500, and from tier 15 the value grows ×1.2 per tier for at most three tiers, with
            // tier 15 giving 600.
            if (tier <= 12) return tier == 0 ? 100 : tier == 12 ? 350 : 100 + (int)Math.Round(250f * tier / 12f);
            if (tier == 13) return 420; if (tier == 14) return 500;
            return (int)Math.Ceiling(500d * Math.Pow(1.2, Math.Min(3, tier - 14)));
        }
        int softcap = (id == 240 || id == 241) ? 13 : 2;
        int next = (id == 240 || id == 241) ? (int)Math.Round(baseDamage * 1.96f) : (int)Math.Ceiling(baseDamage * 1.2d);
        // For 240 and 241, damage grows 8% of base per tier below 13, then follows base × 1.96
        // rising 1.2 per tier: 240 gives 49 at tier 5 and 83 at tier 13. Other ids give base, then
        // base × 1.2 rounded up, then ×1.2 per tier, so 243 gives 235, 282, 339. The checked cast
        // throws on overflow for large tiers.
        return tier < softcap ? (id == 240 || id == 241 ? (int)Math.Round(baseDamage * (1f + 0.08f * tier)) : tier == 0 ? baseDamage : next)
            : checked((int)Math.Ceiling(next * Math.Pow(1.2, tier - softcap + 1)));
    }

    // Tagged saves hold the tier directly; a legacy tier is mapped to the first step that
    // deals at least its old damage, or to the last step.
    internal static byte Decode(byte id, byte saved)
    {
        var ladder = Get(id);
        // The tag is stripped and the tier clamped to the top step: 0x90 on Kalash gives 16,
        // clamped to 13.
        if (saved >= SaveTag) return (byte)Math.Min(saved - SaveTag, ladder.Damage.Length - 1);
        if (id == 240)
        { int previous = LegacyDamage(id, saved); for (int i = 0; i < BarracudaPrevious.Length; i++) if (BarracudaPrevious[i] >= previous) return (byte)i; return (byte)(BarracudaPrevious.Length - 1); }
        return (byte)ladder.Equivalent(LegacyDamage(id, saved));
    }

    /// <summary>
    /// Barracuda tier 20 is clamped to 16 and saved as 0x90.
    /// </summary>
    internal static byte Encode(byte id, int tier) => (byte)(SaveTag + Math.Min(Math.Max(0, tier), Get(id).Damage.Length - 1));

    internal static int Island8Cap(byte id, bool sonar, int miniKills, bool beacon, bool turnedIn)
    {
        // Ids 243 and 244 get a cap from quest state, from 3 up to 7 when beacon or turnedIn is
        // true. All others use their island 8 gate, so Kalash gets 10.
        int explicitCap = turnedIn ? 7 : beacon ? 7 : miniKills >= 2 ? 6 : miniKills >= 1 ? 5 : sonar ? 4 : 3;
        return id == 243 || id == 244 ? explicitCap : Get(id).Cap(8);
    }
}
