using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// Coincidence of two curve pieces, through IwCurve.SimpleCoincidenceChecker: the end-point
	/// hits and overlap ranges it finds are added to the solutions, and rbCoincident tells whether
	/// any overlap range (RangeOfValues) was found.
	/// </summary>
	public static class IwCoincidenceChecker
	{
		public static void PerformCoincidenceCheck(IwCurve crCurve, IwExtent1d crInterval, IwCurve crOtherCurve, IwExtent1d crOtherInterval,
		                                           double d3dTolerance, out bool rbCoincident, IwSolutionArray rSolutions)
		{
			rbCoincident = false;
			IwSolution[] aSolutions = new IwSolution[2];
			crCurve.SimpleCoincidenceChecker(crInterval, crOtherCurve, crOtherInterval, d3dTolerance, null, null, out int lNumFound, aSolutions);
			for (int i = 0; i < lNumFound; i++)
			{
				aSolutions[i].m_lNumVariables = 2;
				if (aSolutions[i].m_eSolutionType == IwSolutionType.RangeOfValues)
					rbCoincident = true;
				rSolutions.Add(aSolutions[i]);
			}
		}
	}
}
