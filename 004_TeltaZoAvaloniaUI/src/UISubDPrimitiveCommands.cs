/*
 * Defines the ribbon commands that create SubD primitives, start a drawn SubD, and attach or
 * detach a reference mesh, and binds each command to its execute and can-execute handlers. The
 * command properties create their UiCommand on first read and keep it in a static field, so the
 * bindings and any other reader share one instance. The primitive handlers take one of two paths.
 * Outside SubD editing they build a new VPGASubDObject, register it through a SubDContainerCmd,
 * clear the global command stack, push a VPGACommandModeDistributor and then push the primitive
 * mode onto the object's own manager. Inside SubD editing they only push the primitive mode onto
 * the SubD already being edited. The reference-mesh handlers read the current selection from
 * Global.OpenContext, gray the mesh and set up the SubD so it is drawn over and constrained to
 * that mesh.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Linq;
using Avalonia.Markup;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using IwAssert = Teltazo.SolidsSharp.Core.IwAssert;
using IwExtent3d = Teltazo.SolidsSharp.Core.IwExtent3d;
using IwPolyBrep = Teltazo.SolidsSharp.Polygon.IwPolyBrep;
using IwVector3d = Teltazo.SolidsSharp.Core.IwVector3d;
using Teltazo.CommandModes;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Polygon;
using Avalonia.Controls;


namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Holds only static members: command singletons, can-execute predicates and execute handlers
    /// that work through the shared Global state rather than through instance data.
    /// </summary>
    public class UISubDPrimitiveCommands
    {

        #region Initialize grouping command

        /// <summary>
        /// Backing field for SubDPrimitivesGroupCommand; it stays null until the property is first
        /// read.
        /// </summary>
        private static UiCommand subDPrimitivesGroupCommand;

        #endregion

        /// <summary>
        /// Each of these static fields backs the command property of the same name and is filled on
        /// that property's first read, so one UiCommand per kind lives for the rest of the process.
        /// </summary>
        private static UiCommand newDrawSubDCommand;
        private static UiCommand detachRefMeshFromSubDCommand;
        private static UiCommand addRefMeshToSubDCommand;
        private static UiCommand subDRectangleCommand;
        private static UiCommand subDBoxCommand;
        private static UiCommand subDCylinderCommand;
        private static UiCommand subDTorusCommand;
        private static UiCommand subDConeCommand;
        private static UiCommand subDCenterObjectCommand;


        /// <summary>
        /// Reading each command property here creates the command if needed, so the binding and the
        /// ribbon share one instance. The five primitive commands share
        /// CanExecuteInObjectSelectionModeOrSubDEditing, while centering depends on
        /// UISubDModelingCommands.CanExecuteSubDCommand instead.
        /// </summary>
        public static void InitializeCommandBindings(CommandBindingCollection commandBindings)
        {



            commandBindings.Add(new CommandBinding(UISubDPrimitiveCommands.SubDBoxCommand, SubDBox, /* can */ UISubDPrimitiveCommands.CanExecuteInObjectSelectionModeOrSubDEditing));
            commandBindings.Add(new CommandBinding(UISubDPrimitiveCommands.SubDRectangleCommand, SubDRectangle, /* can */ UISubDPrimitiveCommands.CanExecuteInObjectSelectionModeOrSubDEditing));
            commandBindings.Add(new CommandBinding(UISubDPrimitiveCommands.SubDCylinderCommand, SubDCylinder, /* can */ UISubDPrimitiveCommands.CanExecuteInObjectSelectionModeOrSubDEditing));
            commandBindings.Add(new CommandBinding(UISubDPrimitiveCommands.SubDTorusCommand, SubDTorus, /* can */ UISubDPrimitiveCommands.CanExecuteInObjectSelectionModeOrSubDEditing));
            commandBindings.Add(new CommandBinding(UISubDPrimitiveCommands.SubDConeCommand, SubDCone, /* can */ UISubDPrimitiveCommands.CanExecuteInObjectSelectionModeOrSubDEditing));
            commandBindings.Add(new CommandBinding(UISubDPrimitiveCommands.SubDCenterObjectCommand, SubDCenterObject, /* can */ UISubDModelingCommands.CanExecuteSubDCommand));
            // No can-execute handler is supplied for drawing a new SubD.
            commandBindings.Add(new CommandBinding(UISubDPrimitiveCommands.NewDrawSubDCommand, NewDrawSubD, null));
            // The group command has no execute handler; CanExecuteAnyCommand keeps it enabled so
            // the group entry is never greyed out.
            commandBindings.Add(new CommandBinding(UISubDPrimitiveCommands.SubDPrimitivesGroupCommand, /* execute */ null, CanExecuteAnyCommand));
            // Enabled only when the selection is exactly one mesh plus one SubD, in either order.
            commandBindings.Add(new CommandBinding(UISubDPrimitiveCommands.AddRefMeshToSubDCommand, AddRefMeshToSubD, CanExecuteAddRefMeshToSubDCommand));

        }
        /// <summary>
        /// Sets Handled so the query goes no further, and always answers true regardless of mode or
        /// selection.
        /// </summary>
        public static void CanExecuteAnyCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
        /// <summary>
        /// Created lazily like the other commands. It reuses the torus images and the "Make Torus"
        /// tooltip, with "Primitives" as its label.
        /// </summary>
        public static UiCommand SubDPrimitivesGroupCommand
        {
            get
            {
                if (subDPrimitivesGroupCommand == null)
                {
                    subDPrimitivesGroupCommand = new UiCommand(nameof(SubDPrimitivesGroupCommand),
                        typeof(Ribbon),
                      "Primitives",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_CreateTorus_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_CreateTorus_24.png",
                    "Make Torus");
                }
                return subDPrimitivesGroupCommand;
            }
        }


        /// <summary>
        /// Starts from disabled and unhandled, and enables the command only when the current
        /// command mode is an ObjectSelectionCommandMode. In every other mode Handled stays false,
        /// so another handler may still answer.
        /// </summary>
        public static void CanExecuteInObjectSelectionMode(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;
            if ((Global.CommandModeController.CurrentCommandMode as ObjectSelectionCommandMode) != null)
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
        }
        public static void CanExecuteInObjectSelectionModeOrSubDEditing(object sender, CanExecuteRoutedEventArgs e)
        {
            // Reset first so every early return below reports disabled and unhandled.
            e.Handled = false;
            e.CanExecute = false;

            // With no controller or no current mode there is nothing to check, so the command
            // stays disabled.
            if (Global.CommandModeController == null || Global.CommandModeController.CurrentCommandMode == null)
                return;
            // Plain object selection mode enables the primitives, which then create a new SubD.
            if (Global.CommandModeController.CurrentCommandMode as ObjectSelectionCommandMode != null)
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }

            // Any SubD selection mode also enables them; in that case the execute handlers push
            // the primitive mode onto the SubD being edited rather than making a new one.
            if (UISubDModelingCommands.InAnySubDSelectionMode())
            {
                e.Handled = true;
                e.CanExecute = true;

            }
        }

        /// <summary>
        /// Needs an open context, object selection mode and at least one selected object. For
        /// example, object selection mode with zero selected gives a count of 0, which fails the
        /// &lt;= 0 test and leaves the command disabled.
        /// </summary>
        public static void CanExecuteInObjectSelectionModeWithObjectSelection(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }
            e.Handled = false;
            e.CanExecute = false;

            // Either condition alone is enough to return disabled; only object selection mode with
            // a positive selection count reaches the enabling block.
            if (Global.CommandModeController.CurrentCommandMode as ObjectSelectionCommandMode == null
               || Global.OpenContext.ObjectExec.GetSelectionCount() <= 0)
                return;
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
        }


        #region New initial draw subD

        /// <summary>
        /// Lazily created command that starts a SubD by drawing edges, or starts drawing on the
        /// SubD already being edited.
        /// </summary>
        public static UiCommand NewDrawSubDCommand
        {
            get
            {
                if (newDrawSubDCommand == null)
                {
                    newDrawSubDCommand = new UiCommand(nameof(NewDrawSubDCommand),
                        typeof(Ribbon),
                  "Draw Sub-D",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_DrawEdgesOn_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_DrawEdgesOn_24.png",
                  "Create a new SubD using Draw Edges to draw on something");
                }
                return newDrawSubDCommand;
            }
        }

        #endregion New initial draw subD

        #region Detach reference mesh

        /// <summary>
        /// Lazily created command that removes the reference mesh from a selected SubD.
        /// </summary>
        public static UiCommand DetachRefMeshFromSubDCommand
        {
            get
            {
                if (detachRefMeshFromSubDCommand == null)
                {
                    detachRefMeshFromSubDCommand = new UiCommand(nameof(DetachRefMeshFromSubDCommand),
                        typeof(Ribbon),
                    "Remove RE Mesh",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_RemoveREMesh_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_RemoveREMesh_24.png",
                    "Detach Reverse Engineering Reference Mesh from the SubD");
                }
                return detachRefMeshFromSubDCommand;
            }
        }

        /// <summary>
        /// Enabled only for a single selected node that is a VPGASubDObject and already has
        /// ReferenceGeometry. Two selected SubDs fail the size test, and one SubD without a
        /// reference fails the last test.
        /// </summary>
        public static void CanExecuteDetachRefMeshFromSubDCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }
            e.Handled = false;
            e.CanExecute = false;

            IwTArray<GraphNode> selNodes = Global.OpenContext.ObjectExec.GetSelectedNodes();

            if (selNodes.Size != 1)
                return;


            // The as-cast yields null for any node that is not a SubD, which the following test
            // treats as disabled.
            VPGASubDObject subdObj = selNodes[0] as VPGASubDObject;
            if (subdObj != null && subdObj.ReferenceGeometry != null)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Repeats the single-SubD selection check itself instead of relying on the can-execute
        /// result. It turns off the constraint, unlinks the mesh from the SubD, then makes the mesh
        /// visible again with the platform default mesh color, replacing the gray set when it was
        /// attached.
        /// </summary>
        public static void DetachRefMeshFromSubD(object sender, ExecutedRoutedEventArgs e)
        {
            IwTArray<GraphNode> selNodes = Global.OpenContext.ObjectExec.GetSelectedNodes();
            if (selNodes.Size != 1)
                return;
            VPGASubDObject subdObj = selNodes[0] as VPGASubDObject;

            if (subdObj == null) return;

            // Turned off before the reference is cleared, so the SubD is no longer held to a mesh
            // it is about to lose.
            subdObj.SubDExec.IsConstrainedToReferenceGeometry = false;

            // A local copy of the reference is kept because the property is cleared on the next
            // line and the mesh still has to be restyled.
            AbsGeometricObject refMeshAbs = subdObj.ReferenceGeometry;

            subdObj.ReferenceGeometry = null;
            // The mesh stays in the scene as its own object; only its link to the SubD is removed.
            refMeshAbs.IsNodeVisible = true;
            refMeshAbs.ObjectColor = Global.PlatformSettings.MeshDefaultColor;

            return;
        }

        #endregion Detach reference mesh

        #region AddRefMeshToSubD

        /// <summary>
        /// Lazily created command that attaches a selected mesh to a selected SubD as its reference
        /// geometry.
        /// </summary>
        public static UiCommand AddRefMeshToSubDCommand
        {
            get
            {
                if (addRefMeshToSubDCommand == null)
                {
                    addRefMeshToSubDCommand = new UiCommand(nameof(AddRefMeshToSubDCommand),
                        typeof(Ribbon),
                    "Assign RE Mesh",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_AssignREMesh_32.png",
                    "avares://PowerSurfacingStudio/Resources/SubD/S_AssignREMesh_24.png",
                    "Attach Reverse Engineering Reference Mesh to SubD");
                }
                return addRefMeshToSubDCommand;
            }
        }

        /// <summary>
        /// Requires exactly two selected nodes, with a mesh at either index and a SubD at either
        /// index. Example: [SubD, Mesh] sets both flags and enables; [Mesh, Mesh] leaves hasSubD
        /// false and stays disabled; three nodes fail the size test.
        /// </summary>
        public static void CanExecuteAddRefMeshToSubDCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            if (Global.OpenContext == null)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }
            e.Handled = false;
            e.CanExecute = false;

            IwTArray<GraphNode> selNodes = Global.OpenContext.ObjectExec.GetSelectedNodes();

            if (selNodes.Size != 2)
                return;

            bool hasMesh = false;
            bool hasSubD = false;

            if (selNodes[0] is VPGAMeshObject || selNodes[1] is VPGAMeshObject)
                hasMesh = true;
            if (selNodes[0] is VPGASubDObject || selNodes[1] is VPGASubDObject)
                hasSubD = true;

            if (hasMesh && hasSubD)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Works out which of the two selected nodes is the SubD and which is the mesh, registers
        /// the existing SubD in a container command, grays the mesh, sets the SubD up to be drawn
        /// over the mesh, replaces the command stack with a distributor for it and finally links
        /// the mesh as its reference.
        /// </summary>
        public static void AddRefMeshToSubD(object sender, ExecutedRoutedEventArgs e)
        {
            IwTArray<GraphNode> selNodes = Global.OpenContext.ObjectExec.GetSelectedNodes();

            if (selNodes.Size != 2)
                return;

            // Index 0 is tried for both roles and index 1 fills whichever role is still empty.
            // Example: [Mesh, SubD] gives refMesh from index 0 and null for subdObj, and the
            // fallback then takes subdObj from index 1.
            VPGASubDObject subdObj = selNodes[0] as VPGASubDObject;
            VPGAMeshObject refMesh = selNodes[0] as VPGAMeshObject;

            if (subdObj == null)
                subdObj = selNodes[1] as VPGASubDObject;
            if (refMesh == null)
                refMesh = selNodes[1] as VPGAMeshObject;

            IwTArray<AbsGeometricObject> arrayOfSelectedObjects = new IwTArray<AbsGeometricObject>();

            // If either role is still empty, such as with two SubDs or two meshes selected,
            // nothing is changed.
            if (refMesh == null || subdObj == null)
                return;

            // The existing SubD is edited in place; tempSubDObj refers to the same object as
            // subdObj.
            VPGASubDObject tempSubDObj = subdObj;

            if (refMesh != null)
            {
                #region Create the new subd from the mesh

                #region create new subd
                // The existing SubD is registered under the active part, and the selection is
                // cleared so the two source nodes are no longer selected once editing starts.
                new SubDContainerCmd(Global.OpenContext.ActivePart, tempSubDObj);
                Global.OpenContext.ObjectExec.ClearSelection();
                #endregion create new subd

                #region reference mesh and gray
                // Gray marks the mesh as reference geometry rather than an object being edited.
                refMesh.ObjectColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Gray);

                // The hover hit is dropped, and the mesh is invalidated and its graphics cache
                // rebuilt so the new color shows on the next repaint.
                Global.HitUnderMouse = null;
                refMesh.Invalidate(ValidationTypes.None);
                refMesh.UpdateNodeGraphicsCache();


                #endregion reference mesh

                #endregion Create the new subd from the mesh
            }

            // Sets the SubD up for work over the mesh: constrained to the reference, depth-tested,
            // shown as its control mesh with edges and vertices visible, free of snapping
            // constraints, in reference-mesh mode and using Catmull-Clark subdivision.
            tempSubDObj.SubDExec.IsConstrainedToReferenceGeometry = true;
            tempSubDObj.ZBufferEnabled = true;
            tempSubDObj.DisplayMode = SubDDisplayMode.SubDMesh;
            tempSubDObj.HighlightSubDMesh = false;
            tempSubDObj.HideEdges = false;
            tempSubDObj.HideVertices = false;
            tempSubDObj.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
            tempSubDObj.DrawOverReferenceMesh = true;
            tempSubDObj.inRefMeshMode = true;
            tempSubDObj.SubdivisionType = IwSubdivisionSurfaceType.PixarCatmulClark;

            #region push command modes
            // Wireframe is switched on and the existing and auxiliary modes are cleared before the
            // distributor is pushed, so input is routed to this SubD only.
            Global.ActiveViewport.DisplayWireframe = true;
            Global.CommandModeController.ClearCommandStack();
            if (Global.CommandModeController != null)
                Global.CommandModeController.ClearAuxillaryCommandModes();

            VPGACommandModeDistributor parentCommandMode = new VPGACommandModeDistributor(tempSubDObj);
            Global.CommandModeController.PushCommandMode(parentCommandMode);
            #endregion

            // The mesh is linked last, after the modes are pushed, and left visible so the SubD
            // can be drawn over it.
            tempSubDObj.ReferenceGeometry = refMesh;
            tempSubDObj.HideReferenceGeometry = false;

            GlobalCore.UICallback.SetEditingObject(tempSubDObj, false);
        }

        #endregion AddRefMeshToSubD

        /// <summary>
        /// Outside SubD editing it builds a new unconstrained SubD, replaces the command stack with
        /// a distributor for it, makes it the editing object and then pushes the draw-edges mode
        /// onto its own manager. Inside SubD editing it only pushes that mode onto the current
        /// SubD. Both paths repaint every view.
        /// </summary>
        public static void NewDrawSubD(object sender, ExecutedRoutedEventArgs e)
        {
            if (Global.CurrentEditingObject as VPGASubDObject == null)
            {
                // We're not in SubDEditing mode, so create a new SubD
                VPGASubDObject newSubDObj = null;
                Uri drawSubDUri = new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_NewRetopoSubD_24.png");
                // The new SubD starts from a fresh IwPolyBrep built with the same 1e-6 argument
                // every handler in this class uses; no faces are added here, so its content comes
                // from the draw-edges mode.
                IwPolyBrep mesh = new IwPolyBrep(1e-6); 
                // Same constructor flags that the primitive handlers label addToCommand and
                // propDrawn.
                newSubDObj = new VPGASubDObject(null, mesh, null, true, true);
                // The container command registers the new SubD under the active part.
                SubDContainerCmd tempContainer = new SubDContainerCmd(Global.OpenContext.ActivePart, newSubDObj);
                // Unlike the reference-mesh paths, this SubD has no reference, so it is
                // unconstrained and inRefMeshMode is false.
                newSubDObj.SubDExec.IsConstrainedToReferenceGeometry = false;
                newSubDObj.ZBufferEnabled = true;
                newSubDObj.DisplayMode = SubDDisplayMode.SubDMesh;
                newSubDObj.HighlightSubDMesh = false;
                newSubDObj.HideEdges = false;
                newSubDObj.HideVertices = false;
                newSubDObj.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
                newSubDObj.DrawOverReferenceMesh = true;
                newSubDObj.inRefMeshMode = false;

                #region push command modes
                Global.ActiveViewport.DisplayWireframe = true;
                // The existing command stack and auxiliary modes are cleared before the
                // distributor for the new SubD is pushed.
                Global.CommandModeController.ClearCommandStack();
                if (Global.CommandModeController != null)
                    Global.CommandModeController.ClearAuxillaryCommandModes();


                VPGACommandModeDistributor parentCommandMode = new VPGACommandModeDistributor(newSubDObj);
                Global.CommandModeController.PushCommandMode(parentCommandMode);
            #endregion

                // Order matters here: the global distributor is pushed and the object is made the
                // editing object before the draw-edges mode is pushed onto the object's own
                // CommandModeManager.
                GlobalCore.UICallback.SetEditingObject(newSubDObj, false);
                newSubDObj.CommandModeManager.PushCommandMode<VPGADrawPolyEdgesCmdMode>();
            }
            else
            {
                // If we're already in SubDEditing mode, just start drawing
                (Global.CurrentEditingObject as VPGASubDObject).CommandModeManager.PushCommandMode<VPGADrawPolyEdgesCmdMode>();
            }

            // Runs on both branches so the new mode's display appears at once.
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Makes a new SubD that uses the one selected mesh as its reference. Example: a single
        /// selected SubD gives a null refMesh and returns, and zero or two selected nodes fail the
        /// size test.
        /// </summary>
        public static void NewSubDUsingReference(object sender, ExecutedRoutedEventArgs e)
        {
            IwTArray<GraphNode> selNodes = Global.OpenContext.ObjectExec.GetSelectedNodes();

            if (selNodes.Size != 1)
                return;
            VPGASubDObject sourceSubD = selNodes[0] as VPGASubDObject;
            VPGAMeshObject refMesh = selNodes[0] as VPGAMeshObject;

            IwTArray<AbsGeometricObject> arrayOfSelectedObjects = new IwTArray<AbsGeometricObject>();


            // The new SubD is created only for a mesh, so a selection that is not a mesh does
            // nothing.
            if (refMesh == null)
                return;

            VPGASubDObject newSubDObj = null;

            Uri newRetopoSubDUri = new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_NewRetopoSubD_24.png");
            if (refMesh != null)
            {
                #region Create the new subd from the mesh

                #region create new subd
                // A fresh SubD is registered under the active part and the selection cleared, as
                // in AddRefMeshToSubD, but here the SubD is new rather than the one selected.
                IwPolyBrep tempMesh = new IwPolyBrep(1e-6);
                newSubDObj = new VPGASubDObject(null, tempMesh, null, true, true);
                new SubDContainerCmd(Global.OpenContext.ActivePart, newSubDObj);
                Global.OpenContext.ObjectExec.ClearSelection();
                #endregion create new subd

                #region reference mesh and gray
                // The mesh is grayed and its display refreshed, the same steps AddRefMeshToSubD
                // uses.
                refMesh.ObjectColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Gray);

                Global.HitUnderMouse = null;
                refMesh.Invalidate(ValidationTypes.None);
                refMesh.UpdateNodeGraphicsCache();


                #endregion reference mesh

                #endregion Create the new subd from the mesh
            }

            // Same setup as AddRefMeshToSubD except that SubdivisionType is not set here.
            newSubDObj.SubDExec.IsConstrainedToReferenceGeometry = true;
            newSubDObj.ZBufferEnabled = true;
            newSubDObj.DisplayMode = SubDDisplayMode.SubDMesh;
            newSubDObj.HighlightSubDMesh = false;
            newSubDObj.HideEdges = false;
            newSubDObj.HideVertices = false;
            newSubDObj.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
            newSubDObj.DrawOverReferenceMesh = true;
            newSubDObj.inRefMeshMode = true;

            #region push command modes
            Global.ActiveViewport.DisplayWireframe = true;
            Global.CommandModeController.ClearCommandStack();
            if (Global.CommandModeController != null)
                Global.CommandModeController.ClearAuxillaryCommandModes();

            // Here the reference is linked before the distributor is pushed, the reverse of the
            // order in AddRefMeshToSubD.
            newSubDObj.ReferenceGeometry = refMesh;
            newSubDObj.HideReferenceGeometry = false;
            VPGACommandModeDistributor parentCommandMode = new VPGACommandModeDistributor(newSubDObj);
            Global.CommandModeController.PushCommandMode(parentCommandMode);
            #endregion

            GlobalCore.UICallback.SetEditingObject(newSubDObj, false);
            Global.RepaintAllViews();
        }

        #region SubDRectangle

        /// <summary>
        /// Outside SubD editing it tidies the context, builds a new SubD with a container command,
        /// clears the stack, makes it the container's edit object, pushes a distributor and then
        /// the rectangle mode. Inside SubD editing it only pushes the rectangle mode onto the
        /// current SubD.
        /// </summary>
        public static void SubDRectangle(object sender, ExecutedRoutedEventArgs e)
        {
            // True when the editing object is null or is not a VPGASubDObject.
            if (!(Global.CurrentEditingObject as VPGASubDObject != null))
            {
                // The open context is tidied before the new object and its container command are
                // created.
                Global.OpenContext.CleanupBeforeNewCommand();
                IwPolyBrep mesh = new IwPolyBrep(1e-6);
                VPGASubDObject newPrimitive = new VPGASubDObject(null, mesh, null, /* addToCommand */true, /* propDrawn */ true);
                // Unlike box, cylinder, torus and cone, the rectangle does not set
                // SubdivisionLevel.
                newPrimitive.DisplayMode = SubDDisplayMode.SubDMesh;
                newPrimitive.HighlightSubDMesh = false;
                newPrimitive.HideEdges = false;


                SubDContainerCmd containerCmd = new SubDContainerCmd(Global.OpenContext.ActivePart, newPrimitive);

                //Command Mode Stuff
                VPGACommandModeDistributor parentCommandMode = new VPGACommandModeDistributor(newPrimitive);
                // The distributor was built just above, but it is pushed only after the old stack
                // is cleared, so it becomes the sole entry.
                Global.CommandModeController.ClearCommandStack();
                // The rectangle sets GraphicObjContainer.EditObject, whereas the box handler sets
                // Global.CurrentEditingObject.
                Global.OpenContext.GraphicObjContainer.EditObject = newPrimitive;
                Global.CommandModeController.PushCommandMode(parentCommandMode);
                // The primitive mode goes onto the new object's own manager, above the distributor
                // on the global controller, and the early return skips the editing-mode branch.
                newPrimitive.CommandModeManager.PushCommandMode<VPGASubDRectanglePrimitiveCmdMode>();
                return;
            }


            (Global.CurrentEditingObject as VPGASubDObject).CommandModeManager.PushCommandMode<VPGASubDRectanglePrimitiveCmdMode>();
        }

        /// <summary>
        /// Lazily created ribbon command for a SubD rectangle.
        /// </summary>
        public static UiCommand SubDRectangleCommand
        {
            get
            {
                if (subDRectangleCommand == null)
                {
                    subDRectangleCommand = new UiCommand(nameof(SubDRectangleCommand),
                        typeof(Ribbon),
                        "Sub-D Rectangle",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_CreatePlane_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_CreatePlane_24.png",
                    "Make Rectangle");
                }
                return subDRectangleCommand;
            }
        }
        #endregion SubDRectangle

        #region SubDBox

        /// <summary>
        /// Lazily created ribbon command for a SubD box.
        /// </summary>
        public static UiCommand SubDBoxCommand
        {
            get
            {
                if (subDBoxCommand == null)
                {
                    subDBoxCommand = new UiCommand(nameof(SubDBoxCommand),
                        typeof(Ribbon),
                        "Sub-D Box",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_CreateBox_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_CreateBox_24.png",
                        "Make box");
                }
                return subDBoxCommand;
            }
        }
        /// <summary>
        /// Follows the same two paths as the other primitives, but in the new-object path it also
        /// resets the saved bounding box and places the box on a selected construction plane if
        /// there is one.
        /// </summary>
        public static void SubDBox(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(Global.CurrentEditingObject as VPGASubDObject != null))
            {
                // A null result means no plane is used, and the box keeps its default placement.
                VPGAConstructionPlane currentCop = Global.OpenContext.ObjectExec.GetSingleSelectedObject<VPGAConstructionPlane>();

                IwExtent3d emptyBox;
                // Global.SavedBoundingBox is replaced by a freshly initialized extent, so nothing
                // saved before this command carries into the new box.
                emptyBox = new IwExtent3d();
                emptyBox.Init();
                Global.SavedBoundingBox = emptyBox;
                Global.OpenContext.CleanupBeforeNewCommand();

                IwPolyBrep mesh = new IwPolyBrep(1e-6);
                VPGASubDObject newPrimitive = new VPGASubDObject(null, mesh, null, /* addToCommand */true, /* propDrawn */ true);
                newPrimitive.DisplayMode = SubDDisplayMode.SubDMesh;
                newPrimitive.SubdivisionLevel = 3;
                newPrimitive.HighlightSubDMesh = false;
                newPrimitive.HideEdges = false;


                SubDContainerCmd containerCmd = new SubDContainerCmd(Global.OpenContext.ActivePart, newPrimitive);
                // With a plane, the container takes it as the "NodePlacementTransfer" named input
                // and the SubD is given the plane's NodePlacement.
                if (currentCop != null)
                {
                    containerCmd.AddNamedInput(currentCop, "NodePlacementTransfer");
                    newPrimitive.NodePlacement = currentCop.NodePlacement;
                }

                //Command Mode Stuff
                VPGACommandModeDistributor parentCommandMode = new VPGACommandModeDistributor(newPrimitive);
                Global.CommandModeController.ClearCommandStack();
                // The new box becomes Global.CurrentEditingObject before the modes are pushed.
                Global.CurrentEditingObject = newPrimitive;
                Global.CommandModeController.PushCommandMode(parentCommandMode);
                newPrimitive.CommandModeManager.PushCommandMode<VPGASubDBoxPrimitiveCmdMode>();
                return;
            }


            (Global.CurrentEditingObject as VPGASubDObject).CommandModeManager.PushCommandMode<VPGASubDBoxPrimitiveCmdMode>();

        }
        #endregion SubDBox

        #region SubDCylinder

        /// <summary>
        /// Same two paths as SubDRectangle, but sets subdivision level 3 and pushes the cylinder
        /// primitive mode.
        /// </summary>
        public static void SubDCylinder(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(Global.CurrentEditingObject as VPGASubDObject != null))
            {
                Global.OpenContext.CleanupBeforeNewCommand();
                IwPolyBrep mesh = new IwPolyBrep(1e-6);
                VPGASubDObject newPrimitive = new VPGASubDObject(null, mesh, null, /* addToCommand */true, /* propDrawn */ true);
                newPrimitive.DisplayMode = SubDDisplayMode.SubDMesh;
                newPrimitive.SubdivisionLevel = 3;
                newPrimitive.HighlightSubDMesh = false;
                newPrimitive.HideEdges = false;


                SubDContainerCmd containerCmd = new SubDContainerCmd(Global.OpenContext.ActivePart, newPrimitive);


                VPGACommandModeDistributor parentCommandMode = new VPGACommandModeDistributor(newPrimitive);
                Global.CommandModeController.ClearCommandStack();
                // The cylinder becomes the container's edit object before its distributor and
                // cylinder mode are pushed.
                Global.OpenContext.GraphicObjContainer.EditObject = newPrimitive;
                Global.CommandModeController.PushCommandMode(parentCommandMode);
                newPrimitive.CommandModeManager.PushCommandMode<VPGASubDCylinderPrimitiveCmdMode>();
                return;
            }


            (Global.CurrentEditingObject as VPGASubDObject).CommandModeManager.PushCommandMode<VPGASubDCylinderPrimitiveCmdMode>();

        }


        /// <summary>
        /// Lazily created ribbon command for a SubD cylinder.
        /// </summary>
        public static UiCommand SubDCylinderCommand
        {
            get
            {
                if (subDCylinderCommand == null)
                {
                    subDCylinderCommand = new UiCommand(nameof(SubDCylinderCommand),
                        typeof(Ribbon),
                        "Sub-D Cylinder",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_CreateCylinder_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_CreateCylinder_24.png",
                        "Make cylinder");
                }
                return subDCylinderCommand;
            }
        }
        #endregion SubDCylinder

        #region SubDTorus

        /// <summary>
        /// Same pattern as the cylinder, pushing the torus primitive mode on a new or current SubD.
        /// </summary>
        public static void SubDTorus(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(Global.CurrentEditingObject as VPGASubDObject != null))
            {
                Global.OpenContext.CleanupBeforeNewCommand();
                IwPolyBrep mesh = new IwPolyBrep(1e-6);
                VPGASubDObject newPrimitive = new VPGASubDObject(null, mesh, null, /* addToCommand */ true, /* propDrawn */ true);
                newPrimitive.DisplayMode = SubDDisplayMode.SubDMesh;
                newPrimitive.SubdivisionLevel = 3;
                newPrimitive.HighlightSubDMesh = false;
                newPrimitive.HideEdges = false;


                SubDContainerCmd containerCmd = new SubDContainerCmd(Global.OpenContext.ActivePart, newPrimitive);


                VPGACommandModeDistributor parentCommandMode = new VPGACommandModeDistributor(newPrimitive);
                Global.CommandModeController.ClearCommandStack();
                Global.OpenContext.GraphicObjContainer.EditObject = newPrimitive;
                Global.CommandModeController.PushCommandMode(parentCommandMode);
                newPrimitive.CommandModeManager.PushCommandMode<VPGASubDTorusPrimitiveCmdMode>();
                return;
            }


            (Global.CurrentEditingObject as VPGASubDObject).CommandModeManager.PushCommandMode<VPGASubDTorusPrimitiveCmdMode>();
        }


        /// <summary>
        /// Lazily created ribbon command for a SubD torus.
        /// </summary>
        public static UiCommand SubDTorusCommand
        {
            get
            {
                if (subDTorusCommand == null)
                {
                    subDTorusCommand = new UiCommand(nameof(SubDTorusCommand),
                        typeof(Ribbon),
                        "Sub-D Torus",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_CreateTorus_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_CreateTorus_24.png",
                        "Make Torus");
                }
                return subDTorusCommand;
            }
        }
        #endregion SubDTorus

        #region SubDCone
        /// <summary>
        /// Same pattern again, pushing the cone primitive mode on a new or current SubD.
        /// </summary>
        public static void SubDCone(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(Global.CurrentEditingObject as VPGASubDObject != null))
            {
                Global.OpenContext.CleanupBeforeNewCommand();
                IwPolyBrep mesh = new IwPolyBrep(1e-6);
                VPGASubDObject newPrimitive = new VPGASubDObject(null, mesh, null, /* addToCommand */ true, /* propDrawn */ true);
                newPrimitive.DisplayMode = SubDDisplayMode.SubDMesh;
                newPrimitive.SubdivisionLevel = 3;
                newPrimitive.HighlightSubDMesh = false;
                newPrimitive.HideEdges = false;


                SubDContainerCmd containerCmd = new SubDContainerCmd(Global.OpenContext.ActivePart, newPrimitive);


                VPGACommandModeDistributor parentCommandMode = new VPGACommandModeDistributor(newPrimitive);
                Global.CommandModeController.ClearCommandStack();
                Global.OpenContext.GraphicObjContainer.EditObject = newPrimitive;
                Global.CommandModeController.PushCommandMode(parentCommandMode);
                newPrimitive.CommandModeManager.PushCommandMode<VPGASubDConePrimitiveCmdMode>();
                return;
            }


            (Global.CurrentEditingObject as VPGASubDObject).CommandModeManager.PushCommandMode<VPGASubDConePrimitiveCmdMode>();

        }

        /// <summary>
        /// Lazily created ribbon command for a SubD cone.
        /// </summary>
        public static UiCommand SubDConeCommand
        {
            get
            {
                if (subDConeCommand == null)
                {
                    subDConeCommand = new UiCommand(nameof(SubDConeCommand),
                        typeof(Ribbon),
                        "Sub-D Cone",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_CreateCone_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_CreateCone_24.png",
                        "Make cone");
                }
                return subDConeCommand;
            }
        }
        #endregion SubDCone


        #region SubDCenterObject

        /// <summary>
        /// Lazily created command that moves the edited SubD's control cage to the origin.
        /// </summary>
        public static UiCommand SubDCenterObjectCommand
        {
            get
            {
                if (subDCenterObjectCommand == null)
                {
                    subDCenterObjectCommand = new UiCommand(nameof(SubDCenterObjectCommand),
                        typeof(Ribbon),
                        "Center Object",
                        "avares://PowerSurfacingStudio/Resources/SubD/center_object_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/center_object_24.png",
                        "Center the currently selected object");
                }
                return subDCenterObjectCommand;
            }
        }
        /// <summary>
        /// Translates the control cage by the negated center of its bounding box, with unit scale.
        /// Example: an extent from (0,0,0) to (4,2,6) has center (2,1,3), so the cage moves by
        /// (-2,-1,-3) and ends up spanning (-2,-1,-3) to (2,1,3).
        /// </summary>
        public static void SubDCenterObject(object sender, ExecutedRoutedEventArgs e)
        {
            VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;
            if (subD == null)
            {
                // No SubD is being edited; the assertion reports it and the handler returns
                // without changing anything.
                IwAssert.Fails();
                return;
            }

            IwPolyBrep cage = subD.SubDExec.ControlMesh;
            IwExtent3d extent = new IwExtent3d();
            // The extent is filled through the ref argument from the cage's current vertices.
            cage.CalculateBoundingBox(ref extent);
            IwVector3d center = extent.Center();

            IwAxis2Placement placement = new IwAxis2Placement(false);

            placement.Translate(-center);
            // The (1,1,1) scale leaves the size unchanged, so only the translation is applied.
            cage.Transform(placement, new IwVector3d(1, 1, 1));

            // After the cage moves, the view manager's modification flags and the object's
            // validation are updated and all views repaint to show the new position.
            subD.SubDModelViewManager.MeshModificationTypesSinceLastUpdate |= GeomOperationTypes.None;
            subD.Invalidate(ValidationTypes.None | ValidationTypes.None);
            Global.RepaintAllViews();
        }

        #endregion SubDCenterObject
    }
}
