using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// NURBS curve.
    /// </summary>
    public partial class IwNurbsCurve : IDisposable
    {
        // Evaluation buffers kept on the instance and reused across calls (IwNurbsCurve.Evaluation.cs).
        private IwVector3d[] m_spanDerivatives;
        private IwVector3d[] m_pointAndTangent;
        private IwVector3d[] m_weightedDerivatives;
        private double[] m_weightDerivatives;
        private IwVector3d[] m_rationalDerivatives;
        private IwVector3d[] m_homogeneousDerivatives;
        private double[] m_homogeneousWeights;

        /// <summary>
        /// The parameter range from the first to the last knot, including the repeated end
        /// knots (as IwNurbsSurface.NaturalUVDomain).
        /// </summary>
        internal IwExtent1d NaturalInterval
        {
            get
            {
                return new IwExtent1d(m_basis.m_knots[0], m_basis.m_knots[m_basis.m_knots.Length - 1]);
            }
        }

        /// <summary>
        /// True when the parameter lies outside the natural interval.
        /// </summary>
        internal bool IsOutsideDomain(double param)
        {
            IwExtent1d interval = NaturalInterval;
            return param < interval.Min || param > interval.Max;
        }

        /// <summary>
        /// True when the curve carries weights that are not all 1.
        /// </summary>
        internal bool IsRational()
        {
            if (m_weights == null)
            {
                return false;
            }
            for (int i = 0; i < m_weights.Length; i++)
            {
                if (!IwMath.AreSame(m_weights[i], 1.0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The length of the first derivative at the parameter, the integrand of arc length.
        /// </summary>
        internal void EvaluateSpeed(double parameter, out double speed)
        {
            EvaluateDerivatives(parameter, true, out IwVector3d _, out IwVector3d tangent);
            speed = tangent.Length();
        }

        /// <summary>
        /// Creates the reflection of this curve in the XY plane of the given frame. Knots and
        /// weights are kept; each control point is mirrored in Euclidean form and weighted again.
        /// </summary>
        /// <param name="mirrorPlane">The frame whose XY plane is the mirror.</param>
        /// <param name="mirrored">The mirrored copy.</param>
        internal void Mirror(IwAxis2Placement mirrorPlane, out IwNurbsCurve mirrored)
        {
            mirrored = new IwNurbsCurve(this);
            IwVector3d[] points = new IwVector3d[NumberControlPoints];
            for (int i = 0; i < points.Length; i++)
            {
                IwVector3d point = mirrorPlane.MirrorPoint(GetEuclideanPoint(i));
                points[i] = m_weights == null ? point : point * m_weights[i];
            }
            mirrored.ControlPoints = points;
        }

        /// <summary>
        /// Unclamps one end of a clamped knot vector: the first (or last) degree knots are
        /// replaced by the periodic extension of the spans at the other end, so the first and last
        /// knots may fall outside the original domain. Only knots are changed.
        /// </summary>
        /// <param name="atStart">True to unclamp the start, false the end.</param>
        /// <param name="knots">The knot vector, lastIndex + degree + 2 values.</param>
        /// <param name="degree">The degree.</param>
        /// <param name="lastIndex">The index of the last control point.</param>
        /// <param name="result">Receives the unclamped knot vector.</param>
        internal static void UnclampKnots(bool atStart, IwTArray<double> knots, int degree, int lastIndex, IwTArray<double> result)
        {
            result.ReSet();
            for (int i = 0; i < knots.Size; i++)
            {
                result.Add(knots[i]);
            }
            int p = degree;
            int n = lastIndex;
            for (int i = 0; i < p; i++)
            {
                if (atStart)
                {
                    result[p - i - 1] = result[p - i] - (result[n - i + 1] - result[n - i]);
                }
                else
                {
                    result[n + i + 2] = result[n + i + 1] + (result[p + i + 1] - result[p + i]);
                }
            }
        }

        /// <summary>
        /// Unclamps the start or the end of the curve; the shape is unchanged. Fails when there
        /// are fewer than 2 * degree control points.
        /// </summary>
        internal IwStatus UnClampCurveDirection(bool atStart)
        {
            int p = Degree;
            if (p < 1 || NumberControlPoints < 2 * p)
            {
                return IwStatus.Error;
            }
            double[] knots = CopyKnotVector();
            IwVector4d[] points = GetHomogeneousControlPoints();
            UnclampPoints(atStart, knots, p, points);
            SetFromHomogeneous(points);
            KnotVector = knots;
            return IwStatus.Success;
        }

        /// <summary>
        /// Curve unclamping after The NURBS Book: the homogeneous control points Pw[0..n] and the
        /// knots U of a curve clamped at the chosen end are changed in place so that the end
        /// knots continue the spacing of the spans at the other end, keeping the same curve.
        /// </summary>
        internal static void UnclampPoints(bool atStart, double[] U, int p, IwVector4d[] Pw)
        {
            int n = Pw.Length - 1;
            if (atStart)
            {
                for (int i = 0; i <= p - 2; i++)
                {
                    U[p - i - 1] = U[p - i] - (U[n - i + 1] - U[n - i]);
                    int k = p - 1;
                    for (int j = i; j >= 0; j--)
                    {
                        double alfa = (U[p] - U[k]) / (U[p + j + 1] - U[k]);
                        Pw[j] = (Pw[j] - alfa * Pw[j + 1]) / (1.0 - alfa);
                        k--;
                    }
                }
                U[0] = U[1] - (U[n - p + 2] - U[n - p + 1]);
            }
            else
            {
                for (int i = 0; i <= p - 2; i++)
                {
                    U[n + i + 2] = U[n + i + 1] + (U[p + i + 1] - U[p + i]);
                    for (int j = i; j >= 0; j--)
                    {
                        double alfa = (U[n + 1] - U[n - j]) / (U[n - j + i + 2] - U[n - j]);
                        Pw[n - j] = (Pw[n - j] - (1.0 - alfa) * Pw[n - j - 1]) / alfa;
                    }
                }
                U[n + p + 1] = U[n + p] + (U[2 * p] - U[2 * p - 1]);
            }
        }

        /// <summary>
        /// True when the first and last control points lie within the tolerance of each other.
        /// </summary>
        internal bool CloseUpTo(double tolerance)
        {
            return GetEuclideanPoint(0).DistanceBetween(GetEuclideanPoint(NumberControlPoints - 1)) <= tolerance;
        }

        /// <summary>
        /// Inserts numPerSpan evenly spaced knots into every nonempty knot span that lies within
        /// [start, end].
        /// </summary>
        /// <returns>1 for success, 0 when the range holds no span.</returns>
        internal int RefineKnotSpans(double start, int numPerSpan, double end)
        {
            IwTArray<double> newKnots = new IwTArray<double>();
            double[] knots = KnotVector;
            for (int i = 0; i < knots.Length - 1; i++)
            {
                double a = knots[i], b = knots[i + 1];
                if (b <= a || a < start || b > end)
                    continue;
                for (int k = 1; k <= numPerSpan; k++)
                    newKnots.Add(a + (b - a) * k / (numPerSpan + 1));
            }
            if (newKnots.Size == 0)
                return 0;
            RefineKnotVector(newKnots);
            return 1;
        }

        /// <summary>
        /// Extends the (clamped) curve beyond its start or end so that its domain reaches the
        /// parameter. The extension is one Bezier span of the curve's degree joined at the old end:
        /// a straight tangent line for GeometricContinuity1, otherwise the continuation of the end
        /// span's polynomial (in homogeneous form), which is curvature continuous and smooth.
        /// A parameter inside the domain gives a copy. bPreciseExtension is not used.
        /// </summary>
        internal void CreateExtendedCurve(double parameter, IwContinuityType continuity, out IwNurbsCurve extended, bool bPreciseExtension)
        {
            extended = new IwNurbsCurve(this);
            IwExtent1d interval = NaturalInterval;
            if (!IsOutsideDomain(parameter))
                return;
            bool atEnd = parameter > interval.Max;
            int p = Degree;
            double at = atEnd ? interval.Max : interval.Min;
            double h = parameter - at;
            IwVector3d[] derivs = new IwVector3d[p + 1];
            double[] weights = new double[p + 1];
            EvaluateDerivatives(at, p, !atEnd, derivs, weights);
            if (m_weights == null)
            {
                weights[0] = 1.0;
                for (int j = 1; j <= p; j++)
                    weights[j] = 0.0;
            }
            // Bezier points E_i of the new span, running from the old end towards the parameter:
            // E_i = sum_j C(i,j) (p-j)!/p! h^j D^j, with D^j the homogeneous derivatives at the end.
            IwVector4d[] ext = new IwVector4d[p + 1];
            if (continuity == IwContinuityType.GeometricContinuity1)
            {
                IwVector3d point = derivs[0] / weights[0];
                IwVector3d tangent = (derivs[1] - weights[1] * point) / weights[0];
                for (int i = 0; i <= p; i++)
                {
                    IwVector3d e = point + ((double)i / p) * h * tangent;
                    ext[i] = new IwVector4d(e.x * weights[0], e.y * weights[0], e.z * weights[0], weights[0]);
                }
            }
            else
            {
                for (int i = 0; i <= p; i++)
                {
                    IwVector3d e = new IwVector3d(0.0, 0.0, 0.0);
                    double w = 0.0;
                    double factor = 1.0;
                    for (int j = 0; j <= i; j++)
                    {
                        double c = IwMath.Binomial(i, j) * factor;
                        e += c * derivs[j];
                        w += c * weights[j];
                        factor *= h / (p - j);
                    }
                    ext[i] = new IwVector4d(e.x, e.y, e.z, w);
                }
            }
            IwVector4d[] oldPoints = GetHomogeneousControlPoints();
            double[] oldKnots = KnotVector;
            int n = oldPoints.Length;
            IwVector4d[] points = new IwVector4d[n + p];
            double[] knots = new double[oldKnots.Length + p];
            if (atEnd)
            {
                Array.Copy(oldPoints, points, n);
                for (int i = 1; i <= p; i++)
                    points[n - 1 + i] = ext[i];
                Array.Copy(oldKnots, knots, oldKnots.Length - 1);
                for (int i = oldKnots.Length - 1; i < knots.Length; i++)
                    knots[i] = parameter;
            }
            else
            {
                for (int i = 1; i <= p; i++)
                    points[p - i] = ext[i];
                Array.Copy(oldPoints, 0, points, p, n);
                for (int i = 0; i <= p; i++)
                    knots[i] = parameter;
                Array.Copy(oldKnots, 1, knots, p + 1, oldKnots.Length - 1);
            }
            extended.m_basis = new IwNurbsBasis(p, knots);
            extended.SetFromHomogeneous(points);
        }

        /// <summary>
        /// Creates the circular arc of the given radius about the origin of the frame in its XY
        /// plane, from dStartAngle to dEndAngle (degrees, from the X axis), with the arc angle as
        /// parameter at the start, end and joins of its arcs. optArcNum sets the number of arcs.
        /// </summary>
        internal static void CreateCircleSegment(IwAxis2Placement frame, double dRadius, double dStartAngle, double dEndAngle,
            IwNurbCircleParam eParameterization, out IwNurbsCurve curve, int? optArcNum = null)
        {
            CreateEllipseSegment(frame, dRadius, dRadius, dStartAngle, dEndAngle, eParameterization, out curve, optArcNum);
        }

        /// <summary>
        /// Creates the elliptic arc with radii dRadiusX and dRadiusY along the X and Y axes of the
        /// frame, from dStartAngle to dEndAngle (degrees; an end at or before the start goes on
        /// around). Each arc of at most 90 degrees is a rational quadratic segment (the affine image
        /// of a circular one); Quintic gives the same arcs raised to degree 5.
        /// </summary>
        internal static void CreateEllipseSegment(IwAxis2Placement frame, double dRadiusX, double dRadiusY, double dStartAngle, double dEndAngle,
            IwNurbCircleParam eParameterization, out IwNurbsCurve curve, int? optArcNum = null)
        {
            double start = IwMath.DegreesToRadians(dStartAngle);
            double end = IwMath.DegreesToRadians(dEndAngle);
            if (end <= start)
                end += 2.0 * Math.PI;
            double sweep = end - start;
            int arcs = optArcNum ?? (int)Math.Ceiling(sweep / (0.5 * Math.PI) - 1e-9);
            arcs = Math.Max(1, arcs);
            double step = sweep / arcs;
            double w = Math.Cos(step / 2.0);
            IwVector3d origin = frame.Origin, xAxis = frame.XAxis, yAxis = frame.YAxis;
            IwVector4d[] points = new IwVector4d[2 * arcs + 1];
            double[] knots = new double[2 * arcs + 4];
            for (int i = 0; i <= 2 * arcs; i++)
            {
                // Even points lie on the ellipse; odd ones are the corners of the arcs' control
                // triangles, at the mid angle and 1/w out.
                double angle = start + i * step / 2.0;
                double scale = (i % 2 == 0) ? 1.0 : 1.0 / w;
                IwVector3d p = origin + (dRadiusX * scale * Math.Cos(angle)) * xAxis + (dRadiusY * scale * Math.Sin(angle)) * yAxis;
                points[i] = new IwVector4d(p.x, p.y, p.z, (i % 2 == 0) ? 1.0 : w);
            }
            for (int i = 0; i < 3; i++)
            {
                knots[i] = start;
                knots[knots.Length - 1 - i] = end;
            }
            for (int j = 1; j < arcs; j++)
            {
                knots[1 + 2 * j] = start + j * step;
                knots[2 + 2 * j] = start + j * step;
            }
            curve = new IwNurbsCurve(2, knots, points);
            if (eParameterization == IwNurbCircleParam.Quintic)
                curve.RaiseCurveDegree(3);
        }
    }
}
