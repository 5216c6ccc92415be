using System.Collections.Generic;
using TorvoNex.Army;
using RoR2;
using UnityEngine;

namespace TorvoNex.Orders
{
    /// <summary>
    /// Finds the nearest hostile body that is still there.
    ///
    /// Hostility comes from team membership, and height counts extra, so an enemy on
    /// his own level is preferred to one above or below him.
    ///
    /// A prey he is not getting any closer to is released and skipped for a while.
    /// </summary>
    internal sealed class EnemySeeker
    {
        /// <summary>
        /// Only these teams are scanned; each body found must still pass Perception.IsTargetable.
        /// </summary>
        private static readonly TeamIndex[] HostileTeams =
        {
            TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void
        };

        /// <summary>
        /// Even a live prey is rescanned this often, so a nearer enemy can take over.
        /// </summary>
        private const float RescanInterval = 1.5f;

        /// <summary>How much closer it has to be than its best for that to count as having got there.</summary>
        private const float ProgressMeters = 2f;

        /// <summary>
        /// Ten seconds without getting 2 m nearer than his best gives the prey up; it is then
        /// skipped for thirty.
        /// </summary>
        private const float GiveUpSeconds = 10f;
        private const float SkipSeconds = 30f;

        /// <summary>Height counts double against horizontal distance.</summary>
        private const float HeightWeight = 2f;

        /// <summary>
        /// Entries are removed only by Reset; an expired one is just ignored by the scan.
        /// </summary>
        private readonly Dictionary<CharacterBody, float> skipUntil = new Dictionary<CharacterBody, float>();

        private CharacterBody prey;
        private float scanAt;
        private float bestDistance;
        private float progressAt;

        internal void Reset()
        {
            skipUntil.Clear();
            prey = null;
            scanAt = 0f;
        }

        internal CharacterBody Prey => prey;

        /// <summary>A fight on the way is no standstill: the next look measures the progress afresh.</summary>
        internal void Engaged() => bestDistance = float.MaxValue;

        internal CharacterBody Update(CharacterBody self, Vector3 pos, out bool gaveUp)
        {
            gaveUp = false;
            TeamIndex own = self.teamComponent.teamIndex;

            if (!prey || !Perception.IsTargetable(prey, own) || Time.time >= scanAt)
            {
                scanAt = Time.time + RescanInterval;
                CharacterBody found = Nearest(own, pos);
                // Finding the same prey again keeps its best distance and its progress clock.
                if (found != prey)
                {
                    prey = found;
                    // MaxValue makes the first measurement always count as progress.
                    bestDistance = float.MaxValue;
                    progressAt = Time.time;
                }
            }

            if (!prey) return null;

            float distance = (prey.footPosition - pos).magnitude;
            if (distance < bestDistance - ProgressMeters)
            {
                bestDistance = distance;
                progressAt = Time.time;
            }
            else if (Time.time - progressAt > GiveUpSeconds)
            {
                skipUntil[prey] = Time.time + SkipSeconds;
                prey = null;
                // Zero forces a fresh scan on the next call; this call returns null.
                scanAt = 0f;
                gaveUp = true;
            }

            return prey;
        }

        private CharacterBody Nearest(TeamIndex own, Vector3 pos)
        {
            CharacterBody best = null;
            float bestScore = float.MaxValue;
            float now = Time.time;

            foreach (TeamIndex team in HostileTeams)
            {
                IReadOnlyList<TeamComponent> members = TeamComponent.GetTeamMembers(team);
                for (int i = 0; i < members.Count; i++)
                {
                    CharacterBody body = members[i] ? members[i].body : null;
                    if (!body) continue;
                    if (skipUntil.TryGetValue(body, out float until) && until > now) continue;
                    if (!Perception.IsTargetable(body, own)) continue;

                    // Height is weighted so that an enemy on his own level beats one
                    // the same distance above or below him.
                    Vector3 d = body.footPosition - pos;
                    // Example: an enemy 8 m away on his level scores 64; one 5 m straight above
                    // scores 100 and loses.
                    d.y *= HeightWeight;
                    float score = d.sqrMagnitude;
                    if (score < bestScore) { bestScore = score; best = body; }
                }
            }

            return best;
        }
    }
}
