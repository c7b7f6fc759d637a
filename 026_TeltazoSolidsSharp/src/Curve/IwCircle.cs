using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	/// <summary>
	/// An ellipse with equal radii. Parameters are angles in degrees, as for IwEllipse.
	/// </summary>
	[Serializable]
	public class IwCircle : IwEllipse
	{
		public IwCircle(IwVector3d crCenter, IwVector3d crXAxis, IwVector3d crYAxis, IwPeriodicExtent1d crAnalDomain, double dRadius, int lDimension)
			: base(crCenter, crXAxis, crYAxis, crAnalDomain, dRadius, dRadius, lDimension)
		{
		}

		public IwCircle(IwCircle crSource)
			: base(crSource)
		{
		}

		public override void Copy(out IwCurve rpNewCurve)
		{
			rpNewCurve = new IwCircle(this);
		}

		/// <summary>
		/// Setting the radius sets both radii of the ellipse.
		/// </summary>
		public double Radius
		{
			get { return XRadius; }
			set
			{
				XRadius = value;
				YRadius = value;
			}
		}

		public void GetCanonical(ref IwAxis2Placement rOrigin, out double rdRadius)
		{
			rOrigin = m_vPosition;
			rdRadius = XRadius;
		}

		public override IwBSplineCurve GetNURBS(bool bAnalytic)
		{
			if (!bAnalytic)
			{
				return base.GetNURBS(bAnalytic);
			}
			IwBSplineCurve rpNewCurve = new IwBSCircle(m_vPosition.Origin, m_vPosition.XAxis, m_vPosition.YAxis, new IwExtent1d(m_vAnalInterval.Min, m_vAnalInterval.Max), Radius, Dimension, null);
			rpNewCurve.EditParameterization(new IwExtent1d(m_vAnalInterval.Min, m_vAnalInterval.Max));
			return rpNewCurve;
		}
	}
}
