/*
 * Per-item bookkeeping for moving copies. MarkCounts keeps a marked count per item, which Take and
 * Clamp keep within the real stack. StackModel splits one inventory stack into permanent,
 * ethereal, temporary and shared counts. It orders the first three kinds so an amount can be
 * spread over them. Of fills the counts from an Inventory and the allow flags from Rules; Split
 * and Borders then walk the kinds in order and skip any kind that is not allowed.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace JustDropItems
{
    internal sealed class MarkCounts<TItem>
    {
        public int Count => marks.Count;

        public int Of(TItem item) => marks.TryGetValue(item, out int v) ? v : 0;

        public void Add(TItem item, int count)
        {
            if (count <= 0) return;
            marks.TryGetValue(item, out int v);
            marks[item] = v + count;
        }

        /// <summary>
        /// The stored mark is capped at stackBefore before taking. For example, mark 5, stackBefore
        /// 3 and amount 2 return 2 and leave 1. The entry is removed once nothing remains.
        /// </summary>
        public int Take(TItem item, int stackBefore, int amount)
        {
            if (!marks.TryGetValue(item, out int mark)) return 0;
            mark = Math.Min(mark, stackBefore);
            int take = Math.Min(mark, amount); mark -= take;
            if (mark > 0) marks[item] = mark; else marks.Remove(item);
            return take;
        }

        public void Clamp<TState>(TState state, Func<TState, TItem, int> stackOf)
        {
            if (marks.Count == 0) return;
            // Keys are copied first because the loop removes or changes entries. The list is
            // static, so all instances with the same TItem share it.
            keys.Clear(); keys.AddRange(marks.Keys);
            foreach (TItem key in keys)
            {
                int count = stackOf(state, key);
                if (count <= 0) marks.Remove(key);
                else if (marks[key] > count) marks[key] = count;
            }
        }

        private readonly Dictionary<TItem, int> marks = new Dictionary<TItem, int>();
        private static readonly List<TItem> keys = new List<TItem>();
    }

    internal struct StackModel
    {
        public int permanent, ethereal, temporary, shared;
        public bool etherealAllowed, temporaryAllowed;
        public KindOrder order;

        private static readonly ItemKind[][] orders =
        {
            new[] { ItemKind.Permanent, ItemKind.Ethereal, ItemKind.Temporary },
            new[] { ItemKind.Permanent, ItemKind.Temporary, ItemKind.Ethereal },
            new[] { ItemKind.Ethereal, ItemKind.Permanent, ItemKind.Temporary },
            new[] { ItemKind.Ethereal, ItemKind.Temporary, ItemKind.Permanent },
            new[] { ItemKind.Temporary, ItemKind.Permanent, ItemKind.Ethereal },
            new[] { ItemKind.Temporary, ItemKind.Ethereal, ItemKind.Permanent },
        };

        /// <summary>
        /// An order past the end of the table falls back to the first order.
        /// </summary>
        public static ItemKind[] Kinds(KindOrder order) => orders[order < (KindOrder)orders.Length ? (int)order : 0];

        public ItemKind[] Kinds() => Kinds(order);

        public int Count(ItemKind kind)
        {
            switch (kind)
            {
                case ItemKind.Permanent: return permanent;
                case ItemKind.Ethereal: return ethereal;
                case ItemKind.Temporary: return temporary;
                // Every kind but these three, Shared included, reports the shared count.
                default: return shared;
            }
        }

        public bool Allowed(ItemKind kind)
        {
            switch (kind)
            {
                case ItemKind.Permanent: return true;
                case ItemKind.Ethereal: return etherealAllowed;
                case ItemKind.Temporary: return temporaryAllowed;
                default: return false;
            }
        }

        public int Total => permanent + ethereal + temporary + shared;
        public int Movable => permanent + (etherealAllowed ? ethereal : 0) + (temporaryAllowed ? temporary : 0);

        /// <summary>
        /// Fills kinds in order, each up to what is left; a kind that is not allowed gets 0. For
        /// example, counts 2, 3 and 4 in the order Permanent, Ethereal, Temporary, with all allowed
        /// and amount 4, give p 2, e 2, t 0.
        /// </summary>
        public void Split(int amount, out int p, out int e, out int t)
        {
            p = e = t = 0;
            foreach (ItemKind kind in Kinds())
            {
                int count = Allowed(kind) ? Math.Min(amount, Count(kind)) : 0;
                amount -= count;
                if (kind == ItemKind.Permanent) p = count;
                else if (kind == ItemKind.Ethereal) e = count;
                else t = count;
            }
        }

        /// <summary>
        /// Running totals after each allowed non-empty kind, with the last total (equal to Movable)
        /// dropped. With counts 2, 3 and 4 this yields {2, 5}, the amounts where Split moves on to
        /// the next kind.
        /// </summary>
        public int[] Borders()
        {
            List<int> offsets = new List<int>(3);
            int offset = 0;
            foreach (ItemKind kind in Kinds())
            {
                if (!Allowed(kind) || Count(kind) == 0) continue;
                offset += Count(kind);
                offsets.Add(offset);
            }
            if (offsets.Count > 0) offsets.RemoveAt(offsets.Count - 1);
            return offsets.ToArray();
        }

        public static StackModel Of(Inventory inv, ItemIndex item, Rules rules, KindOrder order)
        {
            StackModel model = new StackModel { order = order };
            // With no inventory or no item, all counts stay zero and both allow flags stay false.
            if (!inv || item == ItemIndex.None) return model;
            model.permanent = inv.GetItemCountPermanent(item);
            model.ethereal = inv.GetItemCountRented(item);
            model.temporary = inv.GetItemCountTemp(item);
            model.shared = inv.GetItemCountChanneled(item);
            model.etherealAllowed = rules.allowEthereal;
            model.temporaryAllowed = rules.allowTemporary;
            return model;
        }
    }
}
