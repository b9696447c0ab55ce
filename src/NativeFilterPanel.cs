/*
 * Builds and drives the filter window out of plain uGUI objects on the map's root canvas: one root
 * with three views (types, presets, discoveries) switched by SetActive, plus a modal sharing
 * dialog, an incoming-offer prompt and a status line. FilterWindow keeps the filter state and
 * calls SetVisible, Refresh, Focus, Tick, TickSharing and the Dismiss methods; buttons write back
 * through FilterWindow and Host and then repaint the open view or just their row. Lists reuse
 * pooled Row objects through Fill, binding each row to its item through Row.Data. Every part is
 * built on first use for the current Minimap and thrown away by Dispose when that instance
 * changes, so the public entry points go through Attach before building anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MapTracker
{
    /// <summary>
    ///     The in-game filter window on the game's UI canvas: type list, presets, discoveries, and
    ///     the preset sharing dialog with its incoming-offer prompt. State lives in FilterWindow;
    ///     everything here is built lazily and hidden with SetActive.
    /// </summary>
    internal sealed class NativeFilterPanel
    {
        /// <summary>
        /// The view survives hiding and showing the window; Dispose sets it back to Types.
        /// </summary>
        private enum View { Types, Presets, Discoveries }

        /// <summary>One pooled list row; each list uses the parts it needs.</summary>
        private sealed class Row
        {
            /// <summary>
            /// Go is the row's root and Back its background, recoloured to mark a row; Data is the
            /// bound item, read again at click time so a reused row acts on what it shows now.
            /// </summary>
            internal GameObject Go; internal Image Back, Icon; internal TextMeshProUGUI Text, Info;
            internal Button A, B, C; internal object Data;
        }

        /// <summary>
        /// Content is the scrolled object, sized by Fill to rows times RowHeight; Create builds one
        /// more row under Content whenever the list needs it.
        /// </summary>
        private sealed class ListView
        {
            internal RectTransform Content; internal float Width, RowHeight;
            internal Func<Transform, Row> Create; internal readonly List<Row> Rows = new List<Row>();
        }

        /// <summary>
        /// A built-in preset has Kind set and a saved one has Saved set; Build tells them apart by
        /// Kind.
        /// </summary>
        private sealed class PresetItem { internal string Name; internal BuiltInFilterPreset? Kind; internal FilterPreset Saved; }

        /// <summary>
        /// TypeListHeight is both the type list's height and the visible span that Focus uses to
        /// clamp scrolling.
        /// </summary>
        private const float RowHeight = 30f, TypeListHeight = 406f;
        private static readonly Color Background = new Color(0.1f, 0.09f, 0.08f, 0.94f), Bar = new Color(0.24f, 0.18f, 0.11f, 1f),
            Off = new Color(0.26f, 0.24f, 0.22f, 1f), On = new Color(0.3f, 0.55f, 0.28f, 1f), RowColor = new Color(1f, 1f, 1f, 0.04f),
            Marked = new Color(0.95f, 0.72f, 0.2f, 0.35f), FieldColor = new Color(0f, 0f, 0f, 0.55f), TextColor = new Color(1f, 0.93f, 0.8f),
            Dim = new Color(0f, 0f, 0f, 0.6f);

        private readonly FilterWindow window;
        /// <summary>
        /// The file path is fixed when the panel is constructed, so BepInEx's config folder must
        /// already be set then.
        /// </summary>
        private readonly FilterPresetStore store = new FilterPresetStore(Path.Combine(BepInEx.Paths.ConfigPath, "MapTracker", "presets.json"));
        /// <summary>
        /// Keeps the sharing dialog's rows between refreshes; TickSharing hands it the create,
        /// update and remove steps.
        /// </summary>
        private readonly PresetRecipientRows<Row> recipientRows = new PresetRecipientRows<Row>();
        private Plugin Host => window.Host;
        /// <summary>
        /// The Minimap the parts were built for; Attach compares it with the current instance.
        /// </summary>
        private Minimap map;
        private View view;

        // Window parts.
        private GameObject root, body, presetsView, discoveriesView;
        private Button typesTab, presetsTab, discoveriesTab, keptOnly, selectedOnly, minimapToggle, largeMapToggle, favoritesToggle;
        private TMP_InputField search, presetName, discoverySearch;
        private TextMeshProUGUI progress, mapCategories, presetMessage, discoveryStatus;
        /// <summary>
        /// The name field and its Save and Cancel buttons, always shown together; naming[0] being
        /// active means the name row is open.
        /// </summary>
        private GameObject[] naming;
        private ListView categories, rows, presetList, results;
        /// <summary>
        /// The type rows as last filtered; Focus looks up its index here, so scrolling matches the
        /// displayed order.
        /// </summary>
        private List<FilterChoice> choices = new List<FilterChoice>();
        /// <summary>
        /// shownReady is the catalog's readiness at the last RefreshTypes, and Tick rebuilds when
        /// it changes; searching means a discovery search has begun and not been cancelled.
        /// </summary>
        private bool shownReady, searching, favoritesOnly;
        /// <summary>
        /// The result list last painted, compared by reference in Tick so a new list from the
        /// tracker repaints once.
        /// </summary>
        private List<MarkerRecord> shownResults;

        // Sharing parts.
        private GameObject shareRoot, promptRoot;
        private TextMeshProUGUI shareTitle, shareEmpty, shareHint, shareStatus, promptText, statusLine;
        private RectTransform recipientsContent;
        /// <summary>
        /// Built when the dialog opens and sent unchanged to whichever recipient is chosen.
        /// </summary>
        private FilterPreset sharedPreset;
        /// <summary>
        /// shareError replaces the dialog's status until the next OpenShare or Send; lastNotice is
        /// compared by reference to spot a new notice.
        /// </summary>
        private string shareError, lastNotice;
        /// <summary>
        /// The offer the prompt shows; a different pending offer rewrites the prompt's text.
        /// </summary>
        private PresetTransfer.Incoming promptOffer;
        /// <summary>
        /// The row whose hint is shown, so hint updates and row removal touch only that row.
        /// </summary>
        private Row hovered;
        /// <summary>
        /// nextRecipientCheck is the time of the next recipient refresh, and 0 forces one on the
        /// next tick; noticeUntil ends the notice's display.
        /// </summary>
        private float nextRecipientCheck, noticeUntil;

        internal NativeFilterPanel(FilterWindow owner) { window = owner; }

        /// <summary>True while the sharing dialog or the offer prompt is shown.</summary>
        internal bool SharingModalOpen => Shown(shareRoot) || Shown(promptRoot);

        /// <summary>
        /// Tests activeSelf, so a part counts as shown even if a parent hides it.
        /// </summary>
        private static bool Shown(GameObject go) => go != null && go.activeSelf;

        /// <summary>
        /// Hiding clears focus first so no hidden field keeps keyboard input, then closes sharing,
        /// stops a search and deactivates the root, keeping the parts for the next show. Showing
        /// may rebuild everything through Attach, builds lazily, and moves the root last so it
        /// draws above the canvas's other children.
        /// </summary>
        internal void SetVisible(bool visible)
        {
            if (!visible)
            {
                ClearFocus();
                CloseShare();
                CancelSearch();
                if (root != null) root.SetActive(false);
                return;
            }
            if (!Attach()) return;
            if (root == null) BuildWindow();
            root.SetActive(true);
            root.transform.SetAsLastSibling();
            // ShowView repaints the remembered view, so the window reopens where it was left.
            ShowView(view);
        }

        /// <summary>Refreshes the open view; the others refresh when they are shown.</summary>
        internal void Refresh()
        {
            if (!Shown(root)) return;
            if (view == View.Types) RefreshTypes();
            else if (view == View.Presets) RefreshPresets();
            else PaintResults();
        }

        /// <summary>FilterWindow has set Category, Search and FocusedKey: show the row and mark it.</summary>
        internal void Focus(string key)
        {
            if (!Shown(root)) return;
            ShowView(View.Types);
            // The first row whose choice contains the key; -1 when filtering hides it, and then
            // nothing scrolls.
            int index = choices.FindIndex(c => c.Contains(key));
            // Scrolls the row near the top, never past the end of the list.
            if (index >= 0) rows.Content.anchoredPosition = new Vector2(0f,
                Mathf.Max(0f, Mathf.Min(index * RowHeight - RowHeight * 2f, choices.Count * RowHeight - TypeListHeight)));
        }

        internal void Tick()
        {
            if (!Shown(root)) return;
            // The list is rebuilt once when the catalog becomes ready, and not every frame.
            if (view == View.Types && shownReady != Host.Catalog.Ready) RefreshTypes();
            if (view == View.Types && !Host.Catalog.Ready)
            {
                string text = "Collecting catalog: " + Host.Catalog.Processed + " / " + Host.Catalog.Total + " — " + Host.Catalog.Status;
                // The label is written only when its text changes.
                if (progress.text != text) progress.text = text;
            }
            if (view != View.Discoveries || !searching) return;
            // A pending search is advanced one step per tick, so a long search spreads over
            // frames.
            if (Host.Tracking.Discoveries.SearchPending) Host.Tracking.Discoveries.AdvanceSearch();
            // A new results list from the tracker repaints once; an unchanged one is left alone.
            if (!ReferenceEquals(shownResults, Host.Tracking.Discoveries.SearchResults)) PaintResults();
        }

        internal bool DismissDiscoveries()
        {
            // Returns whether the panel used the dismissal, so the caller can leave it at that.
            if (!Shown(root) || view != View.Discoveries) return false;
            ShowView(View.Types);
            return true;
        }

        internal bool DismissPresets()
        {
            if (!Shown(root) || view != View.Presets) return false;
            // The first dismissal closes an open name row, the next one returns to the types view.
            if (naming[0].activeSelf) Naming(false);
            else ShowView(View.Types);
            return true;
        }

        /// <summary>Declines a shown offer, else closes the sharing dialog.</summary>
        internal bool DismissSharing()
        {
            // The prompt is checked first, so it goes before the dialog beneath it, and closing it
            // declines the offer.
            if (Shown(promptRoot)) { Host.PresetSharing.Decide(false); promptRoot.SetActive(false); promptOffer = null; return true; }
            if (!Shown(shareRoot)) return false;
            CloseShare();
            return true;
        }

        /// <summary>Cheap when nothing is built, so FilterWindow may call it every tick.</summary>
        internal void Dispose()
        {
            // A running search is cancelled even when no part was ever built.
            CancelSearch();
            // With nothing built and no map there is nothing to destroy, which keeps the call
            // cheap.
            if (map == null && root == null && shareRoot == null && promptRoot == null && statusLine == null) return;
            // The status line is a text component, so its GameObject is what gets destroyed.
            foreach (var go in new[] { root, shareRoot, promptRoot, statusLine != null ? statusLine.gameObject : null })
                if (go != null) UnityEngine.Object.Destroy(go);
            // Every reference is dropped so the next show or sharing tick rebuilds from scratch.
            root = shareRoot = promptRoot = null; statusLine = null;
            categories = rows = presetList = results = null;
            recipientRows.Clear(); choices = new List<FilterChoice>();
            shownResults = null; promptOffer = null; hovered = null; sharedPreset = null;
            // map goes back to null, so the next Attach takes whatever Minimap is current.
            view = View.Types; map = null;
        }

        // Building blocks

        /// <summary>Rebuilds everything when the Minimap instance changes; false without one.</summary>
        private bool Attach()
        {
            var current = Minimap.instance;
            // A new Minimap instance, such as one from a newly loaded world, destroys all old
            // parts first; they are built again on demand.
            if (current != map) { Dispose(); map = current; }
            return map != null;
        }

        /// <summary>The root canvas holding the map and the HUD, so the window draws above both.</summary>
        private Transform CanvasRoot()
        {
            // The large map's root canvas is tried first, then the HUD's, and last the large map's
            // parent.
            var canvas = map.m_largeRoot.GetComponentInParent<Canvas>()?.rootCanvas;
            if (canvas == null && Hud.instance != null) canvas = Hud.instance.m_rootObject.GetComponentInParent<Canvas>()?.rootCanvas;
            return canvas != null ? canvas.transform : map.m_largeRoot.transform.parent;
        }

        private static GameObject Make(string name, Transform parent, params Type[] types)
        {
            // RectTransform comes first, so uGUI layout applies from creation.
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(types).ToArray());
            // The parent's layer is copied so the new object is drawn with the UI it belongs to.
            go.layer = parent.gameObject.layer;
            // worldPositionStays is false, so the local values set afterwards are relative to the
            // parent.
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>Places from the parent's top-left corner, y downwards.</summary>
        private static RectTransform At(GameObject go, float x, float y, float w, float h)
        {
            var rect = (RectTransform)go.transform;
            // Anchors and pivot at top-left: At(go, 10, 40, 740, 28) puts the box 10 right of and
            // 40 below the parent's top-left corner, 740 by 28.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        private static RectTransform Stretch(GameObject go, float inset)
        {
            var rect = (RectTransform)go.transform;
            // Fills the parent less inset on every side: inset 6 in a 250 by 28 field leaves a 238
            // by 16 area.
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(inset, inset); rect.offsetMax = new Vector2(-inset, -inset);
            return rect;
        }

        private static RectTransform Center(GameObject go, float w, float h, float y = 0f)
        {
            var rect = (RectTransform)go.transform;
            // Centred in the parent and moved up by y.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, y); rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        private static Image Box(string name, Transform parent, Color color, float x, float y, float w, float h)
        {
            // An Image needs a CanvasRenderer to draw.
            var go = Make(name, parent, typeof(CanvasRenderer), typeof(Image));
            At(go, x, y, w, h);
            var image = go.GetComponent<Image>();
            image.color = color;
            return image;
        }

        private TextMeshProUGUI Label(string name, Transform parent, string text, float x, float y, float w, float h,
            float size = 16f, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, bool wrap = false)
        {
            // The text comes from NativeMapText for the current map, so map must be attached
            // before any label is made.
            var label = NativeMapText.Create(name, parent, map);
            At(label.gameObject, x, y, w, h);
            label.fontSize = size; label.color = TextColor; label.alignment = align;
            // Rich text is off so names show as written, and raycasts are off so labels never take
            // clicks meant for the button beneath.
            label.richText = false; label.raycastTarget = false;
            label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            // Text too long for its box ends in an ellipsis instead of spilling out.
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.text = text;
            return label;
        }

        /// <summary>A button named by its label; keyboard navigation off like the map's gear button.</summary>
        private Button MakeButton(string label, Transform parent, float x, float y, float w, float h, Action click, bool caption = true)
        {
            // The button's Image starts in the Off colour and is its target graphic.
            var image = Box(label, parent, Off, x, y, w, h);
            var button = image.gameObject.AddComponent<Button>();
            var navigation = button.navigation;
            // With navigation off, directional input never moves the selection between these
            // buttons.
            navigation.mode = Navigation.Mode.None;
            button.navigation = navigation;
            button.targetGraphic = image;
            // caption false leaves the text to the caller, as rows that add their own label do.
            if (caption) Stretch(Label("Text", image.transform, label, 0, 0, w, h, 15f, TextAlignmentOptions.Center).gameObject, 2f);
            button.onClick.AddListener(() => click());
            return button;
        }

        /// <summary>Toggles are buttons whose colour shows the state.</summary>
        private static void Paint(Button button, bool on) => button.GetComponent<Image>().color = on ? On : Off;

        private TMP_InputField Field(string name, Transform parent, string hint, float x, float y, float w, float h, Action<string> changed)
        {
            // The field box, inactive until its parts are wired below.
            var go = Box(name, parent, FieldColor, x, y, w, h).gameObject;
            // Configured inactive so the field first enables with its parts in place.
            go.SetActive(false);
            var field = go.AddComponent<TMP_InputField>();
            var area = Make("Text Area", go.transform, typeof(RectMask2D));
            Stretch(area, 6f);
            var placeholder = Label("Placeholder", area.transform, hint, 0, 0, w, h, 15f);
            placeholder.color = new Color(TextColor.r, TextColor.g, TextColor.b, 0.45f);
            Stretch(placeholder.gameObject, 0f);
            var text = Label("Text", area.transform, "", 0, 0, w, h, 15f);
            Stretch(text.gameObject, 0f);
            // Viewport, text and placeholder are all assigned while the object is inactive, so the
            // field never enables without them.
            field.textViewport = (RectTransform)area.transform;
            field.textComponent = text;
            field.placeholder = placeholder;
            // Input stops at 80 characters.
            field.characterLimit = 80;
            var navigation = field.navigation;
            navigation.mode = Navigation.Mode.None;
            field.navigation = navigation;
            // changed runs on every change, including text set from code, so handlers must bear
            // being called by a refresh.
            field.onValueChanged.AddListener(value => changed(value));
            go.SetActive(true);
            return field;
        }

        private static ListView List(string name, Transform parent, float x, float y, float w, float h, float rowHeight, Func<Transform, Row> create)
        {
            var image = Box(name, parent, FieldColor, x, y, w, h);
            // RectMask2D clips rows outside the box, and ScrollRect scrolls Content, which starts
            // with height 0 until Fill sizes it.
            image.gameObject.AddComponent<RectMask2D>();
            var scroll = image.gameObject.AddComponent<ScrollRect>();
            var content = At(Make("Content", image.transform), 0, 0, w, 0);
            scroll.content = content; scroll.horizontal = false; scroll.vertical = true; scroll.scrollSensitivity = 30f;
            return new ListView { Content = content, Width = w, RowHeight = rowHeight, Create = create };
        }

        private static Row NewRow(Transform parent, float w, float h)
        {
            // A row is a faint background box; its other parts are added by the row's builder.
            var back = Box("Row", parent, RowColor, 0, 0, w, h);
            return new Row { Go = back.gameObject, Back = back };
        }

        /// <summary>A row with an icon at its left and its label beside it.</summary>
        private Row IconRow(Transform parent, float w, float labelWidth)
        {
            var row = NewRow(parent, w, RowHeight);
            var t = row.Go.transform;
            // The 24-pixel icon sits 3 below the top of a 30-pixel row, so it is centred, and the
            // label starts at x 34, right of it.
            row.Icon = Box("Icon", t, Color.white, 4, 3, 24, 24);
            row.Icon.preserveAspect = true; row.Icon.raycastTarget = false;
            row.Text = Label("Label", t, "", 34, 0, labelWidth, RowHeight);
            return row;
        }

        /// <summary>Reuses rows by index, names them through bind, and drops the rest.</summary>
        private static void Fill<T>(ListView list, IList<T> items, Action<Row, T> bind)
        {
            // Rows are reused by index: with 5 rows and 3 items, rows 0 to 2 are rebound and rows
            // 4 and 3 dropped; with 7 items two new rows are made.
            for (int i = 0; i < items.Count; i++)
            {
                if (i == list.Rows.Count) list.Rows.Add(list.Create(list.Content));
                At(list.Rows[i].Go, 0, i * list.RowHeight, list.Width, list.RowHeight);
                bind(list.Rows[i], items[i]);
            }
            while (list.Rows.Count > items.Count) Drop(list.Rows, list.Rows.Count - 1);
            // Content is sized to the items, so the ScrollRect's range follows the list.
            list.Content.sizeDelta = new Vector2(list.Width, items.Count * list.RowHeight);
        }

        private static void Drop(List<Row> rows, int index)
        {
            // Destroy takes effect only at the end of the frame, so the row is hidden at once.
            rows[index].Go.SetActive(false);
            UnityEngine.Object.Destroy(rows[index].Go);
            rows.RemoveAt(index);
        }

        private void ClearFocus()
        {
            // The selection is cleared only when it lies inside the window or the sharing dialog,
            // so focus elsewhere in the game's UI is kept.
            var selected = EventSystem.current?.currentSelectedGameObject;
            if (selected != null && ((root != null && selected.transform.IsChildOf(root.transform)) ||
                (shareRoot != null && selected.transform.IsChildOf(shareRoot.transform))))
                EventSystem.current.SetSelectedGameObject(null);
        }

        // Window and type list

        private void BuildWindow()
        {
            // The frame is made with zero size and then centred at 760 by 560.
            var frame = Box("MapTracker Filters", CanvasRoot(), Background, 0, 0, 0, 0);
            root = frame.gameObject;
            Center(root, 760f, 560f);
            var title = Box("Title", root.transform, Bar, 0, 0, 760, 32);
            // The title bar drags the whole window.
            title.gameObject.AddComponent<FilterPanelDrag>().Target = (RectTransform)root.transform;
            Label("Caption", title.transform, "MapTracker filters", 12, 0, 500, 32, 18f);
            MakeButton("Close", title.transform, 680, 4, 72, 24, window.Close);
            var tabs = Make("Tabs", root.transform);
            At(tabs, 10, 40, 740, 28);
            typesTab = MakeButton("Types", tabs.transform, 0, 0, 110, 28, () => ShowView(View.Types));
            presetsTab = MakeButton("Presets", tabs.transform, 116, 0, 110, 28, () => ShowView(View.Presets));
            discoveriesTab = MakeButton("Discoveries", tabs.transform, 232, 0, 110, 28, () => ShowView(View.Discoveries));

            body = Make("Body", root.transform);
            At(body, 10, 76, 740, 474);
            var b = body.transform;
            // The search field is bound to window.Search.
            search = Field("Search", b, "Search types", 0, 0, 250, 28, value =>
            {
                // Skips the refresh when the value already equals window.Search, as it does when
                // RefreshTypes writes the field.
                if (value == window.Search) return;
                window.Search = value; Refresh();
            });
            // The two filter toggles flip window flags and repaint; Select all and Clear all leave
            // the repaint to FilterWindow.
            keptOnly = MakeButton("Kept only", b, 258, 0, 100, 28, () => { window.KeepOnly = !window.KeepOnly; Refresh(); });
            selectedOnly = MakeButton("Selected only", b, 364, 0, 116, 28, () => { window.SelectedOnly = !window.SelectedOnly; Refresh(); });
            MakeButton("Select all", b, 486, 0, 100, 28, () => window.SelectAll(true));
            MakeButton("Clear all", b, 592, 0, 100, 28, () => window.SelectAll(false));
            // Categories on the left, the filter rows on the right.
            categories = List("Categories", b, 0, 36, 180, 438, 28f, CategoryRow);
            mapCategories = Label("Map categories", b, "", 190, 36, 250, 26, 15f);
            // The prefix plus the category makes the config key ToggleMapCategory flips.
            minimapToggle = MakeButton("Minimap", b, 446, 37, 90, 24, () => ToggleMapCategory("Minimap: "));
            largeMapToggle = MakeButton("Large map", b, 542, 37, 100, 24, () => ToggleMapCategory("Large map: "));
            // The progress label lies over the list's top; it shows only while the catalog is not
            // ready, when the list is empty.
            progress = Label("Progress", b, "", 190, 68, 550, 24, 15f);
            rows = List("Rows", b, 190, 68, 550, TypeListHeight, RowHeight, TypeRow);

            presetsView = Make("Presets", root.transform);
            At(presetsView, 10, 76, 740, 474);
            var p = presetsView.transform;
            MakeButton("Save current", p, 0, 0, 120, 28, () => Naming(true));
            MakeButton("Next", p, 126, 0, 80, 28, () => Host.Presets.Cycle());
            MakeButton("Minimal", p, 212, 0, 90, 28, ApplyMinimal);
            presetName = Field("Name", p, "Preset name", 0, 36, 300, 28, _ => { });
            // These three are shown and hidden together by Naming.
            naming = new[] { presetName.gameObject, MakeButton("Save", p, 306, 36, 80, 28, SavePreset).gameObject,
                MakeButton("Cancel", p, 392, 36, 80, 28, () => Naming(false)).gameObject };
            presetMessage = Label("Message", p, "", 0, 70, 740, 24, 15f);
            presetList = List("List", p, 0, 100, 740, 374, RowHeight, PresetRow);

            discoveriesView = Make("Discoveries", root.transform);
            At(discoveriesView, 10, 76, 740, 474);
            var d = discoveriesView.transform;
            // Every change to the text starts a new search.
            discoverySearch = Field("Search", d, "Search discoveries", 0, 0, 300, 28, _ => BeginSearch());
            // The favourites toggle repaints itself and restarts the search with the new flag.
            favoritesToggle = MakeButton("Favourites only", d, 308, 0, 140, 28, () => { favoritesOnly = !favoritesOnly; Paint(favoritesToggle, favoritesOnly); BeginSearch(); });
            discoveryStatus = Label("Status", d, "", 456, 0, 284, 28, 15f);
            results = List("Results", d, 0, 36, 740, 438, RowHeight, DiscoveryRow);
        }

        private void ShowView(View next)
        {
            // Leaving the discoveries view stops its search, so no search keeps running unseen.
            if (view == View.Discoveries && next != View.Discoveries) CancelSearch();
            view = next;
            body.SetActive(view == View.Types);
            presetsView.SetActive(view == View.Presets);
            discoveriesView.SetActive(view == View.Discoveries);
            Paint(typesTab, view == View.Types); Paint(presetsTab, view == View.Presets); Paint(discoveriesTab, view == View.Discoveries);
            if (view == View.Types) RefreshTypes();
            else if (view == View.Presets) { Naming(false); presetMessage.text = ""; RefreshPresets(); }
            else BeginSearch();
        }

        private void RefreshTypes()
        {
            // Remembered for Tick, which rebuilds once readiness changes.
            shownReady = Host.Catalog.Ready;
            // The field is written only when it differs, so its change handler doesn't run for
            // nothing.
            if (search.text != window.Search) search.text = window.Search;
            Paint(keptOnly, window.KeepOnly); Paint(selectedOnly, window.SelectedOnly);
            progress.gameObject.SetActive(!shownReady);
            // The empty group comes first; selecting it sets Category to "", which counts as no
            // single category.
            var groups = new List<string> { "" };
            // Only once the catalog is ready: categories of the non-technical, non-service
            // entries, each once, sorted by their shown name.
            if (shownReady) groups.AddRange(Host.Catalog.Entries.Where(e => !e.technical && !CatalogContent.IsServiceDefinition(e))
                .Select(e => e.category).Distinct().OrderBy(FilterWindow.GroupName));
            Fill(categories, groups, (row, group) =>
            {
                row.Data = group; row.Go.name = row.Text.text = FilterWindow.GroupName(group);
                Paint(row.A, group == window.Category);
            });
            // The map switches apply to one category, so they are hidden for the empty one.
            bool oneCategory = window.Category != "";
            mapCategories.gameObject.SetActive(oneCategory); minimapToggle.gameObject.SetActive(oneCategory); largeMapToggle.gameObject.SetActive(oneCategory);
            if (oneCategory)
            {
                mapCategories.text = FilterWindow.GroupName(window.Category) + " shown on:";
                Paint(minimapToggle, Host.MapCategories.Visible(window.Category, false));
                Paint(largeMapToggle, Host.MapCategories.Visible(window.Category, true));
            }
            // Until the catalog is ready the list is empty and only the progress label shows.
            choices = shownReady ? window.Filtered() : new List<FilterChoice>();
            Fill(rows, choices, BindChoice);
        }

        private Row CategoryRow(Transform parent)
        {
            var row = new Row();
            row.A = MakeButton("Category", parent, 0, 0, 180, 28, () =>
            {
                // A new category scrolls the rows back to the top, since the old offset means
                // nothing in the new list.
                window.Category = (string)row.Data;
                rows.Content.anchoredPosition = Vector2.zero;
                Refresh();
            }, false);
            row.Go = row.A.gameObject;
            row.Text = Label("Text", row.Go.transform, "", 0, 0, 180, 28, 15f);
            Stretch(row.Text.gameObject, 6f);
            return row;
        }

        /// <summary>The per-map category switches are config entries MapCategoryVisibility bound.</summary>
        private void ToggleMapCategory(string prefix)
        {
            // Categories without such a config entry are ignored.
            if (!Host.Config.TryGetEntry<bool>("Map categories", prefix + window.Category, out var entry)) return;
            // The config's SettingChanged makes tracking refresh the pins.
            entry.Value = !entry.Value;
            Refresh();
        }

        private Row TypeRow(Transform parent)
        {
            // A 550-wide row: icon and a 286-wide label, then the Show, Keep and Notify buttons.
            var row = IconRow(parent, 550, 286);
            var t = row.Go.transform;
            row.A = MakeButton("Show", t, 324, 3, 70, 24, () =>
            {
                var choice = (FilterChoice)row.Data;
                // Only this row is repainted after a toggle, not the whole list.
                window.SetSelected(choice, !choice.Selected);
                PaintChoice(row);
            });
            row.B = MakeButton("Keep", t, 398, 3, 70, 24, () =>
            {
                var choice = (FilterChoice)row.Data;
                window.SetKeepVisible(choice, !choice.KeepVisible);
                PaintChoice(row);
            });
            row.C = MakeButton("Notify", t, 472, 3, 72, 24, () =>
            {
                var choice = (FilterChoice)row.Data;
                // One member toggles alone; a group is set all on or all off, the opposite of any
                // being on: with one of three members notified, all three are turned off.
                if (choice.Members.Count == 1) Host.Tracking.Discoveries.ToggleNotify(choice.Members[0].key);
                else Host.Tracking.Discoveries.SetNotify(choice.Members, !Notified(choice));
                PaintChoice(row);
            });
            return row;
        }

        /// <summary>
        /// A choice counts as notified when any one of its members is.
        /// </summary>
        private bool Notified(FilterChoice choice) => choice.Members.Any(e => Host.Tracking.Discoveries.Notifies(e.key));

        private void BindChoice(Row row, FilterChoice choice)
        {
            row.Data = choice;
            row.Go.name = row.Text.text = choice.Label;
            var icon = choice.Icon;
            row.Icon.sprite = icon; row.Icon.enabled = icon != null;
            // The row holding FilterWindow's focused key gets the marking colour.
            row.Back.color = window.FocusedKey != null && choice.Contains(window.FocusedKey) ? Marked : RowColor;
            PaintChoice(row);
        }

        /// <summary>A row repaints itself when the window doesn't refresh after a toggle.</summary>
        private void PaintChoice(Row row)
        {
            var choice = (FilterChoice)row.Data;
            Paint(row.A, choice.Selected);
            // The Keep button is hidden for choices that can't be kept.
            row.B.gameObject.SetActive(choice.CanKeep);
            if (choice.CanKeep) Paint(row.B, choice.KeepVisible);
            // Notify is hidden for the "Dropped items" category, judged by the first member.
            bool notify = choice.Members[0].category != "Dropped items";
            row.C.gameObject.SetActive(notify);
            if (notify) Paint(row.C, Notified(choice));
        }

        // Presets

        private void RefreshPresets()
        {
            // Built-in presets that were not deleted come first, then the saved ones in the
            // store's order.
            var items = new List<PresetItem>();
            try
            {
                foreach (BuiltInFilterPreset kind in Enum.GetValues(typeof(BuiltInFilterPreset)))
                    if (!store.BuiltInDeleted(kind)) items.Add(new PresetItem { Name = "Built-in: " + kind, Kind = kind });
                items.AddRange(store.Read().Select(p => new PresetItem { Name = p.name, Saved = p }));
            }
            catch (Exception e) { PresetError("Presets could not be read", e); }
            Fill(presetList, items, (row, item) => { row.Data = item; row.Go.name = row.Text.text = item.Name; });
        }

        private Row PresetRow(Transform parent)
        {
            var row = NewRow(parent, 740, RowHeight);
            var t = row.Go.transform;
            row.Text = Label("Label", t, "", 8, 0, 420, RowHeight);
            // Each button reads row.Data when clicked, so a reused row acts on its current item.
            row.A = MakeButton("Apply", t, 440, 3, 90, 24, () => PresetAction((PresetItem)row.Data, ApplyPreset));
            row.B = MakeButton("Share", t, 536, 3, 90, 24, () => PresetAction((PresetItem)row.Data, OpenShare));
            row.C = MakeButton("Delete", t, 632, 3, 90, 24, () => PresetAction((PresetItem)row.Data, DeletePreset));
            return row;
        }

        /// <summary>Store errors show in the view and are reported; the store never writes then.</summary>
        private void PresetAction(PresetItem item, Action<PresetItem> action)
        {
            // Any failure is shown in the presets view and reported instead of escaping the click.
            try { action(item); }
            catch (Exception e) { PresetError("Preset action failed", e); }
        }

        private void PresetError(string what, Exception e)
        {
            presetMessage.text = e.Message;
            Host.Report(what, e);
        }

        private bool CatalogReady()
        {
            if (Host.Catalog.Ready) return true;
            presetMessage.text = "Wait for the catalog first.";
            return false;
        }

        private FilterPreset Build(PresetItem item)
        {
            // A saved preset is used as stored; a built-in one is built fresh from the current
            // catalog and named like its row.
            if (item.Kind == null) return item.Saved;
            var preset = BuiltInFilterPresets.Build(Host.Catalog.Entries, item.Kind.Value);
            preset.name = item.Name;
            return preset;
        }

        private void ApplyPreset(PresetItem item)
        {
            // Applying needs the catalog, then the loaded name is recorded and the whole window
            // refreshed.
            if (!CatalogReady()) return;
            FilterPresets.Apply(Host, Build(item));
            Host.Presets.Loaded(item.Name);
            presetMessage.text = "Applied " + item.Name + ".";
            window.Refresh();
        }

        private void DeletePreset(PresetItem item)
        {
            // A deleted built-in is only marked deleted in the store, so the list leaves it out
            // from then on.
            if (item.Kind != null) store.DeleteBuiltIn(item.Kind.Value);
            else store.Delete(item.Name);
            presetMessage.text = "Deleted " + item.Name + ".";
            RefreshPresets();
        }

        private void Naming(bool open)
        {
            foreach (var go in naming) go.SetActive(open);
            // Opening clears the name field, closing drops keyboard focus from it.
            if (open) presetName.text = "";
            else ClearFocus();
        }

        private void SavePreset()
        {
            if (!CatalogReady()) return;
            try
            {
                // The preset is captured and saved under the typed name; on failure the name row
                // stays open with the error shown.
                var preset = FilterPresets.Capture(Host, presetName.text);
                store.Save(preset);
                Host.Presets.Loaded(preset.name);
                presetMessage.text = "Saved " + preset.name + ".";
                Naming(false);
                RefreshPresets();
            }
            catch (Exception e) { PresetError("Preset could not be saved", e); }
        }

        private void ApplyMinimal()
        {
            if (!CatalogReady()) return;
            // The minimal filters apply to the catalog, and the pins are asked to refresh since
            // nothing else here does.
            Host.Catalog.ApplyMinimalPreset();
            Host.Tracking.RequestPinRefresh();
            presetMessage.text = "Minimal filters applied.";
            window.Refresh();
        }

        // Discoveries

        private void BeginSearch()
        {
            // A search starts only in the discoveries view and only while tracking exists.
            if (view != View.Discoveries || Host.Tracking == null) return;
            // Each call restarts the search with the current text and favourites flag.
            Host.Tracking.Discoveries.BeginSearch(discoverySearch.text, favoritesOnly);
            searching = true;
            discoveryStatus.text = "Searching…";
        }

        private void CancelSearch()
        {
            if (!searching) return;
            searching = false;
            // Tracking may already be gone, hence the null-conditional.
            Host.Tracking?.Discoveries.CancelSearch();
        }

        /// <summary>Rows for the latest finished search, at most 100 of them.</summary>
        private void PaintResults()
        {
            // Without an active search the shown results are left as they are.
            if (!searching) return;
            var tools = Host.Tracking.Discoveries;
            shownResults = tools.SearchResults;
            // Distances are measured from the local player, or from the origin when there is none.
            var origin = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            // Only the first 100 results get rows; the status still counts them all.
            Fill(results, shownResults.Take(100).ToList(), (row, record) =>
            {
                row.Data = record;
                row.Go.name = row.Text.text = Host.Tracking.Name(record);
                row.Icon.sprite = record.entry?.Icon; row.Icon.enabled = row.Icon.sprite != null;
                // The distance is rounded to whole metres and followed by the direction text.
                row.Info.text = Mathf.RoundToInt(DiscoveryQuery.Distance(record, origin)) + " m " + DiscoveryQuery.Direction(origin, record.position);
                // The record being navigated to is marked.
                row.Back.color = tools.IsTarget(record) ? Marked : RowColor;
            });
            // The status says the search is still running, that nothing was found, or how many
            // were found.
            discoveryStatus.text = tools.SearchPending ? "Searching…"
                : shownResults.Count == 0 ? "No discoveries found." : shownResults.Count + " found";
        }

        private Row DiscoveryRow(Transform parent)
        {
            // A 740-wide row: icon, 300-wide name, distance, then three buttons.
            var row = IconRow(parent, 740, 300);
            var t = row.Go.transform;
            row.Info = Label("Distance", t, "", 338, 0, 100, RowHeight, 15f);
            // Favouriting restarts the search, since the favourites filter may now include or drop
            // the record.
            row.A = MakeButton("Favourite", t, 442, 3, 90, 24, () => Act(row, record => { Host.Tracking.Discoveries.Favorite(record); BeginSearch(); }));
            // Navigating only needs a repaint to move the marking.
            row.B = MakeButton("Navigate", t, 536, 3, 90, 24, () => Act(row, record => { Host.Tracking.Discoveries.Select(record); PaintResults(); }));
            row.C = MakeButton("Show on map", t, 630, 3, 104, 24, () => Act(row, Host.Tracking.Discoveries.Locate));
            return row;
        }

        /// <summary>Acts only on records the tracker still holds.</summary>
        private void Act(Row row, Action<MarkerRecord> action)
        {
            // A record the tracker has dropped since the row was painted is ignored.
            if (row.Data is MarkerRecord record && Host.Tracking.Contains(record)) action(record);
        }

        // Preset sharing

        private void OpenShare(PresetItem item)
        {
            // No transfer means no loaded world, and the dialog stays closed.
            if (Host.PresetSharing?.Transfer == null) { presetMessage.text = "Preset sharing needs a loaded world."; return; }
            // Only built-in presets need the catalog to be built.
            if (item.Kind != null && !CatalogReady()) return;
            sharedPreset = Build(item);
            if (shareRoot == null) BuildShare();
            shareTitle.text = "Share “" + item.Name + "”";
            // A new dialog starts with no error and no hint.
            shareError = null; shareHint.text = "";
            shareRoot.SetActive(true);
            shareRoot.transform.SetAsLastSibling();
            // Opening the list checks compatibility again.
            Host.PresetSharing.CheckRecipients(true);
            // 0 makes the next TickSharing refresh the recipient rows at once.
            nextRecipientCheck = 0f;
        }

        private void CloseShare()
        {
            // Does nothing when the dialog isn't open, so hiding the window can always call it.
            if (!Shown(shareRoot)) return;
            ClearFocus();
            shareRoot.SetActive(false);
            sharedPreset = null;
        }

        /// <summary>A dimmed full-screen blocker with a centred dialog, so the modal takes every click.</summary>
        private GameObject Modal(string name, float w, float h, out Transform dialog)
        {
            // The blocker covers the whole canvas, and its Image takes the clicks outside the
            // dialog.
            var blocker = Box(name, CanvasRoot(), Dim, 0, 0, 0, 0).gameObject;
            Stretch(blocker, 0f);
            var box = Box("Dialog", blocker.transform, Background, 0, 0, w, h).gameObject;
            Center(box, w, h);
            dialog = box.transform;
            return blocker;
        }

        private void BuildShare()
        {
            shareRoot = Modal("MapTracker Share Preset", 460f, 380f, out var d);
            shareTitle = Label("Title", d, "", 12, 10, 436, 26, 18f);
            var players = Box("Players", d, FieldColor, 10, 44, 440, 210);
            players.gameObject.AddComponent<RectMask2D>();
            var scroll = players.gameObject.AddComponent<ScrollRect>();
            // The recipient list scrolls like the other lists, but its rows are placed by
            // UpdateRecipient.
            recipientsContent = At(Make("Content", players.transform), 0, 0, 440, 0);
            scroll.content = recipientsContent; scroll.horizontal = false; scroll.vertical = true; scroll.scrollSensitivity = 30f;
            // Shown in place of the list when no recipient is listed.
            shareEmpty = Label("Empty", d, "No other player is online.", 20, 44, 420, 30, 15f);
            shareHint = Label("Hint", d, "", 10, 262, 440, 40, 14f, TextAlignmentOptions.TopLeft, true);
            shareStatus = Label("Status", d, "", 10, 304, 440, 38, 14f, TextAlignmentOptions.TopLeft, true);
            MakeButton("Close", d, 370, 344, 80, 28, CloseShare);
            // Built hidden; OpenShare shows it.
            shareRoot.SetActive(false);
        }

        private Row RecipientRow(PresetSharing.Recipient recipient)
        {
            var row = NewRow(recipientsContent, 440, 34);
            var t = row.Go.transform;
            row.Text = Label("Label", t, "", 8, 0, 370, 34, 15f);
            // The share button has no caption; a drawn glyph fills it.
            row.A = MakeButton("Share", t, 392, 4, 40, 26, () => Send(row), false);
            var glyph = Make("Glyph", row.A.transform, typeof(CanvasRenderer), typeof(SharePresetGraphic));
            Stretch(glyph, 4f);
            var graphic = glyph.GetComponent<SharePresetGraphic>();
            graphic.color = TextColor; graphic.raycastTarget = false;
            var hover = row.Go.AddComponent<PresetRecipientHover>();
            // Hovering a row shows that recipient's hint.
            hover.Enter = () => { hovered = row; shareHint.text = ((PresetSharing.Recipient)row.Data).Hint; };
            // Leaving only clears the hint if this row is still the hovered one, so moving to
            // another row doesn't wipe its new hint.
            hover.Exit = () => { if (hovered != row) return; hovered = null; if (shareHint != null) shareHint.text = ""; };
            return row;
        }

        private void UpdateRecipient(Row row, PresetSharing.Recipient recipient, int index, bool busy)
        {
            row.Data = recipient;
            At(row.Go, 0, index * 34f, 440, 34);
            row.Go.name = recipient.Name;
            // The state is shown as words; any state not named here reads as unavailable.
            row.Text.text = recipient.Name + " — " + (recipient.State == PresetSharing.Availability.Ready ? "ready"
                : recipient.State == PresetSharing.Availability.Checking ? "checking…"
                : recipient.State == PresetSharing.Availability.NotAccepting ? "not accepting offers" : "unavailable");
            // Sharing is blocked while a transfer is busy, even for a ready recipient.
            row.A.interactable = recipient.CanShare && !busy;
            if (hovered == row) shareHint.text = recipient.Hint;
        }

        private void RemoveRecipient(Row row)
        {
            // A removed hovered row takes its hint with it.
            if (hovered == row) { hovered = null; shareHint.text = ""; }
            row.Go.SetActive(false);
            UnityEngine.Object.Destroy(row.Go);
        }

        private void Send(Row row)
        {
            var recipient = (PresetSharing.Recipient)row.Data;
            // A refused send and a thrown error both become the dialog's status, and either way
            // the list is checked again next tick.
            try { shareError = Host.PresetSharing.Send(recipient.Id, sharedPreset) ? null : "This player can't receive presets now."; }
            catch (Exception e) { shareError = e.Message; Host.Report("Preset sharing failed", e); }
            nextRecipientCheck = 0f;
        }

        private void BuildPrompt()
        {
            promptRoot = Modal("MapTracker Preset Offer", 440f, 170f, out var d);
            Label("Title", d, "Preset offer", 12, 10, 416, 26, 18f);
            promptText = Label("Text", d, "", 12, 40, 416, 76, 15f, TextAlignmentOptions.TopLeft, true);
            // Accepting hides the prompt at once; TickSharing also hides it once the offer is no
            // longer pending.
            MakeButton("Accept", d, 120, 124, 96, 30, () => { Host.PresetSharing.Decide(true); promptRoot.SetActive(false); });
            MakeButton("Decline", d, 224, 124, 96, 30, () => DismissSharing());
            promptRoot.SetActive(false);
        }

        /// <summary>
        /// With no progress it gives null, which the callers leave out; otherwise phase, quoted
        /// name, player and percentage.
        /// </summary>
        private static string Describe(PresetTransfer.Progress progress) => progress == null ? null
            : progress.Phase + ": “" + progress.Name + "” (" + progress.Player + ") " + progress.Percent + "%";

        /// <summary>
        /// Runs every frame while a player exists, window open or not: the offer prompt, the
        /// dialog's recipients twice a second, and a status line for transfers and notices.
        /// </summary>
        internal void TickSharing()
        {
            // Without a transfer every sharing part is hidden, but nothing is destroyed.
            var transfer = Host.PresetSharing?.Transfer;
            if (transfer == null)
            {
                CloseShare();
                if (Shown(promptRoot)) promptRoot.SetActive(false);
                if (statusLine != null && statusLine.gameObject.activeSelf) statusLine.gameObject.SetActive(false);
                return;
            }
            // Needs a Minimap to build against; with none nothing is drawn.
            if (!Attach()) return;
            float now = Time.realtimeSinceStartup;
            var pending = transfer.Pending;
            // An offer needs a prompt only until it is accepted.
            bool offer = pending != null && !pending.Accepted;
            if (offer && promptRoot == null) BuildPrompt();
            // The prompt is rewritten only for a new offer or when hidden, not every frame.
            if (offer && (!promptRoot.activeSelf || promptOffer != pending))
            {
                promptOffer = pending;
                promptText.text = pending.Sender + " offers you the preset “" + pending.Offer.name + "” (" +
                    (pending.Offer.bytes < 1024 ? pending.Offer.bytes + " bytes" : (pending.Offer.bytes / 1024f).ToString("0.#") + " KB") +
                    "). Accepting adds it to your presets without applying it.";
                promptRoot.SetActive(true);
                promptRoot.transform.SetAsLastSibling();
            }
            else if (!offer && Shown(promptRoot)) { promptRoot.SetActive(false); promptOffer = null; }

            if (Shown(shareRoot))
            {
                // The recipients are checked and their rows updated at most twice a second.
                if (now >= nextRecipientCheck)
                {
                    nextRecipientCheck = now + 0.5f;
                    Host.PresetSharing.CheckRecipients();
                    var list = Host.PresetSharing.Recipients();
                    bool busy = transfer.Busy;
                    recipientRows.Refresh(list, RecipientRow, (row, recipient, index) => UpdateRecipient(row, recipient, index, busy), RemoveRecipient);
                    // The list's scroll height follows the recipient count at 34 per row.
                    recipientsContent.sizeDelta = new Vector2(440f, list.Count * 34f);
                    shareEmpty.gameObject.SetActive(list.Count == 0);
                }
                // An error replaces the status; otherwise the outgoing progress and the transfer
                // status show, one per line, leaving out the empty ones.
                string status = shareError ?? string.Join("\n", new[] { Describe(transfer.OutgoingProgress), transfer.Status }.Where(s => !string.IsNullOrEmpty(s)));
                if (shareStatus.text != status) shareStatus.text = status;
            }

            // A notice that is a new string object starts 8 seconds of display, even if its text
            // is the same as before.
            if (transfer.Notice != null && !ReferenceEquals(transfer.Notice, lastNotice)) { lastNotice = transfer.Notice; noticeUntil = now + 8f; }
            // While the dialog is open its own status shows the outgoing progress, so the status
            // line leaves it out.
            string incoming = Describe(transfer.IncomingProgress), outgoing = Shown(shareRoot) ? null : Describe(transfer.OutgoingProgress);
            string notice = now < noticeUntil ? lastNotice : null;
            bool line = incoming != null || outgoing != null || notice != null;
            if (line && statusLine == null)
            {
                // Made on first need, centred at the top of the canvas and 150 pixels down.
                statusLine = Label("MapTracker Preset Status", CanvasRoot(), "", 0, 0, 640, 60, 16f, TextAlignmentOptions.Center, true);
                var rect = statusLine.rectTransform;
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 1f);
                rect.anchoredPosition = new Vector2(0f, -150f);
            }
            // Without a status line nothing else has to be shown.
            if (statusLine == null) return;
            if (statusLine.gameObject.activeSelf != line) statusLine.gameObject.SetActive(line);
            if (!line) return;
            string text = string.Join("\n", new[] { incoming, outgoing, notice }.Where(s => s != null));
            // Written only when the joined lines change.
            if (statusLine.text != text) statusLine.text = text;
        }
    }
}
