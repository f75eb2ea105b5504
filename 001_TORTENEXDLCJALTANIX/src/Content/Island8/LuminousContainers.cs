/*
 * Tracks the island's salvage containers and opens them for players. Each index has a model, an
 * optional legacy point and the key "Salvage"+i in progress.SalvageReady. A container is removed
 * locally once LuminousSalvageRules.Consumed accepts its stored value; this is found by polling
 * progress each frame or by a LuminousContainerOpen broadcast. On the server, TryOpen reserves the
 * container, saves, grants loot and saves again. If granting fails, it undoes the grants, the hand
 * item and the reservation. The static live points the broadcast handler and TryOpen at the
 * current instance.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using FishNet;
using FishNet.Object;
using FishNet.Transporting;
using FishNet.Serializing;
using FishNet.Managing;
using TORTENEX.DLC.JALTANIX.Core;
using TORTENEX.DLC.JALTANIX.Progression;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using Object = UnityEngine.Object;

namespace TORTENEX.DLC.JALTANIX.Content.Island8 {
internal sealed class LuminousContainers : MonoBehaviour {
    private static LuminousContainers live;
    private static NetworkManager net;
    /// <summary>
    /// Parallel arrays indexed by container number, all sized by ContainerCount.
    /// </summary>
    private readonly Transform[] models = new Transform[LuminousSalvageRules.ContainerCount];
    private readonly GameObject[] points = new GameObject[LuminousSalvageRules.ContainerCount];
    private readonly bool[] consumed = new bool[LuminousSalvageRules.ContainerCount];
    private readonly string[] keys = new string[LuminousSalvageRules.ContainerCount];
    private LuminousPack pack;
    private void Start() {
        live = this; pack = LuminousPack.Instance;
        for (int i = 0; i < LuminousSalvageRules.ContainerCount; i++) {
            keys[i] = "Salvage" + i;
            // Model names use a two-digit index, so index 3 finds SalvageContainer03.
            models[i] = pack.Island.Find("LuminousAtoll/SalvageContainer" + i.ToString("00"));
            Transform legacy = pack.Island.Find("JALTANIX Island8 Salvage" + i);
            if (legacy) points[i] = legacy.gameObject;
        }
        Reconcile();
    }
    internal static void Register(NetworkManager manager) {
        net = manager;
        // Wire format: one unpacked byte for the index, then the 64-bit ready value, read back in
        // the same order.
        FishNet.Serializing.GenericWriter<LuminousContainerOpen>.SetWrite((w, p) => { w.WriteUInt8Unpacked(p.Index); w.WriteInt64(p.Ready); });
        FishNet.Serializing.GenericReader<LuminousContainerOpen>.SetRead(r => new LuminousContainerOpen { Index = r.ReadUInt8Unpacked(), Ready = r.ReadInt64() });
        net.ClientManager.RegisterBroadcast<LuminousContainerOpen>(Receive);
    }
    private static void Receive(LuminousContainerOpen reply, Channel channel) {
        // Client side: out-of-range indexes and values that Consumed rejects are ignored.
        if (live && reply.Index < LuminousSalvageRules.ContainerCount && LuminousSalvageRules.Consumed(reply.Ready)) live.Remove(reply.Index);
    }
    private void Remove(int index) {
        // consumed makes Remove idempotent, since the broadcast and the polling can both reach it.
        if (consumed[index]) return;
        consumed[index] = true;
        // Deactivating first hides the object at once, because Destroy takes effect only at the
        // end of the frame.
        if (points[index]) { points[index].SetActive(false); Destroy(points[index]); }
        if (models[index]) { models[index].gameObject.SetActive(false); Destroy(models[index].gameObject); }
    }
    private void Update() { Reconcile(); }
    private void Reconcile() {
        LuminousProgress progress = LuminousWorkbench.Progress();
        if (progress == null || progress.SalvageReady == null) return;
        // A missing key leaves longReady at its default, which Consumed then judges.
        for (int i = 0; i < LuminousSalvageRules.ContainerCount; i++) if (!consumed[i]) { progress.SalvageReady.TryGetValue(keys[i], out long longReady); if (LuminousSalvageRules.Consumed(longReady)) Remove(i); }
    }
    internal static bool TryOpen(Player p, int index) {
        LuminousPack pack = LuminousPack.Instance;
        // Only the server proceeds, and only for a player within 5 units of that container's
        // Salvage position.
        if (pack == null || !pack.Net.IsServerStarted || !LuminousWorkbench.Near(p, "Salvage" + index, 5f)) return false;
        LuminousProgress progress = LuminousWorkbench.Progress(p); if (progress == null) return false;
        if (progress.SalvageReady == null) progress.SalvageReady = new Dictionary<string, long>();
        // TryReserve updates the entry and returns the previous value, which the rollback later
        // restores.
        if (!LuminousSalvageRules.TryReserve(progress.SalvageReady, index, out long oldReady)) return false;
        Item held = p.Holding.HeldItem;
        // The held item and whether it sits in the inventory are recorded so a rollback can put
        // the hand back.
        bool handOwned = held && p.Inventory.HasItemInInventory(held);
        Item[] granted = new Item[2];
        try {
            // The first commit persists the reservation before any loot is granted.
            RustwaterProgression.Commit();
            // LootCount uses a 0–99 roll to decide how many items to grant. Copy 0 is the
            // container's primary item, and any later copy is a bonus from a second roll.
            int count = LuminousSalvageRules.LootCount(index, UnityEngine.Random.Range(0, 100));
            for (int copy = 0; copy < count; copy++) granted[copy] = pack.Grant(p, copy == 0 ? LuminousSalvageRules.ContainerPrimary(index)
                : LuminousSalvageRules.Bonus(UnityEngine.Random.Range(0, 100)));
            RustwaterProgression.Commit();   // award is persisted before the physical container disappears
        } catch (Exception exception) {
            // Rollback in reverse grant order: granted items are consumed, a held item that was
            // not in the inventory is dropped, the hand is restored, the reservation reverts and
            // progress is saved. A failed rollback save is only logged.
            for (int copy = granted.Length - 1; copy >= 0; copy--)
                if (granted[copy]) FrostboundRituals.Consume(p, granted[copy]);
            if (held && !handOwned) p.Inventory.RemoveItem(held);
            p.Holding.SetHeldItem(held);
            LuminousSalvageRules.Restore(progress.SalvageReady, index, oldReady);
            try { RustwaterProgression.Commit(); } catch (Exception save) { Debug.LogError("[JALTANIX salvage] rollback save: " + save); }
            Debug.LogError("[JALTANIX salvage] grant rolled back: " + exception);
            LuminousWorkbench.Send(p, LuminousWorkbench.Text("Нужны свободные места для находок. Контейнер сохранён.", "Free inventory space is required. The container is preserved."));
            return false;
        }
        // The saved value goes out in the broadcast so clients can apply the same Consumed test.
        long ready = progress.SalvageReady["Salvage" + index];
        // Feedback errors here are only logged, and the method still returns true because the
        // award is already saved.
        try {
            if (live) live.Remove(index);
            pack.Net.ServerManager.Broadcast(new LuminousContainerOpen { Index = (byte)index, Ready = ready });
            LuminousWorkbench.Send(p, LuminousWorkbench.Text("Находки получены. Контейнер разобран.", "Salvage recovered. Container dismantled."));
        } catch (Exception exception) { Debug.LogError("[JALTANIX salvage] saved award feedback: " + exception); }
        return true;
    }
    private void OnDestroy() { if (live == this) live = null; }
    /// <summary>
    /// Unregisters the client handler from the stored manager, then drops both statics.
    /// </summary>
    internal static void Shutdown() {
        if (net) net.ClientManager.UnregisterBroadcast<LuminousContainerOpen>(Receive);
        net = null; live = null;
    }
}
}
