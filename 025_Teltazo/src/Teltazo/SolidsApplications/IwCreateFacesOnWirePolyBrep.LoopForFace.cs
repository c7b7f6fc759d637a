/*
 * Builds new non-manifold faces across the open lamina or wire edges of a poly brep by walking a
 * closed loop of edges from a start edge, rejecting unsuitable loops, and cutting loops longer
 * than three edges into triangles. Each entry point gets its loop from a finder:
 * FindOptimalLargeLoopWithLamina here, or the exterior, oriented or recursive finders. The loop
 * then goes through the same sequence: IsEdgeBetweenNonAdjacentVertices, AreEdgesAllOnSingleFace,
 * SplitLoopIntoTrianglesAndBulidWires, then DoesAnyEdgeIntersectTriangle and
 * DoesAnyEdgeHaveSmallAngleIssue on every triangle. Loops that pass are either scored with
 * ComputeLoopScore and returned as IwLoopForFace objects, or built at once with
 * CreateNonManifoldFace and registered through AddFaceToFaceTree. The split writes new wire edges
 * into Poly and the edge tree before the triangle checks run, so brep state can change even when a
 * loop is later rejected.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsApplications
{
    partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// The score for the loop is based on the minimum angle 
        /// between the target lamina's face normal and the face normals of the faces accross the interior wires.
        /// Do NOT extend this code to include additional best fit normals.
        /// </summary>
        internal double ComputeLoopScore(IwTArray<IwPolyEdge> loop)
        {
            // Starts at double.MaxValue, so a loop with no lamina edge scores double.MaxValue;
            // each lamina edge can only lower it, and the result is the minimum over all lamina
            // edges.
            double lowestAngle = double.MaxValue;

            IwVector3d binormalB = IwVector3d.Zero;

            for (int j = 0; j < loop.Size; j++)
            {
                IwPolyEdge loopEdge = loop[j];
                // Despite its name this is the value at parameter 0.5 along the edge, its
                // midpoint, used as the tail of a direction vector rather than as a normal.
                var binormalA = loopEdge.Evaluate(0.5d);

                // Only lamina edges contribute and wire edges are passed over; the reference
                // normal comes from the face on this edge's mate.
                if (loopEdge.IsLamina())
                {
                    var laminaFaceNormal = loopEdge.Mate.PolyFace.GetNormal(true);
                    var edgeAtEndOfWire = loop.GetWithWrapAround(j + 1);
                    var edgeAfterWire = loop.GetWithWrapAround(j + 2);

                    // For a triangle, the end of the next edge is the vertex opposite this edge;
                    // for longer loops the midpoint of the edge two places ahead is used. Example:
                    // in a quad e0..e3 with e0 lamina, the target is the midpoint of e2, the edge
                    // across from it. Indices wrap, so the last edges look at the first ones.
                    if (loop.Size == 3)
                    {
                        binormalB = edgeAtEndOfWire.EndPoint;
                    }
                    else
                    {
                        binormalB = edgeAfterWire.Evaluate(0.5d);                                               
                    }

                    // The vector runs from the lamina edge's midpoint across the candidate face,
                    // so its angle to the attached face's normal gives the direction of the new
                    // face relative to that existing face.
                    var vBinormal = binormalB - binormalA;

                    // A squared length under 1.0E-24 means a length under 1.0E-12. The assert only
                    // reports, and the angle is still computed from the degenerate vector.
                    if (vBinormal.LengthSquared() < 1.0E-24 || laminaFaceNormal.LengthSquared() < 1.0E-24)
                    {
                        IwAssert.Message("Bad Vector found");
                    }

                    var angle = vBinormal.AngleBetweenInDegrees(laminaFaceNormal);

                    if (angle < lowestAngle)
                    {
                        lowestAngle = angle;
                    }
                }
            }                           
            
            return lowestAngle;
        }

        /// <summary>
        /// Returns loops that can go outside of a single face.
        /// This makes good for making new faces inside a hole.
        /// We want the largest major loop with the smallest amount of dihedral angles.
        /// </summary>
        internal IwLoopForFace FindOptimalLargeLoopWithLamina(IwPolyEdge startLaminaEdge,
                                      int maxNumEdges,
                                      double maxNormalAngle,
                                      bool skipQualityChecks
            )
        {
            // workArray holds the edges leaving the current end vertex and is refilled on each
            // step of the walk.
            IwTArray<IwPolyEdge> workArray = IwPolyEdge.CreateArray(),
            testPolyShellArray = IwPolyEdge.CreateArray(),                      
                      testFaceArray = IwPolyEdge.CreateArray();

            // The non-manifold radials of every edge taken into the loop go into this set, and any
            // candidate found in it is skipped. The start edge's radials are added before the walk
            // begins.
            HashSet<IwPolyEdge> markedForInteriorTest = new HashSet<IwPolyEdge>();

            var newLoop = IwPolyEdge.CreateArray();
            newLoop.Add(startLaminaEdge);
                        
            // Vertices already visited; reaching one of them again either closes the loop at the
            // start vertex or aborts the search.
            var polyVertices = new HashSet<IwPolyVertex>() { startLaminaEdge.StartVertex, startLaminaEdge.EndVertex };

            var marginalEdges = IwPolyEdge.CreateArray();
            startLaminaEdge.GetAllNonManifoldRadials(marginalEdges);
            foreach (var marginalEdge in marginalEdges)
            {
                markedForInteriorTest.Add(marginalEdge);
            }

            // Each pass appends exactly one edge; the walk ends when the loop closes, a dead end
            // is hit, or the loop reaches maxNumEdges edges.
            while ( newLoop.Size < maxNumEdges )
            {                
                var currentEdge = newLoop.LastElement;

                currentEdge.EndVertex.GetStartingPolyEdges(workArray);

                // The reference normal is always the one stored for the start edge's start vertex,
                // not for the vertex the walk has reached, so every turn is measured about the
                // same axis.
                var edgeNormal = VertexNormals[startLaminaEdge.StartVertex];
               
                double lowestAngle = double.MaxValue;
                IwPolyEdge closestEdge = null;

                foreach (var nextEdge in workArray)
                {
                    // Edges radial to any edge already in the loop are never candidates.
                    if (markedForInteriorTest.Contains(nextEdge))
                    {
                        continue;
                    }

                    // Only lamina or wire edges may extend the loop.
                    if (nextEdge.IsLamina() || nextEdge.IsWire() )
                    {
                        // The normal filter runs only when quality checks are on and
                        // maxNormalAngle is positive; a zero or negative maxNormalAngle turns it
                        // off.
                        if (!skipQualityChecks && maxNormalAngle > 0.0)
                        {
                            // Test if the face normals of the lamina face match the face normal of the potential new face.
                            var edgeNormal2 = startLaminaEdge.CCWVector * nextEdge.CCWVector;

                            // A candidate parallel to the start edge gives a near-zero product and
                            // is skipped instead of compared; every candidate is skipped when the
                            // vertex normal itself is degenerate.
                            if (edgeNormal.LengthSquared() < 1.0E-24 || edgeNormal2.LengthSquared() < 1.0E-24)
                            {
                                continue;
                            }

                            // Candidates whose implied face normal strays more than maxNormalAngle
                            // degrees from the start vertex normal are rejected.
                            if (edgeNormal2.AngleBetweenInDegrees(edgeNormal) > maxNormalAngle)
                            {
                                continue;
                            }
                        }

                        // Turn angle measured counter-clockwise about edgeNormal between the
                        // reversed current edge and the candidate. Anything at or above 210
                        // degrees is excluded and the smallest remaining angle wins, so the walk
                        // takes the tightest turn. Example: candidates at 45, 120 and 250 degrees;
                        // 250 is excluded and the 45-degree edge is chosen. On equal angles the
                        // first one in workArray is kept.
                        var nextAngle = edgeNormal.CCWPositiveAngleBetweenInDegrees(nextEdge.CCWVector, currentEdge.CWVector);
                        if (nextAngle < 210.0 && nextAngle < lowestAngle)
                        {
                            lowestAngle = nextAngle;
                            closestEdge = nextEdge;
                        }
                    }
                }

                // A dead end at any vertex abandons the whole walk; there is no backtracking to an
                // earlier choice.
                if (closestEdge == null)
                {
                    return null;
                }

                // marginalEdges is reused here to collect the chosen edge's radials, which are
                // then excluded from later steps.
                closestEdge.GetAllNonManifoldRadials(marginalEdges);

                foreach (var marginalEdge in marginalEdges)
                {
                    markedForInteriorTest.Add(marginalEdge);
                }
                
                newLoop.Add(closestEdge);

                // Revisiting a vertex closes the loop only when it is the first edge's start
                // vertex; any other repeat would make the loop touch itself, so the search fails.
                if (polyVertices.Contains(closestEdge.EndVertex))
                {
                    if (newLoop.FirstElement.StartVertex == closestEdge.EndVertex)
                    {
                        break;
                    }
                    else
                    {
                        return null;
                    }
                }

                polyVertices.Add(closestEdge.EndVertex);

            }
            // end of while

            if ( newLoop.Size > maxNumEdges || newLoop.Size < 3)
            {
                // A closed loop needs at least three edges, so a loop that returns to its start
                // after two edges is rejected here.
                return null;
            }

            // Reached when the walk stopped at maxNumEdges without returning to the start vertex.
            if (newLoop.FirstElement.StartVertex != newLoop.LastElement.EndVertex)
            {
                return null;
            }

            // The smallest angle from ComputeLoopScore is stored with the loop so callers can
            // compare candidate loops.
            var loopScore = ComputeLoopScore(newLoop);

            return new IwLoopForFace(newLoop, loopScore);
        }

        internal IwTArray<IwLoopForFace> TryToCreateLoopForLargeFaceOnLaminaEdge(IwPolyEdge laminaStartEdge,
                                              int maxNumEdges,
                                              double maxNormalAngle,
                                              bool skipQualityChecks
                                            )
        {
            // Returns null on any failure, otherwise a list holding either the loop itself when it
            // is a triangle or one scored entry per triangle of the split.
            var returnLoops = new IwTArray<IwLoopForFace>();

            var startLaminaEdgeEndVertex = laminaStartEdge.EndVertex;
            var workPolyEdges = new IwTArray<IwPolyEdge>();

            workPolyEdges.Add(laminaStartEdge);

            var loop = FindOptimalLargeLoopWithLamina(laminaStartEdge, maxNumEdges, maxNormalAngle, skipQualityChecks);
            if (loop == null || loop.Loop.Size == 0)
            {
                // fail specific.
                return null;
            }

            // Loops rejected by the adjacency or single-face tests never reach the split, so no
            // wire edges are created for them.
            if (IsEdgeBetweenNonAdjacentVertices( loop.Loop ) )
            {
                                                
                return null;
            }
                                   

            if ( AreEdgesAllOnSingleFace(loop.Loop ) )
            {                
                return null;
            }

            // Loops longer than three edges are cut into triangles; one failing triangle rejects
            // the whole loop, while the wire edges the split created stay in Poly.
            if (loop.Loop.Size > 3)
            {
                var triangleLoops = SplitLoopIntoTrianglesAndBulidWires(loop.Loop);
                if (triangleLoops == null)
                {
                    return null;
                }

                bool fail = false;

                // Every triangle is checked before any is scored, so the result is all triangles
                // or none.
                foreach (var triangleLoop in triangleLoops)
                {
                    if (DoesAnyEdgeIntersectTriangle(triangleLoop))
                    {
                        fail = true;
                        break;
                    }

                    if (DoesAnyEdgeHaveSmallAngleIssue(triangleLoop))
                    {
                        fail = true;
                        break;
                    }

                }

                if (fail) return null;

                foreach (var triangleLoop in triangleLoops)
                {
                    // Each triangle is scored on its own three edges, including any new wire edge,
                    // not with the score of the original loop.
                    var loopScore = ComputeLoopScore(triangleLoop);

                    var thisLoop = new IwLoopForFace(triangleLoop, loopScore);

                    returnLoops.Add(thisLoop);
                }

                // The original loop and the outer triangle list are disposed only on this success
                // path, after the triangles have been wrapped.
                loop.Dispose();
                triangleLoops.Dispose();
            }
            else
            {
                // A three-edge loop is checked as it is and returned with the score it already got
                // from the finder.
                if (DoesAnyEdgeIntersectTriangle(loop.Loop))
                {
                    return null;
                }

                if (DoesAnyEdgeHaveSmallAngleIssue(loop.Loop))
                {
                    return null;
                }

                returnLoops.Add(loop);
            }

            return returnLoops;

        }

        internal IwTArray<IwLoopForFace> TryToCreateLoopForFaceOnLaminaEdge(IwPolyEdge laminaStartEdge,
                                              int maxNumEdges,
                                              double maxNormalAngle,
                                              bool skipQualityChecks
                                            )
        {
            // Follows the same check, split and scoring sequence as
            // TryToCreateLoopForLargeFaceOnLaminaEdge; only the loop source differs, coming from
            // FindOptimalExteriorLoopWithLamina.
            var returnLoops = new IwTArray<IwLoopForFace>();

            var workPolyEdges = new IwTArray<IwPolyEdge>();

            workPolyEdges.Add(laminaStartEdge);
                        
            var loop = FindOptimalExteriorLoopWithLamina(laminaStartEdge, maxNumEdges, maxNormalAngle, skipQualityChecks);
            if (loop == null || loop.Loop.Size == 0)
            {
                // fail specific.
                return null;
            }
            
            var startLaminaEdgeEndVertex = laminaStartEdge.EndVertex;

            if (IsEdgeBetweenNonAdjacentVertices(loop.Loop))
            {                
                return null;
            }

            
            if (AreEdgesAllOnSingleFace(loop.Loop))
            {                
                return null;
            }

            // As in the large-face variant, a failing triangle returns null, and the wire edges
            // the split added stay in place.
            if (loop.Loop.Size > 3)
            {
                var triangleLoops = SplitLoopIntoTrianglesAndBulidWires(loop.Loop);
                if (triangleLoops == null)
                {
                    return null;
                }

                bool fail = false;

                foreach (var triangleLoop in triangleLoops)
                {
                    if (DoesAnyEdgeIntersectTriangle(triangleLoop))
                    {                        
                        fail = true;
                        break;
                    }

                    if (DoesAnyEdgeHaveSmallAngleIssue(triangleLoop))
                    {
                        fail = true;
                        break;
                    }

                }

                if (fail) return null;

                foreach (var triangleLoop in triangleLoops)
                {
                    var loopScore = ComputeLoopScore(triangleLoop);

                    var thisLoop = new IwLoopForFace(triangleLoop, loopScore);

                    returnLoops.Add(thisLoop);
                }

                loop.Dispose();
                triangleLoops.Dispose();
            }
            else
            {
                if (DoesAnyEdgeIntersectTriangle(loop.Loop))
                {
                    return null;
                }

                if (DoesAnyEdgeHaveSmallAngleIssue(loop.Loop))
                {
                    return null;
                }

                returnLoops.Add(loop);
            }

            return returnLoops;

        }

        internal void BuildNonManifoldFacesForLoop( IwLoopForFace loopForFace,
                                                    IwPolyShell shell,
                                                    IwTArray<IwPolyFace> newFaces)
        {
            // newFaces is cleared first, so every early return leaves it empty and callers can
            // judge success by its size.
            newFaces.ReSet();

            // A loop containing any manifold edge is refused outright; faces are built only when
            // every loop edge is non-manifold.
            foreach (var polyEdge in loopForFace.Loop)
            {
                if (polyEdge.IsManifold())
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


            // The checks from the TryToCreate methods run again here on whatever loop is passed
            // in, so a loop of more than three edges is split at this point.
            if (loopForFace.Loop.Size > 3)
            {
                var triangleLoops = SplitLoopIntoTrianglesAndBulidWires(loopForFace.Loop);
                if (triangleLoops == null)
                {
                    return;
                }

                bool fail = false;

                foreach (var triangleLoop in triangleLoops)
                {
                    if (DoesAnyEdgeIntersectTriangle(triangleLoop))
                    {                        
                        fail = true;
                        break;
                    }

                    if (DoesAnyEdgeHaveSmallAngleIssue(triangleLoop))
                    {
                        fail = true;
                        break;
                    }

                }

                if (fail) return;

                foreach (var triangleLoop in triangleLoops)
                {
                    // A null from CreateNonManifoldFace is skipped, so newFaces can hold fewer
                    // faces than there are triangles.
                    var poly = CreateNonManifoldFace(triangleLoop, shell);
                    if (poly != null)
                    {
                        newFaces.Add(poly);
                    }
                }

                // Faces are added to the face tree only after all triangles of the loop have been
                // built.
                foreach (var poly in newFaces)
                {
                    AddFaceToFaceTree(poly);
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

                // A triangle loop becomes a single face, added to newFaces and the face tree only
                // when creation returned a face.
                var poly = CreateNonManifoldFace(loopForFace.Loop, shell);
                if (poly != null)
                {
                    newFaces.Add(poly);
                    AddFaceToFaceTree(poly);
                }
            }

        }

        internal void TryToCreateNonManifoldOrientedFaceOnWireOrLaminaEdge( IwPolyEdge startEdge,
                                                                      int numEdges,
                                                                      double normalMatchAngle,
                                                                      bool onlyWires,
                                                                      bool skipInteriorWires,
                                                                      bool skipQualityAndFlatnessTest,
                                                                      IwTArray<IwPolyFace> incrementalNewFaces
                                                                    )
        {
            // New faces go into the first shell Poly reports. When it has none, the shell of the
            // first created face is adopted so later triangles join that same shell.
            IwPolyShell polyShell = null;

            var allShells = new IwTArray<IwPolyShell>();
            Poly.GetPolyShells(allShells);

            if (allShells.Size > 0)
            {
                polyShell = allShells.FirstElement;
            }

            var workPolyEdges = new IwTArray<IwPolyEdge>();

            workPolyEdges.Add(startEdge);

            var newLoop = new IwTArray<IwPolyEdge>();
            // The oriented finder fills the single newLoop; an empty array means no loop was found
            // and nothing is built.
            FindWireNonManifoldOrientedLoop(startEdge, numEdges, normalMatchAngle, newLoop, onlyWires, skipInteriorWires);
            if (newLoop.Size == 0)
            {
                return;
            }

            var startEdgeEndVertex = startEdge.EndVertex;

            if ( IsEdgeBetweenNonAdjacentVertices( newLoop ) )
            {                
                return;
            }

            if ( AreEdgesAllOnSingleFace(newLoop ) )
            {
                return;
            }

            // Quality tests: a four-edge loop must pass IsWellFormedQuadLoop, and any loop of more
            // than three edges is dropped when ComputeLoopFlatness exceeds 30.
            if (!skipQualityAndFlatnessTest)
            {                
                if (newLoop.Size == 4 && !IsWellFormedQuadLoop(newLoop))
                {                    
                    return;
                }                
                
                if (newLoop.Size > 3 && ComputeLoopFlatness(newLoop) > 30)
                {                    
                    return;
                }
            }

            if (newLoop.Size > 3)
            {
                // A failed split or failed triangle test returns without faces, but wire edges the
                // split added remain.
                var triangleLoops = SplitLoopIntoTrianglesAndBulidWires(newLoop);
                if (triangleLoops == null)
                {
                    return;
                }

                bool fail = false;

                foreach (var triangleLoop in triangleLoops)
                {
                    if (DoesAnyEdgeIntersectTriangle(triangleLoop))
                    {                        
                        fail = true;
                        break;
                    }

                    if (DoesAnyEdgeHaveSmallAngleIssue(triangleLoop))
                    {
                        fail = true;
                        break;
                    }

                }

                if (fail) return;

                // All triangle faces are created before any is handed to the caller or the face
                // tree.
                var newPolys = new IwTArray<IwPolyFace>();
                foreach (var triangleLoop in triangleLoops)
                {
                    var newPoly = CreateNonManifoldFace(triangleLoop, polyShell);
                    if (polyShell == null)
                    {
                        polyShell = newPoly.PolyShell;
                    }

                    newPolys.Add(newPoly);
                }

                foreach (var newPoly in newPolys)
                {
                    // incrementalNewFaces is appended to and not cleared here, so it keeps
                    // whatever the caller already put in it.
                    incrementalNewFaces.Add(newPoly);
                    AddFaceToFaceTree(newPoly);
                }                
            }
            else
            {
                if (DoesAnyEdgeIntersectTriangle(newLoop)) return;
                if (DoesAnyEdgeHaveSmallAngleIssue(newLoop))
                {
                    return;
                }


                // A three-edge loop becomes one face directly, with the same shell adoption as the
                // split branch.
                var newPoly = CreateNonManifoldFace(newLoop, polyShell);
                if (polyShell == null)
                {
                    polyShell = newPoly.PolyShell;
                }

                incrementalNewFaces.Add(newPoly);
                AddFaceToFaceTree(newPoly);
            }

        }


        internal void TryToCreateNonManifoldFaceOnWireOrLaminaEdge( IwPolyEdge startEdge,
                                                              int numEdges,
                                                              double normalMatchAngle,
                                                              bool onlyWires,
                                                              bool skipInteriorWires,
                                                              bool skipQualityAndFlatnessTest,
                                                              IwTArray<IwPolyFace> incrementalNewFaces )
        {
            // Shell choice works as in the oriented variant: the first existing shell, or else the
            // shell of the first face built.
            IwPolyShell polyShell = null;

            var allShells = new IwTArray<IwPolyShell>();
            Poly.GetPolyShells(allShells);

            if (allShells.Size > 0)
            {
                polyShell = allShells.FirstElement;
            }


            var workPolyEdges = new IwTArray<IwPolyEdge>();

            workPolyEdges.Add(startEdge);

            var newLoops = new IwTArray<IwTArray<IwPolyEdge>>();
            // The recursive finder starts from the one-edge path in workPolyEdges and fills
            // newLoops with candidate loops, which are tried below in the order they were found.
            RecursiveFindWireNonManifoldLoop(workPolyEdges, numEdges, normalMatchAngle, newLoops, onlyWires, skipInteriorWires);

            var startEdgeEndVertex = startEdge.EndVertex;

            // A candidate that fails any check is skipped with continue; the first one that passes
            // is built and a break ends the search, so at most one loop becomes faces per call.
            foreach (var newLoop in newLoops)
            {
                if (IsEdgeBetweenNonAdjacentVertices(newLoop ))
                {                    
                    continue;
                }

                if (AreEdgesAllOnSingleFace(newLoop ))
                {                    
                    continue;
                }

                if (!skipQualityAndFlatnessTest)
                {
                    if (newLoop.Size == 4 && !IsWellFormedQuadLoop(newLoop))
                    {                        
                        continue;
                    }

                    if (newLoop.Size > 3 && ComputeLoopFlatness(newLoop) > 30)
                    {                        
                        continue;
                    }
                }

                if (newLoop.Size > 3)
                {                    
                    // A null split moves on to the next candidate, and wire edges created during a
                    // split that later fails also remain when the next candidate is tried.
                    var triangleLoops = SplitLoopIntoTrianglesAndBulidWires(newLoop);
                    if (triangleLoops == null)
                    {                        
                        continue;
                    }

                    bool fail = false;

                    foreach (var triangleLoop in triangleLoops)
                    {
                        if (DoesAnyEdgeIntersectTriangle(triangleLoop))
                        {                            
                            fail = true;
                            break;
                        }

                        if (DoesAnyEdgeHaveSmallAngleIssue(triangleLoop))
                        {
                            fail = true;
                            break;
                        }

                    }

                    if (fail) continue;

                    var newPolys = new IwTArray<IwPolyFace>();
                    foreach (var triangleLoop in triangleLoops)
                    {
                        var newPoly = CreateNonManifoldFace(triangleLoop, polyShell);
                        if (polyShell == null)
                        {
                            polyShell = newPoly.PolyShell;
                        }

                        newPolys.Add(newPoly);
                    }

                    foreach (var newPoly in newPolys)
                    {
                        incrementalNewFaces.Add(newPoly);
                        AddFaceToFaceTree(newPoly);
                    }

                    // Stops after the first loop that produced faces, leaving later candidates
                    // unused.
                    break;
                }
                else
                {
                    if (DoesAnyEdgeIntersectTriangle(newLoop))
                    {                        
                        continue;
                    }

                    if (DoesAnyEdgeHaveSmallAngleIssue(newLoop))
                    {
                        continue;
                    }


                    var newPoly = CreateNonManifoldFace(newLoop, polyShell);
                    if (polyShell == null)
                    {
                        polyShell = newPoly.PolyShell;
                    }

                    incrementalNewFaces.Add(newPoly);
                    AddFaceToFaceTree(newPoly);

                    break;
                }
            }
        }

        internal bool DoesAnyEdgeHaveSmallAngleIssue(IwTArray<IwPolyEdge> triangleLoop)
        {

        // Expects exactly three edges; the assert only reports, and the code then reads indices 0
        // to 2 regardless.
        if (triangleLoop.Size != 3)
        {
                IwAssert.Fails();
        }

         IwPolyEdge  p1p3 = triangleLoop[0],
         p1p2  = triangleLoop[1],
         p2p3 = triangleLoop[2];

        // The triangle's corners are the start points of its three edges, in loop order.
        var p1 = p1p3.StartPoint;
         var p2 = p1p2.StartPoint;
         var p3 = p2p3.StartPoint;

        var a = p2 - p1;
        var b = p3 - p1;

        // A zero-length side, meaning a length under 1.0E-12, counts as a problem, so degenerate
        // triangles are rejected.
        if (a.LengthSquared() < 1.0E-24) 
        {
            return true;            
        }

        if (b.LengthSquared() < 1.0E-24)
        {
            return true;            
        }

        a.Unitize();
        b.Unitize();

        // Collinear corners give a near-zero product of the unit sides; such a triangle has no
        // normal and is rejected as well.
        var principalNormal = a * b;
        if (principalNormal.LengthSquared() < 1.0E-24)
        {
            return true;        
        }

        principalNormal.Unitize();

        var workArray = IwPolyEdge.CreateArray();
        for (var i = 0; i < triangleLoop.Size; ++i)
        {
            var edge = triangleLoop[i];
            // rotatedVector is the edge direction combined with the unit normal, giving the
            // in-plane direction the new triangle would extend from this edge.
            var rotatedVector = principalNormal * edge.CCWVector;

            // Radial edges that leave the same start vertex as this edge are the ones compared for
            // overlap.
            edge.GetAllNonManifoldRadialsWithSameStartVertex(workArray);

            foreach (var testEdge in workArray)
            {
                                
                // Only radials that already carry a face are tested. If that face's binormal is
                // within 0.01 degrees of the new triangle's direction, the existing face leaves
                // the edge along nearly the same direction and the method reports a problem.
                if (testEdge.PolyFace != null)
                {
                    testEdge.PolyFace.GetNormal(true);
                    
                    var angle = testEdge.ComputeBinormal().AngleBetweenInDegrees(rotatedVector);
                    if (angle < 0.01)
                    {
                        return true;
                    }

                }
            }
        }

            // Returns false only when the triangle is non-degenerate and no edge meets such a
            // near-coincident face.
            return false;

        }     

        /// <summary>
        /// This splits the incoming loop into triangle loops that do not have intersecting segments. It may create internal wires.
        /// </summary>
        private IwTArray<IwTArray<IwPolyEdge>> SplitLoopIntoTrianglesAndBulidWires(IwTArray<IwPolyEdge> loop)
        {
            // Adds, Additional Wires for Faces on existing wires.
                        
            var resultLoops = new IwTArray<IwTArray<IwPolyEdge>>();

            // Holds the shortest chord length found by the small-loop search below.
            double shortestLength = double.MaxValue;

            // Index i of the two-edge piece that is cut off: edges i and i+1 plus a chord from the
            // end of edge i+1 back to the start of edge i.
            int startIndexOfShortestEdge = -1;
            IwPolyEdge commonEdge = null;
            
            var workingArray = new IwTArray<IwPolyEdge>();

            // Search for an existing edge between two disconnected parts of the loop.
            for (var i = 0; i < loop.Size; ++i)
            {
                var edgeA = loop[i];
                var edgeB = loop.GetWithWrapAround(i + 1);

                var length = edgeA.StartPoint.DistanceBetween(edgeB.EndPoint);

                // A chord that already exists as an oriented edge from the end of edge i+1 to the
                // start of edge i is reused, and no wire is created; the first such piece in loop
                // order wins.
                edgeB.EndVertex.FindOrientedPolyEdgesBetween(edgeA.StartVertex, workingArray);
                if (workingArray.Size > 0)
                {
                    startIndexOfShortestEdge = i;
                    commonEdge = workingArray[0];
                    break;
                }
            }

            if (commonEdge == null)
            {
                // No existing edge, so we make a new edge.
                double lowestAngle = 0;

                // With five or more edges the cut starts at the edge whose CCW vector makes the
                // largest angle with the previous edge's CW vector; despite its name, lowestAngle
                // holds the largest angle seen so far.
                if (loop.Size >= 5)
                {
                    // Search for the two edges with the greatest interior angle.

                    for (int i = 0; i < loop.Size; i++)
                    {
                        var edgeA = loop[i];
                        var edgeB = loop.GetWithWrapAround(i - 1);

                        var angle = edgeA.CCWVector.AngleBetweenInDegrees(edgeB.CWVector);

                        if (angle > lowestAngle)
                        {
                            lowestAngle = angle;
                        
                            startIndexOfShortestEdge = i;
                        }
                    }
                
                }
                else
                {
                    // Searh for the two closest points on the polygon.

                    for (int i = 0; i < loop.Size / 2; i++)
                    {
                        // For four edges only i = 0 and 1 are tried, since Size / 2 is 2. They
                        // give the two diagonals of the quad: from the end of edge 1 to the start
                        // of edge 0, and from the end of edge 2 to the start of edge 1. The
                        // shorter one is used, and index 2 would repeat the first diagonal.
                        var edgeA = loop[i];
                        var edgeB = loop.GetWithWrapAround(i + 1);

                        var length = edgeA.StartPoint.DistanceBetween(edgeB.EndPoint);

                        if (length < shortestLength)
                        {
                            shortestLength = length;
                            startIndexOfShortestEdge = i;
                        }
                    }
                }

                var shortEdge = loop[startIndexOfShortestEdge];
                var nextEdge = loop.GetWithWrapAround(startIndexOfShortestEdge + 1);

                // A chord crossing an existing face ends the whole split with null; no other index
                // is tried.
                if (DoesAnyFaceIntersectSegment(nextEdge.EndVertex, shortEdge.StartVertex))
                {

                    // If there is some issue with the index of the edge
                    // we can try again with a new edge.
                    return null;
                }

                if (nextEdge.EndVertex == shortEdge.StartVertex)
                {
                    IwAssert.Fails();
                }

                // The wire runs from nextEdge's end to shortEdge's start, the same direction as a
                // reused edge, so both branches close newLoopA in order. It is also put into the
                // edge tree so later searches can find it.
                Poly.CreateWireEdge(nextEdge.EndPoint, shortEdge.StartPoint, nextEdge.EndVertex, shortEdge.StartVertex, out IwPolyEdge wireEdge, out _);

                AddEdgeToEdgeTree(wireEdge);
                
                commonEdge = wireEdge;
            }

            if (commonEdge != null)
            {
                // start by making a new loop
                var newLoopA = new IwTArray<IwPolyEdge>();

                // newLoopA is the cut-off triangle: edge i, edge i+1, then the chord.
                newLoopA.Add(loop[startIndexOfShortestEdge]);
                newLoopA.Add(loop.GetWithWrapAround(startIndexOfShortestEdge + 1));
                newLoopA.Add(commonEdge);

                var newLoopB = new IwTArray<IwPolyEdge>();

                // newLoopB starts with the chord's mate, running the other way, and then takes the
                // remaining Size - 2 edges from i+2 onward, so it has Size - 1 edges. Example: a
                // five-edge loop cut at i = 1 gives A = e1, e2, chord and B = chord mate, e3, e4,
                // e0.
                newLoopB.Add(commonEdge.Mate);

                for (var part = 2; part < loop.Size; ++part)
                {
                    newLoopB.Add(loop.GetWithWrapAround(startIndexOfShortestEdge + part));
                }

                resultLoops.Add(newLoopA);

                // A newLoopB of four or more edges is split again; each level removes one edge
                // until a triangle is left.
                if (newLoopB.Size == 3)
                {
                    resultLoops.Add(newLoopB);
                }
                else
                {
                    var newLoopsB = SplitLoopIntoTrianglesAndBulidWires(newLoopB);
                    // A null from the inner split is not passed up; only the triangles cut off
                    // before that point are returned.
                    if (newLoopsB == null)
                    {
                        return resultLoops;
                    }

                    foreach (var newLoop in newLoopsB)
                    {
                        resultLoops.Add(newLoop);
                    }
                }

            }

            return resultLoops;
        }

        public void DrawConnectedFaces(IwPolyFace face, int numRings = 10)
        {
            // Clears the display and dumps the whole brep. It then draws in cyan the loops of the
            // faces TraverseNonManifoldShell returns from the given face with numRings as its
            // limit, and finally dumps that face in red and shows the result.
            Gfx.Erase();

            face.PolyBrep.Dump();

            var dfsFaces = face.PolyBrep.TraverseNonManifoldShell(face, numRings);

            Gfx.Cyan();
            foreach (var dfsFace in dfsFaces)
            {
                dfsFace.DrawLoops();
            }

            Gfx.Red();
            face.Dump();
            Gfx.Show(false);
        }
    }
}
