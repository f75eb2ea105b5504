using System;

namespace TORTENEX.DLC.JALTANIX.Content.Island8;

/// <summary>
/// The Kraken's part of the shared island 8 progress: kills counted on the server, and the quest 9
/// turn-in that JaltanixIslandAccess reads on load to keep island 9 open.
/// </summary>
internal static class LuminousKrakenProgress
{
    /// <summary>
    /// The count stops at int.MaxValue - 1, so the +1 cannot overflow.
    /// </summary>
    internal static void RecordKill(LuminousProgress q) => q.KrakenKills = Math.Min(int.MaxValue - 1, q.KrakenKills + 1);

    /// <summary>
    /// Fails without a recorded kill; a repeated turn-in succeeds again without changing anything.
    /// </summary>
    internal static bool TurnIn(LuminousProgress q)
    {
        if (q == null || q.KrakenKills <= 0) return false;
        q.KrakenTurnedIn = q.Island9Unlocked = true;
        return true;
    }
}
