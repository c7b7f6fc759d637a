/*
 * Reshapes and manages one traced area of a polygon mesh: it smooths the area's interior vertices,
 * walks the area's outer contour into boundary-edge groups and classifies the area by their count,
 * keeps FacesInArea and the shared Exec.FaceToAreaMap in step when faces are added or removed,
 * peels quad strips off the area, and draws debug views. BoundaryEdges is the shared state between
 * these steps. One of the two tracing methods must run before SmoothVerticesOnMesh,
 * ReduceAreaWhenPossible or the boundary drawing modes, because each of them reads BoundaryEdges.
 * ReduceAreaWhenPossible itself retraces the boundaries after each strip it removes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Transactions;
using static Teltazo.SolidsSharp.Core.Gfx;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{
    internal partial class IwTracedArea : IwAObject
    {
        /// <summary>
        /// Moves interior vertices in several passes and projects each result back with
        /// Exec.DropPointWithNormal. First it marks vertices to hold fixed, places boundary corners
        /// and spaced boundary nodes, then averages the unfixed vertices. It then relaxes skewed
        /// valence-4 vertices and finally averages every remaining vertex whose valence is not 4.
        /// </summary>
        internal void SmoothVerticesOnMesh(int smoothingPasses, double stepSize)
        {
            // The vertices are copied into an indexed array so that index i lines up with
            // newVertexPoints and interiorVertexNormals in every later pass.
            IwTArray<IwPolyVertex> interiorVertices = new IwTArray<IwPolyVertex>(GetInteriorVertices());
            // Vertices in this set are skipped by both averaging passes. The valence-4 relaxation
            // pass further down does not check this set.
            HashSet<IwPolyVertex> printedVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> startingOnFaceEdges = new IwTArray<IwPolyEdge>();

            // Find all irregular valence-3 interior vertices that touch a five-sided face and keep them fixed
            foreach (IwPolyVertex v in interiorVertices)
            {
                // The number of edges starting at v serves as its valence, so a Size of 3 picks
                // out valence-3 vertices.
                v.GetStartingPolyEdges(startingOnFaceEdges);

                if (startingOnFaceEdges.Size == 3)
                {
                    foreach (IwPolyEdge e in startingOnFaceEdges)
                    {
                        if (e.PolyFace.GetNumberOfPolyEdges() == 5)
                        {
                            // The set ignores duplicates, so a vertex that touches several
                            // five-sided faces is stored once.
                            printedVertices.Add(e.StartVertex);
                        }
                    }
                }
            }

            // Find all irregular valence-v boundary vertices on irregular faces and drop them to the surface the minimum distance
            HashSet<IwPolyVertex> boundaryFacePrintRule = new HashSet<IwPolyVertex>();
            // Only the corner at the start of each boundary edge is examined. Its vertex is
            // prevEdge2.EndVertex, reached through the CCW neighbour of the first poly edge.
            foreach (IwBoundaryEdge b in BoundaryEdges)
            {
                IwPolyEdge prevEdge1 = b.Edges.FirstElement;
                IwPolyEdge prevEdge2 = prevEdge1.CCWPolyEdge;

                // All three nearby vertices must have a valence other than 3. If any of them has
                // valence 3, the corner is left free and can still be averaged later.
                if (prevEdge2.EndVertex.ComputeValence() != 3
                    && prevEdge1.EndVertex.ComputeValence() != 3
                    && prevEdge1.CWPolyEdge.StartVertex.ComputeValence() != 3)
                {
                    // The vertex is added to the fixed set even when its face is not a quad. In
                    // that case it is frozen at its current position and is not moved.
                    boundaryFacePrintRule.Add(prevEdge2.EndVertex);

                    // If the face is a quad, make the vertex the intersection of 2 lines
                    if (prevEdge1.PolyFace.GetNumberOfPolyEdges() == 4)
                    {
                        // This is the radial partner of the edge that follows prevEdge2, which
                        // lies on the neighbouring face. ComputeOptimalCornerPoint uses it as the
                        // second line.
                        IwPolyEdge oppositeEdge = prevEdge2.CCWPolyEdge.Radial;

                        // A null radial means there is no face across that edge. The code asserts
                        // and skips this corner, but the vertex has already been added to the
                        // fixed set.
                        if (oppositeEdge == null)
                        {
                            IwAssert.Fails();
                            continue;
                        }

                        IwVector3d cornerOptimalPoint = ComputeOptimalCornerPoint(prevEdge2, oppositeEdge);
                        IwVector3d optimalNormal = prevEdge2.EndVertex.ComputeAverageNormal(true);

                        // The corner is moved to the point built from the two edges, dropped onto
                        // the mesh along the vertex's averaged normal.
                        prevEdge2.EndVertex.Point = Exec.DropPointWithNormal(cornerOptimalPoint, optimalNormal);
                    }
                }
            }

            // Space the valence-4 nodes along each boundary edge
            foreach (IwBoundaryEdge boundaryEdge in BoundaryEdges)
            {
                int numVertices = boundaryEdge.Edges.Size;
                double cornerLength = boundaryEdge.Edges.FirstElement.CWPolyEdge.Length();
                double backCornerLength = boundaryEdge.Edges.LastElement.CCWPolyEdge.Length();

                // This spreads the difference between the two end-corner edge lengths evenly over
                // the run. For example, 5 edges with corner lengths 2 and 4 give a step of 0.4.
                double avgStepSize = (1.0 / (1.0 * numVertices)) * (backCornerLength - cornerLength);

                // Indices run from 1 to Size - 3. With 5 edges only i = 1 and 2 are visited, and
                // with 3 or fewer edges nothing moves.
                for (int i = 1; i < boundaryEdge.Edges.Size - 2; i++)
                {
                    // The candidate node is the end vertex of the CCW successor of the i-th
                    // boundary poly edge.
                    IwPolyEdge edge = boundaryEdge.Edges[i].CCWPolyEdge;

                    if (edge.EndVertex.ComputeValence() == 4)
                    {
                        IwVector3d direction = ComputeEdgeOptimalDirection(edge);
                        // Continuing the example, i = 1 gives a distance of 2.4 and i = 2 gives
                        // 2.8. The edge length therefore grows from one corner's length toward the
                        // other's.
                        double dist = cornerLength + (avgStepSize * i);

                        // The offset is measured from the start of the inward edge along the
                        // direction from ComputeEdgeOptimalDirection, and is then dropped onto the
                        // mesh.
                        IwVector3d optimalPoint = edge.StartPoint + dist * direction;
                        IwVector3d optimalNormal = edge.EndVertex.ComputeAverageNormal(true);

                        edge.EndVertex.Point = Exec.DropPointWithNormal(optimalPoint, optimalNormal);

                        // The spaced node is added to the fixed set so the averaging pass below
                        // does not move it again.
                        boundaryFacePrintRule.Add(edge.EndVertex);
                    }
                }
            }

            // Define all other vertices by simple line average, but project along mesh based on vertex normal
            IwTArray<IwVector3d> newVertexPoints = new IwTArray<IwVector3d>();
            // The array is sized up front so entries can be assigned by index, one per interior
            // vertex.
            newVertexPoints.SetSize(interiorVertices.Size);

            // Normals are computed once, before any vertex moves, and every later projection
            // except the angle test reuses them.
            IwTArray<IwVector3d> interiorVertexNormals = IwVector3d.CreateArray();
            foreach (IwPolyVertex v in interiorVertices)
            {
                IwVector3d normal = v.ComputeAverageNormal(true);
                interiorVertexNormals.Add(normal);
            }

            IwTArray<IwPolyEdge> onVertexEdges = new IwTArray<IwPolyEdge>();
            for (int j = 0; j < 1; j++)
            {
                for (int i = 0; i < interiorVertices.Size; i++)
                {
                    IwPolyVertex v = interiorVertices[i];
                    IwVector3d normal = interiorVertexNormals[i];

                    // The current position is stored first, so lamina and fixed vertices keep
                    // their place when the array is written back.
                    newVertexPoints[i] = v.Point;

                    if (v.IsLaminaVertex() == true)
                    {
                        continue;
                    }

                    if (boundaryFacePrintRule.Contains(v) == false && printedVertices.Contains(v) == false)
                    {
                        v.GetStartingPolyEdges(onVertexEdges);

                        IwVector3d point1 = IwVector3d.Zero;
                        IwVector3d point2 = IwVector3d.Zero;

                        for (int k = 0; k < onVertexEdges.Size; k++)
                        {
                            IwPolyEdge edge = onVertexEdges[k];
                            point2 += edge.EndPoint;

                            // For each outgoing edge, the edge's radial and the radial of that
                            // radial's CCW neighbour form a pair. Their optimal corner point is
                            // added into the corner average.
                            IwPolyEdge adjacentEdge = edge.Radial.CCWPolyEdge;
                            IwPolyEdge perpEdge = edge.Radial;
                            IwPolyEdge adjPerpEdge = adjacentEdge.Radial;

                            IwVector3d curCornerOptimalPoint = ComputeOptimalCornerPoint(perpEdge, adjPerpEdge);

                            point1 += curCornerOptimalPoint;
                        }

                        IwVector3d avgCornerOptimalPoint = point1 / (1.0 * onVertexEdges.Size);
                        IwVector3d avgNeighborVertexPoint = point2 / (1.0 * onVertexEdges.Size);

                        // The ideal point is halfway between the average of the corner points and
                        // the average of the neighbouring vertices.
                        IwVector3d idealPoint = (avgCornerOptimalPoint + avgNeighborVertexPoint) / 2;

                        int valence = onVertexEdges.Size;
                        // For valence 3 or 5 the corner-point term is dropped and only the plain
                        // neighbour average is used.
                        if (valence == 3 || valence == 5)
                        {
                            idealPoint = point2 / (1.0 * valence);
                        }

                        // This is a linear blend between the current point and the ideal point. A
                        // stepSize of 0 keeps the vertex where it is, 1 jumps to the ideal point,
                        // and 0.25 moves it a quarter of the way.
                        IwVector3d newPoint = v.Point * (1 - stepSize) + idealPoint * stepSize;

                        newVertexPoints[i] = Exec.DropPointWithNormal(newPoint, normal);
                    }
                }

                // Positions are written only after every new point has been computed, so each
                // vertex is averaged from its neighbours' positions before this pass.
                for (int i = 0; i < interiorVertices.Size; i++)
                {
                    interiorVertices[i].Point = newVertexPoints[i];
                }
            }

            IwTArray<IwPolyEdge> onSingularVertexEdges = new IwTArray<IwPolyEdge>();
            for (int i = 0; i < interiorVertices.Size; i++)
            {
                IwPolyVertex v = interiorVertices[i];

                // Only valence-4 vertices are checked. A fresh normal is computed here because
                // earlier passes may have moved the mesh.
                if (v.ComputeValence() == 4)
                {
                    IwVector3d normal = v.ComputeAverageNormal(true);

                    v.GetStartingPolyEdges(onSingularVertexEdges);
                    bool crossNormal = false;
                    IwVector3d midPoint = IwVector3d.Zero;

                    foreach (IwPolyEdge e in onSingularVertexEdges)
                    {
                        midPoint += e.EndPoint;

                        double angle = e.CalculatePositiveCCWAngleDeg(normal);
                        // An outgoing edge whose CCW angle about the normal falls outside 75 to
                        // 105 degrees marks the vertex as skewed.
                        if (angle < 75 || angle > 105)
                        {
                            crossNormal = true;
                        }
                    }

                    if (crossNormal == true)
                    {
                        midPoint /= (1.0 * onSingularVertexEdges.Size);
                        // A skewed vertex moves halfway toward its neighbour average. For example,
                        // with v at (0,0,0) and a neighbour average of (2,0,0), the point before
                        // projection is (1,0,0).
                        IwVector3d newPoint = (v.Point + midPoint) / 2.0;

                        // This write is immediate, so vertices visited later in the loop see the
                        // already-moved positions of earlier ones.
                        v.Point = Exec.DropPointWithNormal(newPoint, interiorVertexNormals[i]);
                    }
                }
            }

            // Blindly smooth anything else
            for (int i = 0; i < interiorVertices.Size; i++)
            {
                IwPolyVertex v = interiorVertices[i];
                newVertexPoints[i] = v.Point;

                // Only printedVertices stay fixed here. Boundary-placed nodes and lamina vertices
                // are averaged like any other vertex.
                if (printedVertices.Contains(v) == true)
                {
                    continue;
                }

                v.GetStartingPolyEdges(startingOnFaceEdges);

                // Valence-4 vertices keep their current position, and every other valence is
                // snapped to the plain neighbour average.
                if (startingOnFaceEdges.Size != 4)
                {
                    // May not be ideal for some irregular interior vertices
                    IwVector3d optPoint = IwVector3d.Zero;
                    foreach (IwPolyEdge e in startingOnFaceEdges)
                    {
                        optPoint += e.EndPoint;
                    }

                    IwVector3d newPoint = optPoint / (1.0 * startingOnFaceEdges.Size);
                    newVertexPoints[i] = Exec.DropPointWithNormal(newPoint, interiorVertexNormals[i]);
                    
                }
            }

            // This final write-back follows the same compute-then-write order as the averaging
            // pass above.
            for (int i = 0; i < interiorVertices.Size; i++)
            {
                interiorVertices[i].Point = newVertexPoints[i];
            }            
        }

        /// <summary>
        /// Rebuilds BoundaryEdges the same way as CreateBoundaryEdges, but uses
        /// IsEdgeVertexACornerBigFace as the corner test and passes true to TraceSingleBoundary. A
        /// four-sided result is not split into finer area types.
        /// </summary>
        internal IwStatus CreateBoundaryEdgesOfBigFace(int maxEdgesToFind = 10000)
        {
            // Existing boundary edges are disposed and the list is reset, so a repeated call
            // starts from an empty list.
            if (BoundaryEdges != null && BoundaryEdges.Size > 0)
            {
                foreach (IwBoundaryEdge e in BoundaryEdges)
                {
                    e.Dispose();
                }
                BoundaryEdges.ReSet();
            }

            // Walk the outer contour of the traced area, retracing until a face mesh corner is found.
            // Then, determine the best possible node placement
            HashSet<IwPolyVertex> searchedVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> departingEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> onFaceEdges = new IwTArray<IwPolyEdge>();
            IwPolyEdge firstEdge = null;
            foreach (IwPolyFace face in FacesInArea)
            {
                face.GetPolyEdges(onFaceEdges);
                foreach (IwPolyEdge faceEdge in onFaceEdges)
                {
                    // Only manifold edges can start a trace. searchedVertices ensures each start
                    // vertex is tested once, even though it appears on several faces.
                    if (faceEdge.IsManifold() == false)
                    {
                        continue;
                    }

                    IwPolyVertex startingVertex = faceEdge.StartVertex;
                    if (searchedVertices.Contains(startingVertex) == true)
                    {
                        continue;
                    }

                    searchedVertices.Add(startingVertex);

                    // Count number of manifold edges
                    // Then check if at vertex entering, if valence is 3 or valence is 4 and its mid-face boundary
                    if (IsEdgeVertexACornerBigFace(faceEdge.CWPolyEdge, faceEdge) == false)
                    {
                        continue;
                    }

                    firstEdge = faceEdge;
                    break;
                }

                // The search stops at the first corner found. If no corner is found, BoundaryEdges
                // stays empty, TypeOfArea becomes Unknown and Success is still returned.
                if (firstEdge != null)
                {
                    break;
                }
            }

            // Sometimes a boundary edge gets traced twice or more. This needs to be handled, because it punts the entire algorithm
            while (firstEdge != null)
            {
                // If the next start edge already belongs to a traced boundary, the method returns
                // Error at once. BoundaryEdges keeps the boundaries traced so far, and TypeOfArea
                // is left unchanged.
                IwBoundaryEdge bigEdgeToFind = GetBoundaryEdgeOfEdge(firstEdge);
                if (bigEdgeToFind != null)
                {
                    return IwStatus.Error;
                }

                // If we've found too many edges, stop
                if (BoundaryEdges.Size >= maxEdgesToFind)
                {
                    // maxEdgesToFind caps the number of boundaries. When the cap is reached,
                    // classification runs on the partial list.
                    break;
                }

                // Make a new boundary edge
                IwBoundaryEdge boundaryEdge = new IwBoundaryEdge(this);
                BoundaryEdges.Add(boundaryEdge);

                // Trace it
                IwPolyEdge nextEdge;
                // TraceSingleBoundary fills the new boundary and returns, through nextEdge, the
                // edge where the following boundary starts. A null value ends the while loop.
                TraceSingleBoundary(boundaryEdge, firstEdge, out nextEdge, true);

                // If we've returned to find the first edge of the face, stop
                if (nextEdge == BoundaryEdges.FirstElement.Edges.FirstElement)
                {
                    break;
                }

                firstEdge = nextEdge;
            }

            // Finally, determine if the face is well subdivided
            if (BoundaryEdges.Size == 3)
            {
                TypeOfArea = AreaType.ThreeSided;
            }
            else if (BoundaryEdges.Size == 4)
            {
                TypeOfArea = AreaType.FourSided;
            }
            else if (BoundaryEdges.Size == 5)
            {
                TypeOfArea = AreaType.FiveSided;
            }
            else
            {
                TypeOfArea = AreaType.Unknown;
            }

            return IwStatus.Success;
        }        

        /// <summary>
        /// Rebuilds BoundaryEdges by finding a corner with IsEdgeVertexACorner, then tracing
        /// boundary after boundary with TraceSingleBoundary until the contour closes. TypeOfArea is
        /// then set from the boundary count. Returns Error if a start edge is found twice.
        /// </summary>
        internal IwStatus CreateBoundaryEdges(int maxEdgesToFind = 10000)
        {
            if (BoundaryEdges != null && BoundaryEdges.Size > 0)
            {
                foreach (IwBoundaryEdge e in BoundaryEdges)
                {
                    e.Dispose();
                }
                BoundaryEdges.ReSet();
            }

            // Walk the outer contour of the traced area, retracing until a face mesh corner is found.
            // Then, determine the best possible node placement
            HashSet<IwPolyVertex> searchedVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> departingEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> onFaceEdges = new IwTArray<IwPolyEdge>();
            IwPolyEdge firstEdge = null;
            foreach (IwPolyFace face in FacesInArea)
            {
                face.GetPolyEdges(onFaceEdges);
                foreach (IwPolyEdge faceEdge in onFaceEdges)
                {
                    if (faceEdge.IsManifold() == false)
                    {
                        continue;
                    }

                    IwPolyVertex startingVertex = faceEdge.StartVertex;
                    if (searchedVertices.Contains(startingVertex) == true)
                    {
                        continue;
                    }

                    searchedVertices.Add(startingVertex);

                    // Count number of manifold edges
                    // Then check if at vertex entering, if valence is 3 or valence is 4 and its mid-face boundary
                    if (IsEdgeVertexACorner(faceEdge.CWPolyEdge, faceEdge, false) == false)
                    {
                        continue;
                    }

                    firstEdge = faceEdge;
                    break;
                }

                if (firstEdge != null)
                {
                    break;
                }
            }

            // Sometimes a boundary edge gets traced twice or more. This needs to be handled, because it punts the entire algorithm
            while (firstEdge != null)
            {
                IwBoundaryEdge bigEdgeToFind = GetBoundaryEdgeOfEdge(firstEdge);
                if (bigEdgeToFind != null)
                {
                    return IwStatus.Error;
                }

                // If we've found too many edges, stop
                if (BoundaryEdges.Size >= maxEdgesToFind)
                {
                    break;
                }

                // Make a new boundary edge
                IwBoundaryEdge boundaryEdge = new IwBoundaryEdge(this);
                BoundaryEdges.Add(boundaryEdge);

                // Trace it
                IwPolyEdge nextEdge;
                TraceSingleBoundary(boundaryEdge, firstEdge, out nextEdge, false);

                // If we've returned to find the first edge of the face, stop
                if (nextEdge == BoundaryEdges.FirstElement.Edges.FirstElement)
                {
                    break;
                }

                firstEdge = nextEdge;
            }

            // Finally, determine if the face is well subdivided
            if (BoundaryEdges.Size == 3)
            {
                TypeOfArea = AreaType.ThreeSided;
            }
            else if (BoundaryEdges.Size == 4)
            {
                TypeOfArea = AreaType.FourSided;
                // A four-sided area made of a single face is refined further: it becomes
                // FourSidedNatural if that face is a quad, and BlendingFace otherwise.
                if (FacesInArea.Count == 1)
                {
                    foreach (IwPolyFace face in FacesInArea)
                    {
                        if (face.GetNumberOfPolyEdges() == 4)
                        {
                            TypeOfArea = AreaType.FourSidedNatural;
                        }
                        else
                        {
                            TypeOfArea = AreaType.BlendingFace;
                        }
                    }
                }
            }
            else if (BoundaryEdges.Size == 5)
            {
                TypeOfArea = AreaType.FiveSided;
            }
            else
            {
                TypeOfArea = AreaType.Unknown;
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// If the face is already owned by another area, that area is merged into this one through
        /// MergeWith. If it is owned by this area, nothing happens. An unowned face is added
        /// directly.
        /// </summary>
        internal void AddFaceIntelligently(IwPolyFace face)
        {
            if (Exec.FaceToAreaMap.ContainsKey(face) == true)
            {
                IwTracedArea otherTracedArea = Exec.FaceToAreaMap[face];

                // Don't perform a merge if the traced area is this one
                if (otherTracedArea == this)
                {
                    return;
                }

                MergeWith(otherTracedArea);
            }
            else
            {
                AddFace(face);
            }
        }

        /// <summary>
        /// Returns false for a face that any area already owns, including this one. Otherwise the
        /// face is recorded both in FacesInArea and in the shared map.
        /// </summary>
        internal bool AddFace(IwPolyFace face)
        {
            if (Exec.FaceToAreaMap.ContainsKey(face) == true)
            {
                return false;
            }

            FacesInArea.Add(face);
            Exec.FaceToAreaMap.Add(face, this);

            return true;
        }

        internal bool AddFaces(IEnumerable<IwPolyFace> faces)
        {
            // Check if a face already exists in another traced area
            // Punt operation if so
            foreach(IwPolyFace face in faces)
            {
                if (Exec.FaceToAreaMap.ContainsKey(face) == true)
                {
                    return false;
                }
            }

            foreach(IwPolyFace face in faces)
            {
                // The second check catches a face that appears twice in the input. In that case
                // false is returned after the faces before the duplicate have already been added.
                if (Exec.FaceToAreaMap.ContainsKey(face) == true)
                {
                    return false;
                }

                FacesInArea.Add(face);
                Exec.FaceToAreaMap.Add(face, this);
            }

            return true;
        }

        /// <summary>
        /// The face is dropped from both the shared map and this area's set, keeping the two in
        /// step.
        /// </summary>
        internal void RemoveFace(IwPolyFace face)
        {
            Exec.FaceToAreaMap.Remove(face);
            FacesInArea.Remove(face);
        }        

        /// <summary>
        /// Repeatedly peels off the ring of quads along a boundary. This is allowed when every
        /// boundary poly edge and the edge opposite it across its quad join valence-4 vertices.
        /// After each removal the boundaries are retraced.
        /// </summary>
        internal void ReduceAreaWhenPossible()
        {
            bool boundaryUnchanged = false;

            while (boundaryUnchanged == false)
            {
                boundaryUnchanged = true;

                foreach (IwBoundaryEdge boundaryEdge in BoundaryEdges)
                {
                    bool closed = true;
                    foreach (IwPolyEdge boundaryPolyEdge in boundaryEdge.Edges)
                    {
                        int valence1 = boundaryPolyEdge.StartVertex.ComputeValence();
                        int valence2 = boundaryPolyEdge.EndVertex.ComputeValence();

                        if (valence1 != 4 || valence2 != 4)
                        {
                            closed = false;
                            break;
                        }

                        int numPolyEdges = boundaryPolyEdge.PolyFace.GetNumberOfPolyEdges();
                        if (numPolyEdges != 4)
                        {
                            closed = false;
                            break;
                        }

                        // Two CCW steps around the quad reach the edge opposite the boundary edge,
                        // which is the inner side of the strip.
                        IwPolyEdge nextBoundaryPolyEdge = boundaryPolyEdge.CCWPolyEdge.CCWPolyEdge;

                        valence1 = nextBoundaryPolyEdge.StartVertex.ComputeValence();
                        valence2 = nextBoundaryPolyEdge.EndVertex.ComputeValence();

                        if (valence1 != 4 || valence2 != 4)
                        {
                            closed = false;
                            break;
                        }
                    }

                    // A boundary that fails the test ends the foreach. If no strip was removed in
                    // this pass, the while loop ends too. The face-count check keeps a strip from
                    // being removed when the area has no more faces than the boundary has edges,
                    // for example 4 faces against 4 edges.
                    if (closed == false || FacesInArea.Count <= boundaryEdge.Edges.Size)
                    {
                        break;
                    }

                    // If this works, records interior faces and removes them all
                    foreach (IwPolyEdge boundaryPolyEdge in boundaryEdge.Edges)
                    {
                        IwPolyFace face = boundaryPolyEdge.PolyFace;
                        RemoveFace(face);
                    }

                    // Removing the strip changes the contour, so BoundaryEdges is rebuilt before
                    // the flag requests another pass.
                    CreateBoundaryEdges();
                    boundaryUnchanged = false;
                }
            }
        }

        /// <summary>
        /// Draws a debug view chosen by type. Type 6 shows SubsetBrep edges. Type 5 shows the
        /// subset with lamina edges and then the type 4 view. Type 0 shows only the faces. Any
        /// other value draws boundaries, with faces included except for types 3 and 4.
        /// </summary>
        internal void Draw(int type = 1)
        {
            if (type == 6)
            {
                if (SubsetBrep != null)
                {
                    Blue();

                    IwTArray<IwPolyEdge> polyEdges = SubsetBrep.GetPolyEdges();

                    foreach (IwPolyEdge polyEdge in polyEdges)
                    {
                        DrawLine(polyEdge.StartPoint, polyEdge.EndPoint);
                    }

                    Yellow();

                    // Subset edges and start vertices with no OrigToSubsetRel entry are redrawn in
                    // yellow over the blue edges, which picks out the elements added in the
                    // subset.
                    foreach (IwPolyEdge polyEdge in polyEdges)
                    {
                        if (OrigToSubsetRel.GetFirst(polyEdge) == null)
                        {
                            DrawLine(polyEdge.StartPoint, polyEdge.EndPoint);
                        }

                        if (OrigToSubsetRel.GetFirst(polyEdge.StartVertex) == null)
                        {
                            DrawPoint(polyEdge.StartPoint);
                        }
                    }
                }
            }
            else if (type == 5)
            {
                if (SubsetBrep != null)
                {
                    // If the mesh exists in the area, draw it
                    IwTArray<IwPolyEdge> polyEdges = SubsetBrep.GetPolyEdges();

                    foreach (IwPolyEdge polyEdge in polyEdges)
                    {
                        DrawLine(polyEdge.StartPoint, polyEdge.EndPoint);
                    }

                    IwTArray<IwPolyEdge> laminaPolyEdges = SubsetBrep.GetLaminaEdges();

                    Cyan();
                    foreach(IwPolyEdge polyEdge in laminaPolyEdges)
                    {
                        polyEdge.Draw();
                    }
                }

                Draw(4);
            }
            else if (type == 0)
            {
                if (FacesInArea != null)
                {
                    foreach (IwPolyFace face in FacesInArea)
                    {
                        face.Draw();
                    }
                }
            }
            else
            {
                if (BoundaryEdges != null)
                {
                    // If the mesh exists in the area, draw it
                    if (FacesInArea != null && type != 3 && type != 4)
                    {
                        foreach (IwPolyFace face in FacesInArea)
                        {
                            face.Draw();
                        }
                    }

                    if (CanConvertToQuads == false && BoundaryEdges.Size > 3)
                    {
                        Cyan();

                        // The middle poly edge of each of the first four boundaries is used, for
                        // example index 3 of a 7-edge boundary. Cyan lines join boundary 0 to 2
                        // and boundary 1 to 3.
                        int corner1Index = BoundaryEdges[0].Edges.Size / 2;
                        int corner2Index = BoundaryEdges[1].Edges.Size / 2;
                        int corner3Index = BoundaryEdges[2].Edges.Size / 2;
                        int corner4Index = BoundaryEdges[3].Edges.Size / 2;

                        IwPolyEdge corner1 = BoundaryEdges[0].Edges[corner1Index];
                        IwPolyEdge corner2 = BoundaryEdges[1].Edges[corner2Index];
                        IwPolyEdge corner3 = BoundaryEdges[2].Edges[corner3Index];
                        IwPolyEdge corner4 = BoundaryEdges[3].Edges[corner4Index];

                        DrawLine(corner1.StartPoint, corner3.StartPoint);
                        DrawLine(corner2.StartPoint, corner4.StartPoint);
                    }

                    foreach (IwBoundaryEdge boundary in BoundaryEdges)
                    {
                        if (type == 4)
                        {
                            ChangeCurrentColor();
                            boundary.Draw(1);
                        }
                        else
                        {
                            if (CanConvertToQuads == false)
                            {
                                DarkGray();
                            }
                            else if (boundary.OppositeBoundaryEdge != null && boundary.NewEdgeCount != boundary.OppositeBoundaryEdge.NewEdgeCount)
                            {
                                Black();
                            }
                            else
                            {
                                ChangeCurrentColor();
                            }

                            boundary.Draw(0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses a new current colour, draws the chosen view (type 6 by default) and shows the
        /// result.
        /// </summary>
        internal void DrawAndShow(int typeToDraw = 6)
        {
            ChangeCurrentColor();
            Draw(typeToDraw);
            Show(false);
        }

        /// <summary>
        /// The union of all face bounding boxes gives the region whose mesh is drawn. Init is
        /// called before the unions so the extent starts empty.
        /// </summary>
        internal void DrawMesh()
        {
            IwExtent3d extent = new IwExtent3d();
            extent.Init();

            foreach (IwPolyFace face in FacesInArea)
            {
                IwExtent3d faceExtent = new IwExtent3d();
                face.CalculateBoundingBox(ref faceExtent);
                extent.Union(faceExtent, ref extent);
            }

            Exec.Mesh.DrawInside(extent.Min, extent.Max);
            Show(false);
        }
    }
}
