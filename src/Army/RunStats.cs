/*
 * Keeps the army's scoreboard counters in static fields: server death and damage events feed
 * kills, deaths, damage and the biggest hit, while loot and gold code call AddItem and AddGold.
 * Subscribe must run for the event counters to move, and Reset clears the numbers for a new run
 * without unhooking the handlers. When a mode run's game over begins, a Harmony prefix calls
 * WriteToCommander, which pushes every counter onto the pool master's stat sheet. The end-run
 * scoreboard is built from that sheet.
 */
using System;
using HarmonyLib;
using TorvoNex.Mode;
using RoR2;
using UnityEngine;

namespace TorvoNex.Army
{
    /// <summary>Accumulates the run's scoreboard counters during play, then reports them to the commander's
    /// stat sheet just before the game-over scene loads - which is what fills the end-screen scoreboard.</summary>
    internal static class RunStats
    {
        /// <summary>
        /// The values are static, so they carry over from one run to the next until Reset clears
        /// them.
        /// </summary>
        private static ulong kills, damageDealt, damageTaken, deaths, goldEarned, items;
        private static float highestHit;
        private static bool subscribed;

        /// <summary>Clears every counter - a fresh run starts its scoreboard at zero.</summary>
        internal static void Reset()
        {
            kills = damageDealt = damageTaken = deaths = goldEarned = items = 0;
            highestHit = 0f;
            // The level floor is 1 rather than 0, so a run with no noted level still reports level
            // 1.
            highestLevel = 1;
        }

        /// <summary>Tracks the best unit level reached.</summary>
        internal static void NoteLevel(int level)
        {
            if (level > highestLevel) highestLevel = level;
        }

        private static int highestLevel = 1;

        internal static void Subscribe()
        {
            // The flag makes repeat calls do nothing; adding the same handler twice would make
            // each event count twice.
            if (subscribed) return;
            subscribed = true;
            GlobalEventManager.onCharacterDeathServer += OnDeath;
            GlobalEventManager.onServerDamageDealt += OnDamage;
        }

        internal static void Unsubscribe()
        {
            if (!subscribed) return;
            subscribed = false;
            GlobalEventManager.onCharacterDeathServer -= OnDeath;
            GlobalEventManager.onServerDamageDealt -= OnDamage;
        }

        internal static void AddGold(uint amount) => goldEarned += amount;
        internal static void AddItem() => items++;

        private static bool IsHostile(TeamIndex team)
            => team == TeamIndex.Monster || team == TeamIndex.Lunar || team == TeamIndex.Void;

        private static void OnDeath(DamageReport report)
        {
            if (!TorvoNexRun.IsActive || report == null) return;
            // A kill counts only when a player-team attacker downs a Monster, Lunar or Void
            // victim, and ArmyUpgrades sees exactly those kills.
            if (report.attackerTeamIndex == TeamIndex.Player && IsHostile(report.victimTeamIndex))
            {
                kills++;
                ArmyUpgrades.CountKill(report);
            }
            // A death counts only for player-team bodies that carry a HeroMarker.
            if (report.victimTeamIndex == TeamIndex.Player && report.victimBody && HeroMarker.Of(report.victimBody) != null)
                deaths++;
        }

        private static void OnDamage(DamageReport report)
        {
            if (!TorvoNexRun.IsActive || report == null) return;
            if (report.attackerTeamIndex == TeamIndex.Player && IsHostile(report.victimTeamIndex))
            {
                // Negative damage is clamped to zero before the cast to ulong, and the cast drops
                // the fraction: a hit of 12.7 adds 12.
                damageDealt += (ulong)Mathf.Max(0f, report.damageDealt);
                highestHit = Mathf.Max(highestHit, report.damageDealt);
            }
            else if (report.victimTeamIndex == TeamIndex.Player)
            {
                damageTaken += (ulong)Mathf.Max(0f, report.damageDealt);
            }
        }

        /// <summary>Pushes the counters onto the commander's PlayerStatsComponent so the end-run scoreboard picks
        /// them up.</summary>
        internal static void WriteToCommander()
        {
            CharacterMaster master = LootService.PoolMaster;
            var comp = master ? master.GetComponent<RoR2.Stats.PlayerStatsComponent>() : null;
            // With no pool master, no stats component or no current sheet, nothing is written.
            if (!comp || comp.currentStats == null) return;

            var sheet = comp.currentStats;
            sheet.PushStatValue(RoR2.Stats.StatDef.totalKills, kills);
            sheet.PushStatValue(RoR2.Stats.StatDef.totalDamageDealt, damageDealt);
            sheet.PushStatValue(RoR2.Stats.StatDef.totalDamageTaken, damageTaken);
            sheet.PushStatValue(RoR2.Stats.StatDef.highestDamageDealt, (ulong)Mathf.Max(0f, highestHit));
            sheet.PushStatValue(RoR2.Stats.StatDef.totalDeaths, deaths);
            sheet.PushStatValue(RoR2.Stats.StatDef.goldCollected, goldEarned);
            sheet.PushStatValue(RoR2.Stats.StatDef.totalItemsCollected, items);

            Run run = Run.instance;
            if (run)
            {
                sheet.PushStatValue(RoR2.Stats.StatDef.totalStagesCompleted, (ulong)Mathf.Max(0, run.stageClearCount));
                sheet.PushStatValue(RoR2.Stats.StatDef.totalTimeAlive, run.GetRunStopwatch());
            }

            TorvoNexRun active = TorvoNexRun.Instance;
            if (active != null)
            {
                // The level reported is the larger of the noted best and every living body's
                // current level: a noted 7 with a body at level 9 gives 9.
                int highest = highestLevel;
                foreach (Hero hero in active.Army.Heroes)
                {
                    if (hero.Body) highest = Mathf.Max(highest, (int)hero.Body.level);
                }
                sheet.PushStatValue(RoR2.Stats.StatDef.highestLevel, (ulong)highest);
                if (active.State != null)
                    sheet.PushStatValue(RoR2.Stats.StatDef.totalPurchases, (ulong)Mathf.Max(0, active.State.Bought));
            }
        }
    }

    /// <summary>Rewrites the commander's stat sheet just before the game-over report runs, so the scoreboard the
    /// end-run screen builds reflects the whole army's accumulated counters.</summary>
    [HarmonyPatch(typeof(Run), "BeginGameOver")]
    internal static class GameOverStatsPatch
    {
        private static void Prefix(Run __instance)
        {
            // The check on isGameOverServer skips a game over that has already begun, and the
            // catch keeps a failed write from stopping BeginGameOver.
            if (!TorvoNexRun.IsModeRun(__instance) || __instance.isGameOverServer) return;
            try { RunStats.WriteToCommander(); }
            catch (Exception e) { Plugin.Log.LogWarning("RunStats failed: " + e.Message); }
        }
    }
}
