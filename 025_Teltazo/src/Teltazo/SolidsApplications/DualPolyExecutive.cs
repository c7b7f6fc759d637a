/*
 * Builds a quad mesh from a polygon solid, cleans up its vertex valences, and rebuilds polygons
 * from it. CreateDualMesh tags each copied original vertex with UserIndex1 = 1 and each
 * face-centroid vertex with -1, then makes one quad per manifold or lamina edge.
 * CreatePolyFromDual reads those tags back: it keeps the vertices tagged 1 and builds one face
 * from the ring of quads around each vertex tagged -1. Between the two, CleanUpDualMesh rewrites
 * valence patterns through CollapseFace, EdgeSplit and the Move and Split helpers built on them,
 * several of which set UserIndex1 on the vertices they create or move. CollapseFace, EdgeSplit and
 * SplitValence6 each end by smoothing four vertex rings around a changed vertex against the given
 * IwMesh.
 */
namespace Teltazo.SolidsApplications
{
    using System.Collections.Generic;
    using SolidsSharp.Mesh;
    using SolidsSharp.Surface;
    using SolidsSharp.Polygon;
    using SolidsSharp.Core;
    using System;
    using System.Linq;

    /// <summary>
    /// Functions for creating a polygonal representation of the dual of a solid.
    /// </summary>
    public class DualPolyExecutive : IwAObject
    {
        /// <summary>
        /// Precondition: the walk around each -1 vertex stops only when it gets back to its first
        /// edge, so the fan of faces there must be closed. Every corner it reaches must carry tag
        /// 1, or the dictionary lookup throws KeyNotFoundException.
        /// </summary>
        public static IwPolyBrep CreatePolyFromDual(IwPolyBrep dualPoly)
        {
            IwPolyBrep generatedPoly = new IwPolyBrep(dualPoly.Tolerance);
            Dictionary<IwPolyVertex, IwPolyVertex> original_to_generated_vertex =
                new Dictionary<IwPolyVertex, IwPolyVertex>();

            IwTArray<IwPolyVertex> polyVertices = dualPoly.GetPolyVertices();
            foreach (IwPolyVertex dualVertex in polyVertices)
            {
                // Only vertices tagged 1 become output vertices; the -1 vertices are not copied
                // and serve below as seeds, one per output face.
                if (dualVertex.UserIndex1 == 1)
                {
                    IwPolyVertex generatedVertex = new IwPolyVertex(dualVertex.Point, dualPoly.Tolerance);
                    generatedPoly.VertexListHead.PostInsert(generatedVertex);
                    // Maps each kept dual vertex to its copy, so the face-building loop below can
                    // translate the corners it finds.
                    original_to_generated_vertex.Add(dualVertex, generatedVertex);
                }
            }

            IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> isolatedFacePolyEdges = new IwTArray<IwPolyEdge>();
            IwPolyEdge newEdge = null;
            IwPolyVertex polyVertex2 = null;
            foreach (IwPolyVertex dualVertex in polyVertices)
            {
                if (dualVertex.UserIndex1 == -1)
                {
                    new IwPolyFace(dualPoly.Tolerance, generatedPoly, null, null).StartEdgeLoop(out IwPolyLoop generated_poly_loop);
                    dualVertex.GetStartingPolyEdges(startingPolyEdges);
                    isolatedFacePolyEdges.ReSet();
                    // Seeds the walk with one edge leaving the -1 vertex. startingPolyEdges and
                    // isolatedFacePolyEdges are reused and refilled for each vertex.
                    isolatedFacePolyEdges.Add(startingPolyEdges.FirstElement);
                    while (true)
                    {
                        // The CW neighbour of an edge leaving the vertex ends at it, and that
                        // edge's Radial leaves the vertex again in the next face. With four quads
                        // around a centre, four edges are collected and the fifth step returns to
                        // the first, ending the loop.
                        IwPolyEdge nextEdge = isolatedFacePolyEdges.LastElement.CWPolyEdge.Radial;
                        if (nextEdge == isolatedFacePolyEdges.FirstElement)
                        {
                            break;
                        }
                        isolatedFacePolyEdges.Add(nextEdge);
                    }
                    IwVector3d point1 = isolatedFacePolyEdges.FirstElement.EndVertex.Point;
                    IwPolyVertex polyVertex1 = isolatedFacePolyEdges.FirstElement.EndVertex;
                    foreach (IwPolyEdge dualEdge in isolatedFacePolyEdges)
                    {
                        IwPolyVertex v1 = original_to_generated_vertex[dualEdge.EndVertex];
                        // In a quad laid out as in CreateDualMesh (start s, centre c, end e,
                        // fourth corner b), the edge c->e gives v1 = e, and two CCW steps reach
                        // b->s, so v2 = s. Each quad thus gives back its original edge between s
                        // and e.
                        IwPolyVertex v2 = original_to_generated_vertex[dualEdge.CCWPolyEdge.CCWPolyEdge.EndVertex];
                        generated_poly_loop.AddEdge(dualPoly.Tolerance, v1.Point, v2.Point, v1, v2, generatedPoly,
                            ref newEdge, ref point1, polyVertex1, ref polyVertex2);
                    }
                    generated_poly_loop.FinishEdgeLoop(generatedPoly, isolatedFacePolyEdges.FirstElement.EndVertex.Point);
                    generated_poly_loop.Orientation = IwOrientationType.Forward;
                }
            }

            generatedPoly.SewWithTopologyOnly(generatedPoly.GetPolyEdges(), generatedPoly.Tolerance, true, false, 0d,
                out bool succeeded, out int numMissingRadials);
            return generatedPoly;
        }

        /// <summary>
        /// Output vertices: one copy per original vertex, one centroid per face, and one mirrored
        /// point per lamina edge. Each lamina edge, and each radial pair of a manifold edge, yields
        /// one quad.
        /// </summary>
        public static IwPolyBrep CreateDualMesh(IwPolyBrep origPolyBrep)
        {
            IwPolyBrep generatedPoly = new IwPolyBrep(origPolyBrep.Tolerance);
            Dictionary<IwPolyFace, IwPolyVertex> original_face_to_new_vertex =
                new Dictionary<IwPolyFace, IwPolyVertex>();
            Dictionary<IwPolyVertex, IwPolyVertex> original_to_generated_vertex =
                new Dictionary<IwPolyVertex, IwPolyVertex>();
            Dictionary<IwPolyEdge, IwPolyVertex> original_edge_to_new_vertex = new Dictionary<IwPolyEdge, IwPolyVertex>();

            IwTArray<IwPolyFace> origPolyFaces = origPolyBrep.GetPolyFaces();
            foreach (IwPolyVertex origVertex in origPolyBrep.GetPolyVertices())
            {
                IwPolyVertex generatedVertex = new IwPolyVertex(origVertex.Point, generatedPoly.Tolerance);
                generatedPoly.VertexListHead.PostInsert(generatedVertex);
                original_to_generated_vertex.Add(origVertex, generatedVertex);
                // Tag 1 marks an original vertex, the only kind CreatePolyFromDual keeps. The
                // frozen flag is carried over because the first pass of CleanUpDualMesh won't
                // collapse a quad at a frozen corner.
                generatedVertex.UserIndex1 = 1;
                generatedVertex.IsFrozen = origVertex.IsFrozen;
            }

            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            foreach (IwPolyFace origFace in origPolyFaces)
            {
                origFace.GetPolyVertices(polyVertices);
                IwVector3d pointSum = IwVector3d.Zero;
                foreach (IwPolyVertex origVertex in polyVertices)
                {
                    pointSum += origVertex.Point;
                }
                // Plain average of the face's corners; for example, the square (0,0,0), (2,0,0),
                // (2,2,0), (0,2,0) gives (1,1,0).
                pointSum /= polyVertices.Size;
                IwPolyVertex generatedVertex = new IwPolyVertex(pointSum, generatedPoly.Tolerance);
                generatedPoly.VertexListHead.PostInsert(generatedVertex);
                original_face_to_new_vertex.Add(origFace, generatedVertex);
                // Tag -1 marks a face centre; CreatePolyFromDual builds one face around each such
                // vertex.
                generatedVertex.UserIndex1 = -1;
            }

            IwTArray<IwPolyEdge> origPolyEdges = origPolyBrep.GetPolyEdges();
            // Records edges already used, so the two radial sides of a manifold edge produce a
            // single quad.
            HashSet<IwPolyEdge> consideredEdges = new HashSet<IwPolyEdge>();
            IwPolyEdge newEdge = null;
            IwPolyVertex polyVertex2 = null;
            foreach (IwPolyEdge origEdge in origPolyEdges)
            {
                if (!consideredEdges.Contains(origEdge))
                {
                    consideredEdges.Add(origEdge);
                    // Edges that are neither lamina nor manifold get no quad.
                    if (origEdge.IsLamina() || origEdge.IsManifold())
                    {
                        new IwPolyFace(generatedPoly.Tolerance, generatedPoly, null, null).StartEdgeLoop(out IwPolyLoop generated_poly_loop);
                        IwPolyVertex startVert = original_to_generated_vertex[origEdge.StartVertex];
                        IwPolyVertex endVert = original_to_generated_vertex[origEdge.EndVertex];
                        IwPolyVertex oldFaceVert = original_face_to_new_vertex[origEdge.PolyFace];
                        IwPolyVertex newBoundaryVert = null;
                        if (origEdge.IsLamina())
                        {
                            IwVector3d basevec = (startVert.Point + endVert.Point) / 2;
                            IwVector3d vec = oldFaceVert.Point - basevec;
                            // Mirrors the face centroid through the edge midpoint to get 2·mid −
                            // centroid. For example, start (0,0,0), end (2,0,0) and centroid
                            // (1,1,0) give mid (1,0,0), vec (0,1,0) and the new point (1,−1,0).
                            newBoundaryVert = new IwPolyVertex(basevec - vec, generatedPoly.Tolerance);
                            generatedPoly.VertexListHead.PostInsert(newBoundaryVert);
                            original_edge_to_new_vertex.Add(origEdge, newBoundaryVert);
                        }
                        else
                        {
                            // For a manifold edge, the fourth corner is the centroid of the face
                            // across the edge.
                            newBoundaryVert = original_face_to_new_vertex[origEdge.Radial.PolyFace];
                            // Marking the radial as considered stops the outer loop from building
                            // the same quad again when it reaches the radial.
                            consideredEdges.Add(origEdge.Radial);
                        }

                        IwVector3d point1 = startVert.Point;
                        // The quad runs start, own-face centroid, end, fourth corner and back to
                        // start. The original edge is one diagonal of the quad, and the two
                        // centroids form the other.
                        generated_poly_loop.AddEdge(generatedPoly.Tolerance, startVert.Point, oldFaceVert.Point, startVert, oldFaceVert, generatedPoly, ref newEdge, ref point1, startVert, ref polyVertex2);
                        generated_poly_loop.AddEdge(generatedPoly.Tolerance, oldFaceVert.Point, endVert.Point, oldFaceVert, endVert, generatedPoly, ref newEdge, ref point1, startVert, ref polyVertex2);
                        generated_poly_loop.AddEdge(generatedPoly.Tolerance, endVert.Point, newBoundaryVert.Point, endVert, newBoundaryVert, generatedPoly, ref newEdge, ref point1, startVert, ref polyVertex2);
                        generated_poly_loop.AddEdge(generatedPoly.Tolerance, newBoundaryVert.Point, startVert.Point, newBoundaryVert, startVert, generatedPoly, ref newEdge, ref point1, startVert, ref polyVertex2);
                        generated_poly_loop.FinishEdgeLoop(generatedPoly, startVert.Point);
                        generated_poly_loop.Orientation = IwOrientationType.Forward;
                    }
                }
            }

            generatedPoly.SewWithTopologyOnly(generatedPoly.GetPolyEdges(), generatedPoly.Tolerance, true, false, 0d,
                out bool succeeded, out int numMissingRadials);
            return generatedPoly;
        }

        /// <summary>
        /// Two passes, each over the face list as it stands when that pass begins. The first collapses quads whose
        /// opposite corners both have valence 3 and are neither lamina nor frozen. The second
        /// handles 5-4-5-4 quads next to valence-3 vertices.
        /// </summary>
        public static void CleanUpDualMesh(IwPolyBrep dualPoly, IwMesh mesh)
        {
            IwTArray<IwPolyFace> polyFaces = dualPoly.GetPolyFaces();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace face in polyFaces)
            {
                // polyEdges is one array, refilled for each face.
                face.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge edge in polyEdges)
                {
                    if (edge.StartVertex.ComputeValence() == 3 && !edge.StartVertex.IsLaminaVertex())
                    {
                        // Two CCW steps from an edge reach the opposite corner of a quad, so this
                        // test pairs opposite corners.
                        IwPolyEdge skipEdge = edge.CCWPolyEdge.CCWPolyEdge;
                        if (skipEdge.StartVertex.ComputeValence() == 3 && !skipEdge.StartVertex.IsLaminaVertex() && !edge.StartVertex.IsFrozen && !skipEdge.StartVertex.IsFrozen)
                        {
                            // Merges the two valence-3 corners at their midpoint. The break then
                            // moves on to the next face, because this face's edge list no longer
                            // matches the mesh.
                            CollapseFace(dualPoly, mesh, edge, out IwPolyEdge _);
                            break;
                        }
                    }
                }
            }
            polyFaces = dualPoly.GetPolyFaces();
            foreach (IwPolyFace face in polyFaces)
            {
                face.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge edge in polyEdges)
                {
                    // Matches a quad whose corners, going CCW from the start of edge, have
                    // valences 5, 4, 5, 4, with neither valence-5 corner on the boundary.
                    if (edge.StartVertex.ComputeValence() == 5 && !edge.StartVertex.IsLaminaVertex() &&
                        edge.CCWPolyEdge.StartVertex.ComputeValence() == 4 && edge.CCWPolyEdge.CCWPolyEdge.StartVertex.ComputeValence() == 5 &&
                        !edge.CCWPolyEdge.CCWPolyEdge.StartVertex.IsLaminaVertex() && edge.CWPolyEdge.StartVertex.ComputeValence() == 4)
                    {
                        IwPolyEdge skipEdge = edge.Radial.CCWPolyEdge.Radial.CCWPolyEdge;
                        // Both target edges are found by walking across radials from the two
                        // valence-5 corners. They are taken before any change, because the calls
                        // below rewire the links these walks follow.
                        IwPolyEdge edgeToCollapse = edge.CCWPolyEdge.CCWPolyEdge.Radial.CCWPolyEdge.Radial.CCWPolyEdge;
                        if (skipEdge.EndVertex.ComputeValence() == 3 && edgeToCollapse.EndVertex.ComputeValence() == 3)
                        {
                            MoveUpAwayFromTVertex(dualPoly, mesh, skipEdge, out IwPolyEdge _);
                            // Between the two moves, the end vertex of edge is tagged 1 so that
                            // CreatePolyFromDual keeps it as an output vertex.
                            edge.EndVertex.UserIndex1 = 1;
                            MoveUpAwayFromTVertex(dualPoly, mesh, edgeToCollapse, out IwPolyEdge skip);
                            // When the second move yields a five-three edge, the face on its
                            // radial side is collapsed as well.
                            if (skip != null)
                            {
                                CollapseFace(dualPoly, mesh, skip.Radial, out IwPolyEdge _);
                            }
                            break;
                        }
                        else
                        {
                            // When either end vertex is not valence 3, this tries the same pattern
                            // reached through CW steps instead.
                            IwPolyEdge skipEdge2 = edge;
                            IwPolyEdge skipEdge3 = edge.CCWPolyEdge.CCWPolyEdge;
                            IwPolyEdge edgeToCollapse2 = skipEdge2.CWPolyEdge.Radial.CWPolyEdge.Radial;
                            if (edgeToCollapse2.EndVertex.ComputeValence() == 3 && skipEdge3.CWPolyEdge.Radial.CWPolyEdge.Radial.EndVertex.ComputeValence() == 3)
                            {
                                MoveTVertexRight(dualPoly, mesh, edgeToCollapse2, out IwPolyEdge splitResult);
                                // SplitValence6 runs only when the move leaves a valence-6 vertex
                                // at the start of the result. Otherwise the inner loop goes on to
                                // this face's next edge, now on the changed mesh.
                                if (splitResult != null && splitResult.StartVertex.ComputeValence() == 6)
                                {
                                    IwPolyEdge sixThree2 = splitResult.CWPolyEdge.Radial.CWPolyEdge.Radial.CWPolyEdge.Radial;
                                    SplitValence6(dualPoly, mesh, splitResult, sixThree2);
                                    break;
                                }
                            }
                        }
                    }    
                }
            }
        }

        /// <summary>
        /// Splits the edge, then smooths the surrounding vertices.
        /// </summary>
        public static void SplitValence6(IwPolyBrep dualPoly, IwMesh mesh, IwPolyEdge sixThree1, IwPolyEdge sixThree2)
        {
            IwPolyFace face1 = sixThree1.PolyFace;
            IwPolyEdge collapseAgain = sixThree1.CWPolyEdge.Radial;
            // Both edges are taken before the split, while the CW/Radial walk from sixThree1 still
            // reaches them.
            IwPolyEdge nextCollapse = collapseAgain.CWPolyEdge.Radial;
            IwVector3d point1 = collapseAgain.Evaluate(0.5);
            dualPoly.MakeVertexSplitPolyEdge(collapseAgain, point1, true, out IwPolyEdge newPolyEdge, out IwPolyVertex newVertex);
            // Tag -1 makes the new midpoint vertex a face centre for CreatePolyFromDual.
            newVertex.UserIndex1 = -1;
            face1.MakeManifoldEdge(sixThree1.CCWPolyEdge, collapseAgain.Radial, false, out IwPolyEdge newPolyEdge2, out IwPolyLoop polyLoop1, out IwPolyFace createdFace1, false);
            newPolyEdge.PolyFace.MakeManifoldEdge(newPolyEdge, newPolyEdge.CWPolyEdge.CWPolyEdge, false, out IwPolyEdge newPolyEdge3, out IwPolyLoop polyLoop2, out IwPolyFace createdFace2, false);
            IwTArray<IwPolyEdge> nextEdges = new IwTArray<IwPolyEdge> {collapseAgain, nextCollapse};
            // Drops the two captured edges once the new manifold edges are in place.
            dualPoly.RemoveEdges(nextEdges);
            IwPolyEdge last62 = sixThree2.Radial; 
            last62.PolyFace.MakeManifoldEdge(last62, last62.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, false,
                out IwPolyEdge newPolyEdge4, out IwPolyLoop _, out IwPolyFace _, false);
            IwTArray<IwPolyVertex> vertsToSmooth = new IwTArray<IwPolyVertex>();
            newVertex.GetAdjacentVertexRings(4, vertsToSmooth);
            // Smooths four rings of neighbours around the new vertex against mesh, passing 5 and
            // 0.5 as the smoothing parameters.
            dualPoly.SmoothVertices(vertsToSmooth, null, 5, 0.5, mesh);
        }

        public static void MoveUpTowardTVertex(IwPolyBrep dualPoly, IwMesh mesh, IwPolyEdge fiveThreeEdge, out IwPolyEdge newFiveThreeResult)
        {
            CollapseFace(dualPoly, mesh, fiveThreeEdge.CCWPolyEdge, out IwPolyEdge outputEdge);
            // The second collapse works on the radial side of the five-three edge that the first
            // collapse returns, so the first collapse is expected to yield one.
            CollapseFace(dualPoly, mesh, outputEdge.Radial, out newFiveThreeResult);
            newFiveThreeResult.StartVertex.UserIndex1 = -1;
            // The start of the result is tagged as a face centre (-1) and its end as an original
            // vertex (1), the tags CreatePolyFromDual reads.
            newFiveThreeResult.EndVertex.UserIndex1 = 1;
        }
        
        /// <summary>
        /// Moves a five-three edge toward a t-vertex, so that the five becomes a t-vertex and the three of the
        /// other moves. New five-three result is the other five-three edge created.
        /// In case we want the chain of them moving.
        /// Uses splitting with smoothing.
        /// </summary>
        public static void MoveTVertexLeft(IwPolyBrep dualPoly, IwMesh mesh, IwPolyEdge fiveThreeEdge, out IwPolyEdge newFiveThreeResult)
        {
            EdgeSplit(dualPoly, mesh, fiveThreeEdge.CWPolyEdge.Radial, out IwPolyEdge splitResult);
            CollapseFace(dualPoly, mesh, splitResult.CCWPolyEdge, out newFiveThreeResult);
            newFiveThreeResult.StartVertex.UserIndex1 = -1;
            newFiveThreeResult.EndVertex.UserIndex1 = 1;
        }

        public static void MoveTVertexRight(IwPolyBrep dualPoly, IwMesh mesh, IwPolyEdge fiveThreeEdge, out IwPolyEdge newFiveThreeResult)
        {
            // The split starts from the edge after the radial of the five-three edge. A null
            // result means no five-three edge was formed, so the method returns null without
            // collapsing.
            EdgeSplit(dualPoly, mesh, fiveThreeEdge.Radial.CCWPolyEdge, out IwPolyEdge splitResult);
            if (splitResult == null)
            {
                newFiveThreeResult = null;
                return;
            }
            CollapseFace(dualPoly, mesh, splitResult.Radial, out newFiveThreeResult);
            if (newFiveThreeResult != null)
            {
                newFiveThreeResult.StartVertex.UserIndex1 = -1;
                newFiveThreeResult.EndVertex.UserIndex1 = 1;
            }
        }

        public static void MoveUpAwayFromTVertex(IwPolyBrep dualPoly, IwMesh mesh, IwPolyEdge fiveThreeEdge, out IwPolyEdge newFiveThreeResult)
        {
            // IwAssert.Fails reports an input five-three edge that is missing, or that lacks a
            // radial on its CCW neighbour.
            if (fiveThreeEdge == null || fiveThreeEdge.CCWPolyEdge.Radial == null)
            {
                IwAssert.Fails();
            }
            EdgeSplit(dualPoly, mesh, fiveThreeEdge.CWPolyEdge.Radial, out IwPolyEdge splitResult);
            if (splitResult == null)
            {
                IwAssert.Fails();
            }
            // The second split starts from the edge after the radial of the first split's result,
            // continuing the move one more step.
            EdgeSplit(dualPoly, mesh, splitResult.Radial.CCWPolyEdge, out newFiveThreeResult);
        }

        public static void EdgeSplit(IwPolyBrep polyBrep, IwMesh mesh, IwPolyEdge edgeLeavingSplitVertex, out IwPolyEdge newFiveThreeEdge)
        {
            newFiveThreeEdge = null;
            IwPolyEdge edgeToSplit = edgeLeavingSplitVertex;
            // The new midpoint vertex inherits the start vertex's tag, so it counts on the same
            // side (original or centre) for CreatePolyFromDual.
            int originalVertexUserIndex = edgeToSplit.StartVertex.UserIndex1;
            IwPolyEdge radial = edgeToSplit.Radial;
            IwPolyEdge skipEdge1 = radial.CCWPolyEdge;
            // The radial, its CCW neighbour and the CW neighbour are captured before the split,
            // which changes the face's edge links.
            IwPolyEdge edgeAfterSplit = edgeToSplit.CWPolyEdge;
            IwVector3d midpoint = edgeToSplit.Evaluate(0.5);
            polyBrep.MakeVertexSplitPolyEdge(edgeToSplit, midpoint, true, out IwPolyEdge newPolyEdge, out IwPolyVertex newVertex);
            newVertex.UserIndex1 = originalVertexUserIndex;
            // Cuts each face touching the split edge with a new manifold edge, one on this side
            // and one on the radial side.
            edgeToSplit.PolyFace.MakeManifoldEdge(edgeAfterSplit, edgeToSplit.CCWPolyEdge, false, out IwPolyEdge manifold1, out IwPolyLoop polyLoop1, out IwPolyFace createdFace1, false);
            radial.PolyFace.MakeManifoldEdge(skipEdge1.CCWPolyEdge, skipEdge1.CWPolyEdge, false, out IwPolyEdge manifold2, out polyLoop1, out createdFace1, false);
            
            // Merges the pair of faces joined by the edge after edgeAfterSplit, counting them as
            // coplanar.
            polyBrep.RemoveEdgeBetweenCoplanarFaces(edgeAfterSplit.CCWPolyEdge, true, null);

            IwTArray<IwPolyVertex> vertsToSmooth = new IwTArray<IwPolyVertex>();
            // The rings are gathered before the valence checks, around the start of the first new
            // edge.
            manifold1.StartVertex.GetAdjacentVertexRings(4, vertsToSmooth);
            if (manifold2.StartVertex.ComputeValence() == 5 && manifold2.EndVertex.ComputeValence() == 3)
            {
                newFiveThreeEdge = manifold2;
            }
            else if (manifold2.StartVertex.ComputeValence() == 3 && manifold2.EndVertex.ComputeValence() == 5)
            {
                newFiveThreeEdge = manifold2.Radial;
            }
            // Checked after manifold2, so a five-three match on manifold1 overrides it. Either
            // match is turned so that its start has valence 5 and its end valence 3.
            if (manifold1.StartVertex.ComputeValence() == 5 && manifold1.EndVertex.ComputeValence() == 3)
            {
                newFiveThreeEdge = manifold1;
            }
            else if (manifold1.StartVertex.ComputeValence() == 3 && manifold1.EndVertex.ComputeValence() == 5)
            {
                newFiveThreeEdge = manifold1.Radial;
            }
            if (newFiveThreeEdge != null)
            {
                // Moves the valence-3 end b to the midpoint of the corners opposite b in the two
                // quads sharing the edge. For a→b in quad a,b,c,d and b→a in quad b,a,e,f, these
                // are d and e, whichever way CCW turns.
                newFiveThreeEdge.EndVertex.Point = (newFiveThreeEdge.CCWPolyEdge.CCWPolyEdge.EndPoint +
                                                    newFiveThreeEdge.Radial.CWPolyEdge.CWPolyEdge.StartPoint) / 2;
            }
            polyBrep.SmoothVertices(vertsToSmooth, null, 5, 0.5, mesh);
        }

        public static void CollapseFace(IwPolyBrep polyBrep, IwMesh mesh, IwPolyEdge edgeStartCollapse, out IwPolyEdge newFiveThreeEdge)
        {
            IwPolyVertex endVert1 = edgeStartCollapse.StartVertex;
            // In a quad, two CCW steps reach the corner opposite the start. For corners (0,0,0)
            // and (2,2,0) the merged point is (1,1,0).
            IwPolyVertex endVert2 = edgeStartCollapse.CCWPolyEdge.CCWPolyEdge.StartVertex;
            IwVector3d newPoint = (endVert1.Point + endVert2.Point) / 2;

            IwTArray<IwPolyEdge> polyEdges = edgeStartCollapse.PolyFace.GetPolyEdges();
            for (int i = 0; i < polyEdges.Size; i++)
            {
                // Swapping each edge for its radial keeps edges of the neighbouring faces, which
                // survive the face deletion and are searched for a five-three edge afterwards.
                polyEdges[i] = polyEdges[i].Radial;
            }

            polyBrep.DeletePolyFace(edgeStartCollapse.PolyFace, false, true, true);

            endVert1.Point = newPoint;
            endVert2.Point = newPoint;
            IwTArray<IwPolyVertex> vertArray = new IwTArray<IwPolyVertex>();
            vertArray.Add(endVert1);
            vertArray.Add(endVert2);
            // Both corners now share newPoint, and sewing merges them into one vertex.
            polyBrep.SewVertices(vertArray, polyBrep.Tolerance, true, out int missingRadials);
            if (endVert1.FirstPolyEdge == null)
            {
                // A vertex left with no edges was merged away, so the survivor is whichever vertex
                // still has edges.
                endVert1 = endVert2; // point we keep is now the first one
            }

            // Get new edge after moving point, to decide if it's a 5-3 edge (there's no guarantees)
            newFiveThreeEdge = null;
            foreach (IwPolyEdge edge in polyEdges)
            {
                // Unlike EdgeSplit, this accepts a start valence of 5 or more, and the first match
                // found wins.
                if (edge.StartVertex.ComputeValence() >= 5 && edge.EndVertex.ComputeValence() == 3)
                {
                    newFiveThreeEdge = edge;
                    break;
                }
            }

            if (newFiveThreeEdge != null)
            {
                // Same repositioning as in EdgeSplit: the valence-3 end moves to the midpoint of
                // its opposite corners in the two adjacent quads.
                newFiveThreeEdge.EndVertex.Point = (newFiveThreeEdge.CCWPolyEdge.CCWPolyEdge.EndPoint +
                                                    newFiveThreeEdge.Radial.CWPolyEdge.CWPolyEdge.StartPoint) / 2;
            }
            IwTArray<IwPolyVertex> vertsToSmooth = new IwTArray<IwPolyVertex>();
            // Smooths four rings around the surviving merged vertex.
            endVert1.GetAdjacentVertexRings(4, vertsToSmooth);
            polyBrep.SmoothVertices(vertsToSmooth, null, 5, 0.5, mesh);
        }
    }
}
