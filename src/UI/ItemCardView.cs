/*
 * Shows one item at a time in a centred card, filled from whatever `ItemCard` request is pending.
 * Each `Tick` takes any waiting request and opens it, then advances the fader that shows and hides
 * the panel. `Open` looks the item up, fills the title, strip colour, picture and text, then sizes
 * the panel's height to fit before fading it in. The constructor builds every element once and
 * leaves them hidden, so opening another item only rewrites text, colours and size. `Contains`
 * answers only while the card is visible, and `Destroy` removes the whole panel.
 */
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI;

// The item card: a panel in the middle of the screen with the item's picture, its name on a strip
// of its rarity colour, what it does in short and in full, and how many the army has. It takes
// the `ItemCard` request; the HUD closes it on any click or Esc.
internal sealed class ItemCardView
{
    private const float Width = 640f;
    private const float TitleH = 52f;
    private const float IconSize = 128f;
    private const float Pad = 16f;
    private const float FooterH = 30f;

    private readonly RectTransform root;
    private readonly Image titleStrip;
    private readonly TextMeshProUGUI title;
    private readonly RawImage icon;
    private readonly TextMeshProUGUI body;
    private readonly TextMeshProUGUI footer;
    private readonly Fader fader;

    internal bool Visible => fader.Open;

    // The name on the card, for the status line.
    internal string ShownName { get; private set; } = "";

    internal ItemCardView(Transform parent)
    {
        root = UiKit.Sliced("ItemCard", parent, HudArt.CleanPanel, Theme.WindowBody).rectTransform;
        // Centred on the screen; the height of 300 is only a starting value, because `Open` sets
        // the height for each item.
        UiKit.Place(root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, 300f));

        titleStrip = UiKit.NewImage("TitleStrip", root, UiKit.White, Theme.TooltipTitle);
        UiKit.Place(titleStrip.rectTransform, new Vector2(0f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, TitleH));
        titleStrip.rectTransform.anchorMax = new Vector2(1f, 1f);
        title = UiKit.NewText("Title", titleStrip.rectTransform, "", Theme.SizeWindowTitle, Theme.Text, TextAlignmentOptions.MidlineLeft);
        UiKit.Stretch(title.rectTransform, Pad, 0f, Pad, 0f);

        icon = UiKit.NewRawImage("Icon", root, null, Color.white);
        UiKit.Place(icon.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Pad, -(TitleH + Pad)), new Vector2(IconSize, IconSize));

        body = UiKit.NewText("Body", root, "", Theme.SizeBody, Theme.TextBody, TextAlignmentOptions.TopLeft);
        body.enableWordWrapping = true;
        // Insets: 16 + 128 + 16 = 160 on the left clears the picture column, 30 at the bottom
        // clears the footer, and 52 + 16 = 68 at the top clears the title strip.
        UiKit.Stretch(body.rectTransform, Pad * 2f + IconSize, FooterH, Pad, TitleH + Pad);

        footer = UiKit.NewText("Footer", root, "", Theme.SizeSmall, Theme.TextMuted, TextAlignmentOptions.MidlineRight);
        UiKit.Place(footer.rectTransform, new Vector2(0f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(-Pad * 2f, FooterH));
        footer.rectTransform.anchorMax = new Vector2(1f, 0f);

        // The outline reaches 2 units past every edge of the panel and is added after the content,
        // so it draws over it.
        UiKit.Stretch(UiKit.Sliced("Outline", root, HudArt.Outline, Theme.TooltipOutline).rectTransform, -2f, -2f, -2f, -2f);
        fader = new Fader(root, new Vector2(0f, Theme.WindowPan));
        // Built hidden; the card appears only when `Open` runs.
        root.gameObject.SetActive(false);
    }

    internal bool Contains(Vector2 screenPoint) => Visible && UiKit.Contains(root, screenPoint);

    internal void Hide() => fader.Hide();

    internal void Tick()
    {
        // `TryTake` empties the request, so each request opens the card once. A request that
        // arrives while the card is up replaces what it shows.
        if (ItemCard.TryTake(out ItemIndex item)) Open(item);
        fader.Tick();
    }

    private void Open(ItemIndex item)
    {
        ItemDef def = ItemCatalog.GetItemDef(item);
        // An item with no definition is dropped; its request has already been taken, so nothing
        // retries it.
        if (def == null) return;
        PickupDef pickup = PickupIcons.DefOf(item);
        ShownName = Language.GetString(def.nameToken);
        title.text = ShownName;
        // The strip takes the pickup's dark rarity colour, or the theme's title colour when the
        // item has no pickup.
        titleStrip.color = pickup != null ? pickup.darkColor : Theme.TooltipTitle;
        // The picture is hidden whenever `Apply` reports that it set no texture.
        icon.enabled = PickupIcons.Apply(icon, pickup);

        Inventory pool = Army.LootService.Pool;
        // An absent or destroyed pool counts as zero, so the count line is left off.
        int count = pool ? pool.GetItemCountPermanent(item) : 0;
        string text = "<color=#FFFFFF>" + Language.GetString(def.pickupToken) + "</color>\n\n" + Language.GetString(def.descriptionToken);
        if (count > 0) text += "\n\n<style=cSub>" + Loc.Format("TORVONEX_ITEMS_ARMY_COUNT", count) + "</style>";
        body.text = text;
        footer.text = Loc.Get("TORVONEX_ITEM_CARD_CLOSE");

        // As tall as the longer of the picture and the text.
        float textH = body.GetPreferredValues(text, Width - Pad * 3f - IconSize, 0f).y;
        // The text wraps to 640 - 48 - 128 = 464 units. Text 100 high gives 52 + 16 + max(144,
        // 116) + 30 = 242. Text 300 high gives 52 + 16 + 316 + 30 = 414.
        float height = TitleH + Pad + Mathf.Max(IconSize + Pad, textH + Pad) + FooterH;
        root.sizeDelta = new Vector2(Width, Mathf.Round(height));
        // Moving the panel to the last sibling makes it draw above everything else under the same
        // parent.
        root.SetAsLastSibling();
        fader.Show();
        UiSound.Click();
    }

    internal void Destroy()
    {
        // The panel may already be gone with its parent; Unity's null check covers that.
        if (root)
        {
            Object.Destroy(root.gameObject);
        }
    }
}
