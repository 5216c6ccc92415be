using RoR2;
using UnityEngine;

namespace TorvoNex.Orders
{
    public sealed partial class HeroBrain
    {
        /// <summary>
        /// Watches the fight: an enemy the hero neither hits (in reach and in sight) nor closes on
        /// for <see cref="AttackingGrace"/> seconds (a big one <see cref="BigTargetPatience"/> more)
        /// is out of its reach. The picker passes it over for <see cref="UnreachableMemory"/> seconds,
        /// and an attack order on it takes a strike.
        /// </summary>
        private void WatchEngagement(CharacterBody self)
        {
            if (Mode != BrainMode.Fight || !Enemy)
            {
                watchTarget = null;
                return;
            }

            float now = Time.time;
            float distance = Perception.DriverDistance(self, Enemy);
            // A new enemy starts its watch at its current distance, with no verdict this tick.
            if (Enemy != watchTarget)
            {
                watchTarget = Enemy;
                watchBest = distance;
                watchSince = now;
                return;
            }

            // Progress means beating the best distance by 1.5 m: from a best of 20 m the hero must
            // get under 18.5 m. Being in reach and in sight also restarts the clock.
            if (distance < watchBest - ProgressMeters || InReachAndSeen(self))
            {
                watchBest = Mathf.Min(watchBest, distance);
                watchSince = now;
                return;
            }

            // 1.2 s, or 3.2 s for a big enemy.
            float patience = AttackingGrace + (EnemyTraits.IsBig(Enemy) ? BigTargetPatience : 0f);
            if (now - watchSince < patience) return;

            picker.MarkUnreachable(Enemy, UnreachableMemory);
            var order = Current;
            if (order != null && order.Kind == OrderKind.Attack && order.Target == Enemy.gameObject)
                order.unreachableStrikes++;
            if (Settings.VerboseLog.Value)
                Plugin.Log.LogInfo($"{Hero}: cannot get at {Enemy.name}, passing it over for {UnreachableMemory:0} s");
            // Cleared so the next tick starts a fresh watch on whatever enemy is picked.
            watchTarget = null;
        }
    }
}
