/*
 * Shows a two-column help window listing key bindings under section headers. Entries live in one
 * static list shared by every instance: callers append lines, headers and column breaks with Add,
 * Section and NextColumn, or reset with Clear. Each time Toggle opens the window, Rebuild
 * recreates all rows from that list, so changes made while it is open appear only after it is
 * closed and reopened. The window height is then set from the taller column.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TorvoNex;

namespace TorvoNex.UI
{
    internal sealed class HelpOverlay
    {
        private const float BodyW = 1440f;
        private const float ColumnGap = 48f;
        /// <summary>
        /// Each column is (1440-48)/2 = 696 wide; the keys area takes 236 of that and the
        /// description the remaining 460.
        /// </summary>
        private const float ColumnW = (BodyW - ColumnGap) / 2f;
        private const float KeysW = 236f;
        private const float RowH = 30f;
        private const float SectionH = 40f;

        // Breathing room above a header that follows other entries in the same column.
        private const float SectionGap = 10f;
        private readonly Window window;
        private readonly RectTransform rowsHost;
        /// <summary>
        /// Static, so registrations outlive any overlay instance and are seen by all of them.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();
        private static readonly Color Rule = new Color(1f, 1f, 1f, 0.14f);

        internal static void Add(string keys, string what) => Entries.Add(new Entry
        { kind = Kind.Line, keys = keys, what = what });

        internal static void Section(string title) => Entries.Add(new Entry { kind = Kind.Section, what = title });

        internal static void NextColumn() => Entries.Add(new Entry { kind = Kind.Column });

        internal static void Clear() => Entries.Clear();

        internal HelpOverlay(Transform parent)
        {
            window = new Window(parent, "Help", new Vector2(1478f, 600f));
            rowsHost = UiKit.NewRect("Rows", window.Body);
            UiKit.Stretch(rowsHost, 0, 0, 0, 0);
        }

        internal bool Visible => window.Visible;

        internal bool Contains(Vector2 screenPoint) => window.Contains(screenPoint);

        internal void Toggle()
        {
            // Opening always rebuilds, so the list is re-read on every show.
            if (window.Visible)
            {
                Hide();
                return;
            }

            window.Show();
            Rebuild();
            UiSound.Click();
        }

        internal void Hide() => window.Hide(false);

        internal void Tick() => window.Tick();

        private void Rebuild()
        {
            window.Title.text = Loc.Get("TORVONEX_HELP_TITLE");
            window.Note.text = Loc.Get("TORVONEX_HELP_CLOSE");
            // Old rows are removed back to front; Object.Destroy acts at the end of the frame, so
            // for that frame they coexist with the new rows.
            for (int i = rowsHost.childCount - 1; i >= 0; i--)
                Object.Destroy(rowsHost.GetChild(i).gameObject);

            int column = 0;
            float colTop = 0, height = 0;
            for (int i = 0; i < Entries.Count; i++)
            {
                Entry entry = Entries[i];
                // Column 0 starts at x 0 and column 1 at 744.
                float x = column * (ColumnW + ColumnGap);
                switch (entry.kind)
                {
                    case Kind.Column:
                        // column is capped at 1, so any further break restarts the second column
                        // from its top.
                        height = Mathf.Max(height, colTop);
                        column = Mathf.Min(1, column + 1);
                        colTop = 0;
                        continue;
                    case Kind.Section:
                        // The gap is added only when the header is not first in its column; the
                        // header is 32 high, the rule sits at 35 and the next row starts at 40.
                        float secTop = colTop > 0 ? colTop + SectionGap : colTop;
                        TMP_Text head = UiKit.NewText("Section", rowsHost, entry.what, 22f,
                            Theme.Text, TextAlignmentOptions.BottomLeft);
                        Place(head.rectTransform, x, secTop, ColumnW, 32f);
                        Place(UiKit.NewImage("Rule", rowsHost, UiKit.White, Rule, false)
                            .rectTransform, x, secTop + SectionH - 5, ColumnW, 1);
                        colTop = secTop + SectionH;
                        break;
                    default:
                        Image chip = UiKit.Sliced("Keys", rowsHost, HudArt.Plate, Theme.WindowInner);
                        TextMeshProUGUI keys = UiKit.NewText("Text", chip.rectTransform, entry.keys,
                            16f, Theme.TextHud, TextAlignmentOptions.Center);
                        UiKit.Stretch(keys.rectTransform, 6, 0, 6, 0);
                        Fit(keys, 11f, 16f);
                        // The chip hugs its binding's width, capped to the keys column.
                        float chipW = Mathf.Min(KeysW - 12f, keys.GetPreferredValues(entry.keys).x + 14);
                        // The 22-high chip sits 4 below the row top, centering it in the 30-high
                        // row; a binding measuring 50 wide gives a 64-wide chip, and anything over
                        // 210 is held to 224.
                        Place(chip.rectTransform, x, colTop + 4, chipW, 22);
                        TextMeshProUGUI what = UiKit.NewText("What", rowsHost, entry.what, 18f,
                            Theme.TextBody, TextAlignmentOptions.MidlineLeft);
                        Place(what.rectTransform, x + KeysW, colTop, ColumnW - KeysW, RowH);
                        Fit(what, 12f, 18f);
                        colTop += RowH;
                        break;
                }
            }

            // The last column's height is recorded only here, since no break follows it.
            height = Mathf.Max(height, colTop);
            window.SetSize(new Vector2(window.Panel.sizeDelta.x, Window.HeightFor(height)));
            window.FitToScreen();
        }

        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            // Layout y grows downward from the top while anchored UI y grows up, hence the
            // negation.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        private static void Fit(TextMeshProUGUI text, float min, float max)
        {
            // No wrapping, auto-size between min and max, then an ellipsis keep each label on one
            // line within its box.
            text.enableWordWrapping = false;
            text.enableAutoSizing = true;
            text.fontSizeMin = min;
            text.fontSizeMax = max;
            text.overflowMode = TextOverflowModes.Ellipsis;
        }

        internal void Destroy() => window.Destroy();

        private struct Entry
        {
            /// <summary>
            /// Line uses keys and what; Section uses only what, as its title; Column uses neither.
            /// </summary>
            internal Kind kind;
            internal string keys;
            internal string what;
        }

        private enum Kind
        {
            Line,
            Section,
            Column
        }
    }
}
