/*
 * Three pieces of run-time UI for the army: two objective-panel trackers and a recruiting window.
 * Each tracker packs its live values into a key or cached fields in IsDirty, returns true only
 * when those change or no string is cached, and builds text in GenerateString from what IsDirty
 * last stored, so GenerateString relies on IsDirty running first. BarracksPanel lays out its cards
 * and upgrade buttons in Build each time it is shown. Tick then runs every frame to handle
 * hovering and clicks, refresh card status on a timer and redraw text only when its key changes.
 * The constructor registers a UI hit test that Destroy must remove.
 */
using TorvoNex.Army;
using TorvoNex.Client;
using TorvoNex.Mode;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI
{
    /// <summary>
    /// Objective line for a holdout zone: its charge, worded for whether anyone is in it, and on a
    /// teleporter how many of the army stand inside along with the key that gathers them.
    /// </summary>
    internal sealed class HoldoutObjective : ObjectivePanelController.ObjectiveTracker
    {
        const string Charging = "TORVONEX_OBJ_ZONE_CHARGING";
        const string Unbound = "TORVONEX_OBJ_ZONE_UNBOUND";

        /// <summary>
        /// Null when the tracked source is gone or is not a holdout zone.
        /// </summary>
        HoldoutZoneController Zone => sourceDescriptor.source as HoldoutZoneController;

        // Coarse key: the rounded percent, who is in the ring, and the blink on an empty zone.
        int percent, inside, alive, shownKey = int.MinValue;
        bool empty;

        internal HoldoutObjective() => isPrimary = true;

        protected override bool IsDirty()
        {
            var zone = Zone;
            // Without a zone, the tracker is dirty only until a string exists, so GenerateString
            // yields the empty string once and the line then stays still.
            if (!zone)
                return cachedString == null;
            percent = zone.displayChargePercent;
            ArmyObjectives.InZone(zone, out inside, out alive);
            empty = inside == 0;
            // Time.time times 12, truncated, flips parity every twelfth of a second; at 1.00 s it
            // gives 12, so blink is 1, and at 1.09 s it gives 13, so blink is 0.
            int blink = empty && (int)(Time.time * 12f) % 2 == 0 ? 1 : 0;
            // Packing example: percent 50, inside 3, alive 5, blink 0 gives ((50*64+3)*64+5)*2 =
            // 409994. The fields stay apart while inside and alive are below 64, and the lowest
            // bit carries blink for GenerateString.
            int key = ((percent * 64 + inside) * 64 + alive) * 2 + blink;
            if (key == shownKey && cachedString != null)
                return false;
            shownKey = key;
            return true;
        }

        protected override string GenerateString()
        {
            var zone = Zone;
            if (!zone)
                return "";
            // The out-of-bounds wording is used whenever no army member stands inside, and the
            // percent is passed to string.Format, so both tokens are expected to hold a {0} slot.
            string head = Language.GetString(empty ? zone.outOfBoundsObjectiveToken : zone.inBoundsObjectiveToken);
            head = string.Format(head, percent);
            // Reads the blink bit back from shownKey, so the red style turns on and off with each
            // blink while the zone is empty.
            if (empty && (shownKey & 1) == 1)
                head = "<style=cDeath>" + head + "</style>";
            // Only teleporter zones get a second, smaller line with the inside and alive counts
            // and the gather key hint.
            if (zone.GetComponent<TeleporterInteraction>())
                head = head + "\n<size=85%><style=cSub>" + Loc.Format("TORVONEX_OBJ_IN_ZONE", inside, alive)
                    + "</style>  " + Tooltip.KeyHint(UiKit.KeyText(Settings.KeyTeleporter.Value))
                    + " <style=cSub>" + Loc.Get("TORVONEX_OBJ_TP_GATHER") + "</style></size>";
            return head;
        }
    }

    /// <summary>Chests opened out of the total, with the key that seeks them.</summary>
    internal sealed class ChestsObjective : ObjectivePanelController.ObjectiveTracker
    {
        /// <summary>
        /// Starting at -1 makes the first check differ from any count of zero or more.
        /// </summary>
        int shownOpened = -1, shownTotal = -1;
        KeyCode shownKey;

        protected override bool IsDirty()
        {
            // The counts are only compared here; GenerateString queries them again and stores
            // them, so a change between the two calls is caught on the next check.
            ArmyObjectives.Chests(out int opened, out int total);
            // A rebound seek key also redraws the line, since the key text is part of it.
            return opened != shownOpened || total != shownTotal || shownKey != Settings.KeySeekChests.Value
                || cachedString == null;
        }

        protected override string GenerateString()
        {
            ArmyObjectives.Chests(out shownOpened, out shownTotal);
            shownKey = Settings.KeySeekChests.Value;
            return Loc.Format("TORVONEX_OBJ_CHESTS", shownOpened, shownTotal)
                + ArmyObjectives.KeyLine(shownKey, "TORVONEX_OBJ_CHESTS_KEY");
        }
    }

    /// <summary>
    /// Recruiting panel: a card for every survivor that can be recruited, the army upgrades below them,
    /// and a detail line for whatever is hovered.
    /// </summary>
    internal sealed class BarracksPanel
    {
        const int Columns = 7;
        /// <summary>
        /// With seven columns the card area is 7*136 + 6*8 = 1000 units wide, which the constructor
        /// and Build both derive.
        /// </summary>
        const float CardSize = 136f, Gap = 8f, NameH = 44f, UpgradeH = 52f, UpgradeHeadH = 30f, DetailH = 52f;

        readonly Window window;
        readonly RectTransform grid;
        readonly TextMeshProUGUI upgradeHead, detail;
        /// <summary>
        /// One button per upgrade slot; upgradeKeys holds each button's last label key, and
        /// int.MinValue forces the first relabel.
        /// </summary>
        readonly MenuButton[] upgrades = new MenuButton[4];
        readonly int[] upgradeKeys = new int[4];
        readonly System.Collections.Generic.List<Card> cards = new();
        /// <summary>
        /// The object the detail line currently describes, either a SurvivorDef or an upgrade
        /// button, compared by reference.
        /// </summary>
        object detailFor;
        /// <summary>
        /// Set far in the past so the first Tick after Build refreshes every card's status.
        /// </summary>
        float statusAt = -10f;
        int noteKey = int.MinValue;
        internal bool Visible => window.Visible;
        static readonly char[] LineBreaks = { '\n', '\r' };
        static readonly Color PortraitClosed = new(0.2f, 0.2f, 0.22f, 1);
        static readonly Color PortraitOwned = new(0.55f, 0.55f, 0.58f, 1);
        static readonly Color FrameColor = new(Theme.Button.r, Theme.Button.g, Theme.Button.b, 0.87f);
        // How often card status is re-resolved while the panel is open.
        const float StatusEvery = 0.25f;

        /// <summary>
        /// Empty list passed to status checks when there is no game state.
        /// </summary>
        static readonly System.Collections.Generic.IReadOnlyList<Hero> NoHeroes = new System.Collections.Generic.List<Hero>();

        sealed class Card
        {
            internal SurvivorDef def;
            internal RectTransform root;
            internal RawImage portrait;
            internal TextMeshProUGUI name, line;
            internal HoverOutline hover;
            internal bool wasHover;
            // Matches no status, so the first refresh fills the line.
            internal RecruitStatus status = (RecruitStatus)0xFF;
            internal int price = -1;
        }

        internal BarracksPanel(Transform parent)
        {
            float body = Columns * CardSize + (Columns - 1) * Gap;
            // The window is 38 units wider than the 1000-unit card area; the 700 height is
            // replaced in Build.
            window = new Window(parent, "Barracks", new Vector2(body + 38f, 700f));
            grid = UiKit.NewRect("Grid", window.Body);
            grid.anchorMin = grid.anchorMax = new Vector2(0f, 1f);
            grid.pivot = new Vector2(0f, 1f);
            upgradeHead = UiKit.NewText("UpgradeHead", window.Body, "", 18f, Theme.TextSub, TextAlignmentOptions.BottomLeft);
            // Four buttons across 1000 units with three gaps of 8 are each (1000 - 24) / 4 = 244
            // wide.
            float btnW = (body - Gap * (upgrades.Length - 1)) / upgrades.Length;
            for (int i = 0; i < upgrades.Length; i++)
            {
                upgrades[i] = new MenuButton(window.Body, "Upgrade_" + i, new Vector2(btnW, UpgradeH), 20f);
                upgrades[i].Label.lineSpacing = -12f;
                upgradeKeys[i] = int.MinValue;
            }
            detail = UiKit.NewText("Detail", window.Body, "", 16f, Theme.TextBody, TextAlignmentOptions.TopLeft);
            detail.enableWordWrapping = true;
            detail.enableAutoSizing = true;
            detail.fontSizeMin = 12f;
            detail.fontSizeMax = 16f;
            detail.overflowMode = TextOverflowModes.Ellipsis;
            // Registered once here and removed in Destroy.
            ClientInput.RegisterUiHitTest(Contains);
        }

        internal bool Contains(Vector2 screenPoint) => window.Contains(screenPoint);
        internal void Toggle() { if (window.Visible) Hide(); else Show(); }
        internal void Show()
        {
            if (window.Visible)
                return;
            // Build runs before the window appears, so cards reflect the current candidate list
            // and all cached keys are reset.
            Build();
            window.Show();
            UiSound.Click();
        }
        internal void Hide() => window.Hide(false);

        internal void Destroy()
        {
            ClientInput.UnregisterUiHitTest(Contains);
            window.Destroy();
        }

        /// <summary>
        /// Destroys the old cards and clears every cached key, so the first Tick afterwards redraws
        /// all text.
        /// </summary>
        void Build()
        {
            foreach (Card c in cards)
                if (c.root) Object.Destroy(c.root.gameObject);
            cards.Clear();
            statusAt = -10f;
            noteKey = int.MinValue;
            detailFor = null;
            for (int i = 0; i < upgradeKeys.Length; i++)
                upgradeKeys[i] = int.MinValue;

            // Everyone you can recruit, rebuilt each time the panel opens.
            int count = 0;
            foreach (SurvivorDef def in Army.ArmyService.Candidates())
            {
                // Cards fill rows left to right; the tenth card (count 9) lands at column 2, row
                // 1, at x 288 and y -144.
                int col = count % Columns, row = count / Columns;
                Card card = NewCard(def);
                card.root.anchoredPosition = new Vector2(col * (CardSize + Gap), -row * (CardSize + Gap));
                cards.Add(card);
                count++;
            }
            float w = window.BodyWidth;
            // Rows are rounded up and never fewer than one, so 15 candidates give (15+6)/7 = 3
            // rows and a grid 3*136 + 2*8 = 424 tall.
            int rows = Mathf.Max(1, (count + Columns - 1) / Columns);
            float gridH = rows * CardSize + (rows - 1) * Gap;
            grid.sizeDelta = new Vector2(w, gridH);
            grid.anchoredPosition = Vector2.zero;

            // y measures down from the top of the body: the grid, a 12 gap, the header, 4, the
            // buttons, 12, then the detail line, and the sum sets the window height.
            float y = gridH + 12f;
            Place(upgradeHead.rectTransform, y, UpgradeHeadH, w);
            upgradeHead.text = Loc.Get("TORVONEX_UPGRADE_HEADER");
            y += UpgradeHeadH + 4f;
            // Button width is recomputed from the window's body width, which may differ from the
            // constructor's figure.
            float uw = (w - Gap * (upgrades.Length - 1)) / upgrades.Length;
            for (int i = 0; i < upgrades.Length; i++)
                upgrades[i].SetPosition(i * (uw + Gap), y);
            y += UpgradeH + 12f;
            Place(detail.rectTransform, y, DetailH, w);
            y += DetailH;

            // Keeps the current width and fits the height to the stacked content before clamping
            // the window on screen.
            window.SetSize(new Vector2(window.Panel.sizeDelta.x, Window.HeightFor(y)));
            window.Title.text = Loc.Get("TORVONEX_BARRACKS_NAME");
            window.FitToScreen();
        }

        static void Place(RectTransform rt, float y, float h, float w)
        {
            // Top-left anchor and pivot make y a downward offset from the top of the body.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(0f, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        Card NewCard(SurvivorDef def)
        {
            var c = new Card { def = def };
            Image panel = UiKit.Sliced("Card_" + def.cachedName, grid, HudArt.CleanButton, Theme.CardFace);
            c.root = panel.rectTransform;
            c.root.anchorMin = c.root.anchorMax = new Vector2(0f, 1f);
            c.root.pivot = new Vector2(0f, 1f);
            c.root.sizeDelta = new Vector2(CardSize, CardSize);

            // Backdrop art behind the portrait, hidden when there is none; the frame draws over it
            // without a fill.
            RawImage backdrop = UiKit.NewRawImage("Backdrop", c.root, HudArt.SurvivorBackground, Color.white);
            UiKit.Stretch(backdrop.rectTransform, 2f, 2f, 2f, 2f);
            // Missing art leaves the backdrop disabled rather than drawing an empty white rect.
            if (!backdrop.texture)
                backdrop.enabled = false;
            Image bracket = UiKit.Sliced("Frame", c.root, HudArt.CleanButton, FrameColor);
            UiKit.Stretch(bracket.rectTransform, 0f, 0f, 0f, 0f);
            // Border only, so the backdrop and portrait show through the middle.
            bracket.fillCenter = false;

            c.portrait = UiKit.NewRawImage("Portrait", c.root, null, Color.white);
            UiKit.Stretch(c.portrait.rectTransform, 8f, 8f, 8f, 8f);
            // The portrait stays without a texture when the def has no body prefab or that prefab
            // has no CharacterBody.
            var body = def.bodyPrefab ? def.bodyPrefab.GetComponent<CharacterBody>() : null;
            if (body)
                c.portrait.texture = body.portraitIcon;

            // The name and its status sit on top of the portrait, in a strip pinned to the bottom edge.
            Image strip = UiKit.NewImage("NameStrip", c.root, UiKit.White, Theme.CardName, false);
            UiKit.Place(strip.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 6f),
                new Vector2(CardSize, NameH));
            // After placing at the bottom-left, widening anchorMax and zeroing the width makes the
            // strip span the card at NameH tall, 6 above the bottom edge.
            strip.rectTransform.anchorMax = new Vector2(1f, 0f);
            strip.rectTransform.sizeDelta = new Vector2(0f, NameH);
            c.name = UiKit.NewText("Name", strip.rectTransform, HeroName(def), 19f, Theme.Text, TextAlignmentOptions.TopLeft);
            // Shrinks to fit.
            UiKit.Stretch(c.name.rectTransform, 6f, 18f, 4f, 2f);
            c.name.enableAutoSizing = true;
            c.name.fontSizeMin = 12f;
            c.name.fontSizeMax = 19f;
            c.line = UiKit.NewText("Line", strip.rectTransform, "", 14f, Theme.TextSub, TextAlignmentOptions.BottomLeft);
            UiKit.Stretch(c.line.rectTransform, 6f, 3f, 4f, 22f);
            c.line.enableAutoSizing = true;
            c.line.fontSizeMin = 10f;
            c.line.fontSizeMax = 14f;

            c.hover = HoverOutline.ForIcon(c.root, 2f);
            return c;
        }

        // The localized display name, falling back to the body's name token, then to the cached name.
        static string HeroName(SurvivorDef def)
        {
            string token = def.displayNameToken;
            if (string.IsNullOrEmpty(token))
            {
                var body = def.bodyPrefab ? def.bodyPrefab.GetComponent<CharacterBody>() : null;
                token = body ? body.baseNameToken : "";
            }
            // A def with no usable token shows its raw cached name; otherwise the localized text
            // is passed through Hero.Plain.
            return string.IsNullOrEmpty(token) ? def.cachedName : Hero.Plain(Language.GetString(token));
        }

        internal void Tick()
        {
            // Called before the visibility check, so the window ticks while hidden too.
            window.Tick();
            if (!window.Visible)
                return;

            HcState state = HcState.Instance;
            var heroes = state != null ? state.Heroes : NoHeroes;
            // A blocked mouse is moved to (-1,-1) so no card counts as hovered, and a click then
            // cannot recruit.
            Vector2 m = ClientInput.MouseBlocked ? new Vector2(-1f, -1f) : ClientInput.Mouse;
            bool click = ClientInput.MouseDown(0);

            // The next price and the gold, folded into one number so the note is only reformatted
            // when either changes.
            int nextPrice = state != null ? state.NextHeroPrice() : 0;
            uint gold = state != null ? state.Gold : 0;
            // Gold is capped at 33554432 before the int cast so the sum stays in range; price 100
            // and gold 250 give 100*31 + 250 = 3350.
            int noteKeyNow = nextPrice * 31 + (int)Mathf.Min(gold, 33554432f);
            if (noteKeyNow != noteKey)
            {
                noteKey = noteKeyNow;
                window.Note.text = Loc.Format("TORVONEX_BARRACKS_NOTE", nextPrice, gold,
                    gold >= (uint)nextPrice ? Theme.HexMoney : Theme.HexDeath);
            }

            // Status is re-resolved a few times a second rather than every frame.
            bool refreshStatus = Time.unscaledTime - statusAt >= StatusEvery;
            if (refreshStatus)
                statusAt = Time.unscaledTime;

            object hovered = null;
            foreach (Card c in cards)
            {
                if (!c.root)
                    continue;
                if (refreshStatus)
                {
                    RecruitStatus s = Army.ArmyService.Check(c.def, heroes, state);
                    // A price change also redraws, since the price is printed on the line even
                    // when the status is unchanged.
                    if (s != c.status || nextPrice != c.price)
                        Show(c, s, nextPrice);
                }

                bool over = UiKit.Contains(c.root, m);
                c.hover.Tick(over);
                // The hover sound plays only on the frame the pointer enters a card.
                if (over && !c.wasHover)
                    UiSound.Hover();
                c.wasHover = over;
                if (over)
                {
                    hovered = c.def;
                    if (click)
                        Recruit(c, state);
                }
            }

            for (int i = 0; i < upgrades.Length; i++)
                if (TickUpgrade(i, m, click, gold))
                    hovered = upgrades[i];

            ShowDetail(hovered);
        }

        /// <summary>
        /// Stores the status and price it drew so Tick can tell when the line needs redrawing.
        /// </summary>
        static void Show(Card c, RecruitStatus status, int price)
        {
            c.status = status;
            c.price = price;
            string role = Loc.Get(HeroRoles.RoleToken(c.def.cachedName));
            switch (status)
            {
                case RecruitStatus.Available:
                    c.line.text = role + "  <color=#FFFCC4>$" + price + "</color>"; break;
                case RecruitStatus.NeedGold:
                    c.line.text = role + "  <color=#FE7C7C>$" + price + "</color>"; break;
                case RecruitStatus.AlreadyOwned:
                    c.line.text = "<color=#9CE562>" + Loc.Get("TORVONEX_BARRACKS_OWNED") + "</color>"; break;
                case RecruitStatus.ArmyFull:
                    c.line.text = role + "  <style=cStack>" + Loc.Get("TORVONEX_BARRACKS_FULL") + "</style>"; break;
                default:
                    // Otherwise the line gives the reason the card is closed.
                    c.line.text = "<style=cStack>" + Army.ArmyService.StatusText(status, null) + "</style>"; break;
            }
            // Locked and not-allowed cards dim both the portrait and the name; owned cards only
            // grey the portrait.
            bool closed = status == RecruitStatus.Locked || status == RecruitStatus.NotAllowed;
            c.portrait.color = closed ? PortraitClosed : (status == RecruitStatus.AlreadyOwned ? PortraitOwned : Color.white);
            c.name.color = closed ? Theme.TextDisabled : Theme.Text;
        }

        static void Recruit(Card c, HcState state)
        {
            // Status is checked again at click time because the cached card status can be up to a
            // quarter second old.
            RecruitStatus status = Army.ArmyService.Check(c.def, state != null ? state.Heroes : NoHeroes, state);
            if (status != RecruitStatus.Available)
            {
                Toast.Error(Army.ArmyService.StatusText(status, state));
                return;
            }
            string err = Army.ArmyService.TryRecruit(c.def, Army.ArmyService.LoadoutFor(c.def, null));
            // A relayed command returns with no toast, since the outcome is not known here.
            if (err == Net.CommandChannel.Relayed)
                return;
            if (err != null)
                Toast.Error(err);
            else
            {
                Toast.Show(Loc.Format("TORVONEX_RECRUITED", HeroName(c.def)));
                UiSound.Click();
            }
        }

        bool TickUpgrade(int i, Vector2 mouse, bool click, uint gold)
        {
            MenuButton button = upgrades[i];
            // A negative price marks a fully upgraded slot, and only a positive price can be
            // bought.
            int price = ArmyUpgrades.Price(i), level = ArmyUpgrades.Levels[i], max = ArmyUpgrades.MaxLevel[i];
            bool buyable = price > 0 && gold >= price;
            // Example: price 200, level 3, buyable gives (200*16+3)*2 + 1 = 6407; levels stay
            // distinct while below 16.
            int key = ((price * 16 + level) * 2) + (buyable ? 1 : 0);
            if (key != upgradeKeys[i])
            {
                upgradeKeys[i] = key;
                string name = Loc.Get(ArmyUpgrades.NameToken(i));
                string cost = price < 0
                    ? Loc.Format("TORVONEX_UPGRADE_LEVEL", max, max) + "  " + Loc.Get("TORVONEX_UPGRADE_MAXSHORT")
                    : Loc.Format("TORVONEX_UPGRADE_LEVEL", level, max) + "  <color="
                        + (buyable ? Theme.HexMoney : Theme.HexDeath) + ">$" + price + "</color>";
                button.Label.text = name + "\n<size=72%><style=cSub>" + cost + "</style></size>";
            }
            // The button is enabled only while the upgrade still has a positive price.
            bool hovered = button.Refresh(mouse, price > 0);
            if (!button.Clicked(click))
                return hovered;
            string err = ArmyUpgrades.Buy(i);
            if (err != null)
                Toast.Error(err);
            else
                Toast.Show(Loc.Format("TORVONEX_UPGRADE_DONE", Loc.Get(ArmyUpgrades.NameToken(i)),
                    ArmyUpgrades.Levels[i]));
            return hovered;
        }

        void ShowDetail(object hovered)
        {
            // The length check lets the first call fill an empty detail line even when the hovered
            // subject equals detailFor.
            if (hovered == detailFor && detail.text.Length > 0)
                return;
            detailFor = hovered;
            // The first line of the survivor's description.
            if (hovered is SurvivorDef d)
            {
                // Leading whitespace is trimmed so a description that starts with a break is not
                // cut to nothing.
                string flavor = d.descriptionToken != null ? Language.GetString(d.descriptionToken).TrimStart() : "";
                int lineEnd = flavor.IndexOfAny(LineBreaks);
                // With no line break, IndexOfAny gives -1 and the whole description is kept.
                if (lineEnd > 0)
                    flavor = flavor.Substring(0, lineEnd);
                detail.text = "<color=#FFFFFF>" + HeroName(d) + "</color>  " + flavor;
                return;
            }
            for (int i = 0; i < upgrades.Length; i++)
                if (hovered == upgrades[i])
                {
                    detail.text = "<color=#FFFFFF>" + Loc.Get(ArmyUpgrades.NameToken(i)) + "</color>  "
                        + Loc.Get(ArmyUpgrades.DescToken(i));
                    return;
                }
            // Reached when nothing is hovered, showing the usage hint.
            detail.text = "<style=cSub>" + Loc.Get("TORVONEX_BARRACKS_HINT") + "</style>";
        }
    }
}
