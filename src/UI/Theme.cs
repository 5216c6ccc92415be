/*
 * Holds constant colours, font sizes, spacing, animation timings and camera values that the HUD
 * classes read directly. Colours are built once from packed 0xRRGGBB integers. Some also exist as
 * hex strings for rich-text markup, and the matching pairs use the same six digits in both forms.
 */
using UnityEngine;

namespace TorvoNex.UI;

// Shared colours, text sizes, spacing and timings for the HUD.
internal static class Theme
{
    /// <summary>
    /// These strings repeat the digits of the matching `Color` fields below, such as `HexHud` and
    /// `TextHud`, so a change to one needs the same change to the other.
    /// </summary>
    internal const string HexMoney = "#FFFCC4";
    internal const string HexKey = "#FFFF00";
    internal const string HexSub = "#CCD3E0";
    internal const string HexMuted = "#8990A7";
    internal const string HexHealing = "#9CE562";
    internal const string HexDeath = "#FE7C7C";
    internal const string HexHud = "#BFD8F0";
    internal const string HexDamage = "#E5C962";
    /// <summary>
    /// Shifts out each byte of a 0xRRGGBB value: bits 16 to 23 give red, bits 8 to 15 green and
    /// bits 0 to 7 blue, each divided by 255 into the 0–1 range. Alpha is passed separately and
    /// defaults to opaque.
    /// </summary>
    private static Color Hex(uint rgb, float alpha = 1f) => new(
        (rgb >> 16 & 0xFFu) / 255f, (rgb >> 8 & 0xFFu) / 255f, (rgb & 0xFFu) / 255f, alpha);

    internal static readonly Color Text = Color.white;
    internal static readonly Color TextBody = Hex(0xDBDBDB);
    internal static readonly Color TextHud = Hex(0xBFD8F0);
    internal static readonly Color TextSub = Hex(0xCCD3E0);
    internal static readonly Color TextMuted = Hex(0x8990A7);
    internal static readonly Color TextDisabled = Hex(0x898989);
    internal static readonly Color Money = Hex(0xFFFCC4);
    internal static readonly Color Key = Hex(0xFFFF00);
    internal static readonly Color Damage = Hex(0xE5C962);
    internal static readonly Color Healing = Hex(0x9CE562);
    internal static readonly Color Utility = Hex(0x95CDE5);
    internal static readonly Color Death = Hex(0xFE7C7C);

    // The HUD's own backdrops and chrome.
    internal static readonly Color Plate = Hex(0x1A031A, 0.576f);
    internal static readonly Color PlateBlack = Hex(0x000000, 0.545f);
    internal static readonly Color PlateStrong = Hex(0x050404, 0.706f);
    internal static readonly Color ClusterFrame = Hex(0xAABBC3, 0.196f);
    internal static readonly Color MoneyStrip = Hex(0xC5BD90, 0.133f);
    internal static readonly Color Button = Hex(0x536778, 1f);
    internal static readonly Color ButtonHover = Hex(0xFCFFB1, 0.733f);
    internal static readonly Color ButtonPressed = Hex(0xBDC071, 0.984f);
    internal static readonly Color ButtonDisabled = Hex(0x413333, 0.714f);
    internal static readonly Color ButtonOutline = Hex(0xFFFFFF, 0.286f);
    internal static readonly Color Highlight = Color.white;
    internal static readonly Color TooltipTitle = Hex(0x000000, 0.937f);
    internal static readonly Color TooltipBody = Hex(0x000000, 0.86f);
    internal static readonly Color TooltipOutline = Hex(0x7190A4, 1f);
    internal static readonly Color WindowBody = Hex(0x070606, 0.97f);
    internal static readonly Color WindowHeader = Hex(0x534857, 1f);
    internal static readonly Color WindowInner = Hex(0x39323C, 1f);
    internal static readonly Color WindowDim = Hex(0x000000, 0.42f);
    internal static readonly Color Strip = Hex(0x536778, 0.87f);
    internal static readonly Color StripBox = Hex(0x000000, 0.776f);
    internal static readonly Color CardFace = Hex(0x302525, 0.94f);
    internal static readonly Color CardName = Hex(0x0F1011, 0.59f);
    internal static readonly Color Flash = Hex(0xAEF1FF, 1f);
    internal static readonly Color Backdrop = Hex(0x000000, 0.53f);
    internal static readonly Color AllyCard = Hex(0x000000, 0.247f);
    internal static readonly Color Dead = Hex(0xE92B2B, 1f);

    internal const float SizeWindowTitle = 30f;
    internal const float SizeMoney = 28f;
    internal const float SizeName = 24f;
    internal const float SizeTooltipTitle = 22f;
    internal const float SizeBody = 18f;
    internal const float SizeKey = 16f;
    internal const float SizeSmall = 13f;
    internal const float SizeCooldown = 26f;

    internal const float Unit = 4f;
    internal const float Margin = 16f;
    internal const float Inset = 6f;
    internal const float Gap = 6f;
    internal const float GroupGap = 12f;

    internal const float KeyLabelH = 20f;

    internal const float TooltipWidth = 400f;
    internal const float TooltipPad = 12f;

    internal const float ClusterTilt = 6f;

    internal const float HudCameraFov = 60f;
    internal const float HudPlaneDistance = 12.35f;

    /// <summary>
    /// Hover, window, flash and toast durations are in seconds.
    /// </summary>
    internal const float HoverIn = 0.06f;
    internal const float HoverScale = 1.1f;

    internal const float WindowIn = 0.2f;
    internal const float WindowOut = 0.12f;
    internal const float WindowPan = 24f;
    /// <summary>
    /// `SkillSlot` fades its ready flash over this many unscaled seconds.
    /// </summary>
    internal const float FlashTime = 0.45f;
    internal const float ToastIn = 0.15f;
    /// <summary>
    /// `ToastView` adds the fade-in, this hold and the fade-out, so a message lasts 0.15 + 2 + 0.4
    /// = 2.55 seconds.
    /// </summary>
    internal const float ToastHold = 2f;
    internal const float ToastOut = 0.4f;

    internal const float CoinSoundGap = 0.12f;
}
