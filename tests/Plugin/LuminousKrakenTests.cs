using HarmonyLib;
using Newtonsoft.Json;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;
using Xunit;

public class LuminousKrakenTests
{
    [Fact]
    public void AKrakenKillAndItsTurnInKeepIsland9OpenAfterTheNextLoad()
    {
        var world = new RustwaterProgression.World();
        JaltanixSharedQuests.Migrate(world);
        var q = world.SharedQuests.Luminous;
        Assert.False(LuminousKrakenProgress.TurnIn(q));
        // As LuminousQuests.Killed records a Kraken death, and Talk turns quest 9 in once Ready.
        LuminousKrakenProgress.RecordKill(q);
        Assert.True(LuminousQuests.Ready(q, 9));
        Assert.True(LuminousKrakenProgress.TurnIn(q));
        // The save writes the world as JSON; the next load migrates it and restores island access.
        var loaded = JsonConvert.DeserializeObject<RustwaterProgression.World>(JsonConvert.SerializeObject(world));
        JaltanixSharedQuests.Migrate(loaded);
        JaltanixIslandAccess.Restore(loaded);
        Assert.True(loaded.Island9Unlocked);
    }
}
