/*
 * Builds the bottom-left minimap panel and keeps it in step with the camera and the live game
 * objects. The constructor makes a framed, masked clip area holding the map image, a mark layer, a
 * view box and a stage-name label, and registers a UI hit test that Destroy removes again. Tick
 * moves the view box on every frame, and only when the camera's inputs have changed. Every 0.15
 * unscaled seconds it redraws interactable marks and unit dots from pooled images. OnMapChanged
 * swaps the texture and stage name and resets the view-box cache, and ScreenToWorld turns minimap
 * clicks back into world points.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.UI;
using TorvoNex.Army;
using TorvoNex.Client;
using RoR2;

namespace TorvoNex.UI
{
    /// <summary>
    /// Bottom-left map: terrain image, the camera's view box, interactable marks
    /// and coloured unit dots. Rebuilt on each refresh from the live instance lists.
    /// </summary>
    internal sealed class Minimap
    {
        /// <summary>
        /// View-box styling: edges at half alpha, corners fully opaque, and a 0.07-alpha white fill
        /// so the covered area reads faintly lighter.
        /// </summary>
        private static readonly Color ViewEdge = new Color(1f, 1f, 1f, 0.50f);
        private static readonly Color ViewCorner = new Color(1f, 1f, 1f, 1f);
        private static readonly Color ViewTint = new Color(1f, 1f, 1f, 0.07f);
        private static readonly Color MapBack = new Color(0.020f, 0.020f, 0.030f, 0.72f);

        /// <summary>
        /// Mark colours are picked per InteractKind in RefreshMarks; the Dot colours are picked per
        /// team in RefreshDots.
        /// </summary>
        private static readonly Color MarkChest = new Color32(235, 232, 122, 255);
        private static readonly Color MarkChestPoor = Theme.TextMuted;
        private static readonly Color MarkShop = Theme.Damage;
        private static readonly Color MarkLunar = new Color32(184, 196, 255, 255);
        private static readonly Color MarkShrine = new Color32(237, 127, 205, 255);
        private static readonly Color MarkDrone = Theme.Utility;
        private static readonly Color MarkPrinter = Theme.TextSub;
        private static readonly Color MarkPortal = new Color32(172, 104, 248, 255);
        private static readonly Color MarkTeleporter = new Color32(231, 84, 58, 255);
        private static readonly Color DotHero = new Color32(125, 224, 66, 255);
        private static readonly Color DotAlly = Theme.Utility;
        private static readonly Color DotEnemy = new Color32(231, 84, 58, 255);
        private static readonly Color DotBoss = new Color32(255, 128, 0, 255);

        // The terrain fills the box's rect; the border, tint and view lines are
        // children in a masked Clip rect tracking its rect, so everything that
        // reaches the edge is cut off at the frame's inner lip.
        private const float FrameInset = 4f;
        private readonly RectTransform root;
        private readonly RectTransform mapRect;
        private readonly RawImage map;
        private readonly RectTransform viewBox;
        private readonly TMPro.TextMeshProUGUI nameText;
        private readonly RectTransform markLayer;
        /// <summary>
        /// Counts down in unscaled seconds; when it reaches zero or below, the dots and marks are
        /// redrawn and it is set back to 0.15.
        /// </summary>
        private float refreshTimer;
        /// <summary>
        /// Image pools that grow on demand and never shrink; the capacities are only starting
        /// sizes.
        /// </summary>
        private readonly List<Image> dots = new List<Image>(128);
        private readonly List<Image> selectionRings = new List<Image>(16);
        private readonly List<Image> marks = new List<Image>(64);
        /// <summary>
        /// How many pool entries the current refresh has handed out; HideUnused disables every
        /// entry from this index on.
        /// </summary>
        private int dotsUsed;
        private int ringsUsed;
        private int marksUsed;

        // View-box inputs carried across ticks so the box update is skipped
        // when nothing it derives from has changed.
        private Vector3 boxFocus = new Vector3(float.NaN, 0, 0);
        /// <summary>
        /// NaN compares unequal to everything, so the first PlaceViewBox call always misses the
        /// cache and places the box.
        /// </summary>
        private float boxDistance = float.NaN, boxYaw = float.NaN, boxPitch = float.NaN;

        internal Minimap(Transform parent)
        {
            // The root is 8 px larger than the setting because every inner layer is inset 4 px per
            // side; a size of 200 gives a 208 px frame with a 200 px map.
            root = UiKit.Sliced("Minimap", parent, HudArt.ClusterFrame, Theme.ClusterFrame).rectTransform;
            float size = Settings.MinimapSize.Value;
            // Anchored at the parent's bottom-left corner and offset by the theme margin.
            UiKit.Place(root, new Vector2(0, 0), new Vector2(0, 0), new Vector2(Theme.Margin, Theme.Margin),
                new Vector2(size + 8f, size + 8f));

            RectTransform back = UiKit.Sliced("Back", root, HudArt.Plate, MapBack).rectTransform;
            UiKit.Stretch(back, FrameInset, FrameInset, FrameInset, FrameInset);

            // The Mask's graphic only defines the clip area and is not drawn, so everything under
            // Clip is cut at the frame's inner lip.
            Image clip = UiKit.NewImage("Clip", root, UiKit.White, Color.white, false);
            UiKit.Stretch(clip.rectTransform, FrameInset, FrameInset, FrameInset, FrameInset);
            clip.gameObject.AddComponent<Mask>().showMaskGraphic = false;

            map = UiKit.NewRawImage("Map", clip.rectTransform, null, Color.white);
            map.enabled = false; // nothing to draw until a map texture arrives
            mapRect = map.rectTransform;
            UiKit.Stretch(mapRect, 0, 0, 0, 0);
            // Marks live in a layer created before the view box, so the view box draws over them;
            // dots and rings are created later under mapRect and draw on top of both.
            markLayer = UiKit.NewRect("Marks", mapRect);
            UiKit.Stretch(markLayer, 0, 0, 0, 0);
            viewBox = UiKit.NewRect("ViewBox", mapRect);
            // Placeholder size only; PlaceViewBox overwrites it once the map is valid.
            viewBox.sizeDelta = new Vector2(40f, 30f);
            UiKit.Stretch(UiKit.NewImage("Tint", viewBox, UiKit.White, ViewTint, false).rectTransform, 0, 0, 0, 0);
            AddEdges(viewBox);

            nameText = UiKit.NewText("Name", clip.rectTransform, "", 13f, Theme.TextSub, TMPro.TextAlignmentOptions.TopLeft);
            // The width leaves room for the 20 px "N" label at the top right, with 60 px as a
            // floor for small map sizes.
            UiKit.Place(nameText.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(6, -4), new Vector2(Mathf.Max(60f, size - 30f), 18f));
            nameText.enableAutoSizing = true; nameText.fontSizeMin = 9f; nameText.fontSizeMax = 13f;
            UiKit.Place(UiKit.NewText("North", clip.rectTransform, "N", 13f, Theme.TextHud, TMPro.TextAlignmentOptions.TopRight).rectTransform,
                new Vector2(1, 1), new Vector2(1, 1), new Vector2(-6, -4), new Vector2(20f, 18f));
            // Lets ClientInput ask whether a screen point is over the minimap; Destroy must
            // unregister the same method.
            ClientInput.RegisterUiHitTest(Contains);
        }

        /// <summary>Each view-box edge is its own strip so thickness is uniform.</summary>
        private static void AddEdges(RectTransform box)
        {
            // Left / right: full height, 1.5 px wide.
            Line(box, "EdgeL", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(1.5f, 0f), ViewEdge);
            Line(box, "EdgeR", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(1.5f, 0f), ViewEdge);
            // Bottom / top: the anchors span the full width and a zero x size keeps that width
            // exactly, 1.5 px tall, with the pivot on the edge so the strip lies inside the box.
            Line(box, "EdgeB", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 1.5f), ViewEdge);
            Line(box, "EdgeT", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, 1.5f), ViewEdge);
            // Corners: two perpendicular strips each, white so they read brightest.
            for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++)
            {
                // Both anchors and the pivot sit on one corner, so the 10 px strips grow inward
                // from it to form an L; at (1,0) they run left and up from the bottom-right
                // corner.
                Vector2 pivot = new Vector2(x, y);
                Line(box, "CornerH", pivot, pivot, pivot, new Vector2(10f, 2.5f), ViewCorner);
                Line(box, "CornerV", pivot, pivot, pivot, new Vector2(2.5f, 10f), ViewCorner);
            }
        }

        private static void Line(RectTransform parent, string name, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 pivot, Vector2 size, Color color)
        {
            RectTransform rt = UiKit.NewImage(name, parent, UiKit.White, color, false).rectTransform;
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = pivot;
            // A zero anchored position puts the pivot exactly on the anchor point.
            rt.anchoredPosition = Vector2.zero; rt.sizeDelta = size;
        }

        internal void Destroy()
        {
            ClientInput.UnregisterUiHitTest(Contains);
            // The Unity null check tolerates a root that has already been destroyed along with its
            // parent.
            if (root) UnityEngine.Object.Destroy(root.gameObject);
        }

        internal bool Contains(Vector2 screenPoint)
        {
            // Returns false whenever the minimap is turned off in settings, so clicks fall through
            // even if the object still exists.
            return Settings.MinimapEnabled.Value && UiKit.Contains(root, screenPoint);
        }
        internal void SetVisible(bool visible)
        {
            // The setting overrides the request: passing true still hides the panel when the
            // minimap is disabled.
            if (root) root.gameObject.SetActive(visible && Settings.MinimapEnabled.Value);
        }

        /// <summary>Stage changed - new map image, view box reset and stage name.</summary>
        internal void OnMapChanged()
        {
            map.texture = MapInfo.MinimapTexture;
            // The image stays disabled when there is no texture, leaving only the dark back plate.
            map.enabled = MapInfo.MinimapTexture != null;
            // Clearing the cached focus forces the view box to be recomputed on the next Tick,
            // even if the camera has not moved.
            boxFocus = new Vector3(float.NaN, 0f, 0f);
            SceneInfo info = SceneInfo.instance;
            SceneDef def = info && info.sceneDef ? info.sceneDef : null;
            UiKit.SetText(nameText, def ? Language.GetString(def.nameToken) : "");
        }

        /// <summary>Inverse of the map placement: a click on the minimap,
        /// as a map-plane point. Null outside the square.</summary>
        internal Vector3? ScreenToWorld(Vector2 screenPoint)
        {
            // The bounds test uses the whole root, including the 4 px frame.
            if (!MapInfo.Valid || !UiKit.Contains(root, screenPoint)) return null;
            Vector2 local;
            if (!UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    mapRect, screenPoint, UiKit.CameraFor(mapRect), out local))
                return null;
            Rect r = mapRect.rect;
            // The local point is relative to the pivot; subtracting xMin and dividing by width
            // gives 0 at the left edge and 1 at the right. With width 200 and xMin -100, local.x
            // 50 gives 0.75.
            return MapInfo.Minimap01ToWorld(new Vector2(
                (local.x - r.xMin) / r.width, (local.y - r.yMin) / r.height));
        }

        internal void Tick(RtsCamera camera, Selection selection, float unscaledDeltaTime)
        {
            // Does nothing while the panel or any parent is inactive, including when SetVisible
            // has hidden it.
            if (!root || !root.gameObject.activeInHierarchy) return;
            if (MapInfo.Valid && camera) PlaceViewBox(camera);
            refreshTimer -= unscaledDeltaTime;
            // Because refreshTimer starts at zero, the first active Tick refreshes at once;
            // unscaled time keeps refreshes running when the game is paused.
            if (refreshTimer > 0) return;
            // The timer is reset rather than incremented, so one long frame causes a single
            // refresh, not a catch-up burst.
            refreshTimer = 0.15f;
            RefreshDots(selection);
        }

        private void PlaceViewBox(RtsCamera camera)
        {
            Vector3 focus = camera.Focus;
            float distance = camera.Distance, yaw = camera.Yaw, pitch = camera.Pitch;
            // The floats must match exactly, while Unity's Vector3 == treats nearly equal vectors
            // as equal, so focus moves below that tolerance leave the box where it is.
            if (boxFocus == focus && boxDistance == distance && boxYaw == yaw && boxPitch == pitch) return;
            boxFocus = focus; boxDistance = distance; boxYaw = yaw; boxPitch = pitch;
            Rect r = mapRect.rect;
            Vector2 center = MapInfo.WorldToMinimap01(focus);
            viewBox.anchorMin = viewBox.anchorMax = new Vector2(0.5f, 0.5f);
            // The anchors are centred, so a fraction becomes an offset from the middle: center.x
            // 0.75 on a 200 px map gives +50 px.
            viewBox.anchoredPosition = new Vector2((center.x - 0.5f) * r.width, (center.y - 0.5f) * r.height);
            // Clamping pitch to 20–89° keeps the sine at or above about 0.34, so the division
            // below can never blow up.
            float sinPitch = Mathf.Sin(Mathf.Clamp(pitch, 20f, 89f) * Mathf.Deg2Rad);
            // At 58° pitch the ratio is 1 and height is 0.85 × distance; at 30° it is about 0.848
            // / 0.5, roughly 1.7 times larger.
            float height = distance * 0.85f * (Mathf.Sin(58f * Mathf.Deg2Rad) / sinPitch);
            // Falls back to a 1.78 aspect ratio when the screen height reads zero.
            float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 1.78f;
            // Distance 40 at 58° pitch gives height 34, a depth of 68 and, at 1.78 aspect, a width
            // of about 121 world units.
            float visibleWidth = height * 2f * aspect, visibleDepth = height * 2f;
            float mapMeters = MapInfo.MetersToMinimap01(1f); // map units -> texture fraction
            // Metres × texture fraction per metre × rect size gives pixels, with a 24×20 px
            // minimum so the box stays visible when zoomed in.
            viewBox.sizeDelta = new Vector2(
                Mathf.Max(24f, visibleWidth * mapMeters * r.width),
                Mathf.Max(20f, visibleDepth * mapMeters * r.height));
            // Turns the box in the map plane by the negative camera yaw, so it rotates with the
            // camera's heading.
            viewBox.localRotation = Quaternion.Euler(0f, 0f, -yaw);
        }

        // ---- Markers ---------------------------------------------------- //

        /// <summary>Draws every known, active interactable on the map; used
        /// ones drop off, except the teleporter.</summary>
        private void RefreshMarks(Rect r)
        {
            // Called only from RefreshDots, after marksUsed has been reset and before HideUnused,
            // which disables any leftover marks.
            List<IInteractable> tracked = InterfaceInstanceTracker<IInteractable>.GetInstancesList();
            for (int i = 0; i < tracked.Count; i++)
            {
                MonoBehaviour behaviour = tracked[i] as MonoBehaviour;
                // Skips destroyed objects, tracked instances that are not MonoBehaviours, and
                // inactive or disabled ones.
                if (!behaviour || !behaviour.isActiveAndEnabled) continue;
                GameObject go = behaviour.gameObject;
                InteractKind kind = Interactables.KindOf(go);
                // rotated turns the white square 45° into a diamond; rings and dots keep their
                // orientation.
                Sprite glyph; Color color; float size; bool rotated = false;
                switch (kind)
                {
                    case InteractKind.Chest: // affordable: bright, otherwise muted
                        glyph = UiKit.White; rotated = true; size = 7f;
                        color = Interactables.Affordable(go) ? MarkChest : MarkChestPoor; break;
                    case InteractKind.Shop: glyph = UiKit.White; rotated = true; size = 7f; color = MarkShop; break;
                    case InteractKind.Lunar: glyph = UiKit.White; rotated = true; size = 7f; color = MarkLunar; break;
                    case InteractKind.Shrine: glyph = UiKit.Dot; size = 8f; color = MarkShrine; break;
                    case InteractKind.Drone: glyph = UiKit.Dot; size = 8f; color = MarkDrone; break;
                    case InteractKind.Printer: glyph = UiKit.Dot; size = 8f; color = MarkPrinter; break;
                    case InteractKind.Portal: glyph = UiKit.Ring; size = 13f; color = MarkPortal; break;
                    case InteractKind.Teleporter: glyph = UiKit.Ring; size = 17f; color = MarkTeleporter; break;
                    // Any kind not listed here gets no mark.
                    default: continue;
                }
                // The teleporter stays visible after use.
                if (kind != InteractKind.Teleporter && Interactables.IsUsed(go)) continue;
                // Things that have not been scouted stay hidden, whatever their kind or state.
                if (!Scouting.IsKnown(go)) continue;
                Vector2 p01 = MapInfo.WorldToMinimap01(go.transform.position);
                if (p01.x < 0f || p01.x > 1f || p01.y < 0f || p01.y > 1f) continue; // off-map regions
                Image mark = AcquireMark();
                // Pooled marks are reused across kinds, so the sprite may differ from the one set
                // on the last refresh.
                if (mark.sprite != glyph) mark.sprite = glyph;
                mark.color = color;
                mark.rectTransform.sizeDelta = new Vector2(size, size);
                mark.rectTransform.localRotation = rotated ? Quaternion.Euler(0, 0, 45f) : Quaternion.identity;
                mark.rectTransform.anchoredPosition = new Vector2((p01.x - 0.5f) * r.width, (p01.y - 0.5f) * r.height);
            }
        }

        /// <summary>
        /// Returns the next pooled mark, creating one under markLayer when the pool is exhausted;
        /// new marks are made non-raycastable so they do not catch clicks.
        /// </summary>
        private Image AcquireMark()
        {
            if (marksUsed >= marks.Count)
            {
                Image image = UiKit.NewImage("Mark", markLayer, UiKit.Dot, Color.white, false);
                RectTransform rt = image.rectTransform; rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                image.raycastTarget = false; marks.Add(image);
            }
            Image mark = marks[marksUsed++];
            if (!mark.enabled) mark.enabled = true;
            return mark;
        }

        private void RefreshDots(Selection selection)
        {
            // All three counters reset together, so marks and dots are both rebuilt from scratch
            // on each refresh.
            dotsUsed = 0;
            ringsUsed = 0;
            marksUsed = 0;
            // Without valid map data, every pooled image is hidden.
            if (!MapInfo.Valid) { HideUnused(); return; }
            ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            Rect r = mapRect.rect;
            RefreshMarks(r);
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                // Skips destroyed bodies, dead ones, and those missing health or team components.
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                if (!body.teamComponent) continue;
                TeamIndex team = body.teamComponent.teamIndex;
                Color color; float size; bool selected = false;
                if (team == TeamIndex.Player)
                {
                    // A player-team body with no Hero component draws as an ally.
                    Hero hero = HeroMarker.Of(body);
                    bool isHero = hero != null;
                    // Only heroes can be shown as selected; a null selection leaves every hero
                    // unselected.
                    selected = hero != null && selection != null && selection.Contains(hero);
                    color = isHero ? DotHero : DotAlly;
                    size = isHero ? 11f : 6f;
                }
                else if (team == TeamIndex.Monster || team == TeamIndex.Lunar || team == TeamIndex.Void)
                {
                    // Champions and bosses get a larger orange dot, 13 px against 6 px.
                    bool rare = body.isChampion || body.isBoss;
                    color = rare ? DotBoss : DotEnemy;
                    size = rare ? 13f : 6f;
                }
                else continue;

                Vector2 p01 = MapInfo.WorldToMinimap01(body.corePosition);
                if (p01.x < 0f || p01.x > 1f || p01.y < 0f || p01.y > 1f) continue; // off-map regions
                Vector2 pos = new Vector2((p01.x - 0.5f) * r.width, (p01.y - 0.5f) * r.height);
                if (selected)
                {
                    // The 19 px ring surrounds an 11 px hero dot; rings and dots come from
                    // separate pools, so the order in which they are acquired does not change how
                    // they stack.
                    Image ring = AcquireRing(); ring.rectTransform.sizeDelta = new Vector2(19f, 19f);
                    ring.rectTransform.anchoredPosition = pos;
                }
                Image dot = AcquireDot();
                dot.color = color;
                dot.rectTransform.sizeDelta = new Vector2(size, size);
                dot.rectTransform.anchoredPosition = pos;
            }
            HideUnused();
        }

        /// <summary>
        /// Dots are parented straight to mapRect rather than markLayer, so they draw above the
        /// marks and the view box.
        /// </summary>
        private Image AcquireDot()
        {
            if (dotsUsed >= dots.Count)
            {
                Image image = UiKit.NewImage("Dot", mapRect, UiKit.Dot, Color.white, false);
                RectTransform rt = image.rectTransform; rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                dots.Add(image);
            }
            Image dot = dots[dotsUsed++];
            if (!dot.enabled) dot.enabled = true;
            return dot;
        }

        private Image AcquireRing()
        {
            if (ringsUsed >= selectionRings.Count)
            {
                Image image = UiKit.NewImage("Selected", mapRect, UiKit.Ring, new Color(1f, 1f, 1f, 0.95f), false);
                RectTransform rt = image.rectTransform; rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                selectionRings.Add(image);
            }
            Image ring = selectionRings[ringsUsed++];
            if (!ring.enabled) ring.enabled = true;
            return ring;
        }

        private void HideUnused()
        {
            // Only entries still enabled are touched, so unchanged images are not set again; the
            // pools keep their size.
            for (int i = dotsUsed; i < dots.Count; i++) if (dots[i].enabled) dots[i].enabled = false;
            for (int i = ringsUsed; i < selectionRings.Count; i++) if (selectionRings[i].enabled) selectionRings[i].enabled = false;
            for (int i = marksUsed; i < marks.Count; i++) if (marks[i].enabled) marks[i].enabled = false;
        }

    }
}
