/*
 * Builds low-poly weapon models as Unity GameObject hierarchies. CreateVisual picks one of four
 * builders, and each builder follows the same order: it calls Begin, adds geometry to named Shape
 * accumulators through Part, Box, Tube and the Shape primitives, places empty socket transforms,
 * and then calls FinishWeapon. FinishWeapon turns every accumulated Shape into its own child with
 * a MeshFilter and MeshRenderer, adds the hand sockets, checks a triangle and renderer budget, and
 * scales the root. All builders share the static shapes, root, weaponName and Finish fields, so
 * one build must finish before the next begins, and each Begin discards the previous accumulators.
 * Shape.Face is the one place where vertices and their per-vertex data are produced, and every
 * other primitive reduces to faces. CreateAbyssMuzzle builds a standalone attachment mesh and
 * shares only the Finish field with the weapon builders.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
public static class BuildNewJaltanixWeapons
{
    /// <summary>
    /// Accumulators keyed by part name. Part fills this lazily, Begin clears it, and FinishWeapon
    /// makes one child GameObject per entry, so every distinct name becomes a separate renderer
    /// that counts toward the 12-renderer budget.
    /// </summary>
    private static readonly Dictionary<string, Shape> shapes = new Dictionary<string, Shape>();
    /// <summary>
    /// Root of the hierarchy under construction. Socket, FeedBelt, RotarySights and FinishWeapon
    /// all read it, so each of them must run after Begin has assigned it.
    /// </summary>
    private static GameObject root;
    /// <summary>
    /// FinishWeapon and MotionSockets compare this name to choose per-weapon pivots and hand
    /// positions; it also appears in the budget exception message.
    /// </summary>
    private static string weaponName;
    /// <summary>
    /// Material assigned to every renderer this class creates. Both public entry points set it
    /// before any geometry is built.
    /// </summary>
    private static Material Finish;
    /// <summary>
    /// Dispatches on the exact, case-sensitive name, and "AbyssLance" routes through Abyss to
    /// AbyssAnzio. An unknown name throws before Begin runs, so the previous build's state stays in
    /// place. The returned root has already been scaled by FinishWeapon.
    /// </summary>
    public static GameObject CreateVisual(string name, Material material)
    {
        Finish = material;
        switch (name)
        {
            case "Blackfin": Blackfin(); break;
            case "Ironstorm": Ironstorm(); break;
            case "AbyssLance": Abyss(); break;
            case "Maelstrom": Maelstrom(); break;
            default: throw new ArgumentException("Unknown weapon: " + name);
        }
        return root;
    }

    public static GameObject CreateAbyssMuzzle(string type, Material material)
    {
        Finish = material;
        // A suppressor gets radius .068 and length .29. Any other type string falls through to the
        // brake branch of NewMuzzle with radius .064 and length .13.
        return NewMuzzle("AbyssLance", type, type == "Suppressor" ? 0.068f : 0.064f, type == "Suppressor" ? 0.29f : 0.13f);
    }

    // Profile builders
    private static Vector4 S(float z, float y, float w, float h)
    {
        // Packs one Loft station. x is the position along world z, y is the section's center
        // height, z is its width and w is its height.
        return new Vector4(z, y, w, h);
    }
    private static Vector2 P(float z, float y)
    {
        // Builds one outline point for Profile. Its x becomes world z and its y stays world y.
        return new Vector2(z, y);
    }
    /// <summary>
    /// Accumulates faces for one part in the local space of whatever transform is later passed to
    /// Mesh as space.
    /// </summary>
    internal sealed class Shape
    {
        /// <summary>
        /// Face appends fresh vertices for every polygon and shares none between faces. This keeps
        /// the five per-vertex lists parallel and equal in length, and lets RecalculateNormals
        /// shade each face flat.
        /// </summary>
        private readonly List<Vector3> v = new List<Vector3>();
        private readonly List<int> tri = new List<int>();
        private readonly List<Vector2> uv = new List<Vector2>();
        /// <summary>
        /// Projected face coordinates multiplied by 3. Mesh writes them to UV1 and UV3.
        /// </summary>
        private readonly List<Vector2> surface = new List<Vector2>();
        /// <summary>
        /// The pair (color, class) for each vertex. Mesh writes it to UV2.
        /// </summary>
        private readonly List<Vector2> semantics = new List<Vector2>();
        internal float PixelDensity = 112f;
        internal int VertexCount { get { return v.Count; } }
        /// <summary>
        /// Adds one convex polygon. The point order decides the facing, and Loft, Profile and Tube
        /// reverse or order their points to keep caps and walls consistent.
        /// </summary>
        internal void Face(int color, params Vector3[] p)
        {
            // The normal comes only from the first three points. If those points are collinear,
            // normalized yields the zero vector and the face falls into class 2.
            int bv = v.Count; Vector3 n = Vector3.Cross(p[1] - p[0], p[2] - p[0]).normalized;
            // Classifies the face by its normal. For example, n = (0, 1, 0) gives 3 (facing up), n
            // = (0, -1, 0) gives 0, n = (-1, 0, 0) gives 1, and n = (0, 0, 1) gives 2.
            int cls = n.y > .45f ? 3 : (n.y < -.35f ? 0 : (n.x < -.4f ? 1 : 2));
            Vector2 mn = NewWeaponSurfaces.Project(p[0], n), mx = mn;
            // Finds the bounding rectangle of the projected polygon. PixelUV receives its corner
            // and size, so the UVs depend on the face's own extent.
            foreach (Vector3 point in p) { Vector2 projectedPoint = NewWeaponSurfaces.Project(point, n); mn = Vector2.Min(mn, projectedPoint); mx = Vector2.Max(mx, projectedPoint); }
            foreach (Vector3 point in p)
            {
                Vector2 projectedPoint = NewWeaponSurfaces.Project(point, n);
                v.Add(point);
                uv.Add(NewWeaponSurfaces.PixelUV(color, cls, projectedPoint, mn, mx - mn, PixelDensity));
                surface.Add(projectedPoint * 3f);
                semantics.Add(new Vector2(color, cls));
            }
            // Fan triangulation from the first point, giving n-2 triangles. A quad becomes (bv,
            // bv+1, bv+2) and (bv, bv+2, bv+3), which is correct only for convex outlines.
            for (int i = 1; i < p.Length - 1; i++) tri.AddRange(new[] { bv, bv + i, bv + i + 1 });
        }
        /// <summary>
        /// Sweeps an octagonal section through the stations in the order given. Sections are always
        /// centered at x = 0, which is why Box falls back to Profile when it needs an x offset.
        /// </summary>
        internal void Loft(int color, params Vector4[] stations)
        {
            List<Vector3[]> ring = new List<Vector3[]>();
            foreach (Vector4 e in stations)
            {
                // The corner cut is 38% of the smaller half-extent. A .068 by .045 station gives
                // hw .034, hh .0225 and k ≈ .00855.
                float hw = e.z * .5f, hh = e.w * .5f, k = Mathf.Min(hw, hh) * .38f;
                // Eight points go counter-clockwise from the lower-left edge, each rectangle
                // corner replaced by two points k apart.
                Vector2[] o = { new Vector2(-hw, -hh + k), new Vector2(-hw + k, -hh), new Vector2(hw - k, -hh), new Vector2(hw, -hh + k), new Vector2(hw, hh - k), new Vector2(hw - k, hh), new Vector2(-hw + k, hh), new Vector2(-hw, hh - k) };
                Vector3[] r = new Vector3[8]; for (int i = 0; i < 8; i++) r[i] = new Vector3(o[i].x, o[i].y + e.y, e.x);
                ring.Add(r);
            }
            // Joins each station to the next with eight side quads. At least one station is
            // required because both caps index the rings.
            for (int s = 0; s < ring.Count - 1; s++) for (int i = 0; i < 8; i++)
                {
                    int j = (i + 1) % 8; Face(color, ring[s][i], ring[s][j], ring[s + 1][j], ring[s + 1][i]);
                }
            // The first ring is reversed so the back cap faces the opposite way to the front cap.
            // The ring is cloned first so the side faces already built from it are unaffected.
            Vector3[] back = (Vector3[])ring[0].Clone(); Array.Reverse(back); Face(color, back);
            Face(color, ring[ring.Count - 1]);
        }
        /// <summary>
        /// Extrudes a 2D outline in the (z, y) plane across x, chamfering both side faces. The
        /// outline must be roughly convex around its point average for the inset to stay inside.
        /// </summary>
        internal void Profile(int color, float width, float bevel, float offsetX, params Vector2[] p)
        {
            // The center is the plain average of the points, not the area centroid, and it is the
            // target for the bevel inset.
            Vector2 center = Vector2.zero; foreach (Vector2 q in p) center += q; center /= p.Length;
            // Twice the signed shoelace area. If it is negative the outline is reversed to a
            // single winding so the walls face outward, and this reverses the caller's params
            // array in place.
            float area = 0f; for (int i = 0; i < p.Length; i++) area += p[i].x * p[(i + 1) % p.Length].y - p[(i + 1) % p.Length].x * p[i].y;
            if (area < 0) Array.Reverse(p);
            Vector3[][] ring = new Vector3[4][];
            for (int cross = 0; cross < 4; cross++)
            {
                // Four x stations. Width .075 with bevel .006 gives -.0375, -.0315, .0315 and
                // .0375 before offsetX is added.
                float xValue = cross == 0 ? -width * .5f : cross == 1 ? -width * .5f + bevel : cross == 2 ? width * .5f - bevel : width * .5f;
                xValue += offsetX;
                ring[cross] = new Vector3[p.Length];
                for (int i = 0; i < p.Length; i++)
                {
                    Vector2 q = p[i];
                    // Only the two outermost stations pull each point bevel units toward the
                    // center, which forms the chamfer between each side face and the walls.
                    if (cross == 0 || cross == 3) q = Vector2.MoveTowards(q, center, bevel);
                    ring[cross][i] = new Vector3(xValue, q.y, q.x);
                }
            }
            for (int cross = 0; cross < 3; cross++) for (int i = 0; i < p.Length; i++)
                {
                    // Three bands of quads join the four stations around the outline, closing from
                    // the last point back to the first.
                    int j = (i + 1) % p.Length; Face(color, ring[cross][j], ring[cross][i], ring[cross + 1][i], ring[cross + 1][j]);
                }
            // The cap at -x uses the ring as is, while the cap at +x is reversed so the two face
            // opposite ways.
            Face(color, ring[0]);
            Vector3[] finish = (Vector3[])ring[3].Clone(); Array.Reverse(finish); Face(color, finish);
        }
        /// <summary>
        /// Builds a cylinder or cone from a to b with count segments. tipRadius below zero means
        /// the same radius at b, and a positive inner makes it a hollow sleeve.
        /// </summary>
        internal void Tube(int color, Vector3 a, Vector3 b, float radius, float inner = 0, int count = 12, float tipRadius = -1)
        {
            Vector3 axis = (b - a).normalized;
            if (tipRadius < 0f) tipRadius = radius;
            // The perpendicular basis is crossed with up unless the axis is nearly vertical (|y| ≥
            // .9), where up would give a near-zero cross product; in that case forward is used
            // instead.
            Vector3 v = Vector3.Cross(axis, Mathf.Abs(axis.y) < .9f ? Vector3.up : Vector3.forward).normalized, h = Vector3.Cross(axis, v);
            for (int i = 0; i < count; i++)
            {
                float t1 = i * Mathf.PI * 2 / count, t2 = (i + 1) * Mathf.PI * 2 / count;
                Vector3 c1 = v * Mathf.Cos(t1) + h * Mathf.Sin(t1), c2 = v * Mathf.Cos(t2) + h * Mathf.Sin(t2);
                // Outer wall segment, which tapers from radius at a to tipRadius at b.
                Face(color, a + c1 * radius, a + c2 * radius, b + c2 * tipRadius, b + c1 * tipRadius);
                // When hollow, each segment adds an annular cap at b, an inner wall in color 6 at
                // constant radius inner, and an annular cap at a. When solid, it adds triangle
                // caps fanned from the axis points a and b.
                if (inner > 0)
                {
                    Face(color, b + c1 * tipRadius, b + c2 * tipRadius, b + c2 * inner, b + c1 * inner);
                    Face(6, b + c1 * inner, b + c2 * inner, a + c2 * inner, a + c1 * inner);
                    Face(color, a + c2 * radius, a + c1 * radius, a + c1 * inner, a + c2 * inner);
                }
                else { Face(color, a, a + c2 * radius, a + c1 * radius); Face(color, b, b + c1 * tipRadius, b + c2 * tipRadius); }
            }
        }
        /// <summary>
        /// Chains six-sided solid tubes between consecutive points, each segment capped on its own.
        /// Fewer than two points produce nothing.
        /// </summary>
        internal void Path(int color, float radius, params Vector3[] p)
        {
            for (int i = 0; i < p.Length - 1; i++) Tube(color, p[i], p[i + 1], radius, 0, 6);
        }
        /// <summary>
        /// A short 8-sided head sticking .002 outward from the side at x, plus a thin color-6 bar
        /// across it.
        /// </summary>
        internal void Pin(float x, float y, float z, float radius = .0035f)
        {
            // Mathf.Sign returns 1 for zero, so a pin at x = 0 points toward +x.
            float sign = Mathf.Sign(x); Tube(2, new Vector3(x, y, z), new Vector3(x + sign * .002f, y, z), radius, 0, 8);
            // The bar starts .0001 beyond the head face and spans 1.04 times the radius
            // vertically.
            Tube(6, new Vector3(x + sign * .0021f, y - radius * .52f, z), new Vector3(x + sign * .0021f, y + radius * .52f, z), radius * .12f, 0, 4);
        }
        /// <summary>
        /// A flat base strip plus evenly spaced crossbars along z. Both are lofts, so the rail is
        /// always centered at x = 0.
        /// </summary>
        internal void Rail(float from, float to, float y, float width)
        {
            // The base is 80% of the rail width, .012 tall and centered .005 below y.
            Loft(0, S(from, y - .005f, width * .8f, .012f), S(to, y - .005f, width * .8f, .012f));
            // Crossbars are .009 long every .018, starting .005 after from and stopping before to
            // - .006. From -.17 to .38 this gives roughly 30 bars.
            for (float z = from + .005f; z < to - .006f; z += .018f) Loft(1, S(z, y, width, .008f), S(z + .009f, y, width, .008f));
        }
        /// <summary>
        /// An octagonal frame in unit-sized coordinates along z from -.2 to .27, with an inset
        /// ring, a front ring and an inner sleeve around an opening.
        /// </summary>
        internal void Window(int color)
        {
            Vector2[] o = { new Vector2(-.64f, -.38f), new Vector2(-.54f, -.49f), new Vector2(.54f, -.49f), new Vector2(.64f, -.38f), new Vector2(.64f, .43f), new Vector2(.46f, .66f), new Vector2(-.46f, .66f), new Vector2(-.64f, .43f) };
            Vector2[] i = { new Vector2(-.49f, -.285f), new Vector2(-.385f, -.39f), new Vector2(.385f, -.39f), new Vector2(.49f, -.285f), new Vector2(.49f, .365f), new Vector2(.385f, .47f), new Vector2(-.385f, .47f), new Vector2(-.49f, .365f) };
            // Z positions of the three outer bands.
            float[] z = { -.2f, -.16f, .22f, .27f };
            for (int g = 0; g < 3; g++) for (int k = 0; k < 8; k++)
                {
                    int l = (k + 1) % 8;
                    // The first band starts at 96% scale and the last band ends at 96%, so the
                    // outer shell narrows at both ends.
                    float a = g == 0 ? .96f : 1f, b = g == 2 ? .96f : 1f;
                    Face(color, new Vector3(o[k].x * a, o[k].y * a, z[g]), new Vector3(o[l].x * a, o[l].y * a, z[g]), new Vector3(o[l].x * b, o[l].y * b, z[g + 1]), new Vector3(o[k].x * b, o[k].y * b, z[g + 1]));
                }
            for (int k = 0; k < 8; k++)
            {
                int l = (k + 1) % 8;
                // Pairs each point of the inner outline with the matching point of the 96%-scaled
                // outer outline at the rear plane z = -.2.
                Vector3 glassOuter1 = new Vector3(i[k].x, i[k].y, -.2f), glassOuter2 = new Vector3(i[l].x, i[l].y, -.2f), seatOuter1 = new Vector3(o[k].x * .96f, o[k].y * .96f, -.2f), seatOuter2 = new Vector3(o[l].x * .96f, o[l].y * .96f, -.2f);
                Face(1, seatOuter2, seatOuter1, glassOuter1, glassOuter2);
                // Shifting by .47 moves the rear plane (-.2) to the front plane (.27).
                Face(color, seatOuter1 + Vector3.forward * .47f, seatOuter2 + Vector3.forward * .47f, glassOuter2 + Vector3.forward * .47f, glassOuter1 + Vector3.forward * .47f);
                Face(6, glassOuter2, glassOuter1, glassOuter1 + Vector3.forward * .47f, glassOuter2 + Vector3.forward * .47f);
            }
        }
        /// <summary>
        /// Turns the accumulated faces into a Mesh whose vertices are expressed in part's local
        /// space.
        /// </summary>
        internal Mesh Mesh(Transform space, Transform part, float offsetX = 0)
        {
            List<Vector3> converted = new List<Vector3>(v.Count);
            // Vertices are shifted along x by offsetX in space's local coordinates, then passed
            // through world space into part's local space. Moving part only moves the pivot,
            // because the geometry keeps its place relative to space.
            foreach (Vector3 d in v) converted.Add(part.InverseTransformPoint(space.TransformPoint(d + Vector3.right * offsetX)));
            Mesh mesh = new Mesh { name = "JALTANIX 20261006 authored " + part.name };
            // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit
            // indices.
            if (converted.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // Triangles must be set after the vertices they index, and normals and bounds are
            // recalculated only once both exist.
            mesh.SetVertices(converted); mesh.SetTriangles(tri, 0); mesh.SetUVs(0, uv); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // UV0 holds the pixel UVs, UV1 and UV3 the scaled surface coordinates, and UV2 the
            // (color, class) pair.
            mesh.SetUVs(1, surface); mesh.SetUVs(2, semantics); mesh.SetUVs(3, surface); return mesh;
        }
        /// <summary>
        /// Writes this shape into a named child of visual, creating the child and its components
        /// only if they are missing.
        /// </summary>
        internal void Apply(Transform visual, string name, float x = 0)
        {
            // A newly created child takes its parent's layer, and an existing child keeps its own.
            Transform t = visual.Find(name); if (!t) { t = new GameObject(name).transform; t.SetParent(visual, false); t.gameObject.layer = visual.gameObject.layer; }
            // Vertices are taken as visual-space coordinates and converted into the child's space,
            // shifted by x.
            MeshFilter filter = t.GetComponent<MeshFilter>(); if (!filter) filter = t.gameObject.AddComponent<MeshFilter>(); filter.sharedMesh = Mesh(visual, t, x);
            MeshRenderer renderer = t.GetComponent<MeshRenderer>(); if (!renderer) renderer = t.gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial = Finish; renderer.enabled = true;
        }
    }
    /// <summary>
    /// Get-or-create by name, so repeated calls with one name add to the same mesh.
    /// </summary>
    private static Shape Part(string name)
    {
        Shape s; if (!shapes.TryGetValue(name, out s)) { s = new Shape(); shapes.Add(name, s); } return s;
    }
    /// <summary>
    /// Adds a chamfered box centered at p with the given size.
    /// </summary>
    private static void Box(string group, int c, Vector3 p, Vector3 size)
    {
        // The bevel is 18% of the smaller cross dimension, capped at .004. A size of (.036, .021,
        // .028) gives min(.004, .00378) = .00378.
        Shape g = Part(group); float half = size.z * .5f, bevel = Mathf.Min(.004f, Mathf.Min(size.x, size.y) * .18f);
        // On the x = 0 axis the box is four lofted stations: the end sections are one bevel
        // smaller in width and height and set one bevel inside the full ones.
        if (Mathf.Abs(p.x) < .00001f) g.Loft(c, S(p.z - half, p.y, size.x - bevel, size.y - bevel), S(p.z - half + bevel, p.y, size.x, size.y), S(p.z + half - bevel, p.y, size.x, size.y), S(p.z + half, p.y, size.x - bevel, size.y - bevel));
        else g.Profile(c, size.x, bevel, p.x, P(p.z - half, p.y - size.y * .5f), P(p.z + half, p.y - size.y * .5f), P(p.z + half, p.y + size.y * .5f), P(p.z - half, p.y + size.y * .5f));
    }
    /// <summary>
    /// Shorthand that routes a tube into the named part.
    /// </summary>
    private static void Tube(string group, int c, Vector3 a, Vector3 b, float r, float inner = 0, int sides = 12)
    {
        Part(group).Tube(c, a, b, r, inner, sides);
    }
    /// <summary>
    /// An empty marker child of root at p. It is placed before FinishWeapon applies the scale, so
    /// it scales together with the meshes.
    /// </summary>
    private static void Socket(string name, Vector3 p) { var t = new GameObject(name).transform; t.SetParent(root.transform, false); t.localPosition = p; }
    /// <summary>
    /// A pistol grip at (z, y) in the named part, with grooves and a pin on both side faces at
    /// ±width/2, a trigger guard loop on the center line, and a trigger in the separate Trigger
    /// part.
    /// </summary>
    private static void Grip(string group, float z, float y, float width)
    {
        Shape g = Part(group);
        // Grip mass with a wrapped, pinned shell
        g.Profile(8, width, .006f, 0, P(z - .026f, y + .024f), P(z + .026f, y + .018f), P(z + .011f, y - .119f), P(z - .03f, y - .137f), P(z - .054f, y - .125f));
        for (int side = -1; side <= 1; side += 2)
        {
            for (int i = 0; i < 6; i++)
            {
                // Six short grooves per side, each .014 lower than the last and dropping .003 from
                // back to front.
                g.Path(9, .0018f, new Vector3(side * width * .5f, y - .029f - i * .014f, z - .034f), new Vector3(side * width * .5f, y - .032f - i * .014f, z + .006f));
            }
            g.Pin(side * width * .5f, y - .105f, z - .016f);
        }
        // Upper/lower trigger guard loops. Compact, connected and separate from the pistol grip.
        g.Path(0, .004f, new Vector3(0, y - .01f, z + .02f), new Vector3(0, y - .053f, z + .037f), new Vector3(0, y - .056f, z + .098f), new Vector3(0, y - .044f, z + .11f), new Vector3(0, y + .008f, z + .105f));
        // The trigger goes into its own part so it gets its own GameObject and renderer.
        Part("Trigger").Path(2, .004f, new Vector3(0, y + .024f, z + .058f), new Vector3(0, y - .027f, z + .05f), new Vector3(0, y - .033f, z + .059f));
    }
    /// <summary>
    /// Rear and front iron sights whose bodies span baseY to top, placed at z = rear and z = front.
    /// </summary>
    private static void Irons(float rear, float front, float baseY, float top)
    {
        // Heavy, sharp sparse rear aperture and square lamp-post front sight
        Box("RearIron", 9, new Vector3(0, (baseY + top) * .5f, rear), new Vector3(.036f, top - baseY, .028f));
        // The two rear ears sit off axis, so Box builds them through Profile.
        for (int side = -1; side <= 1; side += 2) Box("RearIron", 9, new Vector3(side * .012f, top + .006f, rear), new Vector3(.013f, .016f, .012f));
        Box("FrontIron", 9, new Vector3(0, (baseY + top) * .5f, front), new Vector3(.027f, top - baseY, .02f));
        Box("FrontIron", 2, new Vector3(0, top + .005f, front), new Vector3(.004f, .013f, .007f));
        // The sight line marker sits .012 above the top of the front posts.
        Socket("SightLine", new Vector3(0, top + .012f, front));
    }
    /// <summary>
    /// Adds pins, side plates, a bolt with handle and knob, and an ejection port marker to a
    /// receiver between z = rear and z = front with half-width half.
    /// </summary>
    private static void ReceiverDetail(float rear, float front, float half, float top)
    {
        for (int side = -1; side <= 1; side += 2)
        {
            // Four pins per side at the fractions .075, .325, .575 and .825 of the span from rear
            // to front.
            for (int i = 0; i < 4; i++) Part("Body").Pin(side * half, -.015f, Mathf.Lerp(rear, front, (i + .3f) / 4f), .004f);
            Box("Body", 2, new Vector3(side * (half + .001f), top - .014f, rear + .065f), new Vector3(.002f, .009f, .036f));
        }
        // This plate and the bolt are on the +x side only, matching where the handle sticks out.
        Box("Body", 6, new Vector3(half + .001f, top - .032f, (rear + front) * .5f), new Vector3(.002f, .026f, .082f));
        // Bolt parts go into their own part so they can be moved apart from the body.
        Box("Bolt", 2, new Vector3(half + .004f, top - .031f, (rear + front) * .5f), new Vector3(.007f, .018f, .055f));
        Tube("Bolt", 0, new Vector3(half, top - .03f, rear + .06f), new Vector3(half + .04f, top - .03f, rear + .06f), .006f, 0, 8);
        Tube("Bolt", 8, new Vector3(half + .031f, top - .038f, rear + .06f), new Vector3(half + .031f, top - .021f, rear + .06f), .009f, 0, 8);
        Socket("EjectionPort", new Vector3(half + .01f, top - .032f, (rear + front) * .5f));
    }
    /// <summary>
    /// Resets the shared state for a new weapon. The previous root is only dereferenced, not
    /// destroyed, so the caller keeps ownership of earlier results.
    /// </summary>
    private static void Begin(string name)
    {
        weaponName = name;
        shapes.Clear();
        root = new GameObject(name + "Visual");
    }
    /// <summary>
    /// Muzzle and MuzzleSocket are two markers at the same point.
    /// </summary>
    private static void StandardSockets(Vector3 muzzle, Vector3 right, Vector3 left, Vector3 sight, Vector3 under)
    {
        Socket("Muzzle", muzzle); Socket("MuzzleSocket", muzzle); Socket("RightGrip", right); Socket("LeftGrip", left); Socket("SightSocket", sight); Socket("UnderbarrelSocket", under);
    }
    /// <summary>
    /// Blackfin: a slab receiver, stock and finned handguard around a hollow barrel, finished at
    /// scale .55.
    /// </summary>
    private static void Blackfin()
    {
        Begin("Blackfin");
        // One connected slab chassis with a two-sided separated pistol grip.
        Shape g = Part("Body");
        g.Profile(0, .075f, .006f, 0, P(-.18f, -.028f), P(.11f, -.03f), P(.14f, .028f), P(.105f, .075f), P(-.155f, .075f), P(-.187f, .043f));
        g.Loft(1, S(-.16f, .067f, .068f, .045f), S(.12f, .067f, .068f, .045f));
        Grip("Body", -.108f, -.037f, .046f);
        // A round tube runs back from the receiver to the stock along the axis at y = .026.
        Tube("Body", 1, new Vector3(0, .026f, -.18f), new Vector3(0, .026f, -.4f), .019f, 0, 12);
        // The color-8 stock outline, extruded .068 wide.
        g.Profile(8, .068f, .007f, 0, P(-.45f, -.106f), P(-.41f, -.099f), P(-.348f, -.01f), P(-.225f, .002f), P(-.218f, .06f), P(-.435f, .059f));
        // Rear-stock spine and butt plate loft into the receiver.
        Box("Body", 9, new Vector3(0, .068f, -.338f), new Vector3(.076f, .021f, .17f)); Box("Body", 6, new Vector3(0, -.023f, -.444f), new Vector3(.081f, .169f, .021f));
        Tube("Body", 2, new Vector3(-.048f, .024f, -.273f), new Vector3(.048f, .024f, -.273f), .005f, 0, 12);
        Box("Body", 1, new Vector3(0, .014f, .25f), new Vector3(.077f, .016f, .275f)); Box("Body", 0, new Vector3(0, .077f, .25f), new Vector3(.068f, .016f, .275f));
        for (int side = -1; side <= 1; side += 2)
        {
            // Seven fins per side at x = ±.039, spaced .038 along z from .125, the last at z ≈
            // .353.
            for (int i = 0; i < 7; i++) Box("Body", 0, new Vector3(side * .039f, .045f, .125f + i * .038f), new Vector3(.011f, .055f, .013f));
            g.Path(2, .0014f, new Vector3(side * .044f, .027f, .134f), new Vector3(side * .044f, .027f, .366f));
        }
        // Low square top rail and altered sight row. A scope rail integrates with
        // the receiver rather than sitting as a bolted-on block.
        g.Rail(-.17f, .38f, .102f, .0367f); Tube("Body", 1, new Vector3(0, .045f, .11f), new Vector3(0, .045f, .59f), .012f, .006f, 12);
        Tube("Body", 2, new Vector3(0, .045f, .381f), new Vector3(0, .045f, .4f), .019f, .012f, 12);
        Tube("Body", 0, new Vector3(0, .045f, .578f), new Vector3(0, .045f, .623f), .019f, .007f, 12);
        // Three pairs of thin slots on the muzzle, .009 apart.
        for (int i = 0; i < 3; i++) for (int side = -1; side <= 1; side += 2) Box("Body", 6, new Vector3(side * .0185f, .045f, .588f + i * .009f), new Vector3(.002f, .01f, .004f));
        // Separable magazine
        Part("MagazineVisual").Profile(1, .05f, .004f, 0, P(-.005f, -.02f), P(.078f, -.02f), P(.081f, -.16f), P(.013f, -.163f));
        for (int side = -1; side <= 1; side += 2) for (int i = 0; i < 3; i++) Box("MagazineVisual", 0, new Vector3(side * .026f, -.091f, .021f + i * .018f), new Vector3(.003f, .106f, .004f));
        Box("MagazineVisual", 9, new Vector3(0, -.161f, .045f), new Vector3(.058f, .011f, .086f));
        ReceiverDetail(-.17f, .1f, .039f, .069f); Irons(-.13f, .36f, .092f, .113f);
        StandardSockets(new Vector3(0, .045f, .625f), new Vector3(0, -.11f, -.127f), new Vector3(0, .009f, .235f), new Vector3(0, .106f, -.023f), new Vector3(0, .002f, .258f));
        FinishWeapon(.55f);
    }
    /// <summary>
    /// Ironstorm: a wide receiver with a separately pivoted feed cover, a cage-wrapped barrel, a
    /// side belt box and an animated belt, finished at scale .58.
    /// </summary>
    private static void Ironstorm()
    {
        Begin("Ironstorm");
        Shape g = Part("Body");
        // Low receiver with an integrated upper feed cover.
        g.Profile(0, .109f, .009f, 0, P(-.224f, -.047f), P(.17f, -.047f), P(.196f, .035f), P(.158f, .111f), P(-.208f, .105f));
        Grip("Body", -.149f, -.049f, .057f);
        g.Profile(8, .075f, .008f, 0, P(-.48f, -.129f), P(-.438f, -.12f), P(-.37f, -.058f), P(-.233f, -.026f), P(-.23f, .057f), P(-.477f, .045f));
        Box("Body", 1, new Vector3(0, -.002f, -.226f), new Vector3(.062f, .07f, .066f)); Box("Body", 6, new Vector3(0, -.042f, -.483f), new Vector3(.085f, .174f, .021f));
        Box("FeedCover", 1, new Vector3(0, .113f, -.041f), new Vector3(.115f, .032f, .318f));
        // The rail sits on the FeedCover part, so it moves with the cover pivot set in
        // FinishWeapon.
        Part("FeedCover").Rail(-.18f, .115f, .140f, .0348f);
        // This cross tube lies at (0, .103, .134), the point FinishWeapon uses as the FeedCover
        // pivot.
        Tube("Body", 2, new Vector3(-.066f, .103f, .134f), new Vector3(.066f, .103f, .134f), .013f, 0, 12);
        Tube("Body", 1, new Vector3(0, .054f, .140f), new Vector3(0, .054f, .62f), .019f, .009f, 12);
        // Three hollow rings around the barrel axis at z = .19, .34 and .49.
        foreach (float z in new[] { .19f, .34f, .49f }) Tube("Body", 0, new Vector3(0, .054f, z), new Vector3(0, .054f, z + .016f), .047f, .025f, 12);
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI * .25f; Vector3 o = new Vector3(Mathf.Cos(a) * .039f, Mathf.Sin(a) * .039f, 0);
            // Eight rods spaced 45° apart at radius .039 join the three rings along z.
            Tube("Body", 0, new Vector3(0, .054f, .19f) + o, new Vector3(0, .054f, .49f) + o, .007f, 0, 6);
        }
        Box("Body", 8, new Vector3(0, -.005f, .325f), new Vector3(.087f, .045f, .222f));
        for (int i = 0; i < 7; i++) Box("Body", 9, new Vector3(0, -.03f, .227f + i * .03f), new Vector3(.085f, .008f, .011f));
        Tube("Body", 2, new Vector3(0, .054f, .592f), new Vector3(0, .054f, .658f), .028f, .011f, 12);
        // Belt magazine projecting below, with a continuous strip beside it
        Part("MagazineVisual").Profile(8, .158f, .012f, -.072f, P(-.08f, -.069f), P(.11f, -.065f), P(.12f, -.258f), P(-.095f, -.258f));
        Box("MagazineVisual", 1, new Vector3(-.072f, -.068f, .012f), new Vector3(.178f, .023f, .222f));
        for (int side = -1; side <= 1; side += 2) for (int i = 0; i < 3; i++) Box("MagazineVisual", 0, new Vector3(-.072f + side * .082f, -.158f, -.053f + i * .058f), new Vector3(.006f, .16f, .012f));
        // The curved animated belt and its two fixed end rounds.
        FeedBelt(false);
        for (int side = -1; side <= 1; side += 2)
        {
            Box("Body", 1, new Vector3(side * .057f, -.007f, -.07f), new Vector3(.009f, .033f, .25f));
            // Five pins per side, .05 apart from z = -.172.
            for (int i = 0; i < 5; i++) g.Pin(side * .064f, -.006f, -.172f + i * .05f, .005f);
            g.Path(2, .0016f, new Vector3(side * .061f, .023f, -.186f), new Vector3(side * .061f, .026f, .055f));
        }
        Box("FrontIron", 1, new Vector3(0, .101f, .47f), new Vector3(.032f, .028f, .034f));
        ReceiverDetail(-.205f, .154f, .057f, .105f); Irons(-.17f, .47f, .105f, .16f);
        StandardSockets(new Vector3(0, .054f, .66f), new Vector3(0, -.12f, -.17f), new Vector3(0, -.019f, .32f), new Vector3(0, .144f, -.035f), new Vector3(0, -.036f, .32f));
        FinishWeapon(.58f);
    }
    /// <summary>
    /// AbyssLance is built by AbyssAnzio.
    /// </summary>
    private static void Abyss() { AbyssAnzio(); }
    /// <summary>
    /// Maelstrom: a stationary housing, side pod, carry handle and grip, plus a separate six-barrel
    /// Rotor part, finished at scale .62.
    /// </summary>
    private static void Maelstrom()
    {
        Begin("Maelstrom");
        Shape g = Part("Body");
        // Stationary housing and barrel only. The spinning rotors are separate meshes.
        Tube("Body", 0, new Vector3(0, .012f, -.31f), new Vector3(0, .012f, .08f), .09f, 0, 16);
        Tube("Body", 1, new Vector3(0, .012f, -.313f), new Vector3(0, .012f, -.29f), .103f, 0, 16);
        Tube("Body", 1, new Vector3(0, .012f, .040f), new Vector3(0, .012f, .085f), .108f, .077f, 16);
        // A side cylinder at x = .112, with a larger front section and seven rings added below.
        Tube("Body", 8, new Vector3(.112f, .033f, -.244f), new Vector3(.112f, .033f, -.041f), .044f, 0, 12);
        Tube("Body", 1, new Vector3(.112f, .033f, -.047f), new Vector3(.112f, .033f, .037f), .056f, 0, 12);
        foreach (float z in new[] { -.23f, -.065f }) Box("Body", 1, new Vector3(.065f, -.001f, z), new Vector3(.11f, .028f, .025f));
        for (int i = 0; i < 7; i++) Tube("Body", 0, new Vector3(.112f, .033f, -.222f + i * .022f), new Vector3(.112f, .033f, -.214f + i * .022f), .047f, 0, 12);
        Grip("Body", -.235f, -.077f, .061f);
        // The carry handle loops out to x = -.165 and back. Its sleeve is where the LeftGrip
        // socket is placed.
        g.Path(1, .012f, new Vector3(-.094f, .014f, -.010f), new Vector3(-.165f, .098f, -.006f), new Vector3(-.165f, .098f, .15f), new Vector3(-.098f, .014f, .066f));
        Tube("Body", 8, new Vector3(-.165f, .098f, .012f), new Vector3(-.165f, .098f, .126f), .021f, 0, 10);
        for (int i = 0; i < 6; i++) Tube("Body", 9, new Vector3(-.165f, .098f, .021f + i * .017f), new Vector3(-.165f, .098f, .026f + i * .017f), .022f, 0, 10);
        // The rotor, its barrels and spokes are one moving body.
        Shape r = Part("Rotor");
        r.Tube(1, new Vector3(0, .012f, .062f), new Vector3(0, .012f, .626f), .017f, 0, 12);
        for (int i = 0; i < 6; i++)
        {
            float a = i * Mathf.PI / 3; Vector3 o = new Vector3(Mathf.Cos(a) * .053f, Mathf.Sin(a) * .053f, 0);
            // Six hollow barrels spaced 60° apart at radius .053, each capped by a wider ring at
            // the muzzle.
            r.Tube(1, new Vector3(0, .012f, .065f) + o, new Vector3(0, .012f, .667f) + o, .013f, .007f, 10);
            r.Tube(2, new Vector3(0, .012f, .626f) + o, new Vector3(0, .012f, .670f) + o, .017f, .007f, 10);
        }
        // Three clamp discs, each with six barrel collars at radius .058 and six spokes from the
        // spindle.
        foreach (float z in new[] { .090f, .320f, .601f })
        {
            r.Tube(0, new Vector3(0, .012f, z), new Vector3(0, .012f, z + .025f), .083f, .07f, 18);
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI / 3; Vector3 o = new Vector3(Mathf.Cos(a) * .058f, Mathf.Sin(a) * .058f, 0);
                r.Tube(0, new Vector3(0, .012f, z) + o, new Vector3(0, .012f, z + .025f) + o, .020f, .014f, 8);
                r.Path(1, .007f, new Vector3(0, .012f, z + .012f), new Vector3(0, .012f, z + .012f) + o);
            }
        }
        Part("MagazineVisual").Profile(8, .188f, .014f, -.035f, P(-.28f, -.105f), P(-.04f, -.104f), P(.025f, -.18f), P(-.013f, -.307f), P(-.277f, -.307f));
        foreach (int side in new[] { -1, 1 })
        {
            for (int i = 0; i < 4; i++) Box("MagazineVisual", 1, new Vector3(-.035f + side * .096f, -.211f, -.244f + i * .058f), new Vector3(.007f, .158f, .012f));
        }
        // The FeedCover pivot here is (-.091, -.052, -.083), set by name in FinishWeapon.
        Box("FeedCover", 1, new Vector3(-.116f, -.081f, -.083f), new Vector3(.046f, .059f, .153f)); FeedBelt(true);
        // Twelve short bolts spaced 30° apart at radius .091 on the rear face.
        for (int i = 0; i < 12; i++) { float a = i * Mathf.PI / 6; g.Tube(2, new Vector3(Mathf.Cos(a) * .091f, .012f + Mathf.Sin(a) * .091f, -.319f), new Vector3(Mathf.Cos(a) * .091f, .012f + Mathf.Sin(a) * .091f, -.312f), .004f, 0, 6); }
        // Small dot/ring sight kept as a readable secondary sight
        foreach (int side in new[] { -1, 1 }) Box("IntegratedSight", 0, new Vector3(side * .025f, .143f, -.135f), new Vector3(.008f, .053f, .055f));
        Box("IntegratedSight", 1, new Vector3(0, .172f, -.135f), new Vector3(.056f, .008f, .055f)); Box("IntegratedSight", 1, new Vector3(0, .115f, -.135f), new Vector3(.056f, .008f, .065f));
        Box("IntegratedSight", 7, new Vector3(0, .14f, -.109f), new Vector3(.003f, .012f, .002f)); Socket("SightLine", new Vector3(0, .142f, -.107f));
        Socket("EjectionPort", new Vector3(.085f, -.030f, -.18f));
        StandardSockets(new Vector3(0, .065f, .674f), new Vector3(0, -.148f, -.252f), new Vector3(-.165f, .098f, .063f), new Vector3(0, .12f, -.135f), new Vector3(0, -.08f, .1f));
        // RotarySights must run after StandardSockets, since it looks up SightSocket and
        // UnderbarrelSocket, and before FinishWeapon, so the removed part never becomes a mesh.
        RotarySights(); FinishWeapon(.62f);
    }
    /// <summary>
    /// Meshes every accumulated part, adds hand sockets, checks the budget and then scales the
    /// root.
    /// </summary>
    private static void FinishWeapon(float scale)
    {
        int triangleCount = 0;
        // Pivots are set before Mesh runs: the rotor on its axis, the bipod legs at their roots,
        // the feed covers at their hinge points and the AbyssLance bolt at its handle. Because
        // Mesh keeps the geometry in root space, these moves shift only the pivot.
        foreach (KeyValuePair<string, Shape> p in shapes) { Transform x = new GameObject(p.Key).transform; x.SetParent(root.transform, false); if (p.Key == "Rotor") x.localPosition = new Vector3(0, .012f, 0); if (p.Key == "BipodLeft" || p.Key == "BipodRight") x.localPosition = new Vector3(p.Key == "BipodLeft" ? -.057f : .057f, .036f, .414f); if (p.Key == "FeedCover" && weaponName == "Ironstorm") x.localPosition = new Vector3(0, .103f, .134f); if (p.Key == "FeedCover" && weaponName == "Maelstrom") x.localPosition = new Vector3(-.091f, -.052f, -.083f); if (p.Key == "Bolt" && weaponName == "AbyssLance") x.localPosition = new Vector3(0, .042f, -.28f); Mesh m = p.Value.Mesh(root.transform, x); triangleCount += m.triangles.Length / 3; x.gameObject.AddComponent<MeshFilter>().sharedMesh = m; x.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Finish; }
        // The belt's skinned triangles are added to the count along with the static parts.
        MotionSockets(); foreach (SkinnedMeshRenderer r in root.GetComponentsInChildren<SkinnedMeshRenderer>()) triangleCount += r.sharedMesh.triangles.Length / 3;
        // Renderers counted include the skinned belt. More than 18000 triangles or 12 renderers
        // throws before scaling. Scaling comes last, so all build coordinates are in unscaled
        // units.
        int parts = root.GetComponentsInChildren<Renderer>().Length; if (triangleCount > 18000 || parts > 12) throw new Exception("Weapon performance budget exceeded: " + weaponName); root.transform.localScale = Vector3.one * scale;
    }
    /// <summary>
    /// AbyssLance: a long-barrel rifle with fins, fluting, a separate muzzle brake part, a bolt
    /// part, two bipod leg parts and a rear support leg, finished at scale .5.
    /// </summary>
    private static void AbyssAnzio()
    {
        Begin("AbyssLance"); Shape g = Part("Body");
        // Half-scale anti-materiel rifle whose cheek weld is plumb with its axis and barrel
        Tube("Body", 0, new Vector3(0, .042f, -.57f), new Vector3(0, .042f, .13f), .06f, 0, 16); Tube("Body", 1, new Vector3(0, .042f, -.58f), new Vector3(0, .042f, -.46f), .052f, 0, 12);
        Tube("Body", 6, new Vector3(0, .042f, -.615f), new Vector3(0, .042f, -.583f), .078f, 0, 14); Tube("Body", 1, new Vector3(0, .042f, -.586f), new Vector3(0, .042f, -.576f), .071f, 0, 14);
        Box("Body", 8, new Vector3(0, .097f, -.395f), new Vector3(.071f, .014f, .195f));
        // Nine thin hollow rings along the barrel at z = .112 + i·.034, ending at about .384.
        for (int i = 0; i < 9; i++) { float z = .112f + i * .034f; Tube("Body", 0, new Vector3(0, .042f, z), new Vector3(0, .042f, z + .012f), .061f, .053f, 16); }
        // Flat side ribs hug the barrel instead of boxing each fin
        for (int i = 0; i < 16; i++)
        {
            // Splits the circle into 16 slices of 22.5° and keeps only slices whose mid-angle sine
            // is below .45 in magnitude: 11.25°, 168.75°, 191.25° and 348.75°. That gives two flat
            // strips on each side.
            float a = i * Mathf.PI / 8f, b = (i + 1) * Mathf.PI / 8f; if (!(Mathf.Abs(Mathf.Sin((a + b) * .5f)) < .45f)) continue;
            Vector3 p0 = new Vector3(Mathf.Cos(a) * .061f, .042f + Mathf.Sin(a) * .061f, .113f), p1 = new Vector3(Mathf.Cos(b) * .061f, .042f + Mathf.Sin(b) * .061f, .113f);
            // Each strip runs .282 forward, from z = .113 to .395.
            g.Face(0, p0, p1, p1 + Vector3.forward * .282f, p0 + Vector3.forward * .282f);
        }
        // Four-slot muzzle brake with an internal core
        Tube("Body", 1, new Vector3(0, .042f, .395f), new Vector3(0, .042f, .428f), .07f, .028f, 16); Tube("Body", 1, new Vector3(0, .042f, .100f), new Vector3(0, .042f, 1.16f), .029f, .013f, 16);
        // Eight thin rods at radius .029, the barrel radius, run from .455 to 1.11.
        for (int i = 0; i < 8; i++) { float a = i * Mathf.PI * .25f; Vector3 o = new Vector3(Mathf.Cos(a) * .029f, Mathf.Sin(a) * .029f, 0); Tube("Body", 0, new Vector3(0, .042f, .455f) + o, new Vector3(0, .042f, 1.11f) + o, .004f, 0, 6); }
        // Four brake rings .045 apart in the MuzzleBrake part, which gets its own renderer.
        foreach (float z in new[] { 1.150f, 1.195f, 1.240f, 1.285f }) Tube("MuzzleBrake", 0, new Vector3(0, .042f, z), new Vector3(0, .042f, z + .015f), .063f, .015f, 8);
        foreach (int side in new[] { -1, 1 }) Box("MuzzleBrake", 1, new Vector3(0, .042f + side * .048f, 1.228f), new Vector3(.091f, .014f, .156f));
        Tube("MuzzleBrake", 2, new Vector3(0, .042f, 1.145f), new Vector3(0, .042f, 1.305f), .018f, .013f, 12); Socket("BarrelAttachmentSocket", new Vector3(0, .042f, 1.148f));
        // Low square scope rail and a matching iron-rear / fibre-front sight pair
        Box("Body", 1, new Vector3(0, .105f, -.026f), new Vector3(.040f, .016f, .71f)); g.Rail(-.375f, .340f, .126f, .0404f);
        // The handguard has bars every .018 from z = .194 while z is below .339, which gives about
        // nine bars.
        Grip("Body", -.237f, -.024f, .053f); Box("Body", 1, new Vector3(0, -.023f, .265f), new Vector3(.072f, .02f, .16f)); for (float z = .194f; z < .339f; z += .018f) Box("Body", 1, new Vector3(0, -.034f, z), new Vector3(.087f, .01f, .010f));
        Box("Body", 0, new Vector3(0, -.034f, -.045f), new Vector3(.089f, .049f, .222f));
        // A separate magazine rather than an exposed belt mass
        Part("MagazineVisual").Profile(1, .074f, .006f, 0, P(-.14f, -.048f), P(.041f, -.048f), P(.033f, -.167f), P(-.134f, -.167f));
        Box("MagazineVisual", 9, new Vector3(0, -.166f, -.052f), new Vector3(.083f, .012f, .186f));
        foreach (int side in new[] { -1, 1 }) { Box("Body", 1, new Vector3(side * .046f, -.033f, -.046f), new Vector3(.004f, .024f, .185f)); Part("MagazineVisual").Pin(side * .039f, -.140f, -.107f, .004f); Part("MagazineVisual").Pin(side * .039f, -.140f, .004f, .004f); }
        // Exposed chamber port and the bolt handle
        Box("Body", 6, new Vector3(.059f, .050f, -.183f), new Vector3(.003f, .022f, .240f)); Tube("Bolt", 2, new Vector3(.059f, .049f, -.280f), new Vector3(.121f, .003f, -.280f), .008f, 0, 10);
        Tube("Bolt", 8, new Vector3(.119f, -.002f, -.293f), new Vector3(.119f, -.002f, -.267f), .019f, 0, 12);
        Box("Bolt", 1, new Vector3(.061f, .050f, -.167f), new Vector3(.006f, .018f, .185f));
        foreach (int side in new[] { -1, 1 })
        {
            // Each leg is its own part, so FinishWeapon can pivot it at (±.057, .036, .414), where
            // the leg tube starts.
            string group = side < 0 ? "BipodLeft" : "BipodRight";
            Tube(group, 1, new Vector3(side * .057f, .036f, .414f), new Vector3(side * .145f, -.192f, .369f), .010f, 0, 10);
            Tube(group, 2, new Vector3(side * .113f, -.108f, .387f), new Vector3(side * .165f, -.249f, .359f), .006f, 0, 8);
            Box(group, 6, new Vector3(side * .167f, -.251f, .355f), new Vector3(.059f, .012f, .082f));
            // Studs on the body at the leg roots. They stay on Body and do not move with the legs.
            Tube("Body", 2, new Vector3(side * .040f, .037f, .414f), new Vector3(side * .079f, .037f, .414f), .012f, 0, 10);
        }
        Tube("Body", 1, new Vector3(0, -.008f, -.506f), new Vector3(0, -.170f, -.548f), .011f, 0, 10); Tube("Body", 2, new Vector3(0, -.135f, -.539f), new Vector3(0, -.218f, -.560f), .007f, 0, 8);
        Box("Body", 6, new Vector3(0, -.220f, -.560f), new Vector3(.070f, .012f, .065f));
        Irons(-.347f, .325f, .122f, .149f); Socket("EjectionPort", new Vector3(.067f, .050f, -.100f));
        StandardSockets(new Vector3(0, .042f, 1.307f), new Vector3(0, -.095f, -.257f), new Vector3(0, -.016f, .135f), new Vector3(0, .130f, -.055f), new Vector3(0, -.038f, .265f));
        FinishWeapon(.5f);
    }
    /// <summary>
    /// Cubic Bézier through two end points and two control points chosen by rotary. All four share
    /// one z, so the curve stays in a plane of constant z. t = .5 weights them .125, .375, .375,
    /// .125.
    /// </summary>
    private static Vector3 FeedPoint(bool rotary, float t)
    {
        Vector3 p0 = rotary ? new Vector3(-.125f, -.106f, -.115f) : new Vector3(-.136f, -.088f, -.028f),
            c1 = rotary ? new Vector3(-.235f, -.084f, -.115f) : new Vector3(-.225f, -.081f, -.028f),
            c2 = rotary ? new Vector3(-.214f, .046f, -.115f) : new Vector3(-.216f, .067f, -.028f),
            p1 = rotary ? new Vector3(-.076f, .039f, -.115f) : new Vector3(-.047f, .056f, -.028f);
        float u = 1f - t; return u * u * u * p0 + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * p1;
    }
    /// <summary>
    /// Builds a skinned belt of cartridge copies, one bone each, placed along FeedPoint, plus fixed
    /// rounds at both ends of the curve.
    /// </summary>
    private static void FeedBelt(bool rotary)
    {
        Transform deforming = new GameObject("FeedBelt").transform;
        deforming.SetParent(root.transform, false);
        // Thirteen cartridges skinned along one curved feed path
        Shape shape = new Shape();
        shape.Tube(7, new Vector3(0, 0, -.035f), new Vector3(0, 0, .012f), .006f, 0, 8, -1);
        shape.Tube(2, new Vector3(0, 0, .012f), new Vector3(0, 0, .026f), .005f, 0, 8, .001f);
        shape.Tube(7, new Vector3(0, 0, -.039f), new Vector3(0, 0, -.033f), .007f, 0, 8, -1);
        shape.Tube(9, new Vector3(0, 0, -.029f), new Vector3(0, 0, -.019f), .008f, .006f, 8, -1);
        shape.Path(1, .0024f, new Vector3(0, -.012f, -.024f), new Vector3(-.008f, -.009f, -.024f), new Vector3(-.009f, .009f, -.024f), new Vector3(0, .012f, -.024f));
        // Using root for both transforms makes the conversion identity, so the template mesh keeps
        // the cartridge laid along z.
        Mesh sample = shape.Mesh(root.transform, root.transform);
        // These arrays use the literal 13, which must match cartridges.
        Transform[] bones = new Transform[13]; CombineInstance[] parts = new CombineInstance[13]; Matrix4x4[] bindings = new Matrix4x4[13]; BoneWeight[] weights = new BoneWeight[sample.vertexCount * 13];
        const int cartridges = 13;
        for (int i = 0; i < cartridges; i++)
        {
            // Bones sit at the slice centers, t = (i + .5)/13, from about .038 to .962, so none
            // lands exactly on the curve ends.
            float t = (i + .5f) / cartridges;
            Transform bone = new GameObject("FeedRound" + i).transform; bone.SetParent(deforming, false);
            bone.localPosition = FeedPoint(rotary, t);
            // The tangent comes from a central difference with t clamped to [0, 1].
            Vector3 direction = FeedPoint(rotary, Mathf.Min(1f, t + .001f)) - FeedPoint(rotary, Mathf.Max(0f, t - .001f));
            // Rotating about z by the tangent angle minus 90° turns each bone's local +y onto the
            // tangent.
            bone.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - 90f);
            bones[i] = bone;
            // Each copy is placed in deforming's space at its bone's pose.
            parts[i] = new CombineInstance { mesh = sample, transform = deforming.worldToLocalMatrix * bone.localToWorldMatrix };
            // Bind poses map deforming space into each bone's space, which undoes the placement
            // above so the rest pose renders unchanged.
            bindings[i] = bone.worldToLocalMatrix * deforming.localToWorldMatrix;
            // CombineMeshes appends copies in order, so copy i's vertices start at i·vertexCount
            // and are weighted fully to bone i.
            for (int v = 0; v < sample.vertexCount; v++) weights[i * sample.vertexCount + v] = new BoneWeight { boneIndex0 = i, weight0 = 1 };
        }
        Mesh visibleBelt = new Mesh { name = "JALTANIX connected animated ammunition belt" };
        visibleBelt.CombineMeshes(parts, true, true); visibleBelt.boneWeights = weights; visibleBelt.bindposes = bindings;
        // The template is not used once the copies are merged.
        UnityEngine.Object.DestroyImmediate(sample);
        SkinnedMeshRenderer renderer = deforming.gameObject.AddComponent<SkinnedMeshRenderer>(); renderer.sharedMesh = visibleBelt; renderer.sharedMaterial = Finish; renderer.bones = bones; renderer.rootBone = deforming;
        // Culling uses this fixed box instead of recomputing bounds from moving bones.
        renderer.localBounds = new Bounds(new Vector3(-.15f, -.02f, -.1f), new Vector3(.4f, .4f, .35f)); renderer.updateWhenOffscreen = false;
        Vector3 loadedPoint = FeedPoint(rotary, 0f), stowagePoint = FeedPoint(rotary, 1f);
        // A complete stowed round prevents the full ammunition belt from disappearing
        Box("Body", 0, stowagePoint, new Vector3(.050f, .040f, .094f));
        Box("MagazineVisual", 1, loadedPoint, new Vector3(.045f, .032f, .094f));
    }
    /// <summary>
    /// Replaces Maelstrom's integrated sight with a rail and irons, then moves the sight and
    /// underbarrel sockets.
    /// </summary>
    private static void RotarySights()
    {
        // The old SightLine is destroyed immediately because Irons creates a new marker with the
        // same name, and Find would otherwise have two matches.
        shapes.Remove("IntegratedSight"); Transform oldLine = root.transform.Find("SightLine"); if (oldLine) UnityEngine.Object.DestroyImmediate(oldLine.gameObject);
        // Snap-through sheet-metal cage instead of the toy block, with a real straight rail under the cage
        Shape body = Part("Body");
        Box("Body", 1, new Vector3(0, .114f, -.103f), new Vector3(.042f, .031f, .322f));
        body.Rail(-0.265f, 0.060f, .140f, .0326f);
        Irons(-.245f, .047f, .136f, .160f); root.transform.Find("SightSocket").localPosition = new Vector3(0, .144f, -.102f);
        // Bipod stowed under barrel: two angled members with separate front feet, and a forward grip
        foreach (int side in new[] { -1, 1 }) Part("Body").Path(1, .010f, new Vector3(side * .061f, -.049f, .041f), new Vector3(side * .047f, -.097f, .120f));
        Box("Body", 0, new Vector3(0, -.097f, .124f), new Vector3(.090f, .022f, .084f));
        root.transform.Find("UnderbarrelSocket").localPosition = new Vector3(0, -.110f, .125f);
    }
    /// <summary>
    /// Places five hand sockets per weapon. Any name other than the first three gets the Maelstrom
    /// positions.
    /// </summary>
    private static void MotionSockets()
    {
        Vector3 action, cover, release, feed, motor;
        // For every weapon except Maelstrom, the motor socket shares the action position.
        if (weaponName == "Blackfin") { action = new Vector3(.070f, .039f, -.110f); cover = new Vector3(0, .078f, -.100f); release = new Vector3(-.042f, -.015f, .025f); feed = new Vector3(0, -.025f, .045f); motor = action; }
        else if (weaponName == "Ironstorm") { action = new Vector3(.088f, .075f, -.145f); cover = new Vector3(0, .133f, -.168f); release = new Vector3(-.095f, -.060f, -.074f); feed = FeedPoint(false, .87f); motor = action; }
        else if (weaponName == "AbyssLance") { action = new Vector3(.119f, -.002f, -.280f); cover = new Vector3(0, .1f, -.1f); release = new Vector3(0, -.055f, -.147f); feed = new Vector3(0, -.053f, -.052f); motor = action; }
        else { action = new Vector3(.112f, .067f, -.110f); cover = new Vector3(-.139f, -.075f, -.085f); release = new Vector3(-.1f, -.116f, -.255f); feed = FeedPoint(true, .86f); motor = new Vector3(.112f, .081f, -.065f); }
        // On the belt weapons the feed socket lies on the belt curve, at t = .87 or t = .86.
        Socket("ActionHandSocket", action); Socket("CoverHandSocket", cover); Socket("ReleaseHandSocket", release); Socket("FeedHandSocket", feed); Socket("MotorHandSocket", motor);
    }
    /// <summary>
    /// Builds a muzzle attachment on its own new GameObject, with an Exit marker at its front.
    /// </summary>
    private static GameObject NewMuzzle(string gun, string type, float radius, float length)
    {
        GameObject g = new GameObject(gun + type); Shape s = new Shape();
        // AbyssLance uses a .016 core. Other guns use .012 for suppressors and .011 for brakes.
        float core = gun == "AbyssLance" ? .016f : (type == "Suppressor" ? .012f : .011f);
        if (type == "Suppressor")
        {
            s.Tube(0, Vector3.zero, Vector3.forward * length, radius, core, 14);
            // Four bands .003 wider than the body, .005 long, two near each end.
            foreach (float z in new[] { .009f, .030f, length - .029f, length - .009f }) s.Tube(1, Vector3.forward * z, Vector3.forward * (z + .005f), radius + .003f, core, 14);
        }
        else
        {
            // Angular split-ported brake ring plus fixed spine; smooth chamfered housing retained
            s.Tube(1, Vector3.zero, Vector3.forward * length, radius * .52f, core, 12);
            // Four rings .006 long at z = 0, L/3, 2L/3 and L. For L = .13 they sit at about 0,
            // .043, .087 and .13.
            for (int i = 0; i < 4; i++) { float z = length * i / 3f; s.Tube(0, Vector3.forward * z, Vector3.forward * (z + .006f), radius, gun == "AbyssLance" ? core : .012f, 8); }
            // Top and bottom spine rods at 82% of the radius run the full length.
            s.Path(1, .004f, new Vector3(0, radius * .82f, 0), new Vector3(0, radius * .82f, length)); s.Path(1, .004f, new Vector3(0, -radius * .82f, 0), new Vector3(0, -radius * .82f, length));
        }
        // Using g for both transforms leaves the vertices unchanged. The mesh is not scaled,
        // because FinishWeapon is not involved.
        Mesh mesh = s.Mesh(g.transform, g.transform); g.AddComponent<MeshFilter>().sharedMesh = mesh; g.AddComponent<MeshRenderer>().sharedMaterial = Finish;
        // Exit sits at the front face: at length for a suppressor, or at length + .006 for a
        // brake, whose last ring ends there.
        Transform exit = new GameObject("Exit").transform; exit.SetParent(g.transform, false); exit.localPosition = Vector3.forward * (type == "Suppressor" ? length : length + .006f); return g;
    }
}
