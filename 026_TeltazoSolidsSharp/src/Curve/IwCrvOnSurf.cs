using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// The 3D curve S(c(t)) of a UV curve c on a surface S. It evaluates exactly through the UV
	/// curve and the surface; as a B-spline curve it also holds a NURBS approximation of itself,
	/// which MakeNurbCurve builds when it is missing.
	/// </summary>
	[Serializable]
	public class IwCrvOnSurf : IwBSplineCurve
	{
		private IwCurve m_pUVCurve;
		private IwSurface m_pSurface;
		private IwExtent2d? m_sOptUVDomain;

		public IwCrvOnSurf(IwCurve pUVCurve, IwSurface pSurface)
			: this(pUVCurve, pSurface, null, null)
		{
		}

		public IwCrvOnSurf(IwCurve pUVCurve, IwSurface pSurface, IwExtent2d? sOptUVDomain)
			: this(pUVCurve, pSurface, sOptUVDomain, null)
		{
		}

		/// <summary>
		/// With a UV domain, the surface is evaluated from inside that domain where the UV curve
		/// runs on its edge. lOptMode is taken for the callers that pass it and changes nothing.
		/// The NURBS approximation is made at once only for a UV (2D) curve: a caller that holds a
		/// 3D curve in it (IwFace.EdgeCurveOnClassify) never evaluates it.
		/// </summary>
		public IwCrvOnSurf(IwCurve pUVCurve, IwSurface pSurface, IwExtent2d? sOptUVDomain, int? lOptMode)
			: base()
		{
			m_pUVCurve = pUVCurve;
			m_pSurface = pSurface;
			m_sOptUVDomain = sOptUVDomain;
			if (pUVCurve.Dimension == 2)
				MakeNurbCurve();
		}

		public IwCrvOnSurf(IwCrvOnSurf crSource)
			: base(crSource)
		{
			m_pUVCurve = crSource.m_pUVCurve;
			m_pSurface = crSource.m_pSurface;
			m_sOptUVDomain = crSource.m_sOptUVDomain;
		}

		public IwCurve UVCurve
		{
			get { return m_pUVCurve; }
			set { m_pUVCurve = value; }
		}

		public IwSurface BaseSurface => m_pSurface;

		public override void Copy(out IwCurve rpNewCurve)
		{
			rpNewCurve = new IwCrvOnSurf(this);
		}

		public override IwExtent1d NaturalInterval
		{
			get { return m_pUVCurve.NaturalInterval; }
		}

		/// <summary>
		/// Builds the NURBS approximation of the curve when it has none, to 1e-6 over the UV
		/// curve's interval.
		/// </summary>
		public override void MakeNurbCurve()
		{
			if (NurbsCurve != null)
				return;
			IwExtent1d interval = NaturalInterval;
			IwTArray<double> breaks = new IwTArray<double>(2);
			breaks.Add(interval.Min);
			breaks.Add(interval.Max);
			double dAchieved;
			IwBSplineCurve pApprox;
			ApproximateCurve(IwApproxAlgorithmType.Hermite, breaks, 1.0e-6, out dAchieved, out pApprox, false);
			NurbsCurve = pApprox.NurbsCurve;
		}

		/// <summary>
		/// Chain rule through the UV curve: C' = Su u' + Sv v', C'' = Suu u'^2 + 2 Suv u'v' +
		/// Svv v'^2 + Su u'' + Sv v''. Up to the second derivative.
		/// </summary>
		public override void Evaluate(double dParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
		{
			if (lNumDerivatives > 2)
				IwAssert.Fails();
			IwVector3d[] uv = new IwVector3d[lNumDerivatives + 1];
			m_pUVCurve.Evaluate(dParameter, lNumDerivatives, bFromLeft, uv);
			IwVector2d crUV = new IwVector2d(uv[0].x, uv[0].y);
			bool bUFromLeft = bFromLeft, bVFromLeft = bFromLeft;
			if (m_sOptUVDomain.HasValue)
			{
				IwExtent2d domain = m_sOptUVDomain.Value;
				if (crUV.x >= domain.Max.x) bUFromLeft = true; else if (crUV.x <= domain.Min.x) bUFromLeft = false;
				if (crUV.y >= domain.Max.y) bVFromLeft = true; else if (crUV.y <= domain.Min.y) bVFromLeft = false;
			}
			IwVector3d[,] s = new IwVector3d[3, 3];
			m_pSurface.Evaluate(crUV, lNumDerivatives, lNumDerivatives, bUFromLeft, bVFromLeft, true, s);
			aPointAndDerivatives[0] = s[0, 0];
			if (lNumDerivatives >= 1)
				aPointAndDerivatives[1] = uv[1].x * s[1, 0] + uv[1].y * s[0, 1];
			if (lNumDerivatives >= 2)
				aPointAndDerivatives[2] = (uv[1].x * uv[1].x) * s[2, 0] + (2.0 * uv[1].x * uv[1].y) * s[1, 1] + (uv[1].y * uv[1].y) * s[0, 2]
					+ uv[2].x * s[1, 0] + uv[2].y * s[0, 1];
		}

		public override void EvaluatePoint(double dParameter, out IwVector3d rPoint)
		{
			IwVector3d[] p = new IwVector3d[1];
			Evaluate(dParameter, 0, true, p);
			rPoint = p[0];
		}

		public override void Evaluate1st(double dParameter, bool bFromLeft, out IwVector3d point, out IwVector3d firstDerivative)
		{
			IwVector3d[] p = new IwVector3d[2];
			Evaluate(dParameter, 1, bFromLeft, p);
			point = p[0];
			firstDerivative = p[1];
		}

		public override void Evaluate1stApprox(double dParameter, bool bFromLeft, out IwVector3d point, out IwVector3d firstDerivative)
		{
			Evaluate1st(dParameter, bFromLeft, out point, out firstDerivative);
		}
	}
}
