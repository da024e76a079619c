// Stand-in for the Unity engine's physics queries (UnityEngine.Physics, colliders, layers) and
// RenderSettings. Not a physics engine: colliders are spheres, boxes and capsules placed in the
// world, and Raycast/OverlapSphereNonAlloc answer against them geometrically.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) =>
            Math.Abs(p.x - center.x) <= extents.x && Math.Abs(p.y - center.y) <= extents.y && Math.Abs(p.z - center.z) <= extents.z;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public struct LayerMask
    {
        /// <summary>The layer table of the game's project settings, by index.</summary>
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "static_solid", "Default_small", "character_net", "character_ghost", "hitbox",
            "character_noenv", "vehicle", "piece_nonsolid", "viewblock", "WaterVolume", "item", "smoke",
            "pathblocker", "blocker", "ship", "character_trigger", "skybox", "", "", "",
        };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            return Array.IndexOf(Names, name);
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string n in names) { int i = NameToLayer(n); if (i >= 0) m |= 1 << i; }
            return m;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public abstract Bounds bounds { get; }
        internal abstract bool Contains(Vector3 p);
        /// <summary>Distance along a unit ray to the surface, or -1 when the ray misses.</summary>
        internal abstract float Cast(Vector3 origin, Vector3 dir, float max);
        internal bool Live => !_destroyed && enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private Vector3 World => transform.TransformPoint(center);
        public override Bounds bounds => new Bounds(World, Vector3.one * radius * 2f);
        /// <summary>
        /// Here the radius ignores transform scale. In Unity the world radius is scaled by the
        /// largest absolute component of the object's lossy scale.
        /// </summary>
        internal override bool Contains(Vector3 p) => (p - World).sqrMagnitude <= radius * radius;
        internal override float Cast(Vector3 o, Vector3 d, float max) => Physics.RaySphere(o, d, World, radius, max);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        private Vector3 World => transform.TransformPoint(center);
        public override Bounds bounds => new Bounds(World, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
        /// <summary>
        /// Unlike Unity, where a CapsuleCollider lies along its direction axis (Y by default) in
        /// local space and turns and scales with its transform, this stub's segment always runs
        /// along world up, and radius and height are used unscaled.
        /// </summary>
        private void Segment(out Vector3 a, out Vector3 b)
        {
            float half = Math.Max(0f, height * 0.5f - radius);
            a = World - Vector3.up * half; b = World + Vector3.up * half;
        }
        internal override bool Contains(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b);
            return (p - Physics.Closest(a, b, p)).sqrMagnitude <= radius * radius;
        }
        internal override float Cast(Vector3 o, Vector3 d, float max)
        {
            // Marches the ray against the segment's distance field: plenty for capsule-sized bodies.
            Segment(out Vector3 a, out Vector3 b);
            if (Contains(o)) return -1f;
            float t = 0f;
            // The march stops after 64 steps. A ray that runs close along the surface can
            // therefore come back as a miss here, where Unity's raycast tests the capsule exactly.
            for (int i = 0; i < 64 && t <= max; i++)
            {
                Vector3 p = o + d * t;
                float dist = (p - Physics.Closest(a, b, p)).magnitude - radius;
                if (dist < 1e-3f) return t;
                t += dist;
            }
            return -1f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Only the centre goes through the transform. The box stays axis-aligned with its size
        /// unscaled, whereas Unity's BoxCollider rotates and scales with its transform.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), size);
        internal override bool Contains(Vector3 p) => bounds.Contains(p);
        internal override float Cast(Vector3 o, Vector3 d, float max)
        {
            Bounds b = bounds;
            float tmin = 0f, tmax = max;
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-8f) { if (oo[i] < lo[i] || oo[i] > hi[i]) return -1f; continue; }
                float t1 = (lo[i] - oo[i]) / dd[i], t2 = (hi[i] - oo[i]) / dd[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return -1f;
            }
            // As in the engine, a ray that starts inside a collider does not hit it.
            return Contains(o) ? -1f : tmin;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if ((mask & (1 << go.layer)) == 0) continue;
                foreach (Collider c in go.GetComponents<Collider>())
                    if (c.Live && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)) yield return c;
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            Vector3 d = direction.normalized;
            float best = float.PositiveInfinity;
            foreach (Collider c in Colliders(layerMask, q))
            {
                float t = c.Cast(origin, d, maxDistance);
                if (t >= 0f && t <= maxDistance && t < best) { best = t; hit = new RaycastHit { point = origin + d * t, distance = t, collider = c }; }
            }
            return hit.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in Colliders(layerMask, q))
            {
                if (n >= results.Length) break;
                Bounds b = c.bounds;
                Vector3 p = new Vector3(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y), Mathf.Clamp(position.z, b.min.z, b.max.z));
                // The test is against each collider's axis-aligned bounds, so a sphere that only
                // reaches a corner of a sphere's or capsule's bounds still counts here. Unity
                // tests against the collider's actual shape.
                if ((p - position).sqrMagnitude <= radius * radius || c.Contains(position)) results[n++] = c;
            }
            return n;
        }

        internal static Vector3 Closest(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-10f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        internal static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, float max)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r;
            if (cc <= 0f) return -1f;
            float disc = b * b - cc;
            if (disc < 0f) return -1f;
            float t = -b - (float)Math.Sqrt(disc);
            return t >= 0f && t <= max ? t : -1f;
        }
    }

    /// <summary>The scene's lighting and fog, as the day cycle and weather leave them.</summary>
    public static class RenderSettings
    {
        public static float ambientIntensity { get; set; } = 1f;
        public static float fogDensity { get; set; } = 0.001f;
    }
}
