/*
 * Finds where to place a standing capsule-shaped body near an anchor. TryPosition casts down from
 * above the anchor, tries level hits nearest first, and requires level support around each hit and
 * a clear capsule above it.
 */
using System.Linq;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TORTENEX.DLC.JALTANIX.Progression;

/// <summary>
/// Spawn placement helpers for JALTANIX islands.
/// </summary>
public static class RustwaterSpawnGeometry
{
    /// <summary>Finds a flat, stable landing support below the anchor. Rejects steep surfaces and obstructed spots.</summary>
    public static bool TryPosition(Transform anchor, Vector3 center, float height, float radius, float water,
        int mask, out Vector3 position)
    {
        UnityEngine.SceneManagement.Scene scene; position = default(Vector3);
        // Height must be at least twice the radius, because otherwise the capsule's two end points
        // would cross over.
        if (!anchor || !anchor.gameObject.scene.isLoaded || height < radius*2f || radius <= 0f) return false;
        scene = anchor.gameObject.scene;

        // The ray starts 2 above the anchor and runs 6, reaching 4 below it. A hit counts only if
        // it is in the anchor's scene, its normal's y is at least 0.85, it is more than 0.5 above
        // the water, and it is at most 0.25 above the anchor.
        foreach (RaycastHit hit in System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(Physics.RaycastAll(anchor.position+Vector3.up*2f,Vector3.down,6f,mask,QueryTriggerInteraction.Ignore),h=>h.collider.gameObject.scene==scene && h.normal.y>=.85f && h.point.y>water+.5f && h.point.y<=anchor.position.y+.25f),h=>h.distance))
        {
            bool supported=true;
            foreach (Vector3 side in new[]{Vector3.left,Vector3.right,Vector3.forward,Vector3.back})
            {
                // Each side probe is 0.8 radius from the hit and must find level ground within
                // 0.15 of the hit's height.
                Vector3 test=hit.point+side*radius*.8f; bool found=false;
                foreach (RaycastHit support in Physics.RaycastAll(test+Vector3.up*.3f,Vector3.down,.6f,mask,QueryTriggerInteraction.Ignore))
                    if (support.collider.gameObject.scene==scene && support.normal.y>=.85f && Mathf.Abs(support.point.y-hit.point.y)<.15f) {found=true;break;}
                if(!found){supported=false;break;}
            }
            if(!supported) continue;
            Vector3 feet=hit.point+Vector3.up*.06f;
            // The feet are lifted 0.06 above the hit, and center is subtracted; for example,
            // height 2 with a zero center yields a point 1.06 above the hit.
            if(!Physics.OverlapCapsule(feet+Vector3.up*radius,feet+Vector3.up*(height-radius),radius,mask,QueryTriggerInteraction.Ignore).Any(c=>c.gameObject.scene==scene))
            { position=feet+Vector3.up*(height*.5f)-center; return true; }
        }
        return false;
    }
}
