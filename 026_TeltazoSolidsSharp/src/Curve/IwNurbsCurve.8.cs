using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// NURBS curve.
    /// </summary>
    public partial class IwNurbsCurve : IDisposable
    {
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
    }
}
