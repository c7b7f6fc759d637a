using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// A boundary representation that represents 3D geometry as polygonal (flat sided) faces
    /// </summary>
    public partial class IwPolyBrep : IwListOwner, System.Runtime.Serialization.ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// Removes the edge and merges the two faces two faces across the edge should the faces 
        /// be coplanar.
        /// </summary>
        /// <param name="pPolyEdge">the edge to remove</param>
        /// <param name="bForceRemovalEvenIfNotCoplanar">should the edge be removed even if the faces are not coplanar</param>
        /// <param name="optRemovedEdges">if not null return the edges removed</param>
        /// <returns></returns>
        public bool RemoveEdgeBetweenCoplanarFaces(IwPolyEdge pPolyEdge, bool bForceRemovalEvenIfNotCoplanar, IwTArray<IwPolyEdge> optRemovedEdges)
        {
            IwPolyFace survivingFace;
            IwVector3d averageNormal = pPolyEdge.PolyFace.GetNormal();
            return RemoveEdgeBetweenCoplanarFaces(pPolyEdge, bForceRemovalEvenIfNotCoplanar, averageNormal, optRemovedEdges, out survivingFace);     
        }

        /// <summary>
        /// Removes the edge and merges the two faces two faces across the edge should the faces 
        /// be coplanar.
        /// 
        /// Otherwise at least the adjacent faces are CW (Clock Wise) / CCW (Counter Clock Wise).  
        /// oriented possibly removing the edge.
        /// </summary>
        /// <param name="pPolyEdge">the edge to remove</param>
        /// <param name="optRemovedEdges">if not null return the edges removed</param>
        /// <returns></returns>
        public bool RemoveEdgeBetweenCoplanarFaces(IwPolyEdge pPolyEdge, bool bForceRemovalEvenIfNotCoplanar, IwVector3d averageNorm, IwTArray<IwPolyEdge> optRemovedEdges, out IwPolyFace survivingFace, bool forceDeleteOfPolyEdgeFace = false)
        {
            if (optRemovedEdges != null)
                optRemovedEdges.ReSet();

            survivingFace = null;
            if (pPolyEdge == null)
                return false;

            IwPolyEdge pRadialEdge = pPolyEdge.Radial;
            if (pRadialEdge == null)
                return false;

            IwPolyLoop pLoop1 = pPolyEdge.PolyLoop;
            IwPolyLoop pLoop2 = pRadialEdge.PolyLoop;
            if (pLoop1 == null || pLoop2 == null)
                return false;

            if (!forceDeleteOfPolyEdgeFace)
            {
                // When the caller does not force which face is deleted, swap so that pPolyEdge
                // lies in the loop with fewer edges; that loop is the one dissolved into the
                // other, so the larger boundary keeps its identity.
                if (pPolyEdge.PolyLoop.ListCount > pRadialEdge.PolyLoop.ListCount)
                {
                    // Swap order. We're keeping the smallest polyfaces' boundary  (measured as
                    // the number of polys in the boundary).

                    IwPolyEdge temp = pPolyEdge;
                    pPolyEdge = pRadialEdge;
                    pRadialEdge = temp;
                }
            }

            if (!pPolyEdge.IsManifold())
                return false;

            IwPolyFace pPFace1 = pPolyEdge.PolyFace;
            IwPolyFace pPFace2 = pRadialEdge.PolyFace;
            if (pPFace1 == null || pPFace2 == null)
                IwAssert.Fails();

            // Notify both edges before monkeying with connectivity.
            pPolyEdge.Notify(IwNotifyOperation.DestructionNotification, null, null);
            pRadialEdge.Notify(IwNotifyOperation.DestructionNotification, null, null);

            IwVector3d planeNormal;
            planeNormal = new IwVector3d();

            pPFace1.GetNormal(false, false, out planeNormal);

            if (bForceRemovalEvenIfNotCoplanar)
            {
                // With forced removal the caller's average normal replaces the face normal, and
                // the coplanarity tests below are skipped entirely.
                planeNormal = averageNorm;
            }

            IwVector3d origin = pPFace1.GetPoint(false);

            double rlMaxOutOfPlaneDelta1 = 0, rlMaxOutOfPlaneDelta2 = 0;

            IwExtent3d extents1, extents2;

            extents1 = new IwExtent3d();
            extents2 = new IwExtent3d();

            // Okay -- now figure out, if the loops are coplanar
            if (pPFace1 != pPFace2 && !bForceRemovalEvenIfNotCoplanar)
            {
                IwVector3d planeNormal2;
                planeNormal2 = new IwVector3d();

                pPFace2.GetNormal(false, false, out planeNormal2);

                IwVector3d origin2 = pPFace2.GetPoint(false);

                double tol1, tol2;
                tol1 = pPFace1.Tolerance;
                tol2 = pPFace2.Tolerance;

                IwVector3d distanceToFace2 = origin2 - origin;
                // Distance of the second face's reference point from the first face's plane,
                // measured along the first normal.
                double absDistanceToFace2 = Math.Abs(distanceToFace2.Dot(planeNormal));

                // First we'll do a quick check - are the face points within tolerance of 
                // the other plane ?
                if (absDistanceToFace2 > tol1 || absDistanceToFace2 > tol2)
                    return false;

                // A squared length above 1.1 rejects a normal that did not come back normalised;
                // the angle and distance tests below assume unit normals.
                if (planeNormal.LengthSquared() > 1.1 || planeNormal2.LengthSquared() > 1.1)
                    return false;

                double angle;
                planeNormal.AngleBetweenInRadians(planeNormal2, out angle);

                // 0.001 degrees is about 1.75e-5 radians, so only faces whose normals nearly
                // coincide are merged.
                if (angle > IwMath.DegreesToRadians(0.001))
                    return false;

                IwVector3d pointAtFirstEdgeStartV = pPolyEdge.StartPoint;
                
                IwTArray<IwPolyEdge> pptLoopEdges = IwPolyEdge.Bin.RecycleArray();
                try
                {
                    // The pooled array is refilled for each face, so its size is read again before
                    // the second loop.
                    pPFace1.GetPolyEdges(pptLoopEdges);

                    int numTotalPolyEdges = pptLoopEdges.Size;
                    for (int i = 0; i < pptLoopEdges.Size; i++)
                    {
                        IwVector3d point1 = pptLoopEdges[i].StartPoint;
                        IwVector3d distanceToOtherFacePlaneP1 = point1 - origin2;
                        extents1.AddPoint3d(point1);

                        double absDist1 = Math.Abs(distanceToOtherFacePlaneP1.Dot(planeNormal2));
                        // The per-vertex limit is a hundredth of the face tolerance. With a
                        // tolerance of 0.01, a vertex 0.0002 off the other plane already stops the
                        // merge. The largest accepted offset is kept as the merged face's
                        // deviation.
                        if (absDist1 > tol1 / 100.0)
                        {
                            // We're not lining either face up nicely so we will be quitting the 
                            // procedure and return false.  Being this is a tight tolerance most 
                            // of the time it is a problem with one face is too far away and can 
                            // be the result of two adjacent coplanar faces being slightly 
                            // non-coplanar in relation to each other 
                            return false;
                        }
                        else if (absDist1 > rlMaxOutOfPlaneDelta1)
                            rlMaxOutOfPlaneDelta1 = absDist1;
                    }

                    pPFace2.GetPolyEdges(pptLoopEdges);
                    int numTotalPolyEdges2 = pptLoopEdges.Size;
                    for (int i = 0; i < pptLoopEdges.Size; i++)
                    {
                        IwVector3d point2 = pptLoopEdges[i].StartPoint;
                        IwVector3d distanceToOtherFacePlaneP2 = point2 - origin;
                        // The bounding boxes gathered here later decide which face survives. They
                        // stay empty when the coplanarity block is skipped.
                        extents2.AddPoint3d(point2);

                        double absDist2 = Math.Abs(distanceToOtherFacePlaneP2.Dot(planeNormal));
                        if (absDist2 > tol2 / 100.0)
                        {
                            // We're not lining either face up nicely so we will be quitting the 
                            // procedure and return false.  Being this is a tight tolerance most 
                            // of the time it is a problem with one face is too far away and can 
                            // be the result of two adjacent coplanar faces being slightly 
                            // non-coplanar in relation to each other 
                            return false;
                        }
                        else if (absDist2 > rlMaxOutOfPlaneDelta2)
                            rlMaxOutOfPlaneDelta2 = absDist2;
                    }
                }
                finally
                {
                    // The pooled array goes back to the bin on every path, including the early
                    // false returns inside the loop.
                    IwPolyEdge.Bin.RecycleArray(pptLoopEdges);
                }
            }

            IwPolyLoop pLoop;
            IwPolyLoop pOtherLoop;

            pLoop = pPolyEdge.PolyLoop;
            pOtherLoop = pRadialEdge.PolyLoop;
            // Both half-edges can lie in one loop. Removing the edge then splits that loop in two
            // instead of joining two faces.
            if (pLoop == pOtherLoop)
            {
                if (pLoop.Orientation == IwOrientationType.SameOrientation)
                {
                    if (bForceRemovalEvenIfNotCoplanar)
                    {
                        planeNormal = averageNorm;
                    }

                    else
                    {
                        // For an outer loop the orientation test below needs the face normal. With
                        // forced removal the caller's average normal is used instead.
                        planeNormal = pPFace1.GetNormal(true);
                    }
                }
            }

            // Now make the changes.
            bool bPolyEdgeOfStrugWireOrLaminaFace = pPolyEdge.IsStrut();
            bool bRadialEdgeOfStrugWireOrLaminaFace = pRadialEdge.IsStrut();
            IwPolyEdge pNextEdge1 = pPolyEdge.CWPolyEdge;
            IwPolyEdge pNextEdge2 = pPolyEdge.CCWPolyEdge;
            IwPolyEdge pOtherNextEdge1 = pRadialEdge.CWPolyEdge;
            IwPolyEdge pOtherNextEdge2 = pRadialEdge.CCWPolyEdge;
           
            IwPolyVertex pVertex = pPolyEdge.StartVertex;
            pVertex.RemovePolyEdge(pPolyEdge);
            IwPolyVertex pOtherVertex = pRadialEdge.StartVertex;
            pOtherVertex.RemovePolyEdge(pRadialEdge);

        
            // The removed half-edges are only recorded here. They are recycled a few lines below,
            // so callers must treat the references as stale.
            if (optRemovedEdges != null)
            {
                // Add the edges for removal to the list, but no need to actually remove them
                // from the loops just yet because that would cause recalculation and we should try
                // to minimize the number of calcs.
                optRemovedEdges.Add(pPolyEdge);
                optRemovedEdges.Add(pRadialEdge);
            }

            pLoop.Remove(pPolyEdge);
            pOtherLoop.Remove(pRadialEdge);

            // The loop will reconnect the edge prior to destroying the edge.  
            // Need to fix these connections as we will no longer be actually deleting the edge 
            // though it should still remain to track the hard and shared edge data..
            pNextEdge1.NextListNode = pOtherNextEdge2;
            pOtherNextEdge2.PreviousListNode = pNextEdge1;

            pNextEdge2.PreviousListNode = pOtherNextEdge1;
            pOtherNextEdge1.NextListNode = pNextEdge2;
            
            IwPolyEdge.Recycle(pPolyEdge);
            IwPolyEdge.Recycle(pRadialEdge);

            if (pLoop == pOtherLoop)
            {
                survivingFace = pPFace1;

                // When both half-edges are struts the loop held only this edge pair. Vertices left
                // with no edges are deleted along with the loop.
                if (bPolyEdgeOfStrugWireOrLaminaFace && bRadialEdgeOfStrugWireOrLaminaFace)
                {
                    // If this is a lamina loop (it is actually a struggling wire on a lamina)
                    // with only this edge then it can be removed.
                    if (pVertex.EdgeList == null)
                        DeleteStandalonePolyVertex(pVertex);
                    if (pOtherVertex.EdgeList == null)
                        DeleteStandalonePolyVertex(pOtherVertex);
                    pLoop.Dispose();
                    return true;
                }
                else if (bPolyEdgeOfStrugWireOrLaminaFace)
                {
                    if (pVertex.EdgeList == null)
                        DeleteStandalonePolyVertex(pVertex);
                    // Only pPolyEdge was a strut, so its dangling vertex can go, and the loop is
                    // re-anchored on an edge that still exists.
                    pLoop.UpdateList(pNextEdge2);
                    return true;
                }
                else if (bRadialEdgeOfStrugWireOrLaminaFace)
                {
                    if (pOtherVertex.EdgeList == null)
                        DeleteStandalonePolyVertex(pOtherVertex);
                    pLoop.UpdateList(pNextEdge1);
                    return true;
                }

                // There must be another pLoop full of stuff in this case which can't be orphaned.
                // So, go ahead an copy the other loop into its own loop
                IwPolyLoop pNewLoop = new IwPolyLoop(null);
                pNewLoop.SetOrientation(IwOrientationType.OppositeOrientation);
                pNewLoop.m_bClosed = false;
                pNewLoop.UpdateList(pNextEdge1);
                pLoop.UpdateList(pNextEdge2);
                
                    
                pLoop.m_bClosed = false;

                if (pLoop.Orientation == IwOrientationType.SameOrientation)
                {
                    IwOrientationType ePolyLoopOrientationType, eNewLoopOrientationType;

                    // Now pLoop is a possibly new pLoop created from the other pLoop.
                    // So, its possible orientation might be unknown.
                    double rlVol, rlNewVol;
                    // Each piece's orientation is computed against the plane normal. Exactly one
                    // piece may be the outer boundary.
                    pNewLoop.ComputeLoopOrientation(planeNormal, out eNewLoopOrientationType, out rlNewVol);
                    pLoop.ComputeLoopOrientation(planeNormal, out ePolyLoopOrientationType, out rlVol);

                    // Okay -- need to determine which of the loops is positively oriented
                    // note -- the two loops cannot have the same orientation
                    if (ePolyLoopOrientationType == eNewLoopOrientationType)
                    {
                        #region IwAssertions
                        if (eNewLoopOrientationType == IwOrientationType.UnknownOrientation)
                        {
                            // Here the problem is that the loops are of such low 
                            // order that we cannot discern the exact orientation.
                            // Instead is there two versus one straight segment
                            // connecting again the same vertex ?
                            if (rlNewVol > rlVol)
                            {
                                eNewLoopOrientationType = IwOrientationType.SameOrientation;
                                ePolyLoopOrientationType = IwOrientationType.OppositeOrientation;
                            }
                            else
                            {
                                eNewLoopOrientationType = IwOrientationType.OppositeOrientation;
                                ePolyLoopOrientationType = IwOrientationType.SameOrientation;
                            }
                        }
                        else if (Math.Abs(rlNewVol) > Math.Abs(rlVol))
                            ePolyLoopOrientationType = IwMath.ReverseOrientation(ePolyLoopOrientationType);
                        else
                            eNewLoopOrientationType = IwMath.ReverseOrientation(eNewLoopOrientationType);
                        #endregion IwAssertions
                    }

                    if (ePolyLoopOrientationType == IwOrientationType.SameOrientation || eNewLoopOrientationType == IwOrientationType.OppositeOrientation)
                    {
                        pLoop.m_bClosed = true;

                        if (eNewLoopOrientationType == IwOrientationType.SameOrientation)
                            IwAssert.Fails();

                        // The existing loop stays the outer boundary, and the new loop is added
                        // after it as a hole.
                        pPFace1.PostInsert(pNewLoop);

                        if (eNewLoopOrientationType == IwOrientationType.OppositeOrientation)
                            pNewLoop.m_bClosed = true;
                    }
                    else if (eNewLoopOrientationType == IwOrientationType.SameOrientation || ePolyLoopOrientationType == IwOrientationType.OppositeOrientation)
                    {
                        pNewLoop.m_bClosed = true;

                        if (ePolyLoopOrientationType == IwOrientationType.SameOrientation)
                            IwAssert.Fails();

                        // The new loop becomes the outer boundary, so orientations are swapped and
                        // it is inserted in front of the old loop.
                        pNewLoop.SetOrientation(IwOrientationType.SameOrientation);
                        pLoop.SetOrientation(IwOrientationType.OppositeOrientation);
                        pPFace1.PreInsert(pNewLoop);

                        if (ePolyLoopOrientationType == IwOrientationType.OppositeOrientation)
                            pLoop.m_bClosed = true;
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
                else
                    pPFace1.PostInsert(pNewLoop);

                return true;
            }

            // The deviation recorded on each face can only grow, reflecting how far off-plane the
            // merged vertices were.
            if (pPFace2 != null)
                pPFace2.m_dMaxDeviation = Math.Max(pPFace2.m_dMaxDeviation, rlMaxOutOfPlaneDelta2);
            pPFace1.m_dMaxDeviation = Math.Max(pPFace1.m_dMaxDeviation, rlMaxOutOfPlaneDelta1);

            // pOtherLoop is re-anchored on a surviving edge before pLoop is cleared, because the
            // spliced cycle now belongs to it.
            pOtherLoop.UpdateList(pNextEdge2);

            // Now remove or join the loops
            IwPolyFace pPFace = null;
            // Two outer loops are joined: one face absorbs all loops of the other, and the face
            // with the longer box diagonal survives.
            if (pOtherLoop.Orientation == IwOrientationType.SameOrientation && pLoop.Orientation == IwOrientationType.SameOrientation)
            {
                IwPolyFace pPFaceToDelete = pLoop.PolyFace;
                pPFace = pOtherLoop.PolyFace;
                // Keep which every face has the greater dimension by default (measured as length
                // of corner to corner diagonal ).
                if (!forceDeleteOfPolyEdgeFace)
                {
                    if (extents1.DiagonalVector.Length() > extents2.DiagonalVector.Length())
                    {
                        pPFaceToDelete = pPFace;
                        pPFace = pLoop.PolyFace;
                    }
                }

                // The merge notice goes out while both faces still exist.
                pPFace.Notify(IwNotifyOperation.MergeNotification, pPFaceToDelete, pPFace);

                // Remove the loop and then we can transfer its loops over.
                IwTArray<IwPolyLoop> pptLoops = IwPolyLoop.Bin.RecycleArray();
                try
                {
                    // pLoop's edges now belong to pOtherLoop, so the list is cleared first;
                    // disposing it otherwise would touch those edges.
                    pLoop.ClearList();
                    pLoop.Notify(IwNotifyOperation.DestructionNotification, null, null);
                    pLoop.Dispose();

                    pPFaceToDelete.GetPolyLoops(pptLoops);
                    for (int nl = 0; nl < pptLoops.Size; nl++)
                    {
                        IwPolyLoop pCurrentPolyLoop = pptLoops[nl];
                        pPFaceToDelete.Remove(pCurrentPolyLoop);
                        pPFace.PostInsert(pCurrentPolyLoop);
                    }
                    pPFaceToDelete.Notify(IwNotifyOperation.DestructionNotification, null, null);
                    pPFaceToDelete.Dispose();
                }
                finally
                {
                    IwPolyLoop.Bin.RecycleArray(pptLoops); 
                }
            }
            else if (pOtherLoop.Orientation == IwOrientationType.OppositeOrientation)
            {
                if (pLoop.Orientation != IwOrientationType.SameOrientation)
                    IwAssert.Fails();
                pPFace = pOtherLoop.PolyFace;
                IwPolyFace pPFaceToDelete = pLoop.PolyFace;
                pPFace.Notify(IwNotifyOperation.MergeNotification, pPFaceToDelete, pPFace);

                // Remove the loop and then we can transfer its loops over.
                IwTArray<IwPolyLoop> pptLoops = new IwTArray<IwPolyLoop>(32);
                pLoop.ClearList();
                pLoop.Notify(IwNotifyOperation.DestructionNotification, null, null);
                pLoop.Dispose();

                pPFaceToDelete.GetPolyLoops(pptLoops);
                for (int nl = 0; nl < pptLoops.Size; nl++)
                {
                    IwPolyLoop pCurrentPolyLoop = pptLoops[nl];
                    pPFaceToDelete.Remove(pCurrentPolyLoop);
                    pPFace.PostInsert(pCurrentPolyLoop);
                }
                pPFaceToDelete.Notify(IwNotifyOperation.DestructionNotification, null, null);
                pPFaceToDelete.Dispose();
            }
            else if (pLoop.Orientation == IwOrientationType.OppositeOrientation)
            {
                if (pOtherLoop.Orientation != IwOrientationType.SameOrientation)
                    IwAssert.Fails();
                pPFace = pLoop.PolyFace;

                IwPolyFace pPFaceToDelete = pOtherLoop.PolyFace;
                pPFace.Notify(IwNotifyOperation.MergeNotification, pPFaceToDelete, pPFace);

                // Remove the loop and then we can transfer its loops over.
                IwTArray<IwPolyLoop> pptLoops = new IwTArray<IwPolyLoop>(32);
                pLoop.ClearList();
                pLoop.Notify(IwNotifyOperation.DestructionNotification, null, null);
                pLoop.Dispose();

                pPFaceToDelete.GetPolyLoops(pptLoops);
                for (int nl = 0; nl < pptLoops.Size; nl++)
                {
                    IwPolyLoop pCurrentPolyLoop = pptLoops[nl];
                    // Loops moved from the deleted face into the face whose hole was joined become
                    // holes of the surviving face.
                    pCurrentPolyLoop.SetOrientation(IwOrientationType.OppositeOrientation);
                    pPFaceToDelete.Remove(pCurrentPolyLoop);
                    pPFace.PostInsert(pCurrentPolyLoop);
                }

                pPFaceToDelete.Notify(IwNotifyOperation.DestructionNotification, null, null);
                pPFaceToDelete.Dispose();
            }

            survivingFace = pPFace;
            return true;
        }

        /// <summary>
        /// Collapses a triangle-like face with three or more edges. It squeezes out an edge shorter
        /// than the tolerance, or otherwise moves the vertex after the longest edge onto that edge
        /// when it lies within the tolerance. Returns false for faces with under three edges or an
        /// unnormalised normal.
        /// </summary>
        public static bool my_test_and_collapse_triangle(IwPolyBrep pPBrep,
                                                            IwPolyFace pPFace,
                                                            double dTolerance)
        {
            //  First get the edges and check that this is a true (non-convex) triangle
            IwTArray<IwPolyEdge> pEdges = new IwTArray<IwPolyEdge>();
            pPFace.GetPolyEdges(pEdges);
            int nNumPolyEdges = pEdges.Size;
            IwVector3d normal = new IwVector3d();
            pPFace.GetNormal(false, false, out normal);
            if (nNumPolyEdges < 3 || normal.LengthSquared() > 1.1)
                return false;

            int nShortestEdgeIndex = 999999;
            int nLongestEdgeIndex = 999999;

            double dShortestEdgeLength = 1.7976931348623158e+307;
            double dLongestEdgeLength = -1.7976931348623158e+307;
            for (int i = 0; i < nNumPolyEdges; i++)
            {
                double t = pEdges[i].Length();
                if (t < dShortestEdgeLength)
                {
                    dShortestEdgeLength = t;
                    nShortestEdgeIndex = i;
                }

                if (t > dLongestEdgeLength)
                {
                    dLongestEdgeLength = t;
                    nLongestEdgeIndex = i;
                }
            }

            IwPolyEdge pLengthenEdge = null;
            // If one of the edges is shorter than the tolerance then go ahead and squeeze
            // it out, otherwise squeeze out the interior vertex if doing so requires only a 
            // small motion of the edge's start vertex.
            if (dShortestEdgeLength < dTolerance)
            {
                pLengthenEdge = pEdges[nShortestEdgeIndex];
                pPBrep.SqueezeEdge(pLengthenEdge, pLengthenEdge.StartVertex, true, false);
                return true;
            }
            else
            {
                IwPolyEdge pChangeDirVector = pEdges[nLongestEdgeIndex];
                // The end of the edge following the longest one is the vertex opposite it in a
                // triangle. The modulo wraps from the last edge to the first.
                IwPolyVertex pVert = pEdges[(nLongestEdgeIndex + 1) % nNumPolyEdges].EndVertex;

                IwVector3d pPoint = pVert.Point;
                double dStartSub;
                double dDistance;
                pChangeDirVector.DropPoint(pPoint, out dStartSub, out dDistance);

                // If we can drop the point onto the longest edge, which is shares a leg with two 
                // other edges, then we can remove the middle of the triangle
                if (dDistance < dTolerance)
                {
                    IwVector3d newP;
                    newP = new IwVector3d();

                    pChangeDirVector.EvaluatePoint(dStartSub, out newP);
                    // The vertex is projected onto the longest edge, flattening the triangle.
                    // UpdateMovedVertex then refreshes the geometry that depends on it.
                    pVert.Point = newP;
                    pVert.UpdateMovedVertex(false);
                    

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Nulls the entry instead of removing it, so indexes held by a caller's loop stay valid.
        /// Callers must skip null entries.
        /// </summary>
        public static void REMOVE_ARRAY_ENTRY(IwTArray<IwPolyEdge> sEdges, IwPolyEdge pEdgeToRemove)
        {
            int i;
            if (sEdges.FindElement(pEdgeToRemove, out i))
                sEdges[i] = null;
        }

        public static void REMOVE_ARRAY_ENTRY_FACE(IwTArray<IwPolyFace> sFaces, IwPolyFace pFaceToRemove)
        {
            int i;
            if (sFaces.FindElement(pFaceToRemove, out i))
                sFaces[i] = null;
        }

        /// <summary>
        /// Removes edges marked as invisible in a faceted B-Rep.
        /// </summary>
        public void RemoveInvisibleEdges()
        {
            IwTArray<IwPolyEdge> allEdges = new IwTArray<IwPolyEdge>();
            this.GetPolyEdges(allEdges);

            IwTArray<IwPolyEdge> edgesToLookAt = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyEdge> edgesAlreadyLookedAt = new HashSet<IwPolyEdge>();

            // A radial pair is processed once. Both halves are marked, because removing one
            // removes the other.
            foreach (IwPolyEdge pEdge in allEdges)
            {
                //If we've already looked at this edge, don't look at it again
                if (edgesAlreadyLookedAt.Contains(pEdge))
                    continue;
                if (pEdge.IsVisible == false)
                {
                
                    IwPolyEdge pairedEdge = pEdge.Radial;

                    //this edge seems to be the only manifold edge that doesn't have a radial
                    if (pairedEdge != null)
                    {
                        edgesAlreadyLookedAt.Add(pairedEdge);
                    }
                    
                    edgesAlreadyLookedAt.Add(pEdge);

                    edgesToLookAt.Add(pEdge);
                }
            }

            
            IwTArray<IwPolyEdge> removedEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge pEdge in edgesToLookAt)
            {
                // Forced removal merges across invisible edges even when the faces are not
                // coplanar.
                bool didRemove = RemoveEdgeBetweenCoplanarFaces(pEdge, true, removedEdges);
            }
        }

        /// <summary>
        /// Removes any wires that lie on the lamina edges of this brep.
        /// This is useful for closing small gaps along bounding edges of polyfaces (faces that have collapsed).
        /// </summary>
        public void RemoveAllWiresFromLaminas()
        {
            IwTArray<IwPolyEdge> halfOpenEdges = new IwTArray<IwPolyEdge>();
            this.GetLaminaEdges(halfOpenEdges);

            foreach (IwPolyEdge edge in halfOpenEdges)
            {
                RemoveAnyWireFromLamina(edge);
            }
        }

        /// <summary>
        /// Cleans up the mesh by getting rid of the lamina wires
        /// This assumes there is a lamina edge
        /// </summary>
        /// <param name="laminaEdge"></param>
        public void RemoveAnyWireFromLamina(IwPolyEdge laminaEdge)
        {
            // Only a wire radial of the edge is detached. The lamina edge is then made its own
            // sole radial partner.
            if (laminaEdge.IsLamina() || laminaEdge.IsWire() == true)
            {
                IwPolyEdge radialWire = laminaEdge.Radial;

                if(radialWire != null)
                {
                    if (radialWire.IsWire())
                    {
                        radialWire.Notify(IwNotifyOperation.DestructionNotification, laminaEdge.PolyBrep, null);

                        laminaEdge.m_pNextRadialE = laminaEdge;
                        laminaEdge.m_pLastRadialE = laminaEdge;

                        if (radialWire.StartVertex != null)
                            radialWire.StartVertex.RemovePolyEdge(radialWire);

                        if (radialWire.ListOwner != null)
                            this.m_pWireEdgesListHead.Remove(radialWire);

                        IwPolyEdge.Recycle(radialWire);
                    }
                }
            }
        }

        /// <summary>
        /// If this polybrep is generated from an obj file, it will be a very scattered mesh of triangles, and will have
        /// small faces both overlapping and connected along the whole thing that need to be removed. This does that.
        /// </summary>
        /// <param name="rlTotalFacesRemoved"></param>
        public void RemoveCoincidentFaces(double dAngleTol, out int rlTotalFacesRemoved)
        {
            rlTotalFacesRemoved = 0;

            IwTArray<IwPolyEdge> allSharecEdges = new IwTArray<IwPolyEdge>();

            //The edges list keeps track of which edges we still have yet to go through, so we can just remove it if we
            //touch it
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>(512);
            GetPolyEdges(polyEdges);

            // Entries set to null mark edges already consumed or destroyed by earlier merges, and
            // they are skipped.
            for (int ind = 0; ind < polyEdges.Size; ind++)
            {
                IwPolyEdge edge = polyEdges[ind];
                if (edge == null)
                    continue;

                //This first guy is in the loop that we're checking (not the most recent loop)
                IwPolyFace firstFace = edge.PolyFace;
                if(!firstFace.IsTriangle())
                    continue; //both need to be triangles to guarantee that we'll maintain positive surface area

                //This checks if the edge is manifold.
                if (!edge.IsManifold())
                    continue;
                IwPolyEdge radial = edge.Radial;

                IwPolyFace secondFace = radial.PolyFace;
                //Both faces need to be triangles
                if (!secondFace.IsTriangle())
                    continue;

                IwVector3d pointAtFirstEdge = firstFace.GetPoint(false);
                IwVector3d pointAtAnyRadialFaceP = secondFace.GetPoint(false);

                if (firstFace.IsDegenerate() || secondFace.IsDegenerate())
                {
                    continue;
                }

                //Given the double checking above on degeneracy, are there any conditions where the binormal applied to a normalized
                //vector would equal infinity?
                IwVector3d binormal1 = edge.ComputeBinormal();
                IwVector3d binormal2 = radial.ComputeBinormal();
                // A near-zero binormal has no usable direction, so the angle between binormals
                // would be meaningless.
                if (binormal1.LengthSquared() < 1e-24 || binormal2.LengthSquared() < 1e-24)
                    continue;

                double rlAngle = binormal1.AngleBetweenInRadians(binormal2);

                //Yes, we want a different angle tolerance than the default because its probably an obj file we're replicating here
                //i.e. the world does not get made and tolerances get made according to an actual real world scenario
                if (rlAngle >= dAngleTol)
                    continue; 

                //We now have two triangles with the same three points. Squeeze one, then delete them both.
                SqueezeEdge(edge, edge.StartVertex, true, false);
                REMOVE_ARRAY_ENTRY(polyEdges, radial);

                IwPolyFace[] faces = new IwPolyFace[] { firstFace, secondFace };

                //We've squeezed one of the faces into nothing. Delete them both.
                for (int faceNum = 0; faceNum < 2; faceNum++)
                {
                    faces[faceNum].GetPolyEdges(allSharecEdges);
                    if (allSharecEdges.Size != 2)
                        IwAssert.Fails();

                    //The edge array will contain junk after we delete the face, so remove those from our 
                    //edgelist
                    REMOVE_ARRAY_ENTRY(polyEdges, allSharecEdges[0]);
                    REMOVE_ARRAY_ENTRY(polyEdges, allSharecEdges[1]);

                    //This is going to be the ccw edge against the face that we're about to delete right now
                    //we need to glue that edge to the one against the other triangle. 
                    IwPolyEdge glueOne = allSharecEdges[0].Radial;
                    IwPolyEdge glueTwo = allSharecEdges[1].Radial;

                    //Delete the total face
                    DeletePolyFace(faces[faceNum], false, true, true);
                    rlTotalFacesRemoved++;

                    //This is a degenerate face
                    if (firstFace == secondFace)
                    {
                        IwAssert.Warning("PolyFace has zero area but none of its vertices and edges are coincident.");
                    }
                    else if (glueOne != null && glueTwo != null)
                    {

                        //We can only connect these edges if they use the same vertices. Lord knows why they shouldn't. 
                        if (glueOne.StartVertex != glueTwo.EndVertex)
                            continue;
                        if (glueTwo.StartVertex != glueOne.EndVertex)
                            continue;

                        if (glueOne.PolyFace.IsDegenerate())
                            continue;

                        if (glueTwo.PolyFace.IsDegenerate())
                            continue;

                        //Following our same logic, the triangle form by these two may have zero surface area now
                        IwVector3d bino1 = glueOne.ComputeBinormal();
                        IwVector3d bino2 = glueTwo.ComputeBinormal();


                        if (bino1.LengthSquared() < 1e-24 || bino2.LengthSquared() < 1e-24)
                            continue;

                        double angle = bino1.AngleBetweenInRadians(bino2);

                        // The outer neighbours are glued only when their binormals differ by more
                        // than the tolerance, so overlapping pieces are not rejoined.
                        if (angle > dAngleTol)
                        {
                            GlueEdges(glueOne, glueTwo, IwOrientationType.OppositeOrientation);
                        }
                    }
                }
            }

            IwTArray<IwPolyFace> pptFaces = new IwTArray<IwPolyFace>(512);
            GetPolyFaces(pptFaces);
            
            for(int l = 0; l < pptFaces.Size; l++)
            {
                IwPolyFace face = pptFaces[l];
                // A second pass deletes whatever faces the squeezing left with zero area.
                if (face.IsDegenerate(false))
                {
                    DeletePolyFace(face, false, true, true);
                    rlTotalFacesRemoved++;
                }
            }
        }

        /// <summary>
        /// Removes all edges of which the components are coplanar (in between subparts of faces only).
        /// </summary>
        public void RemoveCoPlanarEdges()
        {
            IwTArray<IwPolyEdge> pptEdges = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> pptRemovedEdges = IwPolyEdge.Bin.RecycleArray(); 
            try
            {
                IwPolyBrep pBrep = this;
                pBrep.GetPolyEdges(pptEdges);

                // Each edge stores its index so that its radial's entry can be nulled in constant
                // time.
                for (int i = 0; i < pptEdges.Size; i++)
                    pptEdges[i].UserIndex1 = i;

                for (int i = 0; i < pptEdges.Size; i++)
                {
                    IwPolyEdge pEdge = pptEdges[i];
                    if (pEdge == null)
                        continue;

                    // See if both of its neighboring edges are also only two long...
                    if (pEdge.CCWPolyEdge.CCWPolyEdge == pEdge)
                    {
                        IwPolyEdge pPolyEdge1 = null;
                        IwPolyEdge pPolyEdge2 = null;

                        IwPolyEdge pPolyEdge3 = null;
                        IwPolyEdge pPolyEdge4 = null;
                        bool bPerformedMerge = false;
                        IwPolyFace pPFace = pEdge.PolyFace;
                        if (pPFace != null)
                        {
                            pBrep.SqueezeFaceIfDegenerate(pPFace,
                                                pBrep.Tolerance,
                                                out bPerformedMerge,
                                                out pPolyEdge1,
                                                out pPolyEdge2,
                                                out pPolyEdge3,
                                                out pPolyEdge4);
                        }
                        if (bPerformedMerge)
                        {
                            int n;
                            if (pptEdges.FindElement(pPolyEdge1, out n))
                                pptEdges[n] = null;

                            if (pptEdges.FindElement(pPolyEdge2, out n))
                                pptEdges[n] = null;

                            continue;
                        }
                    }

                    IwPolyEdge pRadialEdge = pEdge.Radial;
                    if (pRadialEdge != null)
                    {
                        if (pRadialEdge.CCWPolyEdge.CCWPolyEdge == pRadialEdge)
                        {
                            IwPolyEdge pPolyEdge1 = null;
                            IwPolyEdge pPolyEdge2 = null;

                            IwPolyEdge pPolyEdge3 = null;
                            IwPolyEdge pPolyEdge4 = null;

                            bool bPerformedMerge = false;
                            IwPolyFace pPFace = pRadialEdge.PolyFace;
                            if (pPFace != null)
                            {
                                pBrep.SqueezeFaceIfDegenerate(pPFace,
                                                    pBrep.Tolerance,
                                                    out bPerformedMerge,
                                                    out pPolyEdge1,
                                                    out pPolyEdge2,
                                                    out pPolyEdge3,
                                                    out pPolyEdge4);
                            }

                            if (bPerformedMerge)
                            {
                                int n;
                                if (pptEdges.FindElement(pPolyEdge1, out n))
                                    pptEdges[n] = null;

                                if (pptEdges.FindElement(pPolyEdge2, out n))
                                    pptEdges[n] = null;
                                continue;
                            }
                        }
                    }

                    // Both halves are nulled before the merge, because removal recycles the pair.
                    pptEdges[i] = null;

                    if (pRadialEdge != null)
                    {
                        int n = pRadialEdge.UserIndex1;
                        pptEdges[n] = null;
                    }

                    if (pEdge.PolyFace == null)
                        IwAssert.Fails();

                    bool bRetVal = pBrep.RemoveEdgeBetweenCoplanarFaces(pEdge, false, pptRemovedEdges);

                }
                // Merging faces leaves vertices between collinear edges, which are removed in a
                // final pass.
                pBrep.RemoveVerticesBetweenColinearEdges();
            }
            finally
            {
                IwPolyEdge.Bin.RecycleArray(pptRemovedEdges);
                IwPolyEdge.Bin.RecycleArray(pptEdges);    
            }
        }

        /// <summary>
        /// Splits edges near vertices and triangulates every face. It then scans for an edge
        /// shorter than the tolerance, stopping at the first one found.
        /// </summary>
        public void RemoveSmallDetails(double d3DTolerance)
        {
            IwTArray<IwPolyFace> allFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyVertex> allVertices = new IwTArray<IwPolyVertex>();

            GetPolyFaces(allFaces);

            for (int j = 0; j < allFaces.Size; j++)
            {
                IwPolyFace face = allFaces[j];
                SplitEdgesNearVertices(face, d3DTolerance, allVertices);
            }

            IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>(64);
            for (int j = 0; j < allFaces.Size; j++)
            {
                IwStatus status = allFaces[j].TriangulatePlanar(newFaces);
            }

            //This should just be triangles
            //Now, any edge smaller than the tolerance gets removed, and all vertices should be within the tolerance
            //of it (note this is just three space, there may be very small non planar details)
            double tolSq = d3DTolerance * d3DTolerance;

            bool hasIssue = false;
            GetPolyFaces(allFaces);

            IwTArray<IwPolyEdge> allEdges = new IwTArray<IwPolyEdge>();
            for (int i = 0; i < allFaces.Size; i++)
            {
                allFaces[i].GetPolyEdges(allEdges);
                for (int j = 0; j < allEdges.Size; j++)
                {
                    IwPolyEdge pEdge = allEdges[j];
                    IwVector3d pStartPt = pEdge.StartPoint;
                    if (pStartPt.DistanceBetweenSquared(pEdge.EndPoint) < tolSq)
                    {
                        hasIssue = true;
                        break;
                    }
                }

                if (hasIssue)
                    break;
            }
        }

        /// <summary>
        /// Given a vertex and a maximum distance, returns a recorded bredth first traversal
        /// of all the vertices within that distance along with the distance to get there
        /// </summary>
        /// <param name="vert">Starting vertex</param>
        /// <param name="currentDist">The current distance we've traversed already</param>
        /// <param name="maxDistance">The maximum distance to traverse</param>
        /// <returns></returns>
        public Dictionary<IwPolyVertex, double> GetRingsAroundVertexWithDistance(IwPolyVertex vert, double currentDist, double maxDistance)
        {
            // Vertices are taken from the end of the queue, so the walk is depth-first. A vertex
            // keeps the first distance recorded for it, which need not be the shortest path.
            Dictionary<IwPolyVertex, double> dists = new Dictionary<IwPolyVertex, double>();

            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> queue = new IwTArray<IwPolyVertex>();
            IwTArray<double> lenQ = new IwTArray<double>(); ;

            queue.Add(vert);
            lenQ.Add(currentDist);

            while (queue.Size > 0)
            {
                IwPolyVertex current = queue.LastElement;
                IwVector3d currentPos = current.Point;
                queue.RemoveLast();

                double totallen = lenQ.LastElement;
                lenQ.RemoveLast();
                current.GetStartingPolyEdges(edges);

                foreach (IwPolyEdge cwEdge in edges)
                {
                    IwPolyVertex testVert = cwEdge.EndVertex;
                    IwVector3d testPos = testVert.Point;
                    double distAdd = testPos.DistanceBetween(currentPos) + totallen;
                    // The limit is exclusive. The start vertex is added only if some path returns
                    // to it within range.
                    if (distAdd < maxDistance)
                    {
                        if (!dists.ContainsKey(testVert))
                        {
                            dists.Add(testVert, distAdd);
                            queue.Add(testVert);
                            lenQ.Add(distAdd);
                        }
                    }

                    //For lamina edges, we're including the radial edges as 'other'
                    if (cwEdge.IsWire() == false)
                    {
                        // For a non-wire edge, the start of its clockwise neighbour is also
                        // reached when that neighbour is a lamina edge, so ring search can cross
                        // open boundaries.
                        IwPolyEdge radial = cwEdge.CWPolyEdge;
                        if (radial.IsLamina())
                        {
                        
                            testVert = radial.StartVertex;
                            if (!dists.ContainsKey(testVert))
                            {
                                testPos = testVert.Point;
                                distAdd = testPos.DistanceBetween(currentPos) + totallen;
                                if (distAdd < maxDistance)
                                {
                                    dists.Add(testVert, distAdd);
                                    queue.Add(testVert);
                                    lenQ.Add(distAdd);
                                }
                            }
                        }
                    }
                }
            }

            return dists;
        }
    }
}
