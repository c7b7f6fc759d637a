/*
 * Turns the traced area's original polygon faces into a clean quad grid (SubsetBrep), then samples
 * that grid into a point array and fits a surface (FinalSurface). CreateSurfaceGrid rebuilds
 * SubsetBrep and repairs its topology pass by pass. Throughout, it keeps OrigToSubsetRel, the map
 * from original elements to subset elements, in step: once a subset element no longer matches its
 * original, its entry is dropped. MakeSurfaceFromGrid reads the grid through BoundaryEdges and
 * OrigToSubsetRel, by way of GetSurfaceEdgesFromSubset, so CreateSurfaceGrid has to run first.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;


namespace Teltazo.SolidsApplications
{
    public partial class IwTracedArea : IwAObject
    {
        /// <summary>
        /// Rebuilds SubsetBrep from scratch on every call, then works in stages: it unmaps elements
        /// inside faces that came from nonQuadFaces, does the topological clean-ups, checks
        /// topology, and finally places the vertices. Each clean-up pass first gathers its targets
        /// and edits the brep only afterwards, so the collection being walked does not change under
        /// the loop.
        /// </summary>
        internal void CreateSurfaceGrid(HashSet<IwPolyFace> nonQuadFaces)
        {
            // The counter only decides whether the debug drawing runs; drawing happens only when
            // it is zero.
            new IwDebugCounter("CreateSurfaceGrid", out int debugCounter);

            if (debugCounter == 0)
            {
                Gfx.Erase();
                Draw(1);
                Gfx.Show(false);
            }

            if (SubsetBrep != null)
            {
                // The relation is emptied along with the disposal, so no entry outlives the subset
                // elements it names.
                OrigToSubsetRel.Clear();
                SubsetBrep.Dispose();
                SubsetBrep = null;
            }
            CreateSubsetBrep(1);

            // Both SubsetBrep and its faces are used without a null check from here on, so
            // CreateSubsetBrep must leave a valid brep.
            IwTArray<IwPolyFace> subPolyFaces = SubsetBrep.GetPolyFaces();

            HashSet<IwPolyFace> weirdFaceSet = new HashSet<IwPolyFace>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();

            foreach (IwPolyFace polyFace in subPolyFaces)
            {
                // Maps the subset face back to its original. A face with no face counterpart
                // yields null, and Contains(null) is false, so such faces are never marked weird.
                var origSubsetFace = OrigToSubsetRel.GetFirst(polyFace) as IwPolyFace;
                if (nonQuadFaces.Contains(origSubsetFace))
                {
                    weirdFaceSet.Add(polyFace);
                }
            }

            // After this loop, only elements that touch at least one non-weird face keep their
            // link to the original. Lamina edges of weird faces are unmapped, and so are edges
            // shared by two weird faces. An edge between a weird face and a normal face stays
            // mapped.
            foreach (IwPolyFace weirdFace in weirdFaceSet)
            {
                weirdFace.GetPolyEdges(edges);
                foreach (IwPolyEdge edge in edges)
                {
                    if (edge.IsLamina())
                    {
                        OrigToSubsetRel.RemoveValue(edge);
                    }
                    if (edge.IsManifold())
                    {
                        IwPolyEdge radial = edge.Radial;
                        if (weirdFaceSet.Contains(radial.PolyFace))
                        {
                            OrigToSubsetRel.RemoveValue(edge);
                        }
                    }

                    var startVertex = edge.StartVertex;

                    startVertex.GetPolyFaces(faces);
                    bool foundNonWeirdFace = false;
                    foreach (IwPolyFace polyFace in faces)
                    {
                        if (!weirdFaceSet.Contains(polyFace))
                        {
                            foundNonWeirdFace = true;
                        }
                    }
                    // A start vertex is unmapped only when every face around it is weird; a single
                    // normal neighbour keeps it.
                    if (!foundNonWeirdFace)
                    {
                        OrigToSubsetRel.RemoveValue(startVertex);
                    }
                }
            }

            // A valence-2 vertex starts two manifold edges. This set queues only one of them, so
            // the second squeeze never targets an edge the first has already removed.
            HashSet<IwPolyVertex> removedStartVertex = new HashSet<IwPolyVertex>();

            IwTArray<IwPolyEdge> edgesToDelete = new IwTArray<IwPolyEdge>();

            // collapse valence-2 vertices.
            foreach (IwPolyEdge polyEdge in SubsetBrep.GetPolyEdges())
            {
                if (polyEdge.IsManifold() && polyEdge.StartVertex.ComputeValence() == 2 && !removedStartVertex.Contains(polyEdge.StartVertex))
                {
                    edgesToDelete.Add(polyEdge);
                    removedStartVertex.Add(polyEdge.StartVertex);
                }
                else if (polyEdge.IsLamina())
                {
                    // On the boundary, a valence-2 corner is collapsed in faces with more than 4
                    // edges. In a quad it is collapsed only when the far corner reached through
                    // the CCW neighbour has valence above 4; otherwise the quad's corner is kept.
                    if (polyEdge.PolyFace.GetNumberOfPolyEdges() > 4)
                    {
                        if (polyEdge.StartVertex.ComputeValence() == 2)
                        {
                            edgesToDelete.Add(polyEdge);
                        }
                    }
                    else if (polyEdge.PolyFace.GetNumberOfPolyEdges() == 4)
                    {
                        if (polyEdge.StartVertex.ComputeValence() == 2 && polyEdge.CCWPolyEdge.EndVertex.ComputeValence() > 4)
                        {
                            edgesToDelete.Add(polyEdge);
                        }
                    }
                }
            }
            foreach (IwPolyEdge edgeToDelete in edgesToDelete)
            {

                // Collapses each queued edge toward its end vertex.
                SubsetBrep.SqueezeEdge(edgeToDelete, edgeToDelete.EndVertex, false, false);
            }

            // for V = 5, we combine it with the adjacent valence-3 vertex.
            HashSet<IwPolyEdge> processedV5ToV3 = new HashSet<IwPolyEdge>() ;
            
            foreach (IwPolyEdge polyEdge in SubsetBrep.GetPolyEdges())
            {
                // The pattern is a manifold edge from a vertex of valence above 4 to a boundary
                // vertex, with a triangle on each side. Testing the edge and its radial against
                // the set handles each shared edge once, whichever direction it is reached from.
                if (polyEdge.IsManifold() && 
                    polyEdge.StartVertex.ComputeValence() > 4 && 
                    polyEdge.EndVertex.IsLaminaVertex() && 
                    polyEdge.PolyFace.GetNumberOfPolyEdges() == 3 &&
                    polyEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 3 &&
                    !processedV5ToV3.Contains(polyEdge) && !processedV5ToV3.Contains(polyEdge.Radial)
                    )
                {
                    processedV5ToV3.Add(polyEdge);
                    
                    // Every edge and vertex of the two triangles that will change is unmapped, so
                    // later placement code treats them as free to move.
                    OrigToSubsetRel.RemoveSecond(polyEdge);
                    OrigToSubsetRel.RemoveSecond(polyEdge.EndVertex);
                    OrigToSubsetRel.RemoveSecond(polyEdge.CCWPolyEdge);
                    OrigToSubsetRel.RemoveSecond(polyEdge.CCWPolyEdge.EndVertex);
                    // CCW and CW neighbours may lie on the boundary and have no radial, hence the
                    // null checks.
                    if (polyEdge.CCWPolyEdge.Radial != null)
                        OrigToSubsetRel.RemoveSecond(polyEdge.CCWPolyEdge.Radial);
                    OrigToSubsetRel.RemoveSecond(polyEdge.CWPolyEdge);
                    if (polyEdge.CWPolyEdge.Radial != null)
                        OrigToSubsetRel.RemoveSecond(polyEdge.CWPolyEdge.Radial);

                    IwPolyEdge radialEdge = polyEdge.Radial;
                    OrigToSubsetRel.RemoveSecond(radialEdge);
                    OrigToSubsetRel.RemoveSecond(radialEdge.CCWPolyEdge);
                    if (radialEdge.CCWPolyEdge.Radial != null)
                        OrigToSubsetRel.RemoveSecond(radialEdge.CCWPolyEdge.Radial);
                    OrigToSubsetRel.RemoveSecond(radialEdge.CWPolyEdge);
                    OrigToSubsetRel.RemoveSecond(radialEdge.CWPolyEdge.StartVertex);
                    if (radialEdge.CWPolyEdge.Radial != null)
                        OrigToSubsetRel.RemoveSecond(radialEdge.CWPolyEdge.Radial);
                }
            }
            // Removing the shared edge merges the two triangles: 3 + 3 − 2 gives a face with 4
            // edges.
            foreach (IwPolyEdge edge in processedV5ToV3)
            {
                SubsetBrep.RemoveEdgeBetweenCoplanarFaces(edge, true, null);
            }

            // for valence-3 V connected to a lamina vertex
            // make the valence-3 into valence-4, then collapse the edge to valence-4 V using edge split.
            for (int k = 0; k < 4; k++)
            {
                // Assumes BoundaryEdges has at least four sides; every original boundary edge of
                // each side is handed on in order.
                foreach (IwPolyEdge edge in BoundaryEdges[k].Edges)
                {
                    FixSubsetQuadOnBoundary(edge, nonQuadFaces);
                }

            }
            foreach (IwPolyFace polyFace in SubsetBrep.GetPolyFaces())
            {
                // A face left with fewer than 4 edges gets its first lamina edge split, one extra
                // vertex per face, so a triangle becomes a quad. Faces with no lamina edge are
                // left as they are.
                if (polyFace.GetNumberOfPolyEdges() < 4)
                {

                    foreach (IwPolyEdge polyEdge in polyFace.GetPolyEdges())
                    {
                        if (polyEdge.IsLamina())
                        {
                            // The new vertex is placed by offsetting the edge's start point by the
                            // neighbouring edge's CWVector.
                            IwVector3d newPoint = polyEdge.StartPoint + polyEdge.CCWPolyEdge.CWVector;
                            SubsetBrep.MakeVertexSplitPolyEdge(polyEdge, newPoint, true, out var newEdge, out var splitVertex);
                            break;
                        }
                    }
                }
            }
            foreach (IwPolyEdge edge in SubsetBrep.GetPolyEdges())
            {
                // For each valence-3 interior vertex joined to a boundary vertex, the boundary
                // vertex, the edge, the edge's CCW neighbour and the radial's CW neighbour all
                // lose their mapping before the faces are re-split.
                if (edge.IsManifold() && edge.StartVertex.ComputeValence() == 3 && edge.EndVertex.IsLaminaVertex() )
                {
                    OrigToSubsetRel.RemoveValue(edge.EndVertex);
                    OrigToSubsetRel.RemoveValue(edge);
                    OrigToSubsetRel.RemoveValue(edge.CCWPolyEdge);
                    OrigToSubsetRel.RemoveValue(edge.Radial.CWPolyEdge);

                    // The two adjacent faces are each split from a corner to a mid-edge, and then
                    // the original shared edge is removed.
                    edge.PolyFace.MakeEdgeFromCornerToMidEdge(edge, edge.CCWPolyEdge, false,
                       out var cornerVertex, out var cornerPolyEdge, out var newPolyEdge,
                       out var newPolyLoop, out var newPolyFace, false
                       );
                    edge.Radial.PolyFace.MakeEdgeFromCornerToMidEdge(
                        edge.Radial.CCWPolyEdge, edge.Radial.CWPolyEdge, false,
                        out var rcornerVertex, out var rsplitPolyEdge, out var rnewPolyEdge,
                        out var rnewPolyLoop, out var rnewPolyFace, false
                        );

                    SubsetBrep.RemoveEdgeBetweenCoplanarFaces(edge, true, null);
                }
            }
            // Topology must be sound here, because every later step only moves points.
            SubsetBrep.VerifyTopology();
            
            if (debugCounter == 0)
            {
                Draw(1);
                Gfx.Show(false);
            }
            // Each mapped subset counterpart of an original boundary start vertex is copied onto
            // the original position, side by side. This keeps the grid's outline on the traced
            // boundary.
            foreach (IwPolyEdge edge in BoundaryEdges[0].Edges)
            {
                if (OrigToSubsetRel.GetFirst(edge.StartVertex) is IwPolyVertex startVertex)
                {
                    if (edge.StartVertex.IsBoundaryVertex())
                    {
                        startVertex.Point = edge.StartVertex.Point;
                    }
                }
            }
            foreach (IwPolyEdge edge in BoundaryEdges[1].Edges)
            {
                if (OrigToSubsetRel.GetFirst(edge.StartVertex) is IwPolyVertex startVertex)
                {
                    if (edge.StartVertex.IsBoundaryVertex())
                    {
                        startVertex.Point = edge.StartVertex.Point;
                    }
                }
            }
            foreach (IwPolyEdge edge in BoundaryEdges[2].Edges)
            {
                if (OrigToSubsetRel.GetFirst(edge.StartVertex) is IwPolyVertex startVertex)
                {
                    if (edge.StartVertex.IsBoundaryVertex())
                    {
                        startVertex.Point = edge.StartVertex.Point;
                    }
                }
            }
            foreach (IwPolyEdge edge in BoundaryEdges[3].Edges)
            {
                if (OrigToSubsetRel.GetFirst(edge.StartVertex) is IwPolyVertex startVertex)
                {
                    if (edge.StartVertex.IsBoundaryVertex())
                    {
                        startVertex.Point = edge.StartVertex.Point;
                    }
                }
            }
            // Along side 0, the vertex one step inward from each boundary edge is set to the
            // original start point plus the CW neighbour's CCWVector. This happens only if that
            // vertex is unmapped, so mapped vertices keep the positions set above.
            foreach (IwPolyEdge origBdyEdge in BoundaryEdges[0].Edges)
            {
                // The indexer result is used directly, so each original edge on the side must
                // still map to a subset edge.
                var subsetBdyEdge = (OrigToSubsetRel[origBdyEdge] as IwPolyEdge);
                var subsetAdjacentEdge1 = subsetBdyEdge.Radial.CCWPolyEdge;
                if (!OrigToSubsetRel.ContainsValue(subsetAdjacentEdge1.EndVertex))
                    subsetAdjacentEdge1.EndVertex.Point = origBdyEdge.StartPoint + origBdyEdge.CWPolyEdge.CCWVector;
            }
            // Side 1 is walked in reverse and places two inward vertices per edge. The first comes
            // from the original radial neighbour's CWVector; the second steps from the adjacent
            // edge's start along the original edge's CCWVector.
            foreach (IwPolyEdge origBdyEdge in BoundaryEdges[1].Edges.ToReverseEnumerator())
            {
                var subsetBdyEdge = (OrigToSubsetRel[origBdyEdge] as IwPolyEdge);
                var subsetAdjacentEdge1 = subsetBdyEdge.Radial.CCWPolyEdge;
                var subsetAdjacentEdge2 = subsetBdyEdge.CCWPolyEdge.Radial.CCWPolyEdge;
                var origAdjacentEdge1 = origBdyEdge.Radial.CCWPolyEdge;

                if (!OrigToSubsetRel.ContainsValue(subsetAdjacentEdge1.EndVertex))
                    subsetAdjacentEdge1.EndVertex.Point = origBdyEdge.StartPoint + origAdjacentEdge1.CWVector;

                if (!OrigToSubsetRel.ContainsValue(subsetAdjacentEdge2.EndVertex))
                    subsetAdjacentEdge2.EndVertex.Point = subsetAdjacentEdge2.StartPoint + origBdyEdge.CCWVector;
                
            }
            
            // The last edge of side 1 has corner vertices the loop did not reach. Three of them
            // are placed here by the same offset rule, again only when unmapped.
            var lastSubsetBdyEdge = OrigToSubsetRel[BoundaryEdges[1].Edges.LastElement] as IwPolyEdge;
            var lasSubsetAdjacentEdge1 = lastSubsetBdyEdge.Radial.CWPolyEdge;
            if (!OrigToSubsetRel.ContainsValue(lasSubsetAdjacentEdge1.StartVertex))
                lasSubsetAdjacentEdge1.StartVertex.Point = lastSubsetBdyEdge.EndPoint + lastSubsetBdyEdge.CCWPolyEdge.CWVector;
            var lasSubsetAdjacentEdge3 = lastSubsetBdyEdge.CCWPolyEdge.Radial.CCWPolyEdge;
            if (!OrigToSubsetRel.ContainsValue(lasSubsetAdjacentEdge3.EndVertex))
                lasSubsetAdjacentEdge3.EndVertex.Point = lasSubsetAdjacentEdge3.StartPoint + lastSubsetBdyEdge.CCWVector;
            var lasSubsetAdjacentEdge4 = lasSubsetAdjacentEdge3.Radial.CWPolyEdge.StartVertex;
            if (!OrigToSubsetRel.ContainsValue(lasSubsetAdjacentEdge4))
                lasSubsetAdjacentEdge4.Point = lasSubsetAdjacentEdge3.EndPoint + lastSubsetBdyEdge.CCWPolyEdge.CWVector;
           
            // Every vertex still unmapped is snapped to the closest point on the mesh within its
            // tolerance, so the offsets placed above act only as starting guesses. The exactUsed
            // flag is not read.
            foreach (var vertex in SubsetBrep.GetPolyVertices())
            {
                if (!OrigToSubsetRel.ContainsValue(vertex))
                {
                    bool exactUsed = false;
                    IwVector3d projectedPoint = default(IwVector3d);
                    Exec.Mesh.ClosestPoint(vertex.Point, Exec.Mesh.Tolerance, ref exactUsed, ref projectedPoint);
                    vertex.Point = projectedPoint;
                }
            }
        }

        /// <summary>
        /// Builds one row of points per edge string. Each row has one more point than it has edges.
        /// For example, strings of 5 edges give uSize 6, and 7 strings give vSize 7. Every string
        /// is expected to hold at least uSize − 1 edges.
        /// </summary>
        public void MakeSurfaceFromGrid(HashSet<IwPolyFace> nonQuadFaces)
        {
            IwTArray<IwTArray<IwPolyEdge>> polyEdgeStrings = new IwTArray<IwTArray<IwPolyEdge>>();
            IwTArray<bool> reverseString = new IwTArray<bool>();
            GetSurfaceEdgesFromSubset(polyEdgeStrings, reverseString);
            var uSize = polyEdgeStrings.FirstElement.Size + 1;
            var vSize = polyEdgeStrings.Size;
            
            
            IwVector3d[,] points = new IwVector3d[vSize, uSize];
            for (var j = 0; j < vSize; j++)
            {
                var polyEdgeString = polyEdgeStrings[j];
                var reverse = reverseString[j];
                for (var i = 0; i < uSize - 1; i++)
                {
                    var polyEdge = polyEdgeString[i];
                    // A reversed string is read from end points instead, so each row still runs in
                    // the same u direction. The last column then takes the far end of the final
                    // edge.
                    if (!reverse) 
                        points[j, i] = polyEdge.StartPoint;
                    else
                        points[j, i] = polyEdge.EndPoint;
                }

                if (!reverse) 
                    points[j, uSize - 1] = polyEdgeString.LastElement.EndPoint;
                else
                    points[j, uSize - 1] = polyEdgeString.LastElement.StartPoint;
            }

            // Called on the sampled grid before the corner overrides, so the four corners set
            // below are not passed through it.
            IwQuadWrapAreaExec.ClampKnots(points, vSize, uSize, true, true);

            SymmetryDescription symmetry = new SymmetryDescription { SymmetryType = IwSymmetryType.NoSymmetry };
            
            //Opposite Corners of Subset Brep
            IwPolyVertex startLeft = BoundaryEdges[0].Edges.FirstElement.StartVertex;
            IwPolyVertex startRight = BoundaryEdges[0].Edges.LastElement.EndVertex;
            IwPolyVertex endRight = BoundaryEdges[2].Edges.FirstElement.StartVertex;
            IwPolyVertex endLeft = BoundaryEdges[2].Edges.LastElement.EndVertex;

            // Each corner is first taken as the limit point of its subset counterpart. Where the
            // original vertex has valence 3 or 5, the limit point of the original vertex is used
            // instead.
            IwVector3d startLeftPt = IwSSExec.EvaluatePointOnLimit(OrigToSubsetRel[startLeft] as IwPolyVertex, symmetry);
            IwVector3d startRightPt = IwSSExec.EvaluatePointOnLimit(OrigToSubsetRel[startRight] as IwPolyVertex, symmetry);
            IwVector3d endRightPt = IwSSExec.EvaluatePointOnLimit(OrigToSubsetRel[endRight] as IwPolyVertex, symmetry);
            IwVector3d endLeftPt = IwSSExec.EvaluatePointOnLimit(OrigToSubsetRel[endLeft] as IwPolyVertex, symmetry);

            if (Exec.OriginalVertexValence[startLeft] == 3 || Exec.OriginalVertexValence[startLeft] == 5)
            {
                startLeftPt = IwSSExec.EvaluatePointOnLimit(startLeft, symmetry);
            }
            if (Exec.OriginalVertexValence[endLeft] == 3 || Exec.OriginalVertexValence[endLeft] == 5)
            {
                endLeftPt = IwSSExec.EvaluatePointOnLimit(endLeft, symmetry);
            }
            if (Exec.OriginalVertexValence[endRight] == 3 || Exec.OriginalVertexValence[endRight] == 5)
            {
                endRightPt = IwSSExec.EvaluatePointOnLimit(endRight, symmetry);
            }
            if (Exec.OriginalVertexValence[startRight] == 3 || Exec.OriginalVertexValence[startRight] == 5)
            {
                startRightPt = IwSSExec.EvaluatePointOnLimit(startRight, symmetry);
            }

            // The rows follow side 0's start and end, so the left corners sit in row 0 and the
            // right corners in the last row.
            points[0, 0] = startLeftPt;
            points[0, uSize - 1] = endLeftPt;
            points[vSize - 1, 0] = startRightPt;
            points[vSize - 1, uSize - 1] = endRightPt;

            // The fitted surface is stored in FinalSurface, which replaces any earlier result.
            var finalSurface = IwQuadWrapAreaExec.BuildSurface(points, vSize, uSize, Exec.BrepGeometryTolerance, true);
            FinalSurface = finalSurface;
        }

        /// <summary>
        /// Clears both outputs and then derives every row from side 0. The edge list is the edge
        /// before side 0, reached by CW, Radial, CW, then each mapped edge of side 0, then the edge
        /// after it, reached by CCW, Radial, CCW. A side of n edges therefore gives n + 2 entries,
        /// and n + 3 strings counting the reversed first one. Always reports success.
        /// </summary>
        public IwStatus GetSurfaceEdgesFromSubset(IwTArray<IwTArray<IwPolyEdge>> polyEdgeStrings, IwTArray<bool> reverseString)
        {
            polyEdgeStrings.ReSet();
            reverseString.ReSet();
            
            var boundaryC0 = BoundaryEdges[0];

            IwTArray<IwPolyEdge> cwEdges = new IwTArray<IwPolyEdge>();

            var forwardEdgeString0 = OrigToSubsetRel[boundaryC0.Edges.FirstElement] as IwPolyEdge;
            var forwardEdge = forwardEdgeString0.CWPolyEdge.Radial.CWPolyEdge;

            cwEdges.Add(forwardEdge);

            foreach (IwPolyEdge origEdge in boundaryC0.Edges)
            {
                cwEdges.Add(OrigToSubsetRel[origEdge] as IwPolyEdge);
            }
            var lastBdyEdge = OrigToSubsetRel[boundaryC0.Edges.LastElement] as IwPolyEdge;
            var backwardEdge = lastBdyEdge.CCWPolyEdge.Radial.CCWPolyEdge;
           
            cwEdges.Add(backwardEdge);
            
            IwTArray<IwPolyEdge> ccwEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge cwEdge in cwEdges)
            {
                // Crosses each edge to the neighbouring face and takes its CW neighbour, which is
                // where each non-reversed string starts.
                ccwEdges.Add(cwEdge.Radial.CWPolyEdge);
            }

            // In a quad, two CCW steps reach the opposite edge, so this string starts one row
            // beyond the first CCW edge and is marked reversed.
            var startEdge = ccwEdges.FirstElement.CCWPolyEdge.CCWPolyEdge;
            var firstString = GetEdgeStringFromSubset(startEdge, true);
            polyEdgeStrings.Add(firstString);
            reverseString.Add(true);
            for (int i = 0; i < ccwEdges.Size; i++)
            {
                IwPolyEdge ccwEdge = ccwEdges[i];
                var nextString = GetEdgeStringFromSubset(ccwEdge, false);
                polyEdgeStrings.Add(nextString);
                reverseString.Add(false);
            }

            return IwStatus.IW_SUCCESS;
            

        }

        /// <summary>
        /// Returns true as soon as any face around the vertex is in the set; a vertex with no faces
        /// gives false.
        /// </summary>
        public bool DoesVertexHaveNonQuadFaces(IwPolyVertex vertex, HashSet<IwPolyFace> nonQuadFaces)
        {
            var adjacentFaces = new IwTArray<IwPolyFace>();
            vertex.GetPolyFaces(adjacentFaces);

            foreach (var face in adjacentFaces)
            {
                if (nonQuadFaces.Contains(face))
                    return true;
            }
            return false;
        }
    }
}
