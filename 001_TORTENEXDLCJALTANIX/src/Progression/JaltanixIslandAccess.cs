/*
 * Works out island unlocks and an island ceiling for a world. Restore sets the unlock flags from
 * turn-ins found in shared and per-player progress. Maximum turns those flags and the values six
 * to nine into one past the highest unlocked island's value.
 */
using System;
using System.Collections.Generic;

namespace TORTENEX.DLC.JALTANIX.Progression;

internal static class JaltanixIslandAccess
{
    internal static byte Maximum(RustwaterProgression.World world, byte saved, byte current, bool finished,
        byte six, byte seven, byte eight, byte nine)
    {
        // If six or seven is 255, Maximum returns current, or saved when current is also 255.
        if (six == 255 || seven == 255)
            return current != 255 ? current : saved;
        byte ceiling = (byte)(six + 1);
        if (world.Island7Unlocked) ceiling = (byte)(seven + 1);
        if (eight != 255 && world.Island8Unlocked) ceiling = (byte)(eight + 1);
        if (nine != 255 && world.Island9Unlocked) ceiling = (byte)(nine + 1);
        // While island 7 is locked and not finished, a saved value below six caps the result at
        // six.
        return !world.Island7Unlocked && !finished && saved < six ? Math.Min(current == 255 ? saved : current, six) : ceiling;
    }

    internal static void Restore(RustwaterProgression.World world)
    {
        bool explicitIsland7 = false, explicitIsland8 = false, explicitIsland9 = false;
        var progresses = new List<RustwaterProgression.Progress>();
        if (world.SharedQuests != null) progresses.Add(world.SharedQuests);
        if (world.Players != null) progresses.AddRange(world.Players);
        foreach (var p in progresses) if (p != null)
        {
            explicitIsland7 |= p.FinalBossTurnedIn && p.NextIslandChart;
            explicitIsland8 |= p.Frostbound != null && p.Frostbound.HeartTurnedIn;
            explicitIsland9 |= p.Luminous != null && p.Luminous.KrakenTurnedIn;
        }
        // Unlocks cascade downward, so 9 is set first and each lower island follows from the one
        // above.
        world.Island6Unlocked = true;
        world.Island9Unlocked = explicitIsland9 || world.ExplicitIslandAccess;
        world.Island8Unlocked = explicitIsland8 || world.Island9Unlocked;
        world.Island7Unlocked = explicitIsland7 || world.Island8Unlocked;
    }
}
