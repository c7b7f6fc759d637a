/*
 * Defines the contract through which the core library reaches the hosting application's user
 * interface. That covers windows, viewports, rendering, cursors, messages, command lookup and
 * execution, selection displays and file locations. Most members are abstract, so a concrete host
 * must implement them. The virtual ones supply no-op or placeholder results such as null, zero
 * vectors, false success flags or a scale of 1.0. UI objects travel as object, and three nested
 * classes bundle the inputs of mesh offset and quadizing requests with a field for the result.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// A derived host supplies every abstract member. Only WindowRepaintEnabled and the concrete
    /// helpers near the end hold working code in the base.
    /// </summary>
    public abstract class UICallbackClass
    {
        /// <summary>
        /// Tags a number shown by LoadDoubleWindow or ShowInInfoDisplayNearCursor with the kind of
        /// unit it is measured in; None leaves it without a unit.
        /// </summary>
        [PersistedEnum("psiw.solidsharp.core.uicallbackclass.unittype")]
        public enum UnitType { Length, Angle, Percentage, IntegerValue, None };

        /// <summary>
        /// Bundles smoothing settings, the mesh to work on and a slot for the resulting mesh into
        /// one object with public fields.
        /// </summary>
        public class SmoothMeshInfo : INotifyPropertyChanged
        {
            public double m_centroidStandardDeviation;
            public double m_normalStandardDeviation;
            public int m_subdivisionsAndSmoothingLevels;
            public IwMesh m_meshToOffset;
            public IwMesh m_offsetResult;
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Raises PropertyChanged with the sender given by the caller rather than this object.
            /// The null check skips the raise when nothing has subscribed.
            /// </summary>
            void onPropertyChanged(object sender, string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
                }


            }
        }



        /// <summary>
        /// Passed to OffsetMesh, which returns nothing, so any result goes back through
        /// m_offsetResult. The Percentage property is separate from m_quadSizePercentage.
        /// </summary>
        public class OffsetMeshInfo : INotifyPropertyChanged
        {
            public double m_quadSizePercentage;
            public double m_offsetDistanceAbsolute;
            public double m_clearenceDistanceAbsolute;
            public int m_subdivisionsAndSmoothingLevels;
            public IwMesh m_meshToOffset;
            public double Percentage { get; set; }
            public IwMesh m_offsetResult;
            public event PropertyChangedEventHandler PropertyChanged;
            void onPropertyChanged(object sender, string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        /// <summary>
        /// Shared by QuadizeWithCurvature and ExosideQuadWrap. The quad size can be given as a
        /// percentage or as an absolute value, and the output slot holds a poly-brep rather than a
        /// mesh.
        /// </summary>
        public class QuadizeWithCurvatureInfo : INotifyPropertyChanged
        {
            public bool m_useNewQuadWrap;
            public bool m_useExosideQuadwrap;
            public bool m_convertToFiveSided;
            public bool m_notASolid;
            public bool m_followBoundary;
            public double m_quadSizePercentage;
            public double m_quadSizeAbsolute;
            public double Percentage { get; set; }
            public double m_creaseAngle;
            public IwMesh m_meshToQuadize;
            public IwPolyBrep m_quadizedResult;
            public event PropertyChangedEventHandler PropertyChanged;
            void onPropertyChanged(object sender, string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
                }
            }

        }

        /// <summary>
        /// A plain auto-property that starts as false; the base class stores it but never reads it.
        /// </summary>
        public bool WindowRepaintEnabled { get; set; }

        public abstract double GetApplicationRenderScale();
        public abstract void ShowNamedParameter(CommandWithParameters command, string paramterName);
        public abstract void HideNamedParameter(CommandWithParameters command, string paramterName);
        public abstract IwColor[] GetColorPalatte();
        public abstract void GetHoverHilightColors(out IwColor hoverColor, out IwColor objectHighlightColor, out IwColor subObjectHilight, out IwColor hilightHoverColor);

        public abstract void ResizeViewport(int x, int y, int width, int height);
        public abstract void SetAntialaisingSamples(int samples);
        public abstract void SetOcclusionDarknessScale(double scale);
        public abstract void SetOcclusionSizeScale(double scale);
        /// <summary>
        /// Returns the command as object, so callers must cast it to the host's command type.
        /// </summary>
        public abstract object GetUICommand(String commandName);

        //  Right now, this will do ZoomToFitAll from graphicsdevice, but this may be limiting it.
        public abstract void ZoomToFit();
        public abstract void OffsetMesh(OffsetMeshInfo offsetInfo);
        public abstract void QuadizeWithCurvature(QuadizeWithCurvatureInfo quadizeInfo);
        public abstract void ExosideQuadWrap(QuadizeWithCurvatureInfo quadizeInfo);
        public abstract bool IsSubDCheckingAfterCommandsEnabled();
        /// <summary>
        /// identicalGeometry comes back through an out parameter and tells the caller whether the
        /// constraint update left the geometry unchanged.
        /// </summary>
        public abstract void UpdateSurfaceConstraints(object subDObject, out bool identicalGeometry);
        public abstract void SetConstraintBrepCB(IwBrep newConstraintBrep);
        public abstract void SetUpdatingDisabledObjectViewer(bool disabled);
        public abstract string GetApplicationName();
        public abstract String GetApplicationBuildDate();
        public abstract void AutobackClearAll();
        public abstract void AutobackSaveIfNeeded();
        public abstract void SetOpenFileName(string openFileName);

        public abstract void ErasePrimitiveListInDebugWindow();
        public abstract void ReadPrimitiveListIfDebugWindow();

        public abstract void ReadBrepIfDebugWindow();

        public abstract void ReadPolyBrepIfDebugWindow();
        public abstract void ReadMeshIfDebugWindow();
        public abstract void ToggleSelectionWindow();
        public abstract bool IsSelectionWindowVisible();

        public abstract void ToggleSectionWindow();

        public abstract void ToggleHDRISettingsWindow();

        public abstract bool IsSectionWindowVisible();

        public abstract bool IsHDRISettingsWindowVisible();

        public abstract void ToggleVertexEditorWindow();

        public abstract void ToggleGraphicsToolbarWindow();
        public abstract void SetGraphicsToolbarWindowCommands(bool acceptButtonOn, bool cancelButtonOn);

        public abstract bool IsVertexEditorWindowVisible();

        public abstract void ToggleSubDCheckerWindow();

        public abstract bool IsSubDCheckerWindowVisible();

        public abstract void ToggleAdvancedTriadWindow();

        public abstract bool IsAdvancedTriadWindowVisible();

        public abstract void ToggleSelectionSetsWindow();

        public abstract bool IsSelectionSetsWindowVisible();

        public abstract void ToggleSubDHistoryWindow();

        public abstract bool IsSubDHistoryWindowVisible();
        public abstract void SetColorTheme(UIColorThemeType colorTheme);

        /// <summary>
        /// The default ignores the axis, so a host that does not override it keeps its own up axis.
        /// </summary>
        public virtual void SetWorldUpAxis(int axis) { }
        /// <summary>
        /// The base calls IwAssert.Fails and, if execution continues, reports 1.0 as the pixel size
        /// for any point.
        /// </summary>
        public virtual double GetOnePixelSizeInGetOnePixelSizeInWorldSpace(IwVector3d pointInSpace)
        {
            IwAssert.Fails();
            return 1.0;
        }
        /// <summary>
        /// The default returns null instead of a name, so callers must handle null when the host
        /// does not override it.
        /// </summary>
        public virtual string GetUniqueName(string baseName) { return null; }
        // properties that must be implemented. They swap out the
        // the current window to the same one in a list. For example,
        // the SolidsApp will swap out editWindow1 with editWindow2
        // when the property editWindow = editWindow2 is set.
        public abstract void RunJobWithProgress(BackgroundWorker backgroundWorker, object userdata,
            string progressTitle, bool hideProgressBar = false);
        /// <summary>
        /// Looks a command mode up by its runtime Type and returns it as object.
        /// </summary>
        public abstract object FindCommandMode(Type commandModeType);
        public abstract object CreateTLCommandMode(object commandMode);
        /// <summary>
        /// Every window property is typed as object, so assigning one hands the core's reference to
        /// the host to swap its window.
        /// </summary>
        public abstract object ObjectViewerWindow { get; set; }
        public abstract object GetDockSite();
        public abstract object GetMainWindow();

        public abstract Stream GetResourceStream(string resourcePath);

        public abstract object EditPanelWindow { get; set; }
        public abstract object SelectionFiltersWindow { get; set; }
        public abstract object VertexEditorWindow { get; set; }
        public abstract object SubDCheckerWindow { get; set; }
        public abstract object SectionOptionsWindow { get; set; }

        public abstract object HDRISettingsWindow { get; set; }
        public abstract object AdvancedTriadWindow { get; set; }
        public abstract object SubDHistoryWindow { get; set; }
        public abstract object SelectionSetsWindow { get; set; }
        public abstract object MaterialViewerWindow { get; set; }
        public abstract object QuadizeWithCurvatureWindow { get; set; }
        public abstract object TrackerWindow { get; set; }
        public abstract object ProgressBarWindow { get; set; }
        public abstract object ExportTrackerWindow { get; set; }

        // skip the stuff with widths, it is only used for smart input windows.

        public abstract void SetPropertyGridObject(object obj);
        public abstract void UpdateCommandSelectionListColoring(object attachedUIComponent);

        public abstract void RefreshSoftSelection();
        public abstract void UpdateSubObjectSelectionWindowStatus();

        // s = "ribbon" or "limited" or "full" or "classic"
        public abstract void SetRibbonScale(double ribbonScale);

        public abstract void SetRibbonWindowStatus(string status);

        // gets the current height/width of the main window
        public abstract void GetWindowSize(out double height, out double width);
        /// <summary>
        /// skipModeChange defaults to false, so a plain call also lets the host change its mode.
        /// </summary>
        public abstract void SetEditingObject(object editObject, bool skipModeChange = false);
        public abstract object GetEditingObject();
        public abstract object GetEditingObjectExecutive();
        public abstract void LoadSubObjectContextMenu(object editObject, double x, double y);
        public abstract bool ContextMenuIsOpen();
        public abstract void SetActiveViewportCursor(object cursor);
        public abstract void ClearContextMenu(bool forceNull = false);
        public abstract void LoadNodeContextMenu(object editObject, double x, double y, object placement);
        public abstract void FocusKeyboardOnRibbonWindow();
        /// <summary>
        /// The base only calls IwAssert.Fails, so a host that reaches this without overriding it
        /// hits the assertion.
        /// </summary>
        public virtual void EditSubObject(object subObject)
        {
            IwAssert.Fails();
        }

        // the caller of the ObjectViewer must not use the object
        // returned from this after disabling disposes it.
        public virtual object GetSketchViewingGroup() { return null; }

        public virtual object GetUIGroup(object topLevel) { return null; }

        /// <summary>
        /// The edge is identified by the GUID of its brep plus the edge's unique id. The default
        /// creates nothing and returns null through newSketchEdge.
        /// </summary>
        public virtual void ImportEdgeIntoSketch(Guid brepObjectOfEdge, int uniqueIDOfEdge,
            bool makeEdgeConstruction, bool freezeVertices, out IwSketchEdge newSketchEdge)
        {
            newSketchEdge = null;
        }

        /// <summary>
        /// The default reports a 0 by 0 size.
        /// </summary>
        public virtual IwIntVector2d GetOpenGLWidthAndHeight()
        {
            return new IwIntVector2d(0, 0);
        }

        /// <summary>
        /// Like the size above, the default position is (0, 0).
        /// </summary>
        public virtual IwIntVector2d GetOpenGLLeftAndTop()
        {
            return new IwIntVector2d(0, 0);
        }

        public abstract void SetGraphicsWindow(object window);
        public abstract object GetGraphicsWindow();

        public abstract void DeleteGraphicsWindow(object window);

        /// <summary>
        /// StartRender and EndRender take the same control object and are called as a pair around
        /// drawing.
        /// </summary>
        public abstract void StartRender(Object control, double depthRange);
        public abstract void EndRender(Object control);
        public abstract void ResetDevice(Object control);

        public abstract object GetD3DImage(object control);

        public abstract void RepaintMainWindow();
        public abstract void DisplayError(string aStartText);
        public abstract void DisplayMessage(string header, string aStartText);
        public abstract bool DisplayQuestionMessage(string header, string aStartText);
        public abstract void ObjectViewerDisable(bool disable);
        public abstract void RefreshObjectViewer();
        public abstract void RefreshObjectViewerSelections();
        public abstract void ShowKey(List<Object> keys);
        public abstract void ClearKey();
        public abstract void EndEditing(bool cancelAndRemoveEdits);
        /// <summary>
        /// The default skips the dialog and returns a scale of 1.0, so imported geometry keeps its
        /// dimensions.
        /// </summary>
        public virtual void OpenImportOptionsWindow(IwVector3d dimensions, out double scale)
        {
            scale = 1.0;
        }
        /// <summary>
        /// The bool result says whether a center was found; the out values are read only when it is
        /// true.
        /// </summary>
        public abstract bool GetSubDSelectionCenter(object graphicObject, out IwVector3d center,
                        out int dimension, out IwVector3d dimensionVector);
        /// <summary>
        /// reposition defaults to false, so the window is not moved to x and y unless the caller
        /// asks for it.
        /// </summary>
        public abstract void LoadIntegerWindow(int value, int x, int y, bool reposition = false);
        public abstract void LoadDoubleWindow(double value, int x, int y, UnitType unitType, bool reposition = false);
        public abstract void ShowInInfoDisplayNearCursor(double value, UnitType unitType);

        public abstract void UpdateCurvatureOrDistanceWindow();

        public abstract void SetCurrentSubD(object subd);

        public abstract bool ShowRetopoWarning();

        public abstract void UpdateRetopoVisibility(bool show);

        public abstract void AddBoundaryUpdateList();

        public abstract void DeleteBoundaryUpdateList(bool deleteAll);

        public abstract void UpdateSelectionSetList(bool switchTabToSubd = false, bool switchTabToRefMesh = false);

        public abstract void CloseNumberWindow();


        /// <summary>
        /// Settings persistence is optional; both defaults do nothing.
        /// </summary>
        public virtual void WritePlatformSettingsFile() { }
        public virtual void ReadPlatformSettingsFile() { }

        public abstract string GetCommandTooltip(string cmd);

        public abstract void SetUpDownArrowCursor();
        public abstract void SetBusyCursor();
        public abstract void SetDefaultCursor();
        public abstract void ResetOverrideCursor();


        public virtual void CleanUILayout() { }
        public virtual string GetLastDirectory() { return null; }

        public virtual void SaveLastDirectory(string directoryName) { }

        public virtual void AddRecentDocument(string doc) { }

        /// <summary>
        /// Delegates to AddRecentDocument, so a host that overrides only that method still records
        /// saved documents.
        /// </summary>
        public virtual void AddRecentSavedDocument(string doc)
        {
            AddRecentDocument(doc);
        }

        /// <summary>
        /// Imported documents are not recorded unless a host overrides this.
        /// </summary>
        public virtual void AddRecentImportedDocument(string doc)
        {

        }

        /// <summary>
        /// Returns a folder path that ends in a separator, so callers can append a file name
        /// directly.
        /// </summary>
        public virtual string GetTemporaryFilePath()
        {
            // The system temporary directory is used when it exists.
            // Otherwise fall back to C:\Temp\Cyborg3D\

            string tempDir = System.IO.Path.GetTempPath();
            // Path.GetTempPath can name a folder that does not exist, so the folder is checked
            // before use.
            if(Directory.Exists(tempDir))
            {
                return tempDir;
            }

            string testDir = @"C:\Temp";
            string testDir2 = @"C:\Temp\Cyborg3D";
            // The parent folder is created before the subfolder. Both checks make repeat calls do
            // nothing once the folders exist.
            if (!Directory.Exists(testDir))
                Directory.CreateDirectory(testDir);
            if (!Directory.Exists(testDir2))
                Directory.CreateDirectory(testDir2);
            // The trailing backslash matches the trailing separator that GetTempPath returns.
            return testDir2 + @"\";
        }

        /// <summary>
        /// GetExecutingAssembly is the assembly that holds this class, so the result is that
        /// library's folder.
        /// </summary>
        public string GetExePath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
        public virtual void ShutDownWithMessage(string message) { }

        /// <summary>
        /// The default reports failure with both breps null; callers must check success before
        /// using them.
        /// </summary>
        public virtual void GetBrepsForShelling(IwTArray<string> persistentReferenceIds,
            out IwBrep brepToShell, out IwBrep shellFacesBrep, out bool success)
        {
            brepToShell = null;
            shellFacesBrep = null;
            success = false;
        }

        public virtual void SetApplicationName(string newName) { }

        /// <summary>
        /// Returns the same folder as GetExePath but can be overridden.
        /// </summary>
        public virtual String GetApplicationDirectory()
        { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }

        public virtual void SetStatusBarColor(IwVector3d color) { }

        public virtual void SetCommandPanelScale(double commandPanelScale) { }

        public virtual void SetRibbonLayout(bool useSimplifiedLayout) { }

        public virtual void SetRibbonUserInterfaceDensity(int density) { }

        /// <summary>
        /// success reports whether a plane was obtained, and place is read only when it is true.
        /// optCallingCommand names the command that asked.
        /// </summary>
        public abstract void GetConstructionPlane(out bool success, out IwAxis2Placement place,
            string optCallingCommand);
        /// <summary>
        /// The surfaces or wire breps, transforms and persistent ids come back as separate arrays
        /// alongside a success flag.
        /// </summary>
        public abstract void GetSurfacesForConstraint(IwBrep brep, out bool success, out IwTArray<object> surfacesOrWireBreps,
            out IwTArray<IwAxis2Placement> assemTransforms, out IwTArray<string> persistentIds);

        public abstract void GetPlanesForConstraint(IwBrep brep, out bool success, out IwTArray<IwSurface> constraintSurfaces,
            out IwTArray<string> persistentIds);

        public abstract void GetCurvesForConstraint(out bool success, out IwTArray<IwCurve> curves, out IwAxis2Placement plane);

        public abstract void GetUpdatedSurfacesForConstraint(object subDObject, IwBrep brep, out bool success,
            out IwTArray<object> surfacesOrWireBreps, out IwTArray<string> persistentIds);
        public abstract void UpdateSelectionUI(object editPanelObj);
        public abstract void AddTextureFromHDRI(object hdriImage, bool recomputeDiffuseMap, bool recomputeSpecularMape);
        /// <summary>
        /// Returns an IDisposable handle for the new texture and reports the image width and height
        /// through out parameters.
        /// </summary>
        public abstract IDisposable AddTextureFromStream(MemoryStream memStream, out int width, out int height);
        public virtual void OnRepaintAllViews() { }

        public abstract void UpdateAdvancedAndTriad();

        public abstract void SetSelectionViewerStatus(string status);

        public abstract void LoadSelectionInformation();

        public abstract void RefreshSelectionInformation();

        public virtual void LoadLastEditedModel() { }

        public virtual void LoadCurvatureDisplayWindow() { }

        public virtual void CloseCurvatureDisplayWindow() { }

        public virtual void LoadDistanceDisplayWindow() { }

        public virtual void CloseDistanceDisplayWindow() { }

        public virtual void LoadDraftAnalysisDisplayWindow() { }

        public virtual void CloseDraftAnalysisDisplayWindow() { }

        public virtual void SetSubObjectSelectionType(TopologyType newSelType) { }

        public abstract void LoadObjectLevelSelection(object graphicObject, object action);

        public abstract IwTArray<string> GetAllCommandUINames();

        public abstract object GetCommandByName(string commandLabel);

        /// <summary>
        /// Command execution is split into a check and a run, with a separate pair for UI commands
        /// below.
        /// </summary>
        public abstract bool CanExecuteCommand(string commandName);

        public abstract void ExecuteCommand(string comandName);

        public abstract bool CanExecuteUICommand(string commandName);

        public abstract void ExecuteUICommand(string comandName);

        public abstract void CanAcceptCommand(bool canAccept);

        public abstract void ExecuteOnImportDoWork(object importCommand);

        public abstract void ConnectDuplicateUI(string commandName);

        /// <summary>
        /// CaptureMouse and ReleaseMouse are called as a pair around a drag.
        /// </summary>
        public abstract void CaptureMouse();

        public abstract void ReleaseMouse();

        /// <summary>
        /// Freezing and unfreezing the cursor are optional; both defaults do nothing.
        /// </summary>
        public virtual void FreezeAppCursor() { }
        public virtual void UnFreezeAppCursor() { }

        /// <summary>
        /// Returns the left position for a new window as a double, with NewWindowTop giving the
        /// top.
        /// </summary>
        public abstract double NewWindowLeft();

        public abstract double NewWindowTop();
    }
}
