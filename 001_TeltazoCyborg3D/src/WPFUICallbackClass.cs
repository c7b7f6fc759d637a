/*
 * Implements every UI callback the modeling core relies on, backing each one with the WPF ribbon
 * main window, the docking site, the hosted OpenGL viewport and the shared state in GlobalUI and
 * Global. Most tool windows live in GlobalUI fields, and each toggle/visible pair treats a
 * non-null field as "open", so closing a window also nulls its field. Long jobs run on a
 * BackgroundWorker while RunJobWithProgress pumps the dispatcher until the completion handler sets
 * a static flag. Entering and leaving edit mode (SetEditingObject, DisableEditing) rewires the
 * edit panel, triad selection events and gizmo visibility. Autobackup writes time-stamped copies
 * beside the saved file and prunes the oldest subfolders of that backup directory.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.IO;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.WPFTopLevel;
using Teltazo.WPFMesh;
using Teltazo.WPFSubD;
using Teltazo.WPFSketch;
using ActiproSoftware.Windows.Themes;
using Teltazo.WPFCommon;
using System.Threading;
using System.ComponentModel;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using System.Windows.Controls;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using System.Windows.Media;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.UI;
using Teltazo.WPFRevEng;
using Point = System.Windows.Point;
using Button = ActiproSoftware.Windows.Controls.Ribbon.Controls.Button;
using ContextMenu = ActiproSoftware.Windows.Controls.Ribbon.Controls.ContextMenu;
using Separator = ActiproSoftware.Windows.Controls.Ribbon.Controls.Separator;
using Teltazo.OpenGL;
using ActiproSoftware.Windows.Controls.Docking;
using System.Linq;

namespace Teltazo.Cyborg3D
{
    /// <summary>
    /// Concrete UICallbackClass for the WPF front end. It keeps little state of its own, apart from
    /// a few auto-properties and static fields for autobackup timing and background-job completion,
    /// and otherwise forwards to GlobalUI, Global and the native graphics interface IwgfxInterface.
    /// </summary>
    public class WPFUICallbackClass : UICallbackClass
    {
        public WPFUICallbackClass()
        {
            // Repaints are enabled from construction; RepaintMainWindow checks this flag before
            // repainting all views and refocusing the ribbon window.
            WindowRepaintEnabled = true;
        }
        public override void OffsetMesh(OffsetMeshInfo offsetInfo)
        {
            // Any call lands in an assertion failure and performs no offset.
            IwAssert.Fails();
        }

        public override IwIntVector2d GetOpenGLWithAndHeight()
        {
            // Walks from the active viewport's graphics control to the OpenGL user control hosted
            // in its WindowsFormsHost; this assumes the viewport's control was made by
            // MakeGraphicsWindow, which supplies an OpenGLControl.
            var openGLControl = Global.ActiveViewport.m_GfxControl as OpenGLControl;
            var openGLUserControl = openGLControl.windowsFormsHost1.Child as OpenGLUserControl;
            // The size is read from the hosted WinForms control, so it is in that control's
            // integer pixel units, not in WPF device-independent units.
            return new IwIntVector2d(openGLUserControl.Width, openGLUserControl.Height);
        }
        public override void OpenImportOptionsWindow(IwVector3d dimensions)
        {
            GlobalUI.OpenImportOptionsWindow(dimensions);
        }

        public override void WritePlatformSettingsFile()
        {
            UISubdApplicationCommands.WritePlatformSettingsFile();
        }

        public override void CleanUILayout()
        {
            GlobalUI.RibbonWindowArtToPart.CleanUILayout();
        }
        public override string GetLastDirectory()
        {
            // Returns null, so callers see no remembered directory; SaveLastDirectory below stores
            // nothing, so this never changes.
            return null;
        }

        public override void SaveLastDirectory(string directoryName)
        {
        }

        public override void AddRecentDocument(string doc)
        {
            // The recent-documents manager is keyed by URI, so doc must be an absolute path or URI
            // string; System.Uri throws UriFormatException for a relative path. The list is saved
            // right after each addition.
            GlobalUI.RecentDocManager.NotifyDocumentOpened(new System.Uri(doc));
            GlobalUI.SaveRecentDocuments();
        }

        /// <summary>
        /// The setter casts with 'as', so assigning anything that is not an ObjectViewer stores
        /// null in GlobalUI instead of throwing; the other GlobalUI-backed window properties below
        /// follow the same pattern with their own window types.
        /// </summary>
        public override object ObjectViewerWindow
        {
            get
            {
                return GlobalUI.ObjectViewerWindow;
            }

            set
            {
                GlobalUI.ObjectViewerWindow = value as ObjectViewer;
            }
        }

        public override object HistoryViewerWindow
        {
            get
            {
                return GlobalUI.HistoryViewerWindow;
            }

            set
            {
                GlobalUI.HistoryViewerWindow = value as HistoryViewer;
            }
        }

        public override Window SelectionFiltersWindow
        {
            get
            {
                return GlobalUI.SelectionFiltersWindow;
            }

            set
            {
                GlobalUI.SelectionFiltersWindow = value as WpfSelectionFiltersWindow;
            }
        }

        /// <summary>
        /// Auto-property kept on this instance; it is separate from GlobalUI.VertexEditorWindow,
        /// which ToggleVertexEditorWindow and IsVertexEditorWindowVisible use.
        /// </summary>
        public override Window VertexEditorWindow { get; set; }


        /// <summary>
        /// Auto-property on this instance, separate from GlobalUI.SubDCheckerWindow, which the SubD
        /// checker toggle and visibility query use.
        /// </summary>
        public override Window SubDCheckerWindow { get; set; }

        public override Window SectionOptionsWindow
        {
            get
            {
                return GlobalUI.SectionOptionsWindow;
            }

            set
            {
                GlobalUI.SectionOptionsWindow = value as WpfSectionWindow;
            }
        }

        public override Window HDRISettingsWindow
        {
            get
            {
                return GlobalUI.HDRISettingsWindow;
            }
            set
            {
                GlobalUI.HDRISettingsWindow = value as WpfHDRISettingsWindow;
            }
        }

        public override Window AdvancedTriadWindow
        {
            get
            {
                return GlobalUI.AdvancedTriadWindow;
            }
            set
            {
                GlobalUI.AdvancedTriadWindow = value as WpfAdvancedTriadWindow;
            }
        }
        /// <summary>
        /// Auto-property on this instance; the history toggle and visibility query work on
        /// GlobalUI.SubDHistoryWindow instead.
        /// </summary>
        public override Window SubDHistoryWindow
        {
            get;
            set;
        }

        /// <summary>
        /// Auto-property on this instance; the selection-sets toggle and visibility query work on
        /// GlobalUI.SelectionSetsWindow instead.
        /// </summary>
        public override Window SelectionSetsWindow
        {
            get;
            set;
        }

        public override object MaterialViewerWindow
        {
            get
            {
                return GlobalUI.MaterialViewerWindow;
            }

            set
            {
                GlobalUI.MaterialViewerWindow = value as Teltazo.WPFTopLevel.MaterialViewer;
            }
        }

        public override Window QuadizeWithCurvatureWindow
        {
            get
            {
                return GlobalUI.QuadizeWithCurvatureWindow;
            }
            set
            {
                GlobalUI.QuadizeWithCurvatureWindow = value as WpfQuadizeWithCurvature;
            }
        }

        public override Window TrackerWindow
        {
            get
            {
                return GlobalUI.TrackerWindow;
            }
            set
            {
                GlobalUI.TrackerWindow = value as ImportCadTracker;
            }
        }

        /// <summary>
        /// Auto-property on this instance; RunJobWithProgress and the worker handlers create,
        /// update and close GlobalUI.ProgressBarWindow, not this one.
        /// </summary>
        public override Window ProgressBarWindow
        {
            get;
            set;
        }

        public override Window ExportTrackerWindow
        {
            get
            {
                return GlobalUI.ExportTrackerWindow;
            }
            set
            {
                GlobalUI.ExportTrackerWindow = value as ExportTracker;
            }
        }

        public override void ShutDownWithMessage(string message)
        {
            // MessageBox.Show blocks until the user dismisses it, so the shutdown request is only
            // issued afterwards; Application.Shutdown then ends the WPF application.
            MessageBox.Show(message);
            System.Windows.Application.Current.Shutdown();
        }

        public override void SetRepaintAllViewsDisabled(bool flagValue)
        {
            Global.RepaintAllViewsDisabled = flagValue;
        }

        public override void SaveCommandDialogDefaults()
        {
            Global.SaveCommandDialogDefaults();
        }

        /// <summary>
        /// Command dialog defaults are keyed by one string that combines the command name and the
        /// parameter; these five methods only forward to Global, which holds the stored values.
        /// </summary>
        public override void AddCommandDialogDefault(string cmdNamePlusParameter, object defaultValue)
        {
            Global.AddCommandDialogDefault(cmdNamePlusParameter, defaultValue);
        }

        public override void RemoveCommandDialogDefault(string cmdNamePlusParameter)
        {
            Global.RemoveCommandDialogDefault(cmdNamePlusParameter);
        }

        public override void RemoveAllCommandDialogDefaults()
        {
            Global.RemoveAllCommandDialogDefaults();
        }

        public override object GetCommandDialogDefaultValue(string cmdNamePlusParameter)
        {
            return Global.GetCommandDialogDefaultValue(cmdNamePlusParameter);
        }

        public override void QuadizeWithCurvature(QuadizeWithCurvatureInfo quadSizeInfo)
        {
            // A new window is made when none exists or when the stored one is no longer loaded,
            // for example after it was closed, so the job below is never added to a closed window.
            if (GlobalUI.QuadizeWithCurvatureWindow == null)
            {
                GlobalUI.QuadizeWithCurvatureWindow = new WpfQuadizeWithCurvature();
            }
            else if (!GlobalUI.QuadizeWithCurvatureWindow.IsLoaded)
            {
                GlobalUI.QuadizeWithCurvatureWindow = new WpfQuadizeWithCurvature();
            }

            // The bounding box of the mesh to be quadized supplies the scale: its diagonal length
            // is the reference that the percentage is applied to.
            IwExtent3d extentsToQuad = quadSizeInfo.m_meshToQuadize.GetOrCalculateBoundingBox(false);
            // Worked example: a 300 mm diagonal with m_quadSizePercentage 5 gives 300 * 5 / 150 =
            // 10, which is written back into m_quadSizeAbsolute before the job is queued, so the
            // window receives the absolute size.
            double quadSize = (extentsToQuad.DiagonalVector.Length()*quadSizeInfo.m_quadSizePercentage) / 150;
            quadSizeInfo.m_quadSizeAbsolute = quadSize;

            GlobalUI.QuadizeWithCurvatureWindow.AddJob(quadSizeInfo);

            // The window is only shown when the main ribbon window exists, but BeginQuadize runs
            // either way, so the job still starts when there is no main window to show it over.
            if (GlobalUI.RibbonWindowArtToPart != null)
            {
                GlobalUI.QuadizeWithCurvatureWindow.Show();
            }

            GlobalUI.QuadizeWithCurvatureWindow.BeginQuadize();
        }

        public override void ZoomToFit()
        {
            Global.ActiveViewport.Zoom(false, false);
        }

        public override bool IsSubDCheckingAfterCommandsEnabled()
        {
            return Global.PlatformSettings.EnableSubDCheckingAfterCommands;
        }

        public override void UpdateSurfaceConstraints(object subDObject, out Boolean identicalGeometry)
        {
            identicalGeometry = false;
        }

        public override string GetLocalUserAppDataPath()
        {
            return GlobalUI.GetLocalUserAppDataPath();
        }

        public override void SetConstraintBrepCB(IwBrep newConstraintBrep)
        {
            // Acts only when the object being edited is a SubD. A non-null brep becomes its
            // constraint; null clears the existing constraint.
            VPGASubDObject sObject = Global.CurrentEditingObject as VPGASubDObject;
            if (sObject != null)
            {
                if (newConstraintBrep != null)
                {
                    sObject.SetConstraintBrep(newConstraintBrep);
                }
                else
                {
                    // Clearing path: the constraint geometry is disposed and dropped, then every
                    // graph input of the node is removed so nothing still feeds the old
                    // constraint; when IwgfxInterface reports GetUsingSolidworks, the null is also
                    // passed to the SubD executive.
                    if (sObject.ConstraintGeometry != null)
                    {
                        sObject.ConstraintGeometry.Dispose();
                        sObject.ConstraintGeometry = null;
                    }
                    ((Node)sObject).RemoveAllInputs();
                    if (IwgfxInterface.GetUsingSolidworks())
                    {
                        sObject.SubDExec.SetConstraintBrep(newConstraintBrep);
                    }
                }
            }
        }

        public override void SetApplicationName(string newName)
        {
            GlobalUI.ApplicationName = newName;
        }

        public override string GetApplicationName()
        {
            return GlobalUI.ApplicationName;
        }

        public override string GetApplicationBuildDate()
        {
            return GlobalUI.ApplicationBuildDate;
        }

        public override void AutobackClearAll()
        {
            // A null or empty SaveFileName means there is no saved file and so no backup folder
            // next to it; both cases return without touching the disk.
            if (Global.SaveFileName is null)
            {
                return;
            }
            if (Global.SaveFileName.Length == 0)
            {
                return;
            }
            var dir = Path.GetDirectoryName(Global.SaveFileName);
            // The backup folder sits next to the saved file: dir\part.Cyborg3d gives
            // dir\AutobackFiles, the same folder AutobackSaveIfNeeded writes into.
            string fileBase = dir + @"\AutobackFiles";
            if (Directory.Exists(fileBase))
            {
                // The recursive delete removes every backup in the folder; the calling thread then
                // pauses one second before returning.
                Directory.Delete(fileBase, true);
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Static, so the backup timer and remembered file name are shared by every instance.
        /// lastAutobackTime starts at type initialization and lastSaveFileName starts null, so the
        /// first backup needs one full interval to pass and then one more eligible call with the
        /// same file name.
        /// </summary>
        static DateTime lastAutobackTime = DateTime.Now;
        static string lastSaveFileName = null;

        /// <summary>
        /// Called repeatedly; it writes a backup only when autobackup is on, at least
        /// AutobackupInterval minutes have passed since the last attempt, and the saved file name
        /// matches the one seen on the previous eligible attempt.
        /// </summary>
        public override void AutobackSaveIfNeeded()
        {
            if (Global.PlatformSettings.AutobackupIsOn == false)
            {
                return;
            }

            //Force the file to be autobacked if there is anything others at all
            Global.OpenContext.IsContextModified = true;

            // The modified flag above is set before the interval check, so every call marks the
            // open context as modified, even calls that return early.
            DateTime currentTime = DateTime.Now;
            TimeSpan diff = currentTime - lastAutobackTime;
            // Example: interval 10, last attempt at 9:00, a call at 9:07 gives 7 < 10 and returns;
            // a call at 9:12 goes on to the backup steps.
            if (diff.TotalMinutes < Global.PlatformSettings.AutobackupInterval)
            {
                return;
            }

            // The current status text is captured so the outer finally can restore it after the
            // backup message replaces it.
            string saveOldLabel = GlobalUI.RibbonWindowArtToPart.myStatusLabel.Content as string;

            try
            {
                // The timer is reset before the file-name checks, so an attempt that stops because
                // there is no file or because the file changed still waits a full interval before
                // the next try.
                lastAutobackTime = currentTime;

                if (Global.SaveFileName == null)
                {
                    return;
                }
                if (Global.SaveFileName.Length < 1)
                {
                    return;
                }
                // After a file change the first eligible attempt only records the new name; the
                // backup for that file is written on the next eligible attempt, one interval
                // later.
                if (Global.SaveFileName != lastSaveFileName)
                {
                    //Switch files if user has switched files!
                    lastSaveFileName = Global.SaveFileName;
                    return;
                }

                // The stamp is the long time plus the short date, with ':' and '/' turned into '_'
                // and spaces removed so it can sit in a file name; the exact text follows the
                // current culture, e.g. a time of 3:05:09 PM becomes 3_05_09PM.
                string autoTime = currentTime.ToLongTimeString() + "_" + currentTime.ToShortDateString();
                autoTime = autoTime.Replace(':', '_');
                autoTime = autoTime.Replace('/', '_');
                autoTime = autoTime.Replace(" ", "");

                string baseDir = Path.GetDirectoryName(Global.SaveFileName);
                string autoFilePath = null;
                // The extension check is case-sensitive. A native file keeps its full name after
                // the stamp (stamp + part.Cyborg3d); any other name becomes
                // name_stamp.Cyborg3d_Doc, so part.stl gives part_<stamp>.Cyborg3d_Doc.
                if (Global.SaveFileName.EndsWith(".Cyborg3d"))
                {
                    autoFilePath = baseDir + @"\AutobackFiles\" + autoTime + Path.GetFileName(Global.SaveFileName);
                }
                else
                {
                    autoFilePath = baseDir + @"\AutobackFiles\" + Path.GetFileNameWithoutExtension(Global.SaveFileName) + '_' + autoTime + ".Cyborg3d_Doc";
                }

                // SaveFileName is pointed at the backup path only for the save and restored in the
                // inner finally, so the document's own file name stays the same even if saving
                // throws.
                string oldSaveFileName = Global.SaveFileName;
                Global.SaveFileName = autoFilePath;

                GlobalFramework.UICallback.SetBusyCursor();

                bool breakAllExternalReferences = true;
                // The prepare step returns the path actually used, which replaces autoFilePath for
                // the status message, the directory creation and the save.
                autoFilePath = UISubdApplicationCommands.CleanupAndPrepareToSaveCyborgPart(autoFilePath, breakAllExternalReferences);

                GlobalFramework.UICallback.SetRibbonWindowStatus("Automatic backup to : " + autoFilePath);
                GlobalFramework.UICallback.RepaintMainWindow();

                try
                {
                    string autoDir = Path.GetDirectoryName(autoFilePath);
                    // The AutobackFiles folder is created on demand, and the thread then pauses
                    // three seconds before the first save into it.
                    if (!Directory.Exists(autoDir))
                    {
                        Directory.CreateDirectory(autoDir);
                        Thread.Sleep(3000);
                    }
                    UISubdApplicationCommands.SaveCyborgPart(autoFilePath);
                }
                catch (Exception exc)
                {
                    // A failed save is only written to the console; pruning below still runs
                    // afterwards.
                    Console.WriteLine(exc.ToString());
                }
                finally
                {
                    Global.SaveFileName = oldSaveFileName;
                    GlobalFramework.UICallback.SetDefaultCursor();
                }

                //delete old backup files over the maximum limit.
                string fileBase = baseDir + @"\AutobackFiles";
                // Pruning counts subdirectories of the backup folder, not files, against
                // AutomackupMaxNumber. If the folder does not exist, GetDirectories throws and the
                // outer catch ends the call without further work.
                var fileList = Directory.GetDirectories(fileBase);
                while (fileList.Length > Global.PlatformSettings.AutomackupMaxNumber)
                {
                    // Each pass scans linearly for the earliest creation time, deletes that folder
                    // with its contents and lists again; 12 folders with a limit of 10 take two
                    // passes.
                    string oldestFolderName = null;
                    DateTime oldestDate = DateTime.Now;
                    foreach (string fileName in fileList)
                    {
                        DateTime creationDate = Directory.GetCreationTime(fileName);
                        if (oldestFolderName == null)
                        {
                            oldestFolderName = fileName;
                            oldestDate = creationDate;
                        }
                        else
                        {
                            if (creationDate < oldestDate)
                            {
                                oldestFolderName = fileName;
                                oldestDate = creationDate;
                            }
                        }
                    }

                    // Null only when the listing is empty, which the loop condition allows only
                    // for a limit below zero; the break keeps that case from looping forever.
                    if (oldestFolderName is null)
                    {
                        break;
                    }

                    Directory.Delete(oldestFolderName, true);
                    Thread.Sleep(100);
                    fileList = Directory.GetDirectories(fileBase);
                }
            }
            catch
            {
                // Any exception in the backup, pruning or status steps ends the call here; the
                // finally still puts the old status text back.
                return;
            }
            finally
            {
                GlobalFramework.UICallback.SetRibbonWindowStatus(saveOldLabel);
            }
        }

        public override void SetOpenFileName(string openFileName)
        {
            // Title example: application name X with file part.Cyborg3d gives "X  (part.Cyborg3d)"
            // with two spaces; a null or empty name gives the "not yet saved to file" suffix
            // instead.
            if ((openFileName is not null) && (openFileName.Length > 0))
            {
                GlobalUI.RibbonWindowArtToPart.ApplicationName = GlobalUI.ApplicationName + "  (" + openFileName + ')';
            }
            else
            {
                GlobalUI.RibbonWindowArtToPart.ApplicationName = GlobalUI.ApplicationName + "  (not yet saved to file)";
            }
        }

        public override void ErasePrimitiveListInDebugWindow()
        {
            // Writes the viewport's primitive lists to PrimitiveLists.bin in the local app-data
            // path; the file name is appended without a separator, so the path returned by
            // GetLocalUserAppDataPath must already end with one.
            Viewport.SavePrimitiveLists(GlobalFramework.UICallback.GetLocalUserAppDataPath() + @"PrimitiveLists.bin");
        }

        public override void ReadPrimitiveListIfDebugWindow()
        {
        }

        public override void ToggleSelectionWindow()
        {
            // A non-null GlobalUI field is the only "open" marker: closing also nulls it, so
            // IsSelectionWindowVisible reports false and the next toggle creates a fresh window.
            // Closing the window some other way does not reset the field here.
            if (GlobalUI.SelectionFiltersWindow is not null)
            {
                GlobalUI.SelectionFiltersWindow.Close();
                GlobalUI.SelectionFiltersWindow = null;
                return;
            }
            GlobalUI.SelectionFiltersWindow = new WpfSelectionFiltersWindow();
            // The main ribbon window becomes the owner, so in WPF the tool window stays above it
            // and is minimized and closed with it.
            GlobalUI.SelectionFiltersWindow.Owner = GlobalFramework.UICallback.GetMainWindow() as Window;
            GlobalUI.SelectionFiltersWindow.Show();
        }

        public override bool IsSelectionWindowVisible()
        {
            return GlobalUI.SelectionFiltersWindow is not null;
        }

        public override void ToggleSectionWindow()
        {
            if (GlobalUI.SectionOptionsWindow is not null)
            {
                GlobalUI.SectionOptionsWindow.Close();
                GlobalUI.SectionOptionsWindow = null;
                return;
            }
            GlobalUI.SectionOptionsWindow = new WpfSectionWindow();
            GlobalUI.SectionOptionsWindow.Owner = GlobalFramework.UICallback.GetMainWindow() as Window;
            GlobalUI.SectionOptionsWindow.Show();
        }

        public override void ToggleHDRISettingsWindow()
        {
            if (GlobalUI.HDRISettingsWindow is not null)
            {
                GlobalUI.HDRISettingsWindow.Close();
                GlobalUI.HDRISettingsWindow = null;
                return;
            }
            GlobalUI.HDRISettingsWindow = new WpfHDRISettingsWindow();
            GlobalUI.HDRISettingsWindow.Owner = GlobalFramework.UICallback.GetMainWindow() as Window;
            // The HDRI settings window is also Topmost, so it stays above all windows, not only
            // above its owner.
            GlobalUI.HDRISettingsWindow.Topmost = true;
            GlobalUI.HDRISettingsWindow.Show();
        }

        public override bool IsSectionWindowVisible()
        {
            return GlobalUI.SectionOptionsWindow is not null;
        }

        public override bool IsHDRISettingsWindowVisible()
        {
            return GlobalUI.HDRISettingsWindow is not null;
        }

        public override void ToggleVertexEditorWindow()
        {
            if (GlobalUI.VertexEditorWindow is not null)
            {
                GlobalUI.VertexEditorWindow.Close();
                GlobalUI.VertexEditorWindow = null;
                return;
            }
            GlobalUI.VertexEditorWindow = new WpfVertexEditorWindow();
            GlobalUI.VertexEditorWindow.Owner = GlobalFramework.UICallback.GetMainWindow() as Window;
            GlobalUI.VertexEditorWindow.Show();
        }

        public override void ToggleSubDCheckerWindow()
        {
            if (GlobalUI.SubDCheckerWindow is not null)
            {
                GlobalUI.SubDCheckerWindow.Close();
                GlobalUI.SubDCheckerWindow = null;
                return;
            }
            GlobalUI.SubDCheckerWindow = new WpfSubDCheckerWindow();
            GlobalUI.SubDCheckerWindow.Owner = GlobalFramework.UICallback.GetMainWindow() as Window;
            GlobalUI.SubDCheckerWindow.Show();
        }

        public override bool IsSubDCheckerWindowVisible()
        {
            return GlobalUI.SubDCheckerWindow is not null;
        }

        public override bool IsVertexEditorWindowVisible()
        {
            return GlobalUI.VertexEditorWindow is not null;
        }

        public override bool IsAdvancedTriadWindowVisible()
        {
            return GlobalUI.AdvancedTriadWindow is not null;
        }

        public override void ToggleAdvancedTriadWindow()
        {
            if (GlobalUI.AdvancedTriadWindow is not null)
            {
                GlobalUI.AdvancedTriadWindow.Close();
                GlobalUI.AdvancedTriadWindow = null;
                return;
            }
            GlobalUI.AdvancedTriadWindow = new WpfAdvancedTriadWindow();
            GlobalUI.AdvancedTriadWindow.Owner = GlobalFramework.UICallback.GetMainWindow() as Window;
            GlobalUI.AdvancedTriadWindow.Show();
        }
        public override bool IsSubDHistoryWindowVisible()
        {
            return GlobalUI.SubDHistoryWindow is not null;
        }

        public override void ToggleSubDHistoryWindow()
        {
            if (GlobalUI.SubDHistoryWindow is not null)
            {
                GlobalUI.SubDHistoryWindow.Close();
                GlobalUI.SubDHistoryWindow = null;
                return;
            }
            // The SubD history and selection-set windows are created with TopLevel = true and
            // without an owner, unlike the other tool windows toggled here.
            GlobalUI.SubDHistoryWindow = new ScriptPlayer();
            GlobalUI.SubDHistoryWindow.TopLevel = true;
            GlobalUI.SubDHistoryWindow.Show();

        }
        public override bool IsSelectionSetsWindowVisible()
        {
            return GlobalUI.SelectionSetsWindow is not null;
        }

        public override void ToggleSelectionSetsWindow()
        {
            if (GlobalUI.SelectionSetsWindow is not null)
            {
                GlobalUI.SelectionSetsWindow.Close();
                GlobalUI.SelectionSetsWindow = null;
                return;
            }
            GlobalUI.SelectionSetsWindow = new UISelectionSetManager();
            GlobalUI.SelectionSetsWindow.TopLevel = true;
            GlobalUI.SelectionSetsWindow.Show();
        }

        public override void SetColorTheme(UIColorThemeType colorTheme)
        {
            // Each theme sets three things together: the dock site background brush, the Actipro
            // theme on the main window and the theme name stored in GlobalUI.RibbonTheme; any
            // other enum value changes nothing.
            if (colorTheme == UIColorThemeType.ColorTheme_Brown)
            {
                GlobalUI.Docksite.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("DimGray");
                ThemeManager.SetTheme(GlobalUI.RibbonWindowArtToPart, ThemeName.Brown.ToString());
                GlobalUI.RibbonTheme = ThemeName.BrownMainWindowBackground.ToString();
            }
            else if (colorTheme == UIColorThemeType.ColorTheme_Grey)
            {
                GlobalUI.Docksite.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("WhiteSmoke");
                ThemeManager.SetTheme(GlobalUI.RibbonWindowArtToPart, ThemeName.Office2013Light.ToString());
                GlobalUI.RibbonTheme = ThemeName.Office2013LightMainWindowBackground.ToString();
            }

        }

        /// <summary>
        /// BackgroundWorker raises ProgressChanged on the synchronization context that called
        /// RunWorkerAsync, so when the job was started from the UI thread this may touch the
        /// progress window; e.UserState must be non-null because ToString is called on it.
        /// </summary>
        private static void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (GlobalUI.ProgressBarWindow != null)
            {
                GlobalUI.ProgressBarWindow.SetPercentage(e.ProgressPercentage, e.UserState.ToString());
                GlobalUI.ProgressBarWindow.Refresh();
            }
        }

        /// <summary>
        /// Cleared by RunJobWithProgress, set by bw_RunJobCompleted and polled by the waiting loop;
        /// being static, it is shared by every call.
        /// </summary>
        public static bool RunJobCompleted = false;

        /// <summary>
        /// Worker body that reports progress at 2, 85 and 100 percent with 10 ms pauses in between,
        /// after setting up an IwProgressPrinter on the same worker.
        /// </summary>
        private static void bw_RunJob(object sender, DoWorkEventArgs e)
        {
            object X = e.Argument;
            var localBackgroundWorker = sender as BackgroundWorker;
            var progressPrinter = new IwProgressPrinter(sender as BackgroundWorker);

            progressPrinter.SetCurrentOuterTask("Reading STL File", 0, 100.0);
            progressPrinter.SetCurrentTask("Reading STL File", 2, 85);
            localBackgroundWorker.ReportProgress(2, "Reading OBJ File");
            Thread.Sleep(10);

            localBackgroundWorker.ReportProgress(85, "Creating Graphics");
            Thread.Sleep(10);

            localBackgroundWorker.ReportProgress(100, "Graphics Created");
            Thread.Sleep(10);
        }

        /// <summary>
        /// Undoes what RunJobWithProgress set up: re-enables and refreshes the object viewer,
        /// refreshes the object and history viewers, unfreezes and resets the cursor and closes the
        /// progress window, and only then sets RunJobCompleted so the waiting loop exits.
        /// </summary>
        private static void bw_RunJobCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            if (GlobalFramework.UICallback.ObjectViewerWindow is Teltazo.WPFTopLevel.ObjectViewer)
            {
                (GlobalFramework.UICallback.ObjectViewerWindow as Teltazo.WPFTopLevel.ObjectViewer).UpdatingDisabled = false;
                (GlobalFramework.UICallback.ObjectViewerWindow as Teltazo.WPFTopLevel.ObjectViewer).ContainerChanged();
            }
            GlobalFramework.UICallback.RefreshObjectAndHistoryViewer();
            GlobalUI.UnFreezeAppCursor();
            GlobalFramework.UICallback.SetDefaultCursor();

            if (GlobalUI.ProgressBarWindow != null)
            {
                GlobalUI.ProgressBarWindow.Close();
                GlobalUI.ProgressBarWindow = null;
            }
            RunJobCompleted = true;
        }

        /// <summary>
        /// Starts the worker and does not return until its completion handler has run, pumping the
        /// dispatcher meanwhile so the UI keeps handling input and progress updates.
        /// </summary>
        public override void RunJobWithProgress(BackgroundWorker backgroundWorker, Object userData, string progressTitle, bool hideProgressBar = false)
        {
            GlobalFramework.UICallback.SetBusyCursor();

            GlobalUI.FreezeAppCursor();

            backgroundWorker.WorkerReportsProgress = true;
            // The progress window is only created when called on the application's dispatcher
            // thread; from any other thread the job runs without one and bw_ProgressChanged finds
            // no window to update.
            if (System.Windows.Application.Current is not null && System.Windows.Application.Current.Dispatcher.Thread == Thread.CurrentThread)
            {
                GlobalUI.ProgressBarWindow = new WpfProgressBar(backgroundWorker);
                GlobalUI.ProgressBarWindow.Title = progressTitle;
                // With hideProgressBar the window still exists and receives percentages; it is
                // just never shown.
                if (hideProgressBar == false)
                {
                    GlobalUI.ProgressBarWindow.Show();
                }
                backgroundWorker.WorkerReportsProgress = true;
            }
            backgroundWorker.WorkerSupportsCancellation = true;
            // Each call adds both handlers to the worker passed in, so a fresh BackgroundWorker is
            // needed per job or its handlers would run more than once.
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunJobCompleted);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            // The flag is cleared before RunWorkerAsync, so a completion that arrives before the
            // loop below starts is not overwritten.
            RunJobCompleted = false;
            backgroundWorker.RunWorkerAsync(userData);
            // The throwaway Button only supplies the current thread's Dispatcher. Invoking an
            // empty delegate at Background priority makes WPF process all higher-priority queued
            // work first, including input, rendering and the worker's posted progress and
            // completion callbacks; the 1 ms sleep then yields before the flag is checked again.
            System.Windows.Controls.Button temp = new System.Windows.Controls.Button();
            while (RunJobCompleted == false)
            {
                temp.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                {
                }));
                Thread.Sleep(1);
            }

        }

        public override int AddTextureFromStream(MemoryStream memStream, out int width, out int height)
        {
            int intWidth = 0;
            int intHeight = 0;
            // Locals bridge the out parameters to the native call's ref parameters; the int the
            // native call returns is passed back unchanged along with the width and height it
            // filled in.
            int retVal = IwgfxInterface.AddTextureFromStream(memStream, ref intWidth, ref intHeight);
            width = intWidth;
            height = intHeight;
            return retVal;
        }

        public override void AddTextureFromHDRI(IwHDRIImage hdriImage, bool recomputeDiffuseMap, bool recomputeSpecularMap)
        {
            IwgfxInterface.AddTexturesFromHDRI(hdriImage, recomputeDiffuseMap, recomputeSpecularMap);
        }

        public override void DeleteTexture(int textureID)
        {
            IwgfxInterface.DeleteTexture(textureID);
        }

        /// <summary>
        /// Static handle to the last curvature window opened; CloseCurvatureDisplayWindow closes
        /// whatever it points to, so a window must have been loaded first.
        /// </summary>
        public static WpfDistanceFromMeshWindow s_distWin = null;

        public override void LoadCurvatureDisplayWindow()
        {
            // Falls back to the first selected object when nothing is being edited; with no edit
            // object and an empty selection no window is opened and s_distWin keeps its old value.
            GraphicObject currentEditObj = Global.CurrentEditingObject;
            if (currentEditObj is null)
            {
                IwTArray<GraphicObject> selArr = Global.OpenContext.ObjectExec.GetSelectedGraphicObjects();
                if (selArr.Size > 0)
                {
                    currentEditObj = selArr[0];
                }
                else
                {
                    return;
                }
            }
            // Each load creates a new window and overwrites s_distWin, so only the most recent one
            // can be closed through CloseCurvatureDisplayWindow.
            s_distWin = new WpfDistanceFromMeshWindow(currentEditObj, true);
            s_distWin.Show();
        }

        public override void CloseCurvatureDisplayWindow()
        {
            s_distWin.Close();
        }

        public override void LoadDistanceDisplayWindow()
        {
        }

        public override void CloseDistanceDisplayWindow()
        {
        }

        public override void UpdateCurvatureOrDistanceWindow()
        {
        }

        public override void CaptureMouse()
        {
            // The graphics window is the workspace content placed by SetGraphicsWindow; it has to
            // be a UIElement, because the cast result is used without a check.
            UIElement e = GetGraphicsWindow() as UIElement;
            e.CaptureMouse();
        }
        public override object FindCommandMode(Type commandModeType)
        {
            return AbstractComponent.FindCommandMode(commandModeType);
        }

        public override object CreateTLCommandMode(object command)
        {
            // The command is cast with 'as', so an argument that is not an AbstractTopLevelCommand
            // reaches the factory as null.
            return AbstractComponent.CreateTopLevelCommandMode(command as AbstractTopLevelCommand);
        }

        public override void UpdateAdvancedAndTriad()
        {
        }

        public override void SetSelectionViewerStatus(string status)
        {
        }

        public override void LoadSelectionInformation()
        {
        }
        public override void RefreshSelectionInformation()
        {
        }
        public override void LoadObjectLevelSelection(object graphicObject, object action)
        {
        }
        public override void DisableSWSelection()
        {
        }
        public override void EnableSWSelection()
        {
        }

        public override void ConnectDuplicateUI(string commandName)
        {
        }
        public override void UpdateRetopoWindow()
        {
        }

        public override void SetCurrentSubD(object subd)
        {
        }

        public override bool ShowRetopoWarning()
        {
            return false;
        }

        public override void UpdateRetopoVisibility(bool show)
        {
        }

        public override void AddBoundaryUpdateList()
        {
        }

        public override void DeleteBoundaryUpdateList(bool deleteAll)
        {
        }

        public override void UpdateSelectionSetList(bool switchTabToSubd = false, bool switchTabToRefMesh = false)
        {
        }

        public override void RefreshSoftSelection()
        {
        }

        /// <summary>
        /// The constraint queries here all report success = false with null arrays, and the curve
        /// query returns a default placement as its plane; callers must check success before using
        /// any out value.
        /// </summary>
        public override void GetSurfacesForConstraint(IwBrep brep, out Boolean success, out IwTArray<Object> surfacesOrWireBreps, out IwTArray<IwAxis2Placement> assemTransforms, out IwTArray<string> persistentIds)
        {
            success = false;
            persistentIds = null;
            surfacesOrWireBreps = null;
            assemTransforms = null;
        }

        public override void GetPlanesForConstraint(IwBrep brep, out Boolean success, out IwTArray<IwSurface> constraintSurfaces, out IwTArray<string> persistentIds)
        {
            success = false;
            constraintSurfaces = null;
            persistentIds = null;
        }

        public override void GetCurvesForConstraint(out Boolean success, out IwTArray<IwCurve> curves, out IwAxis2Placement plane)
        {
            success = false;
            curves = null;
            plane = new IwAxis2Placement();
        }

        public override void GetUpdatedSurfacesForConstraint(object subDObject, IwBrep brep, out Boolean success, out IwTArray<Object> surfacesOrWireBreps, out IwTArray<string> persistentIds)
        {
            success = false;
            persistentIds = null;
            surfacesOrWireBreps = null;
        }
		public override void SetBusyCursor()
        {
            GlobalUI.SetAppCursor(System.Windows.Input.Cursors.Wait);
        }

        public override void SetDefaultCursor()
        {
            GlobalUI.ResetAppArrowCursor();
        }

        public override void FreezeAppCursor()
        {
            GlobalUI.FreezeAppCursor();
        }

        public override void UnFreezeAppCursor()
        {
            GlobalUI.UnFreezeAppCursor();
        }

        /// <summary>
        /// New tool windows are placed 200 units right of and below the main window's top-left
        /// corner: a main window at (100, 50) gives (300, 250).
        /// </summary>
        public override double NewWindowLeft()
        {
            return GlobalFramework.UICallback.MainWindowLeft() + 200;

        }

        public override double NewWindowTop()
        {
            return GlobalFramework.UICallback.MainWindowTop() + 200;
        }

        public override double MainWindowLeft()
        {
            return GlobalUI.RibbonWindowArtToPart.Left;
        }

        public override double MainWindowTop()
        {
            return GlobalUI.RibbonWindowArtToPart.Top;
        }

        public override void ReleaseMouse()
        {
            UIElement e = GetGraphicsWindow() as UIElement;
            // The flag is raised only for the duration of ReleaseMouseCapture, which in WPF raises
            // LostMouseCapture synchronously, so code that reads Global.MouseMoveDisabled sees
            // true while those events run.
            Global.MouseMoveDisabled = true;
            e.ReleaseMouseCapture();
            Global.MouseMoveDisabled = false;
        }
        /// <summary>
        /// Collects the Label of each ribbon command bound on the main window, skipping bindings
        /// whose command is not a RibbonCommand and commands without a label; order follows
        /// CommandBindings and duplicate labels are kept.
        /// </summary>
        public override IwTArray<String> GetAllCommandUINames()
        {
            IwTArray<String> commandList = new Teltazo.SolidsSharp.Core.IwTArray<string>();

            foreach (object o in GlobalUI.RibbonWindowArtToPart.CommandBindings)
            {
                RibbonCommand ribbonCmmand = ((System.Windows.Input.CommandBinding)o).Command as RibbonCommand;
                if (ribbonCmmand is not null)
                {
                    string name = ribbonCmmand.Label;
                    if (name is not null)
                    {
                        commandList.Add(name);
                    }
                }
            }
            return commandList;
        }

        public override void CanAcceptCommand(bool canAccept)
        {
        }

        /// <summary>
        /// Matches on Name with String.Compare, which is culture-sensitive and case-sensitive, and
        /// returns the first match or null.
        /// </summary>
        public override object GetCommandByName(string commandLabel)
        {
            RibbonCommand retCmd = null;

            foreach (object o in GlobalUI.RibbonWindowArtToPart.CommandBindings)
            {
                RibbonCommand ribbonCmmand = ((System.Windows.Input.CommandBinding)o).Command as RibbonCommand;
                if (ribbonCmmand is not null)
                {
                    if (String.Compare(ribbonCmmand.Name, commandLabel) == 0)
                    {
                        return ribbonCmmand;
                    }
                }
            }
            return retCmd;
        }

        /// <summary>
        /// Same search by script Name as GetCommandByName, but with ordinal string equality and a
        /// RibbonCommand return type.
        /// </summary>
        public virtual RibbonCommand GetCommand(string commandName)
        {
            RibbonCommand retCmd = null;
            //Name is command script name (e.g. "ShellSolidCmd")
            foreach (object o in GlobalUI.RibbonWindowArtToPart.CommandBindings)
            {
                RibbonCommand ribbonCmmand = ((System.Windows.Input.CommandBinding)o).Command as RibbonCommand;
                if (ribbonCmmand is not null)
                {
                    if (ribbonCmmand.Name == commandName)
                    {
                        return ribbonCmmand;
                    }
                }
            }
            return retCmd;
        }

        /// <summary>
        /// Searches by Label, the text shown in the ribbon, instead of Name; the first binding with
        /// an equal label wins.
        /// </summary>
        public override object GetUICommand(string commandName)
        {
            RibbonCommand retCmd = null;
            //Label is what appears in the ribbon (e.g. "Shell Solid")

            foreach (object o in GlobalUI.RibbonWindowArtToPart.CommandBindings)
            {
                RibbonCommand ribbonCmmand = ((System.Windows.Input.CommandBinding)o).Command as RibbonCommand;
                if (ribbonCmmand is not null)
                {
                    var commandUIName = ribbonCmmand.Label;
                    if ((commandUIName is not null) && (commandUIName == commandName))
                    {
                        return ribbonCmmand;
                    }
                }
            }
            return retCmd;
        }

        /// <summary>
        /// The *UICommand pair resolves by ribbon label and the *Command pair by script name. An
        /// unknown name triggers an assertion failure and then returns false, or does nothing for
        /// Execute; CanExecute and Execute pass a null parameter with the main ribbon window as
        /// target.
        /// </summary>
        public override bool CanExecuteUICommand(string commandName)
        {
            var ribCommand = GetUICommand(commandName) as RibbonCommand;
            if (ribCommand is null)
            {
                IwAssert.Fails();
                return false;
            }
            return ribCommand.CanExecute(null, GlobalUI.RibbonWindowArtToPart);
        }

        public override void ExecuteUICommand(string commandName)
        {
            var ribCommand = GetUICommand(commandName) as RibbonCommand;
            if (ribCommand is null)
            {
                IwAssert.Fails();
                return;
            }
            ribCommand.Execute(null, GlobalUI.RibbonWindowArtToPart);
        }

        public override bool CanExecuteCommand(string commandName)
        {
            var ribCommand = GetCommand(commandName);
            if (ribCommand is null)
            {
                IwAssert.Fails();
                return false;
            }
            return ribCommand.CanExecute(null, GlobalUI.RibbonWindowArtToPart);
        }

        public override void ExecuteCommand(string commandName)
        {
            var ribCommand = GetCommand(commandName);
            if (ribCommand is null)
            {
                IwAssert.Fails();
                return;
            }
            ribCommand.Execute(null, GlobalUI.RibbonWindowArtToPart);
        }

        public override void ExecuteOnImportDoWork(object importCommand)
        {
            // importCommand must be an ImportObjectsCmd, since its FileName is read without a null
            // check after the cast.
            var importObjCmd = importCommand as ImportObjectsCmd;
            var fullPath = importObjCmd.FileName;
            // The bare file name is the last piece after splitting on one backslash, two
            // backslashes, two slashes or four slashes: a\b\part.step gives part.step, while a
            // single forward slash is not a separator, so a/b/part.step stays whole.
            var separator = new string[] { "\\", "//", @"\\", "////" };
            var filename = importObjCmd.FileName.Split(separator, StringSplitOptions.None).Last();
            // Units are passed as the integer value of the open context's model units, together
            // with the import command itself.
            UISubdApplicationCommands.OnImportExecuteDoWork(new SolidsSharp.BrepOperations.FileTransInfo(fullPath, filename)
            {
                units = (int)Global.OpenContext.ModelUnits,
                m_importCmd = importObjCmd
            });

        }

        public override Stream GetResourceStream(string resourcePath)
        {
            // Looks up an embedded resource in the assembly that defines this object's runtime
            // type; GetManifestResourceStream returns null when no resource has that name.
            return this.GetType().Assembly.GetManifestResourceStream(resourcePath);
        }

        public override void ClearKey()
        {
        }

        public override void LoadIntegerWindow(int value, int x, int y, bool reposition = false)
        {
        }

        public override void LoadDoubleWindow(double value, int x, int y, UnitType unitType, bool reposition = false)
        {
        }

        public override void ShowInInfoDisplayNearCursor(double value, int x, int y, UnitType unitType, bool reposition = false)
        {
            StringBuilder units = new StringBuilder();
            // The value is snapped and truncated first, then suffixed by unit type: a snapped 45
            // with angle gives "45 Deg.", 50 with percent gives "50 %", current units append the
            // context's unit abbreviation, and any other type leaves the number and a trailing
            // space.
            value = PlatformContext.SnapAndTruncate(value);
            units.AppendFormat("{0} ", value);
            if (unitType == UnitType.angle)
            {
                units.AppendFormat("Deg.");
            }
            else if (unitType == UnitType.percent)
            {
                units.AppendFormat("%");
            }
            else if (unitType == UnitType.current)
            {
                units.AppendFormat("{0}", Global.OpenContext.ModelUnitsAbreviation);
            }
            // The text is handed to BaseObject.InfoDisplayNearCursor rather than drawn here.
            BaseObject.InfoDisplayNearCursor = units.ToString();

        }

        public override void CloseNumberWindow()
        {
        }

        public override string GetCommandTooltip(string cmd)
        {
            return "";
        }

        public override void SetUpDownArrowCursor()
        {
            // Routed through SetActiveViewportCursor, which in this class sets the
            // application-wide cursor.
            GlobalFramework.UICallback.SetActiveViewportCursor(System.Windows.Input.Cursors.SizeNS);
        }

        public override void ResetOverrideCursor()
        {
        }

        public override void GetConstructionPlane(out Boolean success, out IwAxis2Placement place, string optCallingCommand)
        {
            success = true;
            // Always reports success and returns the active construction plane's node placement;
            // the calling-command argument does not change the result.
            place = Global.OpenContext.ConstructionPlaneContainer.ActiveConstructionPlane.NodePlacement;
        }

        public override void AddMesh()
        {
        }
    #region DisableMeshEdit

        /// <summary>
        /// True only while the edited object is a SubD flagged IsEditOfReferenceMesh;
        /// DisableEditing uses it to pick the reference-mesh exit path.
        /// </summary>
        private bool EditObjectSubDEditOfRefMesh()
        {
            AbstractGeomObject editObj = Global.CurrentEditingObject;
            if ((editObj is not null) &&
                (editObj is VPGASubDObject) &&
                (((VPGASubDObject)editObj).IsEditOfReferenceMesh))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Treats a distributor whose command-mode stack holds exactly one entry as plain selection
        /// mode; a deeper stack means a command runs on top of it. A missing open context or
        /// controller counts as not selection.
        /// </summary>
        public bool IsSelectionMode()
        {
            if (Global.OpenContext is null ||
                Global.OpenContext.CMController is  null)
            {
                return false;
            }
            //if editing a subD EditOfRefMesh, then if current command is not selection
            //end the current command
            //if current command already selection, then end subd editing
            //if not editing a mesh then end editing
            VPGACommandModeDistributor distributor = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
            if (distributor is not null &&
                distributor.CommandModeMgr is not null &&
                distributor.CommandModeMgr.CommandModeStack.Count == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pops only when a command sits above the base mode (stack count above one), leaving the
        /// base mode in place, and returns whether it popped.
        /// </summary>
        public bool EndCurrentCommand()
        {
            VPGACommandModeDistributor distributor = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
            if (distributor is not null &&
                distributor.CommandModeMgr is not null &&
                distributor.CommandModeMgr.CommandModeStack.Count > 1)
            {
                AbstractCommandMode tlMode = distributor.CommandModeMgr.CommandModeStack.ElementAt(0);
                distributor.RemoveCurrentMode(false);
                return true;
            }

            return false;

        }

        public VPGASubDObject GetCurrentSubDEditOfRefMesh()
        {
            // Null when there is no open context or when the edited object is not a SubD editing a
            // reference mesh.
            if (Global.OpenContext is null)
            {
                return null;
            }
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            if ((subd is not null) &&
                (subd.IsEditOfReferenceMesh))
            {
                return subd;
            }
            return null;
        }
        /// <summary>
        /// Switches editing from the SubD back to its mesh: hover state and the context menu are
        /// cleared, the SubD selection mode ends after clearing any selection, the mesh becomes the
        /// edit object, and a selection mode for it is restarted or pushed before saved
        /// selection-mode values are restored. After EditObject changes, the selection mode is
        /// fetched again instead of reusing the earlier one.
        /// </summary>
        public void CloseLowLevelSubdEditOpenMeshEdit(VPGASubDObject subd, VPGAMeshObject meshObj)
        {
            subd.ClearSubObjectsUnderCursor();
            GlobalFramework.UICallback.ClearContextMenu(true);

            VPGASubObjectSelectionCmdMode selCmdMode = Global.GetSelectionCmdMode();
            if (selCmdMode is not null)
            {
                //cleanup and restart the selection command
                if (selCmdMode.IsAnythingSelected())
                {
                    selCmdMode.ClearSelection();
                }
                selCmdMode.EndMode();
                // Views are repainted after the SubD selection mode ends and before the edit
                // object changes to the mesh.
                Global.RepaintAllViews();
            }
            Global.OpenContext.GraphicObjContainer.EditObject = meshObj;
            VPGASubObjectSelectionCmdMode selCmdMode2 = Global.GetSelectionCmdMode();
            if (selCmdMode2 is not null)
            {
                selCmdMode2.DeleteGizmos();
                selCmdMode2.BeginMode();
            }
            else
            {
                // No selection mode is active for the mesh yet, so one is pushed onto the mesh's
                // own command-mode manager.
                meshObj.CommandModeManager.PushCommandMode<VPGASubObjectSelectionCmdMode>();
            }
            VPGASubObjectSelectionCmdMode selCmdMode3 = Global.GetSelectionCmdMode();
            if (selCmdMode3 is not null)
            {
                selCmdMode3.PopSelectionModeValues();
            }
        }

        public void PushSubDBackIntoReferenceMesh()
        {
            VPGASubDObject subD = GetCurrentSubDEditOfRefMesh();
            VPGAMeshObject meshObj = subD?.MeshBeingEdited;

            if ((subD is not null) && (meshObj is not null))
            {
                //Bad polyfaces are removed at end of SubD edit and Display SubD, 
                //which can add quad faces in to the control mesh
                int triCount;
                // The control mesh is fixed up first, then converted to a plain mesh structure
                // that is merged into the mesh being edited.
                subD.SubDExec.ControlMesh.FixTriangulation(out triCount);
                IwMesh newBaseMesh = subD.SubDExec.ControlMesh.CreateMeshStructureFromPolyBrep(false);
                IwMesh meshBeingEdited = meshObj.Mesh;
                // Face counts before and after the merge bracket the added faces: 100 faces before
                // and 130 after means the loop below selects faces 101 through 130.
                int origNumFaces = meshBeingEdited.FaceVertexCounts.Size;
                meshBeingEdited.MergeMesh(newBaseMesh, true);
                int newNumFaces = meshBeingEdited.FaceVertexCounts.Size;

                //closing this way is to allow the undo to work correctly in the mesh edit.
                //the new subD is not pushed into the mesh until the subD is closed,
                //so this leaves the mesh in the proper state, as if the new subD were already pushed in
                //and is in the correct state for the mesh edit to be undone.
                CloseLowLevelSubdEditOpenMeshEdit(subD, meshObj);

                //select the new faces.
                MeshFaceSelection meshFaceSel = AbstractMeshSelection.CreateSelection(meshObj.meshExecutive, TopologyType.FACES) as MeshFaceSelection;
                for (int i = origNumFaces + 1; i <= newNumFaces; i++)
                {
                    meshFaceSel.Add(i);
                }
                // The new face selection replaces whatever selection the mesh executive held
                // before.
                meshObj.meshExecutive.CurrentSelection = meshFaceSel;

                meshObj.Invalidate(ValidationTypes.MeshConstantFacets | ValidationTypes.OpenGL);//need to invalidate so no crash on repaint of new bounding box

                // The SubD is disposed last, after its control mesh was merged and mesh editing
                // was reopened.
                subD.Dispose();
            }
        }
        /// <summary>
        /// Ends the current edit mode. For a reference-mesh SubD edit it works in two stages: a
        /// call while a command runs only ends that command, and a call from selection mode ends
        /// the SubD edit, merges it into the mesh and shows the Mesh tab. It then may confirm
        /// deleting an empty SubD, mesh or sketch, detaches the triad's selection handler, pops the
        /// command mode and disposes or reselects the object.
        /// </summary>
        public override void DisableEditing()
        {
            //If editing of mesh created with subd and editing a subd created from the mesh
            //Then end current command if not selection
            //if selection end subd editing
            if (EditObjectSubDEditOfRefMesh())
            {
                bool exitLowLevel = false;
                // exitLowLevel becomes true only when a command above selection was ended; the
                // method then returns and leaves the SubD edit open.
                if (IsSelectionMode() == false)
                {
                    if (EndCurrentCommand())
                    {
                        exitLowLevel = true;
                    }
                }
                if (!exitLowLevel)
                {
                    // Reached when no command was ended above; with a stack of one or less this
                    // returns without popping.
                    EndCurrentCommand();

                    //push the new subD back into the mesh)
                    PushSubDBackIntoReferenceMesh();

                    UIComponentMesh.MeshTab.Visibility = Visibility.Visible;
                    Ribbon ribbon = UIComponentMesh.MeshTab.Parent as Ribbon;//This is how to get to the ribbon item above the tab
                    if (ribbon is not null)
                    {
                        ribbon.SelectedTab = UIComponentMesh.MeshTab;
                    }

                }
                else
                {
                    return;
                }

            }

            GraphicObject baseObj = Global.CurrentEditingObject;
            var deleteOnEndEdit = false;
            if (baseObj is VPGASubDObject)
            {
                //is there really anything there?
                VPGASubDObject subd = baseObj as VPGASubDObject;
                // An empty object (no poly faces, faces or points) asks for confirmation: Yes
                // marks it for deletion after the mode is popped, No returns and leaves editing
                // active.
                if (subd is not null && subd.SubDExec is not null && subd.SubDExec.ControlMesh.GetNumberPolyFaces() == 0)
                {
                    if (GlobalFramework.UICallback.DisplayQuestionMessage("Are you Sure?", "Yes"))
                    {
                        deleteOnEndEdit = true;
                        System.Windows.MessageBox.Show("Exiting edit mode when there are no faces in the SubD. Deleting the SubD Object.");
                    }
                    else
                    {
                        return; //allow editing if not sure
                    }
                }
                if ((subd is not null) && (subd.AbsExecutive is not null) && (GlobalUI.EditPanel is not null))
                {
                    // Removes the triad group's handler, which SetEditingObject adds when a SubD
                    // starts being edited, so the panel stops following this object's selection.
                    subd.AbsExecutive.SelectionChanged -= GlobalUI.EditPanel.TriadGroup.UpdateSelection;
                }
            }
            else if (baseObj is VPGAMeshObject)
            {
                VPGAMeshObject subd = baseObj as VPGAMeshObject;
                if (subd is not null && subd.meshExecutive is not null && subd.meshExecutive.Mesh.NumberOfFaces == 0)
                {
                    if (GlobalFramework.UICallback.DisplayQuestionMessage("Are you Sure?", "Yes"))
                    {
                        deleteOnEndEdit = true;
                        System.Windows.MessageBox.Show("Exiting edit mode when there are no faces in the Mesh. Deleting the Mesh Object.");
                    }
                    else
                    {
                        return; //allow editing if not sure
                    }
                }
                if ((subd is not null) && (subd.AbsExecutive is not null) && (GlobalUI.EditPanel is not null))
                {
                    subd.AbsExecutive.SelectionChanged -= GlobalUI.EditPanel.TriadGroup.UpdateSelection;
                }
            }
            else if (baseObj is VPGASketchObject)
            {
                VPGASketchObject subd = baseObj as VPGASketchObject;
                if (subd is not null && subd.Executive is not null && subd.Executive.Sketch.NumberOfPoints == 0)
                {
                    if (GlobalFramework.UICallback.DisplayQuestionMessage("Are you Sure?", "Yes"))
                    {
                        deleteOnEndEdit = true;
                        System.Windows.MessageBox.Show("Exiting edit mode when there are no points in the Sketch. Deleting the Sketch Object.");
                    }
                    else
                    {
                        return; //allow editing if not sure
                    }
                }
                if ((subd is not null) && (subd.AbsExecutive is not null) && (GlobalUI.EditPanel is not null))
                {
                    subd.AbsExecutive.SelectionChanged -= GlobalUI.EditPanel.TriadGroup.UpdateSelection;
                }
            }

            // The mode is popped before the object is disposed or reselected.
            Global.CommandModeController.PopCommandMode(true);//pops command mode.

            if (deleteOnEndEdit)
            {
                baseObj.Dispose();
                baseObj = null;
            }
            else
            {
                // A kept object is selected again at object level once editing ends.
                Global.OpenContext.ObjectExec.Select(baseObj, SelectAction.Select);
            }

            Global.RepaintAllViews();
            return;
        }

        #endregion

        #region LowLevel Panel Functions
        public override void ShowKey(List<object> keys)
        {
        }
        #endregion

        public override object GetDockSite()
        {
            return GlobalUI.Docksite;
        }

        public override object GetMainWindow()
        {
            return GlobalUI.RibbonWindowArtToPart;
        }

        static DateTime previousWriteTime = DateTime.MinValue;
        public override void SetUpdatingDisabledObjectAndHistoryViewer(bool disabled)
        {
            // Both viewers are switched together, but only while the object viewer is open as an
            // ObjectViewer; GlobalUI.HistoryViewerWindow must then be non-null, as it is used
            // without a check.
            if (GlobalFramework.UICallback.ObjectViewerWindow is ObjectViewer)
            {
                (GlobalFramework.UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = disabled;
                GlobalUI.HistoryViewerWindow.UpdatingDisabled = disabled;
            }
        }
        public override void RefreshObjectAndHistoryViewer()
        {
            // Same rule as above: both containers are reset only while an ObjectViewer is open,
            // and the history viewer must exist then.
            if (GlobalFramework.UICallback.ObjectViewerWindow is ObjectViewer)
            {
                (GlobalFramework.UICallback.ObjectViewerWindow as ObjectViewer).ResetContainer();
                GlobalUI.HistoryViewerWindow.ResetContainer();
            }
        }
        public override void SetPropertyGridObject(object obj)
        {
            SetEditPanelObject(obj);
        }

        /// <summary>
        /// Creates the edit panel on first use and docks it on the left of the dock site; without a
        /// dock site the method does nothing. A panel that is not visible is docked again only when
        /// there is an object to show.
        /// </summary>
        private void SetEditPanelObject(object obj)
        {
            //has to have an editpanel for this to to do it's thing.
            if (GlobalUI.EditPanel is null)
            {
                if (GlobalUI.Docksite is not null)
                {
                    GlobalUI.EditPanel = new EditPanel(GlobalUI.Docksite, null, null);
                    GlobalUI.EditPanel.Dock(GlobalUI.Docksite, ActiproSoftware.Windows.Controls.Side.Left);
                }
                else
                {
                    return;
                }
            }

            if ((obj is not null) && (GlobalUI.EditPanel.IsVisible == false))
            {
                GlobalUI.EditPanel.Dock(GlobalUI.Docksite, ActiproSoftware.Windows.Controls.Side.Left);
            }

            // The advanced, advanced-mesh and triad groups bind to the current selection command
            // mode whenever one exists, whatever obj is.
            if (GlobalUI.EditPanel.AdvancedGroup is not null &&
                Global.GetSelectionCmdMode() is not null)
            {
                GlobalUI.EditPanel.AdvancedGroup.DataContext = Global.GetSelectionCmdMode();
                GlobalUI.EditPanel.AdvancedGroup.SetDefaultCheckboxValues();
            }
            if (GlobalUI.EditPanel.AdvancedMeshGroup is not null &&
                Global.GetSelectionCmdMode() is not null)
            {
                GlobalUI.EditPanel.AdvancedMeshGroup.DataContext = Global.GetSelectionCmdMode();

            }
            if (GlobalUI.EditPanel.TriadGroup is not null &&
                Global.GetSelectionCmdMode() is not null)
            {
                GlobalUI.EditPanel.TriadGroup.DataContext = Global.GetSelectionCmdMode();
            }

            // The parameter expander shows whatever UIGroups.GetUIGroup returns, which is null for
            // an object it does not recognise; the expander is still expanded and made visible.
            GlobalUI.EditPanel.CommandParamExpander.Content = UIGroups.GetUIGroup(obj);
            GlobalUI.EditPanel.CommandParamExpander.IsExpanded = true;
            GlobalUI.EditPanel.CommandParamExpander.Visibility = Visibility.Visible;
            // The sketch options bind to the object currently being edited, not to obj.
            VPGASketchObject sketch = Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.GetEditingObject() as VPGASketchObject;
            if (GlobalUI.EditPanel.SketchOptionsGroup is not null && sketch is not null)
            {
                GlobalUI.EditPanel.SketchOptionsGroup.DataContext = sketch;
            }

            UpdateSelectionUI(obj);
        }

        public override void UpdateSelectionUI(object editPanelObj)
        {
            // Without an edit panel there is nothing to update.
            if (GlobalUI.EditPanel is null)
            {
                return;
            }

            GlobalUI.EditPanel.ViewingGroup.DataContext = new GraphicObjectSelection();
            GlobalUI.EditPanel.ViewingExpander.Visibility = Visibility.Visible;
            GlobalUI.EditPanel.ViewingGroup.SetTransparencyVisibility(Visibility.Collapsed);
            // Viewing starts from a fresh GraphicObjectSelection with transparency hidden, and
            // transparency is shown again as soon as any object is selected.
            var selectedList = Global.OpenContext.ObjectExec.GetSelectedGraphicObjects();
            AbstractUIComponent.SetCurrentSelectedObjects(selectedList);
            if (selectedList is not null && selectedList.Size > 0)
            {
                GlobalUI.EditPanel.ViewingGroup.SetTransparencyVisibility(Visibility.Visible);
            }

            // With more than one object the status bar lists up to five names and then "...":
            // seven selected gives "7 Objects Selected: (a); (b); (c); (d); (e); ...", and exactly
            // five also ends with "...".
            if (selectedList.Size > 1)
            {
                System.Text.StringBuilder selMessage = new System.Text.StringBuilder();
                selMessage.AppendFormat("{0} Objects Selected: ", selectedList.Size);
                for (int i = 0; i < selectedList.Size; i++)
                {
                    selMessage.AppendFormat("({0}); ", selectedList[i].ToString());
                    if (i > 3)
                    {
                        selMessage.AppendFormat("...");
                        break;
                    }
                }
                GlobalFramework.UICallback.SetRibbonWindowStatus(selMessage.ToString());
            }

            // The SubD sub-object selection decides whether the SubD buttons show and, when
            // non-empty, replaces the GraphicObjectSelection as the viewing group's data context.
            SubDObjectSelection selList = SubDObjectSelection.Create();
            var editObject = Global.CurrentEditingObject as VPGATopLevelObjects.GraphicObject;
            var selCmdMode = false;
            if (editObject is VPGASubDObject)
            {
                selCmdMode = true;
            }
            if (editObject is AbstractGeomObject)
            {
                GlobalUI.EditPanel.ViewingGroup.SetTransparencyVisibility(Visibility.Visible);
            }
            GlobalUI.EditPanel.ViewingGroup.SetSubDButtonsVisibility(selList.Count > 0 ? Visibility.Visible : Visibility.Collapsed);

            if (selList.Count > 0)
            {
                GlobalUI.EditPanel.ViewingGroup.DataContext = selList;
            }

            // The advanced SubD and triad expanders need both conditions: a SubD is being edited
            // and the panel object is the sub-object selection mode.
            if ((editPanelObj is VPGASubObjectSelectionCmdMode) == false)
            {
                selCmdMode = false;
            }

            Visibility advancedSubDVisibility = selCmdMode ? Visibility.Visible : Visibility.Collapsed;
            // Defaults are reset only when the advanced SubD expander turns from hidden to
            // visible: crease strength 0, soft selection off with 10 rings; staying visible keeps
            // the values the user set.
            if (GlobalUI.EditPanel.AdvancedSubDExpander.Visibility != advancedSubDVisibility)
            {
                GlobalUI.EditPanel.AdvancedSubDExpander.Visibility = advancedSubDVisibility;
                if (advancedSubDVisibility == Visibility.Visible)
                {
                    var selectionCommandMode = Global.GetSelectionCmdMode();
                    selectionCommandMode.CreaseStrength = 0.0;

                    selectionCommandMode.SoftSelectionEnabled = false;
                    selectionCommandMode.SoftSelectionRings = 10f;
                }
            }
            GlobalUI.EditPanel.TriadExpander.Visibility = selCmdMode ? Visibility.Visible : Visibility.Collapsed;

            BrepObjectSelection brepSelList = BrepObjectSelection.Create();
            // Licensing picks which of the two brep viewing groups is used; the chosen one is
            // shown only when the brep selection is non-empty.
            if (Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.CAD2PrintingDriver))
            {
                //brep viewing group is not shown if nothing is selected
                GlobalUI.EditPanel.BrepViewingGroupCAD2Print.DataContext = brepSelList;
                GlobalUI.EditPanel.BrepViewingExpanderCAD2Print.Visibility = brepSelList.Size > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                GlobalUI.EditPanel.BrepViewingGroup.DataContext = brepSelList;
                GlobalUI.EditPanel.BrepViewingExpander.Visibility = brepSelList.Size > 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            MeshObjectSelection meshSelList = MeshObjectSelection.Create();
            GlobalUI.EditPanel.MeshViewingGroup.DataContext = meshSelList;
            // The mesh viewing and advanced mesh expanders are always collapsed here, while both
            // sketch expanders follow whether a sketch is being edited.
            GlobalUI.EditPanel.MeshViewingExpander.Visibility = Visibility.Collapsed;
            GlobalUI.EditPanel.AdvancedMeshExpander.Visibility = Visibility.Collapsed;
            SketchObjectSelection sketchSelList = SketchObjectSelection.Create();
            GlobalUI.EditPanel.SketchViewingGroup.DataContext = sketchSelList;
            GlobalUI.EditPanel.SketchViewingExpander.Visibility = editObject is VPGASketchObject ? Visibility.Visible : Visibility.Collapsed;
            GlobalUI.EditPanel.SketchOptionsExpander.Visibility = editObject is VPGASketchObject ? Visibility.Visible : Visibility.Collapsed;
            #region ThirdPartyAdvancedUpdate
            // The third-party hook runs last, so it sees every visibility set above and can change
            // it.
            ThirdPartySample.ThirdPartyUITakeover.UpdateSelectionUI(editPanelObj);
            #endregion
        }

        /// <summary>
        /// Chooses the control shown in the edit panel's parameter area. A group supplied by a UI
        /// component wins and is bound to obj itself; otherwise one of three shared per-type groups
        /// is picked and bound to the current selection command mode, and unknown objects yield
        /// null.
        /// </summary>
        private static class UIGroups
        {
            public static UserControl GetUIGroup(object obj)
            {
                var retVal = AbstractUIComponent.GetUIGroup(obj);
                if (retVal == null)
                {
                    SelectionCommandMode selCmdMode = obj as SelectionCommandMode;
                    if (selCmdMode is not null)
                    {
                        if (selCmdMode.MeshObject is not null)
                        {
                            retVal = meshSelectionGroup;
                        }
                        else if (selCmdMode.SketchObject is not null)
                        {
                            retVal = sketchSelectionGroup;
                        }
                        else
                        {
                            // The SubD group's toggles are reset every time it is chosen, both for
                            // a selection mode with neither mesh nor sketch and for a SubD object.
                            retVal = subDselectionGroup;
                            ((WpfSubDSelectionGroup)subDselectionGroup).ResetToggles();
                        }
                        retVal.DataContext = Global.GetSelectionCmdMode();
                    }
                    else if (obj is VPGASubDObject)
                    {
                        retVal = subDselectionGroup;
                        ((WpfSubDSelectionGroup)subDselectionGroup).ResetToggles();
                        retVal.DataContext = Global.GetSelectionCmdMode();
                    }
                    else if (obj is VPGAMeshObject)
                    {
                        retVal = meshSelectionGroup;
                        retVal.DataContext = Global.GetSelectionCmdMode();
                    }
                    else if (obj is VPGASketchObject)
                    {
                        retVal = sketchSelectionGroup;
                        retVal.DataContext = Global.GetSelectionCmdMode();
                    }
                }
                else
                {
                    retVal.DataContext = obj;
                }
                return retVal;
            }
            /// <summary>
            /// These three groups are static, so the same instances are reused and rebound on every
            /// call; they are created when UIGroups is first initialized, which must happen on an
            /// STA thread as WPF controls require.
            /// </summary>
            private static UserControl subDselectionGroup = new WpfSubDSelectionGroup();
            private static UserControl meshSelectionGroup = new WpfMeshSelectionGroup();
            private static UserControl sketchSelectionGroup = new WpfSketchSelectionGroup();
        }

        public override void UpdateSubObjectSelectionWindowStatus()
        {
            VPGASubObjectSelectionCmdMode subObjCommandMode = Global.GetSelectionCmdMode();
            if (subObjCommandMode is not null)
            {
                subObjCommandMode.UpdateRibbonStatusForSelection();
            }
        }

        public override void SetRibbonWindowStatus(string status)
        {
            // Nothing happens before the main window exists; afterwards the status label gets the
            // text with a white foreground.
            if (GlobalUI.RibbonWindowArtToPart is not null)
            {
                if (Global.PlatformSettings.ApplicationColorTheme == UIColorThemeType.ColorTheme_Brown)
                {
                    GlobalUI.RibbonWindowArtToPart.myStatusLabel.Foreground = new BrushConverter().ConvertFrom("White") as SolidColorBrush;
                }
                else
                {
                    GlobalUI.RibbonWindowArtToPart.myStatusLabel.Foreground = new BrushConverter().ConvertFrom("White") as SolidColorBrush;
                }

                GlobalUI.RibbonWindowArtToPart.myStatusLabel.Content = status;
            }
        }

        public override void GetWindowSize(out double height, out double width)
        {
            // Falls back to 100 by 100 before the main window exists; otherwise it reports the
            // window's Height and Width, which are NaN in WPF when they were never set explicitly.
            height = width = 100;

            if (GlobalUI.RibbonWindowArtToPart is not null)
            {
                height = GlobalUI.RibbonWindowArtToPart.Height;
                width = GlobalUI.RibbonWindowArtToPart.Width;
            }
        }
        private void subdLevelSpinner_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            Global.RepaintAllViews();
        }

        private void contextMenu_subdLevelSpinner_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            Global.RepaintAllViews();
        }
        
        public override object GetEditingObject()
        {
            // Walks context, container and edit object, returning null at the first missing link.
            if (Global.OpenContext is null)
            {
                return null;
            }
            if (Global.OpenContext.GraphicObjContainer is null)
            {
                return null;
            }
            if (Global.OpenContext.GraphicObjContainer.EditObject is null)
            {
                return null;
            }
            else
            {
                return Global.OpenContext.GraphicObjContainer.EditObject;
            }
        }
        
        public override AbstractExecutive GetEditingObjectExecutive()
        {
            // Same null chain as GetEditingObject, then returns the executive only for a geometric
            // object; any other edit object yields null.
            if (Global.OpenContext is null)
            {
                return null;
            }
            if (Global.OpenContext.GraphicObjContainer is null)
            {
                return null;
            }
            if (Global.OpenContext.GraphicObjContainer.EditObject is null)
            {
                return null;
            }
            AbstractGeomObject retObject = Global.OpenContext.GraphicObjContainer.EditObject as AbstractGeomObject;
            if (retObject is not null)
            {
                return retObject.AbsExecutive;
            }
            return null;
        }
            
        /// <summary>
        /// Sets the edit object in the UI components and in the graphic object container, hides the
        /// object gizmo while something is edited, then adjusts the edit panel buttons for the
        /// object's type. A null editObject clears the container's edit object and the
        /// command-stack viewer.
        /// </summary>
        public override void SetEditingObject(object editObject, bool skipModeChange = false)
        {
            AbstractUIComponent.SetEditObject(editObject);
            //if editing something, always hide the object symbol
            GraphicObject editGraphic = editObject as GraphicObject;
            if (editGraphic is not null)
            {
                Gizmo objSym = Global.OpenContext.ObjectExec.GetGizmo("ObjectGizmo");
                if (objSym is not null)
                {
                    objSym.IsVisible = false;
                }
            }

            if (editGraphic is not null)
            {
                Global.OpenContext.GraphicObjContainer.EditObject = editGraphic;
            }
            else
            {
                Global.OpenContext.GraphicObjContainer.EditObject = null;
            }

            // Without an edit panel only the model-side state changes; all panel work below is
            // skipped, including clearing the command-stack viewer for null.
            if (GlobalUI.EditPanel is null)
            {
                return;
            }

            GlobalUI.EditPanel.ViewingGroup.SetTransparencyVisibility(Visibility.Collapsed);
            if (editObject is not null)
            {
                GlobalUI.EditPanel.ViewingGroup.SetTransparencyVisibility(Visibility.Visible);
            }

            GlobalUI.EditPanel.ViewingGroup.SetREButtonsVisibility(Visibility.Collapsed);
            GlobalUI.EditPanel.ViewingGroup.SetSubDButtonsVisibility(Visibility.Collapsed);

            if (editObject is VPGASubDObject)
            {
                VPGASubDObject subd = editObject as VPGASubDObject;
                GlobalUI.EditPanel.ViewingGroup.SetSubDButtonsVisibility(Visibility.Visible);
                if ((subd is not null) && (subd.ReferenceGeometry is not null))
                {
                    GlobalUI.EditPanel.ViewingGroup.SetREButtonsVisibility(Visibility.Visible);
                }
                if ((subd is not null) && (subd.ReferenceGeometry is null))
                {
                    GlobalUI.EditPanel.ViewingGroup.SetREButtonsVisibility(Visibility.Collapsed);
                }
                // Subscribes the triad group to the SubD's selection changes; DisableEditing
                // removes this handler, so each entry into editing should be matched by one exit
                // to avoid a second subscription.
                subd.AbsExecutive.SelectionChanged += GlobalUI.EditPanel.TriadGroup.UpdateSelection;
            }

            if (editObject is VPGABrepObject)
            {
                // With the CAD-to-print license the brep expander for that product is shown and
                // expanded; otherwise the standard brep viewing group and expander are.
                if (Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.CAD2PrintingDriver))
                {
                    GlobalUI.EditPanel.BrepViewingExpanderCAD2Print.Visibility = Visibility.Visible;
                    GlobalUI.EditPanel.BrepViewingExpanderCAD2Print.Visibility = Visibility.Visible;
                    GlobalUI.EditPanel.BrepViewingExpanderCAD2Print.IsExpanded = true;
                }
                else
                {
                    GlobalUI.EditPanel.BrepViewingGroup.Visibility = Visibility.Visible;
                    GlobalUI.EditPanel.BrepViewingExpander.Visibility = Visibility.Visible;
                    GlobalUI.EditPanel.BrepViewingExpander.IsExpanded = true;
                }
            }
            if (editObject is null)
            {
                if (GlobalUI.CommandStackViewerWindow is not null)
                {
                    GlobalUI.CommandStackViewerWindow.myTree.Items.Clear();
                }
                return;
            }
        }

        public override void SetActiveViewportCursor(System.Windows.Input.Cursor cursor)
        {
            GlobalUI.SetAppCursor(cursor);
        }

        public override void ClearContextMenu(bool forceNull = false)
        {
            // The dock-site menu is dropped only when the mouse is not over it, so a menu in use
            // stays; the mini toolbar is hidden in every case once a dock site exists.
            if (GlobalUI.Docksite is not null)
            {
                if (GlobalUI.Docksite.ContextMenu is not null)
                {
                    if (GlobalUI.Docksite.ContextMenu.IsMouseOver == false)
                    {
                        GlobalUI.Docksite.ContextMenu = null;
                    }
                }
                MiniToolBarService.Hide();
            }
        }

        /// <summary>
        /// Builds a ribbon button that targets the dock site and carries the command's screen tips;
        /// the medium size drops the label and uses 24x24 small images, giving an icon-only button.
        /// </summary>
        private Button MakeButton(RibbonCommand command, VariantSize varSize)
        {

            Button retVal = new Button(command);
            retVal.IsEnabled = true;
            retVal.VariantSize = varSize;
            retVal.CommandTarget = GlobalFramework.UICallback.GetDockSite() as DockSite;
            retVal.ToolTip = command.ScreenTipDescription;
            retVal.ScreenTipHeader = command.ScreenTipHeader;
            retVal.ScreenTipFooter = command.ScreenTipFooter;
            if (varSize == VariantSize.Medium)
            {
                retVal.Label = "";
                retVal.ImageSourceSmallSize = new System.Windows.Size(24, 24);
            }
            return retVal;
        }

        public override void LoadNodeContextMenu(object editObject, double x, double y, object placement)
        {

            // With a selection the object-selection menu is used; with nothing selected but an
            // object under the mouse, one object is counted yet the plain object menu is kept.
            // Either way exactly one counted object adds a separator and an Edit button, while two
            // selected objects give the selection menu without it.
            CustomizationUIContextType contextType = CustomizationUIContextType.OBJECT_TYPE;
            int numberSelected = Global.OpenContext.ObjectExec.GetSelectionCount();
            bool objectUnderMouseOnly = false;
            if (numberSelected == 0)
            {
                if (Global.ObjectUnderMouse is not null)
                {
                    numberSelected = 1;
                    objectUnderMouseOnly = true;
                }
            }
            if ((numberSelected > 0) && (!objectUnderMouseOnly))
            {
                contextType = CustomizationUIContextType.OBJECT_SEL_TYPE;
            }
            // placement must be a WPF Control to host the menu; anything else, including null,
            // falls back to the dock site.
            System.Windows.Controls.Control dockSite = placement as System.Windows.Controls.Control;
            if (dockSite is null)
            {
                dockSite = GlobalUI.Docksite;
            }

            var contextMenu = AbstractUIComponent.LoadSpecificContextMenu(contextType, true);
            if (numberSelected == 1)
            {
                //add edit object command.
                Separator s1 = new Separator();
                Button editBttn = MakeButton(global::Teltazo.WPFTopLevel.UIObjectLevelCommands.EditSelectedObjectRibbonCmd, ActiproSoftware.Windows.Controls.Ribbon.Controls.VariantSize.Large);
                contextMenu.Items.Add(s1);
                contextMenu.Items.Add(editBttn);
            }
            contextMenu.IsEnabled = true;
            dockSite.ContextMenu = contextMenu;
            dockSite.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Same setup as MakeButton for a button that already exists, with GlobalUI.Docksite as the
        /// command target.
        /// </summary>
        public void InitButton(Button button, RibbonCommand command, VariantSize varSize)
        {
            button.IsEnabled = true;
            button.VariantSize = varSize;
            button.CommandTarget = GlobalUI.Docksite as IInputElement;
            button.ToolTip = command.ScreenTipDescription;
            button.ScreenTipHeader = command.ScreenTipHeader;
            button.ScreenTipFooter = command.ScreenTipFooter;
            if (varSize == VariantSize.Medium)
            {
                button.Label = "";
                button.ImageSourceSmallSize = new System.Windows.Size(24, 24);
            }
        }

        public override void LoadSubObjectContextMenu(object editObject, double x, double y)
        {
            // A menu supplied by a UI component is attached to the dock site, its mini toolbar
            // shown at (x, y), and the menu opened. For a sketch without such a menu, a mini
            // toolbar holding only an End Editing button is built and shown, and its menu is
            // attached but not opened.
            ContextMenu contextMenu = AbstractUIComponent.GetContextMenu(editObject);

            if (contextMenu is not null)
            {
                GlobalUI.Docksite.ContextMenu = contextMenu;
                if (contextMenu.MiniToolBar is not null)
                {
                    MiniToolBarService.Show(contextMenu.MiniToolBar, GlobalUI.Docksite, new Point(x, y));
                }
                contextMenu.StaysOpen = false;
                if (GlobalUI.Docksite.ContextMenu is not null)
                {
                    GlobalUI.Docksite.ContextMenu.IsOpen = true;
                }
            }
            else if (editObject is VPGASketchObject)
            {
                ActiproSoftware.Windows.Controls.Ribbon.Controls.MiniToolBar localToolBar = new MiniToolBar();
                ActiproSoftware.Windows.Controls.Ribbon.Controls.ButtonGroup btnGroup = new ButtonGroup();
                localToolBar.Items.Add(btnGroup);
                ActiproSoftware.Windows.Controls.Ribbon.Controls.ContextMenu localContextMenu = new ContextMenu();

                Button editBttn = new Button(global::Teltazo.WPFSubD.UISubDModelingCommands.EndEditingCommand);
                InitButton(editBttn, global::Teltazo.WPFSubD.UISubDModelingCommands.EndEditingCommand, ActiproSoftware.Windows.Controls.Ribbon.Controls.VariantSize.Large);
                localContextMenu.Items.Add(editBttn);

                localToolBar.VariantSize = VariantSize.Medium;
                localContextMenu.MiniToolBar = localToolBar;

                MiniToolBarService.Show(localToolBar, GlobalUI.Docksite, new Point(x, y));
                localContextMenu.StaysOpen = false;

                GlobalUI.Docksite.ContextMenu = localContextMenu;

            }

        }

        public override void FocusKeyboardOnRibbonWindow()
        {
            // Focus is skipped while the object executive has its select-callback UI updates
            // disabled.
            if (Global.OpenContext.ObjectExec.SelectCallbackAddObjectUIUPdateDisabled == false)
            {
                GlobalUI.RibbonWindowArtToPart.Focus();
            }
        }

        public override object MakeGraphicsWindow()
        {
            // The graphics window is an OpenGLControl named ViewportCtrl; the rendering methods
            // here cast back to this type and reach the hosted OpenGLUserControl through
            // windowsFormsHost1.
            OpenGLControl retVal = new OpenGLControl();
            retVal.Name = "ViewportCtrl";
            return retVal;
        }

        public override void StartRender(object control, double depthRange)
        {
            // HDRI parameters are copied into static fields on IwgfxInterface at every frame
            // start, quality as uint and the rest as float, and only when the context has an HDRI
            // image.
            if (Global.OpenContext.HDRIImage is not null)
            {
                //Do these calls, instead of the more natural calls to the IBL class, because these calls should be thread safe.
                IwgfxInterface.quality = (uint)(Global.OpenContext.HDRIImage.Quality);
                IwgfxInterface.mapTilt = (float)Global.OpenContext.HDRIImage.MapTilt;
                IwgfxInterface.mapRotation = (float)Global.OpenContext.HDRIImage.MapRotation;
                IwgfxInterface.diffuseRough = (float)Global.OpenContext.HDRIImage.DiffuseRough;
                IwgfxInterface.specularRough = (float)Global.OpenContext.HDRIImage.SpecularRough;
            }

            // Background color and vertex size in pixels are read from platform settings at every
            // StartRender, so a settings change shows on the next frame; EndRender closes the
            // frame on the same control.
            IwgfxInterface.SetBackgroundColor(Global.PlatformSettings.BackgroundColor.ToVector3d());
            OpenGLControl openGLControl = control as OpenGLControl;
            OpenGLUserControl openGLUserControl = openGLControl.windowsFormsHost1.Child as OpenGLUserControl;
            double vertexSizePixels = Global.PlatformSettings.VertexSizePixels;
            openGLUserControl.OnStartRender(depthRange, vertexSizePixels);
            
        }

        public override void EndRender(object control)
        {
            OpenGLControl openGLControl = control as OpenGLControl;
            OpenGLUserControl openGLUserControl = openGLControl.windowsFormsHost1.Child as OpenGLUserControl;
            openGLUserControl.OnEndRender();
        }

        public override void SetGraphicsWindow(object window)
        {
            OpenGLControl openGlwindow = window as OpenGLControl;
            // Places the control as the dock site's workspace content, which GetGraphicsWindow
            // returns; any missing link in the chain leaves the workspace unchanged.
            if (openGlwindow is not null &&
                GlobalUI.Docksite is not null &&
                GlobalUI.Docksite.PrimaryDockHost is not null &&
                GlobalUI.Docksite.PrimaryDockHost.Workspace is not null)
            {
                GlobalUI.Docksite.PrimaryDockHost.Workspace.Content = openGlwindow;
            }
        }

        public override void DeleteGraphicsWindow(object window)
        {
            // Only the hosted OpenGLUserControl is disposed; the OpenGLControl wrapper itself is
            // not disposed here.
            OpenGLControl ctrl = window as OpenGLControl;
            if (ctrl is not null)
            {
                var openGL = ctrl.windowsFormsHost1.Child as OpenGLUserControl;
                if (openGL is not null)
                {
                    openGL.Dispose();
                }
            }

        }

        public override object GetGraphicsWindow()
        {
            // There are no null checks here: the dock site, its primary dock host and the
            // workspace must all exist.
            return GlobalUI.Docksite.PrimaryDockHost.Workspace.Content;
        }

        public override void ResetDevice(object control)
        {
        }

        public override object GetD3DImage(object control)
        {
            return null;
        }

        private bool licenseChecked = false;
        public override void RepaintMainWindow()
        {

            if (!licenseChecked)
            {
                licenseChecked = true;
            }

            // Does nothing until the edit panel exists; when repainting is enabled it repaints all
            // views and then gives the main window focus, so each repaint takes focus from other
            // controls.
            if (GlobalUI.EditPanel is null)
            {
                return;
            }

            if (WindowRepaintEnabled)
            {
                Global.RepaintAllViews();

                if (GlobalUI.RibbonWindowArtToPart is not null)
                {
                    GlobalUI.RibbonWindowArtToPart.Focus();
                }
            }
        }

        public override void DisplayError(string aStartText)
        {
            GlobalUI.DisplayError(aStartText);
            return;
        }

        public override void DisplayMessage(string header, string aStartText)
        {
            GlobalUI.DisplayMessage(header, aStartText);
            return;
        }

        public override bool DisplayQuestionMessage(string header, string aStartText)
        {
            return GlobalUI.DisplayQuestionMessage(header, aStartText);
        }

        public override bool GetSubDSelectionCenter(object graphicObject, out IwVector3d center, out int dimension, out IwVector3d dimensionVector)
        {
            // Works only for a SubD shown in SubD display mode; any other input returns false with
            // a zero center, dimension 0 and a zero vector.
            VPGASubDObject subd = graphicObject as VPGASubDObject;
            IwAxis2Placement transform = (subd is not null) ? subd.NodePlacement : new IwAxis2Placement();
            center = new IwVector3d();
            dimension = 0;
            dimensionVector = new IwVector3d(0.0, 0.0, 0.0);

            if ((subd is null) || (subd.DisplayMode != DisplayMode.SubD))
            {
                return false;
            }

            IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyVertex> vtxArray;
            AbstractTopologySelection currentSel = subd.SubDExec.CurrentSelection;

            // The selected poly vertices are looked up by unique id and mapped through the SubD's
            // node placement before any averaging.
            vtxArray = currentSel.GetPolyVertices();

            //dimension == 0, 1 or 3
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            
            foreach (var vtx in vtxArray)
            {
                points.Add(transform.TransformPoint(subd.GetSubDVertexPoint(vtx.UniqueId)));
            }

            // One point gives that point and dimension 0. Two give the midpoint, dimension 1 and
            // vector p1 - p0, e.g. (0,0,0) and (4,0,0) give center (2,0,0) and vector (4,0,0). Any
            // other count takes the plain average with dimension 3 and a zero vector.
            if (points.Size == 1)
            {
                dimension = 0;
                dimensionVector = new IwVector3d(0, 0, 0);
                center = points[0];
            }
            else if (points.Size == 2)
            {
                dimension = 1;
                dimensionVector = points[1] - points[0];
                center = (points[0] + points[1]) / 2;
            }
            else
            {
                IwVector3d sum = IwVector3d.Zero;
                foreach (var vec in points)
                {
                    sum += vec;
                }
                center = sum / points.Size;
                dimension = 3;
            }
            return true;
        }

        public override double ConvertToContextUnits(double value)
        {
            // Both unit conversions return the value unchanged, matching the millimeters with 15
            // significant figures reported by GetContextUnits.
            return value;
        }

        public override double ConvertFromContextUnits(double value)
        {
            return value;
        }

        public override void GetContextUnits(out IwUnits units, out int sigFigs)
        {
            units = IwUnits.Millimeters;
            sigFigs = 15;
        }
        public override Distance SnapAndTruncate(Distance valueToSnap)
        {
            // Only DistanceInUnits is snapped, with the same PlatformContext routine used for the
            // cursor readout, and the Distance is then returned.
            valueToSnap.DistanceInUnits = VPGATopLevelObjects.PlatformContext.SnapAndTruncate(valueToSnap.DistanceInUnits);
            return valueToSnap;
        }
    }
}
