// Stand-in for the game's server RPC hub (Assembly-CSharp): each ServerRpc with its generated reader and logic methods.
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

public class Server : NetworkBehaviour
{
    public static Server Instance { get; private set; }
    public int GunsBought { get; private set; }

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    private static void Ref(PooledWriter w, Object value) => w.WriteNetworkBehaviour(value as NetworkBehaviour);
    private static T Ref<T>(PooledReader r) where T : class => r.ReadNetworkBehaviour() as T;
    /// <summary>
    /// Unlike a FishNet ServerRpc, which a client sends to the server, this stub runs the reader in
    /// the same process. It always passes LocalConnection and the reliable channel, whatever the
    /// caller intended. Every reader runs its logic only when IsServerInitialized, so a call made
    /// on a client-only instance does nothing here.
    /// </summary>
    private void Send(PooledWriter w, System.Action<PooledReader, Channel, NetworkConnection> reader)
    {
        if (!IsClientInitialized && !IsServerInitialized) { Debug.LogWarning("Cannot send ServerRpc: " + name + " is not spawned."); return; }
        reader(new PooledReader(w.GetArraySegment(), NetworkManager), Channel.Reliable, LocalConnection);
    }

    public void BuyItem(byte itemId, Player player, Item heldItem, Vector3 position, Quaternion rotation, bool free)
    {
        var w = new PooledWriter();
        w.WriteUInt8Unpacked(itemId); Ref(w, player); Ref(w, heldItem); w.WriteVector3(position); w.WriteQuaternion(rotation); w.WriteBoolean(free);
        Send(w, RpcReader___BuyItem___4197152275);
    }
    public void BuyBait(Player player, byte baitIndex, int cost)
    {
        var w = new PooledWriter();
        Ref(w, player); w.WriteUInt8Unpacked(baitIndex); w.WriteInt32(cost);
        Send(w, RpcReader___BuyBait___4169050770);
    }
    public void BuyBoatMotor(Player player, byte motorIndex, int cost)
    {
        var w = new PooledWriter();
        Ref(w, player); w.WriteUInt8Unpacked(motorIndex); w.WriteInt32(cost);
        Send(w, RpcReader___BuyBoatMotor___3519421733);
    }
    public void BuyBulletUpgrade(Weapon weapon)
    {
        var w = new PooledWriter();
        Ref(w, weapon);
        Send(w, RpcReader___BuyBulletUpgrade___1996094309);
    }
    public void BuyAttachment(Weapon weapon, byte attachmentIndex)
    {
        var w = new PooledWriter();
        Ref(w, weapon); w.WriteUInt8Unpacked(attachmentIndex);
        Send(w, RpcReader___BuyAttachment___2937188526);
    }
    public void HitCreature(Creature creature, Player player, int damage, Vector3 point, Vector3 direction)
    {
        var w = new PooledWriter();
        Ref(w, creature); Ref(w, player); w.WriteInt32(damage); w.WriteVector3(point); w.WriteVector3(direction);
        Send(w, RpcReader___HitCreature___215526726);
    }
    public void HitPlayer(Player player, int damage, Vector3 force, Vector3 point, byte hitType, Player attacker = null)
    {
        var w = new PooledWriter();
        Ref(w, player); w.WriteInt32(damage); w.WriteVector3(force); w.WriteVector3(point); w.WriteUInt8Unpacked(hitType); Ref(w, attacker);
        Send(w, RpcReader___HitPlayer___2449261505);
    }
    public void PutItemInInventory(Player player, Item item, byte slot)
    {
        var w = new PooledWriter();
        Ref(w, player); Ref(w, item); w.WriteUInt8Unpacked(slot);
        Send(w, RpcReader___PutItemInInventory___3873472972);
    }
    public void SelectInvSlot(Player player, int slot)
    {
        var w = new PooledWriter();
        Ref(w, player); w.WriteInt32(slot);
        Send(w, RpcReader___SelectInvSlot___3709775007);
    }
    public void SetItemHolder(Item item, Player player, Item heldItem)
    {
        var w = new PooledWriter();
        Ref(w, item); Ref(w, player); Ref(w, heldItem);
        Send(w, RpcReader___SetItemHolder___3876263354);
    }
    public void TakeItemFromNpc(Player player, byte npcId)
    {
        var w = new PooledWriter();
        Ref(w, player); w.WriteUInt8Unpacked(npcId);
        Send(w, RpcReader___TakeItemFromNpc___1382779195);
    }

    public void RpcLogic___BuyItem___4197152275(byte itemId, Player player, Item heldItem, Vector3 position, Quaternion rotation, bool free)
    {
        var prefab = GameInfo.GetSpawnable(itemId);
        if (!prefab || !player || !player.Holding) return;
        int cost = free ? 0 : prefab.Cost;
        if (cost > 0 && !MoneyManager.CanAfford(cost, prefab.Currency)) return;
        if (heldItem && !player.Inventory.ServerTryStoreHeldItem(heldItem)) return;
        var bought = Instantiate(prefab, position, rotation);
        if (cost > 0) MoneyManager.RemoveMoney(cost, player, prefab.Currency);
        bought.SetSyncedHolder(player, false);
        ServerManager.Spawn(bought.gameObject);
        player.Holding.SetHeldItem(bought);
        if (bought.Weapon) GunsBought++;
    }
    public void RpcLogic___BuyBait___4169050770(Player player, byte baitIndex, int cost)
    {
        if (!player || baitIndex == 0 || cost < 0 || !MoneyManager.CanAfford(cost)) return;
        MoneyManager.RemoveMoney(cost, player);
        player.Inventory.ServerBoughtBait(baitIndex);
    }
    public void RpcLogic___BuyBoatMotor___3519421733(Player player, byte motorIndex, int cost)
    {
        var boat = BoatManager.Boat;
        if (!player || !boat || motorIndex <= boat.MotorIndex || motorIndex >= boat._motors.Count || !MoneyManager.CanAfford(cost)) return;
        MoneyManager.RemoveMoney(cost, player);
        boat.ServerSetMotor(motorIndex);
    }
    public void RpcLogic___BuyBulletUpgrade___1996094309(Weapon weapon)
    {
        var attachments = weapon ? weapon.Attachments : null;
        var upgrade = attachments ? attachments.GetNextBulletUpgrade(byte.MaxValue) : null;
        if (upgrade == null || !weapon.SyncedHolder || !MoneyManager.CanAfford(upgrade.Cost)) return;
        MoneyManager.RemoveMoney(upgrade.Cost, weapon.SyncedHolder);
        attachments.UpgradeBullets();
    }
    public void RpcLogic___ReloadWeapon___1996094309(Weapon weapon)
    {
        if (weapon && weapon.SyncedHolder) weapon.Reload(false);
    }
    public void RpcLogic___BuyAttachment___2937188526(Weapon weapon, byte attachmentIndex)
    {
        var attachments = weapon ? weapon.Attachments : null;
        if (!attachments || !weapon.SyncedHolder || attachmentIndex >= GameInfo.AllAttachments.Count) return;
        var info = GameInfo.AllAttachments[attachmentIndex];
        int cost = attachments.GetAttachmentCost(info);
        if (!attachments.CanAttach(info) || !MoneyManager.CanAfford(cost)) return;
        MoneyManager.RemoveMoney(cost, weapon.SyncedHolder);
        attachments.SetAttachment(info);
    }
    public void RpcLogic___FinishEatingCreature___1039939981(Creature creature, Player player)
    {
        if (!creature || !player || !player.Vitals || creature.SyncedHolder != player || creature.IsDestroying) return;
        player.Vitals.RestoreFullness(creature.HpToRestore);
        player.Holding.SetHeldItem(null);
        creature.DestroyItem();
    }
    public void RpcLogic___HitCreature___215526726(Creature creature, Player player, int damage, Vector3 point, Vector3 direction)
    {
        if (!creature || creature.IsDead || damage <= 0) return;
        creature.ServerTakeDamage(damage);
        if (creature.IsDead && player && player.KillScore) player.KillScore.AddKillScore(creature.GetName(), creature.TotalWorth, new System.Collections.Generic.List<Bonus>());
        if (creature.Rig && !creature.SyncedHolder) creature.Rig.AddForceAtPosition(direction, point, ForceMode.Impulse);
    }
    public void RpcLogic___HitPlayer___2449261505(Player player, int damage, Vector3 force, Vector3 point, byte hitType, Player attacker)
    {
        if (!player || !player.Vitals || player.Vitals.Health <= 0) return;
        player.Vitals.TakeDamage(damage, point, force, true);
        if (player.Rigidbody && force != Vector3.zero) player.Rigidbody.AddForce(force, ForceMode.VelocityChange);
    }
    public void RpcLogic___PutItemInInventory___3873472972(Player player, Item item, byte slot)
    {
        if (!player || !item || slot >= player.Inventory.SlotCount || player.Inventory._items.TryGetValue(slot, out var taken) && taken && taken != item) return;
        player.Inventory.AddItem(slot, item);
        if (player.Holding.HeldItem == item) player.Holding.SetHeldItem(null);
    }
    public void RpcLogic___RemoveItemFromInventory___241039439(Player player, Item item)
    {
        if (player && item && player.Inventory.HasItemInInventory(item)) player.Inventory.RemoveItem(item);
    }
    public void RpcLogic___SelectInvSlot___3709775007(Player player, int slot)
    {
        if (player && slot >= -1 && slot < player.Inventory.SlotCount) player.Inventory.ServerSetSyncedCurSlot(slot);
    }
    public void RpcLogic___SetItemHolder___3876263354(Item item, Player player, Item heldItem)
    {
        if (!item || !player) return;
        if (item.IsDestroying || item.SyncedHolder && item.SyncedHolder != player)
        {
            TargetReconcileRejectedItemPickup(player.Owner, item, heldItem);
            return;
        }
        if (heldItem && heldItem != item && !player.Inventory.ServerTryStoreHeldItem(heldItem)) heldItem.Drop();
        item.SetSyncedHolder(player, true);
        player.Holding.SetHeldItem(item);
    }
    public void RpcLogic___TakeItemFromNpc___1382779195(Player player, byte npcId)
    {
        var npc = NPCManager.GetNpc(npcId);
        if (player && npc && NPCManager.Instance) npc.ServerTakeItem(player);
    }

    private void RpcReader___BuyItem___4197152275(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        var itemId = PooledReader0.ReadUInt8Unpacked(); var player = Ref<Player>(PooledReader0); var heldItem = Ref<Item>(PooledReader0); var position = PooledReader0.ReadVector3(); var rotation = PooledReader0.ReadQuaternion(); var free = PooledReader0.ReadBoolean();
        if (IsServerInitialized) RpcLogic___BuyItem___4197152275(itemId, player, heldItem, position, rotation, free);
    }
    private void RpcReader___BuyBait___4169050770(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        var player = Ref<Player>(PooledReader0); var baitIndex = PooledReader0.ReadUInt8Unpacked(); var cost = PooledReader0.ReadInt32();
        if (IsServerInitialized) RpcLogic___BuyBait___4169050770(player, baitIndex, cost);
    }
    private void RpcReader___BuyBoatMotor___3519421733(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        var player = Ref<Player>(PooledReader0); var motorIndex = PooledReader0.ReadUInt8Unpacked(); var cost = PooledReader0.ReadInt32();
        if (IsServerInitialized) RpcLogic___BuyBoatMotor___3519421733(player, motorIndex, cost);
    }
    private void RpcReader___BuyBulletUpgrade___1996094309(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        var weapon = Ref<Weapon>(PooledReader0);
        if (IsServerInitialized) RpcLogic___BuyBulletUpgrade___1996094309(weapon);
    }
    private void RpcReader___BuyAttachment___2937188526(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        var weapon = Ref<Weapon>(PooledReader0); var attachmentIndex = PooledReader0.ReadUInt8Unpacked();
        if (IsServerInitialized) RpcLogic___BuyAttachment___2937188526(weapon, attachmentIndex);
    }
    private void RpcReader___HitCreature___215526726(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        var creature = Ref<Creature>(PooledReader0); var player = Ref<Player>(PooledReader0); var damage = PooledReader0.ReadInt32(); var point = PooledReader0.ReadVector3(); var direction = PooledReader0.ReadVector3();
        if (IsServerInitialized) RpcLogic___HitCreature___215526726(creature, player, damage, point, direction);
    }
    private void RpcReader___HitPlayer___2449261505(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        var player = Ref<Player>(PooledReader0); var damage = PooledReader0.ReadInt32(); var force = PooledReader0.ReadVector3(); var point = PooledReader0.ReadVector3(); var hitType = PooledReader0.ReadUInt8Unpacked(); var attacker = Ref<Player>(PooledReader0);
        if (IsServerInitialized) RpcLogic___HitPlayer___2449261505(player, damage, force, point, hitType, attacker);
    }
    private void RpcReader___PutItemInInventory___3873472972(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        var player = Ref<Player>(PooledReader0); var item = Ref<Item>(PooledReader0); var slot = PooledReader0.ReadUInt8Unpacked();
        if (IsServerInitialized) RpcLogic___PutItemInInventory___3873472972(player, item, slot);
    }
    private void RpcReader___RemoveItemFromInventory___241039439(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        var player = Ref<Player>(PooledReader0); var item = Ref<Item>(PooledReader0);
        if (IsServerInitialized) RpcLogic___RemoveItemFromInventory___241039439(player, item);
    }
    private void RpcReader___SelectInvSlot___3709775007(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        var player = Ref<Player>(PooledReader0); var slot = PooledReader0.ReadInt32();
        if (IsServerInitialized) RpcLogic___SelectInvSlot___3709775007(player, slot);
    }
    private void RpcReader___SetItemHolder___3876263354(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        var item = Ref<Item>(PooledReader0); var player = Ref<Player>(PooledReader0); var heldItem = Ref<Item>(PooledReader0);
        if (IsServerInitialized) RpcLogic___SetItemHolder___3876263354(item, player, heldItem);
    }
    private void RpcReader___TakeItemFromNpc___1382779195(PooledReader PooledReader0, Channel channel, NetworkConnection conn)
    {
        var player = Ref<Player>(PooledReader0); var npcId = PooledReader0.ReadUInt8Unpacked();
        if (IsServerInitialized) RpcLogic___TakeItemFromNpc___1382779195(player, npcId);
    }

    /// <summary>
    /// A FishNet TargetRpc is delivered to the client that owns the given connection. This stub
    /// acts only when that connection is the local client and silently drops every other call.
    /// </summary>
    private void TargetReconcileRejectedItemPickup(NetworkConnection conn, Item item, Item restored)
    {
        if (conn == null || !conn.IsLocalClient || !Player.LocalPlayer) return;
        if (item) item.ReconcileLocalHolderWithSyncedHolder();
        Player.LocalPlayer.Holding.SetHeldItem(restored);
    }
}
