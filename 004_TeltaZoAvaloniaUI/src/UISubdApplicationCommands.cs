/*
 * Defines the application's ribbon commands as static UiCommand objects, each created the first
 * time its property is read and reused after that, and binds them to their handlers through
 * InitializeCommands. A set of helper properties reads LDT.CurrentEditingObject either as a SubD,
 * Brep or sketch object or untyped, and yields null when nothing is being edited or the type does
 * not match. InitializeCommands pairs each listed command with its handlers on the caller's
 * binding collection, and reading each property there is what creates most commands. The import
 * path gets a file or attaches to a running session, reads asynchronously, and checks that the
 * same document is still open. It then lets the user decide on unmatched objects, applies the
 * result with repaints suppressed, and restores cursor and repaint state in a finally block.
 * Per-renderer sequence counters record which render result has been displayed.
 */
using DEF = Teltazo.VPGATopLevelObjects;
using OBJ = Teltazo.VPGATopLevelObjects.ObjectLevel;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Avalonia.Controls;

using ActiproSoftware.UI.Avalonia.Controls.Bars;

using Teltazo.VPGATopLevelObjects;

using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using LDT = Teltazo.VPGATopLevelObjects.Global;
using UIGC = Teltazo.SolidsSharp.Core.GlobalCore;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Ribbon command definitions.
    /// </summary>
    public partial class UISubdApplicationCommands
    {
        // --- Named UiCommand fields (lazy-initialized) ---
        static UiCommand subdLevelRibbonCmd;

        static UiCommand highlightSubdRibbonCmd;
        static UiCommand pickSubdRibbonCmd;
        static UiCommand filletingRibbonCmd;

        static UiCommand interiorEdgesRibbonCmd;
        static UiCommand backupFileRibbonCmd;
        static UiCommand saveFileRibbonCmd;
        static UiCommand openFileRibbonCmd;
        static UiCommand saveAndIncrementFileRibbonCmd;
        static UiCommand exportCadRibbonCmd;
        static UiCommand exportSelectedToSWRibbonCmd;
        static UiCommand importFromSWRibbonCmd;
        static UiCommand importSWFileRibbonCmd;
        static UiCommand exportSelectedCadRibbonCmd;
        static UiCommand fileImportRibbonCmd;
        static UiCommand saveAsFileRibbonCmd;
        static UiCommand resetRibbonCmd;
        static UiCommand closeFileRibbonCmd;
        static UiCommand toggleViewModeRibbonCmd;
        static UiCommand platformSettingsRibbonCmd;
        static UiCommand documentSettingsRibbonCmd;
        static UiCommand customizeUserInterfaceRibbonCmd;
        static UiCommand aiCommandRibbonCmd;

        static UiCommand runRegressionRibbonCmd;
        static UiCommand clearHistoryRibbonCmd;


        static UiCommand zebraToggleRibbonCmd;
        static UiCommand axisDisplayToggleRibbonCmd;
        static UiCommand originDisplayToggleRibbonCmd;
        static UiCommand buildVolumeDisplayToggleRibbonCmd;
        static UiCommand helpDisplayRibbonCmd;
        static UiCommand setBuildVolumeRibbonCmd;

        static UiCommand viewportUndoCommand;
        static UiCommand keyShotGetMaterialsCommand;
        static UiCommand keyShotSyncSceneMaterialsCommand;

        static UiCommand keyShotUpdateCommand;
        static WpfRenderResultWindow keyShotRenderResultWindow;
        // Starts at 1 so sequence 0 means "no render yet" and any value bump signals
        // the viewer to (re)acquire the KeyShot window's current bitmap. Both Replace
        // and WindowHandleAvailable paths bump this, so the viewer can't miss a render
        // even when the window's render-completion fires before the viewer has attached.
        static long nextKeyShotRenderSequence = 1;
        /// <summary>
        /// Defaults to 0, the "no render yet" value, so it stays behind nextKeyShotRenderSequence
        /// (which starts at 1) until a render has actually been shown.
        /// </summary>
        static long lastDisplayedKeyShotRenderSequence;
        static UiCommand keyShotUpdateNoTexturesCommand;
        static UiCommand keyShotUpdateViewCommand;
        static UiCommand keyShotGetViewCommand;
        static UiCommand luxCoreUpdateViewCommand;
        static UiCommand luxCoreUpdateCommand;
        static UiCommand luxCoreRenderCommand;
        static UiCommand luxCoreRenderSettingsCommand;
        static WpfRenderResultWindow luxCoreRenderResultWindow;
        /// <summary>
        /// The LuxCore pair uses the same scheme as the KeyShot pair: start at 1, displayed value
        /// defaults to 0. Its counters are separate, so a bump for one renderer never marks another
        /// renderer's result as displayed.
        /// </summary>
        static long nextLuxCoreRenderSequence = 1;
        static long lastDisplayedLuxCoreRenderSequence;
        static UiCommand blenderRenderCommand;
        static UiCommand blenderRenderSettingsCommand;
        static WpfRenderResultWindow blenderRenderResultWindow;
        /// <summary>
        /// The Blender pair follows the same start-at-1, default-0 sequence scheme, again with its
        /// own counters.
        /// </summary>
        static long nextBlenderRenderSequence = 1;
        static long lastDisplayedBlenderRenderSequence;

        static UiCommand displayMaterialsCommand;
        static UiCommand openMaterialViewerCommand;
        static UiCommand viewportRedoCommand;
        static WpfAiChatWindow aiChatToolWindow;

        /// <summary>
        /// A const string is copied into each referencing assembly at compile time, so changing
        /// this label means rebuilding the callers that use it.
        /// </summary>
        public const string RegressionScriptFilterName = "Power Surfacing regression script (*.jsonl)";


        // --- SubD executive currently being edited (null when current object is not a sub-D) ---
        static VPGASubDObject SubdObject
        {
            get
            {
                // Uses "as", so the result is null both when nothing is being edited and when the
                // current object is another type; a type mismatch never throws.
                return LDT.CurrentEditingObject as VPGASubDObject;
            }
        }

        static SubDExecutive SubdExecutive
        {
            get
            {
                // Checking for null first means a missing object and a non-SubD object both give
                // null here instead of a NullReferenceException.
                if (SubdObject == null)
                    return null;

                return SubdObject.SubDExec;
            }
        }

        public static AbsGeometricObject GeomObject
        {
            get
            {
                // Unlike the typed properties, this returns the current object unfiltered, so it
                // is non-null for any object being edited, whatever its type.
                return LDT.CurrentEditingObject;
            }
        }

        static AbstractExecutive AbsExecutive
        {
            get
            {
                // Guards the member access: with nothing being edited, AbsExecutive is null rather
                // than throwing.
                if (GeomObject == null)
                    return null;

                return GeomObject.AbsExecutive;
            }
        }

        public static VPGABrepObject BrepObject
        {
            get
            {
                // Same "as" rule as SubdObject: null when nothing is edited or the object is not a
                // Brep.
                return LDT.CurrentEditingObject as VPGABrepObject;
            }
        }

        static BrepExecutive BrepExecutive
        {
            get
            {
                // Null when BrepObject is null, so callers need only one null check to cover both
                // "no object" and "wrong type".
                if (BrepObject == null)
                    return null;

                return BrepObject.BrepExec;
            }
        }

        public static VPGASketchObject SketchObject
        {
            get
            {
                return LDT.CurrentEditingObject as VPGASketchObject;
            }
        }

        static SketchExecutive SketchExecutive
        {
            get
            {
                if (SketchObject == null)
                    return null;

                // Unlike the SubD and Brep versions, which read a typed property, this casts the
                // general AbsExecutive with "as". A sketch whose executive is some other
                // AbstractExecutive type therefore also yields null.
                return SketchObject.AbsExecutive as SketchExecutive;
            }
        }
        /// <summary>
        /// Adds one CommandBinding per command to the given collection, each with an execute
        /// handler and sometimes a CanExecute handler. Bindings with no CanExecute handler supply
        /// no enabling rule of their own. Commands that do not appear in this list, such as
        /// SubdLevelRibbonCmd, PickSubdRibbonCmd, BackupFileRibbonCmd and ResetRibbonCmd, get no
        /// handler from this method.
        /// </summary>
        public static void InitializeCommands(CommandBindingCollection commandBindings)
        {
            // ApplicationCommands.Open and OpenFileRibbonCmd both route to OnOpenExecute, so the
            // stock Open command and the ribbon's Open button run the same handler.
            commandBindings.Add(new CommandBinding(ApplicationCommands.Open, OnOpenExecute));
            commandBindings.Add(new CommandBinding(HighlightSubdRibbonCmd, highlightSubdRibbonCmd_Execute, highlightSubdRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(InteriorEdgesRibbonCmd,
                interiorEdgesRibbonCmd_Execute, interiorEdgesRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(OpenFileRibbonCmd, OnOpenExecute));
            commandBindings.Add(new CommandBinding(SaveFileRibbonCmd, saveFileRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(SaveAndIncrementFileRibbonCmd, saveAndIncrementFileRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(FileImportRibbonCmd, OnImportExecute));

            commandBindings.Add(new CommandBinding(ExportCadRibbonCmd, OnExportExecute, OnExport_CanExecute));
            commandBindings.Add(new CommandBinding(ExportSelectedCadRibbonCmd, OnExportSelected_Execute, OnExportSelected_CanExecute));
            // Send-to uses its own CanExecute, which adds a Windows check on top of the plain
            // export rule (see OnExportSelectedToSW_CanExecute).
            commandBindings.Add(new CommandBinding(ExportSelectedToSWRibbonCmd, OnExportSelectedToSW_Execute, OnExportSelectedToSW_CanExecute));
            commandBindings.Add(new CommandBinding(ImportFromSWRibbonCmd, OnImportFromSW_Execute, OnImportFromSW_CanExecute));
            // The file-browse import reuses OnImportFromSW_CanExecute. It is therefore disabled
            // whenever no part is active or the platform is not Windows, even though
            // ImportFromSolidWorks(true) does not need a running session.
            commandBindings.Add(new CommandBinding(ImportSWFileRibbonCmd, OnImportSWFile_Execute, OnImportFromSW_CanExecute));
            commandBindings.Add(new CommandBinding(SaveAsFileRibbonCmd, saveAsFileRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(CloseFileRibbonCmd, closeFileRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ToggleViewModeRibbonCmd, toggleViewModeRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(PlatformSettingsRibbonCmd, platformSettingsRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(DocumentSettingsRibbonCmd, documentSettingsRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(ClearHistoryRibbonCmd, clearHistoryRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(CustomizeUserInterfaceRibbonCmd, customizeUserInterfaceRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(AiCommandRibbonCmd, aiCommandRibbonCmd_Execute));

            commandBindings.Add(new CommandBinding(ZebraToggleRibbonCmd, zebraToggleRibbonCmd_Execute, zebraToggleRibbonCmd_CanExecute));
            commandBindings.Add(new CommandBinding(AxisDisplayToggleRibbonCmd, axisDisplayToggleRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(OriginDisplayToggleRibbonCmd, originDisplayToggleRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(BuildVolumeDisplayToggleRibbonCmd, buildVolumeDisplayToggleRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(SetBuildVolumeRibbonCmd, setBuildVolumeRibbonCmd_Execute));
            commandBindings.Add(new CommandBinding(HelpDisplayRibbonCmd, helpDisplay_Execute));
            commandBindings.Add(new CommandBinding(FilletingRibbonCmd, filletingRibbonCmd_Execute, filletingRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(DisplayMaterialsCommand, DisplayMaterials, DisplayMaterials_CanExecute));
            commandBindings.Add(new CommandBinding(OpenMaterialViewerCommand, OpenMaterialViewer));
            commandBindings.Add(new CommandBinding(KeyShotGetMaterialsCommand, KeyShotGetMaterials));
            commandBindings.Add(new CommandBinding(KeyShotSyncSceneMaterialsCommand, KeyShotSyncSceneMaterials));

            commandBindings.Add(new CommandBinding(KeyShotUpdateCommand, KeyShotUpdate));
            commandBindings.Add(new CommandBinding(KeyShotUpdateNoTexturesCommand, KeyShotUpdateNoTextures));
            commandBindings.Add(new CommandBinding(KeyShotUpdateViewCommand, KeyShotUpdateView));
            commandBindings.Add(new CommandBinding(KeyShotGetViewCommand, KeyShotGetView));
            commandBindings.Add(new CommandBinding(LuxCoreUpdateCommand, LuxCoreUpdate));
            commandBindings.Add(new CommandBinding(LuxCoreUpdateViewCommand, LuxCoreUpdateView));
            // Each render command and its settings command share one CanExecute handler, so the
            // two are enabled and disabled together; the Blender pair below works the same way.
            commandBindings.Add(new CommandBinding(LuxCoreRenderCommand, LuxCoreRender, LuxCoreRender_CanExecute));
            commandBindings.Add(new CommandBinding(LuxCoreRenderSettingsCommand, LuxCoreRenderSettings, LuxCoreRender_CanExecute));
            commandBindings.Add(new CommandBinding(BlenderRenderCommand, BlenderRender, BlenderRender_CanExecute));
            commandBindings.Add(new CommandBinding(BlenderRenderSettingsCommand, BlenderRenderSettings, BlenderRender_CanExecute));
            // The turntable bindings point at handlers on UITurntableCommands rather than on this
            // class; only the binding is made here.
            commandBindings.Add(new CommandBinding(UITurntableCommands.RenderCommand, UITurntableCommands.Execute, UITurntableCommands.CanExecute));
            commandBindings.Add(new CommandBinding(UITurntableCommands.MakeMp4Command, UITurntableCommands.MakeMp4Execute, UITurntableCommands.CanMakeMp4Execute));

            // Undo and redo each have a CanExecute handler, so their ribbon buttons follow
            // whatever those handlers report.
            commandBindings.Add(new CommandBinding(ViewportUndoCommand, ViewportUndo, CanExecuteViewportUndo));
            commandBindings.Add(new CommandBinding(ViewportRedoCommand, ViewportRedo, CanExecuteViewportRedo));

            commandBindings.Add(new CommandBinding(RunRegressionRibbonCmd, runRegressionRibbonCmd_Execute));
        }

        #region Subd Menu
        /// <summary>
        /// Each command property follows one pattern. On the first read it builds the UiCommand
        /// from a name, owner type Ribbon, label, two icon URIs and tooltip text; later reads
        /// return that same instance.
        /// </summary>
        public static UiCommand SubdLevelRibbonCmd
        {
            get
            {
                if (subdLevelRibbonCmd == null)
                {
                    // Both icon arguments are the same image, so the large and small forms of this
                    // button look alike.
                    subdLevelRibbonCmd = new UiCommand("SubdLevelCommand", typeof(Ribbon), "Subdivision Level",
                       "avares://PowerSurfacingStudio/Resources/S_ControlMesh_24.png", "avares://PowerSurfacingStudio/Resources/S_ControlMesh_24.png",
                       "Switches the Subdivision Level");
                }
                return subdLevelRibbonCmd;
            }
        }

        public static UiCommand HighlightSubdRibbonCmd
        {
            get
            {
                if (highlightSubdRibbonCmd == null)
                {
                    // Highlight and Pick pass the identical icon pair, so only their labels and
                    // tooltips tell them apart.
                    highlightSubdRibbonCmd = new UiCommand("HighlightSubdCommand", typeof(Ribbon), "Highlight Subd",
                         "avares://PowerSurfacingStudio/Resources/SubD/S_ControlMesh_24.png", "avares://PowerSurfacingStudio/Resources/SubD/S_ControlMesh_24.png",
                         "Highlight elements of the SubD Mesh on Selection");
                }
                return highlightSubdRibbonCmd;
            }
        }
        public static UiCommand PickSubdRibbonCmd
        {
            get
            {
                if (pickSubdRibbonCmd == null)
                {
                    pickSubdRibbonCmd = new UiCommand("PickSubdCommand", typeof(Ribbon), "Pick Subd",
                         "avares://PowerSurfacingStudio/Resources/SubD/S_ControlMesh_24.png", "avares://PowerSurfacingStudio/Resources/SubD/S_ControlMesh_24.png",
                         "Pick elements of the SubD Mesh on Selection");
                }
                return pickSubdRibbonCmd;
            }
        }
        public static UiCommand FilletingRibbonCmd
        {
            get
            {
                if (filletingRibbonCmd == null)
                {
                    // The two icon arguments differ in size, 32 then 24 pixels, so the larger
                    // image goes first, as in the other commands with sized pairs.
                    filletingRibbonCmd = new UiCommand("FilletingCommand", typeof(Ribbon), "Fillet",
                          "avares://PowerSurfacingStudio/Resources/Brep/Fillet_32.png", "avares://PowerSurfacingStudio/Resources/Brep/Fillet_24.png",
                         "Toggles SubD Filleting of Crease Edges ");
                }
                return filletingRibbonCmd;
            }
        }

        public static UiCommand InteriorEdgesRibbonCmd
        {
            get
            {
                if (interiorEdgesRibbonCmd == null)
                {
                    // Reuses the SubD control-mesh icon shared by Highlight and Pick.
                    interiorEdgesRibbonCmd = new UiCommand("InteriorEdgesCommand", typeof(Ribbon), "Hidden Edges SubD Command",
                         "avares://PowerSurfacingStudio/Resources/SubD/S_ControlMesh_24.png", "avares://PowerSurfacingStudio/Resources/SubD/S_ControlMesh_24.png",
                         "Toggles Display of wireframe hidden edges");
                }
                return interiorEdgesRibbonCmd;
            }
        }

        #endregion

        #region File
        public static UiCommand BackupFileRibbonCmd
        {
            get
            {
                if (backupFileRibbonCmd == null)
                {
                    // Backup, Save, Increment and Save, Export, Export Selected and Send To all
                    // pass the Save32/Save16 pair, so their labels are what distinguish them.
                    backupFileRibbonCmd = new UiCommand("BackupFileCommand", typeof(Ribbon), "Backup",
                        "avares://PowerSurfacingStudio/Resources/Save32.png", "avares://PowerSurfacingStudio/Resources/Save16.png",
                         "Backup current scene");
                }
                return backupFileRibbonCmd;
            }
        }
        public static UiCommand SaveFileRibbonCmd
        {
            get
            {
                if (saveFileRibbonCmd == null)
                {
                    saveFileRibbonCmd = new UiCommand("SaveFileCommand", typeof(Ribbon), "Save",
                        "avares://PowerSurfacingStudio/Resources/Save32.png", "avares://PowerSurfacingStudio/Resources/Save16.png",
                         "Save the file");
                }
                return saveFileRibbonCmd;
            }
        }
        public static UiCommand OpenFileRibbonCmd
        {
            get
            {
                if (openFileRibbonCmd == null)
                {
                    openFileRibbonCmd = new UiCommand("OpenFileCommand", typeof(Ribbon), "Open",
                        "avares://PowerSurfacingStudio/Resources/Open32.png", "avares://PowerSurfacingStudio/Resources/Open16.png",
                         "Open a file");
                }
                return openFileRibbonCmd;
            }
        }

        public static UiCommand SaveAndIncrementFileRibbonCmd
        {
            get
            {
                if (saveAndIncrementFileRibbonCmd == null)
                {
                    saveAndIncrementFileRibbonCmd = new UiCommand("SaveAndIncrementFileCommand", typeof(Ribbon), "Increment and Save",
                        "avares://PowerSurfacingStudio/Resources/Save32.png", "avares://PowerSurfacingStudio/Resources/Save16.png",
                         "Increment and Save the file");
                }
                return saveAndIncrementFileRibbonCmd;
            }
        }

        public static UiCommand ExportCadRibbonCmd
        {
            get
            {
                if (exportCadRibbonCmd == null)
                {
                    exportCadRibbonCmd = new UiCommand("ExportCadCommand", typeof(Ribbon), "Export",
                        "avares://PowerSurfacingStudio/Resources/Save32.png", "avares://PowerSurfacingStudio/Resources/Save16.png",
                         "Export all visible objects to given file format.");
                }
                return exportCadRibbonCmd;
            }
        }

        public static UiCommand ImportSWFileRibbonCmd
        {
            get
            {
                // Same lazy creation as the null-check getters, written with ??. The right side
                // runs only while the field is null, and the assignment's value is what gets
                // returned.
                return importSWFileRibbonCmd ?? (importSWFileRibbonCmd = new UiCommand("ImportSolidworksFileCommand", typeof(Ribbon),
                    "Open SolidWorks file...", "avares://PowerSurfacingStudio/Resources/Open32.png", "avares://PowerSurfacingStudio/Resources/Open16.png",
                    "Start SolidWorks if needed and import a part or assembly file."));
            }
        }

        public static UiCommand ImportFromSWRibbonCmd
        {
            get
            {
                return importFromSWRibbonCmd ?? (importFromSWRibbonCmd = new UiCommand("ImportFromSolidworksCommand", typeof(Ribbon),
                        "Read from SolidWorks", "avares://PowerSurfacingStudio/Resources/Open32.png", "avares://PowerSurfacingStudio/Resources/Open16.png",
                        "Read visible solid and surface bodies from the active SolidWorks part or assembly."));
            }
        }

        static void OnImportFromSW_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only on Windows with an active part in the open document. The ?. turns a
            // missing OpenContext into a disabled command instead of an exception.
            e.CanExecute = OperatingSystem.IsWindows() && Global.OpenContext?.ActivePart != null;
        }

        static async void OnImportFromSW_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // async void matches the void-returning routed handler signature. ImportFromSolidWorks
            // catches exceptions raised inside its try block and reports them in a message box, so
            // those do not escape this handler.
            await ImportFromSolidWorks(false);
        }

        static async void OnImportSWFile_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            await ImportFromSolidWorks(true);
        }

        /// <summary>
        /// With chooseFile true, it goes straight to a file dialog. With false, it first tries to
        /// attach to a running session and falls back to the dialog when that fails. After the read
        /// it applies the result to the part that was active at the start.
        /// </summary>
        static async Task ImportFromSolidWorks(bool chooseFile)
        {
            if (!OperatingSystem.IsWindows())
            {
                // Returns before the try, so on other platforms nothing changes and the finally
                // block's cursor reset and repaint do not run.
                return;
            }

            // Captured before any await so the post-read check can tell whether the open document
            // was replaced or disposed in the meantime.
            PlatformContext context = Global.OpenContext;
            PartHistoryContainer targetPart = context.ActivePart;
            // Saved so every exit restores the caller's setting rather than forcing repaint on.
            // For example, if repaints were already disabled on entry, they stay disabled
            // afterward.
            bool wasRepaintDisabled = GlobalCore.RepaintAllViewsDisabled;

            try
            {
                string sourcePath = null;
                // The out value is discarded because only the success flag matters. On failure the
                // dialog path runs instead, so sourcePath stays null only when attaching
                // succeeded.
                if (!chooseFile && !OBJ.SolidworksImporter.TryAttachToRunningSolidWorks(out _))
                {
                    chooseFile = true;
                }

                if (chooseFile)
                {
                    OpenFileDialog dialog = new OpenFileDialog
                    {
                        Multiselect = false,
                        Filter = "SolidWorks parts and assemblies|*.sldprt;*.sldasm|SolidWorks parts|*.sldprt|SolidWorks assemblies|*.sldasm"
                    };
                    // A false or null result from ShowDialog leaves without importing; the finally
                    // block still resets the cursor and repaints all views.
                    if (dialog.ShowDialog(null) != true)
                    {
                        return;
                    }
                    sourcePath = dialog.FileName;
                }

                // The busy cursor is set only after the dialog closes, so the normal cursor shows
                // while the user is browsing.
                GlobalCore.UICallback.SetBusyCursor();
                Global.CommandModeController.ClearCommandStack();
                Window owner = (Window)GlobalCore.UICallback.GetMainWindow();
                // PreviousBodies is filled from context.SolidworksImports as it stands before the
                // read begins.
                OBJ.SolidworksImportOptions options = new OBJ.SolidworksImportOptions
                {
                    PreviousBodies = context.SolidworksImports.Snapshot()
                };

                using OBJ.SolidworksImportResult imported = await OBJ.SolidworksImportWindow.ReadAsync(owner, sourcePath, options);
                // The using declaration disposes the result on every exit, including the early
                // return below. After the await, a swapped or disposed document is refused by
                // throwing, and the general catch turns that into a message box instead of
                // applying into a stale context.
                if (!ReferenceEquals(Global.OpenContext, context) || context.IsDisposed)
                {
                    throw new InvalidOperationException("The destination document changed while importing. Please import again.");
                }

                IReadOnlyList<OBJ.SolidworksUnavailableObject> unavailable = OBJ.SolidworksImportUpdater.Unavailable(context, imported);
                // Starts empty, so Apply still receives a dictionary when nothing is reported
                // unavailable.
                Dictionary<Guid, OBJ.SolidworksUnavailableAction> actions = new Dictionary<Guid, OBJ.SolidworksUnavailableAction>();
                if (unavailable.Count != 0)
                {
                    // The normal cursor is shown while the user answers, and the busy cursor
                    // returns afterward. A null answer returns before Apply, so nothing is changed
                    // in the document.
                    GlobalCore.UICallback.SetDefaultCursor();
                    actions = await OBJ.SolidworksUnavailableWindow.AskAsync(owner, imported.DocumentTitle, unavailable);
                    if (actions == null)
                    {
                        return;
                    }
                    GlobalCore.UICallback.SetBusyCursor();
                }

                // Per-row UpdateRepaintList calls inside Apply add hundreds of draw-list
                // entries per body for large imports — suppress them like the open path.
                GlobalCore.RepaintAllViewsDisabled = true;
                OBJ.SolidworksImportUpdater.Apply(context, targetPart, imported, actions);
                // Restored right after Apply so RefreshObjectViewer and Zoom run under the
                // caller's setting. The finally block restores it again, which also covers an
                // exception thrown inside Apply.
                GlobalCore.RepaintAllViewsDisabled = wasRepaintDisabled;
                GlobalCore.UICallback.RefreshObjectViewer();
                // Single camera fit / alignment / repaint after the whole import,
                // instead of per-body pass-throughs.
                Global.ActiveViewport?.Zoom(false, false);
                // All warnings are joined one per line into a single box, shown only when there is
                // at least one.
                if (imported.Warnings.Count != 0)
                {
                    MessageBox.Show(string.Join(Environment.NewLine, imported.Warnings), "SolidWorks import notes",
                        MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, 520d);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // A cancellation is swallowed silently by the empty catch above, so it shows
                // nothing. Any other exception shows only its Message text.
                MessageBox.Show(ex.Message, "Read from SolidWorks failed", MessageBoxButton.OK, MessageBoxImage.None,
                    MessageBoxResult.None, 520d);
            }
            finally
            {
                // Runs on success, failure, cancellation and every return inside the try: it
                // restores the saved repaint flag and the default cursor, then repaints all views
                // once.
                GlobalCore.RepaintAllViewsDisabled = wasRepaintDisabled;
                GlobalCore.UICallback.SetDefaultCursor();
                Global.RepaintAllViews();
            }
        }

        public static UiCommand ExportSelectedToSWRibbonCmd
        {
            get
            {
                if (exportSelectedToSWRibbonCmd == null)
                {
                    exportSelectedToSWRibbonCmd = new UiCommand("ExportSelectedToSolidworksCommand", typeof(Ribbon), "Send To Solidworks",
                        "avares://PowerSurfacingStudio/Resources/Save32.png", "avares://PowerSurfacingStudio/Resources/Save16.png",
                         "Open Solidworks and Send Cyborg Commands to the Feature Tree");
                }
                return exportSelectedToSWRibbonCmd;
            }
        }

        //--- On Send To Solidworks---
        static void OnExportSelectedToSW_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // On Windows this takes the same enabling rule as plain export by delegating to
            // OnExport_CanExecute; on any other platform the command is always disabled.
            if (OperatingSystem.IsWindows())
                OnExport_CanExecute(sender, e);
            else
                e.CanExecute = false;
        }

        static void OnExportSelectedToSW_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OnSendToSW(sender, e, true);
        }


        public static UiCommand ExportSelectedCadRibbonCmd
        {
            get
            {
                if (exportSelectedCadRibbonCmd == null)
                {
                    exportSelectedCadRibbonCmd = new UiCommand("ExportSelectedCadCommand", typeof(Ribbon), "Export Selected",
                        "avares://PowerSurfacingStudio/Resources/Save32.png", "avares://PowerSurfacingStudio/Resources/Save16.png",
                         "Export selected objects to given file format.");
                }
                return exportSelectedCadRibbonCmd;
            }
        }

        public static UiCommand FileImportRibbonCmd
        {
            get
            {
                if (fileImportRibbonCmd == null)
                {
                    fileImportRibbonCmd = new UiCommand("FileImportCommand", typeof(Ribbon), "Import",
                        "avares://PowerSurfacingStudio/Resources/Open32.png", "avares://PowerSurfacingStudio/Resources/Open16.png",
                         "Import the file");
                }
                return fileImportRibbonCmd;
            }
        }

        public static UiCommand SaveAsFileRibbonCmd
        {
            get
            {
                if (saveAsFileRibbonCmd == null)
                {
                    saveAsFileRibbonCmd = new UiCommand("SaveAsFileCommand", typeof(Ribbon), "Save As",
                        "avares://PowerSurfacingStudio/Resources/SaveAs32.png", "avares://PowerSurfacingStudio/Resources/SaveAs16.png",
                         "Save the file to a specific location");
                }
                return saveAsFileRibbonCmd;
            }
        }

        public static UiCommand ResetRibbonCmd
        {
            get
            {
                if (resetRibbonCmd == null)
                {
                    // Uses the redo images, 32 then 24 pixels, for the Reset button.
                    resetRibbonCmd = new UiCommand("ResetCommand", typeof(Ribbon), "Reset",
                            "avares://PowerSurfacingStudio/Resources/S_Redo_32.png", "avares://PowerSurfacingStudio/Resources/S_Redo_24.png", "Reset the current scene");
                }
                return resetRibbonCmd;
            }
        }
        public static UiCommand CloseFileRibbonCmd
        {
            get
            {
                if (closeFileRibbonCmd == null)
                {
                    closeFileRibbonCmd = new UiCommand("CloseFileCommand", typeof(Ribbon), "Close",
                        "avares://PowerSurfacingStudio/Resources/Close32.png", "avares://PowerSurfacingStudio/Resources/Close16.png",
                         "Close the file");
                }
                return closeFileRibbonCmd;
            }
        }
        #endregion

        #region View
        public static UiCommand ToggleViewModeRibbonCmd
        {
            get
            {
                if (toggleViewModeRibbonCmd == null)
                {
                    // Both icon arguments are the 32-pixel image, so this button has no separate
                    // small icon.
                    toggleViewModeRibbonCmd = new UiCommand("ToggleViewModeCommand", typeof(Ribbon), "Viewing",
                        "avares://PowerSurfacingStudio/Resources/S_CameraViewMode_32.png", "avares://PowerSurfacingStudio/Resources/S_CameraViewMode_32.png",
                        "Toggle Viewport camera manipulation On and Off");
                }
                return toggleViewModeRibbonCmd;
            }
        }
        #endregion

        #region Setup
        public static UiCommand PlatformSettingsRibbonCmd
        {
            get
            {
                if (platformSettingsRibbonCmd == null)
                {
                    // The Setup commands each pass a 32-pixel image followed by a 24-pixel one.
                    platformSettingsRibbonCmd = new UiCommand("PlatformSettingsCommand",
                        typeof(Ribbon), "Application Settings", "avares://PowerSurfacingStudio/Resources/Settings_32.png", "avares://PowerSurfacingStudio/Resources/Settings_24.png",
                        "Display various application settings that the user can customize");
                }
                return platformSettingsRibbonCmd;
            }
        }

        public static UiCommand DocumentSettingsRibbonCmd
        {
            get
            {
                if (documentSettingsRibbonCmd == null)
                {
                    documentSettingsRibbonCmd = new UiCommand("DocumentSettingsCommand",
                        typeof(Ribbon), "Document Settings", "avares://PowerSurfacingStudio/Resources/Document_Settings_32.png", "avares://PowerSurfacingStudio/Resources/Document_Settings_24.png",
                        "Display various document settings that the user can customize");
                }
                return documentSettingsRibbonCmd;
            }
        }

        public static UiCommand CustomizeUserInterfaceRibbonCmd
        {
            get
            {
                if (customizeUserInterfaceRibbonCmd == null)
                {
                    // The tooltip lists what the customization covers; the icon pair is the 32 and
                    // 24 pixel edit images.
                    customizeUserInterfaceRibbonCmd = new UiCommand("CustomizeUserInterfaceCommand",
                       typeof(Ribbon), "Customize User Interface", "avares://PowerSurfacingStudio/Resources/S_Edit_32.png", "avares://PowerSurfacingStudio/Resources/S_Edit_24.png",
                       "Customize the ribbon, Quick Access Toolbar, toolbars, context menus, and keyboard shortcuts");
                }
                return customizeUserInterfaceRibbonCmd;
            }
        }
        #endregion
    }
}
