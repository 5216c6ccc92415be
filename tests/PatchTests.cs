/*
 * Checks that the mode's game patches make the base game treat the army as its players: teleporter
 * actions and the holdout zone, monster hunting and director targets, friendly fire, the pause
 * key, gold routed to the shared purse, loot routed to the shared pool, removal of paid
 * interactables, the mod's language tokens and its options listing. Each test starts with
 * Host.EnsureRun and drives the game through console commands and direct game calls, restoring
 * changed settings in finally blocks. NextStage advances a stage and waits for the new one to have
 * living heroes and pass its opening rally; Pool reads the item total that hc_pool prints.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using TorvoNex.Army;
using TorvoNex.Mode;
using TorvoNex.Mode.RunPatches;
using TorvoNex.Orders;
using TorvoNex.UI;
using UnityEngine;
using Xunit;

namespace TorvoNex.Tests;

/// <summary>The mode's Harmony patches of the game (issue 5; jobs 10–12, 20, 41, 43, 48's options and language).</summary>
public class PatchTests {
    static TorvoNexRun R => TorvoNexRun.Instance;
    /// <summary>
    /// If hc_pool prints no "total items=" the group is empty and int.Parse throws, failing the
    /// test at that point.
    /// </summary>
    static int Pool() => int.Parse(Regex.Match(Host.Run("hc_pool"), @"total items=(\d+)").Groups[1].Value);

    static void NextStage() {
        Stage stage = Stage.instance;
        Host.Run("hc_next_stage", 2);
        // Compares with the stage held before, so waiting ends only once a different Stage exists
        // with a hero alive, or after 600 frames.
        Assert.True(Host.FramesUntil(() => Stage.instance && Stage.instance != stage && R.Army.AliveCount > 0, 600), "no next stage");
        Host.Frames(60); // past the stage start's rally, which clears the orders

    }

    [Fact]
    public void TeleporterActionsSendAHeroAndTheZoneChargesForTheHeroesInside() {
        Host.EnsureRun(); // a fresh stage: the army at its start, away from the teleporter
        Host.Frames(60); // the stage start's rally has cleared the orders
        Host.Run("hc_kill_enemies; hc_invulnerable true", 2);
        try {
            TeleporterInteraction tp = TeleporterInteraction.instance;
            // Looks at each hero's queued orders plus its current one, skipping a null current
            // order, for an Interact order aimed at the teleporter.
            bool Sent() => R.Army.Heroes.Any(h => h.Brain.Queue.Append(h.Brain.Current).Any(o => o != null && o.Kind == OrderKind.Interact && o.Target == tp.gameObject));
            Host.Run("hc_click_ui Order_TORVONEX_CMD_TELEPORTER", 3); // the command card
            Assert.True(Sent(), "the command card sent nobody");
            // Clearing the orders makes the next check see only what the objectives click sends.
            Host.Run("hc_order stop", 3);
            Host.Run("hc_click_ui ClassicRunInfoHudPanel(Clone)", 3); // the objectives
            Assert.True(Sent(), "the objectives click sent nobody");
            // The warp puts the army at the teleporter for the key H check.
            Host.Run("hc_order stop; hc_warp tp", 3);
            Host.Run("hc_key H", 3);
            // Heroes already beside it may activate the teleporter within these frames, which
            // counts as well as a queued order.
            Assert.True(Sent() || tp.activationState != TeleporterInteraction.ActivationState.Idle, "key H sent nobody");
            Assert.True(Host.FramesUntil(() => tp.activationState == TeleporterInteraction.ActivationState.Charging, 900), "no hero activated the teleporter");
            HoldoutZoneController zone = tp.holdoutZoneController;
            Assert.True(Host.FramesUntil(() => zone.charge > 0.01f, 300), "the zone does not charge for the heroes");
            // The mod's count of heroes inside must match the game's own patched count; the game
            // call takes the squared radius.
            ArmyObjectives.InZone(zone, out int inside, out _);
            Assert.True(inside > 0);
            Assert.Equal(inside, HoldoutZoneController.CountPlayersInRadius(zone, zone.transform.position, zone.currentRadius * zone.currentRadius, TeamIndex.Player));
            // The game's living player count equals the living heroes.
            Assert.Equal(R.Army.AliveCount, HoldoutZoneController.CountLivingPlayers(TeamIndex.Player));
            Assert.Contains("teleporter=Charging", Host.Run("hc_flow"));
            Host.Run("hc_tp_charge", 2);
            Assert.True(Host.FramesUntil(() => R.State.Teleporter == HcState.TeleState.Charged, 120));
            Assert.Contains("teleporter=Charged charge=1.00", Host.Run("hc_flow"));
        } finally {
            // The charged teleporter is ended with the run and a fresh run started, so later tests
            // find an idle stage.
            Host.Run("hc_invulnerable false; run_end", 5);
            Host.EnsureRun();
            Host.Frames(60);
        }
    }

    [Fact]
    public void MonstersHuntTheArmyFromAfarAndTheDirectorSpawnsAtAHero() {
        Host.EnsureRun();
        Host.Run("hc_kill_enemies; hc_invulnerable true; hc_order hold", 2);
        try {
            // With hunting off and the two Lemurians 150 units away, neither hunts the army.
            Host.Run("hc_cfg hunt false; hc_spawn 2 LemurianMaster 150", 90);
            Assert.Contains("enemies=2 hunting=0 ", Host.Run("hc_hunt")); // too far to see the army
            int before = EnemyHunt.Acquired;
            Host.Run("hc_cfg hunt true", 90);
            Assert.Contains("enemies=2 hunting=2 ", Host.Run("hc_hunt"));
            // Turning hunting on makes both acquire the army, raising the counter by exactly two.
            Assert.Equal(before + 2, EnemyHunt.Acquired);

            CombatDirector director = CombatDirector.instancesList[0];
            // Asking the director for a player target must yield a hero's body, since the
            // commander has none.
            director.PickPlayerAsSpawnTarget();
            Assert.Contains(R.Army.Heroes, h => h.Body && h.Body.gameObject == director.currentSpawnTarget);

            int players = PlayerCharacterMasterController.instances.Count;
            // Player controllers plus each extra hero weighted by ThreatPerExtraHero, rounded;
            // e.g. one controller, three heroes and a weight of 0.5 give 1 + round(1.0) = 2.
            Assert.Equal(players + Mathf.RoundToInt((R.Army.Count - players) * LobbyRules.ThreatPerExtraHero), Run.instance.participatingPlayerCount);
            float difficulty = Run.instance.difficultyCoefficient;
            // Duplicates are allowed so three Commandos can be recruited, bringing the army to 5.
            Host.Run("hc_cfg AllowDuplicates true; hc_gold 9000; hc_recruit Commando; hc_recruit Commando; hc_recruit Commando", 2);
            Assert.Equal(5, R.Army.Count);
            // The larger army must push the difficulty coefficient up by more than 0.5.
            Assert.True(Run.instance.difficultyCoefficient > difficulty + 0.5f, difficulty + " -> " + Run.instance.difficultyCoefficient);
        } finally { Host.Run("hc_cfg AllowDuplicates false; hc_cfg hunt true; hc_kill_enemies; hc_invulnerable false; hc_order stop", 2); }
    }

    [Fact]
    public void CommanderHasNoBodyLivingPlayersAreTheLivingHeroesAndHeroesCannotHurtEachOther() {
        Host.EnsureRun();
        uint gold = Economy.Gold;
        // A second hero is needed for the fallen one below.
        if (R.Army.Count < 2) Host.Run("hc_gold 5000; hc_recruit Engi", 30);
        Host.Run("hc_gold 5000; hc_revive", 60);
        // The commander's master has no body in this mode.
        Assert.False(PlayerCharacterMasterController.instances[0].master.GetBody());
        Assert.Null(PlatformActivityManager.currentActivity);
        // Printed holds the whole session's output, so no test may have logged this line.
        Assert.DoesNotContain("no activity for game mode", Host.Printed);

        int blocked = NoFriendlyFire.Blocked;
        string hit = Host.Run("hc_ff hit");
        // The backreference requires the health after the hit to equal the health before it.
        Assert.Matches(@"health (\d+) -> \1\n", hit);
        Assert.Contains($"blocked={blocked + 1}", hit);
        Host.Run("hc_spawn 1", 2); // a hero's hit on an enemy goes through
        HealthComponent enemy = TeamComponent.GetTeamMembers(TeamIndex.Monster)[0].body.healthComponent;
        float health = enemy.health;
        enemy.TakeDamage(new DamageInfo { attacker = R.Army.Heroes[0].Body.gameObject, damage = 10f, position = enemy.transform.position });
        Assert.True(enemy.health < health);
        // A hit on an enemy is not counted as blocked; the counter stays at the one blocked
        // friendly hit.
        Assert.Equal(blocked + 1, NoFriendlyFire.Blocked);

        Hero fallen = R.Army.Heroes[1];
        try {
            Host.Run("hc_kill_enemies; hc_kill_heroes " + fallen.Id, 3);
            Assert.Contains($" alive={R.Army.AliveCount}/{R.Army.Count} ", Host.Run("hc_flow"));
            // With one hero dead the game's living player count follows the army, one below its
            // size.
            Assert.Equal(R.Army.AliveCount, Run.instance.livingPlayerCount);
            Assert.Equal(R.Army.Count - 1, Run.instance.livingPlayerCount);
        } finally { Host.Run($"hc_gold 5000; hc_revive {fallen.Id}; hc_gold set {gold}", 60); }
    }

    [Fact]
    public void EscClosesTheModsPanelsBeforeThePauseMenu() {
        Host.EnsureRun();
        try {
            Host.Run("hc_key F1", 2);
            Assert.Contains("help=True", Host.Run("hc_ping"));
            // While the help panel is open, pause only closes it and does not pause.
            Host.Run("pause", 2); // what the game's Esc key submits
            Assert.Contains("paused=False | ui: mode=None help=False", Host.Run("hc_ping"));
            Host.Run("pause", 2); // nothing of the mode's is open: the game pauses
            Assert.True(PauseManager.isPaused && PauseManager.PauseScreenIsOpen());
            // A third pause closes the pause screen again.
            Host.Run("pause", 2);
            Assert.False(PauseManager.isPaused);
            Host.Run("hc_key B", 2);
            Assert.Contains("barracks=True", Host.Run("hc_ping"));
            Host.Run("hc_key Escape", 2); // the mode's own Esc
            // The mode's Escape closes the barracks the same way, leaving nothing open.
            Assert.Contains("paused=False | ui: mode=None help=False barracks=False", Host.Run("hc_ping"));
        } finally { if (PauseManager.isPaused) Host.Run("pause", 2); }
    }

    [Fact]
    public void GoldFromKillsCommandsAndHeroesGoesToThePurseWhereItWasEarned() {
        Host.EnsureRun();
        Host.Run("hc_kill_enemies; hc_invulnerable true", 2);
        var earned = new List<(uint gold, Vector3? at)>();
        // Records each gain with where it happened, null when it has no place.
        void Note(uint gold, Vector3? at) => earned.Add((gold, at));
        Economy.OnGoldGained += Note;
        try {
            uint purse = Economy.Gold;
            Assert.Contains($"gold is now {purse + 50}", Host.Run("hc_gold 50"));
            Host.Run("hc_spawn 3", 2);
            List<Vector3> victims = TeamComponent.GetTeamMembers(TeamIndex.Monster).Select(t => t.body.corePosition).ToList();
            earned.Clear();
            purse = Economy.Gold;
            Host.Run("hc_kill_enemies", 2);
            Assert.Equal(3, earned.Count);
            // Each of the three kill gains is placed at a victim's core position, one gain per
            // kill.
            Assert.All(earned, e => Assert.Contains(e.at.Value, victims));
            uint kills = (uint)earned.Sum(e => e.gold);
            Assert.True(kills > 0);
            Assert.Equal(purse + kills, Economy.Gold);

            CharacterMaster master = R.Army.Heroes[0].Master;
            uint own = master.money;
            // Money given to a hero's master goes to the shared purse instead.
            master.GiveMoney(25); // a barrel pays the hero who opened it
            Assert.Equal(purse + kills + 25, Economy.Gold);
            // The hero's own money does not change.
            Assert.Equal(own, master.money);
            // Income covers at least the kills plus the 50 from hc_gold and the 25 from the
            // barrel, hence kills + 75.
            Assert.True(float.Parse(Regex.Match(Host.Run("hc_economy"), @"income/min=(\d+)").Groups[1].Value) >= kills + 75);

            // Spending more than the purse holds fails and leaves it unchanged.
            Assert.False(Economy.TrySpend(Economy.Gold + 1));
            Assert.True(Economy.TrySpend(25));
            Assert.Equal(purse + kills, Economy.Gold);
        } finally {
            Economy.OnGoldGained -= Note;
            Host.Run("hc_invulnerable false");
        }
    }

    [Fact]
    public void LootReachesThePoolFromCommandsKillsLandedAndLostDroplets() {
        Host.EnsureRun();
        bool drops = Settings.ItemDropsEnabled.Value;
        float factor = Settings.ItemDropMultiplier.Value;
        bool chests = Settings.AutoOpenChests.Value;
        // Auto-opened chests would add items to the pool while the counts below are checked.
        Host.Run("hc_kill_enemies; hc_invulnerable true; hc_order stop; hc_cfg autochests false", 2); // no chest opened meanwhile
        try {
            // Droplets still in flight from earlier would land later and spoil the pool counts.
            Assert.True(Host.FramesUntil(() => InstanceTracker.GetInstancesList<PickupDropletController>().Count == 0, 900));
            int pool = Pool();
            Assert.Contains("drop granted", Host.Run("hc_drop Syringe"));
            Assert.Contains("dropped 2 random items", Host.Run("hc_drop_random 2"));
            // One granted Syringe plus two random drops raise the pool by 3.
            Assert.Equal(pool += 3, Pool());
            Assert.Contains($"poolItems={pool} ", Host.Run("hc_loot"));

            Settings.ItemDropsEnabled.Value = false;
            Host.Run("hc_spawn 2; hc_kill_enemies", 2);
            // With drops off, two kills add nothing to the pool.
            Assert.Equal(pool, Pool());
            Settings.ItemDropsEnabled.Value = true;
            Settings.ItemDropMultiplier.Value = 10f; // every kill drops
            Host.Run("hc_spawn 2; hc_kill_enemies", 2);
            Assert.Equal(pool += 2, Pool());
            Settings.ItemDropsEnabled.Value = false; // the heroes' own kills meanwhile drop nothing

            // droplets (a boss item, which no chest gives): landed, and still in flight when the stage ends
            ItemIndex knurl = ItemCatalog.FindItemIndex("Knurl");
            int Knurls() => LootService.Pool.GetItemCountPermanent(knurl);
            // Launched 3 units above the first hero with an upward speed of 80, so it spends time
            // in flight.
            void Launch() => PickupDropletController.CreatePickupDroplet(PickupCatalog.FindPickupIndex(knurl), R.Army.Heroes[0].Body.corePosition + Vector3.up * 3f, new Vector3(0f, 80f, 0f));
            int knurls = Knurls();
            Launch();
            Assert.True(Host.FramesUntil(() => InstanceTracker.GetInstancesList<PickupDropletController>().Count == 0, 900), "the droplet did not land");
            Host.Frames(2);
            // The landed droplet goes into the pool; no pickup is left lying on the ground.
            Assert.Empty(Object.FindObjectsOfType<GenericPickupController>());
            Assert.Equal(knurls + 1, Knurls());
            Launch();
            // This droplet is still in flight when the stage ends, yet it also reaches the pool.
            NextStage();
            Assert.Equal(knurls + 2, Knurls());
        } finally {
            Settings.ItemDropsEnabled.Value = drops;
            Settings.ItemDropMultiplier.Value = factor;
            Host.Run($"hc_invulnerable false; hc_cfg autochests {chests}");
        }
    }

    [Fact]
    public void WithoutPaidInteractablesTheNextStageHasOnlyTheKeptOnes() {
        Host.EnsureRun();
        string kept = Settings.KeepInteractables.Value;
        try {
            Settings.RemovePaidInteractables.Value = true;
            // An empty keep list must leave the next stage with no paid interactables at all.
            Settings.KeepInteractables.Value = "";
            NextStage();
            Assert.Contains("TorvoNex interactables: (none)", Host.Run("hc_interactables"));
            // Keeping Chest1 leaves only Chest1 entries on the following stage.
            Settings.KeepInteractables.Value = "Chest1";
            NextStage();
            Assert.Matches(@"TorvoNex interactables: Chest1x\d+\n", Host.Run("hc_interactables"));
        } finally {
            Settings.RemovePaidInteractables.Value = false;
            Settings.KeepInteractables.Value = kept;
        }
    }

    [Fact]
    public void TheGamesLanguageReadsTheModsTokensAndTheHudFollowsIt() {
        Host.EnsureRun();
        string token = GameModeCatalog.FindGameModePrefabComponent(TorvoNexRun.PrefabName).nameToken;
        Assert.Equal("TorvoNex", Language.GetString(token));
        Assert.Equal("Syringe", Language.GetString("ITEM_SYRINGE_NAME")); // the game's own stay its own
        // With no gold, the hire button's line reads hire or army full.
        Host.Run("hc_gold set 0", 5);
        Assert.Matches("text='(hire|army full)", Host.Run("hc_dump_ui live:TorvoNex.HUD", 0));
        try {
            // Switching the game's language must switch the mod's name token and the HUD text.
            Language.SetCurrentLanguage("ru");
            Assert.Equal("Верховное командование", Language.GetString(token));
            Host.Run("hc_gold set 100000", 5); // the purse writes its line anew
            string ui = Host.Run("hc_dump_ui live:TorvoNex.HUD", 0);
            Assert.Matches("text='(найм|армия полна)", ui);
            Assert.DoesNotMatch("text='(hire|army full)", ui);
        } finally {
            // English and zero gold are restored so later tests see the English HUD.
            Language.SetCurrentLanguage("en");
            Host.Run("hc_gold set 0", 5);
        }
    }

    [Fact]
    public void RiskOfOptionsListsTheSettings() {
        Host.Boot();
        List<BaseOption> options = ModSettingsManager.OptionsOf(Plugin.Guid).ToList();
        // One option per config key except ConfigVersion, hence the count minus one.
        Assert.Equal(Plugin.Instance.Config.Keys.Count - 1, options.Count); // all but ConfigVersion
        Assert.DoesNotContain(options, o => o.GetConfigEntry() == Settings.ConfigVersion);
        var gold = Assert.IsType<SliderOption>(options.Single(o => o.GetConfigEntry() == Settings.GoldMultiplier));
        // The gold multiplier is a slider running from 0.1 to 10.
        Assert.Equal((0.1f, 10f), (gold.Config.min, gold.Config.max));
        // Item sharing appears as a choice and item drops as a checkbox.
        Assert.IsType<ChoiceOption>(options.Single(o => o.GetConfigEntry() == Settings.ItemSharing));
        Assert.IsType<CheckBoxOption>(options.Single(o => o.GetConfigEntry() == Settings.ItemDropsEnabled));
    }
}
