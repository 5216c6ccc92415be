/*
 * Takes messages from the `Toast` queue and shows them one at a time. `Tick` takes the next
 * message once the last one has been up long enough. It then sets the text and its colour and
 * sizes the strip to the text. Visibility is driven through a `CanvasGroup` alpha that fades in,
 * holds and fades out over `Life`, after which the strip is deactivated.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI;

// The gameplay messages: a backdrop strip near the top of the screen that grows to its text,
// one message shown at a time.
internal sealed class ToastView
{
    private readonly RectTransform strip;
    private readonly TextMeshProUGUI text;
    private readonly CanvasGroup group;
    /// <summary>
    /// Starts far in the past so the very first `Tick` can take a message at once.
    /// </summary>
    private float born = -100f;
    private float lastAlpha = -1f;

    private const float Top = 122f;
    private const float StripH = 46f;
    private const float EndsW = 140f;

    internal ToastView(Transform parent)
    {
        Image backdrop = UiKit.Sliced("Toast", parent, HudArt.BackdropFaded, Theme.Backdrop);
        strip = backdrop.rectTransform;
        UiKit.Place(strip, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -Top),
                    new Vector2(400f, StripH));
        group = strip.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        text = UiKit.NewText("Text", strip, "", 24f, Theme.Text, TextAlignmentOptions.Center);
        UiKit.Stretch(text.rectTransform, 70, 0, 70, 0);
        strip.gameObject.SetActive(false);
    }

    private static float Life => Theme.ToastHold + Theme.ToastIn + Theme.ToastOut;

    internal void Tick()
    {
        float now = Time.unscaledTime;

        // A new message is taken at most every 1.15 seconds.
        if (now - born >= 1.15f && Toast.TryTake(out string message, out bool error))
        {
            text.text = message;
            text.color = error ? Theme.Death : Theme.Text;
            // The text is inset 70 units on each side, so the strip is the text width plus 140,
            // clamped to 320–1500. A 100-unit message gets a 320-unit strip.
            float width = Mathf.Clamp(text.GetPreferredValues(message).x + EndsW, 320f, 1500f);
            strip.sizeDelta = new Vector2(width, StripH);
            strip.gameObject.SetActive(true);
            strip.SetAsLastSibling(); // over the card instead of hidden behind it
            born = now;
            // Forces the first alpha of the new message to be written.
            lastAlpha = -1f;
        }
        if (!strip.gameObject.activeSelf)
        {
            return;
        }
        float age = now - born;
        if (age >= Life)
        {
            strip.gameObject.SetActive(false);
            return;
        }
        // At an age of 0.075 seconds the alpha is 0.5 (fading in). At 2.35 seconds it is 1 − (2.35
        // − 2.15) / 0.4 = 0.5 (fading out).
        float alpha = age < Theme.ToastIn ? age / Theme.ToastIn
                    : age < Theme.ToastIn + Theme.ToastHold ? 1f
                    : 1f - (age - Theme.ToastIn - Theme.ToastHold) / Theme.ToastOut;
        alpha = Mathf.Clamp01(alpha);
        // Steps under 0.02 are skipped during fades, but exactly 0 and 1 always get written.
        if (alpha == lastAlpha || (Mathf.Abs(alpha - lastAlpha) < 0.02f && alpha < 1f && alpha > 0f))
        {
            return;
        }
        lastAlpha = alpha;
        group.alpha = alpha;
    }

    internal void Destroy()
    {
        if (strip)
        {
            Object.Destroy(strip.gameObject);
        }
    }
}
