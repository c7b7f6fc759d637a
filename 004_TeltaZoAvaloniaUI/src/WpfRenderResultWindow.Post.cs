/*
 * Builds and drives the edge glow part of the post-processing panel. InitializePostEdgeGlow
 * creates a toggle, two sliders keyed by setting names, a color button and a status line, and
 * LoadPostEdgeGlowControls syncs them with postSettings and with whether a usable Depth pass
 * exists. Turning the glow on or off, or picking a color, writes to postSettings, refreshes the
 * controls and queues post-processing. Colors are stored as three doubles from 0 to 1 and scaled
 * to bytes for display and for the dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Teltazo.Imaging;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.Json;
namespace Teltazo.AvaloniaUI
{
    public partial class WpfRenderResultWindow : ApplicationWindow
    {
        /// <summary>
        /// True only when the cached render has a pass named Depth, in any letter case, that is
        /// flagged available and whose file still exists; a null cache or a null pass list gives
        /// false.
        /// </summary>
        private bool HasPostEdgeGlowDepth
        {
            get
            {
                return postCache != null
                    && postCache.RenderPasses != null
                    && postCache.RenderPasses.Any(pass => pass.Available
                        && string.Equals(pass.Name, "Depth", StringComparison.OrdinalIgnoreCase)
                        && File.Exists(pass.FilePath));
            }
        }

        private void InitializePostEdgeGlow()
        {
            StackPanel body = PostSection("Edge glow", expanded: false);

            postEdgeGlow = PostLayerToggle(body, "Enable edge glow", delegate
            {
                // Ignores the toggle while loadingPostControls is set or no settings are loaded,
                // so the settings are not rewritten then.
                if (loadingPostControls || postSettings == null)
                    return;
                postSettings.EdgeGlowEnabled = postEdgeGlow.IsChecked == true;
                // Reloads the controls so that the slider panel's enabled state follows the new
                // value before processing is queued.
                LoadPostEdgeGlowControls();
                QueuePostProcessing(true, true);
            });

            postEdgeGlowControls = new StackPanel();
            // Starts disabled; LoadPostEdgeGlowControls enables it only when a Depth pass exists
            // and the glow is on.
            postEdgeGlowControls.IsEnabled = false;
            body.Children.Add(postEdgeGlowControls);

            AddPostSlider(postEdgeGlowControls, "Distance (pixels)", "EdgeGlowDistancePixels", 0, 200, 1);
            AddPostSlider(postEdgeGlowControls, "Density (%)", "EdgeGlowDensityPercent", 0, 100, 1);

            postEdgeGlowColor = new Button
            {
                Content = "Glow color...",
                Margin = new Thickness(0, 3, 0, 5)
            };
            postEdgeGlowColor.Click += delegate { ChoosePostEdgeGlowColor(); };
            postEdgeGlowControls.Children.Add(postEdgeGlowColor);

            postEdgeGlowStatus = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.7
            };
            // Added to body rather than to the settings panel, so the status text is not disabled
            // along with the settings.
            body.Children.Add(postEdgeGlowStatus);
        }

        private void LoadPostEdgeGlowControls()
        {
            bool hasDepth = HasPostEdgeGlowDepth;
            postEdgeGlow.IsEnabled = hasDepth;
            postEdgeGlow.IsChecked = postSettings.EdgeGlowEnabled;
            postEdgeGlowControls.IsEnabled = hasDepth && postSettings.EdgeGlowEnabled;
            postEdgeGlowStatus.Text = hasDepth
                ? "Glows along visible image and geometry edges. Closer objects hide the glow. Distance uses final-image pixels; density controls its strength."
                : "Edge glow needs a retained Depth pass. Render again with Basic, Product, or Production capture so closer objects can hide the glow.";
            // Each component runs from 0 to 1 and is rounded to a byte, so 0.5 gives 127.5, which
            // rounds to even as 128.
            double[] color = postSettings.EdgeGlowColor;
            var glowSwatch = new Border
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(0, 0, 6, 0),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.FromRgb((byte)Math.Round(color[0] * 255),
                    (byte)Math.Round(color[1] * 255), (byte)Math.Round(color[2] * 255)), 1)
            };
            var glowLabel = new StackPanel { Orientation = Orientation.Horizontal };
            glowLabel.Children.Add(glowSwatch);
            glowLabel.Children.Add(new TextBlock { Text = "Glow color..." });
            // The button's content is rebuilt as a swatch plus a label each time the controls are
            // reloaded.
            postEdgeGlowColor.Content = glowLabel;
        }

        private void ChoosePostEdgeGlowColor()
        {
            if (postSettings == null)
                return;
            double[] color = postSettings.EdgeGlowColor;
            using (var dialog = new ColorDialogExtension(0, 0, null)
            {
                FullOpen = true,
                Color = System.Drawing.Color.FromArgb(
                    (int)(color[0] * 255), (int)(color[1] * 255), (int)(color[2] * 255))
            })
            {
                // Cancelling leaves the settings and the queued render untouched.
                if (dialog.ShowDialog(null) != Teltazo.AvaloniaUI.DialogResult.OK)
                    return;
                // Stores a new array scaled back to the 0 to 1 range; for example, 255 becomes
                // 1.0.
                postSettings.EdgeGlowColor = new[]
                {
                    dialog.Color.R / 255.0, dialog.Color.G / 255.0, dialog.Color.B / 255.0
                };
                LoadPostEdgeGlowControls();
                QueuePostProcessing(true, true);
            }
        }
    }
}
