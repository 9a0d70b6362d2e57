/*
 * Handles /drop and /give typed into chat by hooking the say command: after the original handler
 * runs, the message is split into words and its keyword picks Drop or Give. Both read the sender's
 * master and inventory, turn the item word into a held ItemIndex through FindItem, or take the
 * current equipment for an equipment word, and hand the result to Exchange; Give also looks up a
 * target player by name. Net.ChatContext is true only while a command is handled and is cleared in
 * finally, even when an exception is logged. Failed lookups send a reject to the sender, while
 * missing words broadcast usage help.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Brateria.Shared;
using RoR2;
using UnityEngine.Networking;

namespace JustDropItems
{
    /// <summary>Server-side /drop and /give chat commands, routed through Exchange.</summary>
    internal static class ChatCommands
    {
        internal static void OnSay(Action<ConCommandArgs> orig, ConCommandArgs args)
        {
            // The original handler runs first, so the message still shows in chat whether or not
            // it is a command.
            orig(args);
            if (!NetworkServer.active || !Settings.chatCommands.Value || !args.sender || args.userArgs.Count < 1) return;
            string line = args.userArgs[0]?.Trim();
            if (string.IsNullOrEmpty(line) || line[0] != '/') return;

            // "/give  goat bob 3" gives ["give","goat","bob","3"], since RemoveEmptyEntries drops
            // the extra spaces.
            string[] w = line.Substring(1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            string kw = w[0].ToLowerInvariant();

            try
            {
                Net.ChatContext = true;
                if (kw == "drop" || kw == "d") Drop(args.sender, w);
                else if (kw == "give" || kw == "g") Give(args.sender, w);
            }
            catch (Exception e) { Log.Error(e); }
            finally { Net.ChatContext = false; }
        }

        private static void Drop(NetworkUser sender, string[] w)
        {
            if (w.Length < 2) { Help(sender); return; }
            // A missing or unparseable third word means 1, but any parsed integer, including zero
            // or negative, is passed on unchanged.
            int amount = w.Length >= 3 && int.TryParse(w[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : 1;
            CharacterMaster from = sender.master;
            if (!from || !from.inventory) return;

            if (IsEquipmentWord(w[1]))
                Exchange.Drop(sender, from, Net.Target.Equipment, (int)from.inventory.currentEquipmentIndex, 1, KindOrder.PermanentEtherealTemporary);
            else
            {
                ItemIndex i = FindItem(from.inventory, w[1]);
                if (i == ItemIndex.None) Net.SendReject(sender, Tokens.Reject.NothingThere, Net.Target.Item, -1, "");
                else Exchange.Drop(sender, from, Net.Target.Item, (int)i, amount, KindOrder.PermanentEtherealTemporary);
            }
        }

        private static void Give(NetworkUser sender, string[] w)
        {
            if (w.Length < 3) { Help(sender); return; }
            int amount = w.Length >= 4 && int.TryParse(w[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : 1;
            CharacterMaster from = sender.master;
            if (!from || !from.inventory) return;

            CharacterMaster to = FindPlayer(w[2]);
            if (!to) { Net.SendReject(sender, Tokens.Reject.NoTarget, Net.Target.Item, -1, ""); return; }

            if (IsEquipmentWord(w[1]))
                Exchange.Give(sender, from, Net.Target.Equipment, (int)from.inventory.currentEquipmentIndex, 1, to, KindOrder.PermanentEtherealTemporary);
            else
            {
                ItemIndex i = FindItem(from.inventory, w[1]);
                if (i == ItemIndex.None) Net.SendReject(sender, Tokens.Reject.NothingThere, Net.Target.Item, -1, "");
                else Exchange.Give(sender, from, Net.Target.Item, (int)i, amount, to, KindOrder.PermanentEtherealTemporary);
            }
        }

        private static void Help(NetworkUser sender)
        {
            // This is a broadcast, so every player sees the help text, not just the sender.
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = "<color=#AAE6F0>/drop {item} [amount]   /give {item} {player} [amount]   (\"equip\" = equipment)</color>"
            });
        }

        private static bool IsEquipmentWord(string s)
        {
            // Matching ignores case, so "EQUIP" counts too.
            s = s.ToLowerInvariant();
            return s == "e" || s == "equip" || s == "equipment";
        }

        private static ItemIndex FindItem(Inventory inv, string query)
        {
            string n = Normalize(query);
            if (n.Length == 0) return ItemIndex.None;
            // All three tiers walk acquisition order from newest to oldest, so within a tier the
            // most recently acquired matching item wins.
            List<ItemIndex> order = inv.itemAcquisitionOrder;
            // exact → starts-with → contains, newest pickup first within each tier.
            for (int tier = 0; tier < 3; tier++)
                for (int i = order.Count - 1; i >= 0; i--)
                {
                    ItemDef d = ItemCatalog.GetItemDef(order[i]);
                    // Entries with no catalog def or no effective count are skipped, so only items
                    // actually held can match.
                    if (!d || inv.GetItemCountEffective(d.itemIndex) <= 0) continue;
                    // Each item is checked by its localized name, its English name and its
                    // internal name, so any of them works in any client language.
                    foreach (string s in new[] { Language.GetString(d.nameToken), Language.GetString(d.nameToken, "en"), d.name })
                    {
                        string k = Normalize(s);
                        // An exact match in tier 0 beats a newer item whose name only starts with
                        // or contains the query.
                        if (tier == 0 ? k == n : tier == 1 ? k.StartsWith(n) : k.Contains(n)) return d.itemIndex;
                    }
                }
            return ItemIndex.None;
        }

        private static CharacterMaster FindPlayer(string query)
        {
            string n = Normalize(query);
            if (n.Length == 0) return null;
            // All players are checked for an exact name before any substring match; within a pass,
            // the first match in instances order is returned.
            foreach (bool exact in new[] { true, false })
                foreach (PlayerCharacterMasterController p in PlayerCharacterMasterController.instances)
                {
                    if (!p || !p.master) continue;
                    string name = Normalize(p.GetDisplayName());
                    if (exact ? name == n : name.Contains(n)) return p.master;
                }
            return null;
        }

        private static string Normalize(string s) => Settings.Normalize(s);
    }
}
