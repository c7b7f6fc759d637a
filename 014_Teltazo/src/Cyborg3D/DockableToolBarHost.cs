using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Teltazo.Cyborg3D;

/// <summary>
/// Holds the viewport (its child from markup, which fills the rest) and the persistent
/// <see cref="DockableToolBar"/>s in <see cref="Items"/>: docked ones sit in lines along their
/// side (lower LineIndex outside, SortOrder along the line, Offset as leading space); floating
/// ones show in a popup at their screen location.
/// </summary>
public sealed class DockableToolBarHost : DockPanel
{
    /// <summary>A drop this close (in pixels) to a side, or outside the host, docks the toolbar there.</summary>
    private const double DockMargin = 48;

    private readonly List<Control> generated = new();
    private bool rebuildQueued;

    public AvaloniaList<DockableToolBar> Items { get; } = new();

    public DockableToolBarHost()
    {
        LastChildFill = true;
        Items.CollectionChanged += (_, e) =>
        {
            if (e.OldItems != null)
                foreach (DockableToolBar toolBar in e.OldItems) { toolBar.PropertyChanged -= ToolBarChanged; toolBar.Host = null; }
            if (e.NewItems != null)
                foreach (DockableToolBar toolBar in e.NewItems) { toolBar.PropertyChanged += ToolBarChanged; toolBar.Host = this; }
            QueueRebuild();
        };
        AttachedToVisualTree += (_, _) => QueueRebuild();
    }

    /// <summary>
    /// Docks the toolbar to the nearest side when <paramref name="screenPoint"/> is outside the host
    /// or near a side (placing it by position among the toolbars of that side's first line);
    /// otherwise floats it there.
    /// </summary>
    internal void PlaceAt(DockableToolBar toolBar, PixelPoint screenPoint)
    {
        Point p = this.PointToClient(screenPoint);
        double width = Bounds.Width, height = Bounds.Height;
        var distances = new (Dock Side, double Distance)[]
        {
            (Dock.Left, p.X), (Dock.Right, width - p.X), (Dock.Top, p.Y), (Dock.Bottom, height - p.Y)
        };
        var nearest = distances.OrderBy(d => d.Distance).First();
        if (nearest.Distance > DockMargin)
        {
            toolBar.FloatingLocation = new Point(screenPoint.X, screenPoint.Y);
            toolBar.IsFloating = true;
            return;
        }
        bool horizontal = nearest.Side is Dock.Top or Dock.Bottom;
        var line = Items.Where(t => t != toolBar && !t.IsFloating && t.Placement == nearest.Side && t.LineIndex == 0)
            .OrderBy(t => t.SortOrder).ToList();
        int index = line.Count(t => TopLevel.GetTopLevel(t) != null && Center(t, horizontal) < (horizontal ? p.X : p.Y));
        line.Insert(index, toolBar);
        for (int i = 0; i < line.Count; i++)
            line[i].SortOrder = i;
        toolBar.LineIndex = 0;
        toolBar.Offset = 0;
        toolBar.Placement = nearest.Side;
        toolBar.IsFloating = false;
    }

    private double Center(Control control, bool horizontal)
    {
        Point? origin = control.TranslatePoint(default, this);
        if (origin == null)
            return 0;
        return horizontal ? origin.Value.X + control.Bounds.Width / 2 : origin.Value.Y + control.Bounds.Height / 2;
    }

    private void ToolBarChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == DockableToolBar.PlacementProperty || e.Property == DockableToolBar.LineIndexProperty ||
            e.Property == DockableToolBar.SortOrderProperty || e.Property == DockableToolBar.OffsetProperty ||
            e.Property == DockableToolBar.IsFloatingProperty || e.Property == DockableToolBar.FloatingLocationProperty ||
            e.Property == IsVisibleProperty)
            QueueRebuild();
    }

    /// <summary>
    /// Several properties change together (PlaceAt sets four), so the layout is rebuilt once afterwards.
    /// </summary>
    private void QueueRebuild()
    {
        if (rebuildQueued)
            return;
        rebuildQueued = true;
        Dispatcher.UIThread.Post(Rebuild, DispatcherPriority.Background);
    }

    private void Rebuild()
    {
        rebuildQueued = false;
        foreach (Control control in generated)
        {
            if (control is Panel panel)
                panel.Children.Clear();
            else if (control is Popup popup)
            {
                popup.IsOpen = false;
                popup.Child = null;
            }
            Children.Remove(control);
        }
        generated.Clear();

        foreach (var line in Items.Where(t => !t.IsFloating).GroupBy(t => (t.Placement, t.LineIndex)).OrderBy(g => g.Key.LineIndex))
        {
            bool horizontal = line.Key.Placement is Dock.Top or Dock.Bottom;
            var panel = new StackPanel { Orientation = horizontal ? Orientation.Horizontal : Orientation.Vertical };
            foreach (DockableToolBar toolBar in line.OrderBy(t => t.SortOrder))
            {
                toolBar.Margin = horizontal ? new Thickness(Math.Max(0, toolBar.Offset), 0, 0, 0) : new Thickness(0, Math.Max(0, toolBar.Offset), 0, 0);
                panel.Children.Add(toolBar);
            }
            SetDock(panel, line.Key.Placement);
            Children.Insert(generated.Count, panel);
            generated.Add(panel);
        }

        foreach (DockableToolBar toolBar in Items.Where(t => t.IsFloating))
        {
            toolBar.Margin = default;
            var popup = new Popup
            {
                Child = toolBar,
                PlacementTarget = this,
                Placement = PlacementMode.AnchorAndGravity,
                PlacementAnchor = Avalonia.Controls.Primitives.PopupPositioning.PopupAnchor.TopLeft,
                PlacementGravity = Avalonia.Controls.Primitives.PopupPositioning.PopupGravity.BottomRight,
                IsLightDismissEnabled = false
            };
            SetDock(popup, Dock.Top);
            Children.Insert(generated.Count, popup);
            generated.Add(popup);
            if (TopLevel.GetTopLevel(this) != null && toolBar.IsVisible)
            {
                Point client = this.PointToClient(new PixelPoint((int)Math.Round(toolBar.FloatingLocation.X), (int)Math.Round(toolBar.FloatingLocation.Y)));
                popup.HorizontalOffset = client.X;
                popup.VerticalOffset = client.Y;
                popup.IsOpen = true;
            }
        }
    }
}
