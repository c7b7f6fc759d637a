using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Integrates a function of one variable (an IwIntegFuncEvalObj) over an interval by
    /// Romberg's method or by Simpson's rule, both built on successive trapezoid refinements.
    /// </summary>
    public class IwIntegrator
    {
        // Most trapezoid refinements (2^(n-1) new points at step n), and the number of Romberg
        // estimates extrapolated to step size zero.
        private const int MaxSteps = 20;
        private const int RombergPoints = 5;

        private IwIntegFuncEvalObj m_pFunction;
        private double m_dTrapezoid;

        public IwIntegrator(IwIntegFuncEvalObj pFunction)
        {
            m_pFunction = pFunction;
        }

        /// <summary>
        /// Integrates from dA to dB until the relative change between refinements is below
        /// dDesiredAccuracy (or the estimate is zero); after MaxSteps refinements the last
        /// estimate is returned.
        /// </summary>
        public void IntegrateIt(double dA, double dB, IwIntegratorAlgorithmType eAlgorithm, double dDesiredAccuracy, out double rdIntegral)
        {
            if (dA == dB)
            {
                rdIntegral = 0.0;
                return;
            }
            if (eAlgorithm == IwIntegratorAlgorithmType.SimpsonsIntegration)
                rdIntegral = Simpson(dA, dB, dDesiredAccuracy);
            else
                rdIntegral = Romberg(dA, dB, dDesiredAccuracy);
        }

        private double Romberg(double dA, double dB, double dEps)
        {
            double[] s = new double[MaxSteps + 1];
            double[] h = new double[MaxSteps + 2];
            h[0] = 1.0;
            double dResult = 0.0;
            for (int j = 0; j < MaxSteps; j++)
            {
                s[j] = Trapezoid(dA, dB, j + 1);
                if (j + 1 >= RombergPoints)
                {
                    int k0 = j + 1 - RombergPoints;
                    Extrapolate(h, s, k0, RombergPoints, out dResult, out double dError);
                    if (Math.Abs(dError) <= dEps * Math.Abs(dResult) || dResult == 0.0 && dError == 0.0)
                        return dResult;
                }
                else
                {
                    dResult = s[j];
                }
                // The error of the trapezoid rule goes with h^2, so the estimates are extrapolated
                // in h^2, which quarters at each refinement.
                h[j + 1] = 0.25 * h[j];
            }
            return dResult;
        }

        private double Simpson(double dA, double dB, double dEps)
        {
            double dOldS = double.NaN;
            double dOldT = 0.0;
            double dS = 0.0;
            for (int j = 1; j <= MaxSteps; j++)
            {
                double dT = Trapezoid(dA, dB, j);
                dS = (4.0 * dT - dOldT) / 3.0;
                // The first few refinements are always made, so that a function sampled at zeros
                // is not taken as converged.
                if (j > 5 && (Math.Abs(dS - dOldS) < dEps * Math.Abs(dOldS) || dS == 0.0 && dOldS == 0.0))
                    return dS;
                dOldS = dS;
                dOldT = dT;
            }
            return dS;
        }

        /// <summary>
        /// n-th refinement of the trapezoid rule: n = 1 uses the two ends, each later call adds
        /// the midpoints of the previous panels to the running estimate.
        /// </summary>
        private double Trapezoid(double dA, double dB, int n)
        {
            if (n == 1)
            {
                m_pFunction.Evaluate(dA, out double fa);
                m_pFunction.Evaluate(dB, out double fb);
                m_dTrapezoid = 0.5 * (dB - dA) * (fa + fb);
                return m_dTrapezoid;
            }
            int lNewPoints = 1 << (n - 2);
            double dDelta = (dB - dA) / lNewPoints;
            double x = dA + 0.5 * dDelta;
            double dSum = 0.0;
            for (int i = 0; i < lNewPoints; i++, x += dDelta)
            {
                m_pFunction.Evaluate(x, out double f);
                dSum += f;
            }
            m_dTrapezoid = 0.5 * (m_dTrapezoid + (dB - dA) * dSum / lNewPoints);
            return m_dTrapezoid;
        }

        /// <summary>
        /// Neville's polynomial extrapolation of the points (h[k0+i], s[k0+i]) to h = 0, with the
        /// last correction as the error estimate.
        /// </summary>
        private static void Extrapolate(double[] h, double[] s, int k0, int n, out double rdValue, out double rdError)
        {
            double[] c = new double[n];
            double[] d = new double[n];
            int ns = 0;
            double dif = Math.Abs(h[k0]);
            for (int i = 0; i < n; i++)
            {
                double dift = Math.Abs(h[k0 + i]);
                if (dift < dif)
                {
                    ns = i;
                    dif = dift;
                }
                c[i] = s[k0 + i];
                d[i] = s[k0 + i];
            }
            rdValue = s[k0 + ns--];
            rdError = 0.0;
            for (int m = 1; m < n; m++)
            {
                for (int i = 0; i < n - m; i++)
                {
                    double ho = h[k0 + i];
                    double hp = h[k0 + i + m];
                    double w = c[i + 1] - d[i];
                    double den = ho - hp;
                    den = w / den;
                    d[i] = hp * den;
                    c[i] = ho * den;
                }
                rdError = (2 * (ns + 1) < (n - m)) ? c[ns + 1] : d[ns--];
                rdValue += rdError;
            }
        }
    }
}
