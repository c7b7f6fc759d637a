using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
	/// <summary>
	/// <para>
	/// IwBSSphere represents a sphere by making use of IwBSSurfOfRevolution, like IwBSTorus.
	/// The generator is a half circle of the sphere radius about the origin in the plane of the
	/// X and Z axes, from latitude -90 to 90 degrees; it is revolved about the Z axis of the
	/// position. The analytic domain is in degrees: longitude 0 to 360 in x, latitude -90 to 90
	/// in y.
	/// </para>
	/// </summary>
	public class IwBSSphere : IwBSSurfOfRevolution
	{
		private double m_dRadius = 0.0; // The sphere radius.
		private bool m_bInsideOut;

		/// <summary>
		/// Constructs an IwBSSphere.
		/// </summary>
		/// <param name="crOrigin">Centre of the sphere</param>
		/// <param name="crXAxis">Direction of longitude 0</param>
		/// <param name="crYAxis">YAxis; X x Y is the polar axis</param>
		/// <param name="crAnalUVDomain">Longitude and latitude range in degrees</param>
		/// <param name="dRadius">Sphere radius</param>
		/// <param name="bSwapUV">The U and V directions are reversed when true</param>
		/// <param name="bInsideOut">The normal points to the centre when true</param>
		/// <param name="bMakeNurbGenCurve">Makes a NURB generator curve</param>
		public IwBSSphere(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis, IwExtent2d crAnalUVDomain,
			double dRadius, bool bSwapUV, bool bInsideOut, bool bMakeNurbGenCurve) :
			base(null, crOrigin, crXAxis, crYAxis, crAnalUVDomain, bSwapUV)
		{
			m_dRadius = dRadius;
			m_bInsideOut = bInsideOut;
			m_bMakeNurbGenCurve = bMakeNurbGenCurve;
			IwVector2d minPoint = crAnalUVDomain.Min;
			IwVector2d maxPoint = crAnalUVDomain.Max;
			IwAssert.IsTrue((minPoint.x >= 0.0) && (maxPoint.x <= 360.0));
			IwAssert.IsTrue((minPoint.y >= -90.0) && (maxPoint.y <= 90.0));

			// The generator lies in the plane of X and the polar axis, with its angle measured
			// from X toward the pole.
			IwAxis2Placement circlePlane = new IwAxis2Placement(false);
			circlePlane.SetCanonical(crOrigin, crXAxis, crXAxis * crYAxis);
			IwBSCircle.CreateCanonical(circlePlane, dRadius, out IwBSCircle circle);
			circle.AdjustSTEPInterval(new IwExtent1d(minPoint.y, maxPoint.y));
			m_pGenCurve = circle;
			MakeNurb();
		}

		/// <summary>
		/// Copy constructor
		/// </summary>
		public IwBSSphere(IwBSSphere crSphere)
			: base(crSphere)
		{
			m_dRadius = crSphere.m_dRadius;
			m_bInsideOut = crSphere.m_bInsideOut;
		}

		public override void Copy(out IwSurface rpNewSurface)
		{
			IwBSSphere pNewSphere = new IwBSSphere(this);
			IwAssert.NotNull(pNewSphere);
			rpNewSurface = pNewSphere;
		}

		/// <summary>
		/// A full sphere of the given radius about the origin of crOrigin, with its poles on the
		/// Z axis.
		/// </summary>
		public static void CreateCanonical(IwAxis2Placement crOrigin, double dRadius, out IwBSSphere rpNewSphere)
		{
			var uvDomain = new IwExtent2d(new IwVector2d(0.0, -90.0), new IwVector2d(360.0, 90.0));
			rpNewSphere = new IwBSSphere(crOrigin.Origin, crOrigin.XAxis, crOrigin.YAxis, uvDomain, dRadius, false, false, false);
		}

		/// <summary>
		/// Retrieves the position and the radius of the sphere.
		/// </summary>
		public void GetCanonical(ref IwAxis2Placement rOrigin, out double rdRadius)
		{
			rOrigin = m_vPosition;
			rdRadius = m_dRadius;
		}

		public override bool InsideOutFlag
		{
			get
			{
				return m_bInsideOut;
			}
		}

		/// <summary>
		/// Returns the radius of this IwBSSphere
		/// </summary>
		public double RadiusOfSphere
		{
			get
			{
				return m_dRadius;
			}
		}
	}
}
