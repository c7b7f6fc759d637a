/*
 * Builds surfaces for the composite faces of a mesh-to-NURBS conversion and works on the original
 * mesh that those faces came from. CreateSurfaces clears every non-frozen surface, then builds
 * them by shape type in a fixed order: planar and extrude first, ruled next, then blend, and last
 * the unknown and blend-corner faces, which are built from their boundaries in repeated passes
 * until each reports completion. CreatePlaneProjectionSurface fits a trimmed plane through a point
 * set and is the only body behind CreateInitialProjectionSurface. DrawOnOriginalMesh and
 * DrawMinimalPathWithRefinement trace face boundaries onto the mesh as minimal paths, clearing
 * IsSmooth on those edges and setting isBrepVertex on their ends. The static helpers detect
 * feature edges by face angle or by face size ratio, and find the mesh vertices that lie inside a
 * triangle.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsApplications
{
    using static ExtensionMethodsMeshToNurbs;

    public partial class IwMeshToNurbs : IwAObject
    {
        /// <summary>
        /// Create surface for composite faces.
        /// </summary>
        /// <param name="quadWrapLevel">quadWrapLevel</param>
        /// <param name="skipUnknownSurfaces">SkipUnknownSurfaces</param>
        /// <param name="createSurfsOrder">CreateSurfsOrder</param>
        /// <param name="UpdateProgressOnQuadPatch">UpdateProgressOnQuadPatch</param>
        public void CreateSurfaces(
                                    int quadWrapLevel,
                                    bool skipUnknownSurfaces,
                                    IwCreateSurfacesOrderType? createSurfsOrder = null,
                                    bool UpdateProgressOnQuadPatch = true)
        {
            // Progress for this stage is reported inside the 40 to 50 range; the boundary pass
            // later moves it to 50 to 55.
            ProgressTracker.SetCurrentTask(Localization.CreateSurfaces, 40.0, 50.0);

            IwTArray<IwMTNCompositeFace> tempSurfs = new IwTArray<IwMTNCompositeFace>();
            GetCompositeFaces(tempSurfs);
            IwTArray<IwPolyFace> tempFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwMTNCompositeFace> unknownSurfs = new IwTArray<IwMTNCompositeFace>();
            foreach (var surf in tempSurfs)
            {
                surf.GetOriginalFaces(tempFaces);
                unknownSurfs.Add(surf);
            }

            tempSurfs.ReSet();
            var unset = tempSurfs.Append(unknownSurfs);

            foreach (var surf in tempSurfs)
            {
                // Every composite face is expected to have its composite edges set before any
                // surface is built.
                if (surf.compositeEdges == null)
                    IwAssert.Fails();

                // Frozen surfaces are loaded from a previous session
                // Don't toss away their surface 
                if (!surf.Frozen)
                {
                    // Non-frozen surfaces are disposed and cleared, so each build step below sees
                    // Surface == null and rebuilds from scratch.
                    surf.Surface?.Dispose();
                    surf.Surface = null;
                }
            }

            int nSkippedSurfaces = 0;
            int numberOfSurfs = tempSurfs.Size;

            // First pass, run serially: planar and extrude faces. An exception from BuildSurface
            // is swallowed and leaves Surface null.
            foreach (var surf in tempSurfs)
            {
                if (surf.Frozen)
                    continue;

                if (surf.ShapeType == IwMTNFaceShapeType.Planar || surf.ShapeType == IwMTNFaceShapeType.Extrude)
                {
                    if (surf.Surface == null)
                        try
                        {
                            surf.Surface = surf.BuildSurface(quadWrapLevel, out _);
                        }
                        catch
                        {
                            // ignored
                        }
                }
            }

            int numSurfs = tempSurfs.Size;
            int currentSurf = 0;
            // Ruled faces are built in parallel. Each index touches only its own face, and frozen
            // faces are skipped as in the other passes.
            Parallel.For(0, numSurfs, ParallelOptions, (i) =>
            {
                // currentSurf is only written here and is not read later in this method.
                System.Threading.Interlocked.Exchange(ref currentSurf, currentSurf + 1);
                var surf = tempSurfs[i];
                if (surf.Frozen)
                    return;

                if (UpdateProgressOnQuadPatch)
                    ProgressTracker.UpdateMethodPercent(0, numSurfs, i);

                if (surf.ShapeType == IwMTNFaceShapeType.Ruled)
                {
                    if (surf.Surface == null)
                    {
                        try
                        {
                            surf.Surface = surf.BuildSurface(quadWrapLevel, out _);
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
            }
            );

            // Serial retry of ruled faces whose Surface is still null after the parallel pass, for
            // example because BuildSurface threw there. Faces that were built are left as they
            // are.
            foreach (var surf in tempSurfs)
            {
                if (surf.Frozen)
                    continue;

                if (surf.ShapeType == IwMTNFaceShapeType.Ruled)
                {
                    if (surf.Surface == null)
                    {
                        try
                        {
                            surf.Surface = surf.BuildSurface(quadWrapLevel, out _);
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
            }

            // Blend faces are built only after the planar, extrude and ruled passes have each had
            // a chance to set their surfaces.
            foreach (var surf in tempSurfs)
            {
                if (surf.Frozen)
                    continue;

                if (surf.ShapeType == IwMTNFaceShapeType.Blend)
                {
                    if (surf.Surface == null)
                    {
                        try
                        {
                            surf.Surface = surf.BuildSurface(quadWrapLevel, out _);
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
            }

            //
            // Build unknown surfaces from their boundary
            //
            int iterationCount = 0;

            // When skipUnknownSurfaces is true, unknown and blend-corner faces keep a null
            // Surface.
            if (skipUnknownSurfaces == false)
            {
                // fill in unitialized surfaces
                IwTArray<IwMTNCompositeFace> unsetSurfs = new IwTArray<IwMTNCompositeFace>();
                foreach (var surf in tempSurfs)
                {
                    // The build flags are reset on every face, frozen ones included, before the
                    // boundary passes read BuildingSurfaceCompleted.
                    surf.BuildingSurfaceLock = false;
                    surf.BuildingSurfaceCompleted = false;
                    if (surf.Frozen) continue;
                    if (surf.ShapeType == IwMTNFaceShapeType.Unknown || surf.ShapeType == IwMTNFaceShapeType.Blendcorner)
                        if (surf.Surface == null)
                            unsetSurfs.Add(surf);
                }

                IwTArray<IwMTNCompositeFace> incompleteSurfs = new IwTArray<IwMTNCompositeFace>();
                // unsetSurfs is appended four times, so the first parallel pass visits each unset
                // face four times. For example, 5 unset faces give 20 entries in that pass.
                var set1 = incompleteSurfs.Append(unsetSurfs);
                var set2 = incompleteSurfs.Append(unsetSurfs);
                var set3 = incompleteSurfs.Append(unsetSurfs);
                var set4 = incompleteSurfs.Append(unsetSurfs);

                var originalNumberOfSurfs = unsetSurfs.Size;
                var currentNumberOfSurfs = incompleteSurfs.Size;

                // The progress total is 120% of the unset count. For example, 10 faces give a
                // total of 12, although the counter can pass that when several passes run.
                int totalToBuild = (int)(originalNumberOfSurfs * 1.2);
                int totalSurfacesBuilt = 0;
                ProgressTracker.SetCurrentTask(Localization.BuildSurfacesForUnknownSurf, 50.0, 55.0);
                // Each round runs BuildSurfaceFromBoundaryWithOffset on every incomplete face and
                // then collects the unknown and blend-corner faces that still lack
                // BuildingSurfaceCompleted. The loop ends when none are left, or after one round
                // once BuildPhase is BuildSurfacesFromPoints.
                while (originalNumberOfSurfs > 0)
                {
                    var res = Parallel.For(0, currentNumberOfSurfs, ParallelOptions, (i) =>
                    {
                        if (UpdateProgressOnQuadPatch)
                            ProgressTracker.UpdateMethodPercent(0, totalToBuild, totalSurfacesBuilt++);

                        var surface = incompleteSurfs[i];

                        if (surface != null)
                            surface.BuildSurfaceFromBoundaryWithOffset(quadWrapLevel);

                    });

                    incompleteSurfs.ReSet();
                    originalNumberOfSurfs = 0;
                    // The faces for the next round come from the full unset list, filtered by the
                    // completion flag that the build calls have just set.
                    for (int i = 0; i < unsetSurfs.Size; i++)
                    {
                        IwMTNCompositeFace surface = unsetSurfs[i];
                        if (surface.Frozen) continue;
                        if ((surface.ShapeType == IwMTNFaceShapeType.Unknown
                            || surface.ShapeType == IwMTNFaceShapeType.Blendcorner))
                        {
                            if (surface.BuildingSurfaceCompleted == false)
                            {
                                incompleteSurfs.Add(surface);
                                originalNumberOfSurfs++;
                            }
                        }
                    }

                    currentNumberOfSurfs = incompleteSurfs.Size;

                    if (BuildPhase == IwMTNBuildPhase.BuildSurfacesFromPoints)
                        break;
                }
            }
        }

        /// <summary>
        /// Create an initial surface 
        /// </summary>
        /// <param name="faceGroup">FaceGroup</param>
        /// <param name="curves">Curves</param>
        /// <param name="points">Points</param>
        /// <param name="normals">Normals</param>
        /// <param name="optPlaneNormal">OptPlaneNormal</param>
        /// <returns>IwSurface</returns>
        public IwSurface CreatePlaneProjectionSurface(IwTArray<IwPolyFace> faceGroup,
                                            IwTArray<IwMTNCompositeEdge> curves,
                                            IwTArray<IwVector3d> points,
                                            IwTArray<IwVector3d> normals,
                                            IwVector3d? optPlaneNormal = null)
        {
            // At least three points are needed to span a plane; with fewer, the method returns
            // null.
            if (points.Size < 3)
                return null;

            // The plane orientation comes from the sum of the face normals, normalised. The origin
            // is the centroid of the points, e.g. points (0,0,0), (2,0,0), (1,3,0) average to
            // (1,1,0).
            IwVector3d avgFaceNormal = new IwVector3d(0, 0, 0);
            foreach (var face in faceGroup)
                avgFaceNormal += face.GetNormal();

            avgFaceNormal.Unitize();

            IwVector3d averagePt = new IwVector3d(0, 0, 0);
            foreach (var pt in points)
                averagePt += pt;

            averagePt /= points.Size;

            IwVector3d vec = new IwVector3d(0, 0, 0);

            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();

            IwVector2d uvPt = new IwVector2d();

            IwBSPlane planeSurface = null;
            if (curves != null && curves.Size > 0)
            {
                double maxDist = 0;
                IwMTNCompositeEdge curve = null;
                // Picks the curve with the longest start-to-end chord. Because the test is >=, a
                // later curve wins a tie, and a curve is chosen even if every chord is zero.
                foreach (var cv in curves)
                {
                    var spt = cv.GetStartPoint();
                    double dist = spt.DistanceBetween(cv.GetEndPoint());
                    if (dist >= maxDist)
                    {
                        maxDist = dist;
                        curve = cv;
                    }
                }

                if (curve != null)
                {
                    var pt0 = curve.GetStartPoint();
                    var pt1 = curve.GetEndPoint();

                    IwVector3d planeNormal;
                    if (!optPlaneNormal.HasValue)
                    {
                        // Without an explicit normal, the chord direction of the chosen curve is
                        // used. If that chord is shorter than the linear tolerance, as on a closed
                        // curve, the direction of its first mesh edge is used instead.
                        planeNormal = pt1 - pt0;
                        if (planeNormal.LengthSquared() < IwTolerance.DefaultLinearTolerance * IwTolerance.DefaultLinearTolerance)
                            planeNormal = curve.GetFirstEdge().EndPoint - curve.GetFirstEdge().StartPoint;

                    }
                    else
                        planeNormal = optPlaneNormal.Value;
                    
                    // The face normal and the chosen direction are turned into an orthonormal
                    // frame, and its U and V vectors become the plane axes.
                    avgFaceNormal.MakeUnitOrthoVectors(planeNormal, out IwVector3d planeVecU, out IwVector3d planeVecV, out IwVector3d planeVecNormal);

                    // The plane starts with a very large ±100000 domain. It is trimmed to the
                    // actual data at the end of this method.
                    IwExtent2d planeExtent = new IwExtent2d(new IwVector2d(-100000.000, -100000.000),
                                                        new IwVector2d(  100000.000,    100000.000));

                    planeSurface = new IwBSPlane(averagePt, planeVecU, planeVecV,
                                                 new IwVector2d(1.0, 1.0), planeExtent);
                }
                else
                    IwAssert.Fails();
            }
            else
                planeSurface = new IwBSPlane(averagePt, avgFaceNormal);

            // The uv extent is seeded with the centroid's projection and then grown by each
            // point's projection.
            planeSurface.ProjectPointToUVDomain(averagePt, ref uvPt);

            IwExtent2d extent2d = new IwExtent2d(uvPt);
            foreach (var pt in points)
            {
                planeSurface.ProjectPointToUVDomain(pt, ref uvPt);
                extent2d.AddPoint2d(uvPt);
            }

            // get minimum bounds of curves
            if (curves != null)
            {
                foreach (var curve in curves)
                {
                    if (curve.Curve is IwBSplineCurve bSplineCurve)
                    {
                        // The caller's points array is reused as the buffer for each B-spline
                        // control polygon. Control points also widen the extent, so the trimmed
                        // plane covers curve shapes that bulge past the sample points.
                        bSplineCurve.GetControlPolygon(points);
                        foreach (var pt in points)
                        {
                            planeSurface.ProjectPointToUVDomain(pt, ref uvPt);
                            extent2d.AddPoint2d(uvPt);
                        }
                    }
                }
            }
            
            var diag = extent2d.DiagonalVector;
            // The domain is grown by 5% of its diagonal components. For example, a 10 by 4 uv box
            // is expanded by 0.5 in u and 0.2 in v before trimming.
            extent2d.ExpandAbsolute(diag.x * 0.05, diag.y * 0.05);
            planeSurface.TrimWithDomain(extent2d);

            return planeSurface;
        }

        /// <summary>
        /// Create an initial surface 
        /// </summary>
        /// <param name="faceGroup">FaceGroup</param>
        /// <param name="curves">Curves</param>
        /// <param name="points">Points</param>
        /// <param name="normals">Normals</param>
        /// <param name="optPlaneNormal">OptPlaneNormal</param>
        /// <returns>IwSurface</returns>
        public IwSurface CreateInitialProjectionSurface(IwTArray<IwPolyFace> faceGroup,
                                          IwTArray<IwMTNCompositeEdge> curves,
                                          IwTArray<IwVector3d> points,
                                          IwTArray<IwVector3d> normals,
                                          IwVector3d? optPlaneNormal = null)
        {
            // Delegates unchanged to the plane projection; every argument, the optional normal
            // included, is passed through.
            return CreatePlaneProjectionSurface(faceGroup, curves, points, normals, optPlaneNormal);
        }

        /// <summary>
        /// Creates Composite edge curves
        /// </summary>
        /// <param name="singleCurveForEachEdge">SingleCurveForEachEdge</param>
        /// <param name="createOffsetsAlso">CreateOffsetsAlso</param>
        public void CreateCurves(bool singleCurveForEachEdge, bool createOffsetsAlso)
        {
            IwTArray<IwMTNCompositeEdge> edges = new IwTArray<IwMTNCompositeEdge>();
            GetCompositeEdges(edges);
            int numEdges = edges.Size;

            // Edges are processed independently in parallel. Passing skipCurveCreation as true
            // tells CreateSingleCurve not to create the curve in this call.
            Parallel.For(0, numEdges, ParallelOptions, (i) =>
            {
                edges[i].CreateSingleCurve(singleCurveForEachEdge,
                                           createOffsetsAlso,
                                           skipCurveCreation: true,
                                           out _);
            }
            );      
        }

        /// <summary>
        /// Removes an edge of the original mesh between coplanar faces
        /// and returns the resulting merged face.
        /// </summary>
        /// <param name="edge">Edge</param>
        /// <param name="averageNorm">Average Norm</param>
        /// <returns>IwPolyFace</returns>
        public IwPolyFace DeleteorigMeshEdge(IwPolyEdge edge, IwVector3d averageNorm)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            // The merge is done on OrigMesh. The removed edges are collected into a local list
            // that is then discarded, and only the merged face is returned.
            OrigMesh.RemoveEdgeBetweenCoplanarFaces(edge, true, averageNorm, edges,
                                   out IwPolyFace face, false);
            return face;
        }

        /// <summary>
        /// Extract curvature from Surface
        /// </summary>
        public void ExtractCurvaturesFromSurfaces()
        {
        }

        /// <summary>
        /// Determine if the turning direction changes between three consecutive edges.
        /// </summary>
        /// <param name="firstEdge">firstEdge</param>
        /// <param name="secondEdge">secondEdge</param>
        /// <param name="thirdEdge">thirdEdge</param>
        /// <returns>result</returns>
        public static bool DoEdgesInflect(IwPolyEdge firstEdge, IwPolyEdge secondEdge, IwPolyEdge thirdEdge)
        {
            IwVector3d firstEdgeCCWvec = firstEdge.CCWVector;
            IwVector3d secondEdgeCCWvec = secondEdge.CCWVector;
            IwVector3d thirdEdgeCCWvec = thirdEdge.CCWVector;

            // Here * is the cross product of consecutive edge directions. A dot product below
            // 1e-12 means the two turns have opposite sense, or that one pair is parallel and
            // gives a zero cross, so collinear edges also count as inflecting.
            IwVector3d firstCross = firstEdgeCCWvec * secondEdgeCCWvec;
            IwVector3d secondCross = secondEdgeCCWvec * thirdEdgeCCWvec;
            if (firstCross.Dot(secondCross) < 1e-12)
                return true;
            return false;
        }

        /// <summary>
        /// Marks the minimal mesh path between the ends of an edge chain,
        /// splitting the chain where the path is too long compared to it.
        /// </summary>
        /// <param name="polyEdges">Edges</param>
        /// <param name="accuracyScale">Accuracy Scale</param>
        public void DrawMinimalPathWithRefinement(IwTArray<IwPolyEdge> polyEdges, double accuracyScale)
        {
            IwTArray<IwPolyEdge> resultEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> partialEdges = new IwTArray<IwPolyEdge>();
            IwPolyVertex firstVert = polyEdges.FirstElement.StartVertex;
            IwPolyVertex lastVert = polyEdges.LastElement.EndVertex;

            // A closed chain has no distinct ends to join, so it is cut into up to four runs and
            // each run is handled recursively. For example, 10 edges give divVol 2.5 and cut
            // points 2, 5, 7 and 10, so the runs have 2, 3, 2 and 3 edges.
            if (firstVert == lastVert)
            {
                int count = Math.Min(4, polyEdges.Size);
                double divVol = polyEdges.Size / (count * 1.0);

                int eraseCount = 0;
                for (int i = 0; i < count; i++)
                {
                    int iterEnd = (int)Math.Floor((i + 1) * divVol);

                    int remove = iterEnd - eraseCount;
                    partialEdges.ReSet();
                    for (int j = 0; j < remove; j++)
                    {
                        partialEdges.Add(polyEdges.FirstElement);
                        // Edges are removed from the front of the caller's array as they are
                        // moved, so polyEdges is consumed by this split.
                        polyEdges.RemoveFirst();
                    }

                    eraseCount += remove;
                    DrawMinimalPathWithRefinement(partialEdges, accuracyScale);
                }
                return;
            }
            
            var pass = Teltazo.SolidsSharp.Mesh.IwMinimalPathOnMesh.
                FindMinimalPathBetweenVertices(firstVert, lastVert, resultEdges);

            double originalDistance = AverageEdgeLength(polyEdges);
            // If the minimal path strays farther from the chain than the chain's average edge
            // length times accuracyScale, the chain is halved and each half is retried. For
            // example, 7 edges split into the first 3 and the last 4.
            if (MaxDistanceToEdgeSet(resultEdges, polyEdges) > originalDistance * accuracyScale)
            {
                if (polyEdges.Size > 1)
                {
                    int half = polyEdges.Size / 2;
                    int ss = partialEdges.Append(polyEdges);
                    polyEdges.RemoveAt(0, half);
                    partialEdges.SetSize(half);

                    DrawMinimalPathWithRefinement(partialEdges, accuracyScale);
                    DrawMinimalPathWithRefinement(polyEdges, accuracyScale);
                    return;
                }
            }

            // The accepted path is marked as a sharp boundary on both sides of each edge, and its
            // two ends become brep vertices, which later splits in DrawOnOriginalMesh stop at.
            foreach (var eg in resultEdges)
            {
                Attr(eg).IsSmooth = false;
                if (eg.Radial != null)
                    Attr(eg.Radial).IsSmooth = false;
            }

            Attr(firstVert).isBrepVertex = true;
            Attr(lastVert).isBrepVertex = true;
        }

        /// <summary>
        /// Draws the composite face boundaries onto the original mesh as minimal paths
        /// between brep vertices.
        /// </summary>
        /// <param name="accuracyScale">Accuracy Scale</param>
        public void DrawOnOriginalMesh(double accuracyScale)
        {
            IwTArray<IwMTNCompositeFace> compositeFaces = new IwTArray<IwMTNCompositeFace>();
            GetCompositeFaces(compositeFaces);

            IwTArray<IwMTNCompositeEdge> compEdges = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwPolyEdge> origMEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> drawnOnEdges = new IwTArray<IwPolyEdge>();
            foreach (var compFace in compositeFaces)
            {
                // Each composite edge's mesh edges are cut into runs. A run takes its first edge
                // unconditionally and then extends until an edge starts at a vertex already marked
                // as a brep vertex.
                compFace.GetOrderdCompositeEdges(compEdges);
                foreach (var ce in compEdges)
                {
                    ce.CopyEdgesChecked(origMEdges);
                    while (origMEdges.Size > 0)
                    {
                        drawnOnEdges.ReSet();
                        drawnOnEdges.Add(origMEdges.FirstElement);
                        origMEdges.RemoveFirst();
                        foreach (var cmplste in origMEdges)
                        {
                            if (Attr(cmplste.StartVertex).isBrepVertex)
                                break;
                            drawnOnEdges.Add(cmplste);
                        }
                        if (drawnOnEdges.Size > 1)
                            origMEdges.RemoveAt(0, drawnOnEdges.Size - 1);

                        DrawMinimalPathWithRefinement(drawnOnEdges, accuracyScale);
                    }
                }
            }
        }

        /// <summary>
        /// Detect edges by comparing the size of the coincident face to the current face of the edge.
        /// </summary>
        /// <param name="mesh">Mesh</param>
        /// <param name="maxLengthRatio">Max Length Ratio</param>
        /// <param name="edgesFound">Edges Found</param>
        public static void EdgeDetectionByFaceMaxEdgeLength(IwPolyBrep mesh, double maxLengthRatio,
                                                             IwTArray<IwPolyEdge> edgesFound)
        {
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            mesh.GetPolyEdges(polyEdges);
            // A new mark is taken from the mesh before the IsMarked checks below; the returned
            // value itself is not used.
            int mark = mesh.NewMark();

            foreach (var polyEdge in polyEdges)
            {
                if (polyEdge.IsMarked()) continue;
                polyEdge.Mark();
                // Both sides of a manifold edge are marked, so each edge pair is tested once. With
                // ratio 2 and longest face edges of 3 and 7, the test 7 > 6 holds and the edge is
                // reported.
                if (polyEdge.IsManifold())
                {
                    polyEdge.Radial.Mark();
                    var curFaceMax = polyEdge.PolyFace.MaxEdgeLength();
                    var adjFaceMax = polyEdge.Radial.PolyFace.MaxEdgeLength();

                    if (curFaceMax > maxLengthRatio * adjFaceMax || adjFaceMax > maxLengthRatio * curFaceMax)
                    {
                        edgesFound.Add(polyEdge);
                    }
                }
            }
        }

        /// <summary>
        /// Input Edges Detection By Face Angle
        /// </summary>
        /// <param name="edges">Edges</param>
        /// <param name="angleOfEdgeDeg">Angle Of Edge Deg</param>
        /// <param name="edgesFound">Edges Found</param>
        /// <param name="CollectBiggerAngleEdgeOnly">CollectBiggerAngleEdgeOnly</param>
        public static void InputEdgesDetectionByFaceAngle(IwTArray<IwPolyEdge> edges, double angleOfEdgeDeg, IwTArray<IwPolyEdge> edgesFound, bool CollectBiggerAngleEdgeOnly = false)
        {
            edgesFound.ReSet();
            if (edges.Size == 0)
                return;
            int mark = edges.FirstElement.PolyBrep.NewMark();
            IwTArray<IwPolyEdge> allRadials = new IwTArray<IwPolyEdge>();

            foreach (var edge in edges)
            {
                if (edge.IsMarked()) continue;
                edge.Mark();
                // Edges that are not manifold are reported unless only large-angle edges are
                // wanted. All their radials are marked, so the same junction is not reported again
                // through another radial.
                if (!edge.IsManifold())
                {
                    edge.GetAllRadials(allRadials);

                    if (!CollectBiggerAngleEdgeOnly)
                        edgesFound.Add(edge);

                    foreach (var radial in allRadials)
                        radial.Mark();

                    continue;
                }
                edge.Radial.Mark();
                // A manifold edge is reported when its dihedral angle reaches the threshold; the
                // comparison is >=, so an angle equal to the threshold is included.
                if (edge.GetRadialAngleInDegrees() >= angleOfEdgeDeg)
                {
                    edgesFound.Add(edge);
                    continue;
                }
            }
        }

        /// <summary>
        /// Find Vertices in triangle on polyFace.
        /// </summary>
        /// <param name="polyFace">Poly Face</param>
        /// <param name="pV0">PV0</param>
        /// <param name="pCCWV">PCCWV</param>
        /// <param name="pCWV">PCWV</param>
        /// <param name="rInsideVertices">RInside Vertices</param>
        /// <returns>Status</returns>
        public static IwStatus FindVerticesInTriangleOnPolyFace(IwPolyFace polyFace,
                                                IwPolyEdge pV0,
                                                IwPolyEdge pCCWV,
                                                IwPolyEdge pCWV,
                                                IwTArray<IwPolyVertex> rInsideVertices)
        {
            rInsideVertices.ReSet();
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            polyFace.GetPolyVertices(polyVertices);

            IwTArray<IwPolyVertex> triVertices = new IwTArray<IwPolyVertex>();
            // The triangle corners are the start vertices of the three given edges, taken in the
            // order pV0, pCCWV, pCWV.
            triVertices.Add(pV0.StartVertex);
            triVertices.Add(pCCWV.StartVertex);
            triVertices.Add(pCWV.StartVertex);

            IwTArray<IwVector3d> triPoints = new IwTArray<IwVector3d>();
            for (int i = 0; i < 3; i++)
                triPoints.Add(triVertices[i].Point);

            IwVector3d v01 = triPoints[1] - triPoints[0];
            IwVector3d v02 = triPoints[2] - triPoints[0];

            IwVector3d v0 = triPoints[0];
            IwVector3d normal = v01 * v02;
            normal.Unitize();
            // Collinear or coincident corners give a cross product that is near zero, and the
            // method returns ENTITY_NOT_VALID without collecting anything.
            if (normal.LengthSquared() <= IwTolerance.DefaultLinearTolerance * IwTolerance.DefaultLinearTolerance)
                return IwStatus.ENTITY_NOT_VALID;

            double h = 0;
            // h is the distance from the third corner to the line through the first corner along
            // v01, so triQuad is the triangle area (base times height over two).
            IwGeometryUtilities.LinePointDistance(triPoints[0], v01, triPoints[2], ref h);

            double triQuad = v01.Length() * h / 2;
            double linTol = polyFace.Tolerance;
            // The plane distance tolerance scales with the triangle area. For example, area 50 and
            // face tolerance 0.001 give 0.05.
            double faceTol = triQuad * linTol;

            for (int i = 0; i < polyVertices.Size; i++)
            {
                IwPolyVertex polyVertex = polyVertices[i];
                int foundPV = 0;
                // Corner vertices are never reported. Other vertices must be near the triangle's
                // plane and pass the in-triangle test with the face tolerance.
                if (!triVertices.FindElement(polyVertex, out foundPV))
                {
                    double distance = 0;
                    IwVector3d point = polyVertex.Point;
                    IwGeometryUtilities.PlanePointDistance(v0, normal, point, ref distance);
                    if (distance > faceTol)
                        continue;

                    if (IwGeometryUtilities.IsPointInTriangle(triPoints[0], triPoints[1],
                        triPoints[2], point, polyFace.Tolerance))
                    {
                        rInsideVertices.Add(polyVertex);
                    }
                }
            }
            return IwStatus.SUCCESS;
        }

    }
}
