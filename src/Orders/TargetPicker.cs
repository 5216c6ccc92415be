using System.Collections.Generic;
using TorvoNex.Mode;
using RoR2;
using UnityEngine;

namespace TorvoNex.Orders
{
    /// <summary>
    /// A circle the focus may not leave. Only horizontal distance counts; a
    /// zero radius means no tether at all.
    /// </summary>
    public readonly struct Tether
    {
        public readonly Vector3 Center;
        public readonly float Radius;

        public Tether(Vector3 center, float radius)
        {
            Center = center;
            // A negative radius becomes 0, which turns the tether off.
            Radius = Mathf.Max(0f, radius);
        }

        public static Tether Free { get { return default; } }

        public bool Active { get { return Radius > 0f; } }

        public float Distance(Vector3 p)
        {
            Vector3 d = p - Center;
            d.y = 0f;
            return d.magnitude;
        }

        public bool Contains(Vector3 p, float margin = 0f)
        {
            return !Active || Distance(p) <= Radius + margin;
        }

        /// <summary>
        /// The point on the circle's rim nearest `p`, keeping its height.
        /// </summary>
        public Vector3 Clamp(Vector3 p)
        {
            if (!Active) return p;
            Vector3 d = p - Center;
            d.y = 0f;
            float m = d.magnitude;
            if (m <= Radius) return p;
            // Here m > Radius > 0, so the division is safe. For example, with the centre at the
            // origin, radius 10 and p = (20, 5, 0), the result is (10, 5, 0).
            Vector3 q = Center + d * (Radius / m);
            q.y = p.y;
            return q;
        }
    }

    internal sealed class TargetPicker
    {
        static readonly TeamIndex[] HostileTeams = { TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void };

        // Cost terms, in "metres of inconvenience". Cheap nearby trumps strong
        // far away, but a dangerous or wounded body can still win the table.
        const float MeleeClimbFree   = 2.5f;   // some height is a step, not a chase
        const float MeleeClimbCost   = 3f;
        const float MeleeReachUp     = 4f;
        const float FlierOutOfReach  = 25f;
        const float RangedClimbCost  = 0.3f;
        const float ThreatToSelf     = 10f;
        const float ThreatToFriend   = 5f;
        const float MarkBonus        = 25f;    // marked: kill first
        const float HealerBonus      = 8f;
        const float BigBonus         = 6f;     // Stone Titan and friends are the ones that hurt
        const float EliteBonus       = 3f;
        // Danger by what its next hit is worth relative to the hero's pool.
        const float DangerScale       = 40f;
        const float DangerCap         = 8f;

        // A shooter is worth a ranged hero's attention.
        const float ShooterBonus      = 2f;
        const float WoundedBonus      = 8f;   // focus the wounded out
        const float FocusPerFriend    = 3f;
        const int   FocusFriendsCounted = 3;
        const float Stickiness        = 8f;

        const int MaxSightTests = 4;

        internal struct Query
        {
            internal Vector3 Center;
            internal float Radius;
            internal float AssistRadius;
            internal Tether Tether;
            internal bool RequireSight;
            internal bool StrictSight;
            internal bool OnlyAttackers;
        }

        struct Candidate { internal CharacterBody Body; internal float Cost; internal bool NeedsSight; }
        static Candidate[] candidates = new Candidate[64];
        static readonly CharacterBody[] FocusBodies = new CharacterBody[32];
        static readonly int[] FocusCounts = new int[32];

        const int MemorySize = 8;
        readonly CharacterBody[] unreachable = new CharacterBody[MemorySize];
        readonly float[] unreachableUntil = new float[MemorySize];

        internal void MarkUnreachable(CharacterBody enemy, float seconds)
        {
            if (!enemy) return;
            int slot = 0; float soonest = float.MaxValue;
            for (int i = 0; i < MemorySize; i++)
            {
                if (unreachable[i] == enemy) { slot = i; break; }
                // Reuses the slot already holding this enemy. Otherwise it takes the slot with the
                // earliest expiry. Empty slots hold 0, so they fill first.
                if (unreachableUntil[i] < soonest) { soonest = unreachableUntil[i]; slot = i; }
            }
            unreachable[slot] = enemy;
            unreachableUntil[slot] = Time.time + seconds;
        }

        /// <summary>
        /// Clears the memory of unreachable bodies.
        /// </summary>
        internal void Forget()
        {
            for (int i = 0; i < MemorySize; i++) { unreachable[i] = null; unreachableUntil[i] = 0f; }
        }

        internal bool IsUnreachable(CharacterBody enemy)
        {
            float now = Time.time;
            for (int i = 0; i < MemorySize; i++)
                if (unreachable[i] == enemy && unreachableUntil[i] > now) return true;
            return false;
        }

        internal CharacterBody Pick(CharacterBody self, bool melee, float reach, in Query q, CharacterBody current)
        {
            TeamIndex mine = self.teamComponent ? self.teamComponent.teamIndex : TeamIndex.Player;
            Vector3 me = self.corePosition;
            // The floor of 1 keeps the danger term in Cost from dividing by zero.
            float selfHealth = Mathf.Max(1f, self.healthComponent ? self.healthComponent.fullCombinedHealth : 1f);
            // Square both ways: anchor and own position.
            float anchorSqr = q.Radius * q.Radius;
            float ownSqr = q.AssistRadius * q.AssistRadius;

            int used = CountFocus(self);
            float focusWeight = AiTuning.FocusFireWeight.Value;
            int n = 0;
            for (int t = 0; t < HostileTeams.Length; t++)
            {
                IReadOnlyList<TeamComponent> members = TeamComponent.GetTeamMembers(HostileTeams[t]);
                for (int i = 0; i < members.Count; i++)
                {
                    CharacterBody b = members[i] ? members[i].body : null;
                    if (!b) continue;

                    Vector3 pos = b.corePosition;
                    float distFromAnchorSqr = (pos - q.Center).sqrMagnitude;
                    float distFromMeSqr = (pos - me).sqrMagnitude;
                    // Outside both the anchor radius and this hero's own assist
                    // radius means it cannot be the target this tick.
                    if (distFromAnchorSqr > anchorSqr && distFromMeSqr > ownSqr) continue;
                    if (!Perception.IsTargetable(b, mine)) continue;
                    if (IsUnreachable(b)) continue;
                    // A target may stand up to `reach` beyond the rim, because it only has to be
                    // hit from inside the circle.
                    if (q.Tether.Active && q.Tether.Distance(pos) > q.Tether.Radius + reach) continue;

                    CharacterBody hurting = EnemyTraits.TargetOf(b);
                    // An enemy that hit this hero within the last 3 seconds counts as attacking
                    // it, even if its target is now someone else.
                    bool onMe = hurting == self || (self.healthComponent && self.healthComponent.lastHitAttacker == b.gameObject
                                                    && self.healthComponent.timeSinceLastHit < 3f);
                    bool onFriend = onMe || (hurting && hurting.teamComponent && hurting.teamComponent.teamIndex == mine);
                    if (q.OnlyAttackers && !onMe) continue;
                    // A body outside the anchor radius is kept only if it is attacking this hero
                    // or an ally. Being inside the hero's own assist radius is not enough on its
                    // own.
                    if (distFromAnchorSqr > anchorSqr && !onFriend) continue;

                    float cost = Cost(self, b, melee, me, selfHealth);
                    if (onMe) cost -= ThreatToSelf;
                    else if (onFriend) cost -= ThreatToFriend;
                    // For example, with a weight of 1 and five friends on the body, min(3, 5) = 3
                    // friends are counted, which takes 9 off the cost.
                    cost -= focusWeight * FocusPerFriend * System.Math.Min(FocusFriendsCounted, FocusOn(b, used));
                    if (b == current) cost -= Stickiness;

                    // The buffer is static and shared by every picker; it doubles when full (64,
                    // 128, ...) and never shrinks, so later calls reuse the larger array.
                    if (n == candidates.Length) System.Array.Resize(ref candidates, n * 2);
                    candidates[n].Body = b;
                    candidates[n].Cost = cost;
                    // Strict sight applies to every candidate. Plain RequireSight is waived for
                    // enemies already attacking this team and for the current target.
                    candidates[n].NeedsSight = q.StrictSight || (q.RequireSight && !onFriend && b != current);
                    n++;
                }
            }

            if (n == 0) return null;

            // Cheapest first, so a strict-sight caller stops as soon as it has
            // one it can show LOS to rather than skipping the whole list.
            Vector3 origin = self.inputBank ? self.inputBank.aimOrigin : me;
            int tested = 0;
            // Each round is a linear scan for the cheapest entry left, so the list never has to be
            // sorted.
            for (int round = 0; round < n; round++)
            {
                int best = -1;
                float bestCost = float.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    if (candidates[i].Body && candidates[i].Cost < bestCost) { bestCost = candidates[i].Cost; best = i; }
                }
                if (best < 0) break;

                CharacterBody pick = candidates[best].Body;
                // A null Body marks the entry as taken, so the next round skips it.
                candidates[best].Body = null;   // taken

                if (!candidates[best].NeedsSight) return Clear(n, pick);
                // The check allows at most four line-of-sight tests. On the fifth candidate that
                // needs sight, the search ends with null, even if a costlier candidate needing no
                // sight is still left.
                if (tested++ >= MaxSightTests) break;   // nothing in-position had line of sight
                if (Perception.HasLineOfSight(origin, pick.corePosition)) return Clear(n, pick);
            }

            return Clear(n, null);
        }

        static CharacterBody Clear(int n, CharacterBody result)
        {
            // Nulls every filled entry so the shared buffer keeps no body references after Pick
            // returns.
            for (int i = 0; i < n; i++) candidates[i].Body = null;
            return result;
        }

        static float Cost(CharacterBody self, CharacterBody b, bool melee, Vector3 origin, float selfHealth)
        {
            Vector3 delta = b.corePosition - origin;
            float climb = delta.y;
            delta.y = 0f;
            float cost = delta.magnitude;

            if (melee)
            {
                // For example, a climb of 4 gives (4 - 2.5) * 3 = 4.5. Drops count the same as
                // climbs.
                float over = Mathf.Abs(climb) - MeleeClimbFree;
                if (over > 0f) cost += over * MeleeClimbCost;
                // Out of reach: a flier well above this hero.
                if (b.isFlying && climb > MeleeReachUp) cost += FlierOutOfReach;
            }
            else
            {
                cost += Mathf.Abs(climb) * RangedClimbCost;
                if (EnemyTraits.IsRanged(b)) cost -= ShooterBonus;   // visible, no reach dance
            }

            if (EnemyTraits.IsMarked(b))        cost -= MarkBonus;
            if (EnemyTraits.IsHealer(b))        cost -= HealerBonus;
            if (EnemyTraits.IsBig(b))           cost -= BigBonus;
            if (b.isElite)                      cost -= EliteBonus;

            // Danger relative to this hero's pool, capped - killing it first is
            // worth something, never everything.
            cost -= Mathf.Min(DangerCap, (b.damage / selfHealth) * DangerScale);

            HealthComponent bhc = b.healthComponent;
            // At 25% health this takes 0.75 * 8 = 6 off the cost. The zero guard skips bodies with
            // no health pool.
            if (bhc && bhc.fullCombinedHealth > 0f) cost -= (1f - bhc.combinedHealthFraction) * WoundedBonus;

            return cost;
        }

        // ---- collective focus --------------------------------------------

        static int CountFocus(CharacterBody self)
        {
            TorvoNexRun run = TorvoNexRun.Instance;
            if (run == null) return 0;
            // Count focus proposals per enemy across living heroes this frame.
            // Friends only - a hero's own current target cannot steal focus
            // from itself, so skip it by matching the body under inspection.
            int used = 0;
            var heroes = run.Army.Heroes;
            for (int i = 0; i < heroes.Count; i++)
            {
                HeroBrain b = heroes[i].Brain;
                CharacterBody enemy = b ? b.Enemy : null;
                // Only heroes in Fight mode add to the focus count.
                if (!enemy || b.Mode != BrainMode.Fight) continue;
                if (heroes[i].Body == self) continue;
                int idx = -1;
                for (int k = 0; k < used; k++) { if (FocusBodies[k] == enemy) { idx = k; break; } }
                if (idx < 0)
                {
                    // Once 32 distinct enemies are in the table, friends targeting any further
                    // enemy are not counted.
                    if (used == FocusBodies.Length) continue;   // table full
                    idx = used++;
                    FocusBodies[idx] = enemy;
                    FocusCounts[idx] = 0;
                }
                FocusCounts[idx]++;
            }
            return used;
        }

        static int FocusOn(CharacterBody enemy, int used)
        {
            // Only the first `used` entries were filled this call; entries past that are stale and
            // never read.
            for (int k = 0; k < used; k++) if (FocusBodies[k] == enemy) return FocusCounts[k];
            return 0;
        }
    }
}
