/*
 * Evaluates a tensor-product NURBS surface and derives curves, bounds and continuity data from it.
 * The control points are stored already multiplied by their weights, as SetControlPoint's
 * EuclidianRational branch shows, with m_weights holding the weights or null for a non-rational
 * surface. Point and derivative evaluation blend along u first and then along v. For rational
 * surfaces, EvaluateDerivatives turns the homogeneous derivatives into Euclidean ones by removing
 * the weight derivatives. The tangent helpers and the polar-box code build on EvaluateDerivatives.
 * Scratch arrays and result matrices are allocated lazily into fields and reused by every later
 * call, so their contents last only until the next evaluation.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.SolidsSharp.Surface
{
    public partial class IwNurbsSurface : IDisposable
    {
        /* Evaluates the NURBS surface at the parameter uv. Much more efficient than evaluating derivatives.
         * 
         * out: surface point at parameter uv
         */
        internal void EvaluatePoint(IwVector2d uv, out IwVector3d point)
        {
            // The scratch buffers are made once per thread and reused on every call. A length
            // of 32 allows at most degree 31, because a span has degree + 1 nonzero basis
            // functions.
            if (m_uBasisBuffer == null)
            {
                m_uBasisBuffer = new double[32];
            }
            double[] uBasisFcns = m_uBasisBuffer;

            if (m_vBasisBuffer == null)
            {
                m_vBasisBuffer = new double[32];
            }
            double[] vBasisFcns = m_vBasisBuffer;

            if (m_pointRowBuffer == null)
            {
                m_pointRowBuffer = new IwVector4d[32];
            }
            IwVector4d[] columnSums = m_pointRowBuffer;

            // Each degree gives degree + 1 nonzero basis functions per direction. A bicubic patch
            // therefore blends a 4 by 4 block of control points.
            int uDegree = m_uBasis.m_degree;
            int vDegree = m_vBasis.m_degree;

            int uSpan;
            m_uBasis.ComputeBasisFcns(uv.x, uBasisFcns, out uSpan);

            int vSpan;
            m_vBasis.ComputeBasisFcns(uv.y, vBasisFcns, out vSpan);

            IwVector4d sum;
            // The nonzero basis functions for a span cover control indices span - degree through
            // span. For example, uSpan 5 with degree 2 reads u indices 3, 4 and 5.
            int uStart = uSpan - uDegree;
            int vStart = vSpan - vDegree;
            // The first pass collapses the u direction. For each v index in the block, it sums the
            // u-blended control points and weights into one homogeneous column value.
            for (int vi = 0; vi <= vDegree; vi++)
            {
                // Resetting all four components, w included, stops one column's sum from leaking
                // into the next column.
                sum.x = sum.y = sum.z = sum.w = 0.0;
                int vIndex = vStart + vi;
                for (int ui = 0; ui <= uDegree; ui++)
                {
                    int uIndex = uStart + ui;
                    IwVector3d controlPoint = m_controlPoints[uIndex, vIndex];
                    double basis = uBasisFcns[ui];
                    sum.x += basis * controlPoint.x;
                    sum.y += basis * controlPoint.y;
                    sum.z += basis * controlPoint.z;
                    if (m_weights != null)
                        sum.w += basis * m_weights[uIndex, vIndex];
                }
                // columnSums holds at most 32 entries, so vDegree must stay below 32 here.
                columnSums[vi] = sum;
            }
            // The second pass blends the column values with the v basis functions, giving the
            // surface point in the weighted space.
            sum.x = sum.y = sum.z = sum.w = 0.0;
            for (int vi = 0; vi <= vDegree; vi++)
            {
                double basis = vBasisFcns[vi];
                IwVector4d columnSum = columnSums[vi];
                sum.x += basis * columnSum.x;
                sum.y += basis * columnSum.y;
                sum.z += basis * columnSum.z;
                if (m_weights != null)
                    sum.w += basis * columnSum.w;
            }
            // A non-rational surface's sum is already the Euclidean point. A rational one is
            // converted by HomMap, using the blended weight in w.
            if (m_weights == null)
            {
                point.x = sum.x;
                point.y = sum.y;
                point.z = sum.z;
            }
            else
                point = sum.HomMap();
        }

        /// <summary>
        /// Builds a scalar surface whose control points carry only the weights in x, using the same
        /// knots and degrees. Its homogeneous derivatives are therefore the derivatives of the
        /// weight function. The result is always 8 by 8, and entries beyond the requested order
        /// keep the zeros of the fresh matrix.
        /// </summary>
        internal double[][] EvaluateWeightDerivatives(double u, double v, int order)
        {
            int uCount = NumUCtrlPts;
            int vCount = NumVCtrlPts;
            IwVector3d[,] weightPoints = new IwVector3d[uCount, vCount];
            for (int i = 0; i < uCount; i++)
            {
                for (int j = 0; j < vCount; j++)
                    weightPoints[i, j] = new IwVector3d(Weights[i, j], 0.0d, 0.0d);
            }

            // The null weight grid makes the helper surface non-rational, so its homogeneous
            // derivatives are plain derivatives.
            IwNurbsSurface weightSurface = new IwNurbsSurface(KnotVectorU, KnotVectorV, DegreeU, DegreeV, weightPoints, null);

            IwVector3d[][] derivatives = CreateVectorMatrix();

            // With limitTotalOrder false, every mixed order up to order in each direction is
            // filled, not just those whose total is at most order.
            weightSurface.EvaluateHomogeneousDerivatives(u, v, order, false, true, true, derivatives);

            double[][] result = new double[derivatives.Length][];

            for (int i = 0; i < derivatives.Length; i++)
            {
                result[i] = new double[derivatives[0].Length];

                for (int j = 0; j < derivatives[0].Length; j++)
                    result[i][j] = derivatives[i][j].x;
            }

            return result;
        }

        /// <summary>
        /// Blends the control net at a fixed parameter in one direction, producing the control
        /// polygon of the iso curve that runs in the other direction. Points stay in weighted form
        /// and weights are blended with the same basis values. weights stays null for a
        /// non-rational surface.
        /// </summary>
        internal void ComputeIsoControlPoints(IwSrfParamType direction, double param, out IwVector3d[] points, out double[] weights)
        {
            points = null;
            weights = null;
            if (m_isoBasisBuffer == null)
            {
                m_isoBasisBuffer = new double[32];
            }
            double[] basisFcns = m_isoBasisBuffer;
            int uDegree = m_uBasis.m_degree;
            int vDegree = m_vBasis.m_degree;
            // UDirection fixes u = param, giving one blended point per v index. The other branch
            // fixes v and gives one point per u index.
            if (direction == IwSrfParamType.UDirection)
            {
                int vCount = NumVCtrlPts;
                points = new IwVector3d[vCount];
                if (m_weights != null)
                {
                    weights = new double[vCount];
                }
                int uSpan;
                m_uBasis.ComputeBasisFcns(param, basisFcns, out uSpan);
                int uStart = uSpan - uDegree;
                // For each v index, the degree + 1 control points in the active u span are
                // combined. With degree 3 and uSpan 6, those are u indices 3 to 6.
                for (int j = 0; j < vCount; j++)
                {
                    double weight = 0.0;
                    IwVector3d point;
                    point.x = point.y = point.z = 0.0;
                    for (int k = 0; k <= uDegree; k++)
                    {
                        int index = uStart + k;
                        IwVector3d controlPoint = m_controlPoints[index, j];
                        double basis = basisFcns[k];
                        point.x += basis * controlPoint.x;
                        point.y += basis * controlPoint.y;
                        point.z += basis * controlPoint.z;
                        if (m_weights != null)
                        {
                            weight += basis * m_weights[index, j];
                        }
                    }
                    points[j] = point;
                    if (m_weights != null)
                        weights[j] = weight;
                }
                return;
            }
            // This point is reached for any direction other than UDirection, which is treated as
            // fixing v.
            int uCount = NumUCtrlPts;
            points = new IwVector3d[uCount];
            if (m_weights != null)
            {
                weights = new double[uCount];
            }
            int vSpan;
            m_vBasis.ComputeBasisFcns(param, basisFcns, out vSpan);
            int vStart = vSpan - vDegree;
            for (int i = 0; i < uCount; i++)
            {
                double weight = 0.0;
                IwVector3d point;
                point.x = point.y = point.z = 0.0;
                for (int k = 0; k <= vDegree; k++)
                {
                    int index = vStart + k;
                    IwVector3d controlPoint = m_controlPoints[i, index];
                    double basis = basisFcns[k];
                    point.x += basis * controlPoint.x;
                    point.y += basis * controlPoint.y;
                    point.z += basis * controlPoint.z;
                    if (m_weights != null)
                    {
                        weight += basis * m_weights[i, index];
                    }
                }
                points[i] = point;
                if (m_weights != null)
                    weights[i] = weight;
            }
        }

        /// <summary>
        /// Fills derivatives[k][l] with the k-th u and l-th v partial derivatives of the weighted
        /// (homogeneous) surface. When weightDerivatives is given, it also fills the same partials
        /// of the weight function. Both matrices must have at least order + 1 rows and columns, and
        /// the basis scratch is 33 by 33, so the degrees are limited to 32. weightDerivatives is
        /// left at zero for a non-rational surface.
        /// </summary>
        internal void EvaluateHomogeneousDerivatives(double u, double v, int order, bool limitTotalOrder, bool uSide, bool vSide, IwVector3d[][] derivatives, double[][] weightDerivatives = null)
        {
            int uDegree = m_uBasis.m_degree;
            int vDegree = m_vBasis.m_degree;

            // A non-empty weight matrix is cleared over the full (order + 1) square, so entries
            // that the loops below skip read as zero.
            if (weightDerivatives != null)
            {
                if (weightDerivatives.Length != 0)
                {
                    for (int m = 0; m < order + 1; m++)
                        for (int n = 0; n < order + 1; n++)
                            weightDerivatives[m][n] = 0.0;
                }
            }

            // These rows hold the basis function derivatives per order for the current span. They
            // are kept in fields so repeated evaluations do not reallocate them.
            if (m_uBasisDerivatives == null)
            {
                m_uBasisDerivatives = new double[33][];
                for (int nu = 0; nu <= 32; nu++)
                    m_uBasisDerivatives[nu] = new double[33];
            }

            if (m_vBasisDerivatives == null)
            {
                m_vBasisDerivatives = new double[33][];
                for (int nv = 0; nv <= 32; nv++)
                    m_vBasisDerivatives[nv] = new double[33];
            }

            // A piecewise polynomial of degree p has zero derivatives above order p. Such entries
            // are set to zero directly, within the k + l <= order triangle, and are not computed.
            // For example, degree 1 in u with order 2 zeroes derivatives[2][0].
            int uOrder = Math.Min(order, uDegree);
            for (int k = uDegree + 1; k <= order; k++)
                for (int l = 0; l <= order - k; l++)
                    derivatives[k][l] = new IwVector3d(0.0, 0.0, 0.0);
            // The same zeroing applies in v for l above vDegree.
            int vOrder = Math.Min(order, vDegree);
            for (int l = vDegree + 1; l <= order; l++)
                for (int k = 0; k <= order - l; k++)
                    derivatives[k][l] = new IwVector3d(0.0, 0.0, 0.0);

            // uMax and vMax cap the derivative loops at both the requested order and the degree.
            int uMax = Math.Min(order, uOrder);
            int vMax = Math.Min(order, vOrder);
            double[][] uBasisDers = m_uBasisDerivatives;
            int uSpan;
            // Derivatives up to the degree are requested. The side flag is passed through to the
            // basis together with the parameter, and the basis also reports the span that the
            // index arithmetic below relies on.
            m_uBasis.ComputeBasisDerivatives(u, uSide, uDegree, uBasisDers, out uSpan);
            double[][] vBasisDers = m_vBasisDerivatives;
            int vSpan;
            m_vBasis.ComputeBasisDerivatives(v, vSide, vDegree, vBasisDers, out vSpan);

            if (m_rowDerivatives == null)
            {
                m_rowDerivatives = new IwVector3d[33];
            }
            if (m_rowWeightDerivatives == null)
            {
                m_rowWeightDerivatives = new double[33];
            }
            IwVector3d[] tempPoints = m_rowDerivatives;
            double[] tempWeights = m_rowWeightDerivatives;
            int uStart = uSpan - uDegree;
            IwVector3d sum;
            double weightSum;

            // For each u-derivative order k, the control net is first reduced along u. Each of the
            // vDegree + 1 rows in the v span becomes one point (and one weight) in tempPoints and
            // tempWeights. These are then differentiated along v.
            for (int k = 0; k <= uMax; k++)
            {
                for (int s = 0; s <= vDegree; s++)
                {
                    sum.x = sum.y = sum.z = 0.0;
                    weightSum = 0.0;
                    int vIndex = vSpan - vDegree + s;
                    for (int r = 0; r <= uDegree; r++)
                    {
                        double basis = uBasisDers[k][r];
                        IwVector3d controlPoint = m_controlPoints[uStart + r, vIndex];
                        sum.x += basis * controlPoint.x;
                        sum.y += basis * controlPoint.y;
                        sum.z += basis * controlPoint.z;
                        if (m_weights != null)
                        {
                            weightSum += basis * m_weights[uStart + r, vIndex];
                        }
                    }
                    tempPoints[s] = sum;
                    tempWeights[s] = weightSum;
                }
                // When limitTotalOrder is true, l only goes up to order - k, giving the triangle k
                // + l <= order. Otherwise every l up to vMax is produced.
                int usedOrder = 0;
                if (limitTotalOrder)
                {
                    usedOrder = k;
                }
                int lMax = Math.Min(order - usedOrder, vMax);
                for (int l = 0; l <= lMax; l++)
                {
                    sum.x = sum.y = sum.z = 0.0;
                    weightSum = 0.0;
                    for (int s = 0; s <= vDegree; s++)
                    {
                        IwVector3d tempPoint = tempPoints[s];
                        double basis = vBasisDers[l][s];
                        sum.x += basis * tempPoint.x;
                        sum.y += basis * tempPoint.y;
                        sum.z += basis * tempPoint.z;

                        if (m_weights != null)
                        {
                            weightSum += basis * tempWeights[s];
                        }
                    }
                    // weightSum is collected even when no weight matrix was passed. It is stored
                    // only when both the matrix and the surface weights exist.
                    derivatives[k][l] = sum;
                    if (weightDerivatives != null && m_weights != null)
                        weightDerivatives[k][l] = weightSum;
                }
            }
        }

        /// <summary>
        /// Goes through the full first-order derivative evaluation and keeps only the pure u entry.
        /// The point and the v derivative are computed too but discarded.
        /// </summary>
        internal void EvaluateUDerivative(IwVector2d uv, out IwVector3d uDerivative)
        {
            if (m_uDerivativeMatrix == null)
            {
                m_uDerivativeMatrix = CreateVectorMatrix();
            }
            EvaluateDerivatives(uv, 1, m_uDerivativeMatrix);
            uDerivative = m_uDerivativeMatrix[1][0];
        }

        /// <summary>
        /// The 8 by 8 size allows derivative orders 0 to 7 in each direction, which bounds the
        /// order argument used with these matrices.
        /// </summary>
        internal static IwVector3d[][] CreateVectorMatrix()
        {
            IwVector3d[][] matrix = new IwVector3d[8][];
            for (int i = 0; i < 8; i++)
                matrix[i] = new IwVector3d[8];
            return matrix;
        }

        internal static double[][] CreateScalarMatrix()
        {
            double[][] matrix = new double[8][];
            for (int i = 0; i < 8; i++)
                matrix[i] = new double[8];
            return matrix;
        }

        internal void EvaluateVDerivative(IwVector2d uv, out IwVector3d vDerivative)
        {
            if (m_vDerivativeMatrix == null)
            {
                m_vDerivativeMatrix = CreateVectorMatrix();
            }
            EvaluateDerivatives(uv, 1, m_vDerivativeMatrix);
            vDerivative = m_vDerivativeMatrix[0][1];
        }

        /// <summary>
        /// The point sits at [0][0], the u tangent at [1][0] and the v tangent at [0][1] of the
        /// first-order derivative matrix. These are Euclidean, because EvaluateDerivatives removes
        /// the weights.
        /// </summary>
        internal void EvaluatePointAndTangents(IwVector2d uv, bool uSide, bool vSide, out IwVector3d point, out IwVector3d uTangent, out IwVector3d vTangent)
        {
            if (m_tangentMatrix == null)
            {
                m_tangentMatrix = CreateVectorMatrix();
            }
            EvaluateDerivatives(uv, 1, m_tangentMatrix);
            point = m_tangentMatrix[0][0];
            uTangent = m_tangentMatrix[1][0];
            vTangent = m_tangentMatrix[0][1];
        }

        /// <summary>
        /// This defaults to the triangular order limit and to true for both side flags.
        /// </summary>
        internal void EvaluateDerivatives(IwVector2d uv, int order, IwVector3d[][] derivatives)
        {
            EvaluateDerivatives(uv, order, true, true, true, derivatives);
        }

        internal void EvaluateDerivatives(IwVector2d uv, int order, bool limitTotalOrder, bool uSide, bool vSide, IwVector3d[][] derivatives)
        {
            // Without weights, the homogeneous derivatives are already the surface derivatives, so
            // they are written straight into the caller's matrix.
            if (Weights == null)
            {
                EvaluateHomogeneousDerivatives(uv.x, uv.y, order, limitTotalOrder, uSide, vSide, derivatives, null);
                return;
            }
            // Rational surfaces compute into two cached field matrices first. The caller's matrix
            // then receives the derived Euclidean values.
            if (m_homogeneousDerivativeMatrix == null)
            {
                m_homogeneousDerivativeMatrix = CreateVectorMatrix();
            }
            if (m_weightDerivativeMatrix == null)
            {
                m_weightDerivativeMatrix = CreateScalarMatrix();
            }
            IwVector3d[][] homDerivatives = m_homogeneousDerivativeMatrix;
            double[][] weightDerivatives = m_weightDerivativeMatrix;
            EvaluateHomogeneousDerivatives(uv.x, uv.y, order, limitTotalOrder, uSide, vSide, homDerivatives, weightDerivatives);
            int[][] binomials = A.NurbsNumerics.BinomialCoefficients(order);
            // The homogeneous surface A equals w times S. Expanding the derivatives of that
            // product and solving for S's derivative gives the loop below. The loops run in
            // increasing k and l, so every lower-order S entry the formula reads has already been
            // written into derivatives.
            for (int k = 0; k <= order; k++)
            {
                for (int l = 0; l <= order - k; l++)
                {
                    IwVector3d value = homDerivatives[k][l];
                    // These terms have no u derivative on the weight, only v-derivatives of order
                    // j >= 1 multiplied by S's derivatives of lower v order.
                    for (int j = 1; j <= l; j++)
                    {
                        value -= binomials[l][j] * weightDerivatives[0][j] * derivatives[k][l - j];
                    }
                    // For each u order i >= 1 on the weight, the pure-u term is removed first and
                    // then the mixed terms with j >= 1. Both are scaled by the coefficient from
                    // the table at [k][i].
                    for (int i = 1; i <= k; i++)
                    {
                        value -= binomials[k][i] * weightDerivatives[i][0] * derivatives[k - i][l];
                        IwVector3d mixed = new IwVector3d(0.0, 0.0, 0.0);
                        for (int j = 1; j <= l; j++)
                        {
                            mixed += binomials[l][j] * weightDerivatives[i][j] * derivatives[k - i][l - j];
                        }
                        value -= binomials[k][i] * mixed;
                    }
                    // The division by w finishes the solve. For order 1, this gives S_u = (A_u -
                    // w_u S) / w, where S = A / w was found at k = l = 0.
                    derivatives[k][l] = value / weightDerivatives[0][0];
                }
            }
        }

        /// <summary>
        /// The curve of one row of the control net: it runs in the given direction, through the
        /// control points (and weights) at the given index of the other direction, with this
        /// surface's degree and knots in that direction.
        /// </summary>
        internal IwNurbsCurve GetControlPointCurve(IwSrfParamType direction, int index)
        {
            // For UDirection, the row has u varying at v index `index`. Otherwise it runs along v
            // at u index `index`. Points are copied in their stored weighted form.
            bool alongU = direction == IwSrfParamType.UDirection;
            int count = alongU ? NumUCtrlPts : NumVCtrlPts;
            IwVector3d[] points = new IwVector3d[count];
            double[] weights = m_weights == null ? null : new double[count];
            for (int i = 0; i < count; i++)
            {
                points[i] = alongU ? m_controlPoints[i, index] : m_controlPoints[index, i];
                if (weights != null)
                    weights[i] = alongU ? m_weights[i, index] : m_weights[index, i];
            }
            // Cloning gives the curve its own knot array, separate from the one the property
            // returned.
            double[] knots = (double[])(alongU ? KnotVectorU : KnotVectorV).Clone();
            return new IwNurbsCurve(alongU ? DegreeU : DegreeV, knots, points, weights);
        }

        /// <summary>
        /// Builds the iso curve at a fixed parameter. VDirection fixes v and yields a curve in u
        /// with the u knots and degree. The other branch fixes u and yields a curve in v. Only a
        /// parameter exactly equal to the first or last knot of the fixed direction takes the
        /// boundary shortcut. Any other value is blended by ComputeIsoControlPoints.
        /// </summary>
        internal IwNurbsCurve CreateIsoCurve(IwSrfParamType direction, double param)
        {
            if (m_isoCurveBasisBuffer == null)
            {
                m_isoCurveBasisBuffer = new double[32];
            }
            // The knot vector is copied so the new curve does not share the surface's array.
            if (direction == IwSrfParamType.VDirection)
            {
                double[] uKnots = new double[this.KnotVectorU.Length];
                Array.Copy(KnotVectorU, uKnots, this.KnotVectorU.Length);
                // At the first v knot, the row at v index 0 is copied without blending. When that
                // end knot has full multiplicity, only the first basis function is nonzero there,
                // so this matches blending.
                if (param == this.KnotVectorV[0])
                {
                    IwVector3d[] points = new IwVector3d[NumUCtrlPts];
                    double[] weights = null;
                    if (m_weights != null)
                    {
                        weights = new double[NumUCtrlPts];
                    }
                    for (int i = 0; i < points.Length; i++)
                    {
                        points[i] = m_controlPoints[i, 0];
                        if (m_weights != null)
                        {
                            weights[i] = m_weights[i, 0];
                        }
                    }
                    return new IwNurbsCurve(DegreeU, uKnots, points, weights);
                }
                // At the last v knot, the row at the last v index is copied in the same way.
                if (param == KnotVectorV[NumVKnots - 1])
                {
                    IwVector3d[] points = new IwVector3d[NumUCtrlPts];
                    double[] weights = null;
                    if (m_weights != null)
                    {
                        weights = new double[NumUCtrlPts];
                    }
                    for (int i = 0; i < points.Length; i++)
                    {
                        points[i] = m_controlPoints[i, NumVCtrlPts - 1];
                        if (m_weights != null)
                        {
                            weights[i] = m_weights[i, NumVCtrlPts - 1];
                        }
                    }
                    return new IwNurbsCurve(DegreeU, uKnots, points, weights);
                }
                // An interior v value blends the rows, giving one point per u index for the curve
                // along u.
                IwVector3d[] curvePoints;
                double[] curveWeights;
                ComputeIsoControlPoints(direction, param, out curvePoints, out curveWeights);
                return new IwNurbsCurve(DegreeU, uKnots, curvePoints, curveWeights);
            }
            double[] vKnots = new double[this.KnotVectorV.Length];
            Array.Copy(KnotVectorV, vKnots, this.KnotVectorV.Length);
            double[] isoWeights;
            // These shortcuts mirror those above, taking the first or last u column for a
            // parameter equal to the end u knots.
            if (param == KnotVectorU[0])
            {
                IwVector3d[] points = new IwVector3d[NumVCtrlPts];
                double[] weights = null;
                if (m_weights != null)
                {
                    weights = new double[NumVCtrlPts];
                }
                for (int j = 0; j < points.Length; j++)
                {
                    points[j] = m_controlPoints[0, j];
                    if (m_weights != null)
                    {
                        weights[j] = m_weights[0, j];
                    }
                }
                return new IwNurbsCurve(DegreeV, vKnots, points, weights);
            }
            if (param == KnotVectorU[NumUKnots - 1])
            {
                IwVector3d[] points = new IwVector3d[NumVCtrlPts];
                double[] weights = null;
                if (m_weights != null)
                {
                    weights = new double[NumVCtrlPts];
                }
                for (int j = 0; j < points.Length; j++)
                {
                    points[j] = m_controlPoints[NumUCtrlPts - 1, j];
                    if (m_weights != null)
                        weights[j] = m_weights[NumUCtrlPts - 1, j];
                }
                return new IwNurbsCurve(DegreeV, vKnots, points, weights);
            }
            IwVector3d[] isoPoints;
            ComputeIsoControlPoints(direction, param, out isoPoints, out isoWeights);
            return new IwNurbsCurve(DegreeV, vKnots, isoPoints, isoWeights);
        }

        /// <summary>
        /// This returns a new extent filled from the whole control net.
        /// </summary>
        internal IwExtent3d GetControlPointExtent()
        {
            IwExtent3d extent;
            extent = default(IwExtent3d);
            ComputeControlPointExtent(ref extent);
            return extent;
        }

        /// <summary>
        /// Computes the axis-aligned box of the Euclidean control points. The stored weighted
        /// points are divided by their weights first. Because the convex hull property holds, the
        /// box of the control points encloses the surface.
        /// </summary>
        internal void ComputeControlPointExtent(ref IwExtent3d extent)
        {
            IwVector3d point;
            int uCount = NumUCtrlPts;
            int vCount = NumVCtrlPts;
            // The starting bounds are plus and minus 1.7976931348623158e+307, so the first point
            // replaces both. With an empty net, min stays above max when passed to SetMinMax.
            IwVector3d max = new IwVector3d(-1.7976931348623158e+307, -1.7976931348623158e+307, -1.7976931348623158e+307);
            IwVector3d min = new IwVector3d(1.7976931348623158e+307, 1.7976931348623158e+307, 1.7976931348623158e+307);
            for (int i = 0; i < uCount; i++)
            {
                for (int j = 0; j < vCount; j++)
                {
                    point = m_controlPoints[i, j];
                    if (m_weights != null)
                    {
                        point /= m_weights[i, j];
                    }
                    if (point.x < min.x)
                    {
                        min.x = point.x;
                    }
                    if (point.y < min.y)
                    {
                        min.y = point.y;
                    }
                    if (point.z < min.z)
                    {
                        min.z = point.z;
                    }
                    if (point.x > max.x)
                    {
                        max.x = point.x;
                    }
                    if (point.y > max.y)
                    {
                        max.y = point.y;
                    }
                    if (point.z > max.z)
                    {
                        max.z = point.z;
                    }
                }
            }
            extent.SetMinMax(min, max);
        }

        internal void ComputeBoundingVolumes(bool computeExtent, ref IwExtent3d extent, bool computePseudoBox, ref IwPseudoBox pseudoBox, bool computePolarBox,
            ref IwPolarBox polarBox)
        {
            ComputeBoundingVolumes(NaturalUVDomain, 0, NumUCtrlPts - 1, 0, NumVCtrlPts - 1, computeExtent, ref extent, computePseudoBox, ref pseudoBox, computePolarBox, ref polarBox);
        }

        /// <summary>
        /// Computes any of three bounds over the control sub-grid [uStart, uEnd] by [vStart, vEnd],
        /// each chosen by its flag. domain is only sampled for the polar box tangents. The extent
        /// and pseudo box grow from the control points. The polar box combines the direction sets
        /// gathered in u and v.
        /// </summary>
        internal void ComputeBoundingVolumes(IwExtent2d domain, int uStart, int uEnd, int vStart, int vEnd, bool computeExtent, ref IwExtent3d extent, bool computePseudoBox,
            ref IwPseudoBox pseudoBox, bool computePolarBox, ref IwPolarBox polarBox)
        {
            int uInfo = Degree(IwSrfParamType.UDirection);
            int vInfo = Degree(IwSrfParamType.VDirection);

            if (computePseudoBox)
            {
                IwVector3d corner00 = GetControlPoint(uStart, vStart);
                IwVector3d corner10 = GetControlPoint(uEnd, vStart);
                IwVector3d corner01 = GetControlPoint(uStart, vEnd);
                IwVector3d corner11 = GetControlPoint(uEnd, vEnd);
                // xAxis adds the two edges of the sub-grid that run from high u to low u. yAxis
                // does the same for the two edges in v. This gives the frame one averaged
                // direction across each parameter.
                IwVector3d xAxis = corner00 - corner10 + (corner01 - corner11);
                IwVector3d yAxis = corner00 - corner01 + (corner10 - corner11);
                IwExtent1d interval;
                // An x axis shorter than 1e-12 (squared length 1e-24) cannot define a frame. The
                // box is then reset to its default basis instead.
                if (xAxis.LengthSquared() > 1e-24)
                {
                    IwVector3d axis1;
                    axis1 = default(IwVector3d);
                    IwVector3d axis2;
                    axis2 = default(IwVector3d);
                    IwVector3d axis3;
                    axis3 = default(IwVector3d);
                    xAxis.MakeUnitOrthoVectors(yAxis, out axis1, out axis2, out axis3);
                    pseudoBox.SetBasis(axis1, axis2, axis3);
                }
                else
                {
                    pseudoBox = default(IwPseudoBox);
                }
                // The intervals are reset by Init before any point is added. AddPoint3d in the
                // loop below then grows them from the control points.
                interval = default(IwExtent1d);
                interval.Init();
                pseudoBox.SetIntervals(interval, interval, interval);
            }
            IwPolarBox vDirections;
            vDirections = default(IwPolarBox);
            IwPolarBox uDirections;
            uDirections = default(IwPolarBox);
            IwVector3d uTangent;
            uTangent = default(IwVector3d);
            IwVector3d vTangent;
            vTangent = default(IwVector3d);

            if (computePolarBox)
            {
                IwVector3d point;
                point = default(IwVector3d);

                // Tangents are sampled at the domain centre, at the middle of the u = 1 edge (u
                // tangent only) and at the middle of the v = 1 edge (v tangent only). Domain
                // fractions are used, not raw parameters. Near-zero tangents are left out.
                EvaluatePointAndTangents(domain.Evaluate(0.5d, 0.5d), true, true, out point, out uTangent, out vTangent);
                if (uTangent.LengthSquared() > 1e-24)
                {
                    uDirections.AddVector3d(uTangent);
                }
                if (vTangent.LengthSquared() > 1e-24)
                {
                    vDirections.AddVector3d(vTangent);
                }
                EvaluatePointAndTangents(domain.Evaluate(1.0d, 0.5d), true, true, out point, out uTangent, out vTangent);
                if (uTangent.LengthSquared() > 1e-24)
                {
                    uDirections.AddVector3d(uTangent);
                }
                EvaluatePointAndTangents(domain.Evaluate(0.5d, 1.0d), true, true, out point, out uTangent, out vTangent);

                if (vTangent.LengthSquared() > 1e-24)
                {
                    vDirections.AddVector3d(vTangent);
                }
            }

            IwVector3d current = new IwVector3d();
            IwVector3d previous = new IwVector3d();
            for (int i = uStart; i <= uEnd; i++)
            {
                for (int j = vStart; j <= vEnd; j++)
                {
                    current = GetControlPoint(i, j);
                    if (computeExtent)
                    {
                        // The extent is initialised at the first corner of the sub-grid, so extent
                        // is left untouched when the range is empty.
                        if (i == uStart && j == vStart)
                        {
                            extent.Init();
                        }
                        extent.AddPoint3d(current);
                    }
                    if (computePseudoBox)
                    {
                        pseudoBox.AddPoint3d(current);
                    }
                    if (computePolarBox)
                    {
                        if (j == 0)
                        {
                            previous = current;
                        }
                        else
                        {
                            IwVector3d difference;
                            difference = current - previous;
                            if (difference.LengthSquared() > 1e-24)
                            {
                                vDirections.AddVector3d(difference);
                            }
                            previous = current;
                        }
                    }
                }
            }
            if (computePolarBox)
            {
                for (int i = uStart; i <= uEnd; i++)
                {
                    for (int j = vStart; j <= vEnd; j++)
                    {
                        current = GetControlPoint(i, j);
                        if (i == 0)
                        {
                            previous = current;
                        }
                        else
                        {
                            IwVector3d difference;
                            difference = current - previous;
                            if (difference.LengthSquared() > 1e-24)
                            {
                                uDirections.AddVector3d(difference);
                            }
                            previous = current;
                        }
                    }
                }
                // The two direction sets are combined by Cross into the caller's polarBox.
                uDirections.Cross(vDirections, ref polarBox);
            }
        }

        /// <summary>
        /// Returns a control point in the requested form. EuclidianRational maps the stored
        /// homogeneous point through HomMap. Any other form returns the stored weighted xyz
        /// unchanged. The weight is always the w component of GetHomogeneousPoint.
        /// </summary>
        internal void GetControlPoint(IwControlPointFormType form, int uIndex, int vIndex, out IwVector3d point, out double weight)
        {
            IwVector4d homogeneous = GetHomogeneousPoint(uIndex, vIndex);
            if (form == IwControlPointFormType.EuclidianRational)
            {
                point = homogeneous.HomMap();
            }
            else
            {
                point = new IwVector3d(homogeneous.x, homogeneous.y, homogeneous.z);
            }
            weight = homogeneous.w;
        }

        /// <summary>
        /// The parameter rectangle runs from the first to the last knot of each direction's basis.
        /// </summary>
        internal IwExtent2d NaturalUVDomain
        {
            get
            {
                return new IwExtent2d(
                    new IwVector2d(m_uBasis.m_knots[0], m_vBasis.m_knots[0]),
                    new IwVector2d(m_uBasis.m_knots[m_uBasis.m_knots.Length - 1], m_vBasis.m_knots[m_vBasis.m_knots.Length - 1])
                    );
            }
        }

        /// <summary>
        /// Delegates to the u basis for UDirection and to the v basis for any other value. The
        /// basis decides how knots and multiplicities are reported.
        /// </summary>
        public void GetKnots(IwSrfParamType dir, IwTArray<double> rKnots, IwTArray<int> pKnotMultiplicities)
        {
            if (dir == IwSrfParamType.UDirection)
            {
                m_uBasis.GetKnots(rKnots, pKnotMultiplicities);
            }
            else
            {
                m_vBasis.GetKnots(rKnots, pKnotMultiplicities);
            }
        }

        public void GetKnots(IwSrfParamType dir, IwTArray<double> rKnots)
        {
            if (dir == IwSrfParamType.UDirection)
            {
                m_uBasis.GetKnots(rKnots);
            }
            else
            {
                m_vBasis.GetKnots(rKnots);
            }
        }

        /// <summary>
        /// Same dispatch as GetKnots, using the basis's full knot listing.
        /// </summary>
        internal void GetFullKnots(IwSrfParamType dir, IwTArray<double> knots)
        {
            if (dir == IwSrfParamType.UDirection)
            {
                m_uBasis.GetFullKnots(knots);
            }
            else
            {
                m_vBasis.GetFullKnots(knots);
            }
        }

        /// <summary>
        /// Each coordinate is snapped on its own against its own direction's knots, with the same
        /// tolerance for both.
        /// </summary>
        internal void SnapToKnots(IwVector2d uv, double tolerance, ref IwVector2d snapped)
        {
            if (m_snapKnotBuffer == null)
            {
                m_snapKnotBuffer = new IwTArray<double>(256);
            }
            snapped = uv;
            snapped.x = SnapToInteriorKnots(IwSrfParamType.UDirection, uv.x, tolerance);
            snapped.y = SnapToInteriorKnots(IwSrfParamType.VDirection, uv.y, tolerance);
        }

        /// <summary>
        /// Stores a control point in the form the caller supplies. EuclidianRational points are
        /// multiplied by the weight so the stored value stays homogeneous. HomogeneousRational
        /// points are stored as given. A weight is recorded only when the surface has a weight
        /// grid. Any other form writes the point alone.
        /// </summary>
        internal void SetControlPoint(IwControlPointFormType form, int uIndex, int vIndex, IwVector3d point, double weight)
        {
            m_controlPoints[uIndex, vIndex] = point;
            if (form == IwControlPointFormType.EuclidianRational)
            {
                m_controlPoints[uIndex, vIndex] = point * weight;
                if (m_weights != null)
                {
                    m_weights[uIndex, vIndex] = weight;
                }
            }
            else if (form == IwControlPointFormType.HomogeneousRational && m_weights != null)
            {
                // A homogeneous point is already weighted, so only the weight itself is stored.
                m_weights[uIndex, vIndex] = weight;
            }
        }

        /// <summary>
        /// Finds the u and v knot spans independently, each with its own side flag.
        /// </summary>
        internal void FindSpans(IwVector2d uv, bool uSide, bool vSide, out int uSpan, out int vSpan)
        {
            uSpan = m_uBasis.FindSpan(uv.x, uSide);
            vSpan = m_vBasis.FindSpan(uv.y, vSide);
        }

        /// <summary>
        /// Any direction other than UDirection uses the v basis.
        /// </summary>
        internal void FindSpan(IwSrfParamType direction, double param, bool side, out int span)
        {
            span = 0;
            if (direction == IwSrfParamType.UDirection)
            {
                span = m_uBasis.FindSpan(param, side);
            }
            else
            {
                span = m_vBasis.FindSpan(param, side);
            }
        }

        /// <summary>
        /// Fixes the parameter of `direction` at its first or last knot and samples evenly across
        /// the other direction's full knot range. It then fits a curve of `direction`'s degree
        /// through the samples at those parameters, using Interpolate.
        /// </summary>
        internal void CreateBoundaryCurve(IwSrfParamType direction, bool atStart, out IwNurbsCurve curve)
        {
            GetKnotVector(direction, out double[] knots, out int degreeCurve);
            GetKnotVector(direction == IwSrfParamType.UDirection ? IwSrfParamType.VDirection : IwSrfParamType.UDirection, out double[] knotsSurf, out int degreeSurf);

            // The sample count is knot count times degree of the other direction, giving sampleSegments + 1
            // evenly spaced parameters from its first to its last knot. For example, 8 knots and
            // degree 3 give 25 samples.
            int sampleSegments = knotsSurf.Length * degreeSurf;
            IwTArray<IwVector3d> tarrPts = new IwTArray<IwVector3d>();
            IwTArray<double> tarrParam = new IwTArray<double>();
            double fixedParam;
            if (atStart)
            {
                fixedParam = knots[0];
            }
            else
            {
                fixedParam = knots[knots.Length - 1];
            }
            for (int i = 0; i <= sampleSegments; i++)
            {
                // Each sample parameter is first + i * (last - first) / sampleSegments. For a
                // range 0 to 1 with 24 segments, i = 6 gives 0.25. The value stored for the sample
                // is what EvaluateUDerivative returns at that uv.
                tarrParam.Add(i * (knotsSurf[knotsSurf.Length - 1] - knotsSurf[0]) / sampleSegments + knotsSurf[0]);
                if (direction == IwSrfParamType.UDirection)
                {
                    EvaluateUDerivative(new IwVector2d(fixedParam, tarrParam[i]), out IwVector3d point);
                    tarrPts.Add(point);
                }
                else if (direction == IwSrfParamType.VDirection)
                {
                    EvaluateUDerivative(new IwVector2d(tarrParam[i], fixedParam), out IwVector3d point);
                    tarrPts.Add(point);
                }
            }

            IwNurbsCurve.Interpolate(tarrPts, tarrParam, degreeCurve, out curve);
        }

        /// <summary>
        /// Reports the weakest continuity, taken as the smallest enum value, over iso curves placed
        /// at knots of the opposite direction, along with every per-curve entry appended in order.
        /// With no iso curves the result stays MathContinuityInfinity and the list stays empty.
        /// </summary>
        internal void GetContinuity(IwSrfParamType direction, out IwContinuityType continuity, out IwTArray<IwContinuityType> continuities)
        {
            continuities = new IwTArray<IwContinuityType>();
            continuity = IwContinuityType.MathContinuityInfinity;
            IwSrfParamType dir;
            if (direction == IwSrfParamType.UDirection)
            {
                dir = IwSrfParamType.VDirection;
            }
            else
            {
                dir = IwSrfParamType.UDirection;
            }
            GetKnotVector(dir, out double[] knotVector, out int degree);

            // Knots at index degree through length - degree - 1 are visited, and repeated knot
            // values produce repeated curves. For example, 8 knots with degree 3 visit indices 3
            // and 4.
            for (int i = degree; i < knotVector.Length - degree; i++)
            {
                CreateIsoCurve(direction, knotVector[i]).EvaluateContinuityTypesByParameter(out IwContinuityType continuityType, out IwTArray<IwContinuityType> tArray);
                if (continuityType < continuity)
                {
                    continuity = continuityType;
                }
                continuities.Append(tArray);
            }
        }
    }
}
