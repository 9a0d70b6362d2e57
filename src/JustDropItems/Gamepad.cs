/*
 * Polls the first local user's gamepad and turns buttons into actions on the trade slot the UI has
 * selected. A slot is looked up only when the gamepad setting is on and the gamepad is the active
 * input source. When the selection changes, the old slot gets PadLeave and the new one PadEnter.
 * All buttons are read into now, and Pressed compares them with prev, which Tick copies from now
 * at the end of each call. The button arrays and the repeat timer are static, so every caller
 * shares them.
 */
using RoR2;
using RoR2.UI;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
namespace JustDropItems
{
    internal static class Gamepad
    {
        /// <summary>
        /// Indexed by the PadButton value; Tick fills indices 0 to 9 through Read.
        /// </summary>
        private static readonly bool[] prev = new bool[10];
        private static readonly bool[] now = new bool[prev.Length];
        private const float RepeatDelay = 0.35f;
        private const float RepeatInterval = 0.09f;
        private static TradeSlot current;
        private static float repeatAt;

        internal static void Tick()
        {
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            TradeSlot slot = null;
            MPEventSystem sys = user?.eventSystem;
            if (Settings.gamepadEnabled.Value && sys && sys.currentInputSource == MPEventSystem.InputSource.Gamepad)
            {
                GameObject go = ((EventSystem)sys).currentSelectedGameObject;
                if (go) slot = go.GetComponentInParent<TradeSlot>();
            }
            bool changed = slot != current;
            if (changed)
            {
                if (current) current.PadLeave();
                current = slot;
                if (current) current.PadEnter();
            }
            IGamepadTemplate pad = slot ? Find(user) : null;
            for (int i = 0; i < now.Length; i++) now[i] = pad != null && Read(pad, (PadButton)i);
            // After a selection change, prev is set to now, so a button already held while moving
            // onto a new slot doesn't count as a fresh press there.
            if (changed)
                for (int i = 0; i < now.Length; i++) prev[i] = now[i];
            if (slot && pad != null) Act(slot);
            for (int i = 0; i < now.Length; i++) prev[i] = now[i];
        }

        private static void Act(TradeSlot slot)
        {
            // At most one of give, cancel, drop-all or drop fires per call, in that priority.
            // Amount stepping below is checked on its own.
            if (Pressed(Settings.padGive.Value)) slot.PadToggleGive();
            else if (Pressed(Settings.padCancel.Value)) slot.PadCancel();
            else if (Pressed(Settings.padDropAll.Value)) slot.PadDrop(true);
            else if (Pressed(Settings.padDrop.Value)) slot.PadDrop(false);
            // More wins when both More and Less are held.
            int dir = Held(Settings.padMore.Value) ? 1 : Held(Settings.padLess.Value) ? -1 : 0;
            if (dir == 0) return;
            bool fresh = Pressed(dir > 0 ? Settings.padMore.Value : Settings.padLess.Value);
            // A fresh press steps at once and holds off repeats for 0.35 s; while held, later
            // steps come every 0.09 s. Unscaled time ignores the game's time scale.
            if (!fresh && Time.unscaledTime < repeatAt) return;
            repeatAt = Time.unscaledTime + (fresh ? RepeatDelay : RepeatInterval);
            slot.PadStep(dir, Held(Settings.padFastStep.Value), Held(Settings.padPercentStep.Value));
        }

        private static bool Held(PadButton b) => now[(int)b];
        private static bool Pressed(PadButton b) => now[(int)b] && !prev[(int)b];

        private static IGamepadTemplate Find(LocalUser user)
        {
            Player player = user?.inputPlayer;
            if (player == null) return null;
            // Prefers the last active joystick that has a gamepad template, then the first one in
            // the list that has one.
            if (player.controllers.GetLastActiveController(ControllerType.Joystick) is Joystick j)
            {
                IGamepadTemplate g = j.GetTemplate<IGamepadTemplate>();
                if (g != null) return g;
            }
            foreach (Joystick joystick in player.controllers.Joysticks)
            {
                IGamepadTemplate g = joystick.GetTemplate<IGamepadTemplate>();
                if (g != null) return g;
            }
            return null;
        }

        private static bool Read(IGamepadTemplate pad, PadButton b)
        {
            switch (b)
            {
                case PadButton.A: return pad.a.value;
                case PadButton.B: return pad.b.value;
                case PadButton.X: return pad.x.value;
                case PadButton.Y: return pad.y.value;
                case PadButton.LB: return pad.leftShoulder1.value;
                case PadButton.RB: return pad.rightShoulder1.value;
                // Triggers are analog, so they count as held above half travel.
                case PadButton.LT: return pad.leftShoulder2.value > 0.5f;
                case PadButton.RT: return pad.rightShoulder2.value > 0.5f;
                case PadButton.LeftStick: return pad.leftStick.press.value;
                case PadButton.RightStick: return pad.rightStick.press.value;
                default: return false;
            }
        }
    }
}
