/*
 * Draws one ability slot and keeps it in step with the skill's state. The constructor stacks
 * children in drawing order: plate, ready frame, icon, cooldown overlay, seconds, stock, flash,
 * optional auto-switch box, key label and hover outline. Later siblings draw over earlier ones.
 * `Refresh` is meant to run every frame. It stores the last value it applied to each element and
 * only touches the UI when that value changes. It returns the hover state and reports the moment
 * the skill turns ready, which starts the flash. `Clicked` relies on the hover and skill state
 * from the latest `Refresh`, so it belongs after that call.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI;

// One ability: the icon in its plate, the cooldown drawn over it, and the key under it.
internal sealed class SkillSlot
{
    /// <summary>
    /// Keeps the icon and the cooldown overlay 3 units inside the plate on every side.
    /// </summary>
    private const float IconInset = 3f;
    private const float CheckboxSize = 17f;
    private static readonly Color Cooling = Color.gray;
    private static readonly Color SecondsColor = new(0.953f, 0.953f, 0.953f, 1f);

    internal readonly RectTransform Root;
    private readonly Image icon;
    private readonly Image readyFrame;
    private readonly Image flash;
    private readonly RawImage remap;
    private readonly Image sweep;
    private readonly TextMeshProUGUI seconds;
    private readonly TextMeshProUGUI stock;
    private readonly KeyLabel key;
    private readonly Image checkbox;
    private readonly HoverOutline hover;
    /// <summary>
    /// While false, the next `Refresh` always applies the state and never reports `becameReady`.
    /// </summary>
    private bool known;
    private bool hasSkill = true;
    private bool ready = true;
    /// <summary>
    /// The -1 sentinels make the first comparison in `Refresh` always differ, so every element is
    /// written once.
    /// </summary>
    private float shownPart = -1f;
    private int shownSeconds = -1;
    private int shownStock = -1;
    private bool? shownAuto;
    private bool active;
    /// <summary>
    /// A negative value means no flash is running. From 0 upward it counts unscaled seconds since
    /// the flash began.
    /// </summary>
    private float flashAge = -1f;

    internal bool Hover { get; private set; }

    internal SkillSlot(Transform parent, string name, float size, bool autoSwitch)
    {
        Root = UiKit.NewRect(name, parent);
        Root.anchorMax = Root.anchorMin = new Vector2(0, 0);
        Root.pivot = new Vector2(0, 0);
        Root.sizeDelta = new Vector2(size, size);

        UiKit.Stretch(UiKit.Sliced("Plate", Root, HudArt.SkillPlate, Theme.Plate).rectTransform, 0, 0, 0, 0);
        readyFrame = UiKit.Sliced("Ready", Root, HudArt.HighlightThin, Theme.Highlight);
        // Negative offsets let the frame reach 2 units past the slot edge on each side.
        UiKit.Stretch(readyFrame.rectTransform, -2, -2, -2, -2);
        icon = UiKit.NewImage("Icon", Root, null, Color.white);
        icon.preserveAspect = true;
        UiKit.Stretch(icon.rectTransform, IconInset, IconInset, IconInset, IconInset);
        // Where the cooldown material and its remap texture are available, the cooldown is drawn
        // with them; otherwise a black radial fill stands in.
        Material remapMaterial = HudArt.CooldownMaterial;
        if (remapMaterial && HudArt.CooldownRemap)
        {
            // Starts fully transparent and disabled. `Refresh` enables it only while some cooldown
            // remains.
            remap = UiKit.NewRawImage("Cooldown", Root, HudArt.CooldownRemap, new Color(1f, 1f, 1f, 0f));
            remap.material = remapMaterial;
            UiKit.Stretch(remap.rectTransform, IconInset, IconInset, IconInset, IconInset);
            remap.enabled = false;
        }
        else
        {
            sweep = UiKit.NewImage("Cooldown", Root, UiKit.White, new Color(0, 0, 0, 0.62f));
            UiKit.Stretch(sweep.rectTransform, IconInset, IconInset, IconInset, IconInset);
            sweep.type = Image.Type.Filled;
            sweep.fillMethod = Image.FillMethod.Radial360;
            // Counter-clockwise from 12 o'clock.
            sweep.fillOrigin = (int)Image.Origin360.Top;
            sweep.fillClockwise = false;
            sweep.fillAmount = 0f;
        }
        // The countdown font scales with the slot: a size of 50 gives `Mathf.Round(23)`, so 23.
        seconds = UiKit.NewText("Seconds", Root, "", Mathf.Round(size * 0.46f), SecondsColor,
                                TextAlignmentOptions.Center);
        UiKit.Stretch(seconds.rectTransform, 0, 0, 0, 0);
        stock = UiKit.NewText("Stock", Root, "", 16f, Theme.TextHud, TextAlignmentOptions.Right);
        UiKit.Place(stock.rectTransform, new Vector2(1, 1), new Vector2(1, 0), new Vector2(-1, 0),
                    new Vector2(size, 18f));
        flash = UiKit.NewImage("Flash", Root, HudArt.FlashSquare, Theme.Flash);
        UiKit.Stretch(flash.rectTransform, 0, 0, 0, 0);
        // Scaled so the flash spills past the slot's edges.
        flash.rectTransform.localScale = new Vector3(1.35f, 1.35f, 1f);
        flash.enabled = false;

        // The auto-switch box sits in the icon's top-left corner.
        if (autoSwitch)
        {
            checkbox = UiKit.NewImage("Auto", Root, HudArt.CheckboxOn, Color.white);
            UiKit.Place(checkbox.rectTransform, new Vector2(0, 1), new Vector2(0.5f, 0.5f),
                        new Vector2(2, -2), new Vector2(CheckboxSize, CheckboxSize));
            checkbox.enabled = false;
        }
        key = new KeyLabel(Root, Theme.KeyLabelH, 16f);
        key.PlaceBelow(3f);
        hover = HoverOutline.ForIcon(Root);
    }

    internal void SetPosition(float x, float y) => Root.anchoredPosition = new Vector2(x, y);
    internal void SetKey(string text) => key.Set(text);
    internal void SetIcon(Sprite sprite)
    {
        if (icon.sprite == sprite)
        {
            return;
        }
        icon.sprite = sprite;
        // A null sprite converts to false, so clearing the sprite hides the icon.
        icon.enabled = sprite;
    }

    internal bool OverCheckbox(Vector2 mouse) =>
        checkbox && checkbox.enabled && UiKit.Contains(checkbox.rectTransform, mouse);

    internal bool Refresh(Vector2 mouse, bool has, float left, float total, int charges, bool? auto,
                          out bool becameReady)
    {
        Hover = Root.gameObject.activeInHierarchy && UiKit.Contains(Root, mouse);
        hover.Tick(Hover && has);
        bool isReady = has && left <= 0f;
        // True only on a change from "has the skill, not ready" to "has the skill, ready". Gaining
        // a skill that is already ready does not flash, and neither does the first call.
        becameReady = known && has && hasSkill && isReady && !ready;
        if (becameReady)
        {
            flashAge = 0f;
        }

        if (!known || has != hasSkill || isReady != ready)
        {
            known = true;
            hasSkill = has;
            ready = isReady;
            readyFrame.enabled = isReady;
            // The icon is only greyed while the skill exists and is cooling down.
            icon.color = isReady || !has ? Color.white : Cooling;
            key.SetDim(!has);
        }

        float part = has && !isReady && total > 0f ? Mathf.Clamp01(left / total) : 0f;
        // Changes of 0.002 or less are ignored, but reaching or leaving zero is always applied:
        // going from 0.001 to 0 passes the second test even though the difference is under the
        // threshold.
        if (Mathf.Abs(part - shownPart) > 0.002f || (part == 0f) != (shownPart == 0f))
        {
            shownPart = part;
            if (remap)
            {
                // `part` is the fraction still cooling down; the remap fades out as it runs out.
                remap.enabled = part > 0f;
                // With 3 of 10 seconds left, `part` is 0.3 and the overlay alpha is 0.7.
                remap.color = new Color(1f, 1f, 1f, 1f - part);
            }
            else
            {
                sweep.fillAmount = part;
            }
        }
        // Rounds up, so 0.2 seconds left shows "1". Ready, or no skill, shows nothing.
        int shown = has && !isReady ? Mathf.CeilToInt(left) : 0;
        if (shown != shownSeconds)
        {
            shownSeconds = shown;
            seconds.text = shown > 0 ? shown.ToString() : "";
        }
        // A lone charge shows no number. Only counts above 1 appear.
        int count = has && charges > 1 ? charges : 0;
        if (count != shownStock)
        {
            shownStock = count;
            stock.text = count > 0 ? count.ToString() : "";
        }
        if (checkbox)
        {
            // Null hides the box. Having no skill hides it whatever `auto` says.
            bool? enabled = has ? auto : null;
            if (enabled != shownAuto)
            {
                shownAuto = enabled;
                checkbox.enabled = enabled.HasValue;
                if (enabled.HasValue)
                {
                    checkbox.sprite = enabled.Value ? HudArt.CheckboxOn : HudArt.CheckboxOff;
                }
            }
        }
        TickFlash();
        return Hover;
    }

    // While active, the ready frame pulses; when it stops, the frame goes back to its usual state.
    internal void SetActive(bool value)
    {
        if (value)
        {
            active = true;
            readyFrame.enabled = true;
            const float ActivePulseSpeed = 8f;
            // The pulse repeats about every 0.785 seconds (2π / 8), and the alpha swings between
            // 0.45 and 1.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * ActivePulseSpeed);
            readyFrame.color = new Color(1f, 1f, 1f, 0.45f + 0.55f * pulse);
        }
        else if (active)
        {
            active = false;
            readyFrame.color = Theme.Highlight;
            // Restores the frame to what `Refresh` last decided, since `Refresh` only rewrites it
            // when the ready state changes.
            readyFrame.enabled = ready && hasSkill;
        }
    }

    private void TickFlash()
    {
        if (flashAge < 0f)
        {
            return;
        }
        flashAge += Time.unscaledDeltaTime;
        // `v` runs from 0 to 1 across `Theme.FlashTime`. Alpha `1 - v²` fades slowly at first,
        // then faster: at 0.225 seconds, `v` is 0.5 and the alpha is 0.75.
        float v = flashAge / Theme.FlashTime;
        if (v >= 1f)
        {
            flashAge = -1f;
            flash.enabled = false;
            return;
        }
        flash.enabled = true;
        Color color = Theme.Flash;
        color.a = 1f - v * v;
        flash.color = color;
    }

    internal bool Clicked(bool mouseDown)
    {
        // Uses `hasSkill` and `Hover` as the latest `Refresh` left them.
        if (!(hasSkill && Hover && mouseDown))
        {
            return false;
        }
        UiSound.Click();
        return true;
    }
}
