/*
 * Checks that JaltanixPirateApi reads the destination tier from an island the loader added. It
 * places a test boat 1000 units along -x from island 7 and gives it 8 units per second along +x,
 * straight toward that island.
 */
using TORTENEX.DLC.JALTANIX.Core;
using UnityEngine;
using Xunit;

[Collection("started game")]
public class JaltanixPirateApiTests
{
    [Fact]
    public void ABoatHeadingForAnAddedIslandReadsItsNumberAsTheDestinationTier()
    {
        // Island 7 as the island loader added it to the game's islands.
        var before = BoatManager.Boat;
        var island = IslandManager.GetIslandInfo(IslandTravelTests.Index("JALTANIX_Island_07")).IslandPosition;
        try
        {
            var boat = new GameObject("boat").AddComponent<Boat>();
            boat.HiddenPhysicsRig = boat.gameObject.AddComponent<Rigidbody>();
            boat.HiddenPhysicsRig.position = island - new Vector3(1000f, 0f, 0f);
            boat.HiddenPhysicsRig.linearVelocity = new Vector3(8f, 0f, 0f);
            // Swapping BoatManager.Boat makes the API read this boat, and finally puts the
            // original boat back.
            BoatManager.Boat = boat;
            Assert.Equal(7, JaltanixPirateApi.GetDestinationTier());
        }
        finally { BoatManager.Boat = before; }
    }
}
