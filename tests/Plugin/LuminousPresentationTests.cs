using HarmonyLib;
using TMPro;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using UnityEngine;
using Xunit;

public class LuminousPresentationTests
{
    [Fact]
    public void ALiveLateFishBeatsItsTailAndADeadOneRests()
    {
        var fish = new GameObject("moon_triggerfish").AddComponent<AttackingFish>();
        fish.SetID(LuminousDefinitions.MoonTrigger);
        fish._hp.Value = 100;
        var visual = new GameObject("LuminousVisual").transform;
        visual.SetParent(fish.transform, false);
        var tail = new GameObject("Tail").transform;
        tail.SetParent(visual, false);
        fish.gameObject.AddComponent<LuminousFishAnimation>();
        HostLoop.Frame(.1f);
        var first = tail.localRotation;
        // Several samples, so a frame that lands on the mirror point of a swing does not hide the beat.
        float moved = 0f;
        for (int i = 0; i < 4; i++) { HostLoop.Frame(.07f); moved = Mathf.Max(moved, Quaternion.Angle(first, tail.localRotation)); }
        Assert.True(moved > .5f);
        fish._hp.Value = 0;
        HostLoop.Frame(.1f);
        Assert.True(Quaternion.Angle(Quaternion.identity, tail.localRotation) < .01f);
    }

    [Fact]
    public void InspectingAKrakenFragmentShowsItsHint()
    {
        var patch = new Harmony("tests.luminous.journal");
        LuminousJournal.Install(patch);
        try
        {
            var item = new GameObject("kraken_mantle").AddComponent<Item>();
            item.SetID(LuminousDefinitions.KrakenMantle);
            var ui = new GameObject("weapon ui").AddComponent<WeaponUI>();
            var text = new GameObject("description").AddComponent<TextMeshProUGUI>();
            FaunaPack.Write(ui, "_inspectedItem", item);
            FaunaPack.Write(ui, "_descriptionText", text);
            ui.UpdateInspectedItemText();
            Assert.StartsWith(LuminousDefinitions.Get(LuminousDefinitions.KrakenMantle).Hint + "\n", text.text);
        }
        finally { patch.UnpatchAll(patch.Id); }
    }
}
