/*
 * Lays items out in a grid of fixed ItemWidth by ItemHeight cells and scrolls vertically as an
 * ILogicalScrollable. Measure takes the column count from the available width, then computes
 * viewport and extent and re-clamps the offset. It then realizes containers for the visible rows
 * plus one row above and below, and unrealizes all others. Arrange places the realized containers
 * in a horizontally centred grid, shifted up by the offset. Items that are controls themselves are
 * hidden rather than removed when they scroll out, and any item change discards every container.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Wraps items into fixed-size cells, scrolls vertically and keeps containers realized only
/// for the rows around the viewport.
/// </summary>
public sealed class VirtualizingWrapPanel : VirtualizingPanel, ILogicalScrollable
{
    /// <summary>
    /// ValidLength rejects zero, negative, NaN and infinite sizes, so the divisions by ItemWidth
    /// and ItemHeight in layout never divide by zero.
    /// </summary>
    public static readonly StyledProperty<double> ItemWidthProperty = AvaloniaProperty.Register<VirtualizingWrapPanel, double>(nameof(ItemWidth), 130, validate: ValidLength);
    public static readonly StyledProperty<double> ItemHeightProperty = AvaloniaProperty.Register<VirtualizingWrapPanel, double>(nameof(ItemHeight), 166, validate: ValidLength);

    static VirtualizingWrapPanel()
    {
        AffectsMeasure<VirtualizingWrapPanel>(ItemWidthProperty, ItemHeightProperty);
    }

    private static bool ValidLength(double value) => double.IsFinite(value) && value > 0;

    public double ItemWidth { get => GetValue(ItemWidthProperty); set => SetValue(ItemWidthProperty, value); }
    public double ItemHeight { get => GetValue(ItemHeightProperty); set => SetValue(ItemHeightProperty, value); }
    /// <summary>
    /// The Offset setter discards X whatever this flag says.
    /// </summary>
    public bool CanHorizontallyScroll { get; set; }
    public bool CanVerticallyScroll { get; set; } = true;
    public bool IsLogicalScrollEnabled => true;
    /// <summary>
    /// One line of scrolling moves one cell, and one page moves a full viewport.
    /// </summary>
    public Size ScrollSize => new(ItemWidth, ItemHeight);
    public Size PageScrollSize => Viewport;
    public Size Extent { get; private set; }
    public Size Viewport { get; private set; }

    private Vector offset;
    public Vector Offset
    {
        get => offset;
        set
        {
            // Example: with extent height 1000 and viewport 300, a requested Y of 900 becomes 700.
            // Only a real change triggers a remeasure and ScrollInvalidated, so assigning the same
            // value does nothing.
            var clamped = new Vector(0, Math.Clamp(double.IsFinite(value.Y) ? value.Y : 0, 0, Math.Max(0, Extent.Height - Viewport.Height)));
            if (offset == clamped)
            {
                return;
            }

            offset = clamped;
            InvalidateMeasure();
            RaiseScrollInvalidated(EventArgs.Empty);
        }
    }

    public event EventHandler? ScrollInvalidated;
    public void RaiseScrollInvalidated(EventArgs e) => ScrollInvalidated?.Invoke(this, e);

    /// <summary>
    /// Maps each item index to its container. ownContainers holds items that act as their own
    /// containers.
    /// </summary>
    private readonly Dictionary<int, Control> realized = new();
    private readonly HashSet<Control> ownContainers = [];
    /// <summary>
    /// Set in measure and read by arrange, navigation and ScrollIntoView.
    /// </summary>
    private int columns = 1;

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded size falls back to the current bounds, but never less than one cell.
        var width = double.IsFinite(availableSize.Width) ? Math.Max(0, availableSize.Width) : Math.Max(ItemWidth, Bounds.Width);
        var height = double.IsFinite(availableSize.Height) ? Math.Max(0, availableSize.Height) : Math.Max(ItemHeight, Bounds.Height);
        // Example: width 400 divided by 130 is 3.07, giving 3 columns; a width narrower than one
        // cell still yields 1.
        columns = Math.Max(1, (int)(width / ItemWidth));
        var viewport = new Size(width, height);
        // Example: 10 items in 3 columns make 4 rows, so the extent height is 4 × 166 = 664.
        var extent = new Size(width, Math.Ceiling((double)Items.Count / columns) * ItemHeight);
        var changed = viewport != Viewport || extent != Extent;
        Viewport = viewport;
        Extent = extent;
        // Passing the value through the setter re-clamps it against the new extent, for example
        // after items are removed.
        Offset = offset;
        if (changed)
        {
            RaiseScrollInvalidated(EventArgs.Empty);
        }

        // Example: offset 400, height 300 and 3 columns give row 2 minus 1, so first is 3. For
        // last, ceil(700/166) = 5, plus 1 makes 6, so last is 6 × 3 − 1 = 17, capped at Count − 1.
        // With no items last is −1 and nothing is realized.
        var first = Math.Max(0, ((int)(offset.Y / ItemHeight) - 1) * columns);
        var last = Math.Min(Items.Count - 1, ((int)Math.Ceiling((offset.Y + height) / ItemHeight) + 1) * columns - 1);
        // The keys are copied first because Unrealize removes entries from the dictionary.
        foreach (var index in realized.Keys.Where(index => index < first || index > last).ToArray())
        {
            Unrealize(index);
        }

        for (var index = first; index <= last; index++)
        {
            var container = Realize(index);
            container.Measure(new Size(ItemWidth, ItemHeight));
        }

        return viewport;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Leftover width is split evenly so the grid is centred. Example: 400 − 3 × 130 leaves 10,
        // so the left margin is 5.
        var leftMargin = Math.Max(0, finalSize.Width - columns * ItemWidth) / 2;
        foreach (var item in realized)
        {
            // Row is index / columns and column is index % columns.
            item.Value.Arrange(new Rect(leftMargin + item.Key % columns * ItemWidth, item.Key / columns * ItemHeight - offset.Y, ItemWidth, ItemHeight));
        }

        return finalSize;
    }

    private Control Realize(int index)
    {
        // Returning the existing container keeps repeated measures from adding duplicates.
        if (realized.TryGetValue(index, out var existing))
        {
            return existing;
        }

        var item = Items[index]!;
        var generator = ItemContainerGenerator!;
        // A false result means the item itself is a Control and is used as its container.
        var needed = generator.NeedsContainer(item, index, out var recycleKey);
        var container = needed ? generator.CreateContainer(item, index, recycleKey)! : (Control)item;
        if (!needed)
        {
            ownContainers.Add(container);
        }

        // A hidden own container is still a child, so it is only made visible again, without being
        // prepared a second time.
        if (!Children.Contains(container))
        {
            generator.PrepareItemContainer(container, item, index);
            AddInternalChild(container);
            generator.ItemContainerPrepared(container, item, index);
        }

        container.IsVisible = true;
        realized.Add(index, container);
        return container;
    }

    private void Unrealize(int index)
    {
        var container = realized[index];
        realized.Remove(index);
        // Own containers are hidden but kept as children. Generated containers are cleared and
        // removed.
        if (ownContainers.Contains(container))
        {
            container.IsVisible = false;
            return;
        }

        ItemContainerGenerator!.ClearItemContainer(container);
        RemoveInternalChild(container);
    }

    protected override Control? ScrollIntoView(int index)
    {
        if (index < 0 || index >= Items.Count)
        {
            return null;
        }

        // Scrolls as little as needed. A row above the viewport is aligned to its top, and a row
        // below is aligned to its bottom. Example: index 7 in 3 columns sits in row 2, with top
        // 332.
        var top = index / columns * ItemHeight;
        if (top < offset.Y)
        {
            Offset = new Vector(0, top);
        }
        else if (top + ItemHeight > offset.Y + Viewport.Height)
        {
            Offset = new Vector(0, top + ItemHeight - Viewport.Height);
        }

        // Measuring now hands the caller a sized container; the following layout pass arranges it
        // and drops stale ones.
        var container = Realize(index);
        container.Measure(new Size(ItemWidth, ItemHeight));
        InvalidateMeasure();
        return container;
    }

    /// <summary>
    /// Falls back to hidden own containers that are no longer in realized.
    /// </summary>
    protected override Control? ContainerFromIndex(int index) => realized.TryGetValue(index, out var container) ? container :
        index >= 0 && index < Items.Count && Items[index] is Control itemContainer && ownContainers.Contains(itemContainer) ? itemContainer : null;

    protected override int IndexFromContainer(Control container)
    {
        foreach (var item in realized)
        {
            if (ReferenceEquals(item.Value, container))
            {
                return item.Key;
            }
        }
        // Hidden own containers are not in realized, so Items is scanned by reference instead.
        if (ownContainers.Contains(container))
        {
            for (var index = 0; index < Items.Count; index++)
            {
                if (ReferenceEquals(Items[index], container))
                {
                    return index;
                }
            }
        }

        return -1;
    }
    protected override IEnumerable<Control> GetRealizedContainers() => realized.Values;

    protected override IInputElement? GetControl(NavigationDirection direction, IInputElement? from, bool wrap)
    {
        if (Items.Count == 0)
        {
            return null;
        }

        var current = from as Control;
        // Walks up from the focused element to the container that holds it.
        while (current is not null && IndexFromContainer(current) < 0)
        {
            current = current.GetVisualParent() as Control;
        }

        var currentIndex = current is null ? -1 : IndexFromContainer(current);
        var next = direction switch
        {
            NavigationDirection.First => 0,
            NavigationDirection.Last => Items.Count - 1,
            NavigationDirection.Up => currentIndex - columns,
            NavigationDirection.Down => currentIndex + columns,
            NavigationDirection.Left or NavigationDirection.Previous => currentIndex - 1,
            NavigationDirection.Right or NavigationDirection.Next => currentIndex + 1,
            _ => currentIndex,
        };

        // With no current item, Previous and Last start at the last item and every other direction
        // starts at the first.
        if (currentIndex < 0)
        {
            next = direction is NavigationDirection.Previous or NavigationDirection.Last ? Items.Count - 1 : 0;
        }

        if (wrap)
        {
            // The double modulo also maps negatives. Example: Up from index 1 in 3 columns gives
            // −2, which becomes 8 of 10.
            next = (next % Items.Count + Items.Count) % Items.Count;
        }

        return next < 0 || next >= Items.Count ? null : ScrollIntoView(next);
    }

    public Control? GetControlInDirection(NavigationDirection direction, Control? from) => GetControl(direction, from, false) as Control;
    public bool BringIntoView(Control target, Rect targetRect)
    {
        while (target is not null && IndexFromContainer(target) < 0)
        {
            target = target.GetVisualParent() as Control;
        }

        var index = target is null ? -1 : IndexFromContainer(target);
        if (index < 0)
        {
            return false;
        }

        ScrollIntoView(index);
        return true;
    }

    /// <summary>
    /// Indexes may shift on any change, so every container is discarded and layout starts again.
    /// </summary>
    protected override void OnItemsChanged(IReadOnlyList<object?> items, NotifyCollectionChangedEventArgs e)
    {
        foreach (var container in Children.ToArray())
        {
            if (!ownContainers.Contains(container))
            {
                ItemContainerGenerator!.ClearItemContainer(container);
            }

            RemoveInternalChild(container);
        }

        realized.Clear();
        ownContainers.Clear();
        InvalidateMeasure();
    }

    protected override void OnItemsControlChanged(ItemsControl? oldValue)
    {
        realized.Clear();
        ownContainers.Clear();
        // Set on the field directly, so no measure or ScrollInvalidated is raised.
        offset = default;
        base.OnItemsControlChanged(oldValue);
    }
}
