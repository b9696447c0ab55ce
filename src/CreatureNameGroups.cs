/*
 * Groups creature names on the map and places labels next to creature pins. CreatureNameGroupMath
 * clusters pin world positions, and CreatureNameGroups applies that each frame: the first record
 * of each group becomes the anchor with a "name ×count" caption at the weighted screen centre, and
 * the other records are flagged as followers. CreatureNearbyName shows a pooled TextMeshPro label
 * beside a pin or centred on a point. CreatureSearch chooses the nearest unreached creature of the
 * selected types and holds a notice record for it until it has been shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MapTracker;

internal static class CreatureNameGroupMath {
	/// <summary>
	/// Returns lists of indices into names, and callers map them back by position. Both the cluster
	/// coordinates and the world coordinates are the pin's X/Z, and Kind is passed along with each
	/// point.
	/// </summary>
	internal static List<List<int>> Build(List<CreatureNamePoint> names, int radius) {
		if (radius <= 0) throw new ArgumentOutOfRangeException(nameof(radius));
		List<ClusterPoint> points = new List<ClusterPoint>(names.Count);
		foreach (CreatureNamePoint point in names) {
			points.Add(new ClusterPoint {
				X = point.WorldX, Y = point.WorldZ, WorldX = point.WorldX, WorldZ = point.WorldZ, Kind = point.Kind,
			});
		}
		return ClusterMath.BuildBounded(points, radius, 2, radius * 2, radius * 2);
	}

	/// <summary>
	/// Averages screen positions weighted by Count, with each point counting at least once.
	/// Example: (0,0) with Count 1 and (30,0) with Count 2 give count 3 and x = 60/3 = 20. An empty
	/// list yields 0, 0, 0.
	/// </summary>
	internal static void Centre(List<CreatureNamePoint> points, out float x, out float y, out int count) {
		double weightedX = 0, weightedY = 0;
		count = 0;
		foreach (CreatureNamePoint point in points) {
			int memberCount = Math.Max(1, point.Count);
			count += memberCount;
			weightedX += point.ScreenX * memberCount;
			weightedY += point.ScreenY * memberCount;
		}
		x = count > 0 ? (float)(weightedX / count) : 0;
		y = count > 0 ? (float)(weightedY / count) : 0;
	}
}

internal sealed class CreatureNameGroups {
	internal void Invalidate() {
		// nextBuild 0 is always in the past, and -1 never equals a list count, so the next Apply
		// rebuilds.
		nextBuild = 0;
		previousCount = -1;
	}

	internal void Reset() {
		Invalidate();
		groups.Clear();
		eligible.Clear();
		visible.Clear();
		points.Clear();
		centrePoints.Clear();
	}

	internal void Apply(IEnumerable<MarkerRecord> records, Minimap map, Plugin host) {
		eligible.Clear();
		visible.Clear();
		foreach (MarkerRecord member in records) {
			// Group fields are cleared on every record each call, so a record that left a group
			// loses its stale anchor or follower state.
			member.nameGroupMembers = null;
			member.nameGroupFollower = false;
			// The current navigation target is never grouped, so it keeps its own label.
			if (!host.GroupCreatureNames.Value || member.entry?.creature != true || host.Tracking.Discoveries.IsNavigationTarget(member)) continue;
			if (member.pin?.m_uiElement == null || !member.pin.m_uiElement.gameObject.activeInHierarchy) continue;
			eligible.Add(member);
			visible.Add(member);
		}
		// Fewer than two eligible pins cannot form a group.
		if (!host.GroupCreatureNames.Value || eligible.Count < 2) {
			Invalidate();
			return;
		}
		Canvas canvas = map.m_largeRoot.GetComponentInParent<Canvas>()?.rootCanvas;
		// Overlay canvases need a null camera for RectTransformUtility conversions.
		Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
		float zoom = map.m_mode == Minimap.MapMode.Large ? map.LargeZoom : map.SmallZoom;
		// Clustering is redone at most every 0.2 s unless the count, radius, zoom or map mode
		// changed. A change of members that keeps the same count waits for the timer or for the
		// visibility check below.
		if (Time.realtimeSinceStartup >= nextBuild || previousCount != eligible.Count
			|| previousRadius != host.CreatureNameGroupRadius.Value || previousZoom != zoom || previousMode != map.m_mode) {
			points.Clear();
			foreach (MarkerRecord member in eligible) {
				points.Add(new CreatureNamePoint {
					WorldX = member.pin.m_pos.x, WorldZ = member.pin.m_pos.z,
					Kind = member.type + ":" + member.pin.m_iconElement.color,
				});
			}
			// Indices map back into eligible because points was filled in the same order.
			groups = CreatureNameGroupMath.Build(points, host.CreatureNameGroupRadius.Value)
				.Select(indices => indices.Select(i => eligible[i]).ToList()).ToList();
			previousCount = eligible.Count;
			previousRadius = host.CreatureNameGroupRadius.Value;
			previousMode = map.m_mode;
			previousZoom = zoom;
			nextBuild = Time.realtimeSinceStartup + 0.2f;
		}
		foreach (List<MarkerRecord> group in groups) {
			// A cached group that holds a pin no longer shown this frame is skipped, and a rebuild
			// is forced on the next call.
			if (group.Any(member => !visible.Contains(member))) {
				nextBuild = 0;
				continue;
			}
			centrePoints.Clear();
			foreach (MarkerRecord member in group) {
				Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, member.pin.m_uiElement.position);
				// A marker that already represents several creatures through its group list adds
				// that many to the weight and to the count.
				centrePoints.Add(new CreatureNamePoint { ScreenX = screen.x, ScreenY = screen.y, Count = member.group?.Count ?? 1 });
			}
			CreatureNameGroupMath.Centre(centrePoints, out float x, out float y, out int count);
			MarkerRecord anchor = group[0];
			anchor.nameGroupMembers = group;
			anchor.nameGroupScreen = new Vector2(x, y);
			string name = host.Tracking.Name(anchor);
			// The caption is rebuilt only when the name or count changes, for example "Boar ×5",
			// so the string is not reallocated every frame.
			if (anchor.nameGroupCaption == null || anchor.nameGroupBase != name || anchor.nameGroupCount != count) {
				anchor.nameGroupBase = name;
				anchor.nameGroupCount = count;
				anchor.nameGroupCaption = name + " ×" + count;
			}
			TMP_Text native = anchor.pin.m_NamePinData?.PinNameText;
			if (native && native.text != anchor.nameGroupCaption) native.text = anchor.nameGroupCaption;
			for (int index = 1; index < group.Count; ++index) group[index].nameGroupFollower = true;
		}
	}

	private readonly List<MarkerRecord> eligible = new List<MarkerRecord>();
	private readonly HashSet<MarkerRecord> visible = new HashSet<MarkerRecord>();
	private readonly List<CreatureNamePoint> points = new List<CreatureNamePoint>();
	private readonly List<CreatureNamePoint> centrePoints = new List<CreatureNamePoint>();
	private List<List<MarkerRecord>> groups = new List<List<MarkerRecord>>();
	private float nextBuild;
	private int previousCount = -1;
	private float previousZoom;
	private int previousRadius;
	private Minimap.MapMode previousMode;
}

internal sealed class CreatureNearbyName : IDisposable {
	/// <summary>
	/// Pooled labels whose objects were already destroyed compare equal to null and are skipped.
	/// </summary>
	internal static void ClearPool() {
		while (pool.Count > 0) {
			TextMeshProUGUI text = pool.Pop();
			if (text != null) UnityEngine.Object.Destroy(text.gameObject);
		}
	}

	internal void Hide() => visibility.Apply(text != null ? text.gameObject : null, false);

	internal void SetVisible(bool show) => visibility.Apply(text != null ? text.gameObject : null, show);

	/// <summary>
	/// The label is always parented to the small pin root. The parent argument only supplies the
	/// anchor point when no center is given.
	/// </summary>
	internal void Show(RectTransform parent, Minimap map, string name, int fontSize, Vector2? center = null) {
		RectTransform root = map.m_pinRootSmall;
		// A label under another root is returned to the pool before a new one is taken.
		if (text != null && text.transform.parent != root) Dispose();
		if (text == null) {
			while (pool.Count > 0 && text == null) text = pool.Pop();
			if (text == null) text = NativeMapText.Create("MapTrackerNearbyCreatureName", root, map);
			else if (text.transform.parent != root) text.transform.SetParent(root, false);
			// Clearing previousName forces the dirty path below, so a reused label gets its text,
			// font size and width rewritten.
			previousName = null;
			reportedEmpty = false;
			text.fontSize = 13f;
			text.color = Color.white;
			text.richText = false;
			text.raycastTarget = false;
			text.enableAutoSizing = false;
			text.isOrthographic = true;
			text.margin = Vector4.zero;
			if (text.font != null) text.fontSharedMaterial = text.font.material;
			text.alignment = TextAlignmentOptions.MidlineLeft;
			text.textWrappingMode = TextWrappingModes.NoWrap;
			text.overflowMode = TextOverflowModes.Ellipsis;
			text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
			// A left-middle pivot makes the label extend to the right of its position.
			text.rectTransform.pivot = new Vector2(0f, 0.5f);
			text.rectTransform.sizeDelta = new Vector2(120f, 18f);
		}
		Canvas canvas = root.GetComponentInParent<Canvas>()?.rootCanvas;
		Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
		// A style change counts as dirty, just like a new name or font size.
		bool styleChanged = NameTextStyle.Apply(text, fontSize, true);
		bool dirty = previousName != name || previousFontSize != fontSize || styleChanged;
		if (dirty) {
			previousName = name;
			previousFontSize = fontSize;
			text.fontSize = fontSize;
			text.text = name;
			Vector2 values = text.GetPreferredValues(name);
			// Width is the preferred width plus 4, clamped to 4..120, and height is at least 18.
			// Example: preferred 50×14 gives 54×18.
			text.rectTransform.sizeDelta = new Vector2(Mathf.Clamp(values.x + 4f, 4f, 120f), Mathf.Max(18f, values.y + 4f));
		}
		// With a center, the point is shifted left by half the label width times the canvas scale,
		// so the label is centred on it. Otherwise it sits 3 units right of the parent's right
		// edge, at its vertical centre.
		Vector2 screen = center.HasValue
			? center.Value - new Vector2(text.rectTransform.rect.width * 0.5f * (canvas != null ? canvas.scaleFactor : 1f), 0f)
			: RectTransformUtility.WorldToScreenPoint(camera,
				parent.TransformPoint(new Vector3(parent.rect.xMax + 3f, parent.rect.center.y, 0f)));
		// If the conversion fails, the label keeps its previous position.
		if (RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screen, camera, out Vector2 local)) {
			text.rectTransform.localPosition = new Vector3(local.x, local.y, 0);
		}
		text.gameObject.SetActive(true);
		if (dirty) {
			// The mesh is rebuilt first so that characterCount reflects the new text. A text with
			// no glyphs is reported once per label acquisition.
			text.ForceMeshUpdate();
			if (!reportedEmpty && !string.IsNullOrEmpty(name) && text.textInfo.characterCount == 0) {
				reportedEmpty = true;
				Plugin.Instance?.Report("Minimap creature name produced no glyphs: " + name + "; font=" + text.font?.name);
			}
		}
	}

	/// <summary>
	/// Requires a label to exist. Min and Abs keep the box positive even when the transform flips
	/// an axis.
	/// </summary>
	internal LabelBox Bounds(Camera camera) {
		RectTransform rect = text.rectTransform;
		Vector2 first = RectTransformUtility.WorldToScreenPoint(camera, rect.TransformPoint(rect.rect.min));
		Vector2 second = RectTransformUtility.WorldToScreenPoint(camera, rect.TransformPoint(rect.rect.max));
		return new LabelBox(Mathf.Min(first.x, second.x), Mathf.Min(first.y, second.y),
			Mathf.Abs(second.x - first.x), Mathf.Abs(second.y - first.y));
	}

	internal void Move(Camera camera, Vector2 offset) => LabelLeader.Move(text.rectTransform, camera, offset);

	internal string RenderState(Camera camera) {
		if (text == null) return "label=not-created";
		LabelBox box = Bounds(camera);
		return "labelActive=" + text.gameObject.activeInHierarchy + ", chars=" + text.textInfo.characterCount
			+ ", meshVertices=" + (text.textInfo.meshInfo.Length > 0 ? text.textInfo.meshInfo[0].vertexCount : 0)
			+ ", culled=" + text.canvasRenderer.cull + ", alpha=" + text.canvasRenderer.GetInheritedAlpha().ToString("0.###", CultureInfo.InvariantCulture)
			+ ", font=" + text.font?.name + ", screen=" + box.X.ToString("0", CultureInfo.InvariantCulture) + ","
			+ box.Y.ToString("0", CultureInfo.InvariantCulture) + "," + box.Width.ToString("0", CultureInfo.InvariantCulture)
			+ "," + box.Height.ToString("0", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// The label is hidden and pooled, up to 128 shared entries, and any extra is destroyed. A
	/// second call finds no text and only resets state.
	/// </summary>
	public void Dispose() {
		visibility.Dispose();
		if (text != null) {
			text.gameObject.SetActive(false);
			if (pool.Count < 128) pool.Push(text);
			else UnityEngine.Object.Destroy(text.gameObject);
		}
		text = null;
		previousName = null;
	}

	private TextMeshProUGUI text;
	private readonly NativeNameVisibility visibility = new NativeNameVisibility();
	private string previousName;
	private int previousFontSize;
	private bool reportedEmpty;

	private static readonly Stack<TextMeshProUGUI> pool = new Stack<TextMeshProUGUI>();
}

internal sealed class CreatureSearch {
	internal MarkerRecord Target { get; private set; }
	internal MarkerRecord Notice { get; private set; }
	internal bool Ready { get; private set; }

	/// <summary>
	/// A record qualifies when it is a creature of a selected type, both positions are finite, and
	/// it has not been reached yet.
	/// </summary>
	internal static bool Selected(MarkerRecord record, ISet<string> types, Vector3 origin) => record?.entry?.creature == true
		&& types.Contains(record.type) && PlayerNavigation.Finite(record.position) && PlayerNavigation.Finite(origin)
		&& !NavigationArrival.Reached(origin, record.position, false, false, false);

	internal static MarkerRecord Choose(IEnumerable<MarkerRecord> records, ISet<string> types, MarkerRecord current,
		Vector3 origin, Func<MarkerRecord, bool> available, ISet<MarkerRecord> excluded = null) {
		if (types.Count == 0) return null;
		// A still-valid current target is kept even if another creature is nearer, so the target
		// does not flicker.
		if (current != null && (excluded == null || !excluded.Contains(current)) && available(current)
			&& Selected(current, types, origin)) return current;
		MarkerRecord best = null;
		double bestDistance = double.MaxValue;
		foreach (MarkerRecord record in records) {
			if (record?.entry?.creature != true || !types.Contains(record.type) || excluded != null && excluded.Contains(record)
				|| !available(record) || !Selected(record, types, origin)) continue;
			double dx = record.position.x - origin.x;
			double dz = record.position.z - origin.z;
			// Squared horizontal distance; height is ignored.
			double distance = dx * dx + dz * dz;
			// Ties go to the lower ordinal id. Example: two records at distance 25 with ids "b"
			// and "a" end with "a".
			if (distance > bestDistance || distance == bestDistance
				&& StringComparer.Ordinal.Compare(record.id, best?.id) >= 0) continue;
			best = record;
			bestDistance = distance;
		}
		return best;
	}

	internal void Update(IEnumerable<MarkerRecord> records, ISet<string> types, Vector3 origin,
		Func<MarkerRecord, bool> available) {
		if (types.Count == 0) {
			Reset();
			return;
		}
		expired.Clear();
		// Reached records are forgotten once their type is deselected or they become unavailable,
		// so they can be targeted again later.
		foreach (MarkerRecord record in reached) {
			if (!types.Contains(record.type) || !available(record)) expired.Add(record);
		}
		foreach (MarkerRecord record in expired) reached.Remove(record);
		MarkerRecord prior = Target;
		// A target that has just been arrived at is excluded, so Choose moves on to the next
		// nearest.
		if (Target != null && types.Contains(Target.type) && available(Target)
			&& NavigationArrival.Reached(origin, Target.position, false, false, false)) reached.Add(Target);
		Target = Choose(records, types, Target, origin, available, reached);
		// A new target invalidates any prepared or shown notice.
		if (!ReferenceEquals(prior, Target)) {
			Notice = null;
			Ready = false;
		}
	}

	/// <summary>
	/// Builds one detached record per target that carries the name computed now. Returns null when
	/// there is no target or its notice was already shown.
	/// </summary>
	internal MarkerRecord PrepareNotice(Func<MarkerRecord, string> name) {
		if (Target == null || Ready) return null;
		MarkerRecord notice = Notice;
		if (notice == null) Notice = notice = new MarkerRecord {
			id = Target.id, type = Target.type, entry = Target.entry, nameCache = name(Target),
		};
		return notice;
	}

	internal void NoticeShown(MarkerRecord notice) {
		// Only the notice prepared for the current target marks it ready, so a stale notice from
		// an earlier target is ignored.
		if (notice != null && ReferenceEquals(notice, Notice) && Target != null) Ready = true;
	}

	internal void Reset() {
		Target = Notice = null;
		Ready = false;
		reached.Clear();
		expired.Clear();
	}

	private readonly HashSet<MarkerRecord> reached = new HashSet<MarkerRecord>();
	private readonly List<MarkerRecord> expired = new List<MarkerRecord>();
}
