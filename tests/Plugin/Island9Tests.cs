/*
 * Checks the island 9 fortress rules. They cover the quest giver and survey completion, kill
 * records and per-player guardian claims, fishing selection, held-back dragon fragments, shop and
 * recipe exclusions, and the journal entry for the dragon's seal. TempestState.Get returns shared
 * state that lives on across tests. So tests that change it copy the fields first and put them
 * back in finally, cloning the arrays and the material dictionary where they are replaced.
 */
using System.Linq;
using JALTANIX.Host;
using TMPro;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;
using Xunit;

[Collection("started game")]
public class Island9Tests
{
    private readonly StartedGame game;
    public Island9Tests(StartedGame game) { this.game = game; }

    [Fact]
    public void TheFirstFortressQuestIsAcceptedThenPaysOnlyOnceTheSurveyAndPumpAreDone()
    {
        var q = TempestState.Get();
        Assert.NotNull(q);
        // Accepted, Completed and Survey are bit masks; all three and the local money are kept so
        // they can be restored.
        int accepted = q.Accepted, completed = q.Completed, survey = q.Survey, money = MoneyManager.GetMoney(Currency.Local);
        try
        {
            q.Accepted = q.Completed = q.Survey = 0;
            TempestQuests.Talk(game.Player, 211); // Soren gives quest 0, not Iona
            Assert.Equal(0, q.Accepted);
            // NPC 212 gives quest 0, which sets bit 0 of Accepted.
            TempestQuests.Talk(game.Player, 212);
            Assert.Equal(1, q.Accepted);
            // Survey 7 sets three of the four bits that 15 sets, one short of finishing.
            q.Survey = 7;
            TempestQuests.Talk(game.Player, 212);
            Assert.Equal(0, q.Completed);
            q.Survey = 15;
            TempestQuests.Talk(game.Player, 212);
            // With all four survey bits set, the talk completes quest 0 and the chain moves to 1.
            // The reward is paid in the local currency.
            Assert.Equal(1, q.Completed);
            Assert.Equal(1, TempestQuests.Current(q));
            Assert.Equal(money + TempestQuests.All[0].Reward, MoneyManager.GetMoney(Currency.Local));
        }
        finally { q.Accepted = accepted; q.Completed = completed; q.Survey = survey; MoneyManager.SetMoney(money, Currency.Local); }
    }

    [Fact]
    public void FortressKillsAreRecordedAndAGuardianKillIsPaidOncePerPlayerUpToTheStackCap()
    {
        // The quest state is shared, while claims and materials belong to each player.
        var q = TempestState.Get(); var personal = TempestState.Personal(game.Player); var inv = LuminousWorkbench.Inventory(game.Player);
        int species = q.Species, kills = q.Kills[1], claimed = personal.Claimed[1], plates = inv.Count("saw_plate");
        try
        {
            // A Saw kill adds to counter 1.
            TempestState.Kill(TempestDefinitions.Saw);
            Assert.Equal(kills + 1, q.Kills[1]);
            // Killing 152 sets bit value 4 in the species mask.
            TempestState.Kill(152);
            Assert.Equal(4, q.Species & 4);
            // With four kills and two claimed, the claim pays two plates, taking the count from 5
            // to 7.
            q.Kills[1] = 4; personal.Claimed[1] = 2; inv.Materials["saw_plate"] = 5;
            Assert.True(TempestState.Claim(game.Player));
            Assert.Equal(7, inv.Count("saw_plate"));
            // Nothing is left to claim until more kills come in.
            Assert.False(TempestState.Claim(game.Player));
            // Near the cap the payout is clipped at 99999, yet the claimed count still catches up
            // with the kills.
            personal.Claimed[1] = 2; inv.Materials["saw_plate"] = 99998;
            Assert.True(TempestState.Claim(game.Player));
            Assert.Equal(99999, inv.Count("saw_plate"));
            Assert.Equal(q.Kills[1], personal.Claimed[1]);
        }
        finally { q.Species = species; q.Kills[1] = kills; personal.Claimed[1] = claimed; inv.Materials["saw_plate"] = plates; }
    }

    [Fact]
    public void FortressFishingPicksSalvageOrFishByZoneBaitAndRoll()
    {
        Assert.Equal(TempestZone.Channel, TempestFishingRules.Zone(190f, 120f));
        // The Keep has guardian 162, while the Crown has none and gives 0.
        Assert.Equal(162, TempestFishingRules.Guardian(TempestZone.Keep));
        Assert.Equal(0, TempestFishingRules.Guardian(TempestZone.Crown));
        // A junk roll: storm salvage in the Channel, the island 8 junk table in the Harbor.
        Assert.Equal(166, TempestFishingRules.Select(TempestZone.Channel, false, 850, 95, 0));
        Assert.Equal(139, TempestFishingRules.Select(TempestZone.Harbor, false, 850, 95, 0));
        // Passing true instead of false turns the same Channel roll into 150.
        Assert.Equal(150, TempestFishingRules.Select(TempestZone.Channel, true, 850, 95, 0));
        // Fish: the shore holds only the first two, the rarest live only in the Keep and the Deep.
        Assert.Equal(151, TempestFishingRules.Select(TempestZone.Wreckshore, false, 5000, 0, 999999));
        Assert.Equal(157, TempestFishingRules.Select(TempestZone.Harbor, false, 5000, 0, 999999));
        Assert.Equal(159, TempestFishingRules.Select(TempestZone.Deep, true, 5000, 0, 999999));
        // The magnet: fortress rolls from 76 give storm salvage, lower ones the stretched junk table.
        Assert.Equal(165, TempestFishingRules.MagnetCatch(true, LuminousFishingZone.Coast, 76));
        Assert.Equal(167, TempestFishingRules.MagnetCatch(true, LuminousFishingZone.Coast, 99));
        Assert.Equal(133, TempestFishingRules.MagnetCatch(true, LuminousFishingZone.Coast, 40));
        // Without the fortress flag, 100 is outside the roll range and throws.
        Assert.Throws<System.ArgumentOutOfRangeException>(() => TempestFishingRules.MagnetCatch(false, LuminousFishingZone.Coast, 100));
        Assert.True(TempestFishingRules.CatchAllowed(176, 166) && !TempestFishingRules.CatchAllowed(176, 150));
        Assert.True(TempestFishingRules.CatchAllowed(168, 163) && !TempestFishingRules.CatchAllowed(168, 164));
        Assert.True(TempestFishingRules.CatchAllowed(174, 150) && !TempestFishingRules.CatchAllowed(174, 160));
    }

    [Fact]
    public void DragonFragmentsAreHeldBackUntilTheBatchIsCompleteAndSurviveWaterAndBadSaves()
    {
        var piece = new GameObject("dragon_heart").AddComponent<Item>();
        try
        {
            piece.SetID(TempestDefinitions.Heart);
            // The pick-up flag is forced true, so any refusal below comes from the fragment.
            TORTENEX.DLC.JALTANIX.Content.Fauna.FaunaPack.Write(piece, "_canPickUp", true);
            var fragment = piece.gameObject.AddComponent<TempestFragment>();
            // An incomplete batch blocks both pick-up and saving.
            fragment.Batch = piece.gameObject.AddComponent<TempestLoot>();
            Assert.False(piece.CanPickUp);
            Assert.False(TempestLoot.CanSave(piece));
            // Completing the batch frees the fragment for pick-up and saving.
            fragment.Batch.Complete = true;
            Assert.True(piece.CanPickUp && TempestLoot.CanSave(piece));
            // A save with a NaN weight and a negative multiplier loads with the weight reset to 1.
            piece.LoadFromSave(new SavedItem { Weight = float.NaN, KillScoreMultiplier = -2f });
            Assert.Equal(1f, piece.RandomizedWeight);
            // Water does not start destroying the fragment.
            piece.DestroyByWater();
            Assert.False(piece.IsDestroying);
        }
        finally { Object.Destroy(piece.gameObject); }
    }

    [Fact]
    public void TheNativeShopNeverSellsTheFortressWeaponsOrCatch()
    {
        var held = game.Player.Holding.HeldItem;
        // Each of these purchases is refused, so the held item stays as it was.
        foreach (byte id in new byte[] { 245, 246, TempestDefinitions.Seal })
        {
            Server.Instance.RpcLogic___BuyItem___4197152275(id, game.Player, held, Vector3.zero, Quaternion.identity, true);
            Assert.Same(held, game.Player.Holding.HeldItem);
        }
    }

    [Fact]
    public void NoFortressRecipeIsOpenOffTheFortress()
    {
        // The workbench alone does not open this fortress recipe.
        Assert.False(LuminousWorkbench.RecipeAvailable(new LuminousProgress { Workbench = true }, LuminousRecipes.ByKey["i9_coil"]));
    }

    [Fact]
    public void TheJournalNamesTheDragonsSealOnlyOnceTheDragonHasBeenKilled()
    {
        // The journal is shown only while its slot text is read, then hidden again.
        var journal = Object.FindObjectOfType<PlayerUI>()._journal.gameObject;
        string Line()
        {
            journal.SetActive(true);
            // Single fails unless exactly one slot is for creature 164.
            try { return journal.GetComponentsInChildren<JournalSlot>().Single(s => s.Creature.ID == 164).transform.Find("Bait").GetComponent<TextMeshProUGUI>().text; }
            finally { journal.SetActive(false); }
        }
        // The journal reads the saved kill record, which is kept so it can be restored.
        var record = SaveManager.GetSavedCreature(GameInfo.GetSpawnable(164).Creature); bool killed = record.BeenKilled;
        // The kill also counts for the fortress quest and pays its claim; both are put back after.
        var q = TempestState.Get(); var personal = TempestState.Personal(game.Player); var inv = LuminousWorkbench.Inventory(game.Player);
        // The arrays and materials are copied rather than referenced, so the values from before
        // the kill can be put back.
        var kills = (int[])q.Kills.Clone(); var claimed = (int[])personal.Claimed.Clone(); var materials = new System.Collections.Generic.Dictionary<string, int>(inv.Materials);
        // The dragon is created through the save loader, the same path a saved item takes.
        var dragon = SaveManager.SavedItemToItem(new SavedItem { ItemID = 164, Position = new Vector3(0f, 300f, 3000f) }).Creature;
        try
        {
            // With the record cleared, the bait line is empty.
            record.BeenKilled = false;
            Assert.Equal("", Line());
            // Damage equal to MaxHp kills the dragon, and one frame lets the record update.
            dragon.ServerTakeDamage(dragon.MaxHp); Session.Frames(1);
            Assert.Equal("Stormcall Seal", Line());
        }
        finally
        {
            record.BeenKilled = killed; q.Kills = kills; personal.Claimed = claimed; inv.Materials = materials;
            // The dragon is destroyed only if it still exists and is not already being destroyed.
            if (dragon && !dragon.IsDestroying) dragon.DestroyItem(); Session.Frames(1);
        }
    }
}
