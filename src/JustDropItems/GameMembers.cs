/*
 * Gathers in one place the game methods and fields the mod refers to by name. Each one is a static
 * readonly GameMethod or GameField built from a declaring type and a member name string. Some also
 * carry a parameter type list, and some name a nested type through GameMember.Nested.
 */
using System;
using BepInEx;
using Brateria.Shared;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

using Target = JustDropItems.Net.Target;
using NoticeType = JustDropItems.Net.NoticeType;

namespace JustDropItems
{
    /// <summary>
    /// Each entry is created once, when the class is first touched, and then shared.
    /// </summary>
    internal static class GameMembers
    {
        internal static readonly GameMethod Language_LoadStrings         = new GameMethod(typeof(Language), "LoadStrings");
        /// <summary>
        /// The parameter list selects the AttemptGrant that takes a CharacterBody.
        /// </summary>
        internal static readonly GameMethod GenericPickupController_AttemptGrant = new GameMethod(typeof(GenericPickupController), "AttemptGrant", new[]{typeof(CharacterBody)});
        internal static readonly GameMethod ItemIcon_ItemClicked         = new GameMethod(typeof(ItemIcon), "ItemClicked");
        internal static readonly GameMethod EquipmentIcon_ItemClicked    = new GameMethod(typeof(EquipmentIcon), "ItemClicked");
        /// <summary>
        /// Only the CCSay taking ConCommandArgs is meant.
        /// </summary>
        internal static readonly GameMethod Chat_CCSay                   = new GameMethod(typeof(Chat), "CCSay", new[]{typeof(ConCommandArgs)});

        /// <summary>
        /// RoR2.Console is written out in full because System is also imported, which has its own
        /// Console.
        /// </summary>
        internal static readonly GameField  Console_concommandCatalog    = new GameField(typeof(RoR2.Console), "concommandCatalog");
        /// <summary>
        /// ConCommand is a type nested in RoR2.Console, looked up by its name.
        /// </summary>
        internal static readonly GameField  ConCommand_flags             = new GameField(GameMember.Nested(typeof(RoR2.Console), "ConCommand"), "flags");
        internal static readonly GameField  ConCommand_action            = new GameField(GameMember.Nested(typeof(RoR2.Console), "ConCommand"), "action");
        internal static readonly GameField  ConCommand_helpText          = new GameField(GameMember.Nested(typeof(RoR2.Console), "ConCommand"), "helpText");
        internal static readonly GameField  GenericPickupController_consumed = new GameField(typeof(GenericPickupController), "consumed");
        internal static readonly GameField  ItemInventoryDisplay_inventory= new GameField(typeof(ItemInventoryDisplay), "inventory");
        internal static readonly GameField  EquipmentIcon_targetInventory = new GameField(typeof(EquipmentIcon), "targetInventory");
        internal static readonly GameField  EquipmentIcon_currentDisplayData = new GameField(typeof(EquipmentIcon), "currentDisplayData");
        /// <summary>
        /// DisplayData is a type nested inside EquipmentIcon, looked up by name like ConCommand.
        /// </summary>
        internal static readonly GameField  DisplayData_equipmentDef      = new GameField(GameMember.Nested(typeof(EquipmentIcon), "DisplayData"), "equipmentDef");
    }
}
