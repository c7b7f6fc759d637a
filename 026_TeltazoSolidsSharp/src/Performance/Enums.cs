/*
 * Algorithm and mode choices for numeric solving and integration, reasons a solve ends, and a
 * struct of three doubles holding one iteration's t, f(t) and f'(t).
 */
namespace Teltazo.SolidsSharp.Performance
{
	public enum IwBoundaryHandlerType
	{
		TotalBoundaryHits, 
		HitsAllBoundaries, 
		IgnoreBoundaryHits
	}

	public enum IwIntegratorAlgorithmType
	{
		RombergIntegration, 
		SimpsonsIntegration
	}

	public struct IwItterationValue
	{
		public double m_dT;

		public double m_dFOfT;

		public double m_dFPrimeOfT;
	}

	public enum IwLocalSolverAlgorithmType
	{
		Newton, 
		Bisection, 
		BrentMaximize, 
		BrentMinimize
	}

	public enum IwTerminationReasonType
	{
		FoundAnswerConverged, 
		FoundAnswerClose, 
		OutOfBounds, 
		BadJacobian, 
		UnableToConverge
	}

}
