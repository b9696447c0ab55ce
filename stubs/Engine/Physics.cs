// Stand-in for UnityEngine's Collider, Renderer, Physics, LayerMask and GeometryUtility (engine not available here).
// Colliders/renderers are axis-aligned boxes at their transform's position (unit boxes, a BoxCollider's of its size);
// only Unity's built-in layers 0-5 have names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();
        internal override void OnEngineAttach() => s_all.Add(this);
        public bool enabled { get; } = true;
        public bool isTrigger { get; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.one);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position, size);
    }

    public class Renderer : Component
    {
        public bool enabled { get; } = true;
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }
    public class ParticleSystemRenderer : Renderer { }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        // No collider here is a trigger, so the trigger setting changes nothing.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            Collider.s_all.RemoveAll(c => !c);
            foreach (var c in Collider.s_all)
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                var b = c.bounds;
                if (b.Contains(origin) || !b.IntersectRay(ray, out var d) || d > maxDistance) continue;
                hits.Add(new RaycastHit { collider = c, distance = d });
            }
            hits = hits.OrderBy(h => h.distance).ToList();
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
    }

    public struct LayerMask
    {
        static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { var l = Array.IndexOf(s_names, n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static class GeometryUtility
    {
        // Order as Unity: left, right, bottom, top, near, far; normals point inside.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            float n = camera.nearClipPlane, f = camera.farClipPlane;
            Vector3 P(float x, float y, float z) => camera.ViewportToWorldPoint(new Vector3(x, y, z));
            Vector3 nbl = P(0, 0, n), ntl = P(0, 1, n), ntr = P(1, 1, n), nbr = P(1, 0, n), fbl = P(0, 0, f), ftl = P(0, 1, f), ftr = P(1, 1, f), fbr = P(1, 0, f);
            var inside = (P(0.5f, 0.5f, n) + P(0.5f, 0.5f, f)) * 0.5f;
            Plane Make(Vector3 a, Vector3 b, Vector3 c) { var p = new Plane(a, b, c); return p.GetDistanceToPoint(inside) < 0 ? new Plane(-p.normal, -p.distance) : p; }
            planes[0] = Make(nbl, ntl, ftl); planes[1] = Make(nbr, ntr, ftr); planes[2] = Make(nbl, nbr, fbr);
            planes[3] = Make(ntl, ntr, ftr); planes[4] = Make(nbl, ntl, ntr); planes[5] = Make(fbl, ftl, ftr);
        }
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var p in planes)
            {
                var nm = p.normal; var e = bounds.extents;
                float r = e.x * Math.Abs(nm.x) + e.y * Math.Abs(nm.y) + e.z * Math.Abs(nm.z);
                if (p.GetDistanceToPoint(bounds.center) + r < 0f) return false;
            }
            return true;
        }
    }
}
