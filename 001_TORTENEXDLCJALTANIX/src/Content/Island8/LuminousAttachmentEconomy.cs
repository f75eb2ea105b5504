/*
 * Overrides attachment prices for weapon IDs 243 to 246 and adds extra server-side checks to their
 * purchases. Install patches three methods. A postfix on the cost lookup swaps in prices from
 * LuminousAttachmentRules. A prefix and finalizer on the buy RPC reader keep the sending
 * connection in the static caller only while that read runs. A prefix and postfix on the buy logic
 * check the purchase and, once it has gone through, commit progression. The per-player times in
 * last throttle repeated buys, and Shutdown clears both static fields.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using FishNet;
using FishNet.Object;
using FishNet.Transporting;
using FishNet.Managing;
using FishNet.Connection;
using FishNet.Serializing;
using TORTENEX.DLC.JALTANIX.Core;
using TORTENEX.DLC.JALTANIX.Progression;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using TORTENEX.DLC.JALTANIX.Content.Weapons;
using Object = UnityEngine.Object;

namespace TORTENEX.DLC.JALTANIX.Content.Island8 {
internal static class LuminousAttachmentEconomy {
    private static NetworkConnection caller;
    internal static void Install(Harmony h) {
        h.Patch(AccessTools.Method(typeof(Attachments), nameof(Attachments.GetAttachmentCost)),
            postfix: new HarmonyMethod(typeof(LuminousAttachmentEconomy), nameof(Price)) { priority = Priority.Last });
        h.Patch(AccessTools.Method(typeof(Server), "RpcReader___BuyAttachment___2937188526"),
            prefix: new HarmonyMethod(typeof(LuminousAttachmentEconomy), nameof(Begin)),
            finalizer: new HarmonyMethod(typeof(LuminousAttachmentEconomy), nameof(End)));
        // Validation runs ahead of other prefixes on the buy logic.
        h.Patch(AccessTools.Method(typeof(Server), "RpcLogic___BuyAttachment___2937188526"),
            prefix: new HarmonyMethod(typeof(LuminousAttachmentEconomy), nameof(Buy)) { priority = Priority.First },
            postfix: new HarmonyMethod(typeof(LuminousAttachmentEconomy), nameof(Bought)));
    }
    private static void Begin(NetworkConnection conn) => caller = conn;
    private static void End() => caller = null;
    /// <summary>
    /// A negative rule price means no override, so the game's own cost stays in __result.
    /// </summary>
    private static void Price(Attachments __instance, AttachmentInfo info, ref int __result) {
        Weapon weapon = __instance.Weapon;
        if (!weapon || !info) return;
        int price = LuminousAttachmentRules.Price(weapon.ID, info.name);
        if (price >= 0) __result = price;
    }
    /// <summary>
    /// Returning false skips the game's purchase. __state tells Bought whether this prefix approved
    /// the attempt.
    /// </summary>
    private static bool Buy(Weapon __0, byte __1, out bool __state) {
        __state = false;
        Weapon weapon = __0;
        // Weapons outside 243–246 are left entirely to the game's own logic.
        if (!weapon || weapon.ID < 243 || weapon.ID > 246) return true;
        Player p = weapon.SyncedHolder;
        // When the call came through the RPC reader, caller holds the sender and the holder must
        // be owned by it. With no caller, only the local player's weapon passes. The byte must
        // also index GameInfo.AllAttachments.
        if (!p || !p.IsServerInitialized || p.IsDeinitializing || p.Vitals.Health <= 0 || p.Holding.HeldItem != weapon
            || weapon.IsDeinitializing || (caller != null ? p.Owner != caller : p != Player.LocalPlayer) || __1 >= GameInfo.AllAttachments.Count) return false;
        AttachmentInfo info = GameInfo.AllAttachments[__1];
        if (!info || !weapon.Attachments.CanAttach(info)) return false;
        // IDs 245 and 246 also need TempestServices.Valid for the player.
        if (weapon.ID >= 245 && !TempestServices.Valid(p)) return false;
        // The JALTANIX foregrip may be bought again even when it is already attached.
        bool fixedGrip = info == JaltanixVerticalForegrip.Info;
        if (!fixedGrip && weapon.Attachments.HasAttachment(info)) return false;
        Island island = Island.CurIsland;
        // An active AttachmentPurchasable selling this same attachment must stand within 5.5 units
        // of the player and in the current island's scene.
        if (!island || !Object.FindObjectsByType<AttachmentPurchasable>(FindObjectsInactive.Exclude)
            .FirstOrDefault(s => s && s.isActiveAndEnabled && FaunaPack.Read<AttachmentInfo>(s, "_info") == info
                && Vector3.Distance(s.transform.position, p.Transform.position) < 5.5f && s.gameObject.scene == island.gameObject.scene)) return false;
        // Throttle on unscaled time. After an approved buy at 10.00, an attempt at 10.20 is
        // refused and one at 10.40 passes.
        if (last.TryGetValue(p, out float at) && Time.unscaledTime - at < .35f) return false;
        int cost = weapon.Attachments.GetAttachmentCost(info);
        // Re-buying the foregrip while it is equipped skips the cost check. Every other case needs
        // a positive cost the player can afford.
        if (!(fixedGrip && JaltanixVerticalForegrip.Equipped(weapon)) && (cost <= 0 || !MoneyManager.CanAfford(cost))) return false;
        // The time is stored only after every check has passed, so refused attempts do not extend
        // the cooldown.
        last[p] = Time.unscaledTime;
        __state = true;
        return true;
    }
    /// <summary>
    /// Commits only when the prefix approved the attempt and the weapon now carries the attachment.
    /// </summary>
    private static void Bought(Weapon __0, byte __1, bool __state) {
        if (__state && __0 && __1 < GameInfo.AllAttachments.Count && __0.Attachments.HasAttachment(GameInfo.AllAttachments[__1]))
            RustwaterProgression.Commit();
    }
    internal static void Shutdown() { caller = null; last.Clear(); }
    private static readonly Dictionary<Player, float> last = new Dictionary<Player, float>();
}
internal static class LuminousAttachmentRules {
    /// <summary>
    /// The key is normalised by dropping spaces and underscores and lowercasing it, so "Red Dot"
    /// matches "reddot". A result of -1 leaves the game's price in place. IDs 245 and 246 share one
    /// table, where 246 usually costs more. IDs 243 and 244 share another, where 244 usually costs
    /// more: a suppressor costs 1,900,000 on 243 and 2,200,000 on 244.
    /// </summary>
    internal static int Price(byte weapon, string key) {
        if (weapon < 243 || weapon > 246 || key == null) return -1;
        key = key.Replace(" ", "").Replace("_", "").ToLowerInvariant();
        bool luminous = weapon == 244;
        if (weapon >= 245) {
            bool unique = weapon == 246;
            switch (key) {
                case "extendedmag": case "extendedmagazine": return unique ? -1 : 1500000;
                case "reddotsight": case "reddot": return unique ? 2800000 : 2400000;
                case "jaltanix.holographicsight": return 4200000;
                case "sniperscope": return unique ? 6000000 : 5400000;
                case "suppressor": return 2600000;
                case "compensator": return 1900000;
                case "jaltanix.verticalforegrip": return unique ? 5500000 : 4800000;
                default: return -1;
            }
        }
        switch (key) {
            case "extendedmag": case "extendedmagazine": return luminous ? -1 : 1100000;
            case "reddotsight": case "reddot": return luminous ? 1800000 : 1600000;
            case "jaltanix.holographicsight": return luminous ? 4800000 : 4200000;
            case "sniperscope": return luminous ? 4200000 : 3800000;
            case "suppressor": return luminous ? 2200000 : 1900000;
            case "compensator": return luminous ? 1300000 : -1;
            case "jaltanix.verticalforegrip": return luminous ? 4000000 : 3500000;
            default: return -1;
        }
    }
}
}
