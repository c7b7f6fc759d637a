using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
	/// <summary>
	/// Local solver of N functions of N variables over a box domain by Newton's method: each
	/// step solves J dX = -F. Periodic variables wrap around their extent, the others are
	/// clamped to it, and the boundary handler decides how many clamped steps are allowed
	/// before the solve gives up with OutOfBounds. With step cutting on, a step that makes |F|
	/// larger is halved until it does not.
	/// </summary>
	public class IwLocalSolveNd
	{
		#region Data

		private IwEvalNFunctionsObject m_pFunctions;
		private IwExtentNd m_pDomain;
		private IwTArray<bool> m_pPeriodic;

		private IwBoundaryHandlerType m_eBoundaryHandler = IwBoundaryHandlerType.TotalBoundaryHits;
		private int m_lBoundaryHitLimit = 3;

		/// <summary>
		/// |F|, or the square of a Newton step, below which the iteration has converged.
		/// </summary>
		private double m_dDesiredAccuracy = 1.0e-24;

		private int m_lMaximumIterations = 20;
		private bool m_bStepCutting;

		/// <summary>
		/// Why the last solve stopped.
		/// </summary>
		public IwTerminationReasonType m_eTerminationReason = IwTerminationReasonType.UnableToConverge;

		/// <summary>
		/// |F| at the answer of the last solve.
		/// </summary>
		public double m_dFoundAccuracy;

		#endregion

		public IwLocalSolveNd()
		{
		}

		public IwLocalSolveNd(IwEvalNFunctionsObject pFunctions, IwExtentNd pDomain, IwTArray<bool> pPeriodic)
		{
			Init(pFunctions, pDomain, pPeriodic);
		}

		public void Init(IwEvalNFunctionsObject pFunctions, IwExtentNd pDomain, IwTArray<bool> pPeriodic)
		{
			m_pFunctions = pFunctions;
			m_pDomain = pDomain;
			m_pPeriodic = pPeriodic;
		}

		public void SetBoundaryHandler(IwBoundaryHandlerType eBoundaryHandler, int lHitLimit)
		{
			m_eBoundaryHandler = eBoundaryHandler;
			m_lBoundaryHitLimit = lHitLimit;
		}

		public void SetDesiredAccuracy(double dDesiredAccuracy)
		{
			m_dDesiredAccuracy = dDesiredAccuracy;
		}

		public void SetMaximumItterations(int lMaximumIterations)
		{
			m_lMaximumIterations = lMaximumIterations;
		}

		public void SetStepCuttingEnabled(bool bStepCutting)
		{
			m_bStepCutting = bStepCutting;
		}

		/// <summary>
		/// Solves from crGuess into rAnswer (the last point reached, also when no answer is
		/// found: on OutOfBounds it is the clamped point). rbFoundAnswer is true when |F| is
		/// within dTolerance at the end, or the functions said so.
		/// </summary>
		public void SolveIt(IwTArray<double> crGuess, double dTolerance, out bool rbFoundAnswer, IwTArray<double> rAnswer)
		{
			int n = crGuess.Size;
			IwTArray<double> vX = new IwTArray<double>(n, n);
			IwTArray<double> vF = new IwTArray<double>(n, n);
			IwTArray<double> vTrialF = new IwTArray<double>(n, n);
			IwTArray<double> vNegF = new IwTArray<double>(n, n);
			IwTArray<double> vStep = new IwTArray<double>(n, n);
			IwTArray<double> vTrial = new IwTArray<double>(n, n);
			IwMatrix sJacobian = new IwMatrix(n, n);
			int[] alHits = new int[n];
			for (int i = 0; i < n; i++)
			{
				vX[i] = crGuess[i];
			}
			ToDomain(vX, null);

			rbFoundAnswer = false;
			m_eTerminationReason = IwTerminationReasonType.UnableToConverge;
			double dFSq = double.MaxValue;
			for (int lIter = 0; lIter < m_lMaximumIterations; lIter++)
			{
				if (m_pFunctions.Evaluate(vX, vF, sJacobian, out bool bFound))
				{
					m_eTerminationReason = IwTerminationReasonType.BadJacobian;
					break;
				}
				dFSq = NormSq(vF, n);
				if (bFound || Math.Sqrt(dFSq) <= m_dDesiredAccuracy)
				{
					rbFoundAnswer = true;
					m_eTerminationReason = IwTerminationReasonType.FoundAnswerConverged;
					break;
				}
				for (int i = 0; i < n; i++)
				{
					vNegF[i] = -vF[i];
				}
				if (sJacobian.SolveLinearSystem(vNegF, vStep) != IwStatus.Success)
				{
					m_eTerminationReason = IwTerminationReasonType.BadJacobian;
					break;
				}

				double dScale = 1.0;
				for (int lCut = 0; ; lCut++)
				{
					for (int i = 0; i < n; i++)
					{
						vTrial[i] = vX[i] + dScale * vStep[i];
					}
					if (!m_bStepCutting || lCut == 10)
					{
						break;
					}
					// Accept the step when it does not make |F| larger.
					if (!m_pFunctions.Evaluate(vTrial, vTrialF, null, out bool bTrialFound) &&
						(bTrialFound || NormSq(vTrialF, n) <= dFSq))
					{
						break;
					}
					dScale *= 0.5;
				}

				bool bClamped = ToDomain(vTrial, alHits);
				double dStepSq = 0.0, dXSq = 0.0;
				for (int i = 0; i < n; i++)
				{
					double d = vTrial[i] - vX[i];
					dStepSq += d * d;
					dXSq += vTrial[i] * vTrial[i];
					vX[i] = vTrial[i];
				}
				if (bClamped && TooManyBoundaryHits(alHits))
				{
					m_eTerminationReason = IwTerminationReasonType.OutOfBounds;
					break;
				}
				if (dStepSq <= m_dDesiredAccuracy * (1.0 + dXSq))
				{
					// The step no longer moves the point: an answer if F is close enough.
					m_pFunctions.Evaluate(vX, vF, null, out bFound);
					dFSq = NormSq(vF, n);
					m_eTerminationReason = IwTerminationReasonType.FoundAnswerConverged;
					rbFoundAnswer = bFound || Math.Sqrt(dFSq) <= dTolerance;
					if (!rbFoundAnswer)
					{
						m_eTerminationReason = IwTerminationReasonType.UnableToConverge;
					}
					break;
				}
				if (lIter == m_lMaximumIterations - 1)
				{
					m_pFunctions.Evaluate(vX, vF, null, out bFound);
					dFSq = NormSq(vF, n);
				}
			}
			if (!rbFoundAnswer && m_eTerminationReason == IwTerminationReasonType.UnableToConverge && Math.Sqrt(dFSq) <= dTolerance)
			{
				rbFoundAnswer = true;
				m_eTerminationReason = IwTerminationReasonType.FoundAnswerClose;
			}
			m_dFoundAccuracy = Math.Sqrt(dFSq);

			rAnswer.SetSize(n);
			for (int i = 0; i < n; i++)
			{
				rAnswer[i] = vX[i];
			}
		}

		private static double NormSq(IwTArray<double> crF, int n)
		{
			double dSum = 0.0;
			for (int i = 0; i < n; i++)
			{
				dSum += crF[i] * crF[i];
			}
			return dSum;
		}

		/// <summary>
		/// Wraps the periodic variables into their extents and clamps the others, counting the
		/// clamps in alHits. Returns whether a variable was clamped.
		/// </summary>
		private bool ToDomain(IwTArray<double> rX, int[] alHits)
		{
			if (m_pDomain == null)
			{
				return false;
			}
			bool bClamped = false;
			for (int i = 0; i < rX.Size; i++)
			{
				IwExtent1d sExtent = m_pDomain[i];
				double dMin = sExtent.Min, dMax = sExtent.Max, dPeriod = dMax - dMin;
				if (m_pPeriodic != null && i < m_pPeriodic.Size && m_pPeriodic[i])
				{
					if (dPeriod > 0.0 && (rX[i] < dMin || rX[i] > dMax))
					{
						rX[i] -= Math.Floor((rX[i] - dMin) / dPeriod) * dPeriod;
					}
				}
				else if (!sExtent.ContainsValue(rX[i]))
				{
					double dValue = sExtent.ClampValue(rX[i]);
					if (Math.Abs(dValue - rX[i]) > 1e-12)
					{
						bClamped = true;
						if (alHits != null)
						{
							alHits[i]++;
						}
					}
					rX[i] = dValue;
				}
			}
			return bClamped;
		}

		private bool TooManyBoundaryHits(int[] alHits)
		{
			switch (m_eBoundaryHandler)
			{
				case IwBoundaryHandlerType.IgnoreBoundaryHits:
					return false;
				case IwBoundaryHandlerType.HitsAllBoundaries:
					foreach (int lHits in alHits)
					{
						if (lHits <= m_lBoundaryHitLimit)
						{
							return false;
						}
					}
					return true;
				default:
					int lTotal = 0;
					foreach (int lHits in alHits)
					{
						lTotal += lHits;
					}
					return lTotal > m_lBoundaryHitLimit;
			}
		}
	}
}
