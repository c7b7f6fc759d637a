/*
 * Drives an interactive extrude of a sketch: it picks sketch faces, edges and vertices or solid
 * geometry as inputs, and it drags three gizmos that set the top distance, the offset and the
 * bottom distance of an ExtrudeSketchCmd. Mouse moves fill Global.HitUnderMouse from whatever the
 * active external selection index allows. Mouse up turns that hit into sketch sub-object
 * selections or an external selection group, then refreshes the command and its gizmos. Each gizmo
 * drag projects the gizmo's new origin onto its own axis to get the next value, and
 * SnapGizmoPlacements then rebuilds every gizmo placement from the command's values. BeginMode and
 * EndMode attach and detach the property-change handler as a pair.
 */
using System.Collections.Generic;
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.ObjectLevel;
using IwSketchFace = Teltazo.SolidsSharp.Sketch.IwSketchFace;
using IwSketchEdge = Teltazo.SolidsSharp.Sketch.IwSketchEdge;
using IwSketchVertexU = Teltazo.SolidsSharp.Sketch.IwSketchVertex;


namespace Teltazo.CommandModes;

public partial class VPGAExtrudeSketchCmdMode : BrepSketchBasedCmdModes
{
    /// <summary>
    /// Placement of the top gizmo saved at the start of a drag and after each update step; its
    /// origin is the reference point for the next step's projection.
    /// </summary>
    IwAxis2Placement LastTransformExtrude { get; set; }
    /// <summary>
    /// Placement saved for the offset gizmo; UpdateExtrudeOffsetGizmo uses its origin as the
    /// reference point for the next step.
    /// </summary>
    IwAxis2Placement LastTransformOffset { get; set; }
    /// <summary>
    /// Placement saved for the bottom gizmo during a drag; UpdateExtrudeBottomGizmo measures from
    /// the offset gizmo's origin instead.
    /// </summary>
    IwAxis2Placement LastTransformExtrudeBottom { get; set; }

    /// <summary>
    /// Each gizmo stays null until CreateGizmos runs; SnapGizmoPlacements returns early while the
    /// top gizmo is null.
    /// </summary>
    ExtrudeGizmo ExtrudeTopGizmo { get; set; }
    ExtrudeGizmo ExtrudeBottomGizmo { get; set; }
    ExtrudeGizmo ExtrudeOffsetGizmo { get; set; }

    /// <summary>
    /// Typed view of the inherited CurrentCommand; the getter uses "as", so it yields null when the
    /// current command is another type.
    /// </summary>
    public ExtrudeSketchCmd ExtrudeSketchCommand
    {
        get { return CurrentCommand as ExtrudeSketchCmd; }
        set { CurrentCommand = value; }
    }

    

    /// <summary>
    /// E toggles CapEnds, F toggles FlipSide and O toggles Mirror on the command, and each marks
    /// the event handled. Other keys leave Handled false. The base handler runs in every case, so
    /// shared keys still work after a toggle.
    /// </summary>
    public override void KeyDownTopLevel(object sender, KeyEventArgs e)
    {
        ExtrudeSketchCmd extrudeSketch = CurrentCommand as ExtrudeSketchCmd;

        e.Handled = false;

        if (e.Key == Key.E)
        {
            extrudeSketch.CapEnds = !extrudeSketch.CapEnds;
            e.Handled = true;
        }
        else if (e.Key == Key.F)
        {
            extrudeSketch.FlipSide = !extrudeSketch.FlipSide;
            e.Handled = true;
        }
        else if (e.Key == Key.O)
        {
            extrudeSketch.Mirror = !extrudeSketch.Mirror;
            e.Handled = true;
        }
        
        base.KeyDownTopLevel(sender, e);
    }

    /// <summary>
    /// A non-null existing command is reused as is, for editing an extrude already made. Otherwise
    /// a new command is built on the part that GetPartForGeometryCreation returns for the sketch's
    /// owning part.
    /// </summary>
    public VPGAExtrudeSketchCmdMode(VPGASketchObject sketchObject, ExtrudeSketchCmd optExistingExtrudeSketchCommand)
        : base(optExistingExtrudeSketchCommand)
    {
        if (optExistingExtrudeSketchCommand != null)
        {
            CurrentCommand = optExistingExtrudeSketchCommand;
            return;
        }

        GraphNode owner = Global.OpenContext.GetPartForGeometryCreation(sketchObject.ContainerCmd.OwningPart);
        CurrentCommand = new ExtrudeSketchCmd(owner, sketchObject);
    }

    /// <summary>
    /// Right click accepts the command and leaves the mode. A click taken by SelectBooleanTarget
    /// stops here. An active gizmo drag ends through the gizmo container. Otherwise a left click on
    /// a solid or a sketch changes the selections. Any exception in these steps is caught and only
    /// reported as a message.
    /// </summary>
    public override void MouseUp(object sender, IwMouseData mData)
    {
        if (mData.RightButton)
        {
            AcceptAndPopCommandMode();
            return;
        }

        if (SelectBooleanTarget(mData))
        {
            return;
        }

        try
        {
            SetSelectionFilters();

            int endX = mData.X;
            int endY = mData.Y;

            if (IsAnyGizmoSelected())
            {
                // Ends the drag in the gizmo container; no selection change happens on a gizmo
                // release.
                Global.OpenContext.GizmoObjContainer.OnEnd();
            }
            else
            {
                IwVector2d xy = new()
                {
                    x = endX,
                    y = endY
                };
                double precisePixelDist = xy.DistanceBetween(MouseDownPt);

                if (mData.LeftButton && Global.ObjectUnderMouse != null)
                {
                    bool edgeSelected = false;

                    
                    if (Global.ObjectUnderMouse is VPGABrepObject)
                    {
                        // A click on a solid replaces the contents of the active external
                        // selection list with the single hit under the mouse, then invalidates
                        // geometry and graphics so the command rebuilds at once.
                        ExternalSelectionsList selection2 = CurrentCommand.GetActiveExternalSelection();
                        if (selection2 != null && mData.LeftButton)
                        {
                            selection2.Clear();
                            ExternalSelectionTools.AddHitUnderMouseToSelectionGroup(selection2, CurrentCommand, out _);

                            CurrentCommand.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.None);
                            CurrentCommand.UpdateCommandIfInvalid();
                        }
                    }
                    else
                    {
                        // Each sub-object kind under the cursor is handled in turn: faces, then
                        // edges, then vertices. CurrentSelectionType is set per kind, so the last
                        // non-null set decides it; with both faces and vertices hit, it ends as
                        // Vertex.
                        if (Global.ObjectUnderMouse is VPGASketchObject sketch)
                        {
                            Global.ObjectUnderMouse.Invalidate(ValidationTypes.SubObjectSelection);
                            // The sketch's cursor hit state was invalidated just above, before
                            // these three queries read it.
                            HashSet<IwSketchFace> faces = sketch.GetSubObjectsUnderCursor<IwSketchFace>();
                            HashSet<IwSketchEdge> edges = sketch.GetSubObjectsUnderCursor<IwSketchEdge>();
                            HashSet<IwSketchVertexU> verts = sketch.GetSubObjectsUnderCursor<IwSketchVertexU>();
                            if (faces != null)
                            {
                                sketch.SketchExec.CurrentSelectionType = TopologyType.Face;
                                var setIds = new IwTArray<int>();
                                foreach (var f in faces)
                                {
                                    if (f != null)
                                        setIds.Add(f.UniqueId);
                                }
                                // ToggleSelectionOption decides between toggling the ids in or out
                                // of the sketch selection and only adding them.
                                if (ToggleSelectionOption)
                                {
                                    sketch.SketchExec.ToggleSelection(setIds);
                                    edgeSelected = true;
                                }
                                else
                                {
                                    sketch.SketchExec.AddToSelection(setIds);
                                    edgeSelected = true;
                                }
                            }
                            if (edges != null)
                            {
                                // The edge branch sets the type on SketchObj, while the face and
                                // vertex branches use the sketch that was clicked.
                                SketchObj.SketchExec.CurrentSelectionType = TopologyType.Edge;
                                var setIds = new IwTArray<int>();
                                foreach (IwSketchEdge e in edges)
                                {
                                    if (e != null)
                                        setIds.Add(e.UniqueId);
                                }
                                if (ToggleSelectionOption)
                                {
                                    sketch.SketchExec.ToggleSelection(setIds);
                                    edgeSelected = true;
                                }
                                else
                                {
                                    sketch.SketchExec.AddToSelection(setIds);
                                    edgeSelected = true;
                                }
                            }
                            // Vertex ids are gathered and applied the same way as faces and edges,
                            // skipping null entries.
                            if (verts != null)
                            {
                                sketch.SketchExec.CurrentSelectionType = TopologyType.Vertex;
                                var setIds = new IwTArray<int>();
                                foreach (IwSketchVertexU v in verts)
                                {
                                    if (v != null)
                                        setIds.Add(v.UniqueId);
                                }
                                if (ToggleSelectionOption)
                                {
                                    sketch.SketchExec.ToggleSelection(setIds);
                                    edgeSelected = true;
                                }
                                else
                                {
                                    sketch.SketchExec.AddToSelection(setIds);
                                    edgeSelected = true;
                                }
                            }

                            // Set when any of the three kinds was applied, even if a set held only
                            // nulls and gave no ids.
                            if (edgeSelected)
                            {
                                // The active external selection is rebuilt from the sketch's whole
                                // sub-object selection, not just the new click. All command
                                // selection lists are then updated before the geometry is
                                // invalidated and rebuilt.
                                ExternalSelectionsList selectionList = CurrentCommand.GetActiveExternalSelection();
                                if (selectionList != null)
                                {
                                    selectionList.Clear();
                                    IwSelectionGroup selGroup = sketch.CreateSelectionGroupFromSubObjectSelection();
                                    selectionList.SelectionGroups.Add(selGroup);

                                    CurrentCommand.UpdateAllCommandSelectionLists();
                                    CurrentCommand.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.None);
                                    
                                    CurrentCommand.UpdateCommandIfInvalid();
                                }
                            }
                        }
                    }
                }
            }

            if (SketchObj != null)
            {
                // Refreshes the sketch mesh attributes so the changed sub-object selection shows.
                SketchObj.SetAllMeshesAttributes(true);
            }

            

            // Gizmo visibility is recomputed after the click, because the click may have filled or
            // cleared selection lists 1 or 2.
            ShowGizmos();

            Global.RepaintAllViews();
        }
        catch
        {
            IwAssert.Message("PickingTriangle Exception");
        }
    }


    /// <summary>
    /// Visibility follows external selection lists 1 and 2 of the command. The top gizmo shows only
    /// while list 1 is empty, and the bottom gizmo only while list 2 is empty. The offset gizmo
    /// shows only when both lists are empty. Nothing changes when ExternalSelection2 is null.
    /// </summary>
    public override void ShowGizmos()
    {
        

        if (ExtrudeSketchCommand.ExternalSelection2 != null)
        {
            ExternalSelectionsList UpSelection = ExtrudeSketchCommand.GetExternalSelection(1);
            ExternalSelectionsList DownSelection = ExtrudeSketchCommand.GetExternalSelection(2);

            if (UpSelection.SelectionGroups.Size == 0 && DownSelection.SelectionGroups.Size == 0)
            {
                ExtrudeOffsetGizmo.IsNodeVisible = true;
            }
            else
            {
                ExtrudeOffsetGizmo.IsNodeVisible = false;
            }

            if (UpSelection.SelectionGroups.Size == 0)
            {
                ExtrudeTopGizmo.IsNodeVisible = true;
            }
            else
            {
                ExtrudeTopGizmo.IsNodeVisible = false;
            }

            if (DownSelection.SelectionGroups.Size == 0)
            {
                ExtrudeBottomGizmo.IsNodeVisible = true;
            }
            else
            {
                ExtrudeBottomGizmo.IsNodeVisible = false;
            }

        }
    }

    /// <summary>
    /// Hover picking. A boolean-target pick takes priority and ends the call. Active selection
    /// index 0 picks only the sketch, and indices 1 and 2 pick every visible, selectable geometric
    /// object in the tree. Any other index hits nothing, so HitUnderMouse becomes null.
    /// </summary>
    public override void MouseMoveXY(int screenX, int screenY, bool leftButtonPressed)
    {
        
        if (Global.OpenContext != null)
        {
            if (PickBooleanTarget(screenX, screenY))
            {
                return;
            }
        }


        if (Global.OpenContext == null) return;

        // Old hits are cleared first, so GetClosestSelectionHit sees only the hits from this move.
        Global.ClearSelectionHits();

        int activeSelectionIndex = ExtrudeSketchCommand.GetActiveExternalSelectionIndex();

        bool somethingHit = false;

        if (activeSelectionIndex >= 0)
        {
            if (activeSelectionIndex == 0)
            {
                if (SketchObj != null)
                {
                    if (SketchObj.Pick(screenX, screenY))
                    {
                        somethingHit = true;
                    }
                }
            }
            else if (activeSelectionIndex == 1 || activeSelectionIndex == 2)
            {
                // The objects are tested one by one, and each pick adds its own hits; the closest
                // hit is chosen after the loop.
                IEnumerable<AbsGeometricObject> visibleGeoObjects = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);

                if (visibleGeoObjects != null)
                {
                    foreach (var go in visibleGeoObjects)
                    {
                        if (go.IsNodeVisible && go.IsNodeSelectable)
                        {
                            if (go.Pick(screenX, screenY, go))
                            {
                                somethingHit = true;
                            }
                        }
                    }
                }
            }
        }

        if (somethingHit)
        {
            // The closest hit is chosen only when something was hit; a miss clears HitUnderMouse.
            Global.HitUnderMouse = Global.GetClosestSelectionHit();
        }
        else
        {
            Global.HitUnderMouse = null;
        }

        Global.RepaintAllViews();
    }

    /// <summary>
    /// Builds the three gizmos in the gizmo container and gives each its own update callback, which
    /// returns the value to show. All three share the begin and end transform handlers. The final
    /// snap places them at the command's current values before any drag.
    /// </summary>
    public override void CreateGizmos()
    {
        ExtrudeTopGizmo = new ExtrudeGizmo("ExtrudeTop", Global.OpenContext.GizmoObjContainer, SketchObj, this, UpdateExtrudeGizmo);
        ExtrudeOffsetGizmo = new ExtrudeGizmo("ExtrudeOffset", Global.OpenContext.GizmoObjContainer, SketchObj, this, UpdateExtrudeOffsetGizmo);
        ExtrudeBottomGizmo = new ExtrudeGizmo("ExtrudeBottom", Global.OpenContext.GizmoObjContainer, SketchObj, this, UpdateExtrudeBottomGizmo);
        foreach (ExtrudeGizmo gizmo in new[] { ExtrudeTopGizmo, ExtrudeOffsetGizmo, ExtrudeBottomGizmo })
        {
            gizmo.GizmoOnBeginEvent += BeginTransformEvent;
            gizmo.GizmoOnEndEvent += EndTransformEvent;
        }
        SnapGizmoPlacements();
    }

    /// <summary>
    /// Stores the starting placement of the gizmo being grabbed, then lets the base class start the
    /// transform. The bottom gizmo's start is written to LastTransformOffset.
    /// </summary>
    public override void BeginTransformEvent(Gizmo gizmo, int x, int y)
    {
        if (gizmo == ExtrudeTopGizmo)
        {
            LastTransformExtrude = gizmo.LocalPlacement;
        }
        else if(gizmo == ExtrudeOffsetGizmo)
        {
            LastTransformOffset = gizmo.LocalPlacement;
        }
        else if (gizmo == ExtrudeBottomGizmo)
        {
            LastTransformOffset = gizmo.LocalPlacement;
        }

        base.BeginTransformEvent(gizmo, x, y);
    }

    /// <summary>
    /// The first call of a drag only records the placement and sets MouseButtonHeld. Each later
    /// call runs LineClosestPoint with the previous origin, the gizmo's current Z axis and its
    /// current origin. It stores the new placement and builds DistanceUp from the old DistanceUp
    /// and the returned parameter. The snap then moves all three gizmos, and the new DistanceUp in
    /// units is returned.
    /// </summary>
    public double UpdateExtrudeGizmo(object node, ExtrudeGizmo gizmo)
    {

        InTransformEvent = true;

        if (!MouseButtonHeld)
        {
            LastTransformExtrude = gizmo.LocalPlacement;
            MouseButtonHeld = true;
        }
        else
        {
            IwVector3d vec = LastTransformExtrude.Origin;
            IwVector3d dir = gizmo.LocalPlacement.ZAxis;
            IwVector3d intVec = gizmo.LocalPlacement.Origin;
            double intParam = 0;
            IwGeometryUtilities.LineClosestPoint(vec, dir, intVec, out intParam);

            LastTransformExtrude = gizmo.LocalPlacement;
            ExtrudeSketchCommand.DistanceUp = new Distance(ExtrudeSketchCommand.DistanceUp, intParam);
        }

        SnapGizmoPlacements();

        return ExtrudeSketchCommand.DistanceUp.DistanceInUnits;
    }

    /// <summary>
    /// Works like the top gizmo, but the reference point is the offset gizmo's current origin, not
    /// the last bottom placement. DistanceDown is built from the parameter alone, not from the
    /// previous DistanceDown.
    /// </summary>
    public double UpdateExtrudeBottomGizmo(object node, ExtrudeGizmo gizmo)
    {
        InTransformEvent = true;

        if (!MouseButtonHeld)
        {
            LastTransformExtrudeBottom = gizmo.LocalPlacement;
            MouseButtonHeld = true;
        }
        else
        {

            IwVector3d vec =ExtrudeOffsetGizmo.LocalPlacement.Origin;
            IwVector3d dir = gizmo.LocalPlacement.ZAxis;
            IwVector3d intVec = gizmo.LocalPlacement.Origin;
            double intParam = 0;
            IwGeometryUtilities.LineClosestPoint(vec, dir, intVec, out intParam);

            LastTransformExtrudeBottom = gizmo.LocalPlacement;
            ExtrudeSketchCommand.DistanceDown = new Distance(intParam);
        }

        SnapGizmoPlacements();

        return ExtrudeSketchCommand.DistanceDown.DistanceInUnits;
    }

    /// <summary>
    /// Same pattern as the top gizmo, applied to ExtrudeOffset: previous offset origin, current Z
    /// axis and current origin give the parameter that updates the offset.
    /// </summary>
    public double UpdateExtrudeOffsetGizmo(object node, ExtrudeGizmo gizmo)
    {
        InTransformEvent = true;

        if (!MouseButtonHeld)
        {
            LastTransformOffset = gizmo.LocalPlacement;
            MouseButtonHeld = true;
        }
        else
        {
            IwVector3d vec = LastTransformOffset.Origin;
            IwVector3d dir = gizmo.LocalPlacement.ZAxis;
            IwVector3d intVec = gizmo.LocalPlacement.Origin;
            double intParam;
            IwGeometryUtilities.LineClosestPoint(vec, dir, intVec, out intParam);

            LastTransformOffset = gizmo.LocalPlacement;
            ExtrudeSketchCommand.ExtrudeOffset = new Distance(ExtrudeSketchCommand.ExtrudeOffset, intParam);
        }

        SnapGizmoPlacements();

        return ExtrudeSketchCommand.ExtrudeOffset.DistanceInUnits;
    }

    /// <summary>
    /// Each frame re-syncs gizmo visibility and shows or hides the matching named parameters. With
    /// list 1 empty, DistanceUp is shown and OffsetUp hidden; with a selection there the pair
    /// swaps. List 2 rules DistanceDown and OffsetDown the same way. ExtrudeOffset is shown only
    /// when both lists are empty.
    /// </summary>
    public override void Render(Viewport viewport)
    {
        ShowGizmos();


        if (ExtrudeSketchCommand.ExternalSelection2 != null)
        {
            ExternalSelectionsList UpSelection = ExtrudeSketchCommand.GetExternalSelection(1);
            ExternalSelectionsList DownSelection = ExtrudeSketchCommand.GetExternalSelection(2);

            if (UpSelection.SelectionGroups.Size == 0 && DownSelection.SelectionGroups.Size == 0)
            {
                GlobalCore.UICallback.ShowNamedParameter(ExtrudeSketchCommand, "ExtrudeOffset");
            }
            else
            {
                GlobalCore.UICallback.HideNamedParameter(ExtrudeSketchCommand, "ExtrudeOffset");
            }

            if (UpSelection.SelectionGroups.Size == 0)
            {
                GlobalCore.UICallback.ShowNamedParameter(ExtrudeSketchCommand, "DistanceUp");
                GlobalCore.UICallback.HideNamedParameter(ExtrudeSketchCommand, "OffsetUp");
            }
            else
            {
                GlobalCore.UICallback.HideNamedParameter(ExtrudeSketchCommand, "DistanceUp");
                GlobalCore.UICallback.ShowNamedParameter(ExtrudeSketchCommand, "OffsetUp");
            }

            if (DownSelection.SelectionGroups.Size == 0)
            {
                GlobalCore.UICallback.ShowNamedParameter(ExtrudeSketchCommand, "DistanceDown");
                GlobalCore.UICallback.HideNamedParameter(ExtrudeSketchCommand, "OffsetDown");
            }
            else
            {
                GlobalCore.UICallback.HideNamedParameter(ExtrudeSketchCommand, "DistanceDown");
                GlobalCore.UICallback.ShowNamedParameter(ExtrudeSketchCommand, "OffsetDown");
            }
        }

        base.Render(viewport);

        // The help text is drawn only in the active viewport, so several views don't each repeat
        // it.
        if (Global.PlatformSettings.DisplayCommandModeHelp && viewport == Global.ActiveViewport)
        {
            Viewport.DrawHelpStringsOnScreen(["Right Click to Accept"],
                5, 30, Global.PlatformSettings.TextColor);
        }

        string valueString = "";
        if (ExtrudeTopGizmo != null && ExtrudeTopGizmo.zTransformSelected)
        {
            // The top gizmo sits offset plus up from the sketch, so the shown value is their sum;
            // with DistanceUp 5 and ExtrudeOffset 2 it reads "Top Distance: 7" plus the unit
            // abbreviation.
            var dist = ExtrudeSketchCommand.DistanceUp.DistanceInUnits + ExtrudeSketchCommand.ExtrudeOffset.DistanceInUnits;
            valueString = "Top Distance: " + dist + Global.OpenContext.ModelUnitsAbreviation;
        }
        else if (ExtrudeOffsetGizmo != null && ExtrudeOffsetGizmo.zTransformSelected)
        {
            valueString = "Offset: " + ExtrudeSketchCommand.ExtrudeOffset.DistanceInUnits + Global.OpenContext.ModelUnitsAbreviation;
        }
        else if (ExtrudeBottomGizmo != null && ExtrudeBottomGizmo.zTransformSelected)
        {
            var dist = ExtrudeSketchCommand.DistanceDown.DistanceInUnits;
            valueString = "Bottom Distance: " + dist + Global.OpenContext.ModelUnitsAbreviation;
        }
        // The value overlay is drawn only while one gizmo's Z handle is selected, since otherwise
        // the string stays empty.
        if (valueString.Length > 0)
        {
            Viewport.DrawCmdValueAndKeyboard(valueString, KeyboardInput, LastMouseMove);
        }
    }

    /// <summary>
    /// Applies a typed value to each gizmo whose Z handle is selected, building the distance in
    /// meters, then forces a command update. The checks are separate ifs, so several selected
    /// handles would all take the same value.
    /// </summary>
    public override void SetSelectedGizmoValue(double value)
    {
        if (ExtrudeTopGizmo.zTransformSelected)
        {
            ExtrudeSketchCommand.DistanceUp = new Distance(DistanceUnits.Meters, value);
        }
        if (ExtrudeOffsetGizmo.zTransformSelected)
        {
            ExtrudeSketchCommand.ExtrudeOffset = new Distance(DistanceUnits.Meters, value);
        }
        if (ExtrudeBottomGizmo.zTransformSelected)
        {
            ExtrudeSketchCommand.DistanceDown = new Distance(DistanceUnits.Meters, value);
        }

        UpdateMyCommandByForce();
    }

    /// <summary>
    /// Repaints stay disabled while the mode is set up, to avoid drawing a half-built state. The
    /// finally block turns them back on and repaints even if setup throws. The direction is reset
    /// to +Z before base.BeginMode runs.
    /// </summary>
    public override void BeginMode()
    {
        GlobalCore.RepaintAllViewsDisabled = true;
        try
        {
            CurrentCommand.PropertyChanged += OnPropertyChange;

            ExtrudeSketchCommand.ExtrudeDirection = new IwVector3d(0, 0, 1);
            base.BeginMode();
        }
        finally
        {
            GlobalCore.RepaintAllViewsDisabled = false;
            Global.RepaintAllViews();
        }
    }

    public override void EndMode(bool cancelCommand)
    {
        // Removes the handler added in BeginMode; without this, the command would keep calling
        // into this mode after it ends.
        ExtrudeSketchCommand.PropertyChanged -= OnPropertyChange;

        base.EndMode(cancelCommand);
    }
    
    /// <summary>
    /// The anchor point xy is the center of the current sketch selection, or the sketch's computed
    /// center when nothing is selected. Distances run along ExtrudeDirection, negated when FlipSide
    /// is set. With direction +Z, offset 2, up 5 and down 3 at xy (0,0,0), the offset gizmo sits at
    /// z 2, the top at z 7 and the bottom at z -1. FlipSide moves them to -2, -7 and 1.
    /// </summary>
    public override void SnapGizmoPlacements()
    {
        if (ExtrudeTopGizmo == null)
        {
            return;
        }

        IwVector3d xy = IwVector3d.Zero;
        if (SketchObj.SketchExec.CurrentSelection != null && SketchObj.SketchExec.CurrentSelection.GetSelectionCount() > 0)
        {
            var selPlacement = new IwAxis2Placement();
            int numObjs = 0;
            IwVector3d nodeNormal = new();
            xy = SketchObj.SketchExec.CurrentSelection.GetSelectionCenter(selPlacement, out numObjs, out nodeNormal);
        }
        else
        {
            IwVector3d normal = new(0, 1, 0);
            SketchObj.SketchExec.Sketch.CalculateCenterAndNormalInSketchSpace(out xy, out normal);
        }
        
        double sideFlag = 1.0;
        var extrudeDirection = ExtrudeSketchCommand.ExtrudeDirection;
        if (ExtrudeSketchCommand != null && ExtrudeSketchCommand.FlipSide)
        {
            sideFlag = -1.0;
            extrudeDirection = -extrudeDirection;
        }
        
        // sideFlag also flips the Y axis given to each placement, so the gizmo arrows point the
        // way the extrude goes.
        var ExtrudeTopCoordSet = new IwAxis2Placement(xy, SketchPlacement.XAxis, sideFlag * SketchPlacement.YAxis);
        var ExtrudeOffsetCoordSet = new IwAxis2Placement(xy, SketchPlacement.XAxis, sideFlag * SketchPlacement.YAxis);
        ExtrudeOffsetCoordSet.Origin = ExtrudeOffsetCoordSet.Origin + ( extrudeDirection * ExtrudeSketchCommand.ExtrudeOffset.DistanceInUnits);

        // Top is measured from the offset origin, not from xy, so changing the offset moves the
        // top gizmo with it.
        ExtrudeTopCoordSet.Origin = ExtrudeOffsetCoordSet.Origin + (extrudeDirection * ExtrudeSketchCommand.DistanceUp.DistanceInUnits);
        var yAxis = -SketchPlacement.YAxis;
        // The bottom placement is built on the negated Y axis, so its handle points opposite to
        // the top one.
        var ExtrudeBottomCoordSet = new IwAxis2Placement(xy, SketchPlacement.XAxis, sideFlag * yAxis);
        ExtrudeBottomCoordSet.Origin = xy - (extrudeDirection) * ExtrudeSketchCommand.DistanceDown.DistanceInUnits + (extrudeDirection) * ExtrudeSketchCommand.ExtrudeOffset.DistanceInUnits;

        // The placements are built in sketch space and moved into the scene by the sketch node's
        // placement.
        ExtrudeTopGizmo.LocalPlacement = ExtrudeTopCoordSet.TransformAxis2Placement(SketchObj.NodePlacement);
        ExtrudeOffsetGizmo.LocalPlacement = ExtrudeOffsetCoordSet.TransformAxis2Placement(SketchObj.NodePlacement);
        ExtrudeBottomGizmo.LocalPlacement = ExtrudeBottomCoordSet.TransformAxis2Placement(SketchObj.NodePlacement);
    }

}
