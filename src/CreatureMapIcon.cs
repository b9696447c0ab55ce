/*
 * Keeps one badge image under a map pin element. The badge is built lazily: a holder with a
 * centred Image and a CreatureContour. It is hidden rather than destroyed when there is nothing to
 * show. The previous* fields cache the last inputs, so sprite, size and contour are rewritten only
 * when they change.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MapTracker;

internal sealed class CreatureMapIcon {
	private RectTransform root;
	private CreatureContour contour;
	private Image head;
	private Sprite previousSprite;
	private float previousSize;
	private bool previousContrast;
	private int previousThickness;

	internal void Update(RectTransform parent, Sprite sprite, float size, bool visible, bool contrast, int thickness) {
		// If the pin element is replaced or reparented, the old badge is destroyed so that a fresh
		// one is built under the new parent.
		if (root && root.parent != parent) {
			Object.Destroy(root.gameObject);
			root = null;
		}
		if (!visible || !sprite) {
			if (root) root.gameObject.SetActive(false);
			return;
		}
		if (!root) {
			GameObject holder = new GameObject("MapTrackerCreatureBadge", typeof(RectTransform));
			holder.layer = parent.gameObject.layer;
			holder.transform.SetParent(parent, false);
			root = (RectTransform)holder.transform;
			Center(root);
			// Making it the first sibling draws the badge behind the pin's other children.
			root.SetAsFirstSibling();
			head = CreateImage("Head", root);
			head.preserveAspect = true;
			contour = head.gameObject.AddComponent<CreatureContour>();
			// Clearing the cached sprite makes the checks below fail, so a newly built badge
			// always gets its full setup.
			previousSprite = null;
		}
		// The activeSelf test means a badge that was hidden and becomes visible again is
		// reactivated even when its inputs are unchanged.
		if (root.gameObject.activeSelf && previousSprite == sprite && previousSize == size
			&& previousContrast == contrast && previousThickness == thickness) return;
		previousSprite = sprite;
		previousSize = size;
		previousContrast = contrast;
		previousThickness = thickness;
		root.gameObject.SetActive(true);
		root.anchoredPosition = Vector2.zero;
		root.sizeDelta = new Vector2(size, size);
		contour.enabled = contrast;
		contour.Thickness = thickness;
		head.sprite = sprite;
		head.rectTransform.sizeDelta = new Vector2(size, size);
	}

	private static Image CreateImage(string name, RectTransform parent) {
		GameObject holder = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) {
			layer = parent.gameObject.layer,
		};
		holder.transform.SetParent(parent, false);
		Image image = holder.GetComponent<Image>();
		// The image does not take raycasts, so clicks pass through to the pin.
		image.raycastTarget = false;
		Center(image.rectTransform);
		return image;
	}

	private static void Center(RectTransform rect) {
		rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
		rect.anchoredPosition = Vector2.zero;
	}
}
