using System;
using System.Collections.Generic;
using TorvoNex.Army;
using TorvoNex.Net;
using TorvoNex.Orders;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Client
{
    /// <summary>
    /// Translates player input into orders, entirely client-side. All of this is a UX layer; the
    /// server re-validates whatever arrives. Outside the mode the hero portraits own the plain left
    /// button; while an ability or order mode is armed the world owns it, so casts cannot land on a
    /// portrait and portrait clicks stop targeting world units.
    /// </summary>
    internal sealed class OrderController
    {
        /// <summary>
        /// Any value but None makes the world own the plain left click (see Tick).
        /// </summary>
        internal enum Pending
        {
            None,
            AttackMove,
            Focus,
            Patrol,
            Rally,
            Cast,
            AbilityPoint,
            AbilityTarget
        }

        /// <summary>
        /// Formation and Rally work with nothing selected. Every other act needs a selection.
        /// </summary>
        internal enum Act
        {
            Stop,
            Hold,
            Retreat,
            AttackMove,
            Patrol,
            Rally,
            Focus,
            StanceAggressive,
            StanceDefensive,
            StancePassive,
            Formation,
            CastSecondary,
            CastUtility,
            CastSpecial,
            CastEquipment,
            SeekEnemies,
            SeekChests
        }

        /// <summary>
        /// What the cursor outline can become. Defined by what it CHANGES, not by what lies under it.
        /// </summary>
        private enum Hover { None, Select, Move, Attack, Follow, Interact }

        /// <summary>What the cursor hint shows for the current frame.</summary>
        internal struct CursorInfo
        {
            internal bool Show;
            internal TorvoNex.UI.Glyph Glyph;
            internal Color Color;
            internal string Label;
            internal bool HasPoint;
            internal Vector3 Point;
            internal bool Preview;
            internal bool Queued;
            internal Hero Runner;
        }

        /// <summary>What a right-click under the cursor resolves to.</summary>
        private struct Target
        {
            internal Hover Kind;
            internal CharacterBody Enemy;
            internal Hero Friend;
            internal GameObject Object;
            internal bool HasPoint;
            internal Vector3 Point;
        }

        private readonly Selection selection;
        private readonly TorvoNex.UI.Minimap minimap;
        private readonly TorvoNex.UI.WorldOverlay overlay;

        /// <summary>
        /// Only 1 to 3 are ever stored here. Equipment (4) casts at once and never arms Cast.
        /// </summary>
        private int castSlot;
        /// <summary>
        /// Kept in 0..3 by UseAbility's range check.
        /// </summary>
        private int abilityIndex;

        /// <summary>Shared spread for group moves. Read by the route preview too.</summary>
        private byte formation;

        /// <summary>Null until the player sets one.</summary>
        internal Vector3? RallyPoint;

        // What RefreshLabel last computed it from.
        private GameObject labelObject;
        private bool labelAffordable;
        private bool labelQueued;
        private string labelText;

        // The runner the preview shows; re-resolved at most twice a second.
        private GameObject runnerObject;
        private TorvoNex.Army.Hero runnerHero;
        private float runnerAt;

        internal Pending Mode { get; private set; }
        internal int AbilityIndex => abilityIndex;
        internal byte Formation => formation;

        /// <summary>
        /// Formation cycles 0, 1, 2. Zero and any other value read as blob.
        /// </summary>
        internal string FormationName
        {
            get
            {
                switch (formation)
                {
                    case 1: return Loc.Get("TORVONEX_FORMATION_LINE");
                    case 2: return Loc.Get("TORVONEX_FORMATION_COLUMN");
                    default: return Loc.Get("TORVONEX_FORMATION_BLOB");
                }
            }
        }

        /// <summary>The one-line hint for the armed mode; the client root shows it on the HUD.</summary>
        internal string ModeHint
        {
            get
            {
                switch (Mode)
                {
                    case Pending.AttackMove: return Loc.Get("TORVONEX_HINT_ATTACKMOVE");
                    case Pending.Focus: return Loc.Get("TORVONEX_HINT_FOCUS");
                    case Pending.Patrol: return Loc.Get("TORVONEX_HINT_PATROL");
                    case Pending.Rally: return Loc.Get("TORVONEX_HINT_RALLY");
                    case Pending.Cast: return Loc.Get("TORVONEX_HINT_CAST");
                    case Pending.AbilityPoint: return Loc.Get("TORVONEX_HINT_ABILITY_POINT");
                    case Pending.AbilityTarget: return Loc.Get("TORVONEX_HINT_ABILITY_TARGET");
                    default: return "";
                }
            }
        }

        /// <summary>
        /// Clears the click flag at once, so the game gets its left click back without waiting for
        /// the next Tick.
        /// </summary>
        internal void CancelMode()
        {
            Mode = Pending.None;
            OrderState.WantsLeftClick = false;
        }

        internal OrderController(Selection selection, TorvoNex.UI.Minimap minimap,
                                 TorvoNex.UI.WorldOverlay overlay)
        {
            this.selection = selection;
            this.minimap = minimap;
            this.overlay = overlay;
        }

        /// <summary>
        /// What the cursor should READ as right now: what a right-click would do, or the armed mode.
        /// Shown plainly instead of tinting the game's own cursor sprite. Rebuilt every frame.
        /// </summary>
        internal CursorInfo Cursor { get; private set; }

        // Per hover kind, with the queued suffix baked in, because that's the label per KIND.
        private readonly string[] labelCache = new string[12];

        private string LabelFor(Hover kind, bool queued)
        {
            // Index is kind × 2 + queued. Hover's six members fill indices 0..11 exactly, for
            // example Follow queued = 4 × 2 + 1 = 9. A new Hover member needs a bigger array.
            int i = (int)kind * 2 + (queued ? 1 : 0);
            var cached = labelCache[i];
            if (cached != null)
            {
                return cached;
            }

            switch (kind)
            {
                case Hover.Move:
                    cached = Loc.Get("TORVONEX_CURSOR_MOVE");
                    break;
                case Hover.Attack:
                    cached = Loc.Get("TORVONEX_CURSOR_ATTACK");
                    break;
                case Hover.Follow:
                    cached = Loc.Get("TORVONEX_CURSOR_FOLLOW");
                    break;
                case Hover.Interact:
                    cached = Loc.Get("TORVONEX_CURSOR_INTERACT");
                    break;
                case Hover.Select:
                    // Select returns before the queue suffix is added, so it never reads as
                    // queued.
                    return labelCache[i] = Loc.Get("TORVONEX_CURSOR_SELECT");
                default:
                    cached = "";
                    break;
            }

            // An empty label (None) gets no suffix, so a queued empty hover stays empty.
            if (queued && cached.Length > 0)
            {
                cached += Loc.Get("TORVONEX_CURSOR_QUEUE");
            }

            return labelCache[i] = cached;
        }

        internal void UpdateHover(IReadOnlyList<Hero> heroes, bool inputAllowed)
        {
            // Published as a hidden default first, so every early return leaves no stale hint from
            // the last frame.
            var info = new CursorInfo { Queued = ClientInput.Shift };
            Cursor = info;

            // No info while input is blocked, the pointer is outside the window or a box is being dragged.
            if (!inputAllowed || ClientInput.MouseBlocked || !ClientInput.PointerInWindow
                || overlay.DragRect != null)
            {
                return;
            }

            var mouse = ClientInput.Mouse;
            var onMap = minimap.ScreenToWorld(mouse);
            // The minimap counts as world, not UI, so a point there still previews.
            bool overUi = ClientInput.PointerOverUi && onMap == null;

            if (Mode != Pending.None)
            {
                // Every armed mode follows on left-click anywhere outside the choosers.
                info.Show = true;
                info.Label = ModeHint;
                info.Glyph = ModeGlyph(out info.Color);

                // Over the UI there is no point, and so no route preview.
                if (!overUi)
                {
                    FindPoint(mouse, onMap, ref info);
                }

                bool hasRoute = Mode == Pending.AttackMove || Mode == Pending.Patrol;
                // Only attack-move and patrol draw a route while armed, and only with a selection.
                info.Preview = hasRoute && info.HasPoint && selection.Count > 0
                               && (info.Queued || Settings.AlwaysShowRoutes.Value);
                Cursor = info;
                return;
            }

            // The answer is what THIS click would do, so resolve it the same way the click will.
            var target = Resolve(mouse, heroes);
            if (target.Kind == Hover.None)
            {
                return;
            }

            // A plain move is hidden, but its point and label are still filled in for the preview.
            info.Show = target.Kind != Hover.Move; // plain move reads as Normal; that is the default.
            info.HasPoint = target.HasPoint;
            info.Point = target.Point;

            switch (target.Kind)
            {
                case Hover.Select:
                    info.Glyph = TorvoNex.UI.Glyph.Select;
                    info.Color = Color.white;
                    break;
                case Hover.Move:
                    info.Glyph = TorvoNex.UI.Glyph.Move;
                    info.Color = MoveColor;
                    break;
                case Hover.Attack:
                    info.Glyph = TorvoNex.UI.Glyph.Attack;
                    info.Color = AttackColor;
                    break;
                case Hover.Follow:
                    info.Glyph = TorvoNex.UI.Glyph.Follow;
                    info.Color = FollowColor;
                    break;
                case Hover.Interact:
                    info.Glyph = TorvoNex.UI.Glyph.Interact;
                    info.Color = InteractColor;
                    break;
            }

            if (target.Kind == Hover.Interact)
            {
                // The thing itself is the label: its action plus its price. Red if no hero can
                // pay now. The queued suffix must survive this override or the cursor
                // would silently drop "queued" on the exact hover that queues to a new thing.
                bool afford;
                info.Label = InteractLabel(target.Object, info.Queued, out afford);
                if (!afford)
                {
                    // An unaffordable thing turns the whole hint red, using the attack colour.
                    info.Color = AttackColor;
                }

                // Recomputed only when the hover changes OR every half second, so a hero who just
                // died stops being drawn as still going over there.
                info.Runner = RunnerPreview(target.Object, heroes);
            }
            else
            {
                info.Label = LabelFor(target.Kind,
                    info.Queued && target.Kind != Hover.Select);
            }

            // A previewed route only for things you would SEND somewhere: a move, an attack, a follow
            // or a walk to a thing. A plain select clicks in place, and a portrait owns that click.
            bool routed = target.Kind == Hover.Attack
                          || target.Kind == Hover.Follow
                          || target.Kind == Hover.Interact;

            // A move previews only while the player is deciding to QUEUE; a bare move is obvious. The
            // setting overrides that for attacks/follows/interacts where a route is worth the clutter.
            bool forUi = info.Queued || Settings.AlwaysShowRoutes.Value;
            // A runner lets an interact preview draw with nothing selected. A move previews only
            // while Shift is held, whatever the setting.
            info.Preview = info.HasPoint && ((routed && forUi) || (target.Kind == Hover.Move && info.Queued))
                           && (selection.Count > 0 || info.Runner != null);
            Cursor = info;
        }

        /// <summary>What a right-click at <paramref name="mouse"/> resolves to. Priority matches <see cref="ContextOrder"/>.</summary>
        private Target Resolve(Vector2 mouse, IReadOnlyList<Hero> heroes)
        {
            // Order: minimap, UI, enemy, unselected ally, usable thing, portrait select, ground.
            // Enemies and allies count only with a selection. Interactables count even without
            // one.
            var result = default(Target);
            bool hasSelection = selection.Count > 0;
            var onMap = minimap.ScreenToWorld(mouse);

            if (onMap != null)
            {
                // A click on the minimap only ever moves the selection.
                if (!hasSelection)
                {
                    return result;
                }

                result.Kind = Hover.Move;
                result.HasPoint = true;
                // The minimap yields a horizontal position. WithGround supplies the height, then
                // it is snapped to the ground.
                result.Point = TorvoNex.Orders.Formation.SnapToGround(WithGround(onMap.Value));
                return result;
            }

            // Under the UI itself. Interface clicks are the interface's business.
            if (ClientInput.PointerOverUi)
            {
                return result;
            }

            if (hasSelection)
            {
                var enemy = WorldPicker.PickEnemy(mouse);
                if (enemy)
                {
                    result.Kind = Hover.Attack;
                    result.Enemy = enemy;
                    result.HasPoint = true;
                    result.Point = enemy.corePosition;
                    return result;
                }

                var ally = WorldPicker.PickHero(mouse, heroes);
                // A hero already in the selection is not a follow target and falls through. A body
                // is required because the point is read from it.
                if (ally != null && !selection.Contains(ally) && ally.Body)
                {
                    result.Kind = Hover.Follow;
                    result.Friend = ally;
                    result.HasPoint = true;
                    result.Point = ally.Body.corePosition;
                    return result;
                }
            }

            // The thing under a unit is what the unit would run to. Only a usable, unobstructed thing
            // counts; an inert prop falls through to an ordinary move.
            var thing = WorldPicker.PickInteractable(mouse);
            if (thing && Interactables.Usable(thing))
            {
                result.Kind = Hover.Interact;
                result.Object = thing;
                result.HasPoint = true;
                result.Point = thing.transform.position;
                return result;
            }

            if (!hasSelection)
            {
                // Nothing underneath and nothing selected: a portrait owns that click, not the world.
                if (WorldPicker.PickHero(mouse, heroes) != null)
                {
                    result.Kind = Hover.Select;
                }

                return result;
            }

            // A ground miss leaves Kind at None, so the click does nothing.
            if (WorldPicker.GroundPoint(mouse, out var ground))
            {
                result.Kind = Hover.Move;
                result.HasPoint = true;
                result.Point = ground;
            }

            return result;
        }

        /// <summary>
        /// Wait / Open (25 Gold) / Unlock (12 Lunar Coins). Unnamed things say just the action.
        /// Cached until the hover changes; this is called every frame.
        /// </summary>
        private string InteractLabel(GameObject thing, bool queued, out bool affordable)
        {
            // The amount feeds the cache key even when the thing is unpriced.
            bool priced = Interactables.TryGetPrice(thing, out var cost, out int amount);
            affordable = Interactables.Affordable(thing);

            // A changed price or affordability rebuilds the text even on the same object, for
            // example when costs scale mid-stage.
            if (thing == labelObject && amount == labelCost && affordable == labelAffordable
                && queued == labelQueued && labelText != null)
            {
                return labelText;
            }

            labelObject = thing;
            labelCost = amount;
            labelAffordable = affordable;
            labelQueued = queued;

            string result = Interactables.ActionText(thing);
            if (priced)
            {
                string price = Interactables.PriceText(cost, amount);
                if (price.Length > 0)
                {
                    // Red tag when nothing on the team can pay: stops the "why won't it go" guessing.
                    result += "  " + (affordable ? price : "<color=#FF6B5E>" + price + "</color>");
                }
            }

            if (queued)
            {
                result += Loc.Get("TORVONEX_CURSOR_QUEUE");
            }

            return labelText = result;
        }

        /// <summary>
        /// Starts at -1 so no real amount matches before the first build. The null text check
        /// forces that build anyway.
        /// </summary>
        private int labelCost = -1;

        /// <summary>Which hero the preview shows as going. Cached, since it runs every frame.</summary>
        private Hero RunnerPreview(GameObject thing, IReadOnlyList<Hero> heroes)
        {
            // Re-resolved at most twice a second, so a runner who just died drops off the preview.
            if (thing == runnerObject && Time.unscaledTime < runnerAt)
            {
                return runnerHero;
            }

            runnerObject = thing;
            runnerAt = Time.unscaledTime + 0.5f;
            runnerHero = null;

            // The selected one if there is one, otherwise the squad; the server picks its own nearest
            // the same way, so this is what would actually go.
            float best = float.MaxValue;
            // Mirrors the server: the nearest living hero among the selection, otherwise the whole
            // squad.
            var list = selection.Count > 0 ? selection.Heroes : heroes;
            var thingPos = thing.transform.position;

            for (int i = 0; i < list.Count; i++)
            {
                var h = list[i];
                if (!h.IsAlive || !h.Body)
                {
                    continue;
                }

                // Squared distance ranks the same as distance and skips the square root.
                float d = (h.Body.footPosition - thingPos).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    runnerHero = h;
                }
            }

            return runnerHero;
        }

        /// <summary>The world point under the cursor, if any. Never invents one on a miss.</summary>
        private void FindPoint(Vector2 mouse, Vector3? onMap, ref CursorInfo info)
        {
            if (onMap != null)
            {
                info.HasPoint = true;
                info.Point = TorvoNex.Orders.Formation.SnapToGround(WithGround(onMap.Value));
                return;
            }

            // A miss leaves HasPoint false rather than guessing a point.
            if (WorldPicker.GroundPoint(mouse, out var ground))
            {
                info.HasPoint = true;
                info.Point = ground;
            }
        }

        private TorvoNex.UI.Glyph ModeGlyph(out Color color)
        {
            switch (Mode)
            {
                case Pending.AttackMove: color = OrangeColor; return TorvoNex.UI.Glyph.AttackMove;
                case Pending.Focus: color = AttackColor; return TorvoNex.UI.Glyph.Focus;
                case Pending.Patrol: color = InteractColor; return TorvoNex.UI.Glyph.Patrol;
                case Pending.Rally: color = FollowColor; return TorvoNex.UI.Glyph.Rally;
                case Pending.AbilityPoint:
                case Pending.AbilityTarget:
                    color = UI.CommanderLook.ColorOf(abilityIndex);
                    return UI.CommanderLook.GlyphOf(abilityIndex);
                // Cast and any unlisted mode show the orange focus glyph.
                default: color = OrangeColor; return TorvoNex.UI.Glyph.Focus;
            }
        }

        // --- Input ---

        internal void Tick(IReadOnlyList<Hero> heroes, bool inputAllowed)
        {
            // Authoritative, reset first, so a stale flag never keeps the game's own left clicks.
            OrderState.WantsLeftClick = false;

            if (!inputAllowed)
            {
                // Disarms directly; the click flag was already cleared above.
                Mode = Pending.None;
                return;
            }

            if (!ClientInput.KeyboardBlocked)
            {
                HandleHotkeys(heroes);
            }

            // Only owned while a mode is armed and the pointer is not over the UI (the minimap aside: a
            // point there confirms too), so the game's own clicks are not stripped for nothing.
            OrderState.WantsLeftClick = Mode != Pending.None
                                        && (!ClientInput.PointerOverUi || minimap.ScreenToWorld(ClientInput.Mouse) != null);

            if (Mode != Pending.None)
            {
                // Right click only disarms here. No context order fires on the same press.
                if (ClientInput.MouseDown(1)) { CancelMode(); return; }
                // A left click confirms only when the world owns it, so clicks on the UI (apart
                // from the minimap) never confirm.
                if (ClientInput.MouseDown(0) && OrderState.WantsLeftClick) { ConfirmMode(heroes); return; }
            }
            else if (ClientInput.MouseDown(1))
            {
                ContextOrder(heroes);
            }
        }

        private void HandleHotkeys(IReadOnlyList<Hero> heroes)
        {
            // Held, not pressed. When the binding is one Alt key, either Alt counts.
            bool toggleAuto = ClientInput.Key(Settings.KeyToggleAuto.Value)
                              || (ClientInput.Alt && (Settings.KeyToggleAuto.Value == KeyCode.LeftAlt
                                                      || Settings.KeyToggleAuto.Value == KeyCode.RightAlt));

            // One hotkey per frame. Earlier checks win, and ability keys come before everything
            // else.
            for (int i = 0; i < 4; i++)
            {
                if (ClientInput.KeyDown(Settings.KeyAbility[i].Value))
                {
                    UseAbility(i);
                    return;
                }
            }

            if (ClientInput.KeyDown(Settings.KeyRevive.Value))
            {
                Revive(null);
                return;
            }

            if (ClientInput.KeyDown(Settings.KeyTeleporter.Value))
            {
                TeleporterAction();
                return;
            }

            if (ClientInput.KeyDown(Settings.KeyFormationCycle.Value))
            {
                Perform(Act.Formation);
                return;
            }

            if (ClientInput.KeyDown(Settings.KeyRally.Value))
            {
                Perform(Act.Rally);
                return;
            }

            // Everything below acts on the selection.
            if (selection.Count == 0)
            {
                return;
            }

            if (ClientInput.KeyDown(Settings.KeyStop.Value)) { Perform(Act.Stop); return; }
            if (ClientInput.KeyDown(Settings.KeyHold.Value)) { Perform(Act.Hold); return; }
            if (ClientInput.KeyDown(Settings.KeyRetreat.Value)) { Perform(Act.Retreat); return; }
            if (ClientInput.KeyDown(Settings.KeyAttackMove.Value)) { Perform(Act.AttackMove); return; }
            if (ClientInput.KeyDown(Settings.KeyPatrol.Value)) { Perform(Act.Patrol); return; }
            if (ClientInput.KeyDown(Settings.KeyFocusFire.Value)) { Perform(Act.Focus); return; }

            if (ClientInput.KeyDown(Settings.KeySeekEnemies.Value)) { Perform(Act.SeekEnemies); return; }
            if (ClientInput.KeyDown(Settings.KeySeekChests.Value)) { Perform(Act.SeekChests); return; }

            if (ClientInput.KeyDown(Settings.KeyStanceAggressive.Value)) { Perform(Act.StanceAggressive); return; }
            if (ClientInput.KeyDown(Settings.KeyStanceDefensive.Value)) { Perform(Act.StanceDefensive); return; }
            if (ClientInput.KeyDown(Settings.KeyStancePassive.Value)) { Perform(Act.StancePassive); return; }

            if (ClientInput.KeyDown(Settings.KeyCastSecondary.Value)) { Perform(Act.CastSecondary, toggleAuto); return; }
            if (ClientInput.KeyDown(Settings.KeyCastUtility.Value)) { Perform(Act.CastUtility, toggleAuto); return; }
            if (ClientInput.KeyDown(Settings.KeyCastSpecial.Value)) { Perform(Act.CastSpecial, toggleAuto); return; }
            if (ClientInput.KeyDown(Settings.KeyCastEquipment.Value)) { Perform(Act.CastEquipment, toggleAuto); return; }
        }

        /// <summary>
        /// The keyboard path for hotkeys, the command card and anything else that has no click, so
        /// every order goes through exactly one set of rules. Public so the command card and the
        /// panel use the same path the hotkeys do.
        /// </summary>
        internal void Perform(Act act, bool toggleAuto = false)
        {
            // Formation and Rally act on the army rather than the selection, so they say nothing about
            // whether anything is selected and work from the command card with the roster shut.
            if (act == Act.Formation)
            {
                // Cycles 0 → 1 → 2 → 0.
                formation = (byte)((formation + 1) % 3);
                TorvoNex.UI.Toast.Show(Loc.Format("TORVONEX_FORMATION_SET", FormationName));
                return;
            }

            if (act == Act.Rally)
            {
                Mode = Pending.Rally;
                return;
            }

            if (selection.Count == 0)
            {
                return;
            }

            switch (act)
            {
                case Act.Stop:
                    SendSimple(OrderKind.Stop, false);
                    CancelMode();
                    break;
                case Act.Hold:
                    // Stop is never queued. Hold queues with Shift.
                    SendSimple(OrderKind.Hold, ClientInput.Shift);
                    CancelMode();
                    break;
                case Act.Retreat:
                    RetreatToRally();
                    break;
                case Act.AttackMove:
                    Mode = Pending.AttackMove;
                    break;
                case Act.Patrol:
                    Mode = Pending.Patrol;
                    break;
                case Act.Focus:
                    var hovered = overlay.HoveredEnemy;
                    // A hovered enemy is focused at once. Otherwise the player is asked to pick
                    // one.
                    if (hovered && !ClientInput.PointerOverUi)
                    {
                        SendTargeted(OrderKind.Attack, hovered, true, ClientInput.Shift);
                    }
                    else
                    {
                        Mode = Pending.Focus;
                    }
                    break;
                case Act.SeekEnemies:
                    SendSimple(OrderKind.SeekEnemies, ClientInput.Shift);
                    CancelMode();
                    TorvoNex.UI.Toast.Show(Loc.Get("TORVONEX_SEEK_ENEMIES_GO"));
                    break;
                case Act.SeekChests:
                    // -1 means no selected hero has a brain. The order is then sent with a
                    // countless message. Zero sends nothing.
                    int found = ChestsToSeek();
                    if (found == 0)
                    {
                        // A finished stage says so, instead of the order firing and doing nothing.
                        TorvoNex.UI.Toast.Show(Loc.Get("TORVONEX_SEEK_CHESTS_NONE"));
                    }
                    else
                    {
                        SendSimple(OrderKind.SeekChests, ClientInput.Shift);
                        CancelMode();
                        TorvoNex.UI.Toast.Show(found > 0
                            ? Loc.Format("TORVONEX_SEEK_CHESTS_GO", found)
                            : Loc.Get("TORVONEX_SEEK_CHESTS_START"));
                    }
                    break;

                case Act.StanceAggressive:
                    SendStance(TorvoNex.Orders.Stance.Aggressive);
                    break;
                case Act.StanceDefensive:
                    SendStance(TorvoNex.Orders.Stance.Defensive);
                    break;
                case Act.StancePassive:
                    SendStance(TorvoNex.Orders.Stance.Passive);
                    break;

                case Act.CastSecondary: CastOrToggle(1, toggleAuto); break;
                case Act.CastUtility: CastOrToggle(2, toggleAuto); break;
                case Act.CastSpecial: CastOrToggle(3, toggleAuto); break;
                case Act.CastEquipment: CastOrToggle(4, toggleAuto); break;
            }
        }

        /// <summary>
        /// Casts the army ability in <paramref name="index"/>: at once, or after arming a point or
        /// target mode when the ability needs one.
        /// </summary>
        internal void UseAbility(int index)
        {
            // Four slots, one per ability hotkey.
            if (index < 0 || index >= 4)
            {
                return;
            }

            // A known cooldown is no cast and no wind-up.
            float cooldown = CommanderAbilities.Remaining(TorvoNex.Mode.HcState.Instance, index);
            // Remainders up to 0.05 s are treated as ready. The toast rounds up, so 1.2 s shows as
            // 2.
            if (cooldown > 0.05f)
            {
                TorvoNex.UI.Toast.Show(
                    Loc.Format("TORVONEX_ABILITY_COOLDOWN", Mathf.CeilToInt(cooldown)));
                return;
            }

            // A point requirement is checked before a target requirement.
            if (CommanderAbilities.NeedsPoint(index))
            {
                abilityIndex = index;
                Mode = Pending.AbilityPoint;
                return;
            }

            if (CommanderAbilities.NeedsTarget(index))
            {
                var enemy = overlay.HoveredEnemy;
                if (enemy && !ClientInput.PointerOverUi)
                {
                    SendAbility(index, enemy.corePosition, enemy);
                    return;
                }

                abilityIndex = index;
                Mode = Pending.AbilityTarget;
                return;
            }

            // Vector3.zero stands for "no point" here and in SendAbility.
            SendAbility(index, Vector3.zero, null);
        }

        private void SendAbility(int index, Vector3 point, CharacterBody target)
        {
            var targetId = NetworkInstanceId.Invalid;
            if (target)
            {
                var identity = target.GetComponent<NetworkIdentity>();
                if (identity)
                {
                    targetId = identity.netId;
                }
            }

            string error = TorvoNex.Army.ArmyService.TryAbility(index, point, targetId);
            // Relayed is not an error: it gets the same confirm as a local success.
            if (error != null && error != CommandChannel.Relayed)
            {
                TorvoNex.UI.Toast.Error(error);
                return;
            }

            // A point exactly at the world origin also gets no ping.
            if (point != Vector3.zero)
            {
                Feedback.Ping(point, new Color(1f, 0.4f, 0.2f, 1f), 2.2f);
            }

            Feedback.Confirm();
        }

        /// <summary>
        /// Brings a fallen hero back. With nothing explicitly asked for, the first one down, since one
        /// key is the common case.
        /// </summary>
        internal void Revive(Hero hero)
        {
            var state = TorvoNex.Mode.HcState.Instance;
            // With no state and no hero given, this falls through to the "none fallen" toast.
            if (hero == null && state != null)
            {
                hero = ArmyService.FirstFallen(state.Heroes);
            }

            if (hero == null)
            {
                TorvoNex.UI.Toast.Show(Loc.Get("TORVONEX_REVIVE_NONE"));
                return;
            }

            string error = ArmyService.TryRevive(hero);
            // A relayed request shows neither toast nor confirm.
            if (error == CommandChannel.Relayed)
            {
                return;
            }

            if (error != null)
            {
                TorvoNex.UI.Toast.Error(error);
            }
            else
            {
                TorvoNex.UI.Toast.Show(Loc.Format("TORVONEX_REVIVED", hero.DisplayName));
                Feedback.Confirm();
            }
        }

        /// <summary>
        /// Arms the champion fight or fires the charge. Any message the backend returns is shown
        /// on the HUD.
        /// </summary>
        internal void TeleporterAction()
        {
            string message = ArmyService.TryTeleporter();
            // Relayed or empty means success and plays the confirm. Any other text is shown
            // instead of confirming.
            if (message != CommandChannel.Relayed && !string.IsNullOrEmpty(message))
            {
                TorvoNex.UI.Toast.Show(message);
            }
            else
            {
                Feedback.Confirm();
            }
        }

        private void CastOrToggle(int slot, bool toggleAuto)
        {
            if (toggleAuto)
            {
                // The first selected hero's bit decides, and every selected hero gets its inverse.
                // For slot 2 the bit is 1 << 2 = 4.
                bool on = selection.Heroes.Count == 0
                          || (selection.Heroes[0].NetAutoMask & (1 << slot)) != 0;
                OrderService.Submit(new OrderCommand
                {
                    HeroIds = SelectedIds(),
                    SetAutoSlot = true,
                    Slot = slot,
                    AutoValue = !on
                });
                TorvoNex.UI.Toast.Show(Loc.Format(on ? "TORVONEX_AUTO_OFF" : "TORVONEX_AUTO_ON",
                    SlotName(slot)));
                return;
            }

            // Equipment fires straight away and never arms Cast.
            if (slot == 4)
            {
                // Equipment self-targets; no need to ask.
                OrderService.Submit(new OrderCommand { HeroIds = SelectedIds(), Kind = OrderKind.Cast, Slot = 4, Point = Vector3.zero });
                Feedback.Confirm();
                return;
            }

            castSlot = slot;
            Mode = Pending.Cast;
        }

        // --- Right-click resolution ---

        /// <summary>
        /// Order priority: minimap point, then enemy, then friendly hero, then usable interactable,
        /// then ground. Which unit RUNS is the backend's choice, made there from live state; this
        /// only sends the thing.
        /// </summary>
        private void ContextOrder(IReadOnlyList<Hero> heroes)
        {
            var queued = ClientInput.Shift;

            // The SAME resolution the cursor label used, so what it names is what the click does.
            var target = Resolve(ClientInput.Mouse, heroes);

            switch (target.Kind)
            {
                case Hover.Move:
                    SendPoint(OrderKind.Move, target.Point, queued);
                    break;

                case Hover.Attack:
                    // Ctrl turns a plain attack into a focus attack.
                    SendTargeted(OrderKind.Attack, target.Enemy, ClientInput.Ctrl, queued);
                    break;

                case Hover.Follow:
                    // Friend.Body was checked non-null by Resolve this same frame.
                    SendTargeted(OrderKind.Follow, target.Friend.Body, false, queued);
                    break;

                case Hover.Interact:
                    SendRunner(target.Object, heroes, queued);
                    break;
            }
        }

        /// <summary>Sends a thing off to whoever is nearest, selected or not.</summary>
        private void SendRunner(GameObject target, IReadOnlyList<Hero> heroes, bool queued)
        {
            // The transit device names no price and never spends: it is the thing you ARM before the
            // boss. Routed to the selection like any other interactable.
            if (target.GetComponent<TeleporterInteraction>())
            {
                if (selection.Count == 0)
                {
                    // With nothing selected, the device is armed directly instead of sending the army.
                    TeleporterAction();
                    return;
                }

                SendObject(OrderKind.Interact, target, queued, SelectedIds());
                return;
            }

            // Checked here as well as everywhere else, because the cursor can pass over a thing while
            // a toast from the previous click is still up.
            if (!Interactables.Affordable(target))
            {
                // The price is read only to word the error. Any non-gold cost gets the generic
                // message.
                Interactables.TryGetPrice(target, out var cost, out int amount);
                TorvoNex.UI.Toast.Error(cost == CostTypeIndex.Money
                    ? Loc.Format("TORVONEX_LOOT_NEEDGOLD", amount)
                    : Loc.Get("TORVONEX_LOOT_CANNOTPAY"));
                return;
            }

            // The selection if there is one, otherwise the whole squad: either way the SERVER picks
            // whichever given hero is closest, so the client no longer has to decide.
            int[] eligible;
            if (selection.Count > 0)
            {
                eligible = SelectedIds();
            }
            else
            {
                var all = new List<int>(heroes.Count);
                for (int i = 0; i < heroes.Count; i++)
                {
                    // Only living heroes are offered. Selected ids are sent as they stand.
                    if (heroes[i].IsAlive)
                    {
                        all.Add(heroes[i].Id);
                    }
                }

                eligible = all.ToArray();
            }

            if (eligible.Length == 0)
            {
                return;
            }

            SendObject(OrderKind.Interact, target, queued, eligible);

            // Naming who goes keeps "which hero" from ever being a mystery.
            var runner = OrderService.LastRunner;
            if (runner != null && !queued)
            {
                TorvoNex.UI.Toast.Show(Loc.Format("TORVONEX_LOOT_GOING",
                    runner.DisplayName, Interactables.ActionText(target)));
            }
        }

        /// <summary>Completes the armed mode at the clicked point or enemy.</summary>
        private void ConfirmMode(IReadOnlyList<Hero> heroes)
        {
            var mouse = ClientInput.Mouse;
            bool queued = ClientInput.Shift;
            var mode = Mode;
            var onMap = minimap.ScreenToWorld(mouse);

            Vector3 point = default;
            bool havePoint = false;
            if (onMap != null)
            {
                point = TorvoNex.Orders.Formation.SnapToGround(WithGround(onMap.Value));
                havePoint = true;
            }
            else if (WorldPicker.GroundPoint(mouse, out var ground))
            {
                point = ground;
                havePoint = true;
            }

            switch (mode)
            {
                case Pending.AttackMove:
                    if (havePoint) { SendPoint(OrderKind.AttackMove, point, ClientInput.Shift); }
                    break;

                case Pending.Patrol:
                    if (havePoint) { SendPoint(OrderKind.Patrol, point, ClientInput.Shift); }
                    break;

                case Pending.Focus:
                    var enemy = WorldPicker.PickEnemy(mouse);
                    if (enemy) { SendTargeted(OrderKind.Attack, enemy, true, ClientInput.Shift); }
                    else { Mode = Pending.Focus; return; }
                    break;

                case Pending.Rally:
                    if (havePoint)
                    {
                        RallyPoint = point;
                        // A rally is army-wide, with no hero ids. It is kept locally as well, so
                        // Retreat can use it.
                        OrderService.Submit(new OrderCommand { SetRally = true, Point = point });
                        Feedback.Ping(point, new Color(0.4f, 0.8f, 1f, 1f), 1.2f);
                        TorvoNex.UI.Toast.Show(Loc.Get("TORVONEX_RALLY_SET"));
                    }
                    break;

                case Pending.AbilityPoint:
                    if (havePoint)
                    {
                        SendAbility(abilityIndex, point, null);
                    }
                    break;

                case Pending.AbilityTarget:
                    var abilityTarget = WorldPicker.PickEnemy(mouse);
                    if (abilityTarget)
                    {
                        SendAbility(abilityIndex, abilityTarget.corePosition, abilityTarget);
                    }
                    else
                    {
                        // Stays armed, so a miss does not need the key pressed again.
                        Mode = Pending.AbilityTarget;
                        return;
                    }
                    break;

                case Pending.Cast:
                    // An enemy under the cursor is the target; missing the unit falls back to the
                    // ground point.
                    var castEnemy = WorldPicker.PickEnemy(mouse);
                    var cast = new OrderCommand {
                        HeroIds = SelectedIds(), Kind = OrderKind.Cast, Slot = castSlot
                    };
                    if (castEnemy)
                    {
                        cast.Point = castEnemy.corePosition;
                        var castIdentity = castEnemy.GetComponent<NetworkIdentity>();
                        if (castIdentity)
                        {
                            cast.TargetId = castIdentity.netId;
                        }

                        Feedback.Ping(castEnemy.corePosition, new Color(1f, 0.5f, 0.2f, 1f), 1.2f);
                    }
                    else if (havePoint)
                    {
                        cast.Point = point;
                        Feedback.Ping(point, new Color(1f, 0.5f, 0.2f, 1f), 1.2f);
                    }
                    else
                    {
                        // With neither enemy nor ground, nothing is sent, but the mode still
                        // disarms unless Shift is held.
                        break;
                    }

                    OrderService.Submit(cast);
                    Feedback.Confirm();
                    break;
            }

            // Shift keeps the mode armed, so points can be chained.
            if (!queued)
            {
                Mode = Pending.None;
            }
        }

        /// <summary>The squad's chest count, read off the first selected hero with a brain; -1 if none.</summary>
        private int ChestsToSeek()
        {
            var selected = selection.Heroes;
            for (int i = 0; i < selected.Count; i++)
            {
                var brain = selected[i].Brain;
                if (brain != null)
                {
                    return brain.CountChestsToSeek();
                }
            }

            return -1;
        }

        /// <summary>
        /// Retreats to the rally point, else to the army's center, else to the origin.
        /// </summary>
        private void RetreatToRally()
        {
            // Falls back in turn; the world origin is used only when there is neither a rally
            // point nor an army centre.
            var point = RallyPoint ?? ClientRoot.ArmyCenter(false) ?? Vector3.zero;
            SendPoint(OrderKind.Retreat, point, false);
        }

        private int[] SelectedIds()
        {
            var heroes = selection.Heroes;
            var ids = new int[heroes.Count];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = heroes[i].Id;
            }

            return ids;
        }

        private void SendSimple(OrderKind kind, bool queued)
        {
            OrderService.Submit(new OrderCommand { HeroIds = SelectedIds(), Kind = kind, Queue = queued });
            Feedback.Confirm();
        }

        private void SendPoint(OrderKind kind, Vector3 point, bool queued)
        {
            OrderService.Submit(new OrderCommand
            {
                HeroIds = SelectedIds(),
                Kind = kind,
                Point = point,
                Queue = queued,
                Formation = formation
            });
            // Retreat pings blue, move green, and every other point order orange.
            var color = kind == OrderKind.Retreat
                ? FollowColor
                : (kind == OrderKind.Move ? MoveColor : new Color(1f, 0.55f, 0.25f, 1f));
            Feedback.Ping(point, color, 1f);
            Feedback.Confirm();
        }

        private void SendTargeted(OrderKind kind, CharacterBody target, bool focus, bool queued)
        {
            // A target without a NetworkIdentity cannot be named to the server, so nothing is sent
            // and there is no feedback.
            var identity = target ? target.GetComponent<NetworkIdentity>() : null;
            if (!identity)
            {
                return;
            }

            OrderService.Submit(new OrderCommand
            {
                HeroIds = SelectedIds(),
                Kind = kind,
                TargetId = identity.netId,
                Focus = focus,
                Queue = queued,
                Point = target.corePosition
            });
            Feedback.Ping(target.corePosition, kind == OrderKind.Attack ? AttackColor : MoveColor, 1.1f);
            Feedback.Confirm();
        }

        private void SendObject(OrderKind kind, GameObject target, bool queued, int[] heroIds)
        {
            // Usually the object owns its identity; fall back up the hierarchy in case a prop nests it.
            var identity = target.GetComponent<NetworkIdentity>();
            if (!identity)
            {
                identity = target.GetComponentInParent<NetworkIdentity>();
            }

            if (!identity)
            {
                return;
            }

            OrderService.Submit(new OrderCommand
            {
                HeroIds = heroIds,
                Kind = kind,
                TargetId = identity.netId,
                Queue = queued,
                Point = target.transform.position
            });
            Feedback.Ping(target.transform.position, InteractColor, 1.1f);
            Feedback.Confirm();
        }

        private void SendStance(TorvoNex.Orders.Stance stance)
        {
            // Only the stance is set; no order kind is sent with it.
            OrderService.Submit(new OrderCommand { HeroIds = SelectedIds(), NewStance = stance });

            // A stance change has no other visible feedback, so it is announced.
            TorvoNex.UI.Toast.Show(Loc.Format("TORVONEX_STANCE_SET",
                Loc.Get("TORVONEX_STANCE_" + stance.ToString().ToUpperInvariant())));
        }

        /// <summary>
        /// xz.y goes in only as a hint; the returned height comes from RtsCamera.GroundHeight.
        /// </summary>
        private static Vector3 WithGround(Vector3 xz) => new Vector3(xz.x, RtsCamera.GroundHeight(xz, xz.y), xz.z);

        private static readonly Color MoveColor = TorvoNex.UI.OrderBeacons.PingGreen;
        private static readonly Color AttackColor = TorvoNex.UI.OrderBeacons.PingRed;
        private static readonly Color FollowColor = new Color(0.5f, 0.8f, 1f, 1f);
        private static readonly Color InteractColor = TorvoNex.UI.OrderBeacons.PingYellow;
        private static readonly Color OrangeColor = new Color(1f, 0.6f, 0.25f, 1f);

        /// <summary>
        /// Slots 0 to 3 are skills. Anything else, including 4, names equipment.
        /// </summary>
        private static string SlotName(int slot)
        {
            switch (slot)
            {
                case 0: return Loc.Get("TORVONEX_SLOT_PRIMARY");
                case 1: return Loc.Get("TORVONEX_SLOT_SECONDARY");
                case 2: return Loc.Get("TORVONEX_SLOT_UTILITY");
                case 3: return Loc.Get("TORVONEX_SLOT_SPECIAL");
                default: return Loc.Get("TORVONEX_SLOT_EQUIPMENT");
            }
        }
    }
}
