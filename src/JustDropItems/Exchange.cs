/*
 * Handles a NetworkUser's requests to move item or equipment copies out of a player's inventory,
 * either onto the ground as pickup droplets or, through a visual flight, into another player's
 * inventory. Drop and Give check their gates in the same order: request rate, the rule switch,
 * ownership, then either CheckStack or the equipment path. Only then do they remove copies, carry
 * recycler and printed marks along, and announce the result. Spawning is deferred: Queue fills a
 * shared pending queue that Tick drains a few droplets per frame. Flush settles flights and
 * returns queued droplets to their owners, parking equipment that finds no free slot in the
 * carried list until a later stage.
 */
using System;
using System.Collections.Generic;
using Brateria.Shared;
using RoR2;
using RoR2.Orbs;
using UnityEngine;

using Target = JustDropItems.Net.Target;
using NoticeType = JustDropItems.Net.NoticeType;
using Reject = JustDropItems.Tokens.Reject;

namespace JustDropItems
{
    // Dropping items onto the ground and giving them to other players.
    internal static class Exchange
    {
        /// <summary>
        /// Measured in unscaled seconds per sender: requests at 1.00 and 1.05 are 0.05 apart, under
        /// 0.08, so TooFast refuses the second.
        /// </summary>
        const float MinRequestInterval = 0.08f;
        /// <summary>
        /// Caps the droplets Tick spawns per call; a drop of 10 copies spawns over four ticks as 3,
        /// 3, 3, 1.
        /// </summary>
        const int DropletsPerTick = 3;

        /// <summary>
        /// Null means stale: the RulesChanged handler clears it and CurrentRules rebuilds it on the
        /// next read.
        /// </summary>
        static Rules rules;
        /// <summary>
        /// Stays null if CreatePickupPrefab found no prototype; Queue still passes it as
        /// prefabOverride.
        /// </summary>
        static GameObject pickupPrefab;
        /// <summary>
        /// The stage that was current when Flush last parked equipment; Tick releases carried
        /// equipment only once Stage.instance differs from it.
        /// </summary>
        static Stage carriedFrom;

        /// <summary>
        /// Rebuilds from config only on the first read after a change, so a new setting applies to
        /// the next request without rebuilding on every check.
        /// </summary>
        internal static Rules CurrentRules {
            get { return rules ?? (rules = Rules.FromConfig()); }
        }

        /// <summary>
        /// Each call adds another subscription to the event, so this belongs in one-time setup.
        /// </summary>
        internal static void Init()
        {
            Settings.RulesChanged += () => rules = null;
        }

        // The pickup the droplets wear: a copy of the base game's GenericPickup prefab.
        internal static void CreatePickupPrefab()
        {
            // Loaded through the legacy resources path; if nothing is found, pickupPrefab stays
            // null.
            var prototype = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/GenericPickup");

            if (!prototype)
            {
                Log.Error("GenericPickup prefab not found: dropped items will use the vanilla prefab.");
                return;
            }

            // The clone is parented under an inactive holder, so it stays inactive in the
            // hierarchy. DontDestroyOnLoad plus HideAndDontSave keep the holder across scene loads
            // and out of the hierarchy.
            var holder = new GameObject("JustDropItemsPrefabs");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;
            holder.SetActive(false);

            pickupPrefab = UnityEngine.Object.Instantiate(prototype, holder.transform);
            pickupPrefab.name = "JustDropItemsPickup";
            // Every droplet spawned from this prefab therefore carries a DroppedPickup component.
            pickupPrefab.AddComponent<DroppedPickup>();
        }

        /// <summary>
        /// Unlike Flush, this discards queued droplets and carried equipment without giving
        /// anything back to owners.
        /// </summary>
        internal static void Reset()
        {
            pending.Clear();
            carried.Clear();
            lastRequest.Clear();
            Recycling.Reset();
        }

        /// <summary>
        /// The timestamp moves only when a request passes. At 0.05-second spam, 1.00 passes, 1.05
        /// is refused against 1.00, and 1.10 passes.
        /// </summary>
        static bool TooFast(NetworkUser sender)
        {
            float now = Time.unscaledTime;

            if (lastRequest.TryGetValue(sender, out float last) && now - last < MinRequestInterval)
                return true;

            lastRequest[sender] = now;
            return false;
        }

        static bool IsPlayer(CharacterMaster m)
        {
            // Unity's bool conversion also treats destroyed objects as false, so a despawned
            // master fails here.
            return m && m.inventory && m.playerCharacterMasterController;
        }

        static bool IsAlive(CharacterMaster m)
        {
            // A master without a body, without a health component, or whose health reports dead
            // counts as not alive.
            var body = m ? m.GetBody() : null;
            return body && body.healthComponent && body.healthComponent.alive;
        }

        /// <summary>
        /// A non-player owner is NothingThere, and acting on yourself always passes. Acting on
        /// someone else depends on takeFrom. HostAll lets only a sender that is the local player
        /// through, and Everyone lets anyone through. Any other mode refuses.
        /// </summary>
        static Reject CheckOwner(NetworkUser sender, CharacterMaster owner)
        {
            if (!IsPlayer(owner))
                return Reject.NothingThere;

            if (sender.master == owner)
                return Reject.None;

            switch (CurrentRules.takeFrom)
            {
                case TakeFromMode.HostAll:
                    return sender.isLocalPlayer ? Reject.None : Reject.NotYours;
                case TakeFromMode.Everyone:
                    return Reject.None;
                default:
                    return Reject.NotYours;
            }
        }

        /// <summary>
        /// Name for log lines: the display name, else the English body name, else "Player". A
        /// lookup that just returns the token itself is treated as no name.
        /// </summary>
        internal static string NameOf(CharacterMaster m)
        {
            if (!m || !m.playerCharacterMasterController)
                return string.Empty;

            string name = m.playerCharacterMasterController.GetDisplayName();
            if (!string.IsNullOrWhiteSpace(name))
                return name;

            var baseBody = m.bodyPrefab ? m.bodyPrefab.GetComponent<CharacterBody>() : null;
            string designation = baseBody ? Language.GetString(baseBody.baseNameToken, "en") : null;
            return !string.IsNullOrWhiteSpace(designation) && designation != baseBody.baseNameToken
                ? designation
                : "Player";
        }

        // What travels on the wire: the display name, or the body's name token marked
        // with the survivor marker so the other side can resolve it in its own language.
        internal static string NetName(CharacterMaster m)
        {
            if (!m || !m.playerCharacterMasterController)
                return string.Empty;

            // Unlike NameOf, the body token is sent unresolved; "Player" is used only when there
            // is no body prefab.
            string name = m.playerCharacterMasterController.GetDisplayName();
            if (!string.IsNullOrWhiteSpace(name))
                return name;

            var baseBody = m.bodyPrefab ? m.bodyPrefab.GetComponent<CharacterBody>() : null;
            return baseBody ? Notices.SurvivorMarker + baseBody.baseNameToken : "Player";
        }

        internal static string NameOf(NetworkUser user)
        {
            if (!user)
                return string.Empty;

            string name = NameOf(user.master);
            // For a player master NameOf never returns empty, so userName is used only when the
            // master is missing or not a player.
            return name.Length > 0 ? name : string.IsNullOrWhiteSpace(user.userName) ? "Player" : user.userName;
        }

        // The shared validation every stackable command goes through.

        static bool CheckStack(NetworkUser sender, CharacterMaster owner, int index, int requested,
            bool drop, KindOrder order, out ItemIndex item, out StackModel model, out int amount)
        {
            // The out values are set first so every early return leaves defaults. Each failure
            // sends its own reject to the sender, and callers simply return on false.
            item = (ItemIndex)index;
            model = default;
            amount = 0;

            if (!ItemCatalog.IsIndexValid(ref item))
            {
                // The index itself is unusable, so the reject carries -1 instead of echoing it.
                Net.SendReject(sender, Reject.NothingThere, Target.Item, -1);
                return false;
            }

            // The drop flag lets the rules allow an item for dropping but not for giving, or the
            // other way round.
            var rejected = CurrentRules.CheckItem(item, drop);
            if (rejected != Reject.None)
            {
                Net.SendReject(sender, rejected, Target.Item, index);
                return false;
            }

            // The order argument decides which kinds of copies are counted as moved first when the
            // stack is later split.
            model = StackModel.Of(owner.inventory, item, CurrentRules, order);

            if (model.Total == 0)
            {
                Net.SendReject(sender, Reject.NothingThere, Target.Item, index);
                return false;
            }

            int movable = model.Movable;

            // There are copies, but none can move. If all of them are shared copies the reason is
            // SharedOnly; otherwise it is NoCopies.
            if (movable == 0)
            {
                bool sharedOnly = model.shared > 0 && model.permanent + model.ethereal + model.temporary == 0;
                Net.SendReject(sender, sharedOnly ? Reject.SharedOnly : Reject.NoCopies, Target.Item, index);
                return false;
            }

            // The amount is the request bounded by what can move and by the per-action limit from
            // the rules.
            amount = Amount.ClampRequest(requested, movable, CurrentRules.maxPerAction);
            return true;
        }

        // ---- from yourself onto the ground -------------------------------------------------

        static void TakeCopies(Inventory inv, ItemIndex item, int p, int e, int t, List<float> tempValues)
        {
            // Permanent and rented copies leave by count. Temporary copies draw from a single
            // float bank.
            if (p > 0) inv.RemoveItemPermanent(item, p);
            if (e > 0) inv.RemoveItemRented(item, e);

            if (t <= 0)
                return;

            float bank = inv.GetTempItemRawValue(item);
            float taken = 0f;

            // Each temporary copy takes at most 1.0 of the bank. With a bank of 2.4 and t = 3, the
            // shares are 1, 1 and 0.4. With t = 4 the loop stops after three, which is why callers
            // recount from tempValues.
            for (int i = 0; i < t; i++)
            {
                float share = Mathf.Min(1f, bank - taken);
                if (share <= 0f) break;
                tempValues.Add(share);
                taken += share;
            }

            // The bank is debited once, by exactly the sum handed out.
            if (taken > 0f)
                inv.RemoveItemTemp(item, taken);
        }

        internal static void Drop(NetworkUser sender, CharacterMaster owner, Target target, int index,
            int requested, KindOrder order = KindOrder.PermanentEtherealTemporary)
        {
            // AltEquipment becomes Equipment plus a flag, so TakeEquipment checks the other
            // equipment location first.
            bool alternate = target == Target.AltEquipment;
            if (alternate) target = Target.Equipment;

            // These early rejects always report Target.Item and index -1, whatever was asked for.
            if (TooFast(sender)) { Net.SendReject(sender, Reject.TooFast, Target.Item, -1); return; }
            if (!CurrentRules.allowDrop) { Net.SendReject(sender, Reject.DropDisabled, Target.Item, -1); return; }

            var rejected = CheckOwner(sender, owner);
            if (rejected != Reject.None) { Net.SendReject(sender, rejected, Target.Item, -1); return; }

            // The drop leaves from the owner's body, or from the sender's when the owner is down.
            var body =
                IsAlive(owner) ? owner.GetBody()
                : sender.master && IsAlive(sender.master) ? sender.master.GetBody()
                : null;

            // Neither the owner nor the sender has a living body to drop from.
            if (!body)
            {
                Net.SendReject(sender, Reject.NeedsBody, Target.Item, -1);
                return;
            }

            // The aim is flattened to the ground plane. If almost nothing is left (squared length
            // under 0.01, so looking nearly straight up or down), the body's forward is used
            // instead.
            Vector3 position = body.corePosition;
            Vector3 aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            aim.y = 0f;
            if (aim.sqrMagnitude < 0.01f) aim = body.transform.forward;
            aim.Normalize();

            // Equipment branches off here and never goes through CheckStack.
            if (target == Target.Equipment) { DropEquipment(sender, owner, index, position, aim, alternate); return; }
            if (!CheckStack(sender, owner, index, requested, true, order, out var item, out var model, out var amount))
                return;

            // The amount is divided into permanent, ethereal and temporary counts in the kind
            // order CheckStack used.
            model.Split(amount, out int p, out int e, out int t);

            // Both take the stack total read before anything is removed, together with the amount
            // that moves. They run before TakeCopies changes the inventory.
            int marks = Recycling.TakeItemMarks(owner, item, model.Total, amount);
            int printedMarks = Recycling.TakePrinted(owner, item, model.Total, amount);

            var temps = new List<float>(t);
            TakeCopies(owner.inventory, item, p, e, t, temps);
            t = temps.Count; // The temporary bank can run out right at the end.

            // Returns p + e + temporary copies actually taken, one droplet each.
            int count = QueueCopies(owner, item, p, e, temps, marks, printedMarks, position, aim);

            if (Log.Verbose)
                Log.Info(NameOf(sender) + " dropped " + count + " " + ItemCatalog.GetItemDef(item).name
                    + " from " + NameOf(owner) + " (permanent " + p + ", ethereal " + e + ", temporary " + t
                    + ", recycler marks " + marks + ", printed " + printedMarks + ")");

            // Names go out in wire form so each client can resolve survivor tokens in its own
            // language.
            if (Settings.announceDrops.Value)
                Net.BroadcastNotice(NoticeType.Dropped, NetName(sender.master), NetName(owner), string.Empty,
                    Target.Item, index, p, e, t);
        }

        // One droplet per physical copy; each temporary copy keeps its own decay value.
        static int QueueCopies(CharacterMaster owner, ItemIndex item, int p, int e, List<float> temps,
            int marks, int printedMarks, Vector3 origin, Vector3 aim)
        {
            // Droplets are laid out by index. With p = 2, e = 1 and temps [1, 0.4], indices 0 and
            // 1 are permanent, 2 is rented, 3 decays from 1 and 4 from 0.4.
            PickupIndex pickupIndex = PickupCatalog.FindPickupIndex(item);
            int count = p + e + temps.Count;

            for (int i = 0; i < count; i++)
            {
                var pickup = new UniquePickup(pickupIndex) { ignoreArtifactBasedPickupReplacements = true };

                if (i >= p && i < p + e)
                    pickup.isRental = true;
                else if (i >= p + e)
                    pickup.decayValue = temps[i - p - e];

                // Recycler and printed flags go to the first marks and printedMarks droplets,
                // whatever their kind. Each droplet gets its own direction in the fan.
                Queue(owner, pickup, Recycling.FlagFor(i < marks), i < printedMarks, origin, Fan(aim, i, count));
            }

            return count;
        }

        static void DropEquipment(NetworkUser sender, CharacterMaster owner, int index,
            Vector3 origin, Vector3 aim, bool alternate)
        {
            // The raw index is cast unchecked; CheckEquipment and TakeEquipment decide whether it
            // means anything.
            var equipment = (EquipmentIndex)index;
            var rejected = CurrentRules.CheckEquipment(equipment);

            if (rejected != Reject.None) { Net.SendReject(sender, rejected, Target.Equipment, index); return; }

            if (!TakeEquipment(owner.inventory, equipment, alternate))
            {
                Net.SendReject(sender, Reject.NothingThere, Target.Equipment, index);
                return;
            }

            // The mark is taken only after the equipment has actually been removed, so a failed
            // removal leaves marks untouched.
            bool marked = Recycling.TakeEquipmentMark(owner, equipment);
            var pickup = new UniquePickup(PickupCatalog.FindPickupIndex(equipment)) { ignoreArtifactBasedPickupReplacements = true };
            // A single droplet: Fan with n = 1 gives angle 0, straight along the aim.
            Queue(owner, pickup, Recycling.FlagFor(marked), false, origin, Fan(aim, 0, 1));

            if (Log.Verbose)
                Log.Info(NameOf(sender) + " dropped equipment " + EquipmentCatalog.GetEquipmentDef(equipment).name
                    + " from " + NameOf(owner));

            if (Settings.announceDrops.Value)
                Net.BroadcastNotice(NoticeType.Dropped, NetName(sender.master), NetName(owner), string.Empty,
                    Target.Equipment, index, 1, 0, 0);
        }

        /// <summary>
        /// Search order is the alternate location if asked, then the current equipment, then every
        /// slot and set. Only the first match is cleared. None is always refused.
        /// </summary>
        static bool TakeEquipment(Inventory inv, EquipmentIndex equipment, bool alternate)
        {
            if (equipment == EquipmentIndex.None)
                return false;

            if (alternate)
            {
                // With more than one accessible equipment set, the alternate is the next set;
                // otherwise it is the next slot.
                var other = inv.accessibleEquipmentSetCount > 1 ? inv.nextSetEquipmentLocation : inv.nextSlotEquipmentLocation;
                if (inv.IsEquipmentLocationInBounds(ref other) && inv.GetEquipmentIndex(ref other) == equipment)
                {
                    inv.SetEquipmentIndex(EquipmentIndex.None, ref other);
                    return true;
                }
            }

            if (inv.currentEquipmentIndex == equipment)
            {
                inv.SetEquipmentIndex(EquipmentIndex.None, true);
                return true;
            }

            for (uint slot = 0; slot < inv.equipmentSlotCount; slot++)
            {
                for (uint set = 0; set < inv.equipmentSetCount; set++)
                {
                    var location = new EquipmentLocation { slot = slot, set = set };
                    if (inv.GetEquipmentIndex(ref location) != equipment)
                        continue;

                    inv.SetEquipmentIndex(EquipmentIndex.None, ref location);
                    return true;
                }
            }

            return false;
        }

        static Vector3 Fan(Vector3 aim, int i, int n)
        {
            // The spread is 12 degrees per gap, capped at 90. For n = 4 the span is 36 and the
            // angles are -18, -6, 6 and 18. For n = 10, 108 is capped to 90, giving steps of 10.
            // The speed is 8 along the aim plus 15 upward.
            float span = n <= 1 ? 0f : Mathf.Min(90f, 12f * (n - 1));
            float angle = n <= 1 ? 0f : -span / 2f + span * i / (n - 1);
            return Quaternion.AngleAxis(angle, Vector3.up) * aim * 8f + Vector3.up * 15f;
        }

        static void Queue(CharacterMaster owner, UniquePickup pickup, bool recycled, bool printed, Vector3 position, Vector3 velocity)
        {
            // Nothing spawns here; Tick creates the droplet from this info later, a few per frame.
            var info = new GenericPickupController.CreatePickupInfo
            {
                position = position,
                rotation = Quaternion.identity,
                pickup = pickup,
                prefabOverride = pickupPrefab,
                recycled = recycled,
                duplicated = printed
            };

            // The owner is kept so Flush can hand the copy back if it never spawns.
            pending.Enqueue(new PendingDroplet { info = info, position = position, velocity = velocity, owner = owner });
        }

        // ---- into another inventory ---------------------------------------------------------

        internal static void Give(NetworkUser sender, CharacterMaster owner, Target target, int index, int requested,
            CharacterMaster recipient, KindOrder order = KindOrder.PermanentEtherealTemporary)
        {
            // Give runs the same rate, switch and owner gates as Drop before its recipient checks.
            bool alternate = target == Target.AltEquipment;
            if (alternate) target = Target.Equipment;

            if (TooFast(sender)) { Net.SendReject(sender, Reject.TooFast, Target.Item, -1); return; }
            if (!CurrentRules.allowGive) { Net.SendReject(sender, Reject.GiveDisabled, Target.Item, -1); return; }

            var rejected = CheckOwner(sender, owner);
            if (rejected != Reject.None) { Net.SendReject(sender, rejected, Target.Item, -1); return; }

            // The recipient must be a connected player, must not be the owner, and may be dead
            // only if the rules allow it.
            if (!IsPlayer(recipient) || !recipient.playerCharacterMasterController.isConnected)
            { Net.SendReject(sender, Reject.NoTarget, Target.Item, -1); return; }

            if (recipient == owner) { Net.SendReject(sender, Reject.TargetSelf, Target.Item, -1); return; }
            if (!IsAlive(recipient) && !CurrentRules.allowGiveToDead)
            { Net.SendReject(sender, Reject.TargetDead, Target.Item, -1); return; }

            bool giverAlive = IsAlive(owner);
            if (!giverAlive && !CurrentRules.allowGiveWhileDead)
            { Net.SendReject(sender, Reject.DeadGiver, Target.Item, -1); return; }

            // A dead giver's flight starts at the spot where they died.
            Vector3 origin = giverAlive ? owner.GetBody().corePosition : owner.deathFootPosition;

            if (target == Target.Equipment) { GiveEquipment(sender, owner, index, recipient, origin, alternate); return; }
            if (!CheckStack(sender, owner, index, requested, false, order, out var item, out var model, out var amount))
                return;

            model.Split(amount, out int p, out int e, out int t);

            int marks = Recycling.TakeItemMarks(owner, item, model.Total, amount);
            int printedMarks = Recycling.TakePrinted(owner, item, model.Total, amount);

            var temps = new List<float>(t);
            TakeCopies(owner.inventory, item, p, e, t, temps);
            t = temps.Count;

            // Temporary copies are granted as one summed value: temps [1, 0.4] give 1.4.
            float tempSum = 0f;
            foreach (float value in temps) tempSum += value;

            // Captured now, so it can serve as the fallback if the recipient's body is gone when
            // the flight lands.
            Vector3 seen = LastSeen(recipient, origin);

            // The callback uses the counts, temps and marks captured here, since the giver's
            // inventory was already debited before launch.
            Launch(origin, recipient, PickupCatalog.FindPickupIndex(item), item, deliver: arrived =>
            {
                if (Left(recipient))
                {
                    // The recipient left mid-flight, so the copies fall as droplets still owned by
                    // the giver. Flush would return them to the giver, not the recipient.
                    QueueCopies(owner, item, p, e, temps, marks, printedMarks,
                        LastSeen(recipient, seen), Vector3.forward);
                }
                else
                {
                    // Marks and printed counts follow the copies into the recipient's inventory.
                    Grant(recipient, item, p, e, tempSum, temps.Count, Settings.notify.Value);
                    Recycling.AddItemMarks(recipient, item, marks);
                    Recycling.AddPrinted(recipient, item, printedMarks);
                }
            });

            if (Log.Verbose)
                Log.Info(NameOf(sender) + " gave " + (p + e + t) + " " + ItemCatalog.GetItemDef(item).name
                    + " from " + NameOf(owner) + " to " + NameOf(recipient)
                    + " (permanent " + p + ", ethereal " + e + ", temporary " + t + ", recycler marks " + marks
                    + ", printed " + printedMarks + ")");

            if (Settings.announceGives.Value)
                Net.BroadcastNotice(NoticeType.Gave, NetName(sender.master), NetName(owner), NetName(recipient),
                    Target.Item, index, p, e, t);
        }

        // The target quit during the flight: the delivery goes onto the floor where they
        // were last seen.
        static bool Left(CharacterMaster m)
        {
            // True if the master is gone, lacks an inventory or player controller, or is no longer
            // connected.
            return !m || !m.inventory || !m.playerCharacterMasterController || !m.playerCharacterMasterController.isConnected;
        }

        static Vector3 LastSeen(CharacterMaster m, Vector3 fallback)
        {
            return ItemFlight.DropPoint(m ? m.GetBody() : null, fallback);
        }

        // Grants through the arrival behaviour of ItemTransferOrb, then optionally
        // sends the pickup message.
        static void Grant(CharacterMaster to, ItemIndex item, int p, int e, float temp, int tempCopies, bool notify)
        {
            // One arrival call grants all three kinds at once; isPickup is false.
            ItemTransferOrb.DefaultOnArrivalBehavior(new ItemTransferOrb
            {
                inventoryToGrantTo = to.inventory,
                itemIndex = item,
                stack = p,
                rentalStack = e,
                tempStack = temp,
                isPickup = false
            });

            if (!notify)
                return;

            // The notice shows the kind with strictly the most copies. With p = 1, e = 0 and 3
            // temporary copies it reads as temporary. When p = e = 2 with none temporary, no kind
            // is strictly largest, so it stays normal.
            bool tempRead = tempCopies > p && tempCopies > e;

            var body = to.GetBody();
            if (body)
                body.OnPickup(tempRead ? CharacterBody.PickupClass.Temporary : CharacterBody.PickupClass.Normal);

            var pickup = new UniquePickup(PickupCatalog.FindPickupIndex(item))
            {
                decayValue = tempRead ? 1f : 0f,
                isRental = e > p && e > tempCopies
            };

            // The message reports the total of all copies given.
            GenericPickupController.SendPickupMessage(to, pickup, p + e + tempCopies);
        }

        static void GiveEquipment(NetworkUser sender, CharacterMaster owner, int index,
            CharacterMaster recipient, Vector3 origin, bool alternate)
        {
            var equipment = (EquipmentIndex)index;
            var rejected = CurrentRules.CheckEquipment(equipment);

            if (rejected != Reject.None) { Net.SendReject(sender, rejected, Target.Equipment, index); return; }

            // The recipient's equipment slot has to be free.
            if (recipient.inventory.currentEquipmentIndex != EquipmentIndex.None)
            {
                // This check runs before TakeEquipment, so a full slot refuses without taking
                // anything from the giver. The recipient's name goes with the reject.
                Net.SendReject(sender, Reject.TargetEquipmentFull, Target.Equipment, index, NetName(recipient));
                return;
            }

            if (!TakeEquipment(owner.inventory, equipment, alternate))
            {
                Net.SendReject(sender, Reject.NothingThere, Target.Equipment, index);
                return;
            }

            // As with dropping, the mark is taken only after the equipment has been removed.
            bool marked = Recycling.TakeEquipmentMark(owner, equipment);
            var pickupIndex = PickupCatalog.FindPickupIndex(equipment);
            Vector3 seen = LastSeen(recipient, origin);

            // ItemIndex.None tells Launch to show the equipment's pickup icon.
            Launch(origin, recipient, pickupIndex, ItemIndex.None, deliver: arrived =>
            {
                if (Left(recipient))
                {
                    // Owned by the giver, so a Flush before spawning returns it to the giver.
                    Queue(owner, new UniquePickup(pickupIndex) { ignoreArtifactBasedPickupReplacements = true },
                        Recycling.FlagFor(marked), false, LastSeen(recipient, seen), Vector3.up * 5f);
                    return;
                }

                // The slot was free at launch but is checked again on landing.
                if (recipient.inventory.currentEquipmentIndex == EquipmentIndex.None)
                {
                    recipient.inventory.SetEquipmentIndex(equipment, false);

                    if (marked) Recycling.MarkEquipment(recipient, equipment);

                    if (Settings.notify.Value)
                        GenericPickupController.SendPickupMessage(recipient, new UniquePickup(pickupIndex));
                    return;
                }

                // Someone took the slot mid-air: the equipment falls where they are now.
                Vector3 dropAt = ItemFlight.DropPoint(recipient.GetBody(), origin);
                // This droplet is owned by the recipient, so Flush would return it to them, or
                // carry it if their slot stays full.
                Queue(recipient, new UniquePickup(pickupIndex) { ignoreArtifactBasedPickupReplacements = true },
                    Recycling.FlagFor(marked), false, dropAt, Vector3.up * 5f);
            });

            if (Log.Verbose)
                Log.Info(NameOf(sender) + " gave equipment " + EquipmentCatalog.GetEquipmentDef(equipment).name
                    + " from " + NameOf(owner) + " to " + NameOf(recipient));

            if (Settings.announceGives.Value)
                Net.BroadcastNotice(NoticeType.Gave, NetName(sender.master), NetName(owner), NetName(recipient),
                    Target.Equipment, index, 1, 0, 0);
        }

        // ---- flight --------------------------------------------------------------------

        // Sends the visual flight towards the recipient; equipment shows its pickup icon.
        static void Launch(Vector3 origin, CharacterMaster recipient, PickupIndex pickup, ItemIndex item,
            Action<bool> deliver)
        {
            // The item index is None for equipment, which is when the pickup icon is set instead.
            var visual = new ItemFlightOrb { origin = origin, itemIndex = item, stack = 0 };
            if (item == ItemIndex.None)
                visual.iconPickup = pickup;

            // Travel time and animation come from settings; deliver runs when the flight finishes.
            ItemFlight.Launch(visual, recipient, Settings.travelTime.Value, Settings.animation.Value, deliver);
        }

        // Settles everything still in flight or queued, handing queued droplets back
        // to their owners.
        internal static void Flush()
        {
            // Flights still in the air deliver now.
            ItemFlight.FlushAll();

            // Queued droplets go back into their owners' inventories.
            while (pending.Count > 0)
            {
                // Droplets whose owner or inventory is gone, or whose pickup def can't be found,
                // are dropped without a trace.
                var droplet = pending.Dequeue();
                var owner = droplet.owner;

                if (!owner || !owner.inventory) continue;

                var pickup = PickupCatalog.GetPickupDef(droplet.info.pickup.pickupIndex);
                if (pickup == null) continue;

                if (pickup.itemIndex != ItemIndex.None)
                {
                    var unique = droplet.info.pickup;
                    // Each droplet returns exactly one copy of its own kind; a temporary copy
                    // returns with its own decay value.
                    if (unique.isRental) owner.inventory.GiveItemRented(pickup.itemIndex, 1);
                    else if (unique.isTempItem) owner.inventory.GiveItemTemp(pickup.itemIndex, unique.decayValue);
                    else owner.inventory.GiveItemPermanent(pickup.itemIndex, 1);

                    // Recycler marks come back only in OncePerItem mode, the one that keeps them.
                    if (droplet.info.recycled && Settings.recycler.Value == RecyclerMode.OncePerItem)
                        Recycling.AddItemMarks(owner, pickup.itemIndex, 1);
                    // Printed marks always come back, unlike recycler marks.
                    if (droplet.info.duplicated)
                        Recycling.AddPrinted(owner, pickup.itemIndex, 1);
                }
                else if (pickup.equipmentIndex != EquipmentIndex.None)
                {
                    // Equipment goes back only into an empty current slot.
                    if (owner.inventory.currentEquipmentIndex == EquipmentIndex.None)
                    {
                        owner.inventory.SetEquipmentIndex(pickup.equipmentIndex, false);
                        if (droplet.info.recycled && Settings.recycler.Value == RecyclerMode.OncePerItem)
                            Recycling.MarkEquipment(owner, pickup.equipmentIndex);
                    }
                    else
                    {
                        // No free slot: the equipment is carried over to the next stage.
                        carried.Add(droplet);
                        // Records the current stage so Tick waits until a different one is loaded.
                        carriedFrom = Stage.instance;
                    }
                }
            }
        }

        // Spawns a few queued droplets per frame and, once a new stage stands, drops the
        // carried equipment at its owner's feet.
        internal static void Tick()
        {
            // Spawns up to DropletsPerTick droplets. A droplet whose creation throws is logged and
            // lost, and the loop continues.
            for (int i = 0; i < DropletsPerTick && pending.Count > 0; i++)
            {
                var droplet = pending.Dequeue();

                try
                {
                    PickupDropletController.CreatePickupDroplet(droplet.info, droplet.position, droplet.velocity);
                }
                catch (Exception exception)
                {
                    Log.Error(exception);
                }
            }

            // Nothing happens while nothing is carried, no stage exists, or the stage is still the
            // one Flush ran on.
            if (carried.Count == 0 || !Stage.instance || Stage.instance == carriedFrom)
                return;

            // Walks backwards so RemoveAt doesn't shift the entries still to visit.
            for (int i = carried.Count - 1; i >= 0; i--)
            {
                var droplet = carried[i];

                // The owner no longer exists, so the equipment is discarded.
                if (!droplet.owner)
                {
                    carried.RemoveAt(i);
                    continue;
                }

                if (!IsAlive(droplet.owner))
                    continue; // Still downed: keep waiting

                var body = droplet.owner.GetBody();
                if (body.currentVehicle)
                    continue; // In a vehicle: wait for the exit

                // Removed here and queued again; the first loop spawns it on a later tick.
                carried.RemoveAt(i);

                // The drop point is wherever they stand now.
                droplet.position = droplet.info.position = ItemFlight.DropPoint(body, body.footPosition);
                droplet.velocity = Vector3.up * 5f;
                pending.Enqueue(droplet);
            }
        }

        /// <summary>
        /// Keyed by NetworkUser; entries leave only through Reset.
        /// </summary>
        static readonly Dictionary<NetworkUser, float> lastRequest = new Dictionary<NetworkUser, float>();
        /// <summary>
        /// FIFO: Tick spawns droplets in the order they were queued.
        /// </summary>
        static readonly Queue<PendingDroplet> pending = new Queue<PendingDroplet>();

        // Equipment that found no free slot, waiting for its owner on the next stage.
        static readonly List<PendingDroplet> carried = new List<PendingDroplet>();

        /// <summary>
        /// A value type: reading one out of the queue or the list gives a copy.
        /// </summary>
        struct PendingDroplet
        {
            /// <summary>
            /// The pickup inside decides the kind Flush returns; its recycled and duplicated flags
            /// bring marks back.
            /// </summary>
            public GenericPickupController.CreatePickupInfo info;
            public Vector3 position;
            public Vector3 velocity;
            /// <summary>
            /// Who gets the copy back in Flush: the giver for drops and left recipients, the
            /// recipient when their slot was taken mid-flight.
            /// </summary>
            public CharacterMaster owner;
        }
    }
}
