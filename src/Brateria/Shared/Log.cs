using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace Brateria.Shared;

// Minimal logging wrapper. All real logging goes through one choke point here instead of direct _logger calls
// scattered around the code. Debug is gated by a master verbose switch which each mod wires to its own debug-logging
// setting via IsVerbose, so turning debug off silences it while Info stays visible.
internal static class Log
{
    static ManualLogSource source;

    internal static void Init(ManualLogSource logger) => source = logger;

    // Supplied by each mod as  () => Config.DebugLogging.Value . Lets the call sites below stay clean (Log.Debug)
    // while remaining honest about whether the setting is on.
    internal static Func<bool> IsVerbose;

    /// <summary>
    /// An unset IsVerbose counts as off, so Debug stays silent until a mod wires its setting.
    /// </summary>
    internal static bool Verbose => IsVerbose != null && IsVerbose();

    /// <summary>
    /// Calls made before Init find no source and are dropped without error.
    /// </summary>
    internal static void Info(object message) => source?.LogInfo(message);
    internal static void Warn(object message) => source?.LogWarning(message);
    internal static void Error(object message) => source?.LogError(message);

    // A key that has already been reported this session is not reported again; the mod keeps the key short and stable
    // so each distinct problem surfaces once instead of being repeated every frame or every use.
    static readonly HashSet<string> logged = new();

    internal static void Debug(object message) { if (Verbose) source?.LogInfo(message); }

    internal static bool ErrorOnce(string key, object message)
    {
        // The key is spent even when no source is set yet, so that message is not shown later. The
        // return tells the caller whether this call was the first.
        if (!logged.Add(key)) return false;
        source?.LogError(message);
        return true;
    }

    internal static bool WarnOnce(string key, object message)
    {
        if (!logged.Add(key)) return false;
        source?.LogWarning(message);
        return true;
    }
}
