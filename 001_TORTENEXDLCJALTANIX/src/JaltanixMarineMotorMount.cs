/*
 * Adds a spin pivot under a motor model's propeller, then orients and places the model on a thrust
 * transform. Prepare must run first, because Align needs the pivot it returns.
 */
using System;
using UnityEngine;

public static class JaltanixMarineMotorMount
{
    public static Transform Prepare(Transform model)
    {
        var propeller = model.Find("Propeller");
        if (!propeller)
            throw new InvalidOperationException("Missing motor visual propeller");
        var spinTransform = new GameObject("Visual-only native X-axis spin").transform;
        spinTransform.SetParent(model, false);
        spinTransform.localPosition = propeller.localPosition;
        // Rotating 90° about Y lays the pivot's local X along the model's forward axis, so a spin
        // about the pivot's X turns the propeller about that axis.
        spinTransform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        // Passing true keeps the propeller's world pose while it moves under the pivot.
        propeller.SetParent(spinTransform, true);
        return spinTransform;
    }

    public static void Align(
        Transform model,
        Transform spin,
        Transform nativeThrust,
        Transform boatFrame)
    {
        if (!model || !spin || !nativeThrust || !boatFrame) return;
        model.rotation = Quaternion.LookRotation(-nativeThrust.right, boatFrame.up);
        var parent = model.parent;
        var ls = parent ? parent.lossyScale : Vector3.one;
        // Inverting the parent's lossy scale gives the model unit world scale, e.g. a lossy X of 2
        // gives a local X of 0.5. The 0.0001 floor prevents division by zero.
        model.localScale = new Vector3(
            1f / Mathf.Max(0.0001f, Mathf.Abs(ls.x)),
            1f / Mathf.Max(0.0001f, Mathf.Abs(ls.y)),
            1f / Mathf.Max(0.0001f, Mathf.Abs(ls.z)));
        // This shift runs last so it uses the pivot's rotated, rescaled position and lands the
        // pivot exactly on the thrust point.
        model.position += nativeThrust.position - spin.position;
    }
}
