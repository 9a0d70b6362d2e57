using System.Linq;
using RoR2;
using Xunit;

namespace JustDropItems.Tests
{
    // Recycler and printer marks through pickup, drop, give and the stage-end return.
    public class MarkTests
    {
        public MarkTests() => Game.Fresh();

        static string Drop(string item, int amount) => $"justdrop_drop {Game.Master("Me").networkIdentity.netId.Value} 0 {(int)ItemCatalog.FindItemIndex(item)} {amount}";
        static string Give(string owner, string item, string to)
            => $"as {owner} justdrop_give {Game.Master(owner).networkIdentity.netId.Value} 0 {(int)ItemCatalog.FindItemIndex(item)} 1 {Game.Master(to).networkIdentity.netId.Value}";
        static GenericPickupController Last => GenericPickupController.instances.Last();

        [Fact]
        public void J12_MarksFollowTheCopies_InEachRecyclerMode()
        {
            Game.Run("join Sam");
            // A rerolled copy, picked up, dropped, given and picked up again, still can't be rerolled; a plain one can.
            Game.Run("spawn Syringe recycled", "pickup Me 1", "give Me Syringe 1", Drop("Syringe", 1), "frames 5");
            Assert.True(Last.Recycled);
            Game.Run("pickup Sam 1", Give("Sam", "Syringe", "Me"), "frames 60", Drop("Syringe", 2), "frames 5");
            Assert.Equal(new[] { true, false }, GenericPickupController.instances.Select(p => p.Recycled));
            Assert.Contains("The recycler refuses", Game.Run("recycle 1"));
            Assert.Contains("Rerolled.", Game.Run("recycle 2"));

            // Handed back at the stage end, a marked copy keeps its mark.
            Game.Fresh();
            Game.Run("spawn Crowbar recycled", "spawn Crowbar recycled", "spawn Crowbar recycled", "spawn Crowbar recycled",
                "pickup Me 1", "pickup Me 1", "pickup Me 1", "pickup Me 1", Drop("Crowbar", 4), "stage", "frames 5", Drop("Crowbar", 1), "frames 5");
            Assert.Equal(4, GenericPickupController.instances.Count(p => p.Recycled));

            // Printed copies keep the printed flag through drop and give.
            Game.Fresh();
            Game.Run("spawn Hoof printed", "pickup Sam 1", Give("Sam", "Hoof", "Me"), "frames 60", "give Me Hoof 1", Drop("Hoof", 2), "frames 5");
            Assert.Equal(new[] { true, false }, GenericPickupController.instances.Select(p => p.Duplicated));

            // Never: every dropped copy is flagged; Unlimited: none, and a reroll isn't even recorded.
            Game.Fresh();
            Game.Run("set \"6. Recycler\" RecyclerMode Never", "give Me Hoof 2", Drop("Hoof", 2), "frames 5");
            Assert.True(GenericPickupController.instances.All(p => p.Recycled));
            Game.Fresh();
            Game.Run("set \"6. Recycler\" RecyclerMode Unlimited", "spawn Hoof recycled", "pickup Me 1", Drop("Hoof", 1), "frames 5");
            Assert.False(Last.Recycled);
            Game.Run("set \"6. Recycler\" RecyclerMode OncePerItem", "pickup Me 1", Drop("Hoof", 1), "frames 5");
            Assert.False(Last.Recycled);

            // An equipment swap leaves the old equipment's mark on the pickup and marks the new one.
            Game.Fresh();
            Game.Run("spawn Fruit recycled", "pickup Me 1", "spawn CritOnUse", "pickup Me 1");
            Assert.True(Last.Recycled);
            Game.Run("pickup Me 1");
            Assert.False(Last.Recycled);

            // Deposits other plugins make count too.
            Game.Fresh();
            Game.Run("give Me Feather 1");
            Api.ItemGranted(Game.Master("Me"), ItemCatalog.FindItemIndex("Feather"), true, true);
            Game.Run(Drop("Feather", 1), "frames 5");
            Assert.True(Last.Recycled && Last.Duplicated);
        }

        [Fact]
        public void OnAttemptGrant_FlagsOurOwnDropAsPrinted_OnlyForTheGrant()
        {
            Game.Run("give Me Hoof 1", Drop("Hoof", 1), "frames 5");
            GenericPickupController dropped = Last;
            Assert.NotNull(dropped.GetComponent<DroppedPickup>());
            // A grant that doesn't happen leaves the flag as it was.
            var noMaster = new UnityEngine.GameObject("Stray").AddComponent<CharacterBody>();
            dropped.AttemptGrant(noMaster);
            Assert.False(dropped.Duplicated);
            // A consumed one keeps the flag it was granted with, but the copy is not marked printed by it.
            dropped.AttemptGrant(Game.Master("Me").GetBody());
            Assert.True(dropped.Duplicated);
            Game.Run(Drop("Hoof", 1), "frames 5");
            Assert.False(Last.Duplicated);
        }

        [Fact]
        public void MarkLedger_IgnoresNothing_ClampsToTheWholeStack_AndEquipmentMarksOnce()
        {
            var ledger = new MarkLedger();
            CharacterMaster me = Game.Master("Me");
            ItemIndex hoof = ItemCatalog.FindItemIndex("Hoof");
            ledger.Add(me, ItemIndex.None, 3);
            ledger.Add(me, hoof, 0);
            ledger.Add(null, hoof, 3);
            Assert.Equal(0, ledger.Take(me, hoof, 10, 10));
            Game.Run("give Me Hoof 1", "give Me Hoof 1 ethereal", "give Me Hoof 0.5 temporary");
            me.inventory.GiveItemChanneled(hoof, 1);
            ledger.Add(me, hoof, 9);
            ledger.Clamp(me, me.inventory);
            Assert.Equal(4, ledger.Take(me, hoof, 10, 10));
            var fruit = EquipmentCatalog.FindEquipmentIndex("Fruit");
            ledger.Mark(me, fruit);
            ledger.Mark(me, fruit);
            Assert.True(ledger.Take(me, fruit));
            Assert.False(ledger.Take(me, fruit));
            ledger.Mark(me, EquipmentIndex.None);
            Assert.False(ledger.Take(me, EquipmentIndex.None));
            ledger.Add(me, hoof, 2);
            ledger.Reset();
            Assert.Equal(0, ledger.Take(me, hoof, 10, 10));
        }
    }
}
