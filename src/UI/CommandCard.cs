/*
 * Builds a bottom-right HUD panel and refreshes it every frame. The panel has a 5 by 3 grid of
 * order buttons, four skill and equipment slots, and a title above the slots. The constructor
 * creates every widget once, hides the root and registers a hit test with ClientInput; Destroy
 * undoes both. Tick receives the selection and the OrderController. It shows or hides the root,
 * repaints the title, and updates each button's availability, lit state and key hint. It sends
 * clicks to the controller, then reads skills from the first living selected hero's body. Title
 * and tooltip strings are cached in fields and rebuilt only when their key values change.
 */
using System;
using System.Collections.Generic;
using TorvoNex.Army;
using TorvoNex.Client;
using TorvoNex.Mode;
using TorvoNex.Orders;
using RoR2;
using RoR2.Skills;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI
{
    /// <summary>
    /// Bottom-right commander card: orders on the left, the selected hero's
    /// skills and equipment on the right.
    /// </summary>
    internal sealed class CommandCard
    {
        private const float SkillSize = 52f;
        private const float EquipSize = 58f;
        private const float SkillGap = 8f;
        private const float OrderSize = 38f;
        private const float OrderGap = 4f;
        private const int Columns = 5;
        private const int Rows = 3;
        /// <summary>
        /// With 38-wide buttons and 4 gaps the grid is 5*38+4*4 = 206 wide and 3*38+2*4 = 122 high.
        /// </summary>
        private const float GridW = Columns * OrderSize + (Columns - 1) * OrderGap;
        private const float GridH = Rows * OrderSize + (Rows - 1) * OrderGap;

        /// <summary>Room under the skill slots.</summary>
        private const float LabelRoom = 23f;
        /// <summary>
        /// Three 52 skill slots, one 58 equipment slot and three 8 gaps give 156+58+24 = 238.
        /// </summary>
        private const float SkillsW = 3 * SkillSize + EquipSize + 3 * SkillGap;
        private const float NameH = 22f;
        /// <summary>
        /// The card is 206 + 18 + 238 = 462 wide and as tall as the order grid, 122.
        /// </summary>
        private const float Width = GridW + 18f + SkillsW;
        private const float Height = GridH;

        private readonly RectTransform root;
        private readonly TextMeshProUGUI title;
        private readonly List<OrderButton> orders = new List<OrderButton>();
        private readonly List<SkillButton> skills = new List<SkillButton>();

        /// <summary>Compared by reference, together with the title key.</summary>
        private Hero titleHero;
        /// <summary>
        /// Starts at int.MinValue, which no computed key equals, so the first TickTitle always
        /// paints.
        /// </summary>
        private int titleKey = int.MinValue;

        /// <summary>The last tooltip built and what it was built for.</summary>
        private OrderButton tipOrder;
        /// <summary>
        /// The cache key the tooltip was built with: the formation for the Formation button, the
        /// revive price for Revive, otherwise 0.
        /// </summary>
        private int tipKey = int.MinValue;
        private string tipTitle;
        private string tipBody;
        private SkillButton tipSkill;
        private bool tipAuto;
        private object tipDef;
        private string skillTip;

        /// <summary>
        /// Marks the two buttons that act on commander state instead of on the selection; ordinary
        /// orders use None.
        /// </summary>
        enum Upkeep { None, Revive, Teleporter }

        internal CommandCard(Transform parent)
        {
            // Placed at the parent's bottom-right corner, inset by Theme.Margin on both axes, at
            // the computed Width by Height.
            root = UiKit.NewRect("CommandCard", parent);
            UiKit.Place(root,
                new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-Theme.Margin, Theme.Margin),
                new Vector2(Width, Height));

            // ORDERS are things the player asks the army to do; 15 of them,
            // 5 across.
            AddOrder(0, 0, OrderController.Act.AttackMove, HudArt.Attack,
                "TORVONEX_CMD_ATTACKMOVE", () => Settings.KeyAttackMove.Value);
            AddOrder(1, 0, OrderController.Act.Focus, HudArt.Glyph(Glyph.Focus),
                "TORVONEX_CMD_FOCUS", () => Settings.KeyFocusFire.Value);
            AddOrder(2, 0, OrderController.Act.SeekEnemies, HudArt.Glyph(Glyph.SeekEnemies),
                "TORVONEX_CMD_SEEKENEMIES", () => Settings.KeySeekEnemies.Value);
            AddOrder(3, 0, OrderController.Act.SeekChests, HudArt.Glyph(Glyph.SeekChests),
                "TORVONEX_CMD_SEEKCHESTS", () => Settings.KeySeekChests.Value);
            AddOrder(4, 0, OrderController.Act.Patrol, HudArt.Glyph(Glyph.Patrol),
                "TORVONEX_CMD_PATROL", () => Settings.KeyPatrol.Value);

            AddOrder(0, 1, OrderController.Act.Stop, HudArt.Glyph(Glyph.Stop), "TORVONEX_CMD_STOP", () => Settings.KeyStop.Value);
            AddOrder(1, 1, OrderController.Act.Hold, HudArt.Glyph(Glyph.Hold), "TORVONEX_CMD_HOLD", () => Settings.KeyHold.Value);
            AddOrder(2, 1, OrderController.Act.Retreat, HudArt.Glyph(Glyph.Retreat), "TORVONEX_CMD_RETREAT", () => Settings.KeyRetreat.Value);
            AddOrder(3, 1, OrderController.Act.Rally, HudArt.Glyph(Glyph.Rally), "TORVONEX_CMD_RALLY", () => Settings.KeyRally.Value, global: true);
            AddOrder(4, 1, OrderController.Act.Formation, HudArt.Glyph(Glyph.Formation), "TORVONEX_CMD_FORMATION", () => Settings.KeyFormationCycle.Value, global: true);

            // Behaviour and the two upkeep orders.
            AddOrder(0, 2, OrderController.Act.StanceAggressive, HudArt.Glyph(Glyph.Aggressive), "TORVONEX_CMD_STANCE_AGGRESSIVE", () => Settings.KeyStanceAggressive.Value);
            AddOrder(1, 2, OrderController.Act.StanceDefensive, HudArt.Glyph(Glyph.Defensive), "TORVONEX_CMD_STANCE_DEFENSIVE", () => Settings.KeyStanceDefensive.Value);
            AddOrder(2, 2, OrderController.Act.StancePassive, HudArt.Glyph(Glyph.Passive), "TORVONEX_CMD_STANCE_PASSIVE", () => Settings.KeyStancePassive.Value);
            // For the two upkeep buttons the act value is not used: Tick and ShowOrderTooltip
            // check upkeep before they look at act.
            AddOrder(3, 2, OrderController.Act.Stop, HudArt.Glyph(Glyph.Medic), "TORVONEX_CMD_REVIVE", () => Settings.KeyRevive.Value, global: true, upkeep: Upkeep.Revive);
            AddOrder(4, 2, OrderController.Act.Stop, HudArt.Teleporter, "TORVONEX_CMD_TELEPORTER", () => Settings.KeyTeleporter.Value, global: true, upkeep: Upkeep.Teleporter);

            // SKILLS: the selected hero's secondary, utility and special plus
            // its equipment, each with an auto tick.
            float skillsX = GridW + 18f;
            // The slots start at skillsX = 224 and step by 60: x is 224, 284, 344 and 404. The
            // 58-wide equipment slot ends at 462, the card's right edge. Index 4 is what TickSkill
            // treats as equipment.
            AddSkill(skillsX + 0 * (SkillSize + SkillGap), 1, SkillSize, OrderController.Act.CastSecondary, () => Settings.KeyCastSecondary.Value);
            AddSkill(skillsX + 1 * (SkillSize + SkillGap), 2, SkillSize, OrderController.Act.CastUtility, () => Settings.KeyCastUtility.Value);
            AddSkill(skillsX + 2 * (SkillSize + SkillGap), 3, SkillSize, OrderController.Act.CastSpecial, () => Settings.KeyCastSpecial.Value);
            AddSkill(skillsX + 3 * (SkillSize + SkillGap), 4, EquipSize, OrderController.Act.CastEquipment, () => Settings.KeyCastEquipment.Value);

            // The slots sit at y 23 and are 52 tall, so they end at 75. This 22-high title at y 87
            // sits above them inside the 122-high card.
            title = UiKit.NewText("Title", root, "", 18f, Theme.Text, TextAlignmentOptions.BottomLeft);
            UiKit.Place(title.rectTransform,
                new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(skillsX, 87f), new Vector2(SkillsW, NameH));
            // Long names shrink between 12 and 18 points instead of overflowing the 238-wide
            // column.
            title.enableAutoSizing = true;
            title.fontSizeMin = 12f;
            title.fontSizeMax = 18f;

            // Lets input code ask whether a screen point lies on the card; Destroy unregisters the
            // same method. The root stays hidden until a Tick passes visible as true.
            ClientInput.RegisterUiHitTest(Contains);
            root.gameObject.SetActive(false);
        }

        void AddOrder(int col, int row, OrderController.Act act, Sprite icon, string nameToken,
            Func<KeyCode> key, bool global = false, Upkeep upkeep = Upkeep.None)
        {
            var button = new IconButton(root, "Order_" + nameToken, OrderSize, icon, true);
            // Each cell steps by 42, so column 4 and row 2 land at (168, 84).
            button.SetPosition(col * (OrderSize + OrderGap), row * (OrderSize + OrderGap));
            // shownKey starts as null, so the first Tick always writes the key text to the button.
            orders.Add(new OrderButton { button = button, act = act, upkeep = upkeep, key = key, nameToken = nameToken, global = global });
        }

        void AddSkill(float x, int index, float size, OrderController.Act act, Func<KeyCode> key)
        {
            var slot = new SkillSlot(root, "Skill_" + index, size, true);
            // Every slot sits LabelRoom above the bottom edge, keeping the strip below it free.
            slot.SetPosition(x, LabelRoom);
            skills.Add(new SkillButton { slot = slot, index = index, act = act, key = key });
        }

        internal bool Contains(Vector2 screenPoint)
        {
            // Returns false while the card is hidden, so a hidden card never claims a screen
            // point.
            return root.gameObject.activeSelf && UiKit.Contains(root, screenPoint);
        }

        internal void Destroy()
        {
            ClientInput.UnregisterUiHitTest(Contains);
            // The Unity truthiness check skips the destroy when the object is already gone.
            if (root) UnityEngine.Object.Destroy(root.gameObject);
        }

        // ---- per-frame -------------------------------------------------------

        internal void Tick(Selection selection, OrderController control, bool visible)
        {
            // Calls SetActive only on a change instead of every frame.
            if (root.gameObject.activeSelf != visible) root.gameObject.SetActive(visible);
            if (!visible) return;

            // While the mouse is blocked, the buttons are fed a point off the screen instead of
            // the real cursor.
            Vector2 mouse = ClientInput.MouseBlocked ? new Vector2(-1f, -1f) : ClientInput.Mouse;
            bool click = ClientInput.MouseDown(0);
            IReadOnlyList<Hero> chosen = selection.Heroes;
            // The title, stance and order highlights and the skill slots all follow this one hero.
            Hero first = FirstAlive(chosen);
            bool hasSelection = chosen.Count > 0;
            HcState state = HcState.Instance;

            TickTitle(first, chosen.Count);

            foreach (OrderButton o in orders)
            {
                // Upkeep buttons are not orders: they work with nobody
                // selected, so their state comes from the commander.
                bool available, active;
                if (o.upkeep == Upkeep.Revive)
                {
                    // Revive is available only when a hero has fallen and the gold covers the
                    // current price. It is never drawn as lit.
                    available = state != null && ArmyService.FirstFallen(state.Heroes) != null
                        && state.Gold >= (uint)state.RevivePrice();
                    active = false;
                }
                else if (o.upkeep == Upkeep.Teleporter)
                {
                    // With no commander state the teleporter reads None, which leaves the button
                    // disabled. It is usable while Idle, Charging or Charged, and lit only while
                    // Charging.
                    HcState.TeleState tele = state != null ? state.Teleporter : HcState.TeleState.None;
                    available = tele == HcState.TeleState.Idle || tele == HcState.TeleState.Charging
                        || tele == HcState.TeleState.Charged;
                    active = tele == HcState.TeleState.Charging;
                }
                else
                {
                    // Global orders (Rally, Formation) stay usable with nothing selected.
                    available = hasSelection || o.global;
                    active = IsActive(o.act, control, first);
                }
                // The key text is read from settings every frame, so a rebind shows at once;
                // SetKey runs only when the text changes.
                string key = UiKit.KeyText(o.key());
                if (!string.Equals(key, o.shownKey, StringComparison.Ordinal))
                {
                    o.shownKey = key;
                    o.button.SetKey(key);
                }
                // A true result from Refresh shows the order tooltip for this frame. shownKey has
                // already been updated above, so the hint matches the current binding.
                if (o.button.Refresh(mouse, available, active)) ShowOrderTooltip(o, control, state);
                if (o.button.Clicked(click))
                {
                    // Clicking an already lit targeting order cancels the pending mode instead of
                    // issuing it again, so the button works as a toggle.
                    if (o.upkeep == Upkeep.Revive) control.Revive(null);
                    else if (o.upkeep == Upkeep.Teleporter) control.TeleporterAction();
                    else if (active && IsTargeting(o.act)) control.CancelMode();
                    else control.Perform(o.act, false);
                }
            }

            // With no selection the body is null, and every skill slot is shown empty.
            CharacterBody body = first != null ? first.Body : null;
            foreach (SkillButton s in skills)
            {
                TickSkill(s, first, body, mouse, click, control);
            }
        }

        static Hero FirstAlive(IReadOnlyList<Hero> chosen)
        {
            // The first living hero, else the first hero at all: [dead A, living B] gives B, [dead
            // A] gives A, and an empty list gives null.
            for (int i = 0; i < chosen.Count; i++) if (chosen[i].IsAlive) return chosen[i];
            return chosen.Count > 0 ? chosen[0] : null;
        }

        void TickTitle(Hero first, int count)
        {
            CharacterBody body = first != null ? first.Body : null;
            int level = body ? (int)body.level : 0;
            // Count, level and rank are in the key, so any of them repaints.
            int key = first != null ? ((((count * 128) + level) * 8) + first.Rank) : -1;
            // Repaints only when the hero reference or the packed key differs. For example, count
            // 3, level 12 and rank 2 pack to ((3*128+12)*8)+2 = 3170. The parts stay separate
            // while level is below 128 and rank below 8. With no hero the key is -1.
            if (ReferenceEquals(first, titleHero) && key == titleKey) return;
            titleHero = first;
            titleKey = key;
            if (first == null)
            {
                // With no selection the title shows a greyed placeholder text.
                title.text = "<color=#8990A7>" + Loc.Get("TORVONEX_CARD_NOSELECTION") + "</color>";
                return;
            }
            string name = first.DisplayName;
            // The level suffix is shown only while the hero has a body; rank adds one star per
            // level.
            if (body) name += "  <size=80%><style=cSub>" + Loc.Format("TORVONEX_LEVEL_SHORT", level) + "</style></size>";
            if (first.Rank > 0) name += " <size=80%><color=#E5C962>" + new string('★', first.Rank) + "</color></size>";
            // The rest of the selection as a count.
            if (count > 1) name += "  <size=80%><color=#BFD8F0>+" + (count - 1) + "</color></size>";
            title.text = name;
        }

        static bool IsTargeting(OrderController.Act act)
        {
            // These are the orders that put the controller into a pending mode that waits for a
            // target.
            return act == OrderController.Act.AttackMove || act == OrderController.Act.Patrol
                || act == OrderController.Act.Rally || act == OrderController.Act.Focus;
        }

        static bool IsActive(OrderController.Act act, OrderController control, Hero first)
        {
            // Targeting orders are lit while the controller's pending mode matches. Stance and
            // standing-order buttons compare the first hero's networked values. Every other act,
            // such as Stop, Formation or the casts, is never lit.
            switch (act)
            {
                case OrderController.Act.AttackMove: return control.Mode == OrderController.Pending.AttackMove;
                case OrderController.Act.Patrol: return control.Mode == OrderController.Pending.Patrol;
                case OrderController.Act.Rally: return control.Mode == OrderController.Pending.Rally;
                case OrderController.Act.Focus: return control.Mode == OrderController.Pending.Focus;
                case OrderController.Act.StanceAggressive: return first != null && (Stance)first.NetStance == Stance.Aggressive;
                case OrderController.Act.StanceDefensive: return first != null && (Stance)first.NetStance == Stance.Defensive;
                case OrderController.Act.StancePassive: return first != null && (Stance)first.NetStance == Stance.Passive;
                case OrderController.Act.Hold: return first != null && (OrderKind)first.NetOrderKind == OrderKind.Hold;
                case OrderController.Act.SeekEnemies: return first != null && (OrderKind)first.NetOrderKind == OrderKind.SeekEnemies;
                case OrderController.Act.SeekChests: return first != null && (OrderKind)first.NetOrderKind == OrderKind.SeekChests;
                case OrderController.Act.Retreat: return first != null && (OrderKind)first.NetOrderKind == OrderKind.Retreat;
                default: return false;
            }
        }

        // ---- tooltips --------------------------------------------------------

        /// <summary>
        /// Rebuilt only when the button changes, or its formation or revive price does.
        /// </summary>
        void ShowOrderTooltip(OrderButton o, OrderController control, HcState state)
        {
            // Only the Formation order adds the formation name; only Revive formats its price into
            // the description.
            bool formation = o.upkeep == Upkeep.None && o.act == OrderController.Act.Formation;
            int price = state != null ? state.RevivePrice() : 0;
            int key = formation ? control.Formation : (o.upkeep == Upkeep.Revive ? price : 0);
            // A different button or a changed key rebuilds the strings. For example, a revive
            // price moving from 150 to 200 rebuilds the Revive tooltip while the mouse stays on
            // it.
            if (o != tipOrder || key != tipKey)
            {
                tipOrder = o;
                tipKey = key;
                tipTitle = Loc.Get(o.nameToken);
                if (formation) tipTitle += ": " + control.FormationName;
                string summary = o.upkeep == Upkeep.Revive
                    ? Loc.Format(o.nameToken + "_DESC", price)
                    : Loc.Get(o.nameToken + "_DESC");
                tipBody = summary + "\n\n" + Tooltip.KeyHint(o.shownKey);
            }
            // Called on every hovered frame with the cached strings.
            Tooltip.Show(tipTitle, tipBody, null);
        }

        void TickSkill(SkillButton s, Hero hero, CharacterBody body, Vector2 mouse, bool click,
            OrderController control)
        {
            // These defaults apply when there is no body or the hero is dead: no skill, no
            // cooldown and no charges.
            bool has = false;
            float left = 0f, total = 1f;
            int charges = 0;
            object def = null;
            Sprite icon = null;
            // A non-null body comes from a non-null hero, so hero is safe to use here.
            if (body && hero.IsAlive)
            {
                if (s.index == 4) ReadEquipment(s, body, ref has, ref left, ref total, ref charges, ref def, ref icon);
                else ReadSkill(s, body, ref has, ref left, ref total, ref charges, ref def, ref icon);
            }
            // Runs after the Read methods, which compare against the old shownDef to decide
            // whether to reload name and description.
            if (def != s.shownDef) s.shownDef = def;

            s.slot.SetIcon(has ? icon : null);
            // The key hint follows the settings.
            string skillKey = UiKit.KeyText(s.key());
            if (!string.Equals(skillKey, s.shownKey, StringComparison.Ordinal))
            {
                s.shownKey = skillKey;
                s.slot.SetKey(skillKey);
            }
            // Auto state only for a skill the hero has.
            bool? auto = hero != null && has ? (hero.NetAutoMask & (1 << s.index)) != 0 : (bool?)null;
            bool hovered = s.slot.Refresh(mouse, has, left, total, charges, auto, out _);
            // auto is non-null whenever has is true, so the true fallback is not reached here.
            if (hovered && has) ShowSkillTooltip(s, body, auto ?? true);
            if (!s.slot.Clicked(click)) return;
            // Alt held, or a click on the slot's checkbox, passes true to Perform; a plain click
            // passes false.
            control.Perform(s.act, ClientInput.Alt || s.slot.OverCheckbox(mouse));
        }

        /// <summary>
        /// Rebuilt only when the shown skill, its definition or its auto state changes.
        /// </summary>
        void ShowSkillTooltip(SkillButton s, CharacterBody body, bool auto)
        {
            // A null skillTip forces the first build.
            if (s != tipSkill || auto != tipAuto || s.shownDef != tipDef || skillTip == null)
            {
                tipSkill = s;
                tipAuto = auto;
                tipDef = s.shownDef;
                // The tooltip shows the description, the auto state, and two key hints: the cast
                // key and the toggle-auto chord with the cast key.
                skillTip = s.desc + "\n\n<style=cSub>" + Loc.Get(auto ? "TORVONEX_CARD_AUTO_ON" : "TORVONEX_CARD_AUTO_OFF") + "</style>\n"
                    + Loc.Format("TORVONEX_CARD_SKILL_KEYS", Tooltip.KeyHint(s.shownKey),
                        Tooltip.KeyHint(UiKit.KeyText(Settings.KeyToggleAuto.Value) + "+" + s.shownKey));
            }
            // Equipment takes a bar colour from ColorCatalog; skills take the survivor's bar
            // colour from Tooltip.SurvivorBar.
            Tooltip.Show(s.name, skillTip,
                s.index == 4 ? (Color)ColorCatalog.GetColor((ColorCatalog.ColorIndex)33) : Tooltip.SurvivorBar(body));
        }

        /// <summary>Reads the secondary, utility or special skill of the body.</summary>
        static void ReadSkill(SkillButton s, CharacterBody body, ref bool has, ref float left, ref float total, ref int charges, ref object def, ref Sprite icon)
        {
            SkillLocator locator = body.skillLocator;
            // Index 1 reads secondary, 2 reads utility, and any other index reads special.
            GenericSkill skill = !locator ? null : s.index == 1 ? locator.secondary : s.index == 2 ? locator.utility : locator.special;
            if (!skill || !skill.skillDef) return;
            has = true;
            def = skill.skillDef;
            icon = skill.icon;
            // The rate is clamped above zero before dividing. For example, an interval of 8 at
            // rate 2 gives total 4, and 3 seconds of cooldown remaining gives left 1.5.
            float rate = Mathf.Max(0.0001f, skill.rechargeRate);
            total = Mathf.Max(0.5f, skill.CalculateFinalRechargeInterval() / rate);
            // The cooldown shows only while the stock is empty.
            left = skill.stock <= 0 && !skill.skillDef.hideCooldown ? skill.cooldownRemaining / rate : 0f;
            // Charges are shown only for skills that can stock more than one.
            charges = skill.maxStock > 1 && !skill.skillDef.hideStockCount ? skill.stock : 0;
            // Names are read only when the skill changes.
            if (s.shownDef != def)
            {
                // Language lookups run only when the skill definition changes, not every frame.
                s.name = Language.GetString(skill.skillNameToken);
                s.desc = Language.GetString(skill.skillDescriptionToken);
            }
        }

        static void ReadEquipment(SkillButton s, CharacterBody body, ref bool has, ref float left, ref float total, ref int charges, ref object def, ref Sprite icon)
        {
            RoR2.Inventory inv = body.inventory;
            // No inventory or no current equipment leaves has false and the slot empty.
            EquipmentIndex equipment = inv ? inv.currentEquipmentIndex : EquipmentIndex.None;
            EquipmentDef e = equipment != EquipmentIndex.None ? EquipmentCatalog.GetEquipmentDef(equipment) : null;
            if (e == null) return;
            has = true;
            def = e;
            icon = PickupIcons.SpriteOf(PickupIcons.DefOf(equipment));
            EquipmentState state = inv.currentEquipmentState;
            // The total is at least 1 second.
            total = Mathf.Max(1f, e.cooldown);
            // No cooldown shows while a charge is left. Otherwise the time until the next charge
            // is shown, clamped by the library.
            left = state.charges > 0 ? 0f : state.chargeFinishTime.timeUntilClamped;
            // Charges are shown only when more than one is held.
            charges = state.charges > 1 ? state.charges : 0;
            if (s.shownDef != def)
            {
                s.name = Language.GetString(e.nameToken);
                s.desc = Language.GetString(e.pickupToken);
            }
        }

        // ---- types -----------------------------------------------------------

        sealed class OrderButton
        {
            internal IconButton button;
            internal OrderController.Act act;
            internal Upkeep upkeep;
            /// <summary>
            /// Read every frame, so a changed binding shows on the next Tick.
            /// </summary>
            internal Func<KeyCode> key;
            internal string nameToken;
            /// <summary>
            /// Usable with nothing selected.
            /// </summary>
            internal bool global;
            /// <summary>
            /// The key text last written to the button, compared to skip redundant SetKey calls.
            /// </summary>
            internal string shownKey;
        }

        sealed class SkillButton
        {
            internal SkillSlot slot;
            internal int index;
            internal OrderController.Act act;
            internal Func<KeyCode> key;
            /// <summary>
            /// The definition last shown, compared by reference to decide when to reload names and
            /// rebuild the tooltip.
            /// </summary>
            internal object shownDef;
            /// <summary>
            /// Empty until the first skill read fills them.
            /// </summary>
            internal string name = "";
            internal string desc = "";
            internal string shownKey;
        }
    }
}
