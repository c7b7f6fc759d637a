/*
 * Fits a poly brep's faces onto a reference mesh during quad tessellation. StartupPaving runs
 * first: it sets PolyBrep, removes degenerate edges, records the shortest and longest boundary
 * edge lengths and registers each loop vertex with its angle. The other methods then change the
 * brep and move its vertices onto the mesh. Manifold edges are subdivided and dropped onto the
 * mesh along a face normal, then quads are rebuilt from marked triangles. Vertex positions come
 * from ray fires along a vertex normal, falling back to a closest-point search within twice
 * Maximum3DEdgeLength.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh; 
using Teltazo.SolidsSharp.Polygon; 

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessOnMesh : IwQuadTessellator
    {
        /// <summary>
        /// Collects manifold edges that touch no lamina vertex and whose face is not in
        /// changedQuads, then double-edge subdivides them. It then drops the edges between new
        /// vertices onto the mesh, smooths their endpoints and rebuilds quads. Nothing happens when
        /// no edge qualifies.
        /// </summary>
        private void MakeManifoldBoundaryEdges(IwTArray<IwPolyFace> changedQuads)
        {
            // Split manifold edges that has faces removed.
            HashSet<IwPolyEdge> manifoldSet = new HashSet<IwPolyEdge>();
            // Candidates are gathered serially so the parallel pass below can index them by
            // position.
            IwTArray<IwPolyEdge> candidateEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge edge in PolyBrep.GetPolyEdges())
            {
                if (edge.IsManifold() && !edge.StartVertex.IsLaminaVertex() && !edge.EndVertex.IsLaminaVertex() && !changedQuads.Contains(edge.PolyFace))
                {
                    candidateEdges.Add(edge);
                }
            }

            // Each range only copies its edges into manifoldSet. HashSet is not thread-safe, so
            // the lock around Add is required.
            Action<Tuple<int, int>, ParallelLoopState> nonLaminaBoundary =
            (range, parallelLoop) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    IwPolyEdge edge = candidateEdges[i];
                    lock (manifoldSet)
                    {
                        manifoldSet.Add(edge);
                    }
                }
            };

            int outCount = candidateEdges.Size;
            if (outCount != 0)
            {
                int coreCount = Environment.ProcessorCount;
                // The chunk size is outCount / coreCount, but at least 1. For example, 10 edges on
                // 4 cores give chunk 2, so the ranges are [0,2), [2,4) up to [8,10). 3 edges on 8
                // cores give 3/8 = 0, which is raised to 1 so that Partitioner.Create gets a valid
                // range size.
                ParallelLoopResult result = Parallel.ForEach(Partitioner.Create(0, outCount, Math.Max(1, outCount / coreCount)), nonLaminaBoundary);
                if (manifoldSet.Count > 0)
                {
                    IwTArray<IwPolyFace> outAddedPolyFaces = new IwTArray<IwPolyFace>();
                    // Snapshot of every vertex taken before subdivision. After
                    // DoubleEdgeSubdivide, a vertex missing from this set was created after the
                    // snapshot, and the edge scan below uses that.
                    HashSet<IwPolyVertex> lamVerts = PolyBrep.GetPolyVertices().CreateHashSet();
                    IwPolyBrep.DoubleEdgeSubdivide(manifoldSet, outAddedPolyFaces, false);
                    IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                    HashSet<IwPolyEdge> visitedEdges = new HashSet<IwPolyEdge>();

                    foreach (IwPolyEdge foundPolyEdge in PolyBrep.GetPolyEdges())
                    {
                        // Both an edge and its radial are marked visited, so each manifold edge
                        // pair is dropped and smoothed once.
                        if (visitedEdges.Contains(foundPolyEdge)) continue;
                        if (foundPolyEdge.IsManifold() && !lamVerts.Contains(foundPolyEdge.StartVertex) && !lamVerts.Contains(foundPolyEdge.EndVertex))
                        {
                            edges.Add(foundPolyEdge);
                            visitedEdges.Add(foundPolyEdge);
                            visitedEdges.Add(foundPolyEdge.Radial);
                        }
                    }

                    IwTArray<IwPolyVertex> vertsToSmooth = new IwTArray<IwPolyVertex>();
                    foreach (IwPolyEdge edge in edges)
                    {
                        vertsToSmooth.Add(edge.StartVertex);
                        vertsToSmooth.Add(edge.EndVertex);
                        UpdateVertexOrdinal(edge.StartVertex);
                        UpdateVertexOrdinal(edge.EndVertex);
                    }

                    // Computing a vertex normal for each edge to allow both triangles and quads to use this normal for the drop
                    // to mesh.
                    foreach (IwPolyEdge edge in edges)
                    {
                        IwVector3d vertexNormal = IwVector3d.Zero;
                        // The normal is chosen per edge. If exactly one of the two adjacent faces
                        // has 4 edges, that quad's normal is used. If both or neither have 4
                        // edges, the two face normals are summed and unitized. For example, unit
                        // normals (0,0,1) and (0,1,0) give (0,0.707,0.707).
                        if (edge.PolyFace.GetNumberOfPolyEdges() == 4 && edge.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                        {
                            vertexNormal = edge.PolyFace.GetNormal(true);
                        }
                        else if (edge.PolyFace.GetNumberOfPolyEdges() != 4 && edge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                        {
                            vertexNormal = edge.Radial.PolyFace.GetNormal(true);
                        }
                        else
                        {
                            vertexNormal = edge.PolyFace.GetNormal(true) + edge.Radial.PolyFace.GetNormal(true);
                            vertexNormal.Unitize();
                        }
                        DropEdgeToMeshAlongNormal(edge, vertexNormal);
                    }
                    // The smoothing tolerance scales with the shortest boundary edge measured in
                    // StartupPaving, divided by SmoothingConvergenceRatio.
                    SmoothInteriorVertices(vertsToSmooth, MinBoundaryEdgeLength / SmoothingConvergenceRatio, null);

                    if (manifoldSet.Count > 0) MakeQuadsFromMarkedTriangles(changedQuads, false, false, false);
                }
            }
        }

        /// <summary>
        /// Processes each face in trisToPlay in turn. For each face, it drops every manifold edge
        /// with no lamina endpoint onto the mesh in parallel. It then splits the triangle in half
        /// along each dropped edge and rebuilds quads from the marked triangles.
        /// </summary>
        private void SubdivideAndMarkFaces(IwTArray<IwPolyFace> trisToPlay)
        {
            HashSet<IwPolyEdge> faceEdgeSet = new HashSet<IwPolyEdge>();

            IwTArray<IwPolyFace> polyFacesToFinish = new IwTArray<IwPolyFace>();
            foreach (IwPolyFace trisToPlayFace in trisToPlay)
            {
                IwTArray<IwPolyEdge> edges = trisToPlayFace.GetPolyEdges();
                faceEdgeSet.Clear();
                int outCount = edges.Size;
                // A face with no edges is queued and deleted during the next face's pass, after
                // that face's parallel drop.
                if (outCount == 0)
                {
                    polyFacesToFinish.Add(trisToPlayFace);
                    continue;
                }

                Action<Tuple<int, int>, ParallelLoopState> start = (range, parallelLoop) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        IwPolyEdge edge = edges[i];
                        // The normal rule matches MakeManifoldBoundaryEdges: a lone quad's normal
                        // wins, otherwise the unitized sum of both face normals is used.
                        if (edge.IsManifold() && !edge.StartVertex.IsLaminaVertex() && !edge.EndVertex.IsLaminaVertex())
                        {
                            IwVector3d vertexNormal = IwVector3d.Zero;
                            if (edge.PolyFace.GetNumberOfPolyEdges() == 4 && edge.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                            {
                                vertexNormal = edge.PolyFace.GetNormal(true);
                            }
                            else if (edge.PolyFace.GetNumberOfPolyEdges() != 4 && edge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                            {
                                vertexNormal = edge.Radial.PolyFace.GetNormal(true);
                            }
                            else
                            {
                                vertexNormal = edge.PolyFace.GetNormal(true) + edge.Radial.PolyFace.GetNormal(true);
                                vertexNormal.Unitize();
                            }
                            DropEdgeToMeshAlongNormal(edge, vertexNormal);
                            // Several ranges can add at once, so access to the shared HashSet is
                            // serialized.
                            lock (faceEdgeSet)
                            {
                                faceEdgeSet.Add(edge);
                            }
                        }
                    }
                };

                int coreCount = Environment.ProcessorCount;
                // The range sizing is the same as in MakeManifoldBoundaryEdges: outCount /
                // coreCount, raised to at least 1.
                ParallelLoopResult result = Parallel.ForEach(Partitioner.Create(0, outCount, Math.Max(1, outCount / coreCount)), start);

                int count = polyFacesToFinish.Size;
                if (count > 0)
                {
                    PolyBrep.DeletePolyFaces(polyFacesToFinish, false, true, true);
                    polyFacesToFinish = new IwTArray<IwPolyFace>();
                }

                // break leaves the whole foreach, so faces later in trisToPlay are not processed
                // once a face yields no qualifying edge.
                if (faceEdgeSet.Count <= 0) break;

                IwTArray<IwPolyFace> tris = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyFace> addedPolyFaces = new IwTArray<IwPolyFace>();
                HashSet<IwPolyEdge> facesSet = new HashSet<IwPolyEdge>();
                foreach (IwPolyEdge edge in faceEdgeSet)
                {
                    if (!facesSet.Contains(edge))
                    {
                        // SplitTriangleInHalf receives all of trisToPlay along with the edge and
                        // puts the faces it creates into addedPolyFaces.
                        SplitTriangleInHalf(trisToPlay, edge, addedPolyFaces, false);
                        int 
                        ack = tris.Append(addedPolyFaces);
                    }
                }

                if (faceEdgeSet.Count > 0) MakeQuadsFromMarkedTriangles(trisToPlay, false, false, false);

            } // end subdivide loop that spawn faceEdgesSet
        } // end private method

        /// <summary>
        /// Projects each vertex onto the mesh by firing rays both ways along the shared vNorm, each
        /// up to twice Maximum3DEdgeLength. If both rays hit, the nearer hit wins: hits 0.3 and 0.5
        /// away give the first. If only one hits, that hit is used. If neither hits, a
        /// closest-point search within the same radius is tried. If that fails too, the vertex
        /// stays where it is.
        /// </summary>
        private void DropLaminaVertsToMesh(IwTArray<IwPolyVertex> faceVerts, IwVector3d vNorm)
        {
            foreach (IwPolyVertex polyVertex in faceVerts)
            {
                Mesh.RayFireOnMesh(polyVertex.Point, vNorm, Maximum3DEdgeLength * 2, polyVertex.Tolerance, out bool firstHit,
                out IwVector3d firstHitPt, out IwVector3d firstHitNorm, out int vertHint);
                Mesh.RayFireOnMesh(polyVertex.Point, -vNorm, Maximum3DEdgeLength * 2, polyVertex.Tolerance, out bool secondHit,
                    out IwVector3d secondHitPt, out IwVector3d secondHitNorm, out vertHint);
                if (firstHit && secondHit) // both hit meshes
                {
                    double check1 = polyVertex.Point.DistanceBetween(firstHitPt);
                    double check2 = polyVertex.Point.DistanceBetween(secondHitPt);
                    polyVertex.Point = ((check1 < check2) ? firstHitPt : secondHitPt);
                }
                else if (firstHit && !secondHit)
                {
                    polyVertex.Point = firstHitPt;
                }
                else if (!firstHit && secondHit)
                {
                    polyVertex.Point = secondHitPt;
                }
                else // did not hit the mesh by ray shooting                    
                {
                    if (CanGetClosestPointOnMeshWithRadius(polyVertex.Point, Maximum3DEdgeLength * 2, polyVertex.Tolerance, out firstHitPt))
                    {
                        polyVertex.Point = firstHitPt;
                    }
                }
            }
        }

        /// <summary>
        /// Each vertex is first ray-fired along its own normal in both directions, then falls back
        /// to a closest-point search. Vertices found by neither stay put.
        /// </summary>
        private void DropVertsToMesh(IwTArray<IwPolyVertex> faceVerts, IwTArray<IwPolyFace> polyFacesToFinish)
        {
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            IwTArray<IwPolyVertex> vertsOnMesh = new IwTArray<IwPolyVertex>();
            foreach (IwPolyVertex polyVertex in faceVerts)
            {
                if (CanGetClosestPointOnMeshWithRadiusAndNormal(polyVertex, polyFacesToFinish, Maximum3DEdgeLength * 2,
                polyVertex.Tolerance, out IwVector3d intersectPt))
                {
                    // pts and vertsOnMesh grow together, so index i of one matches index i of the
                    // other.
                    pts.Add(intersectPt);
                    vertsOnMesh.Add(polyVertex);
                }
                else if (CanGetClosestPointOnMeshWithRadius(polyVertex.Point, Maximum3DEdgeLength * 2, polyVertex.Tolerance, out intersectPt))
                {
                    pts.Add(intersectPt);
                    vertsOnMesh.Add(polyVertex);
                }
            }
            // Positions are written only after every query. This way each vertex's normal and ray
            // origin come from positions as they were before this call, not from neighbours
            // already moved.
            for (int i = 0; i < vertsOnMesh.Size; i++) vertsOnMesh[i].Point = pts[i];
        }

        /// <summary>
        /// Same as the list overload, with one extra check. When the ray hit lies more than a tenth
        /// of Maximum3DEdgeLength away, the closest mesh point is used instead if it is nearer than
        /// three times that distance. For example, with Maximum3DEdgeLength 1 and a hit 0.4 away
        /// (over 0.1), a closest point 0.2 away (under 1.2) replaces the hit.
        /// </summary>
        private void DropVertsToMesh(HashSet<IwPolyVertex> pointsForDrop, IwTArray<IwPolyFace> polyFacesToFinish)
        {
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            IwTArray<IwPolyVertex> allPointsFound = new IwTArray<IwPolyVertex>();
            foreach (IwPolyVertex polyVertex in pointsForDrop)
            {
                if (CanGetClosestPointOnMeshWithRadiusAndNormal(polyVertex, polyFacesToFinish, Maximum3DEdgeLength * 2,
                polyVertex.Tolerance, out IwVector3d intersectPt))
                {
                    double len = intersectPt.DistanceBetween(polyVertex.Point);
                    if (len > Maximum3DEdgeLength / 10)
                    {
                        if (CanGetClosestPointOnMeshWithRadius(polyVertex.Point, Maximum3DEdgeLength * 2, polyVertex.Tolerance, out IwVector3d expectedPoint))
                        {
                            if (expectedPoint.DistanceBetween(polyVertex.Point) < len * 3)
                            {
                                intersectPt = expectedPoint;
                            }
                        }
                    }
                    pts.Add(intersectPt);
                    allPointsFound.Add(polyVertex);
                }
                else if (CanGetClosestPointOnMeshWithRadius(polyVertex.Point, Maximum3DEdgeLength * 2, polyVertex.Tolerance, out intersectPt))
                {
                    pts.Add(intersectPt);
                    allPointsFound.Add(polyVertex);
                }
                else
                {
                    // When both searches fail, the vertex is reported through IwAssert.Message and
                    // left unmoved.
                    IwAssert.Message(Properties.Settings.Default.NormalizedFace);
                }
            }
            // Writes are deferred until after the loop, as in the list overload, so every query
            // sees the positions from before the call.
            for (int i = 0; i < allPointsFound.Size; i++) allPointsFound[i].Point = pts[i];

        }

        /// <summary>
        /// Sums the start-vertex normals of the edges leaving the vertex, skipping edges whose face
        /// is in facesToFinish.
        /// </summary>
        private IwVector3d ComputeNormalizedVertexNormal(IwPolyVertex vertex, IwTArray<IwPolyFace> facesToFinish)
        {
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(laminaEdges);

            IwVector3d sumOfAllNormals = new IwVector3d(0.0, 0.0, 0.0);
            foreach (IwPolyEdge edge in laminaEdges)
            {
                if (!facesToFinish.Contains(edge.PolyFace))
                {
                    sumOfAllNormals += edge.ComputeEdgeStartVertexNormal(true, false);
                }
            }
            // The squared length is compared with (1e-12)², so only a sum longer than 1e-12 is
            // unitized. A sum at or below that, including when every edge is skipped, is returned
            // unnormalized, possibly as the zero vector.
            if (sumOfAllNormals.LengthSquared() > 1e-12 * 1e-12) sumOfAllNormals.Unitize();
            return sumOfAllNormals;
        }

        /// <summary>
        /// Fires a ray from the vertex along its normal, taken from its first edge, in both
        /// directions. It keeps the hit with the smallest solution value and succeeds only if that
        /// value is below rayLength. On failure resultPt keeps the vertex's own position.
        /// </summary>
        private bool CanGetClosestPointOnMeshWithRadiusAndNormal(IwPolyVertex startVertex, 
            IwTArray<IwPolyFace> facesToFinish, double rayLength, double meshTolerance, out IwVector3d resultPt)
        {
            resultPt = startVertex.Point;
            // Very large sentinel meaning no hit has been recorded yet. The final test checks that
            // it was replaced.
            double bestSolutionValue = 1.7976931348623158e+307;
            IwSolutionArray solutions = new IwSolutionArray(4);
            double straightDistTol = 1.7976931348623158e+307;
            IwVector3d vertex = startVertex.Point;
            IwPolyEdge curEdge = startVertex.FirstPolyEdge;
            
            IwVector3d vNorm = ComputeVertexNormalFromEdge(curEdge, out bool isDegenerateNormal);
            // A degenerate normal gives no usable ray direction, so the search fails at once.
            if (isDegenerateNormal) return false;
            IwVector3d negativeVertexNormal = -1.0 * vNorm;

            IwVector3d[] vertexNormals = new IwVector3d[2];
            vertexNormals[0] = negativeVertexNormal;
            
            // The first run fires along the negative normal. After it, the direction slot is
            // switched to the positive normal for the second run.
            for (int i = 0; i < 2; ++i) // two runs to get possibly separate solutions from opposite directions
            {
                IwMeshSolverBVH.MeshPointSolve(Mesh, vertex, IwSolverOperationType.RayFire, IwSolutionRequestedType.Single, meshTolerance, straightDistTol,
                    vertexNormals, solutions);
                vertexNormals[0] = vNorm;
                if (solutions.Size == 0) continue;

                IwSolution foundPt = solutions[0];
                // The solution value is the quantity compared between the two runs and against
                // rayLength.
                double len = foundPt.m_vStart.m_dSolutionValue;
                if (len < bestSolutionValue)
                {
                    bestSolutionValue = len;
                    // Only the first solution of a run is read, which matches the single-solution
                    // request.
                    resultPt = new IwVector3d() { x = foundPt.m_vStart[0], y = foundPt.m_vStart[1], z = foundPt.m_vStart[2] };
                }
            }

            if (bestSolutionValue < 1.7976931348623158e+307 && bestSolutionValue < rayLength) return true;
            return false;
        }

        /// <summary>
        /// Wraps the mesh's own closest-point query and drops the normal it returns.
        /// </summary>
        private bool CanGetClosestPointOnMeshWithRadius(IwVector3d vertex, double radius, double tolerance, out IwVector3d closestPt)
        {
            return Mesh.CanGetClosestPointOnMeshWithRadius(vertex, radius, tolerance, out closestPt, out IwVector3d normal);
        }

        /// <summary>
        /// Treats the segment as crossing a gap when no mesh point lies within half its length of
        /// its midpoint. For example, endpoints 4 apart are tested with radius 2 around the
        /// midpoint, using the mesh's own tolerance.
        /// </summary>
        public bool IsGapInMeshBetweenPoints(IwVector3d startPoint, IwVector3d endPoint)
        {
            double r = startPoint.DistanceBetween(endPoint)/2;
            IwVector3d mid = (startPoint + endPoint)/2;

            if (!CanGetClosestPointOnMeshWithRadius(mid, r, Mesh.Tolerance, out _)) return true; 
            return false;
        }

        /// <summary>
        /// Prepares paving state. It takes PolyBrep from the first face, so facesToPave must not be
        /// empty, and resets the pave level. It removes degenerate edges, measures boundary edge
        /// lengths and registers each loop's start vertices at level 0.
        /// </summary>
        public void StartupPaving(IwTArray<IwPolyFace> facesToPave)
        {
            PolyBrep = facesToPave[0].PolyBrep;
            CurrentPaveLevel = 0;
            HashSet<IwPolyVertex> polyVertices = new HashSet<IwPolyVertex>();
            HashSet<IwPolyEdge> lookedAt = new HashSet<IwPolyEdge>();
            // Determine the smallest and largest input edge lengths.
            MaxBoundaryEdgeLength = 0.0;
            // Min starts at Double.MaxValue and max at 0, so the first real edge sets both.
            MinBoundaryEdgeLength = Double.MaxValue;

            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace face in facesToPave)
            {
                face.GetPolyEdges(edges);
                bool deleteFace = false;
                int polyEdgeCt = 0;
                foreach (IwPolyEdge edge in edges)
                {
                    bool addAttempt = lookedAt.Add(edge);
                    double len = 0.0;

                    ++polyEdgeCt;

                    // Remove degenerate edges
                    len = edge.Length();
                    // An edge shorter than 1e-12 counts as degenerate and marks its face for an
                    // edge refetch.
                    if (len < 1e-12)
                    {
                        deleteFace = true;
                        // A self-loop edge cannot be squeezed, so it is unlinked by hand: removed
                        // from its loop and its vertex, and spliced out of the doubly linked
                        // radial ring by joining its neighbours. Its own radial links are cleared
                        // before it is recycled.
                        if (edge.StartVertex == edge.EndVertex)
                        {
                            edge.PolyLoop.Remove(edge);
                            edge.StartVertex.RemovePolyEdge(edge);
                            edge.m_pLastRadialE.m_pNextRadialE = edge.m_pNextRadialE;
                            edge.m_pNextRadialE.m_pLastRadialE = edge.m_pLastRadialE;
                            edge.m_pLastRadialE = null;
                            edge.m_pNextRadialE = null;
                            IwPolyEdge.Recycle(edge);
                        }
                        else // by collapsing one vertex in the direction of the edge towards the other the edge is also removed
                        {
                            // Moving one end onto the other collapses the edge, using the start
                            // vertex as the target.
                            PolyBrep.SqueezeEdge(edge, edge.StartVertex, false, false);
                        }
                    }

                    // Set the smallest and largest boundary edge lengths
                    if (len > MaxBoundaryEdgeLength) MaxBoundaryEdgeLength = len;
                    // Degenerate lengths are kept out of the minimum so that later divisions such
                    // as the smoothing tolerance stay above 1e-12.
                    if (len >= 1e-12 && len < MinBoundaryEdgeLength) MinBoundaryEdgeLength = len;
                }

                // After deletions the cached edge list is stale, so it is refilled before vertices
                // and angles are taken from it.
                if (deleteFace) face.GetPolyEdges(edges);

                foreach (IwPolyEdge edge in edges)
                {
                    // The angle is computed in degrees and converted to radians before it is
                    // stored with the vertex.
                    double angle = IwMath.DegreesToRadians(edge.CalculatePositiveCCWAngleDeg());
                    AddVertex(edge.StartVertex, 0, angle);
                    if (!polyVertices.Contains(edge.StartVertex)) polyVertices.Add(edge.StartVertex);
                }
            }

            IwTArray<IwPolyFace> polyFacesToFinish = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyLoop> polyLoops = new IwTArray<IwPolyLoop>();
            foreach (IwPolyFace polyFace in facesToPave)
            {
                HashSet<IwPolyFace> faceSet = new HashSet<IwPolyFace>();
                bool add = faceSet.Add(polyFace);
                IwTArray<IwPolyVertex> verts = polyFace.GetPolyVertices();

                IwExtent3d faceBox = new IwExtent3d();
                faceBox.Init();
                // The tree's root extent is the bounding box of the face's vertices. Each vertex
                // is then inserted as a point-sized extent, reset for every vertex.
                foreach (IwPolyVertex vert in verts) faceBox.AddPoint3d(GetPoint(vert));
                IwTree<IwPolyVertex> spatialTree = new IwTree<IwPolyVertex>(faceBox);
                IwExtent3d ext = new IwExtent3d();
                double MaxBVHEdgeLength = 0.0;
                foreach (IwPolyEdge edge in polyFace.GetPolyEdges())
                {
                    double len = Get3DLengthOf2DPolyEdge(edge);
                    if (len > MaxBVHEdgeLength) MaxBVHEdgeLength = len;
                }
                foreach (IwPolyVertex vert in verts)
                {
                    IwVector3d point = GetPoint(vert);
                    ext.Init();
                    ext.AddPoint3d(point);
                    spatialTree.AddToSpatialTree(ext, vert);
                }

                polyFace.GetPolyLoops(polyLoops);
            }

            foreach (IwPolyFace polyFace in polyFacesToFinish)
            {
                if (!polyFace.IsDisposed) facesToPave.Add(polyFace);
            }
        } // end StartupPaving

        // Below are private functions relevant only to the mesh to brep algorithm
        private IwVector3d MoveInNormalDirectionUntilNotClosenessFailure(IwVector3d startPoint, double r, IwVector3d normal,
            IwVector3d otherNormal, double marchingDistance, double meshTolerance, bool meshQualityCheck)
        {
            // Marches from startPoint along normal by marchingDistance scaled by mult, and snaps
            // the result to the mesh. If the step leaves the mesh, the midpoint check fails or the
            // hit lies far from the step, it switches to IwStepAlongMesh. If the hit is within 1.2
            // marchingDistance of the start, the hit is returned. Otherwise mult shrinks by 0.05
            // and the step is retried, giving about twenty passes before it gives up.
            IwVector3d stepDirection = otherNormal * normal;
            stepDirection.Unitize();
            double mult = 1.0;
            bool secondTry = false;
            while (!secondTry)
            {
                secondTry = true;
                IwVector3d n = normal * marchingDistance * mult;
                IwVector3d stepPoint = startPoint + n;
                // No mesh near the step point: the problem is reported and the unsnapped step
                // point is returned.
                if (!CanGetClosestPointOnMeshWithRadius(stepPoint, marchingDistance * 4, r, out IwVector3d hitPoint))
                {
                    IwAssert.Message(Properties.Settings.Default.NormalizedFace);
                    return startPoint + n;
                }
                else
                {
                    // have to make sure this point is still on the mesh within tolerance
                    if (!CanGetClosestPointOnMeshWithRadius(startPoint + 0.5 * n, marchingDistance * 4, r, out IwVector3d checkPoint))
                    {
                        meshQualityCheck = true;
                    }
                    else if (checkPoint.DistanceBetween(startPoint + 0.5 * n) > marchingDistance / 10)
                    {
                        meshQualityCheck = true;
                    }

                    double len = hitPoint.DistanceBetween(stepPoint);
                    if (!meshQualityCheck && len < marchingDistance / 10)
                    {
                        // Even when the hit is close, the straight segment from start to hit must
                        // lie on the mesh.
                        if (!IsSegmentOnMesh(startPoint, hitPoint)) meshQualityCheck = true;
                    }
                    // Fallback: at most 10 steps of 0.2 along the unitized product of otherNormal
                    // and normal, stopping early when the stepper reports it is done. The last
                    // stepped point is returned.
                    if (meshQualityCheck || len > marchingDistance / 10)
                    {
                        IwStepAlongMesh stepper = new IwStepAlongMesh(Mesh, startPoint, normal * marchingDistance, meshTolerance,
                            marchingDistance, marchingDistance / 3);
                        for (int step = 0; step < 10; step++)
                        {
                            stepper.MakeStep(0.2, stepDirection);
                            if (stepper.m_doneStepping) break;
                        }
                        return stepper.m_steppedPoints.LastElement;
                    }
                    if (hitPoint.DistanceBetween(startPoint) < marchingDistance * 1.2) return hitPoint;

                    mult -= 0.05;
                    secondTry = false; // got to keep going
                    // Starting from 1.0, mult drops below 0.05 only after about twenty reductions.
                    // At that point a full-length unsnapped step is returned after reporting.
                    if (mult < 0.05)
                    {
                        IwAssert.Message(Properties.Settings.Default.NormalizedFace);
                        return startPoint + normal * marchingDistance;
                    }
                }
            }
            IwAssert.Message(Properties.Settings.Default.NormalizedFace);
            return startPoint + (normal * marchingDistance);
        }
    }
}
