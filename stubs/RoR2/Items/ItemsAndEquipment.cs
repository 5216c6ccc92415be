// Stand-in for Risk of Rain 2 (RoR2): items, equipment and their catalogues.
// Boot API: ItemCatalog.SetItemDefs(ItemDef[]), EquipmentCatalog.SetEquipmentDefs(EquipmentDef[]) (each assigns the indices;
// RoR2Content.Equipment's defs are added if missing), then PickupCatalog.Build() (done by both setters too).
using System;
using System.Collections.Generic;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum ItemIndex {
        None = -1
    }

    public enum EquipmentIndex {
        None = -1
    }

    public enum ItemTier {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        NoTier,
        VoidTier1,
        VoidTier2,
        VoidTier3,
        VoidBoss
    }

    public enum ItemTag {
        Any,
        Damage,
        Healing,
        Utility,
        OnKillEffect,
        EquipmentRelated,
        SprintRelated,
        AIBlacklist,
        Cleansable,
        WorldUnique,
        Scrap,
        BrotherBlacklist,
        LowHealth,
        HoldoutZoneRelated,
        InteractableRelated,
        CannotCopy,
        CannotSteal,
        CannotDuplicate
    }

    public static partial class ColorCatalog
    {
        public enum ColorIndex {
            None,
            Tier1Item,
            Tier2Item,
            Tier3Item,
            LunarItem,
            Equipment,
            BossItem,
            Money
        }

        /// <summary>
        /// Each index maps to a plain Unity colour here, while the game reads its own colour table,
        /// so the shades differ; any index not listed, None included, gives gray.
        /// </summary>
        public static Color32 GetColor(ColorIndex colorIndex) {
            switch (colorIndex) {
                case ColorIndex.Tier1Item: return Color.white;
                case ColorIndex.Tier2Item: return Color.green;
                case ColorIndex.Tier3Item: return Color.red;
                case ColorIndex.LunarItem: return Color.blue;
                case ColorIndex.Equipment: return new Color(1f, 0.5f, 0f, 1f);
                case ColorIndex.BossItem: return Color.yellow;
                case ColorIndex.Money: return Color.yellow;
                default: return Color.gray;
            }
        }
    }

    public partial class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; set; } = ItemIndex.None;
        public ItemTier tier;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public string nameToken = "";
        public string pickupToken = "";
        public string descriptionToken = "";
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
        public GameObject pickupModelPrefab;
        public bool hidden;
        public Texture pickupIconTexture => pickupIconSprite ? pickupIconSprite.texture : null;
    }

    public partial class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex { get; set; } = EquipmentIndex.None;
        public string nameToken = "";
        public string pickupToken = "";
        public string descriptionToken = "";
        public float cooldown = 45f;
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
        public GameObject pickupModelPrefab;
        public bool canDrop = true;
        public bool isBoss;
        public bool isLunar;
        public BuffDef passiveBuffDef;
        public Texture pickupIconTexture => pickupIconSprite ? pickupIconSprite.texture : null;
    }

    public static partial class ItemCatalog
    {
        private static ItemDef[] itemDefs = Array.Empty<ItemDef>();
        private static readonly Dictionary<string, ItemIndex> nameToIndex = new Dictionary<string, ItemIndex>();
        private static readonly List<ItemIndex> indices = new List<ItemIndex>();

        public static int itemCount => itemDefs.Length;
        public static ItemDef[] allItemDefs => itemDefs;
        public static IEnumerable<ItemIndex> allItems => indices;

        public static void SetItemDefs(ItemDef[] newItemDefs) {
            itemDefs = newItemDefs ?? Array.Empty<ItemDef>();
            nameToIndex.Clear();
            indices.Clear();
            for (int i = 0; i < itemDefs.Length; i++) {
                itemDefs[i].itemIndex = (ItemIndex)i;
                indices.Add((ItemIndex)i);
                if (!string.IsNullOrEmpty(itemDefs[i].name)) nameToIndex[itemDefs[i].name] = (ItemIndex)i;
            }
            PickupCatalog.Build();
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex) {
            int i = (int)itemIndex;
            return i >= 0 && i < itemDefs.Length ? itemDefs[i] : null;
        }

        public static ItemIndex FindItemIndex(string itemName) {
            return itemName != null && nameToIndex.TryGetValue(itemName, out ItemIndex index) ? index : ItemIndex.None;
        }

        public static bool IsIndexValid(in ItemIndex itemIndex) => (int)itemIndex >= 0 && (int)itemIndex < itemDefs.Length;
    }

    public static partial class EquipmentCatalog
    {
        private static EquipmentDef[] equipmentDefs = Array.Empty<EquipmentDef>();
        private static readonly Dictionary<string, EquipmentIndex> nameToIndex = new Dictionary<string, EquipmentIndex>();
        public static readonly List<EquipmentIndex> equipmentList = new List<EquipmentIndex>();

        public static int equipmentCount => equipmentDefs.Length;
        public static EquipmentDef[] allEquipmentDefs => equipmentDefs;

        public static void SetEquipmentDefs(EquipmentDef[] newEquipmentDefs) {
            var list = new List<EquipmentDef>(newEquipmentDefs ?? Array.Empty<EquipmentDef>());
            foreach (EquipmentDef builtIn in RoR2Content.Equipment.all) {
                if (!list.Contains(builtIn)) list.Add(builtIn);
            }
            equipmentDefs = list.ToArray();
            nameToIndex.Clear();
            equipmentList.Clear();
            for (int i = 0; i < equipmentDefs.Length; i++) {
                equipmentDefs[i].equipmentIndex = (EquipmentIndex)i;
                equipmentList.Add((EquipmentIndex)i);
                if (!string.IsNullOrEmpty(equipmentDefs[i].name)) nameToIndex[equipmentDefs[i].name] = (EquipmentIndex)i;
            }
            PickupCatalog.Build();
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) {
            int i = (int)equipmentIndex;
            return i >= 0 && i < equipmentDefs.Length ? equipmentDefs[i] : null;
        }

        public static EquipmentIndex FindEquipmentIndex(string equipmentName) {
            return equipmentName != null && nameToIndex.TryGetValue(equipmentName, out EquipmentIndex index) ? index : EquipmentIndex.None;
        }
    }
}
