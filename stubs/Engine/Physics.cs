// Stand-in for UnityEngine's Collider, Renderer, Physics, LayerMask and GeometryUtility (engine not available here).
// Host API: colliders/renderers are axis-aligned boxes: set `center`/`size` (local, scaled by lossyScale, rotation ignored).
// LayerMask.DefineLayer(index, name) names a layer (Unity's built-in layers 0-5 are predefined).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();
        internal override void OnEngineAttach() => s_all.Add(this);
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Bounds bounds { get { var s = transform.lossyScale; return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)))); } }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Bounds bounds { get { var s = transform.lossyScale; return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)))); } }
        public Material sharedMaterial { get; set; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }
    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var ray = new Ray(origin, direction);
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var hits = new List<RaycastHit>();
            Collider.s_all.RemoveAll(c => !c);
            foreach (var c in Collider.s_all)
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                var b = c.bounds;
                if (b.Contains(origin) || !b.IntersectRay(ray, out var d) || d > maxDistance) continue;
                hits.Add(new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d) });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }
    }

    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];
        static LayerMask() { s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[4] = "Water"; s_names[5] = "UI"; }
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static void DefineLayer(int layer, string name) => s_names[layer] = name;
        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { var l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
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
        public static Plane[] CalculateFrustumPlanes(Camera camera) { var p = new Plane[6]; CalculateFrustumPlanes(camera, p); return p; }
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
