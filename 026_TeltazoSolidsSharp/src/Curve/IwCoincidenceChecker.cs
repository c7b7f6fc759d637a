using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// Coincidence of two curve pieces, through IwCurve.SimpleCoincidenceChecker: the end-point
	/// hits and overlap ranges it finds are added to the solutions. rbAdditionalWorkNeeded stays
	/// true (the callers go on to intersect) unless an overlap range covers all of crInterval.
	/// </summary>
	public static class IwCoincidenceChecker
	{
		public static void PerformCoincidenceCheck(IwCurve crCurve, IwExtent1d crInterval, IwCurve crOtherCurve, IwExtent1d crOtherInterval,
		                                           double d3dTolerance, out bool rbAdditionalWorkNeeded, IwSolutionArray rSolutions)
		{
			rbAdditionalWorkNeeded = true;
			IwSolution[] aSolutions = new IwSolution[2];
			crCurve.SimpleCoincidenceChecker(crInterval, crOtherCurve, crOtherInterval, d3dTolerance, null, null, out int lNumFound, aSolutions);
			for (int i = 0; i < lNumFound; i++)
			{
				aSolutions[i].m_lNumVariables = 2;
				if (aSolutions[i].m_eSolutionType == IwSolutionType.RangeOfValues
					&& IwMath.AreSame(aSolutions[i].m_vStart[0], crInterval.Min) && IwMath.AreSame(aSolutions[i].m_vEnd[0], crInterval.Max))
					rbAdditionalWorkNeeded = false;
				rSolutions.Add(aSolutions[i]);
			}
		}
	}
}
