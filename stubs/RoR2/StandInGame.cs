// Stand-in for the game's shipped content and assets: a small item and equipment set covering every tier and flag
// the plugin's rules read, its English and Russian strings, and the UI prefabs and resources (blank art).
using System.Collections.Generic;
using RoR2.Orbs;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RoR2
{
    public static class StandInGame
    {
        // name, tier, English, Russian, flags (h hidden, c used-up, q quest)
        static readonly (string name, ItemTier tier, string en, string ru, string flags)[] items =
        {
            ("Hoof", ItemTier.Tier1, "Paul's Goat Hoof", "Козье копыто Пола", ""),
            ("Syringe", ItemTier.Tier1, "Soldier's Syringe", "Шприц солдата", ""),
            ("Crowbar", ItemTier.Tier1, "Crowbar", "Лом", ""),
            ("Feather", ItemTier.Tier2, "Hopoo Feather", "Перо Хопу", ""),
            ("CaptainDefenseMatrix", ItemTier.Tier3, "Defensive Microbots", "Защитные микроботы", ""),
            ("LunarDagger", ItemTier.Lunar, "Shaped Glass", "Гранёное стекло", ""),
            ("BleedOnHitVoid", ItemTier.VoidTier1, "Needletick", "Игольчатый клещ", ""),
            ("ArtifactKey", ItemTier.NoTier, "Artifact Key", "Ключ артефакта", "q"),
            ("ExtraLifeConsumed", ItemTier.NoTier, "Dio's Best Friend (Consumed)", "Лучший друг Дио (использован)", "c"),
            ("DrizzlePlayerHelper", ItemTier.NoTier, "Drizzle Helper", "Помощник морося", "h"),
            ("TonicAffliction", ItemTier.NoTier, "Tonic Affliction", "Последствия тоника", ""),
            ("BlessedCandle", ItemTier.Hallowed, "Blessed Candle", "Освящённая свеча", ""),
            ("WitherHex", ItemTier.MeldObj, "Withering Hex", "Иссушающее проклятие", ""),
            ("NtormatPage", ItemTier.Lunar2, "N'tormat Page", "Страница Н'тормата", ""),
            ("ChefStew", ItemTier.FoodTier, "Hearty Stew", "Сытное рагу", ""),
        };

        // name, English, Russian, kind (l lunar, a elite aspect)
        static readonly (string name, string en, string ru, string kind)[] equipment =
        {
            ("CritOnUse", "Ocular HUD", "Окулярный HUD", ""),
            ("Fruit", "Foreign Fruit", "Чужеземный фрукт", ""),
            ("Meteor", "Glowing Meteorite", "Светящийся метеорит", "l"),
            ("AffixRed", "Ifrit's Distinction", "Отличие Ифрита", "a"),
        };

        static GameObject assets;
        public static GameObject bodyPrefab;

        // The UI prefabs and resources exist on disk before any plugin loads.
        public static void RegisterAssets()
        {
            assets = new GameObject("GameAssets");
            assets.SetActive(false);

            GameObject itemIcon = Icon<ItemIcon>("ItemIcon");
            itemIcon.GetComponent<ItemIcon>().image = itemIcon.GetComponentInChildren<RawImage>(true);
            GameObject scoreboardIcon = Icon<ItemIcon>("ItemIconScoreboard_InGame");
            scoreboardIcon.GetComponent<ItemIcon>().image = scoreboardIcon.GetComponentInChildren<RawImage>(true);
            Addressables.assets["RoR2/Base/UI/ItemIcon.prefab"] = itemIcon;
            Addressables.assets["RoR2/Base/UI/ItemIconScoreboard_InGame.prefab"] = scoreboardIcon;

            var strip = Node("ScoreboardStrip", assets.transform, new Vector2(1200f, 50f));
            var stripDisplay = Node("ItemInventoryDisplay", strip, new Vector2(800f, 44f), new Vector2(150f, 0f), left: true).gameObject.AddComponent<ItemInventoryDisplay>();
            stripDisplay.itemIconPrefab = scoreboardIcon;
            var scoreboard = strip.gameObject.AddComponent<ScoreboardStrip>();
            scoreboard.itemInventoryDisplay = stripDisplay;
            scoreboard.equipmentIcons = EquipmentIcons(strip, 1000f);
            Addressables.assets["RoR2/Base/UI/ScoreboardStrip.prefab"] = strip.gameObject;

            var hud = Node("HUDSimple", assets.transform, new Vector2(1920f, 1080f));
            hud.gameObject.AddComponent<Canvas>();
            var cluster = Node("UpperLeftCluster", Node("MainContainer", hud, new Vector2(1920f, 1080f)), new Vector2(900f, 60f), new Vector2(20f, 480f), left: true);
            var frame = cluster.gameObject.AddComponent<Image>();
            frame.sprite = new Sprite { name = "texUIOutlineFrame", border = new Vector4(6f, 6f, 6f, 6f) };
            frame.type = Image.Type.Sliced;
            var hudDisplay = Node("ItemInventoryDisplay", cluster, new Vector2(800f, 44f), new Vector2(8f, 0f), left: true).gameObject.AddComponent<ItemInventoryDisplay>();
            hudDisplay.itemIconPrefab = itemIcon;
            var hudComponent = hud.gameObject.AddComponent<HUD>();
            hudComponent.itemInventoryDisplay = hudDisplay;
            hudComponent.equipmentIcons = EquipmentIcons(Node("EquipmentCluster", hud, new Vector2(120f, 60f), new Vector2(1700f, -480f), left: true), 0f);
            Addressables.assets["RoR2/Base/UI/HUDSimple.prefab"] = hud.gameObject;

            var tooltip = Node("Tooltip", assets.transform, new Vector2(400f, 200f));
            tooltip.gameObject.AddComponent<Canvas>();
            var panel = Node("Panel", tooltip, new Vector2(400f, 200f));
            panel.gameObject.AddComponent<Image>().sprite = new Sprite { name = "texUITooltipPanel", border = new Vector4(8f, 8f, 8f, 8f) };
            var controller = tooltip.gameObject.AddComponent<TooltipController>();
            var font = new TMP_FontAsset { name = "BombardierSDF" };
            controller.titleLabel = Node("Title", panel, new Vector2(380f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
            controller.bodyLabel = Node("Body", panel, new Vector2(380f, 150f)).gameObject.AddComponent<TextMeshProUGUI>();
            controller.titleLabel.font = controller.bodyLabel.font = font;
            LegacyResourcesAPI.resources["Prefabs/UI/Tooltip"] = tooltip.gameObject;

            var pickup = new GameObject("GenericPickup", typeof(NetworkIdentity), typeof(GenericPickupController));
            pickup.transform.SetParent(assets.transform, false);
            LegacyResourcesAPI.resources["Prefabs/NetworkedObjects/GenericPickup"] = pickup;
            PickupTransferOrb.orbEffectPrefab = new GameObject("PickupTransferOrbEffect");
            PickupTransferOrb.orbEffectPrefab.transform.SetParent(assets.transform, false);

            // Holds nothing but a CharacterBody with its name token, far less than the game's body
            // prefab; SpawnBody reads only that token from it.
            bodyPrefab = new GameObject("CommandoBody");
            bodyPrefab.transform.SetParent(assets.transform, false);
            bodyPrefab.AddComponent<CharacterBody>().baseNameToken = "COMMANDO_BODY_NAME";

            TMP_Settings.defaultStyleSheet = new TMP_StyleSheet();
            TMP_Settings.defaultStyleSheet.styles.Add(new TMP_Style { name = "cEvent", styleOpeningDefinition = "<color=#FFD27F>" });
            TMP_Settings.defaultStyleSheet.styles.Add(new TMP_Style { name = "cIsRental", styleOpeningDefinition = "<color=#8FD3FF>" });
            TMP_Settings.defaultStyleSheet.styles.Add(new TMP_Style { name = "cIsTemporary", styleOpeningDefinition = "<color=#D9BF8C>" });
        }

        static RectTransform Node(string name, Transform parent, Vector2 size, Vector2 position = default, bool left = false)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            if (left) rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = position;
            return rt;
        }

        static GameObject Icon<T>(string name) where T : Component
        {
            var root = Node(name, assets.transform, new Vector2(40f, 40f));
            root.gameObject.AddComponent<T>();
            Node("Image", root, new Vector2(40f, 40f)).gameObject.AddComponent<RawImage>();
            return root.gameObject;
        }

        static EquipmentIcon[] EquipmentIcons(Transform parent, float x)
        {
            var icons = new EquipmentIcon[2];
            for (int i = 0; i < 2; i++)
            {
                var slot = Node(i == 0 ? "EquipmentSlot" : "AltEquipmentSlot", parent, new Vector2(40f, 40f), new Vector2(x + i * 50f, 0f), left: true);
                icons[i] = slot.gameObject.AddComponent<EquipmentIcon>();
                icons[i].displayAlternateEquipment = i == 1;
                icons[i].iconImage = Node("Image", slot, new Vector2(40f, 40f)).gameObject.AddComponent<RawImage>();
            }
            return icons;
        }

        // The catalogs and languages the game builds as it loads.
        public static void LoadContent()
        {
            var en = new Dictionary<string, string>
            {
                ["ITEM_MODIFIER_TEMP"] = "{0} (Temporary)",
                ["ITEM_MODIFIER_RENTAL"] = "{0} (Ethereal)",
                ["PLAYER_PICKUP"] = "{0} picked up {1}{2}",
                ["COMMANDO_BODY_NAME"] = "Commando",
            };
            var ru = new Dictionary<string, string>
            {
                ["ITEM_MODIFIER_TEMP"] = "{0} (временный)",
                ["ITEM_MODIFIER_RENTAL"] = "{0} (эфирный)",
                ["PLAYER_PICKUP"] = "{0} подбирает: {1}{2}",
                ["COMMANDO_BODY_NAME"] = "Коммандос",
            };
            var itemDefs = new List<ItemDef>();
            foreach (var i in items)
            {
                string token = "ITEM_" + i.name.ToUpperInvariant() + "_NAME";
                en[token] = i.en;
                ru[token] = i.ru;
                itemDefs.Add(new ItemDef
                {
                    name = i.name, nameToken = token, tier = i.tier,
                    hidden = i.flags.Contains("h"), isConsumed = i.flags.Contains("c"),
                    tags = i.flags.Contains("q") ? new[] { ItemTag.WorldUnique } : new ItemTag[0]
                });
            }
            var equipmentDefs = new List<EquipmentDef>();
            foreach (var e in equipment)
            {
                string token = "EQUIPMENT_" + e.name.ToUpperInvariant() + "_NAME";
                en[token] = e.en;
                ru[token] = e.ru;
                equipmentDefs.Add(new EquipmentDef
                {
                    name = e.name, nameToken = token, isLunar = e.kind == "l",
                    passiveBuffDef = e.kind == "a" ? new BuffDef { name = "bdEliteFire", eliteDef = new EliteDef { name = "edFire" } } : null
                });
            }
            ItemCatalog.SetItemDefs(itemDefs.ToArray());
            EquipmentCatalog.SetEquipmentDefs(equipmentDefs.ToArray());
            PickupCatalog.Build();
            Language.Add("en", en);
            Language.Add("ru", ru);
            // English is chosen every time this runs, whereas the game takes the current language
            // from the player's setting.
            Language.SetCurrentLanguage("en");
        }
    }
}
