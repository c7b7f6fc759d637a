using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// An interval [Min, Max] on the real line, the 1d form of <see cref="IwExtent3d"/>.
	/// </summary>
	[Serializable]
	public struct IwExtent1d
	{
		/// <summary>
		/// The lower end.
		/// </summary>
		public double m_dMin;

		/// <summary>
		/// The upper end.
		/// </summary>
		public double m_dMax;

		/// <summary>
		/// The interval holding the single value.
		/// </summary>
		public IwExtent1d(double dValue)
		{
			m_dMin = dValue;
			m_dMax = dValue;
		}

		/// <summary>
		/// The interval [min, max]; the caller passes min &lt;= max.
		/// </summary>
		public IwExtent1d(double dMin, double dMax)
		{
			m_dMin = dMin;
			m_dMax = dMax;
		}

		public IwExtent1d(IwExtent1d original)
		{
			m_dMin = original.m_dMin;
			m_dMax = original.m_dMax;
		}

		public double Min
		{
			get { return m_dMin; }
			set { m_dMin = value; }
		}

		public double Max
		{
			get { return m_dMax; }
			set { m_dMax = value; }
		}

		/// <summary>
		/// Max - Min.
		/// </summary>
		public double Length
		{
			get { return m_dMax - m_dMin; }
		}

		/// <summary>
		/// Marks the interval empty (Min far above Max), so the first AddValue sets both ends.
		/// </summary>
		public void Init()
		{
			m_dMin = 1.7976931348623158e+307;
			m_dMax = -1.7976931348623158e+307;
		}

		/// <summary>
		/// Empty intervals (Min &gt; Max) are not valid.
		/// </summary>
		public bool IsValid()
		{
			return m_dMin <= m_dMax;
		}

		public void SetMinMax(double dMin, double dMax)
		{
			m_dMin = dMin;
			m_dMax = dMax;
		}

		/// <summary>
		/// Grows the interval to hold the value.
		/// </summary>
		public void AddValue(double dValue)
		{
			if (dValue < m_dMin)
				m_dMin = dValue;
			if (dValue > m_dMax)
				m_dMax = dValue;
		}

		/// <summary>
		/// Min + t (Max - Min): 0 gives Min, 1 gives Max; values outside 0..1 extrapolate.
		/// </summary>
		public double Evaluate(double dNormalized)
		{
			return m_dMin + dNormalized * (m_dMax - m_dMin);
		}

		/// <summary>
		/// The inverse of <see cref="Evaluate"/>. A zero-length interval gives 0.
		/// </summary>
		public void Inversion(double dValue, out double rdNormalized)
		{
			double length = m_dMax - m_dMin;
			rdNormalized = length == 0.0 ? 0.0 : (dValue - m_dMin) / length;
		}

		/// <summary>
		/// True when Min &lt;= value &lt;= Max.
		/// </summary>
		public bool ContainsValue(double dValue)
		{
			return dValue >= m_dMin && dValue <= m_dMax;
		}

		/// <summary>
		/// True when the value is within <see cref="IwMath.ZeroTolerance"/> of an end.
		/// </summary>
		public bool IsValueOnBoundary(double dValue)
		{
			return IsValueOnBoundary(dValue, IwMath.ZeroTolerance);
		}

		/// <summary>
		/// True when the value is within the tolerance of an end.
		/// </summary>
		public bool IsValueOnBoundary(double dValue, double dTolerance)
		{
			return Math.Abs(dValue - m_dMin) <= dTolerance || Math.Abs(dValue - m_dMax) <= dTolerance;
		}

		/// <summary>
		/// The value moved into [Min, Max].
		/// </summary>
		public double ClampValue(double dValue)
		{
			if (dValue < m_dMin)
				return m_dMin;
			if (dValue > m_dMax)
				return m_dMax;
			return dValue;
		}

		/// <summary>
		/// An end when the value is within the tolerance of it, else the value.
		/// </summary>
		public double SnapToEnd(double dValue, double dTolerance)
		{
			if (Math.Abs(dValue - m_dMin) <= dTolerance)
				return m_dMin;
			if (Math.Abs(dValue - m_dMax) <= dTolerance)
				return m_dMax;
			return dValue;
		}

		/// <summary>
		/// True when a curve should be evaluated from the left at the value: at (or past) Max,
		/// where there is nothing to the right inside the interval.
		/// </summary>
		public bool GetTLeftEval(double dValue)
		{
			return dValue >= m_dMax - IwMath.ZeroTolerance && m_dMax > m_dMin;
		}

		/// <summary>
		/// Both ends inside the other interval (shared ends count).
		/// </summary>
		public bool IsContainedBy(IwExtent1d crOther)
		{
			return m_dMin >= crOther.m_dMin && m_dMax <= crOther.m_dMax;
		}

		/// <summary>
		/// True when the intervals are separated; touching intervals are not disjoint.
		/// </summary>
		public bool AreDisjoint(IwExtent1d crOther)
		{
			return m_dMin > crOther.m_dMax || m_dMax < crOther.m_dMin;
		}

		/// <summary>
		/// Moves each end outward by the amount (inward when negative).
		/// </summary>
		public void ExpandAbsolute(double dExpansion)
		{
			m_dMin -= dExpansion;
			m_dMax += dExpansion;
		}

		/// <summary>
		/// Moves each end inward by the fraction of the length.
		/// </summary>
		public void ContractRelative(double dFraction)
		{
			double contraction = (m_dMax - m_dMin) * dFraction;
			m_dMin += contraction;
			m_dMax -= contraction;
		}

		/// <summary>
		/// Writes the overlap of the two intervals into the result and returns it. The intervals
		/// should not be disjoint.
		/// </summary>
		public IwExtent1d Intersect(IwExtent1d crOther, ref IwExtent1d rResult)
		{
			IwAssert.IsTrue(!AreDisjoint(crOther));
			rResult.m_dMin = Math.Max(m_dMin, crOther.m_dMin);
			rResult.m_dMax = Math.Min(m_dMax, crOther.m_dMax);
			return rResult;
		}

		/// <summary>
		/// Writes the smallest interval holding both into the result and returns it.
		/// </summary>
		public IwExtent1d Union(IwExtent1d crOther, ref IwExtent1d rResult)
		{
			rResult.m_dMin = Math.Min(m_dMin, crOther.m_dMin);
			rResult.m_dMax = Math.Max(m_dMax, crOther.m_dMax);
			return rResult;
		}

		public override string ToString()
		{
			return "[" + m_dMin + ", " + m_dMax + "]";
		}
	}
}
