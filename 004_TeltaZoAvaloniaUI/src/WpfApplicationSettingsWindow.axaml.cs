/*
 * Backs the application settings window, binding it to the global platform settings and keeping
 * several live status areas current. The constructor wires everything up. A 500 ms timer runs only
 * while the window is visible and refreshes the viewport effects, AI Connection and tunnel status
 * text. Tunnel buttons go through RunTunnelAction, which allows one action at a time and reports
 * its errors in the window. Two flags, m_updatingTunnelControls and m_updatingRecordingMode, stop
 * checkbox change handlers from acting on changes the code makes itself. Other handlers manage the
 * default colours, the texture, MDL and other folder lists, and restoring the default settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using PowerSurfacing.Automation;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interaction logic for WpfApplicationSettingsWindow.xaml
    /// </summary>
    public partial class WpfApplicationSettingsWindow : ApplicationWindow
    {
        public WpfApplicationSettingsWindow()
        {
            // Set before InitializeComponent so that McpEnabledChanged ignores checkbox events
            // raised while the markup loads and binds; InitializeTunnelControls clears it once the
            // tunnel controls hold their saved values.
            m_updatingTunnelControls = true;
            // The settings object becomes the DataContext before the markup loads, so bindings
            // resolve against it from the start.
            DataContext = Global.PlatformSettings;
            InitializeComponent();
            McpInstanceText.Text = "--instance " + Environment.ProcessId;
            McpStatusText.Text = Global.PlatformSettings.McpStatus;
            InitializeTunnelControls();
            // Loads the recording checkboxes before their IsCheckedChanged handlers are attached,
            // so this first load can't call SetRecordingOptions and rewrite the settings file.
            UpdateRecordingModeControls();
            MemoryStreamRecording.IsCheckedChanged += (_, _) => SetRecordingOptions();
            DiskRecording.IsCheckedChanged += (_, _) => SetRecordingOptions();
            // When the DataContext is replaced, for example by restoring defaults, the recording
            // checkboxes reload from the new settings object.
            DataContextChanged += (_, _) => UpdateRecordingModeControls();
            ObserveViewportAmbientOcclusionContext();
            // The timer is only created here; it is started and stopped by the IsVisible change
            // handler below, so it stays idle while the window is hidden.
            m_viewportEffectsStatusTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            m_viewportEffectsStatusTimer.Tick += (_, _) =>
            {
                // A tick that was already queued when the window was hidden does nothing.
                if (!IsVisible)
                {
                    return;
                }

                UpdateViewportEffectsStatus();
                McpStatusText.Text = Global.PlatformSettings.McpStatus;
                UpdateTunnelStatus();
            };
            PropertyChanged += (_, change) =>
            {
                if (change.Property != IsVisibleProperty)
                {
                    return;
                }

                if (IsVisible)
                {
                    m_viewportEffectsStatusTimer.Start();
                }
                else
                {
                    m_viewportEffectsStatusTimer.Stop();
                }
            };
            ObserveViewportEffectsSettings();
            Loaded += (_, _) => UpdateViewportEffectsStatus();
            ViewportEffectsCategory.GotFocus += (_, _) => UpdateViewportEffectsStatus();
            // On close the timer stops and the handler is removed from the settings object, so
            // that object no longer calls into the closed window.
            Closed += (_, _) =>
            {
                m_viewportEffectsStatusTimer.Stop();
                if (m_observedViewportEffects != null)
                {
                    m_observedViewportEffects.PropertyChanged -= ViewportEffectsPropertyChanged;
                }
            };
            // Shows the texture folder panel first; UpdateFolderUsePanels maps index 0 to
            // TextureFoldersPanel.
            FolderUseComboBox.SelectedIndex = 0;
            RefreshTextureBitmapDirectoryList();
            RefreshMaterialsDirectory();
            RefreshMdlMaterialsDirectory();
            RefreshRenderFilesDirectory();
            UpdateFolderUsePanels();
            Left = GlobalCore.UICallback.NewWindowLeft();
            Top = GlobalCore.UICallback.NewWindowTop();
            UpdateDialogColors();
        }

        private void InitializeTunnelControls()
        {
            // McpTunnelController.Current may be null, so each value falls back: empty ID,
            // auto-reconnect off, and the setup expander open.
            McpTunnelController tunnel = McpTunnelController.Current;
            McpTunnelId.Text = tunnel?.Settings.TunnelId ?? string.Empty;
            McpTunnelAutoReconnect.IsChecked = tunnel?.Settings.AutoReconnect == true;
            McpTunnelSetup.IsExpanded = tunnel?.Settings.IsConfigured != true;
            m_updatingTunnelControls = false;
            UpdateTunnelStatus();
        }

        /// <summary>
        /// Recomputes every tunnel label and button state from the current controller, its
        /// settings, the AI Connection flag and m_tunnelActionPending. The constructor, the timer
        /// and each tunnel action call it.
        /// </summary>
        private void UpdateTunnelStatus()
        {
            McpTunnelController tunnel = McpTunnelController.Current;
            // Actions are possible only on Windows with a controller present; the later uses of
            // tunnel! rely on this, since available implies tunnel is non-null.
            bool available = OperatingSystem.IsWindows() && tunnel != null;
            McpTunnelStatusText.Text = OperatingSystem.IsWindows()
                ? tunnel?.Status ?? "Tunnel launcher is unavailable in this session."
                : "The bundled tunnel launcher is available on Windows only.";
            McpTunnelSettings settings = tunnel?.Settings;
            McpTunnelIdentityText.Text = string.IsNullOrEmpty(settings?.TunnelId)
                ? "Tunnel ID: not configured on this computer"
                : "Tunnel ID: " + settings.TunnelId;
            McpTunnelCredentialText.Text = settings?.IsConfigured == true
                ? "API key saved for this Windows user. A successful connection verifies it."
                : "No API key saved on this computer. Open Private tunnel setup below.";
            McpTunnelApiKey.PlaceholderText = settings?.IsConfigured == true
                ? "Leave blank to keep the saved key"
                : "Enter a restricted runtime API key";
            // An empty start hint means the tunnel can start. For example, on Windows with a
            // controller whose StartUnavailableReason is empty but with AI Connection off, the
            // hint becomes the enable message and the Start button is disabled. Off Windows the
            // hint repeats the status text, so Start is disabled there too.
            string startHint = available ? tunnel!.StartUnavailableReason : McpTunnelStatusText.Text;
            if (available && !Global.PlatformSettings.McpEnabled)
            {
                startHint = "Enable AI Connection before starting the tunnel.";
            }

            McpTunnelStartHint.Text = startHint;
            McpTunnelStartHint.IsVisible = !string.IsNullOrEmpty(startHint);
            ToolTip.SetTip(McpTunnelStartButton, string.IsNullOrEmpty(startHint)
                ? "Connect this Power Surfacing instance using the saved tunnel ID."
                : startHint);
            // All action buttons are disabled while an action is pending, so a second click can't
            // start another action before the first finishes.
            McpTunnelStartButton.IsEnabled = available && !m_tunnelActionPending
                && string.IsNullOrEmpty(startHint);
            McpTunnelStopButton.IsEnabled = available && !m_tunnelActionPending && tunnel!.CanStop;
            McpTunnelSaveButton.IsEnabled = available && !m_tunnelActionPending;
            McpTunnelAutoReconnect.IsEnabled = available && !m_tunnelActionPending &&
                tunnel!.Settings.IsConfigured;
        }

        /// <summary>
        /// Runs one tunnel action at a time. It returns at once if there is no controller or an
        /// action is already pending, otherwise it marks the action pending and refreshes the
        /// buttons so they disable before awaiting.
        /// </summary>
        private async Task RunTunnelAction(Func<McpTunnelController, Task> action)
        {
            McpTunnelController tunnel = McpTunnelController.Current;
            if (tunnel == null || m_tunnelActionPending)
            {
                return;
            }

            m_tunnelActionPending = true;
            McpTunnelActionText.Text = string.Empty;
            UpdateTunnelStatus();
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the catch and finally
                // blocks need because they update controls.
                await action(tunnel).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Argument and invalid-operation exceptions show their own message; any other
                // exception shows a general message instead.
                McpTunnelActionText.Text = ex is ArgumentException || ex is InvalidOperationException
                    ? ex.Message
                    : "Unable to update the tunnel. Check the setup and permission to save your local settings.";
            }
            finally
            {
                // Resyncs the auto-reconnect checkbox with the stored setting under the guard
                // flag, so McpTunnelAutoReconnectChanged returns early if this assignment raises
                // it and does not start another save.
                m_updatingTunnelControls = true;
                McpTunnelAutoReconnect.IsChecked = tunnel.Settings.AutoReconnect;
                m_updatingTunnelControls = false;
                m_tunnelActionPending = false;
                UpdateTunnelStatus();
            }
        }

        private async void StartMcpTunnelClick(object sender, RoutedEventArgs e)
        {
            await RunTunnelAction(tunnel => tunnel.StartOrRestartAsync());
        }

        private async void StopMcpTunnelClick(object sender, RoutedEventArgs e)
        {
            await RunTunnelAction(tunnel => tunnel.StopAsync());
        }

        private async void SaveMcpTunnelClick(object sender, RoutedEventArgs e)
        {
            // The key is copied and the box cleared before the await, so the typed key does not
            // stay in the text box while the save runs. The placeholder tells the user that a
            // blank entry keeps the saved key.
            string key = McpTunnelApiKey.Text ?? string.Empty;
            McpTunnelApiKey.Text = string.Empty;
            await RunTunnelAction(tunnel => tunnel.SaveSettingsAsync(
                McpTunnelId.Text ?? string.Empty, key,
                McpTunnelAutoReconnect.IsChecked == true));
        }

        private async void McpEnabledChanged(object sender, RoutedEventArgs e)
        {
            // The tunnel follows the AI Connection checkbox: it may start only while that is on.
            // Changes made while the controls load are skipped.
            if (m_updatingTunnelControls || McpTunnelController.Current is not McpTunnelController tunnel)
            {
                return;
            }

            // Called directly rather than through RunTunnelAction, so it neither sets the pending
            // flag nor writes to the action message text.
            await tunnel.SetBridgeEnabledAsync(((CheckBox)sender).IsChecked == true);
            UpdateTunnelStatus();
        }

        private async void McpTunnelAutoReconnectChanged(object sender, RoutedEventArgs e)
        {
            if (m_updatingTunnelControls)
            {
                return;
            }

            // Uses the saved tunnel ID rather than the text box contents, with an empty key, so
            // unsaved edits to the ID field are not saved by toggling this checkbox.
            await RunTunnelAction(tunnel => tunnel.SaveSettingsAsync(
                tunnel.Settings.TunnelId, string.Empty,
                McpTunnelAutoReconnect.IsChecked == true));
        }

        private void UpdateRecordingModeControls()
        {
            // Setting IsChecked below raises IsCheckedChanged; the flag makes SetRecordingOptions
            // return early, so reloading the boxes doesn't write the settings back.
            m_updatingRecordingMode = true;
            try
            {
                // Reads from DataContext, so after defaults are restored it reflects the new
                // settings object.
                PlatformSettings settings = (PlatformSettings)DataContext;
                MemoryStreamRecording.IsChecked = settings.MemoryStreamRecording;
                DiskRecording.IsChecked = settings.DiskRecording;
            }
            finally
            {
                m_updatingRecordingMode = false;
            }
        }

        /// <summary>
        /// Sends both checkbox states to the settings and saves the settings file. Whether that
        /// succeeds or fails, the finally block reloads the boxes from the settings, so they show
        /// what the settings actually hold. For example, if SetScriptRecordingOptions throws, the
        /// error is shown and the boxes revert to their previous values.
        /// </summary>
        private void SetRecordingOptions()
        {
            if (m_updatingRecordingMode)
            {
                return;
            }

            try
            {
                ((PlatformSettings)DataContext).SetScriptRecordingOptions(
                    MemoryStreamRecording.IsChecked == true,
                    DiskRecording.IsChecked == true);
                GlobalCore.UICallback.WritePlatformSettingsFile();
            }
            catch (Exception ex)
            {
                GlobalCore.UICallback.DisplayError("Could not change recording mode: " + ex.Message);
            }
            finally
            {
                UpdateRecordingModeControls();
            }
        }

        private void ObserveViewportEffectsSettings()
        {
            // Detaches from the previous ViewportEffects object before attaching to the current
            // one. After defaults are restored a new settings object exists, and without this the
            // window would keep handlers on both objects.
            if (m_observedViewportEffects != null)
            {
                m_observedViewportEffects.PropertyChanged -= ViewportEffectsPropertyChanged;
            }

            m_observedViewportEffects = Global.PlatformSettings.ViewportEffects;
            m_observedViewportEffects.PropertyChanged += ViewportEffectsPropertyChanged;
            UpdateViewportEffectsStatus();
        }

        private void ViewportEffectsPropertyChanged(object? sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Changes to RayTracedAoEnabled don't trigger a refresh; every other property change
            // does.
            if (e.PropertyName == nameof(ViewportEffectsSettings.RayTracedAoEnabled))
            {
                return;
            }

            // Posting queues the refresh on the window's dispatcher instead of running it inside
            // the settings change notification.
            Dispatcher.Post(UpdateViewportEffectsStatus);
        }

        private void UpdateViewportEffectsStatus()
        {
            // Checks the open context on every refresh, including each timer tick, so the ambient
            // occlusion panel follows a context that is opened or closed while the window stays
            // up.
            ObserveViewportAmbientOcclusionContext();
            bool rayTracingAvailable = Graphics.Vulkan?.ViewportRayTracingAvailable == true;
            UpdateViewportEffectsAvailability(rayTracingAvailable);
            string availability = rayTracingAvailable
                ? "Hardware ray tracing is available. Ground and object shadows use the same four configurable soft corner lights. Object shadows support Oren Nayar, textured Oren Nayar, Phong and HDRI."
                : "Hardware ray tracing is unavailable on the current Vulkan device or rendering mode. Ambient Occlusion uses the raster SSAO fallback; ground shadows, object shadows and reflections are disabled. Normal raster rendering and anti-aliasing remain available.";
            // With no active viewport only the availability text is shown; runtime status is
            // appended on a new line when it is not blank.
            object activeViewport = Global.ActiveViewport;
            string runtimeStatus = activeViewport == null
                ? string.Empty
                : Graphics.GetViewportEffectsStatus(activeViewport);
            ViewportEffectsSupportText.Text = string.IsNullOrWhiteSpace(runtimeStatus)
                ? availability
                : availability + Environment.NewLine + runtimeStatus;
        }

        /// <summary>
        /// Points the ambient occlusion panel at the current open context and disables the panel
        /// when there is none. It returns early only when both the remembered context and the
        /// panel's DataContext already match, so a panel DataContext changed elsewhere is reset
        /// too.
        /// </summary>
        private void ObserveViewportAmbientOcclusionContext()
        {
            PlatformContext? context = Global.OpenContext;
            if (ReferenceEquals(context, m_viewportAmbientOcclusionContext) &&
                ReferenceEquals(ViewportAmbientOcclusionSettingsPanel.DataContext, context))
            {
                return;
            }

            m_viewportAmbientOcclusionContext = context;
            ViewportAmbientOcclusionSettingsPanel.DataContext = context;
            ViewportAmbientOcclusionSettingsPanel.IsEnabled = context != null;
        }

        private void UpdateViewportEffectsAvailability(bool rayTracingAvailable)
        {
            // Falls back to the global settings if no object has been observed yet.
            ViewportEffectsSettings effects = m_observedViewportEffects ??
                Global.PlatformSettings.ViewportEffects;
            // Ground sub-options need both ray tracing and ground enabled. For example, with ray
            // tracing available but GroundEnabled false, the ground checkbox stays enabled while
            // the ground options and all six reflection controls are disabled.
            bool groundChildrenEnabled = rayTracingAvailable && effects.GroundEnabled;
            ViewportGroundEnabledCheckBox.IsEnabled = rayTracingAvailable;
            ViewportGroundOptionsPanel.IsEnabled = groundChildrenEnabled;
            ViewportObjectShadowsCheckBox.IsEnabled = rayTracingAvailable;
            ViewportShadowLightsGroup.IsEnabled = rayTracingAvailable;
            ViewportShadowCompositingGroup.IsEnabled = rayTracingAvailable;
            ReflectionAmountSlider.IsEnabled = groundChildrenEnabled;
            ReflectionAmountBox.IsEnabled = groundChildrenEnabled;
            ReflectionRoughnessSlider.IsEnabled = groundChildrenEnabled;
            ReflectionRoughnessBox.IsEnabled = groundChildrenEnabled;
            ReflectionFadePercentSlider.IsEnabled = groundChildrenEnabled;
            ReflectionFadePercentBox.IsEnabled = groundChildrenEnabled;
            ViewportRtSampleLimitBox.IsEnabled = rayTracingAvailable;
            ViewportRtIdleDelayBox.IsEnabled = rayTracingAvailable;
            // The settings themselves are left unchanged; only the controls are disabled, and the
            // tooltip explains why.
            string unavailableReason = "Requires Vulkan hardware ray tracing. The saved setting is retained for RT-capable devices.";
            ToolTip.SetTip(ViewportGroundEnabledCheckBox, rayTracingAvailable ? null : unavailableReason);
            ToolTip.SetTip(ViewportObjectShadowsCheckBox, rayTracingAvailable ? null : unavailableReason);
            ToolTip.SetTip(ViewportShadowLightsGroup, rayTracingAvailable
                ? "Lights 1 through 4 start at the four model-bounds corners in the plane perpendicular to the selected up axis. Placement and intensity changes restart shadow tracing."
                : unavailableReason);
            ToolTip.SetTip(ViewportShadowCompositingGroup, rayTracingAvailable ? null : unavailableReason);
            // Disabled controls normally show no tooltip; this lets the unavailable reason appear
            // on the disabled ray tracing controls.
            ToolTip.SetShowOnDisabled(ViewportGroundEnabledCheckBox, true);
            ToolTip.SetShowOnDisabled(ViewportObjectShadowsCheckBox, true);
            ToolTip.SetShowOnDisabled(ViewportShadowLightsGroup, true);
            ToolTip.SetShowOnDisabled(ViewportShadowCompositingGroup, true);
        }

        /// <summary>
        /// Repaints every colour swatch border from the current settings; call it after any default
        /// colour changes.
        /// </summary>
        private void UpdateDialogColors()
        {
            InitBackgroundColor(SketchConstraintColorBorder, Global.PlatformSettings.SketchConstraintDefaultColor);
            InitBackgroundColor(SketchEdgeColorBorder, Global.PlatformSettings.SketchEdgeDefaultColor);
            InitBackgroundColor(SketchVertColorBorder, Global.PlatformSettings.SketchVertexDefaultColor);
            InitBackgroundColor(SketchFaceColorBorder, Global.PlatformSettings.SketchFaceDefaultColor);
            InitBackgroundColor(ReferenceDimensionColorBorder, Global.PlatformSettings.SketchReferenceDimensionDefaultColor);
            InitBackgroundColor(SketchDimensionColorBorder, Global.PlatformSettings.SketchDimensionDefaultColor);
            InitBackgroundColor(ConstrainedEdgeColorBorder, Global.PlatformSettings.SketchConstrainedEdgeDefaultColor);
            InitBackgroundColor(ConstrainedVertColorBorder, Global.PlatformSettings.SketchConstrainedVertexDefaultColor);
            InitBackgroundColor(MeshColorBorder, Global.PlatformSettings.MeshDefaultColor);
            InitBackgroundColor(MeshBackColorBorder, Global.PlatformSettings.MeshDefaultBackFaceColor);
            InitBackgroundColor(BrepColorBorder, Global.PlatformSettings.BrepDefaultColor);
            InitBackgroundColor(BrepBackColorBorder, Global.PlatformSettings.BrepDefaultBackFaceColor);
            InitBackgroundColor(BrepCrossHatchColorBorder, Global.PlatformSettings.BrepCrossHatchColor);
            InitBackgroundColor(SubDColorBorder, Global.PlatformSettings.SubDDefaultColor);
            InitBackgroundColor(SubDBackColorBorder, Global.PlatformSettings.SubDDefaultBackFaceColor);
            InitBackgroundColor(BackgroundGradientBottomColorBorder, Global.PlatformSettings.BackgroundColorBottom);
            InitBackgroundColor(BackgroundGradientTopColorBorder, Global.PlatformSettings.BackgroundColorTop);
            InitBackgroundColor(SectionColorBorder, Global.PlatformSettings.SectionColor);
            InitBackgroundColor(ViewportShadowColorBorder, Global.PlatformSettings.ViewportEffects.ShadowColor);
            InitBackgroundColor(SketchSectionEdgeColorBorder, Global.PlatformSettings.SketchSectionEdgeDefaultColor);
            InitBackgroundColor(SketchSectionVertColorBorder, Global.PlatformSettings.SketchSectionVertexDefaultColor);
            InitBackgroundColor(HoverColorBorder, Global.PlatformSettings.HoverColor);
            InitBackgroundColor(HoverHilightColorBorder, Global.PlatformSettings.HoverHighlightColor);
            InitBackgroundColor(ObjectHilightColorBorder, Global.PlatformSettings.ObjectHighlightColor);
            InitBackgroundColor(SubObjectHilightColorBorder, Global.PlatformSettings.SubObjHighlightColor);
        }

        private void InitBackgroundColor(Border b, IwColor c)
        {
            // Copies the alpha channel together with R, G and B, so a translucent setting shows as
            // a translucent swatch.
            Color col = Color.FromArgb(c.A, c.R, c.G, c.B);
            b.Background = new SolidColorBrush(col);
        }

        /// <summary>
        /// Restores defaults by replacing the whole settings object and then pushing the new values
        /// out to the UI layout, theme, ribbon, viewport projection, open context and this window.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            GlobalCore.UICallback.CleanUILayout();
            Global.PlatformSettings = new PlatformSettings();
            DocumentFileDiagnostics.Write("settings-defaults-restored", null,
                "source=application-settings-dialog");
            Graphics.ResetViewportEffectsInteraction("settings-defaults-restored");
            // Assigning the property its own value runs its setter again on the new settings
            // object.
            Global.PlatformSettings.ApplicationColorTheme = Global.PlatformSettings.ApplicationColorTheme;
            Global.PlatformSettings.ApplyRibbonPresentationSettings();
            Global.PlatformSettings.ApplyDefaultViewportProjectionSettings();
            if (Global.OpenContext != null)
            {
                // The ambient occlusion panel binds to the open context rather than to the
                // settings, so the default strength and radius are copied onto the context here.
                Global.OpenContext.AmbientOcclusionDarkness = Global.PlatformSettings.ViewportEffects.AoStrength;
                Global.OpenContext.AmbientOcclusionRayDistanceModelPercent =
                    Global.PlatformSettings.ViewportEffects.AoRadiusPercent;
            }

            // Setting DataContext raises DataContextChanged, whose handler reloads the recording
            // checkboxes from the new defaults. SetRecordingOptions then applies and saves those
            // values.
            DataContext = Global.PlatformSettings;
            // Re-subscribes to the new settings object's ViewportEffects; the old object would no
            // longer report changes that matter to this window.
            ObserveViewportEffectsSettings();
            SetRecordingOptions();
            Global.RepaintAllViews();
        }

        private async void ShowLicense_Click(object sender, RoutedEventArgs e)
        {
            await Teltazo.LicenseInterfaceCryptolens.UI.AvaloniaLicenseDialogs.ShowLicenseAsync(this);
        }

        private void SketchLineColorPicker_ItemClick(object sender, RoutedEventArgs e)
        {
            // The colour dialog opens 30 units right of and below the window's top-left corner.
            ColorDialogExtension dlg = new ColorDialogExtension((int)Left + 30, (int)Top + 30, "Sketch Line Color");
            dlg.AllowFullOpen = true;
            dlg.AnyColor = true;
            dlg.SolidColorOnly = false;
            dlg.Color = Global.PlatformSettings.SketchEdgeDefaultColor.ToSystemDrawing();
            dlg.FullOpen = true;
            dlg.CustomColors = new int[256];
            // The setting changes only on OK; the swatches are then repainted so the edge swatch
            // shows the new colour.
            if (dlg.ShowDialog(this) == Teltazo.AvaloniaUI.DialogResult.OK)
            {
                IwColor icolor = dlg.Color.ToIwColor();
                Global.PlatformSettings.SketchEdgeDefaultColor = icolor;
                UpdateDialogColors();
            }
        }

        private void AddTextureBitmapDirectory_Click(object sender, RoutedEventArgs e)
        {
            using FolderBrowserDialog dialog = new FolderBrowserDialog
            {
                Description = "Choose a top-level folder containing textures, bitmaps, or PBR material folders.",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false
            };

            // A cancelled dialog or a blank path leaves the list untouched.
            if (dialog.ShowDialog(this) != Teltazo.AvaloniaUI.DialogResult.OK ||
                string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                return;
            }

            // Add returning false is treated as a duplicate folder, and the user is told so
            // instead of the list being refreshed.
            if (TextureBitmapDirectoryStore.Add(dialog.SelectedPath))
            {
                RefreshTextureBitmapDirectoryList();
                // Selects the last list item after the refresh.
                TextureBitmapDirectoriesListBox.SelectedIndex =
                    TextureBitmapDirectoriesListBox.Items.Count - 1;
                UpdateTextureBitmapDirectoryControls();
            }
            else
            {
                MessageBox.Show(this, "That folder is already in the texture and bitmap directory list.",
                    "Texture and Bitmap Directories", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void RemoveTextureBitmapDirectory_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no path is selected.
            if (TextureBitmapDirectoriesListBox.SelectedItem is not string selectedPath)
            {
                return;
            }

            int selectedIndex = TextureBitmapDirectoriesListBox.SelectedIndex;
            if (TextureBitmapDirectoryStore.Remove(selectedPath))
            {
                RefreshTextureBitmapDirectoryList();
                if (TextureBitmapDirectoriesListBox.Items.Count > 0)
                {
                    // Keeps the selection at the same position, clamped to the shorter list. For
                    // example, removing index 2 of three entries leaves two, so index 1 is
                    // selected; removing the only entry leaves no selection.
                    TextureBitmapDirectoriesListBox.SelectedIndex = Math.Min(
                        selectedIndex, TextureBitmapDirectoriesListBox.Items.Count - 1);
                }

                UpdateTextureBitmapDirectoryControls();
            }
        }

        private void TextureBitmapDirectoriesListBox_SelectionChanged(object? sender,
            SelectionChangedEventArgs e)
        {
            UpdateTextureBitmapDirectoryControls();
        }

        private void RefreshTextureBitmapDirectoryList()
        {
            // Clearing ItemsSource first makes the list box rebuild even if Directories returns
            // the same collection instance as before.
            TextureBitmapDirectoriesListBox.ItemsSource = null;
            TextureBitmapDirectoriesListBox.ItemsSource = TextureBitmapDirectoryStore.Directories;
            UpdateTextureBitmapDirectoryControls();
        }

        private void UpdateTextureBitmapDirectoryControls()
        {
            // The null checks let this run before the named controls exist, for example from a
            // selection event raised while the markup loads.
            if (RemoveTextureBitmapDirectoryButton != null)
            {
                // Remove is enabled only while a string item is selected.
                RemoveTextureBitmapDirectoryButton.IsEnabled = TextureBitmapDirectoriesListBox?.SelectedItem is string;
            }
        }

        private void BrowseTextureBitmapLibrary_Click(object sender, RoutedEventArgs e)
        {
            // Opens the library browser in browse mode as a modal child of this window.
            TextureBitmapBrowserWindow browser = new TextureBitmapBrowserWindow(
                TextureBitmapBrowserSelectionMode.Browse)
            {
                Owner = this
            };
            browser.ShowDialog();
        }

        private void FolderUseComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            UpdateFolderUsePanels();
        }

        private void UpdateFolderUsePanels()
        {
            // Returns early if called before the named panels and the combo box exist.
            if (TextureFoldersPanel == null || MaterialsFolderPanel == null ||
                RenderFilesFolderPanel == null || MdlMaterialsFolderPanel == null ||
                FolderUseComboBox == null)
            {
                return;
            }

            // Indices 0 to 3 show the texture, materials, render files and MDL panels in turn; any
            // other index, including -1 with nothing selected, hides all four.
            int selected = FolderUseComboBox.SelectedIndex;
            TextureFoldersPanel.IsVisible = selected == 0;
            MaterialsFolderPanel.IsVisible = selected == 1;
            RenderFilesFolderPanel.IsVisible = selected == 2;
            MdlMaterialsFolderPanel.IsVisible = selected == 3;
        }

        private void ChooseMdlMaterialsDirectory_Click(object sender, RoutedEventArgs e)
        {
            using FolderBrowserDialog dialog = new FolderBrowserDialog
            {
                Description = "Choose the default source folder for NVIDIA MDL materials.",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
                SelectedPath = MdlMaterialDirectoryStore.DirectoryPath ?? string.Empty
            };
            if (dialog.ShowDialog(this) != Teltazo.AvaloniaUI.DialogResult.OK ||
                string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                return;
            }

            // SetDirectory returning false means the folder was unavailable or the preference was
            // not saved; the text box then keeps its old value.
            if (!MdlMaterialDirectoryStore.SetDirectory(dialog.SelectedPath))
            {
                MessageBox.Show(this, "The folder is unavailable or the MDL folder preference could not be saved.",
                    "Folders Used", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            RefreshMdlMaterialsDirectory();
        }

        private void UseDefaultMdlMaterialsDirectory_Click(object sender, RoutedEventArgs e)
        {
            // On failure the user is warned and the display is not refreshed.
            if (!MdlMaterialDirectoryStore.UseDefault())
            {
                MessageBox.Show(this, "The default MDL folder preference could not be saved.",
                    "Folders Used", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            RefreshMdlMaterialsDirectory();
        }

        private void RefreshMdlMaterialsDirectory()
        {
            // Returns early if called before the named controls exist.
            if (MdlMaterialsDirectoryTextBox == null || UseDefaultMdlMaterialsDirectoryButton == null)
            {
                return;
            }

            MdlMaterialsDirectoryTextBox.Text =
                MdlMaterialDirectoryStore.DirectoryPath ?? string.Empty;
            // Use Default is disabled when the default folder is already in use.
            UseDefaultMdlMaterialsDirectoryButton.IsEnabled =
                !MdlMaterialDirectoryStore.IsUsingDefault;
        }
    }
}
