// Stand-in for UnityEngine.UI (uGUI): graphics build real vertex lists but nothing is rendered; selectables, button, input field, scroll rect, masks.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }

    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> verts = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();
        public int currentVertCount => verts.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void Dispose() => Clear();
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddVert(UIVertex v) => verts.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => verts[i] = vertex;
        // Triangle list: three vertices per triangle, expanded through the indices.
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); foreach (int i in indices) stream.Add(verts[i]); }
        public void AddUIVertexTriangleStream(List<UIVertex> stream)
        {
            int start = verts.Count; verts.AddRange(stream);
            for (int i = 0; i < stream.Count; i++) indices.Add(start + i);
        }
        public void AddUIVertexQuad(UIVertex[] quad)
        {
            int start = verts.Count; verts.AddRange(quad);
            AddTriangle(start, start + 1, start + 2); AddTriangle(start + 2, start + 3, start);
        }
    }

    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private Color m_Color = Color.white;
        private Material m_Material;
        private VertexHelper m_Mesh = new VertexHelper();
        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual Material material { get => m_Material; set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        // Looked up each time (not cached) so Instantiate'd copies see their own components.
        public RectTransform rectTransform => transform as RectTransform;
        // Never null: added on first use when the object lacks one.
        public CanvasRenderer canvasRenderer
        {
            get { CanvasRenderer renderer = GetComponent<CanvasRenderer>(); return renderer != null ? renderer : gameObject.AddComponent<CanvasRenderer>(); }
        }
        public Canvas canvas => GetComponentInParent<Canvas>();
        // Host-side: vertices built by the last geometry update (populate + IMeshModifiers).
        public int meshVertexCount => m_Mesh.currentVertCount;
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;
        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { }
        public virtual void SetMaterialDirty() { }
        // Geometry is rebuilt at once (no canvas update loop here) while active.
        public virtual void SetVerticesDirty() { if (IsActive()) UpdateGeometry(); }
        protected virtual void UpdateGeometry()
        {
            OnPopulateMesh(m_Mesh);
            foreach (Component component in gameObject.GetComponents<Component>())
                if (component is IMeshModifier modifier) modifier.ModifyMesh(m_Mesh);
        }
        // Default: one quad covering the rect.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
        protected override void OnEnable() => SetAllDirty();
        protected override void OnDisable() => m_Mesh.Clear();
        internal override Object CloneShallow() { var copy = (Graphic)base.CloneShallow(); copy.m_Mesh = new VertexHelper(); return copy; }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        private Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f), selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public bool wrapAround { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    // Tracks pointer/selection state and tints targetGraphic's CanvasRenderer with the matching ColorBlock color.
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        private bool m_Interactable = true;
        private bool pointerInside, pointerDown, hasSelection;
        public ColorBlock colors { get => m_Colors; set { m_Colors = value; Transit(); } }
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public bool interactable { get => m_Interactable; set { m_Interactable = value; Transit(); } }
        public virtual bool IsInteractable() => m_Interactable;
        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            pointerDown = true; Transit();
        }
        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            pointerDown = false; Transit();
        }
        public virtual void OnPointerEnter(PointerEventData eventData) { pointerInside = true; Transit(); }
        public virtual void OnPointerExit(PointerEventData eventData) { pointerInside = false; Transit(); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; Transit(); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; Transit(); }
        protected override void OnEnable() => Transit();
        protected override void OnDisable() { pointerInside = pointerDown = hasSelection = false; Transit(); }
        private void Transit()
        {
            if (transition != Transition.ColorTint || targetGraphic == null) return;
            Color tint = !IsInteractable() ? m_Colors.disabledColor : pointerDown ? m_Colors.pressedColor
                : hasSelection ? m_Colors.selectedColor : pointerInside ? m_Colors.highlightedColor : m_Colors.normalColor;
            targetGraphic.canvasRenderer.SetColor(tint * m_Colors.colorMultiplier);
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        private void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
        // Runtime listeners are not copied by Instantiate.
        internal override Object CloneShallow() { var copy = (Button)base.CloneShallow(); copy.onClick = new ButtonClickedEvent(); return copy; }
    }

    // Legacy input field: text, change/end-edit events; focused while it is the EventSystem's selection.
    public class InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        private string m_Text = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public int characterLimit { get; set; }
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        private void SetText(string value, bool notify)
        {
            if (m_Text == value) return;
            value = value ?? "";
            m_Text = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
            if (notify) onValueChanged.Invoke(m_Text);
        }
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
        public void ActivateInputField() => Select();
        public void DeactivateInputField()
        {
            if (isFocused) EventSystem.current.SetSelectedGameObject(null);
        }
        public override void OnDeselect(BaseEventData eventData) { base.OnDeselect(eventData); onEndEdit.Invoke(m_Text); }
        internal override Object CloneShallow() { var copy = (InputField)base.CloneShallow(); copy.onValueChanged = new OnChangeEvent(); copy.onEndEdit = new SubmitEvent(); return copy; }
    }

    // Scrolls content inside viewport (or its own rect). Positions assume the usual top-left anchored content:
    // anchoredPosition.y runs 0 (top shown) .. hidden height, x runs 0 .. -hidden width.
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        private RectTransform viewRect => viewport != null ? viewport : transform as RectTransform;
        private float HiddenX => content == null ? 0f : Mathf.Max(0f, content.rect.width - viewRect.rect.width);
        private float HiddenY => content == null ? 0f : Mathf.Max(0f, content.rect.height - viewRect.rect.height);
        public float horizontalNormalizedPosition
        {
            get => HiddenX > 0f ? -content.anchoredPosition.x / HiddenX : 0f;
            set { if (content != null) Move(new Vector2(-value * HiddenX, content.anchoredPosition.y)); }
        }
        public float verticalNormalizedPosition
        {
            get => HiddenY > 0f ? 1f - content.anchoredPosition.y / HiddenY : 1f;
            set { if (content != null) Move(new Vector2(content.anchoredPosition.x, (1f - value) * HiddenY)); }
        }
        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { horizontalNormalizedPosition = value.x; verticalNormalizedPosition = value.y; }
        }
        public void StopMovement() { }
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            Vector2 position = content.anchoredPosition + delta * scrollSensitivity;
            // Elastic settles at the bounds at once (no animation here).
            if (movementType != MovementType.Unrestricted)
                position = new Vector2(Mathf.Clamp(position.x, -HiddenX, 0f), Mathf.Clamp(position.y, 0f, HiddenY));
            Move(position);
        }
        private void Move(Vector2 position)
        {
            if (content.anchoredPosition == position) return;
            content.anchoredPosition = position;
            onValueChanged.Invoke(normalizedPosition);
        }
        internal override Object CloneShallow() { var copy = (ScrollRect)base.CloneShallow(); copy.onValueChanged = new ScrollRectEvent(); return copy; }
    }

    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Rect canvasRect => rectTransform.rect;
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Graphic graphic => GetComponent<Graphic>();
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        protected Graphic graphic => GetComponent<Graphic>();
        protected override void OnEnable() { if (graphic != null) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { if (graphic != null) graphic.SetVerticesDirty(); }
        public abstract void ModifyMesh(VertexHelper vh);
    }
}
