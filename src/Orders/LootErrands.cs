using System.Collections.Generic;
using TorvoNex.Army;
using TorvoNex.Mode;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Orders
{
    /// <summary>
    /// Opportunistic loot errands — calm heroes notice the barrels and the
    /// affordable chests near their post and go open them. No new order
    /// kind: errands are Interact orders marked auto. A seek trip gets a
    /// walk budget from the chest's distance.
    /// </summary>
    internal sealed class LootErrands
    {
        private const float ScanInterval = 1.0f;
        private const float BarrelFromPost = 22f, BarrelFromHero = 28f;
        private const float ChestFromPost = 30f, ChestFromHero = 35f;
        /// <summary>
        /// The vertical limit is measured from the hero, not from the post.
        /// </summary>
        private const float SameLevel = 6f;
        private const float SeekScanInterval = 0.5f;
        /// <summary>
        /// Budget = 30 + distance × 1.6 / 4. A chest 50 away gives 50; 10 away gives 34, raised to
        /// 45; from 675 away on, the budget is capped at 300.
        /// </summary>
        private const float LongWayFactor = 1.6f;
        private const float WalkSpeed = 4f;
        private const float MinBudget = 45f, MaxBudget = 300f, BaseBudget = 30f;

        private readonly HeroBrain brain;
        /// <summary>
        /// Both are zero at first, so the first scan runs at once.
        /// </summary>
        private float barrelScanAt, chestScanAt;
        // Containers known to be unreachable — cleared on Reset.
        private readonly HashSet<GameObject> skip = new HashSet<GameObject>();

        internal LootErrands(HeroBrain brain) { this.brain = brain; }

        internal void Reset()
        {
            skip.Clear();
            barrelScanAt = chestScanAt = 0f;
        }

        /// <summary>The interactable this hero's errand walk could not reach
        /// — never pick it again until Reset.</summary>
        internal void Skip(GameObject target) { if (target) skip.Add(target); }

        /// <summary>How many chests the hero could open now — buyable with the
        /// gold others haven't claimed and not claimed by another hero.</summary>
        internal int CountChests(Vector3 pos)
        {
            // This ignores the scan cadence and the post, counting buyable chests at any distance.
            NearestChest(pos, out int count);
            return count;
        }

        /// <summary>The nearest buyable chest, as an auto Interact errand
        /// with a walk budget: a base plus the walk there at a 1.6× detour,
        /// clamped. While the scan cadence hasn't come round, reports
        /// waiting.</summary>
        internal bool PlanSeekTrip(Vector3 pos, out bool waiting, out float distance)
        {
            distance = 0f;
            // The same timer is used by TryChest, so a nearby chest scan also delays the next seek
            // trip, and a seek trip delays it in turn. True with waiting set means "try again
            // later", not that an errand was installed.
            waiting = Time.time < chestScanAt;   // false until the first scan
            if (waiting) return true;
            // Advanced before the scan so a scan that finds nothing is not repeated for 0.5 s.
            chestScanAt = Time.time + SeekScanInterval;
            RoR2.PurchaseInteraction chest = NearestChest(pos, out _);
            if (!chest) return false;
            // The budget uses the true distance, not the height-weighted score used to pick the
            // chest.
            distance = Vector3.Distance(chest.transform.position, pos);
            float budget = Mathf.Clamp(BaseBudget + distance * LongWayFactor / WalkSpeed, MinBudget, MaxBudget);
            brain.Errand(new Order
            {
                Kind = OrderKind.Interact, Target = chest.gameObject, Point = chest.transform.position,
                auto = true, walkBudget = budget,
            }, queued: false);
            if (Settings.VerboseLog.Value)
                Plugin.Log.LogInfo($"{brain.Hero}: seeking a chest (${chest.cost}) at {chest.transform.position:0}");
            return true;
        }

        /// <summary>Barrel or chest interaction errand from the scan cadence,
        /// when one is in range and close in level. True when one was
        /// installed.</summary>
        internal bool TryNearbyTrip(Vector3 pos, bool calm)
        {
            if (!calm) return false;
            // A chest is only looked at when no barrel was taken, and in that case the chest
            // cadence is not advanced.
            return TryBarrel(pos) || TryChest(pos);
        }

        private bool TryBarrel(Vector3 pos)
        {
            if (!Settings.AutoOpenBarrels.Value || Time.time < barrelScanAt) return false;
            // The cadence advances even when no barrel is found.
            barrelScanAt = Time.time + ScanInterval;
            Vector3 post = brain.Anchor;
            BarrelInteraction best = null;
            float bestSqr = float.MaxValue;
            var list = InstanceTracker.GetInstancesList<BarrelInteraction>();
            for (int i = 0; i < list.Count; i++)
            {
                BarrelInteraction b = list[i];
                if (!b || b.Networkopened || skip.Contains(b.gameObject)) continue;
                Vector3 p = b.transform.position;
                if ((p - post).sqrMagnitude > BarrelFromPost * BarrelFromPost) continue;
                if (Mathf.Abs(p.y - pos.y) > SameLevel) continue;
                float sqr = (p - pos).sqrMagnitude;
                // With `>=`, the first container found wins a tie.
                if (sqr > BarrelFromHero * BarrelFromHero || sqr >= bestSqr) continue;
                // The claim check walks every other hero's queue, so it runs only after the
                // cheaper distance tests pass.
                if (ClaimedByAnother(b.gameObject)) continue;
                bestSqr = sqr;
                best = b;
            }
            if (!best) return false;
            brain.Errand(new Order
            {
                Kind = OrderKind.Interact, Target = best.gameObject,
                Point = best.transform.position, auto = true,
            }, queued: false);
            if (Settings.VerboseLog.Value)
                Plugin.Log.LogInfo($"{brain.Hero}: opening a barrel at {best.transform.position:0}");
            return true;
        }

        private bool TryChest(Vector3 pos)
        {
            if (!Settings.AutoOpenChests.Value || Time.time < chestScanAt) return false;
            chestScanAt = Time.time + ScanInterval;
            Vector3 post = brain.Anchor;
            // Spare can go negative when others' claims exceed the gold; then no money chest
            // qualifies.
            long spare = Economy.Gold - GoldClaimedByOthers();
            RoR2.PurchaseInteraction best = null;
            float bestSqr = float.MaxValue;
            var list = InstanceTracker.GetInstancesList<RoR2.PurchaseInteraction>();
            for (int i = 0; i < list.Count; i++)
            {
                RoR2.PurchaseInteraction c = list[i];
                if (!Buyable(c, spare)) continue;
                Vector3 p = c.transform.position;
                if ((p - post).sqrMagnitude > ChestFromPost * ChestFromPost) continue;
                if (Mathf.Abs(p.y - pos.y) > SameLevel) continue;
                float sqr = (p - pos).sqrMagnitude;
                if (sqr > ChestFromHero * ChestFromHero || sqr >= bestSqr) continue;
                if (ClaimedByAnother(c.gameObject)) continue;
                bestSqr = sqr;
                best = c;
            }
            if (!best) return false;
            brain.Errand(new Order
            {
                Kind = OrderKind.Interact, Target = best.gameObject,
                Point = best.transform.position, auto = true,
            }, queued: false);
            if (Settings.VerboseLog.Value)
                Plugin.Log.LogInfo($"{brain.Hero}: opening a chest (${best.cost}) at {best.transform.position:0}");
            return true;
        }

        /// <summary>The nearest buyable chest no other hero has claimed, at
        /// any distance, and how many such chests there are.</summary>
        private RoR2.PurchaseInteraction NearestChest(Vector3 pos, out int count)
        {
            RoR2.PurchaseInteraction best = null;
            count = 0;
            long spare = Economy.Gold - GoldClaimedByOthers();
            float bestSqr = float.MaxValue;
            var list = InstanceTracker.GetInstancesList<RoR2.PurchaseInteraction>();
            for (int i = 0; i < list.Count; i++)
            {
                RoR2.PurchaseInteraction p = list[i];
                if (!Buyable(p, spare) || ClaimedByAnother(p.gameObject)) continue;
                count++;
                // Slight height penalty: prefer same-floor chests over ramp-hops.
                Vector3 d = p.transform.position - pos;
                // Doubling the height means a chest 5 above the hero scores like one 10 away on
                // the level.
                d.y *= 2f;
                float sqr = d.sqrMagnitude;
                if (sqr >= bestSqr) continue;
                bestSqr = sqr;
                best = p;
            }
            return best;
        }

        /// <summary>A chest the hero may open now: available, paid in money
        /// within the spare gold, not on the skip list.</summary>
        private bool Buyable(RoR2.PurchaseInteraction p, long spare)
        {
            // Chests priced in anything other than money are left out, and so are money-priced
            // interactables of any kind other than Chest.
            return p && p.available && p.costType == RoR2.CostTypeIndex.Money && p.cost <= spare
                && !skip.Contains(p.gameObject)
                && TorvoNex.Army.Interactables.KindOf(p.gameObject) == TorvoNex.Army.InteractKind.Chest;
        }

        /// <summary>Gold earmarked for OTHER heroes across their current
        /// and queued jobs. Money-priced Interact targets only; barrels are
        /// free.</summary>
        private long GoldClaimedByOthers()
        {
            TorvoNexRun run = TorvoNexRun.Instance;
            // Without a run, nothing counts as claimed and all gold is spare.
            if (!run) return 0;
            long claimed = 0;
            var heroes = run.Army.Heroes;
            for (int i = 0; i < heroes.Count; i++)
            {
                HeroBrain other = heroes[i].Brain;
                // The hero's own jobs are left out, so its current errand neither reduces its own
                // spare gold nor blocks its own target.
                if (!other || other == brain) continue;
                if (other.Current != null) claimed += GoldOf(other.Current);
                var q = other.Queue;
                // Queued jobs count too, so gold is reserved before the other hero reaches its
                // chest.
                for (int k = 0; k < q.Count; k++) claimed += GoldOf(q[k]);
            }
            return claimed;
        }

        private static long GoldOf(Order o)
        {
            if (o.Kind != OrderKind.Interact || !o.Target) return 0L;
            // Targets with no known price, or not priced in money, reserve nothing.
            return Interactables.TryGetPrice(o.Target, out CostTypeIndex type, out int price)
                && type == CostTypeIndex.Money ? price : 0;
        }

        private bool ClaimedByAnother(GameObject target)
        {
            TorvoNexRun run = TorvoNexRun.Instance;
            if (!run) return false;
            var heroes = run.Army.Heroes;
            for (int i = 0; i < heroes.Count; i++)
            {
                HeroBrain other = heroes[i].Brain;
                if (!other || other == brain) continue;
                if (other.Current != null && other.Current.Target == target) return true;
                var q = other.Queue;
                for (int k = 0; k < q.Count; k++)
                    if (q[k].Target == target) return true;
            }
            return false;
        }
    }
}
