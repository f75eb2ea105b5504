/*
 * Builds procedural meshes for optic parts: an open hood, a lens gasket, a clear pane, chamfered
 * boxes and faceted caps. Most shapes start from an eight-point chamfered rectangle, which is
 * extruded along z by emitting quads into a Builder. Each finished mesh goes on a new child object
 * with a MeshFilter and MeshRenderer on the given layer. Every call creates a new Mesh; nothing is
 * cached.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Weapons;
using System.Collections.Generic;
using UnityEngine;

internal static class JaltanixAttachmentGeometry
{
    /// <summary>
    /// Points run counter-clockwise from the lower left, and each corner is cut by chamfer along
    /// both axes. Example: x .64, low -.49, high .66 and chamfer .15 give a 1.28 by 1.15 outline.
    /// </summary>
    static Vector2[] Profile(float x, float low, float high, float chamfer) => [
        new(-x, low + chamfer), new(-x + chamfer, low), new(x - chamfer, low), new(x, low + chamfer),
        new(x, high - chamfer), new(x - chamfer, high), new(-x + chamfer, high), new(-x, high - chamfer)];

    static Vector3 At(Vector2 p, float z) => new(p.x, p.y, z);

    static GameObject MeshObject(Transform parent, string name, Mesh mesh, Material material, int layer)
    {
        var piece = new GameObject(name) { layer = layer };
        piece.transform.SetParent(parent, false);
        piece.AddComponent<MeshFilter>().sharedMesh = mesh;
        piece.AddComponent<MeshRenderer>().sharedMaterial = material;
        return piece;
    }

    internal static void Hood(Transform parent, Material material, int layer)
    {
        // Four quads per profile edge give the rear face, front face, outer wall and inner wall of
        // a ring 0.46 deep, from z -.19 to .27. Vertex order, which sets each face's winding, is
        // reversed between opposite faces.
        var outer = Profile(.64f, -.49f, .66f, .15f);
        var inner = Profile(.49f, -.39f, .47f, .105f);
        var builder = new Builder();
        for (var i = 0; i < outer.Length; i++)
        {
            var j = (i + 1) % outer.Length;
            float rear = -.19f, front = .27f;
            builder.Quad(At(outer[j], rear), At(outer[i], rear), At(inner[i], rear), At(inner[j], rear));
            builder.Quad(At(outer[i], front), At(outer[j], front), At(inner[j], front), At(inner[i], front));
            builder.Quad(At(outer[i], rear), At(outer[j], rear), At(outer[j], front), At(outer[i], front));
            builder.Quad(At(inner[j], rear), At(inner[i], rear), At(inner[i], front), At(inner[j], front));
        }
        MeshObject(parent, "Chamfered protective hood", builder.Finish("JALTANIX holographic open hood"), material, layer);
    }

    internal static void Bezel(Transform parent, Material material, int layer)
    {
        // The outer profile is 0.002 larger on each side than the hood's inner one, and the rim
        // sits at -.193, 0.003 behind the hood's rear face. An inner wall then runs forward to
        // .030.
        var outer = Profile(.492f, -.392f, .472f, .105f);
        var inner = Profile(.468f, -.368f, .448f, .098f);
        var builder = new Builder();
        for (var i = 0; i < outer.Length; i++)
        {
            var j = (i + 1) % outer.Length;
            builder.Quad(At(outer[j], -.193f), At(outer[i], -.193f), At(inner[i], -.193f), At(inner[j], -.193f));
            builder.Quad(At(inner[j], -.193f), At(inner[i], -.193f), At(inner[i], .030f), At(inner[j], .030f));
        }
        MeshObject(parent, "Recessed lens gasket", builder.Finish("JALTANIX holo lens gasket"), material, layer);
    }

    internal static void Box(Transform parent, string name, Vector3 centre, Vector3 size, float chamfer, Material material, int layer)
    {
        // The chamfer is limited to 40% of the height only; nothing limits it against the width.
        var p = Profile(size.x * .5f, -size.y * .5f, size.y * .5f, Mathf.Min(chamfer, size.y * .4f));
        var builder = new Builder();
        float z = size.z * .5f;
        for (var i = 0; i < p.Length; i++)
        {
            var j = (i + 1) % p.Length;
            builder.Quad(At(p[i], -z), At(p[j], -z), At(p[j], z), At(p[i], z));
            // The caps are fans: with two identical centre vertices, each quad yields one
            // zero-area triangle and one real triangle to the edge.
            builder.Quad(Vector3.back * z, Vector3.back * z, At(p[j], -z), At(p[i], -z));
            builder.Quad(Vector3.forward * z, Vector3.forward * z, At(p[i], z), At(p[j], z));
        }
        MeshObject(parent, name, builder.Finish("JALTANIX " + name), material, layer).transform.localPosition = centre;
    }

    internal static void Knob(Transform parent, Vector3 centre, float radius, float length, Material material, int layer)
    {
        var builder = new Builder();
        // Facets step 30 degrees around the x axis; the side runs from x 0 to length, and only the
        // far end gets a cap.
        const int facets = 12;
        for (var i = 0; i < facets; i++)
        {
            float a = i * Mathf.PI * 2 / facets, b = (i + 1) * Mathf.PI * 2 / facets;
            var left = new Vector3(0, Mathf.Cos(a) * radius, Mathf.Sin(a) * radius);
            var right = new Vector3(0, Mathf.Cos(b) * radius, Mathf.Sin(b) * radius);
            builder.Quad(left, right, right + Vector3.right * length, left + Vector3.right * length);
            builder.Quad(Vector3.right * length, Vector3.right * length, left + Vector3.right * length, right + Vector3.right * length);
        }
        MeshObject(parent, "Side adjustment cap", builder.Finish("JALTANIX optic cap"), material, layer).transform.localPosition = centre;
    }

    internal static void Pane(Transform parent, Material material, int layer)
    {
        var builder = new Builder();
        // The .485 half width and the -.385 to .465 height lie between the gasket's inner and
        // outer profiles.
        const float halfW = .485f, bottom = -.385f, top = .465f, z = .02f;
        builder.Quad(new Vector3(-halfW, bottom, z), new Vector3(halfW, bottom, z), new Vector3(halfW, top, z), new Vector3(-halfW, top, z));
        var mesh = builder.Finish("JALTANIX transparent optic pane");
        // UVs follow the vertex order bottom-left, bottom-right, top-right, top-left, so the
        // texture spans the whole window.
        mesh.uv = [Vector2.zero, Vector2.right, Vector2.one, Vector2.up];
        MeshObject(parent, "Transparent viewing window", mesh, material, layer);
    }

    sealed class Builder
    {
        readonly List<Vector3> vertices = [];
        readonly List<int> triangles = [];

        /// <summary>
        /// Vertices are never shared between quads, so RecalculateNormals gives every quad flat
        /// normals; each quad is split along its a to c diagonal.
        /// </summary>
        internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            var i = vertices.Count;
            vertices.AddRange([a, b, c, d]);
            triangles.AddRange([i, i + 1, i + 2, i, i + 2, i + 3]);
        }

        internal Mesh Finish(string name)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
