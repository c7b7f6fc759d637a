
/*
 * A settings dialog for a Blender render setup, combined with preferences for sending renders to a
 * shared queue directory that workers on other machines read. Small wrapper handlers adapt control
 * events to the named handlers. Slider changes become old/new value pairs, and toggles pass
 * through only when they are definitely checked or unchecked. The constructor fills the controls
 * from a validated copy of the incoming settings, and also from the stored remote preferences.
 * SaveRemotePreferences loads the stored preferences again, overlays the control values, and
 * checks the engine and queue directory before writing anything. The directory test and
 * queue-viewer handlers report failures in the same status text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
  public partial class WpfBlenderRenderSettingsWindow : ApplicationWindow
  {

    public BlenderRenderSettings Settings { get; private set; }

    public bool RenderRequested { get; private set; }

    private void AvaloniaEvent1(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SaveBlenderPresetButton_Click(sender, e);
    private void AvaloniaEvent2(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ExportSelectedBlenderPresetButton_Click(sender, e);
    private void AvaloniaEvent3(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ExportAllBlenderPresetsButton_Click(sender, e);
    private void AvaloniaEvent4(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => RefreshRenderEnginesButton_Click(sender, e);
    /// <summary>
    /// Converts the slider's RangeBase arguments into RoutedPropertyChangedEventArgs&lt;double&gt;
    /// carrying both values, so a move from 0.5 to 0.75 reaches the handler as OldValue 0.5 and
    /// NewValue 0.75.
    /// </summary>
    private void AvaloniaEvent5(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e) => ExposureSlider_ValueChanged(sender, new RoutedPropertyChangedEventArgs<double>(e.OldValue, e.NewValue));
    private void AvaloniaEvent6(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
      // The sender must be a ToggleButton or the cast throws. The handler runs for IsChecked true
      // or false, but an indeterminate (null) state calls nothing.
      if (((Avalonia.Controls.Primitives.ToggleButton)sender).IsChecked == true) ContactOcclusionCheckBox_Changed(sender, e);
      if (((Avalonia.Controls.Primitives.ToggleButton)sender).IsChecked == false) ContactOcclusionCheckBox_Changed(sender, e);
    }
    private void AvaloniaEvent7(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e) => ContactOcclusionStrengthSlider_ValueChanged(sender, new RoutedPropertyChangedEventArgs<double>(e.OldValue, e.NewValue));
    private void AvaloniaEvent8(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e) => ContactOcclusionDistanceSlider_ValueChanged(sender, new RoutedPropertyChangedEventArgs<double>(e.OldValue, e.NewValue));
    private void AvaloniaEvent9(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
      if (((Avalonia.Controls.Primitives.ToggleButton)sender).IsChecked == true) AmbientOcclusionOnlyCheckBox_Changed(sender, e);
      if (((Avalonia.Controls.Primitives.ToggleButton)sender).IsChecked == false) AmbientOcclusionOnlyCheckBox_Changed(sender, e);
    }
    private void AvaloniaEvent10(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => BrowseBackgroundButton_Click(sender, e);
    private void AvaloniaEvent11(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ChooseBackgroundColorButton_Click(sender, e);
    private void AvaloniaEvent12(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ChooseGradientBottomColorButton_Click(sender, e);
    private void AvaloniaEvent13(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SwapGradientColorsButton_Click(sender, e);
    private void AvaloniaEvent14(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
      if (((Avalonia.Controls.Primitives.ToggleButton)sender).IsChecked == true) GroundPlaneCheckBox_Changed(sender, e);
      if (((Avalonia.Controls.Primitives.ToggleButton)sender).IsChecked == false) GroundPlaneCheckBox_Changed(sender, e);
    }
    private void AvaloniaEvent15(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e) => GroundReflectivitySlider_ValueChanged(sender, new RoutedPropertyChangedEventArgs<double>(e.OldValue, e.NewValue));
    private void AvaloniaEvent16(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
      if (((Avalonia.Controls.Primitives.ToggleButton)sender).IsChecked == true) PrimitiveEnable_Changed(sender, e);
      if (((Avalonia.Controls.Primitives.ToggleButton)sender).IsChecked == false) PrimitiveEnable_Changed(sender, e);
    }
    /// <summary>
    /// Routes a second toggle to the same PrimitiveEnable_Changed handler as AvaloniaEvent16, with
    /// the same null-state filtering.
    /// </summary>
    private void AvaloniaEvent19(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
      if (((Avalonia.Controls.Primitives.ToggleButton)sender).IsChecked == true) PrimitiveEnable_Changed(sender, e);
      if (((Avalonia.Controls.Primitives.ToggleButton)sender).IsChecked == false) PrimitiveEnable_Changed(sender, e);
    }
    private void AvaloniaEvent20(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
      if (((Avalonia.Controls.Primitives.ToggleButton)sender).IsChecked == true) PrimitiveAppearance_Changed(sender, e);
      if (((Avalonia.Controls.Primitives.ToggleButton)sender).IsChecked == false) PrimitiveAppearance_Changed(sender, e);
    }
    private void AvaloniaEvent21(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ChooseVertexColorButton_Click(sender, e);
    private void AvaloniaEvent22(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SaveButton_Click(sender, e);
    private void AvaloniaEvent23(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => RenderNowButton_Click(sender, e);

    private bool initialized;
    private Color backgroundColor;
    private Color gradientTopColor;
    private Color gradientBottomColor;
    private Color vertexColor;
    private CancellationTokenSource renderEngineDiscoveryCancellation;
    private readonly bool includeHeadless;
    private bool updatingRenderEngineChoices;
    private string requestedRenderEngineId;
    private bool closed;
    private bool loadingPresets;
    private string selectedBlenderPresetName = string.Empty;
    private string selectedPostProcessPresetName = string.Empty;
    private string selectedPostProcessSettingsJson = string.Empty;
    private const string RenderDefaultsPostProcessPreset = "(Use render settings defaults)";

    /// <summary>
    /// Maps the stored Delivery mode onto the combo box: Compress selects index 1, and any other
    /// mode selects index 0.
    /// </summary>
    private void LoadRemotePreferences()
    {
      RemoteRenderPreferences settings = RemoteRenderPreferences.Load();
      RemoteCyclesEnabled.IsChecked = settings.Enabled;
      RemoteCyclesFolder.Text = settings.QueueDirectory;
      RemoteCyclesDelivery.SelectedIndex = settings.Delivery ==
        RenderDeliveryMode.Compress ? 1 : 0;
    }

    /// <summary>
    /// Returns false instead of throwing, so a caller can stop on failure; the reason is shown in
    /// RemoteCyclesStatus. Preferences are written only when every check passes.
    /// </summary>
    private bool SaveRemotePreferences()
    {
      try
      {
        // Stored preferences are loaded first so fields not edited in this dialog keep their saved
        // values.
        RemoteRenderPreferences settings = RemoteRenderPreferences.Load();
        settings.Enabled = RemoteCyclesEnabled.IsChecked == true;
        settings.QueueDirectory = RemoteCyclesFolder.Text?.Trim() ?? "";
        // Only index 1 means Compress; index 0 or no selection (-1) both save as Direct.
        settings.Delivery = RemoteCyclesDelivery.SelectedIndex == 1
          ? RenderDeliveryMode.Compress : RenderDeliveryMode.Direct;
        // Remote rendering is refused when the engine chosen in Settings is not one the remote
        // client supports. The throw lands in the catch below, so nothing is saved.
        if (settings.Enabled &&
          !RemoteRenderClient.SupportsEngine(Settings.RenderEngineId))
        {
          throw new InvalidOperationException(
            "Choose Cycles Render Engine or LuxCore Render Engine for remote rendering, or turn remote rendering off.");
        }
        // Building a RenderQueue for the directory happens before Save, so if the constructor
        // throws, the preferences stay unchanged and the message is shown.
        if (settings.Enabled) new RenderQueue(settings.QueueDirectory);
        settings.Save();
        // Monitoring is started after every successful save, whether remote rendering is enabled
        // or not.
        RemoteRenderClient.StartMonitoring();
        return true;
      }
      catch (Exception exception)
      {
        RemoteCyclesStatus.Text = exception.Message;
        return false;
      }
    }

    private void RemoteCyclesBrowse_Click(object sender,
      Avalonia.Interactivity.RoutedEventArgs e)
    {
      var dialog = new OpenFolderDialog
      { Title = "Choose shared render queue directory" };
      if (dialog.ShowDialog(this) == true)
        RemoteCyclesFolder.Text = dialog.FolderName;
    }

    private async void RemoteCyclesTest_Click(object sender,
      Avalonia.Interactivity.RoutedEventArgs e)
    {
      try
      {
        // A null or blank folder text is passed to RenderQueue as it stands; any exception from
        // here on is shown in the status line.
        var queue = new RenderQueue(RemoteCyclesFolder.Text?.Trim());
        RemoteCyclesStatus.Text = "Testing shared directory...";
        // The file-system probe runs on a worker thread so the window stays responsive. The await
        // resumes here, where the status text is set, and rethrows any probe failure into the
        // catch.
        await Task.Run(() =>
        {
          queue.Initialize();
          // A GUID gives each probe a unique name, so concurrent tests from several machines do
          // not collide in the staging folder.
          string probe = Path.Combine(queue.Root, "staging",
            "connection-test-" + Guid.NewGuid().ToString("N"));
          File.WriteAllText(probe + ".tmp", "Power Surface queue test\r\n");
          // Writing to a .tmp name, renaming it, and reading it back exercises the write, rename
          // and read operations the queue depends on. The probe is deleted only if the content
          // matches.
          File.Move(probe + ".tmp", probe);
          if (File.ReadAllText(probe) != "Power Surface queue test\r\n")
            throw new IOException("Shared directory read test failed.");
          File.Delete(probe);
        });
        RemoteCyclesStatus.Text = "Directory supports reading, writing and renaming. " +
          "Start a worker on each rendering machine.";
      }
      catch (Exception exception)
      {
        RemoteCyclesStatus.Text = exception.Message;
      }
    }

    private void RemoteCyclesQueue_Click(object sender,
      Avalonia.Interactivity.RoutedEventArgs e)
    {
      RemoteRenderPreferences settings = RemoteRenderPreferences.Load();
      // Only the queue directory is updated; the other preferences keep their stored values.
      settings.QueueDirectory = RemoteCyclesFolder.Text?.Trim() ?? "";
      try
      {
        // The queue is constructed before saving and opening the queue window, so a directory it
        // rejects is neither stored nor shown.
        new RenderQueue(settings.QueueDirectory);
        settings.Save();
        RemoteRenderQueueWindow.ShowQueue();
      }
      catch (Exception exception)
      {
        RemoteCyclesStatus.Text = exception.Message;
      }
    }

    /// <summary>
    /// A missing selection or an item that is not a BlenderRenderEngineInfo gives a null Id, so
    /// this is false.
    /// </summary>
    private bool IsDirectCycles =>
      (RenderEngineComboBox.SelectedItem as BlenderRenderEngineInfo)?.Id ==
        "CYCLES_DIRECT";
    /// <summary>
    /// The selected engine's Id, possibly null, is checked by BlenderRenderSettings rather than
    /// compared here. Inside the constructor, the luxCoreMode parameter hides this property.
    /// </summary>
    private bool luxCoreMode => BlenderRenderSettings.IsLuxCoreHeadlessEngine(
      (RenderEngineComboBox.SelectedItem as BlenderRenderEngineInfo)?.Id);

    public WpfBlenderRenderSettingsWindow(BlenderRenderSettings settings, bool luxCoreMode = false, bool includeHeadless = true)
    {
      // Stored before InitializeComponent so the value is already set while controls are created
      // and loaded.
      this.includeHeadless = includeHeadless;
      InitializeComponent();
      LoadRemotePreferences();
      var lineTypes = IwMaterialPresets.MaterialTypesInDisplayOrder.Select(type =>
        new { IwMaterialType = type,
          DisplayName = IwMaterialPresets.GetDisplayName(type) }).ToArray();
      LineMaterialTypeComboBox.ItemsSource = lineTypes;
      // Caps the height to the work area minus 48 units, but never below 320: a 1040-unit work
      // area gives 992, while a 300-unit one gives 320.
      MaxHeight = Math.Max(320.0, SystemParameters.WorkArea.Height - 48.0);
      // Settings holds the result of ValidatedCopy, and the engine override on the next line
      // applies to that result.
      Settings = settings.ValidatedCopy();
      if (luxCoreMode) Settings.RenderEngineId = "LUXCORE_HEADLESS";
      LoadSettingsIntoControls(Settings);
      RefreshPresetLists();
      // Set last, so it is still false while LoadSettingsIntoControls and RefreshPresetLists fill
      // the controls.
      initialized = true;
    }
  }
}
