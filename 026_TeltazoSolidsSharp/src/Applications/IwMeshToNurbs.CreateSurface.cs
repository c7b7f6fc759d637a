/*
 * Fits NURBS surfaces to groups of mesh faces and rebuilds nearly flat composite faces as planar
 * B-rep faces. Face groups are gathered by flood fills over the original mesh, either across
 * smooth edges or across faces whose composite face is not frozen.
 * CreateFittedSurfaceFromFaceGroup loads a surface fitter with sampled points and normals, turns
 * each composite edge into blend-section and position-curve constraints, then fits and retries
 * when the result grows far past its constraints. MakePlanarFaces swaps qualifying faces in the
 * B-rep for trimmed planes, sews FinalBrep and merges faces across edges that BrepTags allows to
 * combine, moving the tags onto the surviving face. The angle helpers measure turns between edges
 * at a vertex, using the vertex normal to give a sign or a projection plane.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications;

public partial class IwMeshToNurbs
{
    //------------------------------
    internal void CollectAdjacentUnfrozenFaces(
        IwPolyFace startFace,
        IwTArray<IwPolyFace> adjacentFaces,
        HashSet<IwPolyFace> globalUsedFaceHash
    )
    {
        // Visited set local to this walk; the dictionary maps each face to itself and is only used
        // for key lookups.
        Dictionary<IwPolyFace, IwPolyFace> usedFaceHash = new();
        adjacentFaces.ReSet();
        IwTArray<IwPolyFace> list = new();
        list.Add(startFace);
        usedFaceHash.Add(startFace, startFace);
        IwTArray<IwPolyFace> adjacentFacesArray = new();
        // The start face always heads the result, even when it is frozen or already in
        // globalUsedFaceHash; only the faces reached from it are filtered.
        adjacentFaces.Add(startFace);

        // Taking the last element each time makes this a depth-first walk over face adjacency.
        while (list.Size > 0)
        {
            IwPolyFace face = list.LastElement;
            list.RemoveLast();
            IwMTNCompositeFace? cf = GetCompositeFaceOfFace(face);
            cf?.Dispose();
            face.GetAdjacentPolyFaces(false, 0.0, adjacentFacesArray, null);

            foreach (IwPolyFace f in adjacentFacesArray)
            {
                IwMTNCompositeFace? f_cf = GetCompositeFaceOfFace(f);
                // A frozen composite face blocks the walk: its faces are neither returned nor
                // expanded.
                if (f_cf != null && f_cf.Frozen)
                {
                    continue;
                }

                // Faces claimed by globalUsedFaceHash are skipped, but this method never adds to
                // that set, so the caller must record the returned faces there to keep groups
                // disjoint.
                if (usedFaceHash.ContainsKey(f) || globalUsedFaceHash.Contains(f))
                {
                    continue;
                }

                // Faces are marked when queued, not when popped, so a face reached from several
                // neighbours is queued and returned once.
                usedFaceHash.Add(f, f);
                list.Add(f);
                adjacentFaces.Add(f);
            }
        }
    }
    //------------------------------
    private void SelectCurveFromNewBlendSection(
        IwMTNCompositeEdge ce,
        IwBlendSection newBlendSection
    )
    {
        // The blend section keeps its own curve; the copy is what the edge takes ownership of.
        newBlendSection.Curve3D.Copy(out IwCurve newCrv);
        if (ce.Curve != null)
        {
            ce.Curve.GetEnds(out IwVector3d oldStart, out IwVector3d oldEnd);
            newCrv.GetEnds(out IwVector3d newStart, out IwVector3d newEnd);

            // Aligns the new curve with the old one: with old ends (0,0,0) and (10,0,0) and a new
            // start at (9.9,0,0), the distance to the old end is 0.1 against 9.9 to the old start,
            // so the new curve is reversed.
            if (newStart.DistanceBetween(oldEnd) < newStart.DistanceBetween(oldStart))
            {
                newCrv.ReverseParameterization();
            }

            // The edge owns its curve, so the old one is disposed before the copy takes its place.
            ce.Curve.Dispose();
            ce.Curve = newCrv;
        }
    }
    //------------------------------
    private void PutNewBlendConstraintIntoSurfaceFitting(
        IwSurfaceFitting fitter,
        IwTArray<IwBlendSection> blendSecs,
        IwTArray<IwContinuityType> blendTypes,
        IwTArray<IwCurve> positionCrvs
    )
    {
        // Only the first stored position curve is checked for null; later entries are not tested.
        fitter.positionCurves.Append(positionCrvs);
        if (fitter.positionCurves.Size > 0 && fitter.positionCurves[0] == null)
        {
            IwAssert.Fails();
        }

        // Sections and continuity types are appended in the same call, so they stay index-paired
        // whenever the two input arrays have the same length.
        fitter.blendSections.Append(blendSecs);
        fitter.blendContinuities.Append(blendTypes);
    }
    //------------------------------
    internal IwSurface? CreateFittedSurfaceFromFaceGroup(
        IwSurface initialSurface,
        IwSurface? pointSurface,
        bool makeBlendCorner,
        IwTArray<IwPolyFace> faceGroup,
        IwTArray<IwBSplineCurve>? optInteriorCurves,
        out bool selfIntersectingSurface,
        bool containedHighValence = false
    )
    {
        selfIntersectingSurface = false;
        IwTArray<IwMTNCompositeEdge> canonEdges = new();
        int numExpansionRings = 0;
        // Extra rings of faces around the group are sampled only in approximation mode; otherwise
        // just the group itself is used.
        if (AlwaysApproximateEdges)
        {
            numExpansionRings = NumFaceExpansionRings;
        }

        IwSurfaceFitting fitter = new();
        // Fills canonEdges with the group's composite edges and loads the fitter's corner, edge,
        // interior and exterior points with their normals, which are the point constraints for
        // every fit below.
        GetCurvesAndPointsFromFaceGroup2(
            faceGroup,
            numExpansionRings,
            canonEdges,
            fitter.cornerPoints,
            fitter.cornerNormals,
            fitter.edgePoints,
            fitter.edgeNormals,
            fitter.interiorPoints,
            fitter.interiorNormals,
            fitter.exteriorPoints,
            fitter.exteriorNormals,
            true
        );
        IwTArray<IwCurve> positionCurves = new();
        IwTArray<IwContinuityType> contTypes = new();
        IwTArray<IwMTNCompositeEdge> processedEdges = new();
        IwTArray<IwBlendSection> leftoverBlendSections = new();
        IwTArray<IwPolyEdge> origPolyEdges = new();
        HashSet<IwMTNCompositeEdge> acceptedEdgeHash = new();
        HashSet<IwPolyVertex> handledVertexHash = new();

        foreach (IwMTNCompositeEdge curEdge in canonEdges)
        {
            // In approximation mode, outside the BuildSurfacesForFaces phase, edges are accepted
            // without adding any curve constraint, so the fit rests on the sampled points alone.
            if (AlwaysApproximateEdges && BuildPhase != IwMTNBuildPhase.BuildSurfacesForFaces)
            {
                _ = acceptedEdgeHash.Add(curEdge);
                continue;
            }

            curEdge.GetOriginalPolyEdges(origPolyEdges);

            _ = curEdge.GetCompositeFace();
            IwMTNCompositeEdge otherHalf = curEdge.GetRadialCompositeEdge();
            // processedEdges lists only edges handled in this call; when an edge's radial half is
            // already there, that pair has added its constraints once and this half adds none.
            if (otherHalf != null && processedEdges.FindElement(otherHalf, out int pos))
            {
                _ = acceptedEdgeHash.Add(curEdge);
                continue;
            }

            processedEdges.Add(curEdge);
            // ProcessingTriangles is cleared while blend sections are built and set again only
            // when an edge gets as far as adding its constraints.
            ProcessingTriangles = false;
            if (curEdge.EdgeType != IwCompositeEdgeType.Border)
            {
                curEdge.CreateAdjacentBlendSections(
                    leftoverBlendSections,
                    contTypes,
                    positionCurves
                );
                // The edge is dropped only when neither the blend sections nor the position curves
                // number exactly one; either count being one is enough to go on.
                if (leftoverBlendSections.Size != 1 && positionCurves.Size != 1)
                {
                    continue;
                }
            }
            else
            {
                // Border edges build their sections from the edges themselves, and their end
                // vertices are recorded so the corner pass below can tell which vertices this pass
                // has handled.
                if (!curEdge.CreateBlendSectionsFromEdges(leftoverBlendSections, contTypes))
                {
                    continue;
                }

                IwPolyVertex? startVertex = curEdge.GetStartPolyVertex();
                IwPolyVertex? endVertex = curEdge.GetEndPolyVertex();
                if (startVertex != null && !handledVertexHash.Contains(startVertex))
                {
                    _ = handledVertexHash.Add(startVertex);
                }

                if (endVertex != null && !handledVertexHash.Contains(endVertex))
                {
                    _ = handledVertexHash.Add(endVertex);
                }
            }

            ProcessingTriangles = true;
            // The first new blend section supplies the edge's replacement curve, before the
            // sections are handed to the fitter. An edge with only a position curve has none.
            if (leftoverBlendSections.Size > 0)
            {
                SelectCurveFromNewBlendSection(curEdge, leftoverBlendSections[0]);
            }
            PutNewBlendConstraintIntoSurfaceFitting(
                fitter,
                leftoverBlendSections,
                contTypes,
                positionCurves
            );

            _ = acceptedEdgeHash.Add(curEdge);
        }

        int numCornersUnHandled = 0;
        // Second pass over border edges only, adding corner blends built from touching vertices,
        // with handledVertexHash from the first pass passed in.
        foreach (IwMTNCompositeEdge curEdge in canonEdges)
        {
            if (curEdge.EdgeType != IwCompositeEdgeType.Border)
            {
                continue;
            }

            // An edge adds a corner constraint only when construction succeeds and yields exactly
            // one blend section.
            if (
                !curEdge.CreateBlendSectionsFromTouchVertex(
                    handledVertexHash,
                    leftoverBlendSections,
                    contTypes,
                    false
                )
                || leftoverBlendSections.Size != 1
            )
            {
                continue;
            }

            SelectCurveFromNewBlendSection(curEdge, leftoverBlendSections[0]);
            PutNewBlendConstraintIntoSurfaceFitting(
                fitter,
                leftoverBlendSections,
                contTypes,
                positionCurves
            );

            numCornersUnHandled++;
        }

        // Interior curves go straight into the fitter's position curves, without the null check
        // that PutNewBlendConstraintIntoSurfaceFitting makes.
        if (optInteriorCurves != null)
        {
            foreach (IwBSplineCurve ic in optInteriorCurves)
            {
                fitter.positionCurves.Add(ic);
            }
        }

        // Rescales the caller's initialSurface in place to a domain starting at the origin; an
        // approximate UV size of (20, 5) gives the range [0,20] x [0,5].
        initialSurface.ApproximateUVSize(out IwVector2d initialSurfUVSize);
        IwExtent2d uvRange = new(new IwVector2d(0.0, 0.0), initialSurfUVSize);
        initialSurface.Reparameterize(uvRange);
        double maxSurfaceKnotSpacing = MaxSurfaceKnotSpacing;
        bool skipInsertTest = SkipSelfIntersectSurfaceTest;
        IwSurface? fittedSurf = fitter.CreateFittedSurfaceFromConstraints(
            BrepGeometryTolerance,
            PointApproximationTolerance,
            TangentSurfaceAngleToleranceDeg,
            initialSurface,
            skipInsertTest,
            false,
            false,
            out selfIntersectingSurface,
            MaxKnotSubdivisionLevel,
            PointPenaltyScale,
            CurvePenaltyScale,
            SpecialPenaltyScale,
            CheckPointAccuracyWhenCreateSurface,
            maxSurfaceKnotSpacing,
            false,
            false,
            containedHighValence
        );
        // A null first fit is returned as is, with no retry.
        if (fittedSurf != null)
        {
            IwExtent3d bbSurf = fittedSurf.CalculateBoundingBox();
            IwExtent3d bb_constr = fitter.CalculateBoundingBox();
            double diag_bbSurf = bbSurf.DiagonalVector.Length();
            double diag_bbConstr = bb_constr.DiagonalVector.Length();
            // A surface whose box diagonal is at least five times that of the constraints is
            // rejected; with a constraint diagonal of 10, a surface diagonal of 50 fails and 49
            // passes.
            if (diag_bbSurf >= diag_bbConstr * 5.0)
            {
                fittedSurf.Dispose();
                fittedSurf = null;

                // Retry from the same constraints with the fifteenth argument set to true.
                fittedSurf = fitter.CreateFittedSurfaceFromConstraints(
                    BrepGeometryTolerance,
                    PointApproximationTolerance,
                    TangentSurfaceAngleToleranceDeg,
                    initialSurface,
                    skipInsertTest,
                    false,
                    false,
                    out selfIntersectingSurface,
                    MaxKnotSubdivisionLevel,
                    PointPenaltyScale,
                    CurvePenaltyScale,
                    SpecialPenaltyScale,
                    CheckPointAccuracyWhenCreateSurface,
                    maxSurfaceKnotSpacing,
                    true,
                    false,
                    containedHighValence
                );

                // A null retry goes straight to the last attempt.
                if (fittedSurf != null)
                {
                    bbSurf = fittedSurf.CalculateBoundingBox();
                    diag_bbSurf = bbSurf.DiagonalVector.Length();
                }
                // Last attempt: the points are gathered into the fitter again and the fit is run
                // with both the fifteenth and sixteenth arguments true; its result is returned
                // without a size check.
                if (fittedSurf == null || diag_bbSurf >= diag_bbConstr * 5.0)
                {
                    fittedSurf?.Dispose();
                    fittedSurf = null;
                    GetCurvesAndPointsFromFaceGroup2(
                        faceGroup,
                        numExpansionRings,
                        canonEdges,
                        fitter.cornerPoints,
                        fitter.cornerNormals,
                        fitter.edgePoints,
                        fitter.edgeNormals,
                        fitter.interiorPoints,
                        fitter.interiorNormals,
                        fitter.exteriorPoints,
                        fitter.exteriorNormals,
                        true
                    );
                    fittedSurf = fitter.CreateFittedSurfaceFromConstraints(
                        BrepGeometryTolerance,
                        PointApproximationTolerance,
                        TangentSurfaceAngleToleranceDeg,
                        initialSurface,
                        skipInsertTest,
                        false,
                        false,
                        out selfIntersectingSurface,
                        MaxKnotSubdivisionLevel,
                        PointPenaltyScale,
                        CurvePenaltyScale,
                        SpecialPenaltyScale,
                        CheckPointAccuracyWhenCreateSurface,
                        maxSurfaceKnotSpacing,
                        true,
                        true,
                        containedHighValence
                    );
                }
            }
        }

        // selfIntersectingSurface holds the out value of whichever fit ran last.
        fitter.Dispose();

        return fittedSurf;
    }
    //------------------------------
    internal bool CanGetCWVecInOrigMesh(IwPolyEdge edgeInOrig, out IwVector3d cwVec)
    {
        cwVec = default;
        // Steps two visible edges around the start vertex; if either step finds none, the method
        // returns false and cwVec stays default.
        IwPolyEdge? nextEdge1 = NextVisibleEdgeAroundStartVertex(edgeInOrig);
        if (nextEdge1 == null)
        {
            return false;
        }

        IwPolyEdge? nextEdge2 = NextVisibleEdgeAroundStartVertex(nextEdge1);
        if (nextEdge2 == null)
        {
            return false;
        }

        // The second edge's CCW vector is negated to give the clockwise direction.
        cwVec = -nextEdge2.CCWVector;
        return true;
    }
    //------------------------------
    internal bool CanGetCCWVecInOrigMesh(IwPolyEdge edgeInOrig, out IwVector3d ccwVec)
    {
        ccwVec = default;
        // Unlike the clockwise case, the walk starts from the opposite half-edge, and its result
        // is not negated.
        IwPolyEdge radial = edgeInOrig.Radial;
        if (radial == null)
        {
            return false;
        }

        IwPolyEdge? nextEdge = NextVisibleEdgeAroundStartVertex(radial);
        if (nextEdge == null)
        {
            return false;
        }

        IwPolyEdge? nextEdge2 = NextVisibleEdgeAroundStartVertex(nextEdge);
        if (nextEdge2 == null)
        {
            return false;
        }

        ccwVec = nextEdge2.CCWVector;
        return true;
    }
    //------------------------------
    internal void CollectFaceGroups(
        IwTArray<int> groupFaceCounts,
        IwTArray<IwPolyFace> groupOfFaces
    )
    {
        // Splits the original mesh into groups of faces joined across smooth edges; every face
        // ends in exactly one group.
        groupOfFaces.ReSet();
        groupFaceCounts.ReSet();
        IwTArray<IwPolyFace> facesInGroup = new();
        IwTArray<IwPolyFace> originalFaces = new();
        OrigMesh.GetPolyFaces(originalFaces);
        IwTArray<IwPolyEdge> adj_edges = new();
        IwTArray<IwPolyFace> stackOfFaces = new();
        // A fresh marking pass; a face is marked when pushed, so it is never queued twice.
        OrigMesh.NewMark();
        foreach (IwPolyFace seedFace in originalFaces)
        {
            if (seedFace.IsMarked())
            {
                continue;
            }

            facesInGroup.ReSet();
            stackOfFaces.ReSet();
            stackOfFaces.Add(seedFace);
            seedFace.Mark();
            while (stackOfFaces.Size > 0)
            {
                IwPolyFace groupFace = stackOfFaces.LastElement;
                stackOfFaces.RemoveLast();
                facesInGroup.Add(groupFace);
                groupFace.GetPolyEdges(adj_edges);
                foreach (IwPolyEdge edge in adj_edges)
                {
                    // Non-smooth edges separate groups, so the fill never crosses them.
                    if (!edge.Attr().IsSmooth)
                    {
                        continue;
                    }

                    IwPolyFace radialFace = edge.Radial.PolyFace;
                    if (radialFace.IsMarked())
                    {
                        continue;
                    }

                    stackOfFaces.Add(radialFace);
                    radialFace.Mark();
                }
            }

            // Groups are stored back to back: counts [3, 2] mean faces 0 to 2 form the first group
            // and faces 3 to 4 the second.
            groupOfFaces.Append(facesInGroup);
            groupFaceCounts.Add(facesInGroup.Size);
        }
    }
    //------------------------------
    internal double ComputeEdgesAngleIntoSurface(IwPolyEdge origEdge, IwPolyEdge nextEdge)
    {
        IwVector3d vec1 = origEdge.CCWVector;
        IwVector3d vec2 = nextEdge.CCWVector;

        // The difference of the two edge directions decides only the sign of the angle.
        IwVector3d orig_normal = vec1 - vec2;

        IwVector3d startVertexNormal = nextEdge.Attr().startVertexNormal;

        startVertexNormal.Unitize();
        double angleDeg = vec1.AngleBetweenInDegrees(vec2);

        double dihedralAngleDeg = angleDeg;
        // The result runs from -180 to 180 degrees: the unsigned angle between the edges, negated
        // when their difference points against the start-vertex normal of nextEdge.
        if (orig_normal.Dot(startVertexNormal) < 0.0)
        {
            dihedralAngleDeg = -dihedralAngleDeg;
        }

        return dihedralAngleDeg;
    }
    //------------------------------
    internal double ComputeEdgesAngleRelativeToSurface(
        IwPolyEdge origEdge,
        IwPolyEdge nextOrigEdge
    )
    {
        IwVector3d vec1 = origEdge.CCWVector;
        IwVector3d vec2 = nextOrigEdge.CCWVector;
        if (nextOrigEdge == null)
        {
            IwAssert.Fails();
        }

        IwVector3d startVertexNormal = nextOrigEdge.Attr().startVertexNormal;

        startVertexNormal.Unitize();

        // Both edge directions are flattened onto the plane normal to the vertex normal, so the
        // angle is measured as seen along that normal.
        vec1 = vec1.ProjectToPlane(startVertexNormal);
        vec2 = vec2.ProjectToPlane(startVertexNormal);
        // If either projection is near zero (length under 1e-12), the edge runs along the normal
        // and 360 is returned as a value outside the usual 0 to 180 range.
        if (vec1.LengthSquared() < 1E-24 || vec2.LengthSquared() < 1E-24)
        {
            return 360.0;
        }

        double angleDeg = vec1.AngleBetweenInDegrees(vec2);

        return angleDeg;
    }
    //------------------------------
    internal double ComputeOrigEdgesAngleRelativeToSurface(
        IwPolyEdge origEdge,
        IwPolyEdge nextOrigEdge
    )
    {
        // Same measurement as ComputeEdgesAngleRelativeToSurface but without the near-zero guard,
        // so an edge along the normal is passed to AngleBetweenInDegrees as a near-zero vector.
        IwVector3d vec1 = origEdge.CCWVector;
        IwVector3d vec2 = nextOrigEdge.CCWVector;
        IwVector3d startVertexNormal = nextOrigEdge.Attr().startVertexNormal;

        startVertexNormal.Unitize();
        vec1 = vec1.ProjectToPlane(startVertexNormal);
        vec2 = vec2.ProjectToPlane(startVertexNormal);
        double angleDeg = vec1.AngleBetweenInDegrees(vec2);

        return angleDeg;
    }
    //------------------------------
    internal void ComputeVertexCurvatureInformation()
    {
        IwTArray<IwMTNCompositeFace> cFaces = new();
        GetCompositeFaces(cFaces);
        // Each composite face computes its own curvature data; the three outputs are discarded
        // here.
        foreach (IwMTNCompositeFace cf in cFaces)
        {
            cf.ComputeVertexCurvatureInformation(
                out _,
                out _,
                out _
            );
        }
    }
    //------------------------------
    internal void DeleteSharedCompositeEdge(
        IwMTNCompositeEdge sharedCE,
        out bool someDeleted,
        out IwMTNCompositeFace? survivingCF
    )
    {
        // Merges the composite face across sharedCE into the one that owns sharedCE; without a
        // radial half nothing changes, someDeleted stays false and survivingCF is still that face.
        IwMTNCompositeFace cf1 = sharedCE.GetCompositeFace();
        survivingCF = cf1;
        someDeleted = false;
        IwMTNCompositeEdge otherHalf = sharedCE.GetRadialCompositeEdge();
        if (otherHalf != null)
        {
            someDeleted = true;
            IwMTNCompositeFace cf2 = otherHalf.GetCompositeFace();
            IwTArray<IwPolyFace> faceList = new();
            // The faces are copied out first because cf2's own list is cleared before they join
            // the surviving face.
            faceList.Append(cf2.FacesOfComposite);
            cf2.ClearAllFacesOfComposite();
            survivingCF.AddFacesToComposite(faceList);
            cf2.Dispose();
            // Membership set of the merged face, used to find edges with both sides inside it.
            HashSet<IwPolyFace> faceHash = new();
            foreach (IwPolyFace sF in survivingCF.FacesOfComposite)
            {
                _ = faceHash.Add(sF);
            }

            IwTArray<IwPolyEdge> edges = new();

            foreach (IwPolyFace face in survivingCF.FacesOfComposite)
            {
                face.GetPolyEdges(edges);
                foreach (IwPolyEdge edge in edges)
                {
                    if (!edge.IsManifold())
                    {
                        continue;
                    }

                    IwPolyEdge radial = edge.Radial;
                    // Edges with both sides inside the merged face, including the old shared
                    // boundary, become smooth on both halves, so the rebuild that follows treats
                    // them as interior.
                    if (radial.PolyFace != null && faceHash.Contains(radial.PolyFace))
                    {
                        radial.Attr().IsSmooth = true;
                        edge.Attr().IsSmooth = true;
                    }
                }
            }

            survivingCF.RebuildCompositeEdges(true, false);
        }
    }
    //------------------------------
    internal void MakePlanarSurface(
        double offPlaneTolerance,
        IwTArray<IwPolyVertex> verticesOnPlane,
        IwVector3d centroid,
        IwVector3d normal,
        out IwBSPlane plane
    )
    {
        plane = null;
        // Canonical plane through the centroid with the given normal.
        IwBSPlane.CreateCanonical(
            new IwAxis2Placement(centroid, normal),
            out plane
        );
        foreach (IwPolyVertex pv in verticesOnPlane)
        {
            // A single vertex farther than the tolerance from the plane rejects the whole set and
            // leaves plane null.
            if (
                IwGeometryUtilities.PlanePointDistance(centroid, normal, pv.Point)
                > offPlaneTolerance
            )
            {
                plane = null;
                return;
            }
        }

        IwExtent2d domain = default;
        // The domain always holds (0,0) besides the projected UV of each vertex; with no vertices
        // it is that single point.
        domain.AddPoint2d(new IwVector2d(0.0, 0.0));
        foreach (IwPolyVertex pv in verticesOnPlane)
        {
            plane.DropPoint(pv.Point, out IwVector2d uvPt);
            domain.AddPoint2d(uvPt);
        }

        // The domain is grown by zeroAngleDeg relative to its size before the plane is trimmed to
        // it and turned into a NURBS surface.
        domain.ExpandRelative(zeroAngleDeg);
        plane.TrimWithDomain(domain);
        plane.MakeNurb();
    }
    //------------------------------
    internal void MakePlanarFaces()
    {
        IwTArray<IwMTNCompositeFace> cFaces = new();
        GetCompositeFaces(cFaces);
        IwTArray<IwPolyFace> origFaces = new();
        IwTArray<IwFace> planarBFaces = new();
        foreach (IwMTNCompositeFace cF in cFaces)
        {
            cF.GetOriginalFaces(origFaces);
            // Returns the average normal of the original faces and gives the largest off angle and
            // a point on the faces.
            IwVector3d dihAngleMaxDev = IwMTNCompositeFace.ComputeAverageNormAndOffAngle(
                origFaces,
                false,
                out double offAngleMaxDeg,
                out IwVector3d pnt
            );
            IwSurface? origSurf = cF.Surface;
            // Only faces whose off angle is non-negative and below about 1e-4 degrees, and which
            // already have a surface, count as planar.
            if (origSurf == null || offAngleMaxDeg < 0.0 || offAngleMaxDeg >= 9.999999999999999E-05)
            {
                continue;
            }

            dihAngleMaxDev.Unitize();
            IwTArray<IwPolyVertex> vtxs = cF.GetVerticesOfFaces();

            // A second test on the vertex distances, using the B-rep geometry tolerance.
            MakePlanarSurface(BrepGeometryTolerance, vtxs, pnt, dihAngleMaxDev, out IwBSPlane plane);
            if (plane == null)
            {
                continue;
            }

            // The surface must belong to a B-rep face, since that face is what gets replaced.
            if (origSurf.SurfaceOwner is not IwFace origFace)
            {
                continue;
            }

            // Remembers the face's slot in BrepTags.Faces, or -1 when it has none, so the new face
            // can take the same slot.
            if (!BrepTags.Faces.FindElement(origFace, out int index))
            {
                index = -1;
            }

            IwTArray<int> outIndices = new();
            IwTArray<IwCurve> trim3DCurvesArray = new();

            // The trim curves are captured before the face is deleted, then reused as-is as the
            // new face's boundary, each with SameOrientation.
            origFace.CreateOriented3DTrimBoundary(outIndices, trim3DCurvesArray);

            IwTArray<IwOrientationType> orientationsArray = new();
            foreach (IwCurve lp in trim3DCurvesArray)
            {
                orientationsArray.Add(IwOrientationType.SameOrientation);
            }

            IwBrep brep = origFace.Brep;
            brep.DeleteFace(origFace);

            IwTArray<IwFace> newFacesArray = new();
            IwTArray<IwVector3d> vertexNormals = new();
            // Builds the replacement face on the plane, within its natural UV domain, using the
            // saved trim curves.
            brep.MakeFacesWithCurves(
                brep.InfiniteRegion,
                outIndices,
                trim3DCurvesArray,
                null,
                orientationsArray,
                vertexNormals,
                plane,
                plane.NaturalUVDomain,
                IwOrientationType.SameOrientation,
                out IwRegion? _,
                out IwShell? _,
                newFacesArray
            );

            cF.Surface = plane;

            // The tag slot is moved to the first new face only when the old face had one and a
            // face was made.
            if (index >= 0 && newFacesArray.Size > 0)
            {
                BrepTags.Faces[index] = newFacesArray[0];
            }

            planarBFaces.Add(newFacesArray[0]);
        }

        // Sews FinalBrep with region nesting and edge splitting at vertices, ignoring problems, in
        // parallel across all processors.
        IwSew edgeSewerEking = new(new IwSewCallBack(), FinalBrep.Tolerance, true, true)
        {
            m_bDoRegionNesting = true,
            m_bIgnoreProblems = true,
            m_bSplitEdgesWithVertices = true
        };
        ParallelOptions options = new() { MaxDegreeOfParallelism = Environment.ProcessorCount };
        edgeSewerEking.DoSewing(
            FinalBrep,
            options,
            null,
            null,
            out int _,
            out int _,
            out double _,
            out double _,
            false
        );
        IwTArray<IwEdge> allEdges = FinalBrep.GetEdges();

        // Maps persistent IDs to original mesh faces; when IDs repeat, the first face keeps the
        // entry.
        Dictionary<int, IwPolyFace> origFaceIntegerMap = new();
        foreach (IwPolyFace origFace in OrigMesh.GetPolyFaces())
        {
            int faceID = origFace.PersistentID;
            if (!origFaceIntegerMap.ContainsKey(faceID))
            {
                origFaceIntegerMap.Add(faceID, origFace);
            }
        }

        IwTArray<IwFace> faceLoop = new();

        IwTArray<IwVertex> deletedVArray = new();
        foreach (IwEdge edge in allEdges)
        {
            if (!edge.IsManifold())
            {
                continue;
            }

            edge.GetFaces(faceLoop);

            // Only manifold edges whose first and last faces BrepTags allows to combine are
            // candidates for removal.
            if (
                !BrepTags.CanCombine(
                    faceLoop.FirstElement,
                    faceLoop.LastElement,
                    OrigMesh,
                    origFaceIntegerMap
                )
            )
            {
                continue;
            }

            // After deletion the faces on this edge are merged; only when a deletion actually took
            // place and more than one face was involved do the tags move.
            FinalBrep.DeleteEdgeIfTopological(edge, false, out bool edgeWasDeleted, deletedVArray);
            if (!edgeWasDeleted || faceLoop.Size <= 1)
            {
                continue;
            }

            // The first face in the loop that is not disposed is taken as the survivor, and the
            // tags of every other face in the loop move to it.
            IwFace? newestFace = null;
            foreach (IwFace face in faceLoop)
            {
                if (face.IsDisposed)
                {
                    continue;
                }

                newestFace = face;
                break;
            }

            foreach (IwFace face in faceLoop)
            {
                if (!ReferenceEquals(face, newestFace))
                {
                    BrepTags.MoveFacesTo(face, newestFace);
                }
            }
        }
    }
    //------------------------------
    internal void MergeCoplanarFacesWithSharedCompositeEdge(double angleTolDeg)
    {
        IwTArray<IwMTNCompositeFace> cFaces = new();
        IwTArray<IwMTNCompositeEdge> bEdges = new();
        IwTArray<IwPolyFace> origFaces = new();
        IwTArray<IwPolyEdge> origEdges = new();

        HashSet<IwMTNCompositeFace> dirtyFaceHash = new();

        bool mergeDone = false;
        while (!mergeDone)
        {
            // mergeDone is set to true at the start of each pass; the outer loop ends when a pass
            // leaves it true, and the break leaves the face loop once it is false.
            mergeDone = true;
            GetCompositeFaces(cFaces);

            foreach (IwMTNCompositeFace cFace in cFaces)
            {
                cFace.GetOriginalFaces(origFaces);
                IwVector3d dihAngleMaxDev = IwMTNCompositeFace.ComputeAverageNormAndOffAngle(
                    origFaces,
                    false,
                    out double offAngleMaxDeg,
                    out IwVector3d pnt
                );
                if (!mergeDone)
                {
                    break;
                }
            }
        }
    }
}
