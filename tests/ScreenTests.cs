/*
 * Xunit tests that work the mode's screens as a player would, sending scripted keys, clicks, drags
 * and mouse moves as Host commands. They read the outcome two ways: the ClientRoot's Describe()
 * summary, with flags such as help=True, mode=… and card=…, and the TMP texts under named
 * GameObjects. Each test begins with Ready, which saves the purse, closes open windows and armed
 * orders with Escape, revives any fallen hero with gold it grants for the purpose, and then leaves
 * the purse empty. Xunit builds a new instance for each test and calls Dispose after it, which
 * puts the saved gold back and clears the toasts. Because tests can share one run, counts are read
 * at the start and compared afterwards.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using TMPro;
using TorvoNex.Army;
using TorvoNex.Client;
using TorvoNex.Mode;
using UnityEngine;
using Xunit;

namespace TorvoNex.Tests;

/// <summary>The screens (D. 21–37, issue 4), driven as a player would: scripted keys and clicks.</summary>
public class ScreenTests : System.IDisposable {
    /// <summary>
    /// Describe() is called on every access, so each read sees the current interface state.
    /// </summary>
    static string Ui => ClientRoot.Instance.Describe();

    /// <summary>
    /// The purse as Ready found it, put back by Dispose.
    /// </summary>
    uint gold;

    /// <summary>Gives the purse back and leaves no toast showing or waiting, so the next test's toast comes at once.</summary>
    public void Dispose() {
        // Gold is only put back while the mode's run is still active.
        if (TorvoNexRun.IsActive) Host.Run("hc_gold set " + gold);
        TorvoNex.UI.Toast.Clear();
        // Waits up to 400 frames for the toast to go; Text also gives "" once no Toast object is
        // found.
        Host.FramesUntil(() => Text("Toast") == "", 400);
    }
    static HcState State => TorvoNexRun.Instance.State;

    /// <summary>The texts under a shown piece of the interface, joined by '|' ("" when it is not shown).</summary>
    static string Text(string name) {
        var go = GameObject.Find(name);
        // GameObject.Find only returns active objects, so a hidden panel yields "".
        return go ? string.Join("|", go.GetComponentsInChildren<TMP_Text>().Select(t => t.text)) : "";
    }

    /// <summary>A run with no window open, no armed order and every hero standing.</summary>
    void Ready() {
        Host.EnsureRun();
        gold = State.Gold;
        // Presses Escape at most five times, 30 frames apart, while the summary shows a mode other
        // than None, any flag set to True, or a card other than none.
        for (int i = 0; i < 5 && Regex.IsMatch(Ui, "mode=(?!None)|=True|card=(?!none)"); i++) Host.Run("hc_key Escape", 30);
        Host.Run("hc_gold set 5000");
        while (TorvoNexRun.Instance.Army.Heroes.Any(h => !h.IsAlive)) Assert.Contains("-> ok", Host.Run("hc_revive", 2));
        // An empty purse means later prices cannot be paid unless a test sets gold itself.
        Host.Run("hc_gold set 0", 5);
    }

    /// <summary>
    /// Unlike the Alive in RunTests, a hero here does not need a body to count.
    /// </summary>
    static Hero[] Alive => TorvoNexRun.Instance.Army.Heroes.Where(h => h.IsAlive).ToArray();

    static int Count(Hero h, string item) => h.Master.inventory.GetItemCountPermanent(ItemCatalog.FindItemIndex(item));

    [Fact]
    public void HelpSheetOpensOnF1AndClosesOnEscape() {
        Ready();
        Host.Run("hc_key F1", 30);
        Assert.Contains("help=True", Ui);
        Assert.Contains("TorvoNex - hotkeys", Text("Help"));
        Assert.Contains("Ctrl + A|Select all heroes", Text("Help"));
        Host.Run("hc_key Escape", 30);
        Assert.Contains("help=False", Ui);
    }

    [Fact]
    public void BarracksCardRecruitsOrSaysWhyNot() {
        Ready();
        var state = State;
        // With an empty purse, this picks a candidate whose only bar to hiring is gold.
        SurvivorDef pick = ArmyService.Candidates().First(d => ArmyService.Check(d, state.Heroes, state) == RecruitStatus.NeedGold);
        int heroes = TorvoNexRun.Instance.Army.Heroes.Count, price = state.NextHeroPrice();
        Host.Run("hc_key B", 30);
        Assert.Contains("barracks=True", Ui);
        Assert.Contains("$" + price, Text("Card_" + pick.cachedName));
        Host.Run("hc_click_ui Card_" + pick.cachedName, 6);
        // The refusal toast names the price.
        Assert.True(Host.FramesUntil(() => Text("Toast") == "Not enough gold: $" + price), Text("Toast"));
        Assert.Equal(heroes, TorvoNexRun.Instance.Army.Heroes.Count);

        // Gold is set to the price plus 7, so a successful hire leaves exactly 7; at a price of
        // 50, 57 becomes 7.
        Host.Run("hc_gold set " + (price + 7), 20);
        Host.Run("hc_click_ui Card_" + pick.cachedName, 6);
        Assert.Equal(heroes + 1, TorvoNexRun.Instance.Army.Heroes.Count);
        Assert.Equal(7u, State.Gold);
        Assert.True(Host.FramesUntil(() => Text("Toast").Contains(Language.GetString(pick.displayNameToken))), Text("Toast"));
        // The same card then reports the hero as already in the army.
        Assert.True(Host.FramesUntil(() => Text("Card_" + pick.cachedName).Contains("In the army")));
        Host.Run("hc_key B", 30);
        Assert.Contains("barracks=False", Ui);
    }

    [Fact]
    public void ItemsWindowDragsAnItemToAnotherHeroAndADropOnNothingMovesNothing() {
        Ready();
        Host.Run("hc_drop Missile", 3);
        // The source is the first living hero holding a Missile, and the target is any other
        // living hero.
        Hero from = Alive.First(h => Count(h, "Missile") > 0), to = Alive.First(h => h != from);
        int had = Count(from, "Missile"), got = Count(to, "Missile");
        Host.Run("hc_key I", 30);
        Assert.Contains("inventory=True", Ui);
        Assert.Contains(from.DisplayName, Text("Inventory"));
        Assert.Contains("Army items (", Text("Inventory"));

        Assert.Contains("TorvoNex: drag item", Host.Run($"hc_inv_drag item {from.Id} Missile {to.Id}", 12));
        // The drag moves exactly one Missile from the source to the target.
        Assert.Equal((had - 1, got + 1), (Count(from, "Missile"), Count(to, "Missile")));

        // Back from `to`'s cell onto an empty spot of the screen: nothing moves.
        var found = TryCell(to, "Missile");
        // Drags from the target's Missile cell to screen point (5,1075), and the counts must stay
        // as they were.
        Host.Run($"hc_drag {found.x} {found.y} 5 1075", 12);
        Assert.Equal((had - 1, got + 1), (Count(from, "Missile"), Count(to, "Missile")));

        Assert.Contains("click 0 on 'AutoDistribute'", Host.Run("hc_click_ui AutoDistribute", 6));
        Assert.True(Host.FramesUntil(() => Text("Toast") == "Items redistributed by role"), Text("Toast"));
        Host.Run("hc_key I", 30);
        Assert.Contains("inventory=False", Ui);
    }

    static Vector2 TryCell(Hero hero, string item) {
        // Asserts that the inventory window shows the item in the hero's row and returns that
        // cell's screen position.
        Assert.True(ClientRoot.Instance.Inventory.TryFindCell(hero, ItemCatalog.FindItemIndex(item), false, -1, out Vector2 at));
        return at;
    }

    [Fact]
    public void ItemStripClickOpensTheCardAndEscapeOrAClickClosesIt() {
        Ready();
        Host.Run("hc_drop Knurl", 3);
        // Clicks the first cell of the item strip; the card's name is then read from the summary.
        Host.Run("hc_click_ui hud:Item 1", 10);
        Match card = Regex.Match(Ui, "card=(\\w+)");
        Assert.NotEqual("none", card.Groups[1].Value);
        // The card's texts must hold the name, then a white line and a longer paragraph, both
        // built from that same name.
        Assert.Contains(card.Groups[1].Value + "|<color=#FFFFFF>" + card.Groups[1].Value + " (stand-in item).</color>\n\n"
            + card.Groups[1].Value + ": a stand-in item with no effect of its own.", Text("ItemCard"));
        Host.Run("hc_key Escape", 30);
        Assert.Contains("card=none", Ui);
        Host.Run("hc_click_ui hud:Item 1", 10);
        Assert.DoesNotContain("card=none", Ui);
        // A click at (960,300), away from the card, closes it just as Escape does.
        Host.Run("hc_click 960 300", 30);
        Assert.Contains("card=none", Ui);
    }

    [Fact]
    public void ItemStripShowsThePoolWithStackCounts() {
        Ready();
        Host.Run("hc_drop Feather", 1);
        // Two drops of the same item, so the strip shows a stack.
        Host.Run("hc_drop Feather", 3);
        int pooled = LootService.Pool.GetItemCountPermanent(ItemCatalog.FindItemIndex("Feather"));
        // The strip has one text cell for each item in the pool's acquisition order with a count
        // above zero.
        int shown = LootService.Pool.itemAcquisitionOrder.Count(i => LootService.Pool.GetItemCountPermanent(i) > 0);
        var cells = GameObject.Find("ArmyItems").GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToList();
        Assert.Equal(shown, cells.Count);
        // The stack is shown as "x" followed by the pool count.
        Assert.Contains("x" + pooled, cells);
    }

    [Fact]
    public void PurseShowsGoldArmyAndHirePriceAndOpensTheBarracks() {
        Ready();
        Host.Run("hc_gold set 42", 3);
        // Waits for the purse to show the new gold right after its "$" label.
        Assert.True(Host.FramesUntil(() => Text("Purse").StartsWith("$|42|")), Text("Purse"));
        string purse = Text("Purse");
        // After the gold the purse shows living/total heroes, then the B hotkey and the next hire
        // price.
        Assert.Contains($"|{Alive.Length}/{TorvoNexRun.Instance.Army.Heroes.Count}|B|hire <color=#FE7C7C>${State.NextHeroPrice()}</color>", purse);
        Host.Run("hc_click_ui Purse", 30);
        Assert.Contains("barracks=True", Ui);
        Host.Run("hc_key Escape", 30);
    }

    [Fact]
    public void RosterCardSelectsAHeroAndRevivesAFallenOne() {
        Ready();
        var bars = GameObject.Find("Roster").GetComponentsInChildren<RoR2.UI.HealthBar>(); // the stock card's
        // The roster's health bars must track exactly the living heroes' health components,
        // compared as sets by sorting both on instance id.
        Assert.Equal(Alive.Select(h => h.Health).OrderBy(h => h.GetInstanceID()), bars.Select(b => b.source).OrderBy(h => h.GetInstanceID()));
        Host.Run("hc_click_ui hud:Card 2", 6);
        Hero second = TorvoNexRun.Instance.Army.Heroes[1];
        // Clicking the second card selects that hero alone.
        Assert.Equal(1, ClientRoot.Instance.Selection.Count);
        Assert.True(ClientRoot.Instance.Selection.Contains(second));

        Host.Run("hc_gold set 1000", 3);
        Host.Run("hc_kill_heroes " + second.Id, 3);
        // The price is read after the hero falls, so it matches the cost the card shows.
        int price = State.RevivePrice();
        Assert.Contains("|revive <color=#FFFCC4>$" + price + "</color>", Text("Roster"));
        Host.Run("hc_click_ui hud:Card 2", 6);
        // Clicking a fallen hero's card revives him and takes the shown price.
        Assert.True(second.IsAlive);
        Assert.Equal(1000u - (uint)price, State.Gold);
        // Selecting all again leaves the default selection for later tests.
        Host.Run("hc_select all");
    }

    [Fact]
    public void DefeatBannerTellsTheRevivalAndAClickRevives() {
        Ready();
        Host.Run("hc_gold set 1000", 3);
        Host.Run("hc_kill_heroes", 3);
        // Gives up to 900 frames for the banner to appear.
        Assert.True(Host.FramesUntil(() => Text("Defeat") != "", 900)); // judged once the stage has settled
        Assert.Matches("All heroes have fallen! Revival in \\d s for \\$" + State.RevivePrice() + ", or now: U", Text("Defeat"));
        Host.Run("hc_click_ui Defeat", 6);
        // A click on the banner revives a single hero.
        Assert.Single(Alive);
        Assert.True(Host.FramesUntil(() => Text("Defeat") == "", 120));
    }

    [Fact]
    public void CommandCardButtonsGiveOrders() {
        Ready();
        Host.Run("hc_select all");
        Host.Run("hc_click_ui Order_TORVONEX_CMD_HOLD", 6);
        // Every living hero's status line shows a Hold order.
        Assert.Equal(Alive.Length, Regex.Matches(Host.Run("hc_status"), "order=Hold\\(").Count);
        Host.Run("hc_click_ui Order_TORVONEX_CMD_STOP", 6);
        // Stop clears the Hold from every hero.
        Assert.DoesNotContain("order=Hold(", Host.Run("hc_status"));
    }

    [Fact]
    public void AbilityBarArmsAndDisarmsAStrike() {
        Ready();
        Assert.Contains("F5", Text("Ability0"));
        Host.Run("hc_click_ui Ability0", 6);
        // The first click arms a point-targeted ability, and a second click on the same button
        // disarms it.
        Assert.Contains("mode=AbilityPoint", Ui);
        Host.Run("hc_click_ui Ability0", 6);
        Assert.Contains("mode=None", Ui);
    }

    [Fact]
    public void RunPanelShowsTheModesObjectives() {
        Ready();
        Host.Frames(2);
        TorvoNex.UI.ArmyObjectives.Chests(out int opened, out int total);
        string panel = Text("RunPanel");
        // The teleporter objective is only checked while the teleporter is idle.
        if (State.Teleporter == HcState.TeleState.Idle)
            Assert.Contains("Find and activate the <style=cDeath>Teleporter", panel);
        Assert.Contains($"Open the chests ({opened}/{total})", panel);
        Assert.Contains("<style=cKeyBinding>L</style> <style=cSub>seek</style>", panel);
    }

    [Fact]
    public void ToastShowsAMessageThenGoes() {
        Ready();
        // U with nobody fallen shows the toast, which has to clear within 300 frames.
        Host.Run("hc_key U", 3);
        Assert.True(Host.FramesUntil(() => Text("Toast") == "Nobody has fallen"), Text("Toast"));
        Assert.True(Host.FramesUntil(() => Text("Toast") == "", 300));
    }

    [Fact]
    public void TooltipFollowsTheHoveredButton() {
        Ready();
        Host.Run("hc_mouse_ui Order_TORVONEX_CMD_HOLD", 6);
        Assert.StartsWith("Hold|Hold position", Text("Tooltip"));
        Host.Run("hc_mouse_ui Ability1", 6);
        Assert.StartsWith("Field medic|Heals every hero", Text("Tooltip"));
        Host.Run("hc_mouse 960 300", 6);
        // Moving the mouse off every button empties the tooltip.
        Assert.Equal("", Text("Tooltip"));
    }

    [Fact]
    public void WorldOverlayDrawsBarsAndAnOrderBeacon() {
        Ready();
        Host.Run("hc_select all");
        // Space runs first, then a move order is given to the selected heroes.
        Host.Run("hc_key Space", 60);
        Host.Run("hc_order move 12 0", 3);
        string overlay = Host.Run("hc_overlay");
        Assert.Contains("beacons=1", overlay);
        // There is one beacon for the order and at least one bar per living hero.
        Assert.True(int.Parse(Regex.Match(overlay, "bars=(\\d+)").Groups[1].Value) >= Alive.Length, overlay);
        Host.Run("hc_order stop", 3);
    }

    [Fact]
    public void MinimapShowsTheStageAndAClickFliesTheCamera() {
        Ready();
        // The minimap title is the stage name followed by "N", and there is at least one "Dot" per
        // living hero.
        Assert.StartsWith("Titanic Plains|N", Text("Minimap"));
        Assert.True(GameObject.Find("Minimap").GetComponentsInChildren<RectTransform>().Count(r => r.name == "Dot") >= Alive.Length);
        Vector3 before = RtsCamera.Instance.Focus;
        var where = Regex.Match(Host.Run("hc_ui_where Minimap"), "at \\((\\d+),(\\d+)\\)");
        // Clicks 90 pixels from the minimap's reported position on both axes, which must move the
        // camera focus by more than 20 units.
        Host.Run($"hc_click {int.Parse(where.Groups[1].Value) + 90} {int.Parse(where.Groups[2].Value) + 90}", 10);
        Assert.True(Vector3.Distance(before, RtsCamera.Instance.Focus) > 20f, RtsCamera.Instance.Focus.ToString());
    }

    [Fact]
    public void LootFeedShowsADrop() {
        Ready();
        Host.Run("hc_drop Behemoth", 2);
        Assert.Contains("Behemoth|+1", Text("LootFeed"));
    }

    [Fact]
    public void AlertsTellOfANearlyDeadAndAFallenHero() {
        Ready();
        Hero hero = Alive.Last();
        Host.Run($"hc_hurt 1 {hero.Id}", 3);
        // Everything printed before this mark is skipped, so only an alert raised by the second
        // hurt counts.
        int mark = Host.Printed.Length;
        Host.Run($"hc_hurt 0.1 {hero.Id}", 1);
        Assert.True(Host.FramesUntil(() => Host.Printed.IndexOf($"Alert: {hero} is nearly dead", mark) >= 0, 300));
        Assert.Contains($"Alert: {hero} has fallen", Host.Run("hc_kill_heroes " + hero.Id, 2));
        Assert.True(Host.FramesUntil(() => Text("Toast") == hero.DisplayName + " has fallen"), Text("Toast"));
        // The camera is first moved away, so the glide back to the fall point can be measured.
        Host.Run("hc_cam at 40 40", 3);
        Host.Run("hc_key Backspace", 1); // the camera glides to where he fell
        Assert.True(Host.FramesUntil(() => Vector3.Distance(RtsCamera.Instance.Focus, hero.Master.deathFootPosition) < 2f, 120), RtsCamera.Instance.Focus + "");
        // The hero is revived, so later tests start with a full army.
        Host.Run("hc_gold set 1000; hc_revive " + hero.Id, 2);
    }
}
