/*
 * Static WPF command handlers, and lazily created ribbon command descriptors, for
 * subdivision-surface modeling, geometry editing and level-of-detail editing. Each RibbonCommand
 * property builds its descriptor on first read and caches it in a static field. Each handler first
 * checks SubdObject or AbsExecutive, then either pushes an interactive command mode, or builds a
 * command, calls Send, invalidates the affected cache kinds and repaints all views. The
 * level-of-detail handlers share the static VPGALevelOfDetailCmdMode.EditingLevel: the One to Four
 * handlers set it before pushing the mode, and the clear-current and subdivide-to-current handlers
 * read it around popping the mode. Tweak-table edits wrap m_levelOfDetailTweakTable in an
 * IwSubdivisionTweakerVersion2, change it, and pass it to LevelOfDetailEditCmd as the new table.
 */
using System;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Cyborg3D;
using Teltazo.CoreSubD;
using Teltazo.CoreSubD.SubDCommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Integrity;

namespace Teltazo.WPFSubD
{
    /// <summary>
    /// Provides the application model commands
    /// </summary>   
    public partial class UISubDModelingCommands
    {
        #region SubD

        /// <summary>
        /// Does nothing when no SubD object is open. Otherwise the relax command mode takes over
        /// input until it is popped. No geometry changes here, so this handler invalidates nothing
        /// and does not repaint.
        /// </summary>
        public static void RelaxSelected(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // Create and push this command mode.
            SubdObject.CommandModeManager.PushCommandMode<VPGARelaxSelectedCmdMode>();
        }

        /// <summary>
        /// Unlike RelaxSelected, this pushes no mode and runs the subdivision at once through
        /// SubdivideFacesCmd on SubdExecutive. It then marks caches dirty and repaints.
        /// </summary>
        public static void SubDSubdivideSelected(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // Create the command.
            SubdivideFacesCmd cmd = new SubdivideFacesCmd(SubdExecutive);
            // Send runs before the invalidation, so the flags mark data the command has already
            // changed. The same flag set is used by SubDSubdivideAll and
            // LevelOfDetailSubdivideToCurrentLevel.
            cmd.Send();

            // Invalidate what should be dirty.
            SubdObject.Invalidate(ValidationTypes.SUBD_SELECTION | ValidationTypes.AFTERSUBD | ValidationTypes.WELDSUBD | ValidationTypes.FACEATTRIB |
                                  ValidationTypes.RENDERCACHE | ValidationTypes.SUBD_SELECTION | ValidationTypes.SELECTIONAABB | ValidationTypes.POLYMESH);
            // Repainting comes after Invalidate, so views rebuild the marked caches when they
            // redraw.
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Builds a subdivision brep at level 1, sends SubdivideAllCmd with SubdivisionLevel 1,
        /// then puts back the view's earlier subdivision level. For example, a view at level 3
        /// before the call is at level 3 again afterwards.
        /// </summary>
        public static void SubDSubdivideAll(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // The level is captured before CreateSubdivisionBrep and the command run, so it
            // reflects what the user had set, not any value those steps leave behind.
            int subdLevel = SubdObject.SubDModelViewManager.SubdivisionLevel;

            // The brep is built at level 1 before the command is created, which matches the
            // SubdivisionLevel of 1 given to the command below. Both boolean flags are passed as
            // true.
            SubdObject.SubDExec.CreateSubdivisionBrep(1, true, true);

            var command = new SubdivideAllCmd(SubdExecutive);
            // The level must be set before Send, because the command is executed inside that call.
            command.SubdivisionLevel = 1;
            command.Send();

            // Need to restore subd level!
            SubdObject.SubDModelViewManager.SubdivisionLevel = subdLevel;

            // Invalidate what should be dirty.
            SubdObject.Invalidate(ValidationTypes.SUBD_SELECTION | ValidationTypes.AFTERSUBD | ValidationTypes.WELDSUBD | ValidationTypes.FACEATTRIB |
                                  ValidationTypes.RENDERCACHE | ValidationTypes.SUBD_SELECTION | ValidationTypes.SELECTIONAABB | ValidationTypes.POLYMESH);
            Global.RepaintAllViews();
        }
        #endregion // SubD

        #region Geometry

        /// <summary>
        /// On first read, builds the descriptor from its key, the Ribbon owner type, a localized
        /// label, large and small icon URIs and a localized tooltip. Later reads return the
        /// instance held in geomDeleteCommand. No lock guards the null check.
        /// </summary>
        public static RibbonCommand GeomDeleteCommand
        {
            get
            {
                if (geomDeleteCommand == null)
                {
                    geomDeleteCommand = new RibbonCommand(
                        "GeomDeleteCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.Delete,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_Delete_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_Delete_24.png",
                        CommandStrings.UISubDMod_Tip_Delete);
                }
                return geomDeleteCommand;
            }
        }

        /// <summary>
        /// The context menu is cleared first, even when there is no abstract executive. The delete
        /// itself runs only when AbsExecutive is set.
        /// </summary>
        public static void GeomDelete(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            UICallback.ClearContextMenu(false);

            if (AbsExecutive != null)
            {
                var command = new TopoDeleteCmd(AbsExecutive);
                // The mesh executive's command stack is cleared before the delete is sent, and
                // only when a mesh executive exists. The false argument is passed as given.
                if (MeshExecutive != null)
                    MeshExecutive.CommandStack.Clear(false);
                command.Send();

                // Sets a static flag on AbstractExecutive so that icons are refreshed by whatever
                // code reads it.
                AbstractExecutive.IconsNeedUpdate = true;

                // Invalidates GeomObject with a wider set than the SubD handlers use, covering
                // bounds, surface and mesh info, UVs, render caches and the level-of-detail cache.
                GeomObject.Invalidate(ValidationTypes.AFTERSUBD | ValidationTypes.WELDSUBD | ValidationTypes.AABB | ValidationTypes.SURFACEINFO | ValidationTypes.MESHINFO
                               | ValidationTypes.OPABDED | ValidationTypes.OPNABDED | ValidationTypes.SUBD_SELECTION | ValidationTypes.POLYMESH | ValidationTypes.SELECTIONAABB
                               | ValidationTypes.ALL_SUBD_RENDERCACHE | ValidationTypes.FACEUVS | ValidationTypes.FACEATTRIB | ValidationTypes.RENDERCACHE
                               | ValidationTypes.LEVELOFDETAIL_CACHE);

                // The selection command mode may be missing. Its gizmo is hidden only when one is
                // returned.
                VPGASubObjectSelectionCmdMode selectCmd = Global.GetSelectionCmdMode();

                if (selectCmd != null)
                    selectCmd.SetGizmoVisibility(false);

                // Views are repainted only inside the AbsExecutive branch, so the no-executive
                // path changes nothing on screen beyond the context menu.
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Cached in geomFaceGroupWithAngleCommand. The large and small icon URIs are the same
        /// file.
        /// </summary>
        public static RibbonCommand FaceGroupWithAngleCommand
        {
            get
            {
                if (geomFaceGroupWithAngleCommand == null)
                {
                    geomFaceGroupWithAngleCommand = new RibbonCommand(
                        "GeomFaceGroupWithAngleCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.FaceGroupWithAngle,
                        "pack://application:,,,/Cyborg3D;component/Resources/extract_24.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/extract_24.png",
                        CommandStrings.UISubDMod_Tip_FaceGroupWithAngle);
                }
                return geomFaceGroupWithAngleCommand;
            }
        }

        /// <summary>
        /// Pushes the face-group-with-angle mode when an abstract executive exists. The mode itself
        /// does the grouping work, so this handler does not invalidate or repaint.
        /// </summary>
        public static void GeomFaceGroupWithAngle(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (AbsExecutive != null)
            {
                SubdObject.CommandModeManager.PushCommandMode<VPGAFaceGroupWithAngleCmdMode>();
            }
        }

        /// <summary>
        /// The descriptor's key is "GeomDetachCommand", but it is cached in geomExtractCommand. It
        /// shares its icons with GeomExtractAndDeleteCommand.
        /// </summary>
        public static RibbonCommand GeomDetachCommand
        {
            get
            {
                if (geomExtractCommand == null)
                {
                    geomExtractCommand = new RibbonCommand(
                        "GeomDetachCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.Detach,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_Extract_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_Extract_24.png",
                        CommandStrings.UISubDMod_Tip_Detach);
                }
                return geomExtractCommand;
            }
        }

        /// <summary>
        /// Sends TopoExtractCmd with DeleteFaces set, invalidates everything on SubdObject, and
        /// adds each new graphic object to the open context. Each new object gets the source
        /// object's placement.
        /// </summary>
        public static void GeomExtract(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (AbsExecutive != null)
            {
                // The placement is read before Send, so new objects receive the source's placement
                // as it was before the command ran.
                IwAxis2Placement placement = SubdObject.NodePlacement;

                // Create the command.
                var command = new TopoExtractCmd(AbsExecutive);
                // Set before Send, because the command reads its options when it runs.
                command.DeleteFaces = true;
                command.Send();
                // Uses ValidationTypes.ALL on SubdObject, whereas GeomExtractAndDelete invalidates
                // an explicit flag list on GeomObject.
                SubdObject.Invalidate(ValidationTypes.ALL);

                // Get the results from the command, assign the new geometric placement and add to the ContextEditor
                foreach (var obj in command.NewGraphicalObjects)
                {
                    // Each result is cast with 'as' to GraphicObject before its placement is
                    // assigned.
                    GraphicObject sub = obj as GraphicObject;
                    sub.NodePlacement = placement;

                    // Adding each object as a child of the open context's graphic container is
                    // what places it in the scene.
                    Global.OpenContext.GraphicObjContainer.AddChild(sub);
                }

                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Cached in geomExtractAndDeleteCommand. It uses the same icon URIs as GeomDetachCommand.
        /// </summary>
        public static RibbonCommand GeomExtractAndDeleteCommand
        {
            get
            {
                if (geomExtractAndDeleteCommand == null)
                {
                    geomExtractAndDeleteCommand = new RibbonCommand(
                        "GeomExtractAndDeleteCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.ExtractAndDelete,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_Extract_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_Extract_24.png",
                        CommandStrings.UISubDMod_Tip_ExtractAndDelete);
                }
                return geomExtractAndDeleteCommand;
            }
        }

        /// <summary>
        /// Runs the same extract as GeomExtract, but then invalidates GeomObject, rebuilds its
        /// graphic cache and clears the command stack. Instead of adding the new objects to a
        /// container, it makes them the object selection.
        /// </summary>
        public static void GeomExtractAndDelete(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (AbsExecutive != null)
            {
                IwAxis2Placement placement = SubdObject.NodePlacement;

                // Create the command.
                var command = new TopoExtractCmd(AbsExecutive);
                command.DeleteFaces = true;
                command.Send();

                // The same flag set as GeomDelete, since faces are removed from the source object.
                GeomObject.Invalidate(ValidationTypes.AFTERSUBD | ValidationTypes.WELDSUBD | ValidationTypes.AABB | ValidationTypes.SURFACEINFO | ValidationTypes.MESHINFO
                               | ValidationTypes.OPABDED | ValidationTypes.OPNABDED | ValidationTypes.SUBD_SELECTION | ValidationTypes.POLYMESH | ValidationTypes.SELECTIONAABB
                               | ValidationTypes.ALL_SUBD_RENDERCACHE | ValidationTypes.FACEUVS | ValidationTypes.FACEATTRIB | ValidationTypes.RENDERCACHE
                               | ValidationTypes.LEVELOFDETAIL_CACHE);
                // The graphic cache is rebuilt right after invalidation, before the selection
                // changes, so it reflects the extracted faces.
                GeomObject.UpdateGraphicCache();
                // The global controller's command stack is cleared after the extract.
                Global.CommandModeController.ClearCommandStack();

                // Get the results from the command, assign the new geometric placement and select them
                Global.OpenContext.ObjectExec.ClearSelection();
                // The object selection is cleared first, then each new object is added with
                // SELECT_NEW. Results that do not cast to GraphicObject are skipped, so they get
                // neither a placement nor a selection.
                foreach (var item in command.NewGraphicalObjects)
                {
                    var sub = item as GraphicObject;
                    if (sub != null)
                    {
                        sub.NodePlacement = placement;
                        Global.OpenContext.ObjectExec.Select(sub, SelectAction.SELECT_NEW);
                    }
                }
                // Repainting comes last, after the placements and selection are set.
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Pushes the twist transform mode. Like the bend and taper handlers, it does nothing when
        /// no SubD object is open.
        /// </summary>
        public static void GeomTwist(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // Create and push this command mode.
            SubdObject.CommandModeManager.PushCommandMode<VPGATwistTranformCmdMode>();
        }
        /// <summary>
        /// Pushes the bend transform mode on the SubD object's command mode manager.
        /// </summary>
        public static void GeomBend(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // Create and push this command mode.
            SubdObject.CommandModeManager.PushCommandMode<VPGABendTransformCmdMode>();
        }

        /// <summary>
        /// Pushes the taper mode. Any geometry changes happen inside the mode, not in this handler.
        /// </summary>
        public static void GeomTaper(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // Create and push this command mode.
            SubdObject.CommandModeManager.PushCommandMode<VPGATaperCmdMode>();          
        }

        #endregion

        #region Level of Detail

        /// <summary>
        /// Descriptor for the level-of-detail group. It uses the same icon URI as
        /// LevelOfDetailTwoCommand.
        /// </summary>
        public static RibbonCommand LevelOfDetailGroupCommand
        {
            get
            {
                if (levelOfDetailGroupCommand == null)
                {
                    levelOfDetailGroupCommand = new RibbonCommand(
                        "LevelOfDetailGroupCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.LevelOfDetailGroup,
                        "pack://application:,,,/Cyborg3D;component/Resources/level_2_24.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/level_2_24.png",
                        CommandStrings.UISubDMod_Tip_LevelOfDetailGroup);
                }
                return levelOfDetailGroupCommand;
            }
        }

        /// <summary>
        /// Cached in levelOfDetailOffCommand, with the level-0 icon.
        /// </summary>
        public static RibbonCommand LevelOfDetailOffCommand
        {
            get
            {
                if (levelOfDetailOffCommand == null)
                {
                    levelOfDetailOffCommand = new RibbonCommand(
                        "LevelOfDetailOffCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.LevelOfDetailOff,
                        "pack://application:,,,/Cyborg3D;component/Resources/level_0_24.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/level_0_24.png",
                        CommandStrings.UISubDMod_Tip_LevelOfDetailOff);
                }
                return levelOfDetailOffCommand;
            }
        }

        /// <summary>
        /// Pops the top command mode from the global controller. This ends level-of-detail editing
        /// when that mode is on top. EditingLevel keeps its last value.
        /// </summary>
        public static void LevelOfDetailOff(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            Global.CommandModeController.PopCommandMode(false, false);
        }

        /// <summary>
        /// Cached in levelOfDetailOneCommand.
        /// </summary>
        public static RibbonCommand LevelOfDetailOneCommand
        {
            get
            {
                if (levelOfDetailOneCommand == null)
                {
                    levelOfDetailOneCommand = new RibbonCommand(
                        "LevelOfDetailOneCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.LevelOfDetailOne,
                        "pack://application:,,,/Cyborg3D;component/Resources/level_1_24.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/level_1_24.png",
                        CommandStrings.UISubDMod_Tip_LevelOfDetailOne);
                }
                return levelOfDetailOneCommand;
            }
        }

        /// <summary>
        /// EditingLevel is static and is set before the push, so the new mode starts at level 1. It
        /// keeps this value after the mode is popped, and that is the value
        /// LevelOfDetailClearCurrentLevel and LevelOfDetailSubdivideToCurrentLevel read.
        /// </summary>
        public static void LevelOfDetailOne(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            VPGALevelOfDetailCmdMode.EditingLevel = 1;
            SubdObject.CommandModeManager.PushCommandMode<VPGALevelOfDetailCmdMode>();
        }

        /// <summary>
        /// Cached in levelOfDetailTwoCommand.
        /// </summary>
        public static RibbonCommand LevelOfDetailTwoCommand
        {
            get
            {
                if (levelOfDetailTwoCommand == null)
                {
                    levelOfDetailTwoCommand = new RibbonCommand(
                        "LevelOfDetailTwoCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.LevelOfDetailTwo,
                        "pack://application:,,,/Cyborg3D;component/Resources/level_2_24.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/level_2_24.png",
                        CommandStrings.UISubDMod_Tip_LevelOfDetailTwo);
                }
                return levelOfDetailTwoCommand;
            }
        }

        /// <summary>
        /// Same as LevelOfDetailOne, with EditingLevel set to 2 before the mode is pushed.
        /// </summary>
        public static void LevelOfDetailTwo(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            VPGALevelOfDetailCmdMode.EditingLevel = 2;
            SubdObject.CommandModeManager.PushCommandMode<VPGALevelOfDetailCmdMode>();
        }

        /// <summary>
        /// Cached in levelOfDetailThreeCommand.
        /// </summary>
        public static RibbonCommand LevelOfDetailThreeCommand
        {
            get
            {
                if (levelOfDetailThreeCommand == null)
                {
                    levelOfDetailThreeCommand = new RibbonCommand(
                        "LevelOfDetailThreeCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.LevelOfDetailThree,
                        "pack://application:,,,/Cyborg3D;component/Resources/level_3_24.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/level_3_24.png",
                        CommandStrings.UISubDMod_Tip_LevelOfDetailThree);
                }
                return levelOfDetailThreeCommand;
            }
        }

        /// <summary>
        /// Same as LevelOfDetailOne, with EditingLevel set to 3.
        /// </summary>
        public static void LevelOfDetailThree(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            VPGALevelOfDetailCmdMode.EditingLevel = 3;
            SubdObject.CommandModeManager.PushCommandMode<VPGALevelOfDetailCmdMode>();
        }

        /// <summary>
        /// Cached in levelOfDetailFourCommand.
        /// </summary>
        public static RibbonCommand LevelOfDetailFourCommand
        {
            get
            {
                if (levelOfDetailFourCommand == null)
                {
                    levelOfDetailFourCommand = new RibbonCommand(
                        "LevelOfDetailFourCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.LevelOfDetailFour,
                        "pack://application:,,,/Cyborg3D;component/Resources/level_4_24.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/level_4_24.png",
                        CommandStrings.UISubDMod_Tip_LevelOfDetailFour);
                }
                return levelOfDetailFourCommand;
            }
        }

        /// <summary>
        /// Same as LevelOfDetailOne, with EditingLevel set to 4.
        /// </summary>
        public static void LevelOfDetailFour(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            VPGALevelOfDetailCmdMode.EditingLevel = 4;
            SubdObject.CommandModeManager.PushCommandMode<VPGALevelOfDetailCmdMode>();
        }

        /// <summary>
        /// Cached in levelOfDetailRemoveAllCommand.
        /// </summary>
        public static RibbonCommand LevelOfDetailRemoveAllCommand
        {
            get
            {
                if (levelOfDetailRemoveAllCommand == null)
                {
                    levelOfDetailRemoveAllCommand = new RibbonCommand(
                        "LevelOfDetailRemoveAllCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.LevelOfDetailRemoveAll,
                        "pack://application:,,,/Cyborg3D;component/Resources/LOD_clear_all_24.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/LOD_clear_all_24.png",
                        CommandStrings.UISubDMod_Tip_LevelOfDetailRemoveAll);
                }
                return levelOfDetailRemoveAllCommand;
            }
        }

        /// <summary>
        /// Clears the tweaks on every level in one edit command. It neither pops nor pushes a
        /// command mode, so any active mode stays on top.
        /// </summary>
        public static void LevelOfDetailRemoveAll(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // The executive's current tweak table is wrapped in a new tweaker. The edited tweaker,
            // not the field, is what the command receives below.
            IwSubdivisionTweaker tweaker = new IwSubdivisionTweakerVersion2(SubdObject.SubDExec.m_levelOfDetailTweakTable);
            tweaker.ClearTweaks();

            var command = new LevelOfDetailEditCmd(SubdObject.SubDExec);
            // The command is given the edited tweaker as its new table before Send, which applies
            // it.
            command.NewLODTweakTable = tweaker;
            command.Send();   // This will also dirty 'CACHES'

            // All three tweak-table edits invalidate this same set.
            SubdObject.Invalidate(ValidationTypes.LEVELOFDETAIL_CACHE | ValidationTypes.AFTERSUBD | ValidationTypes.RENDERCACHE | ValidationTypes.POLYMESH |
                                  ValidationTypes.WELDSUBD | ValidationTypes.SURFACEINFO | ValidationTypes.AABB | ValidationTypes.MESHINFO);

            Global.RepaintAllViews();
        }

        /// <summary>
        /// The descriptor's key is "LevelOfDetailRemoveCurrentCommand", but it is cached in
        /// levelOfDetailClearCurrentLevelCommand.
        /// </summary>
        public static RibbonCommand LevelOfDetailClearCurrentLevelCommand
        {
            get
            {
                if (levelOfDetailClearCurrentLevelCommand == null)
                {
                    levelOfDetailClearCurrentLevelCommand = new RibbonCommand(
                        "LevelOfDetailRemoveCurrentCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.LevelOfDetailClearCurrentLevel,
                        "pack://application:,,,/Cyborg3D;component/Resources/LOD_clear_current_24.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/LOD_clear_current_24.png",
                        CommandStrings.UISubDMod_Tip_LevelOfDetailClearCurrentLevel);
                }
                return levelOfDetailClearCurrentLevelCommand;
            }
        }

        /// <summary>
        /// Pops the mode, clears the tweaks for EditingLevel, then pushes the level-of-detail mode
        /// again at the same level. For example, after LevelOfDetailThree the level is 3: the pop,
        /// the clear of level 3 and the push at 3 happen in that order.
        /// </summary>
        public static void LevelOfDetailClearCurrentLevel(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // The mode is popped before the table is edited, and it is pushed back at the end of
            // the method.
            Global.CommandModeController.PopCommandMode(false, false);

            // When there is no tweak table, nothing is cleared, invalidated or repainted, but the
            // mode is still pushed back.
            if (SubdObject.SubDExec.m_levelOfDetailTweakTable != null)
            {
                IwSubdivisionTweaker tweaker = new IwSubdivisionTweakerVersion2(SubdObject.SubDExec.m_levelOfDetailTweakTable);
                // Only the tweaks on the stored EditingLevel are cleared. The other levels remain
                // in the table.
                tweaker.ClearTweaksOnGivenLevel(VPGALevelOfDetailCmdMode.EditingLevel);

                var command = new LevelOfDetailEditCmd(SubdObject.SubDExec);
                command.NewLODTweakTable = tweaker;
                command.Send();   // This will also dirty 'CACHES'

                SubdObject.Invalidate(ValidationTypes.LEVELOFDETAIL_CACHE | ValidationTypes.AFTERSUBD | ValidationTypes.RENDERCACHE | ValidationTypes.POLYMESH |
                                      ValidationTypes.WELDSUBD | ValidationTypes.SURFACEINFO | ValidationTypes.AABB | ValidationTypes.MESHINFO);

                Global.RepaintAllViews();
            }

            // Runs on both paths. The pushed mode picks up the unchanged static EditingLevel.
            SubdObject.CommandModeManager.PushCommandMode<VPGALevelOfDetailCmdMode>();
        }

        /// <summary>
        /// The descriptor's key is "LevelOfDetailSubdivideToCurrentCommand".
        /// </summary>
        public static RibbonCommand LevelOfDetailSubdivideToCurrentLevelCommand
        {
            get
            {
                if (levelOfDetailSubdivideToCurrentLevelCommand == null)
                {
                    levelOfDetailSubdivideToCurrentLevelCommand = new RibbonCommand(
                        "LevelOfDetailSubdivideToCurrentCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.LevelOfDetailSubdivideToCurrentLevel,
                        "pack://application:,,,/Cyborg3D;component/Resources/bake_LOD_24.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/bake_LOD_24.png",
                        CommandStrings.UISubDMod_Tip_LevelOfDetailSubdivideToCurrentLevel);
                }
                return levelOfDetailSubdivideToCurrentLevelCommand;
            }
        }

        /// <summary>
        /// Pops the level-of-detail mode, replaces the current selection, sends
        /// SubdivideToCurrentLevelCmd for the stored level, sets the view's subdivision level,
        /// invalidates and repaints.
        /// </summary>
        public static void LevelOfDetailSubdivideToCurrentLevel(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            // Read before the pop into a local, so the command gets the level being edited. For
            // example, after LevelOfDetailTwo, CurrentLODLevel is 2.
            int currentLOD = VPGALevelOfDetailCmdMode.EditingLevel;

            Global.CommandModeController.PopCommandMode(false, false);

            // When a selection exists, a new selection of the same selection type is created and
            // sent through SelectionCmd before the subdivision. When there is no selection, this
            // step is skipped.
            if (SubdObject.AbsExecutive.CurrentSelection != null)
            {
                AbstractTopologySelection selection = AbstractTopologySelection.CreateSelection(SubdObject.AbsExecutive, SubdObject.AbsExecutive.CurrentSelection.SelectionType);

                var selCmd = new SelectionCmd(SubdObject.AbsExecutive, selection);
                selCmd.Send();
            }

            // Uses SubdExecutive, while the selection step above uses SubdObject.AbsExecutive.
            var subdivideCommand = new SubdivideToCurrentLevelCmd(SubdExecutive);
            subdivideCommand.CurrentLODLevel = currentLOD;
            subdivideCommand.Send();

            // The SubD level should be manually set to 3.
            SubdObject.SubDModelViewManager.SubdivisionLevel = 3;

            // Invalidate what should be dirty.
            SubdObject.Invalidate(ValidationTypes.SUBD_SELECTION | ValidationTypes.AFTERSUBD | ValidationTypes.WELDSUBD | ValidationTypes.FACEATTRIB |
                                  ValidationTypes.RENDERCACHE | ValidationTypes.SUBD_SELECTION | ValidationTypes.SELECTIONAABB | ValidationTypes.POLYMESH);
            // After this repaint the mode is not pushed again, unlike in
            // LevelOfDetailClearCurrentLevel.
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Cached in levelOfDetailRemoveFromSelectedCommand.
        /// </summary>
        public static RibbonCommand LevelOfDetailRemoveFromSelectedCommand
        {
            get
            {
                if (levelOfDetailRemoveFromSelectedCommand == null)
                {
                    levelOfDetailRemoveFromSelectedCommand = new RibbonCommand(
                        "LevelOfDetailRemoveFromSelectedCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.LevelOfDetailRemoveFromSelected,
                        "pack://application:,,,/Cyborg3D;component/Resources/LOD_clear_selected_24.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/LOD_clear_selected_24.png",
                        CommandStrings.UISubDMod_Tip_LevelOfDetailRemoveFromSelected);
                }
                return levelOfDetailRemoveFromSelectedCommand;
            }
        }

        /// <summary>
        /// Clears the tweaks of the currently selected SubD elements and leaves the command mode
        /// stack unchanged. When there is no tweak table, it does nothing.
        /// </summary>
        public static void LevelOfDetailRemoveFromSelected(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
                return;

            if (SubdObject.SubDExec.m_levelOfDetailTweakTable != null)
            {
                // The selected objects are taken from SubDExec.CurrentSelection before the tweaker
                // is built.
                IwTArray<IIdentifiable> selectedObjects = SubdObject.SubDExec.CurrentSelection.GetSelectedObjects();

                IwSubdivisionTweaker tweaker = new IwSubdivisionTweakerVersion2(SubdObject.SubDExec.m_levelOfDetailTweakTable);
                // Tweaks are removed only for the selected objects. Tweaks on all other elements
                // are kept.
                tweaker.ClearTweaksOfObjects(selectedObjects);

                var command = new LevelOfDetailEditCmd(SubdObject.SubDExec);
                command.NewLODTweakTable = tweaker;
                command.Send();   // This will also dirty 'CACHES'

                SubdObject.Invalidate(ValidationTypes.LEVELOFDETAIL_CACHE | ValidationTypes.AFTERSUBD | ValidationTypes.RENDERCACHE | ValidationTypes.POLYMESH |
                                      ValidationTypes.WELDSUBD | ValidationTypes.SURFACEINFO | ValidationTypes.AABB | ValidationTypes.MESHINFO);

                Global.RepaintAllViews();
            }
        }
        #endregion // Level of Detail

        /// <summary>
        /// Uses the shorter constructor, with a literal label, a null first icon and a relative
        /// icon path, and no tooltip.
        /// </summary>
        public static RibbonCommand PolyCheckCommandMode
        {
            get
            {
                if (polyCheckCommandMode == null)
                    polyCheckCommandMode = new RibbonCommand("PolyMeshCheckCommandMode", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                                                             "poly mesh check cmd mode", null, "/Resources/make_tri_16.png");
                return polyCheckCommandMode;
            }
        }

        /// <summary>
        /// Pushes the poly mesh check mode on the SubD object's command mode manager.
        /// </summary>
        public static void polyCheckCmd(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            SubdObject.CommandModeManager.PushCommandMode<PolyMeshCheckCommandMode>();
        }

        /// <summary>
        /// Cached in geomInsertCommand. Both icon URIs are the same file.
        /// </summary>
        public static RibbonCommand GeomInsertCommand
        {
            get
            {
                if (geomInsertCommand == null)
                {
                    geomInsertCommand = new RibbonCommand(
                        "GeomInsertCommand",
                        typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
                        CommandLabels.InsertObject,
                        "pack://application:,,,/Cyborg3D;component/Resources/insert_24.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/insert_24.png",
                        CommandStrings.UISubDMod_Tip_Insert);
                }
                return geomInsertCommand;
            }
        }

        /// <summary>
        /// When an abstract executive exists, pushes a transient object selection mode on the
        /// global controller. GeomInsertAfterPick is passed as its callback and null as its second
        /// argument, so the insert continues after an object is picked.
        /// </summary>
        public static void GeomInsert(Object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (AbsExecutive != null)
            {
                Global.CommandModeController.PushCommandMode(new TransientObjectSelectionCommandMode(GeomInsertAfterPick, null));
            }
        }
    }
}
