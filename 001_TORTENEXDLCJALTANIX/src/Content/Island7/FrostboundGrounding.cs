/*
 * Places fixed spawn anchors for creatures with IDs 209 to 213 on the current island. Floor casts
 * one ray straight down and keeps the highest gently sloped island hit above the water line.
 * Offset measures how far an item's pivot sits above the bottom of its solid body box, and Place
 * adds the two. Prepare turns off gravity and X and Z rotation, then puts the item at a fixed
 * depth below the water after Water confirms clearance, or on the floor, and throws when neither
 * is found.
 */
using System;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island7
{
    internal static class FrostboundGrounding
    {
        // Downward-only ground placement for fixed anchors.
        static readonly RaycastHit[] probes = new RaycastHit[64];

        internal static bool Floor(Vector3 point, out RaycastHit floor)
        {
            floor = new RaycastHit();
            FrostboundPack pack = FrostboundPack.Instance;
            if (pack == null || !pack.Island) return false;
            float high = float.NegativeInfinity;
            // The ray starts 120 units above the island origin and runs 180, so floors from +120
            // down to -60 relative to the island's height can be found.
            int count = Physics.RaycastNonAlloc(new Vector3(point.x, pack.Island.position.y + 120f, point.z),
                Vector3.down, probes, 180f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = probes[i];
                // A normal y below 0.65 means a slope steeper than about 49 degrees; hits on
                // colliders outside the island are skipped too.
                if (hit.normal.y < .65f || !hit.collider.transform.IsChildOf(pack.Island)) continue;
                // Ignore hits below the water surface and ones no higher than
                // the best floor found so far.
                if (hit.point.y < WaterManager.WaterHeight - .4f || hit.point.y <= high) continue;
                // A cave spawn is its floor, not the ceiling above it.
                if (FrostboundRituals.InCave(point) && hit.point.y > point.y + 2f) continue;
                floor = hit; high = hit.point.y;
            }
            return high > float.NegativeInfinity;
        }

        internal static BoxCollider Body(Item item)
        {
            Transform child = item.transform.Find("Frostbound solid body");
            return child ? child.GetComponent<BoxCollider>() : null;
        }

        internal static float Offset(Item item)
        {
            BoxCollider body = Body(item);
            if (!body) return 0f;
            Vector3 e = body.size * .5f;
            float low = float.PositiveInfinity;
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                        low = Mathf.Min(low, body.transform.TransformPoint(
                            body.center + Vector3.Scale(e, new Vector3(x, y, z))).y);
            // Example: pivot at y 10, lowest corner at 9.2 and contact offset 0.01 give 0.81, so
            // the box's lowest corner ends just above the floor whatever its rotation.
            return item.transform.position.y - low + body.contactOffset;
        }

        internal static bool Place(Item item, Vector3 intended, out Vector3 placed)
        {
            placed = intended;
            if (!Floor(intended, out RaycastHit floor)) return false;
            placed.y = floor.point.y + Offset(item);
            return true;
        }

        internal static bool Water(Vector3 point, float clearance)
        {
            FrostboundPack pack = FrostboundPack.Instance;
            if (pack == null || !pack.OnIsland(point)) return false;
            // Only the submerged body below the water surface needs clearance.
            return !Physics.CheckBox(new Vector3(point.x, WaterManager.WaterHeight - 3f, point.z),
                new Vector3(clearance, 2.4f, clearance), Quaternion.identity,
                GameInfo.LevelLayer, QueryTriggerInteraction.Ignore);
        }

        internal static void Prepare(Item item, Vector3 intended)
        {
            Creature creature = item.Creature;
            if (!creature || creature.ID < 209 || creature.ID > 213) return;
            Rigidbody rig = creature.Rig;
            rig.useGravity = false;
            rig.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rig.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            Vector3 p;
            if (creature.ID == 211)
            {
                // Kept at three metres below the water surface.
                if (!Water(intended, 3f)) throw new InvalidOperationException("Narwhal anchor lacks water clearance");
                // Only the water height is used here, so a surface at y 0 puts the anchor at y -3
                // without any floor check.
                p = intended; p.y = WaterManager.WaterHeight - 3f;
            }
            else
            {
                if (!Place(item, intended, out p)) throw new InvalidOperationException("Island7 anchor lacks solid floor");
                if (creature.ID == 213) p.y += 15f; // hover offset
            }
            // Transform and rigidbody are both set so the move holds before the next physics step;
            // velocities are cleared only on non-kinematic bodies.
            item.transform.position = rig.position = p;
            if (!rig.isKinematic) { rig.linearVelocity = Vector3.zero; rig.angularVelocity = Vector3.zero; }
        }
    }
}
