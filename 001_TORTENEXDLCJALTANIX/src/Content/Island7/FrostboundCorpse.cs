/*
 * Runs the body of a dead frozen-island creature on the server. Once hp reaches zero, it returns
 * the rigidbody from synced or frozen state to live physics and fits the collider to the visible
 * mesh once. It then limits speeds while the body settles and finally destroys the item. Temporary
 * kills can't be picked up; they shrink away and are destroyed five seconds after death.
 * Persistent ones are destroyed after 1200 seconds if never held.
 */
using FishNet.Object;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Island7;

internal sealed class FrostboundCorpse : MonoBehaviour
{
    /// <summary>
    /// died stays -1 until the first dead server tick, and every timing below counts from it.
    /// </summary>
    private float died = -1f; private Creature creature; private FrostboundActor actor; private Rigidbody rig; private Rigidbody[] bodies; private bool fitted;
    private void Start() { creature = GetComponent<Creature>(); actor = GetComponent<FrostboundActor>(); rig = GetComponent<Rigidbody>(); bodies = GetComponentsInChildren<Rigidbody>(true); }
    private void FixedUpdate()
    {
        if (!creature || !actor || !rig || creature._hp.Value > 0 || creature.IsDestroying) return;
        // Persistent kills can be picked up, temporary ones cannot.
        FaunaPack.Write(creature, "_canPickUp", !actor.Temporary);
        var pickup = FaunaPack.Read<Collider>(creature, "_pickUpCollider");
        if (pickup) pickup.enabled = !actor.Temporary;
        // Physics is handled only on the server, and not while the body is held or sits in an
        // inventory.
        if (!creature.IsServerInitialized || creature.SyncedHolder || creature.IsInInventory) return;
        if (died < 0f)
        {
            died = Time.unscaledTime; var sync = creature.RigidbodySync;
            if (FaunaPack.Read<bool>(sync, "_isFrozen")) sync.Freeze(false);
            AccessTools.Method(typeof(RigidbodySync), "ToggleSimulation").Invoke(sync, new object[] { true });
            rig.isKinematic = false; rig.constraints = RigidbodyConstraints.FreezeRotation; rig.useGravity = true;
            rig.maxAngularVelocity = 2f; rig.angularDamping = 5f; rig.linearDamping = .8f;
            // The body leaves death at most 2 sideways and never moving up; a fall of -20 is cut
            // to -12.
            rig.linearVelocity = new Vector3(Mathf.Clamp(rig.linearVelocity.x, -2f, 2f), Mathf.Clamp(rig.linearVelocity.y, -12f, 0f), Mathf.Clamp(rig.linearVelocity.z, -2f, 2f));
            rig.angularVelocity = Vector3.zero;
            FaunaBossPhysics.Stabilize(rig, bodies);
        }
        // Lift the visual by its measured clearance below the collider and fit the collider to it.
        // The visual's rotation is never changed.
        if (!fitted && Time.unscaledTime - died > .06f)
        {
            fitted = true; var body = FrostboundGrounding.Body(creature);
            var visual = transform.Find("FrostboundVisual");
            if (body && visual)
            {
                Bounds target = default; bool any = true;
                foreach (var filter in visual.GetComponentsInChildren<MeshFilter>())
                {
                    var b = filter.sharedMesh.bounds;
                    for (int sx = -1; sx <= 1; sx += 2) for (int sy = -1; sy <= 1; sy += 2) for (int sz = -1; sz <= 1; sz += 2)
                        {
                            var p = body.transform.InverseTransformPoint(filter.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(sx, sy, sz))));
                            if (any) { target = new Bounds(p, Vector3.zero); any = false; } else target.Encapsulate(p);
                        }
                }
                // If the lowest mesh corner sits 0.4 below the body origin, lift is 0.4, so visual
                // and bounds move up together and the bottom rests at 0. A mesh already above the
                // origin gets lift 0.
                float lift = Mathf.Max(0, -target.min.y); visual.localPosition += Vector3.up * lift; target.center += Vector3.up * lift;
                body.center = target.center; body.size = target.size;
            }
        }
        if (!rig.isKinematic)
        {
            rig.useGravity = true; rig.linearVelocity = Vector3.ClampMagnitude(rig.linearVelocity, 14f);
            // For the first half second the corpse cannot move upward.
            if (Time.unscaledTime - died < .5f) { var v = rig.linearVelocity; v.y = Mathf.Min(0, v.y); rig.linearVelocity = v; }
            rig.angularVelocity = Vector3.ClampMagnitude(rig.angularVelocity, 2f);
            // The narwhal gets extra buoyancy once it sinks below the water line.
            if (creature.ID == 211 && rig.position.y < WaterManager.WaterHeight - 1.5f)
                rig.AddForce(Vector3.up * Mathf.Clamp((WaterManager.WaterHeight - 1.5f - rig.position.y) * 4f - rig.linearVelocity.y * 3f, 0f, 14f), ForceMode.Acceleration);
        }
        if (actor.Temporary && Time.unscaledTime - died > 4f)
        {
            // Scale falls linearly from 1 at four seconds to 0 at five, for example 0.5 at 4.5.
            var visual = transform.Find("FrostboundVisual"); if (visual) visual.localScale = Vector3.one * Mathf.Clamp01(5f - (Time.unscaledTime - died));
        }
        // Unscaled time is used, so the 5-second and 1200-second limits ignore Time.timeScale.
        if (actor.Temporary && Time.unscaledTime - died > 5f || !actor.Temporary && !creature.HasBeenHeld && Time.unscaledTime - died > 1200f) creature.DestroyItem();
    }
}
