/*
 * Interactive mode that turns a mouse-drag stroke over a subdivision control mesh into a strip of
 * new quad faces. MouseMove picks and snaps a point on each move, prunes sharp turns from the
 * shared SelectedPoints list, and trims the stroke to where it crosses boundary (lamina) edges. It
 * then fits a B-spline sketch curve and rebuilds the createPolyFaceCommand face builders, where
 * each builder's left edge is the previous builder's right edge and the ends snap to existing
 * vertices, edges or reference geometry. Draw and Render show and validate those builders, and
 * MouseUp sends a copy of the command and records it in polyFacesCommands for
 * UndoMultiCommandCommandMode. BeginMode must run first, because it creates the command the mouse
 * handlers use.
 */
using System;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGATopLevelObjects;
using System.Windows.Media;
using Teltazo.VPGATopLevelObjects.SubDModelViewManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager.WindowsInterface;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Curve;
using System.Drawing;

namespace Teltazo.CoreSubD
{
    /// <summary>
    /// Relies on base-class state that is not declared here: SelectedPoints, FirstPoint,
    /// DraggingMouse, MouseIsDown, the snap feedback fields and the move-mode fields. The event
    /// handlers read and rewrite SelectedPoints in place, so the order in which MouseDown,
    /// MouseMove and MouseUp touch it matters.
    /// </summary>
    public class VPGAPaintPolyFacesCmdMode : VPGASubDPointCollectionCmdMode
    {
        public bool SketchingMode = false;
        /// <summary>
        /// Curve fitted through the de-duplicated stroke points on left-button moves; null while
        /// fewer than three distinct points exist. MouseMove and MouseUp dispose it before dropping
        /// the reference, and Draw tessellates it in red when present.
        /// </summary>
        public IwBSplineCurve sketchCurve = null;

        /// <summary>
        /// Its faceBuilders list is the live preview: MouseMove rebuilds it, Draw and Render
        /// validate and show it, and SendCommand empties it after sending a copy.
        /// </summary>
        public CreatePolyFaceCmd createPolyFaceCommand = null; // the create face command that is modified dynamically and sent when the face is complete
        /// <summary>
        /// Only the sent copies are stored here; BeginMode and EndMode both empty the list, so it
        /// covers one session of the mode.
        /// </summary>
        public IwTArray<CreatePolyFaceCmd> polyFacesCommands = new IwTArray<CreatePolyFaceCmd>(); // the list of commands that is built and undone/redone as mode is entered and exited
        /// <summary>
        /// Fills the base-class prompt strings; their names tie each text to a count of selected
        /// points.
        /// </summary>
        public VPGAPaintPolyFacesCmdMode() : base()
        {
            zeroSelectedPointsPrompt = "Paint Faces:\nClick and Hold Starting Edge/Face of Face and Drag";
            oneSelectedPointsPrompt = "Paint Faces:\nDrag Mouse to Create Faces";
            twoSelectedPointsPrompt = "Paint Faces:\nLift Mouse Button to Finish";
        }
        // Command support routines..
        public override AbstractSubObjectCommand CurrentCommand
        {
            // Exposes the live command, so the property grid and callers work on the same object
            // the preview is built from.
            get => createPolyFaceCommand;
            // The as cast stores null for any value that is not a CreatePolyFaceCmd; BeginMode
            // then creates a fresh one because the getter returns null.
            set => createPolyFaceCommand = value as CreatePolyFaceCmd;
        }
        public override string ToString()
        {
            return String.Format("Create Faces");
        }
        /// <summary>
        /// Commits the stroke currently previewed. The live command is not sent itself: a copy is,
        /// and the live one is reused for the next stroke.
        /// </summary>
        public override void SendCommand()
        {
            // With fewer than two points no stroke exists, and the builders are left as they are.
            if (SelectedPoints.Size >= 2)
            {
                createPolyFaceCommand.AbsExec = SubDExec;
                // The copy keeps the sent faces independent of later edits to the live command,
                // and it is the copy that is recorded for UndoMultiCommandCommandMode.
                CreatePolyFaceCmd temp = createPolyFaceCommand.Copy() as CreatePolyFaceCmd;
                temp.Send();
                polyFacesCommands.Add(temp);
                // Clearing the builders stops Draw and Render from showing the just-created faces
                // as a preview again.
                createPolyFaceCommand.faceBuilders.ReSet();
            }
        }
        /// <summary>
        /// Lowered at the start of MouseDown and MouseUp, and raised again once MouseDown has
        /// handled a press, so it is true only for the duration of a drag.
        /// </summary>
        bool CommandFocusLocked { get; set; }
        public override bool HasCommandFocusLocked()
        { return CommandFocusLocked; }
        public override bool IsStickyCommand()
        { return true; } // so the command stack stays intact while editing...
        /// <summary>
        /// Immediate-mode preview using the Gfx helpers: blue quad sides for each face builder, the
        /// red sketch curve, then the yellow stroke points. Drawing calls
        /// FixOrientationsAndValidate, so it changes builder state as a side effect.
        /// </summary>
        public void Draw()
        {
            // A single point has no builders to show.
            if (SelectedPoints.Size > 1)
            {
                foreach (var faceBuilder in createPolyFaceCommand.faceBuilders)
                {
                    Gfx.Blue();
                    Gfx.DrawLine(faceBuilder.left.StartPoint, faceBuilder.left.EndPoint);
                    Gfx.DrawLine(faceBuilder.right.StartPoint, faceBuilder.right.EndPoint);
                    // A face runs left start to left end and right start to right end, closed by
                    // left end to right start and right end to left start; the closing sides are
                    // drawn only once validation accepts the quad.
                    faceBuilder.FixOrientationsAndValidate(SubDObject.SubDExec.ControlMesh);
                    if (faceBuilder.ValidFace)
                    {
                        Gfx.DrawLine(faceBuilder.left.EndPoint, faceBuilder.right.StartPoint);
                        Gfx.DrawLine(faceBuilder.right.EndPoint, faceBuilder.left.StartPoint);
                    }
                    else
                        Console.WriteLine("Invalid Face");
                }
                // Three points with no drag in progress means the third was placed by a click in
                // MouseUp, so the segment from it back to the previous point is drawn and the
                // previous point is marked.
                if (SelectedPoints.Size == 3 && DraggingMouse == false)
                {
                    Gfx.DrawLine(SelectedPoints.LastElement.point, SelectedPoints.NextToLastElement.point);
                    Gfx.DrawPoint(SelectedPoints.NextToLastElement.point);
                }
            }
            if (sketchCurve != null)
            {
                Gfx.Red();
                IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
                // Tessellated again on every draw over the curve's full natural interval into a
                // temporary array.
                sketchCurve.Tessellate(sketchCurve.NaturalInterval, 0.0, 5.0, 3, null, pts);
                Gfx.DrawPolyLine(pts);
            }
            Gfx.Yellow();
            foreach (var pnt in SelectedPoints)
                Gfx.DrawPoint(pnt.point);
        }
        /// <summary>
        /// Screen-space counterpart of Draw for one viewport. In move mode it shows only the moving
        /// point and its link to the last stroke point, then returns before base.Render; otherwise
        /// it batches all builder sides into one line call, draws the stroke points and hands over
        /// to the base class.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            Viewport.DrawHelpStringsOnScreen(new String[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
            if (s_InMoveMode && s_TempMovePoint != null)
            {
                // The label is offset 20 and 25 pixels from the moving point's screen position.
                Viewport.DrawStringOnScreen("Move Mode", 20 + s_TempMovePoint.screenX, 25 + s_TempMovePoint.screenY, Global.PlatformSettings.TextColor);
                viewport.DrawScreenSpacePoint(s_TempMovePoint.point, Global.PlatformSettings.VertexSizePixels + 3, Colors.Red, true);
                viewport.DrawScreenSpacePoint(SelectedPoints.LastElement.point, Global.PlatformSettings.VertexSizePixels + 3, Colors.LightGray, true);
                if (SelectedPoints.Size > 0)
                    viewport.DrawScreenSpaceLine(s_TempMovePoint.point, SelectedPoints.LastElement.point, 1, Colors.LightGray, true);
                return;
            }
            if (SelectedPoints.Size > 1)
            {
                // Two parallel arrays: entry k of screenPoints and entry k of screenPointsEnd form
                // one line, so every Add to one is matched by an Add to the other.
                IwTArray<IwVector3d> screenPoints = new IwTArray<IwVector3d>();
                IwTArray<IwVector3d> screenPointsEnd = new IwTArray<IwVector3d>();
                foreach (var faceBuilder in createPolyFaceCommand.faceBuilders)
                {
                    screenPoints.Add(faceBuilder.left.StartPoint);
                    screenPointsEnd.Add(faceBuilder.left.EndPoint);
                    screenPoints.Add(faceBuilder.right.StartPoint);
                    screenPointsEnd.Add(faceBuilder.right.EndPoint);
                    // As in Draw, validation happens here and decides whether the two closing
                    // sides join the batch.
                    faceBuilder.FixOrientationsAndValidate(SubDObject.SubDExec.ControlMesh);
                    if (faceBuilder.ValidFace)
                    {
                        screenPoints.Add(faceBuilder.left.EndPoint);
                        screenPointsEnd.Add(faceBuilder.right.StartPoint);
                        screenPoints.Add(faceBuilder.right.EndPoint);
                        screenPointsEnd.Add(faceBuilder.left.StartPoint);
                    }
                }
                viewport.DrawScreenSpaceLines(screenPoints, screenPointsEnd, Global.PlatformSettings.EdgeThicknessPixels, Colors.Blue, true);
                // This is the same tentative-click case as in Draw, drawn with edge thickness and
                // a slightly larger red marker on the previous point.
                if (SelectedPoints.Size == 3 && DraggingMouse == false)
                {
                    viewport.DrawScreenSpaceLine(SelectedPoints.LastElement.point, SelectedPoints.NextToLastElement.point, Global.PlatformSettings.EdgeThicknessPixels, Colors.Blue, true);
                    viewport.DrawScreenSpacePoint(SelectedPoints.NextToLastElement.point, Global.PlatformSettings.VertexSizePixels + 2.0, Colors.Red, true);
                }
            }
            // Reached only outside move mode; the stroke points go on top of the builder lines
            // before the base class renders.
            foreach (var pnt in SelectedPoints)
                viewport.DrawScreenSpacePoint(pnt.point, Global.PlatformSettings.VertexSizePixels + 2.0, Colors.Red, true);
            base.Render(viewport);
        }
        /// <summary>
        /// Ends the session. It sends any pending stroke, regenerates mesh IDs, returns the object
        /// to shaded level-0 display with edges shown, invalidates topology and geometry, and pops
        /// this mode.
        /// </summary>
        public void FinishCommand()
        {
            // Runs before the points are cleared because SendCommand needs at least two points to
            // send anything.
            SendCommand();
            SelectedPoints.ReSet();
            // Builders refer to mesh elements through IDs (ExistingEdge, Start.Vertex, Start.Edge
            // and so on), so IDs are regenerated once the new faces are part of the control mesh.
            SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();
            SubDObject.HideEdges = false;
            SubDObject.DisplayMode = DisplayMode.Shaded;
            SubDObject.SubdivisionLevel = 0;
            SubDObject.HighlightSubDMesh = false;
            // Both flags are combined so topology and geometry data are refreshed together.
            SubDObject.Invalidate(ValidationTypes.TOPOLOGY_PROPERTIES | ValidationTypes.GEOMETRY_PROPERTIES);
            SelectedPoints.ReSet();
            // Popping the mode is what leaves it; the repaint then shows the restored display
            // settings.
            Global.CommandModeController.PopCommandMode();
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Starts a stroke. The right button leaves the mode at once; any other press clears the
        /// previous stroke, picks a first point restricted to edges and faces, and locks command
        /// focus for the drag.
        /// </summary>
        public override void MouseDown(Object sender, IwMouseData mData)
        {
            // Clears snap feedback left over from the previous drag so it cannot carry into the
            // new one.
            ParallelSnapEdge = null;
            AngleSnapEdge = null;
            ParallelAndPerpendicular = false;
            AxisSnapped = false;
            CommandFocusLocked = false;
            IwMouseData mouseData = mData;
            // A right press pops the mode without touching the points; the right release is
            // handled in MouseUp as Accept.
            if (mouseData.RightButton)
            {
                Global.CommandModeController.PopCommandMode();
                return;
            }
            // The snap switches are reset on every press, so GetSubObjectFilter yields Edge and
            // Face for this stroke even if they were changed in the property grid in the meantime.
            createPolyFaceCommand.VertexSnapping = false;
            createPolyFaceCommand.EdgeSnapping = true;
            createPolyFaceCommand.FaceSnapping = true;
            // A new press always discards the previous stroke's points.
            SelectedPoints.ReSet();

            IwSubObjectFilterType filter = IwSubObjectFilterType.Edge;
            filter |= IwSubObjectFilterType.Face;
            MouseIsDown = true;
            if (SelectedPoints.Size < 2)
            {
                FirstPoint = false;
                IwSelectionType selectionType = IwSelectionType.SubdObject;
                Global.ClearSelectionHits();
                // Picks against the subdivision object only, with the Edge | Face filter built
                // above, in the active viewport.
                var selPnt = Selection.PickPoint(mouseData.X, mouseData.Y, filter, selectionType, Global.ActiveViewport);
                var face = selPnt.subObjectHit as IwPolyFace;
                // Pressing on a face that is already in the current face selection locks focus
                // early; the lock is set again unconditionally a few lines below.
                if (face != null)
                {
                    var polyFaceSelection = (SubDObject.SubDExec.CurrentSelection as PolyFaceSelection);
                    if (polyFaceSelection != null && polyFaceSelection.IsSelected(face.UniqueId))
                    {
                        CommandFocusLocked = true;
                    }
                }
                // The new point is passed so pruning can test it, but the list is empty after
                // ReSet, so nothing can be removed; the point is then added for real.
                RemoveTraceBackPoints(selPnt);
                SelectedPoints.Add(selPnt);
                Global.RepaintAllViews();
            }
            // Focus stays locked until MouseUp clears it.
            CommandFocusLocked = true;

        }
        /// <summary>
        /// Prunes the stroke as if selPnt were already its last point. The point is appended, sharp
        /// turns are removed, optional Shift straightening is applied, and the finally block takes
        /// selPnt off again so the caller decides how to store it.
        /// </summary>
        public void RemoveTraceBackPoints(IwSelectedPoint selPnt)
        {
            // Temporary append, which the finally block undoes.
            if (selPnt != null)
                SelectedPoints.Add(selPnt);
            try
            {
                // look for angles > 60 degrees and traceback...
                var pass = false;
                // Each removal restarts the scan from the beginning, so the loop ends only when a
                // full pass finds no bad turn.
                while (pass == false)
                {
                    pass = true;
                    // A turn needs three points, so the scan starts at index 2 and lists shorter
                    // than three pass at once.
                    for (int i = 2; i < SelectedPoints.Size; i++)
                    {
                        IwVector3d v1 = SelectedPoints[i - 1].point - SelectedPoints[i - 2].point;
                        IwVector3d v2 = SelectedPoints[i].point - SelectedPoints[i - 1].point;
                        // Zero-length segments (squared length at or below 1e-24) are not tested
                        // for angle. Example: points (0,0), (1,0), (1,1) give v1 = (1,0) and v2 =
                        // (0,1), a 90 degree turn over the 60 degree limit, so a point is dropped.
                        if (v1.LengthSquared() > 0.000000000000000000000001 && v2.LengthSquared() > 0.000000000000000000000001 && v1.AngleBetweenInDegrees(v2) > 60.0)
                        {
                            pass = false;
                            // The removed point is always the one before the newest, whichever
                            // index tripped the test, so pruning eats back along the stroke from
                            // its end.
                            SelectedPoints.RemoveAt(SelectedPoints.Size - 2);
                            break;
                        }
                        else
                            if (v1.Dot(v2) < 0.0) // turning back... traceback
                        {
                            // A negative dot means the two segments point more than 90 degrees
                            // apart, a reversal, and it is handled the same way.
                            pass = false;
                            SelectedPoints.RemoveAt(SelectedPoints.Size - 2);
                            break;
                        }
                    }
                }
                // With Shift held and at least four points, every interior point is flattened onto
                // one plane through the first point, which straightens the stroke.
                if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey) && SelectedPoints.Size > 3)
                {
                    var startPnt = SelectedPoints[0].point;
                    // wVector, the * product of the span from the last point to the second point
                    // and the unitized first pick ray, becomes the normal of the projection plane
                    // through the first point.
                    var vector = SelectedPoints[1].point - SelectedPoints.LastElement.point;
                    var uVector = SelectedPoints[0].rayVector; uVector.Unitize();
                    var wVector = vector * uVector; wVector.Unitize(); // this would be a vector from edge to the edge... big move
                    var length = vector.Length();
                    IwVector3d projectPnt = new IwVector3d();
                    // The first point and the last (the temporary selPnt when one was given) keep
                    // their positions.
                    for (int i = 1; i < SelectedPoints.Size - 1; i++) // all points not at ends...
                    {
                        IwGeometryUtilities.PointProjectToPlane(SelectedPoints[i].point, startPnt, wVector, ref projectPnt);
                        if (SubDExec.ReferenceGeometry != null)
                        {
                            double parameter = 0.0;
                            IwVector3d closestPoint = new IwVector3d();
                            int loopIndex = 0;
                            SubDExec.ReferenceGeometry.ClosestPoint(projectPnt, length, ref parameter, ref closestPoint, ref loopIndex, SelectedPoints[i].rayVector, null);
                        }
                        // The projected point replaces the stored position; the ray vector and hit
                        // element stay unchanged.
                        SelectedPoints[i].point = projectPnt;
                    }
                }
                return;
            }
            finally
            {
                // Runs after the return above and on any exception. It removes the last point,
                // which is selPnt because the pruning loop never removes the final entry.
                if (selPnt != null)
                    if (SelectedPoints.Size > 0)
                        SelectedPoints.RemoveLast();
            }
        }
        /// <summary>
        /// Ends a press. A right release accepts the mode; in move mode the moved point is snapped
        /// and may trigger an edge-to-edge snap. Otherwise a two-point stroke gains a third click
        /// point, or the stroke is sent as faces, and every path except the right button ends with
        /// an empty point list.
        /// </summary>
        public override void MouseUp(Object sender, IwMouseData mData)
        {
            IwMouseData mouseData = mData;
            // Releasing always unlocks focus, including for the right button.
            CommandFocusLocked = false;
            if (mouseData.RightButton)
            { // process and accept (mimic key 'a')
                // Accept is followed by an immediate return, without resetting the points or the
                // dragging flag.
                Accept();
                return;
            }
            // Move-mode release: if both the last stroke point and the dropped point hit edges,
            // those edges are snapped together. Move state is then cleared and the point is picked
            // again with the command's snapping filter.
            if (s_InMoveMode)
            {
                var edge1 = SelectedPoints.LastElement.subObjectHit as IwPolyEdge;
                if (edge1 != null)
                {
                    var edge2 = s_TempMovePoint.subObjectHit as IwPolyEdge;
                    if (edge2 != null)
                        SendSnapEdgeToEdgeCommand(edge1, edge2);
                }
                s_InMoveMode = false;
                s_TempMovePoint = null;
                s_TransformCommand = null;
                // Clearing the executor's selection drops whatever the move had selected.
                SubDObject.SubDExec.CurrentSelection = null;
                var projType = Selection.DefaultProjectionPlaneType;
                // With SketchInViewPlane set, the projection plane type is Nothing instead of the
                // selection default.
                if (createPolyFaceCommand.SketchInViewPlane)
                    projType = IwProjectionPlaneType.Nothing;
                var selType = IwSelectionType.SubdObject;
                Global.ClearSelectionHits();
                // Reference geometry widens picking to the combined selection type, so points can
                // land on it as well as on the mesh.
                if (SubDObject.ReferenceGeometry != null)
                    selType = IwSelectionType.Combined;
                Selection movePnt = new Selection(mouseData.X, mouseData.Y, projType, selType, Global.ActiveViewport);
                movePnt.SubObjPickingFilter = GetSubObjectFilter();
                IwSelectedPoint movePoint = movePnt.PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);
                // remove the first point if we have two points and add the soon to be the second point
                if (SelectedPoints.Size == 0)
                    SelectedPoints.Add(movePoint);
                else
                    if (SelectedPoints.Size == 1)
                    if (FirstPoint == false)
                        SelectedPoints.Add(movePoint);
                // The last slot is overwritten in every case: a point just added by the branch
                // above is set to the same value, and an existing last point is replaced by the
                // moved one.
                SelectedPoints[SelectedPoints.Size - 1] = movePoint;
            }
            // allow the affordance of just some clicks to create the axis...
            if (SelectedPoints.Size > 1)
            {
                // reworkEnd records whether the last builder's right edge was snapped to existing
                // mesh topology at either end; such a stroke is committed on release instead of
                // waiting for a click point.
                bool reworkEnd = false;
                if (createPolyFaceCommand.faceBuilders.Size > 0)
                {
                    var faceBuilder = createPolyFaceCommand.faceBuilders.LastElement;
                    if (faceBuilder.right.Start.IsSnapped() || faceBuilder.right.End.IsSnapped())
                        reworkEnd = true;
                }
                var filter = IwSubObjectFilterType.EdgePoints;
                filter |= IwSubObjectFilterType.Edge;
                // Two points whose last does not lie on an edge, with no snapped right end, are
                // treated as a click-placed axis. A third point is picked at the release position
                // with edge and edge-point filters, and nothing is sent.
                if (SelectedPoints.Size == 2 && (SelectedPoints.LastElement.subObjectHit as IwPolyEdge) == null && reworkEnd == false) // multiple hits before accepting axis
                {
                    Global.ClearSelectionHits();
                    var selType = IwSelectionType.SubdObject;
                    if (SubDObject.ReferenceGeometry != null)
                        selType = IwSelectionType.Combined;
                    SelectedPoints.Add(Selection.PickPoint(mouseData.X, mouseData.Y, filter, selType, Global.ActiveViewport));
                    Global.RepaintAllViews();
                }
                else
                    if ((SelectedPoints.Size >= 3 || (SelectedPoints.LastElement.subObjectHit as IwPolyEdge) != null) || reworkEnd) // circle through
                {
                    // Three or more points, a last point on an edge, or a snapped right end
                    // commits the stroke. Alternate selections are cleared, the command is sent,
                    // and the displayed meshes are rebuilt with subdivision meshes left out of the
                    // update.
                    ClearAlternateSelections(SubDObject);
                    SendCommand();
                    SubDObject.Invalidate(ValidationTypes.TOPOLOGY_PROPERTIES | ValidationTypes.GEOMETRY_PROPERTIES);
                    SubDModelViewManager.MeshUpdateOptions meshUpdateOptions = new SubDModelViewManager.MeshUpdateOptions();
                    meshUpdateOptions.ForceFullUpdate = true;
                    meshUpdateOptions.UpdateSubdivisionMeshes = false;
                    SubDObject.SubDModelViewManager.UpdateMeshes(meshUpdateOptions);
                    Global.RepaintAllViews();
                    // Keeps the last two points, or drops the first of two, then picks the new
                    // first point again at its stored screen position.
                    if (SelectedPoints.Size >= 3)
                        SelectedPoints.RemoveAt(0, SelectedPoints.Size - 2); // keep the last two positions
                    else
                        SelectedPoints.RemoveAt(0, 1);
                    Global.ClearSelectionHits();
                    IwSelectionType selectionType = IwSelectionType.SubdObject;
                    if (SubDObject.ReferenceGeometry != null)
                        selectionType = IwSelectionType.Combined;
                    IwSelectedPoint selectedPoint = SelectedPoints[0];
                    IwProjectionPlaneType projectionPlaneType = Selection.DefaultProjectionPlaneType;
                    if (createPolyFaceCommand.SketchInViewPlane)
                        projectionPlaneType = IwProjectionPlaneType.Nothing;
                    var pnt = new Selection(selectedPoint.screenX, selectedPoint.screenY, projectionPlaneType, selectionType, Global.ActiveViewport);
                    pnt.SubObjPickingFilter = GetSubObjectFilter();
                    // previous line tends to be attracted to the non-snapping... point
                    SelectedPoints[0] = pnt.PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);
                    // The sketch curve belonged to the committed stroke and is released here.
                    if (sketchCurve != null)
                    {
                        sketchCurve.Dispose();
                        sketchCurve = null;
                    }
                }

            }
            // Whatever happened above, the release ends with no points, no drag and FirstPoint
            // set.
            DraggingMouse = false;
            SelectedPoints.ReSet();
            FirstPoint = true;
        }
        /// <summary>
        /// Turns the command's three snapping switches into a pick filter. With the settings made
        /// in BeginMode and MouseDown the result is Edge | Face; with every switch off it is None.
        /// </summary>
        public IwSubObjectFilterType GetSubObjectFilter()
        {
            IwSubObjectFilterType filter = IwSubObjectFilterType.None;
            if (createPolyFaceCommand.VertexSnapping)
                filter |= IwSubObjectFilterType.Vertex;
            if (createPolyFaceCommand.EdgeSnapping)
                filter |= IwSubObjectFilterType.Edge;
            if (createPolyFaceCommand.FaceSnapping)
                filter |= IwSubObjectFilterType.Face;
            return filter;
        }
        /// <summary>
        /// Walks the stroke from startingIndexInFace, forward or backward, to where it leaves the
        /// control mesh across a lamina edge. On success it returns true with crossingEdge, the
        /// parameter on that edge, and firstOutsidePointIndex set one step back from the point
        /// where the crossing was found (index - 1 forward, index + 1 backward). MouseMove uses it
        /// to trim both stroke ends.
        /// </summary>
        public bool FindCrossingEdge(int startingIndexInFace, bool forwardSearch, out int firstOutsidePointIndex, out IwPolyEdge crossingEdge, out double edgeParameterOfCross)
        {
            // These defaults are what every false path returns: the start index, no edge and
            // parameter 0.
            firstOutsidePointIndex = startingIndexInFace;
            crossingEdge = null;
            edgeParameterOfCross = 0.0;
            // A start that hit nothing, lies on another mesh, or hit something other than a face,
            // edge or vertex cannot be walked from.
            if (SelectedPoints[startingIndexInFace].subObjectHit == null)
                return false;
            if (!SelectedPoints[startingIndexInFace].IsOnThisMesh(SubDObject.SubDExec.ControlMesh))
                return false;
            var prevPnt = SelectedPoints[startingIndexInFace].point; // so we only start after an edge!!
            var face = SelectedPoints[startingIndexInFace].subObjectHit as IwPolyFace;
            var edge = SelectedPoints[startingIndexInFace].subObjectHit as IwPolyEdge;
            var vert = SelectedPoints[startingIndexInFace].subObjectHit as IwPolyVertex;
            if (face == null && edge == null && vert == null)
                return false;
            var index = startingIndexInFace;
            // Only a start on a face walks along the stroke. A start on an edge skips the walk and
            // is checked below; a start on a vertex falls through to false.
            if (face != null) // search for first edge...
            {
                if (forwardSearch)
                {
                    index++;
                    for (; index < SelectedPoints.Size; index++)
                    {
                        // Leaving this control mesh ends the walk, with index at the first
                        // off-mesh point.
                        if (!SelectedPoints[index].IsOnThisMesh(SubDObject.SubDExec.ControlMesh))
                            break;
                        if (SelectedPoints[index].subObjectHit as IwPolyFace != null)
                        {
                            var face1 = SelectedPoints[index].subObjectHit as IwPolyFace;
                            if (face != null)
                            {
                                // On entering a different face, the segment from the previous
                                // point is tested against the face being left. A crossing on a
                                // lamina edge stops the walk; otherwise the walk continues inside
                                // the new face.
                                if (face1 != face)
                                {
                                    if (FindSegmentCrossingPointOnFace(face, SelectedPoints[index - 1].point, SelectedPoints[index].point, out crossingEdge, out edgeParameterOfCross) && crossingEdge.IsLamina())
                                        break;
                                    face = face1;
                                }
                            }
                        }
                        else
                            if (SelectedPoints[index].subObjectHit as IwPolyEdge != null)
                        {
                            // An edge hit ends the walk when the edge or its radial partner is
                            // lamina; the parameter comes from dropping the point onto the
                            // reported edge.
                            var edge1 = SelectedPoints[index].subObjectHit as IwPolyEdge;
                            if (edge1.IsLamina())
                                crossingEdge = edge1;
                            if (edge1.Radial != null && edge1.Radial.IsLamina())
                                crossingEdge = edge1.Radial;
                            if (crossingEdge != null)
                            {
                                firstOutsidePointIndex = index - 1;
                                crossingEdge = edge1;
                                double param;
                                crossingEdge.DropPoint(SelectedPoints[index].point, out edgeParameterOfCross, out param);
                                return true;
                            }
                        }
                        else
                            if (SelectedPoints[index].subObjectHit as IwPolyVertex != null)
                        {
                            // A lamina vertex is resolved through its starting edges, which are
                            // checked in order for a lamina edge or a lamina radial.
                            var vert1 = SelectedPoints[index].subObjectHit as IwPolyVertex;
                            if (vert1.IsLaminaVertex())
                            {
                                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                                vert1.GetStartingPolyEdges(edges);
                                foreach (var edge2 in edges)
                                {
                                    if (edge2.IsLamina())
                                        crossingEdge = edge2;
                                    if (edge2.Radial != null && edge2.Radial.IsLamina())
                                        crossingEdge = edge2.Radial;
                                    if (crossingEdge != null)
                                    {
                                        firstOutsidePointIndex = index - 1;
                                        crossingEdge = edge2;
                                        double param;
                                        crossingEdge.DropPoint(SelectedPoints[index].point, out edgeParameterOfCross, out param);
                                        return true;
                                    }

                                }
                            }
                        }
                        else
                            break;
                    }
                    // Walking off the end without a boundary crossing collapses the shared list to
                    // its last point and reports failure.
                    if (index >= SelectedPoints.Size)
                    {
                        SelectedPoints[0] = SelectedPoints.LastElement;
                        SelectedPoints.SetSize(1);
                        return false;
                    }
                    // prevPnt becomes the point before the stop, the start of the segment traced
                    // across faces below.
                    prevPnt = SelectedPoints[index - 1].point;
                }
                else // backword search
                {
                    // Mirror of the forward walk: it steps toward index 0 and tests each segment
                    // in reverse direction.
                    index--;
                    for (; index >= 0; index--)
                    {
                        if (!SelectedPoints[index].IsOnThisMesh(SubDObject.SubDExec.ControlMesh))
                            break;
                        if (SelectedPoints[index].subObjectHit as IwPolyFace != null)
                        {
                            var face1 = SelectedPoints[index].subObjectHit as IwPolyFace;
                            if (face != null)
                            {
                                if (face1 != face)
                                {
                                    if (FindSegmentCrossingPointOnFace(face, SelectedPoints[index + 1].point, SelectedPoints[index].point, out crossingEdge, out edgeParameterOfCross) && crossingEdge.IsLamina())
                                        break;
                                    face = face1;
                                }
                            }
                        }
                        else
                            if (SelectedPoints[index].subObjectHit as IwPolyEdge != null)
                        {
                            var edge1 = SelectedPoints[index].subObjectHit as IwPolyEdge;
                            if (edge1.IsLamina())
                                crossingEdge = edge1;
                            if (edge1.Radial != null && edge1.Radial.IsLamina())
                                crossingEdge = edge1.Radial;
                            if (crossingEdge != null)
                            {
                                firstOutsidePointIndex = index + 1;
                                double param;
                                crossingEdge.DropPoint(SelectedPoints[index].point, out edgeParameterOfCross, out param);
                                return true;
                            }
                        }
                        else
                            if (SelectedPoints[index].subObjectHit as IwPolyVertex != null)
                        {
                            var vert1 = SelectedPoints[index].subObjectHit as IwPolyVertex;
                            if (vert1.IsLaminaVertex())
                            {
                                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                                vert1.GetStartingPolyEdges(edges);
                                foreach (var edge2 in edges)
                                {
                                    if (edge2.IsLamina())
                                        crossingEdge = edge2;
                                    if (edge2.Radial != null && edge2.Radial.IsLamina())
                                        crossingEdge = edge2.Radial;
                                    if (crossingEdge != null)
                                    {
                                        firstOutsidePointIndex = index + 1;
                                        crossingEdge = edge2;
                                        double param;
                                        crossingEdge.DropPoint(SelectedPoints[index].point, out edgeParameterOfCross, out param);
                                        return true;
                                    }

                                }
                            }
                        }
                        else
                            break;
                    }
                    // Reaching the front collapses the list to a single point and reports failure.
                    if (index <= 0)
                    {
                        SelectedPoints[0] = SelectedPoints.FirstElement;
                        SelectedPoints.SetSize(1);
                        return false;
                    }
                    prevPnt = SelectedPoints[index - 1].point;
                }
            }
            // After the walk, a point on an edge of this control mesh that borders the current
            // face, directly or through its radial, gives the crossing if that edge is lamina.
            if (SelectedPoints[index].subObjectHit as IwPolyEdge != null) // crossed the mesh for a last time...see if it connects to the face this edge is part of...
            {
                var edge2 = SelectedPoints[index].subObjectHit as IwPolyEdge;
                if (edge2 != null)
                    if (edge2.PolyBrep == SubDObject.SubDExec.ControlMesh)
                    {
                        if (edge2.PolyFace == face)
                            crossingEdge = edge2;
                        if (edge2.Radial != null && edge2.Radial.PolyFace == face)
                            crossingEdge = edge2.Radial;
                        if (crossingEdge != null && crossingEdge.IsLamina())
                        {
                            double param;
                            crossingEdge.DropPoint(SelectedPoints[index].point, out edgeParameterOfCross, out param);
                            return true;
                        }
                    }
            }
            else
                if (face != null) // either outside (crossing edges) or in the region inside this face...
                if (face.PolyBrep == SubDObject.SubDExec.ControlMesh)
                {
                    // Otherwise the segment from prevPnt is traced face to face. Each interior
                    // crossing moves prevPnt onto the crossed edge and steps into the next face,
                    // until a lamina edge is met, an edge without a radial is hit, or more than
                    // five crossings have been tried.
                    int tries = 0;
                    while (FindSegmentCrossingPointOnFace(face, prevPnt, SelectedPoints[index].point, out crossingEdge, out edgeParameterOfCross))
                    {
                        tries++;
                        if (tries > 5)
                            return false;
                        // Starting the next test on the crossed edge, together with the t0 >
                        // 0.00001 rule in FindSegmentCrossingPointOnFace, keeps the same edge from
                        // being found again.
                        prevPnt = crossingEdge.Evaluate(edgeParameterOfCross);
                        if (crossingEdge.IsLamina())
                        {
                            if (forwardSearch)
                                firstOutsidePointIndex = index - 1;
                            else
                                firstOutsidePointIndex = index + 1;
                            return true; // enough
                        }
                        // Radial is the matching edge of the neighbouring face; stepping to its
                        // face continues the trace.
                        var adjEdge = crossingEdge.Radial;
                        if (adjEdge == null)
                            return false; // should not be part of a mesh anyway..
                        face = adjEdge.PolyFace;
                    }
                }
            return false;
        }
        /// <summary>
        /// Finds the edge of face that comes closest to the segment startPnt–endPnt, among the
        /// closest-point hits reported for each edge with that edge's tolerance, and skips hits at
        /// the very start of the segment. Returns false when no edge yields such a hit.
        /// </summary>
        public bool FindSegmentCrossingPointOnFace(IwPolyFace face, IwVector3d startPnt, IwVector3d endPnt, out IwPolyEdge crossingEdge, out double crossingEdgeParameter)
        {
            crossingEdge = null;
            crossingEdgeParameter = 0.0;
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            face.GetPolyEdges(polyEdges);
            double mindist = double.MaxValue;
            int nHits = 0;
            // Room for up to four closest-point results per edge pair, reused for every edge;
            // nHits tells how many are valid.
            double[] t0 = new double[4];
            double[] t1 = new double[4];
            double[] distances = new double[4];
            foreach (var polyEdge in polyEdges)
            {
                IwGeometryUtilities.SegmentSegmentClosestPoint(startPnt, endPnt, polyEdge.StartPoint, polyEdge.EndPoint, polyEdge.Tolerance, ref nHits, t0, t1, distances);
                for (int i = 0; i < nHits; i++)
                {
                    // t0 is the parameter on the stroke segment. Hits at t0 of 0.00001 or below
                    // sit on the start point, which in the face-to-face trace is the previous
                    // crossing, so they are ignored. Among the rest, the smallest distance wins
                    // across all edges.
                    if (distances[i] < mindist && t0[i] > 0.00001)
                    {// not the same as last point...
                        mindist = distances[i];
                        crossingEdge = polyEdge;
                        crossingEdgeParameter = t1[i];
                    }
                }
            }
            if (crossingEdge != null)
                return true;
            return false;
        }
        /// <summary>
        /// Adjusts faceBuilder.right so the new face follows existing mesh edges leaving the ends
        /// of its left edge. For each end of the left edge that was snapped to a mesh vertex or
        /// edge, it picks the outgoing edge best aligned with the face direction, snaps the
        /// matching right end onto it, and places the other right end through pivotPoint. The start
        /// side runs first, and the end side never moves a right end that is already snapped.
        /// </summary>
        public void SnapRightOntoAdjacentEdges(IwPolyBrep controlPoly, IwFaceBuildDescriptor faceBuilder, IwVector3d pivotPoint)
        {
            // Directions are compared after projecting onto the plane with this normal, which
            // callers set to the reversed pick ray.
            IwVector3d normal = faceBuilder.ReferenceSurfaceNormal;
            normal.Unitize();
            controlPoly.IDMappersGetPolyEdge(faceBuilder.left.ExistingEdge);
            var nextVertStart = controlPoly.IDMappersGetPolyVertex(faceBuilder.left.Start.Vertex); // this is where those vertex points are used to squirrel around on the mesh after subdivision
            var nextVertEnd = controlPoly.IDMappersGetPolyVertex(faceBuilder.left.End.Vertex);
            var nextEdgeStart = controlPoly.IDMappersGetPolyEdge(faceBuilder.left.Start.Edge);
            var nextEdgeEnd = controlPoly.IDMappersGetPolyEdge(faceBuilder.left.End.Edge);
            // Candidate edges must lie within SnappingAngleDeg of the face direction. The
            // percentage becomes a 0..1 edge-parameter threshold; for example, 80 becomes 0.8.
            double maxLimit = createPolyFaceCommand.SnappingAngleDeg;
            double adjEdgeLimit = createPolyFaceCommand.AdjacentEdgeEndSnapPercentage / 100.0;
            // The edited edgeBuilder is written back to faceBuilder.right at the end of the
            // method.
            var edgeBuilder = faceBuilder.right; // all the mods are to this
            // This checks at the snapped point which edge is the best for the direction to take next...
            if (nextVertStart != null || nextEdgeStart != null)
            {
                // Runs from the left start toward the right end, the direction of the face side at
                // this corner, projected onto the plane.
                IwVector3d testVector = faceBuilder.right.EndPoint - faceBuilder.left.StartPoint;
                testVector = testVector.ProjectToPlane(normal);
                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                // A snapped vertex offers all its starting edges, while a snapped edge offers only
                // itself.
                if (nextVertStart != null)
                    nextVertStart.GetStartingPolyEdges(edges);
                else
                    edges.Add(nextEdgeStart);
                var minAngle = double.MaxValue;
                IwPolyEdge bestEdge = null;
                foreach (var edge in edges)
                {
                    // Only edges whose IsManifold() is false are candidates.
                    if (edge.IsManifold() == false) // not a boundary edge
                    {
                        IwVector3d nextVector = edge.CCWVector;
                        nextVector = nextVector.ProjectToPlane(normal);
                        var angle = nextVector.AngleBetweenInDegrees(testVector);
                        // The smallest angle within the limit wins; because the test uses <=, a
                        // later edge at an equal angle replaces an earlier one.
                        if (angle <= maxLimit)
                        {
                            if (angle <= minAngle)
                            {
                                minAngle = angle;
                                bestEdge = edge;
                            }
                        }
                    }
                }
                if (bestEdge != null)
                {
                    double param;
                    double edgeParam;
                    // param is the pivot's position along the chosen edge. At or beyond the
                    // threshold it is pushed to 1.0, so the right end lands on the edge's end
                    // vertex.
                    bestEdge.DropPoint(pivotPoint, out param, out edgeParam);
                    if (param >= adjEdgeLimit) // we are snapping to an end vertex or or to the next edge vector control
                        param = 1.0;
                    double edgeParam2;
                    // A pivot more than 1.8 CCWVector lengths from the edge start along that
                    // vector ends the method at once.
                    IwGeometryUtilities.LineClosestPoint(bestEdge.StartPoint, bestEdge.CCWVector, pivotPoint, out edgeParam2); // param on above line... edgeParam2/edgeParam because these will squeak to the edges...
                    if (edgeParam2 > 1.8) // may not be good enough
                        return;
                    IwVector3d snapPoint = bestEdge.Evaluate(param);
                    double edgeParam3;
                    // edgeParam3 locates the pivot along the right edge from its start, and
                    // distToOpposite scales the pivot-to-snap distance by edgeParam3 / (1 -
                    // edgeParam3). Example: edgeParam3 = 0.25 with a snap point 3 units away
                    // places the other end 1 unit past the pivot, on the side away from the snap
                    // point.
                    IwGeometryUtilities.LineClosestPoint(faceBuilder.right.StartPoint, faceBuilder.right.Vector, pivotPoint, out edgeParam3);
                    double distToSnap = pivotPoint.DistanceBetween(snapPoint);
                    double distToOpposite = edgeParam3 * distToSnap / (1.0 - edgeParam3);
                    IwVector3d endVector = pivotPoint - snapPoint;
                    // A snap point on top of the pivot gives no direction to extend along.
                    if (endVector.LengthSquared() < 0.000000000000000000000001) // give up
                        return;
                    endVector.Unitize();
                    // Past the threshold the right end records the edge's end vertex ID, otherwise
                    // the edge's own ID, together with the snap point.
                    if (param >= adjEdgeLimit)
                    {
                        edgeBuilder.End.Point = snapPoint;
                        edgeBuilder.End.Vertex = bestEdge.EndVertex.UniqueId;
                    }
                    else
                    {
                        edgeBuilder.End.Point = snapPoint;
                        edgeBuilder.End.Edge = bestEdge.UniqueId;
                    }
                    edgeBuilder.Start.Point = pivotPoint + endVector * distToOpposite;
                }
            }
            // Mirror for the left end: the matching right start snaps onto an edge leaving it, and
            // the right end follows through the pivot.
            if (nextVertEnd != null || nextEdgeEnd != null)
            {
                IwVector3d testVector = faceBuilder.right.StartPoint - faceBuilder.left.EndPoint;
                testVector = testVector.ProjectToPlane(normal);
                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                if (nextVertEnd != null)
                    nextVertEnd.GetStartingPolyEdges(edges);
                else
                    edges.Add(nextEdgeEnd);
                var minAngle = double.MaxValue;
                IwPolyEdge bestEdge = null;
                foreach (var edge in edges)
                {
                    if (edge.IsManifold() == false) // not a boundary edge
                    {
                        IwVector3d nextVector = edge.CCWVector;
                        nextVector = nextVector.ProjectToPlane(normal);
                        // On this side, edges that vanish when projected onto the plane are
                        // skipped before the angle test.
                        if (nextVector.LengthSquared() < 0.000000000000000000000001) // give up
                            continue;
                        var angle = nextVector.AngleBetweenInDegrees(testVector);
                        if (angle <= maxLimit)
                        {
                            if (angle <= minAngle)
                            {
                                minAngle = angle;
                                bestEdge = edge;
                            }
                        }
                    }
                }
                if (bestEdge != null)
                {
                    double param;
                    double edgeParam;
                    bestEdge.DropPoint(pivotPoint, out param, out edgeParam);
                    if (param >= adjEdgeLimit) // we are snapping to an end vertex or or to the next edge vector control
                        param = 1.0;
                    double edgeParam2;
                    IwGeometryUtilities.LineClosestPoint(bestEdge.StartPoint, bestEdge.CCWVector, pivotPoint, out edgeParam2); // param on above line... edgeParam2/edgeParam because these will squeak to the edges...
                    if (edgeParam2 > 1.8) // may not be good enough
                        return;
                    IwVector3d snapPoint = bestEdge.Evaluate(param);
                    double edgeParam3;
                    // Measured from the right end back along the reversed right vector, so
                    // edgeParam3 is the pivot's position counted from that end.
                    IwGeometryUtilities.LineClosestPoint(faceBuilder.right.EndPoint, -faceBuilder.right.Vector, pivotPoint, out edgeParam3); // distance to the snap point
                    double distToSnap = pivotPoint.DistanceBetween(snapPoint);
                    double distToOpposite = edgeParam3 * distToSnap / (1.0 - edgeParam3);
                    IwVector3d endVector = pivotPoint - snapPoint;
                    if (endVector.LengthSquared() < 0.000000000000000000000001)
                        return; // give up
                    endVector.Unitize();
                    if (param >= adjEdgeLimit)
                    {
                        edgeBuilder.Start.Point = snapPoint;
                        edgeBuilder.Start.Vertex = bestEdge.EndVertex.UniqueId;
                    }
                    else
                    {
                        edgeBuilder.Start.Point = snapPoint;
                        edgeBuilder.Start.Edge = bestEdge.UniqueId;
                    }
                    if (edgeBuilder.End.IsSnapped() == false) // would end above changed end vertex or edge)!!!
                        edgeBuilder.End.Point = pivotPoint + endVector * distToOpposite;
                }
            }
            // Writes the edited edge builder back to the face builder.
            faceBuilder.right = edgeBuilder;
        }

        /// <summary>
        /// Tries to end the current face where an existing mesh vertex lines up with the sketch
        /// curve. For each snapped end of the left edge it finds the closest curve point, within
        /// curveIvl, to the far vertex of each edge leaving that end, and keeps the best vertex
        /// whose edge runs along the sketch and which has no edge pointing on toward the curve.
        /// That vertex becomes an end of faceBuilder.right, and curveIvl2.Min moves to its curve
        /// parameter so the caller can chain the next face from there. Returns true if either end
        /// snapped.
        /// </summary>
        public bool SnapVerticesToCurvePerpendicular(IwExtent1d curveIvl, IwBSplineCurve sketchCurve, IwFaceBuildDescriptor faceBuilder, IwPolyEdge finalEdge, out IwExtent1d curveIvl2)
        {
            // curveIvl2 stays equal to curveIvl unless a snap succeeds.
            curveIvl2 = curveIvl; // default if not used...
            bool rtn = false;
            IwPolyBrep controlPoly = SubDObject.SubDExec.ControlMesh;
            IwVector3d normal = faceBuilder.ReferenceSurfaceNormal;
            normal.Unitize();
            controlPoly.IDMappersGetPolyEdge(faceBuilder.left.ExistingEdge);
            var nextVertStart = controlPoly.IDMappersGetPolyVertex(faceBuilder.left.Start.Vertex); // this is where those vertex points are used to squirrel around on the mesh after subdivision
            var nextVertEnd = controlPoly.IDMappersGetPolyVertex(faceBuilder.left.End.Vertex);
            var nextEdgeStart = controlPoly.IDMappersGetPolyEdge(faceBuilder.left.Start.Edge);
            var nextEdgeEnd = controlPoly.IDMappersGetPolyEdge(faceBuilder.left.End.Edge);
            double maxLimit = createPolyFaceCommand.SnappingAngleDeg;
            var edgeBuilder = faceBuilder.right; // all the mods are to this
            // Solution buffer reused for every closest-point solve.
            IwSolutionArray solutions = new IwSolutionArray(8);
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> verts = new IwTArray<IwPolyEdge>();

            // process on left end...
            if (nextVertStart != null || nextEdgeStart != null)
            {
                if (nextVertStart != null)
                    nextVertStart.GetStartingPolyEdges(edges);
                else
                    edges.Add(nextEdgeStart);
                var minParam = double.MaxValue;
                IwPolyVertex snapPnt = null;
                var bestParam = 0.0;
                foreach (var edge in edges)
                {
                    if (edge.IsManifold() == false) // not a boundary edge
                    {
                        var test = edge.EndPoint;
                        // Vertices of finalEdge, the existing edge the stroke ends on, are
                        // excluded so a chained face cannot close onto the stroke's own end.
                        if (finalEdge != null && (edge.EndVertex == finalEdge.StartVertex || edge.EndVertex == finalEdge.EndVertex))
                            continue; // hitting the same vertex nocanDoo
                        // Solves for the closest point on the sketch curve within curveIvl to the
                        // candidate vertex, with tolerance 1e-6 and the face normal passed in.
                        sketchCurve.GlobalPointSolve(curveIvl, IwSolverOperationType.VectorMinimize, test, 1.0e-6, null, normal, IwSolutionRequestedType.SSI_FindClosestPoints, solutions);
                        if (solutions.Size != 0)
                        {
                            var param = solutions[0].m_vStart.m_dSolutionValue;
                            var resolutions = solutions[0];
                            var sketchParam = resolutions.m_vStart[0];
                            // A lower solution value is better. Points within 0.000001 of either
                            // interval end are rejected, so each accepted snap moves forward along
                            // the curve.
                            if (param < minParam)
                            {
                                if (sketchParam < curveIvl.Max - 0.000001 && sketchParam > curveIvl.Min + 0.000001)
                                {
                                    IwVector3d first = new IwVector3d();
                                    IwVector3d end = new IwVector3d();
                                    sketchCurve.EvaluatePoint(curveIvl.Min, ref first);
                                    sketchCurve.EvaluatePoint(sketchParam, ref end);
                                    IwVector3d sketchVector = end - first;
                                    IwVector3d meshEdgeVector = edge.CCWVector;
                                    sketchVector = sketchVector.ProjectToPlane(normal);
                                    meshEdgeVector = meshEdgeVector.ProjectToPlane(normal);
                                    // The edge must run within the snapping angle of the chord
                                    // from the interval start to the curve point, with both
                                    // vectors projected onto the plane.
                                    if (meshEdgeVector.LengthSquared() > 0.000000000000000000000001 && sketchVector.LengthSquared() > 0.000000000000000000000001 && meshEdgeVector.AngleBetweenInDegrees(sketchVector) < maxLimit)
                                    {
                                        var minAngle = double.MaxValue;
                                        // minAngle is the smallest angle between any edge leaving
                                        // the candidate vertex and the vector from that vertex to
                                        // the curve point. The vertex is accepted only if this
                                        // angle exceeds the limit, meaning no existing edge
                                        // already heads toward the curve.
                                        edge.EndVertex.GetStartingPolyEdges(verts);
                                        for (int i = 0; i < verts.Size; i++)
                                        {
                                            var test1 = verts[i].CCWVector;
                                            var sketchVector1 = end - test;
                                            if (test1.LengthSquared() > 0.000000000000000000000001 && sketchVector1.LengthSquared() > 0.000000000000000000000001)
                                            {
                                                var dotDist = test1.AngleBetweenInDegrees(sketchVector1);
                                                if (dotDist < minAngle)
                                                    minAngle = dotDist;
                                            }
                                        }
                                        if (minAngle > maxLimit)
                                        {
                                            minParam = param;
                                            bestParam = sketchParam;
                                            snapPnt = edge.EndVertex;
                                        }
                                        else
                                            Console.WriteLine("MinAngle < snapping Angle");
                                    }
                                }
                            }
                        }
                    }
                }
                // The curve length up to the snap must stay under twice the face size, where
                // faceLen is the larger of snap-to-left-start and the left edge length. Longer
                // runs are left to the equally spaced cross-sections in MouseMove.
                if (snapPnt != null) // Move the left edge to get to the sketch curve... keep right fixed and scale what is necessary...
                {
                    IwVector3d start = new IwVector3d();
                    IwVector3d end = new IwVector3d();
                    sketchCurve.EvaluatePoint(curveIvl.Min, ref start);
                    sketchCurve.EvaluatePoint(bestParam, ref end);
                    var sketchLen = sketchCurve.ApproximateLength(new IwExtent1d(curveIvl.Min, bestParam), 10);
                    var distLeft = start.DistanceBetween(faceBuilder.left.StartPoint);
                    var distRight = start.DistanceBetween(faceBuilder.left.EndPoint);
                    var edgeLen = end.DistanceBetween(snapPnt.Point);
                    var faceLen = snapPnt.Point.DistanceBetween(faceBuilder.left.StartPoint); // faceLen can be smaller than edgeLen... snap of edge moved in a star direction... scale at that limit
                    faceLen = Math.Max(faceLen, faceBuilder.left.StartPoint.DistanceBetween(faceBuilder.left.EndPoint));
                    if (sketchLen < 2 * faceLen)
                    {
                        IwVector3d dir2 = end - snapPnt.Point;
                        if (dir2.LengthSquared() > 0.000000000001)
                        {
                            dir2.Unitize();
                            // The other right end goes past the curve point, away from the vertex,
                            // at the mean of distOther2 and two copies of distRight. Example:
                            // distLeft 1, distRight 2 and edgeLen 3 give distOther2 = 6 and a
                            // distance of (6 + 2 + 2) / 3 ≈ 3.33.
                            var distOther2 = distRight * edgeLen / distLeft;
                            edgeBuilder.End.Vertex = snapPnt.UniqueId;
                            edgeBuilder.End.Point = snapPnt.Point;
                            var newPoint2 = (distOther2 + distRight + distRight) / 3.0;
                            edgeBuilder.Start.Point = end + newPoint2 * dir2;
                            // The next chained face starts its curve search from this parameter.
                            curveIvl2.Min = bestParam;
                            rtn = true;
                        }
                    }
                }
            }

            // Same search, this time from the end of the left edge.
            if (nextVertEnd != null || nextEdgeEnd != null)
            {
                if (nextVertEnd != null)
                    nextVertEnd.GetStartingPolyEdges(edges);
                else
                    edges.Add(nextEdgeEnd);
                var minParam = double.MaxValue;
                IwPolyVertex snapPnt = null;
                var bestParam = 0.0;
                foreach (var edge in edges)
                {
                    if (edge.IsManifold() == false) // not a boundary edge
                    {
                        if (finalEdge != null && (edge.EndVertex == finalEdge.StartVertex || edge.EndVertex == finalEdge.EndVertex))
                            continue; // hitting the same vertex nocanDoo
                        var test = edge.EndPoint;
                        sketchCurve.GlobalPointSolve(curveIvl, IwSolverOperationType.VectorMinimize, test, 1.0e-6, null, normal, IwSolutionRequestedType.SSI_FindClosestPoints, solutions);
                        if (solutions.Size != 0)
                        {
                            var param = solutions[0].m_vStart.m_dSolutionValue;
                            var resolutions = solutions[0];
                            var sketchParam = resolutions.m_vStart[0];
                            if (param < minParam)
                            { // should still be solutions size greater than zero...
                                if (sketchParam < curveIvl.Max - 0.000001 && sketchParam > curveIvl.Min + 0.000001)
                                {
                                    IwVector3d first = new IwVector3d();
                                    IwVector3d end = new IwVector3d();
                                    sketchCurve.EvaluatePoint(curveIvl.Min, ref first);
                                    sketchCurve.EvaluatePoint(sketchParam, ref end);
                                    IwVector3d sketchVector = end - first;
                                    IwVector3d meshEdgeVector = edge.CCWVector;
                                    sketchVector = sketchVector.ProjectToPlane(normal);
                                    meshEdgeVector = meshEdgeVector.ProjectToPlane(normal);
                                    if (meshEdgeVector.LengthSquared() > 0.000000000000000000000001 && sketchVector.LengthSquared() > 0.000000000000000000000001 && meshEdgeVector.AngleBetweenInDegrees(sketchVector) < maxLimit)
                                    {
                                        var minAngle = double.MaxValue;
                                        edge.EndVertex.GetStartingPolyEdges(verts);
                                        for (int i = 0; i < verts.Size; i++)
                                        {
                                            var test1 = verts[i].CCWVector;
                                            var sketchVector1 = end - test;
                                            if (test1.LengthSquared() > 0.000000000000000000000001 && sketchVector1.LengthSquared() > 0.000000000000000000000001)
                                            {
                                                var dotDist = test1.AngleBetweenInDegrees(sketchVector1);
                                                if (dotDist < minAngle)
                                                    minAngle = dotDist;
                                            }
                                        }
                                        if (minAngle > maxLimit)
                                        {
                                            minParam = param;
                                            bestParam = sketchParam;
                                            snapPnt = edge.EndVertex;
                                        }
                                        else
                                            Console.WriteLine("MinAngle < snapping Angle");
                                    }
                                }
                            }
                        }
                    }
                }
                // Here distRight is measured to the left start, and the right end is moved only if
                // it is not already snapped.
                if (snapPnt != null) // scale left... move right
                {
                    IwVector3d end = new IwVector3d();
                    IwVector3d start = new IwVector3d();
                    sketchCurve.EvaluatePoint(curveIvl.Min, ref start);
                    sketchCurve.EvaluatePoint(bestParam, ref end);
                    var sketchLen = sketchCurve.ApproximateLength(new IwExtent1d(curveIvl.Min, bestParam), 10);
                    var distRight = start.DistanceBetween(faceBuilder.left.StartPoint);
                    var edgeLen = end.DistanceBetween(snapPnt.Point);
                    var faceLen = snapPnt.Point.DistanceBetween(faceBuilder.left.StartPoint); // faceLen can be smaller than edgeLen... snap of edge moved in a star direction... scale at that limit
                    faceLen = Math.Max(faceLen, faceBuilder.left.StartPoint.DistanceBetween(faceBuilder.left.EndPoint));
                    if (sketchLen < 2 * faceLen)
                    {
                        IwVector3d dir1 = end - snapPnt.Point;
                        if (dir1.LengthSquared() > 0.000000000001)
                        {
                            dir1.Unitize();
                            edgeBuilder.Start.Vertex = snapPnt.UniqueId;
                            edgeBuilder.Start.Point = snapPnt.Point;
                            // Example: edgeLen 3 and distRight 2 place the right end (3 + 2 + 2) /
                            // 3 ≈ 2.33 past the curve point.
                            var newPoint2 = (edgeLen + distRight + distRight) / 3.0;
                            if (!edgeBuilder.End.IsSnapped())
                                edgeBuilder.End.Point = end + newPoint2 * dir1;
                            curveIvl2.Min = bestParam;
                            rtn = true;
                        }
                    }
                }
            }
            // The builder is written back only when a snap happened.
            if (rtn)
                faceBuilder.right = edgeBuilder;
            return rtn;
        }


        /// <summary>
        /// Pulls the unsnapped ends of an edge builder onto the reference geometry while keeping
        /// their distances from SpinePoint: LengthBelow for the start and LengthAbove for the end.
        /// Does nothing without reference geometry.
        /// </summary>
        public void SnapEdgeBuilderToReferenceGeometry(ref IwEdgeBuildDescriptor edgeBuilder)
        {
            var refGeom = SubDObject.SubDExec.ReferenceGeometry;
            if (refGeom == null)
                return;
            var start = edgeBuilder.StartPoint;
            var end = edgeBuilder.EndPoint;
            double param = 0.0;
            int loopIndex = 0;
            IwVector3d closestPoint = new IwVector3d();
            // The point is projected, then rescaled along the direction from the spine to the
            // projection, twice, so it ends near the surface but still at the set distance.
            // Example: with the spine at the origin, LengthBelow 2 and a projection at (0, 3, 1),
            // the point moves 2 units along (0, 3, 1) normalized, then is projected and rescaled
            // once more.
            if (refGeom.ClosestPoint(start, double.MaxValue, ref param, ref closestPoint, ref loopIndex, null, null))
            {
                start = closestPoint;
                var dir = start - edgeBuilder.SpinePoint;
                if (dir.LengthSquared() > 0.000000000001)
                {
                    dir.Unitize();
                    start = edgeBuilder.SpinePoint + edgeBuilder.LengthBelow * dir;
                    if (refGeom.ClosestPoint(start, double.MaxValue, ref param, ref closestPoint, ref loopIndex, null, null))
                    {
                        start = closestPoint;
                        dir = start - edgeBuilder.SpinePoint;
                        if (dir.LengthSquared() > 0.000000000001)
                        {
                            dir.Unitize();
                            start = edgeBuilder.SpinePoint + edgeBuilder.LengthBelow * dir;
                        }
                    }
                }
            }
            // The same two-pass project-and-rescale is applied to the end, with LengthAbove.
            if (refGeom.ClosestPoint(end, double.MaxValue, ref param, ref closestPoint, ref loopIndex, null, null))
            {
                end = closestPoint;

                var dir = end - edgeBuilder.SpinePoint;
                if (dir.LengthSquared() > 0.000000000001)
                {
                    dir.Unitize();
                    end = edgeBuilder.SpinePoint + edgeBuilder.LengthAbove * dir;
                    if (refGeom.ClosestPoint(end, double.MaxValue, ref param, ref closestPoint, ref loopIndex, null, null))
                    {
                        end = closestPoint;
                        dir = end - edgeBuilder.SpinePoint;
                        if (dir.LengthSquared() > 0.000000000001)
                        {
                            dir.Unitize();
                            end = edgeBuilder.SpinePoint + edgeBuilder.LengthAbove * dir;
                        }
                    }
                }
            }
            // Ends already snapped to mesh elements keep their positions.
            if (edgeBuilder.Start.IsSnapped() == false)
                edgeBuilder.Start.Point = start;
            if (edgeBuilder.End.IsSnapped() == false)
                edgeBuilder.End.Point = end;
        }
        /// <summary>
        /// Main stroke handler. Each move picks and snaps a point, prunes the stroke, and adds or
        /// replaces a point depending on the button and the screen distance. With the left button
        /// down it also trims the ends to boundary crossings, fits the sketch curve, and rebuilds
        /// the face builders from scratch: a starting builder, builders chained at curve-vertex
        /// snaps, equally spaced cross-sections and a final right edge.
        /// </summary>
        public override void MouseMove(Object sender, IwMouseData mData)
        {
            UICallback.DisableSWSelection();
            IwMouseData mouseData = mData;
            IwSelectionType selectionType = IwSelectionType.SubdObject;
            if (SubDObject.ReferenceGeometry != null)
                selectionType = IwSelectionType.Combined;
            IwProjectionPlaneType projectionPlaneType = Selection.DefaultProjectionPlaneType;
            if (createPolyFaceCommand.SketchInViewPlane)
                projectionPlaneType = IwProjectionPlaneType.Nothing;
            // Move mode takes over the whole move, before any picking.
            if (s_InMoveMode)
            {
                ProcessMouseMoveInMoveMode(mouseData);
                return;
            }
            Global.ClearSelectionHits();
            var pnt = new Selection(mouseData.X, mouseData.Y, projectionPlaneType, selectionType, Global.ActiveViewport);
            pnt.SubObjPickingFilter = GetSubObjectFilter();
            // previous line tends to be attracted to the non-snapping... point
            IwSelectedPoint selectedPoint = pnt.PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);
            // Pruning runs against this candidate before it is stored, so a sharp turn it would
            // cause removes the earlier point instead.
            RemoveTraceBackPoints(selectedPoint);
            // A miss leaves the stroke as pruning left it and clears alternate selections.
            if (selectedPoint.objectHit == null)
            {
                ClearAlternateSelections(SubDObject);
                return;
            }
            // The first point is always appended, and so is the second while FirstPoint is false,
            // which MouseDown ensures. Otherwise, without the left button the last point follows
            // the cursor; with it, the distance rule below applies.
            if (SelectedPoints.Size == 0)
                SelectedPoints.Add(selectedPoint);
            else
                if (SelectedPoints.Size == 1 && FirstPoint == false)
                SelectedPoints.Add(selectedPoint);
            else
                if (mouseData.LeftButton)
            {
                if (SelectedPoints.Size > 1)
                {
                    // Screen distance is Manhattan, measured from the second-to-last point. dx 30
                    // and dy 25 give 55, which is over 50, so a new point is appended; nearer
                    // moves only replace the last point, which trails the cursor.
                    var dist = Math.Abs(selectedPoint.screenX - SelectedPoints.NextToLastElement.screenX) + Math.Abs(selectedPoint.screenY - SelectedPoints.NextToLastElement.screenY);
                    if (SelectedPoints.Size > 2 && dist > 50) // smaller than for axis placement...
                        SelectedPoints.Add(selectedPoint);
                    else
                        if (SelectedPoints.Size <= 2 && dist > 50) // smaller than for axis placement...
                    {
                        // Growing from two to three points by dragging sets DraggingMouse, which
                        // hides the tentative-click segment in Draw and Render.
                        SelectedPoints.Add(selectedPoint);
                        DraggingMouse = true;
                    }
                    else
                        SelectedPoints[SelectedPoints.Size - 1] = selectedPoint;
                }
            }
            else
                SelectedPoints[SelectedPoints.Size - 1] = selectedPoint; // so the commitment can happen gracefully!!!
                                                                         // make the starting point always on a edge/poly face
            if (SelectedPoints.Size > 1 && mouseData.LeftButton) // will be the only way to get SelectFirstPoint...
            {
                // Start trimming: points before the boundary crossing near the start are removed,
                // and the first point is placed exactly on the crossing edge, which also becomes
                // its hit element.
                int edgeCrossingIndex = 1;
                IwPolyEdge edgeCross;
                double edgeParamCross;
                if (FindCrossingEdge(0, true, out edgeCrossingIndex, out edgeCross, out edgeParamCross))
                {
                    if (edgeCrossingIndex > 1)
                        SelectedPoints.RemoveAt(0, edgeCrossingIndex - 1);
                    SelectedPoints[0].point = edgeCross.Evaluate(edgeParamCross); // insure no rounding errors to confuse person doing the snapping...
                    SelectedPoints[0].subObjectHit = edgeCross;
                }
                // End trimming walks backward from the last point. The list is cut just after the
                // returned index, and the new last point is placed on the crossing edge.
                if (FindCrossingEdge(SelectedPoints.Size - 1, false, out edgeCrossingIndex, out edgeCross, out edgeParamCross))
                { // name of function is somewhat bent... edCrossingIndex is the first outside point...  EdgeParamCross is still parameter on the found edge...
                    if (edgeCrossingIndex < SelectedPoints.Size - 1)
                        SelectedPoints.SetSize(edgeCrossingIndex + 1); // so we are dealing with an exact answer...
                    SelectedPoints[SelectedPoints.Size - 1].point = edgeCross.Evaluate(edgeParamCross); // insure no rounding errors to confuse person doing the snapping...
                    SelectedPoints[SelectedPoints.Size - 1].subObjectHit = edgeCross;
                }
            }
            if (SelectedPoints.Size > 1 && mouseData.LeftButton)
            { // draw faces between the path...
              // find sizes at the ends...might change the mesh and topologic references...
                double param = 0.0;
                IwPolyEdge edge;
                double len;
                var paramX = 0.5;
                // A stroke starting on a control-mesh edge takes paramX, the start's position
                // along that edge; otherwise 0.5 splits the cross-section evenly.
                edge = SelectedPoints[0].subObjectHit as IwPolyEdge; // edge in control mesh sense....
                if (edge != null) // starting on an edge
                    edge.DropPoint(SelectedPoints[0].point, out paramX, out param);
                // With ImplyLengthWidthRatio and a start on a boundary edge, the ratio becomes
                // that edge's length over the mean length of its two neighbouring edges. Example:
                // lengths 2, 4 and 6 give 2 / 5 = 0.4.
                var lastOverride = createPolyFaceCommand.LengthWidthRatio;
                if (createPolyFaceCommand.ImplyLengthWidthRatio && edge != null)
                {
                    IwPolyEdge oppose = null;
                    if (edge.IsLamina())
                        oppose = edge;
                    if (edge.Radial != null && edge.Radial.IsLamina())
                        oppose = edge.Radial;
                    if (oppose != null)
                    {
                        var opp = oppose.Length();
                        len = (oppose.CCWPolyEdge.Length() + oppose.CWPolyEdge.Length()) / 2.0;
                        lastOverride = opp / len;
                    }
                }
                // With exactly three points, the second-to-last point is taken as the strip's end,
                // and the third is treated as the tentative point MouseUp may add.
                var last = SelectedPoints.LastElement;
                if (SelectedPoints.Size == 3) // so not in motion mode...
                    last = SelectedPoints.NextToLastElement;
                var paramY = 0.5;
                IwPolyEdge edgeY = null;
                // Only an end point on this control mesh can supply edgeY, the existing edge the
                // strip ends on, and its parameter paramY.
                if (last.IsOnThisMesh(SubDObject.SubDExec.ControlMesh))
                {
                    edgeY = last.subObjectHit as IwPolyEdge; // edge in control mesh sense....
                    if (edgeY != null) // starting on an edge
                        edgeY.DropPoint(last.point, out paramY, out param);
                }
                IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
                // Consecutive points closer than 0.000001 are merged, so the curve fit receives
                // distinct points.
                foreach (var xpnt in SelectedPoints) // insure we have two differentt points at all times for curve description the user indicated...
                {
                    if (pnts.Size > 0)
                    {
                        var prevPnt = pnts.LastElement;
                        if (prevPnt.DistanceBetween(xpnt.point) < 0.000001)
                            continue; // need at least two different points
                    }
                    pnts.Add(xpnt.point);
                }
                // The previous move's curve is released before any new one is built.
                if (sketchCurve != null)
                {
                    sketchCurve.Dispose();
                    sketchCurve = null;
                }
                // A curve is fitted only for three or more distinct points. More than six use an
                // approximating cubic with 4 + n/3 control points (9 points give 7); three to six
                // use an interpolating cubic through them.
                if (pnts.Size > 2)
                { // this is an axis curve, the path should be geometrically similar
                  // 4 plus one sketch curve for each segment loosely fitting to the edge sketch curve...
                    IwBSplineCurve curve;
                    if (pnts.Size > 6)
                        IwBSplineCurve.CreateApproximatingCurve(4 + pnts.Size / 3, IwCurveParameterizationType.Chord, 3, 3, pnts, null, null, null, out curve);
                    else
                        if (pnts.Size > 2)
                        IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Chord, 3, 3, pnts, null, null, true, out curve);
                    else
                        IwBSplineCurve.CreateLineSegment(3, pnts[0], pnts[1], out curve);
                    sketchCurve = curve;
                }
                // leftStartToCurrent is the straight distance from the stroke start to its end. It
                // sizes the default cross-sections and must be nonzero for them to be built.
                var leftStartPnt = pnts[0];
                var leftStartToCurrent = leftStartPnt.DistanceBetween(last.point);
                if (leftStartToCurrent > 0.000000000001 && pnts.Size > 1) // else the value is bogus....
                {
                    IwVector3d sketchStart = SelectedPoints[0].point;
                    IwVector3d sketchStartVector = new IwVector3d(0, 0, 0);
                    IwVector3d sketchEndVector = new IwVector3d(0, 0, 0);
                    IwVector3d sketchEndPoint = new IwVector3d(0, 0, 0);
                    // The end direction starts as the last distinct segment and is replaced by the
                    // curve's end tangent when a curve exists.
                    sketchEndVector = pnts.LastElement - pnts.NextToLastElement; // for scale...
                    if (sketchCurve != null)
                    {
                        sketchCurve.Evaluate1st(sketchCurve.NaturalInterval.Min, true, ref sketchStart, ref sketchStartVector);
                        sketchCurve.Evaluate1st(sketchCurve.NaturalInterval.Max, true, ref sketchEndPoint, ref sketchEndVector);
                    }
                    // The start direction is taken from the first two distinct points in every
                    // case.
                    sketchStartVector = pnts[1] - pnts[0];
                    // Cross-section directions come from the * product of the stroke direction
                    // with the first pick ray. The end one is flipped when it points against the
                    // start one, so both agree in sense.
                    IwVector3d projectToRayStart = sketchStartVector * SelectedPoints[0].rayVector;
                    IwVector3d projectToRayEnd = sketchEndVector * SelectedPoints[0].rayVector;
                    IwVector3d rightEndPoint = last.point;
                    if (projectToRayStart.Dot(projectToRayEnd) < 0.0)
                        projectToRayEnd = -projectToRayEnd;
                    // By default each edge extends half the stroke's straight length on either
                    // side of its spine point, so a stroke 4 units long gives cross-sections 4
                    // units wide.
                    var leftLengthBelow = leftStartToCurrent / 2.0;
                    var leftLengthAbove = leftStartToCurrent / 2.0;
                    var rightLengthBelow = leftStartToCurrent / 2.0;
                    var rightLengthAbove = leftStartToCurrent / 2.0;
                    // On a start edge the widths follow that edge instead, split at paramX on the
                    // side chosen by the stroke's orientation relative to the ray. Example: edge
                    // length 4 and paramX 0.25 give 1 below and 3 above, or the reverse; the right
                    // edge starts with the same widths.
                    if (edge != null) // override above if on an edge
                    {
                        var edgeLen = edge.Length();
                        var parmDir = edge.CCWVector * sketchStartVector;
                        if (parmDir.Dot(SelectedPoints[0].rayVector) > 0.0)
                        {
                            leftLengthBelow = edgeLen * paramX;
                            leftLengthAbove = edgeLen * (1.0 - paramX);
                            rightLengthBelow = leftLengthBelow; // use left to start
                            rightLengthAbove = leftLengthAbove; // use left to start
                        }
                        else
                        {
                            leftLengthBelow = edgeLen * (1.0 - paramX);
                            leftLengthAbove = edgeLen * paramX;
                            rightLengthBelow = leftLengthBelow; // use left to start
                            rightLengthAbove = leftLengthAbove; // use left to start
                        }
                    }
                    // An end edge sets the right widths the same way, from paramY.
                    if (edgeY != null)
                    {
                        var edgeLen = edgeY.Length();
                        if ((edgeY.CCWVector * sketchEndVector).Dot(SelectedPoints[0].rayVector) > 0.0) // in opposite sense direction or region, same face!!!!
                        {
                            rightLengthBelow = edgeLen * paramY;
                            rightLengthAbove = edgeLen * (1.0 - paramY);
                        }
                        else
                        {
                            rightLengthBelow = edgeLen * (1.0 - paramY);
                            rightLengthAbove = edgeLen * paramY;
                        }
                    }
                    // Builders are rebuilt on every such move: the list is cut back to one
                    // builder, which is reset and given the reversed pick ray as its surface
                    // normal.
                    if (createPolyFaceCommand.faceBuilders.Size == 0)
                    {
                        IwFaceBuildDescriptor fbd = new IwFaceBuildDescriptor();
                        createPolyFaceCommand.faceBuilders.Add(fbd);
                    }
                    else
                        createPolyFaceCommand.faceBuilders.SetSize(1);
                    var faceBuilder = createPolyFaceCommand.faceBuilders[0];
                    faceBuilder.Reset();
                    faceBuilder.ReferenceSurfaceNormal = -SelectedPoints[0].rayVector;
                    // left follows the start edge when there is one; SetExistingEdge is also
                    // called with null when there is not.
                    faceBuilder.left.SetExistingEdge(edge);
                    if (projectToRayStart.LengthSquared() > 0.000000000000000000000001)
                        projectToRayStart.Unitize();

                    // Without a start edge, the left edge is built across the stroke at its start,
                    // from sketchStart outward by the two widths, and then pulled onto reference
                    // geometry.
                    if (edge == null)
                    {
                        faceBuilder.left.SpinePoint = sketchStart;
                        faceBuilder.left.LengthBelow = leftLengthBelow;
                        faceBuilder.left.LengthAbove = leftLengthAbove;
                        faceBuilder.left.Start.Point = sketchStart - projectToRayStart * leftLengthBelow;
                        faceBuilder.left.End.Point = sketchStart + projectToRayStart * leftLengthAbove;
                        SnapEdgeBuilderToReferenceGeometry(ref faceBuilder.left);
                    }
                    // snap the edge end  points to the edges of the winding region... the end vertices will be used in the next phase...
                    var didModify = false;
                    if (sketchCurve != null)
                    {
                        IwExtent1d curveIvl = sketchCurve.NaturalInterval;
                        IwExtent1d curveIvlNext;
                        // Each successful snap shortens curveIvl so it starts at the snapped
                        // parameter, and opens a new builder whose left edge is the snapped right
                        // edge.
                        while (SnapVerticesToCurvePerpendicular(curveIvl, sketchCurve, faceBuilder, edgeY, out curveIvlNext))
                        {
                            didModify = true;
                            curveIvl = curveIvlNext;
                            IwFaceBuildDescriptor nextFaceBuilder = new IwFaceBuildDescriptor();
                            nextFaceBuilder.ReferenceSurfaceNormal = -SelectedPoints[0].rayVector;
                            nextFaceBuilder.left = faceBuilder.right;
                            createPolyFaceCommand.faceBuilders.Add(nextFaceBuilder);
                            faceBuilder = nextFaceBuilder;
                        }
                        var edgeBuilders = new IwTArray<IwVector3d>();
                        var paramsOnCurve = new IwTArray<double>();
                        // Cross-section spacing is the left width divided by the ratio. Example:
                        // width 2, ratio 1 and curve length 9 give spacing 2 and 1 + (int)(4.5 -
                        // 0.5) = 5 equally spaced points; a curve no longer than the spacing gets
                        // none.
                        var sz = leftLengthBelow + leftLengthAbove; // use the shorter edge algorithm...
                        var curveLength = sketchCurve.ApproximateLength(curveIvl, 30);
                        var borderWidthDif = sz / lastOverride;
                        if (curveLength > borderWidthDif) // else - snap to edges.. but sketch curve too small...
                        {
                            var numNeeded = 1 + (int)((curveLength / borderWidthDif) - 0.5);
                            if (numNeeded > 1)
                                sketchCurve.EquallySpacedPoints(curveIvl.Min, curveIvl.Max, numNeeded, curveLength / 1000.0, edgeBuilders, paramsOnCurve);
                        }
                        // Only interior points are used, because the first curve parameter is the
                        // existing left edge and the last is the end handled below.
                        if (paramsOnCurve.Size > 2)
                        {
                            for (int i = 1; i < paramsOnCurve.Size - 1; i++) // don't use the snapping vertex
                            {
                                sketchCurve.Evaluate1st(paramsOnCurve[i], true, ref sketchStart, ref sketchStartVector);
                                IwVector3d projectToRay = sketchStartVector * SelectedPoints[0].rayVector;
                                if (projectToRay.LengthSquared() > 0.000000000000000000000001)
                                    projectToRay.Unitize();
                                // Each cross-section is flipped to agree with the start direction,
                                // which keeps all right edges oriented the same way.
                                if (projectToRay.Dot(projectToRayStart) < 0)  // turning back... (DIFF vs. use of sketch curves at the ends..)
                                    projectToRay = -projectToRay;
                                // param is the point's position within curveIvl, used as a blend
                                // weight so the widths move linearly from the left values to the
                                // right values. Example: below widths 2 and 4 at param 0.25 give
                                // 2.5.
                                curveIvl.Inversion(paramsOnCurve[i], ref param);
                                double leftLengthBelowAdj = leftLengthBelow * (1.0 - param) + rightLengthBelow * param;
                                double leftLengthAboveAdj = leftLengthAbove * (1.0 - param) + rightLengthAbove * param;
                                faceBuilder.right.SpinePoint = sketchStart;
                                faceBuilder.right.LengthBelow = leftLengthBelowAdj;
                                faceBuilder.right.LengthAbove = leftLengthAboveAdj;
                                faceBuilder.right.Start.Point = sketchStart - projectToRay * leftLengthBelowAdj;
                                faceBuilder.right.End.Point = sketchStart + projectToRay * leftLengthAboveAdj;
                                faceBuilder.ReferenceSurfaceNormal = -SelectedPoints[0].rayVector;
                                SnapEdgeBuilderToReferenceGeometry(ref faceBuilder.right);
                                // Adjacent-edge snapping applies only when no curve-vertex snap
                                // chained faces, and it pivots on the cross-section's spine point.
                                if (!didModify)
                                {
                                    faceBuilder.FixOrientationsAndValidate(SubDObject.SubDExec.ControlMesh);
                                    // this is the backward looking modification that snaps right isText edge pieces to existing mesh edges...
                                    SnapRightOntoAdjacentEdges(SubDObject.SubDExec.ControlMesh, faceBuilder, sketchStart);
                                }
                                // Each cross-section closes the current face and starts the next
                                // one, with the shared right edge as its left.
                                IwFaceBuildDescriptor nextFaceBuilder = new IwFaceBuildDescriptor();
                                nextFaceBuilder.ReferenceSurfaceNormal = -SelectedPoints[0].rayVector;
                                nextFaceBuilder.left = faceBuilder.right;
                                createPolyFaceCommand.faceBuilders.Add(nextFaceBuilder);
                                faceBuilder = nextFaceBuilder;
                            }
                        }
                    }
                    // The strip's last builder gets the end: the existing end edge when there is
                    // one, otherwise a cross-section at the end point with the end widths.
                    faceBuilder = createPolyFaceCommand.faceBuilders.LastElement;
                    faceBuilder.right.SetExistingEdge(edgeY);
                    if (projectToRayEnd.LengthSquared() > 0.000000000000000000000001)
                        projectToRayEnd.Unitize();
                    if (edgeY == null)
                    {
                        faceBuilder.right.SpinePoint = rightEndPoint;
                        faceBuilder.right.LengthBelow = rightLengthBelow;
                        faceBuilder.right.LengthAbove = rightLengthAbove;
                        faceBuilder.right.Start.Point = rightEndPoint - projectToRayEnd * rightLengthBelow;
                        faceBuilder.right.End.Point = rightEndPoint + projectToRayEnd * rightLengthAbove;
                        faceBuilder.ReferenceSurfaceNormal = -SelectedPoints[0].rayVector;
                        SnapEdgeBuilderToReferenceGeometry(ref faceBuilder.right);
                        faceBuilder.FixOrientationsAndValidate(SubDObject.SubDExec.ControlMesh);

                        // Without chaining, the final right edge is snapped to adjacent edges,
                        // pivoting on the second stroke point. After chaining, a final face whose
                        // right edge snapped at neither end is dropped.
                        if (!didModify)
                            SnapRightOntoAdjacentEdges(SubDObject.SubDExec.ControlMesh, faceBuilder, SelectedPoints[1].point);
                        else
                        // again looking backward...
                        if (faceBuilder.right.Start.IsSnapped() == false && faceBuilder.right.End.IsSnapped() == false)
                            createPolyFaceCommand.faceBuilders.RemoveLast(); // could not snap the end condition...
                    }
                    else
                        faceBuilder.right.SetExistingEdge(edgeY);
                    // The normal is set and the builder validated again, whichever branch ran.
                    faceBuilder.ReferenceSurfaceNormal = -SelectedPoints[0].rayVector;
                    faceBuilder.FixOrientationsAndValidate(SubDObject.SubDExec.ControlMesh);
                }
            }
            // Runs on every move that gets this far, including moves without the left button that
            // did not rebuild the builders.
            createPolyFaceCommand.SmoothFaceBuilders();
            ClearAlternateSelections(SubDObject);
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Starts a session. It clears the recorded commands, creates the command if needed and
        /// shows it in the property grid, then either continues from a CreatePolyEdgeCmd's end
        /// vertex or clears the stroke.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            DraggingMouse = false;
            polyFacesCommands.ReSet();
            // A command set earlier is kept, so its settings carry into the new session.
            if (CurrentCommand == null)
                CurrentCommand = new CreatePolyFaceCmd(SubDExec);
            UICallback.SetPropertyGridObject(CurrentCommand);
            // When coming from edge creation, an existing first point is moved to that edge's end
            // point and vertex, so the stroke continues from there.
            CreatePolyEdgeCmd edgeCommand = workingCommand as CreatePolyEdgeCmd;
            if (edgeCommand != null)
            {
                if (SelectedPoints.Size > 0)
                {
                    SelectedPoints[0].point = edgeCommand.EndPoint;
                    SelectedPoints[0].subObjectHit = edgeCommand.EndVertex;
                }
            }
            else
            {
                // Otherwise the stroke starts empty, with FirstPoint set.
                SelectedPoints.ReSet();
                FirstPoint = true;
            }
            createPolyFaceCommand.VertexSnapping = false;
            createPolyFaceCommand.EdgeSnapping = true;
            createPolyFaceCommand.FaceSnapping = true;
            Global.CurrentSubObjectType = SubObjectType.Face;
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Undoes the faces sent during this session, newest first, with one executor Undo per
        /// recorded command and the redo commands discarded each time. It stops when one entry is
        /// left in the list.
        /// </summary>
        public override void UndoMultiCommandCommandMode() // treat this command in a separate manner... NOT just like what happens in AbstractMultiSubObjectCommandMode::
        {
            while (polyFacesCommands.Size > 1) // original comes from before the mode started!!
            {
                SubDObject.SubDExec.Undo();
                polyFacesCommands.RemoveLast();
                SubDObject.SubDExec.CommandStack.RemoveAllRedoCommands();
            }
        }
        /// <summary>
        /// Forgets the recorded commands without undoing them and returns the property grid to the
        /// subdivision object.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            polyFacesCommands.ReSet();
            UICallback.SetPropertyGridObject(SubDObject);
        }
        public override void PauseMode()
        {
        }
    }
}
