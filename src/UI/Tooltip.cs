using RoR2;
using UnityEngine;

namespace TorvoNex.UI;

// What a hovered element asks the shared tooltip to show this frame. An element that is not
// hovered clears its request.
internal static class Tooltip
{
    /// <summary>
    /// Stays true until some element calls `Clear`; all elements share this one request.
    /// </summary>
    internal static bool Requested { get; private set; }
    internal static string Title { get; private set; }
    internal static string Body { get; private set; }
    internal static Color Bar { get; private set; }

    internal static void Show(string title, string body, Color? bar = null)
    {
        Requested = true;
        // Null text becomes empty so the view never reads null; the bar defaults to the tooltip
        // title colour.
        Title = title ?? "";
        Body = body ?? "";
        Bar = bar ?? Theme.TooltipTitle;
    }

    internal static void Clear() => Requested = false;

    // The survivor's own body tint, its brightness capped at 0.7.
    internal static Color SurvivorBar(CharacterBody body)
    {
        if (!body)
        {
            return Theme.TooltipTitle;
        }
        // Only value is capped, keeping hue and saturation: v 0.9 becomes 0.7, and v 0.5 is
        // unchanged.
        Color.RGBToHSV(body.bodyColor, out float h, out float s, out float v);
        return Color.HSVToRGB(h, s, Mathf.Min(v, 0.7f));
    }

    /// <summary>
    /// An empty key yields no text at all rather than an empty style tag.
    /// </summary>
    internal static string KeyHint(string key) =>
        string.IsNullOrEmpty(key) ? "" : "<style=cKeyBinding>" + key + "</style>";
}
