using System;
using System.Collections.Generic;
using System.Text;
using TorvoNex.Army;
using TorvoNex.Mode;
using TorvoNex.Orders;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Dev
{
    /// <summary>
    /// AI validation probe. Reads what the heroes themselves see (TorvoNex.Orders.Perception,
    /// exposed through every HeroBrain) and accumulates per-hero behaviour stats, so a scripted run
    /// can be checked against known answers instead of eyeballed. Server-side, on the fixed-update tick.
    ///
    /// Attached to the run container through Ensure; the `hc_ai` command (reset, report, trace) talks to it.
    /// Counters reset when the probe is enabled, so a report always describes one engagement.
    /// </summary>
    internal sealed partial class AiProbe : MonoBehaviour
    {
        internal static AiProbe Instance { get; private set; }

        // Sampling cadence. 0.25s resolves a 5 m/s mover to a quarter body per sample and
        // is coarse enough to cost nothing.
        private const float SampleInterval = 0.25f;

        /// <summary>How far an enemy counts as "within reach" for combat accounting.</summary>
        private const float ReachMeters = 30f;

        /// <summary>A skill cast inside this many seconds of the previous one still counts as
        /// engaging, not as passive time.</summary>
        private const float AttackGraceSeconds = 1.5f;

        /// <summary>Distance from where the order was received that counts as having reacted to a
        /// newly issued order.</summary>
        private const float ReactMeters = 1.5f;

        /// <summary>A hold order is settled once its holder is back inside the hold radius plus this slack.</summary>
        private const float HoldSettleSlack = 1f;

        /// <summary>Standing below this speed while in reach counts as "stood around" passivity.</summary>
        private const float StandingSpeed = 1.5f;

        /// <summary>How close to its destination an order must get to count as arrived rather than dropped.</summary>
        private const float DoneMeters = 5f;

        /// <summary>How often the trace line is written while tracing is on.</summary>
        private const float TraceInterval = 1f;

        private readonly Dictionary<Hero, Stats> stats = new Dictionary<Hero, Stats>();

        private float sampleTimer;
        private float traceTimer;

        private float startedAt;

        /// <summary>Emit the one-per-second sample line, so an observer can
        /// follow a scripted run heartbeat-style.</summary>
        private bool trace;

        /// <summary>Idempotent accessor: finds or attaches the one probe on the run
        /// container. Null outside a run.</summary>
        internal static AiProbe Ensure()
        {
            TorvoNexRun run = TorvoNexRun.Instance;
            if (run == null)
            {
                return null;
            }
            AiProbe probe = run.GetComponent<AiProbe>();
            // Unity's bool conversion also treats a destroyed component as absent.
            return probe
                ? probe
                : run.gameObject.AddComponent<AiProbe>();
        }

        private void OnEnable()
        {
            Instance = this;
            GlobalEventManager.onServerDamageDealt += OnDamage;
            EquipmentSlot.onServerEquipmentActivated += OnEquipment;
            ResetStats();
        }

        private void OnDisable()
        {
            GlobalEventManager.onServerDamageDealt -= OnDamage;
            EquipmentSlot.onServerEquipmentActivated -= OnEquipment;
            foreach (Stats s in stats.Values)
            {
                Unhook(s);
            }
            stats.Clear();
            // Only clear the static if it still points here, so a probe enabled meanwhile keeps
            // its registration.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>Resets every counter and re-bases hero kill counts, so a report describes the
        /// engagement from the first sample it makes.</summary>
        internal void ResetStats()
        {
            // Unsubscribe before clearing, so no skill handler keeps writing into discarded Stats.
            foreach (Stats s in stats.Values)
            {
                Unhook(s);
            }
            stats.Clear();
            startedAt = Time.time;
        }

        /// <summary>Start or stop the one-per-second sample line. Off by default.</summary>
        internal void SetTrace(bool on)
        {
            trace = on;
        }

        private Stats For(Hero hero)
        {
            if (!stats.TryGetValue(hero, out Stats s))
            {
                // The kill baseline is taken when a hero is first seen after a reset, so kills in
                // the report are only those made since.
                s = new Stats { killsAtStart = hero.Kills };
                stats[hero] = s;
            }
            return s;
        }

        private static void Unhook(Stats stats)
        {
            if (stats.body && stats.onSkill != null)
            {
                stats.body.onSkillActivatedServer -= stats.onSkill;
            }
            stats.body = null;
            stats.onSkill = null;
        }

        // DAMAGE

        // Damage is counted from the server damage event rather than sampled, so burst is credited to the
        // hero that dealt it and one arriving in a single frame between samples is not lost.
        private void OnDamage(DamageReport report)
        {
            if (report is null)
            {
                return;
            }
            // Damage from a hero's summon is credited to the hero that owns it.
            Hero dealer = HeroMarker.Of(
                report.attackerMaster)
                      ?? HeroMarker.Of(
                      report.attackerOwnerMaster);
            if (dealer != null)
            {
                For(dealer).dealt += report.damageDealt;
            }
            Hero victim = HeroMarker.Of(report.victimMaster);
            if (victim != null)
            {
                For(victim).taken += report.damageDealt;
            }
        }

        private void OnEquipment(EquipmentSlot slot, EquipmentIndex _)
        {
            Hero hero = slot && slot.characterBody
                ? HeroMarker.Of(slot.characterBody)
                : null;
            if (hero != null)
            {
                For(hero).equipment++;
            }
        }

        // SAMPLING

        private void FixedUpdate()
        {
            if (!NetworkServer.active)
            {
                return;
            }
            TorvoNexRun run = TorvoNexRun.Instance;
            if (run == null)
            {
                return;
            }

            sampleTimer -= Time.fixedDeltaTime;
            if (sampleTimer > 0f)
            {
                return;
            }
            // The timer is reset, not carried over, so leftover time is lost. Each sample is still
            // credited as exactly SampleInterval below.
            sampleTimer = SampleInterval;

            foreach (Hero hero in run.Army.Heroes)
            {
                Sample(hero, SampleInterval);
            }

            if (!trace)
            {
                return;
            }
            // The trace timer runs in sample steps, so with a 0.25 s sample and 1 s trace interval
            // a line is written every fourth sample.
            traceTimer -= SampleInterval;
            if (traceTimer > 0f)
            {
                return;
            }
            traceTimer = TraceInterval;
            var sb = new StringBuilder(
                string.Format(
                    "hc_ai trace t={0:0.0}", Time.time - startedAt));
            foreach (Hero hero in run.Army.Heroes)
            {
                sb.Append("\n  ").Append(TraceLine(hero));
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        private void Sample(Hero hero, float dt)
        {
            Stats s = For(hero);
            CharacterBody body = hero.Body;
            HeroBrain brain = hero.Brain;
            bool dead = !body || !body.healthComponent ||
                        !body.healthComponent.alive || !brain;
            if (dead)
            {
                // Deaths are counted on the alive-to-dead edge only. A hero first sampled dead
                // starts with wasAlive false and adds no death.
                if (s.wasAlive)
                {
                    s.deaths++;
                }
                s.wasAlive = false;
                return;
            }
            s.wasAlive = true;

            if (body != s.body)
            {
                // A respawn brings a new CharacterBody. Drop the old subscription first, or a body
                // that lingers would keep firing into these stats.
                Unhook(s);
                s.body = body;
                // The handler captures this Stats and this body, so a respawned hero's new body
                // gets its own subscription. Skills cast by the previous body never land on the
                // new one.
                s.onSkill = skill => OnSkill(s, body, skill);
                body.onSkillActivatedServer += s.onSkill;
            }

            s.alive += dt;

            // Behaviour mode over time.
            if (brain.Fleeing)
            {
                s.flee += dt;
            }
            switch (brain.Mode)
            {
                case BrainMode.Fight:
                    s.fight += dt;
                    break;
                case BrainMode.Go:
                    s.go += dt;
                    break;
                case BrainMode.Cast:
                    s.cast += dt;
                    break;
                default:
                    s.idle += dt;
                    break;
            }

            Vector3 pos = body.footPosition;
            var vel = body.characterMotor
                ? body.characterMotor.velocity
                : Vector3.zero;
            // Vertical speed is dropped so falling or jumping in place does not count as moving.
            vel.y = 0f;
            // Comparing squared speed with 1 means under 1 m/s horizontally while in Go mode
            // counts as stalled.
            if (brain.Mode == BrainMode.Go && vel.sqrMagnitude < 1f)
            {
                s.stalled += dt;
            }

            // "Stuck" as the brain reports it, on the rising edge only.
            if (brain.Stuck && !s.wasStuck)
            {
                s.stuckEpisodes++;
            }
            s.wasStuck = brain.Stuck;

            // Zone discipline, counted only while a zone is set.
            if (brain.ZoneRadius > 0f)
            {
                // Zone time counts only while the brain reports a positive radius. Distance is
                // horizontal, so height does not push a hero out.
                s.zone += dt;
                Vector3 flat = pos - brain.ZoneCenter;
                flat.y = 0f;
                if (flat.magnitude <= brain.ZoneRadius)
                {
                    s.inZone += dt;
                }
            }

            // Hold-radius drift. A hold is settled once the holder has been inside its radius; from
            // then on the distance from the anchor is how far it drifted off.
            Order order = brain.Current;
            if (order != null &&
                order.Kind == OrderKind.Hold)
            {
                Vector3 flat = pos - order.Point;
                flat.y = 0f;
                // A new hold order must settle again before drift is measured. holdDrift itself
                // keeps its maximum across all holds since the reset.
                if (order != s.holdOrder)
                {
                    s.holdOrder = order;
                    s.holdSettled = false;
                }
                if (flat.magnitude <= AiTuning.HoldRadius.Value + HoldSettleSlack)
                {
                    s.holdSettled = true;
                }
                if (s.holdSettled)
                {
                    s.holdDrift = Mathf.Max(
                        s.holdDrift, flat.magnitude);
                }
            }

            bool enemyNear = NearestSeenEnemy(body, out float distance);

            // Combat time (within reach of something they can see), and what they did with it.
            if (enemyNear)
            {
                s.combat += dt;

                // Passivity: a hero that recently cast a skill, is fleeing, or holds an order that
                // forbids the fight is not slacking. Only the rest counts.
                bool passive = !brain.Fleeing && FightAllowed(order) &&
                               Time.time - s.lastSkill >= AttackGraceSeconds;
                if (passive)
                {
                    s.passive += dt;
                    // Squared comparison: below 1.5 m/s horizontally counts as standing.
                    if (vel.sqrMagnitude < StandingSpeed * StandingSpeed)
                    {
                        s.standing += dt;
                    }
                }
            }

            TrackOrder(s, order, pos);
        }

        private static void OnSkill(
            Stats stats, CharacterBody body, GenericSkill skill)
        {
            if (!body || !body.skillLocator)
            {
                return;
            }
            int slot =
                (int)body.skillLocator.FindSkillSlot(skill);
            // Slots outside the four tallied entries are not counted, but the cast still refreshes
            // lastSkill.
            if (slot >= 0 && slot < stats.skills.Length)
            {
                stats.skills[slot]++;
            }
            stats.lastSkill = Time.time;
        }

        private static bool FightAllowed(Order order)
        {
            return order is null ||
                   order.Kind != OrderKind.Move &&
                   order.Kind != OrderKind.Retreat &&
                   order.Kind != OrderKind.HealLead &&
                   order.Kind != OrderKind.Cast;
        }

        // ORDERS

        private static bool NearestSeenEnemy(CharacterBody self, out float distance)
        {
            distance = float.MaxValue;
            CharacterBody nearest = null;
            TeamIndex friendly = self.teamComponent
                ? self.teamComponent.teamIndex
                : TeamIndex.Player;
            Vector3 core = self.corePosition;
            // Every team except the hero's own and neutral is scanned for enemies.
            for (TeamIndex team = TeamIndex.Neutral; team < TeamIndex.Count; team++)
            {
                if (team == friendly || team == TeamIndex.Neutral)
                {
                    continue;
                }
                var members = TeamComponent.GetTeamMembers(team);
                for (int i = 0; i < members.Count; i++)
                {
                    CharacterBody body = members[i]
                        ? members[i].body
                        : null;
                    if (!body || !Perception.IsTargetable(body, friendly))
                    {
                        continue;
                    }
                    float d = (body.corePosition - core).magnitude;
                    if (d < distance)
                    {
                        distance = d;
                        nearest = body;
                    }
                }
            }
            // Only the single nearest enemy is tested for line of sight. If it is behind cover, a
            // farther visible enemy does not make this true.
            if (!nearest || distance > ReachMeters)
            {
                return false;
            }
            // An enemy behind cover is not counted as in reach.
            return Perception.HasLineOfSight(
                self.inputBank
                    ? self.inputBank.aimOrigin
                    : core,
                nearest.corePosition);
        }

        /// <summary>Accounts how each order ran out: arrived at its destination, or dropped, and how
        /// quickly the hero reacted to it.</summary>
        private void TrackOrder(Stats s, Order order, Vector3 pos)
        {
            // Order identity is by reference, so a re-issued order with the same target counts as
            // new.
            if (order != s.order)
            {
                // The order this hero has just stopped carrying: played out, or dropped.
                if (s.order != null && HasPlace(s.order))
                {
                    Vector3 destination = s.order.Destination();
                    Vector3 off = destination - pos;
                    // Height difference counts at 0.4 weight. A hero 10 m below its destination
                    // and level with it is 4 m off, inside DoneMeters.
                    off.y *= 0.4f;
                    if (off.magnitude <= DoneMeters)
                    {
                        s.done++;
                        // Observed traversal speed: a 700 m order played
                        // out in 100 s is 7 m/s of real movement. Arrival only; drops are excluded.
                        float span = Time.time - s.order.startedAt;
                        // Speed is measured from where the hero was when the order was first seen
                        // to the destination, horizontally. 70 m covered in 10 s gives 7 m/s.
                        Vector3 travelled = destination - s.orderStart;
                        travelled.y = 0f;
                        // Very short spans are skipped so a near-zero divisor cannot produce a
                        // huge speed.
                        if (span > 0.5f)
                        {
                            s.speedSum += travelled.magnitude / span;
                        }
                    }
                    else
                    {
                        s.dropped++;
                    }
                }
                // Orders issued before the last reset are ignored. That keeps reaction times from
                // an earlier engagement out of this report.
                s.order = order != null && order.Issued >= startedAt
                    ? order
                    : null;
                s.orderStart = pos;
                s.orderReacted = false;
                if (s.order == null)
                {
                    return;
                }
            }

            if (order is null || s.order == null ||
                s.orderReacted || !HasPlace(order))
            {
                return;
            }
            // Reaction distance is measured from where the hero stood when the order was first
            // sampled, not where it was issued.
            Vector3 travel = pos - s.orderStart;
            travel.y = 0f;
            if (travel.magnitude < ReactMeters)
            {
                return;
            }
            s.orderReacted = true;
            s.reacted++;
            // Reaction time runs from the order's Issued time, so it includes up to one sample
            // interval before the probe noticed it.
            s.reactSum += Time.time - order.Issued;
        }

        private static bool HasPlace(Order o)
        {
            return o.Kind == OrderKind.Move ||
                   o.Kind == OrderKind.AttackMove ||
                   o.Kind == OrderKind.Retreat;
        }

        // REPORT

        /// <summary>Army totals plus each hero's own line, ready to print to the console.</summary>
        internal string Report()
        {
            float span = Time.time - startedAt;
            var sb = new StringBuilder(
                string.Format("hc_ai report: {0:0}s", span));
            TorvoNexRun run = TorvoNexRun.Instance;
            if (run == null)
            {
                return sb.Append(" (no run)").ToString();
            }

            float combat = 0f, passive = 0f, standing = 0f, dealt = 0f;
            int deaths = 0;
            foreach (Hero hero in run.Army.Heroes)
            {
                Stats s = For(hero);
                // Floor of 0.01 s avoids dividing by zero. A hero never sampled alive shows 0% in
                // each mode.
                float alive = Mathf.Max(0.01f, s.alive);
                sb.Append(string.Format(
                    "\n  {0} alive {1:0}s | idle {2:P0} fight {3:P0} go {4:P0} cast {5:P0} flee {6:P0}",
                    hero,
                    s.alive,
                    s.idle / alive,
                    s.fight / alive,
                    s.go / alive,
                    s.cast / alive,
                    s.flee / alive));
                sb.Append(string.Format(
                    " | combat {0:0}s passive {1:0.0}s ({2:P0}) standing {3:0.0}s stalled {4:0.0}s stuck {5}",
                    s.combat,
                    s.passive,
                    s.combat > 0f ? s.passive / s.combat : 0f,
                    s.standing,
                    s.stalled,
                    s.stuckEpisodes));
                sb.Append(string.Format(
                    " | skills [{0},{1},{2},{3}] dmg {4:0} ({5:0}/s) taken {6:0} deaths {7} kills {8}",
                    s.skills[0],
                    s.skills[1],
                    s.skills[2],
                    s.skills[3],
                    s.dealt,
                    s.dealt / alive,
                    s.taken,
                    s.deaths,
                    hero.Kills - s.killsAtStart));
                sb.Append(string.Format(
                    " | orders done {0} dropped {1} react {2:0.00}s speed {3:0.0}m/s holdDrift {4:0.0}m",
                    s.done,
                    s.dropped,
                    s.reacted > 0
                        ? s.reactSum / s.reacted
                        : 0f,
                    s.done > 0
                        ? s.speedSum / s.done
                        : 0f,
                    s.holdDrift));
                // The zone line appears only if a zone was set at some sample.
                if (s.zone > 0f)
                {
                    sb.Append(string.Format(
                        " | in zone {0:P0} of {1:0}s",
                        s.inZone / s.zone,
                        s.zone));
                }
                if (s.equipment > 0)
                {
                    sb.Append(string.Format(
                        " | equipment used {0}",
                        s.equipment));
                }

                combat += s.combat;
                passive += s.passive;
                standing += s.standing;
                dealt += s.dealt;
                deaths += s.deaths;
            }
            // Same floor for the army total. With no combat time the ratios print as 0%.
            float total = Mathf.Max(0.01f, combat);
            // The army damage rate divides by at least 1 s, so a report right after a reset does
            // not blow up.
            sb.Append(string.Format(
                "\n  ARMY passive {0:P0} standing {1:P0} of {2:0}s in reach, ",
                passive / total,
                standing / total,
                combat) +
                      string.Format(
                          "damage {0:0} ({1:0}/s), deaths {2}",
                          dealt,
                          dealt / Mathf.Max(1f, span),
                          deaths));
            return sb.ToString();
        }

        private sealed class Stats
        {
            internal float alive;
            internal float idle;
            internal float fight;
            internal float go;
            internal float cast;
            internal float flee;
            internal float combat;
            internal float passive;
            internal float standing;
            internal float stalled;

            // Hold-order integrity: worst distance a hero has wandered from a settled hold anchor.
            internal float holdDrift;
            // Zone discipline: time with a staging zone set, and time of that spent inside the radius.
            internal float zone;
            internal float inZone;
            internal float dealt;
            internal float taken;
            internal int deaths;
            internal int killsAtStart;
            internal int stuckEpisodes;
            internal int done;
            internal int dropped;
            internal int reacted;
            internal int equipment;
            internal float reactSum;
            internal float speedSum;
            internal bool wasAlive;
            internal bool wasStuck;
            internal bool holdSettled;
            internal Order holdOrder;
            internal Order order;
            internal Vector3 orderStart;
            internal bool orderReacted;
            internal CharacterBody body;
            internal Action<GenericSkill> onSkill;
            internal readonly int[] skills = new int[4];
            /// <summary>
            /// Starts far in the past so the first sample is never inside the cast grace window.
            /// </summary>
            internal float lastSkill = -100f;
        }
    }
}
