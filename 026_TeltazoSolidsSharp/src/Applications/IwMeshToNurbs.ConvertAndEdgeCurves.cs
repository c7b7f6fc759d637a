/*
 * Measures how closely the converted NURBS geometry follows the source mesh, runs the mesh-to-brep
 * conversion, and builds the curve for each composite edge. The accuracy checks take the largest
 * distance found by nearest-point solves from mesh vertices to the brep and from sampled
 * edge-curve points to the mesh, and the largest per-face surface deviation. Conversion picks a
 * triangle-mesh or quad-mesh converter from the conversion type, sets its options and times the
 * call. Edge curves come either from intersecting the point surfaces on both sides of a non-smooth
 * edge, or from a UV curve fitted along a minimal mesh path and lifted to 3D. Either way each
 * edge's Curve, UVCurveOfTanSurf and TangentSurface are set, and the curve ends are snapped to the
 * composite edge's end points or to brep vertices already built.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications;

public partial class IwMeshToNurbs : IwAObject {
	//===============================================================================================
	internal double CheckMeshToNurbAccuracy(IwPolyBrep mesh, IwBrep nurb) {
		// Returns the largest vertex-to-brep distance over all mesh vertices; an empty mesh, or
		// solves that never return exactly one solution, leave it at 0.
		double maxGap = 0.0;
		IwSolutionArray solutionArray = new IwSolutionArray(16);

		double pointTolerance = nurb.Tolerance;

		IwTArray<IwPolyVertex> mVertices = new IwTArray<IwPolyVertex>();

		mesh.GetPolyVertices(mVertices);
		foreach (var mv in mVertices) {
			IwVector3d point = mv.Point;
			//Search Minimal Distance to B - rep point
			solutionArray.ReSet();

			// Minimizes distance from the vertex to the brep at the brep's own tolerance; the
			// solution value read below is that distance.
			IwTopologySolver.BrepPointSolve(nurb, point, IwSolverOperationType.Minimize,
				IwSolutionRequestedType.Single, pointTolerance,
				1.7976931348623158e+307, null, solutionArray);

			// Only a single-solution result can raise the maximum; any other result size leaves
			// maxGap unchanged.
			if (solutionArray.Size == 1) {
				IwSolution solution = solutionArray[0];
				double dist = solution.StartValues.SolutionValue;
				if (dist > maxGap) {
					maxGap = dist;
				}
			}
		}

		return maxGap;
	}

	//===============================================================================================
	internal double CheckCompositeEdgeCurveToMeshAccuracy(IwPolyBrep mesh, bool skipLaminaEdge = true) {
		double maxGap = 0.0;
		// The natural interval is split into 10 steps and only the 9 interior parameters are
		// sampled, so the curve ends are never measured: an interval [0,2] gives stepSize 0.2 and
		// samples at 0.2, 0.4, …, 1.8.
		int curveNumInterior = 10;

		IwSolutionArray solutionArray = new IwSolutionArray(64);

		IwTArray<IwMTNCompositeEdge> cEdges = new IwTArray<IwMTNCompositeEdge>();
		GetCompositeEdges(cEdges);
		for (int i = 0; i < cEdges.Size; i++) {
			IwMTNCompositeEdge cEdge = cEdges[i];
			// With the default skipLaminaEdge, a composite edge that contains any lamina edge
			// among its original edges is not measured.
			if (skipLaminaEdge && cEdge.HasLaminaEdgeInOrigEdges()) {
				continue;
			}
			IwCurve curve = cEdge.Curve;

			IwExtent1d naturalIntervals = curve.NaturalInterval;
			double min = naturalIntervals.Min;
			double stepSize = naturalIntervals.Length / curveNumInterior;

			for (int j = 1; j < curveNumInterior; j++) {
				curve.EvaluatePoint(min + j * stepSize, out IwVector3d point);

				// The target is the polygonal mesh, so a fixed 1e-08 solve tolerance is used
				// instead of a brep tolerance.
				IwPolySolver.PolyBrepPointSolve(
					mesh, point, IwSolverOperationType.Minimize, IwSolutionRequestedType.Single,
					1e-08, 1.7976931348623158e+307, null, solutionArray);

				if (solutionArray.Size == 1) {
					IwSolution solution = solutionArray[0];
					double dist = solution.StartValues.SolutionValue;
					if (dist > maxGap) {
						maxGap = dist;
					}
				}
			}
		}
		return maxGap;
	}

	//===============================================================================================
	internal void CheckCompositeFaceSurfaceToMeshAccuracy(IwPolyBrep mesh, bool checkPointSurface, out double maxGap,
		out double maxAngleDegreeGap, bool drawDiff = false) {
		// Each composite face reports its own point and angle deviation from the original faces it
		// covers; the outputs are the maxima over all faces, both 0 when there are none.
		double maxG = 0.0;
		double maxA = 0.0;

		IwTArray<IwMTNCompositeFace> cFaces = new IwTArray<IwMTNCompositeFace>();
		GetCompositeFaces(cFaces);
		for (int i = 0; i < cFaces.Size; i++) {
			IwMTNCompositeFace cFace = cFaces[i];
			double g = 0;
			double a = 0;
			// checkPointSurface and drawDiff are passed through unchanged to every face.
			cFace.ComputeSurfaceAccuracyFromOriginalFaces(checkPointSurface, out g, out a, drawDiff);
			maxG = Math.Max(maxG, g);
			maxA = Math.Max(maxA, a);
		}
		maxGap = maxG;
		maxAngleDegreeGap = maxA;
	}

	//===============================================================================================
	internal static void ConvertMeshToBrep(IwPolyBrep polygonalMesh, IwMTNConversionType conversionType,
		double blendScale, double cleanupAngle,
		out IwBrep resultingBrep) {
		HiPerfTimer timer = new HiPerfTimer();
		timer.Start();

		// resultingBrep stays null unless one of the SubD branches below produces it.
		resultingBrep = null;
		try {
			if (conversionType == IwMTNConversionType.MechanicalTriangleMesh) {
				IwMechanicalTriangleMeshToNurbs object_to_mesh = new IwMechanicalTriangleMeshToNurbs();
				object_to_mesh.CleanUpAngle = cleanupAngle;
			} else //QGM
			 {
				IwQuadMeshToNurbs object_to_mesh = new IwQuadMeshToNurbs();
				object_to_mesh.CleanUpAngle = cleanupAngle;
				// The organic SubD path takes an extra argument, passed as null here; the
				// mechanical SubD path has no such argument.
				if (conversionType == IwMTNConversionType.OrganicSubDMesh) {
					object_to_mesh.ConvertOrganicSubDMeshToBrep(polygonalMesh, null, blendScale,
						out resultingBrep);
				} else if (conversionType == IwMTNConversionType.MechanicalSubDMesh) {
					object_to_mesh.ConvertMechanicalSubDMeshToBrep(polygonalMesh, blendScale,
						out resultingBrep);
				}
			}
		} finally {
			// Being in finally, the elapsed time is reported even when a conversion throws.
			timer.ShowAndReStart("^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^ConvertMeshToBrep");
		}
	}

	/// <summary>
	/// Same dispatch as the overload above, but copies every tuning option onto the converter
	/// before converting and also returns the shell and high-valence vertex counts.
	/// </summary>
	internal static void ConvertMeshToBrep(IwPolyBrep polygonalMesh, IwMTNConversionType conversionType,
		double blendScale, double cleanupAngle,
		double accuracy, double maxTraverseAngle, bool knotRemoval,
		int minNumEdges, int ringsToExpand, bool welding, int fixTangenciesRefinementLevel,
		out IwBrep resultingBrep,
		out int numberShellsProcessed, out int numberHighValenceVertices) {
		HiPerfTimer timer = new HiPerfTimer();
		timer.Start();

		// All outputs are set first so they are defined when no branch matches or a conversion
		// throws.
		resultingBrep = null;
		numberShellsProcessed = 0;
		numberHighValenceVertices = 0;

		try {
			if (conversionType == IwMTNConversionType.MechanicalTriangleMesh) {
				IwMechanicalTriangleMeshToNurbs object_to_mesh = new IwMechanicalTriangleMeshToNurbs();

				object_to_mesh.CleanUpAngle = cleanupAngle;
				object_to_mesh.ToleranceScaleFactor = accuracy;
				object_to_mesh.QualitySquareMaxEdgeTurningAngle = maxTraverseAngle;
				object_to_mesh.KnotRemovalForHermite = knotRemoval;
				object_to_mesh.HighValenceVertexRemovalMinEdgeCount = minNumEdges;
				object_to_mesh.HighValenceVertexRemovalExpansionRings = ringsToExpand;
				object_to_mesh.ShouldDoSewing = welding;
				object_to_mesh.FixedTangenciesRefinementLevel = fixTangenciesRefinementLevel;
				numberShellsProcessed = object_to_mesh.NumberShellsProcessed;
				numberHighValenceVertices = object_to_mesh.NumberHighValenceVertices;
			} else {
				IwQuadMeshToNurbs object_to_mesh = new IwQuadMeshToNurbs();

				object_to_mesh.CleanUpAngle = cleanupAngle;
				object_to_mesh.ToleranceScaleFactor = accuracy;
				object_to_mesh.QualitySquareMaxEdgeTurningAngle = maxTraverseAngle;
				object_to_mesh.KnotRemovalForHermite = knotRemoval;
				object_to_mesh.HighValenceVertexRemovalMinEdgeCount = minNumEdges;
				object_to_mesh.HighValenceVertexRemovalExpansionRings = ringsToExpand;
				object_to_mesh.ShouldDoSewing = welding;
				object_to_mesh.FixedTangenciesRefinementLevel = fixTangenciesRefinementLevel;

				if (conversionType == IwMTNConversionType.OrganicSubDMesh) {
					object_to_mesh.ConvertOrganicSubDMeshToBrep(polygonalMesh, null, blendScale,
						out resultingBrep);
					// The counts are read after conversion so they describe this run.
					numberShellsProcessed = object_to_mesh.NumberShellsProcessed;
					numberHighValenceVertices = object_to_mesh.NumberHighValenceVertices;
				} else if (conversionType == IwMTNConversionType.MechanicalSubDMesh) {
					object_to_mesh.ConvertMechanicalSubDMeshToBrep(polygonalMesh, blendScale,
						out resultingBrep);
					numberShellsProcessed = object_to_mesh.NumberShellsProcessed;
					numberHighValenceVertices = object_to_mesh.NumberHighValenceVertices;
				}
			}
		} finally {
			timer.ShowAndReStart("^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^ConvertMeshToBrep");
		}
	}

	/// <summary>
	/// Builds the curve of a non-smooth composite edge by intersecting the point surfaces of the
	/// faces on both sides, and gives that curve to the edge and to its radial partner in opposite
	/// directions.
	/// </summary>
	internal void CreateIntersectionCurveOnCompositeEdge(IwMTNCompositeEdge ce, out double maxEndPointDist) {
		maxEndPointDist = 0.0;
		IwSurface surf = ce.GetCompositeFace().PointSurface;

		IwMTNCompositeEdge crEdge = ce.GetRadialCompositeEdge();
		// Without a radial edge there is no second surface, so nothing is set and maxEndPointDist
		// stays 0.
		if (crEdge == null) {
			return;
		}

		IwSurface surfRadial = crEdge.GetCompositeFace().PointSurface;

		if (surf == null || surfRadial == null) {
			IwAssert.Fails();
			return;
		}

		// The composite edge's own end points are passed to the intersection.
		IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
		points.Add(ce.GetStartPoint());
		points.Add(ce.GetEndPoint());

		//must use 10 degrees for this intersection so that the "incorrect endpoints" calc is correct
		IwBSplineCurve crv = null;
		IwBSplineCurve uvTan = null;
		IwBSplineCurve uvRad = null;
		double maxHausdorffDist = 0.0;
		// An edge made of one poly edge skips the intersection and goes straight to the line case
		// below.
		if (ce.GetFirstPolyEdge() != ce.GetLastPolyEdge()) {
			surf.PointBasedSurfaceIntersect(surfRadial, points, BrepGeometryTolerance,
				IwMath.DegreesToRadians(10), out crv, out uvTan, out uvRad, out maxHausdorffDist);

			// When no curve comes back, the same intersection is called once more with the same
			// arguments.
			if (crv == null) {
				//again
				surf.PointBasedSurfaceIntersect(surfRadial, points, BrepGeometryTolerance,
					IwMath.DegreesToRadians(10), out crv, out uvTan, out uvRad, out maxHausdorffDist);
			}
		}

		// A single-poly-edge edge becomes a degree-3 straight segment between its end points; a
		// longer edge with no intersection curve is left unset.
		if (crv == null) {
			//Lamina Edge. Just make it a line.
			if (ce.GetFirstPolyEdge() == ce.GetLastPolyEdge()) {
				// For the line, each side's UV curve is found by dropping the line onto that side's
				// surface.
				IwBSplineCurve.CreateLineSegment(3, ce.GetStartPoint(), ce.GetEndPoint(), out IwBSplineCurve seg);
				crv = seg;
				//intersect to find the proper parametrization on the adjacent object
				surf.DropCurve(crv, BrepGeometryTolerance, out IwCurve tmp);
				// The casts give null if either surface's drop does not return a B-spline.
				uvTan = tmp as IwBSplineCurve;
				surfRadial.DropCurve(crv, BrepGeometryTolerance, out IwCurve tmpRad);
				uvRad = tmpRad as IwBSplineCurve;
			} else {
				IwAssert.Fails();
				return;
			}
		}

		// In the line case no intersection ran, so the reported distance is still 0.
		maxEndPointDist = maxHausdorffDist;
		ce.Curve = crv;
		ce.UVCurveOfTanSurf = uvTan;
		ce.TangentSurface = surf;

		//Create the opposite side of the curve so that the curve will be
		// in the proper orientation also on the opposite side.
		crv.Copy(out IwCurve radialCrv);
		radialCrv.ReverseParameterization();

		//SetUpRadialCompositeEdge
		uvRad.ReverseParameterization();
		crEdge.Curve = radialCrv;
		crEdge.UVCurveOfTanSurf = uvRad;
		crEdge.TangentSurface = surfRadial;
	}

	//===============================================================================================
	internal IwVertex GetBrepVertexFromOrigVertex(IwPolyVertex origVertex) {
		// Returns the brep vertex made for this mesh vertex by looking for any brep edgeuse built
		// from a poly edge leaving it. If a poly edge has none, its radial, which ends at this
		// vertex, is tried, and the vertex is read from that edgeuse's mate. Returns null when no
		// outgoing edge has been turned into brep topology yet.
		IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
		origVertex.GetStartingPolyEdges(startingPolyEdges);

		foreach (IwPolyEdge startingPolyEdge in startingPolyEdges) {
			IwEdgeuse edgeuse = GetEdgeuseOfOrigPolyEdge(startingPolyEdge);
			if (edgeuse != null) {
				return edgeuse.Vertexuse.Vertex;
			}

			if (startingPolyEdge.Radial != null) {
				edgeuse = GetEdgeuseOfOrigPolyEdge(startingPolyEdge.Radial);
				if (edgeuse != null) {
					return edgeuse.Mate.Vertexuse.Vertex;
				}
			}
		}

		return null;
	}

	//===============================================================================================
	internal void GetStartEndBrepVertices(IwMTNCompositeEdge ce, out IwVertex startVertex, out IwVertex endVertex) {
		// Either result may be null when none of that vertex's outgoing poly edges is mapped yet.
		IwPolyVertex pvi = ce.GetFirstPolyEdge().StartVertex;
		startVertex = GetBrepVertexFromOrigVertex(pvi);
		IwPolyVertex pvf = ce.GetLastPolyEdge().EndVertex;
		endVertex = GetBrepVertexFromOrigVertex(pvf);
	}

	//===============================================================================================
	internal void SnapCurveToExistingVertices(IwMTNCompositeEdge ce) {
		if (ce.Curve == null)
			return;

		// Moves the curve start (true) and end (false) onto brep vertices that already exist, so
		// edges sharing a vertex meet exactly; an end whose vertex is not found keeps its
		// position.
		IwPolyVertex pvi = ce.GetFirstPolyEdge().StartVertex;
		IwVertex vi = GetBrepVertexFromOrigVertex(pvi);
		if (vi != null)
			(ce.Curve as IwBSplineCurve)!.EditEndPoint(vi.Point, true);

		IwPolyVertex pvf = ce.GetLastPolyEdge().EndVertex;
		IwVertex vf = GetBrepVertexFromOrigVertex(pvf);
		if (vf != null)
			(ce.Curve as IwBSplineCurve)!.EditEndPoint(vf.Point, false);
	}

	//===============================================================================================
	internal void SnapCurveToEndsOfComposite(IwMTNCompositeEdge ce, out double maxEndPointDist) {
		maxEndPointDist = 0.0;
		if (ce.Curve == null)
			return;

		// The curve ends are taken at the bounds of its natural interval and compared with the
		// composite edge's own end points.
		ce.Curve.EvaluatePoint(ce.Curve.NaturalInterval.Min, out IwVector3d curveStartPoint);
		ce.Curve.EvaluatePoint(ce.Curve.NaturalInterval.Max, out IwVector3d curveEndPoint);

		double maxEndDist0 = curveStartPoint.DistanceBetween(ce.GetStartPoint());
		double maxEndDist1 = curveEndPoint.DistanceBetween(ce.GetEndPoint());
		maxEndPointDist = Math.Max(maxEndDist0, maxEndDist1);
		// The tolerance is relative to coordinate size: MaxDimension values of 100 and 50 give
		// 1e-12 * (1 + 100 + 50) = 1.51e-10.
		double endpointTolerance = 1e-12 * (1.0 + curveStartPoint.MaxDimension + curveEndPoint.MaxDimension);
		if (maxEndPointDist > endpointTolerance) //if not equal
		{
			IwBSplineCurve bsCurve = ce.Curve as IwBSplineCurve;
			// The start is edited with true and the end with false.
			bsCurve!.EditEndPoint(ce.GetStartPoint(), true);
			bsCurve.EditEndPoint(ce.GetEndPoint(), false);
			//Better test the results since it may cause loops
			ce.Curve.EvaluatePoint(ce.Curve.NaturalInterval.Min, out curveStartPoint);
			ce.Curve.EvaluatePoint(ce.Curve.NaturalInterval.Max, out curveEndPoint);

			maxEndDist0 = curveStartPoint.DistanceBetween(ce.GetStartPoint());
			maxEndDist1 = curveEndPoint.DistanceBetween(ce.GetEndPoint());
			maxEndPointDist = Math.Max(maxEndDist0, maxEndDist1);
		}
	}

	//=========================================================================================
	/*
	 *       1----          1----
	 *       |\   \         /   /|
	 *	     | \   \  vs   /   / |
	 *       |  \   \      /   /  |
	 *       |   \   \  ->  /   /end0
	 *       |    \____\   /   /
	 *       |     |   |  /   /
	 *       |     |   | /, -
	 *       - -   |   |`
	 *  start Vertex   now endVertex
	 */
	internal void CalculateOptimalTanVectors(IwTArray<IwPolyEdge> polyEdges, bool useStartVertex,
		out IwVector3d optimalVector) {
		// The angle correction below is turned off when the composite face on this side, or on the
		// radial side, covers fewer than 3 original faces.
		bool lowFaceCount = false;
		IwPolyEdge firstPolyEdge = polyEdges.FirstElement;
		if (ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(firstPolyEdge).GetCompositeFace()
			    .GetOriginalFaceCount() < 3) {
			lowFaceCount = true;
		}

		IwPolyEdge rPolyEdge = firstPolyEdge.Radial;
		if (rPolyEdge != null) {
			IwMTNCompositeEdge rcEdge = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(rPolyEdge);
			if (rcEdge.GetCompositeFace().GetOriginalFaceCount() < 3) {
				lowFaceCount = true;
			}
		}

		IwPolyVertex v0 = polyEdges.FirstElement.StartVertex;
		IwPolyVertex v1 = polyEdges.LastElement.EndVertex;

		if (v0 == v1) {
			if (useStartVertex) {
				IwPolyEdge polyEdge = polyEdges.FirstElement;
				optimalVector = polyEdge.CCWVector;
			} else {
				IwPolyEdge polyEdge = polyEdges.LastElement;
				optimalVector = polyEdge.CCWVector;
			}
		}


		// The base tangent is the CCW vector of the first poly edge at the start, or of the last
		// poly edge (through its radial) at the end.
		optimalVector = new IwVector3d(0.0, 0.0, 0.0);
		if (useStartVertex) {
			IwPolyEdge polyEdge = polyEdges.FirstElement;
			optimalVector = polyEdge.CCWVector;
			if (lowFaceCount == false) {
				IwVector3d startVertexNormal =
					ExtensionMethodsMeshToNurbs.Attr(polyEdge).startVertexNormal;
				startVertexNormal.Unitize();
				// alpha0 is the angle of this edge about the vertex normal and alpha1 that of the
				// next edge across the radial; alpha1 is 90 on a boundary.
				double alpha0 = polyEdge.CalculatePositiveCCWAngleDeg(startVertexNormal);
				double alpha1 = 90;
				if (polyEdge.Radial != null) {
					alpha1 = polyEdge.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg(startVertexNormal);
				}

				// The tangent is turned toward the bisector when one angle is below 60 and smaller
				// than the other, by at most 20 degrees: alpha0 30 and alpha1 90 give mid 60 and
				// offset min(20,15) = 15, so it turns -15 degrees. When neither branch applies the
				// tangent is left as it is.
				if (alpha0 < 60 && alpha1 > alpha0) {
					double mid = (alpha0 + alpha1) / 2.0;
					double offsetToMiddle = Math.Min(20, (mid - alpha0) / 2.0);
					IwAxis2Placement rot = new IwAxis2Placement(false);
					rot.RotateAboutAxisDegrees(-offsetToMiddle, startVertexNormal);
					optimalVector = rot.TransformVector(optimalVector);
				} else if (alpha1 < 60 && alpha0 > alpha1) {
					double mid = (alpha0 + alpha1) / 2.0;
					double offsetToMiddle = Math.Min(20, (mid - alpha1) / 2.0);
					IwAxis2Placement rot = new IwAxis2Placement(false);
					rot.RotateAboutAxisDegrees(offsetToMiddle, startVertexNormal);
					optimalVector = rot.TransformVector(optimalVector);
				}
			}
		} else {
			IwPolyEdge polyEdge = polyEdges.LastElement;
			//We use the copmplement edges for all the calculations because
			//the user assumes (even with a circular test) to have the tangent vectors
			//similar to the start vertex.
			optimalVector = polyEdge.CCWVector;
			// A boundary end edge keeps its own CCW vector and skips the correction.
			if (polyEdge.Radial == null) {
				return;
			}

			if (lowFaceCount == false) {
				IwPolyEdge polyEdgeR = polyEdge.Radial;
				optimalVector = polyEdgeR.CCWVector;

				// The normal is taken as the start-vertex normal of the edge that follows the
				// radial edge, which lies at this composite edge's end vertex.
				IwVector3d endVertexNormal = ExtensionMethodsMeshToNurbs.Attr(polyEdgeR.CCWPolyEdge).startVertexNormal;
				endVertexNormal.Unitize();
				double alpha0 = polyEdgeR.CalculatePositiveCCWAngleDeg(endVertexNormal);
				double alpha1 = 90;
				if (polyEdgeR.Radial != null) {
					alpha1 = polyEdgeR.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg(endVertexNormal);
				}

				if (alpha0 < 60 && alpha1 > alpha0) {
					double mid = (alpha0 + alpha1) / 2.0;
					double offsetToMiddle = Math.Min(20, (mid - alpha0) / 2.0);
					IwAxis2Placement rot = new IwAxis2Placement(false);
					rot.RotateAboutAxisDegrees(-offsetToMiddle, endVertexNormal);
					optimalVector = rot.TransformVector(optimalVector);
				} else if (alpha1 < 60 && alpha0 > alpha1) {
					double mid = (alpha0 + alpha1) / 2.0;
					double offsetToMiddle = Math.Min(20, (mid - alpha1) / 2.0);
					IwAxis2Placement rot = new IwAxis2Placement(false);
					rot.RotateAboutAxisDegrees(offsetToMiddle, endVertexNormal);
					optimalVector = rot.TransformVector(optimalVector);
				}

				// The vector was built on the radial edge, which runs against this edge, so it is
				// negated to point along the composite edge.
				optimalVector = -optimalVector;
			}
		}
	}

	//=========================================================================================
	internal void CreateCurveOnOneCompositeEdge(IwMTNCompositeEdge ce, double maxApproxRatio,
		out double maxEndPointDist) {
		maxEndPointDist = 0.0;
		IwTArray<IwPolyEdge> myPolyEdges = new IwTArray<IwPolyEdge>();
		IwTArray<IwVector3d> approxPoints = new IwTArray<IwVector3d>();
		// Edges that already have a 3D or UV curve are skipped, for instance a radial edge set by
		// CreateIntersectionCurveOnCompositeEdge.
		if (ce.Curve != null)
			return; //already existing curve
		if (ce.UVCurveOfTanSurf != null)
			return; //already existing curve
		IwSurface tanSurf = ce.GetCompositeFace().PointSurface;

		// -----------------------------------------------------------
		if (ce.HasNonSmoothEdge()) {
			// Non-smooth edges try the surface intersection first; on success this edge and its
			// radial get their ends snapped and the method returns, and otherwise it falls through
			// to the UV fit.
			CreateIntersectionCurveOnCompositeEdge(ce, out maxEndPointDist);
			if (ce.Curve != null) {
				SnapCurveToEndsOfComposite(ce, out maxEndPointDist);
				IwMTNCompositeEdge ceRadial = ce.GetRadialCompositeEdge();
				if (ceRadial != null && ceRadial.Curve != null) {
					SnapCurveToEndsOfComposite(ceRadial, out maxEndPointDist);
				}

				if (ce.Curve != null) {
					return; //NOTE: EARLY RETURN HERE!!! After checking for proper endpoints
				}
			}
		}

		// The end points are projected onto the tangent surface to give the UV ends of the fitted
		// curve.
		tanSurf.DropPoint(ce.GetStartPoint(), out IwVector2d uvs);
		tanSurf.DropPoint(ce.GetEndPoint(), out IwVector2d uve);
		IwBSplineCurve curve = null;
		int NUMBER_SAMPLE_POINTS = 3; // 3 = two ends + 1 mid point

		// -----------------------------------------------------------
		ce.GetMyPolyEdges(myPolyEdges);
		IwTArray<IwPolyEdge> path = new IwTArray<IwPolyEdge>();

		IwPolyVertex v0 = myPolyEdges.FirstElement.StartVertex;
		IwPolyVertex v1 = myPolyEdges.LastElement.EndVertex;
		// The fit follows a minimal mesh path between the end vertices rather than the edge's own
		// poly edges; if no path is found the edge gets no curve.
		if (!IwMinimalPathOnMesh.FindMinimalPathBetweenVertices(v0, v1, path) || path.Size == 0)
			return;

		// -----------------------------------------------------------
		double shortDist = BrepGeometryTolerance;
		if (ce.GetStartPoint().DistanceBetween(ce.GetEndPoint()) < shortDist) {
			ce.UseEndTangents = true;
			ce.NumInteriorPoints = 3;
		}

		ce.UseEndTangents = true;
		ce.NumInteriorPoints = 100;

		IwTArray<IwVector3d> endTangents = null;
		if (ce.UseEndTangents) {
			// The end tangents are the 3D directions of the first and last path edges, converted
			// to UV at the projected ends and stored as 3D vectors.
			IwVector3d endTangent0 = path.FirstElement.CCWVector;
			IwVector3d endTangent1 = path.LastElement.CCWVector;

			tanSurf.DropVector(uvs, true, true, endTangent0, out IwVector2d endTangent0UV);
			tanSurf.DropVector(uve, true, true, endTangent1, out IwVector2d endTangent1UV);
			endTangents = new IwTArray<IwVector3d>();
			endTangents.Add((IwVector3d)endTangent0UV);
			endTangents.Add((IwVector3d)endTangent1UV);
		}

		// -----------------------------------------------------------
		int numInterpolatedPoints = ce.NumInteriorPoints;
		// At most path.Size - 1 interior points are used: 100 requested on a 6-edge path gives 5.
		if (numInterpolatedPoints > path.Size - 1) {
			numInterpolatedPoints = path.Size - 1;
		}

		// -----------------------------------------------------------
		approxPoints.ReSet();
		approxPoints.Add((IwVector3d)uvs);

		for (int i = 0; i < numInterpolatedPoints; ++i) {
			// For path.Size 6 the indices floor((i+1)*6/7) are 0, 1, 2, 3, 4, so each interior
			// path vertex is used once; a 1-edge path adds none.
			int iPoint = (int)Math.Floor(((double)(i + 1) * path.Size) / (path.Size + 1));
			IwPolyEdge pe = path[iPoint];
			tanSurf.DropPoint(pe.EndPoint, out IwVector2d uvDrop);
			approxPoints.Add((IwVector3d)uvDrop);
		}

		approxPoints.Add((IwVector3d)uve);

		// Two points and no tangents give a straight degree-2 UV segment.
		if (approxPoints.Size == 2 && endTangents == null) {
			IwCurve seg;
			IwCurve.CreateLineSegment(2, false, (IwVector3d)uvs, (IwVector3d)uve, out seg);
			curve = seg as IwBSplineCurve;
		} else if (endTangents == null) {
			if (approxPoints.Size == 3) {
				NUMBER_SAMPLE_POINTS = 2;
			}

			IwBSplineCurve.InterpolatePoints(approxPoints, null, NUMBER_SAMPLE_POINTS, null, null, false,
				IwCurveParameterizationType.ChordLength, out curve);
		} else {
			// Tangent lengths are set to 5 times the first and last UV chord so they follow local
			// point spacing: a first chord of 0.02 gives a tangent of length 0.1.
			double initLength = approxPoints[0].DistanceBetween(approxPoints[1]);
			double endLength = approxPoints[approxPoints.Size - 2].DistanceBetween(approxPoints.LastElement);
			IwTArray<IwVector3d> endTangentsLong = new IwTArray<IwVector3d>();
			endTangentsLong.Add(5.0 * initLength * endTangents[0] / endTangents[0].Length());
			endTangentsLong.Add(5.0 * endLength * endTangents[1] / endTangents[1].Length());

			// With 2 or 3 points the factor 5 is removed, and a single middle point is pulled
			// halfway toward the midpoint of the ends: ends (0,0) and (1,0) with middle (0.5,0.4)
			// give (0.5,0.2).
			if (approxPoints.Size <= 3) {
				endTangentsLong[0] = endTangentsLong[0] / 5.0;
				endTangentsLong[1] = endTangentsLong[1] / 5.0;
				if (approxPoints.Size == 3) {
					IwVector3d approxPoint = ((approxPoints[0] + approxPoints.LastElement) / 2.0 +
					                          approxPoints[1]) / 2.0;
					approxPoints[1] = approxPoint;
				}

				IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.ChordLength, 3, 3,
					approxPoints, endTangentsLong, null, true, out curve);
			} else {
				// Fits at degree min(5, point count), then refits with the degree raised by 2 and
				// capped at the point count until every point lies within averageLength *
				// maxApproxRatio of the curve. With 8 points it tries 5, 7, then 8, and stops once
				// the degree cannot grow, keeping the last curve.
				int degree = Math.Min(5, approxPoints.Size);
				double totalLength = 0.0;
				for (int i = 1; i < approxPoints.Size; i++) {
					totalLength += approxPoints[i].DistanceBetween(approxPoints[i - 1]);
				}

				double averageLength = totalLength / (approxPoints.Size - 1);
				bool again = true;
				while (again) {
					again = false;
					IwBSplineCurve.CreateApproximatingCurve(degree, IwCurveParameterizationType.ChordLength, 3, 3,
						approxPoints, null, endTangentsLong, null, out curve);
					foreach (IwVector3d pTest in approxPoints) {
						curve.DropPoint(pTest, averageLength * maxApproxRatio, out bool found, out _,
							out _);
						if (!found) {
							again = true;
							break;
						}
					}

					if (again) {
						int previousDegree = degree;
						degree = degree + 2;
						degree = Math.Min(degree, approxPoints.Size);
						if (degree == previousDegree) {
							break;
						}

						// The rejected curve is disposed before the next fit replaces it.
						curve.Dispose();
						curve = null;
					}
				}
			}
		}

		// The UV curve is lifted onto the tangent surface at a third of the brep tolerance to give
		// the 3D curve, whose ends are then snapped to the composite edge's end points.
		ce.UVCurveOfTanSurf = curve;
		ce.TangentSurface = tanSurf;
		tanSurf.LiftCurve(curve, BrepGeometryTolerance / 3.0, out _, out IwCurve xyzC);
		ce.Curve = xyzC;

		SnapCurveToEndsOfComposite(ce, out maxEndPointDist);
	}
}
