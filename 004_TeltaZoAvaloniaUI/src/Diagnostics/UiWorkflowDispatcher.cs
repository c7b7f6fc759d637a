using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace Teltazo.AvaloniaUI.Diagnostics;

/// <summary>
/// Replays recorded workflow steps as Avalonia input: each step becomes the routed input event the
/// recorder saw, raised on the resolved target with one mouse pointer, at the position the step
/// stores as fractions of the target's size.
/// </summary>
public sealed class UiWorkflowDispatcher : IUiWorkflowInput
{
    private readonly Pointer pointer = new(Pointer.GetNextFreeId(), PointerType.Mouse, true);
    private ulong timestamp;

    public void Dispatch(Window window, Control target, UiWorkflowStep step)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(step);
        switch (step.Action)
        {
            case nameof(PointerDown): PointerDown(window, target, step); break;
            case nameof(PointerMove): PointerMove(window, target, step); break;
            case nameof(PointerUp): PointerUp(window, target, step); break;
            case nameof(Wheel): Wheel(window, target, step); break;
            case nameof(KeyDown): KeyDown(target, step); break;
            case nameof(KeyUp): KeyUp(target, step); break;
            case nameof(TextInput): TextInput(target, step); break;
            default: throw new InvalidDataException("Unsupported UI workflow action: " + step.Action);
        }
    }

    /// <summary>
    /// Lets the dispatcher run everything queued at or above background priority, so layout and
    /// the handlers the input started have finished.
    /// </summary>
    public async Task SettleAsync(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background).GetTask().WaitAsync(cancellation);
    }

    public void PointerDown(Window window, Control target, UiWorkflowStep step)
    {
        var properties = new PointerPointProperties(Modifiers(step) | ButtonModifier(step.Button), step.Button switch
        {
            MouseButton.Right => PointerUpdateKind.RightButtonPressed,
            MouseButton.Middle => PointerUpdateKind.MiddleButtonPressed,
            _ => PointerUpdateKind.LeftButtonPressed
        });
        target.RaiseEvent(new PointerPressedEventArgs(target, pointer, window, Position(window, target, step),
            ++timestamp, properties, step.Modifiers, 1));
    }

    public void PointerMove(Window window, Control target, UiWorkflowStep step)
    {
        // Moves are recorded only while a button is held, so the move carries that button.
        var properties = new PointerPointProperties(Modifiers(step) | ButtonModifier(step.Button), PointerUpdateKind.Other);
        target.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent, target, pointer, window,
            Position(window, target, step), ++timestamp, properties, step.Modifiers));
    }

    public void PointerUp(Window window, Control target, UiWorkflowStep step)
    {
        var properties = new PointerPointProperties(Modifiers(step), step.Button switch
        {
            MouseButton.Right => PointerUpdateKind.RightButtonReleased,
            MouseButton.Middle => PointerUpdateKind.MiddleButtonReleased,
            _ => PointerUpdateKind.LeftButtonReleased
        });
        target.RaiseEvent(new PointerReleasedEventArgs(target, pointer, window, Position(window, target, step),
            ++timestamp, properties, step.Modifiers, step.Button));
        // A release ends any capture the press started, as a real button release does.
        pointer.Capture(null);
    }

    public void Wheel(Window window, Control target, UiWorkflowStep step)
    {
        var properties = new PointerPointProperties(Modifiers(step), PointerUpdateKind.Other);
        target.RaiseEvent(new PointerWheelEventArgs(target, pointer, window, Position(window, target, step),
            ++timestamp, properties, step.Modifiers, new Vector(step.WheelX, step.WheelY)));
    }

    public void KeyDown(Control target, UiWorkflowStep step) => Key(target, step, InputElement.KeyDownEvent);

    public void KeyUp(Control target, UiWorkflowStep step) => Key(target, step, InputElement.KeyUpEvent);

    public void TextInput(Control target, UiWorkflowStep step)
        => target.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Source = target, Text = step.Text });

    private static void Key(Control target, UiWorkflowStep step, Avalonia.Interactivity.RoutedEvent<KeyEventArgs> routedEvent)
        => target.RaiseEvent(new KeyEventArgs
        {
            RoutedEvent = routedEvent,
            Source = target,
            Key = step.Key,
            PhysicalKey = step.PhysicalKey,
            KeySymbol = step.KeySymbol,
            KeyModifiers = step.Modifiers
        });

    /// <summary>
    /// The stored fractions of the target's size, as a point in the window.
    /// </summary>
    private static Point Position(Window window, Control target, UiWorkflowStep step)
    {
        var local = new Point(step.X * target.Bounds.Width, step.Y * target.Bounds.Height);
        return target.TranslatePoint(local, window)
            ?? throw new InvalidOperationException("UI target is not inside the workflow window: " + step.Target);
    }

    // KeyModifiers and the keyboard part of RawInputModifiers share their values (Alt 1, Control 2,
    // Shift 4, Meta 8).
    private static RawInputModifiers Modifiers(UiWorkflowStep step) => (RawInputModifiers)(int)step.Modifiers;

    private static RawInputModifiers ButtonModifier(MouseButton button) => button switch
    {
        MouseButton.Right => RawInputModifiers.RightMouseButton,
        MouseButton.Middle => RawInputModifiers.MiddleMouseButton,
        _ => RawInputModifiers.LeftMouseButton
    };
}
