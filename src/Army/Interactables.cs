/*
 * Sorts a scene object into an InteractKind by which components it carries, and caches the answer
 * per instance ID until ResetForStage clears it. The other helpers build on the same components.
 * IsUsed reads availability or barrel state, TryGetPrice and Affordable check the cost against
 * estate gold or Purse's lunar coins, PriceText and ActionText build labels, CountChests tallies
 * chests, and ReachPoint picks a standing spot beside the object's colliders.
 */
using System.Collections.Generic;
using UnityEngine;
using RoR2;

namespace TorvoNex.Army
{
    /// <summary>
    /// Classifies interactable objects a hero could use. Classification is COMPONENT-based,
    /// not a keyword list, so new content (modded shrines are usually PurchaseInteraction)
    /// needs nothing here.
    /// </summary>
    internal static class Interactables
    {
        /// <summary>The kind cache is per stage.</summary>
        internal static void ResetForStage() => Kinds.Clear();

        /// <summary>
        /// A null entity is Other and is never cached. Any other entity is classified once and then
        /// served from the cache.
        /// </summary>
        internal static InteractKind KindOf(GameObject entity)
        {
            if (!entity) return InteractKind.Other;
            int key = entity.GetInstanceID();
            if (Kinds.TryGetValue(key, out InteractKind k)) return k;
            InteractKind fresh = Classify(entity);
            Kinds[key] = fresh;
            return fresh;
        }

        static InteractKind Classify(GameObject e)
        {
            // Checks run top to bottom and the first match wins. An object carrying both a
            // ScrapperController and a PurchaseInteraction is therefore Unsupported, never a
            // Printer.
            if (e.GetComponent<TeleporterInteraction>()) return InteractKind.Teleporter;
            if (e.GetComponent<ScrapperController>()) return InteractKind.Unsupported;   // item-pick dialog
            if (e.GetComponent<BarrelInteraction>()) return InteractKind.Barrel;
            if (e.GetComponent<SceneExitController>()) return InteractKind.Portal;
            PurchaseInteraction p = e.GetComponent<PurchaseInteraction>();
            // Without a PurchaseInteraction, only a pickup picker is flagged as Unsupported;
            // everything else falls to Other.
            if (!p)
            {
                if (e.GetComponent<PickupPickerController>()) return InteractKind.Unsupported;
                return InteractKind.Other;
            }
            // Item-type costs are tested before the shrine, drone and chest checks, so any
            // purchase paid in items counts as a Printer.
            switch (p.costType)
            {
                case CostTypeIndex.WhiteItem: case CostTypeIndex.GreenItem: case CostTypeIndex.RedItem:
                case CostTypeIndex.Equipment: case CostTypeIndex.LunarItemOrEquipment: case CostTypeIndex.BossItem:
                    return InteractKind.Printer;
                case CostTypeIndex.LunarCoin: return InteractKind.Lunar;
            }
            // Shrine beats Drone, Drone beats Chest, and Chest beats Shop for a purchasable that
            // matches several.
            if (p.isShrine) return InteractKind.Shrine;
            if (p.isDrone || e.GetComponent<SummonMasterBehavior>()) return InteractKind.Drone;
            if (e.GetComponent<ChestBehavior>() || e.GetComponent<RouletteChestController>() || e.GetComponent<OptionChestBehavior>())
                return InteractKind.Chest;
            if (e.GetComponent<ShopTerminalBehavior>()) return InteractKind.Shop;
            return InteractKind.Other;
        }

        /// <summary>Clickable-as-a-target and live (not a used chest/shrine/barrel).</summary>
        internal static bool Usable(GameObject entity)
            => entity && KindOf(entity) != InteractKind.Unsupported && !IsUsed(entity);

        internal static bool IsUsed(GameObject entity)
        {
            // A missing object counts as used, so Usable rejects it.
            if (!entity) return true;
            PurchaseInteraction p = entity.GetComponent<PurchaseInteraction>();
            if (p) return !p.available;
            BarrelInteraction b = entity.GetComponent<BarrelInteraction>();
            // Objects with neither component are never considered used.
            return b && b.Networkopened;
        }

        internal static bool TryGetPrice(GameObject entity, out CostTypeIndex type, out int cost)
        {
            type = CostTypeIndex.None;
            cost = 0;
            PurchaseInteraction p = entity ? entity.GetComponent<PurchaseInteraction>() : null;
            if (!p || p.costType == CostTypeIndex.None) return false;
            type = p.costType;
            cost = p.cost;
            // A Money price of 0 returns false, so a free purchase reports no price. Any non-money
            // type with a set cost type reports a price even at 0.
            return cost > 0 || type != CostTypeIndex.Money;
        }

        /// <summary>"Can I pay for it". Gold reads the estate, never Run.instance.money.</summary>
        internal static bool Affordable(GameObject entity)
        {
            // Objects without a reportable price are always affordable.
            if (!TryGetPrice(entity, out CostTypeIndex t, out int c)) return true;
            switch (t)
            {
                // Compares against the estate's gold from Economy, not any per-player money.
                // Reaching this case implies c is positive, so the cast is exact.
                case CostTypeIndex.Money: return Economy.Gold >= (uint)c;
                case CostTypeIndex.LunarCoin: return Purse.LunarCoins() >= (uint)c;
                // Health and item costs are not checked here and always pass.
                default: return true;
            }
        }

        internal static string PriceText(CostTypeIndex type, int cost)
        {
            switch (type)
            {
                case CostTypeIndex.Money: return "$" + cost;
                case CostTypeIndex.LunarCoin: return Loc.Format("TORVONEX_PRICE_LUNAR", cost);
                case CostTypeIndex.PercentHealth: return Loc.Format("TORVONEX_PRICE_HEALTH", cost);
                case CostTypeIndex.WhiteItem: case CostTypeIndex.GreenItem: case CostTypeIndex.RedItem:
                case CostTypeIndex.Equipment: case CostTypeIndex.LunarItemOrEquipment: case CostTypeIndex.BossItem:
                    return Loc.Format("TORVONEX_PRICE_ITEM", cost);
                // Types not listed get no price label.
                default: return "";
            }
        }

        /// <summary>"Press E to ..." from the viewer's own bound token.</summary>
        internal static string ActionText(GameObject entity)
        {
            string token = null;
            PurchaseInteraction p = entity ? entity.GetComponent<PurchaseInteraction>() : null;
            if (p) token = p.contextToken;
            else
            {
                BarrelInteraction b = entity ? entity.GetComponent<BarrelInteraction>() : null;
                if (b) token = b.contextToken;
            }
            string t = string.IsNullOrEmpty(token) ? null : Language.GetString(token);
            // Falls back to the generic label when there is no token, or when Language hands the
            // token back unchanged, meaning it has no translation.
            return !string.IsNullOrEmpty(t) && t != token ? t : Loc.Get("TORVONEX_CURSOR_INTERACT");
        }

        internal static void CountChests(out int opened, out int total)
        {
            opened = total = 0;
            List<PurchaseInteraction> all = InstanceTracker.GetInstancesList<PurchaseInteraction>();
            for (int i = 0; i < all.Count; i++)
            {
                PurchaseInteraction p = all[i];
                if (!p || KindOf(p.gameObject) != InteractKind.Chest) continue;
                total++;
                // A chest counts as opened once its PurchaseInteraction is no longer available.
                if (!p.available) opened++;
            }
        }

        /// <summary>Where a body can actually STAND to use this: the point of the entity's
        /// solid colliders nearest to <paramref name="from"/>, at the entity's own height; the
        /// transform position when it has no solid collider.</summary>
        internal static Vector3 ReachPoint(GameObject entity, Vector3 from)
        {
            Vector3 origin = entity.transform.position;
            Collider[] cols = entity.GetComponentsInChildren<Collider>();
            bool found = false;
            Bounds box = default;
            for (int i = 0; i < cols.Length; i++)
            {
                Collider c = cols[i];
                if (!c || !c.enabled || c.isTrigger) continue;
                // Builds one box around every enabled, non-trigger collider on the object and its
                // children.
                if (!found) { box = c.bounds; found = true; } else box.Encapsulate(c.bounds);
            }
            if (!found) return origin;
            // Projects from onto the box's centre height first, so the nearest point is found
            // horizontally. A body east of the box lands on the east face, and its y is then
            // replaced by the object's own height.
            Vector3 near = box.ClosestPoint(new Vector3(from.x, box.center.y, from.z));
            return new Vector3(near.x, origin.y, near.z);
        }

        /// <summary>
        /// Keyed by GetInstanceID, and it keeps growing across the stage until ResetForStage clears
        /// it.
        /// </summary>
        static readonly Dictionary<int, InteractKind> Kinds = new Dictionary<int, InteractKind>(256);
    }

}
