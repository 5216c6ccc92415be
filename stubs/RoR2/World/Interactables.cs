// Stand-in for Risk of Rain 2 (RoR2): interactables, purchases, cost types and instance trackers.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2 {
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public partial interface IInteractable {
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
    }

    public static partial class InstanceTracker {
        static readonly Dictionary<Type, System.Collections.IList> lists = new Dictionary<Type, System.Collections.IList>();

        static List<T> Of<T>() where T : MonoBehaviour {
            if (!lists.TryGetValue(typeof(T), out System.Collections.IList list)) lists[typeof(T)] = list = new List<T>();
            return (List<T>)list;
        }

        public static void Add<T>(T instance) where T : MonoBehaviour {
            List<T> list = Of<T>();
            if (!list.Contains(instance)) list.Add(instance);
        }

        public static void Remove<T>(T instance) where T : MonoBehaviour { Of<T>().Remove(instance); }
        public static List<T> GetInstancesList<T>() where T : MonoBehaviour { return Of<T>(); }
    }

    public static partial class InterfaceInstanceTracker<T> where T : class {
        static readonly List<T> list = new List<T>();
        public static void Add(T instance) { if (!list.Contains(instance)) list.Add(instance); }
        public static void Remove(T instance) { list.Remove(instance); }
        public static List<T> GetInstancesList() { return list; }
    }

    public partial class EntityLocator : MonoBehaviour {
        public GameObject entity;

        public static bool HasEntityLocator(GameObject candidate, out EntityLocator foundLocator) {
            foundLocator = candidate ? candidate.GetComponent<EntityLocator>() : null;
            return foundLocator;
        }
    }

    public partial class Interactor : MonoBehaviour {
        public void AttemptInteraction(GameObject interactableObject) {
            if (!interactableObject) return;
            IInteractable interactable = interactableObject.GetComponent<IInteractable>();
            if (interactable == null) return;
            if (interactable.GetInteractability(this) != Interactability.Available) return;
            interactable.OnInteractionBegin(this);
        }
    }

    public enum CostTypeIndex {
        None, Money, PercentHealth, LunarCoin, WhiteItem, GreenItem, RedItem, Equipment, VolatileBattery,
        LunarItemOrEquipment, BossItem, ArtifactShellKillerItem, TreasureCacheItem, TreasureCacheVoidItem,
        VoidCoin, SoulCost, Count
    }

    public partial class CostTypeDef {
        public string name = "";
        public string costStringFormatToken = "";
        public ItemTier itemTier = ItemTier.NoTier;

        public partial class PayCostContext {
            public CostTypeDef costTypeDef;
            public int cost;
            public Interactor activator;
            public CharacterBody activatorBody;
            public CharacterMaster activatorMaster;
            public GameObject purchasedObject;
            public Xoroshiro128Plus rng;
            public ItemIndex avoidedItemIndex = ItemIndex.None;
        }

        public partial class PayCostResults {
            public List<ItemIndex> itemsTaken = new List<ItemIndex>();
            public List<Inventory.ItemAndStackValues> itemStacksTaken = new List<Inventory.ItemAndStackValues>();
        }

        public Func<CostTypeDef, int, Interactor, bool> isAffordable;
        public Action<CostTypeDef, PayCostContext, PayCostResults> payCost;

        public bool IsAffordable(int cost, Interactor activator) {
            return isAffordable == null || isAffordable(this, cost, activator);
        }

        public void PayCost(PayCostContext context, PayCostResults result) {
            payCost?.Invoke(this, context, result);
        }

        public PayCostResults PayCost(int cost, Interactor activator, GameObject purchasedObject, Xoroshiro128Plus rng, ItemIndex avoidedItemIndex) {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            PayCostContext context = new PayCostContext {
                costTypeDef = this, cost = cost, activator = activator, activatorBody = body,
                activatorMaster = body ? body.master : null, purchasedObject = purchasedObject, rng = rng,
                avoidedItemIndex = avoidedItemIndex,
            };
            PayCostResults results = new PayCostResults();
            PayCost(context, results);
            return results;
        }
    }

    public static partial class CostTypeCatalog {
        static readonly CostTypeDef[] defs = Make();

        static CostTypeDef[] Make() {
            CostTypeDef[] all = new CostTypeDef[(int)CostTypeIndex.Count];
            // Only Money, LunarCoin, WhiteItem and PercentHealth get delegates below. Every other
            // cost type keeps null delegates, so IsAffordable always gives true and PayCost takes
            // nothing, unlike RoR2, which gives each cost type its own affordability check and
            // payment.
            for (int i = 0; i < all.Length; i++) all[i] = new CostTypeDef { name = ((CostTypeIndex)i).ToString() };
            CostTypeDef money = all[(int)CostTypeIndex.Money];
            money.costStringFormatToken = "COST_MONEY_FORMAT";
            money.isAffordable = (def, cost, activator) => {
                CharacterMaster master = MasterOf(activator);
                return master && master.money >= (uint)Mathf.Max(0, cost);
            };
            money.payCost = (def, context, results) => {
                CharacterMaster master = context.activatorMaster ? context.activatorMaster : MasterOf(context.activator);
                if (master) master.money = (uint)Mathf.Max(0, (int)master.money - context.cost);
            };
            CostTypeDef lunar = all[(int)CostTypeIndex.LunarCoin];
            lunar.costStringFormatToken = "COST_LUNARCOIN_FORMAT";
            lunar.isAffordable = (def, cost, activator) => {
                NetworkUser user = UserOf(activator);
                return user && user.lunarCoins >= (uint)Mathf.Max(0, cost);
            };
            lunar.payCost = (def, context, results) => {
                NetworkUser user = UserOf(context.activator);
                if (user) user.DeductLunarCoins((uint)Mathf.Max(0, context.cost));
            };
            // An item cost (a printer's): the activator's items of the tier, taken oldest first.
            CostTypeDef white = all[(int)CostTypeIndex.WhiteItem];
            white.itemTier = ItemTier.Tier1;
            white.isAffordable = (def, cost, activator) => {
                CharacterMaster master = MasterOf(activator);
                return master && master.inventory && master.inventory.GetTotalItemCountOfTier(def.itemTier) >= cost;
            };
            white.payCost = (def, context, results) => {
                CharacterMaster master = context.activatorMaster ? context.activatorMaster : MasterOf(context.activator);
                Inventory inventory = master ? master.inventory : null;
                int left = context.cost;
                foreach (ItemIndex item in inventory ? inventory.itemAcquisitionOrder.ToArray() : new ItemIndex[0]) {
                    ItemDef itemDef = ItemCatalog.GetItemDef(item);
                    if (left <= 0 || !itemDef || itemDef.tier != def.itemTier || item == context.avoidedItemIndex) continue;
                    int take = Mathf.Min(left, inventory.GetItemCountPermanent(item));
                    if (take <= 0) continue;
                    inventory.RemoveItemPermanent(item, take);
                    left -= take;
                    for (int i = 0; i < take; i++) results.itemsTaken.Add(item);
                    results.itemStacksTaken.Add(new Inventory.ItemAndStackValues {
                        itemIndex = item, stackValues = new Inventory.ItemStackValues { permanentStacks = take, totalStacks = take } });
                }
            };
            CostTypeDef health = all[(int)CostTypeIndex.PercentHealth];
            health.costStringFormatToken = "COST_PERCENTHEALTH_FORMAT";
            // PercentHealth gets only an affordability check in this stub and no payCost, so
            // buying with it takes no health, unlike RoR2, where paying deals damage equal to that
            // share of the activator's health.
            health.isAffordable = (def, cost, activator) => {
                CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
                return body && body.healthComponent && body.healthComponent.alive;
            };
            return all;
        }

        static CharacterMaster MasterOf(Interactor activator) {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            return body ? body.master : null;
        }

        static NetworkUser UserOf(Interactor activator) {
            CharacterMaster master = MasterOf(activator);
            foreach (NetworkUser u in NetworkUser.readOnlyInstancesList)
                if (u && u.master == master) return u;
            return NetworkUser.readOnlyLocalPlayersList.Count > 0 ? NetworkUser.readOnlyLocalPlayersList[0] : null;
        }

        public static CostTypeDef GetCostTypeDef(CostTypeIndex costTypeIndex) {
            int i = (int)costTypeIndex;
            return i >= 0 && i < defs.Length ? defs[i] : null;
        }
    }

    public partial class PurchaseInteraction : NetworkBehaviour, IInteractable {
        public static event Action<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> onPurchaseGlobalServer;

        public string displayNameToken = "";
        public string contextToken = "";
        public CostTypeIndex costType = CostTypeIndex.Money;
        public bool available = true;
        public int cost;
        public bool automaticallyScaleCostWithDifficulty = true;
        public bool isShrine;
        public bool isDrone;
        public Xoroshiro128Plus rng = new Xoroshiro128Plus(0UL);
        public PurchaseEvent onPurchase = new PurchaseEvent();
        public GameObject lastActivator;

        public partial class PurchaseEvent {
            readonly List<Action<Interactor>> listeners = new List<Action<Interactor>>();
            public void Invoke(Interactor activator) { foreach (Action<Interactor> l in listeners.ToArray()) l(activator); }
        }

        void OnEnable() {
            InstanceTracker.Add(this);
            InterfaceInstanceTracker<IInteractable>.Add(this);
        }

        void OnDisable() {
            InstanceTracker.Remove(this);
            InterfaceInstanceTracker<IInteractable>.Remove(this);
        }

        void Awake() {
            if (NetworkServer.active && automaticallyScaleCostWithDifficulty && costType == CostTypeIndex.Money && Run.instance)
                cost = Run.GetDifficultyScaledCost(cost);
        }

        public Interactability GetInteractability(Interactor activator) {
            if (!available) return Interactability.Disabled;
            return CanBeAffordedByInteractor(activator) ? Interactability.Available : Interactability.ConditionsNotMet;
        }

        public bool CanBeAffordedByInteractor(Interactor activator) {
            CostTypeDef def = CostTypeCatalog.GetCostTypeDef(costType);
            return def == null || def.IsAffordable(cost, activator);
        }

        public void OnInteractionBegin(Interactor activator) {
            if (!NetworkServer.active || !available || !CanBeAffordedByInteractor(activator)) return;
            lastActivator = activator ? activator.gameObject : null;
            CostTypeDef def = CostTypeCatalog.GetCostTypeDef(costType);
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            CostTypeDef.PayCostContext context = new CostTypeDef.PayCostContext {
                costTypeDef = def, cost = cost, activator = activator, activatorBody = body,
                activatorMaster = body ? body.master : null, purchasedObject = gameObject, rng = rng,
            };
            CostTypeDef.PayCostResults results = new CostTypeDef.PayCostResults();
            if (def != null) def.PayCost(context, results);
            onPurchaseGlobalServer?.Invoke(context, results);
            onPurchase.Invoke(activator);
            ChestBehavior chest = GetComponent<ChestBehavior>();
            if (chest) { SetAvailable(false); chest.Open(); }
            ShopTerminalBehavior shop = GetComponent<ShopTerminalBehavior>();
            if (shop) { SetAvailable(false); shop.DropPickup(); }
        }

        public void SetAvailable(bool newAvailable) { available = newAvailable; }
    }

    public partial class Run {
        public static int GetDifficultyScaledCost(int baseCost) {
            return GetDifficultyScaledCost(baseCost, instance ? instance.difficultyCoefficient : 1f);
        }

        public static int GetDifficultyScaledCost(int baseCost, float difficultyCoefficient) {
            return (int)(baseCost * Mathf.Pow(difficultyCoefficient, 1.25f));
        }
    }

    public partial class ChestBehavior : NetworkBehaviour {
        public PickupIndex dropPickup = PickupIndex.none;
        public int dropCount = 1;
        public Transform dropTransform;
        public float dropUpVelocityStrength = 20f;
        public float dropForwardVelocityStrength = 2f;
        public bool isChestOpened;

        public void ItemDrop() {
            if (!NetworkServer.active || isChestOpened) return;
            isChestOpened = true;
            PickupIndex pickup = dropPickup;
            // With no dropPickup set, the stub picks only from the run's tier-1 list, and only
            // when the chest opens, unlike RoR2, whose chests roll their pickup in advance from
            // weighted tiers or a drop table.
            if (pickup == PickupIndex.none && Run.instance && Run.instance.availableTier1DropList.Count > 0) {
                List<PickupIndex> list = Run.instance.availableTier1DropList;
                pickup = list[Run.instance.treasureRng != null ? Run.instance.treasureRng.RangeInt(0, list.Count) : 0];
            }
            if (pickup == PickupIndex.none) return;
            Transform from = dropTransform ? dropTransform : transform;
            for (int i = 0; i < Mathf.Max(1, dropCount); i++) {
                Vector3 velocity = Vector3.up * dropUpVelocityStrength + from.forward * dropForwardVelocityStrength;
                PickupDropletController.CreatePickupDroplet(pickup, from.position + Vector3.up * 1.5f, velocity);
            }
        }

        public void Open() { ItemDrop(); }
    }

    public partial class BarrelInteraction : NetworkBehaviour, IInteractable {
        public int goldReward = 8;
        public string contextToken = "BARREL1_CONTEXT";
        public bool opened;

        public bool Networkopened { get { return opened; } set { opened = value; } }

        void OnEnable() {
            InstanceTracker.Add(this);
            InterfaceInstanceTracker<IInteractable>.Add(this);
        }

        void OnDisable() {
            InstanceTracker.Remove(this);
            InterfaceInstanceTracker<IInteractable>.Remove(this);
        }

        public Interactability GetInteractability(Interactor activator) { return opened ? Interactability.Disabled : Interactability.Available; }

        public void OnInteractionBegin(Interactor activator) {
            if (!NetworkServer.active || opened) return;
            opened = true;
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            if (body && body.master) body.master.GiveMoney((uint)Run.GetDifficultyScaledCost(goldReward));
        }
    }

    public partial class ShopTerminalBehavior : NetworkBehaviour {
        public PickupIndex pickupIndex = PickupIndex.none;
        public bool hasBeenPurchased;
        public void DropPickup() {
            if (!NetworkServer.active || pickupIndex == PickupIndex.none) return;
            hasBeenPurchased = true;
            PickupDropletController.CreatePickupDroplet(pickupIndex, transform.position + Vector3.up * 1.5f, Vector3.up * 20f);
        }
    }

    public partial class SummonMasterBehavior : NetworkBehaviour { }

    public partial class RouletteChestController : NetworkBehaviour { }
    public partial class OptionChestBehavior : NetworkBehaviour { }
    public partial class ScrapperController : NetworkBehaviour { }
    public partial class PickupPickerController : NetworkBehaviour { }

    public partial class VehicleSeat : NetworkBehaviour { }
}
