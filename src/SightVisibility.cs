/*
 * Decides whether a creature is visible to the player, with all callers sharing a budget of 64
 * raycasts per frame. Check builds a box from the creature's colliders, or from its renderers when
 * no collider qualifies, using component lists cached per ZNetView for 5 s. The box is tested
 * against the camera frustum, then rays are cast from the player's eye and from the camera to up
 * to six points on it. A false result means the budget ran out and visible should be ignored; true
 * means visible holds the answer.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MapTracker
{
    // Budgeted line-of-sight shared by every in-game creature icon.
    internal sealed class SightVisibility
    {
        private sealed class Geometry
        {
            internal float NextRefresh;
            internal readonly List<Collider> Colliders = new List<Collider>();
            internal readonly List<Renderer> Renderers = new List<Renderer>();
        }
        private readonly RaycastHit[] hits = new RaycastHit[32];
        private readonly Vector3[] samples = new Vector3[6];
        private readonly Plane[] planes = new Plane[6];
        /// <summary>
        /// The weak table lets cached geometry be collected along with its ZNetView, without any
        /// explicit removal.
        /// </summary>
        private readonly ConditionalWeakTable<ZNetView, Geometry> geometries = new ConditionalWeakTable<ZNetView, Geometry>();
        private Camera camera;
        private int frame = -1;
        private int remaining;
        // Layers that can block sight.
        private readonly int blockers = LayerMask.GetMask("Default", "Default_small",
            "static_solid", "piece", "terrain", "vehicle", "character", "character_net");

        internal bool Check(ZNetView view, Vector3 position, Player player, out bool visible)
        {
            visible = false;
            // The first call of each frame restores the budget and recomputes the frustum planes.
            if (frame != Time.frameCount)
            {
                frame = Time.frameCount;
                remaining = 64;
                camera = Utils.GetMainCamera();
                if (camera != null) GeometryUtility.CalculateFrustumPlanes(camera, planes);
            }
            // With no camera or player, the answer is "not visible", reported as decided.
            if (camera == null || player == null) return true;
            // Fallback box 2 units tall standing on position, used when no collider or renderer
            // qualifies.
            Bounds bounds = new Bounds(position + Vector3.up, new Vector3(1f, 2f, 1f));
            bool any = false;
            Geometry geometry = geometries.GetValue(view, _ => new Geometry());
            // A new Geometry has NextRefresh at 0, so its lists are filled on the first call.
            if (Time.realtimeSinceStartup >= geometry.NextRefresh)
            {
                geometry.Colliders.Clear();
                geometry.Renderers.Clear();
                view.GetComponentsInChildren(false, geometry.Colliders);
                view.GetComponentsInChildren(false, geometry.Renderers);
                // Dynamic bounds are sampled periodically, not once per frame for
                // every visible creature.
                geometry.NextRefresh = Time.realtimeSinceStartup + 5f;
            }
            foreach (Collider collider in geometry.Colliders)
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                // Geometry parked far above the world must not inflate the bounds.
                if (collider.bounds.center.y > 3000f) continue;
                if (any) bounds.Encapsulate(collider.bounds); else { bounds = collider.bounds; any = true; }
            }
            // Small visuals are the fallback for prefabs without colliders, never
            // appended to a large body collider. That would inflate its sight AABB.
            if (!any)
            foreach (Renderer renderer in geometry.Renderers)
            {
                // Disabled renderers and particle renderers do not count.
                if (renderer == null || !renderer.enabled || renderer is ParticleSystemRenderer) continue;
                if (renderer.bounds.center.y > 3000f) continue;
                if (any) bounds.Encapsulate(renderer.bounds); else { bounds = renderer.bounds; any = true; }
            }
            // Outside the frustum the creature is decided as not visible, without spending any
            // rays.
            if (!GeometryUtility.TestPlanesAABB(planes, bounds)) return true;
            // Each sample can cost two rays, so a check needs 12 remaining; with 10 left the call
            // defers to a later frame.
            if (remaining < samples.Length * 2) return false;
            Vector3 eye = player.GetEyePoint();
            samples[0] = bounds.center;
            // Samples are the center, the top and the four side faces; the bottom face is not
            // sampled.
            samples[1] = bounds.center + Vector3.up * bounds.extents.y;
            samples[2] = bounds.center + Vector3.right * bounds.extents.x;
            samples[3] = bounds.center - Vector3.right * bounds.extents.x;
            samples[4] = bounds.center + Vector3.forward * bounds.extents.z;
            samples[5] = bounds.center - Vector3.forward * bounds.extents.z;
            foreach (Vector3 sample in samples)
            {
                Vector3 viewport = camera.WorldToViewportPoint(sample);
                // A sample counts only if it is on screen, not blocked by mist, and clear from
                // both the eye and the camera; the first such sample ends the check.
                if (viewport.z <= camera.nearClipPlane || viewport.z > camera.farClipPlane ||
                    viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f ||
                    ParticleMist.IsMistBlocked(eye, sample) ||
                    !Clear(eye, sample, view.transform, player.transform) ||
                    !Clear(camera.transform.position, sample, view.transform, player.transform)) continue;
                visible = true;
                return true;
            }
            // Every sample failed, so the creature is decided as not visible.
            return true;
        }

        private bool Clear(Vector3 origin, Vector3 target, Transform objectRoot, Transform playerRoot)
        {
            // Each call is charged against the budget, even one that returns before casting.
            remaining--;
            Vector3 delta = target - origin;
            float distance = delta.magnitude;
            // A target almost at the origin is treated as clear.
            if (distance < 0.01f) return true;
            int count = Physics.RaycastNonAlloc(origin, delta / distance, hits, distance,
                blockers, QueryTriggerInteraction.Ignore);
            // Do not accept a partial hit list at capacity: remaining colliders
            // behind these unordered results may contain an opaque blocker.
            if (count == hits.Length) return false;
            float nearestTarget = float.MaxValue;
            float nearestBlocker = float.MaxValue;
            for (int index = 0; index < count; index++)
            {
                Transform transform = hits[index].collider.transform;
                // Hits on the player's own colliders are ignored.
                if (transform.IsChildOf(playerRoot)) continue;
                if (transform.IsChildOf(objectRoot))
                    nearestTarget = Mathf.Min(nearestTarget, hits[index].distance);
                else
                    nearestBlocker = Mathf.Min(nearestBlocker, hits[index].distance);
            }
            // Clear when nothing else was hit, or when the creature's own collider is hit no more
            // than 0.02 beyond the nearest blocker; a blocker at 5.0 with the creature at 5.01
            // still counts as clear.
            return nearestBlocker == float.MaxValue || nearestTarget <= nearestBlocker + 0.02f;
        }
    }
}
