/*
 * Lets the user draw a polyline across a subdivision control mesh and slices each face the line
 * crosses. MouseMove keeps SelectedPoints as a live preview. The list holds a cursor entry that
 * each move overwrites, a trailing entry placed on a face vertex ahead of the cursor, and earlier
 * fixed entries. Leaving the mesh parks the trailing entry in finalSPnt, and returning to the mesh
 * restores it. MouseDown and Accept end a stroke by calling
 * FindPlanarCutAndExtensionsToUpdateSelectionPoints, which inserts crossing points until each
 * consecutive pair shares a face. SendCommand then turns each pair into a face ID and two points
 * for a FacesSliceCmd.
 */
namespace Teltazo.CoreSubD
{
    using System;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Polygon;
    using Teltazo.VPGATopLevelObjects;
    using Teltazo.VPGAGraphManager;
    using Teltazo.VPGASubObjectCommands;
    using System.Diagnostics;

    /// <summary>
    /// SelectedPoints, FirstPoint, MouseIsDown, SubDExec and SubDObject come from the base mode.
    /// Every handler here reads or rewrites SelectedPoints, so each handler must leave the list in
    /// the layout the others expect.
    /// </summary>
    public class VPGAFaceSliceCmdMode : VPGASubDPointCollectionCmdMode
    {
        /// <summary>
        /// The command mode should own the command.
        /// Don't send the command until you need it
        /// Send should be the last thing done by the command mode before it is popped
        /// Add parameters to the command at the time of the send
        /// Any command that is added to the undo/redo stack is owned by that stack, and deleted when no longer valid
        /// </summary>
        protected FacesSliceCmd FacesSliceCommand;

        /// <summary>
        /// Scratch list used only while the trailing entry is dropped as the cursor leaves the
        /// mesh; it is reset before each use.
        /// </summary>
        IwTArray<IwSelectedPoint> tmpSelPnts = new IwTArray<IwSelectedPoint>();
        /// <summary>
        /// Trailing entry saved when the cursor moves off the mesh and appended back when it
        /// returns; MouseMove asserts if it is still null at that point.
        /// </summary>
        IwSelectedPoint finalSPnt;
        /// <summary>
        /// True while the last MouseMove hit nothing. The last list entry is then the off-mesh
        /// cursor, a MouseDown finishes the stroke, and Accept pops the mode instead of trimming.
        /// </summary>
        bool bOutObject;
        /// <summary>
        /// Whether the previous MouseMove was on the mesh; it lets the trailing entry be removed or
        /// restored only on the move that crosses the mesh boundary.
        /// </summary>
        bool bPreStatusOnObject=true;
        /// <summary>
        /// Set when the click that adds the second entry lands on a face; it allows entry 0 to be
        /// moved onto a vertex once, when the list reaches four entries.
        /// </summary>
        bool bFirstFaceClick;
        /// <summary>
        /// Edge buffer reused across MouseMove calls and refilled by each GetPolyEdges call.
        /// </summary>
        private IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
       
        #region public Methods
        /// <summary>
        /// A constructor.
        /// </summary>
        public VPGAFaceSliceCmdMode()
        {
          
        }

        /// <summary>
        /// Walks each consecutive pair of points. When a pair does not share exactly one face, it
        /// inserts a crossing point where a cut plane meets an edge or vertex of a face around the
        /// earlier point. The loop then resumes from the inserted point, so the walk goes face by
        /// face until a pair shares a face. Example: A on F1 and B on F3, with F2 between them,
        /// gives A, P1 on the F1/F2 edge, P2 on the F2/F3 edge, then B. Returns false when no
        /// crossing is found, leaving any points already inserted in the list.
        /// </summary>
        public bool FindPlanarCutAndExtensionsToUpdateSelectionPoints(IwVector3d viewVector)
        {
            // Unit view direction; only its direction feeds the plane normal.
            IwVector3d tempViewV = viewVector;
            tempViewV.Unitize();
            IwTArray<IwPolyFace> facesForUnionB = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> facesForUnionE = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> facesToUse = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            // Size is re-read on every pass, so a point inserted at i+1 becomes the next
            // prevPoint.
            for (int i = 0; i < this.SelectedPoints.Size - 1; i++)
            {
                var prevPoint = SelectedPoints[i];
                var currentPoint = SelectedPoints[i+1];

                // Guard against endless insertion; it asserts but does not leave the loop.
                if (this.SelectedPoints.Size >= 10000)
                {
                    IwAssert.Fails();
                }

                //Find faces to intersect to
                facesForUnionB.ReSet();
                facesForUnionE.ReSet();
                facesToUse.ReSet();
                // Faces around the earlier point: a face hit gives itself, a vertex gives every
                // face around it, and an edge gives its face plus the face across it if there is
                // one.
                var tf = prevPoint.subObjectHit as IwPolyFace;
                if (tf != null)
                {
                    facesForUnionB.Add(tf);
                }
                var tv = prevPoint.subObjectHit as IwPolyVertex;
                if (tv != null)
                {
                    tv.GetPolyFaces(facesForUnionB);
                }
                var te = prevPoint.subObjectHit as IwPolyEdge;
                if (te != null)
                {
                    facesForUnionB.Add(te.PolyFace);
                    if (te.Radial != null)
                    {
                        facesForUnionB.Add(te.Radial.PolyFace);
                    }
                }

                // A segment that starts on an edge or vertex and ends off the mesh is not
                // extended; the walk stops here and the method still returns true.
                if ((tv!= null || te!=null)&& currentPoint.objectHit == null)
                {
                    break;
                }

                if (currentPoint.objectHit != null )
                {
                    var tf2 = currentPoint.subObjectHit as IwPolyFace;
                    if (tf2 != null)
                    {
                        facesForUnionE.Add(tf2);
                    }
                    var tv2 = currentPoint.subObjectHit as IwPolyVertex;
                    if (tv2 != null)
                    {
                        tv2.GetPolyFaces(facesForUnionE);
                    }
                    var te2 = currentPoint.subObjectHit as IwPolyEdge;
                    if (te2 != null)
                    {
                        facesForUnionE.Add(te2.PolyFace);
                        if (te2.Radial != null)
                        {
                            facesForUnionE.Add(te2.Radial.PolyFace);
                        }
                    }

                    // facesToUse receives the faces that both points touch.
                    facesForUnionB.FindCommonElements(facesForUnionE, facesToUse);
                    if (facesToUse.Size > 0)
                    {
                        // One shared face means the segment already lies inside a single face, so
                        // nothing is inserted.
                        if (facesToUse.Size == 1)
                        {
                            continue;
                        }
                        else
                        {
                            // Several shared faces with both points on edges or vertices, for
                            // example two points on one edge, need no cut. If this is the final
                            // pair, the last point is dropped, which also ends the loop.
                            if ((te != null || tv != null) && (te2 != null || tv2 != null))
                            {
                                if (i == this.SelectedPoints.Size - 2)
                                {
                                    this.SelectedPoints.RemoveLast();
                                }
                                continue;
                            }
                        }
                    }
                }

                //Get a plane to intersect to
                var normalV = new IwVector3d();
                // An end point off the mesh has no surface point, so the ray starts give the
                // segment direction here and the plane origin below.
                if (currentPoint.objectHit == null)
                {
                    normalV = currentPoint.rayStart - prevPoint.rayStart;
                }
                else
                {
                    normalV = currentPoint.point - prevPoint.point;
                }
                // Combines the segment direction with the view direction to give the normal passed
                // to LinePlaneIntersect.
                var cutPlaneV = normalV * tempViewV;


                //Find who to cut to
                var cutPlanePoint = new IwVector3d();
                if (currentPoint.objectHit == null)
                {
                    cutPlanePoint = prevPoint.rayStart;
                }
                else
                {
                    cutPlanePoint = prevPoint.point;
                }
                
                bool found = false;
                
                IwPolyFace faceFromCut = null;
                IwPolyEdge edgeFromCut = null;
                IwPolyVertex vertFromCut = null;
                IwVector3d rPointFromCut = new IwVector3d();
                // Scans the edges of the faces around the earlier point in order and takes the
                // first crossing that qualifies.
                for (int j = 0; j < facesForUnionB.Size; j++)
                {
                    var pf = facesForUnionB[j];
                    pf.GetPolyEdges(edges);
                    for (int z = 0; z < edges.Size; z++)
                    {
                        var pe = edges[z];
                        // PDir is unitized, so u is a distance along the edge, and the crossing
                        // lies on the edge only when 0 <= u <= dist.
                        double dist = pe.StartPoint.DistanceBetween(pe.EndPoint);
                        var PStart = pe.StartPoint;
                        var PDir = pe.EndPoint - pe.StartPoint;
                        PDir.Unitize();
                        
                        double u = 0.0;
                        bool bOnPlane = false;
                        if (IwGeometryUtilities.LinePlaneIntersect(PStart, PDir, cutPlanePoint, cutPlaneV, out u, out bOnPlane))
                        {
                            if (u <= dist && u >= 0)
                            {
                                var intPnt = PStart + u * PDir;
                                // Skips the crossing at the earlier point itself, which occurs
                                // when that point lies on an edge of this face.
                                if (intPnt.DistanceBetween(prevPoint.point) > 1e-12)
                                {
                                    var vnow = intPnt - prevPoint.point;
                                    // Keeps only crossings ahead of the earlier point along the
                                    // segment, so the walk does not step back into the face it
                                    // came from.
                                    if (vnow.Dot(normalV) >= 0)
                                    {
                                        found = true;
                                        faceFromCut = pf;
                                        rPointFromCut = intPnt;
                                        // A crossing within 1e-8 of either end is snapped to that
                                        // vertex; otherwise it is recorded on the edge. For an
                                        // edge of length 2, u = 0.5e-8 gives the start vertex, u =
                                        // 2 the end vertex, and u = 1 the edge.
                                        if (u <= 1e-8 && u >= 0)
                                        {
                                            vertFromCut = pe.StartVertex;
                                        }
                                        else if (u >= dist - 1e-8 && u <= dist + 1e-8)
                                        {
                                            vertFromCut = pe.EndVertex;
                                        }
                                        else
                                        {
                                            edgeFromCut = pe;
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                }

                if (!found)
                {
                    // No forward crossing exists on any face around the point.
                    IwAssert.Message("Need to Select on adjacent faces");
                    return false;
                }
                var vector1 = new IwVector3d();
                var vector2 = new IwVector3d();
                // The inserted point stores only its position, the face's brep and the edge or
                // vertex hit; the next pass derives the faces from that edge or vertex.
                var tempPoint = new IwSelectedPoint(0, 0, vector1, vector2, rPointFromCut, new IwAxis2Placement());
                tempPoint.objectHit = faceFromCut.PolyBrep;
                if (edgeFromCut != null)
                {
                    tempPoint.subObjectHit = edgeFromCut;
                }
                else if (vertFromCut != null)
                {
                    tempPoint.subObjectHit = vertFromCut;
                }
                // Inserting right after the earlier point makes it the next pass's prevPoint.
                this.SelectedPoints.InsertAt(i+1,tempPoint);

            }
            return true;
        }

        /// <summary>
        /// Turns each consecutive pair that ends on the mesh into one slice segment: the face both
        /// points share, plus the two points. It relies on the planar-cut pass having made every
        /// pair share a face. For A, P1, P2, B from the three-face example, the pairs give F1, F2
        /// and F3. Face references are converted to control mesh IDs before the command is loaded
        /// and sent.
        /// </summary>
        public override void SendCommand()
        {
            IwTArray<IwPolyFace> faceHits = new IwTArray<IwPolyFace>();
            IwTArray<IwVector3d> points1 = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> points2 = new IwTArray<IwVector3d>();
            IwTArray<int> snapTypes = new IwTArray<int>();
            IwTArray<IwPolyFace> facesForUnionB = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> facesForUnionE = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> facesRes = new IwTArray<IwPolyFace>();
            for(int i=0; i<this.SelectedPoints.Size-1; i++)
            {
                var prevPoint = SelectedPoints[i];
                var currentPoint = SelectedPoints[i + 1];

                // A pair ending off the mesh produces no segment.
                if (currentPoint.objectHit != null)
                {
                    //Find faces to intersect to
                    facesForUnionB.ReSet();
                    facesForUnionE.ReSet();
                    facesRes.ReSet();
                    // Gathers faces the same way as
                    // FindPlanarCutAndExtensionsToUpdateSelectionPoints, so a pair it accepted
                    // yields a shared face here.
                    var tf = prevPoint.subObjectHit as IwPolyFace;
                    if (tf != null)
                    {
                        facesForUnionB.Add(tf);
                    }
                    var tf2 = currentPoint.subObjectHit as IwPolyFace;
                    if (tf2 != null)
                    {
                        facesForUnionE.Add(tf2);
                    }
                    var tv = prevPoint.subObjectHit as IwPolyVertex;
                    if (tv != null)
                    {
                        tv.GetPolyFaces(facesForUnionB);
                    }
                    var tv2 = currentPoint.subObjectHit as IwPolyVertex;
                    if (tv2 != null)
                    {
                        tv2.GetPolyFaces(facesForUnionE);
                    }
                    var te = prevPoint.subObjectHit as IwPolyEdge;
                    if (te != null)
                    {
                        facesForUnionB.Add(te.PolyFace);
                        if (te.Radial != null)
                        {
                            facesForUnionB.Add(te.Radial.PolyFace);
                        }
                    }
                    var te2 = currentPoint.subObjectHit as IwPolyEdge;
                    if (te2 != null)
                    {
                        facesForUnionE.Add(te2.PolyFace);
                        if (te2.Radial != null)
                        {
                            facesForUnionE.Add(te2.Radial.PolyFace);
                        }
                    }

                    facesForUnionB.FindCommonElements(facesForUnionE, facesRes);
                    if (facesRes.Size > 0)
                    {
                        // More than one shared face is reported, but the first face is still used.
                        if (facesRes.Size != 1)
                        {
                            IwAssert.Message("Issues");
                        }
                        var iwPolyFace = facesRes[0];//Atm only one face intersection per command, so FacesSlice command would be changed here
                        faceHits.Add(iwPolyFace);
                        points1.Add(prevPoint.point);
                        points2.Add(currentPoint.point);
                        // Every segment appends to all four arrays, so they stay aligned index by
                        // index.
                        snapTypes.Add((int)ePointSnapType.SPST_POINT);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
            }
                        
            // The command receives control mesh face IDs rather than the face objects.
            var master_faceIndices = this.SubDExec.ControlMesh.CreateIDArray(faceHits);
           
            // Now load up and send the command
            this.FacesSliceCommand = new FacesSliceCmd(this.SubDExec);
            this.FacesSliceCommand.LoadData(master_faceIndices,points1, points2, snapTypes,false);
            
            // Sending is the last step; FacesSliceCommand is not touched again in this class.
            this.FacesSliceCommand.Send();
        }

        /// <summary>
        /// Accept completes any operations, and exits the cmd mode.
        /// This may be called by hitting the Escape key, so it must handle NULL selection lists, etc.
        /// </summary>
        public override void Accept()
        {
            Debug.WriteLine("FaceSlice Accept has been invoked.");
            // A stroke that has points, with the cursor on the mesh, is finished and the mode
            // stays active for a new stroke. An empty list or an off-mesh cursor pops the mode
            // instead.
            if (SelectedPoints.Size > 0 && !bOutObject)
            {
                if (this.SelectedPoints.Size > 1)
                {
                    // The second-to-last entry is the cursor and the last is the trailing vertex.
                    // A cursor on a face is dropped, so the stroke ends at the trailing vertex. A
                    // cursor on an edge or vertex is kept, and the trailing entry is dropped.
                    if (this.SelectedPoints[this.SelectedPoints.Size - 2].subObjectHit is IwPolyFace)
                    {
                        this.SelectedPoints.RemoveAt(this.SelectedPoints.Size - 2);
                    }
                    else if (SelectedPoints[this.SelectedPoints.Size - 2].subObjectHit is IwPolyEdge)
                    {
                        this.SelectedPoints.RemoveLast();
                    }
                    else if (SelectedPoints[this.SelectedPoints.Size - 2].subObjectHit is IwPolyVertex)
                    {
                        this.SelectedPoints.RemoveLast();
                    }
                    if (this.SelectedPoints.Size > 1)
                    {
                        // Entry 1's ray vector serves as the view direction for every cut plane.
                        if (FindPlanarCutAndExtensionsToUpdateSelectionPoints(SelectedPoints[1].rayVector))
                        {
                            this.SendCommand();
                        }
                    }
                }


                // Returns to the state before the first click, so the next MouseMove starts a new
                // stroke.
                this.SelectedPoints.ReSet();
                this.FirstPoint = true;
                bFirstFaceClick = false;
                // Invalidates every validation type except edit and geometry.
                base.SubDObject.Invalidate(ValidationTypes.kALL & ~(ValidationTypes.kEdit | ValidationTypes.kGeom));
                Global.RepaintAllViews();
            }
            else
            {
                Global.CommandModeController.PopCommandMode(false, false);
                Global.RepaintAllViews();
            }
        }


        public void FinishCommand()
        {
            
        }

        /// <summary>
        /// Any command-mode-specific mouse handlers
        /// </summary>
        public override void MouseDown(Object sender, IwMouseData mData)
        {
            var x = mData.X;
            var y = mData.Y;
            // A right click finishes the stroke through Accept.
            if (mData.RightButton)
            {
                Accept();
                return;
            }

            // A click while off the mesh ends the stroke. Points are extended and sent here, then
            // Accept sees bOutObject and pops the mode.
            if (bOutObject)
            {
                if (this.SelectedPoints.Size > 1)
                {
                    if (FindPlanarCutAndExtensionsToUpdateSelectionPoints(SelectedPoints[1].rayVector))
                    {
                        this.SendCommand();
                    }
                }
                Accept();
                return;
            }

            var SnapType = IwSelectionType.Snap20Percent;
            // Picks the face, edge or vertex under the cursor.
            var hit = Selection.PickPoint(x, y, IwSubObjectFilterType.SO_FACE | IwSubObjectFilterType.SO_EDGE | IwSubObjectFilterType.SO_VERTEX, SnapType, Global.ActiveViewport);

            // With only the hover entry present, the click adds an entry only if something was
            // hit. Clearing FirstPoint lets MouseMove start building the preview.
            if (this.SelectedPoints.Size == 1)
            {
                if (hit.subObjectHit is IwPolyFace)
                {
                    bFirstFaceClick = true;
                }
                if (hit.objectHit != null)
                {
                    this.SelectedPoints.Add(hit);
                    this.MouseIsDown = true;
                    this.FirstPoint = false;
                }
            }
            else
            {
                // Later clicks insert the hit before the trailing entry. The previous cursor entry
                // stays behind as a fixed point, and the inserted entry becomes the Size-2 slot
                // that the next MouseMove overwrites.
                this.SelectedPoints.InsertAt(this.SelectedPoints.Size - 1, hit);
            }

            Global.RepaintAllViews();
        }

        public override void MouseUp(Object sender, IwMouseData mData)
        {
        }

        public override void MouseMove(Object sender, IwMouseData mData)
        {
            var x = mData.X;
            var y = mData.Y;

            Global.ClearSelectionHits();

            var SnapType = IwSelectionType.Snap20Percent;
            var ProjType = IwProjectionPlaneType.XYPlane;
            // Picks and snaps using the object's snapping parameters and the current points.
            var hit = new Selection(x, y, ProjType, SnapType, Global.ActiveViewport).PickAndSnap(this.SubDObject.SnappingParameters, this.SelectedPoints);

            // Before any click, the list holds one entry that follows the cursor.
            if (this.SelectedPoints.Size == 0)
            {
                this.SelectedPoints.Add(hit);
            }
            else if (!this.FirstPoint)
            {
                // The cursor is on the mesh.
                if (hit.objectHit != null)
                {
                    bOutObject = false;
                    // Taken only when the previous move was also on the mesh; a return from
                    // outside goes to the else branch.
                    if (bPreStatusOnObject)
                    {
                        var PF = hit.subObjectHit as IwPolyFace;
                        var PE = hit.subObjectHit as IwPolyEdge;
                        var PV = hit.subObjectHit as IwPolyVertex;

                        if (PF != null)
                        {
                            IwPolyVertex startVert = null;
                            IwPolyVertex neighborVert = null;
                            IwVector3d startP = new IwVector3d();
                            IwVector3d endP = new IwVector3d();
                            IwPolyVertex newVertex = null;

                            bool bUpdatePrevSelP = false;
                            // First move after the first click. The face edge whose start point is
                            // nearest the cursor (by squared distance) gives startVert. The end
                            // vertex of the next counter-clockwise edge gives the neighbour, and
                            // these become a leading entry and a trailing entry.
                            if (this.SelectedPoints.Size == 2)
                            {
                                IwPolyEdge prevEdge = null;
                                // This is the starting bound for the search, so any edge of the
                                // face can be chosen.
                                double tempDist = double.MaxValue;
                                PF.GetPolyEdges(faceEdges);
                                for (int i = 0; i < faceEdges.Size; i++)
                                {
                                    var tempDist2 = faceEdges[i].StartPoint.DistanceBetweenSquared(hit.point);
                                    if (tempDist2 < tempDist)
                                    {
                                        tempDist = tempDist2;
                                        startVert = faceEdges[i].StartVertex;
                                        prevEdge = faceEdges[i];
                                    }
                                }

                                if (startVert == null || prevEdge == null)
                                {
                                    IwAssert.Fails();
                                }

                                neighborVert = prevEdge.CCWPolyEdge.EndVertex;
                                startP = startVert.Point;
                                endP = neighborVert.Point;
                            }
                            else
                            {
                                // Starting bound above any angle in degrees, for the minimum-angle
                                // searches below.
                                double tempDist = 1.234567E+06;

                                // Runs once, when the list reaches four entries and the first
                                // click was on a face. Entry 0 moves to the vertex of entry 1's
                                // face whose direction from entry 1 is closest to the direction
                                // away from the cursor, so the stroke starts at a vertex behind
                                // it.
                                if (this.SelectedPoints.Size == 4 && bFirstFaceClick == true)
                                {
                                    var PF1 = this.SelectedPoints[1].subObjectHit as IwPolyFace;
                                    IwPolyVertex neighborVertToFix = null;
                                    if (PF1 != null)
                                    {
                                        PF1.GetPolyEdges(faceEdges);

                                        var tempV = this.SelectedPoints[1].point - hit.point;
                                        for (int i = 0; i < faceEdges.Size; i++)
                                        {
                                            var tempVert = faceEdges[i].StartVertex;
                                            var tempV2 = tempVert.Point - this.SelectedPoints[1].point;
                                            var tempDist2 = tempV.AngleBetweenInDegrees(tempV2);
                                            if (tempDist2 < tempDist)
                                            {
                                                tempDist = tempDist2;
                                                startP = tempVert.Point;
                                                neighborVertToFix = tempVert;
                                            }
                                        }

                                        this.SelectedPoints[0].point = startP;
                                        this.SelectedPoints[0].subObjectHit = neighborVertToFix;
                                    }
                                }

                                bUpdatePrevSelP = true;

                                tempDist = 1.234567E+06;
                                PF.GetPolyEdges(faceEdges);

                                // Direction from the last fixed entry to the cursor. The cursor
                                // face's vertex whose direction from the cursor has the smallest
                                // angle to it becomes the trailing entry, lying ahead of the
                                // cursor.
                                var neighbV = hit.point - this.SelectedPoints[this.SelectedPoints.Size - 3].point;

                                // A zero-length direction has no angle, so the search is skipped.
                                if (neighbV.LengthSquared() > 1e-24)
                                {
                                    for (int i = 0; i < faceEdges.Size; i++)
                                    {
                                        var tempVert = faceEdges[i].StartVertex;
                                        var tempV2 = tempVert.Point - hit.point;
                                        var tempDist2 = neighbV.AngleBetweenInDegrees(tempV2);
                                        if (tempDist2 < tempDist)
                                        {
                                            tempDist = tempDist2;
                                            endP = tempVert.Point;
                                            newVertex = tempVert;
                                        }
                                    }
                                }
                            }

                            var nodeCount = 0;
                            var uPar = 0;
                            var vec1 = new IwVector3d();
                            var vec2 = new IwVector3d();
                            var wordPl = new IwAxis2Placement();
                            if (this.SelectedPoints.Size == 2)
                            {
                                IwSelectedPoint tempPoint = new IwSelectedPoint(nodeCount, uPar, vec1, vec2, endP, wordPl);
                                tempPoint.objectHit = hit.objectHit;
                                tempPoint.subObjectHit = neighborVert;
                                tempPoint.rayVector = hit.rayVector;

                                IwSelectedPoint tempPoint2 = new IwSelectedPoint(nodeCount, uPar, vec1, vec2, startP, wordPl);
                                tempPoint2.objectHit = hit.objectHit;
                                tempPoint2.subObjectHit = startVert;
                                

                                tempPoint2.rayVector = hit.rayVector;

                                var firstSelPoint = this.SelectedPoints[0];
                                // Entry 1 is dropped in both branches and entry 0 is kept. If
                                // entry 1 was not on an edge or vertex, the leading vertex is put
                                // in front. The list becomes leading, entry 0, cursor, trailing
                                // (four entries) or entry 0, cursor, trailing (three).
                                if (this.SelectedPoints[1].subObjectHit as IwPolyEdge == null && this.SelectedPoints[1].subObjectHit as IwPolyVertex == null)
                                {
                                    this.SelectedPoints.ReSet();
                                    this.SelectedPoints.Add(tempPoint2);
                                    this.SelectedPoints.Add(firstSelPoint);
                                }
                                else
                                {
                                    this.SelectedPoints.RemoveAt(1);
                                }

                                this.SelectedPoints.Add(hit);
                                this.SelectedPoints.Add(tempPoint);
                            }
                            else if (bUpdatePrevSelP)
                            {
                                // Later moves only retarget the trailing entry to the vertex found
                                // above.
                                this.SelectedPoints[this.SelectedPoints.Size-1].point = endP;
                                this.SelectedPoints[this.SelectedPoints.Size - 1].subObjectHit = newVertex;
                            }
                        }
                        else if (PE != null)
                        {
                            // On an edge, the trailing entry sits 1e-10 of the edge vector from
                            // the cursor toward the edge start; on a vertex, it sits 1e-10 along
                            // the pick ray. The cursor entry is written at Size-2 below.
                            this.SelectedPoints[this.SelectedPoints.Size - 1].point = hit.point + (PE.StartPoint - PE.EndPoint) * 1e-10;
                        }
                        else if (PV != null)
                        {
                            this.SelectedPoints[this.SelectedPoints.Size - 1].point = hit.point + hit.rayVector * 1e-10;
                        }
                    }
                    else
                    {
                        // Back on the mesh after leaving it: the trailing entry saved on exit is
                        // appended again.
                        if (finalSPnt == null)
                        {
                            IwAssert.Fails();
                        }
                        this.SelectedPoints.Add(finalSPnt);
                        bPreStatusOnObject = true;
                    }
                }
                else
                {
                    // On the first move off the mesh, the trailing entry is saved in finalSPnt and
                    // removed from the list, so the off-mesh cursor becomes the last entry.
                    bOutObject = true;
                    if (bPreStatusOnObject)
                    {
                        finalSPnt = this.SelectedPoints[this.SelectedPoints.Size - 1];
                        tmpSelPnts.ReSet();
                        tmpSelPnts.Copy(this.SelectedPoints, 0, this.SelectedPoints.Size - 1);
                        this.SelectedPoints.ReSet();
                        this.SelectedPoints.Copy(tmpSelPnts);
                        bPreStatusOnObject = false;
                    }
                }

            }
           
            // The cursor entry is the last one before the first click or while off the mesh.
            // Otherwise it is second-to-last, just ahead of the trailing entry.
            if (this.SelectedPoints.Size == 1 || bOutObject)
            {
                this.SelectedPoints[this.SelectedPoints.Size - 1] = hit;
            }
            else
            {
                this.SelectedPoints[this.SelectedPoints.Size - 2] = hit;
            }
            Global.RepaintAllViews();
        }

        /// <summary> 
        /// Activate the command mode 
        /// </summary> 
        /// <param name="workingCommand"></param>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // Only repaints; no state is set up, so the fields keep their initializer values.
            Global.RepaintAllViews();
        }

        public override void PauseMode()
        {

        }
        #endregion

       
    }
}
