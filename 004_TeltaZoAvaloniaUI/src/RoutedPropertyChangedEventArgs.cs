/*
 * Carries a routed event's old and new values of type T, fixed at construction.
 */
using System.Runtime;
using Avalonia.Interactivity;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// WPF-shaped property-change event arguments.
/// </summary>
public class RoutedPropertyChangedEventArgs<T>(T oldValue, T newValue) : RoutedEventArgs
{
    public T OldValue { get; } = oldValue;
    public T NewValue { get; } = newValue;
}
