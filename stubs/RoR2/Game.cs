// Stand-in for the game's application, run and stage events, console and chat, ground pickups, orbs and effects
// (RoR2, RoR2.Networking, RoR2.Orbs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class RoR2Application
    {
        public static event Action onLoad;
        public static void InvokeOnLoad() => onLoad?.Invoke();
    }

    public class Run : MonoBehaviour
    {
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;

        /// <summary>
        /// The game raises these events from Run's Start and OnDestroy. Here they hang on OnEnable
        /// and OnDisable, so deactivating and reactivating the object raises them again.
        /// </summary>
        void OnEnable() => onRunStartGlobal?.Invoke(this);
        void OnDisable() => onRunDestroyGlobal?.Invoke(this);
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onServerStageComplete;

        void OnEnable() => instance = this;

        public void CompleteServer() => onServerStageComplete?.Invoke(this);
    }

    // The teleporter's exit: the stage completes, the exit finishes, the old stage goes and the next one stands.
    public class SceneExitController : MonoBehaviour
    {
        public static event Action<SceneExitController> onFinishExit;

        /// <summary>
        /// Everything happens at once in this stub: the stage completes, the exit finishes and a
        /// new Stage object appears. The game's exit runs through timed states and then loads the
        /// next scene.
        /// </summary>
        public void Begin()
        {
            Stage old = Stage.instance;
            if (old) old.CompleteServer();
            onFinishExit?.Invoke(this);
            if (old) Destroy(old.gameObject);
            new GameObject("Stage").AddComponent<Stage>();
        }
    }

    public static class Util
    {
        public static uint IntToUintPlusOne(int value) => (uint)(value + 1);

        public static string EscapeRichTextForTextMeshPro(string text)
            => "<noparse>" + (text ?? string.Empty).Replace("<noparse>", string.Empty).Replace("</noparse>", string.Empty) + "</noparse>";
    }

    public static class LegacyResourcesAPI
    {
        public static readonly Dictionary<string, UnityEngine.Object> resources = new Dictionary<string, UnityEngine.Object>();
        public static T Load<T>(string path) where T : UnityEngine.Object => resources.TryGetValue(path, out var o) ? o as T : null;
    }

    public class EffectData
    {
        public Vector3 origin;
        public float genericFloat;
        public uint genericUInt;
        public GameObject networkedObject;
        public HurtBox hurtBox;
        public void SetNetworkedObjectReference(GameObject go) => networkedObject = go;
        public void SetHurtBoxReference(HurtBox box) => hurtBox = box;
    }

    public static class EffectManager
    {
        // Effects are drawn by the renderer, which is not rebuilt.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) { }
    }

    [Flags]
    public enum ConVarFlags { None = 0, ExecuteOnServer = 1 }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public string commandName;
    }

    public class Console : MonoBehaviour
    {
        public delegate void ConCommandDelegate(ConCommandArgs args);

        class ConCommand
        {
            public ConVarFlags flags;
            public ConCommandDelegate action;
            public string helpText;
        }

        public static Console instance { get; private set; }
        readonly Dictionary<string, ConCommand> concommandCatalog = new Dictionary<string, ConCommand>();
        // Lines a client sent on to its host, which is not in this process.
        public readonly List<string> sentToServer = new List<string>();

        void Awake()
        {
            instance = this;
            var say = typeof(Chat).GetMethod("CCSay", BindingFlags.Static | BindingFlags.NonPublic);
            concommandCatalog["say"] = new ConCommand
            {
                flags = ConVarFlags.ExecuteOnServer,
                action = (ConCommandDelegate)Delegate.CreateDelegate(typeof(ConCommandDelegate), say),
                helpText = "Sends a chat message."
            };
        }

        // Words split on spaces; a quoted part stays one word.
        static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted) { if (any) words.Add(word.ToString()); word.Clear(); any = false; }
                else { word.Append(c); any = true; }
            }
            if (any) words.Add(word.ToString());
            return words;
        }

        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            List<string> words = Split(cmd ?? string.Empty);
            if (words.Count == 0) return;
            string name = words[0].ToLowerInvariant();
            if (!concommandCatalog.TryGetValue(name, out ConCommand command))
            {
                Debug.Log($"Command \"{name}\" not found.");
                return;
            }
            if ((command.flags & ConVarFlags.ExecuteOnServer) != 0 && !NetworkServer.active)
            {
                sentToServer.Add(cmd);
                return;
            }
            command.action(new ConCommandArgs { sender = sender, commandName = name, userArgs = words.Skip(1).ToList() });
        }
    }

    public static class Chat
    {
        public const short MsgType = 59;
        public static readonly List<string> log = new List<string>();

        public abstract class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;

            public override string ConstructChatString()
            {
                string text = Language.GetString(baseToken);
                return paramTokens != null && paramTokens.Length > 0 ? string.Format(text, paramTokens) : text;
            }
        }

        public class UserChatMessage : ChatMessageBase
        {
            public NetworkUser sender;
            public string text;
            public override string ConstructChatString()
                => $"<color=#e5eefc>{Util.EscapeRichTextForTextMeshPro(sender ? sender.userName : "?")}: {Util.EscapeRichTextForTextMeshPro(text)}</color>";
        }

        // What travels to a remote player: the finished chat line.
        public sealed class ChatLine : MessageBase
        {
            public string text;
            public override void Serialize(NetworkWriter writer) => writer.Write(text);
            public override void Deserialize(NetworkReader reader) => text = reader.ReadString();
        }

        public static void AddMessage(string message) => log.Add(message);

        // The host shows the line itself and sends it to every remote player.
        public static void SendBroadcastChat(ChatMessageBase message)
        {
            // This stub sends the finished text, so remote players see the host's language. The
            // game serializes the message object and each client builds its own text.
            string text = message.ConstructChatString();
            AddMessage(text);
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
                if (user.connectionToClient != null && user.connectionToClient.localClient == null)
                    user.connectionToClient.Send(MsgType, new ChatLine { text = text });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void CCSay(ConCommandArgs args)
        {
            if (args.sender && args.userArgs.Count > 0)
                SendBroadcastChat(new UserChatMessage { sender = args.sender, text = args.userArgs[0] });
        }
    }

    public class GenericPickupController : MonoBehaviour
    {
        public struct CreatePickupInfo
        {
            public Vector3 position;
            public Quaternion rotation;
            public UniquePickup pickup;
            public GameObject prefabOverride;
            public bool recycled, duplicated;
        }

        static readonly List<GenericPickupController> list = new List<GenericPickupController>();
        public static IReadOnlyList<GenericPickupController> instances => list;

        public UniquePickup pickup;
        bool consumed;
        public bool Recycled { get; private set; }
        public bool Duplicated { get; private set; }
        public bool NetworkRecycled { get => Recycled; set => Recycled = value; }
        public bool NetworkDuplicated { get => Duplicated; set => Duplicated = value; }

        void OnEnable() => list.Add(this);
        void OnDisable() => list.Remove(this);

        /// <summary>
        /// This stub ignores info.rotation and does not network-spawn the object. The game applies
        /// the rotation and spawns the pickup on the server for all clients.
        /// </summary>
        public static GenericPickupController CreatePickup(in CreatePickupInfo info)
        {
            GameObject prefab = info.prefabOverride ? info.prefabOverride : LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/GenericPickup");
            GameObject go = Instantiate(prefab);
            go.transform.localPosition = info.position;
            var controller = go.GetComponent<GenericPickupController>();
            controller.pickup = info.pickup;
            controller.Recycled = info.recycled;
            controller.Duplicated = info.duplicated;
            return controller;
        }

        // An item goes in as its own kind; equipment swaps with what the player holds, which stays on the ground.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptGrant(CharacterBody body)
        {
            if (consumed || !body || !body.master) return;
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            Inventory inventory = body.master.inventory;
            if (def == null || !inventory) return;
            UniquePickup granted = pickup;
            if (def.itemIndex != ItemIndex.None)
            {
                if (pickup.isRental) inventory.GiveItemRented(def.itemIndex, 1);
                else if (pickup.isTempItem) inventory.GiveItemTemp(def.itemIndex, pickup.decayValue);
                else inventory.GiveItemPermanent(def.itemIndex, 1);
                consumed = true;
            }
            else
            {
                EquipmentIndex old = inventory.currentEquipmentIndex;
                inventory.SetEquipmentIndex(def.equipmentIndex, false);
                if (old != EquipmentIndex.None) pickup = new UniquePickup(PickupCatalog.FindPickupIndex(old));
                else consumed = true;
            }
            SendPickupMessage(body.master, granted);
            if (consumed) Destroy(gameObject);
        }

        public static void SendPickupMessage(CharacterMaster master, UniquePickup pickup, int count = 1)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (def == null || !master) return;
            string name = Language.GetString(def.nameToken);
            if (pickup.isRental) name = Language.GetStringFormatted("ITEM_MODIFIER_RENTAL", name);
            else if (pickup.isTempItem) name = Language.GetStringFormatted("ITEM_MODIFIER_TEMP", name);
            string who = master.playerCharacterMasterController ? master.playerCharacterMasterController.GetDisplayName() : master.name;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = "PLAYER_PICKUP",
                paramTokens = new[] { who, "<color=#" + ColorUtility.ToHtmlStringRGB(def.baseColor) + ">" + name + "</color>", count > 1 ? "(" + count + ")" : string.Empty }
            });
        }
    }

    public static class PickupDropletController
    {
        // The droplet lands where its horizontal push carries it and becomes a ground pickup.
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo info, Vector3 position, Vector3 velocity)
        {
            // The droplet does not fly or fall here. It lands at once half the horizontal velocity
            // away: from position (0,0,0) with velocity (10,20,4), it lands at (5,0,2). The game
            // simulates the droplet's flight before creating the pickup.
            info.position = position + new Vector3(velocity.x, 0f, velocity.z) * 0.5f;
            GenericPickupController.CreatePickup(in info);
        }
    }
}

namespace RoR2.Networking
{
    public static class NetworkManagerSystem
    {
        public static event Action<NetworkClient> onStartClientGlobal;
        /// <summary>
        /// This stub never raises the two stop events, since only StartClient is given. The game's
        /// network manager raises them when the client or server stops.
        /// </summary>
        public static event Action onStopClientGlobal, onStopServerGlobal;

        public static void StartClient(NetworkClient client) => onStartClientGlobal?.Invoke(client);
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        internal float age;
        public virtual void Begin() { }
        public virtual void OnArrival() { }
    }

    // Lands each orb once its duration has passed in frame steps.
    public class OrbManager : MonoBehaviour
    {
        public static OrbManager instance { get; private set; }
        readonly List<Orb> orbs = new List<Orb>();

        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            orbs.Add(orb);
        }

        void FixedUpdate()
        {
            foreach (Orb orb in orbs.ToArray())
            {
                orb.age += Time.fixedDeltaTime;
                if (orb.age + 1e-4f < orb.duration) continue;
                orbs.Remove(orb);
                orb.OnArrival();
            }
        }
    }

    public class ItemTransferOrb : Orb
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public int stack, rentalStack;
        public float tempStack;
        public Inventory inventoryToGrantTo;
        public bool isPickup;
        public float travelDuration = 1f;
        public NetworkIdentity orbEffectTargetObjectOverride;

        public override void Begin() => duration = travelDuration;
        public override void OnArrival() => DefaultOnArrivalBehavior(this);

        public static void DefaultOnArrivalBehavior(ItemTransferOrb orb)
        {
            Inventory inventory = orb.inventoryToGrantTo;
            if (!inventory) return;
            if (orb.stack > 0) inventory.GiveItemPermanent(orb.itemIndex, orb.stack);
            if (orb.rentalStack > 0) inventory.GiveItemRented(orb.itemIndex, orb.rentalStack);
            if (orb.tempStack > 0f) inventory.GiveItemTemp(orb.itemIndex, orb.tempStack);
        }
    }

    public class PickupTransferOrb : Orb
    {
        public static GameObject orbEffectPrefab;
    }
}

namespace RoR2
{
    // The Recycler equipment: rerolls a ground pickup into another of its tier, once.
    public static class Recycler
    {
        public static bool Reroll(GenericPickupController pickup)
        {
            if (!pickup || pickup.Recycled) return false;
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex);
            if (def == null) return false;
            PickupIndex next = PickupIndex.none;
            if (def.itemIndex != ItemIndex.None)
            {
                ItemTier tier = ItemCatalog.GetItemDef(def.itemIndex).tier;
                var same = ItemCatalog.allItemDefs.Where(d => d.tier == tier && !d.hidden).ToList();
                int at = same.FindIndex(d => d.itemIndex == def.itemIndex);
                // This stub picks the next visible item of the same tier in catalog order and
                // wraps around: with [A, B, C], recycling C gives A. The game draws a random
                // pickup from the same group.
                if (same.Count > 1) next = PickupCatalog.FindPickupIndex(same[(at + 1) % same.Count].itemIndex);
            }
            else
            {
                bool lunar = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex).isLunar;
                var same = EquipmentCatalog.allEquipment.Where(e => EquipmentCatalog.GetEquipmentDef(e).isLunar == lunar).ToList();
                int at = same.IndexOf(def.equipmentIndex);
                if (same.Count > 1) next = PickupCatalog.FindPickupIndex(same[(at + 1) % same.Count]);
            }
            if (next == PickupIndex.none) return false;
            pickup.pickup = new UniquePickup(next) { decayValue = pickup.pickup.decayValue, isRental = pickup.pickup.isRental };
            pickup.NetworkRecycled = true;
            return true;
        }
    }
}
