using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// A curve offset from a base curve in a plane: P(t) = C(t) + d * U(t), where U is the unit
	/// vector of C'(t) x N and N the normal of the offset plane. A positive distance offsets to the
	/// right-hand side of the curve seen from N. The curve keeps the base curve's parameter over
	/// the given interval.
	/// </summary>
	[Serializable]
	public class IwOffsetCurve : IwCurve
	{
		private IwCurve m_pBaseCurve;
		private IwExtent1d m_vInterval;
		private IwVector3d m_vPlaneNormal;
		private double m_dOffsetDistance;

		public IwOffsetCurve(int lDim, IwCurve pBaseCurve, IwExtent1d crInterval, IwVector3d crPlaneNormal, double dOffsetDistance)
			: base(lDim)
		{
			m_pBaseCurve = pBaseCurve;
			m_vInterval = crInterval;
			m_vPlaneNormal = crPlaneNormal;
			m_vPlaneNormal.Unitize();
			m_dOffsetDistance = dOffsetDistance;
		}

		public IwOffsetCurve(IwOffsetCurve crSource)
			: base(crSource)
		{
			m_pBaseCurve = crSource.m_pBaseCurve;
			m_vInterval = crSource.m_vInterval;
			m_vPlaneNormal = crSource.m_vPlaneNormal;
			m_dOffsetDistance = crSource.m_dOffsetDistance;
		}

		public override void Copy(out IwCurve rpNewCurve)
		{
			rpNewCurve = new IwOffsetCurve(this);
		}

		public override IwExtent1d NaturalInterval => m_vInterval;

		public override int Degree => m_pBaseCurve.Degree;

		/// <summary>
		/// The point and the first two derivatives in closed form from the base curve's first three
		/// derivatives; higher derivatives by central differences of the one below.
		/// </summary>
		public override void Evaluate(double dParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
		{
			int nExact = Math.Min(lNumDerivatives, 2);
			IwVector3d[] aBase = new IwVector3d[nExact + 2];
			m_pBaseCurve.Evaluate(dParameter, nExact + 1, bFromLeft, aBase);
			IwVector3d vV = aBase[1] * m_vPlaneNormal;
			double dL = vV.Length();
			// Where the tangent vanishes or runs along N there is no offset direction.
			IwVector3d vU = dL > 1e-24 ? vV / dL : new IwVector3d();
			aPointAndDerivatives[0] = aBase[0] + m_dOffsetDistance * vU;
			if (nExact >= 1 && dL > 1e-24)
			{
				IwVector3d vV1 = aBase[2] * m_vPlaneNormal;
				double dL1 = vU.Dot(vV1);
				IwVector3d vU1 = (vV1 - dL1 * vU) / dL;
				aPointAndDerivatives[1] = aBase[1] + m_dOffsetDistance * vU1;
				if (nExact == 2)
				{
					IwVector3d vV2 = aBase[3] * m_vPlaneNormal;
					double dL2 = vU1.Dot(vV1) + vU.Dot(vV2);
					// U = V / L, so U'' = (V'' - 2 U' L' - U L'') / L.
					IwVector3d vU2 = (vV2 - 2.0 * dL1 * vU1 - dL2 * vU) / dL;
					aPointAndDerivatives[2] = aBase[2] + m_dOffsetDistance * vU2;
				}
			}
			else
			{
				for (int i = 1; i <= nExact; i++)
					aPointAndDerivatives[i] = aBase[i];
			}
			if (lNumDerivatives > 2)
			{
				double dH = 1e-6 * (1.0 + m_vInterval.Length);
				IwVector3d[] aPlus = new IwVector3d[lNumDerivatives];
				IwVector3d[] aMinus = new IwVector3d[lNumDerivatives];
				Evaluate(dParameter + dH, lNumDerivatives - 1, bFromLeft, aPlus);
				Evaluate(dParameter - dH, lNumDerivatives - 1, bFromLeft, aMinus);
				for (int i = 3; i <= lNumDerivatives; i++)
					aPointAndDerivatives[i] = (aPlus[i - 1] - aMinus[i - 1]) / (2.0 * dH);
			}
		}

		public override void EvaluatePoint(double dParameter, out IwVector3d rPoint)
		{
			IwVector3d[] aPoint = new IwVector3d[1];
			Evaluate(dParameter, 0, true, aPoint);
			rPoint = aPoint[0];
		}
	}
}
