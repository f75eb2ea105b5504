// Stand-in for Unity's Mesh (UnityEngine): vertex/index data held in arrays, with real bounds, normals and combining.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
        Vector4[] tans = Array.Empty<Vector4>();
        Color[] cols = Array.Empty<Color>();
        readonly Vector4[][] uvs = new Vector4[8][];
        List<int[]> subs = new List<int[]> { Array.Empty<int>() };
        BoneWeight[] weights = Array.Empty<BoneWeight>();
        Matrix4x4[] binds = Array.Empty<Matrix4x4>();

        public Mesh() { for (int i = 0; i < 8; i++) uvs[i] = Array.Empty<Vector4>(); }
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true in this stub; in Unity a mesh whose asset has Read/Write disabled reports
        /// false here.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => verts.Length;
        public int subMeshCount { get => subs.Count; set { while (subs.Count < value) subs.Add(Array.Empty<int>()); if (value > 0 && subs.Count > value) subs.RemoveRange(value, subs.Count - value); } }
        public Vector3[] vertices { get => verts.ToArray(); set { verts = value?.ToArray() ?? Array.Empty<Vector3>(); } }
        public Vector3[] normals { get => norms.ToArray(); set => norms = value?.ToArray() ?? Array.Empty<Vector3>(); }
        public Color[] colors { get => cols.ToArray(); set => cols = value?.ToArray() ?? Array.Empty<Color>(); }
        Vector2[] UV(int ch) => uvs[ch].Select(v => (Vector2)v).ToArray();
        void UV(int ch, Vector2[] v) => uvs[ch] = v?.Select(x => (Vector4)x).ToArray() ?? Array.Empty<Vector4>();
        public Vector2[] uv { get => UV(0); set => UV(0, value); }
        public Vector2[] uv3 { get => UV(2); set => UV(2, value); }
        public BoneWeight[] boneWeights { get => weights.ToArray(); set => weights = value?.ToArray() ?? Array.Empty<BoneWeight>(); }
        public Matrix4x4[] bindposes { get => binds.ToArray(); set => binds = value?.ToArray() ?? Array.Empty<Matrix4x4>(); }
        public int[] triangles
        {
            get => subs.SelectMany(s => s).ToArray();
            // This stub does no range check on the indices; Unity rejects a triangle list that
            // references vertices past the vertex count. Both replace every submesh with a single
            // one and recalculate bounds.
            set { subs = new List<int[]> { value?.ToArray() ?? Array.Empty<int>() }; RecalculateBounds(); }
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// The argument is ignored in this stub, so both overloads clear everything alike. In
        /// Unity, true keeps the vertex attribute layout and only false resets it.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = Array.Empty<Vector3>(); norms = Array.Empty<Vector3>(); tans = Array.Empty<Vector4>(); cols = Array.Empty<Color>();
            for (int i = 0; i < 8; i++) uvs[i] = Array.Empty<Vector4>();
            subs = new List<int[]> { Array.Empty<int>() }; weights = Array.Empty<BoneWeight>(); bounds = default;
        }
        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => verts = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => cols = inColors.ToArray();
        public void SetColors(Color[] inColors) => cols = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> u) => uvs[channel] = u.Select(x => (Vector4)x).ToArray();
        public void SetUVs(int channel, Vector2[] u) => uvs[channel] = u.Select(x => (Vector4)x).ToArray();
        public void SetUVs(int channel, List<Vector3> u) => uvs[channel] = u.Select(x => (Vector4)x).ToArray();
        public void SetUVs(int channel, Vector3[] u) => uvs[channel] = u.Select(x => (Vector4)x).ToArray();
        public void SetUVs(int channel, List<Vector4> u) => uvs[channel] = u.ToArray();
        public void SetUVs(int channel, Vector4[] u) => uvs[channel] = u.ToArray();

        void CheckIndices(int[] t) { foreach (var i in t) if (i < 0 || i >= verts.Length) throw new ArgumentException("Mesh.SetTriangles: some indices are referencing out of bounds vertices."); }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            var t = triangles.Select(i => i + baseVertex).ToArray(); CheckIndices(t);
            subMeshCount = Math.Max(subMeshCount, submesh + 1); subs[submesh] = t;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex = 0) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);
        public int[] GetTriangles(int submesh) => submesh >= 0 && submesh < subs.Count ? subs[submesh].ToArray() : throw new IndexOutOfRangeException("submesh");
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh)); }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero); foreach (var v in verts) b.Encapsulate(v); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs) for (int i = 0; i + 2 < s.Length; i += 3)
            {
                var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
            }
            norms = n.Select(v => v.normalized).ToArray();
        }
        public void RecalculateTangents()
        {
            var t = new Vector4[verts.Length];
            var uv0 = uvs[0];
            foreach (var s in subs) for (int i = 0; i + 2 < s.Length; i += 3)
            {
                int a = s[i], b = s[i + 1], c = s[i + 2];
                Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                Vector2 d1 = uv0.Length > c ? (Vector2)(uv0[b] - uv0[a]) : Vector2.right, d2 = uv0.Length > c ? (Vector2)(uv0[c] - uv0[a]) : Vector2.up;
                float r = d1.x * d2.y - d2.x * d1.y; r = Math.Abs(r) < 1e-9f ? 1 : 1 / r;
                Vector3 dir = (e1 * d2.y - e2 * d1.y) * r;
                foreach (var k in new[] { a, b, c }) t[k] += new Vector4(dir.x, dir.y, dir.z, 0);
            }
            for (int i = 0; i < t.Length; i++)
            {
                Vector3 n = i < norms.Length ? norms[i] : Vector3.up, v = Vector3.Normalize((Vector3)t[i] - n * Vector3.Dot(n, t[i]));
                if (v.sqrMagnitude < 1e-6f) v = Vector3.Cross(n, Vector3.up).sqrMagnitude > 1e-6f ? Vector3.Cross(n, Vector3.up).normalized : Vector3.right;
                t[i] = new Vector4(v.x, v.y, v.z, 1);
            }
            tans = t;
        }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) => CombineMeshes(combine, mergeSubMeshes, useMatrices, false);
        /// <summary>
        /// hasLightmapData is ignored in this stub. In Unity, true makes each instance's lightmap
        /// scale and offset be applied to the lightmap UVs.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var c = new List<Color>(); var u = new List<Vector4>[8]; var t = new List<Vector4>();
            for (int i = 0; i < 8; i++) u[i] = new List<Vector4>();
            var newSubs = new List<List<int>>();
            bool anyNormals = combine.Any(ci => ci.mesh && ci.mesh.norms.Length > 0), anyColors = combine.Any(ci => ci.mesh && ci.mesh.cols.Length > 0);
            foreach (var ci in combine)
            {
                var m = ci.mesh; if (!m) continue;
                int baseV = v.Count; var mat = useMatrices ? ci.transform : Matrix4x4.identity;
                v.AddRange(m.verts.Select(mat.MultiplyPoint3x4));
                if (anyNormals) n.AddRange(m.norms.Length == m.verts.Length ? m.norms.Select(x => mat.MultiplyVector(x).normalized) : Enumerable.Repeat(Vector3.up, m.verts.Length));
                if (anyColors) c.AddRange(m.cols.Length == m.verts.Length ? m.cols : Enumerable.Repeat(Color.white, m.verts.Length));
                for (int k = 0; k < 8; k++) if (combine.Any(x => x.mesh && x.mesh.uvs[k].Length > 0)) u[k].AddRange(m.uvs[k].Length == m.verts.Length ? m.uvs[k] : new Vector4[m.verts.Length]);
                if (m.tans.Length == m.verts.Length) t.AddRange(m.tans);
                var idx = m.GetTriangles(Math.Clamp(ci.subMeshIndex, 0, m.subs.Count - 1)).Select(i => i + baseV).ToList();
                if (mergeSubMeshes) { if (newSubs.Count == 0) newSubs.Add(new List<int>()); newSubs[0].AddRange(idx); } else newSubs.Add(idx);
            }
            if (v.Count > 65535 && indexFormat == IndexFormat.UInt16) throw new InvalidOperationException("Mesh.CombineMeshes: combined mesh exceeds 65535 vertices with a 16-bit index format.");
            verts = v.ToArray(); norms = n.ToArray(); cols = c.ToArray(); tans = t.Count == v.Count ? t.ToArray() : Array.Empty<Vector4>();
            for (int k = 0; k < 8; k++) uvs[k] = u[k].ToArray();
            subs = newSubs.Count == 0 ? new List<int[]> { Array.Empty<int>() } : newSubs.Select(s => s.ToArray()).ToList();
            RecalculateBounds();
        }

        internal void CopyFrom(Mesh m)
        {
            verts = m.verts.ToArray(); norms = m.norms.ToArray(); tans = m.tans.ToArray(); cols = m.cols.ToArray();
            for (int k = 0; k < 8; k++) uvs[k] = m.uvs[k].ToArray();
            subs = m.subs.Select(s => s.ToArray()).ToList(); weights = m.weights.ToArray(); binds = m.binds.ToArray();
            bounds = m.bounds; indexFormat = m.indexFormat;
        }
        internal override Object CloneAsset() { var c = new Mesh(); c.CopyFrom(this); return c; }

        // A blank placeholder's mesh: a plain unit box standing on its origin, so a part that the code pivots turns at its base.
        internal static Mesh Box(string name)
        {
            var m = Primitive(PrimitiveType.Cube); m.name = name;
            m.verts = m.verts.Select(v => v + Vector3.up * 0.5f).ToArray(); m.RecalculateBounds();
            return m;
        }

        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            void Quad(Vector3 c, Vector3 a, Vector3 b)
            {
                int s = v.Count; v.AddRange(new[] { c - a - b, c - a + b, c + a + b, c + a - b }); uv.AddRange(new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right });
                t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var d in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        var a = Vector3.Cross(d, Math.Abs(d.y) > 0.5f ? Vector3.forward : Vector3.up) * 0.5f; var b = Vector3.Cross(a, d);
                        Quad(d * 0.5f, a, b);
                    }
                    break;
                case PrimitiveType.Quad: Quad(Vector3.zero, Vector3.up * 0.5f, Vector3.right * 0.5f); break;
                // This stub's plane is one 10 by 10 quad with four vertices. Unity's built-in
                // plane of the same size is subdivided into a 10 by 10 grid.
                case PrimitiveType.Plane: Quad(Vector3.zero, Vector3.forward * 5f, Vector3.right * 5f); break;
                default:
                    const int seg = 16, rings = 8;
                    for (int r = 0; r <= rings; r++) for (int s = 0; s <= seg; s++)
                    {
                        float phi = MathF.PI * r / rings, th = 2 * MathF.PI * s / seg;
                        var p = new Vector3(MathF.Sin(phi) * MathF.Cos(th), MathF.Cos(phi), MathF.Sin(phi) * MathF.Sin(th)) * 0.5f;
                        if (type == PrimitiveType.Capsule) p.y += p.y >= 0 ? 0.5f : -0.5f;
                        // This stub's cylinder is an open tube whose rings sit at y = 1 or -1.
                        // Unity's built-in cylinder has end caps.
                        if (type == PrimitiveType.Cylinder) p = new Vector3(MathF.Cos(th) * 0.5f, r < rings / 2 ? 1 : -1, MathF.Sin(th) * 0.5f);
                        v.Add(p); uv.Add(new Vector2((float)s / seg, 1f - (float)r / rings));
                    }
                    for (int r = 0; r < rings; r++) for (int s = 0; s < seg; s++)
                    {
                        int a = r * (seg + 1) + s, b = a + seg + 1;
                        t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                    }
                    break;
            }
            m.vertices = v.ToArray(); m.uv = uv.ToArray(); m.triangles = t.ToArray(); m.RecalculateNormals();
            return m;
        }
    }
}
