/*
 * Builds a procedural set of cube plates under the host object to show a second armor tier, tinted
 * with two dark and bright copies of its renderer's material. Apply takes the current tier: the
 * first call with tier 2 or more builds the plates, and every call after that only shows or hides
 * them. OnDestroy frees the two copied materials.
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
internal sealed class LuminousArmorVisual : MonoBehaviour {
    private GameObject reinforcement;
    private Material plate;
    private Material trim;
    internal void Apply(int tier) {
        // The group is built only the first time a tier of 2 or more arrives, because
        // reinforcement stays set afterwards; a later call with tier 1 just hides it at the end.
        if (tier >= 2 && !reinforcement) {
            reinforcement = new GameObject("Level II deep-sea reinforcement");
            reinforcement.transform.SetParent(transform, false);
            Renderer renderer = GetComponentInChildren<Renderer>();
            if (!renderer || !renderer.sharedMaterial) return;
            plate = new Material(renderer.sharedMaterial);
            trim = new Material(renderer.sharedMaterial);
            // Sets whichever of the three common colour property names the shader exposes, so the
            // tint works across shaders that name the colour differently.
            foreach (string colour in new[] { "_Tint", "_BaseColor", "_Color" }) {
                if (plate.HasProperty(colour)) plate.SetColor(colour, new Color(.035f, .12f, .17f));
                if (trim.HasProperty(colour)) trim.SetColor(colour, new Color(.05f, .64f, .72f));
            }
            Piece(new Vector3(0f, .03f, .275f), new Vector3(.5f, .4f, .055f), plate);
            // Mirrored pairs: side flips the x offset, so each piece in this loop appears once on
            // the left and once on the right.
            foreach (int side in new[] { -1, 1 }) {
                Piece(new Vector3(side * .28f, .12f, .05f), new Vector3(.065f, .32f, .3f), plate);
                Piece(new Vector3(side * .18f, .25f, .1f), new Vector3(.12f, .055f, .32f), plate);
                Piece(new Vector3(side * .21f, .02f, .308f), new Vector3(.025f, .29f, .009f), trim);
            }
        }
        if (reinforcement) reinforcement.SetActive(tier >= 2);
    }
    private void Piece(Vector3 p, Vector3 size, Material material) {
        GameObject mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
        mesh.name = "Reinforcement plate";
        // The collider is removed so the decorative plates add no physics contact to the armor.
        Destroy(mesh.GetComponent<Collider>());
        mesh.transform.SetParent(reinforcement.transform, false);
        mesh.transform.localPosition = p;
        mesh.transform.localScale = size;
        // Uses sharedMaterial, so all plates reuse the two copies instead of each creating its own
        // material instance.
        mesh.GetComponent<Renderer>().sharedMaterial = material;
        // Matching the parent's layer keeps the plates under the same camera and culling masks as
        // the armor.
        mesh.layer = gameObject.layer;
    }
    /// <summary>
    /// Only plate and trim are created with new Material, so they need explicit destruction; the
    /// plate objects go with the hierarchy.
    /// </summary>
    private void OnDestroy() {
        if (plate) Destroy(plate);
        if (trim) Destroy(trim);
    }
}
}
