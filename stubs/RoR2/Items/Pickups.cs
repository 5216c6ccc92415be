// Stand-in for Risk of Rain 2 (RoR2): pickups, their catalogue, droplets and pickup controllers in the world.
// Boot API: PickupCatalog.Build() makes one pickup per item, then per equipment (ItemCatalog / EquipmentCatalog setters call it).
using System;
using System.Collections.Generic;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public enum MiscPickupIndex {
        None = -1
    }

    [Serializable]
    public partial struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public static readonly PickupIndex none = new PickupIndex(-1);

        public PickupIndex(int value) {
            this.value = value < 0 ? -1 : value;
        }

        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;
        public PickupDef pickupDef => PickupCatalog.GetPickupDef(this);

        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public override string ToString() => pickupDef?.internalName ?? "None";
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
    }

    [Serializable]
    public partial struct UniquePickup : IEquatable<UniquePickup>
    {
        public PickupIndex pickupIndex;
        public float decayValue;

        public UniquePickup(PickupIndex pickupIndex) {
            this.pickupIndex = pickupIndex;
            decayValue = 0f;
        }

        public bool isValid => pickupIndex.isValid;
        public bool Equals(UniquePickup other) => pickupIndex == other.pickupIndex && decayValue == other.decayValue;
        public override bool Equals(object obj) => obj is UniquePickup other && Equals(other);
        public override int GetHashCode() => pickupIndex.GetHashCode();
    }

    public partial class PickupDef
    {
        public PickupIndex pickupIndex { get; set; } = PickupIndex.none;
        public string internalName = "";
        public string nameToken = "";
        public Color baseColor = Color.white;
        public Color darkColor = Color.gray;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public MiscPickupIndex miscPickupIndex = MiscPickupIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public bool isLunar;
        public bool isBoss;
        public Sprite iconSprite;
        public Texture iconTexture;
        public AssetReferenceT<Sprite> iconSpriteReference;
        public GameObject displayPrefab;

        /// <summary>
        /// All three arguments are ignored and nothing is loaded, so onLoaded is never called. The
        /// game starts loading the address when no direct sprite is set.
        /// </summary>
        public AssetOrDirectReference<Sprite> GetIconAODR(bool loadImmediately, Action<Sprite> onLoaded, MonoBehaviour coroutineRunner) {
            return new AssetOrDirectReference<Sprite> { directRef = iconSprite, address = iconSpriteReference };
        }
    }

    public static partial class PickupCatalog
    {
        private static PickupDef[] entries = Array.Empty<PickupDef>();
        private static PickupIndex[] itemToPickup = Array.Empty<PickupIndex>();
        private static PickupIndex[] equipmentToPickup = Array.Empty<PickupIndex>();
        private static readonly Dictionary<string, PickupIndex> nameToPickup = new Dictionary<string, PickupIndex>();

        public static int pickupCount => entries.Length;

        /// <summary>
        /// Builds only item and equipment pickups, items first, so an item's pickup value equals
        /// its item index. The game's catalogue also holds misc pickups such as lunar coins, which
        /// this stub has none of.
        /// </summary>
        public static void Build() {
            var list = new List<PickupDef>();
            itemToPickup = new PickupIndex[ItemCatalog.itemCount];
            for (int i = 0; i < ItemCatalog.itemCount; i++) {
                ItemDef item = ItemCatalog.GetItemDef((ItemIndex)i);
                itemToPickup[i] = new PickupIndex(list.Count);
                list.Add(new PickupDef {
                    internalName = "ItemIndex." + item.name,
                    nameToken = item.nameToken,
                    itemIndex = item.itemIndex,
                    itemTier = item.tier,
                    isLunar = item.tier == ItemTier.Lunar,
                    isBoss = item.tier == ItemTier.Boss,
                    iconSprite = item.pickupIconSprite,
                    iconTexture = item.pickupIconTexture,
                    iconSpriteReference = item.pickupIconSpriteReference,
                    displayPrefab = item.pickupModelPrefab,
                    baseColor = TierColor(item.tier)
                });
            }
            equipmentToPickup = new PickupIndex[EquipmentCatalog.equipmentCount];
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++) {
                EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                equipmentToPickup[i] = new PickupIndex(list.Count);
                list.Add(new PickupDef {
                    internalName = "EquipmentIndex." + equipment.name,
                    nameToken = equipment.nameToken,
                    equipmentIndex = equipment.equipmentIndex,
                    isLunar = equipment.isLunar,
                    isBoss = equipment.isBoss,
                    iconSprite = equipment.pickupIconSprite,
                    iconTexture = equipment.pickupIconTexture,
                    iconSpriteReference = equipment.pickupIconSpriteReference,
                    displayPrefab = equipment.pickupModelPrefab,
                    baseColor = new Color(1f, 0.5f, 0f, 1f)
                });
            }
            entries = list.ToArray();
            nameToPickup.Clear();
            for (int i = 0; i < entries.Length; i++) {
                entries[i].pickupIndex = new PickupIndex(i);
                entries[i].darkColor = entries[i].baseColor * 0.6f;
                nameToPickup[entries[i].internalName] = entries[i].pickupIndex;
            }
        }

        /// <summary>
        /// Fixed Unity colours. The game takes each pickup's base and dark colours from its colour
        /// catalogue, while here Build derives the dark colour as 0.6 times the base colour.
        /// </summary>
        private static Color TierColor(ItemTier tier) {
            switch (tier) {
                case ItemTier.Tier1: return Color.white;
                case ItemTier.Tier2: return Color.green;
                case ItemTier.Tier3: return Color.red;
                case ItemTier.Lunar: return Color.blue;
                case ItemTier.Boss: return Color.yellow;
                default: return Color.gray;
            }
        }

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) {
            int i = pickupIndex.value;
            return i >= 0 && i < entries.Length ? entries[i] : null;
        }

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) {
            int i = (int)itemIndex;
            return i >= 0 && i < itemToPickup.Length ? itemToPickup[i] : PickupIndex.none;
        }

        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex) {
            int i = (int)equipmentIndex;
            return i >= 0 && i < equipmentToPickup.Length ? equipmentToPickup[i] : PickupIndex.none;
        }
    }

    public partial class PickupDropletController : MonoBehaviour
    {
        public UniquePickup pickup;
        public bool alive = true;
        public Vector3 velocity;

        private const float Gravity = 30f;

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity) {
            var droplet = new GameObject("PickupDroplet");
            droplet.transform.position = position;
            PickupDropletController controller = droplet.AddComponent<PickupDropletController>();
            controller.pickup = pickup;
            controller.velocity = velocity;
            droplet.AddComponent<NetworkIdentity>();
            if (NetworkServer.active) NetworkServer.Spawn(droplet);
        }

        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity) {
            CreatePickupDroplet(new UniquePickup(pickupIndex), position, velocity);
        }

        private void OnEnable() {
            InstanceTracker.Add(this);
        }

        private void OnDisable() {
            InstanceTracker.Remove(this);
        }

        /// <summary>
        /// Moves by its own gravity of 30 units per second squared and treats y of 0 or less as the
        /// ground. The game's droplet is a Rigidbody that lands on real level geometry.
        /// </summary>
        private void FixedUpdate() {
            if (!alive) return;
            float dt = Time.fixedDeltaTime;
            velocity.y -= Gravity * dt;
            Vector3 position = transform.position + velocity * dt;
            transform.position = position;
            if (position.y <= 0f) OnCollisionEnter(null);
        }

        private void OnCollisionEnter(Collision collision) {
            if (!NetworkServer.active || !alive) return;
            alive = false;
            Vector3 position = transform.position;
            position.y = Mathf.Max(0f, position.y);
            GenericPickupController.CreatePickup(new GenericPickupController.CreatePickupInfo {
                pickup = pickup,
                position = position,
                rotation = Quaternion.identity
            });
            Destroy(gameObject);
        }

        private void OnDestroy() {
        }
    }

    public partial class GenericPickupController : MonoBehaviour
    {
        public partial struct CreatePickupInfo
        {
            public Vector3 position;
            public Quaternion rotation;
            public UniquePickup pickup;
        }

        public UniquePickup pickup;

        private void OnEnable() {
            InstanceTracker.Add(this);
        }

        private void OnDisable() {
            InstanceTracker.Remove(this);
        }

        /// <summary>
        /// Makes a bare object with no model, collider or interaction, so nothing can collect it.
        /// The game instantiates its pickup prefab instead.
        /// </summary>
        public static GenericPickupController CreatePickup(in CreatePickupInfo createPickupInfo) {
            var pickupObject = new GameObject("GenericPickup");
            pickupObject.transform.position = createPickupInfo.position;
            pickupObject.transform.rotation = createPickupInfo.rotation;
            GenericPickupController controller = pickupObject.AddComponent<GenericPickupController>();
            controller.pickup = createPickupInfo.pickup;
            pickupObject.AddComponent<NetworkIdentity>();
            if (NetworkServer.active) NetworkServer.Spawn(pickupObject);
            return controller;
        }
    }
}

namespace RoR2.ContentManagement
{
    public partial struct AssetOrDirectReference<T> where T : UnityEngine.Object
    {
        public T directRef;
        public AssetReferenceT<T> address;
        public UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<T> loadHandle;
        /// <summary>
        /// Gives only directRef, so an icon known only by address yields null. The game returns the
        /// asset loaded from the address.
        /// </summary>
        public T Result => directRef;
    }
}
