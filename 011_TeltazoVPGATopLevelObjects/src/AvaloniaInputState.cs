using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>Tracks keyboard and pointer state for the Avalonia view.</summary>
public static class AvaloniaInputState
{
    /// <summary>
    /// Holds only keys seen going down through Update; missed key-up events leave keys held until
    /// Reset.
    /// </summary>
    private static readonly HashSet<Key> Pressed = [];

    /// <summary>Gets the currently held modifiers.</summary>
    public static KeyModifiers Modifiers { get; private set; }

    /// <summary>Gets the latest screen position in device pixels.</summary>
    public static Point ScreenPosition { get; set; }

    /// <summary>Gets whether the primary pointer button is held.</summary>
    public static bool PointerPressed { get; set; }

    /// <summary>Gets whether Avalonia has captured the pinned pointer.</summary>
    public static bool PointerCaptured { get; set; }

    /// <summary>Clears transient pointer state without changing the paired key states.</summary>
    public static void ResetPointerState()
    {
        PointerPressed = false;
        PointerCaptured = false;
    }

    /// <summary>Applies a key down or key up event.</summary>
    public static void Update(KeyEventArgs args, bool pressed)
    {
        // Modifiers come from the event itself rather than from Pressed, so they stay correct even
        // when a key-up was missed.
        Modifiers = args.KeyModifiers;
        if (pressed) Pressed.Add(args.Key);
        else Pressed.Remove(args.Key);
    }

    /// <summary>Applies modifier state from a pointer event.</summary>
    public static void Update(PointerEventArgs args) => Modifiers = args.KeyModifiers;

    /// <summary>Determines whether the requested key is currently held.</summary>
    public static bool IsKeyDown(Key key) => Pressed.Contains(key);

    /// <summary>Determines whether a Windows key constant is currently held.</summary>
    public static bool IsKeyDown(WindowsKey key) => key switch
    {
        WindowsKey.ShiftKey => Modifiers.HasFlag(KeyModifiers.Shift),
        WindowsKey.ControlKey => Modifiers.HasFlag(KeyModifiers.Control)
            || Modifiers.HasFlag(KeyModifiers.Meta),
        WindowsKey.AltKey => Modifiers.HasFlag(KeyModifiers.Alt),
        _ => System.Enum.TryParse(key.ToString(), out Key avalonia) && Pressed.Contains(avalonia)
    };

    /// <summary>Removes all retained key and pointer state.</summary>
    public static void Reset()
    {
        Pressed.Clear();
        Modifiers = KeyModifiers.None;
        ResetPointerState();
    }
}
