using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace Brateria.Shared
{
    // An orb that flies an item to its recipient, targeting the recipient's hurtbox or, lacking one, its network object.
    internal sealed class ItemFlightOrb : ItemTransferOrb
    {
        internal PickupIndex iconPickup = PickupIndex.none;

        // Lets the caller adjust the effect data before the orb effect spawns.
        internal System.Action<EffectData> decorate;

        // Hands the item to the recipient. Runs as the orb lands; the argument tells whether the stage is ending.
        internal System.Action<bool> deliver;

        // Set on the first landing so the item is never delivered twice.
        internal bool done;

        public override void Begin()
        {
            // An invalid icon pickup or a missing effect prefab falls back to the stock orb look.
            var effect = iconPickup.isValid ? ItemFlight.PickupOrbEffect : null;
            if (!effect)
            {
                // With no real item the base visual is skipped, but the orb still lands after
                // travelDuration.
                if (itemIndex != ItemIndex.None) base.Begin();
                else duration = this.travelDuration;
                return;
            }
            duration = this.travelDuration;
            // With no target the orb shows nothing but still lands and delivers.
            if (!target && !orbEffectTargetObjectOverride) return;
            var data = new EffectData
            {
                origin = this.origin,
                genericFloat = this.duration,
                genericUInt = Util.IntToUintPlusOne(this.iconPickup.value)
            };
            // A network-object override wins over the hurtbox.
            if (orbEffectTargetObjectOverride) data.SetNetworkedObjectReference(orbEffectTargetObjectOverride.gameObject);
            else data.SetHurtBoxReference(target);
            decorate?.Invoke(data);
            EffectManager.SpawnEffect(effect, data, true);
        }

        public override void OnArrival() => ItemFlight.Arrive(this, false);
    }

    // Launches item orbs toward their recipient and delivers each item when its orb lands.
    internal static class ItemFlight
    {
        internal static Vector3 DropPoint(CharacterBody body, Vector3 fallback)
        {
            if (!body) return fallback;
            // The item drops 1.5 units above the body's feet.
            return body.footPosition + Vector3.up * 1.5f;
        }

        internal static bool PickupOrbEffectFound => pickupOrbEffectField != null;

        // Cached from PickupTransferOrb's orb effect prefab on first use.
        static GameObject pickupOrbEffect;
        internal static GameObject PickupOrbEffect
        {
            get
            {
                // Unity's null test is also true for a destroyed prefab, so the field is read
                // again.
                if (!pickupOrbEffect && pickupOrbEffectField != null)
                    pickupOrbEffect = pickupOrbEffectField.GetValue(null) as GameObject;
                return pickupOrbEffect;
            }
        }

        // Orbs still in flight, so they can all be delivered when the stage ends.
        static readonly List<ItemFlightOrb> inFlight = new(64);

        internal static void Launch(ItemFlightOrb orb, CharacterMaster recipient, float travelTime, bool animate, Action<bool> deliver)
        {
            orb.deliver = deliver;
            // Without animation or an OrbManager the item is delivered at once and never enters
            // inFlight.
            if (!animate || !OrbManager.instance) { Arrive(orb, false); return; }
            orb.travelDuration = travelTime;
            // A recipient with no body leaves the orb without a target, so it flies invisibly.
            var targetBody = recipient ? recipient.GetBody() : null;
            // A target without a hurtbox is followed through the body's network identity instead.
            if (targetBody)
            {
                if (targetBody.mainHurtBox) orb.target = targetBody.mainHurtBox;
                else orb.orbEffectTargetObjectOverride = targetBody.networkIdentity;
            }
            inFlight.Add(orb);
            try
            {
                OrbManager.instance.AddOrb(orb);
            }
            catch (Exception ex)
            {
                Log.Error($"Item orb failed to start, delivering at once: {ex}");
                Arrive(orb, false);
            }
        }

        // Delivers every orb still in flight, as when the stage ends.
        internal static void FlushAll()
        {
            if (inFlight.Count == 0) return;
            // A copy is delivered, so callbacks that launch new orbs add to the empty list. Orbs
            // that land later are already done and are skipped.
            var pending = inFlight.ToArray();
            inFlight.Clear();
            for (var i = pending.Length - 1; i >= 0; i--) Arrive(pending[i], true);
        }

        // Every landing path funnels through here, once.
        internal static void Arrive(ItemFlightOrb orb, bool stageEnding)
        {
            if (orb.done) return;
            // done is set before delivery, so a re-entrant call or a throwing deliver still never
            // delivers twice.
            orb.done = true;
            var slot = inFlight.IndexOf(orb);
            if (slot >= 0)
            {
                // Swap-remove is constant time, and the list order is not kept.
                var last = inFlight.Count - 1;
                inFlight[slot] = inFlight[last];
                inFlight.RemoveAt(last);
            }
            try { orb.deliver?.Invoke(stageEnding); }
            catch (Exception ex) { Log.Error($"Item delivery failed: {ex}"); }
        }

        /// <summary>
        /// Resolved once, when ItemFlight is first used. A missing game field leaves this null, so
        /// every orb takes the fallback look.
        /// </summary>
        static readonly FieldInfo pickupOrbEffectField = SharedGameMembers.PickupTransferOrb_orbEffectPrefab.Find();
    }
}
