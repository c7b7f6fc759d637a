using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// A curve of constant parameter on a surface. UDirection holds u at the given value and runs
	/// over the surface's v interval; VDirection holds v and runs over u. The flag says whether
	/// the constant value is at the low end of its domain, so that evaluation there is taken from
	/// inside the surface.
	/// </summary>
	[Serializable]
	public class IwIsoCurve : IwCurve
	{
		private IwSurface m_pSurface;
		private IwSrfParamType m_eParamType;
		private double m_dConstantValue;
		private bool m_bAtMinimum;

		public IwIsoCurve(IwSurface pSurface, IwSrfParamType eParamType, double dConstantValue, bool bAtMinimum)
			: base(3)
		{
			m_pSurface = pSurface;
			m_eParamType = eParamType;
			m_dConstantValue = dConstantValue;
			m_bAtMinimum = bAtMinimum;
		}

		public IwIsoCurve(IwIsoCurve crSource)
			: base(crSource)
		{
			m_pSurface = crSource.m_pSurface;
			m_eParamType = crSource.m_eParamType;
			m_dConstantValue = crSource.m_dConstantValue;
			m_bAtMinimum = crSource.m_bAtMinimum;
		}

		public IwSurface Surface => m_pSurface;

		public IwSrfParamType ParamType => m_eParamType;

		public double ConstantValue => m_dConstantValue;

		public override void Copy(out IwCurve rpNewCurve)
		{
			rpNewCurve = new IwIsoCurve(this);
		}

		public override IwExtent1d NaturalInterval
		{
			get
			{
				IwExtent2d domain = m_pSurface.NaturalUVDomain;
				return m_eParamType == IwSrfParamType.UDirection ? domain.GetYInterval() : domain.GetXInterval();
			}
		}

		private IwVector2d UV(double dParameter)
		{
			return m_eParamType == IwSrfParamType.UDirection ? new IwVector2d(m_dConstantValue, dParameter) : new IwVector2d(dParameter, m_dConstantValue);
		}

		/// <summary>
		/// The surface's derivatives along the running parameter.
		/// </summary>
		public override void Evaluate(double dParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
		{
			IwVector3d[,] aDerivatives;
			if (m_eParamType == IwSrfParamType.UDirection)
			{
				aDerivatives = new IwVector3d[1, lNumDerivatives + 1];
				m_pSurface.Evaluate(UV(dParameter), 0, lNumDerivatives, !m_bAtMinimum, bFromLeft, false, aDerivatives);
				for (int i = 0; i <= lNumDerivatives; i++)
				{
					aPointAndDerivatives[i] = aDerivatives[0, i];
				}
			}
			else
			{
				aDerivatives = new IwVector3d[lNumDerivatives + 1, 1];
				m_pSurface.Evaluate(UV(dParameter), lNumDerivatives, 0, bFromLeft, !m_bAtMinimum, false, aDerivatives);
				for (int i = 0; i <= lNumDerivatives; i++)
				{
					aPointAndDerivatives[i] = aDerivatives[i, 0];
				}
			}
		}

		public override void EvaluatePoint(double dParameter, out IwVector3d rPoint)
		{
			m_pSurface.EvaluatePoint(UV(dParameter), out rPoint);
		}

		public override int Degree => m_pSurface.GetDegree(m_eParamType == IwSrfParamType.UDirection ? IwSrfParamType.VDirection : IwSrfParamType.UDirection);
	}
}
