using System.IO;
using JALTANIX.Host;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[Collection("started game")]
public class IslandTravelTests
{
    private readonly StartedGame game;
    public IslandTravelTests(StartedGame game) { this.game = game; }

    /// <summary>The index the island loader gave the scene in the game's island list.</summary>
    internal static byte Index(string scene) { byte i = 0; while (IslandManager.GetIslandInfo(i).SceneName != scene) i++; return i; }

    /// <summary>
    /// Registers an island scene at the island's place at sea, holding only its bare spawn holder (no game component),
    /// so no island content binds to it. Returns the player spawn point's world position.
    /// </summary>
    internal static Vector3 Register(string scene)
    {
        var at = IslandManager.GetIslandInfo(Index(scene)).IslandPosition;
        SceneManager.RegisterScene(scene, () =>
        {
            var spawns = new GameObject("SpawnManager").transform;
            spawns.position = at;
            var player = new GameObject("PlayerSpawnPoint").transform;
            player.SetParent(spawns, false);
            player.localPosition = new Vector3(0f, 1.5f, 0f);
        });
        return at + new Vector3(0f, 1.5f, 0f);
    }

    /// <summary>Asks the game's own island spawn for the island, forced as a start from a save is, so only the gate refuses.</summary>
    internal static void Travel(byte island) { OnlineIslandManager.Instance.SpawnIsland(island, true, Player.LocalPlayer, null); Session.Frames(10); }

    [Fact]
    public void ThePlayerReachesIsland6AndIsland7OnlyOnceIsland7IsUnlocked()
    {
        byte home = OnlineIslandManager.ActiveIsland, six = Index("JALTANIX_Island_06"), seven = Index("JALTANIX_Island_07");
        var spawnSix = Register("JALTANIX_Island_06");
        var spawnSeven = Register("JALTANIX_Island_07");
        var progress = RustwaterProgression.Get(game.Player);
        var before = (progress.FinalBossTurnedIn, progress.NextIslandChart, progress.NextIslandChartRedeemed, progress.Frostbound?.Unlocked ?? false);
        try
        {
            Travel(seven);
            Assert.Equal(home, OnlineIslandManager.ActiveIsland);
            Assert.False(SceneManager.GetSceneByName("JALTANIX_Island_07").IsValid());

            Travel(six);
            Assert.Equal(six, OnlineIslandManager.ActiveIsland);
            Assert.True(SceneManager.GetSceneByName("JALTANIX_Island_06").isLoaded);
            Assert.Equal(spawnSix, SpawnManager.GetPlayerSpawnPos(default));
            SaveManager.SaveServer(true);
            Assert.Contains("\"Spawn\":{\"Version\":1,\"Scene\":\"JALTANIX_Island_06\"}", File.ReadAllText(Path.Combine(SaveSystem.Folder, StandInScene.WorldName + ".json")));

            // The final boss turned in with the chart opens island 7.
            progress.FinalBossTurnedIn = progress.NextIslandChart = true;
            Travel(seven);
            Assert.Equal(seven, OnlineIslandManager.ActiveIsland);
            Assert.False(SceneManager.GetSceneByName("JALTANIX_Island_06").IsValid());
            Assert.True(SceneManager.GetSceneByName("JALTANIX_Island_07").isLoaded);
            Assert.Equal(spawnSeven, SpawnManager.GetPlayerSpawnPos(default));
        }
        finally
        {
            (progress.FinalBossTurnedIn, progress.NextIslandChart, progress.NextIslandChartRedeemed) = (before.Item1, before.Item2, before.Item3);
            if (progress.Frostbound != null) progress.Frostbound.Unlocked = before.Item4;
            Travel(home);
        }
    }
}
