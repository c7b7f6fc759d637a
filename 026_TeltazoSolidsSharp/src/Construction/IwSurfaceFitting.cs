using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// Object used to create a fitted surface.
    /// </summary>
    /// @webref boundary_representations:sufaces_fitting
    /// @brief Object used to create a fitted surface.    
        public partial class IwSurfaceFitting : IwAObject
    {
        /// <summary>
        /// Ratio by which the fitted surface is extended.
        /// If it is 0.0 there is no extension. If it is 0.1 the fitted surface will be 10% bigger in U and V.
        /// </summary>
        public double ExtendFittedSurfaceRatio = 0.0;
        private bool alwaysApproximateEdges = false;
        private double curveTol = 0.0;
        private double pointTol = 0.0;
        private IwSurface projSurface;
        /// <summary>
        /// %Weight of corner points regarding point position relative to other points.
        /// </summary>
        public double cornerPointWeight = 1.0;
        /// <summary>
        /// %Weight of corner points regarding normals relative to other points.
        /// </summary>
        public double cornerNormalWeight = 0.01;
        /// <summary>
        /// %Weight of edge points regarding point position relative to other points.
        /// </summary>
        public double edgePointWeight = 0.1;
        /// <summary>
        /// %Weight of edge points regarding normals relative to other points.
        /// </summary>
        public double edgeNormalWeight = 0.001;
        /// <summary>
        ///%Weight of interior points regarding point position relative to other points.
        /// </summary>
        public double interiorPointWeight = 0.01;
        /// <summary>
        ///%Weight of interior points regarding normals relative to other points.
        /// </summary>
        public double interiorNormalWeight = 0.0001;
        /// <summary>
        ///%Weight of exterior points regarding point position relative to other points.
        /// </summary>
        public double exteriorPointWeight = 0.0001;
        /// <summary>
        ///%Weight of exterior points regarding normals relative to other points.
        /// </summary>
        public double exteriorNormalWeight = 0.0001;
        /// <summary>
        ///A collection of 3d points defining the corners of the surface.
        /// </summary>
        public IwTArray<IwVector3d> cornerPoints = new IwTArray<IwVector3d>();
        /// <summary>
        ///A collection of 3d vectors of the surface normals at cornerPoints
        /// </summary>
        public IwTArray<IwVector3d> cornerNormals= new IwTArray<IwVector3d>();
        /// <summary>
        /// A collection of 3d points defining surface edges.
        /// </summary>
        public IwTArray<IwVector3d> edgePoints = new IwTArray<IwVector3d> ();
        /// <summary>
        /// A collection of 3d vectors of the surface normals at edgePoints
        /// </summary>
        public IwTArray<IwVector3d> edgeNormals = new IwTArray<IwVector3d> ();
        /// <summary>
        /// A collection of 3d points defining surface interior.
        /// </summary>
        public IwTArray<IwVector3d> interiorPoints = new IwTArray<IwVector3d>();
        /// <summary>
        /// A collection of 3d vectors of the surface normals at interiorPoints
        /// </summary>
        public IwTArray<IwVector3d> interiorNormals = new IwTArray<IwVector3d>();
        /// <summary>
        /// A collection of 3d points defining surface exterior.
        /// </summary>
        public IwTArray<IwVector3d> exteriorPoints = new IwTArray<IwVector3d>();
        /// <summary>
        /// A collection of 3d vectors of the surface normals at exteriorPoints
        /// </summary>
        public IwTArray<IwVector3d> exteriorNormals = new IwTArray<IwVector3d>();
        /// <summary>
        /// A collection of 3d IwCurves that define constraints to the boundary of the surface.
        /// <remarks>These points must be on the final surface and connected in the order they appear to the other surface they are blended with.</remarks>
        /// </summary>
        public readonly IwTArray<IwCurve> positionCurves = new IwTArray<IwCurve>();
        /// <summary>
        /// Another method of specifying the constraints on the boundary of the surface.
        /// <remarks>Blend sections allow you to control the exact end condition of the surface edge by controlling the surface 
        /// at the edge.  For instance, two surfaces could have to meet with tangency.  A blend section would allow you to define the desired tangency at the edge.</remarks>
        /// </summary>
        public IwTArray<IwBlendSection> blendSections = new IwTArray<IwBlendSection>();
        private IwTArray<IwBSplineCurve> uvBlendCurves = new IwTArray<IwBSplineCurve>();
        /// <summary>
        /// The desired continuity along the length of the edge.
        /// </summary>
        public IwTArray<IwContinuityType> blendContinuities = new IwTArray<IwContinuityType>();
        /// <summary>
        /// User option that instructs the fitting algorithm not to modify approximate edge on fitted surfaces.  Only works in some cases.
        /// </summary>
        public bool AlwaysApproximateEdges
        {
            get
            {
                return this.alwaysApproximateEdges;
            }
            set
            {
                this.alwaysApproximateEdges = value;
            }
        }
        /// <summary>
        /// Tolerance when approximating curves and boundaries.
        /// </summary>
        public double CurveTolerance
        {
            get
            {
                return this.curveTol;
            }
            set
            {
                this.curveTol = value;
            }
        }
        /// <summary>
        /// Use to determine how far off the actual points can be from the final surface.  This is optionally a 
        /// value that can be used to tell the algorithm to be more accurate than the curve tolerance.
        /// </summary>
        public double PointTolerance
        {
            get
            {
                return this.pointTol;
            }
            set
            {
                this.pointTol = value;
            }
        }
        /// <summary>
        /// Dispose memory related to this instance.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    this.cornerPoints.Dispose();
                    this.cornerNormals.Dispose();
                    this.edgePoints.Dispose();
                    this.edgeNormals.Dispose();
                    this.interiorPoints.Dispose();
                    this.interiorNormals.Dispose();
                    this.exteriorPoints.Dispose();
                    this.exteriorNormals.Dispose();
                    IEnumerator<IwCurve> enumerator = this.positionCurves.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            IwCurve curve = enumerator.Current;
                            // This is set when the current position curve is also the 3D curve of
                            // some blend section.
                            bool isSharedCurve = false;
                            using (IEnumerator<IwBlendSection> sections = this.blendSections.GetEnumerator())
                            {
                                while (sections.MoveNext())
                                {
                                    // Blend sections can share their Curve3D with an entry in
                                    // positionCurves, which happens when CreateFittedSurface
                                    // copies section curves in. A shared curve is skipped here and
                                    // disposed with its blend section below, so it is never
                                    // disposed twice.
                                    if (sections.Current.Curve3D == curve)
                                    {
                                        isSharedCurve = true;
                                        break;
                                    }
                                }
                            }
                            if (!isSharedCurve)
                            {
                                curve.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        enumerator.Dispose();
                    }
                    // The curves in positionCurves are disposed before the array itself, because
                    // disposing the array alone does not reach the curves.
                    this.positionCurves.Dispose();
                    IEnumerator<IwBlendSection> enumerator3 = this.blendSections.GetEnumerator();
                    try
                    {
                        while (enumerator3.MoveNext())
                        {
                            IwBlendSection current = enumerator3.Current;
                            current.Dispose();
                        }
                    }
                    finally
                    {
                        enumerator3.Dispose();
                    }
                    this.blendSections.Dispose();
                    // uvBlendCurves holds NURBS copies made by GetNURBS during fitting. This
                    // object owns them, so they are disposed here.
                    IEnumerator<IwBSplineCurve> enumerator2 = this.uvBlendCurves.GetEnumerator();
                    try
                    {
                        while (enumerator2.MoveNext())
                        {
                            IwBSplineCurve current2 = enumerator2.Current;
                            current2.Dispose();
                        }
                    }
                    finally
                    {
                        enumerator2.Dispose();
                    }
                    this.uvBlendCurves.Dispose();
                    this.blendContinuities.Dispose();
                }
                // This is set even when disposing is false, so a later call does nothing.
                IsDisposed = true;
            }
        }
        /// <summary>
        /// Calculate box around all points
        /// </summary>
        /// <returns></returns>
        public IwExtent3d CalculateBoundingBox()
        {
            IwExtent3d newExtent = new IwExtent3d();
            newExtent.Init();
            using (IEnumerator<IwVector3d> enumerator = this.interiorPoints.GetEnumerator())
             {
                 while (enumerator.MoveNext())
                 {
                     IwVector3d vector3d = enumerator.Current;
                     newExtent.AddPoint3d(vector3d);
                 }
             }
            using (IEnumerator<IwVector3d> enumerator = this.cornerPoints.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    IwVector3d vector3d = enumerator.Current;
                    newExtent.AddPoint3d(vector3d);
                }
            }
            using (IEnumerator<IwVector3d> enumerator = this.edgePoints.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    IwVector3d vector3d = enumerator.Current;
                    newExtent.AddPoint3d(vector3d);
                }
            }
            if (this.positionCurves.Size > 0)
            {
                IwExtent3d result = new IwExtent3d();
                using (IEnumerator<IwCurve> enumerator = this.positionCurves.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        enumerator.Current.CalculateBoundingBox(ref result);
                        newExtent.Union(result, ref newExtent);
                    }
                }
            }
            if (this.blendSections.Size > 0)
            {
                IwExtent3d result2 = new IwExtent3d();
                using (IEnumerator<IwBlendSection> enumerator = this.blendSections.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        IwBlendSection current = enumerator.Current;
                        if (current.m_p3DCurve != null)
                        {
                            current.m_p3DCurve.CalculateBoundingBox(ref result2);
                            newExtent.Union(result2, ref newExtent);
                        }
                    }
                }
            }
            return newExtent;
        }
        /// <summary>
        /// Remove points to close to boundaries, otherwise the other boundaries get brought in to the nearby points.
        /// </summary>
        /// <param name="points"></param>
        /// <param name="normals"></param>
        /// <param name="dom"></param>
        public void FilterPointsUsingCurves(IwTArray<IwVector3d> points, IwTArray<IwVector3d> normals, IwExtent2d dom)
        {
            IwTArray<IwVector3d> newPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> newNormals = new IwTArray<IwVector3d>();
            // The cut-off is one hundredth of the UV domain diagonal. For a 10 by 10 domain the
            // diagonal is about 14.14, which gives about 0.141. It applies only to the UV blend
            // curves, because the comparison is made in parameter space.
            double tooCloseDist = dom.DiagonalVector.Length() / 100.0;
            IwSolutionArray solutions = new IwSolutionArray(5);
            IwVector3d approx = new IwVector3d(0.0, 0.0, 0.0);
            // 3D curves are compared with the point itself, in model space, so they use a distance
            // three times PointTolerance. With PointTolerance set to 0.01, any point within 0.03
            // of a curve is dropped.
            double curveTooCloseDist = PointTolerance * 3.0;
            for (int i = 0; i < points.Size; i++)
            {
                bool keepPoint = true;
                // The point is dropped onto the projection surface, and its UV pair is wrapped as
                // a 3D vector so it can be solved against the 2D blend curves. projSurface must be
                // set before this runs, and only CreateFittedSurfaceFromConstraints assigns it.
                this.projSurface.DropPoint(points[i], out IwVector2d uvPoint);
                IwVector3d worldPt = new IwVector3d(uvPoint);
                IwVector3d modelPoint = points[i];
                using (IEnumerator<IwBSplineCurve> enumerator = this.uvBlendCurves.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        IwBSplineCurve current = enumerator.Current;
                        current.GlobalPointSolve(current.NaturalInterval, IwSolverOperationType.Minimize, worldPt, this.CurveTolerance, new double?(tooCloseDist), approx, IwSolutionRequestedType.Single, solutions);
                        // Only the first solution is read, because a single minimum was requested.
                        // The search limit passed in is the same threshold, so no solution also
                        // means the point is not near that curve.
                        if (solutions.Size > 0 && solutions[0].m_vStart.m_dSolutionValue < tooCloseDist)
                        {
                            keepPoint = false;
                            break;
                        }
                    }
                }
                // The checks grow in cost: UV blend curves first, then 3D blend curves, then
                // position curves. A point stops being tested as soon as one check removes it.
                if (keepPoint)
                {
                    using (IEnumerator<IwBlendSection> enumerator2 = this.blendSections.GetEnumerator())
                    {
                        while (enumerator2.MoveNext())
                        {
                            IwBlendSection current2 = enumerator2.Current;
                            // This assumes every blend section has a non-null Curve3D.
                            current2.Curve3D.GlobalPointSolve(current2.Curve3D.NaturalInterval, IwSolverOperationType.Minimize, modelPoint, this.CurveTolerance, new double?(curveTooCloseDist), approx, IwSolutionRequestedType.Single, solutions);
                            if (solutions.Size > 0 && solutions[0].m_vStart.m_dSolutionValue < curveTooCloseDist)
                            {
                                keepPoint = false;
                                break;
                            }
                        }
                    }
                }
                if (keepPoint)
                {
                    using (IEnumerator<IwCurve> enumerator3 = this.positionCurves.GetEnumerator())
                    {
                        while (enumerator3.MoveNext())
                        {
                            IwCurve current3 = enumerator3.Current;
                            current3.GlobalPointSolve(current3.NaturalInterval, IwSolverOperationType.Minimize, modelPoint, this.CurveTolerance, new double?(curveTooCloseDist), approx, IwSolutionRequestedType.Single, solutions);
                            if (solutions.Size > 0 && solutions[0].m_vStart.m_dSolutionValue < curveTooCloseDist)
                            {
                                keepPoint = false;
                                break;
                            }
                        }
                    }
                }
                if (keepPoint)
                {
                    newPoints.Add(points[i]);
                    // normals[i] is read by the same index as points[i]. The two arrays must be
                    // the same length, or the lookup fails.
                    newNormals.Add(normals[i]);
                }
            }
            // The inputs are replaced in place with the kept entries, and points stay paired with
            // their normals. If every point is filtered out, both arrays end up empty.
            normals.ReSet();
            int appendedNormalCount = normals.Append(newNormals);
            points.ReSet();
            int appendedPointCount = points.Append(newPoints);
        }
        /// <summary>
        /// For internal use.
        /// </summary>
        /// <param name="existingSurface"></param>
        /// <param name="uvs"></param>
        /// <param name="points"></param>
        /// <param name="normals"></param>
        /// <param name="pointPenaltyScale"></param>
        /// <param name="normalPentaltyScale"></param>
        /// <param name="CheckPointAccuracyWhenCreateSurf"></param>
        /// <returns></returns>
        public IwBSplineSurface FitExistingSurfaceToPointsAndNornals(IwBSplineSurface existingSurface, IwTArray<IwVector2d> uvs, IwTArray<IwVector3d> points, IwTArray<IwVector3d> normals, double pointPenaltyScale, double normalPentaltyScale, bool CheckPointAccuracyWhenCreateSurf = true)
        {
            // The routine always fails its assertion and returns null, so callers must be ready
            // for a null result.
            IwAssert.Fails(nameof(FitExistingSurfaceToPointsAndNornals));
            return null;
        }
        /// <summary>
        /// Create a fitted surface using the constraints, tolerance and other info in the object.
        /// </summary>
        /// <param name="curveTolerance">Positional tolerance to obey when approximating positionCurves</param>
        /// <param name="pointTolerance">Tolerance to obey when approximating points.</param>
        /// <param name="angleToleranceDeg">Amount to deviate the normals of the points for accuracy.</param>
        /// <param name="projectionSurface">Surface used to guid the fit.  Every point projected to this surface to create the parameter</param>
        /// value of the point.  This should help alieviate unwanted wiggles in the fit surface.
        /// <param name="skipSelfIntersection">Set to true to disable self intersection </param>
        /// <param name="onlyTryOneTime">If true the derivative conditions will be set undesirably low to get a result,
        /// if false it will still keep trying higher values, but more likely to end in a minimum that is undesired.</param>
        /// <param name="createCornerPatch">If the fitted surface has a high valence (more than 5) corner, a patch will be
        /// fitted to it.</param>
        /// <param name="selfIntersectionSurface">If a self intersection is found and it is acceptable to still find a result.
        /// the result will be returned with
        /// selfIntersectionSurface set to true</param>
        /// <param name="maxSubDivisionLevel">Maximum number of times to subdivide the surface to make it fit points more accurately.</param>
        /// <param name="pointPenaltyScale">Tells algorithm whether to push the algorithm to correct angular deviations or positional deviations more.</param>
        /// <param name="curvePenaltyScale">Tells algorithm whether to push the algorithm to correct deviations between curves constraining the boundary of the fit surface and the actual boundary of the fit surface.</param>
        /// <param name="specialPenaltyScale">Tells algorithm whether to correct angle constraints like EnforcedSurface or Block Vertex, or positional constraints like symmetry planes, more than other constraints.</param>
        /// <param name="CheckPointAccuracyWhenCreateSurf">Set to true to keep trying to achieve accurate fit result or make it more accurate, but sometimes it will not be possible or a self intersection will result.</param>
        /// <param name="optMaxSurfKnotSpacing">Limit unwated bulging on the fit surface.</param>
        /// <param name="UsePointCurvesWithNoBlendSection">For internal use.</param>
        /// <param name="UsePointOnly">For internal use, IGNORE IT</param>
        /// <param name="containedHighValence">For internal use.</param>
        public IwSurface CreateFittedSurfaceFromConstraints(double curveTolerance, double pointTolerance, double angleToleranceDeg, IwSurface projectionSurface, bool skipSelfIntersection, bool onlyTryOneTime, bool createCornerPatch, out bool selfIntersectionSurface, int maxSubDivisionLevel, double pointPenaltyScale, double curvePenaltyScale, double specialPenaltyScale, bool CheckPointAccuracyWhenCreateSurf = true, double? optMaxSurfKnotSpacing = null, bool UsePointCurvesWithNoBlendSection = false, bool UsePointOnly = false, bool containedHighValence = false)
        {
            this.CurveTolerance = curveTolerance;
            this.PointTolerance = pointTolerance;
            // projSurface is set here and used later by FilterPointsUsingCurves and
            // CreateFittedSurface. Both depend on this assignment happening first.
            this.projSurface = projectionSurface;
            selfIntersectionSurface = false;
            IwSurfaceMorphing iwSurfaceMorphing = new IwSurfaceMorphing(pointTolerance, curveTolerance, pointPenaltyScale, curvePenaltyScale, specialPenaltyScale, 1.0, 1.0, 1.0, false, 1E-06);
            iwSurfaceMorphing.SubdLevel = maxSubDivisionLevel;
            iwSurfaceMorphing.CheckPointAccuracy = CheckPointAccuracyWhenCreateSurf;
            if (optMaxSurfKnotSpacing.HasValue)
            {
                iwSurfaceMorphing.MaxSurfKnotSpacing = optMaxSurfKnotSpacing.Value;
            }
            IwExtent2d dom = projectionSurface.NaturalUVDomain;
            IwSurface iwSurface = null;
            // UV curves left over from an earlier call are disposed and cleared. This keeps
            // uvBlendCurves index-aligned with blendSections for this run.
            if (this.uvBlendCurves.Size != 0)
            {
                using (IEnumerator<IwBSplineCurve> enumerator2 = this.uvBlendCurves.GetEnumerator())
                {
                    while (enumerator2.MoveNext())
                    {
                        IwBSplineCurve current = enumerator2.Current;
                        current.Dispose();
                    }
                }
                this.uvBlendCurves.ReSet();
            }
            IwTArray<int> failedSectionIndices = new IwTArray<int>();
            int sectionIndex = 0;
            IEnumerator<IwBlendSection> enumerator3 = this.blendSections.GetEnumerator();
            try
            {
                while (enumerator3.MoveNext())
                {
                    IwBlendSection current2 = enumerator3.Current;
                    // The first attempt uses CurveTolerance. If that fails, it retries at 100
                    // times that tolerance, for example 0.001 becomes 0.1, before giving up.
                    int returnCode = this.projSurface.DropCurve(current2.Curve3D, this.CurveTolerance, out IwCurve iwCurve);
                    if (iwCurve != null)
                    {
                        this.uvBlendCurves.Add(iwCurve.GetNURBS(true));
                    }
                    else        
                    {
                        int returnCode2 = this.projSurface.DropCurve(current2.Curve3D, this.CurveTolerance * 100.0, out iwCurve);
                        if (iwCurve == null)
                        {
                            IwAssert.Message("Angular accuracy of blend section has been violated, losing it.");
                            // The index of the section that could not be projected is recorded, so
                            // it can be removed after the loop ends. Removing it during
                            // enumeration would break the loop.
                            failedSectionIndices.Add(sectionIndex);
                        }
                        else
                        {
                            this.uvBlendCurves.Add(iwCurve.GetNURBS(true));
                        }
                    }
                    sectionIndex++;
                }
            }
            finally
            {
                enumerator3.Dispose();
            }
            // Removal runs from the highest index down, so the earlier recorded indices still
            // point at the same entries. blendContinuities must stay the same length as
            // blendSections, or this removal goes wrong.
            for (int failedIndex = failedSectionIndices.Size - 1; failedIndex >= 0; failedIndex--)
            {
                this.blendSections.RemoveAt(failedSectionIndices[failedIndex]);
                this.blendContinuities.RemoveAt(failedSectionIndices[failedIndex]);
            }
            // Filtering only happens when blend sections survived projection. It needs
            // uvBlendCurves to be filled first, which is why it comes after the loop above.
            if (!UsePointOnly && this.blendSections.Size > 0)
            {
                this.FilterPointsUsingCurves(this.interiorPoints, this.interiorNormals, dom);
                this.FilterPointsUsingCurves(this.cornerPoints, this.cornerNormals, dom);
                this.FilterPointsUsingCurves(this.exteriorPoints, this.exteriorNormals, dom);
                this.FilterPointsUsingCurves(this.edgePoints, this.edgeNormals, dom);
            }
            bool createGuideSurface = false;
            double exteriorScale = 0.01;
            iwSurface = this.CreateFittedSurface(iwSurfaceMorphing, 0, selfIntersectionSurface, createGuideSurface, pointTolerance, curveTolerance, angleToleranceDeg, exteriorScale, 1.0, createCornerPatch, UsePointCurvesWithNoBlendSection, UsePointOnly, containedHighValence);
            if (!skipSelfIntersection && iwSurface != null)
            {
                IwTArray<IwCurve> iwTArray2 = new IwTArray<IwCurve>();
                // Any intersection curve found sets selfIntersectionSurface, and the curves
                // are then disposed.
                iwSurface.GlobalSurfaceSelfIntersect(iwSurface.NaturalUVDomain, new double?(this.CurveTolerance / 100.0), null, iwTArray2, null, null, null, null);
                if (iwTArray2.Size > 0)
                {
                    selfIntersectionSurface = true;
                }
                using (IEnumerator<IwCurve> enumerator4 = iwTArray2.GetEnumerator())
                {
                    while (enumerator4.MoveNext())
                    {
                        enumerator4.Current.Dispose();
                    }
                }
                iwTArray2.Dispose();
            }
            if (iwSurface != null && this.ExtendFittedSurfaceRatio != 0.0)
            {
                IwExtent2d iwExtent2d = iwSurface.NaturalUVDomain;
                // Expanding by the ratio grows each side. A ratio of 0.1 makes the domain about
                // 10% larger in U and in V. Only B-spline results are extended.
                iwExtent2d.ExpandRelative(this.ExtendFittedSurfaceRatio);
                if (iwSurface is IwBSplineSurface iwBSplineSurface)
                {
                    iwBSplineSurface.CreateExtendedTrimmedSurface(iwExtent2d, IwContinuityType.GeometricContinuity1, out IwSurface newSurface);
                    if (newSurface != null)
                    {
                        // The original surface is replaced only when the extension succeeds.
                        // Otherwise it is returned unchanged.
                        iwSurface.Dispose();
                        iwSurface = newSurface;
                    }
                }
            }
            return iwSurface;
        }
        /// <summary>
        /// Draws deviations of a fitted surface from its points.
        /// </summary>
        /// <param name="surf"></param>
        /// <param name="points"></param>
        /// <param name="maxDeviation"></param>
        public void DrawDeviations(IwSurface surf, IwTArray<IwVector3d> points, out double maxDeviation)
        {
            maxDeviation = 0.0;
            using (IEnumerator<IwVector3d> enumerator = points.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    IwVector3d point = enumerator.Current;
                    // ClosestPoint already returns the distance, but the surface point is
                    // evaluated again here so the deviation line can be drawn.
                    surf.ClosestPoint(point, out bool success, out double pointDistance, out IwVector2d uvPoint);
                    maxDeviation = Math.Max(maxDeviation, pointDistance);
                    surf.EvaluatePoint(uvPoint, out IwVector3d surfacePoint);
                    Gfx.Red();
                    Gfx.DrawLine(point, surfacePoint);
                    Gfx.DrawPoint(surfacePoint);
                }
            }
        }
        /// <summary>
        /// Draws all points.
        /// </summary>
        public void Draw()
        {
            Gfx.White();
            using (IEnumerator<IwVector3d> enumerator = this.cornerPoints.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    enumerator.Current.Draw();
                }
            }
            Gfx.Black();
            using (IEnumerator<IwVector3d> enumerator = this.interiorPoints.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    enumerator.Current.Draw();
                }
            }
            Gfx.Yellow();
            using (IEnumerator<IwVector3d> enumerator = this.edgePoints.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    enumerator.Current.Draw();
                }
            }
            Gfx.Blue();
            using (IEnumerator<IwVector3d> enumerator = this.exteriorPoints.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    enumerator.Current.Draw();
                }
            }
            Gfx.Red();
            if (this.positionCurves.Size > 0)
            {
                using (IEnumerator<IwCurve> enumerator = this.positionCurves.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        enumerator.Current.Draw();
                    }
                }
            }
            Gfx.Red();
            if (this.blendSections.Size > 0)
            {
                using (IEnumerator<IwBlendSection> enumerator = this.blendSections.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        IwBlendSection bs = enumerator.Current;
                        if (bs.m_p3DCurve != null)
                        {
                            bs.m_p3DCurve.Draw();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Calculate the max distance from a point on the surface to the point it was created from.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="points"></param>
        /// <param name="pointNormals"></param>
        /// <param name="maxPointDist"></param>
        /// <param name="maxNormalAngle"></param>
        /// <param name="averageDistance"></param>
        /// <param name="averageAngle"></param>
        public void TestSurfaceAccuracy(IwSurface result, IwTArray<IwVector3d> points, IwTArray<IwVector3d> pointNormals, out double maxPointDist, out double maxNormalAngle, out double averageDistance, out double averageAngle)
        {
            maxPointDist = 0.0;
            maxNormalAngle = 0.0;
            averageDistance = 0.0;
            averageAngle = 0.0;
            double totalDistance = 0.0;
            double totalAngle = 0.0;
            int angleCount = 0;
            int normalIndex = 0;
            using (IEnumerator<IwVector3d> enumerator = points.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    IwVector3d current = enumerator.Current;
                    result.DropPoint(current, out IwVector2d point);
                    result.EvaluatePoint(point, out IwVector3d surfacePoint);
                    double pointDistance = surfacePoint.DistanceBetween(current);
                    if (pointDistance > maxPointDist)
                    {
                        maxPointDist = pointDistance;
                    }
                    totalDistance += pointDistance;
                    // Normals are taken in order, one per point, for as long as they last. Points
                    // beyond the end of pointNormals are counted in distance only.
                    if (pointNormals.Size > normalIndex)
                    {
                        result.EvaluateNormal(point, true, true, out IwVector3d v);
                        IwVector3d inputNormal = pointNormals[normalIndex++];
                        // Zero-length normals are left out of the angle statistics. If none are
                        // left, angleCount is 0 and averageAngle becomes NaN. An empty points array
                        // makes averageDistance NaN.
                        if (inputNormal.LengthSquared() > 1E-24)
                        {
                            double normalAngle = inputNormal.AngleBetweenInDegrees(v);
                            if (normalAngle > maxNormalAngle)
                            {
                                maxNormalAngle = normalAngle;
                            }
                            totalAngle += normalAngle;
                            angleCount++;
                        }
                    }
                }
            }
            averageDistance = totalDistance / points.Size;
            averageAngle = totalAngle / angleCount;
        }
        /// <summary>
        /// This version of the function creates a surface from points and associated normals of those points.
        /// </summary>
        /// <param name="points"></param>
        /// <param name="normals"></param>
        /// <param name="maxSubdivisionLevel"></param>
        /// <param name="normalWeight"></param>
        /// <param name="tolerance"></param>
        /// <param name="pointPenaltyScale"></param>
        /// <param name="angleToleranceDeg"></param>
        /// <param name="usePointsOnlyNoNormals"></param>
        /// <param name="createCornerPatch"></param>
        /// <param name="selfIntersectionSurface"></param>
        /// <returns></returns>
        public static IwSurface CreateFittedSurfaceFromPointsAndNormals(IwTArray<IwVector3d> points, IwTArray<IwVector3d> normals, int maxSubdivisionLevel, double normalWeight, double tolerance, double pointPenaltyScale, double angleToleranceDeg, bool usePointsOnlyNoNormals, bool createCornerPatch, out bool selfIntersectionSurface)
        {
            selfIntersectionSurface = false;
            IwSurfaceFitting first = new IwSurfaceFitting();
            // All input points are treated as corner points, and normalWeight is applied to them
            // through cornerNormalWeight.
            int returnCode = first.cornerPoints.Append(points);
            int returnCode2 = first.cornerNormals.Append(normals);
            first.cornerNormalWeight = normalWeight;
            first.CurveTolerance = tolerance;
            IwSurface projectionSurface = IwSurfaceFitting.CreateProjectionPlaneFromPointsAndNormals(first.cornerPoints, first.cornerNormals);
            if (projectionSurface == null)
            {
                return null;
            }
            IwSurface result = first.CreateFittedSurfaceFromConstraints(tolerance, tolerance, angleToleranceDeg, projectionSurface, true, true, true, out selfIntersectionSurface, maxSubdivisionLevel, pointPenaltyScale, pointPenaltyScale, pointPenaltyScale, true, null, false, usePointsOnlyNoNormals, false);
            // The projection plane is used only to guide the fit and is disposed once fitting is
            // done. The returned surface does not keep it.
            projectionSurface.Dispose();
            return result;
        }
        /// <summary>
        /// Convenice method for finding maximum values of and array of numbers to evaluate error.
        /// </summary>
        /// <param name="doubles"></param>
        /// <returns></returns>
        public static double MaxDoubleOfArray(IwTArray<double> doubles)
        {
            // The result starts at 0, so an empty or all-negative array returns 0.
            double maxValue = 0.0;
            using (IEnumerator<double> enumerator = doubles.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    double val = enumerator.Current;
                    maxValue = Math.Max(maxValue, val);
                }
            }
            return maxValue;
        }
        /// <summary>
        /// Convenience method for creating a generic surface that can be used to help define a suface from points and normals.
        /// The middle of the points and the average of the normals are used.
        /// </summary>
        /// <param name="points"></param>
        /// <param name="normals"></param>
        /// <returns></returns>
        public static IwSurface CreateProjectionPlaneFromPointsAndNormals(IwTArray<IwVector3d> points, IwTArray<IwVector3d> normals)
        {
            IwSurface result;
            try
            {
                IwVector3d v = new IwVector3d(0.0, 0.0, 0.0);
                IwVector3d planeOrigin = new IwVector3d(0.0, 0.0, 0.0);
                using (IEnumerator<IwVector3d> enumerator = normals.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        IwVector3d normalToSum = enumerator.Current;
                        v += normalToSum;
                    }
                }
                // A null result is returned when the normals cancel out or are missing, because no
                // plane direction can be found.
                if (v.LengthSquared() < 1E-24)
                {
                    result = null;
                }
                else
                {
                    v.Unitize();
                    using (IEnumerator<IwVector3d> enumerator = normals.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            IwVector3d normalToBlend = enumerator.Current;
                            // Each normal that points against the running direction pulls it 30%
                            // toward itself. This keeps outliers from flipping the plane.
                            if (v.Dot(normalToBlend) < 0.0)
                            {
                                normalToBlend.Unitize();
                                v = 0.7 * v + 0.3 * normalToBlend;
                                v.Unitize();
                            }
                        }
                    }
                    using (IEnumerator<IwVector3d> enumerator = points.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            IwVector3d pointToSum = enumerator.Current;
                            planeOrigin += pointToSum;
                        }
                    }
                    // The plane origin is the centroid of the points. An empty points array
                    // divides by zero here and ends up in the catch, which returns null.
                    planeOrigin /= points.Size;
                    v.MakeUnitOrthoVectors(null, out IwVector3d vector3d, out IwVector3d vector3d2, out IwVector3d right);
                    // A very large placeholder domain is used so that every point projects inside
                    // it before the plane is trimmed.
                    IwExtent2d uvDomain = new IwExtent2d(new IwVector2d(-1234567.0, -1234567.0), new IwVector2d(1234567.0, 1234567.0));
                    IwBSPlane iwBSPlane = new IwBSPlane(planeOrigin, vector3d2, right, new IwVector2d(1.0, 1.0), uvDomain);
                    iwBSPlane.ProjectPointToUVDomain(planeOrigin, out IwVector2d puv);
                    IwExtent2d iwExtent2d = new IwExtent2d(puv);
                    using (IEnumerator<IwVector3d> enumerator = points.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            IwVector3d point = enumerator.Current;
                            iwBSPlane.ProjectPointToUVDomain(point, out puv);
                            iwExtent2d.AddPoint2d(puv);
                        }
                    }
                    IwVector2d diagonal = iwExtent2d.DiagonalVector;
                    // The UV box of the projected points is grown by half. A 2 by 4 box becomes
                    // about 3 by 6, which leaves room for the fit.
                    iwExtent2d.ExpandRelative(0.5); 
                    IwVector2d expandedDiagonal = iwExtent2d.DiagonalVector;
                    // When the points are all collinear or all coincident in the plane, the
                    // trimmed plane would be degenerate, so no result is returned.
                    if (expandedDiagonal.x < 1E-12 || expandedDiagonal.y < 1E-12)
                    {
                        iwBSPlane.Dispose();
                        result = null;
                    }
                    else
                    {
                        iwBSPlane.TrimWithDomain(iwExtent2d);
                        result = iwBSPlane;
                    }
                }
            }
            catch
            {
                result = null;
            }
            return result;
        }
        /// <summary>
        /// Global method for calculating max accuracy of a curve on a surface.
        /// </summary>
        /// <param name="crv"></param>
        /// <param name="srf"></param>
        /// <param name="drawCrvSurfDiff"></param>
        /// <returns></returns>
        public static double CheckCurveOnSurfAccuracy(IwCurve crv, IwSurface srf, bool drawCrvSurfDiff = false)
        {
            IwTArray<IwVector3d> curvePoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> surfacePoints = new IwTArray<IwVector3d>();
            // The curve is sampled at 11 evenly spaced parameters, ends included. For an interval
            // of 0 to 1 the step is 0.1.
            int sampleSteps = 10;
            IwExtent1d naturalInterval = crv.NaturalInterval;
            double paramStep = (naturalInterval.Max - naturalInterval.Min) / sampleSteps;
            for (int i = 0; i < sampleSteps + 1; i++)
            {
                double sampleParam = naturalInterval.Min + paramStep * i;
                crv.EvaluatePoint(sampleParam, out IwVector3d result);
                srf.DropPoint(result, out IwVector2d point);
                srf.EvaluatePoint(point, out IwVector3d surfacePoint);
                curvePoints.Add(result);
                surfacePoints.Add(surfacePoint);
            }
            double maxDistance = 0.0;
            for (int j = 0; j < sampleSteps + 1; j++)
            {
                IwVector3d lhs = curvePoints[j];
                double pointDistance = lhs.DistanceBetween(surfacePoints[j]);
                if (pointDistance > maxDistance)
                {
                    maxDistance = pointDistance;
                }
                if (drawCrvSurfDiff)
                {
                    Gfx.White();
                    Gfx.DrawLine(curvePoints[j], surfacePoints[j]);
                }
            }
            return maxDistance;
        }
        /// <summary>
        /// Adds the point, curve and blend section constraints to the morphing object and generates the fitted surface.
        /// </summary>
        /// <param name="sMorph"></param>
        /// <param name="i"></param>
        /// <param name="selfIntersectionSurface"></param>
        /// <param name="createGuideSurface"></param>
        /// <param name="pointTolerance"></param>
        /// <param name="curveTolerance"></param>
        /// <param name="angleToleranceDeg"></param>
        /// <param name="exteriorScale"></param>
        /// <param name="origPW"></param>
        /// <param name="createCornerPatch"></param>
        /// <param name="UsePointCurveWithNoBlendSections"></param>
        /// <param name="UsePointsOnly"></param>
        /// <param name="containedHighValence"></param>
        /// <returns></returns>
        public IwSurface CreateFittedSurface(IwSurfaceMorphing sMorph, int i, bool selfIntersectionSurface, bool createGuideSurface, double pointTolerance, double curveTolerance, double angleToleranceDeg, double exteriorScale, double origPW, bool createCornerPatch, bool UsePointCurveWithNoBlendSections = false, bool UsePointsOnly = false, bool containedHighValence = false)
        {
            IwTArray<double> deviations = new IwTArray<double>();
            if (this.positionCurves.Size == 0 && this.blendSections.Size == 0)
            {
                // With no curve constraints, points are the only thing controlling the fit, so
                // their tolerance is tightened to one third.
                pointTolerance /= 3.0;
            }
            if (createCornerPatch)
            {
                sMorph.CreateSurfaceAdvanced2_PointsOnly(this.projSurface, pointTolerance);
            }
            else
            {
                sMorph.CreateSurfaceAdvanced2(this.projSurface, curveTolerance, pointTolerance, angleToleranceDeg);
            }
            bool exactEdges = false;
            bool exactInterior = false;
            bool exactExterior = false;
            // Corner points are fitted exactly unless AlwaysApproximateEdges is set. Every other
            // point class is always approximate.
            bool exactCorners = !this.AlwaysApproximateEdges;
            if (!containedHighValence)
            {
                sMorph.AddPointConstraints2(this.interiorPoints, this.interiorNormals, exactInterior, false, 1.0, 0.0, deviations, false);
            }
            if (createCornerPatch)
            {
                sMorph.AddPointConstraints2(this.edgePoints, this.edgeNormals, exactEdges, false, 1.0, 0.0001, deviations, false);
                sMorph.AddPointConstraints2(this.cornerPoints, this.cornerNormals, exactCorners, false, 1.0, 0.0, deviations, false);
                sMorph.AddPointConstraints2(this.exteriorPoints, this.exteriorNormals, exactExterior, true, 0.0001, 0.0001, deviations, false);
            }
            else
            {
                sMorph.AddPointConstraints2(this.edgePoints, this.edgeNormals, exactEdges, false, 1.0, 0.0, deviations, false);
                sMorph.AddPointConstraints2(this.cornerPoints, this.cornerNormals, exactCorners, false, 1.0, 0.01, deviations, false);
                sMorph.AddPointConstraints2(this.exteriorPoints, this.exteriorNormals, exactExterior, true, 1.0, 0.0, deviations, false);
            }
            if (!UsePointsOnly)
            {
                if (UsePointCurveWithNoBlendSections)
                {
                    using (IEnumerator<IwBlendSection> enumerator = this.blendSections.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            // The blend section curves are added into positionCurves and stay
                            // there after the call. That is why Dispose skips curves that are
                            // shared with blend sections.
                            this.positionCurves.Add(enumerator.Current.Curve3D);
                        }
                    }
                    sMorph.AddCurvePositionConstraints2(this.positionCurves);
                }
                else if (this.blendSections.Size > 0)
                {
                    // The blend conditions are applied only over the inner 5% to 95% of each
                    // section, which leaves the ends free.
                    IwExtent1d interval = new IwExtent1d(0.05, 0.95);
                    sMorph.AddBlendSectionConstraintsWithUV2(this.blendSections, this.uvBlendCurves, this.blendContinuities, new IwExtent1d?(interval));
                    IwTArray<IwVector3d> noNormals = new IwTArray<IwVector3d>();
                    // Corner points are added again for position only, with an empty normal array,
                    // to pin the corners next to the blend sections.
                    sMorph.AddPointConstraints2(this.cornerPoints, noNormals, false, false, 1.0, 0.0, deviations, true);
                }
            }
            return sMorph.GenerateSurfaceFromConstraints2();
        }
    }
}
