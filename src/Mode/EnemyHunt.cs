/*
 * Keeps idle enemy AIs aimed at the army on the server. Once per second Update checks for the
 * server, the run and the setting, then Tick gathers the army's living bodies into the shared
 * heroes list. For each living Monster, Lunar or Void AI that has no current enemy, Tick asks
 * Nearest for the closest visible hero within range. The static Acquired count adds up these
 * assignments, and Describe reports it alongside a fresh count of enemies and their distance to
 * the army.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Mode
{
    internal sealed class EnemyHunt : MonoBehaviour
    {
        /// <summary>
        /// Seconds between passes; Update counts timer down by frame time and resets it to this
        /// value.
        /// </summary>
        private const float Interval = 1f;

        private static readonly TeamIndex[] EnemyTeams =
        {
            TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void
        };

        /// <summary>
        /// Reused each pass to avoid allocating; Tick clears and refills it before Nearest reads
        /// it.
        /// </summary>
        private readonly List<CharacterBody> heroes = new List<CharacterBody>();

        /// <summary>
        /// Starts at 0, so the first server frame runs a pass immediately.
        /// </summary>
        private float timer;

        /// <summary>
        /// Total AIs given a target since the component was last enabled. It counts AIs, not
        /// bodies, so one body with two idle AIs adds two.
        /// </summary>
        internal static int Acquired { get; private set; }

        private void OnEnable()
        {
            // The field is static, so re-enabling the component starts the count from zero.
            Acquired = 0;
        }

        private void Update()
        {
            // Targets are set only on the server; clients skip both the timer and the pass.
            if (!NetworkServer.active) return;
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            timer = Interval;

            TorvoNexRun run = TorvoNexRun.Instance;
            if (run == null || !Settings.EnemiesHunt.Value) return;
            if (!Run.instance || Run.instance.isGameOverServer) return;

            long perfStart = Dev.Perf.Begin();
            // An exception in Tick is logged rather than propagated, so the perf sample below
            // still closes and the next pass runs a second later.
            try { Tick(run); }
            catch (System.Exception e) { Plugin.Log.LogError("EnemyHunt failed: " + e); }

            Dev.Perf.End(ref Dev.Perf.Flow, perfStart);
        }

        private void Tick(TorvoNexRun run)
        {
            heroes.Clear();
            run.Army.CollectLivingBodies(heroes);
            // With no living army there is nothing to hunt, and Acquired is left unchanged.
            if (heroes.Count == 0) return;

            float range = Settings.EnemyHuntRange.Value;
            // Squared once so Nearest can compare squared distances without square roots.
            float rangeSqr = range * range;
            int acquired = 0;

            foreach (TeamIndex team in EnemyTeams)
            {
                foreach (TeamComponent teamComponent in TeamComponent.GetTeamMembers(team))
                {
                    CharacterBody body = teamComponent ? teamComponent.body : null;
                    if (!body || !body.master || !body.healthComponent || !body.healthComponent.alive) continue;

                    BaseAI[] ais = body.master.AiComponents;
                    if (ais == null) continue;

                    for (int i = 0; i < ais.Length; i++)
                    {
                        BaseAI ai = ais[i];
                        // Disabled AIs and AIs already holding an enemy are left alone, so
                        // existing fights are not redirected.
                        if (!ai || !ai.enabled || ai.currentEnemy.gameObject) continue;

                        CharacterBody target = Nearest(body, rangeSqr);
                        // Nearest depends only on the body, not on the AI, so a miss for one AI is
                        // a miss for all of this body's AIs and the loop stops.
                        if (!target) break;

                        ai.currentEnemy.gameObject = target.gameObject;
                        // Sets attention to the AI's full attention duration along with the new
                        // target.
                        ai.enemyAttention = ai.enemyAttentionDuration;
                        acquired++;
                    }
                }
            }

            Acquired += acquired;
            if (acquired > 0 && Settings.VerboseLog.Value)
                Plugin.Log.LogInfo($"EnemyHunt: {acquired} monster(s) set on the army.");
        }

        /// <summary>
        /// Returns the closest hero the hunter can see whose squared distance is strictly below
        /// rangeSqr, or null when none qualifies. For range 50, rangeSqr is 2500, so a hero 40 m
        /// away (1600) qualifies and one exactly 50 m away (2500) does not.
        /// </summary>
        private CharacterBody Nearest(CharacterBody hunter, float rangeSqr)
        {
            Vector3 position = hunter.corePosition;
            CharacterBody best = null;
            float bestSqr = rangeSqr;

            for (int i = 0; i < heroes.Count; i++)
            {
                CharacterBody hero = heroes[i];
                // Destroyed entries and heroes invisible to the hunter are skipped.
                if (!hero || hero.GetVisibilityLevel(hunter) == VisibilityLevel.Invisible) continue;

                float d = (hero.corePosition - position).sqrMagnitude;
                if (d < bestSqr)
                {
                    bestSqr = d;
                    best = hero;
                }
            }

            return best;
        }

        /// <summary>
        /// Builds a one-line status report. It is static, so it collects the army into its own list
        /// instead of using the instance's heroes. An enemy counts as hunting when its first AI has
        /// any current enemy, whether or not that enemy is in the army.
        /// </summary>
        internal static string Describe()
        {
            int living = 0, hunting = 0, idle = 0;
            float nearestIdleDist = float.PositiveInfinity;
            float totalDist = 0f;

            List<CharacterBody> armyLiving = new List<CharacterBody>();
            TorvoNexRun run = TorvoNexRun.Instance;
            if (run != null) run.Army.CollectLivingBodies(armyLiving);

            foreach (TeamIndex team in EnemyTeams)
            {
                foreach (TeamComponent tc in TeamComponent.GetTeamMembers(team))
                {
                    CharacterBody body = tc ? tc.body : null;
                    if (!body || !body.master || body.master.AiComponents == null
                        || body.master.AiComponents.Length == 0
                        || !body.healthComponent || !body.healthComponent.alive)
                        continue;

                    living++;

                    float minDist = float.PositiveInfinity;
                    // minDist stays infinite when the army is empty.
                    foreach (CharacterBody heroBody in armyLiving)
                    {
                        if (heroBody)
                            minDist = Mathf.Min(minDist, Vector3.Distance(heroBody.corePosition, body.corePosition));
                    }

                    if (body.master.AiComponents[0].currentEnemy.gameObject)
                    {
                        hunting++;
                        // Added only when an army exists, so infinity never enters the sum; two
                        // hunters 10 m and 30 m away give an average of 20.
                        if (armyLiving.Count > 0)
                            totalDist += minDist;
                    }
                    else
                    {
                        idle++;
                        nearestIdleDist = Mathf.Min(nearestIdleDist, minDist);
                    }
                }
            }

            // Shows a dash when nothing is hunting or no army exists, which also avoids dividing
            // by zero.
            string avgDist = hunting > 0 && armyLiving.Count > 0 ? (totalDist / hunting).ToString("0") : "-";

            return $"enemies={living} hunting={hunting} " +
                   $"(avg {avgDist} m from the army) " +
                   $"idle={idle} " +
                   $"closestIdle=" + (idle > 0 && armyLiving.Count > 0 ? nearestIdleDist.ToString("0") : "-") + " " +
                   $"setByHunt={Acquired} on={Settings.EnemiesHunt.Value} " +
                   $"range={Settings.EnemyHuntRange.Value:0}";
        }
    }
}
