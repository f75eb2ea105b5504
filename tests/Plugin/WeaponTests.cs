/*
 * Exercises the pack weapons inside the shared started game: island 7 shops, the AK's reload
 * timing, Barracuda damage falloff and a live hit, muzzle scaling, attachment prices, finishes and
 * slot-machine pools, and trigger rules. Tests either call pure rule methods or drive live
 * objects, stepping frames with Session.Frames before asserting. Whatever outlives a test, such as
 * the held item, position, stash bucks, the boat's skin and driver or spawned objects, is put back
 * in a finally block, because every test shares one game and runs in turn.
 */
using System;
using System.Linq;
using FishNet;
using FishNet.Object;
using TORTENEX.DLC.JALTANIX.Content.Weapons;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;
using JALTANIX.Host;

[Collection("started game")]
public class WeaponTests
{
    private readonly StartedGame game;
    public WeaponTests(StartedGame game) { this.game = game; }

    /// <summary>
    /// Instantiates a fresh copy of the id's spawnable and casts it to Weapon, which throws if it
    /// is not one; the copy is never spawned on the network, so callers destroy it themselves.
    /// </summary>
    static Weapon New(byte id) => (Weapon)Object.Instantiate(GameInfo.GetSpawnable(id));

    [Fact]
    public void TheAKDisplayBindsOnlyOnIsland7AndOffersTheAKAtItsPrice()
    {
        // Built outside the island 7 hierarchy, so binding it must throw.
        var stray = new GameObject("AK display").AddComponent<ItemPurchasable>();
        try
        {
            Island7Tests.OnIsland7(island =>
            {
                Assert.Throws<InvalidOperationException>(() => JaltanixAKShop.BindIsland7Display(stray));
                // The armory the pack binds holds the AK's display.
                var display = island.Find("Frostbound native shops/Native display 242").GetComponent<ItemPurchasable>();
                display.Hover();
                Session.Frames(1);
                // N0 formats with the current culture's group separator, so under an English
                // culture the price reads 3,500,000.
                Assert.Equal("AK\n$" + 3_500_000.ToString("N0"), display.HoverText);
                // On a plug-in island the game's look-at label takes the plug-in's layout.
                Assert.Equal("<b>AK</b>\n<size=22>$" + 3_500_000.ToString("N0") + "</size>", ItemUI.Instance.transform.Find("LookAtText").GetComponent<TMPro.TextMeshProUGUI>().text);
                display.UnHover();
                Session.Frames(1);
            });
        }
        finally { Object.Destroy(stray.gameObject); }
    }

    [Fact]
    public void AForegripBoughtAtTheIsland7StandCutsTheAKsKickAndASecondBuyTakesItOffWithoutRefund()
    {
        // Position and stash bucks are captured so finally can restore them for the other tests
        // sharing this player.
        var player = game.Player; var home = player.transform.position; int bucks = MoneyManager.GetMoney(Currency.StashBucks);
        var ak = SaveManager.SavedItemToItem(new SavedItem { ItemID = 242, Position = home }).Weapon;
        try
        {
            Island7Tests.OnIsland7(island =>
            {
                // The armory the pack binds holds the foregrip's stand.
                var stand = island.GetComponentInChildren<JaltanixForegripPurchasable>();
                player.transform.position = stand.transform.position;
                stand.Hover(); Assert.StartsWith("Vertical Foregrip\n", PlayerUI.LookAtText); stand.UnHover();
                ak.SetSyncedHolder(player, true); player.Holding.SetHeldItem(ak);
                byte index = GameInfo.GetIndexOfAttachment(JaltanixVerticalForegrip.Info);
                var kick = ak.Attachments.ScreenRecoilAmount;
                // The balance is set to exactly the foregrip's cost, so a zero balance afterwards
                // proves the full price was taken.
                MoneyManager.SetMoney(JaltanixVerticalForegrip.Cost, Currency.StashBucks);
                Server.Instance.BuyAttachment(ak, index); Session.Frames(30);
                Assert.Equal(0, MoneyManager.GetMoney(Currency.StashBucks));
                Assert.True(ak.Attachments.HasAttachment(JaltanixVerticalForegrip.Info));
                // The foregrip scales horizontal kick by 0.65 and vertical kick by 0.55: from the
                // bare AK's (3.4, 6.6) seen in the muzzle test, that gives (2.21, 3.63).
                Assert.Equal(new Vector2(kick.x * .65f, kick.y * .55f), ak.Attachments.ScreenRecoilAmount);
                Assert.EndsWith("\n\n<b>Attachments</b>\nVertical Foregrip", ak.Attachments.GetAttachmentInfo());
                // Buying the same index again while it is fitted removes the foregrip; a balance
                // still at zero shows nothing was refunded.
                Server.Instance.BuyAttachment(ak, index); Session.Frames(2);
                Assert.False(ak.Attachments.HasAttachment(JaltanixVerticalForegrip.Info));
                Assert.Equal(kick, ak.Attachments.ScreenRecoilAmount);
                Assert.Equal(0, MoneyManager.GetMoney(Currency.StashBucks));
            });
        }
        finally { player.Holding.SetHeldItem(null); ak.DestroyItem(); MoneyManager.SetMoney(bucks, Currency.StashBucks); player.transform.position = home; }
    }

    [Fact]
    public void TheAKsReloadKeyRefillsItsMagazineOverItsReloadTime()
    {
        var player = game.Player;
        var ak = SaveManager.SavedItemToItem(new SavedItem { ItemID = 242, Position = player.transform.position }).Weapon;
        try
        {
            ak.SetSyncedHolder(player, true); player.Holding.SetHeldItem(ak);
            ak.Shoot(); int full = ak.Attachments.AmmoPerMag;
            ak.ReloadInput(default);
            Session.Frames(150); // 2.5 s of its 2.75 s reload
            Assert.Equal((true, full - 1), (ak._isReloading, ak.Ammo));
            // Thirty more frames reach 3.0 s, past the 2.75 s reload, so reloading has ended and
            // the spent round is back.
            Session.Frames(30);
            Assert.Equal((false, full), (ak._isReloading, ak.Ammo));
        }
        finally { player.Holding.SetHeldItem(null); ak.DestroyItem(); Session.Frames(2); }
    }

    [Fact]
    public void BarracudaDamageKeepsFullPowerUpTo8MetresThenFallsToAFloor()
    {
        // AtDistance takes base damage and distance: damage is full up to 8 m, then falls, to 72
        // at 13 m and 45 at 18 m for a base of 100.
        Assert.Equal(100, BarracudaDamageRules.AtDistance(100, 8));
        Assert.Equal(72, BarracudaDamageRules.AtDistance(100, 13));
        Assert.Equal(45, BarracudaDamageRules.AtDistance(100, 18));
        Assert.Equal(12, BarracudaDamageRules.AtDistance(100, 32));
        Assert.Equal(8, BarracudaDamageRules.AtDistance(100, 45));
        // Far away it bottoms out at 5 for a base of 100, and a NaN distance gets that same floor.
        Assert.Equal(5, BarracudaDamageRules.AtDistance(100, 400));
        Assert.Equal(5, BarracudaDamageRules.AtDistance(100, double.NaN));
        // A small base floors at 1 rather than 0, while a base of 0 stays 0 even at close range.
        Assert.Equal(1, BarracudaDamageRules.AtDistance(3, 400));
        Assert.Equal(0, BarracudaDamageRules.AtDistance(0, 1));
    }

    [Fact]
    public void ABarracudaPelletHitsAFishForLessAt13MetresWhileAnAKRoundKeepsItsDamage()
    {
        // A bare creature placed 13 m along +z from where the shots start.
        var fish = new GameObject("target fish").AddComponent<Creature>();
        fish.gameObject.AddComponent<NetworkObject>();
        fish.gameObject.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 1f);
        fish.transform.position = new Vector3(5000f, 500f, 5013f);
        fish._maxHp = 1000;
        InstanceFinder.ServerManager.Spawn(fish.gameObject);
        try
        {
            foreach (var id in new byte[] { 240, 242 })
            {
                // Reads the prefab's _weaponInfo field by name, so the shot uses that weapon's
                // info without instantiating it.
                var info = WeaponPack.Read<WeaponInfo>(GameInfo.GetSpawnable(id), "_weaponInfo");
                int before = fish.Hp;
                // One projectile fired as the local player, straight along +z from the start
                // point.
                ProjectileManager.Instance.AddProjectiles(game.Player, info, true, new Vector3(5000f, 500f, 5000f), new[] { Vector3.forward }, 0, 1, false, false);
                Session.Frames(10);
                // Hp is read afresh for each id, so the pellet (240) must cost 6 hp and the AK
                // round (242) 100 hp at the same distance.
                Assert.Equal(id == 240 ? 6 : 100, before - fish.Hp);
            }
        }
        finally { InstanceFinder.ServerManager.Despawn(fish.gameObject); }
    }

    [Fact]
    public void TheAKsMuzzleScalesItsRecoilAndSpreadAndAnUnknownMuzzleIsRefused()
    {
        var ak = New(242);
        var a = ak.Attachments;
        try
        {
            Assert.Equal(new Vector2(3.4f, 6.6f), a.ScreenRecoilAmount);
            a._syncedBarrel.Value = 2; // suppressor
            // The suppressor scales x by 0.28 and y by 0.22, which gives about (0.952, 1.452).
            Assert.Equal(new Vector2(3.4f * .28f, 6.6f * .22f), a.ScreenRecoilAmount);
            Assert.Equal(new Vector3(.004f * .28f, .007f * .22f, .028f * .22f), a.ModelRecoilPos);
            // Spread becomes 1.1 × 0.6 = 0.66, compared to four decimal places because it is a
            // float.
            Assert.Equal(1.1f * .6f, ak._spread, 4);
            a._syncedBarrel.Value = 1; // compensator
            // With the compensator, model rotation recoil goes to (1.125, 3.0) and spread to 0.44.
            Assert.Equal(new Vector2(2.5f * .45f, 7.5f * .4f), a.ModelRecoilRot);
            Assert.Equal(1.1f * .4f, ak._spread, 4);
            // Putting the laser sight's info into the compensator slot gives the barrel an info it
            // does not know as a muzzle, so reading recoil throws.
            a._barrelAttachments[1]._info = a._laserSight.Info;
            Assert.Throws<InvalidOperationException>(() => a.ScreenRecoilAmount);
        }
        finally { Object.Destroy(ak.gameObject); }
    }

    [Fact]
    public void AttachmentsForThePackWeaponsArePricedByKindWhileOtherWeaponsKeepTheirOwnPrices()
    {
        var ak = New(242);
        var rifle = New(54);
        var barracuda = New(240);
        // A fresh info matched only by its name: it costs 950,000 on the AK but 225,000 on the
        // Barracuda.
        var scope = ScriptableObject.CreateInstance<AttachmentInfo>(); scope.name = "Red Dot Sight Scope";
        // An info the pricing does not recognise keeps its own _cost of 77, even on the AK.
        var other = ScriptableObject.CreateInstance<AttachmentInfo>(); other._cost = 77;
        try
        {
            var a = ak.Attachments;
            Assert.Equal(1_225_000, a.GetAttachmentCost(JaltanixHolographic.Info));
            Assert.Equal(900_000, a.GetAttachmentCost(a._barrelAttachments[1].Info));
            Assert.Equal(1_200_000, a.GetAttachmentCost(a._barrelAttachments[2].Info));
            Assert.Equal(1_100_000, a.GetAttachmentCost(a._extendedMagInfo));
            Assert.Equal(700_000, a.GetAttachmentCost(a._sights[1].Info));
            Assert.Equal(950_000, a.GetAttachmentCost(scope));
            Assert.Equal(77, a.GetAttachmentCost(other));
            Assert.Equal(225_000, barracuda.Attachments.GetAttachmentCost(scope));
            // A stock rifle's holographic sight costs 1.75x its red dot, rounded up.
            Assert.Equal(2_700, rifle.Attachments.GetAttachmentCost(JaltanixHolographic.Info));
            Assert.Equal(2_500, rifle.Attachments.GetAttachmentCost(a._barrelAttachments[2].Info));
        }
        finally { Object.Destroy(ak.gameObject); Object.Destroy(rifle.gameObject); Object.Destroy(barracuda.gameObject); }
    }

    [Fact]
    public void ChoosingAFinishRepaintsTheWeaponsAuthoredPartsAndTheFactorySkinRestoresThem()
    {
        var ak = New(242);
        try
        {
            Session.Frames(1);
            // Only renderers whose shared mesh name starts with the authored prefix count; the ?.
            // with == true skips filters that have no mesh.
            var parts = ak.GetComponent<JaltanixWeapon>().Visual.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.GetComponent<MeshFilter>().sharedMesh?.name.StartsWith("JALTANIX 20261006 authored ") == true).ToArray();
            var authored = parts.Select(r => r.sharedMaterials).ToArray();
            Assert.NotEmpty(parts);
            ak.ServerSetSkin(138); Session.Frames(1);
            Assert.All(parts, r => Assert.Equal("JALTANIX finish jaltanix.finish.242.11", r.sharedMaterials[0].name));
            ak.ServerSetSkin(0); Session.Frames(1);
            // Assert.Equal compares the sequences element by element, so each renderer must get
            // back the same materials in the same order.
            Assert.Equal(authored, parts.Select(r => r.sharedMaterials));
            // For weapon 242, Normalize turns index 5 into 0, the factory skin, but keeps 138 as
            // chosen.
            Assert.Equal(0, JaltanixSkinCatalog.Normalize(242, 5));
            Assert.Equal(138, JaltanixSkinCatalog.Normalize(242, 138));
        }
        finally { Object.Destroy(ak.gameObject); }
    }

    [Fact]
    public void AnUncommonBoatFinishIsAnnouncedAsUncommonInItsColour()
    {
        var boat = BoatManager.Boat; var skin = boat.CurSkin; var driver = boat.Driver;
        boat._driver.Value = game.Player; // the local player at the helm
        try
        {
            boat.ServerSetSkin(192); Session.Frames(1);
            // ToHtmlStringRGB returns six hex digits without a '#', so the test adds one to build
            // the colour tag.
            Assert.Equal("<color=#" + ColorUtility.ToHtmlStringRGB(GameInfo.UncommonColor) + ">Boat finish 1 · Uncommon</color>", ChatManager.Messages.Last());
        }
        finally { boat.ServerSetSkin(skin); boat._driver.Value = driver; Session.Frames(1); }
    }

    [Fact]
    public void ASlotMachineOffersOnlyFinishesUnlockedByItsIslandAndPrefersOnesThePlayerLacks()
    {
        var seven = JaltanixSkinRewards.Eligible(JaltanixSkinCatalog.All, 7);
        // For island 7, finishes target only 240, 241, 242 and 255, all unlocked on island 6 or 7;
        // island 5 unlocks none.
        Assert.Equal(new byte[] { 240, 241, 242, 255 }, seven.Select(s => s.Target).Distinct().OrderBy(t => t));
        Assert.All(seven, s => Assert.InRange(s.Island, 6, 7));
        Assert.Empty(JaltanixSkinRewards.Eligible(JaltanixSkinCatalog.All, 5));
        // A finish for a weapon first found on Island 8 waits for Island 8, whatever island it names.
        var early = new[] { new JaltanixSkinDefinition { Target = 243, Index = 128, Island = 7, Rarity = Rarity.Rare } };
        Assert.Empty(JaltanixSkinRewards.Eligible(early, 7));
        Assert.Single(JaltanixSkinRewards.Eligible(early, 8));
        var legendary = seven.Where(s => s.Rarity == Rarity.Legendary).ToList();
        // Owned finishes are keyed as Target * 256 + Index, so target 242 with index 138 gives
        // 62090; every legendary but the first is marked owned.
        var owned = legendary.Skip(1).Select(s => s.Target * 256 + s.Index).ToHashSet();
        Assert.Equal(new[] { legendary[0] }, JaltanixSkinRewards.Candidates(seven, Rarity.Legendary, owned, out bool exhausted));
        Assert.False(exhausted);
        owned.Add(legendary[0].Target * 256 + legendary[0].Index);
        Assert.Equal(legendary, JaltanixSkinRewards.Candidates(seven, Rarity.Legendary, owned, out exhausted));
        Assert.True(exhausted);
        // No common finish is eligible here, so the result is empty and exhausted stays false.
        Assert.Empty(JaltanixSkinRewards.Candidates(seven, Rarity.Common, owned, out exhausted));
        Assert.False(exhausted);
    }

    [Fact]
    public void TheNewRiflesRefuseTheLaserAndTakeAnExtendedMagOnlyOnTheDMRAndTheLance()
    {
        var dmr = New(243);
        var lmg = New(244);
        try
        {
            var a = dmr.Attachments;
            // The DMR (243) refuses the laser sight but takes the extended mag, which makes 20
            // rounds per magazine.
            Assert.False(a.CanAttach(a._laserSight.Info));
            Assert.True(a.CanAttach(a._extendedMagInfo));
            a._syncedExtendedMag.Value = true;
            Assert.Equal(20, a.AmmoPerMag);
            Assert.Equal(new[] { "Suppressor" }, a._barrelAttachments.Where(b => b.Info).Select(b => b.Info.name));
            Assert.False(lmg.Attachments.CanAttach(lmg.Attachments._extendedMagInfo));
            Assert.True(lmg.Attachments.CanAttach(lmg.Attachments._barrelAttachments[1].Info));
            Assert.Equal("Ironstorm LMG", lmg.GetName());
        }
        finally { Object.Destroy(dmr.gameObject); Object.Destroy(lmg.gameObject); }
    }

    [Fact]
    public void ASemiAutomaticOrRotaryPackWeaponFiresNothingWithoutItsTriggerWhileTheAKFiresFreely()
    {
        // 241 and 246 must fire nothing from a bare Shoot call, while the AK, 242, spends one
        // round.
        var guns = new byte[] { 241, 246, 242 }.Select(id => New(id)).ToArray();
        try
        {
            foreach (var gun in guns)
            {
                int ammo = gun.Ammo;
                gun.Shoot();
                Assert.Equal(gun.ID == 242 ? ammo - 1 : ammo, gun.Ammo);
            }
        }
        finally { foreach (var gun in guns) Object.Destroy(gun.gameObject); }
    }
}
