/*
 * Adds soft-selection, tolerance and sewing operations to IwPolyBrep. Soft selection spreads moves
 * outward from seed vertices, one front of rings at a time, and scales each move by a linear
 * falloff over a maximum distance. SetTolerance pushes a body tolerance down to every face, edge
 * and vertex. Sew2D closes lamina gaps in stages: it uses a 2D grid to glue nearby vertices,
 * splits lamina edges at vertices lying on them, collapses edges shorter than the tolerance,
 * deletes faces left with too few edges, and then glues opposite lamina edge pairs. Faces created
 * by gluing are reported back through rpNewFaces. SewWithTopologyOnlyParallel pairs lamina edges
 * by shared vertices alone.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using System.Runtime.Serialization;


namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyBrep : IwListOwner, ISerializable
    {
        /// <summary>
        /// Returns a distance for every vertex reached within maximumDistance of any seed vertex.
        /// When rings from several seeds overlap, the smallest distance is kept. Seeds are stored
        /// first at 0, and each seed's rings are then requested starting from distance 0.
        /// Dictionary.Add throws if originalVertices holds the same vertex twice.
        /// </summary>
        public Dictionary<IwPolyVertex, double> SoftSelectionFindAdjacentVertexDistances(IwTArray<IwPolyVertex> originalVertices, double maximumDistance)
        {
            var vertToDistance = new Dictionary<IwPolyVertex, double>();
            foreach (var vert in originalVertices)
                vertToDistance.Add(vert, 0);

            //adjacent ring gets set to the lesser distance
            foreach (var originalVertex in originalVertices)
            foreach (var rad in this.GetRingsAroundVertexWithDistance(originalVertex, 0, maximumDistance))
            {
                var adj = rad.Key;
                var adjDist = rad.Value;

                if (!vertToDistance.ContainsKey(adj))
                    vertToDistance.Add(adj, adjDist);
                else
                {
                    // Only a strictly smaller distance replaces the stored one, so a seed keeps 0
                    // unless a ring reports a negative distance. Example: seed A's rings report v
                    // at 3.0 and seed B's report it at 1.5. v ends at 1.5 whichever seed is
                    // processed first.
                    var original = vertToDistance[adj];
                    if (adjDist < original)
                        vertToDistance[adj] = adjDist;
                }
            }


            return vertToDistance;
        }

        /// <summary>
        /// Brute force
        /// </summary>
        public void SoftSelectionMoveVertices(Dictionary<IwPolyVertex, IwVector3d> vertexMoves,
            double maxDistance, HashSet<IwPolyVertex> ignoreVertices = null)
        {
            var originalVertices = new IwTArray<IwPolyVertex>();

            // vertexMoves is both input and output. It starts with the seed moves, and on return
            // it also holds a scaled move for every reached vertex that is not ignored.
            // vertToDistance records the distance at which each vertex received its move, with 0
            // for seeds. That value is passed back as the starting distance when the vertex's own
            // rings are searched in later rounds.
            var vertToDistance = new Dictionary<IwPolyVertex, double>();
            foreach (var vertMove in vertexMoves)
                vertToDistance.Add(vertMove.Key, 0);

            // Each round expands one front. Every vertex already moved searches its rings, unmoved
            // vertices collect candidate moves, and the round's results are added to vertexMoves.
            // The loop ends only when a round finds no unmoved, non-ignored vertex.
            while (true) {
                bool anythingToMove = false;
                // Within a round a candidate may be reached from several moved vertices. These two
                // maps hold, index for index, each offered move and the distance it was offered
                // at.
                var vertMovesMany = new Dictionary<IwPolyVertex, IwTArray<IwVector3d>>();
                var vertDistances = new Dictionary<IwPolyVertex, IwTArray<double>>();

                //find the lesser operation for each vertex
                foreach (var vertMove in vertexMoves)
                {
                    var vert = vertMove.Key;
                    var move = vertMove.Value;
                    var lastDist = vertToDistance[vert];

                    foreach (var rad in this.GetRingsAroundVertexWithDistance(vert, lastDist, maxDistance))
                    {
                        var adj = rad.Key;
                        // Vertices that already have a move, including those added in earlier
                        // rounds, are never revised. Because each round adds only new vertices,
                        // the set of candidates shrinks toward empty.
                        if (vertexMoves.ContainsKey(adj))
                            continue;

                        // ignoreVertices is optional, and null excludes nothing. An ignored vertex
                        // never gets a move, so moves never spread onward through it either.
                        if (ignoreVertices != null)
                            if (ignoreVertices.Contains(adj))
                                continue;

                        //it passed all tests
                        anythingToMove = true;

                        var adjDist = rad.Value;

                        if (!vertMovesMany.ContainsKey(adj))
                            vertMovesMany.Add(adj, new IwTArray<IwVector3d>());
                        if (!vertDistances.ContainsKey(adj))
                            vertDistances.Add(adj, new IwTArray<double>());

                        // Appended together so that moves[i] and distances[i] always describe the
                        // same offer.
                        vertMovesMany[adj].Add(move);
                        vertDistances[adj].Add(adjDist);
                    }
                }

                if (!anythingToMove)
                    break;

                //take the two best operations found and move the rings
                foreach (var vertToMoveInfo in vertMovesMany)
                {
                    // l1 tracks the nearest offer and l2 the runner-up. The large sentinel
                    // distance means no offer has been seen yet.
                    IwVector3d l1Move =  IwVector3d.Zero;
                    IwVector3d l2Move = IwVector3d.Zero;

                    double l1Dist = 1.7976931348623158e+307;
                    double l2Dist = 1.7976931348623158e+307;

                    var moves = vertToMoveInfo.Value;
                    var distances = vertDistances[vertToMoveInfo.Key];

                    for (int i = 0; i < distances.Size; i++)
                    {
                        var dist = distances[i];
                        // When a new nearest offer appears, the previous nearest drops to second
                        // place. Example with distances 5, 2, 3: after 5, l1=5; after 2, l1=2 and
                        // l2=5; after 3, l2=3.
                        if (dist < l1Dist)
                        {
                            l2Dist = l1Dist;
                            l2Move = l1Move;

                            l1Dist = dist;
                            l1Move = moves[i];
                        }
                        else if (dist < l2Dist)
                        {
                            l2Dist = dist;
                            l2Move = moves[i];
                        }
                    }

                    // Every list in vertMovesMany holds at least one offer, so this test fails
                    // only if the offered distances reach the sentinel.
                    if (l1Dist < 1.7976931348623158e+307)
                    {
                        // With two offers, each move is scaled by (maxDistance - d) / maxDistance,
                        // which is 1 at distance 0 and 0 at maxDistance, and the two are averaged.
                        // Example: maxDistance 10, l1 at 2 with move (1,0,0), l2 at 4 with move
                        // (0,1,0). The weights are 0.8 and 0.6, giving (0.4, 0.3, 0). The nearer
                        // distance is recorded. Neither Add can collide, because candidates were
                        // filtered against vertexMoves.
                        if (l2Dist < 1.7976931348623158e+307)
                        {
                            // avg moves;
                            var mv = ((maxDistance - l1Dist) / maxDistance * l1Move
                                   + (maxDistance - l2Dist) / maxDistance * l2Move) / 2;
                            vertToDistance.Add(vertToMoveInfo.Key, l1Dist);
                            vertexMoves.Add(vertToMoveInfo.Key, mv);
                        }
                        else
                        {
                            // With a single offer only the falloff applies. An offer at distance 2
                            // with maxDistance 10 yields 0.8 times its move.
                            vertToDistance.Add(vertToMoveInfo.Key, l1Dist);
                            var mv = (maxDistance - l1Dist) / maxDistance * l1Move;
                            vertexMoves.Add(vertToMoveInfo.Key, mv);
                        }
                    }

                }
            }
            
        }

        public void SetDeletedFaces(IwTArray<IwPolyFace> pDeletedFaces)
        {
            m_pDeletedFaces = pDeletedFaces;
        }

        /// <summary>
        /// Sets the body tolerance, then walks faces, edges and vertices in that order. Without
        /// forceLower an entity is only raised: with dTolerance 0.01, one at 0.001 becomes 0.01 and
        /// one at 0.05 is left as is. With forceLower every entity is set to dTolerance, which can
        /// lower it.
        /// </summary>
        public void SetTolerance(double dTolerance, bool forceLower = false)
        {
            m_dTolerance = dTolerance;

            var faces = new IwTArray<IwPolyFace> ();
            GetPolyFaces(faces);
            for (var ii = 0; ii < faces.Size; ii++)
            {
                var pFace = faces[ii];
                // The non-short-circuit | evaluates both sides and gives the same result as ||. It
                // is true when the entity is below dTolerance or when forceLower is set.
                if (pFace.Tolerance < dTolerance | forceLower)
                {
                    pFace.SetTolerance(dTolerance, false);
                }
            }

            var edges = new IwTArray<IwPolyEdge> ();
            GetPolyEdges(edges);
            for (var ii = 0; ii < edges.Size; ii++)
            {
                var pEdge = edges[ii];
                if (pEdge.Tolerance < dTolerance | forceLower)
                {
                    // Edges pass forceLower through as the second SetTolerance argument, while
                    // faces and vertices always pass false.
                    if (forceLower)
                        pEdge.SetTolerance(dTolerance, true);
                    else
                        pEdge.SetTolerance(dTolerance, false);
                }
            }

            var vertices = new IwTArray<IwPolyVertex> ();
            GetPolyVertices(vertices);
            for (var ii = 0; ii < vertices.Size; ii++)
            {
                var pVertex = vertices[ii];
                if (pVertex.Tolerance < dTolerance | forceLower)
                {
                    pVertex.SetTolerance(dTolerance, false);
                }
            }
        }

        /// <summary>
        /// Forwards to the longer Sew overload with false inserted as its fifth argument, ahead of
        /// the out parameters. All other arguments pass through unchanged.
        /// </summary>
        public void Sew(double dTolerance, bool bManifoldSewing, bool bEnableEdgeSplitting, bool bTryTopologySewingFirst, out int rlNumberEdgesSewn, out int rlNumberLaminaRemaining, bool bOptKeepTriangles, bool bOptCheckFaceDegeneracy, double? pdOptMinSewAngle = null, bool bOptOptimizeGeometry = true)
        {
            Sew(dTolerance, bManifoldSewing, bEnableEdgeSplitting, bTryTopologySewingFirst, false, out rlNumberEdgesSewn, out rlNumberLaminaRemaining, bOptKeepTriangles, bOptCheckFaceDegeneracy, pdOptMinSewAngle, bOptOptimizeGeometry );
        }

        /// <summary>
        /// Each pass re-collects edges, because the previous pass changed the topology. Edges whose
        /// face is in facesToIgnore are left out of every pass. rlNumberEdgesSewn counts only the
        /// pairs glued in the final opposite-edge pass. rpNewFaces is cleared at the start and then
        /// receives the faces produced by gluing, in creation order.
        /// </summary>
        public void Sew2D(double dTolerance, IwTArray<IwPolyFace> facesToIgnore, out int rlNumberEdgesSewn, out int rlNumberLaminaRemaining, IwTArray<IwPolyFace> rpNewFaces)
        {
            // The matching PostEditNotification is sent at the end of the try block. If an
            // exception is thrown, the pre-edit notification stays unpaired, while the scratch
            // arrays are still returned.
            Notify(IwNotifyOperation.PreEditNotification);

            rlNumberEdgesSewn = 0;
            rlNumberLaminaRemaining = 0;

            var extent3d = new IwExtent3d();
            // The body's bounding box determines the area covered by the 2D grid used for the
            // spatial queries below.
            CalculateBoundingBox(ref extent3d);

            // we add new faces at the end
            rpNewFaces.ReSet();

            // These scratch arrays are taken from the Bin pools, and every one is handed back in
            // the finally block, whether or not sewing succeeds. allLamina is reused as a buffer
            // by several later passes.
            var allLamina = IwPolyEdge.Bin.RecycleArray();
            var splitSimilarPolyEdge = IwPolyEdge.Bin.RecycleArray();
            var pNewVertices = IwPolyVertex.Bin.RecycleArray();
            var pSim2dListColleciton = new IwTArray<IwSimple2DLineOrPoint>();

            var similarPolyEdge = IwPolyEdge.Bin.RecycleArray();
            var gluedPolyEdges = IwPolyEdge.Bin.RecycleArray();
            var postInsertedFaces = IwPolyFace.Bin.RecycleArray();
            var tempDeletedFaces = IwPolyFace.Bin.RecycleArray();
            var allRadials = IwPolyEdge.Bin.RecycleArray();
            var allPolyLoopPolyEdges = IwPolyEdge.Bin.RecycleArray();
            var tempModifiedFaces = IwPolyFace.Bin.RecycleArray();
            var connectedPolyLoop = IwPolyEdge.Bin.RecycleArray();
            var preReversePolyEdgesStorage = IwPolyEdge.Bin.RecycleArray();
            var otherPolyEdges = IwPolyEdge.Bin.RecycleArray();
            var pLaminaEdgesAll = IwPolyEdge.Bin.RecycleArray();

            try {
                // Collect lamina edges
                GetLaminaEdges(pLaminaEdgesAll);
                var iTotalNumLaminaEdges = pLaminaEdgesAll.Size;
                var pLaminaEdgesAllArray = pLaminaEdgesAll.DataArray;
                for (var iEdgeNum = 0; iEdgeNum < iTotalNumLaminaEdges; iEdgeNum++)
                {
                    var pLaminaEdge = pLaminaEdgesAllArray[iEdgeNum];
                    var pEdgePolyFace = pLaminaEdge.PolyFace;
                    if (pEdgePolyFace == null)
                        continue;

                    if (facesToIgnore.DoesContainElement(pEdgePolyFace))
                        continue;

                    // allLamina keeps only the lamina edges that have a face and whose face is not
                    // in facesToIgnore.
                    allLamina.Add(pLaminaEdge);
                }

                var imaxLaminaEdges = allLamina.Size;
                var pLaminaEdgesArray = allLamina.DataArray;

                HashSet<IwListNode> visitedVertices = new HashSet<IwListNode>();

                //30x30 in a hard coded number of grid cells inserted into the lamina edge extents
                int iXDivisions = 30;
                int iYDivisions = 30;
                // Below 100 lamina edges, a coarser 10 by 10 grid replaces the 30 by 30 one.
                if (allLamina.Size < 100)
                {
                    iXDivisions = 10;
                    iYDivisions = 10;
                }

                // build the lamina 2d visibility map
                IwExtent2d polyEdgeExtents = new IwExtent2d(new IwVector2d(extent3d.Min), new IwVector2d(extent3d.Max));
                IwPolygonGrid2D gridMap = new IwPolygonGrid2D(polyEdgeExtents, iXDivisions, iYDivisions);


                IwExtent2d polyEdgeExtents2d = new IwExtent2d();
                IwVector2d point = new IwVector2d();

                for (var jj = 0; jj < imaxLaminaEdges; jj++)
                {
                    var pEdge = pLaminaEdgesArray[jj];
                    var pVertex = pEdge.StartVertex;
                    var pPoint = pVertex.Point;

                    // Each edge is registered under its start vertex as a zero-size box at that
                    // point. visitedVertices ensures a vertex shared by several lamina edges
                    // enters the grid only once.
                    if (!visitedVertices.Contains(pVertex))
                    {
                        bool unused = visitedVertices.Add(pVertex);
                        polyEdgeExtents2d.Init();
                        point.Set(pPoint);
                        polyEdgeExtents2d.AddPoint2d(point);
                        gridMap.AddEdgeAsStartVertex(pEdge, polyEdgeExtents2d);
                    }
                }

                //Check for glueingable lamina edges using the vertex as a reference
                //for approaching edges

                IwSimple2DLineOrPoint[] pSim2dListColleciton2 = null;

                // Vertex pass: around each lamina start vertex, a box widened by 100 times that
                // vertex's tolerance is queried as a coarse prefilter. The real acceptance test is
                // the sum of the two vertex tolerances. Example: with tolerances of 0.001 each,
                // the query spans ±0.1, but vertices are glued only when closer than 0.002.
                for (int ii = 0; ii < imaxLaminaEdges; ii++)
                {
                    var pVertex = pLaminaEdgesArray[ii].StartVertex;
                    var pVector = pVertex.Point;

                    polyEdgeExtents2d.Init();
                    point.Set(pVector);
                    polyEdgeExtents2d.AddPoint2d(point);
                    polyEdgeExtents2d.ExpandAbsolute(pVertex.Tolerance * 100, pVertex.Tolerance * 100);

                    gridMap.GetObjectsInBox(polyEdgeExtents2d, pSim2dListColleciton);
                    var iNumInBox = pSim2dListColleciton.Size;
                    pSim2dListColleciton2 = pSim2dListColleciton.DataArray;


                    for ( int jj = 0; jj < iNumInBox; ++jj )
                    {
                        var pLaminaEdge = pSim2dListColleciton2[jj].m_relatedObject as IwPolyEdge;

                        // Edges already collected in gluedPolyEdges by earlier GlueVertices calls
                        // are not considered again.
                        if (!gluedPolyEdges.FindElement(pLaminaEdge, out var foundAt))
                        {

                            var pLinkVertex = pLaminaEdge.StartVertex;
                            if (pLinkVertex != pVertex)
                            {
                                var pLinkPoint = pLinkVertex.Point;

                                var distBetweenPts = pVector.DistanceBetween(pLinkPoint);
                                if (distBetweenPts < pLinkVertex.Tolerance + pVertex.Tolerance)
                                {
                                    // GlueVertices fills similarPolyEdge and postInsertedFaces,
                                    // and both are read right after the call, before the next call
                                    // is made.
                                    GlueVertices(pVertex, pLinkVertex, similarPolyEdge, postInsertedFaces);
                                    if (similarPolyEdge.Size > 0)
                                    {
                                        int unused = gluedPolyEdges.Append(similarPolyEdge);
                                    }
                                    if (postInsertedFaces.Size > 0)
                                    {
                                        // The newest stuff should be at the end
                                        int unused = rpNewFaces.Append(postInsertedFaces);
                                    }
                                }
                            }
                        }
                    } // for (int jj = 0; jj < iNumInBox; ++jj )
                } // for ( int ii = 0; ii < imaxLaminaEdges; ii++ )


                // reset grid map;
                gridMap = new IwPolygonGrid2D(polyEdgeExtents, iXDivisions, iYDivisions);
                // Gluing changed which vertices the lamina edges start at, so the grid is rebuilt
                // from the same edge array. visitedVertices is cleared so that each current start
                // vertex is registered once.
                visitedVertices.Clear();
                for (var ii = 0; ii < imaxLaminaEdges; ii++)
                {
                    var pEdge = pLaminaEdgesArray[ii];
                    var pVertex = pEdge.StartVertex;

                    if (!visitedVertices.Contains(pVertex))
                    {
                        bool unused = visitedVertices.Add(pVertex);
                        polyEdgeExtents2d.Init();
                        point.Set(pVertex.Point);
                        polyEdgeExtents2d.AddPoint2d(point);
                        gridMap.AddEdgeAsStartVertex(pEdge, polyEdgeExtents2d);
                    }
                }

                // Parallel lists of the vertices found lying on the current lamina edge, kept
                // sorted by their ascending edge parameter dT.
                var start_point = new IwTArray<IwPolyVertex>(16);
                var start_parameter = new IwTArray<double>(16);


                for (int ii = 0; ii < imaxLaminaEdges; ii++)
                {
                    IwPolyEdge pThisLamina = pLaminaEdgesArray[ii];

                    var pStart = pThisLamina.StartVertex;
                    var pEnd = pThisLamina.EndVertex;

                    var pVertexStartPoint = pStart.Point;
                    var pVertexEndPoint = pEnd.Point;

                    start_point.ReSet();
                    start_parameter.ReSet();

                    polyEdgeExtents2d.Init();
                    point.Set(pVertexStartPoint);
                    polyEdgeExtents2d.AddPoint2d(point);
                    point.Set(pVertexEndPoint);
                    polyEdgeExtents2d.AddPoint2d(point);
                    // Splitting pass: the query box spans both endpoints of the edge and is
                    // widened by 100 times the edge tolerance.
                    polyEdgeExtents2d.ExpandAbsolute(pThisLamina.Tolerance * 100, pThisLamina.Tolerance * 100);

                    gridMap.GetObjectsInBox(polyEdgeExtents2d, pSim2dListColleciton);
                    var iNumInBox = pSim2dListColleciton.Size;
                    pSim2dListColleciton2 = pSim2dListColleciton.DataArray;
                    for ( int jj = 0; jj < iNumInBox; ++jj )
                    {
                        var pVertex = (pSim2dListColleciton2[jj].m_relatedObject as IwPolyEdge).StartVertex;

                        if (pVertex == pStart || pVertex == pEnd)
                        {
                            //It is OK for iwPolyEdges to share vertices, as that would mean they are manifold
                            continue;
                        }

                        double dT1, dT;
                        // IsPointOnSegment accepts a vertex within the summed tolerances of the
                        // segment and returns its parameter dT. EvaluatePoint then gives the point
                        // on the edge at that parameter.
                        if ( IwGeometryUtilities.IsPointOnSegment( pVertexStartPoint,
                                                                    pVertexEndPoint,
                                                                    pVertex.Point,
                                                                    pVertex.Tolerance + pThisLamina.Tolerance,
                                                                    out dT1,
                                                                    out dT)
                            )
                        {
                            IwVector3d pEdgePoint;
                            pThisLamina.EvaluatePoint(dT, out pEdgePoint);

                            var distBetweenPts = pEdgePoint.DistanceBetween(pVertexStartPoint);
                            var distBetweenPts2 = pEdgePoint.DistanceBetween(pVertexEndPoint);
                            // A point within the summed tolerance of either endpoint is not used
                            // for a split, and IwAssert.Fails marks the case.
                            if (distBetweenPts < pVertex.Tolerance + pStart.Tolerance)
                            {
                                IwAssert.Fails();
                                continue;
                            }
                            if (distBetweenPts2 < pVertex.Tolerance + pEnd.Tolerance)
                            {
                                IwAssert.Fails();
                                continue;
                            }

                            // The vertex is inserted before the first stored parameter larger than
                            // its own dT, or appended if none is larger. Example: dT 0.7 found
                            // first and 0.3 second gives [0.3, 0.7]. Equal parameters keep their
                            // arrival order.
                            int iInsert = -1;
                            for (int jjj = 0; jjj < start_parameter.Size; ++jjj)
                            {
                                if (dT < start_parameter[jjj])
                                {
                                    iInsert = jjj;
                                    break;
                                }
                            }
                            if ( iInsert == -1 )
                            {
                                start_point.Add(pVertex);
                                start_parameter.Add(dT);
                            }
                            else
                            {
                                start_point.InsertAt(iInsert, pVertex);
                                start_parameter.InsertAt(iInsert, dT);
                            }
                        }
                    } // for (int jj = 0; jj < iNumInBox; ++jj )
                    // Splits are applied in ascending dT order. After each split, the next split
                    // works on the pNewEdge returned by MakeVertexSplitPolyEdge rather than on the
                    // original lamina edge.
                    IwPolyEdge pMakeEdge = pThisLamina;
                    for ( int jj = 0; jj < start_point.Size; ++jj )
                    {
                        var pNonManifoldVertex = start_point[jj];
                        IwPolyFace pOwningPolyFace = pMakeEdge.PolyFace;
                        IwAssert.NotNull(pOwningPolyFace);

                        IwVector3d edgeStart = pMakeEdge.StartPoint;
                        IwVector3d edgeEnd = pMakeEdge.EndPoint;
                        IwVector3d posPoint = pNonManifoldVertex.Point;

                        var distBetweenPts = posPoint.DistanceBetween(edgeStart);
                        // A vertex within its own tolerance of either end of the current piece is
                        // skipped, so no split can create a near zero-length edge.
                        if (distBetweenPts <= pNonManifoldVertex.Tolerance)
                            continue;

                        posPoint = pNonManifoldVertex.Point;
                        distBetweenPts = posPoint.DistanceBetween(edgeEnd);
                        if (distBetweenPts <= pNonManifoldVertex.Tolerance)
                            continue;

                        IwPolyEdge pNewEdge = null;
                        IwPolyVertex pOutSharedEnd;
                        pOwningPolyFace.MakeVertexSplitPolyEdge(pMakeEdge, pNonManifoldVertex.Point, out pNewEdge, out pOutSharedEnd);
                        pMakeEdge = pNewEdge;
                        // The split vertex pOutSharedEnd is glued to the vertex that caused the
                        // split, joining the two sides topologically.
                        GlueVertices(pNonManifoldVertex, pOutSharedEnd, splitSimilarPolyEdge, postInsertedFaces);
                        if (splitSimilarPolyEdge.Size > 0)
                        {
                            int unused = gluedPolyEdges.Append(splitSimilarPolyEdge);
                        }
                        if (postInsertedFaces.Size > 0)
                        {
                            // The newest stuff should be at the end
                            int unused = rpNewFaces.Append(postInsertedFaces);
                        }
                    }
                } // for (int ii = 0; ii < imaxLaminaEdges; ii++)

                // join edges of the same orientation that have split on them
                GetPolyEdges(allLamina);
                // allLamina now holds every edge of the body, not only lamina ones. Removed edges
                // become null entries rather than being deleted, so indices stay valid up to
                // numPolyEdges and the null check below skips them.
                var numPolyEdges = allLamina.Size;
                var polyEdges = allLamina.DataArray;

                for ( int iNum = 0; iNum < numPolyEdges; ++iNum )
                {
                    var ThisPolyEdge = polyEdges[iNum];
                    if (ThisPolyEdge == null)
                        continue;

                    var pThisEdgePolyFace = ThisPolyEdge.PolyFace;
                    if (pThisEdgePolyFace != null)
                    {
                        if (facesToIgnore.DoesContainElement(pThisEdgePolyFace))
                            continue;
                    }

                    IwVector3d startPoint = ThisPolyEdge.StartPoint;
                    IwVector3d endPoint = ThisPolyEdge.EndPoint;

                    var distBetweenPts = startPoint.DistanceBetween(endPoint);
                    // Only edges shorter than dTolerance are collapsed. An edge that is the only
                    // edge in its loop is left alone.
                    if ( distBetweenPts >= dTolerance )
                        continue;

                    var polyEdgeList = ThisPolyEdge.PolyLoop;
                    polyEdgeList.GetPolyEdges(allPolyLoopPolyEdges);
                    var size = allPolyLoopPolyEdges.Size;
                    if (size == 1)
                        continue;

                    IwPolyFace pMergeRetainFace = ThisPolyEdge.PolyFace;
                    // The face is recorded so that, after all collapses, it can be checked for
                    // having fewer than three edges.
                    tempDeletedFaces.AddUnique(pMergeRetainFace);

                    // get radials
                    ThisPolyEdge.GetAllRadials(allRadials);

                    IwPolyVertex startVert = ThisPolyEdge.StartVertex;
                    IwPolyVertex endVert = ThisPolyEdge.EndVertex;

                    // Get all edges from one vertex to the next
                    startVert.FindPolyEdgesBetween(endVert, connectedPolyLoop);

                    // For a closed edge (start equals end), entries from connectedPolyLoop are
                    // unlinked and recycled, as many as there are radials.
                    if ( startVert == endVert )
                    {
                        var allRadialsSize = allRadials.Size;
                        for ( int iCounter = 0; iCounter < allRadialsSize; ++iCounter )
                        {
                            var pEdgeToRemove = connectedPolyLoop[iCounter];
                            startVert.RemovePolyEdge(pEdgeToRemove);
                            pEdgeToRemove.Unlink();
                            IwPolyEdge.Recycle (pEdgeToRemove);
                            REMOVE_ARRAY_ENTRY(allLamina, pEdgeToRemove);
                        }
                    }
                    else
                    {
                        for ( int iCounter = 0; iCounter < connectedPolyLoop.Size; ++iCounter )
                        {
                            var pEdgeToRemove = connectedPolyLoop[iCounter];
                            if ( !allRadials.FindElement(pEdgeToRemove, out var removedAt) )
                            {
                                var removedPolyFace = pEdgeToRemove.PolyFace;
                                bool unused = tempDeletedFaces.AddUnique(removedPolyFace);
                                // An edge that runs in the same direction as ThisPolyEdge first
                                // has its face reversed. This way GlueEdges with
                                // OppositeOrientation sees the two edges running against each
                                // other.
                                if ( pEdgeToRemove.StartVertex == startVert )
                                {
                                    removedPolyFace.ReverseOrientation();
                                }

                                GlueEdges(ThisPolyEdge, pEdgeToRemove, IwOrientationType.OppositeOrientation, preReversePolyEdgesStorage, pNewVertices);
                                // Adding the glued edge to allRadials stops it from being glued a
                                // second time and includes it in the removals below.
                                allRadials.Add(pEdgeToRemove);
                            }
                        }

                        allLamina[iNum] = null;// remove this edge too

                        for (var cnnectedPolyCounter = 0; cnnectedPolyCounter < allRadials.Size; cnnectedPolyCounter++)
                            REMOVE_ARRAY_ENTRY (allLamina, allRadials[cnnectedPolyCounter]);

                        SqueezeEdge(ThisPolyEdge, startVert, true, false);
                    }
                }

                // Any face touched by a collapse that is left with fewer than three edges can no
                // longer bound an area, so it is deleted. allLamina serves as the edge buffer
                // here.
                for (var iFace = 0; iFace < tempDeletedFaces.Size; ++iFace)
                {
                    var pFace = tempDeletedFaces[iFace];
                    pFace.GetPolyEdges(allLamina);
                    if ( allLamina.Size < 3 )
                    {
                        DeletePolyFace(pFace, false, true, true);
                    }
                }

                // Final pass: lamina edges are collected afresh. Each one looks for a lamina
                // partner that runs back from its end vertex to its start vertex.
                GetLaminaEdges(allLamina);
                iTotalNumLaminaEdges = allLamina.Size;
                var LaminaEdgeList = allLamina.DataArray;

                for (int iLamina = 0; iLamina < iTotalNumLaminaEdges; ++iLamina)
                {
                    IwPolyEdge ThisLaminaEdge = LaminaEdgeList[iLamina];
                    if (ThisLaminaEdge == null)
                        continue;
                    // Gluing earlier in this same loop can make a listed edge non-lamina, so its
                    // state is checked again here.
                    if ( ThisLaminaEdge.IsLamina() != true )
                    {
                        continue;
                    }
                    var pThisLaminaEdgePolyFace = ThisLaminaEdge.PolyFace;
                    if ( pThisLaminaEdgePolyFace != null )
                    {
                        if (facesToIgnore.DoesContainElement(pThisLaminaEdgePolyFace))
                            continue;
                    }


                    IwPolyVertex AlaminaEndVertex = ThisLaminaEdge.EndVertex;
                    IwPolyVertex AlaminaStartVertex = ThisLaminaEdge.StartVertex;

                    if ( AlaminaEndVertex == AlaminaStartVertex )
                        continue;
                    IwVector3d AlaminaStartPoint, AlaminaEndPoint, AlaminaDirection;
                    AlaminaStartPoint = AlaminaStartVertex.Point;
                    AlaminaEndPoint = AlaminaEndVertex.Point;

                    AlaminaDirection = AlaminaEndPoint - AlaminaStartPoint;
                    // Closed edges and edges with a squared length below 1e-24 (length below
                    // 1e-12) are skipped, since they give no usable direction.
                    if ( AlaminaDirection.LengthSquared() < 1e-24 )
                        continue;
                    else
                        AlaminaDirection.Unitize();
                    AlaminaEndVertex.GetStartingPolyEdges(otherPolyEdges);
                    var totalNumOtherEdges = otherPolyEdges.Size;
                    var otherPolyEdgesArray = otherPolyEdges.DataArray;
                    for ( int iOtherEdge = 0; iOtherEdge < totalNumOtherEdges; ++iOtherEdge )
                    {
                        var ThisOtherEdge = otherPolyEdgesArray[iOtherEdge];
                        if ( ThisOtherEdge.EndVertex != AlaminaStartVertex )
                            continue;
                        if ( ThisOtherEdge.IsLamina() != true )
                            continue;
                        IwVector3d eOtherStartPoint, eOtherEndPoint;
                        eOtherStartPoint = ThisOtherEdge.StartPoint;
                        eOtherEndPoint = ThisOtherEdge.EndPoint;

                        IwVector3d eOtherDelta = eOtherEndPoint - eOtherStartPoint;
                        double eOtherLength = eOtherDelta.Length();
                        // The cosine between the unit direction and the other edge is tested.
                        // Anything above -0.99 is not nearly opposite and is rejected. Exactly
                        // reversed edges give -1 and pass.
                        if ( AlaminaDirection.Dot(eOtherDelta) / eOtherLength > -0.99 )
                        {
                            continue;
                        }
                        IwOrientationType eUnusedOrientation;
                        double dUnusedCrease;
                        // IsCoincidentWith makes the final tolerance check, and only an opposite
                        // orientation leads to gluing.
                        if ( ThisLaminaEdge.IsCoincidentWith(dTolerance, ThisOtherEdge, out eUnusedOrientation, out dUnusedCrease ) )
                        {
                            if ( eUnusedOrientation == IwOrientationType.OppositeOrientation )
                            {
                                GlueEdges(ThisLaminaEdge, ThisOtherEdge, eUnusedOrientation, splitSimilarPolyEdge, pNewVertices);
                                IwPolyEdge p_TestEdge = null;
                                // If either glued edge is a strut, its face is checked. v1 is
                                // tested against the sector between the edge two clockwise steps
                                // back and the next counter-clockwise edge, about that earlier
                                // edge's binormal. If v1 lies outside, the edge is removed between
                                // coplanar faces, and the removed edges are dropped from
                                // allLamina.
                                if ( ThisLaminaEdge.IsStrut() )
                                {
                                    p_TestEdge = ThisLaminaEdge;
                                }
                                else if ( ThisOtherEdge.IsStrut() )
                                {
                                    p_TestEdge = ThisOtherEdge;
                                }
                                if ( p_TestEdge != null )
                                {
                                    IwPolyFace p_eTheFace = p_TestEdge.PolyFace;
                                    if (p_eTheFace != null)
                                    {
                                        IwPolyEdge p_ePrevEdge = p_TestEdge.CWPolyEdge.CWPolyEdge;
                                        IwPolyEdge p_eNextEdge = p_TestEdge.CCWPolyEdge;
                                        IwVector3d v1 = p_TestEdge.StartPoint - p_TestEdge.EndPoint;
                                        IwVector3d v2 = p_ePrevEdge.StartPoint - p_ePrevEdge.EndPoint;
                                        IwVector3d v3 = p_eNextEdge.EndPoint - p_eNextEdge.StartPoint;
                                        IwVector3d n = p_ePrevEdge.ComputeBinormal();
                                        if (!v1.IsInsideSector(v2, n, v3))
                                        {
                                            var coplanarRemovedEdges = new IwTArray<IwPolyEdge>();
                                            bool unused = RemoveEdgeBetweenCoplanarFaces(p_TestEdge, true, coplanarRemovedEdges);
                                            foreach (var removedEdge in coplanarRemovedEdges)
                                                REMOVE_ARRAY_ENTRY(allLamina, removedEdge);
                                            iTotalNumLaminaEdges -= coplanarRemovedEdges.Size;
                                        }
                                        // A face left without an outer loop is taken out of
                                        // rpNewFaces and deleted, so the caller is not handed an
                                        // empty face.
                                        if (p_eTheFace.OuterLoop == null)
                                        {
                                            for (int ii = 0; ii < rpNewFaces.Size; ii++)
                                            {
                                                if (rpNewFaces[ii] == p_eTheFace)
                                                    rpNewFaces.RemoveAt(ii);
                                            }
                                            DeletePolyFace(p_eTheFace, false, true, true);
                                        }
                                    }
                                }
                                // Only this pass adds to rlNumberEdgesSewn. After one glue, the
                                // search stops for this lamina edge.
                                rlNumberEdgesSewn++;
                                break;
                            }
                        }
                    }
                }
                Notify( IwNotifyOperation.PostEditNotification);

            } finally {
                // Return any temp allocated arrays
                IwPolyEdge.Bin.RecycleArray(allLamina);
                IwPolyEdge.Bin.RecycleArray(splitSimilarPolyEdge);
                IwPolyVertex.Bin.RecycleArray(pNewVertices);

                IwPolyEdge.Bin.RecycleArray(similarPolyEdge);
                IwPolyEdge.Bin.RecycleArray(gluedPolyEdges);
                IwPolyFace.Bin.RecycleArray(tempDeletedFaces);
                IwPolyEdge.Bin.RecycleArray(allRadials);
                IwPolyEdge.Bin.RecycleArray(allPolyLoopPolyEdges);
                IwPolyFace.Bin.RecycleArray(tempModifiedFaces);
                IwPolyEdge.Bin.RecycleArray(connectedPolyLoop);
                IwPolyEdge.Bin.RecycleArray(preReversePolyEdgesStorage);
                IwPolyEdge.Bin.RecycleArray(otherPolyEdges);
                IwPolyEdge.Bin.RecycleArray(pLaminaEdgesAll);
            }
        }


        /// <summary>
        /// Pairs lamina edges by vertex identity alone: an edge from A to B is glued to a lamina
        /// edge from B to A, with no distance test. allLaminaSewn becomes false if any edge in
        /// sEdges is still lamina after its turn. An empty sEdges leaves it true with zero sewn.
        /// </summary>
        public void SewWithTopologyOnlyParallel(IwTArray<IwPolyEdge> sEdges, double dTolerance, out bool allLaminaSewn, out int rlNumberEdgesSewn)
        {
            allLaminaSewn = true;
            rlNumberEdgesSewn = 0;
            var iNumComputationInPlace = sEdges.Size;
            var sOtherEdges = new IwTArray<IwPolyEdge>();
            for (int i = 0; i < sEdges.Size; i++)
            {
                var sEdge = sEdges[i];
                // Edges that are no longer lamina are skipped. This includes an edge already glued
                // earlier in the loop as another edge's partner, provided GlueSimple leaves it
                // non-lamina.
                if (!sEdge.IsLamina())
                    continue;
                var eEndVertex = sEdge.EndVertex;
                var eStartVertex = sEdge.StartVertex;
     
                // Only edges that start at this edge's end vertex are candidates. The checks below
                // then require the candidate to end at this edge's start vertex.
                eEndVertex.GetStartingPolyEdges(sOtherEdges);
                for (int j = 0; j < sOtherEdges.Size; j++ )
                {
                    var sOtherEdge = sOtherEdges[j];
                    if ( !sOtherEdge.IsLamina() )
                        continue;
                    if ( sEdge.StartVertex != sOtherEdge.EndVertex )
                        continue;
                    if ( sEdge.EndVertex != sOtherEdge.StartVertex )
                        continue;
                    // Only the first matching partner is glued, and the inner loop stops there.
                    GlueSimple(sEdge, sOtherEdge);
                    rlNumberEdgesSewn++;
                    break;
                }
                // An edge that is still lamina at this point found no partner.
                if (sEdge.IsLamina())
                   allLaminaSewn = false;
            }
        } //end SewWithTopologyOnlyParallel
    }
}
