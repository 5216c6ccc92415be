using System;
using System.Collections.Generic;
using TorvoNex.Army;
using TorvoNex.Client;
using TorvoNex.Mode;
using TorvoNex.Orders;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TorvoNex.UI;

// The left-side list of the army: one card per survivor with a live health bar,
// level, rank and the standing order. Left click selects (shift toggles); a double
// click calls the camera onto the hero; a click on a fallen card revives him.
//
// The cards come from the stock ally card (its paired health bar is what makes the
// bar shrink smoothly as the hero takes damage) and are then re-laid out for a wider
// card. The prefab is stripped of the controller and the layout groups, and our own
// children are parented under it and laid out with anchors.
internal sealed class RosterPanel
{
    // The same key the vanilla scoreboard uses.
    private const string AllyCardKey = "RoR2/Base/UI/AllyCard.prefab";

    // Card sizes: the cards shrink between these heights to fit the room the panel has.
    private const float Width = 244f;
    private const float MaxCardH = 48f;
    private const float MinCardH = 30f;
    private const float CardGap = 4f;
    private const float BottomRoom = 300f;
    private const float DoubleClick = 0.4f;

    private readonly RectTransform root;
    private readonly GameObject cardPrefab;

    private readonly List<Card> cards = new();
    private readonly List<Hero> sortedFallback = new();

    private float lastClickTime;
    private Hero lastClickHero;

    private int tipKey = int.MinValue;
    private Hero tipHero;
    private string tipBody;

    internal RosterPanel(Transform parent)
    {
        root = UiKit.NewRect("Roster", parent);
        UiKit.Place(root, new(0f, 1f), new(0f, 1f), new(Theme.Margin, -(PurseCluster.Bottom + 12f)), new(Width, 600f));
        try
        {
            // Blocks until the asset is loaded. If it fails, cardPrefab stays null and every card
            // is built plain.
            cardPrefab = Addressables.LoadAssetAsync<GameObject>(AllyCardKey).WaitForCompletion();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("RosterPanel: no stock ally card (" + e.Message + "); plain cards are used.");
        }

        // Clicks over visible cards count as UI. Destroy unregisters the same method.
        ClientInput.RegisterUiHitTest(Contains);
        // Hidden until Tick finds at least one hero.
        root.gameObject.SetActive(false);
    }

    internal bool Contains(Vector2 screenPoint)
    {
        if (!root.gameObject.activeSelf) return false;
        for (int i = 0; i < cards.Count; i++)
            if (cards[i].root.gameObject.activeSelf && UiKit.Contains(cards[i].root, screenPoint)) return true;
        return false;
    }

    internal void Destroy()
    {
        ClientInput.UnregisterUiHitTest(Contains);
        if (root) Object.Destroy(root.gameObject);
    }

    // ------------------------------------------------------------------ building

    private Card NewCard()
    {
        var c = new Card();
        GameObject hull = null;

        if (cardPrefab)
        {
            try
            {
                hull = Object.Instantiate(cardPrefab, root, false);
                var stock = hull.GetComponent<AllyCardController>();
                if (stock)
                {
                    c.health = stock.healthBar;
                    UseAllyBarStyle(c.health);
                    c.name = stock.nameLabel;
                    c.portrait = stock.portraitIconImage;
                    // Removed at once rather than at the end of the frame, so it cannot run once
                    // more over the parts taken from it.
                    Object.DestroyImmediate(stock);
                }
                // Clear the stock layout and re-place the children with anchors.
                var layout = hull.GetComponent<HorizontalLayoutGroup>();
                if (layout) layout.enabled = false;
                if (c.portrait)
                {
                    var fitter = c.portrait.GetComponent<AspectRatioFitter>();
                    if (fitter) fitter.enabled = false;
                }
                // The name's parent holds the bar; its stacking is switched off as well.
                c.bars = c.name ? c.name.transform.parent as RectTransform : null;
                var vlg = c.bars ? c.bars.GetComponent<VerticalLayoutGroup>() : null;
                if (vlg) vlg.enabled = false;
                c.back = hull.GetComponent<Image>();
            }
            catch (Exception e)
            {
                // The prefab is an engine asset we do not own; if it stops matching
                // the controller's fields the card still has to exist.
                Plugin.Log.LogWarning("RosterPanel: the stock ally card could not be used: " + e.Message);
                if (hull) Object.Destroy(hull);
                hull = null;
            }
        }

        // Any missing part means the plain card. BuildPlain destroys the half-used hull.
        if (!hull || !c.name || !c.portrait || !c.bars)
            BuildPlain(c, hull);
        else
            c.root = (RectTransform)hull.transform;

        c.root.name = "Card";
        // The card is the click and hover target and what the selection frame anchors to.
        c.root.anchorMin = c.root.anchorMax = new(0f, 1f);
        c.root.pivot = new(0f, 1f);
        c.root.localRotation = Quaternion.identity;
        c.root.localScale = Vector3.one;

        // The nameplate shrinks just enough to fit.
        c.name.enableAutoSizing = true;
        c.name.fontSizeMin = 10f;
        c.name.fontSizeMax = 18f;

        // The level and the rank stars, top right.
        c.level = UiKit.NewText("Level", c.bars, "", 13f, Theme.TextHud, TextAlignmentOptions.TopRight);
        IgnoreLayout(c.level.gameObject);
        // Its height reuses ReviveH (16).
        UiKit.Place(c.level.rectTransform, new(1f, 1f), new(1f, 1f), new(-4f, -3f), new(80f, ReviveH));

        // The order glyph: the HUD's standing-order marks.
        c.order = UiKit.NewImage("Order", c.bars, null, Theme.TextHud, false);
        c.order.preserveAspect = true;
        IgnoreLayout(c.order.gameObject);
        UiKit.Place(c.order.rectTransform, new(1f, 1f), new(1f, 1f), new(-4f, -18f), new(16f, 16f));

        c.revive = UiKit.NewText("Revive", c.bars, "", 13f, Theme.TextSub, TextAlignmentOptions.BottomLeft);
        IgnoreLayout(c.revive.gameObject);

        // The group number (0-9) over the corner of the portrait.
        c.group = UiKit.NewText("Group", c.portrait.rectTransform, "", 13f, Theme.Text, TextAlignmentOptions.TopLeft);
        UiKit.Stretch(c.group.rectTransform, 3f, 0f, 0f, 1f);

        c.selectFrame = UiKit.Sliced("Selected", c.root, HudArt.HighlightThin, Theme.Highlight);
        // Negative insets push the frame 1 px outside the card on every side.
        UiKit.Stretch(c.selectFrame.rectTransform, -1f, -1f, -1f, -1f);
        c.selectFrame.enabled = false;

        c.hover = HoverOutline.ForButton(c.root);
        return c;
    }

    // Hands the stock bar the theme's style through its private field.
    private static void UseAllyBarStyle(HealthBar bar)
    {
        var style = HudArt.AllyBarStyle;
        if (!bar || !style || HealthBarStyleField == null) return;
        try
        {
            HealthBarStyleField.SetValue(bar, style);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("RosterPanel: the ally bar style was not applied: " + e.Message);
        }
    }

    // A LayoutElement flags an added child so no layout group stacks it.
    private static void IgnoreLayout(GameObject go)
        => go.AddComponent<LayoutElement>().ignoreLayout = true;

    // Plain text and no bar, used when the stock card is not there to answer for
    // itself (a game update renamed or retyped a field, say).
    private void BuildPlain(Card c, GameObject failed)
    {
        if (failed) Object.Destroy(failed);
        c.back = UiKit.Sliced("Card", root, HudArt.CleanButton, BackNormal);
        c.root = c.back.rectTransform;
        c.portrait = UiKit.NewRawImage("Portrait", c.root, null, Color.white);
        c.bars = UiKit.NewRect("Bars", c.root);
        c.name = UiKit.NewText("NameLabel", c.bars, "", 18f, Theme.Text, TextAlignmentOptions.BottomLeft);
        UiKit.Stretch(c.name.rectTransform, 6f, 10f, 6f, 4f);
        c.health = null;
    }

    // ------------------------------------------------------------------ layout

    // Icon flush to the left, then the bars on the right of it.
    private static void Layout(Card c, int index, float height)
    {
        c.index = index;
        c.height = height;
        c.root.sizeDelta = new(Width, height);
        // Index 2 at height 48 sits at y = -(2 × 52) = -104.
        c.root.anchoredPosition = new(0f, -(index * (height + CardGap)));

        // The portrait, a square the height of the card.
        var icon = c.portrait.rectTransform;
        // Height minus 2, placed 1 px in, leaves a pixel above and below.
        float size = height - 2f;
        icon.anchorMin = icon.anchorMax = new(0f, 0.5f);
        icon.pivot = new(0f, 0.5f);
        icon.anchoredPosition = new(1f, 0f);
        icon.sizeDelta = new(size, size);

        c.bars.anchorMin = Vector2.zero;
        c.bars.anchorMax = Vector2.one;
        c.bars.pivot = new(0.5f, 0.5f);
        // The bars start right of the portrait plus a 1 px gap, since the portrait is already
        // offset by 1 px.
        c.bars.offsetMin = new(size + 2f, 0f);
        c.bars.offsetMax = Vector2.zero;

        PlaceName(c, c.alive != 0);

        // The bar takes the top band; the level and the order hang on the right.
        if (c.health)
        {
            const float BarLeft = 6f, BarRight = 6f;
            // The top offset of height - BarPad - BarH leaves a strip BarH tall, BarPad above the
            // bottom. At height 48 that is 6 to 12 px.
            Fill((RectTransform)c.health.transform, BarLeft, BarPad, BarRight, height - BarPad - BarH);
        }
        // The revive line fills 2 to 18 px above the bottom edge.
        Fill(c.revive.rectTransform, 6f, RevivePad, 6f, height - RevivePad - ReviveH);
        bool roomy = height >= 40f;
        // Below 40 px the glyph moves into the top row, left of the level, since there is no
        // second row.
        c.order.rectTransform.anchoredPosition = new(roomy ? -4f : -60f, roomy ? -18f : -3f);
    }

    private const float BarPad = 6f;
    private const float BarH = 6f;
    private const float RevivePad = 2f;
    private const float ReviveH = 16f;
    private const float NameRoom = 52f;

    // The nameplate: higher while the hero is up, lower once he has fallen.
    private static void PlaceName(Card c, bool alive)
        => Fill(c.name.rectTransform, 6f, alive ? 13f : 18f, NameRoom, 2f);

    private static void Fill(RectTransform rt, float left, float bottom, float right, float top)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new(0.5f, 0.5f);
        rt.offsetMin = new(left, bottom);
        rt.offsetMax = new(-right, -top);
    }

    // ------------------------------------------------------------------ state

    private static readonly IReadOnlyList<Hero> NoHeroes = new List<Hero>();

    // The heroes in the order they joined; the list is copied and sorted only when it
    // is out of order.
    private IReadOnlyList<Hero> InJoinOrder(IReadOnlyList<Hero> heroes)
    {
        // Returns the caller's list when it is already in order, so nothing is copied. The sorted
        // copy is reused and overwritten by the next call.
        for (int i = 1; i < heroes.Count; i++)
        {
            if (heroes[i].JoinOrder >= heroes[i - 1].JoinOrder) continue;
            sortedFallback.Clear();
            for (int j = 0; j < heroes.Count; j++) sortedFallback.Add(heroes[j]);
            sortedFallback.Sort((a, b) => a.JoinOrder.CompareTo(b.JoinOrder));
            return sortedFallback;
        }
        return heroes;
    }

    internal void Tick(Selection selection, OrderController orders, bool visible)
    {
        var state = HcState.Instance;
        var heroes = state ? InJoinOrder(state.Heroes) : NoHeroes;
        bool show = visible && heroes.Count > 0;
        if (root.gameObject.activeSelf != show) root.gameObject.SetActive(show);
        if (!show) return;

        // The cards share the space the panel has below the purse: taller cards when
        // the squad is small, shorter ones when the window is short.
        var parent = root.parent as RectTransform;
        float layoutHeight = parent ? parent.rect.height : 1080f;
        // At 1080 high: 1080 - 98 - 12 - 300 = 670. Five heroes get 130, held to 48; twenty get
        // 29.5, held to 30. The count is never zero here because show requires heroes.
        float cardH = Mathf.Floor(Mathf.Clamp((layoutHeight - PurseCluster.Bottom - 12f - BottomRoom) / heroes.Count - CardGap, MinCardH, MaxCardH));

        var mouse = ClientInput.Mouse;
        bool clicked = ClientInput.MouseDown(0);
        // State cannot be null here: with no state the list is empty and Tick has already
        // returned.
        int price = state.RevivePrice();
        bool canAfford = state.Gold >= (uint)price;
        Hero hovered = null;

        for (int i = 0; i < heroes.Count; i++)
        {
            var hero = heroes[i];
            while (cards.Count <= i) cards.Add(NewCard());
            var c = cards[i];
            if (!c.root.gameObject.activeSelf) c.root.gameObject.SetActive(true);
            // Layout runs only when the slot or the height changes.
            if (c.index != i || c.height != cardH) Layout(c, i, cardH);
            if (c.hero != hero) Assign(c, hero);

            Refresh(c, hero, selection, price, canAfford, cardH >= 40f);

            bool inside = UiKit.Contains(c.root, mouse) && !ClientInput.MouseBlocked;
            c.hover.Tick(inside);
            if (inside)
            {
                hovered = hero;
                if (clicked) OnClick(hero, hero.IsAlive, selection, orders);
            }
        }

        // Surplus cards drop their hero and their health source so the bar stops following him.
        for (int i = heroes.Count; i < cards.Count; i++)
        {
            if (!cards[i].root.gameObject.activeSelf) continue;
            cards[i].root.gameObject.SetActive(false);
            cards[i].hero = null;
            if (cards[i].health) cards[i].health.source = null;
        }

        // The tooltip is decided once, over the whole card rather than one widget's box.
        if (hovered != null) ShowTooltip(hovered, price);
    }

    // A new hero over a reused card: the portrait, the name, and forget what the bar
    // and the revive readout showed for the last one.
    private static void Assign(Card c, Hero hero)
    {
        c.hero = hero;
        c.name.text = hero.DisplayName;
        c.portrait.texture = PortraitOf(hero);
        c.source = null;
        // -1 forces every readout on the next Refresh. The group key starts at -2 because -1 is a
        // real value meaning no group.
        c.alive = c.levelKey = c.orderKey = c.selected = c.reviveKey = -1;
        c.groupKey = -2;
        if (c.health) c.health.source = null;
    }

    // The hero's own portrait. The body is null while he is down, so a fallen card
    // asks the survivor's body prefab for the same icon instead.
    internal static Texture PortraitOf(Hero hero)
    {
        var body = hero.Body;
        if (body && body.portraitIcon) return body.portraitIcon;
        var home = hero.Survivor && hero.Survivor.bodyPrefab
            ? hero.Survivor.bodyPrefab.GetComponent<CharacterBody>()
            : null;
        return home ? home.portraitIcon : null;
    }

    private void Refresh(Card c, Hero hero, Selection selection, int revivePrice, bool affordable, bool roomy)
    {
        var body = hero.Body;
        bool alive = hero.IsAlive;
        var health = alive && body ? body.healthComponent : null;
        // The bar is rebound only when the health component changes, as after a revive.
        if (c.health && health != c.source) { c.source = health; c.health.source = health; }

        // After Assign c.alive is -1, so the first Refresh always takes this branch.
        if (c.alive != (alive ? 1 : 0))
        {
            c.alive = alive ? 1 : 0;
            c.portrait.color = alive ? Color.white : PortraitDead;
            // Retried here because the portrait may have been missing when the card was assigned.
            if (!c.portrait.texture) c.portrait.texture = PortraitOf(hero);
            // No bar, no level, no order readout: a fallen hero has nothing of those.
            c.level.gameObject.SetActive(alive);
            c.revive.gameObject.SetActive(!alive);
            PlaceName(c, alive);
            if (c.health)
            {
                var canvas = c.health.GetComponent<Canvas>();
                if (canvas) canvas.enabled = alive;
            }
            // Forces the level, order and revive readouts to be rewritten for the new state.
            c.levelKey = c.orderKey = c.reviveKey = -1;
        }

        if (alive)
        {
            int level = body ? (int)body.level : 0;
            // Distinct while rank stays under 8. Level 12, rank 2: 98.
            int levelKey = level * 8 + hero.Rank;
            if (levelKey != c.levelKey)
            {
                c.levelKey = levelKey;
                string line = Loc.Format("TORVONEX_LEVEL_SHORT", level);
                if (hero.Rank > 0) line += " <color=#E5C962>" + new string('★', hero.Rank) + "</color>";
                c.level.text = line;
            }

            // Roomy is part of the key, so a change of card height also re-reads the glyph.
            int orderKey = hero.NetOrderKind * 2 + (roomy ? 1 : 0);
            if (orderKey != c.orderKey)
            {
                c.orderKey = orderKey;
                bool looks = OrderLooks.Glyph((OrderKind)hero.NetOrderKind, out var glyph);
                c.order.enabled = looks;
                if (looks) c.order.sprite = HudArt.Glyph(glyph);
            }
        }
        else
        {
            int reviveKey = revivePrice * 2 + (affordable ? 1 : 0);
            if (reviveKey != c.reviveKey)
            {
                c.reviveKey = reviveKey;
                c.order.enabled = false;
                // The price is coloured by affordability.
                c.revive.text = Loc.Format("TORVONEX_ROSTER_REVIVE",
                    affordable ? Theme.HexMoney : Theme.HexDeath, revivePrice);
            }
        }

        int group = GroupOf(hero, selection);
        if (group != c.groupKey)
        {
            c.groupKey = group;
            // Group 0 shows "1" and group 9 shows "0".
            c.group.text = group < 0 ? "" : ((group + 1) % 10).ToString();
        }

        int selected = selection.Contains(hero) ? 1 : 0;
        if (selected != c.selected)
        {
            c.selected = selected;
            c.selectFrame.enabled = selected == 1;
            if (c.back) c.back.color = selected == 1 ? BackSelected : BackNormal;
        }
    }

    private static int GroupOf(Hero hero, Selection selection)
    {
        // A hero in several groups shows the lowest one.
        for (int d = 0; d < 10; d++)
        {
            var g = selection.Group(d);
            for (int i = 0; i < g.Count; i++)
                if (g[i] == hero) return d;
        }
        return -1;
    }

    private void OnClick(Hero hero, bool alive, Selection selection, OrderController orders)
    {
        if (!alive)
        {
            // A fallen card has no selection behaviour: the click is the revive.
            orders.Revive(hero);
            return;
        }

        float now = Time.unscaledTime;
        // Needs the same hero twice within 0.4 s. Clicks on fallen cards return early and never
        // set these fields.
        bool doubleClick = lastClickHero == hero && now - lastClickTime < DoubleClick;
        lastClickHero = hero;
        lastClickTime = now;

        UiSound.Click();
        if (ClientInput.Shift) selection.Toggle(hero);
        else selection.SetSingle(hero);

        // A double click brings the camera to the hero.
        if (doubleClick && ClientRoot.Instance && ClientRoot.Instance.Camera)
            ClientRoot.Instance.Camera.FocusOn(hero.Position, snap: false);
    }

    private void ShowTooltip(Hero hero, int revivePrice)
    {
        bool alive = hero.IsAlive;
        // For a living hero the key packs stance, order, queue, rank and kills, with kills in a
        // 4096-wide field. A fallen hero's key is -1 - price, which is always negative.
        int key = alive ? (((hero.NetStance * 32 + hero.NetOrderKind) * 16 + hero.NetQueued)
            * 8 + hero.Rank) * 4096 + hero.Kills : -1 - revivePrice;
        if (hero != tipHero || key != tipKey || tipBody == null)
        {
            tipHero = hero;
            tipKey = key;

            // Without a survivor an empty name is passed for the role.
            string body = Loc.Get(HeroRoles.RoleToken(hero.Survivor ? hero.Survivor.cachedName : ""));
            if (!alive)
            {
                tipBody = body + "\n\n" + Loc.Format("TORVONEX_ROSTER_FALLEN", revivePrice);
            }
            else
            {
                var sb = new System.Text.StringBuilder(body);
                sb.Append("\n<style=cSub>").Append(Loc.Get("TORVONEX_ROSTER_STANCE")).Append("</style> ")
                    .Append(OrderLooks.StanceName((Stance)hero.NetStance));
                string order = OrderLooks.Name((OrderKind)hero.NetOrderKind);
                if (order.Length > 0)
                {
                    sb.Append("\n<style=cSub>").Append(Loc.Get("TORVONEX_ROSTER_ORDER")).Append("</style> ").Append(order);
                    if (hero.NetQueued > 0) sb.Append(" <style=cStack>(+").Append(hero.NetQueued).Append(")</style>");
                }
                // Past the end of the kill table the maximum-rank text is used.
                string rank = hero.Rank < ArmyUpgrades.RankKills.Length
                    ? Loc.Format("TORVONEX_RANK_INFO", hero.Rank, hero.Kills, ArmyUpgrades.RankKills[hero.Rank])
                    : Loc.Format("TORVONEX_RANK_INFO_MAX", hero.Rank, hero.Kills);
                sb.Append("\n<style=cSub>").Append(rank).Append("</style>");
                sb.Append("\n\n<style=cSub>").Append(Loc.Get("TORVONEX_ROSTER_HINT")).Append("</style>");
                tipBody = sb.ToString();
            }
        }
        // A fallen hero has no body, so the bar is built from the survivor's prefab.
        Tooltip.Show(hero.DisplayName, tipBody, Tooltip.SurvivorBar(hero.Body ? hero.Body : BodyPrefab(hero)));
    }

    private static CharacterBody BodyPrefab(Hero hero)
    {
        return hero.Survivor && hero.Survivor.bodyPrefab
            ? hero.Survivor.bodyPrefab.GetComponent<CharacterBody>()
            : null;
    }

    private static readonly Color BackNormal = Theme.AllyCard;
    // The button colour, partly transparent, marks a selected card.
    private static readonly Color BackSelected = new(Theme.Button.r, Theme.Button.g, Theme.Button.b, 0.72f);
    private static readonly Color PortraitDead = new(0.4f, 0.4f, 0.4f, 1f);

    /// <summary>
    /// Looked up once. It is null if no such field exists, and UseAllyBarStyle then does nothing.
    /// </summary>
    private static readonly System.Reflection.FieldInfo HealthBarStyleField =
        typeof(HealthBar).GetField("_style", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    // ------------------------------------------------------------------ one card

    private sealed class Card
    {
        internal RectTransform root;
        internal Image back;
        internal RawImage portrait;
        internal RectTransform bars;
        internal TextMeshProUGUI name;
        internal HealthBar health;
        internal TextMeshProUGUI level;
        internal Image order;
        internal TextMeshProUGUI group;
        internal TextMeshProUGUI revive;
        internal Image selectFrame;
        internal HoverOutline hover;

        internal Hero hero;
        internal HealthComponent source;
        /// <summary>
        /// The -1 sentinels make the first Tick lay out the card.
        /// </summary>
        internal int index = -1;
        internal float height = -1f;
        internal int alive = -1;
        internal int levelKey = -1, orderKey = -1, groupKey = -2, selected = -1, reviveKey = -1;
    }
}
