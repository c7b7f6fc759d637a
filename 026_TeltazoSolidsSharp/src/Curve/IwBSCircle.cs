using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// A circular arc held as an exact rational B-spline: an IwBSEllipse with equal radii. The
	/// STEP interval is the angle interval in degrees.
	/// </summary>
	[Serializable]
	public class IwBSCircle : IwBSEllipse
	{
		public IwBSCircle(IwVector3d crCenter, IwVector3d crXAxis, IwVector3d crYAxis, IwExtent1d crAngleInterval, double dRadius, int lDimension, IwNurbsCurve cpOptNurbsCurve)
			: base(crCenter, crXAxis, crYAxis, crAngleInterval, dRadius, dRadius, lDimension, cpOptNurbsCurve)
		{
			m_eBSplineCurveForm = IwBSplineCurveForm.CircularArc;
		}

		public IwBSCircle(IwVector3d crCenter, IwVector3d crXAxis, IwVector3d crYAxis, IwExtent1d crAngleInterval, double dRadius, int lDimension)
			: this(crCenter, crXAxis, crYAxis, crAngleInterval, dRadius, lDimension, null)
		{
		}

		public IwBSCircle(IwVector3d crCenter, IwVector3d crXAxis, IwVector3d crYAxis, IwExtent1d crAngleInterval, double dRadius)
			: this(crCenter, crXAxis, crYAxis, crAngleInterval, dRadius, 3, null)
		{
		}

		public IwBSCircle(IwBSCircle crSource)
			: base(crSource)
		{
		}

		public override void Copy(out IwCurve rpNewCurve)
		{
			rpNewCurve = new IwBSCircle(this);
		}

		/// <summary>
		/// A full circle of the given radius in the XY plane of crOrigin.
		/// </summary>
		public static void CreateCanonical(IwAxis2Placement crOrigin, double dRadius, out IwBSCircle rpNewCircle)
		{
			rpNewCircle = new IwBSCircle(crOrigin.Origin, crOrigin.XAxis, crOrigin.YAxis, new IwExtent1d(0.0, 360.0), dRadius, 3, null);
		}

		public double Radius => m_radiusAtXAxis;

		public void GetCanonical(ref IwAxis2Placement rOrigin, out double rdRadius)
		{
			rOrigin = m_vPosition;
			rdRadius = m_radiusAtXAxis;
		}

		public override bool IsPeriodic()
		{
			return Math.Abs(m_vAngleInterval.Length - 360.0) < 1E-12;
		}
	}
}
