using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.VisualTree;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// The viewport-effects switches (ambient occlusion, ground, ground reflections, ground shadows,
/// object shadows) in one flyout that the ribbon command and the graphics toolbar open under the
/// control that asked for it. The switches edit Global.PlatformSettings.ViewportEffects directly,
/// and the settings repaint the views on every change.
/// </summary>
public static class ViewportEffectsPopup
{
    private static Flyout s_flyout;
    private static Control s_anchor;

    /// <summary>
    /// Opens the switches under the anchor; called again from the same anchor while open, it
    /// closes them. Without an anchor they open over the main window.
    /// </summary>
    public static void Show(Control anchor)
    {
        anchor ??= GlobalCore.UICallback?.GetMainWindow() as Control;
        if (anchor == null)
            return;
        Flyout flyout = s_flyout ??= CreateFlyout();
        if (flyout.IsOpen && ReferenceEquals(anchor, s_anchor))
        {
            flyout.Hide();
            return;
        }
        flyout.Hide();
        s_anchor = anchor;
        ((Control)flyout.Content).DataContext = Global.PlatformSettings.ViewportEffects;
        flyout.ShowAt(anchor);
    }

    /// <summary>A press in the viewport always closes the switches.</summary>
    public static void DismissFromViewport(PointerPressedEventArgs e)
    {
        s_flyout?.Hide();
    }

    /// <summary>
    /// A press on the ribbon closes the switches, except on the control that opened them: its
    /// own command toggles them.
    /// </summary>
    public static void DismissFromRibbon(PointerPressedEventArgs e)
    {
        if (IsOnAnchor(e))
            return;
        s_flyout?.Hide();
    }

    /// <summary>A press anywhere else in the main window closes the switches, except on their opener.</summary>
    public static void DismissFromMainWindow(PointerPressedEventArgs e)
    {
        if (IsOnAnchor(e))
            return;
        s_flyout?.Hide();
    }

    private static bool IsOnAnchor(PointerPressedEventArgs e)
    {
        return s_anchor != null && e?.Source is Visual source &&
            (ReferenceEquals(source, s_anchor) || s_anchor.IsVisualAncestorOf(source));
    }

    private static Flyout CreateFlyout()
    {
        StackPanel panel = new StackPanel { Margin = new Thickness(6), Spacing = 2 };
        panel.Children.Add(CreateSwitch("Ambient Occlusion", nameof(Teltazo.OpenGL.ViewportEffectsSettings.AmbientOcclusionEnabled)));
        panel.Children.Add(CreateSwitch("Ground", nameof(Teltazo.OpenGL.ViewportEffectsSettings.GroundEnabled)));
        // Reflections and ground shadows are drawn on the ground, so they can be switched only
        // while the ground is on.
        CheckBox reflections = CreateSwitch("Ground Reflections", nameof(Teltazo.OpenGL.ViewportEffectsSettings.GroundReflectionsEnabled));
        reflections.Bind(InputElement.IsEnabledProperty, new Binding(nameof(Teltazo.OpenGL.ViewportEffectsSettings.GroundEnabled)));
        panel.Children.Add(reflections);
        CheckBox groundShadows = CreateSwitch("Ground Shadows", nameof(Teltazo.OpenGL.ViewportEffectsSettings.GroundShadowsEnabled));
        groundShadows.Bind(InputElement.IsEnabledProperty, new Binding(nameof(Teltazo.OpenGL.ViewportEffectsSettings.GroundEnabled)));
        panel.Children.Add(groundShadows);
        panel.Children.Add(CreateSwitch("Object Shadows", nameof(Teltazo.OpenGL.ViewportEffectsSettings.SurfaceShadowsEnabled)));
        return new Flyout { Content = panel, Placement = PlacementMode.Bottom };
    }

    private static CheckBox CreateSwitch(string label, string property)
    {
        CheckBox checkBox = new CheckBox { Content = label };
        checkBox.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(property) { Mode = BindingMode.TwoWay });
        return checkBox;
    }
}
