using System;
using System.Collections.Generic;
using TorvoNex.Mode;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace TorvoNex.Army
{
    /// <summary>Shares the pool's item bank across the team - the army pools its loot.</summary>
    internal sealed class ItemDistributor
    {
        /// <summary>How the run's pooled loot is handed out.</summary>
        public enum SharingMode
        {
            /// <summary>Each unit keeps a share near its fair slice of the total; affinity decides which.</summary>
            Split,
            /// <summary>Every unit carries the full pool.</summary>
            Mirror
        }

        /// <summary>Per-item running total already pushed out - items arrive as one delta each.</summary>
        private readonly Dictionary<ItemIndex, int> distributedTotal = new Dictionary<ItemIndex, int>();
        /// <summary>
        /// Set for the duration of Sync; a nested call during a pass returns at once instead of
        /// handing out the same copies twice.
        /// </summary>
        private bool busy;

        /// <summary>Starts a fresh run - nothing counts as handed out yet.</summary>
        internal void Reset()
        {
            distributedTotal.Clear();
        }

        /// <summary>Lowers the distributed total after the pool lost items, so a later gain is handed out again.
        /// With mirroring on, every other unit drops its copies as well.</summary>
        internal void Forget(ItemIndex idx, int count, Hero payer = null)
        {
            // A zero or negative count changes nothing, mirrors included.
            if (count <= 0) return;
            distributedTotal.TryGetValue(idx, out int held);
            // Clamped at zero: with 3 recorded and 5 lost, the total becomes 0, not -2.
            distributedTotal[idx] = Mathf.Max(0, held - count);
            // A loss strips the copy from every mirror but the payer's own.
            TorvoNexRun run = TorvoNexRun.Instance;
            if (!LobbyRules.ItemMirror || run == null) return;
            foreach (Hero hero in run.Army.Heroes)
            {
                if (hero == payer || !hero.Master || !hero.Master.inventory) continue;
                // Never removes more than the lost count or more than the unit holds.
                int copies = Mathf.Min(count, hero.Master.inventory.GetItemCountPermanent(idx));
                if (copies > 0) hero.Master.inventory.RemoveItemPermanent(idx, copies);
            }
        }

        /// <summary>True while some unit's body sits outside a loaded scene, mid-teleport - its inventory can
        /// report valid yet refuses a GiveItem. Skip the round and let the next Update land once it arrives.</summary>
        internal static bool StageUnloading(ArmyManager army)
        {
            if (army == null) return false;
            foreach (Hero hero in army.Heroes)
            {
                CharacterBody body = hero.Body;
                if (body && !body.gameObject.scene.isLoaded) return true;
            }
            return false;
        }

        /// <summary>Pushes pick-ups out to the team - each new item once, in affinity-ranked turns.
        /// Equipment keeps flowing to whoever's swap slot is free.</summary>
        internal void Sync(ArmyManager army)
        {
            // All three exits leave distributedTotal untouched, so pending items wait for a later
            // pass.
            if (busy || !NetworkServer.active || army == null) return;

            Inventory pool = LootService.Pool;
            if (!pool) return;

            busy = true;
            try
            {
                List<Hero> heroes = new List<Hero>();
                foreach (Hero hero in army.Heroes)
                {
                    if (hero.Master && hero.Master.inventory) heroes.Add(hero);
                }
                // With no unit able to hold items, nothing is recorded and the whole pool waits.
                if (heroes.Count == 0) return;

                bool mirror = LobbyRules.ItemMirror;

                foreach (ItemIndex idx in ItemCatalog.allItems)
                {
                    int total = pool.GetItemCountPermanent(idx);
                    distributedTotal.TryGetValue(idx, out int shared);
                    // With 5 in the pool and 3 recorded, copies 4 and 5 are handed out below.
                    if (total <= shared) continue;

                    ItemDef def = ItemCatalog.GetItemDef(idx);
                    if (def == null) continue;

                    // Mirroring gives one more to each member; otherwise the best-suited unit takes it.
                    int given = shared;
                    for (; given < total; given++)
                    {
                        if (mirror)
                        {
                            // One that already holds this copy is passed; one that missed it stops the count here.
                            bool missed = false;
                            foreach (Hero hero in heroes)
                                if (hero.Master.inventory.GetItemCountPermanent(idx) <= given && !Give(hero, idx)) missed = true;
                            // Stopping leaves given at the unfinished copy, so the next pass
                            // retries it and passes the units that already got it.
                            if (missed) break;
                            continue;
                        }

                        Hero taker = BestHero(heroes, def);
                        // A failed give stops the count here, so only copies that landed are
                        // recorded.
                        if (taker != null && !Give(taker, idx)) break;
                    }

                    distributedTotal[idx] = given;
                }

                DistributeEquipment(army, heroes);
            }
            finally { busy = false; }
        }

        /// <summary>Writes one item to the unit's bank. False when giving threw and the item never arrived -
        /// the caller's count then matches reality and the next pass retries.</summary>
        private static bool Give(Hero hero, ItemIndex idx)
        {
            Inventory inv = hero.Master.inventory;
            // Counted before giving so a throw can still be checked for whether the item landed.
            int before = inv.GetItemCountPermanent(idx);
            try
            {
                inv.GiveItemPermanent(idx, 1);
                return true;
            }
            catch (Exception error)
            {
                // The teleport window: the body may be mid-swap while the pass runs.
                CharacterBody body = hero.Body;
                string bodyState = body
                    ? $"body active={body.gameObject.activeInHierarchy} sceneLoaded={body.gameObject.scene.isLoaded}"
                    : "no body";
                bool arrived = inv.GetItemCountPermanent(idx) > before;
                Plugin.Log.LogWarning($"Items: giving {ItemCatalog.GetItemDef(idx)?.name} to {hero} threw "
                    + $"({error.GetType().Name}: {error.Message}); {bodyState}, "
                    + $"stage={(Stage.instance ? Stage.instance.sceneDef?.cachedName : "none")}, "
                    + $"unit {(arrived ? "arrived" : "did not arrive")}");
                if (Settings.VerboseLog.Value) Plugin.Log.LogWarning(error.ToString());
                // True when the item landed despite the throw, so the caller's count stays
                // accurate.
                return arrived;
            }
        }
        /// <summary>Who suits the item - near-full bank scores less, ties break at random.
        /// A dead unit stays eligible, only scored a little lower.</summary>
        private static Hero BestHero(List<Hero> heroes, ItemDef def)
        {
            // score = affinity - 0.16 per held item + up to 0.05 random, - 0.15 when dead; at
            // affinity 0.8 holding 3 items that is 0.32 plus noise, below 0.44 for an untagged 0.6
            // with 1 item.
            Hero best = null;
            float bestScore = float.MinValue;

            foreach (Hero hero in heroes)
            {
                HeroRole role = HeroRoles.RoleOf(hero.Survivor);
                float affinity = 0.6f;
                bool tagged = false;
                float aff = 0f;
                int n = 0;
                if (def.tags != null)
                {
                    foreach (ItemTag tag in def.tags)
                    {
                        // Only these five tags feed the average; an item with none of them scores
                        // the default 0.6.
                        if (tag != ItemTag.Damage && tag != ItemTag.Healing && tag != ItemTag.Utility && tag != ItemTag.BrotherBlacklist && tag != ItemTag.LowHealth)
                            continue;
                        aff += HeroRoles.Affinity(role, tag); n++; tagged = true;
                    }
                }
                if (tagged) affinity = aff / n;

                int owned = CountItems(hero.Master.inventory);
                float score = affinity - owned * 0.16f + UnityEngine.Random.value * 0.05f;
                if (!hero.IsAlive) score -= 0.15f;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = hero;
                }
            }
            return best;
        }

        private static int CountItems(Inventory inv)
        {
            int n = 0;
            // Counts only visible, tiered stacks, so hidden and NoTier items never weigh on a
            // unit.
            foreach (ItemIndex idx in inv.itemAcquisitionOrder)
            {
                ItemDef def = ItemCatalog.GetItemDef(idx);
                if (def != null && !def.hidden && def.tier != ItemTier.NoTier) n += inv.GetItemCountPermanent(idx);
            }
            return n;
        }

        /// <summary>Hands spare pool equipment to the units whose swap slot is free - one piece each per pass.</summary>
        private static void DistributeEquipment(ArmyManager army, List<Hero> heroes)
        {
            if (army.EquipmentPool.Count == 0) return;

            foreach (Hero hero in heroes)
            {
                if (army.EquipmentPool.Count == 0) return;

                Inventory inv = hero.Master.inventory;
                EquipmentLocation target = HeroEquipment.TargetFor(inv, out bool free);
                // Units whose target slot is taken are skipped; each free unit gets at most one
                // piece, taken from the front of the pool.
                if (!free) continue;

                EquipmentIndex seated = army.EquipmentPool[0];
                army.EquipmentPool.RemoveAt(0);
                inv.SetEquipmentIndex(seated, ref target);
            }
        }

        /// <summary>Hands items between two units' banks - at most what the source holds.</summary>
        internal int Move(ItemIndex item, Hero from, Hero to, int count)
        {
            if (!NetworkServer.active || from == null || to == null || from == to) return 0;
            if (!from.Master || !to.Master || !from.Master.inventory || !to.Master.inventory) return 0;

            int held = from.Master.inventory.GetItemCountPermanent(item);
            // Clamped to what the source holds; asking for 5 while holding 2 moves 2.
            int give = Mathf.Min(count, held);
            if (give <= 0) return 0;

            // Removed before giving, so the source never holds the moved copies twice.
            from.Master.inventory.RemoveItemPermanent(item, give);
            to.Master.inventory.GiveItemPermanent(item, give);
            return give;
        }

        /// <summary>Swaps a unit's slot equipment into the target's slot
        /// - the target's own rides back the same way.</summary>
        internal bool MoveEquipment(Hero from, int fromSlot, Hero to)
        {
            if (!NetworkServer.active || from == null || to == null || from == to) return false;
            if (!from.Master || !to.Master || !from.Master.inventory || !to.Master.inventory) return false;

            Inventory source = from.Master.inventory;
            Inventory target = to.Master.inventory;

            EquipmentIndex taken = HeroEquipment.InSlot(source, fromSlot);
            if (taken == EquipmentIndex.None) return false;

            // Read both sides before either write.
            EquipmentLocation sourceLocation = HeroEquipment.LocationOfSlot(source, fromSlot);
            EquipmentLocation targetLocation = HeroEquipment.TargetFor(target, out _);
            // The displaced piece may be None, leaving the source slot empty after the swap.
            EquipmentIndex displaced = target.GetEquipmentIndex(ref targetLocation);

            source.SetEquipmentIndex(displaced, ref sourceLocation);
            target.SetEquipmentIndex(taken, ref targetLocation);
            return true;
        }

        /// <summary>Hands a pool piece to a unit - its own swap-slot equipment takes its place in the pool.</summary>
        internal bool EquipFromPool(ArmyManager army, int poolIndex, Hero to)
        {
            if (!NetworkServer.active || army == null || to == null) return false;
            if (!to.Master || !to.Master.inventory) return false;
            if (poolIndex < 0 || poolIndex >= army.EquipmentPool.Count) return false;

            Inventory inv = to.Master.inventory;
            EquipmentLocation location = HeroEquipment.TargetFor(inv, out _);
            // The slot from TargetFor is used even when occupied; its piece goes back to the pool.
            EquipmentIndex displaced = inv.GetEquipmentIndex(ref location);

            EquipmentIndex offered = army.EquipmentPool[poolIndex];
            // Removed before appending the displaced piece, so poolIndex addresses the intended
            // entry and the returned piece lands at the end.
            army.EquipmentPool.RemoveAt(poolIndex);
            if (displaced != EquipmentIndex.None) army.EquipmentPool.Add(displaced);
            inv.SetEquipmentIndex(offered, ref location);
            return true;
        }

        /// <summary>Pulls every unit's pooled items back and redistributes them from scratch, best tiers first.</summary>
        internal void RedistributeAll(ArmyManager army)
        {
            // Mirroring gives every unit the whole pool, so there is nothing to rebalance.
            if (!NetworkServer.active || army == null || LobbyRules.ItemMirror) return;

            Inventory pool = LootService.Pool;
            if (!pool) return;

            List<Hero> heroes = new List<Hero>();
            foreach (Hero hero in army.Heroes)
            {
                if (hero.Master && hero.Master.inventory) heroes.Add(hero);
            }
            if (heroes.Count == 0) return;

            List<ItemDef> items = new List<ItemDef>();
            foreach (ItemIndex idx in ItemCatalog.allItems)
            {
                int total = pool.GetItemCountPermanent(idx);
                if (total <= 0) continue;
                ItemDef def = ItemCatalog.GetItemDef(idx);
                if (def == null) continue;

                foreach (Hero hero in heroes)
                {
                    if (total <= 0) break;
                    // Takes back no more than the pool holds: with a pool of 3 and two units
                    // holding 2 each, the first gives up 2 and the second 1, keeping its other
                    // copy.
                    int owned = Mathf.Min(total, hero.Master.inventory.GetItemCountPermanent(idx));
                    if (owned <= 0) continue;
                    hero.Master.inventory.RemoveItemPermanent(idx, owned);
                    total -= owned;
                    for (int i = 0; i < owned; i++) items.Add(def);
                }
            }

            // List.Sort is unstable, so items of the same rank come out in no fixed order.
            items.Sort((x, y) => TierRank(x.tier).CompareTo(TierRank(y.tier)));
            foreach (ItemDef def in items)
            {
                Hero best = BestHero(heroes, def);
                // Each give raises that unit's count, so later items lean toward units still
                // holding fewer.
                if (best != null && !Give(best, def.itemIndex)) Forget(def.itemIndex, 1);   // the next pass hands it out
            }
        }

        /// <summary>
        /// Lower ranks are handed out first; any tier not listed comes last.
        /// </summary>
        internal static int TierRank(ItemTier tier)
        {
            switch (tier)
            {
                case ItemTier.Tier3: return 0;
                case ItemTier.Boss: return 1;
                case ItemTier.Lunar: return 2;
                case ItemTier.VoidTier3:
                case ItemTier.VoidBoss: return 3;
                case ItemTier.Tier2: return 4;
                case ItemTier.VoidTier2: return 5;
                case ItemTier.Tier1: return 6;
                case ItemTier.VoidTier1: return 7;
                default: return 8;
            }
        }

        /// <summary>Brings a recruited unit up to its fair share of the team's items,
        /// so a mid-run recruit isn't always starting bare.</summary>
        internal void CatchUp(ArmyManager army, Hero newcomer)
        {
            if (!NetworkServer.active || newcomer == null || !newcomer.Master || !newcomer.Master.inventory) return;

            if (LobbyRules.ItemMirror)
            {
                // Everyone mirrors the pool - the newcomer gets the whole bank.
                Inventory pool = LootService.Pool;
                if (!pool) return;

                foreach (ItemIndex idx in ItemCatalog.allItems)
                {
                    // Gives only the copies the newcomer lacks and never takes any away.
                    int surplus = pool.GetItemCountPermanent(idx) - newcomer.Master.inventory.GetItemCountPermanent(idx);
                    if (surplus > 0) newcomer.Master.inventory.GiveItemPermanent(idx, surplus);
                }
                return;
            }

            // Without mirroring, catching up happens only when RebalanceOnRecruit is on.
            if (!Settings.RebalanceOnRecruit.Value) return;

            List<Hero> heroes = new List<Hero>();
            int total = 0;
            foreach (Hero hero in army.Heroes)
            {
                if (!hero.Master || !hero.Master.inventory) continue;
                heroes.Add(hero);
                total += CountItems(hero.Master.inventory);
            }
            // With fewer than two units there is nobody to take from.
            if (heroes.Count < 2) return;

            // Integer division: 10 items across 3 units gives a share of 3.
            int share = total / heroes.Count;
            // Caps the loop at 200 moves so it ends even if moves keep failing.
            int guard = 200;
            while (CountItems(newcomer.Master.inventory) < share && guard-- > 0)
            {
                Hero donor = null;
                int richest = 0;
                foreach (Hero hero in heroes)
                {
                    if (hero == newcomer) continue;
                    int owned = CountItems(hero.Master.inventory);
                    if (owned > richest)
                    {
                        richest = owned;
                        donor = hero;
                    }
                }
                // Stops once even the richest unit holds no more than the share.
                if (donor == null || richest <= share) break;

                ItemIndex taken = ItemIndex.None;
                int amount = 0;
                // Takes from the donor's largest visible stack; the first found wins a tie.
                foreach (ItemIndex idx in donor.Master.inventory.itemAcquisitionOrder)
                {
                    ItemDef def = ItemCatalog.GetItemDef(idx);
                    if (def == null || def.hidden || def.tier == ItemTier.NoTier) continue;
                    int n = donor.Master.inventory.GetItemCountPermanent(idx);
                    if (n <= amount) continue;
                    amount = n;
                    taken = idx;
                }
                if (taken == ItemIndex.None) break;

                // One copy per round; counts are taken again on the next iteration.
                Move(taken, donor, newcomer, 1);
            }
        }
    }
}
