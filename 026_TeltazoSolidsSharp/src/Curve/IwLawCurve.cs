using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// A scalar law f over an interval, such as a fillet radius along a rail. Evaluate takes a
	/// parameter in crCurveExtent (or, with bNaturalInterval, in the law's own interval), maps it
	/// linearly to s in [0, 1] and writes f, then df and d2f with respect to that parameter, into
	/// as many entries of aValues as it holds (at most three).
	/// </summary>
	[Serializable]
	public abstract class IwLawCurve
	{
		protected IwExtent1d m_sInterval;

		protected IwLawCurve(IwExtent1d? cpOptInterval)
		{
			m_sInterval = cpOptInterval ?? new IwExtent1d(0.0, 1.0);
		}

		public IwExtent1d NaturalInterval => m_sInterval;

		public void Evaluate(double dParameter, IwExtent1d crCurveExtent, bool bNaturalInterval, double[] aValues)
		{
			IwExtent1d interval = bNaturalInterval ? m_sInterval : crCurveExtent;
			double length = interval.Max - interval.Min;
			double s = length != 0.0 ? (dParameter - interval.Min) / length : 0.0;
			EvaluateNormalized(s, out double value, out double first, out double second);
			if (aValues.Length > 0)
			{
				aValues[0] = value;
			}
			if (aValues.Length > 1)
			{
				aValues[1] = length != 0.0 ? first / length : 0.0;
			}
			if (aValues.Length > 2)
			{
				aValues[2] = length != 0.0 ? second / (length * length) : 0.0;
			}
		}

		/// <summary>
		/// The law and its first two derivatives at s in [0, 1].
		/// </summary>
		protected abstract void EvaluateNormalized(double s, out double rdValue, out double rdFirst, out double rdSecond);
	}
}
