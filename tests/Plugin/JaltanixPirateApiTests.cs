using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Core;
using UnityEngine;
using Xunit;

public class JaltanixPirateApiTests
{
    // The map loader's island list, as JaltanixSavedSpawn reads it by reflection.
    sealed class Extra { public byte Index; public string ScenePath; }
    static Extra[] Extras;

    [Fact]
    public void ABoatHeadingForAnAddedIslandReadsItsNumberAsTheDestinationTier()
    {
        var before = BoatManager.Boat; var total = IslandManager.TotalIslands;
        int index = 0; while (IslandManager.GetIslandInfo(index) != null) index++;
        var info = ScriptableObject.CreateInstance<IslandInfo>(); info.IslandPosition = new Vector3(101000f, 0f, 100000f);
        IslandManager.AddIsland(info); IslandManager.TotalIslands = index + 1;
        Extras = new[] { new Extra { Index = (byte)index, ScenePath = "Assets/Scenes/JALTANIX_Island_07.unity" } };
        AccessTools.Field(typeof(JaltanixSavedSpawn), "extras").SetValue(null, AccessTools.Field(typeof(JaltanixPirateApiTests), nameof(Extras)));
        try
        {
            var boat = new GameObject("boat").AddComponent<Boat>();
            boat.HiddenPhysicsRig = boat.gameObject.AddComponent<Rigidbody>();
            boat.HiddenPhysicsRig.position = new Vector3(100000f, 0f, 100000f);
            boat.HiddenPhysicsRig.linearVelocity = new Vector3(8f, 0f, 0f);
            BoatManager.Boat = boat;
            Assert.Equal(7, JaltanixPirateApi.GetDestinationTier());
        }
        finally { JaltanixSavedSpawn.Shutdown(); BoatManager.Boat = before; IslandManager.TotalIslands = total; }
    }
}
