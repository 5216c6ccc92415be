using System.Collections.Generic;
using TorvoNex.Army;
using TorvoNex.Dev;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace TorvoNex.Orders
{
    /// <summary>
    /// The driver for one hero: it looks at the battlefield, decides what to do and feeds the
    /// body's <see cref="BaseAI"/>. The game's own AI still runs the skills and the aiming.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class is a coordinator. <see cref="TargetPicker"/> picks targets,
    /// <see cref="SurvivalInstinct"/> handles a hero that is losing, and
    /// <see cref="EnemySeeker"/> and <see cref="LootErrands"/> handle the errands. What remains
    /// here is the tactic — each order turned into a goal and a tether — and the loop that
    /// runs them.
    /// </para>
    /// <para>
    /// The fixed things a character does are on its <see cref="HeroProfile"/>.
    /// </para>
    /// </remarks>
    public sealed partial class HeroBrain : MonoBehaviour
    {
        // How close a hero has to get to count as arrived.
        private const float ArriveDistance = 3.2f;
        // Height differences count for less than walking, so a hero one floor above its point still arrives.
        private const float ArriveVerticalShare = 0.4f;
        // A hero further than this from its goal sprints.
        private const float SprintBeyond = 10f;
        // Walking between fights is slow on purpose; a hero far behind its point turns the sprint on again.
        private const float IdleSprintBeyond = 22f;
        private const float GoalMovedReplan = 2f;
        // Slack beyond the hold radius before a holding hero walks back to its spot.
        private const float HoldSlack = 2f;
        // How far past its reach a melee hero holding a spot looks for a target.
        private const float MeleeHoldReach = 4.5f;
        // A follower closes to this distance of its leader, and sprints when further than FollowSprintBeyond.
        private const float FollowDistance = 7.5f;
        private const float FollowSprintBeyond = 20f;
        // ...and will fight only while nearer than this to that leader.
        private const float FollowFightDistance = 22f;
        // ...and will pick a target as far as this of the leader.
        private const float FollowAcquire = 28f;
        // ...and never steps further from him to take one.
        private const float FollowLeash = 26f;
        // Share of the zone radius inside which a defensive hero fights.
        private const float ZoneFightShare = 0.85f;
        // Enemies within this of the hero count as near.
        private const float BurstRadius = 20f;
        // A hero is low at this multiple of its retreat level.
        private const float LowHealthShare = 1.6f;
        /// <summary>
        /// Seconds without progress or a hit before an enemy counts as out of reach; see
        /// WatchEngagement.
        /// </summary>
        private const float AttackingGrace = 1.2f;
        // Movement small enough to count as no progress.
        private const float ProgressMeters = 1.5f;
        /// <summary>
        /// Seconds the picker passes over an enemy marked out of reach.
        /// </summary>
        private const float UnreachableMemory = 8f;
        // A melee hero is in reach of its enemy within this distance.
        private const float MeleeHitReach = 6f;
        /// <summary>
        /// Extra seconds of patience for a big enemy.
        /// </summary>
        private const float BigTargetPatience = 2f;
        // A hero away from its post defends itself against enemies within this.
        private const float SelfDefenseRadius = 25f;
        // Strikes at an unreachable attack target before the order gives up.
        private const int FocusStrikesToGiveUp = 3;
        // How long an attack order waits for a target that cannot be targeted.
        private const float LostTargetSeconds = 3f;
        // What a hero falls back on when its skills give no usable range at all.
        private const float DefaultAttackRange = 30f;
        // The shortest attack range a hero is given.
        private const float MinAttackRange = 4f;
        // Below this attack range a character on the fallback profile counts as melee.
        private const float MeleeRangeLimit = 10f;
        // A non-melee hero on the fallback profile holds at most this off.
        private const float FallbackStandoff = 18f;
        // A cast order that cannot finish within this stops the hero.
        private const float CastTimeout = 3f;

        public Stance Stance;
        public Vector3 Anchor;
        // While a defensive hero has a reserved spot, its standing point is that spot.
        public Vector3 ZoneCenter;
        public float ZoneRadius;

        public Army.Hero Hero { get; internal set; }
        public Order Current { get; private set; }
        public int QueuedCount => queue.Count;
        public IReadOnlyList<Order> Queue => queue;
        /// <summary>Says a hero could not carry an interaction out, and why.</summary>
        public static event System.Action<Army.Hero, GameObject, InteractFailure> InteractFailed;

        // What is being played this frame.
        public BrainMode Mode { get; private set; }
        public Vector3 Goal { get; private set; }
        public bool Sprint { get; private set; }
        public CharacterBody Enemy { get; private set; }
        public Tether Tether { get; private set; }
        public bool StandStill { get; private set; }
        public readonly bool[] AutoSlot = { true, true, true, true, true };
        public bool MobilitySkills { get; private set; } = true;
        public int CastSlot { get; private set; } = -1;
        public Vector3 CastPoint { get; private set; }
        public CharacterBody CastTarget { get; private set; }

        /// <summary>
        /// Bumped whenever what the brain wants changes, so the controller can decide whether
        /// the game's AI needs re-aiming at the new target.
        /// </summary>
        public int IntentVersion { get; private set; }

        public string DebugState { get; private set; } = "";
        public float TargetDistance { get; private set; } = float.MaxValue;
        public float AttackRange { get; private set; } = DefaultAttackRange;
        // The longest range of a skill the hero may spend, mobility and escapes excluded,
        // never less than AttackRange.
        public float SkillReach { get; private set; } = DefaultAttackRange;
        // A skill declaring a huge range would otherwise let a hero pick an enemy across the map.
        private const float MaxAttackRange = 60f;
        public int EnemiesNear { get; private set; }
        public bool LowHealth { get; private set; }
        public bool TargetIsBig { get; private set; }
        public bool Stuck { get; internal set; }

        // True between taking to your heels and seeing enemies again out of the way.
        public bool Fleeing => survival.Fleeing;

        // True for anything that has the hero running from a fight — an orderly retreat or a rout.
        public bool Escaping => Fleeing || (Current != null && Current.Kind == OrderKind.Retreat);

        // Distance between what this body hits at and where its target stands.
        private const float RangeMargin = 2f;
        // However short the range its skills declare, a ranged hero never stands on top of what it fights.
        private const float MinFightRange = 6f;

        /// <summary>
        /// Whatever the first lookup returns is cached; a Hero or survivor set later does not
        /// change it.
        /// </summary>
        public HeroProfile Profile => profile ??=
            ProfileStore.For(Hero != null && Hero.Survivor ? Hero.Survivor.cachedName : null);

        // A character with its own profile is melee when it has no standoff; one on the
        // fallback profile is melee when its attack range is short.
        public bool Melee => IsFallbackProfile ? AttackRange < MeleeRangeLimit : Profile.standoff <= 0f;
        private bool IsFallbackProfile => Profile.survivor == "*";

        /// <summary>
        /// Standoff 15 with attack range 30 gives min(15, 28) = 15. Standoff 15 with attack range 7
        /// gives min(15, 5) = 5, raised to 6.
        /// </summary>
        public float FightRange =>
            Melee ? 0f
            : Mathf.Max(MinFightRange, Mathf.Min(IsFallbackProfile ? FallbackStandoff : Profile.standoff, AttackRange - RangeMargin));

        // ----- brain state -----

        private readonly List<Order> queue = new List<Order>(4);
        private readonly TargetPicker picker = new TargetPicker();
        private readonly SurvivalInstinct survival = new SurvivalInstinct();
        private readonly EnemySeeker seeker = new EnemySeeker();

        private HeroProfile profile;
        private LootErrands loot;
        private BaseAI ai;
        private CharacterBody lastBody;
        private bool initialised;
        private bool rangeKnown;
        private float thinkTimer;
        private float castStarted;
        private Vector3 zoneSpot, zoneSpotKey;
        private float zoneSpotRadius;
        private CharacterBody watchTarget;
        private float watchBest, watchSince;

        private void Awake()
        {
            loot = new LootErrands(this);
            // Spread the heroes' thinking over the interval.
            thinkTimer = Random.Range(0f, AiTuning.ThinkInterval.Value);
        }

        // ----------------------------------------------------------------
        // Orders coming in from the player
        // ----------------------------------------------------------------

        public void Issue(Order order, bool queued)
        {
            if (order == null) return;
            order.Issued = Time.time;
            if (!queued)
            {
                // An order that is not queued replaces everything, the current order included.
                queue.Clear();
                Current = null;
            }
            queue.Add(order);
            // Zeroing the timer makes the next FixedUpdate think, so an idle hero starts at once.
            if (Current == null) thinkTimer = 0f;
        }

        // A system asking for a trip, going ahead of the play. It runs now and comes back after.
        public void Errand(Order order, bool queued)
        {
            if (order == null) return;
            order.Issued = Time.time;
            order.Errand = true;
            if (!queued)
            {
                // An errand that is not queued clears only other errands; the play is kept.
                for (int i = queue.Count - 1; i >= 0; i--)
                    if (queue[i].Errand) queue.RemoveAt(i);
                if (Current != null && Current.Errand) Current = null;
            }
            // What was being done goes back as if the hero had never looked up.
            if (Current != null && !Current.Errand)
            {
                var abandoned = Current;
                Current = null;
                switch (abandoned.Kind)
                {
                    case OrderKind.Stop:
                    case OrderKind.Cast:
                        break; // point moments; running them again would do them again
                    case OrderKind.Hold:
                        // Inserted front-first, so the queue reads Move to the hold point, then
                        // the Hold: the hero walks back before holding.
                        queue.Insert(0, abandoned);
                        queue.Insert(0, new Order { Kind = OrderKind.Move, Point = abandoned.Point, Issued = Time.time });
                        break;
                    default:
                        queue.Insert(0, abandoned);
                        break;
                }
            }
            // And it goes behind the trips already on the road, ahead of the play.
            int insert = 0;
            // Current is null or an errand here, so the new errand goes after the last queued
            // errand: [errand, errand, move] puts it at index 2.
            if (Current == null || Current.Errand)
                for (int i = 0; i < queue.Count; i++)
                    if (queue[i].Errand) insert = i + 1;
            queue.Insert(insert, order);
            if (Current == null) thinkTimer = 0f;
        }

        public bool HasErrands
        {
            get
            {
                if (Current != null && Current.Errand) return true;
                for (int i = 0; i < queue.Count; i++)
                    if (queue[i].Errand) return true;
                return false;
            }
        }

        // Where the hero is to be by the time it would pick the play up again.
        public Vector3 ErrandsEnd(Vector3 here)
        {
            Vector3 at = here;
            if (Current != null && Current.Errand) at = Current.Destination();
            // Later errands overwrite earlier ones, so this is the last errand's destination; with
            // none, it is the given position.
            for (int i = 0; i < queue.Count; i++)
                if (queue[i].Errand) at = queue[i].Destination();
            return at;
        }

        public void ClearOrders(bool setAnchorHere)
        {
            queue.Clear();
            Current = null;
            Enemy = null;
            if (setAnchorHere && Hero != null && Hero.Body) Anchor = Hero.Body.footPosition;
            thinkTimer = 0f;
        }

        public void SetStance(Stance s) => Stance = s;

        internal int CountChestsToSeek()
        {
            var pos = Hero != null && Hero.Body ? Hero.Body.footPosition : Vector3.zero;
            return loot.CountChests(pos);
        }

        internal void NotifyCastPressed()
        {
            // Only a Cast order is finished by this; any other current order is left alone.
            if (Current != null && Current.Kind == OrderKind.Cast) Finish();
        }

        // ----------------------------------------------------------------
        // The loop
        // ----------------------------------------------------------------

        private void FixedUpdate()
        {
            thinkTimer -= Time.fixedDeltaTime;
            if (thinkTimer > 0f) return;
            // Reset to the full interval, not carried over, so the random offset from Awake keeps
            // the heroes spread.
            thinkTimer = AiTuning.ThinkInterval.Value;
            long t0 = Perf.Begin();
            // A failing think leaves the hero idle with no enemy until the next interval.
            try { Think(); }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"HeroBrain.Think failed for {Hero}: {e}");
                Mode = BrainMode.Idle;
                Enemy = null;
            }
            Perf.End(ref Perf.Brain, t0);
        }

        private void Think()
        {
            var self = Hero != null ? Hero.Body : null;
            if (!self || !self.healthComponent || !self.healthComponent.alive)
            {
                Mode = BrainMode.Idle;
                Enemy = null;
                DebugState = "dead";
                return;
            }

            // A new body drops all orders, watches and memories, and waits again for the spawn
            // vehicle.
            if (self != lastBody) ResetForBody(self);

            var pos = self.footPosition;

            // Stay idle until the body has left its spawn vehicle, so the anchor is not set
            // at a position the body is about to leave.
            if (!initialised)
            {
                if (self.currentVehicle)
                {
                    Mode = BrainMode.Idle;
                    DebugState = "in pod";
                    return;
                }
                initialised = true;
                Anchor = pos;
                if (Settings.VerboseLog.Value) Plugin.Log.LogInfo($"{Hero}: anchor set at {pos}");
            }

            // Fetched lazily; the attack range is learned once, on the first think that has the
            // AI.
            if (!ai && Hero.Master) ai = Hero.Master.GetComponent<BaseAI>();
            if (!rangeKnown && ai) LearnAttackRange();

            // Pick up new orders.
            if (Current == null && queue.Count > 0) StartNextOrder(pos);

            UpdateContext(self, pos);

            // Last tick's intent, compared after the decision to bump IntentVersion.
            var wasMode = Mode;
            var wasEnemy = Enemy;
            var wasGoal = Goal;
            int wasSlot = CastSlot;
            // Only the per-tick flags are reset; Mode, Enemy and Goal carry over unless the
            // decision sets them.
            ResetIntent();

            var order = Current;
            // When survival takes over, the order is neither run nor finished and stays current
            // for afterwards.
            if (survival.Update(Hero, self, Profile, FleeAllowed(order)))
                ThinkFlee(pos);
            else if (order == null)
                ThinkIdle(self, pos);
            else
                ThinkOrder(order, self, pos);

            // After the decision, so the watch sees this tick's enemy.
            WatchEngagement(self);
            TargetIsBig = EnemyTraits.IsBig(Enemy);
            TargetDistance = Enemy ? (Enemy.corePosition - self.corePosition).magnitude : float.MaxValue;

            // 4 is 2 m squared: a goal that moves 2 m or less does not bump the version.
            if (Mode != wasMode || Enemy != wasEnemy || CastSlot != wasSlot
                || (Mode == BrainMode.Go && (Goal - wasGoal).sqrMagnitude > 4f))
                IntentVersion++;

            // Last, so the game's AI gets the enemy just decided.
            PushEnemyToAi();
        }

        private void ResetForBody(CharacterBody self)
        {
            lastBody = self;
            initialised = false;
            queue.Clear();
            Current = null;
            Enemy = null;
            watchTarget = null;
            picker.Forget();
            survival.Reset();
            seeker.Reset();
            loot.Reset();
        }

        private void StartNextOrder(Vector3 pos)
        {
            Current = queue[0];
            queue.RemoveAt(0);
            Current.startedAt = Time.time;
            // Set for every order but read only for the Cast timeout.
            castStarted = Time.time;
            if (Current.Kind == OrderKind.Stop)
            {
                // The Stop finishes at once, so the same tick idles from the new anchor.
                Anchor = pos;
                Finish();
            }
        }

        private void ResetIntent()
        {
            Sprint = false;
            StandStill = false;
            MobilitySkills = true;
            Tether = Tether.Free;
            CastSlot = -1;
        }

        private void LearnAttackRange()
        {
            rangeKnown = true;
            var drivers = ai.skillDrivers;
            float primaryMax = 0f, otherMax = 0f;
            var body = Hero.Body;
            for (int i = 0; drivers != null && i < drivers.Length; i++)
            {
                var d = drivers[i];
                // A driver that never fires, or one with no declared range, says nothing about how far a hero fights.
                if (!d || d.skillSlot == SkillSlot.None || d.buttonPressType == AISkillDriver.ButtonPressType.Abstain || float.IsInfinity(d.maxDistance)) continue;
                int s = (int)d.skillSlot;
                // The primary's range is the attack range; any other skill that is not for moving or escaping adds reach.
                if (d.skillSlot == SkillSlot.Primary) primaryMax = Mathf.Max(primaryMax, d.maxDistance);
                if (!SkillGate.IsMobility(Profile, s, body) && Profile.RuleFor(s) != HeroProfile.RuleEscape) otherMax = Mathf.Max(otherMax, d.maxDistance);
            }
            // A primary of 80 m gives 60, one of 2 m gives 4, and no usable primary gives 30.
            AttackRange = primaryMax > 0f ? Mathf.Clamp(primaryMax, MinAttackRange, MaxAttackRange) : DefaultAttackRange;
            // Never below the attack range, and held to 4..60 m like it.
            SkillReach = Mathf.Clamp(Mathf.Max(otherMax, AttackRange), MinAttackRange, MaxAttackRange);
            if (Settings.VerboseLog.Value) Plugin.Log.LogInfo($"{Hero}: attack range {AttackRange:0} m, skill reach {SkillReach:0} m, fight range {FightRange:0} m");
        }

        private void UpdateContext(CharacterBody self, Vector3 pos)
        {
            var health = self.healthComponent;
            // With a retreat level of 0.25, the hero counts as low below 0.4 of its combined
            // health.
            LowHealth = health.combinedHealthFraction < Profile.retreatHealth * LowHealthShare;
            EnemiesNear = Perception.CountEnemies(pos, BurstRadius, self.teamComponent.teamIndex);
        }

        /// <summary>
        /// Fight the enemy inside the tether. <paramref name="mobility"/> says whether mobility
        /// skills may be spent on it; a hero standing still never spends them.
        /// </summary>
        private void Fight(CharacterBody enemy, Tether tether, bool standStill, bool mobility, string state)
        {
            Enemy = enemy;
            Mode = BrainMode.Fight;
            Tether = tether;
            StandStill = standStill;
            MobilitySkills = mobility && !standStill;
            DebugState = state;
        }

        private void GoTo(Vector3 destination, Vector3 pos, float sprintBeyond, string state)
        {
            Enemy = null;
            Mode = BrainMode.Go;
            Goal = destination;
            Sprint = (destination - pos).sqrMagnitude > sprintBeyond * sprintBeyond;
            DebugState = state;
        }

        private void Stand(string state)
        {
            Enemy = null;
            Mode = BrainMode.Idle;
            DebugState = state;
        }

        private TargetPicker.Query Search(Vector3 center, float radius, Tether tether,
            float assist = 0f, bool onlyAttackers = false)
            => new TargetPicker.Query
            {
                Center = center, Radius = radius, AssistRadius = assist,
                Tether = tether, RequireSight = true, OnlyAttackers = onlyAttackers,
            };

        private CharacterBody Pick(CharacterBody self, in TargetPicker.Query q)
            => picker.Pick(self, Melee, SkillReach, q, Enemy);

        // A work order completes rather than turning into a rout.
        private static bool FleeAllowed(Order o)
        {
            if (o == null) return true;
            switch (o.Kind)
            {
                case OrderKind.AttackMove:
                case OrderKind.Attack:
                case OrderKind.Follow:
                case OrderKind.Patrol:
                case OrderKind.SeekEnemies:
                case OrderKind.SeekChests:
                    return true;
                case OrderKind.Interact:
                    return o.Errand;
                default:
                    return false;
            }
        }

        // ----------------------------------------------------------------
        // Surviving a bad situation
        // ----------------------------------------------------------------

        private void ThinkFlee(Vector3 pos) =>
            GoTo(survival.Goal(Hero, pos), pos, 0f, "fleeing");

        // ----------------------------------------------------------------
        // No order: defend the spot and take easy picks-ups
        // ----------------------------------------------------------------

        private void ThinkIdle(CharacterBody self, Vector3 pos)
        {
            bool defensive = ZoneRadius > 0f;
            if (defensive)
                // A defensive hero's post is its own spot in the zone.
                Anchor = ZoneSpot();

            float acquire = Stance == Stance.Aggressive ? Profile.acquireAggressive : Profile.acquireDefensive;
            // A defensive hero fights inside most of its zone; any other hero within its leash of the anchor.
            Tether spot = defensive
                ? new Tether(ZoneCenter, ZoneRadius * ZoneFightShare)
                : new Tether(Anchor, Stance == Stance.Aggressive ? Profile.leashAggressive : Profile.leashDefensive);

            // A passive hero only answers those attacking it, in clear sight, and stays where it stands.
            if (Stance == Stance.Passive)
            {
                var q = Search(pos, acquire, Tether.Free, onlyAttackers: true);
                q.StrictSight = true;
                var v = Pick(self, q);
                // A passive hero's tether is a 0.01 m circle where it stands; it stands still and
                // spends no mobility skills.
                if (v) { Fight(v, new Tether(pos, 0.01f), true, false, "idle: answering fire"); return; }
            }
            else
            {
                var v = Pick(self, Search(pos, acquire, spot, AiTuning.AssistRange.Value));
                if (v) { Fight(v, spot, false, true, "idle: fighting"); return; }

                // A hero outside its own leash still defends itself where it stands.
                if (!defensive && !spot.Contains(pos))
                {
                    Tether at = new Tether(pos, SelfDefenseRadius);
                    var found = Pick(self, Search(pos, SelfDefenseRadius, at));
                    if (found) { Fight(found, at, false, true, "idle: defending itself"); return; }
                }
            }

            // A quiet stretch away from a defended spot is chest time.
            bool quiet = !defensive && EnemiesNear == 0 && self.outOfDanger;
            // Thinks again on the next tick rather than waiting out the interval.
            if (loot.TryNearbyTrip(pos, quiet)) { Stand("idle: going for loot"); thinkTimer = 0f; return; }

            ReturnToAnchor(pos);
        }

        private void ReturnToAnchor(Vector3 pos)
        {
            // Full 3D distance plus 1 m of slack, 4.2 m in all, unlike Arrived, which counts
            // height for less.
            if ((pos - Anchor).magnitude > ArriveDistance + 1f)
                GoTo(Anchor, pos, IdleSprintBeyond, "idle: returning to post");
            else
                Stand("idle");
        }

        // The spot a defensive hero holds: on in from the centre, on the ground, and chosen by
        // hero, so the team stands in a rough ring rather than in one cluster. Goes with the zone.
        private Vector3 ZoneSpot()
        {
            // Recomputed only when the centre moves over 1 m or the radius changes by over 1.5 m;
            // otherwise the spot holds still.
            if ((ZoneCenter - zoneSpotKey).sqrMagnitude > 1f || Mathf.Abs(ZoneRadius - zoneSpotRadius) > ProgressMeters)
            {
                zoneSpotKey = ZoneCenter;
                zoneSpotRadius = ZoneRadius;
                int id = Hero != null ? Hero.Id : 0;
                // Consecutive ids land in different bands, so a small group reads as a ring.
                float angle = id * 2.39996322972865f; // the golden angle keeps consecutive ids apart
                // (id * 7) % 5 runs 0..4, giving bands from 0.22 to 0.56 of the radius: id 1 gets
                // 0.39, id 2 gets 0.56, id 3 gets 0.305.
                float band = ZoneRadius * (0.22f + 0.34f * (((id * 7) % 5) / 4f));
                var offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * band;
                zoneSpot = Formation.SnapToGround(ZoneCenter + offset);
            }
            return zoneSpot;
        }

        // ----------------------------------------------------------------
        // Running an order
        // ----------------------------------------------------------------

        private void ThinkOrder(Order o, CharacterBody self, Vector3 pos)
        {
            switch (o.Kind)
            {
                case OrderKind.Move:
                    GoTo(o.Point, pos, SprintBeyond, "move");
                    // Arriving makes the order point the new post.
                    if (Arrived(pos, o.Point)) { Anchor = o.Point; Finish(); }
                    break;

                case OrderKind.Retreat:
                    // A retreat always sprints.
                    GoTo(o.Point, pos, 0f, "retreat");
                    if (Arrived(pos, o.Point)) { Anchor = o.Point; Finish(); }
                    break;

                case OrderKind.AttackMove:
                    ThinkAttackMove(o, o.Point, self, pos, false);
                    break;

                case OrderKind.Patrol:
                    ThinkAttackMove(o, o.patrolToSecond ? o.Point2 : o.Point, self, pos, true);
                    break;

                case OrderKind.Attack:
                    ThinkAttack(o, self, pos);
                    break;

                case OrderKind.Hold:
                    ThinkHold(o, self, pos);
                    break;

                case OrderKind.Follow:
                    ThinkFollow(o, self, pos);
                    break;

                case OrderKind.Interact:
                    ThinkInteract(o, self, pos);
                    break;

                case OrderKind.Cast:
                    Enemy = null;
                    Mode = BrainMode.Cast;
                    CastSlot = o.Slot;
                    CastPoint = o.Point;
                    CastTarget = o.Target ? o.Target.GetComponent<CharacterBody>() : null;
                    DebugState = "cast";
                    // castStarted was set when the order started, so the cast has 3 s in all.
                    if (Time.time - castStarted > CastTimeout) Finish();
                    break;

                case OrderKind.SeekEnemies:
                    ThinkSeekEnemies(self, pos);
                    break;

                case OrderKind.SeekChests:
                    ThinkSeekChests(self, pos);
                    break;

                default:
                    Finish();
                    break;
            }
        }

        // Walk to the destination, but stop and fight anything within the aggro radius,
        // tethered to where the fight began.
        private void ThinkAttackMove(Order o, Vector3 destination, CharacterBody self, Vector3 pos, bool patrol)
        {
            // Until a fight starts, the leash centres on the hero and moves with it; once engaged,
            // it stays where the fight began.
            var leash = new Tether(o.engaged ? o.engagedAt : pos, AiTuning.AttackMoveLeash.Value);
            var found = Pick(self, Search(pos, AiTuning.AttackMoveRange.Value, leash));
            if (found)
            {
                if (!o.engaged) { o.engaged = true; o.engagedAt = pos; }
                Fight(found, leash, false, true, patrol ? "patrol: fighting" : "attack-move: fighting");
                return;
            }

            // Cleared when nothing is found, so the next fight is tethered where it begins.
            o.engaged = false;
            GoTo(destination, pos, SprintBeyond, patrol ? "patrol" : "attack-move");
            if (!Arrived(pos, destination)) return;
            // A patrol never finishes; it flips between its two points on each arrival.
            if (patrol) { o.patrolToSecond = !o.patrolToSecond; return; }

            Anchor = destination;
            Finish();
        }

        private void ThinkAttack(Order o, CharacterBody self, Vector3 pos)
        {
            var target = o.Target ? o.Target.GetComponent<CharacterBody>() : null;
            bool dead = !target || !target.healthComponent || !target.healthComponent.alive;
            // Three strikes from WatchEngagement end the order.
            if (dead || o.unreachableStrikes >= FocusStrikesToGiveUp)
            {
                if (!dead && Settings.VerboseLog.Value)
                    Plugin.Log.LogInfo($"{Hero}: gave up the attack on {target.name} (out of reach)");
                Anchor = pos;
                Finish();
                Stand(dead ? "attack: done" : "attack: out of reach");
                return;
            }

            // A target that cannot be targeted for now is waited for, and given up after a few seconds.
            if (!Perception.IsTargetable(target, self.teamComponent.teamIndex))
            {
                // A negative lostAt means the clock is not running; it starts at the first
                // untargetable tick.
                if (o.lostAt < 0f) o.lostAt = Time.time;
                if (Time.time - o.lostAt > LostTargetSeconds)
                {
                    Anchor = pos;
                    Finish();
                    Stand("attack: target lost");
                    return;
                }
                Stand("attack: waiting for the target");
                return;
            }
            o.lostAt = -1f;

            // An ordered attack is not tethered.
            Fight(target, Tether.Free, false, true, "attack");
        }

        // Walk back to the spot, then fight the best target that comes within the hold radius.
        private void ThinkHold(Order o, CharacterBody self, Vector3 pos)
        {
            float radius = AiTuning.HoldRadius.Value;
            // A radius under 0.5 is raised for the tether but not for the walk-back check.
            var spot = new Tether(o.Point, Mathf.Max(radius, 0.5f));
            // Beyond the radius plus 2 m of slack, the hero walks back and fights nothing on the
            // way.
            if (spot.Distance(pos) > radius + HoldSlack)
            {
                GoTo(o.Point, pos, SprintBeyond, "hold: back to the spot");
                return;
            }

            // A melee hero looks a little past the spot; a ranged one as far as it shoots.
            float reach = Melee ? MeleeHoldReach : AttackRange;
            // The search reaches past the spot by the longer of the skill reach and the hero's own
            // reach.
            float search = radius + Mathf.Max(SkillReach, reach);
            var q = Search(o.Point, search, spot);
            q.StrictSight = true; // holding the spot fights what comes to it, not what is across the map
            var v = Pick(self, q);
            if (v) { Fight(v, spot, false, false, "hold: fighting"); return; }

            // An infinite sprint threshold: this short walk back never sprints.
            if (spot.Distance(pos) > ArriveDistance)
                GoTo(o.Point, pos, float.PositiveInfinity, "hold: back to the spot");
            else
                Stand("hold");
        }

        private void ThinkFollow(Order o, CharacterBody self, Vector3 pos)
        {
            var leader = o.Target ? o.Target.GetComponent<CharacterBody>() : null;
            if (!leader || !leader.healthComponent || !leader.healthComponent.alive)
            {
                Finish();
                Stand("follow: leader gone");
                return;
            }

            var leaderPos = leader.footPosition;
            float dist = (leaderPos - pos).magnitude;

            // Deal with what is near the leader, but keep a leash on him.
            var leash = new Tether(leaderPos, FollowLeash);
            // Fights only while within 22 m of the leader, picking enemies within 28 m of him and
            // staying within 26 m.
            var found = dist < FollowFightDistance
                ? Pick(self, Search(leaderPos, FollowAcquire, leash))
                : null;
            if (found)
            {
                Fight(found, leash, false, true, "follow: fighting");
                return;
            }

            if (dist > FollowDistance)
                GoTo(leaderPos, pos, FollowSprintBeyond, "follow");
            else
                Stand("follow: close");
        }

        // Walk to an interactable and use it. A teleporter is never given up on.
        private void ThinkInteract(Order o, CharacterBody self, Vector3 pos)
        {
            var target = o.Target;
            // A teleporter is used whatever its state; anything else only while unused.
            bool isTeleporter = target && target.GetComponent<TeleporterInteraction>();
            if (!target || (!isTeleporter && Interactables.IsUsed(target)))
            {
                Finish();
                Stand("interact: nothing left");
                return;
            }

            // The point to get to is where a bot can actually stand, not the object's own position.
            if (!o.reachKnown)
            {
                // Worked out once per order, from where the hero stood at the time.
                o.reach = Interactables.ReachPoint(target, pos);
                o.reachKnown = true;
            }

            // Close enough on the ground, and not too far above or below it.
            var toReach = o.reach - pos;
            float up = toReach.y;
            toReach.y = 0f;
            // Within 3 m across and under 4.5 m up or down; the vertical limit reuses
            // MeleeHoldReach.
            bool atIt = toReach.magnitude <= 3f && Mathf.Abs(up) < MeleeHoldReach;

            if (!atIt)
            {
                // Give up after the order's walking budget, or after a while stuck.
                bool tired = Time.time - o.startedAt > o.walkBudget;
                // Being stuck gives up only once the order is over 8 s old; the walking budget
                // applies either way.
                if (!tired && (!Stuck || Time.time - o.startedAt <= 8f))
                {
                    GoTo(o.reach, pos, SprintBeyond, "interact: walking");
                    return;
                }
                if (!isTeleporter)
                {
                    // Told by the player: say so, so a silent order is not mistaken for a working one.
                    if (!o.auto) InteractFailed?.Invoke(Hero, target, InteractFailure.Unreachable);
                    else loot.Skip(target);
                    Finish();
                    Stand("interact: unreachable");
                    return;
                }
                // A teleporter never gives up: it is the objective.
            }

            var interactor = self.GetComponent<Interactor>();
            var interactable = target.GetComponent<IInteractable>();
            string outcome = "interact: used";
            if (interactor && interactable != null)
            {
                var state = interactable.GetInteractability(interactor);
                if (state == Interactability.Available)
                {
                    // One attempt only: the order finishes below whatever happened.
                    interactor.AttemptInteraction(target);
                }
                else if (state == Interactability.ConditionsNotMet)
                {
                    // Usually a price the hero cannot pay.
                    bool gold = Interactables.TryGetPrice(target, out var cost, out int price) && cost == CostTypeIndex.Money;
                    if (!o.auto) InteractFailed?.Invoke(Hero, target, gold ? InteractFailure.NoGold : InteractFailure.CannotPay);
                    outcome = "interact: cannot pay";
                }
            }
            Finish();
            Stand(outcome);
        }

        // ----------------------------------------------------------------
        // Errands: things a hero does off its own bat
        // ----------------------------------------------------------------

        // Fight what is near, otherwise head for the enemy the seeker finds.
        private void ThinkSeekEnemies(CharacterBody self, Vector3 pos)
        {
            // The anchor moves with the hero, so once the errand ends the hero idles where the
            // search left it.
            Anchor = pos;
            var found = Pick(self, Search(pos, AiTuning.AttackMoveRange.Value, Tether.Free));
            if (found) { seeker.Engaged(); Fight(found, Tether.Free, false, true, "seek enemies: fighting"); return; }

            var target = seeker.Update(self, pos, out bool outOfReach);
            if (outOfReach) { Stand("seek enemies: out of reach, next"); return; }
            if (!target) { Stand("seek enemies: none on the map"); return; }

            GoTo(target.footPosition, pos, SprintBeyond, "seek enemies: going");
        }

        // Fight what is near, otherwise plan a trip to the next chest; finish when none is left.
        private void ThinkSeekChests(CharacterBody self, Vector3 pos)
        {
            Anchor = pos;
            var found = Pick(self, Search(pos, Profile.acquireDefensive, Tether.Free));
            if (found) { Fight(found, Tether.Free, false, true, "seek chests: fighting"); return; }

            // Stand is the fallback intent; below this, only DebugState changes.
            Stand("seek chests: looking");
            if (!loot.PlanSeekTrip(pos, out bool waiting, out float distance)) { Finish(); Stand("seek chests: nothing left to buy"); return; }
            if (!waiting) DebugState = $"seek chests: going to one ({distance:0} m)";
        }

        private static bool Arrived(Vector3 pos, Vector3 point)
        {
            // Height counts for little: a hero on a ramp or a stair is at the right place.
            var d = point - pos;
            // 3 m across and 5 m up scales to 2 m up, 3.6 m in all, so the hero has not arrived; 2
            // m across and 5 m up gives 2.83 m and arrives.
            d.y *= ArriveVerticalShare;
            return d.sqrMagnitude <= ArriveDistance * ArriveDistance;
        }

        private void Finish()
        {
            Current = null;
            // Zeroing the timer starts the next order on the next tick.
            thinkTimer = 0f;
        }

        // In reach of the enemy, with a clear line from the aim origin to it.
        private bool InReachAndSeen(CharacterBody self)
        {
            // Melee reach here is 6 m, wider than the 5 m the AI state's pulsed fallback uses.
            if (Perception.DriverDistance(self, Enemy) > (Melee ? MeleeHitReach : AttackRange)) return false;
            return Perception.HasLineOfSight(self.inputBank ? self.inputBank.aimOrigin : self.corePosition, Enemy.corePosition);
        }

        // ----------------------------------------------------------------
        // Pushing the decision into the game's own AI
        // ----------------------------------------------------------------

        private void PushEnemyToAi()
        {
            if (!ai) return;
            if (Mode == BrainMode.Fight && Enemy && Enemy.healthComponent && Enemy.healthComponent.alive)
            {
                // The engine's target is rebuilt only when it points elsewhere, so its state is
                // kept while the enemy stays the same.
                if (ai.currentEnemy.gameObject != Enemy.gameObject)
                {
                    ai.currentEnemy.Reset();
                    ai.currentEnemy.gameObject = Enemy.gameObject;
                    ai.currentEnemy.bestHurtBox = ai.GetBestHurtBox(Enemy.gameObject);
                }
                // Attention is refilled to its full duration on each think while fighting.
                ai.enemyAttention = ai.enemyAttentionDuration;
            }
            else if (ai.currentEnemy.gameObject)
            {
                // Outside a fight, the game's AI is left with no enemy.
                ai.currentEnemy.Reset();
            }
        }
    }
}
