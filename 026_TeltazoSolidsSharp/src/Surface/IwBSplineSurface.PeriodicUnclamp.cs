/*
 * Extends the B-spline surface with debugging draws of its control net and iso-curves, extraction
 * of control-polygon edges, splitting into patches, knot matching with another surface, and
 * unclamping of a surface found to be periodic. The instance methods all read or change the
 * wrapped NURBS surface, either through m_pNurb or through NurbPointer. The unclamp path first
 * unclamps both ends in the periodic direction. It then averages the overlapping rows of control
 * points so that the two ends share positions. The static helpers sample a curve and refit it as a
 * cubic B-spline. The periodic variant pads the samples across the wrap point, fits a clamped
 * curve, strips the clamped end spans and then ties the first three control points to the last
 * three.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Surface
{
    public partial class IwBSplineSurface : IwSurface
    {
        /// <summary>
        /// Checks one control-net junction for tangent trouble: whether previous, center and next
        /// lie on one line, and whether previous and next are equally far from center. It returns
        /// without drawing when either neighbour index falls outside the net, so junctions on the
        /// border of the net are skipped. The center index itself is not range-checked.
        /// </summary>
        private void DrawTangentDiscontinuity(int uIndex, int vIndex, int uPrev, int vPrev, int uNext, int vNext)
        {
            if (uPrev < 0 || vPrev < 0)
            {
                return;
            }

            // For example, at uIndex 0 the caller passes uPrev -1, so the method stops at the
            // first test. At the last row it passes uNext equal to the count, and this test stops
            // it.
            if (uNext >= GetNumberControlPoints(IwSrfParamType.UDirection))
            {
                return;
            }

            if (vNext >= GetNumberControlPoints(IwSrfParamType.VDirection))
            {
                return;
            }

            GetControlPoint(IwControlPointFormType.NonRational, uIndex, vIndex, out IwVector3d center, out _);
            GetControlPoint(IwControlPointFormType.NonRational, uPrev, vPrev, out IwVector3d previous, out _);
            GetControlPoint(IwControlPointFormType.NonRational, uNext, vNext, out IwVector3d next, out _);
            IwVector3d direction = next - center;
            // The distance is measured from previous to the line through center pointing toward
            // next. A value above 1E-06 means the three points bend, so the foot of the
            // perpendicular is drawn red and previous is drawn cyan.
            IwGeometryUtilities.LinePointDistance(center, direction, previous, out double distance);
            if (distance > 1E-06)
            {
                IwVector3d closest = IwGeometryUtilities.LineClosestPoint(center, direction, previous);
                Gfx.Red();
                closest.Draw();
                Gfx.Cyan();
                previous.Draw();
            }

            double previousLength = center.DistanceBetween(previous);
            double nextLength = center.DistanceBetween(next);
            // This test runs even when the bend test above has already drawn, so a single junction
            // can produce both markings.
            if (Math.Abs(previousLength - nextLength) > 1E-12)
            {
                Gfx.Red();
                previous.Draw();
                Gfx.DrawLine(center, previous);
                Gfx.Cyan();
                next.Draw();
                Gfx.DrawLine(center, next);
            }
        }

        /// <summary>
        /// Visits every third control point in both directions, starting at 0. At each one it tests
        /// tangent alignment along u and along v, then hands the four diagonal neighbourhoods to
        /// DrawNonPlanarCorner. Indices that fall off the net are passed unchanged, so
        /// DrawTangentDiscontinuity rejects them itself.
        /// </summary>
        public void DrawTwistContinuity()
        {
            int uIndex;
            for (uIndex = 0; uIndex < GetNumberControlPoints(IwSrfParamType.UDirection); uIndex += 3)
            {
                int vIndex = 0;
                while (vIndex < GetNumberControlPoints(IwSrfParamType.VDirection))
                {
                    DrawTangentDiscontinuity(uIndex, vIndex, uIndex - 1, vIndex, uIndex + 1, vIndex);
                    DrawTangentDiscontinuity(uIndex, vIndex, uIndex, vIndex - 1, uIndex, vIndex + 1);
                    DrawNonPlanarCorner(uIndex, vIndex, uIndex, vIndex - 1, uIndex - 1, vIndex - 1, uIndex + 1, vIndex - 1);
                    DrawNonPlanarCorner(uIndex, vIndex, uIndex - 1, vIndex, uIndex - 1, vIndex - 1, uIndex - 1, vIndex + 1);
                    DrawNonPlanarCorner(uIndex, vIndex, uIndex, vIndex + 1, uIndex - 1, vIndex + 1, uIndex + 1, vIndex + 1);
                    DrawNonPlanarCorner(uIndex, vIndex, uIndex + 1, vIndex, uIndex + 1, vIndex - 1, uIndex + 1, vIndex + 1);
                    vIndex += 3;
                }
            }
        }

        /// <summary>
        /// Appends each control-polygon edge as a start/end pair, first every u-direction edge and
        /// then every v-direction edge. The list is added to, never cleared. With 4 u and 3 v
        /// control points this adds 2·(3·3 + 2·4) = 34 points.
        /// </summary>
        public void GetEdgeVerticesFromControlPolySurface(IwTArray<IwVector3d> points)
        {
            for (int i = 0; i < m_pNurb.NumUCtrlPts - 1; i++)
            {
                for (int j = 0; j < m_pNurb.NumVCtrlPts; j++)
                {
                    IwVector3d start = m_pNurb.GetControlPoint(i, j);
                    IwVector3d end = m_pNurb.GetControlPoint(i + 1, j);
                    points.Add(start);
                    points.Add(end);
                }
            }

            for (int i = 0; i < m_pNurb.NumVCtrlPts - 1; i++)
            {
                for (int j = 0; j < m_pNurb.NumUCtrlPts; j++)
                {
                    IwVector3d start = m_pNurb.GetControlPoint(j, i);
                    IwVector3d end = m_pNurb.GetControlPoint(j, i + 1);
                    points.Add(start);
                    points.Add(end);
                }
            }
        }

        /// <summary>
        /// Draws lNumBetweenU + 1 u-iso-curves and lNumBetweenV + 1 v-iso-curves, evenly placed
        /// over the natural domain with both ends included. With lNumBetweenU = 4 the fractions are
        /// 0, 0.25, 0.5, 0.75 and 1. Each curve is disposed right after it is drawn.
        /// </summary>
        public override void DrawUV(int lNumBetweenU, int lNumBetweenV)
        {
            IwExtent2d naturalUVDomain = NaturalUVDomain;
            IwExtent1d uRange = new IwExtent1d(naturalUVDomain.Min.x, naturalUVDomain.Max.x);
            IwExtent1d vRange = new IwExtent1d(naturalUVDomain.Min.y, naturalUVDomain.Max.y);
            int i = 0;
            while (i <= lNumBetweenU)
            {
                double u = uRange.Evaluate(i / (double)lNumBetweenU);
                CreateIsoParametricCurve(IwSrfParamType.UDirection, u, 1E-24, out Teltazo.SolidsSharp.Curve.IwCurve curve);
                curve.Draw();
                curve.Dispose();
                i++;
            }

            int j = 0;
            while (j <= lNumBetweenV)
            {
                double v = vRange.Evaluate(j / (double)lNumBetweenV);
                CreateIsoParametricCurve(IwSrfParamType.VDirection, v, 1E-24, out Teltazo.SolidsSharp.Curve.IwCurve curve2);
                curve2.Draw();
                curve2.Dispose();
                j++;
            }
        }

        /// <summary>
        /// Empties rSurfs, then wraps each surface returned by the underlying NURBS call in a new
        /// IwBSplineSurface, keeping the order in which they were returned.
        /// </summary>
        public void DecomposeSurface(IwTArray<IwBSplineSurface> rSurfs)
        {
            rSurfs.ReSet();
            IwNurbsSurface nurbsSurface = NurbPointer;
            nurbsSurface.GetCurvesInEachDirectionFrom(out IwNurbsSurface[] patches);
            for (int i = 0; i < patches.Length; i++)
            {
                IwBSplineSurface item = new IwBSplineSurface(patches[i]);
                rSurfs.Add(item);
            }
        }

        /// <summary>
        /// A null pOther leaves this surface untouched and still reports Success. The result of
        /// MakeCompatible is not checked, so the method always returns Success.
        /// </summary>
        public IwStatus SyncronizeSurfaceKnots(IwBSplineSurface pOther, IwSrfParamType eSurfDir)
        {
            if (pOther == null)
            {
                return IwStatus.Success;
            }

            IwNurbsSurface nurbs = pOther.NurbPointer;
            NurbPointer.MakeCompatible(nurbs, eSurfDir);
            return IwStatus.Success;
        }

        /// <summary>
        /// Returns Error if there is no NURBS data, or if the unclamp reports any nonzero status.
        /// </summary>
        public IwStatus UnClampSurface(bool bOnLeft, IwSrfParamType srfType)
        {
            if (m_pNurb == null)
            {
                return IwStatus.Error;
            }

            if (m_pNurb.Unclamp(bOnLeft, srfType) != 0)
            {
                return IwStatus.Error;
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// rbDoUnClamp is set true only on the path that fully unclamps and welds the surface. A
        /// non-periodic surface returns Success with it still false.
        /// </summary>
        public IwStatus UnClampSurfaceIfPeriodic(out bool rbDoUnClamp)
        {
            rbDoUnClamp = false;
            if (m_pNurb == null)
            {
                return IwStatus.Error;
            }

            // If the periodicity check itself fails, the method falls back to testing the control
            // polygons in u only. A positive result there is treated as u-periodic. A negative one
            // ends the method with Error.
            if (m_pNurb.CheckPeriodic(out bool ubPeriodic, out IwSrfParamType usPeriodicDrec) != 0)
            {
                if (m_pNurb.CheckControlPolygons(m_pNurb.NaturalUVDomain, IwSrfParamType.UDirection))
                {
                    ubPeriodic = true;
                    usPeriodicDrec = IwSrfParamType.UDirection;
                }
                else
                {
                    return IwStatus.Error;
                }
            }

            if (!ubPeriodic)
            {
                return IwStatus.Success;
            }

            // Both ends are unclamped before the welding below, and the welding reads the
            // control-point count afterwards, so the row pairs are taken from the unclamped net.
            if (UnClampSurface(true, usPeriodicDrec) != 0)
            {
                return IwStatus.Error;
            }

            if (UnClampSurface(false, usPeriodicDrec) != 0)
            {
                return IwStatus.Error;
            }

            // For each i below the degree, row i and row count − degree + i are replaced by their
            // midpoint, so the overlapping rows match exactly. With 7 u control points and degree
            // 3 the pairs are (0,4), (1,5) and (2,6). Both rows are written as non-rational with
            // weight 1.0.
            for (int i = 0; i < m_pNurb.Degree(usPeriodicDrec); i++)
            {
                if (usPeriodicDrec == IwSrfParamType.UDirection)
                {
                    int numUCtrlPts = m_pNurb.NumUCtrlPts;
                    int overlap = m_pNurb.Degree(IwSrfParamType.UDirection);
                    for (int j = 0; j < m_pNurb.NumVCtrlPts; j++)
                    {
                        IwVector3d first = m_pNurb.GetControlPoint(i, j);
                        IwVector3d last = m_pNurb.GetControlPoint(numUCtrlPts - overlap + i, j);
                        IwVector3d propPos = (first + last) / 2.0;
                        m_pNurb.SetControlPoint(IwControlPointFormType.NonRational, i, j, propPos, 1.0);
                        m_pNurb.SetControlPoint(IwControlPointFormType.NonRational, numUCtrlPts - overlap + i, j, propPos, 1.0);
                    }
                }

                if (usPeriodicDrec == IwSrfParamType.VDirection)
                {
                    int numVCtrlPts = m_pNurb.NumVCtrlPts;
                    int overlap2 = m_pNurb.Degree(IwSrfParamType.VDirection);
                    for (int k = 0; k < m_pNurb.NumUCtrlPts; k++)
                    {
                        IwVector3d first2 = m_pNurb.GetControlPoint(k, i);
                        IwVector3d last2 = m_pNurb.GetControlPoint(k, numVCtrlPts - overlap2 + i);
                        IwVector3d propPos2 = (first2 + last2) / 2.0;
                        m_pNurb.SetControlPoint(IwControlPointFormType.NonRational, k, i, propPos2, 1.0);
                        m_pNurb.SetControlPoint(IwControlPointFormType.NonRational, k, numVCtrlPts - overlap2 + i, propPos2, 1.0);
                    }
                }
            }

            rbDoUnClamp = true;
            return IwStatus.Success;
        }

        /// <summary>
        /// Pads a knot list on both sides by copying knots from the far end, shifted by the period
        /// (last − first). The end knots themselves are not copied. A count of 0 changes nothing. A
        /// count at or above the size returns Error and leaves the list untouched.
        /// </summary>
        private static IwStatus WrapKnotsPeriodically(IwTArray<double> knots, int count)
        {
            if (count == 0)
            {
                return IwStatus.Success;
            }

            int size = knots.Size;
            if (count >= size)
            {
                return IwStatus.Error;
            }

            double period = knots[size - 1] - knots[0];
            // Both padding arrays are built before any insertion, because inserting at index 0
            // shifts every index the loops read.
            double[] leading = new double[count];
            for (int i = 0; i < count; i++)
            {
                leading[i] = knots[size - 2 - i] - period;
            }

            double[] trailing = new double[count];
            for (int j = 0; j < count; j++)
            {
                trailing[j] = knots[j + 1] + period;
            }

            // Each value is inserted at the front in turn, so the last one computed ends up first
            // and the padding comes out ascending. For knots [0,1,2,3] with count 2, the period is
            // 3, leading is [-1,-2] and trailing is [4,5], giving [-2,-1,0,1,2,3,4,5].
            for (int k = 0; k < count; k++)
            {
                knots.InsertAt(0, leading[k]);
            }

            for (int l = 0; l < count; l++)
            {
                knots.Add(trailing[l]);
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// Fills points with curve positions at the given parameters, or at equally spaced
        /// parameters when none are given. Start and end derivatives are added to endTangents only
        /// when the curve is not closed. outputParams, if supplied, receives the exact parameter
        /// list used.
        /// </summary>
        private static IwStatus SampleCurve(Teltazo.SolidsSharp.Curve.IwBSplineCurve curve, IwTArray<IwVector3d> points, IwTArray<IwVector3d> endTangents, bool closed, bool periodic, IwTArray<double> inputParams = null, IwTArray<double> outputParams = null)
        {
            points.ReSet();
            endTangents.ReSet();
            outputParams?.ReSet();
            IwExtent1d interval = curve.NaturalInterval;
            IwTArray<double> parameters = new IwTArray<double>();
            if (inputParams != null)
            {
                _ = parameters.Append(inputParams);
            }
            else
            {
                IwExtent3d extents = default(IwExtent3d);
                curve.CalculateBoundingBox(ref extents);
                // The tolerance is 1E-05 of the bounding-box diagonal, and the sample count is 40
                // per unique knot. If spacing yields nothing, the tolerance is raised tenfold once
                // before Error is returned.
                double tolerance = extents.DiagonalVector.Length() * 1E-06 * 10.0;
                int count = curve.GetNumberOfUniqueKnots() * 40;
                curve.EquallySpacedPoints(interval.Min, interval.Max, count, tolerance, null, parameters);
                if (parameters.Size == 0)
                {
                    tolerance *= 10.0;
                    curve.EquallySpacedPoints(interval.Min, interval.Max, count, tolerance, null, parameters);
                    if (parameters.Size == 0)
                    {
                        return IwStatus.Error;
                    }
                }
            }

            // For a closed, non-periodic curve with no given parameters, the list is followed by
            // itself without its first value. So [a,b,c] becomes [a,b,c,b,c], and the sample count
            // nearly doubles.
            if (closed && inputParams == null && !periodic)
            {
                IwTArray<double> repeated = new IwTArray<double>();
                _ = repeated.Append(parameters);
                repeated.RemoveFirst();
                _ = parameters.Append(repeated);
            }

            if (outputParams != null)
            {
                _ = outputParams.Append(parameters);
            }

            int size = parameters.Size;
            points.SetSize(size);
            for (int i = 0; i < size; i++)
            {
                double parameter = parameters[i];
                // The first and last samples are evaluated together with their first derivative so
                // that end tangents are available. Interior samples need positions only.
                if (i == 0 || i == size - 1)
                {
                    IwVector3d[] derivatives = new IwVector3d[2];
                    curve.Evaluate(parameter, 1, true, derivatives);
                    points[i] = derivatives[0];
                    if (!closed)
                    {
                        endTangents.Add(derivatives[1]);
                    }
                }
                else
                {
                    curve.EvaluatePoint(parameter, out IwVector3d vPoint);
                    points[i] = vPoint;
                }
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// Fits a cubic B-spline with numControlPoints control points to samples of curve. A curve
        /// shorter than 1E-06 is instead replaced by a cubic whose four control points all sit at
        /// its point at parameter 0, with knots 0 and 1 each of multiplicity 4.
        /// </summary>
        private static IwStatus ApproximateCurve(Teltazo.SolidsSharp.Curve.IwBSplineCurve curve, int numControlPoints, bool closed, out Teltazo.SolidsSharp.Curve.IwBSplineCurve approxCurve, IwTArray<double> inputParams = null, IwTArray<double> outputParams = null, IwTArray<double> fitParams = null)
        {
            approxCurve = null;
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> endTangents = new IwTArray<IwVector3d>();
            if (curve.ApproximateLength(10) < 1E-06)
            {
                curve.Evaluate1st(0.0, true, out var vPoint, out var vTangent);
                IwTArray<IwVector3d> controlPoints = new IwTArray<IwVector3d>();
                IwTArray<int> multiplicities = new IwTArray<int>();
                IwTArray<double> knots = new IwTArray<double>();
                controlPoints.Add(vPoint);
                controlPoints.Add(vPoint);
                controlPoints.Add(vPoint);
                controlPoints.Add(vPoint);
                multiplicities.Add(4);
                multiplicities.Add(4);
                knots.Add(0.0);
                knots.Add(1.0);
                Teltazo.SolidsSharp.Curve.IwBSplineCurve.CreateCanonical(3, 3, controlPoints, IwBSplineCurveForm.PolylineForm, multiplicities, knots, IwKnotType.UnspecifiedKnots, null, null, out approxCurve);
                return IwStatus.Success;
            }

            if (SampleCurve(curve, points, endTangents, closed, false, inputParams, outputParams) != 0)
            {
                return IwStatus.Error;
            }

            IwTArray<double> parameters = null;
            // When the curve is closed and fitParams is given but empty, uniform parameters from 0
            // to 2 are made, one per sample, and copied back into fitParams for the caller. For
            // example, 5 points give a step of 0.5, so the parameters are 0, 0.5, 1, 1.5 and 2.
            // With closed set and fitParams null, an empty list is passed on. With closed not set,
            // the fit receives null.
            if (closed)
            {
                parameters = new IwTArray<double>();
                if (fitParams != null && fitParams.Size != 0)
                {
                    _ = parameters.Append(fitParams);
                }
                else if (fitParams != null)
                {
                    double step = 2.0 / (points.Size - 1.0);
                    for (int i = 0; i < points.Size; i++)
                    {
                        double item = i * step;
                        parameters.Add(item);
                    }

                    _ = fitParams.Append(parameters);
                }
            }

            Teltazo.SolidsSharp.Curve.IwBSplineCurve result = null;
            Teltazo.SolidsSharp.Curve.IwBSplineCurve.CreateApproximatingCurve(numControlPoints, IwCurveParameterizationType.Uniform, 3, 3, points, parameters, null, null, out result, false);
            if (result == null)
            {
                return IwStatus.Error;
            }

            approxCurve = result;
            return IwStatus.Success;
        }

        /// <summary>
        /// Copies into the two output lists each point whose matching parameter lies in domain,
        /// keeping their order. parameters must be at least as long as points.
        /// </summary>
        private static IwStatus FilterPointsInDomain(IwTArray<IwVector3d> points, IwTArray<double> parameters, IwExtent1d domain, IwTArray<IwVector3d> filteredPoints, IwTArray<double> filteredParams)
        {
            filteredPoints.ReSet();
            filteredParams.ReSet();
            int size = points.Size;
            for (int i = 0; i < size; i++)
            {
                double item = parameters[i];
                if (!domain.ContainsValue(item))
                {
                    continue;
                }

                filteredPoints.Add(points[i]);
                filteredParams.Add(item);
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// Shifts every value in place by offset, subtracting when subtract is true and adding
        /// otherwise.
        /// </summary>
        private static IwStatus ShiftParameters(IwTArray<double> parameters, bool subtract, double offset)
        {
            if (subtract)
            {
                for (int i = 0; i < parameters.Size; i++)
                {
                    parameters[i] -= offset;
                }
            }
            else
            {
                for (int j = 0; j < parameters.Size; j++)
                {
                    parameters[j] += offset;
                }
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// Drops degree control points and degree knots from each end of the curve's NURBS data,
        /// and the matching weights when the curve is rational. With degree 3, 10 control points
        /// and 14 knots, 4 points and 8 knots remain. The counts must exceed 2·degree, or the
        /// arrays get negative sizes.
        /// </summary>
        private static IwStatus RemoveClampedEnds(Teltazo.SolidsSharp.Curve.IwBSplineCurve curve)
        {
            Teltazo.SolidsSharp.Curve.IwNurbsCurve nurbsCurve = curve.NurbsCurve;
            int degree = nurbsCurve.Degree;
            bool isRational = curve.IsRational;
            int numberControlPoints = nurbsCurve.NumberControlPoints;
            int numberKnots = nurbsCurve.NumberKnots;
            int newPointCount = numberControlPoints - 2 * degree;
            int newKnotCount = numberKnots - 2 * degree;
            IwVector3d[] controlPoints = new IwVector3d[newPointCount];
            double[] knots = new double[newKnotCount];
            double[] weights = null;
            if (isRational)
            {
                weights = new double[newPointCount];
            }

            for (int i = degree; i < numberControlPoints - degree; i++)
            {
                controlPoints[i - degree] = nurbsCurve.ControlPoints[i];
            }

            for (int j = degree; j < numberKnots - degree; j++)
            {
                knots[j - degree] = nurbsCurve.KnotVector[j];
            }

            if (isRational)
            {
                for (int k = degree; k < numberControlPoints - degree; k++)
                {
                    weights[k - degree] = nurbsCurve.Weights[k];
                }
            }

            nurbsCurve.ControlPoints = controlPoints;
            nurbsCurve.KnotVector = knots;
            if (isRational)
            {
                nurbsCurve.Weights = weights;
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// Fits a periodic cubic by sampling a [0,1]-parameterized copy of the curve. Samples lying
        /// near each end are copied past the other end so that the fit sees the curve continue
        /// across the wrap. After fitting, the clamped end spans are stripped and the first three
        /// control points are welded to the last three.
        /// </summary>
        private static IwStatus ApproximatePeriodicCurve(Teltazo.SolidsSharp.Curve.IwBSplineCurve curve, int numControlPoints, out Teltazo.SolidsSharp.Curve.IwBSplineCurve periodicCurve, IwTArray<double> inputParams = null, IwTArray<double> outputParams = null, IwTArray<double> fitParams = null)
        {
            periodicCurve = null;
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> endTangents = new IwTArray<IwVector3d>();
            Teltazo.SolidsSharp.Curve.IwBSplineCurve unitCurve = curve;
            IwExtent1d naturalInterval = curve.NaturalInterval;
            // The curve is copied before reparameterizing unless its interval already equals [0,1]
            // within 1E-12, so the caller's curve is never changed.
            if (Math.Abs(naturalInterval.Min - 0.0) > 1E-12 || Math.Abs(naturalInterval.Max - 1.0) > 1E-12)
            {
                unitCurve = new Teltazo.SolidsSharp.Curve.IwBSplineCurve(curve);
                unitCurve.EditParameterization(new IwExtent1d(0.0, 1.0));
            }

            IwTArray<double> sampledParams = outputParams ?? new IwTArray<double>();
            // The sampled positions are written into endTangents, because that array is passed in
            // the points slot. The filtering and appending below read the fit points from
            // endTangents for this reason.
            if (SampleCurve(unitCurve, endTangents, points, true, true, inputParams, sampledParams) != 0)
            {
                return IwStatus.Error;
            }

            IwTArray<double> parameters = null;
            if (inputParams != null && inputParams.Size > 0)
            {
                parameters = inputParams;
            }
            else if (sampledParams.Size > 0)
            {
                parameters = sampledParams;
            }

            // One interior knot per control point beyond two, spread over [0,1] by ScaleKnotVector. With 3
            // leading and 3 trailing end knots added below, the vector holds numControlPoints + 4
            // knots.
            int interiorCount = numControlPoints - 2;
            double[] interiorKnots = new double[interiorCount];
            for (int i = 0; i < interiorCount; i++)
            {
                interiorKnots[i] = i * 1.0;
            }

            Teltazo.SolidsSharp.Curve.IwNurbsCurve.ScaleKnotVector(interiorKnots, interiorCount, new IwExtent1d(0.0, 1.0));
            IwTArray<double> knots = new IwTArray<double>(interiorKnots);
            knots.InsertAt(0, 0.0, 3);
            knots.Add(1.0);
            knots.Add(1.0);
            knots.Add(1.0);
            IwTArray<double> leftKnots = new IwTArray<double>();
            // The knots are unclamped on the left and then on the right, with degree 3. The new
            // first and last knots then reach past 0 and 1, and that overhang sets how far the
            // samples are padded.
            Teltazo.SolidsSharp.Curve.IwNurbsCurve.UnclampKnots(true, knots, 3, numControlPoints - 1, leftKnots);
            Teltazo.SolidsSharp.Curve.IwNurbsCurve.UnclampKnots(false, leftKnots, 3, numControlPoints - 1, knots);
            IwTArray<IwVector3d> allPoints = new IwTArray<IwVector3d>();
            IwTArray<double> allParams = new IwTArray<double>();
            double firstElement = knots.FirstElement;
            double lastElement = knots.LastElement;
            // Samples with parameters in [1 + first knot, 1] are moved down by 1 to sit before 0,
            // and those in [0, last knot − 1] are moved up by 1 to sit after 1. For example, if
            // the first knot became -0.2, a sample at 0.9 is reused at -0.1.
            IwExtent1d headDomain = new IwExtent1d(1.0 + firstElement, 1.0);
            IwExtent1d tailDomain = new IwExtent1d(0.0, lastElement - 1.0);
            IwTArray<IwVector3d> headPoints = new IwTArray<IwVector3d>();
            IwTArray<double> headParams = new IwTArray<double>();
            IwTArray<IwVector3d> tailPoints = new IwTArray<IwVector3d>();
            IwTArray<double> tailParams = new IwTArray<double>();
            FilterPointsInDomain(endTangents, parameters, headDomain, headPoints, headParams);
            FilterPointsInDomain(endTangents, parameters, tailDomain, tailPoints, tailParams);
            ShiftParameters(headParams, true, 1.0);
            // A shifted head sample landing on 0 would repeat the main list's sample at 0, so it
            // is dropped, along with its point. The matching tail sample landing on 1 is dropped
            // for the same reason.
            if (Math.Abs(headParams.LastElement - 0.0) <= 1E-12)
            {
                headParams.RemoveLast();
                headPoints.RemoveLast();
            }

            ShiftParameters(tailParams, false, 1.0);
            if (Math.Abs(tailParams.FirstElement - 1.0) <= 1E-12)
            {
                tailParams.RemoveFirst();
                tailPoints.RemoveFirst();
            }

            _ = allParams.Append(headParams);
            _ = allParams.Append(parameters);
            _ = allParams.Append(tailParams);
            _ = allPoints.Append(headPoints);
            _ = allPoints.Append(endTangents);
            _ = allPoints.Append(tailPoints);
            Teltazo.SolidsSharp.Curve.IwBSplineCurve result = null;
            Teltazo.SolidsSharp.Curve.IwBSplineCurve.CreateApproximatingCurve(numControlPoints, IwCurveParameterizationType.Uniform, 3, 3, allPoints, allParams, null, null, out result, true);
            if (result == null)
            {
                return IwStatus.Error;
            }

            // The approximation is built clamped, so its outer degree spans are removed before the
            // curve is marked periodic.
            RemoveClampedEnds(result);
            result.NurbsCurve.IsPeriodic = true;
            int pointCount = result.NurbsCurve.ControlPoints.Length;
            // Each of the first three control points is averaged with its partner among the last
            // three, and both are set to that midpoint so the curve closes on itself.
            for (int j = 0; j < 3; j++)
            {
                IwVector3d propPos = (result.NurbsCurve.ControlPoints[j] + result.NurbsCurve.ControlPoints[pointCount - 3 + j]) / 2.0;
                result.NurbsCurve.ControlPoints[j] = propPos;
                result.NurbsCurve.ControlPoints[pointCount - 3 + j] = propPos;
            }

            periodicCurve = result;
            return IwStatus.Success;
        }

        /// <summary>
        /// Computes the mean distance between consecutive control points, measured on their
        /// Euclidean positions. For the points (0,0,0), (1,0,0) and (1,2,0), the edge lengths are 1
        /// and 2, giving 1.5. Any starting value of averageLength is always overwritten on return.
        /// </summary>
        private static IwStatus AverageControlPolygonEdgeLength(Teltazo.SolidsSharp.Curve.IwBSplineCurve curve, out double averageLength)
        {
            averageLength = 1.7976931348623158E+307;
            Teltazo.SolidsSharp.Curve.IwNurbsCurve nurbsCurve = curve.NurbsCurve;
            int numberControlPoints = nurbsCurve.NumberControlPoints;
            IwTArray<IwVector3d> controlPoints = new IwTArray<IwVector3d>();
            controlPoints.SetSize(numberControlPoints);
            for (int i = 0; i < numberControlPoints; i++)
            {
                controlPoints[i] = nurbsCurve.GetEuclideanPoint(i);
            }

            double totalLength = 0.0;
            for (int i = 0; i < numberControlPoints - 1; i++)
            {
                IwVector3d start = controlPoints[i];
                IwVector3d end = controlPoints[i + 1];
                double edgeLength = start.DistanceBetween(end);
                totalLength += edgeLength;
            }

            double average = totalLength / (numberControlPoints - 1);
            averageLength = average;
            return IwStatus.Success;
        }
    }
}
