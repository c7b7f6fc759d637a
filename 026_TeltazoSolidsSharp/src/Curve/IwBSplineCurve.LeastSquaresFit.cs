using System;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve {
    public partial class IwBSplineCurve : IwCurve {
        /// <summary>
        /// Least-squares fit of a clamped B-spline with lNumControlPoints control points to the
        /// points. The curve passes exactly through the first and last point. When
        /// cpStartEndDerivatives holds a start and an end vector (and there are at least four
        /// control points), the second and the next-to-last control points lie on the lines
        /// through the end points along those vectors, with the distances fitted. Parameters are
        /// computed from eParameterization when none are given; given parameters are mapped to
        /// [0,1] unless bKeepParameterRange is set. cpMoreDerivatives is not used by the fit.
        /// rpNewCurve is null when the system cannot be solved.
        /// </summary>
        public static void CreateApproximatingCurve(int lNumControlPoints, IwCurveParameterizationType eParameterization, int lDimensionOfResult, int lDegree,
            IwTArray<IwVector3d> crPoints, IwTArray<double> cpParameters, IwTArray<IwVector3d> cpStartEndDerivatives, IwTArray<IwVector3d> cpMoreDerivatives,
            out IwBSplineCurve rpNewCurve, bool bKeepParameterRange = false)
        {
            rpNewCurve = null;
            int m = crPoints.Size - 1;
            int n = Math.Min(lNumControlPoints, crPoints.Size) - 1;
            if (n < 1)
            {
                return;
            }
            int p = Math.Max(1, Math.Min(lDegree, n));
            double[] t = new double[m + 1];
            if (cpParameters != null && cpParameters.Size == crPoints.Size)
            {
                double first = cpParameters[0], range = cpParameters[m] - cpParameters[0];
                for (int i = 0; i <= m; i++)
                {
                    t[i] = bKeepParameterRange ? cpParameters[i] : (cpParameters[i] - first) / range;
                }
            }
            else
            {
                double total = 0.0;
                for (int i = 1; i <= m; i++)
                {
                    double d = crPoints[i].DistanceBetween(crPoints[i - 1]);
                    total += eParameterization == IwCurveParameterizationType.ChordLength ? d : eParameterization == IwCurveParameterizationType.Centripetal ? Math.Sqrt(d) : 1.0;
                    t[i] = total;
                }
                for (int i = 1; i <= m; i++)
                {
                    t[i] = total > 0.0 ? t[i] / total : (double)i / m;
                }
            }
            double[] knots = new double[n + p + 2];
            IwNurbsCurve.ComputeFitKnots(n + 1, p, t, m, ref knots);
            for (int i = 0; i <= p; i++)
            {
                knots[i] = t[0];
            }

            // Unknowns: x, y, z of every free control point, then the distances along the end
            // vectors. Control points 0 and n are the end points.
            bool tangents = cpStartEndDerivatives != null && cpStartEndDerivatives.Size >= 2 && n >= 3;
            IwVector3d startPoint = crPoints[0], endPoint = crPoints[m];
            int firstFree = tangents ? 2 : 1, lastFree = tangents ? n - 2 : n - 1;
            int freeCount = Math.Max(0, lastFree - firstFree + 1);
            int size = 3 * freeCount + (tangents ? 2 : 0);
            IwVector3d[] controlPoints = new IwVector3d[n + 1];
            controlPoints[0] = startPoint;
            controlPoints[n] = endPoint;
            if (size > 0)
            {
                double[,] normal = new double[size, size];
                double[] rhs = new double[size];
                double[] row = new double[size];
                IwNurbsBasis basis = new IwNurbsBasis(p, knots);
                double[] values = IwNurbsCurve.CreateBasisBuffer();
                for (int i = 1; i < m; i++)
                {
                    basis.ComputeBasisFcns(t[i], values, out int span);
                    span = Math.Min(Math.Max(span, p), n);
                    for (int c = 0; c < 3; c++)
                    {
                        Array.Clear(row, 0, size);
                        double target = crPoints[i][c];
                        for (int k = 0; k <= p; k++)
                        {
                            int index = span - p + k;
                            double value = values[k];
                            if (index == 0 || (tangents && index == 1))
                            {
                                target -= value * startPoint[c];
                            }
                            if (index == n || (tangents && index == n - 1))
                            {
                                target -= value * endPoint[c];
                            }
                            if (tangents && index == 1)
                            {
                                row[size - 2] += value * cpStartEndDerivatives[0][c];
                            }
                            else if (tangents && index == n - 1)
                            {
                                row[size - 1] -= value * cpStartEndDerivatives[1][c];
                            }
                            else if (index >= firstFree && index <= lastFree)
                            {
                                row[3 * (index - firstFree) + c] += value;
                            }
                        }
                        for (int a = 0; a < size; a++)
                        {
                            if (row[a] == 0.0)
                            {
                                continue;
                            }
                            rhs[a] += row[a] * target;
                            for (int b = 0; b < size; b++)
                            {
                                normal[a, b] += row[a] * row[b];
                            }
                        }
                    }
                }
                if (!SolveDense(normal, rhs))
                {
                    return;
                }
                for (int k = firstFree; k <= lastFree; k++)
                {
                    int at = 3 * (k - firstFree);
                    controlPoints[k] = new IwVector3d(rhs[at], rhs[at + 1], rhs[at + 2]);
                }
                if (tangents)
                {
                    controlPoints[1] = startPoint + cpStartEndDerivatives[0] * rhs[size - 2];
                    controlPoints[n - 1] = endPoint - cpStartEndDerivatives[1] * rhs[size - 1];
                }
            }
            rpNewCurve = new IwBSplineCurve(lDimensionOfResult, new IwNurbsCurve(p, knots, controlPoints, null));
        }

        /// <summary>
        /// Least-squares fit of a periodic B-spline with lNumControlPoints distinct control points
        /// (uniform knots, domain [0,1]) to a closed point list whose last point repeats the first.
        /// Parameters come from eParameterization around the closed polygon; the repeated last
        /// point is not fitted again. No parameters are given, so bKeepParameterRange has nothing
        /// to keep. rpNewCurve is null when the system cannot be solved.
        /// </summary>
        public static void CreateApproximatingCurvePeriodic(int lNumControlPoints, IwCurveParameterizationType eParameterization, int lDimensionOfResult, int lDegree,
            IwTArray<IwVector3d> crPoints, out IwBSplineCurve rpNewCurve, bool bKeepParameterRange = false)
        {
            rpNewCurve = null;
            int m = crPoints.Size - 1;
            int p = Math.Max(1, lDegree);
            int n = Math.Min(lNumControlPoints, m);
            if (n < p + 1)
            {
                return;
            }
            double[] t = new double[m + 1];
            double total = 0.0;
            for (int i = 1; i <= m; i++)
            {
                double d = crPoints[i].DistanceBetween(crPoints[i - 1]);
                total += eParameterization == IwCurveParameterizationType.ChordLength ? d : eParameterization == IwCurveParameterizationType.Centripetal ? Math.Sqrt(d) : 1.0;
                t[i] = total;
            }
            for (int i = 1; i <= m; i++)
            {
                t[i] = total > 0.0 ? t[i] / total : (double)i / m;
            }
            // n + p control points, the last p repeating the first p, over n + 2p + 1 uniform knots.
            double[] knots = new double[n + 2 * p + 1];
            for (int j = 0; j < knots.Length; j++)
            {
                knots[j] = (double)(j - p) / n;
            }
            double[,] normal = new double[n, n];
            double[][] rhs = { new double[n], new double[n], new double[n] };
            double[] values = new double[p + 1];
            double[] left = new double[p + 1];
            double[] right = new double[p + 1];
            int[] columns = new int[p + 1];
            for (int i = 0; i < m; i++)
            {
                // Basis functions on the unclamped knots (Cox-de Boor), span p .. n + p - 1.
                int span = p + Math.Min((int)Math.Floor(t[i] * n), n - 1);
                values[0] = 1.0;
                for (int j = 1; j <= p; j++)
                {
                    left[j] = t[i] - knots[span + 1 - j];
                    right[j] = knots[span + j] - t[i];
                    double saved = 0.0;
                    for (int r = 0; r < j; r++)
                    {
                        double temp = values[r] / (right[r + 1] + left[j - r]);
                        values[r] = saved + right[r + 1] * temp;
                        saved = left[j - r] * temp;
                    }
                    values[j] = saved;
                }
                for (int k = 0; k <= p; k++)
                {
                    columns[k] = (span - p + k) % n;
                }
                for (int a = 0; a <= p; a++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        rhs[c][columns[a]] += values[a] * crPoints[i][c];
                    }
                    for (int b = 0; b <= p; b++)
                    {
                        normal[columns[a], columns[b]] += values[a] * values[b];
                    }
                }
            }
            for (int c = 0; c < 3; c++)
            {
                if (!SolveDense((double[,])normal.Clone(), rhs[c]))
                {
                    return;
                }
            }
            IwVector3d[] controlPoints = new IwVector3d[n + p];
            for (int k = 0; k < n + p; k++)
            {
                controlPoints[k] = new IwVector3d(rhs[0][k % n], rhs[1][k % n], rhs[2][k % n]);
            }
            rpNewCurve = new IwBSplineCurve(lDimensionOfResult, new IwNurbsCurve(p, knots, controlPoints, null));
        }

        /// <summary>
        /// Gaussian elimination with partial pivoting; the solution replaces rhs. False when the
        /// matrix is singular.
        /// </summary>
        private static bool SolveDense(double[,] matrix, double[] rhs)
        {
            int size = rhs.Length;
            for (int col = 0; col < size; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < size; r++)
                {
                    if (Math.Abs(matrix[r, col]) > Math.Abs(matrix[pivot, col]))
                    {
                        pivot = r;
                    }
                }
                if (Math.Abs(matrix[pivot, col]) < 1.0e-300)
                {
                    return false;
                }
                if (pivot != col)
                {
                    for (int c = 0; c < size; c++)
                    {
                        (matrix[col, c], matrix[pivot, c]) = (matrix[pivot, c], matrix[col, c]);
                    }
                    (rhs[col], rhs[pivot]) = (rhs[pivot], rhs[col]);
                }
                for (int r = col + 1; r < size; r++)
                {
                    double factor = matrix[r, col] / matrix[col, col];
                    if (factor == 0.0)
                    {
                        continue;
                    }
                    for (int c = col; c < size; c++)
                    {
                        matrix[r, c] -= factor * matrix[col, c];
                    }
                    rhs[r] -= factor * rhs[col];
                }
            }
            for (int r = size - 1; r >= 0; r--)
            {
                double sum = rhs[r];
                for (int c = r + 1; c < size; c++)
                {
                    sum -= matrix[r, c] * rhs[c];
                }
                rhs[r] = sum / matrix[r, r];
            }
            return true;
        }

        /// <summary>
        /// Classifies the curve as a fillet cross-section. Type 10: the curve collapses to a
        /// point. Type 1: a circular arc within d3DTolerance (both radii are its radius, the
        /// placement is the circle frame with X toward the start point and rdAuxValue the swept
        /// angle in degrees). Types 3, 4, 5: a planar blend of degree up to 3, 5 or more (G1, G2,
        /// G3 cross-sections), with the end radii of curvature (0 where straight), the placement
        /// at the start point with X along the start tangent and Z normal to the plane, and
        /// rdAuxValue 1. A curve that is none of these is not a fillet cross-section.
        /// </summary>
        public void TestForFilletCrossSection(double d3DTolerance, out bool rbIsFillet, out int rlCrossSectionType, out double rdStartRadius,
            out double rdEndRadius, out double rdAuxValue, ref IwAxis2Placement rPlacement)
        {
            rbIsFillet = false;
            rlCrossSectionType = 0;
            rdStartRadius = 0.0;
            rdEndRadius = 0.0;
            rdAuxValue = 1.0;
            if (IsDegenerate(d3DTolerance))
            {
                rbIsFillet = true;
                rlCrossSectionType = 10;
                return;
            }
            IwExtent1d interval = NaturalInterval;
            IwTArray<IwVector3d> samples = new IwTArray<IwVector3d>();
            for (int i = 0; i <= 16; i++)
            {
                EvaluatePoint(interval.Evaluate(i / 16.0), out IwVector3d sample);
                samples.Add(sample);
            }
            IwGeometryUtilities.CircleArcFromPoints(samples, d3DTolerance, out bool isCircle, out IwVector3d center, out IwVector3d xAxis, out IwVector3d yAxis, out double radius, out double angle);
            if (isCircle)
            {
                IwVector3d zAxis = IwVector3d.Cross(xAxis, yAxis);
                for (int i = 0; i < samples.Size && isCircle; i++)
                {
                    IwVector3d offset = samples[i] - center;
                    isCircle = Math.Abs(offset.Length() - radius) <= d3DTolerance && Math.Abs(offset.Dot(zAxis)) <= d3DTolerance;
                }
            }
            if (isCircle)
            {
                rbIsFillet = true;
                rlCrossSectionType = 1;
                rdStartRadius = rdEndRadius = radius;
                rdAuxValue = angle;
                rPlacement = new IwAxis2Placement(center, xAxis, yAxis);
                return;
            }
            if (!IsPlanar(d3DTolerance))
            {
                return;
            }
            rbIsFillet = true;
            rlCrossSectionType = Degree <= 3 ? 3 : Degree <= 5 ? 4 : 5;
            m_nurbsCurve.GetCurvature(interval.Min, out double startCurvature);
            m_nurbsCurve.GetCurvature(interval.Max, out double endCurvature);
            rdStartRadius = startCurvature > 0.0 ? 1.0 / startCurvature : 0.0;
            rdEndRadius = endCurvature > 0.0 ? 1.0 / endCurvature : 0.0;
            IwVector3d[] start = new IwVector3d[2];
            Evaluate(interval.Min, 1, true, start);
            IwVector3d tangent = start[1];
            IwVector3d normal = IwVector3d.Cross(tangent, samples.LastElement - samples[0]);
            if (normal.Length() == 0.0)
            {
                normal = IwVector3d.Cross(tangent, samples[8] - samples[0]);
            }
            if (tangent.Length() > 0.0 && normal.Length() > 0.0)
            {
                tangent.Unitize();
                normal.Unitize();
                rPlacement = new IwAxis2Placement(samples[0], tangent, IwVector3d.Cross(normal, tangent));
            }
        }

        /// <summary>
        /// Cuts the curve down to crTrimInterval. An interval equal to the natural interval leaves
        /// the curve unchanged; one outside it fails.
        /// </summary>
        public override void Trim(ref IwExtent1d crTrimInterval)
        {
            IwExtent1d natural = NaturalInterval;
            if (IwMath.AreSame(natural.Min, crTrimInterval.Min) && IwMath.AreSame(natural.Max, crTrimInterval.Max))
            {
                return;
            }
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            m_eKnotType = IwKnotType.UnspecifiedKnots;
            if (m_nurbsCurve.Clamp(crTrimInterval) != IwStatus.Success)
            {
                IwAssert.Fails();
            }
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }
    }
}
