/*
 * Runs an interactive face-slice mode on a subdivision control mesh: the user traces a polyline of
 * picks across the mesh, and accepting it sends one FacesSliceCmd. MouseMove keeps SelectedPoints
 * as the fixed picks followed by a live hover entry and, while the cursor is on the object, a
 * trailing entry moved to a face vertex. MouseDown commits a pick ahead of that trailing entry.
 * Leaving the object stashes the trailing entry in finalSPnt, and returning restores it. Accept
 * trims the tail, then FindPlanarCutAndExtensionsToUpdateSelectionPoints inserts face-boundary
 * crossings before SendPointCollectionCommand turns each pair of points into one slice segment.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using IwTArray_IwSelectedPnt = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SubCommands.IwSelectedPoint>;
using IwTArray_IwPolyFace = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace>;
using IwTArray_IwVector3d = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>;
using IwTArray_int = Teltazo.SolidsSharp.Core.IwTArray<int>;
using IwTArray_IwVertex = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyVertex>;
using IwTArray_IwEdge = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>;

namespace Teltazo.CommandModes
{
    public class VPGAFaceSliceCmdMode : VPGASubDPointCollectionCmdMode
    {
        /// <summary>
        /// Replaced by a new command on every SendPointCollectionCommand call; it holds the most
        /// recently sent slice.
        /// </summary>
        protected FacesSliceCmd FacesSliceCommand;

        /// <summary>
        /// Scratch list that MouseMove uses to rebuild SelectedPoints without its last entry when
        /// the cursor leaves the object.
        /// </summary>
        IwTArray_IwSelectedPnt tmpSelPnts = new IwTArray_IwSelectedPnt();
        /// <summary>
        /// True while the previous MouseMove hit the object. MouseMove stashes or restores the
        /// trailing point only when this flag flips, so each crossing of the object's outline is
        /// handled once.
        /// </summary>
        bool bPreStatusOnObject = true;

        /// <summary>
        /// Trailing entry removed when the cursor moved off the object; it is appended back when
        /// the cursor returns.
        /// </summary>
        IwSelectedPoint finalSPnt;

        /// <summary>
        /// Set whenever the hover pick misses the object. Accept and MouseDown read it as the
        /// signal to finish the cut and leave the mode instead of continuing.
        /// </summary>
        bool bOutObject = false;

        /// <summary>
        /// Set when the first committed click lands on a face. Once four points exist, this lets
        /// MouseMove move the start point onto a vertex of that face.
        /// </summary>
        bool bFirstFaceClick = false;

        /// <summary>
        /// Scratch edge list reused by MouseMove for the hovered or first-clicked face.
        /// </summary>
        IwTArray_IwEdge faceEdges = new IwTArray_IwEdge();

        public VPGAFaceSliceCmdMode() : base()
        {

        }

        /// <summary>
        /// Walks consecutive point pairs. When a pair does not lie on exactly one common face, it
        /// inserts a point where the segment leaves the current face, and the walk continues from
        /// that inserted point. It returns false when no exit edge is found; both callers then send
        /// nothing. The unitized view vector is combined with each segment to define the cutting
        /// plane.
        /// </summary>
        public bool FindPlanarCutAndExtensionsToUpdateSelectionPoints(IwVector3d viewVector)
        {
            IwVector3d vectorView = viewVector;
            vectorView.Unitize();

            IwTArray_IwPolyFace facesToCheck = new IwTArray_IwPolyFace();
            IwTArray_IwPolyFace facesToCheckAdjPt = new IwTArray_IwPolyFace();
            IwTArray_IwPolyFace matchedFaces = new IwTArray_IwPolyFace();

            IwTArray_IwEdge edgesToCheck = new IwTArray_IwEdge();
            // The bound is reread every pass. Points inserted at i+1 are therefore processed as
            // the next pair's start, and RemoveLast ends the loop.
            for (int i = 0; i < SelectedPoints.Size - 1; i++)
            {
                IwSelectedPoint curPoint = SelectedPoints[i];
                IwSelectedPoint nXTPoint = SelectedPoints[i + 1];

                // Each pass can insert a point, so this assertion fires once insertions have grown
                // the list to 10000 entries.
                if (SelectedPoints.Size >= 10000)
                {
                    IwAssert.Fails();
                }

                // The three face lists are reused for every pair, so they are cleared first.
                facesToCheck.ReSet();
                facesToCheckAdjPt.ReSet();
                matchedFaces.ReSet();
                // A pick on a face contributes that face. A pick on a vertex contributes every
                // face around it. A pick on an edge contributes its face and, if a radial partner
                // exists, the face across it.
                IwPolyFace pFaceCheck = curPoint.SubObjectHit as IwPolyFace;
                if (pFaceCheck != null)
                {
                    facesToCheck.Add(pFaceCheck);
                }

                IwPolyVertex pVertCheck = (curPoint.SubObjectHit as IwPolyVertex);
                if (pVertCheck != null)
                {
                    pVertCheck.GetPolyFaces(facesToCheck);
                }

                IwPolyEdge pEdgeCheck = (curPoint.SubObjectHit as IwPolyEdge);
                if (pEdgeCheck != null)
                {
                    facesToCheck.Add(pEdgeCheck.PolyFace);
                    if (pEdgeCheck.Radial != null)
                    {
                        facesToCheck.Add(pEdgeCheck.Radial.PolyFace);
                    }
                }

                // A segment that starts on an edge or vertex and ends off the object stops the
                // walk; no later pair is examined.
                if ((pVertCheck != null || pEdgeCheck != null) && nXTPoint.ObjectHit == null)
                {
                    break;
                }


                if (nXTPoint.ObjectHit != null)
                {
                    IwPolyFace pFaceCheck2 = (nXTPoint.SubObjectHit as IwPolyFace);
                    if (pFaceCheck2 != null)
                    {
                        facesToCheckAdjPt.Add(pFaceCheck2);
                    }
                    IwPolyVertex pVertCheck2 = (nXTPoint.SubObjectHit as IwPolyVertex);
                    if (pVertCheck2 != null)
                    {
                        pVertCheck2.GetPolyFaces(facesToCheckAdjPt);
                    }

                    IwPolyEdge pEdgeCheck2 = (nXTPoint.SubObjectHit as IwPolyEdge);
                    if (pEdgeCheck2 != null)
                    {
                        facesToCheckAdjPt.Add(pEdgeCheck2.PolyFace);
                        if (pEdgeCheck2.Radial != null)
                        {
                            facesToCheckAdjPt.Add(pEdgeCheck2.Radial.PolyFace);
                        }
                    }

                    // Example: the current point is on an edge between faces A and B, and the next
                    // is on a vertex touching B, C and D. The common set is {B}, so the segment
                    // already lies inside one face and needs no insertion.
                    facesToCheck.FindCommonElements(facesToCheckAdjPt, matchedFaces);

                    if (matchedFaces.Size > 0)
                    {
                        if (matchedFaces.Size == 1)
                        {
                            continue;
                        }

                        else if(pEdgeCheck != null || pVertCheck != null)
                        {
                            if(pEdgeCheck2 != null || pVertCheck2 != null)
                            {
                                if(i != SelectedPoints.Size - 2)
                                {
                                    continue;
                                }

                                // Removing the end point makes Size - 1 equal i + 1, so the loop
                                // ends after this continue.
                                SelectedPoints.RemoveLast();                               
                                continue;

                            }
                        }
                    }
                }

                // An end point off the object has no surface position, so the segment is measured
                // between ray start points. Otherwise the surface hit points are used.
                IwVector3d pointDelta = new IwVector3d();
                if (nXTPoint.ObjectHit == null)
                {
                    pointDelta = nXTPoint.RayStart - curPoint.RayStart;
                }
                else
                {
                    pointDelta = nXTPoint.ClosestPointOnObject - curPoint.ClosestPointOnObject;
                }


                // The product of the segment delta and the view direction is passed, together with
                // origPoint, to LinePlaneIntersect as the plane each candidate edge is tested
                // against.
                IwVector3d pDir = pointDelta * vectorView;

                IwVector3d origPoint = new IwVector3d();
                if (nXTPoint.ObjectHit == null)
                {
                    origPoint = curPoint.RayStart;
                }
                else
                {
                    origPoint = curPoint.ClosestPointOnObject;
                }


                bool bIntersect = false;
                IwPolyFace pFaceInter = null;
                IwPolyEdge pEdgeAnnex = null;
                IwPolyVertex pVertAnnex = null;
                IwVector3d intersection = new IwVector3d();
                // Tests every edge of every candidate face and stops at the first hit that passes
                // the range, distance and direction checks. The order of facesToCheck therefore
                // decides which face's edge is taken.
                for (int j = 0; j < facesToCheck.Size; j++)
                {
                    IwPolyFace pFace = facesToCheck[j];
                    pFace.GetPolyEdges(edgesToCheck);
                    for (int k = 0; k < edgesToCheck.Size; k++)
                    {
                        IwPolyEdge pEdge = edgesToCheck[k];
                        double length = pEdge.StartPoint.DistanceBetween(pEdge.EndPoint);
                        IwVector3d pointEdge = pEdge.StartPoint;
                        IwVector3d dirEdge = pEdge.EndPoint - pEdge.StartPoint;
                        dirEdge.Unitize();

                        double inter = 0;
                        bool drct = false;
                        // inter is the distance from StartPoint along the unit edge direction, so
                        // only values in 0..length lie on the edge segment.
                        if (IwGeometryUtilities.LinePlaneIntersect(pointEdge, dirEdge, origPoint, pDir, out inter, out drct))
                        {
                            if (inter <= length && inter >= 0)
                            {
                                IwVector3d interPoint = pointEdge + inter * dirEdge;
                                // Rejects a hit at the current point itself, which would otherwise
                                // be found again on the edge or vertex that point sits on.
                                if (interPoint.DistanceBetween(curPoint.ClosestPointOnObject) > 1e-12)
                                {
                                    IwVector3d check = interPoint - curPoint.ClosestPointOnObject; // Check for the right direction
                                    // Keeps hits ahead of the current point along pointDelta,
                                    // including those at a right angle to it (zero dot product).
                                    // Hits behind the current point are rejected.
                                    if (!(check.Dot(pointDelta) < 0))
                                    {
                                        bIntersect = true;
                                        pFaceInter = pFace;

                                        intersection = interPoint;

                                        // Example: on an edge of length 2, inter = 1.999999995 is
                                        // within 1e-8 of the end, so the new point is attached to
                                        // EndVertex. inter = 0.7 attaches it to the edge itself.
                                        if (inter <= 1e-8 && inter >= 0)
                                        {
                                            pVertAnnex = pEdge.StartVertex;
                                            break;
                                        }
                                        else if (inter >= length - 1e-8 && inter <= length + 1e-8)
                                        {
                                            pVertAnnex = pEdge.EndVertex;
                                            break;
                                        }

                                        else
                                        {
                                            pEdgeAnnex = pEdge;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (bIntersect)
                    {
                        break;
                    }
                }

                // No candidate face has an edge crossing toward the next point, for example when
                // consecutive picks are on faces that do not touch.
                if (!bIntersect)
                {
                    IwAssert.Message("Need to Select on adjacent faces");
                    return false;
                }

                IwVector3d rayStart = new IwVector3d();
                IwVector3d rayVector = new IwVector3d();
                IwAxis2Placement coord = new IwAxis2Placement();
                // The new point is built with empty ray vectors and a default placement at the
                // intersection position. ObjectHit is the face's PolyBrep, and SubObjectHit is the
                // edge or vertex found.
                IwSelectedPoint interSPoint = new IwSelectedPoint(0,0,rayStart, rayVector, intersection, coord);
                interSPoint.ObjectHit = pFaceInter.PolyBrep;
                if (pEdgeAnnex != null)
                {
                    interSPoint.SubObjectHit = pEdgeAnnex;
                }
                else if (pVertAnnex != null)
                {
                    interSPoint.SubObjectHit = pVertAnnex;
                }

                // Inserted directly after the current point, so the next pass runs from this
                // crossing toward the same next point.
                SelectedPoints.InsertAt(i + 1, interSPoint);
            }

            return true;
        }


        /// <summary>
        /// Turns each pair whose end point is on the object into one slice segment: the face both
        /// points share, the two surface points and direction 1. Pairs ending off the object are
        /// skipped. If any such pair shares no face, it returns Error before anything is sent. Both
        /// callers run it only after FindPlanarCutAndExtensionsToUpdateSelectionPoints has returned
        /// true.
        /// </summary>
        public override IwStatus SendPointCollectionCommand()
        {
            IwTArray_IwPolyFace faceCutTgt = new IwTArray_IwPolyFace();
            IwTArray_IwVector3d tgtPnts = new IwTArray_IwVector3d();
            IwTArray_IwVector3d finPnts = new IwTArray_IwVector3d();
            IwTArray_int directions = new IwTArray_int();

            IwTArray_IwPolyFace curFaces = new IwTArray_IwPolyFace();
            IwTArray_IwPolyFace nXTFaces = new IwTArray_IwPolyFace();
            IwTArray_IwPolyFace matchedFaces = new IwTArray_IwPolyFace();

            for (int i = 0; i < SelectedPoints.Size - 1; i++)
            {
                IwSelectedPoint curPoint = SelectedPoints[i];
                IwSelectedPoint nXTPoint = SelectedPoints[i + 1];
                if (nXTPoint.ObjectHit != null)
                {
                    curFaces.ReSet();
                    nXTFaces.ReSet();
                    matchedFaces.ReSet();

                    // Collects the faces around each point the same way
                    // FindPlanarCutAndExtensionsToUpdateSelectionPoints does: the face itself, the
                    // faces around a vertex, or both faces of an edge.
                    IwPolyFace pFaceCheck1 = (curPoint.SubObjectHit as IwPolyFace);
                    if (pFaceCheck1 != null)
                    {
                        curFaces.Add(pFaceCheck1);
                    }
                    IwPolyFace pFaceCheck2 = (nXTPoint.SubObjectHit as IwPolyFace);
                    if (pFaceCheck2 != null)
                    {
                        nXTFaces.Add(pFaceCheck2);
                    }

                    IwPolyVertex pVertCheck1 = (curPoint.SubObjectHit as IwPolyVertex);
                    if (pVertCheck1 != null)
                    {
                        pVertCheck1.GetPolyFaces(curFaces);
                    }

                    IwPolyVertex pVertCheck2 = (nXTPoint.SubObjectHit as IwPolyVertex);
                    if (pVertCheck2 != null)
                    {
                        pVertCheck2.GetPolyFaces(nXTFaces);
                    }

                    IwPolyEdge pEdgeCheck1 = (curPoint.SubObjectHit as IwPolyEdge);
                    if (pEdgeCheck1 != null)
                    {
                        curFaces.Add(pEdgeCheck1.PolyFace);
                        if (pEdgeCheck1.Radial != null)
                        {
                            curFaces.Add(pEdgeCheck1.Radial.PolyFace);
                        }
                    }

                    IwPolyEdge pEdgeCheck2 = (nXTPoint.SubObjectHit as IwPolyEdge);
                    if (pEdgeCheck2 != null)
                    {
                        nXTFaces.Add(pEdgeCheck2.PolyFace);
                        if (pEdgeCheck2.Radial != null)
                        {
                            nXTFaces.Add(pEdgeCheck2.Radial.PolyFace);
                        }
                    }

                    curFaces.FindCommonElements(nXTFaces, matchedFaces);
                    if (matchedFaces.Size > 0)
                    {
                        // Several shared faces only raise a message; the first shared face is
                        // still used.
                        if (!(matchedFaces.Size == 1))
                        {
                            IwAssert.Message("Issues");
                        }

                        // faceCutTgt, tgtPnts, finPnts and directions grow together, one entry per
                        // accepted pair, so their indexes stay aligned for LoadData.
                        IwPolyFace pFaceCut = matchedFaces[0];
                        faceCutTgt.Add(pFaceCut);
                        tgtPnts.Add(curPoint.ClosestPointOnObject);
                        finPnts.Add(nXTPoint.ClosestPointOnObject);
                        directions.Add(1);
                    }

                    else
                    {
                        return IwStatus.Error;
                    }
                }
            }

            // Faces are passed to the command as control-mesh IDs rather than as face objects.
            IwTArray_int faceCutIDs = SubDExec.ControlMesh.CreateIDArray(faceCutTgt);

            FacesSliceCommand = new FacesSliceCmd(SubDExec);
            FacesSliceCommand.LoadData(faceCutIDs, tgtPnts, finPnts, directions, false);
            FacesSliceCommand.Send();

            return IwStatus.Success;
        }

        /// <summary>
        /// Ends the current polyline. On the object, it drops one of the two live tail entries,
        /// cuts and sends, then resets for a new polyline while staying in this mode. With no
        /// points, or with the cursor off the object, it pops this mode instead.
        /// </summary>
        public override void Accept()
        {
            if (SelectedPoints.Size > 0 && !bOutObject)
            {
                if (SelectedPoints.Size > 1)
                {
                    // The entry at Size - 2 is the hover point and the last entry is the trailing
                    // vertex. A hover inside a face is removed, so the cut ends at the face
                    // vertex. A hover on an edge or vertex keeps itself, and the trailing vertex
                    // goes. Example: [A, B, hover on face, V] becomes [A, B, V].
                    if (SelectedPoints[SelectedPoints.Size - 2].SubObjectHit is IwPolyFace)
                    {
                        SelectedPoints.RemoveAt(SelectedPoints.Size - 2);                      
                    }
                    else if (SelectedPoints[SelectedPoints.Size - 2].SubObjectHit is IwPolyEdge)
                    {
                        SelectedPoints.RemoveLast();
                    }
                    else if (SelectedPoints[SelectedPoints.Size - 2].SubObjectHit is IwPolyVertex)
                    {
                        SelectedPoints.RemoveLast();
                    }

                    // The second point's ray supplies the view direction. The status from
                    // SendPointCollectionCommand is not checked.
                    if (SelectedPoints.Size > 1 && FindPlanarCutAndExtensionsToUpdateSelectionPoints(SelectedPoints[1].RayVector))
                    {
                        SendPointCollectionCommand();
                    }
                }

                // The reset runs whether or not the cut succeeded, so the traced polyline is
                // discarded either way.
                SelectedPoints.ReSet();
                FirstPoint = true;
                bFirstFaceClick = false;
                SubDObject.Invalidate(ValidationTypes.Geometry);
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

        public override void MouseDown(object sender, IwMouseData mData)
        {
            // A right click accepts the polyline.
            if (mData.RightButton)
            {
                Accept();
                return;
            }

            // A left click with the cursor off the object completes the cut from the current
            // points. Accept, seeing bOutObject, then pops the mode.
            if (bOutObject)
            {
                if (SelectedPoints.Size > 1)
                {
                    if (FindPlanarCutAndExtensionsToUpdateSelectionPoints(SelectedPoints[1].RayVector))
                    {
                        SendPointCollectionCommand();
                    }
                }
                  
                Accept();                
                return;
            }

            IwSelectionType type = IwSelectionType.ExistingObjects;
            // Unlike MouseMove, this pick does not snap. The filter admits faces, edges, vertices
            // and mesh-region geometry.
            IwSelectedPoint selected_point = Selection.PickPoint(mData.X, mData.Y,

                    IwSubObjectFilterType.MeshRegionFaces |
                    IwSubObjectFilterType.Face |
                    IwSubObjectFilterType.Edge |
                    IwSubObjectFilterType.Vertex |
                    IwSubObjectFilterType.Edge |
                    IwSubObjectFilterType.Face |
                    IwSubObjectFilterType.Edge |
                    IwSubObjectFilterType.MeshRegionGeometry |
                    IwSubObjectFilterType.Edge |
                    IwSubObjectFilterType.Face,
                type, Global.ActiveViewport);

            // Size 1 means only the hover entry seeded by MouseMove exists, so this is the first
            // click. It is appended only if it hit the object, and FirstPoint false lets MouseMove
            // start building the tail.
            if (SelectedPoints.Size == 1)
            { 
                if (selected_point.SubObjectHit is IwPolyFace)
                {
                    bFirstFaceClick = true;
                }

                if (selected_point.ObjectHit != null)
                {
                    SelectedPoints.Add(selected_point);
                    MouseIsDown = true;
                    FirstPoint = false;

                }
            }
            else
            {
                // Later clicks insert before the trailing entry. The hover entry now at Size - 3
                // becomes fixed, and the new entry at Size - 2 is the one MouseMove overwrites
                // next.
                SelectedPoints.InsertAt(SelectedPoints.Size - 1, selected_point);
            }         
           
            Global.RepaintAllViews();          
        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
        }   
        
        /// <summary>
        /// Keeps the tail of SelectedPoints in step with the cursor. While on the object, the entry
        /// at Size - 2 follows the snapped hover pick. The last entry is moved to a vertex of the
        /// hovered face, or shifted slightly off the hovered edge or vertex. Crossing off the
        /// object removes the trailing entry, and the last entry then follows the cursor.
        /// </summary>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            IwSelectedPoint selected_point;
            IwSelectionType type = IwSelectionType.ExistingObjects;
            IwProjectionPlaneType plane = IwProjectionPlaneType.ViewportPlane;

            Global.ClearSelectionHits();

            selected_point = new Selection(mData.X, mData.Y, plane, type, Global.ActiveViewport).PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);
            // The first move seeds the list with one entry, which the end of this method keeps
            // overwriting until the first click.
            if (SelectedPoints.Size == 0)
            {
                SelectedPoints.Add(selected_point);
            }

            else if (!FirstPoint) 
            {
                if (selected_point.ObjectHit != null)
                {
                    bOutObject = false;

                    if (bPreStatusOnObject)
                    {
                        IwPolyFace pFace = selected_point.SubObjectHit as IwPolyFace;
                        IwPolyEdge pEdge = selected_point.SubObjectHit as IwPolyEdge;
                        IwPolyVertex pVert = selected_point.SubObjectHit as IwPolyVertex;

                        if (pFace != null)
                        {
                            IwPolyVertex closestVert = null;
                            IwPolyVertex nxtVert = null;
                            IwVector3d prePoint = new IwVector3d();
                            IwVector3d nxtPoint = new IwVector3d();

                            IwPolyVertex otherVert = null;
                            bool bOtherVert = false;


                            // First move after the first click. It takes the face vertex nearest
                            // the cursor by squared distance, plus the end vertex of the
                            // counter-clockwise edge after that vertex's edge, and rebuilds the
                            // list around them.
                            if (SelectedPoints.Size == 2)
                            {                             
                                IwPolyEdge pEdgeClosest = null;
                                double minD = double.MaxValue;
                                pFace.GetPolyEdges(faceEdges);
                                for (int i = 0; i < faceEdges.Size; i++)
                                {
                                    double dTmp = faceEdges[i].StartPoint.DistanceBetweenSquared(selected_point.ClosestPointOnObject);
                                    if (dTmp < minD)
                                    {
                                        minD = dTmp;
                                        closestVert = faceEdges[i].StartVertex;
                                        pEdgeClosest = faceEdges[i];
                                    }
                                }

                                if (closestVert == null || pEdgeClosest == null)
                                {
                                    IwAssert.Fails();
                                }

                                // The counter-clockwise neighbour's end vertex is the next vertex
                                // around the face; it becomes the trailing entry.
                                nxtVert = pEdgeClosest.CCWPolyEdge.EndVertex;
                                prePoint = closestVert.Point;
                                nxtPoint = nxtVert.Point;
                            }
                            else
                            {
                                double maxAngle = 1234567;
                                // When the first click was inside a face, the start entry is moved
                                // to that face's vertex whose direction from the click point best
                                // matches the line from the cursor through the click point. The
                                // cut then starts on the face boundary behind the click.
                                if (SelectedPoints.Size == 4 && bFirstFaceClick)
                                {
                                    IwPolyFace fTmp = SelectedPoints[1].SubObjectHit as IwPolyFace;
                                    IwPolyVertex preClosestVert = null;
                                    if (fTmp != null)
                                    {
                                        fTmp.GetPolyEdges(faceEdges);                                     
                                        IwVector3d fVect = SelectedPoints[1].ClosestPointOnObject - selected_point.ClosestPointOnObject;
                                        for (int i = 0; i < faceEdges.Size; i++)
                                        {
                                            IwPolyVertex vTmp = faceEdges[i].StartVertex;
                                            IwVector3d vVect = vTmp.Point - SelectedPoints[1].ClosestPointOnObject;
                                            double alTmp = fVect.AngleBetweenInDegrees(vVect);
                                            if (alTmp < maxAngle)
                                            {
                                                maxAngle = alTmp;
                                                prePoint = vTmp.Point;
                                                preClosestVert = vTmp;
                                            }
                                        }

                                        SelectedPoints[0].ClosestPointOnObject = prePoint;
                                        SelectedPoints[0].SubObjectHit = preClosestVert;
                                    }
                                }

                                bOtherVert = true;
                                maxAngle = 1234567;
                                pFace.GetPolyEdges(faceEdges);

                                // Direction from the last fixed point (Size - 3) to the cursor.
                                // The vertex of the hovered face most nearly in that direction
                                // from the cursor becomes the trailing entry, extending the
                                // segment forward to the face boundary.
                                IwVector3d faceVect = selected_point.ClosestPointOnObject - SelectedPoints[SelectedPoints.Size - 3].ClosestPointOnObject;
                                if (faceVect.LengthSquared() > 1e-24)
                                {
                                    for (int i = 0; i < faceEdges.Size; i++)
                                    {
                                        IwPolyVertex vTmp = faceEdges[i].StartVertex;
                                        IwVector3d vVect = vTmp.Point - selected_point.ClosestPointOnObject;
                                        double alTmp = faceVect.AngleBetweenInDegrees(vVect);
                                        if (alTmp < maxAngle)
                                        {
                                            maxAngle = alTmp;
                                            nxtPoint = vTmp.Point;
                                            otherVert = vTmp;
                                        }
                                    }
                                }
                            }


                            IwVector3d rayStart = new IwVector3d();
                            IwVector3d rayVector = new IwVector3d();
                            IwAxis2Placement coord = new IwAxis2Placement();
                            if (SelectedPoints.Size == 2)
                            {

                                IwSelectedPoint nSPoint = new IwSelectedPoint(0, 0, rayStart, rayVector, nxtPoint, coord);
                                nSPoint.ObjectHit = selected_point.ObjectHit;
                                nSPoint.SubObjectHit = nxtVert;
                                nSPoint.RayVector = selected_point.RayVector;

                                IwSelectedPoint cSPoint = new IwSelectedPoint(0, 0, rayStart, rayVector, prePoint, coord);
                                cSPoint.ObjectHit = selected_point.ObjectHit;
                                cSPoint.SubObjectHit = closestVert;
                                cSPoint.RayVector = selected_point.RayVector;

                                IwSelectedPoint oldSPoint = SelectedPoints[0];

                                IwPolyEdge edgeCheck = SelectedPoints[1].SubObjectHit as IwPolyEdge;
                                IwPolyVertex vertCheck = SelectedPoints[1].SubObjectHit as IwPolyVertex;

                                // The clicked entry at index 1 is dropped in both cases, and the
                                // earlier hover entry from index 0 is kept. A click inside a face
                                // also gets the nearest vertex prepended as the start. The hover
                                // and trailing vertex are then appended.
                                if (edgeCheck == null && vertCheck == null)
                                {
                                    SelectedPoints.ReSet();
                                    SelectedPoints.Add(cSPoint);
                                    SelectedPoints.Add(oldSPoint);
                                }
                                else
                                {
                                    SelectedPoints.RemoveAt(1);
                                }

                                SelectedPoints.Add(selected_point);
                                SelectedPoints.Add(nSPoint);
                            }
                            else if (bOtherVert)
                            {                               
                                // After the first move, only the trailing entry is retargeted to
                                // the aligned vertex.
                                SelectedPoints[SelectedPoints.Size - 1].ClosestPointOnObject = nxtPoint;
                                SelectedPoints[SelectedPoints.Size - 1].SubObjectHit = otherVert;
                            }

                        }


                        else if(pEdge != null)
                        {
                            //buff a bit the edge by the closest point on edge direction
                            SelectedPoints[SelectedPoints.Size - 1].ClosestPointOnObject = selected_point.ClosestPointOnObject
                                + (pEdge.StartPoint - pEdge.EndPoint) * 1e-10;

                        }
                        else if (pVert != null)
                        {                          
                            //buff a bit the vertex by the ray
                            SelectedPoints[SelectedPoints.Size - 1].ClosestPointOnObject = selected_point.ClosestPointOnObject
                                + selected_point.RayVector * 1e-10;



                        }
                    }

                    else
                    {
                        // The cursor has returned to the object after leaving it, so the trailing
                        // entry saved on leaving is appended again.
                        if (finalSPnt == null)
                        {
                            IwAssert.Fails();
                        }

                        SelectedPoints.Add(finalSPnt);

                        bPreStatusOnObject = true;
                    }
                    
                }

                else
                {
                    // On the first move off the object, the trailing entry is saved in finalSPnt
                    // and the list is rebuilt without it through tmpSelPnts.
                    bOutObject = true;
                    if (bPreStatusOnObject)
                    {
                        finalSPnt = SelectedPoints[SelectedPoints.Size - 1];
                        tmpSelPnts.ReSet();
                        tmpSelPnts.Copy(SelectedPoints, 0, SelectedPoints.Size - 1);
                        SelectedPoints.ReSet();
                        SelectedPoints.Copy(tmpSelPnts);
                        bPreStatusOnObject = false;                                    
                    }
                }
             
            }

            // Before the first click or off the object, the last entry follows the cursor.
            // Otherwise the hover slot is the one just before the trailing entry.
            if (SelectedPoints.Size == 1 || bOutObject)
            {
                SelectedPoints[SelectedPoints.Size - 1] = selected_point;
            }
            else
            {
                SelectedPoints[SelectedPoints.Size - 2] = selected_point;
            }


            Global.RepaintAllViews();
           
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            Global.RepaintAllViews();           
        }

        public override void PauseMode()
        {
            
        }


    }
}
