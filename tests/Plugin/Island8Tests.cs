/*
 * Checks the island 8 workbench, quest chain, salvage fishing and pricing rules. Most of the tests
 * call the static rule classes with hand-made inventories and progress. The last two build
 * throwaway objects, or call the server's buy logic on the started game and check that the held
 * item doesn't change.
 */
using System;
using System.Collections.Generic;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using UnityEngine;
using Xunit;

[Collection("started game")]
public class Island8Tests
{
    private readonly StartedGame game;
    public Island8Tests(StartedGame game) { this.game = game; }

    [Fact]
    public void AWorkbenchCraftSpendsItsInputsAndAFailedOneLeavesTheBenchUntouched()
    {
        var inv = new LuminousInventory();
        // Disassembling on an empty bench yields one glass, one wire and one battery, and draws
        // nothing from the bench inventory.
        LuminousRecipes.ApplyMaterials(inv, LuminousRecipes.ByKey["disassemble_133"]);
        Assert.Equal(new[] { 1, 1, 1 }, new[] { inv.Count("glass"), inv.Count("wire"), inv.Count("battery") });
        inv.Add("scrap", 5); inv.Add("spring", 2); inv.Add("gear", 1);
        // Weapon parts take 4 scrap, 2 springs and 1 gear, so 5, 2 and 1 drop to 1, 0 and 0.
        LuminousRecipes.ApplyMaterials(inv, LuminousRecipes.ByKey["weapon_parts"]);
        Assert.Equal(new[] { 1, 1, 0, 0 }, new[] { inv.Count("weapon_parts"), inv.Count("scrap"), inv.Count("spring"), inv.Count("gear") });
        // With one scrap left the craft throws, and the checks after it show that nothing was
        // taken or added.
        Assert.Throws<InvalidOperationException>(() => LuminousRecipes.ApplyMaterials(inv, LuminousRecipes.ByKey["weapon_parts"]));
        Assert.Equal(1, inv.Count("scrap"));
        Assert.Equal(1, inv.Count("weapon_parts"));
    }

    [Fact]
    public void RecipesOpenWithTheQuestChainAndTheirOwnUnlocks()
    {
        // The Workbench flag alone opens the basic recipes.
        var q = new LuminousProgress { Workbench = true };
        Assert.True(LuminousWorkbench.RecipeAvailable(q, LuminousRecipes.ByKey["weapon_parts"]));
        Assert.False(LuminousWorkbench.RecipeAvailable(q, LuminousRecipes.ByKey["receiver"]));
        // Completed is a bit mask; 2 marks quest 1 done, which opens the receiver.
        q.Completed = 2;
        Assert.True(LuminousWorkbench.RecipeAvailable(q, LuminousRecipes.ByKey["receiver"]));
        Assert.False(LuminousWorkbench.RecipeAvailable(q, LuminousRecipes.ByKey["armor_ii"]));
        // Accepted 16 is bit 4, an accepted quest rather than a finished one, and that is enough
        // for armor II.
        q.Accepted = 16;
        Assert.True(LuminousWorkbench.RecipeAvailable(q, LuminousRecipes.ByKey["armor_ii"]));
        Assert.False(LuminousWorkbench.RecipeAvailable(q, LuminousRecipes.ByKey["ironstorm"]));
        // Ironstorm needs its own unlock flag.
        q.IronstormRecipe = true;
        Assert.True(LuminousWorkbench.RecipeAvailable(q, LuminousRecipes.ByKey["ironstorm"]));
        // Without the workbench, even weapon parts are closed.
        q.Workbench = false;
        Assert.False(LuminousWorkbench.RecipeAvailable(q, LuminousRecipes.ByKey["weapon_parts"]));
    }

    [Fact]
    public void TheQuestChainStandsAtTheFirstUnfinishedQuestAndEachAsksForItsOwnObjectives()
    {
        // Null progress counts as the start of the chain.
        Assert.Equal(0, LuminousQuests.Current(null));
        // Quests 0 to 2 are done, so the chain stands at 3.
        var q = new LuminousProgress { Completed = 0b0111 };
        Assert.Equal(3, LuminousQuests.Current(q));
        q.Investigations = 2;
        // Quest 3 needs both of its counters: two investigations are not enough until kills reach
        // 32.
        Assert.False(LuminousQuests.Ready(q, 3));
        q.Kills = 32;
        Assert.True(LuminousQuests.Ready(q, 3));
        // Quest 2 checks its own objective, the sonar, and ignores quest 3's counters.
        Assert.False(LuminousQuests.Ready(q, 2));
        q.SonarOnline = true;
        Assert.True(LuminousQuests.Ready(q, 2));
        // A met objective is shown with the [+] prefix.
        Assert.StartsWith("[+] ", LuminousQuests.Objective(q, 3));
        // With every bit set, the index moves past the last quest to All.Length.
        q.Completed = (1 << LuminousQuests.All.Length) - 1;
        Assert.Equal(LuminousQuests.All.Length, LuminousQuests.Current(q));
    }

    [Fact]
    public void CastsCatchJunkByBaitAndZone()
    {
        // Zones come from the two coordinates. (100, 0) is Abyss, while y -100 and y -60 at x 159
        // fall in Research and Coast.
        Assert.Equal(LuminousFishingZone.Abyss, LuminousSalvageRules.Zone(100f, 0f));
        Assert.Equal(LuminousFishingZone.Research, LuminousSalvageRules.Zone(159f, -100f));
        Assert.Equal(LuminousFishingZone.Coast, LuminousSalvageRules.Zone(159f, -60f));
        Assert.True(LuminousSalvageRules.IsJunk(140, 900) && !LuminousSalvageRules.IsJunk(141, 850) && !LuminousSalvageRules.IsJunk(142, 800) && !LuminousSalvageRules.IsJunk(140, -1));
        // Junk rolls run from 0 to 99. Coast gives 133 at 50 and 139 at 99, Abyss gives 134 at 40,
        // and 100 is out of range.
        Assert.Equal(133, LuminousSalvageRules.Junk(LuminousFishingZone.Coast, 50));
        Assert.Equal(139, LuminousSalvageRules.Junk(LuminousFishingZone.Coast, 99));
        Assert.Equal(134, LuminousSalvageRules.Junk(LuminousFishingZone.Abyss, 40));
        Assert.Throws<ArgumentOutOfRangeException>(() => LuminousSalvageRules.Junk(LuminousFishingZone.Research, 100));
        // Fifteen equal weights let each zone's multipliers be read off directly.
        var weights = new float[15]; for (int i = 0; i < 15; i++) weights[i] = 1f;
        // Research leaves the weights alone, while Abyss lowers the first to 0.65 and doubles the
        // last.
        LuminousSalvageRules.DeepWeights(weights, LuminousFishingZone.Research);
        Assert.Equal(1f, weights[14]);
        LuminousSalvageRules.DeepWeights(weights, LuminousFishingZone.Abyss);
        Assert.Equal(new[] { .65f, 2f }, new[] { weights[0], weights[14] });
    }

    [Fact]
    public void ASunkenContainerOpensOnceUnlessItsRewardIsRolledBack()
    {
        // Reservations live in a string-to-long dictionary. previous holds what the entry had
        // before, so the reservation can be undone.
        var ready = new Dictionary<string, long>();
        Assert.True(LuminousSalvageRules.TryReserve(ready, 3, out var previous));
        Assert.False(LuminousSalvageRules.TryReserve(ready, 3, out _));
        // Restoring the earlier state removes the entry, since there was none, so the container
        // can be reserved again.
        LuminousSalvageRules.Restore(ready, 3, previous);
        Assert.Empty(ready);
        Assert.True(LuminousSalvageRules.TryReserve(ready, 3, out _));
        // While 3 is reserved, 24 is refused as well.
        Assert.False(LuminousSalvageRules.TryReserve(ready, 24, out _));
        Assert.Equal(137, LuminousSalvageRules.ContainerPrimary(5));
        // LootCount gives two items for 5 with 99 and for 0 with 19, but one for 0 with 20.
        Assert.Equal(2, LuminousSalvageRules.LootCount(5, 99));
        Assert.Equal(1, LuminousSalvageRules.LootCount(0, 20));
        Assert.Equal(2, LuminousSalvageRules.LootCount(0, 19));
        // The bonus bands: 44 still gives 132, 45 starts 139, 75 gives 133 and 90 gives 135.
        Assert.Equal(new byte[] { 132, 139, 133, 135 }, new[] { LuminousSalvageRules.Bonus(44), LuminousSalvageRules.Bonus(45), LuminousSalvageRules.Bonus(75), LuminousSalvageRules.Bonus(90) });
        Assert.Throws<ArgumentOutOfRangeException>(() => LuminousSalvageRules.ContainerPrimary(-1));
    }

    [Fact]
    public void JaltanixGunsChargeTheirOwnAttachmentPricesAndOtherGunsKeepTheGamesPrice()
    {
        var o = new GameObject("gun");
        try
        {
            var weapon = o.AddComponent<Weapon>(); var attachments = o.AddComponent<Attachments>();
            // InitAttachments ties the attachments to the weapon, and the weapon's ID decides the
            // price.
            attachments.InitAttachments(weapon);
            var dot = ScriptableObject.CreateInstance<AttachmentInfo>(); dot.name = "Red Dot"; dot._cost = 10;
            var mag = ScriptableObject.CreateInstance<AttachmentInfo>(); mag.name = "extended_mag"; mag._cost = 10;
            // Gun 244 prices the red dot at 1,800,000 but leaves the extended mag at its own cost
            // of 10, so the price is set per gun and per attachment.
            weapon.SetID(244);
            Assert.Equal(1800000, attachments.GetAttachmentCost(dot));
            Assert.Equal(10, attachments.GetAttachmentCost(mag));
            weapon.SetID(243);
            Assert.Equal(1100000, attachments.GetAttachmentCost(mag));
            weapon.SetID(246);
            Assert.Equal(2800000, attachments.GetAttachmentCost(dot));
            // For ID 10 the asset's own cost of 10 stands.
            weapon.SetID(10);
            Assert.Equal(10, attachments.GetAttachmentCost(dot));
        }
        finally { UnityEngine.Object.Destroy(o); }
    }

    [Fact]
    public void TheShopPricesTheBlackfinAndNeverSellsIronstormOrTheReefsCatch()
    {
        // The ID is set while the object is inactive, so the price is in place when it is enabled.
        var o = new GameObject("blackfin"); o.SetActive(false);
        var item = o.AddComponent<Item>(); item.SetID(243);
        o.SetActive(true);
        Assert.Equal(14000000, item.Cost);
        UnityEngine.Object.Destroy(o);
        var held = game.Player.Holding.HeldItem;
        foreach (byte id in new byte[] { 244, LuminousDefinitions.MoonTrigger })
        {
            // The server's buy logic is called directly, and a refused purchase leaves the held
            // item in place.
            Server.Instance.RpcLogic___BuyItem___4197152275(id, game.Player, held, Vector3.zero, Quaternion.identity, true);
            Assert.Same(held, game.Player.Holding.HeldItem);
        }
    }
}
