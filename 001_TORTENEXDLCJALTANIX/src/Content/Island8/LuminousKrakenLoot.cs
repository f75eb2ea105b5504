using System;
using System.Linq;
using FishNet.Object.Synchronizing;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island8;

/// <summary>
/// Attached to the Kraken template; once it is dead on the server it spawns six fragments on the
/// Abyss Platform floor and only destroys the Kraken after all six are confirmed spawned.
/// </summary>
internal sealed class LuminousKrakenLoot : MonoBehaviour
{
    /// <summary>
    /// Four tentacle sections and two mantle chunks: 4 × 750,000 + 2 × 1,125,000 is the Kraken's
    /// own worth of 5,250,000.
    /// </summary>
    internal static readonly byte[] Parts = { LuminousDefinitions.KrakenArm, LuminousDefinitions.KrakenArm, LuminousDefinitions.KrakenArm, LuminousDefinitions.KrakenArm, LuminousDefinitions.KrakenMantle, LuminousDefinitions.KrakenMantle };
    private readonly Item[] pieces = new Item[6];
    private Creature creature;
    private float retry;
    internal bool Complete;

    internal static bool Fragment(byte id) => id == LuminousDefinitions.KrakenArm || id == LuminousDefinitions.KrakenMantle;

    internal static void Install(Harmony patch)
    {
        patch.Patch(AccessTools.PropertyGetter(typeof(Item), "CanPickUp"), postfix: new HarmonyMethod(typeof(LuminousKrakenLoot), nameof(Pickup)));
        patch.Patch(AccessTools.Method(typeof(Item), "PickUp"), prefix: new HarmonyMethod(typeof(LuminousKrakenLoot), nameof(LocalPickup)));
        patch.Patch(AccessTools.Method(typeof(Server), "RpcLogic___SetItemHolder___3876263354"), prefix: new HarmonyMethod(typeof(LuminousKrakenLoot), nameof(Holder)));
        patch.Patch(AccessTools.Method(typeof(Item), "DestroyByWater"), prefix: new HarmonyMethod(typeof(LuminousKrakenLoot), nameof(Water)));
        patch.Patch(AccessTools.Method(typeof(SaveManager), "ItemToSavedItem"), postfix: new HarmonyMethod(typeof(LuminousKrakenLoot), nameof(Saved)));
        patch.Patch(AccessTools.Method(typeof(Item), "LoadFromSave"), postfix: new HarmonyMethod(typeof(LuminousKrakenLoot), nameof(Restored)));
    }

    private static bool Pending(Item item) { LuminousKrakenFragment fragment = item.GetComponent<LuminousKrakenFragment>(); return fragment && fragment.Pending; }

    /// <summary>
    /// The Kraken itself and fragments of an incomplete batch cannot be picked up.
    /// </summary>
    private static bool Blocked(Item item) => item && (item.ID == LuminousDefinitions.Kraken || Fragment(item.ID) && Pending(item));
    private static void Pickup(Item __instance, ref bool __result) { if (Blocked(__instance)) __result = false; }

    /// <summary>
    /// Only pickups started locally are vetoed; other calls run unchanged.
    /// </summary>
    private static bool LocalPickup(Item __instance, bool calledFromLocal) => !calledFromLocal || !Blocked(__instance);

    private static bool Holder(Server __instance, Item __0, Player __1)
    {
        if (!__1 || !Blocked(__0)) return true;
        // The requesting client is told its pickup was rejected, with the item it still holds.
        if (__instance.IsServerInitialized) AccessTools.Method(typeof(Server), "TargetReconcileRejectedItemPickup").Invoke(__instance, new object[] { __1.Owner, __0, __1.Holding.HeldItem });
        return false;
    }

    /// <summary>
    /// Fragments are never destroyed by water; LuminousKrakenFragment returns them to land.
    /// </summary>
    private static bool Water(Item __instance) => !Fragment(__instance.ID);

    private static void Saved(Item __1, SavedItem __result)
    {
        if (__1 && __result != null && Fragment(__1.ID)) __result.Weight = __1.RandomizedWeight;
    }

    private static void Restored(Item __instance, SavedItem savedItem)
    {
        if (savedItem == null || !Fragment(__instance.ID)) return;
        // Corrupt or non-positive saved values load as 1.
        FaunaPack.Read<SyncVar<float>>(__instance, "_syncedRandomWeight").Value = Positive(savedItem.Weight);
        FaunaPack.Read<SyncVar<float>>(__instance, "_killScoreMultiplier").Value = Positive(savedItem.KillScoreMultiplier);
    }
    private static float Positive(float value) => float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? 1f : value;

    /// <summary>
    /// Fragments save only once their batch is complete; the Kraken saves only until its loot is
    /// complete.
    /// </summary>
    internal static bool CanSave(Item item)
    {
        if (Fragment(item.ID)) return !Pending(item);
        LuminousKrakenLoot loot = item.ID == LuminousDefinitions.Kraken ? item.GetComponent<LuminousKrakenLoot>() : null;
        return !loot || !loot.Complete;
    }

    private void Start() => creature = GetComponent<Creature>();

    private void FixedUpdate()
    {
        // Server only, after death, while the body is loose, and at most once every two seconds.
        if (!creature || !creature.IsServerInitialized || creature._hp.Value > 0 || creature.IsDestroying || creature.SyncedHolder || creature.IsInInventory || Time.unscaledTime < retry) return;
        retry = Time.unscaledTime + 2f;
        LuminousPack pack = LuminousPack.Instance;
        if (pack == null || !pack.Ready || !pack.CurrentScene) return;
        try
        {
            // A pass after completion only repeats the cleanup, in case Finish threw earlier.
            if (Complete) { Finish(); return; }
            Vector3 arena = pack.Position("AbyssPlatform");
            // Every floor point is resolved first, so a missing floor throws before any spawn.
            Vector3[] floor = Enumerable.Range(0, 6).Select(i => LuminousKrakenGeometry.Ground(arena + LuminousKrakenGeometry.Offset(i), arena, GameInfo.LevelLayer)).ToArray();
            // Slots that already hold a fragment are kept; only empty slots are spawned on retry.
            for (int i = 0; i < 6; i++) if (!pieces[i])
            {
                Item piece = Instantiate(pack.Templates[Parts[i]], floor[i] + Vector3.up * 1.2f, Quaternion.Euler(0f, i * 60f, 0f));
                // Fragments copy the Kraken's weight and score multipliers.
                foreach (string weight in new[] { "_syncedRandomWeight", "_cookness", "_bettingMultiplier", "_killScoreMultiplier" })
                    FaunaPack.Read<SyncVar<float>>(piece, weight).Value = FaunaPack.Read<SyncVar<float>>(creature, weight).Value;
                LuminousKrakenFragment fragment = piece.GetComponent<LuminousKrakenFragment>();
                fragment.Batch = this;
                // Kept non-interactable until the whole batch exists.
                FaunaPack.Read<SyncVar<bool>>(piece, "_isInteractable").Value = false;
                try
                {
                    pack.Net.ServerManager.Spawn(piece.gameObject);
                    if (!piece.IsServerInitialized) throw new InvalidOperationException("Kraken fragment spawn not confirmed");
                    pieces[i] = piece; fragment.Home = floor[i]; fragment.HasHome = true;
                    piece.RigidbodySync.StartSimulateLocal();
                    Rigidbody body = piece.Rig; body.useGravity = true;
                    body.linearVelocity = LuminousKrakenGeometry.Offset(i).normalized * .5f + Vector3.down * .4f;
                }
                catch
                {
                    // A piece the network accepted stays in its slot so a retry spawns no duplicate.
                    if (!piece.IsServerInitialized) Destroy(piece.gameObject);
                    else pieces[i] = piece;
                    throw;
                }
            }
            if (pieces.Any(p => !p || !p.IsServerInitialized)) return;
            Complete = true; Finish();
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[JALTANIX Kraken loot] Retaining confirmed slots; retrying incomplete spawn or cleanup: " + ex.Message);
        }
    }

    /// <summary>
    /// Unlocks the fragments, disables the Kraken's pickup and colliders, commits progression, then
    /// destroys the Kraken.
    /// </summary>
    private void Finish()
    {
        foreach (Item piece in pieces) if (piece) FaunaPack.Read<SyncVar<bool>>(piece, "_isInteractable").Value = true;
        FaunaPack.Write(creature, "_canPickUp", false);
        foreach (Collider c in creature.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        RustwaterProgression.Commit();
        creature.DestroyItem();
    }
}
