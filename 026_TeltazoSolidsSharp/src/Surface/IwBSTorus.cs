using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
	/// <summary>
	/// <para>
	/// IwBSTorus represents a torus by making use of IwBSSurfOfRevolution. 
	/// The generator is a circle of the minor radius whose center lies at the
	/// major radius along the X axis; it is revolved about the Z axis of the
	/// position over the given analytic domain.
	/// </para>
	/// </summary>
	public class IwBSTorus : IwBSSurfOfRevolution
	{
		private double m_dMajorRadius = 0.0; // The major torus radius.
		private double m_dMinorRadius = 0.0; // The minor torus radius.

		/// <summary>
		/// <para>
		/// This method constructs an IwBSTorus.
		/// </para>
		/// </summary>
		/// <param name="crOrigin">Origin</param>
		/// <param name="crXAxis">Axis along which the major radius is measured</param>
		/// <param name="crYAxis">YAxis</param>
		/// <param name="bSwapUV">The U and V directions will be reversed 
		///  when true</param>
		/// <param name="crAnalUVDomain">The analytic domain in which the pcurve is defined.</param>
		/// <param name="majorTorusRadius">The distance from the center of the torus to the center of the tube.</param>
		/// <param name="minorTorusRadius">The radius of the tube.</param>
		public IwBSTorus(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis, IwExtent2d crAnalUVDomain,
			double majorTorusRadius, double minorTorusRadius, bool bSwapUV) :
			base(null, crOrigin, crXAxis, crYAxis, crAnalUVDomain, bSwapUV)
		{
			m_dMajorRadius = majorTorusRadius;
			m_dMinorRadius = minorTorusRadius;
			IwVector2d minPoint = crAnalUVDomain.Min;
			IwVector2d maxPoint = crAnalUVDomain.Max;
			// The domain is in degrees, and both directions must stay within 0 to 360. These
			// checks run before any geometry is built.
			IwAssert.IsTrue((minPoint.x >= 0.0) && (maxPoint.x <= 360.0));
			IwAssert.IsTrue((minPoint.y >= 0.0) && (maxPoint.y <= 360.0));

			IwBSCircle circle = null;

			// The circle's plane has this product of X and Y as one of its axes, so the generator
			// lies in a plane that contains the X axis.
			IwVector3d circlePlaneNormal = crXAxis * crYAxis;
			IwAxis2Placement circlePlane = new IwAxis2Placement(false);
			// The tube centre is offset from the origin by the major radius along X. For example,
			// an origin of (0,0,0), an X axis of (1,0,0) and a major radius of 10 give a centre of
			// (10,0,0).
			var circleOrigin = new IwVector3d(crOrigin + (majorTorusRadius * crXAxis));
			// The circle is centred at the offset point, and its plane is fixed by the X axis and
			// the normal.
			circlePlane.SetCanonical(circleOrigin, crXAxis, circlePlaneNormal);

			IwBSCircle.CreateCanonical(circlePlane, minorTorusRadius, out circle);

			var uInterval = new IwExtent1d(minPoint.y, maxPoint.y);
			// The tube parameter range is taken from the domain's y limits, so a y range of 0 to
			// 360 gives a closed tube section.
			circle.AdjustSTEPInterval(uInterval);
			// The base constructor was given a null generator, so the circle must be stored here
			// before MakeNurb builds the surface from it.
			m_pGenCurve = circle;
			MakeNurb();
		}

		/// <summary>
		/// Copy constructor
		/// </summary>
		/// <param name="crTorus">IwBSTorus to be copied</param>
		public IwBSTorus(IwBSTorus crTorus)
			: base(crTorus)
		{
			// Only the radii are copied here. The base copy constructor handles the position and
			// the surface data.
			m_dMinorRadius = crTorus.m_dMinorRadius;
			m_dMajorRadius = crTorus.m_dMajorRadius;
		}

		/// <summary>
		/// Copy method for IwBSTorus
		/// </summary>
		/// <param name="rpNewSurface">Copied surface</param>
		public override void Copy(out IwSurface rpNewSurface)
		{
			IwBSTorus pNewTorus = new IwBSTorus(this);
			IwAssert.NotNull(pNewTorus);
			rpNewSurface = pNewTorus;
		}

		/// <summary>
		/// Creates an IwBSTorus where the torus is in a plane that is the 
		/// XY plane of crOrigin, or constructs a IwBSTorus from existing 
		/// position and radius data.
		/// </summary>
		/// <param name="crOrigin">Position of torus</param>
		/// <param name="dMajorRadius">Distance between the origin and the torus ring</param>
		/// <param name="dMinorRadius">Radius of the torus ring</param>
		/// <param name="rpNewTorus">Output IwBSTorus</param>
		public static void CreateCanonical(IwAxis2Placement crOrigin, double dMajorRadius, double dMinorRadius,
			out IwBSTorus rpNewTorus)
		{
			// The full 0 to 360 range in both directions gives a complete torus.
			var uvDomain = new IwExtent2d(new IwVector2d(0.0, 0.0), new IwVector2d(360.0, 360.0));

			rpNewTorus = new IwBSTorus(crOrigin.Origin, crOrigin.XAxis, crOrigin.YAxis, uvDomain,
				dMajorRadius, dMinorRadius, false);
		}

		/// <summary>
		/// Retrieves the position and the radii of the torus.
		/// </summary>
		/// <param name="rOrigin">Origin of the canonical form Torus</param>
		/// <param name="rdMajorRadius">Distance between the origin and the torus ring</param>
		/// <param name="rdMinorRadius">Radius of the torus ring</param>
		public void GetCanonical(ref IwAxis2Placement rOrigin, out double rdMajorRadius, out double rdMinorRadius)
		{
			rOrigin = m_vPosition;
			rdMajorRadius = m_dMajorRadius;
			rdMinorRadius = m_dMinorRadius;
		}

		/// <summary>
		/// <para>
		/// Rotates current torus about its Z axis.
		/// </para>
		/// <para>
		/// The rotation is with respect to the local coordinate system and axis.
		/// </para>
		/// </summary>
		/// <param name="dAngleDeg">Angle to rotate torus (in degrees) from Z axis 0.0 position</param>
		/// <param name="rpNewTorus">Rotated torus</param>
		public void RotationAboutAxisZ(double dAngleDeg, IwBSTorus rpNewTorus)
		{
			IwCurve pNewCurve = null;
			CreateGeneratorFromAngle(0.0, out pNewCurve);                 // Get Generator.

			IwVector3d yaw = m_vPosition.ZAxis;
			IwVector3d origin = m_vPosition.Origin;
			IwAxis2Placement RotationAxis2Placement = new IwAxis2Placement(false);
			// The rotation is about the torus's own Z axis, through its own origin.
			RotationAxis2Placement.RotateAboutAxisAtPointDegrees(dAngleDeg, origin, yaw);

			IwAxis2Placement resultAxis2Placement = new IwAxis2Placement(false);
			// The rotation is applied to the current position, so the new placement is turned
			// relative to the local frame.
			m_vPosition.TransformAxis2Placement(RotationAxis2Placement, ref resultAxis2Placement);

			pNewCurve.Transform(resultAxis2Placement);                          // Transform Generator.
			CreateCanonical(resultAxis2Placement, m_dMajorRadius, m_dMinorRadius, out rpNewTorus);	// Create Torus with Generator.

			// CreateCanonical always gives the full 0 to 360 domain, so this torus's STEP domain
			// is copied onto the result.
			rpNewTorus.AdjustSTEPUVDomain(STEPUVDomain);
		}

		/// <summary>
		/// Returns the major torus radius of this IwBSTorus
		/// </summary>
		public double MajorTorusRadius
		{
			get
			{
				return m_dMajorRadius;
			}
		}

		/// <summary>
		/// Returns the minor torus radius of this IwBSTorus
		/// </summary>
		public double MinorTorusRadius
		{
			get
			{
				return m_dMinorRadius;
			}
		}
	}
}
