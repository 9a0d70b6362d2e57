// Stand-in for Rewired: a player with its joysticks, and a gamepad template whose buttons, triggers and stick
// presses the host sets.
using System.Collections.Generic;

namespace Rewired
{
    public enum ControllerType { Keyboard, Mouse, Joystick }

    public interface IControllerTemplateButton { bool value { get; } }
    public interface IControllerTemplateAxis { float value { get; } }
    public interface IControllerTemplateThumbStick { IControllerTemplateButton press { get; } }

    public interface IGamepadTemplate
    {
        IControllerTemplateButton a { get; }
        IControllerTemplateButton b { get; }
        IControllerTemplateButton x { get; }
        IControllerTemplateButton y { get; }
        IControllerTemplateButton leftShoulder1 { get; }
        IControllerTemplateButton rightShoulder1 { get; }
        IControllerTemplateAxis leftShoulder2 { get; }
        IControllerTemplateAxis rightShoulder2 { get; }
        IControllerTemplateThumbStick leftStick { get; }
        IControllerTemplateThumbStick rightStick { get; }
    }

    public sealed class TemplateButton : IControllerTemplateButton { public bool value { get; set; } }
    public sealed class TemplateAxis : IControllerTemplateAxis { public float value { get; set; } }
    public sealed class TemplateThumbStick : IControllerTemplateThumbStick { public IControllerTemplateButton press { get; } = new TemplateButton(); }

    public sealed class GamepadTemplate : IGamepadTemplate
    {
        public IControllerTemplateButton a { get; } = new TemplateButton();
        public IControllerTemplateButton b { get; } = new TemplateButton();
        public IControllerTemplateButton x { get; } = new TemplateButton();
        public IControllerTemplateButton y { get; } = new TemplateButton();
        public IControllerTemplateButton leftShoulder1 { get; } = new TemplateButton();
        public IControllerTemplateButton rightShoulder1 { get; } = new TemplateButton();
        public IControllerTemplateAxis leftShoulder2 { get; } = new TemplateAxis();
        public IControllerTemplateAxis rightShoulder2 { get; } = new TemplateAxis();
        public IControllerTemplateThumbStick leftStick { get; } = new TemplateThumbStick();
        public IControllerTemplateThumbStick rightStick { get; } = new TemplateThumbStick();
    }

    public abstract class Controller { }

    public sealed class Joystick : Controller
    {
        public readonly GamepadTemplate template = new GamepadTemplate();
        public T GetTemplate<T>() where T : class => template as T;
    }

    public sealed class Player
    {
        public sealed class ControllerHelper
        {
            public readonly List<Joystick> Joysticks = new List<Joystick>();
            /// <summary>
            /// The host sets this field directly, while Rewired updates the last active controller
            /// itself from player input.
            /// </summary>
            public Joystick lastActive;
            public Controller GetLastActiveController(ControllerType type) => type == ControllerType.Joystick ? lastActive : null;
        }

        public ControllerHelper controllers { get; } = new ControllerHelper();
    }
}
