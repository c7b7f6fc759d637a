/*
 * Builds faces on a poly brep from its wire edges. CreateFaces walks from each vertex's face-less
 * edges to short candidate loops, scores each loop against per-vertex normals and its corner
 * angles, and turns loops that pass into faces, triangulating them when Triangulate is set and
 * checking each result for overlap with its neighbours. Two drivers,
 * BuildTriangleFacesOnWirePolyBrep and BuildFacesOnWirePolyBrep, run a fixed sequence on the
 * shared Poly: fixup, non-manifold processing, lamina hole filling and cleanup. Helpers find wire
 * or lamina edges around a vertex, de-duplicate candidate loops, remove edges lying near the
 * original Mesh, and prune low-valence vertices and faces with neighbouring lamina edges.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.Applications
{
    internal partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// Held through EdgeTree and FaceTree, whose setters dispose the tree being replaced.
        /// </summary>
        private IwTree<IwPolyEdge> m_edgeTree;
        private IwTree<IwPolyFace> m_faceTree;

        internal IwPolyBrep Poly { get; set; }
        internal double ClearenceDistance { get; set; }
        internal double ShellDistance { get; set; }
        internal double CollapseDistance { get; set; }
        /// <summary>
        /// Setting a new tree, or null, disposes the one currently held, so a caller should stop
        /// using a tree once it has been replaced here.
        /// </summary>
        internal IwTree<IwPolyEdge> EdgeTree
        {
            get { return m_edgeTree; }
            set
            {
                if (m_edgeTree != null)
                {
                    m_edgeTree.Dispose();
                }
                m_edgeTree = value;
            }
        }
        internal IwTree<IwPolyFace> FaceTree
        {
            get { return m_faceTree; }
            set
            {
                if (m_faceTree != null)
                {
                    m_faceTree.Dispose();
                }
                m_faceTree = value;
            }
        }
        /// <summary>
        /// Not set by the constructor. Both Find methods read it when onlyWiresOrLaminas and
        /// skipInteriorWires are both true, and a null dictionary there throws
        /// NullReferenceException at ContainsKey. Edges missing from it are kept as not interior.
        /// </summary>
        internal Dictionary<IwPolyEdge, IwWireEdgeClassification> EdgeClassification { get; set; }
        internal IwMesh Mesh { get; set; }
        /// <summary>
        /// Looked up by each loop edge's start vertex in ComputeEdgeLoopQuality. A vertex missing
        /// here adds nothing to the score but still counts in the average.
        /// </summary>
        internal Dictionary<IwPolyVertex, IwVector3d> VertexNormals { get; set; }
        /// <summary>
        /// ValidateRadialsManifold asserts that every edge is at least a third of this length.
        /// </summary>
        internal double MaximumEdgeLength { get; set; }
        internal HashSet<IwPolyVertex> CreaseVertexHash { get; set; }
        internal HashSet<IwPolyVertex> LaminaVertexHash { get; set; }
        /// <summary>
        /// False unless set. BuildTriangleFacesOnWirePolyBrep sets it to true, and CreateFaces then
        /// splits new faces with more than three edges.
        /// </summary>
        internal bool Triangulate { get; set; }
        internal bool NotClosedSolid { get; set; }

        /// <summary>
        /// Only stores its inputs. EdgeClassification, the edge and face trees and Triangulate keep
        /// their defaults until they are assigned.
        /// </summary>
        internal IwCreateFacesOnWirePolyBrep(IwPolyBrep poly, IwMesh mesh, double shellDistance, double clearenceDistance, double collapseDistance, bool notClosedSolid, Dictionary<IwPolyVertex, IwVector3d> vertexNormals, double maximumEdgeLength, HashSet<IwPolyVertex> creaseVertexHash, HashSet<IwPolyVertex> laminaVertexHash)
        {
            NotClosedSolid = notClosedSolid;
            CollapseDistance = collapseDistance;
            ClearenceDistance = clearenceDistance;
            ShellDistance = shellDistance;
            Mesh = mesh;
            Poly = poly;
            VertexNormals = vertexNormals;
            MaximumEdgeLength = maximumEdgeLength;
            CreaseVertexHash = creaseVertexHash;
            LaminaVertexHash = laminaVertexHash;
        }
        /// <summary>
        /// Measures from pnt to the point that Mesh.ClosestPoint reports, searching with the mesh's
        /// own tolerance.
        /// </summary>
        internal double DistanceToOrigMesh(IwVector3d pnt)
        {
            Mesh.ClosestPoint(pnt, Mesh.Tolerance, out bool isFound, out IwVector3d cp);

            return cp.DistanceBetween(pnt);
        }
        /// <summary>
        /// Scans each vertex's outgoing edges that have no face yet and traces a candidate loop
        /// from each. A face is built only when the loop passes these tests in order: 3 to
        /// maxEdgeNumber edges, good vertex normals if onlyGoodNormals is set, smallest corner at
        /// least minCornerAngle, a non-negative score unless skipPathScoreCheck is set, flatness no
        /// more than 30 when maxEdgeNumber is under 6 unless skipFlatnessTest is set, and isClosed
        /// false.
        /// </summary>
        internal void CreateFaces(int maxEdgeNumber,
                                  double angleTestDegForGoodNormals,
                                  bool onlyGoodNormals,
                                  double minCornerAngle,
                                  bool skipPathScoreCheck = false,
                                  bool skipFlatnessTest = false)
        {
            IwTArray<IwPolyVertex> polyVertices = Poly.GetPolyVertices();
            IwTArray<IwPolyEdge> startingPolyEdges = [];
            IwTArray<IwPolyEdge> edgeLoop = [];
            new IwTArray<IwPolyEdge>();
            new IwTArray<IwPolyEdge>();
            double tolerance = Poly.Tolerance;
            // Faces go into the brep's first shell. If the brep has none, the shell of the first
            // new face is reused for all later ones.
            IwPolyShell shell = null;

            IwTArray<IwPolyShell> shells = [];
            Poly.GetPolyShells(shells);

            if (shells.Size > 0)
            {
                shell = shells.FirstElement;
            }

            foreach (IwPolyVertex vert in polyVertices)
            {
                vert.GetStartingPolyEdges(startingPolyEdges);

                for (int i = 0; i < startingPolyEdges.Size; i++)
                {
                    IwPolyEdge startingPolyEdge = startingPolyEdges[i];
                    // An edge already bounding a face cannot start a new loop.
                    if (startingPolyEdge.PolyFace != null)
                    {
                        continue;
                    }
                    FindEdgeLoopForFace(startingPolyEdge, edgeLoop, maxEdgeNumber, out bool isClosed);
                    // The result of FindEdgeLoopForFace is size-checked again. With maxEdgeNumber
                    // 4, only loops of 3 or 4 edges go on; loops of 2 edges or of 5 or more are
                    // dropped.
                    if ((edgeLoop.Size > maxEdgeNumber) || edgeLoop.Size < 3)
                    {
                        continue;
                    }
                    // When the loop normal is degenerate, ComputeEdgeLoopQuality returns a very
                    // large score and minCornerAngleDeg 0. Such a loop is therefore stopped by the
                    // corner-angle test whenever minCornerAngle is positive, not by the score
                    // test.
                    double loopScore = ComputeEdgeLoopQuality(edgeLoop, angleTestDegForGoodNormals, out bool allVertexNormalsGood, out double minCornerAngleDeg);
                    if (onlyGoodNormals && !allVertexNormalsGood)
                    {
                        continue;
                    }
                    if (minCornerAngleDeg < minCornerAngle)
                    {
                        continue;
                    }

                    if (!skipPathScoreCheck && (loopScore < 0d))
                    {
                        continue;
                    }

                    // The flatness limit only applies when maxEdgeNumber is below 6, that is, when
                    // building triangles, quads or pentagons.
                    if (ComputeLoopFlatness(edgeLoop) > 30d && maxEdgeNumber < 6 && !skipFlatnessTest)
                    {
                        continue;
                    }

                    // After the size filter above, a loop with 3 to maxEdgeNumber - 1 edges
                    // reaches IwAssert.Fails here.
                    if (edgeLoop.Size != maxEdgeNumber)
                    {
                        IwAssert.Fails();
                    }
                    if (isClosed)
                    {
                        continue;
                    }

                    // The empty face gets its loop from the traced edges, in loop order. Any edge
                    // still on the brep's wire-edge list is taken off that list before PostInsert
                    // adds it to the loop.
                    Poly.MakeEmptyPolyFace(tolerance, null, shell, out IwPolyFace face);
                    face.StartEdgeLoop(out IwPolyLoop loop);

                    foreach (IwPolyEdge edge in edgeLoop)
                    {
                        if (edge.ListOwner == Poly.WireEdgesListHead)
                        {
                            Poly.WireEdgesListHead.Remove(edge);
                        }
                        loop.PostInsert(edge);
                    }

                    // Set directly on the field once every edge has been inserted.
                    loop.m_bClosed = true;

                    if (shell == null)
                    {
                        shell = face.PolyShell;
                    }

                    RemoveWireEdgeBetweenCornersOfQuadOrFiveSided(face);
                    DeleteFaceIfEdgeBetweenCornersOfQuadOrFiveSided(face, out bool isDeleted);


                    // When isDeleted is reported, the face is gone and triangulation and the
                    // checks are skipped for it.
                    if (isDeleted)
                    {
                        continue;
                    }
                    if (face.GetNumberOfPolyEdges() > 3 && Triangulate)
                    {
                        IwTArray <IwPolyFace> tempFaces = [];
                        face.TriangulateOptimally(tempFaces);
                        // TriangulateOptimally fills tempFaces with the new pieces. The original
                        // face is appended so that it is checked along with them.
                        tempFaces.Add(face);
                        foreach (var f in tempFaces)
                        {
                            // A face removed by DeleteFaceIfSmallBinormalAngles is not tested for
                            // overlap. A surviving face that overlaps a neighbour hits
                            // IwAssert.Fails.
                            DeleteFaceIfSmallBinormalAngles(f, out bool alreadydeleted);
                            if (!alreadydeleted && DoesFaceOverlap(f, out IwPolyFace overlap))
                            {
                                IwAssert.Fails();
                            }
                        }
                    }
                    else
                    {
                        DeleteFaceIfSmallBinormalAngles(face, out bool alreadydeleted);
                        if (!alreadydeleted && DoesFaceOverlap(face, out IwPolyFace overlap))
                        {
                            IwAssert.Fails();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks across each manifold edge of origFace at the neighbouring face and counts how many
        /// of that neighbour's edges have origFace as their radial face. Two or more shared edges
        /// count as overlap at once when either face is a triangle; otherwise they count unless
        /// some shared edge has binormals more than 15 degrees apart. A single shared edge counts
        /// as overlap when its two binormals are within 15 degrees of each other.
        /// </summary>
        internal bool DoesFaceOverlap(IwPolyFace origFace, out IwPolyFace overlap)
        {
            overlap = null;
            var origEdges = IwPolyEdge.CreateArray();
            var otherEdges = IwPolyEdge.CreateArray();
            var overlappingEdges = IwPolyEdge.CreateArray();
            origFace.GetPolyEdges(origEdges);
            foreach (var origEdge in origEdges)
            {
                if (origEdge.IsManifold())
                {
                    var otherFace = origEdge.Radial.PolyFace;
                    var size = otherFace.GetNumberOfPolyEdges();
                    otherFace.GetPolyEdges(otherEdges);
                    int count = 0;
                    foreach (var otherEdge in otherEdges)
                    {
                        if (otherEdge.IsManifold() && otherEdge.Radial.PolyFace == origFace)
                        {
                            overlappingEdges.Add(otherEdge);
                            count++;
                        }
                    }
                    if (count >= 2)
                    {
                        // Example: a triangle and a quad that share two edges return the quad as
                        // overlap, with no binormal test.
                        if (origFace.GetNumberOfPolyEdges() == 3 || otherFace.GetNumberOfPolyEdges() == 3)
                        {
                            overlap = otherFace;
                            return true;
                        }
                        foreach (var edges in overlappingEdges)
                        {
                            var edge2 = edges.Radial;
                            if (edge2.PolyFace == origFace)
                            {
                                // GetNormal(true) is called on both faces before the binormals are
                                // computed; the normals it returns are not used.
                                edge2.PolyFace.GetNormal(true);
                                origFace.GetNormal(true);
                                var binormal = edges.ComputeBinormal();
                                var binormal2 = edge2.ComputeBinormal();

                                double angle = binormal.AngleBetweenInDegrees(binormal2);
                                // One shared edge whose binormals differ by more than 15 degrees
                                // clears the whole pair as not overlapping.
                                if (angle > 15)
                                {
                                    return false;
                                }
                            }
                        }
                        overlap = otherFace;
                        return true;
                    }
                    else if (count == 1)
                    {
                        foreach (var edges in overlappingEdges)
                        {
                            var edge2 = edges.Radial;
                            if (edge2.PolyFace == origFace)
                            {
                                edge2.PolyFace.GetNormal(true);
                                origFace.GetNormal(true);
                                var binormal = edges.ComputeBinormal();
                                var binormal2 = edge2.ComputeBinormal();

                                double angle = binormal.AngleBetweenInDegrees(binormal2);
                                if (angle < 15)
                                {
                                    overlap = edge2.PolyFace;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Collects edges that start at edge's end vertex and could continue a path from edge.
        /// Edge's own Radial and all of its non-manifold radials are excluded. With
        /// onlyWiresOrLaminas, only wire or lamina edges are kept, minus those classified
        /// InteriorEdge when skipInteriorWires is set. Otherwise every edge that is not
        /// non-manifold is kept.
        /// </summary>
        internal IwTArray<IwPolyEdge> FindWiresOrLaminasLeavingEndVertex(IwPolyEdge edge, bool onlyWiresOrLaminas, bool skipInteriorWires)
        {
            IwPolyVertex endVert = edge.EndVertex;
            IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
            endVert.GetStartingPolyEdges(startingPolyEdges);
            IwTArray<IwPolyEdge> leavingEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> nonManifoldSet = IwPolyEdge.CreateArray();
            edge.GetAllNonManifoldRadials(nonManifoldSet);
            // visited is only filled in the branch without onlyWiresOrLaminas, so the check below
            // only matters there.
            IwTArray<IwPolyEdge> visited = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge leaving in startingPolyEdges)
            {
                if (visited.Contains(leaving))
                {
                    continue;
                }
                if (leaving == edge.Radial)
                {
                    continue;
                }
                if (nonManifoldSet.Contains(leaving))
                {
                    continue;
                }
                if (onlyWiresOrLaminas)
                {
                    if (leaving.IsWire() || leaving.IsLamina())
                    {
                        if (skipInteriorWires)
                        {
                            if (EdgeClassification.ContainsKey(leaving))
                            {
                                if (EdgeClassification[leaving] == IwWireEdgeClassification.InteriorEdge)
                                {
                                    continue;
                                }
                            }
                            // With skipInteriorWires set, a kept wire is added as the edge itself,
                            // like the branch below.
                            leavingEdges.Add(leaving);
                        }
                        else
                        {
                            leavingEdges.Add(leaving);
                        }

                    }
                }
                else
                {
                    // A non-manifold edge is not returned. All its radials are marked, so other
                    // radials that start at this vertex are skipped too.
                    if (leaving.IsNonManifold())
                    {
                        IwTArray<IwPolyEdge> radials = new();
                        leaving.GetAllRadials(radials);
                        foreach (IwPolyEdge radial in radials)
                        {
                            visited.Add(radial);
                        }
                    }
                    else
                    {
                        leavingEdges.Add(leaving);
                    }
                }
            }

            return leavingEdges;
        }
        /// <summary>
        /// Works like FindWiresOrLaminasLeavingEndVertex, but for edges that end at edge's start
        /// vertex: it walks the edges starting there and returns their radials, which point back
        /// into the vertex. A starting edge with no radial contributes nothing. For a non-manifold
        /// group, the first radial ending at the start vertex is returned once, and the whole group
        /// is marked visited.
        /// </summary>
        internal IwTArray<IwPolyEdge> FindWiresOrLaminasEnteringStartVertex(IwPolyEdge edge, bool onlyWiresOrLaminas, bool skipInteriorWires)
        {
            IwPolyVertex startVert = edge.StartVertex;
            IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
            startVert.GetStartingPolyEdges(startingPolyEdges);
            IwTArray<IwPolyEdge> enteringEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> nonManifoldSet = IwPolyEdge.CreateArray();
            edge.GetAllNonManifoldRadials(nonManifoldSet);
            IwTArray<IwPolyEdge> visited = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge leaving in startingPolyEdges)
            {

                if (visited.Contains(leaving))
                {
                    continue;
                }
                // Also skips an edge whose radial is already marked, because the radial is what
                // would be returned.
                if (visited.Contains(leaving.Radial))
                {
                    continue;
                }
                if (leaving == edge.Radial)
                {
                    continue;
                }
                if (nonManifoldSet.Contains(leaving))
                {
                    continue;
                }
                // The wire, lamina and interior tests are made on the radial, since the radial is
                // the edge that is returned.
                if (onlyWiresOrLaminas)
                {
                    if (leaving.Radial != null)
                    {
                        if (leaving.Radial.IsWire() || leaving.Radial.IsLamina())
                        {
                            if (skipInteriorWires)
                            {
                                if (EdgeClassification.ContainsKey(leaving.Radial))
                                {
                                    if (EdgeClassification[leaving.Radial] == IwWireEdgeClassification.InteriorEdge)
                                    {
                                        continue;
                                    }
                                }
                                enteringEdges.Add(leaving.Radial);
                            }
                            else
                            {
                                enteringEdges.Add(leaving.Radial);
                            }
                        }
                    }
                }
                else
                {
                    if (leaving.IsNonManifold())
                    {
                        IwTArray<IwPolyEdge> radials = new();
                        leaving.GetAllRadials(radials);
                        foreach (IwPolyEdge radial in radials)
                        {
                            // break stops a second radial of the same group from being added.
                            if (radial.EndVertex == startVert)
                            {
                                enteringEdges.Add(radial);
                                break;
                            }
                        }
                        foreach (IwPolyEdge radial in radials)
                        {
                            visited.Add(radial);
                        }
                    }
                    else
                    {
                        if (leaving.Radial != null)
                        {
                            enteringEdges.Add(leaving.Radial);
                        }
                    }
                }
            }

            return enteringEdges;
        }

        /// <summary>
        /// Checks each edge that GetAllNonManifoldRadials returns for edgeToTest against loops with
        /// DoesContainElement. The first match gives true; no radials at all gives false.
        /// </summary>
        internal bool DoesLoopContainEdgeInRadials(IwTArray<IwPolyEdge> loops, IwPolyEdge edgeToTest)
        {
            IwTArray<IwPolyEdge> radials = IwPolyEdge.CreateArray();
            edgeToTest.GetAllNonManifoldRadials(radials);
            foreach (var edge in radials)
            {
                if (loops.DoesContainElement(edge))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Appends loop to loops unless it revisits a vertex or an existing loop already covers it.
        /// Covering is tested in one direction only: every edge of loop must have a radial in the
        /// existing loop, so loop is also rejected when the existing loop has extra edges.
        /// </summary>
        internal void AddLoopUniquely(IwTArray<IwPolyEdge> loop, IwTArray<IwTArray<IwPolyEdge>> loops)
        {
            IwTArray<IwPolyVertex> vertHash = [];
            foreach (var Edge in loop)
            {
                vertHash.AddUnique(Edge.StartVertex);
            }
            // The number of distinct start vertices must equal the edge count. Four edges starting
            // at A, B, A and C give three unique vertices, so that loop is rejected.
            if (vertHash.Size != loop.Size)
            {
                return;
            }
            foreach (var loop2 in loops)
            {
                bool loopIsSame = true;
                foreach (var loopOuter in loop)
                {
                    // After one miss, loopIsSame can never become true again, though the remaining
                    // edges are still checked.
                    if (DoesLoopContainEdgeInRadials(loop2, loopOuter) == false)
                    {
                        loopIsSame = false;
                    }
                }
                if (loopIsSame == true)
                {
                    return;
                }
            }

            loops.Add(loop);

        }

        /// <summary>
        /// Intersects the non-manifold radial face sets of all edges and reports whether any face
        /// is common to all of them, stopping at the first empty intersection. edges must hold at
        /// least one element, because edges[0] is read unconditionally. A single edge yields true
        /// exactly when it has a radial face.
        /// </summary>
        internal bool AreEdgesAllOnSingleFace(IwTArray<IwPolyEdge> edges)
        {
            IwTArray<IwPolyFace> facesInCommon = new();
            IwTArray<IwPolyFace> otherFaces = new();

            edges[0].GetAllRadialFacesNonManifold(facesInCommon);

            for (int i = 1; i < edges.Size; i++)
            {
                edges[i].GetAllRadialFacesNonManifold(otherFaces);
                facesInCommon = facesInCommon.SetIntersection(otherFaces);
                if (facesInCommon.Size == 0)
                {
                    return false;
                }
            }

            if (facesInCommon.Size > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Diagnostic pass over every edge. It asserts that the edge is at least MaximumEdgeLength
        /// / 3 long and that FindOrientedPolyEdgesBetween finds no more than one edge from its
        /// start vertex to its end vertex. With MaximumEdgeLength 3, any edge shorter than 1
        /// triggers IwAssert.Fails.
        /// </summary>
        internal void ValidateRadialsManifold()
        {
            Console.WriteLine("ValidateRadialsManifold");
            IwTArray<IwPolyEdge> radialsEntering = IwPolyEdge.CreateArray();
            foreach (IwPolyEdge edge in Poly.GetPolyEdges())
            {
                if (edge.Length() < MaximumEdgeLength / 3d)
                {
                    IwAssert.Fails();
                }
                edge.StartVertex.FindOrientedPolyEdgesBetween(edge.EndVertex, radialsEntering);
                if (radialsEntering.Size > 1)
                {
                    IwAssert.Fails("Validate Radial Manifold Fails");
                }
            }
        }
        /// <summary>
        /// Samples each edge at its quarter, half and three-quarter points and deletes it as a wire
        /// edge if any sample lies closer than minDist to Mesh. An edge and its radial are measured
        /// once together. Deletion is put off until the scan has finished.
        /// </summary>
        internal void RemoveEdgesTooCloseToOriginal(double minDist)
        {
            IwTArray<IwPolyEdge> polyEdges = Poly.GetPolyEdges();
            HashSet<IwPolyEdge> visited = [];
            IwTArray<IwPolyEdge> edgesToRemove = [];

            foreach (var polyEdge in polyEdges)
            {
                if (visited.Contains(polyEdge))
                {
                    continue;
                }
                // Marking the radial as visited means only the first edge of the pair met is
                // measured and queued.
                visited.Add(polyEdge);
                if (polyEdge.Radial != null)
                {
                    visited.Add(polyEdge.Radial);
                }
                IwVector3d mid = polyEdge.Evaluate(0.5);
                IwVector3d mid1 = polyEdge.Evaluate(0.25);
                IwVector3d mid2 = polyEdge.Evaluate(0.75);

                var dist = DistanceToOrigMesh(mid);
                var dist1 = DistanceToOrigMesh(mid1);
                var dist2 = DistanceToOrigMesh(mid2);


                if (dist < minDist || dist1 < minDist || dist2 < minDist)
                {
                    edgesToRemove.Add(polyEdge);
                }
            }

            foreach (var polyEdge in edgesToRemove)
            {
                Poly.DeleteWireEdge(polyEdge);
            }
        }
        /// <summary>
        /// Repeatedly collapses non-lamina vertices of valence 3 or less. Each manifold edge
        /// leaving such a vertex goes through RemoveEdgeBetweenCoplanarFaces, and each wire edge
        /// leaving it is deleted. Only removing a manifold edge triggers another pass; wire
        /// deletions alone do not. Works on the poly argument, which need not be Poly.
        /// </summary>
        internal void RemoveValence3Triangles(IwPolyBrep poly)
        {
            int maxLoops = 0;
            while (true)
            {
                maxLoops++;
                // maxLoops is incremented before this check, so passes 1 to 10 run and the 11th
                // breaks out.
                if (maxLoops > 10)
                {
                    break;
                }
                // Vertices are fetched again for each pass, after the previous pass's removals.
                var polyVertices = poly.GetPolyVertices();
                IwTArray<IwPolyEdge> startingPolyEdges = [];
                bool foundEdges = false;
                foreach (var polyVertex in polyVertices)
                {
                    if (polyVertex.ComputeValence() <= 3)
                    {
                        if (polyVertex.IsLaminaVertex())
                        {
                            continue;
                        }

                        polyVertex.GetStartingPolyEdges(startingPolyEdges);
                        foreach (var poly2 in startingPolyEdges)
                        {
                            if (poly2.IsManifold())
                            {
                                poly.RemoveEdgeBetweenCoplanarFaces(poly2, true, null);
                                foundEdges = true;

                            }
                            else if (poly2.IsWire())
                            {
                                poly.DeleteWireEdge(poly2);
                            }
                        }
                    }
                }
                if (!foundEdges)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Deletes every face that owns a lamina edge whose CCWPolyEdge is also lamina, one pass
        /// after another, and stops when a pass finds none. Lamina edges are gathered again each
        /// pass, since deleting faces can expose new ones. The HashSet ensures a face with several
        /// such edges is deleted only once.
        /// </summary>
        internal void RemoveTwoLaminaTriangles()
        {
            while (true)
            {
                var laminaEdges = Poly.GetLaminaEdges();
                HashSet<IwPolyFace> facesToDelete = [];
                foreach(var laminaEdge in laminaEdges)
                {
                    var laminaEdgeCCW = laminaEdge.CCWPolyEdge;
                    if(laminaEdgeCCW.IsLamina())
                    {
                        facesToDelete.Add(laminaEdge.PolyFace);
                    }
                }
                if(facesToDelete.Count == 0)
                {
                    break;
                }
                Poly.DeletePolyFaces(facesToDelete, false, true, true);
            }
        }

        /// <summary>
        /// Triangle pipeline. It sets Triangulate, which CreateFaces reads, then fixes up the wire
        /// brep without quad processing and runs non-manifold triangle processing. Next it fills
        /// lamina holes by corner cutting (limit 20 when NotClosedSolid, otherwise 100), removes
        /// low-valence vertices and degenerate faces, and cleans up wires. The timer label after
        /// the fill also covers the valence and degenerate-face cleanup.
        /// </summary>
        internal void BuildTriangleFacesOnWirePolyBrep(bool keepBoundaries)
        {
            Console.WriteLine(Poly.ToString());
            Triangulate = true;
            var creaseVertexHash = CreaseVertexHash;
            HiPerfTimer timer = new HiPerfTimer();
            timer.Start();
            FixupWireBrepBeforeFaceCreation(keepBoundaries, creaseVertexHash, processQuads: false);
            IwShellingExec.ReportDiagnosticStage("wire-fixup", Poly);
            timer.ShowAndReStart("FixupWireBrepBeforeFaceCreation");
            NonManifoldProcessingForTriangles();
            IwShellingExec.ReportDiagnosticStage("nonmanifold-triangles-complete", Poly);
            timer.ShowAndReStart("NonManifoldProcessingForTriangles");
            if (NotClosedSolid)
            {
                Poly.FillLaminaHolesWithCornerCutting(20, null, null, true);
            }
            else
            {
                Poly.FillLaminaHolesWithCornerCutting(100, null, null, true);
            }
            
            RemoveValence3Triangles(Poly);
            Poly.RemoveDegenerateFaces(360d);

            timer.ShowAndReStart("FillLaminaHolesWithCornerCutting");
            Poly.CleanupWires();
            IwShellingExec.ReportDiagnosticStage("triangle-hole-valence-cleanup", Poly);
        }



        /// <summary>
        /// Quad pipeline: fixup with quad processing, non-manifold processing for quads, a
        /// lamina-hole fill (limit 15 when NotClosedSolid, otherwise 100), removal of degenerate
        /// faces with argument 0, repair of badly formed quads and n-gons, then a second fill with
        /// the same limit. Triangulate is left as it is, which is false for a new instance.
        /// </summary>
        internal void BuildFacesOnWirePolyBrep(bool keepBoundaries)
        {
            var creaseVertexHash = CreaseVertexHash;
            FixupWireBrepBeforeFaceCreation(keepBoundaries, creaseVertexHash, processQuads: true);
            NonManifoldProcessingForQuads();
            if (NotClosedSolid)
            {
                Poly.FillLaminaHolesWithCornerCutting(15, null, null, true);
            }
            else
            {
                Poly.FillLaminaHolesWithCornerCutting(100, null, null, true);
            }

            Poly.RemoveDegenerateFaces(0);
            FixReallyBadlyFormedQuadsAndNGons();
            if (NotClosedSolid)
            {
                Poly.FillLaminaHolesWithCornerCutting(15, null, null, true);
            }
            else
            {
                Poly.FillLaminaHolesWithCornerCutting(100, null, null, true);
            }
        }
        /// <summary>
        /// For each lamina loop with at most tooBigLoopEdgeCount edges, sums the angles between the
        /// normals of the faces on consecutive loop edges. Loops whose total is over 360 degrees
        /// are left open. Other loops are filled with FillLaminaHole and then quad-paved; if paving
        /// fails, the fill faces are deleted again. The outer loop runs exactly once.
        /// </summary>
        internal void FillFacesWithQuadFill(int tooBigLoopEdgeCount)
        {
            for (int jjjjj = 0; jjjjj < 1; jjjjj++)
            {
                // Loops are collected before any filling, so loops that border the new faces are
                // not visited.
                var origLaminaLoopList = Poly.FindAllLaminaLoops();
                for (int i = 0; i < origLaminaLoopList.Size; i++)
                {
                    var loop = origLaminaLoopList[i];

                    if (loop.Size <= tooBigLoopEdgeCount)
                    {
                        double totalTurnAngle = 0;
                        // Starting from the last edge makes the sum wrap around the loop. Example:
                        // a four-edge loop whose face normals differ by 100 degrees at each step
                        // totals 400 and is skipped; a loop on a flat region totals 0 and is
                        // filled.
                        IwPolyEdge prevEdge = loop.LastElement;
                        foreach (var edge in loop)
                        {
                            IwPolyFace face1 = prevEdge.PolyFace;
                            IwPolyFace face2 = edge.PolyFace;
                            IwVector3d normal1 = face1.GetNormal(true);
                            IwVector3d normal2 = face2.GetNormal(true);
                            var angle = normal1.AngleBetweenInDegrees(normal2);
                            totalTurnAngle += angle;
                            prevEdge = edge;

                            // Every loop edge is expected to be lamina; any other edge triggers
                            // IwAssert.Fails.
                            if (!edge.IsLamina())
                            {
                                IwAssert.Fails();
                            }
                        }
                        if (totalTurnAngle > 360)
                        {
                            continue;
                        }
                        IwTArray<IwPolyFace> newLoop = [];
                        Poly.FillLaminaHole(loop, newLoop);
                        IwQuadPaving.QuadFillLaminaWithPaving(Poly, Mesh, 1000, 1d, newLoop, true, false, out bool isSuccess);
                        if (!isSuccess)
                        {
                            // Removing the faces added by FillLaminaHole leaves the hole open
                            // again.
                            Poly.DeletePolyFaces(newLoop, false, true, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scores a loop by the average dot product between the loop normal and the stored normal
        /// at each edge's start vertex, halving it for loops of more than four edges. It also
        /// reports whether every stored normal lies within angleTestDegForGoodNormals of the loop
        /// normal. ComputeLoopNormal supplies the smallest corner angle. A near-zero loop normal,
        /// or an interior edge found by DoesLoopHaveInteriorEdge at 30, returns double.MaxValue /
        /// 10 instead of a score.
        /// </summary>
        internal double ComputeEdgeLoopQuality(IwTArray<IwPolyEdge> loopPath, double angleTestDegForGoodNormals, out bool allVertexNormalsGood, out double minCornerAngleDeg)
        {
            IwVector3d loopNormal = ComputeLoopNormal(loopPath, out minCornerAngleDeg);
            // Below 1e-12 the normal counts as undefined: allVertexNormalsGood is false and
            // minCornerAngleDeg is forced to 0.
            if (loopNormal.Length() < 1e-12)
            {
                allVertexNormalsGood = false;
                minCornerAngleDeg = 0;
                return (double.MaxValue / 10);
            }

            allVertexNormalsGood = true;
            // Math.Cos takes radians, so angleTestDegForGoodNormals is converted from degrees first;
            // a value of 30 gives cos(30°) ≈ 0.866.
            double cosAngleTestDegForGoodNormals = Math.Cos(angleTestDegForGoodNormals * Math.PI / 180d);
            double loopScore = 0;
            for (int i = 0; i < loopPath.Size; i++)
            {
                // A vertex with no stored normal neither clears allVertexNormalsGood nor adds to
                // loopScore, but the sum is still divided by the full edge count.
                if (VertexNormals.ContainsKey(loopPath[i].StartVertex))
                {

                    IwVector3d vertexNormal = VertexNormals[loopPath[i].StartVertex];
                    // For unit vectors, a dot product below the cosine means the vertex normal is
                    // more than the test angle away from the loop normal.
                    if (vertexNormal.Dot(loopNormal) < cosAngleTestDegForGoodNormals)
                    {
                        allVertexNormalsGood = false;
                    }

                    loopScore += vertexNormal.Dot(loopNormal);
                }
            }
            // Example: a quad with dots 0.9, 0.9, 0.9 and 0.5 scores 3.2 / 4 = 0.8. A pentagon
            // whose five dots sum to 4.0 gives 0.8, then 0.4 after halving.
            loopScore /= loopPath.Size;

            if (loopPath.Size > 4)
            {
                loopScore /= 2;
            }
            // This test runs last, so a loop rejected here still reports its computed
            // allVertexNormalsGood and corner angle.
            if (DoesLoopHaveInteriorEdge(loopPath, loopNormal, 30))
            {
                return (double.MaxValue / 10);
            }

            return loopScore;
        }
    }
}
