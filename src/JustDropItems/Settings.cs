/*
 * Binds the mod's configuration entries to a BepInEx config file in numbered sections. Some
 * sections hold each player's own controls, popup and gamepad settings; the others hold rules
 * where only the host's values matter. Init must run first. It binds the entries and listens for
 * changes: a change in the Permissions or Item rules section rebuilds the blacklist if the
 * blacklist line itself changed, then raises RulesChanged. RebuildBlacklist matches the
 * comma-separated blacklist against the item and equipment catalogs by normalized internal and
 * English names and fills the index sets that BlockedItems and BlockedEquipment expose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Brateria.Shared;
using RoR2;
using UnityEngine;

namespace JustDropItems
{
    // Configuration (BepInEx .cfg, F5 in-game).
    internal static class Settings
    {
        // 1. Controls (your own)
        internal static ConfigEntry<MouseButton> dropButton;
        /// <summary>
        /// Held reads only this shortcut's main key, so any modifier keys saved with it are
        /// ignored.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> dropAllKey;
        internal static ConfigEntry<KeyboardShortcut> fastStepKey;
        internal static ConfigEntry<KeyboardShortcut> percentStepKey;
        /// <summary>
        /// The three wheel step sizes are each limited to 1..50 by their AcceptableValueRange, so a
        /// step is never zero or negative.
        /// </summary>
        internal static ConfigEntry<int> wheelStep;
        internal static ConfigEntry<int> fastStep;
        internal static ConfigEntry<int> percentStep;
        internal static ConfigEntry<bool> invertWheel;
        internal static ConfigEntry<bool> resetOnLeave;
        internal static ConfigEntry<bool> dragToGive;
        internal static ConfigEntry<bool> dragOutToDrop;
        /// <summary>
        /// Pause length in seconds, limited to 0..1; 0 means no stop at a kind border.
        /// </summary>
        internal static ConfigEntry<float> boundaryPause;

        // 2. Popup (your own)
        internal static ConfigEntry<PopupSide> popupSide;
        internal static ConfigEntry<float> popupScale;
        internal static ConfigEntry<bool> showBreakdown;
        internal static ConfigEntry<KindOrder> barOrder;
        internal static ConfigEntry<float> popupOpacity;

        // 3. Animation (host's)
        internal static ConfigEntry<bool> animation;
        internal static ConfigEntry<bool> notify;
        internal static ConfigEntry<float> travelTime;

        // 4. Permissions (host's)
        internal static ConfigEntry<TakeFromMode> takeFrom;
        /// <summary>
        /// Changes to any entry in this section raise RulesChanged through the SettingChanged
        /// handler in Init.
        /// </summary>
        internal static ConfigEntry<bool> allowDrop, allowGive, allowGiveToDead, allowGiveWhileDead;
        /// <summary>
        /// Upper bound on items per drop or give, limited to 1..1000 by its range.
        /// </summary>
        internal static ConfigEntry<int> maxPerAction;

        // 5. Item rules (host's): item types and the blacklist
        internal static ConfigEntry<bool> allowEquipment, allowLunar, allowVoid, allowQuest, allowTemporary, allowEthereal, allowGiveConsumed;
        internal static ConfigEntry<bool> allowHallowed, allowHex, allowPages, allowMeals, allowAspects;
        internal static ConfigEntry<string> blacklist;
        /// <summary>
        /// Default text for the blacklist entry. Bind uses it only when the config file has no
        /// Blacklist line yet, so an existing file keeps its own list.
        /// </summary>
        internal const string DefaultBlacklist = "CaptainDefenseMatrix";

        // 6. Recycler (host's)
        internal static ConfigEntry<RecyclerMode> recycler;

        // 7. Chat (host's)
        internal static ConfigEntry<bool> chatCommands;
        internal static ConfigEntry<bool> announceDrops, announceGives;

        // 8. Debug (host's)
        internal static ConfigEntry<bool> verbose;

        // 9. Gamepad (your own, per user like the keyboard keys)
        internal static ConfigEntry<bool> gamepadEnabled;
        internal static ConfigEntry<bool> gamepadHints;
        /// <summary>
        /// Gamepad bindings are separate entries from the keyboard and mouse ones and are read as
        /// PadButton values rather than KeyboardShortcut.
        /// </summary>
        internal static ConfigEntry<PadButton> padDrop, padDropAll, padGive, padCancel, padLess, padMore, padFastStep, padPercentStep;

        // A blacklist or permission changed.
        internal static event Action RulesChanged;

        /// <summary>
        /// Binds the entries; fields stay null and reading any Value throws until this has run.
        /// Bind returns the value already saved in the file when there is one, and entries with an
        /// AcceptableValueRange are held to that range by BepInEx.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            // 1. Controls
            dropButton = cfg.Bind("1. Controls", "DropButton", MouseButton.Left,
                "Mouse button that drops the hovered item: one item, or the amount chosen with the wheel. Your own setting.");
            // Same default key as FastStepKey (LeftControl).
            dropAllKey = cfg.Bind("1. Controls", "DropAllKey", new KeyboardShortcut(KeyCode.LeftControl),
                "Hold with the drop button to drop the whole stack. Your own setting.");
            wheelStep = cfg.Bind("1. Controls", "WheelStep", 1,
                new ConfigDescription("Amount change per wheel step. Your own setting.", new AcceptableValueRange<int>(1, 50)));
            fastStepKey = cfg.Bind("1. Controls", "FastStepKey", new KeyboardShortcut(KeyCode.LeftControl),
                "Hold while turning the wheel for a bigger step. Your own setting.");
            fastStep = cfg.Bind("1. Controls", "FastStep", 5,
                new ConfigDescription("The bigger wheel step. Your own setting.", new AcceptableValueRange<int>(1, 50)));
            percentStepKey = cfg.Bind("1. Controls", "PercentStepKey", new KeyboardShortcut(KeyCode.LeftAlt),
                "Hold while turning the wheel to step by a share of the stack (or of MaxPerAction, if the stack is bigger). Your own setting.");
            // Percent of the stack per wheel step, 1..50; with the default 10 and a stack of 30,
            // one step is 3 items.
            percentStep = cfg.Bind("1. Controls", "PercentStep", 10,
                new ConfigDescription("That share in percent (at least 1 item). Your own setting.", new AcceptableValueRange<int>(1, 50)));
            invertWheel = cfg.Bind("1. Controls", "InvertWheel", false,
                "Turn the wheel the other way to increase the amount. Your own setting.");
            // Float range 0..1 seconds; the float literals matter, since an int default would bind
            // a different entry type.
            boundaryPause = cfg.Bind("1. Controls", "BoundaryPause", 0.2f,
                new ConfigDescription("Seconds the amount stops at the border between Permanent, Ethereal and Temporary copies, with any wheel step. Your own setting.",
                    new AcceptableValueRange<float>(0f, 1f)));
            resetOnLeave = cfg.Bind("1. Controls", "ResetAmountOnLeave", true,
                "The chosen amount resets when the cursor leaves the icon. Your own setting.");
            dragToGive = cfg.Bind("1. Controls", "DragToGive", true,
                "Drag an item onto a player in the scoreboard (Tab) to give it. Your own setting.");
            dragOutToDrop = cfg.Bind("1. Controls", "DragOutToDrop", true,
                "Drag an item to an empty place and release it to drop it. Releasing it on your own items cancels. Your own setting.");

            // 2. Popup
            popupSide = cfg.Bind("2. Popup", "PopupSide", PopupSide.Right,
                "Side of the icon where the amount window opens. If it doesn't fit, the next side clockwise is used. Your own setting.");
            popupScale = cfg.Bind("2. Popup", "PopupScale", 1f,
                new ConfigDescription("Size of the amount window. Your own setting.", new AcceptableValueRange<float>(0.5f, 2f)));
            showBreakdown = cfg.Bind("2. Popup", "ShowBreakdown", true,
                "Show how many Permanent, Ethereal and Temporary copies the amount takes. Your own setting.");
            // Order in which the kinds leave a stack; shared copies are outside this setting.
            barOrder = cfg.Bind("2. Popup", "BarOrder", KindOrder.PermanentEtherealTemporary,
                "Order of Permanent, Ethereal and Temporary copies on the amount bar. Copies leave the stack in this order (the first kind first). Shared copies are always last: they can't be moved. Your own setting.");
            popupOpacity = cfg.Bind("2. Popup", "PopupOpacity", 0.7f,
                new ConfigDescription("Opacity of the amount window's background (the panel of the game's item description): 1 is as in the game. Your own setting.", new AcceptableValueRange<float>(0.3f, 1f)));

            // 3. Animation
            animation = cfg.Bind("3. Animation", "FlyingItemAnimation", true,
                "A given item flies to the player as an icon. If off, it is given instantly. Only the host's setting matters.");
            travelTime = cfg.Bind("3. Animation", "AnimationDuration", 1f,
                new ConfigDescription("Flight time of the icon, in seconds. Only the host's setting matters.", new AcceptableValueRange<float>(0.1f, 5f)));
            notify = cfg.Bind("3. Animation", "PickupNotification", true,
                "The recipient sees the usual pickup popup and chat line. Only the host's setting matters.");

            // 4. Permissions
            takeFrom = cfg.Bind("4. Permissions", "WhoCanTakeFrom", TakeFromMode.OwnOnly,
                "Whose items a player can drop or give. OwnOnly: their own. HostAll: the host can also use anyone's. Everyone: anyone can use anyone's. Only the host's setting matters.");
            allowDrop = cfg.Bind("4. Permissions", "AllowDrop", true,
                "Players can drop items on the ground. Only the host's setting matters.");
            allowGive = cfg.Bind("4. Permissions", "AllowGive", true,
                "Players can give items to other players. Only the host's setting matters.");
            allowGiveToDead = cfg.Bind("4. Permissions", "AllowGiveToDead", true,
                "Items can be given to a dead player. Only the host's setting matters.");
            allowGiveWhileDead = cfg.Bind("4. Permissions", "AllowGiveWhileDead", true,
                "A dead player can give items (dropping always needs a living character). Only the host's setting matters.");
            // Limited to 1..1000; PercentStep uses this cap instead of the stack when the stack is
            // bigger.
            maxPerAction = cfg.Bind("4. Permissions", "MaxPerAction", 100,
                new ConfigDescription("Most items one drop or give can move. Only the host's setting matters.", new AcceptableValueRange<int>(1, 1000)));

            // 5. Item rules
            allowEquipment = cfg.Bind("5. Item rules", "AllowEquipment", true,
                "Equipment can be dropped and given. A player receives equipment only into an empty slot. Only the host's setting matters.");
            allowLunar = cfg.Bind("5. Item rules", "AllowLunar", false,
                "Lunar items and lunar equipment. Only the host's setting matters.");
            allowVoid = cfg.Bind("5. Item rules", "AllowVoid", false,
                "Void items. Only the host's setting matters.");
            allowQuest = cfg.Bind("5. Item rules", "AllowQuestItems", true,
                "Quest and key items. Only the host's setting matters.");
            allowHallowed = cfg.Bind("5. Item rules", "AllowHallowed", true,
                "Hallowed items. Only the host's setting matters.");
            allowHex = cfg.Bind("5. Item rules", "AllowHex", false,
                "Hexes. Off by default: a Hex could be pushed onto another player. Only the host's setting matters.");
            allowPages = cfg.Bind("5. Item rules", "AllowPages", true,
                "N'tormat Pages. Only the host's setting matters.");
            allowMeals = cfg.Bind("5. Item rules", "AllowMeals", true,
                "Meals (Wandering CHEF dishes). Only the host's setting matters.");
            allowAspects = cfg.Bind("5. Item rules", "AllowEliteAspects", true,
                "Elite aspects (elite equipment). Only the host's setting matters.");
            allowTemporary = cfg.Bind("5. Item rules", "AllowTemporary", true,
                "Temporary copies. They stay temporary and keep their decay. Only the host's setting matters.");
            allowEthereal = cfg.Bind("5. Item rules", "AllowEthereal", true,
                "Ethereal copies. They stay Ethereal and vanish at the end of the stage. Only the host's setting matters.");
            allowGiveConsumed = cfg.Bind("5. Item rules", "AllowGiveConsumed", true,
                "Used-up items (Empty Bottle, Delicate Watch (Broken) and the like) can be given. They can never be dropped. Only the host's setting matters.");
            // Comma-separated names, turned into index sets by RebuildBlacklist once the catalogs
            // exist.
            blacklist = cfg.Bind("5. Item rules", "Blacklist", DefaultBlacklist,
                "Items and equipment that can never be dropped or given: comma-separated names (English or internal). Only the host's setting matters.");

            // 6. Recycler
            recycler = cfg.Bind("6. Recycler", "RecyclerMode", RecyclerMode.OncePerItem,
                "OncePerItem: every item can be rerolled by the Recycler (or the Drifter) once; the mark stays on it when it is picked up, dropped or given. Never: dropped items can't be rerolled. Unlimited: as in the base game, with the endless reroll exploit. Only the host's setting matters.");

            // 7. Chat
            chatCommands = cfg.Bind("7. Chat", "ChatCommands", false,
                "Enable the /drop and /give chat commands. Only the host's setting matters.");
            announceDrops = cfg.Bind("7. Chat", "AnnounceDrops", true,
                "Chat line when someone drops items. Shown in each player's language, only to players with the mod. Only the host's setting matters.");
            announceGives = cfg.Bind("7. Chat", "AnnounceGives", true,
                "Chat line when someone gives items. Only the host's setting matters.");

            // 8. Debug
            verbose = cfg.Bind("8. Debug", "VerboseLogging", false, "Log every request, check and result.");

            // 9. Gamepad
            gamepadEnabled = cfg.Bind("9. Gamepad", "GamepadEnabled", true,
                "Gamepad controls: in the scoreboard (hold Back), move to an item with the D-pad and use the buttons below. Your own setting.");
            padDrop = cfg.Bind("9. Gamepad", "DropButton", PadButton.A,
                "Drops the chosen amount (or one). Confirms the player when giving. Your own setting.");
            padDropAll = cfg.Bind("9. Gamepad", "DropAllButton", PadButton.Y,
                "Drops the whole stack. Your own setting.");
            padGive = cfg.Bind("9. Gamepad", "GiveButton", PadButton.X,
                "Starts giving: choose the player with the amount buttons, confirm with the drop button. Your own setting.");
            padCancel = cfg.Bind("9. Gamepad", "CancelButton", PadButton.B,
                "Cancels giving. Your own setting.");
            padLess = cfg.Bind("9. Gamepad", "LessButton", PadButton.LB,
                "Lowers the amount (hold to repeat). Previous player when giving. Your own setting.");
            padMore = cfg.Bind("9. Gamepad", "MoreButton", PadButton.RB,
                "Raises the amount (hold to repeat). Next player when giving. Your own setting.");
            padFastStep = cfg.Bind("9. Gamepad", "FastStepButton", PadButton.LT,
                "Hold for the bigger step (FastStep). Your own setting.");
            padPercentStep = cfg.Bind("9. Gamepad", "PercentStepButton", PadButton.RT,
                "Hold to step by a share of the stack (PercentStep). Your own setting.");
            gamepadHints = cfg.Bind("9. Gamepad", "ShowButtonHints", true,
                "Show the buttons in the amount window. Your own setting.");

            // New blacklist line or changed permission re-resolves.
            cfg.SettingChanged += (_, e) =>
            {
                // Section names are compared as plain strings, so they must stay identical to the
                // ones passed to Bind above; renaming a section in only one place stops
                // RulesChanged for it.
                string section = e.ChangedSetting.Definition.Section;
                if (section != "4. Permissions" && section != "5. Item rules")
                    return;
                // Only the blacklist entry needs a rebuild; other rule changes in these sections
                // just raise the event.
                if (ReferenceEquals(e.ChangedSetting, blacklist))
                    RebuildBlacklist();
                // Raised after the rebuild, so handlers already see the new blocked sets; with no
                // subscribers nothing happens.
                RulesChanged?.Invoke();
            };
        }

        // Empty until the catalogs are built.
        static readonly HashSet<ItemIndex> blockedItems = new HashSet<ItemIndex>();
        /// <summary>
        /// Equipment indices named by the blacklist, kept apart from item indices since the two
        /// catalogs use separate index types.
        /// </summary>
        static readonly HashSet<EquipmentIndex> blockedEquipment = new HashSet<EquipmentIndex>();
        /// <summary>
        /// Recomputes both blocked sets from the current blacklist text. Must be called again after
        /// the catalogs load, because a call before then leaves both sets empty.
        /// </summary>
        internal static void RebuildBlacklist()
        {
            // Clearing first means names removed from the list become unblocked, and every early
            // return below leaves nothing blocked.
            blockedItems.Clear();
            blockedEquipment.Clear();
            // Returns before reading the blacklist, so no name is matched and no warning is logged
            // while the item catalog is empty.
            if (ItemCatalog.itemCount == 0)
                return;
            // Keys are normalized names; values keep the trimmed spelling for the warning. "
            // Captain Defense-Matrix " gives key "captaindefensematrix" and value "Captain
            // Defense-Matrix".
            var wanted = new Dictionary<string, string>(); // normalized -> original
            foreach (string raw in blacklist.Value.Split(','))
            {
                string key = Normalize(raw);
                // Blank tokens from ",," or a trailing comma normalize to empty and are skipped; a
                // name repeated in another spelling keeps its first spelling.
                if (key.Length == 0 || wanted.ContainsKey(key))
                    continue;
                wanted.Add(key, raw.Trim());
            }
            // A list of only commas or spaces ends here with nothing blocked.
            if (wanted.Count == 0)
                return;
            var found = new HashSet<string>();
            // Tests one definition by its internal name and by the English text of its name token,
            // marking each wanted key it hits in found. A key may hit several definitions, an item
            // and an equipment for example, and all of them get blocked.
            bool Match(string internalName, string token)
            {
                string i = Normalize(internalName);
                // Always looks up English, so a blacklist written with English names works the
                // same whatever language the game is set to.
                string e = Normalize(Language.GetString(token, "en"));
                bool hit = false;
                if (wanted.ContainsKey(i)) { found.Add(i); hit = true; }
                if (wanted.ContainsKey(e)) { found.Add(e); hit = true; }
                return hit;
            }
            // The bool test on def uses Unity's object check, skipping null or destroyed
            // definitions.
            foreach (ItemDef def in ItemCatalog.allItemDefs)
                if (def && Match(def.name, def.nameToken))
                    blockedItems.Add(def.itemIndex);
            // Equipment is listed by index, so each definition is fetched and checked before use.
            foreach (EquipmentIndex index in EquipmentCatalog.allEquipment)
            {
                var def = EquipmentCatalog.GetEquipmentDef(index);
                if (def && Match(def.name, def.nameToken))
                    blockedEquipment.Add(def.equipmentIndex);
            }
            // Warns once per rebuild for each listed name that matched nothing, quoting the user's
            // own spelling.
            foreach (var entry in wanted)
                if (!found.Contains(entry.Key))
                    Log.Warn("Blacklist: no item or equipment named '" + entry.Value + "'.");
        }

        // Letters and digits only, lower-cased: separators and punctuation don't matter.
        internal static string Normalize(string s)
        {
            // Null and empty both give an empty string, which RebuildBlacklist treats as a blank
            // token.
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            // Keeps letters and digits only: "Captain's Defense-Matrix" becomes
            // "captainsdefensematrix", so spaces, apostrophes and dashes in a blacklist line don't
            // affect matching.
            var letters = new List<char>(s.Length);
            foreach (char c in s)
                if (char.IsLetterOrDigit(c))
                    letters.Add(char.ToLowerInvariant(c));
            return new string(letters.ToArray());
        }

        /// <summary>
        /// Returns the live set, not a copy, so callers see the contents of the latest rebuild.
        /// </summary>
        internal static IEnumerable<ItemIndex> BlockedItems { get { return blockedItems; } }
        internal static IEnumerable<EquipmentIndex> BlockedEquipment { get { return blockedEquipment; } }

        /// <summary>
        /// Reads the entry on each call, so a change made in-game takes effect at once; requires
        /// Init to have run.
        /// </summary>
        internal static bool Verbose { get { return verbose.Value; } }

        /// <summary>
        /// Only the main key is checked: with a saved shortcut of Ctrl+D, holding D alone counts as
        /// held.
        /// </summary>
        internal static bool Held(ConfigEntry<KeyboardShortcut> key)
        {
            // Unbound: nothing held. Only the main key counts.
            if (key.Value.MainKey == KeyCode.None)
                return false;
            // Input.GetKey is true on every frame the key stays down, not just the frame it was
            // pressed.
            return Input.GetKey(key.Value.MainKey);
        }
    }
}
