/*
 * Takes over the server's item-buy RPC for DLC purchases and makes shop hover prices match
 * registered overrides. The patch on the RPC reader stores the calling connection in `caller`
 * while the reader runs, and its finalizer clears it. `Buy`, a prefix on the RPC logic, uses that
 * connection to check ownership. It then validates the display, price, stock space, funds and a
 * per-player cooldown before creating, charging, spawning and equipping the item. Any exception in
 * that sequence rolls it back. `RegisterDisplay` writes the marker that `Display`, `Buy` and the
 * hover transpiler read, and `Reset` and `Forget` clear the shared state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System;
using HarmonyLib;
using UnityEngine;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Progression;
using Object = UnityEngine.Object;
namespace TORTENEX.DLC.JALTANIX.Content.Island7;

sealed class JaltanixRegisteredPurchase : MonoBehaviour
{
    internal bool Island7;
    /// <summary>
    /// Any negative value means no override, so `DisplayCost` and `Buy` fall back to the item's own
    /// `Cost`.
    /// </summary>
    internal int PriceOverride = -1;
}

static class JaltanixPurchaseTransactions
{
    /// <summary>
    /// Set only while the `BuyItem` RPC reader runs. When `Buy` is reached another way it is null,
    /// and `ValidWeapon` then checks against `Player.LocalPlayer` instead.
    /// </summary>
    static FishNet.Connection.NetworkConnection? caller;
    /// <summary>
    /// Unscaled time of each player's last purchase that got past the funds check. It drives the
    /// 0.75 s throttle in `Buy`.
    /// </summary>
    static readonly Dictionary<Player, float> last = [];
    internal static void Install(Harmony patch)
    {
        // The finalizer clears `caller` even when the reader throws, so a stale connection cannot
        // leak into a later purchase.
        patch.Patch(AccessTools.Method(typeof(Server), "RpcReader___BuyItem___4197152275"),
            new(typeof(JaltanixPurchaseTransactions), nameof(Begin)), finalizer: new(typeof(JaltanixPurchaseTransactions), nameof(End)));
        // Runs after the two named patch IDs, at the lowest priority. Returning true from `Buy`
        // lets the native purchase proceed.
        patch.Patch(AccessTools.Method(typeof(Server), "RpcLogic___BuyItem___4197152275"), prefix: new(typeof(JaltanixPurchaseTransactions), nameof(Buy)) { priority = Priority.Last, after = ["jaltanix.rustwater.services", "jaltanix.rustwater.progression"] });
        patch.Patch(AccessTools.Method(typeof(ItemPurchasable), "Hover"),
            transpiler: new(typeof(JaltanixPurchaseTransactions), nameof(DisplayPrice)));
    }
    /// <summary>
    /// Each call to `Item.get_Cost` is replaced by `ldarg.0` plus a call to `DisplayCost`. The
    /// `Item` already on the stack becomes the first argument, and the hovered `ItemPurchasable`
    /// becomes the second. The original call's labels and blocks move to the new first instruction,
    /// so branches still land correctly.
    /// </summary>
    static IEnumerable<CodeInstruction> DisplayPrice(IEnumerable<CodeInstruction> instructions)
    {
        int replaced = 0;
        foreach (var i in instructions)
        {
            if (i.Calls(AccessTools.PropertyGetter(typeof(Item), nameof(Item.Cost))))
            {
                var one = new CodeInstruction(OpCodes.Ldarg_0) { labels = [.. i.labels], blocks = [.. i.blocks] };
                yield return one; yield return new(OpCodes.Call, AccessTools.Method(typeof(JaltanixPurchaseTransactions), nameof(DisplayCost))); replaced++;
            }
            else yield return i;
        }
        // The check runs only after Harmony has consumed every instruction. If the method does not
        // contain exactly two cost reads, patching fails instead of leaving a price half-replaced.
        if (replaced != 2) throw new InvalidOperationException("Native ItemPurchasable.Hover price contract changed");
    }
    /// <summary>
    /// Example: a marker with `PriceOverride` 150 on an item costing 200 shows 150. With no marker,
    /// or with -1, it shows 200.
    /// </summary>
    static int DisplayCost(Item item, ItemPurchasable display)
    {
        var state = display.GetComponent<JaltanixRegisteredPurchase>();
        return state && state.PriceOverride >= 0 ? state.PriceOverride : item.Cost;
    }
    /// <summary>
    /// Reuses an existing marker and overwrites both fields. Omitting `price` therefore clears an
    /// earlier override.
    /// </summary>
    internal static void RegisterDisplay(ItemPurchasable display, bool island7, int price = -1)
    {
        var state = display.GetComponent<JaltanixRegisteredPurchase>();
        if (!state) state = display.gameObject.AddComponent<JaltanixRegisteredPurchase>();
        state.Island7 = island7;
        state.PriceOverride = price;
    }
    internal static void Reset() { caller = null; last.Clear(); }
    internal static void Forget(Player player) => last.Remove(player);
    static void Begin(FishNet.Connection.NetworkConnection conn) => caller = conn;
    static void End() => caller = null;

    /// <summary>
    /// Returns null for a missing, uninitialized, deinitializing or dead player, and when the
    /// spawnable for `id` is not the same object as `IDToItem(id)`. Otherwise it returns the first
    /// active, non-free display that sells exactly that item, carries a marker and passes the scene
    /// and distance rules.
    /// </summary>
    internal static ItemPurchasable? Display(byte id, Player? p, Vector3 position)
    {
        if (!p || !p.IsServerInitialized || p.IsDeinitializing || p.Vitals.Health <= 0) return null;
        var registered = GameInfo.GetSpawnable(id);
        if (!registered || GameInfo.IDToItem(id) != registered) return null;
        // Island7 markers count only in the three JALTANIX island scenes; other markers never match ID
        // 242. The display must be within 5.5 of the player and within 2 of the requested
        // position.
        return UnityEngine.Object.FindObjectsByType<ItemPurchasable>(FindObjectsInactive.Exclude).FirstOrDefault(s => s && s.isActiveAndEnabled && FaunaPack.Read<Item>(s, "_itemToPurchase") == registered && !FaunaPack.Read<bool>(s, "_isFree") && s.GetComponent<JaltanixRegisteredPurchase>() is { } marker
        && ((marker.Island7 ? s.gameObject.scene.name is "JALTANIX_Island_07" or "JALTANIX_Island_08" or "JALTANIX_Island_09" : id != 242) && Vector3.Distance(s.transform.position, p.Transform.position) < 5.5f) && Vector3.Distance(s.transform.position, position) < 2f);
    }
    /// <summary>
    /// Free purchases are rejected. When a connection is known, the player must be owned by it. A
    /// matching display must exist, and for ID 242 that display must be marked `Island7`.
    /// </summary>
    internal static bool ValidWeapon(byte id, Player? p, Vector3 pos, bool free, FishNet.Connection.NetworkConnection? connection)
        => !free && p && (connection != null ? p.Owner == connection : (Player?)p == Player.LocalPlayer) && Display(id, p, pos) is { } d && (id != 242 || d.GetComponent<JaltanixRegisteredPurchase>().Island7);
    /// <summary>
    /// Parameters are positional: `__0` is the ID, `__1` the player, `__2` the held item, `__3` the
    /// position, `__4` the rotation and `__5` the free flag. The method returns true, letting the
    /// native purchase run, only for purchases outside the DLC scope. Every in-scope path returns
    /// false.
    /// </summary>
    static bool Buy(byte __0, Player? __1, Item? __2, Vector3 __3, Quaternion __4, bool __5)
    {
        var f = FrostboundPack.Instance;
        bool current = LuminousPack.Instance != null && __1 && LuminousPack.Instance.OnIsland(__1.Transform.position);
        bool valid = TempestServices.Valid(__1);
        // In scope means IDs 240–243, a player on the Luminous or Frostbound island, or a player
        // that `TempestServices` accepts.
        if (!(__0 is >= 240 and <= 243 || current || valid || f != null && __1 && f.OnIsland(__1.Transform.position))) return true;
        if (f == null || !f.Net || !f.Net.IsServerStarted || FrostboundDefinitions.Contains(__0) || !ValidWeapon(__0, __1, __3, __5, caller)) return false;
        var p = __1;
        // The held item must be fully initialized, must be the one the RPC names, and must be
        // synced to this player.
        if (GameInfo.GetSpawnable(__0) is not { } full || full.Cost <= 0 || p.Holding.UninitializedHeldItem || p.Holding.HeldItem != __2 || __2 && (__2.IsDeinitializing || __2.SyncedHolder != p)) return false;
        var ready = Display(__0, p, __3); if (!ready) return false; var state = ready.GetComponent<JaltanixRegisteredPurchase>(); var price = state.PriceOverride >= 0 ? state.PriceOverride : full.Cost;
        // Currency is the item's own only for `TempestServices` players, and the default
        // otherwise. An override must also equal the display's `_customCost`.
        var currency = valid ? full.Currency : default; if (price <= 0 || state.PriceOverride >= 0 && FaunaPack.Read<int>(ready, "_customCost") != price) return false;
        if (current || valid) { if (__0 == 67 && (__2 && __2.ID == __0 || p.Inventory._items.Any(k => k.Value && k.Value.ID == __0))) return false; }
        if (last.TryGetValue(p, out var previous) && Time.unscaledTime - previous < .75f) return false;
        if (!CanStore(p, __2)) { Tell(p, "Инвентарь заполнен.", "Inventory full."); return false; }
        if (!MoneyManager.CanAfford(price, currency)) { Tell(p, "Недостаточно денег.", "Not enough money."); return false; }
        // `replaced` records whether the held item was already in the inventory, so rollback
        // removes it only if the purchase stored it.
        Item? bought = null; bool paid = false; bool replaced = __2 && p.Inventory.HasItemInInventory(__2); last[p] = Time.unscaledTime;
        try
        {
            bought = Object.Instantiate(full, __3, __4);
            if (!bought || bought.ID != __0) throw new InvalidOperationException("Purchase allocation mismatch");
            // `paid` is set immediately after charging, so rollback refunds only money that was
            // actually taken.
            MoneyManager.RemoveMoney(price, p, currency); paid = true;
            bought.SetSyncedHolder(p, false);
            f.Net.ServerManager.Spawn(bought.gameObject);
            if (!bought.IsServerInitialized || bought.SyncedHolder != p) throw new InvalidOperationException("Purchase network grant failed");
            // `replaced` is re-read just before storing so it reflects the inventory at that
            // moment.
            if (__2) { replaced = p.Inventory.HasItemInInventory(__2); if (!p.Inventory.ServerTryStoreHeldItem(__2)) throw new InvalidOperationException("Reserved inventory space unavailable"); }
            p.Holding.SetHeldItem(bought);
            // `GunsBought` is incremented through its reflected property.
            if (full.Weapon != null) typeof(Server).GetProperty(nameof(Server.GunsBought))!.SetValue(Server.Instance, Server.Instance.GunsBought + 1);
        }
        catch (Exception ex)
        {
            // A spawned item is destroyed through the network. An item that was never spawned is
            // destroyed locally. The previous held item is then restored.
            if (bought) { bought.SetSyncedHolder(null, true); if (bought.IsServerInitialized) bought.DestroyItem(0, 255); else UnityEngine.Object.Destroy(bought.gameObject); }
            if (__2 && !replaced) p.Inventory.RemoveItem(__2);
            p.Holding.SetHeldItem(__2);
            if (paid) MoneyManager.AddMoney(price, p, currency);
            Debug.LogError("[JALTANIX purchase] rolled back ID=" + __0 + ": " + ex); Tell(p, "Покупка отменена. Деньги сохранены.", "Purchase cancelled. Money preserved.");
            return false;
        }
        // A save failure is only logged. The purchase stays in place.
        try { RustwaterProgression.Commit(); } catch (Exception ex) { Debug.LogError("[JALTANIX purchase] native save failed: " + ex); }
        return false;
    }
    internal static bool CanStore(Player p, Item? held)
    {
        // Nothing held, or an item already stored, needs no new slot.
        if (!held || p.Inventory.HasItemInInventory(held)) return true;
        if (held.DeadPlayer) return false;
        int slots = FaunaPack.Read<int>(p.Inventory, "_startingSlots") + p.Inventory.ExtraSlots;
        // Example: 4 starting slots plus 1 extra checks slots 0–4. A missing or null entry counts
        // as free.
        for (byte i = 0; i < slots; i++) if (!p.Inventory._items.TryGetValue(i, out var free) || !free) return true;
        return JaltanixPlayerEquipment.OpenBackpackSlot(p) >= 0;
    }
    static void Tell(Player p, string ru, string en) => RustwaterServices.Feedback(p, FrostboundQuests.Text(ru, en));
}
