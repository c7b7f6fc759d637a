namespace Teltazo.SolidsSharp.BrepOperations
{
	/// <summary>
	/// Settings for smoothing a tessellation (IwTess.SetSmoothingData): the number of passes,
	/// the fraction of the way each move goes towards its target, the smallest largest-to-smallest
	/// triangle area ratio that still lets a vertex move, and the technique.
	/// </summary>
	public class IwSmoothingData
	{
		public enum IwSmoothingTechnique
		{
			/// <summary>Moves a vertex towards the centroid of its neighbourhood.</summary>
			kTriangleCentroid = 1
		}

		public int m_lSmoothingPasses;
		public double m_dSmoothingStepSize;
		public double m_dMinSmoothingRatio;
		public IwSmoothingTechnique m_lSmoothingTechnique;
	}
}
