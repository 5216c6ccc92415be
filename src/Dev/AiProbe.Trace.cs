/*
 * Builds the one-line status of a hero for the probe's trace, read afresh from the hero's body and
 * brain on each call. A hero that has no body, no health component, no living health or no brain
 * gives only its text form and "dead". Because of that, the brain and health fields below are read
 * only for a living hero.
 */
using TorvoNex.Army;
using TorvoNex.Orders;
using RoR2;
using UnityEngine;

namespace TorvoNex.Dev
{
    internal sealed partial class AiProbe
    {
        /// <summary>One hero's heartbeat line for the trace: what the brain plays, its order,
        /// health, enemy and position.</summary>
        private static string TraceLine(Hero hero)
        {
            CharacterBody body = hero.Body;
            HeroBrain brain = hero.Brain;
            if (!body || !body.healthComponent || !body.healthComponent.alive || !brain)
            {
                return $"{hero} dead";
            }

            // With no enemy the field is a dash; otherwise it is the enemy's name and its distance
            // rounded to whole meters.
            string enemy = brain.Enemy
                ? $"{brain.Enemy.name} {brain.TargetDistance:0}m"
                : "-";
            return $"{hero} mode={brain.Mode} '{brain.DebugState}' "
                + $"order={(brain.Current != null ? brain.Current.ToString() : "-")} queued={brain.QueuedCount} "
                + $"stance={brain.Stance} hp={body.healthComponent.combinedHealthFraction:0.00} enemy={enemy} "
                + $"near={brain.EnemiesNear} pos={body.footPosition:0}"
                + (brain.Fleeing ? " fleeing" : "")
                + (brain.Stuck ? " stuck" : "");
        }
    }
}
