/*
 * Implements the application's open and close commands, along with several smaller ribbon
 * handlers, viewport display toggles, a wire-edge merging helper and OpenUSD export and import
 * that run on a background worker. Opening resolves a path from one of three sources: startup
 * arguments, a command parameter, or a file dialog. Regression scripts are diverted before
 * anything else happens. A parameter naming a non-native file is handed to import, and the
 * imported selection may then be rescaled. Native files are prepared, the current document is
 * offered for saving, and the file is loaded. The loaded context then replaces Global.OpenContext
 * while repainting is suppressed, and the repaint flag, cursor and viewers are restored in finally
 * blocks.
 */
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGATopLevelObjects;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Input;

namespace Teltazo.AvaloniaUI
{
    public partial class UISubdApplicationCommands
    {
        /// <summary>
        /// restoreEditing decides whether an object saved in edit mode re-enters editing after the
        /// load. The forceCorrectRead flag gates the whole native-load section at the end, and only
        /// branches that settle on a native file path set it to true.
        /// </summary>
        private static void OnOpenExecuteCore(object sender, ExecutedRoutedEventArgs? e, bool restoreEditing)
        {
            // Stays 1.0 unless the import options window returns a different factor.
            double scaleFactor = 1.0;
            int index = 0;
            string filePath = "";
            bool? forceCorrectRead = false;

            // The main window is used as the owner of the file dialog. The application menu is
            // closed first, before any dialog or load work starts.
            Avalonia.Controls.Window? mainWindow = GlobalCore.UICallback.GetMainWindow() as Avalonia.Controls.Window;
            CloseApplicationMenu(mainWindow);

            // A null event argument means a startup launch, so the sender carries the launch
            // arguments and only the first input file is used.
            if (e == null)
            {
                // This case is executed from startup
                var parameters = sender as FileTransInfo;
                filePath = DocumentFileLocation.ResolvePath(parameters?.inputFiles?.FirstOrDefault(), "startup");
                // The regression script check runs before the extension check, so script files
                // never reach the native-extension rejection below.
                if (TryOpenRegressionScript(filePath)) return;
                mainWindow = null;
                // EndsWith with ignoreCase true accepts any casing. For example, "Part.PWRSRF"
                // passes, while "part.step" is rejected with a message pointing to Import.
                if (string.IsNullOrWhiteSpace(filePath) || (!filePath.EndsWith(".pwrsrf", true, null) &&
                    !filePath.EndsWith(".pwrsrf_root", true, null)))
                {
                    GlobalCore.UICallback.DisplayError("The saved-document loader only accepts .PwrSrf or .PwrSrf_Root files. Use Import for source files such as STEP.");
                    return;
                }
                forceCorrectRead = true;
            }
            else if (e.Parameter is IDocumentReference || e.Parameter is Uri || e.Parameter is string)
            {
                // This case is called from the recent saved documents & the initial execution
                object parameter = e.Parameter;
                // Pulls a location string out of each accepted parameter kind. A reference with no
                // Location yields null, which ResolvePath then has to handle.
                string fileLocation = parameter is IDocumentReference docRef ? docRef.Location?.OriginalString
                                    : parameter is Uri uri ? uri.OriginalString
                                    : parameter as string;
                filePath = DocumentFileLocation.ResolvePath(fileLocation, "open-command");
                if (TryOpenRegressionScript(filePath)) return;
                // The event args are rebuilt around a RecentDocumentReference that carries the
                // file name and the normalized URI, so the import path below receives that
                // reference as its parameter. The boolean result of TryNormalize is not checked.
                DocumentFileLocation.TryNormalize(fileLocation, out var normalizedUri);
                e = new ExecutedRoutedEventArgs(e.Command,
                    new RecentDocumentReference(Path.GetFileName(filePath), normalizedUri),
                    e.Source);
                forceCorrectRead = true;

                // The comparison uses invariant lowercase, so any extension other than the two
                // native ones is treated as an import rather than a document load.
                string lowerPath = filePath.ToLowerInvariant();
                if (!lowerPath.EndsWith(".pwrsrf_root") && !lowerPath.EndsWith(".pwrsrf"))
                {
                    // The rescaling below works on whatever geometry is selected once the import
                    // call has returned.
                    OnImportExecute(sender, e);
                    IwTArray<AbsGeometricObject> graphicObjects = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
                    if (graphicObjects.Size > 0)
                    {
                        // The world bounding-box diagonal of the last selected object is shown in
                        // the import options window, which writes the chosen factor back through
                        // scaleFactor.
                        AbsGeometricObject? lastGraphicObject = graphicObjects.LastElement;
                        if (lastGraphicObject == null) return;
                        IwExtent3d extent = lastGraphicObject.WorldSpaceBoundingBox;
                        IwVector3d diagVector = extent.Max - extent.Min;

                        GlobalCore.UICallback.OpenImportOptionsWindow(diagVector, out scaleFactor);
                        // A factor of exactly 1 skips all transforms. For a factor of 25.4, every
                        // selected object's placement is combined with a uniform (25.4, 25.4,
                        // 25.4) scale axis.
                        if (scaleFactor != 1)
                        {
                            IwAxis2Placement axis = new(false);
                            if (scaleFactor != 1)
                                axis.Scale = new IwVector3d(scaleFactor, scaleFactor, scaleFactor);

                            foreach (AbsGeometricObject graphicObject in graphicObjects)
                            {
                                if (graphicObject != null)
                                {
                                    IwAxis2Placement axis2Plac = graphicObject.NodePlacement;
                                    graphicObject.NodePlacement = axis2Plac.TransformAxis2PlacementWithScale(axis);
                                    // The scaled placement is pushed into the geometry before the
                                    // object is invalidated.
                                    graphicObject.PushTransformToGeometry();
                                    if (graphicObject != null && graphicObject.ReferenceGeometry != null)
                                    {
                                        IwAxis2Placement axis2Plac2 = graphicObject.ReferenceGeometry.NodePlacement;
                                        graphicObject.ReferenceGeometry.NodePlacement = axis2Plac2.TransformAxis2PlacementWithScale(axis);
                                    }
                                    graphicObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry);
                                }
                            }

                            GlobalCore.UICallback.ZoomToFit();
                            Global.RepaintAllViews();
                        }
                    }

                    // The import route stops here, so it skips the recent-documents list, the save
                    // prompt and the context swap.
                    return;
                }
            }
            else
            {
                // Ask the user for the desired file
                CommonOpenFileDialog fileDialog = new()
                {
                    IsFolderPicker = false,
                    InitialDirectory = GlobalCore.UICallback.GetLastDirectory(),
                };
                // The combined filter lists .PwrSrf_Root only when multi-file directory save is
                // enabled, and the separate root-file filter is added under the same condition.
                fileDialog.Filters.Add(new CommonFileDialogFilter(
                    "Power Surfacing parts and regression scripts",
                    Global.PlatformSettings.EnableMultiFileDirectorySave ? "*.PwrSrf;*.PwrSrf_Root;*.jsonl" : "*.PwrSrf;*.jsonl"));
                if (Global.PlatformSettings.EnableMultiFileDirectorySave)
                    fileDialog.Filters.Add(new CommonFileDialogFilter("Power Surfacing Studio File (*.PwrSrf_Root,)", ".PwrSrf_Root"));
                fileDialog.Filters.Add(new CommonFileDialogFilter("Power Surfacing Studio Portable File", "*.PwrSrf"));
                fileDialog.Filters.Add(new CommonFileDialogFilter(RegressionScriptFilterName, "*.jsonl"));
                fileDialog.Title = "Open a Power Surfacing part or regression script";

                if (fileDialog.ShowDialog(mainWindow) == CommonFileDialogResult.Ok)
                {
                    filePath = DocumentFileLocation.ResolvePath(fileDialog.FileName, "file-picker");
                    if (TryOpenRegressionScript(filePath)) return;
                    // For root files, the last path segment is stripped so the next dialog opens
                    // one level up. For example, dir "C:\work\Car.PwrSrf_Root" gives curDir
                    // "Car.PwrSrf_Root" and saves "C:\work\". The Contains test matches only the
                    // two spellings shown.
                    string dir = Path.GetDirectoryName(filePath);
                    string[] splitDir = dir.Split(Path.DirectorySeparatorChar);
                    string curDir = splitDir[splitDir.Length - 1];
                    if (filePath.Contains(".PwrSrf_Root") || filePath.Contains(".pwrsrf_root"))
                    {
                        string trueDir = dir.Remove(dir.Length - curDir.Length, curDir.Length);
                        GlobalCore.UICallback.SaveLastDirectory(trueDir);
                    }
                    else
                        GlobalCore.UICallback.SaveLastDirectory(dir);
                    forceCorrectRead = true;
                }
                else
                {
                    // A cancelled dialog is logged and returns without changing any state.
                    DocumentFileDiagnostics.Write("open-cancelled", null, "reason=file-picker");
                    return;
                }
            }

            if (forceCorrectRead == true)
            {
                // The path goes into the recent list before preparation, so it is listed even if
                // PrepareLoad fails.
                GlobalCore.UICallback.AddRecentSavedDocument(filePath);
                DocumentFileDiagnostics.Write("loader-selected", filePath,
                    "loader=DocumentFileService header=DocumentSchema format=PowerSurfacing-document");
                DocumentFileDiagnostics.Write("prepare-load", filePath);
                // Preparation failures are reported and end the open before the user is asked to
                // save, so the current document stays untouched.
                try { DocumentFiles.PrepareLoad(filePath); }
                catch (Exception exception)
                {
                    DocumentFileDiagnostics.Write("prepare-failed", filePath, error: exception);
                    GlobalCore.UICallback.DisplayError("Could not open the saved document. " + exception.Message);
                    return;
                }

                DocumentFileDiagnostics.Write("save-before-open-check", filePath);
                // The save prompt comes only after preparation succeeds. Cancelling the save
                // aborts the open and leaves the current document in place.
                if (ShouldSaveBeforeExit()) { SaveAsCurrentContext(out bool cancelRequest); if (cancelRequest) { DocumentFileDiagnostics.Write("open-cancelled", filePath, "reason=save-current-document"); return; } }

                // contextFileOpen owns the loaded context until it is adopted. It is set to null
                // on handoff, so the finally block disposes it only when the load failed before
                // adoption.
                PlatformContext? contextFileOpen = null;
                // The previous repaint flag is saved so the finally block can restore it instead
                // of forcing it to false.
                bool wasRepaintDisabled = GlobalCore.RepaintAllViewsDisabled;
                GlobalCore.RepaintAllViewsDisabled = true;
                try
                {
                    GlobalCore.UICallback.SetBusyCursor();
                    // The debug read stream is passed into the load options, and the finally block
                    // disposes it and clears it.
                    DocumentLoadResult loadResult = DocumentFiles.Load(new DocumentLoadRequest
                    {
                        Path = filePath,
                        Options = new DocumentLoadOptions { DebugOutput = PlatformContext.DebugStreamRead },
                        Operation = DocumentOperationContext.None,
                    });
                    contextFileOpen = loadResult.Context;
                    DocumentFileDiagnostics.Write("loader-returned", filePath,
                        $"contextPresent={contextFileOpen != null} contextType={contextFileOpen?.GetType().FullName}");

                    // Whether the camera was unset is captured before
                    // EnsureViewportForPresentation runs. It is used later to zoom only documents
                    // that were loaded without a camera.
                    bool viewportCameraUnset = contextFileOpen.ViewportContainer?.ActiveViewport?.Camera == null;
                    Viewport viewport = contextFileOpen.EnsureViewportForPresentation();

                    // Command modes are cleared before the old context is disposed.
                    Global.CommandModeController.ClearCommandStack();
                    Global.CommandModeController.ClearAuxillaryCommandModes();

                    // Switch out to a new graphics window with the old graphics window size and minimized
                    // Necessary for flaw grading, as we can't create new graphics window in middle of flaw grading
                    GlobalCore.UICallback.SetGraphicsWindow(GlobalCore.UICallback.GetGraphicsWindow());

                    // Dispose stuff in open context
                    Global.OpenContext?.Dispose();

                    // Update context in model tree with the one that was loaded
                    Global.OpenContextContainer.AddChild(contextFileOpen);
                    // The ownership handoff: once the new context is global, the local is cleared
                    // so finally will not dispose the live document.
                    Global.OpenContext = contextFileOpen; contextFileOpen = null;
                    // The render settings store is notified as soon as the open context changes.
                    BlenderRenderSettingsStore.NotifyContextChanged();

                    // Edit part object if it was in Object Edit mode
                    AbsGeometricObject? geomObj = Global.OpenContext.GraphicObjContainer.PersistentEditObject;
                    // The persistent edit object is re-entered only when restoreEditing is true,
                    // but it is cleared in either case so it is not applied again later.
                    if (geomObj != null)
                    {
                        if(restoreEditing)
                        {
                            geomObj.Edit(EditOptionsFlags.None);
                        }
                        Global.OpenContext.GraphicObjContainer.PersistentEditObject = null;
                    }

                    // Size and zoom to active viewport
                    IwIntVector2d glWidthAndHeight = GlobalCore.UICallback.GetOpenGLWidthAndHeight();
                    // The size is applied only when both dimensions are positive. For example, a 0
                    // by 0 surface leaves the viewport size unchanged.
                    if (glWidthAndHeight.x > 0 && glWidthAndHeight.y > 0)
                        viewport.ChangeSize(glWidthAndHeight.x, glWidthAndHeight.y);
                    if (viewportCameraUnset)
                        viewport.Zoom(false, false);

                    // The context is marked unmodified after the resize and zoom, so those steps
                    // do not count as user edits.
                    Global.OpenContext.IsContextModified = false;

                    // A SubD object's reference mesh is added to the container only when the mesh
                    // is not already among the visible objects and has no parent. The index out
                    // value is not used afterward.
                    IwTArray<AbsGeometricObject> visibleGraphObjs = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree();
                    foreach (AbsGeometricObject abs in visibleGraphObjs)
                    {
                        if (abs is VPGASubDObject sub)
                        {
                            if (sub.ReferenceGeometry is VPGAMeshObject mesh && !visibleGraphObjs.FindElement(mesh, out index) && mesh.Parent == null)
                                Global.OpenContext.GraphicObjContainer.AddChild(mesh);
                        }
                    }

                    // SaveFileName is set only on the success path, as the last step of adoption.
                    Global.SaveFileName = filePath;
                    DocumentFileDiagnostics.Write("document-adopted", filePath);
                }
                catch (Exception ex)
                {
                    DocumentFileDiagnostics.Write("open-failed", filePath, error: ex);
                    MessageBox.Show("Unable to open the Power Surfacing file. " + ex.Message, "Power Surfacing");
                }
                finally
                {
                    // The nested finally restores the repaint flag, the cursor and the viewers
                    // even if a disposal throws.
                    try { contextFileOpen?.Dispose(); PlatformContext.DebugStreamRead?.Dispose(); PlatformContext.DebugStreamRead = null; }
                    finally
                    {
                        GlobalCore.RepaintAllViewsDisabled = wasRepaintDisabled;
                        GlobalCore.UICallback.SetDefaultCursor();
                        (GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer)?.ContainerChanged(true);
                        (GlobalCore.UICallback.MaterialViewerWindow as MaterialViewer)?.ResetContainer();
                        // Views are repainted after the viewers refresh, whether the load
                        // succeeded or failed.
                        Global.RepaintAllViews();
                        DocumentFileDiagnostics.Write("open-ui-refreshed", filePath,
                            $"activeContextPresent={Global.OpenContext != null} activeViewportPresent={Global.ActiveViewport != null}");
                    }
                }
            }
        }

        /// <summary>
        /// Sorts two parallel arrays into ascending face-count order, swapping both so each brep
        /// keeps its count. numFaces must be at least as long as ebos. Trace for [5,2,7]: at x=0,
        /// j=1 swaps to give [2,5,7], and no later comparison swaps. Equal counts are not swapped.
        /// </summary>
        private static void SortEbosArray(IwTArray<VPGABrepObject> ebos, IwTArray<int> numFaces)
        {
            // stupid little bubble sort
            for (int x = 0; x < ebos.Size - 1; x++)
            {
                for (int j = x + 1; j < ebos.Size; j++)
                {
                    if (numFaces[j] < numFaces[x])
                    {
                        // Sort the number array
                        int temp = numFaces[x];
                        numFaces[x] = numFaces[j];
                        numFaces[j] = temp;

                        // Sort the brep array
                        VPGABrepObject tempAbs = ebos[x];
                        ebos[x] = ebos[j];
                        ebos[j] = tempAbs;
                    }
                }
            }
        }

        private static void closeFileRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// If the user cancels the save prompt, the document stays open.
        /// </summary>
        private static void closeFileRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Check if the user wants to save the current file
            if (ShouldSaveBeforeExit())
            {
                SaveAsCurrentContext(out bool cancelRequest);
                if(cancelRequest)
                    return;
            }

            CloseCurrentDocument();
        }

        /// <summary>
        /// Repainting is suppressed only while command modes and the file name are cleared. It is
        /// set back to false rather than to any earlier value, and then the context is reset and
        /// the UI refreshed.
        /// </summary>
        internal static void CloseCurrentDocument()
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                // Clear out command modes
                Global.CommandModeController.ClearCommandStack();
                Global.CommandModeController.ClearAuxillaryCommandModes();

                // Clear out old file name
                Global.SaveFileName = "";
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
            }

            // Set off again
            Global.ReSetContext();
            // The render settings store and the material viewer follow the new context created by
            // ReSetContext.
            BlenderRenderSettingsStore.NotifyContextChanged();
            (GlobalCore.UICallback.MaterialViewerWindow as MaterialViewer)?.ResetContainer();

            // Switch out to a new graphics window with the old graphics window size and minimized
            // Necessary for flaw grading, as we can't create new graphics window in middle of flaw grading
            GlobalCore.UICallback.SetGraphicsWindow(GlobalCore.UICallback.GetGraphicsWindow());

            // Zooms only if an active viewport exists after the reset.
            Global.ActiveViewport?.Zoom(false, false);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Used for when we close an settings window
        /// </summary>
        public static void OnCloseSettingsWindow(object? sender, EventArgs e)
        {
            // Runs from the settings window's Closed event, so the settings file is written after
            // editing ends.
            GlobalCore.UICallback.WritePlatformSettingsFile();
            Global.RepaintAllViews();
            GlobalCore.UICallback.RepaintMainWindow();
        }

        private static void platformSettingsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // The window binds directly to the global PlatformSettings object rather than to a
            // copy made here.
            WpfApplicationSettingsWindow settingsDialog = new()
            {
                Owner = GlobalCore.UICallback.GetMainWindow() as Avalonia.Controls.Window,
                DataContext = Global.PlatformSettings
            };
            // The handler is attached before Show. Because the window is modeless, this method
            // returns while the window is still open.
            settingsDialog.Closed += OnCloseSettingsWindow;
            settingsDialog.Show();
        }

        private static void documentSettingsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // The document settings window is modal and bound to the open context. The repaints
            // run only after it closes.
            WpfDocumentSettingsWindow settingsDialog = new()
            {
                DataContext = Global.OpenContext
            };
            settingsDialog.ShowDialog();
            Global.RepaintAllViews();
            GlobalCore.UICallback.RepaintMainWindow();
        }

        private static void clearHistoryRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // The window is modeless and owned by the main window, when that window is an Avalonia
            // window.
            new WpfClearHistoryWindow { Owner = GlobalCore.UICallback.GetMainWindow() as Avalonia.Controls.Window }.Show();
        }

        private static void customizeUserInterfaceRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            new CustomizeUIWindow { Owner = GlobalCore.UICallback.GetMainWindow() as Avalonia.Controls.Window }.Show();
        }

        private static void aiCommandRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Without a DockSite the command does nothing.
            if (GlobalCore.UICallback.GetDockSite() is not DockSite dockSite)
                return;

            // The chat window is created and floated only on the first call, at 460 by 360, offset
            // 140 and 180 from the main window's position, or at a null point when there is no
            // such window. Later calls reopen the same instance.
            if (aiChatToolWindow == null)
            {
                aiChatToolWindow = new WpfAiChatWindow(dockSite);
                var initialSize = new Avalonia.Size(460, 360);
                Avalonia.Point? floatPoint = GlobalCore.UICallback.GetMainWindow() is Avalonia.Controls.Window mainWindow
                    ? new Avalonia.Point(mainWindow.Position.X + 140, mainWindow.Position.Y + 180)
                    : null;
                aiChatToolWindow.Float(floatPoint, initialSize);
            }
            else
            {
                aiChatToolWindow.Open();
            }

            // Activates the window on both paths.
            aiChatToolWindow.Activate();
        }


        /// <summary>
        /// Merges wire edges built from the edges of an Iw Brep.
        /// </summary>
        private static IwBrep RunWireMeshMaker(IwBrep brep)
        {
            // All three breps take the source tolerance times 1000. For example, a tolerance of
            // 1e-6 becomes 1e-3.
            IwBrep newBrep = new IwBrep();
            newBrep.SetTolerance(brep.Tolerance * 1000, false);
            IwBrep combinedBrep = new IwBrep();
            combinedBrep.SetTolerance(brep.Tolerance * 1000, false);

            foreach (IwEdge edge in brep.GetEdges())
            {
                IwBrep sweepRegionBrep = new IwBrep();
                sweepRegionBrep.SetTolerance(brep.Tolerance * 1000, false);
                // Copy the curve first
                IwCurve edgeCrv = default;
                // Each edge curve is copied, so the wire edge gets its own curve and the source
                // brep's curve is not shared.
                edge.Curve.Copy(out edgeCrv);
                IwExtent1d edgeInterval = edgeCrv.NaturalInterval;

                // Evaluate the curve end points
                IwVector3d p0 = default, p1 = default;
                edgeCrv.EvaluatePoint(edgeInterval.Min, out p0);
                edgeCrv.EvaluatePoint(edgeInterval.Max, out p1);

                IwShell shell = default;
                IwVertex vertex0 = default, vertex1 = default;
                // Each endpoint becomes a vertex in its own shell in the infinite region, and the
                // two vertices are then joined by one wire edge over the curve's natural interval.
                sweepRegionBrep.MakeShellVertex(sweepRegionBrep.InfiniteRegion, p0, out shell, out vertex0);
                sweepRegionBrep.MakeShellVertex(sweepRegionBrep.InfiniteRegion, p1, out shell, out vertex1);
                IwEdge outEdge = default;
                sweepRegionBrep.MakeWireEdge(sweepRegionBrep.InfiniteRegion, vertex0, vertex1, edgeCrv, edgeInterval, IwOrientationType.SameOrientation, out outEdge);
                // The merge writes its result back into combinedBrep, so each edge is merged into
                // the accumulated result, using a 20-degree angle tolerance.
                IwMerge merge = new IwMerge(combinedBrep, sweepRegionBrep, combinedBrep.Tolerance, IwMath.DegreesToRadians(20));
                merge.ManifoldBoolean(IwBooleanOperationType.Merge, out combinedBrep);
            }
            combinedBrep.Draw(2);
            IwExtent3d combinedBrepBox = new IwExtent3d();
            combinedBrepBox.Init();
            combinedBrep.CalculateBoundingBox(ref combinedBrepBox);
            // The step size is one hundredth of the merged bounding-box diagonal. For example, a
            // diagonal of 50 gives 0.5.
            double stepsize = combinedBrepBox.DiagonalVector.Length() / 100;
            // ElementAtOrDefault(11) takes the twelfth edge. With fewer than twelve edges it
            // returns null and newBrep is returned at once.
            IwEdge edge1 = combinedBrep.GetEdges().ElementAtOrDefault(11);
            if (edge1 == null)
                return newBrep;
            IwCurve edgeCurve = edge1.Curve;
            IwVertex vertex = edge1.EndVertex;
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            vertex.GetEdges(edges);

            return newBrep;
        }

        private static void zebraToggleRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Flips the active viewport's flag and then repaints both the views and the main
            // window, the same pattern the following toggles use.
            Global.ActiveViewport.DisplayZebra = !Global.ActiveViewport.DisplayZebra;
            Global.RepaintAllViews();
            GlobalCore.UICallback.RepaintMainWindow();
        }

        private static void axisDisplayToggleRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.ShowXYZAxes = !Global.ActiveViewport.ShowXYZAxes;
            Global.RepaintAllViews();
            GlobalCore.UICallback.RepaintMainWindow();
        }

        private static void originDisplayToggleRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.ShowOrigin = !Global.ActiveViewport.ShowOrigin;
            Global.RepaintAllViews();
            GlobalCore.UICallback.RepaintMainWindow();
        }

        private static void buildVolumeDisplayToggleRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Global.ActiveViewport.ShowBuildVolume = !Global.ActiveViewport.ShowBuildVolume;
            // The view zooms only when the build volume is switched on.
            if (Global.ActiveViewport.ShowBuildVolume)
                Global.ActiveViewport.Zoom(false, false);
            Global.RepaintAllViews();
            GlobalCore.UICallback.RepaintMainWindow();
        }

        public static void setBuildVolumeRibbonCmd_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            // The window is modeless, so these repaints run right after Show, not after the window
            // closes.
            new WpfBuildVolumeWindow { Owner = GlobalCore.UICallback.GetMainWindow() as Avalonia.Controls.Window }.Show();
            Global.RepaintAllViews();
            GlobalCore.UICallback.RepaintMainWindow();
        }

        public static void helpDisplay_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // UseShellExecute hands the address to the operating system's default handler.
            Process.Start(new ProcessStartInfo(@"http://www.surfacing-help.example/Help.html") { UseShellExecute = true });
        }

        private static void zebraToggleRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Always enabled, and marking the event handled stops it from routing further.
            e.CanExecute = true;
            e.Handled = true;
        }

        private static void runRegressionRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
        }

        private static void ExportOpenUsdWithProgress(string fileName, IEnumerable<AbsGeometricObject> objects)
        {
            // The scene is captured on the calling thread, so the worker only writes the file.
            // Write polls CancellationPending so it can stop early.
            OpenUsdSceneData scene = OpenUsdSceneFile.Capture(objects);
            Exception? failure = null;
            BackgroundWorker worker = new();
            worker.DoWork += (_, _) =>
            {
                try
                {
                    OpenUsdSceneFile.Write(fileName, scene, cancelRequested: () => worker.CancellationPending);
                }
                catch (Exception exception)
                {
                    // Exceptions are stored in the closure and rethrown after the progress job
                    // returns. Cancellation is rethrown unchanged, and any other failure is
                    // wrapped in InvalidDataException with the original as the inner exception.
                    failure = exception;
                }
            };

            GlobalCore.UICallback.RunJobWithProgress(worker, null, "Exporting OpenUSD Scene", !(GlobalCore.UICallback.GetMainWindow() is ApplicationWindow));
            if (failure is OperationCanceledException)
                throw failure;
            if (failure != null)
                throw new InvalidDataException(failure.Message, failure);
        }

        /// <summary>
        /// Reads the OpenUSD polygonal scene on a background thread and then installs it.  No scene,
        /// context, object-viewer, material-viewer, or model-tree mutation is published until the
        /// reader has completed.
        /// </summary>
        private static void ReadOpenUsdWithProgress(FileTransInfo job)
        {
            // scene and failure are set by the worker and read only after RunJobWithProgress
            // returns. Read reports its progress through ReportProgress.
            OpenUsdSceneData? scene = null;
            Exception? failure = null;
            BackgroundWorker worker = new();
            worker.DoWork += (_, _) =>
            {
                try
                {
                    scene = OpenUsdSceneFile.Read(job.inputFiles[0], cancelRequested: () => worker.CancellationPending, progress: (percentage, message) => worker.ReportProgress(percentage, message));
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
            };

            // UI actions are turned off for the whole import and restored to their previous value
            // in finally, rather than forced back on.
            bool previousUiDisabled = Global.CommandModeController.UIActionsTurnedOff;
            Global.CommandModeController.UIActionsTurnedOff = true;
            try
            {
                GlobalCore.UICallback.RunJobWithProgress(worker, job, "Importing OpenUSD Scene", !(GlobalCore.UICallback.GetMainWindow() is ApplicationWindow));
                // Cancellation, whether signalled by an exception or by the pending flag, returns
                // quietly without installing anything.
                if (failure is OperationCanceledException || worker.CancellationPending)
                    return;
                if (failure != null)
                    throw new InvalidDataException(failure.Message, failure);
                // A null scene with no failure also installs nothing.
                if (scene == null)
                    return;

                // The scene is named after the input file without its extension, for example "car"
                // for "car.usda", and then the active part's rollback is moved to the end.
                InstallOpenUsdScene(scene, (ImportObjectsCmd)job.m_importCmd, Path.GetFileNameWithoutExtension(job.inputFiles[0]), true);
                Global.OpenContext.ActivePart?.MoveRollbackToEnd();

                GlobalCore.UICallback.RefreshObjectViewer();
                (GlobalCore.UICallback.MaterialViewerWindow as MaterialViewer)?.LoadTreeFromContainer();

                // Every warning, including duplicates, goes into TransLog, but the message box
                // shows at most 12 distinct ones. For example, 20 warnings with 15 distinct
                // produce 20 log lines and 12 shown.
                if (scene.Warnings.Count > 0)
                {
                    string message = string.Join(Environment.NewLine, scene.Warnings.Distinct().Take(12));
                    foreach (string warning in scene.Warnings) job.TransLog.Add(warning);
                    MessageBox.Show(GlobalCore.UICallback.GetMainWindow() as Avalonia.Controls.Window,
                        "The polygonal scene was imported with these limitations:\r\n\r\n" + message,
                        "OpenUSD Import", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception exception)
            {
                // Any failure, including one during installation, is logged and shown to the user
                // and is not rethrown.
                job.TransLog.Add("OpenUSD import failed: " + exception.Message);
                MessageBox.Show(GlobalCore.UICallback.GetMainWindow() as Avalonia.Controls.Window, exception.Message,
                    "OpenUSD Import Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Global.CommandModeController.UIActionsTurnedOff = previousUiDisabled;
            }
        }
    }
}
