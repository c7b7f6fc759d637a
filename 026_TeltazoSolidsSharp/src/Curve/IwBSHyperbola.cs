using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// A hyperbolic arc held as a rational quadratic Bezier B-spline. Its analytic (STEP) parameter
	/// t gives origin + SemiAxis*cosh(t)*XAxis + SemiImageAxis*sinh(t)*YAxis, as for IwHyperbola;
	/// the B-spline runs over the same domain but is not parameterized by t inside it.
	/// </summary>
	[Serializable]
	public class IwBSHyperbola : IwBSplineCurve
	{
		private IwAxis2Placement m_vPosition;
		private IwExtent1d m_vAnalDomain;
		private double m_dSemiAxis;
		private double m_dSemiImageAxis;

		public IwBSHyperbola(IwVector3d crCenter, IwVector3d crXAxis, IwVector3d crYAxis, IwExtent1d crAnalDomain, double dSemiAxis, double dSemiImageAxis, int lDimension)
			: base(lDimension, null)
		{
			IwAssert.IsTrue(dSemiAxis > 1E-12 && dSemiImageAxis > 1E-12);
			m_vPosition = new IwAxis2Placement(false);
			m_vPosition.SetCanonical(crCenter, crXAxis, crYAxis);
			m_vAnalDomain = crAnalDomain;
			m_dSemiAxis = dSemiAxis;
			m_dSemiImageAxis = dSemiImageAxis;
			MakeNurbCurve();
		}

		public IwBSHyperbola(IwBSHyperbola crSource)
			: base(crSource)
		{
			m_vPosition = crSource.m_vPosition;
			m_vAnalDomain = crSource.m_vAnalDomain;
			m_dSemiAxis = crSource.m_dSemiAxis;
			m_dSemiImageAxis = crSource.m_dSemiImageAxis;
		}

		public override void Copy(out IwCurve rpNewCurve)
		{
			rpNewCurve = new IwBSHyperbola(this);
		}

		public static void CreateCanonical(IwAxis2Placement crOrigin, double dSemiAxis, double dSemiImageAxis, out IwBSHyperbola rpNewHyperbola)
		{
			rpNewHyperbola = new IwBSHyperbola(crOrigin.Origin, crOrigin.XAxis, crOrigin.YAxis, new IwExtent1d(-1.0, 1.0), dSemiAxis, dSemiImageAxis, 3);
		}

		public IwAxis2Placement Position => m_vPosition;

		public IwExtent1d AnalDomain => m_vAnalDomain;

		public double SemiAxis => m_dSemiAxis;

		public double SemiImageAxis => m_dSemiImageAxis;

		public override IwExtent1d STEPInterval => m_vAnalDomain;

		public override bool IsAnalytic => true;

		/// <summary>
		/// One rational quadratic Bezier over the analytic domain [t0,t1]: the ends on the hyperbola,
		/// the middle point where their tangents meet, (a*cosh(m), b*sinh(m))/cosh(h) with m the
		/// middle and h the half length of the domain, weighted cosh(h) (given in weighted form, as this
		/// IwNurbsCurve constructor takes its points). Knots are the domain ends.
		/// </summary>
		public override void MakeNurbCurve()
		{
			if (NurbsCurve != null)
			{
				return;
			}
			double a = m_vAnalDomain.Min;
			double b = m_vAnalDomain.Max;
			double m = 0.5 * (a + b);
			double h = 0.5 * (b - a);
			IwVector3d[] aPoints = new IwVector3d[]
			{
				PointAt(a, 1.0),
				PointAt(m, 1.0 / Math.Cosh(h)) * Math.Cosh(h),
				PointAt(b, 1.0)
			};
			SetNurbCurvePointer(new IwNurbsCurve(2, new double[] { a, a, a, b, b, b }, aPoints, new double[] { 1.0, Math.Cosh(h), 1.0 }), false);
		}

		private IwVector3d PointAt(double t, double dScale)
		{
			return m_vPosition.Origin + dScale * (m_dSemiAxis * Math.Cosh(t) * m_vPosition.XAxis + m_dSemiImageAxis * Math.Sinh(t) * m_vPosition.YAxis);
		}

		/// <summary>
		/// Trimming rebuilds the Bezier over the new domain, which stays exact.
		/// </summary>
		public override void Trim(ref IwExtent1d crTrimInterval)
		{
			Notify(IwNotifyOperation.PreEditNotification, null, null);
			m_vAnalDomain = crTrimInterval;
			SetNurbCurvePointer(null, true);
			MakeNurbCurve();
			Notify(IwNotifyOperation.PostEditNotification, null, null);
		}

		public override void STEPInversion(IwVector3d crPointOnCurve, out double rdAnalyticParameter)
		{
			rdAnalyticParameter = Math.Asinh((crPointOnCurve - m_vPosition.Origin).Dot(m_vPosition.YAxis) / m_dSemiImageAxis);
		}

		public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale)
		{
			base.Transform(crRotateNMove, cpOptScale);
			double dScale = cpOptScale.HasValue ? cpOptScale.Value.x : 1.0;
			IwAxis2Placement scaled = new IwAxis2Placement(false);
			scaled.SetCanonical(m_vPosition.Origin * dScale, m_vPosition.XAxis, m_vPosition.YAxis);
			IwAxis2Placement moved = new IwAxis2Placement(false);
			scaled.TransformAxis2Placement(crRotateNMove, ref moved);
			m_vPosition = moved;
			m_dSemiAxis *= dScale;
			m_dSemiImageAxis *= dScale;
		}
	}
}
