/*
 * Builds the localized, rich-text chat lines that clients show for the host's trade notices and
 * rejections. The Net client handler passes decoded message fields to FormatNotice and
 * FormatReject, which pick a language token by case and fill it with player names and colored item
 * or equipment names. Player names are escaped for rich text, and a name beginning with the
 * survivor marker is first looked up as a language token. Item text adds a total count and a
 * breakdown of ethereal and temporary copies.
 */
using Brateria.Shared;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JustDropItems
{
    internal static class Notices
    {
        /// <summary>
        /// A player name starting with this character is a survivor name token, not a literal name.
        /// </summary>
        internal const string SurvivorMarker = "\x01";

        #region Formatting

        internal static string FormatNotice(Net.NoticeType type, string actor, string owner, string recipient,
                                            Net.Target target, int index, int permanent, int ethereal, int temporary)
        {
            // Only the Equipment target is named from the equipment catalog; every other target is
            // formatted as an item with its counts.
            string what = target == Net.Target.Equipment ? EquipmentName(index)
                                                         : ItemText(index, permanent, ethereal, temporary);
            string a = Player(actor);
            // A notice counts as taken from someone else when an owner is given and differs from
            // the actor; the From tokens then add the owner's name, as in A dropping B's item.
            bool stole = !string.IsNullOrEmpty(owner) && owner != actor;

            if (type == Net.NoticeType.Dropped)
                return stole ? Language.GetStringFormatted(Tokens.DroppedFrom, a, what, Player(owner))
                             : Language.GetStringFormatted(Tokens.Dropped, a, what);
            return stole ? Language.GetStringFormatted(Tokens.GaveFrom, a, what, Player(owner), Player(recipient))
                         : Language.GetStringFormatted(Tokens.Gave, a, what, Player(recipient));
        }

        internal static string FormatReject(Tokens.Reject reason, Net.Target target, int index, string name)
        {
            // The first non-empty choice wins: a player name, then nothing when index is negative,
            // then the equipment or item name.
            string what = !string.IsNullOrEmpty(name) ? Player(name)
                        : index < 0 ? string.Empty
                        : target == Net.Target.Equipment ? EquipmentName(index)
                        : ItemName((ItemIndex)index);

            // Every rejection is wrapped in the same red color tag.
            return "<color=#FF8282>" + Language.GetStringFormatted(Tokens.R(reason), what) + "</color>";
        }

        // A name starting with the survivor marker is a language token for the survivor's name.
        static string Player(string name)
        {
            if (!string.IsNullOrEmpty(name) && name.StartsWith(SurvivorMarker, StringComparison.Ordinal))
                name = Language.GetString(name.Substring(SurvivorMarker.Length));

            return Util.EscapeRichTextForTextMeshPro(name ?? string.Empty);
        }

        internal static string LocalName(CharacterMaster m)
        {
            // Empty for a null master or one with no player controller. Otherwise the display
            // name, then the body prefab's localized name, then the literal "Player".
            if (!m || !m.playerCharacterMasterController) return string.Empty;

            string display = m.playerCharacterMasterController.GetDisplayName();
            if (!string.IsNullOrWhiteSpace(display)) return display;

            CharacterBody body = m.bodyPrefab ? m.bodyPrefab.GetComponent<CharacterBody>() : null;
            return body ? Language.GetString(body.baseNameToken) : "Player";
        }

        // "Name(3) (2 Ethereal, 1 Temporary)".
        internal static string ItemText(int index, int permanent, int ethereal, int temporary)
        {
            int count = permanent + ethereal + temporary;
            string text = ItemName((ItemIndex)index, count > 1 ? "(" + count + ")" : string.Empty);

            // True when there are no permanent copies and exactly one of ethereal and temporary is
            // non-zero; for example 0, 2, 0 gives "Name(2) (Ethereal)" with no number inside the
            // brackets.
            if (permanent == 0 && ethereal == 0 != (temporary == 0))
                return text + " (" + Tokens.KindName(ethereal > 0 ? ItemKind.Ethereal : ItemKind.Temporary) + ")";

            // Otherwise each non-zero extra kind is counted; 1, 2, 0 gives "Name(3) (2 Ethereal)",
            // and all-permanent counts give only "Name(3)".
            List<string> parts = new List<string>(2);
            if (ethereal > 0) parts.Add(ethereal + " " + Tokens.KindName(ItemKind.Ethereal));
            if (temporary > 0) parts.Add(temporary + " " + Tokens.KindName(ItemKind.Temporary));

            return parts.Count > 0 ? text + " (" + string.Join(", ", parts) + ")" : text;
        }
        #endregion

        #region Names

        internal static string ItemName(ItemIndex item, string suffix = "")
        {
            ItemDef def = ItemCatalog.GetItemDef(item);
            // An unknown index gives "?" rather than throwing.
            if (!def) return "?";

            PickupDef pickup = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(item));
            // The color comes from the matching pickup's base color, white if there is no pickup.
            return Colored(Language.GetString(def.nameToken) + suffix, pickup?.baseColor ?? Color.white);
        }

        internal static string EquipmentName(int index)
        {
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)index);
            if (!def) return "?";

            PickupDef pickup = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex((EquipmentIndex)index));
            return Colored(Language.GetString(def.nameToken), pickup?.baseColor ?? Color.white);
        }

        static string Colored(string text, Color color)
            => "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
        #endregion
    }
}
