/*
 * Lengthens weapon bullet-upgrade ladders through Harmony patches on Attachments,
 * BulletPurchasable and SaveManager. When attachments initialize, weapons with a Jaltanix damage
 * ladder get an array built from that ladder. Weapon ID 242 gets five tiers appended, and other
 * weapons are extended, with their native length cached in NativeLengths. Around
 * GetNextBulletUpgrade, the array is grown and the next tier is withheld unless an active station
 * within 7 units of the holder allows it, judged by the island number in that station's scene
 * name. Hover writes the same cap onto the hovered station. Ladder weapons save an encoded tier,
 * which is decoded for loading and put back afterwards.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Progression
{
    internal static class RustwaterWeaponProgression
    {
        /// <summary>
        /// Tiers generated past the last native one at initialization. The highest index is still
        /// clamped to 254, so the array never exceeds 255 entries.
        /// </summary>
        private const int InitialExtraTiers = 24;
        internal const int AKMaximumDamage = 500;
        /// <summary>
        /// Upgrade-array length per weapon ID before any expansion, marking where native tiers end
        /// and generated ones begin. BeforeNext, Next and Hover leave a weapon alone when its ID is
        /// missing here. Ladder weapons are never recorded.
        /// </summary>
        private static readonly Dictionary<byte, int> NativeLengths = new Dictionary<byte, int>();

        internal static void Start(Harmony patch)
        {
            patch.Patch(
                AccessTools.Method(typeof(Attachments), "InitAttachments"),
                new HarmonyMethod(typeof(RustwaterWeaponProgression), nameof(Initialize)),
                null,
                null,
                null,
                null);
            // BeforeNext is the prefix, so the array already reaches the allowed tier when the
            // original picks the next entry. Next is the postfix and may swap or null that entry.
            patch.Patch(
                AccessTools.Method(typeof(Attachments), "GetNextBulletUpgrade"),
                new HarmonyMethod(typeof(RustwaterWeaponProgression), nameof(BeforeNext)),
                new HarmonyMethod(typeof(RustwaterWeaponProgression), nameof(Next)),
                null,
                null,
                null);
            // A bool prefix that returns false makes Harmony skip UpgradeBullets, so an upgrade
            // only runs when a next tier exists.
            patch.Patch(
                AccessTools.Method(typeof(Attachments), "UpgradeBullets"),
                new HarmonyMethod(typeof(RustwaterWeaponProgression), nameof(CanUpgrade)),
                null,
                null,
                null,
                null);
            patch.Patch(
                AccessTools.Method(typeof(BulletPurchasable), "Hover"),
                new HarmonyMethod(typeof(RustwaterWeaponProgression), nameof(Hover)),
                null,
                null,
                null,
                null);
            patch.Patch(
                AccessTools.Method(typeof(Attachments), "OnMagChange"),
                null,
                new HarmonyMethod(typeof(RustwaterWeaponProgression), nameof(MagazineChanged)),
                null,
                null,
                null);
            // RestoreSavedTier is registered as a finalizer, so it runs even if LoadFromSave
            // throws. It undoes the decoding that LoadTier did on the saved item.
            patch.Patch(
                AccessTools.Method(typeof(Attachments), "LoadFromSave"),
                new HarmonyMethod(typeof(RustwaterWeaponProgression), nameof(LoadTier)),
                null,
                null,
                new HarmonyMethod(typeof(RustwaterWeaponProgression), nameof(RestoreSavedTier)),
                null);
            // The postfix rewrites the SavedItem produced by ItemToSavedItem, after the original
            // has filled it.
            patch.Patch(
                AccessTools.Method(typeof(SaveManager), "ItemToSavedItem"),
                null,
                new HarmonyMethod(typeof(RustwaterWeaponProgression), nameof(SaveTier)),
                null,
                null,
                null);
        }

        private static void Initialize(Attachments __instance, Weapon weapon)
        {
            if (weapon == null)
            {
                return;
            }

            // Ladder weapons get their whole array replaced and skip the NativeLengths cache.
            if (JaltanixDamageLadders.Contains(weapon.ID))
            {
                ConfigureJaltanix(__instance, weapon.ID);
                return;
            }

            var original = FaunaPack.Read<BulletUpgrade[]>(__instance, "_bulletUpgrades");
            // Arrays outside 2 to 250 entries are left as they are and not cached. Expand needs
            // the last two native tiers to derive a cost step.
            if (original == null || original.Length < 2 || original.Length > 250)
            {
                return;
            }

            int nativeLength;
            // Only the first length seen for an ID is kept. A later initialization that reads an
            // already expanded array therefore still treats the original count as native.
            if (!NativeLengths.TryGetValue(weapon.ID, out nativeLength))
            {
                NativeLengths.Add(weapon.ID, nativeLength = original.Length);
            }
            if (weapon.ID == 242)
            {
                ConfigureAK(__instance, nativeLength);
                return;
            }
            Expand(
                __instance,
                nativeLength,
                Math.Min(254, nativeLength - 1 + InitialExtraTiers),
                weapon.GetComponent<Content.Weapons.JaltanixWeapon>() != null);
        }

        /// <summary>
        /// Called on a template weapon, so unlike Initialize it does no null or length checks. It
        /// overwrites the cached native length and always uses the linear cost rule.
        /// </summary>
        internal static void ConfigureTemplate(Weapon weapon)
        {
            if (JaltanixDamageLadders.Contains(weapon.ID))
            {
                ConfigureJaltanix(weapon.Attachments, weapon.ID);
                return;
            }
            var native = FaunaPack.Read<BulletUpgrade[]>(weapon.Attachments, "_bulletUpgrades");
            NativeLengths[weapon.ID] = native.Length;
            if (weapon.ID == 242)
            {
                ConfigureAK(weapon.Attachments, native.Length);
                return;
            }
            Expand(
                weapon.Attachments,
                native.Length,
                Math.Min(254, native.Length - 1 + InitialExtraTiers),
                true);
        }

        /// <summary>
        /// Builds one tier per Damage entry, paired by index with Cost. Cost must therefore be at
        /// least as long as Damage.
        /// </summary>
        private static void ConfigureJaltanix(Attachments attachments, byte id)
        {
            var ladder = JaltanixDamageLadders.Get(id);
            var next = new BulletUpgrade[ladder.Damage.Length];
            for (int index = 0; index < next.Length; index++)
            {
                var upgrade = new BulletUpgrade();
                FaunaPack.Write(upgrade, "_damage", ladder.Damage[index]);
                FaunaPack.Write(upgrade, "_cost", ladder.Cost[index]);
                next[index] = upgrade;
            }
            FaunaPack.Write(attachments, "_bulletUpgrades", next);
        }

        /// <summary>
        /// Appends five tiers after the native ones. Index nativeLength + 1 holds the
        /// AKMaximumDamage tier, and the last index is nativeLength + 4. These are the two indices
        /// AllowedTier and Hover hand out near island 7 and island 8+ stations.
        /// </summary>
        private static void ConfigureAK(Attachments attachments, int nativeLength)
        {
            var native = FaunaPack.Read<BulletUpgrade[]>(attachments, "_bulletUpgrades");
            // Only the first nativeLength entries are copied, so rerunning this rebuilds the
            // appended tiers instead of stacking new ones.
            var next = new BulletUpgrade[nativeLength + 5];
            Array.Copy(native, next, nativeLength);
            int increment = Math.Max(
                1000,
                native[nativeLength - 1].Cost - native[nativeLength - 2].Cost);
            // Two tiers priced linearly. If the last two native costs are 4500 and 5000, the step
            // is max(1000, 500) = 1000, giving costs 6000 and 7000.
            for (int index = 0; index < 2; index++)
            {
                var tier = new BulletUpgrade();
                FaunaPack.Write(tier, "_damage", index == 0 ? 420 : AKMaximumDamage);
                FaunaPack.Write(
                    tier,
                    "_cost",
                    native[nativeLength - 1].Cost + increment * (index + 1));
                next[nativeLength + index] = tier;
            }
            // Three more tiers with damage growing by a factor of 1.2 from AKMaximumDamage. Each
            // is priced with Island8Cost from the tier just before it: 7000 then gives 12000,
            // 20000 and 32000.
            for (int index = 0; index < 3; index++)
            {
                var tier = new BulletUpgrade();
                FaunaPack.Write(
                    tier,
                    "_damage",
                    (int)Math.Ceiling(AKMaximumDamage * Math.Pow(1.2, index + 1)));
                FaunaPack.Write(
                    tier,
                    "_cost",
                    Island8Cost(next[nativeLength - 1 + index].Cost));
                next[nativeLength + 2 + index] = tier;
            }
            FaunaPack.Write(attachments, "_bulletUpgrades", next);
        }

        /// <summary>
        /// Carries the saved item and its encoded AmmoType from the LoadTier prefix to the
        /// RestoreSavedTier finalizer. The default value means there is nothing to restore.
        /// </summary>
        private struct TierLoadState
        {
            internal SavedItem Item;
            internal byte Ammo;
        }

        /// <summary>
        /// Decodes the stored value into a plain tier index before the original load reads it. Only
        /// weapons with a Jaltanix ladder are touched.
        /// </summary>
        private static void LoadTier(
            Attachments __instance, SavedItem savedItem, out TierLoadState __state)
        {
            __state = new TierLoadState();
            if (__instance.Weapon == null || !JaltanixDamageLadders.Contains(__instance.Weapon.ID) ||
                savedItem == null)
            {
                return;
            }
            __state = new TierLoadState
            {
                Item = savedItem,
                Ammo = savedItem.AmmoType
            };
            savedItem.AmmoType = JaltanixDamageLadders.Decode(
                __instance.Weapon.ID,
                savedItem.AmmoType);
        }

        /// <summary>
        /// Puts the encoded value back, so the SavedItem object keeps its saved form once loading
        /// is done.
        /// </summary>
        private static void RestoreSavedTier(TierLoadState __state)
        {
            if (__state.Item != null)
            {
                __state.Item.AmmoType = __state.Ammo;
            }
        }

        /// <summary>
        /// __1 is the original method's second argument by Harmony's index naming. The current
        /// AmmoType of ladder weapons is replaced with its encoded form.
        /// </summary>
        private static void SaveTier(Item __1, SavedItem __result)
        {
            if (__1 == null || __1.Weapon == null || __result == null ||
                !JaltanixDamageLadders.Contains(__1.ID))
            {
                return;
            }
            __result.AmmoType = JaltanixDamageLadders.Encode(
                __1.ID,
                __1.Weapon.Attachments.AmmoType);
        }

        /// <summary>
        /// Grows the array to maximumIndex + 1 entries, capped at 255. Existing entries are kept,
        /// and it returns early when the array is already that long, so it never shrinks. New tiers
        /// derive from the last native tier at index length - 1.
        /// </summary>
        private static void Expand(
            Attachments attachments, int length, int maximumIndex, bool custom)
        {
            var original = FaunaPack.Read<BulletUpgrade[]>(
                attachments, "_bulletUpgrades");
            int targetLength = Math.Min(255, maximumIndex + 1);
            if (original == null || original.Length >= targetLength || length < 2)
            {
                return;
            }

            var next = new BulletUpgrade[targetLength];
            Array.Copy(original, next, original.Length);
            int baseDamage = original[length - 1].Damage;
            int baseCost = original[length - 1].Cost;
            int increment = Math.Max(
                1000,
                baseCost - original[length - 2].Cost);
            for (int index = original.Length; index < targetLength; index++)
            {
                var upgrade = new BulletUpgrade();
                // Tier counts from the last native entry. With length 10, index 10 is tier 1, and
                // the count keeps going if earlier calls already grew the array.
                int tier = index - length + 1;
                int damage = checked((int)Math.Min(
                    int.MaxValue,
                    Math.Ceiling(baseDamage * Math.Pow(1.2, tier))));
                // The custom rule is linear: base cost plus step times tier. The other rule starts
                // at max(100000, 3 × base cost) and grows by 1.8 per tier, rounded up to thousands
                // and capped at 100,000,000. With a base cost of 50000, tier 1 costs 150000 and
                // tier 2 costs 270000.
                int cost = custom
                    ? checked((int)Math.Min(
                        int.MaxValue, baseCost + (double)increment * tier))
                    : checked((int)Math.Min(
                        100000000,
                        Math.Ceiling(
                            Math.Max(100000d, baseCost * 3d) *
                            Math.Pow(1.8, tier - 1) / 1000) * 1000));
                // Tiers 7 to 9 are priced from the tier three below them (4 to 6), so this band
                // follows Island8Cost instead of either rule.
                if (tier >= 7 && tier <= 9)
                {
                    cost = Island8Cost(next[index - 3].Cost);
                }
                FaunaPack.Write(upgrade, "_damage", damage);
                FaunaPack.Write(upgrade, "_cost", cost);
                next[index] = upgrade;
            }
            FaunaPack.Write(attachments, "_bulletUpgrades", next);
        }

        /// <summary>
        /// Multiplies by 1.6 and rounds up to a whole thousand. 5000 gives 8000. The result is
        /// capped at int.MaxValue before the checked cast.
        /// </summary>
        internal static int Island8Cost(int island7Cost)
        {
            return checked((int)Math.Min(
                int.MaxValue,
                Math.Ceiling(island7Cost * 1.6 / 1000) * 1000));
        }

        /// <summary>
        /// Reads the number after "JALTANIX_Island_" in the station's scene name; it returns 0 when
        /// there is no marker or no digits.
        /// </summary>
        private static int Island(BulletPurchasable purchase)
        {
            var scene = purchase.gameObject.scene.name;
            int marker = scene.IndexOf(
                "JALTANIX_Island_", StringComparison.OrdinalIgnoreCase);
            if (marker >= 0)
            {
                marker += "JALTANIX_Island_".Length;
                int digits = marker;
                // Only the digits immediately after the marker are read, so a scene named
                // "Map_JALTANIX_Island_12_Dock" gives 12. With no digit, the substring is empty
                // and parsing fails, giving 0.
                while (digits < scene.Length && Char.IsDigit(scene[digits]))
                {
                    digits++;
                }
                int result;
                if (int.TryParse(scene.Substring(
                    marker, digits - marker), out result))
                {
                    return result;
                }
            }
            return 0;
        }

        /// <summary>
        /// Last native index plus three tiers per island above 5, capped at 254. With native length
        /// 10, island 7 gives 9 + 6 = 15, and island 5 or lower gives 9.
        /// </summary>
        internal static int GetMaxWeaponUpgradeLevel(int currentIsland, int originalLength)
        {
            return Math.Min(
                254,
                originalLength - 1 + 3 * Math.Max(0, currentIsland - 5));
        }

        /// <summary>
        /// Highest tier index the holder may reach, judged by active stations within 7 units.
        /// Distance is measured to the closest point of the station's interact collider, or to the
        /// station origin when it has none. Without a holder, weapon 242 is kept at its current
        /// tier and others at the last native tier.
        /// </summary>
        private static int AllowedTier(Attachments attachments, int nativeLength)
        {
            var weapon = attachments.Weapon;
            var owner = weapon != null ? weapon.SyncedHolder : null;
            if (weapon != null && weapon.ID == 242)
            {
                if (owner == null)
                {
                    return attachments.AmmoType;
                }
                // For weapon 242, the first qualifying station in enumeration order decides.
                // Island 7 allows nativeLength + 1, and island 8 or higher allows nativeLength +
                // 4, matching ConfigureAK's fixed tiers.
                foreach (var station in UnityEngine.Object.FindObjectsByType<BulletPurchasable>(
                    FindObjectsInactive.Exclude))
                {
                    int island = Island(station);
                    if (!station.isActiveAndEnabled || island < 7)
                    {
                        continue;
                    }
                    var interactCollider = FaunaPack.Read<Collider>(
                        station, "_interactCol");
                    float distance = Vector3.Distance(
                        owner.Transform.position,
                        interactCollider != null
                            ? interactCollider.ClosestPoint(owner.Transform.position)
                            : station.transform.position);
                    if (distance <= 7)
                    {
                        return nativeLength + 1 +
                            3 * Math.Min(1, island - 7);
                    }
                }
                // Returning the current tier makes Next reject AmmoType + 1, so nothing is for
                // sale away from a qualifying station.
                return attachments.AmmoType;
            }
            int maximumIndex = nativeLength - 1;
            if (owner == null)
            {
                return maximumIndex;
            }
            foreach (var station in UnityEngine.Object.FindObjectsByType<BulletPurchasable>(
                FindObjectsInactive.Exclude))
            {
                if (!station.isActiveAndEnabled)
                {
                    continue;
                }
                var interactCollider = FaunaPack.Read<Collider>(
                    station, "_interactCol");
                var nearestPoint = interactCollider != null
                    ? interactCollider.ClosestPoint(owner.Transform.position)
                    : station.transform.position;
                if (Vector3.Distance(owner.Transform.position, nearestPoint) > 7)
                {
                    continue;
                }
                int island = Island(station);
                // Among several nearby stations, the highest allowance wins. Island 6 stations
                // give three tiers past the native ones.
                if (island >= 6)
                {
                    maximumIndex = Math.Max(
                        maximumIndex,
                        GetMaxWeaponUpgradeLevel(island, nativeLength));
                }
            }
            return maximumIndex;
        }

        /// <summary>
        /// Grows ordinary weapons up to their current allowance so the original lookup can find the
        /// entry. Ladder weapons and weapon 242 keep the arrays fixed at configuration.
        /// </summary>
        private static void BeforeNext(Attachments __instance)
        {
            var weapon = __instance.Weapon;
            if (weapon != null && JaltanixDamageLadders.Contains(weapon.ID))
            {
                return;
            }
            int nativeLength;
            if (weapon != null && weapon.ID != 242 &&
                NativeLengths.TryGetValue(weapon.ID, out nativeLength))
            {
                Expand(
                    __instance,
                    nativeLength,
                    AllowedTier(__instance, nativeLength),
                    weapon.GetComponent<Content.Weapons.JaltanixWeapon>() != null);
            }
        }

        private static void Next(
            Attachments __instance, ref BulletUpgrade __result)
        {
            var weapon = __instance.Weapon;
            if (weapon != null && JaltanixDamageLadders.Contains(weapon.ID))
            {
                // Example: with AmmoType 9 and an allowance of 9, the next tier 10 is refused.
                if (__instance.AmmoType + 1 > JaltanixAllowed(__instance))
                {
                    __result = null;
                    return;
                }
                if (__result != null &&
                    (weapon.ID == 240 || weapon.ID == 241))
                {
                    // The entry is copied instead of edited, so the repriced cost only affects
                    // this result and the array keeps its ladder price.
                    if (RustwaterEconomy.Active)
                    {
                        var priced = new BulletUpgrade();
                        FaunaPack.Write(priced, "_damage", __result.Damage);
                        FaunaPack.Write(
                            priced,
                            "_cost",
                            RustwaterEconomy.EquipmentPrice(__result.Cost));
                        __result = priced;
                    }
                }
                return;
            }
            int nativeLength;
            if (weapon == null || !NativeLengths.TryGetValue(
                weapon.ID, out nativeLength))
            {
                return;
            }
            // Ordinary weapons lose their next tier once it passes the allowance from nearby
            // stations.
            if (__result == null ||
                __instance.AmmoType + 1 > AllowedTier(__instance, nativeLength))
            {
                __result = null;
            }
        }

        private static bool CanUpgrade(Attachments __instance)
        {
            // Calls the patched method, so BeforeNext and Next apply here too.
            return __instance.GetNextBulletUpgrade(byte.MaxValue) != null;
        }

        private static void Hover(BulletPurchasable __instance)
        {
            var owner = Player.LocalPlayer;
            var weapon = owner ? owner.Holding.HeldItem as Weapon : null;
            // Ladder weapons get their allowance written onto the station whatever its island
            // number.
            if (weapon != null && JaltanixDamageLadders.Contains(weapon.ID))
            {
                FaunaPack.Write(
                    __instance,
                    "_maxBulletUpgrade",
                    (byte)JaltanixAllowed(weapon.Attachments));
                return;
            }
            int island = Island(__instance);
            if (island < 6)
            {
                return;
            }
            owner = Player.LocalPlayer;
            weapon = owner ? owner.Holding.HeldItem as Weapon : null;
            int originalLength;
            if (weapon != null && NativeLengths.TryGetValue(
                weapon.ID, out originalLength))
            {
                // For weapon 242, the same island 7 and 8+ rule as AllowedTier applies, otherwise
                // the current tier. Other weapons use GetMaxWeaponUpgradeLevel. Only the hovered
                // station's island counts here, not every nearby station.
                int maximum = weapon.ID == 242
                    ? (island >= 7
                        ? originalLength + 1 + 3 * Math.Min(1, island - 7)
                        : weapon.Attachments.AmmoType)
                    : GetMaxWeaponUpgradeLevel(island, originalLength);
                // Ordinary weapons are grown first, so the tiers the station now advertises exist
                // in the array.
                if (weapon.ID != 242)
                {
                    Expand(
                        weapon.Attachments,
                        originalLength,
                        maximum,
                        weapon.GetComponent<Content.Weapons.JaltanixWeapon>() != null);
                }
                FaunaPack.Write(__instance, "_maxBulletUpgrade", (byte)maximum);
            }
        }

        /// <summary>
        /// Without a holder, the current tier is returned, which blocks any upgrade. Otherwise the
        /// highest island among active stations within 7 units picks the ladder cap, and island 0
        /// is used when none is near.
        /// </summary>
        private static int JaltanixAllowed(Attachments attachments)
        {
            var weapon = attachments.Weapon;
            var owner = weapon != null ? weapon.SyncedHolder : null;
            int island = 0;
            if (owner == null)
            {
                return attachments.AmmoType;
            }
            foreach (var station in UnityEngine.Object.FindObjectsByType<BulletPurchasable>(
                FindObjectsInactive.Exclude))
            {
                if (!station.isActiveAndEnabled)
                {
                    continue;
                }
                var collider = FaunaPack.Read<Collider>(station, "_interactCol");
                if (Vector3.Distance(
                    owner.Transform.position,
                    collider != null
                        ? collider.ClosestPoint(owner.Transform.position)
                        : station.transform.position) <= 7)
                {
                    island = Math.Max(island, Island(station));
                }
            }
            int maximum = JaltanixDamageLadders.Get(weapon.ID).Cap(island);
            if (island == 8)
            {
                if (weapon.ID == 243 || weapon.ID == 244)
                {
                    // For weapons 243 and 244 on island 8, the cap depends on the holder's
                    // workbench progress. Bits 8 to 10 of Kills are counted as trophy boosts:
                    // Kills 0x500 gives bits 101, so two boosts. With no progress, every flag is
                    // false and the boost count is zero.
                    var progress = LuminousWorkbench.Progress(owner);
                    int packedTrophies = progress == null
                        ? 0
                        : (progress.Kills >> 8) & 7;
                    int trophyBoosts = (packedTrophies & 1) +
                        ((packedTrophies >> 1) & 1) +
                        ((packedTrophies >> 2) & 1);
                    maximum = JaltanixDamageLadders.Island8Cap(
                        weapon.ID,
                        progress != null && progress.SonarOnline,
                        trophyBoosts,
                        progress != null && progress.BeaconRecipe,
                        progress != null && progress.KrakenTurnedIn);
                }
            }
            return maximum;
        }

        private static void MagazineChanged(Attachments __instance)
        {
            var weapon = __instance.Weapon;
            // After a magazine change, weapon 241's ammo is clamped to the magazine size. The Ammo
            // property is set through an AccessTools reflection lookup.
            if (weapon != null && weapon.ID == 241 &&
                weapon.Ammo > __instance.AmmoPerMag)
            {
                AccessTools.Property(typeof(Weapon), "Ammo").SetValue(
                    weapon, __instance.AmmoPerMag, null);
            }
        }
    }
}
