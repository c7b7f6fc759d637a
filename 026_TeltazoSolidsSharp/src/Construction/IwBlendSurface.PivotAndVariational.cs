/*
 * Builds B-spline blend surfaces from four boundary sections: m_pSection, m_pTopSection, m_pRail1
 * and m_pRail2. CreatePivotRotationalBlend and CreateProfileCurves fill m_vProfileCurves with one
 * cross-section curve per rail step, and the pivot method also fills m_vRailCurves. CreateSurface
 * then skins those profiles into a single surface, guided by the first and last rails when
 * m_lRailUsage is nonzero. CreateTangentOrientedSweep uses the same order: build the profiles,
 * then skin them. The variational path works over the unit parameter square instead:
 * CreateVariationalReapproximation turns an existing surface's natural boundaries into sections,
 * and CreateVariationalBlendIsoBounded fits a variational surface to those four sections.
 */
using System;

namespace Teltazo.SolidsSharp.Construction
{
    public partial class IwBlendSurface : IwAdvancedSurfacing, IDisposable
    {
        /// <summary>
        /// Builds a blend whose profiles all run from the m_pSection curve to one apex point, the
        /// collapsed m_pTopSection. Both rails must test as collinear fillet cross sections of the
        /// same type. That type picks the profile shape, and each rail's placement Z axis sets the
        /// cutting-plane orientation at its end. Type 2 returns a ruled surface directly. Otherwise
        /// one profile per rail step goes into m_vProfileCurves, a rail through the profile start
        /// points and the degenerate apex rail go into m_vRailCurves, and CreateSurface skins them.
        /// </summary>
        public void CreatePivotRotationalBlend(out Surface.IwBSplineSurface rpBlendingSurface)
        {
            Curve.IwBSplineCurve p2DCurve1;
            Curve.IwBSplineCurve p2DCurve2;
            bool collinear;
            int pivot1;
            double pivot2;
            double pivot3;
            double scale = 1;
            int pivot4;
            double iPos;
            Core.IwAxis2Placement pivotPlacement = new Core.IwAxis2Placement(false);
            Core.IwVector3d iAxis;
            Core.IwVector3d iAxis1;
            Curve.IwBSplineCurve p3DCurve;
            Curve.IwBSplineCurve pUVCurves;
            Curve.IwBSplineCurve p3DCurve1;
            Surface.IwSurface pSurface;
            Core.IwExtent1d naturalInterval;
            Core.IwVector3d intersectionPoint;
            Core.IwVector3d uvPoint;
            Core.IwVector3d[] points;
            p2DCurve1 = this.m_pRail1.m_p3DCurve;
            p2DCurve2 = this.m_pRail2.m_p3DCurve;
            // The test runs at ten times the 3D tolerance and writes the cross-section type into
            // pivot1. The second rail's test below overwrites scale and pivotPlacement, so the
            // later derivative scaling uses the m_pRail2 values.
            p2DCurve1.TestForFilletCrossSection(10 * this.m_d3DTolerance, out collinear, out pivot1, out pivot2, out pivot3, out scale, ref pivotPlacement);
            if (!(collinear))
            {
                Core.IwAssert.Fails();
            }
            // The Z axis is read now because the next test overwrites pivotPlacement.
            iAxis = pivotPlacement.ZAxis;
            p2DCurve2.TestForFilletCrossSection(10 * this.m_d3DTolerance, out collinear, out pivot4, out pivot2, out pivot3, out scale, ref pivotPlacement);
            // Both rails must report the same type, since one profile shape is used along the
            // whole blend.
            if ((!(collinear) || pivot1 != pivot4))
            {
                Core.IwAssert.Fails();
            }
            iAxis1 = pivotPlacement.ZAxis;
            p3DCurve = this.m_pSection.m_p3DCurve;
            pUVCurves = this.m_pSection.m_pUVCurve as Curve.IwBSplineCurve;
            p3DCurve1 = this.m_pTopSection.m_p3DCurve;
            // The m_pTopSection boundary must collapse to a single point. That point is the shared apex every
            // profile runs to.
            if (!(p3DCurve1.IsDegenerate()))
            {
                Core.IwAssert.Fails();
            }
            // endDerivOrder caps how many derivatives of m_pSection feed the rail end constraints
            // below. Every path that falls through this switch leaves it at 1.
            int endDerivOrder = 1;
            switch (pivot1)
            {
                // Type 2 profiles are straight lines, so a ruled surface from the m_pSection curve to the
                // apex is exact. The method returns here without filling m_vProfileCurves or m_vRailCurves.
                case 2:
                    {
                        Surface.IwBSplineSurface.CreateRuledSurface(p3DCurve, p3DCurve1, Surface.IwSrfParamType.VDirection, out rpBlendingSurface);
                        return;
                    }
                case 5:
                    {
                        Core.IwAssert.Fails();
                        break;
                    }
                case 4:
                    {
                        Core.IwAssert.Fails();
                        break;
                    }
                default:
                    {
                        endDerivOrder = 1;
                        break;
                    }
            }
            Core.IwTArray<Core.IwVector3d> rPoints = new Core.IwTArray<Core.IwVector3d>();
            Core.IwTArray<Core.IwVector3d> rDerivs = new Core.IwTArray<Core.IwVector3d>();
            Core.IwTArray<Core.IwVector3d> rHigherDerivs = new Core.IwTArray<Core.IwVector3d>();
            Core.IwTArray<Core.IwVector3d> pProfilePoints = new Core.IwTArray<Core.IwVector3d>();
            Core.IwTArray<Core.IwVector3d> rDerivsAtMax = new Core.IwTArray<Core.IwVector3d>();
            Core.IwTArray<Core.IwVector3d> rPoints4 = new Core.IwTArray<Core.IwVector3d>();
            pSurface = this.m_pSection.m_pSurface;
            naturalInterval = p3DCurve.NaturalInterval;
            intersectionPoint = new Core.IwVector3d();
            // The apex is read at the start of the degenerate curve. Because that curve collapses
            // to a point, another parameter would give the same location to within its degeneracy.
            p3DCurve1.EvaluatePoint(p3DCurve1.NaturalInterval.Min, out intersectionPoint);
            // railStep is the fraction between consecutive profiles. With m_lNumberRailSteps = 4
            // the loop makes 5 profiles, at fractions 0, 0.25, 0.5, 0.75 and 1.
            double railStep = 1.0 / this.m_lNumberRailSteps;
            for (int i = 0; i <= this.m_lNumberRailSteps; i++)
            {
                // The two end profiles sit exactly on the section curve's parameter ends. Interior
                // positions are found geometrically instead.
                if (0 == i)
                {
                    iPos = naturalInterval.Min;
                }
                else if (this.m_lNumberRailSteps == i)
                {
                    iPos = naturalInterval.Max;
                }
                else
                {
                    double fraction = i * railStep;
                    if (this.m_lNumberRailSteps == i)
                    {
                        fraction = 1;
                    }
                    // The cutting plane's normal blends the two rails' Z axes linearly by
                    // fraction: at fraction 0.25 it is 0.75 of iAxis plus 0.25 of iAxis1. The
                    // normal is not unitized, and the offset below is built from the same vector.
                    Core.IwVector3d planeNormal = iAxis * (1 - fraction) + iAxis1 * fraction;
                    Core.IwSolutionArray solutions = new Core.IwSolutionArray(16);
                    // The offset is derived from the apex, which ties every interior cutting plane
                    // to the shared apex point.
                    double planeOffset = -intersectionPoint.Dot(planeNormal);
                    p3DCurve.GlobalPropertyAnalysis(naturalInterval, Core.IwCurvePropertyType.PlaneIntersection, planeOffset, planeNormal, 0.00001, solutions);
                    if (solutions.Size < 1)
                    {
                        Core.IwAssert.Fails();
                    }
                    // Only the first solution's start parameter is used. If the plane cuts the
                    // section curve more than once, the profile sits at whichever hit the analysis
                    // lists first.
                    Core.IwSolution firstSolution = solutions[0];
                    iPos = firstSolution.m_vStart[0];
                }
                points = new Core.IwVector3d[2];
                p3DCurve.Evaluate(iPos, 1, true, points);
                uvPoint = new Core.IwVector3d();
                // The UV curve is evaluated at the same parameter as the 3D section curve. The two
                // must share a parameterization for the surface point to match the profile start.
                pUVCurves.EvaluatePoint(iPos, out uvPoint);
                Core.IwVector2d iwVector2d = new Core.IwVector2d(uvPoint.x, uvPoint.y);
                Core.IwVector3d pUn = new Core.IwVector3d();
                Core.IwVector3d pVn = new Core.IwVector3d();
                Core.IwVector3d point1 = new Core.IwVector3d();
                // Of the three outputs, pUn is used below as the profile's start point on the
                // section surface. The product of the other two, unitized, is the normal of the
                // plane that the start tangent must lie in.
                pSurface.Evaluate1stDerivatives(iwVector2d, true, true, out pUn, out pVn, out point1);
                Core.IwVector3d surfaceNormal = pVn * point1;
                surfaceNormal.Unitize();
                Core.IwVector3d pLineDir = new Core.IwVector3d();
                // Projecting the apex into the plane through pUn gives pLineDir. Subtracting pUn
                // then yields a start tangent that stays in that plane yet leans toward the apex.
                Core.IwGeometryUtilities.PointProjectToPlane(intersectionPoint, pUn, surfaceNormal, out pLineDir);
                Core.IwVector3d startTangent = pLineDir - pUn;
                // The pivot is where the start tangent line meets the plane bisecting the chord
                // from pUn to the apex, so it is equally far from both ends, like the tangent
                // corner of a circular arc. For pUn (0,0,0), apex (2,2,0) and start tangent
                // (2,0,0), the bisecting plane through (1,1,0) with normal along (1,1,0) is hit at
                // lineParam 1. The pivot is then (2,0,0) and the end tangent is (0,2,0).
                Core.IwVector3d midPoint = 0.5 * (intersectionPoint + pUn);
                Core.IwVector3d chordDir = intersectionPoint - pUn;
                chordDir.Unitize();
                double lineParam = 0;
                // The call must succeed and report a non-collinear case for lineParam to define a
                // single pivot.
                if (Core.IwGeometryUtilities.LinePlaneIntersect(pUn, startTangent, midPoint, chordDir, out lineParam, out collinear))
                {
                    if (collinear)
                    {
                        Core.IwAssert.Fails();
                    }
                }
                else
                {
                    Core.IwAssert.Fails();
                }
                Core.IwVector3d pivotPoint = pUn + startTangent * lineParam;
                Core.IwVector3d endTangent = intersectionPoint - pivotPoint;
                // Both tangents are unitized only after the pivot is computed, because lineParam
                // is measured along the unscaled start tangent.
                startTangent.Unitize();
                endTangent.Unitize();
                // The three work arrays are cleared each step, but rPoints is not: it collects one
                // start point per step and later becomes the rail curve's interpolation points.
                pProfilePoints.ReSet();
                rDerivsAtMax.ReSet();
                rPoints4.ReSet();
                rPoints.Add(pUn);
                pProfilePoints.Add(pUn);
                pProfilePoints.Add(intersectionPoint);
                rDerivsAtMax.Add(startTangent);
                rDerivsAtMax.Add(endTangent);
                Curve.IwBSplineCurve profileFilletCrossSection = null;
                // Types 0 and 1 give an exact arc from the two end points and unit tangents. In
                // the example above that is a quarter circle of radius 2 about (0,2,0).
                if (0 == pivot1 || 1 == pivot1)
                {
                    Core.IwAxis2Placement wAxis2Placement = new Core.IwAxis2Placement(false);
                    double pRadius = 0;
                    double pSweep = 0;
                    double pHelicalRotFactor = 0;
                    bool degenerate;
                    Core.IwGeometryUtilities.CircleFromPointsTangents(pProfilePoints[0], rDerivsAtMax[0], pProfilePoints[1], rDerivsAtMax[1], 2, out degenerate, ref wAxis2Placement, out pRadius, out pSweep, out pHelicalRotFactor);
                    Curve.IwBSplineCurve.CreateCircleSegment(3, wAxis2Placement, pRadius, pSweep, pHelicalRotFactor, Core.IwNurbCircleParam.Quadric, out profileFilletCrossSection);
                }
                if (2 == pivot1)
                {
                    Curve.IwCurve lineSegment;
                    Curve.IwCurve.CreateLineSegment(3, false, pProfilePoints[0], pProfilePoints[1], out lineSegment);
                    profileFilletCrossSection = (Curve.IwBSplineCurve)lineSegment;
                }
                // Type 3 lets FairBlendCurveDerivatives set the end tangent lengths, then
                // multiplies both by scale before interpolating.
                if (3 == pivot1)
                {
                    Curve.IwBSplineCurve.FairBlendCurveDerivatives(pProfilePoints, rDerivsAtMax, null, false);
                    rDerivsAtMax[0] = rDerivsAtMax[0] * scale;
                    rDerivsAtMax[1] = rDerivsAtMax[1] * scale;
                    Curve.IwBSplineCurve.CreateInterpolatingCurve(Core.IwCurveParameterizationType.Uniform, 3, 3, pProfilePoints, rDerivsAtMax, null, false, out profileFilletCrossSection);
                }
                // Type 4 also fits a second derivative at each end. First derivatives are
                // multiplied by scale and second derivatives by its square, so with scale 2 the
                // tangents double and the second derivatives quadruple.
                if (4 == pivot1)
                {
                    rPoints4.SetSize(2);
                    Curve.IwBSplineCurve.FairBlendCurveDerivatives(pProfilePoints, rDerivsAtMax, rPoints4, false);
                    rDerivsAtMax[0] = rDerivsAtMax[0] * scale;
                    rDerivsAtMax[1] = rDerivsAtMax[1] * scale;
                    rPoints4[0] = rPoints4[0] * scale * scale;
                    rPoints4[1] = rPoints4[1] * scale * scale;
                    Curve.IwBSplineCurve.CreateInterpolatingCurve(Core.IwCurveParameterizationType.Uniform, 3, 5, pProfilePoints, rDerivsAtMax, rPoints4, false, out profileFilletCrossSection);
                }
                // Type 5 carries four higher constraints. Entries 1 and 2 are swapped first, then
                // entries 0 and 1 are multiplied by scale squared and entries 2 and 3 by scale
                // cubed. The integer passed to CreateInterpolatingCurve is 3, 5 and 7 for types 3,
                // 4 and 5.
                if (5 == pivot1)
                {
                    rPoints4.SetSize(4);
                    Core.IwVector3d value = rPoints4[1];
                    rPoints4[1] = rPoints4[2];
                    rPoints4[2] = value;
                    rDerivsAtMax[0] = rDerivsAtMax[0] * scale;
                    rDerivsAtMax[1] = rDerivsAtMax[1] * scale;
                    rPoints4[0] = rPoints4[0] * scale * scale;
                    rPoints4[1] = rPoints4[1] * scale * scale;
                    rPoints4[2] = rPoints4[2] * scale * scale * scale;
                    rPoints4[3] = rPoints4[3] * scale * scale * scale;
                    Curve.IwBSplineCurve.CreateInterpolatingCurve(Core.IwCurveParameterizationType.Uniform, 3, 7, pProfilePoints, rDerivsAtMax, rPoints4, false, out profileFilletCrossSection);
                }
                // Each rail step appends one entry, so m_vProfileCurves grows by
                // m_lNumberRailSteps + 1 entries.
                this.m_vProfileCurves.Add(profileFilletCrossSection);
            }
            // rDerivs is still empty here, so this trial rail has no end derivative constraints.
            // It is built only to measure the rail's natural end tangent lengths.
            Curve.IwBSplineCurve railCurve = null;
            Curve.IwBSplineCurve.CreateInterpolatingCurve(Core.IwCurveParameterizationType.Uniform, 3, 3, rPoints, rDerivs, null, false, out railCurve);
            Core.IwExtent1d railInterval = railCurve.NaturalInterval;
            Core.IwVector3d[] railDerivs = new Core.IwVector3d[2];
            railCurve.Evaluate(railInterval.Min, 1, true, railDerivs);
            double startLength = railDerivs[1].Length();
            railCurve.Evaluate(railInterval.Max, 1, true, railDerivs);
            double endLength = railDerivs[1].Length();
            Core.IwVector3d[] startDerivs = new Core.IwVector3d[4];
            p3DCurve.Evaluate(naturalInterval.Min, endDerivOrder, true, startDerivs);
            Core.IwVector3d[] endDerivs = new Core.IwVector3d[4];
            p3DCurve.Evaluate(naturalInterval.Max, endDerivOrder, true, endDerivs);
            // Each end derivative keeps the section curve's direction but takes the trial rail's
            // length. If the rail's start tangent has length 4 and the section's has length 2,
            // startScale is 2 and the added derivative has length 4.
            double startScale = startLength / startDerivs[1].Length();
            double endScale = endLength / endDerivs[1].Length();
            rDerivs.Add(startScale * startDerivs[1]);
            rDerivs.Add(endScale * endDerivs[1]);
            double startPower = startScale;
            double endPower = endScale;
            // Derivative j would be multiplied by the j-th power of the ratio. With endDerivOrder
            // at 1 the loop body never runs, so rHigherDerivs stays empty.
            for (int j = 2; j < endDerivOrder; j++)
            {
                startPower = startPower * startScale;
                endPower = endPower * endScale;
                rHigherDerivs.Add(startPower * startDerivs[j]);
                rHigherDerivs.Add(endPower * endDerivs[j]);
            }
            railCurve = null;
            Curve.IwBSplineCurve.CreateInterpolatingCurve(Core.IwCurveParameterizationType.Uniform, 3, 3, rPoints, rDerivs, rHigherDerivs, false, out railCurve);
            // The second rail is a copy of the collapsed top section, so the skinning sees the
            // apex as the far rail.
            Curve.IwBSplineCurve degenerateRail = new Curve.IwBSplineCurve(p3DCurve1);
            this.m_vRailCurves.Add(railCurve);
            this.m_vRailCurves.Add(degenerateRail);
            // The two rails are made compatible at 1e-6 before CreateSurface runs. Because null is
            // passed, CreateSurface takes its parameter intervals from the first rail's knots.
            Curve.IwBSplineCurve.MakeCurvesCompatible(this.m_vRailCurves, 1E-06);
            this.CreateSurface(null, out rpBlendingSurface);
        }

        /// <summary>
        /// Fills m_vProfileCurves for a two-rail blend. ApproximateBoundaryCurves supplies the
        /// first and last profiles from m_pSection and m_pTopSection, and the loop adds one
        /// interpolated cross section at each interior rail fraction. With m_lNumberRailSteps = 4
        /// the interior fractions are 0.25, 0.5 and 0.75, giving 5 profiles in all. The list is
        /// appended to, not cleared.
        /// </summary>
        public void CreateProfileCurves()
        {
            Core.IwTArray<Core.IwVector3d> rPoints;
            Core.IwTArray<Core.IwVector3d> rDerivsAt0;
            Curve.IwBSplineCurve curve1;
            Curve.IwBSplineCurve curve2;
            ApproximateBoundaryCurves(this.m_pSection, this.m_pTopSection, this.m_lNumberProfileSteps, out curve1, out curve2);
            this.m_vProfileCurves.Add(curve1);
            rPoints = new Core.IwTArray<Core.IwVector3d>();
            rDerivsAt0 = new Core.IwTArray<Core.IwVector3d>();
            Core.IwTArray<Core.IwVector3d> vector3ds = new Core.IwTArray<Core.IwVector3d>();
            for (int i = 1; i < this.m_lNumberRailSteps; i++)
            {
                // i * 1 is an integer product, but the division is by a double, so the fraction is
                // not truncated: i = 3 of 4 gives 0.75.
                double railFraction = i * 1 / ((double)this.m_lNumberRailSteps);
                rPoints.ReSet();
                rDerivsAt0.ReSet();
                vector3ds.ReSet();
                // Each side appends its own point and derivative constraints. m_pRail1 comes first, and
                // m_pRail2 is marked reversed, so the constraints run from m_pRail1 to m_pRail2.
                this.m_pRail1.ComputeCrossConstraints(railFraction, this.m_bScaleToMate, rPoints, rDerivsAt0, vector3ds, this.m_pRail2, false);
                this.m_pRail2.ComputeCrossConstraints(railFraction, this.m_bScaleToMate, rPoints, rDerivsAt0, vector3ds, this.m_pRail1, true);
                // The number of extra vectors the rails supplied picks the curve setup. None keeps
                // 3 and passes no higher constraints, and 2 passes them with 5. Four passes them
                // with 7 after entries 1 and 2 are swapped. Any other count is handled like none.
                int size = 3;
                Core.IwTArray<Core.IwVector3d> value = null;
                if (2 == vector3ds.Size)
                {
                    size = 5;
                    value = vector3ds;
                }
                Curve.IwBSplineCurve profileFilletCrossSection;
                if (4 == vector3ds.Size)
                {
                    size = 7;
                    value = vector3ds;
                    Core.IwVector3d value1 = vector3ds[1];
                    vector3ds[1] = vector3ds[2];
                    vector3ds[2] = value1;
                }
                // Fairing runs after the swap, so in the four-entry case it sees the reordered
                // higher constraints.
                Curve.IwBSplineCurve.FairBlendCurveDerivatives(rPoints, rDerivsAt0, value, false);
                Curve.IwBSplineCurve.CreateInterpolatingCurve(Core.IwCurveParameterizationType.Uniform, 3, size, rPoints, rDerivsAt0, value, false, out profileFilletCrossSection);
                this.m_vProfileCurves.Add(profileFilletCrossSection);
            }
            this.m_vProfileCurves.Add(curve2);
        }

        /// <summary>
        /// Skins m_vProfileCurves into rpBlendingSurface along U. Caller intervals, when given, are
        /// copied into a fresh array; otherwise they come from the first rail's knots. The first
        /// rail, and the last when there are at least two, are passed as guides only when
        /// m_lRailUsage is nonzero.
        /// </summary>
        public void CreateSurface(Core.IwTArray<double> pProfileIntWithRails, out Surface.IwBSplineSurface rpBlendingSurface)
        {
            Core.IwTArray<double> rIntervals;
            if (pProfileIntWithRails != null)
            {
                rIntervals = new Core.IwTArray<double>();
                int num1 = rIntervals.Append(pProfileIntWithRails);
            }
            else
            {
                rIntervals = new Core.IwTArray<double>();
                Curve.IwCurve firstRail = this.m_vRailCurves[0];
                // Without caller intervals, the first rail's knots set the skinning parameters, so
                // m_vRailCurves must not be empty on this path.
                firstRail.GetKnots(rIntervals);
            }
            Curve.IwBSplineCurve rail0Structure = null;
            Curve.IwBSplineCurve rail1Structure = null;
            // With exactly one rail, rail1Structure stays null and only the first guide is set.
            if (this.m_vRailCurves.Size > 0)
            {
                rail0Structure = this.m_vRailCurves[0];
            }
            if (this.m_vRailCurves.Size > 1)
            {
                rail1Structure = this.m_vRailCurves.LastElement;
            }
            Surface.IwBSplineSurface[] rpSkinningRefinementSurfs = new Surface.IwBSplineSurface[2];
            // Profile knots are synchronized at a 1e-8 tolerance before either skinning call.
            Curve.IwBSplineCurve.SyncronizeKnotsOfCurves(this.m_vProfileCurves, 1E-08, 0);
            if (0 == this.m_lRailUsage)
            {
                Surface.IwBSplineSurface.CreateSkinnedSurface(this.m_vProfileCurves, true, Surface.IwSrfParamType.UDirection, 0, null, null, false, rIntervals, rpSkinningRefinementSurfs, out rpBlendingSurface, null);
            }
            else
            {
                Surface.IwBSplineSurface.CreateSkinnedSurface(this.m_vProfileCurves, true, Surface.IwSrfParamType.UDirection, 0, rail0Structure, rail1Structure, false, rIntervals, rpSkinningRefinementSurfs, out rpBlendingSurface, null);
            }
        }

        /// <summary>
        /// Resets m_lNumberProfileSteps to 0 and builds the profiles with
        /// CreateOrientedSweepProfileCurves. It then skins them through CreateSurface, which takes
        /// its intervals from the first rail's knots.
        /// </summary>
        public void CreateTangentOrientedSweep(bool bAdjustNormal, Surface.IwBSplineSurface rpBlendingSurface)
        {
            this.m_lNumberProfileSteps = 0;
            this.CreateOrientedSweepProfileCurves(bAdjustNormal);
            this.CreateSurface(null, out rpBlendingSurface);
        }

        /// <summary>
        /// Rebuilds originalSurface through the variational fitter. A copy is mapped to the unit
        /// square and sampled, then its four natural boundaries become the sections of a temporary
        /// IwBlendSurface, whose CreateVariationalBlendIsoBounded produces rpBlendingSurface.
        /// originalSurface is only read; the copy and the temporary blend are disposed at the end.
        /// </summary>
        public static void CreateVariationalReapproximation(double d3DTolerance, Surface.IwBSplineSurface originalSurface, out Surface.IwBSplineSurface rpBlendingSurface)
        {
            double distStdDev;
            double distMin;
            double distMax;
            double distRMS;
            Core.IwExtent2d referenceRectangle;
            Core.IwTArray<Curve.IwCurve> iNaturalTrimCurves;
            Core.IwTArray<Core.IwOrientationType> orientationTypes;
            Core.IwTArray<Curve.IwCurve> iWaterTrimCurves;
            rpBlendingSurface = null;
            Surface.IwBSplineSurface surface = new Surface.IwBSplineSurface(originalSurface);
            referenceRectangle = new Core.IwExtent2d(new Core.IwVector2d(0, 0), new Core.IwVector2d(1, 1));
            // Mapping the copy to [0,1] x [0,1] lets the sample grid below use u and v directly as
            // fractions.
            surface.Reparameterize(referenceRectangle);
            IwVariationalSurface variSurface = new IwVariationalSurface(3, 1, 4, 4, null, d3DTolerance, true);
            variSurface.MaximumSubdivisionLevel = 5;
            variSurface.m_alphaStreatchingStiffness = 0.5;
            variSurface.m_betaBendingStiffness = 0.4;
            variSurface.m_gammaChangeInBend = 0.1;
            // A 101 by 101 grid, 10201 samples in all, covers the unit square in steps of 0.01
            // with both ends included. For example, i = 37 and j = 100 sample (0.37, 1.0).
            for (int i = 0; i <= 100; i++)
            {
                for (int j = 0; j <= 100; j++)
                {
                    double u = i * 1.0 / 100.0;
                    double v = j * 1.0 / 100.0;
                    Core.IwVector2d uVPars = new Core.IwVector2d(u, v);
                    Core.IwVector3d point;
                    Core.IwVector3d point2;
                    Core.IwVector3d point3;
                    Core.IwVector3d point4;
                    Core.IwVector3d point5;
                    Core.IwVector3d point6;
                    surface.Evaluate2ndDerivatives(uVPars, true, true, out point, out point2, out point3, out point5, out point4, out point6);
                    (point2 * point3).Unitize();
                    // Each sample is added at its own (u, v), so the fit follows the copy's
                    // parameterization.
                    variSurface.AddPointWithOptionalNormalConstraint(point, new Core.IwVector2d?(uVPars), 1, null, 1);
                }
            }
            Surface.IwBSplineSurface surfReconstructed = variSurface.CreateVariationalSurface(true, out distRMS, out distMax, out distMin, out distStdDev);
            referenceRectangle = surface.NaturalUVDomain;
            iNaturalTrimCurves = new Core.IwTArray<Curve.IwCurve>();
            iWaterTrimCurves = new Core.IwTArray<Curve.IwCurve>();
            orientationTypes = new Core.IwTArray<Core.IwOrientationType>();
            // The natural boundaries come out as four curves. Indices 1 and 3 become the m_pSection and m_pTopSection
            // sections, and indices 0 and 2 become m_pRail1 and m_pRail2.
            surface.CreateNaturalTrimCurves(referenceRectangle, Surface.IwSrfParamType.UDirection, true, iWaterTrimCurves, iNaturalTrimCurves, orientationTypes);
            Core.IwTArray<Curve.IwBSplineCurve> iRailArray = new Core.IwTArray<Curve.IwBSplineCurve>();
            // The casts use as, so any trim curve that is not a B-spline curve leaves a null entry
            // at the same index.
            foreach (Curve.IwCurve curve in iWaterTrimCurves)
            {
                iRailArray.Add(curve as Curve.IwBSplineCurve);
            }
            // All four sections share the reparameterized copy as their surface and use the G2
            // boundary type. The copy is disposed only after the blend call returns.
            IwBlendSurface blend = new IwBlendSurface(d3DTolerance)
            {
                m_pSection = new IwBlendSection(iNaturalTrimCurves[1], surface, iRailArray[1], Surface.IwSrfParamType.VDirection, IwCrossBoundaryType.GeometricContinuity2, false),
                m_pTopSection = new IwBlendSection(iNaturalTrimCurves[3], surface, iRailArray[3], Surface.IwSrfParamType.UDirection, IwCrossBoundaryType.GeometricContinuity2, false),
                m_pRail1 = new IwBlendSection(iNaturalTrimCurves[0], surface, iRailArray[0], Surface.IwSrfParamType.VDirection, IwCrossBoundaryType.GeometricContinuity2, false),
                m_pRail2 = new IwBlendSection(iNaturalTrimCurves[2], surface, iRailArray[2], Surface.IwSrfParamType.UDirection, IwCrossBoundaryType.GeometricContinuity2, false)
            };
            blend.CreateVariationalBlendIsoBounded(d3DTolerance, out rpBlendingSurface);
            ((IDisposable)(surface)).Dispose();
            ((IDisposable)(blend)).Dispose();
        }

        /// <summary>
        /// Fits a variational surface over the unit parameter square, with each section bound to
        /// one edge: m_pSection on u = 0, m_pTopSection on u = 1, m_pRail1 on v = 0 and m_pRail2 on
        /// v = 1. All four boundary types are set to G2 first, replacing whatever the sections
        /// held.
        /// </summary>
        public void CreateVariationalBlendIsoBounded(double d3DTolerance, out Surface.IwBSplineSurface rpBlendingSurface)
        {
            Core.IwVector3d uSectionStart;
            Core.IwVector3d vSectionStart;
            Core.IwVector3d uSectionEnd;
            Core.IwVector3d vSectionEnd;
            Core.IwTArray<Core.IwVector3d> dervatives = new Core.IwTArray<Core.IwVector3d>();
            this.m_pSection.m_eCrossBoundaryType = IwCrossBoundaryType.GeometricContinuity2;
            this.m_pTopSection.m_eCrossBoundaryType = IwCrossBoundaryType.GeometricContinuity2;
            this.m_pRail1.m_eCrossBoundaryType = IwCrossBoundaryType.GeometricContinuity2;
            this.m_pRail2.m_eCrossBoundaryType = IwCrossBoundaryType.GeometricContinuity2;
            // The sections are evaluated at parameters 0 and 1 to get the four corner points.
            this.m_pSection.Evaluate(0, 0, out uSectionStart, dervatives);
            this.m_pSection.Evaluate(1, 0, out uSectionEnd, dervatives);
            this.m_pTopSection.Evaluate(0, 0, out vSectionStart, dervatives);
            this.m_pTopSection.Evaluate(1, 0, out vSectionEnd, dervatives);
            // The perimeter runs around the corners in order, and the fit tolerance is at least
            // 1e-5 of it. A 200-unit perimeter gives 0.002, which beats a d3DTolerance of 0.001
            // and an m_d3DTolerance of 0.0001 in the two Max calls below.
            double perimeter = uSectionStart.DistanceBetween(uSectionEnd) + uSectionEnd.DistanceBetween(vSectionEnd) + vSectionEnd.DistanceBetween(vSectionStart) + vSectionStart.DistanceBetween(uSectionStart);
            double tolerance = 0.00001 * perimeter;
            Core.IwVector3d point = new Core.IwVector3d(0, 0, 0);
            Core.IwVector3d point1 = new Core.IwVector3d(0, 1, 0);
            Core.IwVector3d vertex = new Core.IwVector3d(1, 0, 0);
            Core.IwVector3d point2 = new Core.IwVector3d(1, 1, 0);
            Curve.IwBSplineCurve sectionURat0 = null;
            Curve.IwBSplineCurve sectionVRatMax = null;
            Curve.IwBSplineCurve sectionURatMax = null;
            Curve.IwBSplineCurve sectionVRat0 = null;
            // Each line traces one edge of the unit square in parameter space and is paired with
            // one section in the constraints below.
            Curve.IwBSplineCurve.CreateLineSegment(2, point, point1, out sectionURat0);
            Curve.IwBSplineCurve.CreateLineSegment(2, point1, point2, out sectionVRatMax);
            Curve.IwBSplineCurve.CreateLineSegment(2, vertex, point2, out sectionURatMax);
            Curve.IwBSplineCurve.CreateLineSegment(2, point, vertex, out sectionVRat0);
            // m_pRail1 and m_pRail2 are paired as mates, with m_pRail2 reversed, so the cross constraints along
            // opposite sides run the same way.
            this.m_pRail1.m_pMateSection = this.m_pRail2;
            this.m_pRail1.m_bReverseSectionOrder = false;
            this.m_pRail2.m_pMateSection = this.m_pRail1;
            this.m_pRail2.m_bReverseSectionOrder = true;
            double distRMS;
            double distMax;
            double distStdDev;
            double distMin;
            double finalTolerance = System.Math.Max(d3DTolerance, this.m_d3DTolerance);
            finalTolerance = System.Math.Max(finalTolerance, tolerance);
            // These weights sum to 1, as the reapproximation's 0.5, 0.4 and 0.1 do, but here the
            // bending weight is much larger. The subdivision limit is one level deeper than there.
            IwVariationalSurface variSurface = new IwVariationalSurface(3, 1, 4, 4, null, finalTolerance, true)
            {
                MaximumSubdivisionLevel = 6,
                m_alphaStreatchingStiffness = 0.1,
                m_betaBendingStiffness = 0.8,
                m_gammaChangeInBend = 0.1
            };
            // Every edge is held to its section with the same weight 1 and the MathContinuity1And2
            // type.
            variSurface.AddBlendSectionConstraint(sectionURat0, 1, this.m_pSection, Core.IwContinuityType.MathContinuity1And2, 1, null);
            variSurface.AddBlendSectionConstraint(sectionVRatMax, 1, this.m_pRail2, Core.IwContinuityType.MathContinuity1And2, 1, null);
            variSurface.AddBlendSectionConstraint(sectionURatMax, 1, this.m_pTopSection, Core.IwContinuityType.MathContinuity1And2, 1, null);
            variSurface.AddBlendSectionConstraint(sectionVRat0, 1, this.m_pRail1, Core.IwContinuityType.MathContinuity1And2, 1, null);
            // The fit statistics are discarded; only the surface is returned.
            Surface.IwBSplineSurface srfReconstructed = variSurface.CreateVariationalSurface(true, out distRMS, out distMax, out distMin, out distStdDev);
            rpBlendingSurface = srfReconstructed;
        }
    }
}
