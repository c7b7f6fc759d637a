using System;

namespace Teltazo.SolidsSharp.Brep
{
	/// <summary>
	/// This collection of parameters control faceting of display geometry.
	/// </summary>
	[Serializable()]
	public class DisplayParameters
	{
		#region Attributes
		public double m_maxEdgeLengthPercent; // Max edge length as percentage of bbox

		// Tesselation parameters
		public double m_curveChordHeight; // Max chord chordHeight for chordal chordHeight display
		/// <summary>
		/// Larger angle tolerances give coarser facets.
		/// </summary>
		public double m_angleTolDeg = 15.0; // Max angle tolerance in degrees
		public double m_chordHeightPercent = 0.1; // Max chord chordHeight as percentage of bbox

		public CurveDisplayType m_curveDisplay = CurveDisplayType.EdgesOnly;
		public double m_curveAngleTolDeg = 10.0; // Max curve angle tolerance for curve tesselation

		// Port parameters
		public int m_UHatchLines = 5; // number of pass hatch lines in u direction
		public int m_VHatchLines = 5; // number of pass hatch lines in v direction
		public double m_hatchDistance = 5.0; // number of lines per pass.

		// Gap display parameters
		public int m_numSamplesAlongEdgeForGap = 50; // number of samples along analysis edges for gap calc.
		#endregion
	}
}
