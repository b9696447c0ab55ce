using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MapTracker
{
    /// <summary>
    ///     Drag handler that moves the target panel rather than its own transform. The pointer delta
    ///     is divided by the root canvas scale factor, and the panel is kept inside its parent.
    /// </summary>
    public sealed class FilterPanelDrag : MonoBehaviour, IDragHandler
    {
        internal RectTransform Target;

        public void OnDrag(PointerEventData pointer)
        {
            if (Target == null) return;
            var canvas = Target.GetComponentInParent<Canvas>();
            float scale = canvas != null ? canvas.rootCanvas.scaleFactor : 1f;
            // Dividing by the root canvas scale turns screen pixels into canvas units. The 0.01
            // floor stops a zero scale from dividing by zero.
            Target.anchoredPosition += pointer.delta / Mathf.Max(scale, 0.01f);
            if (!(Target.parent is RectTransform parent)) return;
            // Assumes the panel is centred in its parent, so it may move half the spare room each
            // way. A 300 wide panel in an 800 wide parent gets ±250; a panel larger than its
            // parent gets 0.
            float limitX = Mathf.Max(0f, (parent.rect.width - Target.rect.width) * .5f);
            float limitY = Mathf.Max(0f, (parent.rect.height - Target.rect.height) * .5f);
            Target.anchoredPosition = new Vector2(
                Mathf.Clamp(Target.anchoredPosition.x, -limitX, limitX),
                Mathf.Clamp(Target.anchoredPosition.y, -limitY, limitY));
        }
    }
}
