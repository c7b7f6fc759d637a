/*
 * Turns closed chains of wire or lamina edges in a poly brep into new non-manifold faces.
 * Candidate loops come from a greedy angle-based walk in FindOptimalLargeLoopWithLamina, from
 * FindOptimalExteriorLoopWithLamina, or from the wire loop finders. A candidate is rejected if it
 * has an edge between non-adjacent vertices or if all its edges lie on one face. Loops longer than
 * three edges are cut into triangles by SplitLoopIntoTrianglesAndBulidWires, which may add new
 * wire edges to Poly. Each triangle must pass DoesAnyEdgeIntersectTriangle and
 * DoesAnyEdgeHaveSmallAngleIssue before any face is created, and new faces are registered through
 * AddFaceToFaceTree.
 */
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;
using static Teltazo.SolidsSharp.Core.Gfx;

namespace Teltazo.SolidsSharp.Applications
{
    internal partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// Greedily walks from startLaminaEdge across lamina or wire edges, taking at each vertex
        /// the candidate with the smallest counter-clockwise angle, and returns a scored closed
        /// loop or null. The walk fails when no candidate remains, when it reaches a visited vertex
        /// other than the loop's first, or when it hits maxNumEdges edges without closing. Example
        /// with maxNumEdges 4: after the start edge A→B, three more edges are added. If the fourth
        /// ends at A the loop closes; otherwise the while exits at size 4 and the endpoint check
        /// returns null.
        /// </summary>
        internal IwLoopForFace FindOptimalLargeLoopWithLamina(
            IwPolyEdge startLaminaEdge,
            int maxNumEdges,
            double maxNormalAngle,
            bool skipQualityChecks)
        {
            // Reused buffer for the edges leaving the current end vertex, refilled at each step.
            IwTArray<IwPolyEdge> startEdges = IwPolyEdge.CreateArray();
            IwPolyEdge minEdge = null;
            // Holds the radial edges of every edge already in the loop. Excluding them keeps the
            // walk from taking a chosen edge again or an edge lying along it.
            HashSet<IwPolyEdge> edgesToAvoid = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> loop = IwPolyEdge.CreateArray();
            loop.Add(startLaminaEdge);
            // Vertices already visited, used to detect when the walk comes back on itself.
            HashSet<IwPolyVertex> vertexesInLoop = new HashSet<IwPolyVertex>();
            vertexesInLoop.Add(startLaminaEdge.StartVertex);
            vertexesInLoop.Add(startLaminaEdge.EndVertex);

            IwTArray<IwPolyEdge> connectedEdges = IwPolyEdge.CreateArray();

            startLaminaEdge.GetAllNonManifoldRadials(connectedEdges);
            foreach (IwPolyEdge connectedEdge in connectedEdges)
            {
                edgesToAvoid.Add(connectedEdge);
            }
            // Each pass appends exactly one edge, so the loop never grows past maxNumEdges; a
            // closed loop leaves through the break instead.
            while (loop.Size < maxNumEdges)
            {
                IwPolyEdge currentEdge = loop.LastElement;
                IwPolyVertex currentEndVertex = currentEdge.EndVertex;
                currentEndVertex.GetStartingPolyEdges(startEdges);
                // The normal of the loop's first vertex, not of the current one, is the reference
                // at every step, so all angles are measured about one fixed axis.
                IwVector3d startVertexNormal = VertexNormals[startLaminaEdge.StartVertex];
                // Large sentinel, so the first accepted candidate always replaces it.
                double bestAngle = 1.7976931348623158e+307;
                minEdge = null;
                foreach (IwPolyEdge futureEdge in startEdges)
                {
                    if (!edgesToAvoid.Contains(futureEdge) && (futureEdge.IsLamina() || futureEdge.IsWire()))
                    {
                        // When quality checks are on and the angle limit is positive, a candidate
                        // is skipped in three cases. Either normal may be degenerate (squared
                        // length under 1e-24). Or the * product of the start edge and candidate
                        // directions may differ from the start vertex normal by more than
                        // maxNormalAngle degrees.
                        if (!skipQualityChecks && maxNormalAngle > 0)
                        {
                            IwVector3d futureVertexNormal = startLaminaEdge.CCWVector * futureEdge.CCWVector;

                            if (startVertexNormal.LengthSquared() < 1e-24 ||
                                futureVertexNormal.LengthSquared() < 1e-24 ||
                                futureVertexNormal.AngleBetweenInDegrees(startVertexNormal) > maxNormalAngle)
                            {
                                continue;
                            }
                        }
                        {
                            // Angle, counter-clockwise about the start normal, between the
                            // candidate's CCWVector and the current edge's CWVector. The smallest
                            // value wins, and values of 210 degrees or more are never taken.
                            double angle = startVertexNormal.CCWPositiveAngleBetweenInDegrees(futureEdge.CCWVector, currentEdge.CWVector);
                            if (angle < 210 && angle < bestAngle)
                            {
                                bestAngle = angle;
                                minEdge = futureEdge;
                            }
                        }
                    }
                }

                // Dead end: no lamina or wire edge at this vertex passes the filters.
                if (minEdge == null)
                {
                    return null;
                }
                // The chosen edge's radials are excluded before the next step, as was done for the
                // start edge.
                minEdge.GetAllNonManifoldRadials(connectedEdges);
                foreach (IwPolyEdge connectedEdge in connectedEdges)
                {
                    edgesToAvoid.Add(connectedEdge);
                }
                loop.Add(minEdge);

                // Reaching a visited vertex closes the loop only if it is the first edge's start.
                // Any other visited vertex would make a figure-eight, so the walk gives up.
                if (vertexesInLoop.Contains(minEdge.EndVertex))
                {
                    if (loop.FirstElement.StartVertex == minEdge.EndVertex)
                    {
                        break;
                    }
                    else
                    {
                        return null;
                    }
                }
                vertexesInLoop.Add(minEdge.EndVertex);
            }
            // Rejects loops shorter than a triangle and chains that stopped at the edge limit
            // without closing.
            if (loop.Size > maxNumEdges || loop.Size < 3)
            {
                return null;
            }
            if (loop.FirstElement.StartVertex != loop.LastElement.EndVertex)
            {
                return null;
            }
            double score = ComputeLoopScore(loop);
            return new IwLoopForFace(loop, score);

        }

        /// <summary>
        /// Builds the candidate loop with FindOptimalLargeLoopWithLamina, validates it, and returns
        /// it as a list of scored triangle loops, or null if any check fails. A loop of exactly
        /// three edges is returned as is. A longer one is replaced by the triangles from
        /// SplitLoopIntoTrianglesAndBulidWires, which may already have added wire edges to Poly
        /// even when a later check makes this method return null.
        /// </summary>
        internal IwTArray<IwLoopForFace> TryToCreateLoopForLargeFaceOnLaminaEdge(
            IwPolyEdge laminaStartEdge,
            int maxNumEdges,
            double maxNormalAngle,
            bool skipQualityChecks)
        {

            IwTArray<IwPolyEdge> startEdges = new IwTArray<IwPolyEdge>();
            startEdges.Add(laminaStartEdge);
            IwLoopForFace bestLoopForFace = FindOptimalLargeLoopWithLamina(laminaStartEdge, maxNumEdges, maxNormalAngle, skipQualityChecks);
            if (bestLoopForFace == null || bestLoopForFace.Loop.Size == 0)
            {
                return null;
            }
            IwPolyVertex startVertex = laminaStartEdge.EndVertex;
            IwTArray<IwLoopForFace> bestLoopsForFace = new IwTArray<IwLoopForFace>();

            // A loop with an edge joining two of its non-adjacent vertices, or one whose edges all
            // lie on the same face, is not turned into a face.
            if (IsEdgeBetweenNonAdjacentVertices(bestLoopForFace.Loop))
            {
                return null;
            }
            if (AreEdgesAllOnSingleFace(bestLoopForFace.Loop))
            {
                return null;
            }
            if (bestLoopForFace.Loop.Size > 3)
            {
                // For n loop edges the split yields n minus 2 triangles. Null means a diagonal
                // that had to be created would cross an existing face.
                IwTArray<IwTArray<IwPolyEdge>> splitLoops = SplitLoopIntoTrianglesAndBulidWires(bestLoopForFace.Loop);
                if (splitLoops == null)
                {
                    return null;
                }
                // Despite its name, this flag also records the small-angle test; one failing
                // triangle rejects the whole loop.
                bool doesAnyEdgeIntersectTriangle = false;
                foreach (IwTArray<IwPolyEdge> splitLoop in splitLoops)
                {
                    if (DoesAnyEdgeIntersectTriangle(splitLoop))
                    {
                        doesAnyEdgeIntersectTriangle = true;
                        break;
                    }
                    if (DoesAnyEdgeHaveSmallAngleIssue(splitLoop))
                    {
                        doesAnyEdgeIntersectTriangle = true;
                        break;
                    }

                }
                if (doesAnyEdgeIntersectTriangle)
                {
                    return null;
                }
                // All triangles passed, so each becomes its own scored loop.
                foreach (IwTArray<IwPolyEdge> splitLoop in splitLoops)
                {
                    double score = ComputeLoopScore(splitLoop);
                    IwLoopForFace newLoopForFace = new IwLoopForFace(splitLoop, score);
                    bestLoopsForFace.Add(newLoopForFace);
                }
                // The original loop wrapper and the split container are disposed after the
                // triangles have been wrapped.
                bestLoopForFace.Dispose();
                splitLoops.Dispose();
            }
            else
            {
                if (DoesAnyEdgeIntersectTriangle(bestLoopForFace.Loop))
                {
                    return null;
                }
                if (DoesAnyEdgeHaveSmallAngleIssue(bestLoopForFace.Loop))
                {
                    return null;
                }
                // A triangle is returned as the original loop object with its original score.
                bestLoopsForFace.Add(bestLoopForFace);
            }
            return bestLoopsForFace;
        }

        /// <summary>
        /// Same validation and splitting as TryToCreateLoopForLargeFaceOnLaminaEdge, but the
        /// candidate loop comes from FindOptimalExteriorLoopWithLamina.
        /// </summary>
        internal IwTArray<IwLoopForFace> TryToCreateLoopForFaceOnLaminaEdge(
            IwPolyEdge laminaStartEdge,
            int maxNumEdges,
            double maxNormalAngle,
            bool skipQualityChecks)
        {

            IwTArray<IwPolyEdge> startEdges = new IwTArray<IwPolyEdge>();
            startEdges.Add(laminaStartEdge);
            IwLoopForFace bestLoopForFace = FindOptimalExteriorLoopWithLamina(laminaStartEdge, maxNumEdges, maxNormalAngle, skipQualityChecks);
            if (bestLoopForFace == null || bestLoopForFace.Loop.Size == 0)
            {
                return null;
            }
            IwPolyVertex startVertex = laminaStartEdge.EndVertex;
            IwTArray<IwLoopForFace> bestLoopsForFace = new IwTArray<IwLoopForFace>();

            if (IsEdgeBetweenNonAdjacentVertices(bestLoopForFace.Loop))
            {
                return null;
            }
            if (AreEdgesAllOnSingleFace(bestLoopForFace.Loop))
            {
                return null;
            }
            // Only loops of four or more edges are split; the branch below tests a triangle loop
            // directly.
            if (bestLoopForFace.Loop.Size > 3)
            {
                IwTArray<IwTArray<IwPolyEdge>> splitLoops = SplitLoopIntoTrianglesAndBulidWires(bestLoopForFace.Loop);
                if (splitLoops == null)
                {
                    return null;
                }
                bool doesAnyEdgeIntersectTriangle = false;
                foreach (IwTArray<IwPolyEdge> splitLoop in splitLoops)
                {
                    if (DoesAnyEdgeIntersectTriangle(splitLoop))
                    {
                        doesAnyEdgeIntersectTriangle = true;
                        break;
                    }
                    if (DoesAnyEdgeHaveSmallAngleIssue(splitLoop))
                    {
                        doesAnyEdgeIntersectTriangle = true;
                        break;
                    }

                }
                if (doesAnyEdgeIntersectTriangle)
                {
                    return null;
                }
                foreach (IwTArray<IwPolyEdge> splitLoop in splitLoops)
                {
                    double score = ComputeLoopScore(splitLoop);
                    IwLoopForFace newLoopForFace = new IwLoopForFace(splitLoop, score);
                    bestLoopsForFace.Add(newLoopForFace);
                }
                bestLoopForFace.Dispose();
                splitLoops.Dispose();
            }
            else
            {
                if (DoesAnyEdgeIntersectTriangle(bestLoopForFace.Loop))
                {
                    return null;
                }
                if (DoesAnyEdgeHaveSmallAngleIssue(bestLoopForFace.Loop))
                {
                    return null;
                }
                bestLoopsForFace.Add(bestLoopForFace);
            }
            return bestLoopsForFace;
        }




        /// <summary>
        /// Creates faces for an already found loop and puts them into newFaces, which is cleared
        /// first, so an empty list on return means nothing was built. Any manifold edge in the loop
        /// stops it before any other test. After that the loop passes the same checks as in the
        /// other builders: non-adjacent-vertex edge, single face, triangle intersection and small
        /// angle.
        /// </summary>
        internal void BuildNonManifoldFacesForLoop(
            IwLoopForFace loopForFace,
            IwPolyShell shell,
            IwTArray<IwPolyFace> newFaces)
        {
            newFaces.ReSet();

            foreach (IwPolyEdge edge in loopForFace.Loop)
            {
                if (edge.IsManifold())
                {
                    return;
                }
            }

            if (IsEdgeBetweenNonAdjacentVertices(loopForFace.Loop))
            {
                return;
            }
            if (AreEdgesAllOnSingleFace(loopForFace.Loop))
            {
                return;
            }
            if (loopForFace.Loop.Size > 3)
            {
                // Faces are created only after every triangle has passed, so a rejected loop adds
                // no faces, though wire edges made by the split remain.
                IwTArray<IwTArray<IwPolyEdge>> splitLoops = SplitLoopIntoTrianglesAndBulidWires(loopForFace.Loop);
                if (splitLoops == null)
                {
                    return;
                }
                bool doesAnyEdgeIntersectTriangle = false;
                foreach (IwTArray<IwPolyEdge> splitLoop in splitLoops)
                {
                    if (DoesAnyEdgeIntersectTriangle(splitLoop))
                    {
                        doesAnyEdgeIntersectTriangle = true;
                        break;
                    }
                    if (DoesAnyEdgeHaveSmallAngleIssue(splitLoop))
                    {
                        doesAnyEdgeIntersectTriangle = true;
                        break;
                    }

                }
                if (doesAnyEdgeIntersectTriangle)
                {
                    return;
                }
                foreach (IwTArray<IwPolyEdge> splitLoop in splitLoops)
                {
                    // A null face from CreateNonManifoldFace is skipped rather than failing the
                    // loop; the other triangles' faces are kept.
                    IwPolyFace newFace = CreateNonManifoldFace(splitLoop, shell);
                    if (newFace != null)
                    {
                        newFaces.Add(newFace);
                    }
                }
                // Faces enter the face tree only after all faces from this loop have been created.
                foreach (IwPolyFace newFace in newFaces)
                {
                    AddFaceToFaceTree(newFace);
                }
            }
            else
            {
                if (DoesAnyEdgeIntersectTriangle(loopForFace.Loop))
                {
                    return;
                }
                if (DoesAnyEdgeHaveSmallAngleIssue(loopForFace.Loop))
                {
                    return;
                }
                IwPolyFace newFace = CreateNonManifoldFace(loopForFace.Loop, shell);
                if (newFace != null)
                {
                    newFaces.Add(newFace);
                    AddFaceToFaceTree(newFace);
                }
            }
        }
     


        /// <summary>
        /// Finds one oriented loop with FindWireNonManifoldOrientedLoop, checks it, and appends its
        /// faces to incrementalNewFaces without clearing it. Faces go into the first shell of Poly.
        /// When Poly has none, the shell of the first created face is used for the rest.
        /// </summary>
        internal void TryToCreateNonManifoldOrientedFaceOnWireOrLaminaEdge(
            IwPolyEdge startEdge,
            int numEdges,
            double normalMatchAngle,
            bool onlyWires,
            bool skipInteriorWires,
            bool skipQualityAndFlatnessTest,
            IwTArray<IwPolyFace> incrementalNewFaces)
        {
            // The first existing shell, if any, receives the new faces.
            IwPolyShell polyShell = null;
            IwTArray<IwPolyShell> polyShells = new IwTArray<IwPolyShell>();
            Poly.GetPolyShells(polyShells);
            if (polyShells.Size > 0)
            {
                polyShell = polyShells.FirstElement;
            }

            IwTArray<IwPolyEdge> startEdges = new IwTArray<IwPolyEdge>();
            startEdges.Add(startEdge);
            IwTArray<IwPolyEdge> loop = new IwTArray<IwPolyEdge>();
            FindWireNonManifoldOrientedLoop(startEdge, numEdges, normalMatchAngle, loop, onlyWires, skipInteriorWires);
            // An empty loop means the finder produced nothing.
            if (loop.Size == 0)
            {
                return;
            }
            IwPolyVertex startVertex = startEdge.EndVertex;
            if (IsEdgeBetweenNonAdjacentVertices(loop))
            {
                return;
            }
            if (AreEdgesAllOnSingleFace(loop))
            {
                return;
            }
            // Unless skipped, a four-edge loop must pass IsWellFormedQuadLoop, and any loop of
            // more than three edges must have a ComputeLoopFlatness of 30 or less.
            if (!skipQualityAndFlatnessTest)
            {
                if (loop.Size == 4 && 
                    !IsWellFormedQuadLoop(loop))
                {
                    return;
                }
                if (loop.Size > 3 && ComputeLoopFlatness(loop) > 30)
                {
                    return;
                }
            }
            if (loop.Size > 3)
            {
                IwTArray<IwTArray<IwPolyEdge>> splitLoops = SplitLoopIntoTrianglesAndBulidWires(loop);
                if (splitLoops == null)
                {
                    return;
                }
                bool doesAnyEdgeIntersectTriangle = false;
                foreach (IwTArray<IwPolyEdge> splitLoop in splitLoops)
                {
                    if (DoesAnyEdgeIntersectTriangle(splitLoop))
                    {
                        doesAnyEdgeIntersectTriangle = true;
                        break;
                    }
                    if (DoesAnyEdgeHaveSmallAngleIssue(splitLoop))
                    {
                        doesAnyEdgeIntersectTriangle = true;
                        break;
                    }

                }
                if (doesAnyEdgeIntersectTriangle)
                {
                    return;
                }
                IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
                foreach (IwTArray<IwPolyEdge> splitLoop in splitLoops)
                {
                    IwPolyFace newFace = CreateNonManifoldFace(splitLoop, polyShell);
                    // When Poly had no shell, CreateNonManifoldFace gets null. The shell of the
                    // face it returns is then passed for the remaining triangles, so they share
                    // it.
                    if (polyShell == null)
                    {
                        polyShell = newFace.PolyShell;
                    }
                    newFaces.Add(newFace);
                }
                // incrementalNewFaces is appended to and never reset, so faces already in it stay.
                foreach (IwPolyFace newFace in newFaces)
                {
                    incrementalNewFaces.Add(newFace);
                    AddFaceToFaceTree(newFace);
                }
            }
            else
            {
                if (DoesAnyEdgeIntersectTriangle(loop))
                {
                    return;
                }
                if (DoesAnyEdgeHaveSmallAngleIssue(loop))
                {
                    return;
                }
                IwPolyFace nonManifoldFace = CreateNonManifoldFace(loop, polyShell);
                if (polyShell == null)
                {
                    polyShell = nonManifoldFace.PolyShell;
                }
                incrementalNewFaces.Add(nonManifoldFace);
                AddFaceToFaceTree(nonManifoldFace);
            }
        }

        /// <summary>
        /// Works like TryToCreateNonManifoldOrientedFaceOnWireOrLaminaEdge, but
        /// RecursiveFindWireNonManifoldLoop returns several candidate loops, tried in order. A loop
        /// that fails a check is skipped, and the method stops after the first loop that yields
        /// faces, so at most one loop becomes faces per call.
        /// </summary>
        internal void TryToCreateNonManifoldFaceOnWireOrLaminaEdge(
            IwPolyEdge startEdge,
            int numEdges,
            double normalMatchAngle,
            bool onlyWires,
            bool skipInteriorWires,
            bool skipQualityAndFlatnessTest,
            IwTArray<IwPolyFace> incrementalNewFaces)
        {
            IwPolyShell polyShell = null;
            IwTArray<IwPolyShell> polyShells = new IwTArray<IwPolyShell>();
            Poly.GetPolyShells(polyShells);
            if (polyShells.Size > 0)
            {
                polyShell = polyShells.FirstElement;
            }

            IwTArray<IwPolyEdge> startEdges = new IwTArray<IwPolyEdge>();
            startEdges.Add(startEdge);
            IwTArray<IwTArray<IwPolyEdge>> loops = new IwTArray<IwTArray<IwPolyEdge>>();
            RecursiveFindWireNonManifoldLoop(startEdges, numEdges, normalMatchAngle, loops, onlyWires, skipInteriorWires);
            IwPolyVertex startVertex = startEdge.EndVertex;
            foreach (IwTArray<IwPolyEdge> loop in loops)
            {
                if (IsEdgeBetweenNonAdjacentVertices(loop))
                {
                    continue;
                }
                if (AreEdgesAllOnSingleFace(loop))
                {
                    continue;
                }
                if (!skipQualityAndFlatnessTest)
                {
                    if (loop.Size == 4 && 
                        !IsWellFormedQuadLoop(loop))
                    {
                        continue;
                    }
                    if (loop.Size > 3 && ComputeLoopFlatness(loop) > 30)
                    {
                        continue;
                    }
                }
                if (loop.Size > 3)
                {
                    IwTArray<IwTArray<IwPolyEdge>> splitLoops = SplitLoopIntoTrianglesAndBulidWires(loop);
                    if (splitLoops == null)
                    {
                        continue;
                    }
                    bool doesAnyEdgeIntersectTriangle = false;
                    foreach (IwTArray<IwPolyEdge> splitLoop in splitLoops)
                    {
                        if (DoesAnyEdgeIntersectTriangle(splitLoop))
                        {
                            doesAnyEdgeIntersectTriangle = true;
                            break;
                        }
                        if (DoesAnyEdgeHaveSmallAngleIssue(splitLoop))
                        {
                            doesAnyEdgeIntersectTriangle = true;
                            break;
                        }
                    }
                    if (doesAnyEdgeIntersectTriangle)
                    {
                        continue;
                    }
                    IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
                    foreach (IwTArray<IwPolyEdge> splitLoop in splitLoops)
                    {
                        IwPolyFace newFace = CreateNonManifoldFace(splitLoop, polyShell);
                        if (polyShell == null)
                        {
                            polyShell = newFace.PolyShell;
                        }
                        newFaces.Add(newFace);
                    }
                    foreach (IwPolyFace newFace in newFaces)
                    {
                        incrementalNewFaces.Add(newFace);
                        AddFaceToFaceTree(newFace);
                    }
                    // The first successful loop ends the search; later candidates are ignored.
                    break;
                }
                else
                {
                    if (DoesAnyEdgeIntersectTriangle(loop))
                    {
                        continue;
                    }
                    if (DoesAnyEdgeHaveSmallAngleIssue(loop))
                    {
                        continue;
                    }
                    IwPolyFace nonManifoldFace = CreateNonManifoldFace(loop, polyShell);
                    if (polyShell == null)
                    {
                        polyShell = nonManifoldFace.PolyShell;
                    }
                    incrementalNewFaces.Add(nonManifoldFace);
                    AddFaceToFaceTree(nonManifoldFace);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns true if the triangle is degenerate. It also returns true if, for any edge, a
        /// radial edge with the same start vertex has a face whose ComputeBinormal lies within 0.01
        /// degrees of the triangle normal's * product with that edge's CCWVector.
        /// </summary>
        internal bool DoesAnyEdgeHaveSmallAngleIssue(IwTArray<IwPolyEdge> triangleLoop)
        {
            // Only triangles are expected; any other size triggers an assertion.
            if (triangleLoop.Size != 3)
            {
                IwAssert.Fails();
            }
            IwPolyEdge edgeA = triangleLoop[0];
            IwPolyEdge edgeB = triangleLoop[1];
            IwPolyEdge edgeC = triangleLoop[2];
            // The three edges' start points are the triangle's corners, with A at the first edge's
            // start.
            IwVector3d startPoint = edgeA.StartPoint;
            IwVector3d nextPoint = edgeB.StartPoint;

            IwVector3d endPoint = edgeC.StartPoint;
            IwVector3d AB = nextPoint - startPoint;
            IwVector3d AC = endPoint - startPoint;
            // Coincident corners (squared length under 1e-24) count as an issue.
            if (AB.LengthSquared() < 1e-24)
            {
                return true;
            }
            if (AC.LengthSquared() < 1e-24)
            {
                return true;
            }
            AB.Unitize();
            AC.Unitize();
            IwVector3d planeNormal = AB * AC;
            // Collinear corners give a near-zero normal and also count as an issue.
            if (planeNormal.LengthSquared() < 1e-24)
            {
                return true;
            }
            planeNormal.Unitize();
            // Reused buffer, refilled for each edge of the triangle.
            IwTArray<IwPolyEdge> edgeToStartRadials = IwPolyEdge.CreateArray();
            for (int i = 0; i < triangleLoop.Size; i++)
            {
                IwPolyEdge radialEdge = triangleLoop[i];
                IwVector3d faceNormal = planeNormal * radialEdge.CCWVector;

                radialEdge.GetAllNonManifoldRadialsWithSameStartVertex(edgeToStartRadials);
                foreach (IwPolyEdge bondEdge in edgeToStartRadials)
                {
                    if (bondEdge.PolyFace != null)
                    {
                        // GetNormal(true) is called before the binormal is computed; its return
                        // value is not used here.
                        bondEdge.PolyFace.GetNormal(true);
                        if (bondEdge.ComputeBinormal().AngleBetweenInDegrees(faceNormal) < 0.01)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Recursively cuts a loop of four or more edges into triangles and returns the triangle
        /// loops in order, or null if a diagonal that must be created would cross an existing face.
        /// Each step closes two consecutive edges into a triangle, using an existing oriented edge
        /// or a new wire edge, then repeats on the remaining loop, which has one edge fewer.
        /// Example with five edges e0..e4 and cut index 1: the triangle is e1, e2 and the closing
        /// edge. The rest is mate, e3, e4, e0, which is split again, giving three triangles.
        /// </summary>
        private IwTArray<IwTArray<IwPolyEdge>> SplitLoopIntoTrianglesAndBulidWires(IwTArray<IwPolyEdge> loop)
        {
            IwTArray<IwTArray<IwPolyEdge>> resultLoops = new IwTArray<IwTArray<IwPolyEdge>>();

            double minDist = 1.7976931348623158e+307;
            int minIndex = -1;
            IwPolyEdge startAddFaceEdge = null;
            IwTArray<IwPolyEdge> orientedEdges = new IwTArray<IwPolyEdge>();

            // Prefers a cut that needs no new edge: the first i whose two edges can be closed by
            // an existing oriented edge from edgeB's end vertex back to edgeA's start vertex.
            for (int i = 0; i < loop.Size; i++)
            {
                IwPolyEdge edgeA = loop[i];
                IwPolyEdge edgeB = loop.GetWithWrapAround(i + 1);
                IwVector3d endPoint = edgeA.StartPoint;
                IwVector3d nextPoint = edgeB.EndPoint;
                endPoint.DistanceBetween(nextPoint);
                edgeB.EndVertex.FindOrientedPolyEdgesBetween(edgeA.StartVertex, orientedEdges);

                if (orientedEdges.Size > 0)
                {
                    minIndex = i;
                    startAddFaceEdge = orientedEdges[0];
                    break;
                }
            }
            if (startAddFaceEdge == null)
            {
                // Without an existing closing edge, loops of five or more edges are cut at the
                // index with the largest angle between an edge's CCWVector and the previous edge's
                // CWVector.
                if (loop.Size >= 5)
                {
                    double maxAngle = 0;
                    for (int i = 0; i < loop.Size; i++)
                    {
                        IwPolyEdge edgeA = loop[i];
                        IwPolyEdge edgeB = loop.GetWithWrapAround(i - 1);
                        double angle = edgeA.CCWVector.AngleBetweenInDegrees(edgeB.CWVector);
                        if (angle > maxAngle)
                        {
                            maxAngle = angle;
                            minIndex = i;
                        }
                    }
                }
                else
                {
                    // Shorter loops (four edges with the shown callers) take the shorter diagonal.
                    // For a quad v0..v3, indexes 0 and 1 measure v0 to v2 and v1 to v3; later
                    // indexes would repeat them, hence Size / 2.
                    for (int i = 0; i < loop.Size / 2; i++)
                    {
                        IwPolyEdge edgeA = loop[i];
                        IwPolyEdge edgeB = loop.GetWithWrapAround(i + 1);
                        double d2 = edgeA.StartPoint.DistanceBetween(edgeB.EndPoint);
                        if (d2 < minDist)
                        {
                            minDist = d2;
                            minIndex = i;
                        }
                    }
                }
            }
            // A new diagonal must not pass through any existing face; otherwise the whole split is
            // abandoned.
            if (startAddFaceEdge == null)
            {
                IwPolyEdge edgeA = loop[minIndex];
                IwPolyEdge edgeB = loop.GetWithWrapAround(minIndex + 1);
                if (DoesAnyFaceIntersectSegment(edgeB.EndVertex, edgeA.StartVertex))
                {
                    return null;
                }
                // A diagonal from a vertex to itself is asserted against.
                if (edgeB.EndVertex == edgeA.StartVertex)
                {
                    IwAssert.Fails();
                }
                // CreateWireEdge yields a pair of edges. newA runs from edgeB's end vertex to
                // edgeA's start vertex and closes the triangle, and only newA is added to the edge
                // tree here.
                Poly.CreateWireEdge(edgeB.EndPoint, edgeA.StartPoint, edgeB.EndVertex, edgeA.StartVertex, out IwPolyEdge newA, out IwPolyEdge newB);
                AddEdgeToEdgeTree(newA);
                startAddFaceEdge = newA;
            }

            if (startAddFaceEdge != null)
            {
                IwTArray<IwPolyEdge> splitLoop = new IwTArray<IwPolyEdge>();
                splitLoop.Add(loop[minIndex]);
                splitLoop.Add(loop.GetWithWrapAround(minIndex + 1));
                splitLoop.Add(startAddFaceEdge);
                IwTArray<IwPolyEdge> restLoop = new IwTArray<IwPolyEdge>();
                // The closing edge's mate starts the remaining loop, which then continues with the
                // loop edges after the two cut ones, wrapping around.
                restLoop.Add(startAddFaceEdge.Mate);
                for (int j = 2; j < loop.Size; j++)
                {
                    restLoop.Add(loop.GetWithWrapAround(minIndex + j));
                }
                resultLoops.Add(splitLoop);
                // Recursion ends when the remainder is a triangle. Otherwise its triangles are
                // appended after this one, and a null from the deeper call discards the whole
                // result.
                if (restLoop.Size == 3)
                {
                    resultLoops.Add(restLoop);
                }
                else
                {
                    IwTArray<IwTArray<IwPolyEdge>> restSplitLoops = SplitLoopIntoTrianglesAndBulidWires(restLoop);
                    if (restSplitLoops == null)
                    {
                        return null;
                    }
                    foreach (IwTArray<IwPolyEdge> newLoop in restSplitLoops)
                    {
                        resultLoops.Add(newLoop);
                    }
                }
            }
            return resultLoops;

        }

        /// <summary>
        /// Debug view: clears the display and draws the whole poly brep. It then draws in cyan the
        /// loops of faces that TraverseNonManifoldShell reaches from face within numRings rings,
        /// and finally draws face in red and shows the result.
        /// </summary>
        internal void DrawConnectedFaces(IwPolyFace face, int numRings = 10)
        {
            Erase();
            face.PolyBrep.DrawAndShow();
            IwTArray<IwPolyFace> connectedFaces = face.PolyBrep.TraverseNonManifoldShell(face, numRings);
            Cyan();
            foreach (IwPolyFace connectedFace in connectedFaces)
            {
                connectedFace.DrawLoops();
            }
            Red();
            face.DrawAndShow();
            Show(false);
        }


    }
}
