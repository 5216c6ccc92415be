// Stand-in for Risk of Rain 2 (RoR2): the inventory of a master (item stacks, equipment slots and their charges).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial struct EquipmentLocation : IEquatable<EquipmentLocation>
    {
        public uint slot;
        public uint set;

        public EquipmentLocation(uint slot, uint set) {
            this.slot = slot;
            this.set = set;
        }

        public bool Equals(EquipmentLocation other) => slot == other.slot && set == other.set;
        public override bool Equals(object obj) => obj is EquipmentLocation other && Equals(other);
        public override int GetHashCode() => (int)(slot * 31 + set);
    }

    public partial struct EquipmentState
    {
        public readonly EquipmentIndex equipmentIndex;
        public readonly Run.FixedTimeStamp chargeFinishTime;
        public readonly byte charges;
        public readonly EquipmentDef equipmentDef;

        public static readonly EquipmentState empty = new EquipmentState(EquipmentIndex.None, Run.FixedTimeStamp.negativeInfinity, 0);

        public EquipmentState(EquipmentIndex equipmentIndex, Run.FixedTimeStamp chargeFinishTime, byte charges) {
            this.equipmentIndex = equipmentIndex;
            this.chargeFinishTime = chargeFinishTime;
            this.charges = charges;
            equipmentDef = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
        }
    }

    public partial class Run
    {
        public partial struct FixedTimeStamp
        {
            public readonly float t;

            public FixedTimeStamp(float t) {
                this.t = t;
            }

            public static FixedTimeStamp now => new FixedTimeStamp(Time.fixedTime);
            public static readonly FixedTimeStamp negativeInfinity = new FixedTimeStamp(float.NegativeInfinity);
            public float timeUntil => t - Time.fixedTime;
            public float timeUntilClamped => Mathf.Max(timeUntil, 0f);
            public bool hasPassed => t <= Time.fixedTime;
            public static FixedTimeStamp operator +(FixedTimeStamp a, float b) => new FixedTimeStamp(a.t + b);
        }
    }

    public partial class Inventory : MonoBehaviour
    {
        public partial struct ItemStackValues
        {
            public int permanentStacks;
            public int totalStacks;
        }

        public partial struct ItemAndStackValues
        {
            public ItemIndex itemIndex;
            public ItemStackValues stackValues;
        }

        public partial struct EquipmentLocationQueryArgs
        {
            public bool allowEmpty;
            public bool searchAllSlots;
            public bool searchCurrentSetOnly;
        }

        private const int SetCount = 1;
        /// <summary>
        /// Plain MonoBehaviour state that is never synchronised. The game's Inventory is a
        /// NetworkBehaviour that sends item and equipment changes to clients.
        /// </summary>
        private readonly Dictionary<ItemIndex, int> stacks = new Dictionary<ItemIndex, int>();
        private EquipmentState[][] equipment = { new EquipmentState[SetCount] };
        private uint[] activeSets = { 0 };

        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        public byte activeEquipmentSlot { get; private set; }

        public event Action onInventoryChanged;
        public static event Action<Inventory, ItemIndex, int> onServerItemGiven;
        public static event Action<Inventory> onInventoryChangedGlobal;

        public int equipmentSlotCount => equipment.Length;
        public EquipmentLocation activeEquipmentLocation => new EquipmentLocation(activeEquipmentSlot, GetActiveEquipmentSetInSlot(activeEquipmentSlot));
        public EquipmentIndex currentEquipmentIndex => currentEquipmentState.equipmentIndex;
        public EquipmentState currentEquipmentState => GetEquipment(activeEquipmentSlot);

        private void HandleInventoryChanged() {
            onInventoryChanged?.Invoke();
            onInventoryChangedGlobal?.Invoke(this);
        }

        // ---- items ----

        public int GetItemCountPermanent(ItemIndex itemIndex) => stacks.TryGetValue(itemIndex, out int count) ? count : 0;
        public int GetItemCount(ItemIndex itemIndex) => GetItemCountPermanent(itemIndex);

        /// <summary>
        /// This stub has no server check, so a client can change stacks here. The game's Inventory
        /// lets only the server give or remove items.
        /// </summary>
        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1) {
            if (count <= 0 || !ItemCatalog.IsIndexValid(itemIndex)) return;
            int before = GetItemCountPermanent(itemIndex);
            stacks[itemIndex] = before + count;
            if (before == 0) itemAcquisitionOrder.Add(itemIndex);
            onServerItemGiven?.Invoke(this, itemIndex, count);
            HandleInventoryChanged();
        }

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1) {
            int before = GetItemCountPermanent(itemIndex);
            if (count <= 0 || before <= 0) return;
            int after = Mathf.Max(0, before - count);
            if (after == 0) {
                stacks.Remove(itemIndex);
                itemAcquisitionOrder.Remove(itemIndex);
            } else {
                stacks[itemIndex] = after;
            }
            HandleInventoryChanged();
        }

        public void CopyEquipmentFrom(Inventory other) {
            if (!other) return;
            equipment = new EquipmentState[other.equipment.Length][];
            for (int i = 0; i < equipment.Length; i++) equipment[i] = (EquipmentState[])other.equipment[i].Clone();
            activeSets = (uint[])other.activeSets.Clone();
            activeEquipmentSlot = other.activeEquipmentSlot;
            HandleInventoryChanged();
        }

        public int GetTotalItemCountOfTier(ItemTier itemTier) {
            int total = 0;
            foreach (KeyValuePair<ItemIndex, int> pair in stacks) {
                ItemDef def = ItemCatalog.GetItemDef(pair.Key);
                if (def && def.tier == itemTier) total += pair.Value;
            }
            return total;
        }

        // ---- equipment ----

        public uint GetActiveEquipmentSetInSlot(uint slot) => slot < activeSets.Length ? activeSets[slot] : 0u;

        public EquipmentState GetEquipment(uint slot) {
            if (slot >= equipment.Length) return EquipmentState.empty;
            return GetEquipment(slot, GetActiveEquipmentSetInSlot(slot));
        }

        public EquipmentState GetEquipment(uint slot, uint set) {
            if (slot >= equipment.Length || set >= equipment[slot].Length) return EquipmentState.empty;
            EquipmentState state = equipment[slot][set];
            return state.equipmentDef == null && state.equipmentIndex == 0 && state.charges == 0 ? EquipmentState.empty : state;
        }

        public EquipmentIndex GetEquipmentIndex(ref EquipmentLocation location) => GetEquipment(location.slot, location.set).equipmentIndex;

        public void SetEquipment(EquipmentState equipmentState, uint slot, uint set = 0) {
            while (slot >= equipment.Length) {
                Array.Resize(ref equipment, equipment.Length + 1);
                equipment[equipment.Length - 1] = new EquipmentState[SetCount];
                Array.Resize(ref activeSets, activeSets.Length + 1);
            }
            if (set >= equipment[slot].Length) Array.Resize(ref equipment[slot], (int)set + 1);
            equipment[slot][set] = equipmentState;
            HandleInventoryChanged();
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex, ref EquipmentLocation location) {
            EquipmentState current = GetEquipment(location.slot, location.set);
            if (current.equipmentIndex == newEquipmentIndex && current.equipmentDef != null) return;
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(newEquipmentIndex);
            SetEquipment(def == null
                ? EquipmentState.empty
                : new EquipmentState(newEquipmentIndex, Run.FixedTimeStamp.negativeInfinity, 1), location.slot, location.set);
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex) {
            EquipmentLocation location = activeEquipmentLocation;
            SetEquipmentIndex(newEquipmentIndex, ref location);
        }

        public bool TryFindBestEquipmentLocation(ref EquipmentLocationQueryArgs args, ref EquipmentLocation location) {
            uint first = args.searchAllSlots ? 0u : activeEquipmentSlot;
            uint last = args.searchAllSlots ? (uint)equipment.Length - 1 : activeEquipmentSlot;
            for (uint slot = first; slot <= last; slot++) {
                uint set = GetActiveEquipmentSetInSlot(slot);
                if (GetEquipment(slot, set).equipmentIndex == EquipmentIndex.None && args.allowEmpty) {
                    location = new EquipmentLocation(slot, set);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts the cooldown only once charges reach 0 and uses the raw EquipmentDef cooldown.
        /// The game scales the cooldown by the inventory's cooldown reductions and allows extra
        /// charges from fuel cells. Example: 1 charge minus 1 gives 0 charges and a finish time of
        /// now plus cooldown.
        /// </summary>
        public void DeductEquipmentCharges(byte slot, int deduction) {
            EquipmentState state = GetEquipment(slot);
            if (state.equipmentIndex == EquipmentIndex.None) return;
            int charges = Mathf.Max(0, state.charges - deduction);
            float cooldown = state.equipmentDef != null ? state.equipmentDef.cooldown : 0f;
            Run.FixedTimeStamp finish = charges == 0 ? Run.FixedTimeStamp.now + cooldown : state.chargeFinishTime;
            SetEquipment(new EquipmentState(state.equipmentIndex, finish, (byte)charges), slot, GetActiveEquipmentSetInSlot(slot));
        }

        /// <summary>
        /// Refills a slot only from 0 charges, and only back to 1 charge. The game keeps recharging
        /// while charges are below a maximum that fuel cells can raise above 1.
        /// </summary>
        private void FixedUpdate() {
            for (uint slot = 0; slot < equipment.Length; slot++) {
                uint set = GetActiveEquipmentSetInSlot(slot);
                EquipmentState state = GetEquipment(slot, set);
                if (state.equipmentIndex != EquipmentIndex.None && state.charges == 0 && state.chargeFinishTime.hasPassed) {
                    SetEquipment(new EquipmentState(state.equipmentIndex, Run.FixedTimeStamp.negativeInfinity, 1), slot, set);
                }
            }
        }
    }
}
