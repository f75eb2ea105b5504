/*
 * Builds weapon and attachment visuals out of simple solids and writes each finished mesh into a
 * named child transform. Shape collects vertices, triangles and four UV channels. Every helper
 * (Loft, Profile, Tube, Path, Pin, Rail, Window) reduces to Face calls. Weapon picks a per-id body
 * builder, then always builds the iron sights and removes the mesh components from a "Barrel"
 * child. Holo and Foregrip first destroy existing renderers under their root, then add their own
 * meshes. Apply maps the collected points from the visual's space into the target child's local
 * space and assigns the shared Finish material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons;

// Continuous authored surface patches.
internal static class JaltanixWeaponPolish
{
    /// <summary>
    /// Every Apply call assigns this one material, so colour differences come only from the UVs
    /// that Face writes.
    /// </summary>
    internal static Material Finish => JaltanixWeaponSurfaces.Finish;

    /// <summary>
    /// Packs a Loft station. x is the position along z, y is the vertical centre, and z and w are
    /// the cross-section width and height. For example, S(0.1f, 0.02f, 0.06f, 0.04f) gives a
    /// section 0.06 wide and 0.04 tall, centred at y 0.02, at z 0.1.
    /// </summary>
    internal static Vector4 S(float z, float y, float width, float height) => new(z, y, width, height);
    /// <summary>
    /// Profile points are given as (z, y); Profile swaps them back so P.x becomes the mesh z and
    /// P.y stays the height.
    /// </summary>
    static Vector2 P(float z, float y) => new(z, y);

    /// <summary>
    /// Draws a trigger guard as one chain of solid tubes in the x = 0 plane. The width argument is
    /// used as the tube radius. The chain starts at top, rear, drops to bottom, runs forward and
    /// climbs back to top just short of front.
    /// </summary>
    static void Guard(Shape b, float rear, float front, float top, float bottom, float width)
    {
        // The 0.012 and 0.013 offsets cut the two lower corners at an angle, so the guard has no
        // square bends.
        b.Path(0, width,
            new Vector3(0f, top, rear),
            new Vector3(0f, bottom + 0.012f, rear - 0.004f),
            new Vector3(0f, bottom, rear + 0.013f),
            new Vector3(0f, bottom, front - 0.012f),
            new Vector3(0f, bottom + 0.013f, front),
            new Vector3(0f, top, front - 0.003f));
    }

    /// <summary>
    /// Builds a grip centred on z: a solid outline, a thin panel on each side, five slanted grooves
    /// and a pin per side. The wood flag only swaps the colour indices (3/5/4 against 8/0/6).
    /// </summary>
    static void Grip(Shape b, float z, float top, float bottom, float width, bool wood)
    {
        int color = wood ? 3 : 8;
        // Six-point outline extruded across the full width with a 0.006 bevel, centred at x = 0.
        b.Profile(color, width, 0.006f, 0f, P(z - 0.025f, top), P(z + 0.021f, top - 0.012f),
            P(z + 0.004f, bottom + 0.017f), P(z - 0.01f, bottom), P(z - 0.05f, bottom + 0.012f), P(z - 0.051f, bottom + 0.03f));
        foreach (int side in new[] { -1, 1 })
        {
            // The panel centre sits 0.0004 beyond the body's half width, so the 0.003-thick panel
            // stands proud of the side face on each side.
            b.Profile(wood ? 5 : 0, 0.003f, 0.001f, side * (width * 0.5f + 0.0004f),
                P(z - 0.023f, top - 0.024f), P(z + 0.009f, top - 0.027f), P(z - 0.004f, bottom + 0.023f), P(z - 0.035f, bottom + 0.024f));
            for (int row = 0; row < 5; row++)
            {
                // Rows run 0.013 apart, starting 0.035 below top. With five rows, the last one
                // lies 0.087 below top.
                float y = top - 0.035f - row * 0.013f;
                // Deeper rows shift further toward negative z. Row 0 moves 0.035 × 0.22 = 0.0077,
                // and row 4 moves 0.087 × 0.22 ≈ 0.019, so the grooves follow the slant of the
                // outline.
                float curve = (top - y) * 0.22f;
                b.Path(wood ? 4 : 6, 0.0012f,
                    new Vector3(side * (width * 0.5f + 0.002f), y, z - 0.024f - curve),
                    new Vector3(side * (width * 0.5f + 0.002f), y - 0.003f, z + 0.008f - curve));
            }
            // One pin per side, 0.042 above bottom and 0.02 behind z, just outside the panel face.
            b.Pin(side * (width * 0.5f + 0.002f), bottom + 0.042f, z - 0.02f, 0.003f);
        }
    }

    /// <summary>
    /// Any id other than 240, 241 or 242 gets no body. Irons still runs for it, using the fallback
    /// sizes: rearX 0, height 0.080, rear at -0.162, front at 0.162.
    /// </summary>
    internal static void Weapon(Transform visual, byte id)
    {
        if (id == 242) Kalash(visual);
        else if (id == 240) Barracuda(visual);
        else if (id == 241) Magnum(visual);
        // Irons runs after the body so the sights and the SightLine marker are set whatever body
        // was built.
        Irons(visual, id);
        Transform placeholder = visual.Find("Barrel");
        // A missing child makes the check false, so the step is skipped.
        if (placeholder)
        {
            // Only the renderer and filter are removed. The Barrel transform itself stays in the
            // hierarchy.
            UnityEngine.Object.DestroyImmediate(placeholder.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(placeholder.GetComponent<MeshFilter>());
        }
    }

    /// <summary>
    /// Sizes both sights from the id, builds the rear and front sights as separate meshes, and
    /// moves SightLine to the top of the front blade. Both sights share the same height, so the
    /// sight line is level with their tops.
    /// </summary>
    static void Irons(Transform v, byte id)
    {
        // The same x offset is used by Magnum for the frame, hammer and trigger. Applying it here
        // keeps the sights in line with that frame.
        float rearX = id == 241 ? 0.00694649f : 0f;
        float height = id == 242 ? 0.114f : id == 240 ? 0.080f : 0.080f;
        float rearZ = id == 242 ? 0.0905f : id == 240 ? -0.253f : -0.162f;
        float frontZ = id == 242 ? 0.425f : id == 240 ? 0.211f : 0.162f;
        float blade = id == 242 ? 0.0045f : 0.004f;
        float notch = id == 242 ? 0.019f : 0.016f;
        Shape rear = new();
        // For 242 the rear base is 0.064 long and starts at y 0.055. Other ids get a base 0.024
        // long that starts at y 0.045.
        if (id == 242)
        {
            rear.Profile(9, 0.026f, 0.0015f, 0f, P(rearZ - 0.016f, 0.055f), P(rearZ + 0.048f, 0.055f), P(rearZ + 0.045f, 0.076f),
                P(rearZ + 0.009f, height - 0.013f), P(rearZ - 0.008f, height - 0.013f));
        }
        else
        {
            rear.Profile(9, 0.022f, 0.001f, 0f, P(rearZ - 0.009f, 0.045f), P(rearZ + 0.015f, 0.045f), P(rearZ + 0.012f, height - 0.013f),
                P(rearZ - 0.008f, height - 0.013f));
        }
        // A crossbar 2 × notch wide sits just under the notch and joins the two ears.
        rear.Loft(9, S(rearZ - 0.008f, height - 0.014f, notch * 2f, 0.009f), S(rearZ + 0.012f, height - 0.014f, notch * 2f, 0.009f));
        foreach (int side in new[] { -1, 1 })
        {
            // Each ear is notch - blade wide, centred at (notch + blade) / 2, so it spans from
            // blade to notch. For 242 (notch 0.019, blade 0.0045) the ears cover 0.0045 to 0.019
            // on each side. That leaves a 0.009 gap between them and a total width of 0.038,
            // matching the crossbar.
            rear.Profile(9, notch - blade, 0.001f, side * (notch + blade) * 0.5f, P(rearZ - 0.008f, height - 0.013f),
                P(rearZ + 0.009f, height - 0.013f), P(rearZ + 0.006f, height), P(rearZ - 0.007f, height));
            // A short colour-2 stroke on the rear face of each ear, 0.004 outside the gap.
            rear.Path(2, 0.0007f, new Vector3(side * (blade + 0.004f), height - 0.005f, rearZ - 0.0085f),
                new Vector3(side * (blade + 0.004f), height - 0.0025f, rearZ - 0.0085f));
        }
        rear.Apply(v, "RearIron", rearX);

        Shape front = new();
        // The pillar value is the bottom y of the front post. The height is the same for all ids,
        // so a larger pillar means a shorter post.
        float pillar = id == 242 ? 0.022f : id == 240 ? 0.025f : 0.051f;
        front.Profile(9, id == 242 ? 0.023f : 0.014f, 0.002f, 0f,
            P(frontZ - 0.012f, pillar), P(frontZ + 0.012f, pillar), P(frontZ + 0.007f, height - 0.012f), P(frontZ - 0.005f, height - 0.012f));
        // A 0.0048-wide blade rises from just under the post top all the way to height.
        front.Profile(9, 0.0048f, 0.00035f, 0f,
            P(frontZ - 0.004f, height - 0.014f), P(frontZ + 0.005f, height - 0.014f), P(frontZ + 0.003f, height), P(frontZ - 0.003f, height));
        // A thin colour-2 insert, 0.004 tall, on the rear face of the blade near its tip.
        front.Profile(2, 0.0018f, 0.0002f, 0f, P(frontZ - 0.0041f, height - 0.006f), P(frontZ - 0.0039f, height - 0.006f),
            P(frontZ - 0.0039f, height - 0.002f), P(frontZ - 0.0041f, height - 0.002f));
        if (id == 242)
        {
            // Only 242 gets the two angled side wings, at x from ±0.013 to ±0.018, around the
            // front blade.
            foreach (int side in new[] { -1, 1 })
                front.Path(9, 0.0022f, new Vector3(side * 0.013f, height - 0.026f, frontZ), new Vector3(side * 0.018f, height - 0.005f, frontZ), new Vector3(side * 0.016f, height + 0.002f, frontZ));
        }
        front.Apply(v, "FrontIron", rearX);
        // The marker gets the same x offset as the meshes, so the aim point follows the shifted
        // sights.
        v.Find("SightLine").localPosition = new Vector3(rearX, height, frontZ);
    }

    /// <summary>
    /// Clears the old sight renderers, then builds the hood around the window opening and adds the
    /// clamp. The PixelDensity of 22, below the default 112, goes with coordinates here that span
    /// about one unit, far larger than the weapon parts.
    /// </summary>
    internal static void Holo(Transform body)
    {
        // The true argument also returns inactive children and any renderer on body itself. Every
        // renderer except the two listed names is removed.
        foreach (MeshRenderer source in body.GetComponentsInChildren<MeshRenderer>(true))
            if (source.name is not "Rail foot" and not "Transparent viewing window")
            {
                // Each filter is destroyed before its renderer, so the GameObject is left with
                // neither component.
                UnityEngine.Object.DestroyImmediate(source.GetComponent<MeshFilter>());
                UnityEngine.Object.DestroyImmediate(source);
            }

        Shape hood = new() { PixelDensity = 22f };
        // The window frame goes in first, an octagonal ring from z -0.2 to 0.27. The lofts below
        // wrap around it.
        hood.Window(0);
        hood.Loft(0,
            S(-0.3f, -0.6f, 1.14f, 0.25f), S(-0.19f, -0.58f, 1.3f, 0.31f), S(0.46f, -0.58f, 1.26f, 0.3f), S(0.56f, -0.57f, 1.08f, 0.24f));
        // This loft starts at z 0.46, inside the first loft's span, so the two sections overlap
        // and leave no seam gap.
        hood.Loft(0,
            S(0.46f, -0.56f, 1.05f, 0.23f), S(0.79f, -0.55f, 1.03f, 0.22f), S(0.87f, -0.56f, 0.93f, 0.19f));
        hood.Loft(1,
            S(0.79f, -0.55f, 1.045f, 0.23f), S(0.825f, -0.55f, 1.045f, 0.23f));
        hood.Loft(2,
            S(0.87f, -0.55f, 0.25f, 0.063f), S(0.907f, -0.55f, 0.24f, 0.052f));
        hood.Loft(0,
            S(-0.19f, -0.737f, 0.84f, 0.10f), S(0.46f, -0.737f, 0.84f, 0.10f));
        hood.Loft(1, S(-0.25f, -0.8f, 1.09f, 0.105f), S(0.65f, -0.8f, 1.09f, 0.105f));
        foreach (int side in new[] { -1, 1 })
        {
            // Mirrored side skirts along the lower edge; side flips x for the left copy.
            hood.Profile(1, 0.09f, 0.015f, side * 0.56f, P(-0.22f, -0.84f), P(0.6f, -0.84f), P(0.66f, -0.76f), P(-0.25f, -0.76f));
            foreach (float z in new[] { -0.09f, 0.38f })
            {
                // Two solid 10-sided knobs per side at z -0.09 and 0.38, each with a vertical slot
                // line just outside it.
                hood.Tube(2, new Vector3(side * 0.625f, -0.57f, z), new Vector3(side * 0.655f, -0.57f, z), 0.037f, 0f, 10);
                hood.Path(6, 0.005f,
                    new Vector3(side * 0.658f, -0.59f, z), new Vector3(side * 0.658f, -0.55f, z));
            }
            // Larger side knob at y -0.23: a 12-sided body, a thinner 10-sided cap further out,
            // and a slot line on the cap face.
            hood.Tube(0, new Vector3(side * 0.63f, -0.23f, 0.05f), new Vector3(side * 0.668f, -0.23f, 0.05f), 0.08f);
            hood.Tube(2, new Vector3(side * 0.668f, -0.23f, 0.05f), new Vector3(side * 0.674f, -0.23f, 0.05f), 0.043f, 0f, 10);
            hood.Path(6, 0.005f,
                new Vector3(side * 0.678f, -0.25f, 0.05f), new Vector3(side * 0.678f, -0.21f, 0.05f));
        }
        // Two rear knobs at x ±0.2. Only the positive one gets the second, vertical line, so it
        // shows a cross while the other shows a single bar.
        foreach (float x in new[] { -0.2f, 0.2f })
        {
            hood.Tube(6, new Vector3(x, -0.565f, -0.30f), new Vector3(x, -0.565f, -0.325f), 0.063f, 0f, 8);
            hood.Path(2, 0.005f, new Vector3(x - 0.025f, -0.565f, -0.328f), new Vector3(x + 0.025f, -0.565f, -0.328f));
            if (x > 0f) hood.Path(2, 0.005f,
                new Vector3(x, -0.59f, -0.328f), new Vector3(x, -0.54f, -0.328f));
        }
        hood.Apply(body, "Machined hood and contoured housing");
        // HoloClamp writes to "Rail foot". Because Apply reuses an existing child of that name,
        // the node kept by the loop above gets the new mesh.
        HoloClamp(body);
    }

    /// <summary>
    /// Builds the mount under the housing: a bridge loft, a seven-point side piece per side
    /// extruded from z -0.22 to 0.62 and capped by hand, and two screws per side. It ends by adding
    /// an empty marker transform.
    /// </summary>
    static void HoloClamp(Transform body)
    {
        Shape clamp = new() { PixelDensity = 22f };
        clamp.Loft(1,
            S(-0.22f, -0.86f, 0.98f, 0.06f), S(0.62f, -0.86f, 0.98f, 0.06f));
        foreach (int side in new[] { -1, 1 })
        {
            // Outline of the right-hand side piece in (x, y). Multiplying by side mirrors it to
            // the left.
            Vector2[] ring =
            {
                new(0.295f, -0.875f), new(0.50f, -0.84f), new(0.54f, -0.91f), new(0.50f, -1.10f),
                new(0.245f, -1.10f), new(0.22f, -1.055f), new(0.295f, -0.94f)
            };
            Vector3[] rear = new Vector3[ring.Length], front = new Vector3[ring.Length];
            for (int i = 0; i < ring.Length; i++)
            {
                rear[i] = new Vector3(side * ring[i].x, ring[i].y, -0.22f);
                front[i] = new Vector3(side * ring[i].x, ring[i].y, 0.62f);
            }
            for (int i = 0; i < ring.Length; i++)
            {
                // The modulo wraps the last point back to the first, closing the loop.
                int next = (i + 1) % ring.Length;
                // Mirroring x reverses handedness, so the point order is swapped on the left side
                // to give the same facing as the right.
                if (side > 0) clamp.Face(1, rear[next], rear[i], front[i], front[next]);
                else clamp.Face(1, rear[i], rear[next], front[next], front[i]);
            }
            // Five triangles that fan the seven-point outline: (0,1,2), (0,2,6), (6,2,3), (6,3,4),
            // (6,4,5).
            int[] cap = { 0, 1, 2, 0, 2, 6, 6, 2, 3, 6, 3, 4, 6, 4, 5 };
            for (int i = 0; i < cap.Length; i += 3)
            {
                int a = cap[i], b = cap[i + 1], c = cap[i + 2];
                // Same handedness fix as the side faces, applied to the caps.
                if (side < 0) (b, c) = (c, b);
                clamp.Face(1, rear[a], rear[b], rear[c]);
                // The front cap uses the opposite order to the rear cap, so the two caps face
                // opposite ways.
                clamp.Face(1, front[a], front[c], front[b]);
            }
            // Two screws per side at z -0.06 and 0.46: a long 8-sided shank, a 6-sided head and a
            // slot line.
            foreach (float z in new[] { -0.06f, 0.46f })
            {
                clamp.Tube(2, new Vector3(side * 0.49f, -0.93f, z), new Vector3(side * 0.64f, -0.93f, z), 0.048f, 0f, 8);
                clamp.Tube(0, new Vector3(side * 0.64f, -0.93f, z), new Vector3(side * 0.675f, -0.93f, z), 0.063f, 0f, 6);
                clamp.Path(6, 0.008f, new Vector3(side * 0.677f, -0.96f, z), new Vector3(side * 0.677f, -0.9f, z));
            }
        }
        clamp.Loft(2,
            S(0.18f, -0.935f, 0.6f, 0.09f), S(0.22f, -0.935f, 0.6f, 0.09f));
        clamp.Apply(body, "Rail foot");
        // An empty transform with no mesh, marking the seating point at (0, -0.89, 0.2) under
        // body.
        var contact = new GameObject("Rail seating surface").transform;
        contact.SetParent(body, false);
        contact.localPosition = new(0f, -0.89f, 0.2f);
    }

    /// <summary>
    /// Removes every renderer under root with no exceptions, then builds a clamp bar with side jaws
    /// and pins, a grip body, wrap-around grooves and a base cap, all as one mesh.
    /// </summary>
    internal static void Foregrip(Transform root)
    {
        foreach (MeshRenderer source in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            UnityEngine.Object.DestroyImmediate(source.GetComponent<MeshFilter>());
            UnityEngine.Object.DestroyImmediate(source);
        }
        Shape shape = new();
        // Clamp bar from z -0.03 to 0.029, 0.045 wide and 0.014 tall, centred at y -0.007.
        shape.Loft(0, S(-0.03f, -0.007f, 0.045f, 0.014f), S(0.029f, -0.007f, 0.045f, 0.014f));
        foreach (int side in new[] { -1, 1 })
        {
            shape.Profile(1, 0.006f, 0.001f, side * 0.023f, P(-0.03f, -0.015f), P(0.027f, -0.015f),
                P(0.03f, -0.002f), P(-0.03f, -0.002f));
            shape.Pin(side * 0.027f, -0.006f, 0.01f, 0.004f);
        }
        // Eleven-point grip outline, 0.034 thick with a 0.006 bevel, hanging from y -0.014 down to
        // -0.119.
        shape.Profile(6, 0.034f, 0.006f, 0f,
            P(-0.026f, -0.014f), P(0.025f, -0.014f), P(0.024f, -0.030f), P(0.015f, -0.049f), P(0.014f, -0.096f), P(0.017f, -0.111f),
            P(0.010f, -0.119f), P(-0.022f, -0.119f), P(-0.029f, -0.108f), P(-0.024f, -0.070f), P(-0.023f, -0.037f));
        // Six grooves 0.011 apart, from y -0.040 down to -0.095.
        for (int row = 0; row < 6; row++)
        {
            float y = -0.040f - row * 0.011f;
            // Each groove runs from one side, around the positive-z face at z 0.017, to the other
            // side, making a U around the front of the grip.
            shape.Path(0, 0.0013f,
                new Vector3(-0.016f, y, -0.018f), new Vector3(-0.0177f, y, 0.006f),
                new Vector3(-0.012f, y, 0.017f), new Vector3(0.012f, y, 0.017f),
                new Vector3(0.0177f, y, 0.006f), new Vector3(0.016f, y, -0.018f));
        }
        shape.Loft(0, S(-0.024f, -0.116f, 0.035f, 0.01f), S(0.012f, -0.116f, 0.034f, 0.01f));
        // A 0.001-long 8-sided disc just under the base cap.
        shape.Tube(1, new Vector3(0f, -0.122f, -0.007f), new Vector3(0f, -0.123f, -0.007f), 0.008f, 0f, 8);
        shape.Apply(root, "Contoured foregrip and dovetail clamp");
    }

    /// <summary>
    /// Builds three separate meshes: Body (receiver, barrel, furniture, stock, grip, guard),
    /// MagazineVisual and Bolt. Each comes from its own Shape and is written to its own child node.
    /// </summary>
    static void Kalash(Transform v)
    {
        Shape body = new();
        body.Profile(0, 0.075f, 0.004f, 0f,
            P(-0.168f, -0.026f), P(0.125f, -0.026f), P(0.139f, 0.012f), P(0.115f, 0.040f), P(-0.151f, 0.040f), P(-0.17f, 0.019f));
        body.Loft(1,
            S(-0.155f, 0.040f, 0.058f, 0.014f), S(-0.137f, 0.048f, 0.069f, 0.039f), S(0.078f, 0.048f, 0.066f, 0.039f), S(0.116f, 0.041f, 0.051f, 0.023f));
        // Five cross lines over the top cover, 0.034 apart, from z -0.101 to 0.035.
        for (int row = 0; row < 5; row++)
        {
            float z = -0.101f + row * 0.034f;
            body.Path(0, 0.0014f, new Vector3(-0.029f, 0.053f, z), new Vector3(-0.023f, 0.065f, z), new Vector3(0.023f, 0.065f, z), new Vector3(0.029f, 0.053f, z));
        }
        body.Loft(2, S(-0.169f, 0.04f, 0.016f, 0.012f), S(-0.155f, 0.041f, 0.016f, 0.012f));
        // A solid barrel along z from 0.13 to 0.476. It is 12-sided because count defaults to 12.
        body.Tube(0, new Vector3(0f, 0.012f, 0.13f), new Vector3(0f, 0.012f, 0.476f), 0.0125f);
        body.Tube(1, new Vector3(0f, 0.055f, 0.121f), new Vector3(0f, 0.055f, 0.327f), 0.015f, 0f, 10);
        body.Loft(3, S(0.124f, -0.001f, 0.063f, 0.036f), S(0.147f, -0.003f, 0.08f, 0.058f), S(0.258f, -0.002f, 0.075f, 0.054f), S(0.285f, 0.001f, 0.06f, 0.039f));
        body.Loft(5, S(0.141f, 0.056f, 0.046f, 0.028f), S(0.16f, 0.057f, 0.064f, 0.036f), S(0.257f, 0.057f, 0.061f, 0.035f), S(0.279f, 0.053f, 0.045f, 0.027f));
        foreach (int side in new[] { -1, 1 })
        {
            // Four slots per side at z 0.159, 0.186, 0.213 and 0.240.
            for (int i = 0; i < 4; i++)
            {
                float z = 0.159f + i * 0.027f;
                body.Profile(6, 0.002f, 0.0004f, side * 0.033f, P(z, 0.033f), P(z + 0.017f, 0.033f), P(z + 0.020f, 0.045f), P(z + 0.003f, 0.046f));
            }
            body.Path(4, 0.0017f, new Vector3(side * 0.0401f, -0.009f, 0.16f), new Vector3(side * 0.037f, -0.008f, 0.25f));
            foreach (float z in new[] { -0.141f, -0.118f, 0.097f, 0.115f })
                body.Pin(side * 0.038f, -0.010f, z, 0.0032f);
            body.Profile(1, 0.0015f, 0.001f, side * 0.038f, P(-0.035f, -0.017f), P(0.04f, -0.017f), P(0.043f, -0.007f), P(-0.032f, -0.007f));
        }
        // Two thin bands, each 0.009 long, at the two ends of the handguard.
        foreach (float z in new[] { 0.124f, 0.282f })
            body.Loft(0, S(z, 0f, 0.079f, 0.061f), S(z + 0.009f, 0f, 0.079f, 0.061f));
        body.Profile(0, 0.040f, 0.004f, 0f,
            P(0.306f, 0.008f), P(0.333f, 0.010f), P(0.336f, 0.067f), P(0.320f, 0.072f), P(0.306f, 0.047f));
        body.Tube(1, new Vector3(0f, 0.012f, 0.32f), new Vector3(0f, 0.012f, 0.344f), 0.018f, 0f, 12);
        // From here on a non-zero inner radius makes hollow tubes. Each gets a colour-6 bore and
        // ring-shaped ends instead of solid discs.
        body.Tube(1, new Vector3(0f, 0.012f, 0.463f), new Vector3(0f, 0.012f, 0.48f), 0.02f, 0.009f, 12);
        body.Tube(0, new Vector3(0f, 0.012f, 0.48f), new Vector3(0f, 0.012f, 0.506f), 0.019f, 0.009f, 12);
        body.Tube(2, new Vector3(0f, 0.012f, 0.506f), new Vector3(0f, 0.012f, 0.511f), 0.018f, 0.009f, 12);
        // Two small ports per side, 0.011 apart along z.
        foreach (int side in new[] { -1, 1 })
            for (int hole = 0; hole < 2; hole++)
                body.Profile(6, 0.002f, 0.0005f, side * 0.018f,
                    P(0.484f + hole * 0.011f, 0.009f), P(0.490f + hole * 0.011f, 0.009f), P(0.490f + hole * 0.011f, 0.019f), P(0.484f + hole * 0.011f, 0.019f));
        body.Loft(0, S(-0.191f, -0.007f, 0.065f, 0.056f), S(-0.164f, 0.002f, 0.069f, 0.058f));
        // Stock lofted through five stations, from the deep butt at z -0.444 to the narrow neck at
        // -0.18.
        body.Loft(3, S(-0.444f, -0.048f, 0.059f, 0.108f), S(-0.414f, -0.046f, 0.068f, 0.118f), S(-0.34f, -0.018f, 0.064f, 0.077f), S(-0.245f, -0.009f, 0.051f, 0.057f), S(-0.18f, -0.003f, 0.056f, 0.048f));
        // Butt plate, 0.01 long, behind the stock.
        body.Loft(6, S(-0.454f, -0.049f, 0.062f, 0.105f), S(-0.444f, -0.048f, 0.065f, 0.11f));
        foreach (int side in new[] { -1, 1 })
        {
            body.Pin(side * 0.030f, -0.030f, -0.405f, 0.0035f);
            body.Path(4, 0.0013f, new Vector3(side * 0.033f, -0.020f, -0.392f), new Vector3(side * 0.030f, 0.008f, -0.300f), new Vector3(side * 0.026f, 0.012f, -0.245f));
        }
        Grip(body, -0.100f, -0.029f, -0.161f, 0.049f, true);
        Guard(body, -0.068f, -0.006f, -0.032f, -0.075f, 0.0035f);
        // These details sit only at positive x (0.039 to 0.043); the one at -0.040 is a different
        // plate, so the two sides are not mirror images.
        body.Profile(6, 0.002f, 0.001f, 0.039f, P(-0.108f, 0.019f), P(0.013f, 0.019f), P(0.022f, 0.037f), P(-0.103f, 0.037f));
        body.Profile(1, 0.004f, 0.001f, 0.042f, P(-0.123f, 0.006f), P(-0.023f, -0.009f), P(-0.019f, -0.002f), P(-0.119f, 0.013f));
        body.Pin(0.043f, 0.006f, -0.120f, 0.005f);
        body.Profile(1, 0.006f, 0.002f, -0.040f, P(-0.12f, -0.012f), P(-0.055f, -0.012f), P(-0.048f, 0.012f), P(-0.114f, 0.013f));
        body.Apply(v, "Body");

        Shape mag = new();
        // The eight-point magazine outline curves forward as it drops, ending near z 0.11 at y
        // -0.24.
        mag.Profile(0, 0.053f, 0.004f, 0f,
            P(0.007f, -0.025f), P(0.069f, -0.027f), P(0.079f, -0.115f), P(0.117f, -0.228f), P(0.110f, -0.241f), P(0.074f, -0.255f), P(0.035f, -0.174f), P(0.015f, -0.096f));
        foreach (int side in new[] { -1, 1 })
            for (int column = 0; column < 3; column++)
            {
                // Each column of ribs sits 0.016 further along z.
                float zShift = column * 0.016f;
                // Each rib is a four-point tube chain that follows the forward curve of the
                // magazine.
                mag.Path(1, 0.0024f,
                    new Vector3(side * 0.027f, -0.062f, 0.023f + zShift), new Vector3(side * 0.027f, -0.122f, 0.031f + zShift),
                    new Vector3(side * 0.027f, -0.180f, 0.049f + zShift), new Vector3(side * 0.027f, -0.233f, 0.073f + zShift));
            }
        // Floor plate under the magazine outline.
        mag.Profile(1, 0.060f, 0.002f, 0f,
            P(0.069f, -0.253f), P(0.114f, -0.235f), P(0.12f, -0.225f), P(0.12f, -0.237f), P(0.076f, -0.261f));
        mag.Apply(v, "MagazineVisual");

        Shape bolt = new();
        // The bolt has its own node, so its mesh is independent of Body.
        bolt.Loft(2, S(-0.088f, 0.031f, 0.067f, 0.016f), S(0.005f, 0.031f, 0.068f, 0.016f));
        bolt.Tube(1, new Vector3(0.030f, 0.028f, -0.043f), new Vector3(0.072f, 0.025f, -0.040f), 0.006f, 0f, 8);
        bolt.Apply(v, "Bolt");
    }

    /// <summary>
    /// Builds the Body, a separate tube-shaped MagazineVisual under the barrel, and the Bolt. The
    /// magazine is applied partway through the body code; each Shape keeps its own lists, so this
    /// interleaving does not change either mesh.
    /// </summary>
    static void Barracuda(Transform v)
    {
        Shape body = new();
        body.Loft(0,
            S(-0.281f, 0.001f, 0.053f, 0.062f), S(-0.248f, 0.01f, 0.068f, 0.08f), S(-0.085f, 0.008f, 0.068f, 0.074f), S(-0.049f, 0.001f, 0.05f, 0.055f));
        foreach (int side in new[] { -1, 1 })
        {
            body.Profile(1, 0.0025f, 0.002f, side * 0.034f, P(-0.247f, -0.016f), P(-0.103f, -0.016f), P(-0.087f, 0.008f), P(-0.105f, 0.025f), P(-0.244f, 0.029f));
            foreach (float z in new[] { -0.252f, -0.219f, -0.096f })
                body.Pin(side * 0.035f, -0.002f, z, 0.003f);
        }
        body.Profile(6, 0.003f, 0.001f, 0.036f, P(-0.214f, 0.003f), P(-0.112f, 0.003f), P(-0.104f, 0.023f), P(-0.207f, 0.029f));
        body.Profile(6, 0.038f, 0.003f, 0f, P(-0.194f, -0.030f), P(-0.084f, -0.031f), P(-0.080f, -0.038f), P(-0.182f, -0.044f));
        body.Profile(1, 0.027f, 0.002f, 0f, P(-0.185f, -0.037f), P(-0.099f, -0.038f), P(-0.098f, -0.041f), P(-0.18f, -0.046f));
        // Hollow barrel from z -0.067 to about 0.25, radius 0.020 with a 0.0105 bore.
        body.Tube(0, new Vector3(0f, 0.0108865f, -0.067f), new Vector3(0f, 0.0108865f, 0.2502767f), 0.020f, 0.0105f);
        Shape mag = new();
        mag.Tube(1, new Vector3(0f, -0.035f, -0.074f), new Vector3(0f, -0.035f, 0.222f), 0.0175f);
        // The final tipRadius narrows this cap from 0.020 to 0.018 at its far end.
        mag.Tube(0, new Vector3(0f, -0.035f, 0.221f), new Vector3(0f, -0.035f, 0.237f), 0.020f, 0f, 12, 0.018f);
        mag.Apply(v, "MagazineVisual");
        // Muzzle piece that tapers from 0.027 to 0.025, bored to 0.0105.
        body.Tube(1, new Vector3(0f, 0.0108865f, 0.217f), new Vector3(0f, 0.0108865f, 0.244f), 0.027f, 0.0105f, 12, 0.025f);
        body.Tube(2, new Vector3(0f, 0.0108865f, 0.244f), new Vector3(0f, 0.0108865f, 0.2502767f), 0.025f, 0.012f);
        body.Loft(8, S(-0.022f, -0.035f, 0.045f, 0.032f), S(-0.003f, -0.036f, 0.063f, 0.046f), S(0.135f, -0.036f, 0.064f, 0.047f), S(0.174f, -0.030f, 0.048f, 0.040f));
        // Eight thin rings 0.020 apart, from z 0.003 to 0.143, over the forend loft.
        for (int row = 0; row < 8; row++)
        {
            float z = 0.003f + row * 0.020f;
            body.Loft(0, S(z, -0.037f, 0.066f, 0.047f), S(z + 0.004f, -0.037f, 0.067f, 0.048f));
        }
        // Two hollow bands, 0.012 long, at the two ends of the upper tube.
        foreach (float z in new[] { -0.029f, 0.168f })
            body.Tube(1, new Vector3(0f, 0.0108865f, z), new Vector3(0f, 0.0108865f, z + 0.012f), 0.027f, 0.020f);
        for (int side = -1; side <= 1; side += 2)
            body.Path(0, 0.003f,
                new Vector3(side * 0.021f, 0.027f, -0.022f), new Vector3(side * 0.021f, 0.027f, 0.170f));
        // Eight arches over the top, 0.024 apart from z -0.016 to 0.152, each joining the two side
        // lines.
        for (int band = 0; band < 8; band++)
        {
            float z = -0.016f + band * 0.024f, width = 0.021f;
            body.Path(1, 0.0035f,
                new Vector3(-width, 0.027f, z), new Vector3(-0.016f, 0.037f, z), new Vector3(0.016f, 0.037f, z), new Vector3(width, 0.027f, z));
        }
        // With these values the base runs from -0.252 to -0.078 and ten cross slats are placed
        // (see Rail).
        body.Rail(-0.252f, -0.078f, 0.054f, 0.036f);
        body.Loft(0, S(-0.32f, -0.014f, 0.042f, 0.039f), S(-0.275f, -0.002f, 0.05f, 0.052f));
        body.Loft(8, S(-0.491f, -0.033f, 0.063f, 0.109f), S(-0.465f, -0.029f, 0.063f, 0.111f), S(-0.406f, -0.010f, 0.060f, 0.077f), S(-0.336f, -0.002f, 0.045f, 0.046f), S(-0.311f, -0.009f, 0.042f, 0.038f));
        body.Loft(0, S(-0.457f, 0.008f, 0.062f, 0.025f), S(-0.414f, 0.024f, 0.061f, 0.028f), S(-0.365f, 0.025f, 0.052f, 0.023f));
        body.Loft(0, S(-0.502f, -0.033f, 0.065f, 0.112f), S(-0.49f, -0.033f, 0.066f, 0.114f));
        // Six horizontal ribs on the butt face at z -0.503, 0.017 apart.
        for (int rib = 0; rib < 6; rib++)
            body.Path(6, 0.002f, new Vector3(-0.024f, -0.072f + rib * 0.017f, -0.503f), new Vector3(0.024f, -0.072f + rib * 0.017f, -0.503f));
        foreach (int side in new[] { -1, 1 })
        {
            body.Pin(side * 0.032f, -0.037f, -0.466f, 0.004f);
            body.Profile(1, 0.003f, 0.001f, side * 0.023f, P(-0.337f, -0.008f), P(-0.309f, -0.008f), P(-0.309f, 0.006f), P(-0.337f, 0.006f));
        }
        Grip(body, -0.251f, -0.026f, -0.147f, 0.042f, false);
        Guard(body, -0.230f, -0.169f, -0.034f, -0.081f, 0.0035f);
        body.Apply(v, "Body");

        Shape bolt = new();
        bolt.Profile(2, 0.005f, 0.002f, 0.04f, P(-0.19f, 0.007f), P(-0.119f, 0.007f), P(-0.115f, 0.023f), P(-0.187f, 0.025f));
        bolt.Tube(1, new Vector3(0.038f, 0.012f, -0.185f), new Vector3(0.064f, 0.012f, -0.185f), 0.005f, 0f, 8);
        bolt.Tube(0, new Vector3(0.061f, 0.012f, -0.19f), new Vector3(0.061f, 0.012f, -0.177f), 0.007f);
        bolt.Apply(v, "Bolt");
    }

    /// <summary>
    /// Builds the frame, reshapes the existing Cylinder mesh into a fluted drum, and builds the
    /// hammer and trigger. Frame, hammer and trigger use the 0.00694649 x offset that Irons uses
    /// for id 241. The drum is written without an offset.
    /// </summary>
    static void Magnum(Transform v)
    {
        Shape frame = new();
        frame.Profile(0, 0.046f, 0.006f, 0f, P(-0.202f, -0.039f), P(-0.187f, -0.054f), P(-0.153f, -0.055f), P(-0.123f, -0.033f),
            P(-0.116f, -0.005f), P(-0.122f, 0.026f), P(-0.145f, 0.049f), P(-0.17f, 0.052f), P(-0.193f, 0.033f), P(-0.204f, 0.001f));
        frame.Loft(0, S(-0.148f, 0.049f, 0.037f, 0.018f), S(-0.125f, 0.054f, 0.036f, 0.015f),
            S(-0.026f, 0.054f, 0.034f, 0.015f), S(-0.008f, 0.043f, 0.038f, 0.018f));
        frame.Profile(0, 0.028f, 0.003f, 0f, P(-0.133f, -0.036f), P(-0.026f, -0.037f), P(-0.019f, -0.014f), P(0.007f, -0.014f), P(0.004f, -0.048f), P(-0.121f, -0.051f));
        // Hollow barrel from z -0.026 to 0.184, with a short collar at its end and an inner
        // colour-6 tube near the muzzle.
        frame.Tube(0, new Vector3(0f, 0.0285555f, -0.026f), new Vector3(0f, 0.0285555f, 0.184f), 0.0205f, 0.009f);
        frame.Tube(1, new Vector3(0f, 0.0285555f, 0.184f), new Vector3(0f, 0.0285555f, 0.19f), 0.021f, 0.009f);
        frame.Tube(6, new Vector3(0f, 0.0285555f, 0.145f), new Vector3(0f, 0.0285555f, 0.189f), 0.0092f, 0.0088f);
        frame.Profile(0, 0.032f, 0.003f, 0f, P(-0.019f, 0.023f), P(0.186f, 0.022f), P(0.184f, 0.006f), P(0.164f, -0.010f), P(0.012f, -0.010f), P(-0.019f, -0.002f));
        frame.Loft(0, S(-0.018f, 0.052f, 0.018f, 0.008f), S(0.166f, 0.052f, 0.018f, 0.008f), S(0.179f, 0.048f, 0.017f, 0.006f));
        // Ten cross lines on the top rib, 0.015 apart, from z 0.008 to 0.143.
        for (int c = 0; c < 10; c++)
            frame.Path(9, 0.0006f, new Vector3(-0.007f, 0.0565f, 0.008f + c * 0.015f), new Vector3(0.007f, 0.0565f, 0.008f + c * 0.015f));
        // Thin rod below the barrel at x 0.017, running the barrel's length.
        frame.Tube(1, new Vector3(0.017f, 0.004f, -0.026f), new Vector3(0.017f, 0.004f, 0.143f), 0.0028f, 0f, 8);
        foreach (int side in new[] { -1, 1 })
        {
            frame.Profile(0, 0.0015f, 0.001f, side * 0.0235f, P(-0.188f, -0.023f), P(-0.163f, -0.039f), P(-0.139f, -0.021f), P(-0.135f, 0.007f), P(-0.155f, 0.026f), P(-0.182f, 0.020f));
            frame.Pin(side * 0.0245f, 0.012f, -0.177f, 0.0022f);
            frame.Pin(side * 0.0245f, -0.023f, -0.157f, 0.0022f);
        }
        // Two grip outlines follow: a base outline and a thicker colour-3 outline.
        frame.Profile(0, 0.036f, 0.004f, 0f, P(-0.192f, -0.035f), P(-0.148f, -0.049f), P(-0.155f, -0.126f), P(-0.174f, -0.158f), P(-0.209f, -0.162f), P(-0.224f, -0.145f), P(-0.218f, -0.115f));
        frame.Profile(3, 0.047f, 0.006f, 0f, P(-0.199f, -0.047f), P(-0.156f, -0.058f), P(-0.165f, -0.111f), P(-0.16f, -0.130f), P(-0.175f, -0.153f), P(-0.205f, -0.158f), P(-0.22f, -0.144f), P(-0.217f, -0.117f));
        foreach (int side in new[] { -1, 1 })
        {
            frame.Profile(4, 0.002f, 0.001f, side * 0.0234f, P(-0.196f, -0.061f), P(-0.167f, -0.066f), P(-0.176f, -0.116f), P(-0.174f, -0.132f), P(-0.194f, -0.145f), P(-0.207f, -0.134f), P(-0.204f, -0.107f));
            frame.Pin(side * 0.024f, -0.103f, -0.188f, 0.0028f);
        }
        Guard(frame, -0.150f, -0.073f, -0.044f, -0.091f, 0.0028f);
        // A single plate on the negative-x side only.
        frame.Profile(1, 0.006f, 0.001f, -0.026f, P(-0.167f, -0.004f), P(-0.146f, -0.004f), P(-0.140f, 0.005f), P(-0.160f, 0.011f));
        frame.Apply(v, "Frame", 0.00694649f);

        Transform cylinder = v.Find("Cylinder");
        Mesh source = cylinder.GetComponent<MeshFilter>().sharedMesh;
        // Triangles and uvs are read from the same mesh, so uvs[triangles[i]] indexes the UV of
        // each corner.
        Vector3[] vertices = source.vertices;
        int[] triangles = source.triangles;
        Vector2[] uvs = source.uv;
        Vector3 center = source.bounds.center;

        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3 local = vertices[i] - center;
            float radius = new Vector2(local.x, local.y).magnitude;
            // Only vertices more than 0.040 from the bounds centre in the xy plane move; inner
            // vertices keep their position.
            if (radius > 0.040f)
            {
                // The excess over 0.040 is cut to a fifth: a vertex at radius 0.050 moves to
                // 0.042.
                float target = 0.040f + (radius - 0.040f) * 0.20f;
                // Alternating flutes and short lands are cut directly into the cylinder jacket.
                float axle = Mathf.Clamp01((source.bounds.extents.z - Mathf.Abs(local.z)) / 0.012f);
                float angle = Mathf.Atan2(local.y, local.x) * 6f;
                // cos(6θ) peaks six times around the drum. The fourth power narrows each peak, and
                // negative values are clamped to 0, so the grooves are up to 0.0018 deep with flat
                // ground between them.
                float groove = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(angle)), 4f) * 0.0018f * axle;
                local.x *= (target - groove) / radius;
                local.y *= (target - groove) / radius;
                vertices[i] = center + local;
            }
            // Every vertex, reshaped or not, is moved from the cylinder's space into v's space,
            // because Shape points are taken in the visual's space that Apply maps from.
            vertices[i] = v.InverseTransformPoint(cylinder.TransformPoint(vertices[i]));
        }
        Shape drum = new();
        for (int i = 0; i < triangles.Length; i += 3)
        {
            // The UV x value picks one of eight bands. For example, 0.8 gives band 6 and 0.7 gives
            // band 5. Clamp keeps values at or above 1 in band 7.
            int color = Mathf.Clamp((int)(uvs[triangles[i]].x * 8f), 0, 7);
            // Band 6 keeps colour 6, band 5 becomes colour 7, and every other band becomes 0.
            int drawn = color == 6 ? 6 : color == 5 ? 7 : 0;
            drum.Face(drawn, vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]]);
        }
        // Writing back to "Cylinder" replaces its sharedMesh with the new drum; the source mesh
        // read above is not edited.
        drum.Apply(v, "Cylinder");

        Shape hammer = new();
        hammer.Profile(1, 0.013f, 0.002f, 0f, P(-0.193f, 0.016f), P(-0.201f, 0.031f), P(-0.220f, 0.039f), P(-0.220f, 0.046f),
            P(-0.206f, 0.048f), P(-0.193f, 0.034f));
        // Four serration lines on the hammer spur, 0.003 apart.
        for (int i = 0; i < 4; i++)
            hammer.Path(9, 0.00065f, new Vector3(-0.006f, 0.047f, -0.217f + i * 0.003f), new Vector3(0.006f, 0.047f, -0.217f + i * 0.003f));
        hammer.Apply(v, "Hammer", 0.00694649f);
        Shape trigger = new();
        trigger.Profile(1, 0.006f, 0.001f, 0f, P(-0.114f, -0.035f), P(-0.108f, -0.046f), P(-0.111f, -0.058f), P(-0.124f, -0.075f),
            P(-0.127f, -0.073f), P(-0.117f, -0.057f), P(-0.117f, -0.041f));
        trigger.Apply(v, "Trigger", 0.00694649f);
    }

    /// <summary>
    /// Collects unwelded polygons and their per-vertex data until Mesh or Apply bakes them. Nothing
    /// is ever removed, so each call only adds geometry.
    /// </summary>
    internal sealed class Shape
    {
        /// <summary>
        /// Points in the caller's build space. They are only converted to a child's local space in
        /// Mesh.
        /// </summary>
        readonly List<Vector3> v = new();
        readonly List<int> tri = new();
        readonly List<Vector2> uv = new();
        /// <summary>
        /// Projected face coordinates scaled by 3. They are written to both UV1 and UV3.
        /// </summary>
        readonly List<Vector2> surface = new();
        /// <summary>
        /// Per vertex (colour index, orientation code), written to UV2.
        /// </summary>
        readonly List<Vector2> semantics = new();
        /// <summary>
        /// Passed on to PixelUV for every face. Set it before adding faces, because it is read when
        /// each face is added.
        /// </summary>
        internal float PixelDensity = 112f;

        /// <summary>
        /// Adds one polygon with its own new vertices, never sharing them with earlier faces, so
        /// RecalculateNormals shades each face on its own. Needs at least three points, and the
        /// polygon must be planar and convex for the fan below.
        /// </summary>
        internal void Face(int color, params Vector3[] p)
        {
            int start = v.Count;
            // The normal comes from the first three points, so their order sets the facing
            // direction.
            Vector3 normal = Vector3.Cross(p[1] - p[0], p[2] - p[0]).normalized;
            // Orientation note: 0 bottom, 1 left, 2 right/front, 3 top.
            int orientation = normal.y > 0.45f ? 3 : normal.y < -0.35f ? 0 : normal.x < -0.4f ? 1 : 2;
            // min and max bound the projected face. PixelUV receives the minimum and the size, so
            // UVs can be placed within the face.
            Vector2 min = JaltanixWeaponSurfaces.Project(p[0], normal), max = min;
            foreach (Vector3 point in p)
            {
                Vector2 q = JaltanixWeaponSurfaces.Project(point, normal);
                min = Vector2.Min(min, q);
                max = Vector2.Max(max, q);
            }
            foreach (Vector3 point in p)
            {
                Vector2 q = JaltanixWeaponSurfaces.Project(point, normal);
                v.Add(point);
                uv.Add(JaltanixWeaponSurfaces.PixelUV(color, orientation, q, min, max - min, PixelDensity));
                surface.Add(q * 3f);
                semantics.Add(new Vector2(color, orientation));
            }
            // Fan triangulation: n points give n - 2 triangles, all sharing the first vertex, so a
            // quad gives two.
            for (int i = 1; i < p.Length - 1; i++)
                tri.AddRange(new[] { start, start + i, start + i + 1 });
        }

        /// <summary>
        /// Turns each station into an eight-point bevelled rectangle at z = s.x, joins consecutive
        /// rings with quads, and caps both ends. Needs at least one station; with only one, just
        /// the two caps are made.
        /// </summary>
        internal void Loft(int color, params Vector4[] stations)
        {
            var rings = new List<Vector3[]>();
            foreach (Vector4 s in stations)
            {
                // The bevel is 38% of the smaller half-size. For width 0.06 and height 0.04 that
                // is 0.02 × 0.38 = 0.0076, so the flat bottom runs from x -0.0224 to 0.0224.
                float halfW = s.z * 0.5f, halfH = s.w * 0.5f, bevel = Mathf.Min(halfW, halfH) * 0.38f;
                Vector2[] p =
                {
                    new(-halfW, -halfH + bevel), new(-halfW + bevel, -halfH),
                    new(halfW - bevel, -halfH), new(halfW, -halfH + bevel),
                    new(halfW, halfH - bevel), new(halfW - bevel, halfH),
                    new(-halfW + bevel, halfH), new(-halfW, halfH - bevel)
                };
                Vector3[] ring = new Vector3[8];
                for (int i = 0; i < 8; i++) ring[i] = new(p[i].x, p[i].y + s.y, s.x);
                rings.Add(ring);
            }
            for (int r = 0; r < rings.Count - 1; r++)
                for (int i = 0; i < 8; i++)
                {
                    int j = (i + 1) % 8;
                    Face(color, rings[r][i], rings[r][j], rings[r + 1][j], rings[r + 1][i]);
                }
            // The first ring is reversed so the start cap faces opposite the end cap. Cloning
            // keeps rings[0] itself in its original order.
            Vector3[] inverted = (Vector3[])rings[0].Clone();
            Array.Reverse(inverted);
            Face(color, inverted);
            Face(color, rings[rings.Count - 1]);
        }

        /// <summary>
        /// Extrudes a (z, y) outline along x into a slab of the given width centred at offsetX,
        /// with bevelled edges. Four rings are made: the two outer ones are shrunk inward and the
        /// two inner ones are set in from the faces. For width 0.075 and bevel 0.004 the rings sit
        /// at -0.0375, -0.0335, 0.0335 and 0.0375.
        /// </summary>
        internal void Profile(int color, float width, float bevel, float offsetX, params Vector2[] p)
        {
            // c is the plain average of the points, not the area centroid. The outer rings shrink
            // toward it.
            Vector2 c = Vector2.zero;
            foreach (Vector2 q in p) c += q;
            c /= p.Length;
            bool clockwise = false;
            // Clockwise profiles are reversed so every profile is wound counter-clockwise.
            float sign = 0f;
            // Shoelace sum, twice the signed area. For (0,0), (1,0), (0,1) it gives 1, which is
            // counter-clockwise. The reversal acts on the passed array in place.
            for (int i = 0; i < p.Length; i++) sign += p[i].x * p[(i + 1) % p.Length].y - p[(i + 1) % p.Length].x * p[i].y;
            clockwise = sign < 0f;
            if (clockwise) Array.Reverse(p);
            Vector3[][] rings = new Vector3[4][];
            for (int ring = 0; ring < 4; ring++)
            {
                float x = ring switch { 0 => -width * 0.5f, 1 => -width * 0.5f + bevel, 2 => width * 0.5f - bevel, _ => width * 0.5f }
                    + offsetX;
                rings[ring] = new Vector3[p.Length];
                for (int i = 0; i < p.Length; i++)
                {
                    Vector2 q = p[i];
                    // MoveTowards moves each outer-ring point up to bevel toward c and never past
                    // it, so small outlines cannot turn inside out.
                    if (ring is 0 or 3) q = Vector2.MoveTowards(q, c, bevel);
                    rings[ring][i] = new Vector3(x, q.y, q.x);
                }
            }
            // Three bands join the four rings: outer bevel, flat side wall, outer bevel.
            for (int band = 0; band < 3; band++)
                for (int i = 0; i < p.Length; i++)
                {
                    int j = (i + 1) % p.Length;
                    Face(color, rings[band][j], rings[band][i], rings[band + 1][i], rings[band + 1][j]);
                }
            Face(color, rings[0]);
            // The far cap reverses ring 3 so it faces opposite the cap on ring 0.
            Vector3[] inverse = (Vector3[])rings[3].Clone();
            Array.Reverse(inverse);
            Face(color, inverse);
        }

        /// <summary>
        /// Builds a count-sided tube from a to b. The radius at b is tipRadius, or radius if that
        /// is left negative. Ends are solid fan caps, or ring faces with a colour-6 bore when inner
        /// is above 0. The bore keeps the inner radius at both ends.
        /// </summary>
        internal void Tube(int color, Vector3 a, Vector3 b, float radius, float inner = 0f, int count = 12, float tipRadius = -1f)
        {
            Vector3 d = (b - a).normalized;
            // The helper axis switches to forward when d is nearly vertical (|d.y| ≥ 0.9), so the
            // cross product never comes out near zero. Zero length makes d zero, and the frame
            // then has no direction.
            Vector3 u = Vector3.Cross(d, Mathf.Abs(d.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
            Vector3 w = Vector3.Cross(d, u);
            if (tipRadius < 0f) tipRadius = radius;
            for (int i = 0; i < count; i++)
            {
                // Each segment covers 2π / count; with the default 12 that is 30°.
                float a0 = i * Mathf.PI * 2 / count, a1 = (i + 1) * Mathf.PI * 2 / count;
                Vector3 p0 = u * Mathf.Cos(a0) + w * Mathf.Sin(a0), p1 = u * Mathf.Cos(a1) + w * Mathf.Sin(a1);
                Face(color, a + p0 * radius, a + p1 * radius, b + p1 * tipRadius, b + p0 * tipRadius);
                if (inner > 0f)
                {
                    Face(color, b + p0 * tipRadius, b + p1 * tipRadius, b + p1 * inner, b + p0 * inner);
                    Face(6, b + p0 * inner, b + p1 * inner, a + p1 * inner, a + p0 * inner);
                    Face(color, a + p1 * radius, a + p0 * radius, a + p0 * inner, a + p1 * inner);
                }
                else
                {
                    // Solid ends are fanned from the axis points a and b. Each segment adds 3
                    // faces in total, against 4 when the tube is hollow.
                    Face(color, a, a + p1 * radius, a + p0 * radius);
                    Face(color, b, b + p0 * tipRadius, b + p1 * tipRadius);
                }
            }
        }

        /// <summary>
        /// Joins consecutive points with 6-sided solid tubes. n points give n - 1 segments with
        /// overlapping capped joints; fewer than two points add nothing.
        /// </summary>
        internal void Path(int color, float radius, params Vector3[] p)
        {
            for (int i = 0; i < p.Length - 1; i++) Tube(color, p[i], p[i + 1], radius, 0f, 6);
        }

        /// <summary>
        /// Draws a screw head 0.002 long, pushed outward along the sign of x, with a thin
        /// four-sided slot 1.04 × radius tall just past its face. Mathf.Sign treats an x of 0 as
        /// positive.
        /// </summary>
        internal void Pin(float x, float y, float z, float radius = 0.0035f)
        {
            float side = Mathf.Sign(x);
            Tube(2, new Vector3(x, y, z), new Vector3(x + side * 0.002f, y, z), radius, 0f, 8);
            Tube(6, new Vector3(x + side * 0.0021f, y - radius * 0.52f, z), new Vector3(x + side * 0.0021f, y + radius * 0.52f, z), radius * 0.12f, 0f, 4);
        }

        internal void Rail(float from, float to, float y, float width)
        {
            // The base strip is 80% of the full width and sits 0.005 below the slats.
            Loft(0, S(from, y - 0.005f, width * 0.8f, 0.012f), S(to, y - 0.005f, width * 0.8f, 0.012f));
            // Slats are 0.009 long and repeat every 0.018. For from -0.252 and to -0.078 they
            // start at -0.247, -0.229, … -0.085, which makes ten; the next, at -0.067, fails the
            // test.
            for (float z = from + 0.005f; z < to - 0.006f; z += 0.018f)
                Loft(1, S(z, y, width, 0.008f), S(z + 0.009f, y, width, 0.008f));
        }

        /// <summary>
        /// Builds an octagonal frame from z -0.2 to 0.27. The first band widens from 0.96 to full
        /// scale and the last narrows back, which chamfers both outer edges. A front face then
        /// joins the outer ring to the inner opening, a back face closes the other end, and a
        /// colour-6 inner wall lines the opening.
        /// </summary>
        internal void Window(int color)
        {
            Vector2[] outer = { new(-0.64f, -0.38f), new(-0.54f, -0.49f), new(0.54f, -0.49f), new(0.64f, -0.38f), new(0.64f, 0.43f), new(0.46f, 0.66f), new(-0.46f, 0.66f), new(-0.64f, 0.43f) };
            Vector2[] inner = { new(-0.49f, -0.285f), new(-0.385f, -0.39f), new(0.385f, -0.39f), new(0.49f, -0.285f), new(0.49f, 0.365f), new(0.385f, 0.47f), new(-0.385f, 0.47f), new(-0.49f, 0.365f) };
            float[] z = { -0.2f, -0.16f, 0.22f, 0.27f };
            for (int band = 0; band < 3; band++)
                for (int i = 0; i < 8; i++)
                {
                    int j = (i + 1) % 8;
                    float outerScale = band == 0 ? 0.96f : 1f;
                    float innerScale = band == 2 ? 0.96f : 1f;
                    Face(color, new(outer[i].x * outerScale, outer[i].y * outerScale, z[band]), new(outer[j].x * outerScale, outer[j].y * outerScale, z[band]),
                        new(outer[j].x * innerScale, outer[j].y * innerScale, z[band + 1]), new(outer[i].x * innerScale, outer[i].y * innerScale, z[band + 1]));
                }
            for (int i = 0; i < 8; i++)
            {
                int j = (i + 1) % 8;
                Vector3 a = new(inner[i].x, inner[i].y, -0.2f), b = new(inner[j].x, inner[j].y, -0.2f);
                Vector3 A = new(outer[i].x * 0.96f, outer[i].y * 0.96f, -0.2f), B = new(outer[j].x * 0.96f, outer[j].y * 0.96f, -0.2f);
                Face(1, B, A, a, b);
                // -0.2 + 0.47 = 0.27, the last z station, so the back face closes the frame flush
                // with the outer bands.
                Face(color, A + Vector3.forward * 0.47f, B + Vector3.forward * 0.47f, b + Vector3.forward * 0.47f, a + Vector3.forward * 0.47f);
                Face(6, b, a, a + Vector3.forward * 0.47f, b + Vector3.forward * 0.47f);
            }
        }

        /// <summary>
        /// Shifts each point by offsetX in space, then maps it into part's local space. Vertices
        /// must be set before triangles so every index is in range.
        /// </summary>
        internal Mesh Mesh(Transform space, Transform part, float offsetX = 0f)
        {
            var local = new List<Vector3>(v.Count);
            foreach (Vector3 p in v) local.Add(part.InverseTransformPoint(space.TransformPoint(p + Vector3.right * offsetX)));
            var m = new Mesh { name = "JALTANIX 20261006 authored " + part.name };
            // Above 65000 vertices the index format switches to 32-bit, since 16-bit indices
            // cannot go past 65535.
            if (local.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(local);
            m.SetTriangles(tri, 0);
            m.SetUVs(0, uv);
            // Normals are rebuilt from the unwelded faces, so each face keeps its own shading.
            m.RecalculateNormals();
            m.RecalculateBounds();
            m.SetUVs(1, surface);
            m.SetUVs(2, semantics);
            m.SetUVs(3, surface);
            return m;
        }

        /// <summary>
        /// Reuses the named child if it exists, or creates it with the parent's layer and an
        /// identity local transform. Each call builds a new mesh and assigns it, reuses existing
        /// filter and renderer components, sets Finish, and turns the renderer on.
        /// </summary>
        internal void Apply(Transform visual, string name, float x = 0)
        {
            Transform node = visual.Find(name);
            if (!node) { node = new GameObject(name).transform; node.SetParent(visual, false); node.gameObject.layer = visual.gameObject.layer; }
            var filter = node.GetComponent<MeshFilter>(); if (!filter) filter = node.gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = Mesh(visual, node, x);
            var renderer = node.GetComponent<MeshRenderer>(); if (!renderer) renderer = node.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = JaltanixWeaponPolish.Finish;
            renderer.enabled = true;
        }
    }
}
