/*
 * Plays the client's controls through simulated input sent with Host.Run: pointer moves, clicks,
 * drags, scrolls, keys and UI clicks. It then checks the camera, the order controller's armed mode
 * and rally point, each brain's current and queued orders, commander abilities and army upgrades.
 * Ready gives every test the same start: input released, enemies and gold cleared, the whole army
 * selected, the camera over it with nothing followed, and E pressed, which the hotkey test shows
 * clears every order. AChestAhead and AnEnemyAfar set up a target, and Clean removes the chest,
 * the enemies and any armed mode, so the shared run carries little from one test to the next.
 */
using System.Linq;
using RoR2;
using TorvoNex.Army;
using TorvoNex.Client;
using TorvoNex.Mode;
using TorvoNex.Orders;
using UnityEngine;
using Xunit;

namespace TorvoNex.Tests;

/// <summary>Jobs 13, 15, 17, 18, 19: camera, right-click, hotkey and card orders, commander abilities, upgrades.</summary>
public class ControlTests {
    static RtsCamera Cam => RtsCamera.Instance;
    static OrderController Oc => ClientRoot.Instance.Orders;
    /// <summary>
    /// Only living heroes that have a body, rebuilt on every read, so an index such as Heroes[0]
    /// may point at a different hero after a death.
    /// </summary>
    static Hero[] Heroes => TorvoNexRun.Instance.Army.Heroes.Where(h => h.IsAlive && h.Body).ToArray();
    // The players' orders (a loot errand the brain takes up itself is not one).
    static OrderKind?[] Kinds => Heroes.Select(h => h.Brain.Current is { Errand: false } o ? o.Kind : (OrderKind?)null).ToArray();

    // A run, the whole army selected, nothing armed, the camera over the army and no enemies left.
    static void Ready() {
        Host.EnsureRun();
        // Setting the purse to 0 keeps heroes from going for chests by themselves during the
        // tests.
        Host.Run("hc_input_end; hc_kill_enemies; hc_gold set 0; hc_select all; hc_cam army", 2);
        Oc.CancelMode();
        // The armed mode and the follow target are reset directly, outside the command line.
        Cam.FollowTarget = null;
        Host.Run("hc_key E", 60);
    }

    // Other tests may have opened the stage's chests: a fresh one stands 12 m ahead of the army
    // (Clean takes it away again.)
    static GameObject chest;
    static void AChestAhead() {
        Vector3 at = ClientRoot.ArmyCenter().Value;
        // Placed at ground height 0, 4 across and 12 ahead in z. The static field is overwritten
        // each time, so Clean only removes the latest chest.
        chest = StandIn.Game.ChestCard.DoSpawn(new Vector3(at.x + 4f, 0f, at.z + 12f), Quaternion.identity);
    }

    // A lemurian 40 m ahead of the army, out of its reach, the camera over it.
    static CharacterBody AnEnemyAfar() {
        // The reply is kept so it can go into failure messages.
        string said = Host.Run("hc_spawn_at 1 LemurianMaster 0 40", 1);
        // Takes the first monster body that exists and is alive; null or destroyed bodies are
        // skipped by the implicit bool.
        CharacterBody body = TeamComponent.GetTeamMembers(TeamIndex.Monster).Select(m => m.body).FirstOrDefault(b => b && b.healthComponent.alive);
        Assert.True(body, said);
        // The camera is centred on the enemy before any pointer command aims at it.
        Cam.FocusOn(body.corePosition, true);
        Host.Frames(5);
        // Checked again after 5 frames. Why() adds time and pause state to the message in case the
        // enemy died early.
        Assert.True(body && body.healthComponent.alive, said + Why());
        return body;
    }

    /// <summary>
    /// Diagnostic text: time scale, pause state, the game-over flag and time, followed by the
    /// hc_status and hc_flow replies with no frames run.
    /// </summary>
    static string Why() => $"timeScale={Time.timeScale} paused={PauseManager.isPaused} over={Run.instance?.isGameOverServer} t={Time.time}\n" + Host.Run("hc_status; hc_flow", 0);

    static void Clean() {
        // Unity's implicit bool skips a chest that was never spawned or is already destroyed.
        if (chest) Object.Destroy(chest);
        Host.Run("hc_input_end; hc_kill_enemies; hc_key E", 3);
        Oc.CancelMode();
    }

    [Fact]
    public void CameraPansZoomsTurnsTiltsResetsAndJumps() {
        Ready();
        Vector3 still = Cam.Focus;
        Host.Frames(60);
        Assert.True(Vector3.Distance(still, Cam.Focus) < 0.1f); // no device: the pointer is nowhere, nothing scrolls

        // The camera's right direction on the ground, taken from its yaw. The left edge must pan
        // the focus more than 3 against it.
        Vector3 right = Quaternion.Euler(0f, Cam.Yaw, 0f) * Vector3.right;
        Host.Run("hc_mouse 0 540", 30); // left screen edge
        Assert.True(Vector3.Dot(Cam.Focus - still, right) < -3f);
        // Moving the pointer off the edge stops the panning before zoom is checked.
        Host.Run("hc_mouse 960 540", 30);
        float far = Cam.Distance;
        Host.Run("hc_scroll 3", 60);
        // Three scroll steps must cut the distance by more than a quarter, for example from 48 to
        // under 36.
        Assert.True(Cam.Distance < far * 0.75f);
        float yaw = Cam.Yaw, pitch = Cam.Pitch;
        Host.Run("hc_key RightBracket", 30);
        Host.Run("hc_key PageUp", 30);
        // The expected result is a larger yaw from RightBracket and a smaller pitch from PageUp.
        Assert.True(Cam.Yaw > yaw && Cam.Pitch < pitch);
        yaw = Cam.Yaw;
        Host.Run("hc_drag 900 500 1000 400 mid", 60); // middle drag: turn right, tilt down
        // Dragging 100 pixels to the right must turn the camera by between 15 and 30 degrees.
        Assert.InRange(Cam.Yaw - yaw, 15f, 30f);
        Host.Run("hc_key Home", 90);
        // Home resets the distance to 48, the yaw to 25 and the pitch to the configured value,
        // each within 1.
        Assert.Equal(48f, Cam.Distance, 1f);
        Assert.Equal(25f, Cam.Yaw, 1f);
        Assert.Equal(Settings.CameraPitch.Value, Cam.Pitch, 1f);

        // Space: the selection's centre; twice quickly: follow it. Backspace: the last alert.
        Vector3 center = ClientRoot.Instance.Selection.Center().Value;
        // The camera is moved away first so the jump is measurable. Only x and z are compared,
        // within 4.
        Host.Run("hc_cam at 40 40; hc_key Space", 60);
        Assert.True(Vector2.Distance(new Vector2(Cam.Focus.x, Cam.Focus.z), new Vector2(center.x, center.z)) < 4f);
        Host.Run("hc_key Space", 5);
        // Two Space presses 5 frames apart count as the quick double press that starts following.
        Host.Run("hc_key Space", 5);
        Assert.True(Cam.IsFollowing);
        Host.Run("hc_key W", 2);
        Assert.False(Cam.IsFollowing);
        Hero hurt = Heroes[0];
        // Invulnerability lets the hero drop to 10 % health without dying.
        Host.Run("hc_invulnerable true; hc_hurt 0.1 " + hurt.Id, 3);
        Host.Run("hc_cam at -40 -40; hc_key Backspace", 60);
        // Backspace must bring the focus within 6 of the hurt hero on the ground plane.
        Assert.True(Vector2.Distance(new Vector2(Cam.Focus.x, Cam.Focus.z), new Vector2(hurt.Body.corePosition.x, hurt.Body.corePosition.z)) < 6f);
        // Health goes back to full and invulnerability is switched off.
        Host.Run("hc_hurt 1; hc_invulnerable false", 1);

        // Follow ground: panned away from the heroes it was put on, the view comes down to the ground.
        Settings.FollowGround.Value = true;
        // finally turns the setting off even if an assert fails.
        try {
            Host.Run("hc_cam army", 60);
            // Over the heroes, the focus sits at a height of 1, within 0.1.
            Assert.Equal(1f, Cam.Focus.y, 0.1f);
            Host.Run("hc_mouse 0 540", 150);
            Host.Run("hc_mouse 960 540", 60);
            Assert.Contains("follows ground", Host.Run("hc_cam info"));
            // A height under 0.3 shows the view has come down to the ground.
            Assert.True(Cam.Focus.y < 0.3f);
        } finally { Settings.FollowGround.Value = false; }
        Clean();
    }

    [Fact]
    public void RightClickMovesAttacksFollowsInteractsAndQueues() {
        Ready();
        Host.Run("hc_mouse 960 900", 3);
        // With the pointer over open ground, the cursor shows the Move glyph.
        Assert.Contains("glyph=Move", Host.Run("hc_cursor"));
        Host.Run("hc_click 960 900 1", 6);
        Assert.All(Kinds, k => Assert.Equal(OrderKind.Move, k));
        // A shift-click queues its order, leaving exactly one order waiting behind each current
        // one.
        Host.Run("hc_click 700 850 1 shift", 6);
        Assert.All(Heroes, h => Assert.Equal(1, h.Brain.QueuedCount));

        CharacterBody enemy = AnEnemyAfar();
        Host.Run("hc_mouse_enemy", 3);
        Assert.Contains("glyph=Attack", Host.Run("hc_cursor"));
        string said = Host.Run("hc_click_enemy 1", 6);
        Assert.True(Heroes.All(h => h.Brain.Current?.Target == enemy.gameObject), said + Why());
        Host.Run("hc_kill_enemies", 3);

        // Needs at least two living heroes; indexing throws otherwise.
        Hero lead = Heroes[0], other = Heroes[1];
        // Only the lead is selected, then the other hero is clicked, so only the lead gets a
        // Follow order.
        Host.Run("hc_select " + lead.Id + "; hc_click_hero " + other.Id + " 1", 6);
        Assert.Equal(OrderKind.Follow, lead.Brain.Current?.Kind);
        Assert.Equal(other.Body.gameObject, lead.Brain.Current.Target);

        AChestAhead();
        said = Host.Run("hc_select all; hc_find chest", 30); // (the purse empty, so no hero goes for it by itself)
        // The hover reply and the cursor reply are joined so the glyph check sees both.
        said += Host.Run("hc_click_found 1 hover", 3) + Host.Run("hc_cursor");
        Assert.True(said.Contains("glyph=Interact"), said + Why());
        // Gold is added just before the click so the heroes can pay.
        said = Host.Run("hc_gold 1000; hc_click_found", 6);
        // Only some hero needs to hold an Interact order, not all of them.
        Assert.True(Heroes.Any(h => h.Brain.Current?.Kind == OrderKind.Interact), said + Why());
        Clean();
    }

    [Fact]
    public void HotkeysAndTheCommandCardGiveEveryOrder() {
        Ready();
        Host.Run("hc_mouse 960 300", 3);
        Host.Run("hc_key R", 4);
        Assert.All(Kinds, k => Assert.Equal(OrderKind.Hold, k));
        Host.Run("hc_key E", 4);
        Assert.All(Kinds, k => Assert.Null(k));
        Host.Run("hc_key G", 3);
        Host.Run("hc_click 400 850", 6);
        // G arms the rally point, and the next click sets it and leaves no mode armed.
        Assert.True(Oc.RallyPoint.HasValue && Oc.Mode == OrderController.Pending.None);
        Host.Run("hc_key V", 4);
        Assert.All(Kinds, k => Assert.Equal(OrderKind.Retreat, k));
        // Each Retreat order's mark must lie within 0.1 of the rally point.
        Assert.All(Heroes, h => Assert.True(Vector3.Distance(h.Brain.Current.Mark, Oc.RallyPoint.Value) < 0.1f));
        Host.Run("hc_key Q", 3);
        Assert.Equal(OrderController.Pending.AttackMove, Oc.Mode);
        Host.Run("hc_click 960 900", 6);
        Assert.All(Kinds, k => Assert.Equal(OrderKind.AttackMove, k));
        Host.Run("hc_key T", 3);
        Host.Run("hc_click 1000 300", 6);
        Assert.All(Kinds, k => Assert.Equal(OrderKind.Patrol, k));
        Host.Run("hc_key K", 4);
        Assert.All(Kinds, k => Assert.Equal(OrderKind.SeekEnemies, k));
        AChestAhead();
        Host.Run("hc_key L", 4); // no chest the purse can pay for: refused
        Assert.All(Kinds, k => Assert.Equal(OrderKind.SeekEnemies, k));
        Host.Run("hc_gold 100; hc_key L", 4); // (one may be off to the chest already, the order waiting behind)
        // Puts the current order in front of the queue; a null current order is allowed by the
        // check.
        Assert.Contains(Heroes, h => h.Brain.Queue.Prepend(h.Brain.Current).Any(o => o?.Kind == OrderKind.SeekChests));
        Object.Destroy(chest);
        // The purse is emptied again so no hero goes after chests later in the test.
        Host.Run("hc_gold set 0", 1);
        Host.Run("hc_key Z", 3);
        Host.Run("hc_click 960 300", 6);
        // Z followed by a click gives every hero an order that carries slot 1.
        Assert.All(Heroes, h => Assert.Equal(1, h.Brain.Current?.Slot));

        AnEnemyAfar();
        Host.Run("hc_mouse_enemy", 3);
        Host.Run("hc_key F", 4);
        // F with the pointer on the enemy gives every hero a focused Attack order.
        Assert.True(Heroes.All(h => h.Brain.Current?.Kind == OrderKind.Attack && h.Brain.Current.Focus), Why());
        Host.Run("hc_kill_enemies; hc_mouse 960 300", 15); // past the brains' next think, which sees the kill

        Host.Run("hc_key F3", 4);
        Assert.All(Heroes, h => Assert.Equal(Stance.Defensive, h.Brain.Stance));
        byte formation = Oc.Formation;
        Host.Run("hc_key N", 3);
        // N steps through three formations; for example, 2 goes to (2 + 1) % 3 = 0.
        Assert.Equal((formation + 1) % 3, Oc.Formation);
        int fired = 0;
        System.Action<EquipmentSlot, EquipmentIndex> count = (_, _) => fired++;
        // Counts server equipment activations from every slot while subscribed; finally
        // unsubscribes.
        EquipmentSlot.onServerEquipmentActivated += count;
        try {
            foreach (var h in Heroes) h.Master.inventory.SetEquipmentIndex(EquipmentIndex.None); // a used one has no charge
            Host.Run("hc_equip CommandMissile", 10);
            // Receiving the equipment must not fire it.
            Assert.Equal(0, fired);
            Host.Run("hc_key Y", 0); // a cast aims first (0.2 s): the equipment fires only after that
            // Within 30 frames every hero must be casting with nothing fired yet. An early firing
            // ends the wait and then fails the check.
            Assert.True(Host.FramesUntil(() => Heroes.All(h => h.Brain.Mode == BrainMode.Cast) || fired > 0, 30) && fired == 0, Why());
            Assert.False(Host.FramesUntil(() => fired > 0, 9), Why());
            Host.Frames(30);
            // After 30 more frames, every living hero must have fired exactly once.
            Assert.True(Heroes.Length == fired, fired + " " + Why());
        } finally {
            EquipmentSlot.onServerEquipmentActivated -= count;
            foreach (var h in Heroes) h.Master.inventory.SetEquipmentIndex(EquipmentIndex.None);
        }
        Host.Run("hc_key Z alt", 30);
        Assert.All(Heroes, h => Assert.False(h.Brain.AutoSlot[1]));
        Host.Run("hc_key Z alt", 30);
        // Alt+Z switches automatic use of slot 1 off, and pressing it a second time switches it
        // back on.
        Assert.All(Heroes, h => Assert.True(h.Brain.AutoSlot[1]));

        // The command card: a stance by a click.
        Host.Run("hc_click_ui Order_TORVONEX_CMD_STANCE_AGGRESSIVE", 8);
        Assert.All(Heroes, h => Assert.Equal(Stance.Aggressive, h.Brain.Stance));
        // Together with the N press above, these two complete three steps, which brings the
        // formation back to where it started.
        Host.Run("hc_key N; hc_key N", 6);
        Clean();
    }

    [Fact]
    public void CommanderAbilitiesHealRallyMarkAndStrikeThenRecharge() {
        Ready();
        var state = HcState.Instance;
        // All four abilities are made ready now, and again in finally so later tests find them
        // charged.
        for (int i = 0; i < 4; i++) state.ServerSetAbilityReady(i, 0f);
        try {
            Host.Run("hc_invulnerable true; hc_hurt 0.5", 2);
            Host.Run("hc_key F6", 4); // medic
            // F6 must lift every hero above 80 % of full health and give each one a barrier.
            Assert.All(Heroes, h => Assert.True(h.Body.healthComponent.health > 0.8f * h.Body.healthComponent.fullHealth && h.Body.healthComponent.barrier > 0f));
            Assert.Contains("recharging", Host.Run("hc_ability 1"));
            Host.Run("hc_click_ui Ability2", 6); // war cry from the ability bar
            Assert.All(Heroes, h => Assert.True(h.Body.HasBuff(RoR2Content.Buffs.WarCryBuff)));

            Assert.Contains("ability 3 -> Click on an enemy", Host.Run("hc_kill_enemies; hc_ability 3")); // nobody to mark
            // A refused ability leaves its recharge at 0, so it is still ready.
            Assert.Equal(0f, CommanderAbilities.Remaining(state, 3));
            Host.Run("hc_key F4", 3); // passive: the heroes leave the targets to the commander
            CharacterBody enemy = AnEnemyAfar();
            Host.Run("hc_key F5", 3);
            // F5 arms an ability that is aimed at a point.
            Assert.Equal(OrderController.Pending.AbilityPoint, Oc.Mode);
            float hp = enemy.healthComponent.health;
            Host.Run("hc_click_enemy 0", 150); // (the three blasts land within 1.7 s)
            // Either the enemy's death or lower health than before passes.
            Assert.True(!enemy.healthComponent.alive || enemy.healthComponent.health < hp, Why());

            Host.Run("hc_kill_enemies; hc_input_end", 2); // (no enemy under the pointer: F8 arms)
            AnEnemyAfar();
            Host.Run("hc_key F8", 3);
            Assert.Equal(OrderController.Pending.AbilityTarget, Oc.Mode);
            // No frames run here; the mark is waited for below, for up to 4 frames.
            Host.Run("hc_click_enemy 0", 0);
            CharacterBody Marked() => TeamComponent.GetTeamMembers(TeamIndex.Monster).Select(m => m.body).FirstOrDefault(b => b && b.HasBuff(RoR2Content.Buffs.DeathMark));
            Assert.True(Host.FramesUntil(() => Marked(), 4), Why());
            var id = Marked().GetComponent<UnityEngine.Networking.NetworkIdentity>().netId;
            // Every hero must hold a focused order, current or queued, on the marked body's
            // network id.
            Assert.True(Heroes.All(h => h.Brain.Queue.Prepend(h.Brain.Current).Any(o => o != null && o.TargetId == id && o.Focus)), Why());
            // Every one of the four abilities must now have more than 1 of recharge left.
            Assert.All(Enumerable.Range(0, 4), i => Assert.True(CommanderAbilities.Remaining(state, i) > 1f));
        } finally {
            for (int i = 0; i < 4; i++) state.ServerSetAbilityReady(i, 0f);
            // F2 is pressed on the way out; which stance it sets is not checked here.
            Host.Run("hc_invulnerable false; hc_hurt 1; hc_key F2", 3);
            Clean();
        }
    }

    [Fact]
    public void UpgradesAndVeteranRanksRaiseTheHeroesStats() {
        Ready();
        Hero hero = Heroes[0];
        CharacterBody body = hero.Body;
        // Stats are recalculated before each read, so a level or rank change shows at once.
        float Damage() { body.RecalculateStats(); return body.damage; }
        float Armor() { body.RecalculateStats(); return body.armor; }
        int weapons = ArmyUpgrades.Levels[ArmyUpgrades.Weapons], armor = ArmyUpgrades.Levels[ArmyUpgrades.Armor];
        // Removes the multiplier of 1 plus 0.1 per weapon level plus 0.1 per rank. For example,
        // damage 15 at weapons 2 and rank 1 gives 15 / 1.3, about 11.54.
        float baseDamage = Damage() / (1f + 0.1f * weapons + 0.1f * hero.Rank);

        Host.Run("hc_gold set 0", 1);
        Assert.Contains("Not enough gold", Host.Run("hc_upgrade 0"));
        Host.Run("hc_gold 5000", 1);
        // Each part runs only while its level or rank is below the maximum, so an army that is
        // already maxed skips it.
        if (weapons < ArmyUpgrades.MaxLevel[0]) {
            string bought = Host.Run("hc_upgrade 0", 0);
            Assert.Contains("upgrade -> ok", bought);
            // The price is parsed from "level n for $price", for example "$300" gives 300.
            int price = int.Parse(System.Text.RegularExpressions.Regex.Match(bought, @"Upgrade 0 bought: level \d+ for \$(\d+)").Groups[1].Value);
            Assert.Equal(5000u - (uint)price, HcState.Instance.Gold);
            // One more weapon level must add 0.1 of base damage.
            Assert.Equal(baseDamage * (1f + 0.1f * (weapons + 1) + 0.1f * hero.Rank), Damage(), 0.05f);
        }
        if (armor < ArmyUpgrades.MaxLevel[1]) { // from the barracks window
            float before = Armor();
            Host.Run("hc_key B", 3);
            // B opens the barracks window, the click buys upgrade 1, and B closes the window
            // again.
            Host.Run("hc_click_ui Upgrade_1", 6);
            Host.Run("hc_key B", 3);
            Assert.Equal(armor + 1, ArmyUpgrades.Levels[1]);
            // One armor level adds 8 armor.
            Assert.Equal(before + 8f, Armor(), 0.05f);
        }
        if (hero.Rank < ArmyUpgrades.RankKills.Length) {
            int rank = hero.Rank;
            float before = Damage();
            Assert.Contains($"rank={rank + 1}", Host.Run("hc_veteran " + hero.Id));
            // One veteran rank adds 0.1 of base damage.
            Assert.Equal(before + baseDamage * 0.1f, Damage(), 0.05f);
        }
        int logistics = ArmyUpgrades.Levels[3];
        // Level 3 is forced to its maximum so the refusal text appears; finally restores it.
        ArmyUpgrades.Levels[3] = ArmyUpgrades.MaxLevel[3];
        try { Assert.Contains("upgrade -> Fully upgraded", Host.Run("hc_upgrade 3")); }
        finally { ArmyUpgrades.Levels[3] = logistics; }
        Clean();
    }
}
