/*
 * Adds Harmony postfixes to the journal, inventory, bait and weapon-inspect UI so that items
 * listed in FrostboundDefinitions get an icon and a guide text. Install must run with a Harmony
 * instance, and each postfix runs after the fauna patches. Slot postfixes all lead into Bind,
 * which attaches a JaltanixNativeIcon and fits the slot's mesh to it. Description reads the
 * inspected item and text field by name through FaunaPack.Read.
 */
using FishNet.Object;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TMPro;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island7;

internal static class FrostboundJournal
{
    internal static void Install(Harmony patch)
    {
        Add(patch, typeof(JournalSlot), nameof(JournalSlot.SetCreature), nameof(Journal));
        Add(patch, typeof(InventorySlot), nameof(InventorySlot.SetItem), nameof(Inventory));
        Add(patch, typeof(InventorySlot), nameof(InventorySlot.ApplySkin), nameof(Inventory));
        Add(patch, typeof(BaitSlot), nameof(BaitSlot.SetBait), nameof(Bait));
        Add(patch, typeof(WeaponUI), nameof(WeaponUI.UpdateInspectedItemText), nameof(Description));
    }
    private static void Add(Harmony h, System.Type type, string method, string post)
    {
        // Each postfix is ordered after the "jaltanix.tortenex.dlc.fauna" patches, so these changes apply on
        // top of theirs.
        h.Patch(AccessTools.Method(type, method), postfix: new HarmonyMethod(typeof(FrostboundJournal), post) { after = new[] { "jaltanix.tortenex.dlc.fauna" } });
    }
    /// <summary>
    /// Null items and IDs missing from the definitions return early. An existing icon component is
    /// reused, so repeated slot updates never add a second one.
    /// </summary>
    private static void Bind(Component slot, Item item)
    {
        if (!item || !FrostboundDefinitions.Contains(item.ID)) return;
        var icon = slot.GetComponent<JaltanixNativeIcon>();
        if (!icon) icon = slot.gameObject.AddComponent<JaltanixNativeIcon>();
        var filter = FaunaPack.Read<MeshFilter>(slot, "_filter");
        icon.Bind(item, filter, -1);
        if (!filter || !filter.sharedMesh) return;
        // Respect each mesh's orientation and fit the correctly rotated
        // footprint into the icon.
        var b = filter.sharedMesh.bounds;
        var r = filter.transform.localRotation;
        var size = b.extents;
        // The absolute values of the rotated extent axes are summed to get the half-size of the
        // rotated bounds. For example, extents (1,2,0.5) with no rotation give a fit of (1,2,0.5),
        // a span of 2×2=4 and a scale of 0.55/4=0.1375. The .001 floor avoids dividing by zero for
        // flat meshes.
        var fit = Abs(r * new Vector3(size.x, 0f, 0f)) + Abs(r * new Vector3(0f, size.y, 0f)) + Abs(r * new Vector3(0f, 0f, size.z));
        float scale = 0.55f / Mathf.Max(.001f, Mathf.Max(fit.x, fit.y) * 2f);
        filter.transform.localScale = Vector3.one * scale;
        // Shifting by the rotated, scaled bounds centre puts the mesh at the slot's origin.
        filter.transform.localPosition = -(r * b.center) * scale;
    }
    private static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
    private static void Journal(JournalSlot __instance, Creature creature) => Bind(__instance, creature);
    private static void Inventory(InventorySlot __instance) => Bind(__instance, __instance.Item);
    private static void Bait(BaitSlot __instance, BaitInfo bait)
    {
        if (!bait) return;
        // Bait matches a row by asset name, and the first match wins. With no match, nothing is
        // bound.
        foreach (var row in FrostboundDefinitions.All)
            if (row.Id == bait.name) { Bind(__instance, GameInfo.GetSpawnable(row.ItemId)); return; }
    }
    private static void Description(WeaponUI __instance)
    {
        var item = FaunaPack.Read<Item>(__instance, "_inspectedItem");
        if (!item) return;
        var row = FrostboundDefinitions.Get(item.ID); if (row == null) return;
        var d = FaunaPack.Read<TextMeshProUGUI>(__instance, "_descriptionText");
        // Item IDs 214–216 show quest bait text in place of the language-specific description.
        string guide = row.ItemId is >= 214 and <= 216 ? FrostboundQuests.BaitText(row.ItemId) : FaunaNames.Russian ? row.RussianDescription : row.EnglishDescription;
        // The Contains check stops repeated inspect updates from adding the guide more than once.
        if (d && !d.text.Contains(guide)) d.text = guide + "\n" + d.text;
    }
}
