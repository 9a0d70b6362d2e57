// The example host: plays the loader and the game on the stand-in (stubs/), then runs one action at a time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2;
using RoR2.Orbs;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Console = RoR2.Console;
using Object = UnityEngine.Object;

namespace JustDropItems.Example
{
    /// <summary>
    /// Drives the plugin and the game from text commands. The constructor builds the loader, the
    /// run, the players and the HUD. Each Act then runs one command followed by one Frame, and
    /// everything observable is written to the given writer. With client set, no player gets a
    /// connection to a client, so Frame prints nothing sent to remote players; only what the
    /// console sent to the host appears.
    /// </summary>
    public sealed class GameHost
    {
        /// <summary>
        /// Key of the local player in players: the HUD targets this player, and Spawn drops pickups
        /// at its feet.
        /// </summary>
        public const string LocalName = "Me";
        readonly TextWriter output;
        readonly bool client;
        /// <summary>
        /// Keys ignore case, so "me" and "Me" name the same player. Joining an existing name
        /// replaces the map entry, and the earlier master is left in the scene.
        /// </summary>
        readonly Dictionary<string, CharacterMaster> players = new Dictionary<string, CharacterMaster>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// For each remote connection, how many of its sent messages Frame has already printed, so
        /// that each message is printed once.
        /// </summary>
        readonly Dictionary<NetworkConnection, int> sentShown = new Dictionary<NetworkConnection, int>();
        readonly Rewired.Joystick joystick = new Rewired.Joystick();
        /// <summary>
        /// Buttons pressed by a tap. Frame releases them after its step, so a tap is down for
        /// exactly one frame.
        /// </summary>
        readonly List<string> padTaps = new List<string>();
        readonly LocalUser localUser;
        readonly NetworkClient localClient = new NetworkClient();
        /// <summary>
        /// hovered is the icon the pointer rests on; Click and Drag require it, and Side measures
        /// against it.
        /// </summary>
        GameObject run, scoreboard, hovered;
        HUD hud;
        /// <summary>
        /// How many Chat.log lines and console lines sent to the server Frame has already printed.
        /// </summary>
        int chatShown, serverShown;

        public BaseUnityPlugin Plugin { get; }

        public GameHost(TextWriter output, bool client = false)
        {
            this.output = output;
            this.client = client;
            // Both the plugin log and the game log go to the same writer. The "[Game]" prefix
            // tells the game's lines apart.
            BepInEx.Logging.Logger.MessageLogged += (level, line) => output.WriteLine(line);
            Application.logMessageReceived += (text, stack, type) => output.WriteLine("[Game] " + text);

            // The loader: the game's files are on disk, Risk of Options is present, and the plugin's object wakes.
            StandInGame.RegisterAssets();
            // The plugin list entry and the console are created before the plugin component, so
            // anything the plugin reads of them when it wakes already exists.
            Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo { Location = "RiskOfOptions.dll" };
            new GameObject("Console").AddComponent<Console>();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // Runs after the plugin is added, so it lists whatever options the plugin registered
            // on waking.
            PrintPage();

            // The game loads its content, then hosts a run (or joins a host that lacks the plugin).
            StandInGame.LoadContent();
            RoR2Application.InvokeOnLoad();
            // A client is not the server, which changes how the game and the plugin route actions.
            NetworkServer.active = !client;
            // The local player's connection (see Join) refers to this client, and that is how
            // Frame tells it apart from remote connections.
            RoR2.Networking.NetworkManagerSystem.StartClient(localClient);
            new GameObject("OrbManager").AddComponent<OrbManager>();
            new GameObject("Stage").AddComponent<Stage>();
            run = new GameObject("Run");
            run.AddComponent<Run>();
            localUser = new LocalUser
            {
                eventSystem = new GameObject("MPEventSystem").AddComponent<MPEventSystem>(),
                inputPlayer = new Rewired.Player()
            };
            // The pad that Pad and SetPad write to has to belong to the local user's input player
            // for its buttons to be read.
            localUser.inputPlayer.controllers.Joysticks.Add(joystick);
            LocalUserManager.readOnlyLocalUsersList.Add(localUser);
            // On a client, "Host" joins first and so gets x = 0, and "Me" lands at x = 5; on a
            // host, "Me" is at x = 0.
            if (client) Join("Host", remote: true);
            Join(LocalName, remote: false);

            scoreboard = new GameObject("Scoreboard", typeof(RectTransform), typeof(Canvas), typeof(ScoreboardController));
            var hudPrefab = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/UI/HUDSimple.prefab").WaitForCompletion();
            hud = Object.Instantiate(hudPrefab).GetComponent<HUD>();
            // Needs players[LocalName], so it must come after the local Join.
            hud.SetTarget(players[LocalName]);
            // One frame so that the objects created above run their first update before any
            // command.
            Frame();
        }

        /// <summary>
        /// Each option prints as its type name with "Option" removed, then section, key and stored
        /// value. For example, a CheckBoxOption prints as "CheckBox [section] key = true".
        /// </summary>
        void PrintPage()
        {
            output.WriteLine("Risk of Options page: " + ModSettingsManager.Description);
            foreach (var option in ModSettingsManager.Options)
                output.WriteLine($"  {option.GetType().Name.Replace("Option", "")} [{option.Entry.Definition.Section}] {option.Entry.Definition.Key} = {option.Entry.GetSerializedValue()}");
        }

        /// <summary>
        /// Creates a player master with a body placed 5 units further along x for each player
        /// already present, plus a NetworkUser linked to the master in both directions.
        /// </summary>
        CharacterMaster Join(string name, bool remote)
        {
            var go = new GameObject(name, typeof(NetworkIdentity), typeof(Inventory), typeof(CharacterMaster), typeof(PlayerCharacterMasterController));
            var master = go.GetComponent<CharacterMaster>();
            master.bodyPrefab = StandInGame.bodyPrefab;
            master.SpawnBody(new Vector3(players.Count * 5f, 0f, 0f));
            var user = new GameObject(name + "User").AddComponent<NetworkUser>();
            user.userName = name;
            user.master = master;
            user.isLocalPlayer = !remote;
            // On a client the host holds the connections; here only the host's own are made.
            if (!client) user.connectionToClient = new NetworkConnection(remote ? null : localClient);
            master.playerCharacterMasterController.networkUser = user;
            // The default console command is sent as this user.
            if (!remote) localUser.currentNetworkUser = user;
            players[name] = master;
            return master;
        }

        /// <summary>
        /// An ArgumentException here is caught by Act and printed as "! No player …".
        /// </summary>
        CharacterMaster Player(string name)
            => players.TryGetValue(name, out CharacterMaster m) ? m : throw new ArgumentException("No player " + name);

        NetworkUser User(string name) => Player(name).playerCharacterMasterController.networkUser;

        /// <summary>
        /// The `body &amp;&amp;` test uses Unity's object truth check, so a destroyed body counts
        /// as having no body.
        /// </summary>
        CharacterBody Body(string name) => Player(name).GetBody() is CharacterBody body && body ? body : throw new ArgumentException(name + " has no body");

        /// <summary>
        /// Matches the internal name or the English display name, ignoring case, and takes the
        /// first match in catalog order. The result is None when nothing matches, and each caller
        /// decides whether that is an error.
        /// </summary>
        static ItemIndex Item(string name)
        {
            ItemIndex index = ItemCatalog.allItemDefs.FirstOrDefault(d => d.name.Equals(name, StringComparison.OrdinalIgnoreCase)
                || Language.GetString(d.nameToken, "en").Equals(name, StringComparison.OrdinalIgnoreCase))?.itemIndex ?? ItemIndex.None;
            return index;
        }

        /// <summary>
        /// Matches internal names only, not display names as Item does.
        /// </summary>
        static EquipmentIndex Equipment(string name)
            => EquipmentCatalog.allEquipment.FirstOrDefault(e => EquipmentCatalog.GetEquipmentDef(e).name.Equals(name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Display name in the current language, so output changes after the language command.
        /// </summary>
        static string ItemName(ItemIndex item) => Language.GetString(ItemCatalog.GetItemDef(item)?.nameToken);
        static string EquipmentName(EquipmentIndex e) => e == EquipmentIndex.None ? "none" : Language.GetString(EquipmentCatalog.GetEquipmentDef(e).nameToken);

        // One action, then one frame.
        public void Act(string line)
        {
            // Lines that are blank or start with # are skipped entirely, with no echo and no
            // frame.
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            output.WriteLine("> " + line);
            List<string> w = Words(line);
            // Reading a missing word, such as w[1] of "kill", throws ArgumentOutOfRangeException.
            // That is an ArgumentException, so it is printed and the script goes on. Other
            // exception types propagate to the caller.
            try { Do(w, line); }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                output.WriteLine("! " + e.Message);
            }
            // frames steps its own count, so "frames 3" advances exactly three frames, not four.
            if (w[0].ToLowerInvariant() != "frames") Frame();
        }

        /// <summary>
        /// Splitting on quotes puts quoted text at the odd indexes, and that text is kept whole.
        /// For example, give Me "Bison Steak" 2 gives the words give, Me, Bison Steak, 2. An
        /// unclosed quote keeps the rest of the line as one word.
        /// </summary>
        static List<string> Words(string line)
        {
            var words = new List<string>();
            string[] parts = line.Split('"');
            for (int i = 0; i < parts.Length; i++)
                if (i % 2 == 1) words.Add(parts[i]);
                else words.AddRange(parts[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            return words;
        }

        /// <summary>
        /// Falls back when the word is missing or is not an integer, so "frames" and "frames x"
        /// both step once.
        /// </summary>
        static int Int(List<string> w, int i, int fallback) => w.Count > i && int.TryParse(w[i], out int v) ? v : fallback;

        void Do(List<string> w, string line)
        {
            // The first word picks the command, ignoring case. Any word not listed goes to the
            // game console as the local user.
            switch (w[0].ToLowerInvariant())
            {
                case "join": Join(w[1], remote: true); break;
                case "leave": Object.Destroy(User(w[1]).gameObject); break;
                case "give":
                    {
                        float count = 0f;
                        // The count is optional. If w[3] parses as a number, the kind is w[4];
                        // otherwise w[3] is the kind. So "give Me X temporary" gives 1 temporary
                        // copy, and "give Me X 0.5 temporary" gives 0.5. With no kind word, the
                        // kind is permanent.
                        bool counted = w.Count > 3 && float.TryParse(w[3], NumberStyles.Float, CultureInfo.InvariantCulture, out count);
                        int kind = counted ? 4 : 3;
                        Give(Player(w[1]), w[2], counted ? count : 1f, w.Count > kind ? w[kind] : "permanent");
                        break;
                    }
                case "equip":
                    {
                        // Slot and set default to 0 when missing.
                        var location = new EquipmentLocation { slot = (uint)Int(w, 3, 0), set = (uint)Int(w, 4, 0) };
                        // The word "none" empties the slot; any other name must match an
                        // equipment.
                        EquipmentIndex e = w[2].Equals("none", StringComparison.OrdinalIgnoreCase) ? EquipmentIndex.None : Equipment(w[2]);
                        if (e == EquipmentIndex.None && !w[2].Equals("none", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("No equipment " + w[2]);
                        Player(w[1]).inventory.SetEquipmentIndex(e, ref location);
                        break;
                    }
                case "kill": Player(w[1]).TrueKill(); break;
                // Only a player without a body is revived, at the spot where it died.
                case "revive": if (!Player(w[1]).GetBody()) Player(w[1]).SpawnBody(Player(w[1]).deathFootPosition); break;
                case "spawn": Spawn(w); break;
                // The number is the 1-based position that the ground command prints; it defaults
                // to the first pickup.
                case "pickup": Ground(Int(w, 2, 1)).AttemptGrant(Body(w[1])); break;
                case "recycle":
                    {
                        GenericPickupController pickup = Ground(Int(w, 1, 1));
                        // Read before Reroll so that a refusal can say whether the pickup had
                        // already been rerolled.
                        bool before = pickup.Recycled;
                        output.WriteLine(Recycler.Reroll(pickup) ? "Rerolled." : before ? "The recycler refuses: it was rerolled before." : "The recycler refuses: there is nothing of its tier to reroll it into.");
                        break;
                    }
                // The seat is a new object set as the body's vehicle; unseat destroys that object,
                // which ends the ride.
                case "seat": Body(w[1]).currentVehicle = new GameObject("Seat").AddComponent<VehicleSeat>(); break;
                case "unseat": if (Body(w[1]).currentVehicle) Object.Destroy(Body(w[1]).currentVehicle.gameObject); break;
                case "grant":
                    // What another plugin does when it hands items over outside the pickup path.
                    for (int i = Int(w, 3, 1); i > 0; i--)
                    {
                        Give(Player(w[1]), w[2], 1f, "permanent");
                        Api.ItemGranted(Player(w[1]), Item(w[2]), w.Contains("recycled"), w.Contains("printed"));
                    }
                    break;
                case "frames": for (int i = Int(w, 1, 1); i > 0; i--) Frame(); break;
                case "stage": new GameObject("SceneExit").AddComponent<SceneExitController>().Begin(); break;
                case "end":
                    // The old run is destroyed and a new one made, so a plugin sees a run end and
                    // another begin.
                    Object.Destroy(run);
                    run = new GameObject("Run");
                    run.AddComponent<Run>();
                    break;
                case "set":
                    {
                        // Section and key must match exactly, and names with spaces need quotes.
                        // The value text is parsed by the setting's type. The printed value is the
                        // stored one, so a number above a range's maximum prints as that maximum.
                        var entry = Plugin.Config[w[1], w[2]] ?? throw new ArgumentException($"No setting [{w[1]}] {w[2]}");
                        entry.SetSerializedValue(w[3]);
                        output.WriteLine($"[{w[1]}] {w[2]} = {entry.GetSerializedValue()}");
                        break;
                    }
                case "language": Language.SetCurrentLanguage(w[1]); break;
                case "hover": Hover(Icon(w[1], w[2])); break;
                case "unhover": Hover(null); break;
                case "wheel":
                    // One notch a frame, as a turning wheel gives them.
                    for (int n = Int(w, 1, 1), i = Math.Abs(n); i > 0; i--)
                    {
                        Input.mouseScrollDelta = new Vector2(0f, Math.Sign(n));
                        if (i > 1) Frame();
                    }
                    break;
                // The key stays held until a later "key <name> up". An unknown key name makes
                // Enum.Parse throw an ArgumentException, which is printed.
                case "key": Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true), w.Count < 3 || w[2] != "up"); break;
                case "click": Click(w.Count > 1 ? (PointerEventData.InputButton)Enum.Parse(typeof(PointerEventData.InputButton), w[1], true) : PointerEventData.InputButton.Left); break;
                case "drag": Drag(w[1]); break;
                case "select":
                    // Selecting marks input as coming from the gamepad before the selection
                    // changes. "select none" clears the selection and needs only one word after
                    // the command.
                    localUser.eventSystem.currentInputSource = MPEventSystem.InputSource.Gamepad;
                    localUser.eventSystem.SetSelectedGameObject(w[1] == "none" ? null : Icon(w[1], w[2]));
                    break;
                case "pad": Pad(w[1], w.Count > 2 ? w[2] : null); break;
                case "inv": Inventory(w[1]); break;
                case "ground":
                    for (int i = 0; i < GenericPickupController.instances.Count; i++) output.WriteLine($"{i + 1}. {Describe(GenericPickupController.instances[i])}");
                    if (GenericPickupController.instances.Count == 0) output.WriteLine("Nothing on the ground.");
                    break;
                case "ui": Ui(); break;
                // The command is everything after the player name. The search starts at index 2 to
                // pass the word "as": for "as Bob say hi", the name is found at 3, 3 + 3 = 6,
                // which leaves "say hi".
                case "as": Console.instance.SubmitCmd(User(w[1]), line.Substring(line.IndexOf(w[1], 2, StringComparison.Ordinal) + w[1].Length).Trim()); break;
                default: Console.instance.SubmitCmd(localUser.currentNetworkUser, line); break;
            }
        }

        // Temporary copies may be given as a part of one (0.5); the other kinds count whole copies.
        void Give(CharacterMaster to, string name, float amount, string kind)
        {
            ItemIndex item = Item(name);
            if (item == ItemIndex.None) throw new ArgumentException("No item " + name);
            // Whole-copy kinds truncate the amount: 2.7 gives 2 copies, and 0.5 gives none.
            int count = (int)amount;
            switch (kind.ToLowerInvariant())
            {
                case "ethereal": to.inventory.GiveItemRented(item, count); break;
                case "temporary": to.inventory.GiveItemTemp(item, amount); break;
                case "shared": to.inventory.GiveItemChanneled(item, count); break;
                // Any kind word not listed gives permanent copies.
                default: to.inventory.GiveItemPermanent(item, count); break;
            }
        }

        void Spawn(List<string> w)
        {
            // An item name is tried first, so a name that is both an item and an equipment spawns
            // the item.
            PickupIndex index = Item(w[1]) is var item && item != ItemIndex.None ? PickupCatalog.FindPickupIndex(item) : PickupCatalog.FindPickupIndex(Equipment(w[1]));
            if (index == PickupIndex.none) throw new ArgumentException("No item or equipment " + w[1]);
            CharacterBody body = Player(LocalName).GetBody();
            GenericPickupController.CreatePickup(new GenericPickupController.CreatePickupInfo
            {
                position = body ? body.footPosition : Vector3.zero,
                pickup = new UniquePickup(index),
                recycled = w.Contains("recycled"),
                duplicated = w.Contains("printed")
            });
        }

        /// <summary>
        /// Numbers are 1-based, so 1 is instances[0]. The order is the instances list order, the
        /// same one "ground" prints.
        /// </summary>
        static GenericPickupController Ground(int number)
            => number >= 1 && number <= GenericPickupController.instances.Count ? GenericPickupController.instances[number - 1] : throw new ArgumentException("No pickup " + number);

        static string Describe(GenericPickupController p)
        {
            PickupDef def = PickupCatalog.GetPickupDef(p.pickup.pickupIndex);
            string name = def.itemIndex != ItemIndex.None ? ItemName(def.itemIndex) : EquipmentName(def.equipmentIndex);
            // Ethereal is checked first, so a rental pickup never shows its temporary value. The
            // decay value prints with at most two decimals, for example "(temporary 0.5)".
            string kind = p.pickup.isRental ? " (ethereal)" : p.pickup.isTempItem ? $" (temporary {p.pickup.decayValue.ToString("0.##", CultureInfo.InvariantCulture)})" : "";
            return name + kind + (p.Recycled ? " [recycled]" : "") + (p.Duplicated ? " [printed]" : "") + " at " + p.transform.position;
        }

        void Inventory(string name)
        {
            Inventory inv = Player(name).inventory;
            // "(dead)" means the master has no body, and "(left)" means its player controller is
            // no longer connected.
            output.WriteLine($"{name} (net id {Player(name).networkIdentity.netId.Value})" + (Player(name).GetBody() ? "" : " (dead)") + (Player(name).playerCharacterMasterController.isConnected ? "" : " (left)") + ":");
            foreach (ItemIndex item in inv.itemAcquisitionOrder)
            {
                var parts = new List<string>();
                if (inv.GetItemCountPermanent(item) > 0) parts.Add("permanent " + inv.GetItemCountPermanent(item));
                if (inv.GetItemCountRented(item) > 0) parts.Add("ethereal " + inv.GetItemCountRented(item));
                if (inv.GetItemCountTemp(item) > 0) parts.Add($"temporary {inv.GetItemCountTemp(item)} ({inv.GetTempItemRawValue(item).ToString("0.##", CultureInfo.InvariantCulture)})");
                if (inv.GetItemCountChanneled(item) > 0) parts.Add("shared " + inv.GetItemCountChanneled(item));
                // Items appear in the order they were acquired. The total is the effective count,
                // followed by only the kinds that hold copies, for example "x3: permanent 2,
                // shared 1".
                output.WriteLine($"  {ItemName(item)} x{inv.GetItemCountEffective(item)}: {string.Join(", ", parts)}");
            }
            // Every slot is printed for every set, so an inventory with 2 slots and 2 sets prints
            // four lines.
            for (uint slot = 0; slot < inv.equipmentSlotCount; slot++)
                for (uint set = 0; set < inv.equipmentSetCount; set++)
                {
                    var l = new EquipmentLocation { slot = slot, set = set };
                    output.WriteLine($"  equipment slot {slot} set {set}: {EquipmentName(inv.GetEquipmentIndex(ref l))}");
                }
        }

        ScoreboardStrip Strip(string owner)
            => scoreboard.GetComponentsInChildren<ScoreboardStrip>().FirstOrDefault(s => s.master == Player(owner)) ?? throw new ArgumentException("No strip for " + owner);

        // An icon on the player's scoreboard strip, or on the local player's HUD ("hud"): an item, or the current or alternate equipment.
        GameObject Icon(string owner, string what)
        {
            bool onHud = owner.Equals("hud", StringComparison.OrdinalIgnoreCase);
            EquipmentIcon[] equipment = onHud ? hud.equipmentIcons : Strip(owner).equipmentIcons;
            // Index 0 is the current equipment icon and index 1 the alternate.
            if (what.Equals("equipment", StringComparison.OrdinalIgnoreCase)) return equipment[0].gameObject;
            if (what.Equals("alternate", StringComparison.OrdinalIgnoreCase)) return equipment[1].gameObject;
            ItemIndex item = Item(what);
            return (onHud ? hud.itemInventoryDisplay : Strip(owner).itemInventoryDisplay).GetComponentsInChildren<ItemIcon>().FirstOrDefault(i => i.itemIndex == item)?.gameObject
                ?? throw new ArgumentException($"{owner} has no {what} icon");
        }

        /// <summary>
        /// Unity lists GetWorldCorners as bottom-left, top-left, top-right, bottom-right, so
        /// corners 0 and 2 average to the centre. With no object, the position is fixed and the
        /// raycast hits nothing, which is what a drag "out" uses.
        /// </summary>
        static PointerEventData Pointer(GameObject over, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            Vector3[] corners = new Vector3[4];
            if (over) ((RectTransform)over.transform).GetWorldCorners(corners);
            return new PointerEventData
            {
                button = button,
                position = over ? (Vector2)((corners[0] + corners[2]) * 0.5f) : new Vector2(960f, 100f),
                pointerCurrentRaycast = new RaycastResult { gameObject = over }
            };
        }

        void Hover(GameObject icon)
        {
            // The old icon gets its exit before the new one gets its enter, and hovering null only
            // sends the exit.
            if (hovered) ExecuteEvents.Execute(hovered, Pointer(hovered), ExecuteEvents.pointerExitHandler);
            hovered = icon;
            if (icon) ExecuteEvents.Execute(icon, Pointer(icon), ExecuteEvents.pointerEnterHandler);
        }

        // The plugin's handlers first, then the game's own click on the icon, as the button does.
        void Click(PointerEventData.InputButton button)
        {
            if (!hovered) throw new ArgumentException("Nothing hovered");
            ExecuteEvents.Execute(hovered, Pointer(hovered, button), ExecuteEvents.pointerClickHandler);
            // Right and middle clicks reach only the pointer handlers; a left click also runs the
            // icon's own ItemClicked.
            if (button != PointerEventData.InputButton.Left) return;
            if (hovered.GetComponent<ItemIcon>() is ItemIcon item && item) item.ItemClicked();
            else if (hovered.GetComponent<EquipmentIcon>() is EquipmentIcon equipment && equipment) equipment.ItemClicked();
        }

        void Drag(string onto)
        {
            if (!hovered) throw new ArgumentException("Nothing hovered");
            // "own" is the item bar beside the hovered icon: its scoreboard strip's, or the HUD's.
            ScoreboardStrip own = hovered.GetComponentInParent<ScoreboardStrip>();
            // `&&` binds tighter than `||`, so the HUD is used for "hud", or for "own" when the
            // hovered icon is not on a strip. "out" aims at no object, and any other word is a
            // player's strip.
            GameObject target = onto == "out" ? null
                : onto == "hud" || onto == "own" && !own ? hud.itemInventoryDisplay.gameObject
                : (onto == "own" ? own : Strip(onto)).itemInventoryDisplay.gameObject;
            GameObject source = hovered;
            // The drag begins over the source icon and moves and ends over the target, as the
            // mouse would.
            ExecuteEvents.Execute(source, Pointer(source), ExecuteEvents.beginDragHandler);
            ExecuteEvents.Execute(source, Pointer(target), ExecuteEvents.dragHandler);
            ExecuteEvents.Execute(source, Pointer(target), ExecuteEvents.endDragHandler);
            // Ending the hover afterwards means a later click or drag needs a new hover.
            Hover(null);
        }

        // A button taps (down for one frame) unless "down" or "up" holds or lets go of it.
        void Pad(string button, string state)
        {
            // The gamepad is set as input source and last active controller so the event system
            // reads the press as pad input.
            localUser.eventSystem.currentInputSource = MPEventSystem.InputSource.Gamepad;
            localUser.inputPlayer.controllers.lastActive = joystick;
            // Any state other than "up", including "down", presses the button. Only a missing
            // state counts as a tap.
            SetPad(button, state != "up");
            if (state == null) padTaps.Add(button);
        }

        void SetPad(string button, bool down)
        {
            Rewired.GamepadTemplate t = joystick.template;
            // Names ignore case. An unknown name throws before Pad records a tap, so nothing is
            // left to release.
            switch (button.ToUpperInvariant())
            {
                case "A": ((Rewired.TemplateButton)t.a).value = down; break;
                case "B": ((Rewired.TemplateButton)t.b).value = down; break;
                case "X": ((Rewired.TemplateButton)t.x).value = down; break;
                case "Y": ((Rewired.TemplateButton)t.y).value = down; break;
                case "LB": ((Rewired.TemplateButton)t.leftShoulder1).value = down; break;
                case "RB": ((Rewired.TemplateButton)t.rightShoulder1).value = down; break;
                // The triggers are axes, so pressed is 1 and released is 0.
                case "LT": ((Rewired.TemplateAxis)t.leftShoulder2).value = down ? 1f : 0f; break;
                case "RT": ((Rewired.TemplateAxis)t.rightShoulder2).value = down ? 1f : 0f; break;
                case "LEFTSTICK": ((Rewired.TemplateButton)t.leftStick.press).value = down; break;
                case "RIGHTSTICK": ((Rewired.TemplateButton)t.rightStick.press).value = down; break;
                default: throw new ArgumentException("No pad button " + button);
            }
        }

        // The popup as the screen shows it: where it stands, its texts and the widths of its bar parts.
        void Ui()
        {
            // The popup is found by its object name; while none exists, only "No popup." is
            // printed.
            GameObject root = GameObject.Find("JustDropItemsAmount");
            if (!root) { output.WriteLine("No popup."); return; }
            var corners = new Vector3[4];
            ((RectTransform)root.transform).GetWorldCorners(corners);
            var panel = root.GetComponentsInChildren<CanvasGroup>().FirstOrDefault(g => g.gameObject != root);
            var background = root.GetComponentsInChildren<Image>().FirstOrDefault(i => i.name == "Background");
            // Opacity is read from the first CanvasGroup below the root, else from the alpha of
            // the Background image, else it is 1.
            float opacity = panel ? panel.alpha : background ? background.color.a : 1f;
            output.WriteLine($"popup {Side(corners)} at {corners[0]}..{corners[2]}, scale {root.transform.localScale.x.ToString("0.##", CultureInfo.InvariantCulture)}, opacity {opacity.ToString("0.##", CultureInfo.InvariantCulture)}");
            foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>())
                output.WriteLine("  text: " + TMP_Text.Visible(text.text).Replace("\n", " | "));
            string[] kinds = { "permanent", "ethereal", "temporary", "shared" };
            var parts = new List<string>();
            foreach (Image image in root.GetComponentsInChildren<Image>())
            {
                // Only images that are shown count as bar parts. The Forbidden crosses below are
                // listed whether shown or not.
                if (!image.enabled) continue;
                string n = image.name;
                float width = image.rectTransform.sizeDelta.x;
                // The digit after the prefix selects the kind: for "Kind2", n[4] is '2', so
                // kinds[2] gives "temporary". Widths are rounded to whole units.
                if (n.StartsWith("Kind")) parts.Add($"{kinds[n[4] - '0']} {width:0}");
                else if (n.StartsWith("Chosen")) parts.Add($"chosen {kinds[n[6] - '0']} {width:0}");
                else if (n.StartsWith("Border")) parts.Add($"border at {image.rectTransform.anchoredPosition.x + 1f:0}");
            }
            foreach (RectTransform cross in root.GetComponentsInChildren<RectTransform>().Where(r => r.name.StartsWith("Forbidden")))
                parts.Add($"crossed {kinds[cross.name[9] - '0']} {cross.sizeDelta.x:0}");
            if (parts.Count > 0) output.WriteLine("  bar: " + string.Join(", ", parts));
        }

        string Side(Vector3[] popup)
        {
            var icon = new Vector3[4];
            // The popup is measured against the hovered icon, or else against the gamepad
            // selection.
            GameObject anchor = hovered ? hovered : localUser.eventSystem.currentSelectedGameObject;
            if (!anchor) return "shown";
            ((RectTransform)anchor.transform).GetWorldCorners(icon);
            // Checks run in order: right, left, below, above. For example, a popup whose left edge
            // is at 110 beside an icon whose right edge is at 100 is "right of the icon". Any
            // overlap prints "over the icon".
            return popup[0].x >= icon[2].x ? "right of the icon" : popup[2].x <= icon[0].x ? "left of the icon"
                : popup[2].y <= icon[0].y ? "below the icon" : popup[0].y >= icon[2].y ? "above the icon" : "over the icon";
        }

        // One frame; then what it printed: the chat, what went to remote players and what a client sent its host.
        public void Frame()
        {
            Engine.Step();
            // Reset after the step so that a wheel notch counts in one frame only.
            Input.mouseScrollDelta = Vector2.zero;
            foreach (string tap in padTaps) SetPad(tap, false);
            padTaps.Clear();
            // Starting from chatShown prints only lines added since the last frame.
            for (; chatShown < Chat.log.Count; chatShown++) output.WriteLine("chat: " + TMP_Text.Visible(Chat.log[chatShown]));
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                NetworkConnection conn = user.connectionToClient;
                // Skips players with no connection and the local player, whose connection has a
                // local client.
                if (conn == null || conn.localClient != null) continue;
                sentShown.TryGetValue(conn, out int shown);
                for (; shown < conn.sent.Count; shown++)
                {
                    var (type, bytes) = conn.sent[shown];
                    // Chat messages are decoded to their text. Any other message type prints as
                    // hex bytes separated by spaces, for example "01 0A".
                    output.WriteLine(type == Chat.MsgType
                        ? $"-> {user.userName} chat: {TMP_Text.Visible(new NetworkReader(bytes).ReadString())}"
                        : $"-> {user.userName} message {type}: {BitConverter.ToString(bytes).Replace("-", " ")}");
                }
                sentShown[conn] = shown;
            }
            for (; serverShown < Console.instance.sentToServer.Count; serverShown++) output.WriteLine("-> host: " + Console.instance.sentToServer[serverShown]);
        }
    }
}
