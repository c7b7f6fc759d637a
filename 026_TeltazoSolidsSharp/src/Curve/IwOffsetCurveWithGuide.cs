using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// A curve offset from a base curve towards a guide curve: P(t) = C(t) + d * U(t), where U is
	/// the unit vector from C(t) to the guide point G(s), s being t mapped linearly from the base
	/// interval onto the guide's natural interval. The curve keeps the base curve's parameter over
	/// the given interval. Derivatives are central differences of the point.
	/// </summary>
	[Serializable]
	public class IwOffsetCurveWithGuide : IwCurve
	{
		private IwCurve m_pBaseCurve;
		private IwExtent1d m_vInterval;
		private IwCurve m_pGuideCurve;
		private double m_dOffsetDistance;

		public IwOffsetCurveWithGuide(int lDim, IwCurve pBaseCurve, IwExtent1d crInterval, IwCurve pGuideCurve, double dOffsetDistance)
			: base(lDim)
		{
			m_pBaseCurve = pBaseCurve;
			m_vInterval = crInterval;
			m_pGuideCurve = pGuideCurve;
			m_dOffsetDistance = dOffsetDistance;
		}

		public IwOffsetCurveWithGuide(IwOffsetCurveWithGuide crSource)
			: base(crSource)
		{
			m_pBaseCurve = crSource.m_pBaseCurve;
			m_vInterval = crSource.m_vInterval;
			m_pGuideCurve = crSource.m_pGuideCurve;
			m_dOffsetDistance = crSource.m_dOffsetDistance;
		}

		public override void Copy(out IwCurve rpNewCurve)
		{
			rpNewCurve = new IwOffsetCurveWithGuide(this);
		}

		public override IwExtent1d NaturalInterval => m_vInterval;

		public override int Degree => m_pBaseCurve.Degree;

		public override void EvaluatePoint(double dParameter, out IwVector3d rPoint)
		{
			m_pBaseCurve.EvaluatePoint(dParameter, out IwVector3d vBase);
			IwExtent1d vGuideInterval = m_pGuideCurve.NaturalInterval;
			double dRatio = m_vInterval.Length > 0.0 ? (dParameter - m_vInterval.Min) / m_vInterval.Length : 0.0;
			m_pGuideCurve.EvaluatePoint(vGuideInterval.Evaluate(dRatio), out IwVector3d vGuide);
			IwVector3d vDirection = vGuide - vBase;
			double dLength = vDirection.Length();
			// Where the guide meets the base curve there is no offset direction.
			rPoint = dLength > 1e-24 ? vBase + (m_dOffsetDistance / dLength) * vDirection : vBase;
		}

		public override void Evaluate(double dParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
		{
			EvaluatePoint(dParameter, out aPointAndDerivatives[0]);
			if (lNumDerivatives < 1)
				return;
			double dH = 1e-6 * (1.0 + m_vInterval.Length);
			IwVector3d[] aPlus = new IwVector3d[lNumDerivatives];
			IwVector3d[] aMinus = new IwVector3d[lNumDerivatives];
			Evaluate(dParameter + dH, lNumDerivatives - 1, bFromLeft, aPlus);
			Evaluate(dParameter - dH, lNumDerivatives - 1, bFromLeft, aMinus);
			for (int i = 1; i <= lNumDerivatives; i++)
				aPointAndDerivatives[i] = (aPlus[i - 1] - aMinus[i - 1]) / (2.0 * dH);
		}
	}
}
