// Stand-in for UnityEngine's Camera, Canvas, CanvasGroup, CanvasRenderer, UIVertex, Mesh (no rendering; plain state and camera math).
// Host API: Camera.main is the first enabled camera on a GameObject tagged "MainCamera" (or set Camera.main explicitly).
// Root ScreenSpaceOverlay canvases are sized to Screen.width/height each frame (and when added), like Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour
    {
        static readonly List<Camera> s_all = new List<Camera>();
        static Camera s_main;
        public static Camera main
        {
            get
            {
                if (s_main) return s_main;
                s_all.RemoveAll(c => !c);
                foreach (var c in s_all) if (c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
            set => s_main = value;
        }
        internal override void OnEngineAttach() => s_all.Add(this);

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public Rect pixelRect => new Rect(0, 0, pixelWidth, pixelHeight);
        public float aspect => pixelHeight == 0 ? 1f : pixelWidth / (float)pixelHeight;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;

        float HalfHeight(float z) => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z;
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
        public Vector3 ViewportToScreenPoint(Vector3 v) => new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z);
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Ray ViewportPointToRay(Vector3 v)
        {
            var near = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
            var far = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane + 1f));
            return new Ray(near, far - near);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        static readonly List<Canvas> s_all = new List<Canvas>();
        float m_scaleFactor = 1f;
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool pixelPerfect { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get => isRootCanvas ? m_scaleFactor : rootCanvas.scaleFactor; set { m_scaleFactor = value; Drive(); } }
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
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        public static void ForceUpdateCanvases() { }

        internal override void OnEngineAttach() { s_all.Add(this); Drive(); }
        internal static void DriveRootCanvases() { s_all.RemoveAll(c => !c); foreach (var c in s_all.ToArray()) c.Drive(); }
        void Drive()
        {
            if (!(transform is RectTransform rt) || renderMode != RenderMode.ScreenSpaceOverlay || !isRootCanvas) return;
            float s = m_scaleFactor == 0 ? 1f : m_scaleFactor;
            rt.anchorMin = rt.anchorMax = Vector2.zero; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            rt.localRotation = Quaternion.identity;
            rt.localScale = new Vector3(s, s, s);
            rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public class CanvasRenderer : Component
    {
        Color m_color = Color.white;
        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        public bool hasMoved => false;
        public int materialCount { get; set; }
        internal Mesh m_mesh;
        internal Material m_material; internal Texture m_texture;
        public void SetColor(Color color) => m_color = color;
        public Color GetColor() => m_color;
        public void SetAlpha(float alpha) => m_color.a = alpha;
        public float GetAlpha() => m_color.a;
        public void SetMesh(Mesh mesh) => m_mesh = mesh;
        public Mesh GetMesh() => m_mesh;
        public void SetMaterial(Material material, Texture texture) { m_material = material; m_texture = texture; }
        public Material GetMaterial() => m_material;
        public void SetTexture(Texture texture) => m_texture = texture;
        public void Clear() => m_mesh = null;
        // Product of the alphas of enabled CanvasGroups on this object and its parents (stops after ignoreParentGroups).
        public float GetInheritedAlpha()
        {
            float a = 1f;
            for (var t = transform; t != null; t = t.m_parent)
            {
                var g = t.gameObject.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                a *= g.alpha;
                if (g.ignoreParentGroups) break;
            }
            return a;
        }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert = new UIVertex { position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255) };
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public int vertexCount => vertices.Length;
        public void Clear() { vertices = new Vector3[0]; colors32 = new Color32[0]; uv = new Vector2[0]; triangles = new int[0]; }
        public void RecalculateBounds() { }
    }
}
