using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// NURBS curve.
    /// </summary>
    public partial class IwNurbsCurve : IDisposable
    {
        // Evaluation buffers kept on the instance and reused across calls (IwNurbsCurve.2.cs).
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
    }
}
