/*
 * Builds storm-objective fixtures. Each marker picks a sensor or relay model, which is copied
 * under a new root, stripped of colliders, scaled to a one-unit largest extent and centred on the
 * root. It then gets a primitive base and support that share its material. The geometry helper
 * supplies per-marker offsets and trigger-box sizes.
 */
using System;
using System.Linq;
using UnityEngine;

public static class JaltanixTempestPointGeometry
{
    /// <summary>
    /// Y is 0.85 for Workbench, 1.45 for the shops and DragonSocket, else 1. Z is -1.1 for
    /// Workbench, -0.95 for the shops, else 0.
    /// </summary>
    public static Vector3 Offset(string marker) =>
        new Vector3(0f, marker == "Workbench" ? 0.85f
            : (marker == "AmmoShop" || marker == "SupplyShop" ||
               marker == "ArmorShop" || marker == "DragonSocket") ? 1.45f : 1f,
            marker == "Workbench" ? -1.1f
            : (marker == "AmmoShop" || marker == "SupplyShop" ||
               marker == "ArmorShop") ? -0.95f : 0f);

    public static void Configure(BoxCollider box, string marker)
    {
        box.size = new Vector3(1.4f,
            marker == "DragonSocket" ? 1.4f : 1.6f, 1.2f);
        // The conditional binds first, so DragonSocket gets 0.55 and any other marker gets 0.8
        // minus its offset height, e.g. Workbench 0.8 - 0.85 = -0.05.
        box.center = Vector3.up * (marker == "DragonSocket" ? 0.55f : 0.8f -
                                   Offset(marker).y);
        box.isTrigger = true;
    }
}

public static class JaltanixTempestObjectiveVisual
{
    public static readonly string[] Markers = {
        "SurveyCourt", "SurveyWall", "SurveyChannel", "RestorePump",
        "HarborAnchor", "ChannelAnchor", "KeepAnchor", "DeepAnchor",
        "DragonSocket"
    };

    public static GameObject Create(
        Transform parent,
        string marker,
        GameObject sensor,
        GameObject relay)
    {
        var source = marker.StartsWith("Survey", StringComparison.Ordinal)
            ? sensor : relay;
        if (!source)
            throw new InvalidOperationException(
                "Missing visible Island9 objective model: " + marker);
        var root = new GameObject("Visible objective fixture " + marker);
        root.transform.SetParent(parent, false);

        var model = UnityEngine.Object.Instantiate(source, root.transform, false);
        model.name = marker.StartsWith("Survey", StringComparison.Ordinal)
            ? "Storm survey instrument"
            : "Storm control relay";
        model.SetActive(true);

        // A copied production overlap solid must not interfere with interaction.
        foreach (var collider in model.GetComponentsInChildren<Collider>(true))
            Remove(collider);
        // Only enabled renderers with a mesh count, so a model made only of hidden or empty parts
        // is rejected.
        var renderers = model.GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => r.enabled && r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh)
            .ToArray();
        if (renderers.Length == 0)
            throw new InvalidOperationException("Empty Island9 objective visual: " + marker);

        // Normalize in place only; Unity creates no replacement renderers.
        var bounds = Bounds(model.transform);
        // Dividing by the largest world extent makes it one unit, e.g. a 4-unit model scales by
        // 0.25. The 0.01 floor caps growth at 100 times.
        var fit = 1f / Mathf.Max(0.01f,
            Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
        model.transform.localScale *= fit;
        // Scaling about the model's pivot moves the bounds centre, so the bounds are measured
        // again.
        bounds = Bounds(model.transform);
        var rootPoint = root.transform.InverseTransformPoint(bounds.center);
        // rootPoint and localPosition are both in the root's space, so subtracting puts the bounds
        // centre on the root origin.
        model.transform.localPosition -= rootPoint;

        var top = marker == "DragonSocket" ? -0.16f : -0.94f;
        if (marker == "DragonSocket")
            model.transform.localPosition += Vector3.up * 0.55f;
        var material = renderers[0].sharedMaterial;
        Piece(root.transform, "Visible instrument base",
            new Vector3(0, top, 0), new Vector3(0.68f, 0.1f, 0.5f),
            material, PrimitiveType.Cube);
        var support = marker == "DragonSocket" ? 0.3f : -0.3f;
        // The cylinder primitive is two units tall, so its Y scale is half the span. For an
        // ordinary marker it runs from -0.94 to -0.3 (centre -0.62, scale 0.32); for DragonSocket
        // it runs from -0.16 to 0.3.
        Piece(root.transform, "Instrument support",
            new Vector3(0, (top + support) / 2f, 0),
            new Vector3(0.1f, (support - top) / 2f, 0.1f),
            material, PrimitiveType.Cylinder);
        return root;
    }

    static void Piece(
        Transform parent,
        string name,
        Vector3 position,
        Vector3 scale,
        Material material,
        PrimitiveType type)
    {
        var piece = GameObject.CreatePrimitive(type);
        piece.name = name;
        piece.transform.SetParent(parent, false);
        piece.transform.localPosition = position;
        piece.transform.localScale = scale;
        piece.GetComponent<Renderer>().sharedMaterial = material;
        Remove(piece.GetComponent<Collider>());
    }

    static void Remove(Collider collider)
    {
        // Destroy is deferred to the end of the frame, so disabling first stops the collider
        // acting in the meantime.
        collider.enabled = false;
        UnityEngine.Object.Destroy(collider);
    }

    /// <summary>
    /// Transforms each enabled mesh's eight bound corners into world space, so rotated parts are
    /// enclosed correctly.
    /// </summary>
    public static Bounds Bounds(Transform root)
    {
        var first = true;
        var result = new Bounds();
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            var renderer = filter.GetComponent<Renderer>();
            if (!renderer || !renderer.enabled || !filter.sharedMesh) continue;
            var local = filter.sharedMesh.bounds;
            for (var corner = 0; corner < 8; corner++)
            {
                var point = filter.transform.TransformPoint(local.center +
                    Vector3.Scale(local.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1,
                        (corner & 2) == 0 ? -1 : 1,
                        (corner & 4) == 0 ? -1 : 1)));
                // Seeding from the first point, not a default Bounds, keeps the world origin out
                // of the result.
                if (first) { result = new Bounds(point, Vector3.zero); first = false; }
                else result.Encapsulate(point);
            }
        }
        if (first) throw new InvalidOperationException("Objective fixture has no visible mesh");
        return result;
    }
}
