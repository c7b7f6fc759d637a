/*
 * Classifies a point against a trimmed face, either as a UV parameter point (PointClassify) or as
 * a 3D point (Point3DClassify), which first solves for the point's UV on the surface and then
 * hands that UV to PointClassify. PointClassify first tries a quick answer from the leaf nodes of
 * the trimmed-surface cache tree. Near a boundary it instead measures the point against the trim
 * curve of one edge. Otherwise it fires a ray curve through the point along a surface parameter
 * direction and reads the class from CurveOnClassify, with a second ray, and then a segment test
 * near closed seams, as fallbacks. Point3DClassify checks the cache out and turns its point test
 * off while solving, then restores the flag and checks the cache back in.
 * RemoveParameterSpaceCurves sends a pre-edit notification and then clears the UV trim curve of
 * every edgeuse of the upward faceuse.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.BrepOperations;


namespace Teltazo.SolidsSharp.Brep
{
    /// 
    /// An IwFace is a topological representation of a boundary of a volume in the coedge model. An IwFace consists of an 
    /// underlying geometric surface, a set of IwLoops and vertices. The underlying geometric surface is trimmed, i.e., the 
    /// 2d extent of the IwSurface given by UVDomain is not the root domain of the underlying surface. An IwFace has only 
    /// one upward pointer to the Shell which lists the IwFace as a boundary. There are no pointers from the IwFace to the
    /// underlying volume.
    /// 
    /// In determining the relationship between an IwFace and its volume, we make some simplifying conventions. For the 
    /// purpose of calculating which side of a IwSurface is inside, left, upward, etc., we consider an IwFace to be contained
    /// within exactly one volume which will usually be unbounded for an open model. Then, no IwFace will ever be shared.
    /// In other words there will never be two upward pointers. This is the same convection made by Parasolid. Note that
    /// an IwFace could be embedded such that if also considered to be contained in another volume which is not to the
    /// "outside" of the open model.
    /// 
    /// In addition, we consider an open model to be so by virtue of an outer, infinitely expanding volume in which the
    /// model is contained. This "unbounded" volume takes the place of the "world" as implemented by Parasolid. It is assigned
    /// the World ID which is -1 so that its serial number can be selected to be the index into an array of volumes for convienence.
    /// </summary>
    public partial class IwFace : IwTopology, IIdentifiable
    {
        #region Public Functions

        /// 
        /// Geometrically classify the location of a point in the trimmed surface uv 
        /// space relative to the face.
        /// 
        /// Point to classify
        /// 
        /// Should UV classification bother to determine if the point
        /// intersects the face boundary?  If so, the additional expense will
        /// be incurred, but the IwFacePointClassType.OnBound information might
        /// be useful.
        /// 
        /// 
        /// For some point/surface combinations, the classification algorithm can
        /// become unstable.  If this value is true, then the point gets an IwPointClass
        /// value, but no geometrical test (e.g., a ray test) is actually performed
        /// yielding pcPointClass == IwPointClass.Uncertain and peUncertainReason =
        /// IwUncertainReasonType.DegenerateRay.  When classifying many points of a face
        /// statistically, you can often get what you need by leaving this option
        /// set to false.
        /// 
        /// 
        /// Classification structure
        public void PointClassify(IwVector2d crUVPointToClassify, bool bIntersectWFaceBoundary, bool bUseUVClassification, ref IwPointClass rPointClassification)
        {
            IwSurface loSurface = Surface;
            // The cache is looked up by the surface and may be null, in which case the cached
            // shortcut is skipped and the ray test below is used.
            IwTrimSrfCacheRef loCache = (IwTrimSrfCacheRef)IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, loSurface);
            // The cached shortcut runs only when boundary hits are not requested. The cache must
            // also hold trimmed-surface data with face containment already computed and not
            // invalidated by a face edit. The surface's owner must be this face, so the cached
            // node classes belong to this face's trims.
            if (loCache != null && !bIntersectWFaceBoundary && loCache.HaveTrimmedSurfaceCache && loCache.m_bFaceContainmentDone && !loCache.FaceWasModified && (IwFace)Surface.SurfaceOwner == this)
            {
                // A zero-size extent built from the point, so the tree query returns the nodes
                // whose boxes contain the point.
                IwExtent2d loExtent2d = new IwExtent2d(crUVPointToClassify);
                IwTArray<int> laNodeHandles = new IwTArray<int>(30);
                IwTArray<int> laLeaves = new IwTArray<int>(30);
                // FindUVNodes returns nodes at every tree level; a node whose first child is -1
                // has no children and is kept as a leaf.
                loCache.FindUVNodes(loExtent2d, laNodeHandles);
                for (int i = 0; i < laNodeHandles.Size; i++)
                {
                    if (loCache.Tree.GetChild1OfNode(laNodeHandles[i]) == -1)
                    {
                        laLeaves.Add(laNodeHandles[i]);
                    }
                }

                // Scratch buffers that the node queries below fill in; they are reused across
                // leaves.
                IwTArray<int> laCurveLists = new IwTArray<int>(100);
                IwTArray<int> laNodeVertexList = new IwTArray<int>(100);
                for (int j = 0; j < laLeaves.Size; j++)
                {
                    int leaf = laLeaves[j];
                    // The leaf's node data is a handle into the auxiliary manager, which holds the
                    // leaf's classification and UV box.
                    int loHandle = loCache.Tree.GetNodeData(leaf);
                    IwAuxDataRef loAuxDataRef = loCache.m_sAuxMgr[loHandle];
                    // The leaves are scanned in order, and the first leaf that is wholly outside
                    // or wholly inside decides the result at once; an outside leaf yields Unknown.
                    if (loAuxDataRef.m_eNodeClass == IwNodeClassType.Outside)
                    {
                        rPointClassification.PointClass = IwPointClassType.Unknown;
                        return;
                    }

                    if (loAuxDataRef.m_eNodeClass == IwNodeClassType.Inside)
                    {
                        // A leaf wholly inside the trims gives a Face class with zero deviation
                        // and the input UV as the surface parameter.
                        rPointClassification.PointClass = IwPointClassType.Face;
                        rPointClassification.ObjectUsed = this;
                        rPointClassification.Deviation = 0.0;
                        rPointClassification.SurfUVParameter = crUVPointToClassify;
                        return;
                    }

                    // Boundary analysis is done only when the first leaf is on a boundary. A
                    // boundary leaf at a later index is passed over, and the loop goes on to the
                    // next leaf.
                    if (loAuxDataRef.m_eNodeClass == IwNodeClassType.OnBoundary && j == 0)
                    {
                        // bHasMoreThanOneCurve marks a leaf region the single-curve test below
                        // cannot handle. loEdgeuse and loEdgeuse2 collect at most two edgeuses,
                        // and the second is accepted only when it shares the first one's edge.
                        bool bHasMoreThanOneCurve = false;
                        IwEdgeuse loEdgeuse = null;
                        IwEdgeuse loEdgeuse2 = null;
                        int n;
                        for (n = 0; n < laLeaves.Size && !bHasMoreThanOneCurve; n++)
                        {
                            // Any vertex in a leaf sets the flag and stops the scan, so the code
                            // skips the curve tests and goes on to the ray test.
                            loCache.GetVertexListOfNode(laLeaves[n], laNodeVertexList);
                            if (laNodeVertexList.Size != 0)
                            {
                                bHasMoreThanOneCurve = true;
                                break;
                            }

                            // Collects the curve-list records of a leaf; each record points at the
                            // edgeuse whose trim curve passes through it.
                            loCache.GetCurveListOfNode(laLeaves[j], laCurveLists);
                            for (int k = 0; k < laCurveLists.Size; k++)
                            {
                                IwCurveListRef loCurveListRef = loCache.m_sCurveLists[laCurveLists[k]];
                                IwEdgeuse loEdgeUse = (loCurveListRef.m_pEU as IwEdgeuse);
                                IwAssert.NotNull(loEdgeUse);
                                // Edgeuses already collected are ignored, so repeated curve
                                // records of one edgeuse do not count as extra curves.
                                if (loEdgeUse != loEdgeuse && loEdgeUse != loEdgeuse2)
                                {
                                    if (loEdgeuse == null)
                                    {
                                        loEdgeuse = loEdgeUse;
                                        continue;
                                    }

                                    // A second, different edgeuse is accepted only when it belongs
                                    // to the same edge, as when one edge is used twice by the
                                    // face.
                                    if (loEdgeuse2 == null && loEdgeUse.Edge == loEdgeuse.Edge)
                                    {
                                        loEdgeuse2 = loEdgeUse;
                                        continue;
                                    }

                                    // An edgeuse of any other edge, or a third use, means several
                                    // edges meet here, so the single-curve test is abandoned.
                                    bHasMoreThanOneCurve = true;
                                    break;
                                }
                            }
                        }

                        // With exactly one edge near the point, the point is compared with the
                        // closest point on that edgeuse's UV trim curve.
                        if (!bHasMoreThanOneCurve && loEdgeuse != null && loEdgeuse.UVTrimCurve != null)
                        {
                            // The trim curve is solved in a 3D vector space, so the UV point is
                            // padded with z = 0 as the solver's target.
                            IwVector3d crGlobalEstimate = new IwVector3d(crUVPointToClassify.x, crUVPointToClassify.y, 0.0);
                            // The solution array comes from a pool and is handed back in the
                            // finally block on every path, including the returns and the continue.
                            IwSolutionArray loSolutionArray = IwSolutionArray.RecycleSolution();
                            try
                            {
                                // Minimizes the distance from the point over the curve's whole
                                // natural interval at 1e-6, asking for a single solution. Any
                                // other solution count skips this test.
                                loEdgeuse.UVTrimCurve.GlobalPointSolve(loEdgeuse.UVTrimCurve.NaturalInterval, IwSolverOperationType.Minimize, crGlobalEstimate, 1E-06, null, null, IwSolutionRequestedType.Single, loSolutionArray);
                                if (loSolutionArray.Size == 1)
                                {
                                    IwSolution loSolution = loSolutionArray[0];
                                    double lrUParameter = loSolution.m_vStart[0];
                                    IwVector3d loClosestPoint = default(IwVector3d);
                                    loEdgeuse.UVTrimCurve.EvaluatePoint(lrUParameter, out loClosestPoint);
                                    // If the closest curve point lies outside this leaf's UV box,
                                    // the continue moves to the next leaf. That also skips the
                                    // second-edgeuse test and the Unknown return for this leaf.
                                    if (!loAuxDataRef.m_sUVDomain.ContainsPoint2d(new IwVector2d(loClosestPoint.x, loClosestPoint.y)))
                                    {
                                        continue;
                                    }

                                    IwVector3d loCurveNormal = default(IwVector3d);
                                    IwVector3d loPoint = default(IwVector3d);
                                    IwVector3d loCurveBinormal = default(IwVector3d);
                                    // The surface point and the first output of EvaluateBinormal
                                    // at the closest parameter are subtracted below to give
                                    // normal2. The binormal gives the side of the edgeuse.
                                    Surface.EvaluatePoint(crUVPointToClassify, out loPoint);
                                    loEdgeuse.EvaluateBinormal(lrUParameter, false, out loCurveNormal, out loCurveBinormal);
                                    IwVector3d normal2 = loPoint - loCurveNormal;
                                    IwEdge edge = loEdgeuse.Edge;
                                    double length = normal2.LengthSquared();
                                    // The edge tolerance is squared so it can be compared with the
                                    // squared offset length on the following lines.
                                    double lrEdgeTolerance = edge.Tolerance;
                                    lrEdgeTolerance *= lrEdgeTolerance;
                                    // With boundary reporting on, a near hit is reported as an
                                    // Edge with the true distance as deviation and the closest
                                    // curve parameter.
                                    if (bIntersectWFaceBoundary && length < edge.Tolerance)
                                    {
                                        rPointClassification.PointClass = IwPointClassType.Edge;
                                        rPointClassification.ObjectUsed = edge;
                                        rPointClassification.Deviation = normal2.Length();
                                        rPointClassification.CrvParameter = lrUParameter;
                                        return;
                                    }

                                    // Face when the offset is within the squared edge tolerance,
                                    // or does not point against the binormal. Example: binormal
                                    // (0,1,0) and offset (0,0.5,0) give dot 0.5 > -1e-12, so Face.
                                    // With offset (0,-0.5,0) the dot is -0.5 and the squared
                                    // length 0.25 exceeds 0.01² = 1e-4, so the code falls through.
                                    if (length < lrEdgeTolerance || loCurveBinormal.Dot(normal2) > -1E-12)
                                    {
                                        rPointClassification.PointClass = IwPointClassType.Face;
                                        rPointClassification.ObjectUsed = this;
                                        rPointClassification.Deviation = 0.0;
                                        rPointClassification.SurfUVParameter = crUVPointToClassify;
                                        return;
                                    }
                                }
                            }
                            finally
                            {
                                IwSolutionArray.RecycleSolution(loSolutionArray);
                            }
                        }

                        // The second use of the same edge gets the same test, but without the
                        // leaf-box check or the squared-tolerance acceptance. Its sign test is
                        // strict: the dot must exceed +1e-12.
                        if (!bHasMoreThanOneCurve && loEdgeuse2 != null && loEdgeuse2.UVTrimCurve != null)
                        {
                            IwVector3d crGlobalEstimate = new IwVector3d(crUVPointToClassify.x, crUVPointToClassify.y, 0.0);
                            IwSolutionArray loSolutionArray2 = IwSolutionArray.RecycleSolution();
                            try
                            {
                                loEdgeuse2.UVTrimCurve.GlobalPointSolve(loEdgeuse2.UVTrimCurve.NaturalInterval, IwSolverOperationType.Minimize, crGlobalEstimate, 1E-06, null, null, IwSolutionRequestedType.Single, loSolutionArray2);
                                if (loSolutionArray2.Size == 1)
                                {
                                    IwSolution loSolution2 = loSolutionArray2[0];
                                    double lrUParameter2 = loSolution2.m_vStart[0];
                                    IwVector3d loCurveNormal2 = default(IwVector3d);
                                    IwVector3d loPoint2 = default(IwVector3d);
                                    IwVector3d loCurveBinormal2 = default(IwVector3d);
                                    Surface.EvaluatePoint(crUVPointToClassify, out loPoint2);
                                    loEdgeuse2.EvaluateBinormal(lrUParameter2, false, out loCurveNormal2, out loCurveBinormal2);
                                    IwVector3d value = loPoint2 - loCurveNormal2;
                                    IwEdge edge2 = loEdgeuse2.Edge;
                                    if (bIntersectWFaceBoundary && value.Length() < edge2.Tolerance)
                                    {
                                        rPointClassification.PointClass = IwPointClassType.Edge;
                                        rPointClassification.ObjectUsed = edge2;
                                        rPointClassification.Deviation = value.Length();
                                        rPointClassification.CrvParameter = lrUParameter2;
                                        return;
                                    }

                                    if (loCurveBinormal2.Dot(value) > 1E-12)
                                    {
                                        rPointClassification.PointClass = IwPointClassType.Face;
                                        rPointClassification.ObjectUsed = this;
                                        rPointClassification.Deviation = 0.0;
                                        rPointClassification.SurfUVParameter = crUVPointToClassify;
                                        return;
                                    }
                                }
                            }
                            finally
                            {
                                IwSolutionArray.RecycleSolution(loSolutionArray2);
                            }
                        }

                        // A single or absent edgeuse that neither test accepted ends as Unknown
                        // without firing a ray.
                        if (!bHasMoreThanOneCurve)
                        {
                            rPointClassification.PointClass = IwPointClassType.Unknown;
                            return;
                        }
                    }
                }
            }

            //if we can't find a pairing cached node, resort to ray test.
            bool preservePointClass = rPointClassification.IsOnClosedSeam();
            // Ray tolerance is 1e-6 for UV classification; for 3D classification it is replaced
            // below by the face's own Tolerance.
            IwCurve loRayCurve = null;
            double lrRayTolerance = 1E-06;
            IwVector2d loPoint2d = crUVPointToClassify;
            IwExtent2d uvDomain = UVDomain;
            IwVector2d loMaxUV = uvDomain.Max;
            uvDomain = UVDomain;
            IwVector2d loMinUV = uvDomain.Min;
            bool isUIncreasingAlongRay = true;
            // Chooses the ray direction flag from the nearer v boundary. Example: v domain [0,10]
            // and point v = 8 give |10-8| = 2 < |0-8| = 8, so the flag is false. The singularity
            // probe below then uses v = 0.
            if (Math.Abs(loMaxUV.y - loPoint2d.y) < Math.Abs(loMinUV.y - loPoint2d.y))
            {
                isUIncreasingAlongRay = false;
            }

            bool hasUVToleranceBeenSet = true;
            IwCurve loRayFireCurve = null;
            // Without UV classification, the UV-tolerance flag passed to CreateSurfaceRay is
            // turned off and the face tolerance is used.
            if (!bUseUVClassification)
            {
                hasUVToleranceBeenSet = false;
                lrRayTolerance = Tolerance;
            }

            // The brep cache is used only for 3D classification, and even then only unless a
            // planar iso curve replaces the ray.
            bool isBrepCache = false;
            if (!bUseUVClassification)
            {
                isBrepCache = true;
            }

            // The first ray runs in the U parameter direction from the point, built with a third
            // of the ray tolerance.
            loSurface.CreateSurfaceRay(UVDomain, loPoint2d, hasUVToleranceBeenSet, isUIncreasingAlongRay, IwSrfParamType.UDirection, lrRayTolerance / 3.0, out loRayCurve);
            if (!bUseUVClassification)
            {
                IwExtent3d loExtent3d = default(IwExtent3d);
                // For 3D classification, a scale of one hundredth of the face's bounding-box
                // diagonal is passed to CreateIfPlanar. Example: a diagonal of 200 gives 2.
                CalculateBoundingBox(ref loExtent3d);
                IwVector3d diagonalVector = loExtent3d.DiagonalVector;
                double lrIsoScale = diagonalVector.Length() / 100.0;
                // When CreateIfPlanar returns a curve, it replaces the ray and the brep cache is
                // turned off for the classification.
                IwCurve loPlanarCurve = IwPlanarIsoCurve.CreateIfPlanar(loSurface, IwSrfParamType.UDirection, loPoint2d.x, lrIsoScale, loRayCurve);
                if (loPlanarCurve != null)
                {
                    isBrepCache = false;
                    loRayCurve = loPlanarCurve;
                }
            }

            // A probe point at the ray's end boundary, (u, Max.y) or (u, Min.y) by the direction
            // flag, is tested for a singularity.
            IwVector2d loRayDirection = new IwVector2d(loPoint2d.x, uvDomain.Max.y);
            if (!isUIncreasingAlongRay)
            {
                loRayDirection.y = uvDomain.Min.y;
            }

            // The && binds first: the ray is rebuilt if the probe is a U-direction singularity, or
            // if the ray is degenerate. The first retry flips the direction flag and rebuilds the
            // U ray.
            if (loSurface.IsSingularity(loRayDirection, out IwSrfParamType loSingularParamType) && loSingularParamType == IwSrfParamType.UDirection || loRayCurve.IsDegenerate())
            {
                loRayCurve.Dispose();
                isUIncreasingAlongRay = !isUIncreasingAlongRay;
                loSurface.CreateSurfaceRay(UVDomain, loPoint2d, hasUVToleranceBeenSet, isUIncreasingAlongRay, IwSrfParamType.UDirection, lrRayTolerance / 3.0, out loRayCurve);
                loRayDirection = new IwVector2d(loPoint2d.x, uvDomain.Max.y);
                if (!isUIncreasingAlongRay)
                {
                    loRayDirection.y = uvDomain.Min.y;
                }

                // If the flipped U ray also fails, a V-direction ray is built instead. Its
                // direction flag is picked by the same nearer-boundary rule, applied to x.
                if (loSurface.IsSingularity(loRayDirection, out loSingularParamType) && loSingularParamType == IwSrfParamType.UDirection || loRayCurve.IsDegenerate())
                {
                    isUIncreasingAlongRay = true;
                    if (Math.Abs(loMaxUV.x - loPoint2d.x) < Math.Abs(loMinUV.x - loPoint2d.x))
                    {
                        isUIncreasingAlongRay = false;
                    }

                    loSurface.CreateSurfaceRay(UVDomain, loPoint2d, hasUVToleranceBeenSet, isUIncreasingAlongRay, IwSrfParamType.VDirection, lrRayTolerance / 3.0, out loRayCurve);
                }
            }

            // Only UV classification passes the ray itself as the fire curve; 3D classification
            // leaves it null.
            if (bUseUVClassification)
            {
                loRayFireCurve = loRayCurve;
            }

            // The ray is classified over its whole natural interval as a ray fire, so its
            // intervals carry point classes at their start, middle and end.
            IwCurveClass loCurveClass = new IwCurveClass(loRayCurve, loRayCurve.NaturalInterval, loRayFireCurve, lrRayTolerance);
            loCurveClass.IsRayfire = true;
            try
            {
                // If CurveOnClassify throws in UV mode, the method reruns itself once in 3D mode.
                // That inner call passes false, so its own catch asserts instead of recursing.
                CurveOnClassify(false, loCurveClass, isBrepCache, null);
            }
            catch
            {
                if (bUseUVClassification)
                {
                    PointClassify(crUVPointToClassify, bIntersectWFaceBoundary, false, ref rPointClassification);
                    return;
                }

                IwAssert.Fails();
            }

            // The first interval begins at the point, so its midpoint class is taken as the
            // result. When boundary hits are requested and the start class is known, the start
            // class overrides it.
            IwCurveInterval loInterval = loCurveClass[0];
            rPointClassification = loInterval.MidPointClass;
            if (bIntersectWFaceBoundary && loInterval.StartPointClass.PointClass != IwPointClassType.Unknown)
            {
                rPointClassification = loInterval.StartPointClass;
            }

            // An Unknown end class, or a first interval shorter than 1e-24, is taken as
            // inconclusive, and a second ray is fired in the V direction.
            if (loInterval.EndPointClass.PointClass == IwPointClassType.Unknown || loInterval.Interval.Max - loInterval.Interval.Min < 1E-24)
            {
                bool vertical_flipped_dir = true;

                // Direction flag by the nearer u boundary. Example: u domain [0,4] and point u = 1
                // give |4-1| = 3, which is not less than |0-1| = 1, so the flag stays true.
                if (Math.Abs(loMaxUV.x - loPoint2d.x) < Math.Abs(loMinUV.x - loPoint2d.x))
                {
                    vertical_flipped_dir = false;
                }

                IwCurve v_curve = null;

                loSurface.CreateSurfaceRay(UVDomain, loPoint2d, hasUVToleranceBeenSet, vertical_flipped_dir, IwSrfParamType.VDirection, lrRayTolerance / 3.0, out v_curve);

                // For 3D classification the brep cache is switched back on here, unless a planar V
                // iso curve replaces the ray.
                if (bUseUVClassification == false)
                {
                    IwExtent3d bb = new IwExtent3d();
                    CalculateBoundingBox(ref bb);
                    IwVector3d v = bb.DiagonalVector;
                    double v_scale = v.Length() / 100.0;
                    IwCurve loPlanarCurve = IwPlanarIsoCurve.CreateIfPlanar(loSurface, IwSrfParamType.VDirection, loPoint2d.y, v_scale, v_curve);
                    isBrepCache = true;
                    if (loPlanarCurve != null)
                    {
                        isBrepCache = false;
                        v_curve = loPlanarCurve;
                    }
                }

                if (bUseUVClassification)
                {
                    // In 3D mode loRayFireCurve stays null, so the V ray is classified without a
                    // fire curve.
                    loRayFireCurve = v_curve;
                }

                IwCurveClass v_class = new IwCurveClass(v_curve, v_curve.NaturalInterval, loRayFireCurve, lrRayTolerance);
                v_class.IsRayfire = true;
                // This second CurveOnClassify call is outside any try block, so its exceptions
                // reach the caller.
                CurveOnClassify(true, v_class, isBrepCache, null);
                IwCurveInterval v_loInterval = v_class[0];
                // The V ray's start class is used first, then the U ray's midpoint class if that
                // is Unknown. If boundary hits are requested, a known start class of the U ray
                // takes precedence over both.
                rPointClassification = v_loInterval.StartPointClass;
                if (rPointClassification.PointClass == IwPointClassType.Unknown)
                {
                    rPointClassification = loInterval.MidPointClass;
                }

                if (bIntersectWFaceBoundary && loInterval.StartPointClass.PointClass != IwPointClassType.Unknown)
                {
                    rPointClassification = loInterval.StartPointClass;
                }
            }

            // A last attempt is made for points whose incoming class was on a closed seam, in 3D
            // mode only, when both rays left the class Unknown.
            if (rPointClassification.PointClass == IwPointClassType.Unknown && preservePointClass && !bUseUVClassification)
            {
                double lrOn = 0.4895;
                IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
                // The face must have at least one edge; the first edge is the default choice if
                // the projection below finds nothing.
                GetEdges(edges);
                if (edges.Size == 0)
                {
                    IwAssert.Fails();
                }

                IwEdge loEdge = edges[0];
                IwCurve curve = edges[0].Curve;
                // Samples the first edge's curve at fraction lrOn of its natural interval and
                // solves for that point's UV on the surface, at ten times the ray tolerance.
                curve.EvaluatePoint(curve.NaturalInterval.Evaluate(lrOn), out IwVector3d p);
                IwSolutionArray solutionArray = new IwSolutionArray(16);
                Surface.GlobalPointSolve(UVDomain, IwSolverOperationType.Intersect, p, lrRayTolerance * 10.0, null, IwSolutionRequestedType.Single, solutionArray);
                if (solutionArray.Size > 0)
                {
                    IwSolution loSolution = solutionArray[0];
                    IwVector2d wSrfUV = new IwVector2d(loSolution.m_vStart[0], loSolution.m_vStart[1]);
                    loRayCurve = null;
                    // A UV line segment from the point to the edge sample is lifted onto the
                    // surface and intersected with the face edges. The edge at the segment's end
                    // hit becomes the reference edge.
                    IwCurve.CreateLineSegment(2, false, new IwVector3d(loPoint2d), new IwVector3d(wSrfUV), out loRayCurve);
                    IwAssert.NotNull(loRayCurve);
                    Surface.LiftCurve(UVDomain, loRayCurve, loRayCurve.NaturalInterval, lrRayTolerance, out var lrMaxParamDev, out IwCurve dstSpace, true);
                    IwAssert.NotNull(dstSpace);
                    IwCurveClass loRayCurveClass = new IwCurveClass(dstSpace, dstSpace.NaturalInterval, loRayCurve, lrRayTolerance);
                    loRayCurveClass.IntersectEdges(edges, Surface, isBrepCache, null, false);
                    IwCurveInterval loHitInterval = loRayCurveClass[0];
                    if (loHitInterval.EndPointClass.PointClass != IwPointClassType.Edge)
                    {
                        IwAssert.Fails();
                        return;
                    }

                    loEdge = loHitInterval.EndPointClass.ObjectUsed as IwEdge;
                }

                IwTArray<IwEdge> loopEdges = new IwTArray<IwEdge>();
                // Gathers the edges of the loop that uses the reference edge on this face; if any
                // of them is a seam, the method returns with the class unchanged.
                loEdge.GetEdgeuseOfFace(this).Loopuse.GetEdges(loopEdges);
                foreach (IwEdge loopEdge in loopEdges)
                {
                    if (loopEdge.IsSeam(Surface, false))
                    {
                        return;
                    }
                }
                IwVector2d loBestUV = default(IwVector2d);
                // lrMinDot starts huge and liBestIndex holds a sentinel, so the first loop edge
                // whose sample projects onto the surface is always taken as the current best.
                double lrMinDot = 1.7976931348623158e+307;
                int liBestIndex = 99999999;
                // Picks the loop edge whose unit tangent at fraction lrOn is most nearly
                // perpendicular to the direction from the point to that sample. Example: tangent
                // (1,0,0) gives |dot| 0 with direction (0,1,0), and beats another edge giving
                // |dot| 0.6.
                for (int j = 0; j < loopEdges.Size; j++)
                {
                    curve = loopEdges[j].Curve;
                    IwVector3d[] laEdgeDerivs = new IwVector3d[2];
                    IwExtent1d loEdgeRange = loopEdges[j].Interval;
                    curve.Evaluate(loEdgeRange.Evaluate(lrOn), 1, true, laEdgeDerivs);
                    IwSolutionArray loEdgeSolutions = new IwSolutionArray(16);
                    Surface.GlobalPointSolve(UVDomain, IwSolverOperationType.Minimize, laEdgeDerivs[0], lrRayTolerance * 10.0, null, IwSolutionRequestedType.Single, loEdgeSolutions);
                    if (loEdgeSolutions.Size > 0)
                    {
                        IwSolution loEdgeSolution = loEdgeSolutions[0];
                        IwVector2d loEdgeUV = new IwVector2d(loEdgeSolution.m_vStart[0], loEdgeSolution.m_vStart[1]);
                        IwVector2d loUVDelta = loEdgeUV - loPoint2d;
                        IwVector3d[,] laSrfDerivs = new IwVector3d[2, 2];
                        Surface.Evaluate(loEdgeUV, 1, 1, true, true, true, laSrfDerivs);
                        // The UV offset is mapped to a first-order 3D direction by pairing
                        // laSrfDerivs[1,0] with its u component and laSrfDerivs[0,1] with its v
                        // component.
                        IwVector3d wUnitDir = loUVDelta.x * laSrfDerivs[1, 0] + loUVDelta.y * laSrfDerivs[0, 1];
                        wUnitDir.Unitize();
                        laEdgeDerivs[1].Unitize();
                        double lrDot = Math.Abs(laEdgeDerivs[1].Dot(wUnitDir));
                        if (lrDot < lrMinDot)
                        {
                            lrMinDot = lrDot;
                            liBestIndex = j;
                            loBestUV = loEdgeUV;
                        }
                    }
                }
                // The sentinel remains only if no loop edge sample could be projected onto the
                // surface; the class is then left as it was.
                if (liBestIndex >= 99999999)
                {
                    return;
                }
                IwVector2d wSrfUV2 = loBestUV;
                IwBSplineCurve loSegment = null;
                // A lifted segment from the point to the best edge's UV is intersected with the
                // loop edges, and its end hit decides the side.
                IwBSplineCurve.CreateLineSegment(2, new IwVector3d(loPoint2d), new IwVector3d(wSrfUV2), out loSegment);
                IwAssert.NotNull(loSegment);
                IwCurve dstSpace2 = null;
                Surface.LiftCurve(UVDomain, loSegment, loSegment.NaturalInterval, lrRayTolerance, out var lrMaxParamDev2, out dstSpace2, true);
                IwAssert.NotNull(dstSpace2);
                IwCurveClass loSegmentClass = new IwCurveClass(dstSpace2, dstSpace2.NaturalInterval, loSegment, lrRayTolerance);
                loSegmentClass.IntersectEdges(loopEdges, Surface, isBrepCache, null, false);
                IwCurveInterval loSegmentHit = loSegmentClass[0];
                // At an edge hit, the binormal of the face's edgeuse at the hit parameter is
                // compared with the segment tangent at the interval end. Opposite directions (dot
                // < 0) make the class Face; only PointClass and ObjectUsed are changed.
                if (loSegmentHit.EndPointClass.PointClass == IwPointClassType.Edge)
                {
                    IwEdgeuse eu = (loSegmentHit.EndPointClass.ObjectUsed as IwEdge).GetEdgeuseOfFace(this);
                    IwVector3d[] laSegmentDerivs = new IwVector3d[2];
                    eu.EvaluateBinormal(loSegmentHit.EndPointClass.CrvParameter, false, out var _, out var binormal);
                    dstSpace2.Evaluate(loSegmentHit.Interval.Max, 1, true, laSegmentDerivs);
                    binormal.Unitize();
                    laSegmentDerivs[1].Unitize();
                    if (binormal.Dot(laSegmentDerivs[1]) < 0.0)
                    {
                        rPointClassification.PointClass = IwPointClassType.Face;
                        rPointClassification.ObjectUsed = this;
                    }
                }
            }
        }

        /// 
        /// Geometrically classify the location of a point in 3D relative to the Face
        /// 
        /// Point to classify
        /// 
        /// Tolerance used when proposing a u-v location for purposes of
        /// classification.
        /// 
        /// 
        /// Should UV classification bother to determine if the point
        /// intersects the face boundary?  If so, the additional expense will
        /// be incurred, but the IwFacePointClassType.OnBound information might
        /// be useful.
        /// 
        /// Classification structure
        public void Point3DClassify(IwVector3d cr3DPointToClassify, double d3DPointTolerance, bool bIntersectWFaceBoundary, ref IwPointClass rPointClassification)
        {
            // Forwards with bUseProjection set to false.
            Point3DClassify(cr3DPointToClassify, d3DPointTolerance, bIntersectWFaceBoundary, false, ref rPointClassification);
        }
        /// 
        /// Geometrically classify the location of a point in 3D relative to the Face.
        /// 
        /// Point to classify
        /// 
        /// Tolerance used when proposing a u-v location for purposes of
        /// classification.
        /// 
        /// 
        /// Should UV classification bother to determine if the point
        /// intersects the face boundary?  If so, the additional expense will
        /// be incurred, but the IwFacePointClassType.OnBound information might
        /// be useful.
        /// 
        /// 
        /// See description of internal uv space projection.
        /// 
        /// Classification structure
        public void Point3DClassify(IwVector3d cr3DPointToClassify, double d3DPointTolerance, bool bIntersectWFaceBoundary, bool bUseProjection, ref IwPointClass rPointClassification)
        {
            IwSurface surface = Surface;
            // The pooled solution array is handed back in the outer finally block on every path.
            IwSolutionArray solutionArray = IwSolutionArray.RecycleSolution();
            try
            {
                // Preset to Unknown, so every early return below reports Unknown.
                rPointClassification.PointClass = IwPointClassType.Unknown;
                IwTrimSrfCacheRef reference = (IwTrimSrfCacheRef)IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, surface);
                bool pointTestEnabled = false;
                if (reference != null)
                {
                    // The cache is checked out and its point-test flag is saved, then turned off
                    // during the surface solves; the inner finally block puts both back.
                    IwCacheMgr.CheckOutCache(reference);
                    pointTestEnabled = reference.PointTestEnabled;
                    reference.PointTestEnabled = false;
                }

                try
                {
                    // Solves for the point's UV inside the trimmed domain. It then retries on the
                    // natural domain with the tolerance scaled by 10 and then by 100. Example:
                    // 0.001 becomes 0.01 and then 0.1.
                    surface.GlobalPointSolve(UVDomain, IwSolverOperationType.Intersect, cr3DPointToClassify, d3DPointTolerance, null, IwSolutionRequestedType.Single, solutionArray);
                    if (solutionArray.Size == 0)
                    {
                        surface.GlobalPointSolve(surface.NaturalUVDomain, IwSolverOperationType.Intersect, cr3DPointToClassify, d3DPointTolerance * 10.0, null, IwSolutionRequestedType.Single, solutionArray);
                        if (solutionArray.Size == 0)
                        {
                            // global solve failed twice to find the surface uv parameter
                            // of the probe point; point is probably not on the untrimmed surface.
                            surface.GlobalPointSolve(surface.NaturalUVDomain, IwSolverOperationType.Intersect, cr3DPointToClassify, d3DPointTolerance * 100.0, null, IwSolutionRequestedType.Single, solutionArray);
                            if (solutionArray.Size == 0)
                            {
                                return;
                            }
                        }
                    }

                    IwSolution loSolution = solutionArray[0];
                    IwVector2d loUVPoint = new IwVector2d(loSolution.m_vStart[0], loSolution.m_vStart[1]);
                    // The UV must lie in the trimmed domain widened by a thousandth of its
                    // diagonal. Example: a 3 by 4 domain has diagonal 5, giving a margin of 0.005.
                    double lrDiagonal = UVDomain.DiagonalVector.Length();
                    if (!UVDomain.ContainsPoint2d(loUVPoint, lrDiagonal / 1000.0))
                    {
                        return;
                    }

                    if (reference != null)
                    {
                        // The saved flag is restored before delegating, so PointClassify runs with
                        // the cache's original point-test setting.
                        reference.PointTestEnabled = pointTestEnabled;
                    }
                    PointClassify(loUVPoint, bIntersectWFaceBoundary, bUseUVClassification: false, ref rPointClassification);
                }
                catch
                {
                    // Any exception from the solve or from PointClassify is swallowed, and the
                    // caller gets the class as it stood, starting from the Unknown preset.
                    return;
                }
                finally
                {
                    // On every path, the saved point test flag is put back and the cache checked in
                    // before the method returns.
                    if (reference != null)
                    {
                        reference.PointTestEnabled = pointTestEnabled;
                        IwCacheMgr.CheckInCache(reference);
                    }
                }
            }
            finally
            {
                IwSolutionArray.RecycleSolution(solutionArray);
            }
        }
        /// 
        /// Function to delete ALL parameter space curves in the face tree
        /// 
        public void RemoveParameterSpaceCurves()
        {
            // The pre-edit notification is sent before any trim curve is cleared.
            this.Notify(IwNotifyOperation.PreEditNotification, null, null);

            IwFaceuse lrFaceuse = UpwardFaceuse;
            IwTArray<IwEdgeuse> laEdgeuses = new IwTArray<IwEdgeuse>(256);
            // Collects every edgeuse of the face's upward faceuse, across all of its loops.
            lrFaceuse.GetEdgeuses(laEdgeuses);
            for (int i = 0; i < laEdgeuses.Size; i++)
            {
                IwEdgeuse loEdgeuse = laEdgeuses[i];
                // The backing field is cleared first. The property is checked afterwards, so
                // SetUVTrimCurve runs only when UVTrimCurve still reports a curve.
                if (loEdgeuse.m_pUVTrimCurve != null)
                {
                    loEdgeuse.m_pUVTrimCurve = null;
                }

                if (loEdgeuse.UVTrimCurve != null)
                {
                    loEdgeuse.SetUVTrimCurve(null, 0.0);
                }
            }
        }
        #endregion
    }
}
