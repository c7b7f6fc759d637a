/*
 * Registers and implements the reverse-engineering commands that fit a SubD control mesh to
 * reference geometry, either a mesh or a brep, in the Avalonia ribbon UI.
 * InitializeCommandBindings pairs each lazily created UiCommand with an execute handler and a
 * can-execute handler. Most can-execute handlers start from disabled and unhandled, and they
 * enable the command only after every guard passes. All handlers read the shared editing state
 * through the SubdObject, SubdExecutive and MeshObject properties, which derive from
 * Global.CurrentEditingObject, so each result follows whatever object is being edited when it is
 * queried. Execute handlers either push an interactive command mode onto the SubD object's command
 * mode manager or send a one-shot topology command, then invalidate the affected object and
 * repaint the views.
 */
using System;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

using ActiproSoftware.UI.Avalonia.Controls.Bars;

using Teltazo.AvaloniaUI;

using Teltazo.AIBridge;
using static Teltazo.CommandModes.SubDCommandModes;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.Imaging;

namespace Teltazo.AvaloniaUI {
    /// <summary>
    /// Holds only static state, the cached command objects and the transparency hook, so every
    /// caller shares one set of commands.
    /// </summary>
    public class UIRevEngCommands {
        
        /// <summary>
        /// Backing fields for the command properties below. Each stays null until its property is
        /// first read; that read creates and stores the UiCommand, so later reads return the same
        /// instance.
        /// </summary>
        static UiCommand distanceToReferenceCommand;
        static UiCommand createBrepConstraintCommand; // create nurbs boundary constraints
        static UiCommand enableZBufferCommand; // toggle on and off ZBuffer
        static UiCommand quadWrapMeshCmd; // auto quad wrap a reference mesh
        static UiCommand shrinkWrapMeshCmd; // shrink wrap SubD smoothly onto reference mesh
        static UiCommand updateShrinkWrapMeshCmd; // update the shrink wrap command without needing to go into a command mode - this can help with selection a refinement

        static UiCommand advancedToolsGroupCommand;
        static UiCommand removeReferenceConstraintCommand;
        static UiCommand removeAllReferenceConstraintCommand;
        static UiCommand addReferenceConstraintCommand;
        static UiCommand removeInterpolationMeshCmd;
        static UiCommand hideOrShowRefGeomCommand;
        static UiCommand drawEdgesCommand;
        static UiCommand createEdgesCommand;
        static UiCommand faceGridCommand;
        static UiCommand createBoundingBoxCommand;
        /// <summary>
        /// Signature of the hook that CreateBoundingBox calls after adding the box. It receives
        /// that command's sender and event arguments.
        /// </summary>
        public delegate void SetTransparencyCheckedDelegate(Object sender, EventArgs e);
        /// <summary>
        /// Assigned outside this class. While it is null, CreateBoundingBox skips the display
        /// update it would otherwise trigger.
        /// </summary>
        public static SetTransparencyCheckedDelegate SetTransparencyChecked;

        static UiCommand snapToReferenceGeometryCommand;
        static UiCommand wrapAroundCommand;
        static UiCommand addToReferenceMeshCommand;
        static UiCommand paintFacesCommand;
        static UiCommand createVerticesCommand;
        static UiCommand toggleRefPushBackCommand;
        static UiCommand refineToMeshCommand;
        static UiCommand subDSmoothCommand;
        static UiCommand addMeshOpenEdgeConstraintCommand;

        /// <summary>
        /// Null whenever the edited object is not a SubD object, including when nothing is being
        /// edited. Nearly every guard below starts from this.
        /// </summary>
        static VPGASubDObject SubdObject { get { return Global.CurrentEditingObject as VPGASubDObject; } }

        /// <summary>
        /// Returns null when the SubD object has no model view manager, even if its SubDExec
        /// exists. Guards that test this property therefore also reject SubD objects without a view
        /// manager.
        /// </summary>
        static SubDExecutive SubdExecutive {
            get {
                if (SubdObject == null || SubdObject.SubDModelViewManager == null)
                    return null;

                return SubdObject.SubDExec;
            }
        }

        /// <summary>
        /// While a SubD object is being edited, this is its reference geometry viewed as a mesh,
        /// which is null when the reference is absent or not a mesh object. Otherwise it is the
        /// edited object itself, if that object is a mesh.
        /// </summary>
        static VPGAMeshObject MeshObject {
            get {
                if (SubdObject != null)
                    return SubdObject.ReferenceGeometry as VPGAMeshObject;

                return Global.CurrentEditingObject as VPGAMeshObject;
            }
        }

        /// <summary>
        /// Each binding links a command, its execute handler and its can-execute handler, and
        /// reading the command properties here creates the commands on first call. The advanced
        /// tools group gets no execute handler, so it only takes part in enablement, through the
        /// SubD modeling check.
        /// </summary>
        public static void InitializeCommandBindings(CommandBindingCollection commandBindings) {
            commandBindings.Add(new CommandBinding(RefineToMeshCommand, RefineToMesh, CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(AdvancedToolsGroupCommand, null, UISubDModelingCommands.CanExecuteAnyCommand));
            commandBindings.Add(new CommandBinding(ToggleRefPushBackCommand, ToggleRefPushBack, ToggleRefPushBack_CanExecute));
            commandBindings.Add(new CommandBinding(CreateEdgesCommand, CreateEdges, CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(DrawEdgesRetopoCommand, DrawEdgesRetopo, CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(PaintFacesCommand, PaintFaces, CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(CreateVerticesCommand, CreateVertices, UISubDModelingCommands.CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(FaceGridCommand, FaceGrid, CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(WrapAroundCommand, FillGrid, CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(AddToReferenceMeshCommand, AddToRefMesh, CanExecuteRetopoCommandWithFaceSelection));
            commandBindings.Add(new CommandBinding(CreateBoundingBoxCommand, CreateBoundingBox, CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(SnapToReferenceGeometryCommand, SnapToReferenceGeometry, CanExecuteRetopoCommand));

            // Shrink wrap, relax and the open-edge constraint use the check that also needs at
            // least one control mesh face. Quad wrap needs only the base retopology check, which
            // does not require any faces.
            commandBindings.Add(new CommandBinding(CreateBrepConstraintCommand, CreateNurbsContraintToPolyObjects, CanCreateNurbsConstraintToPolyObjects));
            commandBindings.Add(new CommandBinding(UpdateShrinkWrapMeshCmd, UpdateShrinkWrapMesh, CanExecuteRetopoCommandWithSubDGeometry));
            commandBindings.Add(new CommandBinding(ShrinkWrapMeshCmd, ShrinkWrapMesh, CanExecuteRetopoCommandWithSubDGeometry));
            commandBindings.Add(new CommandBinding(QuadWrapMeshCmd, QuadWrapMesh, CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(RemoveShrinkWrapCmd, RemoveInterpolationMesh, CanExecuteRetopoCommandWithSubDGeometry));
            commandBindings.Add(new CommandBinding(RemoveReferenceConstraintCommand, RemoveReferenceConstraint, CanExecuteAddRefMeshConstraintVertexOrEdgeOrFaceSelection));
            commandBindings.Add(new CommandBinding(AddReferenceConstraintCommand, AddReferenceConstraint, CanExecuteAddRefMeshConstraintVertexOrEdgeOrFaceSelection));
            commandBindings.Add(new CommandBinding(RemoveAllReferenceConstraintCommand, RemoveAllReferenceConstraint, CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(EnableZBufferCommand, EnableZBufferCmd, EnableZBufferCmd_CanExecute));
            commandBindings.Add(new CommandBinding(HideOrShowReferenceGeometryCmd, HideOrShowRefGeo, hideOrShowRefGeom_CanExecute));
            commandBindings.Add(new CommandBinding(SubDSmoothCommand, SubDSmooth, CanExecuteRetopoCommandWithSubDGeometry));
            commandBindings.Add(new CommandBinding(DistanceToReferenceCommand, ShowDistanceToReferenceWindow, CanExecuteDistanceCommand));
            commandBindings.Add(new CommandBinding(AddMeshOpenEdgeConstraintCommand, AddMeshOpenEdgeConstraint, CanExecuteRetopoCommandWithSubDGeometry));
        }

        /// <summary>
        /// Each command property follows the same pattern. On first access it builds the UiCommand
        /// from a name, the Ribbon owner type, a label, large and small icon URIs and a tooltip;
        /// after that it returns the cached instance.
        /// </summary>
        public static UiCommand DistanceToReferenceCommand { 
            get {
                if (distanceToReferenceCommand == null) {
                    distanceToReferenceCommand = new UiCommand("DistanceToReferenceCommand", typeof(Ribbon), "Distance", "avares://PowerSurfacingStudio/Resources/SubD/S_DistanceDisplay_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_DistanceDisplay_24.png",
                  "Display Color Coded Distance to Reference Mesh. [SubD RE command: ]");
                }
                return distanceToReferenceCommand;
            } 
        }

        public static UiCommand CreateBrepConstraintCommand { 
            get {
                if (createBrepConstraintCommand == null) {
                    createBrepConstraintCommand = new UiCommand("CreateBrepConstraintCommand", typeof(Ribbon), "Create Brep Constraint", "avares://PowerSurfacingStudio/Resources/Brep_To_Subd_32.png", "avares://PowerSurfacingStudio/Resources/Brep_To_Subd_24.png",
                  "Create Brep Constraints to Selected Polygon Objects");
                }
                return createBrepConstraintCommand;
            } 
        }

      /// <summary>
      /// Clears both output arrays, then sorts the selected geometry objects into a brep list and a
      /// SubD list, in the order the selection returns them. Any other object type is skipped, and
      /// a null selection leaves both lists empty. The can-execute and execute handlers for brep
      /// constraints both call this, so they see the same split.
      /// </summary>
      static void GetBrepSubDObjectsFromSelectedGraphicNodes(IwTArray<VPGABrepObject> brepObjs, IwTArray<VPGASubDObject> subDObjs) {
            brepObjs.ReSet();
            subDObjs.ReSet();
            var nodes = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            if (nodes == null)
                return;
            for (int i = 0, n = nodes.Size; i < n; i++) {
                AbsGeometricObject node = nodes[i];
                if (node is VPGABrepObject) {
                    VPGABrepObject obj = (VPGABrepObject) node;
                    brepObjs.Add(obj);
                }else if(node is VPGASubDObject) {
                    VPGASubDObject obj = (VPGASubDObject)node;
                    subDObjs.Add(obj);
                }
            }
           
        }

        /// <summary>
        /// Enables adding or removing constraints only when all of these hold: a SubD object with a
        /// view manager exists, the selection is non-null with at least one item, the sub-object
        /// selection mode is active, and the object is in reference mesh mode. Vertex, edge and
        /// face selections all qualify. Any failed guard returns with the command disabled and
        /// unhandled.
        /// </summary>
        public static void CanExecuteAddRefMeshConstraintVertexOrEdgeOrFaceSelection(object sender, CanExecuteRoutedEventArgs e) {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject == null || SubdExecutive == null)
                return;

            var subdSelection = SubdObject.SubDExec.CurrentSelection;
            if (subdSelection == null)
                return;

            if (subdSelection.GetSelectionCount() == 0)
                return;

            if (! (SubdObject.CommandModeManager.CurrentCommandMode is VPGASubObjectSelectionCmdMode))
                return;

            if (SubdObject.inRefMeshMode) {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Applies the same guards as the constraint check above, in the same order, for retopology
        /// commands that accept any selection type.
        /// </summary>
        public static void CanExecuteRetopoCommandWithVertexOrEdgeOrFaceSelection(object sender, CanExecuteRoutedEventArgs e) {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject == null || SubdExecutive == null)
                return;

            var subdSelection = SubdObject.SubDExec.CurrentSelection;
            if (subdSelection == null)
                return;

            if (subdSelection.GetSelectionCount() == 0)
                return;

            if (! (SubdObject.CommandModeManager.CurrentCommandMode is VPGASubObjectSelectionCmdMode))
                return;

            if (SubdObject.inRefMeshMode) {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Needs only a SubD object with a view manager and some reference geometry. Unlike the
        /// retopology checks, it ignores the current command mode, so the distance window can be
        /// opened from any mode.
        /// </summary>
        public static void CanExecuteDistanceCommand(object sender, CanExecuteRoutedEventArgs e) {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject == null || SubdExecutive == null)
                return;

            if (SubdObject.ReferenceGeometry != null) {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Enabled exactly when MeshObject resolves to a mesh: either a SubD object with a mesh
        /// reference, or a mesh being edited directly.
        /// </summary>
        public static void CanExecuteHaveMeshCommand(object sender, CanExecuteRoutedEventArgs e) {
            e.Handled = false;
            e.CanExecute = false;
            if (MeshObject == null)
                return;

            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Base retopology check: a SubD object with a view manager, the sub-object selection mode,
        /// and reference geometry of any kind. It does not look at the selection or at whether the
        /// control mesh has faces.
        /// </summary>
        public static void CanExecuteRetopoCommand(object sender, CanExecuteRoutedEventArgs e) {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject == null || SubdExecutive == null)
                return;

            if (!(SubdObject.CommandModeManager.CurrentCommandMode is VPGASubObjectSelectionCmdMode))
                return;

            if (SubdObject.ReferenceGeometry != null) {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// The selection must be a face selection, so a vertex or edge selection fails the cast and
        /// disables the command. Reference mesh mode is required, but reference geometry is not
        /// tested here. AddToRefMesh relies on this guard to be handed a non-empty face selection.
        /// </summary>
        public static void CanExecuteRetopoCommandWithFaceSelection(object sender, CanExecuteRoutedEventArgs e) {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject == null || SubdExecutive == null)
                return;

            PolyFaceSelection faceSelection = SubdObject.SubDExec.CurrentSelection as PolyFaceSelection;
            if (faceSelection == null)
                return;

            if (faceSelection.GetSelectionCount() == 0)
                return;

            if (!(SubdObject.CommandModeManager.CurrentCommandMode is VPGASubObjectSelectionCmdMode))
                return;

            if (SubdObject.inRefMeshMode) {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Reference mesh mode and reference geometry are both required first. After that, a
        /// non-empty face selection or a non-empty vertex selection enables the command. Both tests
        /// run, and the second can only set the flags to true, never clear them.
        /// </summary>
        public static void CanExecuteRetopoCommandWithFaceOrVertexSelection(object sender, CanExecuteRoutedEventArgs e) {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject == null || SubdExecutive == null)
                return;

            if (!SubdObject.inRefMeshMode || SubdObject.ReferenceGeometry == null)
                return;

            if (!(SubdObject.CommandModeManager.CurrentCommandMode is VPGASubObjectSelectionCmdMode))
                return;

            PolyFaceSelection faceSelection = SubdObject.SubDExec.CurrentSelection as PolyFaceSelection;
            if (faceSelection != null && faceSelection.GetSelectionCount() > 0) {
                e.Handled = true;
                e.CanExecute = true;
            }

            PolyVertexSelection vertexSelection = SubdObject.SubDExec.CurrentSelection as PolyVertexSelection;
            if (vertexSelection != null && vertexSelection.GetSelectionCount() > 0) {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Adds one condition to the base check: the control mesh must have at least one face. An
        /// empty control mesh, with 0 faces, leaves shrink wrap, relax and the related commands
        /// disabled even when a reference is present.
        /// </summary>
        public static void CanExecuteRetopoCommandWithSubDGeometry(object sender, CanExecuteRoutedEventArgs e) {
            e.Handled = false;
            e.CanExecute = false;
            if (SubdObject == null || SubdExecutive == null)
                return;

            if (!(SubdObject.CommandModeManager.CurrentCommandMode is VPGASubObjectSelectionCmdMode))
                return;

            if (SubdObject.SubDExec.ControlMesh.GetPolyFaces().Size == 0)
                return;

            if (SubdObject.ReferenceGeometry != null) {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Enables the brep constraint command when the selection holds exactly one brep and one or
        /// more SubD objects. For example, one brep with two SubD objects enables it, while two
        /// breps, or a brep alone, do not.
        /// </summary>
        public static void CanCreateNurbsConstraintToPolyObjects(object sender, CanExecuteRoutedEventArgs e) {
            e.Handled = false;
            e.CanExecute = false;
 
            var brepObjs = new IwTArray<VPGABrepObject>();
            var subDObjs = new IwTArray<VPGASubDObject>();
            GetBrepSubDObjectsFromSelectedGraphicNodes(brepObjs, subDObjs);
            if (brepObjs.Size == 1 && subDObjs.Size >= 1) {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Makes the selected brep the reference geometry and constraint of a selected SubD object,
        /// then removes the brep from the graphic object container. The SubD object keeps it
        /// through its ReferenceGeometry property.
        /// </summary>
        public static void CreateNurbsContraintToPolyObjects(object sender, ExecutedRoutedEventArgs e) {
            var selObjs = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            IwTArray<VPGABrepObject> brepObjs = new IwTArray<VPGABrepObject>();
            IwTArray<VPGASubDObject> subDObjs = new IwTArray<VPGASubDObject>();
            GetBrepSubDObjectsFromSelectedGraphicNodes(brepObjs, subDObjs);
            if (brepObjs.Size != 1 && subDObjs.Size != 1) {
                IwAssert.Fails();
                return;
            }

            // Index 0 takes the first object of each kind in selection order. Any further SubD
            // objects allowed by the can-execute check are left unconstrained.
            VPGABrepObject brepObjSel = brepObjs[0];
            VPGASubDObject subDObj = subDObjs[0]; 

            // hide edges, vert, faces in brep for display
            var brep_obj = brepObjSel.BrepExec.Brep;
            brepObjSel.HideFaces = false;
            brepObjSel.HideEdges = false;
            brepObjSel.HideVertices = false;
            brepObjSel.SurfaceInfoDisplay = SurfaceDisplayType.None;
            brepObjSel.HideFaces = true;

            // set up constraint to the brep
            subDObj.ReferenceGeometry = brepObjSel;
            // The reference is made visible and the SubD executive is switched to constrained mode
            // before the constraint brep is set and new topology IDs are assigned on it.
            subDObj.HideReferenceGeometry = false;
            subDObj.SubDExec.IsConstrainedToReferenceGeometry = true;
            subDObj.SetConstraintBrep(brepObjSel.BrepExec.Brep);
            subDObj.SubDExec.ConstraintBrep.IDMappersAssignIDsToNewTopology();

            // remove brep from scene
            Global.OpenContext.GraphicObjContainer.RemoveChild(brepObjSel);
        }

        public static UiCommand EnableZBufferCommand {
            get {
                if (enableZBufferCommand == null) {
                    enableZBufferCommand = new UiCommand("EnableZBuff", typeof(Ribbon), "EnableZBuff", "avares://PowerSurfacingStudio/Resources/SubD/Flatten_24.png","avares://PowerSurfacingStudio/Resources/SubD/Flatten_24.png", "Toggle Display of Reference Geometry. [SubD command: ]");
                }
                return enableZBufferCommand;
            }
        }

        /// <summary>
        /// Flips the SubD object's z-buffer flag and repaints every view so the change shows at
        /// once. With no SubD object being edited, it does nothing.
        /// </summary>
        public static void EnableZBufferCmd(object sender, ExecutedRoutedEventArgs e) {
            if (SubdObject == null)
                return;

            SubdObject.ZBufferEnabled = !SubdObject.ZBufferEnabled;
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Enables its own command in every state, even with no SubD object. The toggle's checked
        /// state is set only when a checkable parameter and a SubD object both exist. That state is
        /// the inverse of ZBufferEnabled, so a checked button means the z-buffer flag is off.
        /// </summary>
        private static void EnableZBufferCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            var parameter = e.Source as ICheckableCommandParameter;

            // This reference comparison works because the property always returns the one cached
            // command instance.
            if (e.Command == EnableZBufferCommand) {
                e.Handled = true;
                e.CanExecute = true;

                if (parameter != null && SubdObject != null) {
                    CheckableCommandState.SetHandled(parameter);
                    CheckableCommandState.SetIsChecked(parameter, !SubdObject.ZBufferEnabled);
                }
            } else {
                e.Handled = false;
                e.CanExecute = false;
            }
        }

        public static UiCommand QuadWrapMeshCmd {
            get {
                if (quadWrapMeshCmd == null) {
                    quadWrapMeshCmd = new UiCommand("QuadWrapMeshCmd", typeof(Ribbon), "Quad Wrap", "avares://PowerSurfacingStudio/Resources/S_AutoQuadMesh_32.png", "avares://PowerSurfacingStudio/Resources/S_AutoQuadMesh_24.png",
                        "Create a quad wrap subD mesh over an input reference mesh.");
                }
                return quadWrapMeshCmd;
            }
        }

        /// <summary>
        /// When the control mesh already has faces, the user must confirm the prompt before the
        /// quad wrap mode is entered; an empty mesh goes straight to the mode. Declining returns
        /// with the mesh and the command mode unchanged.
        /// </summary>
        public static void QuadWrapMesh(object sender, ExecutedRoutedEventArgs e) {
            if (SubdObject == null)
                return;

            if (SubdObject.SubDExec.ControlMesh.GetNumberPolyFaces() > 0) {
                bool result = Teltazo.SolidsSharp.Core.GlobalCore.UICallback.DisplayQuestionMessage(
                    "Note that this operation is not UNDOable.  Quad Wrap will replace all existing faces.  Should we proceed?", "");

                if (!result)
                    return;
            }

            // After the mode is pushed, the whole object is invalidated and every view is
            // repainted.
            SubdObject.CommandModeManager.PushCommandMode<QuadWrapMeshCmdMode>();
            SubdObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        public static UiCommand ShrinkWrapMeshCmd {
            get {
                if (shrinkWrapMeshCmd == null) {
                    shrinkWrapMeshCmd = new UiCommand("AddInterpolationMesh", typeof(Ribbon), "Shrink Wrap", "avares://PowerSurfacingStudio/Resources/SubD/S_ShrinkWrap_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_ShrinkWrap_24.png",
                        "Shrink Wrap progressivly snaps the the subdivided mesh down to the Reference Mesh. [SubD RE command: ]");
                }
                return shrinkWrapMeshCmd;
            }
        }

        /// <summary>
        /// The busy cursor covers only the call that pushes the accept-shrink-wrap mode. The
        /// default cursor comes back as soon as that push returns.
        /// </summary>
        public static void ShrinkWrapMesh(object sender, ExecutedRoutedEventArgs e) {
            if (SubdObject == null)
                return;

            Global.UICallback.SetBusyCursor();
            SubdObject.CommandModeManager.PushCommandMode<VPGAAcceptShrinkWrapCmdMode>();
            Global.UICallback.SetDefaultCursor();
        }

        public static UiCommand UpdateShrinkWrapMeshCmd {
            get {
                if (updateShrinkWrapMeshCmd == null) {
                    updateShrinkWrapMeshCmd = new UiCommand("UpdateShrinkWrapMeshCmd", typeof(Ribbon), "Update Shrink Wrap", "avares://PowerSurfacingStudio/Resources/SubD/S_ShrinkWrap_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_ShrinkWrap_24.png",
                        "Updates the Shrink Wrap command without needing to go into the command mode. [SubD RE command: ]");
                }
                return updateShrinkWrapMeshCmd;
            }
        }

        /// <summary>
        /// Runs the shrink wrap update without entering a mode. A fresh command mode object is
        /// created, its command is sent directly through PublicSendCommand, and the object is
        /// disposed straight after, so nothing is pushed onto the command mode manager.
        /// </summary>
        public static void UpdateShrinkWrapMesh(object sender, ExecutedRoutedEventArgs e) {
            if (SubdObject == null)
                return;

            Global.UICallback.SetBusyCursor();
            VPGAAcceptShrinkWrapCmdMode cmdMode = new VPGAAcceptShrinkWrapCmdMode();
            cmdMode.PublicSendCommand();
            cmdMode.Dispose();
            Global.UICallback.SetDefaultCursor();
        }

        public static UiCommand AdvancedToolsGroupCommand {
            get {
                if (advancedToolsGroupCommand == null) {
                    advancedToolsGroupCommand = new UiCommand("Adv. Tools Group", typeof(Ribbon), "Advanced Tools", "avares://PowerSurfacingStudio/Resources/SubD/S_FaceGrid_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_FaceGrid_24.png",
                        "Align all selected faces coplanar to the first face selected. [SubD command: requires two or more selected faces.]");
                }
                return advancedToolsGroupCommand;
            }
        }

        /// <summary>
        /// Sends the remove-constraint topology command to the current SubD executive, then
        /// invalidates graphic attributes and geometry and repaints. Its binding requires a
        /// non-empty selection in reference mesh mode.
        /// </summary>
        public static void RemoveReferenceConstraint(object sender, ExecutedRoutedEventArgs e) {
            if (SubdObject == null)
                return;
            var command = new TopoRemoveReferenceMeshConstraint(SubdExecutive);
            command.Send();
            SubdObject.Invalidate(ValidationTypes.GraphicAttributes | ValidationTypes.GraphicAttributes | ValidationTypes.GraphicAttributes |
                                  ValidationTypes.Geometry);
            Global.RepaintAllViews();
        }

        public static UiCommand RemoveReferenceConstraintCommand {
            get {
                if (removeReferenceConstraintCommand == null) {
                    removeReferenceConstraintCommand = new UiCommand("RemoveReferenceConstraintCommand", typeof(Ribbon), "Unconstrain", "avares://PowerSurfacingStudio/Resources/SubD/S_RemoveConstraint_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_RemoveConstraint_24.png",
                           "Removes reference constraints on selected subD topology");
                }
                return removeReferenceConstraintCommand;
            }
        }

        /// <summary>
        /// Sends one topology command to the SubD executive and invalidates every validation type.
        /// Its binding needs only the base retopology check, not a selection.
        /// </summary>
        public static void RemoveAllReferenceConstraint(object sender, ExecutedRoutedEventArgs e) {
            if (SubdObject == null)
                return;
            var command = new TopoRemoveAllReferenceMeshConstraint(SubdExecutive);
            command.Send();
            SubdObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        public static UiCommand RemoveAllReferenceConstraintCommand {
            get {
                if (removeAllReferenceConstraintCommand == null) {
                    removeAllReferenceConstraintCommand = new UiCommand("RemoveAllReferenceConstraintCommand", typeof(Ribbon), "Remove All Constraints", "avares://PowerSurfacingStudio/Resources/SubD/S_RemoveConstraint_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_RemoveConstraint_24.png",
                           "Removes reference constraints on selected subD topology");
                }
                return removeAllReferenceConstraintCommand;
            }
        }

        /// <summary>
        /// Sends the set-constraint topology command to the SubD executive. It shares its
        /// enablement check with the remove command, so both need a non-empty selection in
        /// reference mesh mode.
        /// </summary>
        public static void AddReferenceConstraint(object sender, ExecutedRoutedEventArgs e) {
            if (SubdObject == null)
                return;
            var command = new TopoSetReferenceMeshConstraint(SubdExecutive);
            command.Send();
            SubdObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        public static UiCommand AddReferenceConstraintCommand {
            get {
                if (addReferenceConstraintCommand == null) {
                    addReferenceConstraintCommand = new UiCommand("AddReferenceConstraintCommand", typeof(Ribbon), "Constrain", "avares://PowerSurfacingStudio/Resources/SubD/S_AddConstraint_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_AddConstraint_24.png",
                           "Add a constraint to the vertices of the selection to snap them to the reference mesh.");
                }
                return addReferenceConstraintCommand;
            }
        }

        /// <summary>
        /// The property name, the field name and the command name string differ here, and the
        /// binding uses this property.
        /// </summary>
        public static UiCommand RemoveShrinkWrapCmd {
            get {
                if (removeInterpolationMeshCmd == null) {
                    removeInterpolationMeshCmd = new UiCommand("RemoveInterpolationMeshCmd", typeof(Ribbon), "Clear Shrink Wrap", "avares://PowerSurfacingStudio/Resources/SubD/S_ClearShrinkWrap_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_ClearShrinkwrap_24.png",
                        "Remove Interopolation Information from Mesh. [SubD RE command: ]");
                }
                return removeInterpolationMeshCmd;
            }
        }

        /// <summary>
        /// Clears the brep tweak table by sending an edit command whose new table is null. It then
        /// invalidates the object and switches the display back to the plain SubD mesh.
        /// </summary>
        public static void RemoveInterpolationMesh(object sender, ExecutedRoutedEventArgs e) {
            if (SubdObject == null)
                return;

            BrepTweakTableEditCmd cmd = new BrepTweakTableEditCmd(SubdObject.SubDExec);
            cmd.NewBrepTweakTable = null;
            cmd.Send();
            SubdObject.Invalidate(ValidationTypes.All);
            SubdObject.DisplayMode = SubDDisplayMode.SubDMesh;
            Global.RepaintAllViews();
        }

        public static UiCommand HideOrShowReferenceGeometryCmd {
            get {
                if (hideOrShowRefGeomCommand == null) {
                    hideOrShowRefGeomCommand = new UiCommand("HideRefGeom", typeof(Ribbon), "Hide Ref Geom", "avares://PowerSurfacingStudio/Resources/SubD/S_Toggle_Ref_Mesh.png", "avares://PowerSurfacingStudio/Resources/SubD/S_Toggle_Ref_Mesh.png",
                        "Toggle Display of Reference Geometry. [SubD command: ]");
                }
                return hideOrShowRefGeomCommand;
            }
        }

        /// <summary>
        /// Toggles reference visibility, then refreshes the object viewer and repaints every view.
        /// </summary>
        public static void HideOrShowRefGeo(object sender, ExecutedRoutedEventArgs e) {
            if (SubdObject == null)
                return;

            SubdObject.HideReferenceGeometry = ! SubdObject.HideReferenceGeometry;
            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Follows the same pattern as the z-buffer check and always enables its own command. Here
        /// a checked button means the reference geometry is shown.
        /// </summary>
        private static void hideOrShowRefGeom_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            var parameter = e.Source as ICheckableCommandParameter;

            if (e.Command == HideOrShowReferenceGeometryCmd) {
                e.Handled = true;
                e.CanExecute = true;

                if (parameter != null && SubdObject != null) {
                    CheckableCommandState.SetHandled(parameter);
                    CheckableCommandState.SetIsChecked(parameter, !SubdObject.HideReferenceGeometry);
                }
            } else {
                e.Handled = false;
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// Prepares the viewport for interactive edge drawing before pushing the draw-edges mode.
        /// It sets control-mesh display, no SubD highlight, visible edges, no snapping constraint,
        /// and wireframe in the active viewport. The object is cast directly, so it must be a SubD
        /// object, which the binding's retopology check ensures.
        /// </summary>
        public static void DrawEdgesRetopo(object sender, ExecutedRoutedEventArgs e) {
            VPGASubDObject subDObj = (VPGASubDObject)Global.CurrentEditingObject;
            subDObj.DisplayMode = SubDDisplayMode.SubDMesh;
            Global.UICallback.ConnectDuplicateUI("Control");
            subDObj.HighlightSubDMesh = false;
            subDObj.HideEdges = false;
            // snap to reference geometry, parallel to planar faces, perpendicular to planar faces, snap to Brep Edge, snap to Brep Vertex, snap to Brep

            subDObj.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
            Global.ActiveViewport.DisplayWireframe = true;
            if (subDObj != null) {
                subDObj.CommandModeManager.PushCommandMode<VPGADrawPolyEdgesCmdMode>();
            }
        }

        public static UiCommand DrawEdgesRetopoCommand {
            get {
                if (drawEdgesCommand == null) {
                    drawEdgesCommand = new UiCommand("DrawEdgesCommand", typeof(Ribbon), "Draw Edges", "avares://PowerSurfacingStudio/Resources/SubD/S_DrawEdges_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_DrawEdges_24.png",
                        "Draw Edges on top of the Reference Geometry. [SubD RE command: ]");

                }
                return drawEdgesCommand;
            }
        }

        /// <summary>
        /// Uses the same viewport setup as DrawEdgesRetopo, including the duplicate UI connection,
        /// but ends in the create-edges mode.
        /// </summary>
        public static void CreateEdges(object sender, ExecutedRoutedEventArgs e) {
            VPGASubDObject subDObj = (VPGASubDObject)Global.CurrentEditingObject;
            subDObj.DisplayMode = SubDDisplayMode.SubDMesh;
            Global.UICallback.ConnectDuplicateUI("Control");
            subDObj.HighlightSubDMesh = false;
            subDObj.HideEdges = false;
            // snap to reference geometry, parallel to planar faces, perpendicular to planar faces, snap to Brep Edge, snap to Brep Vertex, snap to Brep

            subDObj.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
            Global.ActiveViewport.DisplayWireframe = true;
            if (subDObj != null) {
                subDObj.CommandModeManager.PushCommandMode<VPGACreatePolyEdgesCmdMode>();
            }
        }

        public static UiCommand CreateEdgesCommand {
            get {
                if (createEdgesCommand == null) {
                    createEdgesCommand = new UiCommand("CreateEdgesCommand", typeof(Ribbon), "Create Edges", "avares://PowerSurfacingStudio/Resources/SubD/create_edge_32.png", "avares://PowerSurfacingStudio/Resources/SubD/create_edge_24.png",
                        "Create edges");
                }
                return createEdgesCommand;
            }
        }

        public static UiCommand FaceGridCommand {
            get {
                if (faceGridCommand == null) {
                    faceGridCommand = new UiCommand("FaceGridCommand", typeof(Ribbon), "Face Grid", "avares://PowerSurfacingStudio/Resources/SubD/S_FaceGrid_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_FaceGrid_24.png",
                        "Draw a face grid on top of the Reference Geometry. [SubD RE command: ]");
                }
                return faceGridCommand;
            }
        }

        /// <summary>
        /// Enters the face grid mode without changing any display settings, unlike the edge, face
        /// and vertex drawing commands.
        /// </summary>
        public static void FaceGrid(object sender, ExecutedRoutedEventArgs e) {
            VPGASubDObject subDObj = (VPGASubDObject)Global.CurrentEditingObject;
            if (subDObj != null) {
                subDObj.CommandModeManager.PushCommandMode<VPGAFaceGridCmdMode>();
            }
        }

        public static UiCommand CreateBoundingBoxCommand {
            get {
                if (createBoundingBoxCommand == null) {
                    createBoundingBoxCommand = new UiCommand("CreateBoundingBoxCommand", typeof(Ribbon), "Bounding Box", "avares://PowerSurfacingStudio/Resources/SubD/S_BoundingBox_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_BoundingBox_24.png",
                        "Create a SubD Box Around the Reference Mesh. [SubD RE command: ]");
                }

                return createBoundingBoxCommand;
            }
        }

        /// <summary>
        /// Builds an axis-aligned SubD box sized to the reference mesh's local bounding box and
        /// merges its faces into the existing control mesh.
        /// </summary>
        public static void CreateBoundingBox(object sender, ExecutedRoutedEventArgs e) {
            VPGASubDObject subDObj = Global.CurrentEditingObject as VPGASubDObject;
            // Only a mesh reference gives the box extent; a brep reference set by the brep
            // constraint command leaves the command without effect.
            VPGAMeshObject refMesh = subDObj.ReferenceGeometry as VPGAMeshObject;
            if (refMesh == null)
                return;
            // Worked example: an extent with min (0,0,0) and max (3,4,12) gives width 3 along x,
            // height 4 along y, length 12 along z, and a diagonal of 13.
            IwExtent3d extent = refMesh.LocalBoundingBox;
            IwVector3d pmax = extent.Max;
            IwVector3d pmin = extent.Min;
            subDObj.DisplayMode = SubDDisplayMode.SubDMesh;

            // The fallback tolerance scales with the box diagonal, so a diagonal of 13 gives
            // 1.3e-7.
            double tol = 1.0e-8 * (pmax - pmin).Length();

            IwPolyBrep polyBrep = subDObj.SubDExec.ControlMesh;
            // Width, height and length are the extent sizes along x, y and z, passed to CreateBox
            // in that order.
            double width = pmax.x - pmin.x;
            double height = pmax.y - pmin.y;
            double length = pmax.z - pmin.z;

            IwPolyBrep newBrep = null;
            IwAxis2Placement newBoxPlacement = new IwAxis2Placement(pmin); 
            var toolFaces = new IwTArray<IwPolyFace>();
            polyBrep.GetPolyFaces(toolFaces);
            // An existing control mesh's tolerance is reused. Only a control mesh with no faces
            // takes the size-based value computed above.
            double mainTol = polyBrep.Tolerance;
            if(toolFaces.Size == 0) // polyCube has no faces, set tolerance to new box size
                mainTol = tol;

            // CreateBox returns the box through newBrep, a separate poly brep whose faces are
            // moved into the control mesh next.
            IwPolyBrep.CreateBox(mainTol, width, height, length, newBoxPlacement, out newBrep, null);

            // move all new box faces into the subD mesh
            var newBoxFaces = newBrep.GetPolyFaces();
            newBrep.MoveFaces(newBoxFaces, polyBrep); // move new polyBrep from box to subD brep
            // Unique IDs are regenerated after the move, so the moved box faces get IDs within the
            // control mesh.
            polyBrep.IDMappersGenerateUniqueIDs();
            // Calls whatever handler was assigned to the hook, passing this command's sender and
            // arguments.
            if (SetTransparencyChecked != null) { // set display
                SetTransparencyChecked(sender, e);
            }
            
            // set the graphics to be updated
            subDObj.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.WireGraphics | ValidationTypes.WireGraphics);
            subDObj.SubDExec.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.WireGraphics | ValidationTypes.WireGraphics);
            Global.UICallback.RepaintMainWindow();
        }

        public static UiCommand SnapToReferenceGeometryCommand {
            get {
                if (snapToReferenceGeometryCommand == null) {
                    snapToReferenceGeometryCommand = new UiCommand("SnapToReferenceGeometry", typeof(Ribbon), "Snap to Mesh", "avares://PowerSurfacingStudio/Resources/SubD/S_SnapToMesh_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_SnapToMesh_24.png",
                        "Snap Vertices to Reference Geometry. [SubD RE command: ]");
                }
                return snapToReferenceGeometryCommand;
            }
        }

        /// <summary>
        /// Sends the snap-all-vertices command to the SubD executive, then invalidates the object
        /// and repaints. Editing objects that are not SubD objects are ignored.
        /// </summary>
        public static void SnapToReferenceGeometry(object sender, ExecutedRoutedEventArgs e) {
            VPGASubDObject subDObj = Global.CurrentEditingObject as VPGASubDObject;
            if (subDObj != null) {
                IwSnapAllVerticesToReferenceGeometry command = new IwSnapAllVerticesToReferenceGeometry(subDObj.SubDExec);
                command.Send();
                subDObj.Invalidate(ValidationTypes.All);
                GlobalCore.UICallback.RepaintMainWindow();
            }
        }

        public static UiCommand WrapAroundCommand {
            get {
                if (wrapAroundCommand == null) {
                    wrapAroundCommand = new UiCommand("WrapAround", typeof(Ribbon), "Wrap Around", "avares://PowerSurfacingStudio/Resources/SubD/S_WrapRound_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_WrapRound_24.png",
                        "Wrap Faces Around the Reference Mesh. [SubD RE command: ]");

                }
                return wrapAroundCommand;
            }
        }

        /// <summary>
        /// Bound to WrapAroundCommand, this pushes the wrap-around mode onto the SubD object.
        /// </summary>
        public static void FillGrid(object sender, ExecutedRoutedEventArgs e) {
            VPGASubDObject subDObj = (VPGASubDObject)Global.CurrentEditingObject;
            if (subDObj != null) {
                subDObj.CommandModeManager.PushCommandMode<VPGAWrapAroundCmdMode>();
            }
        }

        public static UiCommand AddToReferenceMeshCommand {
            get {
                if (addToReferenceMeshCommand == null) {
                    addToReferenceMeshCommand = new UiCommand("AddToReferenceMeshCOmmand", typeof(Ribbon), "Add to mesh", "avares://PowerSurfacingStudio/Resources/SubD/S_AddToMesh_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_AddToMesh_24.png",
                        "Add Selected SubD Faces into the Reference Mesh. [SubD RE command: requires selected faces.]");
                }
                return addToReferenceMeshCommand;
            }
        }

        /// <summary>
        /// Moves the selected SubD faces into the reference mesh and records them as a new named
        /// face selection set on that mesh. It relies on the binding's check for a non-empty face
        /// selection, and stops without changes if the reference is not a mesh.
        /// </summary>
        public static void AddToRefMesh(object sender, ExecutedRoutedEventArgs e) {
            VPGASubDObject subDObj = Global.CurrentEditingObject as VPGASubDObject;
            if (subDObj == null)
                return;

            PolyFaceSelection subDFaces = subDObj.SubDExec.CurrentSelection as PolyFaceSelection;
            // The shader style is captured before anything changes, so the cleanup at the end can
            // tell which display was in use.
            ShaderDisplayStyle prevDisplay = subDObj.ShaderDisplay;
            IwTArray<IwPolyFace> polyFaceSel = subDFaces.GetSelectedFaces();
            // Both a null face array and an empty one end the command before anything changes.
            if (polyFaceSel == null)
                return;

            if (polyFaceSel.Size == 0)
                return;

            VPGAMeshObject meshObj = subDObj.ReferenceGeometry as VPGAMeshObject;
            if (meshObj == null)
                return;

            // The IDs are counted from the mesh face count read before AddToMesh runs, so they
            // name the faces about to be appended; counting afterwards would point past them. IDs
            // here start at 1, so with 100 faces and 3 selected the IDs are 101, 102 and 103.
            int currentNumbers = meshObj.Mesh.NumberOfFaces;
            int selNumbers = polyFaceSel.Size;
            var ids = new IwTArray<int>();
            for (int n = 0; n < selNumbers; n++) {
                ids.Add(currentNumbers + n + 1); // indexsets are not 0 based in RE 
            }
          
            if (ids.Size > 0) {
                var selectionSet = (MeshFaceSelection)AbstractTopologySelection.CreateSelection(meshObj.MeshExec, TopologyType.Face);
                // The set name carries the count, for example add_to_mesh_3, so two additions of
                // the same size produce equal names.
                selectionSet.Name = "add_to_mesh_" + selNumbers;
                selectionSet.AddIDArray(ids.ToArray());
                meshObj.MeshExec.SelectionSets.Add(selectionSet);

                GlobalCore.UICallback.UpdateSelectionSetList(false, true);
            }

            // The faces are added after the selection set is registered; that set already holds
            // the IDs these faces take.
            meshObj.Mesh.AddToMesh(polyFaceSel);
            meshObj.Invalidate(ValidationTypes.All);

            // Once the faces are in the reference mesh, a topology delete command is sent to the
            // SubD executive and the SubD object is invalidated.
            TopoDeleteCmd cmd = new TopoDeleteCmd(subDObj.SubDExec);
            cmd.Send();
            subDObj.Invalidate(ValidationTypes.All);

            // Runs only if the control mesh is now empty. A Default shader closes the curvature
            // display window, a Distance shader closes the distance display window, and both cases
            // end with the shader set to Default.
            if (subDObj.SubDExec.ControlMesh.GetPolyFaces().Size == 0) {
                if (prevDisplay == ShaderDisplayStyle.Default) {
                    GlobalCore.UICallback.CloseCurvatureDisplayWindow();
                    subDObj.ShaderDisplay = ShaderDisplayStyle.Default;
                }
                else if (prevDisplay == ShaderDisplayStyle.Distance) {
                    GlobalCore.UICallback.CloseDistanceDisplayWindow();
                    subDObj.ShaderDisplay = ShaderDisplayStyle.Default;
                }
            }
            Global.UICallback.RepaintMainWindow();
        }


        public static UiCommand PaintFacesCommand {
            get {
                if (paintFacesCommand == null) {
                    paintFacesCommand = new UiCommand("PaintFacesCommand", typeof(Ribbon), "Paint Faces", "avares://PowerSurfacingStudio/Resources/SubD/S_PaintFaces_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_PaintFaces_24.png",
                        "Use Paint Like Motion to Create New Faces. [SubD RE command: ]");
                }
                return paintFacesCommand;
            }
        }

        /// <summary>
        /// Uses the same setup as DrawEdgesRetopo but without the duplicate UI connection, then
        /// pushes the paint-faces mode. The direct cast requires a SubD object.
        /// </summary>
        public static void PaintFaces(object sender, ExecutedRoutedEventArgs e) {
            VPGASubDObject subDObj = (VPGASubDObject)Global.CurrentEditingObject;
            subDObj.DisplayMode = SubDDisplayMode.SubDMesh;
            subDObj.HighlightSubDMesh = false;
            subDObj.HideEdges = false;
            // snap to reference geometry, parallel to planar faces, perpendicular to planar faces, snap to Brep Edge, snap to Brep Vertex, snap to Brep

            subDObj.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
            Global.ActiveViewport.DisplayWireframe = true;
            if (subDObj != null) {
                subDObj.CommandModeManager.PushCommandMode<VPGAPaintPolyFacesCmdMode>();
            }
        }

        public static UiCommand CreateVerticesCommand {
            get {
                if (createVerticesCommand == null) {
                    createVerticesCommand = new UiCommand("CreateVerticesCommand", typeof(Ribbon), "Create Vertices", "avares://PowerSurfacingStudio/Resources/SubD/create_vertex_32.png", "avares://PowerSurfacingStudio/Resources/SubD/create_vertex_24.png",
                        "Create New Vertices or Insert Vertices into Edges/Faces. [SubD RE command: ]");
                }
                return createVerticesCommand;
            }
        }

        /// <summary>
        /// Uses the same setup as PaintFaces and pushes the create-vertices mode. Its binding uses
        /// the SubD modeling check from UISubDModelingCommands rather than a retopology check.
        /// </summary>
        public static void CreateVertices(object sender, ExecutedRoutedEventArgs e) {
            VPGASubDObject subDObj = (VPGASubDObject)Global.CurrentEditingObject;
            subDObj.DisplayMode = SubDDisplayMode.SubDMesh;
            subDObj.HighlightSubDMesh = false;
            subDObj.HideEdges = false;
            // snap to reference geometry, parallel to planar faces, perpendicular to planar faces, snap to Brep Edge, snap to Brep Vertex, snap to Brep
            subDObj.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
            Global.ActiveViewport.DisplayWireframe = true;
            if (subDObj != null) {
                subDObj.CommandModeManager.PushCommandMode<VPGACreatePolyVerticesCmdMode>();
            }
        }

        public static UiCommand ToggleRefPushBackCommand {
            get {
                if (toggleRefPushBackCommand == null) {
                    toggleRefPushBackCommand = new UiCommand("ToggleRefPushBackCommand", typeof(Ribbon), "Push Back Ref", "avares://PowerSurfacingStudio/Resources/SubD/S_PushBackToggle_24.png", "avares://PowerSurfacingStudio/Resources/SubD/S_PushBackToggle_24.png",
                        "Toggle the Push Back of the Reference Geometry in the Viewport. [SubD RE command: ]");
                }
                return toggleRefPushBackCommand;
            }
        }

        /// <summary>
        /// Flips whether the SubD object draws over the reference mesh, then repaints all views and
        /// the main window.
        /// </summary>
        public static void ToggleRefPushBack(object sender, ExecutedRoutedEventArgs e) {
            if (SubdObject == null)
                return;

            SubdObject.DrawOverReferenceMesh = ! SubdObject.DrawOverReferenceMesh;
            Global.RepaintAllViews();
           GlobalCore.UICallback.RepaintMainWindow();
        }

        private static void ToggleRefPushBack_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.Handled = false;
            e.CanExecute = false;
        }

        public static UiCommand RefineToMeshCommand {
            get {
                if (refineToMeshCommand == null) {
                    refineToMeshCommand = new UiCommand("RefineToMeshCommand", typeof(Ribbon), "Refine To Mesh", "avares://PowerSurfacingStudio/Resources/SubD/S_RelaxPaint_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_RelaxPaint_24.png",
                        "Refine the Sub-D to better fit the reference mesh [SubD RE command:]");
                }
                return refineToMeshCommand;
            }
        }

        /// <summary>
        /// Enters the refine-to-mesh mode and repaints every view. The binding requires the
        /// sub-object selection mode and reference geometry.
        /// </summary>
        public static void RefineToMesh(object sender, ExecutedRoutedEventArgs e) {
            if (SubdObject == null)
                return;

            SubdObject.CommandModeManager.PushCommandMode<VPGARefineToMeshCmdMode>();
            Global.RepaintAllViews();
        }

        public static UiCommand SubDSmoothCommand {
            get {
                if (subDSmoothCommand == null) {
                    subDSmoothCommand = new UiCommand("SubDSmoothCommand", typeof(Ribbon), "Relax", "avares://PowerSurfacingStudio/Resources/SubD/S_RelaxPaint_32.png", "avares://PowerSurfacingStudio/Resources/SubD/S_RelaxPaint_24.png",
                        "Hold down and drag mouse to smooth selection [SubD RE command:]");
                }
                return subDSmoothCommand;
            }
        }

        /// <summary>
        /// Enters the interactive relax mode. The binding requires at least one control mesh face
        /// and reference geometry.
        /// </summary>
        public static void SubDSmooth(object sender, ExecutedRoutedEventArgs e) {
            if (SubdObject == null)
                return;

            SubdObject.CommandModeManager.PushCommandMode<VPGASubDSmoothCmdMode>();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Opens a non-modal distance window for the current SubD object. The owner is the main
        /// window when GetMainWindow returns a Window; otherwise the cast yields null. The binding
        /// ensures a SubD object with reference geometry exists.
        /// </summary>
        public static void ShowDistanceToReferenceWindow(object sender, ExecutedRoutedEventArgs e) {
            var win = new WpfDistanceFromMeshWindow(SubdObject, false);  // only show simple color coding
            win.Owner = Global.UICallback.GetMainWindow() as Window;
            win.Show();
        }

        /// <summary>
        /// Sends the open-edge constraint topology command to the SubD executive, then invalidates
        /// everything and repaints all views. The binding requires control mesh faces and reference
        /// geometry.
        /// </summary>
        public static void AddMeshOpenEdgeConstraint(object sender, ExecutedRoutedEventArgs e) {
            if (SubdObject == null)
                return;

            var command = new TopoSetReferenceMeshEdgeConstraint(SubdExecutive);
            command.Send();
            SubdObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        public static UiCommand AddMeshOpenEdgeConstraintCommand {
            get {
                if (addMeshOpenEdgeConstraintCommand == null) {
                    addMeshOpenEdgeConstraintCommand = new UiCommand("AddMeshOpenEdgeConstraintCommand", typeof(Ribbon), "Add Mesh Open Edge Constraint", "/Platform;component/Resources/SubD/snap_to_edge_24.png", "/Platform;component/Resources/SubD/snap_to_edge_24.png",
                           "Add Mesh Open Edge Constraint");
                }
                return addMeshOpenEdgeConstraintCommand;
            }
        }
    }
}
