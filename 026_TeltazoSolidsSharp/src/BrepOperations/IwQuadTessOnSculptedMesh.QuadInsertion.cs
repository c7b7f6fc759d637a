/*
 * Grows quadrilateral cells into a polygon face from its boundary. AddQuadOnEdge and
 * AddQuadBetweenNodes offset two new points into the face from the two ends of a boundary edge.
 * They turn each point into a vertex hanging off the boundary through ConnectVertexToEdgeStart,
 * split the face between the two vertices and register the cut-off loop as a quad. The other side
 * of the new top edge then goes to AddTopEdge, which nudges short edges and valence-two vertices,
 * repairs neighbouring non-quad faces and may call CheckAndSplitMergeBoundaryAroundEdge and
 * Test4BackAndInsertQuadOrSqueeze to close or squeeze narrow gaps. SplitNodeIntoQuads adds a quad
 * at a paving node and then calls SplitNodeEdge, which hangs two new vertices in a chain off the
 * node edge's start. New vertices are registered at CurrentPaveLevel, and vertex sizes, ages and
 * the quad map are shared state read across these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessOnSculptedMesh : IwQuadTessellatorCommon
    {



        /// <summary>
        /// Builds one quad on the face side of edge. The start point is offset by the edge's own
        /// offset vector at startScale, and the end point by the next loop edge's offset vector at
        /// endScale. Returns Error before any vertex is made if either offset is clipped or shorter
        /// than 1e-12. It can also return Error after the quad is already inserted, when the radial
        /// of the new top edge is degenerate.
        /// </summary>
        private Core.IwStatus AddQuadOnEdge(Polygon.IwPolyEdge edge, double startScale, double endScale)
        {
            // The same check runs again after all topology edits, so both the state before and the
            // state after the insertion are tested.
            TestChekClosestPointsOnEdge();

            Polygon.IwPolyEdge inputEdge = edge;
            // The following edge in the loop supplies the offset direction for the second new
            // point, which is anchored at this edge's end point.
            Polygon.IwPolyEdge ccwQuadEdge = inputEdge.CCWPolyEdge;
            Polygon.IwPolyEdge cwQuadEdge = inputEdge.CWPolyEdge;
            Core.IwVector3d iv3d1 = inputEdge.StartPoint;
            Core.IwVector3d iv3d2 = cwQuadEdge.StartPoint;
            Core.IwVector3d iv3d3 = inputEdge.EndPoint;
            Core.IwVector3d iv3d4 = inputEdge.CCWPolyEdge.EndPoint;
            bool clipped;

            // A clipped offset aborts here, before the mesh is touched.
            Core.IwVector3d ev1 = ComputeEdgeOffsetVector(inputEdge, startScale, out clipped);
            if (clipped == true)
            {
                return Core.IwStatus.Error;
            }
            if (ev1.Length() < 1e-12)
            {
                return Core.IwStatus.Error;
            }
            Core.IwVector3d ep1 = iv3d1 + ev1;
            double initialEdgeLength = inputEdge.Length();

            // Both the length test and the clipped test must pass for the second offset; either
            // failing returns Error with no topology change.
            Core.IwVector3d ev2 = ComputeEdgeOffsetVector(ccwQuadEdge, endScale, out clipped);
            if (ev2.Length() < 1e-12)
            {
                return Core.IwStatus.Error;
            }
            if (clipped == true)
            {
                return Core.IwStatus.Error;
            }
            Core.IwVector3d ep2 = iv3d3 + ev2;
            double ev1Length = ev1.Length();
            double ev2Length = ev2.Length();

            /// detect edge crossing
            if (ev1.Dot(ev2) < 0.0)
            {
                // When the offsets point in opposing directions (negative dot product, for example
                // (1,0,0) and (-1,0.1,0)), the start side reuses the end offset so both sides run
                // parallel. The point is then projected back onto the mesh within three
                // Maximum3DEdgeLength.
                ep1 = CloseCurveLength(iv3d1 + ev2);
                ev1 = ev2;
                bool res1 = GetClosestPointOnMesh(ep1, Maximum3DEdgeLength * 3.0, inputEdge.Tolerance, out ep1);
            }

            /// shorten the points if they are too close

            double pointDistance = ep1.DistanceBetween(ep2);
            double initEdgeLength = inputEdge.Length();

            // If the two new points are closer than a third of the original edge, both are pulled
            // halfway back toward their base vertices. For example, with an edge of length 3 and
            // points 0.8 apart (below 1), both offsets are halved.
            if (pointDistance < initEdgeLength / 3.0)
            {
                ep1 = CloseCurveLength(iv3d1 + 0.5 * (ev1));
                ep2 = CloseCurveLength(iv3d3 + 0.5 * (ev2));
            }


            // The intersection tolerance is 20% of the shorter offset; offsets of 2 and 5 give
            // 0.4.
            double minEvLength = Math.Min(ev1.Length(), ev2.Length()) * 0.2;
            Core.IwTArray<Core.IwVector3d> points2d = new Core.IwTArray<Core.IwVector3d>(2); // can have 0, 1 or 2 points.
            // Tests whether the two side segments, start-to-ep1 and end-to-ep2, meet; points2d
            // receives zero, one or two points.
            Core.IwGeometryUtilities.SegmentSegmentIntersect(iv3d1, ep1, iv3d3, ep2, minEvLength, points2d);
            if (points2d.Size == 1)
            {

                double param;
                // Only a single crossing lying beyond parameter 0.1 on both side lines causes the
                // halving; two points or a crossing near a base leave the points as they are.
                Core.IwGeometryUtilities.LineClosestPoint(iv3d1, ep1 - iv3d1, points2d[0], out param);
                if (param > 0.1)
                {
                    Core.IwGeometryUtilities.LineClosestPoint(iv3d3, ep2 - iv3d3, points2d[0], out param);
                    if (param > 0.1)
                    {
                        ep1 = CloseCurveLength(iv3d1 + 0.5 * (ev1));
                        ep2 = CloseCurveLength(iv3d3 + 0.5 * (ev2));
                    }
                }

            }

            // An invalid top segment is cut down to its middle half. With ep1=(0,0,0) and
            // ep2=(4,0,0), the new points are (3,0,0) and (1,0,0) before CloseCurveLength. ep2 is
            // set first because both expressions need the original ep1.
            if (IsSegmentValid(ep1, ep2) == false)
            {
                Core.IwVector3d edgeVector = ep2 - ep1;
                ep2 = CloseCurveLength(ep1 + edgeVector * 0.75);
                ep1 = CloseCurveLength(ep1 + edgeVector * 0.25);
                bool segmentValid = IsSegmentValid(ep1, ep2);
            }
            /// -- make the vertices
            Polygon.IwPolyVertex pV1;

            Polygon.IwPolyEdge peTemp1;
            Polygon.IwPolyLoop plTemp1;
            Polygon.IwPolyEdge pePV1CCW;
            // The new vertex starts as its own single-vertex loop in the face;
            // ConnectVertexToEdgeStart then hangs it off the input edge's start vertex and
            // disposes that loop.
            inputEdge.PolyFace.MakeSingleVertexLoop(ep1, inputEdge.Tolerance, out pV1, out peTemp1, out plTemp1);
            ConnectVertexToEdgeStart(pV1, inputEdge, out pePV1CCW);
            AddVertex(pV1, CurrentPaveLevel);




            Polygon.IwPolyVertex pV2;
            inputEdge.PolyFace.MakeSingleVertexLoop(ep2, inputEdge.Tolerance, out pV2, out peTemp1, out plTemp1);
            Polygon.IwPolyEdge pePV2CCW;
            // The next edge starts where the input edge ends, so pV2 hangs off the input edge's
            // end vertex.
            ConnectVertexToEdgeStart(pV2, inputEdge.CCWPolyEdge, out pePV2CCW);
            Polygon.IwPolyFace pfN1;
            // Cuts the face with a new edge from pV1 to pV2; peTemp1 receives that edge, and
            // failure throws ComputationError.
            if (SplitFaceBetweenVertices(inputEdge.PolyFace, pV1, pV2, out peTemp1, out pfN1, false) == false)
            {
                Core.IwAssert.Throw(Core.IwThrowExceptions.ComputationError);
            }
            peTemp1 = ResolvePolyEdge(peTemp1);

            AddVertex(pV2, CurrentPaveLevel);

            // The loop containing the new edge becomes the quad (start vertex, pV1, pV2, end
            // vertex).
            AddQuadLoop(peTemp1.PolyLoop);

            // A near-zero radial reports Error even though the quad is already registered.
            if (peTemp1.Radial != null)
            {
                if (peTemp1.Radial.Length() < 1e-12)
                {
                    return Core.IwStatus.Error;
                }
            }
            // The radial lies in the loop on the other side of the new edge, outside the
            // registered quad; AddTopEdge post-processes from there.
            AddTopEdge(peTemp1.Radial);
            TestChekClosestPointsOnEdge();
            return Core.IwStatus.Success;
        }


        /// <summary>
        /// Same construction as AddQuadOnEdge, but the offsets come from two paving nodes at scale
        /// 0.5, with no clip checks and no CloseCurveLength snapping. Their lengths are balanced,
        /// and a late crossing swaps the points instead of shrinking them. The new connector edges
        /// are stored on both nodes. bClipped is only ever set false here.
        /// </summary>
        private void AddQuadBetweenNodes(IwPavingNode pNode1, IwPavingNode pNode2, out bool bClipped)
        {
            bClipped = false;
            Polygon.IwPolyEdge inputEdge = pNode1.PolyEdge;
            // The second offset comes from pNode2's edge but is applied at pNode1's edge end
            // point.
            Polygon.IwPolyEdge ccwQuadEdge = pNode2.PolyEdge;

            Polygon.IwPolyEdge cwQuadEdge = pNode1.PolyEdge.CWPolyEdge;
            Core.IwVector3d iv3d1 = inputEdge.StartPoint;
            Core.IwVector3d iv3d2 = cwQuadEdge.StartPoint;
            Core.IwVector3d iv3d3 = inputEdge.EndPoint;
            Core.IwVector3d iv3d4 = inputEdge.CCWPolyEdge.EndPoint;




            //  COMPUTING EDGE VECTOR, also the edge vector will be used to truncate (shorten) the two vectors
            Core.IwVector3d ev1 = ComputeNodeOffsetVector(pNode1, 0.5, null);
            Core.IwVector3d ep1 = iv3d1 + ev1;
            double initialEdgeLength = inputEdge.Length();


            Core.IwVector3d ev2 = ComputeNodeOffsetVector(pNode2, 0.5, null);
            Core.IwVector3d ep2 = iv3d3 + ev2;
            double ev1Length = ev1.Length();
            double ev2Length = ev2.Length();


            // Neither offset may exceed 1.2 times the other. With lengths 3 and 2, ev1 becomes 2.4
            // long.
            if (ev1Length > ev2Length * 1.2)
            {
                ev1.Unitize();
                ev1 = ev1 * ev2Length * 1.2;
                ep1 = iv3d1 + ev1;
            }
            // Compares against ev1Length captured before any rescale; only one of the two branches
            // can fire, since each needs its own vector to be the longer one.
            if (ev2Length > ev1Length * 1.2)
            {
                ev2.Unitize();
                ev2 = ev2 * ev1Length * 1.2;
                ep2 = iv3d3 + ev2;
            }



            /// detect edge crossing
            if (ev1.Dot(ev2) < 0.0)
            {
                // Crossing offsets: the start reuses the end offset and is projected onto the
                // mesh, as in AddQuadOnEdge.
                ep1 = iv3d1 + ev2;
                ev1 = ev2;
                bool res1 = GetClosestPointOnMesh(ep1, Maximum3DEdgeLength * 3.0, inputEdge.Tolerance, out ep1);
            }

            /// shorten the points if they are too close
            double pointDistance = ep1.DistanceBetween(ep2);
            double initEdgeLength = inputEdge.Length();
            if (pointDistance < initEdgeLength / 3.0)
            {
                // Too-close points are halved here without CloseCurveLength.
                ep1 = iv3d1 + 0.5 * (ev1);
                ep2 = iv3d3 + 0.5 * (ev2);
            }


            double minEvLength = Math.Min(ev1.Length(), ev2.Length()) * 0.2;
            Core.IwTArray<Core.IwVector3d> points2d = new Core.IwTArray<Core.IwVector3d>(2); // can have 0, 1 or 2 points.
            Core.IwGeometryUtilities.SegmentSegmentIntersect(iv3d1, ep1, iv3d3, ep2, minEvLength, points2d);


            if (points2d.Size == 1)
            {

                double param;
                Core.IwGeometryUtilities.LineClosestPoint(iv3d1, ep1 - iv3d1, points2d[0], out param);
                if (param > 0.1)
                {
                    Core.IwGeometryUtilities.LineClosestPoint(iv3d3, ep2 - iv3d3, points2d[0], out param);
                    if (param > 0.1)
                    {
                        // A single crossing beyond 0.1 on both side lines swaps the target points,
                        // so pV1 is placed at the point first computed for the end vertex.
                        Core.IwVector3d temp_ep1 = ep1;
                        ep1 = ep2;
                        ep2 = temp_ep1;
                    }
                }

            }

            /// -- make the vertices
            Polygon.IwPolyVertex pV1;

            Polygon.IwPolyEdge peTemp1;
            Polygon.IwPolyLoop plTemp1;
            Polygon.IwPolyEdge pePV1CCW;
            inputEdge.PolyFace.MakeSingleVertexLoop(ep1, inputEdge.Tolerance, out pV1, out peTemp1, out plTemp1);
            ConnectVertexToEdgeStart(pV1, inputEdge, out pePV1CCW);
            AddVertex(pV1, CurrentPaveLevel);
            // The connector from the input edge's start to pV1 is recorded on the first node; the
            // one to pV2 is recorded on the second node.
            pNode1.ConnectingPolyEdge = pePV1CCW;

            Polygon.IwPolyVertex pV2;
            inputEdge.PolyFace.MakeSingleVertexLoop(ep2, inputEdge.Tolerance, out pV2, out peTemp1, out plTemp1);
            Polygon.IwPolyEdge pePV2CCW;
            ConnectVertexToEdgeStart(pV2, inputEdge.CCWPolyEdge, out pePV2CCW);
            pNode2.ConnectingPolyEdge = pePV2CCW;
            Polygon.IwPolyFace pfN1;
            if (SplitFaceBetweenVertices(inputEdge.PolyFace, pV1, pV2, out peTemp1, out pfN1, false) == false)
            {
                Core.IwAssert.Throw(Core.IwThrowExceptions.ComputationError);
            }
            peTemp1 = ResolvePolyEdge(peTemp1);

            AddVertex(pV2, CurrentPaveLevel);
            AddQuadLoop(peTemp1.PolyLoop);

            // Always passes closingQuad false.
            AddTopEdge(peTemp1.Radial, false);
            TestChekClosestPointsOnEdge();

        }



        /// <summary>
        /// Post-processes the mesh around a newly inserted top edge. endEdge is the outer side and
        /// its radial is the quad side. The method returns at once for disposed or non-manifold
        /// edges, because the rest dereferences endEdge.Radial. Steps run in a fixed order:
        /// short-edge nudges, moving a sharp valence-two vertex, non-quad face repairs, valence-two
        /// repairs, then boundary merge or gap closing.
        /// </summary>
        public void AddTopEdge(Polygon.IwPolyEdge endEdge, bool closingQuad = false)
        {
            if (endEdge.IsDisposed == true)
            {
                return;
            }

            if (endEdge.IsManifold() == false)
            {
                return;
            }




            Polygon.IwPolyVertex startVertex = endEdge.StartVertex;
            Polygon.IwPolyVertex endVertex = endEdge.EndVertex;
            Polygon.IwPolyEdge radialEdge;

            Polygon.IwPolyEdge inputEdge = endEdge;
            Polygon.IwPolyEdge radialInputEdge = endEdge.Radial;
            Polygon.IwPolyEdge ccwQuadEdge = inputEdge.CCWPolyEdge;
            Polygon.IwPolyEdge radialCWEdge = radialInputEdge.CWPolyEdge;
            Polygon.IwPolyEdge inputCWEdge = endEdge.CWPolyEdge;
            Polygon.IwPolyEdge radialCCWEdge = radialInputEdge.CCWPolyEdge;
            // The original face is captured so later steps can see whether a repair moved endEdge
            // into another face; the final steps run only if it did not.
            Polygon.IwPolyFace pfEndEdge = endEdge.PolyFace;
            double endEdgeLength = endEdge.Length();
            double cwEdgeLength = inputCWEdge.Length();

            /// shorten the shortEdge inside a quad
            if (endEdgeLength < Minimum3DEdgeLength && cwEdgeLength > 1.5 * (endEdgeLength))
            {
                if (MyExtensionsQuadTess.GetAge(inputCWEdge.StartVertex) == MyExtensionsQuadTess.GetAge(endEdge.EndVertex))
                {
                    if (endEdge.StartVertex.ComputeValence() == 3)
                    {
                        double edgeParam;
                        double ptParam;
                        Core.IwGeometryUtilities.SegmentPointDistance(inputCWEdge.StartPoint, endEdge.EndPoint, inputCWEdge.EndPoint, out edgeParam, out ptParam);
                        if (edgeParam < 0.2 * (endEdgeLength + cwEdgeLength))
                        {
                            endEdge.StartVertex.Point = CloseCurveLength(inputCWEdge.Evaluate(0.75));
                        }
                    }
                }
            }
            /// shorten the cw teeny quad 
            if (cwEdgeLength < Minimum3DEdgeLength && endEdgeLength > 1.5 * cwEdgeLength)
            {
                if (MyExtensionsQuadTess.GetAge(inputCWEdge.EndVertex) == MyExtensionsQuadTess.GetAge(endEdge.EndVertex))
                {
                    if (endEdge.StartVertex.ComputeValence() == 3)
                    {
                        double edgeParam;
                        double ptParam;
                        Core.IwGeometryUtilities.SegmentPointDistance(inputCWEdge.StartPoint, endEdge.EndPoint, inputCWEdge.EndPoint, out edgeParam, out ptParam);
                        if (edgeParam < 0.2 * (endEdgeLength + cwEdgeLength))
                        {
                            endEdge.StartVertex.Point = CloseCurveLength(endEdge.Evaluate(0.25));
                            cwEdgeLength = inputCWEdge.Length();
                            endEdgeLength = endEdge.Length();
                        }
                    }
                }
            }

            /// move 2vs valence to improve sflatness of the hull


            if (ComputePositiveCCWSectorAngle(radialInputEdge) < 60.0)
            {
                if (radialInputEdge.StartVertex.ComputeValence() == 2)
                {
                    Core.IwVector3d newPoint = radialInputEdge.Evaluate(0.25);
                    Core.IwVector3d finalNewPoint;
                    if (this.CanMoveVertex(radialInputEdge.StartVertex, newPoint, out finalNewPoint))
                    {
                        radialInputEdge.StartVertex.Point = finalNewPoint;
                    }
                }
            }
            /// clean up degenerate quad
            radialEdge = radialInputEdge.Radial;
            if (radialEdge != null)
            {
                if (radialEdge.PolyFace != null)
                {
                    if (this.IsQuadFace(radialEdge.PolyFace) == false)
                    {
                        Polygon.IwPolyEdge cwRadialEdge = radialEdge.CWPolyEdge;
                        // The first pass repairs at the edge before the radial; the second pass
                        // repairs at the radial itself.
                        bool uselessVar = FixNonQuadFaceAtEdge(cwRadialEdge);
                    }
                }
            }

            radialEdge = radialInputEdge.Radial;
            if (radialEdge != null)
            {
                if (radialEdge.PolyFace != null)
                {
                    if (this.IsFaceProcessedQuad(radialEdge.PolyFace) == false)
                    {
                        bool uselessVar = FixNonQuadFaceAtEdge(radialEdge);
                    }
                }
            }

            radialEdge = radialInputEdge.Radial;
            if (radialEdge != null)
            {
                if (radialEdge.PolyFace != null)
                {
                    if (this.IsFaceProcessedQuad(radialEdge.PolyFace) == false)
                    {
                        // The third pass runs only when the radial's end vertex has valence above
                        // 2, and it repairs at the following edge if that edge is manifold.
                        if (radialEdge.EndVertex.ComputeValence() > 2)
                        {
                            Polygon.IwPolyEdge ccwr_endEdge = radialEdge.CCWPolyEdge;
                            if (ccwr_endEdge.IsManifold() == true)
                            {
                                bool uselessVar = 
                                    FixNonQuadFaceAtEdge(ccwr_endEdge);
                            }
                        }
                    }
                }
            }
            /// handle border separation .. this one close a gap
            radialEdge = radialInputEdge.Radial;
            if (radialEdge != null)
            {
                if (radialEdge.PolyFace != null)
                {
                    // Merging is tried only when either of the two boundary edges is not a quad
                    // edge and endEdge is still the same radial partner in its original face.
                    bool b0 = IsQuadEdge(radialEdge.CWPolyEdge);
                    bool b1 = IsQuadEdge(radialEdge);
                    if (b0 == false || b1 == false)
                    {
                        if (radialInputEdge.Radial == endEdge)
                        {
                            if (endEdge.PolyFace == pfEndEdge)
                            {
                                CheckAndSplitMergeBoundaryAroundEdge(endEdge.Radial, closingQuad);

                            }

                        }

                    }
                }

            }


            // Valence-two repairs at both ends of the quad side, each skipped if the face beyond
            // is already a processed quad.
            if (radialInputEdge.IsManifold() == true)
            {
                if (radialInputEdge.StartVertex.ComputeValence() == 2)
                {
                    Polygon.IwPolyEdge ccwr_endEdge = radialInputEdge.CCWPolyEdge.Radial;
                    if (ccwr_endEdge != null)
                    {
                        if (IsFaceProcessedQuad(ccwr_endEdge.PolyFace) == false)
                        {
                            bool uselessVar = 
                                FixValenceTwoVertex(ccwr_endEdge);
                        }
                    }
                }

                if (radialInputEdge.IsManifold() == true)
                {
                    if (radialInputEdge.EndVertex.ComputeValence() == 2)
                    {
                        radialEdge = radialInputEdge.Radial;
                        if (radialEdge != null)
                        {
                            if (IsFaceProcessedQuad(radialEdge.PolyFace) == false)
                            {
                                bool uselessVar = 
                                    FixValenceTwoVertex(radialEdge);
                            }
                        }

                    }

                    radialEdge = radialInputEdge.Radial;
                    if (radialEdge != null)
                    {
                        if (IsFaceProcessedQuad(radialEdge.PolyFace) == false)
                        {
                            bool uselessVar = 
                                FixValenceTwoVertex(radialEdge);
                        }
                    }
                }
            }



            // A second merge attempt, then gap closing, both under the same
            // unchanged-edge-and-face guard.
            if (radialInputEdge.Radial == endEdge)
            {
                if (endEdge.PolyFace == pfEndEdge)
                {
                    CheckAndSplitMergeBoundaryAroundEdge(endEdge.Radial, closingQuad);

                }

            }

            if (radialInputEdge.Radial == endEdge)
            {
                if (endEdge.PolyFace == pfEndEdge)
                {
                    Test4BackAndInsertQuadOrSqueeze(endEdge);
                }
            }

        }   /// AddTopEdge



        /// <summary>
        /// Looks two edges back along the boundary loop from edgeOnBoundary. If that edge's start
        /// lies within Average3DEdgeLength of edgeOnBoundary's end, ConnectVerticesInFace links the
        /// two vertices, closing the narrow gap. The end vertex of the new edge's radial then moves
        /// to the midpoint of the two points on either side of it. Nothing changes when the
        /// connection is clipped or no edge results.
        /// </summary>
        public void Test4BackAndInsertQuadOrSqueeze(Polygon.IwPolyEdge edgeOnBoundary)
        {
            Polygon.IwPolyEdge prevBoundaryPE = edgeOnBoundary.CWPolyEdge;
            Polygon.IwPolyEdge testEdge = prevBoundaryPE.CWPolyEdge;
            // Loops of one or two edges are left alone.
            if (edgeOnBoundary == prevBoundaryPE || edgeOnBoundary == testEdge)
            {
                return;
            }
            // In a three-edge loop the two vertices are already joined by edgeOnBoundary's CCW
            // edge, so there is nothing to connect.
            if (testEdge.StartVertex == edgeOnBoundary.EndVertex)
            {
                return;
            }
            Core.IwVector3d startPoint = testEdge.StartPoint;
            if (startPoint.DistanceBetween(edgeOnBoundary.EndPoint) < Average3DEdgeLength)
            {
                bool clipped;
                Polygon.IwPolyEdge newNonQuadEdge;
                bool createOK = this.ConnectVerticesInFace(prevBoundaryPE, prevBoundaryPE.PolyFace, testEdge.StartVertex, edgeOnBoundary.EndVertex, out newNonQuadEdge, out clipped);

                if (!clipped)
                {
                    if (newNonQuadEdge != null)
                    {
                        Polygon.IwPolyEdge radialNonQuadE = newNonQuadEdge.Radial;
                        Polygon.IwPolyEdge ccwNonQuadEdge = radialNonQuadE.CCWPolyEdge;
                        // Example: radial start (0,0,0) and next edge end (2,2,0) move the vertex
                        // to (1,1,0).
                        Core.IwVector3d newPoint = (radialNonQuadE.StartPoint + ccwNonQuadEdge.EndPoint) / 2.0;
                        radialNonQuadE.EndVertex.Point = newPoint;
                    }
                }
            }
        }
        /// Test for D3
        public void CheckAndSplitMergeBoundaryAroundEdge(Polygon.IwPolyEdge edgeInQuad, bool closingQuad)
        {
            // Tidies the corner between edgeInQuad and its neighbouring quad, and does nothing if
            // edgeInQuad has no radial. It first finds a partner edge, r_ccw_edgeInQuad, across
            // the 4-edge face beyond the CCW edge, and keeps it only if it is the radial of the CW
            // edge of edgeInQuad's radial. It then tries, in order: a squeeze merge, DoDstar on
            // long edges, vertex moves toward better lengths, and finally min/max length nudges.
            // Each of the first branches returns once it acts.
            Core.IwVector3d newPoint;
            if (edgeInQuad.Radial != null)
            {
                double lengthMainEdge = edgeInQuad.Length();
                Polygon.IwPolyEdge ccw_edgeInQuad = edgeInQuad.CCWPolyEdge;
                Polygon.IwPolyEdge r_ccw_edgeInQuad = null;
                double r_ccw_leng = 0;
                if (ccw_edgeInQuad.Radial != null)
                {
                    // Partner length stays 0 when there is no such 4-edge face or the radials do
                    // not line up.
                    if (ccw_edgeInQuad.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                    {
                        Polygon.IwPolyEdge cw_edgeInQuad = edgeInQuad.Radial.CWPolyEdge;
                        r_ccw_edgeInQuad = ccw_edgeInQuad.Radial.CCWPolyEdge;
                        if (cw_edgeInQuad.Radial != r_ccw_edgeInQuad)
                        {
                            r_ccw_edgeInQuad = null;
                        }
                    }
                }
                if (r_ccw_edgeInQuad != null)
                {
                    r_ccw_leng = r_ccw_edgeInQuad.Length();
                    Polygon.IwPolyEdge cwQuadEdge = edgeInQuad.Radial;
                    Polygon.IwPolyEdge ccwRadialEdge = edgeInQuad.Radial.CWPolyEdge;

                    Core.IwVector3d cwQuadEdgeendpt = cwQuadEdge.EndPoint;
                    // A merge is tried when the end of edgeInQuad's radial lies within
                    // Average3DEdgeLength of the start of that radial's CW edge, and both far
                    // vertices have valence 3.
                    if (cwQuadEdgeendpt.DistanceBetween(ccwRadialEdge.StartPoint) < Average3DEdgeLength)
                    {
                        if (cwQuadEdge.StartVertex.ComputeValence() == 3)
                        {
                            if (ccwRadialEdge.StartVertex.ComputeValence() == 3)
                            {
                                // Centroid of the three corner points; (0,0,0), (3,0,0) and
                                // (0,3,0) give (1,1,0).
                                newPoint = (cwQuadEdge.EndPoint + cwQuadEdge.StartPoint + ccwRadialEdge.StartPoint) / 3.0;
                                Core.IwVector3d finalNewPoint;
                                if (CanMoveVertex(ccwRadialEdge.StartVertex, newPoint, out finalNewPoint))
                                {
                                    // Both far vertices must be movable; the point applied later
                                    // is the one returned by this second check.
                                    if (CanMoveVertex(cwQuadEdge.EndVertex, newPoint, out finalNewPoint))
                                    {
                                        if (!ccw_edgeInQuad.EndVertex.IsLaminaVertex())
                                        {
                                            Core.IwTArray<Polygon.IwPolyEdge> peArray = new Core.IwTArray<Polygon.IwPolyEdge>();
                                            ccw_edgeInQuad.EndVertex.GetStartingPolyEdges(peArray);
                                            // The merge also needs the CCW edge's end vertex to be
                                            // non-lamina with more than three starting edges.
                                            if (peArray.Size > 3)
                                            {
                                                Polygon.IwPolyVertex startPoint = edgeInQuad.StartVertex;
                                                Polygon.IwPolyFace startingPolyFace = edgeInQuad.PolyFace;
                                                // Both edges collapse into edgeInQuad's start
                                                // vertex, which then moves to the adjusted centroid.
                                                // The edge between the now coplanar faces is
                                                // removed.
                                                PolyBrep.SqueezeEdge(cwQuadEdge, startPoint, false, true);
                                                PolyBrep.SqueezeEdge(ccwRadialEdge, startPoint, false, true);
                                                startPoint.Point = finalNewPoint;
                                                bool removed = PolyBrep.RemoveEdgeBetweenCoplanarFaces(ccw_edgeInQuad.Radial, true, null);
                                                return;
                                            }
                                        }


                                    }
                                }
                            }
                        }
                    }
                }




                // DoDstar runs when both edges exceed the average length and together exceed three
                // times it. With an average of 1, lengths 1.6 and 1.5 (sum 3.1) qualify, but 1.4
                // and 1.5 (sum 2.9) do not.
                if (lengthMainEdge > Average3DEdgeLength)
                {
                    if (r_ccw_leng > Average3DEdgeLength)
                    {
                        if (lengthMainEdge + r_ccw_leng > 3.0 * Average3DEdgeLength)
                        {
                            DoDstar(edgeInQuad, r_ccw_edgeInQuad);
                            return;
                        }
                    }
                }

                {

                    // A closing quad whose edge is not a quad edge gets DoDstar with no partner,
                    // and processing continues afterwards.
                    if (closingQuad)
                    {
                        if (this.IsQuadEdge(edgeInQuad) == false)
                        {
                            DoDstar(edgeInQuad, null);
                        }
                    }

                    if (r_ccw_edgeInQuad != null)
                    {
                        if (this.IsQuadEdge(r_ccw_edgeInQuad) == false)
                        {
                            // Looks one more face along for a second partner, kept only if it is
                            // the radial of the edge before the partner's radial.
                            Polygon.IwPolyEdge leftQuadEdge = r_ccw_edgeInQuad.Radial.CWPolyEdge;
                            Polygon.IwPolyEdge ccwRadialEdge = r_ccw_edgeInQuad.CCWPolyEdge.Radial;
                            double r_ccwr_leng = 0;
                            Polygon.IwPolyEdge r_ccwr_r_ccw_edgeInQuad = null;
                            if (ccwRadialEdge != null)
                            {
                                r_ccwr_r_ccw_edgeInQuad = ccwRadialEdge.CCWPolyEdge;
                                if (r_ccwr_r_ccw_edgeInQuad == leftQuadEdge.Radial)
                                {
                                    r_ccwr_leng = r_ccwr_r_ccw_edgeInQuad.Length();

                                }
                            }
                            // A second partner longer than both the average and edgeInQuad gets
                            // DoDstar instead.
                            if (r_ccwr_leng > Average3DEdgeLength && r_ccwr_leng > lengthMainEdge)
                            {
                                DoDstar(r_ccw_edgeInQuad, r_ccwr_r_ccw_edgeInQuad);
                                return;
                            }

                            // Moves the start vertex of edgeInQuad's radial to 75% along its CW
                            // edge. This requires valence 3 at that vertex and valence 4 at the
                            // partner's opposite corner.
                            if (lengthMainEdge < Maximum3DEdgeLength)
                            {
                                if (edgeInQuad.Radial.StartVertex.ComputeValence() == 3)
                                {
                                    Core.IwVector3d newPoint2;

                                    Core.IwVector3d ev1 = edgeInQuad.Radial.CWPolyEdge.Evaluate(0.75);
                                    // If three quarters of the partner would exceed the maximum,
                                    // 66% is used instead; with a maximum of 2, a partner length
                                    // of 3 gives 2.25, so 66% applies.
                                    if (r_ccw_leng * 0.75 > Maximum3DEdgeLength)
                                    {
                                        ev1 = edgeInQuad.Radial.CWPolyEdge.Evaluate(0.66);
                                    }
                                    if (r_ccw_edgeInQuad.CWPolyEdge.StartVertex.ComputeValence() == 4)
                                    {
                                        if (CanMoveVertex(edgeInQuad.Radial.StartVertex, ev1, out newPoint2))
                                        {
                                            edgeInQuad.Radial.StartVertex.Point = newPoint2;
                                            return;

                                        }
                                    }
                                }
                            }
                            // Mirror move on the partner side: the start of the partner's radial
                            // goes to 25% along that radial, or 33% when the partner is long.
                            if (r_ccwr_r_ccw_edgeInQuad != null)
                            {
                                if (r_ccwr_leng < Maximum3DEdgeLength)
                                {
                                    if (r_ccw_edgeInQuad.Radial.StartVertex.ComputeValence() == 3)
                                    {
                                        Core.IwVector3d newPoint2;

                                        Core.IwVector3d ev2 = r_ccw_edgeInQuad.Radial.Evaluate(0.25);
                                        if (r_ccw_leng * 0.75 > Maximum3DEdgeLength)
                                        {
                                            ev2 = r_ccw_edgeInQuad.Radial.Evaluate(0.33);
                                        }
                                        if (r_ccw_edgeInQuad.CCWPolyEdge.EndVertex.ComputeValence() == 4)
                                        {
                                            if (CanMoveVertex(r_ccw_edgeInQuad.Radial.StartVertex, ev2, out newPoint2))
                                            {
                                                r_ccw_edgeInQuad.Radial.StartVertex.Point = newPoint2;
                                                return;
                                            }

                                        }


                                    }
                                }
                            }


                        }
                    }

                }






                // A partner above the maximum with edgeInQuad above the average goes to DoDstar.
                if (r_ccw_leng > Maximum3DEdgeLength)
                {
                    if (lengthMainEdge > Average3DEdgeLength)
                    {
                        DoDstar(edgeInQuad, r_ccw_edgeInQuad);
                        return;
                    }
                }
                // edgeInQuad longer than the maximum but under 2.5 times the average, with a
                // partner under the maximum, has its end vertex pulled to 75% along the edge. With
                // average 1 and maximum 1.5, a length of 2 qualifies.
                if (lengthMainEdge > Maximum3DEdgeLength)
                {
                    if (lengthMainEdge < Average3DEdgeLength * 2.5)
                    {
                        if (r_ccw_leng < Maximum3DEdgeLength)
                        {
                            // in this case lets do a manual iterations thing:
                            if (edgeInQuad.StartVertex.ComputeValence() > 2)
                            {
                                Core.IwVector3d newPoint2;

                                Core.IwVector3d ev7 = edgeInQuad.Evaluate(0.75);
                                ev7 = CloseCurveLength(ev7);
                                if (CanMoveVertex(edgeInQuad.EndVertex, ev7, out newPoint2))
                                {
                                    edgeInQuad.EndVertex.Point = newPoint2;
                                }

                            }
                        }
                    }
                }


                if (r_ccw_edgeInQuad != null)
                {
                    // in this case lets do a manual iterations thing:
                    if (r_ccw_leng < Minimum3DEdgeLength)
                    {
                        if (lengthMainEdge > Minimum3DEdgeLength)
                        {


                            Core.IwVector3d newPoint4;

                            Core.IwVector3d ev8 = edgeInQuad.Evaluate(0.75);
                            if (CanMoveVertex(edgeInQuad.EndVertex, ev8, out newPoint4))
                            {
                                edgeInQuad.EndVertex.Point = newPoint4;
                            }


                        }
                    }

                    if (lengthMainEdge < Minimum3DEdgeLength)
                    {
                        if (r_ccw_leng > Minimum3DEdgeLength)
                        {

                            if (edgeInQuad.StartVertex.ComputeValence() > 2)
                            {
                                Core.IwVector3d newPoint3;

                                Core.IwVector3d ev9 = r_ccw_edgeInQuad.Evaluate(0.25);
                                if (CanMoveVertex(edgeInQuad.EndVertex, ev9, out newPoint3))
                                {
                                    edgeInQuad.EndVertex.Point = newPoint3;
                                }
                            }

                        }
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Hangs the lone vertex of a single-vertex loop off the start of inputCcwQuadPE. The
        /// loop's only edge is detached, and a recycled edge from the anchor vertex is paired with
        /// it as its radial. Both are spliced in after the previous edge: previous edge, new edge
        /// out to the vertex, old edge back, inputCcwQuadPE. The emptied loop is then disposed.
        /// pePV1PoWo returns the outgoing edge, so its CCW edge starts at the hung vertex.
        /// </summary>
        private void ConnectVertexToEdgeStart(Polygon.IwPolyVertex polyVertex1, Polygon.IwPolyEdge inputCcwQuadPE,  out Polygon.IwPolyEdge pePV1PoWo)
        {
            Polygon.IwPolyEdge polyEdgeAtt1 = polyVertex1.FirstPolyEdge;
            Polygon.IwPolyLoop polyLoop0 = polyEdgeAtt1.PolyLoop;
            polyLoop0.Remove(polyEdgeAtt1);

            pePV1PoWo = Polygon.IwPolyEdge.Recycle(polyEdgeAtt1.Tolerance);
            inputCcwQuadPE.StartVertex.AddPolyEdge(pePV1PoWo);
            // The two edges form a two-member radial cycle, each pointing at the other as both
            // next and last.
            pePV1PoWo.m_pNextRadialE = polyEdgeAtt1;
            pePV1PoWo.m_pLastRadialE = polyEdgeAtt1;
            polyEdgeAtt1.m_pNextRadialE = pePV1PoWo;
            polyEdgeAtt1.m_pLastRadialE = pePV1PoWo;

            Polygon.IwPolyEdge inputCwQuadPE = inputCcwQuadPE.CWPolyEdge;
            Polygon.IwPolyLoop polyLoop1 = inputCwQuadPE.PolyLoop;
            polyLoop1.InsertAfter(pePV1PoWo, inputCwQuadPE);
            // The return edge is inserted after the new edge, not after the previous edge, so the
            // spike reads out and then back.
            polyLoop1.InsertAfter(polyEdgeAtt1, pePV1PoWo);
            polyLoop0.Dispose();
        }
        /// <summary>
        /// Adds a quad at the node at scale 2/3 and stops if that clips. Otherwise it splits the
        /// node edge, and an Error from SplitNodeEdge is reported through bClipped.
        /// </summary>
        private void SplitNodeIntoQuads(IwPavingNode pNode1, double firstScale, double secondScale, out bool bClipped)
        {
            bClipped = false;

            Polygon.IwPolyFace quadFace;
            Core.IwStatus status = this.AddQuadAtNode(pNode1, 2.0 / 3.0, false, out quadFace, out bClipped);
            if (bClipped == true)
            {
                return;
            }

            if (this.SplitNodeEdge(pNode1, firstScale, secondScale, out bClipped) == Core.IwStatus.Error)
            {
                bClipped = true;
            }


        }
        /// <summary>
        /// Builds a two-vertex chain at the start of the node edge: pV1 at the firstScale offset
        /// and pV2 at the secondScale offset, then closes a quad through the start of the previous
        /// edge. Any rejection sets bClipped and returns Error before the mesh changes. A failed
        /// face split throws.
        /// </summary>
        private Core.IwStatus SplitNodeEdge(IwPavingNode pNode1, double firstScale, double secondScale, out bool bClipped)
        {
            bClipped = false;



            Polygon.IwPolyEdge inputEdge = pNode1.PolyEdge;
            Polygon.IwPolyEdge cwQuadEdge = pNode1.PolyEdge.CWPolyEdge;
            Core.IwVector3d iv3d1 = inputEdge.StartPoint;
            Core.IwVector3d iv3d2 = cwQuadEdge.StartPoint;
            Core.IwVector3d iv3d3 = inputEdge.EndPoint;



            Core.IwVector3d ev1 = ComputeNodeOffsetVector(pNode1, firstScale, null);
            if (ev1.LengthSquared() < 1e-24)
            {
                return Core.IwStatus.Error;
            }
            Core.IwVector3d ep1 = iv3d1 + ev1;
            double edgeLength1 = ev1.Length();

            /// if the starting edge is already really short, then drop it

            if (edgeLength1 < Minimum3DEdgeLength)
            {
                bClipped = true;
                return Core.IwStatus.Error;
            }
            // Offsets under a quarter of the vertex size are rejected; a size of 2 rejects
            // anything under 0.5.
            if (edgeLength1 < this.GetVertexSize(pNode1.PolyEdge.StartVertex) / 4.0)
            {
                bClipped = true;
                return Core.IwStatus.Error;
            }

            /// if we are tiny then blow us up temporarily so we get a good split direction
            double avgBefore = GetVertexSize(pNode1.PolyEdge.StartVertex);
            // The size is enlarged by 1.4 only for this offset and restored right after, since
            // other steps read the same shared vertex size.
            this.SetVertexSize(pNode1.PolyEdge.StartVertex, avgBefore * 1.4);

            Core.IwVector3d ev2 = ComputeNodeOffsetVector(pNode1, secondScale, null);

            this.SetVertexSize(pNode1.PolyEdge.StartVertex, avgBefore);
            Core.IwVector3d ep2 = iv3d1 + ev2;

            if (ev2.Length() < Minimum3DEdgeLength)
            {
                bClipped = true;
                return Core.IwStatus.Error;
            }
            // A short second offset is replaced by half the first offset, applied from the
            // previous edge's start and projected onto the mesh within Maximum3DEdgeLength; a
            // failed projection rejects.
            if (ev2.Length() < this.GetVertexSize(pNode1.PolyEdge.StartVertex) / 4.0)
            {
                ep2 = pNode1.PolyEdge.CWPolyEdge.StartPoint + .5 * ev1;
                bool projected = this.GetClosestPointOnMesh(ep2, Maximum3DEdgeLength, 1e-12, out ep2);
                if (projected == false)
                {
                    bClipped = true;
                    return Core.IwStatus.Error;
                }
            }

            /// split it!

            Polygon.IwPolyVertex pV1;
            Polygon.IwPolyEdge peTemp1;
            Polygon.IwPolyLoop plTemp1;
            Polygon.IwPolyEdge pePV1NewPPE;
            Polygon.IwPolyVertex pV2;
            Polygon.IwPolyEdge pePV2NewPPE;
            Polygon.IwPolyFace pfVertex;

            Polygon.IwPolyEdge pePV1NewPPETemp2;
            Polygon.IwPolyEdge pePV1NewPPETemp1;
            Polygon.IwPolyEdge pePV2NewPPETemp1;

            if (inputEdge.CWPolyEdge != null)
            {
                if (inputEdge.CWPolyEdge.CWPolyEdge != null)
                {
                    Polygon.IwPolyEdge cwEdgeClosestPPE = inputEdge.CWPolyEdge;
                    Polygon.IwPolyEdge cwEdgeSecondPPE = cwEdgeClosestPPE.CWPolyEdge;
                    Core.IwVector3d ccwVectorOnPPE = this.qWillCWPolyEdgeCross(inputEdge);
                    Core.IwVector3d outNormalOnPPE = cwEdgeClosestPPE.CCWVector;
                    Core.IwVector3d cwVectorOnPPE = cwEdgeSecondPPE.CWVector;
                    Core.IwVector3d cwMainVector = (ccwVectorOnPPE * outNormalOnPPE);
                    Core.IwVector3d ccwMainVector = (-1.0 * ccwVectorOnPPE * cwVectorOnPPE);

                    // ep2, taken relative to the previous edge's start, must lie inside the sector
                    // built from that edge's CCW vector, the edge before's CW vector and
                    // qWillCWPolyEdgeCross; otherwise the split is rejected.
                    if (!(ep2 - cwEdgeClosestPPE.StartPoint).IsInsideSector(outNormalOnPPE, cwMainVector, cwVectorOnPPE))
                    {
                        bClipped = true;
                        return Core.IwStatus.Error;
                    }
                }
            }

            if (this.IsSegmentValid(ep1, inputEdge.StartPoint) == false)
            {
                bClipped = true;
                return Core.IwStatus.Error;
            }

            inputEdge.PolyFace.MakeSingleVertexLoop(ep1, inputEdge.Tolerance, out pV1, out peTemp1, out plTemp1);
            this.ConnectVertexToEdgeStart(pV1, inputEdge, out pePV1NewPPE);
            this.AddVertex(pV1, CurrentPaveLevel);
            pNode1.ConnectingPolyEdge = pePV1NewPPE;
            /// -- make the second vertex and quad connector
            inputEdge.PolyFace.MakeSingleVertexLoop(ep2, inputEdge.Tolerance, out pV2, out peTemp1, out plTemp1);
            // The CCW edge of the pV1 connector starts at pV1, so pV2 hangs off pV1.
            this.ConnectVertexToEdgeStart(pV2, pePV1NewPPE.CCWPolyEdge, out pePV2NewPPE);
            // The face is cut between the previous edge's start and pV2, closing the quad:
            // previous start, edge start, pV1, pV2.
            if (this.SplitFaceBetweenVertices(inputEdge.PolyFace, cwQuadEdge.StartVertex, pV2, out peTemp1, out pfVertex, false) == false)
            {
                Core.IwAssert.Throw(Core.IwThrowExceptions.ComputationError);
            }
            this.AddVertex(pV2, CurrentPaveLevel);
            pePV1NewPPETemp1 = ResolvePolyEdge(peTemp1);
            pePV1NewPPETemp2 = ResolvePolyEdge(pePV1NewPPE);
            pePV2NewPPETemp1 = ResolvePolyEdge(pePV2NewPPE);

            // The loop of the pV1 connector is registered as the quad, and AddTopEdge then runs on
            // the outer side of each manifold edge.
            this.AddQuadLoop(pePV1NewPPETemp2.PolyLoop);

            if (pePV1NewPPETemp2.IsManifold() == true)
            {
                this.AddTopEdge(pePV1NewPPETemp2.Radial, false);
            }

            if (pePV2NewPPETemp1.IsManifold() == true)
            {
                this.AddTopEdge(pePV2NewPPETemp1.Radial, false);
            }

            if (pePV1NewPPETemp1.IsManifold() == true)
            {
                this.AddTopEdge(pePV1NewPPETemp1.Radial, false);
            }


            return Core.IwStatus.Success;


        }

        private bool IsQuadFace(Polygon.IwPolyFace pf)
        {
            // While quadAgeMap has entries, membership alone decides and the edge count is
            // ignored; a 4-edge face missing from a non-empty map returns false. With an empty or
            // null map, exactly four edges counts.
            if(quadAgeMap != null && quadAgeMap.Count > 0)
            {
                if (quadAgeMap.ContainsKey(pf))
                {
                    return true;
                }
                return false;
            }
            if (pf.GetNumberOfPolyEdges() == 4)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// removes the last node of the previous row ... and if necessary the pave node array
        /// </summary>
        /// <param name="pRow"></param>
        /// <param name="array"></param>
        /// <param name="removeRow"></param>
        private void RemoveLastPreviousRowNode(IwPavingRow pRow, Core.IwTArray<IwPavingNode> array, out bool removeRow)
        {
            // An empty previous row is left alone with removeRow false. A row that is its own
            // previous row also drops the array's last entry.
            removeRow = false;
            if (pRow.PreviousRow.Size == 0)
            {
                return;
            }
            pRow.PreviousRow.RemoveLast();
            if (pRow == pRow.PreviousRow)
            {
                array.RemoveLast();
            }
            if (pRow.PreviousRow.Size == 0)
            {
                // A previous row emptied by the removal is unlinked by joining pRow to the row
                // before it, and removeRow stays false. Otherwise removeRow is set true.
                pRow.PreviousRow.PreviousRow.NextRow = pRow;
                pRow.PreviousRow = pRow.PreviousRow.PreviousRow;
                return;
            }
            removeRow = true;
            return;
        }

        private void CopyVertexAge(Polygon.IwPolyVertex startVertex, Polygon.IwPolyVertex testVertex)
        {
            // testVertex takes startVertex's age through MyExtensionsQuadTess.
            MyExtensionsQuadTess.SetAge(testVertex, MyExtensionsQuadTess.GetAge(startVertex));
        }
    }
}
