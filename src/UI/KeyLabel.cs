using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI;

/// <summary>
/// A key cap: the bound key's name in the key colour on a small dark plate, as wide as its text. The text shrinks down to its minimum size before the cap outgrows its owner; empty text hides the cap.
/// </summary>
internal sealed class KeyLabel
{
    private const float Pad = 4f;

    internal readonly RectTransform Root;

    private readonly TextMeshProUGUI text;
    private readonly float height;
    private string shown;

    internal KeyLabel(Transform parent, float fontSize, float min)
    {
        // Never shorter than the key cap height, even for a small font.
        height = Mathf.Max(Theme.KeyLabelH, fontSize);
        Root = UiKit.Sliced("Key", parent, HudArt.CleanButton, Theme.PlateBlack).rectTransform;
        UiKit.Place(Root, new Vector2(1, 0), new Vector2(1, 0), Vector2.zero, new Vector2(height, height));

        text = UiKit.NewText("Text", Root, "", fontSize, Theme.Key, TextAlignmentOptions.Center);
        UiKit.Stretch(text.rectTransform, Pad, 0f, Pad, 0f);
        text.enableAutoSizing = true;
        text.fontSizeMin = min;
        text.fontSizeMax = fontSize;
        Root.gameObject.SetActive(false);
    }

    /// <summary>Shows the key's name, sizing the cap to it; null or empty hides the cap.</summary>
    internal void Set(string value)
    {
        bool any = !string.IsNullOrEmpty(value);
        if (Root.gameObject.activeSelf != any) Root.gameObject.SetActive(any);
        // The same text again changes nothing, but visibility is still kept in step.
        if (!any || string.Equals(value, shown, System.StringComparison.Ordinal)) return;
        shown = value;
        text.text = value;
        // As wide as the text, but never wider than the owner: past that the text shrinks instead.
        var owner = Root.parent as RectTransform;
        // An owner not yet laid out, or one that is not a RectTransform, sets no limit.
        float room = owner && owner.rect.width > 0f ? Mathf.Max(height, owner.rect.width) : float.MaxValue;
        // Text 30 wide gives 30 + 8 = 38, kept between the height and the owner's width.
        float width = Mathf.Clamp(Mathf.Ceil(text.GetPreferredValues(value).x) + Pad * 2f, height, room);
        Root.sizeDelta = new Vector2(width, height);
    }

    /// <summary>Greys the text out while what it binds is unavailable.</summary>
    internal void SetDim(bool dim) => text.color = dim ? Theme.TextDisabled : Theme.Key;

    /// <summary>Over the owner's bottom-right corner, sticking out a little.</summary>
    internal void PlaceCorner() => UiKit.Place(Root, new Vector2(1, 0), new Vector2(1, 0), new Vector2(3f, -3f), Root.sizeDelta);

    /// <summary>Centred under the owner, <paramref name="gap"/> below its bottom edge.</summary>
    internal void PlaceBelow(float gap) => UiKit.Place(Root, new Vector2(0.5f, 0), new Vector2(0.5f, 1), new Vector2(0f, -gap), Root.sizeDelta);
}
