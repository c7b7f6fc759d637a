using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
	/// <summary>
	/// Local solver of one variable over an interval: a root of f by Newton steps, kept inside
	/// a bracket by bisection once the sign of f has changed (IwLocalSolverAlgorithmType.Newton
	/// or Bisection), or an extremum of f by Brent's parabolic/golden-section search
	/// (BrentMinimize, BrentMaximize).
	/// </summary>
	public class IwLocalSolve1d
	{
		#region Data

		private IwEvalFunctionObject m_pFunction;
		private IwExtent1d m_sInterval;
		private bool m_bPeriodic;
		private IwLocalSolverAlgorithmType m_eAlgorithm = IwLocalSolverAlgorithmType.Newton;

		/// <summary>
		/// The square of |f| below which a root counts as converged.
		/// </summary>
		private double m_dDesiredAccuracy = 1.0e-24;

		private int m_lMaximumIterations = 100;

		/// <summary>
		/// The last evaluation: t, f(t) and f'(t) at the answer.
		/// </summary>
		public IwItterationValue m_vCurr;

		/// <summary>
		/// f at the answer: how well the root was met.
		/// </summary>
		public double m_dFoundAccuracy;

		/// <summary>
		/// Why the last solve stopped (as IwLocalSolveNd).
		/// </summary>
		public IwTerminationReasonType m_eTerminationReason = IwTerminationReasonType.UnableToConverge;

		#endregion

		public IwLocalSolve1d(IwEvalFunctionObject pFunction, IwExtent1d crInterval, bool bPeriodic)
		{
			m_pFunction = pFunction;
			m_sInterval = crInterval;
			m_bPeriodic = bPeriodic;
		}

		public void SetSolutionInterval(IwExtent1d crInterval)
		{
			m_sInterval = crInterval;
		}

		public void SetSolverAlgorithm(IwLocalSolverAlgorithmType eAlgorithm)
		{
			m_eAlgorithm = eAlgorithm;
		}

		public void SetDesiredAccuracy(double dDesiredAccuracy)
		{
			m_dDesiredAccuracy = dDesiredAccuracy;
		}

		public void SetMaximumItterations(int lMaximumIterations)
		{
			m_lMaximumIterations = lMaximumIterations;
		}

		/// <summary>
		/// Solves from dGuess. dTolerance is the parameter step (relative to 1 + |t|) below which
		/// the iteration stops. rbFoundAnswer tells whether a root (or an extremum) was found;
		/// rdAnswer is the last parameter reached. Returns Error when the function does.
		/// </summary>
		public IwStatus SolveIt(double dGuess, double dTolerance, out bool rbFoundAnswer, out double rdAnswer)
		{
			m_eTerminationReason = IwTerminationReasonType.UnableToConverge;
			if (m_eAlgorithm == IwLocalSolverAlgorithmType.BrentMinimize || m_eAlgorithm == IwLocalSolverAlgorithmType.BrentMaximize)
			{
				return BrentSolve(dGuess, dTolerance, m_eAlgorithm == IwLocalSolverAlgorithmType.BrentMaximize, out rbFoundAnswer, out rdAnswer);
			}
			return RootSolve(dGuess, dTolerance, out rbFoundAnswer, out rdAnswer);
		}

		/// <summary>
		/// Moves t into the interval: wrapped by the period when periodic, else clamped.
		/// </summary>
		private double IntoInterval(double dT)
		{
			double dMin = m_sInterval.Min, dMax = m_sInterval.Max, dPeriod = dMax - dMin;
			if (m_bPeriodic && dPeriod > 0.0)
			{
				if (dT < dMin || dT > dMax)
				{
					dT = dMin + (dT - dMin) - Math.Floor((dT - dMin) / dPeriod) * dPeriod;
				}
				return dT;
			}
			return Math.Min(dMax, Math.Max(dMin, dT));
		}

		private IwStatus Eval(double dT, out bool rbFoundAnswer)
		{
			IwStatus eStatus = m_pFunction.Evaluate(dT, out double dF, out double dFPrime, out rbFoundAnswer);
			m_vCurr.m_dT = dT;
			m_vCurr.m_dFOfT = dF;
			m_vCurr.m_dFPrimeOfT = dFPrime;
			m_dFoundAccuracy = dF;
			return eStatus;
		}

		private IwStatus RootSolve(double dGuess, double dTolerance, out bool rbFoundAnswer, out double rdAnswer)
		{
			double dT = IntoInterval(dGuess);
			rdAnswer = dT;
			rbFoundAnswer = false;

			// The bracket [dLow, dHigh] holds a sign change once one has been seen.
			bool bBracketed = false;
			double dLow = 0.0, dHigh = 0.0, dFLow = 0.0;
			double dPrevT = 0.0, dPrevF = 0.0;
			bool bHavePrev = false;
			int lBoundaryHits = 0;

			for (int lIter = 0; lIter < m_lMaximumIterations; lIter++)
			{
				IwStatus eStatus = Eval(dT, out bool bFound);
				rdAnswer = dT;
				if (eStatus != IwStatus.Success)
				{
					return eStatus;
				}
				double dF = m_vCurr.m_dFOfT, dFPrime = m_vCurr.m_dFPrimeOfT;
				if (bFound || dF * dF <= m_dDesiredAccuracy)
				{
					rbFoundAnswer = true;
					m_eTerminationReason = IwTerminationReasonType.FoundAnswerConverged;
					return IwStatus.Success;
				}

				if (bHavePrev && dF * dPrevF < 0.0)
				{
					bBracketed = true;
					dLow = dPrevT; dFLow = dPrevF; dHigh = dT;
				}
				else if (bBracketed)
				{
					// Keep the end of the bracket on the other side of the root.
					if (dF * dFLow < 0.0)
					{
						dHigh = dT;
					}
					else
					{
						dLow = dT; dFLow = dF;
					}
				}

				double dNext;
				bool bNewtonOk = m_eAlgorithm == IwLocalSolverAlgorithmType.Newton && dFPrime != 0.0 && !double.IsNaN(dFPrime);
				dNext = bNewtonOk ? dT - dF / dFPrime : dT;
				if (bBracketed && (!bNewtonOk || dNext <= Math.Min(dLow, dHigh) || dNext >= Math.Max(dLow, dHigh)))
				{
					dNext = 0.5 * (dLow + dHigh);
				}
				else if (!bNewtonOk)
				{
					// No slope and no bracket: nothing to step along.
					return IwStatus.Success;
				}

				double dClamped = IntoInterval(dNext);
				if (!m_bPeriodic && dClamped != dNext)
				{
					// A root outside the interval is not an answer; a few clamped steps are
					// allowed in case the iteration comes back.
					if (++lBoundaryHits > 3 || dClamped == dT)
					{
						m_eTerminationReason = IwTerminationReasonType.OutOfBounds;
						return IwStatus.Success;
					}
				}
				dPrevT = dT; dPrevF = dF; bHavePrev = true;
				double dStep = dClamped - dT;
				dT = dClamped;
				if (Math.Abs(dStep) <= dTolerance * (1.0 + Math.Abs(dT)) ||
					(bBracketed && Math.Abs(dHigh - dLow) <= dTolerance * (1.0 + Math.Abs(dT))))
				{
					eStatus = Eval(dT, out bFound);
					rdAnswer = dT;
					if (eStatus != IwStatus.Success)
					{
						return eStatus;
					}
					// A small step at a sign change (or with a small f) is a root; a small step
					// of a stalled iteration (f' growing, f not going to zero) is not.
					rbFoundAnswer = bFound || bBracketed || Math.Abs(m_vCurr.m_dFOfT) <= Math.Abs(dPrevF);
					if (rbFoundAnswer)
						m_eTerminationReason = IwTerminationReasonType.FoundAnswerConverged;
					return IwStatus.Success;
				}
			}
			return IwStatus.Success;
		}

		/// <summary>
		/// Brent's minimization (parabolic interpolation, falling back to golden sections) over
		/// the interval, starting from the guess. A maximum is the minimum of -f.
		/// </summary>
		private IwStatus BrentSolve(double dGuess, double dTolerance, bool bMaximize, out bool rbFoundAnswer, out double rdAnswer)
		{
			const double dGolden = 0.3819660112501051;
			double dSign = bMaximize ? -1.0 : 1.0;
			double a = m_sInterval.Min, b = m_sInterval.Max;
			double x = Math.Min(b, Math.Max(a, dGuess));
			rbFoundAnswer = false;
			rdAnswer = x;

			IwStatus eStatus = Eval(x, out bool bFound);
			if (eStatus != IwStatus.Success)
			{
				return eStatus;
			}
			double fx = dSign * m_vCurr.m_dFOfT;
			double w = x, v = x, fw = fx, fv = fx;
			double d = 0.0, e = 0.0;
			for (int lIter = 0; lIter < m_lMaximumIterations && !bFound; lIter++)
			{
				double xm = 0.5 * (a + b);
				double tol1 = dTolerance * (1.0 + Math.Abs(x)), tol2 = 2.0 * tol1;
				if (Math.Abs(x - xm) <= tol2 - 0.5 * (b - a))
				{
					rbFoundAnswer = true;
					m_eTerminationReason = IwTerminationReasonType.FoundAnswerConverged;
					break;
				}
				bool bGoldenStep = true;
				if (Math.Abs(e) > tol1)
				{
					// A parabola through x, w and v.
					double r = (x - w) * (fx - fv);
					double q = (x - v) * (fx - fw);
					double p = (x - v) * q - (x - w) * r;
					q = 2.0 * (q - r);
					if (q > 0.0)
					{
						p = -p;
					}
					q = Math.Abs(q);
					double eTemp = e;
					e = d;
					if (!(Math.Abs(p) >= Math.Abs(0.5 * q * eTemp) || p <= q * (a - x) || p >= q * (b - x)))
					{
						d = p / q;
						double u0 = x + d;
						if (u0 - a < tol2 || b - u0 < tol2)
						{
							d = xm >= x ? tol1 : -tol1;
						}
						bGoldenStep = false;
					}
				}
				if (bGoldenStep)
				{
					e = (x >= xm) ? a - x : b - x;
					d = dGolden * e;
				}
				double u = Math.Abs(d) >= tol1 ? x + d : x + (d >= 0 ? tol1 : -tol1);
				eStatus = Eval(u, out bFound);
				if (eStatus != IwStatus.Success)
				{
					return eStatus;
				}
				double fu = dSign * m_vCurr.m_dFOfT;
				if (bFound)
				{
					x = u; fx = fu;
					rbFoundAnswer = true;
					m_eTerminationReason = IwTerminationReasonType.FoundAnswerConverged;
					break;
				}
				if (fu <= fx)
				{
					if (u >= x) a = x; else b = x;
					v = w; fv = fw;
					w = x; fw = fx;
					x = u; fx = fu;
				}
				else
				{
					if (u < x) a = u; else b = u;
					if (fu <= fw || w == x)
					{
						v = w; fv = fw;
						w = u; fw = fu;
					}
					else if (fu <= fv || v == x || v == w)
					{
						v = u; fv = fu;
					}
				}
			}
			if (bFound)
			{
				rbFoundAnswer = true;
				m_eTerminationReason = IwTerminationReasonType.FoundAnswerConverged;
			}
			// Leave the evaluation of the answer in m_vCurr.
			eStatus = Eval(x, out bFound);
			rdAnswer = x;
			return eStatus;
		}
	}
}
