/*
 * Defines the ribbon commands for SubD reverse engineering and primitives, and handles turning
 * meshes and SubDs into one another. Each UiCommand is created on first access and cached in a
 * static field, and InitializeCommandBindings binds four of them to their execute and can-execute
 * handlers. The can-execute handlers read the global context, the current command mode and the
 * selection, and enable a command only when those match. The execute handlers build or reconfigure
 * a SubD and attach a mesh as its reference geometry. They then clear the command stack, push a
 * VPGACommandModeDistributor for the SubD, and pass the SubD to GlobalCore.UICallback, all through
 * shared static Global state.
 */
using System.Collections.Generic;
using System.Linq;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Avalonia.Media;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Provides primitive mesh command bindings for the PowerSurfacing Studio UI.
/// Handles creation, conversion, and modification of reverse engineering references
/// and SubDs, including constraining SubD control meshes to reference meshes.
/// </summary>
public class UIREPrimitiveCommands
{
    /// <summary>
    /// Backing fields for the command properties below. Each stays null until its property is first
    /// read, and after that one static instance is shared by every caller.
    /// </summary>
    static UiCommand newDrawSubDCommand;
    static UiCommand newSubDUsingReferenceCommand;
    static UiCommand detachRefMeshFromSubDCommand;
    static UiCommand addRefMeshToSubDCommand;
    static UiCommand createSubDFromReferenceCommand;
    static UiCommand createReferenceMeshFromSubDCommand;
    static UiCommand subDRectangleCommand;
    static UiCommand subDBoxCommand;
    static UiCommand subDCylinderCommand;
    static UiCommand subDTorusCommand;
    static UiCommand subDConeCommand;
    static UiCommand subDCenterObjectCommand;


    /// <summary>
    /// Adds the mesh-related command bindings to the provided collection.
    /// Called by the owner of the <see cref="CommandBindingCollection"/>.
    /// </summary>
    /// <param name="commandBindings">Command binding collection to populate.</param>
    public static void InitializeCommandBindings(CommandBindingCollection commandBindings)
    {
        // Gated by CanExecuteHaveMeshObject, which uses the same selected-or-hovered mesh lookup
        // that NewSubDUsingReference runs, so the command is enabled exactly when the handler can
        // find its mesh.
        commandBindings.Add(new CommandBinding(
            NewSubDUsingReferenceCommand, NewSubDUsingReference, CanExecuteHaveMeshObject));
        commandBindings.Add(new CommandBinding(
            AddRefMeshToSubDCommand, AddRefMeshToSubD, CanExecuteAddRefMeshToSubDCommand));
        commandBindings.Add(new CommandBinding(
            DetachRefMeshFromSubDCommand, DetachRefMeshFromSubD, CanExecuteDetachRefMeshFromSubDCommand));
        // The gate for this command lives in UISubDModelingCommands, not in this class.
        commandBindings.Add(new CommandBinding(
            CreateReferenceMeshFromSubDCommand, CreateReferenceMeshFromSubD,
            UISubDModelingCommands.CanExecuteSubDCommandButNotRetopoCommand));
    }

    /// <summary>
    /// Determines whether reverse engineering commands can execute by verifying the presence
    /// of a single selected mesh object.
    /// </summary>
    /// <param name="sender">The command source.</param>
    /// <param name="e">Event args containing the execution state.</param>
    public static void CanExecuteHaveMeshObject(object sender, CanExecuteRoutedEventArgs e)
    {
        // Starts as unhandled and disabled, so an early return leaves the command off and the
        // routed query open to other handlers.
        e.Handled = false;
        e.CanExecute = false;
        var selectedMesh = Global.GetSingleEditingSelectedOrHoveredObject<VPGAMeshObject>();
        if (null == selectedMesh) return;
        e.Handled = true;
        e.CanExecute = true;
    }
    
    /// <summary>
    /// Enabled only in object selection mode when exactly one geometry object is selected and that
    /// object is a VPGAConstructionPlane. In every other mode it falls through with the command
    /// disabled.
    /// </summary>
    public static void CanExecuteConstructionPlaneSelected(object sender, CanExecuteRoutedEventArgs e)
    {
        // Returns before any use of OpenContext.ObjectExec, so a missing document disables the
        // command rather than throwing.
        if (Global.OpenContext == null)
        {
            e.Handled = false;
            e.CanExecute = false;
            return;
        }

        e.Handled = false;
        e.CanExecute = false;

        if (Global.CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode)
        {
            var obj = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects();
            // A multi-selection disables the command even if one of the selected objects is a
            // construction plane.
            if (obj.Size != 1) return;    
            if (obj[0] is not VPGAConstructionPlane) return;
            e.Handled = true;
            e.CanExecute = true;
            return;
        }
    }
    
    

    /// <summary>
    /// Depends only on the current command mode; the selection is not checked.
    /// </summary>
    public static void CanExecuteInObjectSelectionMode(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;
        if (Global.CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }
        
    /// <summary>
    /// Object selection mode wins first. Otherwise any SubD selection mode reported by
    /// UISubDModelingCommands also enables the command.
    /// </summary>
    public static void CanExecuteInObjectSelectionModeOrSubDEditing(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;
        if (Global.CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode)
        {
            e.Handled = true;
            e.CanExecute = true;
            return;
        }

        if (UISubDModelingCommands.InAnySubDSelectionMode())
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }
    
    /// <summary>
    /// Needs object selection mode and at least one selected object. The OpenContext null check has
    /// to run before GetSelectionCount is called.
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
        if (Global.CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode && Global.OpenContext.ObjectExec.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }

    /// <summary>
    /// Unlike the other handlers, this one never writes false. On each early return, e keeps
    /// whatever Handled and CanExecute values it came in with. A face selection or a poly-face
    /// selection with at least one item enables the command, and both checks may run.
    /// </summary>
    public static void CanExecuteSelectedFaceCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        AbsGeometricObject o = Global.CurrentEditingObject;
        if (o == null) return;
        AbstractExecutive exec = o.AbsExecutive;
        if (!exec.HasAnySelection) return;
        if (exec.CurrentSelection is FaceSelection r && r.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

        if (exec.CurrentSelection is PolyFaceSelection p && p.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }

    /// <summary>
    /// Created lazily with ??=, then the same instance is returned. The arguments are the command
    /// name, the Ribbon owner type, the label, two icon resource URIs and the description text.
    /// </summary>
    public static UiCommand NewDrawSubDCommand
    {
        get
        {
            newDrawSubDCommand ??= new UiCommand(
                "NewDrawSubDCommand",
                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                "Draw Sub-D",
                "avares://PowerSurfacingStudio/Resources/SubD/S_DrawEdgesOn_32.png",
                "avares://PowerSurfacingStudio/Resources/SubD/S_DrawEdgesOn_24.png",
                "Create a new SubD using Draw Edges to draw on something");

            return newDrawSubDCommand;
        }
    }

    public static UiCommand NewSubDUsingReferenceCommand
    {
        get
        {
            newSubDUsingReferenceCommand ??= new UiCommand(
                "NewSubDUsingReferenceCommand",
                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                "Reverse Engineer Mesh",
                "avares://PowerSurfacingStudio/Resources/SubD/S_NewRESubD_32.png",
                "avares://PowerSurfacingStudio/Resources/SubD/S_NewRESubD_24.png",
                "Create a new SubD for reverse engineering using reference mesh");

            return newSubDUsingReferenceCommand;
        }
    }

    /// <summary>
    /// Unlike CanExecuteHaveMeshObject, this reads only the selected nodes and ignores hover. It
    /// needs exactly one node, and that node must be a VPGAMeshObject.
    /// </summary>
    public static void CanExecuteSubDUsingReferenceCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        if (Global.OpenContext == null)
        {
            e.Handled = false;
            e.CanExecute = false;
            return;
        }

        e.Handled = false;
        e.CanExecute = false;
        
        var selectedObjects = Global.OpenContext.ObjectExec.GetSelectedNodes();
        if (selectedObjects.Size != 1) return;    
        if (selectedObjects[0] is not VPGAMeshObject) return;
            
        e.Handled = true;
        e.CanExecute = true;
    }
    
    public static UiCommand DetachRefMeshFromSubDCommand
    {
        get
        {
            detachRefMeshFromSubDCommand ??= new UiCommand(
                "DetachRefMeshFromSubDCommand",
                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                "Remove RE Mesh",
                "avares://PowerSurfacingStudio/Resources/SubD/S_RemoveREMesh_32.png",
                "avares://PowerSurfacingStudio/Resources/SubD/S_RemoveREMesh_24.png",
                "Detach Reverse Engineering Reference Mesh from the SubD");

            return detachRefMeshFromSubDCommand;
        }
    }
    
    /// <summary>
    /// Enabled only when exactly one SubD is selected and it already has reference geometry to
    /// remove.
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
        
        var graphNodes = Global.OpenContext.ObjectExec.GetSelectedNodes();
        if (graphNodes.Size != 1) return;    
        if (graphNodes[0] is not VPGASubDObject subdObject) return;
        if (subdObject.ReferenceGeometry != null)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }
    
    /// <summary>
    /// Assumes an open context and a SubD that has reference geometry, which is what
    /// CanExecuteDetachRefMeshFromSubDCommand checks. It drops the constraint flag before removing
    /// the reference.
    /// </summary>
    public static void DetachRefMeshFromSubD(object sender, ExecutedRoutedEventArgs e)
    {
        var objects = Global.OpenContext.ObjectExec.GetSelectedNodes();
        if (objects.Size != 1) return;    
        if (objects[0] is not VPGASubDObject subdObject) return;
        subdObject.SubDExec.IsConstrainedToReferenceGeometry = false;
        
        // Holds the mesh in a local before the reference is cleared, so the mesh can be made
        // visible again afterwards.
        AbsGeometricObject meshObject = subdObject.ReferenceGeometry;
        subdObject.ReferenceGeometry = null;
        meshObject.IsNodeVisible = true;
    }
    
    public static UiCommand AddRefMeshToSubDCommand
    {
        get
        {
            addRefMeshToSubDCommand ??= new UiCommand(
                "AddRefMeshToSubDCommand",
                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                "Assign RE Mesh",
                "avares://PowerSurfacingStudio/Resources/SubD/S_AssignREMesh_32.png",
                "avares://PowerSurfacingStudio/Resources/SubD/S_AssignREMesh_24.png",
                "Attach Reverse Engineering Reference Mesh to SubD");

            return addRefMeshToSubDCommand;
        }
    }
    
    /// <summary>
    /// Needs exactly two selected nodes: one mesh, and one SubD-like node. That node is either a
    /// VPGASubDObject or a VPGARealBrepObject whose Parent is a SubDContainerCmd. For example, a
    /// mesh plus a SubD's control-mesh brep gives hasMesh from the first test and hasSubD from the
    /// parent test. Two meshes, or two SubDs, leave one flag false.
    /// </summary>
    public static void CanExecuteAddRefMeshToSubDCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;
        
        if (Global.OpenContext == null)
        {
            return;
        }
        
        var selectedNodes = Global.OpenContext.ObjectExec.GetSelectedNodes();
        if (selectedNodes.Size != 2) return; 
        
        bool hasMesh = false;
        bool hasSubD = false;
        
        if (selectedNodes[0] is VPGAMeshObject || selectedNodes[1] is VPGAMeshObject)
        {
            hasMesh = true;
        }
        
        if (selectedNodes[0] is VPGASubDObject || selectedNodes[1] is VPGASubDObject)
        {
            hasSubD = true;
        }
        
        if (selectedNodes[0] is VPGARealBrepObject && selectedNodes[0].Parent is SubDContainerCmd)
        {
            hasSubD = true;
        }
        if (selectedNodes[1] is VPGARealBrepObject && selectedNodes[1].Parent is SubDContainerCmd)
        {
            hasSubD = true;
        }
            
        // The non-short-circuit & on two bools gives the same result as &&.
        if (hasMesh & hasSubD)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }
    
    /// <summary>
    /// Takes the mesh from the first node, or from the second if the first is not a mesh. The SubD
    /// is resolved in a fixed order: a direct SubD object in the first node, then in the second,
    /// then a brep in a SubDContainerCmd in the first node, then in the second. That container's
    /// SubDObject is used.
    /// </summary>
    public static void AddRefMeshToSubD(object sender, ExecutedRoutedEventArgs e)
    {
        var selectedNodes = Global.OpenContext.ObjectExec.GetSelectedNodes();
        if (selectedNodes.Size != 2) return;    

        VPGASubDObject subDObject = null;
        VPGAMeshObject meshObject = selectedNodes[0] as VPGAMeshObject;
        if (meshObject == null)
        {
            meshObject = selectedNodes[1] as VPGAMeshObject;
        }
        
        // Check if either or both of the objects is a SubD object
        if (selectedNodes[0] is VPGASubDObject)
        {
            subDObject = selectedNodes[0] as VPGASubDObject;
        }
        else if (selectedNodes[1] is VPGASubDObject)
        {
            subDObject = selectedNodes[1] as VPGASubDObject;
        }
        else if (selectedNodes[0] is VPGARealBrepObject realBrep && realBrep.Parent is SubDContainerCmd container) // Check if the object is currently a ControlMesh
        {
            subDObject = container.SubDObject;
        }
        else if (selectedNodes[1] is VPGARealBrepObject realBrepObject && realBrepObject.Parent is SubDContainerCmd otherContainer)
        {
            subDObject = otherContainer.SubDObject;
        }
        
        // Leaves before any selection, color or mode change if either half could not be resolved.
        if (meshObject == null || subDObject == null)
        {
            return;
        }
        
        if (meshObject != null)
        {
            // Clears the selection and the hover hit, then recolors the mesh gray. It invalidates
            // the mesh geometry and refreshes the mesh's graphics cache so the new color is drawn.
            Global.OpenContext.ObjectExec.ClearSelection();
            meshObject.ObjectColor = ConvertColors.IwColorFromWMColor(Colors.Gray);
            Global.HitUnderMouse = null;
            meshObject.Invalidate(ValidationTypes.Geometry);
            meshObject.UpdateNodeGraphicsCache();
        }
        
        // Puts the SubD in reference-mesh mode: constrained to the reference, control-mesh
        // display, vertices and edges shown, fresh snapping parameters and Catmull-Clark
        // subdivision. Of the reference-mode setups in this class, only this one sets the
        // subdivision type.
        subDObject.SubDExec.IsConstrainedToReferenceGeometry = true;
        subDObject.ZBufferEnabled = true;
        subDObject.DisplayMode = SubDDisplayMode.ControlMesh;
        subDObject.HighlightSubDMesh = false;
        subDObject.HideEdges = false;
        subDObject.HideVertices = false;
        subDObject.SnappingParameters = new IwSnappingParameters();
        subDObject.DrawOverReferenceMesh = true;
        subDObject.inRefMeshMode = true;
        subDObject.SubdivisionType = IwSubdivisionSurfaceType.PixarCatmulClark;
                        
        Global.ActiveViewport.DisplayWireframe = true;

        // Clears the command stack and the auxiliary modes so that the distributor pushed next
        // becomes the current mode, bound to this SubD.
        Global.CommandModeController.ClearCommandStack();    
        if (Global.CommandModeController != null)
        {
            Global.CommandModeController.ClearAuxillaryCommandModes();
        }
        
        VPGACommandModeDistributor selectionCmdMode = new VPGACommandModeDistributor(subDObject);
        Global.CommandModeController.PushCommandMode(selectionCmdMode);

        //Add the RE Mesh to the SubD
        subDObject.ReferenceGeometry = meshObject;
        subDObject.HideReferenceGeometry = false;
        
        // Hands the SubD to the UI as the object being edited.
        GlobalCore.UICallback.SetEditingObject(subDObject);                
    }
    
    /// <summary>
    /// Builds a new, unconstrained SubD in the active part and makes it the editing object. It then
    /// starts the draw-poly-edges mode on the SubD's own command mode manager.
    /// </summary>
    public static void NewDrawSubD(object sender, ExecutedRoutedEventArgs e)
    {
        VPGASubDObject subDObject = null;
        
        IwPolyBrep controlMesh = new IwPolyBrep(0.000001);
        subDObject = new VPGASubDObject(null, controlMesh, null, true, true);

        SubDContainerCmd container = new SubDContainerCmd(Global.OpenContext.ActivePart, subDObject);        
                        
        subDObject.SubDExec.IsConstrainedToReferenceGeometry = false;
        subDObject.ZBufferEnabled = true;
        subDObject.DisplayMode = SubDDisplayMode.ControlMesh;
        subDObject.HighlightSubDMesh = false;
        subDObject.HideEdges = false;
        subDObject.HideVertices = false;
        subDObject.SnappingParameters = new IwSnappingParameters();
        subDObject.DrawOverReferenceMesh = true;
        // Not in reference-mesh mode, and not constrained, unlike the reference-based commands.
        subDObject.inRefMeshMode = false;
        
        Global.ActiveViewport.DisplayWireframe = true;

        Global.CommandModeController.ClearCommandStack();    
        if (Global.CommandModeController != null)
        {
            Global.CommandModeController.ClearAuxillaryCommandModes();
        }
        
        VPGACommandModeDistributor selectionCmdMode = new VPGACommandModeDistributor(subDObject);
        Global.CommandModeController.PushCommandMode(selectionCmdMode);

        GlobalCore.UICallback.SetEditingObject(subDObject);                
        // Pushed after SetEditingObject and after the distributor, so this mode sits on the SubD's
        // own stack, beneath the global distributor.
        subDObject.CommandModeManager.PushCommandMode<VPGADrawPolyEdgesCmdMode>();   
        
        // If exactly one construction plane is selected, it becomes the active construction plane.
        // Otherwise the active one is left as it was.
        var cplane = Global.OpenContext.ObjectExec.GetSingleSelectedCplaneObject();
        
        if (cplane != null)
        {
            Global.OpenContext.ActiveConstructionPlane = cplane;
        }
        
        Global.RepaintAllViews();
    }
    
    /// <summary>
    /// Uses the same mesh lookup as its gate, CanExecuteHaveMeshObject. With no mesh it returns
    /// before creating anything, so the inner null test always passes.
    /// </summary>
    public static void NewSubDUsingReference(object sender, ExecutedRoutedEventArgs e)
    {
        VPGAMeshObject refObject = Global.GetSingleEditingSelectedOrHoveredObject<VPGAMeshObject>();
        
        if (refObject == null)
        {
            return;
        }

        VPGASubDObject subDObject = null;
        
        if (refObject != null)
        {
            // The new SubD starts from a new IwPolyBrep control mesh and is placed in the active
            // part through a SubDContainerCmd.
            IwPolyBrep controlMesh = new IwPolyBrep(0.000001);
            subDObject = new VPGASubDObject(null, controlMesh, null, true, true);

            SubDContainerCmd container = new SubDContainerCmd(Global.OpenContext.ActivePart, subDObject);
                        
            // Clears the selection and hover, then grays the reference mesh and refreshes its
            // graphics, the same as AddRefMeshToSubD.
            Global.OpenContext.ObjectExec.ClearSelection();
            refObject.ObjectColor = ConvertColors.IwColorFromWMColor(Colors.Gray);
            Global.HitUnderMouse = null;
            refObject.Invalidate(ValidationTypes.Geometry);
            refObject.UpdateNodeGraphicsCache();
        }
        
        subDObject.SubDExec.IsConstrainedToReferenceGeometry = true;
        subDObject.ZBufferEnabled = true;
        subDObject.DisplayMode = SubDDisplayMode.ControlMesh;
        subDObject.HighlightSubDMesh = false;
        subDObject.HideEdges = false;
        subDObject.HideVertices = false;
        subDObject.SnappingParameters = new IwSnappingParameters();
        subDObject.DrawOverReferenceMesh = true;
        subDObject.inRefMeshMode = true;
        
        Global.ActiveViewport.DisplayWireframe = true;

        Global.CommandModeController.ClearCommandStack();    
        if (Global.CommandModeController != null)
        {
            Global.CommandModeController.ClearAuxillaryCommandModes();
        }
        

        //Add the RE Mesh to the SubD
        subDObject.ReferenceGeometry = refObject;
        subDObject.HideReferenceGeometry = false;
        
        VPGACommandModeDistributor selectionCmdMode = new VPGACommandModeDistributor(subDObject);
        Global.CommandModeController.PushCommandMode(selectionCmdMode);
        
        GlobalCore.UICallback.SetEditingObject(subDObject);       
        
        Global.RepaintAllViews();
    }
    
    
    public static UiCommand CreateSubDFromReferenceCommand
    {
        get
        {
            createSubDFromReferenceCommand ??= new UiCommand(
                "NewPolyFromReferenceCommand",
                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                "New SubD with Mesh",
                "avares://PowerSurfacingStudio/Resources/SubD/S_NewRetopoSubD_24.png",
                "avares://PowerSurfacingStudio/Resources/SubD/S_NewRetopoSubD_24.png",
                "Create a new SubD from a reference mesh");

            return createSubDFromReferenceCommand;
        }
    }
    
    
    public static UiCommand CreateReferenceMeshFromSubDCommand
    {
        get
        {
            createReferenceMeshFromSubDCommand ??= new UiCommand(
                "NewPolyWithRefernceCommand",
                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                "From",
                "avares://PowerSurfacingStudio/Resources/SubD/new_with_reference_32.png",
                "avares://PowerSurfacingStudio/Resources/SubD/new_with_reference_32.png",
                "Create new poly using a reference mesh");

            return createReferenceMeshFromSubDCommand;
        }
    }

    /// <summary>
    /// Runs only after the user accepts the retopology warning. It turns the editing SubD's control
    /// mesh into a new mesh object and removes the old SubD from the graphic container. It then
    /// builds a new SubD constrained to that mesh and copies the old poly-face selection sets onto
    /// the mesh.
    /// </summary>
    public static void CreateReferenceMeshFromSubD(object sender, ExecutedRoutedEventArgs e)
    {
        if (GlobalCore.UICallback.ShowRetopoWarning() == false)
        {
            return;
        }
        
        // Both casts assume the current mode is a distributor whose own current mode is sub-object
        // selection. The next cast assumes the editing object is a SubD. Any other state gives
        // null and the next dereference throws.
        VPGACommandModeDistributor distributor = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
        VPGASubObjectSelectionCmdMode selCmdMode = distributor.CommandModeMgr.CurrentCommandMode as VPGASubObjectSelectionCmdMode;
        selCmdMode.SetGizmoVisibility(false); 

        VPGASubDObject subdObject = Global.CurrentEditingObject as VPGASubDObject;
        
        //Close the curvature window if it is open
        if (subdObject.ShaderDisplay == ShaderDisplayStyle.Curvature)
        {
            GlobalCore.UICallback.CloseCurvatureDisplayWindow();
        }

        //Close the distance window if it is open
        if (subdObject.ShaderDisplay == ShaderDisplayStyle.Distance)
        {
            GlobalCore.UICallback.CloseDistanceDisplayWindow();
        }
            
        subdObject.ShaderDisplay = ShaderDisplayStyle.Default;

        IwPolyBrep currentControlMesh = subdObject.SubDExec.ControlMesh;
        // The mesh is built from the old control mesh before the old SubD is removed. Note that
        // subdObject (the old SubD) and subDObject (the new one) differ only in case.
        VPGAMeshObject mesh = new VPGAMeshObject(currentControlMesh.CreateMeshStructureFromPolyBrep(false, false), true);
        
        Global.OpenContext.GraphicObjContainer.RemoveChild(subdObject);

        IwPolyBrep controlMesh = new IwPolyBrep(0.000001);
        VPGASubDObject subDObject = new VPGASubDObject(null, controlMesh, null, true, true);

        SubDContainerCmd container = new SubDContainerCmd(Global.OpenContext.ActivePart, subDObject);
        
        subDObject.SubDExec.IsConstrainedToReferenceGeometry = true;
        subDObject.ZBufferEnabled = true;
        subDObject.DisplayMode = SubDDisplayMode.ControlMesh;
        subDObject.HighlightSubDMesh = false;
        subDObject.HideEdges = false;
        subDObject.HideVertices = false;
        subDObject.SnappingParameters = new IwSnappingParameters();
        // The new SubD takes over the old SubD's FeaturePid.
        subDObject.FeaturePid = subdObject.FeaturePid;
        
        // If selection sets exist in the source SubD set, try to map them to the mesh object
        if (subdObject.SubDExec.SelectionSets != null && subdObject.SubDExec.SelectionSets.Size > 0)
        {
            // Mapping from PolyFace.UniqueId to PolyFace.Index
            Dictionary<int, int> uniqueIdToIndexMap = new Dictionary<int, int>();
            
            // Maps each poly face's UniqueId to its position plus one, so the indices are 1-based.
            // For example, UniqueIds 17, 42 and 5 map to 1, 2 and 3. Dictionary.Add throws if two
            // faces share a UniqueId.
            var polyFaces = subdObject.SubDExec.ControlMesh.GetPolyFaces();
            for (int i = 0; i < polyFaces.Size; i++)
            {
                uniqueIdToIndexMap.Add(polyFaces[i].UniqueId, i + 1);
            }

            for (int i = 0; i < subdObject.SubDExec.SelectionSets.Size; i++)
            {
                AbstractTopologySelection selectionSet = subdObject.SubDExec.SelectionSets[i];
                
                // Get the selected IDs from the selection set. SelectionSets only support Polyfaces atm.
                IwTArray<int> selectedIds = selectionSet.GetSelectedIds();

                // PolyFace Ids are all based off UniqueIds rather than index. Convert to index, then to mesh face index
                IwTArray<int> polyFaceIndices = new IwTArray<int>();
                // Ids missing from the map are dropped. Continuing the example, the selected ids
                // {42, 99} become the indices {2}.
                for (int j = 0; j < selectedIds.Size; j++)
                {
                    if (uniqueIdToIndexMap.ContainsKey(selectedIds[j]))
                    {
                        polyFaceIndices.Add(uniqueIdToIndexMap[selectedIds[j]]);
                    }
                }
                
                // An exact type match, so subclasses of PolyFaceSelection and any other selection
                // kind are skipped, and their converted indices are discarded.
                if (selectionSet.GetType() == typeof(PolyFaceSelection))
                {
                    // A face selection is created on the new mesh and given the source set's name.
                    // The converted indices are added to it, and it is stored in the mesh's
                    // selection sets.
                    MeshFaceSelection meshFaceSelection = (MeshFaceSelection)AbstractMeshSelection.CreateSelection(mesh.MeshExec, TopologyType.Face);
                    meshFaceSelection.Name = selectionSet.Name;
                    
                    int[] polyFaceArray = polyFaceIndices.ToArray();
                    meshFaceSelection.AddIDArray(polyFaceArray);
                    mesh.MeshExec.SelectionSets.Add(meshFaceSelection);
                }
            }
        }
        
        // The same reset as the other creators: wireframe on, command stack and auxiliary modes
        // cleared, then a distributor pushed for the new SubD.
        Global.ActiveViewport.DisplayWireframe = true;

        Global.CommandModeController.ClearCommandStack();    
        if (Global.CommandModeController != null)
        {
            Global.CommandModeController.ClearAuxillaryCommandModes();
        }
        
        VPGACommandModeDistributor selectionCmdMode = new VPGACommandModeDistributor(subDObject);
        Global.CommandModeController.PushCommandMode(selectionCmdMode);

        //Add the RE Mesh to the SubD
        subDObject.ReferenceGeometry = mesh;
        subDObject.HideReferenceGeometry = false;
        
        // Uses SetCurrentSubD instead of SetEditingObject. The draw-over and reference-mode flags
        // are set after that call, unlike in the other creators.
        GlobalCore.UICallback.SetCurrentSubD(subDObject);                
        subDObject.DrawOverReferenceMesh = true;
        subDObject.inRefMeshMode = true;
        
        GlobalCore.UICallback.UpdateRetopoVisibility(true);

        // The selection set list is refreshed only when the new mesh ended up with at least one
        // selection set.
        if (mesh.MeshExec.SelectionSets.Size > 0)
        {
            GlobalCore.UICallback.UpdateSelectionSetList(false, true);
        }
    }
    
    /// <summary>
    /// Primitive and utility commands, lazily cached like those above. This class creates them but
    /// does not bind them in InitializeCommandBindings.
    /// </summary>
    public static UiCommand SubDRectangleCommand
    {
        get
        {
            subDRectangleCommand ??= new UiCommand(
                "SubDRectangleCommand",
                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                "Rectangle",
                "avares://PowerSurfacingStudio/Resources/SubD/S_CreatePlane_32.png",
                "avares://PowerSurfacingStudio/Resources/SubD/S_CreatePlane_32.png",
                "Make Rectangle");

            return subDRectangleCommand;
        }
    }
        
    public static UiCommand SubDBoxCommand
    {
        get
        {
            subDBoxCommand ??= new UiCommand(
                "SubDBoxCommand",
                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                "Sub-D Box",
                "avares://PowerSurfacingStudio/Resources/SubD/S_CreateBox_32.png",
                "avares://PowerSurfacingStudio/Resources/SubD/S_CreateBox_32.png",
                "Make box");

            return subDBoxCommand;
        }
    }
        
    public static UiCommand SubDCylinderCommand
    {
        get
        {
            subDCylinderCommand ??= new UiCommand(
                "SubDCylinderCommand",
                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                "Cylinder",
                "avares://PowerSurfacingStudio/Resources/SubD/S_CreateCylinder_32.png",
                "avares://PowerSurfacingStudio/Resources/SubD/S_CreateCylinder_32.png",
                "Make cylinder");

            return subDCylinderCommand;
        }
    }

    public static UiCommand SubDTorusCommand
    {
        get
        {
            subDTorusCommand ??= new UiCommand(
                "SubDTorusCommand",
                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                "Torus",
                "avares://PowerSurfacingStudio/Resources/SubD/S_CreateTorus_32.png",
                "avares://PowerSurfacingStudio/Resources/SubD/S_CreateTorus_32.png",
                "Make Torus");

            return subDTorusCommand;
        }
    }
        
    public static UiCommand SubDConeCommand
    {
        get
        {
            subDConeCommand ??= new UiCommand(
                "SubDConeCommand",
                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                "Cone",
                "avares://PowerSurfacingStudio/Resources/SubD/S_CreateCone_32.png",
                "avares://PowerSurfacingStudio/Resources/SubD/S_CreateCone_32.png",
                "Make cone");

            return subDConeCommand;
        }
    }
    
    public static UiCommand SubDCenterObjectCommand
    {
        get
        {
            subDCenterObjectCommand ??= new UiCommand(
                "SubDCenterObjectCommand",
                typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon),
                "Center Object",
                "avares://PowerSurfacingStudio/Resources/SubD/center_object_32.png",
                "avares://PowerSurfacingStudio/Resources/SubD/center_object_24.png",
                "Center the currently selected object");

            return subDCenterObjectCommand;
        }

    }
    
    /// <summary>
    /// Moves the editing SubD's control mesh so that the center of its bounding box lands on the
    /// origin. Without a SubD being edited, it asserts and returns unchanged.
    /// </summary>
    public static void SubDCenterObject(object sender, ExecutedRoutedEventArgs e)
    {
        VPGASubDObject subdObject = Global.CurrentEditingObject as VPGASubDObject;
        
        if (subdObject == null)
        {
            IwAssert.Fails();
            return;
        }
        
        IwPolyBrep controlMesh = subdObject.SubDExec.ControlMesh;

        IwExtent3d boundingBox = new IwExtent3d();
        // For example, an extent from (2,0,0) to (6,4,2) has its center at (4,2,1). The
        // translation by (-4,-2,-1) moves the extent to (-2,-2,-1) through (2,2,1).
        controlMesh.CalculateBoundingBox(ref boundingBox);

        IwVector3d centerPoint = boundingBox.Center();
        
        IwAxis2Placement translation = new IwAxis2Placement(false);
        translation.Translate(-centerPoint);

        // The transform is applied in place to the control mesh, with a unit scale vector.
        controlMesh.Transform(translation, new IwVector3d(1, 1, 1));
        
        // Records, as modifications since the last update, a set of flags that includes Geometry,
        // Topology and All. Geometry validation is then invalidated and every view is repainted.
        subdObject.SubDModelViewManager.MeshModificationTypesSinceLastUpdate |= GeomOperationTypes.None | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.All;
        subdObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.Geometry);
    
        Global.RepaintAllViews();
    }
        
}
