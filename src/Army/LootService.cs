using System.Collections.Generic;
using TorvoNex.Mode;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Army
{
    /// <summary>Army loot - an item pool kept on the commander, fed by kills, and handed out by the distributor.</summary>
    internal static class LootService
    {
        /// <summary>The Small Chest's gold base - gold above it divides out to a chest count.</summary>
        private const float ChestBasePrice = 25f;

        /// <summary>The first player master found - the pool's inventory lives on it.</summary>
        internal static CharacterMaster PoolMaster
        {
            // Scans in list order and returns the first player whose master exists, or null when
            // there is none, in which case Pool is null too.
            get
            {
                var all = PlayerCharacterMasterController.instances;
                for (int i = 0; i < all.Count; i++)
                {
                    CharacterMaster master = all[i].master;
                    if (master) return master;
                }
                return null;
            }
        }

        /// <summary>The pooled item bank - the pool master's inventory.</summary>
        internal static Inventory Pool => PoolMaster ? PoolMaster.inventory : null;

        /// <summary>Rolled per enemy kill. Gold awarded is the best read of what the kill was
        /// worth - a scaled chest price converts it to chest-equivalents.</summary>
        internal static void OnEnemyKilled(CharacterBody victim, uint goldReward)
        {
            if (!Settings.ItemDropsEnabled.Value || !NetworkServer.active || !victim || !Run.instance) return;

            // Worked example: base 25 × factor 1 × max(1, 2)^1.25 ≈ 59.5. A 30-gold kill then
            // rolls at about 30 / 59.5 ≈ 0.50.
            float chestPrice = ChestBasePrice * Settings.ItemGoldFactor.Value
                               * Mathf.Pow(Mathf.Max(1f, Run.instance.difficultyCoefficient), 1.25f);
            // The Max(1) floor keeps a zero or negative gold factor from dividing by zero.
            float chance = goldReward / Mathf.Max(1f, chestPrice);

            if (victim.isElite) chance *= 1.8f;
            // Bosses and champions get at least 0.6 before the lobby multiplier. The clamp comes
            // after it, so the multiplier can push that floor up or down.
            if (victim.isChampion || victim.isBoss) chance = Mathf.Max(chance * 4f, 0.6f);
            chance = Mathf.Clamp01(chance * LobbyRules.LootMultiplier);

            // CheckRoll takes a percentage, so the 0..1 chance is scaled to 0..100.
            if (!Util.CheckRoll(chance * 100f, PoolMaster)) return;

            PickupIndex pickup = RollPickup(victim);
            if (!pickup.isValid) return;

            Grant(new UniquePickup(pickup), victim.corePosition);
        }

        /// <summary>Tier pick weighted by run progression and the victim, drawn from the run's treasure rng.</summary>
        private static PickupIndex RollPickup(CharacterBody victim)
        {
            Run run = Run.instance;
            Xoroshiro128Plus rng = run.treasureRng;

            // Weights, not percentages. A boss kill never rolls tier 1.
            float t1 = 70f, t2 = 26f, t3 = 3f, equipment = 4f, lunar = 0f;
            if (victim.isElite) { t1 = 35f; t2 = 50f; t3 = 9f; equipment = 6f; }
            if (victim.isChampion || victim.isBoss) { t1 = 0f; t2 = 50f; t3 = 38f; equipment = 4f; lunar = 8f; }

            // The bonus caps at 10 stages (0.4). At the cap a normal kill weighs t1 42, t2 36.4,
            // t3 5.4, equipment 4, for a total of 87.8.
            float rarityBonus = Mathf.Min(run.stageClearCount, 10) * 0.04f;
            t1 *= 1f - rarityBonus;
            t2 *= 1f + rarityBonus;
            t3 *= 1f + rarityBonus * 2f;

            List<PickupIndex> dropList = null;
            float total = t1 + t2 + t3 + equipment + lunar;
            float roll = rng.nextNormalizedFloat * total;

            // Each branch subtracts its weight from the roll. The lunar weight and any float
            // remainder fall into the boss drop list.
            if ((roll -= t1) < 0f) dropList = run.availableTier1DropList;
            else if ((roll -= t2) < 0f) dropList = run.availableTier2DropList;
            else if ((roll -= t3) < 0f) dropList = run.availableTier3DropList;
            else if ((roll -= equipment) < 0f) dropList = run.availableEquipmentDropList;
            else dropList = run.availableBossDropList;

            // An empty or missing tier list falls back to tier 1. If tier 1 is also empty, nothing
            // drops.
            if (dropList == null || dropList.Count == 0) dropList = run.availableTier1DropList;
            if (dropList == null || dropList.Count == 0) return PickupIndex.none;

            // Both the tier roll and the item pick advance the same treasureRng.
            return rng.NextElementUniform(dropList);
        }

        /// <summary>Grants any pickup to the pool - items and equipment always land, since nobody is collecting.</summary>
        internal static bool Grant(UniquePickup pickup, Vector3? at = null)
        {
            // Server only, since inventories and coin awards are server state.
            if (!NetworkServer.active || !pickup.isValid) return false;

            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (def == null) return false;

            CharacterMaster master = PoolMaster;
            if (!master || !master.inventory) return false;

            bool granted = false;
            if (def.itemIndex != ItemIndex.None)
            {
                master.inventory.GiveItemPermanent(def.itemIndex, 1);
                granted = true;
            }
            else if (def.equipmentIndex != EquipmentIndex.None)
            {
                // Equipment goes to the army's equipment pool, not the master's inventory.
                TorvoNexRun run = TorvoNexRun.Instance;
                if (run != null) run.Army.EquipmentPool.Add(def.equipmentIndex);
                granted = true;
            }
            else if (def.miscPickupIndex != MiscPickupIndex.None)
            {
                // Lunar coins have their own currency - pay the first participating player.
                foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
                {
                    if (!user || !user.isParticipating) continue;
                    user.AwardLunarCoins(1u);
                    // The break pays exactly one coin to one player per pickup.
                    break;
                }
                granted = true;
            }

            // A pickup that is none of item, equipment or misc reports nothing and counts nothing.
            if (!granted) return false;

            // Stats, the item feed and the pool-changed notice run only after a grant.
            RunStats.AddItem();
            TorvoNexRun active = TorvoNexRun.Instance;
            if (active != null)
            {
                HcState state = active.State;
                if (state) state.CallRpcItemFeed(pickup.pickupIndex.value, 1);
                active.OnPoolChanged();
            }
            return true;
        }
    }
}
