// Stand-in for Unity's physics (UnityEngine): colliders, rigidbodies and joints hold their data; queries answer geometrically from the enabled colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public struct RaycastHit
    {
        internal Collider col;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => col;
        public Transform transform => col ? col.transform : null;
        public Rigidbody rigidbody => col ? col.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public LayerMask excludeLayers { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        internal readonly HashSet<Collider> ignored = new HashSet<Collider>(ReferenceEqualityComparer.Instance);
        internal bool Live => !destroyed && enabled && go && go.InPlay && go.activeInHierarchy;

        internal virtual bool RayLocal(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n) { t = 0; n = default; return false; }
        internal virtual Vector3 Closest(Vector3 p) => p;
        internal virtual Bounds LocalBounds => default;
        public Bounds bounds
        {
            get
            {
                var lb = LocalBounds; var m = transform.localToWorldMatrix; var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Physics.Cast(this, ray.origin, ray.direction, maxDistance, 0, out hitInfo);

        internal static float MaxAbs(Vector3 s) => Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            var oc = o - c; float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r, h = b * b - cc;
            t = 0; if (cc <= 0 || h < 0) return false;
            t = -b - MathF.Sqrt(h); return t >= 0;
        }
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p) { var ab = b - a; float l = ab.sqrMagnitude; return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l); }
        internal static bool RayCapsule(Vector3 ro, Vector3 rd, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.PositiveInfinity;
            if ((ClosestOnSegment(a, b, ro) - ro).sqrMagnitude <= r * r) return false;
            var ba = b - a; var oa = ro - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, rd), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(rd, oa), oaoa = Vector3.Dot(oa, oa);
            float A = baba - bard * bard, B = baba * rdoa - baoa * bard, C = baba * oaoa - baoa * baoa - r * r * baba, h = B * B - A * C;
            if (A > 1e-9f && h >= 0)
            {
                float tc = (-B - MathF.Sqrt(h)) / A, y = baoa + tc * bard;
                if (y > 0 && y < baba && tc >= 0) { t = tc; return true; }
            }
            bool hit = false;
            if (RaySphere(ro, rd, a, r, out var t1)) { t = t1; hit = true; }
            if (RaySphere(ro, rd, b, r, out var t2) && t2 < t) { t = t2; hit = true; }
            return hit;
        }
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t, out Vector3 n)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; n = default; t = 0; int axis = 0; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i]; float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
            }
            if (tmin > tmax || tmin < 0) return false;
            t = tmin; var nn = Vector3.zero; nn[axis] = sign; n = nn; return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
        internal override bool RayLocal(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n)
        {
            var m = transform.worldToLocalMatrix; var lo = m.MultiplyPoint3x4(o); var ld = m.MultiplyVector(d);
            var s = transform.lossyScale; var pad = new Vector3(inflate / Math.Max(1e-6f, Math.Abs(s.x)), inflate / Math.Max(1e-6f, Math.Abs(s.y)), inflate / Math.Max(1e-6f, Math.Abs(s.z)));
            var half = Vector3.Scale(size, new Vector3(0.5f, 0.5f, 0.5f)) + pad;
            t = 0; n = default;
            if (!RayBox(lo, ld, center - half, center + half, out var lt, out var ln)) return false;
            var hitW = transform.TransformPoint(lo + ld * lt); t = (hitW - o).magnitude; n = transform.TransformDirection(ln).normalized;
            return true;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p); var h = size * 0.5f;
            return transform.TransformPoint(Vector3.Max(center - h, Vector3.Min(center + h, l)));
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
        Vector3 C => transform.TransformPoint(center);
        float R => radius * MaxAbs(transform.lossyScale);
        internal override bool RayLocal(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n)
        {
            n = default; if (!RaySphere(o, d, C, R + inflate, out t)) return false;
            n = (o + d * t - C).normalized; return true;
        }
        internal override Vector3 Closest(Vector3 p) { var c = C; var v = p - c; return v.magnitude <= R ? p : c + v.normalized * R; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds { get { var s = Vector3.one * radius * 2f; s[direction] = Math.Max(height, radius * 2f); return new Bounds(center, s); } }
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale; var axis = Vector3.zero; axis[direction] = 1;
            float other = direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : direction == 1 ? Math.Max(Math.Abs(s.x), Math.Abs(s.z)) : Math.Max(Math.Abs(s.x), Math.Abs(s.y));
            r = radius * other; float half = Math.Max(0, height * Math.Abs(s[direction]) / 2f - r);
            var c = transform.TransformPoint(center); var dir = transform.TransformDirection(axis).normalized;
            a = c - dir * half; b = c + dir * half;
        }
        internal override bool RayLocal(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n)
        {
            Segment(out var a, out var b, out var r); n = default;
            if (!RayCapsule(o, d, a, b, r + inflate, out t)) return false;
            var p = o + d * t; n = (p - ClosestOnSegment(a, b, p)).normalized; return true;
        }
        internal override Vector3 Closest(Vector3 p) { Segment(out var a, out var b, out var r); var c = ClosestOnSegment(a, b, p); var v = p - c; return v.magnitude <= r ? p : c + v.normalized * r; }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : default;
        internal override bool RayLocal(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = default;
            if (!sharedMesh) return false;
            var m = transform.localToWorldMatrix; var v = sharedMesh.vertices.Select(m.MultiplyPoint3x4).ToArray(); var tri = sharedMesh.triangles;
            // A swept sphere hits the mesh's world bounding box grown by the radius, not its
            // triangles, unlike Unity, which sweeps against the mesh itself.
            if (inflate > 0)
            {
                var b = bounds; b.extents += Vector3.one * inflate;
                if (!RayBox(o, d, b.min, b.max, out t, out n)) return false;
                return true;
            }
            bool hit = false;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a, p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p); if (Math.Abs(det) < 1e-9f) continue;
                var s = o - a; float u = Vector3.Dot(s, p) / det; if (u < 0 || u > 1) continue;
                var q = Vector3.Cross(s, e1); float w = Vector3.Dot(d, q) / det; if (w < 0 || u + w > 1) continue;
                float tt = Vector3.Dot(e2, q) / det;
                if (tt >= 0 && tt < t) { t = tt; var nn = Vector3.Cross(e1, e2).normalized; n = Vector3.Dot(nn, d) > 0 ? -nn : nn; hit = true; }
            }
            return hit;
        }
        /// <summary>
        /// Uses the world bounding box whether or not convex is set, unlike Unity, which gives a
        /// point on the convex hull for a convex mesh.
        /// </summary>
        internal override Vector3 Closest(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// Returns the transform position in this stub, unlike Unity, which derives the centre of
        /// mass from the attached colliders or a set centerOfMass.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Sets the transform at once, unlike Unity, which moves the body during the next physics
        /// step and interpolates when interpolation is on.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        /// <summary>
        /// Torque passes through the same mass-based scaling as force here, unlike Unity, which
        /// scales angular changes by the inertia tensor rather than the mass.
        /// </summary>
        static Vector3 Delta(Vector3 f, ForceMode mode, float mass) => mode switch
        {
            ForceMode.Force => f * Time.fixedDeltaTime / mass, ForceMode.Acceleration => f * Time.fixedDeltaTime, ForceMode.Impulse => f / mass, _ => f
        };
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) velocity += Delta(force, mode, mass); }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += Delta(torque, mode, mass); }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) { AddForce(force, mode); AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode); }
        public void Sleep() { velocity = Vector3.zero; angularVelocity = Vector3.zero; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public class HingeJoint : Joint
    {
        public bool useMotor { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// Empty in this stub, because every query reads transforms directly; Unity pushes pending
        /// transform changes into the physics scene here.
        /// </summary>
        public static void SyncTransforms() { }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (!collider1 || !collider2) return;
            if (ignore) { collider1.ignored.Add(collider2); collider2.ignored.Add(collider1); } else { collider1.ignored.Remove(collider2); collider2.ignored.Remove(collider1); }
        }

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.FindObjectsOfType<Collider>().Where(c => c.Live && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        internal static bool Cast(Collider c, Vector3 origin, Vector3 dir, float max, float radius, out RaycastHit hit)
        {
            hit = default; var d = dir.normalized;
            if (d.sqrMagnitude < 1e-12f || !c.RayLocal(origin, d, radius, out var t, out var n) || t > max) return false;
            var p = origin + d * t;
            hit = new RaycastHit { col = c, distance = t, normal = n, point = radius > 0 ? p - n * radius : p };
            return true;
        }
        static RaycastHit[] CastAll(Vector3 origin, Vector3 dir, float max, float radius, int mask, QueryTriggerInteraction q)
        {
            var list = new List<RaycastHit>();
            foreach (var c in Colliders(mask, q)) if (Cast(c, origin, dir, max, radius, out var h)) list.Add(h);
            return list.OrderBy(h => h.distance).ToArray();
        }
        static bool CastFirst(Vector3 origin, Vector3 dir, float max, float radius, int mask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            var all = CastAll(origin, dir, max, radius, mask, q);
            hit = all.FirstOrDefault(); return all.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastFirst(origin, direction, maxDistance, 0, layerMask, queryTriggerInteraction, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastFirst(origin, direction, maxDistance, 0, layerMask, queryTriggerInteraction, out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastAll(origin, direction, maxDistance, 0, layerMask, queryTriggerInteraction);
        static int Fill<T>(T[] src, T[] dst) { int n = Math.Min(src.Length, dst.Length); Array.Copy(src, dst, n); return n; }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(CastAll(origin, direction, maxDistance, 0, layerMask, queryTriggerInteraction), results);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastFirst(start, end - start, (end - start).magnitude, 0, layerMask, queryTriggerInteraction, out _);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastFirst(start, end - start, (end - start).magnitude, 0, layerMask, queryTriggerInteraction, out hitInfo);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastFirst(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction, out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastAll(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(CastAll(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction), results);
        /// <summary>
        /// Orientation is ignored and the box is swept as a sphere whose radius is the largest half
        /// extent, unlike Unity, which sweeps the oriented box. For half extents (1, 0.2, 0.2) the
        /// swept radius is 1 on every side.
        /// </summary>
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation = default, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastFirst(center, direction, maxDistance, Collider.MaxAbs(halfExtents), layerMask, queryTriggerInteraction, out _);
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation = default, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastFirst(center, direction, maxDistance, Collider.MaxAbs(halfExtents), layerMask, queryTriggerInteraction, out hitInfo);

        // Overlap: alternate projections between the query shape and each convex collider.
        internal static bool Overlaps(Collider c, Vector3 start, Func<Vector3, Vector3> shapeClosest)
        {
            var q = shapeClosest(start);
            // Overlap is settled by at most 12 rounds of alternating projection, so shapes that
            // would need more rounds to meet report no overlap; Unity tests the shapes exactly.
            for (int i = 0; i < 12; i++)
            {
                var p = c.Closest(q); var q2 = shapeClosest(p);
                if ((p - q2).sqrMagnitude < 1e-8f) return true;
                if ((q2 - q).sqrMagnitude < 1e-10f) break;
                q = q2;
            }
            return false;
        }
        static Vector3 SphereClosest(Vector3 c, float r, Vector3 p) { var v = p - c; return v.magnitude <= r ? p : c + v.normalized * r; }
        static Vector3 CapsuleClosest(Vector3 a, Vector3 b, float r, Vector3 p) => SphereClosest(Collider.ClosestOnSegment(a, b, p), r, p);
        static Vector3 BoxClosest(Vector3 c, Vector3 h, Quaternion o, Vector3 p) { var inv = Quaternion.Inverse(o); var l = inv * (p - c); return c + o * Vector3.Max(-h, Vector3.Min(h, l)); }
        static Collider[] Query(Vector3 start, Func<Vector3, Vector3> shape, int mask, QueryTriggerInteraction q) => Colliders(mask, q).Where(c => Overlaps(c, start, shape)).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Query(position, p => SphereClosest(position, radius, p), layerMask, queryTriggerInteraction);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Query((point0 + point1) / 2f, p => CapsuleClosest(point0, point1, radius, p), layerMask, queryTriggerInteraction);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var o = Quaternion.Dot(orientation, orientation) < 1e-6f ? Quaternion.identity : orientation;
            return Query(center, p => BoxClosest(center, halfExtents, o, p), layerMask, queryTriggerInteraction);
        }
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;

        // Each fixed step, non-kinematic rigidbodies move by their velocity, gaining gravity where they use it.
        internal static void Simulate()
        {
            // Only gravity and velocity are applied here: there are no contacts, damping,
            // constraints, velocity limits or rotation from angularVelocity, unlike Unity's
            // simulation.
            foreach (var body in Object.FindObjectsOfType<Rigidbody>())
            {
                if (body.isKinematic || body.destroyed || !body.go || !body.go.InPlay || !body.go.activeInHierarchy) continue;
                if (body.useGravity) body.velocity += gravity * Time.fixedDeltaTime;
                body.transform.position += body.velocity * Time.fixedDeltaTime;
            }
        }

        // Trigger messages: each fixed step, pairs of a trigger and another collider (one of them with a rigidbody) that overlap get Enter/Stay/Exit.
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
        internal static void StepTriggers()
        {
            var all = Object.FindObjectsOfType<Collider>().Where(c => c.Live).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var t in all.Where(c => c.isTrigger))
                foreach (var o in all)
                {
                    if (o == t || (o.isTrigger && o.GetInstanceID() < t.GetInstanceID() && now.Contains((o, t))) || t.ignored.Contains(o)) continue;
                    if (!t.attachedRigidbody && !o.attachedRigidbody) continue;
                    if (!t.bounds.Intersects(o.bounds) || !Overlaps(o, t.bounds.center, t.Closest)) continue;
                    now.Add((t, o));
                }
            foreach (var p in now) Send(p, touching.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var p in touching) if (!now.Contains(p) && p.Item1 && p.Item2) Send(p, "OnTriggerExit");
            touching = now;
        }
        static void Send((Collider t, Collider o) p, string message)
        {
            MonoBehaviour.Message1(p.t, message, p.o);
            MonoBehaviour.Message1(p.o, message, p.t);
        }
    }
}
