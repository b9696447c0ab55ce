// Stand-in for UnityEngine's Camera, Canvas, CanvasGroup, CanvasRenderer, UIVertex (no rendering; plain state and camera math).
// Host API: Camera.main is the first enabled camera on a GameObject tagged "MainCamera".
// Root ScreenSpaceOverlay canvases are sized to Screen.width/height each frame (and when added), like Unity.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public class Camera : Behaviour
    {
        static readonly List<Camera> s_all = new List<Camera>();
        public static Camera main
        {
            get
            {
                s_all.RemoveAll(c => !c);
                foreach (var c in s_all) if (c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        internal override void OnEngineAttach() => s_all.Add(this);

        public float fieldOfView { get; } = 60f;
        public float nearClipPlane { get; } = 0.3f;
        public float farClipPlane { get; } = 1000f;
        public float aspect => Screen.height == 0 ? 1f : Screen.width / (float)Screen.height;

        float HalfHeight(float z) => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z;
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeight(l.z);
            return new Vector3(l.x / (h * aspect) * 0.5f + 0.5f, l.y / h * 0.5f + 0.5f, l.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float h = HalfHeight(v.z);
            var l = new Vector3((v.x - 0.5f) * 2f * h * aspect, (v.y - 0.5f) * 2f * h, v.z);
            return transform.position + transform.rotation * l;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        static readonly List<Canvas> s_all = new List<Canvas>();
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public float scaleFactor { get; } = 1f;
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.m_parent; t != null; t = t.m_parent) { var c = t.gameObject.GetComponent<Canvas>(); if (c != null) root = c; }
                return root;
            }
        }
        public bool isRootCanvas => rootCanvas == this;

        internal override void OnEngineAttach() { s_all.Add(this); Drive(); }
        internal static void DriveRootCanvases() { s_all.RemoveAll(c => !c); foreach (var c in s_all.ToArray()) c.Drive(); }
        void Drive()
        {
            if (!(transform is RectTransform rt) || renderMode != RenderMode.ScreenSpaceOverlay || !isRootCanvas) return;
            rt.anchorMin = rt.anchorMax = Vector2.zero; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width, Screen.height);
            rt.localRotation = Quaternion.identity;
            rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class CanvasRenderer : Component
    {
        public bool cull { get; }
        // Nothing is drawn, so the colour is not kept.
        public void SetColor(Color color) { }
        // Product of the alphas of enabled CanvasGroups on this object and its parents.
        public float GetInheritedAlpha()
        {
            float a = 1f;
            for (var t = transform; t != null; t = t.m_parent)
            {
                var g = t.gameObject.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                a *= g.alpha;
            }
            return a;
        }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }
}
