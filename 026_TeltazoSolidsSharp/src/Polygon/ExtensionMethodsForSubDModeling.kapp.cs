/*
 * Builds the local cubic spline data around one polygon edge and inserts a knot into it.
 * GetControlPolygonFromEdge walks the edge's loop with GetValence4EdgeLoop, which crosses a vertex
 * only when IsValence4Vertex accepts it or when it follows a boundary. It then fills four control
 * points (previous, start, end, next), using pending vertex moves through PointAfterMove, and five
 * knot spans, handling boundary, valence-3 and crease ends. Those arrays have the shape
 * ComputeNURBKnotInsertion takes, and it turns them into a new knot and three new middle points.
 * The caller allocates all arrays: four points, five spans and three results.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    public static partial class ExtensionMethodsForSubDModeling
    {
        // Note: using Lane-Risenfeld insertion perspective there are 6 knots (U0, U1, U2, U3, U4, U5)
        // two are thrown away and a new one is inserted.
        // The knots and points to interpolate are passed in as a parameter (arrays will all be size 4)
        public static void ComputeNURBKnotInsertion(double normalizedKnotParameter, double[] fiveKnotSpans, IwVector3d[] fourPoints,
                                                    IwVector3d[] threeNewMiddlePoints, ref double newKnot)
        {
            // The knots are running sums of the spans, starting at 0. For example, spans 1,1,1,1,1
            // give knots 0,1,2,3,4,5, and spans 0,0,1,1,1 give 0,0,0,1,2,3.
            double[] knotValues = new double[6];
            knotValues[0] = 0.0;
            knotValues[1] = fiveKnotSpans[0];
            knotValues[2] = knotValues[1] + fiveKnotSpans[1];
            knotValues[3] = knotValues[2] + fiveKnotSpans[2];
            knotValues[4] = knotValues[3] + fiveKnotSpans[3];
            knotValues[5] = knotValues[4] + fiveKnotSpans[4];

            // new knot param
            //
            // U2 |-----|-----|-----|
            //    |  p  |
            newKnot = knotValues[2] + normalizedKnotParameter * (knotValues[3] - knotValues[2]);

            //
            //       |     \     |     \	
            //    U0 |  U1 |  U2 |  U3 | U4
            //    p1  	p2    p3    p4
            for (int i = 0; i < 3; i++)
            {
                // Each denominator U(i+3)-U(i) is the sum of spans i to i+2, so it always includes
                // span 2. GetControlPolygonFromEdge never zeroes span 2, so for its output every
                // denominator is at least 1. Example: knots 0..5 with parameter 0.5 give newKnot
                // 2.5, and newU is then 2.5/3, 1.5/3 and 0.5/3 for i = 0, 1, 2.
                double newU = (newKnot - knotValues[i]) / (knotValues[i + 3] - knotValues[i]);
                // newU weights point i+1 against point i. With newU 0.5 the result is the midpoint
                // of the two points.
                threeNewMiddlePoints[i] = newU * fourPoints[i + 1] + (1.0 - newU) * fourPoints[i];
            }
        }

        /// <summary>
        /// Succeeds only when startAndEndAreGoodValence comes back true. After any early return,
        /// the arrays may be only partly set. newEdgeToSplit is set only where a boundary end finds
        /// three or more loop edges on the other side.
        /// </summary>
        public static void GetControlPolygonFromEdge(IwPolyEdge edge, Dictionary<IwPolyVertex, IwVector3d> vertexMovements,
                                                        IwVector3d[] fourPoints, double[] fiveknotSpans,
                                                        ref bool startAndEndAreGoodValence, ref IwPolyEdge newEdgeToSplit)
        {
            // The outputs are reset first, so every early return reports failure.
            newEdgeToSplit = null;
            startAndEndAreGoodValence = false;

            // The inner two points are the edge's ends after their pending moves.
            fourPoints[1] = PointAfterMove(edge.StartVertex, vertexMovements);
            fourPoints[2] = PointAfterMove(edge.EndVertex, vertexMovements);

            // These defaults stay when no rule below replaces them. For example, a start vertex
            // that is neither on a loop nor of valence 3 leaves point 0 at the origin and span 0
            // at 1.
            fourPoints[0] = fourPoints[3] = new IwVector3d(0.0, 0.0, 0.0);
            fiveknotSpans[0] = fiveknotSpans[1] = fiveknotSpans[2] = fiveknotSpans[3] = fiveknotSpans[4] = 1.0;

            double angle = 0.0;
            IwTArray<IwPolyEdge> edgesBeforeStartEdge = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgesAfterStartEdge = new IwTArray<IwPolyEdge>();

            // At most two loop edges are gathered on each side. ignoreClosedLoop lets a short
            // closed loop fill both sides.
            GetValence4EdgeLoop(edge.PolyBrep, edge, edgesBeforeStartEdge, edgesAfterStartEdge, 2, 2, true);
            // With fewer than two loop neighbours in total, there is too little of the loop to
            // use, and the method fails.
            if ((edgesBeforeStartEdge.Size + edgesAfterStartEdge.Size) < 2)
            {
                return;
            }

            // set start conditions
            if (edgesBeforeStartEdge.Size == 0)
            {
                // At a boundary start, the points shift one slot toward the start and the first
                // two spans become 0. This collapses the start onto the moved start point.
                if (edge.StartVertex.IsLaminaVertex())
                {
                    fourPoints[0] = fourPoints[1];
                    fourPoints[1] = fourPoints[2];
                    fiveknotSpans[0] = fiveknotSpans[1] = 0.0;
                    if (edgesAfterStartEdge.Size >= 3)
                    {
                        newEdgeToSplit = edgesAfterStartEdge[0];
                        fourPoints[2] = PointAfterMove(edgesAfterStartEdge[0].EndVertex, vertexMovements);
                        fourPoints[3] = PointAfterMove(edgesAfterStartEdge[1].EndVertex, vertexMovements);
                        startAndEndAreGoodValence = true;
                        return;
                    }
                }

                // This reuses the empty before-list as a buffer. From here on,
                // edgesBeforeStartEdge holds the start vertex's edges rather than loop edges, and
                // the boundary-end branch below reads that list.
                IwTArray<IwPolyEdge> existingEdgesAtVertex = edgesBeforeStartEdge;
                edge.StartVertex.GetStartingPolyEdges(existingEdgesAtVertex);
                // we are a valence 3 starting vertex
                if (existingEdgesAtVertex.Size == 3)
                {
                    int creaseOpposites = 0;
                    IwPolyEdge creaseOpposite = null;
                    IwVector3d valence3ExtraPointToEvalulate = new IwVector3d(0.0, 0.0, 0.0);
                    foreach(IwPolyEdge e in existingEdgesAtVertex)
                    {
                        if (e != edge)
                        {
                            IwVector3d newEndPt = PointAfterMove(e.EndVertex, vertexMovements);
                            IwVector3d newStartPt = PointAfterMove(edge.StartVertex, vertexMovements);
                            // This sums the vectors from the moved start to the moved far ends of
                            // the two other edges.
                            valence3ExtraPointToEvalulate += newEndPt - newStartPt;
                            if (e.IsSubDCrease(out angle))
                            {
                                creaseOpposites++;
                                creaseOpposite = e;
                            }
                        }
                    }

                    if (creaseOpposites > 0)
                    {
                        if (creaseOpposites == 1 && edge.IsSubDCrease(out angle))
                        {
                            // Exactly one crease among the other edges, on a crease edge,
                            // continues the crease: point 0 becomes that edge's far end.
                            fourPoints[0] = PointAfterMove(creaseOpposite.EndVertex, vertexMovements);
                        }
                        else
                        {
                            // Any other mix of creases at a valence-3 start makes the method fail.
                            return;
                        }
                    }
                    else
                    {
                        // With no creases, point 0 is the start plus the summed vectors. Edges
                        // from the origin to (1,0,0) and (0,1,0) give (1,1,0).
                        fourPoints[0] = fourPoints[1] + valence3ExtraPointToEvalulate;
                    }
                }
            }
            else
            {
                // A regular loop neighbour supplies point 0 directly, and span 0 becomes 0.
                fourPoints[0] = edgesBeforeStartEdge[0].StartPoint;
                fiveknotSpans[0] = 0.0;
            }

            // set end conditions
            if (edgesAfterStartEdge.Size == 0)
            {
                if (edge.EndVertex.IsLaminaVertex())
                {
                    // Mirrors the start case. The end collapses onto the moved end point and the
                    // last two spans become zero.
                    // fourPoints[3] takes the moved end point before fourPoints[2] takes the
                    // moved start point.
                    fourPoints[3] = fourPoints[2];
                    fourPoints[2] = fourPoints[1];
                    fiveknotSpans[3] = fiveknotSpans[4] = 0.0;
                    if (edgesBeforeStartEdge.Size >= 3)
                    {
                        newEdgeToSplit = edgesBeforeStartEdge[0];
                        fourPoints[1] = PointAfterMove(edgesBeforeStartEdge[0].StartVertex, vertexMovements);
                        fourPoints[0] = PointAfterMove(edgesBeforeStartEdge[1].StartVertex, vertexMovements);
                        startAndEndAreGoodValence = true;
                        return;
                    }
                }
                // The valence-3 rule at the end needs a manifold edge. edge.Radial is the edge
                // left out of the sum, in the role edge itself plays at the start side.
                if (edge.IsManifold())
                {
                    IwPolyEdge valence3Ref = edge.Radial;
                    // This reuses the empty after-list as a buffer. Nothing after this reads it as
                    // loop edges.
                    IwTArray<IwPolyEdge> existingEdgesAtVertex = edgesAfterStartEdge;
                    edge.EndVertex.GetStartingPolyEdges(existingEdgesAtVertex);
                    if (existingEdgesAtVertex.Size == 3)
                    {
                        int creaseOpposites = 0;
                        IwPolyEdge creaseOpposite = null;
                        IwVector3d valence3ExtraPointToEvalulate = new IwVector3d(0.0, 0.0, 0.0);
                        foreach (IwPolyEdge e in existingEdgesAtVertex)
                        {
                            if (e != valence3Ref)
                            {
                                IwVector3d newEndPt = PointAfterMove(e.EndVertex, vertexMovements);
                                IwVector3d newStartPt = PointAfterMove(edge.EndVertex, vertexMovements);
                                valence3ExtraPointToEvalulate += newEndPt - newStartPt;
                                if (e.IsSubDCrease(out angle))
                                {
                                    creaseOpposites++;
                                    creaseOpposite = e;
                                }
                            }
                        }

                        if (creaseOpposites > 0)
                        {
                            if (creaseOpposites == 1 && edge.IsSubDCrease(out angle))
                            {
                                // As at the start, a single crease continuing this crease edge
                                // sets point 3 to that edge's far end.
                                fourPoints[3] = creaseOpposite.EndPoint;
                            }
                            else
                            {
                                return;
                            }
                        }
                        else
                        {
                            // With no creases, point 3 is the end plus the summed vectors of the
                            // two other edges.
                            fourPoints[3] = edge.EndPoint + valence3ExtraPointToEvalulate;
                        }
                    }
                }
            }
            else
            {
                // A regular loop neighbour past the end supplies point 3, and span 4 becomes 0.
                fourPoints[3] = PointAfterMove(edgesAfterStartEdge[0].EndVertex, vertexMovements);
                fiveknotSpans[4] = 0.0;
            }

            // if the edge is not a crease but one of its neighbors is, bail out at this point
            if (!edge.IsSubDCrease(out angle))
            {
                // A non-crease edge next to a crease fails, even though all points are set.
                if (edge.CCWPolyEdge.IsSubDCrease(out angle))
                {
                    return;
                }

                if (edge.CWPolyEdge.IsSubDCrease(out angle))
                {
                    return;
                }
            }

            startAndEndAreGoodValence = true;
        }

        /// <summary>
        /// Determine if a vertex is of valence 4.
        /// </summary>
        public static bool IsValence4Vertex(IwPolyVertex vertex)
        {
            // The vertex must have exactly four starting edges, all of them manifold. A vertex
            // with any boundary edge is therefore never valence 4.
            IwTArray<IwPolyEdge> existingEdgesAtVertex = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(existingEdgesAtVertex);
            if (existingEdgesAtVertex.Size != 4)
            {
                return false;
            }

            foreach (IwPolyEdge e in existingEdgesAtVertex)
            {
                if (!e.IsManifold())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// This walks the loop backward from the start vertex and forward from the end vertex. It
        /// follows boundary edges along the boundary and crosses valence-4 vertices to the opposite
        /// edge. Each list is capped by its max and ordered nearest first.
        /// </summary>
        public static void GetValence4EdgeLoop(IwPolyBrep polyBrep, IwPolyEdge startingEdge, IwTArray<IwPolyEdge> edgesBeforeStartEdge,
                                                            IwTArray<IwPolyEdge> edgesAfterStartEdge, int maxBeforeEdges = 1000000,
                                                            int maxAfterEdges = 1000000, bool ignoreClosedLoop = false)
        {
            // This is used as a visited set. Add would throw on a duplicate key, so every Add is
            // preceded by a ContainsKey check.
            Dictionary<IwPolyEdge, IwPolyEdge> previousEdges = new Dictionary<IwPolyEdge, IwPolyEdge>();

            // Initial vars
            edgesBeforeStartEdge.ReSet();
            edgesAfterStartEdge.ReSet();
            // The start edge is seeded, so a loop that comes back to it stops the walk.
            previousEdges.Add(startingEdge, startingEdge);

            IwPolyEdge currentEdgeBefore = startingEdge;
            bool hitEndBef = false;
            while (!hitEndBef)
            {
                if (edgesBeforeStartEdge.Size >= maxBeforeEdges)
                {
                    break;
                }

                if (currentEdgeBefore.IsLamina())	// we choose the CWPolyEdge so we are NEVER on a lamina edge
                {
                    // On a boundary, the walk steps around the adjacent face to the next edge on
                    // the same boundary.
                    IwPolyEdge radialEdge = currentEdgeBefore.CWPolyEdge.Radial;
                    if (radialEdge == null)
                    {
                        break;
                    }

                    IwPolyEdge newCurrentEdgeBef = radialEdge.CWPolyEdge;
                    // The walk stops when that step leaves the boundary or reaches an edge already
                    // taken.
                    if (!newCurrentEdgeBef.IsLamina() || previousEdges.ContainsKey(newCurrentEdgeBef))
                    {
                        break;
                    }

                    edgesBeforeStartEdge.Add(newCurrentEdgeBef);
                    previousEdges.Add(newCurrentEdgeBef, newCurrentEdgeBef);
                    currentEdgeBefore = newCurrentEdgeBef;
                }
                else if (IsValence4Vertex(currentEdgeBefore.StartVertex))
                {
                    // At a valence-4 vertex, this gives the edge across the vertex from the
                    // current one.
                    IwPolyEdge newCurrentEdgeBef = currentEdgeBefore.CWPolyEdge.Radial.CWPolyEdge;
                    if (previousEdges.ContainsKey(newCurrentEdgeBef))
                    {
                        break;
                    }
                    edgesBeforeStartEdge.Add(newCurrentEdgeBef);
                    previousEdges.Add(newCurrentEdgeBef, newCurrentEdgeBef);
                    currentEdgeBefore = newCurrentEdgeBef;
                }
                else
                {
                    // Any other vertex, such as valence 3 or 5, ends the walk on this side.
                    hitEndBef = true;
                }
            }

            if (ignoreClosedLoop)
            {
                // The forward walk then starts with an empty set. On a closed loop, it can take
                // edges already in the backward list, including the start edge, up to
                // maxAfterEdges.
                previousEdges.Clear();
            }

            IwPolyEdge currentEdgeAfter = startingEdge;
            bool hitEndAft = false;
            while (!hitEndAft)
            {
                if (edgesAfterStartEdge.Size >= maxAfterEdges)
                {
                    break;
                }

                if (currentEdgeAfter.IsLamina())		// we choose the CCWPolyEdge so we are NEVER on a lamina edge.
                {
                    IwPolyEdge radialEdge = currentEdgeAfter.CCWPolyEdge.Radial;
                    if (radialEdge == null)
                    {
                        break;
                    }

                    IwPolyEdge newCurrentEdgeAft = radialEdge.CCWPolyEdge;
                    if (!newCurrentEdgeAft.IsLamina() || previousEdges.ContainsKey(newCurrentEdgeAft))
                    {
                        break;
                    }
                    edgesAfterStartEdge.Add(newCurrentEdgeAft);
                    previousEdges.Add(newCurrentEdgeAft, newCurrentEdgeAft);
                    currentEdgeAfter = newCurrentEdgeAft;
                }
                else if (IsValence4Vertex(currentEdgeAfter.EndVertex))
                {
                    // This mirrors the backward step across the valence-4 end vertex.
                    IwPolyEdge newCurrentEdgeAft = currentEdgeAfter.CCWPolyEdge.Radial.CCWPolyEdge;
                    if (previousEdges.ContainsKey(newCurrentEdgeAft))
                    {
                        break;
                    }
                    edgesAfterStartEdge.Add(newCurrentEdgeAft);
                    previousEdges.Add(newCurrentEdgeAft, newCurrentEdgeAft);
                    currentEdgeAfter = newCurrentEdgeAft;
                }
                else
                {
                    hitEndAft = true;
                }
            }
        }

        /// <summary>
        /// The vertex point plus its pending move, if any.
        /// </summary>
        private static IwVector3d PointAfterMove(IwPolyVertex vertex, Dictionary<IwPolyVertex, IwVector3d> vertexMovements)
        {
            // A vertex with no entry in vertexMovements keeps its stored point.
            IwVector3d point = vertex.Point;
            if (vertexMovements.TryGetValue(vertex, out IwVector3d move))
            {
                point += move;
            }
            return point;
        }

    }
}
