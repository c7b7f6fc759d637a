using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// A law made of cubic Hermite spans (a cubic B-spline with triple interior knots) through
	/// given values at increasing parameters in [0, 1]. With blending type 0 (interpolate) the
	/// slopes at the inner parameters are the Catmull-Rom differences and the end slopes one-sided
	/// differences; with type 1 (cubic blend) every slope is zero, so each span is a smooth step
	/// from one value to the next.
	/// </summary>
	[Serializable]
	public class IwBSplineLawCurve : IwLawCurve
	{
		private double[] m_aParameters;
		private double[] m_aValues;
		private double[] m_aSlopes;

		/// <summary>
		/// rbInvalidData is set, and the law is constant 0, when there are fewer than two
		/// values, the counts differ or the parameters do not increase.
		/// </summary>
		public IwBSplineLawCurve(IwTArray<double> crParameters, IwTArray<double> crValues, int lBlendingType, IwExtent1d? cpOptInterval, out bool rbInvalidData)
			: base(cpOptInterval)
		{
			int count = crParameters.Size;
			rbInvalidData = count < 2 || count != crValues.Size;
			for (int i = 1; i < count && !rbInvalidData; i++)
			{
				rbInvalidData = crParameters[i] <= crParameters[i - 1];
			}
			if (rbInvalidData)
			{
				Set(new[] { 0.0, 1.0 }, new[] { 0.0, 0.0 }, new[] { 0.0, 0.0 });
				return;
			}
			double[] parameters = new double[count];
			double[] values = new double[count];
			double[] slopes = new double[count];
			for (int i = 0; i < count; i++)
			{
				parameters[i] = crParameters[i];
				values[i] = crValues[i];
			}
			if (lBlendingType == 0)
			{
				for (int i = 0; i < count; i++)
				{
					int before = Math.Max(i - 1, 0), after = Math.Min(i + 1, count - 1);
					slopes[i] = (values[after] - values[before]) / (parameters[after] - parameters[before]);
				}
			}
			Set(parameters, values, slopes);
		}

		/// <summary>
		/// A law from the start value through the middle value at s = 0.5 to the end value, with
		/// the given end slopes and the slope at the middle from the end values. dAngleSpan is the
		/// angle the law is laid over; it is kept and does not change the values.
		/// </summary>
		public IwBSplineLawCurve(double dStartValue, double dEndValue, double dMidValue, double dAngleSpan, double dStartSlope, double dEndSlope, IwExtent1d? cpOptInterval)
			: base(cpOptInterval)
		{
			AngleSpan = dAngleSpan;
			Set(new[] { 0.0, 0.5, 1.0 }, new[] { dStartValue, dMidValue, dEndValue }, new[] { dStartSlope, dEndValue - dStartValue, dEndSlope });
		}

		public double AngleSpan { get; }

		private void Set(double[] parameters, double[] values, double[] slopes)
		{
			m_aParameters = parameters;
			m_aValues = values;
			m_aSlopes = slopes;
		}

		protected override void EvaluateNormalized(double s, out double rdValue, out double rdFirst, out double rdSecond)
		{
			int last = m_aParameters.Length - 1;
			s = Math.Min(Math.Max(s, m_aParameters[0]), m_aParameters[last]);
			int i = 0;
			while (i < last - 1 && s > m_aParameters[i + 1])
			{
				i++;
			}
			double h = m_aParameters[i + 1] - m_aParameters[i];
			double t = (s - m_aParameters[i]) / h;
			double p0 = m_aValues[i], p1 = m_aValues[i + 1], m0 = m_aSlopes[i] * h, m1 = m_aSlopes[i + 1] * h;
			double a = 2.0 * (p0 - p1) + m0 + m1;
			double b = 3.0 * (p1 - p0) - 2.0 * m0 - m1;
			rdValue = ((a * t + b) * t + m0) * t + p0;
			rdFirst = ((3.0 * a * t + 2.0 * b) * t + m0) / h;
			rdSecond = (6.0 * a * t + 2.0 * b) / (h * h);
		}
	}
}
