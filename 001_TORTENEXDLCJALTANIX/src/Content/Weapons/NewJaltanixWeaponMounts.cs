/*
 * Fits a weapon's visual model onto the game's existing sight and barrel attachment objects,
 * changing their private fields through WeaponPack.Read and Write. Bind hides the first sight and
 * the stock barrel meshes, moves fire points and new muzzle meshes onto sockets of the visual,
 * registers their renderers, then calls Optics. Optics seats each sight after the first on the
 * SightSocket, lines its aim point up with an eye position and sets aim-down-sights offsets and
 * damping. NativeDotMesh and BoundsOf give the geometry that seating measures against, and both
 * throw when it is absent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
    internal static class NewJaltanixWeaponMounts
    {
        internal static void Bind(Weapon w, Transform visual, AssetBundle assets)
        {
            // Sight 0 is hidden and only gets an offset: the SightLine point, in sway space, is
            // negated in x and y so that aiming brings it onto the view axis, while z keeps the
            // sight's own AdsPos.
            List<Sight> sights = WeaponPack.Read<List<Sight>>(w.Attachments, "_sights");
            foreach (Renderer r in sights[0].GetComponentsInChildren<Renderer>(true))
                r.enabled = false;
            Vector3 sightLine = w.SwayTransform.InverseTransformPoint(visual.Find("SightLine").position);
            WeaponPack.Write(sights[0], "_adsPos", new Vector3(-sightLine.x, -sightLine.y, sights[0].AdsPos.z));

            Transform muzzle = visual.Find("MuzzleSocket");
            // A copy, so that clone renderers can be appended and the whole list written back
            // after the loop.
            List<Renderer> renderers = new List<Renderer>(WeaponPack.Read<List<Renderer>>(w, "_renderers"));
            Material body = visual.Find("Body").GetComponent<Renderer>().sharedMaterial;
            foreach (BarrelAttachment b in WeaponPack.Read<List<BarrelAttachment>>(w.Attachments, "_barrelAttachments"))
            {
                foreach (MeshRenderer mr in b.GetComponentsInChildren<MeshRenderer>(true)) mr.enabled = false;
                // The fire point sits on the muzzle socket with an identity local pose even when
                // no device is fitted; a fitted device later moves it out to the clone's Exit.
                Transform original = b.FirePoint; original.SetParent(muzzle, false);
                original.localPosition = Vector3.zero; original.localRotation = Quaternion.identity; original.localScale = Vector3.one;
                b.transform.SetParent(visual, true);
                if (b.Info != null)
                {
                    // Any Info other than the loaded Suppressor asset counts as a compensator; the
                    // asset name is the pack entry's Name followed by that word.
                    string device = b.Info == Resources.Load<AttachmentInfo>("attachments/Suppressor") ? "Suppressor" : "Compensator";
                    string asset = NewJaltanixWeaponPack.Get(w.ID).Name + device;
                    GameObject clone = w.ID == 245
                        ? BuildNewJaltanixWeapons.CreateAbyssMuzzle(device, body)
                        : UnityEngine.Object.Instantiate(assets.LoadAsset<GameObject>(asset));
                    Transform mount = visual.Find("BarrelAttachmentSocket");
                    // The first parenting keeps local values, so the clone lands at the socket (or
                    // the muzzle if the visual has none) in its prefab pose; the second keeps that
                    // world pose under the attachment.
                    clone.transform.SetParent(mount ? mount : muzzle, false);
                    clone.transform.SetParent(b.transform, true);
                    Transform exit = clone.transform.Find("Exit");
                    // For ID 244 the exit moves along the clone's local forward: 0.21 for a
                    // suppressor, 0.092 for a compensator.
                    if (w.ID == 244)
                        exit.localPosition = Vector3.forward * (device == "Suppressor" ? 0.21f : 0.092f);
                    original.position = exit.position;
                    foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
                    {
                        // Clone renderers take the layer of the first renderer found under the
                        // visual.
                        r.gameObject.layer = visual.GetComponentInChildren<Renderer>(true).gameObject.layer;
                        renderers.Add(r);
                    }
                }
                // Runs for every barrel attachment, including those without Info.
                JaltanixMuzzleEffects.Bind(w, b, renderers, null);
            }
            WeaponPack.Write(w, "_renderers", renderers);
            Optics(w, visual);
        }


        internal static void Optics(Weapon w, Transform visual)
        {
            Transform foot = visual.Find("SightSocket");
            List<Sight> sights = WeaponPack.Read<List<Sight>>(w.Attachments, "_sights");
            for (int index = 0; index < sights.Count; index++)
            {
                Sight s = sights[index];
                // Damping is set on every sight, sight 0 included: 0.17 for ID 243, 0.3 for ID
                // 245, 0.25 otherwise.
                WeaponPack.Write(s, "_adsSpeedDamping", w.ID == 243 ? 0.17f : w.ID == 245 ? 0.3f : 0.25f);
                if (index == 0) continue;
                Transform aim = JaltanixAKOpticMount.Aim(s); s.transform.SetParent(visual, true);
                // Points the sight's forward along the visual's down axis and its up along the
                // visual's forward.
                s.transform.rotation = Quaternion.LookRotation(-visual.up, visual.forward);
                Transform seat = s.transform; if (s.GetComponent<JaltanixHolographicMarker>())
                    foreach (Transform part in s.GetComponentsInChildren<Transform>(true))
                        if (part.name == "Rail foot") { seat = part; break; }
                Bounds align = BoundsOf(seat, visual);
                Vector3 localAim = visual.InverseTransformPoint(aim.position), localFoot = visual.InverseTransformPoint(foot.position);
                Vector3 nativeEye = Vector3.zero;
                if (s is RedDotSight && !s.GetComponent<JaltanixHolographicMarker>())
                {
                    // The stock Assault Rifle prefab gives the reference eye: the centre of the
                    // matching red dot's canvas in that rifle's sway space, plus its AdsPos. If no
                    // stock sight shares this Info, nativeEye stays zero.
                    Weapon reference = Resources.Load<GameObject>("Items/Purchasable/Assault Rifle").GetComponent<Weapon>();
                    foreach (Sight native in WeaponPack.Read<List<Sight>>(reference.Attachments, "_sights"))
                    {
                        if (native is RedDotSight && native.Info == s.Info)
                        {
                            RectTransform canvas = WeaponPack.Read<RectTransform>(native, "_redDotCanvas");
                            nativeEye = reference.SwayTransform.InverseTransformPoint(canvas.TransformPoint(canvas.rect.center)) + native.AdsPos;
                            break;
                        }
                    }
                    Vector3 eyePlane = w.SwayTransform.TransformPoint(new Vector3(0f, 0f, nativeEye.z - s.AdsPos.z));
                    // The z shift applied below is localFoot.z minus align.center.z, which here
                    // reduces to the eye plane's z minus localAim.z. So if the aim is at 0.30 and
                    // the plane at 0.25, the sight moves by -0.05.
                    localFoot.z = visual.InverseTransformPoint(eyePlane).z - (localAim.z - align.center.z);
                }
                // The rail height is the bottom of the bounds, a RailSeat point for holographic
                // sights, or a fixed point on the stock dot mesh for other red dots.
                float rail = align.min.y;
                if (s.GetComponent<JaltanixHolographicMarker>()) rail = visual.InverseTransformPoint(JaltanixHolographic.RailSeat(s).position).y;
                if (s is RedDotSight && !s.GetComponent<JaltanixHolographicMarker>())
                {
                    Transform dot = NativeDotMesh(s);
                    rail = visual.InverseTransformPoint(dot.TransformPoint(new Vector3(0.00015f, -1.32687f, 1.025f))).y;
                }
                // Moves the aim point onto the foot in x, sets the rail 0.0002 below the foot in
                // y, and in z either centres the bounds on the foot or takes the eye-plane shift.
                s.transform.position += visual.TransformVector(new Vector3(localFoot.x - localAim.x, localFoot.y - rail - 0.0002f, localFoot.z - align.center.z));
                if (s is RedDotSight)
                {
                    // Moves the root onto the aim point and shifts each direct child back by the
                    // same amount, so the meshes keep their world positions.
                    Vector3 correction = aim.position - s.transform.position; s.transform.position += correction;
                    foreach (Transform moved in s.transform) moved.position -= correction;
                }
                Vector3 eye = w.SwayTransform.InverseTransformPoint(aim.position);
                // The x and y offset is the reference eye minus this aim point; for sights without
                // a nativeEye it is just the negated aim point, as for sight 0.
                WeaponPack.Write(s, "_adsPos", new Vector3(nativeEye.x - eye.x, nativeEye.y - eye.y, s.AdsPos.z));
                if (w.ID == 244) s.transform.SetParent(visual.Find("FeedCover"), true);
                // Every mesh object under the visual joins the sight's sniper-UI list, skipping
                // entries already present.
                List<GameObject> sniperGear = new List<GameObject>(s.DisableWhenSniperUi);
                foreach (MeshFilter meshFilter in visual.GetComponentsInChildren<MeshFilter>(true))
                    if (!sniperGear.Contains(meshFilter.gameObject)) sniperGear.Add(meshFilter.gameObject);
                WeaponPack.Write(s, "_disableWhenSniperUi", sniperGear.ToArray());
            }
        }

        /// <summary>
        /// Returns the first mesh named AssaultRifleRedRot and throws if none exists; Optics reads
        /// a fixed local point on it as the rail height.
        /// </summary>
        internal static Transform NativeDotMesh(Sight sight)
        {
            foreach (MeshFilter meshFilter in sight.GetComponentsInChildren<MeshFilter>(true))
                if (meshFilter.sharedMesh && meshFilter.sharedMesh.name == "AssaultRifleRedRot")
                    return meshFilter.transform;
            throw new InvalidOperationException("Native Red Dot clamp mesh missing: " + sight.name);
        }

        private static Bounds BoundsOf(Transform root, Transform space)
        {
            Bounds result = default(Bounds); bool first = true;
            // Only meshes with an enabled renderer count, so the hidden stock meshes do not widen
            // the bounds.
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                Renderer r = mf.GetComponent<Renderer>();
                if (!r || !r.enabled || !mf.sharedMesh) continue;
                Bounds b = mf.sharedMesh.bounds;
                // Each of the 8 corners takes its sign per axis from a bit of i: i = 5 gives (+x,
                // -y, +z). The corners are then moved into the space transform's coordinates.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 local = space.InverseTransformPoint(mf.transform.TransformPoint(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                    if (first) { result = new Bounds(local, Vector3.zero); first = false; } else result.Encapsulate(local);
                }
            }
            if (first) throw new InvalidOperationException("Optic seating geometry absent: " + root.name);
            return result;
        }
    }
}
