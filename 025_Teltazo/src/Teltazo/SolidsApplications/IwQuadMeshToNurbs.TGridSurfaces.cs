/*
 * Rebuilds the B-spline surfaces of quad-patch faces so that their cross tangents follow the
 * directions of nearby poly edges. Constrained quad-patch edges become iso segments on each face's
 * B-spline surface, and building them also fills per-face maps of surface, subdivision direction
 * and parameter side. One Hermite grid is made per surface, and its cross tangents are re-aimed at
 * segment midpoints or endpoints. Each re-aimed tangent uses the poly edge on FinerPolyBrep found
 * nearest to that grid point. New surfaces are then built from the grids and written back into the
 * face-to-surface map. The grids must exist before any adjustment or rebuild, since both look
 * grids up by surface with the dictionary indexer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using AdvancedSorting;
namespace Teltazo.SolidsApplications
{
	/**
	 * \addtogroup IwMeshToNurbsGroup
	 * @{
	 */
	/// <summary>
	/// <god_class_suppression_justification>
	/// The IwQuadMeshToNurbs class is responsible for converting  a mesh composed of quad faces into
	/// a NURBS surface representation. The nature of the overall conversion process requires many 
	/// discrete steps, each needing its own variables and functions, to achieve the overall conversion.
	/// Breaking up or convoluting the overall algorithm seems suboptimal and would make optimization 
	/// efforts in the future more difficult.
	/// </god_class_suppression_justification>
	/// </summary>
	public partial class IwQuadMeshToNurbs : IwMeshToNurbs
	{


		/// <summary>
		/// Runs a minimizing point solve against the poly brep, with a tolerance argument of 100
		/// times the brep tolerance, and fills the array with the poly vertices whose solution
		/// value ties the smallest one found. It returns IW_INVALID_OBJECT when the solve finds
		/// nothing.
		/// </summary>
		private IwStatus FindNearestPolyVertices(IwPolyBrep finerPolyBrep, IwVector3d finestLocation, IwTArray<IwPolyVertex> finestVertexArray)
		{
			// The array is cleared first so that results from an earlier call do not carry over.
			finestVertexArray.ReSet();
			double solutionTolerance = finerPolyBrep.Tolerance;

			IwSolutionArray solutionArray = new IwSolutionArray(8);
			IwPolySolver.PolyBrepPointSolve(finerPolyBrep, finestLocation, IwSolverOperationType.Minimize,
				 IwSolutionRequestedType.WithEntities, solutionTolerance * 100.0, 1.7976931348623158e+307,
				 null, true, false, false, solutionArray);

			int numOfSolutions = solutionArray.Size;
			if (solutionArray.Size <= 0)
			{
				return IwStatus.IW_INVALID_OBJECT;
			}
			// With one solution, success is returned even when the hit is not a vertex, leaving
			// the array empty, so callers must also check Size.
			if (numOfSolutions == 1)
			{
				// One solution only
				IwSolution solution = solutionArray[0];
				IwPolyVertex foundVert = solution.m_apObjects[0] as IwPolyVertex;
				if (foundVert != null)
				{
					finestVertexArray.Add(foundVert);
				}
				return IwStatus.IW_SUCCESS;
			}

			// The minimum is taken over all solutions, including non-vertex ones, so a vertex is
			// kept only if it ties the overall best.
			double dMin = 1.7976931348623158e+307;
			for (int i = 0; i < numOfSolutions; i++)
			{
				IwSolution solution = solutionArray[i];
				double dValue = solution.m_vStart.m_dSolutionValue;
				if (dValue < dMin)
				{
					dMin = dValue;
				}
			}

			for (int i = 0; i < numOfSolutions; i++)
			{
				IwSolution solution = solutionArray[i];
				IwPolyVertex foundVert = solution.m_apObjects[0] as IwPolyVertex;
				if (foundVert != null)
				{
					double dValue = solution.m_vStart.m_dSolutionValue;
					// Ties are values within 1% of the tolerance; with a tolerance of 0.01, a
					// vertex at 0.50005 ties a minimum of 0.5, but one at 0.5002 does not.
					if (Math.Abs(dMin - dValue) < (solutionTolerance * 0.01))
					{
						finestVertexArray.Add(foundVert);
					}
				}
			}

			return IwStatus.IW_SUCCESS;
		}

		/// <summary>
		/// Among the tied nearest vertices, picks the starting edge whose angle to the given
		/// direction is smallest. It returns false when no vertex or no edge is found.
		/// </summary>
		private bool FindNearestPolyEdge(
			IwPolyBrep hostPolyBrep,
			IwVector3d pointLocation,
			IwVector3d direction,
			out IwPolyEdge polyEdge)
		{
			bool bSuccess = false;
			polyEdge = null;

			IwTArray<IwPolyVertex> finestVertexArray = IwPolyVertex.Bin.RecycleArray();
			if (FindNearestPolyVertices(hostPolyBrep, pointLocation, finestVertexArray) != IwStatus.IW_SUCCESS
				|| finestVertexArray.Size == 0)
			{
				return bSuccess;
			}

			int nFinestVertex = finestVertexArray.Size;
			IwPolyEdge finestPolyEdge = null;
			double dMinAngle = 1.7976931348623158e+307;
			for (int i = 0; i < nFinestVertex; i++)
			{
				IwPolyVertex polyVert = finestVertexArray[i];
				double dAngle;
				IwPolyEdge pEdge = FindClosestStartingPolyEdge(polyVert, direction, out dAngle);
				// The strict comparison means the earliest vertex wins when two candidate edges
				// have equal angles.
				if (dAngle < dMinAngle)
				{
					dMinAngle = dAngle;
					finestPolyEdge = pEdge;
				}
			}

			if (finestPolyEdge == null)
			{
				return bSuccess;
			}

			polyEdge = finestPolyEdge;
			bSuccess = true;
			return bSuccess;
		}

		private bool ShouldSubdivideIsoSegment(
			IwBSplineSurface srf,
			IwSurfaceIsoSegment isoSegment,
			double tol)
		{
			double startParam = isoSegment.StartParameter;
			double endParam = isoSegment.EndParameter;

			double midParam = (startParam + endParam) * 0.5;
			double constantParam = isoSegment.ConstantParameter;
			IwSrfParamType ePTFixed = isoSegment.IsoCurveDirection;

			return true;
		}

		/// <summary>
		/// Splits a segment by stack, halving at the midpoint. Each segment longer than dMidRange
		/// that passes the check is added to the output, and it is split again only if half its
		/// length still exceeds dMidRange, so the output holds parents rather than leaves. For a
		/// segment 0..1 with endParam 0.2, dMidRange is about 0.200001, and the output is 0..1,
		/// 0..0.5, 0.5..1, 0..0.25, 0.25..0.5 and so on.
		/// </summary>
		private void SubdivideIsoSegments(
			IwSurfaceIsoSegment isoSegment,
			double startParam,
			double endParam,
			IwTArray<IwSurfaceIsoSegment> rIsoSegmentArray,	// output
			out bool bSurfaceSubdivided)
		{
			bSurfaceSubdivided = false;
			rIsoSegmentArray.ReSet();

			IwBSplineSurface IYIsoSrf = isoSegment.NurbSurface;
			double siParamStart = isoSegment.StartParameter;
			double siParamEndt = isoSegment.EndParameter;

			double dRange = Math.Abs(siParamStart - siParamEndt);
			// The threshold is endParam widened by a millionth of the original segment's span.
			double dMidRange = endParam + dRange * 1.0e-6;

			IwTArray<IwSurfaceIsoSegment> tempSegmentArray = new IwTArray<IwSurfaceIsoSegment>();

			tempSegmentArray.Add(isoSegment);

			bool bDone = false;
			while (!bDone)
			{
				// The loop leaves only through this break, once the stack is empty.
				if (tempSegmentArray.Size == 0)
				{
					break;
				}
				IwSurfaceIsoSegment srfIsoSeg = tempSegmentArray.LastElement;
				tempSegmentArray.RemoveLast();

				double dStartParam = srfIsoSeg.StartParameter;
				double dEndParam = srfIsoSeg.EndParameter;
				if (Math.Abs(dStartParam - dEndParam) <= dMidRange)
				{
					// do not subdivide
				}
				else
				{
					if (ShouldSubdivideIsoSegment(IYIsoSrf, srfIsoSeg, startParam))
					{
						rIsoSegmentArray.Add(srfIsoSeg);
						bSurfaceSubdivided = true;
						if (Math.Abs(dEndParam - dStartParam) / 2.0 <= dMidRange)
						{
							// do not subdivide
						}
						else
						{
							double dMidParam = (dStartParam + dEndParam) * 0.5;
							IwSurfaceIsoSegment srfIsoSeg0 = new IwSurfaceIsoSegment(srfIsoSeg);
							srfIsoSeg0.StartParameter = dStartParam;
							srfIsoSeg0.EndParameter = dMidParam;

							IwSurfaceIsoSegment srfIsoSeg1 = new IwSurfaceIsoSegment(srfIsoSeg);
							srfIsoSeg1.StartParameter = dMidParam;
							srfIsoSeg1.EndParameter = dEndParam;

							tempSegmentArray.Add(srfIsoSeg0);
							tempSegmentArray.Add(srfIsoSeg1);
						}
					}
				}
			}
		}

		/// <summary>
		/// Evaluates the surface at the given uv and takes the derivative running along the iso
		/// segment, the v derivative for IW_SPT_U and the u derivative otherwise. It then looks for
		/// the poly edge on FinerPolyBrep that leaves the nearest vertex closest to that direction,
		/// and returns null through the out parameter if none is found.
		/// </summary>
		private void FindEdgeAtUV(
			IwSurfaceIsoSegment srfIsoSeg,
			IwVector2d param,
			out IwPolyEdge IYPolyEdge)
		{
			IYPolyEdge = null;

			IwBSplineSurface IYSrf = srfIsoSeg.NurbSurface;
			IwSrfParamType eUV = srfIsoSeg.IsoCurveDirection;
			IwVector3d pt = default(IwVector3d), uDerivative = default(IwVector3d), vDerivative = default(IwVector3d);
			((IwSurface)IYSrf).Evaluate1stDerivatives(param, true, true, ref pt, ref uDerivative, ref vDerivative);

			IwVector3d isoCurveDr;
			if (eUV == IwSrfParamType.IW_SPT_U)
			{
				isoCurveDr = vDerivative;
			}
			else
			{
				isoCurveDr = uDerivative;
			}

			bool bPointAtEnd = false;
			// The end test compares the free coordinate with the last knot of its basis, within
			// 1e-6.
			if (eUV == IwSrfParamType.IW_SPT_V)
			{
				int n = IYSrf.NurbPointer.m_uBasis.KnotVector.Length - 1;
				if (Math.Abs(IYSrf.NurbPointer.m_uBasis.KnotVector[n] - param.x) <= 1.0e-6)
				{
					bPointAtEnd = true;
				}
			}
			else
			{
				int n = IYSrf.NurbPointer.m_vBasis.KnotVector.Length - 1;
				if (Math.Abs(IYSrf.NurbPointer.m_vBasis.KnotVector[n] - param.y) <= 1.0e-6)
				{
					bPointAtEnd = true;
				}
			}

			if (bPointAtEnd)
			{
				// At the end of the parameter range the derivative points past the surface, so it
				// is reversed to point back along the iso curve.
				isoCurveDr *= -1.0;
			}

			IwPolyEdge foundEdge;
			if (!FindNearestPolyEdge(FinerPolyBrep, pt, isoCurveDr, out foundEdge))
			{
				return;
			}
			IYPolyEdge = foundEdge;
		}

		/// <summary>
		/// Returns the edge at the vertex whose direction away from that vertex makes the smallest
		/// angle with pointLocation, which is used here as a direction vector. A vertex with no
		/// edges trips the assert.
		/// </summary>
		internal IwPolyEdge FindMostAlignedEdge(IwPolyVertex hostPolyVert, IwVector3d pointLocation)
		{
			IwTArray<IwPolyEdge> polyEdgeArray = new IwTArray<IwPolyEdge>();
			hostPolyVert.GetPolyEdges(polyEdgeArray);
			IwPolyEdge pEdge = null;
			double dMinAngle = 1.7976931348623158e+307;
			foreach (var polyEdge in polyEdgeArray)
			{
				IwVector3d ccwVec = polyEdge.CCWVector;
				// Edges that end at the host vertex are reversed so that every compared vector
				// points away from it.
				if (polyEdge.StartVertex != hostPolyVert)
				{
					ccwVec *= -1.0;
				}
				double anAngle = pointLocation.AngleBetweenInDegrees(ccwVec);
				if (anAngle < dMinAngle)
				{
					dMinAngle = anAngle;
					pEdge = polyEdge;
				}
			}
			if (pEdge == null)
			{
				IwAssert.Fails();
			}
			return pEdge;
		}

		/// <summary>
		/// Records which direction a face is subdivided in; a face seen first with U and later with
		/// V becomes IW_SST_UV and stays so.
		/// </summary>
		private void UpdateSubdivisionDictionary(
			IwFace face,
			IwSurfaceIsoSegment srfIsoSeg,
			Dictionary<IwFace, IwSurfaceSubdivisionType> surfaceSubdivMap)
		{
			IwSurfaceSubdivisionType se;
			if (srfIsoSeg.IsoCurveDirection == IwSrfParamType.IW_SPT_U)
			{
				se = IwSurfaceSubdivisionType.IW_SST_U;
			}
			else
			{
				se = IwSurfaceSubdivisionType.IW_SST_V;
			}
			if (surfaceSubdivMap.ContainsKey(face))
			{
				if (surfaceSubdivMap[face] != se)
				{
					surfaceSubdivMap[face] = IwSurfaceSubdivisionType.IW_SST_UV;
				}
			}
			else
			{
				surfaceSubdivMap.Add(face, se);
			}
		}

		/// <summary>
		/// Slot 0 holds the U result and slot 1 the V result. UNDEFINED takes the new side, and any
		/// differing side makes it IW_PS_BOTH, which no later ZERO or ONE can change.
		/// </summary>
		private void MergeParameterSide(IwSrfParamType ePTFixed, IwParameterSide eParamValue, IwTArray<IwParameterSide> roSidesfound)
		{
			if (ePTFixed == IwSrfParamType.IW_SPT_U)
			{
				IwParameterSide ep = roSidesfound[0];
				if (ep == IwParameterSide.IW_PS_UNDEFINED)
				{
					roSidesfound[0] = eParamValue;
				}
				else if (ep != eParamValue)
				{
					roSidesfound[0] = IwParameterSide.IW_PS_BOTH;
				}

			}
			else
			{
				IwParameterSide ep = roSidesfound[1];
				if (ep == IwParameterSide.IW_PS_UNDEFINED)
				{
					roSidesfound[1] = eParamValue;
				}
				else if (ep != eParamValue)
				{
					roSidesfound[1] = IwParameterSide.IW_PS_BOTH;
				}
			}

		}

		/// <summary>
		/// Classifies the segment's constant parameter as lying at the start (ZERO) or end (ONE) of
		/// the other direction's knot range, and merges that into the face's two slots. With a
		/// range of 0..1, 0.3 gives ZERO, 0.7 gives ONE and 0.5 gives ZERO, since ties keep ZERO.
		/// </summary>
		private void RecordParameterSide(
			IwFace face, IwSurfaceIsoSegment isoSegment,
			Dictionary<IwFace, IwTArray<IwParameterSide>> orientationMap)
		{
			IwSrfParamType curveDirection = isoSegment.IsoCurveDirection;
			double constParam = isoSegment.ConstantParameter;
			IwNurbsSurface nSurface = isoSegment.NurbSurface.NurbPointer;
			int n;
			double start, end;
			if (curveDirection == IwSrfParamType.IW_SPT_U)
			{
				n = nSurface.m_vBasis.KnotVector.Length;
				start = nSurface.m_vBasis.KnotVector[0];
				end = nSurface.m_vBasis.KnotVector[n - 1];
			}
			else
			{
				n = nSurface.m_uBasis.KnotVector.Length;
				start = nSurface.m_uBasis.KnotVector[0];
				end = nSurface.m_uBasis.KnotVector[n - 1];
			}

			IwParameterSide eParam = IwParameterSide.IW_PS_ZERO;
			if (Math.Abs(constParam - start) > Math.Abs(constParam - end))
			{
				eParam = IwParameterSide.IW_PS_ONE;
			}

			IwTArray<IwParameterSide> rOSidesFound;
			if (!orientationMap.ContainsKey(face))
			{
				// A face seen for the first time gets both slots UNDEFINED so that the merge takes
				// the first side as it is.
				rOSidesFound = new IwTArray<IwParameterSide>();
				rOSidesFound.SetSize(2);
				rOSidesFound[0] = IwParameterSide.IW_PS_UNDEFINED;
				rOSidesFound[1] = IwParameterSide.IW_PS_UNDEFINED;
				orientationMap.Add(face, rOSidesFound);
			}
			else
			{
				rOSidesFound = orientationMap[face];
			}
			MergeParameterSide(curveDirection, eParam, rOSidesFound);
		}

		/// <summary>
		/// For each edge, finds the face through the edge use of its original poly edge and builds
		/// an iso segment between the edge's endpoints on that face's B-spline surface, within
		/// BrepGeometryTolerance. Faces with other surface types and segments flagged as invalid
		/// paths are skipped. Only the two arrays are reset; the dictionaries keep and extend
		/// earlier contents.
		/// </summary>
		void BuildIsoSegments(
			IwTArray<IwPolyEdge> polyEdgeArray,
			IwTArray<IwSurfaceIsoSegment> isoSegmentArray,
			IwTArray<IwFace> faceTArray,
			Dictionary<IwFace, IwBSplineSurface> faceToSrfMap,
			Dictionary<IwFace, IwSurfaceSubdivisionType> surfaceSubdivMap,
			Dictionary<IwSurfaceIsoSegment, IwPolyEdge> isoSegmentToEdgeMap,
			Dictionary<IwFace, IwTArray<IwParameterSide>> orientationMap)
		{
			// Defining IyIsoSegment
			isoSegmentArray.ReSet();
			faceTArray.ReSet();
			int nByteEntities = polyEdgeArray.Size;
			for (int iEdge = 0; iEdge < nByteEntities; iEdge++)
			{
				IwPolyEdge edge = polyEdgeArray[iEdge];

				IwEdgeuse edge_use = GetEdgeuseOfOrigPolyEdge(edge);
				IwFace face = edge_use.Face;
				IwBSplineSurface srf = face.Surface as IwBSplineSurface;
				if (srf != null)
				{
					if (!faceToSrfMap.ContainsKey(face))
					{
						faceToSrfMap.Add(face, srf);
					}

					bool bInvalidPath = true;
					IwSurfaceIsoSegment isoSegment = new IwSurfaceIsoSegment(
						srf, edge.StartPoint, edge.EndPoint,
						BrepGeometryTolerance, ref bInvalidPath);

					if (!bInvalidPath)
					{
						// Keys are segment objects, and each loop pass creates a new segment for
						// its edge.
						isoSegmentToEdgeMap.Add(isoSegment, edge);
						bool isAdded = faceTArray.AddUnique(face);

						isoSegmentArray.Add(isoSegment);
						UpdateSubdivisionDictionary(face, isoSegment, surfaceSubdivMap);
						RecordParameterSide(face, isoSegment, orientationMap);
					}
				}
			}
		}


		/// <summary>
		/// Debug display: it interpolates a cubic curve through the ends of the iso curve at
		/// parameter 0, using their first and second derivatives. It then draws the surface in
		/// black, the curve in red, first derivatives in cyan and second derivatives in blue.
		/// </summary>
		IwStatus DrawIsoCurveDebug(
			IwSurface surface,
			IwSrfParamType eDirection,
			out IwSurface generatedCrv)
		{
			IwCurve curve;
			surface.CreateIsoParametricCurve(eDirection, 0.0, 1.0e-6, out curve);

			IwVector3d start_point = default(IwVector3d), end_point = default(IwVector3d),
				start_dr1 = default(IwVector3d), end_dr1 = default(IwVector3d),
				start_dr2 = default(IwVector3d), end_dr2 = default(IwVector3d);
			IwExtent1d extent = curve.NaturalInterval;
			curve.Evaluate2nd(extent.Min, true, ref start_point, ref start_dr1, ref start_dr2);
			curve.Evaluate2nd(extent.Max, true, ref end_point, ref end_dr1, ref end_dr2);

			IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> drs1 = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> drs2 = new IwTArray<IwVector3d>();

			points.Add(start_point);
			points.Add(end_point);
			drs1.Add(start_dr1);
			drs1.Add(end_dr1);
			drs2.Add(start_dr2);
			drs2.Add(end_dr2);

			IwBSplineCurve generatedCurve;
			IwBSplineCurve.CreateInterpolatingCurve(
						IwCurveParameterizationType.IW_CPT_CENTRIPETAL,
						3, 3, points, drs1, drs2, true, out generatedCurve);

			Gfx.Black();
			surface.Draw();
			Gfx.Red();
			((IwCurve)generatedCurve).Draw();
			Gfx.Cyan();
			start_dr1.Draw(start_point);
			end_dr1.Draw(end_point);
			Gfx.Blue();
			start_dr2.Draw(start_point);
			end_dr2.Draw(end_point);
			Gfx.Show(false);


			generatedCrv = null;
			return IwStatus.IW_SUCCESS;
		}


		/// <summary>
		/// Re-aims the cross tangent stored at one grid point. It rotates that tangent into the
		/// plane set by the nearby poly edge and the along-segment tangent, and keeps its original
		/// length. Missing or lamina edges, and points that fall off the knot lines, return
		/// IW_INVALID_OBJECT and leave the grid unchanged.
		/// </summary>
		private IwStatus AdjustGridTangent(
			IwHermiteSurfaceGrid tGrid, IwSurfaceIsoSegment srfIsoSeg, double uvParam)
		{
			IwVector2d uv = srfIsoSeg.GetUVPoint(uvParam);
			IwPolyEdge polyEdge;
			FindEdgeAtUV(srfIsoSeg, uv, out polyEdge);
			if (polyEdge == null || polyEdge.IsLamina())
			{
				return IwStatus.IW_INVALID_OBJECT;
			}

			// Compute V Tangent
			IwTArray<double> uKnots = new IwTArray<double>();
			IwTArray<double> vKnots = new IwTArray<double>();
			srfIsoSeg.NurbSurface.NurbPointer.m_uBasis.GetKnots(uKnots);
			srfIsoSeg.NurbSurface.NurbPointer.m_vBasis.GetKnots(vKnots);

			// The grid is indexed by knot position, so uv must match a u knot and a v knot; an
			// index of 99999999 from either lookup is rejected.
			int iU = FindKnotIndexInList(uKnots, uv.x);
			int iV = FindKnotIndexInList(vKnots, uv.y);
			if (iU == 99999999 || iV == 99999999)
			{
				return IwStatus.IW_INVALID_OBJECT;
			}

			IwIntVector2d index = new IwIntVector2d(iU, iV);
			IwSurfacePointData gridPoint = tGrid.GetGridPoint(index);

			IwVector3d isoVVector, isoUVector;
			// m_vDU and m_vDV swap roles with the segment direction; isoUVector is the one that
			// gets replaced below.
			if (srfIsoSeg.IsoCurveDirection == IwSrfParamType.IW_SPT_U)
			{
				isoVVector = gridPoint.m_vDU;
				isoUVector = gridPoint.m_vDV;
			}
			else
			{
				isoVVector = gridPoint.m_vDV;
				isoUVector = gridPoint.m_vDU;
			}

			// tangent1 is used below as the normal of the plane that the cross tangent is
			// projected onto.
			IwVector3d tangent1 = polyEdge.CCWVector * isoVVector;
			if (tangent1.Length() > 1.0e-12)
			{
				tangent1.Unitize();
			}

			// The length is taken before unitizing so that only the direction changes; the 1e-12
			// guards skip normalizing near-zero vectors.
			IwVector3d tangent2 = isoUVector.ProjectToPlane(tangent1);
			double a = isoUVector.Length();
			if (tangent2.Length() > 1.0e-12)
			{
				tangent2.Unitize();
			}
			tangent2 = a * tangent2;
			if (srfIsoSeg.IsoCurveDirection == IwSrfParamType.IW_SPT_U)
			{
				gridPoint.m_vDV = tangent2;
			}
			else
			{
				gridPoint.m_vDU = tangent2;
			}

			// The changed point is stored back into the grid through SetGridPoint.
			tGrid.SetGridPoint(index, gridPoint);

			return IwStatus.IW_SUCCESS;
		}

		/// <summary>
		/// Makes one Hermite grid per face surface. Dictionary.Add throws if two faces in the array
		/// share a surface object.
		/// </summary>
		private void CreateTGrids(
			IwTArray<IwFace> faceArray,
			Dictionary<IwFace, IwBSplineSurface> faceToSrfMap,
			Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid> tGridMap)
		{
			int nFace = faceArray.Size;
			for (int iFace = 0; iFace < nFace; iFace++)
			{
				IwFace face = faceArray[iFace];
				IwBSplineSurface bSrf = faceToSrfMap[face];

				IwHermiteSurfaceGrid tGrid = new IwHermiteSurfaceGrid((IwSurface)bSrf);
				tGridMap.Add(bSrf, tGrid);
			}
		}

		/// <summary>
		/// Adjusts each segment's grid at half its parameter span, an offset measured like the 0
		/// and full-span offsets in the endpoint pass. Failures from AdjustGridTangent leave that
		/// point unchanged.
		/// </summary>
		private void ApplyMidpointGridAdjustments(
			IwTArray<IwSurfaceIsoSegment> isoSegmentArray,
			Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid> tGridMap)
		{

			int nByteEntities = isoSegmentArray.Size;
			for (int iSurfaceIso = 0; iSurfaceIso < nByteEntities; iSurfaceIso++)
			{
				IwSurfaceIsoSegment srfIsoSeg = isoSegmentArray[iSurfaceIso];
				// The indexer throws for a surface with no grid before the null test is reached,
				// so CreateTGrids must cover every segment's surface.
				IwHermiteSurfaceGrid tGrid = tGridMap[srfIsoSeg.NurbSurface];
				if (tGrid != null)
				{
					double midParam = Math.Abs(srfIsoSeg.StartParameter - srfIsoSeg.EndParameter) / 2.0;
					AdjustGridTangent(tGrid, srfIsoSeg, midParam);
				}
			}
		}

		/// <summary>
		/// Adjusts each segment's grid at offsets 0 and the full span. The end is adjusted only
		/// when the start succeeded.
		/// </summary>
		private void ApplyEndpointGridAdjustments(
			IwTArray<IwSurfaceIsoSegment> isoSegmentArray,
			Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid> tGridMap,
			Dictionary<IwSurfaceIsoSegment, IwPolyEdge> new2Origedge = null)
		{
			int nByteEntities = isoSegmentArray.Size;
			for (int iSurfaceIso = 0; iSurfaceIso < nByteEntities; iSurfaceIso++)
			{
				IwSurfaceIsoSegment srfIsoSeg = isoSegmentArray[iSurfaceIso];
				IwHermiteSurfaceGrid tGrid = tGridMap[srfIsoSeg.NurbSurface];
				if (tGrid != null)
				{
					double midParam = Math.Abs(srfIsoSeg.EndParameter - srfIsoSeg.StartParameter);
					double startPt = 0.0;
					double endPt = midParam;

					if (AdjustGridTangent(tGrid, srfIsoSeg, startPt) == IwStatus.IW_SUCCESS)
					{
						IwStatus tangent_status = AdjustGridTangent(tGrid, srfIsoSeg, endPt);
					}
				}
			}
		}

		/// <summary>
		/// Replaces each face's surface with the one built from its grid, and keeps the old surface
		/// when the build returns null. The map is overwritten, so a second run would look up
		/// rebuilt surfaces that have no grid.
		/// </summary>
		void CreateSurfacesFromGrids(
				IwTArray<IwFace> faceArray,
				Dictionary<IwFace, IwBSplineSurface> faceToSrfMap,
				Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid> tGridMap,
				Dictionary<IwBSplineSurface, IwBSplineSurface> origSrfToRebuiltSrfMap = null)
		{
			int nFace = faceArray.Size;
			for (int iFace = 0; iFace < nFace; iFace++)
			{
				IwFace face = faceArray[iFace];
				IwBSplineSurface origSrf = faceToSrfMap[face];
				IwBSplineSurface tempSrf = tGridMap[origSrf].CreateSurfaceFromGrid();
				if (tempSrf != null)
				{
					faceToSrfMap[face] = tempSrf;

					if (origSrfToRebuiltSrfMap != null)
					{
						// The optional map records each original surface against its rebuilt one;
						// Add throws on a repeated original.
						origSrfToRebuiltSrfMap.Add(origSrf, tempSrf);
					}
				}
			}
		}

		/// <summary>
		/// Keeps only edges carrying a BrepConstraintAttribute under attribute id 325 whose
		/// composite face has the Quadpatch shape type.
		/// </summary>
		void CollectQuadpatchEdges(
			IwPolyBrep finalPolyBrep,
			IwTArray<IwPolyEdge> polyEdgeArray)
		{
			polyEdgeArray.ReSet();

			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
			finalPolyBrep.GetPolyEdges(polyEdges);
			int nByteEntities = polyEdges.Size;
			for (int iPolyEdge = 0; iPolyEdge < nByteEntities; iPolyEdge++)
			{
				IwPolyEdge polyEdge = polyEdges[iPolyEdge];
				if (((IwAObject)polyEdge).FindAttribute(325) is BrepConstraintAttribute)
				{
					if (ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(polyEdge).GetCompositeFace().ShapeType == IwMTNFaceShapeType.Quadpatch)
					{
						polyEdgeArray.Add(polyEdge);
					}
				}
			}
		}

		/// <summary>
		/// Copies each face-to-surface entry; the surfaces themselves are shared, not rebuilt, and
		/// Add throws if newsrfs already holds a face.
		/// </summary>
		void CopyFaceSurfaces(
			Dictionary<IwFace, IwBSplineSurface> srfs,
			Dictionary<IwFace, IwBSplineSurface> newsrfs)
		{
			foreach (var key in srfs.Keys)
			{
				IwBSplineSurface nsrf = srfs[key];
				newsrfs.Add(key, nsrf);
			}
		}
		void CollectOriginalPolyEdges(
			double tolerance0,
			double tolerance1,
			IwTArray<IwFace> faceArray,
			Dictionary<IwFace, IwBSplineSurface> faceToSrfMap,
			Dictionary<IwFace, IwSurfaceSubdivisionType> surfaceSubdivMap,
			Dictionary<IwFace, IwTArray<IwParameterSide>> orientationMap)
		{
			IwTArray<IwPolyEdge> polyEdgeArray = new IwTArray<IwPolyEdge>();
			// Gathers the constrained quad-patch edges of OrigMesh into a local array.
			CollectQuadpatchEdges(OrigMesh, polyEdgeArray);
			int nByteEntities = polyEdgeArray.Size;
		}
	}
	/** @} */
}
