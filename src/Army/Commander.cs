/*
 * ArmyUpgrades keeps army-wide upgrade levels in one static array, prices each next level with
 * geometric growth, and on purchase marks every hero's stats dirty. When
 * CharacterBody.RecalculateStats then runs, the Harmony postfix calls Apply, which adds the
 * upgrade and veteran-rank bonuses to the computed stats of hero bodies only. CountKill raises a
 * hero's kill count and veteran rank on the server, crediting minion kills to their owner.
 * CommanderAbilities runs four army-wide actives on the host: it checks the ready time in HcState
 * against the run stopwatch and records a new ready time only after the ability succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TorvoNex.Mode;
using TorvoNex.Orders;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Army
{
    // =====================================================================================
    // Army-wide upgrades bought with gold: shared tiered buffs every hero inherits.
    // Stat bonuses are applied in a postfix on RecalculateStats.
    // =====================================================================================
    internal static class ArmyUpgrades
    {
        /// <summary>
        /// These indices address MaxLevel, BaseCost and Levels, so the four arrays must stay the
        /// same length as Count.
        /// </summary>
        internal const int Weapons = 0, Armor = 1, Medicine = 2, Logistics = 3;
        internal const int Count = 4;
        internal static readonly int[] MaxLevel = { 5, 5, 5, 3 };
        private static readonly float[] BaseCost = { 160f, 140f, 120f, 180f };
        /// <summary>
        /// The next-level price is BaseCost times CostGrowth raised to the current level, times the
        /// run's price scale. For example, Weapons at level 2 with scale 1 costs 160 × 2.56 =
        /// 409.6, which rounds to 410.
        /// </summary>
        private const float CostGrowth = 1.6f;

        /// <summary>
        /// Weapons levels and veteran ranks add into one multiplier: level 3 Weapons with rank 2
        /// gives 1 + 0.3 + 0.2 = 1.5 × damage.
        /// </summary>
        private const float DamagePerWeapons = 0.10f; // per level (x every hero's own base)
        private const float ArmorPerLevel = 8f;
        private const float RegenPerMedicine = 0.6f;
        private const float SpeedPerLogistics = 0.08f;

        /// <summary>
        /// RankKills[r] is the total kill count needed to go from rank r to r + 1, so the rank caps
        /// at 3.
        /// </summary>
        internal static readonly int[] RankKills = { 25, 75, 175 }; // kills to reach rank 1..3
        private const float DamagePerRank = 0.10f; // per veteran rank
        private const float ArmorPerRank = 5f;

        /// <summary>
        /// Levels are static and shared by every hero, and they persist until Reset clears them.
        /// </summary>
        internal static readonly int[] Levels = new int[Count];

        /// <summary>Fires once when a hero reaches a new veteran rank.</summary>
        internal static event Action<Hero> RankedUp;

        internal static void Reset() => Array.Clear(Levels, 0, Levels.Length);

        internal static string NameToken(int index) => "TORVONEX_UPGRADE_" + index + "_NAME";
        internal static string DescToken(int index) => "TORVONEX_UPGRADE_" + index + "_DESC";

        /// <summary>Next level price (scaled by the run's price scale), or -1 when maxed.</summary>
        internal static int Price(int index)
        {
            // Returns -1 both for an invalid index and for a maxed upgrade, and Buy treats both as
            // maxed.
            if (index < 0 || index >= Count || Levels[index] >= MaxLevel[index]) return -1;
            var state = HcState.Instance;
            float diff = state != null ? state.PriceScale() : 1f;
            // Rounds to the nearest integer with a floor of 1, so a very small price scale never
            // produces a free level.
            return Mathf.Max(1, Mathf.RoundToInt(BaseCost[index] * Mathf.Pow(CostGrowth, Levels[index]) * diff));
        }

        /// <summary>Host-only purchase. Buys ONE level, applies everywhere, refreshes stats.</summary>
        internal static string Buy(int index)
        {
            var run = TorvoNexRun.Instance;
            if (!NetworkServer.active || run == null) return Loc.Get("TORVONEX_ERR_NORUN");
            // Price also validates the index, so the Levels[index] increment below is always in
            // range.
            int price = Price(index);
            if (price < 0) return Loc.Get("TORVONEX_UPGRADE_MAXED");
            if (!Economy.TrySpend((uint)price)) return Loc.Format("TORVONEX_RECRUIT_NEEDGOLD", price);
            Levels[index]++;
            // Levels change only here, so every hero's stats are marked dirty for the postfix to
            // reapply the bonuses.
            RefreshStats(run.Army);
            Plugin.Log.LogInfo($"Upgrade {index} bought: level {Levels[index]} for ${price}");
            return null;
        }

        /// <summary>Server, on any kill: grants the killing hero its kill (and rolls it up through
        /// the veteran ranks), crediting minions' kills to their owning hero.</summary>
        internal static void CountKill(DamageReport report)
        {
            CharacterMaster attacker = report.attackerMaster;
            // Kill credit passes to the owning master only when the attacker is not itself a hero,
            // so a hero's own kills are never redirected.
            if (attacker && HeroMarker.Of(attacker) == null && attacker.minionOwnership && attacker.minionOwnership.ownerMaster)
                attacker = attacker.minionOwnership.ownerMaster;

            Hero hero = HeroMarker.Of(attacker);
            if (hero == null) return;
            hero.Kills++;

            // At most one rank is gained per kill: a rank-0 hero reaching 25 kills becomes rank 1,
            // and the next rank needs 75 kills in total.
            if (hero.Rank < RankKills.Length && hero.Kills >= RankKills[hero.Rank])
            {
                hero.Rank++;
                CharacterBody body = hero.Body;
                // Dirtying the stats makes the new rank's damage and armor bonus take effect on
                // the next recalculation.
                if (body) body.MarkAllStatsDirty();
                Plugin.Log.LogInfo($"{hero} reached veteran rank {hero.Rank} ({hero.Kills} kills)");
                // A failing subscriber is logged and swallowed, so the kill and rank changes
                // already made are kept.
                try { RankedUp?.Invoke(hero); }
                catch (Exception e) { Plugin.Log.LogError("RankedUp handler failed: " + e); }
            }
        }

        private static void RefreshStats(ArmyManager army)
        {
            foreach (Hero hero in army.Heroes)
            {
                CharacterBody body = hero.Body;
                if (body) body.MarkAllStatsDirty();
            }
        }

        /// <summary>
        /// Builds a fast delegate for the property's setter. If the setter cannot be resolved it
        /// returns null without a warning; if resolving throws, it logs a warning and returns null.
        /// Either way, Apply's ?.Invoke then skips that bonus.
        /// </summary>
        private static Action<CharacterBody, float> Setter(string property)
        {
            try
            {
                MethodInfo m = AccessTools.PropertySetter(typeof(CharacterBody), property);
                return m != null ? AccessTools.MethodDelegate<Action<CharacterBody, float>>(m) : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{nameof(ArmyUpgrades)}: CharacterBody.{property} cannot be set ({e.Message}); that bonus is off.");
                return null;
            }
        }

        /// <summary>
        /// Resolved once when the class initializes, not on every stat recalculation.
        /// </summary>
        private static readonly Action<CharacterBody, float> SetDamage = Setter("damage");
        private static readonly Action<CharacterBody, float> SetArmor = Setter("armor");
        private static readonly Action<CharacterBody, float> SetRegen = Setter("regen");
        private static readonly Action<CharacterBody, float> SetMoveSpeed = Setter("moveSpeed");

        /// <summary>Realizes the upgrade bonuses on a MARKED body's net stats.</summary>
        internal static void Apply(CharacterBody body)
        {
            Hero hero = HeroMarker.Of(body);
            if (hero == null) return; // only the player's own fighters are eligible

            // The damage and speed bonuses are multipliers and the armor and regen bonuses are
            // flat additions, all applied to the body's current values.
            float damageMul = 1f + DamagePerWeapons * Levels[Weapons] + DamagePerRank * hero.Rank;
            float armorFlat = ArmorPerLevel * Levels[Armor] + ArmorPerRank * hero.Rank;
            // Regen scales with body level: at level 1 the factor is 1, and at level 6 it is 2, so
            // Medicine 5 gives 0.6 × 5 × 2 = 6 regen.
            float regenFlat = RegenPerMedicine * Levels[Medicine] * (1f + 0.2f * (body.level - 1f)); // scales with level
            float speedMul = 1f + SpeedPerLogistics * Levels[Logistics];

            // Stats are set only when a bonus changes them, so a hero with no upgrades and rank 0
            // is left untouched.
            if (damageMul != 1f) SetDamage?.Invoke(body, body.damage * damageMul);
            if (armorFlat != 0f) SetArmor?.Invoke(body, body.armor + armorFlat);
            if (regenFlat != 0f) SetRegen?.Invoke(body, body.regen + regenFlat);
            if (speedMul != 1f) SetMoveSpeed?.Invoke(body, body.moveSpeed * speedMul);
        }
    }

    /// <summary>Re-apply army upgrade bonuses whenever a body recomputes its stats.</summary>
    [HarmonyPatch(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats))]
    internal static class UpgradeStatsPatch
    {
        private static void Postfix(CharacterBody __instance)
        {
            // Runs only during an active mode run and only for bodies with a master; Apply then
            // filters down to hero bodies.
            if (!TorvoNexRun.IsActive || !__instance || !__instance.master) return;
            // Exceptions are logged here so they never propagate out of RecalculateStats.
            try { ArmyUpgrades.Apply(__instance); }
            catch (Exception e) { Plugin.Log.LogError("ArmyUpgrades.Apply failed: " + e.Message); }
        }
    }

    // =====================================================================================
    // Commander abilities: army-wide actives, each with its own cooldown.
    // =====================================================================================
    internal static class CommanderAbilities
    {
        internal const int Count = 4;
        internal const int Strike = 0, Medic = 1, WarCry = 2, Mark = 3; // indices == HcState.AbilityReadyAt slots
        /// <summary>
        /// Cooldowns in seconds, indexed by ability; Mark has the shortest, at 22 seconds.
        /// </summary>
        internal static readonly float[] Cooldown = { 55f, 70f, 80f, 22f };

        /// <summary>
        /// These tell callers which abilities need a world point and which need a target.
        /// </summary>
        internal static bool NeedsPoint(int index) => index == Strike;
        internal static bool NeedsTarget(int index) => index == Mark;

        internal static string NameToken(int index) => "TORVONEX_ABILITY_" + index + "_NAME";
        internal static string DescToken(int index) => "TORVONEX_ABILITY_" + index + "_DESC";

        /// <summary>Seconds until the ability is ready again (0 when ready).</summary>
        internal static float Remaining(HcState state, int index)
        {
            // Invalid input or no run reports 0, meaning the ability is ready.
            if (state == null || !Run.instance || index < 0 || index >= Count) return 0f;
            // AbilityReadyAt holds absolute run-stopwatch times, so the remaining time is that
            // value minus the current stopwatch, floored at 0.
            return Mathf.Max(0f, state.AbilityReadyAt[index] - Run.instance.GetRunStopwatch());
        }

        /// <summary>Host only; the network entry re-validates all of this server-side.</summary>
        internal static string Execute(int index, Vector3 point, NetworkInstanceId target)
        {
            var run = TorvoNexRun.Instance;
            if (!NetworkServer.active || run == null || !Run.instance) return Loc.Get("TORVONEX_ERR_NORUN");
            if (index < 0 || index >= Count) return Loc.Get("TORVONEX_ERR_FAILED");

            HcState state = run.State;
            float wait = Remaining(state, index);
            // Waits of 0.05 seconds or less count as ready. The shown wait rounds up, so 12.3
            // seconds displays as 13.
            if (wait > 0.05f) return Loc.Format("TORVONEX_ABILITY_COOLDOWN", Mathf.CeilToInt(wait));

            var alive = new List<Hero>();
            foreach (Hero h in run.Army.Heroes)
                if (h.IsAlive && h.Body) alive.Add(h);
            if (alive.Count == 0) return Loc.Get("TORVONEX_ABILITY_NOHEROES");

            string error = null;
            switch (index)
            {
                // Only Strike and Mark can fail; Medic and WarCry always succeed once at least one
                // hero is alive.
                case Strike: error = DoStrike(run, alive, point); break;
                case Medic: DoMedic(alive); break;
                case WarCry: DoWarCry(alive); break;
                case Mark: error = DoMark(alive, target); break;
            }
            if (error != null) return error;
            // The new ready time is the current stopwatch plus the ability's cooldown.
            state.ServerSetAbilityReady(index, Run.instance.GetRunStopwatch() + Cooldown[index]); // never reached on failure
            return null;
        }

        private static string DoStrike(TorvoNexRun run, List<Hero> alive, Vector3 point)
        {
            // Rejects a point with any NaN coordinate before a strike is scheduled.
            if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z)) return Loc.Get("TORVONEX_ERR_FAILED");
            // The coroutine runs on the run object, and the first living hero's body is the
            // attacker the blasts are credited to.
            run.StartCoroutine(StrikeRoutine(alive[0].Body.gameObject, point));
            return null;
        }

        private static IEnumerator StrikeRoutine(GameObject attacker, Vector3 center)
        {
            yield return new WaitForSeconds(1.1f); // delay before the strike lands
            float ambient = Run.instance ? Mathf.Max(1f, Run.instance.ambientLevel) : 1f;
            // Damage grows with ambient level: level 1 gives 120, and level 6 gives (12 + 12) × 10
            // = 240.
            float damage = (12f + 2.4f * (ambient - 1f)) * 10f; // 120 base +24 per ambient level

            GameObject vfx = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/ExplosionVFX");
            // Fires three blasts 0.3 seconds apart: the first at the exact center, the others at
            // random offsets within 6 units on the horizontal plane.
            for (int i = 0; i < 3; i++)
            {
                Vector2 jitter = i == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * 6f;
                Vector3 point = center + new Vector3(jitter.x, 0f, jitter.y);

                // A player-team blast with no falloff, so every target in the 13-unit radius takes
                // full damage.
                new BlastAttack
                {
                    attacker = attacker,
                    inflictor = attacker,
                    teamIndex = TeamIndex.Player,
                    position = point,
                    radius = 13f,
                    baseDamage = damage,
                    baseForce = 1800f,
                    bonusForce = Vector3.up * 400f,
                    crit = false,
                    damageType = DamageType.Generic,
                    falloffModel = BlastAttack.FalloffModel.None,
                    procCoefficient = 0.2f,
                    damageColorIndex = DamageColorIndex.Bleed
                }.Fire();

                if (vfx) EffectManager.SpawnEffect(vfx, new EffectData { origin = point, scale = 13f }, true);
                yield return new WaitForSeconds(0.3f);
            }
        }

        /// <summary>Heals every living hero by 40% and adds a 10% barrier.</summary>
        private static void DoMedic(List<Hero> alive)
        {
            foreach (Hero hero in alive)
            {
                HealthComponent hc = hero.Body.healthComponent;
                if (hc && hc.alive)
                {
                    // Heals 40% by fraction and adds a barrier of 10% of full combined health.
                    hc.HealFraction(0.4f, default(ProcChainMask));
                    hc.AddBarrier(hc.fullCombinedHealth * 0.1f);
                }
            }
        }

        private static void DoWarCry(List<Hero> alive)
        {
            foreach (Hero hero in alive)
                hero.Body.AddTimedBuff(RoR2Content.Buffs.WarCryBuff, 12f);
        }

        /// <summary>Death-marks the target and orders the whole army to focus it.</summary>
        private static string DoMark(List<Hero> alive, NetworkInstanceId target)
        {
            // An invalid id skips the lookup, and the check below reports no target.
            GameObject targetObject = target != NetworkInstanceId.Invalid ? NetworkServer.FindLocalObject(target) : null;
            CharacterBody body = targetObject ? targetObject.GetComponent<CharacterBody>() : null;
            // A missing, bodiless or dead target returns an error, so Execute does not start the
            // cooldown.
            if (!body || !body.healthComponent || !body.healthComponent.alive) return Loc.Get("TORVONEX_ABILITY_NOTARGET");

            body.AddTimedBuff(RoR2Content.Buffs.DeathMark, 10f);
            var ids = new int[alive.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = alive[i].Id;
            // The whole army gets a focused attack order on the target, with its core position
            // supplied as the point.
            OrderService.Execute(new OrderCommand
            {
                HeroIds = ids,
                Kind = OrderKind.Attack,
                TargetId = target,
                Focus = true,
                Point = body.corePosition
            });
            return null;
        }
    }
}
