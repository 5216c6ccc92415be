/*
 * The rows, cells and labels are built lazily and then reused: the lists only grow, and extra
 * entries are hidden and cleared rather than destroyed. Tick drives everything while the window is
 * open. It re-reads the army every RefreshEvery seconds, shows the outline and tooltip of the cell
 * under the pointer, and starts a drag when a cell is pressed. A drag lives in the drag, dragFrom,
 * dragItem and dragIndex fields until the button is released. Drop then asks ArmyService for the
 * move and resets refreshedAt so that the next Tick reads the result. Layout runs only when the
 * number of heroes or spare pieces changes. TryFindCell and TryFindRow give screen points for
 * scripted input.
 */
using System.Collections.Generic;
using TorvoNex.Army;
using TorvoNex.Client;
using TorvoNex.Mode;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TorvoNex.UI;

// The army's items window: a row per hero with his equipment slots and his items (a fallen
// hero's row says so), the spare equipment under them, the hint for the sharing mode and the
// auto-distribute button. An item, a piece of equipment or a spare piece dragged onto another
// hero's row goes to that hero (an item one at a time, Shift: the whole stack); dropped anywhere
// else it stays where it was.
internal sealed class InventoryPanel
{
    /// <summary>
    /// Only the width is fixed; Layout computes the height from the content.
    /// </summary>
    private const float Width = 1180f;
    private const float RowH = 56f;
    private const float RowGap = 6f;
    private const float CellSize = 44f;
    private const float CellGap = 4f;
    private const float NameW = 200f;
    private const float EquipGap = 18f;
    private const float FootH = 44f;
    private const float AutoW = 240f;
    /// <summary>
    /// Each row is built with exactly this many equipment cells, and Fill hides the ones beyond the
    /// hero's slot count.
    /// </summary>
    private const int MaxEquip = 3;
    // How often the rows are re-read from the inventories while the window is open.
    private const float RefreshEvery = 0.25f;

    private static readonly Color PortraitDead = new(0.4f, 0.4f, 0.4f, 1f);
    /// <summary>
    /// The highlight of the row a drag would drop on: the button colour at 0.72 alpha.
    /// </summary>
    private static readonly Color RowTarget = new(Theme.Button.r, Theme.Button.g, Theme.Button.b, 0.72f);
    /// <summary>
    /// Shared empty lists stand in when there is no HcState, so Refresh hides every row and spare
    /// cell.
    /// </summary>
    private static readonly IReadOnlyList<Hero> NoHeroes = new List<Hero>();
    private static readonly IReadOnlyList<EquipmentIndex> NoEquipment = new List<EquipmentIndex>();

    /// <summary>
    /// Spare is a piece from the spare equipment list, which has no hero row; Item and Equipment
    /// come from a hero's row.
    /// </summary>
    private enum Drag { None, Item, Equipment, Spare }

    private sealed class Cell
    {
        internal RectTransform root;
        internal RawImage icon;
        internal TextMeshProUGUI stack;
        internal ItemIndex item = ItemIndex.None;
        internal EquipmentIndex equipment = EquipmentIndex.None;
        /// <summary>
        /// Kept so that SetItem rewrites the stack text only when the count changes.
        /// </summary>
        internal int count;
        // The equipment slot, or the place in the spare list.
        internal int index;
    }

    private sealed class Row
    {
        internal Hero hero;
        internal RectTransform root;
        internal Image back;
        internal RawImage portrait;
        internal TextMeshProUGUI name;
        internal TextMeshProUGUI more;
        internal readonly List<Cell> equipment = new();
        internal readonly List<Cell> items = new();
    }

    private readonly Window window;
    private readonly Canvas canvas;
    private readonly List<Row> rows = new();
    private readonly List<Cell> spare = new();
    private readonly TextMeshProUGUI spareLabel;
    private readonly TextMeshProUGUI hint;
    private readonly MenuButton auto;
    private readonly RectTransform hoverHost;
    private readonly HoverOutline hover;
    private readonly RawImage ghost;
    /// <summary>
    /// Cleared and refilled by Fill for each row: that hero's shown items in acquisition order.
    /// </summary>
    private readonly List<ItemIndex> held = new();

    /// <summary>
    /// Set once from the body width. A body 1150 wide, for example, gives (1150 - 362 + 4) / 48 =
    /// 16.5, floored to 16 cells per line; the result is never below 1.
    /// </summary>
    private int columns;
    /// <summary>
    /// Starting at -1, the counts can never match the first real counts, so the first Refresh
    /// always calls Layout.
    /// </summary>
    private int shownRows = -1;
    private int shownSpare = -1;
    /// <summary>
    /// Starting ten seconds back, the first open Tick refreshes at once; Drop and Redistribute set
    /// it back the same way to force a re-read.
    /// </summary>
    private float refreshedAt = -10f;
    /// <summary>
    /// When set, items cannot be dragged, and its negation is passed to the auto button's Refresh.
    /// </summary>
    private bool mirror;

    private Drag drag;
    private Hero dragFrom;
    private ItemIndex dragItem;
    /// <summary>
    /// The equipment slot for a hero's equipment, or the position in the spare list for a spare
    /// piece.
    /// </summary>
    private int dragIndex;

    /// <summary>
    /// The tooltip cache: the title and body are rebuilt only when the hovered cell or its key
    /// changes.
    /// </summary>
    private Cell tipCell;
    private int tipKey;
    private string tipTitle, tipBody;
    private Color? tipBar;

    internal bool Visible => window.Visible;

    internal InventoryPanel(Transform parent)
    {
        canvas = parent.GetComponent<Canvas>();
        window = new Window(parent, "Inventory", new Vector2(Width, 400f));
        float w = window.BodyWidth;
        // Divides the width left of the items column by one cell plus gap; the extra CellGap
        // allows for the last cell having no gap after it.
        columns = Mathf.Max(1, Mathf.FloorToInt((w - ItemsX + CellGap) / (CellSize + CellGap)));

        spareLabel = UiKit.NewText("SpareLabel", window.Body, "", Theme.SizeBody, Theme.TextSub, TextAlignmentOptions.MidlineLeft);
        spareLabel.enableAutoSizing = true;
        spareLabel.fontSizeMin = 12f;
        spareLabel.fontSizeMax = Theme.SizeBody;
        hint = UiKit.NewText("Hint", window.Body, "", 16f, Theme.TextSub, TextAlignmentOptions.MidlineLeft);
        hint.enableWordWrapping = true;
        auto = new MenuButton(window.Body, "AutoDistribute", new Vector2(AutoW, FootH), 20f);

        hoverHost = UiKit.NewRect("Hover", window.Body);
        hover = HoverOutline.ForIcon(hoverHost);

        // The picture under the pointer while something is dragged.
        ghost = UiKit.NewRawImage("Dragged", parent, null, new Color(1f, 1f, 1f, 0.85f));
        // Hidden until BeginDrag. TickDrag sets its position to the mouse divided by the canvas
        // scale, so it follows the pointer.
        UiKit.Place(ghost.rectTransform, Vector2.zero, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(CellSize, CellSize));
        ghost.gameObject.SetActive(false);

        // Lets ClientInput know when the pointer is over this window; Destroy must unregister the
        // same delegate.
        ClientInput.RegisterUiHitTest(Contains);
    }

    /// <summary>
    /// 200 + 3 × 48 + 18 = 362: the x where item cells and spare cells start.
    /// </summary>
    private static float ItemsX => NameW + MaxEquip * (CellSize + CellGap) + EquipGap;

    internal bool Contains(Vector2 screenPoint) => window.Contains(screenPoint);

    internal void Show()
    {
        if (window.Visible) return;
        // Refreshing before showing means the first frame already has current rows.
        Refresh();
        window.Show();
        UiSound.Click();
    }

    internal void Hide()
    {
        // The drag ends first, so the ghost and the row highlight are cleared.
        EndDrag();
        window.Hide(false);
    }

    internal void Destroy()
    {
        ClientInput.UnregisterUiHitTest(Contains);
        // The ghost hangs from the parent, not from the window, so it is destroyed on its own.
        if (ghost) Object.Destroy(ghost.gameObject);
        window.Destroy();
    }

    internal void Tick()
    {
        window.Tick();
        if (!window.Visible)
        {
            // Closing the window by any route cancels a drag in progress.
            EndDrag();
            return;
        }
        // Uses unscaled time, so refreshing goes on when game time is slowed or stopped.
        if (Time.unscaledTime - refreshedAt >= RefreshEvery) Refresh();

        // A blocked mouse becomes a point off the screen, so no cell or row is hit and a release
        // mid-drag drops onto nothing.
        Vector2 mouse = ClientInput.MouseBlocked ? new Vector2(-1f, -1f) : ClientInput.Mouse;
        if (drag != Drag.None) TickDrag(mouse);
        else
        {
            Cell over = CellAt(mouse, out Row row);
            // Pressing any cell calls BeginDrag, which may find nothing to drag; hover is still
            // shown this frame.
            if (over != null && ClientInput.MouseDown(0)) BeginDrag(over, row);
            ShowHover(over, row);
        }

        auto.Refresh(mouse, !mirror);
        if (auto.Clicked(ClientInput.MouseDown(0))) Redistribute();
    }

    // ------------------------------------------------------------------ reading the army

    private void Refresh()
    {
        refreshedAt = Time.unscaledTime;
        HcState state = HcState.Instance;
        IReadOnlyList<Hero> heroes = state ? state.Heroes : NoHeroes;
        IReadOnlyList<EquipmentIndex> spares = state ? state.SpareEquipment : NoEquipment;
        mirror = state && state.ItemMirror;

        while (rows.Count < heroes.Count) rows.Add(NewRow(rows.Count));
        for (int i = 0; i < rows.Count; i++)
        {
            bool used = i < heroes.Count;
            if (rows[i].root.gameObject.activeSelf != used) rows[i].root.gameObject.SetActive(used);
            if (used) Fill(rows[i], heroes[i]);
            else rows[i].hero = null;
        }

        while (spare.Count < spares.Count) spare.Add(NewCell(window.Body, "Spare" + spare.Count));
        for (int i = 0; i < spare.Count; i++)
        {
            bool used = i < spares.Count;
            if (spare[i].root.gameObject.activeSelf != used) spare[i].root.gameObject.SetActive(used);
            spare[i].index = i;
            SetEquipment(spare[i], used ? spares[i] : EquipmentIndex.None);
        }

        // The title counts the stacks of every shown item in the loot pool's permanent inventory.
        int total = 0;
        Inventory pool = LootService.Pool;
        if (pool)
            foreach (ItemIndex item in pool.itemAcquisitionOrder)
                if (Shown(item)) total += pool.GetItemCountPermanent(item);
        UiKit.SetText(window.Title, Loc.Format("TORVONEX_INV_TITLE", total));
        UiKit.SetText(hint, Loc.Get(mirror ? "TORVONEX_INV_HINT_MIRROR" : "TORVONEX_INV_HINT_SPLIT"));
        UiKit.SetText(auto.Label, Loc.Get("TORVONEX_INV_AUTO"));
        UiKit.SetText(spareLabel, Loc.Get("TORVONEX_INV_SPARE"));

        // Positions depend only on the two counts and the fixed column count, so Layout is skipped
        // while they stay the same.
        if (heroes.Count != shownRows || spares.Count != shownSpare) Layout(heroes.Count, spares.Count);
    }

    // An item the window lists: a real one, not a hidden counter.
    private static bool Shown(ItemIndex item)
    {
        ItemDef def = ItemCatalog.GetItemDef(item);
        // Items that are hidden or have no tier are left out of the list.
        return def != null && !def.hidden && def.tier != ItemTier.NoTier;
    }

    private void Fill(Row row, Hero hero)
    {
        bool alive = hero.IsAlive;
        // The portrait texture is fetched only when a different hero takes the row.
        if (row.hero != hero) row.portrait.texture = RosterPanel.PortraitOf(hero);
        row.hero = hero;
        row.portrait.color = alive ? Color.white : PortraitDead;
        UiKit.SetText(row.name, alive ? hero.DisplayName
            : hero.DisplayName + "\n<color=" + Theme.HexDeath + ">" + Loc.Get("TORVONEX_INV_DEAD") + "</color>");

        Inventory inv = hero.Master ? hero.Master.inventory : null;
        // No master or no inventory means zero slots, so every equipment cell of the row is
        // hidden.
        int slots = inv ? HeroEquipment.SlotCount(inv) : 0;
        for (int s = 0; s < row.equipment.Count; s++)
        {
            Cell cell = row.equipment[s];
            bool used = s < slots;
            if (cell.root.gameObject.activeSelf != used) cell.root.gameObject.SetActive(used);
            cell.index = s;
            SetEquipment(cell, used ? HeroEquipment.InSlot(inv, s) : EquipmentIndex.None);
        }

        held.Clear();
        if (inv)
            foreach (ItemIndex item in inv.itemAcquisitionOrder)
                if (Shown(item) && inv.GetItemCountPermanent(item) > 0) held.Add(item);
        // With more items than room, the last place says how many did not fit.
        int fit = held.Count > columns ? columns - 1 : held.Count;
        while (row.items.Count < fit) row.items.Add(NewItemCell(row));
        for (int i = 0; i < row.items.Count; i++)
        {
            Cell cell = row.items[i];
            bool used = i < fit;
            if (cell.root.gameObject.activeSelf != used) cell.root.gameObject.SetActive(used);
            if (used) SetItem(cell, held[i], inv.GetItemCountPermanent(held[i]));
            else cell.item = ItemIndex.None;
        }
        // The label follows the last shown cell. With no items it sits at ItemsX and shows the
        // empty text; when all items fit it is blank.
        row.more.rectTransform.anchoredPosition = new Vector2(ItemsX + fit * (CellSize + CellGap), 0f);
        UiKit.SetText(row.more, held.Count == 0 ? "<style=cSub>" + Loc.Get("TORVONEX_INV_EMPTY") + "</style>"
            : fit < held.Count ? Loc.Format("TORVONEX_INV_MORE", held.Count - fit) : "");
    }

    private static void SetItem(Cell cell, ItemIndex item, int count)
    {
        // The icon is applied again only when the item changes; a stack of 1 shows no number, 3
        // shows x3.
        if (cell.item != item)
        {
            cell.item = item;
            cell.icon.enabled = PickupIcons.Apply(cell.icon, PickupIcons.DefOf(item));
        }
        if (cell.count == count) return;
        cell.count = count;
        cell.stack.text = count > 1 ? "x" + count : "";
    }

    private static void SetEquipment(Cell cell, EquipmentIndex equipment)
    {
        // Unchanged equipment leaves the icon as it is.
        if (cell.equipment == equipment) return;
        cell.equipment = equipment;
        // An empty slot is the bare plate.
        cell.icon.enabled = equipment != EquipmentIndex.None && PickupIcons.Apply(cell.icon, PickupIcons.DefOf(equipment));
    }

    // ------------------------------------------------------------------ building

    private Row NewRow(int index)
    {
        var row = new Row();
        // Anchored by its top-left corner; Layout gives it its y.
        row.back = UiKit.Sliced("Row_" + index, window.Body, HudArt.CleanButton, Theme.AllyCard);
        row.root = row.back.rectTransform;
        row.root.anchorMin = row.root.anchorMax = new Vector2(0f, 1f);
        row.root.pivot = new Vector2(0f, 1f);
        row.root.sizeDelta = new Vector2(window.BodyWidth, RowH);

        row.portrait = UiKit.NewRawImage("Portrait", row.root, null, Color.white);
        UiKit.Place(row.portrait.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(4f, 0f), new Vector2(RowH - 8f, RowH - 8f));
        row.name = UiKit.NewText("Name", row.root, "", Theme.SizeBody, Theme.Text, TextAlignmentOptions.MidlineLeft);
        UiKit.Place(row.name.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(RowH + 2f, 0f), new Vector2(NameW - RowH - 8f, RowH));
        row.name.enableAutoSizing = true;
        row.name.fontSizeMin = 11f;
        row.name.fontSizeMax = Theme.SizeBody;

        for (int s = 0; s < MaxEquip; s++)
        {
            Cell cell = NewCell(row.root, "Equip" + s);
            // Equipment cells start at NameW, 48 apart, and sit -(56 - 44) / 2 = -6 from the row
            // top, so they are centred in the row.
            cell.root.anchoredPosition = new Vector2(NameW + s * (CellSize + CellGap), -(RowH - CellSize) * 0.5f);
            row.equipment.Add(cell);
        }
        row.more = UiKit.NewText("More", row.root, "", 16f, Theme.TextSub, TextAlignmentOptions.MidlineLeft);
        UiKit.Place(row.more.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(ItemsX, 0f), new Vector2(160f, RowH));
        return row;
    }

    private Cell NewItemCell(Row row)
    {
        int i = row.items.Count;
        Cell cell = NewCell(row.root, "Item" + i);
        cell.root.anchoredPosition = new Vector2(ItemsX + i * (CellSize + CellGap), -(RowH - CellSize) * 0.5f);
        return cell;
    }

    private static Cell NewCell(Transform parent, string name)
    {
        var cell = new Cell();
        // The plate is anchored by its top-left corner; the icon is inset 3 on every side and
        // starts off, and the stack count sits at the top right.
        Image plate = UiKit.Sliced(name, parent, HudArt.SkillPlate, Theme.Plate);
        cell.root = plate.rectTransform;
        cell.root.anchorMin = cell.root.anchorMax = new Vector2(0f, 1f);
        cell.root.pivot = new Vector2(0f, 1f);
        cell.root.sizeDelta = new Vector2(CellSize, CellSize);
        cell.icon = UiKit.NewRawImage("Icon", cell.root, null, Color.white);
        UiKit.Stretch(cell.icon.rectTransform, 3f, 3f, 3f, 3f);
        cell.icon.enabled = false;
        cell.stack = UiKit.NewText("Stack", cell.root, "", 16f, Theme.Text, TextAlignmentOptions.TopRight);
        cell.stack.fontStyle = FontStyles.Bold;
        UiKit.Stretch(cell.stack.rectTransform, 0f, 0f, 2f, 0f);
        return cell;
    }

    // The rows from the top, then the spare equipment when there is any, then the hint and the button.
    private void Layout(int heroCount, int spareCount)
    {
        shownRows = heroCount;
        shownSpare = spareCount;
        float w = window.BodyWidth;
        float y = 0f;
        for (int i = 0; i < heroCount; i++)
        {
            rows[i].root.anchoredPosition = new Vector2(0f, -y);
            y += RowH + RowGap;
        }

        bool anySpare = spareCount > 0;
        spareLabel.gameObject.SetActive(anySpare);
        if (anySpare)
        {
            // Spare cells fill lines of columns cells from ItemsX, and the label sits to their
            // left; 20 pieces in 16 columns take (19 / 16 + 1) = 2 lines, adding 2 × 48 + 6.
            y += RowGap;
            UiKit.Place(spareLabel.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -y), new Vector2(ItemsX - EquipGap, CellSize));
            for (int i = 0; i < spare.Count; i++)
                spare[i].root.anchoredPosition = new Vector2(ItemsX + (i % columns) * (CellSize + CellGap), -(y + (i / columns) * (CellSize + CellGap)));
            y += ((spareCount - 1) / columns + 1) * (CellSize + CellGap) + RowGap;
        }

        y += RowGap;
        // The hint is kept narrower than the body, leaving room for the auto button at the right.
        UiKit.Place(hint.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -y), new Vector2(w - AutoW - 16f, FootH));
        auto.SetPosition(w - AutoW, y);
        y += FootH;

        // The window height follows the content, then the window is moved back on screen if it
        // would stick out.
        window.SetSize(new Vector2(Width, Window.HeightFor(y)));
        window.FitToScreen();
    }

    // ------------------------------------------------------------------ pointer

    private Cell CellAt(Vector2 point, out Row row)
    {
        // Rows are searched first. A point inside a row but on no cell returns null with the row
        // set, so spare cells are tried only outside every row. A spare hit returns with row null.
        row = null;
        for (int r = 0; r < rows.Count; r++)
        {
            Row candidate = rows[r];
            if (candidate.hero == null || !UiKit.Contains(candidate.root, point)) continue;
            row = candidate;
            foreach (Cell cell in candidate.equipment)
                if (UiKit.Contains(cell.root, point)) return cell;
            foreach (Cell cell in candidate.items)
                if (UiKit.Contains(cell.root, point)) return cell;
            return null;
        }
        foreach (Cell cell in spare)
            if (UiKit.Contains(cell.root, point)) return cell;
        return null;
    }

    private Row RowAt(Vector2 point)
    {
        foreach (Row row in rows)
            if (row.hero != null && UiKit.Contains(row.root, point)) return row;
        return null;
    }

    private Row RowOf(Hero hero)
    {
        foreach (Row row in rows)
            if (row.hero == hero && hero != null && row.root.gameObject.activeSelf) return row;
        return null;
    }

    private void BeginDrag(Cell cell, Row row)
    {
        // The drag kind follows where the cell is: no row means spare, the row's equipment list
        // means equipment, anything else is an item. Empty cells give no drag.
        if (row == null) drag = cell.equipment != EquipmentIndex.None ? Drag.Spare : Drag.None;
        else if (row.equipment.Contains(cell)) drag = cell.equipment != EquipmentIndex.None ? Drag.Equipment : Drag.None;
        // With every hero mirroring the pool there is no item to hand over.
        else drag = cell.item != ItemIndex.None && !mirror ? Drag.Item : Drag.None;
        if (drag == Drag.None) return;

        // Null for a spare piece, which no row owns.
        dragFrom = row?.hero;
        dragItem = cell.item;
        dragIndex = cell.index;
        // The icon's uv rect is copied as well as its texture, so the ghost shows the same part of
        // the picture.
        ghost.texture = cell.icon.texture;
        ghost.uvRect = cell.icon.uvRect;
        ghost.gameObject.SetActive(true);
        // Drawn after its siblings, so the ghost stays above the window.
        ghost.rectTransform.SetAsLastSibling();
        hover.Tick(false);
        UiSound.Click();
    }

    private void TickDrag(Vector2 mouse)
    {
        // Pointer coordinates are in screen pixels, and dividing by the scale factor turns them
        // into canvas units; the 0.01 floor keeps the division finite.
        float scale = canvas ? Mathf.Max(0.01f, canvas.scaleFactor) : 1f;
        ghost.rectTransform.anchoredPosition = mouse / scale;
        Row target = RowAt(mouse);
        foreach (Row row in rows)
            row.back.color = row == target && row.hero != dragFrom ? RowTarget : Theme.AllyCard;

        if (ClientInput.MouseUp(0))
        {
            // On release the drop goes to the row under the pointer, or to nothing.
            Drop(target != null ? target.hero : null);
            EndDrag();
        }
        else if (!ClientInput.MouseHeld(0)) EndDrag();
    }

    private void EndDrag()
    {
        if (drag == Drag.None) return;
        drag = Drag.None;
        dragFrom = null;
        ghost.gameObject.SetActive(false);
        foreach (Row row in rows) row.back.color = Theme.AllyCard;
    }

    // Onto nothing, or back onto its own row, nothing moves.
    private void Drop(Hero to)
    {
        if (to == null || to == dragFrom) return;
        string err, moved = null;
        switch (drag)
        {
            case Drag.Item:
                Inventory inv = dragFrom.Master ? dragFrom.Master.inventory : null;
                // Shift sends the whole permanent stack, at least 1; a stack of 5 with Shift moves
                // 5, without Shift 1.
                int count = ClientInput.Shift && inv ? Mathf.Max(1, inv.GetItemCountPermanent(dragItem)) : 1;
                err = ArmyService.TryMoveItem(dragFrom, to, dragItem, count);
                ItemDef def = ItemCatalog.GetItemDef(dragItem);
                // The message is built before the move is known to succeed, and it is shown only
                // when no error comes back.
                moved = Loc.Format("TORVONEX_INV_MOVED", dragFrom.DisplayName, to.DisplayName,
                    (def != null ? Language.GetString(def.nameToken) : "?") + (count > 1 ? " x" + count : ""));
                break;
            case Drag.Equipment:
                err = ArmyService.TryMoveEquipment(dragFrom, dragIndex, to);
                break;
            default:
                // Covers Spare: dragIndex is the piece's position in the spare list.
                err = ArmyService.TryEquipFromPool(dragIndex, to);
                break;
        }
        // The next Tick re-reads the inventories to show the outcome.
        refreshedAt = -10f;
        // A relayed request is answered by the host with a toast of its own.
        if (err == Net.CommandChannel.Relayed) return;
        if (err != null) Toast.Error(err);
        else
        {
            UiSound.Click();
            if (moved != null) Toast.Show(moved);
        }
    }

    private void Redistribute()
    {
        string err = ArmyService.RedistributeItems();
        refreshedAt = -10f;
        if (err == Net.CommandChannel.Relayed) return;
        if (err != null) Toast.Error(err);
        else Toast.Show(Loc.Get("TORVONEX_INV_AUTO_DONE"));
    }

    // The outline and the tooltip of the cell under the pointer.
    private void ShowHover(Cell cell, Row row)
    {
        // The outline host moves into the hovered cell and stretches over it, so the outline
        // frames that cell.
        if (cell != null && hoverHost.parent != cell.root)
        {
            hoverHost.SetParent(cell.root, false);
            UiKit.Stretch(hoverHost);
        }
        hover.Tick(cell != null);
        if (cell == null) return;

        // A spare cell has no row, so it is treated as equipment, as is an equipment slot.
        bool isItem = row != null && !row.equipment.Contains(cell);
        // Item keys mix the index and the count, so a new count rebuilds the text; item 7 with 3,
        // for example, gives 28675. Equipment keys are -1 minus the index, negative for any real
        // piece.
        int key = isItem ? (int)cell.item * 4096 + cell.count : -1 - (int)cell.equipment;
        // tipTitle is null before the first build, which forces one.
        if (cell != tipCell || key != tipKey || tipTitle == null)
        {
            tipCell = cell;
            tipKey = key;
            PickupDef pickup = isItem ? PickupIcons.DefOf(cell.item) : PickupIcons.DefOf(cell.equipment);
            // The tooltip bar takes the pickup's dark colour, or none when there is no pickup.
            tipBar = pickup == null ? (Color?)null : pickup.darkColor;
            if (isItem)
            {
                ItemDef def = ItemCatalog.GetItemDef(cell.item);
                tipTitle = def != null ? Language.GetString(def.nameToken) : "?";
                tipBody = (def != null ? Language.GetString(def.pickupToken) : "") + "\n\n<style=cSub>"
                    + Loc.Format("TORVONEX_INV_COUNT", cell.count) + "</style>";
            }
            else
            {
                // An empty slot gets the generic equipment title and the no-equipment text.
                EquipmentDef def = cell.equipment != EquipmentIndex.None ? EquipmentCatalog.GetEquipmentDef(cell.equipment) : null;
                tipTitle = def != null ? Language.GetString(def.nameToken) : Loc.Get("TORVONEX_INV_EQUIPMENT");
                tipBody = def != null ? Language.GetString(def.pickupToken) : Loc.Get("TORVONEX_INV_NOEQUIP");
            }
        }
        // Shown again on each Tick while a cell is hovered.
        Tooltip.Show(tipTitle, tipBody, tipBar);
    }

    // ------------------------------------------------------------------ scripted input

    /// <summary>
    /// Where on the screen a cell is: a hero's item, or his equipment slot when <paramref name="equipment"/>
    /// is set, or with no hero the spare piece at <paramref name="spareIndex"/>. False while the window is
    /// shut or the cell is not there.
    /// </summary>
    internal bool TryFindCell(Hero hero, ItemIndex item, bool equipment, int spareIndex, out Vector2 at, int slot = 0)
    {
        at = default;
        // Rows and cells are laid out only while the window is open.
        if (!window.Visible) return false;
        Cell found = null;
        if (hero == null)
        {
            // With no hero, spareIndex picks the spare cell; out of range gives no cell.
            if (spareIndex >= 0 && spareIndex < spare.Count) found = spare[spareIndex];
        }
        else
        {
            Row row = RowOf(hero);
            if (row != null && equipment)
            {
                // slot picks the equipment cell, whether or not that slot is shown.
                if (slot >= 0 && slot < row.equipment.Count) found = row.equipment[slot];
            }
            else if (row != null)
            {
                foreach (Cell cell in row.items)
                    if (cell.item == item && item != ItemIndex.None) { found = cell; break; }
            }
        }
        // Hidden cells, such as slots beyond the hero's count, give false.
        if (found == null || !found.root.gameObject.activeInHierarchy) return false;
        at = ScreenCenter(found.root);
        return true;
    }

    /// <summary>The middle of a hero's row on the screen: where a drag hands something to him.</summary>
    internal bool TryFindRow(Hero hero, out Vector2 at)
    {
        at = default;
        // A closed window or a hero without an active row gives false.
        Row row = window.Visible ? RowOf(hero) : null;
        if (row == null) return false;
        at = ScreenCenter(row.root);
        return true;
    }

    /// <summary>
    /// Turns the centre of the rect into world space, then into a screen point with the camera of
    /// the rect's canvas.
    /// </summary>
    private static Vector2 ScreenCenter(RectTransform rt)
        => RectTransformUtility.WorldToScreenPoint(UiKit.CameraFor(rt), rt.TransformPoint(rt.rect.center));
}
