/*
 * Read-only progression queries keyed by string id, plus a FishNet broadcast carrying quest state
 * as a single string.
 */
using FishNet.Broadcast;

namespace TORTENEX.DLC.JALTANIX.Progression;

public interface IProgressionView
{
    bool IsIslandUnlocked(string islandId);
    bool IsIslandCompleted(string islandId);
    bool IsBossDefeated(string bossId);
}

internal struct JaltanixQuestSnapshot : IBroadcast { public string State; }
