using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// A surface ray (an iso curve of the surface) whose 3D image lies in one plane. It evaluates as
	/// the ray it wraps, with the same parameterization, and keeps the plane: point and unit normal.
	/// </summary>
	[Serializable]
	public class IwPlanarIsoCurve : IwCurve
	{
		private IwCurve m_pIsoCurve;
		private IwVector3d m_sPlanePoint;
		private IwVector3d m_sPlaneNormal;

		public IwPlanarIsoCurve(IwCurve pIsoCurve, IwVector3d sPlanePoint, IwVector3d sPlaneNormal)
			: base(3)
		{
			m_pIsoCurve = pIsoCurve;
			m_sPlanePoint = sPlanePoint;
			m_sPlaneNormal = sPlaneNormal;
		}

		public IwPlanarIsoCurve(IwPlanarIsoCurve crSource)
			: base(crSource)
		{
			m_pIsoCurve = crSource.m_pIsoCurve;
			m_sPlanePoint = crSource.m_sPlanePoint;
			m_sPlaneNormal = crSource.m_sPlaneNormal;
		}

		/// <summary>The wrapped iso curve.</summary>
		public IwCurve IsoCurve => m_pIsoCurve;

		public IwVector3d PlanePoint => m_sPlanePoint;

		public IwVector3d PlaneNormal => m_sPlaneNormal;

		/// <summary>
		/// The iso curve pRayCurve (of pSurface at dConstantValue in eParamType) as a planar iso curve
		/// when 17 samples of it lie within dScale of the plane through its start, middle and end; null
		/// when it is not planar or those three points are collinear (a straight ray needs no plane).
		/// </summary>
		public static IwCurve CreateIfPlanar(IwSurface pSurface, IwSrfParamType eParamType, double dConstantValue, double dScale, IwCurve pRayCurve)
		{
			if (pRayCurve == null)
				return null;
			IwExtent1d sInterval = pRayCurve.NaturalInterval;
			IwVector3d sStart, sMiddle, sEnd;
			pRayCurve.EvaluatePoint(sInterval.Min, out sStart);
			pRayCurve.EvaluatePoint(sInterval.Evaluate(0.5), out sMiddle);
			pRayCurve.EvaluatePoint(sInterval.Max, out sEnd);
			IwVector3d sNormal = (sMiddle - sStart) * (sEnd - sStart);
			double dLength = sNormal.Length();
			if (dLength <= 1e-12 * (1.0 + (sMiddle - sStart).LengthSquared() + (sEnd - sStart).LengthSquared()))
				return null;
			sNormal = (1.0 / dLength) * sNormal;
			for (int i = 0; i <= 16; i++)
			{
				IwVector3d sPoint;
				pRayCurve.EvaluatePoint(sInterval.Evaluate(i / 16.0), out sPoint);
				if (Math.Abs((sPoint - sStart).Dot(sNormal)) > dScale)
					return null;
			}
			return new IwPlanarIsoCurve(pRayCurve, sStart, sNormal);
		}

		public override void Copy(out IwCurve rpNewCurve)
		{
			rpNewCurve = new IwPlanarIsoCurve(this);
		}

		public override IwExtent1d NaturalInterval => m_pIsoCurve.NaturalInterval;

		public override void Evaluate(double dParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
		{
			m_pIsoCurve.Evaluate(dParameter, lNumDerivatives, bFromLeft, aPointAndDerivatives);
		}

		public override void EvaluatePoint(double dParameter, out IwVector3d rPoint)
		{
			m_pIsoCurve.EvaluatePoint(dParameter, out rPoint);
		}

		public override int Degree => m_pIsoCurve.Degree;
	}
}
