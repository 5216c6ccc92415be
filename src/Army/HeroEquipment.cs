using RoR2;
using UnityEngine;

namespace TorvoNex.Army
{
    /// <summary>Equipment helpers that look at every equipment slot, not only the active
    /// one.</summary>
    internal static class HeroEquipment
    {
        /// <summary>
        /// Clamped to 1..3, so a null inventory or zero slots still reports one slot.
        /// </summary>
        internal static int SlotCount(Inventory inv)
            => inv ? Mathf.Clamp(inv.equipmentSlotCount, 1, 3) : 1;

        /// <summary>
        /// inv must be non-null; there is no check here.
        /// </summary>
        internal static EquipmentLocation LocationOfSlot(Inventory inv, int slot)
            => new EquipmentLocation { slot = (uint)slot, set = inv.GetActiveEquipmentSetInSlot((uint)slot) };

        internal static EquipmentIndex InSlot(Inventory inv, int slot)
        {
            // A slot outside the inventory's own slot count yields None rather than throwing.
            if (!inv || slot < 0 || slot >= inv.equipmentSlotCount) return EquipmentIndex.None;
            EquipmentLocation loc = LocationOfSlot(inv, slot);
            return inv.GetEquipmentIndex(ref loc);
        }

        /// <summary>The best location from the vanilla query; empty tells whether it found
        /// one. Falls back to the active location.</summary>
        internal static EquipmentLocation TargetFor(Inventory inv, out bool empty)
        {
            // Searches every slot of the current set only; allowEmpty lets an empty slot win.
            Inventory.EquipmentLocationQueryArgs q = new Inventory.EquipmentLocationQueryArgs
                { allowEmpty = true, searchAllSlots = true, searchCurrentSetOnly = true };
            EquipmentLocation loc = default;
            if (inv.TryFindBestEquipmentLocation(ref q, ref loc)) { empty = true; return loc; }
            empty = false;
            return inv.activeEquipmentLocation;
        }
    }
}
