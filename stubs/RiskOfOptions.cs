// Stand-in for the Risk of Options plugin: its settings page keeps the description, the icon and each option added.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    /// <summary>
    /// This stub only stores the description, the icon and each option. The real Risk of Options
    /// manager also builds the in-game settings panels from them.
    /// </summary>
    public static class ModSettingsManager
    {
        public static string Description;
        public static UnityEngine.Sprite Icon;
        public static readonly List<BaseOption> Options = new List<BaseOption>();

        public static void SetModDescription(string description) => Description = description;
        public static void SetModIcon(UnityEngine.Sprite icon) => Icon = icon;
        public static void AddOption(BaseOption option) => Options.Add(option);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public delegate bool IsDisabledDelegate();
        public IsDisabledDelegate checkIfDisabled;
    }

    public class CheckBoxConfig : BaseOptionConfig { }
    public class ChoiceConfig : BaseOptionConfig { }
    public class KeyBindConfig : BaseOptionConfig { }

    public class IntSliderConfig : BaseOptionConfig
    {
        public int min, max;
        public string formatString = "{0}";
    }

    public class StepSliderConfig : BaseOptionConfig
    {
        public float min, max, increment;
        public string FormatString = "{0}";
    }

    public class InputFieldConfig : BaseOptionConfig
    {
        public enum SubmitEnum { OnChar, OnSubmit, OnExit, OnExitOrSubmit }
        public SubmitEnum submitOn;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config) { Entry = entry; Config = config; }
        public ConfigEntryBase Entry { get; }
        public BaseOptionConfig Config { get; }
    }

    public class CheckBoxOption : BaseOption { public CheckBoxOption(ConfigEntry<bool> entry, CheckBoxConfig config) : base(entry, config) { } }
    public class ChoiceOption : BaseOption { public ChoiceOption(ConfigEntryBase entry, ChoiceConfig config) : base(entry, config) { } }
    public class KeyBindOption : BaseOption { public KeyBindOption(ConfigEntry<KeyboardShortcut> entry) : base(entry, new KeyBindConfig()) { } }
    public class IntSliderOption : BaseOption { public IntSliderOption(ConfigEntry<int> entry, IntSliderConfig config) : base(entry, config) { } }
    public class StepSliderOption : BaseOption { public StepSliderOption(ConfigEntry<float> entry, StepSliderConfig config) : base(entry, config) { } }
    public class StringInputFieldOption : BaseOption { public StringInputFieldOption(ConfigEntry<string> entry, InputFieldConfig config) : base(entry, config) { } }
}
