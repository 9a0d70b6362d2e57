// Stand-in for the game's content (RoR2): item, equipment and pickup catalogs and the language tables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }

    public enum ItemTier
    {
        Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, Hallowed, MeldObj, Lunar2, FoodTier
    }

    public enum ItemTag { WorldUnique = 4 }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public string nameToken;
        public ItemTier tier;
        public bool hidden, isConsumed;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public bool ContainsTag(ItemTag tag) => Array.IndexOf(tags, tag) >= 0;
    }

    public class EliteDef : ScriptableObject { }
    public class BuffDef : ScriptableObject { public EliteDef eliteDef; }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken;
        public bool isLunar;
        public BuffDef passiveBuffDef;
    }

    public static class ItemCatalog
    {
        static ItemDef[] defs = Array.Empty<ItemDef>();
        public static int itemCount => defs.Length;
        public static IEnumerable<ItemDef> allItemDefs => defs;

        public static void SetItemDefs(ItemDef[] items)
        {
            defs = items;
            for (int i = 0; i < items.Length; i++) items[i].itemIndex = (ItemIndex)i;
        }

        public static bool IsIndexValid(ref ItemIndex index) => (uint)(int)index < (uint)defs.Length;
        public static ItemDef GetItemDef(ItemIndex index) => IsIndexValid(ref index) ? defs[(int)index] : null;
        public static ItemIndex FindItemIndex(string name) => defs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
    }

    public static class EquipmentCatalog
    {
        static EquipmentDef[] defs = Array.Empty<EquipmentDef>();
        public static int equipmentCount => defs.Length;
        public static IEnumerable<EquipmentIndex> allEquipment => defs.Select(d => d.equipmentIndex);

        public static void SetEquipmentDefs(EquipmentDef[] equipment)
        {
            defs = equipment;
            for (int i = 0; i < equipment.Length; i++) equipment[i].equipmentIndex = (EquipmentIndex)i;
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => (uint)(int)index < (uint)defs.Length ? defs[(int)index] : null;
        public static EquipmentIndex FindEquipmentIndex(string name) => defs.FirstOrDefault(d => d.name == name)?.equipmentIndex ?? EquipmentIndex.None;
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool isValid => PickupCatalog.GetPickupDef(this) != null;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object o) => o is PickupIndex p && p.value == value;
        public override int GetHashCode() => value;
    }

    // One copy on the ground or in flight: a rental, a temporary copy with its decay, or a permanent one.
    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public float decayValue;
        public bool isRental;
        public bool ignoreArtifactBasedPickupReplacements;
        public UniquePickup(PickupIndex pickupIndex) : this() { this.pickupIndex = pickupIndex; }
        public bool isTempItem => decayValue > 0f;
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName, nameToken;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public Color baseColor;
    }

    // Items first, then equipment, in catalog order.
    public static class PickupCatalog
    {
        static PickupDef[] defs = Array.Empty<PickupDef>();

        /// <summary>
        /// Only items and equipment get pickup entries in this stub, so every pickup index maps to
        /// one or the other. The game's pickup catalog also holds artifacts and other pickups, such
        /// as coins.
        /// </summary>
        internal static void Build()
        {
            var list = new List<PickupDef>();
            foreach (ItemDef item in ItemCatalog.allItemDefs)
                list.Add(new PickupDef { internalName = "ItemIndex." + item.name, nameToken = item.nameToken, itemIndex = item.itemIndex, baseColor = TierColor(item.tier) });
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
            {
                EquipmentDef e = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                list.Add(new PickupDef { internalName = "EquipmentIndex." + e.name, nameToken = e.nameToken, equipmentIndex = e.equipmentIndex,
                    baseColor = e.isLunar ? new Color(0.19f, 0.51f, 0.95f) : new Color(1f, 0.5f, 0f) });
            }
            for (int i = 0; i < list.Count; i++) list[i].pickupIndex = new PickupIndex(i);
            defs = list.ToArray();
        }

        /// <summary>
        /// These are fixed RGB values chosen by tier. The game takes a pickup's color from its
        /// color catalog through the item's tier definition.
        /// </summary>
        static Color TierColor(ItemTier tier) => tier switch
        {
            ItemTier.Tier2 => new Color(0.47f, 0.8f, 0.2f),
            ItemTier.Tier3 => new Color(0.89f, 0.2f, 0.2f),
            ItemTier.Lunar => new Color(0.19f, 0.51f, 0.95f),
            ItemTier.Boss => new Color(0.9f, 0.85f, 0.2f),
            ItemTier.VoidTier1 or ItemTier.VoidTier2 or ItemTier.VoidTier3 or ItemTier.VoidBoss => new Color(0.93f, 0.5f, 0.93f),
            _ => Color.white,
        };

        public static PickupDef GetPickupDef(PickupIndex index) => (uint)index.value < (uint)defs.Length ? defs[index.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex item) => defs.FirstOrDefault(d => d.itemIndex == item && item != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;
        public static PickupIndex FindPickupIndex(EquipmentIndex equipment) => defs.FirstOrDefault(d => d.equipmentIndex == equipment && equipment != EquipmentIndex.None)?.pickupIndex ?? PickupIndex.none;
    }

    public class Language
    {
        static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>(StringComparer.OrdinalIgnoreCase);
        // The game's own strings for each language, as shipped on disk.
        internal static readonly Dictionary<string, Dictionary<string, string>> gameStrings = new Dictionary<string, Dictionary<string, string>>();
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        Language(string name) { this.name = name; }

        public readonly string name;
        bool stringsLoaded;
        public static Language currentLanguage { get; private set; }
        public static string currentLanguageName => currentLanguage?.name ?? string.Empty;
        public static IEnumerable<Language> GetAllLanguages() => languages.Values;

        internal static void Add(string name, Dictionary<string, string> strings)
        {
            gameStrings[name] = strings;
            languages[name] = new Language(name);
        }

        /// <summary>
        /// This stub copies strings from the gameStrings table. The game reads each language's
        /// string files from its folder on disk.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings()
        {
            if (gameStrings.TryGetValue(name, out Dictionary<string, string> shipped))
                foreach (var pair in shipped) strings[pair.Key] = pair.Value;
            stringsLoaded = true;
        }

        // Loads the language on first use and makes it current.
        public static void SetCurrentLanguage(string name)
        {
            if (!languages.TryGetValue(name, out Language language)) return;
            if (!language.stringsLoaded) language.LoadStrings();
            currentLanguage = language;
        }

        public void SetStringByToken(string token, string value) => strings[token] = value;

        public static string GetString(string token) => GetString(token, currentLanguageName);

        // Falls back to English, then to the token itself.
        public static string GetString(string token, string language)
        {
            if (token == null) return string.Empty;
            if (languages.TryGetValue(language ?? string.Empty, out Language l) && l.strings.TryGetValue(token, out string text)) return text;
            if (languages.TryGetValue("en", out Language en) && en.strings.TryGetValue(token, out text)) return text;
            return token;
        }

        public static string GetStringFormatted(string token, params object[] args) => string.Format(GetString(token), args);
    }
}
