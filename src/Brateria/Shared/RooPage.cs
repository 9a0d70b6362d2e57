using System;
using System.IO;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Brateria.Shared;

/// <summary>
/// The soft dependency on Risk of Options: the page is registered only when that mod is installed, and a failure
/// while registering it is logged rather than breaking the mod.
/// </summary>
internal static class RooPage
{
    /// <summary>
    /// The mod checks for this plugin id among the plugins the chainloader has loaded.
    /// </summary>
    internal const string GUID = "com.rune580.riskofoptions";

    internal static void TryRegister(Action register)
    {
        // Not installed is the common case and is not worth a line.
        if (!Chainloader.PluginInfos.ContainsKey(GUID)) return;
        // The Risk Of Options calls stay inside the delegate, so they run only when that plugin is
        // present.
        try
        {
            register();
        }
        catch (Exception ex)
        {
            // Options added before the failure stay on the page, and the rest of the mod keeps
            // running.
            Log.Error($"Risk Of Options page failed: {ex}");
        }
    }
}

/// <summary>
/// The page body and its option constructors.
/// </summary>
internal static class RooHelper
{
    internal static void Page(string description, string pluginFolder)
    {
        // The icon lives alongside the plugin like every other data file here.
        ModSettingsManager.SetModDescription(description);
        // A missing or undecodable icon leaves the page without a custom icon.
        var icon = LoadIcon(Path.Combine(pluginFolder, "icon.png"));
        if (icon) ModSettingsManager.SetModIcon(icon);
    }

    internal static void CheckBox(ConfigEntry<bool> entry, BaseOptionConfig.IsDisabledDelegate disabled = null)
    {
        ModSettingsManager.AddOption(new CheckBoxOption(entry, new CheckBoxConfig { checkIfDisabled = disabled }));
    }

    internal static void Choice(ConfigEntryBase entry, BaseOptionConfig.IsDisabledDelegate disabled = null)
    {
        ModSettingsManager.AddOption(new ChoiceOption(entry, new ChoiceConfig { checkIfDisabled = disabled }));
    }

    internal static void Key(ConfigEntry<KeyboardShortcut> entry)
    {
        ModSettingsManager.AddOption(new KeyBindOption(entry));
    }

    internal static void IntSlider(ConfigEntry<int> entry, int min, int max, string format = "{0}",
        BaseOptionConfig.IsDisabledDelegate disabled = null)
    {
        // The default "{0}" shows the bare number.
        ModSettingsManager.AddOption(new IntSliderOption(entry, new IntSliderConfig
        {
            min = min,
            max = max,
            formatString = format,
            checkIfDisabled = disabled
        }));
    }

    internal static void Slider(ConfigEntry<float> entry, float min, float max, float step, string format,
        BaseOptionConfig.IsDisabledDelegate disabled = null)
    {
        ModSettingsManager.AddOption(new StepSliderOption(entry, new StepSliderConfig
        {
            min = min,
            max = max,
            increment = step,
            FormatString = format,
            checkIfDisabled = disabled
        }));
    }

    internal static void Text(ConfigEntry<string> entry, BaseOptionConfig.IsDisabledDelegate disabled = null)
    {
        ModSettingsManager.AddOption(new StringInputFieldOption(entry, new InputFieldConfig
        {
            submitOn = InputFieldConfig.SubmitEnum.OnExitOrSubmit,
            checkIfDisabled = disabled
        }));
    }

    // A PNG read off disk into a Sprite. Null when the file is absent or will not decode.
    static Sprite LoadIcon(string path)
    {
        if (!File.Exists(path)) return null;
        // LoadImage resizes this 2x2 texture to the image's size. False means no mipmaps.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) return null;
        // The sprite covers the whole texture, with its pivot at the centre.
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }
}
