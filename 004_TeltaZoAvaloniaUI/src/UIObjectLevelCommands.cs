/*
 * Defines the ribbon's object-level commands as lazily created UiCommand instances and registers
 * each one, with its executed handler and enabled-state predicate, in InitializeCommandBindings.
 * The handlers act on shared global state: Global.OpenContext and its ObjectExec for the scene
 * selection, Global.CurrentEditingObject for the object in edit mode, and
 * Global.CommandModeController for the stack of interactive modes. Many handlers branch on whether
 * an object is being edited: if so, they route work through that object's executive; if not, they
 * work on the top-level selection. Conversion, copy, align, transform and fit commands only push a
 * command mode, which then does the interactive work. The visibility helpers near the end of the
 * class gather "visibility owner" nodes (geometry plus their parent commands and part history
 * containers), and the hide, unhide and isolate handlers all use that set.
 */
using Teltazo.VPGATopLevelObjects.Diagnostics;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Every member is static, so the cached commands and the sketch toggle flag last as long as
    /// the type is loaded and are shared by every caller that binds or reads them.
    /// </summary>
    public static class UIObjectLevelCommands
    {
//*******************
// Internal access methods
//*******************
        static UiCommand buildVolumeGroupCommand;
        /// <summary>
        /// Each field caches one UiCommand and is filled the first time its public property is
        /// read. The selection handlers compare e.Command against these properties by reference, so
        /// every binding must go through the property and get the same instance.
        /// </summary>
        static UiCommand quadWarpFixupCommand;
        static UiCommand quadWarpHardSurfaceCommand;
        static UiCommand quadWarpMeshCommand;
        static UiCommand meshToSubDCommand;
        static UiCommand subDToMeshCommand;
        static UiCommand attachAndSewCommand;
        static UiCommand sketchToSubDCommand;
        static UiCommand copyObjectRibbonCmd;
        static UiCommand alignObjectRibbonCmd;
        static UiCommand transformObjectRibbonCmd;
        static UiCommand fitObjectsToRibbonCmd;
        static UiCommand fitToObjectsRibbonCmd;
        static UiCommand unhideAllObjectsRibbonCmd;
        static UiCommand unhideSelectedObjectsRibbonCmd;
        static UiCommand editSelectedObjectRibbonCmd;
        static UiCommand getVolumeSelectedObjectRibbonCmd;
        static UiCommand deleteSelectedObjectsRibbonCmd;
        static UiCommand transparentToggleRibbonCmd;
        static UiCommand isolateSelectionToggleCommand;
        static UiCommand voiceInputToggleRibbonCmd;
        static UiCommand hideSelectedObjectsRibbonCmd;
        static UiCommand hideUnselectedObjectsRibbonCmd;
        static UiCommand cloneObjectsRibbonCmd;
        static UiCommand edgeRingSelectionRibbonCmd;
        static UiCommand edgeLoopSelectionRibbonCmd;
        static UiCommand faceRingSelectionRibbonCmd;
        static UiCommand objectSelectionRibbonCmd;
        static UiCommand allSelectionRibbonCmd;
        static UiCommand geomObjectSelectAllCommand;
        static UiCommand expandSelectionCommand;
        static UiCommand shrinkSelectionCommand;
        static UiCommand geomObjSelectInvertCommand;
        static UiCommand selectPartialLoopCommand;
        static UiCommand subDHideFacesCommand;
        static UiCommand subDUnHideSelectedFacesCommand;
        static UiCommand subDUnHideAllFacesCommand;
        static UiCommand geomOrientRibbonCmd;
        static UiCommand toggleSketchVisibilityRibbonCmd;
        /// <summary>
        /// Flipped at the end of each sketch toggle. Because it starts false, the first toggle
        /// shows sketches. It is never read back from the sketches themselves, so it can disagree
        /// with their real visibility.
        /// </summary>
        static bool sketchesWereVisible = false;
        static UiCommand toggleObjectViewerShowGeometryCmd;
        static UiCommand moveRollbackToEndCmd;
        static UiCommand screenOrientRibbonCmd;
        static UiCommand lockOrientRibbonCmd;
        static UiCommand worldOrientRibbonCmd;
        static UiCommand faceSelectionRibbonCmd;
        static UiCommand faceClusterSelectionRibbonCmd;
        static UiCommand edgeSelectionRibbonCmd;
        static UiCommand vertexSelectionRibbonCmd;

        /// <summary>
        /// Null when nothing is in edit mode, and also when the edited object is not a SubD. The
        /// SubD-only handlers rely on this null as their "not applicable" signal.
        /// </summary>
        static VPGASubDObject SubdObject
        {
            get
            {
                return Global.CurrentEditingObject as VPGASubDObject;
            }
        }

        /// <summary>
        /// Chains through SubdObject so callers get null rather than an exception when no SubD is
        /// being edited. The hide-faces predicates and handlers test this before sending any
        /// topology command.
        /// </summary>
        static SubDExecutive SubdExecutive
        {
            get
            {
                VPGASubDObject subdObject = SubdObject;
                if (subdObject == null)
                {
                    return null;
                }
                return subdObject.SubDExec;
            }
        }

        /// <summary>
        /// A non-null value means an object is in edit mode. SelectAll, SelectInvert, Expand and
        /// Contract all check this first and send their work to that object's executive instead of
        /// the scene selection.
        /// </summary>
        public static AbsGeometricObject GeomObject
        {
            get
            {
                return Global.CurrentEditingObject;
            }
        }

        /// <summary>
        /// Null-safe route to the edited object's executive. SelectAll and SelectInvert pass it
        /// straight into topology commands, which they only do after confirming GeomObject is
        /// non-null.
        /// </summary>
        static AbstractExecutive AbsExecutive
        {
            get
            {
                AbsGeometricObject geomObject = GeomObject;
                if (geomObject == null )
                {
                    return null;
                }
                return geomObject.AbsExecutive;
            }
        }

        /// <summary>
        /// True only outside edit mode, when at least one selected top-level object holds a
        /// non-empty selection of a sub-object type (anything but Object). This lets select,
        /// invert, expand and contract work on faces, edges or vertices of several objects without
        /// entering edit mode.
        /// </summary>
        static bool HasTopLevelSubObjectSelection
        {
            get
            {
                // An object in edit mode takes precedence, so this reports false and the edit-mode
                // branches of the callers run instead. A missing document also yields false, which
                // means the helpers below only run with a non-null OpenContext.
                if (GeomObject != null || Global.OpenContext == null)
                {
                    return false;
                }

                IwTArray<AbsGeometricObject> geomObjectArray = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
                if (geomObjectArray == null)
                {
                    return false;
                }

                foreach (AbsGeometricObject geomObject in geomObjectArray)
                {
                    // The null-conditional chain skips objects that have no executive or no
                    // current selection instead of throwing.
                    AbstractTopologySelection topologySelection = geomObject?.AbsExecutive?.CurrentSelection;
                    if (topologySelection != null && topologySelection.GetSelectionCount() > 0 &&
                        topologySelection.SelectionType != TopologyType.Object)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Runs select-all separately on each selected top-level object that is in a sub-object
        /// selection type, by sending TopoSelectAllCmd through that object's own executive. It is
        /// only reached from SelectAll after HasTopLevelSubObjectSelection succeeded, which ensures
        /// OpenContext is non-null.
        /// </summary>
        static void SelectAllTopLevelSubObjects()
        {
            IwTArray<AbsGeometricObject> geomObjectArray = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            if (geomObjectArray == null)
            {
                return;
            }

            foreach (AbsGeometricObject geomObject in geomObjectArray)
            {
                AbstractExecutive geomExec = geomObject?.AbsExecutive;
                // Unlike expand and contract, this does not require a non-empty selection. An
                // object in face mode with nothing picked still gets all its faces selected.
                // Objects in Object mode are left alone.
                if (geomExec?.CurrentSelection == null ||
                    geomExec.CurrentSelection.SelectionType == TopologyType.Object)
                {
                    continue;
                }

                TopoSelectAllCmd command = new TopoSelectAllCmd(geomExec);
                command.Send();
                // Each object is invalidated right after its own command is sent, so its display
                // reflects the new sub-object selection.
                geomObject.Invalidate(ValidationTypes.None);
            }
        }

        /// <summary>
        /// Same walk as SelectAllTopLevelSubObjects, but sends TopoSelectInvertCmd to each
        /// qualifying object. Objects in Object mode or without a current selection are skipped,
        /// and every other object has its sub-object selection inverted independently.
        /// </summary>
        static void InvertTopLevelSubObjects()
        {
            IwTArray<AbsGeometricObject> geomObjectArray = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            if (geomObjectArray == null)
            {
                return;
            }

            foreach (AbsGeometricObject geomObject in geomObjectArray)
            {
                AbstractExecutive geomExec = geomObject?.AbsExecutive;
                if (geomExec?.CurrentSelection == null ||
                    geomExec.CurrentSelection.SelectionType == TopologyType.Object)
                {
                    continue;
                }

                // The command is sent to that object's executive, so the inversion is bounded by
                // that object's topology and not by the whole scene.
                TopoSelectInvertCmd command = new TopoSelectInvertCmd(geomExec);
                command.Send();
                geomObject.Invalidate(ValidationTypes.None);
            }
        }

        /// <summary>
        /// Grows the sub-object selection of each selected object that already has a non-empty
        /// sub-object selection. The selection reports which extra topology the grow would add;
        /// those ids are merged into a copy, and the copy is applied with a SelectionCmd.
        /// </summary>
        static void ExpandTopLevelSubObjects()
        {
            IwTArray<AbsGeometricObject> geomObjectArray = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            if (geomObjectArray == null)
            {
                return;
            }

            foreach (AbsGeometricObject geomObject in geomObjectArray)
            {
                AbstractExecutive geomExec = geomObject?.AbsExecutive;
                AbstractTopologySelection topologySelection = geomExec?.CurrentSelection;
                // An empty selection has nothing to grow from, so it is skipped along with
                // Object-mode and missing selections.
                if (topologySelection == null || topologySelection.GetSelectionCount() == 0 ||
                    topologySelection.SelectionType == TopologyType.Object)
                {
                    continue;
                }

                // The arguments are passed exactly as the selection's grow routine expects; a null
                // result leaves that object's selection unchanged.
                IwTArray<IIdentifiable> additionalTopology = topologySelection.GetTopologyForSelectionGrow(
                    1, 90);
                if (additionalTopology != null)
                {
                    // Working on a copy keeps the live selection untouched, so the change reaches
                    // the executive only through the SelectionCmd below. For example, two selected
                    // faces plus three returned neighbours give a five-face selection that is
                    // applied in one command.
                    AbstractTopologySelection combinedSelection = topologySelection.Copy();
                    foreach (IIdentifiable identifiable in additionalTopology)
                    {
                        combinedSelection.Add(identifiable.UniqueId, null);
                    }

                    SelectionCmd command = new SelectionCmd(geomExec, combinedSelection);
                    command.Send();
                    geomObject.Invalidate(ValidationTypes.None);
                }
            }
        }

        /// <summary>
        /// Mirror of the expand helper. For each object with a non-empty sub-object selection, it
        /// asks which topology a shrink would remove, deletes those ids from a copy, and applies
        /// the reduced copy with a SelectionCmd.
        /// </summary>
        static void ContractTopLevelSubObjects()
        {
            IwTArray<AbsGeometricObject> geomObjectArray = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            if (geomObjectArray == null)
            {
                return;
            }

            foreach (AbsGeometricObject geomObject in geomObjectArray)
            {
                AbstractExecutive geomExec = geomObject?.AbsExecutive;
                AbstractTopologySelection topologySelection = geomExec?.CurrentSelection;
                if (topologySelection == null || topologySelection.GetSelectionCount() == 0 ||
                    topologySelection.SelectionType == TopologyType.Object)
                {
                    continue;
                }

                // A null result means nothing is removed and the object's selection stays as it
                // was.
                IwTArray<IIdentifiable> removedTopology = topologySelection.GetTopologyForSelectionShrink();
                if (removedTopology != null)
                {
                    // Removal happens on a copy for the same reason as in expand: the only change
                    // to the live selection is the SelectionCmd. For example, a three-by-three
                    // face patch whose eight border faces are returned leaves only the centre
                    // face.
                    AbstractTopologySelection reducedSelection = topologySelection.Copy();
                    foreach (IIdentifiable identifiable in removedTopology)
                    {
                        reducedSelection.Remove(identifiable.UniqueId);
                    }

                    SelectionCmd command = new SelectionCmd(geomExec, reducedSelection);
                    command.Send();
                    geomObject.Invalidate(ValidationTypes.None);
                }
            }
        }

        /// <summary>
        /// Null unless the object in edit mode is a Brep object. SubDHideFaces and its predicate
        /// test both this and SubdObject, so one hide command serves both kinds.
        /// </summary>
        public static VPGABrepObject BrepObject
        {
            get
            {
                return Global.CurrentEditingObject as VPGABrepObject;
            }
        }

        /// <summary>
        /// Null-safe path to the edited Brep's executive, used to send the face-hide command and to
        /// read its face selection count.
        /// </summary>
        static BrepExecutive BrepExecutive
        {
            get
            {
                VPGABrepObject brepObject = BrepObject;
                if (brepObject == null)
                {
                    return null;
                }
                return brepObject.BrepExec;
            }
        }

        #region Initialization

//*****************
// Command Bindings
//*****************
        public static void InitializeCommandBindings( CommandBindingCollection commandBindings )
        {
            // Each binding pairs a command property (which creates the UiCommand on first read)
            // with its executed handler and its enabled-state predicate. Several commands share
            // CanExecuteHaveSelectedObjects, so they enable and disable together whenever the
            // object selection changes.
            commandBindings.Add(new CommandBinding(UnhideAllObjectsRibbonCmd,
                unhideAllObjectsRibbonCmd_Execute, CanExecuteHaveHiddenObjects));

            commandBindings.Add(new CommandBinding(UnhideSelectedObjectsRibbonCmd,
                unhideSelectedObjectsRibbonCmd_Execute, CanExecuteHaveHiddenObjectsSelected));

            commandBindings.Add(new CommandBinding(HideSelectedObjectsRibbonCmd,
                hideSelectedObjectsRibbonCmd_Execute, CanExecuteHaveSelectedVisibilityOwners));

            commandBindings.Add(new CommandBinding(TransparencyToggleRibbonCmd,
                TransparentToggleRibbonCmd_Execute, CanExecuteHaveSelectedObjects));
            
            commandBindings.Add(new CommandBinding(HideUnselectedObjectsRibbonCmd,
                hideUnselectedObjectsRibbonCmd_Execute, CanExecuteHaveObjectsToIsolate));

            commandBindings.Add(new CommandBinding(CloneObjectsRibbonCmd,
                cloneObjectsRibbonCmd_Execute, CanExecuteHaveSelectedObjects));

            // Edit uses its own predicate because it accepts either an object-viewer node passed
            // as the command parameter or the current selection or hover.
            commandBindings.Add(new CommandBinding(EditSelectedObjectRibbonCmd,
                editSelectedObjectsRibbonCmd_Execute, editSelectedObjectsRibbonCmd_CanExecute));

            // UIAssemblyCommands adds its own bindings to the same collection here. The delete
            // handler below hands assembly deletions to that class.
            UIAssemblyCommands.Register(commandBindings);

            commandBindings.Add(new CommandBinding(DeleteSelectedObjectsRibbonCmd,
                deleteSelectedObjectsRibbonCmd_Execute, deleteSelectedObjectsRibbonCmd_CanExecute));

            // The SubD conversion and quad wrap commands all use the predicate that requires
            // object selection mode, at least one selected node and every selected node to be a
            // SubD.
            commandBindings.Add(new CommandBinding(SubDToMeshCommand,
                SubDToMesh, CanExecuteHaveAllSelectedSubDObjects));

            commandBindings.Add(new CommandBinding(MeshToSubDCommand,
                MeshToSubD, CanExecuteHaveAllSelectedMeshObjects));

            commandBindings.Add(new CommandBinding(QuadWrapHardSurfaceCommand,
                QuadWarpHardSurface, CanExecuteHaveAllSelectedSubDObjects));

            commandBindings.Add(new CommandBinding(QuadWrapFixupCommand,
                QuadWarpFixup, CanExecuteHaveAllSelectedSubDObjects));

            // Attach and sew needs at least two selected nodes, all SubD, because it merges
            // several objects into one.
            commandBindings.Add(new CommandBinding(AttachAndSewCommand,
                AttachAndSew, CanExecuteHaveAllSelectedSubDObjectsTwoOrMore));

            commandBindings.Add(new CommandBinding(CopyObjectsRibbonCmd,
                CopyObjects, CanExecuteHaveSelectedObjects));

            commandBindings.Add(new CommandBinding(TransformObjectsRibbonCmd,
                TransformObjects, CanExecuteHaveSelectedObjects));

            commandBindings.Add(new CommandBinding(FitObjectsToRibbonCmd,
                FitObjectsTo, CanExecuteHaveSelectedObjects));

            commandBindings.Add(new CommandBinding(FitToObjectsRibbonCmd,
                FitToObjects, CanExecuteHaveSelectedObjects));

            commandBindings.Add(new CommandBinding(AlignObjectsRibbonCmd,
                AlignObjects, CanExecuteHaveSelectedObjects));

            // Physical properties are enabled only for exactly one selected node, although the
            // handler loops over every selected geometry object.
            commandBindings.Add(new CommandBinding( GetVolumeSelectedObjectRibbonCmd,
                getVolumeSelectedObjectRibbonCmd_Execute, CanExecuteHaveOneSelectedObject));

            // The build volume group command gets no execute handler; its binding only reports it
            // as always enabled.
            commandBindings.Add(new CommandBinding(BuildVolumeGroupCommand, null, CanExecuteAlways));

            commandBindings.Add(new CommandBinding(IsolateSelectionToggleCommand,
                IsolateSelectionToggleRibbonCmd_Execute, CanExecuteIsolateSelectionToggle));

            // All nine selection-type commands share one execute and one can-execute handler.
            // Those handlers tell the commands apart by comparing e.Command with the command
            // properties.
            commandBindings.Add(new CommandBinding(AllSelectionRibbonCmd,
                selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(EdgeLoopSelectionRibbonCmd,
                selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(EdgeRingSelectionRibbonCmd,
                selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(FaceRingSelectionRibbonCmd,
                selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(ObjectSelectionRibbonCmd,
                selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(FaceClusterSelectionRibbonCmd,
                selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(FaceSelectionRibbonCmd,
                selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(EdgeSelectionRibbonCmd,
                selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(VertexSelectionRibbonCmd,
                selectionRibbonCmd_Execute, selectionRibbonCmd_CanExecute));

            // Select All is always enabled. Its handler picks edit-mode, sub-object or scene-level
            // behaviour at run time.
            commandBindings.Add(new CommandBinding(GeomObjSelectAllCommand,
                SelectAll, AlwaysCanExecute));

            commandBindings.Add(new CommandBinding(GeomObjSelectInvertCommand,
                SelectInvert, selectInvert_CanExecute));

            // Hiding accepts a selection in an edited SubD or a face selection in an edited Brep.
            // Unhiding selected faces is limited to SubD.
            commandBindings.Add(new CommandBinding(GeomObjHideFacesCommand,
                SubDHideFaces, CanExecuteSelectedSubDEdgeOrFaceOrVertexOrBrepFaceCommand));

            commandBindings.Add(new CommandBinding(SubDUnHideSelectedFacesCommand,
                SubDUnHideSelectedFaces, CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand));

            // Expand and contract share one predicate: a selection in the edited object, or a
            // top-level sub-object selection when nothing is being edited.
            commandBindings.Add(new CommandBinding(ExpandSelectionCommand,
                ExpandSelectionCmd, hasSelectedObjects_CanExecute));

            commandBindings.Add(new CommandBinding(ShrinkSelectionCommand,
                ContractSelectionCmd, hasSelectedObjects_CanExecute));

            // The four triad commands share CanExecuteGizmoOrientCmd and OrientGizmos and differ
            // only in the GizmoOrientation they pass.
            commandBindings.Add(new CommandBinding(GeomOrientRibbonCmd,
                geomOrientRibbonCmd_Execute, geomOrientRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(LockOrientRibbonCmd,
                lockOrientRibbonCmd_Execute, lockOrientRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(ScreenOrientRibbonCmd,
                screenOrientRibbonCmd_Execute, screenOrientRibbonCmd_CanExecute));

            commandBindings.Add(new CommandBinding(WorldOrientRibbonCmd,
                worldOrientRibbonCmd_Execute, worldOrientRibbonCmd_CanExecute));

            // These two toggles are bound without a can-execute handler and act on the active part
            // and the object viewer.
            commandBindings.Add(new CommandBinding(ToggleSketchVisibilityRibbonCmd,
                toggleSketchVisibiity_Execute));


            commandBindings.Add(new CommandBinding(ToggleObjectViewerShowGeometryCmd,
                toggleObjectViewerShowGeometry_Execute));

            // The rollback command asks the active part whether the marker can move, so it
            // disables itself when there is no open document or part.
            commandBindings.Add(new CommandBinding(MoveRollbackToEndCmd,
                moveRollbackToEnd_Execute, moveRollbackToEnd_CanExecute));
        }
#endregion Initialization

#region Save/Load.

//*****************
// Save/Load.
//*****************
        public static void SaveNamedSelectionSets( string selectionSetFileName )
        {
            // The direct cast requires a SubD object in edit mode. Any other edited object raises
            // an invalid cast, and no edited object fails on the next line.
            VPGASubDObject subdObject = (VPGASubDObject)Global.CurrentEditingObject;
            IwTArray<AbstractTopologySelection> selectionSets = subdObject.AbsExecutive.SelectionSets;

            // The back references to the executive are cleared before XML serialization so the
            // executive is not written into the file. The finally block puts them back even when
            // creating the file or serializing throws.
            foreach (AbstractTopologySelection sel in selectionSets)
            {
                sel.AbsExecutive = null;
            }

            try
            {
                // File.Create overwrites an existing file of the same name. The 1024-byte buffer
                // and the sequential-scan hint only affect how the stream is written.
                System.IO.Stream objectvFile = System.IO.File.Create(selectionSetFileName, 1024,
                    System.IO.FileOptions.SequentialScan);
                // The serializer is built for the whole IwTArray of selections, so every named set
                // goes into one XML document.
                XmlSerializer objectSerializer = new XmlSerializer(typeof(IwTArray<AbstractTopologySelection>));
                objectSerializer.Serialize(objectvFile, selectionSets);
                objectvFile.Close();
            }
            finally
            {
                foreach (AbstractTopologySelection sel in selectionSets)
                {
                    // Every set gets the same executive back, namely the one owned by the SubD
                    // that was being edited when the save started.
                    sel.AbsExecutive = subdObject.AbsExecutive;
                }
            }
        }
#endregion

#region Measurement
// ****************
// Measurement Commands
// ****************
        public static void TestFaceFit( object sender, ExecutedRoutedEventArgs e)
        {
        }
#endregion Measure...

        #region CommandBindings

        /// <summary>
        /// Marks the event handled so routing stops here and the command stays enabled in every
        /// state, even with no open document.
        /// </summary>
        public static void CanExecuteAlways(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Same lazy pattern as every command property in this class. The UiCommand is built on
        /// first read and then cached, and the arguments are its name, the owning Ribbon type, the
        /// label, two image resources and the tooltip.
        /// </summary>
        public static UiCommand BuildVolumeGroupCommand
        {
            get
            {
                if (buildVolumeGroupCommand == null)
                {
                    buildVolumeGroupCommand = new UiCommand("BuildVolumeGroupCommand",
                        typeof(Ribbon), "MirrorGroup", "avares://PowerSurfacingStudio/Resources/S_SetBuildVolume_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_SetBuildVolume_32.png",
                        "Build Volume commands to display, edit and move objects into the build volume.");
                }
                return buildVolumeGroupCommand;
            }
        }
// ******************************
// Can Execute
// *******************************

        public static void CanExecuteMeshToSubD(object sender, CanExecuteRoutedEventArgs e)
        {
            // With no document there is nothing to convert. Handled stays false, so other bindings
            // further along the route may still decide.
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            e.Handled = false;
            e.CanExecute = false;
            // Enabled only when the object executive reports a single selected object of mesh
            // type; any other selection leaves the command disabled.
            VPGAMeshObject meshObject = Global.OpenContext.ObjectExec.GetSingleSelectedObject<VPGAMeshObject>();
            if (meshObject != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

// ********************
// Quad Warp Fixup Command
// ********************
        public static UiCommand QuadWrapFixupCommand
        {
            get
            {
                if (quadWarpFixupCommand == null)
                {
                    quadWarpFixupCommand = new UiCommand("QuadWrapFixupCommand", typeof(Ribbon), "Fix-up Quad Wrap", "avares://PowerSurfacingStudio/Resources/S_AutoQuadMesh_32.png", "avares://PowerSurfacingStudio/Resources/S_AutoQuadMesh_24.png",
                        "Fixup the output produced by Quad Wrap.  It will remove bridges and fill concave areas.");
                }
                return quadWarpFixupCommand;
            }
        }

        /// <summary>
        /// Hands the selected SubD objects to a fix-up command mode and pushes it onto the mode
        /// stack, where the interaction and the actual work happen. Its predicate has already
        /// ensured that every selected node is a SubD, in object selection mode.
        /// </summary>
        public static void QuadWarpFixup(object sender, ExecutedRoutedEventArgs e)
        {
            // The second constructor argument is passed as null here, as it is for every
            // conversion mode pushed in this class.
            QuadWrapFixupCmdMode cmdMode = new QuadWrapFixupCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedSubDObjects(), null);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();
        }

// ********************
// Quad Warp Hard Surface Command
// ********************
        public static UiCommand QuadWrapHardSurfaceCommand
        {
            get
            {
                if (quadWarpHardSurfaceCommand == null)
                {
                    quadWarpHardSurfaceCommand = new UiCommand("QuadWrapHardSurfaceCommand", typeof(Ribbon), "Wrap Hard Surface", "avares://PowerSurfacingStudio/Resources/S_AutoQuadMesh_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_AutoQuadMesh_24.png", "Create a SubD reapproximating a Hard Surface mesh by wrapping it with quadrilaterals: requires one or more selected SubD objects.]");
                }
                return quadWarpHardSurfaceCommand;
            }
        }

        public static void QuadWarpHardSurface(object sender, ExecutedRoutedEventArgs e)
        {
            // Builds the hard-surface quad wrap mode from all selected SubD objects. Pushing it
            // makes it the current mode, and the repaint shows its initial state.
            QuadWrapHardSurfaceCmdMode cmdMode = new QuadWrapHardSurfaceCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedSubDObjects(), null);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();
        }

// ********************
// Quad Warp Mesh Command
// ********************
        public static UiCommand QuadWrapMeshCommand
        {
            get
            {
                if (quadWarpMeshCommand == null)
                {
                    quadWarpMeshCommand = new UiCommand("QuadWrapMeshCommand", typeof(Ribbon), "Quad Wrap Mesh", "avares://PowerSurfacingStudio/Resources/S_AutoQuadMesh_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_AutoQuadMesh_24.png", "Create a SubD reapproximating a Mesh by wrapping it with quadrilaterals: requires one or more selected Mesh objects.]");
                }
                return quadWarpMeshCommand;
            }
        }



//*********************
// "Mesh To Subdiv..."
//********************
        public static UiCommand MeshToSubDCommand
        {
            get
            {
                if (meshToSubDCommand == null)
                {
                    meshToSubDCommand = new UiCommand("MeshToSubDCommand",
                        typeof(Ribbon), "Mesh To SubD", "avares://PowerSurfacingStudio/Resources/S_MeshToSubD_32.png", "avares://PowerSurfacingStudio/Resources/S_MeshToSubD_24.png",
                        "Create a SubD object from a Mesh object. [Object command: requires one or more selected Mesh objects.]");
                }
                return meshToSubDCommand;
            }
        }
//********
// Process the command to convert mesh to a SubD
//********

        public static void MeshToSubD(object sender, ExecutedRoutedEventArgs e)
        {
            // Gathers every selected mesh into the conversion mode. The bound predicate requires
            // all selected nodes to be meshes, so the list matches the whole selection.
            MeshToSubDCmdMode cmdMode = new MeshToSubDCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedMeshObjects(), null);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();
        }

        //*********************
        // "SubD to Mesh..."
        //********************
        public static void CanExecuteSubDToMesh(object sender, CanExecuteRoutedEventArgs e)
        {
            // Mirrors CanExecuteMeshToSubD for SubD objects: enabled only when a single selected
            // SubD object is found, and handled only in that case.
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            e.Handled = false;
            e.CanExecute = false;
            VPGASubDObject subdObject = Global.OpenContext.ObjectExec.GetSingleSelectedObject<VPGASubDObject>();
            if (subdObject != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
        public static UiCommand SubDToMeshCommand
        {
            get
            {
                if (subDToMeshCommand == null)
                {
                    subDToMeshCommand = new UiCommand("SubDToMeshCommand",
                        typeof(Ribbon), "SubD To Mesh", "avares://PowerSurfacingStudio/Resources/S_SubDToMesh_32.png", "avares://PowerSurfacingStudio/Resources/S_SubDToMesh_24.png",
                        "Create a NURBS Brep for CAD Systems from a SubD object. [Object command: requires selected SubD objects.]");
                }
                return subDToMeshCommand;
            }
        }

        public static void SubDToMesh(object sender, ExecutedRoutedEventArgs e)
        {
            // Pushes the conversion mode with all selected SubD objects and repaints so the mode's
            // preview or prompts appear right away.
            SubDToMeshCmdMode cmdMode = new SubDToMeshCmdMode(Global.OpenContext.ObjectExec.GetAllSelectedSubDObjects(), null);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();
        }

        // ******************
        // Attach And Sew
        // *****************

        public static UiCommand AttachAndSewCommand
        {
            get
            {
                if (attachAndSewCommand == null)
                {
                    attachAndSewCommand = new UiCommand("AttachAndSewCommand",
                        typeof(Ribbon), "Attach and Sew", "avares://PowerSurfacingStudio/Resources/S_SubDToMesh_32.png", "avares://PowerSurfacingStudio/Resources/S_SubDToMesh_24.png", "Create a new object by attaching and sewing multiple objects.  [Object command: requires two or more same type of objects selected.]");
                }
                return attachAndSewCommand;
            }
        }

        public static void AttachAndSew(object sender, ExecutedRoutedEventArgs e)
        {
            // With no selected SubD objects the handler returns before touching the selection, so
            // nothing changes.
            IwTArray<VPGASubDObject> subdArray = Global.OpenContext.ObjectExec.GetAllSelectedSubDObjects();
            if (subdArray == null)
            {
                return;
            }

            // The selection is cleared before the command runs. The SubD array is then copied into
            // a plain geometric-object array because that is the type AttachAndSewObjectsCmd
            // takes.
            Global.OpenContext.ObjectExec.ClearSelection();
            IwTArray<AbsGeometricObject> arrayObjs = new IwTArray<AbsGeometricObject>();

            foreach (VPGASubDObject geomObj in subdArray)
            {
                arrayObjs.Add(geomObj);
            }

            //Re-entrant call to update in from ObjectExec in the command MAY throw 
            // an exception.
            (GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = true;
            // The finally block turns object viewer updates back on even if the command throws.
            // The single RefreshObjectViewer call after it then shows the final scene at once.
            try
            {
                AttachAndSewObjectsCmd command = new AttachAndSewObjectsCmd(Global.OpenContext.GraphicObjContainer, arrayObjs);
                command.Send();
            }
            finally
            {
                (GlobalCore.UICallback.ObjectViewerWindow as ObjectViewer).UpdatingDisabled = false;
            }
            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
        }

        // ******************
        // Convert Sketch to SubD
        // ******************
        public static UiCommand SketchToSubDCommand
        {
            get
            {
                if (sketchToSubDCommand == null)
                {
                    sketchToSubDCommand = new UiCommand("SketchToSubDCommand",
                        typeof(Ribbon), "Sketch To SubD", "avares://PowerSurfacingStudio/Resources/Brep_To_Subd_32.png", "avares://PowerSurfacingStudio/Resources/Brep_To_Subd_24.png", "Convert a sketch to a SubD command");
                }
                return sketchToSubDCommand;
            }
        }

        public static void CanConvertSketchToSubD(object sender, CanExecuteRoutedEventArgs e)
        {
            // Starts out disabled and unhandled, and only a single selected sketch switches both
            // to true.
            e.Handled = false;
            e.CanExecute = false;
            VPGASketchObject sketch = Global.OpenContext.ObjectExec.GetSingleSelectedObject<VPGASketchObject>();
            if (sketch != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }


        public static void ConvertSketchToSubD(object sender, ExecutedRoutedEventArgs e)
        {
            // Conversion works on the single selected sketch. The numeric arguments to the
            // conversion are used exactly as given.
            VPGASketchObject sketch = Global.OpenContext.ObjectExec.GetSingleSelectedObject<VPGASketchObject>();

            // The selection is cleared before the new SubD is added, so the sketch does not stay
            // selected next to its replacement.
            Global.OpenContext.ObjectExec.ClearSelection();

            VPGASubDObject subD = sketch.ConvertAndAddSubdObject(20, 45, 10);

            // Hides the source sketch and puts the new SubD straight into edit mode, leaving the
            // user on the converted result.
            sketch.IsNodeVisible = false;
            subD.Edit();
        }

// ********************
// Copy Object Command
// ********************
        public static UiCommand CopyObjectsRibbonCmd
        {
            get
            {
                if (copyObjectRibbonCmd == null)
                {
                    // Label, images and tooltip come from CopyObjectCmd, so the ribbon entry
                    // matches that command's own metadata.
                    copyObjectRibbonCmd = new UiCommand("CopyObjectRibbonCmd", typeof(Ribbon), CopyObjectCmd.GetCommandName(),
                        CopyObjectCmd.GetURI24Resource().ToString(), CopyObjectCmd.GetURI32Resource().ToString(), CopyObjectCmd.GetToolTip());
                }
                return copyObjectRibbonCmd;
            }
        }

        public static void CopyObjects(object sender, ExecutedRoutedEventArgs e)
        {
            // Pops modes until only the bottom mode remains. The copy mode is then pushed directly
            // above it and not nested inside whatever tool was active. The same unwinding is done
            // by align, transform and fit.
            while (Global.CommandModeController.CommandStackCount > 1)
            {
                Global.CommandModeController.PopCommandMode(false, false);
            }

            // Every selected geometry object is copied, and the mode receives them as its input
            // set.
            IwTArray<AbsGeometricObject> geomObjectIwA = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            CopyObjectCmdMode cmdMode = new CopyObjectCmdMode(geomObjectIwA, null);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();
        }

// ********************
// Align Object Command
// ********************
        public static UiCommand AlignObjectsRibbonCmd
        {
            get
            {
                if (alignObjectRibbonCmd == null)
                {
                    alignObjectRibbonCmd = new UiCommand("AlignObjectsRibbonCmd",
                        typeof(Ribbon), AlignObjectsCmd.GetCommandName(), AlignObjectsCmd.GetURI32Resource().ToString(),
                        AlignObjectsCmd.GetURI24Resource().ToString(), AlignObjectsCmd.GetToolTip());
                }
                return alignObjectRibbonCmd;
            }
        }

        /// <summary>
        /// Uses the first selected object as the anchor and aligns the others to it. For example, a
        /// selection of A, B, C gives anchor A and aligned objects B and C. An empty selection
        /// gives an empty anchor list and nothing to align.
        /// </summary>
        public static void AlignObjects(object sender, ExecutedRoutedEventArgs e)
        {
            while (Global.CommandModeController.CommandStackCount > 1)
            {
                Global.CommandModeController.PopCommandMode(false, false);
            }

            IwTArray<AbsGeometricObject> geomObjectIwA = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();

            IwTArray<AbsGeometricObject> anchorObjectArray = new IwTArray<AbsGeometricObject>();
            // The Size check prevents indexing an empty array. RemoveAt takes the anchor out of
            // the list passed to AddAlignObjects, so the anchor is not aligned to itself.
            if (geomObjectIwA.Size > 0)
            {
                anchorObjectArray.Add(geomObjectIwA[0]);
                geomObjectIwA.RemoveAt(0);
            }

            AlignObjectsCmdMode cmdMode = new AlignObjectsCmdMode(anchorObjectArray, null);
            cmdMode.AddAlignObjects(geomObjectIwA);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();
        }

// ********************
// Move Scale Rotate Object Command
// ********************
        public static UiCommand TransformObjectsRibbonCmd
        {
            get
            {
                if (transformObjectRibbonCmd == null)
                {
                    transformObjectRibbonCmd = new UiCommand("TransformObjectsRibbonCmd",
                       typeof(Ribbon), MoveScaleRotateCmd.GetCommandName(), MoveScaleRotateCmd.GetURI32Resource().ToString(),
                       MoveScaleRotateCmd.GetURI24Resource().ToString(), MoveScaleRotateCmd.GetToolTip());
                }
                return transformObjectRibbonCmd;
            }
        }

        public static void TransformObjects(object sender, ExecutedRoutedEventArgs e)
        {
            while (Global.CommandModeController.CommandStackCount > 1)
            {
                Global.CommandModeController.PopCommandMode(false, false);
            }

            // Uses GetSelectedTransformObjects rather than the geometry selection used by copy,
            // align and fit, so the object executive decides which nodes the move, scale and
            // rotate applies to.
            IwTArray<AbsGeometricObject> geomObjectIwA = Global.OpenContext.ObjectExec.GetSelectedTransformObjects();

            TransformObjectsCmdMode cmdMode = new TransformObjectsCmdMode(geomObjectIwA, null);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();
        }

// ********************
// Fit Objects Command
// ********************
        public static UiCommand FitObjectsToRibbonCmd
        {
            get
            {
                if (fitObjectsToRibbonCmd == null)
                {
                    fitObjectsToRibbonCmd = new UiCommand("FitObjectsToRibbonCmd",
                        typeof(Ribbon), FitObjectsCmd.GetCommandName(), FitObjectsCmd.GetURI32Resource().ToString(),
                        FitObjectsCmd.GetURI24Resource().ToString(), FitObjectsCmd.GetToolTip());
                }
                return fitObjectsToRibbonCmd;
            }
        }

        /// <summary>
        /// Unwinds the mode stack to the bottom mode and pushes a fit mode for the selected
        /// geometry, the same pattern as copy and transform.
        /// </summary>
        public static void FitObjectsTo(object sender, ExecutedRoutedEventArgs e)
        {
            while (Global.CommandModeController.CommandStackCount > 1)
            {
                Global.CommandModeController.PopCommandMode(false, false);
            }

            IwTArray<AbsGeometricObject> geomObjectIwA = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();

            FitObjectsCmdMode cmdMode = new FitObjectsCmdMode(geomObjectIwA, null);
            Global.CommandModeController.PushCommandMode(cmdMode);
            Global.RepaintAllViews();
        }

        public static UiCommand FitToObjectsRibbonCmd
        {
            get
            {
                if (fitToObjectsRibbonCmd == null)
                {
                    fitToObjectsRibbonCmd = new UiCommand("FitToObjectsRibbonCmd",
                        typeof(Ribbon), "Fit To Objects", "avares://PowerSurfacingStudio/Resources/S_FitToObjects_32.png", "avares://PowerSurfacingStudio/Resources/S_FitToObjects_24.png", "Fit the build volume to surround the selected objects.  [Object Command: requires selected objects]");
                }
                return fitToObjectsRibbonCmd;
            }
        }

        /// <summary>
        /// Replaces the document's build volume with the bounding box of the current selection.
        /// </summary>
        public static void FitToObjects(object sender, ExecutedRoutedEventArgs e)
        {
            IwExtent3d boundingbox = new IwExtent3d();

            // The initial extent is overwritten by the out parameter; the executive fills in the
            // combined box of the selection.
            Global.OpenContext.ObjectExec.ComputeSelectionBox(out boundingbox);
            Global.OpenContext.BuildVolume = boundingbox;
            Global.RepaintAllViews();
        }

// ********************
// Un-hide All Objects Command
// ********************
        public static UiCommand UnhideAllObjectsRibbonCmd
        {
            get
            {
                if (unhideAllObjectsRibbonCmd == null)
                {
                    unhideAllObjectsRibbonCmd = new UiCommand("UnhideAllObjectsRibbonCmd",
                        typeof(Ribbon), "Un-hide", "avares://PowerSurfacingStudio/Resources/S_UnhideAll_32.png", "avares://PowerSurfacingStudio/Resources/S_UnhideAll_24.png", "Make all Hidden Objects Visible. [Object Command:]");
                }
                return unhideAllObjectsRibbonCmd;

            }
        }

        /// <summary>
        /// Makes every visibility owner in the scene visible except construction planes and their
        /// containers, which keep their current state. The final requery makes predicates such as
        /// CanExecuteHaveHiddenObjects run again, so the ribbon entry can disable itself.
        /// </summary>
        private static void unhideAllObjectsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            foreach( GraphNode node in GetAllObjectVisibilityNodes() )
            {
                if (!IsConstructionPlaneVisibilityNode(node))
                {
                    node.IsNodeVisible = true;
                }
            }

            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
            CommandManager.InvalidateRequerySuggested();
        }

// ********************
// UnHide Selected Objects Command
// ********************
        public static UiCommand UnhideSelectedObjectsRibbonCmd
        {
            get
            {
                if (unhideSelectedObjectsRibbonCmd == null)
                {
                    unhideSelectedObjectsRibbonCmd = new UiCommand("UnhideSelectedObjectsRibbonCmd",
                        typeof(Ribbon), "Unhide Selected Objects", "avares://PowerSurfacingStudio/Resources/S_UnhideAll_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_UnhideAll_24.png", "Make Selected Objects Visible [Object Command: requires selected objects]");
                }
                return unhideSelectedObjectsRibbonCmd;

            }
        }

        /// <summary>
        /// Shows only the visibility owners gathered from the selection, meaning the selected
        /// geometry, their parent commands and, for assemblies or part histories, their nested
        /// owners.
        /// </summary>
        private static void unhideSelectedObjectsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            foreach( GraphNode node in GetSelectedVisibilityOwners() )
            {
                node.IsNodeVisible = true;
            }

            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
            CommandManager.InvalidateRequerySuggested();
        }

// ********************
// Edit Object Command
// ********************
        private static void editSelectedObjectsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // An object viewer node passed as the parameter takes its own path: it is mapped to an
            // editable command and that command is edited. Otherwise the handler falls through to
            // the selected or hovered object.
            GraphNode objectViewerTarget = e.Parameter as GraphNode;
            if (objectViewerTarget != null)
            {
                if (Global.OpenContext == null)
                {
                    return;
                }

                // Null means the node cannot be edited (history, reference, disposed, non-editable
                // or cyclic boolean reference), and then nothing happens.
                GraphNode editTarget = GetObjectViewerEditTarget(objectViewerTarget);
                if (editTarget == null)
                {
                    return;
                }

                editTarget.Edit();
                Global.RepaintAllViews();
                return;
            }

            // Otherwise, a single selected or hovered node is used. The type checks below run in
            // order, and the first match decides what is edited.
            GraphNode selectedNode = Global.GetSingleEditingSelectedOrHoveredObject<GraphNode>();
            if (selectedNode != null)
            {
                GraphNode selectedObject = selectedNode;
                if (selectedObject != null)
                {
                    // For a Brep, a sub-object command picked or hovered inside it is edited
                    // first. If there is none and the Brep is produced by a top-level command,
                    // that command is edited. If neither applies, later checks may still match.
                    if (selectedObject is VPGABrepObject)
                    {
                        object cmd = (selectedObject as VPGABrepObject).GetSubObjectSelectedOrHoveredCommand();
                        if (cmd != null)
                        {
                            (cmd as GraphNode).Edit();
                            Global.RepaintAllViews();
                            return;
                        }
                        else
                        {
                            GraphNode parent = selectedObject.Parent;
                            if (parent is AbstractTopLevelCommand)
                            {
                                parent.Edit();
                                Global.RepaintAllViews();
                                return;
                            }
                        }
                    }

                    // A mesh under anything other than a plain mesh container is edited through
                    // its parent, because that parent produced it. A mesh directly in a
                    // MeshContainerCmd is edited itself. The exact type comparison means
                    // subclasses of the container count as "other".
                    if (selectedObject is VPGAMeshObject)
                    {
                        GraphNode parent = selectedObject.Parent;
                        if (parent.GetType() != typeof(MeshContainerCmd))
                        {
                            parent.Edit();
                        }
                        else
                        {
                            selectedObject.Edit();
                        }
                        Global.RepaintAllViews();
                        return;
                    }

                    // For a top-level command, its single geometric output is toggled into or out
                    // of the selection when the command is visible, and then the command is
                    // edited.
                    if (selectedObject is AbstractTopLevelCommand)
                    {
                        if (selectedObject.IsNodeVisible)
                        {
                            AbsGeometricObject? geom = selectedObject.GetSingleOutput<AbsGeometricObject>();
                            if (geom != null)
                            {
                                Global.OpenContext.ObjectExec.Select(geom, SelectAction.ToggleSelection);
                            }
                        }
                        selectedObject.Edit();
                        Global.RepaintAllViews();
                        return;
                    }

                    // A construction plane is edited only through an EditableConstructionPlaneCmd
                    // parent. Otherwise the handler returns without editing or repainting.
                    if (selectedObject is VPGAConstructionPlane)
                    {
                        GraphNode parent = selectedObject.Parent;
                        if (parent is EditableConstructionPlaneCmd)
                        {
                            parent.Edit();
                            Global.RepaintAllViews();
                            return;
                        }
                        return;
                    }

                    // A face group is edited through its container command. If it has no such
                    // parent, the later geometric-object check may still match.
                    if (selectedObject is VPGAMeshFaceGroupObject)
                    {
                        MeshFaceGroupContainerCmd parent = selectedObject.Parent as MeshFaceGroupContainerCmd;
                        if (parent != null)
                        {
                            parent.Edit();
                            Global.RepaintAllViews();
                            return;
                        }
                    }

                    // Any other geometric object edits itself. This check comes after the specific
                    // cases above so they take precedence when a node matches more than one.
                    if (selectedObject is AbsGeometricObject)
                    {
                        selectedObject.Edit();
                        Global.RepaintAllViews();
                        return;
                    }

                    // A non-geometric node under a top-level command toggles its own selection
                    // when visible and then edits that parent command.
                    GraphNode parentNode = selectedObject.Parent;
                    if (parentNode is AbstractTopLevelCommand)
                    {
                        if (selectedObject.IsNodeVisible)
                        {
                            Global.OpenContext.ObjectExec.Select(selectedObject, SelectAction.ToggleSelection);
                        }
                        parentNode.Edit();
                        Global.RepaintAllViews();
                        return;
                    }
                }
            }

            // Reached when nothing matched; the repaint still runs so any hover state is redrawn.
            Global.RepaintAllViews();
        }


        /// <summary>
        /// Maps an object viewer node to the top-level command that should be edited, or returns
        /// null. Rejected kinds are handled first, then output nodes are redirected to their
        /// producing container, then boolean references are followed. Only an undisposed command
        /// that reports CanBeEdited is returned. Both the edit handler and its predicate use this,
        /// so they agree on which nodes are editable.
        /// </summary>
        internal static GraphNode GetObjectViewerEditTarget(GraphNode? node)
        {
            // The exact type test rejects a plain BrepContainerCmd but lets subclasses through to
            // the checks below.
            if (node == null || node.IsDisposed ||
                node is PartHistoryContainer ||
                node is ReferenceContainerCmd ||
                node.GetType() == typeof(BrepContainerCmd))
            {
                // We don't have a good command handler for part history edits.
                // It depends entirely on the id path.
                //
                // For reference geometry things are similar, but there are additional issues
                // that need more checks than just the id depth in order to function correctly.
                return null;
            }

            // Construction plane containers can be edited only when they are the editable subtype.
            if (node is ConstructionPlaneContainerCmd && !(node is EditableConstructionPlaneCmd))
            {
                return null;
            }

            // We want to edit the source sketch for the sketch-object.
            // Note: This is the only place where we convert from output to source for the
            // puspose of the edit commands.
            if (node is VPGASketchObject)
            {
                // If the parent is not the expected container, the as-cast gives null and the
                // final check returns null.
                node = node.Parent as SketchContainerCmd;
            }

            if (node is VPGAImagePlaneObject)
            {
                node = node.Parent as ImagePlaneContainerCmd;
            }

            if (node is VolumeClipperGraphicObject)
            {
                node = node.Parent as CreateVolumeClipperCmd;
            }


            // For a Brep output, edit the Brep command or boolean reference that produced it.
            if (node is VPGABrepObject &&
                (node.Parent is AbstractTopLevelBrepCommand || node.Parent is BooleanCommandReferenceCmd))
            {
                node = node.Parent;
            }

            // Follow boolean references back to the command they refer to; a cycle yields no target.
            HashSet<GraphNode> visitedReferences = new HashSet<GraphNode>();
            // Each boolean reference is replaced by the command it refers to until a non-reference
            // is reached. HashSet.Add returns false on a repeat, so a loop is cut off. For
            // example, if A refers to B and B refers to A, the walk adds A, moves to B, adds B,
            // moves back to A, and the failed Add returns null.
            while (node is BooleanCommandReferenceCmd booleanReference)
            {
                if (booleanReference.IsDisposed || !visitedReferences.Add(booleanReference))
                {
                    return null;
                }

                node = booleanReference.InputCommand;
            }

            // Only an undisposed top-level command that reports CanBeEdited is returned; any other
            // node, including a null from an earlier as-cast, yields null.
            AbstractTopLevelCommand edittableCommand = node as AbstractTopLevelCommand;
            if (edittableCommand == null || edittableCommand.IsDisposed || !edittableCommand.CanBeEdited())
            {
                return null;
            }

            return edittableCommand;
        }

        public static UiCommand EditSelectedObjectRibbonCmd
        {
            get
            {
                if (editSelectedObjectRibbonCmd == null)
                {
                    editSelectedObjectRibbonCmd = new UiCommand("EditSelectedObjectRibbonCmd",
                        typeof(Ribbon), "Edit", "avares://PowerSurfacingStudio/Resources/S_EditSubD_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_EditSubD_24.png", "Edit the Currently Selected Object");
                }
                return editSelectedObjectRibbonCmd;

            }
        }

        public static void editSelectedObjectsRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // No document means nothing can be edited. Handled stays false, so the event keeps
            // routing.
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            // A node parameter comes from the object viewer, and its answer is final: the command
            // is enabled exactly when GetObjectViewerEditTarget finds a target.
            if (e.Parameter is GraphNode objectViewerTarget)
            {
                e.Handled = true;
                e.CanExecute = Global.OpenContext != null && GetObjectViewerEditTarget(objectViewerTarget) != null;
                return;
            }

            e.Handled = false;
            e.CanExecute = false;
            // Otherwise exactly one selected geometry object is needed. A plain VPGABrepObject
            // (exact type) is enabled only when a sub-object command inside it is picked or
            // hovered; any other single object, including Brep subclasses, is enabled. Two or more
            // selected objects leave the command disabled.
            IwTArray<AbsGeometricObject> selectedGeometryObjects = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            if (selectedGeometryObjects is not null && selectedGeometryObjects.Size == 1)
            {
                AbsGeometricObject geomObjectIwA = selectedGeometryObjects[0];
                if (geomObjectIwA is not null && typeof(VPGABrepObject) == geomObjectIwA.GetType())
                {
                    if ((geomObjectIwA as VPGABrepObject).GetSubObjectSelectedOrHoveredCommand() is not null)
                    {
                        e.Handled = true;
                        e.CanExecute = true;
                    }
                }
                else
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
            else if (selectedGeometryObjects == null || selectedGeometryObjects.Size == 0)
            {
                // if we get here, this is a re-entrant call and we are currently editing an object and
                // the mouse is over a new object.
                if (Global.ObjectUnderMouse != null && Global.ObjectUnderMouse != null)
                {
                    e.CanExecute = true;
                    e.Handled = true;
                }
            }
        }

// **********************************
// GetVolumeSelectedObjectRibbonCmd Command
// **********************************
        public static UiCommand GetVolumeSelectedObjectRibbonCmd
        {
            get
            {
                if (getVolumeSelectedObjectRibbonCmd == null)
                {
                    getVolumeSelectedObjectRibbonCmd = new UiCommand("GetVolumeSelectedObjectRibbonCmd",
                        typeof(Ribbon), "Get Physical Properties", "avares://PowerSurfacingStudio/Resources/S_EditSubD_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_EditSubD_24.png", "Get the Physical Properties (Area, Volume) of the Selected Object");
                }
                return getVolumeSelectedObjectRibbonCmd;

            }
        }

        /// <summary>
        /// Measures each selected geometry object by type and collects the text for one properties
        /// window. Breps are measured directly. SubD objects are first converted to a Brep using
        /// the object's own conversion quality and the subdivision levels that quality requires.
        /// Meshes are turned into a poly-Brep and report a barycenter rather than a mass. Types not
        /// listed add nothing to the text.
        /// </summary>
        private static void getVolumeSelectedObjectRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            IwTArray<AbsGeometricObject> ch = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            double iArea = 0;
            double iVolume = 0;
            IwVector3d result = new IwVector3d();
            IwTArray<IwVector3d> regpoints = new IwTArray<IwVector3d>();
            StringBuilder sbMass = new StringBuilder();
            IwUnits GetUnits = Global.OpenContext.ModelUnits;
            bool bPreciseComputation = false;
            double iMass = 0;

            double iSubDMass = 0;

            SubDConversionType aConversionType = SubDConversionType.StandardNurbs;
            IwSSExec.SubDQuality meshConversionQuality;
            int numSubdivLevelsRequired = 0;
            IwSubDToBrepTags outTags = default;
            IwBrep brep;
            IwVector3d meshMoments = new IwVector3d();

            foreach (AbsGeometricObject geomObject in ch)
            {
                // Real Brep objects match through the is test, which includes subclasses. Plain
                // Breps match only by exact type, and so do SubD and mesh objects, so subclasses
                // of those are skipped.
                if (geomObject is VPGARealBrepObject || geomObject.GetType() == typeof(VPGABrepObject))
                {
                    VPGABrepObject brepObject = geomObject as VPGABrepObject;
                    double brepTol = 0.010;
                    // Properties are computed about the centre of the object's world-space
                    // bounding box, with a tolerance of 0.010.
                    IwVector3d brepPosition = geomObject.WorldSpaceBoundingBox.Center();
                    IwMassPropertyBehavior brepMassBehavior = new IwMassPropertyBehavior(2, 0, 0, 0, MassPropertyBehaviorOptions.None, 0);
                    brepObject.Brep.ComputePreciseProperties(brepTol, brepPosition, brepMassBehavior, bPreciseComputation, out iArea, out iVolume, out iMass, out result, regpoints);
                    sbMass.AppendFormat("Mass = {0:0.000}\n\n", iMass);
                }
                else if (geomObject.GetType() == typeof(VPGASubDObject))
                {
                    VPGASubDObject subdObject = geomObject as VPGASubDObject;
                    meshConversionQuality = subdObject.SubDExec.SubDConversionQuality;

                    // The subdivision level count is computed from the current quality first,
                    // because the Brep conversion on the next line needs it as input.
                    subdObject.ComputeSubdivisionLevels(subdObject.SubDExec.SubDConversionQuality, out numSubdivLevelsRequired);
                    brep = subdObject.CreateBrepFromSubDWithProgress(aConversionType, meshConversionQuality, numSubdivLevelsRequired, false, out outTags);

                    double brepTol = 0.010;
                    IwVector3d brepPosition = geomObject.WorldSpaceBoundingBox.Center();
                    IwMassPropertyBehavior brepMassBehavior = new IwMassPropertyBehavior(1, 0, 0, 0, MassPropertyBehaviorOptions.None, 0);
                    brep.ComputePreciseProperties(brepTol, brepPosition, brepMassBehavior, bPreciseComputation, out iArea, out iVolume, out iSubDMass, out result, regpoints);

                    sbMass.AppendFormat("Mass = {0:0.000}\n\n", iSubDMass);
                }
                else if (geomObject.GetType() == typeof(VPGAMeshObject))
                {
                    IwPolyBrep polyBrep = (geomObject as VPGAMeshObject).Mesh.CreatePolyBrepFromMesh(false);
                    IwVector3d referencePointToMeasureAbout = geomObject.WorldSpaceBoundingBox.Center();
                    double precisionFactor = 0;

                    // A precision factor of zero is passed through unchanged to ComputeProperties;
                    // the call fills area, volume and the result vector used for the barycenter
                    // text.
                    polyBrep.ComputeProperties(referencePointToMeasureAbout, out iArea, out iVolume, out result, regpoints, precisionFactor);

                    sbMass.AppendFormat("Barycenter: \n X: {0:0.000}\n Y: {1:0.000} \n Z: {2:0.000}\n",
                        result.x, result.y, result.z);

                }
            }

            // The unit name comes from the model units and is used as "square" and "cubic" units,
            // so the numbers are shown in document units without conversion.
            sbMass.AppendFormat("\nSurface Area: {0:0.000} square {2}\n\nVolume: {1:0.000} cubic {2}",
                    iArea, iVolume, Global.UnitToString(GetUnits));

            // The window is shown without waiting, so the handler returns while the results stay
            // on screen.
            MassPropertiesTextBox messageBoxWindow = new MassPropertiesTextBox();
            messageBoxWindow.SetText(sbMass.ToString());
            messageBoxWindow.Show();
        }

        /// <summary>
        /// Enables the command when at least one geometry object is selected, and reports unhandled
        /// and disabled with no document or an empty selection.
        /// </summary>
        public static void getVolumeSelectedObjectRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            e.Handled = false;
            e.CanExecute = false;

            IwTArray<AbsGeometricObject> selectedGeometryObjects = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();

            if (selectedGeometryObjects.Size == 0)
            {
                return;
            }

            e.Handled = true;
            e.CanExecute = true;
        }

// ********************
// Delete Command
// ********************
        public static UiCommand DeleteSelectedObjectsRibbonCmd
        {
            get
            {
                if (deleteSelectedObjectsRibbonCmd == null)
                {
                    deleteSelectedObjectsRibbonCmd = new UiCommand("DeleteSelectedObjectsRibbonCmd",
                        typeof(Ribbon), DeleteObjectsCmd.GetCmdName(), DeleteObjectsCmd.GetURI32Resource().ToString(), DeleteObjectsCmd.GetURI24Resource().ToString(),
                        DeleteObjectsCmd.GetToolTip());
                }
                return deleteSelectedObjectsRibbonCmd;

            }
        }

        /// <summary>
        /// Returns the sketch container linked to a scene-level deletion request when valid.
        /// </summary>
        private static SketchContainerCmd? GetSceneSketchDeleteTarget(GraphNode? node)
        {
            // Only returns a target at scene level, which means a document is open, nothing is in
            // edit mode and the mode stack holds only its bottom mode. Disposed or null nodes are
            // rejected first.
            PlatformContext? context = Global.OpenContext;
            if (context?.ObjectExec == null ||
                node == null ||
                node.IsDisposed ||
                Global.CurrentEditingObject != null ||
                context.CMController.CommandStackCount > 1)
            {
                return null;
            }

            // Accepts either the sketch container itself or a sketch object whose parent is one.
            // Anything else ends up null.
            SketchContainerCmd? sketchContainer = node as SketchContainerCmd;
            if (!(node is SketchContainerCmd))
            {
                sketchContainer = (node as VPGASketchObject)?.Parent as SketchContainerCmd;
            }

            // The GUID lookup must give back this same instance, so a stale container that is no
            // longer in the context is not deleted.
            if (sketchContainer == null ||
                sketchContainer.IsDisposed ||
                context.GetChildByGuid(sketchContainer.UniqueGUID) != sketchContainer)
            {
                return null;
            }

            return sketchContainer;
        }

        /// <summary>
        /// A node parameter restricts delete to a scene-level sketch container. Without a parameter
        /// the usual "something selected in object mode" rule applies.
        /// </summary>
        private static void deleteSelectedObjectsRibbonCmd_CanExecute( object sender, CanExecuteRoutedEventArgs e)
        {
            GraphNode? node = e.Parameter as GraphNode;
            if (node != null)
            {
                e.Handled = true;
                e.CanExecute = GetSceneSketchDeleteTarget(node) != null;
                return;
            }

            CanExecuteHaveSelectedObjects(sender, e);
        }

        private static void deleteSelectedObjectsRibbonCmd_Execute( object sender, ExecutedRoutedEventArgs e)
        {
            // Without an open document and its object executive there is nothing to delete.
            if (Global.OpenContext?.ObjectExec == null)
            {
                return;
            }

            GraphNode? parameterNode = e.Parameter as GraphNode;
            SketchContainerCmd? sceneSketchDeleteTarget = parameterNode != null
                ? GetSceneSketchDeleteTarget(parameterNode)
                : null;
            // A node parameter that does not resolve to a sketch target cancels the delete instead
            // of falling back to the current selection.
            if (e.Parameter is GraphNode && sceneSketchDeleteTarget == null)
            {
                return;
            }

            //This is the match for the below test that only happens if the deleted objects
            //are not in a sub-part or modified by the CSG code meaning they do not have a
            //part history.
            // Deleting Assembly parts is done here:
            if (sceneSketchDeleteTarget == null &&
                Global.OpenContext.ObjectExec.GetSelectedNodes().Any(node => node is VPGAAssemblyObject))
            {
                UIAssemblyCommands.Start(AssemblyEditOperation.Delete);
                return;
            }

            IwTArray<AbsGeometricObject> geomObjectIwA = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            if (geomObjectIwA != null)
            {
                // Deletion works on the commands that produced the selected geometry, not on the
                // geometry nodes. Distinct removes duplicates, so two outputs of one command give
                // one prompt and one Dispose. The sketch target, when present, replaces the
                // selection entirely.
                AbstractTopLevelCommand[] commands = sceneSketchDeleteTarget != null
                    ? new[] { sceneSketchDeleteTarget }
                    :
                    geomObjectIwA
                        .Where(obj => obj != null && !obj.IsDisposed)
                        .Select(obj => obj.Parent)
                        .OfType<AbstractTopLevelCommand>()
                        .Where(cmd => !cmd.IsDisposed)
                        .Distinct()
                        .ToArray();
                HashSet<AbstractTopLevelCommand> brepCommands = new HashSet<AbstractTopLevelCommand>();
                // Null until the user ticks the apply-to-all option. After that it holds that
                // answer, and the remaining commands are handled without asking again.
                bool? applyYesNoToAllResult = null;

                // The selection is cleared before any Dispose, so it does not keep pointing at
                // nodes that are about to go away.
                Global.OpenContext.ObjectExec.ClearSelection();

                for (int i = 0; i < commands.Length; i++)
                {
                    AbstractTopLevelCommand command = commands[i];
                    if (command.IsDisposed)
                    {
                        continue;
                    }

                    // A single command gets a plain yes/no question. Several commands get a dialog
                    // that shows how many remain and can offer to apply the answer to all of them.
                    bool confirmDelete = false;
                    if (applyYesNoToAllResult.HasValue)
                    {
                        confirmDelete = applyYesNoToAllResult.Value;
                    }
                    else if (commands.Length > 1)
                    {
                        // Counts the current command and every later one that is still alive. For
                        // example, with commands A, B and C, asking about A shows "3 items". If
                        // deleting A also disposed C, asking about B shows "1 item" and leaves out
                        // the apply-to-all option.
                        int remaining = commands.Skip(i).Count(command => !command.IsDisposed);

                        (MessageBoxResult result, bool applyToAllSelected) = MessageBox.ShowWithApplyToAll(
                            $"Are you sure you want to delete \"{command.Name}\"?\n\n" +
                            $"{remaining} {(remaining == 1 ? "item" : "items")} remaining in this deletion.",
                            "Verify Delete",
                            remaining > 1 ? "Do this for all remaining items" : null);
                        // Any answer other than Yes or No ends the loop at once. Commands already
                        // deleted stay deleted, and the Brep updates and viewer refresh below
                        // still run.
                        if (result != MessageBoxResult.Yes && result != MessageBoxResult.No)
                        {
                            break;
                        }

                        confirmDelete = result == MessageBoxResult.Yes;
                        if (applyToAllSelected)
                        {
                            applyYesNoToAllResult = confirmDelete;
                        }
                    }
                    else
                    {
                        confirmDelete = GlobalCore.UICallback
                            .DisplayQuestionMessage("Are you sure you want to delete -" + command.Name, "Verify Delete");
                    }

                    // IsDisposed is checked again because earlier Dispose calls in this loop can
                    // already have disposed this command.
                    if (confirmDelete && !command.IsDisposed)
                    {
                        // Begin may return null, so Complete is null-conditional and runs only
                        // after Dispose returns. The using block disposes the recorder whether or
                        // not Dispose throws.
                        using (DiagnosticSessionRecorder.Mutation? deleteMutation =
                               DiagnosticObjectDeletion.Begin(command))
                        {
                            // Remember the next brep command
                            if (command is AbstractTopLevelBrepCommand brepCommand)
                            {
                                // The next Brep command in the part is captured while this command
                                // is still alive. The set holds each successor once even when
                                // several deleted commands share it, and it may hold null when
                                // there is no successor.
                                brepCommands.Add(brepCommand.FindNextBrepCommandInPart(command.OwningPart));
                            }

                            command.Dispose();
                            deleteMutation?.Complete();
                        }
                    }
                }

                // Update all the brep commands that we encountered
                foreach (AbstractTopLevelCommand brepCommand in brepCommands)
                {
                    // Successors that were null or were deleted later in the same loop are
                    // skipped. Each survivor recomputes the history below it once.
                    if (brepCommand != null && !brepCommand.IsDisposed)
                    {
                        brepCommand.UpdateBelowMeInCommandStack();
                    }
                }

                GlobalCore.UICallback.RefreshObjectViewer();
            }

            Global.RepaintAllViews();
        }

// ********************
// Toggle Transparency Command
// ********************
        public static UiCommand TransparencyToggleRibbonCmd
        {
            get
            {
                if (transparentToggleRibbonCmd == null)
                {
                    transparentToggleRibbonCmd = new UiCommand("TransparentToggleRibbonCmd",
                        typeof(Ribbon), "Toggle Transparency", "avares://PowerSurfacingStudio/Resources/SubD/A_FacesVisible_32.png", "avares://PowerSurfacingStudio/Resources/SubD/A_FacesVisible_24.png", "Toggle Transparency on Selected Objects");
                }
                return transparentToggleRibbonCmd;

            }
        }

        private static void TransparentToggleRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Toggles each selected object on its own: exactly 0 becomes 50 and any other value
            // becomes 0. For example, objects at 0 and 25 end at 50 and 0.
            foreach (AbsGeometricObject iwA in Global.OpenContext.ObjectExec.GetSelectedGeometryObjects())
            {
                if (iwA.Transparency == 0.0)
                {
                    iwA.Transparency = 50.0;
                }
                else
                {
                    iwA.Transparency = 0.0;
                }
            }
            Global.RepaintAllViews();
        }

// ********************
// Isolate Selection Toggle
// ********************
        public static UiCommand IsolateSelectionToggleCommand
        {
            get
            {
                if (isolateSelectionToggleCommand == null)
                {
                    isolateSelectionToggleCommand = new UiCommand("IsolateSelectionToggleCommand",
                        typeof(Ribbon), "Toggle Isolate Selection", "avares://PowerSurfacingStudio/Resources/SubD/S_IsolateSelection_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_IsolateSelection_24.png", "Isolate Selection hides unselected objects and zooms to the selected objects");
                }
                return isolateSelectionToggleCommand;

            }
        }
// **************************************
// Isolate selection implementation
// **************************************

        private static void IsolateSelectionToggleRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // A null list means isolation is off, so this call turns it on. The list records the
            // GUIDs of nodes hidden by isolation, so turning it off restores only those.
            if (Global.OpenContext.IsolatedHiddenObjects == null)
            {
                Global.OpenContext.IsolatedHiddenObjects = new IwTArray<System.Guid>();

                IwTArray<GraphNode> nodes = Global.OpenContext.GraphicObjContainer.GetAllObjects();
                IwTArray<GraphNode> selectedNodes = Global.OpenContext.ObjectExec.GetSelectedNodes();

                foreach (GraphNode node in nodes)
                {
                    if (!selectedNodes.Contains(node))
                    {
                        // Nodes that were already hidden are not recorded, so they stay hidden
                        // when isolation ends.
                        if (node.IsNodeVisible)
                        {
                            node.IsNodeVisible = false;
                            Global.OpenContext.IsolatedHiddenObjects.Add(node.UniqueGUID);
                        }
                    }
                }

                // The camera is saved before zooming so the exit branch can put the view back
                // exactly as it was.
                Global.OpenContext.IsolateSavedCamera = Global.ActiveViewport.SaveCameraToStream();
                Global.ActiveViewport.Zoom(true, false);
            }
            else
            {
                // On exit, only recorded nodes that still exist and are geometric objects are made
                // visible again. Nodes deleted in the meantime are skipped.
                foreach (System.Guid id in Global.OpenContext.IsolatedHiddenObjects)
                {
                    GraphNode? node = Global.OpenContext.GraphicObjContainer.GetChildByGuid(id);
                    if (node != null && node is AbsGeometricObject geomObject)
                    {
                        geomObject.IsNodeVisible = true;
                    }
                }
                // The list and the saved camera are disposed and set to null. Null is what marks
                // isolation as off for the next call and for the predicate.
                Global.OpenContext.IsolatedHiddenObjects.Dispose();
                Global.OpenContext.IsolatedHiddenObjects = null;
                Global.ActiveViewport.LoadCameraFromStream(Global.OpenContext.IsolateSavedCamera);
                Global.OpenContext.IsolateSavedCamera.Dispose();
                Global.OpenContext.IsolateSavedCamera = null;
            }

            Global.RepaintAllViews();
        }

        public static void CanExecuteIsolateSelectionToggle(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            e.Handled = false;
            e.CanExecute = false;
            ObjectSelectionCommandMode? selectionCmdMode = Global.CommandModeController.CurrentCommandMode as ObjectSelectionCommandMode;

            // While isolation is on, the command is always enabled so the user can leave it,
            // whatever is selected.
            if (Global.OpenContext.IsolatedHiddenObjects != null)
            {
                e.Handled = true;
            }
            else
            {
                // When not isolating in object selection mode, an empty selection disables the
                // command because there would be nothing to isolate. In other modes it stays
                // enabled.
                if (selectionCmdMode is ObjectSelectionCommandMode)
                {
                    IwTArray<GraphNode> selectedNodes = Global.OpenContext.ObjectExec.GetSelectedNodes();
                    if (selectedNodes == null || selectedNodes.Size == 0)
                    {
                        return;
                    }
                }
            }

            e.Handled = true;
            e.CanExecute = true;
        }

// ********************
// Voice Input Toggle
// ********************
        public static UiCommand VoiceInputToggleRibbonCmd
        {
            get
            {
                if (voiceInputToggleRibbonCmd == null)
                {
                    voiceInputToggleRibbonCmd = new UiCommand("VoiceInputToggleRibbonCmd",
                        typeof(Ribbon), "Toggle Voice", "avares://PowerSurfacingStudio/Resources/toggle_voice_32.png",
                        "avares://PowerSurfacingStudio/Resources/toggle_voice_24.png", "Toggle Voice Input Mode");
                }
                return voiceInputToggleRibbonCmd;

            }
        }

// ********************
// Hide Selected Objects
// ********************
        public static UiCommand HideSelectedObjectsRibbonCmd
        {
            get
            {
                if (hideSelectedObjectsRibbonCmd == null)
                {
                    hideSelectedObjectsRibbonCmd = new UiCommand("HideSelectedObjectsRibbonCmd",
                        typeof(Ribbon), "Hide Selected Objects", "avares://PowerSurfacingStudio/Resources/S_HideSelection_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_HideSelection_24.png", "Hide all Selected Objects");
                }
                return hideSelectedObjectsRibbonCmd;
            }
        }

        private static void hideSelectedObjectsRibbonCmd_Execute( object sender, ExecutedRoutedEventArgs e)
        {
            // Object-level hiding is refused while an object is in edit mode, and the predicate
            // disables the command for the same condition.
            if (Global.CurrentEditingObject != null)
            {
                return;
            }

            // Hides the selection's visibility owners and then clears the selection, so no hidden
            // object stays selected.
            ApplyObjectHiding(GetSelectedVisibilityOwners());
            Global.OpenContext?.ObjectExec?.ClearSelection();

            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
            CommandManager.InvalidateRequerySuggested();
        }




//***********************************
// Hide Unselected Objects
//***********************************
        public static UiCommand HideUnselectedObjectsRibbonCmd
        {
            get
            {
                if (hideUnselectedObjectsRibbonCmd == null)
                {
                    hideUnselectedObjectsRibbonCmd = new UiCommand("HideUnselectedObjectsCommand",
                        typeof(Ribbon), "Hide Unselected", "avares://PowerSurfacingStudio/Resources/S_HideUnSelected_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_HideUnSelected_24.png", "Hide all objects except those currently selected");
                }
                return hideUnselectedObjectsRibbonCmd;
            }
        }

        private static void hideUnselectedObjectsRibbonCmd_Execute( object sender, ExecutedRoutedEventArgs e)
        {
            if (Global.CurrentEditingObject != null)
            {
                return;
            }

            // An empty owner set returns before anything is hidden, so the scene is never left
            // with every object hidden.
            HashSet<GraphNode> selectedVisibilityOwners = GetSelectedVisibilityOwners();
            if (selectedVisibilityOwners.Count == 0)
            {
                return;
            }

            ApplyObjectIsolation(GetAllObjectVisibilityNodes(), selectedVisibilityOwners);

            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Hides the selected geometry and updates each selected command so it stays visible only
        /// while at least one of its geometric children remains visible. For example, selecting
        /// output G1 of command C gives owners {G1, C}. G1 and its sibling G2 are noted as visible,
        /// G1 is set to hidden, and because G2 is still visible, C stays visible. If both G1 and G2
        /// are selected, C is hidden too.
        /// </summary>
        private static void ApplyObjectHiding(HashSet<GraphNode> selected)
        {
            // This is a map of affected geometric objects to their desired visibility state.
            Dictionary<AbsGeometricObject, bool> result = new Dictionary<AbsGeometricObject, bool>();

            // First, make a note of the current visibility of all non-selected objects.
            AbstractTopLevelCommand[] selectedCommands = selected.OfType<AbstractTopLevelCommand>().ToArray();
            foreach (AbstractTopLevelCommand command in selectedCommands)
            {
                foreach (AbsGeometricObject child in command.GetChildren<AbsGeometricObject>())
                {
                    result[child] = child.IsNodeVisible;
                }
            }

            // Explicitly hide all selected objects.
            foreach (AbsGeometricObject geomObject in selected.OfType<AbsGeometricObject>())
            {
                result[geomObject] = false;
            }

            // Now set the visibility of the command to be visible if any one of its children is visible.
            foreach (AbstractTopLevelCommand command in selectedCommands)
            {
                // Compares each child's Parent with the command, so only the map entries for that
                // command's own children count.
                command.IsNodeVisible = result.Any(pair => pair.Key.Parent == command && pair.Value == true);
            }

            // Finally set the visibility of all geometric objects to their desired state.
            foreach (KeyValuePair<AbsGeometricObject, bool> pair in result)
            {
                pair.Key.IsNodeVisible = pair.Value;
            }
        }

        /// <summary>
        /// Shows only the selected owners and the ancestors needed to reach them, and hides every
        /// other owner in the scene. The early return on an empty selection keeps it from hiding
        /// everything.
        /// </summary>
        private static void ApplyObjectIsolation(HashSet<GraphNode> all, HashSet<GraphNode> selected)
        {
            if (selected.Count == 0)
            {
                return;
            }

            // Expand the selected objects to include the containers that need to remain visible
            // for this isolation command to work.
            HashSet<GraphNode> visibleNodes = new HashSet<GraphNode>(selected);
            // Every ancestor of a selected node that is itself a visibility owner is kept visible.
            // For example, geometry inside a part history container keeps that container visible,
            // while sibling commands in the same container are hidden.
            foreach (GraphNode node in selected)
            {
                GraphNode? parent = node.Parent;
                while (parent != null)
                {
                    if (all.Contains(parent))
                    {
                        visibleNodes.Add(parent);
                    }

                    parent = parent.Parent;
                }
            }

            // Hide all visibility owners that are not required to make the
            // isolated geometry visible.
            foreach (GraphNode node in all.Where(node => node is not AbsGeometricObject))
            {
                node.IsNodeVisible = visibleNodes.Contains(node);
            }

            // Explicitly set geometric objects last so command visibility is seeded
            // from the currently visible geometry children before any command-level
            // selection logic runs.
            foreach (AbsGeometricObject geomObject in all.OfType<AbsGeometricObject>())
            {
                geomObject.IsNodeVisible = visibleNodes.Contains(geomObject);
            }
        }


// ********************
// Clone Geometry
// ********************
        public static UiCommand CloneObjectsRibbonCmd
        {
            get
            {
                if (cloneObjectsRibbonCmd == null)
                {
                    cloneObjectsRibbonCmd = new UiCommand("CloneObjectsCommand",
                        typeof(Ribbon), "Clone Objects", "avares://PowerSurfacingStudio/Resources/clone_32.png",
                        "avares://PowerSurfacingStudio/Resources/clone_24.png", "Clone Selected Objects");
                }
                return cloneObjectsRibbonCmd;

            }
        }

        private static void cloneObjectsRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Each selected object gets a new reference object in the scene container that points
            // to it. Selection moves from each original to its clone, so afterwards only the
            // clones are selected.
            IwTArray<AbsGeometricObject> selectedObjects = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            IwTArray<AbsGeometricObject> newObjects = new IwTArray<AbsGeometricObject>();

            foreach (AbsGeometricObject geomObject in selectedObjects)
            {
                VPGAReferenceObject newObject = new VPGAReferenceObject(Global.OpenContext.GraphicObjContainer, geomObject);
                newObjects.Add(newObject);
                geomObject.SelectionOff();
                newObject.SelectionOn(SelectAction.AddToSelectionList);
            }
            Global.RepaintAllViews();
        }

// ********************
// Command Can Execute
// ********************
        public static void CanExecuteHaveAllSelectedMeshObjects(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            e.Handled = false;
            e.CanExecute = false;

            // These predicates all require the object selection mode to be the current mode, so
            // conversions cannot start while another tool is active.
            if (Global.CommandModeController.CurrentCommandMode as ObjectSelectionCommandMode == null)
            {
                return;
            }

            IwTArray<GraphNode> selectedNodeArray = Global.OpenContext.ObjectExec.GetSelectedNodes();
            if (selectedNodeArray == null || selectedNodeArray.Size == 0)
            {
                return;
            }

            // One node of another type disables the command. For example, a mesh selected together
            // with a SubD leaves it off.
            foreach (GraphNode node in selectedNodeArray)
            {
                if (!(node is VPGAMeshObject))
                {
                    return;
                }
            }

            e.Handled = true;
            e.CanExecute = true;
        }

        public static void CanExecuteHaveAllSelectedSubDObjectsTwoOrMore(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            e.Handled = false;
            e.CanExecute = false;

            if (Global.CommandModeController.CurrentCommandMode as ObjectSelectionCommandMode == null)
            {
                return;
            }

            IwTArray<GraphNode> selectedNodeArray = Global.OpenContext.ObjectExec.GetSelectedNodes();
            // Fewer than two nodes disables the command even if the single node is a SubD, because
            // there is nothing to attach it to.
            if (selectedNodeArray == null || selectedNodeArray.Size < 2)
            {
                return;
            }

            foreach (GraphNode node in selectedNodeArray)
            {
                if (!(node is VPGASubDObject))
                {
                    return;
                }
            }

            e.Handled = true;
            e.CanExecute = true;
        }

        public static void CanExecuteHaveAllSelectedSubDObjects(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            e.Handled = false;
            e.CanExecute = false;

            if (Global.CommandModeController.CurrentCommandMode as ObjectSelectionCommandMode == null)
            {
                return;
            }

            IwTArray<GraphNode> selectedNodeArray = Global.OpenContext.ObjectExec.GetSelectedNodes();
            if (selectedNodeArray == null || selectedNodeArray.Size == 0)
            {
                return;
            }

            foreach (GraphNode node in selectedNodeArray)
            {
                if (!(node is VPGASubDObject))
                {
                    return;
                }
            }

            e.Handled = true;
            e.CanExecute = true;
        }

        public static void CanExecuteHaveSelectedObjects(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            // Enabled in object selection mode when at least one node is selected. This shared
            // predicate drives copy, transform, fit, align, clone, transparency and delete.
            if (Global.CommandModeController.CurrentCommandMode as ObjectSelectionCommandMode != null)
            {
                if (Global.OpenContext.ObjectExec.GetSelectedNodes().Size > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                    return;
                }
            }
            else
            {
                return;
            }

            e.Handled = false;
            e.CanExecute = false;
        }

        public static void CanExecuteHaveOneSelectedObject(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            // Requires object selection mode and exactly one selected node; the node's type does
            // not matter.
            if (Global.CommandModeController.CurrentCommandMode as ObjectSelectionCommandMode != null &&
                        Global.OpenContext.ObjectExec.GetSelectedNodes().Size == 1)
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }

            e.Handled = false;
            e.CanExecute = false;
        }



        public static void CanExecuteHaveOneSelectedSubDWithFaces(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            // Beyond a single selected SubD, the control mesh must have at least one face, which
            // is tested by asking for its first face.
            if (Global.CommandModeController.CurrentCommandMode as ObjectSelectionCommandMode != null)
            {
                IwTArray<GraphNode> selectedObject = Global.OpenContext.ObjectExec.GetSelectedNodes();
                if (selectedObject.Size == 1)
                {
                    VPGASubDObject subD = selectedObject[0] as VPGASubDObject;
                    if (subD != null)
                    {
                        IwPolyFace firstFace = subD.SubDExec.ControlMesh.GetFirstPolyFace();
                        if (firstFace != null)
                        {
                            e.Handled = true;
                            e.CanExecute = true;
                            return;
                        }
                    }
                }
            }

            e.Handled = false;
            e.CanExecute = false;
        }

        /// <summary>
        /// Enabled when any owner other than a construction plane or its container is hidden, which
        /// matches exactly the nodes the unhide-all handler would change.
        /// </summary>
        private static void CanExecuteHaveHiddenObjects(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = GetAllObjectVisibilityNodes().Any(node => !IsConstructionPlaneVisibilityNode(node) && !node.IsNodeVisible);
        }

        /// <summary>
        /// Enabled when at least one selected visibility owner is hidden, so there is something for
        /// unhide selected to show.
        /// </summary>
        private static void CanExecuteHaveHiddenObjectsSelected(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = GetSelectedVisibilityOwners().Any(node => !node.IsNodeVisible);
        }

        /// <summary>
        /// Enabled outside edit mode when at least one selected owner is still visible, so hiding
        /// would change something.
        /// </summary>
        private static void CanExecuteHaveSelectedVisibilityOwners(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = Global.CurrentEditingObject == null &&
                GetSelectedVisibilityOwners().Any(node => node.IsNodeVisible);
        }

        private static void CanExecuteHaveObjectsToIsolate(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = Global.CurrentEditingObject == null && GetSelectedVisibilityOwners().Count > 0;
        }

        /// <summary>
        /// Collects the nodes whose visibility hide and unhide should change for the current
        /// selection, meaning each selected node's branch as gathered by
        /// AddVisibilityNodesForBranch. A null selection or no document gives an empty set.
        /// </summary>
        private static HashSet<GraphNode> GetSelectedVisibilityOwners()
        {
            HashSet<GraphNode> visibilityNodes = new HashSet<GraphNode>();
            IwTArray<GraphNode> selectedNodes = Global.OpenContext?.ObjectExec?.GetSelectedNodes();
            if (selectedNodes == null)
            {
                return visibilityNodes;
            }

            foreach (GraphNode node in selectedNodes)
            {
                HashSet<GraphNode> selectedVisibilityNodes = new HashSet<GraphNode>();
                AddVisibilityNodesForBranch(node, selectedVisibilityNodes);

                // For a selected assembly or part history, construction planes that are currently
                // hidden are dropped. Unhiding that branch therefore leaves them hidden.
                if (node is VPGAAssemblyObject || node is PartHistoryContainer)
                {
                    selectedVisibilityNodes.RemoveWhere(node => IsConstructionPlaneVisibilityNode(node) && !node.IsNodeVisible);
                }

                visibilityNodes.UnionWith(selectedVisibilityNodes);
            }

            return visibilityNodes;
        }

        /// <summary>
        /// Gathers the visibility owners of the whole scene by walking every object in the graphic
        /// container. No document gives an empty set.
        /// </summary>
        private static HashSet<GraphNode> GetAllObjectVisibilityNodes()
        {
            HashSet<GraphNode> visibilityNodes = new HashSet<GraphNode>();
            IwTArray<GraphNode>? children = Global.OpenContext?.GraphicObjContainer?.GetAllObjects();
            if (children == null)
            {
                return visibilityNodes;
            }

            foreach (GraphNode child in children)
            {
                AddVisibilityNodesForBranch(child, visibilityNodes);
            }

            return visibilityNodes;
        }

        /// <summary>
        /// Recursively collects owners under a node. Geometry adds itself and its parent command
        /// and stops, except for assembly objects, which also recurse into their children. Part
        /// history containers add themselves and recurse. Other nodes only recurse, so plain
        /// containers are never owners. Disposed nodes and their subtrees are skipped.
        /// </summary>
        private static void AddVisibilityNodesForBranch(GraphNode branch, HashSet<GraphNode> visibilityNodes)
        {
            if (branch == null || branch.IsDisposed)
            {
                return;
            }

            if (branch is AbsGeometricObject geometry)
            {
                AddGeometryVisibilityNodes(geometry, visibilityNodes);
                if (!(branch is VPGAAssemblyObject))
                {
                    return;
                }
            }

            if (branch is PartHistoryContainer)
            {
                visibilityNodes.Add(branch);
            }

            foreach (GraphNode child in branch.GetChildren())
            {
                AddVisibilityNodesForBranch(child, visibilityNodes);
            }
        }

        /// <summary>
        /// Adds the geometry and, when it is alive, the top-level command that produced it, so
        /// hiding or showing an output can also change its command.
        /// </summary>
        private static void AddGeometryVisibilityNodes(AbsGeometricObject geometry, HashSet<GraphNode> visibilityNodes)
        {
            if (geometry == null || geometry.IsDisposed)
            {
                return;
            }

            visibilityNodes.Add(geometry);

            AbstractTopLevelCommand? parentCommand = geometry.Parent as AbstractTopLevelCommand;
            if (parentCommand != null && !parentCommand.IsDisposed)
            {
                visibilityNodes.Add(parentCommand);
            }
        }

        /// <summary>
        /// Construction planes and their containers are treated separately, because unhide-all and
        /// the hidden-objects predicate leave them out.
        /// </summary>
        private static bool IsConstructionPlaneVisibilityNode(GraphNode? node)
        {
            return node is VPGAConstructionPlane || node is ConstructionPlaneContainerCmd;
        }


//**********************************
// **Edge Ring Selection** Command
//*********************************
        public static UiCommand EdgeRingSelectionRibbonCmd
        {
            get
            {
                if (edgeRingSelectionRibbonCmd == null)
                {
                    edgeRingSelectionRibbonCmd = new UiCommand("EdgeRingSelectionCommand",
                        typeof(Ribbon), "Edge Ring", "avares://PowerSurfacingStudio/Resources/SubD/A_EdgeRingSel_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/A_EdgeRingSel_24.png", "Switch to edge ring selection. [SubD command: ]");
                }
                return edgeRingSelectionRibbonCmd;

            }
        }

//**********************************
// **Edge Loop Selection** Command
//*********************************
        public static UiCommand EdgeLoopSelectionRibbonCmd
        {
            get
            {
                if (edgeLoopSelectionRibbonCmd == null)
                {
                    edgeLoopSelectionRibbonCmd = new UiCommand("EdgeLoopSelectionCommand",
                        typeof(Ribbon), "Edge Loop", "avares://PowerSurfacingStudio/Resources/SubD/A_EdgeLoopSel_32.png", "avares://PowerSurfacingStudio/Resources/SubD/A_EdgeLoopSel_24.png", "Switch to edge loop selection");
                }
                return edgeLoopSelectionRibbonCmd;

            }
        }

//**********************************
// **Face Ring Selection** Command
//*********************************
        public static UiCommand FaceRingSelectionRibbonCmd
        {
            get
            {
                if (faceRingSelectionRibbonCmd == null)
                {
                    faceRingSelectionRibbonCmd = new UiCommand("FaceRingSelectionCommand",
                        typeof(Ribbon), "Face Ring", "avares://PowerSurfacingStudio/Resources/SubD/A_FaceRingSel_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/A_FaceRingSel_24.png", "Switch to face ring selection. [SubD command: ]");
                }
                return faceRingSelectionRibbonCmd;

            }
        }

//**********************************
// **Object Selection** Command
//*********************************
        public static UiCommand ObjectSelectionRibbonCmd
        {
            get
            {
                if (objectSelectionRibbonCmd == null)
                {
                    objectSelectionRibbonCmd = new UiCommand("ObjectSelectionCommand",
                        typeof(Ribbon), "Select Objects", "avares://PowerSurfacingStudio/Resources/TopLevel/ObjectSelection_32.Dark.png", 
                        "avares://PowerSurfacingStudio/Resources/TopLevel/ObjectSelection_32.Dark.png", "Switch to object selection mode");
                }
                return objectSelectionRibbonCmd;

            }
        }

//**********************************
// **Any Selection** Command
//*********************************
        public static UiCommand AllSelectionRibbonCmd
        {
            get
            {
                if (allSelectionRibbonCmd == null)
                {
                    // The name string differs from the property name. The handlers identify this
                    // command by comparing it with AllSelectionRibbonCmd, not by its name.
                    allSelectionRibbonCmd = new UiCommand("GeomObjectSelectAnyCommand",typeof(Ribbon), "Select Any",
                        "avares://PowerSurfacingStudio/Resources/SubD/A_AnySel_32.Dark.png", "avares://PowerSurfacingStudio/Resources/SubD/A_AnySel_32.Dark.png",
                        "Turns on all selection types");
                }
                return allSelectionRibbonCmd;

            }
        }

 //****************************
 // Select All Geometry Objects
 //***************************
        public static UiCommand GeomObjSelectAllCommand
        {
            get
            {
                if (geomObjectSelectAllCommand == null)
                {
                    geomObjectSelectAllCommand = new UiCommand("GeomObjSelectAllCommand",
                        typeof(Ribbon), "Select All", "avares://PowerSurfacingStudio/Resources/SubD/A_SelectAll_32.png", "avares://PowerSurfacingStudio/Resources/SubD/A_SelectAll_24.png", "Select all instances of the current selection type");
                }
                return geomObjectSelectAllCommand;

            }
        }

//*************************************
// **Expand Selection** Command
//************************************

        public static UiCommand ExpandSelectionCommand
        {
            get
            {
                if( expandSelectionCommand == null )
                {
                    expandSelectionCommand = new UiCommand("ExpandSelectionCommand",
                        typeof( Ribbon ), "Expand Selection", "avares://PowerSurfacingStudio/Resources/SubD/A_ExpandSelection_32.png", "avares://PowerSurfacingStudio/Resources/SubD/A_ExpandSelection_32.png",
                        "Expand Selection" );
                }
                return expandSelectionCommand;
            }
        }

//*************************************
// Contract Selection Command
//*************************************
        public static UiCommand ShrinkSelectionCommand
        {
            get
            {
                if (shrinkSelectionCommand == null)
                {
                    shrinkSelectionCommand = new UiCommand("ShrinkSelectionCommand",
                        typeof(Ribbon), "Contract Selection", "avares://PowerSurfacingStudio/Resources/SubD/A_ShrinkSelection_32.png", "avares://PowerSurfacingStudio/Resources/SubD/A_ShrinkSelection_32.png",
                        "Contract Selection");
                }
                return shrinkSelectionCommand;
            }
        }

//**********************************
// **Select Invert* Command
//*********************************
        public static UiCommand GeomObjSelectInvertCommand
        {
            get
            {
                if (geomObjSelectInvertCommand == null)
                {
                    geomObjSelectInvertCommand = new UiCommand("GeomObjSelectInvertCommand",
                        typeof(Ribbon), "Invert Selection", "avares://PowerSurfacingStudio/Resources/SubD/A_InvertSel_32.png", "avares://PowerSurfacingStudio/Resources/SubD/A_InvertSel_32.png",
                        "Invert the current selection");
                }
                return geomObjSelectInvertCommand;

            }
        }

//******************************
// **SelectPartialLoop*  Command
//******************************
        public static UiCommand SelectPartialLoopCommand
        {
            get
            {
                if (selectPartialLoopCommand == null)
                {
                    // The tooltip states the selection this command expects; no binding for it is
                    // made in InitializeCommandBindings.
                    selectPartialLoopCommand = new UiCommand("SelectPartialLoopCommand",
                        typeof(Ribbon), "Select Partial Loop", "avares://PowerSurfacingStudio/Resources/SubD/S_PartialLoop_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_PartialLoop_32.png", 
                        "Given three edges or faces which lie on the same face/edge loop, select the part of the loop going from the first to the second and stopping at the third.  [SubD Command: requires either 3 selected edges on the same edge loop or 3 selected faces on the same face loop.]");
                }
                return selectPartialLoopCommand;

            }
        }
//*************************
// Commands Implementation
//*************************

        private static void selectionRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Closes any open context menu first, so it does not stay on screen after the
            // selection type changes.
            GlobalCore.UICallback.ClearContextMenu();
            VPGATopLevelSelectionCmdMode cmdMode = Global.GetTopLevelSelectionCmdMode();
            if (cmdMode != null)
            {
                // The current selection is kept only when switching within a family that shares
                // the active filter. Edge, edge loop and edge ring keep an edge selection, and
                // face, face ring, object and face cluster keep a face selection. For example,
                // with the edge filter active, choosing Edge Loop keeps the picked edges, while
                // choosing Faces clears them.
                bool clear = true;
                if (cmdMode.ActiveSelectionFilter == TopologyType.Edge)
                {
                    if (e.Command == EdgeSelectionRibbonCmd)
                    {
                        clear = false;
                    }

                    if (e.Command == EdgeLoopSelectionRibbonCmd)
                    {
                        clear = false;
                    }

                    if (e.Command == EdgeRingSelectionRibbonCmd)
                    {
                        clear = false;
                    }
                }

                if (cmdMode.ActiveSelectionFilter == TopologyType.Face)
                {
                    if (e.Command == FaceSelectionRibbonCmd)
                    {
                        clear = false;
                    }

                    if (e.Command == FaceRingSelectionRibbonCmd)
                    {
                        clear = false;
                    }

                    if (e.Command == ObjectSelectionRibbonCmd)
                    {
                        clear = false;
                    }

                    if (e.Command == FaceClusterSelectionRibbonCmd)
                    {
                        clear = false;
                    }
                }

                if (clear)
                {
                    cmdMode.ClearSelection();
                }
                // The gizmo is hidden on every switch, whether or not the selection was cleared.
                cmdMode.SetGizmoVisibility(false);

                // Options are reset to None first, so only the loop and ring branches below end
                // with a non-default option.
                cmdMode.ActiveFilterOptions = SubObjectOptions.None;
                if (e.Command == FaceSelectionRibbonCmd)
                {
                    cmdMode.ActiveSelectionFilter = TopologyType.Face;
                }
                else if (e.Command == EdgeSelectionRibbonCmd)
                {
                    cmdMode.ActiveSelectionFilter = TopologyType.Edge;
                }
                else if (e.Command == VertexSelectionRibbonCmd)
                {
                    cmdMode.ActiveSelectionFilter = TopologyType.Vertex;
                }
                else if (e.Command == AllSelectionRibbonCmd)
                {
                    cmdMode.ActiveSelectionFilter = TopologyType.Vertex;
                }
                else if (e.Command == EdgeLoopSelectionRibbonCmd)
                {
                    cmdMode.ActiveSelectionFilter = TopologyType.Edge;
                    cmdMode.ActiveFilterOptions = SubObjectOptions.SelectLoop;
                }
                else if (e.Command == EdgeRingSelectionRibbonCmd)
                {
                    cmdMode.ActiveSelectionFilter = TopologyType.Edge;
                    cmdMode.ActiveFilterOptions = SubObjectOptions.SelectRing;
                }
                else if (e.Command == FaceRingSelectionRibbonCmd)
                {
                    cmdMode.ActiveSelectionFilter = TopologyType.Face;
                    cmdMode.ActiveFilterOptions = SubObjectOptions.SelectRing;
                }
                else if (e.Command == ObjectSelectionRibbonCmd)
                {
                    cmdMode.ActiveSelectionFilter = TopologyType.Object;
                }

                // Requerying makes selectionRibbonCmd_CanExecute run again, so the checked states
                // of the ribbon toggles follow the new filter.
                GlobalCore.UICallback.RepaintMainWindow();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private static void selectionRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            VPGATopLevelSelectionCmdMode cmdMode = Global.GetTopLevelSelectionCmdMode();
            if (cmdMode != null)
            {
                // For ribbon items that can show a checked state, the item is checked when the
                // mode's active filter matches its command. Commands without a branch here are
                // only enabled.
                ICheckableCommandParameter ribbonItem = e.Source as ICheckableCommandParameter;
                e.Handled = true;
                e.CanExecute = true;
                if (ribbonItem != null)
                {
                    CheckableCommandState.SetHandled(ribbonItem);
                    if (e.Command == FaceSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(ribbonItem, cmdMode.ActiveSelectionFilter == TopologyType.Face);
                    }
                    else if (e.Command == EdgeSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(ribbonItem, cmdMode.ActiveSelectionFilter == TopologyType.Edge);
                    }
                    else if (e.Command == VertexSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(ribbonItem, cmdMode.ActiveSelectionFilter == TopologyType.Vertex);
                    }
                    else if (e.Command == AllSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(ribbonItem, (int)cmdMode.ActiveSelectionFilter == 9999);
                    }
                    else if (e.Command == ObjectSelectionRibbonCmd)
                    {
                        CheckableCommandState.SetIsChecked(ribbonItem, cmdMode.ActiveSelectionFilter == TopologyType.Object);
                    }
                }
                return;
            }

            e.Handled = false;
            e.CanExecute = false;
        }

        // Select All is available for both object selections and
        // Top Level SubD Sub-Object Selections...
        public static void SelectAll(object sender, ExecutedRoutedEventArgs e)
        {
            // Repainting is suspended while selections change, so several objects updating one
            // after another do not each trigger a redraw. The finally block restores it, and a
            // single repaint follows.
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                GlobalCore.UICallback.ClearContextMenu();
                // In edit mode, select-all goes to the edited object's executive. Otherwise a
                // vertex or edge filter selects all in the scene, an existing sub-object selection
                // selects all within each object, and anything else selects all objects.
                if (GeomObject != null)
                {
                    TopoSelectAllCmd command = new TopoSelectAllCmd(AbsExecutive);
                    command.Send();
                    GeomObject.Invalidate(ValidationTypes.None);
                }
                else
                {
                    TopologyType selectionType =
                        Global.OpenContext.ObjectExec.ActiveSelectionFilter;

                    if (selectionType == TopologyType.Vertex || selectionType == TopologyType.Edge)
                    {
                        Global.OpenContext.ObjectExec.SelectAll();
                    }
                    else if (HasTopLevelSubObjectSelection)
                    {
                        SelectAllTopLevelSubObjects();
                    }
                    else
                    {
                        Global.OpenContext.ObjectExec.SelectAll();
                    }
                }
                VPGATopLevelSelectionCmdMode selectModeArray = Global.GetTopLevelSelectionCmdMode();
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
            }

            Global.RepaintAllViews();
        }

        private static void selectInvert_CanExecute( object sender, CanExecuteRoutedEventArgs e)
        {
            // Always enabled; SelectInvert itself chooses between the edited object, per-object
            // sub-object selections and the scene selection.
            e.Handled = true;
            e.CanExecute = true;
        }

        private static void hasSelectedObjects_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            // In edit mode the edited object's executive decides, and Handled follows CanExecute
            // so a negative answer keeps routing. Outside edit mode the command is enabled only
            // when a top-level sub-object selection exists.
            if (GeomObject != null)
            {
                e.CanExecute = GeomObject.AbsExecutive.HasAnySelection;
                e.Handled = e.CanExecute;
                return;
            }
            if (HasTopLevelSubObjectSelection)
            {
                e.CanExecute = true;
                e.Handled = true;
            }
        }

        private static void AlwaysCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Inverts in edit mode through the edited object's executive, otherwise within each object
        /// that has a sub-object selection, and otherwise across the scene's objects.
        /// </summary>
        public static void SelectInvert(object sender, ExecutedRoutedEventArgs e)
        {
            GlobalCore.UICallback.ClearContextMenu();
            if (GeomObject != null)
            {
                TopoSelectInvertCmd command = new TopoSelectInvertCmd(AbsExecutive);
                command.Send();
                GeomObject.Invalidate(ValidationTypes.None);
            }
            else if (HasTopLevelSubObjectSelection)
            {
                InvertTopLevelSubObjects();
            }
            else
            {
                Global.OpenContext.ObjectExec.InvertSelection();
            }

            // When a sub-object selection mode is active, its gizmo is moved to the inverted
            // selection so it does not stay at the old one.
            VPGASubObjectSelectionCmdMode cmdMode = Global.GetSelectionCmdMode();
            if (cmdMode != null)
            {
                cmdMode.SnapGizmoPlacementToSelection(false, false);
            }

            Global.RepaintAllViews();
        }

// ******************************
// Hide Sub-Objects
// ******************************
        public static UiCommand GeomObjHideFacesCommand
        {
            get
            {
                if (subDHideFacesCommand == null)
                {
                    subDHideFacesCommand = new UiCommand("SubDHideFacesCommand",
                        typeof(Ribbon), "Hide", "avares://PowerSurfacingStudio/Resources/S_HideSelection_32.png", "avares://PowerSurfacingStudio/Resources/S_HideSelection_32.png", "Hide the current selection");
                }
                return subDHideFacesCommand;
            }
        }

        public static void SubDHideFaces(object sender, ExecutedRoutedEventArgs e)
        {
            
            // Each branch runs only when the object in edit mode has that type, so one ribbon
            // entry hides selected SubD topology or selected Brep faces.
            if (SubdExecutive != null)
            {
                TopoHideFacesCmd command = new TopoHideFacesCmd(SubdExecutive);
                command.Send();
                SubdObject.Invalidate(ValidationTypes.None | ValidationTypes.None);
            }

            if (BrepExecutive != null)
            {
                TopoHideFacesCmd commandBrep = new TopoHideFacesCmd(BrepExecutive);
                commandBrep.Send();
                BrepObject.Invalidate(ValidationTypes.None | ValidationTypes.None);
            }

            Global.RepaintAllViews();
        }

        public static void CanExecuteSelectedSubDEdgeOrFaceOrVertexOrBrepFaceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            // A SubD counts with any selection. A Brep counts only when its current selection is a
            // face selection with at least one face, so edge or vertex selections in a Brep leave
            // the command disabled.
            if (SubdExecutive != null)
            {
                if (SubdExecutive.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }

            if (BrepExecutive != null)
            {
                FaceSelection selection = BrepExecutive.CurrentSelection as FaceSelection;
                if (selection != null)
                {
                    if (selection.GetSelectionCount() > 0)
                    {
                        e.Handled = true;
                        e.CanExecute = true;
                    }
                }
            }
        }

        public static void CanExecuteSelectedSubDEdgeOrFaceOrVertexCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            // Limited to a SubD in edit mode with something selected, because unhide-selected
            // sends only a SubD topology command.
            if (SubdExecutive != null && SubdExecutive.GetSelectionCount() > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

// ******************************
// Unhide Sub-Objects
// ******************************
        public static UiCommand SubDUnHideSelectedFacesCommand
        {
            get
            {
                if (subDUnHideSelectedFacesCommand == null)
                {
                    subDUnHideSelectedFacesCommand = new UiCommand("SubDUnHideSelectedFacesCommand",
                        typeof(Ribbon), "Un-hide Selected", "avares://PowerSurfacingStudio/Resources/S_HideSelection_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_HideSelection_32.png", "Unhide all");
                }
                return subDUnHideSelectedFacesCommand;
            }
        }

        public static UiCommand GeomObjUnHideAllFacesCommand
        {
            get
            {
                if (subDUnHideAllFacesCommand == null)
                {
                    subDUnHideAllFacesCommand = new UiCommand("SubDUnHideAllFacesCommand",
                        typeof(Ribbon), "Un-hide", "avares://PowerSurfacingStudio/Resources/S_UnhideAll_32.png", "avares://PowerSurfacingStudio/Resources/S_UnhideAll_32.png", "Unhide all");
                }
                return subDUnHideAllFacesCommand;
            }
        }

        public static void SubDUnHideSelectedFaces(object sender, ExecutedRoutedEventArgs e)
        {
            // Returns when no SubD is in edit mode, so SubdExecutive is non-null for the command
            // below.
            if (SubdObject == null)
            {
                return;
            }

            TopoUnHideFacesCmd command = new TopoUnHideFacesCmd(SubdExecutive);
            command.Send();
            SubdObject.Invalidate(ValidationTypes.None | ValidationTypes.None | ValidationTypes.All);

            Global.RepaintAllViews();
        }

        public static void SubDUnHideAllFaces(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
            {
                return;
            }

            // If open edges or self-intersections are isolated, that isolation is undone first.
            // Every face of the reference mesh is shown again, with indices 0 to face count minus
            // 1 (four faces give 0, 1, 2, 3). Then both flags are cleared and the visible faces
            // are un-isolated.
            if (SubdObject.SubDExec.IsolatedSelfIntersections || SubdObject.SubDExec.IsolatedOpenEdges)
            {
                if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
                {
                    VPGAMeshObject mesh = SubdObject.ReferenceGeometry as VPGAMeshObject;
                    IwMesh iMesh = mesh.Mesh;
                    IwTArray<int> faces = new IwTArray<int>();
                    for (int i = 0; i < iMesh.NumberOfFaces; i++)
                    {
                        faces.Add(i);
                    }
                    mesh.ShowFaces(faces);
                    mesh.Invalidate(ValidationTypes.None | ValidationTypes.None | ValidationTypes.All);
                }

                SubdObject.SubDExec.IsolatedOpenEdges = false;
                SubdObject.SubDExec.IsolatedSelfIntersections = false;

                SubdObject.SubDExec.UnisolateVisibleFaces();

                // Both flags are already cleared, so this recursive call takes the ordinary path
                // below once and sends the unhide-all command.
                SubDUnHideAllFaces(sender, e);
                // To regenerate the markings
                SubdObject.Invalidate(ValidationTypes.Geometry);

                Global.RepaintAllViews();
                return;

            }

            // The normal path sends the unhide-all command through the SubD executive and then
            // invalidates geometry as well, so the display is rebuilt from the restored faces.
            TopoUnHideAllFacesCmd command = new TopoUnHideAllFacesCmd(SubdExecutive);
            command.Send();
            SubdObject.Invalidate(ValidationTypes.None | ValidationTypes.None | ValidationTypes.All);
            SubdObject.Invalidate(ValidationTypes.Geometry);

            Global.RepaintAllViews();
        }

// ******************************
// Expand/Contract
// ******************************
        public static void ExpandSelectionCmd(object sender, ExecutedRoutedEventArgs e)
        {
            // In edit mode the growing is delegated to the active sub-object selection mode. If
            // that mode is missing, the handler returns without repainting. Outside edit mode it
            // grows each object's sub-object selection, and with neither it does nothing.
            if (GeomObject != null)
            {
                VPGASubObjectSelectionCmdMode cmdMode = Global.GetSelectionCmdMode();
                if (cmdMode == null)
                {
                    return;
                }
                cmdMode.ExpandSelection();
                GeomObject.Invalidate(ValidationTypes.None);
            }
            else if (HasTopLevelSubObjectSelection)
            {
                ExpandTopLevelSubObjects();
            }
            else {
                return;
            }
            Global.RepaintAllViews();
        }

        public static void ContractSelectionCmd(object sender, ExecutedRoutedEventArgs e)
        {
            // Same three-way choice as expand, using the mode's shrink in edit mode and the
            // per-object contract helper otherwise.
            if (GeomObject != null)
            {
                VPGASubObjectSelectionCmdMode cmdMode = Global.GetSelectionCmdMode();
                if (cmdMode == null)
                {
                    return;
                }
                cmdMode.ShrinkSelection();
                GeomObject.Invalidate(ValidationTypes.None);
            }
            else if (HasTopLevelSubObjectSelection)
            {
                ContractTopLevelSubObjects();
            }
            else
            {
                return;
            }

            Global.RepaintAllViews();
        }

// ******************************
// Orient by selected geometry
// ******************************
        public static UiCommand GeomOrientRibbonCmd
        {
            get
            {
                if (geomOrientRibbonCmd == null)
                {
                    geomOrientRibbonCmd = new UiCommand("GeometryOrientation",
                        typeof(Ribbon), "Geometric Triad", "avares://PowerSurfacingStudio/Resources/SubD/A_GeomGizmo_32.png", "avares://PowerSurfacingStudio/Resources/SubD/A_GeomGizmo_32.png", "Orient the coordinate system to the selected geometry");
                }
                return geomOrientRibbonCmd;
            }
        }

// ******************************
// Toggle Sketch Visibility
// ******************************
        public static UiCommand ToggleSketchVisibilityRibbonCmd
        {
            get
            {
                if (toggleSketchVisibilityRibbonCmd == null)
                {
                    toggleSketchVisibilityRibbonCmd = new UiCommand("ToggleSketchVisibilityRibbonCmd",
                        typeof(Ribbon), "Toggle Sketches", "avares://PowerSurfacingStudio/Resources/Sketch/SketchCenter_24.png", "avares://PowerSurfacingStudio/Resources/Sketch/SketchCenter_32.png", "Toggle bool of All Sketches in Active Part");
                }
                return toggleSketchVisibilityRibbonCmd;
            }
        }

        private static void toggleSketchVisibiity_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Only sketch containers above the rollback marker in the active part are affected.
            // All of them are set to the same state taken from the flag, not from their own
            // visibility. For example, with one sketch visible and one hidden, the first toggle
            // shows both and the next hides both.
            IwTArray<AbstractTopLevelCommand> commands = Global.OpenContext.ActivePart.GetOrderedCommandsAboveRollback();
            foreach (AbstractTopLevelCommand iwA in commands)
            {
                if (iwA is SketchContainerCmd sk)
                {
                    if (!sketchesWereVisible)
                    {
                        sk.IsNodeVisible = true;
                    }
                    else
                    {
                        sk.IsNodeVisible = false;
                    }
                }
            }
            // The flag flips even when the part has no sketches, so the next call still
            // alternates.
            sketchesWereVisible = !sketchesWereVisible;
            GlobalCore.UICallback.RefreshObjectViewer();
        }
        // ********************
        // Move Rollback To End
        // ********************
        public static UiCommand MoveRollbackToEndCmd
        {
            get
            {
                if (moveRollbackToEndCmd == null)
                {
                    moveRollbackToEndCmd = new UiCommand("MoveRollbackToEndCmd",
                        typeof(Ribbon), "Move Rollback to End", "avares://PowerSurfacingStudio/Resources/S_StackDown_24.png", "avares://PowerSurfacingStudio/Resources/S_StackDown_32.png",
                        "Move the rollback marker to the end of the active part history");
                }
                return moveRollbackToEndCmd;
            }
        }

        private static void moveRollbackToEnd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // The null-conditional chain turns the command into a no-op without a document or
            // active part.
            Global.OpenContext?.ActivePart?.MoveRollbackToEnd();
        }

        private static void moveRollbackToEnd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            // Comparing with true turns a null result (no document or part) into disabled.
            e.CanExecute = Global.OpenContext?.ActivePart?.CanMoveRollbackToEnd() == true;
        }
// ******************************
// Toggle Object Geometry Visibility
// ******************************
        public static UiCommand ToggleObjectViewerShowGeometryCmd
        {
            get
            {
                if (toggleObjectViewerShowGeometryCmd == null)
                {
                    toggleObjectViewerShowGeometryCmd = new UiCommand("ToggleObjectViewerShowGeometryCmd",
                        typeof(Ribbon), "Show/Hide Geometry", "avares://PowerSurfacingStudio/Resources/Toggle_Geometry_Nodes_32.Dark.png", "avares://PowerSurfacingStudio/Resources/Toggle_Geometry_Nodes_32.Dark.png",
                        "Toggle Scene Display of Geometry Nodes");
                }
                return toggleObjectViewerShowGeometryCmd;
            }
        }


        private static void toggleObjectViewerShowGeometry_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // Flips whether the object viewer lists geometry nodes; the refresh then rebuilds its
            // tree with the new setting.
            if (GlobalCore.UICallback.ObjectViewerWindow is ObjectViewer objectViewer)
            {
                objectViewer.ShowGeomObjects = !objectViewer.ShowGeomObjects;
            }
            GlobalCore.UICallback.RefreshObjectViewer();
        }
// ******************************
// Orient Gizmos
// ******************************
        public static UiCommand ScreenOrientRibbonCmd
        {
            get
            {
                if (screenOrientRibbonCmd == null)
                {
                    screenOrientRibbonCmd = new UiCommand("ScreenOrientation",
                        typeof(Ribbon), "Screen Triad", "avares://PowerSurfacingStudio/Resources/SubD/A_ScreenGizmo_32.png", "avares://PowerSurfacingStudio/Resources/SubD/A_ScreenGizmo_32.png", "Orient the coordinate system to the screen");
                }
                return screenOrientRibbonCmd;
            }
        }

        public static UiCommand LockOrientRibbonCmd
        {
            get
            {
                if (lockOrientRibbonCmd == null)
                {
                    lockOrientRibbonCmd = new UiCommand("LockOrientation",
                        typeof(Ribbon), "Lock Triad", "avares://PowerSurfacingStudio/Resources/SubD/A_LockGizmo_32.png", "avares://PowerSurfacingStudio/Resources/SubD/A_LockGizmo_32.png", "Lock the coordinate system orientation");
                }
                return lockOrientRibbonCmd;
            }
        }

        public static UiCommand WorldOrientRibbonCmd
        {
            get
            {
                if (worldOrientRibbonCmd == null)
                {
                    worldOrientRibbonCmd = new UiCommand("WorldOrientation",
                        typeof(Ribbon), "World Triad", "avares://PowerSurfacingStudio/Resources/SubD/A_WorldGizmo_32.png", "avares://PowerSurfacingStudio/Resources/SubD/A_WorldGizmo_32.png", "Orient the coordinate system to the world");
                }
                return worldOrientRibbonCmd;
            }
        }


        private static void geomOrientRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            CanExecuteGizmoOrientCmd(e, GizmoOrientation.ToGeometry);
        }

        private static void geomOrientRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OrientGizmos(GizmoOrientation.ToGeometry);
        }

        private static void screenOrientRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            CanExecuteGizmoOrientCmd(e, GizmoOrientation.Screen);
        }


        private static void screenOrientRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OrientGizmos(GizmoOrientation.Screen);
        }

        private static void lockOrientRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            CanExecuteGizmoOrientCmd(e, GizmoOrientation.Locked);
        }


        private static void lockOrientRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OrientGizmos(GizmoOrientation.Locked);
        }

        private static void worldOrientRibbonCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            CanExecuteGizmoOrientCmd(e, GizmoOrientation.World);
        }

        private static void worldOrientRibbonCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            OrientGizmos(GizmoOrientation.World);
        }

        /// <summary>
        /// Always enabled with an open document. The ribbon item is checked when its orientation
        /// matches the sub-object selection mode's orientation, or the object executive's
        /// orientation when no such mode exists.
        /// </summary>
        private static void CanExecuteGizmoOrientCmd(CanExecuteRoutedEventArgs e, GizmoOrientation orientation)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

            VPGASubObjectSelectionCmdMode? cmdMode = Global.GetSelectionCmdMode();
            ObjectExecutive objectExec = Global.OpenContext.ObjectExec;

            // The selection mode wins when present, which matches OrientGizmos writing to both
            // places.
            GizmoOrientation forcedOrientation = cmdMode?.Orientation ?? objectExec.Orientation;

            ICheckableCommandParameter ribbonItem = e.Source as ICheckableCommandParameter;
            CheckableCommandState.SetHandled(ribbonItem);
            CheckableCommandState.SetIsChecked(ribbonItem, forcedOrientation == orientation);
            e.Handled = true;
            e.CanExecute = true;
        }

        private static void OrientGizmos(GizmoOrientation orientation)
        {
            // The orientation is written to the object executive and, when present, to the
            // sub-object selection mode, so both gizmo owners and the checked ribbon item agree.
            Global.OpenContext.ObjectExec.Orientation = orientation;
            VPGASubObjectSelectionCmdMode cmdMode = Global.GetSelectionCmdMode();
            if (cmdMode != null)
            {
                cmdMode.Orientation = orientation;
            }
            Global.RepaintAllViews();
        }
// ******************************
// Toggle Switches Command
// ******************************
        public static UiCommand FaceSelectionRibbonCmd
        {
            get
            {
                if (faceSelectionRibbonCmd == null)
                {
                    // The face, edge and vertex commands below are the base filters that
                    // selectionRibbonCmd_Execute sets without extra options.
                    faceSelectionRibbonCmd = new UiCommand("FaceSelectionCommand",
                        typeof(Ribbon), "Faces", "avares://PowerSurfacingStudio/Resources/SubD/A_FaceSel_32.png", 
                        "avares://PowerSurfacingStudio/Resources/SubD/A_FaceSel_24.png", "Switch to face selection");
                }
                return faceSelectionRibbonCmd;
            }
        }

        public static UiCommand FaceClusterSelectionRibbonCmd
        {
            get
            {
                if (faceClusterSelectionRibbonCmd == null)
                {
                    faceClusterSelectionRibbonCmd = new UiCommand("FaceClusterSelectionCommand",
                        typeof(Ribbon), "Face Cluster", "avares://PowerSurfacingStudio/Resources/SubD/A_FaceSel_32.Dark.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/A_FaceSel_32.Dark.png", "Switch to face cluster selection");
                }
                return faceClusterSelectionRibbonCmd;
            }
        }

        public static UiCommand EdgeSelectionRibbonCmd
        {
            get
            {
                if (edgeSelectionRibbonCmd == null)
                {
                    edgeSelectionRibbonCmd = new UiCommand("EdgeSelectionCommand",
                        typeof(Ribbon), "Edges", "avares://PowerSurfacingStudio/Resources/SubD/A_EdgeSel_32.Dark.png", 
                        "avares://PowerSurfacingStudio/Resources/SubD/A_EdgeSel_32.Dark.png", "Switch to edge selection");
                }
                return edgeSelectionRibbonCmd;
            }
        }

        public static UiCommand VertexSelectionRibbonCmd
        {
            get
            {
                if (vertexSelectionRibbonCmd == null)
                {
                    vertexSelectionRibbonCmd = new UiCommand("VertexSelectionCommand",
                        typeof(Ribbon), "Vertices", "avares://PowerSurfacingStudio/Resources/SubD/A_VertexSel_32.Dark.png", 
                        "avares://PowerSurfacingStudio/Resources/SubD/A_VertexSel_32.Dark.png", "Switch to vertex selection mode");
                }
                return vertexSelectionRibbonCmd;
            }
        }
        #endregion CommandBindings
    }
}
