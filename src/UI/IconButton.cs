using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI;

/// <summary>
/// A square button built from a glyph: a sliced plate, the icon inset from the edges, the key label in the corner or below. Hover and active state recolour the plate and icon without rebuilding anything.
/// </summary>
internal sealed class IconButton
{
    private const float IconInset = 4f;
    private const float KeyCorner = 9f;

    private static readonly Color IconNormal = new(1, 1, 1, 0.90f);
    private static readonly Color IconOff = new(Theme.TextDisabled.r, Theme.TextDisabled.g, Theme.TextDisabled.b, 0.45f);
    private static readonly Color PlateActive = Color.Lerp(Theme.Plate, Color.white, 0.14f);

    internal readonly RectTransform Root;
    internal bool Hover { get; private set; }

    private readonly Image plate;
    private readonly Image icon;
    private readonly Image activeFrame;
    private readonly KeyLabel key;
    private readonly HoverOutline hover;

    private bool active;
    private bool enabled = true;
    private bool known;

    internal IconButton(Transform parent, string name, float size, Sprite sprite, bool keyInCorner = true)
    {
        Root = UiKit.NewRect(name, parent);
        Root.anchorMin = Root.anchorMax = new Vector2(0, 1); // positioned by its top-left corner
        Root.pivot = new Vector2(0, 1);
        Root.sizeDelta = new Vector2(size, size);

        plate = UiKit.Sliced("Plate", Root, HudArt.SkillPlate, Theme.Plate);
        UiKit.Stretch(plate.rectTransform, 0f, 0f, 0f, 0f);

        icon = UiKit.NewImage("Icon", Root, sprite, IconNormal, false);
        icon.preserveAspect = true;
        // With the key in the corner, two edges keep 9 units clear for the label instead of 4.
        if (keyInCorner)
            UiKit.Stretch(icon.rectTransform, IconInset, KeyCorner, KeyCorner, IconInset);
        else
            UiKit.Stretch(icon.rectTransform, IconInset, IconInset, IconInset, IconInset);

        // A bright frame drawn just outside the plate edge when the toggle is on.
        activeFrame = UiKit.Sliced("Active", Root, HudArt.HighlightThin, Theme.Highlight);
        // Negative offsets push the frame 2 units outside the plate on every side.
        UiKit.Stretch(activeFrame.rectTransform, -2f, -2f, -2f, -2f);
        activeFrame.enabled = false;

        key = keyInCorner ? new KeyLabel(Root, 14f, 12f) : new KeyLabel(Root, 15f, 13f);
        if (keyInCorner) key.PlaceCorner();
        else key.PlaceBelow(2f);
        hover = HoverOutline.ForIcon(Root, 2f);
    }

    /// <summary>
    /// Y is measured downward from the top-left anchor, so SetPosition(10, 20) gives
    /// anchoredPosition (10, -20).
    /// </summary>
    internal void SetPosition(float x, float y) => Root.anchoredPosition = new Vector2(x, -y);

    internal void SetIcon(Sprite sprite)
    {
        if (icon.sprite != sprite) icon.sprite = sprite;
    }

    internal void SetKey(string text) => key.Set(text);

    /// <summary>One frame's state: reads hover, then recolours only when the enabled or active state changed.</summary>
    internal bool Refresh(Vector2 mouse, bool isEnabled, bool isActive)
    {
        // A hidden button never reports hover, even with the mouse over its rect.
        Hover = Root.gameObject.activeInHierarchy && UiKit.Contains(Root, mouse);
        hover.Tick(Hover && isEnabled);

        // Colours are cached, so an unchanged enabled and active pair skips all the recolouring
        // below.
        if (known && isEnabled == enabled && isActive == active) return Hover;
        // Active is stored only while enabled, so a disabled button never shows the frame or the
        // brighter plate.
        known = true; enabled = isEnabled; active = isActive && isEnabled;

        icon.color = !enabled ? IconOff : active ? Color.white : IconNormal;
        plate.color = active ? PlateActive : Theme.Plate;
        activeFrame.enabled = active;
        key.SetDim(!enabled);
        return Hover;
    }

    internal bool Clicked(bool mouseDown)
    {
        // Uses the state from the last Refresh, so call Refresh first each frame.
        if (!(enabled && Hover && mouseDown)) return false;
        UiSound.Click();
        return true;
    }
}
