using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// An axis-aligned rectangle in 2d (mostly a UV domain), the 2d form of
	/// <see cref="IwExtent3d"/>.
	/// </summary>
	[Serializable]
	public struct IwExtent2d
	{
		/// <summary>
		/// The lower corner.
		/// </summary>
		private IwVector2d m_vMin;

		/// <summary>
		/// The upper corner.
		/// </summary>
		private IwVector2d m_vMax;

		/// <summary>
		/// The rectangle from min to max; the caller passes min &lt;= max on both axes.
		/// </summary>
		public IwExtent2d(IwVector2d min, IwVector2d max)
		{
			m_vMin = min;
			m_vMax = max;
		}

		/// <summary>
		/// The degenerate rectangle holding one point.
		/// </summary>
		public IwExtent2d(IwVector2d startPoint)
		{
			m_vMin = startPoint;
			m_vMax = startPoint;
		}

		public IwExtent2d(IwExtent2d original)
		{
			m_vMin = original.m_vMin;
			m_vMax = original.m_vMax;
		}

		/// <summary>
		/// The x and y part of a 3d extent.
		/// </summary>
		public IwExtent2d(IwExtent3d original)
		{
			m_vMin = new IwVector2d(original.Min.x, original.Min.y);
			m_vMax = new IwVector2d(original.Max.x, original.Max.y);
		}

		public IwVector2d Min { get { return m_vMin; } }

		public IwVector2d Max { get { return m_vMax; } }

		/// <summary>
		/// Max - Min.
		/// </summary>
		public IwVector2d DiagonalVector
		{
			get { return new IwVector2d(m_vMax.x - m_vMin.x, m_vMax.y - m_vMin.y); }
		}

		/// <summary>
		/// Marks the rectangle empty, so the first AddPoint2d sets both corners.
		/// </summary>
		public void Init()
		{
			m_vMin.x = m_vMin.y = 1.7976931348623158e+307;
			m_vMax.x = m_vMax.y = -1.7976931348623158e+307;
		}

		/// <summary>
		/// Empty or inverted rectangles are not valid; zero width is.
		/// </summary>
		public bool IsValid()
		{
			return m_vMin.x <= m_vMax.x && m_vMin.y <= m_vMax.y;
		}

		public void SetMinMax(IwVector2d min, IwVector2d max)
		{
			m_vMin = min;
			m_vMax = max;
		}

		/// <summary>
		/// The x (U) interval.
		/// </summary>
		public IwExtent1d GetXInterval()
		{
			return new IwExtent1d(m_vMin.x, m_vMax.x);
		}

		/// <summary>
		/// The y (V) interval.
		/// </summary>
		public IwExtent1d GetYInterval()
		{
			return new IwExtent1d(m_vMin.y, m_vMax.y);
		}

		/// <summary>
		/// Sets the interval of one axis: 0 is x (U), 1 is y (V).
		/// </summary>
		public void SetInterval(int lAxis, IwExtent1d crInterval)
		{
			if (lAxis == 0)
			{
				m_vMin.x = crInterval.Min;
				m_vMax.x = crInterval.Max;
			}
			else if (lAxis == 1)
			{
				m_vMin.y = crInterval.Min;
				m_vMax.y = crInterval.Max;
			}
			else
			{
				IwAssert.Fails();
			}
		}

		/// <summary>
		/// Sets the U (x) or V (y) interval.
		/// </summary>
		public void SetInterval(IwSrfParamType eDirection, IwExtent1d crInterval)
		{
			SetInterval(eDirection == IwSrfParamType.UDirection ? 0 : 1, crInterval);
		}

		public void AddPoint2d(IwVector2d rPoint)
		{
			if (rPoint.x < m_vMin.x) m_vMin.x = rPoint.x;
			if (rPoint.y < m_vMin.y) m_vMin.y = rPoint.y;
			if (rPoint.x > m_vMax.x) m_vMax.x = rPoint.x;
			if (rPoint.y > m_vMax.y) m_vMax.y = rPoint.y;
		}

		/// <summary>
		/// Interpolates on both axes: (0, 0) gives Min and (1, 1) gives Max.
		/// </summary>
		public IwVector2d Evaluate(double dNormalizedX, double dNormalizedY)
		{
			return new IwVector2d(m_vMin.x + dNormalizedX * (m_vMax.x - m_vMin.x), m_vMin.y + dNormalizedY * (m_vMax.y - m_vMin.y));
		}

		/// <summary>
		/// True when the point is inside or on the boundary.
		/// </summary>
		public bool ContainsPoint2d(IwVector2d rPoint)
		{
			return ContainsPoint2d(rPoint, 0.0);
		}

		/// <summary>
		/// True when the point is inside the rectangle grown by the tolerance on every side.
		/// </summary>
		public bool ContainsPoint2d(IwVector2d rPoint, double dTolerance)
		{
			return rPoint.x + dTolerance >= m_vMin.x && rPoint.y + dTolerance >= m_vMin.y
				&& rPoint.x - dTolerance <= m_vMax.x && rPoint.y - dTolerance <= m_vMax.y;
		}

		/// <summary>
		/// The point moved into the rectangle, each axis on its own.
		/// </summary>
		public IwVector2d ClampPoint2d(IwVector2d rPoint)
		{
			return new IwVector2d(Math.Max(m_vMin.x, Math.Min(m_vMax.x, rPoint.x)), Math.Max(m_vMin.y, Math.Min(m_vMax.y, rPoint.y)));
		}

		/// <summary>
		/// True when the point is in the rectangle (within <see cref="IwMath.ZeroTolerance"/>) and
		/// on one of its sides.
		/// </summary>
		public bool IsPoint2dOnBoundary(IwVector2d rPoint)
		{
			return IsPoint2dOnBoundary(rPoint, IwMath.ZeroTolerance);
		}

		/// <summary>
		/// True when the point is in the rectangle grown by the tolerance and within the tolerance
		/// of one of its sides.
		/// </summary>
		public bool IsPoint2dOnBoundary(IwVector2d rPoint, double dTolerance)
		{
			if (!ContainsPoint2d(rPoint, dTolerance))
				return false;
			return Math.Abs(rPoint.x - m_vMin.x) <= dTolerance || Math.Abs(rPoint.x - m_vMax.x) <= dTolerance
				|| Math.Abs(rPoint.y - m_vMin.y) <= dTolerance || Math.Abs(rPoint.y - m_vMax.y) <= dTolerance;
		}

		/// <summary>
		/// True when the point is within the tolerance of a corner on both axes.
		/// </summary>
		public bool IsPoint2dAtCorner(IwVector2d rPoint, double dTolerance)
		{
			bool onX = Math.Abs(rPoint.x - m_vMin.x) <= dTolerance || Math.Abs(rPoint.x - m_vMax.x) <= dTolerance;
			bool onY = Math.Abs(rPoint.y - m_vMin.y) <= dTolerance || Math.Abs(rPoint.y - m_vMax.y) <= dTolerance;
			return onX && onY;
		}

		/// <summary>
		/// Both corners inside the other rectangle (shared sides count).
		/// </summary>
		public bool IsContainedBy(IwExtent2d crOther)
		{
			return m_vMin.x >= crOther.m_vMin.x && m_vMin.y >= crOther.m_vMin.y
				&& m_vMax.x <= crOther.m_vMax.x && m_vMax.y <= crOther.m_vMax.y;
		}

		/// <summary>
		/// True when the rectangles are separated on an axis; touching ones are not disjoint.
		/// </summary>
		public bool AreDisjoint(IwExtent2d crOther)
		{
			return m_vMin.x > crOther.m_vMax.x || m_vMin.y > crOther.m_vMax.y
				|| m_vMax.x < crOther.m_vMin.x || m_vMax.y < crOther.m_vMin.y;
		}

		/// <summary>
		/// True when the rectangles meet in one corner point only: a side of each touches on x
		/// and on y (as neighbouring leaves of one subdivision do, with equal values).
		/// </summary>
		public bool IsTouchingOnePointAt2DCorner(IwExtent2d crOther)
		{
			return (m_vMax.x == crOther.m_vMin.x || m_vMin.x == crOther.m_vMax.x)
				&& (m_vMax.y == crOther.m_vMin.y || m_vMin.y == crOther.m_vMax.y);
		}

		/// <summary>
		/// Moves the sides outward by dx on x and dy on y (inward when negative).
		/// </summary>
		public void ExpandAbsolute(double dExpansionX, double dExpansionY)
		{
			m_vMin.x -= dExpansionX;
			m_vMin.y -= dExpansionY;
			m_vMax.x += dExpansionX;
			m_vMax.y += dExpansionY;
		}

		/// <summary>
		/// Moves every side outward by the factor times the diagonal length.
		/// </summary>
		public void ExpandRelative(double dExpansionFactor)
		{
			double expansion = DiagonalVector.Length() * dExpansionFactor;
			ExpandAbsolute(expansion, expansion);
		}

		/// <summary>
		/// Writes the smallest rectangle holding both into the result.
		/// </summary>
		public void Union(IwExtent2d crOther, ref IwExtent2d rResult)
		{
			rResult.m_vMin.x = Math.Min(m_vMin.x, crOther.m_vMin.x);
			rResult.m_vMin.y = Math.Min(m_vMin.y, crOther.m_vMin.y);
			rResult.m_vMax.x = Math.Max(m_vMax.x, crOther.m_vMax.x);
			rResult.m_vMax.y = Math.Max(m_vMax.y, crOther.m_vMax.y);
		}

		/// <summary>
		/// Writes the overlap into the result and returns it. The rectangles should not be
		/// disjoint.
		/// </summary>
		public IwExtent2d Intersect(IwExtent2d crOther, ref IwExtent2d rResult)
		{
			IwAssert.IsTrue(!AreDisjoint(crOther));
			double minX = Math.Max(m_vMin.x, crOther.m_vMin.x);
			double minY = Math.Max(m_vMin.y, crOther.m_vMin.y);
			double maxX = Math.Min(m_vMax.x, crOther.m_vMax.x);
			double maxY = Math.Min(m_vMax.y, crOther.m_vMax.y);
			rResult.m_vMin = new IwVector2d(minX, minY);
			rResult.m_vMax = new IwVector2d(maxX, maxY);
			return rResult;
		}

		/// <summary>
		/// Intersects the line point + t vector with the rectangle. rlNumFound is 0 when the line
		/// misses it, otherwise 2 with the entry and exit parameters (equal when it only touches).
		/// </summary>
		public void IntersectLine(IwVector2d crLinePoint, IwVector2d crLineVector, out int rlNumFound, out double rdTEnter, out double rdTExit)
		{
			rlNumFound = 0;
			rdTEnter = 0.0;
			rdTExit = 0.0;
			double tEnter = -1.7976931348623158e+307;
			double tExit = 1.7976931348623158e+307;
			for (int axis = 0; axis < 2; axis++)
			{
				double p = crLinePoint[axis];
				double v = crLineVector[axis];
				double lo = m_vMin[axis];
				double hi = m_vMax[axis];
				if (Math.Abs(v) > 1e-12)
				{
					double t1 = (lo - p) / v;
					double t2 = (hi - p) / v;
					if (t1 > t2)
						IwMath.Swap(ref t1, ref t2);
					tEnter = Math.Max(tEnter, t1);
					tExit = Math.Min(tExit, t2);
				}
				else if (p < lo || p > hi)
				{
					// Parallel to this slab and outside it.
					return;
				}
			}
			if (tEnter > tExit)
				return;
			rlNumFound = 2;
			rdTEnter = tEnter;
			rdTExit = tExit;
		}

		/// <summary>
		/// The part of the line point + t vector that lies in the rectangle, as a t interval.
		/// rbOverlaps is false when the line misses the rectangle.
		/// </summary>
		public void TrimLine2d(IwVector2d crLinePoint, IwVector2d crLineVector, out bool rbOverlaps, ref IwExtent1d rInterval)
		{
			IntersectLine(crLinePoint, crLineVector, out int numFound, out double tEnter, out double tExit);
			rbOverlaps = numFound > 0;
			if (rbOverlaps)
				rInterval.SetMinMax(tEnter, tExit);
		}

		/// <summary>
		/// The largest t up to dTMax for which point + t vector stays in the rectangle, the point
		/// being inside. dTMax is returned when the segment does not leave it.
		/// </summary>
		public double ClipLine2d(IwVector2d crLinePoint, IwVector2d crLineVector, double dTMax)
		{
			double t = dTMax;
			for (int axis = 0; axis < 2; axis++)
			{
				double v = crLineVector[axis];
				if (v > 1e-12)
					t = Math.Min(t, (m_vMax[axis] - crLinePoint[axis]) / v);
				else if (v < -1e-12)
					t = Math.Min(t, (m_vMin[axis] - crLinePoint[axis]) / v);
			}
			return Math.Max(t, 0.0);
		}

		/// <summary>
		/// Maps a point of this rectangle to the same relative place in the other one. With
		/// bSwapUV the relative u and v are exchanged on the way.
		/// </summary>
		public void Point2dMapToDomain(IwVector2d crPoint, IwExtent2d crOtherDomain, bool bSwapUV, ref IwVector2d rMappedPoint)
		{
			IwVector2d diagonal = DiagonalVector;
			double u = diagonal.x == 0.0 ? 0.0 : (crPoint.x - m_vMin.x) / diagonal.x;
			double v = diagonal.y == 0.0 ? 0.0 : (crPoint.y - m_vMin.y) / diagonal.y;
			if (bSwapUV)
				IwMath.Swap(ref u, ref v);
			rMappedPoint = crOtherDomain.Evaluate(u, v);
		}

		public override string ToString()
		{
			return "[" + m_vMin.ToString() + ", " + m_vMax.ToString() + "]";
		}

		/// <summary>
		/// Draws the four sides in the current draw context.
		/// </summary>
		public void Draw()
		{
			IwVector3d p0 = new IwVector3d(m_vMin.x, m_vMin.y, 0.0);
			IwVector3d p1 = new IwVector3d(m_vMax.x, m_vMin.y, 0.0);
			IwVector3d p2 = new IwVector3d(m_vMax.x, m_vMax.y, 0.0);
			IwVector3d p3 = new IwVector3d(m_vMin.x, m_vMax.y, 0.0);
			Gfx.DrawLine(p0, p1);
			Gfx.DrawLine(p1, p2);
			Gfx.DrawLine(p2, p3);
			Gfx.DrawLine(p3, p0);
		}
	}
}
