using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Surface
{
    public partial class IwBSplineSurface
    {
        /// <summary>
        /// The knots in the given direction (see <see cref="GetKnots(IwSrfParamType, IwTArray{double}, IwTArray{int})"/>).
        /// </summary>
        public IwTArray<double> GetKnots(IwSrfParamType eSurfParam)
        {
            IwTArray<double> knots = new IwTArray<double>();
            GetKnots(eSurfParam, knots, null);
            return knots;
        }

        /// <summary>
        /// A patch of a cylinder of dRadius about the Z axis of crBottomFrame, dHeight long, between
        /// the angles in degrees; its circles run along eCircleDirection (see CreateConePatch).
        /// </summary>
        internal static void CreateCylinderPatch(IwAxis2Placement crBottomFrame, double dRadius, double dStartAngleDeg, double dEndAngleDeg, double dHeight,
                                                 IwNurbCircleParam eParameterization, IwSrfParamType eCircleDirection, out IwBSplineSurface rpNewBSplineSurface)
        {
            CreateConePatch(crBottomFrame, dRadius, dRadius, dStartAngleDeg, dEndAngleDeg, dHeight, eParameterization, eCircleDirection, out rpNewBSplineSurface);
        }

        /// <summary>
        /// Removes as many interior knots as possible in both directions while no control point
        /// moves more than dTolerance.
        /// </summary>
        public void RemoveKnots(double dTolerance)
        {
            RemoveKnots(dTolerance, true, true);
        }

        /// <summary>
        /// Removes as many interior knots as possible in U (bUDirection) and then in V
        /// (bVDirection) while no control point moves more than dTolerance.
        /// </summary>
        public void RemoveKnots(double dTolerance, bool bUDirection, bool bVDirection)
        {
            ResetKnotTypes();
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            if (bUDirection)
                m_pNurb.RemoveKnotsU(dTolerance);
            if (bVDirection)
                m_pNurb.RemoveKnotsV(dTolerance);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <summary>
        /// Removes the knot dKnot up to lNumKnotsRemoval times in the given direction, each time
        /// only if no control point moves more than dApproximationTol; a negative tolerance removes
        /// it unconditionally (the caller checks the result). rlNumKnotsRemoved is how many times
        /// it was removed.
        /// </summary>
        public void RemoveOneKnot(double dKnot, int lNumKnotsRemoval, IwSrfParamType eSurfParam, double dApproximationTol, out int rlNumKnotsRemoved)
        {
            bool alongU = eSurfParam == IwSrfParamType.UDirection;
            IwVector4d[][] net = m_pNurb.GetHomogeneousControlPoints();
            IwVector4d[][] points = alongU ? net : Transpose(net);
            double[] knots = (double[])(alongU ? m_pNurb.KnotVectorU : m_pNurb.KnotVectorV).Clone();
            int degree = alongU ? m_pNurb.DegreeU : m_pNurb.DegreeV;
            rlNumKnotsRemoved = RemoveKnotFromNet(points, knots, degree, dKnot, lNumKnotsRemoval, dApproximationTol);
            if (rlNumKnotsRemoved == 0)
                return;

            double[] newKnots = new double[knots.Length - rlNumKnotsRemoved];
            Array.Copy(knots, newKnots, newKnots.Length);
            IwVector4d[][] newPoints = new IwVector4d[points.Length - rlNumKnotsRemoved][];
            Array.Copy(points, newPoints, newPoints.Length);

            ResetKnotTypes();
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            if (alongU)
                m_pNurb.KnotVectorU = newKnots;
            else
                m_pNurb.KnotVectorV = newKnots;
            m_pNurb.SetControlPointsFromHomogeneous(alongU ? newPoints : Transpose(newPoints), true);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <summary>
        /// Brings every interior knot of both directions down to multiplicity one, removing the
        /// extra copies unconditionally.
        /// </summary>
        public void RemoveMulitpleKnots()
        {
            foreach (IwSrfParamType direction in new[] { IwSrfParamType.UDirection, IwSrfParamType.VDirection })
            {
                bool alongU = direction == IwSrfParamType.UDirection;
                int degree = alongU ? m_pNurb.DegreeU : m_pNurb.DegreeV;
                double[] knots = alongU ? m_pNurb.KnotVectorU : m_pNurb.KnotVectorV;
                double first = knots[degree], last = knots[knots.Length - degree - 1];
                for (int i = degree + 1; i < knots.Length - degree - 1; i++)
                {
                    int mult = 1;
                    while (i + mult < knots.Length - degree - 1 && knots[i + mult] == knots[i])
                        mult++;
                    double knot = knots[i];
                    if (mult > 1 && knot > first && knot < last)
                    {
                        RemoveOneKnot(knot, mult - 1, direction, -1.0, out int removed);
                        knots = alongU ? m_pNurb.KnotVectorU : m_pNurb.KnotVectorV;
                        i = Array.IndexOf(knots, knot);
                    }
                }
            }
        }

        /// <summary>
        /// Knot removal (Piegl and Tiller, algorithm A5.8) on every row of points[along][across]
        /// at once: removes u up to num times while all rows stay within tolerance (negative:
        /// always), shifting points and knots down in place. Returns the number removed; the last
        /// that many points and knots are then unused.
        /// </summary>
        private static int RemoveKnotFromNet(IwVector4d[][] points, double[] knots, int degree, double u, int num, double tolerance)
        {
            int order = degree + 1, n = points.Length - 1, m = knots.Length - 1, rows = points[0].Length;
            int r = Array.LastIndexOf(knots, u);
            if (r < order || r > m - order)
                return 0;
            int s = 0;
            while (r - s >= 0 && knots[r - s] == u)
                s++;
            num = Math.Min(num, s);
            int fout = (2 * r - s - degree) / 2, first = r - degree, last = r - s;
            IwVector4d[][] rowTemps = new IwVector4d[rows][];
            int t;
            for (t = 0; t < num; t++)
            {
                int off = first - 1;
                bool removable = true;
                for (int row = 0; row < rows && removable; row++)
                {
                    IwVector4d[] tmp = rowTemps[row] ??= new IwVector4d[2 * degree + 1];
                    tmp[0] = points[off][row];
                    tmp[last + 1 - off] = points[last + 1][row];
                    int i = first, j = last, ii = 1, jj = last - off;
                    while (j - i > t)
                    {
                        double alfi = (u - knots[i]) / (knots[i + order + t] - knots[i]);
                        double alfj = (u - knots[j - t]) / (knots[j + order] - knots[j - t]);
                        tmp[ii] = (points[i][row] - (1.0 - alfi) * tmp[ii - 1]) / alfi;
                        tmp[jj] = (points[j][row] - alfj * tmp[jj + 1]) / (1.0 - alfj);
                        i++; ii++; j--; jj--;
                    }
                    if (tolerance < 0.0)
                        continue;
                    if (j - i < t)
                    {
                        removable = tmp[ii - 1].DistanceBetween(tmp[jj + 1]) <= tolerance;
                    }
                    else
                    {
                        double alfi = (u - knots[i]) / (knots[i + order + t] - knots[i]);
                        removable = points[i][row].DistanceBetween(alfi * tmp[ii + t + 1] + (1.0 - alfi) * tmp[ii - 1]) <= tolerance;
                    }
                }
                if (!removable)
                    break;
                for (int row = 0; row < rows; row++)
                {
                    int i = first, j = last;
                    while (j - i > t)
                    {
                        points[i][row] = rowTemps[row][i - off];
                        points[j][row] = rowTemps[row][j - off];
                        i++; j--;
                    }
                }
                first--;
                last++;
            }
            if (t == 0)
                return 0;
            for (int k = r + 1; k <= m; k++)
                knots[k - t] = knots[k];
            int jo = fout, io = jo;
            for (int k = 1; k < t; k++)
            {
                if (k % 2 == 1)
                    io++;
                else
                    jo--;
            }
            for (int k = io + 1; k <= n; k++)
            {
                points[jo] = points[k];
                jo++;
            }
            return t;
        }

        private static IwVector4d[][] Transpose(IwVector4d[][] net)
        {
            IwVector4d[][] result = new IwVector4d[net[0].Length][];
            for (int j = 0; j < result.Length; j++)
            {
                result[j] = new IwVector4d[net.Length];
                for (int i = 0; i < net.Length; i++)
                    result[j][i] = net[i][j];
            }
            return result;
        }
    }
}
