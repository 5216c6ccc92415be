using System;
using System.Collections.Generic;
using TorvoNex.Mode;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace TorvoNex.Orders
{
    /// <summary>
    /// Don't stand there dying. One sensor grid and three decisions.
    ///
    /// I - is this hero about to be killed?
    ///   A hero is only threatened over a short timer: it was hit recently, or
    ///   an enemy aggroed on it is actually in hitting distance.
    ///
    /// II - where does it run?
    ///   Towards a living hero that is not about to die too. With no such
    ///   friend available it runs away from where the trouble is, to the
    ///   nearest open footing.
    ///
    /// III - still meant to be there?
    ///   Back into the fight is when the health fraction clears its high band,
    ///   it is out of danger, or a few seconds have gone by.
    /// </summary>
    internal sealed class SurvivalInstinct
    {
        /// <summary>
        /// Both the threat check and the threat centre scan these teams.
        /// </summary>
        static readonly TeamIndex[] HostileTeams = { TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void };

        // Threat sensing. Gameplay facts about being hit, not about how many
        // enemies exist, so these stay constants.
        const float HitMemory      = 2.5f;   // seconds a landed hit counts as "under attack"
        /// <summary>
        /// Used only by the nearness test for aggroed enemies. The threat centre looks out as far
        /// as ThreatRange.
        /// </summary>
        const float DangerRadius   = 15f;    // enemy in reach
        const float MinFleeSeconds = 1.5f;   // never stand round a hit or two

        // Where to run. Short goal, re-chosen every so often.
        const float GoalRefresh   = 1.5f;
        /// <summary>
        /// Horizontal distance at which the current goal counts as reached and a new one is picked.
        /// </summary>
        const float GoalReached   = 4f;
        /// <summary>
        /// Compared squared (14400). A friend nearer the trouble has its squared distance
        /// multiplied by 4, which doubles the distance, so it must be within 60 m.
        /// </summary>
        const float FriendSearch  = 120f;
        const float FriendHealthy = 0.40f;   // a fleeing hero is not a sanctuary

        // Open ground: far enough from the trouble to break contact, not so far
        // it is across the stage.
        const float NodeMin   = 10f;
        const float NodeMax   = 34f;
        const float LevelBelow = 5f;         // never step off a ledge to escape
        const float LevelAbove = 8f;
        /// <summary>
        /// step = count / 120 in whole numbers. 300 nodes give step 2 and 150 nodes checked; 239
        /// nodes give step 1 and all 239 checked.
        /// </summary>
        const int   NodeSamples = 120;
        const float NodeClimbPenalty = 1.5f;
        /// <summary>
        /// Score = distance from threat centre − 1.5 × |rise| − 0.15 × distance to rally. A node 20
        /// m away, 2 m up, with the rally 30 m off scores 20 − 3 − 4.5 = 12.5.
        /// </summary>
        const float NodeRallyPull    = 0.15f; // pull back toward the rally point

        const float ThreatRange = 40f;
        const float FallbackRun = 20f;

        /// <summary>
        /// Shared by every instance. It is cleared before and after each use, so no node list
        /// outlives a call.
        /// </summary>
        static readonly List<NodeGraph.NodeIndex> NodeBuffer = new List<NodeGraph.NodeIndex>(256);

        float since;
        float cooldownUntil;
        Vector3 goal;
        /// <summary>
        /// Set far in the past so the first Goal call always chooses a goal.
        /// </summary>
        float goalAt = -100f;

        internal bool Fleeing { get; private set; }

        /// <summary>
        /// A fresh brain is a fresh retreat.
        /// </summary>
        internal void Reset()
        {
            Fleeing = false;
            cooldownUntil = 0f;
            goalAt = -100f;
        }

        /// <summary>
        /// True while the hero is running.
        /// </summary>
        internal bool Update(Army.Hero hero, CharacterBody self, HeroProfile profile, bool allowed)
        {
            HealthComponent hc = self.healthComponent;
            // Turning the option off, or the caller disallowing it, also ends a flight already
            // under way.
            if (!Settings.AutoRetreat.Value || !allowed || !hc)
            {
                Fleeing = false;
                return false;
            }

            float health = hc.combinedHealthFraction;
            float now = Time.time;

            if (!Fleeing)
            {
                // A flight starts only if all three hold: off cooldown, health below
                // retreatHealth, and threatened.
                if (now < cooldownUntil || health >= profile.retreatHealth || !Threatened(self, hc)) return false;

                Fleeing = true;
                since = now;
                goalAt = -100f;   // choose a safe place on the first tick, not after standing here
                if (Settings.VerboseLog.Value) Plugin.Log.LogInfo($"{hero}: hurt ({health:0.00}) and under attack, running");
                return true;
            }

            bool ranLongEnough = now - since > AiTuning.FleeMaxSeconds.Value;
            // Without the minimum time, a threat from nearness alone could end the flight one tick
            // after it began, as soon as the enemy stepped past 15 m.
            bool safe  = now - since > MinFleeSeconds && !Threatened(self, hc);
            if (health >= profile.recoverHealth || safe || ranLongEnough)
            {
                Fleeing = false;
                // A cooldown follows only a timed-out flight. A hero that healed or got clear can
                // flee again at once.
                if (ranLongEnough) cooldownUntil = now + AiTuning.FleeCooldownSeconds.Value;
                if (Settings.VerboseLog.Value)
                    Plugin.Log.LogInfo($"{hero}: back to the fight ({(ranLongEnough ? "ran long enough" : (safe ? "out of danger" : "healed"))}, {health:0.00})");
            }
            return Fleeing;
        }

        // Any enemy aggroed on this hero that can do hurt right now.
        static bool Threatened(CharacterBody self, HealthComponent hc)
        {
            // A hit in the last 2.5 s counts wherever the attacker stands.
            if (hc.timeSinceLastHit < HitMemory) return true;

            Vector3 pos = self.corePosition;
            float threatSqr = DangerRadius * DangerRadius;
            for (int t = 0; t < HostileTeams.Length; t++)
            {
                IReadOnlyList<TeamComponent> members = TeamComponent.GetTeamMembers(HostileTeams[t]);
                for (int i = 0; i < members.Count; i++)
                {
                    CharacterBody b = members[i] ? members[i].body : null;
                    if (!b) continue;
                    if ((b.corePosition - pos).sqrMagnitude > threatSqr) continue;
                    // Enemies aimed at someone else do not count, however close they are.
                    if (EnemyTraits.TargetOf(b) != self) continue;
                    if (!Perception.IsTargetable(b, self.teamComponent.teamIndex)) continue;
                    return true;
                }
            }
            return false;
        }

        // ---- where to run -----------------------------------------------

        internal Vector3 Goal(Army.Hero hero, Vector3 pos)
        {
            Vector3 toGoal = goal - pos;
            toGoal.y = 0f;
            // The goal is kept while it is fresh and not yet reached. Going stale or arriving
            // picks a new one.
            if (Time.time - goalAt < GoalRefresh && toGoal.sqrMagnitude > GoalReached * GoalReached) return goal;

            goalAt = Time.time;
            goal = ChooseGoal(hero, pos);
            if (Settings.VerboseLog.Value) Plugin.Log.LogInfo($"{hero}: running to {goal:0} (from {pos:0})");
            return goal;
        }

        static Vector3 ChooseGoal(Army.Hero hero, Vector3 pos)
        {
            TorvoNexRun run = TorvoNexRun.Instance;
            Vector3 threat = ThreatCentre(pos, out int hostiles);

            // A healthy friend is the cheapest and most reliable safe place.
            Army.Hero friend = null;
            float bestFriendSqr = FriendSearch * FriendSearch;
            if (run != null)
            {
                IReadOnlyList<Army.Hero> heroes = run.Army.Heroes;
                for (int i = 0; i < heroes.Count; i++)
                {
                    Army.Hero h = heroes[i];
                    if (h == hero || !h.IsAlive) continue;
                    CharacterBody body = h.Body;
                    HealthComponent hhc = body ? body.healthComponent : null;
                    if (!hhc || hhc.combinedHealthFraction < FriendHealthy) continue;
                    Vector3 p = body.footPosition;
                    // Friends more than 8 m above or below are skipped.
                    if (Mathf.Abs(p.y - pos.y) > LevelAbove) continue;

                    float d = (p - pos).sqrMagnitude;
                    // A friend nearer the trouble than this hero means running
                    // back into it. Pay for that detour.
                    if (hostiles > 0 && (p - threat).sqrMagnitude < (pos - threat).sqrMagnitude) d *= 4f;
                    if (d < bestFriendSqr) { bestFriendSqr = d; friend = h; }
                }
            }
            // This is the friend's current position. Goal re-picks every 1.5 s, so the hero keeps
            // up with a moving friend.
            if (friend != null) return friend.Body.footPosition;

            Vector3 rally = run != null ? run.RallyPoint : pos;
            // With nothing hostile within 40 m the hero goes to the rally point, or stays where it
            // is when there is no run.
            if (hostiles == 0) return rally;

            SceneInfo scene = SceneInfo.instance;
            NodeGraph ground = scene ? scene.groundNodes : null;
            if (ground)
            {
                NodeBuffer.Clear();
                ground.FindNodesInRange(pos, NodeMin, NodeMax, HullMask.Human, NodeBuffer);

                // Do not run round every node the ring holds - sample at most
                // about NodeSamples of them.
                int step = Mathf.Max(1, NodeBuffer.Count / NodeSamples);

                bool found = false;
                // Starts below any possible score, so the first node that passes the height filter
                // is always taken.
                float best = float.MinValue;
                Vector3 bestPos = pos;
                for (int i = 0; i < NodeBuffer.Count; i += step)
                {
                    if (!ground.GetNodePosition(NodeBuffer[i], out Vector3 np)) continue;
                    float rise = np.y - pos.y;
                    if (rise < -LevelBelow || rise > LevelAbove) continue;

                    Vector3 away = np - threat; away.y = 0f;
                    Vector3 homeward = rally - np; homeward.y = 0f;
                    float score = away.magnitude - NodeClimbPenalty * Mathf.Abs(rise) - NodeRallyPull * homeward.magnitude;
                    if (score > best) { best = score; bestPos = np; found = true; }
                }
                NodeBuffer.Clear();
                if (found) return bestPos;
            }

            // No node: run roughly away, but never set foot more than a little
            // way off the ledge - that would push the retreat off the map.
            Vector3 outward = pos - threat; outward.y = 0f;
            // When the threat centre sits on the hero, the outward direction is zero, so a fixed
            // direction stands in.
            if (outward.sqrMagnitude < 0.01f) outward = Vector3.back;
            Vector3 roughly = Formation.SnapToGround(pos + outward.normalized * FallbackRun);
            // If the landing is more than 5 m below, the hero stays put rather than dropping.
            return roughly.y - pos.y < -LevelBelow ? pos : roughly;
        }

        static Vector3 ThreatCentre(Vector3 pos, out int count)
        {
            Vector3 sum = Vector3.zero;
            count = 0;
            for (int t = 0; t < HostileTeams.Length; t++)
            {
                IReadOnlyList<TeamComponent> members = TeamComponent.GetTeamMembers(HostileTeams[t]);
                for (int i = 0; i < members.Count; i++)
                {
                    CharacterBody b = members[i] ? members[i].body : null;
                    if (!b) continue;
                    if ((b.corePosition - pos).sqrMagnitude > ThreatRange * ThreatRange) continue;
                    sum += b.corePosition;
                    count++;
                }
            }
            return count > 0 ? sum / count : pos;
        }
    }
}
