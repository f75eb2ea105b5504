/*
 * Turns a dead creature, other than the kraken, into a corpse that can be picked up and floats. On
 * the first physics step after its health reaches zero, it enables pickup and makes the world
 * colliders solid. After that, on the server and while the body lies loose in the world, it sets
 * damping, pushes the body up when it is below the waterline, and destroys it once 20 minutes have
 * passed if it was never held.
 */
using System;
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
internal sealed class LuminousCorpse : MonoBehaviour {
    private Creature creature;
    private bool dead;
    private float died;
    private void Start() => creature = GetComponent<Creature>();
    private void FixedUpdate() {
        if (!creature || creature._hp.Value > 0 || creature.IsDestroying) return;
        if (creature.ID == LuminousDefinitions.Kraken) return;
        // This one-time switch runs on every peer. died starts the despawn clock.
        if (!dead) {
            dead = true;
            died = Time.time;
            FaunaPack.Write(creature, "_canPickUp", true);
            Collider collider = FaunaPack.Read<Collider>(creature, "_pickUpCollider");
            if (collider) collider.enabled = true;
            foreach (Collider body in FaunaPack.Read<Collider[]>(creature, "_worldColliders"))
                if (body) body.isTrigger = false;
        }
        // Held or stored corpses keep their current physics, and only the server moves loose ones.
        if (!creature.IsServerInitialized || creature.SyncedHolder || creature.IsInInventory) return;
        Rigidbody rigidbody = creature.Rig;
        if (!rigidbody || rigidbody.isKinematic) return;
        rigidbody.useGravity = true;
        rigidbody.linearDamping = 2f;
        rigidbody.angularDamping = 4f;
        if (rigidbody.position.y < WaterManager.WaterHeight - .5f)
            rigidbody.AddForce(Vector3.up * Mathf.Clamp((WaterManager.WaterHeight - .5f - rigidbody.position.y) * 7f - rigidbody.linearVelocity.y * 3f, 0f, 18f), ForceMode.Acceleration);
        // 1200 s is counted from the first dead frame, and only a corpse that was never held is
        // destroyed.
        if (!creature.HasBeenHeld && Time.time - died > 1200f) creature.DestroyItem();
    }
}
}
