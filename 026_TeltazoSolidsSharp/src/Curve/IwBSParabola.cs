using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// A parabolic arc held as a quadratic Bezier B-spline whose parameter is the analytic one: a
	/// point at t is origin + FocalDist*t*t*XAxis + 2*FocalDist*t*YAxis, as for IwParabola.
	/// </summary>
	[Serializable]
	public class IwBSParabola : IwBSplineCurve
	{
		private IwAxis2Placement m_vPosition;
		private IwExtent1d m_vAnalDomain;
		private double m_dFocalDist;

		public IwBSParabola(IwVector3d crCenter, IwVector3d crXAxis, IwVector3d crYAxis, IwExtent1d crAnalDomain, double dFocalDist, int lDimension)
			: base(lDimension, null)
		{
			IwAssert.IsTrue(dFocalDist > 1E-12);
			m_vPosition = new IwAxis2Placement(false);
			m_vPosition.SetCanonical(crCenter, crXAxis, crYAxis);
			m_vAnalDomain = crAnalDomain;
			m_dFocalDist = dFocalDist;
			MakeNurbCurve();
		}

		public IwBSParabola(IwBSParabola crSource)
			: base(crSource)
		{
			m_vPosition = crSource.m_vPosition;
			m_vAnalDomain = crSource.m_vAnalDomain;
			m_dFocalDist = crSource.m_dFocalDist;
		}

		public override void Copy(out IwCurve rpNewCurve)
		{
			rpNewCurve = new IwBSParabola(this);
		}

		public static void CreateCanonical(IwAxis2Placement crOrigin, double dFocalDist, out IwBSParabola rpNewParabola)
		{
			rpNewParabola = new IwBSParabola(crOrigin.Origin, crOrigin.XAxis, crOrigin.YAxis, new IwExtent1d(-1.0, 1.0), dFocalDist, 3);
		}

		public IwAxis2Placement Position => m_vPosition;

		public IwExtent1d AnalDomain => m_vAnalDomain;

		public double FocalDist => m_dFocalDist;

		public override IwExtent1d STEPInterval => m_vAnalDomain;

		public override bool IsAnalytic => true;

		/// <summary>
		/// The Bezier over the analytic domain: the ends on the parabola, the middle point where
		/// their tangents meet. Knots are the domain ends, so parameters are analytic ones.
		/// </summary>
		public override void MakeNurbCurve()
		{
			if (NurbsCurve != null)
			{
				return;
			}
			double a = m_vAnalDomain.Min;
			double b = m_vAnalDomain.Max;
			IwVector3d start = m_vPosition.Origin + m_dFocalDist * a * (a * m_vPosition.XAxis + 2.0 * m_vPosition.YAxis);
			IwVector3d tangent = 2.0 * m_dFocalDist * (a * m_vPosition.XAxis + m_vPosition.YAxis);
			IwVector3d end = m_vPosition.Origin + m_dFocalDist * b * (b * m_vPosition.XAxis + 2.0 * m_vPosition.YAxis);
			IwVector3d middle = start + 0.5 * (b - a) * tangent;
			SetNurbCurvePointer(new IwNurbsCurve(2, new double[] { a, a, a, b, b, b }, new IwVector3d[] { start, middle, end }), false);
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
			rdAnalyticParameter = (crPointOnCurve - m_vPosition.Origin).Dot(m_vPosition.YAxis) / 2.0 / m_dFocalDist;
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
			m_dFocalDist *= dScale;
		}
	}
}
