/*
 * Turns each `HcState.ItemGained` event into a row of a top-right list. Events are only queued by
 * the handler; `Tick` drains the queue, ages and fades the rows, shows or hides the feed, and
 * repositions the rows. `Add` either reuses the row already showing that pickup or takes one from
 * the spare stack. Rows that expire or are pushed out go back to the spare stack, so row objects
 * are built only when no spare one is left. Every change to the row list clears `laidOut`, so
 * positions are recomputed at most once per `Tick`. `Destroy` must be called to remove the event
 * handler.
 */
using System.Collections.Generic;
using TorvoNex.Mode;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI;

// What the army just picked up: a row per pickup under the run panel in the top-right corner,
// its picture, its name and how many came in, newest on top. A row holds for a few seconds, then
// fades out; the same pickup arriving again while its row is up adds to that row. With no rows
// left the feed hides itself.
internal sealed class LootFeed
{
    private const float Width = 300f;
    private const float RowH = 36f;
    private const float RowGap = 4f;
    private const float IconSize = 30f;
    private const float TopGap = 8f;
    /// <summary>
    /// When the feed is full, a new pickup releases the oldest row, which is the last in the list.
    /// </summary>
    private const int MaxRows = 6;
    /// <summary>
    /// A row stays fully opaque for 4 seconds after its latest gain, then fades to nothing over 1
    /// second, and is released at 5 seconds.
    /// </summary>
    private const float Hold = 4f;
    private const float FadeOut = 1f;

    private sealed class Row
    {
        internal RectTransform root;
        internal Image back;
        internal CanvasGroup group;
        internal RawImage icon;
        internal TextMeshProUGUI name;
        internal TextMeshProUGUI count;
        internal PickupIndex pickup;
        internal int amount;
        /// <summary>
        /// The time of the row's latest gain. It is reset on every gain, so a merged row restarts
        /// its hold.
        /// </summary>
        internal float born;
    }

    private readonly RectTransform root;
    // Newest first; rows that faded out wait in `spare` to be used again.
    private readonly List<Row> rows = new();
    private readonly Stack<Row> spare = new();
    private readonly Queue<KeyValuePair<PickupIndex, int>> arrived = new();
    /// <summary>
    /// True while each row's position matches its place in the list.
    /// </summary>
    private bool laidOut = true;

    internal LootFeed(Transform parent)
    {
        root = UiKit.NewRect("LootFeed", parent);
        // The height fits six rows of 36 + 4 = 40, which is 240. The y of -140 holds only until
        // `SetTop` moves the feed.
        UiKit.Place(root, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-8f, -140f), new Vector2(Width, MaxRows * (RowH + RowGap)));
        root.gameObject.SetActive(false);
        HcState.ItemGained += OnItemGained;
    }

    private void OnItemGained(PickupIndex pickup, int count) => arrived.Enqueue(new KeyValuePair<PickupIndex, int>(pickup, count));

    // Just below the run panel, whose height changes with its objectives.
    internal void SetTop(float top)
    {
        // For example, a run panel 120 tall puts the feed's top at y -128.
        var at = new Vector2(-8f, -Mathf.Round(top + TopGap));
        if (root.anchoredPosition != at) root.anchoredPosition = at;
    }

    internal void Tick()
    {
        float now = Time.unscaledTime;
        // All gains since the last frame are applied first, with one shared timestamp.
        while (arrived.Count > 0)
        {
            var next = arrived.Dequeue();
            Add(next.Key, next.Value, now);
        }

        // The loop walks backwards, so `Release`'s `RemoveAt` does not skip the row after the
        // removed one.
        for (int i = rows.Count - 1; i >= 0; i--)
        {
            Row row = rows[i];
            float age = now - row.born;
            if (age >= Hold + FadeOut)
            {
                Release(i);
                continue;
            }
            // For example, at age 4.25 the alpha is 1 - 0.25 / 1 = 0.75.
            float alpha = age < Hold ? 1f : 1f - (age - Hold) / FadeOut;
            if (row.group.alpha != alpha) row.group.alpha = alpha;
        }

        bool any = rows.Count > 0;
        if (root.gameObject.activeSelf != any) root.gameObject.SetActive(any);
        if (!laidOut) Layout();
    }

    private void Add(PickupIndex pickup, int count, float now)
    {
        // An invalid index or a pickup with no definition drops the gain without a row or a sound.
        PickupDef def = pickup.isValid ? PickupCatalog.GetPickupDef(pickup) : null;
        if (def == null) return;
        Row row = null;
        for (int i = 0; i < rows.Count && row == null; i++)
            if (rows[i].pickup.value == pickup.value) { row = rows[i]; rows.RemoveAt(i); }
        if (row == null)
        {
            // This happens only when no row matches. The oldest row is freed first, so the list
            // never holds more than six.
            if (rows.Count >= MaxRows) Release(rows.Count - 1);
            row = spare.Count > 0 ? spare.Pop() : NewRow();
            row.pickup = pickup;
            // A reused row starts counting again from zero.
            row.amount = 0;
            row.root.gameObject.SetActive(true);
            row.icon.enabled = PickupIcons.Apply(row.icon, def);
            // The background takes the rarity's dark colour but keeps the theme backdrop's
            // transparency.
            row.back.color = new Color(def.darkColor.r, def.darkColor.g, def.darkColor.b, Theme.Backdrop.a);
            row.name.text = Language.GetString(def.nameToken);
        }
        // A count below 1 still counts as 1. For example, gains of 2 and then 3 read "+5".
        row.amount += Mathf.Max(1, count);
        row.count.text = "+" + row.amount;
        row.born = now;
        // Full alpha is restored, which also revives a row that had started fading.
        row.group.alpha = 1f;
        rows.Insert(0, row);
        laidOut = false;
        UiSound.Pickup();
    }

    private void Release(int index)
    {
        Row row = rows[index];
        rows.RemoveAt(index);
        row.root.gameObject.SetActive(false);
        spare.Push(row);
        laidOut = false;
    }

    private void Layout()
    {
        // The flag is set first, so the layout runs once until the list changes again.
        laidOut = true;
        for (int i = 0; i < rows.Count; i++)
            rows[i].root.anchoredPosition = new Vector2(0f, -i * (RowH + RowGap));
    }

    private Row NewRow()
    {
        var row = new Row();
        row.back = UiKit.Sliced("Row", root, HudArt.BackdropFaded, Theme.Backdrop);
        row.root = row.back.rectTransform;
        UiKit.Place(row.root, new Vector2(1f, 1f), new Vector2(1f, 1f), Vector2.zero, new Vector2(Width, RowH));
        row.group = row.root.gameObject.AddComponent<CanvasGroup>();
        // Rows do not block raycasts, so clicks pass through them to whatever lies beneath.
        row.group.blocksRaycasts = false;
        row.icon = UiKit.NewRawImage("Icon", row.root, null, Color.white);
        UiKit.Place(row.icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(16f, 0f), new Vector2(IconSize, IconSize));
        row.name = UiKit.NewText("Name", row.root, "", Theme.SizeBody, Theme.Text, TextAlignmentOptions.MidlineLeft);
        // The name starts 24 + 30 = 54 units in, right of the picture, and stops 60 units short of
        // the right edge, where the count goes.
        UiKit.Stretch(row.name.rectTransform, 24f + IconSize, 0f, 60f, 0f);
        row.name.enableAutoSizing = true;
        row.name.fontSizeMin = 12f;
        row.name.fontSizeMax = Theme.SizeBody;
        row.name.overflowMode = TextOverflowModes.Ellipsis;
        row.count = UiKit.NewText("Count", row.root, "", Theme.SizeBody, Theme.Money, TextAlignmentOptions.MidlineRight);
        // A left inset of 300 - 60 = 240 and a right inset of 16 leave the count a 44-unit slot at
        // the right end of the row.
        UiKit.Stretch(row.count.rectTransform, Width - 60f, 0f, 16f, 0f);
        return row;
    }

    internal void Destroy()
    {
        // The handler is removed before the panel is destroyed; otherwise later gains would still
        // be queued for a dead feed.
        HcState.ItemGained -= OnItemGained;
        if (root) Object.Destroy(root.gameObject);
    }
}
