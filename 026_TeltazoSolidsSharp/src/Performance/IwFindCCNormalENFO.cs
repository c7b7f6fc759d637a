/*
 * Supplies two residuals, and optionally their Jacobian, that a solver drives to zero over a
 * parameter pair: u on the first curve and v on the second. Init fills the calling thread's
 * instance with the curves, squared tolerances, operation type and optional direction vectors, and
 * resets the call counter. Evaluate evaluates both curves, may push coincident points apart, then
 * builds the residual pair chosen by the operation type. Terminate clears only the curve
 * references.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwFindCCNormalENFO : IwEvalNFunctionsObject
    {
        [ThreadStatic()]
        private static IwFindCCNormalENFO smt_instance;

        public static IwFindCCNormalENFO Instance
        {
            get
            {
                if (smt_instance == null)
                {
                    smt_instance = new IwFindCCNormalENFO();
                }
                return smt_instance;
            }
        }

        public static void Init(IwCurve crCurve1, IwCurve crCurve2,
                                double dSquaredTolerance, double dSquaredAtDistance,
                                IwSolverOperationType eSolverOperation,
                                IwVector3d[] cpOptVectors)
        {
            Instance.m_crCurve1 = crCurve1;
            Instance.m_crCurve2 = crCurve2;
            Instance.m_dSquaredTol = dSquaredTolerance;
            Instance.m_dSquaredAtDist = dSquaredAtDistance;
            Instance.m_eSolverOperation = eSolverOperation;
            Instance.m_cpOptVectors = cpOptVectors;
            Instance.m_iEvaluatedCount = 0;
            Instance.m_bOnConverged = false;
        }

        public static void Terminate()
        {
            smt_instance.m_crCurve1 = null;
            smt_instance.m_crCurve2 = null;
        }

        public override bool Evaluate(IwTArray<double> crX,
                                      IwTArray<double> rF,
                                      IwMatrix pOptJacobian,
                                      out bool rbFoundAnswer)
        {
            IwAssert.IsTrue(crX.Size == 2);
            IwAssert.IsTrue(rF.Size == 2);
            m_iEvaluatedCount++;

            if (pOptJacobian != null)
            {
                IwAssert.IsTrue(pOptJacobian.NumberRows == 2);
                IwAssert.IsTrue(pOptJacobian.NumberColumns == 2);
            }

            rbFoundAnswer = false;

            bool bDoJacobian = (pOptJacobian != null);

            // Slots 0–2 of m_wc (curve 1) and m_td (curve 2) hold the point, first derivative and
            // second derivative.
            m_crCurve1.Evaluate(crX[0], 2, true, m_wc);
            // A near-zero tangent on either curve returns true before rF is written, since every
            // residual below is built from these tangents.
            if (m_wc[1].LengthSquared() < 1e-24)  // very special case.
            {
                return (true);
            }
            m_crCurve2.Evaluate(crX[1], 2, true, m_td);
            if (m_td[1].LengthSquared() < 1e-24)  // very special case.
            {
                return (true);
            }

            IwVector3d wd = m_wc[0] - m_td[0];

            // On the first call, or on any call after this check has fired, near-coincident points
            // are pushed apart. wd gains a unit vector from curve 1's index-2 geometric
            // derivative, or curve 2's if that is near zero, signed to agree with wd; if both are
            // near zero, wd is left as is. Given-distance and projected-tangency skip this, the
            // directed branches recompute wd, and the pivot branch never reads it.
            if (m_iEvaluatedCount == 1 || m_bOnConverged)
            {
                if ((wd.LengthSquared() < m_dSquaredTol) && 
                    (m_eSolverOperation != IwSolverOperationType.AtGivenDistance) &&
                    (m_eSolverOperation != IwSolverOperationType.ProjectedTangency))
                {
                    m_bOnConverged = true;

                    IwVector3d absTan = new IwVector3d(0.0, 0.0, 0.0);

                    // IwVector3d is a struct, so absTan keeps its own copy after the borrowed
                    // array is handed back in finally.
                    IwVector3d[] wc_p = IwVector3d.GetLittleVector3dArray();
                    try
                    {
                        m_crCurve1.EvaluateGeometric(crX[0], 2, true, wc_p);

                        if (wc_p[2].LengthSquared() > 1e-24)
                        {
                            wc_p[2].Unitize();
                            absTan = wc_p[2];
                        }
                        else
                        {
                            m_crCurve2.EvaluateGeometric(crX[1], 2, true, wc_p);
                            if (wc_p[2].LengthSquared() > 1e-24)
                            {
                                wc_p[2].Unitize();
                                absTan = wc_p[2];
                            }
                        }

                        if (absTan.Dot(wd) >= 0.0)
                        {
                            wd = m_wc[0] + absTan - m_td[0];
                        }
                        else
                        {
                            wd = m_wc[0] - absTan - m_td[0];
                        }
                    }
                    finally
                    {
                        IwVector3d.RecycleLittleVector3dArray(wc_p);
                    }
                }
            }

            IwSolverOperationType eOperation = m_eSolverOperation;
            switch(eOperation)
            {
                case (IwSolverOperationType.ProjectedTangency):
                {
                    if (m_cpOptVectors == null)
                    {
                        IwAssert.Fails();
                    }

                    IwVector3d vLine = m_cpOptVectors[0];

                    // find the projections.
                    IwVector3d vProjWC1 = vLine * m_wc[1] * vLine;
                    IwVector3d vProjWC2 = vLine * m_wc[2] * vLine;

                    IwVector3d vProjTD1 = vLine * m_td[1] * vLine;
                    IwVector3d vProjTD2 = vLine * m_td[2] * vLine;

                    IwVector3d vProjDiff = vLine * wd * vLine;

                    // Coincident projected points return true with no answer found and rF
                    // unwritten.
                    if (vProjDiff.LengthSquared() < m_dSquaredTol)
                    {
                        rbFoundAnswer = false;
                        return (true);
                    }

                    IwVector3d vZero = new IwVector3d(0.0, 0.0, 0.0);
                    // Each residual is the squared length of a projected tangent crossed with the
                    // projected separation, which is zero when that tangent is parallel to it.
                    IwVector3d b_PWxPTD = vProjWC1 * vProjDiff;
                    IwVector3d b_QWBPTD = vProjTD1 * vProjDiff;

                    // The trailing arguments are the derivatives of the two cross factors. With
                    // respect to u the separation changes by curve 1's projected tangent, with
                    // respect to v by minus curve 2's, and each tangent depends only on its own
                    // parameter.
                    IwVector3d dB_PWxPTD = vProjWC1.DerivativeOfCrossProduct(vProjDiff, vProjWC2, vProjWC1);
                    IwVector3d dC_PWxPTD = vProjWC1.DerivativeOfCrossProduct(vProjDiff, vZero, -vProjTD1);
                    IwVector3d dB_QWBPTD = vProjTD1.DerivativeOfCrossProduct(vProjDiff, vZero, vProjWC1);
                    IwVector3d dC_QWBPTD = vProjTD1.DerivativeOfCrossProduct(vProjDiff, vProjTD2, -vProjTD1);

                    if (bDoJacobian)
                    {
                        // Derivatives of rF[0] w.r.t. crX
                        pOptJacobian[0, 0] = 2.0 * b_PWxPTD.Dot(dB_PWxPTD);
                        pOptJacobian[0, 1] = 2.0 * b_PWxPTD.Dot(dC_PWxPTD);
                        // Derivatives of rF[1] w.r.t. crX
                        pOptJacobian[1, 0] = 2.0 * b_QWBPTD.Dot(dB_QWBPTD);
                        pOptJacobian[1, 1] = 2.0 * b_QWBPTD.Dot(dC_QWBPTD);
                    }

                    rF[0] = b_PWxPTD.Dot(b_PWxPTD);
                    rF[1] = b_QWBPTD.Dot(b_QWBPTD);
                }
                break;
                case (IwSolverOperationType.ProjectedMinimize):
                case (IwSolverOperationType.ProjectedMaximize):
                {
                    if (m_cpOptVectors == null)
                    {
                        IwAssert.Fails();
                    }

                    IwVector3d vLine = m_cpOptVectors[0];

                    // Applies the default branch's conditions to tangents and separation projected
                    // into the plane normal to vLine; maximize uses the same formulas as minimize.
                    IwVector3d WXp = vLine * m_wc[1] * vLine;
                    IwVector3d WXpp = vLine * m_wc[2] * vLine;

                    IwVector3d WYp = vLine * m_td[1] * vLine;
                    IwVector3d WYpp = vLine * m_td[2] * vLine;

                    IwVector3d dL = vLine * wd * vLine;

                    if (bDoJacobian)
                    {
                        pOptJacobian[0, 0] = WXpp.Dot(dL) + WXp.Dot(WXp);
                        pOptJacobian[0, 1] = -WXp.Dot(WYp);
                        // This holds because rF[0] = W'·dL gains −W'·Y' with respect to v (dL
                        // loses Y'), while rF[1] = Y'·dL gains Y'·W' with respect to u.
                        pOptJacobian[1, 0] = -pOptJacobian[0, 1];
                        pOptJacobian[1, 1] = WYpp.Dot(dL) - WYp.Dot(WYp);
                    }
                    rF[0] = WXp.Dot(dL);
                    rF[1] = WYp.Dot(dL);

                    if (dL.LengthSquared() < m_dSquaredTol)
                    {
                        rbFoundAnswer = true;
                        return (false);
                    }

                    // Are the tangents already pretty much perpendicular to L.
                    double dCosWTheta1 = rF[0]*rF[0]/dL.LengthSquared();
                    double dCosWTheta2 = rF[1]*rF[1]/dL.LengthSquared();
                    // Each ratio is divided only by |dL|², so it is a squared cosine times that
                    // tangent's squared length; both must fall below the squared tolerance to
                    // accept.
                    if (dCosWTheta1 < m_dSquaredTol && dCosWTheta2 < m_dSquaredTol)
                    {
                        rbFoundAnswer = true;
                        return (false);
                    }
                }
                break;
                case (IwSolverOperationType.SignedDirectedMinimize):
                case (IwSolverOperationType.DirectedMinimize):
                case (IwSolverOperationType.DirectedMaximize):
                {
                    if (m_cpOptVectors == null)
                    {
                        IwAssert.Fails();
                    }

                    wd = m_wc[0] - m_td[0];

                    // Here n = v1 × v0 is built from the two optional vectors. rF[0] = (C1' ×
                    // v0)·C2' vanishes when curve 2's tangent lies in the plane of curve 1's
                    // tangent and v0, and rF[1] vanishes when the separation is perpendicular to
                    // n. All three directed operations share these formulas.
                    IwVector3d n = m_cpOptVectors[1] * m_cpOptVectors[0];
                    IwVector3d wdxwdp = m_wc[1] * m_cpOptVectors[0];

                    if (bDoJacobian)
                    {
                        IwVector3d wddxwddp = new IwVector3d(0.0, 0.0, 0.0);

                        // Passing zero as the derivative of the constant v0 yields C1'' × v0, the
                        // u-derivative of the first cross factor.
                        IwVector3d dc_wddxwddp = m_wc[1].DerivativeOfCrossProduct(m_cpOptVectors[0], m_wc[2], wddxwddp);

                        pOptJacobian[0, 0] = dc_wddxwddp.Dot(m_td[1]);
                        pOptJacobian[0, 1] = wdxwdp.Dot(m_td[2]);
                        pOptJacobian[1, 0] = m_wc[1].Dot(n);
                        pOptJacobian[1, 1] = -m_td[1].Dot(n);
                    }

                    rF[0] = wdxwdp.Dot(m_td[1]);
                    rF[1] = wd.Dot(n);
                }
                break;
                case (IwSolverOperationType.AtGivenDistance):
                {
                    // dSign is −1 when C1'·(C1 − C2) and C2'·(C2 − C1) have opposite signs.
                    double dSign = 1.0;

                    IwVector3d dTW = m_td[0] - m_wc[0];
                    if (m_wc[1].Dot(wd) * m_td[1].Dot(dTW) < 0.0)
                    {
                        dSign = -1.0;
                    }

                    // dWu and dTv are unitized copies, so m_wc[1] and m_td[1] keep their full
                    // length for the Jacobian.
                    IwVector3d dWu = m_wc[1];
                    dWu.Unitize();
                    IwVector3d dTv = m_td[1];
                    dTv.Unitize();

                    IwVector3d wd_Q = m_wc[1].UnitizedDerivative(m_wc[2]);
                    IwVector3d td_Q = m_td[1].UnitizedDerivative(m_td[2]);

                    if (bDoJacobian)
                    {
                        pOptJacobian[0, 0] = wd_Q.Dot(wd) + dWu.Dot(m_wc[1]) + dSign*dTv.Dot(m_wc[1]);
                        pOptJacobian[0, 1] = -(dWu.Dot(m_td[1]) + dSign*td_Q.Dot(dTW) + dSign*dTv.Dot(m_td[1]));
                        pOptJacobian[1, 0] = 2.0 * (m_wc[1].Dot(wd));
                        pOptJacobian[1, 1] = -2.0 * (m_td[1].Dot(wd));
                    }

                    double dPx = dWu.Dot(wd);
                    double dPy = dTv.Dot(dTW);
                    double dPz = wd.Dot(wd);
                    rF[0] = dWu.Dot(wd) - (dSign * dTv.Dot(dTW));
                    rF[1] = wd.Dot(wd) - m_dSquaredAtDist;

                    IwVector3d vIntrnl = dWu * dTv;
                    // Nearly parallel unit tangents (cross product squared below 1e-12) shift both
                    // residuals by 1, so such a pair does not read as a root.
                    if (vIntrnl.LengthSquared() < 1e-12)
                    {
                        rF[0] += 1.0;
                        rF[1] += 1.0;
                    }
                }
                break;
                case (IwSolverOperationType.SignedPivotMinimize):
                {
                    // Vector 0 serves as the projection normal, and vector 1 as a pivot point
                    // subtracted from both curve points before projecting.
                    IwVector3d w_d = m_cpOptVectors[1];
                    IwVector3d w_n = m_cpOptVectors[0];

                    IwVector3d WXp = w_n * m_wc[1] * w_n;
                    IwVector3d WXpp = w_n * m_wc[2] * w_n;

                    IwVector3d WYp = w_n * m_td[1] * w_n;
                    IwVector3d WYpp = w_n * m_td[2] * w_n;

                    IwVector3d w1 = WXp;
                    w1.Unitize();

                    IwVector3d w2 = WYp;
                    w2.Unitize();

                    IwVector3d wdPivot = w_n * (m_wc[0] - w_d) * w_n;
                    IwVector3d td = w_n * (m_td[0] - w_d) * w_n;

                    double dSign = 1.0;
                    if (WXp.Dot(wdPivot) * WYp.Dot(td) < 0.0)
                    {
                        dSign = -1.0;
                    }

                    IwVector3d wd_Q = WXp.UnitizedDerivative(WXpp);
                    IwVector3d td_Q = WYp.UnitizedDerivative(WYpp);

                    if (bDoJacobian)
                    {
                        pOptJacobian[0, 0] = 2.0 * (wdPivot.Dot(WXp));
                        pOptJacobian[0, 1] = -2.0 * (td.Dot(WYp));
                        pOptJacobian[1, 0] = WXp.Dot(w1) + wdPivot.Dot(wd_Q);
                        pOptJacobian[1, 1] = -1.0 * dSign * (WYp.Dot(w2) + td.Dot(td_Q));
                    }

                    // rF[0] is zero when both projected points lie equally far from the pivot;
                    // rF[1] is zero when their projected offsets, measured along each curve's unit
                    // projected tangent, match under dSign.
                    rF[0] = wdPivot.Dot(wdPivot) - td.Dot(td);
                    rF[1] = wdPivot.Dot(w1) - dSign * td.Dot(w2);
                }
                break;
                default:
                {
                    if (bDoJacobian)
                    {
                        // rF = (C1'·wd, C2'·wd) is zero where the separation is perpendicular to
                        // both tangents, a stationary distance between the curves. The Jacobian is
                        // its exact u,v derivative, with J10 = −J01 because both reduce to
                        // ∓C1'·C2'.
                        pOptJacobian[0, 0] = m_wc[2].Dot(wd) + m_wc[1].Dot(m_wc[1]);
                        pOptJacobian[0, 1] = -m_wc[1].Dot(m_td[1]);
                        pOptJacobian[1, 0] = -pOptJacobian[0, 1];
                        pOptJacobian[1, 1] = m_td[2].Dot(wd) - m_td[1].Dot(m_td[1]);
                    }

                    rF[0] = m_wc[1].Dot(wd);
                    rF[1] = m_td[1].Dot(wd);

                    // An answer is found when the points are within tolerance, or when both ratios
                    // below fall under the squared tolerance. For example, wd = (1,0,0) and C1' =
                    // (0.001,1,0) give a first ratio of 1e-6, under a tolerance of 1e-4.
                    if (wd.LengthSquared() < m_dSquaredTol)
                    {
                        rbFoundAnswer = true;
                        return (false);
                    }

                    // Are the tangents already pretty much perpendicular to goal
                    double dCosTheta1 = rF[0]*rF[0]/wd.LengthSquared();
                    double dCosTheta2 = rF[1]*rF[1]/wd.LengthSquared();
                    if (dCosTheta1 < m_dSquaredTol && dCosTheta2 < m_dSquaredTol)
                    {
                        rbFoundAnswer = true;
                        return (false);
                    }
                }
                break;
            }

            return (false);
        }

        private IwVector3d[] m_wc = new IwVector3d[4];
        private IwVector3d[] m_td = new IwVector3d[4];

        private IwFindCCNormalENFO()
        {
        }

        private IwCurve m_crCurve1;
        private IwCurve m_crCurve2;

        private double m_dSquaredTol;
        private double m_dSquaredAtDist;

        private IwSolverOperationType m_eSolverOperation;

        /// <summary>
        /// Optional direction vectors: the projected operations read index 0, and the directed and
        /// pivot operations read indices 0 and 1.
        /// </summary>
        private IwVector3d[] m_cpOptVectors;

        private int m_iEvaluatedCount;
        /// <summary>
        /// Set once coincident points are detected, so the push-apart check runs on every later
        /// call until Init clears it.
        /// </summary>
        private bool m_bOnConverged;
    }
}
