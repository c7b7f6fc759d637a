namespace Teltazo.WPFRevEng
{
    using System;
    using System.Linq;
    using System.Windows.Input;

    using ActiproSoftware.Windows.Controls.Ribbon.Input;

    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Polygon;
    using Teltazo.VPGASubObjectCommands;
    using Teltazo.WPFSubD;

    using Strings = Teltazo.VPGASubObjectCommands.Resources.Strings;
    using VPGACoreMesh = Teltazo.CoreMesh;
    using VPGACoreSubD = Teltazo.CoreSubD;

    /// <summary>
    /// Ribbon commands for rebuilding reference geometry as subdivision objects.
    /// </summary>
    public class UIRevEngCommands
    {
        #region Private Members

        /// <summary>The reference measurement distance command</summary>
        private static RibbonCommand distanceToReferenceCommand;

        /// <summary>This command takes an existing brep attaches it to a selected controlling NURBS subd (ie BrepConstraint) from a selected list of sub-d surfaces.</summary>
        private static RibbonCommand createBrepConstraintCommand;

        /// <summary>Toggles the z-buffer of the editing object.</summary>
        private static RibbonCommand enableZBufferCommand;

        /// <summary>The mesh offset command.</summary>
        private static RibbonCommand meshOffsetCmd;

        /// <summary>The mesh re-triangulate command.</summary>
        private static RibbonCommand meshReTriangulateCmd;

        /// <summary>The quad wrap mesh command.</summary>
        private static RibbonCommand quadWrapMeshCmd;

        /// <summary>The add interpolation (shrink wrap) mesh command.</summary>
        private static RibbonCommand shrinkWrapMeshCmd;

        /// <summary>The update shrink wrap mesh command.</summary>
        private static RibbonCommand updateShrinkWrapMeshCmd;

        /// <summary>The command for the advanced tools group.</summary>
        private static RibbonCommand advancedToolsGroupCommand;

        /// <summary>This removes all reference constraints from selected vertices.</summary>
        private static RibbonCommand removeReferenceConstraintCommand;

        /// <summary>This removes all reference constraints.</summary>
        private static RibbonCommand removeAllReferenceConstraintCommand;

        /// <summary>This adds reference constraints to the selection.</summary>
        private static RibbonCommand addReferenceConstraintCommand;

        /// <summary>This removes the interpolation mesh.</summary>
        private static RibbonCommand removeInterpolationMeshCmd;

        /// <summary>This hides or shows the reference mesh.</summary>
        private static RibbonCommand hideOrShowRefGeomCommand;

        /// <summary>
        /// The draw edges command.
        /// </summary>
        private static RibbonCommand drawEdgesCommand;

        /// <summary>
        /// The create edges command.
        /// </summary>
        private static RibbonCommand createEdgesCommand;

        /// <summary>
        /// The face grid command.
        /// </summary>
        private static RibbonCommand faceGridCommand;

        /// <summary>
        /// The create bounding box command.
        /// </summary>
        private static RibbonCommand createBoundingBoxCommand;

        /// <summary>
        /// Called after a bounding box has been created.
        /// </summary>
        public static SetTransparencyCheckedDelegate SetTransparencyChecked;

        /// <summary>
        /// The snap to reference geometry command.
        /// </summary>
        private static RibbonCommand snapToReferenceGeometryCommand;

        /// <summary>
        /// The wrap around command.
        /// </summary>
        private static RibbonCommand wrapAroundCommand;

        /// <summary>
        /// The add to reference mesh command.
        /// </summary>
        private static RibbonCommand addToReferenceMeshCommand;

        /// <summary>
        /// The paint faces command.
        /// </summary>
        private static RibbonCommand paintFacesCommand;

        /// <summary>
        /// The create vertices command.
        /// </summary>
        private static RibbonCommand createVerticesCommand;

        /// <summary>
        /// The toggle reference push back command.
        /// </summary>
        private static RibbonCommand toggleRefPushBackCommand;

        /// <summary>
        /// The refine to mesh command.
        /// </summary>
        private static RibbonCommand refineToMeshCommand;

        /// <summary>
        /// The subdivision smooth command.
        /// </summary>
        private static RibbonCommand subDSmoothCommand;

        /// <summary>
        /// The add mesh open edge constraint command.
        /// </summary>
        private static RibbonCommand addMeshOpenEdgeConstraintCommand;
        #endregion

        #region Accessors
        /// <summary>
        /// Returns sub C3D object poited by currently selected node.
        /// </summary>
        private static VPGATopLevelObjects.VPGASubDObject SubdObject
        {
            get
            {
                // This is re-read on every access, so it always follows the current editing object
                // and gives null for any other type.
                return VPGATopLevelObjects.Global.CurrentEditingObject as VPGATopLevelObjects.VPGASubDObject;
            }
        }

        /// <summary>
        /// Returns the SubDExecutive contained in the currently selected SubD object's ExecutiveContainer.
        /// </summary>
        private static VPGASubObjectCommands.SubDExecutive SubdExecutive
        {
            get
            {
                // A SubD without a model view manager is treated like no SubD. The executive
                // itself is read from the object, not from the manager.
                if (SubdObject == null || SubdObject.SubDModelViewManager == null)
                {
                    return null;
                }

                return SubdObject.SubDExec;
            }
        }

        /// <summary>
        /// Returns currently selected VPGAMeshObject if a VPGAMeshObject is currently selected.
        /// </summary>
        private static VPGATopLevelObjects.VPGAMeshObject MeshObject
        {
            get
            {
                // While a SubD is being edited, the reference geometry is used, and the result is
                // null if that reference is not a mesh. The current editing object is taken as the
                // mesh only when no SubD is being edited.
                if (SubdObject != null)
                {
                    return SubdObject.ReferenceGeometry as VPGATopLevelObjects.VPGAMeshObject;
                }
                else
                {
                    return VPGATopLevelObjects.Global.CurrentEditingObject as VPGATopLevelObjects.VPGAMeshObject;
                }
            }
        }
        #endregion

        /// <summary>
        /// Initializes the component.
        /// </summary>
        /// <param name="commandBindings">The command bindings.</param>
        public static void InitializeComponent(CommandBindingCollection commandBindings)
        {
            commandBindings.Add(new CommandBinding(UIRevEngCommands.RefineToMeshCommand, UIRevEngCommands.RefineToMesh, UIRevEngCommands.CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.AdvancedToolsGroupCommand, null, UISubDModelingCommands.CanExecuteAnyCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.ToggleRefPushBackCommand, UIRevEngCommands.ToggleRefPushBack, UIRevEngCommands.ToggleRefPushBack_CanExecute));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.CreateEdgesCommand, UIRevEngCommands.CreateEdges, UIRevEngCommands.CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.DrawEdgesRetopoCommand, UIRevEngCommands.DrawEdgesRetopo, UIRevEngCommands.CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.PaintFacesCommand, UIRevEngCommands.PaintFaces, UIRevEngCommands.CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.CreateVerticesCommand, UIRevEngCommands.CreateVertices, UISubDModelingCommands.CanExecuteSubDCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.FaceGridCommand, UIRevEngCommands.FaceGrid, UIRevEngCommands.CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.WrapAroundCommand, UIRevEngCommands.FillGrid, UIRevEngCommands.CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.AddToReferenceMeshCommand, UIRevEngCommands.AddToRefMesh, UIRevEngCommands.CanExecuteRetopoCommandWithFaceSelection));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.CreateBoundingBoxCommand, UIRevEngCommands.CreateBoundingBox, UIRevEngCommands.CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.SnapToReferenceGeometryCommand, UIRevEngCommands.SnapToReferenceGeometry, UIRevEngCommands.CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.CreateBrepConstraintCommand, UIRevEngCommands.CreateNurbsContraintToPolyObjects, UIRevEngCommands.CanCreateNurbsConstraintToPolyObjects));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.UpdateShrinkWrapMeshCmd, UIRevEngCommands.UpdateShrinkWrapMesh, UIRevEngCommands.CanExecuteRetopoCommandWithSubDGeometry));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.ShrinkWrapMeshCmd, UIRevEngCommands.ShrinkWrapMesh, UIRevEngCommands.CanExecuteRetopoCommandWithSubDGeometry));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.QuadWrapMeshCmd, UIRevEngCommands.QuadWrapMesh, UIRevEngCommands.CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.MeshOffsetCommand, UIRevEngCommands.MeshOffset, UIRevEngCommands.CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.MeshReTriangulateCommand, UIRevEngCommands.MeshReTriangulate, UIRevEngCommands.CanExecuteHaveMeshCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.RemoveShrinkWrapCmd, UIRevEngCommands.RemoveInterpolationMesh, UIRevEngCommands.CanExecuteRetopoCommandWithSubDGeometry));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.RemoveReferenceConstraintCommand, UIRevEngCommands.RemoveReferenceConstraint, UIRevEngCommands.CanExecuteAddRefMeshConstraintVertexOrEdgeOrFaceSelection));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.AddReferenceConstraintCommand, UIRevEngCommands.AddReferenceConstraint, UIRevEngCommands.CanExecuteAddRefMeshConstraintVertexOrEdgeOrFaceSelection));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.RemoveAllReferenceConstraintCommand, UIRevEngCommands.RemoveAllReferenceConstraint, UIRevEngCommands.CanExecuteRetopoCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.EnableZBufferCommand, UIRevEngCommands.EnableZBufferCmd, UIRevEngCommands.EnableZBufferCmd_CanExecute));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.HideOrShowReferenceGeometryCmd, UIRevEngCommands.HideOrShowRefGeo, UIRevEngCommands.hideOrShowRefGeom_CanExecute));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.SubDSmoothCommand, UIRevEngCommands.SubDSmooth, UIRevEngCommands.CanExecuteRetopoCommandWithSubDGeometry));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.DistanceToReferenceCommand, UIRevEngCommands.ShowDistanceToReferenceWindow, UIRevEngCommands.CanExecuteDistanceCommand));
            commandBindings.Add(new CommandBinding(UIRevEngCommands.AddMeshOpenEdgeConstraintCommand, UIRevEngCommands.AddMeshOpenEdgeConstraint, UIRevEngCommands.CanExecuteRetopoCommandWithSubDGeometry));
        }

        /// <summary>
        /// Gets the distance to reference command.
        /// </summary>
        public static RibbonCommand DistanceToReferenceCommand
        {
            get
            {
                if (distanceToReferenceCommand == null)
                {
                    // The command is created on first access and cached, so every binding and
                    // ribbon control refers to the same instance.
                    distanceToReferenceCommand = new RibbonCommand("DistanceToReferenceCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.DistanceToReferenceCommand, "pack://application:,,,/Cyborg3D;component/Resources/S_DistanceDisplay_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_DistanceDisplay_24.png", Strings.CommandStrings.Tip_DistanceToReferenceCommand);
                }

                return distanceToReferenceCommand;
            }
        }

        /// <summary>
        /// Gets the create brep constraint command.
        /// </summary>
        public static RibbonCommand CreateBrepConstraintCommand
        {
            get
            {
                if (createBrepConstraintCommand == null)
                {
                    createBrepConstraintCommand = new RibbonCommand("CreateBrepConstraintCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.CreateBrepConstraint, "pack://application:,,,/Cyborg3D;component/Resources/Brep_To_Subd_32.png", "pack://application:,,,/Cyborg3D;component/Resources/Brep_To_Subd_24.png", "Create Brep Constraints to Selected Polygon Objects");
                }

                return createBrepConstraintCommand;
            }
        }

        /// <summary>
        /// Gets the Brep and SubD objects associated w/ nodes that are currently seleced
        /// </summary>
        /// <param name="brepObjs">Receives the selected Brep objects</param>
        /// <param name="subDObjs">Receives the selected SubD objects</param>
        private static void GetBrepSubDObjectsFromSelectedGraphicNodes(IwTArray<VPGATopLevelObjects.VPGABrepObject> brepObjs, IwTArray<VPGATopLevelObjects.VPGASubDObject> subDObjs)
        {
            // Both output arrays are cleared first, so callers can pass reused arrays and get only
            // the current selection back.
            brepObjs.ReSet();
            subDObjs.ReSet();
            IwTArray<VPGATopLevelObjects.GraphicObject> graphicObjs = VPGATopLevelObjects.Global.OpenContext.ObjectExec.GetSelectedGraphicObjects();
            // When there is no selection both arrays stay empty, which leaves the callers' size
            // checks false.
            if (graphicObjs == null)
            {
                return;
            }

            int numSelObjs = graphicObjs.Size;
            for (int i = 0; i < numSelObjs; i++)
            {
                VPGATopLevelObjects.GraphicObject graphicObj = graphicObjs[i];
                VPGATopLevelObjects.VPGABrepObject brepObj = graphicObj as VPGATopLevelObjects.VPGABrepObject;
                if (brepObj != null)
                {
                    brepObjs.Add(brepObj);
                    // An object that casts to a Brep object is not tested as a SubD. Objects of
                    // any other type are skipped.
                    continue;
                }

                VPGATopLevelObjects.VPGASubDObject subDObj = graphicObj as VPGATopLevelObjects.VPGASubDObject;
                if (subDObj != null)
                {
                    subDObjs.Add(subDObj);
                }
            }
        }

        /// <summary>
        /// Checks whether it is okay to add or remove reference mesh constraints on the current selection
        /// </summary>
        /// <param name="sender">derived UI Command </param>
        /// <param name="e">Command Parameters</param>
        public static void CanExecuteAddRefMeshConstraintVertexOrEdgeOrFaceSelection(object sender, CanExecuteRoutedEventArgs e)
        {
            // The event starts out unhandled and disabled. Every early return therefore leaves the
            // command disabled and lets the routed event go on to other handlers.
            e.Handled = false;
            e.CanExecute = false;

            // Make sure we have a SubD open and a selection
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }

            VPGASubObjectCommands.AbstractPolySelection selection = SubdObject.SubDExec.CurrentSelection;
            if (selection == null)
            {
                return;
            }

            // An empty selection disables the command even when a selection object exists.
            if (selection.GetSelectionCount() == 0)
            {
                return;
            }

            // Only allow this command if we are currently in SubDSelectionMode.
            VPGATopLevelObjects.AbstractCmdMode cmdMode = SubdObject.CommandModeManager.CurrentCommandMode;
            // The command is enabled only in sub-object selection mode. While a drawing or other
            // mode is pushed, it stays disabled.
            if (!(cmdMode is VPGATopLevelObjects.VPGASubObjectSelectionCmdMode))
            {
                return;
            }

            // The reference mesh mode flag is the last gate, and only it sets Handled, which stops
            // further routing.
            if (SubdObject.inRefMeshMode)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Checks whether it is okay to execute the retopo command if there is a vertex, edge or face selection
        /// </summary>
        /// <param name="sender">derived UI Command </param>
        /// <param name="e">Command Parameters</param>
        public static void CanExecuteRetopoCommandWithVertexOrEdgeOrFaceSelection(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            // Make sure we have a SubD open and a selection
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }

            VPGASubObjectCommands.AbstractPolySelection selection = SubdObject.SubDExec.CurrentSelection;
            if (selection == null)
            {
                return;
            }

            if (selection.GetSelectionCount() == 0)
            {
                return;
            }

            // Only allow this command if we are currently in SubDSelectionMode.
            VPGATopLevelObjects.AbstractCmdMode cmdMode = SubdObject.CommandModeManager.CurrentCommandMode;
            if (!(cmdMode is VPGATopLevelObjects.VPGASubObjectSelectionCmdMode))
            {
                return;
            }

            if (SubdObject.inRefMeshMode)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Checks if distance command can be executed.
        /// </summary>
        /// <param name="sender">object </param>
        /// <param name="e">command parameters.</param>
        public static void CanExecuteDistanceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            // Make sure we have a SubD open
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }

            // Reference geometry of any type enables the distance command, and the current command
            // mode is not checked.
            if (SubdObject.ReferenceGeometry != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Checks whether a mesh object is available
        /// </summary>
        /// <param name="sender">object </param>
        /// <param name="e">command parameters.</param>
        public static void CanExecuteHaveMeshCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            // MeshObject also resolves when no SubD is being edited but the editing object is
            // itself a mesh, so this check can pass without a SubD.
            if (MeshObject == null)
            {
                return;
            }

            e.Handled = true;
            e.CanExecute = true;

            return;
        }

        /// <summary>
        /// Checks if the retopo operation can be performed on the controlling mesh
        /// </summary>
        /// <param name="sender">object </param>
        /// <param name="e">command parameters.</param>
        public static void CanExecuteRetopoCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            // Make sure we have a SubD open
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }

            // Only allow this command if we are currently in SubDSelectionMode.
            VPGATopLevelObjects.AbstractCmdMode cmdMode = SubdObject.CommandModeManager.CurrentCommandMode;
            if (!(cmdMode is VPGATopLevelObjects.VPGASubObjectSelectionCmdMode))
            {
                return;
            }

            // Unlike the selection-based checks, this one needs only reference geometry of any
            // type. It does not require the reference mesh mode flag or a selection.
            if (SubdObject.ReferenceGeometry != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Checks whether it is okay to execute the retopo command if there is a face selection
        /// </summary>
        /// <param name="sender">object </param>
        /// <param name="e">command parameters.</param>
        public static void CanExecuteRetopoCommandWithFaceSelection(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            // Make sure we have a SubD open and a selection
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }

            // The cast to PolyFaceSelection means a vertex or edge selection gives null here and
            // leaves the command disabled.
            VPGASubObjectCommands.PolyFaceSelection selection = SubdObject.SubDExec.CurrentSelection as VPGASubObjectCommands.PolyFaceSelection;
            if (selection == null)
            {
                return;
            }

            if (selection.GetSelectionCount() == 0)
            {
                return;
            }

            // Only allow this command if we are currently in SubDSelectionMode.
            VPGATopLevelObjects.AbstractCmdMode cmdMode = SubdObject.CommandModeManager.CurrentCommandMode;
            if (!(cmdMode is VPGATopLevelObjects.VPGASubObjectSelectionCmdMode))
            {
                return;
            }

            if (SubdObject.inRefMeshMode)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Checks whether it is okay to execute the retopo command if there is a face or vertex selection
        /// </summary>
        /// <param name="sender">object </param>
        /// <param name="e">command parameters.</param>
        public static void CanExecuteRetopoCommandWithFaceOrVertexSelection(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            // Make sure we have a SubD open and a selection
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }

            // Here the reference mode and the reference geometry are checked before the command
            // mode, and both conditions are required.
            if (!SubdObject.inRefMeshMode || SubdObject.ReferenceGeometry == null)
            {
                return;
            }

            VPGATopLevelObjects.AbstractCmdMode cmdMode = SubdObject.CommandModeManager.CurrentCommandMode;
            if (!(cmdMode is VPGATopLevelObjects.VPGASubObjectSelectionCmdMode))
            {
                return;
            }

            VPGASubObjectCommands.PolyFaceSelection faceSelection = SubdObject.SubDExec.CurrentSelection as VPGASubObjectCommands.PolyFaceSelection;
            // Either a non-empty face selection or a non-empty vertex selection enables the
            // command. An edge selection fails both casts and leaves it disabled.
            if (faceSelection != null && faceSelection.GetSelectionCount() > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }

            VPGASubObjectCommands.PolyVertexSelection vertSelection = SubdObject.SubDExec.CurrentSelection as VPGASubObjectCommands.PolyVertexSelection;
            if (vertSelection != null && vertSelection.GetSelectionCount() > 0)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Checks whether it is okay to execute the retopo command if the control mesh has SubD Geometry
        /// </summary>
        /// <param name="sender">object </param>
        /// <param name="e">command parameters.</param>
        public static void CanExecuteRetopoCommandWithSubDGeometry(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            // Make sure we have a SubD open
            if (SubdObject == null || SubdExecutive == null)
            {
                return;
            }

            // Only allow this command if we are currently in SubDSelectionMode.
            VPGATopLevelObjects.AbstractCmdMode cmdMode = SubdObject.CommandModeManager.CurrentCommandMode;
            if (!(cmdMode is VPGATopLevelObjects.VPGASubObjectSelectionCmdMode))
            {
                return;
            }

            // A control mesh with zero faces disables the command, for example before any faces
            // have been drawn or painted.
            if (SubdObject.SubDExec.ControlMesh.GetPolyFaces().Size == 0)
            {
                return;
            }

            if (SubdObject.ReferenceGeometry != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Checks whether it is okay to execute the create Nurbs constraint command if we have one Brep and at least one SubD object
        /// </summary>
        /// <param name="sender">UIRevEngCommands object</param>
        /// <param name="e">command parameters.</param>
        public static void CanCreateNurbsConstraintToPolyObjects(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            // Collect any selected objects
            IwTArray<VPGATopLevelObjects.VPGABrepObject> selBrepObjs = new IwTArray<VPGATopLevelObjects.VPGABrepObject>();
            IwTArray<VPGATopLevelObjects.VPGASubDObject> selSubDObjs = new IwTArray<VPGATopLevelObjects.VPGASubDObject>();
            GetBrepSubDObjectsFromSelectedGraphicNodes(selBrepObjs, selSubDObjs);

            // The command needs exactly one Brep and at least one SubD. One Brep with three SubD
            // objects enables it, while two Breps or no SubD disables it. Other selected object
            // types are ignored.
            if (selBrepObjs.Size == 1 && selSubDObjs.Size >= 1)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Executes the create Nurbs constraint command if we have one Brep and and one SubD object
        /// </summary>
        /// <param name="sender">object </param>
        /// <param name="e">command parameters.</param>
        public static void CreateNurbsContraintToPolyObjects(object sender, ExecutedRoutedEventArgs e)
        {
            // Collect any selected objects
            VPGATopLevelObjects.Global.OpenContext.ObjectExec.GetSelectedGraphicObjects();
            IwTArray<VPGATopLevelObjects.VPGABrepObject> selBrepObjs = new IwTArray<VPGATopLevelObjects.VPGABrepObject>();
            IwTArray<VPGATopLevelObjects.VPGASubDObject> selSubDObjs = new IwTArray<VPGATopLevelObjects.VPGASubDObject>();
            GetBrepSubDObjectsFromSelectedGraphicNodes(selBrepObjs, selSubDObjs);

            // Verify selections
            if (selBrepObjs.Size != 1 && selSubDObjs.Size != 1)
            {
                IwAssert.Fails();
                return;
            }

            // Only the first Brep and the first SubD in the collected arrays are used. If several
            // SubD objects are selected, only the first one receives the constraint.
            VPGATopLevelObjects.VPGABrepObject brepObj = selBrepObjs.FirstElement;
            VPGATopLevelObjects.VPGASubDObject subdObj = selSubDObjs.FirstElement;

            // Init current brep
            var currentBrep = brepObj.BrepExec.Brep;

            // Un-draw Brep
            brepObj.HideFaces = false;
            // The display flags are reset first so the Brep's display state is known before its
            // faces are hidden again.
            brepObj.HideEdges = false;
            brepObj.HideVertices = false;
            brepObj.SurfaceInfoDisplay = VPGATopLevelObjects.SurfaceInfoDisplayType.kSurfVertex;

            // Hide Brep Object
            brepObj.HideFaces = true;

            // Associate the BrepObject with the SubD object's BrepConstraint
            subdObj.ReferenceGeometry = brepObj;
            // The Brep stays visible as the SubD's reference geometry even though its own faces
            // are hidden.
            subdObj.HideReferenceGeometry = false;
            // The constraint flag is set and the constraint Brep is assigned before ConstraintBrep
            // is read on the next line. The IDs are then assigned to the topology of the Brep just
            // set.
            subdObj.SubDExec.IsConstrainedToReferenceGeometry = true;
            subdObj.SetConstraintBrep(brepObj.BrepExec.Brep);
            subdObj.SubDExec.ConstraintBrep.IDMappersAssignIDsToNewTopology();
            // The Brep object is taken out of the scene container after the association. It stays
            // reachable through subdObj.ReferenceGeometry.
            VPGATopLevelObjects.Global.OpenContext.GraphicObjContainer.RemoveChild(brepObj);
        }

        /// <summary>
        /// Gets the enable Z buffer command.
        /// </summary>
        public static RibbonCommand EnableZBufferCommand
        {
            get
            {
                if (enableZBufferCommand == null)
                {
                    enableZBufferCommand = new RibbonCommand("EnableZBuff", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), "EnableZBuff", "pack://application:,,,/Cyborg3D;component/Resources/Flatten_24.png", "pack://application:,,,/Cyborg3D;component/Resources/Flatten_24.png", Strings.CommandStrings.UISubDMod_Tip_HideOrShowRefGeom);
                }

                return enableZBufferCommand;
            }
        }

        /// <summary>
        /// Execute the enable z-buffer command
        /// </summary>
        /// <param name="sender">derived UI Command </param>
        /// <param name="e">Command Parameters</param>
        public static void EnableZBufferCmd(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
            {
                return;
            }

            // The z-buffer flag is toggled, and all views are repainted to show the change.
            SubdObject.ZBufferEnabled = !SubdObject.ZBufferEnabled;
            VPGATopLevelObjects.Global.RepaintAllViews();
            return;
        }

        /// <summary>
        /// Checks whether it is okay to start the enable z-buffer command
        /// </summary>
        /// <param name="sender">derived UI Command </param>
        /// <param name="e">Command Parameters</param>
        private static void EnableZBufferCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ActiproSoftware.Windows.Controls.Ribbon.Input.ICheckableCommandParameter parameter = e.Parameter as ICheckableCommandParameter;

            if (e.Command == UIRevEngCommands.EnableZBufferCommand)
            {
                e.Handled = true;
                e.CanExecute = true;
                if ((parameter != null) && (SubdObject != null))
                {
                    parameter.Handled = true;
                    parameter.IsChecked = !SubdObject.ZBufferEnabled;
                }
            }
            else
            {
                e.Handled = false;
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// Gets the mesh offset command.
        /// </summary>
        public static RibbonCommand MeshOffsetCommand
        {
            get
            {
                if (meshOffsetCmd == null)
                {
                    meshOffsetCmd = new RibbonCommand("MeshOffsetCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.MeshOffset, "pack://application:,,,/Cyborg3D;component/Resources/S_ShrinkWrap_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ShrinkWrap_24.png", Strings.CommandStrings.UIMesh_Tip_MeshOffset);
                }

                return meshOffsetCmd;
            }
        }

        /// <summary>
        /// Apply the mesh offset modifier.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="T:System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        public static void MeshOffset(object sender, ExecutedRoutedEventArgs e)
        {
            // Because SubdObject is non-null, MeshObject here is the SubD's reference geometry. A
            // non-mesh reference therefore ends the command without any action.
            if (SubdObject == null || MeshObject == null)
            {
                return;
            }

            // The offset is done by the pushed command mode, and this handler returns as soon as
            // the mode is on the stack.
            SubdObject.CommandModeManager.PushCommandMode<VPGACoreMesh.MeshOffsetCmdMode>();

            return;
        }

        /// <summary>
        /// Gets the mesh re-triangulate command.
        /// </summary>
        public static RibbonCommand MeshReTriangulateCommand
        {
            get
            {
                if (meshReTriangulateCmd == null)
                {
                    meshReTriangulateCmd = new RibbonCommand("MeshReTriangulateCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.MeshReTriangulate, "pack://application:,,,/Cyborg3D;component/Resources/S_ShrinkWrap_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ShrinkWrap_24.png", Strings.CommandStrings.UIMesh_Tip_MeshReTriangulate);
                }

                return meshReTriangulateCmd;
            }
        }

        /// <summary>
        /// Apply the mesh re-triangulation modifier.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="T:System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        public static void MeshReTriangulate(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null || MeshObject == null)
            {
                return;
            }

            // The re-triangulation is done by the pushed command mode, and this handler returns
            // straight after the push.
            SubdObject.CommandModeManager.PushCommandMode<VPGACoreMesh.MeshReTriangulateCmdMode>();

            return;
        }

        /// <summary>
        /// Gets the quad wrap mesh command.
        /// </summary>
        public static RibbonCommand QuadWrapMeshCmd
        {
            get
            {
                if (quadWrapMeshCmd == null)
                {
                    quadWrapMeshCmd = new RibbonCommand("QuadWrapMeshCmd", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.QuadWrap, "pack://application:,,,/Cyborg3D;component/Resources/S_ShrinkWrap_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ShrinkWrap_24.png", Strings.CommandStrings.UISubDMod_Tip_QuadWrap);
                }

                return quadWrapMeshCmd;
            }
        }

        /// <summary>
        /// Quad wrap a mesh.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="T:System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        public static void QuadWrapMesh(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
            {
                return;
            }

            // The confirmation appears only when the control mesh already has faces. An empty
            // control mesh goes straight to the wrap, and declining returns before any change is
            // made.
            if (SubdObject.SubDExec.ControlMesh.GetNumberPolyFaces() > 0)
            {
                if (!VPGASubObjectCommands.GlobalFramework.UICallback.DisplayQuestionMessage("Note that this operation is not UNDOable.  Quad Wrap will replace all existing faces.  Should we proceed?", string.Empty))
                {
                    return;
                }
            }

            // The invalidate and repaint run after the push so the views reflect whatever the mode
            // did on entry.
            SubdObject.CommandModeManager.PushCommandMode<VPGACoreSubD.SubDCommandModes.QuadWrapMeshCmdMode>();
            SubdObject.Invalidate(VPGAValidation.kValidateAll);
            VPGATopLevelObjects.Global.RepaintAllViews();
        }

        /// <summary>
        /// Gets the shrink wrap mesh command.
        /// </summary>
        public static RibbonCommand ShrinkWrapMeshCmd
        {
            get
            {
                if (shrinkWrapMeshCmd == null)
                {
                    shrinkWrapMeshCmd = new RibbonCommand("AddInterpolationMesh", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.AddInterpolation, "pack://application:,,,/Cyborg3D;component/Resources/S_ShrinkWrap_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ShrinkWrap_24.png", Strings.CommandStrings.UISubDMod_Tip_AddInterpolation);
                }

                return shrinkWrapMeshCmd;
            }
        }

        /// <summary>
        /// Shrink wrap a mesh.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="T:System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        public static void ShrinkWrapMesh(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
            {
                return;
            }

            // The busy cursor covers only the synchronous push. The default cursor is restored as
            // soon as the push returns.
            VPGASubObjectCommands.GlobalFramework.UICallback.SetBusyCursor();

            SubdObject.CommandModeManager.PushCommandMode<VPGACoreSubD.SubDCommandModes.VPGAAcceptShrinkWrapCmdMode>();

            VPGASubObjectCommands.GlobalFramework.UICallback.SetDefaultCursor();
            return;
        }

        /// <summary>
        /// Gets the update shrink wrap mesh command.
        /// </summary>
        public static RibbonCommand UpdateShrinkWrapMeshCmd
        {
            get
            {
                if (updateShrinkWrapMeshCmd == null)
                {
                    updateShrinkWrapMeshCmd = new RibbonCommand("UpdateShrinkWrapMeshCmd", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.UpdateShrinkWrap, "pack://application:,,,/Cyborg3D;component/Resources/S_ShrinkWrap_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ShrinkWrap_24.png", Strings.CommandStrings.UISubDMod_Tip_UpdateShrinkWrap);
                }

                return updateShrinkWrapMeshCmd;
            }
        }

        /// <summary>
        /// Update shrink wrap a mesh.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="T:System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        public static void UpdateShrinkWrapMesh(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
            {
                return;
            }

            VPGASubObjectCommands.GlobalFramework.UICallback.SetBusyCursor();

            // A throw-away accept mode is created and its command sent directly, without pushing
            // it onto the command mode manager. It is disposed at once, so nothing of it stays
            // active afterwards.
            VPGACoreSubD.SubDCommandModes.VPGAAcceptShrinkWrapCmdMode accept = new VPGACoreSubD.SubDCommandModes.VPGAAcceptShrinkWrapCmdMode();
            accept.PublicSendCommand();
            accept.Dispose();
            VPGASubObjectCommands.GlobalFramework.UICallback.SetDefaultCursor();
            return;
        }

        /// <summary>
        /// Gets the advanced tools group command.
        /// </summary>
        public static RibbonCommand AdvancedToolsGroupCommand
        {
            get
            {
                if (advancedToolsGroupCommand == null)
                {
                    // This command is bound with no executed handler, so it only enables the
                    // advanced tools group through its CanExecute.
                    advancedToolsGroupCommand = new RibbonCommand("Adv. Tools Group", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.AdvancedTools, "pack://application:,,,/Cyborg3D;component/Resources/S_FaceGrid_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_FaceGrid_24.png", Strings.CommandStrings.UISubDMod_Tip_AlignCoplanar);
                }

                return advancedToolsGroupCommand;
            }
        }

        /// <summary>
        /// Removes the reference constraint on the selected vertex.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        public static void RemoveReferenceConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
            {
                return;
            }

            // Create and send the command.
            new VPGASubObjectCommands.TopoRemoveReferenceMeshConstraint(SubdExecutive).Send();

            // This is a narrower invalidation (evaluation and limit shell) than the full one used
            // by the other constraint commands.
            SubdObject.Invalidate(VPGAValidation.kValidateEvaluation | VPGAValidation.kValidateGeomLimitShell);
            VPGATopLevelObjects.Global.RepaintAllViews();
        }

        /// <summary>
        /// Gets the remove reference constraint command.
        /// </summary>
        public static RibbonCommand RemoveReferenceConstraintCommand
        {
            get
            {
                if (removeReferenceConstraintCommand == null)
                {
                    removeReferenceConstraintCommand = new RibbonCommand("RemoveReferenceConstraintCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.RemoveReferenceConstraint, "pack://application:,,,/Cyborg3D;component/Resources/S_RemoveConstraint_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_RemoveConstraint_24.png", Strings.CommandStrings.UISubDMod_Tip_RemoveReferenceConstraint);
                }

                return removeReferenceConstraintCommand;
            }
        }

        /// <summary>
        /// Removes all reference constraints.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        public static void RemoveAllReferenceConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
            {
                return;
            }

            // Create and send the command.
            new VPGASubObjectCommands.TopoRemoveAllReferenceMeshConstraint(SubdExecutive).Send();

            // Removing every constraint can change the whole object, so all cached data is
            // invalidated.
            SubdObject.Invalidate(VPGAValidation.kValidateAll);
            VPGATopLevelObjects.Global.RepaintAllViews();
        }

        /// <summary>
        /// Gets the remove all reference constraints command.
        /// </summary>
        public static RibbonCommand RemoveAllReferenceConstraintCommand
        {
            get
            {
                if (removeAllReferenceConstraintCommand == null)
                {
                    removeAllReferenceConstraintCommand = new RibbonCommand("RemoveAllReferenceConstraintCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.RemoveAllReferenceConstraints, "pack://application:,,,/Cyborg3D;component/Resources/remove_constraint_24.png", "pack://application:,,,/Cyborg3D;component/Resources/remove_constraint_24.png", Strings.CommandStrings.UISubDMod_Tip_RemoveReferenceConstraint);
                }

                return removeAllReferenceConstraintCommand;
            }
        }

        /// <summary>
        /// Add reference constraints on the selected vertex.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        public static void AddReferenceConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
            {
                return;
            }

            // Create and send the command.
            new VPGASubObjectCommands.TopoSetReferenceMeshConstraint(SubdExecutive).Send();

            // All cached data is invalidated after the constraint is set.
            SubdObject.Invalidate(VPGAValidation.kValidateAll);
            VPGATopLevelObjects.Global.RepaintAllViews();
        }

        /// <summary>
        /// Gets the add reference constraint command.
        /// </summary>
        public static RibbonCommand AddReferenceConstraintCommand
        {
            get
            {
                if (addReferenceConstraintCommand == null)
                {
                    addReferenceConstraintCommand = new RibbonCommand("AddReferenceConstraintCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.AddReferenceConstraint, "pack://application:,,,/Cyborg3D;component/Resources/S_AddConstraint_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_AddConstraint_24.png", Strings.CommandStrings.UISubDMod_Tip_AddReferenceConstraint);
                }

                return addReferenceConstraintCommand;
            }
        }

        /// <summary>
        /// Gets the clear shrink wrap command.
        /// </summary>
        public static RibbonCommand RemoveShrinkWrapCmd
        {
            get
            {
                if (removeInterpolationMeshCmd == null)
                {
                    removeInterpolationMeshCmd = new RibbonCommand("RemoveInterpolationMeshCmd", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.RemoveInterpolation, "pack://application:,,,/Cyborg3D;component/Resources/S_ClearShrinkWrap_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_ClearShrinkWrap_24.png", Strings.CommandStrings.UISubDMod_Tip_RemoveInterpolation);
                }

                return removeInterpolationMeshCmd;
            }
        }

        /// <summary>
        /// Removes the shrink wrap mesh.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        public static void RemoveInterpolationMesh(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
            {
                return;
            }

            // Sending a null tweak table through the executive's edit command removes the
            // interpolation mesh.
            new VPGASubObjectCommands.BrepTweakTableEditCmd(SubdObject.SubDExec) { NewBrepTweakTable = null }.Send();

            SubdObject.Invalidate(VPGAValidation.kValidateAll);
            // The display switches to the control mesh after the interpolation mesh is removed.
            SubdObject.DisplayMode = VPGATopLevelObjects.DisplayMode.DRAW_CONTROLLING_MESH;

            VPGATopLevelObjects.Global.RepaintAllViews();
        }

        /// <summary>
        /// Gets the hide reference geometry command.
        /// </summary>
        public static RibbonCommand HideOrShowReferenceGeometryCmd
        {
            get
            {
                if (hideOrShowRefGeomCommand == null)
                {
                    hideOrShowRefGeomCommand = new RibbonCommand("HideRefGeom", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), "Hide Ref Geom", "pack://application:,,,/Cyborg3D;component/Resources/S_Toggle_Ref_Mesh.png", "pack://application:,,,/Cyborg3D;component/Resources/S_Toggle_Ref_Mesh.png", Strings.CommandStrings.UISubDMod_Tip_HideOrShowRefGeom);
                }

                return hideOrShowRefGeomCommand;
            }
        }

        /// <summary>
        /// Execute the hide or show command.
        /// </summary>
        /// <param name="sender">derived UI Command </param>
        /// <param name="e">Command Parameters</param>
        public static void HideOrShowRefGeo(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
            {
                return;
            }

            // Besides the repaint, the object and history viewer is refreshed so it shows the new
            // hidden state.
            SubdObject.HideReferenceGeometry = !SubdObject.HideReferenceGeometry;
            VPGASubObjectCommands.GlobalFramework.UICallback.RefreshObjectAndHistoryViewer();
            VPGATopLevelObjects.Global.RepaintAllViews();
            return;
        }

        /// <summary>
        /// Checks whether it is okay to start the hide or show command
        /// </summary>
        /// <param name="sender">derived UI Command </param>
        /// <param name="e">Command Parameters</param>
        private static void hideOrShowRefGeom_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ActiproSoftware.Windows.Controls.Ribbon.Input.ICheckableCommandParameter parameter = e.Parameter as ICheckableCommandParameter;

            // This handler answers only for its own command. For any other command it reports
            // disabled and unhandled.
            if (e.Command == UIRevEngCommands.HideOrShowReferenceGeometryCmd)
            {
                e.Handled = true;
                e.CanExecute = true;
                if ((parameter != null) && (SubdObject != null))
                {
                    parameter.Handled = true;
                    // The checked state is the inverse of the hidden flag, so a ticked button
                    // means the reference geometry is shown. The parameter is null when the
                    // request does not come from a checkable control.
                    parameter.IsChecked = !SubdObject.HideReferenceGeometry;
                }
            }
            else
            {
                e.Handled = false;
                e.CanExecute = false;
            }

            return;
        }

        /// <summary>
        /// Draws the edges retopo command.
        /// </summary>
        public static void DrawEdgesRetopo(object sender, ExecutedRoutedEventArgs e)
        {
            // This direct cast depends on the binding's CanExecuteRetopoCommand, which enables the
            // command only when the editing object is a SubD.
            VPGATopLevelObjects.VPGASubDObject subdObject = (VPGATopLevelObjects.VPGASubDObject)VPGATopLevelObjects.Global.CurrentEditingObject;

            subdObject.DisplayMode = VPGATopLevelObjects.DisplayMode.DRAW_CONTROLLING_MESH;
            VPGASubObjectCommands.GlobalFramework.UICallback.ConnectDuplicateUI(Strings.CommandLabels.DisplayControlMesh);

            subdObject.HighlightSubDMesh = false;
            subdObject.HideEdges = false;
            // Snapping is set to points on the reference before the mode is pushed, so drawn
            // points land on the reference geometry from the first click.
            subdObject.SnappingParameters = new VPGATopLevelObjects.IwSnappingParameters(VPGATopLevelObjects.IwSnappingConstraintType.kPointOnReference);

            // Wireframe is switched on only for the active viewport.
            VPGATopLevelObjects.Global.ActiveViewport.DisplayWireframe = true;

            if (subdObject != null)
            {
                subdObject.CommandModeManager.PushCommandMode<VPGACoreSubD.VPGADrawPolyEdgesCmdMode>();
            }
        }

        /// <summary>
        /// Gets the draw edges retopo command.
        /// </summary>
        public static RibbonCommand DrawEdgesRetopoCommand
        {
            get
            {
                if (drawEdgesCommand == null)
                {
                    drawEdgesCommand = new RibbonCommand("DrawEdgesCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.DrawEdges, "pack://application:,,,/Cyborg3D;component/Resources/S_DrawEdges_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_DrawEdges_24.png", Strings.CommandStrings.UISubDMod_Tip_DrawEdgesOnRefGeom);
                }

                return drawEdgesCommand;
            }
        }

        /// <summary>
        /// Executes the create edges command.
        /// </summary>
        public static void CreateEdges(object sender, ExecutedRoutedEventArgs e)
        {
            // The setup matches the draw edges command, and only the pushed mode differs.
            VPGATopLevelObjects.VPGASubDObject subdObject = (VPGATopLevelObjects.VPGASubDObject)VPGATopLevelObjects.Global.CurrentEditingObject;

            subdObject.DisplayMode = VPGATopLevelObjects.DisplayMode.DRAW_CONTROLLING_MESH;

            VPGASubObjectCommands.GlobalFramework.UICallback.ConnectDuplicateUI(Strings.CommandLabels.DisplayControlMesh);

            subdObject.HighlightSubDMesh = false;
            subdObject.HideEdges = false;
            subdObject.SnappingParameters = new VPGATopLevelObjects.IwSnappingParameters(VPGATopLevelObjects.IwSnappingConstraintType.kPointOnReference);
            VPGATopLevelObjects.Global.ActiveViewport.DisplayWireframe = true;

            if (subdObject != null)
            {
                subdObject.CommandModeManager.PushCommandMode<VPGACoreSubD.VPGACreatePolyEdgesCmdMode>();
            }
        }

        /// <summary>
        /// Gets the create edges command.
        /// </summary>
        public static RibbonCommand CreateEdgesCommand
        {
            get
            {
                if (createEdgesCommand == null)
                {
                    createEdgesCommand = new RibbonCommand("CreateEdgesCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.CreateEdges, "pack://application:,,,/Cyborg3D;component/Resources/create_edge_32.png", "pack://application:,,,/Cyborg3D;component/Resources/create_edge_24.png", "Create edges");
                }

                return createEdgesCommand;
            }
        }

        /// <summary>
        /// Gets the face grid command.
        /// </summary>
        public static RibbonCommand FaceGridCommand
        {
            get
            {
                if (faceGridCommand == null)
                {
                    faceGridCommand = new RibbonCommand("FaceGridCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.FaceGrid, "pack://application:,,,/Cyborg3D;component/Resources/S_FaceGrid_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_FaceGrid_24.png", Strings.CommandStrings.UISubDMod_Tip_CreateFaceGrid);
                }

                return faceGridCommand;
            }
        }

        /// <summary>
        /// Execute the face grid command.
        /// </summary>
        /// <param name="sender">derived UI Command </param>
        /// <param name="e">Command Parameters</param>
        public static void FaceGrid(object sender, ExecutedRoutedEventArgs e)
        {
            // Unlike the drawing commands, no display mode, snapping or wireframe is set before
            // the grid mode starts.
            VPGATopLevelObjects.VPGASubDObject subdObject = (VPGATopLevelObjects.VPGASubDObject)VPGATopLevelObjects.Global.CurrentEditingObject;

            if (subdObject != null)
            {
                subdObject.CommandModeManager.PushCommandMode<VPGACoreSubD.VPGAFaceGridCmdMode>();
            }
        }

        /// <summary>
        /// Gets the create bounding box command.
        /// </summary>
        public static RibbonCommand CreateBoundingBoxCommand
        {
            get
            {
                if (createBoundingBoxCommand == null)
                {
                    createBoundingBoxCommand = new RibbonCommand("CreateBoundingBoxCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.CreateBoundingBox, "pack://application:,,,/Cyborg3D;component/Resources/S_BoundingBox_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_BoundingBox_24.png", Strings.CommandStrings.Tip_CreateBoxAroundRef);
                }

                return createBoundingBoxCommand;
            }
        }

        /// <summary>
        /// Executes the create bounding box command
        /// </summary>
        /// <param name="sender">object </param>
        /// <param name="e">command parameters.</param>
        public static void CreateBoundingBox(object sender, ExecutedRoutedEventArgs e)
        {
            VPGATopLevelObjects.VPGASubDObject subdObj = VPGATopLevelObjects.Global.CurrentEditingObject as VPGATopLevelObjects.VPGASubDObject;
            VPGATopLevelObjects.VPGAMeshObject refMesh = subdObj.ReferenceGeometry as VPGATopLevelObjects.VPGAMeshObject;
            if (refMesh == null)
            {
                return;
            }

            IwExtent3d boundBox = refMesh.LocalBoundingBox;

            // The box is built from the reference mesh's local bounding box, not its world extent.
            IwVector3d maxPnt = boundBox.Max;
            IwVector3d minPnt = boundBox.Min;

            subdObj.DisplayMode = VPGATopLevelObjects.DisplayMode.DRAW_CONTROLLING_MESH;

            // Double check that the box tol is set
            double sizeToleranceBox = 1e-08 * (maxPnt - minPnt).Length();
            IwPolyBrep controlMesh = subdObj.SubDExec.ControlMesh;
            double xSize = maxPnt.x - minPnt.x;
            double ySize = maxPnt.y - minPnt.y;
            double zSize = maxPnt.z - minPnt.z;

            // Create
            IwPolyBrep boxBrep = null;
            // The placement origin is the minimum corner, so a box of the computed sizes spans
            // exactly the reference mesh's local bounding box.
            IwAxis2Placement origPlacement = new IwAxis2Placement(minPnt);
            IwTArray<IwPolyFace> faceList = new IwTArray<IwPolyFace>();

            controlMesh.GetPolyFaces(faceList);

            double myTolerance = controlMesh.Tolerance;
            // An empty control mesh has no tolerance of its own to match, so the box uses one
            // derived from the reference size instead. A diagonal from (0,0,0) to (3,4,0) has
            // length 5, which gives 5e-8. Otherwise the box takes the control mesh tolerance so
            // its faces agree with the existing ones.
            if (faceList.Size == 0)
            {
                myTolerance = sizeToleranceBox;
            }

            IwPolyBrep.CreateBox(myTolerance, xSize, ySize, zSize, origPlacement, ref boxBrep, null);
            IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace> changedFaceList = boxBrep.GetPolyFaces();
            // The box faces are moved into the control mesh, and boxBrep is not used again after
            // this.
            boxBrep.MoveFaces(changedFaceList, controlMesh);

            // Unique IDs are generated only after the move, so the faces that came from the box
            // get IDs within the control mesh.
            controlMesh.IDMappersGenerateUniqueIDs();

            // This is an optional hook, and it is skipped when no handler has been assigned.
            if (SetTransparencyChecked != null)
            {
                SetTransparencyChecked(sender, e);
            }

            // Both the object and its executive are invalidated so that both rebuild from the new
            // faces.
            subdObj.Invalidate(VPGAValidation.kValidateAll);
            subdObj.SubDExec.Invalidate(VPGAValidation.kValidateAll);

            VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Gets the snap to reference geometry command.
        /// </summary>
        public static RibbonCommand SnapToReferenceGeometryCommand
        {
            get
            {
                if (snapToReferenceGeometryCommand == null)
                {
                    snapToReferenceGeometryCommand = new RibbonCommand("SnapToReferenceGeometry", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.SnapToReferenceGeometry, "pack://application:,,,/Cyborg3D;component/Resources/S_SnapToMesh_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_SnapToMesh_24.png", Strings.CommandStrings.UISubDMod_Tip_SnapToRefGeom);
                }

                return snapToReferenceGeometryCommand;
            }
        }

        /// <summary>
        /// Executes the snap to reference geometry command.
        /// </summary>
        /// <param name="sender">object </param>
        /// <param name="e">command parameters.</param>
        public static void SnapToReferenceGeometry(object sender, ExecutedRoutedEventArgs e)
        {
            VPGATopLevelObjects.VPGASubDObject subdObj = VPGATopLevelObjects.Global.CurrentEditingObject as VPGATopLevelObjects.VPGASubDObject;

            if (subdObj != null)
            {
                // Every vertex of the control mesh is snapped, regardless of the current
                // selection.
                new VPGASubObjectCommands.IwSnapAllVerticesToReferenceGeometry(subdObj.SubDExec).Send();

                subdObj.Invalidate(VPGAValidation.kValidateAll);
                VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
            }
        }

        /// <summary>
        /// Gets the wrap Grid around command.
        /// </summary>
        public static RibbonCommand WrapAroundCommand
        {
            get
            {
                if (wrapAroundCommand == null)
                {
                    wrapAroundCommand = new RibbonCommand("WrapAround", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.WrapAround, "pack://application:,,,/Cyborg3D;component/Resources/S_WrapRound_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_WrapRound_24.png", Strings.CommandStrings.Tip_WrapAround);
                }

                return wrapAroundCommand;
            }
        }

        /// <summary>
        /// Starts the wrap around command mode on the editing object.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        public static void FillGrid(object sender, ExecutedRoutedEventArgs e)
        {
            // This is the handler bound to WrapAroundCommand, and it starts the wrap-around mode.
            VPGATopLevelObjects.VPGASubDObject subdObject = (VPGATopLevelObjects.VPGASubDObject)VPGATopLevelObjects.Global.CurrentEditingObject;

            if (subdObject != null)
            {
                subdObject.CommandModeManager.PushCommandMode<VPGACoreSubD.VPGAWrapAroundCmdMode>();
            }
        }

        /// <summary>
        /// Gets the add to reference mesh command.
        /// </summary>
        public static RibbonCommand AddToReferenceMeshCommand
        {
            get
            {
                if (addToReferenceMeshCommand == null)
                {
                    addToReferenceMeshCommand = new RibbonCommand("AddToReferenceMeshCOmmand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.AddToMesh, "pack://application:,,,/Cyborg3D;component/Resources/S_AddToMesh_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_AddToMesh_24.png", Strings.CommandStrings.Tip_AddToRefMesh);
                }

                return addToReferenceMeshCommand;
            }
        }

        /// <summary>
        /// Execute the command to add selected faces to the underlying reference mesh
        /// </summary>
        /// <param name="sender">UIRevEngCommands object</param>
        /// <param name="e">command parameters</param>
        public static void AddToRefMesh(object sender, ExecutedRoutedEventArgs e)
        {
            VPGATopLevelObjects.VPGASubDObject subD = VPGATopLevelObjects.Global.CurrentEditingObject as VPGATopLevelObjects.VPGASubDObject;
            if (subD == null)
            {
                return;
            }

            // The direct use of faceSel relies on the binding.
            // CanExecuteRetopoCommandWithFaceSelection enables this command only for a non-empty
            // PolyFaceSelection in selection mode.
            var faceSel = subD.SubDExec.CurrentSelection as VPGASubObjectCommands.PolyFaceSelection;
            // The shader style is read before the delete, because the clean-up below compares
            // against the style that was active when the command started.
            VPGATopLevelObjects.ShaderDisplayStyle initialShader = subD.ShaderDisplay;

            IwTArray<IwPolyFace> addFaces = faceSel.GetSelectedFaces();
            if (addFaces == null)
            {
                return;
            }

            if (addFaces.Size == 0)
            {
                return;
            }

            VPGATopLevelObjects.VPGAMeshObject meshObject = subD.ReferenceGeometry as VPGATopLevelObjects.VPGAMeshObject;
            if (meshObject == null)
            {
                return;
            }

            int numMeshFaces = meshObject.Mesh.NumberOfFaces;
            int numAddFaces = addFaces.Size;
            IwTArray<int> newFaceIDs = new IwTArray<int>();

            for (int i = 0; i < numAddFaces; i++)
            {
                // IDs are numbered on from the face count read before AddToMesh, so this loop must
                // run first. With 100 reference faces and 3 selected faces the new IDs are 101,
                // 102 and 103. This assumes the appended faces take IDs one past the current
                // count.
                newFaceIDs.Add(numMeshFaces + i + 1);
            }

            if (newFaceIDs.Size > 0)
            {
                VPGASubObjectCommands.MeshFaceSelection newSel = (VPGASubObjectCommands.MeshFaceSelection)VPGASubObjectCommands.AbstractTopologySelection.CreateSelection(meshObject.meshExecutive, VPGASubObjectCommands.TopologyType.FACE);
                // The set name carries only the number of added faces, for example
                // "add_to_mesh_3". Two additions of the same size produce sets with the same name.
                newSel.Name = "add_to_mesh_" + numAddFaces;
                newSel.AddIDArray(newFaceIDs.ToArray());
                meshObject.meshExecutive.SelectionSets.Add(newSel);
                VPGASubObjectCommands.GlobalFramework.UICallback.UpdateSelectionSetList(false, true);
            }

            // The faces are copied into the reference mesh while the face selection is still
            // current. The delete command that follows then removes that same selection from the
            // control mesh.
            meshObject.Mesh.AddToMesh(addFaces);
            meshObject.Invalidate(VPGAValidation.kValidateAll);
            (new VPGASubObjectCommands.TopoDeleteCmd(subD.SubDExec)).Send();
            subD.Invalidate(VPGAValidation.kValidateAll);
            // The curvature or distance window is closed and the shader reset to NONE only when
            // the delete has left the control mesh with no faces. While faces remain, the current
            // display is kept.
            if (subD.SubDExec.ControlMesh.GetPolyFaces().Size == 0)
            {
                if (initialShader == VPGATopLevelObjects.ShaderDisplayStyle.CURVATURE)
                {
                    VPGASubObjectCommands.GlobalFramework.UICallback.CloseCurvatureDisplayWindow();
                    subD.ShaderDisplay = VPGATopLevelObjects.ShaderDisplayStyle.NONE;
                }

                if (initialShader == VPGATopLevelObjects.ShaderDisplayStyle.DISTANCE)
                {
                    VPGASubObjectCommands.GlobalFramework.UICallback.CloseDistanceDisplayWindow();
                    subD.ShaderDisplay = VPGATopLevelObjects.ShaderDisplayStyle.NONE;
                }
            }

            VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Gets the paint faces command.
        /// </summary>
        public static RibbonCommand PaintFacesCommand
        {
            get
            {
                if (paintFacesCommand == null)
                {
                    paintFacesCommand = new RibbonCommand("PaintFacesCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.PaintFaces, "pack://application:,,,/Cyborg3D;component/Resources/S_PaintFaces_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_PaintFaces_24.png", Strings.CommandStrings.Tip_PaintFacesOnRef);
                }

                return paintFacesCommand;
            }
        }

        /// <summary>
        /// Executes the paint faces command.
        /// </summary>
        public static void PaintFaces(object sender, ExecutedRoutedEventArgs e)
        {
            // The same setup as the drawing commands is applied before the paint mode is pushed.
            VPGATopLevelObjects.VPGASubDObject subdObject = (VPGATopLevelObjects.VPGASubDObject)VPGATopLevelObjects.Global.CurrentEditingObject;
            subdObject.DisplayMode = VPGATopLevelObjects.DisplayMode.DRAW_CONTROLLING_MESH;
            subdObject.HighlightSubDMesh = false;
            subdObject.HideEdges = false;
            subdObject.SnappingParameters = new VPGATopLevelObjects.IwSnappingParameters(VPGATopLevelObjects.IwSnappingConstraintType.kPointOnReference);
            VPGATopLevelObjects.Global.ActiveViewport.DisplayWireframe = true;

            if (subdObject != null)
            {
                subdObject.CommandModeManager.PushCommandMode<VPGACoreSubD.VPGAPaintPolyFacesCmdMode>();
            }
        }

        /// <summary>
        /// Gets the create vertices command.
        /// </summary>
        public static RibbonCommand CreateVerticesCommand
        {
            get
            {
                if (createVerticesCommand == null)
                {
                    createVerticesCommand = new RibbonCommand("CreateVerticesCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.CreateVertices, "pack://application:,,,/Cyborg3D;component/Resources/create_vertex_32.png", "pack://application:,,,/Cyborg3D;component/Resources/create_vertex_24.png", Strings.CommandStrings.Tip_CreateVertices);
                }

                return createVerticesCommand;
            }
        }

        /// <summary>
        /// Creates vertices on the subdinvision object.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        public static void CreateVertices(object sender, ExecutedRoutedEventArgs e)
        {
            // This command is gated by the general SubD check, not the retopo check, so it does
            // not require reference geometry.
            VPGATopLevelObjects.VPGASubDObject subdObject = (VPGATopLevelObjects.VPGASubDObject)VPGATopLevelObjects.Global.CurrentEditingObject;
            subdObject.DisplayMode = VPGATopLevelObjects.DisplayMode.DRAW_CONTROLLING_MESH;
            subdObject.HighlightSubDMesh = false;
            subdObject.HideEdges = false;
            subdObject.SnappingParameters = new VPGATopLevelObjects.IwSnappingParameters(VPGATopLevelObjects.IwSnappingConstraintType.kPointOnReference);
            VPGATopLevelObjects.Global.ActiveViewport.DisplayWireframe = true;

            if (subdObject != null)
            {
                subdObject.CommandModeManager.PushCommandMode<VPGACoreSubD.VPGACreatePolyVerticesCmdMode>();
            }
        }

        /// <summary>
        /// Gets the toggle reference push back command.
        /// </summary>
        public static RibbonCommand ToggleRefPushBackCommand
        {
            get
            {
                if (toggleRefPushBackCommand == null)
                {
                    toggleRefPushBackCommand = new RibbonCommand("ToggleRefPushBackCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.ToggleReferencePushBack, "pack://application:,,,/Cyborg3D;component/Resources/S_PushBackToggle_24.png", "pack://application:,,,/Cyborg3D;component/Resources/S_PushBackToggle_24.png", Strings.CommandStrings.Tip_ToggleRefPushBack);
                }

                return toggleRefPushBackCommand;
            }
        }

        /// <summary>
        /// Toggle the flag to draw over the reference mesh
        /// </summary>
        /// <param name="sender">UIRevEngCommands object</param>
        /// <param name="e">command parameters</param>
        public static void ToggleRefPushBack(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
            {
                return;
            }

            // After toggling the flag, both the views and the main window are repainted.
            SubdObject.DrawOverReferenceMesh = !SubdObject.DrawOverReferenceMesh;

            VPGATopLevelObjects.Global.RepaintAllViews();
            VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Checks whether it is okay to start the toggle reference push back command
        /// </summary>
        /// <param name="sender">derived UI Command </param>
        /// <param name="e">Command Parameters</param>
        private static void ToggleRefPushBack_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            return;
        }

        /// <summary>
        /// Gets the refine to mesh command.
        /// </summary>
        public static RibbonCommand RefineToMeshCommand
        {
            get
            {
                if (refineToMeshCommand == null)
                {
                    refineToMeshCommand = new RibbonCommand("RefineToMeshCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.RefineToMesh, "pack://application:,,,/Cyborg3D;component/Resources/S_RelaxPaint_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_RelaxPaint_24.png", Strings.CommandStrings.UISubDMod_Tip_RefineToMesh);
                }

                return refineToMeshCommand;
            }
        }

        /// <summary>
        /// Apply the refine to mesh command.
        /// </summary>
        public static void RefineToMesh(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
            {
                return;
            }

            // The refinement is done by the pushed mode, and the repaint shows its entry state.
            SubdObject.CommandModeManager.PushCommandMode<VPGACoreSubD.VPGARefineToMeshCmdMode>();
            VPGATopLevelObjects.Global.RepaintAllViews();
        }

        /// <summary>
        /// Gets the subDSmooth command.
        /// </summary>
        public static RibbonCommand SubDSmoothCommand
        {
            get
            {
                if (subDSmoothCommand == null)
                {
                    subDSmoothCommand = new RibbonCommand("SubDSmoothCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.SubDSmooth, "pack://application:,,,/Cyborg3D;component/Resources/S_RelaxPaint_32.png", "pack://application:,,,/Cyborg3D;component/Resources/S_RelaxPaint_24.png", Strings.CommandStrings.UISubDMod_Tip_SubDSmooth);
                }

                return subDSmoothCommand;
            }
        }

        /// <summary>
        /// Apply the subdiv smooth modifier.
        /// </summary>
        public static void SubDSmooth(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
            {
                return;
            }

            // The smoothing is done by the pushed mode, and the repaint shows its entry state.
            SubdObject.CommandModeManager.PushCommandMode<VPGACoreSubD.VPGASubDSmoothCmdMode>();
            VPGATopLevelObjects.Global.RepaintAllViews();
            return;
        }

        /// <summary>
        /// Shows the distance to reference window.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        public static void ShowDistanceToReferenceWindow(object sender, ExecutedRoutedEventArgs e)
        {
            // The window is modeless, so Show returns at once. The main window is set as its owner
            // so the window stays above it and closes with it. If the callback does not return a
            // Window, no owner is set.
            WpfDistanceFromMeshWindow showDistances = new WpfDistanceFromMeshWindow(SubdObject, false)
            {
                Owner = VPGASubObjectCommands.GlobalFramework.UICallback.GetMainWindow() as System.Windows.Window
            };
            showDistances.Show();
            return;
        }

        /// <summary>
        /// Adds a mesh open edge constraint command.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        public static void AddMeshOpenEdgeConstraint(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null)
            {
                return;
            }

            // Create and send the command.
            new VPGASubObjectCommands.TopoSetReferenceMeshEdgeConstraint(SubdExecutive).Send();

            // All cached data is invalidated after the edge constraint is set.
            SubdObject.Invalidate(VPGAValidation.kValidateAll);
            VPGATopLevelObjects.Global.RepaintAllViews();
        }

        /// <summary>
        /// Gets the add mesh open edge constraint command.
        /// </summary>
        public static RibbonCommand AddMeshOpenEdgeConstraintCommand
        {
            get
            {
                if (addMeshOpenEdgeConstraintCommand == null)
                {
                    // Unlike the other commands, this one uses a relative resource path into
                    // another assembly, with the same image for both sizes.
                    addMeshOpenEdgeConstraintCommand = new RibbonCommand("AddMeshOpenEdgeConstraintCommand", typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon), Strings.CommandLabels.AddMeshOpenEdgeConstraint, "/Platform;component/Resources/snap_to_edge_24.png", "/Platform;component/Resources/snap_to_edge_24.png", Strings.CommandStrings.UISubDMod_Tip_AddMeshOpenEdgeConstraint);
                }

                return addMeshOpenEdgeConstraintCommand;
            }
        }

        /// <summary>
        /// Handler that is called after a bounding box has been created.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event data.</param>
        public delegate void SetTransparencyCheckedDelegate(object sender, EventArgs e);
    }
}
