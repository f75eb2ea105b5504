/*
 * Hooks the game's save, item, tool, skin-name, boat, shop-slot and skin-roll methods with Harmony
 * so catalog skins fit into native skin handling. Prefixes normalize or reject skin indexes before
 * native code sees them. Postfixes write the local save and notify the reward tracker after loads
 * and unlocks. Boat skin changes go through JaltanixBoatSkin, and the native handler runs only
 * when Apply reports no catalog skin.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Skins;
using System;
using HarmonyLib;
using UnityEngine;
using TORTENEX.DLC.JALTANIX.Content.Weapons;

internal static class JaltanixCosmetics
{
    /// <summary>
    /// Read by reflection from a private static field on each access, so it returns whichever save
    /// is current; callers check it for null.
    /// </summary>
    internal static SaveManager.LocalSaveObject Local =>
        (SaveManager.LocalSaveObject)AccessTools.Field(typeof(SaveManager), "_curLocalSave").GetValue(null);

    internal static void Install(Harmony h)
    {
        Patch(h, typeof(SaveManager), "LoadLocal", null, nameof(Migrate));
        Patch(h, typeof(SaveManager), "UnlockSkin", nameof(Unlock), nameof(Unlocked));
        Patch(h, typeof(Item), "ServerSetSkin", nameof(Set));
        Patch(h, typeof(Tool), "LoadFromSave", nameof(Load));
        Patch(h, typeof(ItemSkin), "get_Name", null, nameof(Name));
        Patch(h, typeof(Boat), "Awake", nameof(BoatAwake));
        Patch(h, typeof(Boat), "OnSkinChange", nameof(BoatSkin));
        Patch(h, typeof(Boat), "ServerSetSkin", nameof(BoatSet));
        Patch(h, typeof(MachineSlot), "SetIndex", nameof(ClearBoatPreview), nameof(BoatPreview));
        Patch(h, typeof(SkinPreset), "GetRandomSkinIndex", nameof(NativeBoatRoll));
        JaltanixSkinRewards.Install(h);
        JaltanixSkinUI.Install(h);
    }

    /// <summary>
    /// before names a prefix and after a postfix, both looked up by name on this class; Harmony
    /// binds __instance, __result and ref arguments by name.
    /// </summary>
    static void Patch(Harmony h, Type t, string method, string before = null, string after = null) =>
        h.Patch(AccessTools.Method(t, method), before == null ? null : new HarmonyMethod(typeof(JaltanixCosmetics), before),
            after == null ? null : new HarmonyMethod(typeof(JaltanixCosmetics), after));

    static void Migrate()
    {
        // Saves only when migration removed something, but the reward tracker is notified on every
        // load.
        if (MigrateUnlocks(Local)) SaveManager.SaveLocal();
        JaltanixSkinRewards.OwnershipChanged();
    }

    internal static bool MigrateUnlocks(SaveManager.LocalSaveObject local)
    {
        if (local == null || local.UnlockedItemSkins == null) return false;
        var changed = false;
        // Example: a catalog weapon with unlocked 0, 5, 9 where only 5 is listed ends with 0, 5
        // and marks the save changed; index 0 is always kept.
        foreach (var item in local.UnlockedItemSkins)
            if (JaltanixSkinCatalog.Weapon(item.ID) && item.SkinsUnlocked != null)
                changed |= item.SkinsUnlocked.RemoveAll(index => index != 0 &&
                    JaltanixSkinCatalog.Find(item.ID, index) == null) > 0;
        return changed;
    }

    /// <summary>
    /// Returning false makes Harmony skip the native unlock, so catalog weapons accept only index 0
    /// or a listed skin; other items always pass.
    /// </summary>
    static bool Unlock(byte itemID, byte skinIndex) =>
        !JaltanixSkinCatalog.Weapon(itemID) || skinIndex == 0 || JaltanixSkinCatalog.Find(itemID, skinIndex) != null;

    static void Unlocked(byte itemID, byte skinIndex)
    {
        // As a postfix this also runs when the prefix skipped the unlock; it saves only for ID 255
        // or a listed skin, and only when a local save exists.
        if ((itemID == 255 || JaltanixSkinCatalog.Find(itemID, skinIndex) != null) && Local != null)
        {
            SaveManager.SaveLocal();
            JaltanixSkinRewards.OwnershipChanged();
        }
    }

    static void Set(Item __instance, ref byte to) =>
        to = JaltanixSkinCatalog.Normalize(__instance.ID, to);

    static void Load(Tool __instance, SavedItem savedItem)
    {
        // Rewrites the saved record in place before the native load reads it.
        if (savedItem != null && JaltanixSkinCatalog.Weapon(__instance.ID))
            savedItem.SkinIndex = JaltanixSkinCatalog.Normalize(__instance.ID, savedItem.SkinIndex);
    }

    static void Name(ref string __result)
    {
        // Only names with this prefix go to the catalog for display text; other names are returned
        // unchanged.
        if (__result != null && __result.StartsWith("jaltanix.", StringComparison.Ordinal))
            __result = JaltanixSkinCatalog.Name(__result);
    }

    static void BoatAwake(Boat __instance)
    {
        var native = __instance.SkinPreset;
        // As a prefix this runs before the native Awake, so the boat already holds the catalog
        // preset built from its native one.
        WeaponPack.Write(__instance, "_skinPreset", JaltanixSkinCatalog.Preset(255, native));
        var skin = __instance.GetComponent<JaltanixBoatSkin>();
        if (!skin) skin = __instance.gameObject.AddComponent<JaltanixBoatSkin>();
        skin.Bind(WeaponPack.Read<Renderer>(__instance, "_skinRenderer"));
    }

    static bool BoatSkin(Boat __instance, ref byte next)
    {
        // Indexes from 192 up with no catalog entry fall back to 0; lower indexes are left to the
        // native code.
        if (next >= 192 && JaltanixSkinCatalog.Find(255, next) == null) next = 0;
        var skin = __instance.GetComponent<JaltanixBoatSkin>();
        if (!skin)
        {
            // If the component is missing, the Awake setup runs here so that Apply has a bound
            // renderer.
            BoatAwake(__instance);
            skin = __instance.GetComponent<JaltanixBoatSkin>();
        }
        // The native handler runs only when no JALTANIX skin was applied.
        return !skin.Apply(next);
    }

    static void BoatSet(Boat __instance, ref byte to)
    {
        // Out-of-range indexes, or indexes past the native count that are not JALTANIX skins, become 0.
        if (to >= __instance.SkinPreset.Skins.Count ||
            (to >= JaltanixBoatSkin.NativeCount && JaltanixSkinCatalog.Find(255, to) == null)) to = 0;
    }

    static void ClearBoatPreview(MachineSlot __instance)
    {
        var skin = __instance.GetComponent<JaltanixBoatSkin>();
        // Clears the preview before each SetIndex, so a previous JALTANIX skin does not remain on a
        // native item.
        if (skin) skin.Apply(0);
    }

    // MachineSlot drives the boat's floating purchase preview directly.
    static void BoatPreview(MachineSlot __instance, byte itemIndex, byte skinIndex)
    {
        if (itemIndex != 255 || JaltanixSkinCatalog.Find(255, skinIndex) == null) return;
        var skin = __instance.GetComponent<JaltanixBoatSkin>();
        if (!skin) skin = __instance.gameObject.AddComponent<JaltanixBoatSkin>();
        skin.Bind(WeaponPack.Read<Renderer>(__instance, "_renderer"));
        skin.Apply(skinIndex);
    }

    static bool NativeBoatRoll(SkinPreset __instance, Rarity rarity, ref byte __result)
    {
        // Every other preset uses the native roll.
        if (__instance.name != "JALTANIX cosmetic catalog 255") return true;
        var choices = new System.Collections.Generic.List<byte>();
        // Draws from native skins only, so random rolls never give JALTANIX boat skins; if the rarity
        // has none, it returns 0.
        for (var i = 0; i < JaltanixBoatSkin.NativeCount; i++)
            if (__instance.Skins[i].Rarity == rarity) choices.Add((byte)i);
        // Random.Range with int arguments excludes its upper bound, so every stored choice can be
        // picked; returning false replaces the native result.
        __result = choices.Count > 0 ? choices[UnityEngine.Random.Range(0, choices.Count)] : (byte)0;
        return false;
    }
}
