/*
 * Finds the curves where two surfaces of revolution meet, for the coaxial case used by the
 * surface-of-revolution intersection. The first static helper maps the other surface's angular
 * range into this surface's angular frame using 360-degree periodic extents. It intersects the two
 * ranges and reports up to two common parts, with one sample angle per part in each surface's own
 * frame. The second helper rotates each surface's generator to those sample angles, intersects the
 * generators in 3D, and turns each hit into output curves: circles trimmed to the common angular
 * part for crossings, and trimmed generator copies plus bounding circles for overlapping
 * stretches. Results are appended to caller-owned arrays; the helpers share nothing beyond their
 * arguments.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{

    public partial class IwBSSurfOfRevolution
    {
        // Utility function used to handle this surface when intersecting itself - same type is easy.
        public static void my_angular_domains_intersect(
            IwBSSurfOfRevolution pMyselfArg,
            IwVector3d sOZAxisArg,
            IwVector3d sOXAxisArg,
            double dOStartAngleArg,
            double dOEndAngleArg,
            out bool bAngularDomainsIntersectArg,
            out IwPeriodicExtentIntersectionType reIntersectionTypeArg,
            ref IwPeriodicExtent1d rCommonAngularExtentArg,
            ref IwPeriodicExtent1d rCommonAngularExtentArg2,
            double[] dAngleInMyRegionArg,
            double[] dAngleInORegionArg) {

            // Preset so that the out parameter still holds a meaningful value when disjoint ranges
            // cause the early return.
            reIntersectionTypeArg = IwPeriodicExtentIntersectionType.AreDisjoint;

            IwAxis2Placement sMyAxis = pMyselfArg.Position;
            IwVector3d myXAxis = sMyAxis.XAxis;
            IwVector3d myZAxis = sMyAxis.ZAxis;
            // Both ranges are periodic with period 360 because surface angles are in degrees; the
            // other range is still in the other surface's own frame here.
            IwPeriodicExtent1d sMyAngularDomain = new IwPeriodicExtent1d(
                pMyselfArg.StartAngleInDegrees, pMyselfArg.EndAngleInDegrees, 360.0);
            IwPeriodicExtent1d sOtherAngularDomain = new IwPeriodicExtent1d(
                dOStartAngleArg, dOEndAngleArg, 360.0);

            // When the axes point opposite ways, the other surface's angles run clockwise in this
            // frame, so its range must be mirrored before the two ranges can be compared.
            bool bNormalsOpposed = myZAxis.Dot(sOZAxisArg) < 0.0;

            if (bNormalsOpposed) {
                sOtherAngularDomain.InvertInterval();
            }

            // Signed counterclockwise angle about this Z axis, from this X axis to the other X
            // axis; shifting by it moves the other range into this frame. Example: an other X axis
            // a quarter turn ahead gives 90 degrees, so an other range of 0 to 30 becomes 90 to
            // 120.
            myZAxis.CCWAngleBetweenInRadians(myXAxis, sOXAxisArg, out double dThetaOffset);

            double dThetaOffsetDeg = 180.0 * dThetaOffset / System.Math.PI;
            sOtherAngularDomain.ShiftBy(dThetaOffsetDeg);

            bool bAngularDomainsAreDisjoint = sMyAngularDomain.AreDisjoint(sOtherAngularDomain);
            // The flag is set before the early return, so callers can test it even when the common
            // extents are left untouched.
            bAngularDomainsIntersectArg = !bAngularDomainsAreDisjoint;

            if (!bAngularDomainsIntersectArg) {
                return;
            }

            // The common extents are rebuilt here, replacing whatever the caller passed in; the
            // second one matters only when the overlap splits into two parts.
            rCommonAngularExtentArg = new IwPeriodicExtent1d(360.0);
            rCommonAngularExtentArg2 = new IwPeriodicExtent1d(360);
            sMyAngularDomain.Intersect(sOtherAngularDomain,
                  ref rCommonAngularExtentArg,
                  ref rCommonAngularExtentArg2,
                  out reIntersectionTypeArg);

            // The midpoint of the first common part becomes the sample angle in this frame; the
            // next steps undo the shift and the mirroring to express it in the other surface's
            // frame.
            dAngleInMyRegionArg[0] = rCommonAngularExtentArg.Evaluate(0.5);
            double dIntersectionAngleInOtherRegion = dAngleInMyRegionArg[0];

            // This is the inverse of the transform applied to the other range: remove the shift,
            // then mirror. Example: offset 90 and midpoint 45 give -45, which wraps to 315; with
            // opposed axes the mirror gives 45 instead.
            dIntersectionAngleInOtherRegion -= dThetaOffsetDeg;
            if (bNormalsOpposed) {
                dIntersectionAngleInOtherRegion = -dIntersectionAngleInOtherRegion;
            }

            // A single +360 moves values in (-360, 0) into the positive range; non-negative values
            // are kept as they are.
            if (dIntersectionAngleInOtherRegion < 0.0) {
                dIntersectionAngleInOtherRegion += 360.0;
            }

            dAngleInORegionArg[0] = dIntersectionAngleInOtherRegion;

            // These three types yield a second common part, whose midpoint is converted the same
            // way into slot 1 of both angle arrays; for other types, slot 1 is left unchanged.
            if (reIntersectionTypeArg == IwPeriodicExtentIntersectionType.IntersectionAtTwoPoints ||
                  reIntersectionTypeArg == IwPeriodicExtentIntersectionType.IntersectsOnTwoRegions ||
                  reIntersectionTypeArg == IwPeriodicExtentIntersectionType.IntersectsOnOneRegionAndOnePoint) {
                {
                    dAngleInMyRegionArg[1] = rCommonAngularExtentArg2.Evaluate(0.5);
                    double dIntersectionAngleInOtherRegion2 = dAngleInMyRegionArg[1];

                    dIntersectionAngleInOtherRegion2 -= dThetaOffsetDeg;
                    if (bNormalsOpposed) {
                        dIntersectionAngleInOtherRegion2 = -dIntersectionAngleInOtherRegion2;
                    }

                    if (dIntersectionAngleInOtherRegion2 < 0.0) {
                        dIntersectionAngleInOtherRegion2 += 360.0;
                    }

                    dAngleInORegionArg[1] = dIntersectionAngleInOtherRegion2;
                }
            }
            return;
        }

        // Utility function used to handle intersection of 2 surfaces of constant profile type
        // with each other - same type is easy (but angular limits can actually complicate things...)
        public static void my_intersect_generators(
            IwBSSurfOfRevolution pThis,
            IwBSSurfOfRevolution pOSurfOfRevolution,
            double dSSITolerance,
            IwPeriodicExtentIntersectionType eIntersectionType,
            IwPeriodicExtent1d sCommonAngularDomainOnThis,
            IwPeriodicExtent1d sCommonAngularDomainOnThis2,
            double[] dAngleInThisRegion,
            double[] dAngleInORegion,
            IwTArray<IwCurve> pOpt3DCurves,
            IwTArray<IwTsectCurveType> pOptCurveTypes) {

            // The caller returns before calling here when the angular ranges do not meet, so a
            // disjoint type is not expected.
            if (eIntersectionType == IwPeriodicExtentIntersectionType.AreDisjoint) {
                IwAssert.Fails();
            }

            // Two parts are processed only for the types that give the angular helper a second
            // extent; every other type uses the first extent and slot 0 of the angle arrays.
            int lNumCommonRegions = 1;

            if ((eIntersectionType == IwPeriodicExtentIntersectionType.IntersectsOnTwoRegions) ||
                  (eIntersectionType == IwPeriodicExtentIntersectionType.IntersectionAtTwoPoints) ||
                  (eIntersectionType == IwPeriodicExtentIntersectionType.IntersectsOnOneRegionAndOnePoint))
                lNumCommonRegions = 2;

            // The pooled solution arrays are returned in the finally block even when an assertion
            // or solver call throws; a_pExtraSols is reused for every closest-point query below.
            IwSolutionArray a_pSols = IwSolutionArray.RecycleSolution();
            IwSolutionArray a_pExtraSols = IwSolutionArray.RecycleSolution();
            try {
                for (int ii = 0; ii < lNumCommonRegions; ii++) {
                    IwPeriodicExtent1d sCommonRegion = ii == 0 ? sCommonAngularDomainOnThis : sCommonAngularDomainOnThis2;

                    // Set up the reference generators
                    IwCurve pThisGenCurve;
                    // Both generators are rotated to the sample angles of the same common part,
                    // which the angular helper mapped to one physical direction around the shared
                    // axis, so their 3D intersections are points where the surfaces meet.
                    pThis.CreateGeneratorFromAngle(dAngleInThisRegion[ii], out pThisGenCurve);
                    IwAssert.NotNull(pThisGenCurve);

                    IwCurve pOGenCurve;
                    pOSurfOfRevolution.CreateGeneratorFromAngle(dAngleInORegion[ii], out pOGenCurve);
                    IwAssert.NotNull(pOGenCurve);
                    // Compute the locations of the regions' extreme points

                    IwAxis2Placement sLocalAxis = new IwAxis2Placement(pThis.Position);
                    // A copy of this surface's placement is turned about its own Z axis to the
                    // start of the common part; its X axis then points along the start direction.
                    IwVector3d vLocalAxis = new IwVector3d(sLocalAxis.ZAxis);

                    double dMinAngle = sCommonRegion.Min;
                    sLocalAxis.RotateAboutAxisDegrees(dMinAngle, vLocalAxis);
                    IwVector3d vMinDir = new IwVector3d(sLocalAxis.XAxis);

                    double dEndingAngle = -1;
                    IwVector3d vMaxDir = default;

                    // bSolve marks a part with angular width: the first part of a single-region or
                    // region-and-point result, or either part of a two-region result. Point-only
                    // parts, including both parts of IntersectionAtTwoPoints, leave it false.
                    bool bSolve = false;

                    if (ii == 0) {
                        if (eIntersectionType == IwPeriodicExtentIntersectionType.SingleRegionIntersection) {
                            bSolve = true;
                        }
                    }

                    if (eIntersectionType == IwPeriodicExtentIntersectionType.IntersectsOnTwoRegions) {
                        bSolve = true;
                    }

                    if (ii == 0) {
                        if (eIntersectionType == IwPeriodicExtentIntersectionType.IntersectsOnOneRegionAndOnePoint) {
                            bSolve = true;
                        }
                    }

                    // The placement already sits at the start angle, so turning it by the part's
                    // length lands on the end angle. Example: a part from 30 to 100 turns the axis
                    // by 30 and then by 70.
                    if (bSolve) {
                        dEndingAngle = sCommonRegion.GetLength();
                        sLocalAxis.RotateAboutAxisDegrees(dEndingAngle, vLocalAxis);
                        vMaxDir = sLocalAxis.XAxis;
                    }

                    // Each hit is either a single parameter value, where the generators cross, or
                    // a parameter range, where they overlap.
                    pThisGenCurve.GlobalCurveIntersect(pThisGenCurve.NaturalInterval,
                          pOGenCurve, pOGenCurve.NaturalInterval,
                          dSSITolerance, a_pSols);

                    for (int jj = 0; jj < a_pSols.Size; jj++) {
                        IwSolution aux;
                        if (a_pSols[jj].m_eSolutionType == IwSolutionType.SingleValue) {
                            var pDirectrix = default(IwBSplineCurve);
                            IwVector3d vPointOnAxis = default;
                            // The parameter comes from a rotated copy of this surface's generator,
                            // so it names the same point on the stored generator; the circle
                            // through that point spans this surface's full angular range.
                            pThis.CreateDirectrixAtGeneratorParam(a_pSols[jj].m_vStart[0],
                                  out pDirectrix, out double dRadius, out vPointOnAxis);

                            IwVector3d vTestPoint = new IwVector3d(vPointOnAxis + dRadius * vMinDir);
                            // A point-only part meets at a single angle, so a crossing there
                            // reduces to one point, stored as a degenerate degree-3 curve.
                            if (!bSolve) {
                                IwBSplineCurve pNewDegenerateCurve;
                                IwBSplineCurve.CreateDegenerateCurve(3, vTestPoint, out pNewDegenerateCurve);

                                IwAssert.NotNull(pNewDegenerateCurve);
                                if (pOpt3DCurves != null) {
                                    pOpt3DCurves.Add(pNewDegenerateCurve);
                                }
                                if (pOptCurveTypes != null) {
                                    pOptCurveTypes.Add(IwTsectCurveType.Crossing);
                                }
                            }
                            else {
                                // A full-period part keeps the whole circle; otherwise the circle
                                // is cut between the parameters nearest the start and end
                                // directions.
                                if (!sCommonRegion.ContainsFullPeriod()) {
                                    IwVector3d vTestPoint2 = new IwVector3d(vPointOnAxis + dRadius * vMaxDir);
                                    pDirectrix.GlobalPointSolve(pDirectrix.NaturalInterval,
                                          IwSolverOperationType.Minimize,
                                          vTestPoint, 1e-6, null, null,
                                          IwSolutionRequestedType.Single, a_pExtraSols);

                                    // Exactly one nearest parameter is required for each end of
                                    // the trim.
                                    if (a_pExtraSols.Size != 1) {
                                        IwAssert.Fails();
                                    }


                                    aux = a_pExtraSols[0];
                                    double minimumParam = aux.m_vStart[0];

                                    pDirectrix.GlobalPointSolve(pDirectrix.NaturalInterval,
                                          IwSolverOperationType.Minimize,
                                          vTestPoint2, 1e-6, null, null,
                                          IwSolutionRequestedType.Single, a_pExtraSols);

                                    if (a_pExtraSols.Size != 1) {
                                        IwAssert.Fails();
                                    }

                                    aux = a_pExtraSols[0];
                                    double maximumParam = aux.m_vStart[0];


                                    // If the start parameter is not below the end one, the part
                                    // wraps past the circle's seam. A periodic circle is then kept
                                    // from the start parameter to its natural end; a non-periodic
                                    // one is left untrimmed.
                                    if (minimumParam < maximumParam) {
                                        IwExtent1d tmpD = new IwExtent1d(minimumParam, maximumParam);
                                        pDirectrix.Trim(ref tmpD);
                                    }
                                    else if (pDirectrix.IsPeriodic(pDirectrix.NaturalInterval)) {
                                        maximumParam = pDirectrix.NaturalInterval.Max;
                                        IwExtent1d tmpD = new IwExtent1d(minimumParam, maximumParam);
                                        pDirectrix.Trim(ref tmpD);
                                    }
                                }

                                IwAssert.NotNull(pDirectrix);
                                // Add the directrix to the list
                                if (pOpt3DCurves != null) {
                                    pOpt3DCurves.Add(pDirectrix);
                                }
                                if (pOptCurveTypes != null) {
                                    pOptCurveTypes.Add(IwTsectCurveType.Crossing);
                                }
                            }
                        }
                        else {
                            // A parameter range means the two generators coincide along this
                            // stretch of this surface's generator.
                            aux = a_pSols[jj];
                            double dStart = aux.m_vStart[0];
                            aux = a_pSols[jj];
                            double dEnd = aux.m_vEnd[0];

                            IwExtent1d sCurveDomain = new IwExtent1d(dStart, dEnd);
                            // The coincident stretch is emitted as this surface's generator
                            // rotated to the part's start angle and trimmed to the overlap range.
                            pThis.CreateGeneratorFromAngle(sCommonRegion.Min, out IwCurve pCornerCurveCopy);
                            IwAssert.NotNull(pCornerCurveCopy);
                            pCornerCurveCopy.Trim(ref sCurveDomain);
                            if (pOpt3DCurves != null) {
                                pOpt3DCurves.Add(pCornerCurveCopy);
                            }

                            IwTsectCurveType eCurveType = IwTsectCurveType.RegionBoundary;

                            // These curves are labelled region boundaries only for a single-region
                            // result; every other type labels them coincident.
                            if (! (eIntersectionType == IwPeriodicExtentIntersectionType.SingleRegionIntersection)) {
                                eCurveType = IwTsectCurveType.Coincident;
                            }
                            if (pOptCurveTypes != null) {
                                pOptCurveTypes.Add(eCurveType);
                            }

                            // Parts with width also get the stretch at the end angle, so both
                            // angular edges of the shared patch are returned.
                            if (bSolve) {
                                pThis.CreateGeneratorFromAngle(sCommonRegion.Max, out pCornerCurveCopy);
                                IwAssert.NotNull(pCornerCurveCopy);
                                pCornerCurveCopy.Trim(ref sCurveDomain);
                                if (pOpt3DCurves != null) {
                                    pOpt3DCurves.Add(pCornerCurveCopy);
                                }
                                if (pOptCurveTypes != null) {
                                    pOptCurveTypes.Add(eCurveType);
                                }
                            }

                            // For parts with width, the circles traced by both ends of the stretch
                            // bound the shared patch in the other direction; each is trimmed to
                            // the common angular part as in the crossing case.
                            if (bSolve) {
                                IwBSplineCurve pDirectrix;
                                IwVector3d vPointOnAxis = default;
                                pThis.CreateDirectrixAtGeneratorParam(dStart,
                                      out pDirectrix, out double dRadius,
                                      out vPointOnAxis);

                                IwAssert.NotNull(pDirectrix);

                                IwBSplineCurve pDirectrix2;
                                double dRadius2;
                                IwVector3d vPointOnAxis2;

                                if (!sCommonRegion.ContainsFullPeriod()) {
                                    IwVector3d vTestPoint = new IwVector3d(vPointOnAxis + dRadius * vMinDir);
                                    IwVector3d vTestPoint2 = new IwVector3d(vPointOnAxis + dRadius * vMaxDir);
                                    pDirectrix.GlobalPointSolve(pDirectrix.NaturalInterval,
                                          IwSolverOperationType.Minimize,
                                          vTestPoint, 1e-6, null, null,
                                          IwSolutionRequestedType.Single, a_pExtraSols);

                                    aux = a_pExtraSols[0];
                                    double minimumParam = aux.m_vStart[0];

                                    pDirectrix.GlobalPointSolve(pDirectrix.NaturalInterval,
                                          IwSolverOperationType.Minimize,
                                          vTestPoint2, 1e-6, null, null,
                                          IwSolutionRequestedType.Single, a_pExtraSols);

                                    aux = a_pExtraSols[0];
                                    double maximumParam = aux.m_vStart[0];

                                    if (minimumParam < maximumParam) {
                                        IwExtent1d tmpExtent = new IwExtent1d(minimumParam, maximumParam);
                                        pDirectrix.Trim(ref tmpExtent);
                                    }
                                    else if (pDirectrix.IsPeriodic(pDirectrix.NaturalInterval)) {
                                        maximumParam = pDirectrix.NaturalInterval.Max;
                                        IwExtent1d tmpExtent = new IwExtent1d(minimumParam, maximumParam);
                                        pDirectrix.Trim(ref tmpExtent);
                                    }
                                }
                                if (pOpt3DCurves != null) {
                                    pOpt3DCurves.Add(pDirectrix);
                                }
                                if (pOptCurveTypes != null) {
                                    pOptCurveTypes.Add(IwTsectCurveType.RegionBoundary);
                                }

                                // If the circle at the end parameter cannot be built, the rest of
                                // this hit is skipped; curves already added for it stay in the
                                // output arrays.
                                try {
                                    pThis.CreateDirectrixAtGeneratorParam(dEnd,
                                    out pDirectrix2, out dRadius2,
                                    out vPointOnAxis2);
                                }
                                catch {
                                    continue;
                                }

                                IwAssert.NotNull(pDirectrix2);

                                if (!sCommonRegion.ContainsFullPeriod()) {
                                    IwVector3d vTestPoint3 = new IwVector3d(vPointOnAxis2 + dRadius2 * vMinDir);
                                    IwVector3d vTestPoint4 = new IwVector3d(vPointOnAxis2 + dRadius2 * vMaxDir);
                                    pDirectrix2.GlobalPointSolve(pDirectrix2.NaturalInterval, IwSolverOperationType.Minimize,
                                          vTestPoint3, 1e-6, null,
                                          null, IwSolutionRequestedType.Single, a_pExtraSols);
                                    aux = a_pExtraSols[0];
                                    double minimumParam1 = aux.m_vStart[0];


                                    pDirectrix2.GlobalPointSolve(pDirectrix2.NaturalInterval, IwSolverOperationType.Minimize,
                                          vTestPoint4, 1e-6, null,
                                          null, IwSolutionRequestedType.Single, a_pExtraSols);
                                    aux = a_pExtraSols[0];
                                    double maximumParam1 = aux.m_vStart[0];

                                    if (minimumParam1 < maximumParam1) {
                                        IwExtent1d tmpExtent = new IwExtent1d(minimumParam1, maximumParam1);
                                        pDirectrix2.Trim(ref tmpExtent);
                                    }
                                    else if (pDirectrix2.IsPeriodic(pDirectrix2.NaturalInterval)) {
                                        maximumParam1 = pDirectrix2.NaturalInterval.Max;
                                        IwExtent1d tmpExtent = new IwExtent1d(minimumParam1, maximumParam1);
                                        pDirectrix2.Trim(ref tmpExtent);
                                    }
                                }
                                if (pOpt3DCurves != null) {
                                    pOpt3DCurves.Add(pDirectrix2);
                                }

                                if (pOptCurveTypes != null) {
                                    pOptCurveTypes.Add(IwTsectCurveType.RegionBoundary);
                                }
                            }
                        }
                    } // jj
                } // ii-loop
            }
            finally {
                IwSolutionArray.RecycleSolution(a_pSols);
                IwSolutionArray.RecycleSolution(a_pExtraSols);
            }
        } //IwBSSurfOfRevolution::my_intersect_generators


    }
}
