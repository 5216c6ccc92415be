/*
 * Records cosmetic feedback as entries in two shared lists, popups and pings, each stamped with
 * unscaled time so the stamp ignores time scale; Confirm just plays the UI click.
 */
using System.Collections.Generic;
using TorvoNex.UI;
using UnityEngine;

namespace TorvoNex.Client
{
    /// <summary>
    /// Shared cosmetic feedback: floating text popups and brief ping markers at world positions.
    /// </summary>
    internal static class Feedback
    {
        internal struct PopupText { internal string text; internal Vector3 position; internal Color color; internal float born; }
        internal struct PingMarker { internal Vector3 position; internal Color color; internal float born; internal float life; internal float size; }

        internal static readonly List<PopupText> Popups = new List<PopupText>(16);
        internal static readonly List<PingMarker> Pings = new List<PingMarker>(16);

        internal static void Popup(string text, Vector3 world, Color color)
        {
            // Caps popups at 41: with 41 stored, the oldest at index 0 is dropped before the new
            // one is added.
            if (Popups.Count > 40) Popups.RemoveAt(0);
            Popups.Add(new PopupText { text = text, position = world, color = color, born = Time.unscaledTime });
        }

        internal static void Ping(Vector3 world, Color color, float size)
        {
            // Every ping gets the same life of 0.7; only the size varies per call.
            Pings.Add(new PingMarker { position = world, color = color, born = Time.unscaledTime, life = 0.7f, size = size });
        }

        internal static void Confirm() => UiSound.Click();
    }
}
