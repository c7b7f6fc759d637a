using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Integrates a system of ordinary differential equations (an IwODEIntegFuncEvalObj) with
    /// adaptive fifth-order Runge-Kutta steps (Cash-Karp embedded pair), the step size being
    /// controlled by the error estimate of each step.
    /// </summary>
    public class IwODEIntegrator
    {
        private IwODEIntegFuncEvalObj m_pFunction;
        private int m_lMaxSteps;
        private double m_dTiny;

        /// <param name="pFunction">The right-hand side.</param>
        /// <param name="lMaxSteps">Most steps one integration may take.</param>
        /// <param name="dTiny">Smallest error scale, added so a zero scale does not divide by 0.</param>
        public IwODEIntegrator(IwODEIntegFuncEvalObj pFunction, int lMaxSteps = 10000, double dTiny = 1.0e-30)
        {
            m_pFunction = pFunction;
            m_lMaxSteps = lMaxSteps;
            m_dTiny = dTiny;
        }

        /// <summary>
        /// Integrates from dX1 to dX2. rYValues holds the start values (one per equation, from
        /// index 0) and receives the end values. A step is accepted when every error, divided by
        /// the scale of its equation in crErrorScale, is at most dEps; the first step tried is dH1
        /// and no step may be smaller than dHMin (0 for no limit). Throws when a step underflows
        /// or when lMaxSteps steps do not reach dX2.
        /// </summary>
        public void RungeKuttaODEIntegrate(IwTArray<double> rYValues, double dX1, double dX2, double dEps, double dH1, double dHMin,
            out int rlNumGoodSteps, out int rlNumBadSteps, IwTArray<double> crErrorScale)
        {
            int n = rYValues.Size;
            rlNumGoodSteps = 0;
            rlNumBadSteps = 0;
            // The right-hand side is indexed from 1, so the working arrays carry an unused slot 0.
            IwTArray<double> y = new IwTArray<double>(n + 1, n + 1);
            IwTArray<double> dydx = new IwTArray<double>(n + 1, n + 1);
            double[] yscal = new double[n + 1];
            for (int i = 0; i < n; i++)
                y[i + 1] = rYValues[i];
            double x = dX1;
            double h = Math.Abs(dH1) * Math.Sign(dX2 - dX1);
            if (h == 0.0)
                h = dX2 - dX1;
            for (int nstp = 0; nstp < m_lMaxSteps; nstp++)
            {
                m_pFunction.Evaluate(x, y, dydx);
                for (int i = 1; i <= n; i++)
                    yscal[i] = Math.Abs(crErrorScale[i - 1]) + m_dTiny;
                if ((x + h - dX2) * (x + h - dX1) > 0.0)
                    h = dX2 - x;
                QualityStep(y, dydx, ref x, h, dEps, yscal, out double hdid, out double hnext);
                if (hdid == h)
                    rlNumGoodSteps++;
                else
                    rlNumBadSteps++;
                if ((x - dX2) * (dX2 - dX1) >= 0.0)
                {
                    for (int i = 0; i < n; i++)
                        rYValues[i] = y[i + 1];
                    return;
                }
                if (Math.Abs(hnext) <= dHMin)
                    throw new InvalidOperationException("IwODEIntegrator: step size below the minimum.");
                h = hnext;
            }
            throw new InvalidOperationException("IwODEIntegrator: too many steps.");
        }

        /// <summary>
        /// One accepted step from x: tries h, shrinking it until the scaled error is at most dEps,
        /// and proposes the next step size.
        /// </summary>
        private void QualityStep(IwTArray<double> y, IwTArray<double> dydx, ref double x, double htry, double dEps, double[] yscal,
            out double rdHDid, out double rdHNext)
        {
            const double SAFETY = 0.9, PGROW = -0.2, PSHRNK = -0.25, ERRCON = 1.89e-4;
            int n = y.Size - 1;
            IwTArray<double> ytemp = new IwTArray<double>(n + 1, n + 1);
            double[] yerr = new double[n + 1];
            double h = htry;
            double errmax;
            while (true)
            {
                CashKarpStep(y, dydx, x, h, ytemp, yerr);
                errmax = 0.0;
                for (int i = 1; i <= n; i++)
                    errmax = Math.Max(errmax, Math.Abs(yerr[i] / yscal[i]));
                errmax /= dEps;
                if (errmax <= 1.0)
                    break;
                double htemp = SAFETY * h * Math.Pow(errmax, PSHRNK);
                h = h >= 0.0 ? Math.Max(htemp, 0.1 * h) : Math.Min(htemp, 0.1 * h);
                if (x + h == x)
                    throw new InvalidOperationException("IwODEIntegrator: step size underflow.");
            }
            rdHNext = errmax > ERRCON ? SAFETY * h * Math.Pow(errmax, PGROW) : 5.0 * h;
            x += (rdHDid = h);
            for (int i = 1; i <= n; i++)
                y[i] = ytemp[i];
        }

        /// <summary>
        /// Cash-Karp Runge-Kutta step of size h: the fifth-order result in yout and the difference
        /// to the embedded fourth-order one in yerr.
        /// </summary>
        private void CashKarpStep(IwTArray<double> y, IwTArray<double> dydx, double x, double h, IwTArray<double> yout, double[] yerr)
        {
            const double a2 = 0.2, a3 = 0.3, a4 = 0.6, a5 = 1.0, a6 = 0.875,
                b21 = 0.2, b31 = 3.0 / 40.0, b32 = 9.0 / 40.0, b41 = 0.3, b42 = -0.9, b43 = 1.2,
                b51 = -11.0 / 54.0, b52 = 2.5, b53 = -70.0 / 27.0, b54 = 35.0 / 27.0,
                b61 = 1631.0 / 55296.0, b62 = 175.0 / 512.0, b63 = 575.0 / 13824.0, b64 = 44275.0 / 110592.0, b65 = 253.0 / 4096.0,
                c1 = 37.0 / 378.0, c3 = 250.0 / 621.0, c4 = 125.0 / 594.0, c6 = 512.0 / 1771.0,
                dc5 = -277.0 / 14336.0;
            const double dc1 = c1 - 2825.0 / 27648.0, dc3 = c3 - 18575.0 / 48384.0, dc4 = c4 - 13525.0 / 55296.0, dc6 = c6 - 0.25;
            int n = y.Size - 1;
            IwTArray<double> ak2 = new IwTArray<double>(n + 1, n + 1), ak3 = new IwTArray<double>(n + 1, n + 1),
                ak4 = new IwTArray<double>(n + 1, n + 1), ak5 = new IwTArray<double>(n + 1, n + 1),
                ak6 = new IwTArray<double>(n + 1, n + 1), ytemp = new IwTArray<double>(n + 1, n + 1);
            for (int i = 1; i <= n; i++)
                ytemp[i] = y[i] + b21 * h * dydx[i];
            m_pFunction.Evaluate(x + a2 * h, ytemp, ak2);
            for (int i = 1; i <= n; i++)
                ytemp[i] = y[i] + h * (b31 * dydx[i] + b32 * ak2[i]);
            m_pFunction.Evaluate(x + a3 * h, ytemp, ak3);
            for (int i = 1; i <= n; i++)
                ytemp[i] = y[i] + h * (b41 * dydx[i] + b42 * ak2[i] + b43 * ak3[i]);
            m_pFunction.Evaluate(x + a4 * h, ytemp, ak4);
            for (int i = 1; i <= n; i++)
                ytemp[i] = y[i] + h * (b51 * dydx[i] + b52 * ak2[i] + b53 * ak3[i] + b54 * ak4[i]);
            m_pFunction.Evaluate(x + a5 * h, ytemp, ak5);
            for (int i = 1; i <= n; i++)
                ytemp[i] = y[i] + h * (b61 * dydx[i] + b62 * ak2[i] + b63 * ak3[i] + b64 * ak4[i] + b65 * ak5[i]);
            m_pFunction.Evaluate(x + a6 * h, ytemp, ak6);
            for (int i = 1; i <= n; i++)
            {
                yout[i] = y[i] + h * (c1 * dydx[i] + c3 * ak3[i] + c4 * ak4[i] + c6 * ak6[i]);
                yerr[i] = h * (dc1 * dydx[i] + dc3 * ak3[i] + dc4 * ak4[i] + dc5 * ak5[i] + dc6 * ak6[i]);
            }
        }
    }
}
