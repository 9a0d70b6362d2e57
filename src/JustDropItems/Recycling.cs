using System;
using System.Reflection;
using Brateria.Shared;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace JustDropItems;

/// <summary>
/// Keeps track of which items a player got from a recycler (rerolled) or a printer (printed), so
/// the marks can follow an item when it is dropped or given.
/// </summary>
internal static class Recycling
{
    private static readonly MarkLedger rerolled = new();
    private static readonly MarkLedger printed = new();

    /// <summary>
    /// Null when the game no longer declares the field, and then Consumed reports every pickup as
    /// consumed.
    /// </summary>
    private static readonly FieldInfo? consumedField = GameMembers.GenericPickupController_consumed.Find();

    internal static void Reset()
    {
        rerolled.Reset();
        printed.Reset();
    }

    /// <summary>
    /// Clamps the marked counts every time the inventory changes, so an item's marks never exceed
    /// its count.
    /// </summary>
    internal static void OnInventoryChanged(Inventory inv)
    {
        // Marks exist on the server only. The master is read from the inventory's own object.
        if (!NetworkServer.active || !inv || !inv.TryGetComponent<CharacterMaster>(out var master)) return;
        rerolled.Clamp(master, inv);
        printed.Clamp(master, inv);
    }

    /// <summary>
    /// Reads the pickup flags before the grant and records the marks once the pickup is consumed.
    /// A pickup of our own is flagged as duplicated while it is granted.
    /// </summary>
    internal static void OnAttemptGrant(Action<GenericPickupController, CharacterBody> orig, GenericPickupController self, CharacterBody body)
    {
        if (!NetworkServer.active || !self) { orig(self, body); return; }
        // Rerolls are only recorded in OncePerItem mode. In the other modes FlagFor ignores marks
        // anyway.
        bool wasRecycled = self.Recycled && Settings.recycler.Value == RecyclerMode.OncePerItem;
        // Read before the flag below is set, so the mod's own drop counts as printed only if it
        // already was.
        bool wasPrinted = self.Duplicated;
        bool ownDrop = self.GetComponent<DroppedPickup>();
        // Saved before the grant, which can put the player's old equipment into this same pickup.
        var picked = self.pickup;
        if (ownDrop && !wasPrinted) self.NetworkDuplicated = true;
        try
        {
            orig(self, body);
        }
        finally
        {
            // Runs even if the grant throws. A consumed pickup keeps the flag, and one left on the
            // ground has it cleared.
            if (ownDrop && !wasPrinted && self && !Consumed(self))
                self.NetworkDuplicated = false;
        }
        // The pickup was not consumed but now holds another pickup: an equipment swap.
        if (body && body.master && self && !Consumed(self) && self.pickup.pickupIndex != picked.pickupIndex)
        {
            OnEquipmentSwapped(self, body.master, picked, wasRecycled);
            return;
        }
        // Only a consumed pickup is marked, so a grant that did not happen records nothing.
        if ((!wasRecycled && !wasPrinted) || !body || !body.master || !Consumed(self)) return;
        try
        {
            var def = PickupCatalog.GetPickupDef(picked.pickupIndex);
            if (def == null) return;
            if (def.itemIndex != ItemIndex.None)
            {
                // One mark per consumed pickup. Printed equipment is not tracked, only rerolled
                // equipment.
                if (wasRecycled) rerolled.Add(body.master, def.itemIndex, 1);
                if (wasPrinted) printed.Add(body.master, def.itemIndex, 1);
            }
            else if (def.equipmentIndex != EquipmentIndex.None && wasRecycled) rerolled.Mark(body.master, def.equipmentIndex);
            if (Log.Verbose) Log.Info($"Marks: {def.internalName} -> {Exchange.NameOf(body.master)}" +
                (wasRecycled ? " (rerolled)" : "") + (wasPrinted ? " (printed)" : ""));
        }
        catch (Exception e)
        {
            // The grant has already happened, so a marking failure is only logged and the item
            // stays granted.
            Log.Error(e);
        }
    }

    private static void OnEquipmentSwapped(GenericPickupController self, CharacterMaster master, UniquePickup picked, bool wasRecycled)
    {
        try
        {
            // issued is what the player just took. dropped is the old equipment the pickup now
            // holds.
            var issued = PickupCatalog.GetPickupDef(picked.pickupIndex)?.equipmentIndex ?? EquipmentIndex.None;
            var dropped = PickupCatalog.GetPickupDef(self.pickup.pickupIndex)?.equipmentIndex ?? EquipmentIndex.None;
            if (issued == EquipmentIndex.None || dropped == EquipmentIndex.None) return;
            if (Settings.recycler.Value != RecyclerMode.OncePerItem) return;
            // Take comes before Mark. If both are the same equipment, the old mark moves to the
            // ground pickup and the new one survives. The reverse order would remove the new mark.
            bool droppedMarked = rerolled.Take(master, dropped);
            if (wasRecycled) rerolled.Mark(master, issued);
            // The ground pickup inherits the old equipment's mark, so swapping it out does not
            // clear a reroll.
            self.NetworkRecycled = droppedMarked;
            if (Log.Verbose) Log.Info($"Marks: swapped equipment for {Exchange.NameOf(master)}" +
                (wasRecycled ? " (picked one rerolled)" : "") + (droppedMarked ? " (dropped one rerolled)" : ""));
        }
        catch (Exception e)
        {
            Log.Error(e);
        }
    }

    /// <summary>
    /// Whether the pickup was consumed. Fails open: a field the game stops declaring counts as
    /// consumed.
    /// </summary>
    private static bool Consumed(GenericPickupController c)
        => consumedField == null || !c || (bool)consumedField.GetValue(c);

    /// <summary>
    /// Counts a deposit that bypassed the pickup path.
    /// </summary>
    internal static void OnGranted(CharacterMaster master, ItemIndex item, bool wasRecycled, bool wasPrinted)
    {
        if (!NetworkServer.active || !master) return;
        // Same mode gate as the pickup path. Printing is tracked in every mode.
        if (wasRecycled && Settings.recycler.Value == RecyclerMode.OncePerItem) rerolled.Add(master, item, 1);
        if (wasPrinted) printed.Add(master, item, 1);
    }

    /// <summary>
    /// No server or mode check here, so callers decide.
    /// </summary>
    internal static void AddItemMarks(CharacterMaster master, ItemIndex item, int count) => rerolled.Add(master, item, count);
    /// <summary>
    /// stackBefore is the stack before removal. Returns 0 when the master has no marks.
    /// </summary>
    internal static int TakeItemMarks(CharacterMaster master, ItemIndex item, int stackBefore, int amount) => rerolled.Take(master, item, stackBefore, amount);

    /// <summary>
    /// The equipment half of a transfer.
    /// </summary>
    internal static void MarkEquipment(CharacterMaster master, EquipmentIndex equipment) => rerolled.Mark(master, equipment);
    /// <summary>
    /// True only when a mark existed, and that mark is used up.
    /// </summary>
    internal static bool TakeEquipmentMark(CharacterMaster master, EquipmentIndex equipment) => rerolled.Take(master, equipment);

    // Maps a mark onto the recycler mode.
    internal static bool FlagFor(bool marked) => Settings.recycler.Value switch
    {
        RecyclerMode.Never => true,
        RecyclerMode.Unlimited => false,
        _ => marked,
    };

    internal static void AddPrinted(CharacterMaster master, ItemIndex item, int count) => printed.Add(master, item, count);
    internal static int TakePrinted(CharacterMaster master, ItemIndex item, int stackBefore, int amount) => printed.Take(master, item, stackBefore, amount);
}
