/*
 * Checks the island 7 content in two layers. Island7RuleTests calls the rule classes directly with
 * hand-built state and fixed numbers: quest order, save migration, core cooldown, armor, backpack
 * levels, bait odds and display geometry. Island7Tests runs against the game started once for the
 * "started game" collection. LoadIsland7 builds a small island scene, and OnIsland7 waits for the
 * pack to bind it before running the test body. Tests that touch player state record it first and
 * restore it afterwards, mostly in finally blocks, so later tests in the collection see the same
 * game.
 */
using System;
using System.Linq;
using TMPro;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Q = TORTENEX.DLC.JALTANIX.Content.Island7.FrostboundQuest;
using R = TORTENEX.DLC.JALTANIX.Content.Island7.FrostboundQuestRules;
using E = TORTENEX.DLC.JALTANIX.Content.Island7.JaltanixEquipmentRules;
using JALTANIX.Host;

/// <summary>
/// These checks run without the started game; only the last one needs Unity objects, to build
/// meshes and transforms.
/// </summary>
public class Island7RuleTests
{
    [Fact]
    public void QuestsOpenOneAfterAnotherAndAcceptOnlyOnce()
    {
        // A fresh progress is locked, so even the first quest can't be accepted until Unlocked is
        // set.
        var p = new FrostboundProgress();
        Assert.False(R.Accept(p, Q.FirstHole));
        p.Unlocked = true;
        // ThickIce stays closed while FirstHole is still open.
        Assert.False(R.Available(p, Q.ThickIce));
        Assert.True(R.Accept(p, Q.FirstHole));
        // A second Accept of the same quest returns false, so each quest is taken once.
        Assert.False(R.Accept(p, Q.FirstHole));
        // FishMask 3 sets the two low bits, which is enough for FirstHole even with both extra
        // flags passed as false.
        p.FishMask = 3;
        Assert.True(R.Objectives(p, Q.FirstHole, false, false));
        p.EiraFirstDone = true;
        // Once EiraFirstDone is set, the current quest for NPC 203 moves on to ThickIce.
        Assert.Equal(Q.ThickIce, R.Current(p, 203));
        Assert.True(R.Accept(p, Q.ThickIce));
        // ThickIce has just been accepted, so none of its objectives are met yet.
        Assert.False(R.Objectives(p, Q.ThickIce, false, false));
        // Holt's Warden needs the kill and the held core; Lynn's ColdCore opens only once the Warden is killed and done.
        p.HuntRewarded = true;
        // With HuntRewarded set, NPC 204's current quest becomes the Warden.
        Assert.Equal(Q.Warden, R.Current(p, 204));
        Assert.True(R.Accept(p, Q.Warden));
        // The held-core flag alone is not enough while the kill is still missing.
        Assert.False(R.Objectives(p, Q.Warden, true, false));
        p.WardenKilled = true;
        Assert.True(R.Objectives(p, Q.Warden, true, false));
        p.WardenDone = true;
        // ColdCore opens on WardenDone, not just on WardenKilled.
        Assert.True(R.Available(p, Q.ColdCore));
        p.ResearchDone = true;
        // ResearchDone moves NPC 205 on to Heart, while Recovery stays closed.
        Assert.Equal(Q.Heart, R.Current(p, 205));
        Assert.False(R.Available(p, Q.Recovery));
        Assert.True(R.Accept(p, Q.Heart));
        // Accepting Heart also sets WyvernUnlocked.
        Assert.True(p.WyvernUnlocked);
    }

    [Fact]
    public void OldSavesAreRebuiltFromTheLegacyFlagsAndNewerOnesOnlyBackfilled()
    {
        // This version 1 save has only the old flags, so Migrate must infer the steps that came
        // before them.
        var legacy = new FrostboundProgress { Version = 1, FisherAccepted = true, WardenKilled = true, FishMask = 0xFF, Hunts = 0xF };
        // Migrate returns true when it changed the save.
        Assert.True(R.Migrate(legacy));
        // Accepting the fisher and killing the Warden imply the earlier quests were finished and
        // paid, so those flags are filled in. WardenDone is not inferred.
        Assert.True(legacy.EiraFirstDone && legacy.EiraSecondAccepted && legacy.FisherPaid && legacy.HuntRewarded && legacy.WardenAccepted);
        Assert.False(legacy.WardenDone);
        // The masks are cut down to the bits the newer save uses. 0xFF keeps its low five bits
        // (31), 0xF keeps its low three (7), and the version is raised to 3.
        Assert.Equal((31, 7, 3), (legacy.FishMask, legacy.Hunts, legacy.Version));
        // A version 2 save is only backfilled: WardenDone implies HuntRewarded.
        var v2 = new FrostboundProgress { Version = 2, WardenDone = true };
        Assert.True(R.Migrate(v2));
        Assert.True(v2.HuntRewarded && v2.Version == 3);
        // Migrating a save that is already current changes nothing and returns false.
        Assert.False(R.Migrate(v2));
    }

    [Fact]
    public void TheIceCoreCooldownRoundsUpAndEndsAtItsDeadline()
    {
        // Times are in DateTime ticks, and the deadline is computed from a start of 1000 seconds.
        long now = 1000 * TimeSpan.TicksPerSecond, deadline = FrostboundRituals.CoreDeadline(now);
        // Right after the deadline is set, 600 whole seconds remain.
        Assert.Equal(600, FrostboundRituals.CoreRemaining(deadline, now));
        // One tick short of the deadline still reads as 1 second, because the remainder rounds up.
        Assert.Equal(1, FrostboundRituals.CoreRemaining(deadline, deadline - 1));
        Assert.Equal(0, FrostboundRituals.CoreRemaining(deadline, deadline));
        // Adding the cooldown to long.MaxValue throws OverflowException instead of wrapping round.
        Assert.Throws<OverflowException>(() => FrostboundRituals.CoreDeadline(long.MaxValue));
    }

    [Fact]
    public void ArmorAbsorbsItsTierShareUntilItBreaksAndUpgradesKeepTheWornFraction()
    {
        // The tier is recorded but no armor is worn yet, so a 1000-point hit passes through whole.
        var state = new JaltanixEquipmentState { ArmorTier = 2, Version = 2 };
        Assert.Equal(1000, E.Absorb(state, 1000));
        // Equipping the bought armor succeeds once; the second call finds it already worn.
        Assert.True(E.EquipPurchasedArmor(state));
        Assert.False(E.EquipPurchasedArmor(state));
        // With only 400 armor left, the armor soaks 400 and the remaining 600 passes through.
        // Running out takes the armor off.
        state.CurrentArmor = 400;
        Assert.Equal(600, E.Absorb(state, 1000));
        Assert.False(state.HasBodyArmor);
        var worn = new JaltanixEquipmentState { HasBodyArmor = true, CurrentArmor = 750, Version = 2 };
        // An upgrade to tier 1 is refused, while tier 2 goes through.
        Assert.False(E.UpgradeArmor(worn, 1));
        Assert.True(E.UpgradeArmor(worn, 2));
        // The 750 worn points become 1500 of the new 3000, keeping the same worn fraction.
        Assert.Equal((1500, 3000), (worn.CurrentArmor, worn.ArmorMax));
        // A save from before version 2 keeps its fraction of the old maximum.
        var old = new JaltanixEquipmentState { ArmorTier = 3, HasBodyArmor = true, CurrentArmor = 100, ArmorMax = 200, Version = 1 };
        // Normalize rescales version 1 saves. 100 of 200 is half, so tier 3 comes back as 2500 of
        // 5000 and the save is marked version 2.
        old.Normalize();
        Assert.Equal((2500, 5000, 2), (old.CurrentArmor, old.ArmorMax, old.Version));
    }

    [Fact]
    public void BackpackLevelsOpenFourPerIslandAndItsSlotsStopAtTheGrid()
    {
        // MaxLevel takes an island number. Island 5 has no level (-1), island 7 opens 4, and
        // island 20 is capped at 12.
        Assert.Equal((-1, 4, 12), (E.MaxLevel(5), E.MaxLevel(7), E.MaxLevel(20)));
        // Level 1 holds 6 slots and level 12 holds 27.
        Assert.Equal((6, 27), (E.BackpackCapacity(1), E.BackpackCapacity(12)));
        // Level 12 is the top level, so asking for its upgrade price throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => E.UpgradePrice(12));
    }

    [Fact]
    public void FrostBaitOddsMoveTheRareShareAndRollEncountersInOrder()
    {
        // Each table is five weights out of 10000: 3500+3300+2500+0+700 for 214, and
        // 1200+1600+3000+800+3400 for 215.
        Assert.Equal(new[] { 3500, 3300, 2500, 0, 700 }, FrostboundBaitOdds.Normal(1, 214, .07f));
        Assert.Equal(new[] { 1200, 1600, 3000, 800, 3400 }, FrostboundBaitOdds.Normal(1, 215, .07f));
        // RollEncounter walks cumulative bands. Roll 1599 still falls in 209 and 1600 starts 210;
        // 3799 is the last roll giving 211, and 3800 gives 0.
        Assert.Equal(new byte[] { 209, 210, 211, 0 }, new[] { 1599, 1600, 3799, 3800 }.Select(r => FrostboundBaitOdds.RollEncounter(215, r)));
    }

    [Fact]
    public void ShopGoodsLieAlongTheShelfAtItsWidthAndGroundedBodiesRiseOutOfTheFloor()
    {
        // The mesh is one unit wide and three tall, with its base at y 0.
        var mesh = new Mesh { bounds = new Bounds(new Vector3(0f, 1.5f, 0f), new Vector3(1f, 3f, .5f)) };
        var model = new GameObject("merchandise").transform;
        // Fit scales the model from the mesh bounds so that its width becomes 0.6.
        FrostboundDisplayGeometry.Fit(model, mesh, .6f);
        // The two corners of the mesh bounds are moved into world space to measure where the model
        // ended up.
        var placed = new Bounds(model.TransformPoint(new Vector3(-.5f, 0f, -.25f)), Vector3.zero);
        placed.Encapsulate(model.TransformPoint(new Vector3(.5f, 3f, .25f)));
        Assert.Equal(.6f, placed.size.x, 3);
        // The placed model is 0.6 wide, centred on x 0, with its bottom at -0.3.
        Assert.Equal(-.3f, placed.min.y, 3);
        Assert.Equal(0f, placed.center.x, 3);
        var parent = new GameObject("actor").transform; var body = new GameObject("body").transform; body.SetParent(parent, false);
        var part = new GameObject("part").AddComponent<MeshFilter>(); part.transform.SetParent(body, false);
        part.sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
        // A unit cube centred on the body reaches 0.5 below the body's origin. The lift is that
        // 0.5 plus a 0.025 margin, giving 0.525.
        Assert.Equal(.525f, FrostboundDisplayGeometry.KeepAboveFloor(body, new[] { part }), 3);
        part.transform.localPosition = Vector3.up;
        // Raised by one unit, the part's bottom is at +0.5 and already above the floor, so no lift
        // is needed.
        Assert.Equal(0f, FrostboundDisplayGeometry.KeepAboveFloor(body, new[] { part }));
        UnityEngine.Object.Destroy(model.gameObject); UnityEngine.Object.Destroy(parent.gameObject);
    }
}

/// <summary>
/// The game is shared by the whole collection, so each test must leave the player, money and
/// progress as it found them.
/// </summary>
[Collection("started game")]
public class Island7Tests
{
    private readonly StartedGame game;
    public Island7Tests(StartedGame game) { this.game = game; }

    // Island 7's level is not in the stand-in: a scene holding its ground and the markers and cabins the code names.
    static Scene LoadIsland7()
    {
        // The registered builder creates the island when the scene loads: a holder far from the
        // origin, with every child placed in its local space.
        SceneManager.RegisterScene("JALTANIX_Island_07", () =>
        {
            var island = new GameObject("IslandHolder").transform;
            island.position = new Vector3(6000f, 0f, 6000f);
            Transform Add(string name, Vector3 at) { var t = new GameObject(name).transform; t.SetParent(island, false); t.localPosition = at; return t; }
            var ground = Add("Ground", new Vector3(0f, -1f, 0f));
            // The ground is on the Level layer and has a 400 by 400 collider just below the
            // holder.
            ground.gameObject.layer = LayerMask.NameToLayer("Level"); ground.gameObject.AddComponent<BoxCollider>().size = new Vector3(400f, 2f, 400f);
            var cabin = Add("Cabin_FisherSupply", new Vector3(10f, 0f, 10f)); Add("Floor", Vector3.zero).SetParent(cabin, false);
            var bench = Add("Workbench", Vector3.up); bench.SetParent(cabin, false);
            bench.gameObject.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 1f);
            Add("Cabin_BaitTackle", new Vector3(-10f, 0f, 10f));
            // Markers carry the F7_ prefix and lie flat on the XZ plane. The cabins, floor and
            // workbench above use their own names.
            foreach (var (name, x, z) in new[] { ("Eira", 0, 0), ("Holt", 2, 0), ("Lynn", 4, 0), ("WeaponShop", 0, 20), ("BackpackShop", 8, 12), ("ArmorShop", 12, 12), ("AmmoShop", 16, 12), ("Supplies", -20, 20), ("WardenArena", 100, 30), ("WyvernAltar", 60, -60), ("ColdCave", -60, -60), ("FishCave", -60, 60), ("FishLake", 60, 60), ("FishOffshore", 150, 0) })
                Add("F7_" + name, new Vector3(x, 0f, z));
            // The shelves get 18 armory slots and 22 bait slots in rows with 1.5 units between
            // slots, numbered with two digits from 00.
            for (int i = 0; i < 22; i++) { if (i < 18) Add("F7_ArmorySlot" + i.ToString("00"), new Vector3(-30f + i * 1.5f, 1f, 30f)); Add("F7_BaitSlot" + i.ToString("00"), new Vector3(-30f + i * 1.5f, 1f, -30f)); }
            for (int i = 0; i < 9; i++) Add("F7_UpgradeSlot" + i.ToString("00"), new Vector3(-30f + i * 1.5f, 1f, 40f));
        });
        // The scene is loaded additively, so the scenes already loaded stay in place.
        SceneManager.LoadScene("JALTANIX_Island_07", LoadSceneMode.Additive);
        return SceneManager.GetSceneByName("JALTANIX_Island_07");
    }

    // Runs a test on island 7 once the pack's own scan has bound it (its people and armory come up in the same pass),
    // then leaves the island.
    internal static void OnIsland7(Action<Transform> test)
    {
        // The current island is saved so it can be restored, and the island holder is the scene's
        // first root.
        var current = Island.CurIsland; var scene = LoadIsland7(); var island = scene.GetRootGameObjects()[0].transform;
        try
        {
            // The pack looks for the island every second.
            for (int i = 0; i < 300 && !island.Find("Frostbound native shops"); i++) Session.Frames(1);
            test(island);
        }
        finally { SceneManager.UnloadSceneAsync(scene); Session.Frames(2); Island.CurIsland = current; }
    }

    /// <summary>
    /// The bait index is treated as one-based: the owned list is read at i - 1, and a list shorter
    /// than i counts as 0 owned.
    /// </summary>
    static int Bait(Player p, byte id) { int i = GameInfo.GetIndexOfBait(FrostboundPack.Instance.Baits[id]); return p.Inventory._ownedBaits.Count < i ? 0 : p.Inventory._ownedBaits[i - 1]; }

    [Fact]
    public void EirasFirstQuestIsOfferedAcceptedAndTurnedInForItsReward()
    {
        var pack = FrostboundPack.Instance; var player = game.Player; var home = player.transform.position;
        // The player's real progress is swapped for a fresh unlocked one and put back in finally.
        var shared = RustwaterProgression.Get(player); var saved = shared.Frostbound;
        var p = shared.Frostbound = new FrostboundProgress { Unlocked = true };
        // Money, the bait count and the escaped-error count are recorded before the island changes
        // them.
        int money = MoneyManager.GetMoney(), baits = Bait(player, 214), escaped = game.Escaped.Count;
        try
        {
            OnIsland7(_ =>
            {
                var eira = NPCManager.GetNpc(203);
                player.transform.position = eira.transform.position;
                // Looking at Eira shows the island's panel; looking away hides it.
                var look = eira.GetComponentInChildren<NPCInteractable>(); var label = ItemUI.Instance.transform.Find("LookAtText").GetComponent<TMPro.TextMeshProUGUI>();
                // The look-at text is hidden first, so whatever fills it afterwards comes from the
                // hover.
                ItemUI.Instance.ForceHideLookAtText(); look.Hover(); Session.Frames(2);
                Assert.StartsWith("<b>Eira", label.text);
                look.UnHover(); Session.Frames(2);
                Assert.Equal("", label.text);
                // Each talk waits 45 frames for the dialogue to show.
                void Talk() { eira.OnInteract(player); Session.Frames(45); }
                // The first talk only offers the quest.
                Talk();
                Assert.False(FrostboundQuestRules.Accepted(p, FrostboundQuest.FirstHole));
                Assert.StartsWith("Eira — First Hole in the Ice\nEira. Keep a firm grip on that rod.", PlayerUI.NpcText);
                Assert.Contains("Accept: speak again. Decline: step away.\n", PlayerUI.NpcText);
                Assert.Contains("125,000 and 3 Frost Larvae", PlayerUI.NpcText);
                // The second talk accepts it and grants the starter bait, two of bait 214.
                Talk();
                Assert.True(p.EiraFirstAccepted && p.StarterGranted);
                Assert.Equal(baits + 2, Bait(player, 214));
                // A turn-in without the catch is refused.
                Talk();
                Assert.False(p.EiraFirstDone);
                // FishMask 3 meets the objectives, as in the rule checks, so the next talk
                // completes the quest.
                p.FishMask = 3;
                Talk();
                Assert.True(p.EiraFirstDone);
                // The reward is 125,000 plus three more bait, which leaves the player five bait
                // above the starting count.
                Assert.Equal(money + 125000, MoneyManager.GetMoney());
                Assert.Equal(baits + 5, Bait(player, 214));
                // No errors escaped during the dialogue.
                Assert.Equal(escaped, game.Escaped.Count);
            });
        }
        finally
        {
            player.transform.position = home;
            shared.Frostbound = saved; MoneyManager.SetMoney(money);
            // The bait count is written back directly, and only if the list is long enough to hold
            // the slot.
            int slot = GameInfo.GetIndexOfBait(pack.Baits[214]) - 1; if (slot < player.Inventory._ownedBaits.Count) player.Inventory._ownedBaits[slot] = baits;
            Session.Frames(2);
        }
    }

    [Fact]
    public void PickingUpAFrostLarvaTokenTurnsItIntoBait()
    {
        var player = game.Player; int baits = Bait(player, 214);
        // Spawns a bait token just above the player.
        var token = FrostboundPack.Instance.Spawn(214, player.Transform.position + Vector3.up);
        token.PickUp(player, true, true);
        Session.Frames(2);
        Assert.Equal(baits + 1, Bait(player, 214));
        // The token must be gone or being destroyed; Unity's null check covers the destroyed case.
        Assert.True(!token || token.IsDestroying);
        // The token was turned into bait, not put in the player's hand.
        Assert.NotSame(token, player.Holding.HeldItem);
        player.Inventory._ownedBaits[GameInfo.GetIndexOfBait(FrostboundPack.Instance.Baits[214]) - 1] = baits;
    }

    [Fact]
    public void AShopWeaponIsChargedAtItsDisplayedPriceAndHandedOver()
    {
        var player = game.Player; int money = MoneyManager.GetMoney(); var held = player.Holding.HeldItem; var home = player.transform.position;
        Item bought = null;
        try
        {
            OnIsland7(island =>
            {
                // Shop displays sit under the shops group, named by item ID.
                var shop = island.Find("Frostbound native shops/Native display 240").GetComponent<ItemPurchasable>();
                player.transform.position = shop.transform.position;
                shop.Hover(); Session.Frames(1);
                // The price is the text after the last dollar sign, parsed with thousands
                // separators allowed.
                int price = int.Parse(shop.HoverText.Substring(shop.HoverText.LastIndexOf('$') + 1), System.Globalization.NumberStyles.AllowThousands);
                shop.UnHover();
                // At one short of the price, the purchase must fail and take nothing.
                MoneyManager.SetMoney(price - 1);
                shop.Interact(player); Session.Frames(2);
                Assert.Equal(price - 1, MoneyManager.GetMoney());
                // With 1000 to spare, buying leaves exactly 1000 and hands the weapon to the
                // player.
                MoneyManager.SetMoney(price + 1000);
                shop.Interact(player); Session.Frames(2);
                bought = player.Holding.HeldItem;
                Assert.Equal(240, bought.ID);
                Assert.Equal(1000, MoneyManager.GetMoney());
                Assert.Same(player, bought.SyncedHolder);
            });
        }
        finally
        {
            // The bought weapon is released and destroyed, then the original item is taken back
            // out of the inventory and returned to the hand.
            if (bought && bought != held) { bought.SetSyncedHolder(null, true); bought.DestroyItem(0, 255); }
            if (held) { player.Inventory.RemoveItem(held); held.SetSyncedHolder(player, true); }
            player.Holding.SetHeldItem(held); MoneyManager.SetMoney(money); player.transform.position = home;
        }
    }

    [Fact]
    public void FrostbiteSlowsTheLocalPlayerOnlyWhileOnTheIsland()
    {
        var pack = FrostboundPack.Instance; var player = game.Player; var movement = player.Movement;
        // A bare transform at the player's position serves as the pack's island, so the player
        // counts as on it.
        pack.Island = new GameObject("frost island").transform;
        pack.Island.position = player.Transform.position;
        try
        {
            FrostbiteSystem.Apply(player);
            movement.UpdateMoveSpeed();
            // Frostbite scales the computed speed to 91% while the base walk speed stays at 5.
            Assert.Equal(5f * .91f, movement.MoveSpeed, 3);
            Assert.Equal(5f, movement._walkSpeed);
            // Moving the island 500 units away ends the slow on the next update.
            pack.Island.position += new Vector3(500f, 0f, 0f);
            movement.UpdateMoveSpeed();
            Assert.Equal(5f, movement.MoveSpeed);
        }
        finally { UnityEngine.Object.Destroy(pack.Island.gameObject); pack.Island = null; Session.Frames(70); movement.UpdateMoveSpeed(); }
    }

    [Fact]
    public void BodyArmorTakesItsShareOfAHitButNotOfOtherHarm()
    {
        // Equipping must succeed, so the player starts without armor.
        var player = game.Player; var state = JaltanixPlayerEquipment.Get(player); int escaped = game.Escaped.Count;
        Assert.True(E.EquipPurchasedArmor(state));
        try
        {
            // A 40-point hit leaves health at 90 and the armor at 1470, so the armor took its
            // share and only the rest reached health.
            Server.Instance.HitPlayer(player, 40, Vector3.zero, player.Transform.position, 3);
            Session.Frames(2);
            Assert.Equal(90, player.Vitals.Health);
            Assert.Equal(1470, state.CurrentArmor);
            // The HUD shows the armor ring beside Food while it is worn.
            Assert.True(GameObject.Find("JALTANIX Armor Vitals"));
            Assert.Equal(escaped, game.Escaped.Count);
            // Damage dealt through TakeDamage is not split, so the full 10 comes off health.
            player.Vitals.TakeDamage(10, Vector3.zero, Vector3.zero, true);
            Assert.Equal(80, player.Vitals.Health);
        }
        finally { state.HasBodyArmor = false; state.CurrentArmor = 0; player.Vitals.ResetVitals(); Session.Frames(2); }
    }

    [Fact]
    public void AFrostFishSellsForItsCappedValueAndASnowMinionForNothing()
    {
        var fish = new GameObject("herring").AddComponent<Item>(); fish.SetID(204);
        // The item is given weight 1.05 and a kill-score multiplier of 3, which is capped at 1.1.
        fish.SetRandomizedWeight(1.05f); fish.SetKillscoreMultiplier(3f);
        Assert.Equal(1.1f, fish.KillScoreMultiplier, 3);
        Assert.Equal(49500, fish.TotalWorth);
        // A NaN multiplier is not carried into the worth, which comes out as 47250.
        fish.SetKillscoreMultiplier(float.NaN);
        Assert.Equal(47250, fish.TotalWorth);
        // A snow minion's actor, kept from starting as the template's is.
        fish.gameObject.SetActive(false); fish.gameObject.AddComponent<FrostboundActor>().Temporary = true;
        // A disabled item that carries a temporary actor is worth nothing.
        Assert.Equal(0, fish.TotalWorth);
        UnityEngine.Object.Destroy(fish.gameObject);
    }

    [Fact]
    public void AFrostPetrelNoticesANearbyPlayerAndDivesAtThem()
    {
        var player = game.Player; var at = player.Transform.position;
        // The bird is placed 15 units out and 12 up from the player.
        var bird = (Bird)FrostboundPack.Instance.Spawn(237, player.Transform.position + new Vector3(15f, 12f, 0f));
        var actor = bird.GetComponent<FrostboundPetrelActor>();
        // Home is where the bird returns to, and the escape below is measured from it.
        actor.Home = bird.transform.position;
        try
        {
            // After 20 frames the bird has noticed the player.
            Session.Frames(20);
            Assert.Equal(FrostboundPetrelActor.Flight.Notice, actor.State);
            // Polls up to 20 times, 30 frames apiece, until the dive lands. The dive costs 24
            // health, and the bird then rises.
            for (int i = 0; i < 20 && player.Vitals.Health == 100; i++) Session.Frames(30);
            Assert.Equal(76, player.Vitals.Health);
            Assert.Equal(FrostboundPetrelActor.Flight.Rise, actor.State);
            // The player gets away: the bird retreats and goes back to its patrol.
            player.Transform.position = actor.Home + new Vector3(100f, 0f, 0f);
            // With the player 100 units from home, the bird goes back to Patrol.
            for (int i = 0; i < 20 && actor.State != FrostboundPetrelActor.Flight.Patrol; i++) Session.Frames(30);
            Assert.Equal(FrostboundPetrelActor.Flight.Patrol, actor.State);
        }
        finally { bird.DestroyItem(0, 255); player.Transform.position = at; player.Vitals.ResetVitals(); Session.Frames(2); }
    }

    [Fact]
    public void InspectingAnIslandFishShowsItsDescription()
    {
        var item = new GameObject("pike").AddComponent<Item>(); item.SetID(206);
        var ui = new GameObject("weapon ui").AddComponent<WeaponUI>();
        var text = new GameObject("description").AddComponent<TextMeshProUGUI>();
        // FaunaPack.Write sets the UI's private fields by name, so UpdateInspectedItemText can run
        // on a bare WeaponUI.
        FaunaPack.Write(ui, "_inspectedItem", item);
        FaunaPack.Write(ui, "_descriptionText", text);
        ui.UpdateInspectedItemText();
        var d = FrostboundDefinitions.Get(206);
        // The description follows the game's language setting and ends with a newline before the
        // text that follows.
        Assert.StartsWith((FaunaNames.Russian ? d.RussianDescription : d.EnglishDescription) + "\n", text.text);
        UnityEngine.Object.Destroy(item.gameObject); UnityEngine.Object.Destroy(ui.gameObject); UnityEngine.Object.Destroy(text.gameObject);
    }

    [Fact]
    public void APenguinShotDeadNearbyCountsForHoltsHunt()
    {
        var player = game.Player; var shared = RustwaterProgression.Get(player); var saved = shared.Frostbound;
        var p = shared.Frostbound = new FrostboundProgress { Unlocked = true };
        // Spawned as FrostboundPack.Spawn does, without the island floor it anchors to.
        var penguin = (Creature)UnityEngine.Object.Instantiate(FrostboundPack.Instance.Templates[209], player.Transform.position + new Vector3(20f, 0f, 0f), Quaternion.identity);
        // Spawning through the server manager registers the penguin, so the hit is handled as for
        // any spawned creature.
        Server.Instance.ServerManager.Spawn(penguin.gameObject);
        int escaped = game.Escaped.Count;
        try
        {
            // A hit for the penguin's full HP kills it, with the player as the attacker.
            Server.Instance.HitCreature(penguin, player, penguin.MaxHp, penguin.transform.position, Vector3.forward);
            Session.Frames(3);
            // The kill counts once toward the hunt, with no error escaping.
            Assert.Equal(1, p.Hunts);
            Assert.Equal(escaped, game.Escaped.Count);
        }
        finally { shared.Frostbound = saved; penguin.DestroyItem(0, 255); player.Vitals.ResetVitals(); Session.Frames(2); }
    }
}
