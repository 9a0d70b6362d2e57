/*
 * Entry point of the trading mod: it wires logging, settings, the exchange and the network layer,
 * then hooks game methods and UI prefabs. Trade slots are added to the item and equipment icon
 * prefabs once they load, and the click hooks let those slots take clicks before the game's own
 * handlers. Game lifecycle events keep the exchange in step with runs and stages: state is reset
 * when a run starts, pending work is flushed at stage ends and exits, and the exchange ticks only
 * on the host.
 */
using BepInEx;
using BepInEx.Configuration;
using Brateria.Shared;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using RoR2;
using RoR2.UI;
using Log = Brateria.Shared.Log;

namespace JustDropItems
{
    // Host-authoritative trading: drop your items and equipment into the world, or give them straight to
    // another player, with host-configurable rules.

    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.Brateria.JustDropItems";
        public const string NAME = "JustDropItems";
        public const string VERSION = "1.0.0";

        void Awake()
        {
            // Logging is set up first so that every step after it can report failures.
            Log.Init(Logger);
            Log.IsVerbose = () => Settings.Verbose;
            Settings.Init(Config);
            Exchange.Init();
            Net.Init();

            // Each hook names a static method by name on the given type.
            HookUtil.Add(GameMembers.Language_LoadStrings, typeof(Tokens), nameof(Tokens.OnLoadStrings));
            HookUtil.Add(GameMembers.GenericPickupController_AttemptGrant, typeof(Recycling), nameof(Recycling.OnAttemptGrant));
            HookUtil.Add(GameMembers.ItemIcon_ItemClicked, typeof(Plugin), nameof(OnItemClicked));
            HookUtil.Add(GameMembers.EquipmentIcon_ItemClicked, typeof(Plugin), nameof(OnEquipmentClicked));
            HookUtil.Add(GameMembers.Chat_CCSay, typeof(ChatCommands), nameof(ChatCommands.OnSay));

            // The trade component is added to the UI prefabs themselves, so every instance gets it.
            AddSlot("RoR2/Base/UI/ItemIcon.prefab",
                (GameObject go) => go.AddComponent<TradeSlot>());
            AddSlot("RoR2/Base/UI/ItemIconScoreboard_InGame.prefab",
                (GameObject go) => go.AddComponent<TradeSlot>());
            AddSlot("RoR2/Base/UI/ScoreboardStrip.prefab",
                (GameObject go) =>
                {
                    // Scoreboard strips hold equipment icons among their children; inactive ones
                    // are included so that hidden icons get a slot too.
                    foreach (EquipmentIcon icon in go.GetComponentsInChildren<EquipmentIcon>(true))
                        icon.gameObject.AddComponent<TradeSlot>().isEquipment = true;
                });
            AddSlot("RoR2/Base/UI/HUDSimple.prefab",
                (GameObject go) =>
                {
                    foreach (EquipmentIcon icon in go.GetComponentsInChildren<EquipmentIcon>(true))
                        icon.gameObject.AddComponent<TradeSlot>().isEquipment = true;
                });

            // The plugin's folder is passed to the options page registration.
            string folder = Path.GetDirectoryName(Info.Location);
            RooPage.TryRegister(() => RiskOfOptionsCompat.Register(folder));

            // Language strings, the blacklist and the pickup prefab are built after the game's
            // catalogs have loaded.
            RoR2Application.onLoad += () =>
            {
                Tokens.ApplyLoaded();
                Settings.RebuildBlacklist();
                Exchange.CreatePickupPrefab();
            };
            Run.onRunStartGlobal += (_) =>
            {
                Exchange.Reset();
                TradeSlot.ResetNotices();
            };
            Inventory.onInventoryChangedGlobal += Recycling.OnInventoryChanged;
            Stage.onServerStageComplete += (_) => Exchange.Flush();
            SceneExitController.onFinishExit += (_) => Exchange.Flush();
            // On run teardown pending work is flushed before the state is reset.
            Run.onRunDestroyGlobal += (_) => { Exchange.Flush(); Exchange.Reset(); };

            Log.Info(NAME + " " + VERSION + " ready.");
        }

        void Update()
        {
            // A gamepad error is logged once under its key and not rethrown, so it cannot break
            // the plugin's Update.
            try { Gamepad.Tick(); }
            catch (Exception ex) { Log.ErrorOnce("gamepad", "Gamepad: " + ex); }
        }

        void FixedUpdate()
        {
            // Exchange runs only where the host's server is active; clients never tick it.
            if (NetworkServer.active) Exchange.Tick();
        }

        #region UI prefabs

        static void AddSlot(string key, Action<GameObject> add)
        {
            try
            {
                // The load is asynchronous; the callback changes the prefab asset itself, so
                // instances created after it completes carry the new component.
                Addressables.LoadAssetAsync<GameObject>(key).Completed += (handle) =>
                {
                    if (handle.Result) add(handle.Result);
                    else Log.Warn("UI prefab " + key + " not found (game updated?).");
                };
            }
            catch (Exception ex) { Log.Error($"UI prefab {key}: {ex}"); }
        }

        // While the host's rules are known, a click the mod handles doesn't also reach the game's own handler.
        static void OnItemClicked(Action<ItemIcon> orig, ItemIcon self)
        {
            if (Claimed(self)) return;
            orig(self);
        }

        static void OnEquipmentClicked(Action<EquipmentIcon> orig, EquipmentIcon self)
        {
            if (Claimed(self)) return;
            orig(self);
        }

        static bool Claimed(Component icon)
        {
            TradeSlot slot = icon ? icon.GetComponent<TradeSlot>() : null;
            // Needs a trade slot and known host rules. The slot then claims the click if it
            // already handled one this frame, wants a left click, or has gamepad selection while
            // gamepad use is on and it wants the pad press.
            return slot && Net.HostRules != null &&
                   (slot.handledFrame == Time.frameCount || slot.WantsClick(PointerEventData.InputButton.Left) ||
                    (slot.padSelected && Settings.gamepadEnabled.Value && slot.WantsPad()));
        }
        #endregion
    }
}
