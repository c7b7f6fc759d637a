/*
 * Builds and runs the main ribbon window of the application. The constructor installs global
 * callbacks, writes configuration values to the current user's registry, checks the license, and
 * maps a single product flag to a product kind and window title. It then loads the XAML, creates
 * ribbon tabs from the registered components, wires commands, loads the recent-document list and
 * opens any file named on the command line. Docking windows are built later, from the Loaded
 * event, and a saved layout is restored into them. On close, the handler offers to save, writes
 * the recent documents, layout and window bounds, exports the edited object's executive when
 * command-line arguments ask for it, and ends the process. The isLoadingLayout and
 * cleaningUILayout flags decide whether SaveUILayout writes anything, and all per-user files sit
 * in the folder returned by GetLocalUserAppDataPath.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Controls.Docking.Serialization;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using ActiproSoftware.Windows.DocumentManagement;
using ActiproSoftware.Windows.Themes;


using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;

using Teltazo.WPFCommon;



using Teltazo.WPFBrep;
using Teltazo.WPFMesh;
using Teltazo.WPFSketch;
using Teltazo.WPFSubD;
using Teltazo.WPFRevEng;
using Teltazo.WPFTopLevel;
using System.ComponentModel;
using Teltazo.ThirdPartySample;

namespace Teltazo.Cyborg3D
{
    /// <summary>
    /// Interaction logic for WpfUIRibbonWindowArtToPart.xaml
    /// </summary>
	 [CLSCompliant(false)]
    public partial class WpfUIRibbonWindowArtToPart : ActiproSoftware.Windows.Controls.Ribbon.RibbonWindow, IDisposable
    {
		/// <summary>
		/// Public tool window slot that starts as null. CreateToolWindow returns its window through
		/// a local variable of the same name and does not set this field.
		/// </summary>
		public ToolWindow tw = null;
		/// <summary>
		/// Holds the layout string that SaveUILayout captures just before it writes the same layout
		/// to file. No method in this class reads it back.
		/// </summary>
		private string dockSiteLayout = null;
		/// <summary>
		/// Static behavior copied onto layoutSerializer in the constructor. It keeps the enum
		/// default until SaveUILayout sets it to None before each save.
		/// </summary>
		private static DockSiteSerializationBehavior serializationBehavior;
		/// <summary>
		/// True only while LoadUILayout reads the docking layout file. SaveUILayout returns early
		/// while it is set, so a save raised during loading cannot overwrite the stored layout.
		/// </summary>
		bool isLoadingLayout = false;
		/// <summary>
		/// Created in the constructor. CreateDockSite runs from the Loaded event, after the
		/// constructor has finished, so the serializer already exists when LoadUILayout uses it.
		/// </summary>
		DockSiteLayoutSerializer layoutSerializer;
		/// <summary>
		/// Reset to false on each CreateDockSite call, then passed by reference to
		/// ThirdPartyUITakeover.StartApplication. When the hook sets it to true, the saved layout
		/// is not loaded and command-mode help is switched off.
		/// </summary>
		static private bool skipDockingWindows = false;

		/// <summary>
		/// Set by CleanUILayout and never cleared in this class. Once the stored layout files have
		/// been deleted, later SaveUILayout calls, including the one on close, do not write them
		/// again.
		/// </summary>
		bool cleaningUILayout = false;

		/// <summary>
		/// The order of steps matters here. The callbacks are installed before GetExePath and the
		/// license check can use them. The settings file is read before the product switch writes
		/// Products into Global.PlatformSettings. InitializeComponent must succeed before named
		/// controls such as myDockSite and ribbon are used. The component objects are created just
		/// before RegisteredComponents is enumerated for ribbon tabs.
		/// </summary>
		public WpfUIRibbonWindowArtToPart()
        {
            this.AllowsTransparency = false;

			// Fixes this thread's culture to en-US, so numbers are formatted and parsed the same
			// way whatever the user's regional settings are.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            GlobalFramework.UICallback = new WPFUICallbackClass();
            GlobalLibrary.GlobalCallback = new GlobalCallbackClassImplementation();

            // IMPORTANT: Call this to get the Startup path so the helper dlls can be found
            GlobalFramework.UICallback.GetExePath();


			GlobalUI.ApplicationBuildDate = "Feb. 28, 2019";
            int productFlags = 1 << 10;	// Hard-coded to Mesh to CAD = 1024

            // Opens the configuration key for writing and creates it when it is missing. Values
            // are written twice: the build date and a default config key now, then the resolved
            // application name and the product's config key once the product is known, after which
            // the key is closed.
            Microsoft.Win32.RegistryKey ifwKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\TeltaZo\Cyborg3D\ConfigInfo", true);

            if (ifwKey == null)
                ifwKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\TeltaZo\Cyborg3D\ConfigInfo");

            if (ifwKey != null)
            {
            	ifwKey.SetValue("BuildDate", GlobalUI.ApplicationBuildDate, Microsoft.Win32.RegistryValueKind.String);
            	ifwKey.SetValue("UIConfigKey", "6690220945", Microsoft.Win32.RegistryValueKind.String);
            }
            // A failed license check only sets the demo flag. The product flags are still read and
            // resolved below.
            if (!GlobalFramework.CheckLicenseCyborg())
            {
                MessageBox.Show("No valid Cyborg3D license.  Setting Cyborg3D to Demo Mode - Export Disabled.");
                Global.IsDemoVersion = true;
            }

        	// From here productFlags holds the framework's bit fields. ReadPlatformSettingsFile
        	// may replace Global.PlatformSettings entirely, which is why it runs before the switch
        	// below stores Products into it; otherwise the deserialized settings would discard
        	// that choice.
        	productFlags = GlobalFramework.ProductBitFields;
			ReadPlatformSettingsFile();

			// A bit-field value of -9999 makes the window fall back to demo mode with the same
			// engine value (1 << 10) as the Mesh to CAD branch.
			if(productFlags == -9999)
			{
				Global.IsDemoVersion = true;
				productFlags = 1 << 10; // DEFINES THE GEOMETRIC ENGINES IN THE PRODUCT
			}

			// Default config key value. The SubD2CAD, Scan2CAD, EZ2Render and EZ2Animate branches
			// replace it, and the result is written to the registry once the application name is
			// known.
			string uiConfigKeyValue = "6690220945";
			// Deactiveate KeyShot in all executable
			GlobalUI.KeyshotEnabled = (false);

            // The chain compares exact values, not individual bits, so only 0 or a single power of
            // two matches. A combined value such as 6 matches no branch and leaves Products and
            // ApplicationName unchanged. For example, 16 selects SCAN2CAD, enables the renderer
            // button and picks the alternate config key. Both 256 and 512 store CAD2POLY but set
            // different titles.
            if (productFlags == 0)
            {
                Global.PlatformSettings.Products = PlatformSettings.StandaloneProductBitFlags.Demo;
                this.ApplicationName = "Cyborg3D Demo";
            }
            else if(productFlags == 1)
            {
                Global.PlatformSettings.Products = PlatformSettings.StandaloneProductBitFlags.PreSale;
                this.ApplicationName = "Cyborg3D PreSale";
            }
            else if (productFlags == 2)
            {
                Global.PlatformSettings.Products = PlatformSettings.StandaloneProductBitFlags.CAD2PRINT;
                this.ApplicationName = "Cyborg3D CAD2Print";
            }
            else if(productFlags == 4 )
            {
                Global.PlatformSettings.Products = PlatformSettings.StandaloneProductBitFlags.SUBD2CAD;
                this.ApplicationName = "Cyborg3D SubD2CAD";
				GlobalUI.KeyshotEnabled = true;
  				uiConfigKeyValue = "6690321946";
           }
            else if(productFlags == 8)
            {
                Global.PlatformSettings.Products = PlatformSettings.StandaloneProductBitFlags.DESIGN2PRINT;
                this.ApplicationName = "Cyborg3D Design2Print";
            }
            else if (productFlags == 16)
            {
                Global.PlatformSettings.Products = PlatformSettings.StandaloneProductBitFlags.SCAN2CAD;
                this.ApplicationName = "Cyborg3D Scan2CAD";
				GlobalUI.KeyshotEnabled = true;
 				uiConfigKeyValue = "6690321946";
          }
            else if (productFlags == 32)
            {
                Global.PlatformSettings.Products = PlatformSettings.StandaloneProductBitFlags.CAD3D;
                this.ApplicationName = "Cyborg3D";
            }
            else if (productFlags == 64)
            {
                Global.PlatformSettings.Products = PlatformSettings.StandaloneProductBitFlags.CAD2POLY;
                this.ApplicationName = "Cyborg3D CAD2Poly";
            }
            else if (productFlags == 128)
            {
                Global.PlatformSettings.Products = PlatformSettings.StandaloneProductBitFlags.NFR;
                this.ApplicationName = "Cyborg3D NFR License";
            }
            else if (productFlags == 256)
            {
                Global.PlatformSettings.Products = PlatformSettings.StandaloneProductBitFlags.CAD2POLY;
                this.ApplicationName = "Cyborg3D EZ2Render";
				GlobalUI.KeyshotEnabled = true;
 				uiConfigKeyValue = "6690321946";
          }
            else if (productFlags == 512)
            {
                Global.PlatformSettings.Products = PlatformSettings.StandaloneProductBitFlags.CAD2POLY;
                this.ApplicationName = "Cyborg3D EZ2Animate";
				GlobalUI.KeyshotEnabled = true;
  				uiConfigKeyValue = "6590321846";
          }
            else if (productFlags == 1 << 10)
            {
                Global.PlatformSettings.Products = PlatformSettings.StandaloneProductBitFlags.MESH2CAD;	//THIS CHANGES DEPENDING ON THE PRODUCT
                this.ApplicationName = "Cyborg3D Mesh to CAD";
            }


            // The demo suffix is added after the switch. A bit-field value of -9999, for example,
            // ends up titled "Cyborg3D Mesh to CAD (Demo)".
            if (Global.IsDemoVersion == true)
                this.ApplicationName = this.ApplicationName + " (Demo)";

			// The name returned by the takeover hook, not this.ApplicationName, is what becomes
			// the global name and what goes into the registry.
			GlobalUI.ApplicationName = ThirdPartyUITakeover.SetApplicationName(this.ApplicationName);


            if (ifwKey != null)
            {
            	ifwKey.SetValue("ApplicationName", GlobalUI.ApplicationName, Microsoft.Win32.RegistryValueKind.String);
            	ifwKey.SetValue("UIConfigKey", uiConfigKeyValue);
            	ifwKey.Close();
            }

            // Writes the platform settings back, now including the Products value chosen above.
            UISubdApplicationCommands.WritePlatformSettingsFile();
            ThemeCatalogRegistrarBase<ThemesOfficeThemeCatalog>.Register();

			// If the ribbon XAML fails to parse, a message is shown and the constructor returns.
			// None of the later setup runs: no Loaded hook, no serializer, no tabs and no command
			// wiring.
			try
			{
				this.InitializeComponent();
			}
			catch (System.Windows.Markup.XamlParseException ex)
			{
				string msg = "Error loading main ribbon xaml:\n" + ex.InnerException;
				MessageBox.Show(GlobalUI.RibbonWindowArtToPart, msg);
				return;
			}

			// The docking windows are built once the window has loaded. By then the rest of this
			// constructor has run, so layoutSerializer, GlobalUI.Docksite and the open context are
			// set.
			this.Loaded += (sender, e) =>
			{
				CreateDockSite();
			};

            layoutSerializer = new ActiproSoftware.Windows.Controls.Docking.Serialization.DockSiteLayoutSerializer();
            layoutSerializer.SerializationBehavior = serializationBehavior;

            // Both globals are published before ConnectCommandsToTools, which reaches the ribbon
            // buttons through GlobalUI.RibbonWindowArtToPart.
            GlobalUI.Docksite = this.myDockSite;
            GlobalUI.RibbonWindowArtToPart = this;

			// The debug-window handlers are installed only when nothing else has set them already.
			if (Gfx.ShowDebugWindowEvent == null)
               Gfx.ShowDebugWindowEvent = GlobalUI.ShowDebugWindow;
            if (Gfx.DrawDebugWindowEvent == null)
               Gfx.DrawDebugWindowEvent = GlobalUI.DrawDebugWindow;

            // This is a useless class only used to turn the cache (off/on).
            new IwCacheMgrBrep(1000, 1000, 1000, 1000);

            // Creates the open context and its container. The drop handler, the exit and close
            // handlers and the test handler all act on Global.OpenContext.
            Global.OpenContextContainer = new PlatformContextContainer("Open Context");
            Global.OpenContext = new PlatformContext("Open Context", Global.OpenContextContainer);

			// Call me before I load a brep
			IwBrepData.DirectAttributeReaderEvent = IwPolyBrep.DirectAttributeReader;

			// InitializeGraphics always returns true, and its result is ignored.
			InitializeGraphics();

            new ComponentBrep();
			new ComponentRevEng();
			new ComponentSketch();
			new ComponentMesh();
			new ComponentTopLevel();
			new ComponentSubD();
			new ComponentSubDCreation();

            // For every UI component of every registered component, command bindings are added to
            // this window and one tab is created. Tabs are appended in enumeration order after the
            // ribbon's XAML tabs.
            foreach (AbstractComponent component in AbstractComponent.RegisteredComponents)
            {
                foreach (AbstractUIComponent uiComponent in component.UIComponents)
                {
                    uiComponent.InitializeComponent(this.CommandBindings, true);
                    Tab newTab = uiComponent.CreateTab();
                    this.ribbon.Tabs.Add(newTab);
                }
            }

            UISubdApplicationCommands.InitializeCommands(this.CommandBindings);
            ConnectCommandsToTools();

            // Recent documents are loaded before any command-line model is opened. SaveFileName is
            // then cleared, including after a file was opened from the command line.
            LoadRecentDocuments();
            LoadModelFromCommandString();
			Global.SaveFileName = "";
        }

		/// <summary>
		/// GetCommandLineArgs puts the executable path at index 0, so a count of 2 means exactly
		/// one user argument, which is opened as a file. Three or more arguments reach
		/// IwAssert.Fails. On close, SendExecutiveToMax reads the same single argument as a
		/// shared-memory name.
		/// </summary>
		private void LoadModelFromCommandString()
		{
			string[] arguments = Environment.GetCommandLineArgs();
			int count = arguments.GetLength(0);
			if (count == 2)
			{
				string fileName = arguments[1];
				UISubdApplicationCommands.OnOpenExecute(new FileTransInfo(fileName, fileName, false), null);
			}
			if (count > 2)
			{
				IwAssert.Fails("Unknown input arguments to command line");
			}
		}

		/// <summary>
		/// Puts a tabbed MDI workspace into the dock site and adds a pinned, non-closable document
		/// window holding the active viewport's graphics control. It docks the object and history
		/// viewers on the right, each 205 wide, and a fixed 175-wide edit panel on the left. It
		/// then runs the third-party startup hook and restores the saved layout unless the hook
		/// asked to skip it.
		/// </summary>
		private void CreateDockSite()
		{
			skipDockingWindows = false;

			// The main viewport lives in a tabbed workspace
			myDockSite.Child = new Workspace();
			myDockSite.PrimaryDockHost.Workspace.Content = new TabbedMdiHost();

			DocumentWindow mainWindow = new DocumentWindow(myDockSite, "MainWindow", "MainWindow", null, Global.ActiveViewport.m_GfxControl);
			mainWindow.CanClose = false;
			mainWindow.TabbedMdiLayoutKind = TabLayoutKind.Pinned;
			mainWindow.Open();

			myDockSite.PrimaryDockHost.Workspace.BorderThickness = new Thickness(1);
			myDockSite.PrimaryDockHost.Workspace.BorderBrush = (Brush)new BrushConverter().ConvertFrom("Gray");
			GlobalUI.Docksite.BorderThickness = new Thickness(0);

			// Object and history viewers are docked on the right
			GlobalFramework.UICallback.ObjectViewerWindow = new ObjectViewer(GlobalUI.Docksite, "objectViewer", "Object Viewer");
			ObjectViewer objectViewer = GlobalFramework.UICallback.ObjectViewerWindow as ObjectViewer;
			objectViewer.DockSite.ToolWindowsTabOverflowBehavior = TabOverflowBehavior.Menu;
			objectViewer.CanClose = false;
			// One Size value serves as the docked size of both right-hand viewers.
			Size viewerSize = new Size(205, 800);
			objectViewer.ContainerDockedSize = viewerSize;
			objectViewer.TabbedMdiLayoutKind = TabLayoutKind.Pinned;

			GlobalUI.HistoryViewerWindow = new HistoryViewer(GlobalUI.Docksite, "historyViewer", "History Viewer");
			GlobalUI.HistoryViewerWindow.BorderThickness = new Thickness(1);
			GlobalUI.HistoryViewerWindow.BorderBrush = (Brush)new BrushConverter().ConvertFrom("Gray");
			GlobalUI.HistoryViewerWindow.DockSite.ToolWindowsTabOverflowBehavior = TabOverflowBehavior.Menu;
			GlobalUI.HistoryViewerWindow.CanClose = false;
			GlobalUI.HistoryViewerWindow.ContainerDockedSize = viewerSize;
			GlobalUI.HistoryViewerWindow.TabbedMdiLayoutKind = TabLayoutKind.Pinned;

			objectViewer.BorderThickness = new Thickness(1);
			objectViewer.BorderBrush = (Brush)new BrushConverter().ConvertFrom("Gray");

			// Both viewers dock to the same side. The history viewer is opened before the object
			// viewer.
			objectViewer.Dock(GlobalUI.Docksite, ActiproSoftware.Windows.Controls.Side.Right);
			GlobalUI.HistoryViewerWindow.Dock(GlobalUI.Docksite, ActiproSoftware.Windows.Controls.Side.Right);
			GlobalUI.HistoryViewerWindow.Open();
			objectViewer.Open();

			// The edit panel is docked on the left with a fixed width
			GlobalUI.EditPanel = new EditPanel(GlobalUI.Docksite, null, null);
			GlobalUI.EditPanel.BorderThickness = new Thickness(0);
			GlobalUI.EditPanel.BorderBrush = (Brush)new BrushConverter().ConvertFrom("Gray");
			// Docked, minimum and maximum sizes are all 175 by 800, so the edit panel cannot be
			// resized.
			Size editPanelSize = new Size(175, 800);
			GlobalUI.EditPanel.ContainerDockedSize = editPanelSize;
			GlobalUI.EditPanel.ContainerMaxSize = editPanelSize;
			GlobalUI.EditPanel.ContainerMinSize = editPanelSize;
			GlobalUI.EditPanel.Dock(GlobalUI.Docksite, ActiproSoftware.Windows.Controls.Side.Left);
			GlobalUI.EditPanel.CommandParamExpander.IsExpanded = true;
			GlobalUI.EditPanel.CanClose = false;
			GlobalUI.EditPanel.Open();

			// Runs after every docking window exists, so a layout loaded from file can place them.
			// When the hook sets skipDockingWindows, the code-built arrangement is kept and
			// command-mode help is turned off.
			ThirdPartyUITakeover.StartApplication(ref skipDockingWindows);
			if (!skipDockingWindows)
			{
				LoadUILayout();
			}

			// Reapply the color theme now that all windows exist
			Global.PlatformSettings.ApplicationColorTheme = Global.PlatformSettings.ApplicationColorTheme;
			if (skipDockingWindows)
			{
				Global.PlatformSettings.DisplayCommandModeHelp = false;
			}

			ThirdPartyUITakeover.LoadUserInterface();
		}

        #region IDisposable Members

        /// <summary>
        /// Dispose(bool) has an empty body, so this call only suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Minimizing goes to MinimizedApplication on the viewport's OpenGL control, while Normal
        /// and Maximized both go to MaximizedApplication. The base handler runs after either call.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
			if (this.WindowState == WindowState.Minimized)
			{
				(Global.ActiveViewport.m_GfxControl as OpenGLControl).MinimizedApplication();
			}
			else
				if (this.WindowState == WindowState.Maximized || this.WindowState == WindowState.Normal)
			{
				(Global.ActiveViewport.m_GfxControl as OpenGLControl).MaximizedApplication();
			}
            base.OnStateChanged(e);
		}

		#region IDisposable Members

		protected virtual void Dispose(bool disposing)
		{
		}

		#endregion

		/// <summary>
		/// ConnectObjectLevelCommandsToTools and ConnectPrimitiveCommandsToTools have empty bodies,
		/// so ConnectSubdApplicationCommandsToTools does all of the wiring.
		/// </summary>
		private void ConnectCommandsToTools()
		{
			this.ConnectSubdApplicationCommandsToTools();
			this.ConnectPrimitiveCommandsToTools();
			this.ConnectObjectLevelCommandsToTools();
		}

		private void ConnectObjectLevelCommandsToTools()
		{
		}

		private void ConnectPrimitiveCommandsToTools()
		{
        }

		private void ConnectSubdApplicationCommandsToTools()
		{
			GlobalUI.RibbonWindowArtToPart.FileOpen_Button.Command = UISubdApplicationCommands.OpenFileRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.FileSave_Button.Command = UISubdApplicationCommands.SaveFileRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.FileSaveAs_Button.Command = UISubdApplicationCommands.SaveAsFileRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.FileSaveAndIncrement_Button.Command = UISubdApplicationCommands.SaveAndIncrementFileRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.FileClose_Button.Command = UISubdApplicationCommands.CloseFileRibbonCmd;

			GlobalUI.RibbonWindowArtToPart.FileImport_Button.Command = UISubdApplicationCommands.FileImportRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.FileExport_Button.Command = UISubdApplicationCommands.ExportCadRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.FileExportSelected_Button.Command = UISubdApplicationCommands.ExportSelectedCadRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.FileExportToDorviria_Button.Command = UISubdApplicationCommands.ExportToDorviriaRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.FileImportFromDorviria_Button.Command = UISubdApplicationCommands.ImportFromDorviriaRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.FileExportToDorviria_Button.Visibility = System.Windows.Visibility.Hidden;
			GlobalUI.RibbonWindowArtToPart.FileImportFromDorviria_Button.Visibility = System.Windows.Visibility.Hidden;

			// The code below is the KeyShot "button" interface.
			GlobalUI.RibbonWindowArtToPart.VTab.KeyShotUpdateButton.Command = UISubdApplicationCommands.KeyShotUpdateCommand;
			if (GlobalUI.KeyshotEnabled == false)
			{
				GlobalUI.RibbonWindowArtToPart.VTab.KeyShotUpdateButton.Visibility = System.Windows.Visibility.Hidden;
			}

			GlobalUI.RibbonWindowArtToPart.VTab.UndoCameraButton.Command = UISubdApplicationCommands.ViewportUndoCommand;
			GlobalUI.RibbonWindowArtToPart.VTab.RedoCameraButton.Command = UISubdApplicationCommands.ViewportRedoCommand;

			GlobalUI.RibbonWindowArtToPart.VTab.zoomAllButton.Command = UISubDModelingCommands.ZoomAllRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.VTab.zoomSelectedButton.Command = UISubDModelingCommands.ZoomSelectedRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.VTab.viewToSelectedButton.Command = UISubDModelingCommands.ViewToSelectedRibbonCmd;

			GlobalUI.RibbonWindowArtToPart.VTab.frontViewButton.Command = UISubDModelingCommands.FrontViewRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.VTab.topViewButton.Command = UISubDModelingCommands.TopViewRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.VTab.leftViewButton.Command = UISubDModelingCommands.LeftViewRibbonCmd;

			GlobalUI.RibbonWindowArtToPart.VTab.rightViewButton.Command = UISubDModelingCommands.RightViewRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.VTab.backViewButton.Command = UISubDModelingCommands.BackViewRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.VTab.bottomViewButton.Command = UISubDModelingCommands.BottomViewRibbonCmd;

			GlobalUI.RibbonWindowArtToPart.VTab.isoViewButton.Command = UISubDModelingCommands.IsoViewRibbonCmd;

			GlobalUI.RibbonWindowArtToPart.VTab.ToggleViewModeButton.Command = UISubdApplicationCommands.ToggleViewModeRibbonCmd;

			GlobalUI.RibbonWindowArtToPart.VTab.ZebraButton.Command = UISubDModelingCommands.ShaderDisplaySubDZebraCmd;
			GlobalUI.RibbonWindowArtToPart.VTab.CurvatureButton.Command = UISubDModelingCommands.ShaderDisplaySubDCurvatureCmd;
			GlobalUI.RibbonWindowArtToPart.VTab.DefaultButton.Command = UISubDModelingCommands.ShaderDisplaySubDDefaultCmd;
			GlobalUI.RibbonWindowArtToPart.VTab.PhongButton.Command = UISubDModelingCommands.ShaderDisplayPhongCmd;
			GlobalUI.RibbonWindowArtToPart.VTab.HDRIButton.Command = UISubDModelingCommands.ShaderDisplayHDRICmd;
			GlobalUI.RibbonWindowArtToPart.VTab.HDRISettingsButton.Command = UISubDModelingCommands.HDRISettingsCommand;

			GlobalUI.RibbonWindowArtToPart.VTab.axisDisplayToggleButton.Command = UISubdApplicationCommands.AxisDisplayToggleRibbonCmd;
			GlobalUI.RibbonWindowArtToPart.VTab.originDisplayToggleButton.Command = UISubdApplicationCommands.OriginDisplayToggleRibbonCmd;

			KeyGesture SelectAllGesture = new KeyGesture(Key.A, ModifierKeys.Control);
			InputBinding SelectAllBinding = new InputBinding(UISubDModelingCommands.GeomObjSelectAllCommand, SelectAllGesture);
			GlobalUI.InputBindings.Add(SelectAllBinding);

			KeyGesture SelectInvertGesture = new KeyGesture(Key.I, ModifierKeys.Control);
			InputBinding SelectInvertBinding = new InputBinding(UISubDModelingCommands.GeomObjSelectInvertCommand, SelectInvertGesture);
			GlobalUI.InputBindings.Add(SelectInvertBinding);
		}

		/// <summary>
		/// The format argument is always 0, so every window made here is named "ToolWindow0"
		/// whatever title is passed.
		/// </summary>
		private ToolWindow CreateToolWindow(String title)
		{
			String toolName = string.Format("ToolWindow{0}", 0);
			ToolWindow tw = new ToolWindow(this.myDockSite, toolName, title, null, null);
			return tw;
		}

		/// <summary>
		/// Disposes the open context when there is one, then this window, then ends the process
		/// with exit code 1.
		/// </summary>
		private void ExitApplication_Button_Click(object sender, ActiproSoftware.Windows.Controls.Ribbon.Controls.ExecuteRoutedEventArgs e)
		{
			if (Global.OpenContext != null)
            {
			    Global.OpenContext.Dispose();
            }
			this.Dispose();
			Environment.Exit(1);
		}

		/// <summary>
		/// True for operating-system major versions 5 and below.
		/// </summary>
		public bool WinXP
		{
			get
			{
				if (Environment.OSVersion.Version.Major <= 5) return true;
				return false;
			}
		}

		/// <summary>
		/// Asserts that the platform is Win32NT. If the assertion throws, the error is written to
		/// the console and the method still returns true.
		/// </summary>
		private bool InitializeGraphics()
		{
			try
			{
				IwAssert.IsTrue(Environment.OSVersion.Platform == System.PlatformID.Win32NT);
			}
			catch
			{
				Console.WriteLine("Error in Graphics System - InitializeGraphics");
			}

			return true;
		}

		private void myRibbonWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
		}

		/// <summary>
		/// Reads a poly brep from a fixed path, removes invisible edges and degenerate faces
		/// (argument 45), adds the result as a subdivision object and renders it. On failure it
		/// removes the container's current edit object, clears it and rethrows. On success it
		/// pushes an object-selection command mode.
		/// </summary>
		private void GarysTest1_Click(object sender, ActiproSoftware.Windows.Controls.Ribbon.Controls.ExecuteRoutedEventArgs e)
		{
			// Poly brep test
			IwPolyBrep sold = new IwPolyBrep(1e-12);
			string s = "c:/Sync/ReverseEng_TestModels/BaldyHeadCage.pbp";
			sold.ReadFromFile(s, IwFileType.PlatformBinaryBrepFileType, false);

			try
			{
				sold.RemoveInvisibleEdges();
				sold.RemoveDegenerateFaces(45);
				GraphicObject go = Global.OpenContext.AddSubDObjectFromPolyBrep(sold, Global.OpenContext.GraphicObjContainer, true, false, null);
				go.UpdateGraphicCache();

				Global.ActiveViewport.Render();
			}
			catch
			{
				Global.OpenContext.GraphicObjContainer.RemoveChild(Global.OpenContext.GraphicObjContainer.EditObject);
				Global.OpenContext.GraphicObjContainer.EditObject = null;
				throw;
			}

			Global.CommandModeController.PushCommandMode(new ObjectSelectionCommandMode(false, null));
		}

		/// <summary>
		/// Does nothing after CleanUILayout or while a layout is loading. Otherwise it saves the
		/// dock-site layout to WindowDockingLayout.apl and the main window's bounds, through
		/// BinaryFormatter, to SaveWindowPositions.bin in the user app-data folder. A serialization
		/// error is logged to the console and asserted.
		/// </summary>
		private void SaveUILayout()
		{
			if (cleaningUILayout) return;

			// Since we close our dockng windows when the application starts up, we don't want to overwrite default values.
			if (isLoadingLayout) return;

			// Since we load the model into our dockingwindows, we have to save our layout before
			// the items are removed from our window.  We restore our layout before we load the model.
			serializationBehavior = DockSiteSerializationBehavior.None;
			layoutSerializer.SerializationBehavior = serializationBehavior;

			// The captured string is kept in dockSiteLayout. Writing the file is a separate
			// serializer call.
			dockSiteLayout = layoutSerializer.SaveToString(myDockSite);
			string path = null;
			path = GlobalFramework.UICallback.GetLocalUserAppDataPath() + @"WindowDockingLayout.apl";
			layoutSerializer.SaveToFile(path, myDockSite);

			// We also want to save/restore our desktop wide window positions.
			SaveWindowPositions savewin = new SaveWindowPositions();
			Stream stream = File.Create(GlobalFramework.UICallback.GetLocalUserAppDataPath() + @"SaveWindowPositions.bin", 1024, FileOptions.SequentialScan);
			try {
				BinaryFormatter bf = new BinaryFormatter();
				bf.Serialize(stream, savewin);
			} catch(Exception e1) {
				Console.WriteLine("Message = {0}, Stack = {1}", e1.Message, e1.StackTrace);
				if(stream != null) stream.Close();
				IwAssert.Fails();
			} finally {
				stream.Close();
			}
		}
		/// <summary>
		/// Deletes both layout files when they exist and sets the flag that blocks further saves.
		/// On the next start, LoadUILayout finds no files and keeps the arrangement built in
		/// CreateDockSite.
		/// </summary>
		public void CleanUILayout()
		{
			string path = null;
			path = GlobalFramework.UICallback.GetLocalUserAppDataPath() + @"WindowDockingLayout.apl";
			if (File.Exists(path)) {
				File.Delete(path);
			}
			path = GlobalFramework.UICallback.GetLocalUserAppDataPath() + @"SaveWindowPositions.bin";
			if (File.Exists(path)) {
				File.Delete(path);
			}
			cleaningUILayout = true;	// we don't want our save windows methods to work after a reset method is used
		}
		/// <summary>
		/// Sets isLoadingLayout while the docking layout is read, and any error there is swallowed.
		/// Window bounds are then deserialized through WindowPositionsBinder. Any failure deletes
		/// SaveWindowPositions.bin, so the same file is not tried again on the next start.
		/// </summary>
		public void LoadUILayout()
		{
			isLoadingLayout = true;
			try
			{
				string path = null;
				path = GlobalFramework.UICallback.GetLocalUserAppDataPath() + @"WindowDockingLayout.apl";
				if (File.Exists(path))
				{
					layoutSerializer.LoadFromFile(path, myDockSite);
				}
			}
			catch
			{

			}
			finally
			{
				isLoadingLayout = false;
			}

			// Update all of the docking windows
			// Also set the window positons and size.
			string windowpath = GlobalFramework.UICallback.GetLocalUserAppDataPath() + @"SaveWindowPositions.bin";
			Stream stream = null;
			try{
				if (File.Exists(windowpath))
				{
					stream = File.OpenRead(windowpath);
					BinaryFormatter bf = new BinaryFormatter();
					bf.Binder = new WindowPositionsBinder();
					SaveWindowPositions sr = (SaveWindowPositions)bf.Deserialize(stream);
					sr.SetWindowPositions();
				}
			}
			catch
			{
				if (stream != null)
				{
					stream.Close();
					stream = null;
				}
				if (File.Exists(windowpath))
				{
					File.Delete(windowpath);
				}
			}
			finally
			{
				if (stream != null)
				{
					stream.Close();
				}
			}
		}

		/// <summary>
		/// Opens the entry at the end of recentDocManager.Documents as a local file path. Nothing
		/// happens when the list is empty.
		/// </summary>
		public void LoadLastEditedDocument()
		{
			if (this.recentDocManager.Documents.Count > 0)
			{
				string lastPath = this.recentDocManager.Documents[this.recentDocManager.Documents.Count - 1].Location.LocalPath;
				FileTransInfo fi = new FileTransInfo(lastPath, lastPath, false);
				fi.inputFile = lastPath;

				UISubdApplicationCommands.OnOpenExecute(fi, null);
			}

		}

		/// <summary>
		/// Deserializes only when the file exists and is not empty. Only FileNotFoundException is
		/// caught, so any other read or deserialization error reaches the constructor.
		/// </summary>
		public void LoadRecentDocuments()
		{
			string str = "";
			try
			{
				string path = null;
				path = GlobalFramework.UICallback.GetLocalUserAppDataPath() + @"RecentDocuments.txt";
				if (File.Exists(path))
				{
					StreamReader stream = new StreamReader(path);
					str = stream.ReadToEnd();
                    if (str.Length > 0)
                    {
                        recentDocManager.Deserialize(str);
                    }
					stream.Close();
				}
			}
			catch (FileNotFoundException)
			{
			}
		}
		/// <summary>
		/// Overwrites RecentDocuments.txt with the manager's serialized list. Only
		/// FileNotFoundException is caught.
		/// </summary>
		public void SaveRecentDocuments()
		{
			string str;
			try
			{
				str = recentDocManager.Serialize();

				string path = null;
				path = GlobalFramework.UICallback.GetLocalUserAppDataPath() + @"RecentDocuments.txt";
				StreamWriter reader = new StreamWriter(path);
				reader.Write(str);
				reader.Close();
			}
			catch (FileNotFoundException)
			{
			}
		}
		/// <summary>
		/// With three arguments, the executive is binary-serialized to the file path at index 2,
		/// and index 1 is not used. With two, it is serialized once into memory to learn its
		/// length, then serialized again into a new memory-mapped file of that size, named by the
		/// argument plus ".response". For example, an argument "model1" creates "model1.response".
		/// Both paths cast the edit object to VPGASubDObject, and any exception is only logged to
		/// the console.
		/// </summary>
		private void SendExecutiveToMax()
		{
			// Cyborg3D.exe <model> <file path> will write the executive to the given file.
			// Cyborg3D.exe <shared memory name> will send the executive to a shared memory location.
			string[] arrayOfCommands = Environment.GetCommandLineArgs();
			int count = arrayOfCommands.GetLength(0);
			if (count == 3)
			{
				try
				{
					string path = arrayOfCommands[2];
					SubDExecutive subdexe = ((VPGASubDObject)Global.OpenContext.GraphicObjContainer.EditObject).SubDExec;
					Stream saverdr = File.Create(path, 1024, FileOptions.SequentialScan);
					BinaryFormatter saveror = new BinaryFormatter();
					saveror.Serialize(saverdr, subdexe);
					saverdr.Close();
				}
				catch(Exception e)
				{
					Console.WriteLine(e.ToString());
				}
			}
			else if (count == 2)
			{
				try
				{
					string shareName = arrayOfCommands[1];

					SubDExecutive subdexe = ((VPGASubDObject)Global.OpenContext.GraphicObjContainer.EditObject).SubDExec;

    				MemoryStream stream = new MemoryStream();
                    BinaryFormatter saverior = new BinaryFormatter();
					saverior.Serialize(stream, subdexe); // first serialize it to see how big it is

					shareName = shareName + ".response";
					MemoryMappedFile file = MemoryMappedFile.CreateNew(shareName, stream.Length);
					MemoryMappedViewStream stream1 = file.CreateViewStream();
					saverior.Serialize(stream1, subdexe);
					stream1.Close();
				}
				catch(Exception e)
				{
					Console.WriteLine(e.ToString());
				}
			}
		}


		/// <summary>
		/// If the user cancels the save dialog, the close is cancelled and nothing below runs.
		/// Otherwise recent documents, layout and window bounds are saved while every docking
		/// window still exists, and the executive is exported. Then command modes are cleared, the
		/// open context and the window are disposed, and the process exits with code 1.
		/// </summary>
		private void myRibbonWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (UISubdApplicationCommands.ShouldSaveBeforeExit())
			{
				bool dialogCancelled;
				UISubdApplicationCommands.SaveAsCurrentContext(out dialogCancelled);

				if (dialogCancelled)
				{
					e.Cancel = true;
					return;
				}
			}

			SaveRecentDocuments();

			SaveUILayout();

			// Cyborg3D.exe <model> <file path> will write the executive to the given file.
			// Cyborg3D.exe <shared memory name> will send the executive to a shared memory location.
			SendExecutiveToMax();

			Global.CommandModeController.ClearCommandStack();
			Global.CommandModeController.ClearAuxillaryCommandModes();

			// When the user exits the program and there are no commands, just shut down.
			if (Global.OpenContext != null)
			{
				Global.OpenContext.Dispose();
			}

			Dispose();

			Environment.Exit(1);
		}

		/// <summary>
		/// Shows the settings dialog modally, bound to the open context, and repaints all views
		/// once it closes.
		/// </summary>
		public void OpenDocumentSettingsWindow()
		{
			Window w = new WpfDocumentSettingsWindow();
			w.DataContext = Global.OpenContext;
			w.ShowDialog();

			Global.RepaintAllViews();
			GlobalFramework.UICallback.RepaintMainWindow();	// To update the base code for MS.
		}

		/// <summary>
		/// When the file exists, Global.PlatformSettings is replaced by the deserialized object. On
		/// any error the stream is closed, the file is deleted and a message is shown, and the
		/// settings already in memory are kept.
		/// </summary>
		public void ReadPlatformSettingsFile()
		{
			string settingspath = GlobalFramework.UICallback.GetLocalUserAppDataPath() + @"ApplicationsSettings.bin";

			Stream settings = null;
			try
			{
				if (File.Exists(settingspath))
				{
					settings = File.OpenRead(settingspath);
					BinaryFormatter bf = new BinaryFormatter();
					Global.PlatformSettings = (PlatformSettings)bf.Deserialize(settings);
	 				settings.Dispose();
				}
			}
			catch
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat("Error reading application settings file {0}.  Possible Corrupt File - Ignoring", settingspath);
				if (settings != null)
				{
					settings.Close();
				}
				if (File.Exists(settingspath))
				{
					File.Delete(settingspath);
				}
				MessageBox.Show(sb.ToString());
			}
		}


    	#region WPF
        private void myDockSite_WindowActivated(object sender, ActiproSoftware.Windows.Controls.Docking.DockingWindowEventArgs e)
        {
		}

        private void myDockSite_WindowDeactivated(object sender, ActiproSoftware.Windows.Controls.Docking.DockingWindowEventArgs e)
        {
        }
        #endregion

        /// <summary>
        /// Moving the mouse over the dock site gives keyboard focus to the main window, so the
        /// window-level key bindings receive key presses there.
        /// </summary>
        private void myDockSite_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Keyboard.Focus(this);
        }

        private void myRibbonWindow_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        private void myRibbonWindow_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

		/// <summary>
		/// The camera is always saved to and loaded from the single file SaveCamera.bin in the user
		/// app-data folder.
		/// </summary>
		private void SaveCamera_Click(object sender, ExecuteRoutedEventArgs e)
		{
			string path = null;
			path = GlobalFramework.UICallback.GetLocalUserAppDataPath() + @"SaveCamera.bin";

			Global.ActiveViewport.SaveCamera(path);
		}

		/// <summary>
		/// Loading replaces the active viewport's camera and renders straight away.
		/// </summary>
		private void LoadCamera_Click(object sender, ExecuteRoutedEventArgs e)
		{
			string path = null;
			path = GlobalFramework.UICallback.GetLocalUserAppDataPath() + @"SaveCamera.bin";

			Global.ActiveViewport.LoadCamera(path);
			Global.ActiveViewport.Render();
		  }

		// File Exchange Conventions - filename.cyborg3d = XML File, filename.cyborg3ds = Native Format;
		private void myRibbonWindow_Drop(object sender, DragEventArgs e)
		{
			// Drops that carry no file list are ignored.
			string[] droppedFiles = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
			if (droppedFiles == null)
				return;

			foreach(string obj in droppedFiles)
			{
				// This test is case-sensitive and has no leading dot. "a.Cyborg3d" opens as a
				// native document, while "a.cyborg3d" goes to the import branch.
				if (obj.EndsWith("Cyborg3d")) //hate constant string - plus string array
				{
					// A new BackgroundWorker is attached to the transfer info through m_worker. It
					// is not started here.
					BackgroundWorker bg = new BackgroundWorker();
					UISubdApplicationCommands.OnOpenExecute(new FileTransInfo(obj, obj, false) { m_worker = bg }, null);
				}
				else
				{
					bool ImportAsMesh = false;
					bool YAxisUP = false;
					bool MovetoFloor = false;
					bool ignoreTextures = false;
					// The STL, OBJ and FBX checks ignore case and each shows an options dialog.
					// Cancelling any dialog returns from the whole handler, so dropped files after
					// it are not processed. Only the OBJ and FBX dialogs supply ignoreTextures.
					if(obj.EndsWith(".stl", true, null))
					{
                        WpfImportSTLWindow win = new WpfImportSTLWindow();
                        win.ShowDialog();

                        if(win.Cancel == true)
                           return;

                        if(win.ImportAsMesh == true)
                           ImportAsMesh = true;
                        else
                           ImportAsMesh = false;
                        YAxisUP = win.YAxisUP;
                        MovetoFloor = win.MoveToFloor;
					}
					if(obj.EndsWith(".obj", true, null))
					{
						WpfImportObjWindow win = new WpfImportObjWindow();
						win.ShowDialog();

						if(win.Cancel == true)
							return;

						if(win.ImportAsMesh == true)
							ImportAsMesh = true;
						else
							ImportAsMesh = false;

						MovetoFloor = win.MoveToFloor;
						YAxisUP = win.YAxisUP;
						ignoreTextures = win.IgnoreTextures;
					}
					if(obj.EndsWith(".fbx", true, null))
					{
						WpfImportFBXWindow win = new WpfImportFBXWindow();
						win.ShowDialog();

						if(win.Cancel == true)
							return;

						if(win.ImportAsMesh == true)
							ImportAsMesh = true;
						else
							ImportAsMesh = false;

						MovetoFloor = win.MoveToFloor;
						YAxisUP = win.YAxisUP;
						ignoreTextures = win.IgnoreTextures;
					}

					// ConvertUnit is set only for the listed CAD exchange extensions, which are
					// compared after lower-casing.
					bool ConvertUnit = false;
                    if (obj.ToLower().EndsWith(".sat") ||
                        obj.ToLower().EndsWith(".stp") || obj.ToLower().EndsWith(".step") ||
                        obj.ToLower().EndsWith(".igs") || obj.ToLower().EndsWith(".iges") ||
                        obj.ToLower().EndsWith(".3dm") ||
                        obj.ToLower().EndsWith(".x_t") || obj.ToLower().EndsWith(".x_b"))
                    {
                        ConvertUnit = true;
                    }
					if(e != null)
					{
					   GlobalFramework.UICallback.AddRecentDocument(obj);
					}
					// Each non-native file is added to the recent documents and imported through
					// its own ImportObjectsCmd.
					new ImportObjectsCmd(obj, ImportAsMesh, ConvertUnit, YAxisUP, MovetoFloor, ignoreTextures).Send();
				}
			}
		}

		private void myRibbonWindow_DragEnter(object sender, DragEventArgs e)
		{
			// Every drag is accepted as a move, whatever data it carries.
			e.Effects = DragDropEffects.Move;
		}


		 #region NestedClass

  		/// <summary>
  		/// Holds the main window's top, left, height and width.
  		/// </summary>
  		[Serializable()]
		public class SaveOneWindowPosition
		{
		 	private double m_Top;
		 	private double m_Left;
		 	private double m_Height;
		 	private double m_Width;

			public SaveOneWindowPosition(Window win)
			{
				m_Top = win.Top;
				m_Left = win.Left;
				m_Height = win.Height;
				m_Width = win.Width;
			}
			/// <summary>
			/// Builds the virtual-screen extent and the saved window extent. If the saved rectangle
			/// is not fully inside, it moves to the virtual screen's top-left and each dimension is
			/// capped at the screen's. For example, with a 1920 by 1080 screen at 0,0, a saved left
			/// of 2500 with width 800 becomes left 0, top 0, width 800. The stored fields are
			/// updated before being applied.
			/// </summary>
			public void SetWindowPositions(Window win)
			{
				double startX = SystemParameters.VirtualScreenLeft; //In WPF 4.0 you use VirtualScreenLeft
				double startY = SystemParameters.VirtualScreenTop; //In WPF 4.0 you use VirtualScreenTop
				double totalWidth = SystemParameters.VirtualScreenWidth; //In WPF 4.0 you use VirtualScreenWidth
				double totalHeight = SystemParameters.VirtualScreenHeight; //In WPF 4.0 you use VirtualScreenHeight

				IwExtent2d totalScreen = new IwExtent2d(new IwVector2d(startX,startY), new IwVector2d(totalWidth + startX, totalHeight + startY));

				IwExtent2d currentExtent = new IwExtent2d(new IwVector2d(m_Left, m_Top), new IwVector2d(m_Width + m_Left, m_Height + m_Top));

				if(currentExtent.IsContainedBy(totalScreen) == false)
				{
				  m_Top = startY;
				  m_Left = startX;
				  m_Height = Math.Min(totalHeight, m_Height);
				  m_Width = Math.Min(totalWidth, m_Width);
				}

				win.Top = m_Top;
				win.Left = m_Left;
				win.Height = m_Height;
				win.Width = m_Width;
			}
		}

  		/// <summary>
  		/// The constructor reads GlobalUI.RibbonWindowArtToPart, so instances can only be made once
  		/// the constructor has published the window.
  		/// </summary>
  		[Serializable()]
		public class SaveWindowPositions
		{
			SaveOneWindowPosition appWindow;

			public SaveWindowPositions()
			{
				// Save the main window positions
				appWindow = new SaveOneWindowPosition(GlobalUI.RibbonWindowArtToPart);
			}
			public void SetWindowPositions()
			{
				// Set the main window positions
				appWindow.SetWindowPositions(GlobalUI.RibbonWindowArtToPart);
			}
		}

		// Only the window position types may be read back from the positions file.
		private sealed class WindowPositionsBinder : SerializationBinder
		{
			/// <summary>
			/// Accepts only the two position types and throws for any other type name.
			/// LoadUILayout's catch treats that exception like a corrupt file and deletes it.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(SaveWindowPositions).FullName)
					return typeof(SaveWindowPositions);
				if (typeName == typeof(SaveOneWindowPosition).FullName)
					return typeof(SaveOneWindowPosition);
				throw new SerializationException("Unexpected type in window positions file: " + typeName);
			}
		}
        #endregion

    }
}
