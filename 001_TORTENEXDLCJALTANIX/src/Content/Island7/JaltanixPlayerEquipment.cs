/*
 * Keeps each player's equipment in step between server and clients and routes hits through body
 * armor. The server owns the state, read from personal progression, rebroadcasts every player's
 * snapshot twice a second and saves changes on a throttle, while clients keep the last valid
 * snapshot per player id. Client requests carry a per-connection sequence and are throttled, then
 * either move backpack items or, near a registered shop counter, buy a backpack, buy armor or
 * reload. Harmony patches mark which hits armor may absorb and splice the absorption into the
 * game's damage path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Progression;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using UnityEngine;

using TORTENEX.DLC.JALTANIX.Content.Island8;

namespace TORTENEX.DLC.JALTANIX.Content.Island7;

internal static class JaltanixPlayerEquipment
{
    /// <summary>
    /// Client-side copies of replies, keyed by player ObjectId; the server does not read them
    /// because Get uses progression there.
    /// </summary>
    private static readonly Dictionary<int, JaltanixEquipmentState> clients = new();
    private static readonly Dictionary<int, bool> krillClients = new();
    /// <summary>
    /// Highest request sequence accepted per connection; anything lower or equal is dropped.
    /// </summary>
    private static readonly Dictionary<NetworkConnection, uint> sequences = new();
    /// <summary>
    /// Time of each player's last accepted request, used for the 0.3 s throttle.
    /// </summary>
    private static readonly Dictionary<Player, float> requests = new();
    /// <summary>
    /// Shop counters keyed by action byte, used by Receive for its distance check.
    /// </summary>
    private static readonly Dictionary<byte, Transform> counters = new();
    /// <summary>
    /// One entry per damage call in progress, true when armor may absorb it; a stack lets nested
    /// hits keep their own flag.
    /// </summary>
    private static readonly Stack<bool> damageContexts = new();
    private static NetworkManager net; private static float sendAt, saveAt;
    private static bool dirty, wasConnected;
    private static uint sequence;
    /// <summary>
    /// Nesting count of Environmental calls; hits that begin while it is above zero are not
    /// absorbed.
    /// </summary>
    private static int environmentalDepth;

    internal static JaltanixEquipmentState Get(Player player)
    {
        if (!player) return null;
        if (player.IsServerInitialized)
        {
            var progress = RustwaterProgression.GetPersonal(player);
            if (progress == null) return null;
            // A missing equipment record is created and normalized on every server read, so server
            // callers always get clamped values.
            progress.Equipment ??= new();
            progress.Equipment.Normalize();
            return progress.Equipment;
        }
        return clients.TryGetValue(player.ObjectId, out var equipment) ? equipment : null;
    }

    internal static void Install(Harmony h)
    {
        // The prefix pushes a context and the finalizer pops it even when the hit throws, which
        // keeps the stack balanced.
        h.Patch(AccessTools.Method(typeof(Server), "RpcLogic___HitPlayer___2449261505"),
            prefix: new(typeof(JaltanixPlayerEquipment), nameof(DamageBegin)),
            finalizer: new(typeof(JaltanixPlayerEquipment), nameof(DamageEnd)));
        h.Patch(AccessTools.Method(typeof(PlayerVitals), nameof(PlayerVitals.TakeDamage)),
            transpiler: new(typeof(JaltanixPlayerEquipment), nameof(DamageIL)));
        var arms = AccessTools.TypeByName("CrabArms");
        var attack = arms == null ? null : AccessTools.Method(arms, "OnAttackFinished");
        // The melee patch is optional and is skipped when the CrabArms type or method is not
        // found.
        if (attack != null) h.Patch(attack, new(typeof(JaltanixPlayerEquipment), nameof(MeleeBegin)), finalizer: new(typeof(JaltanixPlayerEquipment), nameof(DamageEnd)));
        JaltanixBackpackInventory.Install(h);
        JaltanixEquipmentPresentation.Install(h);
    }
    private static void DamageBegin(Vector3 __2, Vector3 __3, byte __4) =>
        damageContexts.Push(environmentalDepth == 0 && (__4 != 0 || __2 != Vector3.zero || __3 != Vector3.zero));
    internal static void Environmental(Action action)
    {
        environmentalDepth++;
        try { action(); }
        finally { environmentalDepth--; }
    }
    private static void MeleeBegin() => damageContexts.Push(true);
    private static void DamageEnd() { if (damageContexts.Count > 0) damageContexts.Pop(); }
    /// <summary>
    /// Inserts a call after each Mathf.Abs(int). The absolute damage stays on the stack, the vitals
    /// instance is pushed, and Absorb(int, PlayerVitals) leaves the reduced value in its place.
    /// </summary>
    private static IEnumerable<CodeInstruction> DamageIL(IEnumerable<CodeInstruction> instructions)
    {
        int count = 0;
        var abs = AccessTools.Method(typeof(Mathf), nameof(Mathf.Abs), new[] { typeof(int) });
        foreach (var instruction in instructions)
        {
            yield return instruction;
            if (instruction.Calls(abs))
            {
                count++;
                yield return new(OpCodes.Ldarg_0);
                yield return new(OpCodes.Call, AccessTools.Method(typeof(JaltanixPlayerEquipment), nameof(Absorb)));
            }
        }
        // Exactly one match is required; any other count throws, which aborts patching of
        // TakeDamage.
        if (count != 1) throw new InvalidOperationException("Native HP damage shape changed: armor patch aborted");
    }
    private static int Absorb(int damage, PlayerVitals vitals)
    {
        // Clients, and hits outside any marked context, take full damage; only the innermost
        // context decides.
        if (!vitals.IsServerInitialized || damageContexts.Count == 0 || !damageContexts.Peek()) return damage;
        var player = FaunaPack.Read<Player>(vitals, "_player");
        var state = Get(player);
        int absorbed = JaltanixEquipmentRules.Absorb(state, damage);
        // A changed value means armor took part of the hit, so the state is marked for saving and
        // rebroadcast; the chat notice appears only when the vest broke.
        if (absorbed != damage) { dirty = true; Send(player, state.HasBodyArmor ? "" : FrostboundQuests.Text("Бронежилет разрушен.", "Body Armor broken.")); }
        return absorbed;
    }

    /// <summary>
    /// True for any player object that still exists.
    /// </summary>
    internal static bool KrillUnlocked(Player p) => p;

    internal static int OpenBackpackSlot(Player p)
    {
        var state = Get(p);
        if (state == null) return -1;
        // Returns the first backpack key that has no item or a destroyed one; capacity 4 checks
        // keys 9 to 12, and -1 means every slot is taken.
        for (int i = 0; i < state.Capacity; i++)
            if (!p.Inventory._items.TryGetValue((byte)(JaltanixEquipmentRules.NativeSlots + i), out var item) || !item) return JaltanixEquipmentRules.NativeSlots + i;
        return -1;
    }
    internal static bool SlotAllowed(Player p, int slot)
    {
        if (!p || !p.Inventory) return false;
        // -1 is allowed, but other negative slots are not.
        if (slot < 0) return slot == -1;
        // Native slots are allowed below the inventory's starting plus extra slots; backpack slots
        // are allowed below NativeSlots+Capacity.
        if (slot < JaltanixEquipmentRules.NativeSlots) return slot < FaunaPack.Read<int>(p.Inventory, "_startingSlots") + p.Inventory.ExtraSlots;
        var state = Get(p);
        return state != null && slot < JaltanixEquipmentRules.NativeSlots + state.Capacity;
    }

    internal static void Tick()
    {
        // Registration waits until the pack exposes a network manager, then happens once.
        if (!net)
        {
            var pack = FrostboundPack.Instance;
            if (pack == null || !pack.Net) return;
            Register(pack.Net);
        }
        if (!net.IsServerStarted && !net.IsClientStarted)
        {
            // A session that has ended is reset once; clearing wasConnected stops this from
            // repeating every frame while offline.
            if (wasConnected) { ResetSession(); FrostboundShops.Shutdown(); }
            return;
        }
        wasConnected = true;
        if (net.IsServerStarted && Time.unscaledTime >= sendAt)
        {
            sendAt = Time.unscaledTime + .5f;
            foreach (var p in PlayerManager.Players)
                if (p && p.IsServerInitialized && Get(p) != null) { JaltanixBackpackInventory.EnsureKeys(p.Inventory); Send(p, ""); }
        }
        if (dirty && net.IsServerStarted && Time.unscaledTime >= saveAt)
        {
            // The next attempt is scheduled before trying, so while dirty stays set a failing
            // commit is retried at most every 2 s.
            saveAt = Time.unscaledTime + 2f;
            try { RustwaterProgression.Commit(); dirty = false; }
            catch (Exception e) { Debug.LogError($"[JALTANIX equipment] save retry pending: {e.Message}"); }
        }
        JaltanixEquipmentPresentation.Tick();
    }

    private static void Register(NetworkManager manager)
    {
        net = manager;
        // Each writer's field order must match its reader exactly, because the stream carries no
        // field tags.
        GenericWriter<EquipmentRequest>.SetWrite((w, p) =>
        {
            w.WriteUInt8Unpacked(p.Action); w.WriteUInt8Unpacked(p.Slot); w.WriteUInt32(p.Sequence); w.WriteInt32(p.ExpectedItem);
        });
        GenericReader<EquipmentRequest>.SetRead(r => new()
        {
            Action = r.ReadUInt8Unpacked(), Slot = r.ReadUInt8Unpacked(), Sequence = r.ReadUInt32(), ExpectedItem = r.ReadInt32()
        });
        GenericWriter<EquipmentReply>.SetWrite((w, p) =>
        {
            w.WriteInt32(p.Player); w.WriteBoolean(p.Backpack); w.WriteBoolean(p.Armor); w.WriteBoolean(p.Krill);
            w.WriteUInt8Unpacked(p.Level); w.WriteInt32(p.Current); w.WriteInt32(p.Max); w.WriteString(p.Message); w.WriteUInt8Unpacked(p.ArmorTier);
        });
        GenericReader<EquipmentReply>.SetRead(r => new()
        {
            Player = r.ReadInt32(), Backpack = r.ReadBoolean(), Armor = r.ReadBoolean(), Krill = r.ReadBoolean(),
            Level = r.ReadUInt8Unpacked(), Current = r.ReadInt32(), Max = r.ReadInt32(), Message = r.ReadStringAllocated(), ArmorTier = r.ReadUInt8Unpacked()
        });
        // The request handler requires an authenticated connection; replies are handled on every
        // client.
        net.ServerManager.RegisterBroadcast<EquipmentRequest>(Receive, true);
        net.ClientManager.RegisterBroadcast<EquipmentReply>(Reply);
    }
    private static void Reply(EquipmentReply reply, Channel _)
    {
        // A malformed snapshot is ignored completely, and the previous one stays in place.
        if (reply.Level > JaltanixEquipmentRules.LastBackpackLevel || !JaltanixEquipmentRules.ValidArmorSnapshot(reply.ArmorTier, reply.Current, reply.Max, reply.Armor)) return;
        krillClients[reply.Player] = reply.Krill;
        // Version 2 makes later Normalize calls skip the save migration.
        clients[reply.Player] = new() { Version = 2, BackpackOwned = reply.Backpack, BackpackLevel = reply.Level, HasBodyArmor = reply.Armor, CurrentArmor = reply.Current, ArmorMax = reply.Max, ArmorTier = reply.ArmorTier };
        // Every client stores every player's state for worn visuals, but only the player named in
        // the reply sees the message.
        if (Player.LocalPlayer && Player.LocalPlayer.ObjectId == reply.Player && !string.IsNullOrEmpty(reply.Message)) ChatManager.ChatMessage(reply.Message);
    }
    private static void Send(Player p, string message)
    {
        var d = Get(p);
        if (d == null || !net || !net.IsServerStarted) return;
        // Sent to all clients; Krill is always sent as true.
        net.ServerManager.Broadcast(new EquipmentReply { Player = p.ObjectId, Backpack = d.BackpackOwned, Level = (byte)d.BackpackLevel, Armor = d.HasBodyArmor, Krill = true, Current = d.CurrentArmor, Max = d.ArmorMax, Message = message, ArmorTier = (byte)d.ArmorTier });
    }
    internal static void Request(byte action, byte slot = 0, int item = -1)
    {
        // The pre-increment makes the first sequence 1, so it passes a server that has seen
        // nothing yet.
        if (net && net.IsClientStarted) net.ClientManager.Broadcast(new EquipmentRequest { Action = action, Slot = slot, ExpectedItem = item, Sequence = ++sequence });
    }
    private static void Receive(NetworkConnection conn, EquipmentRequest request, Channel _)
    {
        if (!net.IsServerStarted) return;
        // Only an alive, initialized player owned by the sending connection can act.
        var player = PlayerManager.Players.FirstOrDefault(p => p && p.IsServerInitialized && p.Owner == conn && !p.IsDeinitializing && p.Vitals.Health > 0);
        if (!player || (sequences.TryGetValue(conn, out uint seen) && request.Sequence <= seen)) return;
        // The sequence is recorded before the throttle check, so a throttled request is still used
        // up.
        sequences[conn] = request.Sequence;
        if (requests.TryGetValue(player, out float at) && Time.unscaledTime - at < .3f) return;
        requests[player] = Time.unscaledTime;
        var d = Get(player); if (d == null) return;
        // Action 10 is a backpack move and needs no shop counter.
        if (request.Action == 10)
        { JaltanixBackpackInventory.Move(player, request.Slot, request.ExpectedItem); dirty = true; return; }
        // Shop actions need a counter registered for that action in the current island's scene,
        // with the player within 5.5 units of it.
        if (!counters.TryGetValue(request.Action, out var counter) || !counter || !Island.CurIsland || counter.gameObject.scene != Island.CurIsland.gameObject.scene || Vector3.Distance(player.Transform.position, counter.position) > 5.5f) return;
        if (request.Action == 1)
        { BuyBackpack(player, counter.gameObject.scene.name == "JALTANIX_Island_06" ? 6 : 7); return; }
        int price;
        if (request.Action == 2)
        {
            if (d.HasBodyArmor) { Send(player, FrostboundQuests.Text("Бронежилет уже надет.", "Body Armor already equipped.")); return; }
            price = JaltanixEquipmentRules.ArmorPrice;
        }
        else if (request.Action == 3)
        {
            if (!(player.Holding.HeldItem is Weapon weapon) || !weapon) { Send(player, FrostboundQuests.Text("Возьмите оружие в руки.", "Hold a firearm.")); return; }
            Server.Instance.RpcLogic___ReloadWeapon___1996094309(weapon);
            Send(player, FrostboundQuests.Text("Перезарядка. Резерв патронов: ∞.", "Reloading. Ammo reserve: ∞."));
            return;
        }
        else return;
        // The armor purchase charges, equips and saves at once; if the commit fails, dirty stays
        // set and Tick retries the save.
        if (!MoneyManager.CanAfford(price)) { Send(player, FrostboundQuests.Text("Недостаточно денег.", "Not enough money.")); return; }
        MoneyManager.RemoveMoney(price, player);
        JaltanixEquipmentRules.EquipPurchasedArmor(d);
        dirty = true; Send(player, FrostboundQuests.Text("Бронежилет надет.", "Body Armor equipped."));
        try { RustwaterProgression.Commit(); dirty = false; }
        catch (Exception e) { Debug.LogError($"[JALTANIX equipment] save pending: {e.Message}"); }
    }

    internal static string ArmorStatsLabel(int tier) =>
        JaltanixEquipmentRules.AbsorptionPercent(tier) + FrostboundQuests.Text("% поглощения • прочность ", "% absorption • durability ") + JaltanixEquipmentRules.ArmorMaxForTier(tier);
    internal static string NextIsland => FrostboundQuests.Text("Следующее улучшение станет доступно на следующем острове.", "The next upgrade becomes available on the next island.");
    internal static string Label(byte action)
    {
        var d = Get(Player.LocalPlayer);
        if (action == 1) return BackpackLabel(Island.CurIsland && Island.CurIsland.gameObject.scene.name == "JALTANIX_Island_06" ? 6 : 7);
        if (action == 2)
        {
            // Tier 1 is shown until a state arrives.
            int tier = d != null ? d.ArmorTier : 1;
            return FrostboundQuests.Text("Бронежилет • уровень ", "Body Armor • level ") + tier + " — $" + JaltanixEquipmentRules.ArmorPrice.ToString("N0") + "\n" + ArmorStatsLabel(tier) +
                (d != null && d.HasBodyArmor ? "\n" + FrostboundQuests.Text("Уже надет • осталось ", "Equipped • remaining ") + d.CurrentArmor + " / " + d.ArmorMax : "");
        }
        return FrostboundQuests.Text("Боезапас — перезарядить\nБесконечный резерв • бесплатно", "Ammunition — reload\nUnlimited reserve • free");
    }
    internal static string BackpackLabel(int island)
    {
        var d = Get(Player.LocalPlayer);
        if (!(d?.BackpackOwned ?? false))
            return FrostboundQuests.Text("Рюкзак LVL1 • +4 ячейки\nКупить — $", "Backpack LVL1 • +4 slots\nBuy — $") + JaltanixEquipmentRules.BaseBackpackPrice.ToString("N0");
        // Shown levels are one above BackpackLevel: level 3 reads "LVL4 • 10 / 27", then "LVL5 •
        // 10 → 12 (+2)" at $900,000.
        string result = FrostboundQuests.Text("Рюкзак LVL", "Backpack LVL") + (d.BackpackLevel + 1) + " • " + d.Capacity + " / " + JaltanixEquipmentRules.GridSlots;
        if (d.BackpackLevel == JaltanixEquipmentRules.LastBackpackLevel) return result + "\nMAX";
        // Upgrades beyond this island's MaxLevel are shown as waiting for the next island.
        if (d.BackpackLevel >= JaltanixEquipmentRules.MaxLevel(island)) return result + "\n" + NextIsland;
        int next = JaltanixEquipmentRules.BackpackCapacity(d.BackpackLevel + 1);
        return result + "\nLVL" + (d.BackpackLevel + 2) + " • " + d.Capacity + " → " + next + " (+" + (next - d.Capacity) + ")\n$" + JaltanixEquipmentRules.UpgradePrice(d.BackpackLevel).ToString("N0");
    }
    internal static bool BuyBackpack(Player p, int island)
    {
        // The scene name is built from the island number, so island 6 must match "JALTANIX_Island_06".
        if (!p || !p.IsServerInitialized || !Island.CurIsland || Island.CurIsland.gameObject.scene.name != "JALTANIX_Island_0" + island) return false;
        var d = Get(p);
        // Islands outside 6 to 9, and backpacks already at this island's limit, get the
        // next-island notice instead of a sale.
        if (d == null || island < JaltanixEquipmentRules.FirstBackpackIsland || island > 9 || (d.BackpackOwned && d.BackpackLevel >= JaltanixEquipmentRules.MaxLevel(island)))
        { Send(p, NextIsland); return false; }
        // The first purchase costs BaseBackpackPrice and sets level 0; later ones cost
        // UpgradePrice of the current level, for example 250,000 to go from level 0 to 1.
        int price = d.BackpackOwned ? JaltanixEquipmentRules.UpgradePrice(d.BackpackLevel) : JaltanixEquipmentRules.BaseBackpackPrice;
        if (!MoneyManager.CanAfford(price)) { Send(p, FrostboundQuests.Text("Недостаточно денег.", "Not enough money.")); return false; }
        bool oldOwned = d.BackpackOwned; int oldLevel = d.BackpackLevel;
        MoneyManager.RemoveMoney(price, p);
        try
        {
            d.BackpackOwned = true;
            d.BackpackLevel = oldOwned ? oldLevel + 1 : 0;
            JaltanixBackpackInventory.EnsureKeys(p.Inventory);
            RustwaterProgression.Commit();
        }
        catch { d.BackpackOwned = oldOwned; d.BackpackLevel = oldLevel; MoneyManager.AddMoney(price, p); throw; }
        Send(p, FrostboundQuests.Text("Рюкзак: ", "Backpack: ") + d.Capacity + FrostboundQuests.Text(" ячеек.", " slots."));
        return true;
    }

    internal static void BindRustwater(Transform parent, Vector3 position)
    { counters.Clear(); Add(parent, 1, position, "Backpack"); }

    internal static void Bind(Transform parent)
    {
        // Clearing first drops counters from a previously bound scene.
        counters.Clear();
        var pack = FrostboundPack.Instance;
        Add(parent, 1, pack.Position("BackpackShop"), "Backpack");
        Add(parent, 2, pack.Position("ArmorShop"), "BodyArmor");
        Add(parent, 3, pack.Position("AmmoShop"), "AmmoSupply");
    }
    private static void Add(Transform parent, byte action, Vector3 position, string model)
    {
        RustwaterHubAssets.Load();
        // The object stays inactive until its components and private fields are set, and is
        // activated at the end.
        var go = new GameObject("JALTANIX Equipment " + model); go.SetActive(false); go.transform.SetParent(parent, false);
        go.transform.position = position; go.layer = 21; go.tag = "Interactable";
        var prefab = FrostboundPack.Instance.EquipmentPrefab(model);
        if (!prefab) throw new InvalidOperationException("Missing equipment prefab " + model);
        var models = UnityEngine.Object.Instantiate(prefab, go.transform, false);
        models.name = "Merchandise";
        if (action == 1 && parent.gameObject.scene.name == "JALTANIX_Island_07")
        {
            // On island 7 the root takes the placed merchandise position, while the models are put
            // back at the world position they had just before.
            var merchandisePosition = JaltanixShopSupport.Place(models, FrostboundPack.Instance.Island);
            var collisionPosition = models.transform.position;
            go.transform.position = merchandisePosition;
            models.transform.position = collisionPosition;
        }
        else if (action == 1)
        {
            models.transform.localScale *= .7f;
            // Combined bounds of all renderers, seeded from the first one so the default zero
            // bounds at the origin are not included.
            Bounds merchandise = default; bool first=true;
            foreach (var renderer in models.GetComponentsInChildren<Renderer>(true))
            { if (first) { merchandise=renderer.bounds; first=false; } else merchandise.Encapsulate(renderer.bounds); }
            // Centres the models over position in x and z and lifts their lowest point to 0.85
            // above it.
            models.transform.position += new Vector3(position.x - merchandise.center.x, position.y + .85f - merchandise.min.y, position.z - merchandise.center.z);
            RustwaterFurniture.Piece(go.transform, "Backpack counter", Vector3.up * .8f, new(1.15f, .1f, .8f), RustwaterHubAssets.Wood);
            foreach (float x in new[]{-.48f,.48f}) foreach (float z in new[]{-.3f,.3f})
                RustwaterFurniture.Piece(go.transform, "Counter leg", new(x,.4f,z), new(.09f,.8f,.09f), RustwaterHubAssets.Steel);
        }
        // Trigger box that is 1.4 wide for ammo and 0.9 for the other counters, with its centre
        // raised 0.4.
        var col = go.AddComponent<BoxCollider>(); col.size = action == 3 ? new(1.4f, .7f, .7f) : new(.9f, 1.2f, .7f); col.center = Vector3.up * .4f; col.isTrigger = true;
        if (action == 1 || action == 2) JaltanixShopSupport.Collider(col, models);
        var item = go.AddComponent<JaltanixEquipmentPurchasable>(); item.Action = action;
        // Purchasable's private fields are filled by reflection; the ammo counter is flagged free.
        FaunaPack.Write(item, "_interactCol", col); FaunaPack.Write(item, "_textTarget", go.transform);
        FaunaPack.Write(item, "_modelsToOutline", new[] { models }); FaunaPack.Write(item, "_isFree", action == 3);
        counters[action] = go.transform;
        go.SetActive(true);
    }

    internal static void Forget(Player player)
    {
        if (!player) return;
        // Drops every per-player cache; the sequence entry is removed through the owning
        // connection.
        clients.Remove(player.ObjectId); krillClients.Remove(player.ObjectId); requests.Remove(player);
        if (player.Owner != null) sequences.Remove(player.Owner);
        JaltanixPurchaseTransactions.Forget(player);
        FrostbiteSystem.Forget(player); LuminousWorkbench.Forget(player); FrostboundRituals.Forget(player);
    }
    private static void ResetSession()
    {
        clients.Clear(); krillClients.Clear(); sequences.Clear(); requests.Clear(); counters.Clear(); damageContexts.Clear();
        // sequence goes back to 0 together with the cleared server table, so a new session starts
        // again at 1.
        sequence = 0; sendAt = saveAt = 0f; dirty = wasConnected = false;
        JaltanixPurchaseTransactions.Reset();
        JaltanixBackpackInventory.Reset(); FrostbiteSystem.ResetSession();
        JaltanixEquipmentPresentation.Reset();
    }
    internal static void Shutdown()
    {
        if (net)
        {
            // Both handlers are unregistered before the reset, so no message arrives into cleared
            // state.
            net.ServerManager.UnregisterBroadcast<EquipmentRequest>(Receive);
            net.ClientManager.UnregisterBroadcast<EquipmentReply>(Reply);
        }
        net = null; ResetSession();
    }
}

/// <summary>
/// Shop counter interactable: its hover text comes from Label, and interacting only sends a
/// request, leaving the outcome to the server.
/// </summary>
internal sealed class JaltanixEquipmentPurchasable : Purchasable
{
    internal byte Action;
    public override bool InteractableWhenHoldingItem => true;
    /// <summary>
    /// Setting _customCost to 0 keeps the base hover from adding a price of its own.
    /// </summary>
    public override void Hover() { _hoverString = JaltanixPlayerEquipment.Label(Action) + "\n" + SpriteManager.GetPickUpInput(); _customCost = 0; base.Hover(); }
    public override void Interact(Player player) { if (player == Player.LocalPlayer) JaltanixPlayerEquipment.Request(Action); }
}
