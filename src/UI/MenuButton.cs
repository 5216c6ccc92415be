using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI;

/// <summary>
/// A text button: a sliced plate with a centred label, outlined on hover. The disabled state greys the plate and the label without rebuilding anything; the caller writes the label.
/// </summary>
internal sealed class MenuButton
{
    /// <summary>
    /// Pixels kept clear between the label and each side edge of the plate.
    /// </summary>
    private const float LabelInset = 8f;

    internal readonly RectTransform Root;
    internal readonly TextMeshProUGUI Label;
    internal bool Hover { get; private set; }

    private readonly Image plate;
    private readonly HoverOutline hover;

    private bool enabled = true;
    /// <summary>
    /// Stays false until the first Refresh, so that call always applies the colours, even when the
    /// first state matches the default of enabled.
    /// </summary>
    private bool known;

    internal MenuButton(Transform parent, string name, Vector2 size, float fontSize)
    {
        Root = UiKit.NewRect(name, parent);
        Root.anchorMin = Root.anchorMax = new Vector2(0, 1); // positioned by its top-left corner
        Root.pivot = new Vector2(0, 1);
        Root.sizeDelta = size;

        plate = UiKit.Sliced("Plate", Root, HudArt.CleanButton, Theme.Button);
        UiKit.Stretch(plate.rectTransform, 0f, 0f, 0f, 0f);

        Label = UiKit.NewText("Label", Root, "", fontSize, Theme.Text, TextAlignmentOptions.Center);
        UiKit.Stretch(Label.rectTransform, LabelInset, 0f, LabelInset, 0f);
        hover = HoverOutline.ForButton(Root);
    }

    /// <summary>Places the top-left corner <paramref name="yDown"/> below the top of the parent.</summary>
    internal void SetPosition(float x, float yDown) => Root.anchoredPosition = new Vector2(x, -yDown);

    /// <summary>One frame's state: reads hover, then recolours only when the enabled state changed.</summary>
    internal bool Refresh(Vector2 mouse, bool isEnabled)
    {
        // A button that is hidden anywhere up its hierarchy never reports hover, so Clicked cannot
        // fire for it.
        Hover = Root.gameObject.activeInHierarchy && UiKit.Contains(Root, mouse);
        hover.Tick(Hover && isEnabled);

        if (known && isEnabled == enabled) return Hover;
        known = true; enabled = isEnabled;

        plate.color = enabled ? Theme.Button : Theme.ButtonDisabled;
        Label.color = enabled ? Theme.Text : Theme.TextDisabled;
        return Hover;
    }

    internal bool Clicked(bool mouseDown)
    {
        // Uses the hover and enabled state from the last Refresh, so Refresh has to run earlier in
        // the same frame.
        if (!(enabled && Hover && mouseDown)) return false;
        UiSound.Click();
        return true;
    }
}
