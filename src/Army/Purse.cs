using System;
using HarmonyLib;
using TorvoNex.Mode;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Army
{
    /// <summary>
    /// One estate, shared gold. Heroes pay from the estate: Harmony prefixes redirect the
    /// shared-money affordability check and debit to the estate's gold (lunar coins to the
    /// player's); the PURCHASE itself stays vanilla.
    /// </summary>
    internal static class Purse
    {
        /// <summary>
        /// True only during an active run and when the activator's body belongs to a master with a
        /// HeroMarker.
        /// </summary>
        internal static bool IsHero(Interactor activator)
        {
            if (!activator) return false;
            if (!TorvoNexRun.IsActive) return false;
            CharacterBody b = activator.GetComponent<CharacterBody>();
            return b && HeroMarker.Of(b) != null;
        }

        // The first participating user, else the first local player.
        static NetworkUser Player()
        {
            // Takes the first participating user in list order.
            foreach (NetworkUser u in NetworkUser.readOnlyInstancesList)
                if (u && u.isParticipating) return u;
            return NetworkUser.readOnlyLocalPlayersList.Count > 0 ? NetworkUser.readOnlyLocalPlayersList[0] : null;
        }

        internal static uint LunarCoins()
        {
            NetworkUser u = Player();
            return u ? u.lunarCoins : 0u;
        }

        /// <summary>Takes what the hero actually picked out of the shared loot pool and
        /// forgets it from the run's item ledger. Authority only.</summary>
        internal static void OnPurchase(CostTypeDef.PayCostContext context, CostTypeDef.PayCostResults result)
        {
            // Runs only on the server and only for hero purchases.
            if (!NetworkServer.active || context == null || result == null
                || !IsHero(context.activator)) return;
            TorvoNexRun run = TorvoNexRun.Instance;
            Inventory pool = LootService.Pool;
            if (run == null || !pool) return;
            Hero hero = HeroMarker.Of(context.activatorBody);
            bool moved = false;
            foreach (Inventory.ItemAndStackValues pick in result.itemStacksTaken)
            {
                int got = pick.stackValues.totalStacks;
                if (got <= 0) continue;
                // Capped at what the pool holds, so the pool never goes negative and untaken
                // stacks are not forgotten.
                int grant = Mathf.Min(got, pool.GetItemCountPermanent(pick.itemIndex));
                if (grant <= 0) continue;
                pool.RemoveItemPermanent(pick.itemIndex, grant);
                run.Items.Forget(pick.itemIndex, grant, hero);
                moved = true;
            }
            // One notification per purchase, only when something actually moved.
            if (moved) run.OnPoolChanged();
        }

        [HarmonyPatch(typeof(CostTypeDef), nameof(CostTypeDef.IsAffordable))]
        internal static class Affordable
        {
            static bool Prefix(CostTypeDef __instance, int cost, Interactor activator, ref bool __result)
            {
                // Returning true runs the vanilla check; false skips it and uses __result.
                if (!IsHero(activator)) return true;
                if (__instance == CostTypeCatalog.GetCostTypeDef(CostTypeIndex.Money))
                { __result = Economy.Gold >= (uint)Mathf.Max(0, cost); return false; }
                if (__instance == CostTypeCatalog.GetCostTypeDef(CostTypeIndex.LunarCoin))
                { __result = LunarCoins() >= (uint)Mathf.Max(0, cost); return false; }
                return true;
            }
        }

        /// <summary>A hero's money cost is debited from the estate, a lunar cost from the
        /// player's coins.</summary>
        [HarmonyPatch(typeof(CostTypeDef), nameof(CostTypeDef.PayCost), new Type[]
            { typeof(CostTypeDef.PayCostContext), typeof(CostTypeDef.PayCostResults) })]
        internal static class Pay
        {
            static bool Prefix(CostTypeDef __instance, CostTypeDef.PayCostContext context)
            {
                // On clients, and for non-heroes, the vanilla debit runs.
                if (context == null || !IsHero(context.activator) || !NetworkServer.active) return true;
                if (__instance == CostTypeCatalog.GetCostTypeDef(CostTypeIndex.Money))
                { Economy.TrySpend((uint)Mathf.Max(0, context.cost)); return false; }
                if (__instance == CostTypeCatalog.GetCostTypeDef(CostTypeIndex.LunarCoin))
                {
                    NetworkUser u = Player();
                    // With no user found, nothing is deducted.
                    if (u) u.DeductLunarCoins((uint)Mathf.Max(0, context.cost));
                    return false;
                }
                return true;
            }
        }
    }
}
