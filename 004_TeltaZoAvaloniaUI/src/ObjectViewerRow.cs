using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Linq;

namespace Teltazo.AvaloniaUI;

using Teltazo.VPGATopLevelObjects.Animation;
using SolidsSharp.Core;
using Avalonia.Controls;
using Avalonia.Layout;

/// <summary>
/// Shared helpers for camera object viewer rows and selection highlighting.
/// </summary>
public static class ObjectViewerRow
{
    /// <summary>
    /// Populates PowerSurfacing UI resources with colors for the requested scheme.
    /// </summary>
    /// <param name="resources">Window or control resource dictionary to update.</param>
    /// <param name="theme">Requested UI color scheme.</param>
    public static void ApplyColorTheme(
        IResourceDictionary resources,
        UIColorThemeType theme)
    {
        // Any theme value other than Dark gets the light palette.
        bool dark = theme == UIColorThemeType.Dark;

        // These keys are read back by GetThemeAwareBrush, so renaming one here requires the same
        // change there.
        resources["ObjectViewerBackgroundBrush"] = new SolidColorBrush(
            dark ? Color.FromRgb(0x25, 0x25, 0x26) : Colors.WhiteSmoke);

        resources["ObjectViewerControlBackgroundBrush"] = new SolidColorBrush(
            dark ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Colors.White);

        resources["ObjectViewerControlHoverBrush"] = new SolidColorBrush(
            dark ? Color.FromRgb(0x3E, 0x3E, 0x42) : Color.FromRgb(0xD5, 0xF1, 0xFE));

        resources["ObjectViewerControlSelectionBrush"] = new SolidColorBrush(
            dark ? Color.FromRgb(0x09, 0x47, 0x71) : Color.FromRgb(0x9B, 0xDD, 0xFB));

        resources["ObjectViewerForegroundBrush"] = new SolidColorBrush(
            dark ? Color.FromRgb(0xF1, 0xF1, 0xF1) : Colors.Black);

        resources["ObjectViewerBorderBrush"] = new SolidColorBrush(
            dark ? Color.FromRgb(0x3F, 0x3F, 0x46) : Colors.DarkGray);
    }

    /// <summary>
    /// Resolves trigger colors while preserving explicit black and white literals.
    /// </summary>
    public static IBrush GetThemeAwareBrush(
        IResourceDictionary resources,
        string colorName)
    {
        // "Black" and "White" map to the current foreground and background resources, so text and
        // unhighlighted rows follow the theme instead of staying literal black or white.
        if (colorName == "Black")
        {
            return resources["ObjectViewerForegroundBrush"] as IBrush;
        }

        if (colorName == "White")
        {
            return resources["ObjectViewerBackgroundBrush"] as IBrush;
        }

        // The dark check reads the global platform setting, not the resources argument, so both
        // must agree for colours to match the applied theme.
        if (Teltazo.VPGATopLevelObjects.Global.PlatformSettings.ApplicationColorTheme == UIColorThemeType.Dark)
        {
            // Dark theme substitutes colors that read well on a dark background.
            Color? darkColor = colorName switch
            {
                "DodgerBlue" => Color.FromRgb(0x00, 0x5F, 0x96),
                "LightBlue" => Color.FromRgb(0x28, 0x64, 0x8C),
                "Yellow" => Color.FromRgb(0x78, 0x68, 0x00),
                "LightGreen" => Color.FromRgb(0x20, 0x69, 0x37),
                "Khaki" => Color.FromRgb(0x69, 0x58, 0x10),
                "Gray" => Color.FromRgb(0xA0, 0xA0, 0xA0),
                "Red" => Color.FromRgb(0xFF, 0x96, 0x96),
                "Goldenrod" => Color.FromRgb(0xF0, 0xC0, 0x60),
                _ => null
            };

            if (darkColor.HasValue)
            {
                return new SolidColorBrush(darkColor.Value);
            }
        }

        // Reached for light theme and for names without a dark substitute; a name BrushConverter
        // cannot parse yields a failed conversion rather than a fallback brush.
        return new BrushConverter().ConvertFrom(colorName) as IBrush;
    }

    /// <summary>
    /// Refreshes a camera row highlight (light blue when selected, dodger blue when selected and hovered, yellow on hover).
    /// </summary>
    /// <param name="row">The tree item to refresh.</param>
    public static void RefreshSelection(TreeViewItem row, IResourceDictionary resources)
    {
        // Only rows whose header is a StackPanel, as built by Create, are restyled; any other
        // header is left unchanged.
        if (row.Header is not StackPanel panel)
        {
            return;
        }
        // Selection takes priority over hover: selected rows pick between two blues by hover,
        // unselected rows are yellow on hover and otherwise take the plain background via "White".
        string colorName = row.IsSelected
            ? (row.IsPointerOver ? "DodgerBlue" : "LightBlue")
            : (row.IsPointerOver ? "Yellow" : "White");
        // Every TextBlock in the header is recoloured, so the label carries the whole highlight
        // while the checkbox and icon keep their own appearance.
        foreach (var textBlock in panel.Children.OfType<TextBlock>())
        {
            textBlock.Foreground = GetThemeAwareBrush(resources, "Black");
            textBlock.Background = GetThemeAwareBrush(resources, colorName);
        }
    }

    /// <summary>
    /// Builds the standard object viewer row (visibility checkbox, icon, label).
    /// Set <paramref name="cameraTimeline"/> to true for planning timeline rows.
    /// </summary>
    /// <param name="node">Scene item represented by this row.</param>
    /// <param name="caption">Text shown in the row.</param>
    /// <param name="changeVisibility">
    /// Callback that applies "show/hide on screen".
    /// </param>
    /// <param name="label">Text block so later commands can distinguish camera rows.</param>
    /// <param name="checkboxName">Name of visibility checkbox</param>
    /// <param name="cameraTimeline">Uses camera icon instead of KeyShot icon.</param>
    public static StackPanel Create(
        GraphNode node,
        string caption,
        Action<bool> changeVisibility,
        out TextBlock label,
        string checkboxName = "visiblityCheck",
        bool cameraTimeline = false)
    {
        StackPanel row = new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The cameraTimeline flag forces the camera icon even for nodes that would otherwise get
        // the track or default icon.
        string iconPath = cameraTimeline ||
                          node is SceneCamera or CameraContainer or IwCameraKeyframe or IwCameraComposition
            ? "Resources/SubD/S_Camera_24.png"
            : node is IwAnimationTrack
                ? "Resources/SubD/S_QuickMove_24.png"
                : "Resources/S_KeyshotAnimation_24.png";
        Image icon = AbstractUIComponent.GetOrCreateImageFromURI($"avares://PowerSurfacingStudio/{iconPath}");
        label = new TextBlock
        {
            Text = caption,
            DataContext = node,
            Margin = new Thickness(5, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBlock text = label;
        // Without a callback the row has no checkbox and the icon and label keep full opacity
        // regardless of the node's visibility.
        if (changeVisibility != null)
        {
            CheckBox checkbox = new()
            {
                Name = checkboxName,
                Tag = node,
                Margin = new Thickness(0, 0, 5, 0),
                IsChecked = node.IsNodeVisible
            };

            // Hidden nodes are dimmed more on the icon (0.2) than on the text (0.5) so the label
            // stays readable.
            icon.Opacity = node.IsNodeVisible ? 1 : 0.2;
            text.Opacity = node.IsNodeVisible ? 1 : 0.5;

            ToolTip.SetTip(
                checkbox,
                "Show or hide this camera in the viewport.");

            checkbox.IsCheckedChanged += (_, _) =>
            {
                bool isChecked = checkbox.IsChecked == true;

                // Only write to the scene node when its state changes.
                if (isChecked != node.IsNodeVisible)
                {
                    changeVisibility(isChecked);
                }

                // Give the user immediate visual feedback.
                icon.Opacity = isChecked ? 1 : 0.2;
                text.Opacity = isChecked ? 1 : 0.5;
            };

            row.Children.Add(checkbox);
        }
        row.Children.Add(icon);
        row.Children.Add(label);
        return row;
    }
}
