/*
 * Repairs t-vertices and triangle/pentagon patterns in a polygon brep by splitting edges at their
 * midpoints, joining the new vertices with manifold edges, and moving or snapping those vertices.
 * SplitTriangleNeighbors works on triangles and their neighbour faces directly. RepairQuadWraps,
 * ResolveTVertexWraps and ProcessTVertices instead collect t-vertex edges with FindTVertices and
 * send faces through TryFixFaceTVertex. That helper checks IsCollapsibleEdge, then lets
 * SplitEdgeAndSnap split the edge opposite the t-vertex, project the new vertex onto the limit
 * mesh and connect it to the t-vertex. Edges produced in a round go to SmoothTVerticesInPlace; the
 * looping methods stop after five rounds, or earlier when a round finds or produces nothing.
 */
namespace Teltazo.SolidsApplications
{
    using AdvancedSorting;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Mesh;
    using Teltazo.SolidsSharp.Polygon;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Cleanup methods that operate on all t-vertices in a brep.
    /// </summary>
    public partial class IwQuadWrapCleanup
    {
        /// <summary>
        /// Makes two passes over the triangles. The first pass repairs a triangle whose neighbour
        /// is five-sided, using one of three valence-3 patterns. The second pass splits the longest
        /// suitable shared edge of each remaining triangle and divides the neighbour face with a
        /// new edge.
        /// </summary>
        internal static void SplitTriangleNeighbors(IwPolyBrep polyBrep, double minimumToQuadWrapBackPlane)
        {
            IwTArray<IwPolyFace> polyFaces = polyBrep.GetPolyFaces();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace polyFace in polyFaces)
            {
                if (polyFace.GetNumberOfPolyEdges() != 3)
                {
                    continue;
                }

                polyFace.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    if (!polyEdge.IsManifold())
                    {
                        continue;
                    }

                    IwPolyEdge radial = polyEdge.Radial;
                    // Only a neighbour with exactly five edges qualifies in this pass; radial is
                    // the neighbour's half of the shared edge.
                    if (radial.PolyFace.GetNumberOfPolyEdges() != 5)
                    {
                        continue;
                    }

                    IwPolyEdge splitEdge = radial.CWPolyEdge.CWPolyEdge; // The edge across the radial from polyEdge; outside of the existing tetrahedron formed by polyEdge.
                    // Edges shorter than the minimum are left alone, so a minimum of 0 never skips
                    // on length.
                    if (splitEdge.Length() < minimumToQuadWrapBackPlane)
                    {
                        continue;
                    }

                    // Case 1: the far edge starts at a valence-3 vertex. The shared edge is split
                    // at its midpoint, and the new vertex is joined to splitEdge, which divides
                    // the five-sided face.
                    if (splitEdge.StartVertex.ComputeValence() == 3)
                    {
                        IwVector3d evaluate = polyEdge.Evaluate(0.5);
                        polyBrep.MakeVertexSplitPolyEdge(radial, evaluate, out IwPolyEdge splitSplitEdge, out IwPolyVertex splitVertex);

                        splitSplitEdge.PolyFace.MakeManifoldEdge(splitSplitEdge, splitEdge, false, out splitSplitEdge, out IwPolyLoop joinLoop, out IwPolyFace joinFace);

                        MoveVertexToEdgeAverage(splitVertex);
                        // The break allows at most one repair per triangle in this pass, whichever
                        // case matches first.
                        break;
                    }
                    else if (radial.CCWPolyEdge.EndVertex.ComputeValence() == 3)
                    {
                        // Case 2: a valence-3 vertex sits at the end of radial's CCW neighbour. A
                        // new edge is cut from radial to e10, then radial itself is removed so the
                        // triangle merges with the piece beside it.
                        IwPolyEdge e10 = radial.CCWPolyEdge.CCWPolyEdge;

                        radial.PolyFace.MakeManifoldEdge(radial, e10, false, out IwPolyEdge vertexSplitEdge, out IwPolyLoop joinVertexLoop, out IwPolyFace joinVertexFace);

                        // Both endpoints are read before RemoveEdgeBetweenCoplanarFaces takes
                        // radial out, so they can still be smoothed afterwards.
                        IwPolyVertex radialStartVertex = radial.StartVertex;
                        IwPolyVertex radialEndVertex = radial.EndVertex;

                        bool s1 = polyBrep.RemoveEdgeBetweenCoplanarFaces(radial, true);

                        MoveVertexToEdgeAverage(radialStartVertex);
                        MoveVertexToEdgeAverage(radialEndVertex);
                        MoveVertexToEdgeAverage(vertexSplitEdge.EndVertex);
                        break;
                    }
                    else if (radial.CWPolyEdge.StartVertex.ComputeValence() == 3)
                    {
                        // Case 3 mirrors case 2 on the other side: the valence-3 vertex starts
                        // radial's CW edge, and the new edge runs from radial's CCW edge to that
                        // CW edge.
                        IwPolyEdge e23 = radial.CWPolyEdge;

                        radial.PolyFace.MakeManifoldEdge(radial.CCWPolyEdge, e23, false, out IwPolyEdge vertexSplitEdge, out IwPolyLoop joinVertexLoop, out IwPolyFace joinVertexFace);

                        IwPolyVertex radialStartVertex = radial.StartVertex;
                        IwPolyVertex radialEndVertex = radial.EndVertex;

                        bool s1 = polyBrep.RemoveEdgeBetweenCoplanarFaces(radial, true);

                        MoveVertexToEdgeAverage(radialStartVertex);
                        MoveVertexToEdgeAverage(radialEndVertex);
                        MoveVertexToEdgeAverage(vertexSplitEdge.EndVertex);
                        break;
                    }
                }
            }

            // Faces are gathered again so this pass sees the faces created or merged by the first
            // pass.
            polyBrep.GetPolyFaces(polyFaces);
            foreach (IwPolyFace polyFace in polyFaces)
            {
                if (polyFace.GetNumberOfPolyEdges() != 3)
                {
                    continue;
                }
                polyFace.GetPolyEdges(polyEdges);
                IwPolyEdge splitEdge = null;
                // Picks the longest manifold edge whose neighbour's far face, found two CCW steps
                // round the neighbour, has at most four edges.
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    if (!polyEdge.IsManifold())
                    {
                        continue;
                    }

                    IwPolyEdge radial = polyEdge.Radial;
                    IwPolyEdge radialOutside = radial.CCWPolyEdge.CCWPolyEdge.Radial;

                    if (radialOutside != null && radialOutside.PolyFace != null && radialOutside.PolyFace.GetNumberOfPolyEdges() > 4)
                    {
                        continue;
                    }

                    if (splitEdge == null)
                    {
                        splitEdge = polyEdge;
                    }
                    else
                    {
                        if (splitEdge.Length() < polyEdge.Length())
                        {
                            splitEdge = polyEdge;
                        }
                    }
                }

                // Stays null when every edge is non-manifold or borders a face with more than four
                // edges beyond its neighbour.
                if (splitEdge is null)
                {
                    continue;
                }

                if (splitEdge.Length() < minimumToQuadWrapBackPlane)
                {
                    continue;
                }

                // The splitting edge, and the edge opposite it to be split first.
                IwPolyEdge e10 = splitEdge.Radial.CCWPolyEdge.CCWPolyEdge;
                IwVector3d vectorInIwPolyEdge2Midpoint = splitEdge.Evaluate(0.5);
                // Example: a four-edged neighbour gains a midpoint vertex here and another on e10.
                // The edge made below then divides its six edges into two four-edged faces.
                polyBrep.MakeVertexSplitPolyEdge(splitEdge.Radial, vectorInIwPolyEdge2Midpoint, out IwPolyEdge splitSplitEdge, out IwPolyVertex splitVertex);
                // A failure at any of these three steps skips to the next triangle; a split that
                // already succeeded stays in place.
                if (splitVertex is null)
                {
                    continue;
                }

                vectorInIwPolyEdge2Midpoint = e10.Evaluate(0.5);
                polyBrep.MakeVertexSplitPolyEdge(e10, vectorInIwPolyEdge2Midpoint, out IwPolyEdge mveSplitEdge, out IwPolyVertex mveSplitVertex);
                if (mveSplitVertex is null)
                {
                    continue;
                }

                splitSplitEdge.PolyFace.MakeManifoldEdge(splitSplitEdge, mveSplitEdge, false, out splitSplitEdge, out IwPolyLoop joinLoop, out IwPolyFace joinFace);
                if (splitSplitEdge is null)
                {
                    continue;
                }

                // Only the start vertex of the joining edge is moved to the average of its edge
                // neighbours.
                MoveVertexToEdgeAverage(splitSplitEdge.StartVertex);
            }
        }

        /// <summary>
        /// Runs at most five repair passes; count reaches 6 only on a sixth iteration, which breaks
        /// at once. The loop repeats only when some repair in the pass cleared state.Changed.
        /// </summary>
        internal static void RepairQuadWraps(IwPolyBrep polyBrep, IwMesh limitSurface, double minimumToQuadWrapBackPlane = 0.0)
        {
            // The flag is inverted: true means the pass changed nothing, so the while loop ends; a
            // successful repair sets it to false to request another pass.
            CleanupState state = new CleanupState();
            state.Brep = polyBrep;

            int count = 0;
            state.Changed = false;
            while (!state.Changed)
            {
                CleanupPass pass = new CleanupPass();
                pass.State = state;
                count++;
                if (count > 5)
                {
                    break;
                }
                pass.State.Changed = true;
                HashSet<IwPolyEdge> tvertFaces = new HashSet<IwPolyEdge>();

                foreach (IwPolyEdge edge in tvertFaces)
                {
                    IwPolyEdge ccwEdge = edge.CCWPolyEdge;
                    double angle = ccwEdge.CalculatePositiveCCWAngleDeg();
                    /// If this is the new sharp corner, half its angle for weighting.
                    if (angle < 80)
                    {
                        int valence = ccwEdge.EndVertex.ComputeValence();
                        if (valence <= 3)
                        {
                            angle /= 2;
                        }
                    }
                    IwPolyEdge edgeCW = edge.CWPolyEdge;
                    double angle2 = edgeCW.CalculatePositiveCCWAngleDeg();
                    if (angle2 < 80)
                    {
                        int valence = edgeCW.CWPolyEdge.StartVertex.ComputeValence();
                        if (valence <= 3)
                        {
                            angle2 /= 2;
                        }
                    }

                    if (angle < 50 && angle < angle2)
                    {
                        edge.PolyFace.MakeManifoldEdge(ccwEdge.CCWPolyEdge, edge, false, out IwPolyEdge dummy1, out IwPolyLoop dummy2, out IwPolyFace dummy3);
                    }
                    else if (angle2 < 50)
                    {
                        edge.PolyFace.MakeManifoldEdge(edge, ccwEdge.CCWPolyEdge.CCWPolyEdge, false, out IwPolyEdge dummy1, out IwPolyLoop dummy2, out IwPolyFace dummy3);
                    }
                }

                pass.Vertices = new HashSet<IwPolyVertex>();
                // The set is filled with the t-vertex edges; their start vertices are also
                // recorded per pass.
                ExtensionMethodsForSubDModeling.FindTVertices(pass.State.Brep, tvertFaces);
                pass.Edges = new IwTArray<IwPolyEdge>();
                foreach (IwPolyEdge edge in tvertFaces)
                {
                    pass.Edges.Add(edge);
                    pass.Vertices.Add(edge.StartVertex);
                }
                // No t-vertex edges means nothing to repair, so the loop ends.
                if (pass.Edges.Size == 0)
                {
                    break;
                }

                /// Visit every boundary edge that may be moved
                /// to create a new face.
                pass.Candidates = new IwTArray<IwPolyEdge>();
                // The index range is cut into chunks of at least one edge. For example, 10 edges
                // on 4 processors gives chunks of 2: five ranges [0,2) to [8,10). With 3 edges on
                // 8 processors, 3/8 is 0, so the chunk size is 1.
                int numberOfThreads = Environment.ProcessorCount;
                int arraySize = pass.Edges.Size;
                // Parallel.ForEach returns only after every range has run, so pass.Candidates is
                // complete when read below.
                var task = Parallel.ForEach(Partitioner.Create(0, arraySize, Math.Max(1, arraySize / numberOfThreads)),
                                            new Action<Tuple<int, int>, ParallelLoopState>(pass.ProcessRange));

                IwTArray<IwPolyEdge> array1 = IwPolyEdge.CreateArray();
                foreach (IwPolyEdge edge in pass.Candidates)
                {
                    // A collapsible candidate is split and snapped directly and never reaches the
                    // face checks below.
                    if (IsCollapsibleEdge(edge, minimumToQuadWrapBackPlane))
                    {
                        SplitEdgeAndSnap(pass.State.Brep, limitSurface, edge, out bool repeat, out IwPolyEdge newHalfEdge);
                        // newHalfEdge is added even when the split stopped early and left it null.
                        array1.Add(newHalfEdge);
                        if (repeat)
                        {
                            pass.State.Changed = false;
                        }
                        continue;
                    }
                    // Otherwise three neighbour faces are checked: across the edge, across its CW
                    // edge, and across the edge two CCW steps away. Any of them with five edges
                    // gets a t-vertex repair.
                    IwPolyEdge p1;
                    IwPolyEdge p2;
                    IwPolyEdge p3;
                    p1 = edge;
                    p2 = p1.Radial;
                    p3 = p2;
                    if (p3 != null)
                    {
                        if (p3.PolyFace.GetNumberOfPolyEdges() == 5)
                        {
                            if (TryFixFaceTVertex(p3.PolyFace, pass.State.Brep, limitSurface, array1, minimumToQuadWrapBackPlane))
                            {
                                pass.State.Changed = false;
                            }
                        }
                    }
                    p1 = edge;
                    p2 = p1.CWPolyEdge.Radial;
                    p3 = p2;
                    if (p3 != null)
                    {
                        if (p3.PolyFace.GetNumberOfPolyEdges() == 5)
                        {
                            if (TryFixFaceTVertex(p3.PolyFace, pass.State.Brep, limitSurface, array1, minimumToQuadWrapBackPlane))
                            {
                                pass.State.Changed = false;
                            }
                        }
                    }
                    p1 = edge;
                    p2 = p1.CCWPolyEdge.CCWPolyEdge.Radial;
                    p3 = p2;
                    if (p3 != null)
                    {
                        if (p3.PolyFace.GetNumberOfPolyEdges() == 5)
                        {
                            if (TryFixFaceTVertex(p3.PolyFace, pass.State.Brep, limitSurface, array1, minimumToQuadWrapBackPlane))
                            {
                                pass.State.Changed = false;
                            }
                        }
                    }
                }
                // If the pass produced no edges at all, there is nothing to smooth and no further
                // pass is run.
                if (array1.Size == 0)
                {
                    break;
                }
                SmoothTVerticesInPlace(pass.State.Brep, limitSurface, array1);
            }
        }

        /// <summary>
        /// Runs up to five rounds. Each round pairs t-vertex faces that share a neighbour face,
        /// repairs one face of each pair, then smooths the new edges.
        /// </summary>
        internal static void ResolveTVertexWraps(IwPolyBrep polyBrep, IwMesh limitSurface)
        {
            for (int i = 0; i < 5; i++)
            {
                var newEdges = IwPolyEdge.CreateArray();
                newEdges.ReSet();

                // Maps each neighbour face (across the t-vertex edge and across its CW edge) to
                // the first t-vertex face that reached it.
                var map = new Dictionary<IwPolyFace, IwPolyFace>();
                var TVert_edges = new HashSet<IwPolyEdge>();

                ExtensionMethodsForSubDModeling.FindTVertices(polyBrep, TVert_edges);

                foreach (var bpe in TVert_edges)
                {
                    var face = bpe.PolyFace;
                    if (bpe.IsManifold())
                    {
                        // Both the t-vertex edge and its CW edge must have a face across them, so
                        // top and left exist.
                        if (bpe.CWPolyEdge.IsManifold())
                        {
                            var top = bpe.Radial.PolyFace;
                            var left = bpe.CWPolyEdge.Radial.PolyFace;

                            if (map.ContainsKey(top) || map.ContainsKey(left))
                            {
                                // When a later t-vertex face shares a neighbour, this face is
                                // tried first. If it can't be repaired, the face recorded earlier
                                // for that neighbour is tried, with top checked before left.
                                if (!TryFixFaceTVertex(face, polyBrep, limitSurface, newEdges, 0.0))
                                {
                                    if (map.ContainsKey(top))
                                    {
                                        var done = TryFixFaceTVertex(map[top], polyBrep, limitSurface, newEdges, 0.0);
                                    }
                                    else if (map.ContainsKey(left))
                                    {
                                        var done = TryFixFaceTVertex(map[left], polyBrep, limitSurface, newEdges, 0.0);
                                    }
                                }
                            }
                            else
                            {
                                // The first face to reach both neighbours only records them; it is
                                // repaired only if a later face meets one of them.
                                map.Add(top, face);
                                map.Add(left, face);
                            }
                        }
                    }
                }

                // A round that adds no edges ends the rounds early.
                if (newEdges.Size <= 0)
                {
                    break;
                }

                SmoothTVerticesInPlace(polyBrep, limitSurface, newEdges);
            }
        }

        /// <summary>
        /// Remove polygon t-vertices. Each t-vertex edge whose radial
        /// face is not four sided has its face repaired, and the
        /// resulting edges are smoothed.
        /// </summary>
        /// <param name="polyBrep"></param>
        /// <param name="limitSurface"></param>
        /// <returns></returns>
        internal static bool ProcessTVertices(IwPolyBrep polyBrep, IwMesh limitSurface)
        {
            // Becomes true when at least one collapsible edge was attempted, since
            // TryFixFaceTVertex adds to boundary even when the split stopped early.
            bool done = false;
            HashSet<IwPolyEdge> TVert_edges = new HashSet<IwPolyEdge>();

            ExtensionMethodsForSubDModeling.FindTVertices(polyBrep, TVert_edges);

            IwTArray<IwPolyEdge> boundary = IwPolyEdge.CreateArray();

            foreach (var bpe in TVert_edges)
            {
                if (bpe.IsManifold())
                {
                    if (bpe.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                    {
                        var repeat = TryFixFaceTVertex(bpe.PolyFace, polyBrep, limitSurface, boundary, 0.0);
                        continue;
                    }
                }

                // Reached when the edge is non-manifold or its radial face is four-sided. The face
                // is then repaired unless the face across the CW edge is four-sided.
                if (bpe.CWPolyEdge.IsManifold())
                {
                    if (bpe.CWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                    {
                        // Find the t-vertices not on sharp edge, lies on an edge of octahedron or tetrahedron
                        continue;
                    }
                    var repeat = TryFixFaceTVertex(bpe.PolyFace, polyBrep, limitSurface, boundary, 0.0);
                }
            }
            if (boundary.Size > 0)
            {
                done = true;
                SmoothTVerticesInPlace(polyBrep, limitSurface, boundary);
            }
            return done;
        }

        #region Helpers

        /// <summary>
        /// Returns true only when a t-vertex edge was found, judged collapsible, and fully split
        /// and connected. An attempted split still appends its result, possibly null, to boundary.
        /// </summary>
        internal static bool TryFixFaceTVertex(IwPolyFace polyFace, IwPolyBrep polyBrep, IwMesh limitSurf, IwTArray<IwPolyEdge> boundary, double minimumToQuadWrapBackPlane)
        {
            IwPolyEdge splitEdge = polyFace.FindTVertexEdgeOfFace();

            if (splitEdge != null)
            {
                if (IsCollapsibleEdge(splitEdge, minimumToQuadWrapBackPlane))
                {
                    SplitEdgeAndSnap(polyBrep, limitSurf, splitEdge, out bool repeatWithoutSmooth, out IwPolyEdge newPolyEdge);
                    boundary.Add(newPolyEdge);
                    if (repeatWithoutSmooth)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The edge checked is the radial of the edge two CCW steps from ePoly, on the far side of
        /// ePoly's face. It must exist, be at least the minimum length, and have valence 4 at both
        /// ends. If its face is four-sided, none of that face's edges may be lamina.
        /// </summary>
        internal static bool IsCollapsibleEdge(IwPolyEdge ePoly, double minimumToQuadWrapBackPlane)
        {
            // This split will break the back-to-back style t-vertex configuration resulting in
            // a regular t-vertex, and a regular 4-sided back plane poly face.
            // Walk around the other side of the parallel poly edge.
            IwPolyEdge split1 = ePoly.CCWPolyEdge.CCWPolyEdge.Radial;
            if (split1 is null)
            {
                return false;
            }

            // Example: with a minimum of 0.5, an edge of length 0.4 is rejected, while 0.5 passes.
            if (split1.Length() < minimumToQuadWrapBackPlane)
            {
                return false;
            }

            int count = split1.StartVertex.ComputeValence();
            int count2 = split1.EndVertex.ComputeValence();
            if (count != 4 || count2 != 4)
            {
                return false;
            }

            IwPolyFace f = split1.PolyFace;
            if (f.GetNumberOfPolyEdges() == 4)
            {
                var ts = new IwTArray<IwPolyEdge>();
                f.GetPolyEdges(ts);
                foreach (var item in ts)
                {
                    if (item.IsLamina())
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Splits the edge two CCW steps from t1 at its midpoint, snaps the new vertex onto the
        /// limit mesh, and joins it to t1 with a new manifold edge. The outputs stay false and null
        /// unless every step succeeds.
        /// </summary>
        internal static void SplitEdgeAndSnap(IwPolyBrep polyBrep, IwMesh limitSurface, IwPolyEdge t1, out bool repeatWithoutSmooth, out IwPolyEdge newEdge)
        {
            repeatWithoutSmooth = false;
            newEdge = null;

            // The incoming edge has the t-vertex to remove.
            // The face is a trapezoid; move edge to one side opposite to split.
            IwPolyEdge polyEdge = t1.CCWPolyEdge.CCWPolyEdge;
            IwVector3d surfacePt = polyEdge.Evaluate(0.5);
            polyBrep.MakeVertexSplitPolyEdge(polyEdge, surfacePt, out IwPolyEdge splitEdge, out IwPolyVertex splitVertex);

            if (splitVertex is null)
            {
                // Already split on this side.
                return;
            }

            // The averaged normal guides the closest-point search so the vertex lands on the
            // surface along its own direction.
            var vertexAverageNormal = splitVertex.ComputeAverageNormal(true);

            bool hit = false;
            IwVector3d pPointOut = new IwVector3d();
            IwVector3d uvPoint = new IwVector3d();

            // The vertex is moved before the connecting edge is made, so the new edge starts from
            // the snapped position.
            limitSurface.ClosestPointWithNormal(splitVertex.Point, polyBrep.Tolerance, vertexAverageNormal, ref hit, ref pPointOut, ref uvPoint);
            splitVertex.Point = pPointOut;

            // The new edge across t1's face runs from t1 to the split half edge, closing off the
            // t-vertex.
            t1.PolyFace.MakeManifoldEdge(t1, splitEdge, false, out splitEdge, out IwPolyLoop joinLoop, out IwPolyFace joinFace);
            if (splitEdge is null)
            {
                // Unsplittable vertex exists around the split edge.
                return;
            }

            // The returned edge is the split edge's radial, which the callers collect for
            // smoothing.
            newEdge = polyEdge.Radial;
            repeatWithoutSmooth = true;
        }

        /// <summary>
        /// Groups the vertices to snap with their normals, the target mesh, a tolerance and a
        /// maximum distance.
        /// </summary>
        private sealed class SnapContext
        {
            public IwTArray<IwPolyVertex> SnapVertices;
            public IwTArray<IwVector3d> Normals;
            public IwMesh Mesh;
            public double Tolerance;
            public double MaxDistance;
        }

        private sealed class EdgeSets
        {
            public IwTArray<IwPolyEdge> FirstEdges;
            public IwTArray<IwPolyEdge> SecondEdges;
        }

        /// <summary>
        /// State shared by all passes of RepairQuadWraps: the brep being repaired and the inverted
        /// Changed flag.
        /// </summary>
        private sealed class CleanupState
        {
            public IwPolyBrep Brep;
            public bool Changed;
        }

        private sealed partial class CleanupPass
        {
            /// <summary>
            /// Per-pass data: the t-vertex edges, their start vertices, and the Candidates list
            /// that the parallel ProcessRange runs share, all read on the calling thread
            /// afterwards.
            /// </summary>
            public IwTArray<IwPolyEdge> Edges;
            public HashSet<IwPolyVertex> Vertices;
            public IwTArray<IwPolyEdge> Candidates;
            public CleanupState State;
        }
        #endregion
    }
}
