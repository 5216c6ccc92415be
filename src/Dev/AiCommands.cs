/*
 * Developer console commands for a TorvoNex run: they measure hero AI, give orders to the army,
 * spawn hostile monsters, and set hero health, barrier and equipment. They can also warp the army
 * to the teleporter. Every command except hc_ai refuses to run unless a network server is active
 * and TorvoNexRun.Instance exists, and hc_ai refuses when AiProbe.Ensure yields nothing. Points
 * typed as dx dz are offsets from ArmyCenter, the mean foot position of the living heroes
 * concerned, or the rally point when there are none. The class keeps no state of its own; each
 * command acts directly on run.Army.Heroes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorvoNex.Army;
using TorvoNex.Mode;
using TorvoNex.Orders;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Dev
{
    internal static class AiCommands
    {
        private const ConVarFlags HostOnly = ConVarFlags.None;

        // ------------------------------------------------------------------ measurements

        [ConCommand(commandName = "hc_ai", flags = HostOnly, helpText = "hc_ai [reset | report | trace on|off]: measures the heroes' behaviour (passive time near enemies, modes, skills, damage, orders).")]
        private static void CcAi(ConCommandArgs args)
        {
            var probe = AiProbe.Ensure();
            if (!probe) throw new ConCommandException("Not in a TorvoNex run.");

            // With no argument the command reports, and any word other than reset or trace also
            // falls through to the report.
            var mode = args.Count > 0 ? args.GetArgString(0) : "report";
            switch (mode)
            {
                case "reset":
                    probe.ResetStats();
                    Debug.Log("TorvoNex: AI measurements reset.");
                    break;
                case "trace":
                    // Trace is switched off only by the exact word "off"; "hc_ai trace" and "hc_ai
                    // trace yes" both turn it on.
                    var on = args.Count < 2 || args.GetArgString(1) != "off";
                    probe.SetTrace(on);
                    Debug.Log("TorvoNex: AI trace " + (on ? "on" : "off"));
                    break;
                default:
                    Debug.Log(probe.Report());
                    break;
            }
        }

        [ConCommand(commandName = "hc_order", flags = HostOnly, helpText = "hc_order <move|amove|hold|stop|retreat|patrol|seek|attack|attackbig|follow> [dx dz] [heroId ...]: gives an order to the army (or the listed heroes); points are relative to the army's centre.")]
        private static void CcOrder(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            if (!NetworkServer.active || run == null) throw new ConCommandException("Not in a TorvoNex run.");
            if (args.Count < 1) throw new ConCommandException("Usage: hc_order <kind> [dx dz] [heroId ...]");

            var kind = args.GetArgString(0).ToLowerInvariant();
            int index = 1;
            Vector3 offset = Vector3.zero;
            // The offset is taken only when both the second and third arguments parse as
            // invariant-culture floats; otherwise index stays 1 and those arguments are read as
            // hero ids. So "hc_order move 10 -5 2" moves hero 2 by (10, 0, -5), while "hc_order
            // move 3 4" is read as an offset for the whole army, not as heroes 3 and 4.
            if (args.Count >= 3 && float.TryParse(args.GetArgString(1), NumberStyles.Float, CultureInfo.InvariantCulture, out var dx)
                && float.TryParse(args.GetArgString(2), NumberStyles.Float, CultureInfo.InvariantCulture, out var dz))
            { offset = new Vector3(dx, 0f, dz); index = 3; }

            var ids = new List<int>();
            for (int i = index; i < args.Count; i++) ids.Add(args.GetArgInt(i));
            // An empty id list means every living hero; listed ids of dead heroes stay in the
            // order but are skipped when the centre is computed.
            if (ids.Count == 0) foreach (var h in run.Army.Heroes) if (h.IsAlive) ids.Add(h.Id);

            // The centre comes only from the selected heroes, so offsets are relative to that
            // subgroup, not to the whole army.
            Vector3 center = ArmyCenter(run, ids);
            Vector3 point = Formation.SnapToGround(center + offset);

            var order = new OrderCommand { HeroIds = ids.ToArray(), Point = point };
            switch (kind)
            {
                case "move": order.Kind = OrderKind.Move; break;
                case "amove": order.Kind = OrderKind.AttackMove; break;
                case "hold": order.Kind = OrderKind.Hold; break;
                case "stop": order.Kind = OrderKind.Stop; break;
                // Retreat ignores the typed offset and always targets the run's rally point.
                case "retreat": order.Kind = OrderKind.Retreat; order.Point = run.RallyPoint; break;
                case "patrol": order.Kind = OrderKind.Patrol; break;
                case "seek": order.Kind = OrderKind.SeekEnemies; break;
                case "attack":
                case "attackbig":
                    // The search starts from the selected group's centre; attackbig picks the
                    // enemy with the most combined health instead of the nearest.
                    var target = PickEnemy(center, biggest: kind == "attackbig");
                    if (!target) throw new ConCommandException("No enemy to attack.");
                    order.Kind = OrderKind.Attack;
                    order.Focus = true;
                    var id = target.GetComponent<NetworkIdentity>();
                    // A target without a NetworkIdentity gets the invalid id, but the order still
                    // carries its core position as the point.
                    order.TargetId = id ? id.netId : NetworkInstanceId.Invalid;
                    order.Point = target.corePosition;
                    break;
                case "follow":
                    // The leader is simply the first hero in the army list, whether or not it was
                    // selected. It is taken out of the id list so it does not follow itself, and
                    // Remove does nothing if it was never listed.
                    var leader = run.Army.Heroes.Count > 0 ? run.Army.Heroes[0] : null;
                    var link = leader != null && leader.Body ? leader.Body.GetComponent<NetworkIdentity>() : null;
                    if (!link) throw new ConCommandException("No leader to follow.");
                    order.Kind = OrderKind.Follow;
                    order.TargetId = link.netId;
                    ids.Remove(leader.Id);
                    order.HeroIds = ids.ToArray();
                    break;
                default: throw new ConCommandException("Unknown order: " + kind);
            }

            OrderService.Execute(order);
            Debug.Log($"TorvoNex: order {order.Kind} -> [{string.Join(",", order.HeroIds)}] at {order.Point:0} (centre {center:0})");
        }

        // ------------------------------------------------------------------ hostility without the GM console

        [ConCommand(commandName = "hc_spawn_at", flags = HostOnly, helpText = "hc_spawn_at <count> <MasterName> <dx> <dz> [elite]: spawns hostile AI in a group around a point relative to the army's centre.")]
        private static void CcSpawnAt(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            if (!NetworkServer.active || run == null) throw new ConCommandException("Not in a TorvoNex run.");

            // The count is clamped to 1..100, so 0 spawns one monster and 500 spawns a hundred.
            int count = Mathf.Clamp(args.GetArgInt(0), 1, 100);
            var master = MasterCatalog.FindMasterPrefab(args.GetArgString(1));
            if (!master) throw new ConCommandException("Unknown master: " + args.GetArgString(1));

            var ids = new List<int>();
            foreach (var h in run.Army.Heroes) if (h.IsAlive) ids.Add(h.Id);
            Vector3 center = ArmyCenter(run, ids);
            // The centre is taken from all living heroes; with none alive the group lands around
            // the rally point.
            Vector3 at = center + new Vector3(args.GetArgFloat(2), 0f, args.GetArgFloat(3));
            bool elite = args.Count > 4 && args.GetArgString(4) == "elite";

            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // Each monster gets its own random spot within 6 units of the group point before
                // it is snapped to the ground.
                var offset = UnityEngine.Random.insideUnitCircle * 6f;
                var summon = new MasterSummon
                {
                    masterPrefab = master,
                    position = Formation.SnapToGround(at + new Vector3(offset.x, 0f, offset.y)),
                    rotation = Quaternion.identity,
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = true
                }.Perform();
                // A summon that fails is skipped without error, so the log can show fewer spawned
                // than requested.
                if (!summon) continue;
                spawned++;
                if (elite && summon.inventory)
                {
                    // The active slot is copied into a local because SetEquipmentIndex takes it by
                    // ref.
                    var slot = summon.inventory.activeEquipmentLocation;
                    summon.inventory.SetEquipmentIndex(RoR2Content.Equipment.AffixRed.equipmentIndex, ref slot);
                }
            }
            Debug.Log($"TorvoNex: spawned {spawned}/{count} x {args.GetArgString(1)} at {at:0}.");
        }

        [ConCommand(commandName = "hc_hurt", flags = HostOnly, helpText = "hc_hurt <fraction 0..1> [heroId]: sets the health of every hero (or one) to that share of its maximum (tests of running away).")]
        private static void CcHurt(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            if (!NetworkServer.active || run == null) throw new ConCommandException("Not in a TorvoNex run.");

            // The lower clamp of 0.01 keeps the command from setting health to zero. For example,
            // 0 becomes 1%, and 0.25 on a hero with 400 full health sets it to 100.
            float fraction = Mathf.Clamp(args.GetArgFloat(0), 0.01f, 1f);
            // Any negative id, including the default -1, means every living hero.
            int onlyId = args.Count > 1 ? args.GetArgInt(1) : -1;
            int touched = 0;
            foreach (var hero in run.Army.Heroes)
            {
                var health = hero.Health;
                if (!health || !health.alive || (onlyId >= 0 && hero.Id != onlyId)) continue;
                health.Networkhealth = health.fullHealth * fraction;
                // Shield and barrier are cleared so the chosen fraction is the hero's whole
                // remaining protection.
                health.Networkshield = 0f;
                health.Networkbarrier = 0f;
                touched++;
            }
            Debug.Log($"TorvoNex: {touched} hero(es) at {fraction:P0} health.");
        }

        [ConCommand(commandName = "hc_barrier", flags = HostOnly, helpText = "hc_barrier <fraction 0..1>: gives every living hero barrier worth that share of its health (tests of the health bars).")]
        private static void CcBarrier(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            if (!NetworkServer.active || run == null) throw new ConCommandException("Not in a TorvoNex run.");
            // The barrier is a share of full combined health: 0.5 on a hero whose full combined
            // health is 400 adds 200.
            float fraction = Mathf.Clamp01(args.GetArgFloat(0));
            int touched = 0;
            foreach (var hero in run.Army.Heroes)
            {
                var health = hero.Health;
                if (!health || !health.alive) continue;
                health.AddBarrier(health.fullCombinedHealth * fraction);
                touched++;
            }
            Debug.Log($"TorvoNex: {touched} hero(es) got {fraction:P0} barrier.");
        }

        [ConCommand(commandName = "hc_equip", flags = HostOnly, helpText = "hc_equip <EquipmentName> [heroId]: puts a piece of equipment into the active slot of every hero (or one), for tests.")]
        private static void CcEquip(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            if (!NetworkServer.active || run == null) throw new ConCommandException("Not in a TorvoNex run.");
            var equipment = EquipmentCatalog.FindEquipmentIndex(args.GetArgString(0));
            if (equipment == EquipmentIndex.None) throw new ConCommandException("Unknown equipment: " + args.GetArgString(0));
            int onlyId = args.Count > 1 ? args.GetArgInt(1) : -1;
            int touched = 0;
            foreach (var hero in run.Army.Heroes)
            {
                // Unlike hc_hurt, this checks only for an inventory, not whether the hero is
                // alive.
                var inventory = hero.Master ? hero.Master.inventory : null;
                if (!inventory || (onlyId >= 0 && hero.Id != onlyId)) continue;
                var slot = inventory.activeEquipmentLocation;
                // Whatever equipment was in the active slot before is replaced.
                inventory.SetEquipmentIndex(equipment, ref slot);
                touched++;
            }
            Debug.Log($"TorvoNex: {args.GetArgString(0)} given to {touched} hero(es).");
        }

        [ConCommand(commandName = "hc_warp", flags = HostOnly, helpText = "hc_warp tp: moves the whole army next to the teleporter (tests of the teleporter event without the walk).")]
        private static void CcWarp(ConCommandArgs args)
        {
            var run = TorvoNexRun.Instance;
            if (!NetworkServer.active || run == null) throw new ConCommandException("Not in a TorvoNex run.");
            var teleporter = TeleporterInteraction.instance;
            if (!teleporter) throw new ConCommandException("No teleporter on this stage.");

            int moved = 0;
            foreach (var hero in run.Army.Heroes)
            {
                if (hero.Body == null || !hero.IsAlive) continue;
                // A separate ground spot 6 to 12 units from the teleporter is asked for on each
                // pass, with the hero list passed along.
                Vector3 spot = Formation.GroundNear(teleporter.transform.position, 6f, 12f, run.Army.Heroes);
                TeleportHelper.TeleportBody(hero.Body, spot, false);
                // Existing orders are dropped and the anchor is moved to the new spot, so the
                // brain keeps no order aimed at the old position.
                if (hero.Brain) { hero.Brain.ClearOrders(false); hero.Brain.Anchor = spot; }
                moved++;
            }
            // Moving the rally point here also sends later retreat orders, such as hc_order
            // retreat, to the teleporter.
            run.RallyPoint = Formation.SnapToGround(teleporter.transform.position);
            Debug.Log($"TorvoNex: {moved} hero(es) moved to the teleporter at {teleporter.transform.position:0}.");
        }

        // ------------------------------------------------------------------ helpers

        private static Vector3 ArmyCenter(TorvoNexRun run, List<int> ids)
        {
            Vector3 center = Vector3.zero;
            int counted = 0;
            foreach (var hero in run.Army.Heroes)
            {
                // Dead heroes and heroes not in the id list are left out. A living hero is assumed
                // to have a Body here.
                if (!hero.IsAlive || !ids.Contains(hero.Id)) continue;
                center += hero.Body.footPosition;
                counted++;
            }
            // When no hero counted, for example because every selected hero is dead, the rally
            // point stands in for the centre.
            return counted > 0 ? center / counted : run.RallyPoint;
        }

        private static CharacterBody PickEnemy(Vector3 center, bool biggest)
        {
            CharacterBody best = null;
            // Both modes choose the smallest key. Squared distance picks the nearest enemy without
            // a square root, and negated full combined health makes the largest body win.
            float bestKey = float.MaxValue;
            // Teams are searched in Monster, Lunar, Void order. Because only a strictly smaller
            // key replaces the best, ties go to the first body found, and the result is null when
            // no living enemy exists.
            foreach (var team in new[] { TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void })
            {
                foreach (var member in TeamComponent.GetTeamMembers(team))
                {
                    var body = member ? member.body : null;
                    if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                    float key = biggest ? -body.healthComponent.fullCombinedHealth : (body.corePosition - center).sqrMagnitude;
                    if (key < bestKey)
                    {
                        bestKey = key;
                        best = body;
                    }
                }
            }
            return best;
        }
    }
}
