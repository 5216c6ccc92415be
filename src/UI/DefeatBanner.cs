/*
 * Shows a strip near the top of the screen while HcState reports a defeat countdown (DefeatSeconds
 * of zero or more). The message is one of three, chosen by the auto-revive and can-revive flags.
 * Tick runs every frame: it toggles visibility and rebuilds the text and width only when the shown
 * second or a flag changes. It pulses the text alpha every frame and shows a revive tooltip on
 * hover.
 */
using TorvoNex.Client;
using TorvoNex.Mode;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI
{
    /// <summary>
    /// A thin strip under the timer with the defeat countdown and the
    /// revive offer.
    /// </summary>
    internal sealed class DefeatBanner
    {
        private const float Top = 196f;             // under the timer
        private const float StripH = 58f;
        private const float EndsW = 200f;

        private readonly RectTransform strip;
        private readonly Image back;
        private readonly TextMeshProUGUI text;

        private int shownKey = int.MinValue;

        internal DefeatBanner(Transform parent)
        {
            // A sliced backdrop tinted 82 percent opaque black.
            back = UiKit.Sliced("Defeat", parent, HudArt.BackdropFaded, new Color(0f, 0f, 0f, 0.82f));
            strip = back.rectTransform;
            UiKit.Place(strip, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -Top),
                new Vector2(900f, StripH));

            text = UiKit.NewText("Text", strip, "", 30f, Theme.Death, TextAlignmentOptions.Center);
            // The 100 inset on each side is the 200 that EndsW adds back when sizing the strip.
            UiKit.Stretch(text.rectTransform, 100f, 0f, 100f, 0f);
            strip.gameObject.SetActive(false);
        }

        /// <summary>
        /// Whether the strip is shown and the point lies on it.
        /// </summary>
        internal bool Contains(Vector2 screenPoint)
        {
            return strip.gameObject.activeSelf && UiKit.Contains(strip, screenPoint);
        }

        internal void Tick(bool visible)
        {
            HcState state = HcState.Instance;
            // A negative DefeatSeconds means no defeat is pending, so the strip hides.
            bool show = visible && state != null && state.DefeatSeconds >= 0f;
            if (strip.gameObject.activeSelf != show) strip.gameObject.SetActive(show);
            if (!show) return;

            // Rebuild the text only on a new whole second: the countdown does
            // not need 60 writes a second.
            int seconds = Mathf.CeilToInt(state.DefeatSeconds);
            // For example, 7 seconds with revive possible and no auto-revive gives 7*4+1 = 29.
            int key = seconds * 4 + (state.DefeatCanRevive ? 1 : 0) + (state.DefeatAutoRevive ? 2 : 0);
            if (key != shownKey)
            {
                shownKey = key;
                string revive = UiKit.KeyText(Settings.KeyRevive.Value);
                string shown;
                // Auto-revive takes precedence over a plain revive offer; with neither, the broke
                // message is shown.
                if (state.DefeatAutoRevive) shown = Loc.Format("TORVONEX_DEFEAT_AUTO_REVIVE", seconds, state.RevivePrice(), revive);
                else if (state.DefeatCanRevive) shown = Loc.Format("TORVONEX_DEFEAT_CAN_REVIVE", seconds, revive);
                else shown = Loc.Format("TORVONEX_DEFEAT_BROKE", seconds);
                text.text = shown;

                float textW = text.GetPreferredValues(shown).x;
                // Text 500 wide gives a 700-wide strip; text 100 wide is clamped up to 420.
                strip.sizeDelta = new Vector2(Mathf.Clamp(textW + EndsW, 420f, 1600f), StripH);
            }

            // The alpha swings between 0.44 and 1.0, on unscaled time so pausing does not freeze
            // it.
            float pulse = 0.72f + 0.28f * Mathf.Sin(Time.unscaledTime * 6f);
            Color lit = Theme.Death;
            lit.a = pulse;
            text.color = lit;

            // The tooltip appears only when a revive is possible and the mouse is over the strip
            // and not blocked.
            if (state.DefeatCanRevive && Contains(ClientInput.Mouse) && !ClientInput.MouseBlocked)
            {
                Tooltip.Show(Loc.Get("TORVONEX_DEFEAT_TIP_TITLE"),
                    Loc.Format("TORVONEX_DEFEAT_TIP", state.RevivePrice()) + "\n\n"
                    + Tooltip.KeyHint(UiKit.KeyText(Settings.KeyRevive.Value)), null);
            }
        }

        internal void Destroy()
        {
            if (strip) UnityEngine.Object.Destroy(strip.gameObject);
        }
    }
}
