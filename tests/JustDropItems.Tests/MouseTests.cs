using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace JustDropItems.Tests
{
    // The scoreboard with the mouse: the wheel, clicks and drags on the icons the game made from Plugin's prefabs.
    public class MouseTests
    {
        public MouseTests() => Game.Fresh();

        [Fact]
        public void J3_Click_DropsOne_TheChosenAmount_OrAllWithTheKey_AndTheGameDoesNotAlsoClick()
        {
            Game.Run("give Me Hoof 3", "give Me Hoof 2 ethereal", "give Me Hoof 1 temporary", "hover Me Hoof");
            string output = Game.Run("click", "frames 5");
            Assert.Contains("chat: Me dropped Paul's Goat Hoof\n", output.Replace("\r", ""));
            Assert.DoesNotContain("[Game] Item description", output);
            Assert.Equal(5, Game.Count("Me", "Hoof"));
            Assert.Contains("chat: Me dropped Paul's Goat Hoof(3) (1 Ethereal)", Game.Run("wheel 3", "frames 10", "wheel 1", "click", "frames 5"));
            Assert.Contains("chat: Me dropped Paul's Goat Hoof(2) (1 Ethereal, 1 Temporary)", Game.Run("key LeftControl down", "click", "key LeftControl up", "frames 5"));
            Assert.Equal(0, Game.Count("Me", "Hoof"));
            Assert.Equal(6, GenericPickupController.instances.Count);
            // Another player's icon is not ours to click: the game's own click runs.
            Assert.Contains("[Game] Item description: Soldier's Syringe", Game.Run("join Kim", "give Kim Syringe 1", "frames 1", "hover Kim Syringe", "click"));
        }

        [Fact]
        public void J4_Wheel_StepsByEachSetting_StopsAtBorders_AndThePopupShowsIt()
        {
            Game.Run("give Me Hoof 3", "give Me Hoof 27 ethereal", "hover Me Hoof", "wheel 5");
            // The wheel stops at the border between kinds, and goes on after the pause.
            string ui = Game.Run("ui");
            Assert.Contains("popup right of the icon", ui);
            Assert.Contains("text: 3 / 30", ui);
            Assert.Contains("text: 3 Permanent", ui);
            Assert.Contains("bar: permanent 20, ethereal 180, chosen permanent 20, border at 20", ui);
            Assert.Contains("text: 4 / 30", Game.Run("frames 10", "wheel 1", "ui"));
            Assert.Contains("text: 9 / 30", Game.Run("key LeftControl down", "wheel 1", "key LeftControl up", "ui"));
            Assert.Contains("text: 12 / 30", Game.Run("key LeftAlt down", "wheel 1", "key LeftAlt up", "ui"));
            Assert.Contains("text: 10 / 30", Game.Run("set \"1. Controls\" InvertWheel true", "set \"1. Controls\" WheelStep 2", "wheel 1", "ui"));
            ui = Game.Run("set \"4. Permissions\" MaxPerAction 8", "set \"2. Popup\" PopupSide Left", "set \"2. Popup\" PopupScale 1.2", "set \"2. Popup\" PopupOpacity 0.4", "ui");
            Assert.Contains("popup left of the icon", ui);
            Assert.Contains("scale 1.2, opacity 0.4", ui);
            Assert.Contains("text: 8 / 8 of 30", ui);
            Assert.Contains("text: 3 Permanent  ·  5 Ethereal", ui);
            Assert.DoesNotContain("Permanent", Game.Run("set \"2. Popup\" ShowBreakdown false", "ui"));
            Assert.Contains("text: 1 / 8", Game.Run("set \"1. Controls\" InvertWheel false", "set \"1. Controls\" BoundaryPause 0", "wheel -20", "ui"));
            Assert.Contains("No popup.", Game.Run("unhover", "hover Me Hoof", "ui"));
            Assert.Contains("text: 2 / 8", Game.Run("set \"1. Controls\" ResetAmountOnLeave false", "wheel 1", "unhover", "hover Me Hoof", "ui"));
        }

        [Fact]
        public void J5_EquipmentIcons_DropTheirOwnSlot()
        {
            Game.Run("equip Me CritOnUse", "equip Me Fruit 1", "hover Me alternate", "click", "frames 3");
            Assert.Equal(EquipmentIndex.None, Game.Master("Me").inventory.GetEquipmentIndex(ref Slot(1)));
            Assert.Equal(EquipmentCatalog.FindEquipmentIndex("CritOnUse"), Game.Master("Me").inventory.currentEquipmentIndex);
            string output = Game.Run("hover Me equipment", "click", "frames 3", "ground");
            Assert.Contains("chat: Me dropped Ocular HUD", output);
            Assert.Contains("2. Ocular HUD", output);
            Assert.Equal(EquipmentIndex.None, Game.Master("Me").inventory.currentEquipmentIndex);
        }

        static EquipmentLocation slot;
        static ref EquipmentLocation Slot(uint n) { slot = new EquipmentLocation { slot = n }; return ref slot; }

        [Fact]
        public void J6_DragOntoAPlayer_GivesTheChosenAmount_WhichFliesAndLands()
        {
            Game.Run("join Lou", "set \"1. Controls\" BoundaryPause 0", "give Me Syringe 2", "give Me Syringe 1 ethereal", "equip Me Fruit", "hover Me Syringe", "wheel 3");
            string output = Game.Run("drag Lou", "frames 10");
            Assert.Contains("chat: Me gave Soldier's Syringe(3) (1 Ethereal) to Lou", output);
            Assert.Equal(0, Game.Count("Lou", "Syringe"));
            output = Game.Run("frames 50");
            Assert.Contains("chat: Lou picked up Soldier's Syringe(3)", output);
            Assert.Equal(1, Game.Master("Lou").inventory.GetItemCountRented(ItemCatalog.FindItemIndex("Syringe")));
            Game.Run("hover Me equipment", "drag Lou", "frames 60");
            Assert.Equal(EquipmentCatalog.FindEquipmentIndex("Fruit"), Game.Master("Lou").inventory.currentEquipmentIndex);
            Assert.DoesNotContain("picked up", Game.Run("set \"3. Animation\" PickupNotification false", "set \"3. Animation\" FlyingItemAnimation false",
                "give Me Syringe 1", "frames 5", "hover Me Syringe", "drag Lou"));
            Assert.Equal(4, Game.Count("Lou", "Syringe"));
        }

        [Fact]
        public void J7_DragOut_Drops_AndReleasingOverOwnBarsCancels()
        {
            Game.Run("give Me Syringe 2", "hover Me Syringe", "drag own", "frames 5");
            Assert.Equal(2, Game.Count("Me", "Syringe"));
            string output = Game.Run("hover Me Syringe", "drag out", "frames 5");
            Assert.Contains("chat: Me dropped Soldier's Syringe", output);
            Assert.Equal(1, Game.Count("Me", "Syringe"));
            Game.Run("set \"1. Controls\" DragOutToDrop false", "hover Me Syringe", "drag out", "frames 5");
            Assert.Equal(1, Game.Count("Me", "Syringe"));
            // Closing the scoreboard mid-drag ends the drag, so the icon clicks again when it reopens.
            GameObject scoreboard = GameObject.Find("Scoreboard");
            GameObject icon = scoreboard.GetComponentsInChildren<ItemIcon>().First(i => i.GetComponentInParent<ScoreboardStrip>().master == Game.Master("Me")).gameObject;
            ExecuteEvents.Execute(icon, new PointerEventData(), ExecuteEvents.beginDragHandler);
            scoreboard.SetActive(false);
            scoreboard.SetActive(true);
            Assert.Contains("chat: Me dropped Soldier's Syringe", Game.Run("hover Me Syringe", "click", "frames 5"));
        }
    }
}
