/*
 * Plain data with no behaviour: per-item flags and a tier group that other code fills in and
 * reads.
 */
using System;
using RoR2;
using UnityEngine;

namespace JustDropItems
{
    internal enum TierGroup : byte { Other, NoTier, Lunar, Void, Hallowed, Hex, Page, Meal }

    internal struct ItemFacts
    {
        public bool hidden;
        public bool consumed;
        public bool quest;
        public bool blocked;
        public TierGroup tier;
    }
}
