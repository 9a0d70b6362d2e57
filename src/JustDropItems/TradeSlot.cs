/*
 * Turns mouse, wheel, drag and controller input on one inventory or equipment icon into drop and
 * give requests sent through Net. Each action first reads the owning Inventory, the owner master
 * and the item or equipment index from the icon by reflection, then checks Usable and usually
 * HostReady. The amount chosen by wheel or stick stays in the slot between frames. LateUpdate
 * keeps that amount within the current maximum and redraws the popup, and each item drop or give
 * that is sent clears it. The recipient list, the last chosen recipient and the cached controller
 * hint strings are static and shared by every slot.
 */
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JustDropItems
{
    /// <summary>
    /// One slot in the inventory: the amount state and input handling for one icon. Every
    /// drop and give goes through Net.
    /// </summary>
    internal sealed class TradeSlot : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Reflection handles are resolved once for all slots, and any of them may be null. Readers
        /// guard them with ?. or a null check and then fall back to a null inventory or index -1.
        /// </summary>
        private static readonly FieldInfo displayInventory = GameMembers.ItemInventoryDisplay_inventory.Find();
        private static readonly FieldInfo equipmentInventory = GameMembers.EquipmentIcon_targetInventory.Find();
        private static readonly FieldInfo equipmentDisplayData = GameMembers.EquipmentIcon_currentDisplayData.Find();
        private static readonly FieldInfo displayDataDef = GameMembers.DisplayData_equipmentDef.Find();

        /// <summary>
        /// Not set in this class. It chooses which icon component and which reflection path the
        /// slot uses, and equipment always moves exactly one.
        /// </summary>
        public bool isEquipment;

        // Only one of the two is present on an icon; the other stays null.
        private ItemIcon itemIcon;
        private EquipmentIcon equipmentIcon;

        private bool hovered;
        /// <summary>
        /// Zero means no amount is chosen. A click then drops one, or the capped movable amount if
        /// the drop-all key is held, and a drag moves one.
        /// </summary>
        private int amount;
        /// <summary>
        /// Unscaled time until which wheel and stick steps are ignored. Step sets it when
        /// Amount.Next reports hitting a border.
        /// </summary>
        private float pauseUntil;
        private bool dragging;
        private GameObject ghost;
        /// <summary>
        /// Shared by all slots, so the missing-host chat line appears once until ResetNotices
        /// clears this flag.
        /// </summary>
        private static bool hostMissingShown;

        // Controller input: the stick drives this slot while padSelected; hover is mouse-only.
        internal bool padSelected;
        private bool giving;
        private int recipientIndex;
        /// <summary>
        /// Reused list that Recipients refills on each call, so callers must finish with it before
        /// calling Recipients again.
        /// </summary>
        private static readonly List<CharacterMaster> recipients = new List<CharacterMaster>();

        internal static void ResetNotices() => hostMissingShown = false;

        /// <summary>
        /// Frame of the last click this slot acted on. It is set in OnPointerClick and is -1 until
        /// then.
        /// </summary>
        internal int handledFrame = -1;

        private void Awake()
        {
            // Both components are cached, and on any icon one of them is null. The rest of the
            // class tests them before use.
            itemIcon = GetComponent<ItemIcon>();
            equipmentIcon = GetComponent<EquipmentIcon>();
        }

        /// <summary>
        /// Closing the inventory must not leave an amount, popup, drag or drag ghost behind for the
        /// next opening: the drag's end event never reaches a disabled icon.
        /// </summary>
        private void OnDisable()
        {
            hovered = false;
            dragging = false;
            ResetAmount();
            EndGhost();
        }

        private Inventory Inventory
        {
            get
            {
                // Equipment icons hold their inventory in a field. Item icons take it from the
                // nearest ItemInventoryDisplay up the hierarchy.
                if (isEquipment)
                {
                    if (!equipmentIcon) return null;
                    return equipmentInventory?.GetValue(equipmentIcon) as Inventory;
                }
                ItemInventoryDisplay display = GetComponentInParent<ItemInventoryDisplay>();
                if (!display) return null;
                return displayInventory?.GetValue(display) as Inventory;
            }
        }

        private CharacterMaster Owner
        {
            get
            {
                Inventory inventory = Inventory;
                return inventory ? inventory.GetComponent<CharacterMaster>() : null;
            }
        }

        private int Index
        {
            get
            {
                // For items this is the icon's item index. For equipment it is the index of the
                // def in the icon's current display data. The value is -1 when nothing can be
                // read, and Usable treats -1 as unusable.
                if (!isEquipment)
                    return itemIcon ? (int)itemIcon.itemIndex : -1;
                if (!equipmentIcon || equipmentDisplayData == null) return -1;
                object data = equipmentDisplayData.GetValue(equipmentIcon);
                EquipmentDef def = displayDataDef?.GetValue(data) as EquipmentDef;
                return def ? (int)def.equipmentIndex : -1;
            }
        }

        /// <summary>
        /// Chooses the alternate equipment slot when the icon is showing it, and the main equipment
        /// slot otherwise.
        /// </summary>
        private Net.Target EquipmentTarget => equipmentIcon && equipmentIcon.displayAlternateEquipment
            ? Net.Target.AltEquipment : Net.Target.Equipment;

        private static CharacterMaster LocalMaster
            => LocalUserManager.GetFirstLocalUser()?.currentNetworkUser?.master;

        /// <summary>May this player act on this icon? Own items always; another player's only
        /// when the host's rules allow it.</summary>
        private bool Usable(out CharacterMaster owner)
        {
            owner = Owner;
            // Non-player owners and index -1 are refused outright. For another player's items,
            // Everyone lets anyone act, while HostAll allows it only when this process runs the
            // server. With no rules received, foreign items are refused.
            if (!owner || !owner.playerCharacterMasterController || Index < 0) return false;
            Rules rules = Net.HostRules;
            if (owner == LocalMaster) return true;
            return rules != null && (rules.takeFrom == TakeFromMode.Everyone
                || (rules.takeFrom == TakeFromMode.HostAll && UnityEngine.Networking.NetworkServer.active));
        }

        /// <summary>The host mod holds every client action, so never do nothing silently.</summary>
        private bool HostReady()
        {
            if (Net.HostReady) return true;
            // While the host is not ready the result is false. The chat note appears only when Net
            // reports the host missing, and only once until ResetNotices.
            if (Net.HostMissing && !hostMissingShown)
            {
                hostMissingShown = true;
                Chat.AddMessage("<color=#FF8282>" + Language.GetString(Tokens.NoHost) + "</color>");
            }
            return false;
        }

        private StackModel Model(CharacterMaster owner)
        {
            // Falls back to rules that allow ethereal and temporary stacks when the host has sent
            // none.
            Rules r = Net.HostRules ?? new Rules { allowEthereal = true, allowTemporary = true };
            return StackModel.Of(owner.inventory, (ItemIndex)Index, r, Settings.barOrder.Value);
        }

        private int MaxAmount(StackModel model)
            => Amount.Max(model.Movable, Net.HostRules?.maxPerAction ?? 100);

        public void OnPointerEnter(PointerEventData eventData)
        {
            hovered = true;
            // Ask the host early: at pointer-down there is no time left for a round trip.
            Net.SendHello();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            hovered = false;
            if (dragging) return;   // the ghost leaves the icon while dragging; amount and popup stay
            if (Settings.resetOnLeave.Value) ResetAmount();
            else AmountPopup.Hide(this);
        }

        private void ResetAmount()
        {
            amount = 0;
            AmountPopup.Hide(this);
        }

        // Wheel steps the amount. Unless set to reset, leaving the icon keeps it, so the next action still uses it.
        private void Update()
        {
            if (!hovered || isEquipment || dragging) return;   // equipment always acts one
                                                               // not while dragging: Update keeps running then, and the wheel must not change the amount under the cursor
            float wheel = Input.mouseScrollDelta.y;
            // Scroll deltas below 0.01 are treated as no wheel movement.
            if (Mathf.Abs(wheel) < 0.01f) return;
            if (!Usable(out CharacterMaster owner) || !HostReady()) return;
            // During the border pause set by Step, wheel input is swallowed.
            if (Time.unscaledTime < pauseUntil) return;

            int dir = wheel > 0 ? 1 : -1;
            if (Settings.invertWheel.Value) dir = -dir;
            bool fast = Settings.Held(Settings.fastStepKey);
            // Fast takes precedence over percent: with both keys held, percent is passed as false.
            Step(owner, dir, fast, percent: !fast && Settings.Held(Settings.percentStepKey));
            StackModel model = Model(owner);
            // No hint text is passed here, because hints belong to the controller path in
            // PadRefresh.
            AmountPopup.Show(this, (RectTransform)transform, model, amount, MaxAmount(model), null);
        }

        private void Step(CharacterMaster owner, int dir, bool fast, bool percent)
        {
            StackModel model = Model(owner);
            int max = MaxAmount(model);
            // With nothing movable, the amount is left unchanged.
            if (max <= 0) return;
            // StepSize derives the step from max and the configured wheel, fast or percent step.
            // Next computes the new amount from the old one, max, direction, step and the model's
            // borders. Hitting a border starts a pause of boundaryPause seconds.
            int steps = Amount.StepSize(max, fast, percent,
                Settings.wheelStep.Value, Settings.fastStep.Value, Settings.percentStep.Value);
            amount = Amount.Next(amount, max, dir, steps, model.Borders(), out bool hitBorder);
            if (hitBorder) pauseUntil = Time.unscaledTime + Settings.boundaryPause.Value;
        }

        // =======================================================================
        // Controller input.
        // =======================================================================

        internal bool WantsPad()
        {
            // Controller navigation treats only slots the local player may act on as selectable.
            return Usable(out _);
        }

        internal void PadEnter()
        {
            // A newly selected slot starts with no amount and outside give mode. It also greets
            // the host early, as hover does.
            padSelected = true;
            giving = false;
            amount = 0;
            Net.SendHello();
        }

        internal void PadLeave()
        {
            padSelected = false;
            giving = false;
            ResetAmount();
        }

        /// <summary>Stick: step the amount - or, while the recipient is chosen, the player.
        /// Equipment is fixed at one however far the stick is pushed.</summary>
        internal void PadStep(int dir, bool fast, bool percent)
        {
            if (!Usable(out CharacterMaster owner) || !HostReady()) return;
            if (giving)
            {
                List<CharacterMaster> all = Recipients(owner);
                // In give mode the stick cycles recipients with wrap-around. Adding Count before
                // the modulo keeps the index non-negative: index 0, dir -1 and 3 players give 2.
                if (all.Count > 0) recipientIndex = (recipientIndex + dir + all.Count) % all.Count;
                return;
            }
            if (isEquipment || Time.unscaledTime < pauseUntil) return;
            // PadRefresh shows at least one, so the first push steps from 1 to match what is on
            // screen.
            if (amount == 0) amount = 1;
            Step(owner, dir, fast, percent);
        }

        /// <summary>Drop the chosen amount, or everything of this stack type. While choosing a
        /// recipient the single drop confirms and dropping everything has nothing to mean.</summary>
        internal void PadDrop(bool all)
        {
            if (!Usable(out CharacterMaster owner) || !HostReady()) return;
            if (giving)
            {
                if (all) return;
                List<CharacterMaster> list = Recipients(owner);
                if (list.Count == 0) return;
                // The clamp covers the list having shrunk since the index was chosen.
                CharacterMaster to = list[Mathf.Clamp(recipientIndex, 0, list.Count - 1)];
                // Equipment always gives one, and items give the chosen amount with a minimum of
                // one.
                Net.RequestGive(owner, isEquipment ? EquipmentTarget : Net.Target.Item,
                    Index, isEquipment ? 1 : Mathf.Max(1, amount), to);
                giving = false;
                amount = 0;
                return;
            }
            if (isEquipment)
            {
                Net.RequestDrop(owner, EquipmentTarget, Index, 1);
                return;
            }
            // Drop-all takes the capped movable amount, and a result of 0 sends nothing.
            int count = all ? MaxAmount(Model(owner)) : Mathf.Max(1, amount);
            if (count <= 0) return;
            Net.RequestDrop(owner, Net.Target.Item, Index, count);
            amount = 0;
        }

        /// <summary>
        /// Shared across slots. PadRefresh records the recipient on screen here.
        /// </summary>
        private static CharacterMaster lastRecipient;

        /// <summary>Switch between dropping and choosing a player to give to.</summary>
        internal void PadToggleGive()
        {
            if (!Usable(out CharacterMaster owner) || !HostReady()) return;
            giving = !giving;
            if (!giving) return;
            // Items enter give mode with at least one chosen.
            if (!isEquipment && amount == 0) amount = 1;
            // Start at the player chosen last.
            List<CharacterMaster> list = Recipients(owner);
            // IndexOf gives -1 when the last recipient is gone, and the clamp turns that into 0.
            // Max(0, Count - 1) keeps the range valid on an empty list.
            recipientIndex = Mathf.Clamp(list.IndexOf(lastRecipient), 0, Mathf.Max(0, list.Count - 1));
        }

        /// <summary>Back out of the recipient choice, keep the selection.</summary>
        internal void PadCancel()
        {
            giving = false;
        }

        private static List<CharacterMaster> Recipients(CharacterMaster owner)
        {
            recipients.Clear();
            // Collects connected player masters other than the owner, in the order of
            // PlayerCharacterMasterController.instances.
            foreach (PlayerCharacterMasterController other in PlayerCharacterMasterController.instances)
            {
                if (!other || !other.master || other.master == owner || !other.isConnected) continue;
                recipients.Add(other.master);
            }
            return recipients;
        }

        // The prompt names the buttons the player has bound.
        private static string Button(PadButton b) => "<b>" + b + "</b>";

        /// <summary>
        /// Binding pack the hint strings were built for. Packs are never negative, so -1 forces a
        /// build on the first call.
        /// </summary>
        private static long hintButtons = -1;
        private static string hintItem, hintEquipment, hintGive, hintLanguage;

        /// <summary>Pack the six bindings and rebuild the hints when they or the language change,
        /// so a rebind shows on the next redraw.</summary>
        private static void RefreshHints()
        {
            // Each binding takes eight bits, six bindings in 48. For example, padLess LB (4) and
            // padMore RB (5) give 4 | 5 << 8 = 1284 in the low bytes.
            long packed = (long)Settings.padLess.Value
                | (long)Settings.padMore.Value << 8
                | (long)Settings.padDrop.Value << 16
                | (long)Settings.padDropAll.Value << 24
                | (long)Settings.padGive.Value << 32
                | (long)Settings.padCancel.Value << 40;
            string lang = RoR2.Language.currentLanguageName;
            // Hints are rebuilt only when a binding or the language name differs from the cached
            // values.
            if (packed == hintButtons && lang == hintLanguage) return;
            hintButtons = packed;
            hintLanguage = lang;
            hintItem = "<size=85%><color=#B4B4B4>" + RoR2.Language.GetStringFormatted(Tokens.PadHint,
                Button(Settings.padLess.Value), Button(Settings.padMore.Value),
                Button(Settings.padDrop.Value), Button(Settings.padDropAll.Value),
                Button(Settings.padGive.Value)) + "</color></size>";
            hintEquipment = "<size=85%><color=#B4B4B4>" + RoR2.Language.GetStringFormatted(Tokens.PadHintEquipment,
                Button(Settings.padDrop.Value), Button(Settings.padGive.Value)) + "</color></size>";
            // Starts with a newline because it is appended below the recipient line.
            hintGive = "\n<size=85%><color=#B4B4B4>" + RoR2.Language.GetStringFormatted(Tokens.PadGiveHint,
                Button(Settings.padLess.Value), Button(Settings.padMore.Value),
                Button(Settings.padDrop.Value), Button(Settings.padCancel.Value)) + "</color></size>";
        }

        private void PadRefresh()
        {
            // Runs each frame for the selected slot. It reads Net.HostReady directly, so an
            // unready host only hides the popup and never posts the chat note.
            if (!Usable(out CharacterMaster owner) || !Net.HostReady)
            {
                AmountPopup.Hide(this);
                return;
            }
            RectTransform anchor = (RectTransform)transform;
            bool showHints = Settings.gamepadHints.Value;
            if (showHints) RefreshHints();
            if (giving)
            {
                List<CharacterMaster> all = Recipients(owner);
                string text;
                if (all.Count == 0)
                    text = Language.GetString(Tokens.PadNoPlayers);
                else
                {
                    CharacterMaster to = all[Mathf.Clamp(recipientIndex, 0, all.Count - 1)];
                    // Remembers the recipient on screen so PadToggleGive starts there next time.
                    lastRecipient = to;
                    string what = isEquipment
                        ? Notices.EquipmentName(Index)
                        : Notices.ItemName((ItemIndex)Index, amount > 1 ? "(" + amount + ")" : string.Empty);
                    // The player name is escaped before being placed inside rich text.
                    string who = Util.EscapeRichTextForTextMeshPro(Notices.LocalName(to));
                    text = Language.GetStringFormatted(Tokens.PadGiveTo, what, "<color=#AAE6F0>" + who + "</color>");
                }
                if (showHints) text += hintGive;
                AmountPopup.ShowText(this, anchor, text);
                return;
            }
            if (isEquipment)
            {
                if (!showHints) { AmountPopup.Hide(this); return; }   // one action, no amount to show
                AmountPopup.ShowText(this, anchor, hintEquipment);
                return;
            }
            StackModel model = Model(owner);
            int max = MaxAmount(model);
            if (max <= 0) { AmountPopup.Hide(this); return; }
            // Clamps the amount when the stack has shrunk since it was chosen.
            if (amount > max) amount = max;
            AmountPopup.Show(this, anchor, model, Mathf.Max(1, amount), max, showHints ? hintItem : null);
        }

        // After the icon's redraw, so the popup follows the current stack for hover and pad
        // navigation alike.
        private void LateUpdate()
        {
            if (padSelected)
            {
                PadRefresh();
                return;
            }
            // The mouse path redraws only while hovered with an amount chosen. Losing usability or
            // all movable items clears the amount.
            if (amount <= 0 || isEquipment || !hovered) return;
            if (!Usable(out CharacterMaster owner)) { ResetAmount(); return; }
            StackModel model = Model(owner);
            int max = MaxAmount(model);
            if (max <= 0) { ResetAmount(); return; }
            if (amount > max) amount = max;
            AmountPopup.Show(this, (RectTransform)transform, model, amount, max, null);
        }

        internal bool WantsClick(PointerEventData.InputButton button)
        {
            // The comparison is by int because MouseButton values are defined from InputButton.
            // Only the configured button counts, and only on usable slots.
            return (int)button == (int)Settings.dropButton.Value && Usable(out _);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // A click that ends a drag is ignored.
            if (dragging || !WantsClick(eventData.button)) return;
            if (!Usable(out CharacterMaster owner) || !HostReady()) return;
            handledFrame = Time.frameCount;
            if (isEquipment)
            {
                Net.RequestDrop(owner, EquipmentTarget, Index, 1);
                return;
            }
            // With no chosen amount, the drop-all key drops the capped movable amount, and
            // otherwise one item drops.
            int count = amount > 0 ? amount
                : Settings.Held(Settings.dropAllKey) ? MaxAmount(Model(owner)) : 1;
            if (count <= 0) return;
            Net.RequestDrop(owner, Net.Target.Item, Index, count);
            ResetAmount();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // A drag starts only with the drop button and only when drag-to-give or
            // drag-out-to-drop is on. Otherwise OnDrag and OnEndDrag do nothing.
            if ((!Settings.dragToGive.Value && !Settings.dragOutToDrop.Value) || (int)eventData.button != (int)Settings.dropButton.Value) return;
            if (!Usable(out _) || !HostReady()) return;
            // While dragging is set, Update stops stepping and pointer exit keeps the amount.
            dragging = true;
            AmountPopup.Hide(this);
            BeginGhost(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (dragging) MoveGhost(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragging) return;
            dragging = false;
            // The ghost is removed before any check, so no early return leaves it behind. If the
            // slot became unusable, the amount is kept.
            EndGhost();
            if (!Usable(out CharacterMaster owner)) return;

            // The hit under the pointer is resolved upward: a scoreboard strip's item display
            // yields the recipient's inventory and master.
            GameObject over = eventData.pointerCurrentRaycast.gameObject;
            ScoreboardStrip strip = over ? over.GetComponentInParent<ScoreboardStrip>() : null;
            Inventory targetInventory = strip && strip.itemInventoryDisplay
                ? displayInventory?.GetValue(strip.itemInventoryDisplay) as Inventory : null;
            CharacterMaster recipient = targetInventory ? targetInventory.GetComponent<CharacterMaster>() : null;
            int count = isEquipment ? 1 : (amount > 0 ? amount : 1);
            Net.Target target = isEquipment ? EquipmentTarget : Net.Target.Item;
            // Another player's strip gives, if enabled. The owner's own strip does nothing.
            // Anywhere else that is not the owner's own items drops, if enabled.
            if (recipient && recipient != owner)
            {
                if (Settings.dragToGive.Value)
                    Net.RequestGive(owner, target, Index, count, recipient);
            }
            else if (Settings.dragOutToDrop.Value && !recipient && !OverOwnItems(over, owner))
            {
                Net.RequestDrop(owner, target, Index, count);
            }
            ResetAmount();
        }

        /// <summary>The drop is tied to the item bar: only dropping outside the inventory
        /// counts. Other bars of the same player stay yours.</summary>
        private bool OverOwnItems(GameObject over, CharacterMaster owner)
        {
            // Returns true over this icon or its children, or over any item display or equipment
            // icon bound to the owner's inventory. When nothing was hit it returns false, so
            // releasing over empty space drops.
            if (!over) return false;
            if (over.transform.IsChildOf(transform)) return true;
            ItemInventoryDisplay display = over.GetComponentInParent<ItemInventoryDisplay>();
            if (display && displayInventory?.GetValue(display) as Inventory == owner.inventory) return true;
            EquipmentIcon equipment = over.GetComponentInParent<EquipmentIcon>();
            if (equipment && equipmentInventory?.GetValue(equipment) as Inventory == owner.inventory) return true;
            return false;
        }

        private void BeginGhost(PointerEventData eventData)
        {
            // Takes the texture from whichever icon component exists, and it may be null.
            Texture icon = isEquipment ? equipmentIcon?.iconImage?.texture : itemIcon?.image?.texture;
            ghost = new GameObject("JustDropItemsDrag", typeof(RectTransform));
            Overlay.Attach(ghost.transform, transform);
            RawImage image = ghost.AddComponent<RawImage>();
            image.texture = icon;
            // Keeping the ghost out of raycasts lets OnEndDrag's raycast find what lies beneath
            // it.
            image.raycastTarget = false;
            image.color = new Color(1f, 1f, 1f, 0.7f);
            RectTransform rect = (RectTransform)ghost.transform;
            Vector2 size = ((RectTransform)transform).rect.size;
            // Falls back to 48x48 when the icon rect has a squared size of 1 or less, such as (0,
            // 0) before layout.
            rect.sizeDelta = size.sqrMagnitude > 1f ? size : new Vector2(48f, 48f);
            MoveGhost(eventData);
        }

        private void MoveGhost(PointerEventData eventData)
        {
            if (!ghost) return;
            // Maps the screen point into the ghost parent's local space through Overlay.Camera. If
            // the mapping fails, the ghost stays where it was.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    (RectTransform)ghost.transform.parent, eventData.position, Overlay.Camera, out Vector2 point))
                ghost.transform.localPosition = point;
        }

        private void EndGhost()
        {
            // Called from OnDisable and OnEndDrag, and a null ghost is skipped.
            if (ghost) Destroy(ghost);
            ghost = null;
        }
    }
}
