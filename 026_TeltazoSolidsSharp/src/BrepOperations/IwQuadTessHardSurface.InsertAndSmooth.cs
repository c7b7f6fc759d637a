/*
 * Tidies a quad paving of a polygon mesh after each insertion step and smooths the result.
 * ProcessPavingNode first tries TrySqueezeNode and, unless that fails, calls InsertQuadAtNode,
 * which creates two vertices, splices them into the node's face, splits off a quad and passes the
 * radial partner of each new quad edge to AddTopEdge. AddTopEdge moves nearby vertices, runs the
 * Test4Back/Test4Forward checks and can lead to CheckAndSplitMergeBoundaryAroundEdge and
 * Test4BackAndInsertQuadOrSqueeze, which squeeze, split or shift edges against the
 * Minimum3DEdgeLength, Average3DEdgeLength and Maximum3DEdgeLength bounds. The smoothing methods
 * reposition boundary vertices with SetCurvePointVertexPosition until they stop moving, and relax
 * all other vertices with planar smoothing. All steps read and change the shared PolyBrep
 * topology, the per-vertex sizes and ages, and the quad age map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    ///  set of methods for the quadrilateral tessellation approach for hard surfaces
    /// </summary>
    public partial class IwQuadTessHardSurface:IwQuadTessellatorCommon
    {
        /// <summary>
        ///  add a edge from boundary to paving surface
        /// </summary>
        public void AddTopEdge(IwPolyEdge endEdge)
        {
            // Disposed or non-manifold edges are skipped, because Radial is used below without a
            // null check.
            if (endEdge.IsDisposed || !endEdge.IsManifold())
            {
                return; // invalid edgeInQuad
            }
            IwPolyVertex v1 = endEdge.StartVertex;
            IwPolyVertex v2 = endEdge.EndVertex;
            // The neighbours and the owning face are captured before any vertex moves or topology
            // changes, so the later tests can compare against the state at entry.
            IwPolyEdge endEdgeRaidal = endEdge.Radial;
            IwPolyEdge ccwOfEndEdge = endEdge.CCWPolyEdge;
            IwPolyEdge cwOfRaidalOfEndEdge = endEdgeRaidal.CWPolyEdge;
            IwPolyEdge cwOfEndEdge = endEdge.CWPolyEdge;
            IwPolyEdge ccwOfRaidalOfEndEdge = endEdgeRaidal.CCWPolyEdge;
            // Top is kept so the final checks can tell whether endEdge still lies in the same face
            // after the Test4 calls below.
            IwPolyFace top = endEdge.PolyFace;


            // Both lengths are measured once here; every later test in this method uses these
            // entry values even after vertices have moved.
            double endEdgeLength = endEdge.Length();
            double CWendEdgeLength = cwOfEndEdge.Length();

            // maybe valence of shortened edge is 3 .. if so, two edges are moved to one point
            if (endEdgeLength < Minimum3DEdgeLength && CWendEdgeLength > 1.5 * endEdgeLength)
            {
                // Only acts when the clockwise edge's start vertex has the same paving age as
                // endEdge's end vertex.
                if (cwOfEndEdge.StartVertex.GetAge() == endEdge.EndVertex.GetAge())
                {
                    // The start vertex is moved only when exactly three edges meet there.
                    if (endEdge.StartVertex.ComputeValence() == 3)
                    {
                        double t1, d1;
                        // check degenerated case

                        IwGeometryUtilities.SegmentPointDistance
                            (cwOfEndEdge.StartPoint, endEdge.EndPoint, cwOfEndEdge.EndPoint, out t1, out d1);
                        // With endEdge 0.4 and the clockwise edge 1.0, the bound is 0.2 * 1.4 =
                        // 0.28, and t1 from the segment test must fall below it.
                        if (t1 < 0.2*(endEdgeLength + CWendEdgeLength))
                        {
                            // Puts the start vertex three quarters of the way along the longer
                            // clockwise edge, lengthening the short endEdge.
                            endEdge.StartVertex.Point = cwOfEndEdge.Evaluate(0.75);
                        }

                    }
                }
            }
            else if (CWendEdgeLength < Minimum3DEdgeLength && endEdgeLength > 1.5 * CWendEdgeLength)
            {
                // Mirror case: the clockwise edge is the short one, so the same checks are made
                // against its end vertex.
                if (cwOfEndEdge.EndVertex.GetAge() == endEdge.EndVertex.GetAge())
                {
                    if (endEdge.StartVertex.ComputeValence() == 3)
                    {
                        double t1, d1;
                        // check degenerated case

                        IwGeometryUtilities.SegmentPointDistance
                            (cwOfEndEdge.StartPoint, endEdge.EndPoint, cwOfEndEdge.EndPoint, out t1, out d1);
                        if (t1 < 0.2 * (endEdgeLength + CWendEdgeLength))
                        {
                            // Here the start vertex goes to the quarter point of the longer
                            // endEdge instead.
                            endEdge.StartVertex.Point = endEdge.Evaluate(0.25);
                        }
                    }
                }
            }
            // A narrow sector at the radial edge's start, where only two edges meet, marks a
            // pinched corner.
            if (ComputePositiveCCWSectorAngle(endEdgeRaidal) < 60
                && endEdgeRaidal.StartVertex.ComputeValence() == 2)
            {
                // The pinched vertex is moved only if one of the two edges at it is shorter than
                // the minimum length.
                if (endEdgeLength < Minimum3DEdgeLength || CWendEdgeLength < Minimum3DEdgeLength)
                {
                    // check for seam edge
                    {
                        IwVector3d pnt = endEdgeRaidal.EndPoint;
                        double t1, d1;
                        // Projects the radial's end point onto the edge before it; t1 is the
                        // parameter along that edge.
                        endEdgeRaidal.CWPolyEdge.DropPoint(pnt, out t1, out d1);
                        // Only a projection strictly inside the edge (between 10% and 90%) is
                        // used, so the vertex never lands on an existing endpoint.
                        if (t1 > 0.1 && t1 < 0.9)
                        {
                            IwVector3d repos = endEdgeRaidal.CWPolyEdge.Evaluate(t1);
                            endEdgeRaidal.StartVertex.Point = repos;
                        }
                    }
                }
            }
            // maybe scheduled to the tested edges
            if (endEdgeRaidal.Radial != null)
            {
                // Faces already registered as processed quads are left alone.
                if (!IsFaceProcessedQuad(endEdgeRaidal.Radial.PolyFace))
                {
                    // is the edge around c in a degenerated quad ?
                    Test4Back(endEdgeRaidal.Radial);
                }
            }
            // maybe scheduled to the tested edges
            if (endEdgeRaidal.Radial != null)
            {
                if (!IsFaceProcessedQuad(endEdgeRaidal.Radial.PolyFace))
                {
                    // The counter-clockwise neighbour is tested only when more than two edges meet
                    // at the radial's end vertex and it still has a radial partner.
                    if (endEdgeRaidal.Radial.EndVertex.ComputeValence() > 2)
                    {
                        // is this the weing edge and dedgenerated with an edge from the same center vertexX3d
                        IwPolyEdge ccwraidal = endEdgeRaidal.Radial.CCWPolyEdge;
                        if (ccwraidal.IsManifold())
                        {
                            // is the edge around c in a degenerated quad ?
                            Test4Back(ccwraidal);
                        }
                    }
                }
            }
            // Repeats the pairing checks because the Test4Back calls above can change the radial
            // links.
            if (endEdgeRaidal.Radial != null)
            {
                // The boundary around the edge is split or merged only when this edge or the one
                // before it exceeds the maximum length.
                if (endEdgeRaidal.Radial.CWPolyEdge.Length()>Maximum3DEdgeLength
                    ||endEdgeRaidal.Radial.Length()>Maximum3DEdgeLength)
                {
                    // Requires that endEdge and its captured radial are still paired and that
                    // endEdge has not left the face top.
                    if (endEdgeRaidal.Radial == endEdge)
                    {
                        if (endEdge.PolyFace == top)
                        {
                            CheckAndSplitMergeBoundaryAroundEdge(endEdge.Radial);
                        }
                    }
                }
            }
            // A vertex with only two edges at the radial's end triggers a forward test at the back
            // side.
            if (endEdgeRaidal.EndVertex.ComputeValence() == 2)
            {
                // test at back
                if (endEdgeRaidal.Radial != null)
                {
                    if (!IsFaceProcessedQuad(endEdgeRaidal.Radial.PolyFace))
                    {
                        Test4Forward(endEdgeRaidal.Radial);
                    }
                }
            }
            if (endEdgeRaidal.Radial != null)
            {
                // Test4Forward is also called here without the valence condition, as long as the
                // face is still unprocessed.
                if (!IsFaceProcessedQuad(endEdgeRaidal.Radial.PolyFace))
                {
                    Test4Forward(endEdgeRaidal.Radial);
                }
            }
            // Same pairing and face checks as above, so the boundary pass runs only while the
            // original topology around endEdge still holds.
            if (endEdgeRaidal.Radial == endEdge)
            {
                if (endEdge.PolyFace == top)
                {
                    CheckAndSplitMergeBoundaryAroundEdge(endEdge.Radial);
                }
            }
            // The corner-closing pass comes last, after any splitting or merging around the edge.
            if (endEdgeRaidal.Radial == endEdge)
            {
                if (endEdge.PolyFace == top)
                {
                    Test4BackAndInsertQuadOrSqueeze(endEdge);
                }
            }
        }
        /// <summary>
        ///  test, non manifold boundary and squeeze or insert quad
        /// </summary>
        public void Test4BackAndInsertQuadOrSqueeze(IwPolyEdge edgeOnBoundary)
        {
            // Although named ccw and cw, both are found by stepping clockwise: ccw is one edge
            // back from edgeOnBoundary and cw two edges back.
            IwPolyEdge ccw = edgeOnBoundary.CWPolyEdge;
            IwPolyEdge cw = ccw.CWPolyEdge;
            // A loop of one or two edges has no corner to close.
            if (edgeOnBoundary == ccw || edgeOnBoundary == cw)
            {
                return;
            }
            // The two vertices to be joined are already the same vertex.
            if (cw.StartVertex == edgeOnBoundary.EndVertex)
            {
                return;
            }
            IwVector3d pnt1 = cw.StartPoint;
            // The corner is closed only when the two vertices are closer than the average edge
            // length.
            if (pnt1.DistanceBetween(edgeOnBoundary.EndPoint) >= Average3DEdgeLength)
            {
                return; // insert quad not possible
            }
            IwPolyEdge e;
            // if its degenerated, squeeze edge between cw and edgeOnBoundary
            bool squeezed;
            // CloseCorner joins cw's start vertex and edgeOnBoundary's end vertex inside ccw's
            // face; its result, new edge and squeeze flag are not used here.
            bool myboolean = CloseCorner(ccw, 
                ccw.PolyFace, 
                cw.StartVertex, 
                edgeOnBoundary.EndVertex, out e, out squeezed);
        }
        /// <summary>
        ///  split or merge the boundary around the given quad edge
        /// </summary>
        public void CheckAndSplitMergeBoundaryAroundEdge(IwPolyEdge edgeInQuad)
        {
            // Without a radial partner there is no neighbouring quad to compare with.
            if (edgeInQuad.Radial==null)
            {
                return;
            }
            double edgeLength = edgeInQuad.Length();
            // The variable named cw actually holds the counter-clockwise neighbour of edgeInQuad.
            IwPolyEdge cw = edgeInQuad.CCWPolyEdge;
            IwPolyEdge leftquad = null;
            double leftLength = 0.0;
            if (cw.Radial != null)
            {
                // A left neighbour is considered only when the face across cw has four edges.
                if (cw.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                {
                    IwPolyEdge compare = edgeInQuad.Radial.CWPolyEdge;
                    leftquad = cw.Radial.CCWPolyEdge;
                    // The left edge is accepted only if it is the radial partner of the edge
                    // before edgeInQuad's radial, so that both quads meet at one vertex.
                    if (compare.Radial != leftquad)
                    {
                        // not neighbours -> no slit valid
                        leftquad = null;
                    }
                }
            }
            // Merge attempt: leftquad is non-null only when the topology check above passed.
            if (leftquad != null)
            {
                leftLength = leftquad.Length();
                // squeeze ?
                IwPolyEdge rightEdge = edgeInQuad.Radial;
                IwPolyEdge rightCCW = edgeInQuad.Radial.CWPolyEdge;
                // test with new end point of shorten edges
                IwVector3d testPnt = rightEdge.EndPoint;
                // shorten edge would be shorter as well
                if (testPnt.DistanceBetween(rightCCW.StartPoint) < Average3DEdgeLength)
                {
                    // aggregate all nodes to one, if topology fits
                    IwVector3d cent = (rightEdge.EndPoint + rightEdge.StartPoint + rightCCW.StartPoint)/3.0;
                    // reset all end vertices
                    IwVector3d closestPoint;
                    // Both vertices must accept the centroid through ReCenterPOI before anything
                    // changes; if either refuses, the method goes on to the split tests.
                    if (ReCenterPOI(rightCCW.StartVertex, cent, out closestPoint))
                    {
                        if (ReCenterPOI(rightEdge.EndVertex, cent, out closestPoint))
                        {
                            // A lamina (boundary) vertex at the end of cw is never merged, so the
                            // corner survives.
                            if (!cw.EndVertex.IsLaminaVertex())
                            {
                                // dont ruin corner by subsequent processing
                                IwTArray<IwPolyEdge> collectPolyEdges = new IwTArray<IwPolyEdge>();
                                cw.EndVertex.GetStartingPolyEdges(collectPolyEdges);
                                // The squeeze needs more than three edges starting at that vertex.
                                if (collectPolyEdges.Size > 3)
                                {

                                    IwPolyVertex vertex = edgeInQuad.StartVertex;
                                    IwPolyFace parent = edgeInQuad.PolyFace;

                                    // Both right-hand edges are squeezed onto edgeInQuad's start
                                    // vertex, which is then placed at the centroid.
                                    PolyBrep.SqueezeEdge(rightEdge, vertex, false, true);
                                    PolyBrep.SqueezeEdge(rightCCW, vertex, false, true);
                                    vertex.Point = cent;
                                    // delete cw afterwards
                                    bool del = PolyBrep.RemoveEdgeBetweenCoplanarFaces(cw.Radial, true, null);
                                    return;
                                }

                            }
                        }
                    }
                }
            }
            // Split path: when leftquad is null, leftLength stays 0, so the nested test below can
            // pass only with a valid left quad.
            if (edgeLength > Average3DEdgeLength)
            {
                // slit edge, if quad right will be long 4-node
                if (leftLength > Average3DEdgeLength)
                {
                    // slit edge, if quad right will be long 4-node
                    if (edgeLength + leftLength > 3.0 * Average3DEdgeLength)
                    {
                        ComputeEdgePairInflection(edgeInQuad, leftquad);
                        return;
                    }
                }
            }

            // The left edge is longer than the maximum, so a split or a vertex shift on the left
            // side is tried.
            if (leftquad != null)
            {
                if (leftLength > Maximum3DEdgeLength)
                {
                    // next quad and edge beneath right side -> slit needed ?
                    IwPolyEdge nextRight = leftquad.Radial.CWPolyEdge;
                    // Walks past the left quad to find the edge beyond it.
                    IwPolyEdge BeyondLeftQuad = leftquad.CCWPolyEdge.Radial;
                    // testing node distance with new valence 3 position
                    double MS1 = 0.0;
                    // edge after quad at left
                    IwPolyEdge beyondLeftQuad = null;
                    if (BeyondLeftQuad != null)
                    {
                        beyondLeftQuad = BeyondLeftQuad.CCWPolyEdge;
                        // MS1 is set only when the edge beyond the left quad is paired with the
                        // edge after it; otherwise it stays 0 and blocks the left split.
                        if (beyondLeftQuad == nextRight.Radial)
                        {
                            MS1 = beyondLeftQuad.Length();
                        }
                    }
                    // check slit right node, if full-quads around edge can be created or a slit is better
                    if (MS1 > Average3DEdgeLength && MS1 > edgeLength)
                    {
                        // slit of left quad -> is valence of left node changed ?
                        ComputeEdgePairInflection(leftquad, beyondLeftQuad);
                        return;
                    }
                    if (edgeLength < Maximum3DEdgeLength)
                    {
                        // vertices cw has valence 3 !
                        // shortend edge, shorten free standing on side edge indicates
                        // syymmetric valence 3 curve
                        // so also reduce length of small edge !!!
                        if (edgeInQuad.Radial.StartVertex.ComputeValence() == 3)
                        {
                            // new position shrink edge 
                            IwVector3d NewSplitPnt = edgeInQuad.Radial.CWPolyEdge.Evaluate(0.75);
                            // on all sides glad new edge length    
                            if (leftLength * 0.75 > Maximum3DEdgeLength)

                            {
                                // do more reduce
                                NewSplitPnt = edgeInQuad.Radial.CWPolyEdge.Evaluate(0.66);
                            }
                            IwVector3d closestPoint;
                            // ReCenterPOI decides whether the move is allowed; this branch writes
                            // NewSplitPnt itself, while the later branches write the returned
                            // closestPoint.
                            if (ReCenterPOI(edgeInQuad.Radial.StartVertex, NewSplitPnt,
                                out closestPoint))
                            {
                                edgeInQuad.Radial.StartVertex.Point = NewSplitPnt;
                                return;
                            }
                        }
                    }
                    // on the left 4- node could be a slit to
                    if (beyondLeftQuad != null)
                    {
                        // modification vertex valence changed? -> slit of this node ?
                        if (MS1 < Maximum3DEdgeLength)
                        {
                            // slit edge is fully free standing -> simplify by edge split
                            if (leftquad.Radial.StartVertex.ComputeValence() == 3)
                            {
                                // new position shrink edge 
                                IwVector3d NewSplitPnt = leftquad.Radial.Evaluate(0.25);
                                // on all sides glad new edge length
                                if (leftLength * 0.75 > Maximum3DEdgeLength)
                                    // do more reduce
                                    NewSplitPnt = leftquad.Radial.Evaluate(0.33);
                                IwVector3d closestPoint;
                                if (ReCenterPOI(leftquad.Radial.StartVertex, NewSplitPnt, out closestPoint))
                                {
                                    leftquad.Radial.StartVertex.Point = NewSplitPnt;
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            // Only true with a valid left quad, since leftLength is otherwise 0; both edges are
            // then split as a pair.
            if (leftLength > Maximum3DEdgeLength)
            {
                // slit edge, if quad right will be long 4-node
                if (edgeLength > Average3DEdgeLength)
                {
                    ComputeEdgePairInflection(edgeInQuad, leftquad);
                    return;
                }
            }
            // An edge longer than the maximum but shorter than 2.5 average lengths is shortened by
            // moving its end vertex rather than split.
            if (edgeLength > Maximum3DEdgeLength)
            {
                // toooo long -> split edge to avoid non closing paving
                if (edgeLength < Average3DEdgeLength * 2.5)
                {
                    // With an average of 1.0 and a maximum of 1.5, an edge of 2.0 takes this path
                    // when the left edge is under 1.5.
                    if (leftLength < Maximum3DEdgeLength)
                    {
                        // maybe valance3 -> need to shift
                        if (edgeInQuad.StartVertex.ComputeValence() > 2)
                        {
                            // new position
                            IwVector3d NewSplitPnt = edgeInQuad.Evaluate(0.75);
                            // valance to short
                            IwVector3d closestPoint;
                            // The end vertex goes to the closest point ReCenterPOI returns near
                            // the three-quarter point, not to the raw evaluated point.
                            if (ReCenterPOI(edgeInQuad.EndVertex, NewSplitPnt, out closestPoint))
                            {
                                edgeInQuad.EndVertex.Point = closestPoint;
                            }
                        }
                    }
                }
            }
            if (leftquad != null)
            {
                // A too-short left edge is lengthened by pulling edgeInQuad's end vertex back to
                // its three-quarter point.
                if (leftLength < Minimum3DEdgeLength)
                {
                    if (edgeLength > Minimum3DEdgeLength)
                    {
                        IwVector3d NewSplitPnt = edgeInQuad.Evaluate(0.75);
                        // move up end valence too low
                        IwVector3d closestPoint;
                        if (ReCenterPOI(edgeInQuad.EndVertex, NewSplitPnt, out closestPoint))
                        {
                            edgeInQuad.EndVertex.Point = closestPoint;
                        }
                    }
                }
                // A too-short edgeInQuad is handled the other way, moving its end vertex toward
                // the quarter point of the left edge; the lengths tested are still the entry
                // values, so both branches can run in one call.
                if (edgeLength < Minimum3DEdgeLength)
                {
                    if (leftLength > Minimum3DEdgeLength)
                    {
                        if (edgeInQuad.StartVertex.ComputeValence() > 2)
                        {
                            IwVector3d NewSplitPnt = leftquad.Evaluate(0.25);
                            IwVector3d closestPoint;
                            if (ReCenterPOI(edgeInQuad.EndVertex, NewSplitPnt, out closestPoint))
                            {
                                edgeInQuad.EndVertex.Point = closestPoint;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        ///  move the edge of a single vertex loop into the loop of the given edge
        /// </summary>
        private void InsertSingleVertexLoop(IwPolyVertex loopVertex, IwPolyEdge targetEdge, out IwPolyEdge newEdge)
        {
            // Requires the vertex to be the only vertex of a one-edge loop; that edge is taken
            // over into the target loop.
            IwPolyEdge loopEdge = loopVertex.FirstPolyEdge;
            IwPolyLoop singleLoop = loopEdge.PolyLoop;
            // The edge is removed from its own loop before being inserted into the target loop,
            // and that loop is disposed only once it no longer holds the edge.
            singleLoop.Remove(loopEdge);
            // The new edge starts at the target edge's start vertex and runs to the loop vertex.
            newEdge = IwPolyEdge.Recycle(loopEdge.Tolerance);
            targetEdge.StartVertex.AddPolyEdge(newEdge);
            // link both edges as radial pair
            newEdge.m_pNextRadialE = loopEdge;
            newEdge.m_pLastRadialE = loopEdge;
            loopEdge.m_pNextRadialE = newEdge;
            loopEdge.m_pLastRadialE = newEdge;
            IwPolyEdge cwEdge = targetEdge.CWPolyEdge;
            IwPolyLoop targetLoop = cwEdge.PolyLoop;
            // Inserting after the clockwise neighbour and then after the new edge leaves a spike
            // in the loop: out to the loop vertex and straight back, just before targetEdge.
            targetLoop.InsertAfter(newEdge, cwEdge);
            targetLoop.InsertAfter(loopEdge, newEdge);
            singleLoop.Dispose();
        }
        /// <summary>
        ///  squeeze node or insert a new quad at the node
        /// </summary>
        private void ProcessPavingNode(IwPavingNode node, double firstFactor, double secondFactor, out bool failed)
        {
            // The squeeze factor is fixed at two thirds; the returned status and face are not
            // used, and only the failure flag stops the insertion.
            failed = false;
            IwPolyFace face;
            IwStatus status = TrySqueezeNode(node, 2.0 / 3.0, false, out face, out failed);
            if (failed)
            {
                return;
            }
            // An Error status is mapped to failed as well, so callers need only check the flag.
            if (InsertQuadAtNode(node, firstFactor, secondFactor, out failed) == IwStatus.Error)
            {
                failed = true;
            }
        }
        /// <summary>
        ///  insert a new quad in front of the node
        /// </summary>
        private IwStatus InsertQuadAtNode(IwPavingNode node, double firstFactor, double secondFactor, out bool failed)
        {
            failed = false;
            IwPolyEdge nodeEdge = node.PolyEdge;
            IwPolyEdge cwEdge = node.PolyEdge.CWPolyEdge;
            IwVector3d startPoint = nodeEdge.StartPoint;
            // The first offset from the node's start point sets the first new vertex.
            IwVector3d offset = GetPavingDirection(node, firstFactor, null);
            IwVector3d firstPoint = startPoint + offset;
            double offsetLength = offset.Length();
            // Offsets shorter than the minimum length, or shorter than a quarter of the vertex's
            // target size (0.4 against size 2.0, whose quarter is 0.5), reject the insertion
            // before anything changes.
            if (offsetLength < Minimum3DEdgeLength)
            {
                failed = true;
                return IwStatus.Error;
            }
            if (offsetLength < GetVertexSize(node.PolyEdge.StartVertex) / 4.0)
            {
                failed = true;
                return IwStatus.Error;
            }
            // enlarged target length for second offset
            double targetLength = GetVertexSize(node.PolyEdge.StartVertex);
            SetVertexSize(node.PolyEdge.StartVertex, targetLength * 1.4);
            IwVector3d secondOffset = GetPavingDirection(node, secondFactor, null);
            SetVertexSize(node.PolyEdge.StartVertex, targetLength);
            // The second point is the clockwise edge's start point moved by the first offset, so
            // both new points are shifted the same way.
            IwVector3d secondPoint = node.PolyEdge.CWPolyEdge.StartPoint + offset;
            // secondOffset is recomputed as the distance from the node's start point to the second
            // point.
            secondOffset = secondPoint - startPoint;
            if (secondOffset.Length() < Minimum3DEdgeLength)
            {
                failed = true;
                return IwStatus.Error;
            }
            // A second point that is too close is rebuilt with half the offset and projected onto
            // the mesh within the maximum edge length; if the projection fails, nothing is
            // inserted.
            if (secondOffset.Length() < GetVertexSize(node.PolyEdge.StartVertex) / 4.0)
            {
                secondPoint = node.PolyEdge.CWPolyEdge.StartPoint + 0.5 * offset;
                if (!GetClosestPointOnMesh(secondPoint, Maximum3DEdgeLength, 1e-12, out secondPoint))
                {
                    failed = true;
                    return IwStatus.Error;
                }
            }
            // When two clockwise neighbours exist, the second point must lie inside the sector at
            // the clockwise edge's start, spanned by vecOne and vecTwo around vecCenter.
            if (nodeEdge.CWPolyEdge != null)
            {
                if (nodeEdge.CWPolyEdge.CWPolyEdge != null)
                {
                    IwPolyEdge cwCurb = nodeEdge.CWPolyEdge;
                    IwPolyEdge cwCurbCW = cwCurb.CWPolyEdge;
                    IwVector3d referenceVec = ComputeEdgeNormal(nodeEdge);
                    IwVector3d vecOne = cwCurb.CCWVector;
                    IwVector3d vecCenter = cwCurbCW.CWVector;
                    IwVector3d vecTwo = referenceVec * vecOne;
                    if (!(secondPoint - cwCurb.StartPoint).IsInsideSector(vecOne, vecTwo, vecCenter))
                    {
                        failed = true;
                        return IwStatus.Error;
                    }
                }
            }
            // All checks run before the first topology change, so a rejected node leaves the mesh
            // as it was.
            if (!IsValidNewNodePosition(firstPoint, nodeEdge.StartPoint))
            {
                failed = true;
                return IwStatus.Error;
            }
            IwPolyVertex firstVertex;
            IwPolyEdge loopEdge;
            IwPolyLoop loop;
            // Each new vertex starts as a single-vertex loop in the node's face and is then
            // spliced into the boundary loop next to the node.
            nodeEdge.PolyFace.MakeSingleVertexLoop(firstPoint, nodeEdge.Tolerance, out firstVertex, out loopEdge, out loop);
            IwPolyEdge firstEdge;
            InsertSingleVertexLoop(firstVertex, nodeEdge, out firstEdge);
            // The first vertex is registered at the current pave level and its edge is stored as
            // the node's connecting edge.
            AddVertex(firstVertex, CurrentPaveLevel, null);
            node.ConnectingPolyEdge = firstEdge;
            IwPolyVertex secondVertex;
            nodeEdge.PolyFace.MakeSingleVertexLoop(secondPoint, nodeEdge.Tolerance, out secondVertex, out loopEdge, out loop);
            IwPolyEdge secondEdge;
            // The second vertex is attached at the edge after the first new edge, so the two
            // spikes lie next to each other.
            InsertSingleVertexLoop(secondVertex, firstEdge.CCWPolyEdge, out secondEdge);
            IwPolyEdge splitEdge;
            IwPolyFace splitFace;
            // Splitting the face between the clockwise edge's start and the second vertex closes
            // the new quad; failure throws a computation error.
            if (!SplitFaceBetweenVertices(nodeEdge.PolyFace, cwEdge.StartVertex, secondVertex, out splitEdge, out splitFace, false))
            {
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }
            AddVertex(secondVertex, CurrentPaveLevel, null);
            IwPolyEdge splitQuadEdge = GetEdgeInQuad(splitEdge);
            IwPolyEdge firstQuadEdge = GetEdgeInQuad(firstEdge);
            IwPolyEdge secondQuadEdge = GetEdgeInQuad(secondEdge);
            // The quad is found through the loop of the first new edge and registered as a paving
            // quad.
            AddQuadLoop(firstQuadEdge.PolyLoop);
            // Each new quad edge with a radial partner passes that partner to AddTopEdge, in the
            // order first, second, split, so the front is adjusted around all sides.
            if (firstQuadEdge.IsManifold())
            {
                AddTopEdge(firstQuadEdge.Radial);
            }
            if (secondQuadEdge.IsManifold())
            {
                AddTopEdge(secondQuadEdge.Radial);
            }
            if (splitQuadEdge.IsManifold())
            {
                AddTopEdge(splitQuadEdge.Radial);
            }
            return IwStatus.Success;
        }
        /// <summary>
        ///  is the face a quad of the paving
        /// </summary>
        private bool IsQuadFace(IwPolyFace face)
        {
            // Once the quad age map has entries, membership alone decides, whatever the face's
            // edge count; otherwise any four-edged face counts.
            if (quadAgeMap != null && quadAgeMap.Count > 0)
            {
                return quadAgeMap.ContainsKey(face);
            }
            return face.GetNumberOfPolyEdges() == 4;
        }
        /// <summary>
        ///  remove the last node of the previous row
        /// </summary>
        private void RemoveLastOfPreviousRow(IwPavingRow row, IwTArray<IwPavingNode> nodes, out bool rowRemains)
        {
            rowRemains = false;
            // An empty previous row leaves everything unchanged and rowRemains false.
            if (row.PreviousRow.Size == 0)
            {
                return;
            }
            row.PreviousRow.RemoveLast();
            // When the row is its own predecessor, the node list is also shortened to stay in
            // step.
            if (row == row.PreviousRow)
            {
                nodes.RemoveLast();
            }
            // An emptied previous row is cut out of the chain by linking the row before it
            // directly to this row.
            if (row.PreviousRow.Size == 0)
            {
                // unlink empty row
                row.PreviousRow.PreviousRow.NextRow = row;
                row.PreviousRow = row.PreviousRow.PreviousRow;
                return;
            }
            // rowRemains is true only when the previous row still holds nodes after the removal.
            rowRemains = true;
        }
        /// <summary>
        ///  copy paving age from one vertex to another
        /// </summary>
        private void CopyAge(IwPolyVertex source, IwPolyVertex target)
        {
            target.SetAge(source.GetAge());
        }
        /// <summary>
        ///  reposition a vertex on a curve by its neighbourhood
        /// </summary>
        private void SetCurvePointVertexPosition(IwPolyVertex vertex, IwTArray<IwPolyEdge> startingEdges,
            IwReferenceGeometryContainer referenceGeometry = null)
        {
            // The caller's array receives the starting edges and is filled again on each call.
            IwTArray<IwPolyEdge> edges = startingEdges;
            vertex.GetStartingPolyEdges(edges);
            // Vertices with two or four starting edges are left in place.
            if (edges.Size == 2 || edges.Size == 4)
            {
                return;
            }
            // The first estimate is the plain mean of the neighbouring end vertices.
            IwVector3d sum = new IwVector3d(0.0, 0.0, 0.0);
            foreach (IwPolyEdge edge in edges)
            {
                sum += GetPoint(edge.EndVertex);
            }
            IwVector3d newPoint = sum / edges.Size;
            bool allQuads = true;
            int quadCount = 0;
            IwVector3d quadSum = new IwVector3d(0.0, 0.0, 0.0);
            IwPolyEdge fixedEdge = null;
            double fixedLength = 0.0;
            foreach (IwPolyEdge edge in edges)
            {
                IwPolyFace face = edge.PolyFace;
                // For each starting edge in a paving quad, the quad's other corners give a
                // parallelogram estimate.
                if (face != null && IsQuadFace(face))
                {
                    // A face in the age map without four edges turns off the parallelogram
                    // estimate.
                    if (face.GetNumberOfPolyEdges() != 4)
                    {
                        allQuads = false;
                    }
                    if (edge.Radial != null && edge.Radial.PolyFace != null && IsQuadFace(edge.Radial.PolyFace))
                    {
                        // fixedEdge ends up as the last edge between two quads whose end vertex
                        // has a target length.
                        if (HasTargetEdgeLength(edge.EndVertex))
                        {
                            fixedEdge = edge;
                            fixedLength = GetVertexSize(edge.EndVertex);
                        }
                    }
                    quadCount++;
                    // parallelogram rule over the quad
                    IwPolyEdge firstCCW = edge.CCWPolyEdge;
                    // Adds the first and third corners and subtracts the second: corners (1,0,0),
                    // (1,1,0) and (0,1,0) give (0,0,0), the fourth corner of the square.
                    quadSum += GetPoint(firstCCW.StartVertex);
                    IwPolyEdge secondCCW = firstCCW.CCWPolyEdge;
                    quadSum -= GetPoint(secondCCW.StartVertex);
                    IwPolyEdge thirdCCW = secondCCW.CCWPolyEdge;
                    quadSum += GetPoint(thirdCCW.StartVertex);
                }
            }
            // Without any adjacent quad the vertex is not moved.
            if (quadCount == 0)
            {
                return;
            }
            // The mean of the parallelogram estimates replaces the neighbour mean only when every
            // counted face has four edges.
            if (allQuads)
            {
                newPoint = quadSum / quadCount;
            }
            IwVector3d shift = newPoint - GetPoint(vertex);
            bool found;
            IwVector3d closest;
            // Unless exactly two quads meet and a fixed edge exists, the estimate is projected
            // onto the mesh and used directly.
            if (quadCount != 2 || fixedEdge == null)
            {
                Mesh.ClosestPoint(newPoint, 1e-12, out found, out closest);
                if (found)
                {
                    newPoint = closest;
                }
                vertex.Point = newPoint;
                return;
            }
            IwPolyVertex other = fixedEdge.GetOtherVertex(vertex);
            IwVector3d otherPoint = GetPoint(other);
            IwVector3d vertexPoint = GetPoint(vertex);
            // Otherwise the vertex is placed on the line from the fixed edge's other vertex toward
            // the estimate, at the target length.
            double distance = otherPoint.DistanceBetween(newPoint);
            double targetLength = fixedLength;
            if (targetLength == 0.0)
            {
                // A target length of zero falls back to the current distance, which leaves the
                // estimate itself as the target.
                targetLength = distance;
            }
            IwVector3d target = vertexPoint;
            // shift + vertexPoint equals newPoint, so this test skips the scaling when the
            // estimate coincides with the other vertex, where distance would be zero; the vertex
            // then stays put.
            if (!(shift + vertexPoint - otherPoint).IsZeroVector())
            {
                // With the other vertex at the origin, the estimate at (3,0,0) and a target length
                // of 2, the target is (2,0,0).
                target = new IwVector3d(otherPoint + (newPoint - otherPoint) * (targetLength / distance));
            }
            IwVector3d moved = vertexPoint + (target - vertexPoint);
            // The projection uses a very large tolerance, so the moved point is pulled onto the
            // mesh in this branch too.
            Mesh.ClosestPoint(moved, 1.7976931348623158e+307, out found, out closest);
            if (found)
            {
                moved = closest;
            }
            vertex.Point = moved;
        }
        /// <summary>
        ///  smooth interior mesh globally 
        /// </summary>
        public override void SmoothInteriorVertices(IwTArray<IwPolyVertex> vertices,
            double convergeDistance, IwReferenceGeometryContainer referenceGeometry = null)
        {
            // Disabled smoothing returns without touching any vertex.
            if (!InteriorSmoothingEnabled)
            {
                return;
            }
            HashSet<IwPolyVertex> interiorNodes = new HashSet<IwPolyVertex>();
            HashSet<IwPolyVertex> boundaryNodes = new HashSet<IwPolyVertex>();

            // get nodes on boundary
            foreach (IwPolyVertex vert in vertices)
            {
                boundaryNodes.Add(vert);
            }
            // get all nodes from mesh
            foreach (IwPolyVertex vert in PolyBrep.GetPolyVertices())
            {
                if (!boundaryNodes.Contains(vert))
                {
                    interiorNodes.Add(vert);
                }
            }

            // Planar depth smoothing is run twice with the same parameters over the same set;
            // convergeDistance is not used.
            Mesh.PlanarDepthVertexSmoothing(PolyBrep, 4, 4, interiorNodes,1);
            Mesh.PlanarDepthVertexSmoothing(PolyBrep, 4, 4, interiorNodes, 1);
        }
        /// <summary>
        ///  sort the given vertices into inner and boundary vertices
        /// </summary>
        /// <param name="collectBoundaryPolyEdges">start vertices</param>
        /// <param name="depth">number of passes</param>
        /// <param name="innerVertices">[out]</param>
        /// <param name="boundaryVertices">[out]</param>
        void collectInteriorNodes(IwTArray<IwPolyVertex> collectBoundaryPolyEdges, int depth,
            IwTArray<IwPolyVertex> innerVertices, IwTArray<IwPolyVertex> boundaryVertices)
        {
            // An empty seed list returns before the output arrays are reset.
            if (collectBoundaryPolyEdges.Size == 0)
            {
                return;
            }
            innerVertices.ReSet();
            boundaryVertices.ReSet();
            // used vertices        
            IwHashArray<IwPolyVertex> boundaryVertexHash = new IwHashArray<IwPolyVertex>(innerVertices, 20);
            IwHashArray<IwPolyVertex> visitedVertexHash = new IwHashArray<IwPolyVertex>(boundaryVertices, 20);
            // resulting vertices to sort
            IwTArray<IwPolyVertex> tempEdges = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> usedVertices = new IwTArray<IwPolyVertex>();
            // used vertices
            IwHashArray<IwPolyVertex> usedVertexHash = new IwHashArray<IwPolyVertex>(usedVertices, 20);
            // init first step
            IwTArray<IwPolyEdge> innerEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> tempEdgesEdge = new IwTArray<IwPolyEdge>();
            IwPolyVertex aVertex = collectBoundaryPolyEdges[0];
            // The seed vertices form the first set to classify.
            int ind = usedVertices.Append(collectBoundaryPolyEdges);


            for (int i = 0; i < depth; i++)
            {
                // initial and loop recursive
                tempEdges.ReSet();
                // Each pass moves the current set into tempEdges and empties usedVertices before
                // classifying.
                int visitedIndex = tempEdges.Append(usedVertices);
                usedVertices.ReSet();

                foreach (IwPolyVertex p in tempEdges)
                {
                    // Lamina vertices count as boundary vertices; all others count as inner.
                    if (p.IsLaminaVertex())
                    {
                        boundaryVertices.Add(p);
                    }
                    else
                    {
                        innerVertices.Add(p);
                    }
                }
            }
        }
        /// <summary>
        ///  smooth curve nodes insisting on curve
        /// </summary>
        public override void SmoothBoundaryNodes(IwTArray<IwPolyVertex> boundaryVertices,
            double convergeTolerance, IwReferenceGeometryContainer referenceGeometry = null)
        {
            // Disabled boundary smoothing leaves all vertices as they are.
            if (!BoundarySmoothingEnabled)
            {
                return;
            }
            // One edge array is shared by every repositioning call, which refills it each time.
            IwTArray<IwPolyEdge> interEdges = new IwTArray<IwPolyEdge>();

            bool converged = false;
            int iCount = 0;

            // loop for convergence
            while (!converged)
            {
                // The pass count is capped by MaxBoundarySmoothIterations, so the loop ends even
                // if it never converges.
                iCount++;
                if (iCount > MaxBoundarySmoothIterations)
                {
                    break;
                }
                // Each pass assumes convergence and is proved wrong only if some vertex moved
                // farther than the tolerance.
                converged = true;
                // upper limit for convergence
                double maxDistance = 0.0;
                // end by the deviation to the old positions
                foreach (IwPolyVertex v in boundaryVertices)
                {
                    IwVector3d pnt = v.Point;
                    // new position of node
                    SetCurvePointVertexPosition(v, interEdges, referenceGeometry);
                    // The displacement is measured from the position before this pass; with a
                    // tolerance of 0.01, a largest move of 0.02 forces another pass.
                    double t1 = pnt.DistanceBetween(v.Point);
                    if (t1 > maxDistance) maxDistance = t1;
                }
                if (maxDistance > convergeTolerance) converged = false;
            }
        }
        /// <summary>
        ///  collect inner nodes and smooth them
        /// </summary>
        void collectInteriorCurvedNodes(IwTArray<IwPolyVertex> boundaryPolyVertices, int depth,
            bool checkAge)
        {
            IwTArray<IwPolyVertex> innerVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> boundaryVertices = new IwTArray<IwPolyVertex>();
            // Collects inner and boundary vertices out to the given depth; checkAge is not used.
            collectInteriorNodes(boundaryPolyVertices, depth, innerVertices, boundaryVertices);
            if (innerVertices.Size > 0)
            {
                // then smooth maximum meshing density
                SmoothInteriorVertices(innerVertices, Minimum3DEdgeLength / SmoothingConvergenceRatio);
                // do it again
                SmoothInteriorVertices(innerVertices, Minimum3DEdgeLength / SmoothingConvergenceRatio);
            }
        }
    }
}
