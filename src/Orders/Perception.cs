using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace TorvoNex.Orders
{
    /// <summary>
    /// A hero's view of the battlefield: the enemies near it, which of them is most worth
    /// fighting, and whether a shot would get there.
    /// </summary>
    internal static class Perception
    {
        /// <summary>The three hostile team indices. Walk the team lists, never the scene.</summary>
        private static readonly TeamIndex[] HostileTeams = { TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void };

        /// <summary>
        /// This buffer is shared by every call. Each FindBestEnemy clears and refills it, so it
        /// must not run from two places at once.
        /// </summary>
        private static readonly List<Candidate> Buffer = new List<Candidate>(64);

        /// <summary>Enemies standing near a point.</summary>
        internal static int CountEnemies(Vector3 center, float radius, TeamIndex ownTeam = TeamIndex.Player)
        {
            float r2 = radius * radius;
            int n = 0;
            foreach (TeamIndex team in HostileTeams)
            {
                var members = TeamComponent.GetTeamMembers(team);
                for (int i = 0; i < members.Count; i++)
                {
                    TeamComponent tc = members[i];
                    if (!tc) continue;
                    CharacterBody body = tc.body;
                    if (!body) continue;
                    // Range is tested on squared distance to the enemy's core, avoiding a square
                    // root per body.
                    if ((body.corePosition - center).sqrMagnitude > r2) continue;
                    if (!IsTargetable(body, ownTeam)) continue;
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Whether an enemy can be engaged at all: alive, not intangible, not hidden behind
        /// invincibility, and visible to the viewer's team.
        /// </summary>
        internal static bool IsTargetable(CharacterBody enemy, TeamIndex viewerTeam)
        {
            if (!enemy || !enemy.healthComponent || !enemy.healthComponent.alive) return false;
            if (enemy.HasBuff(RoR2Content.Buffs.Intangible) || enemy.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
                return false;
            // Revealed or better counts, so enemies the viewer's team cannot see are skipped.
            return enemy.GetVisibilityLevel(viewerTeam) >= VisibilityLevel.Revealed;
        }

        /// <summary>
        /// The enemy most worth fighting: close, in the leash, optionally in line of sight,
        /// big or elite, and already hurt. Walks the opposing team lists rather than every body
        /// in the scene, so it is cheap enough to run for anyone all the time.
        /// </summary>
        internal static CharacterBody FindBestEnemy(CharacterBody self, Vector3 searchCenter,
            float maxDistance, bool requireLineOfSight,
            CharacterBody current = null,
            float leashFromPoint = float.PositiveInfinity, Vector3? leashPoint = null)
        {
            Buffer.Clear();
            float maxSqr = maxDistance * maxDistance;
            // Rays start at the aim origin, but scores use distance from the core position, and
            // the range test uses searchCenter.
            Vector3 searchFrom = self.inputBank ? self.inputBank.aimOrigin : self.corePosition;

            GatherCandidates(self, searchCenter, maxSqr, current, leashFromPoint, leashPoint);
            if (Buffer.Count == 0) return null;
            // Lower scores are better. List.Sort is not stable, so tied candidates come out in no
            // fixed order.
            Buffer.Sort((a, b) => a.score.CompareTo(b.score));

            if (!requireLineOfSight) return Buffer[0].body;

            // Line of sight has to come before the choice, not after it: the closest enemy is
            // very often the one behind the geometry, which left heroes standing still while
            // another target was in plain view. Only the four best are raycast, so the common
            // case is one or two physics hits.
            int tries = Mathf.Min(4, Buffer.Count);
            // If the best four are all blocked, the result is null even when a fifth enemy would
            // be in sight.
            for (int i = 0; i < tries; i++)
            {
                if (HasLineOfSight(searchFrom, Buffer[i].body.corePosition))
                    return Buffer[i].body;
            }
            return null;
        }

        /// <summary>
        /// Fills <see cref="Buffer"/> with every scorable enemy from the opposing team
        /// rosters. No line-of-sight raycasts here.
        /// </summary>
        private static void GatherCandidates(CharacterBody self, Vector3 searchCenter, float maxSqr,
            CharacterBody current, float leashFromPoint, Vector3? leashPoint)
        {
            Vector3 origin = self.corePosition;

            foreach (TeamIndex team in HostileTeams)
            {
                var members = TeamComponent.GetTeamMembers(team);
                for (int i = 0; i < members.Count; i++)
                {
                    TeamComponent tc = members[i];
                    if (!tc || !tc.body) continue;
                    CharacterBody body = tc.body;

                    Vector3 p = body.corePosition;
                    if ((p - searchCenter).sqrMagnitude > maxSqr) continue;
                    // The leash applies only when a leash point is given; the default infinite
                    // radius never excludes anyone.
                    if (leashPoint.HasValue && (p - leashPoint.Value).sqrMagnitude > leashFromPoint * leashFromPoint)
                        continue;

                    // Never let the AI be handed a phantom: see IsTargetable.
                    if (!IsTargetable(body, self.teamComponent.teamIndex)) continue;

                    float dist = Mathf.Sqrt((p - origin).sqrMagnitude);
                    float score = dist;
                    // Each bonus works as metres of distance. A boss elite 20 m away, at half
                    // health and already the current target, scores 20 - 12 - 5 - 3 - 8 = -8.
                    if (body.isChampion || body.isBoss) score -= 12f;
                    if (body.isElite) score -= 5f;
                    HealthComponent healthComponent = body.healthComponent;
                    // Skips the health term when full health is zero, avoiding a division by zero.
                    if (healthComponent.fullCombinedHealth > 0f)
                    {
                        float frac = healthComponent.combinedHealth / healthComponent.fullCombinedHealth;
                        score -= (1f - frac) * 6f;
                    }
                    // A new enemy has to beat the current one by 8 to replace it, which stops
                    // flipping between near-equal enemies.
                    if (body == current) score -= 8f; // hysteresis

                    Buffer.Add(new Candidate { body = body, score = score, distance = dist });
                }
            }
        }

        private struct Candidate
        {
            internal CharacterBody body;
            internal float score;
            internal float distance;
        }

        /// <summary>
        /// Between two bodies, from where their abilities actually come from rather than from
        /// their feet, less both bodies' radii.
        /// </summary>
        internal static float DriverDistance(CharacterBody self, CharacterBody target)
        {
            Vector3 from = self.inputBank ? self.inputBank.aimOrigin : self.corePosition;
            float gap = (target.corePosition - from).magnitude - target.radius - self.radius;
            // Overlapping bodies give 0, never a negative gap.
            return gap <= 0f ? 0f : gap;
        }

        /// <summary>Whether a ray from <paramref name="from"/> reaches <paramref name="to"/> without world geometry between.</summary>
        internal static bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            // Very close points count as visible, which also keeps d / len from dividing by nearly
            // zero.
            if (len < 0.5f) return true;
            // Only world geometry blocks the ray; bodies and trigger volumes do not.
            return !Physics.Raycast(from, d / len, len, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
    }
}
