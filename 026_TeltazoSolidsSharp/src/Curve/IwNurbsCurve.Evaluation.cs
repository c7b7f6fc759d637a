using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{

    /// <summary>
    /// NURBS curve.
    /// </summary>
    public partial class IwNurbsCurve : System.IDisposable
    {
        /// <summary>
        /// Evaluates the point and up to three derivatives at the specified parameter within a span.
        /// </summary>
        /// <param name="u">The u.</param>
        /// <param name="d">The number of derivatives.</param>
        /// <param name="knotInt">The knot interval of the span.</param>
        /// <param name="spanStart">The index of the first control point of the span.</param>
        /// <param name="spanEnd">The index of the last control point of the span.</param>
        /// <param name="point">The point.</param>
        /// <param name="deriv1">The deriv1.</param>
        /// <param name="deriv2">The deriv2.</param>
        /// <param name="deriv3">The deriv3.</param>
        internal void EvaluateInSpan(double u, int d, IwExtent1d knotInt, int spanStart, int spanEnd, out IwVector3d point, out IwVector3d deriv1, out IwVector3d deriv2, out IwVector3d deriv3)
        {
            // All four out values start as zero vectors, so any derivative above the requested
            // order is returned as zero rather than left unset.
            IwVector3d iwVector3D;
            point = iwVector3D = new IwVector3d();
            deriv3 = iwVector3D = iwVector3D;
            deriv2 = iwVector3D = iwVector3D;
            deriv1 = iwVector3D = iwVector3D;
            point = iwVector3D;
            // Parameters outside the knot range are clamped to the first or last knot rather than
            // rejected.
            if (u > m_basis.m_knots[m_basis.m_knots.Length - 1])
            {
                u = m_basis.m_knots[m_basis.m_knots.Length - 1];
            }
            if (u < m_basis.m_knots[0])
            {
                u = m_basis.m_knots[0];
            }
            // The closed-form path covers only non-rational curves and up to two derivatives.
            // Every other case falls through to the general evaluator at the end.
            if (m_weights == null && d <= 2)
            {
                // Maps u into the span's local parameter t in [0,1]. For example, a span [2,4]
                // with u = 3 gives spanLength = 2, t = 0.5 and 1 - t = 0.5. A zero-length span would
                // divide by zero here, so knotInt must be a non-degenerate span.
                double spanLength = knotInt.m_dMax - knotInt.m_dMin;
                double localT = (u - knotInt.m_dMin) / spanLength;
                double oneMinusT = 1.0 - localT;
                int degree = m_basis.m_degree;
                if (degree == 2)
                {
                    IwVector3d quadP0 = m_controlPoints[spanStart];
                    IwVector3d quadP1 = m_controlPoints[spanStart + 1];
                    IwVector3d quadP2 = m_controlPoints[spanEnd];
                    // These are the quadratic Bernstein weights (1-t)^2, 2t(1-t) and t^2. At t =
                    // 0.5 they are 0.25, 0.5 and 0.25, which sum to 1.
                    double bernstein0 = oneMinusT * oneMinusT;
                    double bernstein2 = localT * localT;
                    double bernstein1 = 2.0 * localT * oneMinusT;
                    double weight = 1.0;
                    double weight2 = 1.0;
                    double weight3 = 1.0;
                    IwVector3d quadPoint = BlendPoints(bernstein0, bernstein1, bernstein2, quadP0, quadP1, quadP2);
                    if (m_weights != null)
                    {
                        weight = m_weights[spanStart];
                        weight2 = m_weights[spanStart + 1];
                        weight3 = m_weights[spanEnd];
                        double quadraticWeight = BlendScalars(bernstein0, bernstein1, bernstein2, weight, weight2, weight3);
                        quadPoint /= quadraticWeight;
                    }
                    point = quadPoint;
                    if (d != 0)
                    {
                        // These are the control points of the quadratic's hodograph, 2(P1-P0) and
                        // 2(P2-P1). Blending them linearly gives the derivative with respect to t.
                        IwVector3d pointA = 2.0 * (quadP1 - quadP0);
                        IwVector3d pointA2 = 2.0 * (quadP2 - quadP1);
                        double weightSecondDeriv = 0.0;
                        IwVector3d quadFirstDeriv = oneMinusT * pointA + localT * pointA2;
                        if (m_weights != null)
                        {
                            double weightDeriv1 = 2.0 * (weight2 - weight);
                            double weightDeriv2 = 2.0 * (weight3 - weight2);
                            weightSecondDeriv = weightDeriv2 - weightDeriv1;
                            double blendedWeightDeriv = oneMinusT * weightDeriv1 + localT * weightDeriv2;
                            if (Math.Abs(blendedWeightDeriv) < 1E-12)
                            {
                                quadFirstDeriv = new IwVector3d(0.0, 0.0, 0.0);
                            }
                            else
                            {
                                quadFirstDeriv /= blendedWeightDeriv;
                            }
                        }
                        // Dividing by the span length converts d/dt into d/du, because dt/du =
                        // 1/spanLength.
                        deriv1 = quadFirstDeriv / spanLength;
                        if (d >= 2)
                        {
                            // A quadratic's second derivative in t is constant, so no blending by
                            // t is needed.
                            IwVector3d quadSecondDeriv = pointA2 - pointA;
                            if (m_weights != null)
                            {
                                quadSecondDeriv /= weightSecondDeriv;
                            }
                            // The second derivative picks up the chain-rule factor twice, so it is
                            // divided by spanLength squared.
                            deriv2 = quadSecondDeriv / (spanLength * spanLength);
                        }
                    }
                    return;
                }
                else if (degree == 3)
                {
                    IwVector3d cubicP0 = m_controlPoints[spanStart];
                    IwVector3d cubicP1 = m_controlPoints[spanStart + 1];
                    IwVector3d cubicP2 = m_controlPoints[spanStart + 2];
                    IwVector3d cubicP3 = m_controlPoints[spanEnd];
                    double weight4 = 1.0;
                    double weight5 = 1.0;
                    double weight6 = 1.0;
                    double weight7 = 1.0;
                    IwVector3d cubicPoint;
                    // Cubic Bernstein blend: (1-t)^3, 3t(1-t)^2, 3t^2(1-t) and t^3. At t = 0.5 the
                    // weights are 0.125, 0.375, 0.375 and 0.125.
                    cubicPoint.x = oneMinusT * oneMinusT * oneMinusT * cubicP0.x + 3.0 * localT * oneMinusT * oneMinusT * cubicP1.x + 3.0 * localT * localT * oneMinusT * cubicP2.x + localT * localT * localT * cubicP3.x;
                    cubicPoint.y = oneMinusT * oneMinusT * oneMinusT * cubicP0.y + 3.0 * localT * oneMinusT * oneMinusT * cubicP1.y + 3.0 * localT * localT * oneMinusT * cubicP2.y + localT * localT * localT * cubicP3.y;
                    cubicPoint.z = oneMinusT * oneMinusT * oneMinusT * cubicP0.z + 3.0 * localT * oneMinusT * oneMinusT * cubicP1.z + 3.0 * localT * localT * oneMinusT * cubicP2.z + localT * localT * localT * cubicP3.z;
                    if (m_weights != null)
                    {
                        weight4 = m_weights[spanStart];
                        weight5 = m_weights[spanStart + 1];
                        weight6 = m_weights[spanStart + 2];
                        weight7 = m_weights[spanEnd];
                        double cubicWeight = oneMinusT * oneMinusT * oneMinusT * weight4 + 3.0 * localT * oneMinusT * oneMinusT * weight5 + 3.0 * localT * localT * oneMinusT * weight6 + localT * localT * localT * weight7;
                        cubicPoint.x /= cubicWeight;
                        cubicPoint.y /= cubicWeight;
                        cubicPoint.z /= cubicWeight;
                    }
                    point = cubicPoint;
                    if (d == 0)
                    {
                        return;
                    }
                    double derivBernstein0 = oneMinusT * oneMinusT;
                    double derivBernstein2 = localT * localT;
                    double derivBernstein1 = 2.0 * localT * oneMinusT;
                    IwVector3d derivQ0 = default(IwVector3d);
                    // These three vectors are the first-derivative control points 3(P[i+1]-P[i]).
                    // The quadratic blend of them gives d/dt.
                    derivQ0.x = 3.0 * (cubicP1.x - cubicP0.x);
                    derivQ0.y = 3.0 * (cubicP1.y - cubicP0.y);
                    derivQ0.z = 3.0 * (cubicP1.z - cubicP0.z);
                    IwVector3d derivQ1 = default(IwVector3d);
                    derivQ1.x = 3.0 * (cubicP2.x - cubicP1.x);
                    derivQ1.y = 3.0 * (cubicP2.y - cubicP1.y);
                    derivQ1.z = 3.0 * (cubicP2.z - cubicP1.z);
                    IwVector3d derivQ2 = default(IwVector3d);
                    derivQ2.x = 3.0 * (cubicP3.x - cubicP2.x);
                    derivQ2.y = 3.0 * (cubicP3.y - cubicP2.y);
                    derivQ2.z = 3.0 * (cubicP3.z - cubicP2.z);
                    IwVector3d cubicFirstDeriv = BlendPoints(derivBernstein0, derivBernstein1, derivBernstein2, derivQ0, derivQ1, derivQ2);
                    double derivWeight0 = 1.0;
                    double derivWeight1 = 1.0;
                    double derivWeight2 = 1.0;
                    if (m_weights != null)
                    {
                        derivWeight0 = 3.0 * (weight5 - weight4);
                        derivWeight1 = 3.0 * (weight6 - weight5);
                        derivWeight2 = 3.0 * (weight7 - weight6);
                        double blendedDerivWeight = BlendScalars(derivBernstein0, derivBernstein1, derivBernstein2, derivWeight0, derivWeight1, derivWeight2);
                        cubicFirstDeriv.x /= blendedDerivWeight;
                        cubicFirstDeriv.y /= blendedDerivWeight;
                        cubicFirstDeriv.z /= blendedDerivWeight;
                    }
                    // Converts the derivative from the local t to u, as in the quadratic branch.
                    cubicFirstDeriv.x /= spanLength;
                    cubicFirstDeriv.y /= spanLength;
                    cubicFirstDeriv.z /= spanLength;
                    deriv1 = cubicFirstDeriv;
                    if (d == 1)
                    {
                        return;
                    }
                    IwVector3d secondDerivR0 = default(IwVector3d);
                    // These are the second-derivative control points 2(Q[i+1]-Q[i]), built from
                    // the first-derivative points. The linear blend of them gives d²/dt².
                    secondDerivR0.x = 2.0 * (derivQ1.x - derivQ0.x);
                    secondDerivR0.y = 2.0 * (derivQ1.y - derivQ0.y);
                    secondDerivR0.z = 2.0 * (derivQ1.z - derivQ0.z);
                    IwVector3d secondDerivR1 = default(IwVector3d);
                    secondDerivR1.x = 2.0 * (derivQ2.x - derivQ1.x);
                    secondDerivR1.y = 2.0 * (derivQ2.y - derivQ1.y);
                    secondDerivR1.z = 2.0 * (derivQ2.z - derivQ1.z);
                    double secondDerivWeight0 = 1.0;
                    double secondDerivWeight1 = 1.0;
                    IwVector3d cubicSecondDeriv = default(IwVector3d);
                    cubicSecondDeriv.x = oneMinusT * secondDerivR0.x + localT * secondDerivR1.x;
                    cubicSecondDeriv.y = oneMinusT * secondDerivR0.y + localT * secondDerivR1.y;
                    cubicSecondDeriv.z = oneMinusT * secondDerivR0.z + localT * secondDerivR1.z;
                    if (m_weights != null)
                    {
                        secondDerivWeight0 = 2.0 * (derivWeight1 - derivWeight0);
                        secondDerivWeight1 = 2.0 * (derivWeight2 - derivWeight1);
                        double blendedSecondDerivWeight = oneMinusT * secondDerivWeight0 + localT * secondDerivWeight1;
                        cubicSecondDeriv.x /= blendedSecondDerivWeight;
                        cubicSecondDeriv.y /= blendedSecondDerivWeight;
                        cubicSecondDeriv.z /= blendedSecondDerivWeight;
                    }
                    // The second derivative is divided by the squared span length for the chain
                    // rule.
                    double spanLengthSquared = spanLength * spanLength;
                    cubicSecondDeriv.x /= spanLengthSquared;
                    cubicSecondDeriv.y /= spanLengthSquared;
                    cubicSecondDeriv.z /= spanLengthSquared;
                    deriv2 = cubicSecondDeriv;
                    return;
                }
            }
            // General path, used for rational curves, for degrees other than 2 and 3, or when
            // three derivatives are requested. The four-entry buffer is kept on the instance and
            // reused, so it limits this path to d <= 3.
            if (m_spanDerivatives == null)
            {
                m_spanDerivatives = new IwVector3d[4];
            }
            // Evaluation is from above, so at an interior knot the result belongs to the span that
            // starts there.
            EvaluateDerivatives(u, d, true, m_spanDerivatives);
            point = m_spanDerivatives[0];
            if (d > 0)
            {
                deriv1 = m_spanDerivatives[1];
            }
            if (d > 1)
            {
                deriv2 = m_spanDerivatives[2];
            }
            if (d > 2)
            {
                deriv3 = m_spanDerivatives[3];
            }
        }

        /// <summary>
        /// Evaluates the curve point and its first derivative at the specified parameter value.
        /// </summary>
        /// <param name="u">The parameter value.</param>
        /// <param name="fromAbove">Selects the side of a knot from which the derivative is evaluated.</param>
        /// <param name="point">The point.</param>
        /// <param name="tangent">The first derivative.</param>
        internal void EvaluateDerivatives(double u, bool fromAbove, out IwVector3d point, out IwVector3d tangent)
        {
            // The two-entry buffer is reused across calls on the same instance. The values are
            // copied out to the out parameters before returning.
            if (m_pointAndTangent == null)
            {
                m_pointAndTangent = new IwVector3d[2];
            }
            EvaluateDerivatives(u, 1, fromAbove, m_pointAndTangent);
            point = m_pointAndTangent[0];
            tangent = m_pointAndTangent[1];
        }

        /// <summary>
        /// Evaluates the derivatives of the curve at a specified parameter value.
        /// </summary>
        /// <param name="u">The parameter value.</param>
        /// <param name="number">The order of the derivatives to be evaluated.</param>
        /// <param name="fromAbove">Selects the side of a knot from which the derivatives are evaluated.</param>
        /// <param name="points">An array to store the evaluated derivatives.</param>
        internal void EvaluateDerivatives(double u, int number, bool fromAbove, IwVector3d[] points)
        {
            if (u > m_basis.m_knots[m_basis.m_knots.Length - 1])
            {
                u = m_basis.m_knots[m_basis.m_knots.Length - 1];
            }
            if (u < m_basis.m_knots[0])
            {
                u = m_basis.m_knots[0];
            }
            // When the curve is degenerate, every parameter yields the point at the start of the
            // natural interval, and every derivative is zero.
            if (IsDegenerate(1E-10))
            {
                IwExtent1d naturalInterval = NaturalInterval;
                EvaluateEuclideanPoint(naturalInterval.Min, out IwVector3d point);
                points[0] = point;
                for (int i = 1; i <= number; i++)
                {
                    points[i] = new IwVector3d(0.0, 0.0, 0.0);
                }
            }
            else if (m_weights == null)
            {
                // Non-rational case: the underlying evaluator writes the derivatives straight into
                // the caller's array. The array must hold at least number + 1 entries.
                EvaluateDerivatives(u, number, fromAbove, points, null);
            }
            else
            {
                // The scratch buffers hold eight entries, which limits the rational path to number
                // <= 7.
                if (m_weightedDerivatives == null)
                {
                    m_weightedDerivatives = new IwVector3d[8];
                }
                if (m_weightDerivatives == null)
                {
                    m_weightDerivatives = new double[8];
                }
                IwVector3d[] weightedPointDerivs = m_weightedDerivatives;
                double[] weightDerivs = m_weightDerivatives;
                // This fills weightedPointDerivs with the derivatives of the weighted point A and weightDerivs with
                // the derivatives of the weight w.
                EvaluateDerivatives(u, number, fromAbove, weightedPointDerivs, weightDerivs);
                int[][] binomials = A.NurbsNumerics.BinomialCoefficients(number);
                // Quotient-rule recurrence: C(j) = (A(j) - sum over k = 1..j of coeff[j][k] * w(k)
                // * C(j-k)) / w(0). j must ascend, because each step reads points already computed
                // for lower orders.
                for (int j = 0; j <= number; j++)
                {
                    IwVector3d iwVector3D = weightedPointDerivs[j];
                    for (int k = 1; k <= j; k++)
                    {
                        iwVector3D -= binomials[j][k] * weightDerivs[k] * points[j - k];
                    }
                    points[j] = iwVector3D / weightDerivs[0];
                }
            }
        }

        /// <summary>
        /// Evaluates the derivatives of the curve as weighted points.
        /// </summary>
        /// <param name="u">The u.</param>
        /// <param name="number">The order of the derivatives to be evaluated.</param>
        /// <param name="points">The weighted points.</param>
        internal void EvaluateWeightedDerivatives(double u, int number, ref IwVector4d[] points)
        {
            // The parameter is clamped to the knot range, as in the other evaluators.
            if (u > m_basis.m_knots[m_basis.m_knots.Length - 1])
            {
                u = m_basis.m_knots[m_basis.m_knots.Length - 1];
            }
            if (u < m_basis.m_knots[0])
            {
                u = m_basis.m_knots[0];
            }
            if (m_rationalDerivatives == null)
            {
                m_rationalDerivatives = new IwVector3d[8];
            }
            if (m_homogeneousDerivatives == null)
            {
                m_homogeneousDerivatives = new IwVector3d[8];
            }
            if (m_homogeneousWeights == null)
            {
                m_homogeneousWeights = new double[8];
            }
            IwVector3d[] data4Pts = m_rationalDerivatives;
            IwVector3d[] derivPts = m_homogeneousDerivatives;
            double[] weightDerivs = m_homogeneousWeights;
            // The derivatives are taken from above at a knot. The buffers hold eight entries, so
            // number must not exceed 7.
            EvaluateDerivatives(u, number, true, derivPts, weightDerivs);
            int[][] binomials = A.NurbsNumerics.BinomialCoefficients(number);
            for (int i = 0; i <= number; i++)
            {
                IwVector3d iwVector3D = derivPts[i];
                for (int j = 1; j <= i; j++)
                {
                    // A zero weight derivative is replaced by 1 before use, and the replacement
                    // stays in weightDerivs. The stored weight derivative is therefore changed, not just
                    // the divisor.
                    if (weightDerivs[j] == 0.0)
                    {
                        weightDerivs[j] = 1.0;
                    }
                    iwVector3D -= binomials[i][j] * weightDerivs[j] * data4Pts[i - j];
                }
                // A zero weight is replaced by 1 so the division cannot fail. The result then
                // equals the weighted value itself.
                if (weightDerivs[0] == 0.0)
                {
                    weightDerivs[0] = 1.0;
                }
                data4Pts[i] = iwVector3D / weightDerivs[0];
            }
            for (int k = 0; k <= number; k++)
            {
                // Every output carries the weight of the point itself, weightDerivs[0], as its fourth
                // coordinate. The xyz parts are scaled by that weight to put them in homogeneous
                // form.
                points[k] = new IwVector4d(data4Pts[k].x * weightDerivs[0], data4Pts[k].y * weightDerivs[0], data4Pts[k].z * weightDerivs[0], weightDerivs[0]);
            }
        }

        /// <summary>
        /// Computes the control points of the derivative curves up to the given order.
        /// </summary>
        /// <param name="number">The highest derivative order.</param>
        /// <param name="first">The index of the first control point.</param>
        /// <param name="last">The index of the last control point.</param>
        /// <returns>The control points per derivative order.</returns>
        internal IwVector3d[][] DerivativeControlPoints(int number, int first, int last)
        {
            // lastOffset + 1 control points, from first to last, take part. Derivative order k has lastOffset -
            // k + 1 points. Each row is allocated at full control-point length, and the entries
            // past that count stay default.
            int lastOffset = last - first;
            IwVector3d[][] derivPoints = new IwVector3d[number + 1][];
            for (int i = 0; i <= number; i++)
            {
                IwVector3d[][] rows = derivPoints;
                int derivOrder = i;
                IwVector3d[] controlPoints = ControlPoints;
                rows[derivOrder] = new IwVector3d[controlPoints.Length];
            }
            for (int j = 0; j <= lastOffset; j++)
            {
                derivPoints[0][j] = m_controlPoints[first + j];
            }
            for (int k = 1; k <= number; k++)
            {
                int degree = Degree;
                // Derivative control point: Q(k)[l] = (p-k+1) * (Q(k-1)[l+1] - Q(k-1)[l]) /
                // (u[first+l+p+1] - u[first+l+k]). For a cubic with k = 1 the factor is 3.
                int derivFactor = degree - k + 1;
                for (int l = 0; l <= lastOffset - k; l++)
                {
                    // A zero-length knot difference means a span of full multiplicity. The
                    // derivative point is set to zero there instead of dividing by zero.
                    if (KnotVector[first + l + Degree + 1] - KnotVector[first + l + k] == 0.0)
                    {
                        derivPoints[k][l] = new IwVector3d(0.0, 0.0, 0.0);
                        continue;
                    }
                    IwVector3d[] derivRow = derivPoints[k];
                    int column = l;
                    double scale = derivFactor;
                    IwVector3d pointDifference = derivPoints[k - 1][l + 1] - derivPoints[k - 1][l];
                    IwVector3d scaledDifference = scale * pointDifference;
                    double[] knotVector = KnotVector;
                    int knotBase = first + l;
                    int degree3 = Degree;
                    double divider = knotVector[knotBase + degree3 + 1];
                    double[] knotVector2 = KnotVector;
                    IwVector3d derivPoint = scaledDifference / (divider - knotVector2[first + l + k]);
                    derivRow[column] = derivPoint;
                }
            }
            return derivPoints;
        }

        /// <summary>
        /// Evaluates the curve at the specified parameter value.
        /// </summary>
        /// <param name="u">The parameter value.</param>
        /// <returns>The result of the evaluation.</returns>
        internal IwVector3d EvaluatePoint(double u)
        {
            if (u > m_basis.m_knots[m_basis.m_knots.Length - 1])
            {
                u = m_basis.m_knots[m_basis.m_knots.Length - 1];
            }
            if (u < m_basis.m_knots[0])
            {
                u = m_basis.m_knots[0];
            }
            // The de Boor scratch holds degree + 1 points.
            IwVector3d[] deBoorPoints = new IwVector3d[Degree + 1];
            // A clamped, non-periodic curve passes through its end control points, so the two end
            // parameters are answered directly.
            if (!IsPeriodic)
            {
                if (u == KnotVector[0])
                {
                    return ControlPoints[0];
                }
                if (u == KnotVector[NumberKnots - 1])
                {
                    // NumberKnots - Degree - 2 is the index of the last control point, since there
                    // are NumberKnots - Degree - 1 control points.
                    return ControlPoints[NumberKnots - Degree - 2];
                }
            }
            int distinctPointCount = ControlPoints.Length;
            // For periodic curves the last Degree control points repeat the first ones. Indices
            // are therefore wrapped modulo the count of distinct points.
            if (IsPeriodic)
            {
                distinctPointCount = ControlPoints.Length - Degree;
            }
            int span = m_basis.FindSpan(u, true);
            // At a knot of multiplicity s, only Degree - s + 1 control points contribute. The de
            // Boor triangle then shrinks to Degree - s levels.
            int knotMult = m_basis.FindKnotMult(u);
            int levelCount = Degree - knotMult;
            for (int i = 0; i <= levelCount; i++)
            {
                // Indices before the start wrap to the end of the periodic point list, and indices
                // past the end wrap back to the start.
                if (span - Degree + i < 0)
                {
                    deBoorPoints[i] = ControlPoints[distinctPointCount + span - Degree + i];
                }
                else if (span - Degree + i >= ControlPoints.Length)
                {
                    deBoorPoints[i] = ControlPoints[span - Degree + i - distinctPointCount];
                }
                else
                {
                    deBoorPoints[i] = ControlPoints[span - Degree + i];
                }
            }
            for (int j = 1; j <= levelCount; j++)
            {
                for (int k = 0; k <= levelCount - j; k++)
                {
                    double alpha;
                    // For a wrapped index, the knot value is shifted by KnotVector[distinctPointCount - 1] so
                    // that it lies on the same side of u as the other knots in the ratio.
                    if (span - Degree + j + k < 0 && k + span + 1 > 0)
                    {
                        alpha = (u + KnotVector[distinctPointCount - 1] - KnotVector[distinctPointCount + span - Degree + j + k]) / (KnotVector[k + span + 1] + KnotVector[distinctPointCount - 1] - KnotVector[distinctPointCount + span - Degree + j + k]);
                    }
                    else if (k + span + 1 >= NumberKnots)
                    {
                        alpha = (u - KnotVector[span - Degree + j + k]) / (KnotVector[k + span + 1 - distinctPointCount] - KnotVector[span - Degree + j + k]);
                    }
                    else
                    {
                        alpha = (u - KnotVector[span - Degree + j + k]) / (KnotVector[k + span + 1] - KnotVector[span - Degree + j + k]);
                    }
                    // De Boor step: a linear blend of neighbouring points by the knot ratio.
                    // Updating deBoorPoints[k] in place works because deBoorPoints[k + 1] is still from the
                    // previous level when it is read.
                    deBoorPoints[k] = alpha * deBoorPoints[k + 1] + (1.0 - alpha) * deBoorPoints[k];
                }
            }
            return deBoorPoints[0];
        }

        /// <summary>
        /// Evaluates a homogeneous combination of the specified curve and this curve at the parameter.
        /// </summary>
        /// <param name="u">The u.</param>
        /// <param name="crv">The CRV.</param>
        /// <param name="uMod1">The u mod1.</param>
        /// <param name="uMod2">The u mod2.</param>
        /// <param name="deriv">The deriv.</param>
        internal void EvaluateHomogeneousCombination(double u, IwNurbsCurve crv, A.ScalarBSplineFunction uMod1, A.ScalarBSplineFunction uMod2, out IwVector4d deriv)
        {
            if (u > m_basis.m_knots[m_basis.m_knots.Length - 1])
            {
                u = m_basis.m_knots[m_basis.m_knots.Length - 1];
            }
            if (u < m_basis.m_knots[0])
            {
                u = m_basis.m_knots[0];
            }
            IwVector3d pointB = default(IwVector3d);
            // EvaluateWeightFunctions fills data4Pts: entry 0 is a divisor applied to this curve's point, and entry 1
            // is the factor subtracted from crv's point.
            EvaluateWeightFunctions(u, uMod1, uMod2, out double[] data4Pts);
            IwVector3d pointA = crv.EvaluateRationalPoint(u);
            IwVector3d pointA2 = EvaluatePoint(u) / data4Pts[0];
            pointB = pointA - data4Pts[1] * pointA2;
            // The fourth coordinate carries data4Pts[0], not a weight taken from either curve.
            deriv = new IwVector4d(pointB.x, pointB.y, pointB.z, data4Pts[0]);
        }

        /// <summary>
        /// Rationals the curve evaluate the point for a given parameter u.
        /// </summary>
        /// <param name="u">The parameter u.</param>
        /// <returns>
        /// The evaluated point.
        /// </returns>
        internal IwVector3d EvaluateRationalPoint(double u)
        {
            // This uses the homogeneous control points, so the de Boor blend runs in 4D and HomMap
            // projects the result at the end. Blending projected points would give a different
            // curve.
            IwVector4d[] homogPoints = GetHomogeneousControlPoints();
            if (u > m_basis.m_knots[m_basis.m_knots.Length - 1])
            {
                u = m_basis.m_knots[m_basis.m_knots.Length - 1];
            }
            if (u < m_basis.m_knots[0])
            {
                u = m_basis.m_knots[0];
            }
            IwVector4d[] deBoorPoints = new IwVector4d[Degree + 1];
            if (!m_basis.IsPeriodic)
            {
                if (u == KnotVector[0])
                {
                    return homogPoints[0].HomMap();
                }
                if (u == KnotVector[NumberKnots - 1])
                {
                    // This is the last homogeneous control point, at the same index as in
                    // EvaluatePoint.
                    return homogPoints[NumberKnots - Degree - 2].HomMap();
                }
            }
            int distinctPointCount = ControlPoints.Length;
            if (m_basis.IsPeriodic)
            {
                distinctPointCount = ControlPoints.Length - Degree;
            }
            int span = m_basis.FindSpan(u, true);
            int knotMult = m_basis.FindKnotMult(u);
            int levelCount = Degree - knotMult;
            for (int i = 0; i <= levelCount; i++)
            {
                if (span - Degree + i < 0)
                {
                    deBoorPoints[i] = homogPoints[distinctPointCount + span - Degree + i];
                }
                else if (span - Degree + i >= ControlPoints.Length)
                {
                    deBoorPoints[i] = homogPoints[span - Degree + i - distinctPointCount];
                }
                else
                {
                    deBoorPoints[i] = homogPoints[span - Degree + i];
                }
            }
            for (int j = 1; j <= levelCount; j++)
            {
                for (int k = 0; k <= levelCount - j; k++)
                {
                    double alpha;
                    if (span - Degree + j + k < 0 && k + span + 1 > 0)
                    {
                        alpha = (u + KnotVector[distinctPointCount - 1] - KnotVector[distinctPointCount + span - Degree + j + k]) / (KnotVector[k + span + 1] + KnotVector[distinctPointCount - 1] - KnotVector[distinctPointCount + span - Degree + j + k]);
                    }
                    else if (k + span + 1 >= NumberKnots)
                    {
                        alpha = (u - KnotVector[span - Degree + j + k]) / (KnotVector[k + span + 1 - distinctPointCount] - KnotVector[span - Degree + j + k]);
                    }
                    else
                    {
                        alpha = (u - KnotVector[span - Degree + j + k]) / (KnotVector[k + span + 1] - KnotVector[span - Degree + j + k]);
                    }
                    deBoorPoints[k] = alpha * deBoorPoints[k + 1] + (1.0 - alpha) * deBoorPoints[k];
                }
            }
            return deBoorPoints[0].HomMap();
        }

        /// <summary>
        /// Evaluates the homog point.
        /// </summary>
        /// <param name="u">The u.</param>
        /// <param name="homogPts">The homog PTS.</param>
        /// <param name="knotArray">The knot array.</param>
        /// <returns>The evaluated homog points.</returns>
        internal IwVector4d EvaluateHomogeneousPoint(double u, IwVector4d[][] homogPts, IwTArray<double> knotArray)
        {
            int lowIndex = 0;
            int highIndex = knotArray.Size - 1;
            // u equal to the final knot falls outside every half-open interval. It is mapped to
            // the last segment at local parameter 1.
            if (u == knotArray[highIndex])
            {
                return A.NurbsNumerics.EvaluateBezier(homogPts[highIndex - 1], 1.0);
            }
            // Binary search for the segment i with knotArray[i] <= u < knotArray[i+1]. knotArray
            // must be ascending, and u must lie within its range, or the loop does not end.
            int midIndex = (lowIndex + highIndex) / 2;
            while (u < knotArray[midIndex] || u >= knotArray[midIndex + 1])
            {
                if (u < knotArray[midIndex])
                {
                    highIndex = midIndex;
                }
                else
                {
                    lowIndex = midIndex;
                }
                midIndex = (lowIndex + highIndex) / 2;
            }
            // Local parameter (u - k[i]) / (k[i+1] - k[i]). For example, the segment [2,4] with u
            // = 3 gives 0.5.
            return A.NurbsNumerics.EvaluateBezier(homogPts[midIndex], u / (knotArray[midIndex + 1] - knotArray[midIndex]) - knotArray[midIndex] / (knotArray[midIndex + 1] - knotArray[midIndex]));
        }

        /// <summary>
        /// Evaluates the homogeneous point and its derivatives at the specified parameter.
        /// </summary>
        /// <param name="u">The u.</param>
        /// <param name="number">The number.</param>
        /// <param name="homogPts">The homog PTS.</param>
        /// <param name="knotArray">The knot array.</param>
        /// <returns>The evaluated homog points.</returns>
        internal IwVector4d[] EvaluateHomogeneousDerivatives(double u, int number, IwVector4d[][] homogPts, IwTArray<double> knotArray)
        {
            // Periodic parameters are first brought into the base period, so the search below
            // finds a segment.
            if (IsPeriodic)
            {
                u = ParamPeriodicAdjust(u);
            }
            int lowIndex = 0;
            int highIndex = knotArray.Size - 1;
            if (u == knotArray[highIndex])
            {
                // At the final knot, the last segment is used. The global u is passed on
                // unchanged, unlike the local parameter used in EvaluateHomogeneousPoint.
                return A.NurbsNumerics.EvaluateBezierDerivatives(homogPts[highIndex - 1], number, u);
            }
            int midIndex = (lowIndex + highIndex) / 2;
            while (u < knotArray[midIndex] || u >= knotArray[midIndex + 1])
            {
                if (u < knotArray[midIndex])
                {
                    highIndex = midIndex;
                }
                else
                {
                    lowIndex = midIndex;
                }
                midIndex = (lowIndex + highIndex) / 2;
            }
            return A.NurbsNumerics.EvaluateBezierDerivatives(homogPts[midIndex], number, u);
        }

        /// <summary>
        /// Evaluates the continuity of the curve at the specified parameter value.
        /// </summary>
        /// <param name="u">The u.</param>
        /// <param name="c">The continuity type.</param>
        internal void EvaluateContinuity(double u, out IwContinuityType c)
        {
            // A parameter that is not a knot lies inside a polynomial piece, so the curve is
            // infinitely smooth there.
            if (FindKnotMultiplicity(u) == 0)
            {
                c = IwContinuityType.MathContinuityInfinity;
                return;
            }
            // At least four derivatives are evaluated, so the third-derivative index is valid even
            // for degree 1 and 2. Higher degrees get every derivative up to the degree.
            IwVector3d[] derivsAbove = new IwVector3d[Math.Max(Degree + 1, 4)];
            IwVector3d[] derivsBelow = new IwVector3d[Math.Max(Degree + 1, 4)];
            // Evaluating from both sides of the knot is what exposes any jump. All comparisons use
            // an absolute tolerance of 1E-12.
            EvaluateDerivatives(u, Math.Max(Degree, 3), true, derivsAbove);
            EvaluateDerivatives(u, Math.Max(Degree, 3), false, derivsBelow);
            if (derivsAbove[0].DistanceBetween(derivsBelow[0]) > 1E-12)
            {
                c = IwContinuityType.Discontinuous;
                return;
            }
            if (derivsAbove[1].DistanceBetween(derivsBelow[1]) > 1E-12)
            {
                // Unitize works in place. From here on, derivsAbove[1] and derivsBelow[1] hold directions, so
                // equal directions with different lengths give geometric rather than parametric
                // continuity. If either vector is zero it is left unscaled.
                if (!derivsBelow[1].IsZeroVector() && !derivsAbove[1].IsZeroVector())
                {
                    derivsBelow[1].Unitize();
                    derivsAbove[1].Unitize();
                }
                if (derivsBelow[1].DistanceBetween(derivsAbove[1]) > 1E-12)
                {
                    c = IwContinuityType.MathContinuity0;
                    return;
                }
                // Only the direction of the second derivative is compared for the G2 test.
                if (!derivsBelow[2].IsZeroVector() && !derivsAbove[2].IsZeroVector())
                {
                    derivsBelow[2].Unitize();
                    derivsAbove[2].Unitize();
                }
                if (derivsBelow[2].DistanceBetween(derivsAbove[2]) > 1E-12)
                {
                    c = IwContinuityType.GeometricContinuity1;
                    return;
                }
                c = IwContinuityType.GeometricContinuity1And2;
            }
            else if (derivsAbove[2].DistanceBetween(derivsBelow[2]) > 1E-12)
            {
                if (!derivsBelow[2].IsZeroVector() && !derivsAbove[2].IsZeroVector())
                {
                    derivsBelow[2].Unitize();
                    derivsAbove[2].Unitize();
                }
                if (derivsBelow[2].DistanceBetween(derivsAbove[2]) > 1E-12)
                {
                    c = IwContinuityType.MathContinuity1;
                    return;
                }
                c = IwContinuityType.MathContinuity1AndGeometricContinuity2;
            }
            else if (derivsAbove[3].DistanceBetween(derivsBelow[3]) > 1E-12)
            {
                // Equal first and second derivatives with a jump in the third derivative give C2.
                c = IwContinuityType.MathContinuity1And2;
            }
            else
            {
                // Derivatives above the third are compared only for degrees above 3, since the
                // array length follows the degree.
                for (int i = 4; i < derivsAbove.Length; i++)
                {
                    if (derivsAbove[i].DistanceBetween(derivsBelow[i]) > 1E-12)
                    {
                        c = IwContinuityType.MathContinuity1And2;
                        return;
                    }
                }
                c = IwContinuityType.MathContinuityInfinity;
            }
        }

        /// <summary>
        /// Evaluates the curvature of the curve at the specified parameter value.
        /// </summary>
        /// <param name="u">The parameter value at which to evaluate the curvature.</param>
        /// <param name="curvature">The curvature of the curve at the specified parameter value.</param>
        internal void GetCurvature(double u, out double curvature)
        {
            IwVector3d[] derivs = new IwVector3d[3];
            // The derivatives are taken from above, so at a knot this is the curvature of the
            // following span.
            EvaluateDerivatives(u, 2, true, derivs);
            derivs[1].CrossProduct(derivs[2], out var prod);
            curvature = prod.Length() / Math.Pow(derivs[1].Length(), 3.0);
        }

        /// <summary>
        /// Finds the span for a given parameter value.
        /// </summary>
        /// <param name="value">The parameter value.</param>
        /// <param name="upper">Determines whether to find the span for the upper 'value' interval.</param>
        /// <returns>The span index.</returns>
        internal int FindSpan(double value, bool upper = true)
        {
            return m_basis.FindSpan(value, upper);
        }

        /// <summary>
        /// Finds the span and interval for a given parameter value.
        /// </summary>
        /// <param name="value">The parameter value.</param>
        /// <param name="interval">The interval of the span.</param>
        /// <param name="upper">Determines whether to find the next interval based on the value.</param>
        /// <returns>The span index for the parameter value.</returns>
        internal int FindSpanAndInterval(double value, out IwExtent1d interval, bool upper = true)
        {
            return m_basis.FindSpanAndInterval(value, out interval, upper);
        }

        /// <summary>
        /// Finds the distinct span for a given parameter value.
        /// </summary>
        /// <param name="value">The parameter value.</param>
        /// <returns>The distinct span index.</returns>
        internal int FindDistinctSpan(double value)
        {
            return m_basis.FindDistinctSpan(value);
        }

        /// <summary>
        /// Finds the knot multiplicity for a given parameter value.
        /// </summary>
        /// <param name="value">The parameter value.</param>
        /// <returns>The knot multiplicity.</returns>
        internal int FindKnotMultiplicity(double value)
        {
            return m_basis.FindKnotMult(value);
        }

        /// <summary>
        /// Finds the knot multiplicity with a given tolerance for a specified parameter value.
        /// </summary>
        /// <param name="value">The parameter value.</param>
        /// <param name="tolerance">The tolerance value.</param>
        /// <param name="foundValue">When this method returns, contains the found parameter value.</param>
        /// <returns>The knot multiplicity.</returns>
        internal int FindKnotMultiplicity(double value, double tolerance, out double foundValue)
        {
            return m_basis.FindKnotMultWithTolerance(value, tolerance, out foundValue);
        }

        /// <summary>
        /// Finds the Nth distinct knot in the knot vector.
        /// </summary>
        /// <param name="n">The index of the knot to find.</param>
        /// <param name="value">When this method returns, contains the found knot value.</param>
        internal void FindNthDistinctKnot(int n, out int value)
        {
            m_basis.FindNthDistinctKnot(n, out value);
        }

        /// <summary>
        /// Parameters the periodic adjust.
        /// </summary>
        /// <param name="u">The parameter value.</param>
        /// <returns>The adjusted parameter value.</returns>
        internal double ParamPeriodicAdjust(double u)
        {
            return m_basis.FindBetterParam(u);
        }

        /// <summary>
        /// Evaluates the continuity types at the interior knots.
        /// </summary>
        /// <param name="weakestContinuity">The weakest continuity.</param>
        /// <param name="swaps">The continuity at each interior knot.</param>
        internal void EvaluateContinuityTypesByParameter(out IwContinuityType weakestContinuity, out IwTArray<IwContinuityType> swaps)
        {
            swaps = new IwTArray<IwContinuityType>();
            weakestContinuity = IwContinuityType.MathContinuityInfinity;
            IwContinuityType c;
            // Index Degree+1 up to NumberKnots-Degree-2 covers the interior knot entries. A
            // repeated knot is checked once per entry, so it adds one item to swaps per
            // repetition.
            int knotIndex = Degree + 1;
            while (knotIndex < NumberKnots - Degree - 1)
            {
                EvaluateContinuity(KnotVector[knotIndex], out c);
                swaps.Add(c);
                // This relies on the enum order: a weaker continuity has a smaller value.
                if (c < weakestContinuity)
                {
                    weakestContinuity = c;
                }
                knotIndex++;
            }
        }

        /// <summary>
        /// Tests the weighted control points of the curve.
        /// </summary>
        /// <param name="extent">The extent.</param>
        /// <returns>The result of the test.</returns>
        internal bool CheckWeightedControlPoints(IwExtent1d extent)
        {
            return IsPeriodicSequence(GetHomogeneousControlPoints(), Degree);
        }

        /// <summary>
        /// Computes the distance used to decide whether the knot at the specified value can be removed.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="distance">The distance.</param>
        internal void ComputeKnotRemovalDistance(double value, out double distance)
        {
            // The removal test works in homogeneous space. Control points are solved from both
            // ends of the affected range, and the gap where they meet is measured. A small
            // distance means the knot can be removed with little change.
            int span = FindSpan(value);
            int knotMult = FindKnotMultiplicity(value);
            int order = Degree + 1;
            // The affected control points run from span - Degree to span - mult. Their fixed
            // neighbours leftAnchor and lastAffected + 1 anchor the two sweeps.
            int lastAffected = span - knotMult;
            int firstAffected = span - Degree;
            int leftAnchor = firstAffected - 1;
            IwVector4d[] solvedPoints = new IwVector4d[lastAffected + 2 - leftAnchor];
            solvedPoints[0] = GetHomogeneousPoint(leftAnchor);
            solvedPoints[lastAffected + 1 - leftAnchor] = GetHomogeneousPoint(lastAffected + 1);
            int leftIndex = firstAffected;
            int rightIndex = lastAffected;
            int leftSolved = 1;
            int rightSolved = lastAffected - leftAnchor;
            double h;
            double w;
            // The left sweep inverts the insertion blend using ratio h, and the right sweep uses
            // w. They step toward each other one index at a time until they meet or cross.
            while (rightIndex - leftIndex > 0)
            {
                h = (value - KnotVector[leftIndex]) / (KnotVector[leftIndex + order] - KnotVector[leftIndex]);
                w = (value - KnotVector[rightIndex]) / (KnotVector[rightIndex + order] - KnotVector[rightIndex]);
                solvedPoints[leftSolved] = (GetHomogeneousPoint(leftIndex) - (1.0 - h) * solvedPoints[leftSolved - 1]) / h;
                solvedPoints[rightSolved] = (GetHomogeneousPoint(rightIndex) - w * solvedPoints[rightSolved + 1]) / (1.0 - w);
                leftIndex++;
                leftSolved++;
                rightIndex--;
                rightSolved--;
            }
            // When the sweeps cross, the distance is measured between the two adjacent solved
            // points.
            if (rightIndex - leftIndex < 0)
            {
                distance = solvedPoints[leftSolved - 1].DistanceBetween(solvedPoints[rightSolved + 1]);
                return;
            }
            // When the sweeps meet on one index, that original point is compared with the blend of
            // its two solved neighbours.
            double w2 = (value - KnotVector[leftIndex]) / (KnotVector[leftIndex + order] - KnotVector[leftIndex]);
            IwVector4d iwVector4D = GetHomogeneousPoint(leftIndex);
            distance = iwVector4D.DistanceBetween(w2 * solvedPoints[leftSolved + 1] + (1.0 - w2) * solvedPoints[leftSolved - 1]);
        }

        /// <summary>
        /// Inserts each interior knot until its multiplicity equals the degree.
        /// </summary>
        internal void InsertKnotsToFullMultiplicity()
        {
            IwTArray<double> knotsToInsert = new IwTArray<double>();
            IwTArray<double> distinctKnots = new IwTArray<double>();
            IwTArray<int> multiplicities = new IwTArray<int>();
            int degree = m_basis.m_degree;
            GetKnots(distinctKnots, multiplicities);
            // The loop starts at 1, so the first distinct knot is never raised. Knots whose
            // multiplicity already reaches the degree add nothing.
            for (int i = 1; i < distinctKnots.Size; i++)
            {
                double knotValue = distinctKnots[i];
                int knotMult = multiplicities[i];
                // For example, degree 3 with a knot of multiplicity 1 inserts that knot twice
                // more.
                int insertCount = degree - knotMult;
                if (insertCount <= 0)
                {
                    continue;
                }
                for (int j = 0; j < insertCount; j++)
                {
                    knotsToInsert.Add(knotValue);
                }
            }
            RefineKnotVector(knotsToInsert);
        }

        /// <summary>
        /// Inserts a knot into the knot array and updates the control points.
        /// </summary>
        /// <param name="u">The value of the inserted knot.</param>
        /// <param name="times">The number of repetitions of the u knot in the knot array.</param>
        internal void InsertKnot(double u, int times)
        {
            // A zero or negative count leaves the curve unchanged.
            if (times <= 0)
            {
                return;
            }
            // Insertion blends homogeneous control points, so rational curves keep their shape.
            IwVector4d[] homogPoints = GetHomogeneousControlPoints();
            if (IsPeriodic)
            {
                u = ParamPeriodicAdjust(u);
            }
            int knotMult = FindKnotMultiplicity(u);
            int span = FindSpan(u);
            // The curve gains `times` knots and `times` control points. Their sum with the
            // existing multiplicity must stay within the degree for this index layout.
            int newKnotCount = NumberKnots + times;
            double[] newKnots = new double[newKnotCount];
            IwVector4d[] src = new IwVector4d[newKnotCount - Degree - 1];
            IwVector4d[] workPoints = new IwVector4d[Degree + 1];
            int i;
            for (i = 0; i <= span; i++)
            {
                newKnots[i] = KnotVector[i];
            }
            for (int j = 1; j <= times; j++)
            {
                newKnots[span + j] = u;
            }
            for (int k = span + 1; k < NumberKnots; k++)
            {
                newKnots[k + times] = KnotVector[k];
            }
            // Control points up to span - Degree are unaffected and keep their index. Those from
            // span - mult onward shift right by times.
            for (int l = 0; l <= span - Degree; l++)
            {
                src[l] = homogPoints[l];
            }
            for (int m = span - knotMult; m < NumberKnots - Degree - 1; m++)
            {
                src[m + times] = homogPoints[m];
            }
            for (int n = 0; n <= Degree - knotMult; n++)
            {
                workPoints[n] = homogPoints[span - Degree + n];
            }
            int bandStart = 0;
            // Each round inserts u once more. The points before the affected band take ratio 1,
            // those after it take 0, and those inside take the knot ratio.
            for (int insertion = 1; insertion <= times; insertion++)
            {
                bandStart = span - Degree + insertion;
                double alpha = 0.0;
                for (int bandIndex = 0; bandIndex <= Degree - insertion - knotMult; bandIndex++)
                {
                    if (bandStart + bandIndex <= span - Degree + insertion - 1)
                    {
                        alpha = 1.0;
                    }
                    if (span - Degree + insertion <= bandStart + bandIndex && bandStart + bandIndex <= span - knotMult)
                    {
                        alpha = (u - KnotVector[bandStart + bandIndex]) / (KnotVector[bandStart + bandIndex + Degree - insertion + 1] - KnotVector[bandStart + bandIndex]);
                    }
                    if (bandStart + bandIndex >= span - knotMult + 1)
                    {
                        alpha = 0.0;
                    }
                    workPoints[bandIndex] = alpha * workPoints[bandIndex + 1] + (1.0 - alpha) * workPoints[bandIndex];
                }
                // After each round, the first and last new points of the band are final and are
                // written out.
                src[bandStart] = workPoints[0];
                src[span + times - insertion - knotMult] = workPoints[Degree - insertion - knotMult];
            }
            // The remaining middle points come from the last round of blending.
            for (int pointIndex = bandStart + 1; pointIndex < span - knotMult; pointIndex++)
            {
                src[pointIndex] = workPoints[pointIndex - bandStart];
            }
            KnotVector = newKnots;
            SetFromHomogeneous(src);
        }

        /// <summary>
        /// Inserts a set of knots into the NURBS curve.
        /// </summary>
        /// <param name="knots">The knots to insert.</param>
        internal void RefineKnotVector(double[] knots)
        {
            IwTArray<double> knotList = new IwTArray<double>();
            foreach (double knot in knots)
            {
                knotList.Add(knot);
            }
            RefineKnotVector(knotList);
        }

        /// <summary>
        /// Inserts a set of knots into the NURBS curve.
        /// </summary>
        /// <param name="knotsArray">The knots array.</param>
        internal void RefineKnotVector(IwTArray<double> knotsArray)
        {
            // Knots are inserted from the last to the first, so knotsArray must be sorted
            // ascending. An empty array leaves the curve unchanged.
            int lastKnotIndex = Enumerable.Count(knotsArray) - 1;
            if (lastKnotIndex < 0)
            {
                return;
            }
            int degree = Degree;
            int numberKnots = NumberKnots;
            int controlPointCount = NumberControlPoints;
            double[] dataArray = knotsArray.DataArray;
            IwVector3d[] controlPoints = m_controlPoints;
            double[] weights = m_weights;
            // Every inserted knot adds one control point, and one weight when weights exist.
            IwVector3d[] newPoints = new IwVector3d[numberKnots - degree + lastKnotIndex];
            double[] newWeights = null;
            if (weights != null)
            {
                newWeights = new double[numberKnots - degree + lastKnotIndex];
            }
            double[] newKnots = new double[numberKnots + lastKnotIndex + 1];
            // Only control points between the spans of the first and last new knot change. Those
            // before and after are copied with an index shift of lastKnotIndex + 1.
            int firstSpan = FindSpan(dataArray[0]);
            int lastSpan = FindSpan(dataArray[lastKnotIndex]);
            int afterLastSpan = lastSpan + 1;
            for (int i = 0; i <= firstSpan - degree; i++)
            {
                newPoints[i] = controlPoints[i];
                if (newWeights != null)
                {
                    newWeights[i] = weights[i];
                }
            }
            for (int j = afterLastSpan - 1; j < controlPointCount; j++)
            {
                newPoints[j + lastKnotIndex + 1] = controlPoints[j];
                if (newWeights != null)
                {
                    newWeights[j + lastKnotIndex + 1] = weights[j];
                }
            }
            double[] knots = m_basis.m_knots;
            for (int k = 0; k <= firstSpan; k++)
            {
                newKnots[k] = knots[k];
            }
            for (int l = afterLastSpan + degree; l <= NumberKnots - 1; l++)
            {
                newKnots[l + lastKnotIndex + 1] = knots[l];
            }
            int oldKnotIndex = afterLastSpan + degree - 1;
            int newKnotIndex = afterLastSpan + degree + lastKnotIndex;
            int insertIndex = lastKnotIndex;
            while (insertIndex >= 0)
            {
                // Old knots above the current new knot move to the end together with their control
                // points, so that the blending always works on the correct neighbours.
                while (dataArray[insertIndex] <= knots[oldKnotIndex] && oldKnotIndex > firstSpan)
                {
                    newPoints[newKnotIndex - degree - 1] = controlPoints[oldKnotIndex - degree - 1];
                    if (newWeights != null)
                    {
                        newWeights[newKnotIndex - degree - 1] = weights[oldKnotIndex - degree - 1];
                    }
                    newKnots[newKnotIndex] = knots[oldKnotIndex];
                    newKnotIndex--;
                    oldKnotIndex--;
                }
                // A new point starts as a copy of its right neighbour and is then blended leftward
                // over the degree.
                newPoints[newKnotIndex - degree - 1] = newPoints[newKnotIndex - degree];
                if (newWeights != null)
                {
                    newWeights[newKnotIndex - degree - 1] = newWeights[newKnotIndex - degree];
                }
                for (int m = 1; m <= degree; m++)
                {
                    int pointIndex = newKnotIndex - degree + m;
                    double x = newKnots[newKnotIndex + m] - dataArray[insertIndex];
                    // A zero-length span or a zero ratio would make the blend degenerate, so the
                    // neighbour is copied instead.
                    if (newKnots[newKnotIndex + m] - knots[oldKnotIndex - degree + m] == 0.0 || x == 0.0)
                    {
                        newPoints[pointIndex - 1] = newPoints[pointIndex];
                        if (newWeights != null)
                        {
                            newWeights[pointIndex - 1] = newWeights[pointIndex];
                        }
                        continue;
                    }
                    x /= newKnots[newKnotIndex + m] - knots[oldKnotIndex - degree + m];
                    IwVector3d leftPoint = newPoints[pointIndex - 1];
                    IwVector3d rightPoint = newPoints[pointIndex];
                    double oneMinusX = 1.0 - x;
                    // Points and weights are blended with the same ratio but kept in separate
                    // arrays.
                    leftPoint.x = x * leftPoint.x + oneMinusX * rightPoint.x;
                    leftPoint.y = x * leftPoint.y + oneMinusX * rightPoint.y;
                    leftPoint.z = x * leftPoint.z + oneMinusX * rightPoint.z;
                    newPoints[pointIndex - 1] = leftPoint;
                    if (newWeights != null)
                    {
                        newWeights[pointIndex - 1] = x * newWeights[pointIndex - 1] + oneMinusX * newWeights[pointIndex];
                    }
                }
                newKnots[newKnotIndex] = dataArray[insertIndex];
                newKnotIndex--;
                insertIndex--;
            }
            // The knots, points and weights are replaced together, so the curve is never left with
            // mismatched arrays.
            KnotVector = newKnots;
            m_controlPoints = newPoints;
            m_weights = newWeights;
        }
    }
}
