using System;
using System.Runtime.CompilerServices;

using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using IwFilletGeoms = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Fillet.IwFilletGeom>;
using IwExtent1ds = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwExtent1d>;

namespace Teltazo.SolidsSharp.Fillet
{
	/// <summary>
	/// A summary of the foundational entities for blending a curved two sided corner.
	/// </summary>
	public abstract partial class IwFilletSolver : IwAObject
	{
		/// <summary>
		/// Solve for the intersection of the two rails allowing the intersect to move on the two rails.
		/// This largely works by calling the  functions that return an intersection with one
		/// rail and one surface.
		/// </summary>
		/// <param name="crUVGuess">Initial guess</param>
		/// <param name="lRailIndex">Index of rail geometry for this solver</param>
		/// <param name="pOtherFillet">Fillet Solver generating an overlapping fillet</param>
		/// <param name="lOtherRailIndex">index of geometry for the other solver</param>
		/// <param name="rbFoundIntersection">will be set on return to indicate if valid intersection was found.</param>
		/// <param name="rTsectPnt">Pointer to a tsect point object which will be overwritten with the intersection result.</param>
		/// <param name="rOtherTsectPnt">Pointer to a tsect point object which will be overwritten with the intersection result.</param>
		public void RailRailIntersect(IwVector2d crUVGuess,
									  int lRailIndex,
									  IwFilletSolver pOtherFillet,
									  int lOtherRailIndex,
									  out bool rbFoundIntersection,
									  IwTsectPnt rTsectPnt,
									  IwTsectPnt rOtherTsectPnt)
		{
			rbFoundIntersection = false;
			if (m_pSurfaces[0] == null || m_pSurfaces[1] == null) {
				IwAssert.Fails();
			}
			if (pOtherFillet.m_pSurfaces[0] == null || pOtherFillet.m_pSurfaces[1] == null) {
				IwAssert.Fails();
			}

			// Get the size of the jacobian
			int lRailSize = GetJacobianSize();
			int lOtherRailSize = pOtherFillet.GetJacobianSize();
			// Each solver contributes its own unknowns; the two subtract 2 because both solvers
			// share the first two unknowns (the intersection UV on this rail's surface).
			int lJacobianSize = lRailSize + lOtherRailSize - 2;

			IwExtentNd rIntervals = new IwExtentNd(lJacobianSize);
			IwSurface pSurf = GetSurface(lRailIndex).BaseSurface;
			// UV solution domain
			IwExtent2d rUVDomain = pSurf.NaturalUVDomain;
			// Widens the UV box outward by SurfaceExtensionFactor of its diagonal, so the solver
			// may step slightly past the natural domain edge.
			SetupOffsetExtension(pSurf, ref rUVDomain, SurfaceExtensionFactor);
			rIntervals[0] = new IwExtent1d(rUVDomain.Min.x, rUVDomain.Max.x);
			rIntervals[1] = new IwExtent1d(rUVDomain.Min.y, rUVDomain.Max.y);

			// The first two unknowns are the shared UV pair and are never treated as periodic;
			// LoadInitialValues appends one entry per further unknown.
			IwTArray<bool> rPeriodicities = new IwTArray<bool>(16);
			rPeriodicities.Add(false);
			rPeriodicities.Add(false);
			IwTArray<double> rGuessT = new IwTArray<double>(16);
			// Put in initial values in the range
			rGuessT.Add(crUVGuess.x);
			rGuessT.Add(crUVGuess.y);

			// Then load up the rail intervals
			IwSurface pRailSurf = GetSurface(lRailIndex);
			// Second surface unused in rail/rail solve
			IwSurface pOtherSurface = null;
			// lRailIndexGuess 2 is passed as a sentinel value rather than as 0 or 1; the actual
			// rail is given by lRailIndex.
			int lRailIndexGuess = 2;
			int lOtherParamOffset = 0;
			int lOtherParamIndex = 0;
			// The caller does not know which surface is the rail, so pass it in
			LoadInitialValues(lRailIndexGuess, lRailIndex, pRailSurf, 0, ref pOtherSurface, ref lOtherParamIndex, rIntervals, rPeriodicities, rGuessT);

			// then the other rail intervals
			pRailSurf = pOtherFillet.GetSurface(lOtherRailIndex);
			IwSurface pOtherFilletSurface = null;
			// Appends the other solver's unknowns after this solver's; lOtherParamOffset receives
			// the index where they begin in rGuessT.
			pOtherFillet.LoadInitialValues(lRailIndexGuess, lOtherRailIndex, pRailSurf, 0, ref pOtherFilletSurface, ref lOtherParamOffset, rIntervals, rPeriodicities, rGuessT);

			// Now Solve!
			IwTArray<double> rGuessPnt = new IwTArray<double>(16);
			IwEvalNFunctionsObject pENFO = new IwRailRailIntersectENFO(lRailIndex, this, lOtherRailIndex, pOtherFillet);
			IwLocalSolveNd localIntersector = new IwLocalSolveNd(pENFO, rIntervals, rPeriodicities);
			// The accuracy is a squared-residual threshold, so 1.0e-24 is about 1.0e-12 in
			// distance.
			localIntersector.SetDesiredAccuracy(1.0e-24);
			localIntersector.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 8);
			localIntersector.SetMaximumItterations(30);

			bool bConverged;
			// The convergence tolerance is the sum of both solvers' approximation tolerances,
			// because the point must satisfy both.
			localIntersector.SolveIt(rGuessT, m_dApproximationTol + pOtherFillet.m_dApproximationTol, out bConverged, rGuessPnt);

			// This tolerance should be the same value instantiated in the local solver.
			if (bConverged) {
				// create a tsect point which will be handed off to the vertex blend creator.
				rbFoundIntersection = true;

				// rGuessPnt layout: [0,1] shared UV on this rail's surface, then lOtherParamIndex
				// is this solver's second-surface UV followed by its extra unknowns, and from
				// lOtherParamOffset on come the other solver's values.
				rTsectPnt.m_vUVCurvePV[lRailIndex, 0].x = rGuessPnt[0];
				rTsectPnt.m_vUVCurvePV[lRailIndex, 0].y = rGuessPnt[1];
				rTsectPnt.m_vUVCurvePV[1 - lRailIndex, 0].x = rGuessPnt[lOtherParamIndex];
				rTsectPnt.m_vUVCurvePV[1 - lRailIndex, 0].y = rGuessPnt[lOtherParamIndex + 1];

				// the rest is user hooks
				int lIndex = 0;
				// The user doubles for this solver are the values between its second UV pair and
				// the start of the other solver's block.
				for (int i = lOtherParamIndex + 2; i < lOtherParamOffset; i++) {
					if (lIndex == IwTsectPnt.IW_MAX_USER_DOUBLES) {
						IwAssert.Fails();
					}
					rTsectPnt.m_adUserDoubles[lIndex++] = rGuessPnt[i];
				}
				// The other tsect point also receives the shared UV in slot lOtherRailIndex, since
				// both rails meet at the same point.
				rOtherTsectPnt.m_vUVCurvePV[lOtherRailIndex, 0].x = rGuessPnt[0];
				rOtherTsectPnt.m_vUVCurvePV[lOtherRailIndex, 0].y = rGuessPnt[1];
				rOtherTsectPnt.m_vUVCurvePV[1 - lOtherRailIndex, 0].x = rGuessPnt[lOtherParamOffset];
				rOtherTsectPnt.m_vUVCurvePV[1 - lOtherRailIndex, 0].y = rGuessPnt[lOtherParamOffset + 1];

				// the rest is user hooks
				lIndex = 0;
				// The other solver's extra unknowns run from just after its UV pair to the end of
				// the solution vector.
				for (int i = lOtherParamOffset + 2; i < rGuessPnt.Size; i++) {
					if (lIndex == IwTsectPnt.IW_MAX_USER_DOUBLES) {
						IwAssert.Fails();
					}
					rOtherTsectPnt.m_adUserDoubles[lIndex++] = rGuessPnt[i];
				}
			}
		}

		/// <summary>
		/// Put back offset surfaces that were set to zero offset for an intersection during corner blending.
		/// </summary>
		public virtual void ReloadSurfaceOffsets()
		{
			if (m_pSurfaces[0] != null) {
				// Only meaningful after SetSurfacesToZeroOffset has stored the distances;
				// otherwise m_dSavedOffsets keeps whatever it held before.
				m_pSurfaces[0].SetOffsetDistance(m_dSavedOffsets[0]);
			}
			if (m_pSurfaces[1] != null) {
				m_pSurfaces[1].SetOffsetDistance(m_dSavedOffsets[1]);
			}
		}

		/// <summary>
		/// Set the fillet status
		/// </summary>
		public void SetStatus(IwFilStatus eStatus)
		{
			m_eStatus = eStatus;
		}

		/// <summary>
		/// Set the structure for offsets computation.
		/// </summary>
		/// <param name="rOffsetsData"></param>
		public virtual void SetOffsetsData(IwFilletSolverOffsetsData rOffsetsData)
		{
			for (int i = 0; i < 2; i++) {
				m_dOrientations[i] = rOffsetsData.m_dOrientations[i];
				IwOffsetSurface surf = rOffsetsData.m_pSurfaces[i];
				// The array slot is replaced only when the reference differs, so setting the same
				// surface again leaves the slot untouched.
				if (m_pSurfaces[i] != surf) {
					m_pSurfaces[i] = surf;
				}
			}
		}

		/// <summary>
		/// Set the fillet surface generator software.
		/// </summary>
		/// <param name="pFSG"></param>
		public void SetFilletSurfaceGenerator(IwFilletSurfaceGenerator pFSG)
		{
			m_pFSG = pFSG;
		}

		/// <summary>
		/// Tests the extension flags on the associated corner of a new solver object.
		/// They are set with data for 0-trap and f2b-trap.
		/// </summary>
		public virtual void SetExtensionFlags()
		{
			IwEdgeuse edgeuse0, edgeuse1;
			edgeuse0 = GetEdgeuse(0);
			edgeuse1 = GetEdgeuse(1);
			IwVertex vertex0 = edgeuse0.Vertexuse.Vertex;
			IwVertex vertex1 = edgeuse1.Vertexuse.Vertex;
			// When edgeuse0 runs opposite to its edge, the vertices swap, so vertex0 is always the
			// corner before the blend and vertex1 the one after.
			if (edgeuse0.Orientation == IwOrientationType.OppositeOrientation) {
				IwVertex temp = vertex0; vertex0 = vertex1; vertex1 = temp;
			}
			IwFilletCorner psCurveCorner0 = FilletExecutive.GetFilletCornerOfVertex(vertex0);
			IwFilletCorner psCurveCorner1 = FilletExecutive.GetFilletCornerOfVertex(vertex1);
			// An end is extended only when its corner neither gets its own corner blend nor is
			// degenerate.
			m_bExtendBefore = !psCurveCorner0.IsBlendingCorner() && !psCurveCorner0.IsDegenerateCorner();
			m_bExtendAfter = !psCurveCorner1.IsBlendingCorner() && !psCurveCorner1.IsDegenerateCorner();
		}

		/// <summary>
		/// Store the executive (pointer).
		/// </summary>
		/// <param name="pFilExecutive"></param>
		public virtual void SetFilletExecutive(IwFilletExecutive pFilExecutive)
		{
			m_pExecutive = pFilExecutive;
		}

		/// <summary>
		/// Set reverse trim flag.
		/// </summary>
		/// <param name="bReverseTrim"></param>
		public void SetReverseTrim(bool bReverseTrim)
		{
			m_bReverseTrim = bReverseTrim;
		}

		/// <summary>
		/// Set the surface extension factor.
		/// </summary>
		/// <param name="dExtension"></param>
		public void SetSurfaceExtensionFactor(double dExtension)
		{
			m_dSurfaceExtensionFactor = dExtension;
		}

		/// <summary>
		/// Find the surface extension factor.
		/// </summary>
		public double SurfaceExtensionFactor
		{
			get { return m_dSurfaceExtensionFactor; }
		}

		/// <summary>
		/// Local function which is used to set up surface/surface intersect extension.
		/// </summary>
		/// <param name="pSurf">The surface being extended</param>
		/// <param name="rDomain">The parameter domain which will be extended (in place)</param>
		/// <param name="dSurfaceExtensionFactor">The extension (example value is 10 * edge_tolerance)</param>
		public static void SetupOffsetExtension(IwSurface pSurf, ref IwExtent2d rDomain, double dSurfaceExtensionFactor)
		{
			IwVector2d dExtensionVec = dSurfaceExtensionFactor * rDomain.DiagonalVector;
			// A periodic direction has no real boundary to extend past, so extension is zeroed
			// there.
			if (pSurf.IsPeriodic(rDomain, IwSrfParamType.UDirection, null)) {
				dExtensionVec.x = 0.0;
			}
			if (pSurf.IsPeriodic(rDomain, IwSrfParamType.VDirection, null)) {
				dExtensionVec.y = 0.0;
			}
			IwSrfParamType eParamType;
			// At a singular corner, only the direction named by eParamType is extended; the other
			// one collapses and is left as is.
			if (!pSurf.IsSingularity(rDomain.Min, out eParamType)) {
				// AddPoint2d only grows the box. Example: domain [0,1]x[0,2] with factor 0.1 gives
				// the vector (0.1,0.2), so the new Min is (-0.1,-0.2).
				rDomain.AddPoint2d(rDomain.Min - dExtensionVec);
			} else if (eParamType == IwSrfParamType.UDirection) {
				IwVector2d dMin1 = rDomain.Min;
				dMin1.x -= dExtensionVec.x;
				rDomain.AddPoint2d(dMin1);
			} else {
				IwVector2d dMin2 = rDomain.Min;
				dMin2.y -= dExtensionVec.y;
				rDomain.AddPoint2d(dMin2);
			}
			if (!pSurf.IsSingularity(rDomain.Max, out eParamType)) {
				rDomain.AddPoint2d(rDomain.Max + dExtensionVec);
				return;
			}
			if (eParamType == IwSrfParamType.UDirection) {
				IwVector2d dMax1 = rDomain.Max;
				dMax1.x += dExtensionVec.x;
				rDomain.AddPoint2d(dMax1);
				return;
			}
			IwVector2d dMax2 = rDomain.Max;
			dMax2.y += dExtensionVec.y;
			rDomain.AddPoint2d(dMax2);
		}

		/// <summary>
		/// Split and trim the fillet surface for this solver object. This may create multiple new solver objects.
		/// </summary>
		/// <param name="lFilletGeomIndex">index of Fillet index geometry being considered in solver</param>
		/// <param name="eTrimType">Method for trimming (minimal, exact, or maximal)</param>
		public virtual void SplitAndTrimFilletSurface(int lFilletGeomIndex, IwBoundaryTrimmingType eTrimType)
		{
			// If we know in advance we're going to trim, split and trim rails
			IwFilletGeom pGeom = m_vFilletGeoms[lFilletGeomIndex];

			IwCurveClass psRail0CC = null;
			IwCurveClass psRail1CC = null;

			for (int j = 0; j < 2; j++) {
				IwFilletEdge pFilletEdge = pGeom.GetRail(j);
				IwCurve pCurve = pFilletEdge.Curve;
				// The mate edgeuse carries the UV trim curve on the original face that is used to
				// classify the rail.
				IwFilletEdgeuse pfileu = (IwFilletEdgeuse)((IwFilletEdgeuse)pFilletEdge.PrimaryEdgeuse).Mate;
				IwCurveClass psCurveClass = new IwCurveClass(pCurve, pCurve.NaturalInterval, pfileu.UVTrimCurve, ApproximationTol);
				pFilletEdge.SetCurveClass(psCurveClass);
				// Splits each rail into intervals labelled inside, on or outside the original
				// face; later steps keep only the good intervals.
				pFilletEdge.OriginalFace.CurveOnClassify(true, psCurveClass, true, null);
				if (j == 0) {
					psRail0CC = psCurveClass;
				} else {
					psRail1CC = psCurveClass;
				}
			}

			// Find first "good interval" (not tangent on rail 0 and not on or outside.)
			int iRail0Index = 0;
			int iRail1Index = 0;
			bool bFoundRail0Interval;
			bool bFoundRail1Interval;
			my_find_next_good_interval(psRail0CC, iRail0Index, out bFoundRail0Interval, out iRail0Index);
			my_find_next_good_interval(psRail1CC, iRail1Index, out bFoundRail1Interval, out iRail1Index);
			IwTArray<int> piBreakIndex0 = new IwTArray<int>();
			IwTArray<int> piBreakIndex1 = new IwTArray<int>();
			// Steps both rails together through their good intervals, like merging two sorted
			// lists, and records overlapping pairs as pieces.
			while (bFoundRail0Interval && bFoundRail1Interval) {
				// A good interval is one where the classification is good.
				// This tells us where to make cuts.
				IwCurveInterval rC0Intvl = psRail0CC[iRail0Index];
				IwCurveInterval rC1Intvl = psRail1CC[iRail1Index];
				IwExtent1d rB0Ivl = new IwExtent1d();
				IwExtent1d rB1Ivl = new IwExtent1d();
				// Only pairs whose parameter intervals overlap form a piece of blend surface.
				if (!rC0Intvl.Interval.AreDisjoint(rC1Intvl.Interval)) {
					if (eTrimType == IwBoundaryTrimmingType.IW_BT_MINIMAL) {
						rC0Intvl.Interval.Intersect(rC1Intvl.Interval, ref rB0Ivl);
						rC0Intvl.Interval.Intersect(rC1Intvl.Interval, ref rB1Ivl);
					} else if (eTrimType == IwBoundaryTrimmingType.IW_BT_MAXIMAL) {
						rC0Intvl.Interval.Union(rC1Intvl.Interval, ref rB0Ivl);
						rC0Intvl.Interval.Union(rC1Intvl.Interval, ref rB1Ivl);
					} else {
						//IW_BT_EXACT
						rB0Ivl = rC0Intvl.Interval;
						rB1Ivl = rC1Intvl.Interval;
					}

					IwCurve psRail0 = psRail0CC.Curve;
					IwCurve psRail1 = psRail1CC.Curve;
					double dLengthTol = ApproximationTol;
					bool bTooShort = false;
					// Pieces where either rail is shorter than the approximation tolerance are
					// dropped so that no sliver surfaces are made.
					if (psRail0.ApproximateLength(rB0Ivl, 5) < dLengthTol) {
						bTooShort = true;
					}
					if (psRail1.ApproximateLength(rB1Ivl, 5) < dLengthTol) {
						bTooShort = true;
					}
					if (!bTooShort) {
						piBreakIndex0.Add(iRail0Index);
						piBreakIndex1.Add(iRail1Index);
					}
				}
				// The rail whose interval ends first moves forward. When both end within 1.0e-24
				// of each other, both move forward; the flag of a rail that did not move is set
				// back to true.
				bFoundRail0Interval = bFoundRail1Interval = false;
				if (rC0Intvl.Interval.Max < rC1Intvl.Interval.Max + 1.0e-24) {
					++iRail0Index;
					bFoundRail1Interval = true;
					my_find_next_good_interval(psRail0CC, iRail0Index, out bFoundRail0Interval, out iRail0Index);
				}
				if (rC1Intvl.Interval.Max < rC0Intvl.Interval.Max + 1.0e-24) {
					bFoundRail0Interval = true;
					++iRail1Index;
					my_find_next_good_interval(psRail1CC, iRail1Index, out bFoundRail1Interval, out iRail1Index);
				}
			}

			IwExtent1ds pStartIvls = new IwExtent1ds();
			IwExtent1ds pEndIvls = new IwExtent1ds();
			IwBoundaryTrimmingType t0Stm = eTrimType;
			IwBoundaryTrimmingType t1Stm = eTrimType;
			bool bAllTrimmedOut = false;
			for (int i = 0; i < piBreakIndex0.Size; i++) {
				IwCurveInterval rC0Intvl = psRail0CC[piBreakIndex0[i]];
				IwCurveInterval rC1Intvl = psRail1CC[piBreakIndex1[i]];
				if (!rC0Intvl.Interval.AreDisjoint(rC1Intvl.Interval)) {
					bAllTrimmedOut = true;
					IwExtent1d rB0Ivl, rB1Ivl;
					// With no trimming, only the first piece is kept and it spans the whole rail
					// intervals.
					if (eTrimType == IwBoundaryTrimmingType.IW_BT_NONE) {
						if (i > 0) {
							break;
						}
						rB0Ivl = psRail0CC.Interval;
						rB1Ivl = psRail1CC.Interval;
					} else {
						rB0Ivl = rC0Intvl.Interval;
						rB1Ivl = rC1Intvl.Interval;
					}
					// Reduce offsets at nonmanifold edges
					if (eTrimType != IwBoundaryTrimmingType.IW_BT_MINIMAL) {
						bool bNonManifoldEdge = false;
						if (rC0Intvl.StartPointClass.PointClass == IwPointClassType.Edge) {
							if (rC1Intvl.StartPointClass.PointClass == IwPointClassType.Edge) {
								IwEdge pEdge0 = (IwEdge)rC0Intvl.StartPointClass.ObjectUsed;
								IwEdge pEdge1 = (IwEdge)rC1Intvl.StartPointClass.ObjectUsed;
								bool bIsManifold;
								double dSlop = 0.01;
								if (!my_test_manifold_tangent_edge(pEdge0, out bIsManifold, dSlop)) {
									if (!my_test_manifold_tangent_edge(pEdge1, out bIsManifold, dSlop)) {
										bNonManifoldEdge = true;
									}
								}
							}
						}
						if (!bNonManifoldEdge) {
							t0Stm = IwBoundaryTrimmingType.IW_BT_MINIMAL;
						}
						bNonManifoldEdge = false;
						if (rC0Intvl.EndPointClass.PointClass == IwPointClassType.Edge) {
							if (rC1Intvl.EndPointClass.PointClass == IwPointClassType.Edge) {
								IwEdge pEdge0 = (IwEdge)rC0Intvl.EndPointClass.ObjectUsed;
								IwEdge pEdge1 = (IwEdge)rC1Intvl.EndPointClass.ObjectUsed;
								bool bIsManifold;
								double dSlop = .0001;
								if (!my_test_manifold_tangent_edge(pEdge0, out bIsManifold, dSlop)) {
									if (!my_test_manifold_tangent_edge(pEdge1, out bIsManifold, dSlop)) {
										bNonManifoldEdge = true;
									}
								}
							}
						}
						if (!bNonManifoldEdge) {
							t1Stm = IwBoundaryTrimmingType.IW_BT_MINIMAL;
						}
					}
					// Minimal takes the later start and maximal the earlier start, both applied to
					// the two rails. Example: starts 0.2 and 0.3 give 0.3 for minimal and 0.2 for
					// maximal.
					if (t0Stm == IwBoundaryTrimmingType.IW_BT_MINIMAL) {
						double dMin0 = Math.Max(rC0Intvl.Interval.Min, rC1Intvl.Interval.Min);
						rB0Ivl.SetMinMax(dMin0, rB0Ivl.Max);
						rB1Ivl.SetMinMax(dMin0, rB1Ivl.Max);
					} else if (t0Stm == IwBoundaryTrimmingType.IW_BT_MAXIMAL) {
						double dMin1 = Math.Min(rC0Intvl.Interval.Min, rC1Intvl.Interval.Min);
						rB0Ivl.SetMinMax(dMin1, rB0Ivl.Max);
						rB1Ivl.SetMinMax(dMin1, rB1Ivl.Max);
					}
					// Likewise, minimal takes the earlier end and maximal the later end.
					if (t1Stm == IwBoundaryTrimmingType.IW_BT_MINIMAL) {
						double dMax0 = Math.Min(rC0Intvl.Interval.Max, rC1Intvl.Interval.Max);
						rB0Ivl.SetMinMax(rB0Ivl.Min, dMax0);
						rB1Ivl.SetMinMax(rB1Ivl.Min, dMax0);
					} else if (t1Stm == IwBoundaryTrimmingType.IW_BT_MAXIMAL) {
						double dMax1 = Math.Max(rC0Intvl.Interval.Max, rC1Intvl.Interval.Max);
						rB0Ivl.SetMinMax(rB0Ivl.Min, dMax1);
						rB1Ivl.SetMinMax(rB1Ivl.Min, dMax1);
					}
					pStartIvls.Add(rB0Ivl);
					pEndIvls.Add(rB1Ivl);
				}
			}

			// should be the only place that sets a face pointer to NULL.
			if (!bAllTrimmedOut) {
				pGeom.FilletSurface.Dispose();
				pGeom.SetFilletSurface(null);
				return;
			}
			SplitFilletGeom(lFilletGeomIndex, t0Stm, t1Stm, pStartIvls, pEndIvls, psRail0CC, psRail1CC);
		}

		/// <summary>
		/// Given lists of start and end intervals and the broken-down fillet geom containing the fillet surface we're dealing with
		/// 1. Split lFilletGeomIndex in two or more along the indicated break lists.
		/// 2. Cut the split fillet surfaces with their corresponding u,v cuts.
		/// 3. Create new fillet geoms and add them to m_vFilletGeoms
		/// 4. Mark the rail vertices at the new cuts as unprocessed.
		/// 5. Add the new IwFilletGeoms to m_vFilletGeoms.
		/// eStartTrimType and eEndTrimType are cut specifiers.
		/// This routine makes sure that split cornerblend faces have breaks where they need them.
		/// </summary>
		/// <param name="lFilletGeomIndex">index into the vector for the geometry which will be split. This geometry is being split.</param>
		/// <param name="eStartTrimType">Method for trimming one end of fillet surface.</param>
		/// <param name="eEndTrimType">Method for trimming opposite end of fillet surface.</param>
		/// <param name="crIvls1">Cut intervals along the first rail</param>
		/// <param name="crIvls2">Cut intervals along the second rail. (number of intervals will equal number of cut intervals along rail 1)</param>
		/// <param name="crCC1">Pointer that will be used to classify the first rail.</param>
		/// <param name="crCC2">Pointer that will be used to classify the second rail.</param>
		public void SplitFilletGeom(int lFilletGeomIndex,
									IwBoundaryTrimmingType eStartTrimType,
									IwBoundaryTrimmingType eEndTrimType,
									IwExtent1ds crIvls1,
									IwExtent1ds crIvls2,
									IwCurveClass crCC1,
									IwCurveClass crCC2)
		{
			// Each piece needs one interval on each rail, so the two lists must be the same
			// length.
			IwAssert.IsTrue(crIvls1.Size == crIvls2.Size);
			IwFilletGeom pGeom = m_vFilletGeoms[lFilletGeomIndex];

			IwFilletGeoms rFilletGeoms = new IwFilletGeoms();
			for (int i = 0; i < crIvls1.Size; i++) {
				IwFilletGeom rFilletGeom;
				// Every piece but the last is a new copy added to m_vFilletGeoms; the last reuses
				// the original geometry in place.
				if (i < (crIvls1.Size - 1)) {
					rFilletGeom = new IwFilletGeom(pGeom);
					m_vFilletGeoms.Add(rFilletGeom);
				} else {
					rFilletGeom = pGeom;
				}
				rFilletGeoms.Add(rFilletGeom);
			}

			for (int i = 0; i < crIvls1.Size; i++) {
				IwFilletGeom rFilletGeom = rFilletGeoms[i];
				IwPointClass rRail1StartPC = new IwPointClass();
				IwPointClass rRail1EndPC = new IwPointClass();
				IwPointClass rRail2StartPC = new IwPointClass();
				IwPointClass rRail2EndPC = new IwPointClass();

				IwExtent1d rRail1Ivl = crIvls1[i];
				IwExtent1d rRail2Ivl = crIvls2[i];

				// Could be lazy here and just find the vertices, and delete blending data later but I'm just going to get them from the geom.
				int lFilletGeomVertex0Start = 0;
				int lFilletGeomVertex0End = 1;
				int lFilletGeomVertex1Start = 0;
				int lFilletGeomVertex1End = 1;
				IwFilletVertex pFilletVertex00 = pGeom.GetRailVertex(0, lFilletGeomVertex0Start);
				IwFilletVertex pFilletVertex01 = pGeom.GetRailVertex(0, lFilletGeomVertex0End);
				IwFilletVertex pFilletVertex10 = pGeom.GetRailVertex(1, lFilletGeomVertex1Start);
				IwFilletVertex pFilletVertex11 = pGeom.GetRailVertex(1, lFilletGeomVertex1End);
				// put in the ones you're putting in new cuts at.
				if (i > 0) {
					pFilletVertex00.StatusOfVertex = IwFilStatus.Unprocessed;
					pFilletVertex01.StatusOfVertex = IwFilStatus.Unprocessed;
				}
				if (i < crIvls1.Size - 1) {
					pFilletVertex10.StatusOfVertex = IwFilStatus.Unprocessed;
					pFilletVertex11.StatusOfVertex = IwFilStatus.Unprocessed;
				}

				// Set up the point classes.
				crCC1.FindPointClass(rRail1Ivl.Min, 0.0, ref rRail1StartPC);
				crCC1.FindPointClass(rRail1Ivl.Max, 0.0, ref rRail1EndPC);
				crCC2.FindPointClass(rRail2Ivl.Min, 0.0, ref rRail2StartPC);
				crCC2.FindPointClass(rRail2Ivl.Max, 0.0, ref rRail2EndPC);

				// New information that these possibly new fillet geoms need
				rFilletGeom.SetUpRailPoint(0, 0, rRail1Ivl.Min, rRail1StartPC);
				rFilletGeom.SetUpRailPoint(0, 1, rRail1Ivl.Max, rRail1EndPC);
				rFilletGeom.SetUpRailPoint(1, 0, rRail2Ivl.Min, rRail2StartPC);
				rFilletGeom.SetUpRailPoint(1, 1, rRail2Ivl.Max, rRail2EndPC);
				rFilletGeom.CreateEndCurve(0, eStartTrimType, null);
				rFilletGeom.CreateEndCurve(1, eEndTrimType, null);
				my_trim_rail(rFilletGeom.GetRail(0), rRail1Ivl);
				my_trim_rail(rFilletGeom.GetRail(1), rRail2Ivl);

				// Find the region of the surface covered by this piece to retrim and cut it up.
				IwExtent1d rSurfaceUIvl = new IwExtent1d();
				// The surface u range for the piece covers the union of both rails' intervals, so
				// the trim never cuts off either rail.
				rRail1Ivl.Union(rRail2Ivl, ref rSurfaceUIvl);
				IwBSplineSurface pSurface = rFilletGeom.FilletSurface;
				// This loop runs at most once because of the break; it acts as a guard against a
				// null surface.
				while (pSurface != null) {
					IwExtent2d rUVDomain = pSurface.NaturalUVDomain;
					IwVector2d rUVMin = rUVDomain.Min;
					IwVector2d rUVMax = rUVDomain.Max;
					// Only the ends with a minimal or maximal trim are cut in u; the other ends
					// keep the full natural domain.
					if (eStartTrimType == IwBoundaryTrimmingType.IW_BT_MINIMAL || eStartTrimType == IwBoundaryTrimmingType.IW_BT_MAXIMAL) {
						rUVMin.x = rSurfaceUIvl.Min;
					}
					if (eEndTrimType == IwBoundaryTrimmingType.IW_BT_MINIMAL || eEndTrimType == IwBoundaryTrimmingType.IW_BT_MAXIMAL) {
						rUVMax.x = rSurfaceUIvl.Max;
					}
					rUVDomain.SetMinMax(rUVMin, rUVMax);
					pSurface.TrimWithDomain(rUVDomain);
					break;
				}
			}
		}

		/// <summary>
		/// Set surfaces to zero offset
		/// </summary>
		public virtual void SetSurfacesToZeroOffset()
		{
			if (m_pSurfaces[0] != null) {
				// Saves the offset so that ReloadSurfaceOffsets can restore it. Calling this twice
				// without a reload would save 0.0.
				m_dSavedOffsets[0] = m_pSurfaces[0].OffsetDistance;
				m_pSurfaces[0].SetOffsetDistance(0.0);
			}
			if (m_pSurfaces[1] != null) {
				m_dSavedOffsets[1] = m_pSurfaces[1].OffsetDistance;
				m_pSurfaces[1].SetOffsetDistance(0.0);
			}
		}
	}
}
