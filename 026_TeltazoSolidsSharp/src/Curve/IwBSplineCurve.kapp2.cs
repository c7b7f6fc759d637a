using System;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve {
    public partial class IwBSplineCurve : IwCurve {
        /// <summary>
        /// Clamps the chosen ends: each end knot gets multiplicity degree + 1, so the curve starts
        /// (ends) at its first (last) control point. The shape over the domain (knot degree to
        /// knot count - degree - 1) is kept; an end already clamped is left alone. IwNurbsBasis
        /// takes only knot vectors clamped at both ends or periodic ones, so callers clamp Both.
        /// </summary>
        public IwStatus ClampCurve(IwCurveEnd eEnd) {
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            m_eKnotType = IwKnotType.UnspecifiedKnots;
            // A clamped end makes the knot vector non-periodic (see IwNurbsBasis).
            m_nurbsCurve.IsPeriodic = false;
            if (eEnd == IwCurveEnd.Start || eEnd == IwCurveEnd.Both) {
                ClampStartOf(m_nurbsCurve);
            }
            if (eEnd == IwCurveEnd.End || eEnd == IwCurveEnd.Both) {
                // The end is clamped as the start of the reversed curve. Reversing maps u to
                // first + last - u, and the clamp changes the first knot, so the knots are then
                // shifted back to put the domain end where it was.
                int p = m_nurbsCurve.Degree;
                double end = m_nurbsCurve.KnotVector[m_nurbsCurve.NumberKnots - 1 - p];
                m_nurbsCurve.ReverseCurve();
                ClampStartOf(m_nurbsCurve);
                m_nurbsCurve.ReverseCurve();
                double[] knots = m_nurbsCurve.CopyKnotVector();
                double shift = end - knots[knots.Length - 1 - p];
                for (int i = 0; i < knots.Length; i++) {
                    knots[i] += shift;
                }
                m_nurbsCurve.KnotVector = knots;
            }
            Notify(IwNotifyOperation.PostEditNotification, null, null);
            return IwStatus.Success;
        }

        /// <summary>
        /// Unclamps the chosen ends (the end knots continue the spacing of the spans at the other
        /// end); the shape is kept. An end that is not clamped is left alone. Fails when the curve
        /// has fewer than 2 * degree control points.
        /// </summary>
        public IwStatus UnClampCurve(IwCurveEnd eEnd) {
            IwNurbsCurve nurb = m_nurbsCurve;
            int p = nurb.Degree;
            double[] knots = nurb.KnotVector;
            bool unclampStart = (eEnd == IwCurveEnd.Start || eEnd == IwCurveEnd.Both) && knots[0] == knots[p];
            bool unclampEnd = (eEnd == IwCurveEnd.End || eEnd == IwCurveEnd.Both) && knots[knots.Length - 1] == knots[knots.Length - 1 - p];
            if (!unclampStart && !unclampEnd) {
                return IwStatus.Success;
            }
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            m_eKnotType = IwKnotType.UnspecifiedKnots;
            IwStatus status = IwStatus.Success;
            if (unclampStart) {
                status = nurb.UnClampCurveDirection(true);
            }
            if (unclampEnd && status == IwStatus.Success) {
                status = nurb.UnClampCurveDirection(false);
            }
            Notify(IwNotifyOperation.PostEditNotification, null, null);
            return status;
        }

        /// <summary>
        /// Raises the start knot of the domain to multiplicity degree, then drops the knots and
        /// control points before it that no longer act on the domain and repeats the start knot
        /// once more in front.
        /// </summary>
        private static void ClampStartOf(IwNurbsCurve nurb) {
            int p = nurb.Degree;
            double start = nurb.KnotVector[p];
            int multiplicity = nurb.FindKnotMultiplicity(start);
            if (multiplicity > p) {
                return;
            }
            nurb.InsertKnot(start, p - multiplicity);
            double[] knots = nurb.KnotVector;
            int first = Array.IndexOf(knots, start);
            int drop = first - 1;
            if (drop <= 0) {
                return;
            }
            IwVector4d[] points = nurb.GetHomogeneousControlPoints();
            double[] newKnots = new double[knots.Length - drop];
            Array.Copy(knots, drop, newKnots, 0, newKnots.Length);
            newKnots[0] = start;
            IwVector4d[] newPoints = new IwVector4d[points.Length - drop];
            Array.Copy(points, drop, newPoints, 0, newPoints.Length);
            nurb.KnotVector = newKnots;
            nurb.SetFromHomogeneous(newPoints);
        }
    }
}
