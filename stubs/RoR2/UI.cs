// Stand-in for the game's UI (RoR2.UI): item and equipment icons, the item bar, scoreboard strips, the HUD,
// the tooltip and the multiplayer event system. Icons are laid out in rows; nothing is drawn.
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class MPEventSystem : EventSystem
    {
        public enum InputSource { MouseAndKeyboard, Gamepad }
        public InputSource currentInputSource;
    }

    public class TooltipController : MonoBehaviour
    {
        public TextMeshProUGUI titleLabel, bodyLabel;
    }

    public class ItemIcon : MonoBehaviour
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public RawImage image;

        // The game's own click on an icon: it shows the item's description.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemClicked() => Debug.Log("Item description: " + Language.GetString(ItemCatalog.GetItemDef(itemIndex)?.nameToken));
    }

    public class EquipmentIcon : MonoBehaviour
    {
        public struct DisplayData { public EquipmentDef equipmentDef; }

        public Inventory targetInventory;
        public bool displayAlternateEquipment;
        public RawImage iconImage;
        DisplayData currentDisplayData;

        // The alternate icon shows the other set's slot when there are sets, else the next slot.
        void Update()
        {
            Inventory inv = targetInventory;
            if (!inv) { currentDisplayData = default; return; }
            EquipmentLocation l = !displayAlternateEquipment ? inv.currentEquipmentLocation
                : inv.accessibleEquipmentSetCount > 1 ? inv.nextSetEquipmentLocation : inv.nextSlotEquipmentLocation;
            if (displayAlternateEquipment && inv.equipmentSlotCount * inv.equipmentSetCount < 2) { currentDisplayData = default; return; }
            currentDisplayData = new DisplayData { equipmentDef = EquipmentCatalog.GetEquipmentDef(inv.GetEquipmentIndex(ref l)) };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemClicked() => Debug.Log("Equipment description: " + Language.GetString(currentDisplayData.equipmentDef?.nameToken));
    }

    // One icon a held, visible item, in the order they were picked up.
    public class ItemInventoryDisplay : MonoBehaviour
    {
        public const float IconSize = 40f, Spacing = 44f;
        Inventory inventory;
        public GameObject itemIconPrefab;

        /// <summary>
        /// Only stores the inventory, where the game subscribes to the inventory's change event;
        /// here Update below polls it and rebuilds the icons every frame instead.
        /// </summary>
        public void SetSubscribedInventory(Inventory newInventory) => inventory = newInventory;

        void Update()
        {
            var wanted = inventory
                ? inventory.itemAcquisitionOrder.Where(i => inventory.GetItemCountEffective(i) > 0 && !ItemCatalog.GetItemDef(i).hidden).ToList()
                : new System.Collections.Generic.List<ItemIndex>();
            ItemIcon[] icons = Enumerable.Range(0, transform.childCount).Select(i => transform.GetChild(i).GetComponent<ItemIcon>()).Where(i => i).ToArray();
            foreach (ItemIcon icon in icons)
                if (!wanted.Contains(icon.itemIndex)) Destroy(icon.gameObject);
            for (int i = 0; i < wanted.Count; i++)
            {
                ItemIcon icon = icons.FirstOrDefault(c => c && c.itemIndex == wanted[i]);
                if (!icon)
                {
                    icon = Instantiate(itemIconPrefab, transform).GetComponent<ItemIcon>();
                    icon.itemIndex = wanted[i];
                    icon.name = ItemCatalog.GetItemDef(wanted[i]).name;
                }
                var rt = (RectTransform)icon.transform;
                rt.SetSiblingIndex(i);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0f, 0.5f);
                rt.sizeDelta = new Vector2(IconSize, IconSize);
                rt.anchoredPosition = new Vector2(i * Spacing, 0f);
            }
        }
    }

    public class ScoreboardStrip : MonoBehaviour
    {
        public ItemInventoryDisplay itemInventoryDisplay;
        public EquipmentIcon[] equipmentIcons;
        public CharacterMaster master { get; private set; }

        public void SetMaster(CharacterMaster newMaster)
        {
            master = newMaster;
            itemInventoryDisplay.SetSubscribedInventory(newMaster ? newMaster.inventory : null);
            foreach (EquipmentIcon icon in equipmentIcons) icon.targetInventory = newMaster ? newMaster.inventory : null;
        }
    }

    // One strip a player, made from the strip prefab, top to bottom.
    public class ScoreboardController : MonoBehaviour
    {
        void Update()
        {
            var players = PlayerCharacterMasterController.instances.Where(p => p && p.master).Select(p => p.master).ToList();
            ScoreboardStrip[] strips = GetComponentsInChildren<ScoreboardStrip>(true);
            foreach (ScoreboardStrip strip in strips)
                if (!players.Contains(strip.master)) Destroy(strip.gameObject);
            for (int i = 0; i < players.Count; i++)
            {
                ScoreboardStrip strip = strips.FirstOrDefault(s => s && s.master == players[i]);
                if (!strip)
                {
                    var prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/UI/ScoreboardStrip.prefab").WaitForCompletion();
                    strip = Instantiate(prefab, transform).GetComponent<ScoreboardStrip>();
                    strip.SetMaster(players[i]);
                }
                ((RectTransform)strip.transform).anchoredPosition = new Vector2(0f, 300f - i * 60f);
            }
        }
    }

    public class HUD : MonoBehaviour
    {
        public ItemInventoryDisplay itemInventoryDisplay;
        public EquipmentIcon[] equipmentIcons;

        public void SetTarget(CharacterMaster master)
        {
            itemInventoryDisplay.SetSubscribedInventory(master.inventory);
            foreach (EquipmentIcon icon in equipmentIcons) icon.targetInventory = master.inventory;
        }
    }
}
