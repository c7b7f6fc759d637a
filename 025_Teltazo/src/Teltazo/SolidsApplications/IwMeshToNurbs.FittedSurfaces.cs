/*
 * Fits NURBS surfaces to groups of mesh faces and then edits the boundary representation built
 * from those surfaces. The fitting method first reduces a face group to sample data: points,
 * normals, blend sections and position curves. It feeds that data to one constrained fit, and
 * refits with fewer constraints when the result is far larger than the samples. CollectFaceGroups
 * splits the original mesh into groups joined by smooth edges, and DeleteSharedCompositeEdge
 * merges two composite faces across a shared edge. MakePlanarFaces swaps near-flat composite faces
 * for trimmed planes, sews the final brep, and deletes edges between faces that BrepTags allows to
 * combine. The remaining methods measure angles between mesh edges around a vertex, projected onto
 * the plane of the vertex normal.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;   
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Teltazo.SolidsApplications
{
    public partial class IwMeshToNurbs : IwAObject
    {
        #region Public Methods

        //  A surface will be created either blending over corner positions incident to a defining edge,
        //  or that cross the defining edge, as in the case of a "pimple".
        //  Any used defining edges, that are not "pimples", are combined to form surface boundary;
        //  unused defining edges, corner positions incident to these edges, and any special (off surface)
        //  points form interior constraints.
        public IwSurface CreateFittedSurfaceFromFaceGroup(IwSurface initialSurface, IwSurface pointSurface, bool makeBlendCorner,
                        IwTArray<IwPolyFace> faceGroup, IwTArray<IwBSplineCurve> optInteriorCurves, out bool selfIntersectingSurface,
                                                                                        bool containedHighValence = false)
        {
            // selfIntersectingSurface is reset here and then passed by ref to every fit below, so
            // it reflects the last fit that ran. usedEdges receives the composite edges bounding
            // the face group when the samples are gathered.
            selfIntersectingSurface = false;
            IwTArray<IwMTNCompositeEdge> usedEdges = new IwTArray<IwMTNCompositeEdge>();

            // Expansion rings are requested only when AlwaysApproximateEdges is set; otherwise the
            // samples come from the face group alone.
            int numExpansionRings = 0;
            if(this.AlwaysApproximateEdges)
            {
                numExpansionRings = NumFaceExpansionRings;
            }

            IwSurfaceFitting sampleData = new IwSurfaceFitting();
            // Fills the sample lists of sampleData in place with corner, edge, interior and
            // exterior points and their normals, and lists the bounding composite edges in
            // usedEdges.
            GetCurvesAndPointsFromFaceGroup2(faceGroup, numExpansionRings, usedEdges, sampleData.cornerPoints, sampleData.cornerNormals, sampleData.edgePoints, sampleData.edgeNormals, 
                                sampleData.interiorPoints, sampleData.interiorNormals, sampleData.exteriorPoints, sampleData.exteriorNormals, true);
            IwTArray<IwCurve> edgeCurves = new IwTArray<IwCurve>();
            IwTArray<IwContinuityType> edgeTypes = new IwTArray<IwContinuityType>();
            IwTArray<IwMTNCompositeEdge> compositeEdgesUsed = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwBlendSection> blendSections = new IwTArray<IwBlendSection>();
            IwTArray<IwPolyEdge> leftEdges = new IwTArray<IwPolyEdge>();

            IwTArray<IwMTNCompositeEdge> shrunkEdges = new IwTArray<IwMTNCompositeEdge>();
            HashSet<IwMTNCompositeEdge> removeEdgesUsed = new HashSet<IwMTNCompositeEdge>();
            HashSet<IwPolyVertex> shrunkVertices = new HashSet<IwPolyVertex>();

            // First pass over the boundary edges: each edge that survives the checks contributes
            // blend-section data and has its curve replaced. Every edge that is handled or dropped
            // is recorded in removeEdgesUsed.
            foreach (IwMTNCompositeEdge currEdge in usedEdges)
            {
                // Outside the initial generation phase with AlwaysApproximateEdges set, no edge
                // contributes blend data, and the fit relies only on the sampled points and
                // curves.
                if (this.AlwaysApproximateEdges && (this.BuildPhase != IwMTNBuildPhase.InitialGen))
                {
                    {
                        removeEdgesUsed.Add(currEdge);
                        continue;
                    }
                }
                int shrunkCount = 0;
                // Copies the edge's poly edges into leftEdges, which is reused across edges.
                currEdge.CopyEdgesChecked(leftEdges);
                if (shrunkCount != 0)
                {
                    shrunkEdges.Add(currEdge);
                    removeEdgesUsed.Add(currEdge);
                    continue;
                }
                IwMTNCompositeFace cface = currEdge.GetCompositeFace();
                IwMTNCompositeEdge opEdge = currEdge.GetMatchingRadialEdge();
                // A composite edge and its radial partner on the neighbouring composite face
                // describe the same boundary, so only the first of the pair to be met is used.
                if (opEdge != null)
                {
                    int ix;
                    if (compositeEdgesUsed.FindElement(opEdge, out ix))
                    {
                        removeEdgesUsed.Add(currEdge);   // make sure to remove it from grouped used edges list
                        continue;
                    }
                }
                // compositeEdgesUsed holds the edges already accepted, which is what the radial
                // check above searches.
                compositeEdgesUsed.Add(currEdge);
                ProcessingTriangles = false;
                // Interior (non-boundary) edges take their blend sections, continuity types and
                // curves from the edge itself. Boundary edges must yield exactly one section, or
                // they are skipped.
                if (currEdge.EdgeType != IwMTNCompositeEdgeType.kBoundary)
                {
                    currEdge.GetBlendSections(blendSections, edgeTypes, edgeCurves);
                    if ((blendSections.Size != 1) && (edgeCurves.Size != 1))  // will not be smooth anyway if size does not == 1
                        continue;
                }
                else
                {
                    if (!currEdge.TryCreateSingleBlendSection(blendSections, edgeTypes))
                        continue;  // will not be smooth anyway
                    //
                    // track vertices that we might need to check later
                    IwPolyVertex vStart = currEdge.GetStartVertex();
                    IwPolyVertex vEnd = currEdge.GetEndVertex();
                    if (vStart != null)
                        if (!shrunkVertices.Contains(vStart))
                            shrunkVertices.Add(vStart);
                    if (vEnd != null)
                        if (!shrunkVertices.Contains(vEnd))
                            shrunkVertices.Add(vEnd);
                }
                ProcessingTriangles = true;
                // An edge with only a position curve has no section to replace its curve.
                if (blendSections.Size > 0)
                    ReplaceEdgeCurve(currEdge, blendSections[0]);
                // Adds the constraints from this edge's sections, types and curves to sampleData;
                // the same arrays are refilled for the next edge.
                AppendBlendSurfaceData(sampleData, blendSections, edgeTypes, edgeCurves);
                removeEdgesUsed.Add(currEdge);
            }
            int shrunk = 0;
            // Second pass: each boundary edge may get vertex blend sections built with the
            // shrunkVertices set. Only a result of exactly one section replaces the edge curve and
            // adds constraints. shrunk counts those edges.
            foreach (IwMTNCompositeEdge currEdge in usedEdges)
            {
                if (currEdge.EdgeType == IwMTNCompositeEdgeType.kBoundary)
                {
                    {
                        if (currEdge.AddVertexBlendSections(shrunkVertices, blendSections, edgeTypes, false))
                        {
                            if (blendSections.Size == 1)
                            {
                                ReplaceEdgeCurve(currEdge, blendSections[0]);
                                AppendBlendSurfaceData(sampleData, blendSections, edgeTypes, edgeCurves);
                                shrunk++;
                            }
                        }
                    }
                }
            }

            // Edges in shrunkEdges add their existing curve as a position constraint rather than a
            // blend section.
            foreach (IwMTNCompositeEdge currEdge in shrunkEdges)
            {
                if (currEdge.Curve == null)
                {
                    IwAssert.Fails();
                }
                sampleData.positionCurves.Add(currEdge.Curve);
            }
            // Caller-supplied interior curves join the position constraints unchanged.
            if (optInteriorCurves != null)
            {
                foreach (IwBSplineCurve curve in optInteriorCurves)
                    sampleData.positionCurves.Add(curve);
            }
            IwSurface fittedSurface = null;
            IwVector2d size = new IwVector2d();
            // The initial surface is reparameterized so that its domain runs from (0,0) to its
            // approximate UV size. For example, a size of (12, 4) gives u in [0, 12] and v in [0,
            // 4].
            initialSurface.ApproximateUVSize(ref size);
            IwExtent2d domain = new IwExtent2d(new IwVector2d(0, 0), size);
            initialSurface.Reparameterize(domain);

            double tmpMaX = MaxSurfaceKnotSpacing;
            bool selfIntSurf = this.SkipSelfIntersectSurfaceTest;
            // First fit, with all constraints and high valence vertices taken into account.
            fittedSurface = sampleData.CreateFittedSurfaceFromConstraints(BrepGeometryTolerance, PointApproximationTolerance, TangentSurfaceAngleToleranceDeg, initialSurface,
                                            selfIntSurf, false, false, ref selfIntersectingSurface, MaxKnotSubdivisionLevel, PointPenaltyScale,
                                            CurvePenaltyScale,SpecialPenaltyScale, CheckPointAccuracyWhenCreateSurface, tmpMaX,
                                            ignoreHighVertices: false, forceNoConstraints: false, containedHighValence);

            //
            //  Check if we got a weird surface: when the fitted surface extends far beyond the sample data,
            //  refit ignoring high valence vertices, and if that still fails, refit without constraints.
            //
            if (fittedSurface != null)
            {
                IwExtent3d srrExtent = fittedSurface.CalculateBoundingBox();
                IwExtent3d faintEdgeGroupExtent = sampleData.CalculateBoundingBox();
                double surfLen = srrExtent.DiagonalVector.Length();
                double groupLen = faintEdgeGroupExtent.DiagonalVector.Length();
                // The fit counts as runaway when its bounding-box diagonal is at least five times
                // that of the samples. With a sample diagonal of 10, a surface diagonal of 50
                // triggers the refit and 49 does not.
                if (surfLen >= (groupLen * 5))
                {
                    fittedSurface.Dispose();
                    fittedSurface = null;
                    // Second fit, the same as the first except that high valence vertices are
                    // ignored.
                    fittedSurface = sampleData.CreateFittedSurfaceFromConstraints(BrepGeometryTolerance, PointApproximationTolerance, TangentSurfaceAngleToleranceDeg, initialSurface,
                                                            selfIntSurf, false, false, ref selfIntersectingSurface, MaxKnotSubdivisionLevel, PointPenaltyScale,
                                                            CurvePenaltyScale, SpecialPenaltyScale, CheckPointAccuracyWhenCreateSurface, tmpMaX, ignoreHighVertices: true, forceNoConstraints: false, containedHighValence);
                    // A null refit result goes straight to the unconstrained refit.
                    if (fittedSurface != null)
                    {
                        srrExtent = fittedSurface.CalculateBoundingBox();
                        surfLen = srrExtent.DiagonalVector.Length();
                    }
                    if ((fittedSurface == null) || (surfLen >= (groupLen * 5)))
                    {
                        fittedSurface?.Dispose();
                        fittedSurface = null;
                        // Before the last fit, the face group's points and curves are gathered
                        // into sampleData again; the fit then runs with forceNoConstraints set.
                        GetCurvesAndPointsFromFaceGroup2(faceGroup, numExpansionRings, usedEdges, sampleData.cornerPoints, sampleData.cornerNormals,
                            sampleData.edgePoints, sampleData.edgeNormals, sampleData.interiorPoints, sampleData.interiorNormals, sampleData.exteriorPoints,
                                                                        sampleData.exteriorNormals, true);
                        fittedSurface = sampleData.CreateFittedSurfaceFromConstraints(BrepGeometryTolerance, PointApproximationTolerance, TangentSurfaceAngleToleranceDeg, initialSurface,
                             selfIntSurf, false, false, ref selfIntersectingSurface, MaxKnotSubdivisionLevel, PointPenaltyScale, CurvePenaltyScale, SpecialPenaltyScale,
                                                            CheckPointAccuracyWhenCreateSurface, tmpMaX, ignoreHighVertices: true, forceNoConstraints: true, containedHighValence);
                    }
                }
            }
            // sampleData is released here, while the fitted surface, which may be null, passes to
            // the caller.
            sampleData.Dispose();
            return fittedSurface;
        }

        /// <summary>
        /// Steps two visible edges around the start vertex of edgeInOrig and returns the negated
        /// CCW vector of the second one. If either step finds no edge, it returns false and cwVec
        /// stays the zero vector.
        /// </summary>
        public bool CanGetCWVecInOrigMesh(IwPolyEdge edgeInOrig, out IwVector3d cwVec)
        {
            cwVec = new IwVector3d();

            IwPolyEdge curEdge = NextVisibleEdgeAroundStartVertex(edgeInOrig);

            if (curEdge == null)
                return false;

            IwVector3d vecLeft = new IwVector3d();
            IwPolyEdge nextEdge;        
            nextEdge = NextVisibleEdgeAroundStartVertex(curEdge);
            if (nextEdge == null)
            {
                return false;
            }

            vecLeft = nextEdge.CCWVector;
            cwVec = -vecLeft;
            return true;
        }

        /// <summary>
        /// Mirrors CanGetCWVecInOrigMesh, but starts from the radial partner of edgeInOrig and
        /// returns the CCW vector without negating it. It returns false, with ccwVec left as the
        /// zero vector, when there is no radial edge or either step finds no edge.
        /// </summary>
        public bool CanGetCCWVecInOrigMesh(IwPolyEdge edgeInOrig, out IwVector3d ccwVec)
        {
            ccwVec = new IwVector3d();

            IwPolyEdge curRadEdge = edgeInOrig.Radial;
            if (curRadEdge == null)
                return false;
            IwPolyEdge curEdge = NextVisibleEdgeAroundStartVertex(curRadEdge);
            if (curEdge == null)
                return false;

            IwVector3d vecLeft = new IwVector3d();
            IwPolyEdge nextEdge;
            nextEdge = NextVisibleEdgeAroundStartVertex(curEdge);
            if (nextEdge == null)
            {
                return false;
            }

            vecLeft = nextEdge.CCWVector;
            ccwVec = vecLeft;
            return true;
        }

        /// <summary>
        /// Splits every face of OrigMesh into groups that are connected through edges flagged
        /// smooth. The groups are written end to end into groupOfFaces, and groupFaceCounts holds
        /// each group's size in the same order. For example, groups of 3 and 2 faces give counts
        /// [3, 2] and five faces in groupOfFaces, where the first three belong to the first group.
        /// </summary>
        public void CollectFaceGroups(IwTArray<int> groupFaceCounts, IwTArray<IwPolyFace> groupOfFaces)
        {
            // Both outputs are cleared first, so earlier contents never mix with the new grouping.
            groupOfFaces.ReSet();
            groupFaceCounts.ReSet();

            IwTArray<IwPolyFace> faceGroup = new IwTArray<IwPolyFace>(); //The clean groups of faces
            IwTArray<IwPolyFace> origFaces = new IwTArray<IwPolyFace>();
            OrigMesh.GetPolyFaces(origFaces);
            IwTArray<IwPolyEdge> edgesTemp = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyFace> facesToProcess = new IwTArray<IwPolyFace>();  //Stack of faces - to check neighbors, if 'markable', add to group

            int typeInt = OrigMesh.NewMark();       //Type of mark - on the Mesh, we don't use it in the end, but we don't clear it.
            // A face still unmarked at this point belongs to no earlier group, so it seeds a new
            // one. A mesh with no smooth edges gives one group per face.
            foreach (IwPolyFace firstFace in origFaces)
            {
                if (!firstFace.IsMarked())
                {
                    faceGroup.ReSet();
                    facesToProcess.ReSet();
                    facesToProcess.Add(firstFace);      //Initialize by putting the first (unmarked) face to check (in the 'stack').
                    // Faces are marked when they are pushed rather than when they are popped, so a
                    // face reachable through several smooth edges enters the stack only once.
                    firstFace.Mark();                   //'mark' it

                    while (facesToProcess.Size > 0)     //Keep looping until there are no more faces (neighbors) to check.
                    {
                        IwPolyFace checkFace = facesToProcess.LastElement;     //'pop' a face from the stack
                        facesToProcess.RemoveLast();

                        faceGroup.Add(checkFace);               //Add the unmarked/unvisited face to the group.

                        checkFace.GetPolyEdges(edgesTemp);      //Access the polyEdges of it
                        foreach (IwPolyEdge edge in edgesTemp)
                        {
                            if (ExtensionMethodsMeshToNurbs.Attr(edge).IsSmooth)     //Sharing a 'smooth edge',
                            {
                                // The neighbour is reached through the radial partner of the
                                // smooth edge, so this step needs every smooth edge to have a
                                // radial edge with a face.
                                IwPolyFace neighborFace = edge.Radial.PolyFace;
                                if (!neighborFace.IsMarked())           //And unmarked ('not visited')
                                {
                                    facesToProcess.Add(neighborFace);    //Add to check for neighbors
                                    neighborFace.Mark();            //This face will be in "faceGroup", so we 'mark' it.
                                }
                            }
                        }
                    }

                    int index = groupOfFaces.Append(faceGroup);
                    groupFaceCounts.Add(faceGroup.Size);
                }
            }
        }

        /// <summary>
        /// Returns the angle in degrees between the CCW vectors of the two edges, measured in 3D
        /// rather than after projection. Its sign comes from which side of the start vertex normal
        /// of nextEdge the difference origVec - nextVec lies on.
        /// </summary>
        public double ComputeEdgesAngleIntoSurface(
            IwPolyEdge origEdge,
            IwPolyEdge nextEdge)
        {
            IwVector3d origVec = origEdge.CCWVector;
            IwVector3d nextVec = nextEdge.CCWVector;

            IwVector3d diff = origVec - nextVec;
            IwVector3d avgStartVertexNorm = ExtensionMethodsMeshToNurbs.Attr(nextEdge).startVertexNormal;
            avgStartVertexNorm.Unitize();

            double rawAngle = origVec.AngleBetweenInDegrees(nextVec);
            origVec = origVec.ProjectToPlane(avgStartVertexNorm);
            nextVec = nextVec.ProjectToPlane(avgStartVertexNorm);

            double angle = origVec.AngleBetweenInDegrees(nextVec);

            double returnAngle = rawAngle;
            // With normal (0,0,1), origVec (1,0,0.5) and nextVec (1,0,0), the difference is
            // (0,0,0.5) and the dot product is positive, so about +26.6 is returned. Swapping the
            // two vectors gives about -26.6.
            double dotProd = diff.Dot(avgStartVertexNorm);
            if (dotProd < 0)
            {
                returnAngle = -returnAngle;
            }
            return returnAngle;  //' full' angle - (could be negative)
        }

        /// <summary>
        /// Projects both CCW vectors onto the plane whose normal is the start vertex normal of
        /// nextOrigEdge, and returns the angle in degrees between the projections.
        /// </summary>
        public double ComputeEdgesAngleRelativeToSurface(IwPolyEdge origEdge, IwPolyEdge nextOrigEdge)
        {
            IwVector3d origVec = origEdge.CCWVector;
            IwVector3d nextVec = nextOrigEdge.CCWVector;
            if (nextOrigEdge == null)
            {
                IwAssert.Fails();
            }
            IwVector3d startVertexNormal = ExtensionMethodsMeshToNurbs.Attr(nextOrigEdge).startVertexNormal;
            startVertexNormal.Unitize();
            origVec = origVec.ProjectToPlane(startVertexNormal);
            nextVec = nextVec.ProjectToPlane(startVertexNormal);
            // A squared length below 1e-24 means a projected length below 1e-12, so the vector
            // lies along the normal. 360 is then returned, a value larger than any angle between
            // two vectors, so callers can tell this case apart.
            if ((origVec.LengthSquared() < 1e-12 * 1e-12) || (nextVec.LengthSquared() < 1e-12 * 1e-12))
                return 360;

            double angle = origVec.AngleBetweenInDegrees(nextVec);
            return angle;
        }

        /// <summary>
        /// Same projection and angle as ComputeEdgesAngleRelativeToSurface, but with no test for a
        /// projection that collapses to nearly zero length.
        /// </summary>
        public double ComputeOrigEdgesAngleRelativeToSurface(IwPolyEdge origEdge, IwPolyEdge nextOrigEdge)
        {
            IwVector3d origVec = origEdge.CCWVector;
            IwVector3d nextVec = nextOrigEdge.CCWVector;
            IwVector3d avgStartVertexNorm = ExtensionMethodsMeshToNurbs.Attr(nextOrigEdge).startVertexNormal;
            avgStartVertexNorm.Unitize();
            origVec = origVec.ProjectToPlane(avgStartVertexNorm);
            nextVec = nextVec.ProjectToPlane(avgStartVertexNorm);
            double angle = origVec.AngleBetweenInDegrees(nextVec);
            return angle;
        }

        /// <summary>
        /// Forms a weighted average over all composite faces: each face's facePMinMVec value is
        /// weighted by its vector count numVec, and the sum is divided by the total count.
        /// </summary>
        public void ComputeVertexCurvatureInformation()
        {
            IwTArray<IwMTNCompositeFace> compFaces = new IwTArray<IwMTNCompositeFace>();
            GetCompositeFaces(compFaces);
            double avgOffAngle = 0;
            int numOffAngles = 0;
            foreach (IwMTNCompositeFace compFace in compFaces)
            {
                double maxOffAngle;
                int numVec;
                double facePMinMVec;
                compFace.ComputeVertexCurvatureInformation(out maxOffAngle, out numVec, out facePMinMVec);
                numOffAngles += numVec;
                avgOffAngle += facePMinMVec * numVec;
            }
            double overAllPMinMNormalMagnitude;
            overAllPMinMNormalMagnitude = avgOffAngle / numOffAngles;
        }

        /// <summary>
        /// Merges the composite face on the far side of sharedCE into the face that owns sharedCE.
        /// When there is no matching radial edge, nothing changes, someDeleted stays false, and
        /// survivingCF is the owning face.
        /// </summary>
        public void DeleteSharedCompositeEdge(IwMTNCompositeEdge sharedCE, out bool someDeleted, out IwMTNCompositeFace survivingCF)
        {
            IwMTNCompositeFace leftFace = sharedCE.GetCompositeFace();
            survivingCF = leftFace;
            someDeleted = false;
            IwMTNCompositeEdge radCE = sharedCE.GetMatchingRadialEdge();
            if (radCE != null)
            {
                someDeleted = true;
                IwMTNCompositeFace radFace = radCE.GetCompositeFace();
                IwTArray<IwPolyFace> radFaces = new IwTArray<IwPolyFace>();
                // The far face's poly faces are copied out before its list is cleared and the face
                // is disposed, so the surviving face still receives them.
                radFaces.Append(radFace.FacesOfComposite);
                radFace.ClearAllFacesOfComposite();
                survivingCF.AddFacesToComposite(radFaces);
                radFace.Dispose();

                // The set gives fast membership tests for the loop below, which walks every edge
                // of the merged face.
                HashSet<IwPolyFace> smoothFaces = new HashSet<IwPolyFace>();
                foreach (IwPolyFace pFace in survivingCF.FacesOfComposite)
                    smoothFaces.Add(pFace);
                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                foreach (IwPolyFace pFace in survivingCF.FacesOfComposite)
                {
                    pFace.GetPolyEdges(edges);
                    foreach (IwPolyEdge edge in edges)
                    {
                        // Each manifold edge whose radial face also belongs to the merged face is
                        // flagged smooth on both sides. This includes the edges that formed the
                        // deleted boundary, so later smooth-edge grouping keeps the merged face
                        // together.
                        if (edge.IsManifold())
                        {
                            IwPolyEdge other = edge.Radial;
                            if (other.PolyFace != null)
                            {
                                if (smoothFaces.Contains(other.PolyFace))
                                {
                                    other.Attr().IsSmooth = true;
                                    edge.Attr().IsSmooth = true;
                                }
                            }
                        }
                    }
                }

                survivingCF.RebuildCompositeEdges(computeEnvelPts: true, applyOffset: false);  // update surviving composite edge adjacency
            }
        }
        /// <summary>
        /// Creates a canonical plane through centroid with the given normal and trims it to the UV
        /// extent of the vertices. plane is set to null if any vertex is farther than
        /// offPlaneTolerance from the plane.
        /// </summary>
        public void MakePlanarSurface(double offPlaneTolerance, IwTArray<IwPolyVertex> verticesOnPlane, IwVector3d centroid, IwVector3d normal, 
                                                                                                out IwBSPlane plane)
        {
            plane = null;
            IwBSPlane.CreateCanonical(new IwAxis2Placement(centroid, normal), ref plane);

            foreach (IwPolyVertex pvertex in verticesOnPlane)
            {
                double dist = IwGeometryUtilities.PlanePointDistance(centroid, normal, pvertex.Point);
                if (dist > offPlaneTolerance)
                {
                    plane = null;
                    return;
                }
            }

            // Trim the flat surface to the extents of it's planar vertices
            IwExtent2d trimRegionUV = new IwExtent2d();
            // The point (0,0) is always part of the trim region, whatever the UV positions of the
            // vertices.
            trimRegionUV.AddPoint2d(new IwVector2d(0, 0));
            IwVector2d uv=new IwVector2d();
            foreach (IwPolyVertex pvertex in verticesOnPlane)
            {
                // DropPoint gives the UV position of each vertex on the plane, and the extent
                // grows to cover them all.
                plane.DropPoint(pvertex.Point, ref uv);
                trimRegionUV.AddPoint2d(uv);
            }
            // The extent is widened by the relative amount zeroAngleDeg before the plane is
            // trimmed to it and converted to a NURBS surface.
            trimRegionUV.ExpandRelative(zeroAngleDeg);
            plane.TrimWithDomain(trimRegionUV);
            plane.MakeNurb();
        }

        /// <summary>
        /// Replaces the surface of each nearly flat composite face with a trimmed plane and
        /// rebuilds its brep face on that plane. It then sews FinalBrep and deletes manifold edges
        /// whose two faces BrepTags allows to combine.
        /// </summary>
        public void MakePlanarFaces()
        {
            IwRegion outRegion = null;
            IwShell outShell = null;
            IwTArray<IwMTNCompositeFace> compFaces = new IwTArray<IwMTNCompositeFace>();
            GetCompositeFaces(compFaces);
            IwTArray<IwPolyFace> origFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwFace> modifiedFaces = new IwTArray<IwFace>();
            foreach (IwMTNCompositeFace cFace in compFaces)
            {
                cFace.GetOriginalFaces(origFaces);
                double maxOffAngle;
                IwVector3d avgNormal;
                IwVector3d cenVector;
                // maxOffAngle measures how far the normals of the original faces stray from their
                // average. cenVector becomes the plane origin when the face is flattened.
                avgNormal = IwMTNCompositeFace.ComputeAverageNormAndOffAngle(origFaces, displayNormal: false, out maxOffAngle, out cenVector);

                IwSurface surface = cFace.Surface;
                if (surface != null)
                {
                    // Only faces whose off-angle lies in [0, 9.999999999999999e-05) are treated as
                    // planar; a negative off-angle is excluded by this test.
                    if (maxOffAngle >= 0 && maxOffAngle < 9.999999999999999e-05)
                    {
                        avgNormal.Unitize();
                        IwBSPlane plane;
                        IwTArray<IwPolyVertex> verts = cFace.GetVerticesOfFaces();
                        // Every vertex of the composite face must lie within BrepGeometryTolerance
                        // of the plane, otherwise plane comes back null and the face keeps its
                        // surface.
                        MakePlanarSurface(this.BrepGeometryTolerance, verts, cenVector, avgNormal, out plane);
                        if (plane != null)
                        {
                            {
                                IwFace face = surface.SurfaceOwner as IwFace;
                                if (face != null)
                                {
                                    int index = -1;
                                    // index records where the old face sits in BrepTags.Faces, or
                                    // -1 if it is absent, so the tag can be moved to the new face.
                                    if (!BrepTags.Faces.FindElement(face, out index))
                                        index = -1;

                                    IwTArray<int> edgeIDs = new IwTArray<int>();
                                    IwTArray<IwCurve> trimCurves = new IwTArray<IwCurve>();
                                    // The old face's oriented 3D trim boundary is captured before
                                    // the face is deleted, and then reused to bound the new planar
                                    // face.
                                    face.CreateOriented3DTrimBoundary(edgeIDs, trimCurves);
                                    IwTArray<IwOrientationType> orientations = new IwTArray<IwOrientationType>();
                                    foreach (IwCurve curve in trimCurves)
                                    {
                                        orientations.Add(IwOrientationType.LeftNotSet);
                                    }
                                    IwBrep tmpModel = face.Brep;
                                    tmpModel.DeleteFace(face);
                                    IwTArray<IwFace> outFaces = new IwTArray<IwFace>();
                                    IwTArray<IwVector3d> leftNormVectors = new IwTArray<IwVector3d>();
                                    // Builds new faces on the plane, within the plane's natural UV
                                    // domain, from the saved trim curves, with every orientation
                                    // left unset. The new faces go into outFaces.
                                    tmpModel.MakeFacesWithCurves(tmpModel.InfiniteRegion, edgeIDs, trimCurves, null, orientations, leftNormVectors,
                                        plane, plane.NaturalUVDomain, IwOrientationType.LeftNotSet, ref outRegion, ref outShell, outFaces);
                                    cFace.Surface = plane;
                                    if (index >= 0)
                                    {
                                        if (outFaces.Size > 0)
                                        {
                                            BrepTags.Faces[index] = outFaces[0];
                                        }
                                    }
                                    modifiedFaces.Add(outFaces[0]);
                                }
                            }
                        }
                    }
                }

            }

            // Create a sew object and give it a unique callback class to ensure that
            // no interaction occurs with surfaces in the model.
            IwSewCallBack noCallbacks = new IwSewCallBack();
            // The sew uses the final brep's tolerance and a callback object of its own, so the
            // surfaces already in the model are not touched through callbacks.
            IwSew sewObject = new IwSew(noCallbacks, FinalBrep.Tolerance, true, true);

            // Ask the sew object to attempt to do region nesting.
            sewObject.m_bDoRegionNesting = true;
            sewObject.m_bIgnoreProblems = true;

            // Ask the sew object to split edges at Vertex locations in order to get better nesting
            sewObject.m_bSplitEdgesWithVertices = true;

            // Run the sew and nest operation.
            ParallelOptions sewPallel = new ParallelOptions() { MaxDegreeOfParallelism = System.Environment.ProcessorCount };
            // Sewing may use as many threads as the machine has processors. The counts and
            // tolerances it reports are not used afterwards.
            sewObject.DoSewing(FinalBrep, sewPallel, null, null, out int ignored1, out int ignored2,
                                                       out double sTolerance1, out double sTolerance2);

            IwTArray<IwEdge> fbEdges = FinalBrep.GetEdges();
            bool isDeleted = false;
            // Maps each persistent ID to the first original mesh face that carries it; later faces
            // with the same ID are skipped.
            Dictionary<int, IwPolyFace> idToPoly = new Dictionary<int, IwPolyFace>();
            foreach (IwPolyFace origFace in this.OrigMesh.GetPolyFaces())
            {
                int origId = origFace.PersistentID;
                if (!idToPoly.ContainsKey(origId))
                    idToPoly.Add(origId, origFace);
            }
            IwTArray<IwFace> fBF = new IwTArray<IwFace>();
            IwTArray<IwVertex> verticesToDel = new IwTArray<IwVertex>();
            foreach (IwEdge edge in fbEdges)
            {
                // Only manifold edges are considered, since those join exactly the two faces that
                // fBF.FirstElement and fBF.LastElement compare.
                if (edge.IsManifold())
                {
                    edge.GetFaces(fBF);
                    if (BrepTags.CanCombine(fBF.FirstElement, fBF.LastElement, this.OrigMesh, idToPoly))
                    {
                        // The edge is removed only when it is purely topological. isDeleted
                        // reports whether that happened, and vertices are not removed even if they
                        // become isolated.
                        FinalBrep.DeleteEdgeIfTopological(edge, deleteIsolatedVertices: false, ref isDeleted, verticesToDel);
                        if (isDeleted)
                        {
                            if (fBF.Size > 1)
                            {
                                // After the deletion one of the adjacent faces may be disposed.
                                // The first face still alive becomes the target, and the tags of
                                // every other face in the list move to it.
                                IwFace target = null;
                                foreach (IwFace face in fBF)
                                {
                                    if (!face.IsDisposed)
                                    {
                                        target = face;
                                        break;
                                    }
                                }
                                foreach (IwFace face in fBF)
                                {
                                    if (face != target)
                                    {
                                        BrepTags.MoveFacesTo(face, target);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion Public Methods

    }
}
