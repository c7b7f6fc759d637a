/*
 * Builds a B-spline fillet surface from two rail curves and one fillet point per rail knot. It
 * first makes a cross-section at every knot, then sweeps those sections into a surface. Each
 * section is either a point curve, when the rails meet, or a circular arc about the fillet point's
 * first surface point. That arc is followed, when needed, by a second tangent arc that ends on the
 * second rail. Parallel straight rails give a ruled surface, two arc rails a surface of
 * revolution, and any other case a skinned surface bounded by extruded end surfaces. A small
 * record type gathers fillet error details.
 */
namespace Teltazo.SolidsSharp.Fillet {
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.BrepOperations;
/// <summary>
/// Fillet surface generator that only implements CreateSurface; CreateCrossSection returns no curve
/// and the reported generator type is Unknown.
/// </summary>
public class IwEiffelTowerCrossSectionFSG : IwFilletSurfaceGenerator
{
		public IwEiffelTowerCrossSectionFSG()
		{
		}
		/// <summary>
		/// The rails, the fillet points and the rail knots must line up one-to-one: knot i of rail
		/// 1 is the parameter of section i on both rails. In the skinning branch, pRail1Curve and
		/// pRail2Curve are changed in place by knot insertion, so the caller's curves come back
		/// refined.
		/// </summary>
		public override void CreateSurface(IwFilletSolver rFilletSolver, IwBSplineCurve pCenterLine, IwBSplineCurve pRail1Curve, IwBSplineCurve pRail2Curve, IwTArray<IwTsectPnt> crFilletPoints, IwSurface pSurf1, IwCurve pUV1, IwSurface pSurf2, IwCurve pUV2, out IwBSplineSurface rpFilletSurface)
		{
			double dApproxTol = rFilletSolver.ApproximationTol;
			bool bUseTabulatedCylinderForConst = true;
			IwTArray<double> rail1Knots = new IwTArray<double>();
			pRail1Curve.GetKnots(rail1Knots);
			IwTArray<double> rail2Knots = new IwTArray<double>();
			pRail2Curve.GetKnots(rail2Knots);
			int size = rail1Knots.Size;
			if (size != rail2Knots.Size || size != crFilletPoints.Size)
			{
				IwAssert.Fails();
			}
			IwTArray<IwBSplineCurve> crossSections = new IwTArray<IwBSplineCurve>(size);
			IwTArray<double> sectionParams = new IwTArray<double>();
			// Geometric tolerance for the line tests, the arc tests and the segment intersection;
			// dApproxTol is used separately, to detect touching rails and to drive skinning.
			double dTolerance = 1E-08;
			for (int i = 0; i < size; i++)
			{
				IwTsectPnt current = crFilletPoints[i];
				double dKnot = rail1Knots[i];
				sectionParams.Add(dKnot);
				// point, the first surface's position at this fillet point, serves as the arc
				// centre; iwVector3d starts as the second surface's position and is later reused
				// for the second arc's centre.
				IwVector3d point = current.m_vSurfacePV[0][0, 0];
				IwVector3d iwVector3d = current.m_vSurfacePV[1][0, 0];
				IwVector3d rail1Point = default(IwVector3d);
				IwVector3d rail2Point = default(IwVector3d);
				pRail1Curve.EvaluatePoint(dKnot, out rail1Point);
				pRail2Curve.EvaluatePoint(dKnot, out rail2Point);
				IwBSplineCurve iwBSplineCurve = null;
				// Rails closer than the approximation tolerance collapse the section to a degree-2
				// point curve at the centre, which keeps the section count equal to the knot
				// count.
				if (rail1Point.DistanceBetween(rail2Point) < dApproxTol)
				{
					IwBSplineCurve.CreatePointCurve(point, 2, out iwBSplineCurve);
					int numberOfUniqueKnots = iwBSplineCurve.GetNumberOfUniqueKnots();
					crossSections.Add(iwBSplineCurve);
				}
				else
				{
					IwVector3d asVector = rail2Point - rail1Point;
					IwVector3d asVector2 = rail1Point - point;
					// Plane normal is (rail1 − centre) × (rail2 − rail1), so both rail points and
					// the centre lie in the section plane.
					IwVector3d planeNormal = asVector2 * asVector;
					double dArcRadius = asVector2.Length();
					planeNormal.Unitize();
					iwVector3d = iwVector3d.ProjectPointToPlane(point, planeNormal);
					IwVector3d iwVector3d5 = iwVector3d - point;
					double angle;
					// Sweep angle of the first arc, measured counter-clockwise about the plane
					// normal from the rail-1 direction to the projected second surface point.
					planeNormal.CCWAngleBetweenInRadians(asVector2, iwVector3d5, out angle);
					IwAxis2Placement iwAxis2Placement = new IwAxis2Placement(false);
					asVector2.Unitize();
					IwVector3d arcYAxis = planeNormal * asVector2;
					iwAxis2Placement.SetCanonical(point, asVector2, arcYAxis);
					// The angle is converted to degrees, so π/2 rad becomes 90. The arc starts at
					// rail1Point because its x-axis is the unitized rail-1 direction and its
					// radius is |rail1 − centre|.
					IwBSplineCurve.CreateCircleSegment(3, iwAxis2Placement, dArcRadius, 0.0, angle * 180.0 / 3.1415926535897931, IwNurbCircleParam.Quadric, out iwBSplineCurve, default(int?));
					IwExtent1d naturalInterval = iwBSplineCurve.NaturalInterval;
					IwVector3d iwVector3d6 = default(IwVector3d);
					iwBSplineCurve.EvaluatePoint(naturalInterval.Max, out iwVector3d6);
					IwVector3d iwVector3d7 = rail2Point - iwVector3d6;
					// The perpendicular bisector of the segment from the first arc's end e to
					// rail2Point starts at their midpoint. Any point on it is equidistant from e
					// and rail2Point.
					IwVector3d origin = (rail2Point + iwVector3d6) / 2.0;
					IwVector3d iwVector3d8 = planeNormal * iwVector3d7;
					iwVector3d8.Unitize();
					IwTArray<IwVector3d> iwTArray6 = new IwTArray<IwVector3d>();
					// The second centre is where that bisector meets segment e→centre. Lying on
					// the radius through e makes the second arc tangent to the first at e. Exactly
					// one intersection is required.
					IwGeometryUtilities.SegmentSegmentIntersect(iwVector3d6, point, origin, origin + iwVector3d8 * dArcRadius, dTolerance, iwTArray6);
					if (iwTArray6.Size != 1)
					{
						IwAssert.Fails();
					}
					iwVector3d = iwTArray6[0];
					IwVector3d iwVector3d9 = rail2Point - iwVector3d;
					iwVector3d5 = iwVector3d6 - iwVector3d;
					double dSecondArcRadius = iwVector3d5.Length();
					IwBSplineCurve iwBSplineCurve2 = null;
					double dSecondArcAngle;
					planeNormal.CCWAngleBetweenInRadians(iwVector3d5, iwVector3d9, out dSecondArcAngle);
					// A second arc sweeping under 1e-6 rad is skipped, so the section is just the
					// first arc; otherwise the arc from e to rail2Point is joined onto it.
					if (dSecondArcAngle > 1E-06)
					{
						arcYAxis = planeNormal * iwVector3d5;
						arcYAxis.Unitize();
						iwVector3d5.Unitize();
						IwAxis2Placement iwAxis2Placement2 = new IwAxis2Placement(false);
						iwAxis2Placement2.SetCanonical(iwVector3d, iwVector3d5, arcYAxis);
						IwBSplineCurve.CreateCircleSegment(3, iwAxis2Placement2, dSecondArcRadius, 0.0, dSecondArcAngle * 180.0 / 3.1415926535897931, IwNurbCircleParam.Quadric, out iwBSplineCurve2, default(int?));
						iwBSplineCurve.JoinWith(1, iwBSplineCurve2, 0, false);
					}
					crossSections.Add(iwBSplineCurve);
				}
			}
			IwBSplineSurface iwBSplineSurface = null;
			IwVector3d asVector4 = default(IwVector3d);
			IwVector3d asVector5 = default(IwVector3d);
			IwVector3d asVector6 = default(IwVector3d);
			IwVector3d asVector7 = default(IwVector3d);
			bool bParallelLines = false;
			// Both rails are tested as lines; the ruled case is taken only if their direction
			// vectors are within 1e-6 rad of each other.
			if (pRail1Curve.IsLine(11, dTolerance, out asVector4, out asVector5))
			{
				if (pRail2Curve.IsLine(11, dTolerance, out asVector6, out asVector7))
				{
					double dLineAngle;
					asVector7.AngleBetweenInRadians(asVector5, out dLineAngle);
					if (dLineAngle < 1E-06)
					{
						bParallelLines = true;
					}
				}
			}
			if (bParallelLines)
			{
				IwBSplineCurve curveA = crossSections[0];
				IwBSplineCurve curveB = crossSections.LastElement;
				// Only the first and last sections are used. Afterwards u is remapped to rail 1's
				// natural interval and v to [0, 1], so u matches the section parameters.
				IwBSplineSurface.CreateRuledSurface(curveA, curveB, IwSrfParamType.UDirection, out iwBSplineSurface);
				IwExtent1d naturalInterval2 = pRail1Curve.NaturalInterval;
				IwExtent2d uVDomain = new IwExtent2d(new IwVector2d(naturalInterval2.Min, 0.0), new IwVector2d(naturalInterval2.Max, 1.0));
				iwBSplineSurface.Reparameterize(uVDomain);
			}
			else
			{
				IwAxis2Placement iwAxis2Placement3 = new IwAxis2Placement(false);
				double dRadius;
				double radius;
				double radius2;
				IwAxis2Placement iwAxis2Placement4 = new IwAxis2Placement(false);
				double dRadius2;
				double radius3;
				double radius4;
				// When both rails are arcs, the first section is revolved about rail 1's arc axis
				// through the last value IsArc returns, and the surface is remapped the same way
				// as the ruled case.
				if (pRail1Curve.IsArc(11, dTolerance, ref iwAxis2Placement3, out dRadius, out radius, out radius2) && pRail2Curve.IsArc(11, dTolerance, ref iwAxis2Placement4, out dRadius2, out radius3, out radius4))
				{
					IwBSplineSurface.CreateSurfOfRevolution(crossSections[0], iwAxis2Placement3.Origin, iwAxis2Placement3.ZAxis, radius2, out iwBSplineSurface, false);
					IwExtent1d naturalInterval3 = pRail1Curve.NaturalInterval;
					IwExtent2d uVDomain2 = new IwExtent2d(new IwVector2d(naturalInterval3.Min, 0.0), new IwVector2d(naturalInterval3.Max, 1.0));
					iwBSplineSurface.Reparameterize(uVDomain2);
				}
				else
				{
					IwBSplineSurface[] endSurfaces = new IwBSplineSurface[2];
					if (bUseTabulatedCylinderForConst)
					{
						IwExtent1d naturalInterval4 = pRail1Curve.NaturalInterval;
						// j = 0 builds the start surface and j = 1 the end surface. Each is a copy
						// of the first or last section extruded along rail 1's tangent at that
						// end, with UV domain set to the section's interval × [0, 1].
						for (int j = 0; j < 2; j++)
						{
							IwBSSurfOfExtrusion iwBSSurfOfExtrusion = null;
							IwBSplineCurve curve = crossSections[0];
							double interval = naturalInterval4.Min;
							if (j == 1)
							{
								curve = crossSections.LastElement;
								interval = naturalInterval4.Max;
							}
							IwVector3d[] derivatives = new IwVector3d[2];
							pRail1Curve.Evaluate(interval, 1, true, derivatives);
							IwCurve iwCurve;
							curve.Copy(out iwCurve);
							curve = (iwCurve as IwBSplineCurve);
							IwExtent1d naturalInterval5 = curve.NaturalInterval;
							IwBSSurfOfExtrusion.CreateCanonical(curve, derivatives[1], out iwBSSurfOfExtrusion);
							IwVector2d min = new IwVector2d(naturalInterval5.Min, 0.0);
							IwVector2d max = new IwVector2d(naturalInterval5.Max, 1.0);
							iwBSSurfOfExtrusion.AdjustSTEPUVDomain(new IwExtent2d(min, max));
							endSurfaces[j] = iwBSSurfOfExtrusion;
						}
						// Knots are read before insertion. A new knot goes midway in the first and
						// last spans of both rails; for knots [0, 1, 2, 3] that is 0.5 and 2.5.
						// sectionParams still holds the original knots.
						IwTArray<double> iwTArray7 = new IwTArray<double>();
						pRail1Curve.GetKnots(iwTArray7);
						double newKnot = (iwTArray7[0] + iwTArray7[1]) / 2.0;
						pRail1Curve.InsertOneKnot(newKnot, 1);
						pRail2Curve.InsertOneKnot(newKnot, 1);
						double newKnot2 = (iwTArray7[iwTArray7.Size - 2] + iwTArray7.LastElement) / 2.0;
						pRail1Curve.InsertOneKnot(newKnot2, 1);
						pRail2Curve.InsertOneKnot(newKnot2, 1);
					}
					IwBSplineSurface.CreateSkinnedSurface(crossSections, false, IwSrfParamType.UDirection, dApproxTol, pRail1Curve, pRail2Curve, false, sectionParams, endSurfaces, out iwBSplineSurface, default(int?));
					// The end surfaces are only inputs to skinning and are released once the
					// surface exists; entries stay null when no extrusion was built.
					for (int k = 0; k < 2; k++)
					{
						if (endSurfaces[k] != null)
						{
							endSurfaces[k].Dispose();
						}
					}
				}
			}
			rpFilletSurface = iwBSplineSurface;
		}
		public override void CreateCrossSection(IwSurface pSurf1, IwSurface pSurf2, IwVector2d? pUV1, IwVector2d? pUV2, IwVector3d sCenter, IwVector3d sP1, IwVector3d sP2, double dApproximationTol, out IwCurve rpCrossSectionCurve)
		{
			rpCrossSectionCurve = null;
		}
		public override IwFilletSurfaceGeneratorType FilletSurfaceGeneratorType
		{
			get
			{
				return IwFilletSurfaceGeneratorType.Unknown;
			}
		}
	}
/// <summary>
/// Error record for a fillet run. It holds the failing stage, an error code, the input and fillet
/// breps, and paired integer lists for problem edges and vertices.
/// </summary>
public class IwFilletErrorInfo
	{
		public IwFilletStageType m_eStage;
		public int m_lErrorCode;
	public IwBrep m_pBrep;
	public IwBrep m_pFilletBrep;
	public IwTArray<int> m_vProblemEdges;
	public IwTArray<int> m_vEdgeProblems;
	public IwTArray<int> m_vProblemVertices;
	public IwTArray<int> m_vVertexProblems;
	/// <summary>
	/// Starts with code 0, stage None, null breps and empty lists, so callers can append without
	/// null checks.
	/// </summary>
	public IwFilletErrorInfo()
	{
		this.m_lErrorCode = 0;
		this.m_pBrep = null;
		this.m_pFilletBrep = null;
		this.m_eStage = IwFilletStageType.None;
		this.m_vProblemEdges = new IwTArray<int>();
		this.m_vEdgeProblems = new IwTArray<int>();
		this.m_vProblemVertices = new IwTArray<int>();
		this.m_vVertexProblems = new IwTArray<int>();
	}
}
}
