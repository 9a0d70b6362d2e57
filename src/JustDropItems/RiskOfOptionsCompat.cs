/*
 * Registers the mod's settings on the Risk of Options page: one page call with the description
 * text and plugin folder, then one RooHelper call per config entry, picked by the entry's kind
 * (choice, key, integer slider, float slider, checkbox or text).
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Brateria.Shared;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using UnityEngine;

namespace JustDropItems;

/// <summary>
/// Registers the settings with Risk of Options.
/// </summary>
internal static class RiskOfOptionsCompat
{
    // Not inlined or optimized away: its IL type must not reference RiskOfOptions, or the runtime
    // would try to resolve that assembly even when the compat is skipped.
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public static void Register(string pluginFolder)
    {
        // The page text tells players that controls and the popup are their own settings while the
        // rules come from the host; pluginFolder is passed along with it.
        RooHelper.Page("Drop items from your inventory or share them with teammates. Hover an item in the scoreboard and turn the wheel (or select it with the gamepad) to choose the amount. Controls and the window are your own settings; the rules are the host's.", pluginFolder);
        // Input: the mouse button and every key/step that acts on it.
        RooHelper.Choice(Settings.dropButton);
        RooHelper.Key(Settings.dropAllKey);
        // wheelStep, fastStep and percentStep all share the 1 to 50 integer range.
        RooHelper.IntSlider(Settings.wheelStep, 1, 50);
        RooHelper.Key(Settings.fastStepKey);
        RooHelper.IntSlider(Settings.fastStep, 1, 50);
        RooHelper.Key(Settings.percentStepKey);
        // The "{0}%" format shows the value as a percentage, so 10 reads as "10%".
        RooHelper.IntSlider(Settings.percentStep, 1, 50, "{0}%");
        RooHelper.CheckBox(Settings.invertWheel);
        // A float range from 0 to 1 in 0.05 steps; the format renders 0.25 as "0.25 s".
        RooHelper.Slider(Settings.boundaryPause, 0f, 1f, 0.05f, "{0:0.00} s");
        RooHelper.CheckBox(Settings.resetOnLeave);
        RooHelper.CheckBox(Settings.dragToGive);
        RooHelper.CheckBox(Settings.dragOutToDrop);
        // The inventory popup.
        RooHelper.Choice(Settings.popupSide);
        // Scale from 0.5 to 2 in 0.05 steps, shown as "1.25x" for 1.25.
        RooHelper.Slider(Settings.popupScale, 0.5f, 2f, 0.05f, "{0:0.00}x");
        RooHelper.CheckBox(Settings.showBreakdown);
        RooHelper.Choice(Settings.barOrder);
        // Opacity has a floor of 0.3, so the slider cannot go below 0.3.
        RooHelper.Slider(Settings.popupOpacity, 0.3f, 1f, 0.01f, "{0:0.00}");
        RooHelper.CheckBox(Settings.animation);
        // The extra delegate is true while animation is off, which ties travelTime (0.1 to 5 s) to
        // the animation checkbox above.
        RooHelper.Slider(Settings.travelTime, 0.1f, 5f, 0.1f, "{0:0.0} s", () => !Settings.animation.Value);
        RooHelper.CheckBox(Settings.notify);
        RooHelper.Choice(Settings.takeFrom);
        // Gameplay rules, one group per concern.
        RooHelper.CheckBox(Settings.allowDrop);
        RooHelper.CheckBox(Settings.allowGive);
        RooHelper.CheckBox(Settings.allowGiveToDead);
        RooHelper.CheckBox(Settings.allowGiveWhileDead);
        // The widest integer range on the page, 1 to 1000.
        RooHelper.IntSlider(Settings.maxPerAction, 1, 1000);
        RooHelper.CheckBox(Settings.allowEquipment);
        RooHelper.CheckBox(Settings.allowLunar);
        RooHelper.CheckBox(Settings.allowVoid);
        RooHelper.CheckBox(Settings.allowQuest);
        RooHelper.CheckBox(Settings.allowHallowed);
        RooHelper.CheckBox(Settings.allowHex);
        RooHelper.CheckBox(Settings.allowPages);
        RooHelper.CheckBox(Settings.allowMeals);
        RooHelper.CheckBox(Settings.allowAspects);
        RooHelper.CheckBox(Settings.allowTemporary);
        RooHelper.CheckBox(Settings.allowEthereal);
        RooHelper.CheckBox(Settings.allowGiveConsumed);
        // The blacklist is the only free-text entry.
        RooHelper.Text(Settings.blacklist);
        // Recycling, chat commands and announcements.
        RooHelper.Choice(Settings.recycler);
        RooHelper.CheckBox(Settings.chatCommands);
        RooHelper.CheckBox(Settings.announceDrops);
        RooHelper.CheckBox(Settings.announceGives);
        // Diagnostics and the gamepad.
        RooHelper.CheckBox(Settings.verbose);
        RooHelper.CheckBox(Settings.gamepadEnabled);
        // Gamepad actions are registered as choices, unlike the keyboard bindings above, which use
        // Key.
        RooHelper.Choice(Settings.padDrop);
        RooHelper.Choice(Settings.padDropAll);
        RooHelper.Choice(Settings.padGive);
        RooHelper.Choice(Settings.padCancel);
        RooHelper.Choice(Settings.padLess);
        RooHelper.Choice(Settings.padMore);
        RooHelper.Choice(Settings.padFastStep);
        RooHelper.Choice(Settings.padPercentStep);
        RooHelper.CheckBox(Settings.gamepadHints);
    }
}
