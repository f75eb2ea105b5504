/*
 * Builds a vertex-coloured mesh for a bait ID by adding tubes, rings and flat sheets to a Shape
 * accumulator and then baking it. IDs 236, 231, 235 and 228/229 each have their own model, and any
 * other ID gets the last model. Shape keeps its vertex and colour lists in step and offsets
 * triangle indices by the current vertex count, so primitives can be added in any order before
 * Mesh is called once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Fauna;

/// <summary>Builds the procedural meshes of the crafted Rustwater baits.</summary>
internal static class RustwaterBaitModels
{
    internal static Mesh Create(byte id)
    {
        var shape = new Shape();
        var metal = new Color(0.34f, 0.34f, 0.29f); var rust = new Color(0.38f, 0.13f, 0.06f);
        if (id == 236)
        {
            // Three 0.16-wide strips span x from -0.24 to 0.24 and alternate their tilt: strip 0
            // rises from 0 to 0.025 and strip 1 falls back to 0, so shared edges meet in a zigzag.
            // Each strip is 0.04 darker than the one before.
            for (int i = 0; i < 3; i++) { float left = -0.24f + i * 0.16f, right = left + 0.16f, lift = (i % 2) * 0.025f, drop = (1 - i % 2) * 0.025f; shape.Sheet(new Vector3(left,lift,-.17f),new Vector3(right,drop,-.17f),new Vector3(right,drop,.17f),new Vector3(left,lift,.17f), new Color(0.72f - i*.04f,0.64f - i*.04f,0.42f)); }
            shape.Tube(new[]{new Vector3(-.19f,.04f,-.1f),new Vector3(-.08f,.04f,-.06f),new Vector3(.02f,.04f,.06f),new Vector3(.16f,.04f,.09f)},new float[]{.009f,.009f,.009f,.009f}, new Color(.08f,.28f,.24f),5);
            shape.Ring(new Vector3(.14f,.04f,-.09f),.042f,.006f,metal); shape.Tube(new[]{new Vector3(.14f,.045f,-.12f),new Vector3(.14f,.045f,-.06f)},new float[]{.012f,.001f},rust,3);
        }
        else if (id == 231)
        {
            for (int i = 0; i < 8; i++)
            {
                // Eight segments spaced 0.105 apart are centred on z = 0, running from -0.3675 to
                // 0.3675, and their height follows a gentle sine.
                float z = (i - 3.5f) * .105f, y = Mathf.Sin(i * .38f) * .035f;
                foreach (float side in new[] { -1f, 1f }) { var color = new Color(.30f + i%3*.025f,.32f,.33f); shape.Tube(new[]{new Vector3(side*.042f,y,z-.06f),new Vector3(side*.042f,y,z+.06f)},new float[]{.035f,.035f},color,4); }
                foreach (float offset in new[] { -.034f, .034f }) shape.Tube(new[]{new Vector3(-.072f,y,z+offset),new Vector3(.072f,y,z+offset)},new float[]{.014f,.014f},new Color(.53f,.49f,.38f),8);
                // Fins alternate sides: even segments on the left, odd segments on the right.
                float finSide = i % 2 == 0 ? -1f : 1f;
                shape.Tube(new[]{new Vector3(finSide*.043f,y+.020f,z-.025f),new Vector3(finSide*.070f,y+.085f,z-.015f),new Vector3(finSide*.075f,y+.110f,z+.045f)},new float[]{.032f,.035f,.002f},new Color(.60f,.62f,.6f),3);
                shape.Tube(new[]{new Vector3(0,y-.020f,z),new Vector3(0,y-.070f,z+.020f)},new float[]{.023f,.002f},rust,3);
            }
        }
        else if (id == 235)
        {
            for (int i = 0; i < 7; i++)
            {
                // Seven segments 0.065 apart span z from -0.195 to 0.195. Radii shrink by 0.007
                // per segment, so segment 6 narrows from 0.053 to 0.046.
                float z = (i - 3) * .065f, y = .025f + Mathf.Sin(i * .48f) * .045f;
                shape.Tube(new[]{new Vector3(0,y,z-.028f),new Vector3(0,y,z+.028f)},new float[]{.095f - i*.007f,.088f - i*.007f}, new Color(.75f,.35f,.13f),8);
                foreach (float side in new[] { -1f, 1f }) shape.Tube(new[]{new Vector3(side*.05f,y,z),new Vector3(side*.12f,y-.045f,z+.04f)},new float[]{.012f,.004f}, new Color(.52f,.22f,.07f),5);
            }
            foreach (float z in new[] { -.14f, 0, .14f }) shape.Ring(new Vector3(0,.06f,z),.12f,.012f,metal);
            // i % 2 and the integer i / 2 pick the four corners, at x ±0.04 and z ±0.05.
            for (int i=0;i<4;i++) shape.Tube(new[]{new Vector3((i%2-.5f)*.08f,.12f,(i/2-.5f)*.10f),new Vector3((i%2-.5f)*.08f,.17f,(i/2-.5f)*.10f)},new float[]{.036f,.020f},new Color(.36f,.76f,.43f),7);
            shape.Tube(new[]{new Vector3(0,.08f,-.18f),new Vector3(0,.30f,-.18f),new Vector3(.10f,.32f,-.18f),new Vector3(.13f,.24f,-.18f)},new float[]{.014f,.014f,.012f,.002f},metal,6);
        }
        else if (id == 228 || id == 229)
        {
            float top = id == 228 ? .075f : .14f;
            // The path climbs to the rim and comes back down at a smaller radius, which gives the
            // body a wall with a lip on top; 228 uses a lower rim.
            shape.Tube(new[]{new Vector3(0,-.09f,0),new Vector3(0,top,0),new Vector3(0,top + .012f,0),new Vector3(0,top,0),new Vector3(0,-.075f,0)},new float[]{.19f,.19f,.18f,.165f,.165f},metal,16);
            shape.Ring(new Vector3(0,top,0),.185f,.012f,rust);
            shape.Tube(new[]{new Vector3(0,-.025f,0),new Vector3(0,.035f,0)},new float[]{.193f,.193f},new Color(.62f,.55f,.35f),16);
            if (id == 229)
            {
                shape.Tube(new[]{Vector3.zero,new Vector3(0,.115f,0)},new float[]{.16f,.158f},new Color(.045f,.19f,.17f),14);
                shape.Tube(new[]{new Vector3(0,.14f,.18f),new Vector3(0,.16f,.19f)},new float[]{.17f,.17f},metal,16);
                for (int i=0;i<3;i++) shape.Ring(new Vector3((i-1)*.055f,.12f,0),.035f,.008f,new Color(.09f,.25f,.22f));
            }
            else for (int i = 0; i < 4; i++)
                {
                    var path = new Vector3[39]; var radii = new float[39];
                    // The 39 points wind 4.94 radians (38 × 0.13) around an ellipse. Radii
                    // alternate by 0.006 and taper at the ends: the factor is 0.45 at j = 0 and j
                    // = 38, 0.9 at the next points in, and 1 elsewhere.
                    for (int j=0;j<39;j++) { float angle=j*.13f + i*.7f; path[j]=new Vector3(Mathf.Cos(angle)*(.055f+i*.022f),.065f+i*.018f+Mathf.Sin(angle*2)*.014f,Mathf.Sin(angle)*.105f); radii[j]=(.022f+j%2*.006f)*Mathf.Min(1,Mathf.Min(j+1,39-j)*.45f); }
                    shape.Tube(path,radii,new Color(.43f+i*.035f,.09f,.055f),8);
                }
        }
        else
        {
            shape.Tube(new[]{new Vector3(0,0,-.26f),new Vector3(.020f,0,-.15f),new Vector3(-.025f,.015f,.12f),new Vector3(0,0,.24f)},new float[]{.075f,.15f,.13f,.045f},new Color(.46f,.025f,.035f),7);
            shape.Tube(new[]{new Vector3(0,.13f,-.13f),new Vector3(0,.13f,.13f)},new float[]{.032f,.026f},new Color(.78f,.46f,.35f),6);
            for (int i=0;i<3;i++) shape.Ring(new Vector3(0,.03f,(i-1)*.13f),.14f,.009f,new Color(.38f,.31f,.18f));
            shape.Tube(new[]{new Vector3(.10f,.10f,0),new Vector3(.13f,.29f,0),new Vector3(.23f,.30f,0),new Vector3(.25f,.23f,0),new Vector3(.20f,.19f,0),new Vector3(.18f,.23f,0)},new float[]{.013f,.013f,.013f,.013f,.011f,.002f},new Color(.22f,.25f,.26f),6);
        }
        return shape.Mesh();
    }
    /// <summary>
    /// V and C must stay the same length because each colour belongs to the vertex at the same
    /// index. T holds triangles as triples of V indices.
    /// </summary>
    sealed class Shape
    {
        internal readonly List<Vector3> V = new(); internal readonly List<int> T = new(); internal readonly List<Color> C = new();
        internal void Sheet(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
        {
            // The quad is stored twice, and the second copy is wound in reverse so both faces
            // render.
            int o = V.Count; V.AddRange(new[]{a,b,c,d,a,b,c,d});
            for (int i = 0; i < 8; i++) C.Add(color);
            T.AddRange(new[]{o,o+1,o+2,o,o+2,o+3,o+4,o+6,o+5,o+4,o+7,o+6});
        }
        internal void Tube(Vector3[] path, float[] radii, Color color, int sides = 8)
        {
            int first = V.Count;
            for (int i = 0; i < path.Length; i++)
            {
                // Direction is taken between the two neighbouring points, falling back to a
                // one-sided difference at the ends.
                var forw = (path[Mathf.Min(i+1,path.Length-1)] - path[Mathf.Max(0,i-1)]).normalized;
                // When the path is nearly vertical, Vector3.forward replaces up, which avoids a
                // near-zero cross product.
                var side = Vector3.Cross(forw, Mathf.Abs(forw.y) > .9f ? Vector3.forward : Vector3.up).normalized;
                var up = Vector3.Cross(forw, side);
                for (int j = 0; j < sides; j++)
                {
                    var angle = j * Mathf.PI * 2 / sides; V.Add(path[i] + (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radii[i]);
                    // j % 3 steps the brightness through 0.82, 0.91 and 1.0 around the tube,
                    // giving banded shading.
                    C.Add(color * (.82f + .18f * (j % 3) / 2));
                }
            }
            for (int i = 0; i < path.Length - 1; i++) for (int j = 0; j < sides; j++)
            {
                int a=first+i*sides+j,b=first+i*sides+(j+1)%sides;
                // (j + 1) % sides wraps the last side back to the first, closing each band of
                // quads.
                T.AddRange(new[]{a,b,a+sides,b,b+sides,a+sides});
            }
            // Both ends are closed as triangle fans from their first vertex, wound in opposite
            // directions.
            for (int j = 1; j < sides - 1; j++) { T.AddRange(new[]{first,first+j+1,first+j}); int last=first+(path.Length-1)*sides; T.AddRange(new[]{last,last+j,last+j+1}); }
        }
        internal void Ring(Vector3 center, float radius, float wire, Color color)
        {
            var points = new Vector3[25]; var radii = new float[25];
            // 24 steps of π/12 make a full circle in the XZ plane, so the 25th point repeats the
            // first and closes the ring.
            for (int i = 0; i < 25; i++) { var a=i*Mathf.PI/12; points[i]=center+new Vector3(Mathf.Cos(a)*radius,0,Mathf.Sin(a)*radius); radii[i]=wire; }
            Tube(points,radii,color,6);
        }
        internal Mesh Mesh()
        {
            var mesh = new Mesh { name = "Rustwater crafted bait" };
            mesh.SetVertices(V); mesh.SetTriangles(T,0); mesh.SetColors(C); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // UVs are a flat projection: u runs along x plus 0.35 of z, and v runs along height,
            // both scaled into 0–1 over the bounds. The 0.001 floor avoids dividing by zero for a
            // flat mesh.
            var b = mesh.bounds; var uv = new List<Vector2>(V.Count); float width = Mathf.Max(.001f, b.size.x + b.size.z * .35f), height = Mathf.Max(.001f, b.size.y);
            foreach (var p in V) uv.Add(new((p.x + p.z * .35f - b.min.x - b.min.z * .35f) / width, (p.y - b.min.y) / height));
            mesh.SetUVs(0, uv); return mesh;
        }
    }
}
