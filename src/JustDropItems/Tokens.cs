/*
 * Provides the text tokens for this mod's messages and the host's rules on what may be dropped or
 * given. Tokens writes English and Russian strings into the game's Language tables, either right
 * after the game loads a language (OnLoadStrings) or for every language listed at the time
 * (ApplyLoaded). Rules holds the permission flags, the per-action cap and the blocked indices. It
 * is built from config or read from a network message in the fixed layout Write produces, and it
 * decides which Reject reason, if any, blocks an item or equipment. Each Reject value also names
 * its own JUSTDROP_REJECT_ token.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine.Networking;
namespace JustDropItems
{
  internal static class Tokens
    {
        /// <summary>
        /// The name of each value, upper-cased, becomes its token through R. Renaming a value
        /// therefore changes its token, and both tables must follow.
        /// </summary>
        internal enum Reject : byte
        {
            None, DropDisabled, GiveDisabled, NotYours, Blacklisted, Lunar, Void, Quest,
            NoCopies, SharedOnly, NeedsBody, DeadGiver, TargetDead, TargetSelf,
            TargetEquipmentFull, NothingThere, TooFast, Hidden, EquipmentDisabled, NoTarget,
            ConsumedNoDrop, ConsumedDisabled, Hallowed, Hex, Page, Meal, EliteAspect
        }

        /// <summary>
        /// Token keys; a key has text in en or ru only if it appears in that table below.
        /// </summary>
        internal const string Permanent = "JUSTDROP_KIND_PERMANENT";
        internal const string Shared = "JUSTDROP_KIND_SHARED";
        internal const string Dropped = "JUSTDROP_DROPPED";
        internal const string DroppedFrom = "JUSTDROP_DROPPED_FROM";
        internal const string Gave = "JUSTDROP_GAVE";
        internal const string GaveFrom = "JUSTDROP_GAVE_FROM";
        internal const string NoHost = "JUSTDROP_NO_HOST";
        /// <summary>
        /// For example, Reject.TooFast becomes JUSTDROP_REJECT_TOOFAST. None yields
        /// JUSTDROP_REJECT_NONE, which neither table defines.
        /// </summary>
        internal static string R(Reject reason) => "JUSTDROP_REJECT_" + reason.ToString().ToUpperInvariant();

        internal const string OfStack = "JUSTDROP_OF_STACK";

        internal const string PadHint = "JUSTDROP_PAD_HINT";
        internal const string PadHintEquipment = "JUSTDROP_PAD_HINT_EQUIPMENT";
        internal const string PadGiveTo = "JUSTDROP_PAD_GIVE_TO";
        internal const string PadGiveHint = "JUSTDROP_PAD_GIVE_HINT";
        internal const string PadNoPlayers = "JUSTDROP_PAD_NO_PLAYERS";

        /// <summary>
        /// Wraps the game's loader. orig runs first, so this mod's entries are set after the game's
        /// own and replace any same-named keys.
        /// </summary>
        internal static void OnLoadStrings(System.Action<Language> orig, Language self)
        {
            orig(self);
            Apply(self);
        }

        /// <summary>
        /// Applies the tables to every language the game lists, without waiting for a load.
        /// </summary>
        internal static void ApplyLoaded()
        {
            foreach (Language language in Language.GetAllLanguages()) Apply(language);
        }

        private static void Apply(Language language)
        {
            // Only languages named en or ru, in any case, receive strings. Others are left as they
            // are.
            if (language == null || string.IsNullOrEmpty(language.name)) return;
            Dictionary<string, string> table =
                language.name.Equals("en", System.StringComparison.OrdinalIgnoreCase) ? en :
                language.name.Equals("ru", System.StringComparison.OrdinalIgnoreCase) ? ru : null;
            if (table == null) return;
            foreach (KeyValuePair<string, string> pair in table) language.SetStringByToken(pair.Key, pair.Value);
        }

        /// <summary>
        /// Temporary and Ethereal reuse the text of the game's item modifier tokens; Shared and
        /// Permanent use this mod's tokens.
        /// </summary>
        internal static string KindName(ItemKind kind)
        {
            switch (kind)
            {
                case ItemKind.Temporary: return FromModifier("ITEM_MODIFIER_TEMP", "Temporary");
                case ItemKind.Ethereal: return FromModifier("ITEM_MODIFIER_RENTAL", "Ethereal");
                case ItemKind.Shared: return Language.GetString(Shared);
                default: return Language.GetString(Permanent);
            }
        }

        /// <summary>
        /// Reduces modifier text to a bare word: removes the {0} placeholder, trims, then drops one
        /// leading ( and one trailing ). For example, "{0} (Temporary)" becomes "Temporary". It
        /// falls back to the given English word when the lookup is empty or returns the token
        /// itself.
        /// </summary>
        private static string FromModifier(string token, string fallback)
        {
            string text = Language.GetString(token);
            if (string.IsNullOrEmpty(text) || text == token) return fallback;
            text = text.Replace("{0}", string.Empty).Trim();
            if (text.StartsWith("(")) text = text.Substring(1);
            if (text.EndsWith(")")) text = text.Substring(0, text.Length - 1);
            return text.Trim();
        }

        /// <summary>
        /// Placeholders are filled by callers: PadHint takes five arguments, PadGiveHint four. The
        /// style tags are rich-text markup kept inside the string.
        /// </summary>
        private static readonly Dictionary<string, string> en = new Dictionary<string, string>
        {
            [Permanent] = "Permanent",
            [OfStack] = "of {0}",
            [PadHint] = "{0}/{1} amount  ·  {2} drop  ·  {3} all  ·  {4} give",
            [PadHintEquipment] = "{0} drop  ·  {1} give",
            [PadGiveTo] = "Give {0} to {1}",
            [PadGiveHint] = "{0}/{1} player  ·  {2} give  ·  {3} cancel",
            [PadNoPlayers] = "No one to give to.",
            [Shared] = "Shared",
            [Dropped] = "<style=cEvent>{0} dropped {1}</style>",
            [DroppedFrom] = "<style=cEvent>{0} dropped {1} from {2}'s inventory</style>",
            [Gave] = "<style=cEvent>{0} gave {1} to {2}</style>",
            [GaveFrom] = "<style=cEvent>{0} gave {1} from {2}'s inventory to {3}</style>",
            [NoHost] = "The host doesn't have Just Drop Items, so items can't be dropped or given.",
            [R(Tokens.Reject.DropDisabled)] = "The host doesn't allow dropping items.",
            [R(Tokens.Reject.GiveDisabled)] = "The host doesn't allow giving items.",
            [R(Tokens.Reject.NotYours)] = "You can only drop or give your own items.",
            [R(Tokens.Reject.Blacklisted)] = "{0} can't be dropped or given.",
            [R(Tokens.Reject.Lunar)] = "The host doesn't allow dropping or giving lunar items.",
            [R(Tokens.Reject.Void)] = "The host doesn't allow dropping or giving void items.",
            [R(Tokens.Reject.Quest)] = "The host doesn't allow dropping or giving quest items.",
            [R(Tokens.Reject.NoCopies)] = "None of these copies can be dropped or given.",
            [R(Tokens.Reject.SharedOnly)] = "Shared copies come from an aura and can't be moved.",
            [R(Tokens.Reject.NeedsBody)] = "You need to be alive to drop items.",
            [R(Tokens.Reject.DeadGiver)] = "The host doesn't allow giving items while dead.",
            [R(Tokens.Reject.TargetDead)] = "The host doesn't allow giving items to a dead player.",
            [R(Tokens.Reject.TargetSelf)] = "The item is already theirs.",
            [R(Tokens.Reject.TargetEquipmentFull)] = "{0} already has equipment.",
            [R(Tokens.Reject.NothingThere)] = "That item is no longer there.",
            [R(Tokens.Reject.TooFast)] = "Too fast, try again.",
            [R(Tokens.Reject.Hidden)] = "This item can't be dropped or given.",
            [R(Tokens.Reject.EquipmentDisabled)] = "The host doesn't allow dropping or giving equipment.",
            [R(Tokens.Reject.NoTarget)] = "That player isn't in the game.",
            [R(Tokens.Reject.ConsumedNoDrop)] = "Used-up items can't be dropped, only given to a player.",
            [R(Tokens.Reject.ConsumedDisabled)] = "The host doesn't allow giving used-up items.",
            [R(Tokens.Reject.Hallowed)] = "The host doesn't allow dropping or giving Hallowed items.",
            [R(Tokens.Reject.Hex)] = "The host doesn't allow dropping or giving Hexes.",
            [R(Tokens.Reject.Page)] = "The host doesn't allow dropping or giving N'tormat Pages.",
            [R(Tokens.Reject.Meal)] = "The host doesn't allow dropping or giving meals.",
            [R(Tokens.Reject.EliteAspect)] = "The host doesn't allow dropping or giving elite aspects.",
        };

        /// <summary>
        /// Same keys as en, but the placeholder order in the text can differ. Gave, for example,
        /// shows {2} before {1}, so callers pass arguments by index and both languages stay
        /// correct.
        /// </summary>
        private static readonly Dictionary<string, string> ru = new Dictionary<string, string>
        {
            [Permanent] = "Постоянные",
            [OfStack] = "из {0}",
            [PadHint] = "{0}/{1} количество  ·  {2} выбросить  ·  {3} все  ·  {4} передать",
            [PadHintEquipment] = "{0} выбросить  ·  {1} передать",
            [PadGiveTo] = "Передать {0}: {1}",
            [PadGiveHint] = "{0}/{1} игрок  ·  {2} передать  ·  {3} отмена",
            [PadNoPlayers] = "Некому передать.",
            [Shared] = "Общие",
            [Dropped] = "<style=cEvent>{0} выбрасывает: {1}</style>",
            [DroppedFrom] = "<style=cEvent>{0} выбрасывает из инвентаря игрока {2}: {1}</style>",
            [Gave] = "<style=cEvent>{0} передаёт игроку {2}: {1}</style>",
            [GaveFrom] = "<style=cEvent>{0} передаёт из инвентаря игрока {2} игроку {3}: {1}</style>",
            [NoHost] = "У хоста нет Just Drop Items: выбрасывать и передавать предметы нельзя.",
            [R(Tokens.Reject.DropDisabled)] = "Хост запретил выбрасывать предметы.",
            [R(Tokens.Reject.GiveDisabled)] = "Хост запретил передавать предметы.",
            [R(Tokens.Reject.NotYours)] = "Выбрасывать и передавать можно только свои предметы.",
            [R(Tokens.Reject.Blacklisted)] = "{0}: этот предмет нельзя выбросить или передать.",
            [R(Tokens.Reject.Lunar)] = "Хост запретил выбрасывать и передавать лунные предметы.",
            [R(Tokens.Reject.Void)] = "Хост запретил выбрасывать и передавать предметы Бездны.",
            [R(Tokens.Reject.Quest)] = "Хост запретил выбрасывать и передавать квестовые предметы.",
            [R(Tokens.Reject.NoCopies)] = "Ни одну из этих копий нельзя выбросить или передать.",
            [R(Tokens.Reject.SharedOnly)] = "Общие копии даёт аура, их нельзя передать.",
            [R(Tokens.Reject.NeedsBody)] = "Чтобы выбрасывать предметы, нужно быть живым.",
            [R(Tokens.Reject.DeadGiver)] = "Хост запретил передавать предметы, пока вы мертвы.",
            [R(Tokens.Reject.TargetDead)] = "Хост запретил передавать предметы мёртвым игрокам.",
            [R(Tokens.Reject.TargetSelf)] = "Этот предмет уже у него.",
            [R(Tokens.Reject.TargetEquipmentFull)] = "У игрока {0} уже есть снаряжение.",
            [R(Tokens.Reject.NothingThere)] = "Этого предмета уже нет.",
            [R(Tokens.Reject.TooFast)] = "Слишком быстро, попробуйте ещё раз.",
            [R(Tokens.Reject.Hidden)] = "Этот предмет нельзя выбросить или передать.",
            [R(Tokens.Reject.EquipmentDisabled)] = "Хост запретил выбрасывать и передавать снаряжение.",
            [R(Tokens.Reject.NoTarget)] = "Этого игрока нет в игре.",
            [R(Tokens.Reject.ConsumedNoDrop)] = "Использованные предметы нельзя выбросить, только передать игроку.",
            [R(Tokens.Reject.ConsumedDisabled)] = "Хост запретил передавать использованные предметы.",
            [R(Tokens.Reject.Hallowed)] = "Хост запретил выбрасывать и передавать освящённые предметы.",
            [R(Tokens.Reject.Hex)] = "Хост запретил выбрасывать и передавать проклятия (Hex).",
            [R(Tokens.Reject.Page)] = "Хост запретил выбрасывать и передавать страницы Н'тормата.",
            [R(Tokens.Reject.Meal)] = "Хост запретил выбрасывать и передавать блюда.",
            [R(Tokens.Reject.EliteAspect)] = "Хост запретил выбрасывать и передавать аспекты элит.",
        };
    }

    /// <summary>
    /// Permissions for dropping and giving. An instance comes from FromConfig or from Read on a
    /// message produced by Write, so Write and Read must keep the same layout.
    /// </summary>
    internal sealed class Rules
    {
        public bool allowDrop, allowGive, allowGiveToDead, allowGiveWhileDead, allowEquipment;
        public bool allowLunar, allowVoid, allowQuest, allowTemporary, allowEthereal;
        public bool allowGiveConsumed, allowHallowed, allowHex, allowPages, allowMeals, allowAspects;
        public TakeFromMode takeFrom;
        /// <summary>
        /// The 100 default holds only until FromConfig or Read sets the field.
        /// </summary>
        public int maxPerAction = 100;
        public readonly HashSet<ItemIndex> blockedItems = new HashSet<ItemIndex>();
        public readonly HashSet<EquipmentIndex> blockedEquipment = new HashSet<EquipmentIndex>();

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: hidden, then consumed, then
        /// untiered non-quest, then blacklist, then quest, then tier group. Consumed items return
        /// early and skip the quest and tier checks. A blacklisted lunar item therefore reports
        /// Blacklisted, not Lunar.
        /// </summary>
        public Tokens.Reject Decide(in ItemFacts item, bool drop)
        {
            if (item.hidden) return Tokens.Reject.Hidden;
            if (item.consumed)
            {
                if (drop) return Tokens.Reject.ConsumedNoDrop;
                if (!allowGiveConsumed) return Tokens.Reject.ConsumedDisabled;
                // A consumed item that may be given is still subject to the blacklist.
                return item.blocked ? Tokens.Reject.Blacklisted : Tokens.Reject.None;
            }
            // Untiered items are handled as hidden unless they count as quest items.
            if (item.tier == TierGroup.NoTier && !item.quest) return Tokens.Reject.Hidden;
            if (item.blocked) return Tokens.Reject.Blacklisted;
            if (item.quest && !allowQuest) return Tokens.Reject.Quest;
            switch (item.tier)
            {
                case TierGroup.Lunar: if (!allowLunar) return Tokens.Reject.Lunar; break;
                case TierGroup.Void: if (!allowVoid) return Tokens.Reject.Void; break;
                case TierGroup.Hallowed: if (!allowHallowed) return Tokens.Reject.Hallowed; break;
                case TierGroup.Hex: if (!allowHex) return Tokens.Reject.Hex; break;
                case TierGroup.Page: if (!allowPages) return Tokens.Reject.Page; break;
                case TierGroup.Meal: if (!allowMeals) return Tokens.Reject.Meal; break;
            }
            return Tokens.Reject.None;
        }

        /// <summary>
        /// The equipment switch is checked first, so with equipment disabled every equipment
        /// reports EquipmentDisabled, blacklisted or not.
        /// </summary>
        public Tokens.Reject DecideEquipment(bool blocked, bool lunar, bool eliteAspect)
        {
            if (!allowEquipment) return Tokens.Reject.EquipmentDisabled;
            if (blocked) return Tokens.Reject.Blacklisted;
            if (lunar && !allowLunar) return Tokens.Reject.Lunar;
            if (eliteAspect && !allowAspects) return Tokens.Reject.EliteAspect;
            return Tokens.Reject.None;
        }

        /// <summary>
        /// Copies the config values once; later config changes don't alter this instance.
        /// </summary>
        public static Rules FromConfig()
        {
            Rules r = new Rules
            {
                takeFrom = Settings.takeFrom.Value,
                allowDrop = Settings.allowDrop.Value,
                allowGive = Settings.allowGive.Value,
                allowGiveToDead = Settings.allowGiveToDead.Value,
                allowGiveWhileDead = Settings.allowGiveWhileDead.Value,
                maxPerAction = Settings.maxPerAction.Value,
                allowEquipment = Settings.allowEquipment.Value,
                allowLunar = Settings.allowLunar.Value,
                allowVoid = Settings.allowVoid.Value,
                allowQuest = Settings.allowQuest.Value,
                allowTemporary = Settings.allowTemporary.Value,
                allowEthereal = Settings.allowEthereal.Value,
                allowGiveConsumed = Settings.allowGiveConsumed.Value,
                allowHallowed = Settings.allowHallowed.Value,
                allowHex = Settings.allowHex.Value,
                allowPages = Settings.allowPages.Value,
                allowMeals = Settings.allowMeals.Value,
                allowAspects = Settings.allowAspects.Value,
            };
            foreach (ItemIndex item in Settings.BlockedItems) r.blockedItems.Add(item);
            foreach (EquipmentIndex equipment in Settings.BlockedEquipment) r.blockedEquipment.Add(equipment);
            return r;
        }

        /// <summary>
        /// Layout: the takeFrom byte, two flag bytes with bit 1 upward in field order, packed
        /// maxPerAction, then a packed count and indices for blocked items, then the same for
        /// blocked equipment.
        /// </summary>
        public void Write(NetworkWriter w)
        {
            w.Write((byte)takeFrom);
            byte b1 = 0;
            if (allowDrop) b1 |= 1;
            if (allowGive) b1 |= 2;
            if (allowGiveToDead) b1 |= 4;
            if (allowGiveWhileDead) b1 |= 8;
            if (allowEquipment) b1 |= 16;
            if (allowLunar) b1 |= 32;
            if (allowVoid) b1 |= 64;
            if (allowQuest) b1 |= 128;
            w.Write(b1);
            byte b2 = 0;
            if (allowTemporary) b2 |= 1;
            if (allowEthereal) b2 |= 2;
            if (allowGiveConsumed) b2 |= 4;
            if (allowHallowed) b2 |= 8;
            if (allowHex) b2 |= 16;
            if (allowPages) b2 |= 32;
            if (allowMeals) b2 |= 64;
            if (allowAspects) b2 |= 128;
            w.Write(b2);
            w.WritePackedUInt32((uint)maxPerAction);
            w.WritePackedUInt32((uint)blockedItems.Count);
            foreach (ItemIndex item in blockedItems) w.WritePackedUInt32((uint)item);
            w.WritePackedUInt32((uint)blockedEquipment.Count);
            foreach (EquipmentIndex equipment in blockedEquipment) w.WritePackedUInt32((uint)equipment);
        }

        public static Rules Read(NetworkReader r)
        {
            // Reads in exactly the order Write emits. Both flag bytes use all eight bits, so a new
            // flag needs another byte on both sides.
            Rules rules = new Rules { takeFrom = (TakeFromMode)r.ReadByte() };
            byte b1 = r.ReadByte();
            rules.allowDrop = (b1 & 1) != 0; rules.allowGive = (b1 & 2) != 0;
            rules.allowGiveToDead = (b1 & 4) != 0; rules.allowGiveWhileDead = (b1 & 8) != 0;
            rules.allowEquipment = (b1 & 16) != 0; rules.allowLunar = (b1 & 32) != 0;
            rules.allowVoid = (b1 & 64) != 0; rules.allowQuest = (b1 & 128) != 0;
            byte b2 = r.ReadByte();
            rules.allowTemporary = (b2 & 1) != 0; rules.allowEthereal = (b2 & 2) != 0;
            rules.allowGiveConsumed = (b2 & 4) != 0;
            rules.allowHallowed = (b2 & 8) != 0; rules.allowHex = (b2 & 16) != 0;
            rules.allowPages = (b2 & 32) != 0; rules.allowMeals = (b2 & 64) != 0;
            rules.allowAspects = (b2 & 128) != 0;
            rules.maxPerAction = (int)r.ReadPackedUInt32();
            uint count = r.ReadPackedUInt32();
            // The received indices rebuild the blocked sets; a repeated index is stored once in
            // the HashSet.
            for (uint i = 0; i < count; i++) rules.blockedItems.Add((ItemIndex)r.ReadPackedUInt32());
            count = r.ReadPackedUInt32();
            for (uint i = 0; i < count; i++) rules.blockedEquipment.Add((EquipmentIndex)r.ReadPackedUInt32());
            return rules;
        }

        /// <summary>
        /// Builds ItemFacts from the catalog entry and runs Decide. An index with no definition
        /// reports NothingThere.
        /// </summary>
        public Tokens.Reject CheckItem(ItemIndex item, bool drop)
        {
            ItemDef def = ItemCatalog.GetItemDef(item);
            if (!def) return Tokens.Reject.NothingThere;
            var facts = new ItemFacts
            {
                hidden = def.hidden,
                consumed = def.isConsumed,
                quest = def.ContainsTag(ItemTag.WorldUnique),
                blocked = blockedItems.Contains(item),
                tier = GroupOf(def.tier),
            };
            return Decide(in facts, drop);
        }

        /// <summary>
        /// Maps game tiers to the groups Decide checks. The four void tiers share one group, and
        /// every tier not listed falls into Other, which Decide allows.
        /// </summary>
        private static TierGroup GroupOf(ItemTier tier)
        {
            switch (tier)
            {
                case ItemTier.NoTier: return TierGroup.NoTier;
                case ItemTier.Lunar: return TierGroup.Lunar;
                case ItemTier.VoidTier1:
                case ItemTier.VoidTier2:
                case ItemTier.VoidTier3:
                case ItemTier.VoidBoss: return TierGroup.Void;
                case ItemTier.Hallowed: return TierGroup.Hallowed;
                case ItemTier.MeldObj: return TierGroup.Hex;
                case ItemTier.Lunar2: return TierGroup.Page;
                case ItemTier.FoodTier: return TierGroup.Meal;
                default: return TierGroup.Other;
            }
        }

        /// <summary>
        /// Checks equipment in three steps: an index with no definition reports NothingThere, and
        /// the blacklist is checked by index. An equipment counts as an elite aspect when its
        /// passive buff has an elite definition.
        /// </summary>
        public Tokens.Reject CheckEquipment(EquipmentIndex equipment)
        {
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(equipment);
            if (!def) return Tokens.Reject.NothingThere;
            return DecideEquipment(blockedEquipment.Contains(equipment), def.isLunar,
                def.passiveBuffDef && def.passiveBuffDef.eliteDef != null);
        }
    }
}
