// Stand-in for the game's players (RoR2): inventory with its four kinds and equipment slots x sets, masters, bodies,
// network users and local users.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public struct EquipmentLocation
    {
        public uint slot, set;
    }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemIndex, int> permanent = new Dictionary<ItemIndex, int>(), rented = new Dictionary<ItemIndex, int>(), channeled = new Dictionary<ItemIndex, int>();
        // Temporary copies are one decaying bank per item; each started unit is one copy.
        readonly Dictionary<ItemIndex, float> temp = new Dictionary<ItemIndex, float>();
        EquipmentIndex[,] equipment = { { EquipmentIndex.None } };
        uint activeSlot;
        uint[] activeSet = { 0 };

        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        public static event Action<Inventory> onInventoryChangedGlobal;

        static int Of(Dictionary<ItemIndex, int> counts, ItemIndex item) => counts.TryGetValue(item, out int n) ? n : 0;
        public int GetItemCountPermanent(ItemIndex item) => Of(permanent, item);
        public int GetItemCountRented(ItemIndex item) => Of(rented, item);
        public int GetItemCountChanneled(ItemIndex item) => Of(channeled, item);
        public float GetTempItemRawValue(ItemIndex item) => temp.TryGetValue(item, out float v) ? v : 0f;
        public int GetItemCountTemp(ItemIndex item) => (int)Math.Ceiling(GetTempItemRawValue(item) - 1e-4f);
        public int GetItemCountEffective(ItemIndex item)
            => GetItemCountPermanent(item) + GetItemCountRented(item) + GetItemCountTemp(item) + GetItemCountChanneled(item);

        public void GiveItemPermanent(ItemIndex item, int count = 1) => Add(permanent, item, count);
        public void GiveItemRented(ItemIndex item, int count = 1) => Add(rented, item, count);
        public void GiveItemChanneled(ItemIndex item, int count = 1) => Add(channeled, item, count);
        public void RemoveItemPermanent(ItemIndex item, int count = 1) => Add(permanent, item, -count);
        public void RemoveItemRented(ItemIndex item, int count = 1) => Add(rented, item, -count);
        public void GiveItemTemp(ItemIndex item, float value) => AddTemp(item, value);
        public void RemoveItemTemp(ItemIndex item, float value) => AddTemp(item, -value);

        void Add(Dictionary<ItemIndex, int> counts, ItemIndex item, int delta)
        {
            if (!ItemCatalog.IsIndexValid(ref item) || delta == 0) return;
            counts[item] = Math.Max(0, Of(counts, item) + delta);
            Changed(item);
        }

        void AddTemp(ItemIndex item, float delta)
        {
            if (!ItemCatalog.IsIndexValid(ref item) || delta == 0f) return;
            temp[item] = Math.Max(0f, GetTempItemRawValue(item) + delta);
            Changed(item);
        }

        void Changed(ItemIndex item)
        {
            bool held = GetItemCountEffective(item) > 0;
            if (held && !itemAcquisitionOrder.Contains(item)) itemAcquisitionOrder.Add(item);
            else if (!held) itemAcquisitionOrder.Remove(item);
            onInventoryChangedGlobal?.Invoke(this);
        }

        public int equipmentSlotCount => equipment.GetLength(0);
        public int equipmentSetCount => equipment.GetLength(1);
        public int accessibleEquipmentSetCount => equipmentSetCount;
        public EquipmentLocation currentEquipmentLocation => new EquipmentLocation { slot = activeSlot, set = activeSet[activeSlot] };
        public EquipmentIndex currentEquipmentIndex { get { var l = currentEquipmentLocation; return GetEquipmentIndex(ref l); } }
        public EquipmentLocation nextSlotEquipmentLocation
        {
            get { uint slot = (activeSlot + 1) % (uint)equipmentSlotCount; return new EquipmentLocation { slot = slot, set = activeSet[slot] }; }
        }
        public EquipmentLocation nextSetEquipmentLocation
            => new EquipmentLocation { slot = activeSlot, set = (activeSet[activeSlot] + 1) % (uint)equipmentSetCount };

        public bool IsEquipmentLocationInBounds(ref EquipmentLocation l) => l.slot < equipmentSlotCount && l.set < equipmentSetCount;
        public EquipmentIndex GetEquipmentIndex(ref EquipmentLocation l) => IsEquipmentLocationInBounds(ref l) ? equipment[l.slot, l.set] : EquipmentIndex.None;

        public void SetEquipmentIndex(EquipmentIndex index, bool isRemovingEquipment)
        {
            var l = currentEquipmentLocation;
            SetEquipmentIndex(index, ref l);
        }

        // A location past the slots or sets held so far makes room for it.
        public void SetEquipmentIndex(EquipmentIndex index, ref EquipmentLocation l)
        {
            if (!IsEquipmentLocationInBounds(ref l))
            {
                var grown = new EquipmentIndex[Math.Max(equipmentSlotCount, (int)l.slot + 1), Math.Max(equipmentSetCount, (int)l.set + 1)];
                for (int s = 0; s < grown.GetLength(0); s++)
                    for (int t = 0; t < grown.GetLength(1); t++)
                        grown[s, t] = s < equipmentSlotCount && t < equipmentSetCount ? equipment[s, t] : EquipmentIndex.None;
                equipment = grown;
                Array.Resize(ref activeSet, grown.GetLength(0));
            }
            equipment[l.slot, l.set] = index;
            onInventoryChangedGlobal?.Invoke(this);
        }
    }

    public class HurtBox : MonoBehaviour { }
    public class VehicleSeat : MonoBehaviour { }
    /// <summary>
    /// The aim direction is a plain field that stays Vector3.forward unless something sets it,
    /// whereas in the game it follows the player's input from frame to frame.
    /// </summary>
    public class InputBankTest : MonoBehaviour { public Vector3 aimDirection = Vector3.forward; }
    /// <summary>
    /// Here alive is a plain field, and TrueKill below clears it; in the game it is worked out from
    /// the component's health.
    /// </summary>
    public class HealthComponent : MonoBehaviour { public bool alive = true; }

    public class CharacterBody : MonoBehaviour
    {
        public enum PickupClass { Normal, Temporary }
        public CharacterMaster master;
        public string baseNameToken;
        public HurtBox mainHurtBox;
        public VehicleSeat currentVehicle;

        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up;
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();

        // The game plays its pickup sound and flash here, which the stand-in does not rebuild.
        public void OnPickup(PickupClass pickupClass) { }
    }

    public class CharacterMaster : MonoBehaviour
    {
        CharacterBody body;
        public GameObject bodyPrefab;
        public Vector3 deathFootPosition;

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();
        public CharacterBody GetBody() => body ? body : null;

        /// <summary>
        /// Builds a fresh object with NetworkIdentity, HealthComponent and InputBankTest and copies
        /// only the prefab's name token, while the game instantiates bodyPrefab itself; with no
        /// prefab the token stays null.
        /// </summary>
        public CharacterBody SpawnBody(Vector3 position)
        {
            var go = new GameObject(name + "Body", typeof(NetworkIdentity), typeof(HealthComponent), typeof(InputBankTest));
            go.transform.localPosition = position;
            body = go.AddComponent<CharacterBody>();
            body.master = this;
            body.baseNameToken = bodyPrefab ? bodyPrefab.GetComponent<CharacterBody>()?.baseNameToken : null;
            body.mainHurtBox = new GameObject("HurtBox").AddComponent<HurtBox>();
            body.mainHurtBox.transform.SetParent(go.transform, false);
            return body;
        }

        // The body dies and is removed; where it stood is kept.
        public void TrueKill()
        {
            if (!body) return;
            deathFootPosition = body.footPosition;
            body.healthComponent.alive = false;
            Destroy(body.gameObject);
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static IReadOnlyList<PlayerCharacterMasterController> instances => list;
        public NetworkUser networkUser;

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public bool isConnected => networkUser;
        public string GetDisplayName() => networkUser ? networkUser.userName : string.Empty;

        void OnEnable() => list.Add(this);
        void OnDisable() => list.Remove(this);
    }

    public class NetworkUser : MonoBehaviour
    {
        public static event Action<NetworkUser> onPostNetworkUserStart;
        public static event Action<NetworkUser> onNetworkUserLost;
        public string userName;
        public CharacterMaster master;
        public bool isLocalPlayer;
        public NetworkConnection connectionToClient;

        public static readonly List<NetworkUser> readOnlyInstancesList = new List<NetworkUser>();

        void Start() => onPostNetworkUserStart?.Invoke(this);
        void OnEnable() => readOnlyInstancesList.Add(this);

        void OnDisable()
        {
            readOnlyInstancesList.Remove(this);
            onNetworkUserLost?.Invoke(this);
        }
    }

    public class LocalUser
    {
        public NetworkUser currentNetworkUser;
        public UI.MPEventSystem eventSystem;
        public Rewired.Player inputPlayer;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> readOnlyLocalUsersList = new List<LocalUser>();
        public static LocalUser GetFirstLocalUser() => readOnlyLocalUsersList.Count > 0 ? readOnlyLocalUsersList[0] : null;
    }
}
