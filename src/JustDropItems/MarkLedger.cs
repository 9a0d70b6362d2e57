using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace JustDropItems;

/// <summary>
/// The hidden stack marks, keyed the same way the game keys inventories: by the body's master.
/// For each item it holds how many of that stack carry the mark.
/// </summary>
internal sealed class MarkLedger
{
    /// <summary>
    /// Entries are only cleared by Reset, so a master's marks stay here until then, even after it
    /// is destroyed.
    /// </summary>
    private readonly Dictionary<CharacterMaster, MarkCounts<ItemIndex>> items = new();
    private readonly Dictionary<CharacterMaster, HashSet<EquipmentIndex>> equipment = new();

    internal void Reset()
    {
        items.Clear();
        equipment.Clear();
    }

    internal void Add(CharacterMaster master, ItemIndex item, int count)
    {
        // Unity's bool check treats a destroyed master as missing. A zero or negative count, or
        // ItemIndex.None, adds nothing.
        if (!master || count <= 0 || item == ItemIndex.None) return;
        if (!items.TryGetValue(master, out var map)) items[master] = map = new MarkCounts<ItemIndex>();
        map.Add(item, count);
    }

    internal void Clamp(CharacterMaster master, Inventory inv)
    {
        if (!master || !inv || !items.TryGetValue(master, out var map)) return;
        // Clamps against the whole stack, so permanent, rented, temporary and channeled copies can
        // all carry marks.
        map.Clamp(inv, stackOf);
    }

    internal int Take(CharacterMaster master, ItemIndex item, int stackBefore, int amount)
    {
        // A master with no marks gives 0.
        return master && items.TryGetValue(master, out var map) ? map.Take(item, stackBefore, amount) : 0;
    }

    /// <summary>
    /// By the pickup, not the inventory: an inventory holds one equipment, so a second one can be
    /// granted but never added, and an inventory ledger would lose that inflow.
    /// </summary>
    internal void Mark(CharacterMaster master, EquipmentIndex index)
    {
        if (!master || index == EquipmentIndex.None) return;
        if (!equipment.TryGetValue(master, out var set)) equipment[master] = set = new HashSet<EquipmentIndex>();
        set.Add(index);
    }

    internal bool Take(CharacterMaster master, EquipmentIndex index)
    {
        // One mark per equipment index, so marking twice and taking once leaves none. True only if
        // a mark was removed.
        return master && equipment.TryGetValue(master, out var set) && set.Remove(index);
    }

    private static readonly System.Func<Inventory, ItemIndex, int> stackOf = static (inv, item) =>
        inv.GetItemCountPermanent(item) + inv.GetItemCountRented(item)
        + inv.GetItemCountTemp(item) + inv.GetItemCountChanneled(item);
}
