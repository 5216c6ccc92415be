/*
 * Builds a framed top-left HUD panel for gold, living and total heroes, the next hire price and
 * the barracks key, then refreshes it each frame from HcState. Tick moves the shown gold toward
 * the real amount in steps. It rebuilds the army and hire texts only when a packed key of their
 * inputs changes. While the mouse is over the panel and not blocked, it drives the hover outline
 * and shows a tooltip whose body is cached behind a similar key.
 */
using TorvoNex.Army;
using TorvoNex.Client;
using TorvoNex.Mode;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI;

/// <summary>
/// Top-left gold purse. Two rows - dollar sign and gold on top, army count,
/// hire price and the buy key on the bottom - in one framed panel that
/// outlines on hover and shows a tooltip.
/// </summary>
internal sealed class PurseCluster
{
    private const float Width = 244f;
    private const float MoneyH = 38f;
    private const float ArmyH = 26f;
    /// <summary>
    /// The army row sits at y -50 and is ArmyH 26 tall, so it ends at 76. That leaves a 6-unit pad
    /// matching the 6-unit inset at the top.
    /// </summary>
    private const float Height = 82f;

    private readonly RectTransform root;
    private readonly TextMeshProUGUI gold;
    private readonly TextMeshProUGUI army;
    private readonly Image armyIcon;
    private readonly TextMeshProUGUI hire;
    private readonly KeyLabel key;
    private readonly HoverOutline hover;

    private int targetGold;
    private float stepTimer;

    // Changes of the composed strings' inputs, not of the text: the hover
    // tooltip is composed once per change while pointed at.
    private string tipBody;
    /// <summary>
    /// -1 means nothing has been shown yet, so the first TickGold jumps straight to the real amount
    /// instead of counting up from zero.
    /// </summary>
    private int shownGold = -1;
    /// <summary>
    /// Starts at int.MinValue so the first Tick normally rebuilds the army, hire and key texts.
    /// </summary>
    private int armyKey = int.MinValue;
    private int tipKey = int.MinValue;

    internal PurseCluster(Transform parent)
    {
        var frame = UiKit.Sliced("Purse", parent, HudArt.ClusterFrame, Theme.ClusterFrame);
        root = frame.rectTransform;
        UiKit.Place(root, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(Theme.Margin, -Theme.Margin), new Vector2(Width, Height));

        var ramp = UiKit.NewRawImage("MoneyRamp", root, HudArt.MoneyRamp, Theme.MoneyStrip);
        // Without ramp art, the built-in white texture is used, so the strip still shows as a flat
        // Theme.MoneyStrip tint.
        if (!ramp.texture)
            ramp.texture = Texture2D.whiteTexture;
        UiKit.Place(ramp.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(6f, -6f), new Vector2(232f, MoneyH));
        var symbol = UiKit.NewText("Dollar", ramp.rectTransform, "$", 32f, Theme.Money, TextAlignmentOptions.MidlineLeft);
        UiKit.Stretch(symbol.rectTransform, 8f, 0f, 8f, 0f);
        gold = UiKit.NewText("Gold", ramp.rectTransform, "", Theme.SizeMoney, Theme.Money, TextAlignmentOptions.MidlineRight);
        UiKit.Stretch(gold.rectTransform, 36f, 0f, 10f, 0f);

        var armyRow = UiKit.NewRect("ArmyRow", root);
        UiKit.Place(armyRow, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(6f, -50f), new Vector2(232f, ArmyH));
        armyIcon = UiKit.NewImage("Icon", armyRow, HudArt.Glyph(Glyph.Person), Theme.TextHud, false);
        armyIcon.preserveAspect = true;
        UiKit.Place(armyIcon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(6f, 0f), new Vector2(22f, 22f));
        army = UiKit.NewText("Army", armyRow, "", 20f, Theme.TextHud, TextAlignmentOptions.MidlineLeft);
        UiKit.Place(army.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(32f, 0f), new Vector2(70f, ArmyH));
        key = new KeyLabel(armyRow, fontSize: 20f, min: 16f);
        key.Root.anchorMin = key.Root.anchorMax = new Vector2(1f, 0.5f);
        key.Root.pivot = new Vector2(1f, 0.5f);
        key.Root.anchoredPosition = new Vector2(-2f, 0f);

        hire = UiKit.NewText("Hire", armyRow, "", 16f, Theme.TextSub, TextAlignmentOptions.MidlineRight);
        UiKit.Place(hire.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-30f, 0f), new Vector2(130f, ArmyH));
        hire.enableAutoSizing = true;
        hire.fontSizeMin = 11f;
        hire.fontSizeMax = 16f;

        hover = HoverOutline.ForButton(root);
    }

    internal bool Contains(Vector2 screenPoint)
    {
        // A hidden panel never counts as hit, so it cannot claim hover or clicks.
        return root.gameObject.activeSelf && UiKit.Contains(root, screenPoint);
    }

    internal void SetVisible(bool visible)
    {
        // SetActive is called only on an actual change.
        if (root.gameObject.activeSelf != visible) root.gameObject.SetActive(visible);
    }

    internal static float Bottom => 98f;

    internal void Tick(float dt)
    {
        var state = HcState.Instance;
        if (state == null || !root.gameObject.activeSelf) return;
        // Gold is capped at int.MaxValue before the cast, because the display counter works in
        // int.
        TickGold((int)Mathf.Min(state.Gold, int.MaxValue), dt);

        var heroes = state.Heroes;
        int alive = 0;
        for (int i = 0; i < heroes.Count; i++) if (heroes[i].IsAlive) alive++;
        int price = state.NextHeroPrice();
        bool full = heroes.Count >= state.ArmyLimit;
        bool affordable = state.Gold >= (uint)price;
        // Each field is packed in base 64 with the two flags in the low bits, then mixed with the
        // price. For example, alive 3, heroes 4, limit 6, not full and affordable give
        // ((3*64+4)*64+6)*4+1 = 50201; times 31 plus a price of 100 gives 1556331.
        int armyKeyNow = ((alive * 64 + heroes.Count) * 64 + state.ArmyLimit) * 4
            + (full ? 2 : 0) + (affordable ? 1 : 0);
        armyKeyNow = armyKeyNow * 31 + price;
        if (armyKeyNow != armyKey)
        {
            armyKey = armyKeyNow;
            // When some heroes are down, the alive count is tinted in the death color, for example
            // 2/4 with the 2 colored.
            army.text = alive < heroes.Count
                ? string.Format("<color={0}>{1}</color>/{2}", Theme.HexDeath, alive, heroes.Count)
                : string.Format("{0}/{1}", alive, heroes.Count);
            hire.text = full
                ? Loc.Get("TORVONEX_PURSE_FULL")
                : Loc.Format("TORVONEX_PURSE_HIRE", affordable ? Theme.HexMoney : Theme.HexDeath, price);
            key.Set(UiKit.KeyText(Settings.KeyBarracks.Value));
        }

        // A blocked mouse counts as not hovering, which clears the outline and skips the tooltip.
        bool hovered = Contains(ClientInput.Mouse) && !ClientInput.MouseBlocked;
        hover.Tick(hovered);
        if (hovered) ShowTooltip(state, price, heroes.Count, state.ArmyLimit);
    }

    private void TickGold(int target, float dt)
    {
        // First call only: the displayed value snaps to the target.
        if (shownGold < 0)
        {
            shownGold = target;
            gold.text = target.ToString();
        }
        targetGold = target;
        stepTimer -= dt;
        // Each step covers a third of the remaining gap, at least 1. The delay is 0.5/|step|,
        // capped at 0.25 s. From 100 to 130 the value goes 110, 116, 120, 123, 125, 126, ..., so
        // big jumps update quickly and the last units move four per second.
        if (stepTimer > 0f || shownGold == targetGold) return;
        int gap = targetGold - shownGold;
        int step = gap / 3;
        if (step == 0) step = gap > 0 ? 1 : -1;
        shownGold += step;
        stepTimer = Mathf.Min(0.5f / Mathf.Abs(step), 0.25f);
        gold.text = shownGold.ToString();
        // The coin sound plays only while counting up, not when gold drops.
        if (step > 0) UiSound.Coin();
    }

    private void ShowTooltip(HcState state, int price, int heroes, int limit)
    {
        int perMinute = Mathf.RoundToInt(Economy.IncomePerMinute());
        // The tooltip is recomposed only when price, income per minute, hero count or limit
        // change, or when no body exists yet.
        int key = (price * 31 + perMinute) * 31 + heroes * 64 + limit;
        if (key != tipKey || tipBody == null)
        {
            tipKey = key;
            tipBody = Loc.Format("TORVONEX_PURSE_TIP", perMinute, price, heroes, limit, state.RevivePrice())
                + "\n\n" + Tooltip.KeyHint(UiKit.KeyText(Settings.KeyBarracks.Value))
                + " " + Loc.Get("TORVONEX_HELP_BARRACKS");
        }
        // Tooltip.Show is called on every hovered frame, reusing the cached body.
        Tooltip.Show(Loc.Get("TORVONEX_PURSE_TITLE"), tipBody, default(Color?));
    }

    internal void Destroy()
    {
        // Unity's null check skips the destroy if the panel is already gone.
        if (root) Object.Destroy(root.gameObject);
    }
}
