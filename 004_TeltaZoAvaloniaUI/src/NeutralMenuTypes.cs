/*
 * Defines event-argument types that carry a command, its parameter, its source and handled or
 * can-execute flags, plus a collection of key gestures, for routing menu commands under Avalonia.
 */
using System.Collections;
using Avalonia.Input;

namespace Teltazo.AvaloniaUI;

public sealed class ExecutedRoutedEventArgs(
    System.Windows.Input.ICommand command, object parameter, object? source = null) : EventArgs
{
    public System.Windows.Input.ICommand Command { get; } = command;
    public object Parameter { get; } = parameter;
    public object? Source { get; } = source;
    /// <summary>
    /// OriginalSource always returns Source; no separate original sender is stored.
    /// </summary>
    public object? OriginalSource => Source;
    public bool Handled { get; set; }
}

public sealed class CanExecuteRoutedEventArgs(
    System.Windows.Input.ICommand command, object parameter, object? source = null) : EventArgs
{
    public System.Windows.Input.ICommand Command { get; } = command;
    public object Parameter { get; } = parameter;
    public object? Source { get; } = source;
    public object? OriginalSource => Source;
    public bool CanExecute { get; set; }
    public bool Handled { get; set; }
    public bool ContinueRouting { get; set; }
}

public sealed class InputGestureCollection : System.Collections.ObjectModel.Collection<KeyGesture>
{
    public InputGestureCollection()
    {
    }

    /// <summary>
    /// Every item must be a KeyGesture, since the foreach cast throws InvalidCastException on any
    /// other element.
    /// </summary>
    public InputGestureCollection(System.Collections.IList items)
    {
        foreach (KeyGesture item in items)
        {
            Add(item);
        }
    }
}
