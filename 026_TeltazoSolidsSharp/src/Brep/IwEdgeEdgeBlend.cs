/*
 * Holds the settings for an edge-to-edge blend as public serializable fields, with defaults that
 * callers may overwrite freely; nothing here computes or checks values.
 */
using System;

namespace Teltazo.SolidsSharp.Brep
{
	[Serializable()]
	public class IwEdgeEdgeBlend
	{
		#region Constructors
		/// <summary>
		/// Repeats the field initializer values, and is the only place the two-sided fields get
		/// non-default values, such as 10.0 for the start and end sizes.
		/// </summary>
		public IwEdgeEdgeBlend()
		{
			m_bSkipSyncronizations = false;
			m_lBlendType = 1;
			m_dApproximationTol = 0.0;
			m_dAngleTol = 2.0;
			m_lRailUsage = 0;
			m_dBlendScale = 1.0;
			m_dAngleEdge1 = 0;
			m_dAngleEdge2 = 0;
			m_dStrengthEdge1 = 1.0;
			m_dStrengthEdge2 = 1.0;
			m_bTwoSidedBlend = false;
			m_dTwoSidedMiddleBulge = 0.0;
			m_dTwoSidedStartSize = 10.0;
			m_dTwoSidedEndSize = 10.0;
			m_bPreventInflection = false;
		}
		#endregion

		#region Attributes
		public bool m_bSkipSyncronizations = false;

		public int m_lBlendType = 1;
		public double m_dApproximationTol = 0.0;

		public double m_dAngleTol = 2.0;
		public int m_lRailUsage = 0;

		public double m_dBlendScale = 1.0;
		public double m_dAngleEdge1 = 0.0;
		public double m_dAngleEdge2 = 0.0;
		public double m_dStrengthEdge1 = 1.0;
		public double m_dStrengthEdge2 = 1.0;

		/// <summary>
		/// These five fields have no initializers, so they depend on the constructor for their
		/// defaults.
		/// </summary>
		public bool m_bTwoSidedBlend;
		public double m_dTwoSidedMiddleBulge;
		public double m_dTwoSidedStartSize;
		public double m_dTwoSidedEndSize;

		public bool m_bPreventInflection;
		#endregion
	}
}
