using TorvoNex.Client;
using TorvoNex.Mode;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI
{
    /// <summary>
    /// A colour and a glyph per index; an index out of range takes the
    /// nearest entry.
    /// </summary>
    internal static class CommanderLook
    {
        private static readonly Color[] Colors =
        {
            new Color(1f, 0.46f, 0.20f, 1f), // orange
            new Color(0.36f, 0.92f, 0.50f, 1f), // green
            new Color(1f, 0.80f, 0.24f, 1f), // gold
            new Color(0.76f, 0.48f, 1f, 1f), // violet
        };

        private static readonly Glyph[] Glyphs =
        {
            Glyph.OrbitalStrike,
            Glyph.Medic,
            Glyph.WarCry,
            Glyph.Mark,
        };

        /// <summary>
        /// Clamped, so any int is valid: -1 gives the first entry, 7 the last.
        /// </summary>
        internal static Color ColorOf(int index)
        {
            return Colors[Mathf.Clamp(index, 0, Colors.Length - 1)];
        }

        internal static Glyph GlyphOf(int index)
        {
            return Glyphs[Mathf.Clamp(index, 0, Glyphs.Length - 1)];
        }
    }
}
