using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// A rectangular grid of points laid out in a plane and projected onto a brep: the grid is
    /// lNumWidthPoints by lNumHeightPoints points spanning dWidth along the width direction and
    /// dHeight along the height direction, centred on the point it is built around.
    /// </summary>
    public class IwGridMaker
    {
        private readonly int m_lNumWidthPoints;
        private readonly int m_lNumHeightPoints;
        private readonly double m_dWidth;
        private readonly double m_dHeight;
        private readonly IwVector3d m_vWidthDirection;
        private readonly IwVector3d m_vHeightDirection;
        private readonly IwBrep m_pBrep;

        public IwGridMaker(int lNumWidthPoints, int lNumHeightPoints, double dWidth, double dHeight,
            IwVector3d vWidthDirection, IwVector3d vHeightDirection, IwBrep pBrep)
        {
            if (lNumWidthPoints < 2 || lNumHeightPoints < 2)
                IwAssert.Throw(IwThrowExceptions.InvalidData);
            m_lNumWidthPoints = lNumWidthPoints;
            m_lNumHeightPoints = lNumHeightPoints;
            m_dWidth = dWidth;
            m_dHeight = dHeight;
            m_vWidthDirection = vWidthDirection.Unitized();
            m_vHeightDirection = vHeightDirection.Unitized();
            m_pBrep = pBrep;
        }

        /// <summary>
        /// Fills rPoints[i, j] and rNormals[i, j] (i across the width, j up the height) with the brep
        /// point hit by the line through grid point (i, j) along vProjectionDirection, and the unit
        /// surface normal there, turned to face the side the projection comes from. Of several hits
        /// the one nearest the grid point is taken. Returns false when some grid line misses the
        /// brep; its point stays the unprojected grid point and its normal is the reversed
        /// projection direction.
        /// </summary>
        public bool GetGridPointsAndNormalsFromProjectBrep(IwVector3d vCenter, IwVector3d vProjectionDirection,
            IwVector3d[,] rPoints, IwVector3d[,] rNormals)
        {
            IwVector3d vDirection = vProjectionDirection.Unitized();
            IwExtent3d box = new IwExtent3d();
            m_pBrep.CalculateBoundingBox(ref box);
            // Each line runs from well before to well beyond the brep, so hits on either side of
            // the grid plane are found.
            double dReach = box.DiagonalVector.Length() + vCenter.DistanceBetween(box.Evaluate(0.5, 0.5, 0.5))
                + System.Math.Max(m_dWidth, m_dHeight);
            bool bAllHit = true;
            bool bEditState = m_pBrep.EditingEnabled;
            m_pBrep.EditingEnabled = false;
            try
            {
                for (int i = 0; i < m_lNumWidthPoints; i++)
                {
                    for (int j = 0; j < m_lNumHeightPoints; j++)
                    {
                        IwVector3d vGridPoint = vCenter
                            + ((double)i / (m_lNumWidthPoints - 1) - 0.5) * m_dWidth * m_vWidthDirection
                            + ((double)j / (m_lNumHeightPoints - 1) - 0.5) * m_dHeight * m_vHeightDirection;
                        if (ProjectPoint(vGridPoint, vDirection, dReach, out IwVector3d vHit, out IwVector3d vNormal))
                        {
                            rPoints[i, j] = vHit;
                            rNormals[i, j] = vNormal;
                        }
                        else
                        {
                            rPoints[i, j] = vGridPoint;
                            rNormals[i, j] = -1.0 * vDirection;
                            bAllHit = false;
                        }
                    }
                }
            }
            finally
            {
                m_pBrep.EditingEnabled = bEditState;
            }
            return bAllHit;
        }

        private bool ProjectPoint(IwVector3d vGridPoint, IwVector3d vDirection, double dReach,
            out IwVector3d rvHit, out IwVector3d rvNormal)
        {
            rvHit = vGridPoint;
            rvNormal = -1.0 * vDirection;
            IwCurve.CreateLineSegment(3, true, vGridPoint - dReach * vDirection, vGridPoint + dReach * vDirection,
                out IwCurve pLine);
            IwSolutionArray solutions = new IwSolutionArray();
            IwTopologySolver.BrepCurveSolve(m_pBrep, pLine, pLine.NaturalInterval, IwSolverOperationType.Intersect,
                IwSolutionRequestedType.All, m_pBrep.Tolerance, 1.7976931348623158e+307, null, solutions);
            double dBest = double.MaxValue;
            bool bFound = false;
            for (int s = 0; s < solutions.Size; s++)
            {
                IwSolution solution = solutions[s];
                // A crossing of the line with a face carries the line parameter and the face's
                // surface parameters.
                if (solution.m_lNumVariables != 3)
                    continue;
                IwFace pFace = null;
                foreach (object pObject in (object[])solution.m_apObjects)
                    pFace ??= pObject as IwFace;
                if (pFace == null)
                    continue;
                pLine.EvaluatePoint(solution.m_vStart[0], out IwVector3d vHit);
                double dDistance = vHit.DistanceBetween(vGridPoint);
                if (dDistance >= dBest)
                    continue;
                pFace.Surface.EvaluateNormal(new IwVector2d(solution.m_vStart[1], solution.m_vStart[2]), true, true,
                    out IwVector3d _, out IwVector3d vNormal);
                vNormal.Unitize();
                if (vNormal.Dot(vDirection) > 0.0)
                    vNormal = -1.0 * vNormal;
                dBest = dDistance;
                rvHit = vHit;
                rvNormal = vNormal;
                bFound = true;
            }
            return bFound;
        }
    }
}
