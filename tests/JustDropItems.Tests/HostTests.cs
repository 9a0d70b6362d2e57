using System.Diagnostics;
using System.IO;
using System.Linq;
using JustDropItems.Example;
using RoR2;
using Xunit;

namespace JustDropItems.Tests
{
    // The host side: rules to modded players, refusals, announcements, stage and run end.
    public class HostTests
    {
        public HostTests() => Game.Fresh();

        static uint Id(string player) => Game.Master(player).networkIdentity.netId.Value;
        static int Item(string name) => (int)ItemCatalog.FindItemIndex(name);
        static string Drop(string owner, int target, int index, int amount) => $"justdrop_drop {Id(owner)} {target} {index} {amount}";
        static string Give(string owner, int target, int index, int amount, string to) => $"justdrop_give {Id(owner)} {target} {index} {amount} {Id(to)}";

        [Fact]
        public void J2_HostRules_ReachTheLocalClient_AndChangesArePushedToModdedPlayers()
        {
            Assert.NotNull(Net.HostRules);
            string output = Game.Run("join Rita", "join Unmodded", "as Rita justdrop_hello 1", "set \"5. Item rules\" AllowLunar true");
            Assert.Equal(2, output.Split('\n').Count(l => l.StartsWith("-> Rita message 19012")));
            Assert.DoesNotContain("-> Unmodded message", output);
            Assert.True(Net.HostRules.allowLunar);
            output = Game.Run("set \"4. Permissions\" MaxPerAction 7");
            Assert.Equal(7, Net.HostRules.maxPerAction);
            Assert.Contains("-> Rita message 19012", output);
            Assert.DoesNotContain("-> Rita", Game.Run("set \"3. Animation\" AnimationDuration 2"));
        }

        [Fact]
        public void J2_ClientOfAHostWithoutThePlugin_ShowsTheNoticeOnce_AfterFiveHellos()
        {
            string folder = Directory.CreateTempSubdirectory("JustDropItems.Client.").FullName;
            var start = new ProcessStartInfo("dotnet", $"\"{typeof(GameHost).Assembly.Location}\" --client")
            { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            using Process p = Process.Start(start);
            string wait = "frames 150\nclick\n";
            p.StandardInput.Write("give Me Hoof 2\nhover Me Hoof\nclick\n" + string.Concat(Enumerable.Repeat(wait, 6)));
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(5, output.Split('\n').Count(l => l == "-> host: justdrop_hello 1"));
            Assert.Single(output.Split('\n'), l => l == "chat: The host doesn't have Just Drop Items, so items can't be dropped or given.");
            Assert.True(output.LastIndexOf("justdrop_hello") < output.IndexOf("The host doesn't have"));
        }

        [Fact]
        public void J3_J5_J6_HostHalf_DropsInBarOrder_GivesWithKinds()
        {
            Game.Run("join Dana", "give Me Hoof 2", "give Me Hoof 1 ethereal", "give Me Hoof 2 temporary", "equip Me CritOnUse");
            // Bar order temporary, ethereal, permanent: two temporary, the ethereal and one permanent copy leave.
            string output = Game.Run(Drop("Me", 0, Item("Hoof"), 4) + " 5", "ground");
            Assert.Contains("1. Paul's Goat Hoof at", output);
            Assert.Contains("2. Paul's Goat Hoof (ethereal)", output);
            Assert.Contains("3. Paul's Goat Hoof (temporary 1)", output);
            Assert.DoesNotContain("4. ", output);
            Assert.Contains("4. Paul's Goat Hoof (temporary 1)", Game.Run("frames 1", "ground"));
            Assert.Equal(1, Game.Count("Me", "Hoof"));

            Game.Run("frames 5", Drop("Me", 1, 0, 1), "frames 5");
            Assert.Contains("5. Ocular HUD", Game.Run("ground"));
            Assert.Equal(EquipmentIndex.None, Game.Master("Me").inventory.currentEquipmentIndex);

            Game.Run("give Me Syringe 1", "give Me Syringe 1 ethereal", "give Me Syringe 1.5 temporary", "frames 5");
            output = Game.Run(Give("Me", 0, Item("Syringe"), 3, "Dana"), "frames 10");
            Assert.Equal(0, Game.Count("Dana", "Syringe"));
            output += Game.Run("frames 50");
            Inventory dana = Game.Master("Dana").inventory;
            var syringe = ItemCatalog.FindItemIndex("Syringe");
            Assert.Equal((1, 1, 1), (dana.GetItemCountPermanent(syringe), dana.GetItemCountRented(syringe), dana.GetItemCountTemp(syringe)));
            Assert.Contains("chat: Dana picked up Soldier's Syringe(3)", output);
        }

        [Fact]
        public void J10_EveryRefusal_ReachesTheSenderWithItsReason()
        {
            Game.Run("join Eve", "join Finn", "as Finn justdrop_hello 1");
            foreach (string item in new[] { "LunarDagger", "BleedOnHitVoid", "ExtraLifeConsumed", "CaptainDefenseMatrix", "WitherHex", "Hoof", "ArtifactKey", "BlessedCandle", "NtormatPage", "ChefStew", "TonicAffliction" })
                Game.Run($"give Me {item} 1");
            Game.Run("give Me Crowbar 2 shared", "give Me Syringe 2 temporary", "give Eve Hoof 1", "equip Me Meteor", "equip Eve AffixRed");
            void Refused(string action, string text, params string[] setup)
            {
                string output = Game.Run(setup.Concat(new[] { "frames 5", action }).ToArray());
                Assert.Contains("chat: " + text, output);
            }
            Refused(Drop("Me", 0, Item("LunarDagger"), 1), "The host doesn't allow dropping or giving lunar items.");
            Refused(Drop("Me", 0, Item("BleedOnHitVoid"), 1), "The host doesn't allow dropping or giving void items.");
            Refused(Drop("Me", 0, Item("ExtraLifeConsumed"), 1), "Used-up items can't be dropped, only given to a player.");
            Refused(Give("Me", 0, Item("ExtraLifeConsumed"), 1, "Eve"), "The host doesn't allow giving used-up items.", "set \"5. Item rules\" AllowGiveConsumed false");
            Refused(Drop("Me", 0, Item("CaptainDefenseMatrix"), 1), "Defensive Microbots can't be dropped or given.");
            Refused(Drop("Me", 0, Item("Hoof"), 1), "Paul's Goat Hoof can't be dropped or given.", "set \"5. Item rules\" Blacklist \"Paul's Goat Hoof, Crowbar\"");
            Refused(Drop("Me", 0, Item("WitherHex"), 1), "The host doesn't allow dropping or giving Hexes.");
            Refused(Drop("Me", 0, Item("ArtifactKey"), 1), "The host doesn't allow dropping or giving quest items.", "set \"5. Item rules\" AllowQuestItems false");
            Refused(Drop("Me", 0, Item("BlessedCandle"), 1), "The host doesn't allow dropping or giving Hallowed items.", "set \"5. Item rules\" AllowHallowed false");
            Refused(Drop("Me", 0, Item("NtormatPage"), 1), "The host doesn't allow dropping or giving N'tormat Pages.", "set \"5. Item rules\" AllowPages false");
            Refused(Drop("Me", 0, Item("ChefStew"), 1), "The host doesn't allow dropping or giving meals.", "set \"5. Item rules\" AllowMeals false");
            Refused(Drop("Me", 0, Item("TonicAffliction"), 1), "This item can't be dropped or given.");
            Refused(Drop("Me", 0, Item("DrizzlePlayerHelper"), 1), "This item can't be dropped or given.");
            Refused(Drop("Me", 0, Item("Syringe"), 1), "None of these copies can be dropped or given.", "set \"5. Item rules\" AllowTemporary false");
            Refused(Drop("Me", 0, Item("Feather"), 1), "That item is no longer there.");
            Refused(Drop("Me", 1, 2, 1), "The host doesn't allow dropping or giving lunar items.");
            Refused(Give("Eve", 1, 3, 1, "Me"), "The host doesn't allow dropping or giving elite aspects.", "set \"4. Permissions\" WhoCanTakeFrom Everyone", "set \"5. Item rules\" AllowEliteAspects false");
            Refused(Give("Eve", 1, 3, 1, "Finn"), "The host doesn't allow dropping or giving equipment.", "set \"5. Item rules\" AllowEquipment false");
            Refused(Give("Me", 1, 2, 1, "Eve"), "Eve already has equipment.", "set \"5. Item rules\" AllowEquipment true", "set \"5. Item rules\" AllowLunar true");
            Refused(Give("Me", 0, Item("Hoof"), 1, "Me"), "The item is already theirs.", "set \"5. Item rules\" Blacklist \"\"");
            Refused(Give("Eve", 0, Item("Hoof"), 1, "Eve"), "The item is already theirs.");
            Refused(Drop("Eve", 0, Item("Hoof"), 1), "You can only drop or give your own items.", "set \"4. Permissions\" WhoCanTakeFrom OwnOnly");
            Refused("justdrop_give 0 0 0 1 0", "That item is no longer there.");
            Refused(Give("Me", 0, Item("Hoof"), 1, "Eve"), "That player isn't in the game.", "leave Eve");
            Refused(Give("Me", 0, Item("Hoof"), 1, "Finn"), "The host doesn't allow giving items to a dead player.", "kill Finn", "set \"4. Permissions\" AllowGiveToDead false");
            Refused(Give("Me", 0, Item("Hoof"), 1, "Finn"), "The host doesn't allow giving items while dead.", "kill Me", "revive Finn", "set \"4. Permissions\" AllowGiveWhileDead false");
            Refused(Drop("Me", 0, Item("Hoof"), 1), "You need to be alive to drop items.");
            Refused(Drop("Me", 0, Item("Hoof"), 1), "The host doesn't allow dropping items.", "set \"4. Permissions\" AllowDrop false");
            Refused(Give("Me", 0, Item("Hoof"), 1, "Finn"), "The host doesn't allow giving items.", "set \"4. Permissions\" AllowGive false");
            Assert.Contains("chat: Too fast, try again.", Game.Run("frames 5", Drop("Me", 0, Item("Hoof"), 1), Drop("Me", 0, Item("Hoof"), 1)));
            // A modded player gets the reason as a message.
            Assert.Contains("-> Finn message 19012: 05 03 02", Game.Run("frames 5", $"as Finn {Give("Finn", 0, 0, 1, "Me")}"));
        }

        [Fact]
        public void J10_MaxPerAction_CapsTheRequest()
        {
            Game.Run("give Me Hoof 9", "set \"4. Permissions\" MaxPerAction 4", "frames 5", Drop("Me", 0, Item("Hoof"), 50), "frames 5");
            Assert.Equal(5, Game.Count("Me", "Hoof"));
        }

        [Fact]
        public void J11_Announcements_NameWhoWhatAndWhose()
        {
            Game.Run("join Gus", "join Hal", "as Hal justdrop_hello 1", "give Gus Hoof 3", "give Gus Hoof 2 ethereal", "give Me Syringe 2", "equip Me Fruit");
            string output = Game.Run(Drop("Me", 0, Item("Syringe"), 1), "frames 5", Give("Me", 1, 1, 1, "Hal"), "frames 5");
            Assert.Contains("chat: Me dropped Soldier's Syringe", output);
            Assert.Contains("chat: Me gave Foreign Fruit to Hal", output);
            Assert.Contains("-> Hal message 19012: ", output);
            output = Game.Run("set \"4. Permissions\" WhoCanTakeFrom Everyone", Give("Gus", 0, Item("Hoof"), 4, "Hal"), "frames 5", Drop("Gus", 0, Item("Hoof"), 1), "frames 5");
            Assert.Contains("chat: Me gave Paul's Goat Hoof(4) (1 Ethereal) from Gus's inventory to Hal", output);
            Assert.Contains("chat: Me dropped Paul's Goat Hoof (Ethereal) from Gus's inventory", output);
            output = Game.Run("set \"7. Chat\" AnnounceDrops false", "set \"7. Chat\" AnnounceGives false", "give Me Syringe 2", Drop("Me", 0, Item("Syringe"), 1), "frames 5", Give("Me", 0, Item("Syringe"), 1, "Hal"));
            Assert.DoesNotContain(" dropped ", output);
            Assert.DoesNotContain(" gave ", output);
        }

        [Fact]
        public void J13_StageEnd_LandsFlights_ReturnsQueuedDroplets_CarriesEquipment()
        {
            Game.Run("join Ivy", "give Me Hoof 6", "give Me Hoof 2 ethereal", "give Me Hoof 0.5 temporary", "give Me Syringe 2");
            Game.Run(Give("Me", 0, Item("Syringe"), 2, "Ivy"), "frames 5", Drop("Me", 0, Item("Hoof"), 9), "stage");
            Inventory me = Game.Master("Me").inventory;
            var hoof = ItemCatalog.FindItemIndex("Hoof");
            // Three copies spawned before the stage ended; the rest come back as what they were.
            Assert.Equal(3, GenericPickupController.instances.Count);
            Assert.Equal((3, 2, 0.5f), (me.GetItemCountPermanent(hoof), me.GetItemCountRented(hoof), me.GetTempItemRawValue(hoof)));
            Assert.Equal(2, Game.Count("Ivy", "Syringe"));

            // Equipment that finds the slot taken waits for the next stage, an alive owner out of a vehicle.
            Game.Run("equip Me CritOnUse", "frames 5", Give("Me", 1, 0, 1, "Ivy"), "equip Me Fruit", "leave Ivy", "kill Me", "stage", "frames 5");
            Assert.Equal(3, GenericPickupController.instances.Count);
            Game.Master("Me").SpawnBody(UnityEngine.Vector3.zero).currentVehicle = new UnityEngine.GameObject("Seat").AddComponent<VehicleSeat>();
            Game.Run("frames 5");
            Assert.Equal(3, GenericPickupController.instances.Count);
            UnityEngine.Object.Destroy(Game.Master("Me").GetBody().currentVehicle.gameObject);
            Assert.Contains("4. Ocular HUD at", Game.Run("frames 5", "ground"));

            // Run end hands back what is queued; the new run starts clean.
            Game.Run("give Me Hoof 4", "frames 5", Drop("Me", 0, Item("Hoof"), 5), "end", "frames 5");
            Assert.Equal(7, GenericPickupController.instances.Count);
            Assert.Equal(10 - 3, Game.Count("Me", "Hoof"));
        }
    }
}
