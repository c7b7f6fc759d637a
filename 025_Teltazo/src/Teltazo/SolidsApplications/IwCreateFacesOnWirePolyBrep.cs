/*
 * Builds faces on a wire-frame poly brep whose edges have no faces yet. For each vertex it traces
 * candidate edge loops, scores and filters them, and links accepted loops into new faces in one
 * shared shell, then checks each face for overlap with its neighbours. Helper methods find edges
 * that continue a path at an edge's end or enter its start, drop duplicate loops by their radial
 * edges, and prune edges too close to the source mesh. The two build methods run a fixed pipeline:
 * wire fix-up, non-manifold processing, corner-cutting hole filling (a smaller limit for open
 * input), then removal of low-valence vertices and degenerate faces. EdgeClassification and
 * Triangulate are set after construction, not by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsApplications
{
    internal partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// Backing fields for the two trees. The class owns whatever tree they hold, because each
        /// property setter disposes the old tree before storing a new one.
        /// </summary>
        private IwTree<IwPolyEdge> m_edgeTree;
        private IwTree<IwPolyFace> m_faceTree;

        internal IwPolyBrep Poly { get; set; }
        internal double ClearenceDistance { get; set; }
        internal double ShellDistance { get; set; }
        internal double CollapseDistance { get; set; }
        /// <summary>
        /// Replacing the tree disposes the previous one, so a caller must not keep using a tree
        /// after assigning another.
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
                if (m_faceTree!=null )
                {
                    m_faceTree.Dispose();
                }
                m_faceTree = value; 
            }
        }
        /// <summary>
        /// Read only when skipInteriorWires is true. An edge missing from the dictionary counts as
        /// not interior, so it is kept.
        /// </summary>
        internal Dictionary<IwPolyEdge, IwWireEdgeClassification> EdgeClassification { get; set; }
        internal IwMesh Mesh { get; set; }
        internal Dictionary<IwPolyVertex, IwVector3d> VertexNormals { get; set; }
        internal double MaximumEdgeLength { get; set; }
        internal HashSet<IwPolyVertex> CreaseVertexHash { get; set; }
        internal HashSet<IwPolyVertex> LaminaVertexHash { get; set; }
        /// <summary>
        /// When true, CreateFaces splits each new face with more than three edges into triangles.
        /// BuildTriangleFacesOnWirePolyBrep forces it on.
        /// </summary>
        internal bool Triangulate { get; set; }
        /// <summary>
        /// Picks the corner-cutting limit in the build methods: 20 or 15 for open input, 100
        /// otherwise.
        /// </summary>
        internal bool NotClosedSolid { get; set; }

        /// <summary>
        /// Only stores the arguments. EdgeClassification, the trees and Triangulate keep their
        /// defaults until assigned.
        /// </summary>
        internal IwCreateFacesOnWirePolyBrep(IwPolyBrep poly, IwMesh mesh, double shellDistance, double clearenceDistance, double collapseDistance, bool notClosedSolid,
            Dictionary<IwPolyVertex, IwVector3d> vertexNormals, double maximumEdgeLength, HashSet<IwPolyVertex> creaseVertexHash,
            HashSet<IwPolyVertex> laminaVertexHash)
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
        /// Asks the mesh for the closest point to pnt within the mesh tolerance and returns the
        /// straight-line distance to it.
        /// </summary>
        internal double DistanceToOrigMesh(IwVector3d pnt)
        {
            bool isSuccess;
            IwVector3d closest;
            Mesh.ClosestPoint(pnt, Mesh.Tolerance, out isSuccess, out closest);
            return closest.DistanceBetween(pnt);
        }

        /// <summary>
        /// Each half-edge that has no face yet seeds a loop search. A loop becomes a face only if
        /// it passes all of these checks: it has between 3 and maxEdgeNumber edges, its normals are
        /// good when onlyGoodNormals is set, its corner angle is at least minCornerAngle, its score
        /// is non-negative unless skipped, and it is flat enough. For example, with maxEdgeNumber 4
        /// a loop of flatness 35 is rejected. With maxEdgeNumber 6, or with skipFlatnessTest, the
        /// same loop is kept.
        /// </summary>
        internal void CreateFaces(int maxEdgeNumber, double angleTestDegForGoodNormals, bool onlyGoodNormals, double minCornerAngle,
            bool skipPathScoreCheck = false, bool skipFlatnessTest = false)
        {
            IwTArray<IwPolyVertex> vertices = Poly.GetPolyVertices();

            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgeLoop = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> existingEdgeStart = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> existingEdgeEnd = new IwTArray<IwPolyEdge>();

            double tol = Poly.Tolerance;
            // Every face made here goes into one shell: the first existing shell, or, if there is
            // none, the shell given to the first new face (see the null check after the loop is
            // closed).
            IwPolyShell polyShell = null;
            IwTArray<IwPolyShell> shells = new IwTArray<IwPolyShell>();
            Poly.GetPolyShells(shells);
            if (shells.Size > 0)
            {
                polyShell = shells.FirstElement;
            }
            foreach (var vertex in vertices)
            {
                vertex.GetStartingPolyEdges(startingEdges);
                for (int iEdge = 0; iEdge < startingEdges.Size; iEdge++)
                {
                    IwPolyEdge edge = startingEdges[iEdge];
                    // An edge that already bounds a face is skipped, so each half-edge gets at
                    // most one face.
                    if (edge.PolyFace != null)
                    {
                        continue;
                    }
                    bool faceExists;
                    
                    FindEdgeLoopForFace(edge, edgeLoop, maxEdgeNumber, out faceExists);
                    if (edgeLoop.Size > maxEdgeNumber || edgeLoop.Size < 3)
                    {
                        // Not a possible face loop under given parameters
                        continue;
                    }
                    bool goodNormals;
                    double cornerAngle;
                    double score = ComputeEdgeLoopQuality(edgeLoop, angleTestDegForGoodNormals, out goodNormals, out cornerAngle);
                    if (onlyGoodNormals && !goodNormals) continue;
                    if (cornerAngle < minCornerAngle) continue;
                    if (!skipPathScoreCheck && score < 0.0) continue;
                    double flat = ComputeLoopFlatness(edgeLoop);
                    if (flat > 30.0 && maxEdgeNumber < 6 && !skipFlatnessTest) continue;
                    if (edgeLoop.Size != maxEdgeNumber)
                    {
                        IwAssert.Fails(); // Not expected
                    }
                    
                    
                    // When the search reports that the loop already bounds a face, nothing is
                    // created for it.
                    if (!faceExists)
                    {
                        IwPolyFace newPolyFace;
                        Poly.MakeEmptyPolyFace(tol, null, polyShell, out newPolyFace);
                        IwPolyLoop finalLoop;
                        newPolyFace.StartEdgeLoop(out finalLoop);
                        // Edges still on the wire list are detached from it before being linked
                        // into the new loop, so that each edge sits in the loop's list rather than
                        // the wire list.
                        foreach (var otherEdge in edgeLoop)
                        {
                            if (otherEdge.ListOwner == Poly.WireEdgesListHead)
                            {
                                Poly.WireEdgesListHead.Remove(otherEdge);
                            }
                            finalLoop.PostInsert(otherEdge);
                        }
                        // The loop is marked closed only after all its edges are inserted in
                        // order.
                        finalLoop.m_closed = true;
                        if (polyShell == null)
                        {
                            polyShell = newPolyFace.PolyShell;
                        }
                        
                        // Cleanup for quads and five-sided faces comes first. It may delete the
                        // new face, and in that case the remaining checks are skipped.
                        RemoveWireEdgeBetweenCornersOfQuadOrFiveSided(newPolyFace);
                         
                        bool deleteFace;
                        DeleteFaceIfEdgeBetweenCornersOfQuadOrFiveSided(newPolyFace, out deleteFace);
                        if (deleteFace)
                        {
                            continue;
                        }      
                        // The original face is appended to the triangulation output so that it
                        // gets the same binormal and overlap checks as the new pieces.
                        if (newPolyFace.GetNumberOfPolyEdges() > 3 && Triangulate)
                        {
                            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
                            newPolyFace.TriangulateOptimally(faces);
                            faces.Add(newPolyFace);
                            foreach (var face in faces)
                            {
                                bool deleted;
                                // Faces with small binormal angles are deleted first. Only faces
                                // that survive are checked for overlap, which is asserted never to
                                // be found.
                                DeleteFaceIfSmallBinormalAngles(face, out deleted);
                                if (!deleted)
                                {
                                    IwPolyFace overlapFace;
                                    if (DoesFaceOverlap(face, out overlapFace))
                                    {
                                        IwAssert.Fails();
                                    }
                                }
                            }
                            
                        }
                        else
                        {
                            bool deleted;
                            DeleteFaceIfSmallBinormalAngles(newPolyFace, out deleted);
                            if (!deleted)
                            {
                                IwPolyFace overlapFace;
                                if ( DoesFaceOverlap(newPolyFace, out overlapFace))
                                {
                                    IwAssert.Fails();
                                }
                            }
                           
                        } 
                    }
                }
            }
        }

        /// <summary>
        /// For each manifold edge, this looks at the face across it and counts how many of that
        /// face's manifold edges have origFace as their radial face. With two or more shared edges,
        /// the faces overlap if either one is a triangle. Otherwise they overlap unless some shared
        /// edge's two binormals differ by more than 15 degrees. With exactly one shared edge, the
        /// faces overlap when its two binormals are within 15 degrees, meaning both faces leave the
        /// edge in nearly the same direction.
        /// </summary>
        internal bool DoesFaceOverlap(IwPolyFace origFace,
            out IwPolyFace overlap)
        {
            overlap = null;
            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> overlapEdges = IwPolyEdge.CreateArray();

            IwTArray<IwPolyEdge> otherCommon = IwPolyEdge.CreateArray();
            origFace.GetPolyEdges(edges);
            foreach (var edge in edges)
            {
                if (!edge.IsManifold())
                {
                    continue;
                }
                IwPolyFace otherFace = edge.Radial.PolyFace;
                int numPolyEdges = otherFace.GetNumberOfPolyEdges();
                otherFace.GetPolyEdges(overlapEdges);
                int ne = 0;
                foreach (var ovpe in overlapEdges)
                {
                    if (ovpe.IsManifold())
                    {
                        if (ReferenceEquals(ovpe.Radial.PolyFace, origFace))
                        {
                            otherCommon.Add(ovpe);
                            ne++;
                        }
                    }

                }
                // Example: two quads sharing two edges, with binormals 40 degrees apart on one
                // shared edge, return false. If every shared pair is within 15 degrees, the
                // neighbour is reported as the overlap.
                if (ne >= 2)
                {
                    if (origFace.GetNumberOfPolyEdges() == 3 || otherFace.GetNumberOfPolyEdges() == 3)
                    {
                        overlap = otherFace;
                        return true;
                    }
                    foreach (var otherExisting in otherCommon)
                    {
                        IwPolyEdge otherExistingRadial = otherExisting.Radial;
                        if (ReferenceEquals(otherExistingRadial.PolyFace, origFace))
                        {
                            otherExistingRadial.PolyFace.GetNormal(true);
                            origFace.GetNormal(true);
                            IwVector3d b1 = otherExisting.ComputeBinormal();
                            IwVector3d b2 = otherExistingRadial.ComputeBinormal();
                            if (b1.AngleBetweenInDegrees(b2) > 15.0)
                            {
                                return false;
                            }
                        }
                    }
                    overlap = otherFace;
                    return true;
                }
                else if (ne == 1)
                {
                    foreach (var otherExisting in otherCommon)
                    {
                        IwPolyEdge otherExistingRadial = otherExisting.Radial;
                        if (ReferenceEquals(otherExistingRadial.PolyFace, origFace))
                        {
                            otherExistingRadial.PolyFace.GetNormal(true);
                            origFace.GetNormal(true);
                            IwVector3d b1 = otherExisting.ComputeBinormal();
                            IwVector3d b2 = otherExistingRadial.ComputeBinormal();
                            if (b1.AngleBetweenInDegrees(b2) < 15.0)
                            {
                                overlap = otherExistingRadial.PolyFace;
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Collects edges that start at edge's end vertex and could continue a path. The edge's own
        /// radial (the way back) and its non-manifold radials are always excluded.
        /// </summary>
        internal IwTArray<IwPolyEdge> FindWiresOrLaminasLeavingEndVertex(IwPolyEdge edge, bool onlyWiresOrLaminas, bool skipInteriorWires)
        {
            IwPolyVertex endVertex = edge.EndVertex;
            IwTArray<IwPolyEdge> starts = new IwTArray<IwPolyEdge>();
            endVertex.GetStartingPolyEdges(starts);
            IwTArray<IwPolyEdge> added = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> nonManifoldRadials = IwPolyEdge.CreateArray();
            edge.GetAllNonManifoldRadials(nonManifoldRadials);
            IwTArray<IwPolyEdge> invalidRadials = new IwTArray<IwPolyEdge>();
            foreach (var start in starts)
            {
                if (invalidRadials.Contains(start)||start==edge.Radial||nonManifoldRadials.Contains(start))
                {
                    continue;
                }
                // In wire mode only wire or lamina edges qualify, and interior-classified ones are
                // also dropped when skipInteriorWires is set.
                if (onlyWiresOrLaminas)
                {
                    if (start.IsWire() || start.IsLamina())
                    {
                        if (skipInteriorWires)
                        {
                            if (!EdgeClassification.ContainsKey(start) ||
                                EdgeClassification[start] != IwWireEdgeClassification.InteriorEdge)
                            {
                                added.Add(start);
                            }
                        }
                        else
                        {
                            added.Add(start);
                        }
                        
                    }
                }
                else
                {
                    // Otherwise, a non-manifold start is rejected, and its whole radial group is
                    // blocked. The block affects only edges that come later in the starts order,
                    // since invalidRadials is checked before each edge is considered.
                    if (start.IsNonManifold())
                    {
                        IwTArray<IwPolyEdge> ogs = new IwTArray<IwPolyEdge>();
                        start.GetAllRadials(ogs);
                        foreach (var og in ogs)
                        {
                            invalidRadials.Add(og);
                        }
                    }
                    else
                    {
                        added.Add(start);
                    }
                }
            }
            return added;
        }
        /// <summary>
        /// The mirror of the leaving search. It reads edges that start at edge's start vertex and
        /// returns their radials, which end at that vertex. An edge without a radial contributes
        /// nothing.
        /// </summary>
        internal IwTArray<IwPolyEdge> FindWiresOrLaminasEnteringStartVertex(IwPolyEdge edge, bool onlyWiresOrLaminas, bool skipInteriorWires)
        {
            IwPolyVertex startVertex = edge.StartVertex;
            IwTArray<IwPolyEdge> starts = new IwTArray<IwPolyEdge>();
            startVertex.GetStartingPolyEdges(starts);
            IwTArray<IwPolyEdge> added = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> nonManifoldRadials = IwPolyEdge.CreateArray();
            edge.GetAllNonManifoldRadials(nonManifoldRadials);
            IwTArray<IwPolyEdge> invalidRadials = new IwTArray<IwPolyEdge>();
            foreach (var start in starts)
            {
                if (invalidRadials.Contains(start) || invalidRadials.Contains(start.Radial) || start == edge.Radial ||
                    nonManifoldRadials.Contains(start))
                {
                    continue;
                }

                if (onlyWiresOrLaminas)
                {
                    if (start.Radial != null && (start.Radial.IsWire() || start.Radial.IsLamina()))
                    {
                       
                        if (skipInteriorWires)
                        {
                            if (!EdgeClassification.ContainsKey(start.Radial) ||
                                EdgeClassification[start.Radial] != IwWireEdgeClassification.InteriorEdge)
                            {
                                added.Add(start.Radial);
                            }
                        }
                        else
                        {
                            added.Add(start.Radial);
                        }
                    }
                }
                else
                {
                    // For a non-manifold group, only the first radial that ends at the start
                    // vertex is returned. The whole group is then blocked for later starts,
                    // checked either directly or through a start's radial.
                    if (start.IsNonManifold())
                    {
                        IwTArray<IwPolyEdge> ogs = new IwTArray<IwPolyEdge>();
                        start.GetAllRadials(ogs);
                        foreach (var og in ogs)
                        {
                            if (og.EndVertex == startVertex)
                            {
                                added.Add(og);
                                break;
                            }
                        }
                        foreach (var og in ogs)
                        {
                            invalidRadials.Add(og);
                        }
                    }
                    else if (start.Radial!=null)
                    {
                        added.Add(start.Radial);
                    }
                }
            }
            return added;
        }

        /// <summary>
        /// Returns true if the loop holds any edge that GetAllNonManifoldRadials reports for
        /// edgeToTest.
        /// </summary>
        internal bool DoesLoopContainEdgeInRadials(IwTArray<IwPolyEdge> loops, IwPolyEdge edgeToTest)
        {
            IwTArray<IwPolyEdge> nonManifoldRadials = IwPolyEdge.CreateArray();
            edgeToTest.GetAllNonManifoldRadials(nonManifoldRadials);
            foreach (var elem in nonManifoldRadials)
            {
                if (loops.DoesContainElement(elem))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A loop that revisits a vertex is rejected. For example, 4 edges with only 3 distinct
        /// start vertices are dropped.
        /// </summary>
        internal void AddLoopUniquely(IwTArray<IwPolyEdge> loop, IwTArray<IwTArray<IwPolyEdge>> loops)
        {
            IwTArray<IwPolyVertex> loopVertices = new IwTArray<IwPolyVertex>();
            foreach (var lp in loop)
            {
                loopVertices.AddUnique(lp.StartVertex);
            }
            if (loopVertices.Size != loop.Size)
            {
                return;
            }
            // The loop is also dropped if an existing loop contains a radial of every one of its
            // edges, meaning the same cycle in either direction. Containment is checked one way
            // only, so a loop whose edges all appear in a longer stored loop is dropped too.
            foreach (var lp in loops)
            {
                bool matching = true;
                foreach (var l in loop)
                {
                    if (!DoesLoopContainEdgeInRadials(lp, l))
                    {
                        matching = false;
                    }
                }
                if (matching)
                {
                    return;
                }
            }
            loops.Add(loop);
        }





        /// <summary>
        /// Intersects the sets of radial faces of all the edges. For example, faces {A,B} for the
        /// first edge and {B,C} for the second leave {B}, so the result is true. The search stops
        /// as soon as the intersection is empty.
        /// </summary>
        internal bool AreEdgesAllOnSingleFace(IwTArray<IwPolyEdge> edges)
        {
            IwTArray<IwPolyFace> possibles = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> faceTest = new IwTArray<IwPolyFace>();
            edges[0].GetAllRadialFacesNonManifold(possibles);
            for (int iEd = 1; iEd < edges.Size; iEd++)
            {
                var edge = edges[iEd];
                edge.GetAllRadialFacesNonManifold(faceTest);
                possibles = possibles.SetIntersection(faceTest);
                if (possibles.Size == 0)
                {
                    return false;
                }
            }
            if (possibles.Size > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Asserts two rules for every edge. Each edge must be at least a third of
        /// MaximumEdgeLength long: with a maximum of 3.0, an edge of 0.9 fails. There must also be
        /// at most one edge oriented from its start vertex to its end vertex.
        /// </summary>
        internal void ValidateRadialsManifold()
        {
            System.Console.WriteLine("ValidateRadialsManifold");
            IwTArray<IwPolyEdge> orients = IwPolyEdge.CreateArray();
            foreach (var edge in Poly.GetPolyEdges())
            {

                if (edge.Length() < MaximumEdgeLength/3.0)
                {
                    IwAssert.Fails();
                }

                edge.StartVertex.FindOrientedPolyEdgesBetween(edge.EndVertex, orients);
                if (orients.Size > 1)
                {
                    IwAssert.Fails("Validate Radial Manifold Fails");
                }
            }
        }
        /// <summary>
        /// Samples each edge at its quarter, half and three-quarter points. One sample closer than
        /// minDist to the mesh marks the edge. Each edge and its radial are visited once through
        /// the hash set. Deletion waits until the scan ends, so the edge array is not changed while
        /// it is being read.
        /// </summary>
        internal void RemoveEdgesTooCloseToOriginal(double minDist)
        {
            IwTArray<IwPolyEdge> allEdges = Poly.GetPolyEdges();
            HashSet<IwPolyEdge> hedges = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> lessThanMinimumDistanceEdges = new IwTArray<IwPolyEdge>();
            foreach (var edge in allEdges)
            {
                if (hedges.Contains(edge))
                {
                    continue;
                }
                hedges.Add(edge);
                if (edge.Radial != null)
                {
                    hedges.Add(edge.Radial);
                }
                IwVector3d pnt0 = edge.Evaluate(0.5);
                IwVector3d mid = edge.Evaluate(0.25);
                IwVector3d mid2 = edge.Evaluate(0.75);
                double dist0 = DistanceToOrigMesh(pnt0);
                double dist1 = DistanceToOrigMesh(mid);
                double dist2 = DistanceToOrigMesh(mid2);
                if (dist0 < minDist || dist1 < minDist || dist2 < minDist)
                {
                    lessThanMinimumDistanceEdges.Add(edge);
                }
            }
            foreach (var edge in lessThanMinimumDistanceEdges)
            {
                Poly.DeleteWireEdge(edge);
            }
        }

        
        /// <summary>
        /// On each pass, every non-lamina vertex with valence 3 or less has its manifold starting
        /// edges removed by merging the faces on either side, and its wire starting edges deleted.
        /// Merging changes valences, so another pass follows whenever a merge happened. The counter
        /// allows at most 10 passes.
        /// </summary>
        internal void RemoveValence3Triangles(IwPolyBrep poly)
        {
            int numTimesCalled = 0;
            IwTArray<IwPolyEdge> edges ;
            bool checkAll;
            do
            {
                numTimesCalled++;
                if (numTimesCalled > 10)
                {
                    break;
                }
                IwTArray<IwPolyVertex> vertices = poly.GetPolyVertices();
                edges = new IwTArray<IwPolyEdge>();
                checkAll = false;
                foreach (var vertex in vertices)
                {
                    if (vertex.ComputeValence() <= 3 && !vertex.IsLaminaVertex())
                    {
                        vertex.GetStartingPolyEdges(edges);
                        {
                            foreach (var other in edges)
                            {
                                if (other.IsManifold())
                                {
                                    poly.RemoveEdgeBetweenCoplanarFaces(other, true);
                                    checkAll = true;
                                }
                                else if (other.IsWire())
                                {
                                    poly.DeleteWireEdge(other);
                                }
                            }
                        }
                    }
                }  
            } while (checkAll);
        }

        /// <summary>
        /// Deletes every face that has a lamina edge whose counter-clockwise neighbour edge is also
        /// lamina, meaning two consecutive open sides. Deleting faces can expose new lamina edges,
        /// so it repeats until no such face remains.
        /// </summary>
        internal void RemoveTwoLaminaTriangles()
        {
            IwTArray<IwPolyEdge> laminaEdges;
            while (true)
            {
                laminaEdges = Poly.GetLaminaEdges();
                HashSet<IwPolyFace> hash = new HashSet<IwPolyFace>();
                foreach (var edge in laminaEdges)
                {
                    if (edge.CCWPolyEdge.IsLamina())
                    {
                        hash.Add(edge.PolyFace);  
                    }
                }
                if (hash.Count == 0)
                {
                    break;
                }
                Poly.DeletePolyFaces(hash, false, true, true);
            }
        }
        /// <summary>
        /// Triangle pipeline. It prints the brep and stage timings. The last timing label also
        /// covers the valence-3 and degenerate-face removal that follow hole filling.
        /// preCreaseVertexHash is the same set object as CreaseVertexHash, not a copy.
        /// </summary>
        internal void BuildTriangleFacesOnWirePolyBrep( bool keepBoundaries)
        {
            Console.WriteLine(Poly.ToString());
            Triangulate = true;

            HashSet<IwPolyVertex> preCreaseVertexHash= CreaseVertexHash;
            
            HiPerfTimer timer = new HiPerfTimer();

            timer.Start();
            FixupWireBrepBeforeFaceCreation(keepBoundaries,preCreaseVertexHash);
            timer.ShowAndReStart("FixupWireBrepBeforeFaceCreation");
            NonManifoldProcessingForTriangles();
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
            Poly.RemoveDegenerateFaces(360.0); 
            timer.ShowAndReStart("FillLaminaHolesWithCornerCutting");
            Poly.CleanupWires();
        }
  
        /// <summary>
        /// Quad and n-gon pipeline. Hole filling runs again after the badly formed quads and n-gons
        /// are fixed, so lamina holes still open at that point are filled with the same limit as
        /// the first pass.
        /// </summary>
        internal void BuildFacesOnWirePolyBrep( bool keepBoundaries)
        {
            HashSet<IwPolyVertex> preCreaseVertexHash = CreaseVertexHash;
            FixupWireBrepBeforeFaceCreation(keepBoundaries, preCreaseVertexHash, true);
            NonManifoldProcessingForQuads( );
            if (NotClosedSolid)
            {
                Poly.FillLaminaHolesWithCornerCutting(15,null,null, true);
            }
            else
            {
                Poly.FillLaminaHolesWithCornerCutting(100, null, null, true);
            }
            Poly.RemoveDegenerateFaces();
            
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
    }
}
