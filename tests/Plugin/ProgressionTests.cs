/*
 * Covers Jaltanix progression in two classes. ProgressionRuleTests calls the pure helpers
 * directly: weapon tier encoding on the damage ladders, the island cap and its restore from player
 * progress, and the one-time merge of per-player quests into a shared record. ProgressionGameTests
 * drives the real server in the started game: world save and load, a save blocked by a missing
 * weapon, item tiers, cooking, the item registry, shop refusals, NPC quests, and motor, bullet and
 * radio purchases. AtRustwaterHub and LoadDock each load a small island 6 scene for the tests that
 * need one. The game tests undo their changes to money, position, held items, progression and
 * scenes in finally blocks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Progress = TORTENEX.DLC.JALTANIX.Progression.RustwaterProgression.Progress;
using World = TORTENEX.DLC.JALTANIX.Progression.RustwaterProgression.World;
using JALTANIX.Host;

public class ProgressionRuleTests
{
    [Fact]
    public void SavedWeaponTiersDecodeFromBothFormatsAndTheIslandGatesCapTheLadder()
    {
        // Encode sets the 0x80 tag bit over a clamped step, so -3 becomes step 0 and gives 0x80.
        Assert.Equal(0x80, JaltanixDamageLadders.Encode(240, -3));
        // Step 99 clamps to weapon 240's top step, 16.
        Assert.Equal(0x80 + 16, JaltanixDamageLadders.Encode(240, 99));
        // Decode strips the tag bit, so 0x85 gives step 5.
        Assert.Equal(5, JaltanixDamageLadders.Decode(240, 0x85));
        // 0xFF leaves 127 once the tag is stripped, and that clamps to 16.
        Assert.Equal(16, JaltanixDamageLadders.Decode(240, 0xFF));
        // A legacy byte is an old tier: it maps to the first step dealing at least its old damage.
        Assert.Equal(4, JaltanixDamageLadders.Decode(240, 13));
        // The legacy mapping depends on each weapon's own ladder: old tier 12 on weapon 242 lands
        // on step 4, the same step that old tier 13 reaches on weapon 240.
        Assert.Equal(4, JaltanixDamageLadders.Decode(242, 12));
        Assert.Equal(1, JaltanixDamageLadders.Decode(244, 1));
        Assert.Equal(12, JaltanixDamageLadders.Decode(241, 20));
        var barracuda = JaltanixDamageLadders.Get(240);
        // The gate for 5 holds weapon 240 at step 0, while the gate for 7 allows up to step 10.
        Assert.Equal(0, barracuda.Cap(5));
        Assert.Equal(10, barracuda.Cap(7));
        // Island8Cap takes a weapon ID and four progress inputs. Changing only those inputs moves
        // weapon 243's cap between 4 and 7, and weapon 240 with none of them set still reaches 13.
        Assert.Equal(4, JaltanixDamageLadders.Island8Cap(243, true, 0, false, false));
        Assert.Equal(6, JaltanixDamageLadders.Island8Cap(244, true, 2, false, false));
        Assert.Equal(7, JaltanixDamageLadders.Island8Cap(243, false, 0, false, true));
        Assert.Equal(13, JaltanixDamageLadders.Island8Cap(240, false, 0, false, false));
    }

    [Fact]
    public void TheIslandCapFollowsTheUnlocksAndEachUnlockOpensTheOnesBeforeIt()
    {
        var w = new World();
        // Comparing calls that differ in a single argument shows that argument's effect on the
        // cap.
        Assert.Equal(4, JaltanixIslandAccess.Maximum(w, 3, 4, false, 255, 6, 7, 8));
        Assert.Equal(3, JaltanixIslandAccess.Maximum(w, 3, 255, false, 5, 255, 7, 8));
        Assert.Equal(3, JaltanixIslandAccess.Maximum(w, 2, 3, false, 5, 6, 7, 8));
        // Against the call above, 255 in place of the second number lowers the cap from 3 to 2.
        Assert.Equal(2, JaltanixIslandAccess.Maximum(w, 2, 255, false, 5, 6, 7, 8));
        // Against the third call, setting the flag raises the cap to 6.
        Assert.Equal(6, JaltanixIslandAccess.Maximum(w, 2, 3, true, 5, 6, 7, 8));
        w.Island7Unlocked = true;
        // The world's own unlock flag lifts the cap further, to 7.
        Assert.Equal(7, JaltanixIslandAccess.Maximum(w, 2, 3, false, 5, 6, 7, 8));
        w.Island8Unlocked = w.Island9Unlocked = true;
        // With islands 8 and 9 unlocked the cap is 8, even when the last number is 255.
        Assert.Equal(8, JaltanixIslandAccess.Maximum(w, 2, 3, false, 5, 6, 7, 255));

        // Restore derives the unlock flags from player progress. A player with the final boss and
        // the Frostbound heart turned in opens islands 6, 7 and 8 but not 9, even though
        // Island6Unlocked started false.
        var heart = new World { Island6Unlocked = false, Players = { new Progress { FinalBossTurnedIn = true, Frostbound = new FrostboundProgress { HeartTurnedIn = true } } } };
        JaltanixIslandAccess.Restore(heart);
        Assert.True(heart.Island6Unlocked && heart.Island7Unlocked && heart.Island8Unlocked && !heart.Island9Unlocked);
        var boss = new World { Players = { new Progress { FinalBossTurnedIn = true } } };
        JaltanixIslandAccess.Restore(boss);
        // The final boss alone does not open island 7.
        Assert.False(boss.Island7Unlocked);
        // ExplicitIslandAccess opens island 9, and island 7 along with it.
        var cheat = new World { ExplicitIslandAccess = true };
        JaltanixIslandAccess.Restore(cheat);
        Assert.True(cheat.Island9Unlocked && cheat.Island7Unlocked);
    }

    [Fact]
    public void AnOldWorldMergesEveryPlayersQuestsIntoOneSharedRecordOnce()
    {
        // The inputs show the merge rules. Caught values of 2 and 5 give 5, and Fish[0] values of
        // 1 and 3 give 3, not their sums. FishMask bits combine (1 | 2 = 3). b's BramRewardPaid
        // carries over, while a's Slot8Unlocked does not reach the shared record.
        var a = new Progress { Caught = 2, Slot8Unlocked = true, Fish = { [0] = 1 }, Frostbound = new FrostboundProgress { FishMask = 1 } };
        var b = new Progress { Caught = 5, BramRewardPaid = true, Fish = { [0] = 3 }, Frostbound = new FrostboundProgress { FishMask = 2, Hunts = 4 } };
        // Version 2 marks a world whose quests are still stored per player, and Migrate raises it
        // to 3.
        var world = new World { Version = 2, Players = { a, b } };
        JaltanixSharedQuests.Migrate(world);
        var shared = world.SharedQuests;
        Assert.Equal(5, shared.Caught);
        Assert.True(shared.BramRewardPaid);
        Assert.False(shared.Slot8Unlocked);
        Assert.Equal(3, shared.Fish[0]);
        Assert.Equal(3, shared.Frostbound.FishMask);
        Assert.Equal(4, shared.Frostbound.Hunts);
        Assert.NotNull(shared.Luminous);
        Assert.Equal(3, world.Version);
        // Raising b's Caught to 9 and migrating again leaves the shared count at 5, so the merge
        // happens only once.
        b.Caught = 9;
        JaltanixSharedQuests.Migrate(world);
        Assert.Equal(5, world.SharedQuests.Caught);
    }
}

[Collection("started game")]
public class ProgressionGameTests
{
    private readonly StartedGame game;
    public ProgressionGameTests(StartedGame game) { this.game = game; }

    [Fact]
    public void SharedQuestProgressIsWrittenIntoTheWorldSaveAndReadBackOnLoad()
    {
        // The shared record is changed, saved, cleared in memory and then loaded back, so the 4
        // can only come from the save file.
        var shared = RustwaterProgression.Get(game.Player);
        int before = shared.Fragments;
        try
        {
            shared.Fragments = 4;
            SaveManager.SaveServer(true);
            // The written world JSON must contain the JaltanixRustwater key.
            Assert.Contains("\"JaltanixRustwater\":", File.ReadAllText(Path.Combine(SaveSystem.Folder, StandInScene.WorldName + ".json")));
            shared.Fragments = 0;
            SaveSystem.LoadAllServers();
            // The record is fetched again after loading rather than reusing shared.
            Assert.Equal(4, RustwaterProgression.Get(game.Player).Fragments);
        }
        finally { RustwaterProgression.Get(game.Player).Fragments = before; SaveManager.SaveServer(true); }
    }

    [Fact]
    public void TheWorldIsNotSavedWhileAWeaponDefinitionIsMissing()
    {
        // Reaches GameInfo's private ID-to-spawnable table through reflection, so weapon 245 can
        // be taken out and put back.
        var table = (Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), "_idToSpawnable").GetValue(null);
        var lance = table[245];
        var save = SaveManager.CurServerSave;
        var errors = new List<string>();
        Application.LogCallback log = (text, trace, type) => { if (type == LogType.Error) errors.Add(text); };
        Application.logMessageReceived += log;
        try
        {
            table.Remove(245);
            // -1 marks the save as untouched, because any save that goes through overwrites it
            // with the live balance.
            save.Money = -1;
            SaveManager.SaveServer(true);
            // Two blocked saves must log exactly one error that names 245, and neither may write
            // the money.
            SaveManager.SaveServer(true);
            Assert.Equal(-1, save.Money);
            Assert.Single(errors, e => e.Contains("245"));
            // Once 245 is back, the next save writes the current balance.
            table[245] = lance;
            SaveManager.SaveServer(true);
            Assert.Equal(MoneyManager.GetMoney(), save.Money);
        }
        finally { table[245] = lance; Application.logMessageReceived -= log; }
    }

    [Fact]
    public void AWeaponsUpgradeTierIsSavedTaggedAndRestoredOnLoad()
    {
        // 0x85 is the tagged form of step 5. Loading it must set the weapon's ammo type to 5 and
        // its damage to that step's ladder damage.
        var saved = new SavedItem { ItemID = 240, AmmoType = 0x85, Position = new Vector3(0f, 40f, 0f) };
        var item = SaveManager.SavedItemToItem(saved);
        try
        {
            Assert.Equal(5, item.Weapon.Attachments.AmmoType);
            Assert.Equal(JaltanixDamageLadders.Get(240).Damage[5], item.Weapon.Attachments.Damage);
            // The source record stays tagged, and saving the live item tags the tier again.
            Assert.Equal(0x85, saved.AmmoType);
            Assert.Equal(0x85, SaveManager.ItemToSavedItem(-1, item).AmmoType);
        }
        finally { item.DestroyItem(); Session.Frames(1); }
    }

    [Fact]
    public void TheBrazierCooksFishButNotTheRazorgull() => AtRustwaterHub(() =>
    {
        // The hub's brazier: the game's grill, borrowed and assembled by the hub's own binding.
        var grill = Object.FindObjectsOfType<GrillBox>().Single(g => g.GetComponentInParent<JaltanixCookingStation>());
        // Both items spawn at the centre of the grill's collider.
        var grate = grill.GetComponent<BoxCollider>().bounds.center;
        var fish = SaveManager.SavedItemToItem(new SavedItem { ItemID = 220, Position = grate });
        var gull = SaveManager.SavedItemToItem(new SavedItem { ItemID = 233, Position = grate });
        try
        {
            // After ten frames the fish (220) has started to cook, while item 233 stays at zero.
            Session.Frames(10);
            Assert.True(fish.Cookness > 0f);
            Assert.Equal(0f, gull.Cookness);
        }
        finally { fish.DestroyItem(); gull.DestroyItem(); Session.Frames(1); }
    });

    [Fact]
    public void AnIslandUnloadKeepsALiveItemWhoseRegistryKeyWasDestroyed()
    {
        // A live item is registered under a separate transform that is destroyed next, leaving an
        // entry whose key no longer exists.
        var item = new GameObject("stray").AddComponent<Item>();
        var key = new GameObject("old key").transform;
        ItemManager.Remove(item, null, null);
        ItemManager.Items[key] = item;
        try
        {
            Object.DestroyImmediate(key.gameObject);
            // After the unload the item must still be registered, now under its own transform.
            ItemManager.Instance.OnIslandUnloaded(0);
            Assert.True(ItemManager.Items.TryGetValue(item.transform, out var found) && found == item);
        }
        finally { ItemManager.Remove(item, null, null); Object.DestroyImmediate(item.gameObject); }
    }

    [Fact]
    public void RustwaterGoodsAreRefusedAwayFromTheRustwaterCounterWhileOtherGoodsSell()
    {
        var player = game.Player; var before = player.Holding.HeldItem; int money = MoneyManager.GetMoney(); var at = player.transform.position;
        player.Holding.SetHeldItem(null);
        try
        {
            MoneyManager.SetMoney(1000);
            // Items 228 and 235 are refused here, so nothing ends up in the player's hand.
            foreach (byte id in new byte[] { 228, 235 })
            {
                Server.Instance.BuyItem(id, player, null, at, Quaternion.identity, false); Session.Frames(2);
                Assert.False(player.Holding.HeldItem);
            }
            // Item 30 sells normally, and 1000 - 940 shows it cost 60.
            Server.Instance.BuyItem(30, player, null, at, Quaternion.identity, false); Session.Frames(2);
            Assert.Equal(30, player.Holding.HeldItem.ID);
            Assert.Equal(940, MoneyManager.GetMoney());
        }
        finally
        {
            var held = player.Holding.HeldItem; player.Holding.SetHeldItem(before);
            if (held && held != before) held.DestroyItem();
            MoneyManager.SetMoney(money); Session.Frames(1);
        }
    }

    // Island 6's level is not in the stand-in: a scene holding its ground, above the water, and the three markers the
    // Rustwater NPCs stand at, bound by the fauna pack's own scan. The first island is current again once it is gone.
    void AtRustwaterHub(System.Action test)
    {
        // Saves the position, money, a copy of the owned baits and the current island for the
        // finally block.
        var player = game.Player; var home = player.transform.position; int money = MoneyManager.GetMoney();
        var baits = new List<int>(player.Inventory._ownedBaits); var current = Island.CurIsland;
        SceneManager.RegisterScene("JALTANIX_Island_06", () =>
        {
            var holder = new GameObject("IslandHolder").transform;
            // The hub is built far from the other scenes, at -3000, -3000.
            holder.position = new Vector3(-3000f, 0f, -3000f);
            var ground = new GameObject("Ground"); ground.layer = LayerMask.NameToLayer("Level");
            // The ground's centre is at -1 and it is 4 high, so its top is at y = 1, the height
            // the markers use.
            ground.transform.SetParent(holder, false); ground.transform.localPosition = Vector3.down;
            ground.AddComponent<BoxCollider>().size = new Vector3(60f, 4f, 60f);
            var markers = new GameObject("FutureContentMarkers").transform; markers.SetParent(holder, false);
            foreach (var (name, x) in new[] { ("JALTANIX_NPC_Marlowe_Spawn", -8f), ("JALTANIX_Shop_Spawn", 0f), ("ServicePlaza_KeepClear", 8f) })
            { var marker = new GameObject(name).transform; marker.SetParent(markers, false); marker.localPosition = new Vector3(x, 1f, 0f); }
        });
        SceneManager.LoadScene("JALTANIX_Island_06", LoadSceneMode.Additive);
        var scene = SceneManager.GetSceneByName("JALTANIX_Island_06"); var island = scene.GetRootGameObjects()[0].transform;
        var p = RustwaterProgression.Get(player);
        // A JSON round trip makes a detached copy of the progress record to restore from.
        var saved = JsonConvert.DeserializeObject<Progress>(JsonConvert.SerializeObject(p));
        try
        {
            // The pack looks for the island every second and retries a binding at most every five seconds; the hub's
            // facilities then borrow the game's Island 4 and 5 scenes and come up once those are unloaded again.
            bool Up() { var facilities = island.Find("JALTANIX V8 native facilities and shop"); return facilities && facilities.gameObject.activeSelf; }
            // Up to 900 frames are allowed, enough for the scan and the binding retries.
            for (int i = 0; i < 900 && !Up(); i++) Session.Frames(1);
            test();
        }
        finally
        {
            // Copies only the public int and bool fields back from the copy.
            foreach (var f in typeof(Progress).GetFields()) if (f.FieldType == typeof(int) || f.FieldType == typeof(bool)) f.SetValue(p, f.GetValue(saved));
            // The baits list is restored in place, since the same list object is kept.
            player.Inventory._ownedBaits.Clear(); player.Inventory._ownedBaits.AddRange(baits);
            MoneyManager.SetMoney(money); player.transform.position = home;
            SceneManager.UnloadSceneAsync(scene); Session.Frames(2); Island.CurIsland = current;
        }
    }

    [Fact]
    public void TheIsland7ArmoryAndTheRustwaterHubBindFromTheirShippedPlaceholdersAndTheHubSellsABackpack()
    {
        // OnIsland7 supplies island 7's root. Its armory must hold exactly these three equipment
        // counters, in this order.
        Island7Tests.OnIsland7(island7 =>
        {
            var armory = island7.Find("Frostbound native shops");
            Assert.True(armory && armory.gameObject.activeSelf);
            Assert.Equal(new[] { "Backpack", "BodyArmor", "AmmoSupply" }.Select(m => "JALTANIX Equipment " + m), armory.GetComponentsInChildren<JaltanixEquipmentPurchasable>().Select(c => c.name));
        });
        AtRustwaterHub(() =>
        {
            var player = game.Player; var state = JaltanixPlayerEquipment.Get(player);
            var counter = GameObject.Find("JALTANIX Equipment Backpack").GetComponent<JaltanixEquipmentPurchasable>();
            try
            {
                // At the counter, 400,000 minus the backpack's price of 350,000 leaves 50,000.
                player.transform.position = counter.transform.position;
                MoneyManager.SetMoney(400_000);
                counter.Interact(player); Session.Frames(2);
                Assert.True(state.BackpackOwned);
                Assert.Equal(50_000, MoneyManager.GetMoney());
            }
            finally { state.BackpackOwned = false; state.BackpackLevel = 0; }
        });
    }

    // Talks are rate-limited to one every 0.65 s.
    void Talk(byte npc) { var who = NPCManager.GetNpc(npc); game.Player.transform.position = who.transform.position; who.OnInteract(game.Player); Session.Frames(45); }

    [Fact]
    public void BramsArrivalQuestIsAcceptedAndOnThreeCatchesPaysItsRewardOnce() => AtRustwaterHub(() =>
    {
        var player = game.Player; var p = RustwaterProgression.Get(player); int money = MoneyManager.GetMoney();
        // The bait index is 1-based, hence worm - 1. A worm index past the end of the list counts
        // as zero owned.
        int worm = GameInfo.GetIndexOfBait(GameInfo.AllBaits.Find(b => b && b.name == "jaltanix.rust_worm"));
        int worms = worm <= player.Inventory._ownedBaits.Count ? player.Inventory._ownedBaits[worm - 1] : 0;
        // Resets the quest to before acceptance.
        p.Arrival = 0; p.Caught = 0; p.BramRewardPaid = false;
        Talk(202);
        Assert.Equal(1, p.Arrival);
        // Talking again before three catches leaves the quest at stage 1.
        Talk(202);
        Assert.Equal(1, p.Arrival);
        p.Caught = 3;
        // With three catches the quest reaches stage 2, and the talk after that pays 200,000 and
        // five rust worms.
        Talk(202);
        Assert.Equal(2, p.Arrival);
        Talk(202);
        Assert.Equal(money + 200000, MoneyManager.GetMoney());
        Assert.Equal(worms + 5, player.Inventory._ownedBaits[worm - 1]);
    });

    [Fact]
    public void MarloweTakesHeldFragmentsAndTheSixthEndsTheHuntWithItsReward() => AtRustwaterHub(() =>
    {
        var player = game.Player; var p = RustwaterProgression.Get(player); int money = MoneyManager.GetMoney();
        // Hold spawns a fragment (item 231) at the player, makes the player its synced holder and
        // puts it in hand.
        Item Hold() { var piece = SaveManager.SavedItemToItem(new SavedItem { ItemID = 231, Position = player.transform.position }); piece.SetSyncedHolder(player, true); player.Holding.SetHeldItem(piece); return piece; }
        p.Bait = 2; p.Hunt = 0; p.Fragments = 0; p.ShrimpBaitGranted = p.FinalBossTurnedIn = false;
        Talk(200);
        Assert.Equal(1, p.Hunt);
        var first = Hold();
        // Talking while holding a fragment consumes it and counts one.
        Talk(200);
        Assert.True(first.IsDestroying);
        Assert.Equal(1, p.Fragments);
        // Setting the count to 5 makes the next handed-in fragment the sixth, which ends the hunt.
        p.Fragments = 5; Hold();
        Talk(200);
        Assert.Equal((2, 6, true, true), (p.Hunt, p.Fragments, p.FinalBossAccepted, p.ShrimpBaitGranted));
        // The hunt pays 180,000 and leaves the hand empty.
        Assert.Equal(money + 180000, MoneyManager.GetMoney());
        Assert.False(player.Holding.HeldItem);
    });

    /// <summary>
    /// Builds an island 6 dock at 3000, 3000 with ground, a player spawn under a SpawnManager, and
    /// a bullet upgrade stand with a trigger collider. The stand's private _interactCol is set
    /// through reflection so it uses that collider.
    /// </summary>
    static Scene LoadDock()
    {
        SceneManager.RegisterScene("JALTANIX_Island_06", () =>
        {
            var holder = new GameObject("IslandHolder");
            holder.transform.position = new Vector3(3000f, 0f, 3000f);
            var ground = new GameObject("Ground");
            ground.transform.SetParent(holder.transform, false);
            ground.transform.localPosition = new Vector3(0f, -1f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(60f, 4f, 60f);
            var spawn = new GameObject("PlayerSpawnPoint");
            spawn.transform.SetParent(new GameObject("SpawnManager").transform, false);
            spawn.transform.parent.SetParent(holder.transform, false);
            spawn.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            var stand = new GameObject("Bullet upgrade");
            stand.transform.SetParent(holder.transform, false);
            stand.transform.localPosition = new Vector3(0f, 1.5f, -3f);
            var col = stand.AddComponent<BoxCollider>();
            col.isTrigger = true;
            AccessTools.Field(typeof(Interactable), "_interactCol").SetValue(stand.AddComponent<BulletPurchasable>(), col);
        });
        SceneManager.LoadScene("JALTANIX_Island_06", LoadSceneMode.Additive);
        // Returns the most recently loaded scene, which is the one just loaded.
        return SceneManager.GetSceneAt(SceneManager.sceneCount - 1);
    }

    // The island binding makes the dock the current island; the first island is current again once it is gone.
    static void UnloadDock(Scene scene, Island island) { SceneManager.UnloadSceneAsync(scene); Session.Frames(2); Island.CurIsland = island; }

    [Fact]
    public void AMotorIsBoughtOnlyAtItsIslandStationAndCostsTheServerPrice()
    {
        var player = game.Player; var boat = BoatManager.Boat;
        int money = MoneyManager.GetMoney(); var home = player.transform.position;
        RustwaterProgression.GetPersonal(player);
        var island = Island.CurIsland; var scene = LoadDock();
        try
        {
            var station = scene.GetRootGameObjects()[0].GetComponentInChildren<MotorPurchasable>();
            Assert.True(station);
            // The boat must have seven motors.
            Assert.Equal(7, boat._motors.Count);
            MoneyManager.SetMoney(3_000_000);
            // Away from the station, buying motor 3 leaves the motor at 0.
            Server.Instance.BuyBoatMotor(player, 3, 1); Session.Frames(2);
            Assert.Equal(0, boat.MotorIndex);
            player.transform.position = station.transform.position + Vector3.up;
            // At the station, motor 4 is refused.
            Server.Instance.BuyBoatMotor(player, 4, 1); Session.Frames(2);
            Assert.Equal(0, boat.MotorIndex);
            Server.Instance.BuyBoatMotor(player, 3, 1); Session.Frames(2);
            // Motor 3 buys here, and 3,000,000 down to 900,000 means it cost 2,100,000.
            Assert.Equal(3, boat.MotorIndex);
            Assert.Equal(900_000, MoneyManager.GetMoney());
            // Motor 3's force is 1.22 times motor 2's, checked to three decimal places.
            Assert.Equal(boat._motors[2].Force * 1.22f, boat._motors[3].Force, 3);
        }
        finally { boat.ServerSetMotor(0); MoneyManager.SetMoney(money); player.transform.position = home; UnloadDock(scene, island); }
    }

    [Fact]
    public void ABarracudaUpgradesAtAnIsland6BulletStationUpToItsGate()
    {
        var player = game.Player;
        int money = MoneyManager.GetMoney(); var home = player.transform.position;
        var island = Island.CurIsland; var scene = LoadDock();
        // The Barracuda starts tagged at step 6.
        var gun = SaveManager.SavedItemToItem(new SavedItem { ItemID = 240, AmmoType = 0x86, Position = home }).Weapon;
        try
        {
            gun.SetSyncedHolder(player, true); player.Holding.SetHeldItem(gun);
            MoneyManager.SetMoney(5_000_000);
            // Away from the dock the upgrade is refused, so the weapon stays at 6.
            Server.Instance.BuyBulletUpgrade(gun); Session.Frames(2);
            Assert.Equal(6, gun.Attachments.AmmoType);
            player.transform.position = scene.GetRootGameObjects()[0].transform.Find("Bullet upgrade").position;
            Server.Instance.BuyBulletUpgrade(gun); Session.Frames(2);
            Assert.Equal(7, gun.Attachments.AmmoType);
            // On the dock the hub's equipment discount applies.
            Assert.Equal(5_000_000 - RustwaterEconomy.EquipmentPrice(JaltanixDamageLadders.Get(240).Cost[7]), MoneyManager.GetMoney());
            // The next upgrade is refused at the gate, so the weapon stays at 7.
            Server.Instance.BuyBulletUpgrade(gun); Session.Frames(2);
            Assert.Equal(7, gun.Attachments.AmmoType);
        }
        finally { player.Holding.SetHeldItem(null); gun.DestroyItem(); MoneyManager.SetMoney(money); player.transform.position = home; UnloadDock(scene, island); }
    }

    [Fact]
    public void ABoughtRadioOnAStationSilencesTheGamesChannelForItsOwnStream()
    {
        var player = game.Player; var before = player.Holding.HeldItem; int money = MoneyManager.GetMoney();
        player.Holding.SetHeldItem(null);
        try
        {
            MoneyManager.SetMoney(2000);
            // Item 67 costs 1,500, which takes the balance from 2,000 to 500.
            Server.Instance.BuyItem(67, player, null, player.transform.position, Quaternion.identity, false); Session.Frames(2);
            var radio = (Radio)player.Holding.HeldItem;
            Assert.Equal(500, MoneyManager.GetMoney());
            // The dial starts on 100.0, a station at full strength: the game's channel there goes quiet and the two
            // stream sources, set up like that channel, play at the radio's volume.
            var channel = ((RadioChannel[])AccessTools.Field(typeof(Radio), "_channels").GetValue(radio)).Single(c => c.Frequency == 100f)._channelSource;
            Assert.Equal(0f, channel.volume);
            var streams = radio.GetComponents<AudioSource>();
            Assert.Equal(2, streams.Length);
            // Both stream sources copy the channel's max distance and spatial blend and play at
            // 0.5.
            Assert.All(streams, s => Assert.Equal((0.5f, channel.maxDistance, channel.spatialBlend), (s.volume, s.maxDistance, s.spatialBlend)));
        }
        finally
        {
            var held = player.Holding.HeldItem; player.Holding.SetHeldItem(before);
            if (held && held != before) held.DestroyItem();
            MoneyManager.SetMoney(money); Session.Frames(1);
        }
    }
}
