/*
 * Supplies F(t) and F'(t) for a root search on a curve parameter t, where F(t) = (C(t) − P)·C'(t)
 * is zero wherever the offset to the test point is perpendicular to the tangent, that is, where
 * the distance is stationary. Init stores the curve, point, squared tolerance and operation in the
 * thread's instance and clears the scaling state. The first Evaluate after Init fixes a
 * power-of-ten scale that later calls reuse, and SetSquaredTolerance can change the tolerance
 * between calls.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwFindPCExtremaEFO : IwEvalFunctionObject
    {
        [ThreadStatic()]
        private static IwFindPCExtremaEFO smt_findPCExtrEFO;

        public static IwFindPCExtremaEFO Instance
        {
            get
            {
                if (smt_findPCExtrEFO == null)
                {
                    smt_findPCExtrEFO = new IwFindPCExtremaEFO();
                }
                return smt_findPCExtrEFO;
            }
        }

        public static void Terminate()
        {
            if (smt_findPCExtrEFO != null)
            {
                smt_findPCExtrEFO.m_crCurve = null;
            }
        }

        public static void Init(IwCurve crCurve, IwVector3d crTestPoint, 
                                double dSquaredTolerance,
                                IwSolverOperationType eSolverOperation)
        {
            Instance.m_crCurve = crCurve;
            smt_findPCExtrEFO.m_crTestPt = crTestPoint;
            smt_findPCExtrEFO.m_dSquaredTol = dSquaredTolerance;
            smt_findPCExtrEFO.m_eSolverOperation = eSolverOperation;
            smt_findPCExtrEFO.m_bScaled = false;
            smt_findPCExtrEFO.m_iScaledTimes = 0;
        }

        public override IwStatus Evaluate(double dT,
                                          out double rdFOfT,
                                          out double rdFPrimeOfT,
                                          out bool rbFoundAnswer)
        {
            rbFoundAnswer = false;
            rdFOfT = 0.0;
            rdFPrimeOfT = 0.0;

            IwVector3d vPoint = new IwVector3d();
            IwVector3d vFirstDeriv = new IwVector3d();
            IwVector3d vSecondDeriv = new IwVector3d();
            m_crCurve.Evaluate2nd(dT, true, out vPoint, out vFirstDeriv, out vSecondDeriv);

            // Recorded before scaling, and IwVector3d is a struct, so m_lastPoint holds the curve
            // point in model units.
            this.m_lastPoint = vPoint;

            IwVector3d vTestDotPoint;
            vTestDotPoint.x = vPoint.x - m_crTestPt.x;
            vTestDotPoint.y = vPoint.y - m_crTestPt.y;
            vTestDotPoint.z = vPoint.z - m_crTestPt.z;

            // The first call divides by 10 until |C'|² ≤ 10000 and counts the steps. For example,
            // |C'| = 250 gives 62500, and one step brings it to 625, so the count is 1. Later
            // calls repeat the same count, so every evaluation in one solve uses one scale.
            if (!m_bScaled)
            {
                while (vFirstDeriv.LengthSquared() > 10000.0)
                {
                    m_iScaledTimes++;
                    vTestDotPoint /= 10.0;
                    vPoint /= 10.0;
                    vFirstDeriv /= 10.0;
                    vSecondDeriv /= 10.0;
                    if (m_iScaledTimes > 10000)
                    {
                        // Error
                        return (IwStatus.Error);
                    }
                }
                m_bScaled = true;
            }
            else
            {
                for(int i=0; i<m_iScaledTimes; i++)
                {
                    vTestDotPoint /= 10.0;
                    vPoint /= 10.0;
                    vFirstDeriv /= 10.0;
                    vSecondDeriv /= 10.0;
                }
            }

            double dFirstDot = vFirstDeriv.x * vFirstDeriv.x +
                               vFirstDeriv.y * vFirstDeriv.y +
                               vFirstDeriv.z * vFirstDeriv.z;

            // A near-zero tangent gives F no direction to test against, so the evaluation ends
            // with an error status.
            if (dFirstDot < 1e-24)
            {
                return (IwStatus.Error);
            }

            rdFOfT = vTestDotPoint.x * vFirstDeriv.x +
                     vTestDotPoint.y * vFirstDeriv.y +
                     vTestDotPoint.z * vFirstDeriv.z;

            // F'(t) = C''·(C − P) + |C'|², the exact derivative of F.
            rdFPrimeOfT = vSecondDeriv.x * vTestDotPoint.x +
                          vSecondDeriv.y * vTestDotPoint.y +
                          vSecondDeriv.z * vTestDotPoint.z +
                          vFirstDeriv.x * vFirstDeriv.x +
                          vFirstDeriv.y * vFirstDeriv.y +
                          vFirstDeriv.z * vFirstDeriv.z;

            // Minimize forces F' to be non-negative and Maximize forces it non-positive; other
            // operations keep the signed value.
            if (m_eSolverOperation == IwSolverOperationType.Minimize)
            {
                rdFPrimeOfT = System.Math.Abs(rdFPrimeOfT);
            }
            else if (m_eSolverOperation == IwSolverOperationType.Maximize)
            {
                rdFPrimeOfT = -System.Math.Abs(rdFPrimeOfT);
            }

            double dTestDotPoint = vTestDotPoint.x*vTestDotPoint.x + vTestDotPoint.y*vTestDotPoint.y + vTestDotPoint.z*vTestDotPoint.z;
            // Each division by 10 shrinks a squared length by 100, so multiplying by 100^k
            // restores model units before comparing with the tolerance. A point within tolerance
            // counts as found for Minimize but is an error for Maximize.
            if (dTestDotPoint * System.Math.Pow(100.0, m_iScaledTimes) < this.m_dSquaredTol)
            {
                if (m_eSolverOperation == IwSolverOperationType.Maximize)
                {
                    return (IwStatus.Error);
                }
                rbFoundAnswer = true;
                return (IwStatus.Success);
            }

            // This is the squared cosine between offset and tangent; the scale factors cancel in
            // the ratio, so no correction is needed.
            if (rdFOfT*rdFOfT/(dFirstDot*dTestDotPoint) < m_dSquaredTol)
            {
                rbFoundAnswer = true;
                return (IwStatus.Success);
            }

            return (IwStatus.Success);
        }

        public void SetSquaredTolerance(double dNewSquaredTol)
        {
            m_dSquaredTol = dNewSquaredTol;
        }

        private IwFindPCExtremaEFO()
        {
        }

        private IwCurve m_crCurve;
        private IwVector3d m_crTestPt;
        private double m_dSquaredTol;
        IwSolverOperationType m_eSolverOperation;

        private bool m_bScaled;
        private int m_iScaledTimes;

        public IwVector3d m_lastPoint;
    }
}
