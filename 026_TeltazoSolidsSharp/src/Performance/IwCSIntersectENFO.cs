/*
 * Evaluates a curve/surface intersection residual for an n-function solver: each call evaluates
 * the curve at crX[0] and the surface at (crX[1], crX[2]) with first derivatives, writes C - S
 * into rF and, when a matrix is given, fills the 3x3 Jacobian. The derivative buffers are reused
 * across calls, so concurrent calls on one instance would overwrite each other's values.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Equations for a curve/surface intersection in the unknowns (t, u, v): F = C(t) - S(u, v),
    /// with Jacobian columns C'(t), -Su and -Sv. A squared distance below the tolerance is an
    /// answer at once.
    /// </summary>
    public class IwCSIntersectENFO : IwEvalNFunctionsObject
    {
        private IwCurve m_pCurve;
        private IwSurface m_pSurface;
        private double m_dSquaredTolerance;
        /// <summary>
        /// Index 0 holds C(t) and index 1 holds C'(t).
        /// </summary>
        private IwVector3d[] m_aCurveDerivs = new IwVector3d[2];
        /// <summary>
        /// Indexed by [u order, v order]: [0,0] is S, [1,0] is Su and [0,1] is Sv; [1,1] is unused.
        /// </summary>
        private IwVector3d[,] m_aSurfaceDerivs = new IwVector3d[2, 2];

        public IwCSIntersectENFO(IwCurve pCurve, IwSurface pSurface, double dSquaredTolerance)
        {
            m_pCurve = pCurve;
            m_pSurface = pSurface;
            m_dSquaredTolerance = dSquaredTolerance;
        }

        public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            m_pCurve.Evaluate(crX[0], 1, true, m_aCurveDerivs);
            m_pSurface.Evaluate(new IwVector2d(crX[1], crX[2]), 1, 1, true, true, true, m_aSurfaceDerivs);
            IwVector3d vD = m_aCurveDerivs[0] - m_aSurfaceDerivs[0, 0];
            rF[0] = vD.x;
            rF[1] = vD.y;
            rF[2] = vD.z;
            // A gap of 0.001 gives 1e-6, which counts as an answer only if the squared tolerance
            // is larger.
            rbFoundAnswer = vD.LengthSquared() < m_dSquaredTolerance;
            if (pOptJacobian != null)
            {
                IwVector3d vCt = m_aCurveDerivs[1];
                IwVector3d vSu = m_aSurfaceDerivs[1, 0];
                IwVector3d vSv = m_aSurfaceDerivs[0, 1];
                // Row i is component i, and the columns are derivatives by t, u and v, so the
                // surface columns carry the minus sign from F.
                pOptJacobian[0, 0] = vCt.x; pOptJacobian[0, 1] = -vSu.x; pOptJacobian[0, 2] = -vSv.x;
                pOptJacobian[1, 0] = vCt.y; pOptJacobian[1, 1] = -vSu.y; pOptJacobian[1, 2] = -vSv.y;
                pOptJacobian[2, 0] = vCt.z; pOptJacobian[2, 1] = -vSu.z; pOptJacobian[2, 2] = -vSv.z;
            }
            return false;
        }
    }
}
