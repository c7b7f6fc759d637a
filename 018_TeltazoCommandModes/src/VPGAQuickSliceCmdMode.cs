/*
 * Lets the user slice control-mesh faces of the active subdivision object with a plane drawn from
 * two screen points. MouseMove keeps the last entry of SelectedPoints following the cursor. It
 * projects that point onto a plane through the node origin that faces the view, and snaps it
 * horizontally or vertically to the first point. MouseDown commits the second point, and on the
 * next click stores the view ray as ProjectVec and calls SendPointCollectionCommand. That method
 * builds a cutting plane from the two points and ProjectVec, tests each candidate face through
 * SegmentProjectionIntersectionPair and PolyFaceInfinitePlaneIntersec, and sends a single
 * FacesSliceCmd covering the faces crossed at exactly two points.
 */
namespace Teltazo.CommandModes;

using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Polygon;

public class VPGAQuickSliceCmdMode : VPGASubDPointCollectionCmdMode
{
    /// <summary>
    /// Holds the last slice command built by SendPointCollectionCommand; it stays null until a send
    /// finds at least one crossed face.
    /// </summary>
    protected FacesSliceCmd FacesSliceCommand = null;
    /// <summary>
    /// Candidate faces for the current send: the selected faces when a face selection is non-empty,
    /// otherwise every face of the control mesh.
    /// </summary>
    IwTArray<IwPolyFace> m_selectedFaces = null;
    /// <summary>
    /// Last cursor position in screen coordinates with z set to zero, written on every mouse move.
    /// </summary>
    IwVector3d m_mouseCoord;


    /// <summary>
    /// Viewing direction that extrudes the picked segment into a cutting plane. It is set in node
    /// space from the second point's ray on the final click, and must be non-zero before
    /// SendPointCollectionCommand runs.
    /// </summary>
    public IwVector3d ProjectVec
    {
        get;
        set;
    }

    public VPGAQuickSliceCmdMode()
    {
        if (SubDObject != null)
        {
            IwExtent3d localBox = SubDObject.LocalBoundingBox;
            // World size of one screen pixel, measured at the centre of the local bounding box
            // (parameter 0.5 on each axis). MouseMove scales it by 20 as the distance the cursor
            // must move from the first point before snapping applies. It is left unset when no
            // object exists at construction.
            dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(localBox.Evaluate(.5, .5, .5));
        }
    }

    public override void Accept()
    {
        // Both branches pop the mode and repaint. Only when points exist are they cleared,
        // FirstPoint restored to true and the object's geometry marked invalid.
        if (SelectedPoints.Size > 0)
        {
            SelectedPoints.ReSet();
            FirstPoint = true;
            SubDObject.Invalidate(ValidationTypes.Geometry);
            Global.CommandModeController.PopCommandMode();
            Global.RepaintAllViews();
        }
        else
        {
            Global.CommandModeController.PopCommandMode();
            Global.RepaintAllViews();
        }
    }

    public override string ToString()
    {
        return "Slice";
    }

    public override int GetCommandExecuteCount()
    {
        return 0;
    }

    public override bool HasCommandFocusLocked()
    {
        return true;
    }

    public override bool IsStickyCommand()
    {
        return true;
    }

    /// <summary>
    /// Finds where a plane crosses the edges of one face, treating each edge as start + t * (end -
    /// start) so t is the fraction along it: an edge from (0,0,0) to (2,0,0) cut by the plane x = 1
    /// gives t = 0.5 and point (1,0,0). Both outputs are cleared first and filled in step, so point
    /// i belongs to edge i.
    /// </summary>
    public void PolyFaceInfinitePlaneIntersec(IwPolyFace face, IwVector3d planePnt, IwVector3d planeNormal, IwTArray<IwVector3d> intersectionPoints, IwTArray<IwPolyEdge> intersectionPolyedges)
    {
        intersectionPoints.ReSet();
        intersectionPolyedges.ReSet();

        IwTArray<IwPolyEdge> cb2 = new IwTArray<IwPolyEdge>();
        face.GetPolyEdges(cb2);

        for (int ctr = 0; ctr < cb2.Size; ctr++)
        {
            IwPolyEdge edge = cb2[ctr];
            if (edge != null)
            {
                double dLen = edge.Length();
                IwVector3d startPoint = edge.StartPoint;
                IwVector3d direction = edge.EndPoint - edge.StartPoint;

                double t = 0;
                bool isParallel = false;
                // Edges the intersection routine rejects produce no output.
                if (!IwGeometryUtilities.LinePlaneIntersect(startPoint, direction, planePnt, planeNormal, out t, out isParallel))
                {
                    continue;
                }

                // The limits are inclusive, so a plane through a shared vertex is reported once by
                // each edge meeting there.
                if (t > 1 || t < 0)
                {
                    continue;
                }

                IwVector3d pt = startPoint + t * direction;
                intersectionPoints.Add(pt);
                intersectionPolyedges.Add(edge);
            }
        }
    }

    public override void Render(Viewport viewport)
    {
        base.Render(viewport);

        // Help text is drawn only in the active viewport, at a fixed screen offset, after the base
        // rendering.
        if (viewport == Global.ActiveViewport)
        {
            Viewport.DrawHelpStringsOnScreen(new[]  { "Select two points to define a slice plane",
                                      "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
        }
    }

    /// <summary>
    /// Cuts one face with the plane that holds the segment and the direction projVec. Its normal is
    /// the cross product of the unit segment direction and unit projVec, and it passes through
    /// lineStartPoint. Exactly two crossings give one start/end pair and true; fewer return false,
    /// and more raise an assert message and return false.
    /// </summary>
    public bool SegmentProjectionIntersectionPair(IwPolyFace face, IwVector3d lineStartPoint, IwVector3d lineEndPoint, IwVector3d projVec, IwTArray<IwVector3d> startPoints, IwTArray<IwVector3d> endPoints)
    {
        startPoints.ReSet();
        endPoints.ReSet();

        IwVector3d p1 = lineStartPoint;
        IwVector3d direction = lineEndPoint - lineStartPoint;
        if (direction.LengthSquared() > 1.0e-12)
        {
            direction.Unitize();
        }

        if (projVec.LengthSquared() > 1.0e-12)
        {
            projVec.Unitize();
        }

        // When the segment runs parallel to projVec this product has zero length and is left
        // un-normalized by the check below.
        IwVector3d planeNormal = direction * projVec;
        if (planeNormal.LengthSquared() > 1.0e-12)
        {
            planeNormal.Unitize();
        }

        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
        IwTArray<IwVector3d> intersectionPoints = new IwTArray<IwVector3d>();
        PolyFaceInfinitePlaneIntersec(face, p1, planeNormal, intersectionPoints, edges);

        if (intersectionPoints.Size > 1)
        {
            if (intersectionPoints.Size == 2)
            {
                startPoints.Add(intersectionPoints[0]);
                endPoints.Add(intersectionPoints[1]);
                return true;
            }
            else
            {
                IwAssert.Message("Don't know what this is but it doesn't look good");
                return false;
            }
        }
        return false;
    }


    public override IwStatus SendPointCollectionCommand()
    {
        // A squared length below 1e-24 means a length below 1e-12; the assert fires but the method
        // carries on.
        if (ProjectVec.LengthSquared() < 1.0e-24)
        {
            IwAssert.Fails();
        }

        IwVector3d projVector = ProjectVec;
        projVector.Unitize();

        IwTArray<IwPolyFace> modifiedFaces = new IwTArray<IwPolyFace>();
        IwTArray<IwVector3d> startPoints = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> endPoints = new IwTArray<IwVector3d>();

        // Each crossed face adds one entry here, the size of its appended pair list, so faceIDs,
        // sliceSize and the point arrays stay aligned by face.
        IwTArray<int> sliceSize = new IwTArray<int>();
        IwTArray<IwVector3d> startPointsArray = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> endPointsArray = new IwTArray<IwVector3d>();

        //If any faces are selected do the preview on just the selected ones
        PolyFaceSelection polyfaceCurrentSelection = SubDExec.CurrentSelection as PolyFaceSelection;
        if (polyfaceCurrentSelection != null && polyfaceCurrentSelection.GetSelectionCount() > 0)
        {
            m_selectedFaces = polyfaceCurrentSelection.GetSelectedFaces();
        }
        else
        {
            m_selectedFaces = SubDExec.ControlMesh.GetPolyFaces();
        }
 

        // Both points are already in node space, built from node space rays while the mouse
        // moved, so they share a frame with the control mesh faces being cut.
        IwVector3d p1 = SelectedPoints[0].ClosestPointOnObject;
        IwVector3d p2 = SelectedPoints[1].ClosestPointOnObject;

        for (int ctr = 0; ctr < m_selectedFaces.Size; ctr++)
        {
            IwPolyFace currentFace = m_selectedFaces[ctr];

            //check each segment pair
            if (SegmentProjectionIntersectionPair(currentFace, p1, p2, projVector, startPointsArray, endPointsArray))
            {
                modifiedFaces.Add(currentFace);

                // The scratch arrays are cleared inside each call, so only this face's pair is
                // appended.
                startPoints.Append(startPointsArray);
                endPoints.Append(endPointsArray);
                sliceSize.Add(startPointsArray.Size);
            }
        }

        // No command is sent when the plane crosses no candidate face; the method reports success
        // either way.
        if (modifiedFaces.Size > 0)
        {
            // Face IDs follow the order of modifiedFaces, which matches the order of the appended
            // point pairs.
            IwTArray<int> faceIDs = SubDExec.ControlMesh.CreateIDArray(modifiedFaces);
            FacesSliceCommand = new FacesSliceCmd(SubDExec);
            FacesSliceCommand.LoadData(faceIDs, startPoints, endPoints, sliceSize, true);
            FacesSliceCommand.Send();
            Global.RepaintAllViews();
        }
        return IwStatus.IW_SUCCESS;
    }

    public void FinishCommand()
    {
    }

    public override void MouseDown(object sender, IwMouseData mData)
    {
        var iwArgs = mData;
        // A right click ends the mode through Accept without sending a slice.
        if (iwArgs.RightButton)
        {
            Accept();
            return;
        }

        MouseIsDown = true;

        // A click with one point commits a second point, which MouseMove then keeps moving. A
        // click with two points takes the current view ray as the projection, sends the slice and
        // leaves the mode. With no points the click only sets MouseIsDown.
        if (SelectedPoints.Size == 1)
        {
            IwSelectionType temp = IwSelectionType.ExistingObjects;
            SelectedPoints.Add(Selection.PickPoint(iwArgs.X, iwArgs.Y, IwSubObjectFilterType.AllSubObjectTypes, temp, Global.ActiveViewport));
            Global.RepaintAllViews();
        }        
        else if (SelectedPoints.Size == 2)
        {
            // Converted into node space to match the node-space points and control-mesh faces.
            ProjectVec = this.SubDObject.VectorInNodeSpace(SelectedPoints[1].RayVector);

            SendPointCollectionCommand();

            Accept();
        }        
    }

    public override void MouseUp(object sender, IwMouseData mData)
    {

    }

    public override void MouseMove(object sender, IwMouseData mData)
    {
        var iwArgs = mData;
        IwSelectionType temp = IwSelectionType.ExistingObjects;

        m_mouseCoord = new IwVector3d(iwArgs.X, iwArgs.Y, 0.0);

        IwSelectedPoint newPoint = Selection.PickPoint(iwArgs.X, iwArgs.Y, IwSubObjectFilterType.AllSubObjectTypes, temp, Global.ActiveViewport);
        IwVector3d rayBasePoint = default, rayDirection = default;
        // The unsnapped point lies where the node-space view ray meets the plane through the node
        // origin whose normal is the reversed ray, a plane facing the viewer; it replaces the
        // pick's own hit.
        Global.ActiveViewport.CreateNodeSpaceRay(iwArgs.X, iwArgs.Y, this.SubDObject, out rayBasePoint, out rayDirection);
        double dParam;
        bool bParallel;
        IwGeometryUtilities.LinePlaneIntersect(rayBasePoint, rayDirection, this.SubDObject.NodePlacement.Origin, -rayDirection, out dParam, out bParallel);
        IwVector3d noSnap = rayBasePoint + dParam * rayDirection;

        newPoint.ClosestPointOnObject = noSnap;
        Global.ClearSelectionHits();

        if (this.SubDObject.ReferenceGeometry != null)
        {
            temp = IwSelectionType.ExistingObjects;
        }

        if (SelectedPoints.Size == 0)
        {
            SelectedPoints.Add(newPoint);
        }
        else if (SelectedPoints.Size == 2)
        {
            // Snapping starts only once the cursor point is more than 20 pixel widths plus 1e-06
            // from the first point; with a pixel width of 0.01 that is 0.200001 units. Closer than
            // that, the unsnapped point is kept.
            if (newPoint.ClosestPointOnObject.DistanceBetween(SelectedPoints[0].ClosestPointOnObject) > (1.0e-06 + 20.0 * dOnePixelDistance))
            {

                // Within 10 screen pixels of the first point's X, the X is locked to it and the
                // ray recast, giving a vertical segment on screen. For example, a first point at X
                // = 400 and a cursor at X = 407 give X = 400. This test runs first, so it wins
                // when both axes are near.
                if (newPoint.ScreenX <= SelectedPoints[0].ScreenX + 10 &&
                    newPoint.ScreenX >= SelectedPoints[0].ScreenX - 10)
                {
                    newPoint.ScreenX = SelectedPoints[0].ScreenX;

                    Global.ActiveViewport.CreateNodeSpaceRay(newPoint.ScreenX, iwArgs.Y, this.SubDObject, out rayBasePoint, out rayDirection);
                    IwGeometryUtilities.LinePlaneIntersect(rayBasePoint, rayDirection, this.SubDObject.NodePlacement.Origin, -rayDirection, out dParam, out bParallel);
                    newPoint.ClosestPointOnObject = rayBasePoint + (dParam * rayDirection);
                }
                else if (newPoint.ScreenY <= SelectedPoints[0].ScreenY + 10 &&
                    newPoint.ScreenY >= SelectedPoints[0].ScreenY - 10)
                {
                    // Otherwise, within 10 pixels of the first point's Y, the Y is locked instead
                    // for a horizontal segment.
                    newPoint.ScreenY = SelectedPoints[0].ScreenY;

                    Global.ActiveViewport.CreateNodeSpaceRay(iwArgs.X, newPoint.ScreenY, this.SubDObject, out rayBasePoint, out rayDirection);
                    IwGeometryUtilities.LinePlaneIntersect(rayBasePoint, rayDirection, this.SubDObject.NodePlacement.Origin, -rayDirection, out dParam, out bParallel);
                    newPoint.ClosestPointOnObject = rayBasePoint + (dParam * rayDirection);
                }
                else
                {
                    //even if we only go one pixel space, revert back to base snapping
                    newPoint.ClosestPointOnObject = noSnap;
                }

            }
        }
        else if (SelectedPoints.Size == 1 && !FirstPoint)
        {
            // With one point and FirstPoint false, the move itself adds the second point.
            SelectedPoints.Add(newPoint);
        }

        // Whatever branch ran, the newest entry is overwritten with the tracked point, so the last
        // point follows the cursor.
        SelectedPoints[SelectedPoints.Size - 1] = newPoint;
        Global.RepaintAllViews();
    }

    public override void BeginMode(CommandWithParameters workingCommand)
    {
        // The property grid receives a new instance of this mode, not the running one.
        GlobalCore.UICallback.SetPropertyGridObject(new VPGAQuickSliceCmdMode());
        Global.RepaintAllViews();
    }

    public override void EndMode(bool cancelCommand = false)
    {
        base.EndMode(cancelCommand);
    }

    public override void PauseMode()
    {
    }
}
