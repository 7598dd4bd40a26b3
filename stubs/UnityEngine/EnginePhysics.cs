// Stand-in for Unity's physics: colliders as spheres, boxes (their world bounds) or a flat terrain plane; casts and overlaps test them; rigidbodies hold data.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Impulse = 1 }

    public struct LayerMask
    {
        // The layers the game's objects use, with the game's numbers.
        static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "character", 9 }, { "piece", 10 }, { "terrain", 11 }, { "static_solid", 15 },
            { "piece_nonsolid", 16 }, { "Default_small", 20 }, { "character_net", 26 },
        };

        public static int NameToLayer(string layerName) => Layers.TryGetValue(layerName, out var l) ? l : -1;
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled = true;

        public Bounds bounds => WorldBounds();
        /// <summary>
        /// A collider of a class without its own override here is a zero-size box at its transform,
        /// so casts and overlaps can reach it only through that one point.
        /// </summary>
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        // Sphere shape (world centre, radius) for sphere colliders; others are their bounds box.
        internal virtual bool Sphere(out Vector3 c, out float r) { c = default; r = 0f; return false; }

        internal static Bounds BoxBounds(Transform t, Vector3 center, Vector3 size)
        {
            var b = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        /// <summary>
        /// A rotated box stands in casts and overlaps as the axis-aligned box around it, which is
        /// larger than the box Unity tests, so hits can come earlier, or where Unity finds none.
        /// </summary>
        internal override Bounds WorldBounds() => BoxBounds(transform, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds WorldBounds() { Sphere(out var c, out var r); return new Bounds(c, Vector3.one * (2f * r)); }
        internal override bool Sphere(out Vector3 c, out float r)
        {
            Vector3 s = transform.lossyScale;
            c = transform.TransformPoint(center);
            r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Unity tests the mesh's triangles; here the collider is the world box around the mesh's
        /// bounds, and with no mesh it is a point at the transform.
        /// </summary>
        internal override Bounds WorldBounds() => sharedMesh ? BoxBounds(transform, sharedMesh.bounds.center, sharedMesh.bounds.size) : base.WorldBounds();
    }

    // The ground: a level plane at the object's height, 40 km across; everything below it is solid.
    public class TerrainCollider : Collider
    {
        internal override Bounds WorldBounds() => new Bounds(transform.position + Vector3.down * 500f, new Vector3(40000f, 1000f, 40000f));
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        // Impulses change the velocities at once; nothing integrates them into motion.
        public void AddForce(Vector3 force, ForceMode mode) => linearVelocity += force / Mathf.Max(mass, 1e-6f);
        /// <summary>
        /// Unity turns a torque impulse into spin through the body's inertia tensor; this stub
        /// divides it by the mass.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity += torque / Mathf.Max(mass, 1e-6f);
    }

    public static class Physics
    {
        const int DefaultRaycastLayers = ~(1 << 2);

        // Colliders only move with their transforms, so there is nothing to sync.
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (var go in GameObject.Live())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.GetComponents<Collider>())
                    if (c.enabled) yield return c;   // no collider is a trigger, so q changes nothing
            }
        }

        // Distance along the ray (unit dir) where a sphere of radius r moving from o first touches the collider.
        static bool Cast(Collider c, Vector3 o, Vector3 dir, float r, float max, out float dist, out Vector3 normal)
        {
            dist = 0f; normal = -dir;
            if (c.Sphere(out var sc, out var sr))
            {
                float R = sr + r;
                Vector3 m = o - sc;
                float b = Vector3.Dot(m, dir), cc = m.sqrMagnitude - R * R;
                if (cc <= 0f) return false;                // starting inside
                float disc = b * b - cc;
                if (b > 0f || disc < 0f) return false;
                dist = -b - Mathf.Sqrt(disc);
                if (dist > max) return false;
                normal = (o + dir * dist - sc).normalized;
                return true;
            }
            Bounds bb = c.bounds;
            // Unity sweeps a sphere around the box, which has rounded edges and corners; this stub
            // grows the box by r on every side, so a sphere passing near an edge or corner can hit
            // here where it misses in Unity.
            Vector3 lo = bb.min - Vector3.one * r, hi = bb.max + Vector3.one * r;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1e-9f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / dir[i], t2 = (hi[i] - o[i]) / dir[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
            }
            if (axis < 0 || tmin > tmax || tmin < 0f || tmin > max) return false;
            dist = tmin;
            normal = Vector3.zero;
            normal[axis] = dir[axis] > 0f ? -1f : 1f;
            return true;
        }

        static List<RaycastHit> CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            foreach (var c in Candidates(layerMask, q))
                if (Cast(c, origin, dir, radius, maxDistance, out float d, out Vector3 n))
                    hits.Add(new RaycastHit { collider = c, distance = d, normal = n, point = origin + dir * d - n * radius });
            return hits;
        }

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            foreach (var h in hits) if (hit.collider == null || h.distance < hit.distance) hit = h;
            return hit.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        // Colliders within radius of the segment a-b (a sphere when a == b).
        static List<Collider> Overlap(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            foreach (var c in Candidates(layerMask, q))
            {
                if (c.Sphere(out var sc, out var sr))
                {
                    if (SegmentDistance(a, b, sc) <= sr + radius) list.Add(c);
                    continue;
                }
                Bounds bb = c.bounds;
                // The same square-cornered growth as in casts, so near a box's edges and corners
                // this finds colliders that Unity's rounded overlap would leave out.
                bb.extents += Vector3.one * radius;
                if (SegmentTouchesBox(a, b, bb)) list.Add(c);
            }
            return list;
        }

        static float SegmentDistance(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector3.Distance(a + ab * t, p);
        }

        static bool SegmentTouchesBox(Vector3 a, Vector3 b, Bounds bb)
        {
            Vector3 d = b - a, lo = bb.min, hi = bb.max;
            float t0 = 0f, t1 = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (a[i] < lo[i] || a[i] > hi[i]) return false; continue; }
                float u = (lo[i] - a[i]) / d[i], v = (hi[i] - a[i]) / d[i];
                if (u > v) (u, v) = (v, u);
                t0 = Mathf.Max(t0, u); t1 = Mathf.Min(t1, v);
                if (t0 > t1) return false;
            }
            return true;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = Overlap(position, position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction).Count > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(start, end, radius, layerMask, queryTriggerInteraction).Count > 0;
    }
}
