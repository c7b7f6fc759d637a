/*
 * Cleans up a polygon brep that approximates a triangle mesh, editing it in place. The passes
 * collapse boundary triangles, mark sharp corners as SubD creases, pull vertices onto mesh
 * creases, and run a fixed chain of face-merging, splitting, smoothing and degenerate-removal
 * steps. Every method here is static and takes the brep plus, where positions change, the mesh;
 * moved points are snapped back to the mesh with closest-point queries limited by a tolerance.
 * CleanUpAfterQuadWrapWithCurvature drives the sequence, and most passes gather edges or vertices
 * first and then edit topology while walking that list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    public partial class IwQuadWrapCleanup
    {
        /// <summary>
        /// Holds no state; the brep and mesh are passed to each static method instead.
        /// </summary>
        public IwQuadWrapCleanup()
        {
        }

        /// <summary>
        /// Works on boundary (lamina) edges in four passes, refetching the lamina edges before each
        /// one because earlier passes add, remove and dispose edges.
        /// </summary>
        public static void FixTrianglesOnBoundaries(IwPolyBrep result, IwMesh mesh)
        {
            // First pass removes valence-2 start vertices that sit at the corner of a five-edged
            // face with laminae on both sides.
            var edges = result.GetLaminaEdges();
            foreach (var edge in edges)
            {
                // Edges disposed by an earlier removal in this same loop stay in the fetched list,
                // so they must be skipped.
                if (edge.IsDisposed)
                {
                    continue;
                }
                if (edge.StartVertex.ComputeValence() == 2)
                {
                    // Both neighbouring vertices are first pulled onto straight lines, so removing
                    // the middle vertex merges two nearly collinear boundary edges.
                    if (edge.PolyFace.GetNumberOfPolyEdges() == 5 && edge.CWPolyEdge.IsLamina())
                    {

                        // Now move end point to collapse edge
                        var newPoint = IwGeometryUtilities.LineClosestPoint(edge.StartPoint, edge.CCWVector,
                            edge.CCWPolyEdge.EndPoint);
                        // The end point becomes the foot of the perpendicular from the next edge's
                        // end onto the line through this edge's start along its direction.
                        edge.EndVertex.Point = newPoint;
                        var secondEdge = edge.CWPolyEdge;

                        newPoint = IwGeometryUtilities.LineClosestPoint(secondEdge.StartPoint, secondEdge.CCWVector,
                            secondEdge.CWPolyEdge.StartPoint);
                        // The CW edge's start vertex is projected the same way onto its own line,
                        // using the start of the edge before it.
                        secondEdge.StartVertex.Point = newPoint;
                        // Deletes the valence-2 start vertex and joins its two edges into one.
                        result.RemoveVertexUnSplitPolyEdge(edge, out IwPolyEdge _);
                    }
                    else
                    {
                        IwAssert.Message(@"Expecting to find a face with 5 edge and has laminae on either side.");
                    }
                }
            }

            // Second pass targets triangles that lie on the boundary.
            edges = result.GetLaminaEdges();
            foreach (var edge in edges)
            {
                if (edge.IsDisposed)
                {
                    continue;
                }
                if (edge.PolyFace.GetNumberOfPolyEdges() == 3)
                {
                    // The far vertex is captured before the CCW edge is removed, because that
                    // removal changes which edges are reachable from this one.
                    var other1 = edge.CCWPolyEdge.EndVertex;
                    // Merges the triangle with its neighbour across the CCW edge; the return value
                    // is not used afterwards.
                    var removed = result.RemoveEdgeBetweenCoplanarFaces(edge.CCWPolyEdge);
                    // The end vertex is only left with valence 2 when the merge above succeeded,
                    // so this also gates the collapse on that outcome.
                    if (edge.EndVertex.ComputeValence() == 2)
                    {

                        // Now move start point to make collapse edge
                        var newPoint = IwGeometryUtilities.LineClosestPoint(edge.StartPoint, edge.CCWVector,
                            other1.Point);
                        bool found = false;
                        IwVector3d foundPoint = default(IwVector3d);
                        // The projected point is replaced by the nearest mesh point when one lies
                        // within the brep tolerance; otherwise the projection is kept.
                        mesh.ClosestPoint(newPoint, result.Tolerance, ref found, ref foundPoint);
                        if (found)
                        {
                            newPoint = foundPoint;
                        }
                        edge.StartVertex.Point = newPoint;
                        // Collapses the now-redundant vertex on the merged face's boundary.
                        result.RemoveVertexUnSplitPolyEdge(edge.CCWPolyEdge, out IwPolyEdge _);
                    }
                }
            }
            // Vertices with valence 2 are troublesome
            edges = result.GetLaminaEdges();
            foreach (var edge in edges)
            {
                if (edge.StartVertex.ComputeValence() == 2)
                {
                    IwAssert.Message(@"Expecting to have get rid of valence 2 vertices by now");
                }
            }

            // Next look for pentagons where the closest corner edge is not end up at the same closest point
            edges = result.GetLaminaEdges();
            foreach (var edge in edges)
            {
                if (edge.IsDisposed)
                {
                    continue;
                }
                // Each nested test narrows to one layout: a manifold CCW edge whose radial partner
                // bounds a triangle with exactly one boundary vertex at its end, and whose next
                // edge leads to a face with a lamina edge after it.
                if (edge.CCWPolyEdge.IsManifold())
                {
                    var twoAbove = edge.CCWPolyEdge.Radial;
                    if (twoAbove.PolyFace.GetNumberOfPolyEdges() == 3)
                    {
                        if (twoAbove.EndVertex.IsLaminaVertex())
                        {
                            if (!twoAbove.StartVertex.IsLaminaVertex())
                            {
                                if (!twoAbove.CCWPolyEdge.EndVertex.IsLaminaVertex())
                                {
                                    if (twoAbove.CCWPolyEdge.IsManifold())
                                    {
                                        var otherEdge = twoAbove.CCWPolyEdge; // The one of interest
                                        var otherOne = otherEdge.Radial.CCWPolyEdge;
                                        if (otherOne.IsLamina())
                                        {
                                            // Of the two boundary lines, the one whose projection
                                            // lands closer to the triangle's inner corner wins;
                                            // for example, projections 0.4 and 0.7 away choose the
                                            // 0.4 point.
                                            var startPoint = IwGeometryUtilities.LineClosestPoint(edge.StartPoint,
                                                edge.CCWVector, twoAbove.StartPoint);
                                            var startPoint2 = IwGeometryUtilities.LineClosestPoint(otherOne.StartPoint,
                                                otherOne.CCWVector, twoAbove.StartPoint);
                                            if (startPoint2.DistanceBetween(twoAbove.StartPoint) < startPoint.DistanceBetween(twoAbove.StartPoint))
                                            {
                                                startPoint = startPoint2;
                                            }
                                            bool found = false;
                                            IwVector3d foundPoint = default(IwVector3d);
                                            mesh.ClosestPoint(startPoint, result.Tolerance, ref found, ref foundPoint);
                                            if (found)
                                            {
                                                startPoint = foundPoint;
                                            }
                                            // Moves the boundary edge's end vertex to the chosen,
                                            // mesh-snapped corner point.
                                            edge.EndVertex.Point = startPoint;

                                            // Same closest-line choice for the far end of the edge
                                            // of interest.
                                            var endPoint = IwGeometryUtilities.LineClosestPoint(otherOne.StartPoint,
                                                otherOne.CCWVector, otherEdge.EndPoint);
                                            var endPoint2 = IwGeometryUtilities.LineClosestPoint(edge.StartPoint,
                                                edge.CCWVector, otherEdge.EndPoint);
                                            if (endPoint2.DistanceBetween(otherEdge.EndPoint) < endPoint.DistanceBetween(otherEdge.EndPoint))
                                            {
                                                endPoint = endPoint2;
                                            }
                                            // `found` still holds the result of the previous query
                                            // here and is passed back in by reference.
                                            mesh.ClosestPoint(endPoint, result.Tolerance, ref found, ref foundPoint);
                                            if (found)
                                            {
                                                endPoint = foundPoint;
                                            }
                                            // Now make a collapsible edge between this edge and the edge of interest
                                            var otherAdjacent = otherEdge.CCWPolyEdge;
                                            // Merges the two faces sharing the edge of interest;
                                            // the split and connection below then rebuild the
                                            // corner at the snapped point.
                                            var removed = result.RemoveEdgeBetweenCoplanarFaces(otherEdge);
                                            // Inserts a vertex at endPoint on the other boundary
                                            // edge, then links the split edge to the captured
                                            // adjacent edge, leaving a short edge that later
                                            // passes can collapse.
                                            result.MakeVertexSplitPolyEdge(otherOne, endPoint, out IwPolyEdge splitEdge,
                                                out IwPolyVertex _);
                                            otherOne.PolyFace.MakeManifoldEdge(splitEdge, otherAdjacent, false,
                                                out IwPolyEdge _, out IwPolyLoop _, out IwPolyFace _, false);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method finds vertices at sharp corners and marks them as creases.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="creaseAngle"></param>
        public static void MakeCreaseVerticesAtCorners(IwPolyBrep result, double creaseAngle)
        {
            // `starters` is reused for every vertex, with GetStartingPolyEdges refilling it.
            var edges = result.GetLaminaEdges();
            var starters = new IwTArray<IwPolyEdge>();
            foreach (var edge in edges)
            {
                edge.EndVertex.GetStartingPolyEdges(starters);
                foreach (var starter in starters)
                {
                    if (starter.IsLamina())
                    {
                        // The test compares the directions of consecutive boundary edges, so a
                        // straight boundary gives 0 degrees. With creaseAngle 30, a 90-degree
                        // corner is marked and a 20-degree bend is not.
                        if (edge.CCWVector.AngleBetweenInDegrees(starter.CCWVector) > creaseAngle)
                        {
                            // The crease weight is the fixed value 100 for every corner found,
                            // whatever the angle.
                            edge.EndVertex.SetSubDCrease(100.0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the full cleanup chain in a fixed order. Later steps depend on the topology left by
        /// earlier ones, and degenerate removal is repeated after steps that can create zero-length
        /// edges or collapsed faces.
        /// </summary>
        public static void CleanUpAfterQuadWrapWithCurvature(IwPolyBrep result, IwMesh mesh, bool convertTo5Sided, double max5SidedAngle = 60.0, int maxLaminaToFill = 30, double creaseAngleDeg = 0.0, double minEdgeSizeToSplit = 0.0)
        {
            var timer = new HiPerfTimer();
            timer.Start();
            // Collapse and triangle-edge removal run first so the later angle tests see merged
            // faces.
            CollapseQuadFaces(result, mesh);
            RemoveRedundantTriangleEdges(result, mesh);
            // Crease handling runs only for a positive angle, so the default 0 skips it.
            if (creaseAngleDeg > 0)
            {
                // Called twice so the second pass works on the edges and positions produced by the
                // first.
                MoveVerticesToEdges(result, mesh);
                MoveVerticesToEdges(result, mesh);
                MarkSharpEdgesAsCreases(result, mesh, creaseAngleDeg);
            }

            // Runs with a fixed angle of 30, not max5SidedAngle; the new edges it outputs are not
            // used here.
            Extend5SidedWithLargeTVertexAngle(30, result, mesh, 
                out IwTArray<IwPolyEdge> newEdges, minEdgeSizeToSplit);

            var removedEdges = new IwTArray<IwPolyEdge>();
            var removedFace = new IwTArray<IwPolyFace>();
            // The degenerate-edge threshold is one hundredth of the brep tolerance, for example
            // 0.01 giving 0.0001. The same removed-edge and removed-face arrays are reused by
            // every such call below.
            result.RemoveDegenerateEdges(result.GetPolyEdges(), result.Tolerance / 100, false, false, removedEdges, removedFace);
            // When five-sided faces are not wanted, bent quads get diagonals and the sequence aims
            // at quads and triangles only.
            if (!convertTo5Sided)
            {
                AddDiagonalsAtBentQuads(result, mesh, 60.0);
                result.RemoveDegenerateEdges(result.GetPolyEdges(), result.Tolerance / 100, false, false, removedEdges, removedFace);
                result.RemoveDegenerateFaces(360);
                // Passes every brep vertex, so all of them are snapped at once.
                SmoothTVerticesInPlace(result, mesh, result.GetPolyVertices());
                result.RemoveDegenerateEdges(result.GetPolyEdges(), result.Tolerance / 100, false, false, removedEdges, removedFace);
                result.RemoveDegenerateFaces(360);
                result.RemoveValence2VerticesAndDeleteDuplicateFaces();

                DeleteMinorFaceSectors(result, mesh);
                SplitHighValenceTriangles(result, mesh);
                RemoveFlatValenceFourFans(result);
                result.RemoveValence2VerticesAndDeleteDuplicateFaces();
                CollapseFlatTrianglePairs(result, 100, 30);

                FillLaminaHolesWithQuads(result, mesh, maxLaminaToFill);
                SmoothNonCreaseVertices(result, mesh);
                SplitLargeFaces(result, mesh);

                RemoveValence3CornerEdges(result, mesh);
            }
            else
            {
                CleanUpTriangleQuads(result, mesh, minEdgeSizeToSplit, max5SidedAngle);

                // A null edge array selects the other SmoothTVerticesInPlace overload.
                SmoothTVerticesInPlace(result, mesh, (IwTArray<IwPolyEdge>)null);
                AddDiagonalsAtBentQuads(result, mesh, 60.0);
                result.RemoveDegenerateEdges(result.GetPolyEdges(), result.Tolerance / 100, false, false, removedEdges, removedFace);
                result.RemoveDegenerateFaces(360);
                SmoothTVerticesInPlace(result, mesh, result.GetPolyVertices());
                result.RemoveDegenerateEdges(result.GetPolyEdges(), result.Tolerance / 100, false, false, removedEdges, removedFace);
                result.RemoveDegenerateFaces(360);
                result.RemoveValence2VerticesAndDeleteDuplicateFaces();

                DeleteMinorFaceSectors(result, mesh);
                result.RemoveDegenerateFaces(360);
                SplitHighValenceTriangles(result, mesh);
                RemoveFlatValenceFourFans(result);
                result.RemoveValence2VerticesAndDeleteDuplicateFaces();

                RepairQuadWraps(result, mesh, 0.0);
                Extend5SidedWithLargeTVertexAngle(30, result, mesh, out newEdges, 0);

                CollapseFlatTrianglePairs(result, 45, 30);
                RepairQuadWraps(result, mesh, 0.0);

                SplitLargeFaces(result, mesh);
                SmoothAndCleanFaces(result, mesh);

                // Repeats until one full sweep splits nothing: `loop` is reset to false whenever a
                // split returns a non-null outer face, so faces with more than five edges produced
                // by a split get handled in a later sweep.
                bool loop = false;
                while (!loop)
                {
                    loop = true;
                    foreach (var poly in result.GetPolyFaces())
                    {
                        if (poly.GetNumberOfPolyEdges() > 5)
                        {
                            // A new tessellator is built for each face, always with the arguments
                            // 1.0 and 180.0.
                            var splitter = new IwQuadTessellator(1.0, 180.0);
                            IwPolyFace outer = null;
                            var result1 = splitter.SplitNSidedFace(poly, ref outer);
                            if (outer != null)
                            {
                                loop = false;
                            }
                        }
                    }
                }


                FillLaminaHolesWithQuads(result, mesh, maxLaminaToFill);
                SmoothNonCreaseVertices(result, mesh);
                FlipTriangleDiagonals(result, mesh, minEdgeSizeToSplit);
                SmoothTVerticesInPlace(result, mesh, (IwTArray<IwPolyEdge>)null);
                RemoveFlatQuadEdges(result, mesh, 45.0);
                RepairQuadWraps(result, mesh, 0.0);
                RemovePentagonFaces(result, mesh, 45.0);
                SplitLargeFaces(result, mesh);
                RepairQuadWraps(result, mesh, 0.0);
                RepaveFacePatches(result, mesh);
                SplitLargeFaces(result, mesh);
                ResolveTVertexWraps(result, mesh);
                ProcessTVertices(result, mesh);

                RemoveValence3CornerEdges(result, mesh);
                SplitLargeFaces(result, mesh);
                CollapseFlatTrianglePairs(result, 60, 45);
                result.RemoveValence2VerticesAndDeleteDuplicateFaces();
                SmoothNonCreaseVertices(result, mesh);
                result.RemoveDegenerateFaces(360);
            }
            // Reports elapsed time for the whole chain under a single label.
            timer.ShowAndReStart(@"RemoveDegenerateFaces");
        }

        /// <summary>
        /// For valence-3 vertices, merges the faces around the vertex when they are mostly
        /// triangles.
        /// </summary>
        internal static void RemoveValence3CornerEdges(IwPolyBrep result, IwMesh mesh)
        {
            var vertices = result.GetPolyVertices();
            var starters = new IwTArray<IwPolyEdge>();
            foreach (var vertex in vertices)
            {
                if (vertex.ComputeValence() == 3)
                {
                    vertex.GetStartingPolyEdges(starters);
                    var nonQuads = 0;
                    var quads = 0;
                    foreach (var starter in starters)
                    {
                        // Wire edges have no face and are not counted.
                        if (!starter.IsWire())
                        {
                            var numPolyEdges = starter.PolyFace.GetNumberOfPolyEdges();
                            // Faces with three or fewer edges count as non-quads. Faces with five
                            // or more edges fall in neither count and so block removal.
                            if (numPolyEdges <= 3 )
                            {
                                nonQuads++;
                            } else if (numPolyEdges == 4)
                            {
                                quads++;
                            }
                        }
                    }
                    var remove = false;
                    // Removal happens for exactly two triangles plus one quad, or for three
                    // triangles, out of the three non-wire starting edges.
                    if (nonQuads == 2 && quads == 1)
                    {
                        remove = true;
                    }
                    if (nonQuads == 3)
                    {
                        remove = true;
                    }
                    if (remove)
                    {
                        foreach (var starter in starters)
                        {
                            // Each starting edge is removed if its two faces qualify as coplanar,
                            // which can merge the fan around the vertex into fewer faces.
                            result.RemoveEdgeBetweenCoplanarFaces(starter);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Snaps the given vertices toward the mesh in parallel, sharing one SnapContext across all
        /// worker ranges.
        /// </summary>
        internal static void SmoothTVerticesInPlace(IwPolyBrep result, IwMesh mesh, IwTArray<IwPolyVertex> theSet)
        {
            var context = new SnapContext();
            context.SnapVertices = theSet;
            context.Mesh = mesh;
            // An empty set returns at once. The check runs only after theSet is stored in the
            // context.
            if (context.SnapVertices.Size == 0)
            {
                return;
            }
            context.Normals = new IwTArray<IwVector3d>();
            // One normal slot is reserved per vertex so each range writes only to its own indices.
            context.Normals.SetSize(context.SnapVertices.Size);
            // Closest-point searches are bounded by the mesh tolerance.
            context.MaxDistance = context.Mesh.Tolerance;
            IwVector3d closestPoint = default(IwVector3d);
            bool found = false;
            context.Mesh.ClosestPoint(context.SnapVertices[0].Point, context.MaxDistance, ref found, ref closestPoint);
            var box = default(IwExtent3d);
            result.CalculateBoundingBox(ref box);
            // The context tolerance is the length of the brep bounding-box diagonal, for example
            // about 17.3 for a 10 by 10 by 10 box.
            context.Tolerance = box.DiagonalVector.Length();
            var size = context.SnapVertices.Size;
            var numCpus = Environment.ProcessorCount;

            // Splits the indices into ranges of max(1, size / CPUs). For example, 10 vertices on 4
            // CPUs gives a chunk size of 2 and five ranges, and 3 vertices on 8 CPUs gives a chunk
            // size of 1.
            Parallel.ForEach(Partitioner.Create(0, size, Math.Max(1, size / numCpus)),
                new Action<Tuple<int, int>, ParallelLoopState>(context.ProcessRange));
        }

        public static void FillLaminaHolesWithQuads(IwPolyBrep result, IwMesh mesh, int maxLaminaToFill)
        {
            var outer = new IwTArray<IwPolyFace>();

            // Fills boundary holes, limited by maxLaminaToFill. Null arrays are passed for the
            // face and edge outputs, so new elements are not collected.
            result.FillLaminaHoles(maxLaminaToFill, (IwTArray<IwPolyFace>)null, (IwTArray<IwPolyEdge>)null, false, true);
        }

        /// <summary>
        /// Moves a vertex onto a sharp fold of the mesh when its neighbours lie on mesh faces whose
        /// normals differ strongly from the face under the vertex.
        /// </summary>
        public static void AdjustCornerVertex(IwPolyVertex v, IwMesh mesh, HashSet<IwPolyVertex> cornerVertices)
        {
            IwVector3d p = default(IwVector3d);
            int faceId = 0;
            // The huge distance removes any search limit; if no face is found at all, the vertex
            // is left unchanged.
            if (!mesh.CanGetClosestPointAndFaceOnMesh(v.Point, 1.7976931348623158e+307, v.Tolerance, ref p, ref faceId))
            {
                return;
            }
            var faceNormal = mesh.ComputeFaceNormal(faceId);
            var startups = new IwTArray<IwPolyEdge>();

            v.GetStartingPolyEdges(startups);
            double radialAngle = 0.0;
            IwPolyEdge polyEdge = null;
            var newFaceId = 0;
            var triHitNormal = IwVector3d.Zero;
            IwVector3d q = default(IwVector3d);
            int f = 0;
            // Keeps the manifold neighbour whose mesh-face normal is farthest from the vertex's
            // own face normal, skipping neighbours that are themselves in the corner set.
            foreach (var polyEdge1 in startups)
            {
                if (!polyEdge1.IsManifold())
                {
                    continue;
                }

                if (cornerVertices.Contains(polyEdge1.EndVertex))
                {
                    continue;
                }
                // A single failed lookup abandons the whole adjustment, not just this neighbour.
                if (!mesh.CanGetClosestPointAndFaceOnMesh(polyEdge1.EndPoint, 1.7976931348623158e+307, v.Tolerance, ref q, ref f))
                {
                    return;
                }

                var otherFaceNormal = mesh.ComputeFaceNormal(f);
                var angle = otherFaceNormal.AngleBetweenInDegrees(faceNormal);
                if (angle <= radialAngle)
                {
                    continue;
                }

                radialAngle = angle;
                polyEdge = polyEdge1;
                newFaceId = f;
                // Despite its name, triHitNormal stores the closest point q on the neighbour's
                // face.
                triHitNormal = q;
            }

            // polyEdge is non-null here, because radialAngle rises above 0 only when an edge is
            // picked. Only folds sharper than 60 degrees are processed.
            if (radialAngle > 60.0)
            {
                var averageVertexNormal = v.ComputeAverageNormal(true);
                var averageVertexNormalCCW = polyEdge.EndVertex.ComputeAverageNormal(true);
                var intersectNormal = averageVertexNormal + averageVertexNormalCCW;
                // Opposite average normals cancel to near zero, leaving no usable direction for
                // the intersection.
                if (intersectNormal.LengthSquared() < 1.0e-24)
                {
                    IwAssert.Message(@"Bad normal");
                    return;
                }

                intersectNormal.UnitizeIfNonZero();

                // Traces the intersection between the two mesh faces, starting from the two
                // closest points.
                var path = mesh.IntersectFaceToFace(faceId, newFaceId, p, triHitNormal, intersectNormal, false);
                if (path == null)
                {
                    return;
                }

                var found = false;
                var v1 = IwVector3d.Zero;
                // Only the first path segment within 30 degrees of the chosen edge's direction is
                // considered, and the loop stops there whether or not the point is accepted.
                for (var i = 0; i < path.m_points.Size - 1; i++)
                {
                    var vec = path.m_points[i + 1] - path.m_points[i];
                    if (!(vec.AngleBetweenInDegrees(polyEdge.CCWVector) < 30.0))
                    {
                        continue;
                    }

                    v1 = path.m_points[i];

                    var distToMove = polyEdge.Length();
                    var distMoving = v1.DistanceBetween(polyEdge.EndPoint);
                    // The segment start is accepted only if it is closer than half the edge length
                    // to the vertex and farther than half from the edge's end. For an edge of
                    // length 4, that means under 2 from v and over 2 from the end.
                    if (!(v1.DistanceBetween(v.Point) < distToMove / 2.0 && distMoving > .5 * distToMove))
                    {
                        break;
                    }

                    found = true;
                    break;
                }

                if (found)
                {
                    v.Point = v1;
                }
            }
        }

        /// <summary>
        /// This method finds edges whose binormal angle is far from 180 degrees, adds edges across the faces
        /// around their vertices and moves those vertices toward the corners of the mesh.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="mesh"></param>
        public static void MoveVerticesToEdges(IwPolyBrep result, IwMesh mesh)
        {
            // Refreshes normal data before any binormal angle is read.
            result.UpdateNormalInformation((IwTArray<IwPolyFace>)null);
            var edges = result.GetPolyEdges();
            var setOfCandidateReducableEdges = new HashSet<IwPolyVertex>();
            foreach (var edge in edges)
            {
                if (edge.IsManifold())
                {
                    double angle = edge.CalculateBinormalAngleInDegrees();
                    // A flat manifold edge reads 180 degrees, so this flags folds steeper than 30
                    // degrees either way. Both endpoints are added, and the set ignores
                    // duplicates.
                    if (angle > 210.0 || angle < 150.0)
                    {
                        // We don't like these
                        bool result1 = setOfCandidateReducableEdges.Add(edge.StartVertex);
                        bool result2 = setOfCandidateReducableEdges.Add(edge.EndVertex);
                    }
                }
            }

            var starters = new IwTArray<IwPolyEdge>();
            foreach (var vertex in setOfCandidateReducableEdges)
            {
                // Only valence-3 candidates get new diagonals.
                if (vertex.ComputeValence() == 3)
                {
                    vertex.GetStartingPolyEdges(starters);
                    foreach (var edge in starters)
                    {
                        var numPolyEdges = edge.PolyFace.GetNumberOfPolyEdges();
                        if (numPolyEdges == 5)
                        {
                            // When both face neighbours of the vertex are candidates, the edge is
                            // split and the new point snapped instead of adding a diagonal.
                            if (setOfCandidateReducableEdges.Contains(edge.EndVertex))
                            {
                                if (setOfCandidateReducableEdges.Contains(edge.CWPolyEdge.StartVertex))
                                {
                                    SplitEdgeAndSnap(result, mesh, edge, out bool _, out IwPolyEdge _);
                                    continue;
                                }
                            }

                            // In a pentagon, the vertex is joined to the first candidate two or
                            // three steps ahead, unless the two are already connected.
                            if (setOfCandidateReducableEdges.Contains(edge.CCWPolyEdge.EndVertex))
                            {
                                if (!AreVerticesConnected(edge, edge.CCWPolyEdge.CCWPolyEdge))
                                {
                                    edge.PolyFace.MakeManifoldEdge(edge, edge.CCWPolyEdge.CCWPolyEdge, false,
                                        out IwPolyEdge _, out IwPolyLoop _, out IwPolyFace _, false);
                                }
                            }
                            else if (setOfCandidateReducableEdges.Contains(
                                         edge.CCWPolyEdge.CCWPolyEdge.EndVertex))
                            {
                                if (!AreVerticesConnected(edge,
                                        edge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge))
                                {
                                    edge.PolyFace.MakeManifoldEdge(edge, edge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge,
                                        false, out IwPolyEdge _, out IwPolyLoop _, out IwPolyFace _, false);
                                }
                            }
                        }
                        else if (numPolyEdges == 4)
                        {
                            // In a quad, the only diagonal possible from this vertex goes to the
                            // opposite corner.
                            if (setOfCandidateReducableEdges.Contains(edge.CCWPolyEdge.EndVertex))
                            {
                                if (!AreVerticesConnected(edge, edge.CCWPolyEdge.CCWPolyEdge))
                                {
                                    edge.PolyFace.MakeManifoldEdge(edge, edge.CCWPolyEdge.CCWPolyEdge, false,
                                        out IwPolyEdge _, out IwPolyLoop _, out IwPolyFace _, false);
                                }
                            }
                        }

                    }
                }
            }

            // Second sweep over all candidates, whatever their valence. It joins each one to a
            // candidate two vertices ahead in any non-triangle face.
            foreach (var vertex1 in setOfCandidateReducableEdges)
            {
                vertex1.GetStartingPolyEdges(starters);
                foreach (var polyEdge in starters)
                {
                    if (polyEdge.PolyFace.GetNumberOfPolyEdges() > 3)
                    {
                        var twoEdgesAway = polyEdge.CCWPolyEdge.CCWPolyEdge;
                        if (setOfCandidateReducableEdges.Contains(twoEdgesAway.StartVertex))
                        {
                            if (!AreVerticesConnected(polyEdge, polyEdge.CCWPolyEdge.CCWPolyEdge))
                            {
                                if (!AreVerticesConnected(polyEdge, polyEdge.CCWPolyEdge.CCWPolyEdge))
                                {
                                    polyEdge.PolyFace.MakeManifoldEdge(polyEdge, polyEdge.CCWPolyEdge.CCWPolyEdge, false,
                                        out IwPolyEdge _, out IwPolyLoop _, out IwPolyFace _, false);
                                }
                            }
                        }

                    }
                }
            }

            // Passing the candidate set makes AdjustCornerVertex ignore edges that lead to other
            // candidates.
            foreach (var vertex in setOfCandidateReducableEdges)
            {
                AdjustCornerVertex(vertex, mesh, setOfCandidateReducableEdges);
            }
        }

        /// <summary>
        /// Reports a crease when the mesh faces nearest the two points have normals more than
        /// `tolerance` degrees apart. For example, normals 45 degrees apart with tolerance 30
        /// return true.
        /// </summary>
        internal static bool IsCreaseBetweenPoints(IwVector3d v1, IwVector3d v2, IwMesh mesh, double tolerance)
        {
            int faceId1 = 0;
            int faceId2 = 0;
            IwVector3d closest = default(IwVector3d);
            bool found = false;
            double distance = 0.0;
            // Both lookups are bounded by the mesh tolerance and share the found, closest and
            // distance outputs; only the face ids are used.
            mesh.ClosestPointFindFace(v1, mesh.Tolerance, default(IwVector3d?), ref found, ref closest, ref distance, ref faceId1);
            mesh.ClosestPointFindFace(v2, mesh.Tolerance, default(IwVector3d?), ref found, ref closest, ref distance, ref faceId2);

            var faceNormal1 = mesh.ComputeFaceNormal(faceId1);
            var faceNormal2 = mesh.ComputeFaceNormal(faceId2);
            if (faceNormal1.AngleBetweenInDegrees(faceNormal2) > tolerance)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts the edges starting at the vertex that are flagged as SubD creases. The crease
        /// weight is ignored.
        /// </summary>
        internal static int CountSubDCreaseEdges(IwPolyVertex v)
        {
            var startups = new IwTArray<IwPolyEdge>();
            v.GetStartingPolyEdges(startups);
            int totalNumberOfCreases = 0;
            foreach (var polyEdge1 in startups)
            {
                if (polyEdge1.IsSubDCrease(out double weight))
                {
                    totalNumberOfCreases++;
                }
            }

            return totalNumberOfCreases;
        }
    }
}
