using System;
using System.Collections.Generic;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using System.ComponentModel;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using System.Windows;
using System.Windows.Input;
using System.IO;
using Teltazo.VPGAGraphManager.Exceptions;
using Teltazo.SolidsSharp.Tessellation;
using System.Reflection;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// The context and callback mechanism for the environment where the commands are executed.
	/// </summary>
	public abstract class UICallbackClass
	{
		/// <summary>
		/// This class holds all the dimension units.  
		/// </summary>
		public enum UnitType
		{
			/// <summary>
			/// Choose a length unit.  
			/// </summary>
			Length,
			/// <summary>
			/// Choose an angle unit: degrees, radians, etc.  
			/// </summary>
			Angle,
			/// <summary>
			/// Percentage type unit.  
			/// </summary>
			Percentage,
			/// <summary>
			/// Value for Integers.  
			/// </summary>
			IntegerValue,
			/// <summary>
			/// None.  
			/// </summary>
			None
		}

		/// <summary>
		/// SmoothMeshInfo - this class contains the information used for smooth/offset mesh window
		/// </summary>
		public class SmoothMeshInfo : INotifyPropertyChanged
		{
			/// <summary>
			/// This method returns the percentage associated with the current progress.
			/// </summary>
			public double Percentage { get; set; }

			/// <summary>
			/// Occurs when a property value changes.
			/// </summary>
			public event PropertyChangedEventHandler PropertyChanged;

			private void onPropertyChanged(object sender, string propertyName)
			{
				if (PropertyChanged != null)
					PropertyChanged.Invoke(sender, new PropertyChangedEventArgs(propertyName));
			}

			/// <summary>
			/// m_centroidStandardDeviation
			/// </summary>
			public double m_centroidStandardDeviation;
			/// <summary>
			/// m_normalStandardDeviation
			/// </summary>
			public double m_normalStandardDeviation;
			/// <summary>
			/// m_subdivisionsAndSmoothingLevels
			/// </summary>
			public int m_subdivisionsAndSmoothingLevels;
			/// <summary>
			/// m_meshToOffset
			/// </summary>
			public IwMesh m_meshToOffset;
			/// <summary>
			/// m_selectedFaceIds
			/// </summary>
			public IwTArray<int> m_selectedFaceIds;
			/// <summary>
			/// m_offsetResult
			/// </summary>
			public IwMesh m_offsetResult;
		}

		/// <summary>
		/// OffsetMeshInfo - this class contains the information used for offset mesh window
		/// </summary>
		public class OffsetMeshInfo : INotifyPropertyChanged
		{
			/// <summary>
			/// This method returns the percentage associated with the current progress.
			/// </summary>
			public double Percentage { get; set; }

			/// <summary>
			/// Occurs when a property value changes.
			/// </summary>
			public event PropertyChangedEventHandler PropertyChanged;

			private void onPropertyChanged(object sender, string propertyName)
			{
				if (PropertyChanged != null)
					PropertyChanged.Invoke(sender, new PropertyChangedEventArgs(propertyName));
			}

			/// <summary>
			/// m_quadSizePercentage
			/// </summary>
			public double m_quadSizePercentage;
			/// <summary>
			/// m_offsetDistanceAbsolute;
			/// </summary>
			public double m_offsetDistanceAbsolute;
			/// <summary>
			/// m_clearenceDistanceAbsolute
			/// </summary>
			public double m_clearenceDistanceAbsolute;
			/// <summary>
			/// m_subdivisionsAndSmoothingLevels;
			/// </summary>
			public int m_subdivisionsAndSmoothingLevels;
			/// <summary>
			/// m_meshToOffset;
			/// </summary>
			public IwMesh m_meshToOffset;
			/// <summary>
			/// m_offsetResult;
			/// </summary>
			public IwMesh m_offsetResult;
		}

		/// <summary>
		/// QuadizeWithCurvatureInfo - this class contains the information used for quadize mesh with curvature window
		/// </summary>
		public class QuadizeWithCurvatureInfo : INotifyPropertyChanged
		{
			/// <summary>
			/// This method returns the percentage associated with the current progress.
			/// </summary>
			public double Percentage { get; set; }

			/// <summary>
			/// Occurs when a property value changes.
			/// </summary>
			public event PropertyChangedEventHandler PropertyChanged;

			private void onPropertyChanged(object sender, string propertyName)
			{
				if (PropertyChanged != null)
					PropertyChanged.Invoke(sender, new PropertyChangedEventArgs(propertyName));
			}

			/// <summary>
			/// m_bUseNewQuadWrap
			/// </summary>
			public Boolean m_bUseNewQuadWrap;
			/// <summary>
			/// m_bConvertToFiveSided
			/// </summary>
			public Boolean m_bConvertToFiveSided;
			/// <summary>
			/// m_bNotASolid
			/// </summary>
			public Boolean m_bNotASolid;	// opposite of bIsASolid, needed to simplify it for UI to work
			/// <summary>
			/// m_bFollowBoundary
			/// </summary>
			public Boolean m_bFollowBoundary;
			/// <summary>
			/// m_quadSizePercentage
			/// </summary>
			public double m_quadSizePercentage;
			/// <summary>
			/// m_quadSizeAbsolute
			/// </summary>
			public double m_quadSizeAbsolute;
			/// <summary>
			/// m_creaseAngle
			/// </summary>
			public double m_creaseAngle;
			/// <summary>
			/// m_meshToQuadize
			/// </summary>
			public IwMesh m_meshToQuadize;
			/// <summary>
			/// m_quadizedResult
			/// </summary>
			public IwPolyBrep m_quadizedResult;
		}

		/// <summary>
		/// GetOpenGLWithAndHeight
		/// </summary>
		/// <returns></returns>
		public virtual IwIntVector2d GetOpenGLWithAndHeight()
		{
			// The base reports a 0 x 0 size, so callers get zero width and height unless a
			// subclass overrides this.
			return new IwIntVector2d(0, 0);
		}

		/// <summary>
		/// OpenImportOptionsWindow
		/// </summary>
		/// <param name="dimensions"></param>
		public virtual void OpenImportOptionsWindow(IwVector3d dimensions)
		{
			// The base ignores the request and opens no window; the dimensions are not used here.
			return;
		}

		/// <summary>
		/// WritePlatformSettingsFile
		/// </summary>
		public virtual void WritePlatformSettingsFile()
		{
			// The base writes nothing; settings persist only if a subclass overrides this.
			return;
		}

		/// <summary>
		/// CleanUILayout
		/// </summary>
		public virtual void CleanUILayout()
		{
			// The base leaves the layout untouched.
			return;
		}

		/// <summary>
		/// GetLastDirectory
		/// </summary>
		/// <returns></returns>
		public virtual string GetLastDirectory()
		{
			// Null means no remembered directory, so callers must handle null unless a subclass
			// overrides this.
			return null;
		}

		/// <summary>
		/// SaveLastDirectory
		/// </summary>
		/// <param name="directoryName"></param>
		public virtual void SaveLastDirectory(string directoryName)
		{
			// The base does not store the directory, so GetLastDirectory keeps returning null.
			return;
		}

		/// <summary>
		/// AddRecentDocument
		/// </summary>
		/// <param name="doc"></param>
		public virtual void AddRecentDocument(String doc)
		{
			// The base does not record the document.
			return;
		}

		/// <summary>
		/// GetExePath
		/// </summary>
		/// <returns></returns>
		public string GetExePath()
		{
			// GetExecutingAssembly returns the assembly that contains this class, so this is the
			// folder of this library, which need not be the host executable's folder.
			return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
		}

		/// <summary>
		/// ObjectViewerWindow
		/// </summary>
		public virtual System.Object ObjectViewerWindow
		{ get; set; }

		/// <summary>
		/// HistoryViewerWindow
		/// </summary>
		public virtual System.Object HistoryViewerWindow
		{ get; set; }

		/// <summary>
		/// SelectionFiltersWindow
		/// </summary>
		public virtual System.Windows.Window SelectionFiltersWindow
		{ get; set; }

		/// <summary>
		/// VertexEditorWindow
		/// </summary>
		public virtual System.Windows.Window VertexEditorWindow
		{ get; set; }

		/// <summary>
		/// SubDCheckerWindow
		/// </summary>
		public virtual System.Windows.Window SubDCheckerWindow
		{ get; set; }

		/// <summary>
		/// SectionOptionsWindow
		/// </summary>
		public virtual System.Windows.Window SectionOptionsWindow
		{ get; set; }

		/// <summary>
		/// HDRISettingsWindow
		/// </summary>
		public virtual System.Windows.Window HDRISettingsWindow
		{ get; set; }

		/// <summary>
		/// AdvancedTriadWindow
		/// </summary>
		public virtual System.Windows.Window AdvancedTriadWindow
		{ get; set; }

		/// <summary>
		/// SubDHistoryWindow
		/// </summary>
		public virtual System.Windows.Window SubDHistoryWindow
		{ get; set; }

		/// <summary>
		/// SelectionSetsWindow
		/// </summary>
		public virtual System.Windows.Window SelectionSetsWindow
		{ get; set; }

		/// <summary>
		/// MaterialViewerWindow
		/// </summary>
		public virtual System.Object MaterialViewerWindow
		{ get; set; }

		/// <summary>
		/// QuadizeWithCurvatureWindow
		/// </summary>
		public virtual System.Windows.Window QuadizeWithCurvatureWindow
		{ get; set; }

		/// <summary>
		/// TrackerWindow
		/// </summary>
		public virtual System.Windows.Window TrackerWindow
		{ get; set; }

		/// <summary>
		/// ProgressBarWindow
		/// </summary>
		public virtual System.Windows.Window ProgressBarWindow
		{ get; set; }

		/// <summary>
		/// ExportTrackerWindow
		/// </summary>
		public virtual System.Windows.Window ExportTrackerWindow
		{ get; set; }		
		
		/// <summary>
		/// ShutDownWithMessage
		/// </summary>
		/// <param name="message"></param>
		public virtual void ShutDownWithMessage(string message)
		{
			// The base neither shows the message nor stops the process, so execution continues
			// after the call unless a subclass overrides this.
			return;
		}

		/// <summary>
		/// GetBrepsForShelling
		/// </summary>
		/// <param name="persistentReferenceIds"></param>
		/// <param name="brepToShell"></param>
		/// <param name="shellFacesBrep"></param>
		/// <param name="success"></param>
		public virtual void GetBrepsForShelling(IwTArray<string> persistentReferenceIds, out IwBrep brepToShell, out IwBrep shellFacesBrep, out bool success)
		{
			// Out parameters must be assigned on every path. The base reports failure with both
			// breps null, so callers must check success before using either brep.
			brepToShell = null;
			shellFacesBrep = null;
			success = false;
		}

		/// <summary>
		/// SetRepaintAllViewsDisabled
		/// </summary>
		/// <param name="flagValue"></param>
		public virtual void SetRepaintAllViewsDisabled(bool flagValue)
		{
			// The base ignores the flag. GlobalFramework still calls this around parameter
			// loading, so the pairing has no effect without an override.
			return;
		}

		/// <summary>
		/// This is a virtual method to allow an application to supply a mesh smoother.  
		/// </summary>
		/// <param name="offsetInfo">
		/// The SmoothMeshInfo object holding the mesh that is offset.
		/// </param>
		public virtual void SmoothMesh(SmoothMeshInfo offsetInfo)
		{
			// The base has no smoother and only reaches IwAssert.Fails, so a host that calls
			// SmoothMesh must override it.
			IwAssert.Fails("Unimplemented in subclass");
			return;
		}

		/// <summary>
		/// This method gets the UI command with the given name.
		/// </summary>
		/// <param name="commandName">
		/// The name of the command.
		/// </param>
		/// <returns>The UI command.</returns>
		public abstract Object GetUICommand(string commandName);

		/// <summary>
		/// This method zooms the view to fit the model.
		/// </summary>
		public abstract void ZoomToFit();

		/// <summary>
		/// This is a virtual method to allow an application to perform a mesh
		/// offset operation.  
		/// </summary>
		/// <param name="offsetInfo">
		/// The OffsetMeshInfo object holding the mesh that is being offset.
		/// </param>
		public abstract void OffsetMesh(OffsetMeshInfo offsetInfo);

		/// <summary>
		/// This is a virtual method to allow an application to perform a mesh
		/// quadize with curvature operation.  
		/// </summary>
		/// <param name="quadizeInfo">
		/// The QuadizeWithCurvatureInfo object holding the mesh that is being quadized with curvature.
		/// </param>
		public abstract void QuadizeWithCurvature(QuadizeWithCurvatureInfo quadizeInfo);

		/// <summary>
		/// This method checks if the SubDChecking is enabled.
		/// </summary>
		/// <returns>True if SubDChecking is enabled.</returns>
		public abstract bool IsSubDCheckingAfterCommandsEnabled();

		/// <summary>
		/// This method updates the constraints in SubD checking.
		/// </summary>
		/// <param name="subDObject">An identifiable container holding the subD object.</param>
		/// <param name="identicalGeometry">True if the geometry has not changed.</param>
		public abstract void UpdateSurfaceConstraints(Object subDObject, out bool identicalGeometry);

		/// <summary>
		/// This method sets the constraint Brep in SubD checking to the new constraint.
		/// </summary>
		/// <param name="newConstraintBrep">An IwBrep representing the new constraint.</param>
		public abstract void SetConstraintBrepCB(IwBrep newConstraintBrep);

		/// <summary>
		/// Gets or sets whether window repainting is enabled.
		/// </summary>
		public bool WindowRepaintEnabled { get; set; }

		/// <summary>
		/// This method disables the attempts to update the History and Object Explorers.
		/// </summary>
		/// <param name="disabled"></param>
		public abstract void SetUpdatingDisabledObjectAndHistoryViewer(bool disabled);

		/// <summary>
		/// This method gets the path to the local user's AppData path.
		/// </summary>
		/// <returns>The path to the local Appdata directory.</returns>
		public abstract string GetLocalUserAppDataPath();

		/// <summary>
		/// This method gets the name of the application.
		/// </summary>
		/// <returns>A string containing the name of the application.</returns>
		public abstract string GetApplicationName();

		/// <summary>
		/// This method sets the name of the application.
		/// </summary>
		public virtual void SetApplicationName(string newName)
		{
			// The base ignores the new name, so GetApplicationName is unaffected unless a subclass
			// overrides both.
			return;
		}

		/// <summary>
		/// This method gets the application build date as a string.
		/// </summary>
		/// <returns>A string containing the application build date.</returns>
		public abstract string GetApplicationBuildDate();

		// These Autoback methods must be called on the GUI thread.

		/// <summary>
		/// This method clears all Autoback data. This method is called
		/// on the GUI thread.
		/// </summary>
		public abstract void AutobackClearAll();

		/// <summary>
		/// This method checks if Autoback is needed, and if it is, performs the Autoback.
		/// This method should be called on the GUI thread.
		/// </summary>
		public abstract void AutobackSaveIfNeeded();

		/// <summary>
		/// This method sets the open file name so that the UI can report the name
		/// of the file that is currently open when saving.
		/// </summary>
		/// <param name="openFileName">The file name to set the title bar.</param>
		public abstract void SetOpenFileName(string openFileName);


		/// <summary>
		/// This method erases any data displayed in the primitive debug window.
		/// </summary>
		public abstract void ErasePrimitiveListInDebugWindow();

		/// <summary>
		/// This method reads the current primitive list into the Debug window.
		/// </summary>
		public abstract void ReadPrimitiveListIfDebugWindow();

        /// <summary>
        /// This method toggles the view of the selection window.
        /// </summary>
        public abstract void ToggleSelectionWindow();

        /// <summary>
        /// This method returns visibility of the selection window.
        /// </summary>
        /// <returns>
        /// The visibility of the selection window.
        /// </returns>
        public abstract bool IsSelectionWindowVisible();

		/// <summary>
		/// This method toggles the view of the section window.
		/// </summary>
		public abstract void ToggleSectionWindow();

		/// <summary>
		/// This method toggles the HDRI Settings window.
		/// </summary>
		public abstract void ToggleHDRISettingsWindow();

		/// <summary>
		/// This method returns visibility of the section window.
		/// </summary>
		/// <returns>
		/// The visibility of the section window.
		/// </returns>
		public abstract bool IsSectionWindowVisible();

		/// <summary>
		/// This method returns visibility of the hdri settings window.
		/// </summary>
		/// <returns>
		/// The visibility of the hdri settings window.
		/// </returns>
		public abstract bool IsHDRISettingsWindowVisible();

		/// <summary>
		/// This method toggles the view of the vertex editor window.
		/// </summary>
		public abstract void ToggleVertexEditorWindow();

		/// <summary>
		/// This method returns visibility of the vertex editor window.
		/// </summary>
		/// <returns>
		/// The visibility of the vertex editor window.
		/// </returns>
		public abstract bool IsVertexEditorWindowVisible();

		/// <summary>
		/// This method toggles the view of the subd checker window.
		/// </summary>
		public abstract void ToggleSubDCheckerWindow();

		/// <summary>
		/// This method returns visibility of the subd checker window.
		/// </summary>
		/// <returns>
		/// The visibility of the subdiv surface checker window.
		/// </returns>
		public abstract bool IsSubDCheckerWindowVisible();

		/// <summary>
		/// This method toggles the view of the advanced triad window.
		/// </summary>
		public abstract void ToggleAdvancedTriadWindow();

		/// <summary>
		/// This method returns visibility of the advanced triad window.
		/// </summary>
		/// <returns>
		/// The visibility of the advanced triad window.
		/// </returns>
		public abstract bool IsAdvancedTriadWindowVisible();

		/// <summary>
		/// This method toggles the view of the selection set window.
		/// </summary>
		public abstract void ToggleSelectionSetsWindow();

		/// <summary>
		/// This method returns visibility of the selection set window.
		/// </summary>
		/// <returns>The visibility of the selection window.</returns>
		public abstract bool IsSelectionSetsWindowVisible();

		/// <summary>
		/// This method toggles the View of subd history.
		/// </summary>
		public abstract void ToggleSubDHistoryWindow();

		/// <summary>
		/// This method retrieves the visibility of subd history.
		/// </summary>
		/// <returns>IsSubDHistoryWindowVisible.</returns>
		public abstract bool IsSubDHistoryWindowVisible();

		/// <summary>
		/// This method sets the color theme of the user interface.
		/// </summary>
		/// <param name="colorTheme">
		/// The color theme to use.
		/// </param>
		public abstract void SetColorTheme(UIColorThemeType colorTheme);

		/// <summary>
		/// This method runs a background job while showing its progress.
		/// </summary>
		/// <param name="backgroundWorker">
		/// The worker that performs the job.
		/// </param>
		/// <param name="userdata">
		/// The data passed to the job.
		/// </param>
		/// <param name="progressTitle">
		/// The title of the progress display.
		/// </param>
		/// <param name="hideProgressBar">
		/// True to hide the progress bar.
		/// </param>
		public abstract void RunJobWithProgress(BackgroundWorker backgroundWorker, object userdata, string progressTitle, bool hideProgressBar = false);

		/// <summary>
		/// This method snaps and truncates a distance value.
		/// </summary>
		/// <param name="valueToSnap">
		/// The distance to snap.
		/// </param>
		/// <returns>The snapped distance.</returns>
		public abstract Distance SnapAndTruncate(Distance valueToSnap);

		/// <summary>
		/// This method finds the installed command mode of the given type.
		/// </summary>
		/// <param name="commandModeType">
		/// The command mode type of dialog box.
		/// </param>
		/// <returns>The command mode that was opened.</returns>
		public abstract Object FindCommandMode(Type commandModeType);

		/// <summary>
		/// This method creates a top level command mode for the given command mode.
		/// </summary>
		/// <param name="commandMode">
		/// The command mode.
		/// </param>
		/// <returns>The top level command mode.</returns>
		public abstract Object CreateTLCommandMode(object commandMode);

		/// <summary>
		/// GetDockSite
		/// </summary>
		/// <returns></returns>
		public abstract System.Object GetDockSite();

		/// <summary>
		/// GetMainWindow
		/// </summary>
		/// <returns></returns>
		public abstract System.Object GetMainWindow();

		/// <summary>
		/// GetResourceStream
		/// </summary>
		/// <param name="resourcePath"></param>
		/// <returns></returns>
		public abstract System.IO.Stream GetResourceStream(string resourcePath);

		/// <summary>
		/// This method sets the currently selected Object within the Property Viewer as well as shows it in the object level selection section.  
		/// </summary>
		/// <param name="obj">
		/// The object to show.
		/// </param>
		public abstract void SetPropertyGridObject(Object obj);

		/// <summary>
		/// This method gets called when selections have been made within options affecting the soft selection update.  
		/// </summary>
		public abstract void RefreshSoftSelection();

		/// <summary>
		/// This method updates the status of the sub object selection window.  
		/// </summary>
		public abstract void UpdateSubObjectSelectionWindowStatus();

		/// <summary>
		/// This method sets the ribbon window message status.  
		/// </summary>
		/// <param name="status">
		/// A string containing the current status.
		/// </param>
		public abstract void SetRibbonWindowStatus(string status);

		/// <summary>
		/// This method retrieves the current height and width of the main window..  
		/// </summary>
		/// <param name="height">
		/// A double containing the current height.
		/// </param>
		/// <param name="width">
		/// A double containing the current width.
		/// </param>
		public abstract void GetWindowSize(out double height, out double width);

		/// <summary>
		/// This method records the currently selected Object that is shown within the instance tree as well as shows it in the object level selection section.
		/// </summary>
		/// <param name="editObject">
		/// The originally set editObject.
		/// </param>
		/// <param name="skipModeChange">
		/// skip the editing mode change.
		/// </param>
		public abstract void SetEditingObject(Object editObject, bool skipModeChange = false);

		/// <summary>
		/// This method retrieves the currently selected Object that is shown within the instance tree as well as shows it in the object level selection section.  
		/// </summary>
		/// <returns>
		/// The <see cref="System.Object"/> return of the EditingObject called editObject.
		/// </returns>
		public abstract object GetEditingObject();

		/// <summary>
		/// This method retrieves the Executive with the object at the top of the stack that was selected in the instance tree.
		/// </summary>
		/// <returns>
		/// The <see cref="AbstractExecutive"/> which is the top level executive that owns the selected object in the instance tree or top level executive for the viewport.
		/// </returns>
		public abstract AbstractExecutive GetEditingObjectExecutive();

		/// <summary>
		/// This method creates a context sensitive menu for an individual sub object selection.  
		/// </summary>
		/// <param name="editObject">
		/// The originally set editObject.
		/// </param>
		/// <param name="x">
		/// A double containing the x-coordinate.
		/// </param>
		/// <param name="y">
		/// A double containing the y-coordinate.
		/// </param>
		public abstract void LoadSubObjectContextMenu(Object editObject, double x, double y);

		/// <summary>
		/// This method clears the context menu for the viewport area.  
		/// </summary>
		/// <param name="forceNull">
		/// A boolean that will clear context menu no matter what the state.
		/// </param>
		public abstract void ClearContextMenu(bool forceNull = false);

		/// <summary>
		/// LoadNodeContextMenu
		/// This method creates a menu for a right-click in the node editor canvas area.
		/// </summary>
		/// <param name="editObject"></param>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="placement"></param>
		public abstract void LoadNodeContextMenu(object editObject, double x, double y, object placement);

		/// <summary>
		/// This method sets the focus to the ribbon window.  
		/// </summary>
		public abstract void FocusKeyboardOnRibbonWindow();

		/// <summary>
		/// This method sets the cursor in the viewport.
		/// </summary>
		/// <param name="cursor"></param>
		public abstract void SetActiveViewportCursor(System.Windows.Input.Cursor cursor);

		/// <summary>
		/// This method creates a graphics window.
		/// </summary>
		/// <returns>The result object.</returns>
		public abstract Object MakeGraphicsWindow();

		/// <summary>
		/// This method sets a graphics window.
		/// </summary>
		/// <param name="window">
		/// An object containing the graphics window.
		/// </param>
		public abstract void SetGraphicsWindow(Object window);

		/// <summary>
		/// This method gets a graphics window.
		/// </summary>
		/// <returns>
		/// The result object.
		/// </returns>
		public abstract Object GetGraphicsWindow();

		/// <summary>
		/// This method deletes a graphics window.
		/// </summary>
		/// <param name="window">
		/// An object containing the graphics window.
		/// </param>
		public abstract void DeleteGraphicsWindow(System.Object window);

		/// <summary>
		/// This methods starts rendering at a certain zoom level  
		/// </summary>
		/// <param name="control"></param>
		/// <param name="depthRange"></param>
		public abstract void StartRender(object control, double depthRange);

		/// <summary>
		/// This method ends rendering.
		/// </summary>
		/// <param name="control"></param>
		public abstract void EndRender(object control);

		/// <summary>
		/// This method resets the device.  
		/// </summary>
		/// <param name="control"></param>
		public abstract void ResetDevice(object control);

		/// <summary>
		/// This method recreates the 3DImage
		/// </summary>
		/// <param name="control"></param>
		/// <returns></returns>
		public abstract object GetD3DImage(object control);

		/// <summary>
		/// This method saves the command dialog defaults.  
		/// </summary>
		public virtual void SaveCommandDialogDefaults() { }

		/// <summary>
		/// This method removes the command dialog default.  
		/// </summary>
		/// <param name="cmdNamePlusParameter">
		/// A string containing the command name and parameter to remove.
		/// </param>
		public virtual void RemoveCommandDialogDefault(string cmdNamePlusParameter) { }

		/// <summary>
		/// This method removes all the command dialog defaults.  
		/// </summary>
		public virtual void RemoveAllCommandDialogDefaults() { }

		/// <summary>
		/// This method adds the command dialog default.  
		/// </summary>
		/// <param name="cmdNamePlusParameter">
		/// A string containing the command name and parameter to add.
		/// </param>
		/// <param name="defaultValue">
		/// Default value that corresponds to the command such as a color name or button state <see cref="System.Object" />.
		/// </param>
		public virtual void AddCommandDialogDefault(string cmdNamePlusParameter, object defaultValue) { }

		/// <summary>
		/// This method gets the value of a command dialog default.  
		/// </summary>
		/// <param name="cmdNamePlusParameter">
		/// A string containing the command name and parameter to add.
		/// </param>
		/// <returns>
		/// The result object.
		/// </returns>
		public virtual object GetCommandDialogDefaultValue(string cmdNamePlusParameter) { return null; }

		/// <summary>
		/// This method sets the sub object selection type.
		/// </summary>
		/// <param name="newSelType">
		/// The new selection type.
		/// </param>
		public virtual void SetSubObjectSelectionType(SubObjectType newSelType) { }

		/// <summary>
		/// This method freezes the application cursor.
		/// </summary>
		public virtual void FreezeAppCursor() { }

		/// <summary>
		/// This method unfreezes the application cursor.
		/// </summary>
		public virtual void UnFreezeAppCursor() { }

		/// <summary>
		/// This method repaints the main window.  
		/// </summary>
		public abstract void RepaintMainWindow();

		/// <summary>
		/// This method displays an error.  
		/// </summary>
		/// <param name="aStartText">
		/// A string the starting text for the title.
		/// </param>
		public abstract void DisplayError(string aStartText);

		/// <summary>
		/// This method displays a message.  
		/// </summary>
		/// <param name="header">
		/// </param>
		/// <param name="aStartText">
		/// A string the starting text for the title.
		/// </param>
		public abstract void DisplayMessage(string header, string aStartText);

		/// <summary>
		/// This method allows a user to answer a question before proceeding.  
		/// </summary>
		/// <param name="header">
		/// A string holding the message to display.
		/// </param>
		/// <param name="aStartText">
		/// A string corresponding to the question to answer.
		/// </param>
		/// <returns>
		/// true if the answer is yes.
		/// </returns>
		public abstract bool DisplayQuestionMessage(string header, string aStartText);

		/// <summary>
		/// This method repaints the object and history viewers.  
		/// </summary>
		public abstract void RefreshObjectAndHistoryViewer();


		/// <summary>
		/// This method shows a key for applications to override.
		/// </summary>
		/// <param name="keys">
		/// A list of keys.
		/// </param>
		public abstract void ShowKey(List<Object> keys);

		/// <summary>
		/// This method clears the key.  
		/// </summary>
		public abstract void ClearKey();

		/// <summary>
		/// This method adds a mesh.  
		/// </summary>
		public abstract void AddMesh();

		/// <summary>
		/// This method implements having no editing.  
		/// </summary>
		public abstract void DisableEditing();

		/// <summary>
		/// This method gets the center of the selected subd object.  
		/// </summary>
		/// <param name="dimension">
		/// An int for 2d or 3d.
		/// </param>
		/// <param name="center">
		/// The ref center.
		/// </param>
		/// <param name="graphicObject">
		/// The object in the world space.
		/// </param>
		/// <param name="dimensionVector">
		/// The dimension vector.
		/// </param>
		/// <returns>
		/// True if success.
		/// </returns>
		public abstract bool GetSubDSelectionCenter(Object graphicObject, out IwVector3d center, out int dimension, out IwVector3d dimensionVector);

		/// <summary>
		/// This method loads the floating edit control value.
		/// </summary>
		/// <param name="value">
		/// The double value to load.
		/// </param>
		/// <param name="x">
		/// The x position.
		/// </param>
		/// <param name="y">
		/// The y position.
		/// </param>
		/// <param name="reposition">
		/// The reposition flag.
		/// </param>
		/// <param name="unitType">
		/// Units as type <see cref="UnitType"/>.
		/// </param>
		public abstract void LoadDoubleWindow(double value, int x, int y, UnitType unitType, bool reposition = false);

		/// <summary>
		/// This method loads the floating edit control integer value.
		/// </summary>
		/// <param name="value">
		/// The int value to load.
		/// </param>
		/// <param name="x">
		/// The x position.
		/// </param>
		/// <param name="y">
		/// The y position.
		/// </param>
		/// <param name="reposition">
		/// The reposition flag.
		/// </param>
		public abstract void LoadIntegerWindow(int value, int x, int y, bool reposition = false);

		/// <summary>
		/// This method shows a value near the cursor location.
		/// </summary>
		/// <param name="value">
		/// The value <see cref="System.Double"/>.
		/// </param>
		/// <param name="x">
		/// The X position <see cref="System.Int32"/>.
		/// </param>
		/// <param name="y">
		/// The Y position <see cref="System.Int32"/>.
		/// </param>
		public abstract void ShowInInfoDisplayNearCursor(double value, int x, int y, UnitType unitType, bool reposition = false);

		/// <summary>
		/// This method updates the curvature window.  
		/// </summary>
		public abstract void UpdateCurvatureOrDistanceWindow();

		/// <summary>
		/// This method loads the curvature display window.
		/// </summary>
		public virtual void LoadCurvatureDisplayWindow() { }

		/// <summary>
		/// This method closes the curvature display window.
		/// </summary>
		public virtual void CloseCurvatureDisplayWindow() { }

		/// <summary>
		/// This method loads the distance display window.
		/// </summary>
		public virtual void LoadDistanceDisplayWindow() { }

		/// <summary>
		/// This method closes the distance display window.
		/// </summary>
		public virtual void CloseDistanceDisplayWindow() { }

		/// <summary>
		/// This method loads the draft analysis display window.
		/// </summary>
		public virtual void LoadDraftAnalysisDisplayWindow() { }

		/// <summary>
		/// This method closes the draft analysis display window.
		/// </summary>
		public virtual void CloseDraftAnalysisDisplayWindow() { }

		/// <summary>
		/// This method sets the sub d object in the retopo window.
		/// </summary>
		/// <param name="subd"></param>
		public abstract void SetCurrentSubD(Object subd);

		/// <summary>
		/// This method updates the retopo window.
		/// </summary>
		public abstract void UpdateRetopoWindow();

		/// <summary>
		/// This method shows the warning message in the retopo window.
		/// </summary>
		/// <returns>returns true if warning message is OK.</returns>
		public abstract bool ShowRetopoWarning();

		/// <summary>
		/// This method sets the update boundary vertices list.
		/// </summary>
		public abstract void AddBoundaryUpdateList();

		/// <summary>
		/// This method removes the item from the boundary update list.
		/// </summary>
		/// <param name="deleteAll">true if to use number list text as item to remove.</param>
		public abstract void DeleteBoundaryUpdateList(bool deleteAll);

		/// <summary>
		/// This method updates the retopo visibility box in the ribbon bar.
		/// </summary>
		/// <param name="show"></param>
		public abstract void UpdateRetopoVisibility(bool show);

		/// <summary>
		/// This method updates the selection set list box in the Selection Window.
		/// </summary>
		public abstract void UpdateSelectionSetList(bool switchTabToSubd = false, bool switchTabToRefMesh = false);

		/// <summary>
		/// This method closes the number window.
		/// </summary>
		public abstract void CloseNumberWindow();

		/// <summary>
		/// This method gets the command tooltip.
		/// </summary>
		/// <param name="cmd">
		/// The command as string.
		/// </param>
		/// <returns>Returns the command tooltip string which is associated with the string passed in.</returns>
		public abstract string GetCommandTooltip(string cmd);

		/// <summary>
		/// This method sets the cursor to the up-down arrow.  
		/// </summary>
		public abstract void SetUpDownArrowCursor();

		/// <summary>
		/// This method sets the cursor to busy.  
		/// </summary>
		public abstract void SetBusyCursor();

		/// <summary>
		/// This method sets the cursor to default.
		/// </summary>
		public abstract void SetDefaultCursor();

		/// <summary>
		/// This method resets the override cursor.  
		/// </summary>
		public abstract void ResetOverrideCursor();

		/// <summary>
		/// This method disables the sub-window selection..  
		/// </summary>
		public abstract void DisableSWSelection();

		/// <summary>
		/// This method enables the sub-window selection.
		/// </summary>
		public abstract void EnableSWSelection();

		/// <summary>
		/// This method gets the current construction plane.  
		/// </summary>
		/// <param name="success">
		/// A boolean indicating success.
		/// </param>
		/// <param name="place">
		///  The Construction plane is of type <see cref="IwAxis2Placement"/>.
		/// </param>
		/// <param name="optCallingCommand">
		/// The name of the calling command. This is used so that we only ask the current edit command for the construction plane the first time.
		/// The construction plane is cached for subsequent calls.
		/// </param>
		public abstract void GetConstructionPlane(out bool success, out IwAxis2Placement place, string optCallingCommand);

		/// <summary>
		/// This method gets the surface for constraint.  
		/// </summary>
		/// <param name="brep">
		/// </param>
		/// <param name="success">
		/// A boolean indicating success.
		/// </param>
		/// <param name="surfacesOrWireBreps">
		/// The surface or wire brep.
		/// </param>
		/// <param name="assemTransforms">
		/// The assem transform.
		/// </param>
		/// <param name="persistentIds">
		/// The persistent id.
		/// </param>
		public abstract void GetSurfacesForConstraint(IwBrep brep, out bool success, out IwTArray<Object> surfacesOrWireBreps, out IwTArray<IwAxis2Placement> assemTransforms, out IwTArray<string> persistentIds);

		/// <summary>
		/// This method gets the planar surfaces to use for constraint.
		/// </summary>
		/// <param name="brep">
		/// The Brep to use for plane surface constraints.
		/// </param>
		/// <param name="success">
		/// A boolean indicating success.
		/// </param>
		/// <param name="constraintSurfaces">
		/// A list of constraints.
		/// </param>
		/// <param name="persistentIds">
		/// A list of persistent ids.
		/// </param>
		public abstract void GetPlanesForConstraint(IwBrep brep, out bool success, out IwTArray<IwSurface> constraintSurfaces, out IwTArray<string> persistentIds);

		/// <summary>
		/// This method gets the curves for constraint.  
		/// </summary>
		/// <param name="success">
		/// A boolean indicating success.
		/// </param>
		/// <param name="curves">
		/// A curves to return.
		/// </param>
		/// <param name="plane">
		/// The plane.
		/// </param>
		public abstract void GetCurvesForConstraint(out bool success, out IwTArray<IwCurve> curves, out IwAxis2Placement plane);

		/// <summary>
		/// This method gets the updated surfaces for constraint.  
		/// </summary>
		/// <param name="subDObject">
		/// The selected subd object.
		/// </param>
		/// <param name="brep">
		/// The constraint as a brep.
		/// </param>
		/// <param name="success">
		/// A boolean indicating success.
		/// </param>
		/// <param name="surfacesOrWireBreps">
		/// The surface or brep.
		/// </param>
		/// <param name="persistentIds">
		/// The persistent id.
		/// </param>
		public abstract void GetUpdatedSurfacesForConstraint(Object subDObject, IwBrep brep, out bool success, out IwTArray<Object> surfacesOrWireBreps, out IwTArray<string> persistentIds);

		/// <summary>
		/// This method updates the selection within the UI.  
		/// </summary>
		/// <param name="editPanelObj">
		/// The edit panel object.
		/// </param>
		public abstract void UpdateSelectionUI(object editPanelObj);

		/// <summary>
		/// This method converts from the graph model units to the context model units.  
		/// </summary>
		/// <param name="value">
		/// A double holding the value in the graph model units.
		/// </param>
		/// <returns>
		/// double value in context model units.
		/// </returns>
		public abstract double ConvertToContextUnits(double value);

		/// <summary>
		/// This method converts to the graph model units from the context model units.  
		/// </summary>
		/// <param name="value">
		/// A double holding the value in the context model units.
		/// </param>
		/// <returns>
		/// double value in graph model units..
		/// </returns>
		public abstract double ConvertFromContextUnits(double value);

		/// <summary>
		/// This method gets the Context model units and float significant figures to use in the user interface for tessellation.
		/// </summary>
		/// <param name="units">
		/// The graph model's units.
		/// </param>
		/// <param name="sigFigs">
		/// The number of significant figures.
		/// </param>
		public abstract void GetContextUnits(out IwUnits units, out int sigFigs);

		/// <summary>
		/// This method gets the Context model units, float significant figures, and size to use in the user interface for tessellation.
		/// </summary>
		/// <param name="units">
		/// The graph model's units.
		/// </param>
		/// <param name="sigFigs">
		/// The number of significant figures.
		/// </param>
		/// <param name="unitSize">
		/// The size of the units.
		/// </param>
		public void GetContextUnits(out IwUnits units, out int sigFigs, out int unitSize)
		{
			// Unit and precision come from the subclass's two-argument overload; only the size is
			// derived here.
			GetContextUnits(out units, out sigFigs);
			// Sizes: nm 100000, um 10000, mm 1000, cm 100, dm 10. For example, millimetre units
			// give unitSize 1000.
			switch(units)
			{
				case IwUnits.kIwUnits_nm:
				unitSize = 100000;
				break;
				case IwUnits.kIwUnits_um:
				unitSize = 10000;
				break;
				case IwUnits.kIwUnits_mm:
				unitSize = 1000;
				break;
				case IwUnits.kIwUnits_cm:
				unitSize = 100;
				break;
				case IwUnits.kIwUnits_dm:
				unitSize = 10;
				break;
				// Undefined units get the same size as decimetres, 10, rather than the default.
				case IwUnits.kIwUnits_undefined:
				unitSize = 10;
				break;
				// Every other unit value, including any not listed above, gets 1.
				default:
				unitSize = 1;
				break;
			}
		}

		/// <summary>
		/// This method creates a HDRI texture.
		/// </summary>
		/// <param name="hdriImage"></param>
		/// <param name="recomputeDiffuseMap"></param>
		/// <param name="recomputeSpecularMape"></param>
		public abstract void AddTextureFromHDRI(IwHDRIImage hdriImage, bool recomputeDiffuseMap, bool recomputeSpecularMape);

		/// <summary>
		/// This method adds a texture from an incoming stream.  
		/// </summary>
		/// <param name="memStream"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		/// <returns></returns>
		public abstract int AddTextureFromStream(MemoryStream memStream, out Int32 width, out Int32 height);

		/// <summary>
		/// This method deletes a texture.
		/// </summary>
		/// <param name="textureID"></param>
		public abstract void DeleteTexture(Int32 textureID);

		/// <summary>
		/// This method updates the advanced triad and triad.  
		/// </summary>
		public abstract void UpdateAdvancedAndTriad();

		/// <summary>
		/// This method ets the selection viewer status.  
		/// </summary>
		/// <param name="status">
		/// A string with the status.
		/// </param>
		public abstract void SetSelectionViewerStatus(string status);

		/// <summary>
		/// This method loads the selection information into the UI and advanced triad.  
		/// </summary>
		public abstract void LoadSelectionInformation();

		/// <summary>
		/// This method refreshes the selection properties within the UI and advanced triad.  
		/// </summary>
		public abstract void RefreshSelectionInformation();

		/// <summary>
		/// This method sets the selection in the object level UI.  
		/// </summary>
		/// <param name="graphicObject">
		/// An object within the world space.
		/// </param>
		/// <param name="action">
		/// An exec action.
		/// </param>
		public abstract void LoadObjectLevelSelection(Object graphicObject, Object action);

		/// <summary>
		/// This method loads all the command UI names.  
		/// </summary>
		/// <returns>
		/// An array of all the command UI names.
		/// </returns>
		public abstract IwTArray<String> GetAllCommandUINames();

		/// <summary>
		/// This method loads the command by name.  
		/// </summary>
		/// <param name="commandLabel">
		/// A string containing the command.
		/// </param>
		/// <returns>
		/// Returns the edit command found by name or null if it doesn't exist.
		/// </returns>
		public abstract Object GetCommandByName(string commandLabel);

		/// <summary>
		/// This method checks if command can be executed via command line.
		/// </summary>
		/// <param name="commandName">
		/// The name of the command.
		/// </param>
		/// <returns>
		/// Returns true if the command can be executed.
		/// </returns>
		public abstract bool CanExecuteCommand(string commandName);

		/// <summary>
		/// This method executes the command by name from command line.
		/// </summary>
		/// <param name="comandName">
		/// The name of the command to execute.
		/// </param>
		public abstract void ExecuteCommand(string comandName);

		/// <summary>
		/// This method checks if the command can be executed via UI callbacks
		/// ie., possible to execute, special to UI callbacks from all the commands that are not marked as command line executables.
		/// </summary>
		/// <param name="commandName">
		/// The name of the command.
		/// </param>
		/// <returns>
		/// true if command can be executed.
		/// </returns>
		public abstract bool CanExecuteUICommand(string commandName);

		/// <summary>
		/// This method executes the UI command via UI callbacks.
		/// </summary>
		/// <param name="comandName">
		/// The name of the command.
		/// </param>
		public abstract void ExecuteUICommand(string comandName);

		/// <summary>
		/// This method determines whether a given command cannot or can execute during a command.
		/// </summary>
		/// <param name="canAccept">
		/// The can accept boolean.
		/// </param>
		public abstract void CanAcceptCommand(bool canAccept);

		/// <summary>
		/// This method is implemented in UICallbacks to execute command from a Modeler background thread.
		/// </summary>
		/// <param name="importCommand">
		/// An EditCommand corresponding to an import command.
		/// </param>
		public abstract void ExecuteOnImportDoWork(Object importCommand);

		/// <summary>
		/// This method connects the duplicate UI.
		/// </summary>
		/// <param name="commandName">
		/// A string the command name.
		/// </param>
		public abstract void ConnectDuplicateUI(string commandName);

		/// <summary>
		/// This method captures the mouse.
		/// </summary>
		public abstract void CaptureMouse();

		/// <summary>
		/// This method releases the mouse.
		/// </summary>
		public abstract void ReleaseMouse();

		/// <summary>
		/// This method gets the left position of the main window in the unit of pixel measured from the left edge of the screen.
		/// </summary>
		/// <returns>
		/// A double corresponding to the left position of the main window in the unit of pixel measured from the left edge of the screen.
		/// </returns>
		public abstract double MainWindowLeft();

		/// <summary>
		/// This method gets the top position of the main window in the unit of pixel measured from the top edge of the screen.
		/// </summary>
		/// <returns>
		/// A double corresponding to the top position of the main window in the unit of pixel measured from the top edge of the screen.
		/// </returns>
		public abstract double MainWindowTop();

		/// <summary>
		/// This method gets the left position of the new window in the unit of pixel measured from the left edge of the screen.
		/// </summary>
		/// <returns>
		/// double corresponding to the left position of the new window in the unit of pixel measured from the left edge of the screen.
		/// </returns>
		public abstract double NewWindowLeft();

		/// <summary>
		/// This method gets the top position of the new window in the unit of pixel measured from the top edge of the screen.
		/// </summary>
		/// <returns>
		/// A double corresponding to the top position of the new window in the unit of pixel measured from the top edge of the screen.
		/// </returns>
		public abstract double NewWindowTop();
	}
}
