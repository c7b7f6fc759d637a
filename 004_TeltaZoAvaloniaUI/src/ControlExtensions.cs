using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using System.Runtime.CompilerServices;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Extension helpers for Avalonia controls: per-control command binding collections, dynamic
/// resource binding, scrolling and caret helpers, and visual-tree walks that find the item
/// container holding an element.
/// </summary>
public static class ControlExtensions
{
    /// <summary>
    /// A ConditionalWeakTable keeps each control's collection alive only as long as the control,
    /// and the control is passed in as the collection's owner.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, CommandBindingCollection> Bindings = [];
    public static CommandBindingCollection GetCommandBindings(this Control owner)
        => Bindings.GetValue(owner, static key => new(key));
    public static IDisposable SetResourceReference(
        this AvaloniaObject control, AvaloniaProperty property, object key)
        => control.Bind(property, new DynamicResourceExtension(key));
    public static object FindName(this Control control, string name) => control.FindControl<Control>(name);
    public static void ScrollToHorizontalOffset(this ScrollViewer viewer, double offset)
        => viewer.Offset = new(offset, viewer.Offset.Y);
    public static void ScrollToVerticalOffset(this ScrollViewer viewer, double offset)
        => viewer.Offset = new(viewer.Offset.X, offset);
    /// <summary>
    /// A null matrix is treated as identity, returning the point unchanged.
    /// </summary>
    public static Point Transform(this Matrix? matrix, Point point) => matrix is null ? point : matrix.Value.Transform(point);
    public static AvaloniaObject GetVisualParent(AvaloniaObject control)
        => control is Visual visual ? visual.GetVisualParent() : null;
    /// <summary>
    /// Walks visual parents from element up to, but not including, owner, and returns the first
    /// control that owner reports as one of its item containers, or null.
    /// </summary>
    public static Control ContainerFromElement(ItemsControl owner, AvaloniaObject element)
    {
        for (Visual current = element as Visual; current is not null && current != owner;
            current = current.GetVisualParent())
        {
            if (current is Control control && owner.IndexFromContainer(control) >= 0) return control;
        }
        return null;
    }
    public static object TryFindResource(this IResourceHost host, object key)
        => host.TryFindResource(key, out object value) ? value : null;
    public static void ScrollToHome(this TextBox textBox)
    {
        textBox.CaretIndex = 0;
        textBox.SelectionStart = textBox.SelectionEnd = 0;
    }
    /// <summary>
    /// Returns the nearest DataGridRow at or above element inside owner, or null.
    /// </summary>
    public static Control ContainerFromElement(Avalonia.Controls.DataGrid owner, AvaloniaObject element)
    {
        for (Visual current = element as Visual; current is not null && current != owner;
            current = current.GetVisualParent())
        {
            if (current is DataGridRow row) return row;
        }
        return null;
    }
}
