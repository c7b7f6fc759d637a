/*
 * Reads and writes the render settings held by the open PlatformContext, and falls back to new
 * default settings when no context is open. Save stores a ValidatedCopy of the given settings, or
 * of defaults when given null. It raises Saved with another ValidatedCopy only when the target
 * context is the one currently open.
 */
using System;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

internal static class BlenderRenderSettingsStore
{
    /// <summary>Loads one shared render settings contract for command defaults and Blender backgrounds.</summary>
    public static BlenderRenderSettings Load() => Load(Global.OpenContext);

    internal static BlenderRenderSettings Load(PlatformContext? context) => context?.RenderSettings.Value ?? new();

    internal static event Action<BlenderRenderSettings>? Saved;

    public static void Save(BlenderRenderSettings? settings)
    {
        PlatformContext context = Global.OpenContext ?? throw new InvalidOperationException("Rendering settings require an active model context.");
        Save(context, settings);
    }

    internal static bool Save(PlatformContext? context, BlenderRenderSettings? settings)
    {
        // A null or disposed context is reported as false, whereas the public Save throws when no
        // context is open.
        if (context is null || context.IsDisposed)
            return false;
        BlenderRenderSettings saved = (settings ?? new()).ValidatedCopy();
        context.RenderSettings.Value = saved;
        // Settings saved into a context that is not the open one are stored without notifying
        // listeners.
        if (ReferenceEquals(context, Global.OpenContext))
            Saved?.Invoke(saved.ValidatedCopy());
        return true;
    }

    internal static void NotifyContextChanged() => Saved?.Invoke(Load().ValidatedCopy());
}
