/*
 * Evaluates a scalar-valued B-spline curve whose degree and knots live in m_basis and whose
 * control points are plain doubles. ComputePointCornerCut finds a value by repeated knot
 * insertion, blending neighbouring control points level by level, with index wrap-around for
 * periodic bases. CurveDerivativeControlPts builds the control points of successive derivative
 * curves over a window. The two ComputeDerivatives methods combine those points with the
 * basis-function table from m_basis. ComputePointCornerCut and ComputeDerivatives2 first map a
 * periodic parameter through FindBetterParam, and ComputeDerivatives does not.
 */
using System;

namespace Teltazo.SolidsSharp.Curve
{
    internal class IwNurbsCurve1d
    {
        internal IwNurbsBasis m_basis;
        double[] m_controlPoints;

        internal double[] ControlPoints
        {
            get { return m_controlPoints; }
            set { m_controlPoints = value; }
        }

        internal int Degree
        {
            get { return m_basis.Degree; }
            set { m_basis.Degree = value; }
        }

        internal double[] KnotVector
        {
            get { return m_basis.KnotVector; }
            set { m_basis.KnotVector = value; }
        }

        internal int NumberKnots
        {
            get { return m_basis.NumberKnots; }
        }

        internal IwNurbsCurve1d(int degree, double[] knotVector, double[] controlPoints)
        {
            m_basis.Degree = degree;
            m_basis.KnotVector = knotVector;
            ControlPoints = new double[knotVector.Length - degree];
            ControlPoints = controlPoints;
        }

        internal double ComputePointCornerCut(double param)
        {
            if (m_basis.IsPeriodic)
                param = m_basis.FindBetterParam(param);

            // The upper end allows a 1e-12 overshoot for rounding, while the lower end is strict.
            if ((param - KnotVector[NumberKnots - 1] > 1e-12) ||
                (param < KnotVector[0]))
            {
                throw new Exception("parameter is outside the range of the curve");
            }

            double[] controlPoints = new double[Degree + 1];

            // See if its an endpoint of a non-periodic curve
            if (!m_basis.IsPeriodic)
            {
                if (param == KnotVector[0])
                {
                    return ControlPoints[0];
                }
                else if (param == KnotVector[NumberKnots - 1])
                {
                    // With NumberKnots - Degree - 1 control points, this index is the last one.
                    // For example, degree 2 with 6 knots gives 3 points, so the index is 2.
                    return ControlPoints[NumberKnots - Degree - 2];
                }
            }

            // For a periodic basis the last Degree entries are left out of this count, which is
            // the offset used to wrap indices below.
            int noCtrlPts = ControlPoints.Length;
            if (m_basis.IsPeriodic)
                noCtrlPts = ControlPoints.Length - Degree;

            // determine the span
            int span = m_basis.FindSpan(param, true);

            // get existing multiplicity of knots at this param, often will be zero
            int knotsMult = m_basis.FindKnotMult(param);

            // The number of new times to insert this param as a knot
            int r = Degree - knotsMult;

            for (int i = 0; i <= r; i++)
            {
                // Copies the r+1 points starting at span - Degree. An index before the start wraps
                // to the end by adding noCtrlPts, and one past the array wraps back by subtracting
                // it.
                if (span - Degree + i < 0)
                {
                    controlPoints[i] = ControlPoints[noCtrlPts + span - Degree + i];
                }
                else if (span - Degree + i >= ControlPoints.Length)
                {
                    controlPoints[i] = ControlPoints[span - Degree + i - noCtrlPts];
                }
                else
                {
                    controlPoints[i] = ControlPoints[span - Degree + i];
                }
            }

            for (int j = 1; j <= r; j++)
            {
                for (int i = 0; i <= r - j; i++)
                {
                    double alpha;

                    // When the lower knot index falls before the array, that knot is read from the
                    // shifted end. param and the upper knot are both offset by
                    // KnotVector[noCtrlPts - 1] so the difference stays within one period.
                    if ((span - Degree + j + i < 0) && (i + span + 1 > 0))
                    {
                        alpha = (param + KnotVector[noCtrlPts - 1] - KnotVector[noCtrlPts + span - Degree + j + i]) /
                              (KnotVector[i + span + 1] + KnotVector[noCtrlPts - 1] - KnotVector[noCtrlPts + span - Degree + j + i]);
                    }
                    else if (i + span + 1 >= NumberKnots)
                    {
                        alpha = (param - KnotVector[span - Degree + j + i]) /
                            (KnotVector[i + span + 1 - noCtrlPts] - KnotVector[span - Degree + j + i]);
                    }
                    else
                    {
                        alpha = (param - KnotVector[span - Degree + j + i]) /
                            (KnotVector[i + span + 1] - KnotVector[span - Degree + j + i]);
                    }

                    // Writing in place works because each step reads index i+1 before that slot is
                    // overwritten at the next i. After r levels, slot 0 holds the curve value.
                    controlPoints[i] = alpha * controlPoints[i + 1] + (1.0 - alpha) * controlPoints[i];
                }
            }

            // return the point insertedValue
            return (controlPoints[0]);
        }

        internal double[][] CurveDerivativeControlPts(int dthDerivative, int index1, int index2)
        {
            // The window index1..index2 is inclusive, so it covers noControlPoints + 1 points.
            int noControlPoints = index2 - index1;
            double[][] output = new double[dthDerivative + 1][];
            for (int i = 0; i <= dthDerivative; i++)
            {
                // Rows are sized to the whole control array, but level k only fills its first
                // noControlPoints - k + 1 entries.
                output[i] = new double[ControlPoints.Length];
            }

            for (int i = 0; i <= noControlPoints; i++)
            {
                output[0][i] = ControlPoints[index1 + i];
            }

            for (int k = 1; k <= dthDerivative; k++)
            {
                double tmp = Degree - k + 1.0;
                for (int i = 0; i <= noControlPoints - k; i++)
                {
                    // A zero-width knot interval gives a zero coefficient instead of dividing by
                    // zero.
                    if ((KnotVector[index1 + i + Degree + 1] - KnotVector[index1 + i + k]) == 0.0)
                    {
                        output[k][i] = 0;
                    }
                    else
                    {
                        // Each level is (Degree - k + 1) times the difference of neighbours over
                        // the knot interval. For degree 2, level 1 scales the differences by 2.
                        output[k][i] = tmp * (output[k - 1][i + 1] - output[k - 1][i]) / (KnotVector[index1 + i + Degree + 1] - KnotVector[index1 + i + k]);
                    }
                }
            }

            return output;
        }

        internal double[] ComputeDerivatives(double param, int dthDerivative)
        {
            double[] output = new double[dthDerivative  + 1];

            // Derivatives above Degree are identically zero, so only orders up to have are summed.
            int have = Math.Min(dthDerivative, Degree);
            for (int i = (Degree + 1); i <= dthDerivative; i++)
                output[i] = 0.0;

            int span = m_basis.FindSpan(param, true);

            double[][] basisCoefficients = new double[Degree + 1][];
            basisCoefficients = m_basis.ComputeAllBasisFcns(param);

            double[][] tmpEvalPts = new double[dthDerivative + 1][];
            tmpEvalPts = CurveDerivativeControlPts(dthDerivative, span - Degree, span);

            for (int k = 0; k <= have; k++)
            {
                output[k] = 0.0;
                for (int j = 0; j <= Degree - k; j++)
                {
                    // Order k pairs the degree Degree - k basis functions, read from column Degree
                    // - k of the table, with the k-th derivative control points. For k = 0 this is
                    // the ordinary point sum.
                    output[k] = output[k] + (basisCoefficients[j][Degree - k]) * (tmpEvalPts[k][j]);
                }
            }

            return output;
        }

        internal double[] ComputeDerivatives2(double param, int dthDerivative)
        {
            // Unlike ComputeDerivatives, this version maps a periodic parameter into range before
            // finding the span.
            if (m_basis.IsPeriodic)
                param = m_basis.FindBetterParam(param);

            double[] output = new double[dthDerivative + 1];

            int have = Math.Min(dthDerivative, Degree);
            for (int i = (Degree + 1); i <= dthDerivative; i++)
                output[i] = 0.0;

            int span = m_basis.FindSpan(param, true);

            double[][] basisCoefficients = m_basis.ComputeAllBasisFcns(param);

            double[][] tmpEvalPts = new double[dthDerivative + 1][];
            tmpEvalPts = CurveDerivativeControlPts(dthDerivative, span - Degree, span);

            for (int k = 0; k <= have; k++)
            {
                output[k] = 0.0;
                for (int j = 0; j <= Degree - k; j++)
                {
                    output[k] = output[k] + (basisCoefficients[j][Degree - k]) * (tmpEvalPts[k][j]);
                }
            }

            return output;
        }
    }
}
