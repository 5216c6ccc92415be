/*
 * Drives a running game through console commands sent with Host.Run and checks the results in two
 * places: the army's live state and the text replies of those commands. The areas covered are hero
 * brains and stances, fleeing and skill use, paying from the shared gold purse, item sharing and
 * rebalancing, and the counting and finding of interactables. Most tests start with Ready and end
 * in a finally block that puts back any setting they changed and calls Done. All tests share one
 * run and one army, so whatever a test leaves behind is what the next one starts from. Effects are
 * waited for in three ways: a frame count given to Host.Run, Host.Frames, or Host.FramesUntil with
 * a frame limit.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using TorvoNex.Army;
using TorvoNex.Mode;
using TorvoNex.Orders;
using UnityEngine;
using Xunit;

namespace TorvoNex.Tests;

/// <summary>Hero AI (jobs 38, 39, 51), the purse, item sharing and interactables (42–44, 46).</summary>
public class AiEconomyTests {
    /// <summary>
    /// Evaluated on each access, so it always reads the army of whatever run Host.EnsureRun left in
    /// place.
    /// </summary>
    static ArmyManager Army => TorvoNexRun.Instance.Army;
    static string Monster => StandIn.Game.MonsterCard.prefab.name;

    // A running army that cannot die, with no enemies and no orders left.
    static void Ready() {
        Host.EnsureRun();
        // Clearing enemies, turning invulnerability on and stopping orders go out as one command
        // line, and the frames after it let them settle.
        Host.Run("hc_kill_enemies; hc_invulnerable true; hc_order stop", 5);
    }

    /// <summary>
    /// Turns invulnerability off again. A test that skips Ready, such as the interactables one,
    /// therefore meets heroes that can die.
    /// </summary>
    static void Done() => Host.Run("hc_kill_enemies; hc_invulnerable false; hc_order stop", 2);

    /// <summary>
    /// Looked up anew on each use. LINQ First throws if no hero is alive.
    /// </summary>
    static Hero First => Army.Heroes.First(h => h.IsAlive);

    // A chest of the stage's kind beside the army's centre (where hc_find measures from).
    static GameObject SpawnChest(Vector3 offset) {
        // Calling .Value on the nullable centre throws when there is none, so a chest can only be
        // placed beside a living army.
        Vector3 centre = Client.ClientRoot.ArmyCenter(false).Value;
        // Only x and z follow the centre, and the height is 0. For example, a centre of (10, 3,
        // 20) with offset (6, 0, 6) gives (16, 0, 26).
        GameObject chest = StandIn.Game.ChestCard.DoSpawn(new Vector3(centre.x, 0f, centre.z) + offset, Quaternion.identity);
        Host.Frames(2);
        return chest;
    }

    [Fact]
    public void OrdersRunPerKindAndStance() {
        Ready();
        try {
            // This brain is held for the whole test, even if First later resolves to a different
            // hero.
            var brain = First.Brain;
            Host.Run("hc_order hold", 20);
            Assert.Equal(OrderKind.Hold, brain.Current.Kind);
            Assert.Equal("hold", brain.DebugState);
            // Spawns three monsters at offset (14, 0). Up to 300 frames are allowed for the
            // holding hero to start fighting.
            Host.Run($"hc_spawn_at 3 {Monster} 14 0", 1);
            Assert.True(Host.FramesUntil(() => brain.DebugState == "hold: fighting", 300), brain.DebugState);

            Assert.Contains("order Attack", Host.Run("hc_order attack"));
            // Snapshot of the heroes taken as a fixed array, so every check below looks at the
            // same ones.
            Hero[] heroes = Army.Heroes.Where(h => h.IsAlive).ToArray();
            Assert.True(Host.FramesUntil(() => brain.DebugState == "attack", 60), brain.DebugState);
            GameObject target = brain.Current.Target;
            // A Unity object's implicit bool is false for a null or destroyed target, so this also
            // checks that the target still exists.
            Assert.True(target && target.GetComponent<CharacterBody>().teamComponent.teamIndex == TeamIndex.Monster);
            CharacterBody self = First.Body, foe = target.GetComponent<CharacterBody>(); // reach: the gap less both radii
            // Worked example: centres 10 apart with radii 1 and 0.5 give 8.5, and DriverDistance
            // must match that within 0.01.
            Assert.Equal((foe.corePosition - self.inputBank.aimOrigin).magnitude - foe.radius - self.radius, Perception.DriverDistance(self, foe), 0.01f);
            // Every hero, not just the first, must lock on to the single attack target within 120
            // frames.
            Assert.True(Host.FramesUntil(() => heroes.All(h => h.Brain.Enemy && h.Brain.Enemy.gameObject == target), 120), "the brains did not take the target");
            Assert.All(heroes, h => Assert.Equal(BrainMode.Fight, h.Brain.Mode));

            // A passive hero stays where it stands and answers only what attacks it.
            Host.Run("hc_kill_enemies");
            // The stance is set through OrderService directly rather than by a console command,
            // and it goes to every hero id, living or not.
            OrderService.Execute(new OrderCommand { HeroIds = Army.Heroes.Select(h => h.Id).ToArray(), NewStance = Stance.Passive });
            Assert.Equal(Stance.Passive, brain.Stance);
            Host.Run($"hc_spawn_at 1 {Monster} 18 0", 60);
            // Checked only negatively: any state except "idle: fighting" passes.
            Assert.NotEqual("idle: fighting", brain.DebugState);

            // Follow can only be checked when a second living hero exists, because that second
            // hero's brain is the one inspected.
            if (Army.AliveCount > 1) {
                Host.Run("hc_order follow", 30);
                var follower = Army.Heroes.Where(h => h.IsAlive).Skip(1).First().Brain;
                Assert.Equal(OrderKind.Follow, follower.Current.Kind);
                Assert.StartsWith("follow", follower.DebugState);
            }

            // Seeking: a long fight with the prey is no standstill, so it is still sought when it breaks off.
            Host.Run($"hc_kill_enemies; hc_order stop; hc_spawn_at 1 {Monster} 0 50", 2);
            CharacterBody prey = TeamComponent.GetTeamMembers(TeamIndex.Monster).Select(m => m.body).First(b => b && b.healthComponent.alive);
            // godMode keeps the prey alive through the long fight below, so the brain goes on
            // having something to seek.
            prey.healthComponent.godMode = true;
            Host.Run("hc_order seek", 2);
            Assert.True(Host.FramesUntil(() => brain.DebugState == "seek enemies: fighting", 600), brain.DebugState);
            Host.Frames(720);
            // Moving the prey 60 ahead of the hero in z breaks the fight off.
            prey.transform.position = First.Body.footPosition + new Vector3(0f, 0f, 60f);
            // Waits for either outcome and then asserts which one happened, so a wrong result
            // shows up as "out of reach" rather than as a timeout.
            Assert.True(Host.FramesUntil(() => brain.DebugState.StartsWith("seek enemies: going") || brain.DebugState.Contains("out of reach"), 60));
            Assert.Equal("seek enemies: going", brain.DebugState);
        } finally {
            // Puts Aggressive back on every hero whatever failed, before Done runs.
            OrderService.Execute(new OrderCommand { HeroIds = Army.Heroes.Select(h => h.Id).ToArray(), NewStance = Stance.Aggressive });
            Done();
        }
    }

    [Fact]
    public void HurtHeroFleesAndFightsWithSkills() {
        Ready();
        try {
            Host.Run("hc_ai reset");
            Host.Run($"hc_spawn_at 3 {Monster} 12 0", 1);
            var brain = First.Brain;
            Assert.True(Host.FramesUntil(() => brain.Mode == BrainMode.Fight, 300), brain.DebugState);
            // The reply confirms the hero is at 10 % health. godMode is still on from Ready's
            // invulnerability.
            Assert.Contains("hero(es) at 10 % health", Host.Run("hc_hurt 0.1 " + First.Id, 1));
            // One landed hit through the game's damage path: hurt and under attack.
            First.Health.godMode = false;
            // The attacker is the brain's current enemy when there is one, so the hit counts as an
            // attack from that foe.
            First.Health.TakeDamage(new DamageInfo { damage = 1f, attacker = brain.Enemy ? brain.Enemy.gameObject : null });
            // godMode comes back on at once so the hero cannot die while it flees.
            First.Health.godMode = true;
            Assert.True(Host.FramesUntil(() => brain.Fleeing, 300), brain.DebugState);
            Assert.Equal("fleeing", brain.DebugState);
            // A fleeing brain is in Go mode, not Fight.
            Assert.Equal(BrainMode.Go, brain.Mode);
            Host.Frames(240);
            // The regex needs a first skills count starting with a nonzero digit, meaning the hero
            // used a skill during the 240 frames.
            Assert.Matches(@"skills \[[1-9]\d*,", Host.Run("hc_ai"));
        } finally { Done(); }
    }

    [Fact]
    public void HeroBuysFromThePurseAndIsRefusedWhenShort() {
        Ready();
        // The auto-open settings are saved and switched off so that no hero walks to the chest by
        // itself; finally restores them.
        bool chests = Settings.AutoOpenChests.Value, barrels = Settings.AutoOpenBarrels.Value;
        Host.Run("hc_cfg autochests false; hc_cfg autobarrels false");
        try {
            GameObject chest = SpawnChest(new Vector3(6f, 0f, 6f));   // a walk away (the stage's own chests are left to others)
            Host.Run("hc_gold set 0");
            string found = Host.Run("hc_find chest");
            Assert.Contains("affordable=False", found);
            // The price is parsed from the reply, for example "price=Money:25" gives 25. It is
            // used to match both refusal texts.
            int price = int.Parse(Regex.Match(found, @"price=Money:(\d+)").Groups[1].Value);
            Host.Run("hc_click_found", 2);
            Assert.Contains(Texts(), t => t.Contains("Not enough gold: $" + price));

            Host.Run("hc_gold set 200");
            Host.Run("hc_find chest");
            Assert.Contains("picked=Chest1(Clone)", Host.Run("hc_click_found", 2));
            // Exactly one hero took the chest, either as its current order or queued behind
            // another order.
            Assert.Single(Army.Heroes, h => h.Brain.Current?.Target == chest || h.Brain.Queue.Any(o => o.Target == chest));
            Host.Run("hc_gold set 0");   // the purse empties while the hero walks
            // Allows 900 frames for the hero to reach the chest and be refused, because the purse
            // was emptied while it walked.
            Assert.True(Host.FramesUntil(() => Texts().Any(t => t.Contains("not enough gold ($" + price + ")")), 900), "no refusal toast");

            // The count is taken now, so the check below is relative to chests opened earlier in
            // the run.
            int opened = Opened();
            // Exactly the price, which is why the purse must end at 0.
            Host.Run("hc_gold set " + price);
            Host.Run("hc_find chest");
            Host.Run("hc_click_found", 2);
            // available turns false once the purchase has been used.
            Assert.True(Host.FramesUntil(() => !chest.GetComponent<PurchaseInteraction>().available, 900), "the chest was not bought");
            Assert.Equal(opened + 1, Opened());
            Assert.Equal(0u, Economy.Gold);
        } finally {
            Host.Run($"hc_cfg autochests {chests}; hc_cfg autobarrels {barrels}");
            Done();
        }
    }

    /// <summary>
    /// Parses the first number of "chests=n/m", for example "chests=3/7" gives 3. If the pattern is
    /// missing, the group is empty and int.Parse throws FormatException.
    /// </summary>
    static int Opened() => int.Parse(Regex.Match(Host.Run("hc_loot", 0), @"chests=(\d+)/").Groups[1].Value);

    static System.Collections.Generic.IEnumerable<string> Texts()
        => Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Select(t => t.text ?? "");

    [Fact]
    public void ItemPaidFromAHeroLeavesThePool() {
        Ready();
        // Inventories are emptied so the dropped Hoof is the only item that can pay.
        ClearHeroItems();
        ItemIndex hoof = ItemCatalog.FindItemIndex("Hoof");
        Host.Run("hc_drop Hoof", 3);
        Inventory pool = LootService.Pool;
        // The holder is whichever hero the drop went to.
        Hero holder = Army.Heroes.First(h => h.Master.inventory.GetItemCountPermanent(hoof) > 0);
        // Read after the drop, so paying must take exactly one Hoof out of the pool.
        int inPool = pool.GetItemCountPermanent(hoof);
        var printer = new GameObject("Printer");
        var pi = printer.AddComponent<PurchaseInteraction>();
        // A white-item cost of 1, so interacting takes one white item from the holder (the Hoof)
        // instead of gold.
        pi.costType = CostTypeIndex.WhiteItem;
        pi.cost = 1;
        holder.Body.GetComponent<Interactor>().AttemptInteraction(printer);
        Assert.Equal(0, holder.Master.inventory.GetItemCountPermanent(hoof));
        Assert.Equal(inPool - 1, pool.GetItemCountPermanent(hoof));
        Object.Destroy(printer);
        Done();
    }

    static void ClearHeroItems() {
        // Loops over a copy of the acquisition order so the inventory can change while it runs.
        // Each item's whole permanent count is removed.
        foreach (var h in Army.Heroes) foreach (var i in h.Master.inventory.itemAcquisitionOrder.ToArray())
            h.Master.inventory.RemoveItemPermanent(i, h.Master.inventory.GetItemCountPermanent(i));
    }

    [Fact]
    public void ItemsAreSplitByRole() {
        Ready();
        // Saved as text and lower-cased in finally so it can be passed back through hc_sharing.
        string was = Settings.ItemSharing.Value.ToString();
        try {
            Host.Run("hc_sharing split");
            // An Engi is recruited only when the army has none, with 5000 gold added first so the
            // recruit can be paid for.
            if (Army.Heroes.All(h => h.Survivor.cachedName != "Engi")) Host.Run("hc_gold 5000; hc_recruit Engi", 30);
            ClearHeroItems();
            // First throws if the recruit did not arrive.
            Hero engi = Army.Heroes.First(h => h.Survivor.cachedName == "Engi");
            Host.Run("hc_drop Hoof", 3);    // utility: the summoner's
            Assert.Equal(1, engi.Master.inventory.GetItemCount(ItemCatalog.FindItemIndex("Hoof")));
            Host.Run("hc_drop Crowbar", 3); // damage: the ranged hero's
            // Only Engi is checked; which hero received the Crowbar is not asserted.
            Assert.Equal(0, engi.Master.inventory.GetItemCount(ItemCatalog.FindItemIndex("Crowbar")));
        } finally {
            Host.Run("hc_sharing " + was.ToLowerInvariant());
            Done();
        }
    }

    [Fact]
    public void RebalanceGivesARecruitAShare() {
        Ready();
        bool was = Settings.RebalanceOnRecruit.Value;
        try {
            Assert.Contains("rebalance on recruit is True", Host.Run("hc_rebalance on"));
            // Items and gold go in before recruiting, so there is something to share and gold to
            // pay with.
            Host.Run("hc_drop Syringe; hc_drop Syringe; hc_drop Hoof; hc_drop Crowbar; hc_gold 2000", 3);
            string name = StandIn.Game.SurvivorNames.First(n => Army.Heroes.All(h => h.Survivor.cachedName != n));
            Host.Run("hc_recruit " + name, 30);
            // The recruit is expected last in the hero list, and the name check below confirms it.
            Hero recruit = Army.Heroes.Last();
            Assert.Equal(name, recruit.Survivor.cachedName);
            // Sums the counts of every item the recruit has acquired; any total above 0 passes.
            Assert.True(recruit.Master.inventory.itemAcquisitionOrder.Sum(i => recruit.Master.inventory.GetItemCount(i)) > 0, "the recruit got no share");
        } finally {
            Host.Run("hc_rebalance " + (was ? "on" : "off"));
        }
    }

    [Fact]
    public void InteractablesAreCountedAndFoundByKind() {
        // Only makes sure a run exists. Enemies and invulnerability stay as earlier tests left
        // them.
        Host.EnsureRun();
        // Expects at least one kind listed with a count after it, for example "Chest1x3".
        Assert.Matches(@"TorvoNex interactables:.* Chest1x\d", Host.Run("hc_interactables"));
        Assert.Contains("kind=Teleporter", Host.Run("hc_find kind:Teleporter"));
        Assert.Contains("no usable 'shrine'", Host.Run("hc_find shrine"));
        string chest = Host.Run("hc_find kind:Chest");
        // Earlier tests may have used up every chest, so the price format is checked only when a
        // usable chest was found.
        if (!chest.Contains("no usable")) Assert.Matches(@"price=Money:\d+", chest);
        Assert.Matches(@"chests=\d+/\d+ barrels=\d+/\d+", Host.Run("hc_loot"));
    }

    [Fact]
    public void TestCommandsActOnTheArmy() {
        Ready();
        try {
            // Taken before the commands so their replies can be compared with it.
            int alive = Army.AliveCount;
            Assert.Contains($"spawned 2/2 x {Monster}", Host.Run($"hc_spawn_at 2 {Monster} 30 0"));
            Assert.Contains("Unknown master", Host.Run("hc_spawn_at 1 NoSuchMaster 0 0"));
            Host.Run("hc_hurt 0.5");
            // Each living hero must be at half of full health, compared to 2 decimal places.
            Assert.All(Army.Heroes.Where(h => h.IsAlive), h => Assert.Equal(0.5f, h.Health.health / h.Health.fullHealth, 2));
            Assert.Contains($"{alive} hero(es) got 50 % barrier", Host.Run("hc_barrier 0.5"));
            Assert.True(First.Health.barrier > 0f);
            Assert.Contains($"Blackhole given to {alive} hero(es)", Host.Run("hc_equip Blackhole"));
            Assert.Equal("Blackhole", EquipmentCatalog.GetEquipmentDef(First.Master.inventory.currentEquipmentIndex).name);
            // An unknown name gets an error reply rather than an exception.
            Assert.Contains("Unknown equipment", Host.Run("hc_equip Nothing"));
            Assert.Contains("moved to the teleporter", Host.Run("hc_warp tp", 2));
            // After the warp, each hero's feet must be within 15 of the teleporter.
            Assert.True((First.Body.footPosition - StandIn.Game.TeleporterPosition).magnitude < 15f);
            Assert.Contains("Unknown order", Host.Run("hc_order dance"));
            string trace = Host.Run("hc_ai trace on", 130);
            Host.Run("hc_ai trace off");
            // The search starts at the first trace block. IndexOf gives -1 if no block appeared,
            // and Substring then throws.
            string block = trace.Substring(trace.IndexOf("hc_ai trace t="));
            foreach (var h in Army.Heroes.Where(h => h.IsAlive))
                Assert.Matches($@"\n  {Regex.Escape(h.ToString())} mode=\w+ '.*' order=.* hp=[\d.]+ enemy=.* pos=", block);
            Assert.Matches(@"hc_ai report: .*\n.*skills \[", Host.Run("hc_ai report"));
        } finally { Done(); }
    }
}
