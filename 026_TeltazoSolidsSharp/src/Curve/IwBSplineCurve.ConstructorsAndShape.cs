using System;
using System.Linq;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve {
    [Serializable]
    public partial class IwBSplineCurve : IwCurve {
        private IwNurbsCurve m_nurbsCurve;
        private Boolean m_bNurbIsBorrowed;
        private IwKnotType m_eKnotType;
        protected IwBSplineCurveForm m_eBSplineCurveForm = IwBSplineCurveForm.Unspecified;

        /// <summary>
        /// A 3D curve with no NURBS yet; subclasses set it through SetNurbCurvePointer.
        /// </summary>
        public IwBSplineCurve() : base(3) {
        }

        /// <summary>
        /// A curve of the given dimension that owns the given NURBS.
        /// </summary>
        public IwBSplineCurve(int lDimension, IwNurbsCurve pNurbsCurve) : base(lDimension) {
            m_nurbsCurve = pNurbsCurve;
        }

        /// <summary>
        /// A curve over the given NURBS; a borrowed NURBS stays its owner's and is not disposed
        /// with this curve.
        /// </summary>
        public IwBSplineCurve(IwNurbsCurve pNurbsCurve, int lDimension, bool bNurbIsBorrowed) : base(lDimension) {
            m_nurbsCurve = pNurbsCurve;
            m_bNurbIsBorrowed = bNurbIsBorrowed;
        }

        /// <summary>
        /// A deep copy: the copy gets its own NURBS.
        /// </summary>
        public IwBSplineCurve(IwBSplineCurve crSource) : base(crSource) {
            if (crSource.m_nurbsCurve != null)
                m_nurbsCurve = new IwNurbsCurve(crSource.m_nurbsCurve);
            m_eKnotType = crSource.m_eKnotType;
            m_eBSplineCurveForm = crSource.m_eBSplineCurveForm;
        }

        public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale) {
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            m_nurbsCurve.Transform(crRotateNMove, cpOptScale);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <summary>
        /// For compatibility with C++ interface
        /// </summary>
        public IwNurbsCurve NurbsCurve {
            get { return m_nurbsCurve; }
            set { m_nurbsCurve = value; }
        }

        public override bool IsArc(int lNumberOfSamplePoints,             
        double dTol,            
        ref IwAxis2Placement rReferenceFrame,   
        out double rdRadius,
        out double rdStartAng,         
        out double rdEndAng) {

            rdRadius = 0;
            rdStartAng = 0;
            rdEndAng = 0;

            if (IsDegenerate(dTol))
                return false;

            IwExtent1d crInterval = NaturalInterval;
            IwVector3d p0 = new IwVector3d();
            IwVector3d p1 = new IwVector3d();
            IwVector3d p2 = new IwVector3d();

            EvaluatePoint(crInterval.Min, out p0);
            // Samples at 0.15 and 0.30 of the interval give three points that fix a trial circle,
            // before the full check that follows.
            EvaluatePoint(crInterval.Evaluate(0.15), out p1);
            EvaluatePoint(crInterval.Evaluate(0.30), out p2);

            IwVector3d v1 = (p1 - p0);
            IwVector3d v2 = (p2 - p0);

            // Coincident sample points (squared length under 1e-24, so distance under 1e-12)
            // cannot fix a plane or a circle, so the curve is not an arc.
            if (v1.LengthSquared() < 1e-24 || v2.LengthSquared() < 1e-24) {
                return false;
            }

            Double dSegLength = p0.DistanceBetween(p1) + p1.DistanceBetween(p2);


            // Generate vectors to define reference frame for arc
            IwVector3d vU = new IwVector3d();
            IwVector3d vV = new IwVector3d();
            IwVector3d vW = new IwVector3d();

            if (dSegLength < 1e-12)
                return false;

            // MakeUnitOrthoVectors may throw when v1 and v2 are parallel. In that case the three
            // points are collinear and no arc is returned.
            try {
                v1.MakeUnitOrthoVectors(v2, out vU, out vV, out vW);
            } catch (Exception ex) {
                return false;
            }

            IwAxis2Placement ac2 = new IwAxis2Placement(false);
            ac2.SetCanonical(p0, vU, vV);

            IwVector2d p2Dp0 = IwGeometryUtilities.PlaneDropPoint(ac2, p0);
            IwVector2d p2Dp1 = IwGeometryUtilities.PlaneDropPoint(ac2, p1);
            IwVector2d p2Dp2 = IwGeometryUtilities.PlaneDropPoint(ac2, p2);

            IwVector2d center2D = new IwVector2d();
            try {
                bool fExp = IwGeometryUtilities.CircleCenterFrom3Points(p2Dp0, p2Dp1, p2Dp2, ref center2D);
            } catch (Exception ex) {
                return false;
            }

            IwVector3d center = IwGeometryUtilities.PlaneEvaluatePoint(ac2, center2D);
            Double dRad = center.DistanceBetween(p0);

            // Rejects a near-straight sample: when the radius exceeds the chord length divided by
            // 1e-6 the arc is treated as not an arc. Example: chord length 0.01 allows a radius of
            // at most 10000.
            if (dRad > (dSegLength / 1e-06)) {
                return false;
            }

            // Check if this is an arc
            double dCurveLength = dRad;

            for (Int32 i = 1; i < lNumberOfSamplePoints; i++) {
                Double dU;

                // The last sample takes the interval maximum directly, so the end point is tested
                // exactly and not through a fraction that may round short of 1.
                if (i == (lNumberOfSamplePoints - 1))
                    dU = crInterval.Max;
                else
                    dU = crInterval.Evaluate((double)i / (double)(lNumberOfSamplePoints - 1));

                IwVector3d p = new IwVector3d();
                EvaluatePoint(dU, out p);

                double dPointRadius = p.DistanceBetween(center);
                if (Math.Abs(dPointRadius - dRad) > dTol) {
                    return false;
                }

                dCurveLength += dPointRadius;

                double dTestPlaneDist;

                try {
                    // Each sample must lie in the plane through the centre with normal vW, as well
                    // as at the trial radius.
                    IwGeometryUtilities.PlanePointDistance(center, vW, p, out dTestPlaneDist);
                } catch (Exception ex) {
                    return false;
                }

                if (dTestPlaneDist > dTol) {
                    return false;
                }
            }

            // Divides by the sample count because the sum holds the first radius plus one radius
            // for each of the lNumberOfSamplePoints - 1 samples. Example: 5 samples give 1 + 4 = 5
            // terms.
            rdRadius = dCurveLength / (double)(lNumberOfSamplePoints);

            // Generate vectors to define reference frame for arc

            IwVector3d lU = p0 - center;
            IwVector3d lV = p1 - center;
            try {
                lU.MakeUnitOrthoVectors(lV, out vU, out vV, out vW);
            } catch (Exception ex) {
                return false;
            }

            // The frame is rebuilt from the centre, with vU pointing from the centre to the start
            // point, so the start angle is always 0 and the end angle is measured from vU.
            rReferenceFrame.SetCanonical(center, vU, vV);

            rdStartAng = 0;
            IwVector3d vEndPoint = new IwVector3d();
            EvaluatePoint(crInterval.Max, out vEndPoint);

            // An end point back on the start point within tolerance counts as a full circle of 360
            // degrees, with no angle measured.
            if (vEndPoint.DistanceBetween(p0) < dTol)
                rdEndAng = 360;
            else {
                // Determine whether clockwise or counter-clockwise circle
                // We want to get the CCW angle
                IwVector3d lA = vEndPoint - center;

                // Get counter-clockwise angle with axes ordered
                // as in reference frame

                vW.CCWAngleBetweenInRadians(vU, lA, out rdEndAng);
                rdEndAng = rdEndAng * 180.0 / Math.PI;

                // An angle within 1e-12 of zero is taken as a closed circle, and negative angles
                // are moved into the 0 to 360 range.
                if (Math.Abs(rdEndAng) < 1e-12)
                    rdEndAng = 360;
                else if (rdEndAng < 0)
                    rdEndAng += 360;

            }
            return true;
        }

        public override bool IsLine(int lNumberOfSamplePoints,
        double dTol,
        out IwVector3d rLinePoint,
        out IwVector3d rLineVector) {
            rLinePoint = new IwVector3d();
            rLineVector = new IwVector3d();

            IwExtent1d crInterval = NaturalInterval;

            IwVector3d[] aNurbPoints = IwVector3d.GetLittleVector3dArray();
            try {
                // Evaluates the point and its first derivative at the start. The unit tangent
                // there is the direction every sample is tested against.
                Evaluate(crInterval.Min, 1, true, aNurbPoints);
                double d = aNurbPoints[1].Length();

                // A zero start derivative gives no direction, so the curve is not classed as a
                // line even if it is straight.
                if (d < 1e-12) {
                    return false;
                }

                aNurbPoints[1] = aNurbPoints[1] / d;

                for (Int32 i = 1; i < lNumberOfSamplePoints; i++) {
                    Double dU;

                    if (i == (lNumberOfSamplePoints - 1))
                        dU = crInterval.Max;
                    else
                        dU = crInterval.Evaluate((double)i / (double)(lNumberOfSamplePoints - 1));

                    IwVector3d p = new IwVector3d();
                    EvaluatePoint(dU, out p);

                    double dLineDist;

                    IwGeometryUtilities.LinePointDistance(aNurbPoints[0],
                                                            aNurbPoints[1],
                                                            p,
                                                            out dLineDist);

                    if (dLineDist > dTol)
                        return false;
                }

                // This is a line ..
                rLinePoint = aNurbPoints[0];

                IwVector3d p1 = new IwVector3d();
                EvaluatePoint(crInterval.Max, out p1);
                // The returned vector runs from the start point to the end point and is not unit
                // length, so its length equals the segment length.
                rLineVector = p1 - aNurbPoints[0];
            } finally {
                // The pooled array is handed back in the finally block so that it is returned on
                // the early exits as well.
                IwVector3d.RecycleLittleVector3dArray(aNurbPoints);
            }

            return true;
        }

        /// <summary>
        /// Determines if the nurb was borrowed.
        /// </summary>
        /// <returns> true if the curve was borrowed ,else false</returns>
        public bool IsNurbBorrowed() {
            return m_bNurbIsBorrowed;
        }

        public override bool IsOnPlane(IwVector3d crPlanePointArg,
                       IwVector3d crPlaneNormalArg,
                       double d3DToleranceArg,
                       out double rdMaxDistToPlaneArg) {
            rdMaxDistToPlaneArg = 0.0;

            IwBSplineCurve crSelf = this;

            IwVector3d p1 = new IwVector3d();
            IwVector3d p2 = new IwVector3d();
            IwVector3d p3 = new IwVector3d();

            IwExtent1d crInterval = new IwExtent1d(crSelf.NaturalInterval);

            crSelf.EvaluatePoint(crInterval.Min, out p1);
            crSelf.EvaluatePoint(crInterval.Max, out p2);
            crSelf.EvaluatePoint(crInterval.Evaluate(0.5), out p3);

            IwVector3d p1Proj = new IwVector3d();
            IwVector3d p2Proj = new IwVector3d();
            IwVector3d p3Proj = new IwVector3d();
            IwGeometryUtilities.PointProjectToPlane(p1,
                                                      crPlanePointArg,
                                                      crPlaneNormalArg,
                                                      out p1Proj);

            IwGeometryUtilities.PointProjectToPlane(p2,
                                                      crPlanePointArg,
                                                      crPlaneNormalArg,
                                                      out p2Proj);

            IwGeometryUtilities.PointProjectToPlane(p3,
                                                      crPlanePointArg,
                                                      crPlaneNormalArg,
                                                      out p3Proj);

            Double d1 = (p1 - p1Proj).Length();
            Double d2 = (p2 - p2Proj).Length();
            Double d3 = (p3 - p3Proj).Length();
            // Only the start, middle and end points are tested, so a curve that leaves the plane
            // between them can still pass.
            if ((d1 > d3DToleranceArg) || (d2 > d3DToleranceArg) || (d3 > d3DToleranceArg))
                return false;

            double dMaxDist = Math.Max(d1, d2);
            dMaxDist = Math.Max(dMaxDist, d3);
            rdMaxDistToPlaneArg = dMaxDist;

            // A distance exactly equal to the tolerance passes the test above but fails here, so
            // the bound is strict.
            if (!(rdMaxDistToPlaneArg < d3DToleranceArg)) { return false; }

            return true;
        }

        public override bool IsPlanar(double d3DTolerance) {
            // The planarity test for the curve is not exact. It is approximate.

            if (IsAnalytic || IsDegenerate(d3DTolerance)) { return true; }

            IwExtent1d intervalU = NaturalInterval;

            IwTArray<IwVector3d> pPolygon = new IwTArray<IwVector3d>(256);

            GetPolygon(intervalU, pPolygon);
            int nPolygonSize = pPolygon.Size;

            // Three or fewer control points always lie on a plane.
            if (nPolygonSize <= 3) { return true; }
            for (int i1 = 1; i1 < nPolygonSize; i1++) {
                IwVector3d vLnVec1 = pPolygon[i1] - pPolygon[0];
                if (vLnVec1.LengthSquared() < 1e-24) {
                    continue;
                }
                vLnVec1.Unitize();

                for (int i2 = i1 + 1; i2 < nPolygonSize; i2++) {
                    IwVector3d vLnVec2 = pPolygon[i2] - pPolygon[0];
                    if (vLnVec2.LengthSquared() < 1e-24) {
                        continue;
                    }

                    // Vectors within 0.1 of parallel give an unreliable normal, so the next
                    // control point is tried.
                    if (vLnVec2.IsParallelTo(vLnVec1, 0.1)) {
                        // parallel vectors do not define a plane.
                        // find other vector, if not colinear it is in the plane
                        // but dont necessarily form an orthogonal set
                        continue;
                    }

                    vLnVec2.Unitize();
                    IwVector3d refNormal = vLnVec1 * vLnVec2;
                    refNormal.Unitize();

                    for (int i3 = i2 + 1; i3 < nPolygonSize; i3++) {
                        double dplaneDist;
                        IwGeometryUtilities.PlanePointDistance(pPolygon[0], refNormal, pPolygon[i3], out dplaneDist);

                        // The test uses only one reference plane, built from the first three
                        // usable control points, and compares the later points against it.
                        if (dplaneDist > d3DTolerance) {
                            return false;
                        }
                    }
                    // all the planar tests passed.
                    return true;
                }
                // Only the first non-degenerate vector from the first point is used as the first
                // direction. When no second vector suits it, the search stops and the curve is
                // taken as planar.
                break;
            }

            // for some reason we could not find three points that were not colinear (or very close to it).
            // This means that the given line is a straight line and therefore a planar curve.

            return true;
        }

        public override bool IsRational {
            get { return m_nurbsCurve.IsRational(); }
        }

        public override bool IsSegmentLine(IwExtent1d crIntervalArg,
                       int lSamplePointCountArg,
                       double dToleranceArg,
                       out IwVector3d rLinePointArg,
                       out IwVector3d rLineVectorArg) {

            rLinePointArg = rLineVectorArg = new IwVector3d();
            IwVector3d vLnPt1 = new IwVector3d();
            IwVector3d vLnPt2 = new IwVector3d();
            EvaluatePoint(crIntervalArg.Min, out vLnPt1);
            EvaluatePoint(crIntervalArg.Max, out vLnPt2);

            IwVector3d vLnVect1 = vLnPt2 - vLnPt1;
            IwVector3d vLnVect1Norm = new IwVector3d();

            IwVector3d vDiff = vLnPt1 - vLnPt2;
            Double dTotLen = vDiff.Length();

            bool bDColinearPoints = false;
            // A chord shorter than the tolerance gives no usable direction. Only the first
            // midpoint is checked, and the method returns false whichever way that check goes.
            if (dTotLen < dToleranceArg) {
                lSamplePointCountArg = 3;
                bDColinearPoints = true;
            } else {
                vLnVect1Norm = vLnVect1;
                vLnVect1Norm.Unitize();
            }

            // At least three samples are needed so that the loop, which skips both ends, tests at
            // least one interior point.
            if (lSamplePointCountArg < 3) {
                lSamplePointCountArg = 3;
            }
            IwVector3d[] vrPnts = IwVector3d.GetLittleVector3dArray();
            try {
                for (int i1 = 1; i1 < (lSamplePointCountArg - 1); i1++) {
                    double dParamVal = crIntervalArg.Evaluate((double)i1 / (double)(lSamplePointCountArg - 1));
                    Evaluate(dParamVal, 1, true, vrPnts);

                    if (bDColinearPoints) {
                        vDiff = vrPnts[0] - vLnPt1;
                        if (vDiff.Length() > dToleranceArg) {
                            return false;
                        }

                        rLinePointArg = vLnPt1;
                        rLineVectorArg = vLnVect1;
                        IwAssert.Message("This lines second end point is not far enough away from the first to get a reliable classification. IwCurve.cpp");
                        return false;
                    }

                    double dDist = 0;
                    // find the distance from the point evaluated on this curve to the line.
                    IwGeometryUtilities.LinePointDistance(vLnPt1, vLnVect1, vrPnts[0], out dDist);

                    // if the distance is too great return false
                    if (dDist > dToleranceArg) {
                        return false;
                    }

                    Double dCPLenMag = vrPnts[1].Length();
                    if (dCPLenMag > dToleranceArg) {
                        vDiff = vrPnts[1] * vLnVect1Norm;
                        // we want to allow for some shear on the curve not to cause an error
                        // find the actual error of the derivative from the normal vector
                        // by projecting the vector evaluated from the curv onto the normal. This is the error
                        if ((Math.Abs(vDiff.Length() / dCPLenMag)) * dTotLen / lSamplePointCountArg > dToleranceArg) {
                            // we find the length of the vector crossedProduct which THEORICALLY
                            // should be zero if the two vector (points[1] and line normal vector (crossProduct))
                            // if this is greater then 0 then we can calculated the angle between them
                            // and therefore with we know the length of the vector points[1]
                            // we use the cross product to calculate the distance between the two vectors
                            // theoricaly the difference of the two vectors

                            // This is just the sine of the angle time the length of points[1]
                            return false;
                        }
                    }
                }
            } finally {
                IwVector3d.RecycleLittleVector3dArray(vrPnts);
            }

            rLinePointArg = vLnPt1;
            rLineVectorArg = vLnVect1;

            return true;
        }

        public void JoinWith(Int32 lJoinEndThis, IwBSplineCurve pOtherCurve, Int32 lJoinEndOther, bool bJoinLines) {
            // The knot classification is cleared because the joined curve replaces the current
            // NURBS.
            m_eKnotType = IwKnotType.UnspecifiedKnots;

            IwExtent1d crIntervalThis = NaturalInterval;
            IwExtent1d crIntervalOther = pOtherCurve.NaturalInterval;

            IwVector3d pPoint1 = new IwVector3d();
            IwVector3d pPoint2 = new IwVector3d();

            // Check that endpoints of the two curves are the same
            EvaluatePoint(crIntervalThis.Evaluate(lJoinEndThis), out pPoint1);
            pOtherCurve.EvaluatePoint(crIntervalOther.Evaluate(lJoinEndOther), out pPoint2);

            // Force tight tolerance to catch unexpected toleranced breaks
            double d = (1.0 + pPoint1.MaxDimension) * 1e-12;
            d *= 10000;	// But do a little slop anyway since we have to numericall eval.
            if (pPoint1.DistanceBetween(pPoint2) > d) {
                // A gap between the ends is only reported here. The join still goes ahead.
                IwAssert.Message("Curves should join at their endpoints. iwBSplineCurve.cxx");
            }

            // If we are asked by the caller to join two lines, then let us do so. Lines are likely to
            // occur frequently. Therefore it is worth extra code to speed-up these cases.

            IwVector3d v1 = new IwVector3d();
            IwVector3d v2 = new IwVector3d();
            IwVector3d p1 = new IwVector3d();
            IwVector3d p2 = new IwVector3d();

            if (bJoinLines) {
                if (IsLine(5, d, out p1, out v1)) {
                    if (pOtherCurve.IsLine(5, d, out p2, out v2)) {
                        IwVector3d p3 = new IwVector3d();
                        IwVector3d p4 = new IwVector3d();
                        // A join end of 0 or 1 picks the start or the end. 1 - end picks the far
                        // ends, which become the ends of the combined segment.
                        EvaluatePoint(crIntervalThis.Evaluate(1 - lJoinEndThis), out p3);
                        pOtherCurve.EvaluatePoint(crIntervalOther.Evaluate(1 - lJoinEndOther), out p4);

                        IwVector3d vLine = p4 - p3;

                        //  Check to see if we can join line segments
                        Double dDist, dParam;

                        IwGeometryUtilities.SegmentPointDistance(p4, p3, pPoint1, out dDist, out dParam);

                        Boolean bIsLine = false;

                        // Both join points must lie on the segment between the far ends. Otherwise
                        // the two lines are not collinear, or they overlap, and the general NURBS
                        // join is used.
                        if (dDist < d) {
                            IwGeometryUtilities.SegmentPointDistance(p4, p3, pPoint2, out dDist, out dParam);
                            if (dDist < d)
                                bIsLine = true;
                        }

                        if (bIsLine) {
                            IwCurve pCurve;

                            // This could generate a curve with an interior knot if 
                            // the curves is not oriented properly
                            if (lJoinEndThis == 1)
                                CreateLineSegment(Dimension, true, p3, p4, out pCurve);
                            else
                                CreateLineSegment(Dimension, true, p4, p3, out pCurve);

                            SetFromNurb(Dimension, pCurve.GetNURBS(true).NurbsCurve);
                            return;
                        }
                    }
                }
            }

            // Use NURBS joining method to join the curves
            IwTArray<IwBSplineCurve> pCurves = new IwTArray<IwBSplineCurve>();
            IwTArray<bool> pReverseFlags = new IwTArray<bool>();

            // The curves are put in order so that the join end of the first meets the join start
            // of the second, and each flag records which way that curve is taken.
            if (lJoinEndThis == 1) {
                pCurves.Add(this);
                pCurves.Add(pOtherCurve);
                pReverseFlags.Add(true);
                if (lJoinEndOther == 0) {
                    pReverseFlags.Add(true);
                } else {
                    pReverseFlags.Add(false);
                }
            } else {
                pCurves.Add(pOtherCurve);
                pCurves.Add(this);
                if (lJoinEndOther == 1) {
                    pReverseFlags.Add(true);
                } else {
                    pReverseFlags.Add(false);
                }
                pReverseFlags.Add(true);
            }

            IwBSplineCurve joinedCurve;
            IwBSplineCurve.CreateByJoining(pCurves, pReverseFlags, out joinedCurve);
            SetFromNurb(Dimension, joinedCurve.NurbsCurve);
        }

        public override void MakeNurbCurve() {
            if (m_nurbsCurve == null) {
                IwAssert.Fails();
            }
            return;
        }

        /// <summary>
        /// Makes all the curves compatible with each other. If curves have different
        /// degrees, the lower degree curves are promoted and a common knot structure
        /// is obtained with all of them
        /// The curves can have different topologies (open, closed, polynomial, etc.)
        /// </summary>
        /// <param name="crCurves"></param>
        /// <param name="dTol"></param>
        public static void MakeCurvesCompatible(IwTArray<IwBSplineCurve> crCurves, double dTol) {
            Int32 i, curvecount = (crCurves).Size;
            IwTArray<IwNurbsCurve> nurbs = new IwTArray<IwNurbsCurve>();

            for (i = 0; i < curvecount; i++) {
                // Every curve gets a pre-edit notification before its shared NURBS is changed in
                // place, and a post-edit notification only after all of them have been made
                // compatible.
                crCurves[i].Notify(IwNotifyOperation.PreEditNotification, null, null);
                crCurves[i].AssertValid();

                nurbs.Add(crCurves[i].NurbsCurve);
            }

            IwNurbsCurve.SetSameKnots(nurbs, dTol);

            for (i = 0; i < curvecount; i++) {
                IwBSplineCurve pCrv = crCurves[i];
                // The knot type is cleared and the knot vector fixed with a tolerance of 1e-12,
                // because the common knot structure from the joint call can change each curve's
                // knots.
                pCrv.m_eKnotType = IwKnotType.UnspecifiedKnots;
                pCrv.FixupKnotVector(1e-12);
                pCrv.Notify(IwNotifyOperation.PostEditNotification, null, null);
            }
        }
    }
}
