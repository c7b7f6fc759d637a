using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// An interval that may lie on a circle of the given period (angles, periodic surface parameters).
	/// A periodic interval runs forward from Min to Max; Min &gt; Max means it wraps across the
	/// period (300 to 60 on a 360 period holds 330 and 30). A full period holds every value.
	/// Without a period it behaves as <see cref="IwExtent1d"/>.
	/// </summary>
	[Serializable]
	public struct IwPeriodicExtent1d
	{
		public double m_dMin;

		public double m_dMax;

		public double m_dPeriod;

		public bool m_bIsPeriodic;

		public bool m_bIsFullPeriod;

		/// <summary>
		/// An empty interval on a circle of the given period (no period when it is not positive).
		/// </summary>
		public IwPeriodicExtent1d(double dPeriod)
		{
			m_dMin = 1.7976931348623158e+307;
			m_dMax = -1.7976931348623158e+307;
			m_dPeriod = dPeriod;
			m_bIsPeriodic = dPeriod > 0.0;
			m_bIsFullPeriod = false;
		}

		/// <summary>
		/// The interval [min, max] without a period.
		/// </summary>
		public IwPeriodicExtent1d(double dMin, double dMax)
		{
			m_dMin = dMin;
			m_dMax = dMax;
			m_dPeriod = 0.0;
			m_bIsPeriodic = false;
			m_bIsFullPeriod = false;
		}

		/// <summary>
		/// The interval from min forward to max on a circle of the given period; min &gt; max wraps.
		/// </summary>
		public IwPeriodicExtent1d(double dMin, double dMax, double dPeriod)
		{
			m_dMin = dMin;
			m_dMax = dMax;
			m_dPeriod = dPeriod;
			m_bIsPeriodic = true;
			m_bIsFullPeriod = Math.Abs(dMax - dMin - dPeriod) < IwMath.ZeroTolerance;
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

		public double Period
		{
			get { return m_dPeriod; }
			set { m_dPeriod = value; }
		}

		public bool IsPeriodic
		{
			get { return m_bIsPeriodic; }
			set { m_bIsPeriodic = value; }
		}

		/// <summary>
		/// True when the interval covers the whole period.
		/// </summary>
		public bool IsFullPeriod
		{
			get { return m_bIsFullPeriod; }
			set { m_bIsFullPeriod = value; }
		}

		/// <summary>
		/// Marks the interval empty, so the first AddValue sets both ends.
		/// </summary>
		public void Init()
		{
			m_dMin = 1.7976931348623158e+307;
			m_dMax = -1.7976931348623158e+307;
			m_bIsFullPeriod = false;
		}

		/// <summary>
		/// A periodic interval is always valid (it may wrap); otherwise Min &lt;= Max.
		/// </summary>
		public bool IsValid()
		{
			return m_bIsPeriodic || m_dMin <= m_dMax;
		}

		/// <summary>
		/// Sets the ends; a periodic interval becomes full when Max - Min is the period.
		/// </summary>
		public void SetMinMax(double dMin, double dMax)
		{
			m_dMin = dMin;
			m_dMax = dMax;
			if (m_bIsPeriodic)
				m_bIsFullPeriod = Math.Abs(dMax - dMin - m_dPeriod) < IwMath.ZeroTolerance;
		}

		/// <summary>
		/// The distance run from Min forward to Max: the period when full, Max - Min + period when it wraps.
		/// </summary>
		public double GetLength()
		{
			if (!m_bIsPeriodic)
				return m_dMax - m_dMin;
			if (m_bIsFullPeriod)
				return m_dPeriod;
			double dLength = m_dMax - m_dMin;
			if (dLength >= 0.0 && dLength <= m_dPeriod)
				return dLength;
			return Wrap(dLength);
		}

		/// <summary>
		/// True when the interval is periodic and spans at least one period.
		/// </summary>
		public bool ContainsFullPeriod()
		{
			return m_bIsPeriodic && (m_bIsFullPeriod || m_dMax - m_dMin >= m_dPeriod - IwMath.ZeroTolerance);
		}

		/// <summary>
		/// The value moved by whole periods into [Min, Min + period); unchanged without a period.
		/// </summary>
		public double NormalizeValue(double dValue)
		{
			if (!m_bIsPeriodic || m_dPeriod <= 0.0)
				return dValue;
			return m_dMin + Wrap(dValue - m_dMin);
		}

		/// <summary>
		/// Max moved into (Min, Min + period], so a full period keeps Max = Min + period.
		/// </summary>
		public double NormalizeMaxValue()
		{
			if (!m_bIsPeriodic || m_dPeriod <= 0.0)
				return m_dMax;
			double dOffset = Wrap(m_dMax - m_dMin);
			if (dOffset < IwMath.ZeroTolerance && (m_bIsFullPeriod || m_dMax != m_dMin))
				dOffset = m_dPeriod;
			return m_dMin + dOffset;
		}

		/// <summary>
		/// Keeps Min and puts Max at Min + length, so a wrapped periodic interval no longer has Min &gt; Max.
		/// An empty interval (after <see cref="Init"/>) is left alone.
		/// </summary>
		public void Normalize()
		{
			if (!m_bIsPeriodic || m_dPeriod <= 0.0 || m_dMin > m_dMax + m_dPeriod)
				return;
			m_dMax = m_dMin + GetLength();
		}

		/// <summary>
		/// The copy of dValueToOffset, moved by whole periods, nearest to dValueToFind.
		/// </summary>
		public double FindClosest(double dValueToFind, double dValueToOffset)
		{
			if (!m_bIsPeriodic || m_dPeriod <= 0.0)
				return dValueToOffset;
			return dValueToOffset + m_dPeriod * Math.Round((dValueToFind - dValueToOffset) / m_dPeriod);
		}

		/// <summary>
		/// Min + t * length: 0 gives Min, 1 gives the end reached from Min (which may pass the period).
		/// </summary>
		public double Evaluate(double dNormalized)
		{
			return m_dMin + dNormalized * GetLength();
		}

		/// <summary>
		/// As <see cref="Evaluate"/>, for parameters outside 0..1 too.
		/// </summary>
		public double EvaluateExtended(double dNormalized)
		{
			return m_dMin + dNormalized * GetLength();
		}

		/// <summary>
		/// The inverse of <see cref="Evaluate"/>. A periodic value outside the interval is taken on the side
		/// of the nearer end (below 0 or above 1). A zero-length interval gives 0.
		/// </summary>
		public double Invert(double dValue)
		{
			double dLength = GetLength();
			if (dLength == 0.0)
				return 0.0;
			double dOffset = dValue - m_dMin;
			if (m_bIsPeriodic && m_dPeriod > 0.0)
			{
				dOffset = Wrap(dOffset);
				if (dOffset > dLength && dOffset - dLength > m_dPeriod - dOffset)
					dOffset -= m_dPeriod;
			}
			return dOffset / dLength;
		}

		/// <summary>
		/// Grows the interval to hold the value (without wrapping).
		/// </summary>
		public void AddValue(double dValue)
		{
			if (dValue < m_dMin)
				m_dMin = dValue;
			if (dValue > m_dMax)
				m_dMax = dValue;
		}

		/// <summary>
		/// True when the value, or a copy of it moved by whole periods, lies in the interval.
		/// </summary>
		public bool ContainsValue(double dValue)
		{
			return ContainsValue(dValue, 0.0);
		}

		/// <summary>
		/// As <see cref="ContainsValue(double)"/>, with each end widened by the tolerance.
		/// </summary>
		public bool ContainsValue(double dValue, double dTolerance)
		{
			if (!m_bIsPeriodic || m_dPeriod <= 0.0)
				return dValue >= m_dMin - dTolerance && dValue <= m_dMax + dTolerance;
			if (m_bIsFullPeriod)
				return true;
			double dOffset = Wrap(dValue - m_dMin);
			return dOffset <= GetLength() + dTolerance || dOffset >= m_dPeriod - dTolerance;
		}

		/// <summary>
		/// The value when inside, else the nearer end.
		/// </summary>
		public double ClampValue(double dValue)
		{
			if (!m_bIsPeriodic || m_dPeriod <= 0.0)
				return dValue < m_dMin ? m_dMin : dValue > m_dMax ? m_dMax : dValue;
			if (ContainsValue(dValue))
				return dValue;
			double dOffset = Wrap(dValue - m_dMin);
			return dOffset - GetLength() < m_dPeriod - dOffset ? m_dMax : m_dMin;
		}

		/// <summary>
		/// Min as the start of an increasing range: one period lower when the interval wraps.
		/// </summary>
		public double GetTrimMin()
		{
			return m_bIsPeriodic && m_dMin > m_dMax ? m_dMin - m_dPeriod : m_dMin;
		}

		public double GetTrimMax()
		{
			return m_dMax;
		}

		/// <summary>
		/// Moves both ends by the amount.
		/// </summary>
		public void ShiftBy(double dShift)
		{
			m_dMin += dShift;
			m_dMax += dShift;
		}

		/// <summary>
		/// Mirrors the interval about 0: [Min, Max] becomes [-Max, -Min], as seen from the opposite direction.
		/// </summary>
		public void InvertInterval()
		{
			double dMin = m_dMin;
			m_dMin = -m_dMax;
			m_dMax = -dMin;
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
		/// Both ends inside the other interval (shared ends count).
		/// </summary>
		public bool IsContainedBy(IwPeriodicExtent1d crOther)
		{
			if (!IsCircular(crOther))
				return m_dMin >= crOther.m_dMin && m_dMax <= crOther.m_dMax;
			if (crOther.m_bIsFullPeriod)
				return true;
			if (m_bIsFullPeriod)
				return false;
			double dStart = crOther.Wrap(m_dMin - crOther.m_dMin);
			if (dStart > crOther.m_dPeriod - IwMath.ZeroTolerance)
				dStart = 0.0;
			return dStart + GetLength() <= crOther.GetLength() + IwMath.ZeroTolerance;
		}

		/// <summary>
		/// True when the intervals share no value.
		/// </summary>
		public bool AreDisjoint(IwPeriodicExtent1d crOther)
		{
			Overlaps(crOther, IwMath.ZeroTolerance, out double dLo1, out double dHi1, out double dLo2, out double dHi2, out int lCount);
			return lCount == 0;
		}

		/// <summary>
		/// True when the intervals meet but overlap by no more than the tolerance.
		/// </summary>
		public bool AreTouching(IwPeriodicExtent1d crOther, double dTolerance)
		{
			Overlaps(crOther, dTolerance, out double dLo1, out double dHi1, out double dLo2, out double dHi2, out int lCount);
			return lCount > 0 && dHi1 - dLo1 <= dTolerance && (lCount == 1 || dHi2 - dLo2 <= dTolerance);
		}

		/// <summary>
		/// The common parts of the two intervals: two periodic intervals may meet in two pieces,
		/// each a region or a point. A region is written before a point. The results take this
		/// interval's period.
		/// </summary>
		public void Intersect(IwPeriodicExtent1d crOther, ref IwPeriodicExtent1d rResult1, ref IwPeriodicExtent1d rResult2,
			out IwPeriodicExtentIntersectionType reIntersectionType)
		{
			Overlaps(crOther, IwMath.ZeroTolerance, out double dLo1, out double dHi1, out double dLo2, out double dHi2, out int lCount);
			bool bPoint1 = dHi1 - dLo1 <= IwMath.ZeroTolerance;
			bool bPoint2 = dHi2 - dLo2 <= IwMath.ZeroTolerance;
			if (lCount == 2 && bPoint1 && !bPoint2)
			{
				IwMath.Swap(ref dLo1, ref dLo2);
				IwMath.Swap(ref dHi1, ref dHi2);
				IwMath.Swap(ref bPoint1, ref bPoint2);
			}
			if (lCount == 0)
				reIntersectionType = IwPeriodicExtentIntersectionType.AreDisjoint;
			else if (lCount == 1)
				reIntersectionType = bPoint1 ? IwPeriodicExtentIntersectionType.SinglePointIntersection : IwPeriodicExtentIntersectionType.SingleRegionIntersection;
			else if (bPoint1)
				reIntersectionType = IwPeriodicExtentIntersectionType.IntersectionAtTwoPoints;
			else if (bPoint2)
				reIntersectionType = IwPeriodicExtentIntersectionType.IntersectsOnOneRegionAndOnePoint;
			else
				reIntersectionType = IwPeriodicExtentIntersectionType.IntersectsOnTwoRegions;
			if (lCount > 0)
				rResult1 = Piece(dLo1, dHi1);
			if (lCount > 1)
				rResult2 = Piece(dLo2, dHi2);
		}

		/// <summary>
		/// The smallest interval holding both, written into the result. Periodic intervals are joined
		/// across the shorter gap between them; the result takes this interval's period.
		/// </summary>
		public void Union(IwPeriodicExtent1d crOther, ref IwPeriodicExtent1d rResult)
		{
			if (!IsCircular(crOther))
			{
				rResult = this;
				rResult.m_dMin = Math.Min(m_dMin, crOther.m_dMin);
				rResult.m_dMax = Math.Max(m_dMax, crOther.m_dMax);
				return;
			}
			double dLength = GetLength();
			double dStart = Wrap(crOther.m_dMin - m_dMin);
			double dEnd = dStart + crOther.GetLength();
			double dLo = 0.0, dHi = dLength;
			if (m_bIsFullPeriod || crOther.m_bIsFullPeriod)
				dHi = m_dPeriod;
			else if (dStart <= dLength || dEnd >= m_dPeriod)
			{
				if (dStart <= dLength)
					dHi = Math.Max(dLength, dEnd);
				if (dEnd >= m_dPeriod)
					dLo = Math.Min(0.0, dStart - m_dPeriod);
			}
			else if (dStart - dLength <= m_dPeriod - dEnd)
				dHi = dEnd;
			else
				dLo = dStart - m_dPeriod;
			rResult = Piece(dLo, Math.Min(dHi, dLo + m_dPeriod));
		}

		public bool Equals(IwPeriodicExtent1d crOther)
		{
			return m_dMin == crOther.m_dMin && m_dMax == crOther.m_dMax && m_bIsPeriodic == crOther.m_bIsPeriodic
				&& m_dPeriod == crOther.m_dPeriod && m_bIsFullPeriod == crOther.m_bIsFullPeriod;
		}

		public override bool Equals(object obj)
		{
			return obj is IwPeriodicExtent1d other && Equals(other);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(m_dMin, m_dMax, m_dPeriod, m_bIsPeriodic, m_bIsFullPeriod);
		}

		public override string ToString()
		{
			return "[" + m_dMin + ", " + m_dMax + "]" + (m_bIsPeriodic ? " period " + m_dPeriod : "");
		}

		/// <summary>
		/// The value moved by whole periods into [0, period).
		/// </summary>
		private double Wrap(double dValue)
		{
			double dWrapped = dValue - m_dPeriod * Math.Floor(dValue / m_dPeriod);
			return dWrapped >= m_dPeriod ? 0.0 : dWrapped;
		}

		/// <summary>
		/// Both intervals lie on the same circle.
		/// </summary>
		private bool IsCircular(IwPeriodicExtent1d crOther)
		{
			return m_bIsPeriodic && crOther.m_bIsPeriodic && m_dPeriod > 0.0;
		}

		/// <summary>
		/// The interval from Min + lo to Min + hi, with this interval's period.
		/// </summary>
		private IwPeriodicExtent1d Piece(double dLo, double dHi)
		{
			IwPeriodicExtent1d piece = this;
			piece.m_dMin = m_dMin + dLo;
			piece.m_dMax = m_dMin + dHi;
			piece.m_bIsFullPeriod = m_bIsPeriodic && dHi - dLo >= m_dPeriod - IwMath.ZeroTolerance;
			return piece;
		}

		/// <summary>
		/// The common pieces as offsets from Min: none, one, or (on a circle) two.
		/// </summary>
		private void Overlaps(IwPeriodicExtent1d crOther, double dTolerance, out double rdLo1, out double rdHi1,
			out double rdLo2, out double rdHi2, out int rlCount)
		{
			rdLo2 = rdHi2 = 0.0;
			rlCount = 0;
			if (!IsCircular(crOther))
			{
				rdLo1 = Math.Max(m_dMin, crOther.m_dMin) - m_dMin;
				rdHi1 = Math.Min(m_dMax, crOther.m_dMax) - m_dMin;
				if (rdHi1 < rdLo1 && rdHi1 >= rdLo1 - dTolerance)
					rdHi1 = rdLo1;
				rlCount = rdHi1 >= rdLo1 ? 1 : 0;
				return;
			}
			double dLength = GetLength();
			double dOtherLength = crOther.GetLength();
			if (m_bIsFullPeriod || crOther.m_bIsFullPeriod)
			{
				rdLo1 = m_bIsFullPeriod ? Wrap(crOther.m_dMin - m_dMin) : 0.0;
				rdHi1 = rdLo1 + (m_bIsFullPeriod ? dOtherLength : dLength);
				rlCount = 1;
				return;
			}
			// The other interval, seen from this one's Min, starts at dStart; its copy one period
			// lower may reach this interval's start too.
			double dStart = Wrap(crOther.m_dMin - m_dMin);
			if (dStart > m_dPeriod - dTolerance)
				dStart -= m_dPeriod;
			rdLo1 = rdHi1 = 0.0;
			for (int lCopy = -1; lCopy <= 0; lCopy++)
			{
				double dLo = Math.Max(0.0, dStart + lCopy * m_dPeriod);
				double dHi = Math.Min(dLength, dStart + lCopy * m_dPeriod + dOtherLength);
				if (dHi < dLo && dHi >= dLo - dTolerance)
					dHi = dLo;
				if (dHi < dLo)
					continue;
				if (rlCount == 0)
				{
					rdLo1 = dLo;
					rdHi1 = dHi;
				}
				else
				{
					rdLo2 = dLo;
					rdHi2 = dHi;
				}
				rlCount++;
			}
		}
	}
}
