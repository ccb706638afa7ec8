using Godot;
using System;

namespace Zenrolix;

/// <summary>Headless assertion runs must not outlive their watchdog.</summary>
public static class Runtime
{
    static double _headlessSeconds;

    public static bool IsHeadless()
    {
        // Any one of the display server name, the feature tag or the raw flag counts as headless.
        if (DisplayServer.GetName() == "headless") return true;
        if (OS.HasFeature("headless")) return true;
        foreach (string arg in OS.GetCmdlineArgs())
            if (arg == "--headless") return true;
        return false;
    }

    /// <summary>Fails a headless run that lasts longer than twenty seconds.</summary>
    public static void WatchHeadless(SceneTree tree, double delta)
    {
        if (!IsHeadless()) return;
        // The total is static, so it keeps adding across scene changes for the life of the
        // process.
        _headlessSeconds += delta;
        if (_headlessSeconds <= 20.0) return;
        GD.PushError("headless tour timed out");
        Quit(tree, 1);
    }

    /// <summary>Force a managed collection before quitting.</summary>
    public static void Quit(SceneTree tree, int code = 0)
    {
        // Collecting twice around the finalizer wait also frees objects that finalizers released,
        // before the engine exits.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        tree.Quit(code);
    }
}
