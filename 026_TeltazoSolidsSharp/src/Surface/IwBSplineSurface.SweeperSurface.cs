/*
 * Builds B-spline surfaces from families of curves, and measures how far two surfaces are apart.
 * The sweeper first synchronizes the knots of the cross sections. It then interpolates each row of
 * corresponding control points across the sections with a rational curve, and turns the control
 * points of those row curves into the grid of a tensor product surface. ApproximateSurface samples
 * evenly spaced iso curves of an existing surface and refits them with one shared knot vector and
 * one set of sample fractions, so the curves become compatible before they are passed to the
 * sweeper. The accuracy check samples boundary curves and interior points of one surface and keeps
 * the largest closest-point distance to the other.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
    public partial class IwBSplineSurface : IwSurface
    {
        #region Sweeper Surface

        /// <summary>
        /// Creates a tensor product NURBS surface which interpolates a given set of crosssections.
        /// When rail curves are given, the knots of the first rail curve are used across the crosssections.
        /// </summary>
        /// <param name="railCurves">The rail curves; the first one supplies the knot vector across the cross sections.</param>
        /// <param name="crossSections">The crosssections through which a sweeper surface will be created.</param>
        /// <param name="rpNewSurf">The newly created surface.</param>
        /// <param name="optNewRailCrvs">Receives copies of the first and last rational curves across the cross sections.</param>
        /// <param name="IsPeriodic">If set, degenerate cross sections are not looked for.</param>
        public static void CreateRationalCrosssectionsSweeperSurface(IwTArray<IwBSplineCurve> railCurves, IwTArray<IwBSplineCurve> crossSections, out IwBSplineSurface rpNewSurf, IwTArray<IwBSplineCurve> optNewRailCrvs = null, bool IsPeriodic = false)
        {
            var bBasicDebug = false;
            if (bBasicDebug)
            {
                Gfx.Erase();
                GfxShortcuts.Black();
                for (var i = 0; i < crossSections.Size; i++)
                {
                    crossSections[i].Draw();
                    if (bBasicDebug)
                        crossSections[i].Dump();
                }
                Gfx.Show();
                Gfx.Red();
                for (var i = 0; i < railCurves.Size; i++)
                {
                    railCurves[i].Draw();
                }
                Gfx.Show();
            }

            // The output stays null on the early return below, so callers detect failure by
            // testing it for null, as ApproximateSurface does.
            rpNewSurf = null;

            //1.  Make sure that the crosssections have all their knots aligned.
            IwBSplineCurve.SyncronizeKnotsOfCurves(crossSections, 1e-06, 0.0);

            //2.  Attach rational coordinate to the given weighted control points of the curves 
            //and rational projection to interpolate this new curves.
            double[] dKnotVector = default(double[]);

            // Without a rail, each row computes its own chord-length parameters further down
            // instead of sharing the rail's knots.
            IwBSplineCurve pRail = null;
            if (railCurves.Size > 0)
            {
                pRail = railCurves.FirstElement;
                var iRailDegree = pRail.Degree;
                // The array is sized by the count of unique knots, and these values serve as the
                // interpolation parameters for every row.
                dKnotVector = new double[pRail.GetNumberOfUniqueKnots()];
                pRail.GetKnots(dKnotVector);
            }


            var pRationalCrosssections = new IwTArray<IwBSplineCurve>();
            var pPoints = new IwTArray<IwVector3d>();
            var pWeights = new IwTArray<double>();
            var pKnots = new IwTArray<double>();
            var number_of_crosssections = crossSections.Size;
            var degeneratedItems = new IwTArray<int>();
            // In periodic mode the degenerate list stays empty, so every cross section counts as a
            // normal one for row extraction and for the knot reading further down.
            if (!IsPeriodic)
                for (var u = 0; u < number_of_crosssections; u++)
                {
                    if (crossSections[u].IsDegenerate())
                        degeneratedItems.Add(u);
                }

            // Sentinel that survives the loop only when every cross section is degenerate; the
            // check below then aborts with a null surface.
            var numberOfCntPntsPerRow = 99999999;
            // The count is overwritten on each pass, so it ends as the control point count of the
            // last non-degenerate cross section. After step 1 these counts are expected to agree.
            for (var ci = 0; ci < number_of_crosssections; ci++)
            {
                int _unused;
                if (degeneratedItems.FindElement(ci, out _unused))
                    continue;
                numberOfCntPntsPerRow = crossSections[ci].NumberControlPoints;
            }
            if (numberOfCntPntsPerRow == 99999999)
            {
                // we should have had one not degenerated, something is wrong! 
                IwAssert.Fails();
                return;
            }
            // Four or more cross sections give a cubic. Three give a quadratic and two give a
            // linear interpolant, so the degree never exceeds what the number of points to
            // interpolate allows.
            var degreeVrational = 3; // degree across the cross sections, lowered when there are fewer than four

            if (number_of_crosssections == 3)
                degreeVrational = 2;
            else
            {
                if (number_of_crosssections == 2)
                    degreeVrational = 1;
            }


            // Each row index picks the ri-th control point of every cross section, and that row is
            // interpolated across the sections. For example, 5 cross sections with 8 control
            // points each yield 8 rational curves, each through 5 weighted points.
            for (var ri = 0; ri < numberOfCntPntsPerRow; ri++)
            {
                // The point and weight arrays are refilled for this row and are read below with
                // one entry per cross section, indexed 0 to number_of_crosssections - 1.
                GetRowCtlPntsFromCurves(crossSections, ri, pPoints, pWeights, degeneratedItems);
                // The control point weight travels as the fourth coordinate, so the interpolation
                // carries weights along with the positions.
                var pointToInterp = new IwVector4d[number_of_crosssections];
                for (var i = 0; i < number_of_crosssections; i++)
                {
                    var point = pPoints[i];
                    var weight = pWeights[i];
                    var weightedPoint = new IwVector4d(point.x, point.y, point.z, weight);
                    pointToInterp[i] = weightedPoint;
                }
                IwBSplineCurve rational_crosssection = null;
                IwNurbsCurve rational_crosssection_nurbs_base = null;
                double[] riRealKnotVector = null;
                if (pRail == null)
                {
                    // One parameter per cross section, derived from the distances between this
                    // row's points, so different rows may get different parameterizations.
                    riRealKnotVector = new double[number_of_crosssections];
                    IwNurbsCurve.ComputeChordLengthParameters(pointToInterp, ref riRealKnotVector);
                }

                // Standard knot count for n points and degree p: n + p + 1. For example, 5 cross
                // sections at degree 3 need 9 knots, and 2 cross sections at degree 1 need 4.
                var knotArraySize = number_of_crosssections + degreeVrational + 1;
                var infinitnessApproxKnotArray = new double[knotArraySize];
                if (pRail != null)
                {
                    // Averaging the parameter values gives the knot vector used to interpolate
                    // this row, so the knots depend on the same parameters as the interpolation.
                    IwNurbsCurve.AverageKnots(dKnotVector, degreeVrational, false, false, ref infinitnessApproxKnotArray);
                }
                else
                {
                    IwNurbsCurve.AverageKnots(riRealKnotVector, degreeVrational, false, false, ref infinitnessApproxKnotArray);
                }
                if (pRail != null)
                {
                    IwNurbsCurve.InterpolateRational(pointToInterp, degreeVrational, dKnotVector, infinitnessApproxKnotArray, out rational_crosssection_nurbs_base);
                }
                else
                {
                    IwNurbsCurve.InterpolateRational(pointToInterp, degreeVrational, riRealKnotVector, infinitnessApproxKnotArray, out rational_crosssection_nurbs_base);
                }

                // The first argument gives the curve dimension, as in the other constructor call
                // in this class, so the row curve is treated as three-dimensional.
                rational_crosssection = new IwBSplineCurve(3, rational_crosssection_nurbs_base);
                pRationalCrosssections.Add(rational_crosssection);

                // The first and last rows become the boundary curves across the sections. With a
                // single control point per row, ri is both 0 and the last index, so only one copy
                // is added.
                if (optNewRailCrvs != null)
                    if ((ri == 0 || ri == numberOfCntPntsPerRow - 1))
                    {
                        var p = new IwBSplineCurve(rational_crosssection);
                        optNewRailCrvs.Add(p);
                    }

            }
            // The grid below is sized from the first row curve, and every row curve is read with
            // that many control points.
            var numberCntPntPerCrss = pRationalCrosssections.FirstElement.NumberControlPoints;

            //now that we have created our rational representations of all the cross sections we had better store them
            if (bBasicDebug)
            {
                for (var ii = 0; ii < pRationalCrosssections.Size; ii++)
                {
                    pRationalCrosssections[ii].Draw();
                }
                Gfx.Show();
            }
            // The grid is indexed [control point of a row curve, row index]. The first index runs
            // across the cross sections and becomes the surface's u direction. The second follows
            // the original cross-section control points and becomes v.
            var mWeightss = new double[numberCntPntPerCrss, pRationalCrosssections.Size];
            var mPointss = new IwVector3d[numberCntPntPerCrss, pRationalCrosssections.Size];
            for (var i = 0; i < numberCntPntPerCrss; i++)
            {
                for (var j = 0; j < pRationalCrosssections.Size; j++)
                {
                    var riRailCrvIndex = pRationalCrosssections[j];
                    IwVector3d practShapeCurvePoint = default(IwVector3d);
                    double riCurvParam;
                    // The Euclidean-rational form returns the position and, through the out
                    // parameter, the weight; the weight fills the matching cell of the weight
                    // grid.
                    riRailCrvIndex.GetControlPoint(IwControlPointFormType.EuclidianRational, i, ref practShapeCurvePoint, out riCurvParam);
                    mPointss[i, j] = practShapeCurvePoint;
                    mWeightss[i, j] = riCurvParam;
                }
            }


            // The u degree and u knots are taken from the first row curve. All row curves were
            // interpolated with the same degree and are used as sharing its knots.
            var representativeRationalCrosssection = pRationalCrosssections.FirstElement;
            var degree = representativeRationalCrosssection.Degree;
            var crosssection_knot_multiplicities = new IwTArray<int>();
            var rail_knot_multiplicities = new IwTArray<int>();
            var crosssection_knot_vector = new IwTArray<double>();
            var rail_knot_vector = new IwTArray<double>();
            representativeRationalCrosssection.GetKnots(crosssection_knot_vector, crosssection_knot_multiplicities);

            // The v degree and v knots come from the non-degenerate cross sections, and the degree
            // of the last one visited is kept. Step 1 synchronized their knots, so any of them
            // describes the v direction.
            var summationPolicyDegreeRailCurve = 0;
            for (int i = 0; i < number_of_crosssections; i++)
            {
                int _unused;
                if (degeneratedItems.FindElement(i, out _unused))
                    continue;
                var wichCurveIs = crossSections[i];
                summationPolicyDegreeRailCurve = wichCurveIs.Degree;
                wichCurveIs.GetKnots(rail_knot_vector, rail_knot_multiplicities);
            }


            IwBSplineSurface surface = null;
            var result = CreateCanonical(
                    degree,   // u degree
                    summationPolicyDegreeRailCurve,   // v degree 		
                    mPointss,   // control positions
                    IwBSplineSurfaceForm.Unspecified, // general or nonuniform
                    crosssection_knot_multiplicities,    // u knot multiplicities
                    rail_knot_multiplicities, // v knot multiplicities
                    crosssection_knot_vector,     // u knot vector
                    rail_knot_vector,    // v knot vector
                    IwKnotType.UnspecifiedKnots, // u knot form
                    mWeightss    // control weigths
                    , default(IwExtent2d?)
                    , out surface );
            // The returned status is not checked here; the assert on the surface is the failure
            // check.
            IwAssert.NotNull(surface);
            rpNewSurf = surface;
            // Called with the default direction argument; the helper only acts when that value
            // equals the U or the V direction.
            MakeSurfaceManifold(rpNewSurf);
        }
        #endregion

        #region Lofting crosssections


        private static void FairLoftResult(IwBSplineCurve leftRail, IwBSplineCurve rightRail)
        {
            IwExtent1d leftRailParamDomain = leftRail.NaturalInterval;
            IwExtent1d rightRailParamDomain = rightRail.NaturalInterval;

            // Check the distance of the unit tangent directions
            IwVector3d leftRailStartPnt, leftRailStartTan;
            leftRail.Evaluate1st(leftRailParamDomain.Min, true, out leftRailStartPnt, out leftRailStartTan);
            IwVector3d rightRailStartPnt, rightRailStartTan;
            rightRail.Evaluate1st(rightRailParamDomain.Min, true, out rightRailStartPnt, out rightRailStartTan);
            IwVector3d leftRailEndPnt, leftRailEndTan;
            leftRail.Evaluate1st(leftRailParamDomain.Max, true, out leftRailEndPnt, out leftRailEndTan);
            IwVector3d rightRailEndPnt, rightRailEndTan;
            rightRail.Evaluate1st(rightRailParamDomain.Max, true, out rightRailEndPnt, out rightRailEndTan);


            double startPointDistance = leftRailStartPnt.DistanceBetween(rightRailStartPnt);
            double endPointDistance = leftRailEndPnt.DistanceBetween(rightRailEndPnt);
            double startNormDistanceistance = leftRailStartTan.DistanceBetween(rightRailStartTan);
            double endNormDistance = leftRailEndTan.DistanceBetween(rightRailEndTan);

        }

        /// <summary>
        /// Processes the closing row of control points in the direction given by _IwSrfParamType_.
        /// </summary>
        private static IwStatus MakeSurfaceManifold(IwBSplineSurface surface, IwSrfParamType type = default(IwSrfParamType))
        {
            // Reads row 0 running in the other direction and passes it, together with the index of
            // the last row, to the routine that edits the surface's control point storage
            // directly.
            if (IwSrfParamType.UDirection == type)
            {
                var controlPointPerRow = new IwTArray<IwVector3d>();
                var maxControlPointRowIndex = surface.GetNumberControlPoints(IwSrfParamType.UDirection) - 1;
                var getRowStatus = IwNurbsSurface.GetRowOfControlPoints(surface.NurbPointer.m_controlPoints, IwSrfParamType.VDirection, 0, controlPointPerRow);
                var removeDupeStatus = IwNurbsSurface.RemoveClosedControlPoints(controlPointPerRow, IwSrfParamType.VDirection, maxControlPointRowIndex, surface.NurbPointer.m_controlPoints);
            }
            else if (type == IwSrfParamType.VDirection)
            {
                var controlPointPerRow = new IwTArray<IwVector3d>();
                var maxControlPointRowIndex = surface.GetNumberControlPoints(IwSrfParamType.VDirection) - 1;
                var getRowStatus = IwNurbsSurface.GetRowOfControlPoints(surface.NurbPointer.m_controlPoints, IwSrfParamType.UDirection, 0, controlPointPerRow);
                var removeDupeStatus = IwNurbsSurface.RemoveClosedControlPoints(controlPointPerRow, IwSrfParamType.UDirection, maxControlPointRowIndex, surface.NurbPointer.m_controlPoints);
            }
            // Returns Success whatever the row extraction and removal calls reported, and also
            // when the direction matches neither branch, in which case nothing is changed.
            return IwStatus.Success;
        }

        /// <summary>
        /// As below, for a curve that is not a rational cross section.
        /// </summary>
        private static IwStatus CreateIsoMatchingCurve(IwBSplineCurve crCurve, int lNumControlPoints, out IwBSplineCurve rpNewCurve,
            IwTArray<double> cpOptKnots, IwTArray<double> rpOptNewKnots, IwTArray<double> rFractions)
        {
            // Forwards with bRational set to false. Every other argument, including the shared
            // fraction list, passes through unchanged.
            return CreateIsoMatchingCurve(crCurve, lNumControlPoints, false, out rpNewCurve, cpOptKnots, rpOptNewKnots, rFractions);
        }

        /// <summary>
        /// Approximates the curve by a cubic with lNumControlPoints control points that passes
        /// through its end points, fitted to samples taken at the same fractions (rFractions,
        /// filled with evenly spaced ones when empty) of every curve's interval. Curves matched
        /// with the same knots (cpOptKnots) are therefore compatible; without them the knots are
        /// computed from the fractions and returned in rpOptNewKnots. bRational does not change
        /// the fit.
        /// </summary>
        private static IwStatus CreateIsoMatchingCurve(IwBSplineCurve crCurve, int lNumControlPoints, bool bRational, out IwBSplineCurve rpNewCurve,
            IwTArray<double> cpOptKnots, IwTArray<double> rpOptNewKnots, IwTArray<double> rFractions)
        {
            // The out curve stays null on every error return, and callers test the status as well
            // as the curve.
            rpNewCurve = null;
            const int lDegree = 3;
            // A cubic needs at least four control points, so smaller counts fail before any
            // sampling.
            if (lNumControlPoints < lDegree + 1)
                return IwStatus.Error;
            // The fraction list is filled in place, so a caller that passes the same list to later
            // calls samples every curve at identical fractions. For example, 6 control points give
            // 24 intervals and 25 fractions: 0, 1/24, ..., 1.
            if (rFractions.Size == 0)
            {
                int lSamples = 4 * lNumControlPoints;
                for (int i = 0; i <= lSamples; i++)
                    rFractions.Add((double)i / lSamples);
            }
            int lCount = rFractions.Size;
            IwExtent1d interval = crCurve.NaturalInterval;
            IwVector4d[] aPoints = new IwVector4d[lCount];
            double[] aWeights = new double[lCount];
            double[] aParams = rFractions.CreateArrayCopy();
            for (int i = 0; i < lCount; i++)
            {
                // Each fraction is mapped into this curve's own natural interval, so curves with
                // different domains are sampled at the same relative positions.
                crCurve.EvaluatePoint(interval.Evaluate(aParams[i]), out IwVector3d vPoint);
                aPoints[i] = new IwVector4d(vPoint.x, vPoint.y, vPoint.z, 1.0);
                // A weight of 0 holds a point exactly: the ends are interpolated.
                aWeights[i] = (i == 0 || i == lCount - 1) ? 0.0 : 1.0;
            }
            double[] aKnots;
            if (cpOptKnots != null)
            {
                aKnots = cpOptKnots.CreateArrayCopy();
            }
            else
            {
                // For example, 6 control points at degree 3 need 10 knots. They are computed from
                // the sample parameters, using the index of the last sample as the count argument.
                aKnots = new double[lNumControlPoints + lDegree + 1];
                IwNurbsCurve.ComputeFitKnots(lNumControlPoints, lDegree, aParams, lCount - 1, ref aKnots);
                if (rpOptNewKnots != null)
                {
                    // The caller's knot list is cleared and refilled, so it can be passed straight
                    // back as cpOptKnots when matching the remaining curves.
                    rpOptNewKnots.ReSet();
                    foreach (double dKnot in aKnots)
                        rpOptNewKnots.Add(dKnot);
                }
            }
            // The fit uses the given or computed knots together with the shared sample parameters,
            // which gives every matched curve the same knot vector and control point count.
            IwNurbsCurve.FitWeightedConstrained(aPoints, aWeights, null, null, null, lNumControlPoints, lDegree, aParams, aKnots, out IwNurbsCurve pNurbs);
            if (pNurbs == null)
                return IwStatus.Error;
            // Keeps the source curve's dimension for the new curve.
            rpNewCurve = new IwBSplineCurve(crCurve.Dimension, pNurbs);
            return IwStatus.Success;
        }

        /// <summary>
        /// Approximates the given curve with half the given number of knots.
        /// </summary>
        private static IwStatus HalfCurve(IwBSplineCurve singleCrosssection, int rNumCrossSec, out IwBSplineCurve rNewCrv)
        {
            rNewCrv = null;
            var numberKnotsInCrosssection = rNumCrossSec;
            // Odd counts are lowered before halving, so 7 and 6 both become 3 and 8 becomes 4.
            if (numberKnotsInCrosssection % 2 != 0)
                numberKnotsInCrosssection--;
            numberKnotsInCrosssection = numberKnotsInCrosssection / 2;
            IwBSplineCurve output_curve = null;
            double max_overall_error;
            // The halved count is passed as both count arguments of a cubic, uniformly
            // parameterized approximation. The reported maximum error is not returned to the
            // caller.
            singleCrosssection.ApproximateCurveG2(1.0, 3, IwCurveParameterizationType.Uniform, numberKnotsInCrosssection, numberKnotsInCrosssection, out output_curve, out max_overall_error);
            rNewCrv = output_curve;
            return IwStatus.Success;
        }

        public IwStatus ApproximateSurface(out IwBSplineSurface rpNewSrf, int lUCtlPntNum, int lVCtlPntNum, IwSrfParamType? crossSecDirection = default(IwSrfParamType?))
        {
            rpNewSrf = null;

            var nUKnots = GetNumberNaturalKnots(IwSrfParamType.UDirection);
            var nVKnots = GetNumberNaturalKnots(IwSrfParamType.VDirection);


            var domain = NaturalUVDomain;  // domain of existing surface
            IwSrfParamType crosssection_direction;
            var outer_domain = default(IwExtent1d);
            var inner_domain = default(IwExtent1d);

            var is_rational_crosssection = false;
            var IsPeriodicU = IsPeriodic(NaturalUVDomain, IwSrfParamType.UDirection);
            var IsPeriodicV = IsPeriodic(NaturalUVDomain, IwSrfParamType.VDirection);

            // Only one closed direction can be handled, so a surface periodic in both U and V
            // fails.
            if (IsPeriodicU && IsPeriodicV)
            {
                System.Diagnostics.Debug.Assert(false);
                return IwStatus.Error;
            }

            // When exactly one direction is periodic, the cross sections are taken in the other
            // direction and are treated as closed (rational) sections. An explicit direction is
            // ignored in this case.
            if (IsPeriodicU || IsPeriodicV)
            {
                if (IsPeriodicU)
                    crosssection_direction = IwSrfParamType.VDirection;
                else
                    crosssection_direction = IwSrfParamType.UDirection;
                is_rational_crosssection = true;
            }
            else if (crossSecDirection != null)
            {
                crosssection_direction = crossSecDirection.Value;
            }
            else if (nVKnots > nUKnots)
            {
                crosssection_direction = IwSrfParamType.UDirection;
            }
            else
            {
                crosssection_direction = IwSrfParamType.VDirection;
            }

            // The first count is the control point count each extracted curve is fitted with. The
            // second is the number of curves extracted across the outer domain.
            var controlPointToMatchForRail = 0;
            var unitAproxRailCurveCtlPntCount = 0;
            if (crosssection_direction == IwSrfParamType.UDirection)
            {
                outer_domain.SetMinMax(domain.Min.x, domain.Max.x);
                inner_domain.SetMinMax(domain.Min.y, domain.Max.y);
                controlPointToMatchForRail = lVCtlPntNum;
                unitAproxRailCurveCtlPntCount = lUCtlPntNum;
            }
            else
            {
                outer_domain.SetMinMax(domain.Min.y, domain.Max.y);
                inner_domain.SetMinMax(domain.Min.x, domain.Max.x);
                controlPointToMatchForRail = lUCtlPntNum;
                unitAproxRailCurveCtlPntCount = lVCtlPntNum;
            }
            // Keeps the requested count before the periodic enlargement below, for the planar
            // circle path.
            var unitAproxRailCurveCtlPntCount_ = controlPointToMatchForRail;
            if (is_rational_crosssection)
            {
                // Closed sections are fitted with roughly twice the points and later trimmed to
                // the middle half. For example, 7 becomes 8 and then (8 - 2) * 2 + 1 = 13, while 6
                // becomes 9.
                if (controlPointToMatchForRail % 2 != 0)
                    controlPointToMatchForRail++;
                controlPointToMatchForRail = (controlPointToMatchForRail - 2) * 2 + 1;
            }

            // The curves are spaced evenly and include both ends. For example, an outer domain of
            // [0, 1] with 5 curves gives steps of 0.25 and curves at 0, 0.25, 0.5, 0.75 and 1.
            var eachInterval = outer_domain.Length / (unitAproxRailCurveCtlPntCount - 1);
            var outerDomainIntervalST = outer_domain.Min;


            var pcurve_shapes = new IwTArray<IwBSplineCurve>();
            var aca = default(IwAxis2Placement);
            var is_all_crossections_planar_circles = true;
             
            // extract the crosssections from the source data
            for (var i = 0; i < unitAproxRailCurveCtlPntCount; i++)
            {
                IwCurve iso_curve = null;
                // Any curve that does not come back as a B-spline aborts the whole approximation.
                CreateIsoParametricCurve(crosssection_direction, outerDomainIntervalST + i * eachInterval, 0.0, out iso_curve);
                var iso_bspline_curve = iso_curve as IwBSplineCurve;
                if (iso_bspline_curve == null)
                    return IwStatus.Error;                 
                pcurve_shapes.Add(iso_bspline_curve);
                // The planar circle test runs only for closed sections, and the flag stays false
                // once any curve fails it.
                if (is_rational_crosssection && is_all_crossections_planar_circles)
                {
                    double dummyA, dummyB, radius;
                    if (!iso_bspline_curve.IsArc(20, 0.01, ref aca, out dummyA, out dummyB, out radius))
                        is_all_crossections_planar_circles = false;
                }
            }
            

            var new_pcurve_shapes = new IwTArray<IwBSplineCurve>();
            var approximated_iso_crv = new IwTArray<double>();
            var approximated_iso_crv2 = new IwTArray<double>();

            var outer_interval = default(IwExtent1d);
            outer_interval.Init();
            var CrosssectionToTrim = 0;
            IwBSplineCurve approximated_iso_crv_base = null;
            // Finds the first curve with a measurable length and fits it without given knots. This
            // produces the shared knots (approximated_iso_crv) and the shared sample fractions
            // (approximated_iso_crv2) that every other curve is matched against.
            for (var i = 0; i < unitAproxRailCurveCtlPntCount; i++)
            {
                var objCache = pcurve_shapes[i];
                if (objCache.ApproximateLength(10) > 1e-06)
                {// the first iso curve that is not of zero length
                    if (is_rational_crosssection && is_all_crossections_planar_circles)
                    {// do not do first match == true if planar circles and not a overround or underround
                        // Circular sections skip the enlarged count and the trimming, and are
                        // fitted with the requested count plus two. For example, 6 gives 8 control
                        // points.
                        if (CreateIsoMatchingCurve(objCache, unitAproxRailCurveCtlPntCount_ + 2, out approximated_iso_crv_base, null, approximated_iso_crv, approximated_iso_crv2) != IwStatus.Success)
                            return IwStatus.Error;
                    }
                    else
                    {
                        if (CreateIsoMatchingCurve(objCache, controlPointToMatchForRail, is_rational_crosssection, out approximated_iso_crv_base, null, approximated_iso_crv, approximated_iso_crv2) != IwStatus.Success)
                            return IwStatus.Error;
                        //special treatment for periodic surfaces
                        if (is_rational_crosssection)
                        {
                            // Keeps the middle half of the doubled fit. With 13 control points at
                            // degree 3 there are 17 knots, so the trim runs from knots[4] to
                            // knots[12]. The same interval is reused for the other curves.
                            var knots = new IwTArray<double>();
                            approximated_iso_crv_base.GetKnots(knots);
                            var halfKnotCount = knots.Size / 2;
                            var startKnotIndex = knots.Size / 4;
                            var endKnotIndex = startKnotIndex + halfKnotCount;
                            outer_interval = new IwExtent1d(knots[startKnotIndex], knots[endKnotIndex]);
                            approximated_iso_crv_base.Trim(ref outer_interval);
                            var ti = approximated_iso_crv_base.NurbsCurve.NumberControlPoints;
                            // Copying the last control point over the first makes the trimmed
                            // curve start where it ends, so the section closes.
                            approximated_iso_crv_base.NurbsCurve.ControlPoints[0] = approximated_iso_crv_base.NurbsCurve.ControlPoints[ti - 1];
                        }
                    }
                    if (approximated_iso_crv_base == null)
                        return IwStatus.Error;
                    // Remembers which curve was already matched, so the next loop reuses its fit
                    // instead of fitting it again.
                    CrosssectionToTrim = i;
                    break;
                }
            }

            for (var i = 0; i < unitAproxRailCurveCtlPntCount; i++)
            { // Repeat for all iso curves
                // Reuse the curve that was already matched
                if (i == CrosssectionToTrim)
                {
                    new_pcurve_shapes.Add(approximated_iso_crv_base);
                    continue;
                }
                var is_degenerate_doubled = false;
                var pCurveOnI = pcurve_shapes[i];
                // Curves shorter than the tolerance are still fitted with the shared knots but
                // skip the trimming and closing below.
                if (pCurveOnI.ApproximateLength(10) < 1e-06)
                    is_degenerate_doubled = true;
                IwBSplineCurve approxCurveOnI = null;
                if (is_rational_crosssection && is_all_crossections_planar_circles)  // do not do first match == true if planar circles and not a overround or underround
                {
                    // Passing the shared knots and leaving the output knot list null makes this
                    // curve compatible with the reference fit.
                    if (CreateIsoMatchingCurve(pCurveOnI, unitAproxRailCurveCtlPntCount_ + 2, out approxCurveOnI, approximated_iso_crv, null, approximated_iso_crv2) != IwStatus.Success)
                        return IwStatus.Error;
                }
                else
                {
                    if (CreateIsoMatchingCurve(pCurveOnI, controlPointToMatchForRail, is_rational_crosssection, out approxCurveOnI, approximated_iso_crv, null, approximated_iso_crv2) != IwStatus.Success)
                        return IwStatus.Error;

                    if (is_rational_crosssection && !is_degenerate_doubled)
                    {
                        // Trims to the interval found on the reference curve, so all closed
                        // sections keep matching parameter ranges.
                        approxCurveOnI.Trim(ref outer_interval);
                        //special treatment for periodic surfaces
                        var ti = approxCurveOnI.NurbsCurve.NumberControlPoints;
                        approxCurveOnI.NurbsCurve.ControlPoints[0] = approxCurveOnI.NurbsCurve.ControlPoints[ti - 1];
                    }
                }
                if (approxCurveOnI == null)
                    return IwStatus.Error;
                new_pcurve_shapes.Add(approxCurveOnI);
            }


            IwBSplineSurface resultSurface = null;

            var empty_rail_list = new IwTArray<IwBSplineCurve>();
            // Marking circular sections as periodic stops the sweeper from looking for degenerate
            // sections.
            var countAsPeriodic = false;
            if (is_rational_crosssection && is_all_crossections_planar_circles)
                countAsPeriodic = true;
            // An empty rail list makes the sweeper parameterize each row by chord length.
            CreateRationalCrosssectionsSweeperSurface(empty_rail_list, new_pcurve_shapes, out resultSurface, null, countAsPeriodic);
            if (resultSurface == null)
                return IwStatus.Error;

            // SwapUV exchanges the sweep result's directions when the cross sections were taken in
            // V.
            if (crosssection_direction == IwSrfParamType.VDirection)
                resultSurface.SwapUV();

            // Flags the basis of the originally periodic direction as periodic, but only for the
            // planar circle case.
            if (countAsPeriodic && is_rational_crosssection && IsPeriodicU)
            {// correct possible directional problem caused by per surface being closed
                resultSurface.NurbPointer.m_uBasis.IsPeriodic = true;
            }
            else if (countAsPeriodic && is_rational_crosssection && IsPeriodicV)
            { // correct possible directional problem caused by per surface being closed
                resultSurface.NurbPointer.m_vBasis.IsPeriodic = true;
            }
            rpNewSrf = resultSurface;
            return IwStatus.Success;
        }

        #endregion

        #region Checking approximation accuracy

        // Collects the four iso boundary curves of a surface
        private static IwStatus CreateCurveBoundaries(IwSurface surface, IwTArray<IwCurve> pCurves)
        {
            // The list is cleared first, so only this surface's curves are returned, in the order
            // U-first, U-second, V-first, V-second.
            pCurves.ReSet();
            IwCurve outer_1 = null;
            IwCurve outer_2 = null;
            IwCurve inner_1 = null;
            IwCurve inner_2 = null;
            surface.CreateIsoBoundaries(IwSrfParamType.UDirection, 1e-12, out outer_1, out outer_2);
            surface.CreateIsoBoundaries(IwSrfParamType.VDirection, 1e-12, out inner_1, out inner_2);
            // All four boundaries must exist, otherwise nothing is reported and the caller gets an
            // error.
            if (outer_1 == null || outer_2 == null || inner_1 == null || inner_2 == null)
                return IwStatus.Error;
            pCurves.Add(outer_1);
            pCurves.Add(outer_2);
            pCurves.Add(inner_1);
            pCurves.Add(inner_2);
            return IwStatus.Success;
        }
        // Find the point on a curve the farthest point on second curve
        private static IwStatus FindMaxPoints(IwCurve boundary, IwCurve boundary_2, double volume_dFit, int volume_num0, out double max_dist, ref IwVector3d max_pnt)
        {
            // Starts at zero, so max_pnt keeps the caller's value unless some sample has a
            // positive distance.
            max_dist = 0.0;
            var extent = boundary.NaturalInterval;
            var stepSize = extent.Length / volume_num0;
            var nextParam = extent.Min;
            var parentCurveDomain = boundary_2.NaturalInterval;

            var resultPoints = new IwSolutionArray(4);

            // Samples num0 + 1 parameters, with both ends included. For example, num0 = 4 on [0,
            // 2] gives 0, 0.5, 1, 1.5 and 2.
            for (var j = 0; j < volume_num0 + 1; j++)
            {
                var param = nextParam + j * stepSize;
                IwVector3d point;
                boundary.EvaluatePoint(param, out point);

                // The solver minimizes the distance from the sample point to the second curve over
                // its whole domain. The solution value is taken as that closest distance.
                boundary_2.GlobalPointSolve(parentCurveDomain, IwSolverOperationType.Minimize, point, volume_dFit,
                    default(double?), null, IwSolutionRequestedType.Single, resultPoints);
                // A sample with no solution is skipped and does not make the search fail.
                if (resultPoints.Size > 0)
                {
                    var olutionResult = resultPoints[0];
                    var term = olutionResult.m_vStart.m_dSolutionValue;
                    if (term > max_dist)
                    {
                        max_dist = term;
                        max_pnt = point;
                    }
                }
            }
            return IwStatus.Success;
        }

        private static IwStatus FindMaxInteriorPoints(IwSurface srf1, IwSurface srf2, double volume_fit, int volume_num0, out double max_dist, ref IwVector3d max_pnt)
        {
            max_dist = 0.0;

            var domain1 = srf1.NaturalUVDomain;
            var domain2 = srf2.NaturalUVDomain;


            // Both step sizes come from the first surface's domain, and points are projected onto
            // the second surface over its own domain.
            var uStepSize = (domain1.Max.x - domain1.Min.x) / volume_num0;
            var vStepSize = (domain1.Max.y - domain1.Min.y) / volume_num0;
            var uParam = domain1.Min.x;
            var vParam = domain1.Min.y;


            var pPoints = new IwSolutionArray(1);
            // The indices run from 1 to num0 - 1, so only interior points are sampled and the
            // boundary is left to the curve check. For example, num0 = 4 gives a 3 by 3 grid at
            // the quarter parameters.
            for (var i = 1; i < volume_num0; i++)
            {
                var utsParam = uParam + i * uStepSize;
                for (var j = 1; j < volume_num0; j++)
                {
                    var vtsParam = vParam + j * vStepSize;
                    var uvPars = new IwVector2d(utsParam, vtsParam);
                    IwVector3d searchPoint;
                    srf1.EvaluatePoint(uvPars, out searchPoint);
                    srf2.GlobalPointSolve(domain2, IwSolverOperationType.Minimize, searchPoint, volume_fit, default(double?), IwSolutionRequestedType.Single, pPoints);
                    // Unlike the boundary search, a sample without exactly one solution fails the
                    // whole check.
                    if (pPoints.Size != 1)
                        return IwStatus.Error;
                    var ss = pPoints[0];
                    var maxDist = ss.m_vStart.m_dSolutionValue;
                    if (maxDist > max_dist)
                    {
                        max_dist = maxDist;
                        max_pnt = searchPoint;
                    }
                }
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// There are two tolerances that can be used to check both boundaries and interiors.
        /// </summary>
        /// <param name="srf1">The first surface.</param>
        /// <param name="srf2">The second surface.</param>
        /// <param name="dTolerance">The tolerance used when solving for the closest points.</param>
        /// <param name="lSample">The number of samples used during checking.</param>
        /// <param name="CheckBoundaryCurves">Will cause the U and V boundaries to be checked.</param>
        /// <param name="CheckInteriorPoints">Will also check the points in the interior</param>
        /// <param name="rBoundaryAccuracy">The resulting bounary accuracy.</param>
        /// <param name="rInteriorAccuracy">The resulting interior accuracy.</param>
        public static IwStatus CheckSurfaceAccuracy(IwSurface srf1, IwSurface srf2, double dTolerance, int lSample, bool CheckBoundaryCurves, bool CheckInteriorPoints, out double rBoundaryAccuracy, out double rInteriorAccuracy)
        {
            // These large starting values are what the caller receives for any check whose flag is
            // off.
            rBoundaryAccuracy = 1.7976931348623158e+307;
            rInteriorAccuracy = 1.7976931348623158e+307;
            if (CheckBoundaryCurves)
            {
                var boundaryCurves1 = new IwTArray<IwCurve>();
                var boundaryCurves2 = new IwTArray<IwCurve>();
                if (CreateCurveBoundaries(srf1, boundaryCurves1) != IwStatus.Success)
                    return IwStatus.Error;

                if (CreateCurveBoundaries(srf2, boundaryCurves2) != IwStatus.Success)
                    return IwStatus.Error;

                // We will trust the surface ordering on the 4 boundaries
                if (boundaryCurves1.Size != boundaryCurves2.Size)
                    return IwStatus.Error;
                var size = boundaryCurves1.Size;
                double greatestMax = 0;
                // The boundary accuracy is the worst one-way deviation over all four pairs,
                // measured from srf1's curve to srf2's.
                for (var i = 0; i < size; i++)
                {
                    var curve1 = boundaryCurves1[i];
                    var curve2 = boundaryCurves2[i];
                    double currentMax = 0;
                    var unusedPnt3d = default(IwVector3d);
                    if (FindMaxPoints(curve1, curve2, dTolerance, lSample, out currentMax, ref unusedPnt3d) != IwStatus.Success)
                        return IwStatus.Error;
                    if (currentMax > greatestMax)
                        greatestMax = currentMax;
                }
                rBoundaryAccuracy = greatestMax;
            }
            if (CheckInteriorPoints)
            {
                var unusedPnt3d = default(IwVector3d);
                // here we do a full N^2 comparison, inefficient but good for when we only have one case like this
                var sampleSize = (int)IwMath.Sqrt(lSample);
                if (FindMaxInteriorPoints(srf1, srf2, dTolerance, sampleSize, out rInteriorAccuracy, ref unusedPnt3d) != IwStatus.Success)
                    return IwStatus.Error;
            }
            return IwStatus.Success;
        }

        #endregion
    }
}
