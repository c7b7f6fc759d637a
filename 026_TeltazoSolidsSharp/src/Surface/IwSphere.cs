using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
	/// <summary>
	/// <para>
	/// IwSphere is a sphere defined in analytic form: a surface of revolution whose generator is a
	/// half circle of the sphere radius about the origin in the plane of the X and Z axes, revolved
	/// about the Z axis of the position (as IwBSSphere does on the B-spline side).
	/// The analytic domain is in degrees: longitude 0 to 360 in x, latitude -90 to 90 in y.
	/// </para>
	/// </summary>
	public class IwSphere : IwSurfOfRevolution
	{
		private double m_dRadius; // The sphere radius.
		private bool m_bInsideOut;

		/// <summary>
		/// Constructs an IwSphere.
		/// </summary>
		/// <param name="crOrigin">Centre of the sphere</param>
		/// <param name="crXAxis">Direction of longitude 0</param>
		/// <param name="crYAxis">YAxis; X x Y is the polar axis</param>
		/// <param name="crAnalUVDomain">Longitude and latitude range in degrees</param>
		/// <param name="dRadius">Sphere radius</param>
		/// <param name="bSwapUV">The U and V directions are reversed when true</param>
		/// <param name="bInsideOut">The normal points to the centre when true</param>
		public IwSphere(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis, IwPeriodicUVDomain crAnalUVDomain,
			double dRadius, bool bSwapUV = false, bool bInsideOut = false) :
			base(new IwCircle(crOrigin, crXAxis, crXAxis * crYAxis,
					new IwPeriodicExtent1d(crAnalUVDomain.Min.y, crAnalUVDomain.Max.y), dRadius, 3),
				crOrigin, crXAxis, crYAxis, crAnalUVDomain, bSwapUV)
		{
			m_dRadius = dRadius;
			m_bInsideOut = bInsideOut;
			IwAssert.IsTrue((crAnalUVDomain.Min.y >= -90.0) && (crAnalUVDomain.Max.y <= 90.0));
		}

		/// <summary>
		/// Copy constructor
		/// </summary>
		public IwSphere(IwSphere crSphere)
			: base(crSphere)
		{
			m_dRadius = crSphere.m_dRadius;
			m_bInsideOut = crSphere.m_bInsideOut;
		}

		public override void Copy(out IwSurface rpNewSurface)
		{
			rpNewSurface = new IwSphere(this);
		}

		public override bool InsideOutFlag
		{
			get
			{
				return m_bInsideOut;
			}
		}

		/// <summary>
		/// Returns the radius of this IwSphere
		/// </summary>
		public double Radius
		{
			get
			{
				return m_dRadius;
			}
		}

		/// <summary>
		/// The surface of revolution handles planes that hold or are normal to the polar axis. On a
		/// full sphere any other plane that cuts it gives one circle, about the foot of the centre on
		/// the plane; a plane that misses the sphere gives nothing. A partial sphere is left to the
		/// generic solver.
		/// </summary>
		public override void IntersectWithPlane(IwExtent2d crUVDomain, IwBSPlane crPlane, IwExtent2d crPlaneUVDomain, bool[] bUseSurfaceEdges, double? pdOpt3DApproximationTol, double? pdOptAngleTolRadians, out bool rbNeedsMoreIntersections, IwTArray<IwCurve> pOpt3DCurves, IwTArray<IwCurve> pOptSurface1UVCurves, IwTArray<IwCurve> pOptSurface2UVCurves, IwTArray<IwTsectCurveType> pOptCurveTypes, IwTArray<double> pOptDeviations)
		{
			base.IntersectWithPlane(crUVDomain, crPlane, crPlaneUVDomain, bUseSurfaceEdges, pdOpt3DApproximationTol, pdOptAngleTolRadians, out rbNeedsMoreIntersections, pOpt3DCurves, pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, pOptDeviations);
			IwVector2d vDiagonal = m_vAnalUVDomain.Max - m_vAnalUVDomain.Min;
			if (!rbNeedsMoreIntersections || pOpt3DCurves == null || vDiagonal.x < 360.0 || vDiagonal.y < 180.0)
				return;
			if (pOpt3DCurves.Size != 0)
				return;
			double dTol = pdOpt3DApproximationTol ?? IwTolerance.IwDefaultTolerance;
			IwVector3d vNormal = crPlane.Position.ZAxis;
			vNormal.Unitize();
			double dDistance = (m_vPosition.Origin - crPlane.Position.Origin).Dot(vNormal);
			// A plane that touches the sphere within tolerance is left to the generic solver.
			if (Math.Abs(Math.Abs(dDistance) - m_dRadius) <= dTol)
				return;
			rbNeedsMoreIntersections = false;
			if (Math.Abs(dDistance) > m_dRadius)
				return;
			IwVector3d vXAxis = crPlane.Position.XAxis;
			vXAxis.Unitize();
			pOpt3DCurves.Add(new IwCircle(m_vPosition.Origin - dDistance * vNormal, vXAxis, vNormal * vXAxis,
				new IwPeriodicExtent1d(0.0, 360.0), Math.Sqrt(m_dRadius * m_dRadius - dDistance * dDistance), 3));
			if (pOptSurface1UVCurves != null)
				pOptSurface1UVCurves.Add(null);
			if (pOptSurface2UVCurves != null)
				pOptSurface2UVCurves.Add(null);
			if (pOptCurveTypes != null)
				pOptCurveTypes.Add(IwTsectCurveType.Crossing);
			if (pOptDeviations != null)
				pOptDeviations.Add(0.0);
		}
	}
}
