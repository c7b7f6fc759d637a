/*
 * Creates faces, wire edges and whole breps inside an IwBrep from surfaces, curve sets and polygon
 * faces, and projects curves onto existing faces. Surface-based creation cuts a surface at its
 * split knots and wraps each piece in a naturally trimmed face through
 * CreateFaceInRegionFromSurface, which builds the boundary curves and passes them to
 * MakeFaceWithCurves. Planar creation runs CreatePlanarFaceWith3DCurves →
 * CreatePlanarFacesWith3DCurves → my_make_faces_with_curves, which cuts a whole-surface face with
 * the curves and drops faces chosen by the recursive my_mark_faces_to_delete. Several methods
 * switch EditingEnabled and MakeComposites on; only CreateFacesFromSurface restores the earlier
 * values. Failures are reported through IwAssert.Fails, and several callers catch exceptions to
 * fall back or return IwStatus.Error.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
	public partial class IwBrep : IwTopology
	{
		/// <summary>
		/// Splits pSurface into pieces along the U and then V parameters returned for
		/// eOptContinuityToSplit, and adds one naturally trimmed face per piece to rNewFaces, which
		/// is cleared first. Each face covers its piece's own natural domain.
		/// </summary>
		public void CreateFacesFromSurface(IwSurface pSurface, IwExtent2d crUVDomain, IwContinuityType eOptContinuityToSplit, IwTArray<IwFace> rNewFaces)
		{
			IwAssert.NotNull(pSurface);
			rNewFaces.ReSet();
			// Both flags are forced on for the build and put back in the finally block, so the
			// caller's settings survive even when a split or face build throws.
			Boolean editingEnabledSav = this.EditingEnabled;
			this.EditingEnabled = true;
			Boolean makeCompositesSav = this.MakeComposites;
			this.MakeComposites = true;

			try
			{
				IwTArray<Double> arrayUKnots = new IwTArray<Double>();
				IwTArray<Double> arrayVKnots = new IwTArray<Double>();
				// Fills the two knot lists with the U and V parameters where the surface is to be
				// cut; the two booleans and continuity type are passed through unchanged.
				pSurface.FindKnotsByMaxContinuity(eOptContinuityToSplit, false, arrayUKnots, arrayVKnots);
				IwTArray<IwSurface> arrayUSrfs = new IwTArray<IwSurface>();
				if (arrayUKnots.Size == 0)
				{
					arrayUSrfs.Add(pSurface);
				}
				else
				{
					// Knots are used in array order against the remaining upper piece: each split
					// keeps the lesser part and goes on splitting the greater. Example: U knots
					// 0.3 and 0.7 on [0,1] give strips [0,0.3], [0.3,0.7] and [0.7,1].
					IwSurface pThisSrf = pSurface;
					for (int i = 0; i < arrayUKnots.Size; i++)
					{
						double dTrueUS = arrayUKnots[i];
						IwSurface pNewSrfWithLesserUS = null;
						IwSurface pNewSrfWithGreaterUS = null;
						// A knot within 1e-06 of the current piece's U bounds would leave an empty
						// piece, so it is skipped.
						if (!new IwExtent1d(pThisSrf.NaturalUVDomain.Min.x, pThisSrf.NaturalUVDomain.Max.x).IsValueOnBoundary(dTrueUS, 1e-06))
						{
							pThisSrf.SplitAt(dTrueUS, IwSrfParamType.UDirection, out pNewSrfWithLesserUS, out pNewSrfWithGreaterUS);
							arrayUSrfs.Add(pNewSrfWithLesserUS);
							// On the first split this disposes pSurface itself, so when any split
							// happens the caller must not use that surface afterwards.
							pThisSrf.Dispose();
							pThisSrf = pNewSrfWithGreaterUS;
						}
					}
					// The last upper piece is added whether or not any split happened.
					arrayUSrfs.Add(pThisSrf);
				}
				IwTArray<IwSurface> arrayUVSrfs = new IwTArray<IwSurface>(16);
				if (arrayVKnots.Size == 0)
				{
					int rv = arrayUVSrfs.Append(arrayUSrfs);
				}
				else
				{
					// Every U strip is cut by the V knots in the same way, so output is
					// strip-major; two inner U knots and one inner V knot give 3 × 2 = 6 pieces.
					for (int j = 0; j < arrayUSrfs.Size; j++)
					{
						IwSurface pThisSrf = arrayUSrfs[j];
						for (int i = 0; i < arrayVKnots.Size; i++)
						{
							double dTrueVS = arrayVKnots[i];
							IwSurface pNewSrfWithLesserVS = null;
							IwSurface pNewSrfWithGreaterVS = null;
							if (!new IwExtent1d(pThisSrf.NaturalUVDomain.Min.y, pThisSrf.NaturalUVDomain.Max.y).IsValueOnBoundary(dTrueVS, 1e-06))
							{
								pThisSrf.SplitAt(dTrueVS, IwSrfParamType.VDirection, out pNewSrfWithLesserVS, out pNewSrfWithGreaterVS);
								arrayUVSrfs.Add(pNewSrfWithLesserVS);
								// Disposes the strip (or an earlier V piece) held in arrayUSrfs;
								// that slot is not read again after this loop.
								pThisSrf.Dispose();
								pThisSrf = pNewSrfWithGreaterVS;
							}
						}
						arrayUVSrfs.Add(pThisSrf);
					}
				}

				for (int i = 0; i < arrayUVSrfs.Size; i++)
				{
					IwSurface pThisUVSrf = arrayUVSrfs[i];
					IwExtent2d trueUVDomain = pThisUVSrf.NaturalUVDomain;
					IwShell rpNewShell;
					IwFace rpNewFace;
					// Each piece gets its own shell and face in InfiniteRegion, built over the
					// piece's natural domain.
					CreateFaceInRegionFromSurface(InfiniteRegion, pThisUVSrf, trueUVDomain, out rpNewShell, out rpNewFace);
					rpNewFace.SetIsNaturallyTrimmed(true);
					rNewFaces.Add(rpNewFace);
				}
			}
			finally
			{
				this.EditingEnabled = editingEnabledSav;
				this.MakeComposites = makeCompositesSav;
			}
		}

		/// <summary>
		/// Rebuilds a closed boundary from the UV curves by treating them as 3D curves in a scratch
		/// brep, then makes one face on pSurface trimmed by that boundary. On any exception it
		/// falls back to a face over the whole natural domain.
		/// </summary>
		public void CreateFacesFromTrimBag(IwSurface pSurface, IwTArray<IwBSplineCurve> crUVCurves, IwTArray<IwFace> rNewFaces)
		{
			rNewFaces.ReSet();
			IwTArray<IwCurve> array3dCrvs = new IwTArray<IwCurve>();
			for (int i = 0; i < crUVCurves.Size; i++)
			{
				IwCurve copiedCrv;
				// ConvertTo3D is applied to copiedCrv, the copy, rather than to the element in
				// crUVCurves.
				crUVCurves[i].Copy(out copiedCrv);
				copiedCrv.ConvertTo3D();
				array3dCrvs.Add(copiedCrv);
			}

			// The scratch brep holds the temporary planar faces so they never enter this brep; its
			// tolerance is fixed at 1e-06.
			IwBrep tempBrep = new IwBrep();
			tempBrep.SetTolerance(1e-06);
			var tempFaces = new IwTArray<IwFace>(16);
			try
			{
				// The returned status is not checked; an empty face list is the failure test
				// below.
				var sts = tempBrep.CreatePlanarFacesWith3DCurves(tempBrep.InfiniteRegion, array3dCrvs, 1e-06, tempFaces);
				if (tempFaces.Size == 0)
				{
					IwAssert.Fails();
				}

				// Only the first loop of the first planar face is used, so further faces or inner
				// loops built from the curves are not carried over.
				var tempFace = tempFaces[0];
				var loops = new IwTArray<IwLoop>(16);
				tempFace.GetLoops(loops);
				var loop = loops[0];

				var arrayLoopPoints = new IwTArray<int>();
				var array3DLoopCurves = new IwTArray<IwCurve>();
				// Returns the loop's curves in loop order and orientation together with the loop
				// point counts that MakeFaceWithCurves expects.
				tempFace.CreateLoopOrientedTrimBoundary(loop, false, false, arrayLoopPoints, array3DLoopCurves);

				IwTArray<IwOrientationType> arrayOrients = new IwTArray<IwOrientationType>();
				for (int i = 0; i < array3DLoopCurves.Size; i++)
				{
					// Turning the curves back to 2D makes them usable as UV trim curves; since
					// they already follow the loop, each gets SameOrientation.
					array3DLoopCurves[i].ConvertTo2D();
					arrayOrients.Add(IwOrientationType.SameOrientation);
				}
				IwTArray<IwVector3d> array3dLPts = new IwTArray<IwVector3d>();
				IwRegion rpNewRegion;
				IwShell rpNewShell;
				IwFace rpNewFace;
				// null is passed for the 3D curves and the converted curves go in as UV curves;
				// the face is built with OppositeOrientation to pSurface.
				this.MakeFaceWithCurves(InfiniteRegion, arrayLoopPoints, null, array3DLoopCurves, arrayOrients, array3dLPts,
					pSurface, pSurface.NaturalUVDomain, IwOrientationType.OppositeOrientation, out rpNewRegion, out rpNewShell, out rpNewFace);
				rNewFaces.Add(rpNewFace);
			}
			catch
			{
				// Fallback: a single face spanning pSurface's natural domain, with no trimming
				// from the curves.
				IwFace rpNewFace;
				CreateFaceFromSurface(pSurface, pSurface.NaturalUVDomain, out rpNewFace);
				rNewFaces.Add(rpNewFace);
			}
		}

		public void CreateFaceInRegionFromSurface(IwRegion pRegionArg, IwSurface pSurfaceArg, IwExtent2d crUVDomain,
			out IwShell rpNewShellArg, out IwFace rpNewFaceArg)
		{
			IwAssert.NotNull(pRegionArg);
			IwAssert.NotNull(pSurfaceArg);

			IwPeriodicUVDomain periodicUVDomain = pSurfaceArg.PeriodicUVDomain;
			IwTArray<IwCurve> array3DLoopCrvs = new IwTArray<IwCurve>();
			IwTArray<IwCurve> uvTrimCrvs = new IwTArray<IwCurve>();
			IwTArray<IwOrientationType> crvOrients = new IwTArray<IwOrientationType>();
			// Builds the four boundary curves of crUVDomain as 3D and UV curves with orientations;
			// the index code below relies on positions 0 to 3, with 0 and 2 being the pair dropped
			// for U periodicity and 1 and 3 the pair dropped for V periodicity.
			pSurfaceArg.CreateNaturalTrimCurves(crUVDomain, IwSrfParamType.UDirection, true, array3DLoopCrvs, uvTrimCrvs, crvOrients);
			if (array3DLoopCrvs.Size > 0)
			{
				if (array3DLoopCrvs[0] == null)
				{
					IwAssert.Fails();
				}
			}

			IwTArray<int> nUVBoundaryPoints = new IwTArray<int>();
			// By default all boundary curves form a single loop.
			nUVBoundaryPoints.Add(array3DLoopCrvs.Size);
			IwTArray<IwVector3d> arrayLPts = new IwTArray<IwVector3d>();
			if (periodicUVDomain.IsPeriodicU)
			{
				if (!periodicUVDomain.IsPeriodicV)
				{
					//
					// Periodic in U - remove the v-crvs so
					// the relationship to the other v-periodic
					// surface is preserved
					//
					array3DLoopCrvs[0].Dispose();
					array3DLoopCrvs[2].Dispose();
					// The higher index is removed first so that index 0 still names the intended
					// curve.
					array3DLoopCrvs.RemoveAt(2);
					array3DLoopCrvs.RemoveAt(0);

					uvTrimCrvs[0].Dispose();
					uvTrimCrvs[2].Dispose();
					uvTrimCrvs.RemoveAt(2);
					uvTrimCrvs.RemoveAt(0);

					crvOrients.RemoveAt(2);
					crvOrients.RemoveAt(0);

					// With the seam pair gone, the two remaining curves become two separate loops
					// of one curve each.
					nUVBoundaryPoints.ReSet();
					nUVBoundaryPoints.Add(1);
					nUVBoundaryPoints.Add(1);
				}
			}

			// When the surface is periodic in both U and V, or in neither, nothing is removed and
			// the four curves stay one loop.
			if (periodicUVDomain.IsPeriodicV)
			{
				if (!periodicUVDomain.IsPeriodicU)
				{
					//
					// Periodic in V - remove the u-crvs so
					// the relationship to the other v-periodic
					// surface is preserved
					//
					array3DLoopCrvs[1].Dispose();
					array3DLoopCrvs[3].Dispose();
					array3DLoopCrvs.RemoveAt(3);
					array3DLoopCrvs.RemoveAt(1);

					uvTrimCrvs[1].Dispose();
					uvTrimCrvs[3].Dispose();
					uvTrimCrvs.RemoveAt(3);
					uvTrimCrvs.RemoveAt(1);

					crvOrients.RemoveAt(3);
					crvOrients.RemoveAt(1);

					nUVBoundaryPoints.ReSet();
					nUVBoundaryPoints.Add(1);
					nUVBoundaryPoints.Add(1);
				}
			}
			if (array3DLoopCrvs.Size > 0)
			{
				if (array3DLoopCrvs[0] == null)
				{
					IwAssert.Fails();
				}
			}

			IwRegion rpNewRegion;
			MakeFaceWithCurves(pRegionArg, nUVBoundaryPoints, array3DLoopCrvs, uvTrimCrvs, crvOrients, arrayLPts,
				pSurfaceArg, crUVDomain, IwOrientationType.SameOrientation, out rpNewRegion, out rpNewShellArg, out rpNewFaceArg);

			// Marks the face as naturally trimmed directly through its field.
			if (rpNewFaceArg != null)
				rpNewFaceArg.m_bNaturalTrimming = true;
		}

		/// <summary>
		/// Evaluates the curve at both ends of crInterval, starts a new wire shell with a vertex at
		/// the start point in the infinite region, then adds a wire edge over crInterval ending at
		/// a new vertex at the end point. The shell produced is not returned.
		/// </summary>
		public void CreateWireEdgeFromCurve(IwCurve pCurve, IwExtent1d crInterval, out IwEdge rpNewWireEdge)
		{
			IwVector3d startPt = new IwVector3d();
			IwVector3d endPt = new IwVector3d();
			pCurve.EvaluatePoint(crInterval.Min, out startPt);
			pCurve.EvaluatePoint(crInterval.Max, out endPt);
			IwRegion pInfRegion = InfiniteRegion;
			IwAssert.NotNull(pInfRegion);
			IwVertex rpNewStartVtx;
			IwShell rpNewWireShellArg; 
			MakeShellVertex(pInfRegion, startPt, out rpNewWireShellArg, out rpNewStartVtx);
			IwVertex rpNewEndVtx;

			MakeWireEdgeVertex(pInfRegion, rpNewStartVtx, pCurve, crInterval,
				IwOrientationType.SameOrientation, endPt, out rpNewWireEdge, out rpNewEndVtx);
		}


		/// <summary>
		/// Builds a brep from every polygon face: each is first made into a face in its own brep
		/// and merged with CombineOnly; polygons that throw are triangulated and retried piece by
		/// piece, and at the end all faces are sewn at the brep tolerance.
		/// </summary>
		public static void CreateFromPolyBrep(IwPolyBrep crPolyBrep, out IwBrep rpBrep)
		{
			rpBrep = null;
			IwTArray<IwPolyFace> arrayPolyFaces = new IwTArray<IwPolyFace>();
			crPolyBrep.GetPolyFaces(arrayPolyFaces);
			var pNewBrep = new IwBrep();
			IwAssert.NotNull(pNewBrep);
			pNewBrep.SetTolerance(crPolyBrep.Tolerance);
			pNewBrep.EditingEnabled = true;
			IwTArray<int> aTriFaceIndices = new IwTArray<int>();
			for (int i = 0; i < arrayPolyFaces.Size; i++)
			{
				IwBrep pFaceBrep = new IwBrep();
				IwAssert.NotNull(pNewBrep);
				pFaceBrep.SetTolerance(crPolyBrep.Tolerance);
				pFaceBrep.EditingEnabled = true;
				IwFace pFace;
				try
				{
					pFaceBrep.MakeFaceFromPolyFace(arrayPolyFaces[i], out pFace);
				}
				catch
				{
					// Index kept for the triangulation pass; nothing from this polygon is merged
					// here.
					aTriFaceIndices.Add(i);
					continue;
				}

				int rv = 0;
				pNewBrep.MergeBrep(pFaceBrep, IwMergeOperationType.CombineOnly, rv, false);
			}
			for (int i = 0; i < aTriFaceIndices.Size; i++)
			{
				IwTArray<IwPolyFace> trifaces = new IwTArray<IwPolyFace>();
				var polyFace = arrayPolyFaces[aTriFaceIndices[i]];
				var sts = polyFace.TriangulateNonPlanar(trifaces);
				// After its triangles, the original polygon is also attempted again in the same
				// loop.
				trifaces.Add(polyFace);
				for (int j = 0; j < trifaces.Size; j++)
				{
					var pTriBrep = new IwBrep();
					IwAssert.NotNull(pNewBrep);
					pTriBrep.SetTolerance(crPolyBrep.Tolerance);
					pTriBrep.EditingEnabled = true;
					IwFace pTriFace;
					try
					{
						pTriBrep.MakeFaceFromPolyFace(trifaces[j], out pTriFace);
					}
					catch
					{
						// A piece that still throws is skipped without any report.
						continue;
					}
					if (pTriFace != null)
						pNewBrep.MergeBrep(pTriBrep, IwMergeOperationType.CombineOnly, 0, false);
				}

			}
			var tol = pNewBrep.Tolerance;
			int nSewn;
			int nUnsewn;
			double dMinGap;
			double dMaxGap;
			// Sewing joins edges of the separately built faces within tol; the counts and gap
			// sizes it reports are not used.
			pNewBrep.SewFaces(tol, out nSewn, out nUnsewn, out dMinGap, out dMaxGap);

			rpBrep = pNewBrep;
		}

		/// <summary>
		/// For each face, drops the B-spline curve into the face's UV space, lifts the pieces back
		/// to 3D, trims them by the face and appends the results to whichever optional outputs are
		/// non-null, after clearing them.
		/// </summary>
		public void CreateNormalProjectionCurves(IwBSplineCurve crCurveToProject, IwTArray<IwFace> crFaces, Double d3DApproximationTol, IwTArray<IwCurve> pOpt3DProjectedCurves, IwTArray<IwCurve> pOptUVProjectedCurves, IwTArray<IwFace> pOptFaceOfUVCurves)
		{
			if (pOpt3DProjectedCurves != null)
				pOpt3DProjectedCurves.ReSet();
			if (pOptUVProjectedCurves != null)
				pOptUVProjectedCurves.ReSet();
			if (pOptFaceOfUVCurves != null)
				pOptFaceOfUVCurves.ReSet();

			// Acceptance limit is a tenth of the curve's approximate length (5 is passed to
			// ApproximateLength). Example: length 40 gives dPtol 4.
			double dPtol = crCurveToProject.ApproximateLength(crCurveToProject.NaturalInterval, 5) / 10.0;

			IwTArray<IwCurve> arrayUVProjectedCurves = new IwTArray<IwCurve>();
			IwTArray<IwCurve> array3DProjectedCurves = new IwTArray<IwCurve>();
			for (int i = 0; i < crFaces.Size; i++)
			{
				IwFace pFace = crFaces[i];
				IwExtent2d domain = pFace.UVDomain;
				IwSurface pSurface = pFace.Surface;
				IwTArray<IwCurve> array3DLiftedCurves = new IwTArray<IwCurve>();
				IwTArray<IwCurve> arrayDropped = new IwTArray<IwCurve>();

						double dExcessLen;
				double dDist;
				pSurface.DropAndTrimCurve(pFace.UVDomain, crCurveToProject, crCurveToProject.NaturalInterval, d3DApproximationTol, out dDist, out dExcessLen, arrayDropped);

				if (arrayDropped.Size == 0)
				{
					continue;
				}

				// A face is used when the drop distance is not greater than dPtol, or when only
				// one face is given. Example: dPtol 4, dDist 6 and two faces means this face is
				// skipped.
				if (!(dDist > dPtol) || crFaces.Size <= 1)
				{
					for (int k = 0; k < arrayDropped.Size; k++)
					{
						IwCurve pUVDroppedCrv = arrayDropped[k];
						IwCurve pLiftedCrv;
						// dDist is overwritten by the lift; only the lifted curve is kept.
						pSurface.LiftCurve(pFace.UVDomain, pUVDroppedCrv, pUVDroppedCrv.NaturalInterval, d3DApproximationTol, out dDist, out pLiftedCrv, true);
						if (pLiftedCrv == null)
						{
							IwAssert.Fails();
						}
						array3DLiftedCurves.Add(pLiftedCrv);
					}
					IwTArray<IwCurve> uvLoopCrvs = new IwTArray<IwCurve>();
					for (int j = 0; j < arrayDropped.Size; j++)
					{
						uvLoopCrvs.Add(arrayDropped[j]);
					}
					// CreateCurvesByTrimming appends into the shared lists, which are emptied only
					// when their contents move into the outputs below.
					pFace.CreateCurvesByTrimming(d3DApproximationTol, array3DLiftedCurves, uvLoopCrvs,
																	array3DProjectedCurves, arrayUVProjectedCurves, false);

					// One face entry per UV curve keeps this list index-aligned with
					// pOptUVProjectedCurves when that output is requested.
					if (pOptFaceOfUVCurves != null)
					{
						if (arrayUVProjectedCurves.Size > 0)
						{
							for (int j = 0; j < arrayUVProjectedCurves.Size; j++)
							{
								pOptFaceOfUVCurves.Add(pFace);
							}
						}
					}
					if (pOpt3DProjectedCurves != null)
					{
						// The 3D curves are moved only when this face produced UV curves.
						if (arrayUVProjectedCurves.Size > 0)
						{
							int rv = pOpt3DProjectedCurves.Append(array3DProjectedCurves);
							array3DProjectedCurves.ReSet();
						}
					}
					if (pOptUVProjectedCurves != null)
					{
						if (arrayUVProjectedCurves.Size > 0)
						{
							int rv1 = pOptUVProjectedCurves.Append(arrayUVProjectedCurves);
							arrayUVProjectedCurves.ReSet();
						}
					}
				}
			}
		}

		/// <summary>
		/// Same per-face flow as the normal projection but along crProjectionVector with no
		/// distance filter; the optional distance and tolerances are passed through to the surface
		/// and trim calls as given.
		/// </summary>
		public void CreateParallelProjectionCurves(IwBSplineCurve crCurveToProject, IwVector3d crProjectionVector, IwTArray<IwFace> crFacesToProjectTo, double? cpdOptProjectionDistance, double? cpdOpt3DApproximationTol, double? cpdOptAngleTolRadians, IwTArray<IwCurve> pOpt3DProjectedCurves, IwTArray<IwCurve> pOptUVProjectedCurves, IwTArray<IwFace> pOptFaceOfUVCurves)
		{
			if (pOpt3DProjectedCurves != null)
				pOpt3DProjectedCurves.ReSet();
			if (pOptUVProjectedCurves != null)
				pOptUVProjectedCurves.ReSet();
			if (pOptFaceOfUVCurves != null)
				pOptFaceOfUVCurves.ReSet();

			IwTArray<IwCurve> arrayUVProjectedCurves = new IwTArray<IwCurve>();
			IwTArray<IwCurve> array3DProjectedCurves = new IwTArray<IwCurve>();
			IwTArray<IwFace> arrayTempProjectToFaces = new IwTArray<IwFace>();
			int rv = arrayTempProjectToFaces.Append(crFacesToProjectTo);
			for (int i = 0; i < arrayTempProjectToFaces.Size; i++)
			{
				IwFace pFace = arrayTempProjectToFaces[i];
				IwExtent2d domain = pFace.UVDomain;
				IwSurface pSurface = pFace.Surface;
				IwTArray<IwCurve> arrayRawLiftedCrvs = new IwTArray<IwCurve>();
				IwTArray<IwCurve> arrayRawProjectedCrvs = new IwTArray<IwCurve>();
				pSurface.CreateParallelProjectionCurves(domain, crCurveToProject,
					crProjectionVector, cpdOptProjectionDistance,
					cpdOpt3DApproximationTol, cpdOptAngleTolRadians, arrayRawLiftedCrvs, arrayRawProjectedCrvs);

				pFace.CreateCurvesByTrimming(cpdOpt3DApproximationTol, arrayRawLiftedCrvs, arrayRawProjectedCrvs,
																array3DProjectedCurves, arrayUVProjectedCurves, false);

				if (pOptFaceOfUVCurves != null)
				{
					for (int j = 0; j < arrayUVProjectedCurves.Size; j++)
					{
						pOptFaceOfUVCurves.Add(pFace);
					}
				}
				if (pOpt3DProjectedCurves != null)
				{
					rv = pOpt3DProjectedCurves.Append(array3DProjectedCurves);
					array3DProjectedCurves.ReSet();
				}
				if (pOptUVProjectedCurves != null)
				{
					rv = pOptUVProjectedCurves.Append(arrayUVProjectedCurves);
					arrayUVProjectedCurves.ReSet();
				}
			}
		}

		public static void my_mark_faces_to_delete(IwTArray<IwFace> raFacesArg, IwLoop pLoopArg, int nRecLevelArg)
		{
			// Flood fill from the loop's face across manifold edges; each reached face is marked
			// and faces at even depth are collected. Example: outer face depth 0 is collected, a
			// region inside the curves at depth 1 is kept, an island inside that at depth 2 is
			// collected.
			IwFace pBoundFace = pLoopArg.Face;
			// Marking before recursing stops the walk from returning to this face through a cycle
			// of neighbours.
			pBoundFace.Mark();
			// bMark is true for even depths 0, 2, 4 and false for odd ones.
			bool bMark = ((nRecLevelArg % 2) != 0 ? 0 : 1) != 0;
			IwTArray<IwLoop> aAdjFaceLoops = new IwTArray<IwLoop>();

			// get all the loops for the face
			pBoundFace.GetLoops(aAdjFaceLoops);
			for (int i = 0; i < aAdjFaceLoops.Size; i++)
			{
				var pFaceLoop = aAdjFaceLoops[i];

				IwTArray<IwEdge> aLoopEdges = new IwTArray<IwEdge>();
				pFaceLoop.GetEdges(aLoopEdges);

				// cycle thru all the loop's edges
				for (int j = 0; j < aLoopEdges.Size; j++)
				{
					IwEdge pLoopEdge = aLoopEdges[j];

					// if the edge is wire then its in just one loop
					// if it isn't lamina then its manifold and there exists an adjacent face

					// get the adjacent face
					if (!pLoopEdge.IsWire())
					{
						// Wire and lamina edges have no second face to walk to, so only manifold
						// edges are followed.
						if (!pLoopEdge.IsLamina())
						// we're only interested in manifold edges
						{
							if (pLoopEdge.IsManifold())
							{
								IwEdgeuse pPrimEdgeuse = pLoopEdge.PrimaryEdgeuse;
								var pRadial = pPrimEdgeuse.Radial;
								var pGetFaceFromEdgeuse = pRadial.Loopuse;

								IwLoop pAdjFaceLoop = pGetFaceFromEdgeuse.Loop;
								// The radial edge use can lie on the face being processed; then
								// the primary edge use's loop is taken as the neighbour instead.
								if (pAdjFaceLoop.Face == pBoundFace)
								{
									pAdjFaceLoop = pPrimEdgeuse.Loopuse.Loop;
								}

								if (!pAdjFaceLoop.Face.IsMarked())
								{
									my_mark_faces_to_delete(raFacesArg, pAdjFaceLoop, nRecLevelArg + 1);
								}
							}
						}
					}
				}
			}
			//
			// add face last
			//
			if (bMark)
				raFacesArg.Add(pLoopArg.Face);
		}

		/// <summary>
		/// Builds a face over the whole surface and cuts it with the 3D curves. It then deletes the
		/// faces reached at even depth from the original boundary and returns the survivors. UV
		/// curves and loop points are not accepted. In multiFaceMode only the outer face is
		/// deleted, so every closed region the curves bound (nested ones too) is kept as a face.
		/// useProjection is passed on to MergeCurvesOnSurface.
		/// </summary>
		public static void my_make_faces_with_curves(IwRegion pRegionArg, IwTArray<int> crCurveLoopsArg, IwTArray<IwCurve> cpOpt3DCurvesArg, IwTArray<IwBSplineCurve> cpOptUVCurvesArg, IwTArray<IwOrientationType> crCurveOrientations, IwTArray<IwVector3d> crLoopPointsArg, IwSurface pSurfaceArg, out IwShell rpNewShellArg, IwTArray<IwFace> rResultingFaces, bool useProjection = false, bool multiFaceMode = false)
		{
			// Works on the brep that owns pRegionArg, which need not be the brep the caller holds.
			IwBrep pBrep = pRegionArg.Brep;
			rResultingFaces.ReSet();
			if (cpOptUVCurvesArg != null)
			{
				IwAssert.Fails();
			}
			if (crLoopPointsArg.Size != 0)
			{
				IwAssert.Fails();
			}

			IwAssert.NotNull(cpOpt3DCurvesArg);
			double dTol = pBrep.Tolerance;

			IwFace pNewFace;
			// The starting face covers the whole natural domain of the surface; its single loop is
			// the outer boundary that the curves are cut against.
			pBrep.CreateFaceInRegionFromSurface(pRegionArg, pSurfaceArg, pSurfaceArg.NaturalUVDomain,
				out rpNewShellArg, out pNewFace);

			IwTArray<IwFace> capFaces = new IwTArray<IwFace>();
			capFaces.Add(pNewFace);

			IwTArray<IwLoop> loops = new IwTArray<IwLoop>();
			pNewFace.GetLoops(loops);
			if (loops.Size != 1)
			{
				IwAssert.Fails();
			}
			IwLoop pBoundingLoop = loops[0];
			IwTArray<IwFace> aNewFaces = new IwTArray<IwFace>(32);
			IwTArray<IwEdge> aNewEdges = new IwTArray<IwEdge>(128);

			pBrep.EditingEnabled = true;
			pBrep.MakeComposites = true;

			// Splits the face on the surface with the 3D curves; faces created by the split are
			// returned in aNewFaces.
			pBrep.MergeCurvesOnSurface(pNewFace.Surface, pBrep.Tolerance, cpOpt3DCurvesArg, null,
				aNewFaces, aNewEdges, useProjection, false, false);

			// capFaces now holds the original face plus every face made by the split, the pool
			// from which deletions are taken.
			var rv = capFaces.Append(aNewFaces);

			IwTArray<IwFace> arrayFacesToDelete = new IwTArray<IwFace>();
			// pBoundingLoop.Face is read after the split, so it names whichever face now owns the
			// outer boundary loop.
			if (multiFaceMode)
				arrayFacesToDelete.Add(pBoundingLoop.Face);
			else
				my_mark_faces_to_delete(arrayFacesToDelete, pBoundingLoop, 0);

			int nNumKeptFaces = capFaces.Size;
			pBrep.DeleteFacesAndSurroundingWireEdgesVertices(arrayFacesToDelete, false, true);
			for (int i = 0; i < arrayFacesToDelete.Size; i++)
			{
				var pDelFace = arrayFacesToDelete[i];
				--nNumKeptFaces;
				int nIndex;
				// Every face to delete must be in capFaces; its slot is set to null rather than
				// removed so that indices found later stay valid.
				if (!capFaces.FindElement(pDelFace, out nIndex))
				{
					IwAssert.Fails();
				}

				capFaces.SetAt(nIndex, null);
			}

			// Survivors are returned in capFaces order with the deleted slots skipped.
			for (int i = 0; i < capFaces.Size; i++)
			{
				IwFace rpResFace = capFaces[i];
				if (rpResFace != null)
				{
					rResultingFaces.Add(rpResFace);
				}
			}
		}

		/// <summary>
		/// Fits a plane through the curves and builds faces from the closed regions they bound.
		/// Every exception maps to Error, and so does an empty result. useProjection and
		/// multiFaceMode are passed on to my_make_faces_with_curves; with optOrientNormal the plane
		/// is turned (before flipSurface) so its normal points along that direction.
		/// </summary>
		public IwStatus CreatePlanarFacesWith3DCurves(IwRegion pRegionArg, IwTArray<IwCurve> cr3DCurvesArg,
															  double d3DToleranceArg, IwTArray<IwFace> rNewFaces, bool flipSurface = false,
															  bool useProjection = false, bool multiFaceMode = false, IwVector3d? optOrientNormal = null)
		{
			IwBrep pBrep = this;
			try
			{

				rNewFaces.ReSet();
				double dTol = pBrep.Tolerance;

				IwTArray<IwCurve> wireCrvs = new IwTArray<IwCurve>();
				IwTArray<IwBSplineCurve> uvCrvs = null;
				IwTArray<int> aLoopPoints = new IwTArray<int>();
				IwTArray<IwVector3d> aLoopPts = new IwTArray<IwVector3d>();
				IwTArray<IwOrientationType> aOrientations = new IwTArray<IwOrientationType>();
				IwSurface pSurf = null;

				try
				{
					// If the plane builder throws but has already produced a surface, the method
					// carries on with that surface.
					var ishans = IwSurface.CreatePlaneWith3DCurves(cr3DCurvesArg, dTol, out pSurf, aLoopPoints, wireCrvs, aOrientations);
				}
				catch
				{
					if (pSurf == null)
					{
						return IwStatus.Error;
					}
				}
				if (pSurf == null)
					return IwStatus.Error;

				if (optOrientNormal.HasValue)
				{
					// The plane normal is taken at the domain point given by Evaluate(0.5, 0.5).
					pSurf.EvaluateNormal(pSurf.NaturalUVDomain.Evaluate(0.5, 0.5), false, false, out _, out IwVector3d planeNormal);
					// A negative dot product means the normal points away from optOrientNormal;
					// swapping U and V reverses it.
					if (planeNormal.Dot(optOrientNormal.Value) < 0.0)
						pSurf.SwapUV();
				}
				// flipSurface is applied after orienting, so passing both yields a normal pointing
				// against optOrientNormal.
				if (flipSurface)
					pSurf.SwapUV();

				IwShell rpNewShell;
				my_make_faces_with_curves(pRegionArg, aLoopPoints, wireCrvs, uvCrvs, aOrientations,
					aLoopPts, pSurf, out rpNewShell, rNewFaces, useProjection, multiFaceMode);

				// Curves that bound no region leave no faces, which is treated as failure.
				if (rNewFaces.Size == 0)
				{
					return IwStatus.Error;
				}

			} 
			catch
			{
				return IwStatus.Error;
			}
			return IwStatus.Success;
		}

		/// <summary>
		/// CreatePlanarFacesWith3DCurves with the plane's normal pointing along normal (a sketch
		/// plane's Z axis), so the faces face the same way as the sketch.
		/// </summary>
		public IwStatus CreateOrientedPlanarFacesWith3DCurves(IwRegion pRegionArg, IwVector3d normal, IwTArray<IwCurve> cr3DCurvesArg,
																	double d3DToleranceArg, IwTArray<IwFace> rNewFaces, bool flipSurface = false,
																	bool useProjection = false, bool multiFaceMode = false)
		{
			// The sketch normal becomes optOrientNormal; every other argument passes through
			// unchanged.
			return CreatePlanarFacesWith3DCurves(pRegionArg, cr3DCurvesArg, d3DToleranceArg, rNewFaces, flipSurface,
				useProjection, multiFaceMode, normal);
		}

		/// <summary>
		/// Runs CreatePlanarFacesWith3DCurves without projection or multi-face mode and returns
		/// only the first face; rpNewFaceArg stays null on Error.
		/// </summary>
		public IwStatus CreatePlanarFaceWith3DCurves(IwRegion pRegionArg, IwTArray<IwCurve> cr3DCurvesArg,
																	double d3DToleranceArg, out IwFace rpNewFaceArg, bool flipSurface = false)
		{
			rpNewFaceArg = null;
			IwTArray<IwFace> rNewFaces = new IwTArray<IwFace>(32);
			if (CreatePlanarFacesWith3DCurves(pRegionArg, cr3DCurvesArg, d3DToleranceArg, rNewFaces, flipSurface) != IwStatus.Success)
			{
				return IwStatus.Error;
			}

			if (rNewFaces.Size > 0)
			{
				rpNewFaceArg = rNewFaces[0];
				return IwStatus.Success;
			}
			return IwStatus.Error;
		}

	}
}
