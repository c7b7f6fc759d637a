/*
 * Collects the composite faces and composite edges of the mesh-to-NURBS state and picks the mesh
 * edges that continue a given edge across a vertex. It sorts the vertices, or the points and
 * normals, of a face group into corner, edge, interior and exterior sets, and fits each composite
 * edge's curve onto a composite surface. Composite faces are reached only through
 * FaceToCompositeMap from the faces of OrigMesh. Composite edges are reached only through those
 * composite faces. GetVerticesFromFaceGroup uses the mesh's mark flags, and LiftCurvesToSurfaces
 * replaces curves on composite edges and on their radial partners.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications
{
    public partial class IwMeshToNurbs : IwAObject
    {
        /// <summary>
        /// Fills the caller's array with the composite edges of every composite face. The faces
        /// come in the order GetCompositeFaces yields them, which follows OrigMesh's face order.
        /// </summary>
        internal void GetCompositeEdges(IwTArray<IwMTNCompositeEdge> compositeEdges)
        {
            // The output is cleared first, so it holds only this call's result and nothing left
            // from earlier use.
            compositeEdges.ReSet();
            var faces = new IwTArray<IwMTNCompositeFace>();
            GetCompositeFaces(faces);
            foreach (var face in faces)
            {
                // Composite faces with no composite edge list add nothing.
                if (face.CompositeEdges != null)
                    compositeEdges.Append(face.CompositeEdges);
            }
        }

        // comp edges that share 2 comp faces
        // and whose deletion would produce a square composite face
        internal void GetSquareCompositeEdges(IwTArray<IwMTNCompositeEdge> compositeEdges)
        {
            compositeEdges.ReSet();
            var faces = new IwTArray<IwMTNCompositeFace>();
            GetCompositeFaces(faces);
            foreach (var face in faces)
            {
                if (face.CompositeEdges != null)
                {
                    foreach (var compositeEdge in face.CompositeEdges)
                    {
                        // && short-circuits, so the deletion test runs only on edges that already
                        // lie between two faces.
                        if (compositeEdge.IsCompositeEdgeBoundaryBetweenTwoFaces() && compositeEdge.WouldDeletingProduceSquareCompositeFace())
                            compositeEdges.Add(compositeEdge);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for any poly face that FaceToCompositeMap does not hold, so callers must
        /// handle null.
        /// </summary>
        internal IwMTNCompositeFace GetCompositeFaceOfFace(IwPolyFace face)
        {
            if (FaceToCompositeMap.ContainsKey(face))
                return FaceToCompositeMap[face];
            return null;
        }

        /// <summary>
        /// Wrapper that allocates a fresh array and fills it through the overload below.
        /// </summary>
        internal IwTArray<IwMTNCompositeFace> GetCompositeFaces()
        {
            var compositeFaces = new IwTArray<IwMTNCompositeFace>();
            GetCompositeFaces(compositeFaces);
            return compositeFaces;
        }

        /// <summary>
        /// Walks every poly face of OrigMesh and maps it to its composite face. Each composite face
        /// is kept once, at the position of the first mesh face that maps to it. Mesh faces with no
        /// composite face are skipped. If no face maps, the result is empty.
        /// </summary>
        internal void GetCompositeFaces(IwTArray<IwMTNCompositeFace> compositeFaces)
        {
            compositeFaces.ReSet();
            // The HashSet gives a constant-time duplicate check, because many mesh faces map to
            // the same composite face.
            var addedFaces = new HashSet<IwMTNCompositeFace>();
            var faces = new IwTArray<IwPolyFace>();
            OrigMesh.GetPolyFaces(faces);
            foreach (var face in faces)
            {
                var compositeFace = GetCompositeFaceOfFace(face);
                if (compositeFace != null && !addedFaces.Contains(compositeFace))
                {
                    compositeFaces.Add(compositeFace);
                    addedFaces.Add(compositeFace);
                }
            }
        }

        /// <summary>
        /// Builds the full deduplicated list just to count it, so it costs as much as
        /// GetCompositeFaces.
        /// </summary>
        internal int GetCompositeFacesCount()
        {
            var compositeFaces = new IwTArray<IwMTNCompositeFace>();
            GetCompositeFaces(compositeFaces);
            return compositeFaces.Size;
        }

        /// <summary>
        /// Returns true only when all three hold: the edge's start vertex has valence 4,
        /// GetPolyEdges reports exactly 8 edges there (two per unit of valence), and every one of
        /// them is manifold. Any non-manifold edge turns the result back to false and stops the
        /// scan.
        /// </summary>
        internal bool IsValence4VertexWithAllEdgesPresent(IwPolyEdge edgeOfVertex)
        {
            bool val4ValenceAndAllEdges = false;
            if (edgeOfVertex.GetStartVertexValence() == 4)
            {
                var edgesOfVertex = new IwTArray<IwPolyEdge>();
                edgeOfVertex.StartVertex.GetPolyEdges(edgesOfVertex);
                if (edgesOfVertex.Size == 8)
                {
                    val4ValenceAndAllEdges = true;
                    foreach (var polyEdge in edgesOfVertex)
                    {
                        if (!polyEdge.IsManifold())
                        {
                            val4ValenceAndAllEdges = false;
                            break;
                        }
                    }
                }
            }
            return val4ValenceAndAllEdges;
        }

        /// <summary>
        /// Picks, among the edges that start at origEdge's end vertex, the visible one with the
        /// smallest angle from ComputeEdgesAngleRelativeToSurface(origEdge, candidate). The valence
        /// test is run on the start vertex of origEdge.CCWPolyEdge. Returns null if no candidate
        /// qualifies.
        /// </summary>
        internal IwPolyEdge GetCCWExtension(IwPolyEdge origEdge)
        {
            bool val4ValenceAndAllEdges = IsValence4VertexWithAllEdgesPresent(origEdge.CCWPolyEdge);
            var vexDirection = origEdge.CCWVector;
            var ccwEdges = new IwTArray<IwPolyEdge>();
            origEdge.EndVertex.GetStartingPolyEdges(ccwEdges);
            // Large starting value, so the first qualifying candidate with an ordinary angle
            // replaces it.
            double angleOfCCWTan = 1.7976931348623158e+307;
            IwPolyEdge ccwExtensionEdge = null;
            foreach (var ccwPolyEdge in ccwEdges)
            {
                // && binds tighter than ||, so the exclusion drops either origEdge.CCWPolyEdge or
                // the edge reached through Radial, CWPolyEdge and Radial again. The null checks
                // guard that chain. The exclusion applies only in the full valence-4 case.
                if (ccwPolyEdge.IsVisible && !(val4ValenceAndAllEdges && (ccwPolyEdge == origEdge.CCWPolyEdge || origEdge.Radial != null && origEdge.Radial.CWPolyEdge.Radial != null && ccwPolyEdge == origEdge.Radial.CWPolyEdge.Radial)))
                {
                    var curDirection = ccwPolyEdge.CCWVector;
                    var angleRel = ComputeEdgesAngleRelativeToSurface(origEdge, ccwPolyEdge);
                    // In the full valence-4 case, MaxQuadExtensionAngleDeg is not applied.
                    // Otherwise a candidate must also fall under it. The strict < keeps the
                    // earlier edge on a tie.
                    if (angleRel < angleOfCCWTan && (val4ValenceAndAllEdges || angleRel < MaxQuadExtensionAngleDeg))
                    {
                        angleOfCCWTan = angleRel;
                        ccwExtensionEdge = ccwPolyEdge;
                    }
                }
            }
            return ccwExtensionEdge;
        }

        /// <summary>
        /// Mirror of GetCCWExtension at origEdge's start vertex. Candidates are edges of that
        /// vertex that do not themselves start there. The angle is measured with the candidate
        /// first and origEdge second, so it is taken from the candidate leading into origEdge. The
        /// valence test uses origEdge's own start vertex.
        /// </summary>
        internal IwPolyEdge GetCWExtension(IwPolyEdge origEdge)
        {
            bool val4ValenceAndAllEdges = IsValence4VertexWithAllEdgesPresent(origEdge);
            var ccwDir = origEdge.CCWVector;
            var edges = new IwTArray<IwPolyEdge>();
            origEdge.StartVertex.GetPolyEdges(edges);
            double angleOfCWTan = 1.7976931348623158e+307;
            IwPolyEdge cwExtensionEdge = null;
            foreach (var cwEdge in edges)
            {
                // Same precedence as in GetCCWExtension: && binds before ||. The exclusions here
                // are origEdge.CWPolyEdge and the edge reached through Radial, CCWPolyEdge and
                // Radial.
                if (cwEdge.IsVisible && cwEdge.StartVertex != origEdge.StartVertex && !(val4ValenceAndAllEdges && (cwEdge == origEdge.CWPolyEdge || origEdge.Radial != null && origEdge.Radial.CCWPolyEdge.Radial != null && cwEdge == origEdge.Radial.CCWPolyEdge.Radial)))
                {
                    var curDirection = cwEdge.CCWVector;
                    var angleRel = ComputeEdgesAngleRelativeToSurface(cwEdge, origEdge);
                    if (angleRel < angleOfCWTan && (val4ValenceAndAllEdges || angleRel < MaxQuadExtensionAngleDeg))
                    {
                        angleOfCWTan = angleRel;
                        cwExtensionEdge = cwEdge;
                    }
                }
            }
            return cwExtensionEdge;
        }

        /// <summary>
        /// Needs the valence attribute of origEdge's start vertex to be exactly 4. It then walks
        /// the fan around that vertex, starting at origEdge.CWPolyEdge and stepping to each edge's
        /// Radial and then that radial's CWPolyEdge. Visible edges are counted along the way, and
        /// the second visible one is returned. For example, if origEdge.CWPolyEdge is visible it
        /// counts as 1, and the next visible edge in the walk is returned.
        /// </summary>
        internal IwPolyEdge GetCWExtensionOnOrig(IwPolyEdge origEdge)
        {
            if (ExtensionMethodsMeshToNurbs.Attr(origEdge.StartVertex).valence != 4)
                return null;
            var cwExtEdge = origEdge.CWPolyEdge;
            int edgeCnt = 0;
            bool bFound = false;
            while (!bFound)
            {
                if (cwExtEdge.IsVisible)
                    edgeCnt++;
                if (edgeCnt == 2)
                    return cwExtEdge;
                var cwRadial = cwExtEdge.Radial;
                // Coming back to origEdge means the whole fan was walked without finding two
                // visible edges, so null is returned after the loop.
                if (cwRadial == origEdge)
                {
                    bFound = true;
                    break;
                }
                else if (cwRadial == null)
                    return null;
                cwExtEdge = cwRadial.CWPolyEdge;
                if (cwExtEdge == origEdge)
                {
                    bFound = true;
                    break;
                }
                else if (cwExtEdge == null)
                    break;
            }
            return null;
        }

        /// <summary>
        /// Mirror of GetCWExtensionOnOrig at origEdge's end vertex. It starts from CCWPolyEdge and
        /// steps through each radial's CCWPolyEdge. The second visible edge is returned, or null
        /// when the walk closes on origEdge or hits a missing link.
        /// </summary>
        internal IwPolyEdge GetCCWExtensionOnOrig(IwPolyEdge origEdge)
        {
            if (ExtensionMethodsMeshToNurbs.Attr(origEdge.EndVertex).valence != 4)
                return null;
            var cwExtEdge = origEdge.CCWPolyEdge;
            int edgeCnt = 0;
            bool bFound = false;
            while (!bFound)
            {
                if (cwExtEdge.IsVisible)
                    edgeCnt++;
                if (edgeCnt == 2)
                    return cwExtEdge;
                var cwRadial = cwExtEdge.Radial;
                if (cwRadial == origEdge)
                {
                    bFound = true;
                    break;
                }
                else if (cwRadial == null)
                    return null;
                cwExtEdge = cwRadial.CCWPolyEdge;
                if (cwExtEdge == origEdge)
                {
                    bFound = true;
                    break;
                }
                else if (cwExtEdge == null)
                    break;
            }
            return null;
        }

        /// <summary>
        /// Sorts the vertices of a face group. The first pass puts every vertex of the group's
        /// faces into either cornerVertices or edgeVertices, depending on WillBeBrepVertex, and
        /// gathers the composite edges the group touches. The second pass marks the vertices on
        /// those composite edges. Group vertices not marked by that pass go to interiorVertices.
        /// Then vertices of the ring-expansion faces that are still unmarked go to
        /// optExteriorVertices.
        /// </summary>
        internal void GetVerticesFromFaceGroup(
            IwTArray<IwPolyFace> faceGroup,
            int expansionRings,
            IwTArray<IwPolyVertex> cornerVertices,
            IwTArray<IwPolyVertex> edgeVertices,
            IwTArray<IwPolyVertex> interiorVertices,
            IwTArray<IwPolyVertex> optExteriorVertices)
        {
            cornerVertices.ReSet();
            edgeVertices.ReSet();
            interiorVertices.ReSet();
            if (optExteriorVertices != null)
                optExteriorVertices.ReSet();
            var compositeEdges = new IwTArray<IwMTNCompositeEdge>();
            var exteriorFaces = new IwTArray<IwPolyFace>();
            // With expansionRings of 0 or less, exteriorFaces stays empty, and the exterior pass
            // at the end adds nothing.
            if (expansionRings > 0)
                FaceGroupRingExpansion(faceGroup, expansionRings, 70.0, 1.0, exteriorFaces);
            var outerEdges = new IwTArray<IwPolyEdge>();
            // The first marking pass ensures each vertex is classed as corner or edge only once,
            // even though it is the start of an edge in several faces.
            OrigMesh.NewMark();
            foreach (var face in faceGroup)
            {
                face.GetPolyEdges(outerEdges);
                foreach (var outerEdge in outerEdges)
                {
                    var polyEdge = outerEdge;
                    if (polyEdge != null)
                    {
                        var compEdge = polyEdge.GetMTNCompositeEdge();
                        if (compEdge != null)
                            compositeEdges.AddUnique(compEdge);
                        var vertex = outerEdge.StartVertex;
                        if (!vertex.IsMarked())
                        {
                            vertex.Mark();
                            if (WillBeBrepVertex(polyEdge.StartVertex))
                                cornerVertices.Add(vertex);
                            else
                                edgeVertices.Add(vertex);
                        }
                    }
                }
            }
            // NewMark is called again before the second pass, so the composite-edge vertices can
            // be marked afresh for the interior test.
            OrigMesh.NewMark();
            var edges = new IwTArray<IwPolyEdge>();
            foreach (var curMTNCompEdge in compositeEdges)
            {
                curMTNCompEdge.GetOriginalPolyEdges(edges);
                foreach (var edge in edges)
                {
                    edge.StartVertex.Mark();
                    edge.EndVertex.Mark();
                }
            }
            // Every group vertex is marked once this loop ends, either here or by the
            // composite-edge pass. That is why the exterior pass below never picks up a group
            // vertex.
            foreach (var face in faceGroup)
            {
                face.GetPolyEdges(outerEdges);
                foreach (var outerEdge in outerEdges)
                {
                    var vertex = outerEdge.StartVertex;
                    if (!vertex.IsMarked())
                    {
                        vertex.Mark();
                        interiorVertices.Add(vertex);
                    }
                }
            }
            // Vertices are still marked when optExteriorVertices is null, but nothing is recorded.
            foreach (var face in exteriorFaces)
            {
                face.GetPolyEdges(outerEdges);
                foreach (var outerEdge in outerEdges)
                {
                    var vertex = outerEdge.StartVertex;
                    if (!vertex.IsMarked())
                    {
                        vertex.Mark();
                        if (optExteriorVertices != null)
                            optExteriorVertices.Add(vertex);
                    }
                }
            }
        }

        /// <summary>
        /// Counts the distinct composite edges among the edges leaving origVert, and reports a
        /// corner once two are found. A composite edge and its radial partner count as one, because
        /// the radial is put in the set when its partner is seen. For example, if the two boundary
        /// edges leaving a vertex belong to composite edge A and to A's radial, the count stays at
        /// 1 and the vertex is not a corner. If they belong to two unrelated composite edges, the
        /// count reaches 2.
        /// </summary>
        internal bool WillBeCornerVertexByCheckingCompositeEdges(IwPolyVertex origVert)
        {
            bool willBeCornerVertex = false;
            var compositeMeshEdges = new HashSet<IwMTNCompositeEdge>();
            var edgesStartingAtVertex = new IwTArray<IwPolyEdge>();
            origVert.GetStartingPolyEdges(edgesStartingAtVertex);
            int compositeEdgeCnt = 0;
            foreach (var curEdge in edgesStartingAtVertex)
            {
                var compMeshEdge = curEdge.GetMTNCompositeEdge();
                if (compMeshEdge != null && !compositeMeshEdges.Contains(compMeshEdge))
                {
                    var radialEdge = compMeshEdge.GetRadialCompositeEdge();
                    compositeMeshEdges.Add(compMeshEdge);
                    compositeEdgeCnt++;
                    if (radialEdge != null && !compositeMeshEdges.Contains(radialEdge))
                        compositeMeshEdges.Add(radialEdge);
                    if (compositeEdgeCnt >= 2)
                    {
                        willBeCornerVertex = true;
                        break;
                    }
                }
            }
            return willBeCornerVertex;
        }

        /// <summary>
        /// Point-and-normal version of the face group split. The first pass gathers the composite
        /// edges the group touches. Start vertices on those edges that pass the corner test go to
        /// the corner lists, or to the edge lists when they are T vertices. The second pass takes
        /// every vertex along those composite edges' mesh edges. The third pass adds the remaining
        /// group vertices whose valence attribute is not 3. The last pass handles the
        /// ring-expansion faces.
        /// </summary>
        internal void GetCurvesAndPointsFromFaceGroup2(
            IwTArray<IwPolyFace> faceGroup,
            int expansionRings,
            IwTArray<IwMTNCompositeEdge> compositeEdges,
            IwTArray<IwVector3d> cornerPoints,
            IwTArray<IwVector3d> cornerNormals,
            IwTArray<IwVector3d> edgePoints,
            IwTArray<IwVector3d> edgeNormals,
            IwTArray<IwVector3d> interiorPoints,
            IwTArray<IwVector3d> interiorNormals,
            IwTArray<IwVector3d> optExteriorPoints,
            IwTArray<IwVector3d> optExteriorNormals,
            bool skipCreaseEdgeCornerNormal = false)
        {
            compositeEdges.ReSet();
            cornerPoints.ReSet();
            cornerNormals.ReSet();
            edgePoints.ReSet();
            edgeNormals.ReSet();
            interiorPoints.ReSet();
            interiorNormals.ReSet();
            if (optExteriorPoints != null)
                optExteriorPoints.ReSet();
            if (optExteriorNormals != null)
                optExteriorNormals.ReSet();
            var exteriorFaces = new IwTArray<IwPolyFace>();
            // With expansionRings of 0 or less, exteriorFaces stays empty and the final pass adds
            // nothing.
            if (expansionRings > 0)
                FaceGroupRingExpansion(faceGroup, expansionRings, 70.0, 0.6, exteriorFaces);
            var edges = new IwTArray<IwPolyEdge>();
            var addedCornerVertices = new HashSet<IwPolyVertex>();
            foreach (var face in faceGroup)
            {
                face.GetPolyEdges(edges);
                foreach (var outerEdge in edges)
                {
                    var polyEdge = outerEdge;
                    if (polyEdge != null)
                    {
                        var mtnEdge = polyEdge.GetMTNCompositeEdge();
                        if (mtnEdge != null)
                        {
                            compositeEdges.AddUnique(mtnEdge);
                            var vertex = outerEdge.StartVertex;
                            // addedCornerVertices ensures each vertex gets the corner test once.
                            // It is separate from addedVertices below, so a corner vertex is
                            // emitted again in the composite-edge pass.
                            if (!addedCornerVertices.Contains(vertex))
                            {
                                addedCornerVertices.Add(vertex);
                                if (WillBeCornerVertexByCheckingCompositeEdges(polyEdge.StartVertex))
                                {
                                    // A corner vertex that is a T vertex goes to the edge lists
                                    // instead of the corner lists. Non-T corners take the continue
                                    // and skip the edge-list branch.
                                    if (!polyEdge.StartVertex.IsTVertex())
                                    {
                                        cornerNormals.Add(ExtensionMethodsMeshToNurbs.Attr(outerEdge).startVertexNormal);
                                        cornerPoints.Add(vertex.Point);
                                        continue;
                                    }
                                    edgePoints.Add(vertex.Point);
                                    edgeNormals.Add(ExtensionMethodsMeshToNurbs.Attr(outerEdge).startVertexNormal);
                                }
                            }
                        }
                    }
                }
            }
            var addedVertices = new HashSet<IwPolyVertex>();
            var originalMeshEdges = new IwTArray<IwPolyEdge>();
            foreach (var curMTNCompEdge in compositeEdges)
            {
                curMTNCompEdge.GetOriginalPolyEdges(originalMeshEdges);
                foreach (var meshEdge in originalMeshEdges)
                {
                    if (!addedVertices.Contains(meshEdge.StartVertex))
                    {
                        // When optExteriorPoints is given, vertices on the composite edges go
                        // there, without a normal. Otherwise they go to the interior lists with a
                        // normal.
                        if (optExteriorPoints != null)
                            optExteriorPoints.Add(meshEdge.StartPoint);
                        else
                        {
                            interiorPoints.Add(meshEdge.StartPoint);
                            interiorNormals.Add(ExtensionMethodsMeshToNurbs.Attr(meshEdge).startVertexNormal);
                        }
                        addedVertices.Add(meshEdge.StartVertex);
                    }
                    if (!addedVertices.Contains(meshEdge.EndVertex))
                    {
                        if (optExteriorPoints != null)
                            optExteriorPoints.Add(meshEdge.EndPoint);
                        else
                        {
                            interiorPoints.Add(meshEdge.EndPoint);
                            // An end vertex's normal comes from ComputeAverageNormal, while a
                            // start vertex's normal comes from the edge attribute's
                            // startVertexNormal.
                            interiorNormals.Add(meshEdge.EndVertex.ComputeAverageNormal(true));
                        }
                        addedVertices.Add(meshEdge.EndVertex);
                    }
                }
            }
            foreach (var face in faceGroup)
            {
                face.GetPolyEdges(edges);
                foreach (var outerEdge in edges)
                {
                    var vertex = outerEdge.StartVertex;
                    // Group vertices already taken from the composite edges are skipped, and so
                    // are those whose valence attribute is 3.
                    if (!addedVertices.Contains(vertex) && ExtensionMethodsMeshToNurbs.Attr(vertex).valence != 3)
                    {
                        addedVertices.Add(vertex);
                        interiorPoints.Add(vertex.Point);
                        interiorNormals.Add(ExtensionMethodsMeshToNurbs.Attr(outerEdge).startVertexNormal);
                    }
                }
            }
            // Vertices already emitted by any earlier pass are skipped. Points and normals are
            // added only to the optional lists that are non-null.
            foreach (var face in exteriorFaces)
            {
                face.GetPolyEdges(edges);
                foreach (var outerEdge in edges)
                {
                    var vertex = outerEdge.StartVertex;
                    if (addedVertices.Contains(vertex))
                        continue;
                    addedVertices.Add(vertex);
                    if (optExteriorPoints != null)
                        optExteriorPoints.Add(vertex.Point);
                    if (optExteriorNormals != null)
                        optExteriorNormals.Add(ExtensionMethodsMeshToNurbs.Attr(outerEdge).startVertexNormal);
                }
            }
        }

        /// <summary>
        /// For each composite edge that has no UV curve yet, it drops the edge's 3D curve onto the
        /// surface of its own composite face and lifts it back. It does the same on the surface of
        /// the composite face across the edge. For each, the endpoint error is the sum of the
        /// distances between the original and lifted ends. For example, ends (0,0,0) and (10,0,0)
        /// lifted to (0,0,0.01) and (10,0.02,0) give an error of 0.03. The better fit becomes the
        /// edge's curve, UV curve and tangent surface.
        /// </summary>
        internal void LiftCurvesToSurfaces()
        {
            var compositeEdges = new IwTArray<IwMTNCompositeEdge>();
            GetCompositeEdges(compositeEdges);
            int edgeCnt = 0;
            var edgeCount = compositeEdges.Size;
            GC.Collect();
            foreach (var curEdge in compositeEdges)
            {
                // edgeCnt is tested before it is incremented, so GC.Collect runs when edgeCnt is
                // 0, 100, 200 and so on, on top of the collection before the loop.
                if (edgeCnt % 100 == 0)
                    GC.Collect();
                edgeCnt++;
                if (curEdge.UVCurveOfTanSurf == null)
                {
                    var curRadialEdge = curEdge.GetRadialCompositeEdge();
                    var faceEdge = curEdge.GetFirstPolyEdge();
                    var origPolyEdge = faceEdge.Radial;
                    var curFace = faceEdge.PolyFace;
                    var curComposite = GetCompositeFaceOfFace(curFace);
                    IwMTNCompositeFace radialComposite = null;
                    // A null Radial means the edge has no neighbouring face. radialComposite then
                    // stays null and only the edge's own surface is tried.
                    if (origPolyEdge != null)
                    {
                        var tmpPolyFace = origPolyEdge.PolyFace;
                        radialComposite = GetCompositeFaceOfFace(tmpPolyFace);
                    }
                    var curSurf = curComposite.Surface;
                    IwCurve liftedCurve = null;
                    IwCurve trimCurve = null;
                    if (curSurf != null)
                    {
                        // In this mode, the edge curve is replaced by a straight segment between
                        // its current ends before it is dropped onto the surface.
                        if (AlwaysApproximateEdges && ProcessingTriangles)
                        {
                            curEdge.Curve.GetEnds(out var start1, out var end1);
                            IwCurve.CreateLineSegment(3, false, start1, end1, out var lineSegment);
                            if (lineSegment != null)
                            {
                                curEdge.Curve.Dispose();
                                curEdge.Curve = lineSegment;
                            }
                        }
                        curSurf.DropCurve(curEdge.Curve, BrepGeometryTolerance, out trimCurve);
                    }
                    double UVtol = 0.0;
                    curEdge.Curve.GetEnds(out var curCool, out var curCoor);
                    // Large starting errors, so a side that fails to drop or lift never wins on
                    // error.
                    double trimErr1 = 1.7976931348623158e+307;
                    double trimErr2 = 1.7976931348623158e+307;
                    if (trimCurve != null)
                    {
                        curSurf.LiftCurve(trimCurve, BrepGeometryTolerance, out UVtol, out liftedCurve);
                        liftedCurve.GetEnds(out var liftedCoor, out var liftedCoor2);
                        trimErr1 = curCool.DistanceBetween(liftedCoor) + curCoor.DistanceBetween(liftedCoor2);
                    }
                    IwCurve radialLiftedCurve = null;
                    IwCurve radialTrimCurve = null;
                    double minUVTol = 0.0;
                    if (radialComposite != null && radialComposite.Surface != null)
                    {
                        radialComposite.Surface.DropCurve(curEdge.Curve, BrepGeometryTolerance, out radialTrimCurve);
                        if (radialTrimCurve != null)
                        {
                            radialComposite.Surface.LiftCurve(radialTrimCurve, BrepGeometryTolerance, out UVtol, out radialLiftedCurve);
                            radialLiftedCurve.GetEnds(out var oppLiftedCoor, out var oppLiftedCoor2);
                            trimErr2 = curCool.DistanceBetween(oppLiftedCoor) + curCoor.DistanceBetween(oppLiftedCoor2);
                        }
                    }
                    // && binds tighter than ||. The radial side wins if its error is smaller while
                    // UVtol is above minUVTol (which stays 0), or if the own side produced no
                    // lifted curve. UVtol holds the value from the last LiftCurve call that ran.
                    if (trimErr2 < trimErr1 && minUVTol < UVtol || liftedCurve == null)
                    {
                        // The losing side's curves are disposed here or in the else branch, so
                        // only the chosen pair remains.
                        liftedCurve?.Dispose();
                        trimCurve?.Dispose();
                        liftedCurve = radialLiftedCurve;
                        trimCurve = radialTrimCurve;
                        curSurf = radialComposite?.Surface;
                    }
                    else
                    {
                        radialLiftedCurve?.Dispose();
                        radialTrimCurve?.Dispose();
                    }
                    // If neither side produced both curves, the edge keeps its original curve and
                    // still has no UV curve.
                    if (liftedCurve != null && trimCurve != null)
                    {
                        curEdge.Curve.Dispose();
                        curEdge.Curve = liftedCurve;
                        curEdge.UVCurveOfTanSurf = trimCurve;
                        curEdge.TangentSurface = curSurf;
                        // The radial composite edge gets reversed copies on the same surface. When
                        // the copied UV curve is an IwBSplineCurve, that edge then has a UV curve,
                        // and the loop skips it if it comes to it later.
                        if (curRadialEdge != null)
                        {
                            curRadialEdge.Curve.Dispose();
                            liftedCurve.Copy(out var tmpCurve);
                            tmpCurve.ReverseParameterization();
                            curRadialEdge.Curve = tmpCurve;
                            trimCurve.Copy(out var tmpCurve2);
                            tmpCurve2.ReverseParameterization();
                            curRadialEdge.UVCurveOfTanSurf = tmpCurve2 as IwBSplineCurve;
                            curRadialEdge.TangentSurface = curSurf;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fits a circle to the points within half of BrepGeometryTolerance, and returns null if
        /// the fit fails. Otherwise it returns an arc from angle 0, along filletXAxis, to
        /// filletEndAngleRad, in the plane of the fitted X and Y axes.
        /// </summary>
        internal IwBSplineCurve MakeCircleArcFromPoints(IwTArray<IwVector3d> points)
        {
            IwGeometryUtilities.CircleArcFromPoints(points, BrepGeometryTolerance / 2.0, out var isSuccessfulCircle, out var filletCenter, out var filletXAxis, out var filletYAxis, out var filletRadius, out var filletEndAngleRad);
            if (!isSuccessfulCircle)
                return null;
            var axis2Placement = new IwAxis2Placement(filletCenter, filletXAxis, filletYAxis);
            IwBSplineCurve.CreateCircleSegment(3, axis2Placement, filletRadius, 0.0, filletEndAngleRad, IwNurbCircleParam.Quadric, out var circleArc);
            return circleArc;
        }

        /// <summary>
        /// The mid tangent is the sum of the two chords, each divided by its squared length. That
        /// is each unit chord direction weighted by the inverse of its length, so the shorter chord
        /// dominates. The start and end tangents are the mid tangent turned 180 degrees about the
        /// first and second chord directions. The three points must be distinct, because each chord
        /// is divided by its squared length.
        /// </summary>
        internal static void ComputeInterpolationTangents(
          IwVector3d startPoint,
          IwVector3d midPoint,
          IwVector3d endPoint,
          out IwVector3d startTangent,
          out IwVector3d midTangent,
          out IwVector3d endTangent)
        {
            var curChordUnNormal = midPoint - startPoint;
            var chordALengthSquared = curChordUnNormal.LengthSquared();
            var nextChordUnNormal = endPoint - midPoint;
            var lengthSquared = nextChordUnNormal.LengthSquared();
            // For example, points (0,0,0), (1,0,0) and (1,2,0) give (1,0,0)/1 + (0,2,0)/4 =
            // (1,0.5,0). That unitizes to about (0.894,0.447,0).
            midTangent = curChordUnNormal / chordALengthSquared + nextChordUnNormal / lengthSquared;
            midTangent.Unitize();
            IwAxis2Placement axis2Placement = new IwAxis2Placement(false);
            // The chords are unitized only after midTangent is built. Doing it earlier would
            // change the length weighting above.
            curChordUnNormal.Unitize();
            axis2Placement.RotateAboutAxisAtPointDegrees(180.0, midPoint, curChordUnNormal);
            // Continuing the example, turning 180 degrees about (1,0,0) gives a start tangent of
            // (0.894,-0.447,0). Turning about (0,1,0) below gives an end tangent of
            // (-0.894,0.447,0).
            startTangent = axis2Placement.TransformVector(midTangent);
            axis2Placement = new IwAxis2Placement(false);
            nextChordUnNormal.Unitize();
            axis2Placement.RotateAboutAxisAtPointDegrees(180.0, midPoint, nextChordUnNormal);
            endTangent = axis2Placement.TransformVector(midTangent);
        }

        /// <summary>
        /// Replaces each vector in place by the constraint's projection at the point with the same
        /// index. vectors must have at least points.Size entries. A null constraint leaves the
        /// vectors as they are.
        /// </summary>
        internal static void ProjectVectorsToConstraint(BrepConstraintAttribute constraint, IwTArray<IwVector3d> points, IwTArray<IwVector3d> vectors)
        {
            if (constraint == null)
                return;
            for (var index = 0; index < points.Size; ++index)
            {
                IwVector3d projectedVector = constraint.ProjectVector(null, points[index], vectors[index], false);
                vectors[index] = projectedVector;
            }
        }

        /// <summary>
        /// Succeeds only when the vertex has a BrepConstraintAttribute under id 325 and the edge
        /// has none. The constraint must also yield a surface and uv for the vertex point along
        /// guideVec, and the projected vector must not be near zero. On each earlier false return,
        /// projected is still IwVector3d.Zero.
        /// </summary>
        internal bool HasTangentFromConstraint(
          IwPolyVertex vertex,
          IwPolyEdge edge,
          IwVector3d guideVec,
          out IwVector3d projected)
        {
            projected = IwVector3d.Zero;
            BrepConstraintAttribute vertexConstraint = vertex.FindAttribute(325) as BrepConstraintAttribute;
            if (vertexConstraint == null || edge.FindAttribute(325) is BrepConstraintAttribute)
                return false;
            if (!vertexConstraint.CanProjectPointToGetUV(vertex.Point, guideVec, out var _, out var srf, out var uv))
                return false;
            srf.Evaluate1stDerivatives(uv, true, true, out var _, out var pVDerivs, out var pUDerivs);
            // When the vertex is the edge's end, the guide is flipped so it points away from the
            // vertex for the projection. The result is flipped back below, so it follows the
            // edge's own direction.
            if (edge.EndVertex == vertex)
                guideVec = -guideVec;
            IwVector3d projectedVector = vertexConstraint.ProjectOneOffVector(0, vertex, edge, vertex.Point, guideVec, guideVec);
            if (edge.EndVertex == vertex)
                projectedVector = -projectedVector;
            projected = projectedVector;
            // A squared length under 1e-24 counts as no tangent, although projected keeps that
            // tiny vector.
            if (projected.LengthSquared() < 0.000000000000000000000001)
                return false;
            return true;
        }
    }
}
