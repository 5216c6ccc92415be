using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using RoR2;
using RoR2.UI;
using RoR2.ConVar;
using TorvoNex.Army;
using TorvoNex.Client;
using TorvoNex.Dev;
using TorvoNex.Mode;
using TorvoNex.Orders;

namespace TorvoNex.UI {
    /// <summary>The ability bar at the bottom of the screen.</summary>
    internal sealed class AbilityBar {
        /// <summary>What the player picked from it this frame, for the windows to follow.</summary>
        internal enum Screen { None, Barracks, Items, Help }

        const float SlotSize = 52f, SlotGap = 8f;

        // The three small buttons stand beside the abilities, smaller, one
        // that's turned on saying so by its outline.
        const float MiniSize = 34f, MiniGap = 8f;

        // Room above the abilities for their key caps and cooldown numbers.
        const float LabelRoom = 23f;

        /// <summary>
        /// 4 × 52 + 3 × 8 = 232.
        /// </summary>
        const float SlotsW = SlotSize * 4f + SlotGap * 3f;
        /// <summary>
        /// 3 × 34 + 2 × 8 = 118.
        /// </summary>
        const float MinisW = MiniSize * 3f + MiniGap * 2f;
        /// <summary>
        /// 232 + 24 + 118 = 374. The 24 is the gap between the mini-buttons and the abilities.
        /// </summary>
        const float Width = SlotsW + 24f + MinisW;

        /// <summary>
        /// 52 + 23 = 75.
        /// </summary>
        const float Height = SlotSize + LabelRoom;

        readonly RectTransform root;
        readonly IconButton barracks, items, help;
        string barracksKey, itemsKey, helpKey;
        string barracksTip, itemsTip, helpTip;

        /// <summary>
        /// These arrays are indexed by ability, so Settings.KeyAbility and
        /// CommanderAbilities.Cooldown must hold at least Count entries.
        /// </summary>
        readonly SkillSlot[] slots = new SkillSlot[CommanderAbilities.Count];
        readonly string[] shownKeys = new string[CommanderAbilities.Count];
        readonly string[] tipBodies = new string[CommanderAbilities.Count];
        readonly string[] tipKeys = new string[CommanderAbilities.Count];

        internal AbilityBar(Transform parent) {
            root = UiKit.NewRect("AbilityBar", parent);
            // Anchored at the bottom-centre like the mode's other panels.
            UiKit.Place(root, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 16f), new Vector2(Width, Height));

            // On the left, top-aligned with the abilities.
            barracks = Mini(0, HudArt.Glyph(Glyph.Person));
            items = Mini(1, HudArt.Inventory);
            help = Mini(2, HudArt.Glyph(Glyph.Help));

            // 374 − 232 = 142, which puts the abilities against the bar's right edge.
            const float slotsX = Width - SlotsW;
            for (int i = 0; i < slots.Length; i++) {
                slots[i] = new SkillSlot(root, "Ability" + i, SlotSize, false);
                slots[i].SetPosition(slotsX + i * (SlotSize + SlotGap), LabelRoom);
                slots[i].SetIcon(HudArt.AbilityIcon(i));
            }

            // Destroy unregisters the same method, so the bar must be destroyed through Destroy to
            // drop the hit test.
            ClientInput.RegisterUiHitTest(Contains);
            // Hidden until the first Tick that asks for it to be visible.
            root.gameObject.SetActive(false);
        }

        IconButton Mini(int index, Sprite icon) {
            const float Pitch = MiniSize + MiniGap;
            var b = new IconButton(root, "Mini" + index, MiniSize, icon);
            b.Root.anchorMin = b.Root.anchorMax = new Vector2(0f, 0f);
            b.Root.pivot = new Vector2(0f, 0f);
            // x is 0, 42 or 84. y is 75 − 34 = 41, so the buttons' tops meet the top of the bar.
            b.Root.anchoredPosition = new Vector2(index * Pitch, Height - MiniSize);
            return b;
        }

        internal bool Contains(Vector2 screenPoint)
            => root.gameObject.activeSelf && UiKit.Contains(root, screenPoint);

        internal void Destroy() {
            ClientInput.UnregisterUiHitTest(Contains);
            if (root) UnityEngine.Object.Destroy(root.gameObject);
        }

        /// <summary>Shows the bar and follows it, returning what was clicked.</summary>
        internal Screen Tick(OrderController control, bool visible,
            bool barracksOpen, bool itemsOpen, bool helpOpen) {
            if (root.gameObject.activeSelf != visible) root.gameObject.SetActive(visible);
            if (!visible) return Screen.None;

            // A point off the screen, so nothing counts as hovered while the mouse belongs to
            // something else.
            Vector2 mouse = ClientInput.MouseBlocked ? new Vector2(-1, -1) : ClientInput.Mouse;
            bool click = ClientInput.MouseDown(0);
            var hs = HcState.Instance;

            for (int i = 0; i < slots.Length; i++) {
                SetKey(slots[i], ref shownKeys[i], Settings.KeyAbility[i].Value);

                float left = CommanderAbilities.Remaining(hs, i);
                float total = CommanderAbilities.Cooldown[i];
                // True only while the controller waits for this ability's point or target.
                // Clicking the slot again then cancels instead of using it.
                bool aiming = control.AbilityIndex == i
                    && control.Mode == (CommanderAbilities.NeedsPoint(i)
                        ? OrderController.Pending.AbilityPoint : OrderController.Pending.AbilityTarget);
                bool hovered = slots[i].Refresh(mouse, visible, left, total, 0,
                    null, out bool refilled);
                slots[i].SetActive(aiming);
                if (refilled) UiSound.Ready();
                if (hovered) ShowAbilityTooltip(i, total);

                if (slots[i].Clicked(click)) {
                    if (aiming) control.CancelMode(); else control.UseAbility(i);
                }
            }

            // All three buttons are ticked every frame to keep their keys and tooltips current. If
            // more than one reports a click, the later one wins.
            var screen = Screen.None;
            if (TickMini(barracks, ref barracksKey, ref barracksTip, Settings.KeyBarracks.Value,
                    barracksOpen, mouse, click, "TORVONEX_MINI_BARRACKS", "TORVONEX_HELP_BARRACKS"))
                screen = Screen.Barracks;
            if (TickMini(items, ref itemsKey, ref itemsTip, Settings.KeyInventory.Value,
                    itemsOpen, mouse, click, "TORVONEX_MINI_ITEMS", "TORVONEX_HELP_INVENTORY"))
                screen = Screen.Items;
            if (TickMini(help, ref helpKey, ref helpTip, Settings.KeyHelp.Value,
                    helpOpen, mouse, click, "TORVONEX_MINI_HELP", "TORVONEX_HELP_HELP"))
                screen = Screen.Help;
            return screen;
        }

        static void SetKey(SkillSlot slot, ref string shown, KeyCode key) {
            string text = UiKit.KeyText(key);
            // The text is pushed to the slot only when the bound key changes.
            if (string.Equals(text, shown, StringComparison.Ordinal)) return;
            shown = text;
            slot.SetKey(text);
        }

        /// <summary>Readies and ticks one of the mini-buttons, telling the caller when it was clicked.</summary>
        static bool TickMini(IconButton b, ref string shown, ref string tip, KeyCode key,
                bool open, Vector2 mouse, bool click, string nameToken, string descToken) {
            string text = UiKit.KeyText(key);
            if (!string.Equals(text, shown, StringComparison.Ordinal)) {
                shown = text;
                b.SetKey(text);
                // The cached tooltip holds the old key, so it is dropped and rebuilt on next
                // hover.
                tip = null;
            }

            if (b.Refresh(mouse, true, open)) {
                if (tip == null) tip = Loc.Get(descToken) + "\n\n" + Tooltip.KeyHint(text);
                Tooltip.Show(Loc.Get(nameToken), tip);
            }
            return b.Clicked(click);
        }

        /// <summary>Each ability's tooltip: what it does and how long it takes to come back, coloured by the ability's own hue.</summary>
        void ShowAbilityTooltip(int index, float total) {
            // Each body is built once and rebuilt only when that ability's shown key differs from
            // the one it was built with.
            if (tipBodies[index] == null || !string.Equals(tipKeys[index], shownKeys[index], StringComparison.Ordinal)) {
                tipKeys[index] = shownKeys[index];
                tipBodies[index] = Loc.Get(CommanderAbilities.DescToken(index)) + "\n\n<style=cSub>" +
                    Loc.Format("TORVONEX_ABILITY_COOLDOWN_INFO", Mathf.RoundToInt(total)) + "</style>  " +
                    Tooltip.KeyHint(shownKeys[index]);
            }

            // The bar colour is the ability's hue with saturation × 0.8 and brightness capped at
            // 0.55. For example, a brightness of 0.9 becomes 0.55.
            Color.RGBToHSV(CommanderLook.ColorOf(index), out float h, out float s, out float v);
            Tooltip.Show(Loc.Get(CommanderAbilities.NameToken(index)), tipBodies[index],
                Color.HSVToRGB(h, s * 0.8f, Mathf.Min(v, 0.55f)));
        }
    }

    /// <summary>
    /// The items the army has collected, as a row of icons across the top
    /// of the screen, with a tooltip for the one under the mouse.
    /// </summary>
    internal sealed class ArmyItemStrip {
        /// <summary>
        /// SideRoom is kept clear on each side of the screen.
        /// </summary>
        const float SideRoom = 330f, Top = 6f, MaxIcon = 46f, MinIcon = 26f, IconGap = 2f;

        // The icons shrink down to MinIcon before the row takes more than this.
        const int MaxRows = 2;

        /// <summary>One icon in the strip.</summary>
        sealed class Cell {
            internal RectTransform root;
            internal RawImage icon;
            internal TextMeshProUGUI stack;
            // The item the cell shows, or None when it is unused.
            internal ItemIndex item = ItemIndex.None;
        }

        readonly RectTransform root;
        readonly List<Cell> cells = new List<Cell>();
        readonly List<ItemIndex> shown = new List<ItemIndex>();
        readonly HoverOutline hover;
        // The highlight lives in a child of its own, moved onto whichever
        // cell the cursor is over.
        readonly RectTransform hoverHost;
        Inventory subscribed;
        // Only cells 0..used-1 are in use; the hit test walks that span.
        int used;
        bool dirty = true;
        // The layout is rebuilt when the strip's width changes.
        float laidOutWidth = -1f;
        string tipTitle, tipBody;
        Color? tipBar;
        ItemIndex tipItem = ItemIndex.None;
        int tipCount = -1;

        internal ArmyItemStrip(Transform parent) {
            root = UiKit.NewRect("ArmyItems", parent);
            // Stretched across the top of the screen, clear of both sides;
            // the icons are centred in that span.
            root.anchorMin = new Vector2(0f, 1f);
            root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(0.5f, 1f);
            // The height is 6 + 2 × (46 + 2) = 102: room for two rows at full icon size below the
            // top margin.
            root.offsetMin = new Vector2(SideRoom, -(Top + MaxRows * (MaxIcon + IconGap)));
            root.offsetMax = new Vector2(-SideRoom, -Top);
            hoverHost = UiKit.NewRect("Hover", root);
            hover = HoverOutline.ForIcon(hoverHost);
        }

        internal void SetVisible(bool visible) {
            if (root.gameObject.activeSelf != visible) root.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Whether the point is over an icon. The strip's own area is wider
        /// than its icons, so only the icons count as hits.
        /// </summary>
        internal bool Contains(Vector2 screenPoint) => HoveredCell(screenPoint) != null;

        /// <summary>What item the icon under this point is showing, or None.</summary>
        internal ItemIndex ItemAt(Vector2 screenPoint) {
            Cell cell = HoveredCell(screenPoint);
            return cell == null ? ItemIndex.None : cell.item;
        }

        internal void Destroy() {
            Subscribe(null);
            if (root) UnityEngine.Object.Destroy(root.gameObject);
        }

        void Subscribe(Inventory pool) {
            if (subscribed) subscribed.onInventoryChanged -= OnChanged;
            subscribed = pool;
            if (subscribed) subscribed.onInventoryChanged += OnChanged;
            dirty = true;
        }

        void OnChanged() { dirty = true; }

        internal void Tick() {
            if (!root.gameObject.activeInHierarchy) return;

            Inventory pool = LootService.Pool;
            if (pool != subscribed) Subscribe(pool);
            // The 0.5 tolerance keeps sub-pixel width jitter from forcing a rebuild every frame.
            if (Mathf.Abs(root.rect.width - laidOutWidth) > 0.5f) dirty = true;
            if (dirty) Rebuild(pool);

            // Outline and tooltip for the icon under the mouse.
            Cell hovered = ClientInput.MouseBlocked ? null : HoveredCell(ClientInput.Mouse);
            if (hovered != null) {
                // Reparented only when the hovered cell changes.
                if (hoverHost.parent != hovered.root) {
                    hoverHost.SetParent(hovered.root, false);
                    UiKit.Stretch(hoverHost);
                }
                ShowTooltip(hovered.item, pool);
            }
            hover.Tick(hovered != null);
        }

        void Rebuild(Inventory pool) {
            dirty = false;
            laidOutWidth = root.rect.width;
            shown.Clear();
            if (pool) {
                List<ItemIndex> order = pool.itemAcquisitionOrder;
                for (int i = 0; i < order.Count; i++) {
                    ItemDef def = ItemCatalog.GetItemDef(order[i]);
                    // Only visible items the pool still holds.
                    if (def == null || def.hidden) continue;
                    // Items listed in the acquisition order but no longer held are skipped.
                    if (pool.GetItemCountPermanent(order[i]) > 0) shown.Add(order[i]);
                }
            }

            // Shrink the icons until they fit in MaxRows rows, down to MinIcon;
            // whatever still does not fit is left out.
            float width = Mathf.Max(MaxIcon, laidOutWidth);
            float icon = MaxIcon;
            // Steps of 2 from 46 stop at 26 at most. For example, with a width of 600 and 30
            // items: at 46 there are 12 columns and 3 rows, so the icon shrinks. At 40 there are
            // 14 columns, still 3 rows. At 38 there are 15 columns and 2 rows, so it stops.
            while (icon > MinIcon
                   && Mathf.CeilToInt(shown.Count / Mathf.Floor(width / (icon + IconGap))) > MaxRows)
                icon -= 2f;
            int cols = Mathf.Max(1, Mathf.FloorToInt(width / (icon + IconGap)));
            // Items past cols × MaxRows are the latest acquired, and they are not shown.
            int cellCount = Mathf.Min(shown.Count, cols * MaxRows);
            used = cellCount;

            while (cells.Count < cellCount) cells.Add(NewCell());
            for (int i = 0; i < cells.Count; i++) {
                Cell cell = cells[i];
                bool active = i < cellCount;
                if (cell.root.gameObject.activeSelf != active) cell.root.gameObject.SetActive(active);
                if (!active) { cell.item = ItemIndex.None; continue; }

                int r = i / cols, c = i % cols;
                // A short last row gets its own width so it is centred too. With 15 columns, 20
                // cells and a 38 icon, row 1 is 5 × 40 − 2 = 198.
                float rowWidth = Mathf.Min(cols, cellCount - r * cols) * (icon + IconGap) - IconGap;
                cell.root.sizeDelta = new Vector2(icon, icon);
                // The anchor is top-centre and the pivot top-left, so each row starts half its
                // width left of the centre.
                cell.root.anchoredPosition = new Vector2(-rowWidth * 0.5f + c * (icon + IconGap), -r * (icon + IconGap));

                ItemIndex item = shown[i];
                // The icon is reapplied only when the cell's item changes. The count is refreshed
                // on every rebuild.
                if (cell.item != item) {
                    cell.item = item;
                    PickupIcons.Apply(cell.icon, PickupIcons.DefOf(item));
                }
                int count = pool.GetItemCountPermanent(item);
                cell.stack.text = count > 1 ? "x" + count : "";
                // The count rides the icon's corner, so it shrinks with the icon.
                cell.stack.fontSize = Mathf.Round(icon * 0.38f);
            }
        }

        Cell NewCell() {
            var cell = new Cell { root = UiKit.NewRect("Item", root) };
            cell.root.anchorMin = cell.root.anchorMax = new Vector2(0.5f, 1f);
            cell.root.pivot = new Vector2(0f, 1f);
            cell.icon = UiKit.NewRawImage("Icon", cell.root, null, Color.white);
            UiKit.Stretch(cell.icon.rectTransform);
            // The stack count, in the corner of the icon.
            cell.stack = UiKit.NewText("Stack", cell.root, "", 18f, Theme.Text,
                TextAlignmentOptions.TopRight);
            cell.stack.fontStyle = FontStyles.Bold;
            UiKit.Stretch(cell.stack.rectTransform, 0f, 0f, -2f, -2f);
            return cell;
        }

        Cell HoveredCell(Vector2 screenPoint) {
            // Only cells below used are tested, so hidden cells left from an earlier, longer row
            // never count.
            if (!root.gameObject.activeInHierarchy || used == 0) return null;
            for (int i = 0; i < used; i++)
                if (UiKit.Contains(cells[i].root, screenPoint)) return cells[i];
            return null;
        }

        void ShowTooltip(ItemIndex item, Inventory pool) {
            // Without a pool the count is 0, which still keys the cache.
            int count = pool ? pool.GetItemCountPermanent(item) : 0;
            // The tooltip is rebuilt only when the item or its count changes.
            if (item != tipItem || count != tipCount || tipTitle == null) {
                ItemDef def = ItemCatalog.GetItemDef(item);
                // Returns before the cache fields are set, so no tooltip shows and the next hover
                // tries again.
                if (def == null) return;
                PickupDef pickup = PickupIcons.DefOf(item);
                tipItem = item;
                tipCount = count;
                tipTitle = Language.GetString(def.nameToken);
                tipBody = Language.GetString(def.pickupToken);
                if (count > 1) tipBody += "\n\n<style=cSub>" + Loc.Format("TORVONEX_ITEMS_ARMY_COUNT", count) + "</style>";
                tipBody += "\n" + Tooltip.KeyHint(Loc.Get("TORVONEX_KEY_CLICK")) + " <style=cSub>" +
                    Loc.Get("TORVONEX_ITEM_CARD") + "</style>  " + Tooltip.KeyHint(UiKit.KeyText(Settings.KeyInventory.Value)) + " <style=cSub>" +
                    Loc.Get("TORVONEX_ITEMS_OPEN") + "</style>";
                // The tooltip's bar takes the item's rarity colour.
                tipBar = pickup == null ? (Color?)null : pickup.darkColor;
            }
            Tooltip.Show(tipTitle, tipBody, tipBar);
        }
    }
}
