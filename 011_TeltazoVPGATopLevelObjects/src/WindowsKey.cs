namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Keys the command modes ask about through <see cref="NativeMethods.IsKeyDown"/>. Names other than the
/// modifiers match Avalonia's <see cref="Avalonia.Input.Key"/> names, which AvaloniaInputState reads them as.
/// </summary>
public enum WindowsKey
{
    ShiftKey,
    ControlKey,
    AltKey,
    Back,
    A,
    Y,
    Z,
    /// <summary>The "DbgHelp" key of VPGAPaintPolyFacesCmdMode; no Avalonia key has this name, so it never reads as held.</summary>
    DbgHelp,
}
