using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyFace : IwListOwner, ITreeObject
    {
        private const double LargeNumber = 1.7976931348623158e+307;

        #region Public Methods

        /// <summary>
        /// Given a test point, determine the closest edge or vertex on the boundary.
        /// </summary>
        /// <param name="testPoint"></param>
        /// <param name="closestPoint">The closest point on the boundary.</param>
        /// <param name="closestEdge">The closest edge, null if the closest point is a vertex.</param>
        /// <param name="closestVertexEdge">The edge of the closest vertex, null if the closest point is not a vertex.</param>
        public void ClosestEdgeOrVertex(IwVector3d testPoint, out IwVector3d closestPoint, out IwPolyEdge closestEdge, out IwPolyEdge closestVertexEdge)
        {
            closestEdge = null;
            closestVertexEdge = null;

            IwVector3d closestPointInt = new IwVector3d(0, 0, 0);

            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>(64);
            GetPolyEdges(edges);

            // Find distance to closest vertex
            double distToVertex = LargeNumber;
            {
                for (int i = 0; i < edges.Size; i++)
                {
                    IwPolyEdge edge = edges[i];
                    double dist = testPoint.DistanceBetweenSquared(edge.StartPoint);
                    if (dist < distToVertex)
                    {
                        distToVertex = dist;
                        closestVertexEdge = edge;
                        closestPointInt = edge.StartPoint;
                    }
                }
            }

            // Find distance to edges
            double distToEdge = System.Math.Sqrt(distToVertex);

            for (int i = 0; i < edges.Size; i++)
            {
                IwPolyEdge edge = edges[i];

                IwGeometryUtilities.SegmentPointDistance(edge.StartPoint, edge.EndPoint, testPoint,
                            out double distance, out double u);
                if (distance < distToEdge)
                {
                    distToEdge = distance;
                    // An edge hit clears the vertex result, so at most one of closestEdge and
                    // closestVertexEdge is non-null. With no edges both are null and the point is
                    // the origin.
                    closestVertexEdge = null;
                    closestEdge = edge;
                    closestPointInt = edge.StartPoint + u * (edge.EndPoint - edge.StartPoint);
                }
            }

            closestPoint = closestPointInt;
            return;
        }

        /// <summary>
        /// Given a test point, find the edge (with the closest vertex) that is within the given max distance.
        /// </summary>
        /// <param name="crTestPoint">The test point.</param>
        /// <param name="dMaxDistance">The max distance.</param>
        /// <param name="rpEdgeOfClosestVertex">The edge of the closest vertex.</param>
        public void ClosestVertex(IwVector3d crTestPoint, double dMaxDistance, out IwPolyEdge rpEdgeOfClosestVertex)
        {
            rpEdgeOfClosestVertex = null;

            double dDistanceSQ = LargeNumber;

            // Squaring a limit at or above the square root of LargeNumber could overflow, so such
            // limits leave the cap at LargeNumber and no distance check applies.
            if (dMaxDistance < IwMath.Sqrt(LargeNumber))
            {
                dDistanceSQ = dMaxDistance * dMaxDistance;
            }

            IwTArray<IwPolyEdge> pPolyEdges = new IwTArray<IwPolyEdge>(64);
            GetPolyEdges(pPolyEdges);

            double dSmallestDistSquared = LargeNumber;
            IwPolyEdge pClosestPolyEdge = null;

            for (int i = 0; i < pPolyEdges.Size; i++)
            {
                IwPolyEdge pPolyEdge = pPolyEdges[i];

                // Compute distance squared from test point to edge vertex
                double dDistSquared = crTestPoint.DistanceBetweenSquared(pPolyEdge.StartPoint);

                // An edge must beat both the caller's squared limit and the best found so far;
                // when none is inside the limit the out value stays null.
                if ((dDistSquared < dDistanceSQ) && (dDistSquared < dSmallestDistSquared))
                {
                    // Store the smallest distance squared
                    dSmallestDistSquared = dDistSquared;

                    // Store pointer to this edge
                    pClosestPolyEdge = pPolyEdge;
                }
            }

            if (pClosestPolyEdge != null)
            {
                rpEdgeOfClosestVertex = pClosestPolyEdge;
            }
        }

        /// <summary>
        /// The closest point betwen a loop and a face.
        /// </summary>
        /// <param name="pLoop"></param>
        /// <param name="pOptLoopEdge"></param>
        /// <param name="rpLoopEdge"></param>
        /// <param name="rpOtherLoopEdge"></param>
        public void FindClosestPointToLoop(IwPolyLoop pLoop, IwPolyEdge pOptLoopEdge, out IwPolyEdge rpLoopEdge,
                            out IwPolyEdge rpOtherLoopEdge)
        {
            rpLoopEdge = null;
            rpOtherLoopEdge = null;

            // Get loop edges
            IwTArray<IwPolyEdge> loopEdges = new IwTArray<IwPolyEdge>(256);
            pLoop.GetPolyEdges(loopEdges);

            if (pOptLoopEdge != null)
            {
                // Use this edge instead.
                loopEdges.ReSet();
                loopEdges.Add(pOptLoopEdge);
            }

            if (loopEdges.Size == 0)
            {
                IwAssert.Message("No loop edges!");
            }

            // Special case:
            // With knegative planar trim loops, which are small compared to the trimmed face,
            // it is possible to take the convex hull of the above find closest code, and always pick the COH point.
            // Rather attempt a solution using spatial localization first, based on the bounding box of the loop.

            // Get a sphere bound of the loop vertices, and localize the search space based on the sphere bound.
            IwExtent3d localBBox = new IwExtent3d();
            for (int i = 0; i < loopEdges.Size; i++)
            {
                IwVector3d loopVertex = loopEdges[i].StartPoint;
                if (i == 0)
                {
                    localBBox.SetMinMax(loopVertex, loopVertex);
                }
                else
                {
                    localBBox.AddPoint3d(loopVertex);
                }
            }

            if (loopEdges.Size == 1)
            {
                // A single edge gives a zero-size box, so it is grown slightly to give the sphere
                // bound a nonzero radius.
                localBBox.ExpandRelative(1e-4);
            }

            // Localized bounding box
            localBBox.ComputeSphereBound(out IwVector3d sphereCenter, out double sphereRadius);

            // Localize the search space, based on the wrapping sphere that was just computed.
            IwTArray<IwVector3d> intersectPoints = new IwTArray<IwVector3d>(32);
            IwTArray<IwPolyEdge> intersectEdges = new IwTArray<IwPolyEdge>(32);
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>(256);

            // Get all edges of this face.
            GetPolyEdges(edges);

            // Precompute the distance to each edge start. This is used in an attempt to optimize the inner loop.
            IwTArray<double> edgeStartDistance = new IwTArray<double>(256);
            double minDistanceSquared = LargeNumber;
            for (int i = 0; i < edges.Size; i++)
            {
                IwPolyEdge pEdge = edges[i];

                // Make sure it isnt the edges of the loop we are checking against.
                if (pEdge.PolyLoop == pLoop)
                {
                    // Set a bad number to it, this one is bad.
                    edgeStartDistance.Add(LargeNumber);
                    // Nulls this face's own copy of the loop's edges so they are never used as the
                    // other end of the bridge; index i still lines up with edgeStartDistance.
                    edges[i] = null;
                }
                else
                {
                    // Distance between an object and a point.
                    double dist = sphereCenter.DistanceBetween(pEdge.StartPoint);
                    edgeStartDistance.Add(dist);
                    // Despite the name, this keeps the smallest plain distance, not a squared one,
                    // from the sphere centre to any edge start outside the loop.
                    if (dist < minDistanceSquared)
                    {
                        minDistanceSquared = dist;
                    }
                }
            }

            // Fill up an array of localized combinations (according to the sphere bound) of edges and distances.
            IwTArray<IwPolyEdge> localEdges = new IwTArray<IwPolyEdge>(256);
            IwTArray<double> localDistances = new IwTArray<double>(256);
            for (int i = 0; i < edges.Size; i++)
            {
                IwPolyEdge pEdge = edges[i];
                if (pEdge != null)
                {
                    // If the distance of this edge is within 2 * radius of the minimum edge distance.
                    if (edgeStartDistance[i] <= (minDistanceSquared + 2.0 * sphereRadius))
                    {
                        localEdges.Add(pEdge);

                        IwExtent3d edgeBBox = new IwExtent3d(pEdge.StartPoint, pEdge.StartPoint);
                        double dist2 = localBBox.MinimumDistanceSquared(edgeBBox);

                        localDistances.Add(dist2);
                    }
                }
            }

            // Speed up access to data
            IwPolyEdge[] pLocalEdges = localEdges.DataArray;
            int localSize = localEdges.Size;
            double[] localDistancesArray = localDistances.DataArray;

            // Two passes: pass 0 takes the nearest vertex pair outright and tests only that bridge
            // afterwards; pass 1 runs only if that bridge and every fallback were blocked, and
            // then accepts only pairs whose connecting segment hits nothing.
            for (int i = 0; i < 2; i++)
            {
                double dSmallestDistSquared = LargeNumber;
                IwPolyEdge pClosestLoopEdge = null;
                IwPolyEdge pClosestOtherEdge = null;

                // Find closest two edges, only using local edges.
                for (int j = 0; j < loopEdges.Size; j++)
                {
                    IwPolyEdge pEdge = loopEdges[j];

                    // At least one should be a non-loop edge
                    // Find the closest one to this pEdge
                    IwVector3d testPoint = pEdge.StartPoint;

                    for (int iLocalEdgeIndex = 0; iLocalEdgeIndex < localSize; iLocalEdgeIndex++)
                    {
                        IwPolyEdge pOtherEdge = pLocalEdges[iLocalEdgeIndex];

                        // Only use valid edges
                        if (pOtherEdge != null)
                        {
                            // Compute closest point to sphere bound of edge
                            if (localDistancesArray[iLocalEdgeIndex] > dSmallestDistSquared)
                            {
                                // Remove from consideration
                                pLocalEdges[iLocalEdgeIndex] = null;
                            }
                            else if (pOtherEdge.PolyLoop != pLoop)
                            {
                                // Compute distance from test point to other edge test point.
                                IwVector3d otherTestPoint = pOtherEdge.StartPoint;

                                double dDistSquared = otherTestPoint.DistanceBetweenSquared(testPoint);
                                if (dDistSquared < dSmallestDistSquared)
                                {
                                    // Search for intersections along this segment, given it is close.
                                    // Do so with a very small rectangular region
                                    if (i == 0)
                                    {
                                        dSmallestDistSquared = dDistSquared;
                                        pClosestLoopEdge = pEdge;
                                        pClosestOtherEdge = pOtherEdge;
                                    }
                                    else
                                    {
                                        // The intersection test happens only in the second pass,
                                        // and only for a pair already closer than the current
                                        // best, so the expensive segment query runs as rarely as
                                        // possible.
                                        IntersectSegment(testPoint, otherTestPoint, Tolerance / 1000.0, intersectPoints, intersectEdges,
                                                                null);

                                        if (intersectPoints.Size == 0)
                                        {
                                            dSmallestDistSquared = dDistSquared;
                                            rpLoopEdge = pEdge;
                                            rpOtherLoopEdge = pOtherEdge;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Make sure there's nothing between these points that intercepts
                // this connecting edge.
                if ((i == 0) && (pClosestLoopEdge != null) && (pClosestOtherEdge != null))
                {
                    IntersectSegment(pClosestLoopEdge.StartPoint, pClosestOtherEdge.StartPoint,
                        Tolerance / 1000.0, intersectPoints, intersectEdges, null);

                    // Success
                    if (intersectPoints.Size == 0)
                    {
                        rpLoopEdge = pClosestLoopEdge;
                        rpOtherLoopEdge = pClosestOtherEdge;
                        break;
                    }

                    // Search for another edge, which is closest, along with this loop edge.
                    for (int iEdgeChecking = 0; iEdgeChecking < intersectEdges.Size; iEdgeChecking++)
                    {
                        IwPolyEdge pIntersectEdge = intersectEdges[iEdgeChecking];

                        if (pIntersectEdge.PolyLoop != pLoop)
                        {
                            IwTArray<IwPolyEdge> edgesHit = new IwTArray<IwPolyEdge>();
                            IwTArray<IwVector3d> pointsHit = new IwTArray<IwVector3d>();
                            IntersectSegment(pClosestLoopEdge.StartPoint,
                                    pIntersectEdge.StartPoint,
                                    Tolerance / 1000.0, pointsHit, edgesHit, null);

                            // Success
                            if (pointsHit.Size == 0)
                            {
                                rpLoopEdge = pClosestLoopEdge;
                                rpOtherLoopEdge = pIntersectEdge;
                                break;
                            }
                        }

                        if (pIntersectEdge.PolyLoop != pLoop)
                        {
                            IwTArray<IwPolyEdge> edgesHit = new IwTArray<IwPolyEdge>();
                            IwTArray<IwVector3d> pointsHit = new IwTArray<IwVector3d>();
                            IntersectSegment(pClosestLoopEdge.StartPoint,
                                    pIntersectEdge.EndPoint,
                                    Tolerance / 1000.0, pointsHit, edgesHit, null);

                            // Success
                            if (pointsHit.Size == 0)
                            {
                                rpLoopEdge = pClosestLoopEdge;
                                rpOtherLoopEdge = pIntersectEdge.CCWPolyEdge;
                                break;
                            }
                        }
                    }

                    if (rpLoopEdge != null)
                    {
                        break;
                    }
                }
            }

            if ((rpLoopEdge == null) || (rpOtherLoopEdge == null))
            {
                return;
            }
            {
                IwPolyVertex pVertex = rpLoopEdge.StartVertex;
                IwPolyVertex pOtherVertex = rpOtherLoopEdge.StartVertex;

                // Get edges which meet each vertex
                pVertex.GetPolyEdgesOfFace(this, loopEdges);
                pOtherVertex.GetPolyEdgesOfFace(this, localEdges);

                // When both ends have just one edge on this face, the chosen edges already border
                // the bridge and no sector search is needed.
                if ((loopEdges.Size == 1) && (localEdges.Size == 1))
                {
                    return;
                }

                // First, create a split line between pVertex and pOtherVertex
                // so we can access both sides
                IwPolyVertex pFirstVertex = loopEdges[0].StartVertex;
                IwPolyVertex pSecondVertex = localEdges[0].StartVertex;
                {
                    IwVector3d vBridgeVector = pSecondVertex.Point - pFirstVertex.Point;
                    if (vBridgeVector.LengthSquared() < 1e-24)
                    {
                        IwAssert.Fails();
                    }

                    // With several edges meeting at a vertex, picks the sector that the bridge
                    // direction enters, trying one side first and then the other. The second end
                    // uses the reversed vector, since the bridge leaves it in the opposite
                    // direction.
                    FindVertexSector(pFirstVertex, vBridgeVector, true, out rpLoopEdge);

                    if (rpLoopEdge == null)
                    {
                        FindVertexSector(pFirstVertex, vBridgeVector, false, out rpLoopEdge);
                        if (rpLoopEdge == null)
                        {
                            IwAssert.Fails();
                        }
                    }

                    IwVector3d vOtherBridgeVector = -vBridgeVector;

                    FindVertexSector(pSecondVertex, vOtherBridgeVector, true, out rpOtherLoopEdge);

                    if (rpOtherLoopEdge == null)
                    {
                        FindVertexSector(pSecondVertex, vOtherBridgeVector, false, out rpOtherLoopEdge);
                        if (rpOtherLoopEdge == null)
                        {
                            IwAssert.Fails();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds edges which are any of the vertices of the triangle, or within the triangle using a region query.
        /// </summary>
        /// <param name="pV0">The first point of a triangle</param>
        /// <param name="pV1">The second point of a triangle</param>
        /// <param name="pV2">The third point of a triangle</param>
        /// <param name="pVertexTree">The loop edge tree contained within the boundary of the face.</param>
        /// <param name="rInsideVertices">The inside vertices.</param>
        /// <param name="rpVertexClosestToV0V1">Edge closest to first vertex.</param>
        public void FindInsideVertices(IwPolyEdge pV0, IwPolyEdge pV1, IwPolyEdge pV2, IwTree<IwPolyEdge> pVertexTree,
                                        IwTArray<IwPolyEdge> rInsideVertices, out IwPolyEdge rpVertexClosestToV0V1)
        {
            rInsideVertices.ReSet();
            rpVertexClosestToV0V1 = null;

            // Extract edge, ensure point integrity
            IwPolyVertex pStart3D = pV0.StartVertex;
            IwPolyVertex pEnd3D = pV1.StartVertex;
            IwPolyVertex pEnd23D = pV2.StartVertex;

            // Get points from edges
            IwVector3d ps3D = pStart3D.Point;
            IwVector3d pe3D = pEnd3D.Point;
            IwVector3d pe23D = pEnd23D.Point;

            FindVerticesInTriangle(ps3D, pe3D, pe23D, pVertexTree, null, rInsideVertices, out rpVertexClosestToV0V1);
        }

        /// <summary>
        /// Find a split line across a polygon.
        /// </summary>
        /// <param name="rLoopEdges">All of the edges in an array. The polygon defined by these is not closed.</param>
        /// <param name="rAveragePlaneNormal">The normal vector of a plane.</param>
        /// <param name="pdOptMinAspectRatio"></param>
        /// <param name="pbOptUseLooseSideCheck"></param>
        /// <param name="rbSuccess"></param>
        /// <param name="rlLineStartIndex"></param>
        /// <param name="rlLineEndIndex"></param>
        public static void FindSplitLine(IwTArray<IwPolyEdge> rLoopEdges, IwVector3d rAveragePlaneNormal,
                                        double pdOptMinAspectRatio, bool pbOptUseLooseSideCheck, out bool rbSuccess, out int rlLineStartIndex,
                                        out int rlLineEndIndex)
        {
            rbSuccess = false;
            rlLineStartIndex = 0;
            rlLineEndIndex = 0;

            // If this is set, we still check re-entrant localized sides
            bool bOptUseLooseSideCheck = false;
            bOptUseLooseSideCheck = pbOptUseLooseSideCheck;

            // Loop start is at 0 index.
            int loopPointCount = rLoopEdges.Size;

            // If no way to split this loop, return.
            if (loopPointCount == 3)
            {
                return;
            }

            // Extract all edges into points.
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>(256);
            for (int i = 0; i < loopPointCount; i++)
            {
                points.Add(rLoopEdges[i].StartPoint);
            }

            double maxAspect = -LargeNumber;

            // Brute force compute what we hope is one split
            // Do not allow: line == loop edge.
            for (int i = 0; i < (loopPointCount - 2); i++)
            {
                IwVector3d p1 = points[i];

                // Loop end is not less than the start: prevents excessive slevers.
                for (int j = i + 2; j < loopPointCount; j++)
                {
                    // Wrapping
                    if (((j + 1) % loopPointCount) == i)
                    {
                        break;
                    }

                    // Compute the vector of the split line, leaving in absolute coordinates for early
                    // long distance tests as well.
                    IwVector3d vEdge = points[j] - p1;
                    // A zero-length split between two coincident points ends the whole search at
                    // once, keeping any split already chosen.
                    if (vEdge.LengthSquared() < 1e-12 * 1e-12)
                    {
                        return;
                    }

                    // Do not allow splitting generating edges which are connected loop edges.
                    // This will generate an open / cracking shell.
                    IwVector3d prevVertex = points[((i + 1) % loopPointCount)] - p1;
                    IwVector3d nextVertex = points[((i + loopPointCount - 1) % loopPointCount)] - p1;
                    double dThisEdgeAngle = rAveragePlaneNormal.CCWAngleBetweenInRadians(prevVertex, nextVertex);

                    // Make sure this doesnt slice through an edge.
                    if (dThisEdgeAngle < 0.0)
                    {
                        dThisEdgeAngle += 2.0 * System.Math.PI;
                    }

                    double dOtherEdgeAngle = rAveragePlaneNormal.CCWAngleBetweenInRadians(prevVertex, vEdge);
                    if (dOtherEdgeAngle < 0.0)
                    {
                        dOtherEdgeAngle += 2.0 * System.Math.PI;
                    }

                    if (dOtherEdgeAngle > dThisEdgeAngle)
                    {
                        continue;
                    }

                    // Just dot product to determine whether we have looping
                    // Use plane normal to ensure we do not go the wrong way and sort loops wrongly
                    IwVector3d vGuideTest = vEdge * rAveragePlaneNormal;
                    vGuideTest.Unitize();

                    bool rLineSplitFailBy = false;
                    double dLastDot = 0.0;
                    {
                        IwVector3d vLastToTest = points[i + 1] - p1;
                        vLastToTest.Unitize();
                        dLastDot = vLastToTest.Dot(vGuideTest);
                    }
                    for (int k = i + 2; k < j; k++)
                    {
                        IwVector3d vTest = points[k] - p1;
                        vTest.Unitize();
                        double dTestDot = vTest.Dot(vGuideTest);

                        // Points between i and j must all stay on the same side as i + 1; a sign
                        // change or near-zero product means the chain touches or crosses the
                        // split.
                        if ((dLastDot * dTestDot) < 1.0e-12)
                        {
                            if (!bOptUseLooseSideCheck)
                            {
                                // Do not allow ANY walks across split, even if not connected
                                // But there should be an entire topological block against this potential
                                // condition!
                                rLineSplitFailBy = true;
                                break;
                            }
                            else
                            {
                                // Allow one sided walks across the split line to be used for re-entrant trimming.
                                // Reverse flow case.
                                IwGeometryUtilities.LineClosestPoint(p1, vEdge, points[k], out double m);

                                // In loose mode a crossing fails only if the closest-point
                                // parameter on the split is strictly between 0 and 1, that is,
                                // within the segment rather than past an end.
                                if ((m > 0) && (m < 1))
                                {
                                    rLineSplitFailBy = true;
                                    break;
                                }
                            }
                        }
                    }

                    // If we had already determined whether i +2 crossed us or not, skip this loop.
                    if (rLineSplitFailBy == true)
                    {
                        continue;
                    }

                    // Check other end
                    bool endLoopForSure = false;
                    IwVector3d nextVertexInt = points[((j + 1) % loopPointCount)] - p1;

                    if (nextVertexInt.LengthSquared() < 1e-24)
                    {
                        // This point is coincident by the way...
                        endLoopForSure = true;
                    }
                    else
                    {
                        // Unit dot product.
                        nextVertexInt.Unitize();
                        double bDotEndPiece = nextVertexInt.Dot(vGuideTest);

                        // It is sufficient to say that if we cross with entire block only, and end is not crossed
                        // we do not double walk - not enough to bite.

                        if ((dLastDot * bDotEndPiece) > 1.0E-12)
                        {
                            endLoopForSure = true;
                        }
                        else
                        {
                            // Attempt to go to other direction and backwards around back to other end
                            for (int k = j + 2; k < (i + loopPointCount); k++)
                            {
                                // Go wrapping backwards through array
                                nextVertexInt = points[k % loopPointCount] - p1;

                                if (nextVertexInt.LengthSquared() < 1e-24)
                                {
                                    // Check next point if we find a point!
                                    endLoopForSure = true;
                                    break;
                                }

                                // Test this end, flip straight over
                                nextVertexInt.Unitize();
                                double pTestDot = nextVertexInt.Dot(vGuideTest);

                                if ((bDotEndPiece * pTestDot) < 1.0e-12)
                                {
                                    if (!bOptUseLooseSideCheck)
                                    {
                                        // Do not make any full or partial crossings of the line.
                                        endLoopForSure = true;
                                        break;
                                    }
                                    else
                                    {
                                        // Allow one sided walks.
                                        IwGeometryUtilities.LineClosestPoint(p1, vEdge, points[k % loopPointCount], out double m);

                                        if ((m > 0) && (m < 1))
                                        {
                                            // Flip edge
                                            endLoopForSure = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        if (endLoopForSure == false)
                        {
                            // Good enough to split
                            // Take minimum distance from split line to all other points in the polygon...
                            double minDist = LargeNumber;

                            for (int k = 0; k < loopPointCount; k++)
                            {
                                // Do not compute distance to end points (knowns)
                                if ((k == i) || (k == j))
                                {
                                    continue;
                                }

                                IwVector3d checkEdge = points[k] - p1;

                                // Dot with perp and normalise.
                                double dDist = System.Math.Abs(checkEdge.Dot(vGuideTest));

                                if (dDist < minDist)
                                {
                                    minDist = dDist;
                                }
                            }

                            double vTestLength = vEdge.Length();
                            IwAssert.IsTrue((vTestLength > 1e-12));

                            // A fat split scores high: the smallest clearance to other points
                            // divided by the split length. Example: clearance 2 on a split of
                            // length 10 gives 0.2. The widest split wins; a nonzero minimum ratio
                            // rejects splits at or below it.
                            double aspect = minDist / vTestLength;

                            if (pdOptMinAspectRatio != 0 && aspect <= pdOptMinAspectRatio)
                            {
                                continue;
                            }

                            if (!(aspect > maxAspect))
                            {
                                continue;
                            }

                            maxAspect = aspect;
                            rlLineStartIndex = i;
                            rlLineEndIndex = j;
                            rbSuccess = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Variation of FindVerticesInTriangle which solves a 2D problem. Use when coordinates are coplanar.
        /// </summary>
        /// <param name="crP0"></param>
        /// <param name="crP1"></param>
        /// <param name="crP2"></param>
        /// <param name="pVertexGrid"></param>
        /// <param name="rInsideVertices"></param>
        /// <param name="vertexIsCloseOrInside"></param>
        /// <param name="rpVertexClosestToV0V1"></param>
        public void FindVerticesInTriangle2D(IwPolyEdge crP0,
                            IwPolyEdge crP1, IwPolyEdge crP2, IwPolygonGrid2D pVertexGrid,
                            IwTArray<IwPolyEdge> rInsideVertices, out bool vertexIsCloseOrInside,
                            out IwPolyEdge rpVertexClosestToV0V1)
        {
            // Initializations
            IwTArray<IwSimple2DLineOrPoint> pointsHit = new IwTArray<IwSimple2DLineOrPoint>(256);

            rpVertexClosestToV0V1 = null;
            vertexIsCloseOrInside = false;
            rInsideVertices.ReSet();

            // Extract edges, ensure point integrity
            IwVector2d t1 = new IwVector2d(crP0.StartPoint);
            IwVector2d t2 = new IwVector2d(crP1.StartPoint);
            IwVector2d t3 = new IwVector2d(crP2.StartPoint);

            // Extract vertices
            IwPolyVertex poVertex = crP0.StartVertex;
            IwPolyVertex p1Vertex = crP1.StartVertex;
            IwPolyVertex p2Vertex = crP2.StartVertex;

            // Bind vertices in other edges to this box - along with all of the vertices in this face.
            // Then, do a search and return in order closest to the last vertex. Loop through all vertices in that
            // list and ASSIGN generating edges of adjacent vertex edges, etc. it will soon be as in the triang setup,
            // and will wire together nicely!

            double triSize = Tolerance * 100.0;
            IwExtent2d triBox = new IwExtent2d(t1);
            triBox.AddPoint2d(t2);
            triBox.AddPoint2d(t3);
            triBox.ExpandAbsolute(triSize * 10.0, triSize * 10.0);

            IwTArray<IwPolyEdge> vertices = new IwTArray<IwPolyEdge>();

            // Use grid to quickly localize search to few other edges.
            IwTArray<IwSimple2DLineOrPoint> pLinesOrPoints = pointsHit;

            if (pVertexGrid != null)
            {
                pVertexGrid.GetObjectsInBox(triBox, pLinesOrPoints);
                foreach (IwSimple2DLineOrPoint pData in pLinesOrPoints)
                {
                    vertices.Add(pData.m_relatedObject as IwPolyEdge);
                }
            }
            else
            {
                GetPolyEdges(vertices);
            }

            int vertexCount = vertices.Size;
            if (vertexCount == 0)
            {
                return;
            }

            // Solve the problem in 2D
            IwPolyEdge[] edgesOfInterest = vertices.DataArray;

            // Vectors representing coplanar edges 
            IwVector2d p1ToP0 = t2 - t1;
            IwVector2d p2ToP1 = t3 - t2;
            IwVector2d p0ToP2 = t1 - t3;

            // Vectors perpendicular to those edges
            IwVector2d p1ToP0Perp = new IwVector2d(-p1ToP0.y, p1ToP0.x);
            IwVector2d p2ToP1Perp = new IwVector2d(-p2ToP1.y, p2ToP1.x);
            IwVector2d p0ToP2Perp = new IwVector2d(-p0ToP2.y, p0ToP2.x);

            double dClosestVertexU = LargeNumber;

            for (int i = 0; i < vertexCount; i++)
            {
                IwPolyEdge pVertexEdge = edgesOfInterest[i];

                // Do not consider the vertices we are joining in this calc!
                if ((pVertexEdge == crP0) || (pVertexEdge == crP1) || (pVertexEdge == crP2))
                {
                    continue;
                }

                IwPolyVertex pCandidateVertex = pVertexEdge.StartVertex;

                // Check incident vertices as well.
                if ((pCandidateVertex == poVertex) || (pCandidateVertex == p1Vertex) || (pCandidateVertex == p2Vertex))
                {
                    continue;
                }

                // If they dont share the same face (perhaps multiple polytri faces share common polygons).
                // If not this polyFace, not relevant.
                if (pVertexEdge.ListOwner.ListOwner as IwPolyFace != this)
                {
                    continue;
                }

                IwVector2d tv = new IwVector2d(pVertexEdge.StartPoint);

                // First check, is it on the 2D bounding box?
                if (triBox.ContainsPoint2d(tv, pCandidateVertex.Tolerance) == false)
                {
                    continue;
                }

                // Now check perpendicular distance to each vertex.
                IwGeometryUtilities.Line2DClosestPoint(t1, p1ToP0Perp, tv, out double dVertexU);
                IwGeometryUtilities.Line2DClosestPoint(t2, p2ToP1Perp, tv, out double dVertexV1);
                IwGeometryUtilities.Line2DClosestPoint(t3, p0ToP2Perp, tv, out double dVertexV2);

                // Both of these are containments, not inside
                if ((dVertexU > -triSize) && (dVertexV1 > -triSize) && (dVertexV2 > -triSize))
                {
                    vertexIsCloseOrInside = true;
                }

                // Containment tolerance.
                if ((dVertexU < -triSize) || (dVertexV1 < -triSize) || (dVertexV2 < -triSize))
                {
                    continue;
                }

                // Coincidence tolerance.
                if ((tv.DistanceBetweenSquared(t1) < (triSize * triSize)) ||
                    (tv.DistanceBetweenSquared(t2) < (triSize * triSize)) ||
                    (tv.DistanceBetweenSquared(t3) < (triSize * triSize)))
                {
                    continue;
                }

                // This point is in this triangle.
                rInsideVertices.Add(pVertexEdge);

                // Now track, which vertex do we store with respect to the first point in
                // this local triangle.
                if (dVertexU >= dClosestVertexU)
                {
                    continue;
                }

                dClosestVertexU = dVertexU;
                rpVertexClosestToV0V1 = pVertexEdge;
            }
        }

        /// <summary>
        /// Find near points to a triangle consisting of three points on this face's boundary.
        /// </summary>
        /// <param name="crP0">First point of a triangle.</param>
        /// <param name="crP1">Second point of a triangle.</param>
        /// <param name="crP2">Third point of a triangle.</param>
        /// <param name="pVertexTree">The tree of edges in this face.</param>
        /// <param name="usedEdges"></param>
        /// <param name="rInsideVertices">The inside vertices to return</param>
        /// <param name="rpVertexClosestToV0V1"></param>
        public void FindVerticesInTriangle(IwVector3d crP0,
                                            IwVector3d crP1, IwVector3d crP2, IwTree<IwPolyEdge> pVertexTree,
                                            Dictionary<IwPolyEdge, IwPolyEdge> usedEdges,
                                            IwTArray<IwPolyEdge> rInsideVertices, out IwPolyEdge rpVertexClosestToV0V1)
        {
            rpVertexClosestToV0V1 = null;
            rInsideVertices.ReSet();

            // Extract edges, ensure point integrity
            IwVector3d t1 = crP0;
            IwVector3d t2 = crP1;
            IwVector3d t3 = crP2;

            double triSize = Tolerance;
            IwExtent3d triBox = new IwExtent3d(t1);
            triBox.AddPoint3d(t2);
            triBox.AddPoint3d(t3);
            triBox.ExpandAbsolute(triSize * 10.0);

            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>(256);

            if (pVertexTree != null)
            {
                pVertexTree.GetObjectsInBox(triBox, edges);
            }
            else
            {
                GetPolyEdges(edges);
            }

            if (edges.Size == 0)
            {
                return;
            }

            double closestVertexUDot = LargeNumber;
            double closestVertexVDot = LargeNumber;

            // First, create a face normal
            IwVector3d t1ToT2 = t2 - t1; // p1ToP0 in 2D version
            IwVector3d t1ToT3 = t3 - t1; // p2ToP0 in 2D version

            IwVector3d t3ToT1 = t1 - t3; // p0ToP2 in 2D version
            IwVector3d t3ToT2 = t2 - t3; // p2ToP1 in 2D version

            // This forms the triangle's normal vector.
            IwVector3d ijkNormal = t1ToT2 * t1ToT3;
            // A degenerate triangle has no usable normal; it returns with no inside points.
            if (ijkNormal.LengthSquared() < (1e-12 * 1e-12))
            {
                return;
            }

            ijkNormal.Unitize();

            // Setup the rotation sense
            double rotateTWithRespectT3DToT1 = ijkNormal.CCWAngleBetweenInRadians(t1ToT2, t1ToT3);
            double rotateTWithRespectT3DToT2 = ijkNormal.CCWAngleBetweenInRadians(t3ToT1, t3ToT2);

            for (int i = 0; i < edges.Size; i++)
            {
                IwPolyEdge pVertexEdge = edges[i];
                // Do not consider the vertices we are joining in this calc!
                if ((usedEdges != null) && (usedEdges.ContainsKey(pVertexEdge)))
                {
                    continue;
                }

                IwPolyVertex pCandidateVertex = pVertexEdge.StartVertex;

                // If they dont share the same face (perhaps multiple polytri faces share common polygons).
                // If not this polyFace, not relevant.
                if (pVertexEdge.PolyFace != this)
                {
                    continue;
                }

                IwVector3d tv = pVertexEdge.StartPoint;

                // First check, is it in the bounding box?
                if (triBox.ContainsPoint3d(tv, pCandidateVertex.Tolerance) == false)
                {
                    continue;
                }

                IwVector3d t2ToTv = tv - t1;

                if (t2ToTv.LengthSquared() < (triSize * triSize))
                {
                    continue; // Coincident vertex
                }

                double dRotationU = ijkNormal.CCWAngleBetweenInRadians(t1ToT2, t2ToTv);
                if (dRotationU < 0.0)
                {
                    dRotationU += (2.0 * System.Math.PI);
                }

                // Do not pick V in triangle U because of impossibility of finitely precise angular calcs.
                // Use geometric tolerance
                if (dRotationU > (rotateTWithRespectT3DToT1 + 0.000001))
                {
                    continue;
                }

                // Now do the same for point tv with respect to t3
                IwVector3d t3ToTv = tv - t3;
                if (t3ToTv.LengthSquared() < (triSize * triSize))
                {
                    continue; // Coincident vertex
                }

                double dRotationAboutV = ijkNormal.CCWAngleBetweenInRadians(t3ToT1, t3ToTv);
                if (dRotationAboutV < 0.0)
                {
                    dRotationAboutV += (2.0 * System.Math.PI);
                }

                // Do not pick V in triangle U because of impossibility of finitely precise angular calcs.
                // Use geometric tolerance
                if (dRotationAboutV > (rotateTWithRespectT3DToT2 + 0.000001))
                {
                    continue;
                }

                // Coincidence tolerance.
                if (tv.DistanceBetweenSquared(t2) < (triSize * triSize))
                {
                    continue;
                }

                // This point is in this triangle.
                rInsideVertices.Add(pVertexEdge);

                // Prefers the smallest angle at t1. Within 1e-12 of a tie, the smaller angle at t3
                // wins.
                if (dRotationU > (closestVertexUDot + 1e-12))
                {
                    continue;
                }

                if ((dRotationU >= (closestVertexUDot - 1e-12)) && (dRotationAboutV >= closestVertexVDot))
                {
                    continue;
                }

                closestVertexUDot = dRotationU;
                closestVertexVDot = dRotationAboutV;
                rpVertexClosestToV0V1 = pVertexEdge;
            }
        }
        # endregion

        public virtual IwCPolyFace CPolyFace => m_pCFace;

        public virtual void GetFacesOfComposite(IwTArray<IwPolyFace> rFaces)
        {
            rFaces.ReSet();
            rFaces.Add(this);
        }

        public void GetFaceDetail(out int rlLamina, out int rlNonManifold, out int rlManifold)
        {
            rlLamina = rlManifold = rlNonManifold = 0;

            IwTArray<IwPolyEdge> pPolyEdges = new IwTArray<IwPolyEdge>(16);
            GetPolyEdges(pPolyEdges);

            for (int i = 0; i < pPolyEdges.Size; i++)
            {
                IwPolyEdge pEdge = pPolyEdges[i];

                if (pEdge.IsLamina())
                {
                    rlLamina++;
                }
                else if (pEdge.IsManifold())
                {
                    rlManifold++;
                }
                else
                {
                    rlNonManifold++;
                }
            }
        }

        public object GetOriginalFace()
        {
            return m_pFace;
        }

        public void SetOriginalFace(object pFace)
        {
            m_pFace = pFace;
        }

        /// <summary>
        /// The cast throws if the owner is not a shell. PolyBrep then gets null from a null owner.
        /// </summary>
        public IwPolyShell PolyShell => (IwPolyShell)ListOwner;

        public virtual IwPolyBrep PolyBrep
        {
            get
            {
                var shell = PolyShell;
                return shell?.PolyBrep;
            }
        }
        /// <summary>
        /// The first loop in the face's list is taken as the outer loop. With no loops this is
        /// null, and GetOuterLoopEdgesCount then throws.
        /// </summary>
        public IwPolyLoop OuterLoop => (IwPolyLoop)ListHead;

        public int GetOuterLoopEdgesCount()
        {
            return OuterLoop.ListCount;
        }

        public int GetNumberOfLoops()
        {
            return ListCount;
        }

        public IwTArray<IwPolyLoop> GetPolyLoops()
        {
            var loops = new IwTArray<IwPolyLoop>();
            GetPolyLoops(loops);
            return loops;
        }

        public void GetPolyLoops(IwTArray<IwPolyLoop> rPolyLoops)
        {
            GetListObjects(rPolyLoops);
        }

        public IwPolyEdge GetFirstPolyEdge()
        {
            IwPolyLoop pLoop = ListHead as IwPolyLoop;
            if (pLoop == null)
            {
                // A face with no loop, or whose first loop has no edge, is an error here and never
                // returns null.
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }

            IwPolyEdge pEdge = pLoop.ListHead as IwPolyEdge;
            if (pEdge == null)
            {
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }

            return pEdge;
        }

        public void GetPoints(IwTArray<IwVector3d> ccwPointsOfFace)
        {
            ccwPointsOfFace.ReSet();

            foreach (var polyEdge in GetPolyEdges())
            {
                ccwPointsOfFace.Add(polyEdge.StartPoint);
            }
        }

        public IwTArray<IwVector3d> GetPoints()
        {
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            GetPoints(points);
            return points;
        }

        public virtual void GetPolyEdges(IwTArray<IwPolyEdge> rPolyEdges)
        {
            rPolyEdges.ReSet();
            // Works on the backing array directly for speed; edges are written by index and the
            // logical size is set only once at the end, after ReSet emptied it.
            int allocSize = rPolyEdges.DataSize;
            int count = 0;

            var head = ListHead;
            var edges = rPolyEdges.DataArray;
            if (head != null)
            {
                do
                {
                    var pLoop = head as IwPolyLoop;

                    // Sizes the array before each loop is walked so the indexed writes below
                    // never run past the backing array and are not cleared by a later SetSize;
                    // DataArray is re-read because SetSize may replace it.
                    int iUsedSize = count + pLoop.ListCount;
                    rPolyEdges.SetSize(iUsedSize);
                    edges = rPolyEdges.DataArray;
                    if (iUsedSize > allocSize)
                    {
                        allocSize = rPolyEdges.DataSize;

                        // Caps the edge count at ten million; past that the output is cleared and
                        // an UnhandledCase exception is thrown.
                        if (iUsedSize > 10000000)
                        {
                            rPolyEdges.Clear();
                            IwAssert.Throw(IwThrowExceptions.UnhandledCase);
                        }
                    }

                    var pEdge = pLoop.ListHead;
                    if (pEdge != null)
                    {
                        // Each loop's edges form a circular list, so the walk stops on returning
                        // to that loop's head; loops are walked the same way from the face's head.
                        do
                        {
                            var polyEdge = pEdge as IwPolyEdge;

                            edges[count++] = polyEdge;

                            pEdge = pEdge.NextListNode;
                        } while (pEdge != pLoop.ListHead);
                    }

                    head = head.NextListNode;
                } while (head != ListHead);

                // Fixes the logical size to the number of edges written, which may be below the
                // allocated size. An empty face leaves the array as ReSet left it.
                rPolyEdges.SetSize(count);
            }
        }

        public IwTArray<IwPolyEdge> GetPolyEdges()
        {
            var edges = new IwTArray<IwPolyEdge>();
            GetPolyEdges(edges);
            return edges;
        }
    }
}
