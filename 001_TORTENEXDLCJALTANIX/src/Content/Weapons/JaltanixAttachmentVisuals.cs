/*
 * Fits a weapon's native attachments onto a replacement model's muzzle, sight and underbarrel
 * sockets. ReplaceMuzzles hides the native muzzle meshes, spawns barrel prefabs from a bundle,
 * moves each fire point to the prefab's Exit and registers the new renderers. Bind reparents
 * barrels, sights and the laser onto the sockets and aligns them by mesh bounds and aim points.
 * The AssaultRifle ID keeps the native muzzle hierarchy and leaves optic placement to
 * JaltanixAKOpticMount.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Weapons;
using System.Collections.Generic;
using UnityEngine;

internal static class JaltanixAttachmentVisuals
{
    const int AssaultRifle = 242;

    internal static void ReplaceMuzzles(Weapon weapon, Transform visual, AssetBundle bundle, string model)
    {
        var socket = visual.Find("MuzzleSocket");
        var attachments = WeaponPack.Read<List<BarrelAttachment>>(weapon.Attachments, "_barrelAttachments");
        // A copy is extended with the new renderers and written back once after the loop.
        var renderers = new List<Renderer>(WeaponPack.Read<List<Renderer>>(weapon, "_renderers"));
        for (var i = 0; i < attachments.Count; i++)
        {
            var attachment = attachments[i];
            foreach (var renderer in attachment.GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = false;
            var exit = socket;
            var native = weapon.ID == AssaultRifle;
            var selected = native ? JaltanixAKAttachments.Kind(attachment) : AKMuzzle.Stock;
            // For AssaultRifle the attachment's kind picks the prefab; for other weapons the list
            // position does, with 0 stock, 1 compensator and 2 suppressor. Example: model "Gun" at
            // position 2 loads "GunSuppressor".
            if (native ? selected != AKMuzzle.Stock : i > 0)
            {
                var prefabName = model + (native
                    ? selected == AKMuzzle.Compensator ? "Compensator" : "Suppressor"
                    : i == 1 ? "Compensator" : "Suppressor");
                var prefab = bundle.LoadAsset<GameObject>(prefabName);
                // A missing prefab or any position past 2 throws.
                if (!prefab || i > 2) throw new System.InvalidOperationException("Unsupported JALTANIX barrel visual: " + prefabName);
                // The prefab spawns at the socket's pose and is reparented with its world pose
                // kept; for AssaultRifle its local transform is then reset to the attachment's
                // origin.
                var selectedVisual = Object.Instantiate(prefab, socket, false);
                selectedVisual.name = prefabName;
                selectedVisual.transform.SetParent(attachment.transform, true);
                if (native)
                {
                    selectedVisual.transform.localPosition = Vector3.zero;
                    selectedVisual.transform.localRotation = Quaternion.identity;
                    selectedVisual.transform.localScale = Vector3.one;
                }
                exit = selectedVisual.transform.Find("Exit");
                foreach (var rendered in selectedVisual.GetComponentsInChildren<Renderer>(true))
                {
                    // Each new renderer takes the layer of the first renderer found in the visual,
                    // inactive ones included.
                    rendered.gameObject.layer = visual.GetComponentInChildren<Renderer>(true).gameObject.layer;
                    renderers.Add(rendered);
                }
            }
            // Stock attachments use the socket as exit. The fire point gets the socket's rotation
            // and moves under visual.parent, so later moves of the attachment no longer carry it.
            attachment.FirePoint.position = exit.position;
            attachment.FirePoint.rotation = socket.rotation;
            attachment.FirePoint.SetParent(visual.parent, true);
            JaltanixMuzzleEffects.Bind(weapon, attachment, renderers, exit);
        }
        WeaponPack.Write(weapon, "_renderers", renderers);
    }

    internal static void Bind(Weapon weapon, Transform visual)
    {
        // The presentation component is added once per weapon, for every weapon ID.
        if (!weapon.GetComponent<JaltanixAKIronPresentation>())
            weapon.gameObject.AddComponent<JaltanixAKIronPresentation>();
        var attachments = weapon.Attachments;
        var barrels = WeaponPack.Read<List<BarrelAttachment>>(attachments, "_barrelAttachments");
        var sights = WeaponPack.Read<List<Sight>>(attachments, "_sights");
        // The first barrel's fire-point rotation is the native forward that MoveToSocket maps onto
        // each socket.
        var forwardBasis = barrels[0].FirePoint.rotation;
        var muzzleSocket = visual.Find("MuzzleSocket");
        var sightSocket = visual.Find("SightSocket");
        var underbarrelSocket = visual.Find("UnderbarrelSocket");

        Transform aimMount = null;
        if (weapon.ID == AssaultRifle)
        {
            // A new mount under the first sight's parent is faced along the visual's forward and
            // up, and the first sight's renderers are hidden.
            var sightMount = sights[0].transform.parent;
            aimMount = new GameObject("AKSightMount").transform;
            aimMount.SetParent(sightMount, false);
            aimMount.localPosition = Vector3.zero;
            aimMount.rotation = Quaternion.LookRotation(visual.forward, visual.up);
            aimMount.localScale = Vector3.one;

            foreach (var renderer in sights[0].GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
        }

        foreach (var attachment in barrels)
        {
            if (weapon.ID == AssaultRifle)
            {
                // Use the native child hierarchy. Replacing native muzzle
                // transforms/FX paths can leave blank native slots.
                attachment.transform.SetParent(muzzleSocket, false);
                attachment.transform.localPosition = Vector3.zero;
                attachment.transform.localRotation = Quaternion.identity;
                attachment.transform.localScale = Vector3.one;
            }
            else
            {
                MoveToSocket(attachment.transform, muzzleSocket, forwardBasis);
                var point = muzzleSocket.InverseTransformPoint(attachment.FirePoint.position);
                var meshed = MeshBounds(attachment.transform, muzzleSocket, out var bounds);
                // The fire point's x and y land on the socket axis and the mesh's rear face on the
                // socket plane, using the fire point's depth when no enabled mesh is found.
                // Example: fire point 0.01, -0.02, 0.3 with mesh min z 0.1 moves by -0.01, 0.02,
                // -0.1 in socket space.
                var depth = meshed ? bounds.min.z : point.z;
                attachment.transform.position += muzzleSocket.TransformVector(new Vector3(-point.x, -point.y, -depth));
            }
        }

        // The loop starts at 1, so the first sight is never moved here.
        for (var i = 1; i < sights.Count; i++)
        {
            var sight = sights[i];
            var optic = sight.SniperUiPos;
            if (optic == null && sight is RedDotSight red)
            {
                var canvas = WeaponPack.Read<RectTransform>(red, "_redDotCanvas");
                optic = new GameObject("JaltanixOpticAimPoint").transform;
                optic.SetParent(canvas, false);
                // A red-dot sight without a sniper UI position gets a new aim point at the centre
                // of its canvas rect.
                optic.localPosition = canvas.rect.center;
            }
            if (optic == null) throw new System.InvalidOperationException("JALTANIX sight has no actual aim target: " + sight.name);
            if (weapon.ID == AssaultRifle)
            {
                sight.transform.SetParent(aimMount, true);
                JaltanixAKOpticMount.Fit(weapon, visual, sight, optic);
            }
            else MoveToSocket(sight.transform, sightSocket, forwardBasis);
            if (weapon.ID != AssaultRifle)
            {
                if (!MeshBounds(sight.transform, sightSocket, out var bounds))
                    throw new System.InvalidOperationException("JALTANIX sight has no vanilla visual: " + sight.name);
                var point = sightSocket.InverseTransformPoint(optic.position);
                // The aim point is centred on the socket in x, the mesh bottom sits on the socket
                // plane and the mesh is centred in z; the aim point's y is not used.
                sight.transform.position += sightSocket.TransformVector(new Vector3(
                    -point.x, -bounds.min.y, -bounds.center.z));
                if (sight is RedDotSight)
                {
                    // Mesh centering alone leaves the dot off the bore;
                    // move the sight root onto it and keep its children in place.
                    var displacement = optic.position - sight.transform.position;
                    sight.transform.position += displacement;
                    foreach (Transform child in sight.transform)
                        child.position -= displacement;
                }
            }
            if (weapon.ID != AssaultRifle)
            {
                // Native Weapon.UpdateSights selects ADS, aim, move or
                // SniperDrop from AdsPos: aperture is negative, red-dot
                // zero, iron/optic positive. Displacement alone puts
                // every optic in the aperture branch.
                var local = weapon.SwayTransform.InverseTransformPoint(optic.position);
                // Only x and y are replaced, by the aim point's negated offset in sway space; z
                // keeps the sight's own value.
                WeaponPack.Write(sight, "_adsPos", new Vector3(-local.x, -local.y, sight.AdsPos.z));
            }
            // Every mesh object in the visual that is not under an Attachment joins this sight's
            // list of objects disabled with its sniper UI.
            var disable = new List<GameObject>(sight.DisableWhenSniperUi);
            foreach (var filter in visual.GetComponentsInChildren<MeshFilter>(true))
                if (filter.GetComponentInParent<Attachment>(true) == null) disable.Add(filter.gameObject);
            WeaponPack.Write(sight, "_disableWhenSniperUi", disable.ToArray());
        }

        var light = WeaponPack.Read<LaserSight>(attachments, "_laserSight");
        if (light != null)
        {
            Transform line = null;
            // The LaserLine child carries the forward alignment; fall back
            // to the barrel's fire point when it is missing.
            foreach (var child in light.GetComponentsInChildren<Transform>(true))
                if (child.name == "LaserLine") { line = child; break; }
            MoveToSocket(light.transform, underbarrelSocket, line == null ? forwardBasis : line.rotation);
            // A laser with no enabled mesh keeps its new rotation but is not shifted; as this is
            // the last step, nothing else is skipped.
            if (!MeshBounds(light.transform, underbarrelSocket, out var bounds)) return;
            // Centred in x and z, with the mesh top on the socket plane so the laser hangs below
            // the socket.
            light.transform.position += underbarrelSocket.TransformVector(new Vector3(
                -bounds.center.x, -bounds.max.y, -bounds.center.z));
        }
    }

    static void MoveToSocket(Transform attachment, Transform socket, Quaternion forwardBasis)
    {
        // The world rotation is computed before reparenting: the turn that takes forwardBasis onto
        // the socket, applied to the attachment, which keeps its pose relative to the fire-point
        // frame. The world position is unchanged; callers translate it afterwards.
        var rotation = socket.rotation * Quaternion.Inverse(forwardBasis) * attachment.rotation;
        attachment.SetParent(socket, true);
        attachment.rotation = rotation;
    }

    /// <summary>
    /// Returns an axis-aligned box in space's local coordinates covering all eight corners of each
    /// counted mesh's bounds; under rotation it can be looser than the mesh. Meshes with no
    /// renderer or a disabled one, such as muzzles hidden by ReplaceMuzzles, are skipped. With none
    /// left it returns false and default bounds.
    /// </summary>
    static bool MeshBounds(Transform root, Transform space, out Bounds bounds)
    {
        bounds = default;
        var found = false;
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null) continue;
            var renderer = filter.GetComponent<Renderer>();
            if (renderer == null || !renderer.enabled) continue;
            var source = filter.sharedMesh.bounds;
            for (var corner = 0; corner < 8; corner++)
            {
                // Each bit picks one axis sign: corner 5, binary 101, gives +x, -y, +z.
                var point = source.center + Vector3.Scale(source.extents, new Vector3(
                    (corner & 1) == 0 ? -1 : 1,
                    (corner & 2) == 0 ? -1 : 1,
                    (corner & 4) == 0 ? -1 : 1));
                point = space.InverseTransformPoint(filter.transform.TransformPoint(point));
                if (!found)
                {
                    bounds = new Bounds(point, Vector3.zero);
                    found = true;
                }
                else bounds.Encapsulate(point);
            }
        }
        return found;
    }
}
