// Stand-in for Risk of Rain 2 (RoR2): buffs, their catalogue and the built-in content the mod names (RoR2Content, DLC1Content).
// Boot API: BuffCatalog.SetBuffDefs(BuffDef[]) adds content-pack buffs after the built-in ones (RoR2Content.Buffs, DLC1Content.Buffs),
// whose indices are fixed from the start. RoR2Content.Equipment's defs are added by EquipmentCatalog.SetEquipmentDefs.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex {
        None = -1
    }

    public partial class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public bool isElite;
    }

    public partial class EliteDef : ScriptableObject
    {
    }

    public static partial class BuffCatalog
    {
        private static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        private static readonly Dictionary<string, BuffIndex> nameToIndex = new Dictionary<string, BuffIndex>();
        private static int builtInCount = -1;

        private static void EnsureBuiltIns() {
            if (builtInCount >= 0) return;
            buffDefs.Clear();
            buffDefs.AddRange(RoR2Content.Buffs.all);
            buffDefs.AddRange(DLC1Content.Buffs.all);
            builtInCount = buffDefs.Count;
            Reindex();
        }

        private static void Reindex() {
            nameToIndex.Clear();
            for (int i = 0; i < buffDefs.Count; i++) {
                buffDefs[i].buffIndex = (BuffIndex)i;
                if (!string.IsNullOrEmpty(buffDefs[i].name)) nameToIndex[buffDefs[i].name] = (BuffIndex)i;
            }
        }

        /// <summary>
        /// Built-in buffs always keep the first indices here, and a call only replaces the
        /// content-pack defs after them, skipping nulls and duplicates. In the game, SetBuffDefs
        /// indexes exactly the array it is given.
        /// </summary>
        public static void SetBuffDefs(BuffDef[] newBuffDefs) {
            EnsureBuiltIns();
            buffDefs.RemoveRange(builtInCount, buffDefs.Count - builtInCount);
            foreach (BuffDef def in newBuffDefs ?? Array.Empty<BuffDef>()) {
                if (def && !buffDefs.Contains(def)) buffDefs.Add(def);
            }
            Reindex();
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex) {
            EnsureBuiltIns();
            int i = (int)buffIndex;
            return i >= 0 && i < buffDefs.Count ? buffDefs[i] : null;
        }

        internal static BuffDef NewBuiltIn(string name, bool canStack = false, bool isDebuff = false, bool isElite = false, bool isHidden = false) {
            BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            def.canStack = canStack;
            def.isDebuff = isDebuff;
            def.isElite = isElite;
            def.isHidden = isHidden;
            return def;
        }
    }

    public static partial class RoR2Content
    {
        public static partial class Buffs
        {
            public static readonly BuffDef Immune = BuffCatalog.NewBuiltIn("bdImmune");
            public static readonly BuffDef HiddenInvincibility = BuffCatalog.NewBuiltIn("bdHiddenInvincibility", isHidden: true);
            public static readonly BuffDef Intangible = BuffCatalog.NewBuiltIn("bdIntangible");
            public static readonly BuffDef Cloak = BuffCatalog.NewBuiltIn("bdCloak");
            public static readonly BuffDef DeathMark = BuffCatalog.NewBuiltIn("bdDeathMark", isDebuff: true);
            public static readonly BuffDef WarCryBuff = BuffCatalog.NewBuiltIn("bdWarCryBuff");
            public static readonly BuffDef AffixRed = BuffCatalog.NewBuiltIn("bdAffixRed", isElite: true);
            public static readonly BuffDef[] all = { Immune, HiddenInvincibility, Intangible, Cloak, DeathMark, WarCryBuff, AffixRed };
        }

        public static partial class Equipment
        {
            public static readonly EquipmentDef AffixRed = NewEquipment("AffixRed", Buffs.AffixRed);
            public static readonly EquipmentDef[] all = { AffixRed };

            private static EquipmentDef NewEquipment(string name, BuffDef passiveBuff) {
                EquipmentDef def = ScriptableObject.CreateInstance<EquipmentDef>();
                def.name = name;
                def.nameToken = "EQUIPMENT_" + name.ToUpperInvariant() + "_NAME";
                def.pickupToken = "EQUIPMENT_" + name.ToUpperInvariant() + "_PICKUP";
                def.passiveBuffDef = passiveBuff;
                def.canDrop = false;
                return def;
            }
        }
    }

    public static partial class DLC1Content
    {
        public static partial class Buffs
        {
            public static readonly BuffDef EliteEarth = BuffCatalog.NewBuiltIn("bdEliteEarth", isElite: true);
            public static readonly BuffDef[] all = { EliteEarth };
        }
    }
}
