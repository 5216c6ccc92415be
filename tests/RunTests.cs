/*
 * Xunit tests that drive a whole TorvoNex run through the Host helper, mostly by sending "hc_"
 * console commands and then waiting a bounded number of frames for the game state to change. Each
 * test starts from a current or new run (Host.EnsureRun) and reads the live run, its army and its
 * HcState through the static shortcuts R, State and Alive, which re-read TorvoNexRun.Instance on
 * every access. Lobby rules, config values, the sharing mode and invulnerability are put back in
 * finally blocks, but the purse is left as the test set it. Some tests end the run with run_end or
 * by losing it.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.UI.MainMenu;
using TorvoNex.Army;
using TorvoNex.Mode;
using TorvoNex.Orders;
using UnityEngine;
using Xunit;

namespace TorvoNex.Tests;

/// <summary>The game mode from its start (jobs 2–9, 45) and issue 6: a run played from the start.</summary>
public class RunTests {
    static TorvoNexRun R => TorvoNexRun.Instance;
    static HcState State => R.State;
    /// <summary>
    /// A snapshot of the heroes that are alive and have a body, so a test holding the array keeps
    /// watching the same heroes even if the army changes later.
    /// </summary>
    static Hero[] Alive => R.Army.Heroes.Where(h => h.IsAlive && h.Body).ToArray();

    // A run of its own: the starting army, fresh cooldowns and purse.
    static void FreshRun() {
        Host.EnsureRun();
        // Gives the run 30 frames before the test reads its army, cooldowns or purse.
        Host.Frames(30);
    }

    /// <summary>
    /// Horizontal distance: both heights are zeroed on local copies of the vectors, so (3,5,4)
    /// against (0,-2,0) gives 5 and the callers' vectors are untouched.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return (a - b).magnitude; }

    [Fact]
    public void ModeIsChosenInTheMenusAndTheArmySpawnsWithItsHud() {
        Host.Boot();
        // Any run already going is ended first, because the test has to start the mode from the
        // menus.
        if (Run.instance) Host.Run("run_end", 3);
        var menu = MainMenuController.instance;
        menu.SetDesiredMenuScreen(menu.multiplayerMenuScreen);
        Assert.Contains(((MultiplayerMenuController)menu.multiplayerMenuScreen).gameModePicker.choices, c => c.convarValue == "TorvoNexRun");
        menu.SetDesiredMenuScreen(menu.localMultiplayerMenuScreen);
        Assert.Contains(((LocalMultiplayerMenuController)menu.localMultiplayerMenuScreen).gameModePicker.choices, c => c.convarValue == "TorvoNexRun");
        menu.SetDesiredMenuScreen(menu.titleMenuScreen);

        Host.Run("hc_menu_extra", 2);
        Assert.Contains("GenericMenuButton (TorvoNex) [parent JuicePanel] token=TORVONEX_GAMEMODE_NAME", Host.Run("hc_menu_buttons"));
        Host.Run("hc_menu_extra click", 2);
        // Waits up to 300 frames for the menu button to have started the mode with at least one
        // living hero.
        Assert.True(Host.FramesUntil(() => TorvoNexRun.IsActive && R.Army.AliveCount > 0, 300), "the run did not start");
        Assert.Equal("TorvoNexRun", Run.instance.name);
        Assert.True(R.Army.Count >= 2);
        Assert.All(R.Army.Heroes, h => Assert.True(h.Body && Flat(h.Body.footPosition, StandIn.Game.PlayerSpawnPosition) < 12f));
        string dump = Host.Run("hc_dump_run");
        // "(.|\n)*" lets the match span lines, so RunFlow has to be listed somewhere after "Live
        // run:", with EnemyHunt on the line after it.
        Assert.Matches(@"Live run:(.|\n)*TorvoNex\.Mode\.RunFlow\n.*TorvoNex\.Mode\.EnemyHunt", dump);
        string hud = Host.Run("hc_dump_ui live:TorvoNex.Client x 4");
        Assert.Contains("Purse [on]", hud);
        Assert.Contains("CommandCard [on]", hud);
        Assert.Contains("AbilityBar [on]", hud);
    }

    [Fact]
    public void LobbyRulesSetLimitPriceAndSharingAndForceDropInOff() {
        Host.EnsureRun();
        try {
            // All three rules are set in one command, and only the ArmyLimit echo is checked in
            // its output; the other two are read back from State.
            Assert.Contains("rule TorvoNex.ArmyLimit = 3", Host.Run("hc_rule TorvoNex.ArmyLimit 3; hc_rule TorvoNex.HeroPrice 2; hc_rule TorvoNex.ItemSharing Mirror"));
            Assert.Equal(3, State.ArmyLimit);
            Assert.Equal(2f, State.PriceMultiplier);
            Assert.True(State.ItemMirror);
            Assert.Matches(@"limit=3 priceMult=2\.00 mirror=True", Host.Run("hc_flow"));
            Assert.Equal("Off", Run.instance.ruleBook.GetRuleChoice(RuleCatalog.FindRuleDef("Misc.AllowDropIn")).localName);
            // Seven is not among the choices of the ArmyLimit rule, so the command is refused.
            Assert.Contains("Unknown choice", Host.Run("hc_rule TorvoNex.ArmyLimit 7"));
        } finally {
            Host.Run("hc_rule TorvoNex.ArmyLimit Config; hc_rule TorvoNex.HeroPrice Config; hc_rule TorvoNex.ItemSharing Config");
        }
        // Once the finally block puts HeroPrice back to Config, the multiplier reads 1 again.
        Assert.Equal(1f, State.PriceMultiplier);
    }

    [Fact]
    public void RecruitSpendsThePriceAndIsRefusedWhenPurseOrLimitForbids() {
        FreshRun();
        bool duplicates = Settings.AllowDuplicates.Value;
        try {
            // Takes the first survivor name that no hero in the army has, so the first hire is not
            // refused as a duplicate.
            string name = StandIn.Game.SurvivorNames.First(n => R.Army.Heroes.All(h => h.Survivor.cachedName != n));
            Host.Run("hc_gold set 0");
            Assert.Contains("recruit failed: Not enough gold", Host.Run("hc_recruit " + name));
            Host.Run("hc_gold set 1000");
            // The price and the army size are read before the hire, so the purse and count checks
            // below compare against them; a price of 40 would leave 960 gold.
            int price = State.NextHeroPrice(), count = R.Army.Count;
            Assert.Contains("recruited " + name, Host.Run("hc_recruit " + name, 0));
            Assert.Equal(count + 1, R.Army.Count);
            Assert.Equal(1000u - (uint)price, State.Gold);
            Assert.True(R.Army.Heroes.Last().Body);
            Assert.Contains($"gold=1000 bought=1", Host.Run("hc_gold set 1000; hc_economy"));
            // Duplicates are still off here, so hiring the same survivor again is refused.
            Assert.Contains("In the army", Host.Run("hc_recruit " + name));
            // Turning duplicates on takes away the duplicate refusal for Commando, so the refusal
            // that follows has to come from the limit of 3.
            Host.Run("hc_rule TorvoNex.ArmyLimit 3; hc_cfg AllowDuplicates true");
            Assert.Contains("Army is full", Host.Run("hc_recruit Commando"));
        } finally {
            // Ending the run keeps the extra hero out of the run the next test gets.
            Host.Run($"hc_cfg AllowDuplicates {duplicates}; hc_rule TorvoNex.ArmyLimit Config; run_end", 3);
        }
    }

    [Fact]
    public void MoveOrderWalksTheHeroesThereInFormation() {
        Host.EnsureRun();
        // Enemies are removed and the heroes made invulnerable, so no fight can interrupt or
        // replace the move orders.
        Host.Run("hc_kill_enemies; hc_invulnerable true", 30);
        try {
            Host.Run("hc_order move 15 0", 2);
            Hero[] heroes = Alive;
            // Each living hero's brain must hold a Move order within 60 frames.
            Assert.True(Host.FramesUntil(() => heroes.All(h => h.Brain.Current != null && h.Brain.Current.Kind == OrderKind.Move), 60));
            Vector3[] spots = heroes.Select(h => h.Brain.Current.Point).ToArray();
            Vector3 mark = heroes[0].Brain.Current.Mark;
            // Each hero gets its own formation spot, and every spot lies within 6 units of the
            // order's mark.
            Assert.Equal(spots.Length, spots.Distinct().Count());
            Assert.All(spots, s => Assert.True(Flat(s, mark) < 6f));
            // Arrival is judged by each brain's Anchor becoming that hero's assigned spot, with up
            // to 1200 frames to walk there.
            Assert.True(Host.FramesUntil(() => heroes.All(h => h.Brain.Anchor == spots[Array.IndexOf(heroes, h)]), 1200), "the heroes did not arrive");
            Assert.All(heroes, h => Assert.True(Flat(h.Body.footPosition, h.Brain.Anchor) < 3f));
            // Each order then has to finish, leaving the brain with no order and in the "idle"
            // state.
            Assert.True(Host.FramesUntil(() => heroes.All(h => h.Brain.Current == null && h.Brain.DebugState == "idle"), 300), "the move orders did not end");
        } finally { Host.Run("hc_invulnerable false"); }
    }

    [Fact]
    public void FallenHeroComesBackForTheRevivePriceAndNotWithoutIt() {
        Host.EnsureRun();
        Hero hero = Alive[0];
        Host.Run("hc_gold set 0");
        Assert.Contains("killed 1 hero", Host.Run($"hc_kill_heroes {hero.Id}", 2));
        Assert.False(hero.IsAlive);
        // With an empty purse the revive must not succeed.
        Assert.DoesNotContain("revive -> ok", Host.Run($"hc_revive {hero.Id}", 2));
        Assert.False(hero.IsAlive);
        Host.Run("hc_gold set 500");
        // The revive price is read before reviving, so the gold left can be checked against it.
        int price = State.RevivePrice();
        Assert.Contains("revive -> ok", Host.Run($"hc_revive {hero.Id}", 2));
        Assert.True(Host.FramesUntil(() => hero.IsAlive && hero.Body, 120));
        Assert.Equal(500u - (uint)price, State.Gold);
        // A revived hero comes back within 15 units of the rally point.
        Assert.True(Flat(hero.Body.footPosition, R.RallyPoint) < 15f);
        Assert.Contains("The hero is alive", Host.Run($"hc_revive {hero.Id}"));
    }

    [Fact]
    public void DroppedItemReachesTheHeroesAsTheSharingModeSays() {
        Host.EnsureRun();
        var sharing = Settings.ItemSharing.Value;
        ItemIndex syringe = ItemCatalog.FindItemIndex("Syringe");
        PickupIndex fed = PickupIndex.none;
        // Records the last pickup announced through HcState.ItemGained; the handler is removed in
        // finally.
        Action<PickupIndex, int> feed = (p, n) => fed = p;
        HcState.ItemGained += feed;
        int Held(Hero h) => h.Master.inventory.GetItemCountPermanent(syringe);
        try {
            Hero[] heroes = R.Army.Heroes.ToArray();
            // Baselines taken before the drop: the Syringes in the loot pool and the total held by
            // all heroes.
            int pool = LootService.Pool.GetItemCountPermanent(syringe), total = heroes.Sum(Held);
            // In split mode the pool gains one Syringe and exactly one hero gains one.
            Assert.Contains("drop granted", Host.Run("hc_sharing split; hc_drop Syringe", 3));
            Assert.Equal(PickupCatalog.FindPickupIndex(syringe), fed);
            Assert.Equal(pool + 1, LootService.Pool.GetItemCountPermanent(syringe));
            Assert.Equal(total + 1, heroes.Sum(Held));

            int[] before = heroes.Select(Held).ToArray();
            // In mirror mode every hero gains one Syringe.
            Host.Run("hc_sharing mirror; hc_drop Syringe", 3);
            Assert.Equal(before.Select(n => n + 1), heroes.Select(Held));
            Assert.Contains($"Syringex{Held(heroes[0])}", Host.Run("hc_inventory"));
        } finally {
            HcState.ItemGained -= feed;
            // The saved sharing mode is sent back in lower case, the form the hc_sharing commands
            // above use.
            Host.Run("hc_sharing " + sharing.ToString().ToLowerInvariant());
        }
    }

    [Fact]
    public void NextStageBringsTheArmyOntoItAndSelectsIt() {
        Host.EnsureRun();
        string before = Stage.instance.sceneDef.cachedName;
        int cleared = Run.instance.stageClearCount;
        Assert.Contains("advancing to", Host.Run("hc_next_stage", 2));
        // Waits until the stage's scene has changed and heroes are standing on it, then gives it
        // 30 frames to settle.
        Assert.True(Host.FramesUntil(() => Stage.instance && Stage.instance.sceneDef.cachedName != before && Alive.Length > 0, 300));
        Host.Frames(30);
        Assert.Equal(cleared + 1, Run.instance.stageClearCount);
        Assert.All(Alive, h => Assert.True(Flat(h.Body.footPosition, StandIn.Game.PlayerSpawnPosition) < 15f, h + " at " + h.Body.footPosition));
        Assert.True(Flat(R.RallyPoint, StandIn.Game.PlayerSpawnPosition) < 10f);
        // After the stage change every living hero is selected.
        Assert.Equal(Alive.Length, Client.ClientRoot.Instance.Selection.Count);
    }

    [Fact]
    public void FallenArmyIsRevivedWithGoldAndTheRunIsLostWithout() {
        Host.EnsureRun();
        Host.Run("hc_gold set 1000; hc_kill_heroes", 2);
        Assert.Equal(0, R.Army.AliveCount);
        // With 1000 gold, a fallen army is revived by itself within 1200 frames.
        Assert.True(Host.FramesUntil(() => R.Army.AliveCount > 0, 1200), "no automatic revive");
        Assert.Contains("was revived automatically", Host.Printed);

        // Spawns one monster, so a hero can be credited with a kill.
        Host.Run($"hc_spawn_at 1 {StandIn.Game.MonsterCard.prefab.name} 8 0", 1);
        // A hero's killing blow through the game's damage path.
        var victim = TeamComponent.GetTeamMembers(TeamIndex.Monster).Last().body;
        // The damage names a hero as the attacker, so the kill and the 100000 damage go into the
        // run's stats.
        victim.healthComponent.TakeDamage(new DamageInfo { damage = 100000f, attacker = Alive[0].Body.gameObject, position = victim.corePosition });
        // With no gold, a fallen army gets a defeat countdown and cannot be revived.
        Host.Run("hc_gold set 0; hc_kill_heroes", 2);
        Assert.True(Host.FramesUntil(() => State.DefeatSeconds > 0f, 900), "no defeat countdown");
        Assert.Matches(@"defeatIn=[0-9.]+s canRevive=False", Host.Run("hc_flow"));
        Assert.True(Host.FramesUntil(() => Run.instance == null || Run.instance.isGameOverServer, 900), "the run was not lost");
        // The report of the lost run must count the deaths, the kill and the big blow from earlier
        // in this test.
        var sheet = StandIn.Game.LastRunReport.players.First().statSheet;
        Assert.True(sheet.GetStatValueULong(RoR2.Stats.StatDef.totalDeaths) >= 3);
        Assert.True(sheet.GetStatValueULong(RoR2.Stats.StatDef.totalKills) >= 1);
        Assert.True(sheet.GetStatValueULong(RoR2.Stats.StatDef.highestDamageDealt) >= 100000);
        Assert.True(Host.FramesUntil(() => !Run.instance, 900), "the game over did not end the run");
    }
}
