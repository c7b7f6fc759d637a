using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Construction;


namespace Teltazo.SolidsSharp.Surface
{
// Begin class 
public partial class IwBSplineSurface : IwSurface
{
	/// <summary>
	/// Creates a surface on the offset side with infinitesimally small thickness.
	/// </summary>
	/// <param name="dSignedOffsetDistance">How far the points on the original surface are offset.</param>
	/// <param name="dApproximationTolerance">Offset is computed as a BSpline surface. It is approximated until this accuracy is reached.</param>
	/// <param name="rOffsetSurfaces">The array of offset surface(s) computed by this function.</param>
	public override void CreateOffsetSurface(double dSignedOffsetDistance, double dApproximationTolerance, IwTArray<IwSurface> rOffsetSurfaces)
	{
		// The output array is cleared first, so a caller-supplied array never keeps entries from a
		// previous call.
		rOffsetSurfaces.ReSet();
		
		IwTArray<IwSurface> pOffsetSurfaces = new IwTArray<IwSurface>();
		base.CreateOffsetSurface(dSignedOffsetDistance, dApproximationTolerance, pOffsetSurfaces);
		
		// Only the first base-class result is used. It must be an IwOffsetSurface for the polygon
		// offsetter to work.
		IwOffsetSurface pOffsetSurf = pOffsetSurfaces[0] as IwOffsetSurface;
		IwAssert.NotNull(pOffsetSurf);
		
		IwSurfaceOffsetter pSurfaceOffsetter = new IwSurfaceOffsetter(pOffsetSurf);
		// The polygon-based approximation is preferred. The base-class offset is returned only
		// when it yields no surfaces.
		pSurfaceOffsetter.CreateOffsetWithPolygon(dApproximationTolerance, 6, rOffsetSurfaces);
		if(rOffsetSurfaces.Size > 0)
			return;
		
		// Else use the base class result.
		if( pOffsetSurfaces.Size != 1)
			IwAssert.Fails();
		
		rOffsetSurfaces.Add(pOffsetSurfaces[0]);
		
		return;
	}


	/// <summary>
	/// Creates a ruled surface.
	/// </summary>
	/// <param name="crCurve1">In the IX bindings, crCurve1 was an IwBSplineCurve.</param>
	/// <param name="crCurve2">In the IX bindings, crCurve2 was an IwBSplineCurve.</param>
	/// <param name="rpNewBSplineSurface">The construction or 'ruled' surface of the spline surface</param>
	public static void CreateRuledSurface(IwBSplineCurve crCurve1, IwBSplineCurve crCurve2, IwSrfParamType eLinearSurfParam, out IwBSplineSurface rpNewBSplineSurface)
	{
		rpNewBSplineSurface = null;
		
		// The curves are copied because CreateRuledSurfaceSafe changes its inputs (knot damping,
		// compatibility, synchronisation). The copies are disposed after the surface has been
		// built.
		IwBSplineCurve pCurve1 = new IwBSplineCurve(crCurve1);
		IwBSplineCurve pCurve2 = new IwBSplineCurve(crCurve2);
 
		CreateRuledSurfaceSafe(pCurve1, pCurve2, eLinearSurfParam, out rpNewBSplineSurface);
		
		pCurve1.Dispose();
		pCurve2.Dispose();
	}
	
	/// <summary>
	/// This changes the given curves in place. Callers that need their curves unchanged should use
	/// CreateRuledSurface.
	/// </summary>
	public static void CreateRuledSurfaceSafe(IwBSplineCurve crCurve1, IwBSplineCurve crCurve2, IwSrfParamType eLinearSurfParam, out IwBSplineSurface rpNewBSplineSurface)
	{
		rpNewBSplineSurface = null;
		
		//Note: Some algorithms expect that C0 discontinuities are not hidden within internal knot multiplicties!
		//      Breakpoint curves will desume that all C0 discontinuities are hiden in knot multiplicities.
		//      Therefore dampen knot spacing for directly interpolated spline curves since they might exactly
		//      represent breakpoint curves!
		//      Note that neither in IwBSplineCurve::DampenKnotSpacing(...) nor in IwNurbsCurve::DampenKnotSpacing(...) the
		//      knot multiplicities of C0 discontinuities are reduced. The dampen knot spacing is just applied
		//      to C1, C2, ... continuous knots:
		if(crCurve1.Degree == 3)
			crCurve1.DampenKnotSpacing(2.0, 3);
			
		if(crCurve2.Degree == 3)
			crCurve2.DampenKnotSpacing(2.0, 3);
		
		// If either curve is above degree 2, both are made compatible first, so the ruled surface
		// gets matching parameterisations in both boundary directions.
		if( crCurve1.Degree > 2 || crCurve2.Degree > 2 )
			IwBSplineCurve.MakeCurvesCompatible(new IwTArray<IwBSplineCurve>(3) { crCurve1, crCurve2 }, 1e-6);
		
		// This synchronisation runs only for unequal degrees, as a fallback after the
		// compatibility step.
		if( crCurve1.Degree != crCurve2.Degree )
			IwBSplineCurve.SyncronizeKnotsOfCurves(new IwTArray<IwBSplineCurve>() { crCurve1, crCurve2 }, 1e-12, 0.0);
		
		rpNewBSplineSurface = null;
		IwNurbsSurface pNewSurf;
		IwNurbsSurface.CreateFromCurvePair(crCurve1.NurbsCurve, crCurve2.NurbsCurve, eLinearSurfParam, out pNewSurf);
		rpNewBSplineSurface = new IwBSplineSurface(pNewSurf);
	}
	
	/// <summary>
	/// No preparation is done here. The caller must already pass curves with matching degree and
	/// knots.
	/// </summary>
	public static void CreateRuledSurfaceFromSynchCurves(IwBSplineCurve crCurve1, IwBSplineCurve crCurve2, IwSrfParamType eLinearSurfParam, out IwBSplineSurface rpNewBSplineSurface)
	{
		rpNewBSplineSurface = null;
		
		IwNurbsSurface pNewSurf;
		IwNurbsSurface.CreateFromCurvePair(crCurve1.NurbsCurve, crCurve2.NurbsCurve, eLinearSurfParam, out pNewSurf);
		rpNewBSplineSurface = new IwBSplineSurface(pNewSurf);
	}
	
		/// <summary>
		/// Creates a skinned surface through the cross section curves.
		/// </summary>
		/// <param name="crCrossSectionCurves">In the IX bindings, crCrossSectionCurves is an IwArray of IwBSplineCurve.</param>
		/// <param name="bSyncronized"> Indicator if underlying curve has been synchornized</param>
		/// <param name="eCrossSectionSurfParam"> Parametrization of the cross section direction.</param>
		/// <param name="dApproximationTol"> Desired tolerance of the approximation</param>
		/// <param name="pRail1"> First rail</param>
		/// <param name="pRail2"> Second rail</param>
		/// <param name="bRail1UsedAsSpineCurve"> The first rail gets used as spine curve</param>
		/// <param name="pIntersectionsWithRails"> (x,y) parameters of all intersections of crCrossSectionCurves with both rails. x = parameter refers to crCrossSectionCurves; y = parameter refers to rail.</param>
		/// <param name="pDerivSurf"> Optional pair of adjacent surfaces used when skinning the cross sections.</param>
		/// <param name="rpNewBSplineSurface"> The resulting surface after completion</param>
		/// <param name="lOptDegree"> Optional degree; it is not used.</param>
	public static void CreateSkinnedSurface( IwTArray<IwBSplineCurve> crCrossSectionCurves, bool bSyncronized, IwSrfParamType eCrossSectionSurfParam, double dApproximationTol,
								 	IwBSplineCurve pRail1, IwBSplineCurve pRail2, bool bRail1UsedAsSpineCurve, IwTArray<double> pIntersectionsWithRails,
									IwBSplineSurface[] pDerivSurf, out IwBSplineSurface rpNewBSplineSurface, int? lOptDegree = null)
	{
		rpNewBSplineSurface = null;
		
		// With two rails and at least two sections, the rational sweeper handles the whole
		// construction. The remaining parameters are ignored on this path.
		if(pRail1 != null && pRail2 != null && crCrossSectionCurves.Size >= 2)
		{
			IwTArray<IwBSplineCurve> arrRailCrvs = new IwTArray<IwBSplineCurve>();
			// The rails are copied so the sweeper cannot change the caller's rails.
			IwBSplineCurve pRail1Copy = new IwBSplineCurve(pRail1);
			IwBSplineCurve pRail2Copy = new IwBSplineCurve(pRail2);
			arrRailCrvs.Add(pRail1Copy);
			arrRailCrvs.Add(pRail2Copy);
			
			IwTArray<IwBSplineCurve> arrCrossSecCrvs = new IwTArray<IwBSplineCurve>();
			int n = arrCrossSecCrvs.Append(crCrossSectionCurves);
			
			CreateRationalCrosssectionsSweeperSurface(arrRailCrvs, arrCrossSecCrvs, out rpNewBSplineSurface, null, false);
			if(rpNewBSplineSurface == null)
			{
				IwAssert.Fails();
				return;
			}
			else
				return;
		}
		
		if (bRail1UsedAsSpineCurve)
		{
			IwAssert.NotNull(pRail1);
			IwAssert.NotNull(pIntersectionsWithRails);
		}

		if (pRail1 != null && pRail2 != null)
		{
			IwTArray<IwBSplineCurve> crRails = new IwTArray<IwBSplineCurve>(16);
			
			crRails.Add(pRail1);
			crRails.Add(pRail2);
 
			// Synchronisation is retried with a tighter tolerance if the looser one throws. A
			// second failure propagates to the caller.
			try
			{
				IwBSplineCurve.SyncronizeKnotsOfCurves(crRails, 1e-6, 0.0);
			}
			catch
			{
				IwBSplineCurve.SyncronizeKnotsOfCurves(crRails, 1e-12, 0.0);
			}
		}
		
		// Knots of both rails are collected here, but this array is not passed on below.
		IwTArray<double> pUniqueRailKnots = new IwTArray<double>();
		
		if( pRail2 != null)
		{
			pRail2.GetKnots(pUniqueRailKnots);
		}
		
		if( pRail1 != null)
		{
			pRail1.GetKnots(pUniqueRailKnots);
		}

		// Store parameters of cross section curves to expected type:
		IwTArray<IwNurbsCurve> crNurbCrvSpatProfArr = new IwTArray<IwNurbsCurve>();
		
		foreach (IwBSplineCurve crv in crCrossSectionCurves)
		{
			crNurbCrvSpatProfArr.Add(crv.NurbsCurve);
		}

		IwNurbsCurve pNurbRail1 = null;
		IwNurbsCurve pNurbRail2 = null;

		if( pRail1 != null)
		{
			pNurbRail1 = pRail1.NurbsCurve;
		}

		if( pRail2 != null)
		{
			pNurbRail2 = pRail2.NurbsCurve;
		}
		
		IwNurbsSurface[] arrDerivSurf = new IwNurbsSurface[2];
		
		if(pDerivSurf != null)
		{
			if(pDerivSurf[0] != null)
			{
				arrDerivSurf[0] = pDerivSurf[0].m_pNurb;
			}
			
			if(pDerivSurf[1] != null)
			{
				arrDerivSurf[1] = pDerivSurf[1].m_pNurb;
			}
		}
		
		IwNurbsSurface pNewNurbSurface;
		// The degree is fixed at 3 here. lOptDegree has no effect.
		IwNurbsSurface.SkinCurves(3, crNurbCrvSpatProfArr, bSyncronized, eCrossSectionSurfParam, dApproximationTol, pNurbRail1,
		                                    pNurbRail2, bRail1UsedAsSpineCurve, pIntersectionsWithRails, arrDerivSurf, out pNewNurbSurface);
	
		rpNewBSplineSurface = new IwBSplineSurface(pNewNurbSurface);
		
		//Consistency check:
		IwValidityCheckType cbResult;
		// An invalid result only triggers an assertion. The surface is still returned.
		if( !rpNewBSplineSurface.PassesValidityCheck(IwValidityCheckType.CheckAll, out cbResult ))
			IwAssert.Fails();
	}
	
		/// <summary>
		/// Create Sphere From Arcs
		/// </summary>
		/// <param name="crArcs"> Collects 3 spline arcs which form a spherical triangle.</param>
		/// <param name="d3DTolerance"> 3D distance tolerance used for quering whether curves are circle segments</param>
		/// <param name="rCCWArcs"> Orientation of surface normal follows orientation of CCWArcs[0]</param>
		/// <param name="rOrients"> Orientations of the arcs in rCCWArcs.</param>
		/// <param name="rpNewSphere"> The resulting sphere surface.</param>
	public static void CreateSphereFromArcs(IwTArray<IwBSplineCurve> crArcs, double d3DTolerance, IwTArray<IwCurve> rCCWArcs, IwTArray<IwOrientationType> rOrients, out IwBSplineSurface rpNewSphere)
	{
		rCCWArcs.ReSet();
		rOrients.ReSet();
		rpNewSphere = null;
		
		//We expect 3 arcs:
		int lNumArcs = crArcs.Size;
		if( lNumArcs != 3)
			return;
		
		// This sentinel shows that no arc was chosen. The asserts after the loop check that it was
		// replaced.
		int lMaxArcIdx = 99999999; //arc with max param interval size
		int lMinArcIdx = 99999999; //arc with min parameter interval size
		double dCommonRadius = 0.0;
		// The extremes start near the double range, so the first arc always replaces both of them.
		double dMaxArcLength = -1.7976931348623158e+307;
		double dMinArcLength = 1.7976931348623158e+307;
		double[] arrParamIvlSizes = new double[3];
		IwVector3d vSphereOrigin;
			vSphereOrigin = new IwVector3d();
		IwVector3d vHalfArcOrigin;
			vHalfArcOrigin = new IwVector3d();
		IwVector3d vMiddle = new IwVector3d(0.0,0.0,0.0);
		for( int i=0; i<lNumArcs; i++)
		{
			IwBSplineCurve pArc = crArcs[i];
			IwAxis2Placement vAxis = new IwAxis2Placement(false);
			
			double dRadius;
			double dArcParLength;
			double dSecondParV;
			
			// Any curve that is not an arc ends the method with an empty result and a null sphere.
			if(!pArc.IsArc(5, d3DTolerance, ref vAxis, out dRadius, out dArcParLength, out dSecondParV))
			{
				return;
			}
			
			double dParamArLength = dSecondParV - dArcParLength;
			
			arrParamIvlSizes[i] = dParamArLength;
			
			IwVector3d vOrigin = vAxis.Origin;
			vMiddle += vOrigin;
			
			if(i == 0)
			{
				vHalfArcOrigin = vOrigin;
				dCommonRadius = dRadius;
			}
			else
			{
				// All arcs must share a radius and centre within d3DTolerance, otherwise they do
				// not lie on one sphere and no surface is made.
				if( System.Math.Abs(dRadius - dCommonRadius) > d3DTolerance)
				{
					return;
				}

				if( ( vOrigin - vHalfArcOrigin).Length() > d3DTolerance )
				{
					return;
				}
			}
			
			if( arrParamIvlSizes[i] > dMaxArcLength)
			{
				dMaxArcLength = arrParamIvlSizes[i];
				lMaxArcIdx = i;
			}
			// The <= makes the later of two equal intervals win the min, while the strict > above
			// keeps the earlier for the max. With ties the two indices therefore differ.
			if( arrParamIvlSizes[i] <= dMinArcLength)
			{
				dMinArcLength = arrParamIvlSizes[i];
				lMinArcIdx = i;
				// The axis direction stored with the min arc is used only as a reference direction
				// for orienting the revolve axis further down, despite the variable name.
				vSphereOrigin = vAxis.ZAxis;
			}
		}

		// The revolve origin is the mean of the three arc centres, not the first centre. The loop
		// has already checked that all centres lie within d3DTolerance of each other.
		vHalfArcOrigin = vMiddle/ lNumArcs;

		IwAssert.IsTrue( (lMaxArcIdx < 99999999) );
		IwAssert.IsTrue( (lMinArcIdx < 99999999) );
		
		// Note that, if the arcs are oriented, they are unordered with respect to endpoint-connectivity:
		//    By the well-known rule to form spherical triangles, we can find a first, second, third, arc:
		int lLastArcIdx = lNumArcs*(lNumArcs-1)/2 - lMinArcIdx - lMaxArcIdx;  //arc is neither half circle nor min arc
	
		IwBSplineCurve pHalfArc = crArcs[lMaxArcIdx];
		IwBSplineCurve pMinArc  = crArcs[lMinArcIdx];
		IwBSplineCurve pLastArc = crArcs[lLastArcIdx];
		
		IwVector3d vPHalfMin;
			vPHalfMin = new IwVector3d();
		IwVector3d vTanHalfMin;
			vTanHalfMin = new IwVector3d();
		pHalfArc.EvaluatePoint(pHalfArc.NaturalInterval.Min, out vPHalfMin);
		pHalfArc.EvaluatePoint(pHalfArc.NaturalInterval.Max, out vTanHalfMin);
		
		IwVector3d vTanMinLast;
			vTanMinLast = new IwVector3d();
		IwVector3d vCurvMinLast;
			vCurvMinLast = new IwVector3d();
		pLastArc.EvaluatePoint(pLastArc.NaturalInterval.Min, out vTanMinLast);
		pLastArc.EvaluatePoint(pLastArc.NaturalInterval.Max, out vCurvMinLast);
		
		IwVector3d vTanLastHalf;
			vTanLastHalf = new IwVector3d();
		IwVector3d vCurvLastHalf;
			vCurvLastHalf = new IwVector3d();
		pMinArc.EvaluatePoint(pMinArc.NaturalInterval.Min, out vTanLastHalf);
		pMinArc.EvaluatePoint(pMinArc.NaturalInterval.Max, out vCurvLastHalf);
		
		// Store arcs in direction of surface normal, store also direction of revolving surface normal:
		rCCWArcs.Add(pHalfArc);
		rOrients.Add(IwOrientationType.OppositeOrientation);
		IwVector3d vStartPoint = vPHalfMin;
		// Each branch tests which end of the half arc touches which end of another arc. This fixes
		// the storage order and orientations so the arcs run in a consistent cycle. Negating
		// vSphereOrigin flips the reference used to orient the revolve axis.
		if( vTanHalfMin.DistanceBetween(vTanMinLast) < d3DTolerance )
		{
			vStartPoint = vTanHalfMin;

			rCCWArcs.Add(pMinArc);
			if( vCurvMinLast.DistanceBetween(vTanLastHalf) < d3DTolerance )
			{
				rOrients.Add(IwOrientationType.OppositeOrientation);
				vSphereOrigin = -vSphereOrigin;
			}
			else if (vCurvMinLast.DistanceBetween(vCurvLastHalf) < d3DTolerance)
			{
				rOrients.Add(IwOrientationType.SameOrientation);
			}
			else
				IwAssert.Fails();
			
			rCCWArcs.Add(pLastArc);
			rOrients.Add(IwOrientationType.OppositeOrientation);
		}

		else if( vTanHalfMin.DistanceBetween(vCurvMinLast) < d3DTolerance )
		{
			vStartPoint = vTanHalfMin;

			rCCWArcs.Add(pMinArc);
			if( vTanMinLast.DistanceBetween(vTanLastHalf) < d3DTolerance )
			{
				rOrients.Add(IwOrientationType.OppositeOrientation);
				vSphereOrigin = -vSphereOrigin;
			}
			else if (vTanMinLast.DistanceBetween(vCurvLastHalf) < d3DTolerance)
			{
				rOrients.Add(IwOrientationType.SameOrientation);
			}
			else
				IwAssert.Fails();
			
			rCCWArcs.Add(pLastArc);
			rOrients.Add(IwOrientationType.SameOrientation);
		}

		else if( vTanHalfMin.DistanceBetween(vTanLastHalf) < d3DTolerance )
		{
			rCCWArcs.Add(pLastArc);
			if( vCurvLastHalf.DistanceBetween(vTanMinLast) < d3DTolerance )
			{
				rOrients.Add(IwOrientationType.OppositeOrientation);
			}
			else if (vCurvLastHalf.DistanceBetween(vCurvMinLast) < d3DTolerance)
			{
				rOrients.Add(IwOrientationType.SameOrientation);
			}
			else
				IwAssert.Fails();
			
			rCCWArcs.Add(pMinArc);
			rOrients.Add(IwOrientationType.OppositeOrientation);
		}

		else if( vTanHalfMin.DistanceBetween(vCurvLastHalf) < d3DTolerance )
		{
			vSphereOrigin = -vSphereOrigin;

			rCCWArcs.Add(pLastArc);
			if( vTanLastHalf.DistanceBetween(vTanMinLast) < d3DTolerance )
			{
				rOrients.Add(IwOrientationType.OppositeOrientation);
			}
			else if (vTanLastHalf.DistanceBetween(vCurvMinLast) < d3DTolerance)
			{
				rOrients.Add(IwOrientationType.SameOrientation);
			}
			else
				IwAssert.Fails();
			
			rCCWArcs.Add(pMinArc);
			rOrients.Add(IwOrientationType.SameOrientation);
		}

		else
			IwAssert.Fails();
			
		// Determine the orientation of the revolving surface:
		IwVector3d vRevolvAxis = vStartPoint - vHalfArcOrigin;
		vRevolvAxis.Unitize();
		
		// The revolve axis is made to point to the same side as the reference direction, so the
		// surface normal follows the first stored arc.
		if( vRevolvAxis.Dot(vSphereOrigin) < 0.0 )
			vRevolvAxis = -vRevolvAxis;
 
		// The sphere is evaluated as a surface of revolution 
		//  from arc0: Evaluate arc0 be revolving around spin-through:
		IwVector3d vDrop3DPoint = CreateChooseDrop3Dpoint(vPHalfMin, vTanHalfMin, vTanMinLast, vCurvMinLast);

		IwBSplineSurface pNewRevolutionSrf;
		IwStatus rStatus = CreateRevolutionSurfaceFromArcs( pHalfArc, vDrop3DPoint, vHalfArcOrigin, vRevolvAxis, out pNewRevolutionSrf);
		IwAssert.NotNull(pNewRevolutionSrf);
		rpNewSphere = pNewRevolutionSrf;
	}
		// private methods
	private static IwVector3d CreateChooseDrop3Dpoint(IwVector3d p1, IwVector3d p2, IwVector3d p3, IwVector3d p4)
	{
		// For each candidate, this takes the smaller of its distances to p1 and p2. The candidate
		// lying closer to p1 or p2 is treated as shared with the half arc and is not chosen.
		double dDistP1P3 = System.Math.Min(p1.DistanceBetween(p3), p2.DistanceBetween(p3));
		double dDistP1P4 = System.Math.Min(p1.DistanceBetween(p4), p2.DistanceBetween(p4));

		if(dDistP1P3 < dDistP1P4)
			return p4;
		else
			return p3;
	}


		/// <summary>
		/// Create Revolution Surface From Arcs:
		/// </summary>
		/// <param name="pGenCurve"> Generating curve to be revolved about spin-through axis</param>
		/// <param name="drop3DPoint"> Point to determine the drop point</param>
		/// <param name="crOrigin"> Origin of the axis of revolution</param>
		/// <param name="crAxisDir"> Direction of the axis of revolution</param>
		/// <param name="rpNewBSplineSurface"> The resulting trimmed surface of revolution</param>

	public static IwStatus CreateRevolutionSurfaceFromArcs(IwBSplineCurve pGenCurve, IwVector3d drop3DPoint,
		IwVector3d crOrigin, IwVector3d crAxisDir, out IwBSplineSurface rpNewBSplineSurface )
	{
		rpNewBSplineSurface = null;
		IwBSplineSurface pNewBSplineSurface = null;

		//Creat BSplineSurface:
		CreateSurfOfRevolution(pGenCurve, crOrigin, crAxisDir, 360.0, out pNewBSplineSurface, false);

		// A null surface is reported as an error instead of throwing, and the out surface stays
		// null.
		if(pNewBSplineSurface == null)
		{
			//Note: Possibly this is a point of revolution
			return IwStatus.Error;
		}

		IwVector2d pDrop;
		pNewBSplineSurface.DropPoint(drop3DPoint, out pDrop);
		IwExtent2d rExtent;

		rExtent = new IwExtent2d();
		rExtent.Init();
		rExtent.AddPoint2d(new IwVector2d(0.0, 0.0));

		double dDropParameter = pDrop.x;

		rExtent.AddPoint2d(new IwVector2d(dDropParameter, pNewBSplineSurface.NaturalUVDomain.Max.y));

		// The domain is trimmed from u = 0 to the dropped u parameter, keeping the full v range.
		// Only the part of the full revolution up to the drop point survives.
		pNewBSplineSurface.TrimWithDomain(rExtent);

		rpNewBSplineSurface = pNewBSplineSurface;

		return IwStatus.Success;

	}
	
	
	/// <summary>
	/// Creates a surface by revolving a curve about an axis.
	/// </summary>
	/// <param name="pGenCurve">The curve which gets revolved to form a surface.</param>
	/// <param name="crOrigin">The center of revolution of the generating curve.</param>
	/// <param name="crAxisDir">The axis around which pGenCurve gets revolved.</param>
	/// <param name="dAngleSpan">The angle over which the surface is created (often 360).</param>
	/// <param name="rpNewBSplineSurface">The surface generated by the revolution.</param>
	/// <param name="bSwapUV">Indicator to swap u and  v parameters.</param>
	public static void CreateSurfOfRevolution
	(IwBSplineCurve pGenCurve, 
	 IwVector3d crOrigin, 
	 IwVector3d crAxisDir, 
	 double dAngleSpan, 
	 out IwBSplineSurface rpNewBSplineSurface, 
	 bool bSwapUV)
	{
		// Create unit vector:
		IwVector3d vAxisDir = crAxisDir;
		vAxisDir.Unitize();

		// Evaluate generating curve:
			int iSpaceDim, iDegree;
			IwBSplineCurveForm eForm;
		IwTArray<IwVector3d> pPoints = new IwTArray<IwVector3d>();
		IwTArray<double> pWeights = new IwTArray<double>();
		IwTArray<int> pRepeatedControlValCounter = new IwTArray<int>();
		IwTArray<double> arrRepeatedControlVals = new IwTArray<double>();
		IwKnotType eKnotType;
			bool bIsNurb = false;
		pGenCurve.GetCanonical(out iSpaceDim, out iDegree, pPoints, out eForm, pRepeatedControlValCounter, arrRepeatedControlVals, out eKnotType, pWeights);
		
		int lNumCP = pPoints.Size;
		if(pGenCurve.IsRational)
			bIsNurb = true;
			
		IwExtent1d arrGenCrvParam = pGenCurve.NaturalInterval;
		
		//Loop over control points of generating curve in order to find axis
		// properties and radii of revolution:

		int iSpaceDimGenCrv;
		int iDegGenCrv = 0;
		IwTArray<double> rMult = new IwTArray<double>();
		IwTArray<int> rMultCt = new IwTArray<int>();
		IwTArray<double> rKnots = new IwTArray<double>();
		IwTArray<IwVector3d> arrGenCrvPoints = new IwTArray<IwVector3d>();
		IwExtent1d dGenCrvParam;
			dGenCrvParam = new IwExtent1d();
		
		int iGenCrvNumCP = 0;

		int iFc = 0;

		// This finds the first control point off the axis. Its circle fixes the count, degree and
		// parameter range of the circle direction for every row.
		while(iFc < pPoints.Size)
		{
			IwVector3d pcPnt = new IwVector3d();
			double dWeight;

			if(pGenCurve.IsRational)
				pGenCurve.GetControlPoint(IwControlPointFormType.EuclidianRational, iFc, ref pcPnt, out dWeight);
			else
				pGenCurve.GetControlPoint(IwControlPointFormType.NonRational, iFc, ref pcPnt, out dWeight);
				
			// Set up temporary curve:
			IwAxis2Placement pAxis = new IwAxis2Placement(false);

			IwVector3d vDist = pcPnt - crOrigin;
			double dHeight = vDist.Dot(vAxisDir);
			IwVector3d vfootAxis = crOrigin + dHeight * vAxisDir;
		
			vDist = pcPnt - vfootAxis;
			double dSweepRadCirc = vDist.Length();
		
			// This tolerance scales with the point's size, e.g. a coordinate of 1000 gives about
			// 1e-9. A point within it counts as lying on the axis.
			double dTol = 1e-12 * ( 1.0 + pcPnt.MaxDimension);
			
			if(!(dSweepRadCirc < dTol))
			{
				vDist = vDist / dSweepRadCirc ;
		
				IwVector3d vAngRotCirc = vAxisDir * vDist;
		
				pAxis.SetCanonical(vfootAxis, vDist, vAngRotCirc);

				IwBSplineCurve pTmpCircleArc = null;
				IwBSplineCurve.CreateCircleSegment (3, pAxis, dSweepRadCirc, 0, dAngleSpan, IwNurbCircleParam.Quadric, out pTmpCircleArc, null );
			
				pTmpCircleArc.GetCanonical(out iSpaceDimGenCrv, out iDegGenCrv, arrGenCrvPoints, out eForm, rMultCt, rMult, out eKnotType, rKnots);
		
				iGenCrvNumCP = arrGenCrvPoints.Size;
			
				dGenCrvParam = pTmpCircleArc.NaturalInterval;
				break;
			}
			else
				iFc++;
		}
		
		// If every control point lies on the axis, nothing can be revolved, so the column count
		// stays zero.
		if( iGenCrvNumCP == 0 )
		{
			IwAssert.Fails();
		}

		int fc1;
			fc1 = 0;

		IwVector3d [,] arrControlPoints = null;
		double [,] Weights = null;
		while(fc1 < pPoints.Size)
		{
			IwVector3d pcPnt;
				pcPnt = new IwVector3d();
			double dWeight;

			if(pGenCurve.IsRational)
				pGenCurve.GetControlPoint(IwControlPointFormType.EuclidianRational, fc1, ref pcPnt, out dWeight);
			else
				pGenCurve.GetControlPoint(IwControlPointFormType.NonRational, fc1, ref pcPnt, out dWeight);
			
			if(fc1 == 0)
			{
				Weights = new double[pPoints.Size, iGenCrvNumCP];
				arrControlPoints = new IwVector3d[pPoints.Size, iGenCrvNumCP];
			}
			
			for(int i = 0; i < iGenCrvNumCP; i++)
			{
				// At this point rKnots holds the circle's rational weights, filled in by
				// GetCanonical above. They are multiplied by the curve weight and then clamped to
				// 0.001..100.
				dWeight = rKnots[i];

				if(bIsNurb)
					dWeight *= pWeights[fc1];
			
				if(dWeight < 0.001) // Saftey value:
					dWeight = 0.001;
					
				if(dWeight > 100.0) // Saftey value:
					dWeight = 100.0;

				Weights[fc1, i] = dWeight;
			}

			// Set up temporary curve:
			IwAxis2Placement pAxis = new IwAxis2Placement(false);

			IwVector3d vDist = pcPnt - crOrigin;
			double dHeight = vDist.Dot(vAxisDir);
			IwVector3d vfootAxis = crOrigin + dHeight * vAxisDir;
		
			vDist = pcPnt - vfootAxis;
			double dSweepRadCirc = vDist.Length();
		
			double dTol = 1e-12 * ( 1.0 + pcPnt.MaxDimension);
			
			// A point on the axis becomes a degenerate row, repeated once per circle control
			// point.
			if(dSweepRadCirc < dTol)
			{
				for(int i = 0; i < iGenCrvNumCP; i++)
				{
					arrControlPoints[fc1, i] = pcPnt;
				}
			}
			else
			{
				vDist = vDist / dSweepRadCirc ;
		
				IwVector3d vAngRotCirc = vAxisDir * vDist;
				vAngRotCirc.Unitize();
		
				pAxis.SetCanonical(vfootAxis, vDist, vAngRotCirc);

				IwBSplineCurve pTmpCircleArc = null;
				IwBSplineCurve.CreateCircleSegment (3, pAxis, dSweepRadCirc, 0, dAngleSpan, IwNurbCircleParam.Quadric, out pTmpCircleArc, null );
				// Each off-axis control point gets its own circle. Its polygon replaces the shared
				// arrays, which is fine because every circle has the same structure as the first
				// one.
				pTmpCircleArc.GetControlPolygon(arrGenCrvPoints, rKnots);
			
				for(int i = 0; i < iGenCrvNumCP; i++)
				{
					arrControlPoints[fc1, i] = arrGenCrvPoints[i];
					Weights[fc1, i] = rKnots[i] * dWeight;
				}
			}
				
			fc1++;
		}

		IwBSplineSurfaceForm eSurfForm = IwBSplineSurfaceForm.SurfOfRevolution;

		//Adjust parameters to parameters of generating curve:
 
		IwExtent2d pDomain = new IwExtent2d( new IwVector2d(arrGenCrvParam.Min, dGenCrvParam.Min), new IwVector2d(arrGenCrvParam.Max, dGenCrvParam.Max));

		CreateCanonical( iDegree, iDegGenCrv, arrControlPoints, eSurfForm, pRepeatedControlValCounter, rMultCt, 
			arrRepeatedControlVals, rMult, eKnotType, Weights, pDomain, out rpNewBSplineSurface);
			
		if(!bSwapUV)
			rpNewBSplineSurface.SwapUV();

		rpNewBSplineSurface.SetBSplineSurfaceForm(IwBSplineSurfaceForm.SurfOfRevolution);
	}
	
		/// <summary>
		/// Create Swung Surface
		/// </summary>
		/// <param name="cpSectionCurve"> Profile curve</param>
		/// <param name="cpTrajectoryCurve"> Trajectory curve</param>
		/// <param name="dScaleFactor"> Scale factor</param>
		/// <param name="rpNewSurf"> The resulting surface after completion</param>
					
	public static void CreateSwungSurface(IwBSplineCurve cpSectionCurve, IwBSplineCurve cpTrajectoryCurve, double dScaleFactor, out IwBSplineSurface rpNewSurf)
	{
		// call NIRBS implementation directly
		IwNurbsSurface pNewSurf;
		IwNurbsSurface.CreateProductSurface(cpSectionCurve.NurbsCurve, cpTrajectoryCurve.NurbsCurve, dScaleFactor, out pNewSurf);
		rpNewSurf = new IwBSplineSurface(pNewSurf);
		
	}
	
	
		/// <summary>
		/// Create Swept Surface
		/// </summary>
		/// <param name="cpSectionCurve"> Section curve</param>
		/// <param name="cpTrajectoryCurve">  Rail curve representing sweep trajectory</param>
		/// <param name="cpOptScaleCurve"> Optional scaling spline curve</param>
		/// <param name="bDoTranslationalSweep"> Indicator for a translational sweep</param>
		/// <param name="dApproximationTol"> Desired tolerance of the approximation</param>
		/// <param name="rpNewSurf"> The resulting surface after completion</param>
		
	
	public static void CreateSweptSurface(IwBSplineCurve cpSectionCurve, IwBSplineCurve cpTrajectoryCurve, IwBSplineCurve cpOptScaleCurve, bool bDoTranslationalSweep, double dApproximationTol, out IwBSplineSurface rpNewSurf)
	{
		// call NIRBS implementation directly

		IwNurbsCurve pOptScaleCurve = null;
		// The scale curve is optional. A null is passed on unchanged.
		if(cpOptScaleCurve != null)
		{
			pOptScaleCurve = cpOptScaleCurve.NurbsCurve;
		}
		IwNurbsSurface pNewSurf;
		IwNurbsSurface.createRailSweptSurface(cpSectionCurve.NurbsCurve, cpTrajectoryCurve.NurbsCurve, pOptScaleCurve, bDoTranslationalSweep, dApproximationTol, out pNewSurf);
		rpNewSurf = new IwBSplineSurface(pNewSurf);
	}
	
		/// <summary>
		/// Create a surface that interpolates a grid of points.
		/// </summary>
		/// <param name="crPoints"> Grid points, row by row (lNumRows rows of lNumColumns points)</param>
		/// <param name="lNumRows"> Number of rows; rows run along U</param>
		/// <param name="lNumColumns"> Number of columns; columns run along V</param>
		/// <param name="lUDegree"> Degree in U</param>
		/// <param name="lVDegree"> Degree in V</param>
		/// <param name="cpOptDerivatives"> Optional derivatives; it is not used.</param>
		/// <param name="cpOptRowParams"> Optional U parameter of each row</param>
		/// <param name="cpOptColumnParams"> Optional V parameter of each column</param>
		/// <param name="eParametrization"> Parameterization used where no parameters are given</param>
		/// <param name="rpNewSurface"> The resulting surface after completion</param>
	public static void InterpolatePoints(IwTArray<IwVector3d> crPoints, int lNumRows, int lNumColumns, int lUDegree, int lVDegree, IwTArray<IwVector3d> cpOptDerivatives,
	                                     IwTArray<double> cpOptRowParams, IwTArray<double> cpOptColumnParams, IwCurveParameterizationType eParametrization, out IwBSplineSurface rpNewSurface)
	{
		IwVector3d[][] pts = new IwVector3d[lNumRows][];
		for (int i = 0; i < lNumRows; i++)
		{
			pts[i] = new IwVector3d[lNumColumns];
			for (int j = 0; j < lNumColumns; j++)
				pts[i][j] = crPoints[i * lNumColumns + j];
		}
		double[] uParams, vParams;
		if (eParametrization == IwCurveParameterizationType.Centripetal)
			IwNurbsSurface.ParameterizeSurfaceCentripetal(pts, out uParams, out vParams);
		else if (eParametrization == IwCurveParameterizationType.ChordLength)
			IwNurbsSurface.ComputeParameters(pts, out uParams, out vParams);
		else
		{
			uParams = new double[lNumRows];
			vParams = new double[lNumColumns];
			for (int i = 0; i < lNumRows; i++) uParams[i] = (double)i / (lNumRows - 1);
			for (int j = 0; j < lNumColumns; j++) vParams[j] = (double)j / (lNumColumns - 1);
		}
		if (cpOptRowParams != null)
			uParams = cpOptRowParams.CreateArrayCopy();
		if (cpOptColumnParams != null)
			vParams = cpOptColumnParams.CreateArrayCopy();
		IwNurbsSurface pNewSurf;
		IwNurbsSurface.Interpolate(pts, lUDegree, lVDegree, uParams, vParams, out pNewSurf);
		rpNewSurface = new IwBSplineSurface(pNewSurf);
	}

		/// <summary>
		/// As above, with the grid given as a two-dimensional array [row, column].
		/// </summary>
	public static void InterpolatePoints(IwVector3d[,] crPoints, int lNumRows, int lNumColumns, int lUDegree, int lVDegree, IwTArray<IwVector3d> cpOptDerivatives,
	                                     IwTArray<double> cpOptRowParams, IwTArray<double> cpOptColumnParams, IwCurveParameterizationType eParametrization, out IwBSplineSurface rpNewSurface)
	{
		IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
		for (int i = 0; i < lNumRows; i++)
			for (int j = 0; j < lNumColumns; j++)
				points.Add(crPoints[i, j]);
		InterpolatePoints(points, lNumRows, lNumColumns, lUDegree, lVDegree, cpOptDerivatives, cpOptRowParams, cpOptColumnParams, eParametrization, out rpNewSurface);
	}

}
// End of class IwBSplineSurface
}
