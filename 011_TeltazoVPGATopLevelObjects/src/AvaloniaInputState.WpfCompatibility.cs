using System;
using Avalonia;
using Avalonia.Input;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>Provides WPF-compatible modifier input state on Avalonia.</summary>
public static class Keyboard
{
    /// <summary>Gets the currently active Avalonia modifiers.</summary>
    public static KeyModifiers Modifiers => AvaloniaInputState.Modifiers;

    /// <summary>Determines whether an Avalonia key is currently pressed.</summary>
    public static bool IsKeyDown(Key key) => AvaloniaInputState.IsKeyDown(key);
}

/// <summary>Provides WPF-style cursor objects backed by Avalonia standard cursors.</summary>
public static class Cursors
{
    /// <summary>Default arrow cursor.</summary>
    public static Cursor Arrow { get; } = new(StandardCursorType.Arrow);
    /// <summary>Crosshair cursor.</summary>
    public static Cursor Cross { get; } = new(StandardCursorType.Cross);
    /// <summary>Hand/pan cursor.</summary>
    public static Cursor Hand { get; } = new(StandardCursorType.Hand);
    /// <summary>Drag cursor.</summary>
    public static Cursor SizeAll { get; } = new(StandardCursorType.SizeAll);
    /// <summary>Vertical resize cursor.</summary>
    public static Cursor SizeNS { get; } = new(StandardCursorType.SizeNorthSouth);
    /// <summary>Busy cursor.</summary>
    public static Cursor Wait { get; } = new(StandardCursorType.Wait);
    /// <summary>Unavailable cursor.</summary>
    public static Cursor No { get; } = new(StandardCursorType.No);
}

/// <summary>Provides WPF-style command requery notifications without WPF.</summary>
public static class CommandManager
{
    /// <summary>Raised when command availability should be recalculated.</summary>
    public static event EventHandler RequerySuggested;

    /// <summary>Invalidates cached command availability.</summary>
    public static void InvalidateRequerySuggested() =>
        RequerySuggested?.Invoke(null, EventArgs.Empty);
}
