using Teltazo.SolidsSharp.Core;
using System.Text;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// View onto control points m_startIndex..m_endIndex (inclusive) of a subdivided curve; being a
    /// struct, copies share the same m_nurb.
    /// </summary>
    public struct IwNurbsCurve_ref
    {
        public IwExtent1d m_interval;
        public int m_span;
        public int m_startIndex;
        public int m_endIndex;
        public IwNurbsCurve m_nurb;

        /// <summary>
        /// numCPts counts points inclusively, so startCpts 4 with numCPts 4 gives m_endIndex 7;
        /// degree and span are not checked here.
        /// </summary>
        public IwNurbsCurve_ref(int degree, int startCpts, int numCPts, IwNurbsCurve subdividedNurb, IwExtent1d interval, int span)
        {
            m_interval = interval;
            m_startIndex = startCpts;
            // Inclusive end index: numCPts 1 makes start and end equal, and numCPts 0 leaves end
            // one below start so loops over the range do nothing.
            m_endIndex = m_startIndex + numCPts - 1;
            m_nurb = subdividedNurb;
            m_span = span;
        }

        /// <summary>
        /// Evaluation at a specified parameter (in natural interval coordinates).
        /// </summary>
        /// <param name="dT"></param>
        /// <param name="rPoint"></param>
        public void EvaluatePoint(double dT, out IwVector3d rPoint)
        {
            // Derivative count 0 asks only for the point; the three derivative outputs are
            // discarded.
            m_nurb.EvaluateInSpan(dT, 0, m_interval, m_startIndex, m_endIndex, out rPoint, out var _, out var _, out var _);
        }

        /// <summary>
        /// Returns number of C.Pts used to evaluate curving.
        /// </summary>
        public int NumberControlPoints => m_endIndex - m_startIndex + 1;

        /// <summary>
        /// Second derivative evaluation at c_dParamater.
        /// </summary>
        /// <param name="dParameter">Parameter value in this NURBS' natural domain to evaluate at.</param>
        /// <param name="point">Point evaluated at dParamater in this NURBs' coordinate space.</param>
        /// <param name="first">First Derivative evaluated at dParameter.</param>
        /// <param name="second">Second derivative evaluated at dParameter.</param>
        public void Evaluate2nd(double dParameter, out IwVector3d point, out IwVector3d first, out IwVector3d second)
        {
            m_nurb.EvaluateInSpan(dParameter, 2, m_interval, m_startIndex, m_endIndex, out point, out first, out second, out var _);
        }

        /// <summary>
        /// First derivative evaluation at c_dParamater.
        /// </summary>
        /// <param name="dParameter">Parameter value in this NURBS' natural domain to evaluate at.</param>
        /// <param name="point">Point evaluated at dParamater in this NURBS' coordinate space.</param>
        /// <param name="first">First Derivative evaluated at dParameter.</param>
        public void Evaluate1st(double dParameter, out IwVector3d point, out IwVector3d first)
        {
            m_nurb.EvaluateInSpan(dParameter, 1, m_interval, m_startIndex, m_endIndex, out point, out first, out var _, out var _);
        }

        /// <summary>
        /// Evaluate the IwNurbsCurve_ref at [dParameter]. Up to three
        /// derivatives as per [lNumDerivatives] can be returned. The memory for
        /// [aPointAndDerivatives] must be allocated by the caller.
        /// </summary>
        public void Evaluate(double dParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
        {
            // All four outputs are taken; only as many as lNumDerivatives asks for are copied out,
            // so the array needs lNumDerivatives + 1 slots.
            m_nurb.EvaluateInSpan(dParameter, lNumDerivatives, m_interval, m_startIndex, m_endIndex,
                       out var a, out var b, out var c, out var d);
            aPointAndDerivatives[0] = a;
            // Derivatives above the third are never written, even if lNumDerivatives is larger;
            // bFromLeft is not passed on.
            if (lNumDerivatives > 0)
                aPointAndDerivatives[1] = b;
            if (lNumDerivatives > 1)
                aPointAndDerivatives[2] = c;
            if (lNumDerivatives > 2)
                aPointAndDerivatives[3] = d;
        }

        /// <summary>
        /// Returns the Natural interval for this curve.
        /// </summary>
        public IwExtent1d NaturalInterval => m_interval;

        /// <summary>
        /// Returns the first and last control points of the range, taken as the span's end points
        /// rather than evaluated at the interval ends.
        /// </summary>
        public void GetEnds(ref IwVector3d startPoint, ref IwVector3d endPoint)
        {
            startPoint = m_nurb.GetEuclideanPoint(m_startIndex);
            endPoint = m_nurb.GetEuclideanPoint(m_endIndex);
        }

        /// <summary>
        /// Resets given box to enclose the curve's control points.
        /// </summary>
        public void CalculateBoundingBox(ref IwExtent3d pNormalBox)
        {
            // Init comes first so the box holds only this span's control points and nothing from a
            // previous use.
            pNormalBox.Init();
            for (int i = m_startIndex; i <= m_endIndex; ++i)
            {
                pNormalBox.AddPoint3d(m_nurb.GetEuclideanPoint(i));
            }
        }

        /// <summary>
        /// Resets given pseudobox to enclose the curve's control points.
        /// </summary>
        public void CalculatePseudoBox(IwExtent1d crInterval, ref IwPseudoBox pPseudoBox, IwVector4d[] aCPTS)
        {
            // The span needs at least two control points, because m_startIndex + 1 is read below;
            // crInterval and aCPTS are not used.
            var start_pt = m_nurb.GetEuclideanPoint(m_startIndex);
            var end_pt = m_nurb.GetEuclideanPoint(m_endIndex);

            IwVector3d v1, v2, v3;
            // Chord from start to end sets the box's main axis; leg2, from the second control
            // point to the end, fixes the orientation around it.
            var leg1 = (end_pt - start_pt);
            var leg2 = (end_pt - m_nurb.GetEuclideanPoint(m_startIndex + 1));
            var length_sq = leg1.LengthSquared();

            pPseudoBox.Init();

            // A zero chord, as on a closed span, gives no axis, so the box keeps the basis Init
            // set.
            if (!IwMath.IsZero(length_sq))
            {
                leg1.MakeUnitOrthoVectors(leg2, out v1, out v2, out v3);
                pPseudoBox.SetBasis(v1, v2, v3);
            }

            // The three points used for the basis are added first; the loop then adds only the
            // inner points, m_startIndex + 2 up to m_endIndex - 1.
            pPseudoBox.AddPoint3d(start_pt);
            pPseudoBox.AddPoint3d(m_nurb.GetEuclideanPoint(m_startIndex + 1));
            pPseudoBox.AddPoint3d(end_pt);
            for (int i = m_startIndex + 2; i < m_endIndex; ++i)
            {
                pPseudoBox.AddPoint3d(m_nurb.GetEuclideanPoint(i));
            }
        }

        /// <summary>
        /// Draws the Curve into the view. The curves sampling is chosen by numPoints.
        /// </summary>
        public void Draw(int numPoints)
        {
            DrawInterval(numPoints, m_interval);
        }

        /// <summary>
        /// Draws the Curve into the view. The curves sampling within rInterval is chosen by numPoints.
        /// </summary>
        public void DrawInterval(int numPoints, IwExtent1d sIvl)
        {
            // numPoints segments need numPoints + 1 samples; the extra room is headroom only.
            IwTArray<IwVector3d> aPoints = new IwTArray<IwVector3d>(numPoints + 5);
            IwVector3d point = default(IwVector3d);
            // Inclusive bound so both interval ends are sampled; numPoints of 0 divides 0 by 0 and
            // gives a NaN parameter.
            for (int i = 0; i <= numPoints; i++)
            {
                // Maps i / numPoints from 0..1 into sIvl, so numPoints 4 samples at 0, 0.25, 0.5,
                // 0.75 and 1 of the interval.
                double t = sIvl.Evaluate(i / (double)numPoints);
                EvaluatePoint(t, out point);
                aPoints.Add(point);
            }

            Gfx.DrawPolyLine(aPoints);
        }

        public void DrawWithKnots(int numPoints)
        {
            // Only the curve is drawn; no knot markers are added.
            Draw(numPoints);
        }

        public void DrawPolygon()
        {
            // Draws each control polygon leg and marks its start point; the last control point
            // gets a line but no point marker.
            for (int i = m_startIndex + 1; i <= m_endIndex; i++)
            {
                IwVector3d prevPt = m_nurb.GetEuclideanPoint(i - 1);
                IwVector3d point = m_nurb.GetEuclideanPoint(i);
                Gfx.DrawLine(prevPt, point);
                Gfx.DrawPoint(prevPt);
            }
        }

        public override string ToString()
        {
            var buf = new StringBuilder();
            buf.AppendFormat("NURBS degree[{0}] with control points from index {1} to {2}\n", m_nurb.Degree, m_startIndex, m_endIndex);
            buf.AppendFormat("using data iNtV({0}, {1}) start[{2}] ends[{3}]\n", m_interval.Min, m_interval.Max, m_nurb.GetEuclideanPoint(m_startIndex), m_nurb.GetEuclideanPoint(m_endIndex));
            return buf.ToString();
        }
    }
}
