/*
 * Draws navigation guidance for tracked targets. NavigationHud puts a rotating arrow and a name
 * and distance caption on the HUD root, positioned in columns by NavigationHudLayout, with
 * NavigationArrowGraphic drawing the arrow mesh. NavigationOverlay shows a similar caption, with
 * compass direction, on the minimap or the large map. Both Apply methods are meant to run every
 * frame: they create their objects lazily, update placement and rotation on each call, but rebuild
 * the caption text at most every 0.2 seconds. Dispose destroys the objects and resets the timers,
 * so the next Apply rebuilds everything and writes the caption immediately.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MapTracker
{
    /// <summary>
    ///     On-screen direction arrow and distance caption for a navigation target, drawn on the
    ///     native HUD canvas.
    /// </summary>
    internal sealed class NavigationHud : IDisposable
    {
        RectTransform root, arrow;
        TextMeshProUGUI text;
        float nextCaption;
        MarkerRecord previousTarget;
        readonly NavigationTargetIcon targetIcon = new NavigationTargetIcon();

        internal void Apply(Minimap map, MarkerRecord target, Func<MarkerRecord, string> name, bool shared = false, bool search = false,
            int slot = 0, int count = 1)
        {
            var player = Player.m_localPlayer; var hud = Hud.instance;
            // When any of these hold, the indicator is only deactivated, not destroyed, so it
            // reappears without being rebuilt.
            if (target == null || player == null || map == null || hud == null || !hud.IsVisible() || map.m_mode == Minimap.MapMode.Large ||
                Menu.IsVisible() || InventoryGui.IsVisible() || Console.IsVisible() || player.IsTeleporting() ||
                player.InCutscene() || player.IsDead())
            {
                if (root != null) root.gameObject.SetActive(false);
                return;
            }
            var parent = hud.m_rootObject.transform as RectTransform;
            if (parent == null) return;
            // If the HUD root was replaced, the old objects are destroyed and recreated under the
            // new parent.
            if (root != null && root.parent != parent) Dispose();
            if (root == null) Create(parent, map);
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);
            // Example: slot 0, count 1, width 1920 gives one column, spacing 350, so X 0, Y -75
            // and width 340.
            var place = NavigationHudLayout.Place(slot, count, parent.rect.width);
            root.anchoredPosition = new Vector2(place.X, place.Y);
            root.sizeDelta = new Vector2(place.Width, 100f);
            text.rectTransform.sizeDelta = new Vector2(Mathf.Max(1f, place.Width - 50f), 50f);
            // Search targets are green, then shared targets blue; otherwise gold, the same as the
            // colour set in Create.
            var color = search ? new Color(.5f, 1f, .5f) : shared ? new Color(.35f, .85f, 1f) : new Color(1f, .85f, .35f);
            arrow.GetComponent<NavigationArrowGraphic>().color = color;
            text.color = color;
            var from = player.transform.position;
            var camera = Utils.GetMainCamera();
            var cameraForward = camera != null ? camera.transform.forward : player.transform.forward;
            var playerForward = player.transform.forward;
            float relative = NavigationHeading.Relative(target.position.x - from.x, target.position.z - from.z,
                cameraForward.x, cameraForward.z, playerForward.x, playerForward.z);
            // Relative is positive clockwise when seen from above, while a positive UI Z rotation
            // turns counter-clockwise, hence the negation: a target 90° to the right gives -90°,
            // turning the +Y arrow to point right.
            arrow.localRotation = Quaternion.Euler(0, 0, -relative);
            // The caption is throttled only for the same record instance; switching to a different
            // target updates it on the same frame.
            if (ReferenceEquals(previousTarget, target) && Time.realtimeSinceStartup < nextCaption) return;
            previousTarget = target;
            string label = name(target);
            // The caption shifts 14 units right when there is an icon, leaving room for it on the
            // left.
            text.rectTransform.anchoredPosition = new Vector2(NavigationTargetIcon.HasIcon(target) ? 14 : 0, -45);
            // The width is clamped to the caption rect so the icon hugs the visible text: a
            // 100-unit label puts the icon at x = 14 - 50 - 22 = -58.
            float width = Mathf.Min(text.rectTransform.rect.width, text.GetPreferredValues(label).x);
            targetIcon.Apply(root, map, target, new Vector2(14 - width * .5f - 22, -55), 30);
            string value = label + "\n" + Mathf.RoundToInt(DiscoveryQuery.Distance(target, from)) + " m";
            // Assigning only on change skips redundant text updates.
            if (text.text != value) text.text = value;
            nextCaption = Time.realtimeSinceStartup + .2f;
        }

        /// <summary>
        /// Builds the root anchored at top centre, with the arrow near its top and the caption
        /// below it; Apply overwrites the size and position every frame.
        /// </summary>
        private void Create(RectTransform parent, Minimap map)
        {
            var holder = new GameObject("MapTrackerNavigationHud", typeof(RectTransform));
            holder.layer = parent.gameObject.layer;
            root = (RectTransform)holder.transform;
            root.SetParent(parent, false);
            root.anchorMin = root.anchorMax = new Vector2(.5f, 1f);
            root.pivot = new Vector2(.5f, 1f);
            root.sizeDelta = new Vector2(340f, 100f);
            root.anchoredPosition = new Vector2(0f, -75f);
            var arrowHost = new GameObject("Direction", typeof(RectTransform), typeof(CanvasRenderer));
            arrowHost.layer = holder.layer;
            arrow = (RectTransform)arrowHost.transform;
            arrow.SetParent(root, false);
            arrow.anchorMin = arrow.anchorMax = new Vector2(.5f, 1f);
            arrow.sizeDelta = new Vector2(32f, 36f);
            arrow.anchoredPosition = new Vector2(0f, -20f);
            var graphic = arrowHost.AddComponent<NavigationArrowGraphic>();
            graphic.color = new Color(1f, .85f, .35f);
            graphic.raycastTarget = false;
            // Takes the vanilla map's font and material.
            text = NativeMapText.Create("Destination", root, map);
            text.fontSize = 16f;
            text.color = graphic.color;
            text.richText = false;
            text.raycastTarget = false;
            text.alignment = TextAlignmentOptions.Top;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(.5f, 1f);
            text.rectTransform.pivot = new Vector2(.5f, 1f);
            text.rectTransform.sizeDelta = new Vector2(290f, 50f);
            text.rectTransform.anchoredPosition = new Vector2(14f, -45f);
        }

        public void Dispose()
        {
            targetIcon.Dispose();
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
            // Clearing previousTarget and nextCaption makes the next Apply write the caption at
            // once.
            root = arrow = null; text = null; previousTarget = null; nextCaption = 0f;
        }
    }

    /// <summary>Arranges destination indicators in width-dependent columns at the top of the HUD.</summary>
    internal static class NavigationHudLayout
    {
        /// <summary>
        /// Each column needs 250 units after a 32-unit margin, capped at the target count and never
        /// below one. Example: width 800 gives 768 / 250, so 3 columns.
        /// </summary>
        static int Columns(int count, float width) => Math.Max(1, Math.Min(Math.Max(1, count), (int)(Math.Max(1f, width - 32) / 250)));
        internal static NavigationHudPosition Place(int slot, int count, float width)
        {
            int columns = Columns(count, width);
            int row = slot / columns;
            // The last row may be shorter; each row is centred on its own item count.
            int rowItems = Math.Min(columns, count - row * columns);
            // Example: count 5, width 800, slot 4 gives 3 columns, spacing min(350, 256) = 256,
            // row 1 with 2 items, so X = (1 - 0.5) × 256 = 128, Y = -185 and width 246.
            float spacing = Math.Min(350f, Math.Max(1f, width - 32) / columns);
            return new NavigationHudPosition { X = (slot % columns - (rowItems - 1) * .5f) * spacing,
                Y = -75 - row * 110, Width = Math.Max(1f, spacing - 10f) };
        }
        /// <summary>
        /// Integer division rounds the row count up; the top is 85 + rows × 110, never below 195.
        /// Example: count 5, width 800 gives 2 rows, so 305.
        /// </summary>
        internal static float NotificationTop(int count, float width) => Math.Max(195f,
            85 + (Math.Max(1, count) + Columns(count, width) - 1) / Columns(count, width) * 110);
    }

    internal struct NavigationHudPosition
    {
        internal float X { get; set; } internal float Y { get; set; } internal float Width { get; set; }
    }

    /// <summary>Arrow pointing toward local +Y; NavigationHud rotates it by the relative heading.</summary>
    internal sealed class NavigationArrowGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            // A dark arrowhead is drawn first, then a smaller arrowhead in the graphic's colour
            // over it, leaving a dark outline; the second shape starts at vertex index 4.
            Shape(mesh, 0, 16, -11, -13, -6, new Color(.08f, .06f, .03f, 1f));
            Shape(mesh, 4, 12, -7, -8, -3, color);
        }

        /// <summary>
        /// Adds four vertices (tip, one side, inner notch, mirrored side) and two triangles that
        /// share the tip, forming a notched arrowhead; index must equal the number of vertices
        /// already added.
        /// </summary>
        private static void Shape(VertexHelper mesh, int index, float tip, float sideX, float sideY, float notchY, Color tint)
        {
            mesh.AddVert(new Vector3(0, tip), tint, Vector2.zero);
            mesh.AddVert(new Vector3(sideX, sideY), tint, Vector2.zero);
            mesh.AddVert(new Vector3(0, notchY), tint, Vector2.zero);
            mesh.AddVert(new Vector3(-sideX, sideY), tint, Vector2.zero);
            mesh.AddTriangle(index, index + 1, index + 2);
            mesh.AddTriangle(index, index + 2, index + 3);
        }
    }

    /// <summary>
    ///     Name, distance and direction caption for the navigation target, shown on the minimap
    ///     and on the large map.
    /// </summary>
    internal sealed class NavigationOverlay : IDisposable
    {
        TextMeshProUGUI text;
        float nextUpdate;
        readonly NavigationTargetIcon targetIcon = new NavigationTargetIcon();

        internal void Apply(Minimap map, MarkerRecord target, Func<MarkerRecord, string> name, bool shared = false, bool paired = false)
        {
            if (map == null || target == null || Player.m_localPlayer == null)
            {
                if (text != null) text.gameObject.SetActive(false);
                return;
            }
            bool large = map.m_mode == Minimap.MapMode.Large;
            // On the minimap the caption is parented to the small root's parent so it can sit
            // outside the viewport.
            var parent = large
                ? map.m_largeRoot.transform as RectTransform
                : map.m_smallRoot.transform.parent as RectTransform;
            if (parent == null) return;
            // Switching map modes reparents the existing caption instead of recreating it.
            if (text != null && text.transform.parent != parent) text.transform.SetParent(parent, false);

            if (text == null)
            {
                text = NativeMapText.Create("MapTrackerNavigation", parent, map);
                text.fontSize = 15f;
                text.color = new Color(1f, .85f, .35f);
                text.richText = false;
                text.raycastTarget = false;
                text.alignment = TextAlignmentOptions.TopRight;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Ellipsis;
                text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(.5f, .5f);
                text.rectTransform.pivot = new Vector2(1f, 1f);
                text.rectTransform.sizeDelta = new Vector2(275f, 45f);
            }
            text.gameObject.SetActive(true);
            // Left-aligned with a left pivot on the large map and right-aligned on the minimap, so
            // the text grows away from its anchor corner.
            text.alignment = large ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.TopRight;
            text.rectTransform.pivot = new Vector2(large ? 0f : 1f, 1f);
            text.color = shared ? new Color(.35f, .85f, 1f) : new Color(1f, .85f, .35f);
            // On the large map the caption sits near the bottom-left of the map root; on the
            // minimap it sits just below the viewport's bottom-right corner.
            float requestedLift = shared && paired ? 50f : 0f;
            var viewport = (large ? map.m_largeRoot.transform : map.m_smallRoot.transform) as RectTransform;
            // The anchor is the parent's centre, so the bottom-left target point is converted by
            // subtracting parent.rect.center; an icon pushes the text right by 36 more.
            if (large) text.rectTransform.anchoredPosition = new Vector2(
                parent.rect.xMin + 24f + (NavigationTargetIcon.HasIcon(target) ? 36 : 0), parent.rect.yMin + 70f + requestedLift) - parent.rect.center;
            else if (viewport != null) text.rectTransform.position = viewport.TransformPoint(
                new Vector3(viewport.rect.xMax, viewport.rect.yMin - 6f - requestedLift, 0f));

            // The caption text is rebuilt at most every 0.2 seconds.
            if (Time.realtimeSinceStartup < nextUpdate) return;
            string label = name(target);
            float width = Mathf.Min(275f, text.GetPreferredValues(label).x);
            // The icon sits left of the text: at a fixed -22 when left-aligned, and past the
            // measured label width (at most 275) when right-aligned.
            targetIcon.Apply(text.rectTransform, map, target, new Vector2(large ? -22 : -width - 22, -9), 28);
            var from = Player.m_localPlayer.transform.position;
            // Unlike the HUD caption, this one also shows the compass direction from the player to
            // the target.
            string value = label + "\n" + Mathf.RoundToInt(DiscoveryQuery.Distance(target, from)) +
                " m · " + DiscoveryQuery.Direction(from, target.position);
            if (text.text != value) text.text = value;
            nextUpdate = Time.realtimeSinceStartup + .2f;
        }

        public void Dispose()
        {
            targetIcon.Dispose();
            if (text != null) UnityEngine.Object.Destroy(text.gameObject);
            // Resetting nextUpdate makes a rebuilt caption fill in on its first Apply.
            text = null; nextUpdate = 0f;
        }
    }
}
