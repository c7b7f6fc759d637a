/*
 * Avalonia control that wraps a StandaloneToolBar with a grip on its left edge. Styled properties
 * hold placement, line, sort order, offset, floating state and floating location. The menu items
 * change Placement or IsFloating; a grip drag calls Host.PlaceAt. Pointer press, release and
 * capture-lost handlers share dragOrigin, which is set on press and cleared on release or lost
 * capture.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ActiproSoftware.UI.Avalonia.Controls.Bars;

namespace Teltazo.Cyborg3D;

/// <summary>
/// Toolbar with a drag grip and a context menu to dock it to a side, float it or hide it.
/// Dragging the grip and releasing it hands the drop point to the host.
/// </summary>
public sealed class DockableToolBar : UserControl
{
    /// <summary>
    /// Placement defaults to Top. The other properties start at their type defaults: 0, false or
    /// (0,0).
    /// </summary>
    public static readonly StyledProperty<Dock> PlacementProperty = AvaloniaProperty.Register<DockableToolBar, Dock>(nameof(Placement), Dock.Top);
    public static readonly StyledProperty<int> LineIndexProperty = AvaloniaProperty.Register<DockableToolBar, int>(nameof(LineIndex));
    public static readonly StyledProperty<int> SortOrderProperty = AvaloniaProperty.Register<DockableToolBar, int>(nameof(SortOrder));
    public static readonly StyledProperty<double> OffsetProperty = AvaloniaProperty.Register<DockableToolBar, double>(nameof(Offset));
    public static readonly StyledProperty<bool> IsFloatingProperty = AvaloniaProperty.Register<DockableToolBar, bool>(nameof(IsFloating));
    public static readonly StyledProperty<global::Avalonia.Point> FloatingLocationProperty = AvaloniaProperty.Register<DockableToolBar, global::Avalonia.Point>(nameof(FloatingLocation));

    public string Key { get; set; } = "";
    public string Title { get; set; } = "Toolbar";

    public Dock Placement { get => GetValue(PlacementProperty); set => SetValue(PlacementProperty, value); }
    public int LineIndex { get => GetValue(LineIndexProperty); set => SetValue(LineIndexProperty, value); }
    public int SortOrder { get => GetValue(SortOrderProperty); set => SetValue(SortOrderProperty, value); }
    public double Offset { get => GetValue(OffsetProperty); set => SetValue(OffsetProperty, value); }
    public bool IsFloating { get => GetValue(IsFloatingProperty); set => SetValue(IsFloatingProperty, value); }
    public global::Avalonia.Point FloatingLocation { get => GetValue(FloatingLocationProperty); set => SetValue(FloatingLocationProperty, value); }

    /// <summary>
    /// Items added here go directly into the inner StandaloneToolBar.
    /// </summary>
    public ItemCollection Items => bar.Items;

    private readonly StandaloneToolBar bar = new();
    /// <summary>
    /// While this is null, a drag release does nothing.
    /// </summary>
    internal DockableToolBarHost? Host;
    /// <summary>
    /// Screen position of the left-button press that started a drag; null when no drag is pending.
    /// </summary>
    private global::Avalonia.Point? dragOrigin;

    public DockableToolBar()
    {
        // The transparent background makes the whole padded grip hit-testable, not only the glyph.
        var grip = new Border { Child = new TextBlock { Text = "⋮", FontSize = 18, VerticalAlignment = VerticalAlignment.Center }, Padding = new Thickness(4, 0), Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.SizeAll) };
        var panel = new DockPanel();
        // Only the grip is docked left; the bar, as the last child, fills the remaining width.
        DockPanel.SetDock(grip, Dock.Left);
        panel.Children.Add(grip);
        panel.Children.Add(bar);
        Content = panel;

        // The press is stored in screen coordinates so it can be compared with the release even if
        // the toolbar moves. Capturing the pointer sends the release to the grip even when it
        // happens outside the grip.
        grip.PointerPressed += (s, e) => { if (!e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return; var p = grip.PointToScreen(e.GetPosition(grip)); dragOrigin = new global::Avalonia.Point(p.X, p.Y); e.Pointer.Capture(grip); e.Handled = true; };
        grip.PointerReleased += (s, e) => {
            // The origin is cleared before it is tested, so each release ends the pending drag,
            // including a release with no matching press.
            var origin = dragOrigin; dragOrigin = null;
            var releasePoint = grip.PointToScreen(e.GetPosition(grip));
            e.Pointer.Capture(null);
            // The pointer must move more than 5 pixels to count as a drag. Press (100,100) and
            // release (103,104) is exactly 5, so nothing moves; release at (104,104) is about
            // 5.66, so the toolbar is placed.
            if (origin.HasValue
                && Math.Sqrt(Math.Pow(releasePoint.X - origin.Value.X, 2) + Math.Pow(releasePoint.Y - origin.Value.Y, 2)) > 5)
                Host?.PlaceAt(this, releasePoint);
        };
        // Covers capture taken away before release, so a later release with no fresh press cannot
        // place the toolbar.
        grip.PointerCaptureLost += OnStalePointerCaptureLost;

        var menu = new ContextMenu();
        // Adds one menu item for each Dock value. Each click handler captures its own iteration's
        // side.
        foreach (var side in Enum.GetValues<Dock>())
        {
            var item = new MenuItem { Header = "Dock " + side };
            item.Click += (s, e) => { Placement = side; IsFloating = false; };
            menu.Items.Add(item);
        }
        var pop = new MenuItem { Header = "Float" };
        // The float location is the control's current top-left corner on screen, so it floats
        // where it was shown.
        pop.Click += (s, e) => { var p = this.PointToScreen(new global::Avalonia.Point(0, 0)); FloatingLocation = new global::Avalonia.Point(p.X, p.Y); IsFloating = true; };
        menu.Items.Add(pop);
        var hide = new MenuItem { Header = "Hide toolbar" };
        // Only IsVisible is changed; none of this menu's items makes the toolbar visible again.
        hide.Click += (s, e) => IsVisible = false;
        menu.Items.Add(hide);
        grip.ContextMenu = menu;
    }

    /// <summary>
    /// Clears the pending drag when the grip loses pointer capture.
    /// </summary>
    private void OnStalePointerCaptureLost(object? s, PointerCaptureLostEventArgs e)
    {
        dragOrigin = null;
    }
}
