/*
 * Acts as the main application window and drives startup, docking-layout persistence and shutdown.
 * The constructor installs global callbacks, decides the licensed products and title, loads the
 * XAML, restores the saved window position, registers the modeling components and their ribbon
 * tabs, and wires commands, shortcuts and file-menu diagnostics. The Loaded handler builds the
 * dock site and its tool windows, then posts the layout restore and viewport setup so they run
 * after the first layout pass. LoadUILayout and SaveUILayout share the isLoadingLayout,
 * dockingLayoutReady, preserveFailedDockingLayoutOnExit and cleaningUILayout flags. Closing saves
 * the document, recent files, layout and window position, then exits the process.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.ThirdPartySample;
using Teltazo.VPGATopLevelObjects;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using ActiproSoftware.UI.Avalonia.Controls.Bars.Primitives;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using ActiproSoftware.UI.Avalonia.Controls.Docking.Serialization;
using ActiproSoftware.UI.Avalonia.Serialization;
using Teltazo.LicenseInterfaceCryptolens;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Xml.Serialization;
using Teltazo.PelsaVia;

namespace Teltazo.Cyborg3D
{
	[CLSCompliant(false)]
	public partial class WpfUIRibbonWindowArtToPart : ApplicationRibbonWindow, Teltazo.AvaloniaUI.IRegressionScriptHost, IDisposable   {
		/// <summary>
		/// Created in CreateDockSite, which runs from the Loaded handler, so it is null during
		/// construction; every use here goes through a null-conditional access.
		/// </summary>
		Teltazo.Cyborg3D.Animation.AnimationWorkspace animationWorkspace;
		Teltazo.Cyborg3D.Animation.AnimationRibbon animationRibbon;
		/// <summary>
		/// Holds the single open diagnostics window. It is cleared when that window closes, so
		/// ShowSessionDiagnostics can create a new one.
		/// </summary>
		SessionDiagnosticsWindow sessionDiagnostics;
		/// <summary>
		/// Set on the first call to StartCreateFromScript so the script execution window is queued
		/// at most once, even if Loaded fires again.
		/// </summary>
		bool createFromScriptStarted;

		/// <summary>
		/// Makes the window use the RibbonWindow theme instead of looking up a style keyed to this
		/// derived type.
		/// </summary>
		protected override Type StyleKeyOverride =>
		 typeof(RibbonWindow);

		/// <summary>
		/// Remembers the selected tab only if animation editing is active when the call starts.
		/// After update runs, even if it throws, that tab is selected again, but only if editing is
		/// still active and the tab still belongs to the ribbon. If editing was off at the start,
		/// selectedTab stays null and the selection is left as is.
		/// </summary>
		internal void KeepRibbonTabDuringAnimationEdit(Action update)
		{
		 RibbonTabItem selectedTab = animationWorkspace?.EditingModeActive == true ? ribbon.SelectedItem as RibbonTabItem : null;
		try {
			update();
		} finally {
			// The Parent check stops a tab that update removed from the ribbon from being
			// reselected.
			if (selectedTab != null &&
				animationWorkspace?.EditingModeActive == true &&
				ReferenceEquals(selectedTab.Parent, ribbon))
			{ ribbon.SelectedItem = selectedTab; }
		}
		}

		/// <summary>
		/// Called from the constructor, before CreateDockSite has created the workspace. Each
		/// lambda reads animationWorkspace when it is invoked, so the ribbon reaches the workspace
		/// once it exists. Disposing the previous ribbon first means a second call leaves only one
		/// instance.
		/// </summary>
		void InitializeAnimationRibbon()
		{
		animationRibbon?.Dispose();
		animationRibbon = new Teltazo.Cyborg3D.Animation.AnimationRibbon(
			ribbon, UIComponentCreation.CreationTab,
			() => animationWorkspace?.Show(),
			() => animationWorkspace?.EndEditing(),
			() => animationWorkspace?.Editor,
			() => animationWorkspace?.PreviewTiming(),
			() => animationWorkspace?.Save(),
			() => animationWorkspace?.Load(),
			() => animationWorkspace?.CreateCamera(),
			() => animationWorkspace?.Animations ?? Array.Empty<Teltazo.VPGATopLevelObjects.Animation.IwAnimationSequence>(),
			() => animationWorkspace?.NewAnimation(),
			sequence => animationWorkspace?.SwitchAnimation(sequence),
			() => animationWorkspace?.PreviewVideo(),
			() => animationWorkspace?.RenderCurrentAnimation(),
			() => animationWorkspace?.EditingModeActive == true);
		}

		void RefreshAnimationRibbon()
		{
		 animationRibbon?.RefreshAnimations();
		}

		public void ShowAnimationEditor()
		{
		 animationRibbon?.Show();
		}

		/// <summary>
		/// Forwards the XAML closing event to myRibbonWindow_Closing, which contains the shutdown
		/// sequence.
		/// </summary>
		private void AvaloniaEvent1(object sender, global::Avalonia.Controls.WindowClosingEventArgs e)
		{
			myRibbonWindow_Closing(sender, e);
		}


		private void AvaloniaEvent2(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
		{
			ExitApplication_Button_Click(sender, e);
		}

		/// <summary>
		/// Hides the file menu first, so the flyout is not left open behind the modal dialog.
		/// </summary>
		private async void OpenCreateFromScript(object sender, RoutedEventArgs args)
		{
			CloseFileMenu();
			await new CreateFromScriptWindow().ShowDialog(this);
		}

		/// <summary>
		/// Queued at Background priority, which is lower than Loaded, so the layout restore and
		/// viewport setup posted earlier in the Loaded handler run before the job window opens. A
		/// failure while reading the job or showing the window is reported through DisplayError and
		/// is not thrown out of the async lambda.
		/// </summary>
		private void StartCreateFromScript()
		{
			if (createFromScriptStarted) return;
			createFromScriptStarted = true;
			Dispatcher.UIThread.Post(async () => {
				try {
					await new CreateFromScriptExecutionWindow(
						CreateFromScriptJob.Read(CreateFromScriptJob.StartupDirectory))
						.ShowDialog(this);
				} catch (Exception error) {
					GlobalCore.UICallback.DisplayError(
						"Create From Script could not start: " + error.Message);
				}
			}, DispatcherPriority.Background);
		}

		private void OpenSessionDiagnostics(object sender, RoutedEventArgs args) =>
			ShowSessionDiagnostics();

		/// <summary>
		/// Reuses the open diagnostics window, restores it if it is minimized and brings it to the
		/// front. A new window is created only when none is open.
		/// </summary>
		private SessionDiagnosticsWindow ShowSessionDiagnostics()
		{
			if (sessionDiagnostics == null) {
				sessionDiagnostics = new SessionDiagnosticsWindow();
				// Clearing the field on close makes the next call build a fresh window instead of
				// activating a closed one.
				sessionDiagnostics.Closed += (_, __) => sessionDiagnostics = null;
				sessionDiagnostics.Show(this);
			}
			if (sessionDiagnostics.WindowState == WindowState.Minimized)
				sessionDiagnostics.WindowState = WindowState.Normal;
			sessionDiagnostics.Activate();
			return sessionDiagnostics;
		}

		/// <summary>
		/// Opens a non-modal playback window owned by this window. Several can be open at once.
		/// </summary>
		public void OpenRegressionScript(string path)
		{
			var playback = new RegressionPlaybackWindow(path);
			playback.Show(this);
		}

		/// <summary>
		/// A null result, such as a cancelled picker, does nothing. A chosen folder is passed as
		/// the parameter of the regular open command. Any exception is shown to the user rather
		/// than lost in the async void method.
		/// </summary>
		private async void OpenRegressionScriptFolder(object sender, RoutedEventArgs args)
		{
			try {
				string folder = await SessionDiagnosticsWindow.ChooseScriptFolderAsync(StorageProvider);
				if (folder != null)
					UISubdApplicationCommands.OnOpenExecute(this,
						new ExecutedRoutedEventArgs(
							UISubdApplicationCommands.OpenFileRibbonCmd, folder, this));
			} catch (Exception error) {
				GlobalCore.UICallback.DisplayError(
					"Could not open the script folder. " + error.Message);
			}
		}
		string applicationName;
		/// <summary>
		/// Setting this property also sets the window title, so the constructor's name assignments
		/// show up in the title bar.
		/// </summary>
		public string ApplicationName { 
			get { return applicationName; }
		    set { applicationName = value; Title = value;}
		}


		/// <summary>
		/// Skipped when a create-from-script startup directory is set, so the script job controls
		/// what gets loaded. Exactly one argument after the executable opens that path; for
		/// example, "app model" gives a length of 2 and opens "model". Three or more entries fail
		/// an assertion.
		/// </summary>
		private void LoadModelFromCommandString()
		{
			if (CreateFromScriptJob.StartupDirectory != null) return;
			string[] args = Environment.GetCommandLineArgs();
			int len = args.GetLength(0);
			if(len == 2) {
				string name = args[1];

				FileTransInfo info = new FileTransInfo(name, name);
				UISubdApplicationCommands.OnOpenExecute(info, null);
			}
			if (len > 2) IwAssert.Fails("Unknown input arguments to command line");
		}
        /// <summary>
        /// Hides the application menu flyout if it exists. It is called after menu commands so the
        /// menu does not stay open over dialogs.
        /// </summary>
        internal void CloseFileMenu()
        {
            FlyoutBase flyout = appMenu.Flyout;
            flyout?.Hide();
        }
        #region Dockingwindows
        public ToolWindow tw;
        /// <summary>
        /// Holds the layout string from the most recent SaveUILayout.
        /// </summary>
        string dockSiteLayout = null;
		#pragma warning disable CS0169, MSG0170
		/// <summary>
		/// Static, so the behavior set by SaveUILayout applies to any serializer created
		/// afterwards. Until then it keeps its default value.
		/// </summary>
		static DockSiteSerializationBehavior serializationBehavior;
				#pragma warning restore MSG0170
		/// <summary>
		/// True only while LoadUILayout runs, so a save started during the restore does not write a
		/// half-restored layout.
		/// </summary>
		bool isLoadingLayout = false;
		/// <summary>
		/// dockingLayoutReady is computed when a restore ends and gates SaveUILayout.
		/// preserveFailedDockingLayoutOnExit is set when a rejected layout could not be backed up,
		/// so the file is not overwritten on close.
		/// </summary>
		bool dockingLayoutReady, preserveFailedDockingLayoutOnExit;
		DockSiteLayoutSerializer layoutSerializer = null;
		CustomizationUIRuntime customizationUIRuntime;
		TDMouseHandler tdMouseHandler;
		/// <summary>
		/// Reference tick for the elapsed milliseconds printed by LogDockLayout.
		/// </summary>
		readonly long dockingLayoutStartupTick = Environment.TickCount64;
		/// <summary>
		/// Filled in by ThirdPartyUITakeover.StartApplication. When it is true, the docking layout
		/// is not restored and command help is turned off.
		/// </summary>
		static bool skipDockingWindows;
		/// <summary>
		/// Set by CleanUILayout so the save on close does not recreate the layout files it just
		/// deleted.
		/// </summary>
		bool cleaningUILayout;

		/// <summary>
		/// Runs from the Loaded handler and creates the tool windows in this order: graphics
		/// window, object viewer, material viewer, edit panel, then the animation workspace. All of
		/// them must be registered before the posted LoadUILayout deserializes into the dock site.
		/// It ends by creating the customization runtime, which needs the graphics docking window
		/// and throws if none exists.
		/// </summary>
		void CreateDockSite()
		{
			skipDockingWindows = false;
			GlobalCore.UICallback.SetGraphicsWindow(GlobalCore.UICallback.GetGraphicsWindow());
			myDockSite.PrimaryDockHost.Workspace.BorderThickness = new Thickness(1);
			myDockSite.PrimaryDockHost.Workspace.BorderBrush = Brushes.Gray;
			GlobalUI.Docksite.BorderThickness = new Thickness(0);

			// The "Scene" title given here is the one RepairDocumentViewerLocations restores if a
			// loaded layout changes it.
			GlobalCore.UICallback.ObjectViewerWindow = new ObjectViewer(GlobalUI.Docksite, "objectViewer", "Scene");
			ObjectViewer objectViewer = GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer;
			objectViewer.DockSite.ToolWindowsTabOverflowBehavior = TabOverflowBehavior.Wrap;
			objectViewer.CanClose = false;
			// This docked size applies until a saved layout replaces it.
			objectViewer.ContainerDockedSize = new Size(369, 960);
			objectViewer.TabbedMdiLayoutKind = TabLayoutKind.Pinned;
			objectViewer.BorderThickness = new Thickness(1);
			objectViewer.BorderBrush = Brushes.Gray;
			objectViewer.Open();
			objectViewer.CanStandardMdiMinimize = false;
			objectViewer.CanClose = false;

			UISubdApplicationCommands.EnsureMaterialViewerWindow();

			// The edit panel is created only if none exists. It is then docked on the left with a
			// 215-wide content area and cannot be closed.
			if (GlobalUI.EditPanel == null)
				GlobalUI.EditPanel = new EditPanel(GlobalUI.Docksite, null, null);
			GlobalUI.EditPanel.BorderThickness = new Thickness(0);
			GlobalUI.EditPanel.BorderBrush = Brushes.Gray;
			GlobalUI.EditPanel.ContentWidth = 215;
			GlobalUI.EditPanel.Dock(GlobalUI.Docksite, Dock.Left);
			GlobalUI.EditPanel.CommandParamExpander.IsExpanded = true;
			GlobalUI.EditPanel.CanClose = false;
			GlobalUI.EditPanel.Open();
			objectViewer.CanStandardMdiMinimize = false;

			// The workspace is created once. The handlers are removed before being added, so
			// calling CreateDockSite again does not subscribe them twice.
			if (animationWorkspace == null)
				animationWorkspace = new Teltazo.Cyborg3D.Animation.AnimationWorkspace(myDockSite, GlobalUI.EditPanel);
			animationWorkspace.OpenRequested -= ShowAnimationEditor;
			animationWorkspace.OpenRequested += ShowAnimationEditor;
			animationWorkspace.AnimationsChanged -= RefreshAnimationRibbon;
			animationWorkspace.AnimationsChanged += RefreshAnimationRibbon;

			// The out parameter decides whether the saved layout is restored at all.
			ThirdPartyUITakeover.StartApplication(out skipDockingWindows);
			if (!skipDockingWindows) {
				LogDockLayout("Tool windows registered; scheduling layout restore after the initial layout pass.");
				// Loaded priority defers the restore until the initial layout pass, after the
				// windows registered above have been measured.
				Dispatcher.UIThread.Post(LoadUILayout, DispatcherPriority.Loaded);
			}
			// Assigning the current theme back to itself runs the property's setter again with the
			// same value.
			Global.PlatformSettings.ApplicationColorTheme = Global.PlatformSettings.ApplicationColorTheme;
			if (skipDockingWindows)
				Global.PlatformSettings.DisplayCommandModeHelp = false;
			ThirdPartyUITakeover.LoadUserInterface();

			// Disposes any runtime from an earlier call before a new one is created for the custom
			// toolbar host, the quick access toolbar and the ribbon.
			customizationUIRuntime?.Dispose();
			GraphicsDockingWindow graphicsWindow = GlobalCore.UICallback.GetGraphicsWindow() as GraphicsDockingWindow;
			if (graphicsWindow == null)
				throw new InvalidOperationException("The graphics document window is required to host custom toolbars.");
			customizationUIRuntime = new CustomizationUIRuntime(graphicsWindow.CustomToolBarHost, customQuickAccessToolBar, ribbon);
		}

		/// <summary>
		/// The order of steps matters. The UI callbacks are installed before anything calls
		/// GlobalCore.UICallback, and the products are decided before the settings file is read and
		/// written back. If the XAML fails to load, a message is shown and the constructor returns,
		/// skipping all later setup.
		/// </summary>
		public WpfUIRibbonWindowArtToPart()
		{
			TransparencyLevelHint = new[] { WindowTransparencyLevel.None };
			// Fixes the thread culture so numbers are formatted and parsed with a period as the
			// decimal separator, whatever the user's locale is.
			System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
			GlobalCore.UICallback = new WPFUICallbackClass();
			GlobalLibrary.GlobalCallback = new GlobalCallbackClassImplementation();
			GlobalCore.UICallback.GetExePath();
			GlobalUI.ApplicationBuildDate = "October 12, 2026";

			string uiConfigKey = "6690220945";
			// Windows only. The key is opened for writing, or created if it is missing, and
			// receives the build date and the UI config key.
			if (OperatingSystem.IsWindows()) {
				using (RegistryKey configKey =
					Registry.CurrentUser.OpenSubKey("Software\\lordeDex\\PowerSurfacing\\ConfigInfo", true) ??
					Registry.CurrentUser.CreateSubKey("Software\\lordeDex\\PowerSurfacing\\ConfigInfo")) {
					if (configKey != null) {
						configKey.SetValue("BuildDate", GlobalUI.ApplicationBuildDate, RegistryValueKind.String);
						configKey.SetValue("UIConfigKey", uiConfigKey, RegistryValueKind.String);
					}
				}
			}

			// The demo flag starts false and the full Studio product is enabled; only when license
			// enforcement is on can this be narrowed below.
			Global.IsDemoVersion = false;
			PlatformSettings.StandaloneProductBitFlags products =
				PlatformSettings.StandaloneProductBitFlags.PowerSurfacingStudio;
			ApplicationName = "Power Surfacing Studio";
			PowerSurfacingEdition edition = default;
			if (ApplicationLicensePolicy.EnforcementEnabled) {
				bool licensed = Global.CheckLicenseCyborg();
				// The message is posted: a modal box inside the constructor would run the window's
				// Loaded event (raised on the next dispatcher pass) before its handler is attached.
				if (!licensed)
					Dispatcher.UIThread.Post(() => MessageBox.Show("No valid Power Surfacing license.  Setting Power Surfacing to Demo Mode - Export Disabled.",
						"Power Surfacing", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520));
				// The app runs in demo mode when the license check fails or the product bits match
				// no known edition. Demo mode gets NoProducts and the demo title. Otherwise the
				// edition supplies the products and the display name, and a trial license adds the
				// " (Evaluation)" suffix.
				bool knownEdition = PowerSurfacingProducts.TryGetEdition(GlobalCore.ProductBitFields, out edition);
				Global.IsDemoVersion = !licensed || !knownEdition;
				products = Global.IsDemoVersion
					? PlatformSettings.StandaloneProductBitFlags.NoProducts
					: PlatformSettings.GetProductsForEdition(edition);
				ApplicationName = Global.IsDemoVersion
					? "Power Surfacing Studio (Demo)"
					: PowerSurfacingProducts.GetDisplayName(edition);
				if (!Global.IsDemoVersion && LicenseService.Instance.Current.IsTrial)
					ApplicationName += " (Evaluation)";
			}

			GlobalUI.KeyshotEnabled = true;
			GlobalUI.ApplicationName = ApplicationName;
			// This second key is opened but not created, so the name is written only when the key
			// already exists.
			if (OperatingSystem.IsWindows()) {
				using (RegistryKey appKey = Registry.CurrentUser.OpenSubKey("Software\\TeltaZo\\Cyborg3D_Avalonia\\ConfigInfo", true)) {
					if (appKey != null) {
						appKey.SetValue("ApplicationName", GlobalUI.ApplicationName, RegistryValueKind.String);
						appKey.SetValue("UIConfigKey", uiConfigKey);
					}
				}
			}

			try {
				InitializeComponent(true);
			} catch (Avalonia.Markup.Xaml.XamlLoadException error) {
				string message = "Error loading main ribbon xaml:\n" + error.InnerException?.ToString();
				MessageBox.Show(GlobalUI.RibbonWindowArtToPart, message, "Power Surfacing",
					MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520);
				return;
			}

			// Restores the size and position before the window is shown, using the same file that
			// SaveUILayout writes on close.
			LoadWindowPosition(this, Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "AvaloniaSaveWindowPositions.xml"));
			// Registered as a tunnel handler with handledEventsToo set, so popup dismissal sees
			// every pointer press before child controls handle it.
			AddHandler(PointerPressedEvent, DismissViewportEffectsPopupOnPointerPressed, RoutingStrategies.Tunnel, true);
			// The order matters here. CreateDockSite must run before the viewport setup it posts.
			// A script-driven start returns before SessionRecording.Enable, so recording is not
			// turned on for scripted runs.
			Loaded += (sender, e) => {
				RemoteRenderClient.StartMonitoring();
				ConfigureCenteredTitleBarHeader();
				CreateDockSite();
				Dispatcher.UIThread.Post(InitializeViewportPresentation, DispatcherPriority.Loaded);
				if (CreateFromScriptJob.StartupDirectory != null) {
					StartCreateFromScript();
					return;
				}
				SessionRecording.Enable();
			};
			// Removes the ribbon padding once the ribbon has loaded, then requests a new measure
			// so the change takes effect.
			ribbon.Loaded += CompactRibbonChrome;

			// Uses the static behavior, which keeps its default until a save has set it.
			layoutSerializer = new DockSiteLayoutSerializer { SerializationBehavior = serializationBehavior };
			DockingLayoutTrust.Register();
			// Set before Loaded, because CreateDockSite and ConnectSubdApplicationCommandsToTools
			// read these globals; the latter reaches this window through
			// GlobalUI.RibbonWindowArtToPart.
			GlobalUI.Docksite = myDockSite;
			GlobalUI.RibbonWindowArtToPart = this;

			// The debug-window callbacks are installed only when none are set yet, so existing
			// handlers are kept.
			if (Gfx.ShowDebugWindowEvent == null)
				Gfx.ShowDebugWindowEvent = new Gfx.ShowDebugWindowCallback(GlobalUI.ShowDebugWindow);
			if (Gfx.DrawDebugWindowEvent == null)
				Gfx.DrawDebugWindowEvent = new Gfx.DrawDebugWindowCallback(GlobalUI.DrawDebugWindow);

			new IwCacheMgrBrep(1000, 1000, 1000, 1000);
			Global.OpenContextContainer = new PlatformContextContainer("Open Context");
			Global.OpenContext = new PlatformContext("Open Context", Global.OpenContextContainer);
			GlobalCore.RepaintAllViewsDisabled = false;
			Teltazo.SolidsSharp.Brep.IwBrepData.DirectAttributeReaderEvent = IwPolyBrep.DirectAttributeReader;

			InitializeGraphics();

			// These objects are not kept. The loop below then walks
			// AbstractComponent.RegisteredComponents, binds each UI component's commands to this
			// window and appends its tab to the ribbon in that order.
			new ComponentCreation();
			new ComponentSubD();
			new ComponentTopLevel();
			new ComponentRevEng();
			new ComponentSketch();
			new ComponentMesh();
			new ComponentMeshRevEng();
			new ComponentBrep();
			foreach (AbstractComponent component in AbstractComponent.RegisteredComponents) {
				foreach (AbstractUIComponent uiComponent in component.UIComponents) {
					uiComponent.InitializeCommandBindings(CommandBindings, true);
					RibbonTabItem tab = uiComponent.CreateTab();
					ribbon.Items.Add(tab);
				}
			}
			// Comes after the component tabs because the animation ribbon is given
			// UIComponentCreation.CreationTab.
			InitializeAnimationRibbon();

			UISubdApplicationCommands.InitializeCommands(CommandBindings);
			LoadRecentDocuments();
			ConnectCommandsToTools();
			// The settings file is read here so that its stored Products value is available for
			// the merge below; the merged value is then written back.
			GlobalCore.UICallback.ReadPlatformSettingsFile();
			LoadModelFromCommandString();
			Global.SaveFileName = "";

			// Without license enforcement, a reverse-engineering (Pilet) flag already stored in the
			// settings is kept.
			// Under enforcement, the products come only from the edition.
			if (!ApplicationLicensePolicy.EnforcementEnabled)
				products |= Global.PlatformSettings.Products & PlatformSettings.StandaloneProductBitFlags.Pilet;
			Global.PlatformSettings.Products = products;
			UIComponentRevEng.RefreshLicenseVisibility();
			GlobalCore.UICallback.WritePlatformSettingsFile();
			GlobalCore.UICallback.ClearContextMenu(false);
			BarsRibbonFactory.SelectTab(UIComponentCreation.CreationTab);
		}

		/// <summary>
		/// Set even when setup throws, so code waiting on it is not blocked by a failed
		/// initialization.
		/// </summary>
		internal bool ViewportPresentationInitialized { get; private set; }

		/// <summary>
		/// Posted from the Loaded handler after CreateDockSite. The antialiasing samples are the
		/// square of level plus one; for example, level 2 gives side 3 and 9 samples. The finally
		/// block always marks the presentation as initialized and resumes the viewport host, even
		/// if a step fails.
		/// </summary>
		void InitializeViewportPresentation()
		{
		 try {
			GlobalCore.RepaintAllViewsDisabled = false;
			Global.ActiveViewport.Zoom(false, false);
			int side = Global.PlatformSettings.AntialaisingLevel + 1;
			GlobalCore.UICallback.SetAntialaisingSamples(side * side);
			GlobalCore.UICallback.SetOcclusionDarknessScale(
			 Global.PlatformSettings.OcclusionDarknessScale);
			GlobalCore.UICallback.SetOcclusionSizeScale(
			 Global.PlatformSettings.OcclusionSizeScale);
			// Shows the graphics toolbar only when it is not already visible, because
			// ToggleGraphicsToolbarWindow would otherwise hide it.
			if (GlobalUI.GraphicsToolbarWindow?.IsVisible != true)
				GlobalCore.UICallback.ToggleGraphicsToolbarWindow();
		 } finally {
			ViewportPresentationInitialized = true;
			GlobalUI.GraphicsDocking?.ViewportHost.ResumeAfterInitialLayout();
		 }
		}

		void CompactRibbonChrome(object sender, RoutedEventArgs e)
		{
			ribbon.Padding = new Thickness(0);
			ribbon.InvalidateMeasure();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Repaints every view after a move, but only once the window is visible.
		/// </summary>
		protected override void OnLocationChanged(EventArgs e)
		{
			if (IsVisible)
				Global.RepaintAllViews();
			base.OnLocationChanged(e);
		}

		/// <summary>
		/// Tells the graphics docking window whether the application was minimized or restored;
		/// both Normal and Maximized count as restored.
		/// </summary>
		protected override void OnStateChanged(EventArgs e)
		{
			if (WindowState == WindowState.Minimized)
				(GlobalCore.UICallback.GetGraphicsWindow() as GraphicsDockingWindow).MinimizedApplication();
			else if (WindowState == WindowState.Maximized || WindowState == WindowState.Normal)
				(GlobalCore.UICallback.GetGraphicsWindow() as GraphicsDockingWindow).MaximizedApplication();
			base.OnStateChanged(e);
		}

		/// <summary>
		/// Releases the helpers this window owns. tdMouseHandler is nulled so OnSourceInitialized
		/// would create a new one if it ran again.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing) {
				SessionRecording.Disable();
				animationRibbon?.Dispose();
				animationWorkspace?.Dispose();
				tdMouseHandler?.Dispose();
				tdMouseHandler = null;
			}
		}

		/// <summary>
		/// The handler is created after the base call, once the platform window exists, and only if
		/// none is held yet.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			if (tdMouseHandler == null)
				tdMouseHandler = TDMouseHandler.TryCreate(this);
		}

		void ConnectCommandsToTools()
		{
			ConnectSubdApplicationCommandsToTools();
			ConnectPrimitiveCommandsToTools();
			ConnectObjectLevelCommandsToTools();
		}

		void ConnectObjectLevelCommandsToTools()
		{
		}

		void ConnectPrimitiveCommandsToTools()
		{
		}

		/// <summary>
		/// Runs from the constructor after GlobalUI.RibbonWindowArtToPart has been set to this
		/// window, so main and this refer to the same window. It assigns the ribbon and file-menu
		/// commands, adds window shortcuts and adds the editing shortcuts to
		/// GlobalUI.InputBindings.
		/// </summary>
		void ConnectSubdApplicationCommandsToTools()
		{
			WpfUIRibbonWindowArtToPart main = GlobalUI.RibbonWindowArtToPart;
			main.FileOpen_Button.Command = UISubdApplicationCommands.OpenFileRibbonCmd;
			main.FileSave_Button.Command = UISubdApplicationCommands.SaveFileRibbonCmd;
			main.FileSaveAs_Button.Command = UISubdApplicationCommands.SaveAsFileRibbonCmd;
			main.FileSaveAndIncrement_Button.Command = UISubdApplicationCommands.SaveAndIncrementFileRibbonCmd;
			main.FileClose_Button.Command = UISubdApplicationCommands.CloseFileRibbonCmd;
			main.FileImport_Button.Command = UISubdApplicationCommands.FileImportRibbonCmd;
			WireFileMenuDiagnostics();
			main.FileExport_Button.Command = UISubdApplicationCommands.ExportCadRibbonCmd;
			main.FileExportSelected_Button.Command = UISubdApplicationCommands.ExportSelectedCadRibbonCmd;
			main.FileSendToSolidworks_Button.Command = UISubdApplicationCommands.ExportSelectedToSWRibbonCmd;
			main.FileReadFromSolidworks_Button.Command = UISubdApplicationCommands.ImportFromSWRibbonCmd;
			main.FileOpenSolidworks_Button.Command = UISubdApplicationCommands.ImportSWFileRibbonCmd;

			WPFTabViewing viewing = main.VTab;
			viewing.KeyShotUpdateButton.Command = UISubdApplicationCommands.KeyShotUpdateCommand;
			viewing.KeyShotUpdateViewButton.Command = UISubdApplicationCommands.KeyShotUpdateViewCommand;
			viewing.KeyShotGetViewButton.Command = UISubdApplicationCommands.KeyShotGetViewCommand;
			viewing.BlenderRenderButton.Command = UISubdApplicationCommands.BlenderRenderCommand;
			viewing.BlenderRenderSettingsButton.Command = UISubdApplicationCommands.BlenderRenderSettingsCommand;
			viewing.MakeMp4Button.Command = UITurntableCommands.MakeMp4Command;
			viewing.KeyShotGetMaterialsButton.Command = UISubdApplicationCommands.KeyShotGetMaterialsCommand;
			// KeyshotEnabled is set to true earlier in the constructor, so the group is hidden
			// only when something else has cleared that flag.
			if (!GlobalUI.KeyshotEnabled)
				viewing.KeyShotGroup.IsVisible = false;

			viewing.UndoCameraButton.Command = UISubdApplicationCommands.ViewportUndoCommand;
			viewing.RedoCameraButton.Command = UISubdApplicationCommands.ViewportRedoCommand;
			viewing.zoomAllButton.Command = UISubDModelingCommands.ZoomAllRibbonCmd;
			viewing.zoomSelectedButton.Command = UISubDModelingCommands.ZoomSelectedRibbonCmd;
			viewing.viewToSelectedButton.Command = UISubDModelingCommands.ViewToSelectedRibbonCmd;
			viewing.frontViewButton.Command = UISubDModelingCommands.FrontViewRibbonCmd;
			viewing.topViewButton.Command = UISubDModelingCommands.TopViewRibbonCmd;
			viewing.leftViewButton.Command = UISubDModelingCommands.LeftViewRibbonCmd;
			viewing.rightViewButton.Command = UISubDModelingCommands.RightViewRibbonCmd;
			viewing.backViewButton.Command = UISubDModelingCommands.BackViewRibbonCmd;
			viewing.bottomViewButton.Command = UISubDModelingCommands.BottomViewRibbonCmd;
			viewing.isoViewButton.Command = UISubDModelingCommands.IsoViewRibbonCmd;
			viewing.PerspectiveToggleButton.Command = UISubDModelingCommands.PerspectiveToggleCmd;
			viewing.ZebraButton.Command = UISubDModelingCommands.ShaderDisplaySubDZebraCmd;
			viewing.CurvatureButton.Command = UISubDModelingCommands.ShaderDisplaySubDCurvatureCmd;
			viewing.DefaultButton.Command = UISubDModelingCommands.ShaderDisplaySubDDefaultCmd;
			viewing.PhongButton.Command = UISubDModelingCommands.ShaderDisplayPhongCmd;
			viewing.NormalButton.Command = UISubDModelingCommands.ShaderDisplayNormalCmd;
			viewing.VertexNormalLinesButton.Command = UISubDModelingCommands.ShaderDisplayVertexNormalLinesCmd;
			viewing.CavityButton.Command = UISubDModelingCommands.ShaderDisplayCavityCmd;
			viewing.HDRIButton.Command = UISubDModelingCommands.ShaderDisplayHDRICmd;
			viewing.HDRISettingsButton.Command = UISubDModelingCommands.HDRISettingsCommand;
			viewing.AmbientOffButton.Command = UISubDModelingCommands.AmbientOffCommand;
			viewing.SectionOptionsButton.Command = UISubDModelingCommands.SectionOptionsCommand;
			viewing.axisDisplayToggleButton.Command = UISubdApplicationCommands.AxisDisplayToggleRibbonCmd;
			viewing.originDisplayToggleButton.Command = UISubdApplicationCommands.OriginDisplayToggleRibbonCmd;
			viewing.applicationSettingsButton.Command = UISubdApplicationCommands.PlatformSettingsRibbonCmd;

			// Window-level shortcuts are Ctrl+O, Ctrl+S and Ctrl+Shift+S. The last one reuses the
			// Save As button's command, so it must come after that button is wired above.
			KeyBindings.Add(new Avalonia.Input.KeyBinding {
				Command = UISubdApplicationCommands.OpenFileRibbonCmd,
				Gesture = new KeyGesture(Key.O, KeyModifiers.Control) });
			KeyBindings.Add(new Avalonia.Input.KeyBinding {
				Command = UISubdApplicationCommands.SaveFileRibbonCmd,
				Gesture = new KeyGesture(Key.S, KeyModifiers.Control) });
			KeyBindings.Add(new Avalonia.Input.KeyBinding {
				Command = FileSaveAs_Button.Command,
				Gesture = new KeyGesture(Key.S, KeyModifiers.Control | KeyModifiers.Shift) });

			// Closes the file menu after a click on a plain item or a split item. An item with a
			// submenu keeps the menu open so the submenu can be used.
			if (appMenu.Flyout is Flyout fileMenu && fileMenu.Content is Control menuContent) {
				menuContent.AddHandler(MenuItem.ClickEvent, (_, args) => {
					if (args.Source is MenuItem item && (!item.HasSubMenu || item is BarSplitMenuItem))
						CloseFileMenu();
				}, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
			}

			GlobalUI.InputBindings.Add(new Avalonia.Input.KeyBinding {
				Command = UISubDModelingCommands.GeomObjSelectAllCommand,
				Gesture = new KeyGesture(Key.A, KeyModifiers.Control) });
			GlobalUI.InputBindings.Add(new Avalonia.Input.KeyBinding {
				Command = UISubDModelingCommands.GeomObjSelectInvertCommand,
				Gesture = new KeyGesture(Key.I, KeyModifiers.Control) });
			GlobalUI.InputBindings.Add(new Avalonia.Input.KeyBinding {
				Command = UISubDModelingCommands.GeomUndoCommand,
				Gesture = new KeyGesture(Key.Z, KeyModifiers.Control) });
			GlobalUI.InputBindings.Add(new Avalonia.Input.KeyBinding {
				Command = UISubDModelingCommands.GeomRedoCommand,
				Gesture = new KeyGesture(Key.Y, KeyModifiers.Control) });
		}

		/// <summary>
		/// Each handler is registered with handledEventsToo set, so clicks and keys are logged even
		/// when a command has already handled them. The key handler tunnels, so it sees Ctrl or
		/// Meta plus O before any child control does. The last record captures the open command's
		/// state and the count of saved recent documents at wiring time.
		/// </summary>
		void WireFileMenuDiagnostics()
		{
			FileOpen_Button.AddHandler(MenuItem.ClickEvent, (_, args) =>
				DocumentFileDiagnostics.Write("open-menu-click", null,
					$"source={args.Source?.GetType().FullName} handled={args.Handled} enabled={FileOpen_Button.IsEnabled}", null),
				RoutingStrategies.Bubble, true);
			recentDocManager.AddHandler(Button.ClickEvent, (_, args) => {
				if (args.Source is RecentDocumentItem item)
					DocumentFileDiagnostics.Write("recent-item-click", item.Location?.OriginalString,
						$"handled={args.Handled} commandPresent={item.Command != null}", null);
			}, RoutingStrategies.Bubble, true);
			AddHandler(KeyDownEvent, (_, args) => {
				if (args.Key == Key.O && (args.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
					DocumentFileDiagnostics.Write("open-shortcut-input", null,
						$"modifiers={args.KeyModifiers} handled={args.Handled}", null);
			}, RoutingStrategies.Tunnel, true);
			DocumentFileDiagnostics.Write("open-ui-wired", null,
				$"command={UISubdApplicationCommands.OpenFileRibbonCmd.Name} " +
				$"canExecute={UISubdApplicationCommands.OpenFileRibbonCmd.CanExecute(null)} " +
				$"savedRecentCount={recentDocManager.SavedDocuments.Count}", null);
		}

		/// <summary>
		/// This only starts the close; the closing handler runs the rest of the shutdown.
		/// </summary>
		private void ExitApplication_Button_Click(object sender, RoutedEventArgs e)
		{
			// Closing runs myRibbonWindow_Closing: the save prompt, the saves and the exit.
			Close();
		}

		/// <summary>
		/// True when the OS major version is 5 or lower.
		/// </summary>
		public bool WinXP
		{
			get { return Environment.OSVersion.Version.Major <= 5; }
		}

		bool InitializeGraphics()
		{
			return true;
		}

		/// <summary>
		/// Writes to the console with the time since this window was constructed; for example, a
		/// message 1530 ms after construction prints as "[DockLayout +1530ms] message".
		/// </summary>
		void LogDockLayout(string message) =>
			Console.WriteLine(
				$"[DockLayout +{Environment.TickCount64 - dockingLayoutStartupTick}ms] {message}");

		/// <summary>
		/// Logs the exception and then each inner exception in turn, with depth 0 for the
		/// outermost. Line breaks in the stack trace are replaced with spaces so each trace fits on
		/// one log line.
		/// </summary>
		void LogDockLayoutException(string context, Exception error)
		{
			int depth = 0;
			while (error != null) {
				string keyTrace = string.IsNullOrWhiteSpace(error.StackTrace)
					? "<no stack trace>"
					: error.StackTrace.Replace("\r", " ").Replace("\n", " ");
				string source = error.TargetSite == null
					? "<unknown>"
					: error.TargetSite.DeclaringType?.FullName + "." + error.TargetSite.Name;
				LogDockLayout(
					$"{context} exception[{depth}]: {error.GetType().FullName}; " +
					$"HResult=0x{error.HResult:X8}; Target={source}; Message={error.Message}");
				LogDockLayout($"{context} exception[{depth}] stack: {keyTrace}");
				error = error.InnerException;
				depth++;
			}
		}


		/// <summary>
		/// Returns null when there is no file to copy. Otherwise the copy is named
		/// base.restore-failed-&lt;stamp&gt;&lt;suffix&gt;.ext, in the same folder when one can be
		/// found. The first attempt has no suffix and later attempts use -1 to -99. Copying never
		/// overwrites an existing file, and if all 100 names are taken an IOException is thrown.
		/// </summary>
		string BackupFailedDockingLayout(string path)
		{
			if (!File.Exists(path)) return null;
			string directory = Path.GetDirectoryName(path) ?? GlobalCore.GetLocalUserAppDataPath();
			string baseName = Path.GetFileNameWithoutExtension(path);
			string extension = Path.GetExtension(path);
			string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
			for (int attempt = 0; attempt < 100; attempt++) {
				string suffix = attempt == 0 ? string.Empty : $"-{attempt}";
				string backup = Path.Combine(
					directory, $"{baseName}.restore-failed-{stamp}{suffix}{extension}");
				if (File.Exists(backup)) continue;
				File.Copy(path, backup, false);
				return backup;
			}
			throw new IOException("Could not choose a backup name for '" + path + "'.");
		}

		/// <summary>
		/// Logs a missing registration, or the window's docking state, open flag, docked size and
		/// parent container type.
		/// </summary>
		void LogViewerState(string phase, string name, ToolWindow window)
		{
			if (window == null) {
				LogDockLayout($"{phase}: {name} is not registered.");
				return;
			}
			string container = window.ParentContainer?.GetType().Name ?? "none";
			LogDockLayout(
				$"{phase}: {name} state={window.State}, open={window.IsOpen}, " +
				$"container={window.ContainerDockedSize}, parent={container}.");
		}

		/// <summary>
		/// Puts the object, material and animation viewers back in their required places and
		/// returns true if anything changed. LoadUILayout uses that result to decide whether to
		/// back up and rewrite the layout file. The titles are restored first, then any viewer left
		/// in the document host is moved out, and finally DockingLayoutRecovery.Repair makes its
		/// own fixes.
		/// </summary>
		bool RepairDocumentViewerLocations(string phase)
		{
			var objectViewer = GlobalCore.UICallback.ObjectViewerWindow as ToolWindow;
			var materialViewer = GlobalCore.UICallback.MaterialViewerWindow as ToolWindow;
			var animationViewer = animationWorkspace?.Viewer;
			LogViewerState(phase + " (before)", "objectViewer", objectViewer);
			LogViewerState(phase + " (before)", "materialViewer", materialViewer);
			LogViewerState(phase + " (before)", "animationViewer", animationViewer);

			bool repaired = false;
			foreach (var tool in new[] {
				(window: objectViewer, title: "Scene"),
				(window: materialViewer, title: "Materials"),
				(window: animationViewer, title: "Animations")
			}) {
				// The static Equals also handles a null title without throwing.
				if (tool.window != null && !Equals(tool.window.Title, tool.title)) {
					tool.window.Title = tool.title;
					repaired = true;
				}
			}

			// These tool windows must be peers of the graphics document and edit
			// panel. If XML deserialization places either one in the TabbedMdi
			// host below, it can render as an empty hosted popup.
			if (objectViewer != null && objectViewer.State == DockingWindowState.Document) {
				objectViewer.Dock(myDockSite, Dock.Right);
				repaired = true;
				LogDockLayout("Moved objectViewer out of the MDI document host.");
			}
			// The material viewer is attached to the object viewer's container, so the object
			// viewer is opened first if it is closed. If there is no object viewer, nothing is
			// moved and a log line is written instead.
			if (materialViewer != null && materialViewer.State == DockingWindowState.Document) {
				if (objectViewer == null) {
					LogDockLayout("Cannot repair materialViewer because objectViewer is not registered.");
				} else {
					if (!objectViewer.IsOpen) objectViewer.Open();
					materialViewer.Attach(objectViewer);
					repaired = true;
					LogDockLayout("Attached materialViewer to objectViewer's tool-window container.");
				}
			}
			// The animation viewer joins the material viewer's container, or failing that the
			// object viewer's. If neither is placed anywhere, it is docked on the right.
			if (animationViewer != null && animationViewer.State == DockingWindowState.Document) {
				if (materialViewer?.ParentContainer != null) animationViewer.Attach(materialViewer);
				else if (objectViewer?.ParentContainer != null) animationViewer.Attach(objectViewer);
				else animationViewer.Dock(myDockSite, Dock.Right);
				repaired = true;
				LogDockLayout("Moved animationViewer out of the MDI document host.");
			}
			repaired |= DockingLayoutRecovery.Repair(
				myDockSite, GlobalUI.GraphicsDocking, GlobalUI.EditPanel,
				objectViewer, materialViewer,
				message => LogDockLayout(phase + ": " + message));
			LogViewerState(phase + " (after)", "objectViewer", objectViewer);
			LogViewerState(phase + " (after)", "materialViewer", materialViewer);
			LogViewerState(phase + " (after)", "animationViewer", animationViewer);
			return repaired;
		}

		/// <summary>
		/// Deletes the layout and window-position files and sets cleaningUILayout, so the save on
		/// close does not write them again. The next start then uses the default layout and window
		/// placement.
		/// </summary>
		public void CleanUILayout()
		{
			string layoutFile = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "AvaloniaWindowDockingLayout.xml");
			if (File.Exists(layoutFile)) File.Delete(layoutFile);
			string windowPositionFile = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "AvaloniaSaveWindowPositions.xml");
			if (File.Exists(windowPositionFile)) File.Delete(windowPositionFile);
			cleaningUILayout = true;
		}

		/// <summary>
		/// Posted from CreateDockSite. When a saved file loads and then needs repair, the original
		/// is backed up before the repaired layout overwrites it. A missing file leads to a repair
		/// of the default layout. If loading throws, the rejected file is backed up, the live
		/// layout is repaired and saved in its place. If the backup also fails, the original file
		/// is protected from being overwritten on exit.
		/// </summary>
		public void LoadUILayout()
		{
			string dockSiteFile = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "AvaloniaWindowDockingLayout.xml");
			isLoadingLayout = true;
			dockingLayoutReady = false;
			animationWorkspace?.BeginLayoutRestore();
			try {
				if (File.Exists(dockSiteFile)) {
					long fileLength = new FileInfo(dockSiteFile).Length;
					LogDockLayout($"Found docking layout '{dockSiteFile}' ({fileLength} bytes); restoring it.");
					layoutSerializer.LoadFromFile(dockSiteFile, myDockSite);
					LogDockLayout("Docking layout parsed and applied.");
					if (RepairDocumentViewerLocations("after restore")) {
						string backup = BackupFailedDockingLayout(dockSiteFile);
						LogDockLayout("Preserved the layout before recovery at '" + backup + "'.");
						layoutSerializer.SaveToFile(dockSiteFile, myDockSite);
						LogDockLayout("Rewrote the repaired docking layout.");
					}
				} else {
					LogDockLayout("No saved docking layout was found at '" + dockSiteFile + "'.");
					RepairDocumentViewerLocations("default layout");
				}
			} catch (Exception error) {
				LogDockLayoutException("Unable to restore docking layout", error);
				bool backedUp = false;
				try {
					string backup = BackupFailedDockingLayout(dockSiteFile);
					backedUp = backup != null;
					if (backedUp) LogDockLayout("Preserved the rejected docking layout at '" + backup + "'.");
					RepairDocumentViewerLocations("after rejected layout");
					layoutSerializer.SaveToFile(dockSiteFile, myDockSite);
					LogDockLayout("Saved the current docking layout as the replacement; the rejected layout is retained in the backup.");
				} catch (Exception repairError) {
					LogDockLayoutException("Unable to preserve and replace the rejected docking layout", repairError);
					if (!backedUp) {
						preserveFailedDockingLayoutOnExit = true;
						LogDockLayout("The rejected docking layout could not be backed up, so it will not be overwritten when the application closes.");
					}
				}
			} finally {
				// Runs whatever the outcome. It lets saves happen again, ends the animation
				// workspace's restore, and records whether the current layout is complete enough
				// to save.
				isLoadingLayout = false;
				animationWorkspace?.EndLayoutRestore();
				dockingLayoutReady = DockingLayoutRecovery.CanSave(true,
				 myDockSite, GlobalUI.GraphicsDocking, GlobalUI.EditPanel,
				 GlobalCore.UICallback.ObjectViewerWindow as ToolWindow,
				 GlobalCore.UICallback.MaterialViewerWindow as ToolWindow);
			}
			// Brings the docked Scene viewer to the front after the restore, unless animation
			// editing is active.
			if (animationWorkspace?.EditingModeActive != true &&
				GlobalCore.UICallback.ObjectViewerWindow is ObjectViewer objectViewer &&
				objectViewer.IsOpen &&
				objectViewer.State == DockingWindowState.Docked)
				objectViewer.Activate(true);
		}


		/// <summary>
		/// Returns without writing anything, including the window position, while cleaning or
		/// loading, or while the workspace is incomplete. When the failed layout could not be
		/// backed up, the layout is left alone but the window position is still saved.
		/// </summary>
		void SaveUILayout()
		{
		 if (cleaningUILayout) return;
			if (isLoadingLayout)
			{
				return;
			}
			if (!DockingLayoutRecovery.CanSave(dockingLayoutReady, myDockSite,
				GlobalUI.GraphicsDocking, GlobalUI.EditPanel,
				GlobalCore.UICallback.ObjectViewerWindow as ToolWindow,
				GlobalCore.UICallback.MaterialViewerWindow as ToolWindow)) {
				LogDockLayout("Skipped saving the docking layout because workspace initialization is incomplete.");
				return;
			}
			if (preserveFailedDockingLayoutOnExit) {
				LogDockLayout("Skipped saving the docking layout because the failed restore could not be backed up; the original layout remains intact.");
			} else {
				RepairDocumentViewerLocations("before saving layout");
				// The behavior is also stored in the static field, so any serializer created later
				// uses the same setting.
				serializationBehavior = DockSiteSerializationBehavior.All;
				layoutSerializer.SerializationBehavior = serializationBehavior;
				dockSiteLayout = layoutSerializer.SaveToString(myDockSite);
				string documentFile = Path.Combine(
					GlobalCore.GetLocalUserAppDataPath(), "AvaloniaWindowDockingLayout.xml");
				layoutSerializer.SaveToFile(documentFile, myDockSite);
				LogDockLayout("Saved docking layout to '" + documentFile + "'.");
			}

			// Captures the main window's current bounds. Only the inner SaveOneWindowPosition is
			// written, which is the type LoadWindowPosition reads back.
			var win = new SaveWindowPositions();

			string fileName = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "AvaloniaSaveWindowPositions.xml");
			try {
				XmlSettingsFile.Write(fileName, win.AppWindowSizes, false);
			}
			catch (Exception e) {
				Console.WriteLine("Message = {0}, Stack = {1}", e.Message, e.StackTrace);
				IwAssert.Fails();
			}
		}

		/// <summary>
		/// The defaults put the window at 0,0 with a size of 1900 by 1024. They are kept when no
		/// valid size can be captured or loaded.
		/// </summary>
		[Serializable]
		public class SaveOneWindowPosition {
			public SaveOneWindowPosition()
            {
				Top = 0;
				Left = 0;
				Height = 1024;
				Width = 1900;
			}
			/// <summary>
			/// For a maximized or minimized window with valid restore bounds, those restore bounds
			/// are saved, so the window reopens at its normal size. Otherwise Bounds is used,
			/// falling back to ClientSize. If neither is valid, the default size stays, while the
			/// position is still copied.
			/// </summary>
			public SaveOneWindowPosition(ApplicationRibbonWindow win) : this() {
				Rect restoreBounds = win.RestoreBounds;
				bool normalWindowBounds = win.WindowState != WindowState.Normal &&
					IsValidSize(restoreBounds.Width, restoreBounds.Height);
				Size size = normalWindowBounds
					? restoreBounds.Size : win.Bounds.Size;
				if (!IsValidSize(size.Width, size.Height))
					size = win.ClientSize;
				if (IsValidSize(size.Width, size.Height)) {
					this.Width = size.Width; this.Height = size.Height;
				}
				Left = normalWindowBounds ? restoreBounds.X : win.Left;
				Top = normalWindowBounds ? restoreBounds.Y : win.Top;
			}
			/// <summary>
			/// top of window.
			/// </summary>
			public double Top { get; set; }
			/// <summary>
			/// left of window.
			/// </summary>
			public double Left { get; set; }
			/// <summary>
			/// height of window.
			/// </summary>
			public double Height { get; set; }
			/// <summary>
			/// width of window.
			/// </summary>
			public double Width { get; set; }

			/// <summary>
			/// Sets the window sizes from the saved model.
			/// </summary>
			public void SetWindowPositions(ApplicationRibbonWindow win) {
				// Picks the screen whose working area contains the saved top-left corner, then the
				// primary screen, then any screen. The size is limited to that working area in
				// device-independent units; for example, a 3840x2160 area at scaling 2 allows at
				// most 1920x1080. The position is then clamped so the window fits on screen.
				if (!IsValidSize(Width, Height)) return;
				var screens = win.Screens;
				Avalonia.Platform.Screen screen = screens.All.FirstOrDefault(
					s => IsFinite(Left) && IsFinite(Top) &&
						Left >= s.WorkingArea.X && Left < s.WorkingArea.Right &&
						Top >= s.WorkingArea.Y && Top < s.WorkingArea.Bottom) ??
					screens.Primary ?? screens.All.FirstOrDefault();
				if (screen == null) return;
				PixelRect area = screen.WorkingArea;
				double screenScale = screen.Scaling > 0 && IsFinite(screen.Scaling)
					? screen.Scaling : 1;
				Width = Math.Min(Width, area.Width / screenScale);
				Height = Math.Min(Height, area.Height / screenScale);
				if (!IsValidSize(Width, Height)) return;
				double left = IsFinite(Left) ? Left : area.X;
				double top = IsFinite(Top) ? Top : area.Y;

				win.WindowStartupLocation = WindowStartupLocation.Manual;
				win.Width = Width;
				win.Height = Height;
				// Example: with an area from X 0 to Right 1920, scaling 1, width 1900 and a saved
				// left of 500, the left edge is clamped to 20. The Math.Max keeps the range valid
				// when the window is wider than the area.
				win.Position = new PixelPoint(
					(int)Math.Round(Math.Clamp(
						left, area.X, Math.Max(area.X, area.Right - Width * screenScale))),
					(int)Math.Round(Math.Clamp(
						top, area.Y, Math.Max(area.Y, area.Bottom - Height * screenScale))));
			}

			/// <summary>
			/// Rejects NaN and both infinities, which can come from a damaged position file.
			/// </summary>
			static bool IsFinite(double value) =>
				!double.IsNaN(value) && !double.IsInfinity(value);

			/// <summary>
			/// A size is valid only if both sides are finite and greater than zero, so a zero or
			/// negative width is rejected.
			/// </summary>
			static bool IsValidSize(double width, double height) =>
				IsFinite(width) && IsFinite(height) && width > 0 && height > 0;
		}

		/// <summary>
		/// A class to save all the window positions.
		/// </summary>
		[Serializable]
		public class SaveWindowPositions {
			public SaveOneWindowPosition AppWindowSizes { get; set; }

			/// <summary>
			/// The parameterless constructor captures GlobalUI.RibbonWindowArtToPart, so that
			/// global must be set before this type is created.
			/// </summary>
			public SaveWindowPositions() {
				AppWindowSizes = new SaveOneWindowPosition(GlobalUI.RibbonWindowArtToPart);
			}

			public SaveWindowPositions(SaveOneWindowPosition onePosition) {
				AppWindowSizes = onePosition;
			}

			/// <summary>
			/// Set all the save window positions.
			/// </summary>
			public void SetWindowPositions() {
				AppWindowSizes.SetWindowPositions(GlobalUI.RibbonWindowArtToPart);
			}
		}

        /// <summary>
        /// Does nothing when the file is missing. Any read or parse error is traced as a warning
        /// and the window keeps its default placement, so a damaged file cannot stop startup.
        /// </summary>
        internal static void LoadWindowPosition(ApplicationRibbonWindow window, string location) {
			try {
				if (File.Exists(location)) {
					using (FileStream filestream = File.OpenRead(location)) {
						XmlSerializer xmlser = new XmlSerializer(typeof(SaveOneWindowPosition));
						((SaveOneWindowPosition)xmlser.Deserialize(filestream)).SetWindowPositions(window);
					}
				}
			} catch (Exception exception) {
				System.Diagnostics.Trace.TraceWarning(
					$"Unable to restore window position from '{location}': {exception}");
			}
        }
		/// <summary>
		/// Opens the first entry of the recent list, and only when RecentDocumentManager accepts
		/// its path as a saved-document path.
		/// </summary>
		public void LoadLastEditedDocument()
		{
			if (recentDocManager.SavedDocuments.Count > 0)
			{
				string name = recentDocManager.SavedDocuments[0].Location.LocalPath;
				if (!RecentDocumentManager.IsSavedDocumentPath(name)) return;
				FileTransInfo info = new FileTransInfo(name, name);
				info.inputFiles[0] = name;
				UISubdApplicationCommands.OnOpenExecute(info, null);
			}
		}

		/// <summary>
		/// Tries three file names in order and uses the first one that exists. An empty file leaves
		/// the manager unchanged. Any error is logged and the list is reset to an empty JSON array.
		/// </summary>
		public void LoadRecentDocuments()
		{
			try {
				string jsonDocs = "";
				string fileName1 = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "AvaloniaRecentDocuments.json");
				if(!File.Exists(fileName1)) fileName1 = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "AvaloniaRecentSavedDocuments.json");
				if(!File.Exists(fileName1)) fileName1 = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "RecentDocuments.txt");

				if (File.Exists(fileName1)) {
					jsonDocs = File.ReadAllText(fileName1);
					if (jsonDocs.Length > 0)
						recentDocManager.Deserialize(jsonDocs);
				}
			} catch (Exception error) {
				Console.Error.WriteLine("[RecentDocuments] Unable to load history: " + error.Message);
				recentDocManager.Deserialize("[]");
			}
		}

		/// <summary>
		/// Writes only to the first of the names that LoadRecentDocuments tries, so that file takes
		/// precedence on the next start.
		/// </summary>
		public void SaveRecentDocuments()
		{
			try {
				string jsonDocs = recentDocManager.Serialize();
				StreamWriter swTxt = new StreamWriter(Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "AvaloniaRecentDocuments.json"));
				swTxt.Write(jsonDocs);
				swTxt.Close();
			}
			catch (FileNotFoundException) {
			}
		}

		/// <summary>
		/// If the user cancels the save prompt, the close is cancelled and nothing below runs.
		/// Otherwise the recent documents, layout and window position are saved before the command
		/// stacks, the open context and this window are disposed. Environment.Exit ends the process
		/// here, so code placed after it would not run.
		/// </summary>
		private void myRibbonWindow_Closing(object sender, global::Avalonia.Controls.WindowClosingEventArgs e)
		{
			if (UISubdApplicationCommands.ShouldSaveBeforeExit()) {
				bool cancelled;
				UISubdApplicationCommands.SaveAsCurrentContext(out cancelled);
				if (cancelled) { e.Cancel = true; return; }
			}
			SaveRecentDocuments();
			SaveUILayout();
			customizationUIRuntime?.Dispose();
			Global.CommandModeController.ClearCommandStack();
			Global.CommandModeController.ClearAuxillaryCommandModes();
			if (Global.OpenContext != null)
				Global.OpenContext.Dispose();
			Dispose();
			Environment.Exit(0);
		}

		/// <summary>
		/// The modal settings dialog edits the open context. All views and the main window are
		/// repainted after it closes, to show any changes.
		/// </summary>
		public void OpenDocumentSettingsWindow()
		{
			var w = new WpfDocumentSettingsWindow();
			w.DataContext = Global.OpenContext;
			w.ShowDialog();
			Global.RepaintAllViews();
			GlobalCore.UICallback.RepaintMainWindow();
		}

		/// <summary>
		/// The dialog is shown the model's dimensions, and the scale it returns is read only after
		/// the dialog has closed.
		/// </summary>
		public void OpenImportOptionsWindow(IwVector3d dimensions, out double scale)
		{
			var w = new WpfImportOptionsWindow();
			w.SetDims(dimensions.x, dimensions.y, dimensions.z);
			w.DataContext = Global.OpenContext;
			w.ShowDialog();
			scale = w.FinalScale;
		}

        private void myDockSite_WindowActivated(object sender, DockingWindowEventArgs e) {

        }

        private void myDockSite_WindowDeactivated(object sender, DockingWindowEventArgs e) {

        }

		/// <summary>
		/// Decides where a press landed: on the ribbon, inside the viewport host, or elsewhere in
		/// the main window. The popup is told which one through the matching Dismiss call. A source
		/// that is not a Visual is treated as a press in the main window.
		/// </summary>
		private void DismissViewportEffectsPopupOnPointerPressed(
			object sender, PointerPressedEventArgs args)
		{
			Visual source = args.Source as Visual;
			if (source != null) {
				if (source == ribbon ||
					ribbon.IsVisualAncestorOf(source))
					ViewportEffectsPopup.DismissFromRibbon(args);
				else if (GlobalUI.GraphicsDocking?.ViewportHost is Visual viewportHost &&
					(source == viewportHost || viewportHost.IsVisualAncestorOf(source)))
					ViewportEffectsPopup.DismissFromViewport(args);
				else
					ViewportEffectsPopup.DismissFromMainWindow(args);
				return;
			}
			ViewportEffectsPopup.DismissFromMainWindow(args);
		}

		/// <summary>
		/// Takes focus when the pointer enters the dock site, unless a context menu is open or
		/// about to open, since taking focus then would close it.
		/// </summary>
		private void myDockSite_MouseEnter(object sender, global::Avalonia.Input.PointerEventArgs e)
		{
			if (!Teltazo.AvaloniaUI.ContextMenuOpenHelper.IsOpenOrPending(GlobalUI.Docksite))
				Focus();
		}


		private void myRibbonWindow_LostKeyboardFocus(object sender, RoutedEventArgs e)
		{
		}

		private void myRibbonWindow_GotKeyboardFocus(object sender, RoutedEventArgs e)
		{
		}
		#endregion

		/// <summary>
		/// Saving and loading the camera share one file in the local app-data folder, so each save
		/// replaces the previous camera.
		/// </summary>
		private void SaveCamera_Click(object sender, RoutedEventArgs e)
		{
			string fileName = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "SaveCamera.xml");
			Global.ActiveViewport.SaveCamera(fileName);
		}

		private void LoadCamera_Click(object sender, RoutedEventArgs e)
		{
			string fileName = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "SaveCamera.xml");
			Global.ActiveViewport.LoadCamera(fileName);
			Global.ActiveViewport.Render();
		}

		/// <summary>
		/// Only dropped items that have a local path are handled. A name ending in the native
		/// PwrSrf extension (a case-sensitive check) is opened as a document. Other files are
		/// imported after a format dialog. Cancelling any dialog returns at once, so the remaining
		/// dropped files are not processed.
		/// </summary>
		private void myRibbonWindow_Drop(object sender, DragEventArgs e)
		{
			{
				var filenameArray = e.DataTransfer.TryGetFiles()?.Select(file => Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(file))
					.Where(path => path != null).ToArray() ?? Array.Empty<string>();
				if (filenameArray == null) return;
				string[] filenames = filenameArray;
				foreach (string name in filenames) {
					if (name.EndsWith("PwrSrf")) {
						BackgroundWorker bw = new BackgroundWorker();
						FileTransInfo info = new FileTransInfo(name, name);
						info.m_worker = bw;
						UISubdApplicationCommands.OnOpenExecute(info, null);
					}
					else {
						bool importAsMesh = false;
						bool importMaterial = false;
						bool moveToFloor = false;
						bool ignoreTextures = false;
						// DWG, DXF and SVG drawings import through the STEP dialog with their
						// vertical (Y) axis as the default up; either sign can be chosen there.
						bool negScale = (name.EndsWith(".dwg", true, null) || name.EndsWith(".dxf", true, null) || name.EndsWith(".svg", true, null)) ? true : false;
						if (name.EndsWith(".stp", true, null) || name.EndsWith(".step", true, null) ||
                            name.EndsWith(".sat", true, null) || name.EndsWith(".igs", true, null) ||
                            name.EndsWith(".iges", true, null) || name.EndsWith(".3dm", true, null) ||
                            name.EndsWith(".x_t", true, null) || name.EndsWith(".x_b", true, null) || negScale) {
							WpfImportSTEPWindow wd = negScale ?
								new WpfImportSTEPWindow(WorldUpAxis.Y) : new WpfImportSTEPWindow();
							if (!wd.ShowDialog().GetValueOrDefault())
								return;

							Global.OpenContext.UpDirection = wd.UpDirection;
							importMaterial = false;
							moveToFloor = wd.MoveToFloor;
						}
						else if (name.EndsWith(".stl", true, null)) {
								var wd = new WpfImportSTLWindow();
								wd.ShowDialog();
								if (wd.Cancel)
									return;
								if (wd.ImportAsMesh)
									importAsMesh = true;
								else
									importAsMesh = false;

								Global.OpenContext.UpDirection = wd.UpDirection;
								importMaterial = false;
								moveToFloor = wd.MoveToFloor;
							}
							else if (name.EndsWith(".obj", true, null)) {
									WpfImportObjWindow wd = new WpfImportObjWindow();
									wd.ShowDialog();
									if (wd.Cancel)
										return;
									if (wd.ImportAsMesh)
										importAsMesh = true;
									else
										importAsMesh = false;
									moveToFloor = wd.MoveToFloor;
									Global.OpenContext.UpDirection = wd.UpDirection;
									importMaterial = false;
									ignoreTextures = wd.IgnoreTextures;
								}
								else if (name.EndsWith(".ply", true, null)) {
										WpfImportObjWindow wd = new WpfImportObjWindow();
										wd.ShowDialog();
										if (wd.Cancel)
											return;
										if (wd.ImportAsMesh)
											importAsMesh = true;
										else
											importAsMesh = false;
										moveToFloor = wd.MoveToFloor;
										Global.OpenContext.UpDirection = wd.UpDirection;
										importMaterial = false;
										ignoreTextures = wd.IgnoreTextures;
									}
									else if (name.EndsWith(".fbx", true, null)) {
											var wd = new WpfImportFBXWindow();
											wd.ShowDialog();
											if (wd.Cancel)
												return;
											if (wd.ImportAsMesh)
												importAsMesh = true;
											else
												importAsMesh = false;
											moveToFloor = wd.MoveToFloor;
											Global.OpenContext.UpDirection = wd.UpDirection;
											importMaterial = false;
											ignoreTextures = wd.IgnoreTextures;
										}

						bool usePartial = false;
						if (name.ToLower().EndsWith(".sat") || name.ToLower().EndsWith(".stp") || name.ToLower().EndsWith(".step") ||
							name.ToLower().EndsWith(".igs") || name.ToLower().EndsWith(".iges") || name.ToLower().EndsWith(".3dm") ||
							name.ToLower().EndsWith(".x_t") || name.ToLower().EndsWith(".x_b"))
							usePartial = false;
						// The file goes into the recent-imports list before the import command is
						// sent. The command's outputs are then removed and the command is
						// disposed.
						GlobalCore.UICallback.AddRecentImportedDocument(name);
						ImportObjectsCmd cmd = new ImportObjectsCmd(Global.OpenContext.GraphicObjContainer, name, importAsMesh, usePartial, importMaterial, moveToFloor, ignoreTextures);
						cmd.ImportUpDirection = Global.EffectiveUpDirection;
						cmd.Send();
						cmd.RemoveAllOutputs();
						cmd.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Shows the drop as a move, so the cursor accepts dragged files before the Drop handler
		/// runs.
		/// </summary>
		private void myRibbonWindow_DragEnter(object sender, DragEventArgs e)
		{
			e.DragEffects = DragDropEffects.Move;
		}


	}
}
