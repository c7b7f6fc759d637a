/*
 * Turns mouse down, move and up events into mesh sub-object selection. Each event picks on the
 * mesh, builds a set of sub-objects under the cursor, and then changes the mesh executive's
 * selection. Mouse down picks a seed, turns face hits into face-group hits, and either paints with
 * a brush at once or arms box selection. Mouse move keeps the hover highlight current, paints or
 * adds along a drag, and lets a horizontal drag scale an adjustable selection; mouse up commits a
 * click, a box or an adjustment. Gizmo moves build up in a pending transform that EndTransform
 * applies and resets, and each mouse handler holds repaints off with a global flag until its end.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
namespace Teltazo.VPGATopLevelObjects;
public class VPGAMeshSubObjectSelectionCmdMode : VPGASubObjectSelectionCmdMode
{
    /// <summary>
    /// MouseMoveXY sets this when a left-button drag is scaling an adjustable selection, and clears
    /// it at the start of every call. While it is true, MouseUp commits the adjusted under-cursor
    /// set and skips its normal click, box and gizmo handling.
    /// </summary>
    bool doingAdjustment = false;
    /// <summary>
    /// This and the tuning properties below only forward to the VPGAMeshObject being edited, so the
    /// values are stored on the mesh object rather than on this mode. Each of them requires
    /// GeomObject to be a VPGAMeshObject; otherwise the as-cast gives null and the access throws
    /// NullReferenceException despite the null-forgiving operator.
    /// </summary>
    public double MeshSelMaxFaceAngle
    {
        get { return ((GeomObject as VPGAMeshObject)!.MeshSelMaxFaceAngle); }
        set { (GeomObject as VPGAMeshObject)!.MeshSelMaxFaceAngle = value; }
    }
    public double MeshSelMaxAreaAngle
    {
        get { return ((GeomObject as VPGAMeshObject)!.MeshSelMaxAreaAngle); }
        set { (GeomObject as VPGAMeshObject)!.MeshSelMaxAreaAngle = value; }
    }
    public int MeshAreaSelectionInteriorFillRings
    {
        get { return ((GeomObject as VPGAMeshObject)!.MeshAreaSelectionInteriorFillRings); }
        set { (GeomObject as VPGAMeshObject)!.MeshAreaSelectionInteriorFillRings = value; }
    }
    public double CylinderSelectionAngle
    {
        get { return ((GeomObject as VPGAMeshObject)!.CylinderSelectionAngle); }
        set { (GeomObject as VPGAMeshObject)!.CylinderSelectionAngle = value; }
    }

    public double CylinderMaxDeviationPercent
    {
        get { return ((GeomObject as VPGAMeshObject)!.CylinderMaxDeviationPercent); }
        set { (GeomObject as VPGAMeshObject)!.CylinderMaxDeviationPercent = value; }
    }

    public double PlaneSelectionAngle
    {
        get { return ((GeomObject as VPGAMeshObject)!.PlaneSelectionAngle); }
        set { (GeomObject as VPGAMeshObject)!.PlaneSelectionAngle = value; }
    }

    public double PlaneMaxDeviationPercent
    {
        get { return ((GeomObject as VPGAMeshObject)!.PlaneMaxDeviationPercent); }
        set { (GeomObject as VPGAMeshObject)!.PlaneMaxDeviationPercent = value; }
    }
    public int StepBackRings
    {
        get { return ((GeomObject as VPGAMeshObject)!.StepBackRings); }
        set { (GeomObject as VPGAMeshObject)!.StepBackRings = value; }
    }
    /// <summary>
    /// Holds the pending gizmo transform for the current drag. UpdateCurrentTransform builds it up,
    /// EndTransform applies it to the selection and resets it to Identity, and
    /// ForceTransformToObject applies it at once. A value other than Identity means a transform has
    /// been gathered but not yet applied.
    /// </summary>
    IwAxis2Placement transform = IwAxis2Placement.Identity;
    public VPGAMeshSubObjectSelectionCmdMode()
        : base()
    {

    }
    /// <summary>
    /// Replaces the under-cursor set with every sub-object the mesh finds from the seed idObj under
    /// the given filter. Hits on any other node are ignored, so a hit already rewritten to a
    /// face-group object leaves the set unchanged. The hit is passed by reference, and the possibly
    /// updated hit is stored along with the ids.
    /// </summary>
    public override void AddMoreSubObjectsUnderCursor(IIdentifiable idObj, SelectionHit hit, TopologyType selectionFilter, bool chooseLoopOrRing, bool facesWereSelected, bool mouseDown = false, double adjustmentFactor = 1)
    {
        if (hit.hitNode != GeomObject)
            return;
        IwTArray<IIdentifiable> returnedIds = MeshObject.FindAllSubObjectsUnderCursor(idObj, ref hit, selectionFilter, adjustmentFactor);
        GeomObject.SetSubObjectsUnderCursor(returnedIds, hit);
    }

    /// <summary>
    /// Makes the parent MeshContainerCmd visible before base.BeginMode runs. The Face filter is set
    /// after the base call, so Face is the active filter once the mode starts, whatever the base
    /// left. Requires a VPGAMeshObject whose parent is a MeshContainerCmd; otherwise the cast
    /// throws.
    /// </summary>
    public override void BeginMode(CommandWithParameters workingCommand)
    {
        VPGAMeshObject meshOb = GeomObject as VPGAMeshObject;
        (meshOb.Parent as MeshContainerCmd)!.IsNodeVisible = true;
        base.BeginMode(workingCommand);
        ActiveSelectionFilter = TopologyType.Face;
        GlobalCore.UICallback.UpdateSubObjectSelectionWindowStatus();
        GlobalCore.UICallback.RefreshObjectViewer();
    }

    /// <summary>
    /// The base step runs first. Then, unless the mesh executive's KeepCommandStack is set, the
    /// command stack is disposed and replaced by an empty one bound to the same executive, so
    /// commands gathered during this mode don't carry over. If GeomObject is not a VPGAMeshObject,
    /// the stack handling is skipped.
    /// </summary>
    public override void EndMode(bool cancelCommand = false)
    {
        base.EndMode(cancelCommand);
        VPGAMeshObject meshOb = GeomObject as VPGAMeshObject;
        if (meshOb != null)
        {
            if (!meshOb.MeshExec!.KeepCommandStack)
            {
                meshOb.MeshExec!.CommandStack.Dispose();
                meshOb.MeshExec!.CommandStack = new CommandStack(meshOb.MeshExec!);
            }
        }
    }
    /// <summary>
    /// Scaling deltas don't compose: the pending transform becomes the scaling origin carrying the
    /// delta's scale, so each scaling update replaces the earlier one. Other deltas are composed
    /// onto the pending transform. The ribbon status is refreshed in every case, even when
    /// GeomObject is not a mesh.
    /// </summary>
    public override void UpdateCurrentTransform(IwAxis2Placement deltaTransform, IwAxis2Placement scalingOrigin)
    {
        if (GeomObject is VPGAMeshObject)
        {
            if (deltaTransform.IsScaling)
            {
                transform = scalingOrigin;
                transform.Scale = deltaTransform.Scale;
            }
            else
                transform = deltaTransform.TransformAxis2Placement(transform);
        }
        UpdateRibbonStatusForSelection();
    }

    /// <summary>
    /// Forwards to the base unchanged. EndTransform and ForceTransformToObject call it with the
    /// pending transform passed as both the delta and the running total.
    /// </summary>
    public override void UpdateTransform(IwAxis2Placement deltaTransform, IwAxis2Placement totalOfDeltaTransforms, IwAxis2Placement instanceOrMirrorTransform)
    {
        base.UpdateTransform(deltaTransform, totalOfDeltaTransforms, instanceOrMirrorTransform);
    }

    /// <summary>
    /// Only a MeshFaceSelection lists ids. For three faces with UniqueIds 4, 9 and 12 the text is
    /// "3 Face(s) Selected - 4, 9, 12, " with the trailing separator kept. Any other selection
    /// kind, and a count of zero, both show "No Sub-Objects Selected". Requires Executive to be
    /// set.
    /// </summary>
    public override void UpdateRibbonStatusForSelection()
    {
        int selectionCount = Executive!.GetSelectionCount();
        VPGASubObjectSelectionCmdMode selectionCmdMode = Global.GetSelectionCmdMode()!;
        if (selectionCount > 0)
        {
            StringBuilder sb = new StringBuilder();
            if (Executive.CurrentSelection is MeshFaceSelection)
            {
                sb.AppendFormat("{0} Face(s) Selected", selectionCount);
                string message = sb.ToString();
                IwTArray<IwMeshFace> meshFaces = (Executive.CurrentSelection as MeshFaceSelection)!.GetMeshFaces();
                // Lists at most the first ten ids. With 5000 faces selected, the line still names
                // only ten, while the count before the dash stays 5000.
                int n = Math.Min(meshFaces.Size, 10);
                message += " - ";
                for (int i = 0; i < n; i++)
                {
                    IwMeshFace f = meshFaces[i];
                    message += f.UniqueId.ToString() + ", ";
                }
                GlobalCore.UICallback.SetRibbonWindowStatus(message);
            }
            else
                GlobalCore.UICallback.SetRibbonWindowStatus("No Sub-Objects Selected");
        }
        else
            GlobalCore.UICallback.SetRibbonWindowStatus("No Sub-Objects Selected");
    }

    /// <summary>
    /// Repaints are held off by the global flag for the whole handler. The finally block clears the
    /// flag and repaints once, and because every early return passes through finally, the flag is
    /// always reset.
    /// </summary>
    public override void MouseDown(object? sender, IwMouseData mData)
    {
        GlobalCore.RepaintAllViewsDisabled = true;
        try
        {
            MouseIsDown = true;
            MouseDownPt = new IwVector2d(mData.X, mData.Y);
            // A right or middle press only drops any gizmo handle selection, hides the gizmo,
            // clears the gizmo-under-cursor flag and cancels a pending double-click. No pick or
            // selection change happens, which leaves the right-click context menu to MouseUp.
            if (mData.RightButton || mData.MiddleButton)
            {
                if (XFormGizmo is not null && XFormGizmo.IsAnythingInGizmoSelected())
                {
                    XFormGizmo.ClearSelections();
                    XFormGizmo.IsNodeVisible = false;
                    Global.OpenContext!.GizmoObjContainer!.GizmoUnderCursor = false;
                }
                MouseDoubleClicking = false;
                return;
            }

            // On a single press the gizmo container sees the press first. If a gizmo handle is
            // under the cursor, the handler returns so the press drives the gizmo rather than the
            // selection. The gizmo is hidden while nothing in it is selected.
            if (!MouseDoubleClicking)
            {
                MouseButtonHeldOnGizmo = false;
                Global.OpenContext!.GizmoObjContainer!.OnBegin(mData.X, mData.Y);
                SetSelectionFilters();
                if (XFormGizmo is not null)
                {
                    if (!XFormGizmo.IsAnythingInGizmoSelected())
                        SetGizmoVisibility(false);
                }
                if (Global.OpenContext!.GizmoObjContainer!.GizmoUnderCursor)
                {
                    return;
                }
            }
            LastMouseDragPoint = MouseDownPt;
            DraggingWithLMBDown = false;
            BoxSelection = false;
            // A double-click over a selected transform gizmo, or over a selected ring-expand
            // soft-selection gizmo, ends the double-click and changes nothing.
            if (MouseDoubleClicking && XFormGizmo is not null && XFormGizmo.IsAnythingInGizmoSelected())
            {
                MouseDoubleClicking = false;
                return;
            }
            if (MouseDoubleClicking && RingExpandSoftSelGizmo is not null && RingExpandSoftSelGizmo.IsAnythingInGizmoSelected())
            {
                MouseDoubleClicking = false;
                return;
            }
            AddedGeometryOnMouseDown = false;
            bool selectionWasFaceType = AreFacesSelected();
            int x = mData.X, y = mData.Y;
            Global.ClearSelectionHits();
            // With Ctrl or Shift held, the pick uses the kind of the current selection instead of
            // the active filter. Adding or toggling therefore stays with the same sub-object kind;
            // for example, edges keep picking edges even when the filter is Face.
            TopologyType sTF = ActiveSelectionFilter;
            if (CtrlHeld || ShiftHeld)
            {
                sTF = CurrentSelectionType;
            }
            // Pick fills the global hit list, and GetClosestSelectionHit takes the nearest hit.
            // The old under-cursor set is cleared first, so it holds only what this press found.
            if (GeomObject!.Pick(sTF, x, y))
            {
                GeomObject!.ClearSubObjectsUnderCursor();
                SelectionHit hit = Global.GetClosestSelectionHit()!;
                IIdentifiable idObj = hit.GetHitSubObject()!;
                // A plain mesh face hit is rewritten into a hit on its face group. When that
                // changes the hit node to a face-group object, the whole group becomes the
                // under-cursor object. Otherwise the face seeds the set and
                // AddMoreSubObjectsUnderCursor grows it from there.
                if (idObj is IwMeshFace)
                {
                    MeshObject!.ConvertHitToFaceGroupHit(ref hit);
                }

                if (hit.hitNode != MeshObject)
                {
                    VPGAMeshFaceGroupObject? meshFaceGroupObj = hit.hitNode as VPGAMeshFaceGroupObject;

                    if (meshFaceGroupObj is not null)
                    {
                        MeshFaceGroup? meshFaceGroup = meshFaceGroupObj.GetMeshFaceGroup();
                        GeomObject.SetSubObjectUnderCursor(meshFaceGroup, hit, sTF);
                    }
                }
                else if (idObj is not null)
                {
                    GeomObject.SetSubObjectUnderCursor(idObj, hit, sTF);
                    bool selectionIsFaceType = AreFacesSelected();
                    AddMoreSubObjectsUnderCursor(idObj, hit, sTF, false, selectionIsFaceType, false);
                }
                if (idObj is not null)
                {
                    // Sketch edges and vertices set the selection type directly, and every other
                    // hit asks the executive for its kind. That kind is what a later press with
                    // Ctrl or Shift picks with.
                    if (hit.hitNode is VPGASketchObject && idObj is IwPolyEdge)
                        CurrentSelectionType = TopologyType.Edge;

                    else if (hit.hitNode is VPGASketchObject && idObj is IwPolyVertex)
                        CurrentSelectionType = TopologyType.Vertex;
                    else
                        CurrentSelectionType = GeomObject.AbsExecutive!.GetSubObjectTypeOfIIdentifiable(idObj);
                    // Paint selection acts on the press itself. The brush circle is placed at the
                    // hit and its origin is mapped into node space through the inverse of the node
                    // placement. Everything within Radius times OnePixelSize of that centre along
                    // the view ray becomes the under-cursor set. The toggle option removes those
                    // ids, the add option adds them, and otherwise they replace the selection.
                    if (UsePaintSelection)
                    {
                        PlaceBrushCircle(hit);
                        IwAxis2Placement t = GeomObject.NodePlacement!;
                        IwVector3d center = t.InvertPoint3d(BrushCircle!.LocalPlacement.Origin!);
                        // The view ray at the press point gives the direction used when gathering
                        // sub-objects inside the brush radius.
                        Global.ActiveViewport!.CreateNodeSpaceRay(x, y, GeomObject, out IwVector3d rayStart, out IwVector3d rayVector);
                        GeomObject.SetSubObjectUnderCursorWithRadius(idObj, center, rayVector, BrushCircle.Radius * BrushCircle.OnePixelSize);
                        HashSet<IwAObject>? objsUnderCursor = GeomObject.GetSubObjectsUnderCursor<IwAObject>();
                        if (objsUnderCursor != null)
                        {
                            IwTArray<int> uniqueIds = [];
                            foreach (IwAObject obj in objsUnderCursor)
                            {
                                IIdentifiable id = (IIdentifiable)obj;
                                uniqueIds.Add(id.UniqueId);
                            }
                            if (ToggleSelectionOption)
                                RemoveFromSelection(uniqueIds);
                            else if (AddToSelectionOption)
                                AddToSelection(uniqueIds);
                            else
                            {
                                ClearSelection();
                                AddToSelection(uniqueIds, false);
                            }
                        }
                        SnapGizmoPlacementToSelection(false);
                    }
                    // Skipped during a double-click; the finally block still repaints once.
                    if (!MouseDoubleClicking)
                    {
                        GeomObject.Invalidate(ValidationTypes.None);
                        Global.RepaintAllViews();
                    }
                }
                // Outside continuous and paint modes, the press only arms a box selection and
                // returns. A drag past the fence distance becomes a box in MouseUp, and a short
                // click is committed there from the under-cursor set.
                SnapGizmoPlacementToSelection(false);
                if (!ContinuousSelectionMode && !UsePaintSelection)
                {

                    BoxSelection = true;
                    return;
                }
            }
            else
            {
                // A press on empty space drops any highlight and clears the whole selection,
                // including the per-group selections that ClearSelection also clears.
                if (GeomObject.HaveSubObjectsUnderCursor(true))
                {
                    GeomObject.ClearSubObjectsUnderCursor();
                    GeomObject.Invalidate(ValidationTypes.None);
                    Global.RepaintAllViews();
                }
                ClearSelection();
            }
        }
        finally
        {
            GlobalCore.RepaintAllViewsDisabled = false;
            Global.RepaintAllViews();
        }
    }

    /// <summary>
    /// The selected face groups are read before MeshExec.ClearSelection empties the selection. Each
    /// group object's own brep selection is cleared and invalidated too, so no face inside a group
    /// stays selected. Groups without a face-group object are skipped.
    /// </summary>
    public override void ClearSelection()
    {
        MeshFaceGroupSelection? meshFaceGroupSelection = MeshExec!.CurrentSelection as AbstractMeshSelection as MeshFaceGroupSelection;
        if (meshFaceGroupSelection is not null)
        {
            IwTArray<MeshFaceGroup> faceGroups = meshFaceGroupSelection.GetSelectedFaceGroups();
            foreach (MeshFaceGroup meshFaceGroup in faceGroups)
            {
                VPGAMeshFaceGroupObject? meshFaceGroupObject = MeshObject.GetFaceGroupObjectOfFaceGroup(meshFaceGroup);
                if (meshFaceGroupObject is not null)
                {
                    meshFaceGroupObject.BrepExec!.ClearSelection();
                    meshFaceGroupObject.Invalidate(ValidationTypes.None);
                }
            }
        }
        MeshExec!.ClearSelection();
        MeshObject.Invalidate(ValidationTypes.None);
    }
    /// <summary>
    /// Any exception is caught and reported through IwAssert.Message, so none leaves the handler;
    /// state changed before the throw is kept.
    /// </summary>
    public override void MouseUp(object? sender, IwMouseData mData)
    {
        try
        {
            // After an adjustment drag, the scaled under-cursor set is committed as the selection.
            // The handler then returns before the mouse-down flags and the click handling below
            // run.
            if (doingAdjustment && GeomObject.HaveSubObjectsUnderCursor(true))
            {
                SelectSubObjectsUnderCursor(ActiveSelectionFilter);
                SnapGizmoPlacementToSelection(false);
                GeomObject.SetAllMeshesAttributes(true);
                Global.RepaintAllViews();
                return;
            }

            LeftMouseIsDown = false;
            MouseIsDown = false;
            SetSelectionFilters();
            int x = mData.X, y = mData.Y;
            IwVector2d mouseUp = new IwVector2d(x, y);
            // The platform tolerance is scaled by 100. If the setting were 0.05, moveTol would be
            // 5, so a right-button release less than 5 pixels from the press on both axes opens
            // the context menu instead of selecting.
            double moveTol = Global.PlatformSettings!.RightClickMoveTolerance * 100;
            if (mData.RightButton && Math.Abs(x - MouseDownPt.x) < moveTol && Math.Abs(y - MouseDownPt.y) < moveTol)
            {
                GlobalCore.UICallback.LoadSubObjectContextMenu(GeomObject, mData.X, mData.Y);
                return;
            }
            // A left drag that armed box selection selects with a node-space box from the press
            // point to the release point. A drag whose start x is less than the last drag x forces
            // complete inclusion; otherwise the MustBeCompletelyInsideSelectionBox setting
            // decides. The ray at the release point gives FrontFacingSelection its view direction,
            // and MouseMove then refreshes the hover state.
            if (BoxSelection && DraggingWithLMBDown && (!ContinuousSelectionMode))
            {
                IwPseudoBox pseudoBox = GeomObject!.CreateNodeSpacePseudoBox((int)MouseDownPt.x, (int)MouseDownPt.y, x, y);
                Global.ActiveViewport!.CreateNodeSpaceRay(x, y, GeomObject, out IwVector3d rayStart, out IwVector3d rayVector);
                SetSelectionFilters();
                bool mustBeCompletelyIncluded = MustBeCompletelyInsideSelectionBox;
                if (MouseDownPt.x < LastMouseDragPoint.x)
                    mustBeCompletelyIncluded = true;
                AddToSelection(pseudoBox, mustBeCompletelyIncluded, FrontFacingSelection, rayVector);
                SnapGizmoPlacementToSelection(false);
                if (GeomObject.HaveSubObjectsUnderCursor(true))
                    GeomObject.ClearSubObjectsUnderCursor();
                MouseMove(sender, mData);
            }

            // On a single click the gizmo container finishes any gizmo drag. A release at any
            // point other than the press point ends the pending transform through EndTransform. If
            // a gizmo was selected, the hover state is refreshed and nothing else happens.
            if (!MouseDoubleClicking)
            {
                bool anyGizmoSelected = IsAnyGizmoSelected();
                if (anyGizmoSelected)
                    Global.OpenContext!.GizmoObjContainer!.OnEnd();
                if (MouseButtonHeldOnGizmo)
                    MouseUpMouseButtonHeldOnGizmo();
                MouseButtonHeldOnGizmo = false;
                DraggingWithLMBDown = false;
                BoxSelection = false;
                if ((int)MouseDownPt.x != x || (int)MouseDownPt.y != y)
                    EndTransform();
                if (anyGizmoSelected)
                {
                    MouseMoveXY(x, y, false);
                    return;
                }
            }
            // The release of a double-click turns on the add option, so what follows adds to the
            // selection rather than replacing it.
            if (MouseDoubleClicking)
                AddToSelectionOption = true;

            MouseDoubleClicking = false;

            // When the press added geometry, the release only invalidates and redraws.
            if (AddedGeometryOnMouseDown)
            {
                AddedGeometryOnMouseDown = false;
                GeomObject!.Invalidate(ValidationTypes.None);
                Global.RepaintAllViews();
                return;
            }
            // A left release within MouseDownFenceDistance of the press counts as a click. The
            // under-cursor set is committed only when OldStartEdge is null. The gizmo then snaps
            // to the selection; it is hidden while adding or toggling, and otherwise shown unless
            // HideGizmo is set. A click that leaves nothing selected clears the selection unless
            // the add option is on.
            IwVector2d mouseInstantDownDiff = mouseUp;
            if (mouseInstantDownDiff.DistanceBetween(MouseDownPt) < MouseDownFenceDistance && mData.LeftButton)
            {
                if (OldStartEdge == null && GeomObject.HaveSubObjectsUnderCursor(true))
                {

                    SelectSubObjectsUnderCursor(ActiveSelectionFilter);
                    MouseMoveXY(x, y, true);
                }
                if (Executive!.GetSelectionCount() > 0)
                {
                    if (XFormGizmo is not null)
                    {
                        SnapGizmoPlacementToSelection(false);
                                if (AddToSelectionOption || ToggleSelectionOption)
                            XFormGizmo.IsNodeVisible = false;
                        else if (!HideGizmo)
                            XFormGizmo.IsNodeVisible = true;
                    }
                }
                else
                {
                    if (!AddToSelectionOption)
                        ClearSelection();
                }
            }
            // When adding geometry or using a world-oriented gizmo, the gizmo placement is
            // re-snapped after every release, not only after clicks.
            if (AddGeometryOption ||Orientation==GizmoOrientation.World)
                SnapGizmoPlacementToSelection(false);
            GeomObject!.SetAllMeshesAttributes(true);
            // In temporary edit mode, a selection that is null or empty after the release ends
            // editing through the UI callback.
            if (GeomObject.AbsExecutive!.IsInTemporaryEditMode)
            {
                if (AbstractExec.CurrentSelection == null || AbstractExec.CurrentSelection.GetSelectionCount() == 0)
                {
                    GlobalCore.UICallback.EndEditing(false);
                }
            }
            Global.RepaintAllViews();
        }
        catch (Exception ex)
        {
            IwAssert.Message("PickingTriangle Exception");
        }
    }

    /// <summary>
    /// Ctrl and Shift are read from the keyboard here, not from the event: Ctrl turns the toggle
    /// option on and Shift turns the add option on. Both can be on at once, and toggle is tested
    /// first wherever both are checked. Neither option is switched off here.
    /// </summary>
    public override void SelectSubObjectsUnderCursor(TopologyType selectionFilter)
    {
        if (NativeMethods.IsKeyDown(WindowsKey.ControlKey))
            ToggleSelectionOption = true;
        if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey))
            AddToSelectionOption = true;
        HashSet<IwAObject>? objsUnderCursor = GeomObject.GetSubObjectsUnderCursor<IwAObject>();
        if (objsUnderCursor != null)
        {
            // The kind of the first object under the cursor decides which branch handles the whole
            // set. The set has no defined order, so a mixed set goes through the face-group path
            // (which skips the objects that are not face groups) or the face path as a whole.
            IwAObject objUnderCursor = objsUnderCursor.First();
            if (objUnderCursor is VPGAMeshFaceGroupObject)
            {
                // When a face-group selection is already current, toggle flips each group's id and
                // add appends it. Replace builds one new selection holding the groups under the
                // cursor.
                MeshFaceGroupSelection? meshFaceGroupSelection = MeshExec!.CurrentSelection as AbstractMeshSelection as MeshFaceGroupSelection;
                if (meshFaceGroupSelection is not null)
                {
                    bool createdNewSelection = false;
                    foreach (IwAObject iwAObject in objsUnderCursor)
                    {
                        VPGAMeshFaceGroupObject? meshFaceGroupObject = iwAObject as VPGAMeshFaceGroupObject;
                        if (meshFaceGroupObject is null)
                            continue;
                        MeshFaceGroup meshFaceGroup = meshFaceGroupObject.GetMeshFaceGroup();
                        if (ToggleSelectionOption)
                            meshFaceGroupSelection.ToggleIndex(meshFaceGroup.UniqueId);
                        else if (!AddToSelectionOption)
                        {
                            // In replace mode one new selection is created for the first group
                            // under the cursor, and every group under the cursor is added to it.
                            if (!createdNewSelection)
                            {
                                meshFaceGroupSelection = AbstractTopologySelection.CreateSelection(Executive, TopologyType.MeshFaceGroup) as MeshFaceGroupSelection;
                                createdNewSelection = true;
                            }
                            meshFaceGroupSelection!.Add(meshFaceGroup.UniqueId);
                            // Set on every pass of the loop, each time to the same new selection.
                            MeshExec!.CurrentSelection = meshFaceGroupSelection;
                        }
                        else
                            meshFaceGroupSelection.Add(meshFaceGroup.UniqueId);
                        // Each face group keeps its own brep selection, set from the first object
                        // under the cursor inside that group. Only one object per group is
                        // selected, and which one is not defined when several are under the
                        // cursor.
                        HashSet<IwAObject>? objsInFaceGroup = meshFaceGroupObject.GetSubObjectsUnderCursor<IwAObject>();
                        if (objsInFaceGroup != null && objsInFaceGroup.Count > 0)
                        {

                            IwAObject objUnderCursorInFaceGroup = objsInFaceGroup.First();
                            AbstractBrepSelection? brepSel = AbstractBrepSelection.CreateSelection(meshFaceGroupObject.BrepExec!, objUnderCursorInFaceGroup as IIdentifiable);
                            meshFaceGroupObject.BrepExec!.CurrentSelection = brepSel;
                        }
                        meshFaceGroupObject.Invalidate(ValidationTypes.None);
                    }
                    MeshObject.Invalidate(ValidationTypes.None);
                }
                else
                {
                    // Without a current face-group selection, a new one is built from every face
                    // group under the cursor. It becomes the mesh selection only after the loop.
                    meshFaceGroupSelection = AbstractTopologySelection.CreateSelection(Executive, TopologyType.MeshFaceGroup) as MeshFaceGroupSelection;
                    foreach (IwAObject iwAObject in objsUnderCursor)
                    {
                        VPGAMeshFaceGroupObject? meshFaceGroupObject = iwAObject as VPGAMeshFaceGroupObject;
                        if (meshFaceGroupObject is null)
                            continue;
                        MeshFaceGroup meshFaceGroup = meshFaceGroupObject.GetMeshFaceGroup();
                        meshFaceGroupSelection!.Add(meshFaceGroup.UniqueId);
                        meshFaceGroupObject.Invalidate(ValidationTypes.None);
                        HashSet<IwAObject>? objsInFaceGroup = meshFaceGroupObject.GetSubObjectsUnderCursor<IwAObject>();
                        if (objsInFaceGroup != null && objsInFaceGroup.Count > 0)
                        {

                            IwAObject objUnderCursorInFaceGroup = objsInFaceGroup.First();
                            AbstractBrepSelection? brepSel = AbstractBrepSelection.CreateSelection(meshFaceGroupObject.BrepExec!, objUnderCursorInFaceGroup as IIdentifiable);
                            meshFaceGroupObject.BrepExec!.CurrentSelection = brepSel;
                        }
                        meshFaceGroupObject.Invalidate(ValidationTypes.None);
                    }
                    MeshExec!.CurrentSelection = meshFaceGroupSelection;
                    MeshObject.Invalidate(ValidationTypes.None);
                }
            }
            else
            {
                // Face path. A first object that is neither a face group nor a face selects
                // nothing.
                IwMeshFace? face = objUnderCursor as IwMeshFace;
                if (face is not null)
                {
                    HashSet<int>? objUnderCursorIds = GeomObject.GetSubObjectIdsUnderCursor<IwAObject>();
                    // The map is indexed by the face's UniqueId minus one.
                    MeshFaceGroup? fgOfFace = MeshExec!.Mesh.FaceGroupContainer.FaceToFaceGroupMap[face.UniqueId - 1];
                    IwTArray<int> ptsToToggle = [];
                    // For a face outside any group, ids are shifted down by one for the mesh
                    // clean-up calls and shifted back afterwards: id 7 becomes 6 for
                    // FillInteriorHoles, RemoveExteriorLoops and RemoveExteriorSpikes, then 7
                    // again. The clean-up runs only when a filter option is active. A face inside
                    // a group passes the ids through untouched.
                    if (fgOfFace == null)
                    {
                        foreach (var pt in objUnderCursorIds)
                        {
                            ptsToToggle.Add(pt - 1);
                        }
                        if (ActiveFilterOptions != SubObjectOptions.None)
                        {
                            MeshObject.Mesh.FillInteriorHoles(ptsToToggle, MeshObject.SelectionFillHoleSize);
                            MeshObject.Mesh.RemoveExteriorLoops(ptsToToggle, MeshObject.StepBackRings);
                            MeshObject.Mesh.RemoveExteriorSpikes(ptsToToggle);
                        }
                        for (int i = 0; i < ptsToToggle.Size; i++)
                            ptsToToggle[i] = ptsToToggle[i] + 1;
                    }
                    else
                    {
                        foreach (var pt in objUnderCursorIds)
                        {
                            ptsToToggle.Add(pt);
                        }
                    }
                    // Toggle removes the ids in paint mode and flips each one otherwise. Add and
                    // replace both call AddToSelection with the first sub-object transform, and
                    // replace clears the selection first.
                    if (ToggleSelectionOption)
                    {
                        if (UsePaintSelection)
                            RemoveFromSelection(ptsToToggle);
                        else
                            ToggleSelection(ptsToToggle, false);
                    }
                    else
                    {
                        if (!AddToSelectionOption)
                            ClearSelection();
                        AddToSelection(ptsToToggle, true, GeomObject.GetFirstSubobjectTransform());
                    }
                }
            }
        }
    }
    /// <summary>
    /// Picking is refreshed at the cursor before anything else. Repaints are held off until the
    /// finally block, as in MouseDown.
    /// </summary>
    public override void MouseMoveXY(int x, int y, bool leftButtonPressed)
    {
        PickingExecutive.Instance!.PerformPickingAt(x, y);
        GlobalCore.RepaintAllViewsDisabled = true;
        try
        {

            // The adjustment flag, the near-cursor info text and the temporary lines are reset on
            // every move, so an adjustment continues only while this call finds it again.
            doingAdjustment = false;
            CommandWithParameters.InfoDisplayNearCursor = null;
            m_TemporaryLines!.ReSet();
            double factor = 1;
            factor = 1 - IwMath.ComputeBlend(factor, 2, 1, 1);
            SetSelectionFilters();
            // The brush circle is hidden at the start of every move and placed again only when a
            // paint hit is found below.
            if (BrushCircle is not null && BrushCircle.IsNodeVisible)
                BrushCircle.IsNodeVisible = false;
            // The gizmo container tracks the cursor while the left button is up, or during a drag
            // that started on a gizmo.
            if (!leftButtonPressed || Global.OpenContext!.GizmoObjContainer!.GizmoUnderCursor)
            {
                Global.OpenContext!.GizmoObjContainer!.OnMove(x, y, factor);
            }
            // While a selected gizmo is dragged, the X, Y and Z flags record which axes the drag
            // acts on.
            if (XFormGizmo!=null && XFormGizmo.IsAnythingInGizmoSelected() && leftButtonPressed)
            {
                xformXSelected = XFormGizmo.IsXTransformSelected();
                xformYSelected = XFormGizmo.IsYTransformSelected();
                xformZSelected = XFormGizmo.IsZTransformSelected();
            }
            // Selection work happens only off the gizmo. isCurrent tells whether this mode is the
            // manager's active command mode; only then does hovering change gizmo visibility.
            if (!IsOverGizmo())
            {
                // Captured before the drag check below moves LastMouseDragPoint, so the gap
                // filling further down spans from the previous drag sample to this one.
                IwVector2d lastMouseDragPt = LastMouseDragPoint;
                IwVector2d mouseMove = new IwVector2d(x, y);
                bool isCurrent = false;
                if (ReferenceEquals(GeomObject.CommandModeManager!.CurrentCommandMode, this))
                    isCurrent = true;
                if (leftButtonPressed)
                {
                    // Paint dragging picks at the cursor and applies the brush as on mouse down:
                    // toggle removes, add adds, and otherwise the brush contents replace the
                    // selection. Outside paint mode the gizmo is hidden during the drag.
                    if (UsePaintSelection)
                    {

                        if (GeomObject!.Pick(x, y))
                        {
                            SelectionHit hit = Global.GetClosestSelectionHit()!;
                            IIdentifiable? idObj = hit.GetHitSubObject();
                            if (idObj != null)
                            {
                                PlaceBrushCircle(hit);
                                IwAxis2Placement t = GeomObject.NodePlacement!;
                                IwVector3d center = t.InvertPoint3d(BrushCircle!.LocalPlacement.Origin!);
                                Global.ActiveViewport!.CreateNodeSpaceRay(x, y, GeomObject, out IwVector3d rayStart, out IwVector3d rayVector);
                                GeomObject.SetSubObjectUnderCursorWithRadius(idObj, center, rayVector, BrushCircle.Radius * BrushCircle.OnePixelSize);
                                HashSet<IwAObject>? objsUnderCursor = GeomObject.GetSubObjectsUnderCursor<IwAObject>();
                                if (objsUnderCursor != null)
                                {
                                    IwTArray<int> uniqueIds = [];
                                    foreach (IwAObject obj in objsUnderCursor)
                                    {
                                        IIdentifiable id = (IIdentifiable)obj;
                                        uniqueIds.Add(id.UniqueId);
                                    }
                                    if (ToggleSelectionOption)
                                        RemoveFromSelection(uniqueIds);
                                    else if (AddToSelectionOption)
                                        AddToSelection(uniqueIds);
                                    else
                                    {
                                        ClearSelection();
                                        AddToSelection(uniqueIds, false);
                                    }
                                }
                            }
                        }
                    }
                    else
                        SetGizmoVisibility(false);
                    // Horizontal drag distance scales an adjustable selection, and vertical
                    // movement has no effect. Moving right raises the factor by one per 100
                    // pixels; moving left lowers it by one per 300 pixels, floored at 0.01. So
                    // right 50 gives 1.5, left 150 gives 0.5, and left 600 gives 0.01. The pick is
                    // redone at the press point, not the cursor, so the same seed keeps being
                    // scaled, and the method returns before hover and drag selection.
                    if (MeshObject.IsSelectionAdjustable() && MeshObject.HaveSubObjectsUnderCursor(true))
                    {
                        doingAdjustment = true;
                        IwVector2d normalizedMouseMove = mouseMove - MouseDownPt;
                        double val = Math.Abs(normalizedMouseMove.x) / 100;
                        double moveval = 1.0;
                        if (normalizedMouseMove.x < 0)
                        {
                            val = Math.Abs(normalizedMouseMove.x) / 300;
                            moveval = Math.Max(0.01, 1.0 - val);
                        }
                        else
                        {
                            moveval = 1.0 + val;
                        }
                        int x2 = (int)MouseDownPt.x;
                        int y2 = (int)MouseDownPt.y;

                        Global.ClearSelectionHits();
                        TopologyType pickFilter = ActiveSelectionFilter;
                        if (CtrlHeld || ShiftHeld)
                        {
                            pickFilter = CurrentSelectionType;
                        }
                        PickingExecutive.Instance!.PerformPickingAt(x2, y2);
                        if (GeomObject!.Pick(pickFilter, x2, y2))
                        {
                            SelectionHit hit = Global.GetClosestSelectionHit()!;
                            MeshObject.SetHitUnderMouse(hit, moveval, pickFilter);
                            return;
                        }
                        else
                            IwAssert.Fails();



                    }
                    // Once the cursor is past the fence distance with the left button down, the
                    // move counts as a drag and the last drag point follows the cursor. Box
                    // selection is armed outside continuous and paint modes.
                    if (mouseMove.DistanceBetween(MouseDownPt) > MouseDownFenceDistance && LeftMouseIsDown)
                    {
                        DraggingWithLMBDown = true;
                        LastMouseDragPoint = mouseMove;
                        if (!ContinuousSelectionMode && !UsePaintSelection)
                            BoxSelection = true;
                    }
                }
                else if (isCurrent)
                {
                    if (Executive?.GetSelectionCount() > 0)
                    {
                        SetGizmoVisibility(!HideGizmo);
                    }
                    else
                        SetGizmoVisibility(false);
                }

                // Hover pick. Unlike on mouse down, Ctrl or Shift leave the active filter in
                // place. In paint mode with an Unknown filter, the kind comes from the current
                // selection instead.
                Global.ClearSelectionHits();
                TopologyType sTF = ActiveSelectionFilter;
                if (CtrlHeld || ShiftHeld)
                {
                    sTF = ActiveSelectionFilter;
                }
                if (UsePaintSelection && ActiveSelectionFilter == TopologyType.Unknown)
                {
                    sTF = GetSubObjectTypeFromCurrentSelection(GeomObject);
                }
                if (GeomObject!.Pick(sTF, x, y))
                {
                    SelectionHit hit = Global.GetClosestSelectionHit()!;
                    IIdentifiable? idObj = hit.GetHitSubObject();
                    // As on mouse down, face hits become face-group hits. Here a hit on another
                    // node sets the under-cursor object even when idObj is null.
                    if (idObj is IwMeshFace)
                        MeshObject!.ConvertHitToFaceGroupHit(ref hit);
                    if (hit.hitNode != MeshObject)
                    {

                        GeomObject.SetSubObjectUnderCursor(idObj, hit, sTF);
                    }
                    else if (idObj is not null)
                    {
                        GeomObject.SetSubObjectUnderCursor(idObj, hit, sTF);
                        bool selectionIsFaceType = AreFacesSelected();
                        AddMoreSubObjectsUnderCursor(idObj, hit, sTF, false, selectionIsFaceType);
                    }
                    // The brush follows the hover hit. Before a drag starts, the under-cursor set
                    // is widened to everything within the brush radius.
                    if (UsePaintSelection && BrushCircle != null)
                    {
                        PlaceBrushCircle(hit);
                        if (!DraggingWithLMBDown)
                        {
                            Global.ActiveViewport!.CreateNodeSpaceRay(x, y, GeomObject, out IwVector3d rayStart, out IwVector3d rayVector);
                            IwAxis2Placement t = GeomObject.NodePlacement!;
                            IwVector3d center = t.InvertPoint3d(BrushCircle.LocalPlacement.Origin!);
                            GeomObject.SetSubObjectUnderCursorWithRadius(idObj, center, rayVector, BrushCircle.Radius * BrushCircle.OnePixelSize);
                        }
                    }
                    // Drag selection runs only while dragging over a hit and not adding geometry.
                    // Paint mode adds or toggles everything within the brush around the hit point.
                    // That point is found by going the hit's screen-space distance along its ray.
                    if (idObj == null || !AddGeometryOption)
                    {
                        if (idObj != null && DraggingWithLMBDown)
                        {
                            int id = idObj.UniqueId;
                            double diff, diffSpacing;
                            if (UsePaintSelection)
                            {
                                IwVector3d sPt = hit.rayStart + hit.ScreenSpaceDistance * hit.rayVector;
                                IwAxis2Placement t = GeomObject.NodePlacement!;
                                IwVector3d center = t.InvertPoint3d(sPt!);
                                Global.ActiveViewport!.CreateNodeSpaceRay(x, y, GeomObject, out IwVector3d rayStart, out IwVector3d rayVector);
                                bool useIndexingTest = true;
                                IwTArray<IIdentifiable> objsInList = GeomObject.GetObjectsWithinRadius(idObj, center, rayVector, BrushCircle.Radius * BrushCircle.OnePixelSize, useIndexingTest);
                                IwTArray<int> uniqueIds = [];
                                foreach (IIdentifiable obj in objsInList)
                                {
                                    uniqueIds.Add(obj.UniqueId);
                                }
                                if (ToggleSelectionOption)
                                {
                                    ToggleSelection(uniqueIds, true);
                                }
                                else
                                {
                                    AddToSelection(uniqueIds);
                                }
                            }
                            else if (ContinuousSelectionMode)
                            {
                                // Continuous mode treats the hit as a Face unless its kind is
                                // Edge. When the current selection is of a different kind, the
                                // under-cursor set is cleared and nothing is added, so one drag
                                // does not mix faces and edges.
                                TopologyType type = TopologyType.Face;
                                {
                                    TopologyType typeS = GeomObject.AbsExecutive!.GetSubObjectTypeOfIIdentifiable(idObj);
                                    if (typeS == TopologyType.Face)
                                        type = TopologyType.Face;
                                    if (typeS == TopologyType.Face)
                                        type = TopologyType.Face;
                                    if (typeS == TopologyType.Edge)
                                        type = TopologyType.Edge;
                                    if (typeS == TopologyType.Edge)
                                        type = TopologyType.Edge;
                                }
                                if (Executive!.CurrentSelection != null && Executive.CurrentSelection.SelectionType != type)
                                {
                                    GeomObject.ClearSubObjectsUnderCursor();
                                }
                                else
                                {
                                    // lastSelectedOrdinal stops the same id from being added or
                                    // toggled again while the cursor stays over it. Without it, a
                                    // toggle drag would flip a face back on every move event.
                                    if (id != lastSelectedOrdinal)
                                    {
                                        if (ToggleSelectionOption)
                                            ToggleSelection(id);
                                        else
                                            AddToSelection(id);
                                        lastSelectedOrdinal = id;
                                    }
                                }

                            }
                            // Fast drags can leave gaps between move events, so extra picks are
                            // made along the segment from the previous drag point. Samples are 20
                            // pixels apart for faces and 5 otherwise. In paint mode the spacing
                            // drops to the brush size but not below 3; for faces, BrushSize 8
                            // gives 8 and BrushSize 2 gives 3.
                            diff = mouseMove.DistanceBetween(lastMouseDragPt);

                            diffSpacing = 5;
                            if (CurrentSelectionType == TopologyType.Face)
                                diffSpacing = 20;
                            if (UsePaintSelection && diffSpacing > BrushSize / 1)
                                diffSpacing = Math.Max(3, BrushSize / 1);
                            if (diff > diffSpacing && DraggingWithLMBDown)
                            {
                                // num extra samples split the segment into num + 1 equal steps. A
                                // 50 pixel move with spacing 20 gives num 2, steps of one third,
                                // and picks at one third and two thirds of the way. The ids found
                                // are gathered and applied in one call.
                                int num = (int)(diff / diffSpacing);
                                IwVector2d diffToAdd = mouseMove - lastMouseDragPt;
                                diffToAdd /= (0.0 + num + 1);
                                IwTArray<int> idsToAdd = [];
                                for (int i = 0; i < num; i++)
                                {
                                    IwVector2d pt1 = lastMouseDragPt + (i + 1) * diffToAdd;
                                    int xx = (int)pt1.x;
                                    int yy = (int)pt1.y;
                                    Global.ClearSelectionHits();
                                    // Extra picks use CurrentSelectionType, not the hover filter,
                                    // and in continuous mode lastSelectedOrdinal again drops
                                    // repeats.
                                    if (GeomObject.Pick(CurrentSelectionType, xx, yy))
                                    {
                                        hit = Global.GetClosestSelectionHit()!;
                                        idObj = hit.GetHitSubObject();
                                        if (idObj != null)
                                        {
                                            if (UsePaintSelection)
                                            {
                                                IwVector3d sPt = hit.rayStart + hit.ScreenSpaceDistance * hit.rayVector;
                                                IwAxis2Placement t = GeomObject.NodePlacement!;
                                                IwVector3d center = t.InvertPoint3d(sPt);
                                                Global.ActiveViewport!.CreateNodeSpaceRay(x, y, GeomObject, out IwVector3d rayStart, out IwVector3d rayVector);
                                                bool useIndexingTest = true;
                                                IwTArray<IIdentifiable> objsInList = GeomObject.GetObjectsWithinRadius(idObj, center, rayVector, BrushCircle.Radius * BrushCircle.OnePixelSize, useIndexingTest);
                                                IwTArray<int> uniqueIds = [];
                                                foreach (IIdentifiable obj in objsInList)
                                                {
                                                    uniqueIds.Add(obj.UniqueId);
                                                }
                                                idsToAdd.Append(uniqueIds);
                                            }
                                            else if (ContinuousSelectionMode)
                                            {
                                                id = idObj.UniqueId;
                                                if (id != lastSelectedOrdinal)
                                                {
                                                    idsToAdd.Add(id);
                                                    lastSelectedOrdinal = id;
                                                }
                                            }
                                        }
                                    }
                                }
                                if (idsToAdd.Size > 0)
                                {
                                    if (ToggleSelectionOption)
                                    {
                                        if (UsePaintSelection)
                                            ToggleSelection(idsToAdd, true);
                                        else
                                            ToggleSelection(idsToAdd, false);
                                    }
                                    else
                                        AddToSelection(idsToAdd);
                                }
                            }
                        }
                    }

                    // The object is invalidated once per hovered hit; the repaint itself comes
                    // from the finally block.
                    GeomObject.Invalidate(ValidationTypes.None);
                }
                else
                {
                    if (BrushCircle != null && BrushCircle.IsNodeVisible && !DraggingWithLMBDown)
                        SetGizmoVisibility(false);
                    // A miss clears the under-cursor set so nothing stays highlighted.
                    GeomObject!.ClearSubObjectsUnderCursor();
                }
            }
        }
        finally
        {
            GlobalCore.RepaintAllViewsDisabled = false;
            Global.RepaintAllViews();
        }
    }
    /// <summary>
    /// After the base step, a pending transform that is not Identity, or that scales, is applied to
    /// the selection. The object is then fully invalidated and redrawn. The pending transform goes
    /// back to Identity so the next drag starts fresh. Objects other than meshes only get the base
    /// step.
    /// </summary>
    public override void EndTransform()
    {
        base.EndTransform();
        if (GeomObject is VPGAMeshObject)
        {
            if (!transform.Equals(IwAxis2Placement.Identity) || transform.IsScaling)
            {
                if (MeshExec != null)
                    if (MeshExec!.CurrentSelection != null)
                    {
                        int selectionCount = MeshExec!.CurrentSelection.GetSelectedIds().Size;
                        int allFacesCount = MeshExec!.Mesh.NumberOfFaces;
                    }
                IwAxis2Placement instanceTransform = new IwAxis2Placement(false);
                UpdateTransform(transform, transform, instanceTransform);
                GeomObject.Invalidate(ValidationTypes.All);
                Global.RepaintAllViews();
                transform = IwAxis2Placement.Identity;
            }
        }
    }
    /// <summary>
    /// Applies the pending transform at once, using the current selection's first object transform
    /// as the instance transform. The pending value is reset before EndTransform, so EndTransform
    /// sees Identity rather than the delta just applied. Requires the executive to have a current
    /// selection.
    /// </summary>
    public override void ForceTransformToObject()
    {
        UpdateTransform(transform, transform, GeomObject.AbsExecutive!.CurrentSelection.FirstObjectTransform);
        transform = IwAxis2Placement.Identity;
        EndTransform();
        GeomObject.Invalidate(ValidationTypes.All);
    }
    /// <summary>
    /// Help lines for this mode, blank entries included.
    /// </summary>
    public override string[] GetCommandModeHelp()
    {
        return [
            "",
            "Left Click: Selection",
            "Add To Selection: Hold Ctrl",
            "Toggle Selection: Hold Shift",
            "Select All: Ctrl-A",
            "Select Invert: Ctrl-I",
            "",
            "Right Click: Context Menu"
            ];
    }
    /// <summary>
    /// Label for this mode, the same for every instance.
    /// </summary>
    public override string ToString()
    {
        return $"Mesh Editing";
    }
}
