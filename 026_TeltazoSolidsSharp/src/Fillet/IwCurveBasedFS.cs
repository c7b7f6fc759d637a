/*
 * Evaluates a base curve for fillet solving at any parameter, extending the curve past its natural
 * interval when needed. m_pOriginal must be non-null before the first evaluation.
 * EvaluateBaseCurve prefers m_pExtended. When the parameter falls outside the curve's interval, it
 * builds an extended B-spline and stores it in m_pExtended, so later calls reuse it.
 */
using System;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Fillet
{
    public abstract class IwCurveBasedFS : IwFilletSolver
    {
        public IwCurve m_pOriginal;
        /// <summary>
        /// Built on demand; once non-null it replaces m_pOriginal for every evaluation.
        /// </summary>
        public IwBSplineCurve m_pExtended;

        public IwCurveBasedFS(double dApproximationTol, double dAngleTolerance, double dTangencyTolerance)
            : base(dApproximationTol, dAngleTolerance, dTangencyTolerance)
        {
            this.m_pOriginal = null;
            this.m_pExtended = null;
        }

        public virtual void EvaluateBaseCurve(double dParameter, int lNumDerivatives, IwVector3d[] aPointAndDerivatives)
        {
            IwCurve pCurve = this.m_pOriginal;
            if (this.m_pExtended != null)
            {
                pCurve = this.m_pExtended;
            }

            IwExtent1d r1dInterval = pCurve.NaturalInterval;
            if (!r1dInterval.ContainsValue(dParameter))
            {
                // Tolerance scaled by the interval's size. For [0, 10] it is 1.1e-11, so a
                // parameter of -5e-12 snaps to 0 instead of causing an extension.
                Double dTol = (1.0e-12 * (1.0 + Math.Abs(r1dInterval.Min) + Math.Abs(r1dInterval.Max)));
                if (dParameter < r1dInterval.Min)
                {
                    if ((dParameter + dTol) > r1dInterval.Min)
                    {
                        dParameter = r1dInterval.Min;
                    }
                }
                if (dParameter > r1dInterval.Max)
                {
                    if ((dParameter - dTol) < r1dInterval.Max)
                    {
                        dParameter = r1dInterval.Max;
                    }
                }

                if (!r1dInterval.ContainsValue(dParameter))
                {
                    // Lines are converted to NURBS so they can take the B-spline extension path.
                    if (pCurve is IwLine)
                    {
                        pCurve = (pCurve as IwLine).GetNURBS(false);
                    }
                    if (pCurve is IwBSplineCurve)
                    {
                        IwBSplineCurve pExtended;
                        // Extends with G1 continuity far enough to cover dParameter.
                        pCurve.CreateExtendedCurve(dParameter, IwContinuityType.GeometricContinuity1, out pExtended, false);
                        this.m_pExtended = pExtended;
                        pCurve = pExtended;
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
            }

            // Evaluates at the parameter, which may have been snapped to an endpoint.
            pCurve.Evaluate(dParameter, lNumDerivatives, true, aPointAndDerivatives);
        }

        public override void GetName(string pcMyName)
        {
            pcMyName = "IwCurveBasedFS";
        }

        public IwCurve GetOriginalCurve() { return this.m_pOriginal; }

        public override IwFilletSolverType SolverType
        {
            get { return IwFilletSolverType.CurveBased; }
        }
    }
}
