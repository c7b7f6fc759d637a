/*
 * Resolves small closed loops and cuts faces while quad tessellating the mesh held in PolyBrep.
 * The full CutFace overload drives the work. It may first collapse edges at a reflex corner. It
 * then lets IsSmallClosedLoop handle loops of two to six edges, and asks TryToOptimizeStartEdge
 * whether to cut the radial face or split the CW neighbour with InsertTriangleToSplitEdge. After
 * that it cuts the face and, through TryFindSubdivision, recurses along the CCW edge. Every path
 * edits PolyBrep in place, registers finished loops through AddQuadLoop/AddQuad, shares the
 * m_iCutFaceCallCount cap and clears temporary data at entry and exit.
 * AttributeReorderingCrossLoopDefault applies two-edge cuts at interior valence-2 vertices of
 * faces with five or fewer edges.
 */
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{    
    public partial class IwQuadTessOnSculptedMesh : IwQuadTessellatorCommon
    {
        #region Helper functions

        /// <summary>
        /// Optimizes start edge for splitting a big quad into two quads.
        /// </summary>
        private bool TryToOptimizeStartEdge(IwPolyEdge startEdge, double limitAngle, out double ratioCut)
        {
            // ratioCut stays 1.0 unless a branch sets it. The caller reads a true result with
            // ratioCut above 1 as "cut the radial face of startEdge", and a ratioCut at or below 1
            // as "split the CW edge".
            ratioCut = 1.0;
            // Ratios outside the range 0.5 to 2 count as unbalanced and make the method return
            // true at once.
            double maxSubdivisionRatio = 2.0;

            IwPolyEdge cwEdge = startEdge.CWPolyEdge;

            // The sign of limitAngle picks the scheme. A negative value measures against a larger
            // edge reached through radials and clamps the result. A non-negative value projects
            // vertices onto edge lines and tests neighbours.
            if (limitAngle < 0.0)
            {
                // The GetAge values of startEdge's end vertex and cwEdge's start vertex pick one
                // of three cases; equal ages fall through to a length comparison.
                if (startEdge.EndVertex.GetAge() < cwEdge.StartVertex.GetAge()) // detects a bigger neighbor
                {
                    // The big edge's ends are reached across the radials of cwEdge and of cwEdge's
                    // CW edge, so this branch needs both radials to be non-null.
                    IwPolyVertex bigEdgeStartVertex = cwEdge.Radial.CCWPolyEdge.EndVertex;
                    IwPolyVertex bigEdgeEndVertex = cwEdge.CWPolyEdge.Radial.CCWPolyEdge.EndVertex;
                    IwPolyVertex edgeVertex = startEdge.EndVertex;

                    IwVector3d bigEdgeStartPoint = GetPoint(bigEdgeStartVertex);
                    IwVector3d bigEdgeEndPoint = GetPoint(bigEdgeEndVertex);
                    IwVector3d edgePoint = GetPoint(edgeVertex);

                    double distance1 = edgePoint.DistanceBetween(bigEdgeStartPoint);
                    double distance2 = edgePoint.DistanceBetween(bigEdgeEndPoint);

                    // The edge point lies nearer the big edge's start, so the cut position is
                    // taken along cwEdge.
                    if (distance1 < distance2)
                    {
                        IwVector3d adjacentEdgeEndPoint = GetPoint(startEdge.CCWPolyEdge.EndVertex);

                        // If the vertex after startEdge's end is already farther from the big
                        // edge's start than the edge point, no better split exists and the method
                        // gives up.
                        if (adjacentEdgeEndPoint.DistanceBetween(bigEdgeStartPoint) > distance1)
                        {
                            // not possible to optimize
                            return false;
                        }

                        // ratio is the edge point's position along cwEdge's line, clamped to [0.5,
                        // 0.8], so ratioCut = 1 - ratio lies in [0.2, 0.5]. For example, 0.9
                        // clamps to 0.8 and gives 0.2, while 0.3 clamps to 0.5 and gives 0.5.
                        IwVector3d dir = GetClosestPointOnEdgeLine(cwEdge, edgePoint, out double ratio);
                        // find proper subdivision
                        if (ratio < 0.5)
                        {
                            ratio = 0.5;
                        }else if(ratio > 0.8)
                        {
                            ratio = 0.8;
                        }
                        ratioCut = 1.0 - ratio;
                        return true;
                    }
                    else
                    {
                        // Projects the big edge's start onto startEdge and clamps the ratio to
                        // [0.2, 0.5], so ratioCut = 1/ratio lies in [2, 5]. For example, 0.25
                        // gives 4, and 0.1 clamps to 0.2 and gives 5.
                        IwVector3d dir = GetClosestPointOnEdgeLine(startEdge, bigEdgeStartPoint, out double ratio);
                        // find proper subdivision
                        if (ratio > 0.5)
                        {
                            ratio = 0.5;
                        }else if (ratio < 0.2)
                        {
                            ratio = 0.2;
                        }
                        ratioCut = 1.0 / ratio;
                        return true;
                    }
                }
                else if (startEdge.EndVertex.GetAge() > cwEdge.StartVertex.GetAge()) // detects a big edge
                {
                    // Mirror of the case above: the big edge is read across the radials of
                    // startEdge and its CCW edge, and the edge point is cwEdge's start.
                    IwPolyVertex bigEdgeStartVertex = startEdge.Radial.CWPolyEdge.StartVertex;
                    IwPolyVertex bigEdgeEndVertex = startEdge.CCWPolyEdge.Radial.CWPolyEdge.StartVertex;
                    IwPolyVertex edgeVertex = cwEdge.StartVertex;

                    IwVector3d bigEdgeStartPoint = GetPoint(bigEdgeStartVertex);
                    IwVector3d bigEdgeEndPoint = GetPoint(bigEdgeEndVertex);
                    IwVector3d edgePoint = GetPoint(edgeVertex);

                    double distance1 = edgePoint.DistanceBetween(bigEdgeStartPoint);
                    double distance2 = edgePoint.DistanceBetween(bigEdgeEndPoint);

                    if (distance1 < distance2)
                    {
                        IwPolyVertex adjacentEdgeStartVertex = cwEdge.CWPolyEdge.StartVertex;
                        IwVector3d adjacentEdgeStartPoint = GetPoint(adjacentEdgeStartVertex);

                        // Same give-up test as above, using the vertex before cwEdge instead of
                        // the vertex after startEdge.
                        if( bigEdgeStartPoint.DistanceBetween(adjacentEdgeStartPoint) > distance1)
                        {
                            // Not able to improve
                            return false;
                        }

                        // Clamps the edge point's ratio along startEdge to [0.2, 0.5], giving
                        // ratioCut between 2 and 5.
                        IwVector3d dir = GetClosestPointOnEdgeLine(startEdge, edgePoint, out double ratio);
                        // find proper subdivision
                        if (ratio > 0.5)
                        {
                            ratio = 0.5;
                        }
                        else if (ratio < 0.2)
                        {
                            ratio = 0.2;
                        }
                        ratioCut = 1.0 / ratio;
                        return true;

                    }
                    else
                    {
                        // Clamps the big edge start's ratio along cwEdge to [0.5, 0.8], giving
                        // ratioCut between 0.2 and 0.5.
                        IwVector3d dir = GetClosestPointOnEdgeLine(cwEdge, bigEdgeStartPoint, out double ratio);
                        // find proper subdivision
                        if (ratio < 0.5)
                        {
                            ratio = 0.5;
                        }
                        else if (ratio > 0.8)
                        {
                            ratio = 0.8;
                        }
                        ratioCut = 1.0 - ratio;
                        return true;
                    }
                }
                else
                {// use equal size edges
                    // Equal ages compare the two edge lengths. Lengths 3 and 1 give 3, above 2, so
                    // the result is true. Lengths 1.5 and 1 give false, with 1.5 left in ratioCut.
                    // A zero-length CW edge gives infinity, which also returns true.
                    double length3d = startEdge.Length();
                    double length3dOfCWEdge = startEdge.CWPolyEdge.Length();

                    ratioCut = length3d / length3dOfCWEdge;
                    if(ratioCut > maxSubdivisionRatio || ratioCut < 1.0/ maxSubdivisionRatio)
                    {
                        return true;
                    }
                    return false;
                }
            }
            else
            {
                // Non-negative scheme: cwEdge's start is projected onto startEdge's line, and
                // ratio is its position there.
                if (startEdge.EndVertex.GetAge() < cwEdge.StartVertex.GetAge())// handle for subdivisions along the edge edge
                {
                    IwVector3d cwPt = GetPoint(cwEdge.StartVertex);
                    IwVector3d dir = GetClosestPointOnEdgeLine(startEdge, cwPt, out double ratio);
                    // A negative ratio means the projection falls behind startEdge's start, so the
                    // method gives up.
                    if (ratio < 0.0)
                    {
                        return false;
                    }
                    // ratioCut = 1/ratio is out of balance when ratio is above 2 or below 0.5. A
                    // ratio of 0 gives infinity and also returns true.
                    ratioCut = 1.0 / ratio;
                    if (ratioCut > maxSubdivisionRatio || ratioCut < 1.0 / maxSubdivisionRatio)
                    {
                        return true;
                    }
                    // For ratio in (1.2, 2], the cut is wanted if cwEdge's start is closer to the
                    // vertex after startEdge's end than to that end, or if the CW edge exceeds
                    // Maximum3DEdgeLength.
                    if (ratio > 1.2)
                    {
                        IwVector3d cwccwPt = cwEdge.StartPoint;
                        double distance = cwccwPt.DistanceBetween(startEdge.EndPoint);
                        if (cwccwPt.DistanceBetween(startEdge.CCWPolyEdge.EndPoint) < distance)
                        {
                            return true;
                        }
                        if (startEdge.CWPolyEdge.Length() > Maximum3DEdgeLength)
                        {
                            return true;
                        }
                    }
                    // For ratio in [0.5, 0.8), the mirrored test applies: startEdge's end is
                    // compared with the vertex before cwEdge's start, and startEdge's own length
                    // is checked.
                    if (ratio < 0.8)
                    {
                        IwVector3d endpointPt = startEdge.EndPoint;
                        double distance = endpointPt.DistanceBetween(cwEdge.StartPoint);
                        if (endpointPt.DistanceBetween(cwEdge.CWPolyEdge.StartPoint) < distance)
                        {
                            return true;
                        }
                        if (startEdge.Length() > Maximum3DEdgeLength)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                else if (startEdge.EndVertex.GetAge() > cwEdge.StartVertex.GetAge())
                {
                    // startEdge's end is projected onto cwEdge's line. A cutRatio beyond 1 means
                    // it lies past that line's far end, and the method gives up.
                    IwVector3d dir = GetClosestPointOnEdgeLine(cwEdge, GetPoint(startEdge.EndVertex), out double cutRatio);
                    if (cutRatio > 1.0)
                    {
                        return false;
                    }
                    // ratioCut = 1 - cutRatio leaves the range [0.5, 2] when cutRatio is above 0.5
                    // or below -1. For example, 0.6 gives 0.4 (true) and -1.5 gives 2.5 (true).
                    ratioCut = 1.0 - cutRatio;
                    if (ratioCut > maxSubdivisionRatio || ratioCut < 1.0 / maxSubdivisionRatio)
                    {
                        return true;
                    }
                    // For the remaining cutRatio in (0.2, 0.5], the method returns true when
                    // cwEdge's start lies nearer the vertex after startEdge's end than to that
                    // end.
                    if (cutRatio > 0.2)
                    {
                        IwVector3d cwccwPt = cwEdge.StartPoint;
                        double distance = cwccwPt.DistanceBetween(startEdge.EndPoint);
                        if (cwccwPt.DistanceBetween(startEdge.CCWPolyEdge.EndPoint) < distance)
                        {
                            return true;
                        }
                    }
                    // For cutRatio in [-1, -0.2), the mirrored neighbour test runs against the
                    // vertex before cwEdge's start.
                    if (cutRatio < -0.2)
                    {
                        IwVector3d cwccwPt = startEdge.EndPoint;
                        double distance = cwccwPt.DistanceBetween(cwEdge.StartPoint);
                        if (cwccwPt.DistanceBetween(cwEdge.CWPolyEdge.StartPoint) < distance)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                else
                {
                    // Equal ages: both edges are measured along the bisector of startEdge's
                    // direction and cwEdge's reversed direction.
                    IwVector3d dir0 = GetEdgeVector(startEdge);
                    IwVector3d dir1 = GetEdgeVector(cwEdge);

                    dir1 = -dir1;
                    dir0.Unitize();
                    dir1.Unitize();

                    // The sum of two unit vectors bisects their angle. It vanishes when the two
                    // point opposite ways.
                    IwVector3d dirs = dir0 + dir1;

                    // A squared length under 1e-24 leaves no usable bisector, so no optimisation
                    // is tried.
                    if (dirs.LengthSquared() < 1e-24)
                    {
                        // edges are alligned
                        return false;
                    }
                    dirs.Unitize();
                    IwVector3d pt0 = GetPoint(startEdge.StartVertex);
                    // dist0 and dist1 are the positions of startEdge's end and cwEdge's start
                    // along the bisector line through startEdge's start.
                    IwGeometryUtilities.LineClosestPoint(pt0, dirs, GetPoint(startEdge.EndVertex), out double dist0);
                    IwGeometryUtilities.LineClosestPoint(pt0, dirs, GetPoint(cwEdge.StartVertex), out double dist1);// dist1 may be less then 0 when angle was too small
                    if (dist1 < 0.0)
                    {
                        IwAssert.Fails();
                    }
                    // For example, dist0 = 3 and dist1 = 1 give ratioCut 3, above 2, so the result
                    // is true.
                    ratioCut = dist0 / dist1;
                    if (ratioCut > maxSubdivisionRatio)
                    {
                        return true;
                    }
                    if (ratioCut < 1.0 / maxSubdivisionRatio)
                    {
                        return true;
                    }
                    // For ratioCut in (1.3, 2], the vertex before cwEdge's start is projected too.
                    // With dist0 = 1.5 and that projection at 1.6, 1.5/1.6 = 0.94 exceeds 0.85, so
                    // the result is true.
                    if (ratioCut > 1.3)
                    {
                        IwGeometryUtilities.LineClosestPoint(pt0, dirs, cwEdge.CWPolyEdge.StartPoint, out double closestAlongcwCwEdge);
                        if (dist0 / closestAlongcwCwEdge > 0.85)
                        {
                            return true;
                        }
                    }
                    // For ratioCut in [0.5, 0.85), the vertex after startEdge's end is projected.
                    // The result is true when its position is under 1.2 times dist1.
                    if (ratioCut < 0.85)
                    {
                        IwGeometryUtilities.LineClosestPoint(pt0, dirs, startEdge.CCWPolyEdge.EndPoint, out double closestAlongCCWccwEdge);
                        if (closestAlongCCWccwEdge / dist1 < 1.2)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }


        /// <summary> Merges a closed five or six sided loop of the edge into two quads. </summary>
        /// <param name="edge"></param>
        public bool IsClosed5or6Sided(IwPolyEdge edge)
        {
            // valence here is the number of edges in the edge's loop, not a vertex valence.
            IwPolyLoop loop = edge.PolyLoop;
            int valence = loop.GetNumberOfPolyEdges();
            if (valence < 5 || valence > 6)
            {
                return false;
            }
            IwPolyFace thisPolyFace = edge.PolyFace;
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            loop.GetPolyEdges(polyEdges);

            // A loop vertex with only two edges that is not a lamina vertex aborts the whole
            // merge.
            foreach(IwPolyEdge currentLoopEdge in polyEdges)
            {
                if (currentLoopEdge.StartVertex.ComputeValence() == 2)
                {
                    if (!currentLoopEdge.StartVertex.IsLaminaVertex())
                    {// stop quad level traversing
                        return false;
                    }
                }
            }
            IwPolyEdge tobeMerged0 = null;
            IwPolyEdge tobeMerged1 = null;
            if (valence == 5)
            {
                // The large starting value lets the first measured sector angle replace it. The
                // loop edge with the smallest angle becomes the candidate.
                double smallestAngle = 1.7976931348623158e+307;
                IwPolyEdge closedLoopEdgeCandidateIndex = null;
                foreach (IwPolyEdge currentLoopEdge in polyEdges)
                {
                    double angle = ComputePositiveCCWSectorAngle(currentLoopEdge); //sector angle
                    if (angle < smallestAngle)
                    {
                        closedLoopEdgeCandidateIndex = currentLoopEdge;
                        smallestAngle = angle;
                    }
                }
                // CanMakeManifoldNonPlanar receives the candidate's CW edge's start and the
                // candidate's end vertex, and fills tobeMerged0 and tobeMerged1 when a new edge
                // can join them.
                if(closedLoopEdgeCandidateIndex != null && CanMakeManifoldNonPlanar(closedLoopEdgeCandidateIndex.CWPolyEdge.StartVertex, closedLoopEdgeCandidateIndex.EndVertex, out tobeMerged0, out tobeMerged1))
                {
                }
            }
            if (valence == 6)
            {
                IwPolyEdge closedLoopEdgeCandidateIndex = null;
                double minimumLength = 1.7976931348623158e+307;
                foreach (IwPolyEdge currentPolyEdge in polyEdges)
                {
                    // An edge's start and the end of the edge two CCW steps later sit three edges
                    // apart, at opposite corners of the six-sided loop. Each such diagonal is
                    // measured twice, and the first shortest one wins.
                    double length = currentPolyEdge.StartPoint.DistanceBetween(currentPolyEdge.CCWPolyEdge.CCWPolyEdge.EndPoint);
                    if (length < minimumLength)
                    {
                        closedLoopEdgeCandidateIndex = currentPolyEdge;
                        minimumLength = length;
                    }
                }
                // Splitting along an opposite diagonal leaves three old edges plus the new edge on
                // each side, that is, two four-sided loops.
                if(closedLoopEdgeCandidateIndex != null&& CanMakeManifoldNonPlanar(closedLoopEdgeCandidateIndex.StartVertex, closedLoopEdgeCandidateIndex.CCWPolyEdge.CCWPolyEdge.EndVertex, out tobeMerged0, out tobeMerged1))
                {
                }
            }
            // A merge happens only when CanMakeManifoldNonPlanar produced both edges; the empty
            // if-bodies above rely on its out values alone.
            if(tobeMerged0 != null && tobeMerged1 != null)
            {
                // MakeManifoldEdgeAdvanced inserts an edge between tobeMerged0 and tobeMerged1 in
                // tobeMerged0's face.
                tobeMerged0.PolyFace.MakeManifoldEdgeAdvanced(PolyBrep, tobeMerged0, tobeMerged1, false, true, true, out IwPolyEdge newEdge, out IwPolyLoop newLoop, out IwPolyFace newFace, false);

                // If no non-wire edge is found, neither loop is registered, yet the method still
                // reports true.
                newEdge = GetNonWireForRadial(newEdge);
                if (newEdge != null)
                {
                    AddQuadLoop(newEdge.PolyLoop);
                    AddQuadLoop(newEdge.Radial.PolyLoop);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Registers a loop through AddQuad. A loop whose face holds more loops is first moved into
        /// a fresh face with the same tolerance and shell, so AddQuad receives a face built around
        /// this loop.
        /// </summary>
        public void AddQuadLoop(IwPolyLoop quadLoop)
        {
            IwPolyFace loopsPolyFace = quadLoop.PolyFace;
            if (loopsPolyFace.GetNumberOfLoops() == 1)
            {
                AddQuad(loopsPolyFace);
            }
            else
            {
                IwPolyFace along3DPolyFace = new IwPolyFace(loopsPolyFace.Tolerance, null, null, loopsPolyFace.PolyShell);
                loopsPolyFace.Remove(quadLoop);
                along3DPolyFace.PostInsert(quadLoop);
                AddQuad(along3DPolyFace);
            }
        }


        /// <summary>
        /// Resolves a small closed loop at the edge: five or six sided loops are merged into quads,
        /// two sided loops are removed and their neighbours glued, three or four sided loops are added as quads.
        /// </summary>
        public bool IsSmallClosedLoop(IwPolyEdge edge)
        {
            // Five- and six-sided loops are tried first. If they cannot be split, the edge-count
            // checks below do not match and the result is false.
            if (IsClosed5or6Sided(edge))
            {
                return true;
            }

            // Two CCW steps return to the edge, so the loop has exactly two edges.
            if (edge.CCWPolyEdge.CCWPolyEdge == edge)
            {
                IwPolyLoop edgesPolyLoop = edge.PolyLoop;
                IwPolyFace nakedPolyFace = edge.PolyFace;
                IwPolyFace polyFaceToBeDeleted = null;
                // Detaching the loop into its own face lets the delete below remove only this loop
                // and keep the face's other loops.
                if (nakedPolyFace.GetNumberOfLoops() > 1)
                {
                    IwPolyFace along3DPolyFace = new IwPolyFace(nakedPolyFace.Tolerance, null, null, nakedPolyFace.PolyShell);
                    nakedPolyFace.Remove(edgesPolyLoop);
                    along3DPolyFace.PostInsert(edgesPolyLoop);
                    polyFaceToBeDeleted = along3DPolyFace;
                }
                else
                {
                    polyFaceToBeDeleted = nakedPolyFace;
                }

                if (polyFaceToBeDeleted != null)
                {
                    // then glue the radial edges
                    IwPolyEdge edgesStartLamina = edge.Radial;
                    // Both radials are read before DeletePolyFace removes the loop's edges.
                    IwPolyEdge onLaminaEdgesEndLamina = edge.CCWPolyEdge.Radial;
                    PolyBrep.DeletePolyFace(polyFaceToBeDeleted, false, true, true);
                    // The radials are glued only when both exist; otherwise the face is deleted
                    // and nothing is glued.
                    if (edgesStartLamina != null && onLaminaEdgesEndLamina != null)
                    {
                        PolyBrep.GlueSimple(edgesStartLamina, onLaminaEdgesEndLamina);
                    }
                }
                else
                {
                    IwAssert.Fails();
                }
                return true;
            }
            else if(edge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge == edge || edge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge == edge)
            {
                // Loops of three or four edges are registered as they are.
                AddQuadLoop(edge.PolyLoop);
                return true;
            }
            // Any other loop size is left for the caller to cut.
            return false;
        }

        #region MakeTrianglesOutOfSmallPolylines
        private bool CutFace(IwPolyEdge startEdge, bool disturbEdge, double alongCWRatio)
        {
            // Fresh scratch arrays are supplied, and whatever the full overload gathers into them
            // is discarded.
            IwTArray<IwPolyFace> firstFaceLeft = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyVertex> cwVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> firstEdgeLoop = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> facesTotalPolyEdges = new IwTArray<IwPolyEdge>();
            return CutFace(startEdge, disturbEdge, alongCWRatio, firstFaceLeft, cwVertices, firstEdgeLoop, facesTotalPolyEdges, false);
        }

        public bool InsertTriangleToSplitEdge(IwPolyEdge edgeOnBoundary)
        {
            // Only a manifold edge is split, because the new edge is built in its radial face.
            if (edgeOnBoundary.IsManifold())
            {
                // The split point is the edge's value at parameter 0.5, passed through
                // CloseCurveLength.
                IwVector3d splitPoint = CloseCurveLength(edgeOnBoundary.Evaluate(0.5));
                IwPolyEdge radialEdge = edgeOnBoundary.Radial;
                // The face across the edge must have exactly four edges before the split.
                if (radialEdge.PolyLoop.GetNumberOfPolyEdges() == 4)
                {
                    // The split comes first, so the distances below are measured on the loop after
                    // the new vertex is added.
                    PolyBrep.MakeVertexSplitPolyEdge(edgeOnBoundary, splitPoint, out IwPolyEdge newSplitEdge, out IwPolyVertex newSplitVertex);
                    double cwDistance = radialEdge.CWPolyEdge.StartPoint.DistanceBetween(radialEdge.CCWPolyEdge.StartPoint);
                    double oppositeDistance = radialEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.StartPoint.DistanceBetween(radialEdge.CCWPolyEdge.StartPoint);
                    IwPolyEdge newEdge;
                    IwPolyLoop newLoop;
                    IwPolyFace newFace;
                    // The shorter of the two candidate spans decides which pair of edges gets the
                    // new edge. Either way the new face goes to AddQuad.
                    if (cwDistance < oppositeDistance)
                    {
                        radialEdge.PolyFace.MakeManifoldEdgeAdvanced(PolyBrep, radialEdge.CWPolyEdge, radialEdge.CCWPolyEdge, false, true, true, out newEdge, out newLoop, out newFace, false);
                        AddQuad(newFace);
                        return true;
                    }
                    radialEdge.PolyFace.MakeManifoldEdgeAdvanced(PolyBrep, radialEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, radialEdge.CCWPolyEdge, false, true, true, out newEdge, out newLoop, out newFace, false);
                    AddQuad(newFace);
                    return true;
                }
            }
            // No edit is made when the edge is not manifold or the radial loop has another edge
            // count.
            return false;
        }

        private bool CutFace(IwPolyEdge startEdge, bool disturbEdge, double alongCWRatio, IwTArray<IwPolyFace> firstFaceLeft, IwTArray<IwPolyVertex> cwVertices, IwTArray<IwPolyEdge> firstEdgeLoop, IwTArray<IwPolyEdge> facesTotalPolyEdges, bool nested = false)
        {
            // The output arrays are cleared on every call. firstFaceLeft is not cleared, so it
            // keeps accumulating through the recursion below.
            ResetTemporaryData();
            cwVertices.ReSet();
            firstEdgeLoop.ReSet();
            facesTotalPolyEdges.ReSet();
            // m_iCutFaceCallCount is a counter shared across calls that caps the total number of cuts at 1000,
            // bounding the recursion below.
            m_iCutFaceCallCount++;
            if (m_iCutFaceCallCount > 1000)
            {
                return false;
            }
            IwPolyEdge cwEdge = startEdge.CWPolyEdge;
            // A reflex corner above 180 degrees, with the next two vertices each of valence 2,
            // marks a thin stretch to collapse before cutting.
            double polylineAngle = startEdge.CalculatePositiveCCWAngleDeg();
            if (polylineAngle > 180.0)
            {
                if (startEdge.EndVertex.ComputeValence() == 2)
                {
                    if (startEdge.CCWPolyEdge.EndVertex.ComputeValence() == 2)
                    {
                        // Nothing is collapsed when FindProjectedPoint reports the no-edge case.
                        IwVector3d startPoint = FindProjectedPoint(startEdge, out bool isaNoEdgeCase);
                        if (!isaNoEdgeCase)
                        {
                            IwVector3d startEdgeEndPointVector = startEdge.EndPoint - startEdge.StartPoint;
                            IwVector3d startEdgeCCWEndPointVector = startEdge.CCWPolyEdge.EndPoint - startEdge.StartPoint;
                            IwVector3d startEdgeCCWCCWEndPointVector = startEdge.CCWPolyEdge.CCWPolyEdge.EndPoint - startEdge.StartPoint;

                            IwVector3d cwDirection = cwEdge.CWVector;
                            IwVector3d startPointAtStartVertex = startEdge.StartPoint;
                            // angle1, angle2 and angle3 measure from cwEdge's CW vector to the
                            // vectors from startEdge's start to the next three vertices.
                            double angle1 = startPoint.CCWPositiveAngleBetweenInDegrees(cwDirection, startEdgeEndPointVector);
                            double angle2 = startPoint.CCWPositiveAngleBetweenInDegrees(cwDirection, startEdgeCCWEndPointVector);
                            double angle3 = startPoint.CCWPositiveAngleBetweenInDegrees(cwDirection, startEdgeCCWCCWEndPointVector);

                            // Case 1 collapses nothing, case 2 squeezes one edge and case 3
                            // squeezes two. For example, angles 90, 60 and 200: 360 - 200 = 160 is
                            // not below 60, so case 2 is chosen.
                            int choiceCase = 1;
                            if (angle2 < angle1)
                            {
                                if (angle3 < angle2)
                                {
                                    choiceCase = 3;
                                }
                                else if (angle3 > 180.0)
                                {
                                    if (360.0 - angle3 < angle2)
                                    {
                                        choiceCase = 3;
                                    }
                                    else
                                    {
                                        choiceCase = 2;
                                    }
                                }
                            }
                            else
                            {
                                // When angle2 is not below angle1, the vertex after startEdge's
                                // CCW edge is projected onto the CW direction. A position below
                                // 1.5 still selects case 2.
                                IwGeometryUtilities.LineClosestPoint(startPointAtStartVertex, cwDirection, startEdge.CCWPolyEdge.EndPoint, out double closest);
                                if (closest < 1.5)
                                {
                                    choiceCase = 2;
                                }
                            }
                            if (choiceCase == 3)
                            {
                                // Case 3 falls back to case 2 when the third vertex projects
                                // beyond 1.5 along the CW direction.
                                IwGeometryUtilities.LineClosestPoint(startPointAtStartVertex, cwDirection, startEdge.CCWPolyEdge.CCWPolyEdge.EndPoint, out double closest);
                                if (closest > 1.5)
                                {
                                    choiceCase = 2;
                                }
                            }
                            if (choiceCase == 2)
                            {
                                PolyBrep.SqueezeEdge(startEdge.CCWPolyEdge, startEdge.CCWPolyEdge.EndVertex, false, true);
                            }
                            else if (choiceCase == 3)
                            {
                                // Each squeeze reads startEdge.CCWPolyEdge afresh, so the second
                                // call acts on whatever edge follows startEdge after the first.
                                PolyBrep.SqueezeEdge(startEdge.CCWPolyEdge, startEdge.CCWPolyEdge.EndVertex, false, true);
                                PolyBrep.SqueezeEdge(startEdge.CCWPolyEdge, startEdge.CCWPolyEdge.EndVertex, false, true);

                                // The face across startEdge is deleted and the radials of its
                                // first two edges are glued. Fewer than two edges triggers an
                                // assertion.
                                if (startEdge.IsManifold()) // general condition to cover 6 sides gone
                                {
                                    IwPolyFace fourSidedPolyFace = startEdge.Radial.PolyFace;
                                    IwTArray<IwPolyEdge> polyEdges = fourSidedPolyFace.GetPolyEdges();
                                    if (polyEdges.Size >= 2)
                                    {
                                        IwPolyEdge endLamina = polyEdges[0].Radial;
                                        IwPolyEdge cwcwLamina = polyEdges[1].Radial;

                                        PolyBrep.DeletePolyFace(fourSidedPolyFace, false, true, true);
                                        PolyBrep.GlueSimple(endLamina, cwcwLamina);
                                    }
                                    else
                                    {
                                        IwAssert.Fails();
                                    }
                                }
                            }
                        }
                    }
                }
            }

            IwVector3d cwccwDirection = startEdge.CCWVector;
            double newangle = cwccwDirection.AngleBetweenInDegrees(startEdge.CWPolyEdge.CWVector);

            // A loop that IsSmallClosedLoop has handled is not cut further, and false tells
            // recursive callers to stop.
            if (IsSmallClosedLoop(startEdge))
            {
                return false;
            }

            // alongCWRatio is passed as the limit, so its sign chooses the scheme in
            // TryToOptimizeStartEdge.
            if (TryToOptimizeStartEdge(startEdge, alongCWRatio, out double ratio))
            {
                // A ratio above 1 cuts the radial face, but only when startEdge's start lies
                // within 0.8 times startEdge's length of the start of the edge two CW steps away.
                if (ratio > 1.0)
                {
                    double edgeLength = startEdge.Length();
                    IwPolyEdge cwcwEdge = startEdge.CWPolyEdge.CWPolyEdge;
                    IwVector3d startEdgeVertex = startEdge.StartPoint;
                    if (startEdgeVertex.DistanceBetween(cwcwEdge.StartPoint) < 0.8 * edgeLength)
                    {
                        if (startEdge.Radial != null)
                        {
                            CutFace(firstFaceLeft, startEdge.Radial, null, false);
                        }
                    }
                }
                else if (startEdge.CWPolyEdge.Radial != null)
                {
                    // Otherwise the CW edge is split. The split is skipped only when the CW edge
                    // is under Maximum3DEdgeLength, startEdge is under Average3DEdgeLength and
                    // startEdge ends at a valence-2 vertex.
                    bool allow = true;
                    if (startEdge.CWPolyEdge.Length() < Maximum3DEdgeLength)
                    {
                        if (startEdge.Length() < Average3DEdgeLength)
                        {
                            if (startEdge.EndVertex.ComputeValence() == 2)// if this edge goes to flat edge
                            {
                                allow = false;
                            }
                        }
                    }

                    if (allow)
                    {
                        IwPolyEdge tobeSplitEdge = startEdge.CWPolyEdge;
                        InsertTriangleToSplitEdge(tobeSplitEdge);
                    }
                }
            }


            IwPolyEdge startEdgesCCWEdge = startEdge.CCWPolyEdge;

            cwVertices.Add(startEdge.CCWPolyEdge.StartVertex);
            IwPolyEdge startEdgesCWedge = startEdge.CWPolyEdge;
            IwPolyVertex cwVECWEdgesEndVertex = startEdge.EndVertex;
            IwPolyVertex startEdgesCWvertex = startEdgesCWedge.StartVertex;
            // When startEdge's end is also its CW edge's start, there is no room for a cut. A face
            // of exactly two edges is squeezed if degenerate, and either way false is returned.
            if (cwVECWEdgesEndVertex == startEdgesCWvertex)
            {// reached base of weird face, so make base to stop the loop formation
                if (startEdge.PolyFace.GetPolyEdges().Size == 2)
                {
                    startEdge.PolyFace.PolyBrep.SqueezeFaceIfDegenerate(startEdge.PolyFace, startEdge.Tolerance, out bool isDeleted, out IwPolyEdge oldInwardBoundaryEdge, out IwPolyEdge oldOutwardBoundaryEdge, out IwPolyEdge newInwardBoundaryEdge, out IwPolyEdge newOutwardBoundaryEdge);
                }
                return false;
            }
            IwAssert.IsTrue(cwVECWEdgesEndVertex != startEdgesCWvertex);
            IwPolyVertex recoveryVertex = startEdgesCWedge.CWPolyEdge.StartVertex;

            // numEdges from this search sets the cut made below.
            bool search = LocateNodeSqueezeabilityForQuadding(true, startEdge.EndVertex, startEdgesCWedge.StartVertex, out int numEdges);
            // Without disturbEdge the cut proceeds only if the cut can leave both sides quaddable.
            if (!disturbEdge && !search)// only when another patch is being created
            {
                return false;
            }

            // This overload fills firstFaceLeft and facesTotalPolyEdges. The follow-up runs only
            // when more than one edge was produced and a face was recorded.
            CutFace(numEdges, startEdge.CCWPolyEdge, startEdgesCWedge, firstFaceLeft, facesTotalPolyEdges);
            if (facesTotalPolyEdges.Size > 1)
            {
                if (firstFaceLeft.Size > 0)
                {
                    if (!startEdgesCCWEdge.IsDisposed)
                    {
                        // A wire CCW edge has no face to continue into, so the chain ends with
                        // success.
                        if (startEdgesCCWEdge.IsWire())
                        {
                            return true;
                        }
                        IwVector3d projectedPoint = FindProjectedPoint(startEdgesCCWEdge, out bool isNoEdgeCase);
                        if (isNoEdgeCase)
                        {
                            // In the no-edge case where the CCW edge forms a two-edge pair, that
                            // edge is squeezed and the preceding edge retried. A second failure
                            // throws ComputationError.
                            if (startEdgesCCWEdge.EndVertex == startEdgesCCWEdge.CWPolyEdge.StartVertex)
                            {
                                IwAssert.Message("");
                                IwPolyEdge previousEdge = startEdgesCCWEdge.CCWPolyEdge;
                                PolyBrep.SqueezeEdge(startEdgesCCWEdge, startEdgesCCWEdge.EndVertex, false, true);
                                startEdgesCCWEdge = previousEdge;
                                projectedPoint = FindProjectedPoint(startEdgesCCWEdge, out isNoEdgeCase);
                                if (isNoEdgeCase)
                                {
                                    IwAssert.Message("");
                                    IwAssert.Throw(IwThrowExceptions.ComputationError);
                                }
                            }
                        }
                        IwTArray<IwPolyEdge> cutEdges = new IwTArray<IwPolyEdge>();
                        // nextRatio from TryFindSubdivision becomes the next level's alongCWRatio,
                        // so each recursion step continues one edge further CCW.
                        if (TryFindSubdivision(startEdgesCCWEdge, projectedPoint, cutEdges, true, disturbEdge, out double nextRatio, out bool _, out bool _))
                        {
                            IwTArray<IwPolyVertex> nextCwVertices = new IwTArray<IwPolyVertex>();
                            IwTArray<IwPolyEdge> nextFirstEdgeLoop = new IwTArray<IwPolyEdge>();
                            IwTArray<IwPolyEdge> nextTotalPolyEdges = new IwTArray<IwPolyEdge>();
                            if (startEdgesCCWEdge.IsDisposed)
                            {
                                return true;
                            }
                            // The recursion shares firstFaceLeft and uses fresh arrays for the
                            // rest. A false result still returns true here, because the cut at
                            // this level stands.
                            if (!CutFace(startEdgesCCWEdge, disturbEdge, nextRatio, firstFaceLeft, nextCwVertices, nextFirstEdgeLoop, nextTotalPolyEdges, nested))
                            {
                                return true;
                            }
                            // RemoveAt(i--) keeps i on the element that shifted into the removed
                            // slot.
                            for (int i = 0; i < firstEdgeLoop.Size; i++)
                            {
                                foreach (IwPolyEdge nextEdge in nextTotalPolyEdges)
                                {
                                    if (nextEdge == firstEdgeLoop[i])
                                    {
                                        firstEdgeLoop.RemoveAt(i--);
                                        break;
                                    }
                                }
                            }
                            // The nested results are appended to this level's arrays for the
                            // caller.
                            facesTotalPolyEdges.Append(nextTotalPolyEdges);
                            cwVertices.Append(nextCwVertices);
                            firstEdgeLoop.Append(nextFirstEdgeLoop);
                        }
                        else
                        {
                            // When no subdivision is found, overlong edges next to shorter
                            // neighbours are shortened by moving a shared vertex.
                            double edgeLength = startEdgesCCWEdge.Length();
                            double cwEdgeLength = startEdgesCCWEdge.CWPolyEdge.Length();
                            if (edgeLength > Maximum3DEdgeLength)
                            {
                                if (startEdgesCCWEdge.CCWPolyEdge.Length() < Maximum3DEdgeLength)
                                {
                                    // The end vertex moves towards the point at parameter 0.75 of
                                    // the long edge, to CanMoveVertex's optimal point, and only if
                                    // that call allows it.
                                    IwVector3d pointOnEdge = startEdgesCCWEdge.Evaluate(0.75);
                                    if (CanMoveVertex(startEdgesCCWEdge.EndVertex, pointOnEdge, out IwVector3d optimalPoint))
                                    {
                                        startEdgesCCWEdge.EndVertex.Point = optimalPoint;
                                    }
                                }
                            }
                            if (cwEdgeLength > Maximum3DEdgeLength)
                            {
                                if (startEdgesCCWEdge.CWPolyEdge.CWPolyEdge.Length() < Maximum3DEdgeLength)
                                {
                                    // The CW edge's start vertex moves towards the point at
                                    // parameter 0.25 of that edge, under the same CanMoveVertex
                                    // check.
                                    IwVector3d pointOnCWEdge = startEdgesCCWEdge.CWPolyEdge.Evaluate(0.25);
                                    if (CanMoveVertex(startEdgesCCWEdge.CWPolyEdge.StartVertex, pointOnCWEdge, out IwVector3d optimalCWPoint))
                                    {
                                        startEdgesCCWEdge.CWPolyEdge.StartVertex.Point = optimalCWPoint;
                                    }
                                }
                            }
                            // The result is ignored; any small loop left by the moves is resolved
                            // in place.
                            IsSmallClosedLoop(startEdgesCCWEdge);
                        }
                    }
                }
            }
            // Temporary data is cleared again, so nothing from this cut carries into the next
            // call.
            ResetTemporaryData();
            return true;
        }
        private void AttributeReorderingCrossLoopDefault(IwPolyFace polyFace)
        {
            // Faces with more than five edges are left untouched.
            if (polyFace.GetNumberOfPolyEdges() > 5) return;

            IwTArray<IwPolyEdge> polyEdgesArray = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge polyEdge in polyFace.GetPolyEdges())
            {
                // Each CutFace in this loop can alter the face, so edges already disposed are
                // skipped.
                if (polyEdge.IsDisposed)
                    continue;

                if (polyEdge.Radial != null)
                {
                    // The same array is refilled for each edge with the edges starting at that
                    // edge's start vertex.
                    polyEdge.StartVertex.GetStartingPolyEdges(polyEdgesArray);

                    int laminaCount = 0;
                    foreach (IwPolyEdge polyEdge1 in polyEdgesArray)
                    {
                        if (polyEdge1.IsLamina())
                        {
                            laminaCount++;
                        }
                    }

                    // Vertices touching any lamina edge are skipped.
                    if (laminaCount != 0)
                    {
                        continue;
                    }


                    // Exactly two starting edges marks an interior valence-2 vertex. It is cut
                    // with two edges from the CCW edge back to this edge, and the arrays used are
                    // fresh and not read afterwards.
                    if (polyEdgesArray.Size == 2)
                    {
                        IwPolyFace polyface1 = polyEdge.Radial.PolyFace;
                        IwTArray<IwPolyEdge> resolvedPolyEdges = new IwTArray<IwPolyEdge>();
                        IwTArray<IwPolyFace> polyfaces = new IwTArray<IwPolyFace>();
                        CutFace(2, polyEdge.CCWPolyEdge, polyEdge, polyfaces, resolvedPolyEdges);
                    }


                }
            }
        }
        #endregion

        #endregion

    }
}
