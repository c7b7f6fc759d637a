/*
 * Routes import and open commands to format-specific readers. OnImportExecute gets file names from
 * a document reference or a multi-select file dialog. When any STEP file is chosen, all STEP files
 * go through an options dialog, and optionally a per-file partial selection, as one batch command.
 * Otherwise each file gets its own option dialog and its own ImportObjectsCmd.
 * OnImportExecuteDoWork takes one FileTransInfo, picks a reader by extension, and either hands off
 * to a progress reader or loads native brep, polybrep, mesh and part files into the open context.
 * OnOpenExecute and OpenForScriptPlayback share OpenDocument, which logs the request and turns any
 * failure of the core open into an error message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.StepFileReader;
using Path = System.IO.Path;


namespace Teltazo.AvaloniaUI
{
    public partial class UISubdApplicationCommands
    {
        /// <summary>
        /// Dispatches one import job by file extension. The file read is inputFiles[0], or
        /// outputFile when that is set, so inputFiles must hold at least one entry even when an
        /// output file is present. STEP goes to the tracker window; USD, STL, OBJ, PLY, 2D drawings
        /// and FBX go to their progress readers; native Iw formats are read inline. An unrecognized
        /// extension throws in automated mode and shows a message otherwise.
        /// </summary>
        public static void OnImportExecuteDoWork(FileTransInfo fti)
        {
            // Set only by the native-format branches that add geometry here; at the end it lets
            // the isometric view be applied even when the command reports no resulting objects.
            bool reloadMesh = false;

            // Captured before dispatch and written back onto the job in the part-file branch
            // before that reader runs.
            bool needCleanup = fti.m_brepsNeedCleanup;
            string inputFile = fti.inputFiles[0];
            if (fti.outputFile != null)
                inputFile = fti.outputFile;

            System.ComponentModel.BackgroundWorker bw = null;
            Avalonia.Controls.Window mainWindow = GlobalCore.UICallback.GetMainWindow() as Avalonia.Controls.Window;

            bool displayFileInWireframe = fti.m_showWireframeOnly;

            // A null worker means the synchronous path: part files use the progress reader, and
            // only then is the view reset at the end.
            bw = fti.m_worker;

            // The as-cast yields null when the job carries no command or one of another type; the
            // final view check then rests on reloadMesh alone.
            ImportObjectsCmd cmd = fti.m_importCmd as ImportObjectsCmd;
            if (cmd != null)
                _ = cmd.ImportAsRefMesh;

            // Matches .stp or .step in any letter case, since the name is lowercased first.
            if ((inputFile.ToLower().EndsWith(".stp") || inputFile.ToLower().EndsWith(".step")))
            {
                try
                {
                    // The shared tracker window is reused only if it is an import tracker and
                    // still loaded; otherwise a new tracker replaces it, so jobs are never queued
                    // on a closed window.
                    if (GlobalCore.UICallback.TrackerWindow is not ImportCadTracker)
                        GlobalCore.UICallback.TrackerWindow = new ImportCadTracker();
                    else if (!(GlobalCore.UICallback.TrackerWindow as ImportCadTracker)!.IsLoaded)
                    {
                        var tracker = new ImportCadTracker();
                        GlobalCore.UICallback.TrackerWindow = tracker;
                    }
                    (GlobalCore.UICallback.TrackerWindow as ImportCadTracker)!.AddJob(fti);
                    (GlobalCore.UICallback.TrackerWindow as ImportCadTracker)!.BeginTranslation();
                }
                catch (Exception ex)
                {
                    // Failures while creating the tracker or queuing the job are shown rather than
                    // thrown; the rollback and view steps below are skipped for STEP either way.
                    GlobalCore.UICallback.DisplayError("Unable to start import: " + ex.Message);
                }
            }
            else
            if (OpenUsdSceneFile.IsSupported(inputFile))
            {
                // OpenUSD support is decided by its own check, ahead of every plain extension test
                // below.
                ReadOpenUsdWithProgress(fti);
            }
            else
            if (inputFile.EndsWith(".stl", true, null))
            {
                ReadSTLWithProgress(fti);
            }
            // ---------------------------------------------------------------
            // Wavefront OBJ import
            // ---------------------------------------------------------------
            else
            if (inputFile.EndsWith(".obj", true, null))
            {
                ReadOBJWithProgress(fti);
            }
            // ---------------------------------------------------------------
            // Stanford PLY import
            // ---------------------------------------------------------------
            else
            if (inputFile.EndsWith(".ply", true, null))
            {
                ReadPLYWithProgress(fti);
            }
            // ---------------------------------------------------------------
            // DWG / DXF / SVG 2D CAD import
            // ---------------------------------------------------------------
            else
            if (inputFile.EndsWith(".dwg", true, null)
                || inputFile.EndsWith(".dxf", true, null)
                || inputFile.EndsWith(".svg", true, null))
            {
                ReadCadDrawingWithProgress(fti);
            }
            // ---------------------------------------------------------------
            // FBX (Autodesk Filmbox) import
            // ---------------------------------------------------------------
            else
            if (inputFile.EndsWith(".fbx", true, null))
            {
                ReadFBXWithProgress(fti);
            }
            else
            if (inputFile.EndsWith(".IwBrep", StringComparison.OrdinalIgnoreCase)
                       || inputFile.EndsWith(".IwBrepASCII", StringComparison.OrdinalIgnoreCase)
                       || inputFile.EndsWith(".IwBrepASCIISMS", StringComparison.OrdinalIgnoreCase)
                       || inputFile.EndsWith(".iwb", StringComparison.OrdinalIgnoreCase))
            {// compiled BREPS

                reloadMesh = true;

                IwBrep brep = new IwBrep();
                // Binary is the default; the test below switches to ASCII for .IwBrepASCII,
                // .IwBrepASCIISMS and .iwb, leaving only .IwBrep as binary.
                IwFileType ft = IwFileType.BinaryFileType;

                if (inputFile.EndsWith(".IwBrepASCII", StringComparison.OrdinalIgnoreCase)
                        || inputFile.EndsWith("IwBrepASCIISMS", StringComparison.OrdinalIgnoreCase)
                        || inputFile.EndsWith(".iwb", StringComparison.OrdinalIgnoreCase))
                {
                    ft = IwFileType.ASCIIFileType;
                };

                brep.ReadFromFile(inputFile, ft, false);

                DisplayParameters dp = new DisplayParameters();
                // Display tessellation settings: a 25 degree angle tolerance and a chord height of
                // 0.5 percent, stored as the fraction 0.005 (0.5 / 100).
                dp.m_angleTolDeg = 25;
                dp.m_chordHeightPercent = .5 / 100.0;
                dp.m_curveChordHeight = 0.0;
                brep.IDMappersGenerateUniqueIDs();
                IwTimerCallback callback = new IwTimerCallback();

                // The brep is wrapped as a displayable object using the settings above, with no
                // container argument passed.
                VPGARealBrepObject vib = Global.OpenContext.AddBrep(brep, dp, null);
                vib.Validate(ValidationTypes.None);
                vib.Invalidate(ValidationTypes.Shader);
                vib.Invalidate(ValidationTypes.None);

                // Editing is turned off and both edges and faces are made visible before the
                // graphic cache is rebuilt, so the rebuilt cache reflects these flags.
                brep.EditingEnabled = false;
                vib.HideEdges = false;
                vib.HideFaces = false;

                vib.UpdateGraphicCache();
                // Zoom is called only when a viewport is active; the repaint of all views happens
                // either way.
                if (Global.ActiveViewport != null)
                    Global.ActiveViewport.Zoom(false, false);
                Global.RepaintAllViews();

            }
            else if (inputFile.EndsWith(".pbp", StringComparison.OrdinalIgnoreCase))
            {// compiled BREPS

                reloadMesh = true;

                // Polygonal brep built with a tolerance of 1e-12.
                IwPolyBrep pbrep = new IwPolyBrep(1e-12);
                IwFileType ft = IwFileType.BinaryFileType;

                // This test repeats the branch condition, so every .pbp file is read as ASCII and
                // the binary default is never used here.
                if (inputFile.EndsWith(".pbp", StringComparison.OrdinalIgnoreCase))
                {
                    ft = IwFileType.ASCIIFileType;
                }

                pbrep.ReadFromFile(inputFile, ft, true);

                // The polybrep becomes a subdivision object in the context's graphic container and
                // is then made the only selected object.
                VPGASubDObject subd = Global.OpenContext.AddSubDObjectFromPolyBrep(pbrep,
                       Global.OpenContext.GraphicObjContainer,
                       false,
                       false);

                Global.OpenContext.ObjectExec.Select(subd, SelectAction.ClearSelectionListFirst);
            }
            else if (inputFile.EndsWith(".IwPoly", StringComparison.OrdinalIgnoreCase)
                  || inputFile.EndsWith(".IwPolyASCII", StringComparison.OrdinalIgnoreCase))
            {// compiled BREPS

                reloadMesh = true;

                IwPolyBrep brep = new IwPolyBrep(1e-12);
                IwFileType ft = IwFileType.BinaryFileType;

                // .IwPolyASCII is read as text; .IwPoly stays binary.
                if (inputFile.EndsWith(".IwPolyASCII", StringComparison.OrdinalIgnoreCase))
                {
                    ft = IwFileType.ASCIIFileType;
                }

                brep.ReadFromFile(inputFile, ft, false);

                VPGASubDObject subd = Global.OpenContext.AddSubDObjectFromPolyBrep( brep,
                       Global.OpenContext.GraphicObjContainer,
                       false,
                       false);

                Global.OpenContext.ObjectExec.Select(subd, SelectAction.ClearSelectionListFirst);
            }
            else if (inputFile.EndsWith(".IwMesh", StringComparison.OrdinalIgnoreCase)
                  || inputFile.EndsWith(".IwMeshASCII", StringComparison.OrdinalIgnoreCase))
            {

                reloadMesh = true;

                IwFileType ft = IwFileType.BinaryFileType;

                if (inputFile.EndsWith(".IwMeshASCII", StringComparison.OrdinalIgnoreCase))
                {
                    ft = IwFileType.ASCIIFileType;
                }

                // Native meshes are read through the static reader, added to the graphic container
                // and selected alone, replacing any earlier selection.
                IwMesh mesh = IwMesh.ReadFromFile(inputFile, ft);

                VPGAMeshObject vobj = Global.OpenContext.AddMeshObjectToGraphicObjContainer(mesh);
                Global.OpenContext.ObjectExec.Select(vobj, SelectAction.ClearSelectionListFirst);
            }
            else if (inputFile.EndsWith(".IwProdASCII", StringComparison.OrdinalIgnoreCase)
                  || inputFile.EndsWith(".IwProd", StringComparison.OrdinalIgnoreCase))
            {

                fti.m_brepsNeedCleanup = needCleanup;

                // Without a worker the progress reader runs. With one, the worker's read handler
                // is called directly on this thread, with the existing worker and the job wrapped
                // as the DoWork argument.
                if (bw == null)
                {
                    ReadIwProdWithProgress(fti);
                }
                else
                {
                    DoWorkEventArgs arg = new DoWorkEventArgs(fti);
                    bw_DoReadIwProd(bw, arg);
                }
            }
            else
            {
                // In automated mode an unknown extension throws, so the caller gets an exception
                // instead of a modal message box.
                if (McpImportService.IsAutomated)
                    throw new NotSupportedException("Unsupported File Format: " + inputFile);
                MessageBox.Show("Unsupported File Format", "Power Surfacing");
            }



            // STEP jobs are handed to the tracker, so the rollback move and view reset apply only
            // to the other formats.
            if (!(inputFile.EndsWith(".stp", true, null) || inputFile.EndsWith(".step", true, null)))
            {
                // Moves the active part's rollback to the end; when no part is active, nothing is
                // called.
                Global.OpenContext.ActivePart?.MoveRollbackToEnd();

                if (bw == null)
                {
                    // The isometric view is set only on the synchronous path, and only when a
                    // native file was loaded here or the import command reports at least one
                    // resulting geometry object.
                    if (reloadMesh || (cmd != null && cmd.GetResultingGeometryObjects().Size > 0))
                        Global.ActiveViewport?.SetPredefinedView(PredefinedViews.Iso);

                }
            }

        }

        /// <summary>
        /// Hides the flyout of the ribbon application button named appMenu. A null window, a
        /// missing name or a control of another type leaves the UI unchanged.
        /// </summary>
        private static void CloseApplicationMenu(Avalonia.Controls.Window mainWindow)
        {
            if (mainWindow?.FindName("appMenu") is ActiproSoftware.UI.Avalonia.Controls.Bars.RibbonApplicationButton appMenu)
            {
                appMenu.Flyout?.Hide();
            }
        }

        /// <summary>
        /// Import command handler. Repainting is disabled for the whole run; the finally block
        /// re-enables it and restores the default cursor, including after early returns. When any
        /// STEP file is chosen, only the STEP files are imported, as one batch, and the other
        /// selected files are not processed.
        /// </summary>
        public static void OnImportExecute(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                GlobalCore.UICallback.SetBusyCursor();
                // The command stack is cleared before any import starts.
                Global.CommandModeController.ClearCommandStack();
                string curFileName = "";

                bool? result = false;
                var mainWindow = GlobalCore.UICallback.GetMainWindow() as Window;

                string[] filenames = null;

                // A document reference parameter skips the dialog. The application menu is closed,
                // the single path becomes the file list, and result is set to true so the per-file
                // loop runs.
                if (e.Parameter is IDocumentReference doc)
                {
                    CloseApplicationMenu(mainWindow);
                    curFileName = doc.Location.LocalPath;
                    filenames = new[] { curFileName };
                    result = true;
                }
                else
                {
                    OpenFileDialog dlg = null;
                    dlg = new OpenFileDialog();
                    try
                    {
                        dlg.Multiselect = true;
                        dlg.RecoverOversizedWindow = true;
                        dlg.ReadOnlyChecked = false;
                        // Descriptions and patterns alternate between '|' separators, and patterns
                        // within one entry are split by ';'. The first entry combines every
                        // extension listed after it.
                        dlg.Filter = "All Import Formats | *.stp; *.step; *.usd; *.usda; *.usdc; *.usdz; *.dwg; *.dxf; *.svg; *.obj; *.ply; *.stl; *.IwBrep; *.IwBrepASCII; *.iwb; *.IwBrepASCIISMS; *.IwMesh; *.IwMeshASCII; *.IwPoly; *.pbp; *.IwPolyASCII; *.IwProd; *.IwProdASCII; *.iwc; *.iws; *.IwCurveASCII; *.IwSurfaceASCII" +
                              "|OpenUSD Scene|*.usd;*.usda;*.usdc;*.usdz" +
                              "|STEP | *.stp; *.step" +
                              "|AutoCAD Drawing | *.dwg; *.dxf" +
                              "|Scalable Vector Graphics | *.svg" +
                              "|Wavefront Obj|*.obj" +
                              "|Stanford PLY|*.ply" +
                              "|IW Brep | *.IwBrep; *.IwBrepASCII; *.iwb; *.IwBrepASCIISMS" +
                              "|IW Surface File |*.IwSurfaceASCII; *.iws" +
                              "|IW Curve File |*.IwCurveASCII; *.iwc" +
                              "|IW Mesh | *.IwMesh; *.IwMeshASCII" +
                              "|Iw Polygonal Brep | *.pbp; *.IwPoly; *.IwPolyASCII" +
                              "|Iw PART files |*.IwProd;*.IwProdASCII" +
                              "|Stereolithography STL|*.stl";
                        // Any exception from setting up or showing the dialog is swallowed,
                        // leaving filenames null so the no-files message below is shown.
                        result = dlg.ShowDialog(mainWindow);
                        if (result == true)
                        {
                            filenames = dlg.FileNames;
                        }
                    }
                    catch (Exception) { }
                }

                // Cancelling the dialog also lands here, so a cancel is reported with the same
                // error box as a failure.
                if (filenames == null)
                {
                    MessageBox.Show(GlobalCore.UICallback.GetMainWindow() as Window, "No Files Selected: ", "ERROR - Import Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                IwTArray<string> stepFiles = new IwTArray<string>();
                // Only STEP files are checked for existence at this point. One missing STEP file
                // aborts the whole import before anything is sent.
                foreach (var filename in filenames)
                {
                    if (filename.ToLower().EndsWith(".stp") || filename.ToLower().EndsWith(".step"))
                    {
                        if (!File.Exists(filename))
                        {
                            MessageBox.Show(GlobalCore.UICallback.GetMainWindow() as Window, "File Not Found: " + filename, "ERROR - Import Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        else
                            stepFiles.Add(filename);
                    }
                }

                if (stepFiles.Size > 0)
                {
                    // Mixed selection: STEP runs through the WPF panel for multi-file/partial import
                    var wpfStepDlg = new WpfImportSTEPWindow(Teltazo.VPGATopLevelObjects.WorldUpAxis.Z);
                    // Partial import is offered on the options dialog, which defaults to Z up.
                    // Cancelling it ends the import with nothing sent.
                    wpfStepDlg.EnablePartialImport();
                    result = wpfStepDlg.ShowDialog();
                    if (result != true)
                        return;

                    Dictionary<string, StepImportSelection> stepSelections = null;
                    // With partial import chosen, each STEP file gets its own selection dialog,
                    // and cancelling any one abandons the whole batch. Selections are keyed by
                    // full path, so two names that resolve to the same file make Add throw on the
                    // duplicate key.
                    if (wpfStepDlg.PartialImport)
                    {
                        stepSelections = new Dictionary<string, StepImportSelection>();
                        foreach (var filename in stepFiles)
                        {
                            var partialDlg = new StepPartialImportWindow(filename, null) { Owner = mainWindow };
                            result = partialDlg.ShowDialog();
                            if (result != true)
                                return;

                            stepSelections.Add(Path.GetFullPath(filename), partialDlg.Selection);
                        }
                    }

                    foreach (string stpFile in stepFiles)
                    {
                        // Recent-import entries are recorded before the import runs, so a file
                        // that later fails still appears in the list.
                        GlobalCore.UICallback.AddRecentImportedDocument(stpFile);
                    }

                    bool genSmoothSubD = false;
                    // The dialog's up direction is stored on the context before the command is
                    // built, and the command's ImportUpDirection reads Global.EffectiveUpDirection
                    // after this assignment.
                    Global.OpenContext.UpDirection = wpfStepDlg.UpDirection;
                    bool displayFileInWireframe = false;
                    // The dialog's MoveToFloor choice is passed as the startRotationCenterAtWorld0
                    // argument.
                    bool startRotationCenterAtWorld0 = wpfStepDlg.MoveToFloor;
                    bool importAsRefMesh = false;
                    bool genTrimmedSurfs = false;

                    ImportObjectsCmd importObjects = new ImportObjectsCmd(null, stepFiles, genSmoothSubD,
                         genTrimmedSurfs, displayFileInWireframe, startRotationCenterAtWorld0, importAsRefMesh)
                    {
                        ImportUpDirection = Global.EffectiveUpDirection,
                        StepSelections = stepSelections
                    };
                    // Send runs the batch; outputs are removed before Dispose, the same sequence
                    // used for single files below.
                    importObjects.Send();
                    importObjects.RemoveAllOutputs();
                    importObjects.Dispose();

                    // Repainting is re-enabled before the final repaint so that repaint takes
                    // effect; the finally block sets the same state again.
                    GlobalCore.RepaintAllViewsDisabled = false;
                    GlobalCore.UICallback.SetDefaultCursor();
                    GlobalCore.UICallback.RefreshObjectViewer();
                    Global.ActiveViewport.Zoom(false, false);
                    Global.RepaintAllViews();
                    return;
                }
                // Reached only when no STEP file was selected.
                if (result == true)
                {
                    for (int i = 0; i < filenames.Length; i++)
                    {
                        curFileName = filenames[i];


                        // Per-file flags are reset on each pass so one file's dialog choices do
                        // not carry into the next. The context's up direction is not reset and
                        // persists across files.
                        bool chanFile = false;
                        bool importAsRefMesh = false;
                        bool startRotationCenterAtWorld0 = false;
                        bool ignoreTextures = false;

                        // CAD 2D drawings — show import dialog to choose the up axis
                        if (curFileName.EndsWith(".dwg", true, null)
                            || curFileName.EndsWith(".dxf", true, null)
                            || curFileName.EndsWith(".svg", true, null))
                        {
                            // 2D drawings use the same options dialog with Y as the default up
                            // axis. Cancelling it stops the remaining files as well.
                            var cadDlg = new WpfImportSTEPWindow(Teltazo.VPGATopLevelObjects.WorldUpAxis.Y);
                            result = cadDlg.ShowDialog();
                            if (result != true)
                                return;
                            Global.OpenContext.UpDirection = cadDlg.UpDirection;
                            startRotationCenterAtWorld0 = cadDlg.MoveToFloor;
                        }
                        // Common B-rep exchange formats — show STEP dialog to choose axis
                        else if (curFileName.EndsWith(".sat", true, null)
                          || curFileName.EndsWith(".igs", true, null)
                          || curFileName.EndsWith(".iges", true, null)
                          || curFileName.EndsWith(".3dm", true, null)
                          || curFileName.EndsWith(".x_t", true, null)
                          || curFileName.EndsWith(".x_b", true, null))
                        {
                            // These exchange formats get the options dialog with its default axis;
                            // they are not in the dialog filter, so they arrive only through a
                            // document reference or the all-files case.
                            var dlg2 = new WpfImportSTEPWindow();
                            result = dlg2.ShowDialog();
                            if (result != true)
                                return;
                            Global.OpenContext.UpDirection = dlg2.UpDirection;
                            startRotationCenterAtWorld0 = dlg2.MoveToFloor;
                        }
                        // ASCII geometry files take the diagnostic path, skip the existence check
                        // and continue to the next file. A temporary ImportObjectsCmd with every
                        // flag false exists only to begin the diagnostic journal. Complete runs
                        // only after the import and rollback consolidation succeed, and both
                        // objects are disposed even on exception.
                        if (DiagnosticImportCommands.IsAsciiGeometry(curFileName))
                        {
                            GlobalCore.UICallback.AddRecentImportedDocument(curFileName);

                            using (var importFiles = new IwTArray<string>())
                            {
                                importFiles.Add(curFileName);

                                using (var diagnosticSessionImport = new ImportObjectsCmd(null, importFiles, false, false, false,
                                    false, false, false)
                                {
                                    ImportUpDirection = Global.OpenContext.UpDirection
                                })
                                using (var importMutation = Teltazo.VPGATopLevelObjects.Diagnostics.DiagnosticImportJournal
                                    .Begin(diagnosticSessionImport))
                                {
                                    DiagnosticImportCommands.ImportAsciiGeometry(curFileName);
                                    Global.OpenContext.GraphicObjContainer.ConsolidateRollbacksAtEnd(null);
                                    importMutation?.Complete();
                                }
                            }

                            continue;
                        }

                        if (curFileName.EndsWith(".stl", true, null))
                        {
                            // STL, OBJ and FBX each show their own options dialog. Cancel ends the
                            // whole loop, and ImportAsMesh maps directly to importAsRefMesh.
                            WpfImportSTLWindow importSTLWindow = new WpfImportSTLWindow();
                            importSTLWindow.ShowDialog();
                            if (importSTLWindow.Cancel)
                            {
                                return;
                            }
                            if (importSTLWindow.ImportAsMesh)
                                importAsRefMesh = true;
                            else
                                importAsRefMesh = false;
                            Global.OpenContext.UpDirection = importSTLWindow.UpDirection;
                            chanFile = false;
                            startRotationCenterAtWorld0 = importSTLWindow.MoveToFloor;
                        }
                        else
                        if (curFileName.EndsWith(".obj", true, null))
                        {
                            var importObjWindow = new WpfImportObjWindow();
                            importObjWindow.ShowDialog();
                            if (importObjWindow.Cancel)
                                return;
                            if (importObjWindow.ImportAsMesh)
                                importAsRefMesh = true;
                            else
                                importAsRefMesh = false;
                            startRotationCenterAtWorld0 = importObjWindow.MoveToFloor;
                            Global.OpenContext.UpDirection = importObjWindow.UpDirection;
                            chanFile = false;
                            // Only the OBJ and FBX dialogs can set ignoreTextures; all other
                            // formats keep it false.
                            ignoreTextures = importObjWindow.IgnoreTextures;
                        }
                        else
                        if (curFileName.EndsWith(".fbx", true, null))
                        {
                            var importFbxWindow = new WpfImportFBXWindow();
                            importFbxWindow.ShowDialog();
                            if (importFbxWindow.Cancel)
                                return;
                            if (importFbxWindow.ImportAsMesh)
                                importAsRefMesh = true;
                            else
                                importAsRefMesh = false;
                            startRotationCenterAtWorld0 = importFbxWindow.MoveToFloor;
                            Global.OpenContext.UpDirection = importFbxWindow.UpDirection;
                            chanFile = false;
                            ignoreTextures = importFbxWindow.IgnoreTextures;
                        }

                        bool showSTEPPreview = false;
                        if (curFileName.ToLower().EndsWith(".stp") || curFileName.ToLower().EndsWith(".step"))
                        {
                            showSTEPPreview = false;
                        }

                        // A missing file stops the loop; files imported earlier in this run stay
                        // in the scene.
                        if (!System.IO.File.Exists(curFileName))
                        {
                            MessageBox.Show(GlobalCore.UICallback.GetMainWindow() as Window, "File Not Found: " + curFileName, "ERROR - Import Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        GlobalCore.UICallback.AddRecentImportedDocument(curFileName);

                        // The single-file constructor takes the name and the per-file flags;
                        // showSTEPPreview is always false when it gets here.
                        ImportObjectsCmd importObjects = new ImportObjectsCmd(null, curFileName, importAsRefMesh, showSTEPPreview, chanFile,
                              startRotationCenterAtWorld0, ignoreTextures)
                        {
                            ImportUpDirection = Global.EffectiveUpDirection
                        };
                        importObjects.Send();
                        importObjects.RemoveAllOutputs();
                        importObjects.Dispose();

                    }

                    // After the loop, the rollback move, object viewer refresh and repaint run
                    // once for all files; zoom runs only with an active viewport.
                    Global.OpenContext.ActivePart?.MoveRollbackToEnd();

                    GlobalCore.UICallback.RefreshObjectViewer();
                    if (Global.ActiveViewport != null)
                        Global.ActiveViewport.Zoom(false, false);
                    Global.RepaintAllViews();
                }
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions, so repainting and
                // the cursor are always restored.
                GlobalCore.RepaintAllViewsDisabled = false;
                GlobalCore.UICallback.SetDefaultCursor();
            }
        }
        /// <summary>
        /// Interactive open restores editing state; script playback below passes false.
        /// </summary>
        public static void OnOpenExecute(object sender, ExecutedRoutedEventArgs e)
        {
            OpenDocument(sender, e, restoreEditing: true);
        }

        /// <summary>
        /// Wraps the path as the parameter of an OpenFileRibbonCmd routed-event argument, so
        /// playback goes through the same open path as the ribbon command, with no sender.
        /// </summary>
        public static void OpenForScriptPlayback(string path)
        {
            OpenDocument(sender: null,
                e: new ExecutedRoutedEventArgs(OpenFileRibbonCmd, path),
                restoreEditing: false);
        }

        /// <summary>
        /// Logs the parameter's type name, or 'file-picker/startup' when there is none, then runs
        /// the core open. Any exception is logged under 'command-failed' and shown to the user, so
        /// callers, including script playback, never see it thrown.
        /// </summary>
        private static void OpenDocument(
            object sender,
            ExecutedRoutedEventArgs e,
            bool restoreEditing)
        {
            DocumentFileDiagnostics.Write("command", null,
                "parameter=" + (e?.Parameter?.GetType().FullName ?? "file-picker/startup"));
            try
            {
                OnOpenExecuteCore(sender, e, restoreEditing);
            }
            catch (Exception ex)
            {
                DocumentFileDiagnostics.Write("command-failed", error: ex);
                GlobalCore.UICallback.DisplayError("Could not open the file. "
                    + ex.Message);
            }
        }
    }
}
