using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// A law running linearly from the start value to the end value over its interval.
	/// </summary>
	[Serializable]
	public class IwLinearLawCurve : IwLawCurve
	{
		private double m_dStartValue;
		private double m_dEndValue;

		public IwLinearLawCurve(double dStartValue, double dEndValue, IwExtent1d? cpOptInterval)
			: base(cpOptInterval)
		{
			m_dStartValue = dStartValue;
			m_dEndValue = dEndValue;
		}

		protected override void EvaluateNormalized(double s, out double rdValue, out double rdFirst, out double rdSecond)
		{
			rdFirst = m_dEndValue - m_dStartValue;
			rdValue = m_dStartValue + rdFirst * s;
			rdSecond = 0.0;
		}
	}
}
