/*
 * Handles the settings window's events. Three color-picker handlers open a color dialog seeded
 * with a stored highlight color from Global.PlatformSettings. On OK they convert the chosen color
 * back, store it there and refresh the window through UpdateDialogColors. Recording-option clicks
 * and mode changes forward to shared update methods. A status timer runs only while the window is
 * visible and refreshes effects, MCP and tunnel status; closing stops it and detaches from the
 * observed viewport effects.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia;
using Avalonia.Markup.Xaml;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Drawing;
using Avalonia.Threading;
using Microsoft.Win32;
using Teltazo.SolidsSharp.Core;
using static System.Reflection.Metadata.BlobBuilder;
using Avalonia.Controls.Primitives;
using PowerSurfacing;
using Avalonia.Layout;
using Color = Avalonia.Media.Color;
using SKColor = SkiaSharp.SKColor;

namespace Teltazo.AvaloniaUI;

public partial class WpfApplicationSettingsWindow : ApplicationWindow
{
    private void SubObjectHilightColorPicker_ItemClick(object sender, RoutedEventArgs e)
    {
      // The dialog opens 30 units right of and below the window's Left/Top; a window at (100, 200)
      // puts it at (130, 230), with the casts dropping any fractions.
      var dlg = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Sub-Object Hilight Color");
      dlg.AllowFullOpen = true;
      dlg.AnyColor = true;
      dlg.SolidColorOnly = false;
      dlg.Color = Global.PlatformSettings.SubObjHighlightColor.ToSystemDrawing();
      dlg.FullOpen = true;
      // Each opening passes a new 256-entry array of zeros instead of reusing one.
      dlg.CustomColors = new int[256];
      Window window = this;
      // The stored color changes only on OK; any other result leaves the setting as it was.
      if (dlg.ShowDialog(window) == Teltazo.AvaloniaUI.DialogResult.OK)
      {
        var iwColor = dlg.Color.ToIwColor();
        Global.PlatformSettings.SubObjHighlightColor = iwColor;
        UpdateDialogColors();
      }
    }

    private void ObjectHilightColorPicker_ItemClick(object sender, RoutedEventArgs e)
    {
      var dlg = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Object Hilight Color");
      dlg.AllowFullOpen = true;
      dlg.AnyColor = true;
      dlg.SolidColorOnly = false;
      dlg.Color = Global.PlatformSettings.ObjectHighlightColor.ToSystemDrawing();
      dlg.FullOpen = true;
      dlg.CustomColors = new int[256];
      Window window = this;
      if (dlg.ShowDialog(window) == Teltazo.AvaloniaUI.DialogResult.OK)
      {
        var iwColor = dlg.Color.ToIwColor();
        Global.PlatformSettings.ObjectHighlightColor = iwColor;
        UpdateDialogColors();
      }
    }

    private void HoverHilightColorPicker_ItemClick(object sender, RoutedEventArgs e)
    {
      var dlg = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Hover + Hilight Color");
      dlg.AllowFullOpen = true;
      dlg.AnyColor = true;
      dlg.SolidColorOnly = false;
      dlg.Color = Global.PlatformSettings.HoverHighlightColor.ToSystemDrawing();
      dlg.FullOpen = true;
      dlg.CustomColors = new int[256];
      Window window = this;
      if (dlg.ShowDialog(window) == Teltazo.AvaloniaUI.DialogResult.OK)
      {
        var iwColor = dlg.Color.ToIwColor();
        Global.PlatformSettings.HoverHighlightColor = iwColor;
        UpdateDialogColors();
      }
    }

    private void MemoryStreamRecording_Click(object sender, RoutedEventArgs e)
    {
      SetRecordingOptions();
    }

    /// <summary>
    /// Both recording choices run the same SetRecordingOptions, so the choice itself is read there.
    /// </summary>
    private void DiskRecording_Click(object sender, RoutedEventArgs e)
    {
      SetRecordingOptions();
    }

    private void RecordingMode_Changed(object sender, EventArgs e)
    {
      UpdateRecordingModeControls();
    }

    private void ViewportEffectsStatusTimer_Tick(object sender, EventArgs e)
    {
      // Ticks do no work while the window is hidden, alongside the stop done on visibility change.
      if (IsVisible)
      {
        UpdateViewportEffectsStatus();
        McpStatusText.Text = Global.PlatformSettings.McpStatus;
        UpdateTunnelStatus();
      }
    }

    private void Window_PropertyChanged(object sender, AvaloniaPropertyChangedEventArgs change)
    {
      // Only IsVisible changes matter here; every other property returns at once.
      if (change.Property != IsVisibleProperty)
        return;
      if (IsVisible)
      {
        m_viewportEffectsStatusTimer.Start();
        return;
      }
      m_viewportEffectsStatusTimer.Stop();
    }

    /// <summary>
    /// Refreshing on load and on focus shows current status without waiting for the next tick.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      UpdateViewportEffectsStatus();
    }

    private void Window_GotFocus(object sender, FocusChangedEventArgs e)
    {
      UpdateViewportEffectsStatus();
    }

    private void Window_Closed(object sender, EventArgs e)
    {
      m_viewportEffectsStatusTimer.Stop();
      // The effects object may never have been observed; removing the handler keeps its changes
      // from reaching the closed window.
      if (m_observedViewportEffects != null)
      {
        m_observedViewportEffects.PropertyChanged -= ViewportEffectsPropertyChanged;
      }
    }
}
