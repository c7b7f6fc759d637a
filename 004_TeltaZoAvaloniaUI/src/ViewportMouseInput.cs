using System;
using System.Runtime;
using Avalonia.Input;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Single point that converts an Avalonia pointer press into the IwMouseData the 3D viewports
/// expect, and sends a left-button double-click to the double-click handler instead of the press handler.
/// </summary>
public static class ViewportMouseInput
{
    /// <summary>
    /// Each press goes to exactly one handler, never both.
    /// </summary>
    public static void DispatchPress(Avalonia.Visual host, PointerPressedEventArgs args, Action<object, IwMouseData> mouseDown, Action<object, IwMouseData> doubleClick)
    {
        var data = new IwMouseData(host, args);
        // The ClickCount of 2 only counts when the left button caused this press, so right or
        // middle double presses reach mouseDown.
        var isSecondClick = args.ClickCount == 2
            && args.GetCurrentPoint(host).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed;
        if (isSecondClick)
        {
            doubleClick(host, data);
        }
        else
        {
            mouseDown(host, data);
        }
    }
}
