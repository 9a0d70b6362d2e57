using System;
using System.Collections.Generic;
using MonoMod.RuntimeDetour;

namespace Brateria.Shared;

// Keeps the hooks a mod installs so they come back off together when the mod is disabled.
internal static class HookUtil
{
    static readonly List<Hook> hooks = new();

    // Hooks target.Name(args) with handlerType.Name. Returns false rather than throwing when the target is gone
    // (the game changed shape), so one missing method disables that feature instead of every other one with it.
    internal static bool Add(GameMethod method, Type handlerType, string handler)
    {
        var target = method.Find();
        if (target == null)
        {
            Log.Warn($"{method} not found (game updated?). The feature using it is disabled.");
            return false;
        }
        var hook = handlerType.GetMethod(handler,
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        if (hook == null)
        {
            Log.Error($"Hook handler {handlerType.Name}.{handler} not found (mod bug). {method} is not hooked.");
            return false;
        }
        // Only a hook that was built is kept, so a failed attempt leaves nothing for DisposeAll.
        try { hooks.Add(new Hook(target, hook)); return true; }
        catch (Exception ex) { Log.Error($"Failed to hook {method}: {ex}"); return false; }
    }

    internal static void DisposeAll()
    {
        foreach (var hook in hooks) hook.Dispose();
        // Clearing lets a second DisposeAll do nothing and lets a later enable add fresh hooks.
        hooks.Clear();
    }
}
