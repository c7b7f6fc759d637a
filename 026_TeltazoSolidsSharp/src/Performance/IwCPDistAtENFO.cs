/*
 * Supplies a four-unknown residual system to an equation solver that seeks the curve parameter u
 * where the squared distance to a fixed point equals a target. Besides u, there is one slack per
 * axis that stands for that axis's squared offset. Three residuals tie each slack to its axis, and
 * the fourth makes the slacks sum to the target. Init must run on the calling thread before
 * Evaluate, because each thread has its own instance.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwCPDistAtENFO : IwEvalNFunctionsObject
    {
        /// <summary>
        /// ThreadStatic makes each thread lazily create its own instance, so solves on different
        /// threads do not share a curve and point.
        /// </summary>
        [ThreadStatic()]
        private static IwCPDistAtENFO smt_cpDistAtENFO;

        public static IwCPDistAtENFO Instance
        {
            get
            {
                if (smt_cpDistAtENFO == null)
                {
                    smt_cpDistAtENFO = new IwCPDistAtENFO();
                }
                return smt_cpDistAtENFO;
            }
        }

        public static void Init(IwCurve crCurve, IwVector3d crPoint, double dTargetDistanceSq, double dSquaredTolerance) 
        {
            Instance.m_crCurve = crCurve;
            smt_cpDistAtENFO.m_crPoint = crPoint;
            smt_cpDistAtENFO.m_dTargetDistanceSq = dTargetDistanceSq;
            smt_cpDistAtENFO.m_dSquaredTol = dSquaredTolerance;
        }

        public static void Terminate()
        {
            smt_cpDistAtENFO.m_crCurve = null;
        }

        public override bool Evaluate(IwTArray<double> crX, 
                                      IwTArray<double> rF, 
                                      IwMatrix pOptJacobian,
                                      out bool rbFoundAnswer)
        {
            IwAssert.IsTrue(crX.Size == 4);
            IwAssert.IsTrue(rF.Size == 4);

            if (pOptJacobian != null)
            {
                IwAssert.IsTrue(pOptJacobian.NumberRows == 4);
                IwAssert.IsTrue(pOptJacobian.NumberColumns == 4);
            }

            rbFoundAnswer = false;

            bool bDoJacobian = (pOptJacobian != null);

            m_crCurve.Evaluate(crX[0], 1, true, m_x);
            // A near-zero tangent would zero the u column of the Jacobian, so the call returns
            // true before rF is written.
            if (m_x[1].LengthSquared() < 1e-12)  // very special case...
            {
                return (true);
            }

            IwVector3d a_xPt = m_x[0] - m_crPoint;

            // Rows 0–2 hold 2·C_i'·(C_i − Q_i) for u and −1 for that axis's slack; row 3 is the
            // constant slack-sum row.
            if (bDoJacobian)
            {
                pOptJacobian[0, 0] = 2.0 * m_x[1].x * (m_x[0].x - m_crPoint.x);  // w.r.t. crX[0]=u
                pOptJacobian[0, 1] = -1.0;  // w.r.t. crX[1]
                pOptJacobian[0, 2] = 0.0;
                pOptJacobian[0, 3] = 0.0;
                pOptJacobian[1, 0] = 2.0 * m_x[1].y * (m_x[0].y - m_crPoint.y);  // w.r.t. crX[0]=u
                pOptJacobian[1, 1] = 0.0;
                pOptJacobian[1, 2] = -1.0;  // w.r.t. crX[2]
                pOptJacobian[1, 3] = 0.0;
                pOptJacobian[2, 0] = 2.0 * m_x[1].z * (m_x[0].z - m_crPoint.z);  // w.r.t. crX[0]=u
                pOptJacobian[2, 1] = 0.0;
                pOptJacobian[2, 2] = 0.0;
                pOptJacobian[2, 3] = -1.0;  // w.r.t. crX[3]
                pOptJacobian[3, 0] = 0.0;
                pOptJacobian[3, 1] = 1.0;   // w.r.t. crX[1]
                pOptJacobian[3, 2] = 1.0;   // w.r.t. crX[2]
                pOptJacobian[3, 3] = 1.0;   // w.r.t. crX[3]
            }

            // Example: curve point (3,4,0), fixed point at the origin, target 25 and slacks
            // (9,16,0) give rF = (0,0,0,0).
            IwVector3d dC = a_xPt.Multiply(a_xPt);

            rF[0] = dC.x - crX[1];
            rF[1] = dC.y - crX[2];
            rF[2] = dC.z - crX[3];
            rF[3] = crX[1] + crX[2] + crX[3] - m_dTargetDistanceSq;

            return (false);
        }

        private IwVector3d[] m_x = new IwVector3d[4];

        private IwCPDistAtENFO()
        {
        }

        private IwCurve m_crCurve;
        private IwVector3d m_crPoint;
        private double m_dTargetDistanceSq;
        private double m_dSquaredTol;
    }
}
