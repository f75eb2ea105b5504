/*
 * Gives outside callers tier and worth queries plus a few boat and audio hooks, with Version as a
 * number they can check. GetDestinationTier sends the boat's position, horizontal heading and
 * every island's coordinates to the course rules, then turns the chosen island's scene name into a
 * tier. DestinationBaseWorth maps a tier to the highest worth among that tier's ordinary catch.
 * GetProgressionTier reads the current world's unlocks. The boat and audio calls forward to the
 * motor and weapon code.
 */
using System.Linq;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using TORTENEX.DLC.JALTANIX.Content.Weapons;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Core;

public static class JaltanixPirateApi
{
    public const int Version = 2;
    public static int GetDestinationTier()
    {
        Boat boat = BoatManager.Boat;
        if (!boat || !boat.HiddenPhysicsRig) return 0;
        Vector3 position = boat.HiddenPhysicsRig.position, velocity = boat.HiddenPhysicsRig.linearVelocity;
        // Vertical speed is dropped so only the horizontal heading decides the destination.
        velocity.y = 0f;
        int count = IslandManager.TotalIslands;
        float[] xs = new float[count], zs = new float[count];
        // An island with no info gets NaN coordinates instead of a real position, which keeps the
        // arrays aligned with island indexes.
        for (int i = 0; i < count; i++) { IslandInfo island = IslandManager.GetIslandInfo(i); Vector3 p = island == null ? new(float.NaN, 0, float.NaN) : island.IslandPosition; xs[i] = p.x; zs[i] = p.z; }
        var scene = TORTENEX.DLC.JALTANIX.Content.Island7.JaltanixSavedSpawn.SceneForIndex((byte)JaltanixCourseRules.Destination(position.x, position.z, velocity.x, velocity.z, OnlineIslandManager.CurIsland, xs, zs));
        // Reads the number after "JALTANIX_Island_", so "JALTANIX_Island_07" gives 7; any other scene name
        // gives 0.
        return scene != null && scene.StartsWith("JALTANIX_Island_", System.StringComparison.Ordinal) && int.TryParse(scene.Substring(16), out int tier) ? tier : 0;
    }
    public static int DestinationBaseWorth(int tier)
    {
        if (tier == 6) return FaunaDefinition.BaseWorth.Max();
        if (tier == 7) return FrostboundDefinitions.All.Where(d => d.ItemId >= 204 && d.ItemId <= 208).Max(d => d.Worth);
        if (tier == 8) return LuminousDefinitions.All.Where(d => LuminousDefinitions.OrdinaryIds.Contains(d.ItemId)).Max(d => d.Worth);
        if (tier == 9) return TempestDefinitions.All.Where(d => TempestDefinitions.Ordinary(d.ItemId)).Max(d => d.Worth);
        return 0;
    }
    public static int GetProgressionTier()
    {
        // Without an initialized server there is no world state to read, so the result is 0.
        if (!Server.Instance || !Server.Instance.IsServerInitialized) return 0;
        RustwaterProgression.World world = RustwaterProgression.CurrentWorld();
        if (world == null || !world.Island6Unlocked) return 0;
        // Checked from the top down: 9 if Island9 is unlocked, otherwise 8 with island 8 access,
        // otherwise 7 if Island7 is unlocked, otherwise 6. A world without Island6 already
        // returned 0.
        return !world.Island9Unlocked ? RustwaterProgression.HasIsland8Access() ? 8 : world.Island7Unlocked ? 7 : 6 : 9;
    }
    public static int PirateMotorIndex(int count, int tier) => JaltanixBoatMotors.PirateIndex(count, tier);
    public static void ConfigurePirateBoat(Boat boat, int tier) { if (boat && boat.IsServerInitialized) JaltanixBoatMotors.TunePirate(boat, tier); }
    public static AudioClip MinigunAudio(int cue)
    {
        Item item = GameInfo.GetSpawnable(246);
        var rotary = item ? item.GetComponent<NewJaltanixRotary>() : null;
        // Cue 1 gives the start clip, cue 2 the stop clip and any other value the motor loop; the
        // result is null if the item or its rotary component is absent.
        return rotary ? cue == 2 ? rotary.StopClip : cue == 1 ? rotary.StartClip : rotary.MotorLoop : null;
    }
}
