/*
 * Keeps up to four server-spawned birds around fixed island points. FaunaPack supplies the three
 * birds at the first three anchors and FrostboundPack the one at the fourth. A slot respawns only
 * after its bird is missing, destroying or at zero health, and after its own timer has run out.
 * OnDestroy removes birds that were never held.
 */
using System;
using System.Linq;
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
internal sealed class LuminousBirds : MonoBehaviour {
    /// <summary>
    /// Slot i ties together birds[i], next[i] and anchors[i]. next holds the earliest Time.time at
    /// which that slot may respawn.
    /// </summary>
    private readonly Bird[] birds = new Bird[4];
    private readonly float[] next = new float[4];
    private static readonly Vector3[] anchors = {
        new Vector3(-235f, 25f, -177f), new Vector3(175f, 28f, -174f), new Vector3(-190f, 30f, 136f),
        new Vector3(225f, 33f, 130f) };
    private void Start() {
        // First spawns are staggered 19 s apart: slot 0 at 12 s, 1 at 31, 2 at 50, 3 at 69.
        for (int i = 0; i < 4; i++) next[i] = Time.time + 12f + i * 19;
    }
    private void Update() {
        LuminousPack pack = LuminousPack.Instance;
        // Spawning happens only on the server, once the pack is ready and its scene is current.
        if (pack == null || !pack.Ready || !pack.CurrentScene || !pack.Net.IsServerStarted) return;
        float now = Time.time;
        for (int i = 0; i < 4; i++) {
            if (birds[i] && !birds[i].IsDestroying && birds[i]._hp.Value > 0) continue;
            if (now < next[i]) continue;
            // The timer restarts before the placement checks, so a blocked spot waits the full 420
            // s (720 for slot 3) before it is tried again.
            next[i] = now + (i == 3 ? 720 : 420);
            // Anchors are island-local. Height is raised to at least 14 above ground found by a
            // downward ray from 30 up, and to at least 20 above the water.
            Vector3 position = pack.Island.TransformPoint(anchors[i]);
            if (Physics.Raycast(position + Vector3.up * 30f, Vector3.down, out RaycastHit hit, 120f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
                position.y = Mathf.Max(position.y, hit.point.y + 14f);
            position.y = Mathf.Max(position.y, WaterManager.WaterHeight + 20f);
            // The slot is skipped if level geometry lies within 2 units of the spot.
            if (Physics.CheckSphere(position, 2f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) continue;
            if (i < 3) {
                if (FaunaPack.Instance != null && GameInfo.GetSpawnable(233))
                    birds[i] = FaunaPack.Instance.SpawnRazorgull(position);
            } else if (FrostboundPack.Instance != null && FrostboundPack.Instance.Ready) {
                birds[i] = (Bird)FrostboundPack.Instance.Spawn(237, position);
                FrostboundPetrelActor actor = birds[i].GetComponent<FrostboundPetrelActor>();
                // The petrel's home and perch are set from the spawn spot, with aggression held
                // off for the first 90 s.
                actor.Home = position; actor.Perch = position + new Vector3(5f, 0f, 3f); actor.Index = 4; actor.NextAggro = now + 90f;
            }
        }
    }
    private void OnDestroy() {
        for (int i = 0; i < 4; i++) if (birds[i] && !birds[i].IsDestroying && birds[i].IsServerInitialized && !birds[i].HasBeenHeld) birds[i].DestroyItem();
    }
}
}
