/*
 * Gathers the ribbon commands that the WPF shell handles itself and connects them to their
 * handlers through a CommandBindingCollection that the caller passes in. Each command sits in a
 * static field that starts null. Its property getter builds it on first read, so every later
 * reader, including the bindings InitializeCommands adds, gets that same RibbonCommand instance.
 * The typed accessors re-read Global.CurrentEditingObject on every call and use an as-cast, so
 * they yield null when nothing is being edited or the edited object is of another kind, and the
 * executive accessors pass that null on instead of throwing. Calling InitializeCommands again on
 * the same collection adds a second binding for each command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using ActiproSoftware.Windows;
using ActiproSoftware.Windows.Data;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using ActiproSoftware.Windows.Controls.Ribbon.Markup;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Bookmarks;
using ActiproSoftware.Text.Collections;
using ActiproSoftware.Text.Delegates;
using ActiproSoftware.Text.Ranges;
using ActiproSoftware.Text.Search;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls;
using ActiproSoftware.Windows.Controls.DocumentWell;
using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Controls.Docking.Automation;
using ActiproSoftware.Windows.Controls.Editors.Input;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.WPFTopLevel
{
    //  a class for holding application commands that only the UI level should deal with
    public partial class UISubdApplicationCommands
    {
        //  helper accessor to the object being displayed on the view port
        private static VPGASubDObject SubdObject { get { return Global.CurrentEditingObject as VPGASubDObject; } }

        //  helper accessor to the executive of the object being displayed on the viewport
        private static SubDExecutive SubdExecutive { get {if(SubdObject == null) return null; return SubdObject.SubDExec; } }

        //  make sure that any reference to this object is for that object
        public static AbstractGeomObject GeomObject { get { return Global.CurrentEditingObject; } }
        //  helper accessor to the executive of the object being displayed on the viewport
        private static AbstractExecutive AbsExecutive { get { if (GeomObject == null) return null; return GeomObject.AbsExecutive; } }

        //  helper accessor to the object being displayed on the view port
        public static VPGABrepObject BrepObject { get { return Global.CurrentEditingObject as VPGABrepObject; } }
        //  helper accessor to the executive of the object being displayed on the viewport
        private static BrepExecutive BrepExecutive { get { if (BrepObject == null) return null; return BrepObject.BrepExec; } }

        //  helper accessor to the object being displayed on the view port
        public static VPGASketchObject SketchObject { get { return Global.CurrentEditingObject as VPGASketchObject; } }
        //  helper accessor to the executive of the object being displayed on the viewport
        private static SketchExecutive SketchExecutive { get { if (SketchObject == null) return null; return SketchObject.AbsExecutive as SketchExecutive; } }


        //  public method allow the main method (code behind) to set the initial state of the Commandbuilder
        public static void InitializeCommands(CommandBindingCollection commandBindings)
        {
            //  our open (somewhat redundent since it's dealt with in the control, but keeping it there
            //  in case I need it but want to keep the control generality
            commandBindings.Add(new CommandBinding(
                    ApplicationCommands.Open, OnOpenExecute));

            //  the execute for high light subd
            commandBindings.Add(new CommandBinding(
                HighlightSubdRibbonCmd, highlightSubdRibbonCmd_Execute, highlightSubdRibbonCmd_CanExecute));

            //  the execute for hiddentialnk
            commandBindings.Add(new CommandBinding(
                InteriorEdgesRibbonCmd, interiorEdgesRibbonCmd_Execute, interiorEdgesRibbonCmd_CanExecute));

            //  the new, open save
            commandBindings.Add(new CommandBinding(
                OpenFileRibbonCmd, OnOpenExecute));

            // No CanExecute handler is given here. WPF treats a binding that has an Executed
            // handler but no CanExecute handler as enabled, so Save stays clickable even when
            // Global.CurrentEditingObject is null, and any guard for that case has to sit inside
            // saveFileRibbonCmd_Execute.
            commandBindings.Add(new CommandBinding(
                SaveFileRibbonCmd, saveFileRibbonCmd_Execute));

            // Reading SaveAndIncrementFileRibbonCmd here runs its lazy getter, so the command
            // object exists from this point on. WPF matches bindings to commands by instance,
            // which is why the getter must keep handing back the object created now rather than
            // building a new one.
            commandBindings.Add(new CommandBinding(
                SaveAndIncrementFileRibbonCmd, saveAndIncrementFileRibbonCmd_Execute));

            // Import has its own OnImportExecute handler, separate from OnOpenExecute, which both
            // Open entries above share. It has no CanExecute check, so the button stays enabled.
            commandBindings.Add(new CommandBinding(FileImportRibbonCmd, OnImportExecute));

            // Export is the first file command here with a CanExecute handler. WPF asks
            // OnExport_CanExecute whether the button is enabled, separately from the call to
            // OnExportExecute, so the two handlers need to agree on what an exportable state is.
            commandBindings.Add(new CommandBinding(ExportCadRibbonCmd, OnExportExecute, OnExport_CanExecute));

            // Exporting the selection has its own CanExecute handler, so it can be disabled while
            // whole-model export above stays enabled, or the other way round.
            commandBindings.Add(new CommandBinding(ExportSelectedCadRibbonCmd, OnExportSelected_Execute, OnExportSelected_CanExecute));

            // Save As, like Save, has no CanExecute handler and so is always enabled as far as
            // this binding decides.
            commandBindings.Add(new CommandBinding(
                SaveAsFileRibbonCmd, saveAsFileRibbonCmd_Execute));

            // Close likewise has no CanExecute handler, so closing is offered even when no
            // document is being edited.
            commandBindings.Add(new CommandBinding(
                CloseFileRibbonCmd, closeFileRibbonCmd_Execute));


            // the toggling between editing mode and viewing mode
            commandBindings.Add(new CommandBinding(
                ToggleViewModeRibbonCmd, toggleViewModeRibbonCmd_Execute));

            // Platform settings and document settings are two separate commands with separate
            // handlers. Neither has a CanExecute check, so both buttons stay enabled.
            commandBindings.Add(new CommandBinding(
                PlatformSettingsRibbonCmd, platformSettingsRibbonCmd_Execute));
            // Because CanExecute is absent, documentSettingsRibbonCmd_Execute runs even with no
            // current editing object and must cope with that itself.
            commandBindings.Add(new CommandBinding(
                DocumentSettingsRibbonCmd, documentSettingsRibbonCmd_Execute));

            // Clearing history is bound without a CanExecute handler, unlike viewport undo and
            // redo below, which report availability.
            commandBindings.Add(new CommandBinding(
                ClearHistoryRibbonCmd, clearHistoryRibbonCmd_Execute));

            // The zebra toggle is the only display toggle here with a CanExecute handler. The
            // axis, origin and build-volume toggles that follow are always enabled.
            commandBindings.Add(new CommandBinding(ZebraToggleRibbonCmd, zebraToggleRibbonCmd_Execute, zebraToggleRibbonCmd_CanExecute));

            // The axis display toggle and the two below bind only an Executed handler, so whatever
            // state they flip has to be kept by those handlers.
            commandBindings.Add(new CommandBinding(
                AxisDisplayToggleRibbonCmd, axisDisplayToggleRibbonCmd_Execute));

            // The origin display toggle has no CanExecute check, the same as the axis toggle
            // above.
            commandBindings.Add(new CommandBinding(
                OriginDisplayToggleRibbonCmd, originDisplayToggleRibbonCmd_Execute));

            // The build-volume display toggle is a different command from SetBuildVolumeRibbonCmd
            // below: one binding shows or hides the volume, the other goes to the handler that
            // sets it.
            commandBindings.Add(new CommandBinding(
                BuildVolumeDisplayToggleRibbonCmd, buildVolumeDisplayToggleRibbonCmd_Execute));

            // Setting the build volume has no CanExecute handler, so it can run while the display
            // toggle above has the volume hidden.
            commandBindings.Add(new CommandBinding(SetBuildVolumeRibbonCmd, setBuildVolumeRibbonCmd_Execute));

            // The help command is bound to helpDisplay_Execute, whose name does not follow the
            // Ribbon-command naming used elsewhere here. It has no CanExecute check.
            commandBindings.Add(new CommandBinding(HelpDisplayRibbonCmd, helpDisplay_Execute));

            // Filleting is gated by filletingRibbonCmd_CanExecute, so the button can be disabled
            // depending on the current editing object.
            commandBindings.Add(new CommandBinding(FilletingRibbonCmd, filletingRibbonCmd_Execute,  filletingRibbonCmd_CanExecute));

            // The materials display binding uses handler names without the _Execute suffix.
            // DisplayMaterials_CanExecute decides whether the button is enabled.
            commandBindings.Add(new CommandBinding(DisplayMaterialsCommand,DisplayMaterials,DisplayMaterials_CanExecute));

            // The get-materials command is bound with only an Executed handler, so it stays
            // enabled regardless of the current object.
            commandBindings.Add(new CommandBinding(KeyShotGetMaterialsCommand,KeyShotGetMaterials));

            // The update command next to it is also bound without a CanExecute handler.
            commandBindings.Add(new CommandBinding(KeyShotUpdateCommand, KeyShotUpdate));

            // Viewport undo passes CanExecuteViewportUndo, so WPF can disable the button when that
            // handler reports nothing to undo.
            commandBindings.Add(new CommandBinding(ViewportUndoCommand, ViewportUndo, CanExecuteViewportUndo));

            // Redo mirrors undo with its own CanExecute handler. The two are queried
            // independently.
            commandBindings.Add(new CommandBinding(ViewportRedoCommand, ViewportRedo, CanExecuteViewportRedo));

            // The regression run is the last binding added. It has no CanExecute handler.
            commandBindings.Add(new CommandBinding(RunRegressionRibbonCmd, runRegressionRibbonCmd_Execute));


        }
        /// <summary>
        /// Backing field for SubdLevelRibbonCmd. It is null until the first read of the property,
        /// then holds the one instance that the getter returns afterwards.
        /// </summary>
        private static RibbonCommand subdLevelRibbonCmd;

        /// <summary>
        /// Built with the name "SubdLevelCommand", Ribbon as the owner type, a localized label, two
        /// image pack URIs and a localized tooltip. The other command properties here follow the
        /// same argument order.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand SubdLevelRibbonCmd
        {
            // Construction happens only while the field is null, so once the field is set, later
            // reads return the same object.
            get
            {
                // Lazy load
                if (subdLevelRibbonCmd == null) {
                    //this sets the ribbon style and text.
                     subdLevelRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("SubdLevelCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.SubDLevel, "pack://application:,,,/Cyborg3D;component/Resources/Control_32.png", "pack://application:,,,/Cyborg3D;component/Resources/Control_24.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_SubDLevel);
                }

                // The field cannot be null here, because the branch above fills it when empty.
                // This matters for callers such as InitializeCommands, since a WPF CommandBinding
                // throws when given a null command.
                return subdLevelRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field that HighlightSubdRibbonCmd fills on first read.
        /// </summary>
        private static RibbonCommand highlightSubdRibbonCmd;

        /// <summary>
        /// Uses the same Control_32 and Control_24 images as the level, pick and interior-edges
        /// commands, so in the ribbon only the label and tooltip set these four apart.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand HighlightSubdRibbonCmd
        {
            get
            {
                // Lazy load
                if (highlightSubdRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    highlightSubdRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("HighlightSubdCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.HighlightSubD, "pack://application:,,,/Cyborg3D;component/Resources/Control_32.png", "pack://application:,,,/Cyborg3D;component/Resources/Control_24.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_HiLiteSubD);
                }

                // Returns the cached instance. InitializeCommands binds it to
                // highlightSubdRibbonCmd_Execute with a CanExecute handler.
                return highlightSubdRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for PickSubdRibbonCmd, null until first read.
        /// </summary>
        private static RibbonCommand pickSubdRibbonCmd;

        /// <summary>
        /// Created under the name "PickSubdCommand" with the shared Control images and the PickSubD
        /// label and tooltip resources.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand PickSubdRibbonCmd
        {
            get
            {
                // Lazy load
                if (pickSubdRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    pickSubdRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("PickSubdCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.PickSubD, "pack://application:,,,/Cyborg3D;component/Resources/Control_32.png", "pack://application:,,,/Cyborg3D;component/Resources/Control_24.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_PickSubD);
                }

                return pickSubdRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for FilletingRibbonCmd, filled on first read.
        /// </summary>
        private static RibbonCommand filletingRibbonCmd;

        /// <summary>
        /// Unlike the other modelling commands here, it has its own auto_fillet images, passed as
        /// the 32 and 24 variants.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand FilletingRibbonCmd
        {
            get
            {
                // Lazy load
                if (filletingRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    filletingRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("FilletingCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.FilletCommand, "pack://application:,,,/Cyborg3D;component/Resources/auto_fillet_32.png", "pack://application:,,,/Cyborg3D;component/Resources/auto_fillet_24.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_Fillet);
                }

                // The instance returned here is the one InitializeCommands pairs with
                // filletingRibbonCmd_CanExecute.
                return filletingRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for InteriorEdgesRibbonCmd.
        /// </summary>
        private static RibbonCommand interiorEdgesRibbonCmd;

        /// <summary>
        /// The registered name is "InteriorEdgesCommand", but its label and tooltip come from the
        /// HiddenEdges resources, so a search by visible text finds the HiddenEdges strings.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand InteriorEdgesRibbonCmd
        {
            get
            {
                // Lazy load
                if (interiorEdgesRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    interiorEdgesRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("InteriorEdgesCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.HiddenEdges, "pack://application:,,,/Cyborg3D;component/Resources/Control_32.png", "pack://application:,,,/Cyborg3D;component/Resources/Control_24.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_HiddenEdges);
                }

                return interiorEdgesRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for BackupFileRibbonCmd, null until first read.
        /// </summary>
        private static RibbonCommand backupFileRibbonCmd;

        /// <summary>
        /// Shares the Save32 and Save16 images with the save, save-and-increment and export
        /// commands, so label and tooltip are what distinguish it.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand BackupFileRibbonCmd
        {
            get
            {
                // Lazy load
                if (backupFileRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    backupFileRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("BackupFileCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.BackupFile, "pack://application:,,,/Cyborg3D;component/Resources/Save32.png", "pack://application:,,,/Cyborg3D;component/Resources/Save16.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_Backup);
                }

                return backupFileRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for SaveFileRibbonCmd, which InitializeCommands reads when it adds the
        /// save binding.
        /// </summary>
        private static RibbonCommand saveFileRibbonCmd;

        /// <summary>
        /// Created as "SaveFileCommand" with the Save images and the SaveFile label resource.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand SaveFileRibbonCmd
        {
            get
            {
                // Lazy load
                if (saveFileRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    saveFileRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("SaveFileCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.SaveFile, "pack://application:,,,/Cyborg3D;component/Resources/Save32.png", "pack://application:,,,/Cyborg3D;component/Resources/Save16.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_Save);
                }

                return saveFileRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for OpenFileRibbonCmd.
        /// </summary>
        private static RibbonCommand openFileRibbonCmd;

        /// <summary>
        /// This command object is separate from ApplicationCommands.Open. InitializeCommands routes
        /// both to OnOpenExecute, so the ribbon button and the standard Open gesture reach the same
        /// code.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand OpenFileRibbonCmd
        {
            get
            {
                // Lazy load
                if (openFileRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    openFileRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("OpenFileCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.OpenFile, "pack://application:,,,/Cyborg3D;component/Resources/Open32.png", "pack://application:,,,/Cyborg3D;component/Resources/Open16.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_Open);
                }

                return openFileRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for SaveAndIncrementFileRibbonCmd.
        /// </summary>
        private static RibbonCommand saveAndIncrementFileRibbonCmd;

        /// <summary>
        /// The label comes from the IncrementAndSaveFile resource, while the registered name reads
        /// "SaveAndIncrementFileCommand".
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand SaveAndIncrementFileRibbonCmd
        {
            get
            {
                // Lazy load
                if (saveAndIncrementFileRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    saveAndIncrementFileRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("SaveAndIncrementFileCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.IncrementAndSaveFile, "pack://application:,,,/Cyborg3D;component/Resources/Save32.png", "pack://application:,,,/Cyborg3D;component/Resources/Save16.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_IncremAndSave);
                }

                return saveAndIncrementFileRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for ExportCadRibbonCmd.
        /// </summary>
        private static RibbonCommand exportCadRibbonCmd;

        /// <summary>
        /// Whole-model export. It uses the Save images and is bound with OnExport_CanExecute, so
        /// its enabled state is decided apart from the selection export below.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand ExportCadRibbonCmd
        {
            get
            {
                // Lazy load
                if (exportCadRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    exportCadRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("ExportCadCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.ExportCadFile, "pack://application:,,,/Cyborg3D;component/Resources/Save32.png", "pack://application:,,,/Cyborg3D;component/Resources/Save16.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_Export);
                }

                return exportCadRibbonCmd;
            }
        }

        /// <summary>
        /// Backing field for ExportToDorviriaRibbonCmd, null until first read.
        /// </summary>
        private static RibbonCommand exportToDorviriaRibbonCmd;

        /// <summary>
        /// The same Dorviria32 URI is passed for both image arguments, so one image serves both
        /// sizes. The export target IDs stored in the dorviria fields below are separate from this
        /// command object.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand ExportToDorviriaRibbonCmd {
            get {
                // Lazy load
                if (exportToDorviriaRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    exportToDorviriaRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("ExportToDorviriaCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.ExportToDorviria, "pack://application:,,,/Cyborg3D;component/Resources/Dorviria32.png", "pack://application:,,,/Cyborg3D;component/Resources/Dorviria32.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_ExportToDorviria);
                }

                return exportToDorviriaRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for ImportFromDorviriaRibbonCmd.
        /// </summary>
        private static RibbonCommand importFromDorviriaRibbonCmd;

        /// <summary>
        /// Like the export command above, it passes Dorviria32 for both image arguments. Its
        /// registered name string is exactly "ImportFromDorviriaRibbonCmd".
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand ImportFromDorviriaRibbonCmd {
            get {
                // Lazy load
                if (importFromDorviriaRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    importFromDorviriaRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("ImportFromDorviriaRibbonCmd", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.ImportFromDorviria, "pack://application:,,,/Cyborg3D;component/Resources/Dorviria32.png", "pack://application:,,,/Cyborg3D;component/Resources/Dorviria32.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_ImportFromDorviria);
                }

                return importFromDorviriaRibbonCmd;
            }
        }

        /// <summary>
        /// Backing field for ExportSelectedCadRibbonCmd.
        /// </summary>
        private static RibbonCommand exportSelectedCadRibbonCmd;

        /// <summary>
        /// Selection export gets its own command instance, so InitializeCommands can give it a
        /// CanExecute handler distinct from whole-model export.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand ExportSelectedCadRibbonCmd
        {
            get
            {
                // Lazy load
                if (exportSelectedCadRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    exportSelectedCadRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("ExportSelectedCadCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.ExportSelectedCadFile, "pack://application:,,,/Cyborg3D;component/Resources/Save32.png", "pack://application:,,,/Cyborg3D;component/Resources/Save16.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_ExportSelected);
                }

                return exportSelectedCadRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for FileImportRibbonCmd.
        /// </summary>
        private static RibbonCommand fileImportRibbonCmd;

        /// <summary>
        /// Uses the Open images rather than the Save ones, and is bound to OnImportExecute.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand FileImportRibbonCmd
        {
            get
            {
                // Lazy load
                if (fileImportRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    fileImportRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("FileImportCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.ImportFile, "pack://application:,,,/Cyborg3D;component/Resources/Open32.png", "pack://application:,,,/Cyborg3D;component/Resources/Open16.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_Import);
                }

                return fileImportRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for SaveAsFileRibbonCmd.
        /// </summary>
        private static RibbonCommand saveAsFileRibbonCmd;

        /// <summary>
        /// Has dedicated SaveAs32 and SaveAs16 images, unlike the other save variants that share
        /// the Save images.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand SaveAsFileRibbonCmd
        {
            get
            {
                // Lazy load
                if (saveAsFileRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    saveAsFileRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("SaveAsFileCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.SaveAs, "pack://application:,,,/Cyborg3D;component/Resources/SaveAs32.png", "pack://application:,,,/Cyborg3D;component/Resources/SaveAs16.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_SaveAs);
                }

                return saveAsFileRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for ResetRibbonCmd.
        /// </summary>
        private static RibbonCommand resetRibbonCmd;

        /// <summary>
        /// Built with the Redo_32 and Redo_24 images and the Reset label and tooltip resources.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand ResetRibbonCmd
        {
            get
            {
                // Lazy load
                if (resetRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    resetRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("ResetCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.Reset, "pack://application:,,,/Cyborg3D;component/Resources/Redo_32.png", "pack://application:,,,/Cyborg3D;component/Resources/Redo_24.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_Reset);
                }

                return resetRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for CloseFileRibbonCmd.
        /// </summary>
        private static RibbonCommand closeFileRibbonCmd;

        /// <summary>
        /// Built with the Close images. InitializeCommands binds it to closeFileRibbonCmd_Execute
        /// with no CanExecute check.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand CloseFileRibbonCmd
        {
            get
            {
                // Lazy load
                if (closeFileRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    closeFileRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("CloseFileCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.CloseFile, "pack://application:,,,/Cyborg3D;component/Resources/Close32.png", "pack://application:,,,/Cyborg3D;component/Resources/Close16.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_Close);
                }

                return closeFileRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for ToggleViewModeRibbonCmd.
        /// </summary>
        private static RibbonCommand toggleViewModeRibbonCmd;

        /// <summary>
        /// Passes S_CameraViewMode_32 for both image arguments. The tooltip comes from the Viewing
        /// resource.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand ToggleViewModeRibbonCmd
        {
            get
            {
                // Lazy load
                if (toggleViewModeRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    toggleViewModeRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("ToggleViewModeCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.ToggleViewMode, "pack://application:,,,/Cyborg3D;component/Resources/S_CameraViewMode_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_CameraViewMode_32.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_Viewing);
                }

                return toggleViewModeRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for PlatformSettingsRibbonCmd.
        /// </summary>
        private static RibbonCommand platformSettingsRibbonCmd;
        /// <summary>
        /// Uses the S_CyborgIcon images. It is separate from the document settings command below
        /// even though both open settings.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand PlatformSettingsRibbonCmd
        {
            get
            {
                // Lazy load
                if (platformSettingsRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    platformSettingsRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("PlatformSettingsCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.PlatformSettings, "pack://application:,,,/Cyborg3D;component/Resources/S_CyborgIcon_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_CyborgIcon_24.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_PlatformSet);
                }

                return platformSettingsRibbonCmd;
            }
        }
        /// <summary>
        /// Backing field for DocumentSettingsRibbonCmd.
        /// </summary>
        private static RibbonCommand documentSettingsRibbonCmd;
        /// <summary>
        /// Uses the S_DocSettings images and the DocumentSettings label and tooltip resources.
        /// </summary>
        public static ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand DocumentSettingsRibbonCmd
        {
            get
            {
                // Lazy load
                if (documentSettingsRibbonCmd == null) {
                    //this sets the ribbon style and text.
                    documentSettingsRibbonCmd = new ActiproSoftware.Windows.Controls.Ribbon.Input.RibbonCommand("DocumentSettingsCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Resources.Strings.CommandLabels.DocumentSettings, "pack://application:,,,/Cyborg3D;component/Resources/S_DocSettings_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_DocSettings_24.png", /* tip */ Resources.Strings.CommandStrings.UISubDApp_Tip_DocumentSet);
                }

                return documentSettingsRibbonCmd;
            }
        }

        /// <summary>
        /// Static slot for the regression command that InitializeCommands binds to
        /// runRegressionRibbonCmd_Execute. It starts null.
        /// </summary>
        private static RibbonCommand runRegressionRibbonCmd;


        /// <summary>
        /// The Dorviria IDs for the export target are public static fields. They are shared by every
        /// caller for the life of the process and are null until something assigns them.
        /// </summary>
        public static string dorviriaDocumentID;

        /// <summary>
        /// Workspace ID of the export target. It is set independently of the document and element
        /// IDs around it.
        /// </summary>
        public static string dorviriaWorkspaceID;

        /// <summary>
        /// Element ID of the export target, the third of the export trio.
        /// </summary>
        public static string dorviriaElementID;

        /// <summary>
        /// The import IDs are separate fields from the export ones, so assigning an import target
        /// leaves the export target untouched.
        /// </summary>
        public static string dorviriaImportDocumentID;

        /// <summary>
        /// Workspace ID of the import source.
        /// </summary>
        public static string dorviriaImportWorkspaceID;

        /// <summary>
        /// Element ID of the import source. Like the others, it stays null until assigned.
        /// </summary>
        public static string dorviriaImportElementID;

        /// <summary>
        /// Static slot for the clear-history command. It starts null and is shared across the
        /// process.
        /// </summary>
        private static RibbonCommand clearHistoryRibbonCmd;

        /// <summary>
        /// Static slots for the display toggles. Each starts null and holds at most one command
        /// instance.
        /// </summary>
        private static RibbonCommand zebraToggleRibbonCmd;
        private static RibbonCommand axisDisplayToggleRibbonCmd;
        private static RibbonCommand originDisplayToggleRibbonCmd;
        private static RibbonCommand buildVolumeDisplayToggleRibbonCmd;
        /// <summary>
        /// Static slot for the help command bound to helpDisplay_Execute.
        /// </summary>
        private static RibbonCommand helpDisplayRibbonCmd;

        /// <summary>
        /// Static slot for the build-volume setting command, distinct from the display toggle slot
        /// above.
        /// </summary>
        private static RibbonCommand setBuildVolumeRibbonCmd;
        /// <summary>
        /// Static slot for viewport undo. Its redo counterpart is the last field below.
        /// </summary>
        private static RibbonCommand viewportUndoCommand;

        /// <summary>
        /// Static slot for the get-materials command.
        /// </summary>
        private static RibbonCommand keyShotGetMaterialsCommand;

        /// <summary>
        /// Static slot for the update command bound next to get-materials.
        /// </summary>
        private static RibbonCommand keyShotUpdateCommand;

        /// <summary>
        /// Static slot for the materials display command.
        /// </summary>
        private static RibbonCommand displayMaterialsCommand;

        /// <summary>
        /// Static slot for viewport redo, paired with the undo slot above.
        /// </summary>
        private static RibbonCommand viewportRedoCommand;
    }

}
