/*
 * Provides the shared HUD effects: a hover outline that pops in and settles, a fade-and-slide
 * show/hide driver, throttled frontend sound cues, and a modal window built on that driver.
 * HoverOutline, Fader and Window animate only when their Tick is called, so owners must call Tick
 * every frame. Every animation uses unscaled time, so it keeps running while the game's time scale
 * is changed or paused. UiSound keeps static state shared by all callers to limit click and coin
 * sounds.
 */
namespace TorvoNex.UI
{
    using RoR2;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Small animated-outline treatment shared by clickable HUD pieces.
    /// </summary>
    internal sealed class HoverOutline
    {
        private readonly Image image;
        private readonly RectTransform rect;
        /// <summary>
        /// Running velocity for SmoothDamp, reset to zero on every toggle so each new pop starts
        /// from rest.
        /// </summary>
        private float velocity;
        private bool shown;
        private float scale = Theme.HoverScale;

        internal HoverOutline(RectTransform owner, Sprite sprite, Vector4 outside)
        {
            this.image = UiKit.Sliced("HoverOutline", owner, sprite, Theme.Highlight);
            this.rect = this.image.rectTransform;

            // Offsets are negated so the outline extends beyond the owner's edges by the given
            // amounts instead of sitting inside them.
            UiKit.Stretch(this.rect, -outside.x, -outside.y, -outside.z, -outside.w);
            this.rect.localScale = new Vector3(this.scale, this.scale, 1f);
            // Stays hidden until the first Tick that reports a hover.
            this.image.enabled = false;
        }

        internal static HoverOutline ForButton(RectTransform owner)
        {
            return new HoverOutline(owner, HudArt.HighlightThick, new Vector4(4f, 12f, 12f, 4f));
        }

        internal static HoverOutline ForIcon(RectTransform owner, float outside = 2f)
        {
            return new HoverOutline(owner, HudArt.HighlightIcon, new Vector4(outside, outside, outside, outside));
        }

        internal void Tick(bool hover)
        {
            // Any change in hover state resets the scale to Theme.HoverScale, so each new hover
            // replays the settle from the same start.
            if (hover != this.shown)
            {
                this.shown = hover;
                this.image.enabled = hover;
                this.scale = Theme.HoverScale;
                this.velocity = 0f;
                this.rect.localScale = new Vector3(this.scale, this.scale, 1f);
            }

            // The exact comparison with 1 works because the snap below writes exactly 1 once the
            // scale is close enough.
            if (!this.shown || this.scale == 1f)
            {
                return;
            }

            // A smooth time of 0.03 seconds with no speed cap, driven by unscaled delta time.
            this.scale = Mathf.SmoothDamp(this.scale, 1f, ref this.velocity, 0.03f, float.PositiveInfinity, Time.unscaledDeltaTime);
            // SmoothDamp only approaches 1 and never reaches it, so without this snap the early
            // return above would never fire and the scale would be rewritten every frame.
            if (Mathf.Abs(this.scale - 1f) < 0.003f)
            {
                this.scale = 1f;
            }
            this.rect.localScale = new Vector3(this.scale, this.scale, 1f);
        }
    }

    /// <summary>
    /// Eased show/hide helper so panel changes feel smooth.
    /// </summary>
    internal sealed class Fader
    {
        private readonly RectTransform rect;
        private readonly CanvasGroup group;
        /// <summary>
        /// Offset from home at which a show starts; the panel slides in from home minus this
        /// vector.
        /// </summary>
        private readonly Vector2 pan;

        /// <summary>
        /// Resting position; during an animation the live anchoredPosition can differ from it.
        /// </summary>
        private Vector2 home;
        private float from;
        private float to;
        private float elapsed;
        private float duration;
        private bool moving;

        internal Fader(RectTransform rect, Vector2 pan)
        {
            this.rect = rect;
            this.pan = pan;
            this.group = rect.gameObject.GetComponent<CanvasGroup>();
            if (!this.group)
            {
                this.group = rect.gameObject.AddComponent<CanvasGroup>();
            }

            // The group is used only for alpha, so it never blocks raycasts or takes input itself.
            this.group.blocksRaycasts = false;
            this.group.interactable = false;
        }

        internal bool Open { get; private set; }

        internal void SetHome(Vector2 position)
        {
            this.home = position;
            if (!this.moving)
            {
                this.rect.anchoredPosition = this.home;
            }
        }

        internal void Show()
        {
            if (this.Open)
            {
                return;
            }

            this.Open = true;
            // While an animation is running the live position may be mid-slide, so the stored home
            // is kept rather than capturing an offset position.
            this.home = this.moving ? this.home : this.rect.anchoredPosition;
            // Starting from the current alpha lets a Show that interrupts a fade-out reverse
            // smoothly; an inactive object starts fully transparent.
            this.Start(this.rect.gameObject.activeSelf ? this.group.alpha : 0f, 1f, Theme.WindowIn);
            this.rect.gameObject.SetActive(true);
            // Applies the first frame at once so the object does not show one frame at its old
            // alpha and position.
            this.Tick();
        }

        internal void Hide(bool instant = false)
        {
            // A Hide during a fade-out restarts the fade from the current alpha.
            if (!this.Open && !this.moving)
            {
                return;
            }

            this.Open = false;
            // An inactive object is snapped straight to the hidden state.
            if (instant || !this.rect.gameObject.activeSelf)
            {
                this.moving = false;
                this.group.alpha = 0f;
                this.rect.anchoredPosition = this.home;
                this.rect.gameObject.SetActive(false);
            }
            else
            {
                // Fade-out changes alpha only, because Tick slides the panel only when alpha is
                // rising.
                this.Start(this.group.alpha, 0f, Theme.WindowOut);
            }
        }

        private void Start(float alphaFrom, float alphaTo, float time)
        {
            this.from = alphaFrom;
            this.to = alphaTo;
            this.elapsed = 0f;
            this.duration = time;
            this.moving = true;
        }

        internal void Tick()
        {
            if (!this.moving)
            {
                return;
            }

            this.elapsed += Time.unscaledDeltaTime;
            // A zero or negative duration finishes in a single Tick.
            float t = this.duration > 0f ? Mathf.Clamp01(this.elapsed / this.duration) : 1f;
            this.group.alpha = Mathf.Lerp(this.from, this.to, Mathf.SmoothStep(0f, 1f, t));
            if (this.to > this.from)
            {
                // Cubic ease-out for the slide while alpha uses SmoothStep; at t = 0.5, eased = 1
                // - 0.125 = 0.875, so the panel is 12.5% of pan away from home.
                float eased = 1f - ((1f - t) * (1f - t) * (1f - t));
                this.rect.anchoredPosition = this.home - (this.pan * (1f - eased));
            }

            if (t < 1f)
            {
                return;
            }

            this.moving = false;
            this.rect.anchoredPosition = this.home;
            // Deactivates only when the fade ended at zero alpha.
            if (this.to <= 0f)
            {
                this.rect.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// UI sound routing through the vanilla frontend sound events.
    /// </summary>
    internal static class UiSound
    {
        /// <summary>
        /// Unscaled time of the last coin sound, shared by all callers.
        /// </summary>
        private static float lastCoin;
        private static int lastClickFrame = -1;

        internal static void Hover()
        {
            Play("Play_UI_menuHover");
        }

        internal static void Click()
        {
            // Several handlers firing in one frame produce one click sound.
            if (Time.frameCount == UiSound.lastClickFrame)
            {
                return;
            }

            UiSound.lastClickFrame = Time.frameCount;
            Play("Play_UI_menuClick");
        }

        internal static void Error()
        {
            Play("Play_UI_insufficient_funds");
        }

        internal static void Ready()
        {
            Play("Play_UI_cooldownRefresh");
        }

        internal static void Pickup()
        {
            Play("Play_UI_item_pickup");
        }

        internal static void Coin()
        {
            float now = Time.unscaledTime;
            // Coin sounds closer together than Theme.CoinSoundGap seconds are dropped.
            if (now - UiSound.lastCoin < Theme.CoinSoundGap)
            {
                return;
            }
            UiSound.lastCoin = now;
            Play("Play_UI_coin");
        }

        private static void Play(string soundEvent)
        {
            try
            {
                Util.PlaySound(soundEvent, RoR2Application.instance ? RoR2Application.instance.gameObject : null);
            }
            catch (System.Exception)
            {
                // Audio is never allowed to affect gameplay or UI state.
            }
        }
    }

    /// <summary>
    /// Standard TorvoNex panel: full-screen scrim, centred panel with a header, and an eased show/hide.
    /// </summary>
    internal sealed class Window
    {
        internal const float HeaderH = 56f;
        internal const float Pad = 16f;
        private const float FrameInset = 3f;
        private const float DimOverscan = 64f;

        internal readonly RectTransform Panel;
        internal readonly RectTransform Body;
        internal readonly TextMeshProUGUI Title;
        internal readonly TextMeshProUGUI Note;
        private readonly RectTransform layer;
        private readonly Fader fader;

        internal Window(Transform parent, string name, Vector2 size)
        {
            this.layer = UiKit.NewRect(name, parent);
            // The layer is stretched 64 units past its parent on every side, so the dim also
            // covers the edges while the layer slides in.
            UiKit.Stretch(this.layer, -DimOverscan, -DimOverscan, -DimOverscan, -DimOverscan);

            var dim = UiKit.NewImage("Dim", this.layer, UiKit.White, Theme.WindowDim, false);
            UiKit.Stretch(dim.rectTransform, 0f, 0f, 0f, 0f);

            Panel = UiKit.Sliced("Panel", this.layer, HudArt.ClusterFrame, new Color(1f, 1f, 1f, 0.85f)).rectTransform;
            UiKit.Place(Panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, size);

            var back = UiKit.NewImage("Back", Panel, UiKit.White, Theme.WindowBody, false);
            // The dark body sits FrameInset inside the frame sprite so the frame border stays
            // visible.
            UiKit.Stretch(back.rectTransform, FrameInset, FrameInset, FrameInset, FrameInset);

            RectTransform header = UiKit.Sliced("Header", Panel, HudArt.CleanPanel, Theme.WindowHeader).rectTransform;
            header.anchorMin = new Vector2(0f, 1f);
            header.anchorMax = new Vector2(1f, 1f);
            header.pivot = new Vector2(0.5f, 1f);
            // The header is anchored to the top edge and is HeaderH tall, inset by FrameInset on
            // the sides and top.
            header.offsetMin = new Vector2(FrameInset, -HeaderH - FrameInset);
            header.offsetMax = new Vector2(-FrameInset, -FrameInset);

            this.Title = UiKit.NewText("Title", header, "", Theme.SizeWindowTitle, Theme.Text, TextAlignmentOptions.MidlineLeft);
            UiKit.Stretch(this.Title.rectTransform, Pad, 0f, Pad, 0f);
            // Title and Note span the same header area and are told apart only by left versus
            // right alignment.
            this.Note = UiKit.NewText("Note", header, "", 18f, Theme.TextSub, TextAlignmentOptions.MidlineRight);
            UiKit.Stretch(this.Note.rectTransform, Pad, 0f, Pad, 0f);

            this.Body = UiKit.NewRect("Body", Panel);
            // The inset that includes HeaderH keeps the body below the header.
            UiKit.Stretch(this.Body, FrameInset + Pad, FrameInset + Pad, FrameInset + Pad, HeaderH + FrameInset + Pad);

            // The fader drives the whole layer, so dim and panel fade and slide together.
            this.fader = new Fader(this.layer, new Vector2(0f, Theme.WindowPan));
            this.layer.gameObject.SetActive(false);
        }

        internal bool Visible => this.fader.Open;

        /// <summary>
        /// Example: a panel 600 wide gives 600 - 2 * (3 + 16) = 562.
        /// </summary>
        internal float BodyWidth => this.Panel.sizeDelta.x - ((FrameInset + Pad) * 2f);

        internal static float HeightFor(float bodyHeight)
        {
            // Example: a body 300 tall gives 300 + 56 + 38 = 394.
            return bodyHeight + HeaderH + ((FrameInset + Pad) * 2f);
        }

        internal void SetSize(Vector2 size)
        {
            // Does not refit the panel; call FitToScreen afterwards if the new size may not fit.
            this.Panel.sizeDelta = size;
        }

        /// <summary>
        /// Scales the panel down so it never runs off its parent area.
        /// </summary>
        internal void FitToScreen()
        {
            var parent = this.layer.parent as RectTransform;
            if (!parent)
            {
                return;
            }

            // Leaves a 20-unit margin on each side; Max(1, ...) guards against division by zero.
            // Example: a parent of 1280x720 and a panel of 800x900 give 1240x680 available and a
            // scale of min(1, 1.55, 0.756) = 0.756.
            Vector2 available = parent.rect.size - new Vector2(40f, 40f);
            Vector2 size = this.Panel.sizeDelta;
            float scale = Mathf.Min(1f, available.x / Mathf.Max(1f, size.x), available.y / Mathf.Max(1f, size.y));
            this.Panel.localScale = new Vector3(scale, scale, 1f);
        }

        internal void Show()
        {
            // Moves the layer to the end of its siblings so the window draws above them.
            this.layer.SetAsLastSibling();
            this.fader.Show();
        }

        internal void Hide(bool instant = false)
        {
            this.fader.Hide(instant);
        }

        internal void Tick()
        {
            this.fader.Tick();
        }

        internal bool Contains(Vector2 screenPoint)
        {
            // A hidden window never reports containing a point, even while it is still fading out.
            return this.Visible && UiKit.Contains(this.Panel, screenPoint);
        }

        internal void Destroy()
        {
            if (this.layer)
            {
                // Destroying the layer also removes the dim, panel, header and body under it.
                Object.Destroy(this.layer.gameObject);
            }
        }
    }
}
