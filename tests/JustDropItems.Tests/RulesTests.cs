/*
 * Unit checks of the rule pieces, with no game running. Rules decides whether an item or equipment
 * may move and which rejection to report, and it survives a round trip through UNet's
 * NetworkWriter and NetworkReader. StackModel splits a request across permanent, ethereal and
 * temporary counts. Amount steps and clamps the chosen count. MarkCounts keeps per-key marks
 * within stack sizes. Each test builds its own objects.
 */
using System.Linq;
using RoR2;
using UnityEngine.Networking;
using Xunit;
using Reject = JustDropItems.Tokens.Reject;

namespace JustDropItems.Tests
{
    // The rules the jobs rest on: decisions, their wire form, stack splits, amounts and mark counts.
    public class RulesTests
    {
        /// <summary>
        /// The tests rely on a new Rules starting with every allow flag false, and they turn flags
        /// on only as they go.
        /// </summary>
        static Rules AllOff() => new Rules();

        [Fact]
        public void Decide_ChecksInItsOrder()
        {
            Rules r = AllOff();
            // Hidden wins over both consumed and blocked. For consumed items the second argument
            // picks the rejection: true gives ConsumedNoDrop even for a Lunar tier. False gives
            // ConsumedDisabled until allowGiveConsumed is set.
            Assert.Equal(Reject.Hidden, r.Decide(new ItemFacts { hidden = true, consumed = true, blocked = true }, true));
            Assert.Equal(Reject.ConsumedNoDrop, r.Decide(new ItemFacts { consumed = true, tier = TierGroup.Lunar }, true));
            Assert.Equal(Reject.ConsumedDisabled, r.Decide(new ItemFacts { consumed = true, blocked = true }, false));
            r.allowGiveConsumed = true;
            Assert.Equal(Reject.Blacklisted, r.Decide(new ItemFacts { consumed = true, blocked = true }, false));
            // NoTier counts as hidden unless the item is consumed.
            Assert.Equal(Reject.None, r.Decide(new ItemFacts { consumed = true, tier = TierGroup.NoTier }, false));
            Assert.Equal(Reject.Hidden, r.Decide(new ItemFacts { tier = TierGroup.NoTier }, false));
            // Blocked is checked before quest. Quest is checked before both the NoTier hidden rule
            // and the tier gates.
            Assert.Equal(Reject.Blacklisted, r.Decide(new ItemFacts { blocked = true, quest = true, tier = TierGroup.Lunar }, false));
            Assert.Equal(Reject.Quest, r.Decide(new ItemFacts { quest = true, tier = TierGroup.NoTier }, false));
            r.allowQuest = true;
            Assert.Equal(Reject.None, r.Decide(new ItemFacts { quest = true, tier = TierGroup.NoTier }, true));
            var tiers = new[] { (TierGroup.Lunar, Reject.Lunar), (TierGroup.Void, Reject.Void), (TierGroup.Hallowed, Reject.Hallowed),
                (TierGroup.Hex, Reject.Hex), (TierGroup.Page, Reject.Page), (TierGroup.Meal, Reject.Meal) };
            foreach (var (tier, reason) in tiers) Assert.Equal(reason, r.Decide(new ItemFacts { tier = tier }, true));
            r.allowLunar = r.allowVoid = r.allowHallowed = r.allowHex = r.allowPages = r.allowMeals = true;
            foreach (var (tier, _) in tiers) Assert.Equal(Reject.None, r.Decide(new ItemFacts { tier = tier }, true));
            // A tier outside the gated groups passes even with every flag off.
            Assert.Equal(Reject.None, AllOff().Decide(new ItemFacts { tier = TierGroup.Other }, true));
        }

        [Fact]
        public void DecideEquipment_GatesOnEquipmentThenBlockThenKind()
        {
            Rules r = AllOff();
            Assert.Equal(Reject.EquipmentDisabled, r.DecideEquipment(true, true, true));
            r.allowEquipment = true;
            // Judged by the rejections they produce, the three arguments read as blocked, lunar
            // and aspect. They are checked in that order, after the equipment switch.
            Assert.Equal(Reject.Blacklisted, r.DecideEquipment(true, true, true));
            Assert.Equal(Reject.Lunar, r.DecideEquipment(false, true, true));
            Assert.Equal(Reject.EliteAspect, r.DecideEquipment(false, false, true));
            r.allowLunar = r.allowAspects = true;
            Assert.Equal(Reject.None, r.DecideEquipment(false, true, true));
        }

        [Fact]
        public void WriteRead_CarriesEveryFlagAndBothBlockLists()
        {
            var fields = typeof(Rules).GetFields().Where(f => f.FieldType == typeof(bool)).ToArray();
            // Sixteen public bool fields are pinned, so a new flag fails this test until the count
            // is raised and the round trip carries it.
            Assert.Equal(16, fields.Length);
            // Each flag alone, so a swapped bit shows.
            foreach (var field in fields)
            {
                var rules = new Rules { takeFrom = TakeFromMode.HostAll, maxPerAction = 300 };
                field.SetValue(rules, true);
                rules.blockedItems.Add((ItemIndex)3);
                rules.blockedItems.Add((ItemIndex)200);
                rules.blockedEquipment.Add((EquipmentIndex)1);
                var w = new NetworkWriter();
                rules.Write(w);
                Rules back = Rules.Read(new NetworkReader(w.ToArray()));
                foreach (var other in fields) Assert.Equal(other == field, (bool)other.GetValue(back));
                Assert.Equal((TakeFromMode.HostAll, 300), (back.takeFrom, back.maxPerAction));
                // Item block entries are sorted before comparing, so only their contents count.
                // The equipment list is compared as read.
                Assert.Equal(new[] { 3, 200 }, back.blockedItems.Select(i => (int)i).OrderBy(i => i));
                Assert.Equal(new[] { (EquipmentIndex)1 }, back.blockedEquipment);
            }
        }

        [Fact]
        public void StackModel_SplitsInOrder_SkipsDisallowedKinds_AndBordersBetweenKinds()
        {
            var m = new StackModel { permanent = 2, ethereal = 3, temporary = 4, shared = 5, etherealAllowed = true, temporaryAllowed = true };
            // The default order takes permanent first: 2 permanent, then 2 of the 3 ethereal.
            // Borders are running totals where the kind changes: 2, then 2+3=5. Total includes
            // shared (2+3+4+5=14), while Movable leaves it out (9).
            m.Split(4, out int p, out int e, out int t);
            Assert.Equal((2, 2, 0), (p, e, t));
            Assert.Equal(new[] { 2, 5 }, m.Borders());
            Assert.Equal((14, 9), (m.Total, m.Movable));
            m.order = KindOrder.TemporaryEtherealPermanent;
            // In the reversed order, 8 fills 4 temporary, then 3 ethereal, then 1 permanent, and
            // the borders become 4 and 7.
            m.Split(8, out p, out e, out t);
            Assert.Equal((1, 3, 4), (p, e, t));
            Assert.Equal(new[] { 4, 7 }, m.Borders());
            m.etherealAllowed = false;
            // With ethereal barred, a request of 100 is capped at 4 temporary plus 2 permanent,
            // and only one border remains.
            m.Split(100, out p, out e, out t);
            Assert.Equal((2, 0, 4), (p, e, t));
            Assert.Equal(new[] { 4 }, m.Borders());
            Assert.Equal(6, m.Movable);
            m.temporary = 0;
            Assert.Empty(m.Borders());
            // An out-of-range order value falls back to the permanent-first order.
            Assert.Equal(StackModel.Kinds(KindOrder.PermanentEtherealTemporary), StackModel.Kinds((KindOrder)9));
        }

        [Fact]
        public void Amount_StepsClampsAndStopsAtBorders()
        {
            // With both flags set, the step is the fast size, 5. The second flag alone gives 4
            // from 37 and 1 from 3, a step that grows with the count but never falls below one.
            // With neither flag, the step is the plain size, 2.
            Assert.Equal(5, Amount.StepSize(37, true, true, 1, 5, 10));
            Assert.Equal(4, Amount.StepSize(37, false, true, 1, 5, 10));
            Assert.Equal(1, Amount.StepSize(3, false, true, 1, 5, 10));
            Assert.Equal(2, Amount.StepSize(37, false, false, 2, 5, 10));
            // A step of 5 from 3 would pass border 4, so it stops on that border. A step that
            // starts on a border moves past it, here from 4 to 10.
            Assert.Equal(4, Amount.Next(3, 20, 1, 5, new[] { 4, 10 }, out bool stopped));
            Assert.True(stopped);
            Assert.Equal(10, Amount.Next(4, 20, 1, 10, new[] { 4, 10, 12 }, out stopped));
            Assert.Equal(10, Amount.Next(12, 20, -1, 5, new[] { 4, 10 }, out stopped));
            Assert.True(stopped);
            // With no borders, 18+5 is cut to the maximum 20, and that does not count as a stop.
            // Downward steps floor at 1, and a current value above the maximum drops to the
            // maximum.
            Assert.Equal(20, Amount.Next(18, 20, 1, 5, new int[0], out stopped));
            Assert.False(stopped);
            Assert.Equal(1, Amount.Next(0, 20, -1, 5, new int[0], out _));
            Assert.Equal(1, Amount.Next(2, 20, -1, 5, new int[0], out _));
            Assert.Equal(7, Amount.Next(30, 7, 1, 1, new int[0], out _));
            // A request is raised to 1, kept at 5, or cut to 8.
            Assert.Equal((1, 5, 8), (Amount.ClampRequest(0, 9, 8), Amount.ClampRequest(5, 9, 8), Amount.ClampRequest(50, 9, 8)));
            Assert.Equal(3, Amount.Max(3, 100));
        }

        [Fact]
        public void MarkCounts_TakeCapsToTheStack_ClampDropsWhatIsGone()
        {
            var marks = new MarkCounts<int>();
            marks.Add(1, 5);
            marks.Add(1, 0);
            marks.Add(2, -3);
            // Five marks capped to a stack of 3 leave 3, so taking 2 returns 2 and leaves 1.
            // Adding zero or a negative count creates no entry.
            Assert.Equal(2, marks.Take(1, 3, 2));
            Assert.Equal(1, marks.Of(1));
            // Asking for 4 returns only the single mark left. A key at zero is removed, so Count
            // drops to 0.
            Assert.Equal(1, marks.Take(1, 9, 4));
            Assert.Equal(0, marks.Count);
            marks.Add(1, 4);
            marks.Add(2, 4);
            // Key 1 is cut to its stack of 2. Key 2 has no stack, reads as 0, and is dropped.
            marks.Clamp(new System.Collections.Generic.Dictionary<int, int> { [1] = 2 }, (stacks, item) => stacks.TryGetValue(item, out int n) ? n : 0);
            Assert.Equal((2, 0, 1), (marks.Of(1), marks.Of(2), marks.Count));
        }
    }
}
