using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// A curve seen projected along a direction onto the plane through a point with that direction
	/// as its normal; it runs over the projected curve's interval. The solvers use it to find where
	/// two curves cross as seen along the direction. Only parallel projection is handled.
	/// </summary>
	[Serializable]
	public class IwProjectedCurve : IwCurve
	{
		private IwCurve m_pCurve;
		private IwVector3d m_vOrigin;
		private IwVector3d m_vDirection;
		private IwProjectionType m_eProjectionType;

		public IwProjectedCurve()
			: base(3)
		{
		}

		public IwProjectedCurve(IwProjectedCurve crSource)
			: base(crSource)
		{
			m_pCurve = crSource.m_pCurve;
			m_vOrigin = crSource.m_vOrigin;
			m_vDirection = crSource.m_vDirection;
			m_eProjectionType = crSource.m_eProjectionType;
		}

		/// <summary>
		/// Sets the curve to project, the plane point, the projection direction (the plane normal)
		/// and the projection type.
		/// </summary>
		public void SetCanonical(IwCurve pCurve, IwVector3d crOrigin, IwVector3d crDirection, IwProjectionType eProjectionType)
		{
			IwAssert.IsTrue(eProjectionType == IwProjectionType.Parallel);
			m_pCurve = pCurve;
			m_vOrigin = crOrigin;
			m_vDirection = crDirection;
			m_vDirection.Unitize();
			m_eProjectionType = eProjectionType;
		}

		public IwCurve Curve => m_pCurve;

		public override void Copy(out IwCurve rpNewCurve)
		{
			rpNewCurve = new IwProjectedCurve(this);
		}

		public override IwExtent1d NaturalInterval => m_pCurve.NaturalInterval;

		/// <summary>
		/// The projected point, and the derivatives with their components along the direction removed.
		/// </summary>
		public override void Evaluate(double dParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
		{
			m_pCurve.Evaluate(dParameter, lNumDerivatives, bFromLeft, aPointAndDerivatives);
			aPointAndDerivatives[0] = aPointAndDerivatives[0] - (aPointAndDerivatives[0] - m_vOrigin).Dot(m_vDirection) * m_vDirection;
			for (int i = 1; i <= lNumDerivatives; i++)
			{
				aPointAndDerivatives[i] = aPointAndDerivatives[i] - aPointAndDerivatives[i].Dot(m_vDirection) * m_vDirection;
			}
		}

		public override void EvaluatePoint(double dParameter, out IwVector3d rPoint)
		{
			m_pCurve.EvaluatePoint(dParameter, out rPoint);
			rPoint = rPoint - (rPoint - m_vOrigin).Dot(m_vDirection) * m_vDirection;
		}

		public override int Degree => m_pCurve.Degree;
	}
}
