/*
 * Places a backpack model on the Fisher Supply workbench and fits a hit box around it. `Place`
 * hides the strap children, matches the cabin rotation, and scales the bag so its longest visible
 * side is 0.72. It then drops the bag onto the highest nearby upward-facing surface found by
 * `CounterSurface`. `Bounds` measures world-space extents of the visible renderers for both
 * `Place` and `Collider`, so the box matches whatever pose the visual has when `Collider` is
 * called.
 */
using System.Linq;
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TORTENEX.DLC.JALTANIX.Content.Island7;

static class JaltanixShopSupport
{
    /// <summary>
    /// Walks up the parents, stopping before `root`, and fails on any inactive object. The root's
    /// own active state is not checked.
    /// </summary>
    static bool VisibleBelow(Transform child, Transform root)
    {
        for (var t = child; t && t != root; t = t.parent) if (!t.gameObject.activeSelf) return false;
        return true;
    }
    /// <summary>
    /// Skips disabled, particle and hidden renderers, and any without a skinned or filtered mesh.
    /// Readable meshes contribute every transformed vertex; others contribute the 8 corners of
    /// their local bounds. Growth starts from the first point with zero size so the world origin is
    /// not included.
    /// </summary>
    static Bounds Bounds(GameObject visual)
    {
        var renderers = visual.GetComponentsInChildren<Renderer>(true); var area = default(Bounds); bool found = false;
        foreach (var renderer in renderers)
        {
            if (!renderer.enabled || renderer is ParticleSystemRenderer || !VisibleBelow(renderer.transform, visual.transform)) continue;
            var filter = renderer.GetComponent<MeshFilter>(); var skinned = renderer as SkinnedMeshRenderer;
            if (!skinned && !(filter && filter.sharedMesh)) continue;
            var local = skinned ? skinned.localBounds : filter.sharedMesh.bounds;
            if (filter && filter.sharedMesh.isReadable)
                foreach (var vertex in filter.sharedMesh.vertices) { var point = renderer.transform.TransformPoint(vertex); if (!found) { area = new(point, default); found = true; } else area.Encapsulate(point); }
            else for (int i = 0; i < 8; i++)
            {
                // The bits of `i` choose the sign on each axis. For example, `i` = 5 (binary 101)
                // gives (+1, −1, +1).
                var corner = renderer.transform.TransformPoint(local.center + Vector3.Scale(local.extents, new((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                if (!found) { area = new(corner, default); found = true; } else area.Encapsulate(corner);
            }
        }
        if (!found) throw new InvalidOperationException("Shop merchandise has no visible bounds");
        return area;
    }
    internal static Vector3 Place(GameObject visual, Transform island)
    {
        var cabin = island.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Cabin_FisherSupply");
        var counter = cabin ? cabin.GetComponentsInChildren<BoxCollider>(true).FirstOrDefault(c => c.name == "Workbench") : null;
        if (!counter) throw new InvalidOperationException("Fisher Supply workbench missing");
        foreach (var strap in visual.GetComponentsInChildren<Transform>(true))
            if (strap.name is "ShoulderHarness" or "ShoulderStrap" or "FrontShoulderStrap" or "UnderarmStrap" or "BackStrap") strap.gameObject.SetActive(false);
        var bag = visual.transform.Find("CanvasBody"); if (!bag) throw new InvalidOperationException("Backpack canvas body missing");
        visual.transform.rotation = cabin.rotation;
        var initial = Bounds(visual); float longest = Mathf.Max(initial.size.x, Mathf.Max(initial.size.y, initial.size.z));
        // Example: a longest side of 1.8 gives a factor of 0.4, scaling that side to 0.72. The
        // 0.01 floor prevents division by zero.
        visual.transform.localScale *= .72f / Mathf.Max(.01f, longest);
        // The anchor is the top face of the collider, shifted 22% of its width toward local −x at
        // centre depth, and then converted to world space.
        var anchor = counter.transform.TransformPoint(counter.center + new Vector3(-counter.size.x * .22f, counter.size.y * .5f, 0));
        float surface = CounterSurface(island, anchor);
        // Centers the bounds over the anchor in x and z, and lifts the bottom to 0.002 above the
        // surface.
        var before = Bounds(visual); visual.transform.position += new Vector3(anchor.x - before.center.x, surface + .002f - before.min.y, anchor.z - before.center.z);
        var result = Bounds(visual);
        Debug.Log("[JALTANIX shop] Backpack visible support=Fisher Supply Worktop surfaceY=" + surface + " bagBottom=" + Bounds(bag.gameObject).min.y + " size=" + result.size);
        return result.center;
    }
    /// <summary>
    /// Projects `point` straight down through readable, enabled, active meshes whose bounds cover
    /// it in x and z. Only heights above the current result and below `point.y + 0.5` are accepted.
    /// Example: with an anchor at y 1.0, a face at 1.05 wins and one at 1.6 is ignored. If nothing
    /// qualifies, `point.y` is returned.
    /// </summary>
    static float CounterSurface(Transform island, Vector3 point)
    {
        float result = point.y;
        foreach (var filter in island.GetComponentsInChildren<MeshFilter>(true))
        {
            var renderer = filter.GetComponent<Renderer>(); var mesh = filter.sharedMesh;
            if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy || !mesh || !mesh.isReadable) continue;
            var b = renderer.bounds;
            if (point.x < b.min.x || point.x > b.max.x || point.z < b.min.z || point.z > b.max.z || b.max.y < result) continue;
            var vertices = mesh.vertices; var triangles = mesh.triangles;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                var a = filter.transform.TransformPoint(vertices[triangles[i]]);
                var p1 = filter.transform.TransformPoint(vertices[triangles[i + 1]]);
                var p2 = filter.transform.TransformPoint(vertices[triangles[i + 2]]);
                var normal = Vector3.Cross(p1 - a, p2 - a);
                // Keeps only upward-facing triangles within about 37° of flat, since `normal.y`
                // must be at least 0.8 of its length. Downward or vertical faces, including those
                // with the opposite winding, are dropped.
                if (normal.y <= 0 || normal.y * normal.y < normal.sqrMagnitude * .8f * .8f) continue;
                float det = (p1.z - p2.z) * (a.x - p2.x) + (p2.x - p1.x) * (a.z - p2.z);
                // A near-zero determinant means the triangle collapses to a line in x and z.
                if (Mathf.Abs(det) < 1e-6f) continue;
                float u = ((p1.z - p2.z) * (point.x - p2.x) + (p2.x - p1.x) * (point.z - p2.z)) / det;
                float v = ((p2.z - a.z) * (point.x - p2.x) + (a.x - p2.x) * (point.z - p2.z)) / det;
                // Barycentric weights in x and z. Any negative weight, or a sum above 1, puts the
                // point outside the triangle.
                if (u < 0 || v < 0 || u + v > 1) continue;
                float y = u * a.y + v * p1.y + (1 - u - v) * p2.y;
                if (y > result && y < point.y + .5f) result = y;
            }
        }
        return result;
    }
    internal static void Collider(BoxCollider hit, GameObject visual)
    {
        // Pads the measured size by 0.1 per axis, which is 0.05 on each side.
        var b = Bounds(visual); hit.center = hit.transform.InverseTransformPoint(b.center); hit.size = b.size + Vector3.one * .1f;
    }
}
