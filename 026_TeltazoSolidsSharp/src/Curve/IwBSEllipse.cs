using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// An elliptic arc held as an exact rational quadratic B-spline, together with its analytic
	/// data: the frame, the two radii and the angle interval in degrees, which is the STEP
	/// interval. A point at angle t is origin + XRadius*cos(t)*XAxis + YRadius*sin(t)*YAxis.
	/// </summary>
	[Serializable]
	public class IwBSEllipse : IwBSplineCurve
	{
		protected IwAxis2Placement m_vPosition;

		public double m_radiusAtXAxis;

		public double m_radiusAtYAxis;

		protected IwExtent1d m_vAngleInterval;

		/// <summary>
		/// Builds the arc over crAngleInterval (degrees, at most 360 long). A given NURBS is taken
		/// as the curve's representation; without one the exact arc is built.
		/// </summary>
		public IwBSEllipse(IwVector3d crCenter, IwVector3d crXAxis, IwVector3d crYAxis, IwExtent1d crAngleInterval, double dRadiusAtXAxis, double dRadiusAtYAxis, int lDimension, IwNurbsCurve cpOptNurbsCurve)
			: base(lDimension, cpOptNurbsCurve)
		{
			IwAssert.IsTrue(dRadiusAtXAxis > 1E-12);
			IwAssert.IsTrue(dRadiusAtYAxis > 1E-12);
			IwAssert.IsTrue(crAngleInterval.Length <= 360.0 + 1E-12);
			m_vPosition = new IwAxis2Placement(false);
			m_vPosition.SetCanonical(crCenter, crXAxis, crYAxis);
			m_radiusAtXAxis = dRadiusAtXAxis;
			m_radiusAtYAxis = dRadiusAtYAxis;
			m_vAngleInterval = crAngleInterval;
			m_eBSplineCurveForm = IwBSplineCurveForm.EllipticArc;
			if (cpOptNurbsCurve == null)
			{
				MakeNurbCurve();
			}
		}

		public IwBSEllipse(IwVector3d crCenter, IwVector3d crXAxis, IwVector3d crYAxis, IwExtent1d crAngleInterval, double dRadiusAtXAxis, double dRadiusAtYAxis)
			: this(crCenter, crXAxis, crYAxis, crAngleInterval, dRadiusAtXAxis, dRadiusAtYAxis, 3, null)
		{
		}

		public IwBSEllipse(IwBSEllipse crSource)
			: base(crSource)
		{
			m_vPosition = crSource.m_vPosition;
			m_radiusAtXAxis = crSource.m_radiusAtXAxis;
			m_radiusAtYAxis = crSource.m_radiusAtYAxis;
			m_vAngleInterval = crSource.m_vAngleInterval;
		}

		public override void Copy(out IwCurve rpNewCurve)
		{
			rpNewCurve = new IwBSEllipse(this);
		}

		public static void CreateCanonical(IwAxis2Placement crOrigin, double dRadius1, double dRadius2, out IwBSEllipse rpNewEllipse)
		{
			rpNewEllipse = new IwBSEllipse(crOrigin.Origin, crOrigin.XAxis, crOrigin.YAxis, new IwExtent1d(0.0, 360.0), dRadius1, dRadius2, 3, null);
		}

		public IwAxis2Placement Position => m_vPosition;

		public double XRadius => m_radiusAtXAxis;

		public double YRadius => m_radiusAtYAxis;

		public double StartAngleInDegrees => m_vAngleInterval.Min;

		public double EndAngleInDegrees => m_vAngleInterval.Max;

		public void GetCanonical(ref IwAxis2Placement rOrigin, out double rdRadius1, out double rdRadius2)
		{
			rOrigin = m_vPosition;
			rdRadius1 = m_radiusAtXAxis;
			rdRadius2 = m_radiusAtYAxis;
		}

		/// <summary>
		/// The STEP parameter is the angle in degrees.
		/// </summary>
		public override IwExtent1d STEPInterval => m_vAngleInterval;

		public override bool IsAnalytic => true;

		/// <summary>
		/// Evaluates the analytic form at an angle in degrees; each derivative carries a factor
		/// pi/180.
		/// </summary>
		public override void EvaluateSTEP(double dSTEPParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
		{
			double dRad = IwMath.DegreesToRadians(dSTEPParameter);
			double dFactor = 1.0;
			for (int i = 0; i <= lNumDerivatives; i++)
			{
				double dPhase = dRad + i * Math.PI / 2.0;
				IwVector3d v = dFactor * (m_radiusAtXAxis * Math.Cos(dPhase) * m_vPosition.XAxis + m_radiusAtYAxis * Math.Sin(dPhase) * m_vPosition.YAxis);
				aPointAndDerivatives[i] = i == 0 ? m_vPosition.Origin + v : v;
				dFactor *= Math.PI / 180.0;
			}
		}

		/// <summary>
		/// The angle in [0, 360) of a point on the ellipse.
		/// </summary>
		public override void STEPInversion(IwVector3d crPointOnCurve, out double rdAnalyticParameter)
		{
			IwVector3d rel = crPointOnCurve - m_vPosition.Origin;
			double dAngle = Math.Atan2(rel.Dot(m_vPosition.YAxis) / m_radiusAtYAxis, rel.Dot(m_vPosition.XAxis) / m_radiusAtXAxis);
			if (dAngle < 0.0)
			{
				dAngle += 2.0 * Math.PI;
			}
			rdAnalyticParameter = IwMath.RadiansToDegrees(dAngle);
		}

		/// <summary>
		/// Sets a new angle interval and rebuilds the arc over it.
		/// </summary>
		public override void AdjustSTEPInterval(IwExtent1d crNewSTEPInterval)
		{
			if (IwMath.AreSame(crNewSTEPInterval.Min, m_vAngleInterval.Min) && IwMath.AreSame(crNewSTEPInterval.Max, m_vAngleInterval.Max))
			{
				return;
			}
			Notify(IwNotifyOperation.PreEditNotification, null, null);
			m_vAngleInterval = crNewSTEPInterval;
			SetNurbCurvePointer(null, true);
			MakeNurbCurve();
			Notify(IwNotifyOperation.PostEditNotification, null, null);
		}

		/// <summary>
		/// Builds the exact arc: one rational quadratic piece per at most 90 degrees, the middle
		/// control point of each on the tangents at its ends with weight cos(half the piece
		/// angle), double interior knots; the parameter is the angle in degrees at the ends and
		/// joins of the pieces (the analytic interval, as IwEllipse.GetNURBS and the IGES reader take it).
		/// </summary>
		public override void MakeNurbCurve()
		{
			if (NurbsCurve != null)
			{
				return;
			}
			double dStart = IwMath.DegreesToRadians(m_vAngleInterval.Min);
			double dSweep = IwMath.DegreesToRadians(m_vAngleInterval.Length);
			int lNumArcs = Math.Max(1, (int)Math.Ceiling(dSweep / (Math.PI / 2.0) - 1E-9));
			double dStep = dSweep / lNumArcs;
			double dMidWeight = Math.Cos(dStep / 2.0);
			IwVector4d[] aPoints = new IwVector4d[2 * lNumArcs + 1];
			double[] adKnots = new double[2 * lNumArcs + 4];
			for (int i = 0; i <= 2 * lNumArcs; i++)
			{
				double dAngle = dStart + i * dStep / 2.0;
				double dScale = (i & 1) == 0 ? 1.0 : 1.0 / dMidWeight;
				IwVector3d p = m_vPosition.Origin + dScale * (m_radiusAtXAxis * Math.Cos(dAngle) * m_vPosition.XAxis + m_radiusAtYAxis * Math.Sin(dAngle) * m_vPosition.YAxis);
				aPoints[i] = new IwVector4d(p.x, p.y, p.z, (i & 1) == 0 ? 1.0 : dMidWeight);
			}
			for (int i = 0; i < 3; i++)
			{
				adKnots[i] = m_vAngleInterval.Min;
				adKnots[adKnots.Length - 1 - i] = m_vAngleInterval.Max;
			}
			for (int i = 1; i < lNumArcs; i++)
			{
				adKnots[2 * i + 1] = m_vAngleInterval.Evaluate((double)i / lNumArcs);
				adKnots[2 * i + 2] = m_vAngleInterval.Evaluate((double)i / lNumArcs);
			}
			SetNurbCurvePointer(new IwNurbsCurve(2, adKnots, aPoints), false);
		}

		/// <summary>
		/// Moves the B-spline and the frame together; a uniform scale also scales the radii.
		/// </summary>
		public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale)
		{
			base.Transform(crRotateNMove, cpOptScale);
			double dScale = cpOptScale.HasValue ? cpOptScale.Value.x : 1.0;
			IwAxis2Placement scaled = new IwAxis2Placement(false);
			scaled.SetCanonical(m_vPosition.Origin * dScale, m_vPosition.XAxis, m_vPosition.YAxis);
			IwAxis2Placement moved = new IwAxis2Placement(false);
			scaled.TransformAxis2Placement(crRotateNMove, ref moved);
			m_vPosition = moved;
			m_radiusAtXAxis *= dScale;
			m_radiusAtYAxis *= dScale;
		}
	}
}
