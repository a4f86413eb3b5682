// Stand-in for the Unity engine (UnityEngine.PhysicsModule): a flat ground at y=0 plus sphere/box/capsule colliders answered by exact geometry; rigidbodies integrate in the fixed step.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, Acceleration = 5 }

    public struct RaycastHit
    {
        internal Collider col;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => col;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        [NonSerialized] internal bool isGround;
        internal override void Attached() => Physics.colliders.Add(this);
        internal bool Live => enabled && !destroyed && go != null && go.activeInHierarchy;
        internal virtual bool HasShape => true;
        internal virtual bool Closest(Vector3 p, out Vector3 q) { q = p; return false; }
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        public Bounds bounds => WorldBounds();
        public Vector3 ClosestPoint(Vector3 position) => Closest(position, out var q) ? position : q;
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
        internal static Bounds BoundsOf(Transform t, Vector3 center, Vector3 size)
        {
            var b = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        float WorldRadius => radius * MaxAbs(transform.lossyScale);
        internal override bool Closest(Vector3 p, out Vector3 q)
        {
            var c = transform.TransformPoint(center);
            float r = WorldRadius, m = (p - c).magnitude;
            if (m <= r) { q = p; return true; }
            q = c + (p - c) / m * r;
            return false;
        }
        internal override Bounds WorldBounds() => new Bounds(transform.TransformPoint(center), Vector3.one * (2 * WorldRadius));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool Closest(Vector3 p, out Vector3 q) => ClosestInBox(transform, center, size, p, out q);
        internal static bool ClosestInBox(Transform t, Vector3 center, Vector3 size, Vector3 p, out Vector3 q)
        {
            var l = t.InverseTransformPoint(p);
            var mn = center - size * 0.5f; var mx = center + size * 0.5f;
            var c = Vector3.Max(mn, Vector3.Min(mx, l));
            if (c.Equals(l)) { q = p; return true; }
            q = t.TransformPoint(c);
            return false;
        }
        internal override Bounds WorldBounds() => BoundsOf(transform, center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale; s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float sa = s[direction], rs = direction == 0 ? Math.Max(s.y, s.z) : direction == 2 ? Math.Max(s.x, s.y) : Math.Max(s.x, s.z);
            r = radius * rs;
            float half = Math.Max(0, height * sa * 0.5f - r);
            var c = transform.TransformPoint(center); var ax = transform.rotation * axis;
            a = c - ax * half; b = c + ax * half;
        }
        internal override bool Closest(Vector3 p, out Vector3 q)
        {
            Segment(out var a, out var b, out float r);
            var ab = b - a; float den = ab.sqrMagnitude;
            var s = den < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / den);
            float m = (p - s).magnitude;
            if (m <= r) { q = p; return true; }
            q = s + (p - s) / m * r;
            return false;
        }
        internal override Bounds WorldBounds()
        {
            Segment(out var a, out var b, out float r);
            var bd = new Bounds(a, Vector3.one * 2 * r); bd.Encapsulate(new Bounds(b, Vector3.one * 2 * r)); return bd;
        }
    }

    /// <summary>
    /// Apart from the stub's ground, a mesh collider here answers queries as the box of its mesh's
    /// local bounds, unlike Unity, which tests the mesh's own triangles.
    /// </summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override bool HasShape => isGround || sharedMesh != null && sharedMesh.vertexCount > 0;
        internal override bool Closest(Vector3 p, out Vector3 q)
        {
            if (isGround) { q = p.y <= 0 ? p : new Vector3(p.x, 0, p.z); return p.y <= 0; }
            var b = sharedMesh.bounds;
            return BoxCollider.ClosestInBox(transform, b.center, b.size, p, out q);
        }
        internal override Bounds WorldBounds() => isGround ? new Bounds(Vector3.zero, new Vector3(float.PositiveInfinity, 0, float.PositiveInfinity)) : sharedMesh ? BoundsOf(transform, sharedMesh.bounds.center, sharedMesh.bounds.size) : base.WorldBounds();
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        internal override void Attached() => Physics.bodies.Add(this);
        static Vector3 Delta(Vector3 f, ForceMode mode, float mass)
            => mode == ForceMode.Force ? f / mass * Time.fixedDeltaTime : mode == ForceMode.Acceleration ? f * Time.fixedDeltaTime : mode == ForceMode.Impulse ? f / mass : f;
        /// <summary>
        /// Unlike Unity, which gathers forces and applies them at the next simulation step, this
        /// stub changes velocity at once. Force and Acceleration are scaled by fixedDeltaTime,
        /// Impulse by 1/mass.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => velocity += Delta(force, mode, mass);

        /// <summary>
        /// Unlike Unity, a body here collides with nothing but the ground and never rotates. After
        /// moving, it is lifted until the lowest bound of its live solid colliders is at y=0, and
        /// any downward speed is dropped.
        /// </summary>
        internal void Step(float dt)
        {
            var v = velocity;
            if (useGravity) v += Physics.gravity * dt;
            var p = position + v * dt;
            position = p;
            float low = p.y;
            foreach (var col in go.GetComponentsInChildren<Collider>())
                if (col.Live && !col.isTrigger && col.HasShape) low = Math.Min(low, col.bounds.min.y);
            if (low < 0) { position = p + Vector3.up * -low; if (v.y < 0) v.y = 0; }
            velocity = v;
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        static int groundLayerValue = 11;
        static MeshCollider groundCollider;
        /// <summary>
        /// Unity has no built-in ground. This stub adds an infinite plane at y=0 on layer 11,
        /// marked dontDestroy, the first time any query runs.
        /// </summary>
        static void EnsureGround()
        {
            if (groundCollider) return;
            var g = new GameObject("Ground") { layer = groundLayerValue };
            g.dontDestroy = true;
            groundCollider = g.AddComponent<MeshCollider>();
            groundCollider.isGround = true;
        }

        internal static void Simulate(float dt)
        {
            bodies.RemoveAll(b => b.destroyed);
            colliders.RemoveAll(c => c.destroyed);
            foreach (var b in bodies.ToArray()) if (!b.destroyed && !b.isKinematic && b.go.activeInHierarchy) b.Step(dt);
        }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            EnsureGround();
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var c in colliders.ToArray())
                if (c.Live && c.HasShape && ((mask >> c.go.layer) & 1) != 0 && (triggers || !c.isTrigger)) yield return c;
        }

        internal static bool Cast(Collider c, Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            dir = dir.normalized;
            if (dir == Vector3.zero) return false;
            if (c.isGround)
            {
                if (origin.y - radius < 0 || dir.y >= 0) return false;
                float tg = (origin.y - radius) / -dir.y;
                if (tg > maxDistance) return false;
                hit = new RaycastHit { col = c, point = origin + dir * tg - Vector3.up * radius, normal = Vector3.up, distance = tg };
                return true;
            }
            float t = 0;
            for (int i = 0; i < 256; i++)
            {
                var p = origin + dir * t;
                bool inside = c.Closest(p, out var q);
                float d = inside ? 0 : (q - p).magnitude - radius;
                if (i == 0 && d <= 0) return false;
                if (d < 1e-4f)
                {
                    hit = new RaycastHit { col = c, point = q, normal = (p - q).sqrMagnitude > 1e-12f ? (p - q).normalized : -dir, distance = t };
                    return true;
                }
                if (Vector3.Dot(q - p, dir) <= 0) return false;
                t += d;
                if (t > maxDistance) return false;
            }
            return false;
        }
        static RaycastHit[] CastAll(Vector3 origin, Vector3 dir, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var list = new List<RaycastHit>();
            foreach (var c in Candidates(mask, q)) if (Cast(c, origin, dir, radius, maxDistance, out var h)) list.Add(h);
            // Hits here come sorted nearest first, while Unity gives RaycastAll and SphereCastAll
            // results in no set order.
            return list.OrderBy(h => h.distance).ToArray();
        }
        static bool CastFirst(Vector3 origin, Vector3 dir, float radius, float maxDistance, int mask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            var all = CastAll(origin, dir, radius, maxDistance, mask, q);
            hit = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(ray.origin, ray.direction, 0, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(start, end - start, 0, (end - start).magnitude, layerMask, queryTriggerInteraction, out hitInfo);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => c.Closest(position, out var q) || (q - position).sqrMagnitude <= radius * radius).ToArray();
    }
}
