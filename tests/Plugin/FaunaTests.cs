/*
 * Integration tests for the fauna content, run inside a started game host shared through the
 * "started game" collection fixture. Time advances through Session.Frames and HostLoop.Frame. The
 * helpers bring items up as a save load would and build a bare island 6 to travel to. They also
 * equip and cast bait from a rod held by the player. Each helper puts the island, position,
 * inventory and vitals back in finally blocks, so tests leave the shared game as they found it.
 * The tests cover bait data, catch pools in and outside Rustwater, the SharkSaw and Colossal
 * Shrimp bosses, catch worth, bird stealing, localization and hotbar visuals.
 */
using System.Linq;
using FishNet.Managing;
using FishNet.Object;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using Xunit;
using JALTANIX.Host;

/// <summary>
/// xUnit hands every test in this collection the same StartedGame and does not run them in parallel
/// with each other.
/// </summary>
[Collection("started game")]
public class FaunaTests
{
    private readonly StartedGame game;
    public FaunaTests(StartedGame game) { this.game = game; }

    // The game brings a world item up as it loads one from a save: its spawnable, instantiated and spawned by the server.
    static Item Bring(byte id, Vector3 at) => SaveManager.SavedItemToItem(new SavedItem { ItemID = id, Position = at });
    // Island 6's level is not in the stand-in: the island loader loads a bare island 6 whose Deep fish zone lies at `zone`,
    // with its own arena floor and a level plaza where the pack binds Rustwater's NPCs and shop; the player stays put.
    static void OnRustwater(Vector3 zone, System.Action test)
    {
        // The island the player starts on, travelled back to in finally.
        var home = OnlineIslandManager.ActiveIsland;
        // The builder runs when the loader loads this scene name. Children are attached with
        // SetParent(island, false), so local positions are offsets from the island at (100, 0,
        // 100). For example, the floor ends up at world (100, −1, 112). Only the fish zone marker
        // is placed in world space, at `zone`.
        SceneManager.RegisterScene("JALTANIX_Island_06", () =>
        {
            var island = new GameObject("IslandHolder").transform;
            island.position = new Vector3(100f, 0f, 100f); // off the stand-in's ground
            var floor = new GameObject("arena floor").AddComponent<BoxCollider>(); floor.size = new Vector3(30f, 2f, 30f);
            floor.transform.SetParent(island, false); floor.transform.localPosition = new Vector3(0f, -1f, 12f);
            var markers = new GameObject("FutureContentMarkers").transform; markers.SetParent(island, false);
            var marker = new GameObject("JALTANIX_FishZone_Deep").transform; marker.SetParent(markers, false); marker.position = zone;
            var plaza = new GameObject("plaza").AddComponent<BoxCollider>(); plaza.size = new Vector3(40f, 2f, 40f);
            plaza.gameObject.layer = LayerMask.NameToLayer("Level"); plaza.transform.SetParent(island, false); plaza.transform.localPosition = new Vector3(-40f, -1f, -36f);
            // The three spots are the island's 4th to 6th children, at sibling indices 3, 4 and 5.
            // That puts them at local z −28, −24 and −20, on the plaza's 40×40 collider centred at
            // local (−40, −1, −36).
            foreach (var name in new[] { "JALTANIX_NPC_Marlowe_Spawn", "JALTANIX_Shop_Spawn", "ServicePlaza_KeepClear" })
            { var spot = new GameObject(name).transform; spot.SetParent(island, false); spot.localPosition = new Vector3(-40f, 0f, -40f + 4f * spot.GetSiblingIndex()); }
        });
        IslandTravelTests.Travel(IslandTravelTests.Index("JALTANIX_Island_06")); Session.Frames(61); // the pack looks for the island once a second
        try { test(); }
        finally
        {
            // Removes any SharkSaw (232) or Colossal Shrimp (234) left by the test, before the
            // player leaves.
            foreach (var boss in Object.FindObjectsOfType<Creature>()) if (boss.ID == 232 || boss.ID == 234) boss.DestroyItem();
            // The player sails out of Rustwater's waters before going home, so the pack's next Razorgull arrival starts afresh.
            var player = Player.LocalPlayer.transform; var at = player.position;
            player.position = at + new Vector3(0f, 0f, 1000f); Session.Frames(10); player.position = at;
            IslandTravelTests.Travel(home);
        }
    }
    // Casts bait `id` from a rod in the player's hand to `at` on Rustwater (its fish zone there), `charges` of it equipped.
    void Cast(string id, int charges, Vector3 at, System.Action<int> test)
    {
        // Bait slots are 1-based: slot n keeps its charges at _ownedBaits[n − 1]. The list is
        // padded with zeros so that index exists. For slot 5 and a list of 3, two zeros are added
        // and index 4 is set.
        var inventory = game.Player.Inventory; var info = Bait(id); int slot = GameInfo.GetIndexOfBait(info), before = inventory.CurBait;
        while (inventory._ownedBaits.Count < slot) inventory._ownedBaits.Add(0);
        inventory._ownedBaits[slot - 1] = charges; inventory.ServerSetCurBait(slot);
        // The rod goes into the player's hand; the bait is then linked to it.
        var rod = new GameObject("rod", typeof(NetworkObject)).AddComponent<FishingRod>(); rod.PickUp(game.Player, false, true);
        var bait = new GameObject("bait", typeof(NetworkObject), typeof(MeshRenderer)).AddComponent<Bait>();
        // The bait is placed at `at`, the same point OnRustwater uses for the fish zone marker, so
        // it lies inside the zone.
        bait._meshFilter = bait.gameObject.AddComponent<MeshFilter>(); bait.transform.position = at; bait.FishingRod = rod; bait.SetBaitInfo(info);
        NetworkManager.Instances.Single().ServerManager.Spawn(bait.gameObject);
        try { OnRustwater(at, () => test(slot)); }
        finally
        {
            // Removes the rod and bait, zeroes the charges in the slot, puts back the bait that
            // was selected before, and resets vitals.
            bait.DestroyItem(); rod.DestroyItem(); inventory._ownedBaits[slot - 1] = 0; inventory.ServerSetCurBait(before);
            game.Player.Vitals.ResetVitals(); Session.Frames(2);
        }
    }
    /// <summary>
    /// Creatures already being destroyed don't count, so a dying boss is not mistaken for a live
    /// one.
    /// </summary>
    static Creature[] Living(byte id) => Object.FindObjectsOfType<Creature>().Where(c => c.ID == id && !c.IsDestroying).ToArray();
    // Runs the game until the cast predator bait has brought SharkSaw up (its catch time is at most 11 s).
    static void AwaitShark() { for (int i = 0; i < 48 && Living(232).Length == 0; i++) HostLoop.Frame(.25f); }
    // Out at sea, off the island's ground, with one predator bait cast 10 m ahead.
    void CastPredatorBait(System.Action<int> test)
    {
        var player = game.Player; var home = player.transform.position;
        // 300 m along +z, with the bait 10 m further ahead and 2 m below the player.
        player.transform.position = home + new Vector3(0f, 0f, 300f);
        try { Cast("jaltanix.predator_bait", 1, player.transform.position + new Vector3(0f, -2f, 10f), test); }
        finally { player.transform.position = home; }
    }
    /// <summary>
    /// `b &amp;&amp;` skips entries that fail Unity's object truth test. Single then requires
    /// exactly one bait with that name.
    /// </summary>
    static BaitInfo Bait(string id) => GameInfo.AllBaits.Single(b => b && b.name == id);

    [Fact]
    public void TheRustwaterBaitsAreSoldAtTheirPriceAndTellWhatACatchCosts()
    {
        var worm = Bait("jaltanix.rust_worm"); var boss = Bait("jaltanix.predator_bait");
        Assert.Equal((6500, 35f), (worm.Cost, worm.LostOnBaitChance));
        Assert.Equal((120000, 100f), (boss.Cost, boss.LostOnBaitChance));
        // The worm's description must state its 35% loss chance. The predator bait, lost on every
        // catch, shows no percentage.
        Assert.Contains("35%", worm.Description);
        Assert.DoesNotContain("%", boss.Description);
        Assert.Equal("Rust Worm", worm.NameLocalized.GetLocalizedString());
    }

    [Fact]
    public void APickedUpBaitTokenBecomesOneChargeOfItsBait()
    {
        var player = game.Player; var slot = GameInfo.GetIndexOfBait(Bait("jaltanix.deepwater_paste"));
        // A list shorter than the slot means the player owns none of this bait, counted as 0.
        var before = player.Inventory._ownedBaits.Count >= slot ? player.Inventory._ownedBaits[slot - 1] : 0;
        // Item 229 is brought up one metre in front of the player.
        var token = Bring(229, player.transform.position + Vector3.forward);
        token.PickUp(player, true, true);
        Session.Frames(10);
        Assert.Equal(before + 1, player.Inventory._ownedBaits[slot - 1]);
        Assert.True(token.IsDestroying);
        player.Inventory._ownedBaits[slot - 1] = before;
    }

    [Fact]
    public void RustwaterBaitsCatchOnlyWhatTheirWatersAllow()
    {
        // At (5000, 0, 5000), outside any Rustwater zone, the worm still gives an ordinary
        // non-boss fish below ID 220 and both boss baits give nothing. A native bait still draws
        // only from its own weights.
        var manager = CreatureManager.Instance; var far = new Vector3(5000f, 0f, 5000f);
        var caught = manager.GetRandomItem(far, Bait("jaltanix.rust_worm").ItemWeights);
        Assert.True(caught && caught.ItemToSpawn.Creature.BossType == BossType.None && caught.ItemToSpawn.ID < 220);
        Assert.Null(manager.GetRandomItem(far, Bait("jaltanix.predator_bait").ItemWeights));
        Assert.Null(manager.GetRandomItem(far, Bait("jaltanix.colossal_shrimp_bait").ItemWeights));
        // The first bait whose name lacks the jaltanix. prefix stands for the game's own baits.
        var native = GameInfo.AllBaits.First(b => b && !b.name.StartsWith("jaltanix."));
        Assert.Contains(manager.GetRandomItem(far, native.ItemWeights), native.ItemWeights.Select(w => w.Fishable));
    }

    [Fact]
    public void SharkSawTakesTheBossSlotSawsWhatIsInFrontAndLeavesAChainFragmentAndACorpse()
    {
        var player = game.Player;
        CastPredatorBait(slot =>
        {
            AwaitShark(); Session.Frames(2);
            var shark = (AttackingFish)Living(232).Single(); var health = player.Vitals.Health;
            // Health, boss slot and UI are checked two frames after the shark appears.
            Assert.Equal(100000, shark.Hp);
            Assert.Same(shark, BossManager.Boss);
            Assert.False(BossUI.Shown);
            // The shark is placed 3 m behind the player; the two collisions together must cost 36
            // health.
            shark.transform.SetPositionAndRotation(player.transform.position - new Vector3(0f, 0f, 3f), Quaternion.identity);
            shark.DamageOnCollision(player, player.transform.position);
            shark.DamageOnCollision(player, player.transform.position);
            Assert.Equal(health - 36, player.Vitals.Health);

            shark.transform.position += new Vector3(0f, 0f, 400f);
            // Setting Hp to 0 kills it. Twenty frames later there must be one or two live chain
            // fragments (231), the body can be picked up, and the boss slot is empty.
            shark._hp.Value = 0;
            Session.Frames(20);
            Assert.InRange(Object.FindObjectsOfType<Item>().Count(i => i.ID == 231 && !i.IsDestroying), 1, 2);
            Assert.True(shark.CanPickUp);
            Assert.Null(BossManager.Boss);
            // 84 × 0.25 s = 21 s. By then the corpse is gone (`!shark` is true for a destroyed
            // object) or is being destroyed.
            for (int i = 0; i < 84; i++) HostLoop.Frame(.25f);
            Assert.True(!shark || shark.IsDestroying);
        });
        // Chain fragments are removed outside the cast helper, after it has put everything else
        // back.
        foreach (var left in Object.FindObjectsOfType<Item>()) if (left.ID == 231) left.DestroyItem();
        Session.Frames(2);
    }

    [Fact]
    public void OnlyTheThreeSuperFishSpawnWithDrip()
    {
        // Both are brought up at the same spot, so only the ID decides whether the creature has
        // drip.
        var super = (Creature)Bring(226, new Vector3(0f, -5f, 600f));
        var plain = (Creature)Bring(224, new Vector3(0f, -5f, 600f));
        Assert.True(super.IsDrip);
        Assert.False(plain.IsDrip);
        super.DestroyItem(); plain.DestroyItem();
    }

    [Fact]
    public void ABossCatchSellsAtItsFixedWorthWithinCapsAndItsKillBonusIsDampened()
    {
        var shrimp = new GameObject("shrimp").AddComponent<Item>(); shrimp.SetID(234);
        var other = new GameObject("other").AddComponent<Item>(); other.SetID(10); other._worth = 1000;
        // The same multiplier of 3 is cut to 1.12 for the boss catch and left at 3 for an ordinary
        // item.
        shrimp.SetKillscoreMultiplier(3f); other.SetKillscoreMultiplier(3f);
        Assert.Equal(1.12f, shrimp.KillScoreMultiplier, 4);
        Assert.Equal(3f, other.KillScoreMultiplier);
        shrimp.SetRandomizedWeight(2f);
        // With weight 2 the expected worth is 560000 × 1.08 × 1.12, rounded to 677376.
        Assert.Equal(Mathf.RoundToInt(560000 * 1.08f * 1.12f), shrimp.TotalWorth);
        // A NaN weight and large betting and kill multipliers still give 700000, the cap. The
        // ordinary item is 1000 × 3 = 3000.
        shrimp.SetRandomizedWeight(float.NaN); shrimp.SetBettingMultiplier(9f); shrimp.SetKillscoreMultiplier(100f);
        Assert.Equal(700000, shrimp.TotalWorth);
        Assert.Equal(3000, other.TotalWorth);
        Object.Destroy(shrimp.gameObject); Object.Destroy(other.gameObject);
    }

    [Fact]
    public void AnOrdinaryIsland7FishSwimsAtANearbyPlayerAndBitesForItsTableDamageOnlyWhileFree()
    {
        var player = game.Player; var home = player.transform.position;
        player.transform.position = home + new Vector3(0f, 0f, 300f); // out at sea
        // Fish 206 is brought up 6 m ahead and 2 m below the player, who is out at sea.
        var fish = (AttackingFish)Bring(206, player.transform.position + new Vector3(0f, -2f, 6f)); var health = player.Vitals.Health;
        try
        {
            // While the player holds the fish, a collision does no damage.
            fish.SetSyncedHolder(player, true);
            fish.DamageOnCollision(player, player.transform.position);
            Assert.Equal(health, player.Vitals.Health);
            fish.SetSyncedHolder(null, true);
            // Once released, the fish gets up to 60 frames to reach the player and bite, for 13
            // damage.
            for (int i = 0; i < 60 && player.Vitals.Health == health; i++) HostLoop.Frame();
            Assert.Equal(health - 13, player.Vitals.Health);
        }
        finally { fish.DestroyItem(); player.transform.position = home; player.Vitals.ResetVitals(); Session.Frames(2); }
        // Donor throws for ID 209, which is outside the range it accepts.
        Assert.Throws<System.ArgumentOutOfRangeException>(() => NativeFishCombat.Donor(209));
    }

    [Fact]
    public void BirdsTakeOnlyDeadFishAndTheListedRustwaterCatches()
    {
        // Spawns a creature on the server and sets its Hp to 0, so it counts as dead.
        Creature Dead(byte id, bool fish = true)
        {
            var go = new GameObject("c", typeof(NetworkObject));
            var c = fish ? go.AddComponent<Fish>() : go.AddComponent<Creature>();
            c.SetID(id); NetworkManager.Instances.Single().ServerManager.Spawn(c.gameObject); c._hp.Value = 0; return c;
        }
        var mackerel = Dead(221); var shark = Dead(232); var frostbound = Dead(209); var native = Dead(10); var crab = Dead(11, false);
        Assert.True(JaltanixBirdStealing.Edible(mackerel) && JaltanixBirdStealing.Edible(shark) && JaltanixBirdStealing.Edible(native));
        // Frostbound 209 is not edible even dead, and neither is the non-fish creature 11.
        Assert.False(JaltanixBirdStealing.Edible(frostbound) || JaltanixBirdStealing.Edible(crab));
        // The same mackerel is not edible once its Hp is above 0.
        mackerel._hp.Value = 10; Assert.False(JaltanixBirdStealing.Edible(mackerel));
        foreach (var c in new[] { mackerel, shark, frostbound, native, crab }) c.DestroyItem();
    }

    [Fact]
    public void InARustwaterZoneEachBaitCatchesFromItsOwnPool()
    {
        var manager = CreatureManager.Instance; var at = new Vector3(20f, 0f, 20f);
        OnRustwater(at, () =>
        {
            // Two hundred worm draws in the zone at (20, 0, 20) must all fall in 220–227 and
            // include 224 at least once.
            var worm = Enumerable.Range(0, 200).Select(_ => manager.GetRandomItem(at, Bait("jaltanix.rust_worm").ItemWeights).ItemToSpawn.ID).ToArray();
            Assert.All(worm, id => Assert.InRange(id, 220, 227));
            Assert.Contains(worm, id => id == 224);
            Assert.Equal(232, manager.GetRandomItem(at, Bait("jaltanix.predator_bait").ItemWeights).ItemToSpawn.ID);
            // 150 m east the shrimp bait yields 234, while the predator bait yields nothing there.
            Assert.Equal(234, manager.GetRandomItem(at + new Vector3(150f, 0f, 0f), Bait("jaltanix.colossal_shrimp_bait").ItemWeights).ItemToSpawn.ID);
            Assert.Null(manager.GetRandomItem(at + new Vector3(150f, 0f, 0f), Bait("jaltanix.predator_bait").ItemWeights));
        });
    }

    [Fact]
    public void ShallowWaterNeverGivesTheRarestThreeAndEachBaitFavoursItsFish()
    {
        Assert.Equal(0f, JaltanixRarity.RustWeight(0, 7, 1));
        // Each expected value is written as a base weight times a factor. For example, (0, 0, 0)
        // gives 5200 × 1.5 = 7800, and (0, 7, 1) gives 0.
        Assert.Equal(5200f * 1.5f, JaltanixRarity.RustWeight(0, 0, 0));
        Assert.Equal(100f * .75f, JaltanixRarity.RustWeight(1, 5, 0), 3);
        Assert.Equal(1000f * 1.6f, JaltanixRarity.RustWeight(1, 3, 1), 3);
        Assert.Equal(10f * 3f, JaltanixRarity.RustWeight(1, 7, 1), 3);
    }

    [Fact]
    public void ARifleShotAtSharkSawFrom20MetresArrivesAndHurtsIt()
    {
        CastPredatorBait(slot =>
        {
            AwaitShark(); var shark = Living(232).Single(); int hp = shark.Hp;
            var aim = shark.transform.position;
            // Takes the weapon data of spawnable 54 from its `_weaponInfo` field.
            var info = FaunaPack.Read<WeaponInfo>(GameInfo.GetSpawnable(54), "_weaponInfo");
            // Fired from 20 m behind the shark's position, along +z, straight at it.
            ProjectileManager.Instance.AddProjectile(game.Player, info, true, aim - Vector3.forward * 20f, Vector3.forward, 0, 1, false, false);
            Session.Frames(12);
            Assert.True(shark.Hp < hp);
        });
    }

    [Fact]
    public void PredatorBaitInAFishZoneSummonsOneSharkSawAndSpendsOneCharge()
    {
        var inventory = game.Player.Inventory;
        CastPredatorBait(slot =>
        {
            AwaitShark();
            Assert.Single(Living(232));
            // The catch used the single charge and cleared the selected bait.
            Assert.Equal((0, 0), (inventory._ownedBaits[slot - 1], inventory.CurBait));
            // One charge is equipped again and 12 s pass. There must still be one shark and the
            // charge unspent, so no second shark was summoned while the first lives.
            inventory._ownedBaits[slot - 1] = 1; inventory.ServerSetCurBait(slot);
            for (int i = 0; i < 48; i++) HostLoop.Frame(.25f);
            Assert.Single(Living(232));
            Assert.Equal(1, inventory._ownedBaits[slot - 1]);
        });
    }

    [Fact]
    public void ShrimpBaitOnRustwaterRaisesOneColossalShrimpWhoseBarFollowsItsPhases()
    {
        // Two charges are equipped at (0, −2, 8), so one spent charge leaves 1.
        Cast("jaltanix.colossal_shrimp_bait", 2, new Vector3(0f, -2f, 8f), slot =>
        {
            Session.Frames(30);
            var shrimp = Living(234).Single(); var attempt = Object.FindObjectOfType<JaltanixBossBaitAttempt>();
            Assert.Equal(1, game.Player.Inventory._ownedBaits[slot - 1]);
            Assert.True(attempt.Spawned);
            string Text(string name) => Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Single(t => t.name == name).text;
            // The bar shows the HP with a space between thousands.
            Assert.Equal(("COLOSSAL SHRIMP", "325 000 / 325 000", "PHASE I"), (Text("Creature name"), Text("HP current max"), Text("Phase")));
            // 150000 of 325000 Hp must switch the brain and the bar to phase II.
            shrimp._hp.Value = 150000;
            Session.Frames(2);
            Assert.Equal((2, "PHASE II"), (shrimp.GetComponent<ColossalShrimpBrain>().Phase, Text("Phase")));
            // Moving the attempt to (0, 1, 8) must clear its Spawned flag.
            attempt.transform.position = new Vector3(0f, 1f, 8f);
            Session.Frames(2);
            Assert.False(attempt.Spawned);
        });
    }

    [Fact]
    public void RustwaterCatchesAreNamedInThePlayersLanguage()
    {
        var eel = new GameObject("eel").AddComponent<Item>(); eel.SetID(223);
        var before = LocalizationSettings.SelectedLocale;
        try
        {
            // Sixty-one frames pass after each locale change before the names are read.
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("ru-RU"); Session.Frames(61);
            Assert.Equal("Угорь кораблекрушений", eel.GetName());
            Assert.StartsWith("LVL1: бюджетная", Bait("jaltanix.rust_worm").Description);
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("en"); Session.Frames(61);
            Assert.Equal("Wreck Eel", eel.GetName());
        }
        finally { LocalizationSettings.SelectedLocale = before; Session.Frames(61); Object.Destroy(eel.gameObject); }
    }

    [Fact]
    public void APetrelBesideAPlayerSnatchesTheDeadFishFromTheirHand()
    {
        var player = game.Player; var server = NetworkManager.Instances.Single().ServerManager;
        var fish = Object.Instantiate(GameInfo.IDToItem(221), player.transform.position, Quaternion.identity);
        server.Spawn(fish.gameObject); fish.Creature._hp.Value = 0;
        fish.SetSyncedHolder(player, true); player.Holding.SetHeldItem(fish);
        var bird = new GameObject("petrel", typeof(NetworkObject)).AddComponent<Bird>(); bird.SetID(237);
        server.Spawn(bird.gameObject);
        try
        {
            // At 4 m above the player, 40 tries snatch nothing. At 2 m the bird takes the dead
            // fish within 40 tries, emptying the hand and clearing the fish's holder.
            bird.transform.position = player.transform.position + Vector3.up * 4f;
            for (int i = 0; i < 40; i++) JaltanixBirdStealing.TryHeld(bird, player);
            Assert.Same(fish, player.Holding.HeldItem);
            bird.transform.position = player.transform.position + Vector3.up * 2f;
            for (int i = 0; i < 40 && !bird.CaughtItem; i++) JaltanixBirdStealing.TryHeld(bird, player);
            Assert.Same(fish, bird.CaughtItem);
            Assert.Null(player.Holding.HeldItem);
            Assert.Null(fish.SyncedHolder);
        }
        finally { player.Holding.SetHeldItem(null); fish.DestroyItem(); bird.DestroyItem(); }
    }

    [Fact]
    public void ACatchPutInTheHotbarShowsItsOwnModelInTheSlot()
    {
        var player = game.Player; var fish = Bring(221, player.transform.position);
        // The slot is picked before the fish goes into the inventory.
        int slot = player.Inventory.GetOpenSlot(-1);
        try
        {
            // The holder is set one frame ahead of the inventory move. The slot's Model child must
            // then show the catch's own mesh and snapshot materials.
            Server.Instance.SetItemHolder(fish, player, null); Session.Frames(1);
            Server.Instance.PutItemInInventory(player, fish, (byte)slot); Session.Frames(2);
            var model = player.Inventory._itemSlots[slot].transform.Find("Model");
            Assert.Equal("JALTANIX native slot visual", model.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.All(model.GetComponent<Renderer>().sharedMaterials, m => Assert.Equal("JALTANIX slot-owned snapshot", m.name));
        }
        finally { player.Inventory.RemoveItem(fish); fish.DestroyItem(); Session.Frames(2); }
    }
}
