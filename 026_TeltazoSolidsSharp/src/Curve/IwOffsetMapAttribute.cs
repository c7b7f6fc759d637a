using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// Tags a curve made by IwCompositeCurve's offset with where it came from: whether it is a corner
	/// curve, which side it lies on, the composite index and two segment indices (for a corner, the
	/// segments it joins; else the offset segment and 0).
	/// </summary>
	[Serializable]
	public class IwOffsetMapAttribute : IwAttribute
	{
		public bool m_bIsCorner;
		public bool m_bLeftSide;
		public int m_lCompositeIndex;
		public int m_lSegmentIndex1;
		public int m_lSegmentIndex2;

		public IwOffsetMapAttribute(int lAttributeId, bool bIsCorner, bool bLeftSide, int lCompositeIndex, int lSegmentIndex1, int lSegmentIndex2)
			: base(lAttributeId)
		{
			m_bIsCorner = bIsCorner;
			m_bLeftSide = bLeftSide;
			m_lCompositeIndex = lCompositeIndex;
			m_lSegmentIndex1 = lSegmentIndex1;
			m_lSegmentIndex2 = lSegmentIndex2;
		}

		public override IwAttribute MakeCopy()
		{
			return new IwOffsetMapAttribute(m_lAttributeId, m_bIsCorner, m_bLeftSide, m_lCompositeIndex, m_lSegmentIndex1, m_lSegmentIndex2);
		}
	}
}
