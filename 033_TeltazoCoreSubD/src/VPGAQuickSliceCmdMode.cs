/*
 * Lets the user slice a subdivision control mesh along a cut drawn on screen. Mouse moves make the
 * newest entry in SelectedPoints follow the cursor, with snapping to the first point's screen row
 * or column. A left click while one point exists adds the second point. A left click while two
 * exist takes the second point's view ray as ProjectVec, runs SendCommand and then Accept.
 * SendCommand builds a plane that contains the drawn segment and the projection direction. It cuts
 * each target face with that plane and passes face IDs, per-face trim endpoints and counts to
 * FacesSliceCmd. A right click only runs Accept, which clears the points and pops the mode.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.CoreSubD
{
    /// <summary>
    /// The Quick Slice command mode.
    /// </summary>
    public class VPGAQuickSliceCmdMode : VPGASubDPointCollectionCmdMode
    {
        /// <summary>
        /// The command that does the work of this command mode.
        /// </summary>
        protected FacesSliceCmd FacesSliceCommand;

        /// <summary>
        /// The vector to project the slicing.
        /// </summary>
        public IwVector3d ProjectVec { get; set; }

        /// <summary>
        /// Faces tested by the last SendCommand: the face selection when one exists, otherwise
        /// every control-mesh face.
        /// </summary>
        private IwTArray<IwPolyFace> m_selectedFaces;
        private IwVector3d m_mouseCoord;

        /// <summary>
        /// Constructs a new instance of a VPGAQuickSliceCmdMode.
        /// </summary>
        public VPGAQuickSliceCmdMode()
        {
            // dOnePixelDistance is the world-space size of one pixel, measured at the box
            // evaluated at 0.5 on each axis. MouseMove uses it to decide when the cursor is far
            // enough from the first point to snap. Without a SubDObject it keeps whatever value it
            // already had.
            if (SubDObject != null)
            {
                IwExtent3d box = SubDObject.LocalBoundingBox;

                dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(box.Evaluate(0.5, 0.5, 0.5));
            }
        }

        /// <summary>
        /// Accepts the command and ends the command mode.
        /// </summary>
        public override void Accept()
        {
            // Both branches pop this mode and repaint. Only a non-empty point list also resets the
            // picking state and invalidates the object's cached topology, sphere, mapping, mesh
            // and topology keys.
            bool isNoSelection = SelectedPoints.Size <= 0;
            if (!isNoSelection)
            {
                // Reset stuff
                SelectedPoints.ReSet();
                // Restores the flag that stops MouseMove from appending a second point on its own.
                // Picking then starts again from one cursor-tracking point.
                FirstPoint = true;

                SubDObject.Invalidate(ValidationTypes.Topology
                                    | ValidationTypes.Sphere
                                    | ValidationTypes.Mapping
                                    | ValidationTypes.Mesh
                                    | ValidationTypes.TopologyKeys);

                // Pops without the two optional behaviours the flags control. The same call closes
                // the no-selection path below.
                Global.CommandModeController.PopCommandMode(false, false);
                Global.RepaintAllViews();
                return;
            }

            // No selection
            Global.CommandModeController.PopCommandMode(false, false);
            Global.RepaintAllViews();            
        }
        
        /// <summary>
        /// Returns a <see cref="string"/> that represents the current command.
        /// </summary>
        /// <seealso cref="Object.ToString()"/>
        public override string ToString()
        {
            return "Slice";
        }

        /// <summary>
        /// The command counter; returns 0.
        /// </summary>
        public override int GetCommandExecuteCount()
        {
            // Reports zero executions, whether or not SendCommand has run.
            return 0;
        }

        /// <summary>
        /// Determines whether this command mode will steal focus from any parent command mode; always returns true.
        /// </summary>
        public override bool HasCommandFocusLocked()
        {
            // Returning true keeps input focus in this mode rather than in a parent mode.
            return true;
        }

        /// <summary>
        /// Determines whether this command mode has a parameterless execution; always returns true.
        /// </summary>
        public override bool IsStickyCommand()
        {
            return true;
        }

        /// <summary>
        /// Performs the intersections of a face with a plane.
        /// </summary>
        /// <param name="pFace"></param>
        /// <param name="planePnt"></param>
        /// <param name="planeNormal"></param>
        /// <param name="intersectionPoints"></param>
        /// <param name="intersectionPolyedges"></param>
        public void PolyFaceInfinitePlaneIntersec(IwPolyFace pFace,IwVector3d planePnt, IwVector3d planeNormal, IwTArray<IwVector3d> intersectionPoints, IwTArray<IwPolyEdge> intersectionPolyedges)
        {
            // Both output arrays are cleared first, so callers can reuse them across faces and get
            // only this face's hits.
            intersectionPoints.ReSet();
            intersectionPolyedges.ReSet();

            var edges = new IwTArray<IwPolyEdge>();
            pFace.GetPolyEdges(edges);

            // Each edge is treated as the line start + t*(end - start). A hit is kept only when t
            // lies in [0,1], ends included. Example: an edge from (0,0,0) to (2,0,0) against the
            // plane x = 0.5 with normal (1,0,0) gives t = 0.25 and the point (0.5,0,0). Because
            // both ends count, a face vertex lying on the plane is reported once for each of its
            // two edges in the face.
            for (int i = 0; i < edges.Size; i++)
            {
                var pEdge = edges[i];
                if (pEdge == null)
                {
                    continue;
                }
                
                double length = pEdge.Length();

                IwVector3d lineStartPt = pEdge.StartPoint;
                IwVector3d lineVector = pEdge.EndPoint - pEdge.StartPoint;

                double fIntersectParamLine = 0.0;
                bool indeterminate = false;

                bool doesIntersect = IwGeometryUtilities.LinePlaneIntersect(
                    lineStartPt,
                    lineVector,
                    planePnt,
                    planeNormal,
                    out fIntersectParamLine,
                    out indeterminate);

                // A false result, such as an edge parallel to the plane, adds nothing for that
                // edge.
                if (doesIntersect)
                {
                    if (fIntersectParamLine <= 1.0 && fIntersectParamLine >= 0)
                    {
                        IwVector3d planeIntersectionPt = lineStartPt + fIntersectParamLine * lineVector;

                        intersectionPoints.Add(planeIntersectionPt);
                        // Points and edges are added together, so index k of both arrays describes
                        // the same crossing.
                        intersectionPolyedges.Add(pEdge);
                    }
                }
            }
        }

        /// <summary>
        /// Renders this command mode.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            base.Render(viewport);

            // The help text appears only in the active viewport, at screen offset (5, 30).
            if (viewport == Global.ActiveViewport)
            {
                Viewport.DrawHelpStringsOnScreen(
                    new string[] { "Select two points to define a slice plane",
                        "Right Click to Accept" },
                    5,
                    30,
                    Global.PlatformSettings.TextColor);
                    }
        }
        
        /// <summary>
        /// Intersects a face with the plane through the segment along the projection vector.
        /// </summary>
        public bool SegmentProjectionIntersectionPair(IwPolyFace face, IwVector3d lineStartPoint, IwVector3d lineEndPoint, IwVector3d projVec, IwTArray<IwVector3d> startPoints, IwTArray<IwVector3d> endPoints)
        {
            startPoints.ReSet();
            endPoints.ReSet();

            // Vectors whose squared length is at or below this are left un-normalized, so Unitize
            // never runs on a near-zero vector.
            const double convergenceTolerance = 1.0e-12;

            IwVector3d planeStartPnt = lineStartPoint;

            IwVector3d planePlaneVec = IwVector3d.ZeroVector;
            planePlaneVec = lineEndPoint - lineStartPoint;
            if (planePlaneVec.LengthSquared() > convergenceTolerance)
            {
                planePlaneVec.Unitize();
            }

            if (projVec.LengthSquared() > convergenceTolerance)
            {
                projVec.Unitize();
            }

            // The vector product of the segment direction and the projection direction is the
            // plane normal. The plane therefore contains the drawn segment swept along the view
            // direction. If the segment is parallel to projVec, this normal is near zero and no
            // useful plane results.
            IwVector3d sliceVector = planePlaneVec * projVec;
            if (sliceVector.LengthSquared() > convergenceTolerance)
            {
                sliceVector.Unitize();
            }

            IwTArray<IwPolyEdge> intersectionPolyedges = new IwTArray<IwPolyEdge>();
            IwTArray<IwVector3d> testEndPts = new IwTArray<IwVector3d>();

            PolyFaceInfinitePlaneIntersec(face, planeStartPnt, sliceVector, testEndPts, intersectionPolyedges);

            // Fewer than two crossings means the plane misses the face or only touches it, so the
            // face gets no trim.
            if (testEndPts.Size <= 1)
            {
                return false;
            }

            // Exactly two crossings give one trim pair for the face: the first crossing is the
            // start and the second is the end.
            if (testEndPts.Size == 2)
            {
                startPoints.Add(testEndPts[0]);
                endPoints.Add(testEndPts[1]);
                return true;
            }
            // Three or more crossings, such as a concave face or a vertex hit on two edges, are
            // rejected and the face is left out.
            IwAssert.Message("Don't know what this is but it doesn't look good");
            return false;
        }

        /// <summary>
        /// Sends the slice command based on the entered slice plane.
        /// </summary>
        public override void SendCommand()
        {
            // A zero-length projection vector cannot define the slice plane, so it trips an
            // assertion before normalizing.
            if (ProjectVec.LengthSquared() < 1E-24)
            {
                IwAssert.Fails();
            }
            IwVector3d projVec = ProjectVec;
            projVec.Unitize();

            // Loop through all faces and find intersections then GetLattices
            IwTArray<IwPolyFace> selectedFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwVector3d> totStartTrims = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> totEndTrims = new IwTArray<IwVector3d>();
            // counts[k] holds how many trim pairs the k-th face in selectedFaces added to
            // totStartTrims and totEndTrims. With the pair test above it is always 1.
            IwTArray<int> counts = new IwTArray<int>();

            IwTArray<IwVector3d> startPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> endPoints = new IwTArray<IwVector3d>();

            // An active face selection limits slicing to those faces. With no selection, or a
            // selection of another kind, the whole control mesh is sliced.
            PolyFaceSelection currentSelection = SubDExec.CurrentSelection as PolyFaceSelection;
            if (currentSelection != null && currentSelection.GetSelectionCount() > 0)
            {
                m_selectedFaces = currentSelection.GetSelectedFaces();
            }
            else
            {
                m_selectedFaces = SubDExec.ControlMesh.GetPolyFaces();
            }

            // The segment endpoints are the ray origins of the two picked points, not their
            // projected hit points, converted into the object's node space to match ProjectVec.
            IwVector3d sliceStartPnt = SubDObject.PointInNodeSpace(SelectedPoints[0].rayStart);
            IwVector3d sliceEndPnt = SubDObject.PointInNodeSpace(SelectedPoints[1].rayStart);

            for (int j = 0; j < m_selectedFaces.Size; j++)
            {
                IwPolyFace pPolyFac = m_selectedFaces[j];
                
                // startPoints and endPoints are cleared inside this call, so each iteration
                // appends only the current face's pair.
                bool res = SegmentProjectionIntersectionPair(pPolyFac, sliceStartPnt, sliceEndPnt, projVec, startPoints, endPoints);
                if (res)
                {
                    selectedFaces.Add(pPolyFac);

                    totStartTrims.Append(startPoints);
                    totEndTrims.Append(endPoints);
                    counts.Add(startPoints.Size);
                    
                }
            }

            // When no face was crossed, no command is built and nothing is repainted.
            if (selectedFaces.Size > 0)
            {
                // The command takes face IDs from the control mesh in the same order as
                // selectedFaces, keeping them aligned with the trim arrays and counts.
                var selSliceFaces = SubDExec.ControlMesh.CreateIDArray(selectedFaces);
            	FacesSliceCommand = new FacesSliceCmd(SubDExec);

				// This data is supposed to be in network space, so unpack it here
            	FacesSliceCommand.LoadData(selSliceFaces, totStartTrims, totEndTrims, counts, isOffsetInNetwork: true);            	
            	FacesSliceCommand.Send();

                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// An injection point for adding behavior after the sending of the command.
        /// </summary>
        public void FinishCommand()
        {
        }

        /// <summary>
        /// Performs the MouseDown operation.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            IwMouseData lMouseData = (IwMouseData)mData;

            // A right click accepts at any stage, even with no points or only one.
            if (lMouseData.RightButton)
            {
                Accept();
                return;
            }
            MouseIsDown = true;

            // One tracking point exists, so the click fixes it and adds a second picked point.
            // MouseMove then updates that second point.
            if (SelectedPoints.Size == 1)
            {
                IwSelectionType selectionTypeToUse = IwSelectionType.IwSelectionType_Default;

                SelectedPoints.Add(Selection.PickPoint(lMouseData.X, lMouseData.Y, IwSubObjectFilterType.Edge | IwSubObjectFilterType.Face | IwSubObjectFilterType.Vertex, selectionTypeToUse, Global.ActiveViewport));

                Global.RepaintAllViews();
                return;
            }

            // The second click finishes: the view ray of the last point, converted to node space,
            // becomes the slice projection. Accept then pops the mode.
            if (SelectedPoints.Size == 2)
            {
                ProjectVec = SubDObject.VectorInNodeSpace(SelectedPoints[1].rayVector);
                SendCommand();
                Accept();
                return;
            }
        }

        /// <summary>
        /// Performs the MouseUp operation.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
        }

        /// <summary>
        /// Performs the MouseMove operation.
        /// </summary>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            IwMouseData lMouseData = (IwMouseData)mData;

            IwSelectionType selectionTypeToUse = IwSelectionType.IwSelectionType_Default;

            // The cursor is recorded for every move, picked or not.
            m_mouseCoord = new IwVector3d(lMouseData.X, lMouseData.Y, 0);
            IwVector3d startPt = new IwVector3d(), rayVec = new IwVector3d();
            double param;
            bool indeterminate;

            // Updating the SelectedPoints[] array
            IwSelectedPoint firstPoint = Selection.PickPoint(lMouseData.X, lMouseData.Y, IwSubObjectFilterType.Edge | IwSubObjectFilterType.Face | IwSubObjectFilterType.Vertex, selectionTypeToUse, Global.ActiveViewport);

            // The cursor ray meets a plane through the object's node origin whose normal faces the
            // viewer. Each tracked point therefore lies on a view-facing plane through the object,
            // whatever was picked under it.
            Global.ActiveViewport.CreateNodeSpaceRay(lMouseData.X, lMouseData.Y, SubDObject, ref startPt, ref rayVec);
            IwGeometryUtilities.LinePlaneIntersect(startPt, rayVec, SubDObject.NodePlacement.Origin, -rayVec, out param, out indeterminate);
            var hitPt = startPt + (param * rayVec);

            firstPoint.point = hitPt;

            Global.ClearSelectionHits();

            if (SubDObject.ReferenceGeometry != null)
            {
                selectionTypeToUse = IwSelectionType.IwSelectionType_ReferenceMesh;
            }

            // The first move after the mode starts, or after Accept, creates the tracking point.
            if (SelectedPoints.Size == 0)
            {
                SelectedPoints.Add(firstPoint);
            }

            if (SelectedPoints.Size == 2)
            {
                // Snapping applies only once the cursor is more than 20 pixels, plus a small
                // epsilon, from the first point in world space. This keeps the two points from
                // collapsing together.
                if (firstPoint.point.DistanceBetween(SelectedPoints[0].point) > 1.0E-6 + 20 * dOnePixelDistance)
                {
                    // A cursor within 10 pixels of the first point's screen X is pulled onto that
                    // column, and the hit point is recast from there. Example: first point at
                    // screenX 200 and cursor at 207 give screenX 200, a vertical cut. The column
                    // check wins over the row check below.
                    if (firstPoint.screenX <= SelectedPoints[0].screenX + 10 && firstPoint.screenX >= SelectedPoints[0].screenX - 10)
                    {
                        firstPoint.screenX = SelectedPoints[0].screenX;

                        Global.ActiveViewport.CreateNodeSpaceRay(firstPoint.screenX, lMouseData.Y, SubDObject, ref startPt, ref rayVec);
                        IwGeometryUtilities.LinePlaneIntersect(startPt, rayVec, SubDObject.NodePlacement.Origin, -rayVec, out param, out indeterminate);
                        firstPoint.point = startPt + (param * rayVec);
                        
                    }
                    else if (firstPoint.screenY <= SelectedPoints[0].screenY + 10 && firstPoint.screenY >= SelectedPoints[0].screenY - 10)
                    {
                        firstPoint.screenY = SelectedPoints[0].screenY;

                        Global.ActiveViewport.CreateNodeSpaceRay(lMouseData.X, firstPoint.screenY, SubDObject, ref startPt, ref rayVec);
                        IwGeometryUtilities.LinePlaneIntersect(startPt, rayVec, SubDObject.NodePlacement.Origin, -rayVec, out param, out indeterminate);
                        firstPoint.point = startPt + (param * rayVec);
                    }
                    else
                    {
                        firstPoint.point = hitPt;
                    }
                }
            }
            else if (SelectedPoints.Size == 1 && FirstPoint == false)
            {
                SelectedPoints.Add(firstPoint);
            }
            // The newest point always takes the cursor result. This is how the point being placed
            // follows the mouse.
            SelectedPoints[SelectedPoints.Size - 1] = firstPoint;

            Global.RepaintAllViews();
        }

        /// <summary>
        /// An injection point for adding behavior upon the start of command mode.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // The property grid is handed a new instance of this mode, not the running one, so
            // editing ProjectVec there does not change this instance.
            GlobalFramework.UICallback.SetPropertyGridObject(new VPGAQuickSliceCmdMode());
            Global.RepaintAllViews();
        }

        /// <summary>
        /// An injection point for adding behavior upon the end of command mode.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
        }

        /// <summary>
        /// An injection point for adding behavior upon the pausing of command mode.
        /// </summary>
        public override void PauseMode()
        {
        }
    }
}
