using UnityEngine;
using UnityEngine.UI;

namespace MapTracker;

/// <summary>
/// A row of level stars under a creature marker, in icon and dot mode alike. It caches its last
/// inputs so unchanged frames skip re-applying them.
/// </summary>
internal sealed class CreatureStars {
	private RectTransform root;
	private StarRow row;
	private int previousStars = -1;
	private float previousSize;

	internal void Update(RectTransform pin, int stars, float size) {
		// A row can't follow a reparented marker, so it is destroyed and rebuilt under the new
		// parent.
		if (root && root.parent != pin) {
			Object.Destroy(root.gameObject);
			root = null;
		}
		if (stars <= 0) {
			if (root) root.gameObject.SetActive(false);
			return;
		}
		if (!root) {
			GameObject holder = new GameObject("MapTrackerCreatureStars", typeof(RectTransform), typeof(CanvasRenderer), typeof(StarRow)) {
				layer = pin.gameObject.layer,
			};
			holder.transform.SetParent(pin, false);
			root = (RectTransform)holder.transform;
			// Hangs from the marker's bottom edge.
			root.anchorMin = root.anchorMax = new Vector2(0.5f, 0f);
			root.pivot = new Vector2(0.5f, 1f);
			root.anchoredPosition = Vector2.zero;
			row = holder.GetComponent<StarRow>();
			row.color = new Color(1f, 0.85f, 0.2f);
			// Keeps the stars from catching map clicks.
			row.raycastTarget = false;
			previousStars = -1;
		}
		if (root.gameObject.activeSelf && previousStars == stars && previousSize == size) return;
		previousStars = stars;
		previousSize = size;
		root.gameObject.SetActive(true);
		// Each star is half the marker's diameter, at least 4 units.
		float starSize = Mathf.Max(4f, size * 0.5f);
		root.sizeDelta = new Vector2(starSize * stars, starSize);
		row.Count = stars;
		row.SetVerticesDirty();
	}

	/// <summary>Count five-pointed stars side by side across its rect.</summary>
	internal sealed class StarRow : MaskableGraphic {
		internal int Count;

		protected override void OnPopulateMesh(VertexHelper mesh) {
			mesh.Clear();
			Rect rect = GetPixelAdjustedRect();
			if (Count <= 0) return;
			float step = rect.width / Count, outer = Mathf.Min(step, rect.height) * 0.5f;
			for (int s = 0; s < Count; s++) {
				Vector2 center = new Vector2(rect.xMin + step * (s + 0.5f), rect.center.y);
				int start = s * 11;
				mesh.AddVert(center, color, Vector2.zero);
				// Ten rim points alternate between the outer radius and 0.45 of it, from the top.
				for (int i = 0; i < 10; i++) {
					float angle = Mathf.PI * 0.5f + i * Mathf.PI / 5f, radius = i % 2 == 0 ? outer : outer * 0.45f;
					mesh.AddVert(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius, color, Vector2.zero);
				}
				for (int i = 0; i < 10; i++) mesh.AddTriangle(start, start + 1 + i, start + 1 + (i + 1) % 10);
			}
		}
	}
}
