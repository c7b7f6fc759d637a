/*
 * Wires the dialog's routed events to its handlers: two forwarding methods pass clicks to Ok_Click
 * and Cancel_Click, and AttachAvaloniaEvents registers the key-capture handler.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class InputShortcutKey : ApplicationWindow
    {
        private bool avaloniaEventsAttached;

        private void AvaloniaEvent1(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            this.Ok_Click(sender, e);
        }

        private void AvaloniaEvent2(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            this.Cancel_Click(sender, e);
        }

        private void AttachAvaloniaEvents()
        {
            // The flag turns any later call into a no-op, so the key handler is never registered
            // twice.
            if (avaloniaEventsAttached) return;
            avaloniaEventsAttached = true;
            // Tunnel routing runs the capture handler before handlers on the text box itself, so
            // it can mark the key handled first.
            ShortcutDisplay!.AddHandler(global::Avalonia.Input.InputElement.KeyDownEvent, ShortcutDisplay_PreviewKeyDown, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }
    }
}
