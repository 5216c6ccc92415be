// Order feedback drawn in the world, not on the HUD.
//
//   MARKER     A spot on the ground: a glow on the spot and a beam rising from it, with chevrons and
//              the order's icon on top.
//   BEACON     An order on a thing: chevrons and the order's icon floating above it as it moves.
//              Queued orders are drawn dimmer and smaller.
//   FLASH      Where the click landed: shockwave rings and a glow, for a beat.
using System.Collections.Generic;
using TorvoNex;
using TorvoNex.Client;
using TorvoNex.Orders;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI
{
    /// <summary>
    /// Draws order feedback each frame as pooled UI images placed at screen points projected from
    /// the world. A frame runs Begin, then Want once per live order, then DrawMarks and
    /// DrawFlashes, then End. Begin resets the image counters and clears every beacon's Seen flag,
    /// Want matches or creates a beacon and marks it seen, DrawMarks fades each beacon in or out
    /// and recycles dead ones, and End hides the pooled images the frame didn't use. Beacons
    /// persist across frames, so their fade, pop and bob stay continuous, and they are reused
    /// through a spare stack. Flashes come from Feedback.Pings, which DrawFlashes prunes once they
    /// outlive their life.
    /// </summary>
    internal sealed class OrderBeacons
    {
        /// <summary>
        /// Timings in seconds of unscaled time. At 60 fps a seen beacon reaches full alpha in about
        /// six frames, and an unseen one fades out over about eighteen.
        /// </summary>
        private const float FadeIn = 0.1f;
        private const float FadeOut = 0.3f;
        private const float PopIn = 0.12f;
        private const float PopOut = 0.24f;

        private readonly RectTransform flashLayer;
        private readonly RectTransform markLayer;
        /// <summary>
        /// Counts of pooled images filled so far this frame, one per layer; Begin zeroes them and
        /// End hides everything past them.
        /// </summary>
        private int flashUsed;
        private int marksUsed;
        private Camera cam;
        private readonly List<Beacon> beacons = new List<Beacon>(16);
        /// <summary>
        /// Retired beacons wait here for reuse, so new orders allocate only when the stack is
        /// empty.
        /// </summary>
        private readonly Stack<Beacon> spare = new Stack<Beacon>(16);
        private readonly List<Image> flashImages = new List<Image>(16);
        private readonly List<Image> markImages = new List<Image>(64);
        /// <summary>
        /// Screen-pixel offsets are multiplied by this, while image sizes passed to Img are not.
        /// </summary>
        private float scale = 1f;

        internal OrderBeacons(Transform parent)
        {
            flashLayer = UiKit.NewRect("OrderFlashes", parent);
            UiKit.Stretch(flashLayer, 0f, 0f, 0f, 0f);
            markLayer = UiKit.NewRect("OrderBeacons", parent);
            UiKit.Stretch(markLayer, 0f, 0f, 0f, 0f);
            GameArt.Preload();
        }

        internal int Count => beacons.Count;

        // ------------------------------------------------------------------
        internal void Begin(Camera camera, float layerScale)
        {
            cam = camera;
            // Kept above zero because flash sizes divide by it.
            scale = Mathf.Max(0.0001f, layerScale);
            marksUsed = 0;
            flashUsed = 0;

            // With Seen cleared, any beacon that Want does not claim again this frame fades out in
            // DrawMarks.
            for (int i = 0; i < beacons.Count; i++) beacons[i].Seen = false;
        }

        internal void Want(OrderKind kind, Vector3 point, GameObject target, bool queued, Color color)
        {
            // A zero point with no target gives nothing to draw at, so the order is ignored.
            if (point == Vector3.zero && !target) return;

            Beacon beacon = null;
            // A beacon is reused when kind, queued state and target-or-ground all agree, and then
            // either the target is the same object or the ground point lies within 5 units
            // (squared distance under 25). A point that drifts slightly therefore keeps its beacon
            // and its animation.
            for (int i = 0; i < beacons.Count && beacon == null; i++)
            {
                Beacon b = beacons[i];
                if (b.Kind != kind || b.Queued != queued || b.OnTarget != (bool)target) continue;
                if (target ? (b.Target == target)
                           : ((b.Point - point).sqrMagnitude < 25f))
                {
                    if (b.Seen) return;       // two commands on the same thing: one beacon, drawn once
                    beacon = b;
                }
            }

            if (beacon == null)
            {
                // New beacons start at zero alpha, and their icon is chosen once here and kept for
                // the beacon's life.
                beacon = spare.Count > 0 ? spare.Pop() : new Beacon();
                beacon.Kind = kind;
                beacon.Target = target;
                beacon.OnTarget = (bool)target;
                beacon.Queued = queued;
                beacon.Born = Time.unscaledTime;
                beacon.Alpha = 0f;
                // A random starting phase keeps beacons from bobbing in step.
                beacon.Phase = Random.value * 6.28f;
                beacon.Icon = IconOf(kind, target, out beacon.Outlined);
                beacons.Add(beacon);
            }

            // Point and colour are refreshed on every call, so a matched beacon follows small
            // moves and colour changes.
            beacon.Point = point;
            beacon.Color = color;
            beacon.Seen = true;
        }

        // ------------------------------------------------------------------
        internal void DrawMarks()
        {
            float now = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;

            // Walks backwards so that RemoveAt doesn't skip the beacon after a removed one.
            for (int i = beacons.Count - 1; i >= 0; i--)
            {
                Beacon b = beacons[i];
                b.Alpha = b.Seen ? Mathf.Min(1f, b.Alpha + dt / FadeIn) : b.Alpha - dt / FadeOut;
                // A beacon is retired once fully faded, or at once if its target object was
                // destroyed. Target and Icon are cleared before pooling so the spare stack holds
                // no game objects or sprites.
                if (b.Alpha <= 0f || (b.OnTarget && !b.Target))
                {
                    beacons.RemoveAt(i);
                    b.Target = null;
                    b.Icon = null;
                    spare.Push(b);
                    continue;
                }
                // Without a camera the fades still advance; only the drawing is skipped.
                if (!cam) continue;

                DrawBeacon(b, now);
            }
        }

        private void DrawBeacon(Beacon b, float now)
        {
            float age = now - b.Born;
            // Queued orders are drawn at 0.55 opacity and 0.8 size, against 0.9 and 1 for active
            // ones.
            float opacity = b.Alpha * (b.Queued ? 0.55f : 0.9f);
            float weight = b.Queued ? 0.8f : 1f;
            float pop = Pop(age);
            // The bob swings up to 2.5 pixels either way around the resting height.
            float bob = Mathf.Sin(now * 3.2f + b.Phase) * 2.5f;
            Color hue = b.Color;

            Vector2 centre;     // the icon's place, in screen pixels
            if (b.OnTarget)
            {
                Vector3 over;
                float lift;
                var body = b.Target.GetComponent<CharacterBody>();
                if (body)
                {
                    // Above the body's core, higher for larger bodies.
                    over = body.corePosition + Vector3.up * (Mathf.Max(1.2f, body.radius * 1.8f) + 0.6f);
                    lift = 16f;
                }
                else
                {
                    over = b.Target.transform.position + Vector3.up * 1.8f;
                    lift = 20f;
                }

                // A target that doesn't project, or lies off screen beyond a 40-pixel margin,
                // draws nothing this frame.
                if (!WorldPicker.ProjectPoint(cam, over, out Vector2 top)) return;
                if (!WorldPicker.IsOnScreen(top, 40f)) return;

                centre = top + new Vector2(0f, (lift + bob) * scale);
            }
            else
            {
                if (!WorldPicker.ProjectPoint(cam, b.Point, out Vector2 foot)) return;
                if (!WorldPicker.IsOnScreen(foot, 40f)) return;

                // Quadratic ease-out over 0.18 s: at age 0.09, u = 0.5 gives rise = 1 - 0.25 =
                // 0.75, so the beam is 48 pixels tall at full weight.
                float rise = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / 0.18f), 2f);
                float height = 64f * weight * rise;

                // A glow on the spot and a beam rising from it.
                Img(GameArt.Glow, foot, new Vector2(40f, 40f * Flatness()) * weight, Fade(hue, opacity * 0.75f));
                // Beam has a bottom pivot, so both passes grow upward from the foot. The wide
                // faint pass and the narrow whitened pass form a bright core inside a halo.
                Img(Beam, foot, new Vector2(14f * weight, height), Fade(hue, opacity * 0.3f), 0f);
                Img(Beam, foot, new Vector2(3f * weight, height), Fade(Color.Lerp(hue, Color.white, 0.45f), opacity * 0.9f), 0f);

                // The chevrons and icon sit at the beam's top, so they rise with it during the
                // first 0.18 s.
                centre = foot + new Vector2(0f, (height + bob) * scale);
            }

            // Two chevrons coming down at the icon.
            float ch = 27f * weight * pop;
            Img(GameArt.Chevron, centre, new Vector2(ch, ch), Fade(hue, opacity));
            Img(GameArt.Chevron, centre + new Vector2(0f, 9f * weight * scale), new Vector2(ch, ch), Fade(hue, opacity * 0.75f));

            // The icon.
            float icon = 38f * weight * pop;
            Vector2 iconAt = centre + new Vector2(0f, 36f * weight * scale);
            // Glyph icons, which are not outlined, get a dark copy 5 pixels larger and one pixel
            // lower. It is drawn first so it lies under the icon as a shadow.
            if (!b.Outlined)
                Img(b.Icon, iconAt + new Vector2(0f, -1f * scale), new Vector2(icon + 5f, icon + 5f),
                    new Color(0f, 0f, 0f, 0.75f * opacity));
            Img(b.Icon, iconAt, new Vector2(icon, icon), Fade(hue, opacity));
        }

        // ------------------------------------------------------------------
        private static float Pop(float age)
        {
            // Overshoots to 1.25 and settles back to 1. At age 0.06, u = 0.5 gives 1.25 × 0.75 =
            // 0.9375; at 0.18 the lerp is halfway, 1.125; from 0.24 on it is 1.
            if (age >= PopOut) return 1f;
            if (age < PopIn)
            {
                float u = age / PopIn;
                return 1.25f * (1f - (1f - u) * (1f - u));
            }
            return Mathf.Lerp(1.25f, 1f, (age - PopIn) / (PopOut - PopIn));
        }

        private static Sprite IconOf(OrderKind kind, GameObject target, out bool outlined)
        {
            // Icons taken from the game's art have their own outline, so they get no shadow in
            // DrawBeacon.
            outlined = true;
            switch (kind)
            {
                case OrderKind.Move: return GameArt.Sprint;
                case OrderKind.AttackMove:
                case OrderKind.Attack: return GameArt.Attack;

                case OrderKind.Interact:
                    if (target)
                        try
                        {
                            // Any exception from this lookup is swallowed, and the chest icon is
                            // used instead.
                            var s = PingIndicator.GetInteractableIcon(target);
                            if (s) return s;
                        }
                        catch (System.Exception) { }
                    // The generic one when there is no target or it has no icon of its own.
                    return GameArt.Chest;
            }

            // Kinds not handled above use the app's own glyphs, which have no outline; Hold, Cast
            // and any other kind show the Move glyph.
            outlined = false;
            switch (kind)
            {
                case OrderKind.Retreat: return UiKit.GlyphSprite(Glyph.Retreat);
                case OrderKind.Patrol: return UiKit.GlyphSprite(Glyph.Patrol);
                case OrderKind.Follow: return UiKit.GlyphSprite(Glyph.Follow);
                default: return UiKit.GlyphSprite(Glyph.Move);
            }
        }

        // ------------------------------------------------------------------
        internal void DrawFlashes()
        {
            float now = Time.unscaledTime;
            float flat = Flatness();

            // Feedback.Pings is shared, and expired entries are removed from it here.
            var flashes = Feedback.Pings;
            for (int i = flashes.Count - 1; i >= 0; i--)
            {
                Feedback.PingMarker m = flashes[i];
                float age = now - m.born;
                if (age > m.life) { flashes.RemoveAt(i); continue; }

                float u = age / m.life;
                // u runs from 0 to 1 over the flash's life. Cubic ease-out: at u = 0.5, rise = 1 -
                // 0.125 = 0.875.
                float rise = 1f - Mathf.Pow(1f - u, 3f);
                // Caps how far a large ping can grow the fixed pixel sizes.
                float scaleK = Mathf.Min(m.size, 1.5f);

                // 1) The ground the order landed on, lit up for a beat.
                if (WorldPicker.Project(m.position, m.size * (0.6f + 2.4f * rise), out Vector2 at, out float edge)
                    && WorldPicker.IsOnScreen(at, 200f))
                {
                    // The ring takes the larger of two sizes: twice the projected edge distance,
                    // divided by scale into size units, or a fixed size growing from 50 to 170,
                    // times scaleK.
                    float d = Mathf.Max(edge * 2f / scale, (50f + 120f * rise) * scaleK);
                    // Starts half-white and shifts to the ping's own colour as it ages.
                    var c = Color.Lerp(m.color, Color.white, 0.5f * (1f - u));
                    float f = Mathf.Pow(1f - u, 1.4f);

                    FlashImg(GameArt.Shockwave, at, new Vector2(d, d * flat), Fade(c, f));
                    FlashImg(GameArt.Shockwave, at, new Vector2(d * 0.95f, d * 0.95f * flat), Fade(c, f * 0.7f));

                    // The inner ring grows from 0.45 to 0.7 of the outer ring as rise goes from 0
                    // to 1.
                    float inner = d * (0.45f + 0.25f * rise);
                    FlashImg(GameArt.Shockwave, at, new Vector2(inner, inner * flat), Fade(m.color, f * 0.5f));
                }

                // 2) A flat flash dot on screen, bright for the first half.
                if (u < 0.5f
                    && WorldPicker.Project(m.position, m.size * (1.2f + 0.8f * u), out Vector2 dotAt, out float dotEdge)
                    && WorldPicker.IsOnScreen(dotAt, 100f))
                {
                    float dot = Mathf.Max(dotEdge * 2f / scale, 70f * scaleK);
                    Color c = Color.Lerp(m.color, Color.white, 0.6f);
                    // Falls from 1 at u = 0 to 0 at u = 0.5; at u = 0.25 it is 0.25.
                    float f = Mathf.Pow(1f - u / 0.5f, 2f);
                    FlashImg(GameArt.Glow, dotAt, new Vector2(dot, dot * flat), Fade(c, f * 0.9f));
                }
            }
        }

        // ------------------------------------------------------------------
        internal void End()
        {
            // Images past this frame's count are hidden, not destroyed, and the enabled check
            // skips setting a value that is already false.
            for (int i = marksUsed; i < markImages.Count; i++) if (markImages[i].enabled) markImages[i].enabled = false;
            for (int i = flashUsed; i < flashImages.Count; i++) if (flashImages[i].enabled) flashImages[i].enabled = false;
        }

        internal void Clear()
        {
            // Beacons go straight to the spare stack with no fade-out.
            for (int i = 0; i < beacons.Count; i++) { beacons[i].Target = null; spare.Push(beacons[i]); }
            beacons.Clear();
        }

        internal static readonly Color PingGreen = new Color(0.525f, 0.961f, 0.486f);
        internal static readonly Color PingRed = new Color(0.93f, 0.2f, 0.18f);
        internal static readonly Color PingYellow = new Color(0.886f, 0.871f, 0.173f);

        // ------------------------------------------------------------------
        // How flat the ground looks from the camera's pitch. Only ground graphics are squashed by it.
        private static float Flatness()
        {
            var camera = RtsCamera.Instance;
            // Uses the live camera's pitch, else the configured one. For example, 90° gives 1 and
            // 30° gives 0.5, with a floor of 0.35 for shallow views.
            return Mathf.Clamp(Mathf.Sin((camera ? camera.Pitch : Settings.CameraPitch.Value) * Mathf.Deg2Rad), 0.35f, 1f);
        }

        private static Color Fade(Color c, float alpha)
        {
            c.a = Mathf.Clamp01(alpha);
            return c;
        }

        private void Img(Sprite sprite, Vector2 screen, Vector2 size, Color color, float pivotY = 0.5f)
        {
            // The pool grows on demand and never shrinks; End disables images the frame didn't
            // reach.
            if (marksUsed >= markImages.Count) markImages.Add(UiKit.NewImage("Mark", markLayer, sprite, color, false));
            Place(markImages[marksUsed++], sprite, screen, size, color, pivotY);
        }

        // Flashes get their own layer and their own pool of images.
        private void FlashImg(Sprite sprite, Vector2 screen, Vector2 size, Color color)
        {
            if (flashUsed >= flashImages.Count) flashImages.Add(UiKit.NewImage("Flash", flashLayer, sprite, color, false));
            Place(flashImages[flashUsed++], sprite, screen, size, color, 0.5f);
        }

        private static void Place(Image img, Sprite sprite, Vector2 screen, Vector2 size, Color color, float pivotY)
        {
            // Each property is written only when it differs, except colour, size and position,
            // which change every frame.
            if (!img.enabled) img.enabled = true;
            if (img.sprite != sprite) img.sprite = sprite;
            img.color = color;
            var rt = img.rectTransform;
            // The horizontal pivot is always 0.5; only the vertical pivot varies (0 for the beam).
            if (rt.pivot.y != pivotY) rt.pivot = new Vector2(0.5f, pivotY);
            rt.sizeDelta = size;
            rt.position = new Vector3(screen.x, screen.y, 0f);
        }

        // ------------------------------------------------------------------
        // A vertical gradient, bright at the bottom and fading as it rises.
        private static Sprite beam;

        private static Sprite Beam
        {
            get
            {
                // Built once and kept; the hide flags keep the texture and sprite out of saved
                // scenes and hidden from the hierarchy.
                if (beam) return beam;

                Texture2D tex = new Texture2D(16, 64, TextureFormat.RGBA32, false)
                    { hideFlags = HideFlags.HideAndDontSave };
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;

                Color32[] pixels = new Color32[16 * 64];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        // Alpha is full for the middle 40% of the width and falls off toward the
                        // edges. Along the height it fades from bottom to top, with a short ramp
                        // in at the very bottom so the base has no hard edge.
                        float across = Mathf.Abs((x + 0.5f) / 16f * 2f - 1f);
                        float cross = Mathf.Clamp01((1f - across) / 0.6f);
                        float v = (y + 0.5f) / 64f;
                        float a = cross * cross * Mathf.Pow(1f - v, 1.3f) * Mathf.Clamp01(v * 12f + 0.4f);
                        pixels[y * 16 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));
                    }

                tex.SetPixels32(pixels);
                tex.Apply(false, true);
                // The pivot at the bottom centre anchors the beam on its foot point.
                beam = Sprite.Create(tex, new Rect(0f, 0f, 16f, 64f), new Vector2(0.5f, 0f), 100f);
                beam.hideFlags = HideFlags.HideAndDontSave;
                return beam;
            }
        }

        /// <summary>
        /// State kept across frames for one beacon; Seen is cleared by Begin and set by Want.
        /// </summary>
        private sealed class Beacon
        {
            internal OrderKind Kind;
            internal Vector3 Point;
            internal GameObject Target;
            internal bool OnTarget;
            internal bool Queued;
            internal Color Color;
            internal float Born;
            internal float Alpha;
            internal bool Seen;
            internal Sprite Icon;
            internal bool Outlined;
            internal float Phase;
        }
    }
}
