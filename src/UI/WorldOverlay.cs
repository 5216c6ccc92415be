/*
 * Each Draw call rebuilds a screen-space HUD over the 3D scene from pooled UI images, texts and
 * one route mesh. The use counters are zeroed first, each drawer projects world points through the
 * scene camera and claims as many pooled elements as it needs, and HideUnused then disables
 * whatever was not claimed. Draw fixes the order: the route mesh and beacons are opened, the
 * world-anchored drawers run only when a scene camera exists, then the mesh and beacons are
 * closed, and the drag box and cursor badge are placed last. Order routes come from selected
 * heroes folded into groups. Each route is walked from its destination back along a cached path
 * and flushed as strips, and off-screen destinations are collected into edge marks. State that
 * outlives a frame includes the route cache, per-body loss trails swept every few seconds, and the
 * camera and distance cached for route spacing; the hover and drag fields are set by the caller
 * before Draw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TorvoNex.Army;
using TorvoNex.Client;
using TorvoNex.Orders;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI
{
    /// <summary>
    /// In-world HUD: health plates over heroes and enemies, selection and hover rings,
    /// price tags over purchasables, order routes with off-screen edge marks, damage
    /// popups, the drag box and the cursor's order as a badge.
    /// </summary>
    internal sealed class WorldOverlay
    {
        /// <summary>
        /// Frame counts copied out at the end of Draw, after every drawer has claimed its elements.
        /// They are static, so with more than one overlay they hold the values of whichever drew
        /// last.
        /// </summary>
        internal static int LastBars;

        /// <summary>
        /// Taken as arcsUsed / 2 in Draw rather than from the ring pool, because DrawArc takes a
        /// shadow and a band from the arc pool for each ring.
        /// </summary>
        internal static int LastRings;

        internal static int LastRouteVertices;

        internal static int LastBeacons;

        /// <summary>
        /// Price text colours: gold for money the player can pay, TagOther for any other affordable
        /// charge, and TagRed whenever Interactables.Affordable says no, whatever the charge.
        /// </summary>
        private static readonly Color TagGold = new Color(1f, 0.85f, 0.35f, 1f);

        private static readonly Color TagRed = new Color(1f, 0.45f, 0.40f, 1f);

        private static readonly Color TagOther = new Color(0.80f, 0.85f, 1f, 1f);

        /// <summary>
        /// A pooled health plate. The float and colour fields cache what was last written to the
        /// images, so DrawBars only touches RectTransforms and colours when a value moves past a
        /// small threshold.
        /// </summary>
        private sealed class Bar
        {
            public RectTransform root;

            public Image back;

            public Image trail;

            public Image health;

            public Image shield;

            public Image barrier;

            public Image frame;

            public Image gloss;

            public RawImage ticks;

            /// <summary>
            /// -1 lies outside 0..1, so the first comparison in DrawBars always differs and the
            /// fill is laid out on first use. The same holds for shield01 and trail01, and for
            /// barrier01 once a barrier appears.
            /// </summary>
            public float health01 = -1f;

            public float shield01 = -1f;

            public float barrier01 = -1f;

            public float trail01 = -1f;

            /// <summary>
            /// Tick count last applied. DrawBars resets it to -1 whenever the plate is resized,
            /// because the chosen step depends on the width, and that forces the ticks to be
            /// recomputed.
            /// </summary>
            public float segments = -1f;

            /// <summary>
            /// Screen position last written, compared each frame so an unmoved plate is not
            /// repositioned.
            /// </summary>
            public Vector2 position;

            public float width;

            public float height;

            public Color healthColor;

            public Color frameColor;
        }

        /// <summary>One body's loss trail: its value, how long it holds and when it was last seen.</summary>
        private sealed class Trail
        {
            public float value = -1f;

            /// <summary>
            /// Unscaled time before which a falling trail does not drain; it also gates when a new
            /// hold may start.
            /// </summary>
            public float holdUntil;

            /// <summary>
            /// Last unscaled time the body got a plate; the sweep at the end of DrawBars drops
            /// trails unseen for more than two seconds.
            /// </summary>
            public float seen;
        }

        /// <summary>
        /// Root of every element made here. Positions are written in screen pixels and sizes in
        /// layer units, so its lossyScale.x is used throughout to convert between the two.
        /// </summary>
        private readonly RectTransform layer;

        /// <summary>
        /// Plates grow on demand and are never removed. The first barsUsed entries belong to this
        /// frame, and HideUnused deactivates the rest.
        /// </summary>
        private readonly List<Bar> bars = new List<Bar>(128);

        /// <summary>Loss trails per body, swept every few seconds.</summary>
        private readonly Dictionary<CharacterBody, Trail> trails = new Dictionary<CharacterBody, Trail>(64);

        /// <summary>
        /// Scratch list for the trail sweep. Keys are gathered first because the dictionary cannot
        /// be changed while it is being enumerated.
        /// </summary>
        private readonly List<CharacterBody> trailsGone = new List<CharacterBody>(16);

        private readonly List<Image> rings = new List<Image>(32);

        /// <summary>
        /// Two images per ring, a shadow and then a band, always taken in pairs by DrawArc.
        /// </summary>
        private readonly List<Image> arcs = new List<Image>(48);

        /// <summary>
        /// Two images per selected hero: the dark shade and the green marker drawn over it.
        /// </summary>
        private readonly List<Image> markers = new List<Image>(32);

        /// <summary>
        /// Person glyphs for living heroes that the camera reports as behind ground.
        /// </summary>
        private readonly List<Image> ghosts = new List<Image>(8);

        private readonly Image dragBox;

        private int barsUsed;

        private int ringsUsed;

        private int arcsUsed;

        private int markersUsed;

        private int ghostsUsed;

        /// <summary>
        /// Set by the caller. It gets a white ring unless it is already selected.
        /// </summary>
        internal Hero HoveredHero;

        /// <summary>
        /// Set by the caller. It gets a red ring, and its plate stays visible even when a plain
        /// enemy is at full health.
        /// </summary>
        internal CharacterBody HoveredEnemy;

        /// <summary>
        /// Selection drag in screen pixels. While it is set, the drag box shows, and heroes inside
        /// it that are not yet selected get preview rings.
        /// </summary>
        internal Rect? DragRect;

        /// <summary>
        /// Next unscaled time the trail sweep runs. It starts at zero, so the first DrawBars sweeps
        /// at once, and after that the sweep runs every three seconds.
        /// </summary>
        private float trailsCleanAt;

        private readonly List<Hero> boxPreview = new List<Hero>(16);

        /// <summary>
        /// Created before the route mesh, the beacons and the drag box, and before any pooled
        /// element. Unity UI draws later siblings on top, so as the earliest child the price tags
        /// render beneath all of them.
        /// </summary>
        private readonly RectTransform tagLayer;

        private readonly List<PriceTag> tags = new List<PriceTag>(32);

        private int tagsUsed;

        /// <summary>
        /// DrawPriceTags stops scanning once this many tags are placed in a frame.
        /// </summary>
        private const int TagLimit = 40;

        /// <summary>
        /// In metres from the camera's position, compared squared against each tag's anchor point.
        /// </summary>
        private const float TagRange = 160f;

        /// <summary>Goal rings and mission pings, owned by <see cref="OrderBeacons"/>.</summary>
        private readonly OrderBeacons beacons;

        private RectTransform badge;

        private Image badgePlate;

        private Image badgeGlyph;

        private TextMeshProUGUI badgeLabel;

        /// <summary>
        /// Label last laid out. The text is only replaced and re-measured when the cursor's label
        /// changes.
        /// </summary>
        private string badgeShownLabel;

        /// <summary>
        /// Badge width in layer units; it is multiplied by lossyScale.x when checked against the
        /// screen's right edge.
        /// </summary>
        private float badgeWidth;

        /// <summary>At most this many preview routes are drawn per frame.</summary>
        private const int PreviewLimit = 6;

        /// <summary>How far apart heroes may stand and still share a route.</summary>
        private const float GroupStand = 25f;

        /// <summary>How far apart order points may be and still share a route.</summary>
        private const float GroupTarget = 14f;

        /// <summary>
        /// Screen-space strip mesh. Draw opens it with Begin and closes it with End each frame, and
        /// FlushRun adds strips in between.
        /// </summary>
        private readonly RouteMesh routeLines;

        /// <summary>One group of selected heroes ordered exactly the same way - one route for all.</summary>
        private sealed class RouteGroup
        {
            public OrderKind Kind;

            /// <summary>
            /// Running sums of the members' foot positions and order points. Feet and Point divide
            /// by the member count, and every group in use holds at least one member, because
            /// BuildGroups adds the hero that created it.
            /// </summary>
            public Vector3 FeetSum;

            public Vector3 PointSum;

            /// <summary>First member's positions: a group only keeps heroes that stand next to it.</summary>
            public Vector3 Feet0;

            public Vector3 Point0;

            public readonly List<Hero> Members = new List<Hero>(8);

            public Vector3 Feet => FeetSum / Members.Count;

            public Vector3 Point => PointSum / Members.Count;
        }

        /// <summary>
        /// Group pool reused across frames; only the first groupsUsed entries are current.
        /// </summary>
        private readonly List<RouteGroup> groups = new List<RouteGroup>(8);

        private int groupsUsed;

        /// <summary>
        /// Paths are fetched per hero and leg: 0 for the current order, q + 1 for the q-th queued
        /// order, and RouteCache.Preview for the cursor preview.
        /// </summary>
        private readonly RouteCache routes = new RouteCache();

        /// <summary>
        /// Points of the route being drawn, rebuilt by BuildRouteWorld. routeAt runs alongside it
        /// and holds the cumulative length from the start to each point.
        /// </summary>
        private readonly List<Vector3> routeWorld = new List<Vector3>(96);

        private readonly List<float> routeAt = new List<float>(96);

        /// <summary>
        /// Arc-length band limits, set per route in DrawRoute and read by RouteAlpha; all are
        /// measured from the route's start.
        /// </summary>
        private float fadeHead, fadeHeadEnd, fadeTailStart, fadeTail;

        /// <summary>
        /// Total length of the route in routeWorld, which is also what RouteLength and DrawRoute
        /// return.
        /// </summary>
        private float routeLength;

        /// <summary>Height above the ground that routes and their marks are drawn at.</summary>
        private const float RouteLift = 0.30f;

        /// <summary>What the live route leaves free at its end for the ground marker.</summary>
        private const float EndGap = 0.9f;

        /// <summary>
        /// Selects strength, line width and shaft brightness in DrawRoute.
        /// </summary>
        private enum RouteStyle
        {
            Preview,
            Current,
            Queued,
        }

        // One run of screen-projected route points at a time, flushed as a strip.
        private readonly List<Vector2> runScreen = new List<Vector2>(192);

        private readonly List<Color32> runColor = new List<Color32>(192);

        private readonly List<Color32> runShade = new List<Color32>(192);

        private readonly List<float> runWidth = new List<float>(192);

        /// <summary>
        /// Camera cached in Draw for the route and edge-mark code. A frame without a camera leaves
        /// the previous value in place.
        /// </summary>
        private Camera sceneCam;

        /// <summary>
        /// Camera distance cached in Draw. It sets the route fade bands and ZoomStep.
        /// </summary>
        private float camDistance = 40f;

        private readonly List<Image> arrowheads = new List<Image>(16);

        private int arrowheadsUsed;

        /// <summary>Order targets off screen this frame; flushed to edge marks at the end.</summary>
        private readonly List<EdgeTarget> edgeTargets = new List<EdgeTarget>(8);

        private readonly List<EdgeMark> edgeMarks = new List<EdgeMark>(4);

        private int edgeMarksUsed;

        /// <summary>How far a mark sits in from the screen edge, physical pixels.</summary>
        private const float EdgeInset = 40f;

        /// <summary>
        /// The bottom inset is larger than the others, which lifts both the lower edge of the mark
        /// box and the centre that rays are cast from.
        /// </summary>
        private const float EdgeInsetBottom = 58f;

        /// <summary>Screen rects of the HUD panels that edge marks keep clear of.</summary>
        private readonly Rect[] panelRects = new Rect[5];

        private struct EdgeTarget
        {
            public Vector3 point;

            public OrderKind kind;

            /// <summary>
            /// Route length to the target, shown rounded on the mark.
            /// </summary>
            public float meters;
        }

        private sealed class EdgeMark
        {
            public RectTransform root;

            public Image plate;

            public Image rim;

            public Image icon;

            public Image arrowShade;

            public Image arrow;

            public TextMeshProUGUI distance;

            public RectTransform arrowPivot;

            /// <summary>
            /// OrderLook never returns Glyph.Count, so the first use of a new mark always sets the
            /// icon sprite.
            /// </summary>
            public Glyph glyph = Glyph.Count;

            /// <summary>
            /// -1 differs from any rounded length, so the first distance text is always written.
            /// </summary>
            public int meters = -1;
        }

        private readonly List<TextMeshProUGUI> popupTexts = new List<TextMeshProUGUI>(16);

        private int popupsUsed;

        /// <summary>
        /// Candidate tick spacings in health points, smallest first; DrawBars takes the first one
        /// that fits the plate width.
        /// </summary>
        private static readonly float[] SegmentSteps = { 100f, 250f, 500f, 1000f, 2500f, 5000f, 10000f, 25000f };

        private static Texture2D tickTexture;

        /// <summary>
        /// Built lazily once and shared by every bar. Unity's truth test on the field also rebuilds
        /// the texture if it has been destroyed.
        /// </summary>
        private static Texture2D TickTexture
        {
            get
            {
                if (tickTexture)
                {
                    return tickTexture;
                }

                Texture2D tex = new Texture2D(24, 1, TextureFormat.RGBA32, false);
                tex.hideFlags = HideFlags.HideAndDontSave;
                // Repeat wrap lets a uvRect wider than 1 tile the texture, and point filtering
                // keeps the single dark pixel a crisp seam.
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Point;
                Color32[] px = new Color32[24];
                for (int i = 0; i < px.Length; i++)
                {
                    // One dark seam line at the right edge of each tile.
                    px[i] = new Color32(0, 0, 0, i == px.Length - 1 ? (byte)150 : (byte)0);
                }

                tex.SetPixels32(px);
                // Uploads without mipmaps and frees the CPU copy, so the texture is no longer
                // readable afterwards.
                tex.Apply(false, true);
                tickTexture = tex;
                return tex;
            }
        }

        internal WorldOverlay(Transform parent)
        {
            layer = UiKit.NewRect("WorldOverlay", parent);
            UiKit.Stretch(layer, 0f, 0f, 0f, 0f);
            layer.gameObject.AddComponent<Canvas>();
            tagLayer = UiKit.NewRect("PriceTags", layer);
            UiKit.Stretch(tagLayer, 0f, 0f, 0f, 0f);
            routeLines = RouteMesh.Create("RouteLines", layer, UiKit.SoftLine.texture);
            beacons = new OrderBeacons(layer);
            // The box itself is a faint fill. Its outline comes from the child images made by
            // DragEdge, which start inactive and are switched by SetDragChildren.
            dragBox = UiKit.NewImage("DragBox", layer, UiKit.White, new Color(0.6f, 1f, 0.8f, 0.08f));
            dragBox.enabled = false;
            Color edge = new Color(0.78f, 1f, 0.9f, 0.50f);
            Color corner = new Color(0.9f, 1f, 0.95f, 0.95f);
            DragEdge("Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, 1.5f), edge);
            DragEdge("Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 1.5f), edge);
            DragEdge("Left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(1.5f, 0f), edge);
            DragEdge("Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(1.5f, 0f), edge);
            // Two pieces per corner, one flat and one upright, anchored at (0,0), (0,1), (1,0) and
            // (1,1), so they stay on the corners however the box is sized.
            for (int cx = 0; cx < 2; cx++)
            {
                for (int cy = 0; cy < 2; cy++)
                {
                    Vector2 anchor = new Vector2(cx, cy);
                    DragEdge("CornerH", anchor, anchor, anchor, new Vector2(14f, 3f), corner);
                    DragEdge("CornerV", anchor, anchor, anchor, new Vector2(3f, 14f), corner);
                }
            }
        }

        /// <summary>One edge of the drag rectangle: stretched along its run, a few pixels
        /// thick across it, sides first and then heavier corner pieces.</summary>
        private void DragEdge(string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size, Color color)
        {
            Image image = UiKit.NewImage(name, dragBox.transform, UiKit.White, color);
            // The image stays enabled for good; its visibility is switched on its GameObject
            // instead.
            image.enabled = true;
            RectTransform rt = image.rectTransform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = pivot;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = size;
            image.gameObject.SetActive(false);
        }

        /// <summary>
        /// Every pooled element made here is parented under the layer, so destroying it removes
        /// them all. The truth test skips the call when the layer is already gone.
        /// </summary>
        internal void Destroy()
        {
            if (layer)
            {
                UnityEngine.Object.Destroy(layer.gameObject);
            }
        }

        internal void Draw(RtsCamera camera, Selection selection, IReadOnlyList<Hero> heroes, OrderController.CursorInfo cursor = default(OrderController.CursorInfo))
        {
            // The counters go to zero first, so every Acquire call this frame reuses pool items
            // from index 0 onwards.
            barsUsed = 0;
            ringsUsed = 0;
            arcsUsed = 0;
            markersUsed = 0;
            ghostsUsed = 0;
            edgeMarksUsed = 0;
            arrowheadsUsed = 0;
            tagsUsed = 0;
            popupsUsed = 0;
            routeLines.Begin();
            // Beacons are begun with a null camera when none exists. DrawMarks and End still run
            // below, so the beacons and the route mesh are always opened and closed in pairs.
            beacons.Begin(camera ? camera.SceneCam : null, layer.lossyScale.x);
            if (camera && camera.SceneCam)
            {
                // sceneCam and camDistance must be set before DrawOrders, which reads them through
                // DrawRoute, ZoomStep and DrawEdgeTargets.
                sceneCam = camera.SceneCam;
                camDistance = camera.Distance;
                DrawPriceTags(camera);
                DrawRings(selection, heroes);
                DrawGhosts(camera, selection, heroes);
                DrawBars(camera, selection);
                DrawOrders(selection, cursor);
                beacons.DrawFlashes();
                DrawPopups();
            }

            beacons.DrawMarks();
            routeLines.End();
            beacons.End();
            LastRouteVertices = routeLines.Vertices;
            LastBeacons = beacons.Count;
            LastBars = barsUsed;
            LastRings = arcsUsed / 2;   // each ring is a band over its shadow, from the arc pool
            // Runs only after every drawer, since hiding earlier would disable items that are
            // claimed later in the frame.
            HideUnused();
            // The drag box and the cursor badge sit outside the camera test, so they still update
            // while no scene camera exists.
            DrawDragRect();
            DrawCursorBadge(cursor);
        }

        /// <summary>
        /// The price over every available chest and shrine in range and on screen,
        /// red when it cannot be afforded.
        /// </summary>
        private void DrawPriceTags(RtsCamera camera)
        {
            Camera cam = camera.SceneCam;
            Vector3 eye = cam.transform.position;
            const float tagRangeSq = TagRange * TagRange;
            const float tagLift = 1.8f;
            // Every tracked purchase interaction is tested in list order; the loop ends early once
            // TagLimit tags are placed.
            List<PurchaseInteraction> live = InstanceTracker.GetInstancesList<PurchaseInteraction>();
            for (int i = 0; i < live.Count && tagsUsed < TagLimit; i++)
            {
                PurchaseInteraction pi = live[i];
                // Destroyed sites, unavailable sites and sites without a cost type show nothing.
                if (!pi || !pi.available || pi.costType == CostTypeIndex.None)
                {
                    continue;
                }

                if (pi.costType == CostTypeIndex.Money && pi.cost <= 0)
                {
                    continue; // Free chests show nothing.
                }

                GameObject go = pi.gameObject;
                InteractKind kind = Interactables.KindOf(go);
                if (kind == InteractKind.Unsupported || kind == InteractKind.Teleporter)
                {
                    continue; // Terminals and the objective carry their own HUD.
                }

                // The tag is anchored 1.8 m above the object's origin, and that same point is used
                // for the range test.
                Vector3 at = go.transform.position + Vector3.up * tagLift;
                if ((at - eye).sqrMagnitude > tagRangeSq)
                {
                    continue;
                }

                if (!WorldPicker.ProjectPoint(cam, at, out Vector2 screen))
                {
                    continue;
                }

                if (!WorldPicker.IsOnScreen(screen, -10f))
                {
                    continue;
                }

                // Checked before a tag is acquired, so a folded site claims nothing from the pool.
                if (OverlapsTag(screen, pi.costType, pi.cost))
                {
                    continue;
                }

                bool affordable = Interactables.Affordable(go);
                PriceTag tag = AcquireTag();
                // A pool index can serve a different site each frame, so the cache is keyed on
                // cost, affordability and type rather than on the site. Text and colour are
                // rebuilt only when one of them differs from what this tag last showed.
                if (tag.cost != pi.cost || tag.affordable != affordable || tag.type != pi.costType)
                {
                    tag.cost = pi.cost;
                    tag.affordable = affordable;
                    tag.type = pi.costType;
                    // The price is wrapped in a TextMeshPro mark highlight, padded with a space on
                    // either side.
                    tag.text.text = "<mark=#05080CC8> " + Interactables.PriceText(pi.costType, pi.cost) + " </mark>";
                    tag.text.color = !affordable
                        ? TagRed
                        : pi.costType == CostTypeIndex.Money
                            ? TagGold
                            : TagOther;
                }

                // The position is written in screen pixels every frame, even when the text is
                // unchanged.
                tag.text.rectTransform.position = new Vector3(screen.x, screen.y, 0f);
            }
        }

        /// <summary>
        /// Whether a tag with the same charge already sits this close on screen: sites
        /// bunched in one spot show their price once.
        /// </summary>
        private bool OverlapsTag(Vector2 screen, CostTypeIndex type, int cost)
        {
            // The radius is 34 layer units converted to pixels, and only tags already placed this
            // frame are compared. Example: at scale 1.5 the radius is 51 px, so a second chest
            // with the same charge 40 px away is folded, while one with a different price still
            // shows.
            float width = 34f * Mathf.Max(0.0001f, layer.lossyScale.x);
            for (int i = 0; i < tagsUsed; i++)
            {
                PriceTag other = tags[i];
                if (other.type != type || other.cost != cost)
                {
                    continue; // Only the same charge folds into one.
                }

                if (((Vector2)other.text.rectTransform.position - screen).sqrMagnitude < width * width)
                {
                    return true;
                }
            }

            return false;
        }

        private PriceTag AcquireTag()
        {
            if (tagsUsed >= tags.Count)
            {
                // A fresh tag has cost -1, so its first use always writes the text and colour.
                PriceTag fresh = new PriceTag { text = UiKit.NewText("Price", tagLayer, string.Empty, 15f, TagGold, TextAlignmentOptions.Center) };
                fresh.text.rectTransform.sizeDelta = new Vector2(160f, 22f);
                fresh.text.enableWordWrapping = false;
                tags.Add(fresh);
            }

            PriceTag tag = tags[tagsUsed++];
            if (!tag.text.enabled)
            {
                tag.text.enabled = true;
            }

            return tag;
        }

        private sealed class PriceTag
        {
            public TextMeshProUGUI text;

            /// <summary>
            /// -1 so the first comparison in DrawPriceTags differs for any non-negative cost.
            /// </summary>
            public int cost = -1;

            public bool affordable;

            public CostTypeIndex type;
        }

        /// <summary>Pitch for in-world effects; the configured pitch until the camera exists.</summary>
        private static float CurrentPitch()
        {
            // Unity's truth test falls back to the configured value while the camera is missing or
            // destroyed.
            RtsCamera camera = RtsCamera.Instance;
            return camera ? camera.Pitch : Settings.CameraPitch.Value;
        }

        /// <summary>
        /// Every selected hero's order, so moves and follows have a destination the way
        /// attacks and interactions already do.
        /// </summary>
        /// <remarks>
        /// Heroes ordered exactly the same way draw one route between them: a squad going
        /// to the same place reads as one order, not several competing lines.
        /// </remarks>
        private void DrawOrders(Selection selection, OrderController.CursorInfo cursor)
        {
            // Routes are drawn only while Shift is held or the setting is on. Otherwise the
            // current route is still measured, so its edge mark can show the path length.
            bool lines = ClientInput.Shift || Settings.AlwaysShowRoutes.Value;
            BuildGroups(selection.Heroes);
            int previews = 0;
            for (int i = 0; i < groupsUsed; i++)
            {
                RouteGroup group = groups[i];
                // The first member stands in for the whole group: its brain, queue and cached
                // routes are used for all.
                Hero first = group.Members[0];
                Vector3 feet = group.Feet;
                Vector3 previous = feet;
                OrderKind kind = group.Kind;
                HeroBrain brain = first.Brain;
                // BuildGroups stores a zero point for a hero with no order. Such a group draws no
                // route or beacon, but it can still get a preview below.
                if (OrderLook(kind, out Color destinationColor, out _) && group.Point0 != Vector3.zero)
                {
                    Order current = brain != null ? brain.Current : null;
                    // A place order with a stored mark is drawn to that mark; any other order uses
                    // the group's averaged point.
                    Vector3 destination = MarkOf(current, kind, group.Point);
                    // Chores the bot took on its own get no beacon.
                    if (current == null || !current.auto)
                    {
                        beacons.Want(kind, destination, TargetOf(current, kind), false, destinationColor);
                    }

                    // Leg 0 is the current order. With routes hidden, RouteLength builds the same
                    // route without drawing it, so the edge mark shows the path length and not the
                    // straight-line distance.
                    float currentLength = lines ? DrawRoute(first, 0, feet, destination, destinationColor, RouteStyle.Current, EndGap) : RouteLength(first, 0, feet, destination);
                    // A destination with a route length gets an edge mark when it is off screen.
                    if (currentLength > 0f)
                    {
                        AddEdgeTarget(destination, kind, currentLength);
                    }

                    // Queued legs chain from here, each starting where the previous drawn one
                    // ended.
                    previous = destination;
                    if (lines && brain != null)
                    {
                        IReadOnlyList<Order> queue = brain.Queue;
                        // At most eight queued orders are drawn per group.
                        for (int q = 0; q < queue.Count && q < 8; q++)
                        {
                            Order order = queue[q];
                            if (order == null || !OrderLook(order.Kind, out Color color, out _))
                            {
                                continue;
                            }

                            Vector3 at = MarkOf(order, order.Kind, order.Destination());
                            if (at == Vector3.zero)
                            {
                                // A queued order with no point is skipped, and the chain continues
                                // from the last drawn point.
                                continue;
                            }

                            DrawRoute(first, q + 1, previous, at, color, RouteStyle.Queued, EndGap);
                            beacons.Want(order.Kind, at, TargetOf(order, order.Kind), true, color);
                            previous = at;
                        }
                    }
                }

                // Up to PreviewLimit groups each get a preview. A queued preview starts from
                // previous: the end of the drawn queue, the current destination when the queue is
                // hidden, or the group's feet when it has no destination.
                if (cursor.Preview && cursor.HasPoint && cursor.Runner == null && previews < PreviewLimit)
                {
                    previews++;
                    DrawRoute(first, RouteCache.Preview, cursor.Queued ? previous : feet, cursor.Point, cursor.Color, RouteStyle.Preview, EndGap);
                }
            }

            // A single hero asked to fetch: its order replaces its errands, and the chain
            // it would run through has to be drawn or the click lies about what happens.
            Hero runner = cursor.Runner;
            if (cursor.Preview && cursor.HasPoint && runner != null && runner.Body)
            {
                Vector3 start = runner.Body.footPosition;
                HeroBrain brain = runner.Brain;
                if (cursor.Queued && brain != null)
                {
                    // A queued click starts at the point ErrandsEnd returns, after the hero's
                    // errands.
                    start = brain.ErrandsEnd(start);
                }

                DrawRoute(runner, RouteCache.Preview, start, cursor.Point, cursor.Color, RouteStyle.Preview, EndGap);
            }

            // Edge marks are placed only after every group has added its target.
            DrawEdgeTargets();
        }

        /// <summary>
        /// There is no target object for place orders, for a missing order, or when the order is of
        /// another kind than the one being shown.
        /// </summary>
        private static GameObject TargetOf(Order order, OrderKind kind)
        {
            if (order == null || order.Kind != kind || IsPlace(kind))
            {
                return null;
            }

            return order.Target;
        }

        private static Vector3 MarkOf(Order order, OrderKind kind, Vector3 fallback)
        {
            // A zero Mark means none was stored, so the fallback is used.
            return order != null && order.Kind == kind && IsPlace(kind) && order.Mark != Vector3.zero
                ? order.Mark
                : fallback;
        }

        /// <summary>The route's total length in metres, without drawing it.</summary>
        private float RouteLength(Hero hero, int leg, Vector3 from, Vector3 to)
        {
            // Shares the cache, routeWorld and routeLength with DrawRoute, so calling it
            // overwrites whatever route was built before.
            RouteCache.Route route = routes.Get(hero, leg, from, to);
            BuildRouteWorld(route.Points, from, to);
            return routeLength;
        }

        /// <summary>
        /// Regroup the selection into one slot per order: heroes with the same order kind
        /// standing together and ending at the same place share a slot.
        /// </summary>
        private void BuildGroups(IReadOnlyList<Hero> sel)
        {
            // Last frame's members are cleared, but the group objects stay in the pool.
            for (int i = 0; i < groupsUsed; i++)
            {
                groups[i].Members.Clear();
            }

            groupsUsed = 0;
            for (int s = 0; s < sel.Count; s++)
            {
                Hero hero = sel[s];
                CharacterBody body = hero != null ? hero.Body : null;
                if (!body)
                {
                    continue;
                }

                HeroBrain brain = hero.Brain;
                Order order = brain != null ? brain.Current : null;
                // Without a local brain, the kind and point come from the hero's networked fields.
                OrderKind kind = brain != null
                    ? (order != null ? order.Kind : OrderKind.Idle)
                    : (OrderKind)hero.NetOrderKind;
                Vector3 point = brain != null
                    ? (order != null ? order.Destination() : Vector3.zero)
                    : hero.NetOrderPoint;
                Vector3 feet = body.footPosition;

                // Heroes join a group when they stand near its first member and, for
                // orders with a destination, head to nearly the same point.
                const float heroRadiusSq = GroupStand * GroupStand;
                const float pointRadiusSq = GroupTarget * GroupTarget;
                // True for every kind that has a destination, attack, follow and interact
                // included, not only the IsPlace kinds. Kinds without one are grouped by standing
                // alone.
                bool place = OrderLook(kind, out _, out _);
                RouteGroup group = null;
                for (int j = 0; j < groupsUsed; j++)
                {
                    RouteGroup existing = groups[j];
                    if (existing.Kind != kind)
                    {
                        continue;
                    }

                    // Nearness is measured to the first member only, not to the average. Example:
                    // heroes 20 m apart join (under 25 m), but a third hero 30 m from the first
                    // starts a new group even if it stands 10 m from the second.
                    if ((existing.Feet0 - feet).sqrMagnitude > heroRadiusSq)
                    {
                        continue;
                    }

                    // Example: Move points 10 m apart share a route (under 14 m); points 15 m
                    // apart do not.
                    if (place && (existing.Point0 - point).sqrMagnitude > pointRadiusSq)
                    {
                        continue;
                    }

                    group = existing;
                    break;
                }

                // No group matched: claim the next pooled group, growing the pool when all are in
                // use, and reset its sums before the hero is added.
                if (group == null)
                {
                    if (groupsUsed >= groups.Count)
                    {
                        groups.Add(new RouteGroup());
                    }

                    group = groups[groupsUsed++];
                    group.Kind = kind;
                    group.Feet0 = feet;
                    group.Point0 = point;
                    group.FeetSum = Vector3.zero;
                    group.PointSum = Vector3.zero;
                }

                group.Members.Add(hero);
                group.FeetSum += feet;
                group.PointSum += point;
            }
        }

        /// <summary>
        /// Kinds whose orders aim at the ground, so MarkOf applies to them; the other kinds aim at
        /// Target.
        /// </summary>
        private static bool IsPlace(OrderKind kind)
        {
            return kind == OrderKind.Move || kind == OrderKind.AttackMove || kind == OrderKind.Retreat || kind == OrderKind.Patrol;
        }

        /// <summary>
        /// The colour and glyph an order kind is shown with; false for kinds that have
        /// no destination to draw.
        /// </summary>
        private static bool OrderLook(OrderKind kind, out Color color, out Glyph glyph)
        {
            // The defaults are assigned before the switch, so the out values are set even when
            // false is returned; Move and Follow keep the green colour.
            color = OrderBeacons.PingGreen;
            glyph = Glyph.Move;
            switch (kind)
            {
                case OrderKind.Move:
                    return true;
                case OrderKind.AttackMove:
                    color = new Color(1f, 0.55f, 0.25f, 1f);
                    glyph = Glyph.AttackMove;
                    return true;
                case OrderKind.Retreat:
                    color = new Color(0.5f, 0.8f, 1f, 1f);
                    glyph = Glyph.Retreat;
                    return true;
                case OrderKind.Patrol:
                    color = new Color(1f, 0.8f, 0.3f, 1f);
                    glyph = Glyph.Patrol;
                    return true;
                case OrderKind.Attack:
                    color = OrderBeacons.PingRed;
                    glyph = Glyph.Attack;
                    return true;
                case OrderKind.Follow:
                    glyph = Glyph.Follow;
                    return true;
                case OrderKind.Interact:
                    color = OrderBeacons.PingYellow;
                    glyph = Glyph.Interact;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 1, 2, 4, 8, 16... by pull-back. Route spacing and the shaft period both
        /// become this many world metres, so a dash keeps its size between doublings.
        /// </summary>
        private float ZoomStep()
        {
            // Example: a distance of 40 gives 40/45, clamped up to 1, log 0, step 1; a distance of
            // 90 gives log2 of 2 = 1, step 2; a distance of 130 gives 2.89, log about 1.53,
            // rounded to 2, step 4. Distances under 45 never give less than 1.
            return Mathf.Pow(2f, Mathf.Max(0f, Mathf.Round(Mathf.Log(Mathf.Max(1f, camDistance / 45f), 2f))));
        }

        /// <summary>
        /// Draw one order's route from where the unit is standing along the cached path
        /// to wherever it is heading. Returns the route's length in metres, drawn or not.
        /// </summary>
        private float DrawRoute(Hero hero, int leg, Vector3 from, Vector3 to, Color color, RouteStyle style, float endGap)
        {
            // Fills routeWorld, routeAt and routeLength, which the rest of the method reads.
            RouteCache.Route route = routes.Get(hero, leg, from, to);
            BuildRouteWorld(route.Points, from, to);
            // Without a camera, or on a route under half a metre, nothing is drawn, but the length
            // is still returned.
            if (!sceneCam || routeLength < 0.5f)
            {
                return routeLength;
            }

            // Fade bands, continuous in arc length: one near the route's start, one
            // near its end.
            fadeHead = Mathf.Max(30f, camDistance * 0.45f);
            fadeHeadEnd = fadeHead * 1.45f;
            // Example at distance 40 on a 100 m route: fadeHead 30, fadeHeadEnd 43.5, fadeTail
            // 89.5, fadeTailStart 81.1. The route is solid for 30 m from the start, gone by 43.5,
            // back from 81.1 and full from 89.5 to the end.
            fadeTail = routeLength - Mathf.Max(10f, fadeHead * 0.35f);
            fadeTailStart = fadeTail - Mathf.Max(10f, fadeHead * 0.35f) * 0.8f;
            // When the two bands would meet, all four limits are pushed past the end, so the head
            // band covers the whole route. Example at distance 40: a 60 m route gets fadeTailStart
            // 41.1, under 43.5, so every limit becomes 61 and the whole route is drawn solid.
            if (fadeTailStart <= fadeHeadEnd)
            {
                fadeHead = fadeHeadEnd = fadeTailStart = fadeTail = routeLength + 1f;
            }

            float strength, width, shaft;
            switch (style)
            {
                case RouteStyle.Preview:
                    strength = 0.9f;
                    width = 5f;
                    shaft = 1f;
                    break;
                case RouteStyle.Queued:
                    strength = 0.5f;
                    width = 3.5f;
                    shaft = 0f;
                    break;
                default:
                    strength = 0.85f;
                    width = 4.5f;
                    shaft = 0.8f;
                    break;
            }

            // A route whose path was not found is drawn dimmer.
            if (!route.Found)
            {
                strength *= 0.7f;
            }

            float zoom = ZoomStep();
            float spacing = 0.6f * zoom; // Points along the path, in world metres.
            float period = 9f * zoom; // Shaft period along the path.
            float rung = 3f * zoom; // Length of the shaft's bright part.
            // slide grows by 7 zoom-metres per second. As at + slide grows, each bright dash lands
            // at a smaller at, so the dashes travel toward the destination.
            float slide = Time.unscaledTime * 7f * zoom;
            // The walk starts endGap metres back from the destination, leaving that stretch free
            // of line.
            float walkFrom = endGap;
            runScreen.Clear();
            runColor.Clear();
            runShade.Clear();
            runWidth.Clear();
            // The walk runs from the destination back toward the start, so the segment index only
            // ever moves down, starting from the last segment.
            int seg = routeWorld.Count - 1;
            bool emitted = false;
            // at counts metres back from the destination. atFromEnd is routeLength minus that, the
            // position measured from the start, which is the measure routeAt and RouteAlpha use.
            for (float at = walkFrom; ; at += spacing)
            {
                // The final step is clamped onto routeLength, so the start point (atFromEnd 0) is
                // always reached once before the loop ends.
                bool last = at >= routeLength;
                if (last)
                {
                    at = routeLength;
                }

                float atFromEnd = routeLength - at;
                // The extra factor fades the line to zero over the 2.5 m next to the hero's feet.
                float alpha = RouteAlpha(atFromEnd) * Mathf.Clamp01(atFromEnd / 2.5f);
                bool inBand = alpha > 0.003f;
                // Points outside the band are skipped, except the first one after a run, which
                // closes that run before it is flushed.
                if (inBand || emitted)
                {
                    // seg never drops below 1, so seg - 1 is a valid index; routeWorld always
                    // holds at least from and to.
                    while (seg > 1 && routeAt[seg - 1] > atFromEnd)
                    {
                        seg--;
                    }

                    float a0 = routeAt[seg - 1];
                    float a1 = routeAt[seg];
                    float t = Mathf.Clamp01((atFromEnd - a0) / Mathf.Max(0.0001f, a1 - a0));
                    Vector3 p = Vector3.Lerp(routeWorld[seg - 1], routeWorld[seg], t) + Vector3.up * RouteLift;
                    // A point that does not project ends the current run.
                    if (WorldPicker.ProjectPoint(sceneCam, p, out Vector2 screen))
                    {
                        // grad is 1 at the start of each period, falls to 0 over rung metres, and
                        // stays 0 for the rest. Example at step 1: a dash that fades over 3 m,
                        // repeating every 9 m.
                        float grad = Mathf.Clamp01(1f - Mathf.Repeat(at + slide, period) / rung);
                        Color lit = Color.Lerp(color, Color.white, 0.85f * shaft * grad);
                        lit.a = Mathf.Clamp01(strength * alpha * (1f + 0.3f * shaft * grad));
                        runScreen.Add(screen);
                        runColor.Add(lit);
                        runShade.Add(new Color(0f, 0f, 0f, 0.65f * Mathf.Clamp01(strength * 1.3f) * alpha));
                        // Width values rise to 1.6 with the dash brightness; queued routes have
                        // shaft 0 and stay at 1.
                        runWidth.Add(1f + 0.6f * shaft * grad);
                    }
                    else
                    {
                        FlushRun(width);
                    }
                }

                if (!inBand && emitted)
                {
                    FlushRun(width);
                }

                emitted = inBand;
                if (last)
                {
                    break;
                }
            }

            // Flushes the last run. The arrowhead then goes endGap back from the end, where the
            // line begins.
            FlushRun(width);
            DrawArrowhead(sceneCam, endGap, color, strength * RouteAlpha(routeLength - endGap));
            return routeLength;
        }

        /// <summary>
        /// The route as world points from `from` to `to`: the cached path from the
        /// segment nearest `from` on, then `to` itself, with cumulative lengths alongside.
        /// </summary>
        private void BuildRouteWorld(List<Vector3> points, Vector3 from, Vector3 to)
        {
            routeWorld.Clear();
            routeAt.Clear();
            routeWorld.Add(from);
            int count = points.Count;
            int begin = 0;
            float best = float.MaxValue;
            // Only the first ten segments of the cached path are searched for the one nearest the
            // hero's feet, so path points the hero has already passed are dropped.
            for (int i = 0; i < count - 1 && i < 10; i++)
            {
                float d = SqrDistanceToSegment(from, points[i], points[i + 1]);
                if (d < best)
                {
                    best = d;
                    begin = i;
                }
            }

            // The cached path's last point is skipped and `to` is used instead. Example: a path
            // p0..p5 whose nearest segment is p1-p2 gives from, p2, p3, p4, to. A path of fewer
            // than two points gives just from and to.
            for (int i = begin + 1; i < count - 1; i++)
            {
                routeWorld.Add(points[i]);
            }

            routeWorld.Add(to);
            float len = 0f;
            routeAt.Add(0f);
            for (int i = 1; i < routeWorld.Count; i++)
            {
                len += Vector3.Distance(routeWorld[i - 1], routeWorld[i]);
                routeAt.Add(len);
            }

            routeLength = len;
        }

        private static float SqrDistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            // t projects p onto ab, clamped to the segment. A segment shorter than about 0.001 m
            // falls back to its start point.
            float t = len > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / len) : 0f;
            return (p - (a + ab * t)).sqrMagnitude;
        }

        /// <summary>Full near either end of the route, faded out in between.</summary>
        private float RouteAlpha(float at)
        {
            // head is 1 up to fadeHead and reaches 0 at fadeHeadEnd; tail is 0 up to fadeTailStart
            // and 1 from fadeTail on; the larger of the two wins. The 0.001 floor keeps the
            // division finite when a band has no width, as after the push-past-end case.
            float head = 1f - Mathf.Clamp01((at - fadeHead) / Mathf.Max(0.001f, fadeHeadEnd - fadeHead));
            float tail = Mathf.Clamp01((at - fadeTailStart) / Mathf.Max(0.001f, fadeTail - fadeTailStart));
            return Mathf.Max(head, tail);
        }

        /// <summary>Position and direction `d` metres back from the route's end.</summary>
        private Vector3 PointFromEnd(float d, out Vector3 dir)
        {
            // Uses the same downward segment search as DrawRoute. dir is the raw segment vector,
            // which is zero when two points coincide; DrawArrowhead checks for that.
            float at = Mathf.Clamp(routeLength - d, 0f, routeLength);
            int seg = routeWorld.Count - 1;
            while (seg > 1 && routeAt[seg - 1] > at)
            {
                seg--;
            }

            float a0 = routeAt[seg - 1];
            float a1 = routeAt[seg];
            dir = routeWorld[seg] - routeWorld[seg - 1];
            return Vector3.Lerp(routeWorld[seg - 1], routeWorld[seg], Mathf.Clamp01((at - a0) / Mathf.Max(0.0001f, a1 - a0)));
        }

        /// <summary>Draws the current run as a shaded strip under a coloured one, then starts a new run.</summary>
        private void FlushRun(float width)
        {
            // A run of fewer than two points cannot form a strip and is discarded. The shade
            // strip, 8 units wider, is added first so the coloured strip lies over it.
            int count = runScreen.Count;
            if (count >= 2)
            {
                routeLines.Strip(runScreen, runShade, 0, count, width + 8f, runWidth);
                routeLines.Strip(runScreen, runColor, 0, count, width, runWidth);
            }

            runScreen.Clear();
            runColor.Clear();
            runShade.Clear();
            runWidth.Clear();
        }

        /// <summary>One arrowhead at the route's clipped end, pointing the way the route runs.</summary>
        private void DrawArrowhead(Camera cam, float atFromEnd, Color color, float alpha)
        {
            // No head is drawn on a faint end, or on a route shorter than endGap plus one metre.
            // Example: with endGap 0.9, a 1.5 m route gets none.
            if (alpha < 0.05f || routeLength < atFromEnd + 1f)
            {
                return;
            }

            Vector3 tip = PointFromEnd(atFromEnd, out Vector3 dir);
            if (dir.sqrMagnitude < 1e-6f)
            {
                return;
            }

            tip += Vector3.up * RouteLift;
            if (!WorldPicker.ProjectPoint(cam, tip, out Vector2 screen) || !WorldPicker.IsOnScreen(screen, 30f))
            {
                return;
            }

            // The screen direction comes from projecting a point half a metre further along the
            // segment, so the head follows perspective.
            if (!WorldPicker.ProjectPoint(cam, tip + dir.normalized * 0.5f, out Vector2 ahead))
            {
                return;
            }

            Vector2 d = ahead - screen;
            if (d.sqrMagnitude < 1e-4f)
            {
                return;
            }

            Image head = AcquireArrowhead();
            Color col = color;
            col.a = Mathf.Clamp01(alpha * 1.15f);
            head.color = col;
            head.rectTransform.sizeDelta = new Vector2(20f, 20f);
            head.rectTransform.position = new Vector3(screen.x, screen.y, 0f);
            // Rotating by the angle plus 90 degrees turns the image's local downward axis onto d.
            head.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg + 90f);
        }

        private Image AcquireArrowhead()
        {
            if (arrowheadsUsed >= arrowheads.Count)
            {
                Image image = UiKit.NewImage("Arrowhead", layer, GameArt.Chevron, Color.white);
                image.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                arrowheads.Add(image);
            }

            Image arrowhead = arrowheads[arrowheadsUsed++];
            if (!arrowhead.enabled)
            {
                arrowhead.enabled = true;
            }

            return arrowhead;
        }

        /// <summary>
        /// Collects an order target for the edge marks: targets of one kind within ten
        /// metres of each other share a mark with the shortest distance, and at most
        /// six are kept per frame.
        /// </summary>
        private void AddEdgeTarget(Vector3 point, OrderKind kind, float meters)
        {
            for (int i = 0; i < edgeTargets.Count; i++)
            {
                EdgeTarget target = edgeTargets[i];
                if (target.kind != kind)
                {
                    continue;
                }

                // 100 is ten metres squared. Example: two Move destinations 8 m apart, 40 m and 35
                // m away by route, keep one target at 35 m.
                if ((target.point - point).sqrMagnitude <= 100f)
                {
                    if (meters < target.meters)
                    {
                        target.meters = meters;
                        edgeTargets[i] = target;
                    }

                    return;
                }
            }

            // Targets beyond the sixth are dropped.
            if (edgeTargets.Count < 6)
            {
                edgeTargets.Add(new EdgeTarget { point = point, kind = kind, meters = meters });
            }
        }

        /// <summary>
        /// Flushed at the end of the frame. Each target off screen gets a mark where the
        /// ray from the screen centre towards it leaves the inset screen; a point behind
        /// the lens has its ray flipped. The mark then moves just far enough to miss
        /// every panel.
        /// </summary>
        private void DrawEdgeTargets()
        {
            Camera cam = sceneCam;
            if (!cam)
            {
                edgeTargets.Clear();
                return;
            }

            // The insets are given in layer units and scaled here to pixels.
            float s = Mathf.Max(0.0001f, layer.lossyScale.x);
            float left = EdgeInset * s;
            float right = Screen.width - EdgeInset * s;
            float bottom = EdgeInsetBottom * s;
            float top = Screen.height - EdgeInset * s;
            // The centre's y is the middle of the inset box, which sits slightly above the
            // screen's middle because the bottom inset is larger.
            Vector2 centre = new Vector2(Screen.width * 0.5f, (bottom + top) * 0.5f);
            float width = Screen.width;
            float height = Screen.height;
            // Panel rects are in pixels: fixed sizes scaled by the layer, anchored at the
            // top-left, along the top, at the bottom-left, at the bottom centre and at the
            // bottom-right.
            panelRects[0] = new Rect(0f, height - 290f * s, 280f * s, 290f * s);
            panelRects[1] = new Rect(0f, height - 90f * s, 1620f * s, 90f * s);
            panelRects[2] = new Rect(0f, 0f, 290f * s, 275f * s);
            panelRects[3] = new Rect(width * 0.5f - 180f * s, 0f, 360f * s, 125f * s);
            panelRects[4] = new Rect(width - 360f * s, 0f, 360f * s, 185f * s);
            for (int i = 0; i < edgeTargets.Count; i++)
            {
                EdgeTarget target = edgeTargets[i];
                Vector3 view = cam.WorldToScreenPoint(target.point + Vector3.up * RouteLift);
                Vector2 screen = new Vector2(view.x, view.y);
                bool behind = view.z <= 0.1f;
                // Roughly on screen is left to the route itself.
                if (!behind && WorldPicker.IsOnScreen(screen, -12f * s))
                {
                    continue;
                }

                // A point behind the camera projects mirrored through the screen centre, so its
                // ray is reversed to point toward it.
                Vector2 ray = behind ? centre - screen : screen - centre;
                if (ray.sqrMagnitude < 1f)
                {
                    continue; // Square on the lens: no side to cross.
                }

                ray.Normalize();
                float halfX = (right - left) * 0.5f;
                float halfY = (top - bottom) * 0.5f;
                // along is the distance to the nearer side of the inset box. Example at 1920x1080,
                // scale 1: the box spans 40..1880 by 58..1040, the centre is (960, 549) and the
                // halves are 920 and 491. A ray of (0.6, 0.8) gives min(1533, 614) = 614, so the
                // mark lands at about (1328, 1040) on the top edge.
                float along = Mathf.Min(Mathf.Abs(ray.x) > 1e-4f ? halfX / Mathf.Abs(ray.x) : float.MaxValue, Mathf.Abs(ray.y) > 1e-4f ? halfY / Mathf.Abs(ray.y) : float.MaxValue);
                Vector2 spot = ClearOfPanels(centre + ray * along, 26f * s, left, right, bottom, top);
                // The boolean result is not needed here, because only kinds with a look were ever
                // added.
                OrderLook(target.kind, out Color color, out Glyph glyph);
                EdgeMark mark = AcquireEdgeMark();
                mark.root.position = new Vector3(spot.x, spot.y, 0f);
                if (mark.glyph != glyph)
                {
                    mark.glyph = glyph;
                    mark.icon.sprite = UiKit.GlyphSprite(glyph);
                }

                mark.rim.color = color;
                mark.icon.color = color;
                mark.arrow.color = color;
                // Rotating the pivot by the ray's angle plus 90 degrees turns its local downward
                // axis onto the ray, so the arrow placed below the centre swings to the side of
                // the disc that faces the target.
                mark.arrowPivot.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(ray.y, ray.x) * Mathf.Rad2Deg + 90f);
                // The text is rebuilt only when the rounded metres change.
                int m = Mathf.RoundToInt(target.meters);
                if (mark.meters != m)
                {
                    mark.meters = m;
                    mark.distance.text = Loc.Format("TORVONEX_DISTANCE", m);
                }

                mark.distance.color = color;
            }

            // Cleared every frame, so targets are collected afresh on each Draw.
            edgeTargets.Clear();
        }

        /// <summary>
        /// For each panel the mark sits on, moves it to the nearest of the panel's four
        /// sides that stays inside the inset screen.
        /// </summary>
        private Vector2 ClearOfPanels(Vector2 at, float pad, float left, float right, float bottom, float top)
        {
            // Panels are checked in array order, and each move feeds into the next check. Example
            // at 1920x1080, scale 1: a mark at (1880, 100) lies in the bottom-right panel's padded
            // rect; (1880, 211) moves 111 px and (1534, 100) moves 346 px, while the other two
            // candidates fall off screen, so the mark goes to (1880, 211).
            for (int p = 0; p < panelRects.Length; p++)
            {
                Rect r = panelRects[p];
                // Panels whose padded rect does not contain the point are skipped.
                if (at.x < r.xMin - pad || at.x > r.xMax + pad || at.y < r.yMin - pad || at.y > r.yMax + pad)
                {
                    continue;
                }

                Vector2 best = at;
                float bestMove = float.MaxValue;
                // The candidates are the point pushed straight out past each side. Consider
                // rejects any that fall outside the inset screen, and if all four are rejected the
                // point stays where it was.
                Consider(new Vector2(at.x, r.yMax + pad), ref best, ref bestMove, at, left, right, bottom, top);
                Consider(new Vector2(at.x, r.yMin - pad), ref best, ref bestMove, at, left, right, bottom, top);
                Consider(new Vector2(r.xMax + pad, at.y), ref best, ref bestMove, at, left, right, bottom, top);
                Consider(new Vector2(r.xMin - pad, at.y), ref best, ref bestMove, at, left, right, bottom, top);
                at = best;
            }

            return at;
        }

        /// <summary>
        /// Keeps the candidate with the smallest squared move, as long as it lies inside the inset
        /// box, edges included.
        /// </summary>
        private static void Consider(Vector2 p, ref Vector2 best, ref float bestMove, Vector2 from, float left, float right, float bottom, float top)
        {
            if (p.x < left || p.x > right || p.y < bottom || p.y > top)
            {
                return;
            }

            float move = (p - from).sqrMagnitude;
            if (move < bestMove)
            {
                bestMove = move;
                best = p;
            }
        }

        /// <summary>
        /// Disc, rim, arrow and digits: the mark pools, and its glyph and text are only
        /// rewritten when the kind or the rounded metres change.
        /// </summary>
        private EdgeMark AcquireEdgeMark()
        {
            if (edgeMarksUsed >= edgeMarks.Count)
            {
                EdgeMark mark = new EdgeMark();
                mark.root = UiKit.NewRect("EdgeMark", layer);
                mark.root.sizeDelta = new Vector2(36f, 36f);
                // Children are created back to front, so each renders over the ones before it:
                // plate, rim, icon, then the arrow shade and the arrow under the pivot, then the
                // distance text.
                mark.plate = UiKit.NewImage("Plate", mark.root, UiKit.Circle, new Color(0.03f, 0.04f, 0.06f, 0.82f));
                UiKit.Stretch(mark.plate.rectTransform, 0f, 0f, 0f, 0f);
                mark.rim = UiKit.NewImage("Rim", mark.root, UiKit.Ring, Color.white);
                UiKit.Stretch(mark.rim.rectTransform, 0f, 0f, 0f, 0f);
                mark.icon = UiKit.NewImage("Icon", mark.root, UiKit.White, Color.white);
                mark.icon.preserveAspect = true;
                UiKit.Place(mark.icon.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(22f, 22f));
                mark.arrowPivot = UiKit.NewRect("ArrowPivot", mark.root);
                UiKit.Place(mark.arrowPivot, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
                mark.arrowShade = UiKit.NewImage("ArrowShade", mark.arrowPivot, UiKit.Marker, new Color(0f, 0f, 0f, 0.75f));
                UiKit.Place(mark.arrowShade.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -27f), new Vector2(22f, 17f));
                mark.arrow = UiKit.NewImage("Arrow", mark.arrowPivot, UiKit.Marker, Color.white);
                UiKit.Place(mark.arrow.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -26f), new Vector2(17f, 12f));
                mark.distance = UiKit.NewText("Distance", mark.root, string.Empty, 16f, Color.white, TextAlignmentOptions.Center);
                mark.distance.enableWordWrapping = false;
                mark.distance.text = string.Empty;
                UiKit.Place(mark.distance.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(0f, -2f), new Vector2(100f, 20f));
                mark.distance.outlineWidth = 0.25f;
                mark.distance.outlineColor = new Color32(0, 0, 0, 230);
                edgeMarks.Add(mark);
            }

            EdgeMark pick = edgeMarks[edgeMarksUsed++];
            if (!pick.root.gameObject.activeSelf)
            {
                pick.root.gameObject.SetActive(true);
            }

            return pick;
        }

        /// <summary>
        /// Damage numbers: rising, fading, pooled. Expired ones are removed from the
        /// shared list.
        /// </summary>
        private void DrawPopups()
        {
            float now = Time.unscaledTime;
            List<Feedback.PopupText> popups = Feedback.Popups;
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = popups.Count - 1; i >= 0; i--)
            {
                Feedback.PopupText popup = popups[i];
                float age = now - popup.born;
                if (age > 1.1f)
                {
                    popups.RemoveAt(i);
                    continue;
                }

                // The number rises at 2.2 m per second, starting 1.2 m above where it was spawned.
                if (!WorldPicker.Project(popup.position + Vector3.up * (1.2f + age * 2.2f), RouteLift, out Vector2 screen, out _))
                {
                    continue; // Behind the lens: the number is hidden, not dropped.
                }

                if (popupsUsed >= popupTexts.Count)
                {
                    TextMeshProUGUI made = UiKit.NewText("Popup", layer, string.Empty, 24f, Color.white, TextAlignmentOptions.Center);
                    made.rectTransform.sizeDelta = new Vector2(200f, 34f);
                    popupTexts.Add(made);
                }

                TextMeshProUGUI text = popupTexts[popupsUsed++];
                text.enabled = true;
                if (text.text != popup.text)
                {
                    text.text = popup.text;
                }

                Color color = popup.color;
                // Alpha is 1.5 - 1.3 × age, clamped: full until about 0.38 s, about 0.07 when the
                // number is removed at 1.1 s.
                color.a = Mathf.Clamp01(1.5f - age * 1.3f);
                text.color = color;
                text.rectTransform.position = new Vector3(screen.x, screen.y, 0f);
            }
        }

        /// <summary>
        /// One badge at the cursor: what a click would do, said once, where you are
        /// looking. Created once and reused.
        /// </summary>
        private void EnsureBadge()
        {
            if (badge)
            {
                return;
            }

            badge = UiKit.NewRect("CursorBadge", layer);
            // Anchored at the layer's lower-left corner with a top-left pivot, so setting position
            // places the badge's top-left corner in pixels.
            badge.anchorMin = badge.anchorMax = Vector2.zero;
            badge.pivot = new Vector2(0f, 1f);
            badge.sizeDelta = new Vector2(80f, 32f);
            badgePlate = badge.gameObject.AddComponent<Image>();
            UiKit.StyleOutline(badgePlate, 8f);
            badgePlate.color = new Color(0.03f, 0.04f, 0.06f, 0.84f);
            badgePlate.raycastTarget = false;
            badgeGlyph = UiKit.NewImage("Glyph", badge, UiKit.White, Color.white);
            badgeGlyph.preserveAspect = true;
            UiKit.Place(badgeGlyph.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(7f, 0f), new Vector2(22f, 22f));
            badgeLabel = UiKit.NewText("Label", badge, string.Empty, 18f, UiKit.Text, TextAlignmentOptions.Left);
            UiKit.Place(badgeLabel.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(36f, 0f), new Vector2(600f, 28f));
            badge.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows the badge beside the mouse while the cursor has an order to show,
        /// flipped to the left near the screen's right edge.
        /// </summary>
        private void DrawCursorBadge(OrderController.CursorInfo cursor)
        {
            if (!cursor.Show)
            {
                if (badge && badge.gameObject.activeSelf)
                {
                    badge.gameObject.SetActive(false);
                }

                return;
            }

            EnsureBadge();
            if (!badge.gameObject.activeSelf)
            {
                badge.gameObject.SetActive(true);
            }

            Sprite sprite = UiKit.GlyphSprite(cursor.Glyph);
            if (badgeGlyph.sprite != sprite)
            {
                badgeGlyph.sprite = sprite;
            }

            badgeGlyph.color = cursor.Color;
            string label = cursor.Label ?? string.Empty;
            if (!string.Equals(label, badgeShownLabel, StringComparison.Ordinal))
            {
                badgeShownLabel = label;
                badgeLabel.text = label;
                // Measured against the label rect's 600-unit limit. The 36 covers the glyph and
                // its left margin, and the 12 is the right margin.
                float textWide = label.Length > 0 ? badgeLabel.GetPreferredValues(label, 600f, 0f).x : 0f;
                badgeWidth = 36f + textWide + 12f;
                badge.sizeDelta = new Vector2(badgeWidth, 32f);
            }

            Vector2 mouse = ClientInput.Mouse;
            float scale = Mathf.Max(0.0001f, layer.lossyScale.x);
            // Example at scale 1 on a 1920-pixel screen with a 148-unit badge: a mouse at x 1800
            // gives 1820, whose right edge at 1968 passes 1916, so x becomes 1800 - 8 - 148 =
            // 1644, left of the cursor.
            float x = mouse.x + 20f;
            if (x + badgeWidth * scale > Screen.width - 4f)
            {
                x = mouse.x - 8f - badgeWidth * scale;
            }

            badge.position = new Vector3(x, mouse.y - 24f, 0f);
        }

        /// <summary>
        /// Rings go in order: selected heroes, drag previews, the hovered enemy, then the hovered
        /// hero. Each ring takes two arc images, and each selected hero also takes two marker
        /// images.
        /// </summary>
        private void DrawRings(Selection selection, IReadOnlyList<Hero> heroes)
        {
            IReadOnlyList<Hero> chosen = selection.Heroes;
            for (int i = 0; i < chosen.Count; i++)
            {
                DrawArc(chosen[i].Body, new Color(0.45f, 1f, 0.5f, 0.95f), 1.2f);
                DrawMarker(chosen[i].Body);
            }

            if (DragRect.HasValue && heroes != null)
            {
                boxPreview.Clear();
                WorldPicker.HeroesInRect(DragRect.Value, heroes, boxPreview);
                for (int i = 0; i < boxPreview.Count; i++)
                {
                    // Heroes already selected have their green ring, so they get no preview ring.
                    if (!selection.Contains(boxPreview[i]))
                    {
                        DrawArc(boxPreview[i].Body, new Color(0.8f, 1f, 0.88f, 0.85f), 1.2f);
                    }
                }
            }

            if (HoveredEnemy)
            {
                DrawArc(HoveredEnemy, new Color(1f, 0.35f, 0.30f, 0.9f), 1.2f);
            }

            if (HoveredHero != null && !selection.Contains(HoveredHero))
            {
                DrawArc(HoveredHero.Body, new Color(1f, 1f, 1f, 0.7f), 1.2f);
            }
        }

        /// <summary>A ground ellipse under the body, over a dark shadow one.</summary>
        private void DrawArc(CharacterBody body, Color color, float scale)
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }

            Vector3 pos = body.footPosition;
            float radius = Mathf.Max(0.8f, body.radius) * scale;
            // The radius is at least 0.8 m times scale; Project also returns its size in pixels
            // for the on-screen test.
            if (!WorldPicker.Project(pos, radius, out Vector2 screen, out float screenRadius))
            {
                return;
            }

            if (!WorldPicker.IsOnScreen(screen, screenRadius))
            {
                return;
            }

            // The camera's own pitch, so the ellipse rests on the ground at any angle.
            float pitch = CurrentPitch() * Mathf.Deg2Rad;
            float unitsPerPixel = 1f / Mathf.Max(0.0001f, layer.lossyScale.x);
            // The ring is at least 14 units wide, and its height is the width times sin(pitch),
            // clamped to 0.35..1. Example: pitch 60 gives 0.87, so a 50-unit ring is 43 high;
            // pitch 10 gives 0.17, which is clamped to 0.35.
            float width = Mathf.Max(14f, screenRadius * 2f) * unitsPerPixel;
            float height = width * Mathf.Clamp(Mathf.Sin(pitch), 0.35f, 1f);
            // The shadow is always taken before its band, so it sits earlier in the arc pool and
            // renders under it. It is 3 units larger and 1 pixel lower.
            Image shadow = AcquireArc();
            shadow.color = new Color(0f, 0f, 0f, 0.55f * color.a);
            shadow.rectTransform.sizeDelta = new Vector2(width + 3f, height + 3f);
            shadow.rectTransform.position = new Vector3(screen.x, screen.y - 1f, 0f);
            Image band = AcquireArc();
            band.color = color;
            band.rectTransform.sizeDelta = new Vector2(width, height);
            band.rectTransform.position = new Vector3(screen.x, screen.y, 0f);
        }

        private void DrawMarker(CharacterBody body)
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive || !RtsCamera.Instance || !RtsCamera.Instance.SceneCam)
            {
                return;
            }

            // Same height rule as the health plate in DrawBars, so the marker sits 14 units above
            // the point where a hero's plate is placed.
            Vector3 head = body.corePosition + Vector3.up * (Mathf.Max(1.2f, body.radius * 1.8f) + 0.6f);
            if (!WorldPicker.ProjectPoint(RtsCamera.Instance.SceneCam, head, out Vector2 screen) || !WorldPicker.IsOnScreen(screen, EdgeInset))
            {
                return;
            }

            float pixelsPerUnit = Mathf.Max(0.0001f, layer.lossyScale.x);
            Vector3 at = new Vector3(screen.x, screen.y + 14f * pixelsPerUnit, 0f);
            Image shade = AcquireMarker();
            shade.color = new Color(0f, 0f, 0f, 0.7f);
            shade.rectTransform.sizeDelta = new Vector2(17f, 13f);
            shade.rectTransform.position = at;
            Image mark = AcquireMarker();
            mark.color = new Color(0.55f, 1f, 0.6f, 1f);
            mark.rectTransform.sizeDelta = new Vector2(13f, 10f);
            mark.rectTransform.position = at;
        }

        /// <summary>
        /// A person glyph over every living hero the camera sees as hidden behind the
        /// ground, brighter for selected ones.
        /// </summary>
        private void DrawGhosts(RtsCamera camera, Selection selection, IReadOnlyList<Hero> heroes)
        {
            if (heroes == null)
            {
                return;
            }

            Camera cam = camera.SceneCam;
            float ppu = Mathf.Max(0.0001f, layer.lossyScale.x);
            for (int i = 0; i < heroes.Count; i++)
            {
                Hero hero = heroes[i];
                CharacterBody body = hero != null ? hero.Body : null;
                // Only living heroes that IsBehindGround reports get a ghost.
                if (!body || !hero.IsAlive || !camera.IsBehindGround(hero))
                {
                    continue;
                }

                if (!WorldPicker.ProjectPoint(cam, body.corePosition, out Vector2 screen) || !WorldPicker.IsOnScreen(screen, EdgeInset))
                {
                    continue;
                }

                if (ghostsUsed >= ghosts.Count)
                {
                    Image fresh = UiKit.NewImage("Ghost", layer, UiKit.GlyphSprite(Glyph.Person), Color.white);
                    fresh.preserveAspect = true;
                    ghosts.Add(fresh);
                }

                Image ghost = ghosts[ghostsUsed++];
                if (!ghost.enabled)
                {
                    ghost.enabled = true;
                }

                bool selected = selection.Contains(hero);
                ghost.color = selected ? new Color(0.5f, 1f, 0.55f, 0.75f) : new Color(0.55f, 0.85f, 1f, 0.6f);
                ghost.rectTransform.sizeDelta = new Vector2(26f, 26f);
                ghost.rectTransform.position = new Vector3(screen.x, screen.y + 2f * ppu, 0f);
            }
        }

        private Image AcquireArc()
        {
            if (arcsUsed >= arcs.Count)
            {
                arcs.Add(UiKit.NewImage("Arc", layer, UiKit.Arc, Color.white));
            }

            Image image = arcs[arcsUsed++];
            if (!image.enabled)
            {
                image.enabled = true;
            }

            return image;
        }

        private Image AcquireMarker()
        {
            if (markersUsed >= markers.Count)
            {
                markers.Add(UiKit.NewImage("Marker", layer, UiKit.Marker, Color.white));
            }

            Image image = markers[markersUsed++];
            if (!image.enabled)
            {
                image.enabled = true;
            }

            return image;
        }

        private Image AcquireRing()
        {
            if (ringsUsed >= rings.Count)
            {
                rings.Add(UiKit.NewImage("Ring", layer, UiKit.Ring, Color.white));
            }

            Image pick = rings[ringsUsed++];
            if (!pick.enabled)
            {
                pick.enabled = true;
            }

            return pick;
        }

        /// <summary>
        /// Health plates over heroes, allies and hostile bodies within a zoom-scaled
        /// horizon: health, shield and barrier fills, a loss trail and segment ticks.
        /// Plain enemies at full health show no plate unless hovered.
        /// </summary>
        private void DrawBars(RtsCamera camera, Selection selection)
        {
            Camera cam = camera.SceneCam;
            Vector3 eye = cam.transform.position;
            // Example: a camera distance of 40 gives max(70, 96) = 96 m.
            float horizon = Mathf.Max(70f, camera.Distance * 2.4f);
            float horizonSq = horizon * horizon;
            ReadOnlyCollection<CharacterBody> alive = CharacterBody.readOnlyInstancesList;
            float now = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;
            for (int i = 0; i < alive.Count; i++)
            {
                CharacterBody body = alive[i];
                if (!body)
                {
                    continue;
                }

                HealthComponent health = body.healthComponent;
                TeamComponent team = body.teamComponent;
                if (!health || !health.alive || !team)
                {
                    continue;
                }

                TeamIndex index = team.teamIndex;
                bool ours = index == TeamIndex.Player;
                if (!ours && !WorldPicker.IsHostileToPlayer(index))
                {
                    continue;
                }

                Vector3 core = body.corePosition;
                if ((eye - core).sqrMagnitude > horizonSq)
                {
                    continue;
                }

                Hero hero = ours ? HeroMarker.Of(body) : null;
                bool boss = body.isChampion || body.isBoss;
                // All fills share one scale, full health plus full shield, so health and shield
                // together never exceed the bar. Example: 300 health and 100 shield give a pool of
                // 400; at 150 health and 100 shield, health fills 0..0.375 and shield fills
                // 0.375..0.625.
                float pool = Mathf.Max(1f, health.fullHealth + health.fullShield);
                float health01 = Mathf.Clamp01(health.health / pool);
                float shield01 = Mathf.Clamp01(health.shield / pool);
                float barrier01 = Mathf.Clamp01(health.barrier / pool);
                // Within half a point of full counts as whole.
                bool whole = health.health >= health.fullHealth - 0.5f && health.shield >= health.fullShield - 0.5f;
                // Plain enemies show a plate only once they are hurt or hovered; elites and bosses
                // always show one.
                if (!ours && !boss && !body.isElite && whole && body != HoveredEnemy)
                {
                    continue;
                }

                float radius = body.radius;
                Vector3 above = core + Vector3.up * (Mathf.Max(1.2f, radius * 1.8f) + 0.6f);
                if (!WorldPicker.ProjectPoint(cam, above, out Vector2 screen) || !WorldPicker.IsOnScreen(screen, EdgeInset))
                {
                    continue;
                }

                // Example: a plain enemy of radius 1 gets 40 + 10 = 50 units; from radius 2.4 up
                // the width stays capped at 64.
                float width = hero != null ? 80f : boss ? 128f : 40f + Mathf.Min(24f, radius * 10f);
                float height = hero != null ? 10f : boss ? 11f : 6f;
                Bar pane = AcquireBar();
                if (pane.width != width || pane.height != height)
                {
                    pane.width = width;
                    pane.height = height;
                    pane.root.sizeDelta = new Vector2(width, height);
                    pane.segments = -1f; // Every pitch is derived from the width.
                }

                // The position is only rewritten when it moved.
                if (pane.position != screen)
                {
                    pane.position = screen;
                    pane.root.position = new Vector3(screen.x, screen.y, 0f);
                }

                // The loss trail is its own value: it jumps up with the real total and
                // drains down toward it after a short hold.
                float total01 = health01 + shield01;
                // A new trail starts at the current total, so a body that is first seen already
                // hurt shows no trail.
                if (!trails.TryGetValue(body, out Trail trail))
                {
                    trail = new Trail { value = total01 };
                    trails[body] = trail;
                }

                trail.seen = now;
                if (total01 >= trail.value)
                {
                    trail.value = total01; // Raised totals catch up instantly.
                }
                else if (now >= trail.holdUntil)
                {
                    // Drains at 0.9 of the bar per second once any hold has ended.
                    trail.value = Mathf.MoveTowards(trail.value, total01, dt * 0.9f);
                }

                // A new hold starts only if the last one ended more than half a second ago, so
                // steady damage keeps draining instead of pausing again. Example: a drop from 0.8
                // to 0.5 holds for 0.4 s, then drains the 0.3 gap in about a third of a second.
                if (total01 < trail.value - 0.001f && trail.holdUntil < now - 0.5f)
                {
                    trail.holdUntil = now + 0.4f; // A fresh loss holds before it drains.
                }

                // Shown only while the trail stands above the total; 0 hides it.
                float trail01 = trail.value > total01 + 0.003f ? trail.value : 0f;

                // A hero's colour says how it is doing, pulsing when low. Allies, bosses,
                // elites and plain enemies each read in their own colour.
                Color healthColor;
                if (hero != null)
                {
                    float ratio = health.fullHealth > 0f ? health.health / health.fullHealth : 1f;
                    // Example: a ratio of 0.375 lies halfway between 0.25 and 0.5, giving the
                    // colour halfway from HeroMid to HeroHigh.
                    healthColor = ratio > 0.5f ? HeroHigh : ratio > 0.25f ? Color.Lerp(HeroMid, HeroHigh, (ratio - 0.25f) / 0.25f) : Color.Lerp(HeroLow, HeroMid, ratio / 0.25f);
                    if (ratio <= 0.25f)
                    {
                        // The factor swings between 0.56 and 1 roughly every 0.7 s. The
                        // multiplication also scales alpha, which is reset to 1 below.
                        healthColor *= 0.78f + 0.22f * Mathf.Sin(now * 9f);
                    }

                    healthColor.a = 1f;
                }
                else
                {
                    healthColor = ours ? AllyColor : boss ? BossColor : body.isElite ? EliteColor : EnemyColor;
                }

                if (pane.healthColor != healthColor)
                {
                    pane.healthColor = healthColor;
                    pane.health.color = healthColor;
                }

                Color frameColor = boss ? FrameBoss : FrameDark;
                if (pane.frameColor != frameColor)
                {
                    pane.frameColor = frameColor;
                    pane.frame.color = frameColor;
                }

                if (Mathf.Abs(pane.health01 - health01) > 0.002f || Mathf.Abs(pane.shield01 - shield01) > 0.002f)
                {
                    pane.health01 = health01;
                    pane.shield01 = shield01;
                    // Health fills from the left, shield follows straight after it, and the gloss
                    // covers both across the top 45% of the height.
                    SetFill(pane.health.rectTransform, 0f, health01);
                    bool fillHealth = health01 > 0.001f;
                    if (pane.health.enabled != fillHealth)
                    {
                        pane.health.enabled = fillHealth;
                    }

                    SetFill(pane.shield.rectTransform, health01, Mathf.Min(1f, health01 + shield01));
                    bool fillShield = shield01 > 0.001f;
                    if (pane.shield.enabled != fillShield)
                    {
                        pane.shield.enabled = fillShield;
                    }

                    SetFill(pane.gloss.rectTransform, 0f, Mathf.Min(1f, health01 + shield01), 0.45f);
                    bool fillGloss = health01 + shield01 > 0.001f;
                    if (pane.gloss.enabled != fillGloss)
                    {
                        pane.gloss.enabled = fillGloss;
                    }
                }

                if (Mathf.Abs(pane.trail01 - trail01) > 0.002f)
                {
                    pane.trail01 = trail01;
                    bool fillTrail = trail01 > 0f;
                    if (pane.trail.enabled != fillTrail)
                    {
                        pane.trail.enabled = fillTrail;
                    }

                    if (fillTrail)
                    {
                        // The trail fills from 0 behind health and shield, so only the part above
                        // the current total shows.
                        SetFill(pane.trail.rectTransform, 0f, Mathf.Min(1f, trail01));
                    }
                }

                bool fillBarrier = barrier01 > 0.001f;
                if (pane.barrier.enabled != fillBarrier)
                {
                    pane.barrier.enabled = fillBarrier;
                }

                if (fillBarrier && Mathf.Abs(pane.barrier01 - barrier01) > 0.002f)
                {
                    pane.barrier01 = barrier01;
                    // The barrier overlays the top 40% of the height from the left.
                    SetFill(pane.barrier.rectTransform, 0f, barrier01, 0.4f);
                }

                // Ticks for heroes and bosses: the smallest step that leaves no segment
                // thinner than six pixels.
                float segments = 0f;
                if (hero != null || boss)
                {
                    float step = SegmentSteps[SegmentSteps.Length - 1];
                    // Example: a hero plate is 80 wide, allowing 13.3 segments, so a pool of 400
                    // takes step 100 and shows 4. A boss plate of 128 allows 21.3, so a pool of
                    // 5000 skips 100 (50 segments) and takes 250 (20). Pools too large for every
                    // step use the last one.
                    for (int s = 0; s < SegmentSteps.Length; s++)
                    {
                        if (pool / SegmentSteps[s] <= width / 6f)
                        {
                            step = SegmentSteps[s];
                            break;
                        }
                    }

                    segments = pool / step;
                    // Under 1.5 segments the bar would show at most one inner seam, so no ticks
                    // are drawn.
                    if (segments < 1.5f)
                    {
                        segments = 0f;
                    }
                }

                if (Mathf.Abs(pane.segments - segments) > 0.01f)
                {
                    pane.segments = segments;
                    bool showTicks = segments > 0f;
                    if (pane.ticks.enabled != showTicks)
                    {
                        pane.ticks.enabled = showTicks;
                    }

                    if (showTicks)
                    {
                        // A uvRect this wide repeats the tick texture once per segment, putting a
                        // seam at the right end of each one.
                        pane.ticks.uvRect = new Rect(0f, 0f, segments, 1f);
                    }
                }
            }

            // Trails whose body is gone or that were not seen for a while are dropped.
            if (now >= trailsCleanAt)
            {
                // Runs at most every three seconds.
                trailsCleanAt = now + 3f;
                trailsGone.Clear();
                foreach (KeyValuePair<CharacterBody, Trail> entry in trails)
                {
                    if (!entry.Key || now - entry.Value.seen > 2f)
                    {
                        trailsGone.Add(entry.Key);
                    }
                }

                for (int i = 0; i < trailsGone.Count; i++)
                {
                    trails.Remove(trailsGone[i]);
                }
            }
        }

        /// <summary>
        /// When top is above 0, the fill is limited to that fraction at the top of the height. Max
        /// keeps anchorMax from falling below anchorMin when to is less than from, and zero offsets
        /// make the fill match its anchor box exactly.
        /// </summary>
        private static void SetFill(RectTransform rt, float from, float to, float top = 0f)
        {
            rt.anchorMin = new Vector2(from, top > 0f ? 1f - top : 0f);
            rt.anchorMax = new Vector2(Mathf.Max(from, to), 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private Image BarFill(string name, Transform parent, Color color, float cut)
        {
            Image image = UiKit.NewImage(name, parent, UiKit.Shape(cut), color);
            image.type = Image.Type.Sliced;
            image.raycastTarget = false;
            return image;
        }

        private Bar AcquireBar()
        {
            if (barsUsed >= bars.Count)
            {
                // Children are created back to front, so later ones render on top: back, trail,
                // health, shield, ticks, gloss, then barrier. The frame is the root's own image,
                // behind them all.
                float cut = UiKit.InnerCut(3f, 1.5f);
                Bar bar = new Bar();
                bar.root = UiKit.NewRect("Bar", layer);
                bar.frame = bar.root.gameObject.AddComponent<Image>();
                UiKit.StyleOutline(bar.frame, 3f);
                bar.frame.color = FrameDark;
                bar.frame.raycastTarget = false;
                RectTransform inner = UiKit.NewRect("Inner", bar.root);
                // The inner rect is inset 1.5 units on each side, leaving the frame's outline
                // visible around the fills.
                UiKit.Stretch(inner, 1.5f, 1.5f, 1.5f, 1.5f);
                bar.back = BarFill("Back", inner, new Color(0.09f, 0.10f, 0.12f, 0.95f), cut);
                UiKit.Stretch(bar.back.rectTransform, 0f, 0f, 0f, 0f);
                bar.trail = BarFill("Trail", inner, TrailColor, cut);
                bar.health = BarFill("Health", inner, HeroHigh, cut);
                bar.shield = BarFill("Shield", inner, ShieldColor, cut);
                bar.ticks = UiKit.NewRawImage("Ticks", inner, TickTexture, Color.white);
                bar.ticks.raycastTarget = false;
                UiKit.Stretch(bar.ticks.rectTransform, 0f, 0f, 0f, 0f);
                bar.ticks.enabled = false;
                bar.gloss = BarFill("Gloss", inner, new Color(1f, 1f, 1f, 0.16f), cut);
                SetFill(bar.gloss.rectTransform, 0f, 1f, 0.45f);
                bar.barrier = BarFill("Barrier", inner, BarrierColor, cut);
                bar.trail.enabled = false;
                bar.shield.enabled = false;
                bar.barrier.enabled = false;
                bars.Add(bar);
            }

            Bar pick = bars[barsUsed++];
            if (!pick.root.gameObject.activeSelf)
            {
                pick.root.gameObject.SetActive(true);
            }

            return pick;
        }

        private void DrawDragRect()
        {
            if (!DragRect.HasValue)
            {
                if (dragBox.enabled)
                {
                    dragBox.enabled = false;
                }

                SetDragChildren(false);
                return;
            }

            Rect r = DragRect.Value;
            dragBox.enabled = true;
            SetDragChildren(true);
            // Anchored at the lower-left corner with a zero pivot, so position sets the box's
            // lower-left corner in pixels.
            dragBox.rectTransform.anchorMin = dragBox.rectTransform.anchorMax = Vector2.zero;
            dragBox.rectTransform.pivot = Vector2.zero;
            dragBox.rectTransform.position = new Vector3(r.xMin, r.yMin, 0f);
            dragBox.rectTransform.sizeDelta = new Vector2(r.width, r.height);
            float scale = layer.lossyScale.x;
            // The size in layer units is the pixel size divided by the scale; when the scale is
            // near zero, the unscaled size set above is kept instead.
            if (scale > 0.0001f)
            {
                dragBox.rectTransform.sizeDelta = new Vector2(r.width / scale, r.height / scale);
            }
        }

        private void SetDragChildren(bool on)
        {
            Transform box = dragBox.transform;
            for (int i = 0; i < box.childCount; i++)
            {
                box.GetChild(i).gameObject.SetActive(on);
            }
        }

        /// <summary>
        /// Each state is written only when it differs, and only for items past this frame's
        /// counters.
        /// </summary>
        private void HideUnused()
        {
            for (int i = barsUsed; i < bars.Count; i++)
            {
                if (bars[i].root.gameObject.activeSelf)
                {
                    bars[i].root.gameObject.SetActive(false);
                }
            }

            for (int i = ringsUsed; i < rings.Count; i++)
            {
                if (rings[i].enabled)
                {
                    rings[i].enabled = false;
                }
            }

            for (int i = arcsUsed; i < arcs.Count; i++)
            {
                if (arcs[i].enabled)
                {
                    arcs[i].enabled = false;
                }
            }

            for (int i = markersUsed; i < markers.Count; i++)
            {
                if (markers[i].enabled)
                {
                    markers[i].enabled = false;
                }
            }

            for (int i = ghostsUsed; i < ghosts.Count; i++)
            {
                if (ghosts[i].enabled)
                {
                    ghosts[i].enabled = false;
                }
            }

            for (int i = arrowheadsUsed; i < arrowheads.Count; i++)
            {
                if (arrowheads[i].enabled)
                {
                    arrowheads[i].enabled = false;
                }
            }

            for (int i = edgeMarksUsed; i < edgeMarks.Count; i++)
            {
                if (edgeMarks[i].root.gameObject.activeSelf)
                {
                    edgeMarks[i].root.gameObject.SetActive(false);
                }
            }

            for (int i = tagsUsed; i < tags.Count; i++)
            {
                if (tags[i].text.enabled)
                {
                    tags[i].text.enabled = false;
                }
            }

            for (int i = popupsUsed; i < popupTexts.Count; i++)
            {
                if (popupTexts[i].enabled)
                {
                    popupTexts[i].enabled = false;
                }
            }
        }

        /// <summary>
        /// Hero colour stops: HeroHigh above half health, blending toward HeroMid down to a
        /// quarter, and toward HeroLow below that.
        /// </summary>
        private static readonly Color HeroHigh = new Color(0.38f, 0.93f, 0.47f);

        private static readonly Color HeroMid = new Color(1f, 0.78f, 0.25f);

        private static readonly Color HeroLow = new Color(0.97f, 0.28f, 0.24f);

        private static readonly Color AllyColor = new Color(0.42f, 0.86f, 0.80f);

        private static readonly Color EnemyColor = new Color(0.93f, 0.26f, 0.24f);

        private static readonly Color EliteColor = new Color(1f, 0.58f, 0.18f);

        private static readonly Color BossColor = new Color(0.90f, 0.18f, 0.36f);

        private static readonly Color ShieldColor = new Color(0.38f, 0.68f, 1f);

        private static readonly Color BarrierColor = new Color(1f, 0.9f, 0.5f, 0.95f);

        /// <summary>
        /// One tone for every trail, whatever bar happens to be in front of it.
        /// </summary>
        private static readonly Color TrailColor = new Color(1f, 0.93f, 0.80f, 0.85f);

        /// <summary>
        /// Boss plates use FrameBoss; every other plate uses FrameDark.
        /// </summary>
        private static readonly Color FrameDark = new Color(0.01f, 0.015f, 0.02f, 0.92f);

        private static readonly Color FrameBoss = new Color(0.95f, 0.72f, 0.3f, 0.95f);
    }
}
