/*
 * Cleans up a polygonal brep produced by quad-wrapping a triangle mesh, turning leftover triangles
 * and odd faces into quads and five-sided faces with a near-flat valence 3 corner (a T corner).
 * CleanUpAfterQuadWrapWithCurvature runs a fixed sequence of static passes on the same IwPolyBrep,
 * and the IwMesh serves as the reference surface that moved or new vertices are projected back
 * onto. Most passes delete and create edges as they go, so loops check IsDisposed and re-read face
 * side counts before acting on an edge. T corners are found repeatedly, extended across the side
 * opposite them into the next quad, and the vertices around them are then smoothed with
 * Smooth5Sided. Two passes run their read-only checks in parallel and apply topology changes
 * afterward on one thread. FixTrianglesOnBoundaries and MakeCreaseVerticesAtCorners are separate
 * entry points for boundary work and for crease weights.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>
    /// Holds only static passes and an empty constructor, so the passes share no state apart from
    /// the IwPolyBrep and IwMesh handed to each call.
    /// </summary>
    public class IwQuadWrapCleanup
    {
        /// <summary>
        /// CleanUpAfterQuadWrap
        /// 
        /// Assumes that it will be called on a polybrep produced by an adaptive 
        /// quad wrap on a triangle mesh
        /// 
        /// </summary>
        public static void FixTrianglesOnBoundaries(IwPolyBrep result, IwMesh mesh)
        {
			// get the first 2 boundaries in the strips

			IwTArray<IwPolyEdge> boundaryEdges = result.GetLaminaEdges();

            // Now the triangles adjacent to boundaries
            foreach (IwPolyEdge boundaryEdge in boundaryEdges)
            {
                // Earlier merges in this pass may have disposed of edges held in this collection.
                if (boundaryEdge.IsDisposed)
                {
                    continue;
                }

                // Only boundary triangles are merged in this pass. quadVertex is the triangle's
                // third corner, read from the inner edge before the removal below changes the
                // loop; that corner is also a corner of the face across the inner edge.
                if (boundaryEdge.PolyFace.GetNumberOfPolyEdges() == 3)
                {
					// remove edge to the next quad
					IwPolyVertex quadVertex = boundaryEdge.CCWPolyEdge.EndVertex;
					// A triangle whose next side is open too (two sides on the boundary) merges
					// with nothing here; it is merged through its other boundary side instead.
					if (!result.RemoveEdgeBetweenCoplanarFaces(boundaryEdge.CCWPolyEdge, true, null))
						continue;

                    // Same object as boundaryEdge; after the merge it still lies on the boundary,
                    // now as a side of the merged face.
                    IwPolyEdge boundaryToFix = boundaryEdge;

                    // Removing the inner edge takes one spoke away from the boundary edge's end
                    // vertex. Only a vertex left with exactly two edges, a kink along the
                    // boundary, is straightened here; any other valence is left for the passes
                    // below.
                    if (boundaryToFix.EndVertex.ComputeValence() != 2)
                    {
                        continue;
                    }

					// Extend the edge to the next quad
					//
					IwVector3d endPnt = IwGeometryUtilities.LineClosestPoint(boundaryToFix.StartPoint, boundaryToFix.CCWVector, quadVertex.Point);
                    // Projects quadVertex onto the line through the boundary edge's start along
                    // its direction, then snaps that point to the mesh. When no mesh point is
                    // found within the brep tolerance, the plain projection is kept.
                    mesh.ClosestPoint(endPnt, result.Tolerance, out bool found, out IwVector3d closestPnt);
                    if (found)
                    {
                        endPnt = closestPnt;
                    }
					// The projected point goes to the start vertex of boundaryToFix, not to the
					// kink at its end; the kink itself is taken out on the next line.
					boundaryToFix.StartVertex.Point = endPnt;

					
                    // Un-splits the edge that follows boundaryToFix, taking out the valence 2
                    // vertex where the two meet, so the merged face loses one side.
                    result.RemoveVertexUnSplitPolyEdge(boundaryToFix.CCWPolyEdge, out _);
                }
            }
            

            // This pass comes after the triangle merges, which can leave such a kink in a
            // five-sided face; it reads the boundary edges the merges left.
            foreach(IwPolyEdge boundaryEdge in result.GetLaminaEdges())
            {
                // GetLaminaEdges is read again for this pass, yet removals made inside this loop
                // can still dispose of edges later in the collection.
                if (boundaryEdge.IsDisposed)
                {
                    continue;
                }
                // A boundary vertex with only two edges has no interior spoke; it is a corner left
                // behind by the merges above.
                if (boundaryEdge.StartVertex.ComputeValence() == 2)
                {
                    IwPolyEdge polyEdgeToFix;

                    // Only handled when the face is five-sided and the previous side is on the
                    // boundary too, so the face has two open sides meeting at this vertex.
                    if (boundaryEdge.PolyFace.GetNumberOfPolyEdges() == 5 && boundaryEdge.CWPolyEdge.IsLamina())
                    {
						// lengthen to meet the next quad
						IwVector3d endPnt = IwGeometryUtilities.LineClosestPoint(boundaryEdge.StartPoint, boundaryEdge.CCWVector, boundaryEdge.CCWPolyEdge.EndPoint);
						// The end of this boundary edge moves along its own line to the point
						// nearest the end of the following edge, lengthening the side toward the
						// next corner.
						boundaryEdge.EndVertex.Point = endPnt;
						// The previous side ends at the kink; its start is the one adjusted next.
						polyEdgeToFix = boundaryEdge.CWPolyEdge;

                        // pnt1 is the start of the side before polyEdgeToFix, projected onto
                        // polyEdgeToFix's own line; it becomes polyEdgeToFix's start, so that
                        // corner lies on the line.
                        IwVector3d pnt1 = IwGeometryUtilities.LineClosestPoint(polyEdgeToFix.StartPoint, polyEdgeToFix.CCWVector, polyEdgeToFix.CWPolyEdge.StartPoint);
                        polyEdgeToFix.StartVertex.Point = pnt1;

						// Un-splits at the kink, the start vertex of boundaryEdge, joining
						// boundaryEdge with the previous side; the face loses one side.
						result.RemoveVertexUnSplitPolyEdge(boundaryEdge, out _);
                    }
                    else
                    {
                        // Any other valence 2 boundary vertex is only reported through IwAssert
                        // and left as it is.
                        IwAssert.Message("Valence 2 Vertex on Boundary");
                    }
                }
            }

            
            // check that there are no 2 valence vertices remaining
            boundaryEdges = result.GetLaminaEdges();
            // Fresh snapshot of the boundary. The last loop below iterates this same array, so its
            // own edits can dispose of entries it has not reached yet, hence the IsDisposed check
            // there.
            foreach (IwPolyEdge boundaryEdge in boundaryEdges)
            {
                if (boundaryEdge.StartVertex.ComputeValence() == 2)
                {
                    // Report only; nothing is changed in this loop.
                    IwAssert.Message("Valence 2 Vertex on Boundary");
                }
            }

            // Looks for a triangle wedged at a boundary vertex between two faces that each have an
            // open side there, and reshapes the corner so the triangle disappears.
            foreach (IwPolyEdge boundaryEdge in boundaryEdges)
            {
                if (boundaryEdge.IsDisposed)
                {
                    continue;
                }
                // poly leaves the boundary edge's end vertex into the interior, within the same
                // face.
                IwPolyEdge poly = boundaryEdge.CCWPolyEdge;

                // Needs a face across poly; the radial half runs back to the boundary vertex.
                if (poly.IsManifold())
                {
                    IwPolyEdge radial = poly.Radial;

                    // radial ends at boundaryEdge's end vertex, call it B, which is on the
                    // boundary. The test asks for a triangle across poly whose other two corners
                    // are interior and whose side leaving B has a face beyond it.
                    if (radial.PolyFace.GetNumberOfPolyEdges() == 3 && radial.EndVertex.IsLaminaVertex() &&
                        !radial.StartVertex.IsLaminaVertex() && !radial.CCWPolyEdge.EndVertex.IsLaminaVertex() && radial.CCWPolyEdge.IsManifold())
                    {
                        // radial triangle with one side on a bounary

                        IwPolyEdge edgeOnTriangle = radial.CCWPolyEdge;
                        // edgeOnTriangle runs from B to the triangle's third corner; the next edge
                        // after its radial, edgeOnQuad, leaves B again in the face beyond, so the
                        // triangle sits between two faces at B.
                        IwPolyEdge edgeOnQuad = edgeOnTriangle.Radial.CCWPolyEdge;

                        // Proceeds only when edgeOnQuad is on the boundary, so both faces around
                        // the triangle have open sides at B.
                        if (edgeOnQuad.IsLamina())
                        {
                            // Candidate position for B: the triangle's interior corner
                            // radial.StartPoint projected onto the boundary edge's line and onto
                            // edgeOnQuad's line; the nearer projection wins, e.g. distances 0.4
                            // and 0.7 keep the first.
                            IwVector3d endPnt = IwGeometryUtilities.LineClosestPoint(boundaryEdge.StartPoint, boundaryEdge.CCWVector, radial.StartPoint);

                            IwVector3d newPnt = IwGeometryUtilities.LineClosestPoint(edgeOnQuad.StartPoint, edgeOnQuad.CCWVector, radial.StartPoint);
                            if (newPnt.DistanceBetween(radial.StartPoint) < endPnt.DistanceBetween(radial.StartPoint))
                            {
                                endPnt = newPnt;
                            }

                            // Snapped to the mesh when a closest point is found within the brep
                            // tolerance; otherwise the projection is used.
                            mesh.ClosestPoint(endPnt, result.Tolerance, out bool found, out IwVector3d closestPnt);
                            if (found)
                            {
                                endPnt = closestPnt;
                            }

                            // B moves toward the triangle's interior corner, squeezing the
                            // triangle.
                            boundaryEdge.EndVertex.Point = endPnt;

                            
                            // The same nearer-projection choice for the triangle's third corner,
                            // trying edgeOnQuad's line first and the boundary edge's line second.
                            IwVector3d endPnt2 = IwGeometryUtilities.LineClosestPoint(edgeOnQuad.StartPoint, edgeOnQuad.CCWVector, edgeOnTriangle.EndPoint);

                            IwVector3d newPnt2 = IwGeometryUtilities.LineClosestPoint(boundaryEdge.StartPoint, boundaryEdge.CCWVector, edgeOnTriangle.EndPoint);
                            if (newPnt2.DistanceBetween(edgeOnTriangle.EndPoint) < endPnt2.DistanceBetween(edgeOnTriangle.EndPoint))
                            {
                                endPnt2 = newPnt2;
                            }

                            // Snapped to the mesh in the same way as the first point.
                            mesh.ClosestPoint(endPnt2, result.Tolerance, out found, out closestPnt);
                            if (found)
                            {
                                endPnt2 = closestPnt;
                            }

                            // Read before the removal: edgeToConnect is the triangle's third side,
                            // from its third corner to its interior corner, and it stays in the
                            // merged face.
                            IwPolyEdge edgeToConnect = edgeOnTriangle.CCWPolyEdge;
                            // Merges the triangle into the face beyond edgeOnTriangle.
                            result.RemoveEdgeBetweenCoplanarFaces(edgeOnTriangle, true, null);

                            // Adds a vertex at endPnt2 on the boundary side edgeOnQuad, then cuts
                            // the merged face from the split output's start to the start of
                            // edgeToConnect. MakeManifoldEdge joins the start vertices of its two
                            // edges, which is what the HasEdgeBetweenStartVertices guards before
                            // it elsewhere in this class test.
                            result.MakeVertexSplitPolyEdge(edgeOnQuad, endPnt2, out IwPolyEdge newPoly, out IwPolyVertex newVertex);
                            edgeOnQuad.PolyFace.MakeManifoldEdge(newPoly, edgeToConnect, false, out IwPolyEdge newPoly2, out IwPolyLoop loop, out IwPolyFace oppFace);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// These are corners on the boundaries of strips in order to crease the the boundaries so that divided
        /// strips have extra smooth quads at the seams between bodies
        /// </summary>
        public static void MakeCreaseVerticesAtCorners(IwPolyBrep result, double creaseAngle)
        {
            // Visits every boundary edge; the only change made is a crease weight on vertices.
            var lamEdges = result.GetLaminaEdges();

            var adjacentEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyEdge laminaEdge in lamEdges)
            {
                // Loads the edges leaving this edge's end vertex into one array reused across
                // iterations.
                laminaEdge.EndVertex.GetStartingPolyEdges(adjacentEdges);

                foreach (IwPolyEdge adjacentEdge in adjacentEdges)
                {
                    if (adjacentEdge.IsLamina())
                    {
                        // Compares the directions of two consecutive boundary edges; with
                        // creaseAngle 30, a 90 degree turn marks the shared vertex and a 10 degree
                        // turn does not. Any boundary edge leaving the vertex can trigger it.
                        if (laminaEdge.CCWVector.AngleBetweenInDegrees(adjacentEdge.CCWVector) > creaseAngle)
                        {

                            // Strength 100 is the same value this class puts on crease edge
                            // attributes.
                            laminaEdge.EndVertex.SetSubDCrease(100.0);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// This deals with finding large vertex angles at cusps between quad wrapped pipes
        /// It requires opening up the cusp by either removing faces or moving the mesh so degenerate with collapsing edges
        /// </summary>
        public static void CleanUpAfterQuadWrapWithCurvature(
            IwPolyBrep result,
            IwMesh mesh,
            bool convertTo5Sided,
            double max5SidedAngle = 60.0,
            int maxLaminaToFill = 30,
            double creaseAngleDeg = 0.0,
            double minEdgeSizeToSplit = 0.0)
        {
            // Times the whole sequence; the elapsed time is shown under the method's name at the
            // end.
            var timer = new HiPerfTimer();
            timer.Start();

            // Diamond quads ringed by triangles are rebuilt before any other pass reads the
            // topology.
            FixStarQuads(result, mesh);
            
            // Merges skinny triangle pairs into a neighbouring quad next, before any crease or
            // T-corner work.
            FixAdjacentSmallAngleTriangles(result, mesh);

            // The crease steps run only for a positive angle; with the default 0 they are skipped
            // and no edge receives a crease here, so later IsSubDCrease checks only see creases
            // already on the brep.
            if (creaseAngleDeg > 0.0)
            {
                // Called twice: each call finds corner vertices from scratch, so the second call
                // sees the diagonals and moved corners left by the first.
                MoveVerticesToEdges(result, mesh);
                MoveVerticesToEdges(result, mesh);

                // Crease marking follows the vertex moves so it reads the final corner positions;
                // most later passes skip crease edges.
                ComputeCreaseEdges(result, mesh, creaseAngleDeg);
            }

            // Both branches start after this extension of five-sided faces whose T corner bends
            // more than 30 degrees from flat.
            Extend5SidedWithLargeTVertexAngle(30.0, result, mesh, out IwTArray<IwPolyEdge> tVertices, minEdgeSizeToSplit);

            var degenFaces = new IwTArray<IwPolyFace>();
            var degenEdges = new IwTArray<IwPolyEdge>();
            // The degenerate-edge threshold is one hundredth of the brep tolerance, e.g. 0.001 for
            // a tolerance of 0.1; edges and faces found are added to the shared arrays.
            result.RemoveDegenerateEdges(result.GetPolyEdges(), result.Tolerance / 100.0, false, false, degenEdges, degenFaces);

            // Without convertTo5Sided the result keeps triangles; the else branch turns them into
            // five-sided faces with T corners.
            if (!convertTo5Sided)
            {
                // Splits quads whose opposite corner normals differ by more than 60 degrees.
                InsertEdgesAtHighAngles(result, mesh, 60.0);

                result.RemoveDegenerateEdges(result.GetPolyEdges(), result.Tolerance / 100.0, false, false, degenEdges, degenFaces);

                result.RemoveDegenerateFaces(360.0);

                // Projects every vertex onto the mesh; degenerate removal is repeated after it
                // because projection can pull vertices together.
                result.DropVertexPointsToMesh(mesh, result.GetPolyVertices(), false);

                result.RemoveDegenerateEdges(result.GetPolyEdges(), result.Tolerance / 100.0, false, false, degenEdges, degenFaces);

                result.RemoveDegenerateFaces(360.0);

                // Valence 2 vertices left by the removals are taken out and duplicate faces
                // deleted before the topology passes.
                result.RemoveValence2VerticesAndDeleteDuplicateFaces();

                // QuadWrap with Curvature
                RemoveFacesAtNonManifoldCorners(result, mesh);

                // Triangle pairs get their better diagonal before quads are formed from them.
                SpinTriangleEdgesToOptimize(result, mesh);

                RemoveFourTrianglesInsideOfQuad(result);

                result.RemoveValence2VerticesAndDeleteDuplicateFaces();
                
                // Removes triangle-pair edges using the wide limits 100 and 30.
                RemoveTriangleEdgesWithWeighting(result, 100.0, 30.0);

                // Closes boundary holes, passing maxLaminaToFill as the size limit.
                FillLaminaHolesWithQuads(result, mesh, maxLaminaToFill);

                FixSkinnyTriangles(result, mesh);

                Fix6SidedAndUpPolygons(result, mesh);

                // Last, spokes are removed at valence 3 vertices surrounded mostly by triangles.
                Fix3ValenceVerticesWith2OrMoreTriangles(result, mesh);
            }
            else
            {
                // Five-sided branch: triangles are merged into five-sided faces, then the faces
                // around T corners are smoothed.
                ConvertTrianglesTo5Sided(result, mesh, minEdgeSizeToSplit, max5SidedAngle);

                Smooth5Sided(result, mesh);

                // A 90 degree limit here, above the 60 used when triangles are kept.
                InsertEdgesAtHighAngles(result, mesh, 90.0);


                result.RemoveDegenerateEdges(result.GetPolyEdges(), result.Tolerance / 100.0, false, false, degenEdges, degenFaces);

                result.RemoveDegenerateFaces(360.0);

                result.DropVertexPointsToMesh(mesh, result.GetPolyVertices(), false);

                result.RemoveDegenerateEdges(result.GetPolyEdges(), result.Tolerance / 100.0, false, false, degenEdges, degenFaces);

                result.RemoveDegenerateFaces(360.0);

                result.RemoveValence2VerticesAndDeleteDuplicateFaces();

                RemoveFacesAtNonManifoldCorners(result, mesh);

                result.RemoveDegenerateFaces(360.0);
                SpinTriangleEdgesToOptimize(result, mesh);

                RemoveFourTrianglesInsideOfQuad(result);

                result.RemoveValence2VerticesAndDeleteDuplicateFaces();

                // Extension of five-sided faces is repeated between the other passes because each
                // pass can create new T corners or disturb old ones.
                FixupFiveSidedByExtensions(result, mesh);

                Extend5SidedWithLargeTVertexAngle(30.0, result, mesh, out IwTArray<IwPolyEdge> tEdges, 0.0);

                // Tighter limits, 45 and 30, than in the other branch.
                RemoveTriangleEdgesWithWeighting(result, 45.0, 30.0);

                FixupFiveSidedByExtensions(result, mesh);

                Fix6SidedAndUpPolygons(result, mesh);

                SmoothOrRemoveFacesThatAreUpdsideDown(result, mesh);
                // Repeats until a full sweep splits nothing: each face with more than five sides
                // goes to a new IwQuadTessellator, and a non-null outFace counts as a change.
                // GetPolyFaces is read again every sweep so new faces are seen.
                bool done = false;
                while (!done)
                {
                    done = true;

                    foreach (IwPolyFace f in result.GetPolyFaces())
                    {
                        if (f.GetNumberOfPolyEdges() > 5)
                        {
                            var quadTessellator = new IwQuadTessellator(1.0, 180.0);
                            quadTessellator.SplitNSidedFace(f, out IwPolyFace outFace);
                            if(outFace != null)
                            {
                                done = false;
                            }
                        }
                    }
                }

                FillLaminaHolesWithQuads(result, mesh, maxLaminaToFill);

                FixSkinnyTriangles(result, mesh);

                // A second, edge-moving conversion for triangles that survived the passes above.
                ConvertTrianglesTo5SidedByEdgeMove(result, mesh, minEdgeSizeToSplit);

                Smooth5Sided(result, mesh);

                // Quads with a valence 3 and a valence 5 corner are merged and refilled with a 45
                // degree limit.
                ConvertValence3And5QuadTo5Sided(result, mesh, 45.0);

                FixupFiveSidedByExtensions(result, mesh);

                ConvertSpecial5SidedsToStandard5Sided(result, mesh, 45.0);

                Fix6SidedAndUpPolygons(result, mesh);

                FixupFiveSidedByExtensions(result, mesh);

                FixAdjacent5Sided(result, mesh);

                Fix6SidedAndUpPolygons(result, mesh);

                FixFiveSidedSharingBaseQuad(result, mesh);

                Fix5SidedWith5SidedBase(result, mesh);

                Fix3ValenceVerticesWith2OrMoreTriangles(result, mesh);


                Fix6SidedAndUpPolygons(result, mesh);

                // Final triangle-edge removal with limits 60 and 45.
                RemoveTriangleEdgesWithWeighting(result, 60.0, 45.0);



                result.RemoveValence2VerticesAndDeleteDuplicateFaces();

                FixSkinnyTriangles(result, mesh);

                result.RemoveDegenerateFaces(360.0);
			}

            timer.ShowAndReStart("CleanUpAfterQuadWrapWithCurvature");
        }

        #region Quad Cleanup Routines

        /// <summary>
        /// At each valence 3 vertex, counts the faces of its non-wire spokes: three or fewer sides
        /// count as a triangle, four as a quad. Two triangles and one quad, or three triangles,
        /// remove all spokes; every other mix is left.
        /// </summary>
        internal static void Fix3ValenceVerticesWith2OrMoreTriangles(IwPolyBrep polyBrep, IwMesh mesh)
        {
            IwTArray<IwPolyVertex> verts = polyBrep.GetPolyVertices();

            var spokePolyEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyVertex v in verts)
            {
                if (v.ComputeValence() == 3)
                {
                    // spokePolyEdges is reused; each vertex loads its own spokes here.
                    v.GetStartingPolyEdges(spokePolyEdges);
                    int numTriangles = 0;
                    int numQuads = 0;

                    foreach (IwPolyEdge polyEdge in spokePolyEdges)
                    {
                        if (polyEdge.IsWire())
                        {
                            continue;
                        }

                        int numPolyEdges = polyEdge.PolyFace.GetNumberOfPolyEdges();
                        if (numPolyEdges <= 3)
                        {
                            numTriangles++;
                        }
                        else if (numPolyEdges == 4)
                        {
                            numQuads++;
                        }
                    }

                    bool remove = false;

                    if (numTriangles == 2 && numQuads == 1)
                    {
                        remove = true;
                    }

                    if (numTriangles == 3)
                    {
                        remove = true;
                    }

                    if (remove)
                    {
                        // Spokes are removed one after another, each acting on the topology left
                        // by the previous removal.
                        foreach (IwPolyEdge polyEdge in spokePolyEdges)
                        {
                            // remove the edges
                            polyBrep.RemoveEdgeBetweenCoplanarFaces(polyEdge, true, null);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Hands the size limit straight to the brep's FillLaminaHoles with fixed flag values.
        /// </summary>
        internal static void FillLaminaHolesWithQuads(IwPolyBrep result, IwMesh mesh, int maxLaminaToFill)
        {
            var polyFaces = new IwTArray<IwPolyFace>();

            result.FillLaminaHoles(maxLaminaToFill, null, null, false, true);
        }


        /// <summary>
        /// Moves corner vertex v onto a mesh path between the mesh face under it and the face under
        /// its most differently oriented neighbour, only when those faces differ by more than 60
        /// degrees and a suitable path point exists. The closest-face searches use a huge maximum
        /// distance, so any face is accepted; v is left as is when a search fails.
        /// </summary>
        internal static void AdjustCornerVertex(IwPolyVertex v, IwMesh mesh, HashSet<IwPolyVertex> cornerVertices)
        {
            // the projection of corner vertices to the mesh can involve large changes
			// but the normals can be greatly improved

			if (!mesh.CanGetClosestPointAndFaceOnMesh(v.Point, 1.7976931348623158e+307, v.Tolerance, out IwVector3d closestPnt, out int closestFaceIndex))
            {
                return;
            }

            // Normal of the mesh face under v, compared against the faces under its neighbours.
            IwVector3d faceNormal = mesh.ComputeFaceNormal(closestFaceIndex);

			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
			v.GetStartingPolyEdges(polyEdges);

            double largestAngle = 0.0;
            IwPolyEdge largestDifferenceEdge = null;

			int meshFaceIndex2 = 0;
			IwVector3d pnt2 = IwVector3d.Zero;
			foreach (IwPolyEdge polyEdge in polyEdges)
            {
                // Boundary spokes and neighbours that are corners themselves are skipped, so
                // corners do not pull on each other here.
                if (!polyEdge.IsManifold() || cornerVertices.Contains(polyEdge.EndVertex))
                {
                    continue;
				}

                if (!mesh.CanGetClosestPointAndFaceOnMesh(polyEdge.EndPoint, 1.7976931348623158e+307, v.Tolerance, out IwVector3d closestPntOn2ndFace, out int meshFaceIndex))
                {
					// A neighbour with no closest face ends the whole method, not just this spoke.
					return;
				}

                // find the angle between faceNormal and the face normal for each of the connected edges
                IwVector3d faceNormal2 = mesh.ComputeFaceNormal(meshFaceIndex);

                double angleBetween = faceNormal2.AngleBetweenInDegrees(faceNormal);
                if (angleBetween > largestAngle)
                {
                    largestAngle = angleBetween;
                    largestDifferenceEdge = polyEdge;
					meshFaceIndex2 = meshFaceIndex;
                    pnt2 = closestPntOn2ndFace;
				}
            }

			// At 60 degrees or less the surfaces under v and its neighbour are taken as one, and v
			// stays where it is.
			if (largestAngle > 60.0)
			{
				// Get a common plane at the corner
				IwVector3d norm1 = v.ComputeAverageNormal(true);
				IwVector3d norm2 = largestDifferenceEdge.EndVertex.ComputeAverageNormal(true);
				// The plane normal is the sum of both vertices' average normals; if they cancel to
				// below the IwMath epsilon there is no plane and the method stops.
				IwVector3d norm3 = norm1 + norm2;
				if (norm3.LengthSquared() < IwMath.ONE_EM_12_SQUARED)
				{
                    IwAssert.Message("Plane normal Length is zero");
					return;
				}
                norm3.UnitizeIfNonZero();
				// Asks the mesh for a path from closestPnt on v's face to pnt2 on the neighbour's
				// face, using the unit normal norm3; null means no path.
				IwMeshPath meshPath = mesh.IntersectFaceToFace(closestFaceIndex, meshFaceIndex2, closestPnt, pnt2, norm3, false);
				if (meshPath == null)
				{
					return;
				}

				bool found = false;
				IwVector3d newPnt = IwVector3d.Zero;

				// Takes the first path segment running within 30 degrees of the spoke toward the
				// neighbour, uses its start point and stops searching. The point is kept only if
				// under half the spoke length from v and over half from the neighbour: spoke
				// length 2, a point 0.8 from v and 1.3 from the neighbour is accepted; 1.1 from v
				// is not.
				for (int i = 0; i < meshPath.m_points.Size - 1; i++)
				{
                    IwVector3d path = meshPath.m_points[i + 1] - meshPath.m_points[i];

                    if (path.AngleBetweenInDegrees(largestDifferenceEdge.CCWVector) < 30.0)
                    {
                        newPnt = meshPath.m_points[i];

						// check if pnt is between bb ends
						double totalLength = largestDifferenceEdge.Length();
                        double len2 = newPnt.DistanceBetween(largestDifferenceEdge.EndPoint);
                        if (newPnt.DistanceBetween(v.Point) < 0.5 * totalLength)
                        {
                            if (len2 > 0.5 * totalLength)
                            {
                                found = true;
                            }
                        }
                        break;
					}
                }

                if (found)
                {
                    v.Point = newPnt;
                }
			}
		}



        /// <summary>
        /// With a rectangular grid, there tends to be a lot of skinny triangles around high 
        /// curvature areas that are being simplified. This tries to find them and move them back towards a quad
        /// </summary>
        internal static void MoveVerticesToEdges(IwPolyBrep result, IwMesh mesh)
        {
            // Marks corner vertices at folded edges, adds diagonals so corners are joined across
            // faces, then moves each corner with AdjustCornerVertex. Normal data is refreshed
            // first so the binormal angles reflect current positions.
            result.UpdateNormalInformation(null);
			// find a max angle around edge and move the vertices to the location if larger than a max value
			IwTArray<IwPolyEdge> edges = result.GetPolyEdges();
            HashSet<IwPolyVertex> cornerVertices = new HashSet<IwPolyVertex>();

            // Estimate corner vertices


            foreach (IwPolyEdge edge in edges)
            {
                if(edge.IsManifold())
                {
                    double binormalAngle = edge.CalculateBinormalAngleInDegrees();

                    // A binormal angle of 180 is flat; an edge bending more than 30 degrees either
                    // way, below 150 or above 210, marks both its vertices as corners.
                    if (binormalAngle > 210.0 || binormalAngle < 150.0)
                    {
                        cornerVertices.Add(edge.StartVertex);
                        cornerVertices.Add(edge.EndVertex);

                    }
                }
            }

            var tVertexEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyVertex v in cornerVertices)
            {
                // Valence 3 corners are T-like; their faces are reshaped so this corner links to
                // other corners.
                if (v.ComputeValence() == 3)
                {
                    v.GetStartingPolyEdges(tVertexEdges);

                    foreach (IwPolyEdge t in tVertexEdges)
                    {
                        int size = t.PolyFace.GetNumberOfPolyEdges();
                        // In a five-sided face, when both neighbours of t's start along the face
                        // are corners, the face is extended to the next quad. Otherwise a diagonal
                        // is cut from t's start to a corner two or three vertices ahead, unless an
                        // edge already joins them.
                        if (size == 5)
                        {
                            if (cornerVertices.Contains(t.EndVertex) && cornerVertices.Contains(t.CWPolyEdge.StartVertex))
                            {
                                ExtendFiveSidedToNextQuad(result, mesh, t, out bool success, out IwPolyEdge newPoly);
                            }
                            else if (cornerVertices.Contains(t.CCWPolyEdge.EndVertex))
                            {
                                if (!HasEdgeBetweenStartVertices(t, t.CCWPolyEdge.CCWPolyEdge))
                                {
                                    t.PolyFace.MakeManifoldEdge(t, t.CCWPolyEdge.CCWPolyEdge, false, out IwPolyEdge newPoly, out IwPolyLoop loop, out IwPolyFace oppFace);
                                }
                            }
                            else if (cornerVertices.Contains(t.CCWPolyEdge.CCWPolyEdge.EndVertex))
                            {
                                if (!HasEdgeBetweenStartVertices(t, t.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge))
                                {
                                    t.PolyFace.MakeManifoldEdge(t, t.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, false, out IwPolyEdge newPoly, out IwPolyLoop loop, out IwPolyFace oppFace);
                                }
                            }
                        }
                        else if(size == 4)
                        {
                            if (cornerVertices.Contains(t.CCWPolyEdge.EndVertex))
                            {
                                if (!HasEdgeBetweenStartVertices(t, t.CCWPolyEdge.CCWPolyEdge))
                                {
                                    t.PolyFace.MakeManifoldEdge(t, t.CCWPolyEdge.CCWPolyEdge, false, out IwPolyEdge newPoly, out IwPolyLoop loop, out IwPolyFace oppFace);
                                }
                            }
                        }
                    }
                }
            }

            // make diagonals at cusps that have different normals on opposite sides

            foreach (IwPolyVertex v in cornerVertices)
            {
				// The same diagonal rule for every corner and every face of more than three sides,
				// joining the corner to the vertex two ahead when that vertex is a corner.
				v.GetStartingPolyEdges(tVertexEdges);

				foreach (IwPolyEdge e in tVertexEdges)
				{
					if (e.PolyFace.GetNumberOfPolyEdges() > 3)
					{
						IwPolyEdge opp = e.CCWPolyEdge.CCWPolyEdge;
                        if (cornerVertices.Contains(opp.StartVertex) && !HasEdgeBetweenStartVertices(e, e.CCWPolyEdge.CCWPolyEdge) && !HasEdgeBetweenStartVertices(e, e.CCWPolyEdge.CCWPolyEdge))
						{
							e.PolyFace.MakeManifoldEdge(e, e.CCWPolyEdge.CCWPolyEdge, false, out IwPolyEdge newPoly, out IwPolyLoop loop, out IwPolyFace oppFace);
						}
                    }
				}
			}


			// Corners are projected last, after all diagonals exist, because AdjustCornerVertex
			// reads the spokes and skips neighbours that are corners.
			foreach (IwPolyVertex v in cornerVertices)
			{
				// move corner vertices to a line on the mesh to get it smooth for
				// normal vectors
				AdjustCornerVertex(v, mesh, cornerVertices);

			}
		}

        /// <summary>
        /// Finds the mesh face nearest each point and reports whether their normals differ by more
        /// than creaseAngleDeg; with 30, normals 45 degrees apart give true and 20 apart give
        /// false. The search's found flags are discarded, so the face indices are used as returned.
        /// </summary>
        internal static bool DoesEdgeCrossCrease(IwVector3d startPnt, IwVector3d endPnt, IwMesh mesh, double creaseAngleDeg)
        {
            mesh.ClosestPointFindFace(startPnt, mesh.Tolerance, null, out _, out _, out _, out int startFaceIndex);
            mesh.ClosestPointFindFace(endPnt, mesh.Tolerance, null, out _, out _, out _, out int endFaceIndex);

            IwVector3d norm1 = mesh.ComputeFaceNormal(startFaceIndex);
            IwVector3d norm2 = mesh.ComputeFaceNormal(endFaceIndex);

            if (norm1.AngleBetweenInDegrees(norm2) > creaseAngleDeg)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts spokes leaving vert that carry a crease; each edge is seen once because only
        /// starting edges are loaded.
        /// </summary>
        internal static int NumCreasesAtVertex(IwPolyVertex vert)
        {
            var edges = new IwTArray<IwPolyEdge>();
            vert.GetStartingPolyEdges(edges);
            int creaseCount = 0;
            foreach (IwPolyEdge edge in edges)
            {
                if (edge.IsSubDCrease(out double crease))
                {
                    creaseCount++;
                }
            }

            return creaseCount;
        }
        /// <summary>
        /// Marks manifold edges as creases in three stages: edges along mesh string edges or across
        /// a sharp mesh fold, then removing triangle sides at dead-end crease vertices, then
        /// extending dead-end creases by one edge. Each crease is an EdgeSubDAttr of strength 100
        /// placed on both halves.
        /// </summary>
        internal static void ComputeCreaseEdges(IwPolyBrep result, IwMesh mesh, double creaseAngleDeg)
        {
            IwTArray<IwPolyEdge> edges = result.GetPolyEdges();
            HashSet<IwPolyVertex> creasePolyVertices = new HashSet<IwPolyVertex>();

            foreach (IwPolyEdge edge in edges)
            {
                if (edge.IsManifold() && !edge.IsSubDCrease(out double _))
                {
                    IwVector3d middle = edge.Evaluate(0.5);

                    // The search radius is a fifth of the edge length, e.g. 2 for an edge of
                    // length 10; a string near the midpoint and near both ends makes the edge a
                    // crease.
                    if (mesh.FindClosestString(middle, edge.Length() / 5.0, out _, out _) != null)
                    {

                        IwStringEdge other1 = mesh.FindClosestString(edge.StartPoint, edge.Length() / 5.0, out _, out _);
                        IwStringEdge other2 = mesh.FindClosestString(edge.EndPoint, edge.Length() / 5.0, out _, out _);

                        if (other1 != null && other2 != null)
                        {
                            // there are two close strings one at each end

                            EdgeSubDAttr subDAttr = new EdgeSubDAttr();
                            subDAttr.Style = EdgeSubDStyle.Crease;
                            subDAttr.CreaseStrength = 100.0;

                            edge.AddAttribute(subDAttr);
                            // The same attribute object is added to the radial half, so
                            // IsSubDCrease holds from either face.
                            edge.Radial.AddAttribute(subDAttr);

                            creasePolyVertices.Add(edge.StartVertex);
                            creasePolyVertices.Add(edge.EndVertex);
                            // Skips the fold test below for an edge already marked.
                            continue;
                        }
                    }

                    double binormalAngle = edge.CalculateBinormalAngleInDegrees();
                    // Fold test: with creaseAngleDeg 30, an edge qualifies below 150 or above 210
                    // degrees.
                    if (binormalAngle > 180.0 + creaseAngleDeg || binormalAngle < 180.0 - creaseAngleDeg)
                    {
                        // Offsets points a quarter of the edge length along each half's binormal,
                        // into its own face. startPnt and endPnt2 both sit near edge.EndPoint on
                        // opposite sides, endPnt and startPnt2 near edge.StartPoint, so each test
                        // spans the edge near one end.
                        double length = 0.25 * edge.Length();
                        IwVector3d binorm = edge.ComputeBinormal();
                        IwVector3d startPnt = edge.EndPoint + length * binorm;
                        IwVector3d endPnt = edge.StartPoint + length * binorm;

                        IwVector3d binorm2 = edge.Radial.ComputeBinormal();
                        IwVector3d startPnt2 = edge.Radial.EndPoint + length * binorm2;
                        IwVector3d endPnt2 = edge.Radial.StartPoint + length * binorm2;

                        bool crossesCrease1 = DoesEdgeCrossCrease(startPnt, endPnt2, mesh, creaseAngleDeg);
                        bool crossesCrease2 = DoesEdgeCrossCrease(endPnt, startPnt2, mesh, creaseAngleDeg);

                        // Both ends must cross a mesh fold; a fold under just one end does not
                        // make a crease.
                        if (crossesCrease1 && crossesCrease2)
                        {
                            EdgeSubDAttr subDAttr = new EdgeSubDAttr();
                            subDAttr.Style = EdgeSubDStyle.Crease;
                            subDAttr.CreaseStrength = 100.0;

                            edge.AddAttribute(subDAttr);
                            edge.Radial.AddAttribute(subDAttr);

                            creasePolyVertices.Add(edge.StartVertex);
                            creasePolyVertices.Add(edge.EndVertex);
                            continue;
                        }
                    }
                }
            }

            // Second stage: vertices touching exactly one crease edge are dead ends of a crease
            // line.
            var polyEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex v in creasePolyVertices)
            {
                v.GetStartingPolyEdges(polyEdges);

                int degree = 0;
                foreach (IwPolyEdge p in polyEdges)
                {
                    if (p.IsSubDCrease(out double _))
                    {
                        degree++;
                    }
                }

                if (degree == 1)
                {
                    // try to move corner to crease
                    foreach (IwPolyEdge p in polyEdges)
                    {
                        // For a triangle at such a vertex, the side away from the vertex is
                        // removed when it spans a mesh fold, merging the triangle with the face
                        // across that side.
                        if (!p.IsSubDCrease(out double _) && p.PolyFace.GetNumberOfPolyEdges() == 3)
                        {
                            IwPolyEdge other = p.CCWPolyEdge;

                            if(DoesEdgeCrossCrease(other.StartPoint, other.EndPoint, mesh, creaseAngleDeg))
                            {
                                p.PolyBrep.RemoveEdgeBetweenCoplanarFaces(other, true, null);
                            }
                        }
                    }
                }
            }

            // Third stage, with crease counts recomputed after the removals above.
            foreach (IwPolyVertex v in creasePolyVertices)
            {
                v.GetStartingPolyEdges(polyEdges);

                int degree = 0;
                foreach (IwPolyEdge p in polyEdges)
                {
                    if (p.IsSubDCrease(out double _))
                    {
                        degree++;
                    }
                }

                if (degree == 1)
                {
                    // try to move corner to crease
                    foreach (IwPolyEdge p in polyEdges)
                    {
                        // Marks the first spoke whose far end already touches a crease and stops
                        // there. Otherwise, in a quad whose opposite corner touches a crease, cuts
                        // a diagonal to it and marks that; this branch does not stop the loop, so
                        // several diagonals can be added.
                        if (p.IsManifold() && !p.IsSubDCrease(out double _))
                        {
                            if (NumCreasesAtVertex(p.EndVertex) > 0)
                            {
                                EdgeSubDAttr subDAttr = new EdgeSubDAttr();
                                subDAttr.Style = EdgeSubDStyle.Crease;
                                subDAttr.CreaseStrength = 100.0;

                                p.AddAttribute(subDAttr);
                                p.Radial.AddAttribute(subDAttr);
                                break;
                            }
                            else if (p.PolyFace.GetNumberOfPolyEdges() == 4)
                            {
                                IwPolyEdge other = p.CCWPolyEdge.CCWPolyEdge;

                                if (NumCreasesAtVertex(other.StartVertex) > 0)
                                {
                                    p.PolyFace.MakeManifoldEdge(p, other, false, out IwPolyEdge newPoly, out IwPolyLoop newLoop, out IwPolyFace newFace);

                                    if (newPoly != null)
                                    {
                                        EdgeSubDAttr subDAttr = new EdgeSubDAttr();
                                        subDAttr.Style = EdgeSubDStyle.Crease;
                                        subDAttr.CreaseStrength = 100.0;

                                        newPoly.AddAttribute(subDAttr);
                                        newPoly.Radial.AddAttribute(subDAttr);
                                    }
                                }

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Leaves the brep's geometry as it is: for each face it changes the Gfx colour and draws
        /// each edge and its previous edge where the corner angle about the face normal is under 40
        /// degrees.
        /// </summary>
        internal static void FixSmallAngleQuads(IwPolyBrep poly)
        {
            var polyEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyFace face in poly.GetPolyFaces())
            {
                IwVector3d faceNormal = face.ComputeFaceNormal(true, true);

                face.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    if (polyEdge.CalculatePositiveCCWAngleDeg(faceNormal) < 40.0)
                    {
                        Gfx.ChangeCurrentColor();   
                        polyEdge.Draw();
                        polyEdge.CWPolyEdge.Draw();
                    }
                }
            }
        }


        

        /// <summary>
        /// laplacian smoothing of5-sided near t-vertex
        /// </summary>
        internal static void Smooth5Sided(IwPolyBrep poly, IwMesh mesh, IwTArray<IwPolyEdge> optTVerticesOfFiveSidedToSmooth = null)
        {
            // Smooths the vertices of every face around each T corner with SmoothSubDVertices,
            // leaving out vertices on crease edges. Every vertex and the brep are flagged
            // IsConstrainedToReference first, and the flags stay set after the method returns.
            foreach (IwPolyVertex v in poly.GetPolyVertices())
            {
                v.IsConstrainedToReference = true;
            };
            
            poly.IsConstrainedToReference = true;

            var allTvertexEdges = new HashSet<IwPolyEdge>();

            // Given T edges are used as passed; with none, all T corners of the brep are found.
            if (optTVerticesOfFiveSidedToSmooth != null)
            {
                foreach (IwPolyEdge edge in optTVerticesOfFiveSidedToSmooth)
                {
                    allTvertexEdges.Add(edge);
                }
            }
            else
            {
                poly.FindTVertices(allTvertexEdges);
            }

            HashSet<IwPolyVertex> verticesToSmooth = new HashSet<IwPolyVertex>();

            IwTArray<IwPolyFace> facesAroundVertex = IwPolyFace.CreateArray(); ;
            IwTArray<IwPolyEdge> edgesAroundFaces = IwPolyEdge.CreateArray();

            foreach (IwPolyEdge edge in allTvertexEdges)
            {
                // Null entries are skipped; callers add the out edge of ExtendFiveSidedToNextQuad,
                // which is null when an extension fails.
                if (edge != null)
                {
                    edge.StartVertex.GetPolyFaces(facesAroundVertex);

                    foreach (IwPolyFace face in facesAroundVertex)
                    {
                        face.GetPolyEdges(edgesAroundFaces);

                        foreach (IwPolyEdge edge2 in edgesAroundFaces)
                        {
                            verticesToSmooth.Add(edge2.StartVertex);
                        }
                    }
                }
            }

            var removes = new IwTArray<IwPolyVertex>();

            // Vertices touching a crease are gathered first and removed afterward, because the set
            // cannot change while it is being enumerated; a vertex listed twice only repeats a
            // removal.
            foreach (IwPolyVertex v in verticesToSmooth)
            {
                v.GetPolyEdges(edgesAroundFaces);

                foreach (IwPolyEdge edge2 in edgesAroundFaces)
                {
                    if (edge2.IsSubDCrease(out double _))
                    {
                        removes.Add(v);
                    }

                }
            }

            foreach (IwPolyVertex v in removes)
            {
                verticesToSmooth.Remove(v);
            }

            // The result maps edges to displacement vectors, passing 5 and 0.5 as the smoothing
            // arguments; each vector is added to its edge's start vertex.
            var result = poly.SmoothSubDVertices(mesh, verticesToSmooth, 5, 0.5, false);

            foreach (var kvp in result)
            {
                kvp.Key.StartVertex.Point += kvp.Value;
            }
        }

        internal static void RemoveFacesAtNonManifoldCorners(IwPolyBrep result, IwMesh mesh)
        {
            // For each vertex, walks its fan of faces in both directions from the first spoke and
            // counts spokes reached. Fewer than the vertex's spoke count means more than one fan
            // meets there; the faces of every sector except the largest are then queued for
            // deletion.
            var polyVertices = result.GetPolyVertices();

            var polyEdges = new IwTArray<IwPolyEdge>();
            var tempEdges = new IwTArray<IwPolyEdge>();

            var facesToRemove = IwPolyFace.CreateArray();

            foreach (IwPolyVertex v in polyVertices)
            {
                v.GetStartingPolyEdges(polyEdges);
                if (polyEdges.Size > 1)
                {
                    // check if this is a sheet and the face is removed
                    IwPolyEdge firstPoly = polyEdges[0];

                    if (!firstPoly.IsWire())
                    {
                        // Is the pipe coming in and out at this corner
                        int validCountFromCW = 1;

                        while (firstPoly != null && !firstPoly.IsWire())
                        {
                            // Next spoke clockwise: the previous edge in this face ends at v, and
                            // its radial starts at v in the neighbouring face.
                            firstPoly = firstPoly.CWPolyEdge.Radial;
                            if (firstPoly == null || firstPoly == polyEdges[0])
                            {
                                break;
                            }

                            if (firstPoly != null)
                            {
                                validCountFromCW++;
                            }
                        }

                        // Walks the other way from the same edge unless the first walk closed
                        // the fan; the two counts together cover one connected fan.
                        firstPoly = firstPoly == polyEdges[0] ? null : polyEdges[0];
                        // Counter-clockwise walk: the edge after the radial leaves v in the
                        // neighbouring face. Both walks add to the same counter.
                        while (firstPoly != null)
                        {
                            if (firstPoly.Radial == null)
                            {
                                break;
                            }

                            firstPoly = firstPoly.Radial.CCWPolyEdge;
                            if (firstPoly == polyEdges[0])
                            {
                                break;
                            }

                            if (firstPoly != null)
                            {
                                validCountFromCW++;
                            }
                        }

                        // E.g. 6 spokes with only 4 reached means two separate fans share v.
                        if (validCountFromCW < polyEdges.Size)
                        {
                            // some polyEdges are not part of the surface, so delete the smallest connected areas

                            IwTGroups<IwPolyEdge> groups = v.FindConnectedFaceSectors();

                            int largestSet = -1;
                            int sze = 0;
                            for (int i = 0; i < groups.Size; i++)
                            {
                                int size = groups.GetGroupSize(i);
                                // Strict comparison keeps the first of equally sized sectors.
                                if (size > sze)
                                {
                                    largestSet = i;
                                    sze = size;
                                }
                            }

                            for (int i = 0; i < groups.Size; i++)
                            {
                                if (i == largestSet)
                                {
                                    continue;
                                }
                                else
                                {
                                    groups.GetObjectsInGroup(i, tempEdges);
                                    foreach (IwPolyEdge edge in tempEdges)
                                    {
                                        if (edge.PolyFace != null)
                                        {
                                            facesToRemove.AddUnique(edge.PolyFace);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (facesToRemove.Size > 0)
            {
                // Deleting once after all vertices are visited keeps the vertex loop on unchanged
                // topology.
                result.DeletePolyFaces(facesToRemove, false, true, true);
                facesToRemove.ReSet();
            }
        }

        internal static void SmoothOrRemoveFacesThatAreUpdsideDown(IwPolyBrep result, IwMesh mesh)
        {
            // Two rounds: the first smooths vertices around faces folded back on a neighbour, the
            // second deletes those still folded.
            for (int loop = 0; loop < 2; loop++)
            {
                var facesToRemove = IwPolyFace.CreateArray();

                foreach (IwPolyFace polyFace in result.GetPolyFaces())
                {
                    // GetNormal(true) is called on every face first; the comparison below reads
                    // GetNormal() without the argument.
                    polyFace.GetNormal(true);

                }

                var polyEdges = new IwTArray<IwPolyEdge>();
                result.GetUniquePolyEdges(polyEdges);
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    if (polyEdge.IsManifold() && !polyEdge.IsSubDCrease(out double _))
                    {
                        IwPolyFace face1 = polyEdge.PolyFace;
                        IwPolyFace face2 = polyEdge.Radial.PolyFace;

                        IwVector3d face1Norm = face1.GetNormal();
                        IwVector3d face2Norm = face2.GetNormal();

                        // More than 155 degrees between neighbouring faces means one is nearly
                        // flipped. Only the face of the listed half is marked, and crease edges
                        // never mark a face.
                        if (face1Norm.AngleBetweenInDegrees(face2Norm) > 155.0)
                        {
                            facesToRemove.AddUnique(face1);
                        }
                    }
                }

                if (loop == 0)
                {
                    var faceEdges = IwPolyEdge.CreateArray();
                    var connectedVertices = new HashSet<IwPolyVertex>();
                    var tempFaceEdges = IwPolyEdge.CreateArray();

                    foreach (IwPolyFace face in facesToRemove)
                    {
                        // Gathers each marked face's vertices plus the far ends of all their
                        // spokes, one ring out.
                        face.GetPolyEdges(faceEdges);

                        foreach(IwPolyEdge faceEdge in faceEdges)
                        {
                            connectedVertices.Add(faceEdge.StartVertex);
                            faceEdge.StartVertex.GetStartingPolyEdges(tempFaceEdges);
                            foreach(IwPolyEdge faceEdge2 in tempFaceEdges)
                            {
                                connectedVertices.Add(faceEdge2.EndVertex);
                            }
                        }
                    }

                    IwTArray<IwPolyVertex> allVertices = new IwTArray<IwPolyVertex>(connectedVertices);
                    // Smooths that set against the mesh with the arguments 3 and 0.5.
                    result.SmoothVertices(allVertices, null, 3, 0.5, mesh);
                }
                else if (facesToRemove.Size > 0)
                {
                    result.DeletePolyFaces(facesToRemove, false, true, true);
                    facesToRemove.ReSet();
                }
            }

            // Every face's MaterialID is set to 0, whatever it held before.
            foreach (IwPolyFace face in result.GetPolyFaces())
            {
                face.MaterialID = 0;
            }
        }

        /// <summary>
        /// Deletes every face touching a vertex with more than maxValence spokes; with maxValence
        /// 8, a 9-spoke vertex loses all its faces. AddUnique keeps a face shared by two such
        /// vertices from being listed twice.
        /// </summary>
        internal static void RemoveFacesAroundVeryHighValenceVertices(IwPolyBrep result, IwMesh mesh, int maxValence)
        {
            var facesToRemove = IwPolyFace.CreateArray();

            var polyVertices = result.GetPolyVertices();

            var polygons = new IwTArray<IwPolyFace>();

            foreach (IwPolyVertex v in polyVertices)
            {
                if(v.ComputeValence() > maxValence)
                {
                    v.GetPolyFaces(polygons);
                    foreach(IwPolyFace face in polygons)
                    {
                        facesToRemove.AddUnique(face);
                    }
                }
            }

            if(facesToRemove.Size > 0)
            {
                result.DeletePolyFaces(facesToRemove, false, true, true);
                facesToRemove.ReSet();
            }
        }


        /// <summary>
        /// Finds quads whose four neighbours are all triangles and rebuilds each such diamond as
        /// four quads around a new centre vertex.
        /// </summary>
        internal static void FixStarQuads(IwPolyBrep result, IwMesh mesh)
        {
            // when quad valence 4 vertices are near each other - there is a choice of star of polyedges around a point - build one in the middle
            var polyEdges = IwPolyEdge.CreateArray();

            IwTArray<IwPolyFace> polyFaces = result.GetPolyFaces();

            var starCorners = IwPolyFace.CreateArray();
            var diamondQuads = IwPolyFace.CreateArray();

            foreach (IwPolyFace polyFace in polyFaces)
            {
                polyFace.GetPolyEdges(polyEdges);



                if (polyEdges.Size == 4)
                {
                    // quad
                    int numQuadNeighbors = 0;
                    bool ok = true;

                    // A boundary side rules the quad out and zeroes the count; a non-triangle
                    // neighbour rules it out too, but counting goes on.
                    foreach (IwPolyEdge polyEdge in polyEdges)
                    {
                        IwPolyEdge radial = polyEdge.Radial;
                        if (radial == null)
                        {
                            ok = false;
                            numQuadNeighbors = 0;
                            break;
                        }
                        else if (radial.PolyFace != null && radial.PolyFace.GetNumberOfPolyEdges() != 3)
                        {
                            ok = false;
                        }
                        else
                        {
                            numQuadNeighbors++;
                        }
                    }

                    // ok survives only when every neighbour is a triangle. starCorners gathers
                    // quads with more than two triangle neighbours; only diamondQuads are rebuilt
                    // below.
                    if (ok)
                    {
                        diamondQuads.Add(polyFace);
                    }
                    else if(numQuadNeighbors > 2)
                    {
                        starCorners.Add(polyFace);
                    }
                }
            }

            foreach (IwPolyFace diamond in diamondQuads)
            {
                diamond.GetPolyEdges(polyEdges);

                IwVector3d center = IwVector3d.Zero;
                double maxEdgeLength = 0.0;
                foreach (IwPolyEdge edge in polyEdges)
                {
                    center += edge.StartPoint;
                    maxEdgeLength = Math.Max(maxEdgeLength, edge.Length());
                }
                // Centroid of the four corners; the longest side bounds how far its projection to
                // the mesh may move it.
                center /= polyEdges.Size;

                var normal = diamond.GetNormal(true);

                IwVector3d endPnt = ProjectPointWithNormalAndDistance(center, normal, mesh, maxEdgeLength);


                // A free vertex at the projected centre is joined to the first corner, then each
                // later corner is joined to it through the radial of the previous new edge,
                // fanning the quad into four triangles.
                diamond.MakeSingleVertexLoop(endPnt, diamond.Tolerance, out IwPolyVertex vertex, out _, out IwPolyLoop _);
                diamond.MakeEdgeToSingleVertexLoop(polyEdges[0], vertex, out IwPolyEdge newPolyEdge);

           
                polyEdges[1].PolyFace.MakeManifoldEdge(polyEdges[1], newPolyEdge, false, out IwPolyEdge newPoly, out IwPolyLoop _, out IwPolyFace _);
                polyEdges[2].PolyFace.MakeManifoldEdge(polyEdges[2], newPoly.Radial, false, out IwPolyEdge newPoly2, out IwPolyLoop _, out IwPolyFace _);
                polyEdges[3].PolyFace.MakeManifoldEdge(polyEdges[3], newPoly2.Radial, false, out IwPolyEdge newPoly3, out IwPolyLoop _, out IwPolyFace _);

                // Removing the original four sides merges each fan triangle with the outer
                // triangle across it, so the quad and four triangles become four quads meeting at
                // the centre.
                result.RemoveEdges(polyEdges);
            }
        }

        /// <summary>
        /// This is used to drop points onto a mesh when they may be several surfaces
        /// </summary>
        internal static IwVector3d ProjectPointUsingEdgeStartVertex(IwVector3d pnt, IwPolyEdge edge, IwMesh mesh)
        {
            // Projects along the start vertex's average normal, limited by the longer of this edge
            // and the previous one.
            var vertNorm = edge.StartVertex.ComputeAverageNormal(true);
            var maxDistance = Math.Max(edge.Length(), edge.CWPolyEdge.Length());

            return ProjectPointWithNormalAndDistance(pnt, vertNorm, mesh, maxDistance);

        }


        /// <summary>
        /// Projects along the summed normals of the faces on both sides, or only this face's normal
        /// at the boundary, limited by the edge length.
        /// </summary>
        internal static IwVector3d ProjectPointUsingEdge(IwVector3d pnt, IwPolyEdge edge, IwMesh mesh)
        {
            var vertNorm = edge.PolyFace.GetNormal(true);

            if(edge.IsManifold())
            {
                vertNorm += edge.Radial.PolyFace.GetNormal(true);
                vertNorm.Unitize();
            }

            var maxDistance = edge.Length();

            return ProjectPointWithNormalAndDistance(pnt, vertNorm, mesh, maxDistance);
        }

        /// <summary>
        /// Fires a ray both ways along norm; a hit farther than maxDistance is rejected and the
        /// closest mesh point is tried under the same limit. If both fail, pnt comes back
        /// unchanged. E.g. with maxDistance 2, a ray hit 3 away is dropped and a closest point 1.5
        /// away is used.
        /// </summary>
        internal static IwVector3d ProjectPointWithNormalAndDistance(
            IwVector3d pnt,
            IwVector3d norm,
            IwMesh mesh,
            double maxDistance)
        {
            mesh.RayFireUpDownOnMesh(pnt, norm, mesh.Tolerance, 1.7976931348623158e+307, out bool found, out IwVector3d result);

            // reject results that are farther away than the maximum distance
            if (pnt.DistanceBetween(result) > maxDistance)
            {
                found = false;
            }


            if (!found)
            {
                mesh.ClosestPoint(pnt, mesh.Tolerance, out found, out result);

                if (pnt.DistanceBetween(result) > maxDistance)
                {
                    found = false;
                }

                if(!found)
                {
                    return pnt;
                }
            }

            return result;
        }


        /// <summary>
        /// Splits a face with exactly two T corners two vertices apart into four quads around an
        /// averaged centre; any other count of T corners ends in triangulation.
        /// </summary>
        internal static void FillSixSidedWithSplitsAndAveraging(IwPolyFace face, IwPolyBrep result, IwMesh mesh)
        {
            IwTArray<IwPolyEdge> polyEdges = face.GetPolyEdges();
            face.GetNormal(true);

            // get the opposite edges:
            var oppEdges = IwPolyEdge.CreateArray();
            foreach(IwPolyEdge edge in polyEdges)
            {
                // Corners over 135 degrees count as T corners; each is first moved to the
                // projected midpoint of its two neighbours on the face.
                if(edge.CalculatePositiveCCWAngleDeg() > 135.0)
                {
                    oppEdges.Add(edge);


                    var mid = (edge.EndPoint + edge.CWPolyEdge.StartPoint) / 2.0;

                    mid =  ProjectPointUsingEdgeStartVertex(mid, edge, mesh);
                    edge.StartVertex.Point = mid;
                }
            }

            // Without exactly two T corners the face is only triangulated; the moves above remain.
            if (oppEdges.Size != 2)
            {
                // not the case we want
                var triangles = IwPolyFace.CreateArray();
                face.TriangulateOptimally(triangles);
                return;
            }


            // make sure they are oriented correctly
            if (oppEdges[0].CCWPolyEdge.EndVertex != oppEdges[1].StartVertex)
            {
                // Orders the pair so the second T corner is two vertices after the first; if
                // neither order fits, IwAssert.Fails reports it and the work carries on.
                oppEdges.ReverseArray();
                if (oppEdges[0].CCWPolyEdge.EndVertex != oppEdges[1].StartVertex)
                {
                    // Something is wrong
                    IwAssert.Fails("FillSixSidedWithSplitsAndAveraging");
                }
            }

			// split each of the opposite edges with a point located using projection to the surface
			IwPolyEdge e2 = oppEdges[1].CCWPolyEdge;
			// Naming corners T0, A, T1, B, C, D from oppEdges[0], e2 and e3 are sides B-C and C-D,
			// each split at a projected midpoint.
			IwPolyEdge e3 = e2.CCWPolyEdge;
            IwPolyEdge oppEdge1 = oppEdges[0];
            IwPolyEdge oppEdge2 = oppEdges[1];

			IwVector3d pnt2 = e2.Evaluate(0.5);
			IwVector3d pnt3 = e3.Evaluate(0.5);

            pnt2 = ProjectPointUsingEdge(pnt2, e2, mesh);
			pnt3 = ProjectPointUsingEdge(pnt3, e3, mesh);

			result.MakeVertexSplitPolyEdge(e2, pnt2, out IwPolyEdge newPoly1, out IwPolyVertex newPolyVertex1);
			result.MakeVertexSplitPolyEdge(e3, pnt3, out IwPolyEdge newPoly2, out IwPolyVertex newPolyVertex2);


            // Cuts from T0 to the start of the split output of e2.
            oppEdge1.PolyFace.MakeManifoldEdge(oppEdge1, newPoly1, false, out IwPolyEdge newPoly3, out IwPolyLoop loop, out IwPolyFace oppFace);

			// new Pnt1 is the average of the 4 points

            var pnt1 = (newPoly3.StartPoint + newPoly3.EndPoint + pnt3 + oppEdge2.StartPoint) / 4.0;

            // That cut is split at the average of T0, its far end, the C-D midpoint and T1, giving
            // the centre vertex.
            result.MakeVertexSplitPolyEdge(newPoly3, pnt1, out IwPolyEdge newPoly4, out IwPolyVertex newPolyvertex3);

            var oppEdge3 = newPoly3.Radial;

            // Joins the C-D midpoint to the centre, then the centre to T1, completing four quads.
            newPoly2.PolyFace.MakeManifoldEdge(newPoly2, newPoly4, false, out IwPolyEdge _, out loop, out _);

            oppEdge3.PolyFace.MakeManifoldEdge(oppEdge3, oppEdge2, false, out IwPolyEdge _, out loop, out _);

            
            // The faces beyond the split sides each gained a vertex; the first that forms an
            // extendable five-sided face is extended, and the new T edges are smoothed.
            if(e2.IsManifold())
            {
                IwTArray<IwPolyEdge> plateEdgesOfTVertex = IwPolyEdge.CreateArray();
                if (CanExtendFiveSidedToNextQuad(e2.Radial, 0))
                {
                    // extend a 5-sided
                    Extend5SidedFace(e2.Radial.PolyFace, result, mesh, plateEdgesOfTVertex, 0.0);
                }
                else if (e3.IsManifold() && CanExtendFiveSidedToNextQuad(e3.Radial, 0))
                {
                    Extend5SidedFace(e3.Radial.PolyFace, result, mesh, plateEdgesOfTVertex, 0.0);
                }

                if (plateEdgesOfTVertex.Size > 0)
                {
                    Smooth5Sided(result, mesh, plateEdgesOfTVertex);
                }
            }
        }

    
        /// <summary>
        /// Laplacian smoothings often removes ability to be quad dominant meshes, this is designed to fix some common cases
        /// </summary>
        internal static void FixAdjacentSmallAngleTriangles(IwPolyBrep result, IwMesh mesh)
        {

            // attempt to fix pairs of skinny triangles - probably from smoothing
            var vertexEdges = IwPolyEdge.CreateArray();
            // Looks for triangle pairs whose far corners are small and whose angles at one end of
            // the shared edge add to nearly 180 degrees. If a side of the pair borders a quad, the
            // shared edge and that side are removed so both triangles merge with the quad, and the
            // affected vertices are tidied.
            var polyEdges = result.GetPolyEdges();
            var oppEdges = IwPolyEdge.CreateArray();
            HashSet<IwPolyEdge> alreadyHandledEdges = new HashSet<IwPolyEdge>();
            foreach (IwPolyEdge edge in polyEdges)
            {
                if (edge.IsDisposed)
                {
                    continue;
                }

                if (alreadyHandledEdges.Contains(edge))
                {
                    continue;
                }

                if (edge.PolyFace != null && edge.PolyFace.GetNumberOfPolyEdges() == 3 && edge.IsManifold())
                {
                    // check if adjacent triangle
                    IwPolyEdge oppPolyEdge = edge.Radial;
                    // The other half is recorded so each pair is visited once.
                    alreadyHandledEdges.Add(oppPolyEdge);


                    if (oppPolyEdge.PolyFace != null && oppPolyEdge.PolyFace.GetNumberOfPolyEdges() == 3)
                    {
                        // Pairs folded more than 45 degrees are skipped.
                        if (edge.CalculateFaceDifferenceRadialAngleInDegrees() > 45.0)
                            continue;

                        // triangle
                        IwPolyEdge edgeCW = edge.CWPolyEdge;
                        IwPolyEdge oppCW = oppPolyEdge.CWPolyEdge;

                        double edgeAngleCW = edgeCW.CalculatePositiveCCWAngleDeg();
                        double opCWpAngle = oppCW.CalculatePositiveCCWAngleDeg();

                        // The angles at the two corners opposite the shared edge must add to at
                        // most 120; e.g. 50 and 50 qualify, 70 and 60 do not.
                        if (edgeAngleCW + opCWpAngle > 120.0)
                        {
                            continue;
                        }

                        double edgeAngle = edge.CalculatePositiveCCWAngleDeg();
                        double edgeOppAngle = oppPolyEdge.CCWPolyEdge.CalculatePositiveCCWAngleDeg();

                        double oppEdgeAngle = oppPolyEdge.CalculatePositiveCCWAngleDeg();
                        double edgeOppCCWAngle = edge.CCWPolyEdge.CalculatePositiveCCWAngleDeg();

                        IwPolyEdge startPoly = edge;

                        // Each end's combined angle is the sum of both triangles' angles there;
                        // startPoly becomes the half starting at the end with the larger sum.
                        if (edgeAngle + edgeOppAngle < oppEdgeAngle + edgeOppCCWAngle)
                        {
                            startPoly = oppPolyEdge;
                            edgeAngle = oppEdgeAngle;
                            edgeOppAngle = edgeOppCCWAngle;
                        }

                        double totalAngle = edgeAngle + edgeOppAngle;

                        // That sum must lie between 155 and 210, e.g. 85 plus 90 gives 175, so the
                        // two triangles almost form a straight line there.
                        if (totalAngle < 155.0 || totalAngle > 210.0)
                        {
                            continue;
                        }

                        IwPolyEdge startCCW = startPoly.CCWPolyEdge;
                        IwPolyEdge startOppCW = startPoly.Radial.CWPolyEdge;

                        double prevLength = startCCW.Length();
                        double currentLength = startOppCW.Length();

                        // Keeps the longer of the side after startPoly and the side before its
                        // radial; both meet at startPoly's end vertex.
                        if (currentLength > prevLength)
                        {
                            startCCW = startOppCW;
                        }

                        // That side must border a quad folded at most 45 degrees away.
                        if (startCCW.IsManifold() && startCCW.CalculateFaceDifferenceRadialAngleInDegrees() <= 45.0 && startCCW.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                        {
                            // check that there are two more triangle wings
                            IwPolyEdge startCW = startPoly.CWPolyEdge;
                            IwPolyEdge startOppCCW = startPoly.Radial.CCWPolyEdge;
                            IwPolyEdge opp = startCCW.Radial.CCWPolyEdge;

                            IwPolyVertex v1 = startPoly.StartVertex;
                            IwPolyVertex v2 = startPoly.EndVertex;
                            IwPolyVertex v3 = startCCW.EndVertex;

                            // bestLength is passed on as the movement limit for the vertex
                            // clean-up.
                            double bestLength = Math.Max(startPoly.Length(), startCCW.Length());

                            // Each removal is skipped when the two faces share another edge as
                            // well.
                            if (CanRemoveEdgeBetweenCoplanarFaces(startPoly, result))
                            {
                                result.RemoveEdgeBetweenCoplanarFaces(startPoly, true, null);
                            }

                            if (CanRemoveEdgeBetweenCoplanarFaces(startCCW, result))
                            {
                                result.RemoveEdgeBetweenCoplanarFaces(startCCW, true, null);
                            }
                            // v1, v2 and v3 are the pair's corners; a valence 2 one is removed, a
                            // valence 3 one straightened.
                            FlattenValence3OrRemoveValence2Vertex(v1, result, mesh, bestLength);
                            FlattenValence3OrRemoveValence2Vertex(v2, result, mesh, bestLength);
                            FlattenValence3OrRemoveValence2Vertex(v3, result, mesh, bestLength);

                            // Finds a surviving edge of the merged face, trying startCW, then
                            // startOppCCW, then opp; if all are gone the pair is dropped.
                            if (startCW.IsDisposed)
                            {
                                startCW = startOppCCW;
                                if (startCW.IsDisposed)
                                {
                                    startCW = opp;
                                }

                                if (startCW.IsDisposed)
                                {
                                    continue;
                                }
                            }

                            // A merge that left six sides is filled in at once.
                            if (startCW.PolyFace.GetNumberOfPolyEdges() == 6)
                            {
                                FillIn6SidedAndUpFace(startCW.PolyFace, result, mesh);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// False when edge has no radial, or when the faces on its two sides also meet along
        /// another edge of this face.
        /// </summary>
        internal static bool CanRemoveEdgeBetweenCoplanarFaces(IwPolyEdge edge, IwPolyBrep poly)
        {
            if (!edge.IsManifold())
            {
                return false;
            }

            IwPolyFace face1 = edge.PolyFace;
            IwPolyFace face2 = edge.Radial.PolyFace;

            IwTArray<IwPolyEdge> polyEdges = edge.PolyFace.GetPolyEdges();

            foreach (IwPolyEdge edge1 in polyEdges)
            {
                if (edge1 == edge)
                {
                    continue;
                }

                if (edge1.IsManifold() && edge1.Radial.PolyFace == face2)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// removes valence 2 vertices or adjusts a valence 3 vertex to be close to in plane with a quad
        /// </summary>
        internal static void FlattenValence3OrRemoveValence2Vertex(IwPolyVertex vertex, IwPolyBrep result, IwMesh mesh, double maxDistanceMove)
        {
            // Valence above 3 is left alone. An interior valence 2 vertex is removed; at a valence
            // 3 vertex, every spoke whose corner angle exceeds 135 degrees moves the vertex to the
            // projected midpoint of its two neighbours on that face.
            int valence = vertex.ComputeValence();
            if (valence > 3)
            {
                return;
            }

            // Boundary valence 2 vertices stay.
            if (valence == 2 && !vertex.IsLaminaVertex())
            {
                result.RemoveValence2Vertex(vertex);
            }

            if(valence == 3)
            {
                IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.CreateArray();
                vertex.GetStartingPolyEdges(polyEdges);
                foreach(IwPolyEdge edge in polyEdges)
                {
                    if (edge.CalculatePositiveCCWAngleDeg() > 135.0)
                    {
                        var mid = (edge.CWPolyEdge.StartPoint + edge.EndPoint) / 2.0;
                        mid = ProjectPointUsingEdgeStartVertex(mid, edge, mesh);
                        edge.StartVertex.Point = mid;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the T corner at tVertexEdge's start to the midpoint of its two neighbours on the
        /// face, projected to the mesh.
        /// </summary>
        internal static void RepositionTVertex(IwPolyEdge tVertexEdge, IwPolyBrep poly, IwMesh mesh)
        {
            var mid = (tVertexEdge.CWPolyEdge.StartPoint + tVertexEdge.EndPoint) / 2.0;
            mid= ProjectPointUsingEdgeStartVertex(mid, tVertexEdge, mesh);
            tVertexEdge.StartVertex.Point = mid;
        }

        /// <summary>
        /// Resolves a face of six or more sides. T corners, valence 3 between 135 and 225 degrees,
        /// are straightened first; a six-sided face with one or two of them is split into quads or
        /// squeezed into a five-sided face, and anything else is triangulated.
        /// </summary>
        internal static void FillIn6SidedAndUpFace(IwPolyFace f, IwPolyBrep poly, IwMesh mesh)
        {
            IwTArray<IwPolyEdge> oppEdges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> polyEdges = f.GetPolyEdges();

            // adjust opposite T Vertices
            for(int i=0; i<polyEdges.Size; i++)
            {
                IwPolyEdge polyEdge = polyEdges[i];

                if(polyEdge.StartVertex.ComputeValence() != 3)
                {
                    continue;
                }

                // Read again after repositioning; only corners still near flat are kept as T
                // corners.
                double angle = polyEdge.CalculatePositiveCCWAngleDeg();

                if (angle > 135.0 && angle < 225.0)
                {
                    RepositionTVertex(polyEdge, poly, mesh);
                }

                angle = polyEdge.CalculatePositiveCCWAngleDeg();

                if (angle > 135.0 && angle < 225.0)
                {
                    oppEdges.Add(polyEdge);
                }
            }

            // Faces of seven or more sides are triangulated, after their T corners have moved.
            if (polyEdges.Size != 6)
            {
                var tris = IwPolyFace.CreateArray();
                f.TriangulateOptimally(tris);
                return;
            }

            if (oppEdges.Size > 2 || oppEdges.Size < 1)
            {
                // too complex case
                var tris = IwPolyFace.CreateArray();
                f.TriangulateOptimally(tris);
                return;
            }

            // One T corner: cuts from it to the vertex three ahead, opposite in a hexagon; if that
            // edge exists, both ends shift one step, up to three tries, e.g. V0-V3, then V1-V4,
            // then V2-V5.
            if (oppEdges.Size == 1)
            {
                IwPolyEdge edge1 = oppEdges[0];
                IwPolyEdge edge2 = edge1.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;

                for (int i = 0; i < 3; i++)
                {
                    edge1.StartVertex.FindPolyEdgeBetween(edge2.StartVertex, out IwPolyEdge existingEdge);
                    if (existingEdge == null)
                    {
                        edge1.PolyFace.MakeManifoldEdge(edge1, edge2, false, out IwPolyEdge newEdge, out IwPolyLoop newLoop, out IwPolyFace newFace);
                        return;
                    }

                    edge1 = edge1.CCWPolyEdge;
                    edge2 = edge2.CCWPolyEdge;
                }
                return;
            }
            

            // make sure oppEdges[0] goes to oppEdges[1]
            if (oppEdges[1].CCWPolyEdge == oppEdges[0] || oppEdges[1].CCWPolyEdge.CCWPolyEdge == oppEdges[0])
            {
                // Reversed when the second T corner reaches the first within one or two steps, so
                // the forward gap from oppEdges[0] is the one tested below.
                oppEdges.ReverseArray();
            }

            // Connect faces on opposite T


            if (oppEdges[0].CCWPolyEdge == oppEdges[1])
            {
                // Adjacent T corners: one side near them is squeezed, preferring a side with a
                // triangle beyond it, tried as the side before the first T, the first T's side,
                // then the second's. The remaining T corner then moves to mid, the projected
                // midpoint across the run.
                IwVector3d faceNormal = f.GetNormal(true);

                IwPolyEdge edge1 = oppEdges[0];
                IwPolyEdge edge2 = oppEdges[1];

                IwPolyEdge CW = edge1.CWPolyEdge;
                IwVector3d mid = (CW.StartPoint + edge2.EndPoint) / 2.0;
                mid = ProjectPointUsingEdgeStartVertex(mid, edge1, mesh);

                if (CW.IsManifold() && CW.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
                {
                    poly.SqueezeEdgeAndFaces(CW, CW.StartPoint, false, false, true);

                    edge2.StartVertex.Point = mid;
                }
                else if (edge1.IsManifold() && edge1.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
                {
                    poly.SqueezeEdgeAndFaces(edge1, edge1.EndPoint, false, false, true);
                    edge2.StartVertex.Point = mid;
                }
                else if (edge2.IsManifold() && edge2.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
                {
                    poly.SqueezeEdgeAndFaces(edge2, edge2.EndPoint, false, false, true);
                    CW.EndVertex.Point = mid;
                }
                else
                {
                    poly.SqueezeEdgeAndFaces(edge1, edge1.EndPoint, false, false, true);
                    edge2.StartVertex.Point = mid;
                }

            }
            else if (oppEdges[0].CCWPolyEdge.CCWPolyEdge == oppEdges[1])
            {
                // T corners two apart: split into four quads.
                FillSixSidedWithSplitsAndAveraging(f, poly, mesh);
                return;
            }
            else if (oppEdges[0].CCWPolyEdge.CCWPolyEdge.CCWPolyEdge == oppEdges[1])
            {
                // Opposite T corners: both move to their projected neighbour midpoints and are
                // joined, shifting the pair one step up to three times if that edge already
                // exists.
                IwVector3d faceNormal = f.GetNormal(true);

                IwPolyEdge edge1 = oppEdges[0];
                IwPolyEdge edge2 = oppEdges[1];

                IwVector3d mid1 = (edge1.CWPolyEdge.StartPoint + edge1.EndPoint) / 2.0;
                IwVector3d mid2 = (edge2.CWPolyEdge.StartPoint + edge2.EndPoint) / 2.0;

                edge1.StartVertex.Point = ProjectPointUsingEdgeStartVertex(mid1, edge1, mesh);
                edge2.StartVertex.Point = ProjectPointUsingEdgeStartVertex(mid2, edge2, mesh);

                for (int i = 0; i < 3; i++)
                {
                    edge1.StartVertex.FindPolyEdgeBetween(edge2.StartVertex, out IwPolyEdge existingEdge);
                    if (existingEdge == null)
                    {
                        edge1.PolyFace.MakeManifoldEdge(edge1, edge2, false, out IwPolyEdge newEdge, out IwPolyLoop newLoop, out IwPolyFace newFace);

                        return;
                    }

                    edge1 = edge1.CCWPolyEdge;
                    edge2 = edge2.CCWPolyEdge;
                }

                return;
            }
            else
            {
                // Any other spacing is reported and the face is left as it is.
                IwAssert.Fails("Unhandled case in FillIn6SidedAndUp");
            }
        }


        /// <summary>
        /// Allows a round surface that has less than four upper edges to still be four-sided
        /// </summary>
        internal static void ConvertSpecial5SidedsToStandard5Sided(IwPolyBrep result, IwMesh mesh, double maxAngle)
        {
            // For each five-sided face, counts valence 4 corners and neighbour sizes. With all
            // five corners at valence 4, it either absorbs a triangle neighbour and fills the
            // six-sided result, or extends five-sided neighbours and then subdivides or fills this
            // face.
            var nodes = IwPolyEdge.CreateArray();
            var loops = IwPolyEdge.CreateArray();

            var faces = result.GetPolyFaces();
            var pentagons = IwPolyFace.CreateArray();
            var tempEdgeArray = IwPolyEdge.CreateArray();
            var facesToUpdateVertices = new IwTArray<IwPolyFace>();

            foreach (IwPolyFace face in faces)
            {
                if (face.IsDisposed || face.GetNumberOfPolyEdges() != 5)
                {
                    continue;
                }

                face.GetPolyEdges(nodes);
                int valence4Count = 0;
                int triangleTCountOppositeOne = 0;
                int quadCountOppositeOne = 0;
                int fiveSidedTCountOppositeTwo = 0;
                IwPolyEdge triangleOppositeOne = null;

                pentagons.ReSet();
                bool adjacentFiveSided = false;

                foreach (IwPolyEdge polyEdge in nodes)
                {
                    if (polyEdge.IsDisposed)
                    {
                        continue;
                    }

                    if (polyEdge.StartVertex.ComputeValence() == 4)
                    {
                        valence4Count++;
                    }

                    if (polyEdge.IsManifold())
                    {
                        IwPolyFace oppFace = polyEdge.Radial.PolyFace;

                        // Neighbours of every size are listed in pentagons; the later loop picks
                        // out the five-sided ones.
                        if (oppFace.GetNumberOfPolyEdges() == 5)
                        {
                            adjacentFiveSided = true;
                        }

                        pentagons.Add(oppFace);

                        int oppPolySize = polyEdge.Radial.PolyFace.GetNumberOfPolyEdges();

                        if (oppPolySize == 3)
                        {
                            triangleTCountOppositeOne++;
                            triangleOppositeOne = polyEdge;
                        }
                        else if (oppPolySize == 4)
                        {
                            quadCountOppositeOne++;
                        }
                        else if (oppPolySize == 5)
                        {
                            fiveSidedTCountOppositeTwo++;
                        }
                    }
                }
                // Faces with a corner not at valence 4 and a five-sided neighbour are recorded in
                // facesToUpdateVertices and skipped.
                if (valence4Count != 5 && adjacentFiveSided)
                {
                    facesToUpdateVertices.Add(face);
                    continue;
                }

                if (valence4Count == 5 && triangleOppositeOne != null)
                {
                    // Read before removal: the triangle's next side survives in the merged face.
                    // Five sides plus three, less the two halves of the removed edge, leave six.
                    IwPolyEdge edgeToSqueeze = triangleOppositeOne.CCWPolyEdge;
                    result.RemoveEdgeBetweenCoplanarFaces(triangleOppositeOne, true, null);

                    FillIn6SidedAndUpFace(edgeToSqueeze.PolyFace, result, mesh);

                    continue;
                }



                if (valence4Count == 5)
                {
                    // try to make another pentagon and start over
                    foreach (IwPolyFace oppFace in pentagons)
                    {
                        // Extending a neighbour can split this face's shared side, making it
                        // six-sided; the check below chooses between Subdivide5Sided and
                        // FillIn6SidedAndUpFace accordingly.
                        if (oppFace.GetNumberOfPolyEdges() == 5)
                        {
                            double dist = 0.0;
                            Extend5SidedFace(oppFace, result, mesh, tempEdgeArray, dist);
                        }
                    }

                    if (face.GetNumberOfPolyEdges() == 5)
                    {
                        Subdivide5Sided(face, result, mesh);
                    }
                    else
                    {
                        FillIn6SidedAndUpFace(face, result, mesh);
                    }
                }
            }
        }


        internal static void FixAdjacent5Sided(IwPolyBrep poly, IwMesh mesh)
        {
            // Up to five rounds over five-sided faces whose T corners are found with a 30 degree
            // limit and that touch another such face. Each group of two to four neighbouring T
            // faces gets at most one extension, for a member whose T corner borders another
            // member.
            for (int i = 0; i < 5; i++)
            {
                bool done = true;
                HashSet<IwPolyFace> checkedFaces = new HashSet<IwPolyFace>();
                var adjacentFaces = IwPolyFace.CreateArray();
                var faceEdges = IwPolyEdge.CreateArray();
                var extendedT = IwPolyEdge.CreateArray();

                var tVertices = FindTVertexEdges(30, poly);
                HashSet<IwPolyFace> tVertexFaces = new HashSet<IwPolyFace>();
                foreach (IwPolyEdge t in tVertices)
                {
                    tVertexFaces.Add(t.PolyFace);
                }

                IwTArray<IwPolyFace> faces = IwPolyFace.CreateArray();
                foreach (IwPolyFace f in tVertexFaces)
                {
                    f.GetPolyEdges(faceEdges);
                    adjacentFaces.ReSet();

                    bool knownTFace = false;
                    foreach (IwPolyEdge edge in faceEdges)
                    {
                        if (edge.IsManifold())
                        {
                            IwPolyFace otherFace = edge.Radial.PolyFace;
                            // knownTFace means a side neighbour also has a T corner.
                            if (tVertexFaces.Contains(otherFace))
                            {
                                knownTFace = true;
                            }
                        }
                    }

                    if (knownTFace)
                    {
                        faces.Add(f);
                    }
                }

                var group = IwPolyFace.CreateArray();

                foreach (IwPolyFace f in faces)
                {
                    if (!checkedFaces.Contains(f) && !f.IsDisposed)
                    {
                        if (f.GetNumberOfPolyEdges() != 5)
                        {
                            continue;
                        }

                        group.ReSet();
                        group.Add(f);

                        // The group is f plus each adjacent face with a T corner; those faces are
                        // marked checked so they do not start their own group.
                        f.GetAdjacentPolyFaces(false, 0.0, adjacentFaces, null);
                        bool allPentagons = true;

                        foreach (IwPolyFace face in adjacentFaces)
                        {
                            if (tVertexFaces.Contains(face))
                            {
                                group.Add(face);
                                checkedFaces.Add(face);
                            }
                        }

                        if (group.Size == 1)
                        {
                            continue;
                        }

                        if (group.Size <= 4 && allPentagons)
                        {
                            for (int j = 0; j < group.Size; j++)
                            {
                                IwPolyFace pent = group[j];
                                if (pent.IsDisposed)
                                {
                                    break;
                                }

                                IwPolyEdge tFace = FindTVertexEdgeOfFace(pent, 30.0);
                                if (tFace == null)
                                {
                                    break;
                                }

                                // A T corner with a boundary side is not extended.
                                if (tFace.IsLamina() || tFace.CWPolyEdge.IsLamina())
                                {
                                    break;
                                }

                                if (group.DoesContainElement(tFace.Radial.PolyFace) || group.DoesContainElement(tFace.CWPolyEdge.Radial.PolyFace))
                                {
                                    if (CanExtendFiveSidedToNextQuad(tFace, 0.0))
                                    {
                                        Extend5SidedFace(pent, poly, mesh, extendedT, 0.0);
                                        done = false;
                                        break;
                                    }
                                }
                            }
                        }

                        if (done)
                        {
                            continue;
                        }

                        // extendedT grows through the round, so each smoothing call includes
                        // earlier extensions too.
                        if (extendedT.Size > 0)
                        {
                            Smooth5Sided(poly, mesh, extendedT);
                        }
                    }
                }
            }
        }

        internal static void Subdivide5Sided(IwPolyFace face, IwPolyBrep poly, IwMesh mesh)
        {
            // Splits each of the five sides at its projected midpoint, making a ten-sided face,
            // fans it into five quads with MakeStarIn10Sided, then extends the neighbours that
            // gained a midpoint vertex.
            IwTArray<IwPolyEdge> polyEdges = face.GetPolyEdges();
            IwPolyEdge lastPoly = null;

            foreach (IwPolyEdge edge in polyEdges)
            {
                IwVector3d mid = edge.Evaluate(0.5);

                mid = ProjectPointUsingEdge(mid, edge, mesh);
                
                poly.MakeVertexSplitPolyEdge(edge, mid, out lastPoly, out _);

                // A failed split asserts and abandons the subdivision.
                if (lastPoly == null)
                {
                    IwAssert.Fails();
                    return;
                }
            }

            MakeStarIn10Sided(lastPoly, poly, mesh);

            var extendedT = IwPolyEdge.CreateArray();
            double dist = 0.0;

            foreach (IwPolyEdge edge in polyEdges)
            {
                // Each neighbour across an original side now has an extra vertex; when the face
                // beyond that neighbour's opposite side is five-sided, it is extended first.
                IwPolyEdge oppPoly = edge.Radial;
                IwPolyEdge otherOpp = oppPoly.CCWPolyEdge.CCWPolyEdge;
                if (otherOpp.IsManifold())
                {
                    IwPolyEdge checkEdge = otherOpp.Radial;
                    if (checkEdge.PolyFace.GetNumberOfPolyEdges() == 5)
                    {
                        Extend5SidedFace(checkEdge.PolyFace, poly, mesh, extendedT, dist);
                    }
                }

                Extend5SidedFace(oppPoly.PolyFace, poly, mesh, extendedT, dist);
                
            }
        }

        internal static void MakeStarIn10Sided(IwPolyEdge middleOfSide1, IwPolyBrep poly, IwMesh mesh)
        {
            // middleOfSide1 is an edge that ends in the middle of the non-quad adjacent side

            IwPolyEdge q1 = middleOfSide1.CCWPolyEdge.CCWPolyEdge;
            // middleOfSide1 and q1 to q4 are every second edge of the ten-sided loop, so their
            // starts are five alternating vertices.
            IwPolyEdge q2 = q1.CCWPolyEdge.CCWPolyEdge;
            IwPolyEdge q3 = q2.CCWPolyEdge.CCWPolyEdge;
            IwPolyEdge q4 = q3.CCWPolyEdge.CCWPolyEdge;

            IwPolyFace face = middleOfSide1.PolyFace;

            // find center
            double maxLength = Math.Max(middleOfSide1.Length(), q1.Length());

            // The projection limit is the longest of middleOfSide1, q1, q3 and q4.
            var maxLength2 = Math.Max(q3.Length(), q4.Length());
            maxLength = Math.Max(maxLength, maxLength2);

            // The centre is the average of the five starts, projected along their summed average
            // normals.
            IwVector3d pnt = (middleOfSide1.StartPoint + q1.StartPoint + q2.StartPoint + q3.StartPoint + q4.StartPoint) / 5.0;
            
            IwVector3d norm = middleOfSide1.StartVertex.ComputeAverageNormal(true) + q1.StartVertex.ComputeAverageNormal(true) + q2.StartVertex.ComputeAverageNormal(true) + q3.StartVertex.ComputeAverageNormal(true) + q4.StartVertex.ComputeAverageNormal(true);

            norm.UnitizeIfNonZero();

            
            pnt = ProjectPointWithNormalAndDistance(pnt, norm, mesh, maxLength);
            

            // A free vertex at the centre, then an edge to it from middleOfSide1's start.
            face.MakeSingleVertexLoop(pnt, middleOfSide1.Tolerance, out IwPolyVertex vertex, out IwPolyEdge newPoly, out IwPolyLoop loop);

            face.MakeEdgeToSingleVertexLoop(middleOfSide1, vertex, out IwPolyEdge newPoly1);


            // Three edges before q1 lies the edge leaving the centre, so this cuts from q1's start
            // to the centre; q2, q3 and q4 are handled the same way, giving five quads around the
            // centre.
            face.MakeManifoldEdge(q1, q1.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out _, out _, out IwPolyFace newFace1);
            // A null first result only asserts; the later checks also return.
            if (newFace1 == null)
            {
                IwAssert.Fails();
            }


            q2.PolyFace.MakeManifoldEdge(q2, q2.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out _, out _, out IwPolyFace newFace2);
            if (newFace2 == null)
            {
                IwAssert.Fails();
                return;
            }

            q3.PolyFace.MakeManifoldEdge(q3, q3.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out _, out _, out IwPolyFace newFace3);
            if (newFace3 == null)
            {
                IwAssert.Fails();
                return;
            }

            q4.PolyFace.MakeManifoldEdge(q4, q4.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out _, out _, out IwPolyFace newFace4);
            if (newFace4 == null)
            {
                IwAssert.Fails();
                return;
            }
            

        }

        /// <summary>
        /// Up to five sweeps, each filling every face of six or more sides; stops after a sweep
        /// finds none. GetPolyFaces is read again each sweep so faces made by the fills are seen.
        /// </summary>
        internal static void Fix6SidedAndUpPolygons(IwPolyBrep result, IwMesh mesh)
        {
            var nodes = IwPolyEdge.CreateArray();
            var loops = IwPolyEdge.CreateArray();

            for (int i=0; i<5; i++)
            {
                bool done = true;
                // is there a plate that has more than five sides
                foreach (IwPolyFace face in result.GetPolyFaces())
                {
                    if(face.IsDisposed)
                    {
                        continue;
                    }

                    if(face.GetNumberOfPolyEdges() >= 6)
                    {
                        done = false;

                        FillIn6SidedAndUpFace(face, result, mesh);
                    }
                }

                if (done)
                {
                    break;
                }
            }
        }


        /// <summary>
        /// Number of sides might be off because sharing an edge with a 5-sided plate that will be converted to 5-sides
        /// This deals with the cases where 5-side conversion would cause a problem.
        /// </summary>
        internal static void ConvertValence3And5QuadTo5Sided(IwPolyBrep result, IwMesh mesh, double maxAngle)
        {
            // For quads, finds an edge from a valence 3 vertex to a valence 5 vertex and loads the
            // valence 3 vertex's spokes. If every spoke face is a quad and four consecutive sides
            // of each fold at most maxAngle, the spokes are removed and the merged face filled.
            var facePolyEdges = IwPolyEdge.CreateArray();
            var polyEdges = IwPolyEdge.CreateArray();

            foreach (IwPolyFace face in result.GetPolyFaces())
            {
                if (face.IsDisposed || face.GetNumberOfPolyEdges() != 4)
                {
                    continue;
                }

                face.GetPolyEdges(facePolyEdges);

                foreach (IwPolyEdge faceEdge in facePolyEdges)
                {
                    if (faceEdge.IsDisposed)
                    {
                        continue;
                    }

                    int size0 = faceEdge.StartVertex.ComputeValence();
                    int size1 = faceEdge.EndVertex.ComputeValence();

                    if (size0 == 3 && size1 == 5)
                    {
                        faceEdge.StartVertex.GetStartingPolyEdges(polyEdges);
                    }
                    else if (size1 == 5 && size0 == 3)
                    {
                        faceEdge.EndVertex.GetStartingPolyEdges(polyEdges);
                    }
                    else
                    {
                        continue;
                    }

                    // Read before removal: the next side in the first spoke's face survives on the
                    // merged face. Three quads around one vertex merge into a six-sided face.
                    IwPolyEdge edgeToSweep = polyEdges[0].CCWPolyEdge;

                    bool success = true;

                    foreach (IwPolyEdge edge in polyEdges)
                    {
                        // One failed check is enough; the loop still runs to the end.
                        if (edge.PolyFace.GetNumberOfPolyEdges() != 4)
                        {
                            success = false;
                        }
                        double angle1 = edge.CalculateFaceDifferenceRadialAngleInDegrees();
                        double angle2 = edge.CCWPolyEdge.CalculateFaceDifferenceRadialAngleInDegrees();
                        double angle3 = edge.CCWPolyEdge.CCWPolyEdge.CalculateFaceDifferenceRadialAngleInDegrees();
                        double angle4 = edge.CWPolyEdge.CalculateFaceDifferenceRadialAngleInDegrees();

                        if (angle1 > maxAngle || angle2 > maxAngle || angle3 > maxAngle || angle4 > maxAngle)
                        {
                            success = false;
                        }
                    }
                    if (success)
                    {
                        result.RemoveEdges(polyEdges);
                        FillIn6SidedAndUpFace(edgeToSweep.PolyFace, result, mesh);
                    }
                }
            }
        }


        internal static void FixSkinnyTriangles(IwPolyBrep result, IwMesh mesh)
        {
            // try to remove bad corners from triangles at the beginning/end of a pipe

            var polyEdges = IwPolyEdge.CreateArray();
            // Collects triangle corners over 90 degrees, e.g. the 110 degree corner of a 110-40-30
            // triangle, and smooths those vertices against the mesh with the arguments 3 and 0.5.
            // Vertices on crease edges are never moved.
            IwTArray<IwPolyFace> triangles = result.GetPolyFaces();

            HashSet<IwPolyVertex> cornerVerticesToSmooth = new HashSet<IwPolyVertex>();
            HashSet<IwPolyVertex> verticesAtCreases = new HashSet<IwPolyVertex>();

            foreach(IwPolyEdge edge in result.GetPolyEdges())
            {
                if(edge.IsSubDCrease(out double _))
                {
                    verticesAtCreases.Add(edge.StartVertex);
                    verticesAtCreases.Add(edge.EndVertex);
                }
            }

            foreach (IwPolyFace face in triangles)
            {
                if (face.GetNumberOfPolyEdges() != 3)
                {
                    continue;
                }

                face.GetPolyEdges(polyEdges);

                foreach(IwPolyEdge edge in polyEdges)
                {
                    if(edge.CalculatePositiveCCWAngleDeg() > 90.0)
                    {
                        // These edges at vertices do not have long edges connected
                        // attempt to smooth them
                        if (!verticesAtCreases.Contains(edge.StartVertex))
                        {
                            cornerVerticesToSmooth.Add(edge.StartVertex);
                        }
                    }
                }
            }
            
			IwTArray<IwPolyVertex> allVertices = new IwTArray<IwPolyVertex>(cornerVerticesToSmooth);
			result.SmoothVertices(allVertices, null, 3, .5, mesh);
        }
        #endregion



        /// <summary>
        /// Averages the fold angles across the manifold sides of edge's face and of the radial
        /// face, plus the edge once more, so its own fold counts three times. Shared edge 10 and
        /// four others 20 each give (10+20+20+10+10+20+20)/7, about 15.7. Wire edges, or faces with
        /// no manifold sides, give 0.
        /// </summary>
        internal static double ComputeAverageAngleAroundEdge(IwPolyEdge edge)
        {
            if (edge.IsWire())
            {
                return 0.0;
            }

            double totalAngle = 0.0;
            int numAngles = 0;

            var polyEdges = IwPolyEdge.CreateArray();

            edge.PolyFace.GetPolyEdges(polyEdges);
            foreach (IwPolyEdge polyEdge in polyEdges)
            {
                if (polyEdge.IsManifold())
                {
                    totalAngle += polyEdge.CalculateFaceDifferenceRadialAngleInDegrees();
                    numAngles++;
                }
            }

            // do not want to spin an edge if it has differing normals on opposite sides. 
            if (edge.IsManifold())
            {
                totalAngle += edge.CalculateFaceDifferenceRadialAngleInDegrees();
                numAngles++;

                edge.Radial.PolyFace.GetPolyEdges(polyEdges);

                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    if (polyEdge.IsManifold())
                    {
                        totalAngle += polyEdge.CalculateFaceDifferenceRadialAngleInDegrees();
                        numAngles++;
                    }
                }
            }

            if (numAngles == 0)
            {
                return 0.0;
            }

            return totalAngle / (numAngles);
        }

        /// <summary>
        /// Replaces the diagonal between two triangles with the other one: spinEdge is removed,
        /// giving a quad, and the new edge joins the two corners it did not touch. newEdge stays
        /// null when a check fails.
        /// </summary>
        internal static void SpinEdge(IwPolyBrep result, IwPolyEdge spinEdge, out IwPolyEdge newEdge)
        {
            newEdge = null;
            IwPolyEdge poly = spinEdge.CCWPolyEdge;

            // Guards a degenerate loop where the next edge is the edge itself or its partner.
            if (spinEdge == poly || spinEdge.Radial == poly || spinEdge.Mate == poly)
            {
                IwAssert.Message("Problem Here in SpinEdge");
                return;
            }
            // The other diagonal runs between the third corners of the two triangles; if that edge
            // already exists the spin is skipped.
            if (HasEdgeBetweenStartVertices(poly.CCWPolyEdge, spinEdge.Radial.CWPolyEdge))
            {
                return;
            }

            if (!result.RemoveEdgeBetweenCoplanarFaces(spinEdge, true, null))
            {
                return;
            }

            // In the merged quad, poly's next edge starts at the first triangle's third corner and
            // the edge three after poly starts at the second's, so this cuts the other diagonal.
            poly.PolyFace.MakeManifoldEdge(poly.CCWPolyEdge, poly.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, false, out newEdge, out IwPolyLoop loop, out IwPolyFace newFace);
        }

        internal static bool HasEdgeBetweenStartVertices(IwPolyEdge edge1, IwPolyEdge edge2)
        {
            edge1.StartVertex.FindPolyEdgeBetween(edge2.StartVertex, out IwPolyEdge existingEdge);
            if (existingEdge != null)
            {
                return true;
            }
            return false;
        }

        internal static void RemoveTriangleEdgesWithWeighting(IwPolyBrep result, double maxEdgeAngle = 60.0, double minCornerAngle = 45.0)
        {
            // Collects one half of every manifold, non-crease edge shared by two triangles into
            // the sorter, then removes them in the sorter's order.
            var edgeSorter = new IwTriangleEdgesToRemoveSorter(maxEdgeAngle, minCornerAngle);
            // run an analysis on all the edges in the thing
            var handledEdges = new HashSet<IwPolyEdge>();
            foreach (IwPolyEdge polyEdge in result.GetPolyEdges())
            {
                if (polyEdge.IsDisposed || !polyEdge.IsManifold() || handledEdges.Contains(polyEdge))
                {
                    continue;
                }

                handledEdges.Add(polyEdge);
                handledEdges.Add(polyEdge.Radial);

                if (polyEdge.PolyFace.GetNumberOfPolyEdges() == 3 && polyEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 3 && !polyEdge.IsSubDCrease(out double _))
                {
                    edgeSorter.AddEdge(polyEdge);
                }
            }

            while (edgeSorter.Count > 0)
            {
                IwTriangleEdgeToRemove triangleEdgeToRemove = edgeSorter.First();
                edgeSorter.Remove(triangleEdgeToRemove);

                // Each edge taken out is checked again, because earlier removals may have disposed
                // of it or merged its triangles.
                IwPolyEdge b = triangleEdgeToRemove.Edge;
                if (!b.IsDisposed && b.IsManifold() && b.PolyFace.GetNumberOfPolyEdges() == 3 && b.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
                {
                    CarefulRemoveEdge(result, b);
                }
            }
        }

        /// <summary>
        /// Spins each triangle-pair diagonal whose ends both have valence above 3, so neither end
        /// drops below 3, and spins it back when the new diagonal's averaged fold is larger.
        /// </summary>
        internal static void SpinTriangleEdgesToOptimize(IwPolyBrep result, IwMesh mesh)
        {
            foreach (IwPolyEdge b in result.GetPolyEdges())
            {
                if (b.IsDisposed)
                {
                    continue;
                }

                if (b.IsManifold() && b.PolyFace.GetNumberOfPolyEdges() == 3 && b.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
                {
                    double averageAngle = ComputeAverageAngleAroundEdge(b);
                    IwPolyEdge polyEdge1 = b.CWPolyEdge;
                    IwPolyEdge polyEdge2 = b.Radial.CWPolyEdge;

                    double angle1 = polyEdge1.CalculatePositiveCCWAngleDeg();
                    double angle2 = polyEdge2.CalculatePositiveCCWAngleDeg();

                    int bVal = b.StartVertex.ComputeValence();
                    int bVal2 = b.EndVertex.ComputeValence();

                    if (bVal > 3 && bVal2 > 3)
                    {
                        SpinEdge(result, b, out IwPolyEdge newEdge);

                        if (newEdge != null)
                        {
                            double newAngle = ComputeAverageAngleAroundEdge(newEdge);
                            // Spinning the new edge again restores the original diagonal.
                            if (averageAngle < newAngle)
                            {
                                SpinEdge(result, newEdge, out IwPolyEdge newEdge2);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds interior valence 4 vertices with four triangles around them, each folded at most
        /// 45 degrees from its neighbour, and removes all four spokes so the triangles become one
        /// quad.
        /// </summary>
        internal static void RemoveFourTrianglesInsideOfQuad(IwPolyBrep result)
        {
            foreach (IwPolyEdge b in result.GetPolyEdges())
            {
                if (b.IsDisposed)
                {
                    continue;
                }

                if (b.IsManifold() && b.PolyFace.GetNumberOfPolyEdges() == 3 && b.StartVertex.ComputeValence() == 4 && !b.StartVertex.IsLaminaVertex())
                {
                    IwPolyEdge edge = b;
                    bool allSameAngles = true;
                    for (int i = 0; i < 4; i++)
                    {
                        if (!edge.IsManifold())
                        {
                            allSameAngles = false;
                            continue;
                        }

                        if (edge.PolyFace.GetNumberOfPolyEdges() != 3)
                        {
                            allSameAngles = false;
                            continue;
                        }

                        if (ComputeEdgeAngle(edge) > 45.0)
                        {
                            allSameAngles = false;
                            continue;
                        }

                        // Next spoke around the same vertex: the radial's next edge leaves it in
                        // the neighbouring triangle.
                        edge = edge.Radial.CCWPolyEdge;
                    }

                    if (allSameAngles)
                    {
                        IwTArray<IwPolyEdge> aroundVert = IwPolyEdge.CreateArray();
                        b.StartVertex.GetStartingPolyEdges(aroundVert);

                        foreach (IwPolyEdge edge2 in aroundVert)
                        {
                            result.RemoveEdgeBetweenCoplanarFaces(edge2, true, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For a five-sided face, picks the valence 3 corner nearest 180 degrees within
        /// largestAngle, checks it again against the face normal, and requires every other corner
        /// within largestAngle of 90. With 30: a T corner of 160 and the others between 60 and 120.
        /// </summary>
        internal static IwPolyEdge FindTVertexEdgeOfFace(IwPolyFace face, double largestAngle)
        {
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

            if (face.GetNumberOfPolyEdges() != 5)
            {
                return null;

            }
            face.GetPolyEdges(polyEdges);
            int numQuadVertices = 0;
            IwPolyEdge resultEdge = null;
            double tAngle2 = 1.7976931348623158e+307;
            foreach (IwPolyEdge edge in polyEdges)
            {
                int valence = edge.StartVertex.ComputeValence();
                if (valence == 3)
                {
                    double angle = edge.CalculatePositiveCCWAngleDeg();
                    double dif = Math.Abs(180.0 - angle);
                    if (dif < tAngle2 && dif < largestAngle)
                    {
                        tAngle2 = dif;
                        resultEdge = edge;
                    }
                }

                if (valence == 4)
                {
                    numQuadVertices++;
                }
            }

            if (resultEdge != null)
            {
                IwVector3d normal = face.GetNormal(true);
                double angle = resultEdge.CalculatePositiveCCWAngleDeg(normal);

                if (Math.Abs(180.0-angle) < largestAngle)
                {
                    // check all the other vertices in the face are close to right angles
                    foreach(IwPolyEdge p in polyEdges)
                    {
                        if (p != resultEdge)
                        {
                            var angle2 = p.CalculatePositiveCCWAngleDeg(normal);
                            if(angle2 < 90.0-largestAngle || angle2 > 90.0+largestAngle)
                            {
                                return null;
                            }
                        }
                    }

                    return resultEdge;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the T edge of each five-sided face that has one; the hash array writes into the
        /// returned array so each edge appears once.
        /// </summary>
        internal static IwTArray<IwPolyEdge> FindTVertexEdges(double largestAngle, IwPolyBrep result)
        {
            var tVertexEdges = new IwTArray<IwPolyEdge>();

            var hashArray = new IwHashArray<IwPolyEdge>(tVertexEdges, 20);

            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            foreach (IwPolyFace face in result.GetPolyFaces())
            {
                if (face.GetNumberOfPolyEdges() == 5)
                {
                    polyFaces.Add(face);
                }
            }

            foreach (IwPolyFace face in polyFaces)
            {
                IwPolyEdge  resultEdge = FindTVertexEdgeOfFace(face, largestAngle);
                if (resultEdge != null)
                {
                    hashArray.AddUnique(resultEdge);
                }
            }

            return tVertexEdges;

        }

        /// <summary>
        ///  This finds 5-sided plates with an angle of less than largestAngle at the T-Vertex and extends that edge into the adjacent 5-sided polygon
        /// </summary>
        public static void Extend5SidedWithLargeTVertexAngle(double largestAngle, IwPolyBrep result, IwMesh mesh, out IwTArray<IwPolyEdge> tVertexEdges, double minSplitEdgeLength)
        {
            // Works on five-sided faces with four valence 4 corners and a valence 3 corner. If the
            // sides at that corner run within 30 degrees of each other, its edge is listed in
            // tVertexEdges; otherwise the face is extended, and the faces made five-sided are
            // checked next round until a round extends nothing.
            tVertexEdges = new IwTArray<IwPolyEdge>();

            var hashArray = new IwHashArray<IwPolyEdge>(tVertexEdges, 20);

            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            foreach (IwPolyFace face in result.GetPolyFaces())
            {
                if (face.GetNumberOfPolyEdges() == 5)
                {
                    polyFaces.Add(face);
                }
            }
            while(true)
            {
                bool done = false;
                IwTArray<IwPolyFace> nextLevelPentagons = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();

                foreach (IwPolyFace face in polyFaces)
                {
                    if (face.GetNumberOfPolyEdges() != 5)
                    {
                        continue;
                    }

                    face.GetPolyEdges(faceEdges);
                    int quadCount = 0;
                    IwPolyEdge tEdge = null;

                    foreach (IwPolyEdge edge in faceEdges)
                    {
                        int valence = edge.StartVertex.ComputeValence();
                        // With more than one valence 3 corner, the last one in loop order is used.
                        if (valence == 3)
                        {
                            tEdge = edge;
                        }

                        if (valence == 4)
                        {
                            quadCount++;
                        }
                    }

                    if (quadCount == 4 && tEdge != null)
                    {
                        IwVector3d pnt1 = tEdge.CCWVector;
                        IwVector3d pnt2 = tEdge.CWPolyEdge.CCWVector;

                        // Directions of the sides into and out of the corner; under 30 degrees
                        // apart means the corner is near flat.
                        if(pnt1.AngleBetweenInDegrees(pnt2) < 30.0)
                        {
                            hashArray.AddUnique(tEdge);
                            continue;
                        }

                        if (CanExtendFiveSidedToNextQuad(tEdge, minSplitEdgeLength))
                        {
                            ExtendFiveSidedToNextQuad(result, mesh, tEdge, out bool success, out IwPolyEdge newPoly);
                            if (success)
                            {
                                done = true;
                                // newPoly lies in the neighbour that became five-sided, which is
                                // checked next round.
                                nextLevelPentagons.Add(newPoly.PolyFace);
                            }
                        }
                    }
                }
                if(!done)
                {
                    break;
                }

                polyFaces.ReSet();
                polyFaces.Append(nextLevelPentagons);
            }
        }

        /// <summary>
        /// Removes edge unless the next edge is a crease or an end of valence under 4 would become
        /// a long run. For such an end, its two neighbours along the merged face must be closer
        /// than 1.5 times the edge length, e.g. under 3 for length 2; those ends are then un-split.
        /// Returns true once removal was called.
        /// </summary>
        internal static bool CarefulRemoveEdge(IwPolyBrep brep, IwPolyEdge edge)
        {
            if(edge.IsDisposed)
            {
                return false;
            }

            if(edge.CCWPolyEdge.IsSubDCrease(out _))
            {
                return false;
            }
            // This is to deal with the problem where removing an edge could create a 1 or 2-sided plate
            int nodeVal1 = edge.StartVertex.ComputeValence();
            int nodeVal2 = edge.EndVertex.ComputeValence();

            var nodeV1 = edge.StartVertex;
            var nodeV2 = edge.EndVertex;

            IwPolyEdge poly1 = null;
            IwPolyEdge poly2 = null;

            if (nodeVal1 < 4 || nodeVal2 < 4)
            {
                if (nodeVal1 < 4)
                {
                    IwPolyEdge poly = edge.CWPolyEdge;
                    IwPolyEdge rad = edge.Radial;
                    if (rad == null)
                        return false;
                    IwPolyEdge oppPoly = rad.CCWPolyEdge;
                    IwVector3d pnt = poly.StartPoint;
                    if (pnt.DistanceBetween(oppPoly.EndPoint) < edge.Length() *1.5)
                    {
                        // poly1 leaves the start vertex in the radial face; un-splitting it later
                        // takes out the vertex left with two edges.
                        poly1 = oppPoly;
                    }
                    else
                    {
                        return false;
                    }
                }

                if (nodeVal2 < 4)
                {
                    IwPolyEdge poly = edge.CCWPolyEdge;
                    IwPolyEdge rad = edge.Radial;
                    if (rad == null)
                        return false;
                    IwPolyEdge oppPoly = rad.CWPolyEdge;
                    IwVector3d pnt = poly.EndPoint;
                    if (pnt.DistanceBetween(oppPoly.StartPoint) < edge.Length() * 1.5)
                    {
                        // poly2 leaves the end vertex in this face, for the same clean-up.
                        poly2 = poly;
                    }
                    else
                    {
                        // not remove-able
                        return false;
                    }
                }
            }

            brep.RemoveEdgeBetweenCoplanarFaces(edge, true, null);

            if (poly1 != null)
            {
                if (!poly1.IsDisposed)
                {
                    brep.RemoveVertexUnSplitPolyEdge(poly1, out _);
                }
            }

            if (poly2 != null)
            {
                if (!poly2.IsDisposed)
                {
                    brep.RemoveVertexUnSplitPolyEdge(poly2, out _);
                }
            }

            return true;
        }



        /// <summary>
        /// Largest angle between the vertex's average normal and any spoke face normal, or between
        /// the faces across a manifold spoke. A zero vertex normal or spoke-face normal returns the
        /// huge sentinel, which callers' maxAngle tests treat as too large.
        /// </summary>
        internal static double ComputeVertexAngle(IwPolyVertex vertex)
        {
            IwVector3d vertexNorm = vertex.ComputeAverageNormal(true);
            if (vertexNorm.LengthSquared() < IwMath.ONE_EM_12_SQUARED)
            {
                return 1.7976931348623158e+307;
            }

            IwTArray<IwPolyEdge> spokePolyEdges = IwPolyEdge.CreateArray();
            vertex.GetStartingPolyEdges(spokePolyEdges);

            double maxAngle = 0.0;

            foreach (IwPolyEdge edge in spokePolyEdges)
            {
                if (edge.IsWire())
                {
                    continue;
                }

                IwPolyFace polyface = edge.PolyFace;
                if (polyface != null)
                {
                    IwVector3d normal = polyface.GetNormal(true);
                    if (normal.LengthSquared() < IwMath.ONE_EM_12_SQUARED)
                    {
                        return 1.7976931348623158e+307;
                    }

                    double angle = normal.AngleBetweenInDegrees(vertexNorm);
                    if (angle > maxAngle)
                    {
                        maxAngle = angle;
                    }

                    if (edge.IsManifold())
                    {
                        IwVector3d normal2 = edge.Radial.PolyFace.GetNormal(true);
                        if (normal2.LengthSquared() > IwMath.ONE_EM_12_SQUARED)
                        {
                            double angle2 = normal2.AngleBetweenInDegrees(normal);
                            if (angle2 > maxAngle)
                            {
                                maxAngle = angle2;
                            }
                        }
                    }
                }
            }

            return maxAngle;
        }

        /// <summary>
        /// Angle between the face normals on both sides; a radial is required, and a zero normal
        /// returns the sentinel.
        /// </summary>
        internal static double ComputeEdgeAngle(IwPolyEdge edge)
        {
            IwVector3d normal = edge.PolyFace.GetNormal(true);
            IwVector3d normal2 = edge.Radial.PolyFace.GetNormal(true);

            if (normal.LengthSquared() < IwMath.ONE_EM_12_SQUARED)
            {
                return 1.7976931348623158e+307;
            }

            if (normal2.LengthSquared() < IwMath.ONE_EM_12_SQUARED)
            {
                return 1.7976931348623158e+307;
            }

            return normal.AngleBetweenInDegrees(normal2);
        }

        /// <summary>
        /// At each end, sums the two triangles' angles there; an end is flat when within
        /// angleFromFlat of 180. True when at least one end is flat and each flat end has valence
        /// 4: with 30, 85 plus 100 at a valence 4 start qualifies.
        /// </summary>
        internal static bool DoesTriangleEdgesHaveFlatEnd(IwPolyEdge edge, double angleFromFlat = 30.0)
        {
            if (!edge.IsManifold())
            {
                return false;
            }

            IwPolyEdge radial = edge.Radial;
            // are both on same corner
            double pnt1 = edge.CalculatePositiveCCWAngleDeg() + radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
            double pnt2 = radial.CalculatePositiveCCWAngleDeg() + edge.CCWPolyEdge.CalculatePositiveCCWAngleDeg();

            double diff1 = Math.Abs(180.0 - pnt1);
            double diff2 = Math.Abs(180.0 - pnt2);

            if (diff1 > angleFromFlat && diff2 > angleFromFlat)
            {
                return false;
            }

            if (diff1 <= angleFromFlat)
            {
                if (edge.StartVertex.ComputeValence() != 4)
                {
                    return false;
                }
            }

            if (diff2 <= angleFromFlat)
            {
                if (edge.EndVertex.ComputeValence() != 4)
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Produced a mesh with edges that are tangent to surfaces
        /// </summary>
        internal static void ConvertTrianglesTo5Sided(IwPolyBrep poly, IwMesh mesh, double minEdgeSizeToSplit, double maxAngle = 60.0)
        {
            // Spins diagonals first, then merges triangle fans into five-sided faces, removes or
            // reshapes triangles next to quads, removes spokes at valence 3 vertices between one
            // triangle and two quads, and finally moves T corners and splits adjacent five-sided
            // pairs.
            SpinTriangleEdgesToOptimize(poly, mesh);


            IwTArray<IwPolyFace> faces = poly.GetPolyFaces();

            HashSet<IwPolyEdge> edgesToCheck = new HashSet<IwPolyEdge>();

            IwTArray<IwPolyFace> tris = new IwTArray<IwPolyFace>();

            IwTArray<IwPolyEdge> triEdges = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyEdge> checkedVertices = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyEdge> nodes = IwPolyEdge.CreateArray();

            foreach (IwPolyVertex v in poly.GetPolyVertices())
            {
                if (v.IsLaminaVertex())
                {
                    continue;
                }

                v.GetStartingPolyEdges(nodes);

                // Interior valence 5 vertices whose spokes are all manifold.
                if (nodes.Size == 5)
                {
                    bool allQuads = true;
                    foreach (IwPolyEdge node in nodes)
                    {
                        if (!node.IsManifold())
                        {
                            allQuads = false;
                            break;
                        }
                    }
                    if (!allQuads)
                    {
                        continue;
                    }

                    foreach (IwPolyEdge node in nodes)
                    {
                        if (node.PolyFace.GetNumberOfPolyEdges() == 3 && node.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
                        {
                            // radial triangle
                            if (node.CalculateFaceDifferenceRadialAngleInDegrees() > maxAngle)
                            {
                                continue;
                            }

                            // oppEdge is the next spoke from the same vertex, in the triangle
                            // across node.
                            IwPolyEdge oppEdge = node.Radial.CCWPolyEdge;

                            if (oppEdge.CalculateFaceDifferenceRadialAngleInDegrees() > maxAngle)
                            {
                                continue;
                            }

                            if (oppEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
                            {
                                IwPolyEdge triEdge = oppEdge.Radial.CCWPolyEdge;
                                // Sum of three triangle angles at the vertex; between 160 and 200
                                // means the fan is nearly straight.
                                double nodeOppAngle = node.CalculatePositiveCCWAngleDeg() + oppEdge.CalculatePositiveCCWAngleDeg() + triEdge.CalculatePositiveCCWAngleDeg();

                                if (nodeOppAngle > 160.0 && nodeOppAngle < 200.0)
                                {
                                    double adj = node.CWPolyEdge.CalculatePositiveCCWAngleDeg();
                                    double opAdj = triEdge.CCWPolyEdge.CalculatePositiveCCWAngleDeg();


                                    // The corners at both ends of the fan must each be at least
                                    // maxAngle.
                                    if (adj >= maxAngle && opAdj >= maxAngle)
                                    {

                                        if (node.CWPolyEdge.CalculateFaceDifferenceRadialAngleInDegrees() > maxAngle)
                                        {
                                            continue;
                                        }

                                        if (triEdge.CalculateFaceDifferenceRadialAngleInDegrees() > maxAngle)
                                        {
                                            continue;
                                        }

                                        if (oppEdge.CCWPolyEdge.CalculateFaceDifferenceRadialAngleInDegrees() > maxAngle)
                                        {
                                            continue;
                                        }


                                        // Removing two spokes merges the three triangles; the
                                        // vertex drops to valence 3 and becomes a near-flat corner
                                        // of one five-sided face. break allows one merge per
                                        // vertex.
                                        poly.RemoveEdgeBetweenCoplanarFaces(node, true, null);
                                        poly.RemoveEdgeBetweenCoplanarFaces(oppEdge, true, null);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            

            foreach (IwPolyFace face in faces)
            {
                if (face.GetNumberOfPolyEdges() == 3)
                {
                    face.GetPolyEdges(triEdges);

                    IwPolyEdge edgeToRemove = null;

                    foreach (IwPolyEdge triEdge in triEdges)
                    {
                        if (!triEdge.IsManifold())
                            continue;

                        if (triEdge.IsSubDCrease(out double _))
                        {
                            continue;
                        }

                        IwPolyEdge oppEdge = triEdge.CWPolyEdge;

                        if (triEdge.PolyFace.GetNumberOfPolyEdges() > 4)
                            continue;

                        if (triEdge.Radial != null && triEdge.Radial.PolyFace.GetNumberOfPolyEdges() > 4)
                            continue;

                        // Wants a triangle with a high-valence start and two other corners of
                        // valence 4 or less.
                        if (triEdge.StartVertex.ComputeValence() <= 4 || triEdge.EndVertex.ComputeValence() > 4 || oppEdge.StartVertex.ComputeValence() > 4)
                            continue;
                        
                        double edgeAngle = 1.7976931348623158e+307;
                        if (triEdge.IsManifold())
                        {
                            edgeAngle = ComputeEdgeAngle(triEdge);
                        }

                        double edgeAngle2 = 1.7976931348623158e+307;
                        if (oppEdge.IsManifold())
                        {
                            edgeAngle2 = ComputeEdgeAngle(oppEdge);
                        }

                        // Each candidate side needs a flat end; one without it gets the sentinel
                        // angle, and with neither the side is skipped.
                        int numTestedTangent = 2;
                        // Never convert without a tangent

                        if (!DoesTriangleEdgesHaveFlatEnd(triEdge))
                        {
                            edgeAngle = 1.7976931348623158e+307;
                            numTestedTangent--;
                        }

                        if (!DoesTriangleEdgesHaveFlatEnd(oppEdge))
                        {
                            edgeAngle2 = 1.7976931348623158e+307;
                            numTestedTangent--;
                        }

                        if (numTestedTangent == 0)
                        {
                            continue;
                        }


                        // The longer of triEdge and the previous side is chosen, unless its fold
                        // exceeds maxAngle and the other folds less.
                        if (triEdge.Length() > oppEdge.Length())
                        {
                            if (!triEdge.IsManifold())
                            {
                                break;
                            }

                            if (edgeAngle > maxAngle && edgeAngle2 < edgeAngle)
                            {
                                edgeToRemove = oppEdge;
                                break;
                            }
                            edgeToRemove = triEdge;
                            break;
                        }
                        else
                        {
                            if (!oppEdge.IsManifold())
                            {
                                break;
                            }

                            if (edgeAngle2 > maxAngle && edgeAngle < edgeAngle2)
                            {
                                edgeToRemove = triEdge;
                                break;
                            }

                            edgeToRemove = oppEdge;
                            break;
                        }
                    }

                    // Fallback: the triangle's longest side, if it is manifold.
                    if (edgeToRemove == null)
                    {
                        // Try longest edge
                        double maxLength = 0.0;
                        IwPolyEdge maxEdge = null;
                        foreach (IwPolyEdge triEdge in triEdges)
                        {
                            double len2 = triEdge.Length();
                            if (len2 > maxLength)
                            {
                                maxLength = len2;
                                maxEdge = triEdge;
                            }
                        }

                        if (maxEdge != null)
                        {
                            if (maxEdge.IsManifold())
                            {
                                edgeToRemove = maxEdge;
                            }
                        }
                    }

                    // Rejected when either face touches the boundary by an edge or a corner.
                    if (edgeToRemove != null)
                    {
                        edgeToRemove.PolyFace.GetPolyEdges(triEdges);
                        bool hasLaminaEdge = false;
                        foreach (IwPolyEdge polyEdge in triEdges)
                        {
                            if (polyEdge.IsLamina())
                            {
                                hasLaminaEdge = true;
                            }

                            if (polyEdge.StartVertex.IsLaminaVertex())
                            {
                                hasLaminaEdge = true;
                            }
                        }

                        edgeToRemove.Radial.PolyFace.GetPolyEdges(triEdges);
                        foreach (IwPolyEdge polyEdge in triEdges)
                        {
                            if (polyEdge.IsLamina())
                            {
                                hasLaminaEdge = true;
                            }
                            if (polyEdge.StartVertex.IsLaminaVertex())
                            {
                                hasLaminaEdge = true;
                            }
                        }

                        if (hasLaminaEdge)
                        {
                            edgeToRemove = null;
                        }
                    }

                    if (edgeToRemove != null && edgeToRemove.Radial.PolyFace.GetNumberOfPolyEdges() > 4)
                    {
                        edgeToRemove = null;
                    }

                    if (edgeToRemove != null && !edgeToRemove.IsSubDCrease(out double _))
                    {
                        double angle = ComputeEdgeAngle(edgeToRemove);

                        bool fixVertex = false;

                        // A large fold or vertex angle at the edge's ends or the four nearby
                        // corners sends it to checkedVertices instead; only edgesToCheck is
                        // removed below.
                        if (angle > maxAngle)
                        {
                            fixVertex = true;
                        }

                        if (ComputeVertexAngle(edgeToRemove.StartVertex) > maxAngle)
                        {
                            fixVertex = true;
                        }

                        if (ComputeVertexAngle(edgeToRemove.EndVertex) > maxAngle)
                        {
                            fixVertex = true;
                        }

                        if (ComputeVertexAngle(edgeToRemove.CCWPolyEdge.EndVertex) > maxAngle)
                        {
                            fixVertex = true;
                        }
                        if (ComputeVertexAngle(edgeToRemove.CWPolyEdge.StartVertex) > maxAngle)
                        {
                            fixVertex = true;
                        }

                        if (ComputeVertexAngle(edgeToRemove.Radial.CCWPolyEdge.EndVertex) > maxAngle)
                        {
                            fixVertex = true;
                        }
                        if (ComputeVertexAngle(edgeToRemove.Radial.CWPolyEdge.StartVertex) > maxAngle)
                        {
                            fixVertex = true;
                        }

                        if (!fixVertex)
                        {
                            edgesToCheck.Add(edgeToRemove);
                        }
                        else
                        {
                            checkedVertices.Add(edgeToRemove);
                        }
                    }
                }
            }

            var vertEdges = IwPolyEdge.CreateArray();
            var quadEdges = IwPolyEdge.CreateArray();

            // There may be problems with edges remaining along and-points
            foreach (IwPolyEdge startEdge in new HashSet<IwPolyEdge>(edgesToCheck))
            {
                // The loop runs over a copy because pairs are taken out of edgesToCheck inside it.
                if (startEdge.IsDisposed)
                {
                    continue;
                }

                IwPolyFace face = startEdge.PolyFace;

                if (face.GetNumberOfPolyEdges() != 3)
                {
                    continue;
                }

                startEdge.EndVertex.GetStartingPolyEdges(vertEdges);

                foreach (IwPolyEdge nextEdge in vertEdges)
                {
                    if (nextEdge == startEdge)
                    {
                        continue;
                    }

                    if (edgesToCheck.Contains(nextEdge) && nextEdge.PolyFace.GetNumberOfPolyEdges() == 3)
                    {
                        // Both triangle sides must lead into the same quad; otherwise this start
                        // edge is dropped.
                        if (startEdge.Radial.PolyFace != nextEdge.Radial.PolyFace || nextEdge.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                        {
                            break;
                        }

                        int valence1 = startEdge.EndVertex.ComputeValence();
                        int valence2 = startEdge.StartVertex.ComputeValence();
                        int valence3 = nextEdge.EndVertex.ComputeValence();

                        // High valence: both triangle sides are removed and the shared corner
                        // moves halfway toward its neighbours' average, e.g. from (0,0,0) with
                        // average (1,0,0) to (0.5,0,0), projected within its longest spoke.
                        if (valence1 > 5 || valence2 > 4 || valence3 > 4)
                        {
                            IwPolyEdge opp = startEdge.Radial.CCWPolyEdge;
                            IwPolyEdge triEdge1 = startEdge.CWPolyEdge;
                            IwPolyEdge triEdge2 = nextEdge.Radial.CWPolyEdge;
                            IwPolyVertex quadCorner = startEdge.EndVertex;

                            IwVector3d vertNorm = quadCorner.ComputeAverageNormal(true);

                            if (!CarefulRemoveEdge(poly, startEdge))
                            {
                                break;
                            }

                            edgesToCheck.Remove(startEdge);

                            if (!CarefulRemoveEdge(poly, nextEdge))
                            {
                                break;
                            }

                            edgesToCheck.Remove(nextEdge);

                            quadCorner.GetStartingPolyEdges(quadEdges);
                            IwVector3d newPnt = quadCorner.Point * quadEdges.Size;
                            double maxDist = 0.0;

                            foreach (IwPolyEdge edge in quadEdges)
                            {
                                newPnt += edge.EndPoint;
                                maxDist = Math.Max(maxDist, edge.Length());
                            }

                            newPnt /= (2.0 * quadEdges.Size);

                            newPnt = ProjectPointWithNormalAndDistance(newPnt, vertNorm, mesh, maxDist);

                            quadCorner.Point = newPnt;

                            // Finds a surviving edge of the merged region and fills its face; if
                            // none survive, an assertion fires.
                            if (opp.IsDisposed)
                            {
                                opp = triEdge1;
                                if (opp.IsDisposed)
                                {
                                    opp = triEdge2;

                                }
                            }
                            if (!opp.IsDisposed)
                            {
                                FillIn6SidedAndUpFace(opp.PolyFace, poly, mesh);
                                break;
                            }

                            IwAssert.Fails("ConvertTrianglesTo5Sided");
                            break;
                        }
                        else
                        {
                            // Make a 5-sided and call it a day
                            IwVector3d triangleCenter = (startEdge.StartPoint + startEdge.EndPoint + nextEdge.EndPoint) / 3.0;
                            // fill 2 spaces with pentagons
                            IwVector3d norm1 = startEdge.StartVertex.ComputeAverageNormal(true);
                            // Otherwise one triangle side is removed and the other split at the
                            // projected triangle centre, which is then joined to triCCW, making
                            // five-sided faces.
                            IwVector3d norm2 = startEdge.EndVertex.ComputeAverageNormal(true);
                            IwVector3d norm3 = nextEdge.EndVertex.ComputeAverageNormal(true);
                            IwVector3d norm = norm1 + norm2 + norm3;
                            IwPolyEdge triCCW = startEdge.Radial.CCWPolyEdge;
                            double maxLength = Math.Max(startEdge.Length(), nextEdge.Length());
                            norm.Unitize();
                            triangleCenter = ProjectPointWithNormalAndDistance(triangleCenter, norm, mesh, maxLength);

                            if (!CarefulRemoveEdge(poly, startEdge))
                            {
                                break;
                            }

                            // Widen triCCW - Make a pent on each side

                            poly.MakeVertexSplitPolyEdge(nextEdge, triangleCenter, out _, out _);
                            if (!triCCW.IsDisposed)
                            {
                                triCCW.PolyFace.MakeManifoldEdge(triCCW, nextEdge.Radial, false, out _, out _, out _);
                            }
                            edgesToCheck.Remove(startEdge);
                            edgesToCheck.Remove(nextEdge);
                            break;
                        }
                    }
                }
            }


            // Remaining flagged edges are removed only if both their faces still have at most four
            // sides.
            foreach (IwPolyEdge edge in edgesToCheck)
            {
                if (edge.PolyFace != null && edge.PolyFace.GetNumberOfPolyEdges() <= 4 && edge.Radial != null && edge.Radial.PolyFace.GetNumberOfPolyEdges() <= 4)
                {
                    CarefulRemoveEdge(poly, edge);
                }
            }


            IwTArray<IwPolyVertex> allVertices = poly.GetPolyVertices();

            edgesToCheck.Clear();

            var handledVertices = new HashSet<IwPolyVertex>();
            // Find all the T-Vertices
            foreach (IwPolyVertex v in allVertices)
            {
                if (handledVertices.Contains(v))
                {
                    continue;
                }

                // Interior valence 3 vertices with one triangle, two quads, no crease and no fold
                // above maxAngle have all their spokes removed.
                if (v.ComputeValence() != 3)
                {
                    continue;
                }

                if (v.IsLaminaVertex())
                {
                    continue;
                }

                v.GetStartingPolyEdges(triEdges);

                int triCount = 0;
                int quadCount = 0;
                foreach (IwPolyEdge polyEdge in triEdges)
                {
                    int fs = polyEdge.PolyFace.GetNumberOfPolyEdges();

                    if (fs == 3)
                    {
                        triCount++;
                    }

                    if (fs == 4)
                    {
                        quadCount++;
                    }

                    if (polyEdge.IsSubDCrease(out double _))
                    {
                        triCount = 0;
                        quadCount = 0;
                        break;
                    }

                    if (polyEdge.CalculateFaceDifferenceRadialAngleInDegrees() > maxAngle)
                    {
                        triCount = 0;
                        quadCount = 0;
                        break;
                    }
                }

                if (triCount == 1 && quadCount == 2)
                {
                    // Neighbours are marked handled so adjacent candidates are not both taken in
                    // this pass.
                    foreach (IwPolyEdge polyEdge in triEdges)
                    {
                        handledVertices.Add(polyEdge.EndVertex);
                        handledVertices.Add(polyEdge.CCWPolyEdge.EndVertex);
                    }


                    foreach (IwPolyEdge polyEdge in triEdges)
                    {
                        edgesToCheck.Add(polyEdge);
                    }
                }
            }


            foreach (IwPolyEdge edge in edgesToCheck)
            {


                if (edge.PolyFace != null)
                {
                    CarefulRemoveEdge(poly, edge);
                }
            }

            var tSet = new HashSet<IwPolyEdge>();
            poly.FindTVertices(tSet);

            foreach (IwPolyEdge tVertex in tSet)
            {
                if (!tVertex.IsSubDCrease(out double _))
                {
                    // Plane through the midpoint of the T corner's two neighbours, with its normal
                    // along the line joining them; where it crosses either side is a point equally
                    // far from both neighbours.
                    IwVector3d mid1 = (tVertex.EndPoint + tVertex.CWPolyEdge.StartPoint) / 2.0;
                    IwVector3d dir1 = tVertex.EndPoint - tVertex.CWPolyEdge.StartPoint;
                    dir1.UnitizeIfNonZero();
                    IwGeometryUtilities.LinePlaneIntersect(tVertex.StartPoint, tVertex.CCWVector, mid1, dir1, out double par1, out _);
                    IwGeometryUtilities.LinePlaneIntersect(tVertex.CWPolyEdge.StartPoint, tVertex.CWPolyEdge.CCWVector, mid1, dir1, out double par2, out _);

                    IwVector3d endPoint = tVertex.StartPoint;

                    // The T corner slides there on its own side when the parameter lies between
                    // the epsilon and 0.75, otherwise onto the previous side when between 0.25 and
                    // nearly 1; else it stays.
                    if (par1 < 0.75 && par1 > IwMath.ONE_EM_12)
                    {
                        endPoint = tVertex.Evaluate(par1);
                    }
                    else if (par2 > 0.25 && par2 < (0.999999999999))
                    {
                        endPoint = tVertex.CWPolyEdge.Evaluate(par2);
                    }

                    tVertex.StartVertex.Point = endPoint;
                }
            }


            foreach (IwPolyEdge tVertex in tSet)
            {
                if (!tVertex.IsSubDCrease(out double _))
                {
                    IwVector3d faceNorm = tVertex.PolyFace.GetNormal(true);

                    IwPolyEdge quad1 = tVertex.CCWPolyEdge;
                    IwPolyEdge quad2 = quad1.CCWPolyEdge;
                    IwPolyEdge quad3 = quad2.CCWPolyEdge;
                    IwPolyEdge quad4 = quad3.CCWPolyEdge;

                    if (quad2.Radial != null && tVertex.Radial != null && quad1.Radial != null && quad2.StartVertex.ComputeValence() == 4 && tVertex.EndVertex.ComputeValence() == 4)
                    {
                        IwPolyEdge nearQuad2 = quad2.Radial.CCWPolyEdge;

                        IwVector3d nearDir = nearQuad2.CCWVector;
                        IwVector3d farDir = quad1.CCWVector;

                        IwPolyEdge nearQuad1 = tVertex.Radial.CWPolyEdge;
                        IwVector3d nwarDirQuad1 = nearQuad1.CCWVector;

                        double angle1 = faceNorm.CCWAngleBetweenInDegrees(nwarDirQuad1, farDir);
                        double angle2 = faceNorm.CCWAngleBetweenInDegrees(nwarDirQuad1, nearDir);

                        // When the sides beyond the T corner bend more than 3 degrees about the
                        // face normal, vertices slide along their edges onto a plane through
                        // nearQuad2's end, lining the row up; only parameters in (0.5, 1) are
                        // used.
                        if (angle1 - angle2 > 3.0)
                        {
                            IwVector3d vec = nearQuad2.EndPoint - nearQuad1.StartPoint;
                            if (vec.LengthSquared() > IwMath.ONE_EM_12_SQUARED)
                            {
                                IwVector3d proj = vec * faceNorm;
                                proj.Unitize();

                                IwVector3d mid = nearQuad2.EndPoint;
                                
                                IwGeometryUtilities.LinePlaneIntersect(tVertex.StartPoint, tVertex.CCWVector, mid, proj, out double par1, out _);
                                if (par1 > 0.5 && par1 < 1.0)
                                {
                                    tVertex.EndVertex.Point = tVertex.Evaluate(par1);
                                }
                                
                                IwPolyEdge quad2OtherRad = quad1.Radial.CWPolyEdge;
                                IwGeometryUtilities.LinePlaneIntersect(quad2OtherRad.StartPoint, quad2OtherRad.CCWVector, mid, proj, out double par3, out _);
                                
                                if (par3 > 0.5 && par3 < 1.0)
                                {
                                    quad2OtherRad.EndVertex.Point = quad2OtherRad.Evaluate(par3);
                                }
                            }
                        }
                    }
                    if (quad2.Radial != null && quad4.Radial != null && quad3.Radial != null && quad2.EndVertex.ComputeValence() == 4 && quad4.StartVertex.ComputeValence() == 4)
                    {
                        IwPolyEdge near1 = quad2.Radial.CWPolyEdge;
                        IwVector3d near2Dir = -near1.CCWVector;
                        IwVector3d near4Dir = - quad3.CCWVector;
                        IwPolyEdge near4 = quad4.Radial.CCWPolyEdge;
                        IwVector3d far2Dir = -near4.CCWVector;

                        faceNorm = -faceNorm;
                        double angle1 = faceNorm.CCWAngleBetweenInDegrees(far2Dir, near4Dir);
                        double angle2 = faceNorm.CCWAngleBetweenInDegrees(far2Dir, near2Dir);

                        // Mirrored on the far side with the normal flipped, using only parameters
                        // in (0, 0.5).
                        if (angle1 - angle2 > 3.0)
                        {
                            IwVector3d vec = near1.StartPoint - near4.EndPoint;
                            if (vec.Length() > IwMath.ONE_EM_12)
                            {
                                IwVector3d proj = vec * faceNorm;
                                proj.Unitize();

                                IwVector3d midPnt = near1.StartPoint;
                                IwGeometryUtilities.LinePlaneIntersect(quad4.StartPoint, quad4.CCWVector, midPnt, proj, out double par, out _);
                                if (par > 0 && par < 0.5)
                                {
                                    quad4.StartVertex.Point = quad4.Evaluate(par);
                                }

                                IwPolyEdge other = quad3.Radial.CCWPolyEdge;
                                IwGeometryUtilities.LinePlaneIntersect(other.StartPoint, other.CCWVector, midPnt, proj, out double par2, out _);
                                if (par2 > 0 && par2 < 0.5)
                                {
                                    other.StartVertex.Point = other.Evaluate(par2);
                                }
                            }
                        }
                    }
                }
            }


            // Finally, pairs of adjacent five-sided faces are split, skipping shared sides shorter
            // than minEdgeSizeToSplit.
            SplitAdjacentFiveSided(poly, minEdgeSizeToSplit);
        }


        internal static void ConvertTrianglesTo5SidedByEdgeMove(IwPolyBrep poly, IwMesh mesh, double minEdgeSizeToSplit)
        {
            // For each triangle, picks a side with a high-valence corner whose other corners are
            // at valence 4 or less and whose neighbours are quads, then removes it or the
            // triangle's next or previous side, whichever has at most four sides on both faces at
            // that moment.
            IwTArray<IwPolyFace> faces = poly.GetPolyFaces();

            IwTArray<IwPolyEdge> edgesToCheck = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyFace> tris = new IwTArray<IwPolyFace>();

            IwTArray<IwPolyEdge> triEdges = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyEdge> nodes = IwPolyEdge.CreateArray();

            foreach (IwPolyFace face in faces)
            {
                if (face.GetNumberOfPolyEdges() == 3)
                {
                    face.GetPolyEdges(triEdges);

                    IwPolyEdge edgeToRemove = null;
                    double edgeAngle = 1.7976931348623158e+307;


                    foreach (IwPolyEdge triEdge in triEdges)
                    {
                        if (triEdge.IsManifold())
                        {
                            IwPolyEdge oppEdge = triEdge.CWPolyEdge;
                            if (!oppEdge.IsManifold())
                            {
                                continue;
                            }

                            IwPolyEdge triEdge2 = triEdge.CCWPolyEdge;
                            if (!triEdge2.IsManifold())
                            {
                                continue;
                            }

                            if (triEdge.IsSubDCrease(out double _))
                            {
                                continue;
                            }

                            if (triEdge.StartVertex.ComputeValence() > 4 && triEdge.EndVertex.ComputeValence() <= 4 && oppEdge.StartVertex.ComputeValence() <= 4)
                            {
                                if (triEdge.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                                {
                                    continue;

                                }

                                IwPolyEdge otherOPP = triEdge.Radial.CCWPolyEdge;
                                if (!otherOPP.IsManifold())
                                {
                                    continue;
                                }

                                if (otherOPP.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                                {
                                    continue;
                                }

                                edgeAngle = triEdge.CalculateFaceDifferenceRadialAngleInDegrees();
                                edgeToRemove = triEdge;
                            }

                            // Mirrored test with the high valence at the end; it replaces the
                            // first choice only when it folds less.
                            if (triEdge.EndVertex.ComputeValence() > 4 && triEdge.StartVertex.ComputeValence() <= 4 && triEdge2.EndVertex.ComputeValence() <= 4 && triEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                            {
                                IwPolyEdge otherOPP = oppEdge.Radial.CWPolyEdge;
                                if (otherOPP.IsManifold() && otherOPP.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                                {
                                    double angle = oppEdge.CalculateFaceDifferenceRadialAngleInDegrees();
                                    if (angle < edgeAngle)
                                    {
                                        edgeAngle = angle;
                                        edgeToRemove = triEdge;
                                    }
                                }
                            }
                        }
                    }

                    if (edgeToRemove != null)
                    {
                        edgeToRemove.PolyFace.GetPolyEdges(triEdges);
                        bool hasLaminaEdge = false;
                        foreach (IwPolyEdge polyEdge in triEdges)
                        {
                            if (polyEdge.IsLamina())
                            {
                                hasLaminaEdge = true;
                            }

                            if (polyEdge.StartVertex.IsLaminaVertex())
                            {
                                hasLaminaEdge = true;
                            }
                        }

                        edgeToRemove.Radial.PolyFace.GetPolyEdges(triEdges);
                        foreach (IwPolyEdge polyEdge in triEdges)
                        {
                            if (polyEdge.IsLamina())
                            {
                                hasLaminaEdge = true;
                            }
                            if (polyEdge.StartVertex.IsLaminaVertex())
                            {
                                hasLaminaEdge = true;
                            }
                        }

                        if (hasLaminaEdge)
                        {
                            edgeToRemove = null;
                        }

                    }

                    if (edgeToRemove != null && edgeToRemove.Radial.PolyFace.GetNumberOfPolyEdges() > 4)
                    {
                        edgeToRemove = null;
                    }

                    if (edgeToRemove != null)
                    {
                        edgesToCheck.Add(edgeToRemove);
                    }
                }
            }

            foreach (IwPolyEdge edge in edgesToCheck)
            {


                if (edge.PolyFace != null)
                {
                    if (edge.PolyFace.GetNumberOfPolyEdges() <= 4 && edge.Radial != null && edge.Radial.PolyFace.GetNumberOfPolyEdges() <= 4)
                    {
                        CarefulRemoveEdge(poly, edge);
                    }
                    else if (edge.CCWPolyEdge.PolyFace.GetNumberOfPolyEdges() <= 4 && edge.CCWPolyEdge.Radial != null && edge.CCWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() <= 4)
                    {
                        CarefulRemoveEdge(poly, edge.CCWPolyEdge);
                    }
                    else if (edge.CWPolyEdge.PolyFace.GetNumberOfPolyEdges() <= 4 && edge.CWPolyEdge.Radial != null && edge.CWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() <= 4)
                    {
                        CarefulRemoveEdge(poly, edge.CWPolyEdge);
                    }
                }
            }
        }

        /// <summary>
        /// For each quad, compares corner normals at opposite corners; past minAngle, a diagonal
        /// goes through the corners with the larger vertex-angle sum unless that edge exists. At
        /// most one diagonal per quad.
        /// </summary>
        internal static void InsertEdgesAtHighAngles(IwPolyBrep poly, IwMesh mesh, double minAngle)
        {
            IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.CreateArray();

            var quadPolyEdges = IwPolyEdge.CreateArray();


            foreach (IwPolyFace face in poly.GetPolyFaces())
            {
                if (face.GetNumberOfPolyEdges() == 4)
                {
                    face.GetPolyEdges(quadPolyEdges);

                    for (int i = 0; i < 2; i++)
                    {
                        IwPolyEdge firstPoly = quadPolyEdges[i];
                        IwPolyEdge oppPoly = quadPolyEdges.GetWithWrapAround(i + 2);

                        // Corner normals come from the * of the two side vectors at each corner; a
                        // near-zero one, from collinear sides, skips the pair.
                        IwVector3d firstCornerNormal = firstPoly.CCWVector * firstPoly.CWPolyEdge.CWVector;
                        IwVector3d oppCornerNormal = oppPoly.CCWVector * oppPoly.CWPolyEdge.CWVector;

                        // Check if parallelograms

                        if (firstCornerNormal.LengthSquared() > IwMath.ONE_EM_24 && oppCornerNormal.LengthSquared() > IwMath.ONE_EM_24)
                        {
                            double angle = firstCornerNormal.AngleBetweenInDegrees(oppCornerNormal);

                            if (angle > minAngle)
                            {
                                double startAngle1 = ComputeVertexAngle(firstPoly.StartVertex);
                                double startAngle2 = ComputeVertexAngle(oppPoly.StartVertex);
                                double endAngle1 = ComputeVertexAngle(firstPoly.EndVertex);
                                double endAngle2 = ComputeVertexAngle(oppPoly.EndVertex);

                                firstPoly.StartVertex.FindPolyEdgeBetween(oppPoly.StartVertex, out IwPolyEdge startEdge);
                                firstPoly.EndVertex.FindPolyEdgeBetween(oppPoly.EndVertex, out IwPolyEdge endEdge);

                                if (startEdge == null)
                                {
                                    // If the start corners' angles are no larger and the other
                                    // diagonal already exists, the next pair is tried.
                                    if (startAngle1 + startAngle2 <= endAngle1 + endAngle2 && endEdge != null)
                                    {
                                        continue;
                                    }
                                    // insert edges between starting node

                                    face.MakeManifoldEdge(firstPoly, oppPoly, false, out _, out _, out _);
                                    break;
                                }

                                if (endEdge == null)
                                {
                                    if (endAngle1 + endAngle2 > startAngle1 + startAngle2 || startEdge == null)
                                    {
                                        // The CW edges start at the other two corners, so this is
                                        // the other diagonal.
                                        face.MakeManifoldEdge(firstPoly.CWPolyEdge, oppPoly.CWPolyEdge, false, out _, out _, out _);
                                        break;
                                    }
                                }
                                continue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flags interior valence 4 vertices whose opposite spokes, 0 with 2 and 1 with 3, differ
        /// in length by more than 1.75 times, e.g. 2.0 against 1.0, plus up to two rings of
        /// neighbours not at valence 3. Six rounds then move them, place T-like vertices and drop
        /// the flagged vertices to the mesh.
        /// </summary>
        internal static void SmoothVerticesOfSmallerEdges(IwPolyBrep brep, IwMesh mesh)
        {
            var verticesToSmooth = new HashSet<IwPolyVertex>();

            IwTArray<IwPolyVertex> verts = brep.GetPolyVertices();

            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgeArray2 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgeArray3 = new IwTArray<IwPolyEdge>();

            double maxRatio = 1.75;
            foreach (IwPolyVertex vt in verts)
            {
                vt.GetStartingPolyEdges(edgeArray);
                if (edgeArray.Size == 4 && !vt.IsLaminaVertex())
                {
                    double w = edgeArray[0].Length();
                    double x = edgeArray[1].Length();
                    double y = edgeArray[2].Length();
                    double z = edgeArray[3].Length();

                    if (w > maxRatio * y || y > maxRatio * w || x > maxRatio * z || z > maxRatio * x)
                    {
                        verticesToSmooth.Add(vt);

                        foreach (IwPolyEdge p in edgeArray)
                        {
                            if (!p.EndVertex.IsLaminaVertex())
                            {
                                p.EndVertex.GetStartingPolyEdges(edgeArray2);
                                if (edgeArray2.Size != 3)
                                {
                                    verticesToSmooth.Add(p.EndVertex);

                                    foreach (IwPolyEdge p2 in edgeArray2)
                                    {
                                        if (!p2.EndVertex.IsLaminaVertex())
                                        {
                                            p2.EndVertex.GetStartingPolyEdges(edgeArray3);
                                            if (edgeArray3.Size != 3)
                                            {
                                                verticesToSmooth.Add(p2.EndVertex);

                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }


            IwTArray<IwPolyVertex> realVertices = new IwTArray<IwPolyVertex>(verticesToSmooth);
            var newPoints = new IwTArray<IwVector3d>();
            newPoints.SetSize(realVertices.Size);

            for(int i=0; i<6; i++)
            {
                // New positions are computed for all flagged vertices before any is applied, so
                // each round reads the previous round's positions.
                for(int j=0; j<realVertices.Size; j++)
                {
                    IwPolyVertex vert = realVertices[j];
                    vert.GetStartingPolyEdges(edgeArray);
                    IwVector3d avgPnt = IwVector3d.Zero;

                    foreach(IwPolyEdge p in edgeArray)
                    {
                        avgPnt += p.EndPoint;
                    }

                    avgPnt /= edgeArray.Size;

                    // Three parts old position to one part neighbour average.
                    newPoints[j] = ( 3.0*vert.Point + avgPnt) / 4.0;
                }

                for (int j = 0; j < realVertices.Size; j++)
                {
                    realVertices[j].Point = newPoints[j];
                }

                // Valence 3 vertices next to a five-sided face are put at the midpoint of their
                // two neighbours on that face.
                foreach (IwPolyVertex vert in verts)
                {
                    vert.GetStartingPolyEdges(edgeArray);
                    if (edgeArray.Size == 3)
                    {
                        foreach (IwPolyEdge p in edgeArray)
                        {
                            if (p.PolyFace.GetNumberOfPolyEdges() == 5)
                            {
                                vert.Point = (p.EndPoint + p.CWPolyEdge.StartPoint) / 2.0;
                                break;
                            }
                        }
                    }
                }

                brep.DropVertexPointsToMesh(mesh, realVertices, false);

            }
        }

        /// <summary>
        /// Up to ten rounds split pairs of neighbouring five-sided faces: the shared side gets a
        /// midpoint, joined in each face to the corner opposite it, turning both into quads when
        /// those corners are near flat.
        /// </summary>
        internal static void SplitAdjacentFiveSided(IwPolyBrep brep, double minEdgeSizeToSplit)
        {
            bool done = false;
            int count = 0;
            while (!done)
            {
                count++;
                if (count > 10)
                    break;
                
                done = true;

                HashSet<IwPolyFace> pentagons = new HashSet<IwPolyFace>();

                foreach (IwPolyFace f in brep.GetPolyFaces())
                {
                    if(f.GetNumberOfPolyEdges() == 5)
                    {
                        pentagons.Add(f);
                    }
                }

                IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();
                foreach (IwPolyFace face in pentagons)
                {
                    face.GetPolyEdges(tempEdges);

                    foreach (IwPolyEdge edge in tempEdges)
                    {
                        if (edge.IsManifold())
                        {
                            IwPolyFace oppFace = edge.Radial.PolyFace;
                            if (oppFace != null && oppFace.GetNumberOfPolyEdges() == 5)
                            {
                                // Three edges ahead in a five-sided face is the side opposite the
                                // shared one; its start is the opposite corner, whose two
                                // neighbours must not be valence 3.
                                IwPolyEdge edge1 = edge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
                                IwPolyEdge edge2 = edge.Radial.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;

                                if (edge1.EndVertex.ComputeValence() != 3 && edge1.CWPolyEdge.StartVertex.ComputeValence() != 3 && edge2.EndVertex.ComputeValence() != 3 && edge2.CWPolyEdge.StartVertex.ComputeValence() != 3)
                                {
                                    IwVector3d normal1 = edge1.PolyFace.GetNormal(true);
                                    IwVector3d normal2 = edge2.PolyFace.GetNormal(true);

                                    double angle1 = edge1.CalculatePositiveCCWAngleDeg();
                                    double angle2 = edge2.CalculatePositiveCCWAngleDeg();

                                    // The opposite corners must lie between 135 and 200 degrees.
                                    if (angle1 < 135.0 || angle1 > 200.0 || angle2 < 135.0 || angle2 > 200.0)
                                    {
                                        continue;
                                    }
                                    // Shared sides shorter than minEdgeSizeToSplit are left as
                                    // they are.
                                    if (edge.Length() < minEdgeSizeToSplit)
                                    {
                                        continue;
                                    }

                                    IwVector3d midPnt = edge.Evaluate(0.5);
                                    brep.MakeVertexSplitPolyEdge(edge, midPnt, out IwPolyEdge newPoly1, out IwPolyVertex newPolyVert);

                                    newPoly1.PolyFace.MakeManifoldEdge(newPoly1, edge1, false, out IwPolyEdge newPoly, out IwPolyLoop loop, out IwPolyFace oppFace1);
                                    edge.Radial.PolyFace.MakeManifoldEdge(edge.Radial, edge2, false, out IwPolyEdge newPoly2, out _, out _);

                                    done = false;
                                }
                                continue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves an interior vertex to the plain average of its neighbours, without projecting to
        /// the mesh.
        /// </summary>
        internal static void SmoothVertex(IwPolyVertex vert)
        {
            if (vert.IsLaminaVertex())
            {
                return;
            }

            IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.CreateArray();
            vert.GetStartingPolyEdges(polyEdges);

            IwVector3d sum = IwVector3d.Zero;

            foreach(IwPolyEdge p in polyEdges)
            {
                sum += p.EndPoint;
            }

            sum /= polyEdges.Size;

            vert.Point = sum;
        }

        /// <summary>
        /// Finds quad-quad edges joining a valence 5 vertex to a valence 3 vertex and rebuilds the
        /// faces around them. The scan runs in parallel and only collects; edits are serial, each
        /// edge checked again first because earlier edits change valences.
        /// </summary>
        internal static void FixThreeAndFiveSidedEdges(IwPolyBrep brep)
        {
            IwTArray<IwPolyEdge> toSort = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyEdge> allEdges = brep.GetPolyEdges();

            IwTArray<IwPolyEdge> fiveToThreeEdges = new IwTArray<IwPolyEdge>();
            int processorCount = System.Environment.ProcessorCount;
			var numEdges = allEdges.Size;

			// Ranges of about numEdges over the processor count, at least 1; e.g. 1000 edges on 8
			// processors give ranges of 125.
			Parallel.ForEach(Partitioner.Create(0, numEdges, Math.Max(1, numEdges / processorCount)), (range, loopState) =>
            {
                int start = range.Item1;
                int end = range.Item2;

                for (int i = start; i < end; i++)
                {
                    IwPolyEdge polyEdge = allEdges[i];

                    if (polyEdge.IsManifold() && polyEdge.PolyFace.GetNumberOfPolyEdges() == 4 && polyEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                    {
                        int valence1 = polyEdge.StartVertex.ComputeValence();
                        if (valence1 == 4)
                        {
                            continue;
                        }

                        int valence2 = polyEdge.EndVertex.ComputeValence();

                        IwPolyEdge containsFiveSided = null;
                        if (valence1 == 5 && valence2 == 3)
                        {
                            containsFiveSided = polyEdge;
                        }

                        if (valence1 == 3 && valence2 == 5)
                        {
                            // Stored so the edge always starts at the valence 5 vertex.
                            containsFiveSided = polyEdge.Radial;
                        }

                        if (containsFiveSided != null)
                        {
                            // Locked because several ranges add to the list at once.
                            lock (fiveToThreeEdges)
                            {
                                fiveToThreeEdges.Add(containsFiveSided);
                            }
                        }
                    }
                }
            });


            foreach(IwPolyEdge polyEdge in fiveToThreeEdges)
            {
				if (polyEdge.IsManifold() && polyEdge.PolyFace.GetNumberOfPolyEdges() == 4 && polyEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
				{
					int valence1 = polyEdge.StartVertex.ComputeValence();
					if (valence1 == 4)
					{
						continue;
					}

					int valence2 = polyEdge.EndVertex.ComputeValence();

					IwPolyEdge containsFiveSided = null;
					if (valence1 == 5 && valence2 == 3)
					{
						containsFiveSided = polyEdge;
					}

					if (valence1 == 3 && valence2 == 5)
					{
						containsFiveSided = polyEdge.Radial;
					}

					if (containsFiveSided != null)
                    {
                        // Needs quads beyond the previous side in this face and beyond the next
                        // side in the radial face.
                        IwPolyEdge fiveCW = containsFiveSided.CWPolyEdge;
                        IwPolyEdge fiveCCW = containsFiveSided.Radial.CCWPolyEdge;

                        if (fiveCW.Radial != null && fiveCW.Radial.PolyFace != null && fiveCW.Radial.PolyFace.GetNumberOfPolyEdges() == 4 &&
                            fiveCCW.Radial != null && fiveCCW.Radial.PolyFace != null && fiveCCW.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                        {
							IwPolyVertex threeVert = containsFiveSided.EndVertex;

							IwVector3d midPnt = fiveCW.Evaluate(0.5);
							// Each flanking side is split at its midpoint and joined across its
							// face; then the original edge is removed and the former valence 3
							// vertex recentred.
							brep.MakeVertexSplitPolyEdge(fiveCW, midPnt, out IwPolyEdge newPoly, out _);

							newPoly.PolyFace.MakeManifoldEdge(newPoly, containsFiveSided.CCWPolyEdge, false, out newPoly, out _, out _);

                            midPnt = fiveCCW.Evaluate(0.5);
                            brep.MakeVertexSplitPolyEdge(fiveCCW, midPnt, out newPoly, out _);

                            newPoly.PolyFace.MakeManifoldEdge(newPoly, containsFiveSided.Radial, false, out newPoly, out _, out _);

                            brep.RemoveEdgeBetweenCoplanarFaces(containsFiveSided, true, toSort);

                            SmoothVertex(threeVert);
                        }

                    }
                }
            }

        }

        /// <summary>
        /// Reshapes triangles next to five-sided faces, then splits the neighbour of each remaining
        /// triangle across its longest eligible side, recentring the vertices it touches.
        /// </summary>
        internal static void FixTriangles(IwPolyBrep brep, double minSplitEdgeLength)
        {
            IwTArray<IwPolyFace> allPolyFaces = brep.GetPolyFaces();

            IwTArray<IwPolyEdge> triEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyFace face in allPolyFaces)
            {
                if (face.GetNumberOfPolyEdges() == 3)
                {
                    // triangle
                    face.GetPolyEdges(triEdges);
                    foreach (IwPolyEdge triEdge in triEdges)
                    {
                        if (triEdge.IsManifold())
                        {
                            IwPolyEdge radial = triEdge.Radial;
                            if (radial.PolyFace.GetNumberOfPolyEdges() == 5)
                            {
                                // Two edges back from the shared side of the five-sided face.
                                IwPolyEdge oppEdge = radial.CWPolyEdge.CWPolyEdge;
                                if (oppEdge.Length() < minSplitEdgeLength)
                                {
                                    continue;
                                }

                                // 5 - sided
                                if (oppEdge.StartVertex.ComputeValence() == 3)
                                {
                                    // put in a bisecting edge
                                    IwVector3d mid = triEdge.Evaluate(0.5);
                                    // A valence 3 corner there: the shared side is split at its
                                    // midpoint and joined to that corner.
                                    brep.MakeVertexSplitPolyEdge(radial, mid, out IwPolyEdge newPoly, out IwPolyVertex newVertex);
                                    newPoly.PolyFace.MakeManifoldEdge(newPoly, oppEdge, false, out newPoly, out _, out _);

                                    SmoothVertex(newVertex);
                                    break;
                                }

                                if (radial.CCWPolyEdge.EndVertex.ComputeValence() == 3)
                                {
                                    // split edge on long polyedge
                                    // remove the edge
                                    IwPolyEdge splitPoly = radial.CCWPolyEdge.CCWPolyEdge;
                                    // Valence 3 at the far end of the next side: a cut from the
                                    // shared side's start to that side's end, then the shared side
                                    // is removed, merging the triangle in.
                                    radial.PolyFace.MakeManifoldEdge(radial, splitPoly, false, out IwPolyEdge newPoly, out _, out _);

                                    IwPolyVertex v1 = radial.StartVertex;
                                    IwPolyVertex v2 = radial.EndVertex;

                                    brep.RemoveEdgeBetweenCoplanarFaces(radial, true, null);
                                    SmoothVertex(v1);
                                    SmoothVertex(v2);

                                    SmoothVertex(newPoly.EndVertex);
                                    break;

                                }

                                if (radial.CWPolyEdge.StartVertex.ComputeValence() == 3)
                                {
                                    // split edge on long polyedge
                                    IwPolyEdge splitPoly = radial.CWPolyEdge;
                                    // Mirror case for a valence 3 corner before the shared side.
                                    radial.PolyFace.MakeManifoldEdge(radial.CCWPolyEdge, splitPoly, false, out IwPolyEdge newPoly, out IwPolyLoop _, out IwPolyFace _);

                                    IwPolyVertex v1 = radial.StartVertex;
                                    IwPolyVertex v2 = radial.EndVertex;

                                    // remove the edge
                                    brep.RemoveEdgeBetweenCoplanarFaces(radial, true, null);

                                    SmoothVertex(v1);
                                    SmoothVertex(v2);
                                    SmoothVertex(newPoly.EndVertex);
                                    break;

                                }
                            }
                        }
                    }
                }
            }

            // Faces are read again after the first pass.
            brep.GetPolyFaces(allPolyFaces);
            foreach (IwPolyFace face in allPolyFaces)
            {
                if (face.GetNumberOfPolyEdges() == 3)
                {
                    // triangle
                    face.GetPolyEdges(triEdges);

                    IwPolyEdge longest = null;
                    foreach (IwPolyEdge edge in triEdges)
                    {
                        if (edge.IsManifold())
                        {
                            // The face beyond the neighbour's opposite side must be missing or
                            // have at most four sides.
                            IwPolyEdge oppEdge = edge.Radial.CCWPolyEdge.CCWPolyEdge.Radial;
                            if (oppEdge == null || oppEdge.PolyFace == null || oppEdge.PolyFace.GetNumberOfPolyEdges() <= 4)
                            {
                                if (longest == null)
                                {
                                    longest = edge;
                                }
                                else
                                if (longest.Length() < edge.Length())
                                {
                                    longest = edge;
                                }
                            }
                        }
                    }
                    if (longest != null)
                    {
                        if (longest.Length() < minSplitEdgeLength)
                        {
                            continue;
                        }

                        // Splits the neighbour across its side opposite the shared edge: both
                        // sides get midpoints, which are joined, and the triangle gains a vertex.
                        IwPolyEdge edge1 = longest.Radial.CCWPolyEdge.CCWPolyEdge;
                            IwVector3d mid = longest.Evaluate(0.5);
                            brep.MakeVertexSplitPolyEdge(longest.Radial, mid, out IwPolyEdge newPoly, out _);
                            mid = edge1.Evaluate(0.5);
                            brep.MakeVertexSplitPolyEdge(edge1, mid, out IwPolyEdge newPoly2, out _);

                            newPoly.PolyFace.MakeManifoldEdge(newPoly, newPoly2, false, out newPoly, out IwPolyLoop _, out IwPolyFace _);
                            SmoothVertex(newPoly.StartVertex);
                    }
                }
            }
        }

        internal static void FixupFiveSidedByExtensions(IwPolyBrep brep, IwMesh mesh, double minSplitEdgeLength = 0.0)
        {
            // Up to five rounds over T corners: each either gets a diagonal to a stray valence 3
            // vertex on its opposite side, or is extended to the next quad when its surroundings
            // are irregular. Stops when no T corners remain or no extension result was recorded.
            var loop = new IwTArray<IwPolyEdge>();

            int count = 0;
            bool done = false;
            while (!done)
            {
                count++;
                if (count > 5)
                {
                    break;
                }

                done = true;


                HashSet<IwPolyEdge> tVertices = new HashSet<IwPolyEdge>();

                var facesAroundTVertices = new HashSet<IwPolyFace>();
                var tVertexHash = new HashSet<IwPolyVertex>();
                brep.FindTVertices(tVertices);
                facesAroundTVertices.Clear();

                foreach (var tVert in tVertices)
                {
                    facesAroundTVertices.Add(tVert.PolyFace);
                }

                var tVertexEdges = new IwTArray<IwPolyEdge>();
                foreach (var tVert in tVertices)
                {
                    tVertexEdges.Add(tVert);
                    tVertexHash.Add(tVert.StartVertex);
                }

                if (tVertexEdges.Size == 0)
                {
                    break;
                }

                IwTArray<IwPolyEdge> tEdgesToExtend = new IwTArray<IwPolyEdge>();
                var diagonalsToMake = new List<Tuple<IwPolyEdge, IwPolyEdge>>();

                int processorCount = System.Environment.ProcessorCount;
                var numberTVertexEdges = tVertexEdges.Size;

                // Checks run in parallel. Direct diagonals and extensions are only collected here
                // and applied serially afterward.
                Parallel.ForEach(Partitioner.Create(0, numberTVertexEdges, Math.Max(1, numberTVertexEdges / processorCount)), (range, loopState) =>
                {
                    // Parallel workers only read the topology; diagonals and extension candidates
                    // are gathered under locks.
                    int start = range.Item1;
                    int end = range.Item2;

                    for (int i = start; i < end; i++)
                    {
                        IwPolyEdge tVertexEdge = tVertexEdges[i];
                        // is a adjacent 5-sided but not T
                        if (tVertexEdge.StartVertex.ComputeValence() == 3 && tVertexEdge.PolyFace.GetNumberOfPolyEdges() == 5)
                        {
                            // mustExtend is set by any irregularity: a crease, a non-quad
                            // neighbour, a far corner not at valence 4, a neighbour valence over
                            // 4, or a valence 3 neighbour that is not itself a T corner.
                            bool mustExtend = false;
                            if (tVertexEdge.IsSubDCrease(out double _))
                            {
                                mustExtend = true;
                            }

                            IwPolyEdge radial = tVertexEdge.Radial;
                            if (radial != null && radial.PolyFace != null)
                            {
                                if (radial.PolyFace.GetNumberOfPolyEdges() != 4)
                                {
                                    mustExtend = true;
                                }

                                if (tVertexEdge.CWPolyEdge.Radial != null && tVertexEdge.CWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                                {
                                    mustExtend = true;
                                }

                                IwPolyEdge oppPoly = radial.CCWPolyEdge;

                                int endVal = oppPoly.EndVertex.ComputeValence();
                                if (endVal != 4)
                                {
                                    mustExtend = true;
                                }
                            }

                            var radial2 = tVertexEdge.CWPolyEdge.Radial;
                            if (radial2 != null)
                            {
                                if (radial2.PolyFace.GetNumberOfPolyEdges() != 4)
                                {
                                    mustExtend = true;
                                }

                                if (radial2.IsSubDCrease(out double _))
                                {
                                    mustExtend = true;
                                }

                                if (radial2.CCWPolyEdge.EndVertex.ComputeValence() != 4)
                                {
                                    mustExtend = true;
                                }
                            }

                            IwPolyEdge oppEdge = tVertexEdge.CCWPolyEdge.CCWPolyEdge;

                            int valence1 = tVertexEdge.EndVertex.ComputeValence();
                            int valence2 = tVertexEdge.CWPolyEdge.StartVertex.ComputeValence();

                            if (valence1 > 4 || valence2 > 4)
                            {
                                mustExtend = true;
                            }

                            if (valence1 == 3 && !tVertexHash.Contains(tVertexEdge.EndVertex))
                            {
                                mustExtend = true;
                            }

                            if (valence2 == 3 && (!tVertexHash.Contains(tVertexEdge.CWPolyEdge.StartVertex)))
                            {
                                mustExtend = true;
                            }

                            // check for two line edges near each other
                            if ((oppEdge.StartVertex.ComputeValence() == 3 && !tVertexHash.Contains(oppEdge.StartVertex)) || (oppEdge.EndVertex.ComputeValence() == 3 && (!tVertexHash.Contains(oppEdge.EndVertex))))
                            {
                                // An opposite side with a valence 3 end that is not a T corner,
                                // and quads around it, gets a direct diagonal instead, and this T
                                // corner is not extended.
                                IwPolyEdge edgeToFix = null;
                                if (oppEdge.StartVertex.ComputeValence() == 3)
                                {
                                    if (oppEdge.Radial != null && oppEdge.Radial.PolyFace != null && oppEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                                    {
                                        if (oppEdge.CWPolyEdge.Radial != null && oppEdge.CWPolyEdge.Radial.PolyFace != null && oppEdge.CWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                                        {
                                            edgeToFix = oppEdge;
                                        }
                                    }
                                }
                                else
                                {
                                    if (oppEdge.Radial != null && oppEdge.Radial.PolyFace != null && oppEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                                    {
                                        if (oppEdge.CCWPolyEdge.Radial != null && oppEdge.CCWPolyEdge.Radial.PolyFace != null && oppEdge.CCWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                                        {
                                            edgeToFix = oppEdge.CCWPolyEdge;
                                        }
                                    }
                                }

                                if (edgeToFix != null)
                                {
                                    lock (diagonalsToMake)
                                    {
                                        diagonalsToMake.Add(Tuple.Create(tVertexEdge, edgeToFix));
                                        mustExtend = false;
                                    }
                                    continue;
                                }
                            }

                            if (!mustExtend == true)
                            {
                                // Only with no irregularity is the bend tested: both sides are
                                // projected onto the plane whose normal is the average normal *
                                // the side direction, and over 30 degrees apart forces an
                                // extension.
                                IwVector3d vec1 = tVertexEdge.StartVertex.ComputeAverageNormal(true);
                                if (vec1.LengthSquared() > IwMath.ONE_EM_12_SQUARED)
                                {
                                    IwVector3d vec2 = vec1 * tVertexEdge.CCWVector;
                                    if (vec2.LengthSquared() > IwMath.ONE_EM_12_SQUARED)
                                    {
                                        vec2.Unitize();
                                        IwGeometryUtilities.VectorProjectToPlane(tVertexEdge.CWPolyEdge.CCWVector, vec2, out IwVector3d cw2);
                                        IwGeometryUtilities.VectorProjectToPlane(tVertexEdge.CCWVector, vec2, out IwVector3d ccw2);
                                        if (cw2.AngleBetweenInDegrees(ccw2) > 30.0)
                                        {
                                            mustExtend = true;
                                        }
                                    }
                                }
                            }
                            if (mustExtend)
                            {
                                // Collect all T-vertices, so we can smooth out the cases where 
                                // adjoining edges are too large

                                if (tVertexEdge != null)
                                {
                                    // Ensure thread-safe collection update
                                    lock (tEdgesToExtend)
                                    {
                                        tEdgesToExtend.Add(tVertexEdge);
                                    }
                                }
                            }
                        }
                    }
                });

                foreach (var diagonal in diagonalsToMake)
                {
                    IwPolyEdge fromEdge = diagonal.Item1;
                    IwPolyEdge toEdge = diagonal.Item2;
                    // Applied only when both edges survive and still share a face.
                    if (!fromEdge.IsDisposed && !toEdge.IsDisposed && fromEdge.PolyFace == toEdge.PolyFace)
                    {
                        fromEdge.PolyFace.MakeManifoldEdge(fromEdge, toEdge, false, out _, out _, out _);
                        done = false;
                    }
                }

                IwTArray<IwPolyEdge> plateEdgesOfTVertex = IwPolyEdge.CreateArray();
                foreach (IwPolyEdge eig in tEdgesToExtend)
                {
                    if (CanExtendFiveSidedToNextQuad(eig, minSplitEdgeLength))
                    {
                        ExtendFiveSidedToNextQuad(brep, mesh, eig, out bool success, out IwPolyEdge newT);
                        // newT may be null; Smooth5Sided skips null entries.
                        plateEdgesOfTVertex.Add(newT);

                        if (success)
                        {
                            done = false;
                        }
                    }
                    else
                    {
                        // When this T corner cannot extend, five-sided faces across its sides or
                        // across its opposite side are extended instead.
                        IwPolyEdge oppFace1 = eig.Radial;
                        if (oppFace1 != null && oppFace1.PolyFace.GetNumberOfPolyEdges() == 5)
                        {
                            if (Extend5SidedFace(oppFace1.PolyFace, brep, mesh, plateEdgesOfTVertex, minSplitEdgeLength))
                            {
                                done = false;
                            }
                        }

                        IwPolyEdge oppFace2 = eig.CWPolyEdge.Radial;
                        if (oppFace2 != null && oppFace2.PolyFace.GetNumberOfPolyEdges() == 5)
                        {
                            if (Extend5SidedFace(oppFace2.PolyFace, brep, mesh, plateEdgesOfTVertex, minSplitEdgeLength))
                            {
                                done = false;
                            }
                        }

                        IwPolyEdge oppFace3 = eig.CCWPolyEdge.CCWPolyEdge.Radial;
                        if (oppFace3 != null && oppFace3.PolyFace.GetNumberOfPolyEdges() == 5)
                        {
                            if (Extend5SidedFace(oppFace3.PolyFace, brep, mesh, plateEdgesOfTVertex, minSplitEdgeLength))
                            {
                                done = false;
                            }
                        }
                    }
                }

                if (plateEdgesOfTVertex.Size == 0)
                {
                    break;
                }

                // Run a laplacian smooth on plate edges of T-Vertex to get a better surface
                Smooth5Sided(brep, mesh, plateEdgesOfTVertex);

            }
        }

        internal static void FixFiveSidedSharingBaseQuad(IwPolyBrep brep, IwMesh mesh)
        {
            // Up to five rounds. Each T face claims the two faces on its sides; when a later T
            // face touches a claimed face, it is extended, or failing that, the face that claimed
            // first. Stops when a round records nothing.
            for (int i=0; i<5; i++)
            {
                IwTArray<IwPolyEdge> tVertexEdges = IwPolyEdge.CreateArray(); ;
                tVertexEdges.ReSet();

                var seenFaces = new Dictionary<IwPolyFace, IwPolyFace>();
                HashSet<IwPolyEdge> tVertexHash = new HashSet<IwPolyEdge>();
                brep.FindTVertices(tVertexHash);
                foreach (var tVertex in tVertexHash)
                {
                    IwPolyFace face = tVertex.PolyFace;

                    if (tVertex.IsManifold() && tVertex.CWPolyEdge.IsManifold())
                    {
                        IwPolyFace oppFace1 = tVertex.Radial.PolyFace;
                        IwPolyFace oppFace2 = tVertex.CWPolyEdge.Radial.PolyFace;

                        if (seenFaces.ContainsKey(oppFace1) || seenFaces.ContainsKey(oppFace2))
                        {
                            // Need to extend one

                            if (!Extend5SidedFace(face, brep, mesh, tVertexEdges, 0.0))
                            {
                                if (seenFaces.ContainsKey(oppFace1))
                                {
                                    Extend5SidedFace(seenFaces[oppFace1], brep, mesh, tVertexEdges, 0.0);
                                }
                                else
                                {
                                    if (seenFaces.ContainsKey(oppFace2))
                                    {
                                        Extend5SidedFace(seenFaces[oppFace2], brep, mesh, tVertexEdges, 0.0);
                                    }
                                }
                            }
                        }

                        else
                        {
                            seenFaces.Add(oppFace1, face);
                            seenFaces.Add(oppFace2, face);
                        }
                    }
                }

                if (tVertexEdges.Size <= 0)
                {
                    break;
                }

                Smooth5Sided(brep, mesh, tVertexEdges);
            }
        }

        /// <summary>
        /// Extends each T face with a non-quad side neighbour and smooths the results; returns true
        /// when extension results were recorded.
        /// </summary>
        internal static bool Fix5SidedWith5SidedBase(IwPolyBrep brep, IwMesh mesh)
        {
            bool extended = false;

            HashSet<IwPolyEdge> tVertexHash = new HashSet<IwPolyEdge>();
            brep.FindTVertices(tVertexHash);

            IwTArray<IwPolyEdge> tVertexEdges = IwPolyEdge.CreateArray();

            foreach (IwPolyEdge tEdge in tVertexHash)
            {
                if (tEdge.IsManifold() && tEdge.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                {
                    Extend5SidedFace(tEdge.PolyFace, brep, mesh, tVertexEdges, 0.0);
                    continue;
                }
                if (tEdge.CWPolyEdge.IsManifold() && tEdge.CWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                {
                    Extend5SidedFace(tEdge.PolyFace, brep, mesh, tVertexEdges, 0.0);
                    continue;
                }
            }

            if (tVertexEdges.Size > 0)
            {
                extended = true;
                Smooth5Sided(brep, mesh, tVertexEdges);
            }

            return extended;
        }

        /// <summary>
        /// Extends face through its T corner when one exists and CanExtendFiveSidedToNextQuad
        /// allows; returns whether the extension succeeded. newT is appended even when null.
        /// </summary>
        internal static bool Extend5SidedFace(IwPolyFace face, IwPolyBrep brep, IwMesh mesh, IwTArray<IwPolyEdge> extendedTVertices, double minSplitEdgeLength)
        {
            // find a T-vertex - it has a nearly flat angle. We are only looking for the 5-sided with a t-vertex that is connected to a 4-sided quad
            IwPolyEdge tVertex = face.FindTVertexEdgeOfFace();

            // if there is no valid T-vertex or the adjacent quad cannot be split, return false
            
            if (tVertex != null && CanExtendFiveSidedToNextQuad(tVertex, minSplitEdgeLength))
            {
                ExtendFiveSidedToNextQuad(brep, mesh, tVertex, out bool success, out IwPolyEdge newT);

                if (extendedTVertices != null)
                {
                    extendedTVertices.Add(newT);
                }
                if (success)
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Looks at the side two edges ahead, opposite the T corner in a five-sided face. A
        /// boundary side is always allowed; otherwise its other half must exist, be at least
        /// minEdgeSizeToSplit long (0.3 fails against 0.5) and have valence 4 at both ends.
        /// </summary>
        internal static bool CanExtendFiveSidedToNextQuad(IwPolyEdge tEdge, double minEdgeSizeToSplit)
        {
            IwPolyEdge oppEdge = tEdge.CCWPolyEdge.CCWPolyEdge;

            if (oppEdge.IsLamina())
            {
                return true;
            }

            IwPolyEdge nextPoly = oppEdge.Radial;

            if (nextPoly == null)
            {
                return false;
            }

            if (nextPoly.Length() < minEdgeSizeToSplit)
            {
                return false;
            }

            int start = nextPoly.StartVertex.ComputeValence();
            int end = nextPoly.EndVertex.ComputeValence();

            if (start != 4 || end != 4)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Splits the side opposite the T corner at its midpoint, snaps the new vertex to the mesh
        /// along its average normal, and cuts from the T corner to it. The neighbour across that
        /// side gains the vertex; its half is returned as tVertexOfNew5Sided.
        /// </summary>
        internal static void ExtendFiveSidedToNextQuad (IwPolyBrep brep, IwMesh mesh, IwPolyEdge tEdge, out bool success, out IwPolyEdge tVertexOfNew5Sided)
        {
            // Six or more sides: filled in instead and reported as a success with no new T edge.
            if (tEdge.PolyFace.GetNumberOfPolyEdges() >= 6)
            {
                FillIn6SidedAndUpFace(tEdge.PolyFace, brep, mesh);
                success = true;
                tVertexOfNew5Sided = null;
                return;
            }
            success = false;
            tVertexOfNew5Sided = null;
            IwPolyEdge oppEdge = tEdge.CCWPolyEdge.CCWPolyEdge;
            // split opp face by projecting onto the surface
            
            IwVector3d pnt = oppEdge.Evaluate(0.5);

            brep.MakeVertexSplitPolyEdge(oppEdge, pnt, out IwPolyEdge oppEdge2, out IwPolyVertex oppVertex);
            // A failed split leaves success false.
            if (oppVertex == null)
            {
                return;
            }

            IwVector3d normal = oppVertex.ComputeAverageNormal(true);
            
            //  project it to the surface

            mesh.ClosestPointWithNormal(oppVertex.Point, brep.Tolerance, normal, out _, out IwVector3d closestPnt, out _);
            oppVertex.Point = closestPnt;

            // Connect the 5-sided face from the T-vertex 
            tEdge.PolyFace.MakeManifoldEdge(tEdge, oppEdge2, false, out oppEdge2, out IwPolyLoop _, out IwPolyFace _);

            if (oppEdge2 == null)
            {
                return;
            }

            // The half in the neighbouring face, whose new vertex is its T corner.
            tVertexOfNew5Sided = oppEdge.Radial;

            success = true;
        }

        /// <summary>
        /// Empty; every member of the class is static.
        /// </summary>
        public IwQuadWrapCleanup()
        {
        }
    }
}
