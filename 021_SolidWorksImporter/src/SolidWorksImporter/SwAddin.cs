/*
 * Connects a SolidWorks add-in to the host and supplies the macro-feature callbacks for the shell,
 * thicken and subdivision features it inserts. ConnectToSW runs on load and sets up the command
 * manager, event handlers, property pages and shared static state; DisconnectFromSW undoes these
 * and releases the COM references. The AddPowerShell/AddPowerThicken/AddMacroFeature methods
 * insert features whose parameter count (one, two or three) is what Edit later reads to pick its
 * path. Much state is static or reached through SubdivisionEditor.Addin, so several calls act on
 * the add-in instance registered there rather than on this.
 */
using Cyborg3D.Models;
using Teltazo.CoreBrep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Enumerations;
using Teltazo.SolidsSharp.Manifold;
using Teltazo.VPGACore;
using Teltazo.VPGAMesh;
using Teltazo.VPGAMesh.Engine;
using Teltazo.VPGASubD;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorksTools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using TreeNode = Teltazo.VPGATopLevelObjects.TreeStructures.TreeNode;

namespace SolidWorksImporter
{
	[Guid("b27796b2-1688-43c2-bcce-091132f52982")]
	[ComVisible(true)]
	[SwAddinAttribute(
		Description = "Power Shelling",
		Title = "Power Shelling v1.01.00 - Sept. 12, 2020",
		LoadAtStartup = false
		)]
	public partial class SwAddin : SolidWorks.Interop.swpublished.ISwAddin, SolidWorks.Interop.swpublished.ISwComFeature
	{
		#region Properties

		/// <summary>
		/// Static, so every SwAddin instance shares one host reference; DisconnectFromSW sets it to
		/// null for all of them.
		/// </summary>
		static ISldWorks m_swapp = null;
		public ISldWorks iSwApp
		{
			get { return m_swapp; }
			set { m_swapp = value; }
		}

		public SolidWorks.Interop.sldworks.ICommandManager CmdMgr
		{
			get { return iCmdMgr; }
		}

		public ModelDoc2 SavedActiveDoc
		{
			get { return m_savedModelDoc; }
			set
			{
				// The flag is true both when the new document is the same object as the stored one
				// and when both are null; in either case nothing changes, including EditingPart.
				bool bothNull = false;
				if ((m_savedModelDoc != null) && (value != null) && (m_savedModelDoc.Equals(value)))
					bothNull = true;
				if ((m_savedModelDoc == null) && (value == null))
					bothNull = true;

				if (bothNull)
					return;
				// This has to run before m_savedModelDoc is overwritten, because it compares
				// EditingPart with the previous saved document.
				if (EditingPart != null)
				{
					if (EditingPart.Equals(m_savedModelDoc))
					{
						EditingPart = null;
						// EditingPart follows the saved document only if it was tracking it; a
						// non-part document gives null through the 'as' cast.
						if (value != null)
							EditingPart = value as SolidWorks.Interop.sldworks.PartDoc;
					}
				}
				m_savedModelDoc = value;
			}
		}

		private Color m_backColor;

		public Color backColor
		{
			get { return m_backColor; }
			private set { m_backColor = value; }
		}

		public ISldWorks SwApp
		{
			get { return iSwApp; }
		}

		public Hashtable OpenDocs
		{
			get { return openDocs; }
		}

		/// <summary>
		/// Returns the active doc, by creating one only if none exists, and previous query
		/// to GetActiveDoc failed.  This is needed because if an assembly is selected
		/// in the Feature Manager, GetActiveDoc returns null.  In this event we need
		/// to use iSwApp.ActiveDoc, which will be null if we are in the middle of
		/// opening a document.
		/// </summary>
		public ModelDoc2 ActiveModDoc
		{
			get
			{
				// Goes through SubdivisionEditor.Addin rather than this, so the cache filled here
				// belongs to the registered instance; the assignment also runs the setter's
				// EditingPart logic.
				if (SubdivisionEditor.Addin.SavedActiveDoc == null)
					SubdivisionEditor.Addin.SavedActiveDoc = SubdivisionEditor.Addin.iSwApp.ActiveDoc;
				return SubdivisionEditor.Addin.SavedActiveDoc;
			}
		}

		/// <summary>
		/// Static, so one part is tracked for the whole add-in; it is set in Edit and updated by
		/// the SavedActiveDoc setter.
		/// </summary>
		public static PartDoc EditingPart { get; set; }



		private static CommandGroupManager CmdGrpMgr;

		public ContextDocumentManager ContextDocMgr
		{
			get { return m_contextDocMgr; }
			private set { m_contextDocMgr = value; }
		}

		#endregion Properties

		#region Methods

		/// <summary>
		/// Inserts a macro feature with two double parameters, both named "Width" with value 0.01;
		/// Edit treats a two-parameter macro feature as a thicken feature.
		/// </summary>
		public bool AddPowerThickenMacroFeature(Body2 editBody, string name, out Feature MacroFeature)
		{
			IFeatureManager iFeatureMgr;
			var argStr = new string[2];
			var argInt = new int[2];
			var argVal = new string[2];

			ModelDoc2 partModelDoc = SwUtilities.GetPartModDoc();
			ModelDoc2 asmModelDoc = SwUtilities.GetAssemModDoc();

			// An open assembly takes priority, so the feature goes into the assembly's feature
			// tree; if neither an assembly nor a part document is found, iFeatureMgr is null and
			// the insert throws.
			if (asmModelDoc != null)
				iFeatureMgr = asmModelDoc.FeatureManager;
			else
				iFeatureMgr = partModelDoc.FeatureManager;

			argStr[0] = "Width";
			argStr[1] = "Width";
			argInt[0] = (int)swMacroFeatureParamType_e.swMacroFeatureParamTypeDouble;
			argInt[1] = (int)swMacroFeatureParamType_e.swMacroFeatureParamTypeDouble;
			// Values travel as strings and are read as doubles according to the matching argInt
			// entries, so all three arrays must have the same length and order.
			argVal[0] = "0.01";
			argVal[1] = "0.01";
			object aStr = argStr;
			object aInt = argInt;
			object aVal = argVal;
			// Application.StartupPath is the host executable's folder, so the icon bitmaps are
			// looked up under that folder and not under the add-in's own directory.
			string assemPath = Application.StartupPath + @"\PowerSurfaceExtraFiles\";
			string[] swMacroFeatureIcons = { assemPath + @"PS_featureIcon_16_18.bmp",
						   assemPath + @"PS_featureIcon_supressed_16_18.bmp", 
						   assemPath + @"PS_featureIcon_16_18.bmp" 
						 };
			int swMacroFeatureOptions = (int)swMacroFeatureOptions_e.swMacroFeatureByDefault;

			try
			{
				SkipRegenerateMacroFeature = true;
				// The ProgID string is this class's full name, which is how SolidWorks routes the
				// feature's callbacks, such as Edit below, back to this type.
				MacroFeature = iFeatureMgr.InsertMacroFeature3(name, "SolidWorksImporter.SwAddin",
				null, aStr, aInt, aVal, null, null, editBody, swMacroFeatureIcons, swMacroFeatureOptions);
			}
			finally
			{
				// Resetting in finally keeps the static flag from staying set when insertion
				// throws; it is true only while the insert call runs.
				SkipRegenerateMacroFeature = false;
			}
			argStr = null;
			argInt = null;
			// Returns true on every path that gets here; a failed insert shows up as a null
			// MacroFeature or as an exception.
			return true;
		}


		/// <summary>
		/// Same insertion as AddPowerThickenMacroFeature but with one "Width" parameter; Edit
		/// treats a one-parameter macro feature as a shell feature.
		/// </summary>
		public bool AddPowerShellMacroFeature(Body2 editBody, string name, out Feature MacroFeature)
		{
			IFeatureManager iFeatureMgr;
			var argStr = new string[1];
			var argInt = new int[1];
			var argVal = new string[1];

			ModelDoc2 partModelDoc = SwUtilities.GetPartModDoc();
			ModelDoc2 asmModelDoc = SwUtilities.GetAssemModDoc();

			if (asmModelDoc != null)
				iFeatureMgr = asmModelDoc.FeatureManager;
			else
				iFeatureMgr = partModelDoc.FeatureManager;

			argStr[0] = "Width";
			argInt[0] = (int)swMacroFeatureParamType_e.swMacroFeatureParamTypeDouble;
			argVal[0] = "0.01";
			object aStr = argStr;
			object aInt = argInt;
			object aVal = argVal;
			string assemPath = Application.StartupPath + @"\PowerSurfaceExtraFiles\";
			string[] swMacroFeatureIcons = { assemPath + @"PS_featureIcon_16_18.bmp",
						   assemPath + @"PS_featureIcon_supressed_16_18.bmp", 
						   assemPath + @"PS_featureIcon_16_18.bmp" 
						 };
			int swMacroFeatureOptions = (int)swMacroFeatureOptions_e.swMacroFeatureByDefault;

			try
			{
				SkipRegenerateMacroFeature = true;
				MacroFeature = iFeatureMgr.InsertMacroFeature3(name, "SolidWorksImporter.SwAddin",
				null, aStr, aInt, aVal, null, null, editBody, swMacroFeatureIcons, swMacroFeatureOptions);
			}
			finally
			{
				SkipRegenerateMacroFeature = false;
			}
			argStr = null;
			argInt = null;
			return true;
		}

		/// <summary>
		/// Inserts a three-parameter macro feature (Width 0.01, Offset 0.005, Depth 0.006); with
		/// three parameters Edit skips the shell/thicken path and goes on to the subdivision
		/// editing path.
		/// </summary>
		public bool AddMacroFeature(Body2 editBody, string name, out Feature MacroFeature)
		{
			IFeatureManager iFeatureMgr;
			var argStr = new string[3];
			var argInt = new int[3];
			var argVal = new string[3];

			ModelDoc2 partModelDoc = SwUtilities.GetPartModDoc();
			ModelDoc2 asmModelDoc = SwUtilities.GetAssemModDoc();

			if (asmModelDoc != null)
				iFeatureMgr = asmModelDoc.FeatureManager;
			else
				iFeatureMgr = partModelDoc.FeatureManager;

			argStr[0] = "Width";
			argStr[1] = "Offset";
			argStr[2] = "Depth";
			argInt[0] = (int)swMacroFeatureParamType_e.swMacroFeatureParamTypeDouble;
			argInt[1] = (int)swMacroFeatureParamType_e.swMacroFeatureParamTypeDouble;
			argInt[2] = (int)swMacroFeatureParamType_e.swMacroFeatureParamTypeDouble;
			argVal[0] = "0.01";
			argVal[1] = "0.005";
			argVal[2] = "0.006";
			object aStr = argStr;
			object aInt = argInt;
			object aVal = argVal;
			string assemPath = Application.StartupPath + @"\PowerSurfaceExtraFiles\";
			string[] swMacroFeatureIcons = { assemPath + @"PS_featureIcon_16_18.bmp",
						   assemPath + @"PS_featureIcon_supressed_16_18.bmp", 
						   assemPath + @"PS_featureIcon_16_18.bmp" 
						 };
			int swMacroFeatureOptions = (int)swMacroFeatureOptions_e.swMacroFeatureByDefault;

			// Here the flag is set before the try rather than inside it; either way the finally
			// clears it after the insert.
			SkipRegenerateMacroFeature = true;
			try
			{
				MacroFeature = iFeatureMgr.InsertMacroFeature3(name, "SolidWorksImporter.SwAddin",
				null, aStr, aInt, aVal, null, null, editBody, swMacroFeatureIcons, swMacroFeatureOptions);
			}
			finally
			{
				SkipRegenerateMacroFeature = false;
			}
			argStr = null;
			argInt = null;
			return true;
		}

		public static string GetTitleWithVersion()
		{
			// Reads the Title of the class's own SwAddinAttribute; if the attribute were absent,
			// SWattr stays null and the return throws NullReferenceException.
			SwAddinAttribute SWattr = null;

			foreach (Attribute attr in typeof(SwAddin).GetCustomAttributes(false))
			{
				if (attr is SwAddinAttribute)
				{
					SWattr = attr as SwAddinAttribute;
					break;
				}
			}
			return SWattr.Title;
		}

		/// <summary>
		/// The function that is called when this addin dll is registered with COM
		/// </summary>
		/// <param name="t"></param>
		[ComRegisterFunction]
		public static void RegisterFunction(Type t)
		{
			SwAddinAttribute SWattr = null;

			// Get Custom Attribute: SwAddinAttribute
			foreach (Attribute attr in typeof(SwAddin).GetCustomAttributes(false))
			{
				if (attr is SwAddinAttribute)
				{
					SWattr = attr as SwAddinAttribute;
					break;
				}
			}

			try
			{
				Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine;
				Microsoft.Win32.RegistryKey hkcu = Microsoft.Win32.Registry.CurrentUser;
				string keyname = null;

				// The key under HKEY_LOCAL_MACHINE is what lists the add-in for SolidWorks;
				// writing there needs administrator rights, and a failure lands in the general
				// catch below.
				keyname = "SOFTWARE\\SolidWorks\\SOLIDWORKS 2016\\Addins\\{" + t.GUID.ToString() + "}";

				Microsoft.Win32.RegistryKey addinkey = hklm.CreateSubKey(keyname);
				// Sets the key's default value to 0 before writing the description and title shown
				// in the add-ins dialog.
				addinkey.SetValue(null, 0);

				addinkey.SetValue("Description", SWattr.Description);
				addinkey.SetValue("Title", SWattr.Title);

				keyname = "Software\\SolidWorks\\SOLIDWORKS 2016\\AddInsStartup\\{" + t.GUID.ToString() + "}";

				Microsoft.Win32.RegistryKey addinkey2 = hkcu.CreateSubKey(keyname);
				// LoadAtStartup is converted to a DWORD (false gives 0, true gives 1) under the
				// current user's startup key, which decides whether the add-in loads with
				// SolidWorks.
				addinkey2.SetValue(null, System.Convert.ToInt32(SWattr.LoadAtStartup), Microsoft.Win32.RegistryValueKind.DWord);

			}
			catch (NullReferenceException nl)
			{
				Console.WriteLine("There was a problem registering this dll: SWattr is null. \n\"" + nl.Message + "\"");
				System.Windows.Forms.MessageBox.Show("There was a problem registering this dll: SWattr is null.\n\"" + nl.Message + "\"", "quadaTro");

			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);

				System.Windows.Forms.MessageBox.Show("There was a problem registering the function: \n\"" + e.Message + "\"", "quadaTro");
			}
		}

		/// <summary>
		/// The function that is called when this addin dll is unregistered from COM
		/// </summary>
		/// <param name="t"></param>
		[ComUnregisterFunction]
		public static void UnregisterFunction(Type t)
		{
			try
			{
				Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine;
				Microsoft.Win32.RegistryKey hkcu = Microsoft.Win32.Registry.CurrentUser;
				string keyname = null;

				keyname = "SOFTWARE\\SolidWorks\\SOLIDWORKS 2016\\Addins\\{" + t.GUID.ToString() + "}";
				// DeleteSubKey throws when the key does not exist; since the machine key is
				// deleted first, a failure here means the user startup key below is not reached.
				hklm.DeleteSubKey(keyname);

				keyname = "Software\\SolidWorks\\SOLIDWORKS 2016\\AddInsStartup\\{" + t.GUID.ToString() + "}";
				hkcu.DeleteSubKey(keyname);

			}
			catch (NullReferenceException nl)
			{
				Console.WriteLine("There was a problem unregistering this dll: " + nl.Message);
				System.Windows.Forms.MessageBox.Show("There was a problem unregistering this dll: \n\"" + nl.Message + "\"", "quadaTro");
			}
			catch (Exception e)
			{
				Console.WriteLine("There was a problem unregistering this dll: " + e.Message);
				System.Windows.Forms.MessageBox.Show("There was a problem unregistering this dll: \n\"" + e.Message + "\"", "quadaTro");
			}
		}
		#endregion Methods

		#region Fields

		#region Options Fields

		private EditSubdPMPage ppage;
		public GlobalOptionsWindow OptionsWindow
		{
			get
			{
				if (m_optionsWindow == null || m_optionsWindow.IsDisposed)
					m_optionsWindow = new GlobalOptionsWindow();
				else
					m_optionsWindow.InitControlState();
				return m_optionsWindow;
			}
		}

		public ObjImportOptions ObjImportOptions
		{
			get
			{
				if (m_objImportOptions == null)
					m_objImportOptions = new ObjImportOptions();
				return m_objImportOptions;
			}
		}

		private GlobalOptionsWindow m_optionsWindow;
		private ObjImportOptions m_objImportOptions;
		private static SubdivisionEditor m_subDEditor;
		#endregion Options Fields

		public static DateTime OptionsLastClosedTime;

		private bool importToCurrentCommand;
		public Form ModelessMsgBox;

		private int addinID;

		public const int createSubDFlyoutGroupID = 123101;
		public const int flattenFlyoutGroupID = 123091;
		public const int edgeAttrFlyoutGroupID = 123092;
		public const int faceGrpFlyoutGroupID = 123093;
		public const int symmetryFlyoutGroupID = 123094;
		public const int exportFlyoutGroupID = 123095;
		public const int miscFlyoutGroupID = 123096;
		public const int bendFlyoutGroupID = 123097;
		public const int alignFlyoutGroupID = 123098;
		public const int axisAlignFlyoutGroupID = 123099;
		public const int mainItemID1 = 123100;
		public const int boxCreateID = 123011;
		public const int boundaryFlyoutGroupID = 123178;
		public const int advancedFlyoutGroupID = 123180;
		public const int shaderDisplayFlyoutGroupID = 123181;
		public const int interpolationFlyoutGroupID = 123182;
		public const int levelOfDetailFlyoutGroupID = 123183;
		private const int editMeshFlyoutGroupID = 123184;
		private const int flipNormalsFlyoutGroupID = 123185;
		public const int constraintFlyoutGroupID = 123177;
		public const int createExtrudeFlyoutGroupID = 123186;
		public const int createInsertLoopsFlyoutGroupID = 123187;
		public const int createMergeFlyoutGroupID = 123188;
		public const int subdivideFlyoutGroupID = 123189;
		public const int alignmentFlyoutGroupID = 123190;
		public const int faceFillFlyoutGroupID = 123191;
		/// <summary>
		/// Each license flag is a single bit, so flags can be combined with | and tested with
		/// &amp;.
		/// </summary>
		public const int PS_PRE_SALE = 0x1;
		public const int PS_BASIC = 0x2;
		public const int PS_STANDARD = 0x4;
		public const int PS_RE = 0x8;
		public const int PS_NFR_RESELLER = 0x80;
		public const int PS_EDU = 0x100;

		public const string PS_PRE_SALE_STR = "Power Surfacing 4.1 Pre Sale";

		public const string PS_BASIC_STR = "Power Surfacing 4.1 Basic";
		public const string PS_STANDARD_STR = "Power Surfacing 4.1 Standard";
		public const string PS_RE_STR = "Power Surfacing RE 4.1";
		public const string PS_NFR_RESELLER_STR = "Power Surfacing RE 4.1 Not For Resale (NFR) - Reseller";
		public const string PS_EDU_STR = "Power Surfacing 4.1 Educational";

		/// <summary>
		/// Decimal two billion, which is below int.MaxValue (2,147,483,647).
		/// </summary>
		public long TwoGIG = 2000000000L;

		#endregion Fields

		/// <summary>
		/// Constructor
		/// </summary>
		public SwAddin()
		{
			// Also sets SubdivisionEditor.Addin so static code can reach this instance;
			// ConnectToSW repeats the assignment after it creates openDocs.
			if (ContextDocMgr == null)
				ContextDocMgr = new ContextDocumentManager();

			SubdivisionEditor.Addin = this;

		}

		/// <summary>
		/// This attribute lets the handler also receive corrupted-state exceptions, which .NET
		/// Framework otherwise does not deliver to managed handlers.
		/// </summary>
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		private void UI_ExceptionHandler(object sender, ThreadExceptionEventArgs t)
		{
			// Routes any exception not handled on the Windows Forms UI thread into IwAssert.Fails
			// with its message, in place of the default error dialog.
			IwAssert.Fails(t.Exception.Message);
		}

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		static private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			IwAssert.Fails();
		}

		/// <summary>
		/// Connect to SolidWorks, make any add-in menu/toolbars and set up callbacks.
		/// </summary>
		/// <param name="ThisSW"></param>
		/// <param name="cookie"></param>
		/// <returns></returns>
		public bool ConnectToSW(object ThisSW, int cookie)
		{
			try
			{
				// Application.SetUnhandledExceptionMode throws InvalidOperationException once a
				// window has been created in the process, which is why these hooks sit in a try
				// that discards its exception.
				Application.ThreadException += UI_ExceptionHandler;
				Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
				AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			}
			catch (Exception)
			{
			}

			// Load '|windir|\System32\opengl32.dll'
			// in order to query the runtime version.
			Teltazo.OpenGL.IwgfxInterface.LoadOpenGL32();
			// The OpenGL layer is set up before any view work, and before shaders are initialised
			// in Edit.
			Teltazo.OpenGL.IwgfxInterface.SetUsingSolidworks(true);

			Teltazo.VPGATopLevelObjects.Global.PlatformSettings.ObjectStandardColor = Cyborg3D.Models.UIShaderSettings.WarmMaterialColor;

			// Everything from here on is inside a catch-all that only writes a debug line, so
			// ConnectToSW returns true whether or not setup completes.
			try
			{

				iSwApp = (ISldWorks)ThisSW;
				addinID = cookie;

				try
				{
					// Reading OptionsWindow builds the options window if needed; its culture is
					// applied to this thread before any command manager strings are created below.
					GlobalOptionsWindow gow = OptionsWindow;
					Thread.CurrentThread.CurrentUICulture = GlobalOptionsWindow.CurrentUICulture;
					gow.SaveConfig();

				}
				catch (Exception)
				{
				}

				//Setup callbacks
				iSwApp.SetAddinCallbackInfo(0, this, addinID);

				// The command manager has to be obtained with the add-in cookie before
				// AddCommandMgr, which uses iCmdMgr.
				iCmdMgr = iSwApp.GetCommandManager(cookie);
				AddCommandMgr();

				// Cast for SldWorks version instance
				SwEventPtr = (SldWorks)iSwApp;

				// The open-document table and the SwEventPtr cast above are both needed before
				// AttachEventHandlers runs.
				openDocs = new Hashtable();
				SubdivisionEditor.Addin = this;						// Init SubDEditor object for this instance of the editor

				AttachEventHandlers();

				AddPMP();
				// The host version string decides the back colour used by the add-in's UI.
				string ret = GetSolidWorksVersion();
				SetBackColorFromSWVersion(ret);
			} //try
			catch { Debug.WriteLine("Couldn't connect this Addin"); }
			return true;
		}

		/// <summary>
		/// Disconnect from the addin, release all allocated pointers
		/// </summary>
		/// <returns></returns>
		public bool DisconnectFromSW()
		{

			// Tear-down runs roughly in the reverse order of ConnectToSW: UI and handlers are
			// removed first, then the COM references are released.
			Teltazo.OpenGL.IwgfxInterface.Terminate();
			Teltazo.LicenseInterface.MainFormNetworkLicense.ReleaseSemiphores();
			RemoveCommandMgr();
			RemovePMP();
			DetachEventHandlers();

			// ReleaseComObject drops the runtime callable wrapper's reference so the host can
			// unload; the field is then set to null so nothing uses the released object.
			Marshal.ReleaseComObject(iCmdMgr);
			iCmdMgr = null;

			Marshal.ReleaseComObject(iSwApp);
			iSwApp = null;
			m_subDEditor = null;
			SubdivisionEditor.m_addins.Clear();
			// CompactOnce applies to the next blocking full collection only;
			// WaitForPendingFinalizers lets finalisers of wrappers collected here run before
			// returning.
			GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
			GC.Collect();
			GC.WaitForPendingFinalizers();
			return true;
		}

		public SubdCreationPMPage SketchPage
		{
			// Created on first access and kept for later calls.
			get { if (m_sketchPage == null) m_sketchPage = new SubdCreationPMPage(); return m_sketchPage; }
		}

		public PowerShellPMPage PowerShellPage
		{
			// The setter ignores its value and always drops the cached page, so assigning anything
			// forces the next get to build a fresh PowerShellPMPage; Edit relies on this.
			set { m_powerShellPage = null; }
			get { if (m_powerShellPage == null) m_powerShellPage = new PowerShellPMPage(); return m_powerShellPage; }
		}

		public ProductVersion PsVersion { get; private set; }

		private void ReviveFloatingWindows()
		{
			// Since we didn't save the windows upon exiting the edit; we need to exercise the floating window map 
			foreach (KeyValuePair<FloatingWindow, Point> item in SubdivisionEditor.Addin.SubDEditor.FloatingWindowToLocationMap)
			{
				// A stored location of (-1, -1) marks a window that is not to be shown; any other
				// location reopens the window and moves it there.
				if (item.Value != new Point(-1, -1))
				{
					item.Key.ShowForm();
					item.Key.Location = item.Value;
				}
			}
		}

		private void dump_material_visual_properties(MaterialVisualPropertiesData myMatVisProps, PartDoc myPart)
		{
			string defName = null;
			string matName = null;

			bool blendColor = false;
			bool applyColToPart = false;
			bool applyHatchToSection = false;
			bool applyAppearance = false;

			defName = "default";
			matName = null;
			// Reads the material name of the "default" configuration into matName.
			myPart.GetMaterialPropertyName2(defName, out matName);

			if (myMatVisProps != null)
			{
				bool real_view = myMatVisProps.RealView;
				double scale = myMatVisProps.Scale2;
				double angle = myMatVisProps.Angle;
				blendColor = myMatVisProps.BlendColor;
				applyColToPart = myMatVisProps.ApplyMaterialColorToPart;
				applyHatchToSection = myMatVisProps.ApplyMaterialHatchToSection;
				applyAppearance = myMatVisProps.ApplyAppearance;
			}
		}

		/// <summary>
		/// Edit callback; called when a user selects Edit Feature with a custom macro feature
		/// </summary>
		/// <param name="app"></param>
		/// <param name="modelDoc"></param>
		/// <param name="feature"></param>
		object SolidWorks.Interop.swpublished.ISwComFeature.Edit(object app, object modelDoc, object feature)
		{
			// A null host reference means ConnectToSW has not run or DisconnectFromSW has cleared
			// it, so the user is asked to enable the add-in.
			if (SubdivisionEditor.Addin.iSwApp == null)
			{
				var dr = System.Windows.MessageBox.Show("Please use menu Tools/Add-ins... to enable Power Surfacing.", "Error Power Surfacing add-in not enabled!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
				return null;
			}
			
			// Only one feature can be edited at a time; a second Edit request is refused with a
			// warning.
			if (DocumentEventHandler.IsInEditingMode())
			{
				SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.SubDNurbs_Err_NoEditingMultiple, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
				return null;
			}


			// Storing the document first means ActiveModDoc and EditingPart below refer to the
			// document SolidWorks passed in.
			SavedActiveDoc = modelDoc as ModelDoc2;

			PartDoc modelDocAsPart = SavedActiveDoc as PartDoc;
			PartDoc activeDocAsPart = SwApp.ActiveDoc as PartDoc;


			if (modelDocAsPart != activeDocAsPart)
			{
				// QUESTION: The active doc and the modeldoc passed into Edit should be the same
				// when doing an edit feature.
				IwAssert.Fails();
			}
			SubdivisionEditor.Addin.AttachEventsToCurrentDocument(true, true, true);


			Teltazo.OpenGL.GLSLShader.InitializeBuiltInEffects();
			Global.RepaintAllViewsDisabled = false;

			Feature feat = feature as Feature;
			if (feat != null)
			{
				// Resolves the feature as seen from the assembly edit context; if it cannot be
				// resolved, the user gets a warning and editing stops.
				Feature editingFeat = SwUtilities.GetFeatureFromAssemblyEditFeature(feat, modelDoc as ModelDoc2);
				if (editingFeat == null)
				{
					SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.SubDNurbs_Err_UnableToEditFeature, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
					return null;
				}
				VPGASubDObject subDObj = SwUtilities.GetSubDOfFeature(editingFeat);

				if (subDObj == null)
					return null;

				// Marks the SubD object as the global editing target and links it back to the
				// SolidWorks feature being edited.
				Global.CurrentEditingObject = subDObj;
				subDObj.EditingFeature = feat;

				string featName = feat.GetTypeName2();
				bool suppressed = feat.IsSuppressed();

				if (featName == FeatureOperationType.MacroFeature.ToString())
				{
					int pCount = ((MacroFeatureData)feat.GetDefinition()).GetParameterCount();
					// The parameter count identifies the feature kind: 1 is a shell and 2 is a
					// thicken (from the Add…MacroFeature methods above); anything else falls
					// through to the subdivision path.
					if (pCount == 1 || pCount == 2)
					{
						//Begin feature recording
						SwUtilities.RollBack(feat.Name);
						SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.SaveEditObjectState();

						var shellCmd = GetShellCommand(); // This call should set up the target face correctly

						CommonShellThicken.PreSelectFaces(shellCmd);
						// Assigning null discards any previous page so the shell/thicken page
						// starts fresh, then it is loaded from the feature's parameters.
						PowerShellPage = null;
						PowerShellPage.UpdateUI(false, false, true);
						if (pCount == 1)
						{
							PowerShellPage.SetPowerShell(feat);
							var data = PowerShellPage.PowerShellOptions.CommonObject;
						}
						else
						{
							PowerShellPage.SetPowerThicken(feat);
							var data = PowerShellPage.PowerThickenOptions.CommonObject;
						}
						EditingPart = SwUtilities.GetPartModDoc() as PartDoc;
						PowerShellPage.Show();
						return null;
					}
				}

				if (featName == FeatureOperationType.MacroFeature.ToString() ||
					featName == FeatureOperationType.RefSurface.ToString())
				{
					if (!suppressed)
					{
						// Without context data carrying a process id, the context is loaded from
						// the SolidWorks document so the shape can be rebuilt for editing.
						if (SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.HasContextDataWithPid() == false)
						{
							//(Must have a saved document so the Context is saved and shape can reload)
							SubdivisionEditor.Addin.LoadContextFromSWDocument();
						}
						
						if (Global.OpenContext != null ||
						   SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.HasContextDataWithPid())
						{
							SubdivisionEditor.EnableEditingResult ret = SubdivisionEditor.Addin.SubDEditor.EnableEditing(false,
								null, true, true, feat, true, false);
							// For these three EnableEditing results the command tab and floating
							// windows are restored and the views redrawn; other results go
							// straight to the final return.
							if ((ret == SubdivisionEditor.EnableEditingResult.None) ||
								(ret == SubdivisionEditor.EnableEditingResult.NullBody) ||
								(ret == SubdivisionEditor.EnableEditingResult.UnableToMatchSubd))
							{

								ModelDoc2 modelDoc2 = SubdivisionEditor.Addin.ActiveModDoc;
								ModelDoc2 modDoc2 = SwUtilities.GetAssemModDoc();

								ModelDocExtension ext = modelDoc2.Extension;


								// Tabs are switched only when no assembly document is open; a SubD
								// whose executive has reference geometry selects the
								// reverse-engineering tab instead of the standard one.
								if (modDoc2 == null)
								{
									if (subDObj != null && ((AbstractExecutive)subDObj.SubDExec).ReferenceGeometry != null)
									{
										ext.ActiveCommandTab = "Power Surfacing RE";
									}
									else
									{
										ext.ActiveCommandTab = "Power Surfacing";
									}

									int tabIndex = ext.ActiveCommandTabIndex;
									ext.set_CommandTabVisible(tabIndex, true);
								}

								ReviveFloatingWindows();

								SubDEditor.Redraw();
								return null;
							}
						}
					}
				}
			}
			// Every path returns null, so the return value carries no result to SolidWorks.
			return null;
		}

		/// <summary>
		/// Builds an index as the face's id plus the co-edge's 1-based position counted across all
		/// of the face's loops in order, e.g. face id 10 with loops of 4 and 3 co-edges and the
		/// target second in the second loop gives 10 + 6 = 16.
		/// </summary>
		private static int GenerateCoEdgeIndex(SolidWorks.Interop.sldworks.CoEdge coEdge)
		{
			SolidWorks.Interop.sldworks.Face2 face = coEdge.GetLoop().GetFace();
			int coEdgeIndex = face.GetFaceId();

			int loopCount = face.GetLoopCount();
			object[] loops = face.GetLoops();

			int index = 0;
			for (int m = 0; m < loopCount; m++)
			{
				Loop2 loop = (Loop2)loops[m];
				int coEdgeCount = loop.GetCoEdgeCount();
				object[] coEdges = loop.GetCoEdges();
				for (int j = 0; j < coEdgeCount; j++)
				{
					index = index + 1;
					SolidWorks.Interop.sldworks.CoEdge newCoEdge = (SolidWorks.Interop.sldworks.CoEdge)coEdges[j];
					if (newCoEdge.Equals(coEdge))
					{
						coEdgeIndex = coEdgeIndex + index;
						return coEdgeIndex;
					}
				}
			}

			// If the co-edge is not found on its face, the plain face id is returned.
			return coEdgeIndex;

		}

		/// <summary>
		/// Static flags shared by the whole add-in; SkipRegenerateMacroFeature is set only for the
		/// duration of the macro-feature inserts above.
		/// </summary>
		public static bool SkipReferenceUpdate { get; set; }

		public static VPGASubDObject SkipUpdateRefOnThisSubD { get; set; }
		public static bool SkipRegenerateMacroFeature { get; set; }
		public static bool SkipRenenerateShelling { get; set; }

		public static BrepShellCmd GetShellCommand()
		{
			// Without an open context there is nothing to search, so null is returned.
			if (Global.OpenContext == null)
				return null;
			var allGraphObjs = Global.OpenContext.GraphicObjContainer.GetAllObjects();
			// Returns the first BrepShellCmd in the container's order; later ones are never
			// reached.
			foreach (GraphicObject child in allGraphObjs)
			{
				if (child is BrepShellCmd)
					return child as BrepShellCmd;
			}
			return null;
		}

	}//end SwAddin
} // end namespace SolidWorksImporter
