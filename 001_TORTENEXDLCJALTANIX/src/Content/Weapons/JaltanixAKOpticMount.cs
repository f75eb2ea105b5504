/*
 * Places an optic on the AK's receiver cover and builds a mounting bed under it. Aim finds the
 * point the eye looks through, and Fit needs that point: it measures the optic's visible mesh and
 * the receiver cover's vertices in the weapon visual's local space, moves the sight so its base
 * sits on the cover at a fore-aft station, and rewrites the sight's stored ADS offset. Fit then
 * calls Bed, which makes, rebuilds or reuses a bed mesh parented to the sight and registers it
 * with the weapon's renderer list. Red dots without the holographic marker take their eye position
 * from a matching sight on a reference weapon. Each missing part it checks for throws
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Weapons;
internal static class JaltanixAKOpticMount
{
    /// <summary>
    /// Bed objects are found by this name, and BoundsOf skips meshes with it so an earlier bed
    /// never widens the optic's footprint.
    /// </summary>
    private const string BedName = "AK optic mounting bed";
    /// <summary>
    /// Fit centres the bed at half this height, 0.003 above the cover, so the bed's top lies at
    /// cover height plus 0.006.
    /// </summary>
    private const float BedThickness = 0.006f;
    /// <summary>
    /// Subtracted from the seat height so the optic's base sinks 0.0003 into the bed top instead of
    /// floating above it.
    /// </summary>
    private const float SeatingOverlap = 0.0003f;
    /// <summary>
    /// Created on first use and shared by every bed built afterwards.
    /// </summary>
    private static Material bedMaterial;
    /// <summary>
    /// Scoped sights aim through SniperUiPos. Red dots get a child named JaltanixOpticAimPoint on their
    /// dot canvas, created once and re-centred on every call.
    /// </summary>
    internal static Transform Aim(Sight sight)
    {
        if (sight.SniperUiPos) return sight.SniperUiPos;
        // The pattern rejects both sights that are not red dots and destroyed Unity objects, which
        // a plain null test would let through.
        if (sight as RedDotSight is not { } dot || !dot)
            throw new InvalidOperationException("AK optic has no aim target: " + sight.name);
        RectTransform canvas = WeaponPack.Read<RectTransform>(dot, "_redDotCanvas");
        Transform aim = canvas.Find("JaltanixOpticAimPoint");
        if (!aim) { aim = new GameObject("JaltanixOpticAimPoint").transform; aim.SetParent(canvas, false); }
        // rect.center is in the canvas's local space, so the aim point lands on the dot's visual
        // centre even when the rect's pivot is off-centre.
        aim.localPosition = canvas.rect.center;
        return aim;
    }
    internal static void Fit(Weapon weapon, Transform visual, Sight sight, Transform aim)
    {
        // The station and cover footprint numbers below fit only this receiver.
        if (weapon.ID != JaltanixAKShop.ItemId) throw new InvalidOperationException("AK optic profile used on another weapon");
        // LookRotation takes forward then up, so the sight's forward follows the visual's down
        // axis and its up follows the visual's forward axis.
        sight.transform.rotation = Quaternion.LookRotation(-visual.up, visual.forward);
        if (!visual.Find("RearIron")) throw new InvalidOperationException("AK rear-sight station missing");
        bool nativeDot = sight is RedDotSight && !sight.GetComponent<JaltanixHolographicMarker>();
        bool holographic = sight.GetComponent<JaltanixHolographicMarker>();
        Bounds bounds;
        // The unit's feet are the truthful contact patch.
        Transform sourceFoot = sight.GetComponent<JaltanixHolographicMarker>()
            ? FindPart(sight.transform, "Rail foot")
            : sight.transform;
        // Only enabled renderers count, so hidden meshes under the optic cannot push the base down
        // or sideways.
        if (!BoundsOf(sourceFoot, visual, true, out bounds))
            throw new InvalidOperationException("AK optic base missing: " + sight.name);
        // Seat the mesh, not the component origin. Some attachment meshes are
        // authored far above their object position.
        Vector3 aimLocal = visual.InverseTransformPoint(aim.position);
        Vector3 nativeDotEye = nativeDot ? NativeRedDotEye(sight) : Vector3.zero;
        float station = 0.0925f;
        if (nativeDot)
        {
            // The target is the reference eye depth minus this sight's own ADS depth, turned into
            // a world point on the sway transform.
            Vector3 desiredView = weapon.SwayTransform.TransformPoint(new Vector3(0f, 0f, nativeDotEye.z - sight.AdsPos.z));
            // The later move puts bounds.center.z at station, which leaves the aim at station +
            // (aimLocal.z - bounds.center.z); subtracting that gap makes the aim land exactly on
            // the desired view depth.
            station = visual.InverseTransformPoint(desiredView).z - (aimLocal.z - bounds.center.z);
        }
        // The height is taken at the final station, so a red dot moved fore or aft is seated on
        // the cover height found there.
        float relief = CoverHeight(visual, station);
        // Sit on the receiver's rear cover, without deforming the receiver.
        Vector3 localTarget = new(0f, relief + BedThickness
            + (holographic ? 0.013f : 0f) - SeatingOverlap, station);
        // The holographic unit seats on its rail seat transform; other optics seat on the lowest
        // point of their measured mesh.
        float supportY = holographic
            ? visual.InverseTransformPoint(JaltanixHolographic.RailSeat(sight).position).y
            : bounds.min.y;
        // The offset is built in visual space and converted with TransformVector, so the aim
        // reaches the centreline x = 0, the support reaches the target height, and the mesh centre
        // reaches the station. With relief 0.05 a plain optic's base lands at 0.0557, and a
        // holographic one at 0.0687.
        sight.transform.position += visual.TransformVector(new Vector3(
            localTarget.x - aimLocal.x,
            localTarget.y - supportY,
            localTarget.z - bounds.center.z));
        if (sight is RedDotSight)
        {
            // Red dots then have their root moved onto the aim point while every child is shifted
            // back by the same amount, so the visible optic stays put and only the origin moves.
            Vector3 eyeCorrection = aim.position - sight.transform.position;
            sight.transform.position += eyeCorrection;
            foreach (Transform child in sight.transform) child.position -= eyeCorrection;
        }
        // Native aim-down-sights interpolates from stored ADS positions. Keep
        // its target authored and keep the sight attached during aiming.
        Vector3 aimForAds = weapon.SwayTransform.InverseTransformPoint(aim.position);
        // The new offset is the eye point minus the aim point in sway space, so the aim plus the
        // offset reproduces the reference eye in x and y. Without a native reference the eye is
        // zero and the offset is just the negated aim. Depth keeps the authored value.
        WeaponPack.Write(sight, "_adsPos", new Vector3(
            nativeDotEye.x - aimForAds.x,
            nativeDotEye.y - aimForAds.y,
            sight.AdsPos.z));
        // The bed is the receiver's cover, not a universal mounting box. Keep
        // it long enough to carry both optics, and thick enough that the red
        // dot itself remains attached to its hood below.
        Bed(weapon, visual, sight, new Vector3(0f, relief + 0.003f, station), nativeDot);
    }
    private static Vector3 NativeRedDotEye(Sight sight)
    {
        // The reference is the weapon of spawnable 54; its sight list supplies the native red dot
        // that matches this sight's Info.
        var reference = GameInfo.GetSpawnable(54).GetComponent<Weapon>();
        foreach (var candidate in WeaponPack.Read<List<Sight>>(reference.Attachments, "_sights"))
        {
            if (candidate is not RedDotSight || candidate.Info != sight.Info) continue;
            RectTransform canvas = WeaponPack.Read<RectTransform>(candidate, "_redDotCanvas");
            // The eye is that sight's dot-canvas centre in the reference sway space plus its
            // stored ADS offset.
            return reference.SwayTransform.InverseTransformPoint(
                canvas.TransformPoint(canvas.rect.center)) + candidate.AdsPos;
        }
        throw new InvalidOperationException("AK native red-dot reference missing");
    }
    private static Transform FindPart(Transform root, string name)
    {
        // Inactive children are searched too, and the first part with a matching name wins.
        foreach (Transform part in root.GetComponentsInChildren<Transform>(true))
            if (part.name == name) return part;
        throw new InvalidOperationException("AK holographic foot missing");
    }
    private static float CoverHeight(Transform visual, float station)
    {
        // The collider may describe the whole receiver. A rear iron must not
        // inherit the grenade launcher or a tactical rail. Read the actual
        // cover along the mount's footprint, not a broad patch
        // of receiver that happens to be nearby.
        var receiver = visual.Find("Body").GetComponent<MeshFilter>();
        if (!receiver || !receiver.sharedMesh || !receiver.sharedMesh.isReadable)
            throw new InvalidOperationException("AK authored cover geometry unavailable");
        // Stays negative infinity until some vertex falls inside the footprint, which is how an
        // empty patch is detected after the loop.
        float high = float.NegativeInfinity;
        foreach (var vertex in receiver.sharedMesh.vertices)
        {
            Vector3 point = visual.InverseTransformPoint(
                receiver.transform.TransformPoint(vertex));
            // The footprint is 0.07 wide across the centreline and 0.045 long around the station,
            // and the highest cover vertex inside it is returned.
            if (Mathf.Abs(point.x) <= 0.035f
                && Mathf.Abs(point.z - station) <= 0.0225f)
                high = Mathf.Max(high, point.y);
        }
        if (float.IsNegativeInfinity(high))
            throw new InvalidOperationException("AK cover support missing at rear sight");
        return high;
    }
    private static bool BoundsOf(Transform root, Transform space, bool visibleOnly, out Bounds bounds)
    {
        bounds = default; bool first = true;
        // A destroyed or null root yields no bounds, which Fit turns into an exception.
        if (!root) return false;
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            var renderer = filter.GetComponent<Renderer>(); var mesh = filter.sharedMesh;
            // Meshes with no renderer, no vertices, the bed's name, or a disabled renderer when
            // visibleOnly is set are skipped.
            if (!renderer || !mesh || mesh.vertexCount == 0 || filter.name == BedName
                || (visibleOnly && !renderer.enabled)) continue;
            // Readable meshes give exact vertices. Unreadable ones fall back to the eight corners
            // of their local bounds box.
            if (mesh.isReadable)
                foreach (var vertex in mesh.vertices)
                    Include(space.InverseTransformPoint(filter.transform.TransformPoint(vertex)), ref bounds, ref first);
            else for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z; i = 5 (binary 101) gives
                    // the corner (+x, -y, +z).
                    Vector3 vertex = mesh.bounds.center + Vector3.Scale(mesh.bounds.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Include(space.InverseTransformPoint(filter.transform.TransformPoint(vertex)), ref bounds, ref first);
                }
        }
        // False when no mesh contributed a point.
        return !first;
    }
    private static void Include(Vector3 point, ref Bounds bounds, ref bool first)
    {
        // The first point starts a zero-size box, so the default Bounds at the origin is never
        // folded into the result.
        if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
        else bounds.Encapsulate(point);
    }
    private static void Bed(Weapon weapon, Transform visual, Sight sight, Vector3 centre, bool nativeDot)
    {
        // Holographic optics always have their bed rebuilt here before the shared placement below.
        if (sight.GetComponent<JaltanixHolographicMarker>())
        {
            // The HCI attachment mesh and foot are the authored hardware. Move
            // the pair together as one relief-cut mounting component.
            Transform part = sight.transform.Find(BedName);
            // The authored part is moved into the visual with an identity local transform, so the
            // new shape is applied in visual space.
            if (part) { part.SetParent(visual, false); part.localPosition = Vector3.zero;
                part.localRotation = Quaternion.identity; part.localScale = Vector3.one; }
            JaltanixWeaponPolish.Shape shape = new();
            shape.Loft(0, JaltanixWeaponPolish.S(-.05f, 0, .03f, .0039f),
                JaltanixWeaponPolish.S(-.042f, 0, .04f, BedThickness),
                JaltanixWeaponPolish.S(.042f, 0, .04f, BedThickness),
                JaltanixWeaponPolish.S(.05f, 0, .03f, .0039f));
            // Sit on the receiver cover, closing the void around the rear
            // sight while preserving a countersink around the body.
            shape.Loft(0, JaltanixWeaponPolish.S(-.046f, .0085f, .0294f, BedThickness + .005f),
                JaltanixWeaponPolish.S(.046f, .0085f, .0294f, BedThickness + .005f));
            // x steps through -0.04, -0.022, -0.004, 0.014 and 0.032, making five strips each
            // 0.009 wide.
            for (float x = -.04f; x < .045f; x += .018f)
                shape.Loft(1, JaltanixWeaponPolish.S(x, .014f, .0367f, .004f), JaltanixWeaponPolish.S(x + .009f, .014f, .0367f, .004f));
            shape.Apply(visual, BedName, 0f);
            Transform split = visual.Find(BedName);
            if (!split.GetComponent<JaltanixAttachmentPresentationMarker>())
                split.gameObject.AddComponent<JaltanixAttachmentPresentationMarker>();
            // Reparenting keeps the world pose, so the split bed then travels with the sight.
            split.SetParent(sight.transform, true);
        }
        // Both the built bed and an authored one that is rebuilt take this material.
        if (!bedMaterial) bedMaterial = JaltanixHolographic.Matte("JALTANIX AK optic mounting steel",
            new Color(.12f, .15f, .17f, 1f));
        Transform bed = sight.transform.Find(BedName);
        if (!bed)
        {
            // Only the box path uses the length: 0.10 for red dots and 0.26 for other optics.
            float localLength = sight is RedDotSight ? .10f : .26f;
            if (nativeDot)
            {
                // The native OKP-7 base is retained. Close the receiver cover
                // around its exact footprint; do not lay the collar down like
                // a roof over the hood.
                JaltanixWeaponPolish.Shape shape = new();
                shape.Loft(0, JaltanixWeaponPolish.S(-.05f, 0, .038f, .0039f),
                    JaltanixWeaponPolish.S(-.042f, 0, .047f, BedThickness),
                    JaltanixWeaponPolish.S(.042f, 0, .047f, BedThickness),
                    JaltanixWeaponPolish.S(.05f, 0, .038f, .0039f));
                shape.Loft(0, JaltanixWeaponPolish.S(-.046f, .008f, .040f, BedThickness + .006f),
                    JaltanixWeaponPolish.S(.046f, .008f, .040f, BedThickness + .006f));
                for (float x = -.04f; x < .045f; x += .018f)
                    shape.Loft(1, JaltanixWeaponPolish.S(x, .014f, .044f, .004f),
                        JaltanixWeaponPolish.S(x + .009f, .014f, .044f, .004f));
                shape.Apply(visual, BedName, 0f);
            }
            else JaltanixAttachmentGeometry.Box(visual, BedName, centre,
                new Vector3(0.06f, BedThickness, localLength), 0.002f, bedMaterial, sight.gameObject.layer);
            bed = visual.Find(BedName);
            // The marker is added only to newly built beds; an existing bed found under the sight
            // already has one.
            bed.gameObject.AddComponent<JaltanixAttachmentPresentationMarker>();
        }
        else if (!nativeDot && !sight.GetComponent<JaltanixHolographicMarker>()
            && bed.GetComponent<MeshFilter>().sharedMesh.name.StartsWith("JALTANIX 20261006 authored "))
        {
            // Existing plain beds whose mesh name starts with the prefix checked above are reset
            // in the visual, rebuilt as a flat loft, and given the shared material.
            bed.SetParent(visual, false);
            bed.localPosition = Vector3.zero; bed.localRotation = Quaternion.identity;
            bed.localScale = Vector3.one;
            JaltanixWeaponPolish.Shape shape = new();
            shape.Loft(0, JaltanixWeaponPolish.S(-.05f, 0, .06f, BedThickness),
                JaltanixWeaponPolish.S(.05f, 0, .06f, BedThickness));
            shape.Apply(visual, BedName, 0f);
            bed.GetComponent<Renderer>().sharedMaterial = bedMaterial;
        }
        // The bed is positioned in the receiver's frame at the centre Fit passes, cover height
        // plus 0.003 at the station, then reparented to the sight keeping that world pose.
        bed.SetParent(visual, false);
        bed.localPosition = centre; bed.localRotation = Quaternion.identity; bed.localScale = Vector3.one;
        bed.SetParent(sight.transform, true);
        Renderer renderer = bed.GetComponent<Renderer>(); renderer.enabled = true;
        // The weapon's renderer list is copied and written back only when the bed's renderer is
        // new, so repeated fitting adds no duplicates.
        var renderers = new List<Renderer>(WeaponPack.Read<List<Renderer>>(weapon, "_renderers"));
        if (!renderers.Contains(renderer)) { renderers.Add(renderer); WeaponPack.Write(weapon, "_renderers", renderers); }
        // The bed joins the objects hidden while the scope overlay is shown, again only once.
        var disabled = new List<GameObject>(sight.DisableWhenSniperUi);
        if (!disabled.Contains(bed.gameObject))
        {
            disabled.Add(bed.gameObject);
            WeaponPack.Write(sight, "_disableWhenSniperUi", disabled.ToArray());
        }
    }
}
