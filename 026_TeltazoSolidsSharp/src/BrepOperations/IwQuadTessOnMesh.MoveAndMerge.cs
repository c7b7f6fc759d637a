using System;

namespace Teltazo.SolidsSharp.BrepOperations
{
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Mesh;

    /// <summary>
    /// Concrete QuadTess implementation suited for meshing with the SegmentBasedMesher.
    /// </summary>
    public partial class IwQuadTessOnMesh:IwQuadTessellator
    {
        /// <summary>
        /// Splits this edge at one-third and two-thirds, lifts both new points onto the mesh, and
        /// cuts a quad off the face. madePatterns is false when the tangent is near zero or either
        /// projection fails. Those returns come before any topology is touched, so the face is left
        /// as it was.
        /// </summary>
        private void DoSecondaryQuadTreatment(Polygon.IwPolyEdge polyEdge, out bool madePatterns)
        {
            Core.IwVector3d p1;
            // p1 sits at parameter 2/3 and p2 at 1/3. Both feed the projections and the distance
            // tests below in their unprojected positions.
            polyEdge.EvaluatePoint(2.0 / 3.0, out p1);
            Core.IwVector3d p2;
            polyEdge.EvaluatePoint(1.0 / 3.0, out p2);

            double u;
            Core.IwVector3d dir = EvaluateTangent(polyEdge, true, out u);
            // A squared length under 1e-24 means a tangent shorter than about 1e-12, which is too
            // short to give a usable projection direction.
            if (dir.LengthSquared() < 1e-24)
            {
                madePatterns = false;
                return;
            }

            // Raise points to the Mesh at one-third the length of the edge
            double length = polyEdge.Length();

            Core.IwVector3d p1f;
            // The search reaches a third of the edge length up or down along the tangent. For
            // example, an edge of length 9 allows a search distance of 3.
            if (!Mesh.CanProjectPointWithNormalUpDown(p1, dir, length / 3.0, out p1f))
            {
                madePatterns = false;
                return;
            }
            Core.IwVector3d p2f;
            if (!Mesh.CanProjectPointWithNormalUpDown(p2, dir, length / 3.0, out p2f))
            {
                madePatterns = false;
                return;
            }

            // This is reached only after both projections have succeeded, so the boundary length
            // is cleared only when the edge really will be split.
            ClearBoundaryEdgeLength(polyEdge);

            // Two CCW steps from polyEdge reach the edge across the face. Its endpoints decide
            // which side the quad is cut on.
            Polygon.IwPolyEdge otherEdge = polyEdge.CCWPolyEdge.CCWPolyEdge;

            // Distances are measured to the unprojected points p1 and p2, not to the projected p1f
            // and p2f.
            double leftDistance = otherEdge.EndPoint.DistanceBetween(p1);
            double rightDistance = otherEdge.StartPoint.DistanceBetween(p2);

            Polygon.IwPolyVertex pv1;
            Polygon.IwPolyVertex pv2;
            Polygon.IwPolyEdge edgeLeft;
            // Both splits are made on polyEdge, first at p1f and then at p2f. Each new vertex
            // takes its age from polyEdge's start vertex.
            polyEdge.PolyFace.MakeVertexSplitPolyEdge(polyEdge, p1f, out edgeLeft, out pv1);
            SetAge(polyEdge.StartVertex, pv1);

            Polygon.IwPolyEdge edgeRight;
            polyEdge.PolyFace.MakeVertexSplitPolyEdge(polyEdge, p2f, out edgeRight, out pv2);
            SetAge(polyEdge.StartVertex, pv2);

            // Ordinals are refreshed only after both vertices exist.
            UpdateVertexOrdinal(pv1);
            UpdateVertexOrdinal(pv2);

            Polygon.IwPolyEdge currentEdge = polyEdge.CCWPolyEdge;

            // The start vertex's stamp is shared across the three pieces. For example, a stamp of
            // 6 gives 2 each to the start vertex, pv1 and pv2.
            double threeN = GetTangentStampBetter(polyEdge.StartVertex) / 3.0;
            SetTangentStamp(polyEdge.StartVertex, threeN);
            SetTangentStamp(pv1, threeN);
            SetTangentStamp(pv2, threeN);

            // The cut goes on the side whose opposite corner is nearer its split point. A tie
            // leaves splitLeft false.
            bool splitLeft = false;
            if (rightDistance < leftDistance)
            {
                splitLeft = true;
            }

            // Create the quad face with a full MakeManifoldEdge split
            Polygon.IwPolyFace newQuadFace;
            Polygon.IwPolyLoop newInnerLoop;
            if (splitLeft)
            {
                // Three CCW steps from edgeRight give the second vertex that closes the quad on
                // this side.
                Polygon.IwPolyEdge sameFaceSecondEdge = edgeRight.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
                Polygon.IwPolyEdge innerNewEdge = edgeRight;

                // edgeLeft is reused here as the out edge of the new manifold edge. Its earlier
                // value is no longer needed.
                polyEdge.PolyFace.MakeManifoldEdge(innerNewEdge, sameFaceSecondEdge, true, out edgeLeft, out newInnerLoop, out newQuadFace, false);
                AddQuad(newQuadFace);
            }
            else
            {
                Polygon.IwPolyEdge sameFaceSecondEdge = polyEdge.CWPolyEdge;
                Polygon.IwPolyEdge innerNewEdge = edgeLeft;

                polyEdge.PolyFace.MakeManifoldEdge(innerNewEdge, sameFaceSecondEdge, true, out edgeLeft, out newInnerLoop, out newQuadFace, false);
                AddQuad(newQuadFace);
            }

            madePatterns = true;
        }

        /// <summary>
        /// closest chooses the move. With 0, other goes to pv. With 1, pv goes to other. With 2,
        /// both go to their midpoint. Any other value asserts. When only other is a lamina vertex,
        /// closest is forced to 1 so the lamina vertex stays put.
        /// </summary>
        private void MoveVertexTo(Polygon.IwPolyVertex pv, Polygon.IwPolyVertex other, int closest)
        {
            if (!pv.IsLaminaVertex())
                if (other.IsLaminaVertex())
                {
                    // This inner check runs only when pv is not a lamina vertex, so here the else
                    // branch always applies.
                    if (pv.IsLaminaVertex())
                        closest = 0;
                    else if (other.IsLaminaVertex())
                        closest = 1;
                }

            if (closest == 0)
                SetPointWithNoStretchCheck(other, pv.Point);
            else if (closest == 1)
                SetPointWithNoStretchCheck(pv, other.Point);
            else if (closest == 2)
            {
                // For example, points (0,0,0) and (2,4,0) both move to (1,2,0).
                Core.IwVector3d avgPoint = (pv.Point + other.Point) / 2.0;
                SetPointWithNoStretchCheck(pv, avgPoint);
                SetPointWithNoStretchCheck(other, avgPoint);
            }
            else
                Core.IwAssert.Fails();
        }

        /// <summary>
        /// Tries up to three placements, ordered by age, and keeps the first one that passes the
        /// edge checks. Positions are always restored before returning, so only the chosen
        /// placement in closest is passed back. Returns false at once if both vertices are lamina
        /// vertices, or if both ages are equal and zero. When checkForShortEdges is false, the
        /// first try always passes.
        /// </summary>
        private bool MoveVertexTo2(bool checkForShortEdges, Polygon.IwPolyVertex pv, Polygon.IwPolyVertex other, out int closest)
        {
            closest = 0;

            // Maintain laminaVertices in the same place.
            bool pvIsLaminaVertex = pv.IsLaminaVertex();
            bool otherIsLaminaVertex = other.IsLaminaVertex();
            if (pvIsLaminaVertex && otherIsLaminaVertex)
                return false;

            // Try to move either nonlaminaVertex to each other.
            for (int i = 0; i < 3; i++)
            {
                Core.IwVector3d pvPoint = pv.Point;
                Core.IwVector3d otherPoint = other.Point;

                int which = 0;
                // When pv has the lower age, other moves onto pv first, then pv onto other, then
                // both to the midpoint. When the ages are reversed, so is the order. When the ages
                // are equal, the midpoint is tried first.
                if (MyExtensionsQuadTess.GetAge(pv) < MyExtensionsQuadTess.GetAge(other))
                {
                    if (i == 0)
                        which = 0;
                    else if (i == 1)
                        which = 1;
                    else if (i == 2)
                        which = 2;
                }
                else if (MyExtensionsQuadTess.GetAge(other) < MyExtensionsQuadTess.GetAge(pv))
                {
                    if (i == 0)
                        which = 1;
                    else if (i == 1)
                        which = 0;
                    else if (i == 2)
                        which = 2;
                }
                else
                {
                    if (MyExtensionsQuadTess.GetAge(pv) == 0 && MyExtensionsQuadTess.GetAge(other) == 0)
                        return false;

                    if (i == 0)
                        which = 2;
                    else if (i == 1)
                        which = 0;
                    else if (i == 2)
                        which = 1;
                }

                // A lamina vertex is never the one that moves. This overrides the age order on
                // every try.
                if (pv.IsLaminaVertex())
                    which = 0; // this vertex will stay in pl;ace

                if (other.IsLaminaVertex())
                    which = 1;   // this vertex will stay in pl;ace

                if (which == 0)
                    SetPointWithNoStretchCheck(other, pv.Point);
                else if (which == 1)
                    SetPointWithNoStretchCheck(pv, other.Point);
                else if (which == 2)
                {
                    Core.IwVector3d avgPoint = (pv.Point + other.Point) / 2.0;
                    SetPointWithNoStretchCheck(pv, avgPoint);
                    SetPointWithNoStretchCheck(other, avgPoint);
                }

                // Reject a vertex move that leads to a too highly stretched edge, or a too short edge.
                Core.IwTArray<Polygon.IwPolyEdge> edges = new Core.IwTArray<Polygon.IwPolyEdge>();

                // This flag is set by either rejection, an edge that is too long or an edge pair
                // that is not acceptable.
                bool IsTooShort = false;

                if (checkForShortEdges)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        if (j == 0)
                            pv.GetStartingPolyEdges(edges);
                        else
                            other.GetStartingPolyEdges(edges);

                        foreach (Polygon.IwPolyEdge testEdge in edges)
                        {
                            // The limit is 1.3 times the maximum 3D edge length. For example, a
                            // maximum of 10 rejects any edge longer than 13.
                            if (Get3DLengthOf2DPolyEdge(testEdge) > Maximum3DEdgeLength * 1.3)
                            {
                                IsTooShort = true;
                                break;
                            }

                            if (!IsOkayPolyEdgePair(testEdge))
                            {
                                IsTooShort = true;
                                break;
                            }
                        }
                        if (IsTooShort)
                            break;
                    }
                }

                // The trial move is always undone here. The caller applies the chosen placement
                // through MoveVertexTo.
                pv.Point = pvPoint;
                other.Point = otherPoint;

                // If we succeeded in this try, we're done.
                if (!IsTooShort)
                {
                    closest = which;
                    return true;
                }
            }

            // If no try passed, closest still names the age-based fallback, with the same lamina
            // overrides, for callers that merge anyway.
            if (MyExtensionsQuadTess.GetAge(pv) < MyExtensionsQuadTess.GetAge(other))
                closest = 0;
            else if (MyExtensionsQuadTess.GetAge(other) < MyExtensionsQuadTess.GetAge(pv))
                closest = 1;
            else
                closest = 2;

            if (pv.IsLaminaVertex())
                closest = 0; // this vertex will stay in pl;ace

            if (other.IsLaminaVertex())
                closest = 1;   // this vertex will stay in pl;ace

            return false;
        }

        /// <summary>
        /// Sets the point directly without checking stretch. The stretch checks are made by the
        /// callers.
        /// </summary>
        private void SetPointWithNoStretchCheck(Polygon.IwPolyVertex pv, Core.IwVector3d p)
        {
            pv.Point = p;
        }

        /// <summary>
        /// Returns true when the face collapsed and should be deleted. It also returns false when
        /// the face has no PolyBrep. The edges that survive a collapse are added to edges so the
        /// caller can recheck them.
        /// </summary>
        private bool ReduceNumberOfEdgesOfFace(Polygon.IwPolyFace face, Core.IwTArray<Polygon.IwPolyEdge> edges)
        {
            bool deleteThisFace = false;
            if (face.PolyBrep == null)
                return deleteThisFace;

            Polygon.IwPolyEdge retainedEdge1;
            Polygon.IwPolyEdge retainedEdge2;
            Polygon.IwPolyEdge deletedEdge1;
            Polygon.IwPolyEdge deletedEdge2;

            face.PolyBrep.SqueezeFaceIfDegenerate(face, face.Tolerance, out deleteThisFace, out retainedEdge1, out retainedEdge2, out deletedEdge1, out deletedEdge2);

            if (deleteThisFace)
            {
                if (retainedEdge1 != null)
                {
                    edges.Add(retainedEdge1);
                    edges.Add(retainedEdge2);
                    // These edges' cached boundary lengths are cleared because the squeeze changed
                    // them.
                    ClearBoundaryEdgeLength(retainedEdge1);
                    ClearBoundaryEdgeLength(retainedEdge2);
                }

                if (deletedEdge1 != null)
                {
                    // Once we get rid of all of the laminae, remove the faces as 
                    // well on either side of the laminae.
                    if (deletedEdge1.IsStrut() || deletedEdge2.IsStrut())
                    {
                        Core.IwTArray<Polygon.IwPolyEdge> edgesToFix = new Core.IwTArray<Polygon.IwPolyEdge>();
                        bool retCode = deletedEdge1.PolyBrep.RemoveEdgeBetweenCoplanarFaces(deletedEdge1, false, edgesToFix);
                        ClearBoundaryEdgeLength(deletedEdge1);
                        ClearBoundaryEdgeLength(deletedEdge2);
                    }
                }
            }

            return deleteThisFace;
        }

        // Update an IwTArray that holds faces potentially in a degenerate 
        // state, because we added a zero-length edge along with a new loop.
        // Handling the antiparallel edges doesn't guarantee this, because
        // the added edge is not necessarily incident to the corner casualty
        // of the antiparallel condition. The added seam edge could be incident to 
        // a neighboring vertex, which would lead to a degenerate local situation if  
        // the corners are very close together.
        private void MergeVerticesAndCleanUpFaces(int closest, 
                                                  Polygon.IwPolyEdge polyEdge,
                                                  Polygon.IwPolyEdge seamEdge,
                                                  Core.IwTArray<Polygon.IwPolyFace> changedFaces, 
                                                  Core.IwTArray<Polygon.IwPolyEdge> newFarEdges)
        {
            // polyEdge and seamEdge must start at different vertices, or there is nothing to
            // merge.
            Core.IwAssert.IsTrue(polyEdge.StartVertex != seamEdge.StartVertex);

            Polygon.IwPolyVertex pv = polyEdge.StartVertex;
            Polygon.IwPolyVertex other = seamEdge.StartVertex;

            // Try to maintain the corners on boundaries that have been touched by angle processes.
            if (MyExtensionsQuadTess.GetAge(pv) < MyExtensionsQuadTess.GetAge(other))
            {
                pv = seamEdge.StartVertex;
                other = polyEdge.StartVertex;
            }

            // So, the faces to hold onto would be the incoming faces.
            // Move the vertex.
            MoveVertexTo(pv, other, closest);
            // The merged vertex keeps the lower of the two ages.
            MyExtensionsQuadTess.SetAge(pv, Math.Min(MyExtensionsQuadTess.GetAge(pv), MyExtensionsQuadTess.GetAge(other)));  // take the worst age of the two.

            Core.IwTArray<Polygon.IwPolyFace> retainedFaces = new Core.IwTArray<Polygon.IwPolyFace>();
            Core.IwTArray<Polygon.IwPolyEdge> pvEdges;
            Core.IwTArray<Polygon.IwPolyEdge> otherEdges;
            Polygon.IwPolyLoop poly;
            Polygon.IwPolyLoop loop;
            Core.IwTArray<Polygon.IwPolyEdge> duplicateEdges;
            Core.IwTArray<Polygon.IwPolyFace> duplicateFaces;
            
            // This is the adjacent case, where the edge after seamEdge ends at polyEdge's start.
            // It is glued on the face and the method returns early without the general merge
            // below.
            if (seamEdge.CCWPolyEdge.EndVertex == polyEdge.StartVertex)
            {
                // Adjacent edges.  Sew them up the other way.

                // need to mark which edges in the new faces were created at face edges, 
                // because these need to have their shortest projection checked.
                duplicateEdges = new Core.IwTArray<Polygon.IwPolyEdge>();
                duplicateFaces = new Core.IwTArray<Polygon.IwPolyFace>();

                bool addedOK = changedFaces.AddUnique(polyEdge.PolyFace);
                polyEdge.PolyBrep.GlueVerticesOnFaceWithCleanup(polyEdge, seamEdge, duplicateFaces, duplicateEdges);

                newFarEdges.Append(duplicateEdges);

                // Faces made duplicate by the glue leave both the changed list and the quad set.
                foreach (Polygon.IwPolyFace delFace in duplicateFaces)
                {
                    bool exists = changedFaces.DoesContainElement(delFace);
                    if (exists)
                    {
                        bool removeOK = changedFaces.RemoveElement(delFace);
                    }
                    RemoveQuad(delFace);
                }
                return;
            }

            // other edge processes

            // Two faces can be glued up at once, if they've both disappeared.
            
            Core.IwTArray<Polygon.IwPolyFace> commonFaces = new Core.IwTArray<Polygon.IwPolyFace>();

            // identify any faces that will be joined.
            pvEdges = new Core.IwTArray<Polygon.IwPolyEdge>();
            otherEdges = new Core.IwTArray<Polygon.IwPolyEdge>();

            pv.GetStartingPolyEdges(pvEdges);
            other.GetStartingPolyEdges(otherEdges);

            // Faces that touch both vertices are collected before the vertices are combined, while
            // their edges still separate them.
            int i = 0;
            while (i < pvEdges.Size)
            {
                Polygon.IwPolyFace pvPolyFace = pvEdges[i].PolyFace;
                
                int j = 0;
                while (j < otherEdges.Size)
                {
                    if (otherEdges[j].PolyFace == pvPolyFace)
                    {
                        bool addedCommon = commonFaces.AddUnique(pvPolyFace);
                    }
                    ++j;
                }

                ++i;
            }

            // The loops and faces are captured before combining, because combining rewires the
            // edges.
            poly = polyEdge.PolyLoop;
            Polygon.IwPolyFace polyPolyFace = poly.PolyFace;

            loop = seamEdge.PolyLoop;
            Polygon.IwPolyFace seamPolyFace = loop.PolyFace;

            polyEdge.PolyBrep.CombineCoincidentVertices(pv, other, false, true, newFarEdges, retainedFaces);

            // When the two edges lay on different faces, the CW links are crossed so the seam
            // loop's edges join polyEdge's loop. The seam loop is then emptied and disposed. If
            // the seam face has no loops left, it is deleted.
            if (polyPolyFace != seamPolyFace)
            {
                // We want to retain polyLoop, so switch it with seamEdge.
                Polygon.IwPolyEdge hold = polyEdge.CWPolyEdge;
                Polygon.IwPolyEdge hold2 = seamEdge.CWPolyEdge;
                polyEdge.CWPolyEdge = hold2;
                hold2.CCWPolyEdge = polyEdge;
                seamEdge.CWPolyEdge = hold;
                hold.CCWPolyEdge = seamEdge;
                
                // The loop list must be rebuilt from polyEdge after the links are crossed, before
                // the other loop is destroyed.
                poly.UpdateList(polyEdge, 0);
                loop.ClearList();
                loop.Notify(Core.IwNotifyOperation.DestructionNotification, null, null);
                loop.Dispose();

                Core.IwTArray<Polygon.IwPolyLoop> loops = new Core.IwTArray<Polygon.IwPolyLoop>();
                seamPolyFace.GetPolyLoops(loops);

                if (loops.Size == 0)
                    PolyBrep.DeletePolyFace(seamPolyFace, false, true, true);
            }
            
            foreach (Polygon.IwPolyFace cf in commonFaces)
            {
                bool addMore = retainedFaces.AddUnique(cf);
            }

            if (polyEdge.PolyFace != null)
            {
                bool addOldFace = retainedFaces.AddUnique(polyEdge.PolyFace);
            }

            // examine the resulting faces, deleting the troublesome ones
            for (int i2 = 0; i2 < retainedFaces.Size; ++i2)
            {
                Polygon.IwPolyFace keepFace = retainedFaces[i2];

                Core.IwTArray<Polygon.IwPolyEdge> newEdges = new Core.IwTArray<Polygon.IwPolyEdge>();
                bool keepThisFace = !ReduceNumberOfEdgesOfFace(keepFace, newEdges);
                if (keepThisFace)
                {
                    bool addOK = changedFaces.AddUnique(keepFace); 
                }
                else
                {
                    int index;
                    bool found = changedFaces.FindElement(keepFace, out index);
                    if (found)
                        changedFaces.RemoveAt(index, 1);

                    RemoveQuad(keepFace);
                    int added=newFarEdges.Append(newEdges);
                }
            }
        }

        /// <summary>
        /// Provide a vector from the start vertex of this pPolyEdge to its end
        /// </summary>
        private Core.IwVector3d EvaluateTangent(Polygon.IwPolyEdge edge)
        {
            // This is the unnormalised chord from start to end, so its length is the edge length.
            return (GetPoint(edge.EndVertex) - GetPoint(edge.StartVertex));
        }

        /// <summary>
        /// Return the closest point on the pPolyEdge to the provided pPoint
        /// </summary>
        private Core.IwVector3d EvaluateTangent(Polygon.IwPolyEdge pPolyEdge, Core.IwVector3d normal, out double t)
        {
            // t is measured in units of the full edge vector, so t = 0 is the start, t = 1 is the
            // end, and t = 0.5 is the midpoint. The result is not clamped to the edge.
            Core.IwVector3d StartPoint = GetPoint(pPolyEdge.StartVertex);
            Core.IwVector3d del2 = GetPoint(pPolyEdge.EndVertex) - StartPoint;

            // need the distance along the tangent, too
            Core.IwGeometryUtilities.LineClosestPoint(StartPoint, del2, normal, out t);

            return StartPoint + t*del2;
        }

        /// <summary>
        /// Project one end of a polyedge to the other
        /// </summary>
        private bool ProjectBoundary(Polygon.IwPolyEdge edge, double cornerAngle, out double ratio)
        {
            // Returns true when the ratio between the two edges meeting at this corner calls for
            // stretching a neighbour. Ratio is passed back either way. Ages decide which end is
            // treated as already moved. A negative cornerAngle means a convex corner.
            ratio = 1.0;
            
            // Ratios outside the range 0.4 to 2.5 count as out of balance.
            double maxRatio = 2.5;
            // Verify that it would be valid to do this: the two remaining edges 
            // around the corner need to be in acceptable ratios with each other
            Polygon.IwPolyEdge other_edge = edge.CWPolyEdge;

            // specifically, check the ratio between the two outgoing edges of
            // the corner to see whether it's acceptable
            // Determine which unaffected neighboring edge is the
            // right one to check our ratio against.  This is the neighboring edge
            // corresponding the end of the tangent to be moved. 

            if (cornerAngle < 0)
            {
                // corner is convex.
                if (MyExtensionsQuadTess.GetAge(edge.EndVertex) < MyExtensionsQuadTess.GetAge(other_edge.StartVertex))
                {
                    Polygon.IwPolyEdge retained_edge = other_edge.Radial.CCWPolyEdge;
                    Polygon.IwPolyEdge lost_edge = other_edge.CWPolyEdge.Radial.CCWPolyEdge;
                    Polygon.IwPolyVertex center_vertex = edge.EndVertex;

                    Core.IwVector3d retained_point = GetPoint(retained_edge.EndVertex);
                    Core.IwVector3d lost_point = GetPoint(lost_edge.EndVertex);
                    Core.IwVector3d center_point = GetPoint(center_vertex);

                    double retainedDist = center_point.DistanceBetween(retained_point);
                    double lostDist = center_point.DistanceBetween(lost_point);

                    if (retainedDist < lostDist)
                    {
                        // only the retained vertex will move.
                        // Verify that the vertex that's not moving is at least nearest to
                        // its neighbor post-facto.

                        Core.IwVector3d other_point = GetPoint(edge.CCWPolyEdge.EndVertex);
                        // The move is rejected if the unmoved vertex would not stay nearest its
                        // neighbour.
                        if (other_point.DistanceBetween(retained_point) > retainedDist)
                            return false;

                        // also - if this ratio is more than 2.5, it could cause this corner
                        // to be rejected in CanSafelyMove2.
                        double LocalTT;
                        Core.IwVector3d TT = EvaluateTangent(other_edge, center_point, out LocalTT);

                        // LocalTT is clamped to the range 0.5 to 0.8, so the ratio 1 - LocalTT
                        // falls between 0.2 and 0.5.
                        if (LocalTT < 0.5)
                            LocalTT = 0.5;
                        if (LocalTT > 0.8)
                            LocalTT = 0.8;

                        double localratio = (1.0 - LocalTT);

                        ratio = localratio;
                        return true;
                    }
                    else
                    {
                        // don't let this tangent move so that it's more than half as long as its neighbor.
                        Core.IwVector3d TT = EvaluateTangent(edge, retained_point, out double LocalTT);

                        // LocalTT is clamped to the range 0.2 to 0.5, so the ratio 1 / LocalTT
                        // falls between 2 and 5. For example, 0.25 gives 4.
                        if (LocalTT > 0.5)
                            LocalTT = 0.5;
                        if (LocalTT < 0.2)
                            LocalTT = 0.2;
                        ratio = 1.0 / LocalTT;
                        return true;
                    }
                }
                else
                {
                    if (MyExtensionsQuadTess.GetAge(edge.EndVertex) > MyExtensionsQuadTess.GetAge(other_edge.StartVertex))
                    {
                        // only the lost vertex will move.
                        Polygon.IwPolyEdge retained_edge = edge.Radial.CWPolyEdge;
                        Polygon.IwPolyEdge lost_edge = edge.CCWPolyEdge.Radial.CWPolyEdge;
                        Polygon.IwPolyVertex center_vertex = other_edge.StartVertex;

                        Core.IwVector3d retained_point = GetPoint(retained_edge.StartVertex);
                        Core.IwVector3d lost_point = GetPoint(lost_edge.StartVertex);
                        Core.IwVector3d center_point = GetPoint(center_vertex);

                        double retainedDist = center_point.DistanceBetween(retained_point);
                        double lostDist = center_point.DistanceBetween(lost_point);

                        if (retainedDist < lostDist)
                        {
                            // verify that the vertex that's not moving is at least nearest to
                            // its neighbor post-facto.

                            Core.IwVector3d other_point = GetPoint(other_edge.CWPolyEdge.StartVertex);
                            if (retained_point.DistanceBetween(other_point) > retainedDist)
                                return false;

                            // also - if this ratio is more than 2.5, it could cause this triangle
                            // to be rejected in CanSafelyMove2.
                            double LocalTT;
                            Core.IwVector3d TT = EvaluateTangent(edge, GetPoint(other_edge.StartVertex), out LocalTT);
                            if (LocalTT > 0.5)
                                LocalTT = 0.5;
                            if (LocalTT < 0.2)
                                LocalTT = 0.2;
                            ratio = 1.0 / LocalTT;
                            return true;
                        }

                        else
                        {
                            // don't let this tangent move less than half as long as its neighbor.
                            Core.IwVector3d TT = EvaluateTangent(other_edge, retained_point, out double LocalTT);
                            if (LocalTT < 0.5)
                                LocalTT = 0.5;
                            if (LocalTT > 0.8)
                                LocalTT = 0.8;
                            ratio = 1.0 - LocalTT;
                            return true;
                        }
                    }
                    else
                    { 
                        // neither end has moved.  Just take the ratio into account
                        double l1 = Get3DLengthOf2DPolyEdge(edge);
                        double l2 = Get3DLengthOf2DPolyEdge(edge.CWPolyEdge);
                        ratio = l1 / l2;
                        if (ratio > maxRatio || ratio < (1.0 / maxRatio))
                            return true;
                        return false;
                    }
                }
            }
            else  // concave
            {
                // the edge which has NOT moved needs to be at least as close as 
                // the edge which has already moved.

                // if only the start vertex has moved, and the other part remains equal
                // to its ratio, I can't foresee a case where it doesn't work.  Only must
                // be sure, iff an edge has moved, that its [x] it's no more than maxratio*
                // the stationary edge [y] and (z) it's at least as far from its neighbor
                // as the stationary edge.
                if (MyExtensionsQuadTess.GetAge(edge.EndVertex) < MyExtensionsQuadTess.GetAge(other_edge.StartVertex))
                {
                    // Verify that the vertex that's not moving is at least nearest to
                    // its neighbor post facto.
                    Core.IwVector3d otherPoint = GetPoint(other_edge.StartVertex);
                    double retainedDist;
                    Core.IwVector3d other_point = EvaluateTangent(edge, otherPoint, out retainedDist);

                    // A negative parameter means the projection falls behind the edge start, and
                    // such corners are skipped.
                    if (retainedDist < 0)
                        return false; // don't try this kind of corner.

                    // For example, a parameter of 0.3 gives a ratio of about 3.33, which is out of
                    // range, so this returns true.
                    ratio = 1.0 / retainedDist;
                    if (ratio > maxRatio || ratio < (1.0 / maxRatio))
                        return true;
                    return false;
                }
                else
                {
                    if (MyExtensionsQuadTess.GetAge(edge.EndVertex) > MyExtensionsQuadTess.GetAge(other_edge.StartVertex))
                    {
                        // only the second edge has moved.  Make sure that no stretch is exceeded.
                        double dist;

                        Core.IwVector3d other_point = EvaluateTangent(other_edge, GetPoint(edge.EndVertex), out dist);
                        // A parameter past 1 would make the ratio negative, so such corners are
                        // skipped.
                        if (dist > 1.0)
                            return false; // don't try this kind of corner.

                        ratio = 1.0 - dist;
                        if (ratio > maxRatio || ratio < (1.0 / maxRatio))
                            return true;
                        return false;
                    }
                    else
                    {
                        // Here's the usual, default case.  Project the smallness of the edges
                        // against each other first - necessary: the length of each edge determines
                        // [x] how much the face area is affected by the etension and [y] how much 
                        // its opposite side's maxangle is affected               

                        Core.IwVector3d T1 = EvaluateTangent(edge);
                        Core.IwVector3d T2 = EvaluateTangent(other_edge);
                        T2 = -T2;

                        T1.Unitize();
                        T2.Unitize();

                        Core.IwVector3d T = (T1 + T2);
                        // The sum vanishes when the two unit tangents cancel, which leaves no
                        // bisector to project onto.
                        if (T.LengthSquared() < 1e-24)
                            return false; // ignore this case.

                        T.Unitize();

                        Core.IwVector3d originPoint = GetPoint(edge.StartVertex);
                        Core.IwGeometryUtilities.LineClosestPoint(originPoint, T, GetPoint(edge.EndVertex), out double testPV1);

                        Core.IwGeometryUtilities.LineClosestPoint(originPoint, T, GetPoint(other_edge.StartVertex), out double testPV2);

                        // The second projection is expected to lie ahead of the corner along the
                        // bisector.
                        if (testPV2 < 0)
                            Core.IwAssert.Fails();

                        ratio = testPV1 / testPV2;

                        if (ratio > maxRatio || ratio < (1.0 / maxRatio))
                            return true;
                        return false;
                    }
                }
            }
        }

        // The main workhorse processing method.
        // When it is cruising over a face, it checks whether the n sides are all good.  Not
        // going for perfection, just keeping things from getting out of hand.

        private bool TryBoundaryMoveVertex(Polygon.IwPolyEdge polyedge, 
                                           bool onlyChecking, 
                                           double cornerAngle, 
                                           Core.IwTArray<Polygon.IwPolyFace> changedFaces, 
                                           Core.IwTArray<Polygon.IwPolyVertex> changedTangents, 
                                           Core.IwTArray<Polygon.IwPolyEdge> passedEdges, 
                                           Core.IwTArray<Polygon.IwPolyEdge> newFarEdges,
                                           bool PermitTooShortEdges = false)
        {
            // The output lists are cleared on every call, including recursive ones, so each call
            // reports only its own changes.
            changedTangents.ReSet();
            passedEdges.ReSet();
            newFarEdges.ReSet();
            
            // Keep track of how many recursive moves have been made.
            // This is global to this process.

            m_iBoundaryMoveCallCount++;
            if (m_iBoundaryMoveCallCount > 1000)
                return false;

            // Keep track of what the angle is between the two edges bounding the corner.
            // This is often a handy indicator for parameter stretching.

            Core.IwVector3d return_value = polyedge.CCWVector;
            double test_ratio;

            double angleInDegrees = return_value.AngleBetweenInDegrees(polyedge.CWPolyEdge.CWVector);

            if (ProjectBoundary(polyedge, cornerAngle, out test_ratio))
            {
                // Stretch one of the neighboring edges, to maintain a ratio of >=2.5 between
                // tangent lengths, thereby preventing radical stretching.
                if (test_ratio > 1.0)
                {
                    // only make the stretching if this edge is loose and not on the boundary.
                    if (polyedge.Radial != null)
                    {
                        AddMoreIfLoose(changedFaces, polyedge.Radial, null, false);
                    }
                }
                else
                {
                    if (polyedge.CWPolyEdge.Radial != null)
                    {
                        AddMoreIfLoose(changedFaces, polyedge.CWPolyEdge.Radial, null, false);
                    }
                }
            }

            Polygon.IwPolyEdge edge2 = polyedge.CCWPolyEdge;

            changedTangents.Add(polyedge.CCWPolyEdge.StartVertex);

            Polygon.IwPolyEdge seamEdge = polyedge.CWPolyEdge;
            Polygon.IwPolyVertex seamEndCorner = polyedge.EndVertex;
            Polygon.IwPolyVertex seamStartCorner = seamEdge.StartVertex;

            // Special case ==  the polyEdge is the whole boundary of a polyface.
            // Try getting rid of it.
            if (seamEndCorner == seamStartCorner)
            {
                if (polyedge.PolyFace.GetPolyEdges().Size == 2)
                {
                    polyedge.PolyFace.PolyBrep.SqueezeFaceIfDegenerate(polyedge.PolyFace, polyedge.Tolerance, out bool sameFace, out Polygon.IwPolyEdge retained, out Polygon.IwPolyEdge deleted1, out Polygon.IwPolyEdge deleted2, out Polygon.IwPolyEdge deleted3);
                }

                return false;   
            }

            Core.IwAssert.IsTrue(seamEndCorner != seamStartCorner);

            Polygon.IwPolyVertex otherCorner = seamEdge.CWPolyEdge.StartVertex;

            int closest;
            // The merge runs even if this returns false, using the fallback placement it reports
            // in closest.
            bool moveSucceeded = MoveVertexTo2(false, polyedge.EndVertex, seamEdge.StartVertex, out closest);

            MergeVerticesAndCleanUpFaces(closest, polyedge.CCWPolyEdge, seamEdge, changedFaces, newFarEdges);

            // The walk carries on along the boundary only when the merge produced more than one
            // new far edge and at least one changed face.
            if (newFarEdges.Size > 1)
            {
                if (changedFaces.Size > 0)
                {
                    if (!edge2.IsDisposed)
                    {
                        if (edge2.IsWire())
                            return true;
                        
                        Core.IwVector3d GG = Raise_Angular_Side(edge2, out bool TooShort);
                        if (TooShort)
                        {
                            // When edge2 closes back on its own CW neighbour, the whole face is
                            // squeezed. The raise is then retried from the next edge, and a second
                            // failure throws.
                            if (edge2.EndVertex == edge2.CWPolyEdge.StartVertex)
                            {
                                Core.IwAssert.Message("Attempting to squeeze off an entire polyface");
                                Polygon.IwPolyEdge hold = edge2.CCWPolyEdge;
                                PolyBrep.SqueezeEdge(edge2, edge2.EndVertex, false, true);
                                edge2 = hold;

                                GG = Raise_Angular_Side(edge2, out TooShort);
                                if (TooShort)
                                {
                                    Core.IwAssert.Message("Looks like a bad Raise process on Angular Side");
                                    Core.IwAssert.Throw(Core.IwThrowExceptions.ComputationError);
                                }
                            }
                        }

                        Core.IwTArray<Polygon.IwPolyEdge> edges = new Core.IwTArray<Polygon.IwPolyEdge>();
                        if (SetNextLength2(edge2, GG, edges, true, onlyChecking, out double t, out bool hitStopAngle, out bool too_short))
                        {
                            Core.IwTArray<Polygon.IwPolyVertex> changedTangents2 = new Core.IwTArray<Polygon.IwPolyVertex>();
                            Core.IwTArray<Polygon.IwPolyEdge> passedEdges2 = new Core.IwTArray<Polygon.IwPolyEdge>();
                            Core.IwTArray<Polygon.IwPolyEdge> farEdges2 = new Core.IwTArray<Polygon.IwPolyEdge>();

                            // Setting the next length may dispose edge2. In that case the work
                            // done so far is kept.
                            if (edge2.IsDisposed)
                                return true;

                            // This recursion moves the next corner, using the parameter from
                            // SetNextLength2 as its corner angle. A failed recursive call still
                            // counts as success here.
                            if (!TryBoundaryMoveVertex(edge2, onlyChecking, t, changedFaces, changedTangents2, passedEdges2, farEdges2, PermitTooShortEdges))
                                return true;

                            // Don't keep checking angle edges that turned out to be bad

                            for (int i = 0; i < passedEdges.Size; ++i)
                            {
                                foreach (Polygon.IwPolyEdge test_edge in farEdges2)
                                {
                                    if (test_edge == passedEdges[i])
                                    {
                                        // Stepping the index back keeps the next element from
                                        // being skipped after a removal.
                                        passedEdges.RemoveAt(i--);
                                        break;
                                    }
                                }
                            }

                            // Consolidate all lists of faces so far changed, all tangents that were moved, and the
                            // set of edges that are no longer correct.

                            int included_edges = newFarEdges.Append(farEdges2);
                            int included_changed_vertices = changedTangents.Append(changedTangents2);
                            int included_passed_edges = passedEdges.Append(passedEdges2);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Vertices of valence two that are not on a boundary and carry no lamina are merged at
        /// their midpoint with the previous vertex. Faces with more than five edges are skipped.
        /// </summary>
        private void RatioCheckPolyFace(Polygon.IwPolyFace face)
        {
            // Polyfaces that aren't quads is real weird
            if (face.GetNumberOfPolyEdges() > 5)
                return;

            Core.IwTArray<Polygon.IwPolyEdge> edges = new Core.IwTArray<Polygon.IwPolyEdge>();
            foreach (Polygon.IwPolyEdge pe in face.GetPolyEdges())
            {
                if (pe.IsDisposed)
                    continue;

                if (pe.Radial == null)
                    continue;

                pe.StartVertex.GetStartingPolyEdges(edges);

                // don't mess with a vertex that has a branchOff lamina.
                int lca = 0;
                foreach (Polygon.IwPolyEdge edge in edges)
                    if (edge.IsLamina())
                        ++lca;
                if (lca != 0)
                    continue;

                // Only a vertex with exactly two outgoing edges is merged, since it adds a corner
                // without adding structure.
                if (edges.Size == 2)
                {
                    Polygon.IwPolyFace common_face = pe.Radial.PolyFace;

                    Core.IwTArray<Polygon.IwPolyFace> changedFaces = new Core.IwTArray<Polygon.IwPolyFace>();
                    Core.IwTArray<Polygon.IwPolyEdge> newEdges = new Core.IwTArray<Polygon.IwPolyEdge>();

                    MergeVerticesAndCleanUpFaces(2, pe.CCWPolyEdge, pe, changedFaces, newEdges);
                }
            }
        }
        
        /// <summary>
        /// Sorts the changed faces. Faces with fewer than 3 edges trigger a pass that removes
        /// degenerate faces. Faces with 3 or 4 edges become quads, and their vertices are queued
        /// for straightening. Faces with 5 or more edges stay in changedFaces for the next pass.
        /// </summary>
        private void FindAndFixBoundaryEdgeAntiparallels(Core.IwTArray<Polygon.IwPolyFace> changedFaces)
        {
            Core.IwTArray<Polygon.IwPolyEdge> workspace_edges = new Core.IwTArray<Polygon.IwPolyEdge>();
            Core.IwTArray<Polygon.IwPolyFace> moreFaces = new Core.IwTArray<Polygon.IwPolyFace>();
            bool addedNewFace = false;
            Core.IwTArray<Polygon.IwPolyVertex> changed_tangents = new Core.IwTArray<Polygon.IwPolyVertex>();
            Core.IwTArray<Polygon.IwPolyFace> gluedUpFaces = new Core.IwTArray<Polygon.IwPolyFace>();
            
            foreach (Polygon.IwPolyFace face in changedFaces)
            {
                RatioCheckPolyFace(face);

                // The ratio check can merge vertices and dispose this face, so the face is tested
                // again afterwards.
                if (face.IsDisposed)
                    continue;

                face.GetPolyEdges(workspace_edges);

                int numEdges = workspace_edges.Size;
                if (numEdges < 3)
                {
                    gluedUpFaces.Add(face);
                    continue;
                }
                else if (numEdges < 5)
                {
                    AddQuad(face);
                    addedNewFace = true;

                    foreach (Polygon.IwPolyEdge pe in workspace_edges)
                        changed_tangents.Add(pe.StartVertex);

                    continue;
                }

                moreFaces.Add(face);    
            }

            if (gluedUpFaces.Size > 0)
                PolyBrep.RemoveDegenerateFaces(0.0);

            // From here on, changedFaces holds only the faces that still have five or more edges.
            changedFaces.ReSet();
            int added = changedFaces.Append(moreFaces);

            // straighten out any boundary edges that we straightened out over blocked boundary edges earlier.
            if (addedNewFace)
                StraightenTanges(changed_tangents, SmoothingVertexLevels, false);
        }
    }
}
