using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SolidsSharp.Fillet
{
    //****************
    /// <summary>
    /// A base class for all fillet solvers.
    /// </summary>
    /// <remarks>
    /// This is an abstract class.  The derived class knows how to move the point
    /// to be filleted from the surface or the trace curve to the offset surface
    /// or offset curve thus computing the radius of the fillet.
    ///
    ///
    /// </remarks>
    /// <version>   Ilxa 7.1.3    </version>
	/// 
	public abstract partial class IwFilletSolver : IwAObject
	{
        //****************
        /// <summary>
        /// Compute the radius of the fillet.
        /// </summary>
        /// <remarks>
        /// Given the trace curve of a fillet, a parameter along it, the two
        /// surfaces, and a tset point, this routine computes the radius of the
        /// fillet.  Solving all of this to be accurate to a given fillet tolerance.
        /// </remarks>
        /// <version>   Ilxa 7.1.3    </version>
        /// 
        public static void my_compute_fillet_Radius(
            IwFilletSolver pFS,
            IwBSplineCurve pUVCrv1,
            IwBSplineCurve pUVCrv2,
            double dT,
            IwVector3d[] sPV,
            out double pdRadius)
        {
            // The UV domains are the natural domains of the base surfaces, so the solve works on
            // the untrimmed parameter space.
            IwExtent2d cUVDom1 = pFS.GetSurface(0).BaseSurface.NaturalUVDomain;
            IwExtent2d cUVDom2 = pFS.GetSurface(1).BaseSurface.NaturalUVDomain;

            IwVector3d pTempEval;

            // Both UV curves are evaluated at the same dT, so they must share one parameterization
            // with the trace curve; only x and y of the result are kept as the UV pair.
            pUVCrv1.EvaluatePoint(dT, out pTempEval);
            IwVector2d cUV1 = new IwVector2d(pTempEval.x, pTempEval.y);

            pUVCrv2.EvaluatePoint(dT, out pTempEval);
            IwVector2d cUV2 = new IwVector2d(pTempEval.x, pTempEval.y);

            bool bStatus;
            IwTsectPnt pNewTsectPnt = new IwTsectPnt();
            // sPV[0] and sPV[1] are passed as the position and direction of the cutting plane, so
            // sPV must hold at least two entries.
            pFS.PointOnPlaneSolve(
                sPV[0], sPV[1],
                cUVDom1, cUVDom2,
                cUV1, cUV2,
                out bStatus, pNewTsectPnt);

            // A failed plane solve stops here, before the offset values are set up from an
            // unsolved point.
            if (bStatus == false)
                IwAssert.Fails();

            // The radius comes from the tsect point just solved, not from the trace curve itself.
            pFS.SetupOffsetValues(pNewTsectPnt, out pdRadius);
        }

        //****************
        /// <summary>
        /// Computes the support edge of a fillet surface and process fillet curve.
        /// </summary>
        /// <remarks>
        /// This method takes a support edge of the fillet and computes the
        /// procesed fillet 3-D curve (found by the stepping algorithm) and uses
        /// this curve to figure out the closest surface intersection on the tube
        /// surface and (using that point as a seed) computes the exact surface
        /// intersection on the fillet surface using surface-surface intersection
        /// of the fillet surface and the tube surface.
        /// </remarks>
        /// <version>   Ilxa 7.1.3    </version>
        public static void my_compute_support_edge(
            IwFilletEdge pSupportEdge,
            IwBSplineSurface pFillet,
            double dApproximationTol,
            double dAngleTolerance)
        {
            // The start vertex must already be processed, because its point seeds the intersection
            // and later decides the curve direction.
            IwFilletVertex pStartFilVtx =
                (IwFilletVertex)pSupportEdge.Vertex;

            if (!pStartFilVtx.IsProcessed())
                IwAssert.Fails();

            IwVector3d cStartPt = pStartFilVtx.Point;
            IwFilletEdgeuse pFeu1 =
                (IwFilletEdgeuse) pSupportEdge.PrimaryEdgeuse;

            IwFilletEdgeuse pFeu2 =
                (IwFilletEdgeuse) pFeu1.Mate;

            IwFilletGeom pFG1 = pFeu1.FilletGeom;
            IwAssert.NotNull(pFG1);
            IwFilletGeom pFG2 = pFeu2.FilletGeom;
            IwAssert.NotNull(pFG2);

            IwBSplineSurface pSrf1 = pFG1.FilletSurface;
            IwAssert.NotNull(pSrf1);
            IwBSplineSurface pSrf2 = pFG2.FilletSurface;
            IwAssert.NotNull(pSrf2);

            //Find the surface intersection curves from point-on-plane
            //solves.

            IwCurve pPlaneSolveCurve = null;
            IwCurve pIntCrv = null;
            IwCurve pIntCrvOther = null;

            // Any exception from the intersection is turned into a SurfaceIntersectionFailure
            // status on the edge before the assertion, so callers can read why the edge failed.
            try
            {
                IwFilletEdge.my_srf_srf_intersection(
                    pStartFilVtx,
                    null, /* no edge tangent */
                    null, /* no position hint */
                    pSrf1,
                    pSrf2,
                    dApproximationTol,
                    dAngleTolerance,
                    out pPlaneSolveCurve,
                    out pIntCrv,
                    out pIntCrvOther,
                    false); /* don't offset by dApproximationTol */

                if (pPlaneSolveCurve == null)
                {
                    IwAssert.Fails();
                }
            }
            catch
            {
                pSupportEdge.SetStatus(IwFilStatus.SurfaceIntersectionFailure);
                IwAssert.Fails();
            }

            // Only the plane-solve curve is kept; the two per-surface intersection curves are
            // released here.
            pIntCrv.Dispose();
            pIntCrvOther.Dispose();

            IwExtent1d cPlaneIntervalOrig = pPlaneSolveCurve.NaturalInterval;
            IwSolutionArray pSolns = new IwSolutionArray(10);
            // The plane-solve curve is intersected with pFillet over its full domain, and the
            // first solution found becomes the end vertex.
            pFillet.GlobalCurveIntersect(
                pFillet.NaturalUVDomain,
                pPlaneSolveCurve,
                cPlaneIntervalOrig,
                dApproximationTol,
                pSolns,
                false);

            if (pSolns.Size < 1)
                IwAssert.Fails();

            // m_vStart[0] is read as the parameter on pPlaneSolveCurve, not a surface coordinate,
            // since it is evaluated on that curve.
            double dT = pSolns[0].m_vStart[0];
            IwVector3d pTempEval = new IwVector3d();
            pPlaneSolveCurve.EvaluatePoint(dT, out pTempEval);

            IwFilletVertex pEndFilVtx =
                (IwFilletVertex)pSupportEdge.GetOtherVertex(pStartFilVtx);

            pEndFilVtx.Point = pTempEval;
            // The end vertex is marked processed here so later support edges can start from it.
            pEndFilVtx.StatusOfVertex = IwFilStatus.Processed;

            // Find out if we need to reverse the support curve
            // To accomplish this we will drop the start point and the
            // end point of the support curve and see which one falls
            // closer to the start of the parameter range - the closest
            // one will be matched to the lower end of the parameter
            // range.
            double dLowParam = 0.0;
            double dHighParam = 0.0;

            pPlaneSolveCurve.DropPoint(
                cPlaneIntervalOrig,
                cStartPt,
                null, /* no drop vector */
                dApproximationTol,
                null, /* no hint */
                out bool bSts,
                out dLowParam,
                out double dDist);

            // The second drop runs only when the first succeeded, so a single check of bSts
            // afterwards covers both.
            if (bSts)
                pPlaneSolveCurve.DropPoint(
                    cPlaneIntervalOrig,
                    pTempEval,
                    null, /* no drop vector */
                    dApproximationTol,
                    null, /* no hint */
                    out bSts,
                    out dHighParam,
                    out dDist);

            if (!bSts)
                IwAssert.Fails();

            bool bWasReversed = false;
            IwExtent1d cInterval = new IwExtent1d();

            // Example: if the start point drops to 0.8 and the end point to 0.2, the interval
            // becomes [0.2, 0.8] and the curve is reversed so it runs from the start vertex.
            if (dLowParam > dHighParam)
            {
                bWasReversed = true;
                cInterval.SetMinMax(dHighParam, dLowParam);
            }
            else
            {
                cInterval.SetMinMax(dLowParam, dHighParam);
            }

            // Trimming has to come before the reversal so the reversal acts on the trimmed
            // interval.
            pPlaneSolveCurve.Trim(ref cInterval);

            if (bWasReversed)
                pPlaneSolveCurve.ReverseParameterization(cInterval, ref cInterval);

            if (pPlaneSolveCurve != null)
            {
                // The edge takes ownership of the curve, so it must not be disposed here.
                pSupportEdge.Curve = pPlaneSolveCurve;
                pPlaneSolveCurve.SetOwner(pSupportEdge);
            }
        }

        //****************
        /// <summary>Checks the fillet to see if there is degeneracy and fixes
        ///          it if possible.
        /// </summary>
		/// <remarks>
		/// This happens if the Input face topography makes the fit of tube
		/// surface, end caps incompatible for building a manifold fillet.
		/// <p>
        /// This method checks the fillet for this problem and fixes it
		/// when possible. Otherwise it leaves the fillet as it is.
        /// </p>
        /// </remarks>
        /// <version>   Ilxa 7.1.3    </version>
        public void my_check_n_fix_fillet_degeneracy(
            double dTolerance,
            IwFilletGeom pFilletGeom)
        {
            IwBSplineSurface pFilletSurface = pFilletGeom.FilletSurface;
            IwCurve pRail1 = pFilletGeom.GetRail(0).Curve;
            IwCurve pRail2 = pFilletGeom.GetRail(1).Curve;

            // Both rails are evaluated with the first rail's interval, so the two rails are taken
            // to share one parameter range.
            IwExtent1d cRailRange = pRail1.NaturalInterval;

            // Check both ends of the rails to see if they come together.
            for (double dRailLen = 0; dRailLen < 1.01; dRailLen++)
            {
                double dParam = cRailRange.Evaluate(dRailLen);

                IwVector3d cRail1Pos = new IwVector3d();
                IwVector3d cRail2Pos = new IwVector3d();
                pRail1.EvaluatePoint(dParam, out cRail1Pos);
                pRail2.EvaluatePoint(dParam, out cRail2Pos);
                double dRailDistance = cRail1Pos.DistanceBetween(cRail2Pos);

                // The rails count as coming together within ten times
                // the tolerance.
                double dMinRadius = dTolerance * 10.0;

                if (dRailDistance > dMinRadius)
                    continue;

                // Rails that already meet exactly need no fix.
                if (dRailDistance < 1.0E-12)
                    continue;

                // Get the fillet surface end edges.
                IwFace pOriginalFace = pFilletGeom.GetRail(0).OriginalFace;
                IwAssert.NotNull(pOriginalFace);

                IwTArray<IwVertex> aVertices = new IwTArray<IwVertex>();
                pOriginalFace.GetVertices(aVertices);

                bool bVertexSnap = false;

                IwVector3d cSnapVertex = new IwVector3d();

                // dMinRadius shrinks on each hit, so the vertex nearest to the first rail's end
                // wins.
                for (int ii = 0; ii < aVertices.Size; ii++)
                {
                    IwVector3d cVertexPos = aVertices[ii].Point;
                    double dDistance = cVertexPos.DistanceBetween(cRail1Pos);

                    if (dDistance < dMinRadius)
                    {
                        cSnapVertex = cVertexPos;
                        dMinRadius = dDistance;
                        bVertexSnap = true;
                    }
                }

                // With no vertex close enough, the snap point is taken as the closest point
                // between the two rail tangent lines.
                if (!bVertexSnap)
                {
                    // No vertex was close enough, let's see if we can sort it
                    // out by intersecting rail tangents.
                    IwVector3d[] aRail1PosVelAcc = new IwVector3d[2];
                    IwVector3d[] aRail2PosVelAcc = new IwVector3d[2];

                    pRail1.Evaluate(dParam, 1, true, aRail1PosVelAcc);
                    cRail1Pos = aRail1PosVelAcc[0];
                    IwVector3d cRail1Vel = aRail1PosVelAcc[1];

                    pRail2.Evaluate(dParam, 1, true, aRail2PosVelAcc);
                    cRail2Pos = aRail2PosVelAcc[0];
                    IwVector3d cRail2Vel = aRail2PosVelAcc[1];

                    double dDistance = cRail1Pos.DistanceBetween(cRail2Pos);

                    // Should be close enough or we are way off the mark.
                    if (dRailDistance > 2.0 * dTolerance)
                        continue;

                    if (dDistance < 1.0E-12)
                        continue;

                    // Switch around some signs to get the vectors pointing
                    // towards the end edges if we are computing the other end
                    // of the fillet.
                    if (dRailLen < 1.0E-12)
                    {
                        cRail1Vel = -cRail1Vel;
                        cRail2Vel = -cRail2Vel;
                    }

                    double dFac1, dFac2;

                    bool bStatus = IwGeometryUtilities.LineLineClosestPoint(
                        cRail1Pos,
                        cRail1Vel,
                        cRail2Pos,
                        cRail2Vel,
                        out dFac1,
                        out dFac2);

                    cSnapVertex = cRail1Pos + cRail1Vel * dFac1;
                }

                IwTArray<IwVector3d> aCVs = new IwTArray<IwVector3d>();
                IwTArray<double> aKnots1 = new IwTArray<double>();
                IwTArray<double> aKnots2 = new IwTArray<double>();
                IwTArray<double> aWeights = new IwTArray<double>();
                IwTArray<int> aMults1 = new IwTArray<int>();
                IwTArray<int> aMults2 = new IwTArray<int>();
                IwBSplineSurfaceForm eForm;

                int iNum1, iNum2;
                pFilletSurface.GetCanonical(
                    out iNum1,
                    out iNum2,
                    aCVs,
                    out eForm,
                    aMults1,
                    aMults2,
                    aKnots1,
                    aKnots2,
                    out IwKnotType eKnotType,
                    aWeights);

                int iNumCVsInside1Direction =
                    pFilletSurface.GetNumberControlPoints(
                        IwSrfParamType.UDirection);

                int iNumCVsInside2Direction =
                    pFilletSurface.GetNumberControlPoints(
                        IwSrfParamType.VDirection);

                // At the end of the range the last CV row in the first direction is snapped; at
                // the start it is row 0. CVs are stored with the second direction varying fastest.
                int iCVBeginOffset = iNumCVsInside1Direction - 1;
                if (dRailLen < 1.0E-12)
                    iCVBeginOffset = 0;

                // Snap the CVs to the appropriate point.
                for (int i = 0; i < iNumCVsInside2Direction; i++)
                {
                    aCVs[iCVBeginOffset * iNumCVsInside2Direction + i] =
                        cSnapVertex;
                }

                // Weights are passed back only for rational surfaces.
                IwTArray<double> aWeightsVals = null;

                if (pFilletSurface.IsRational())
                    aWeightsVals = aWeights;

                // Update the surface.
                pFilletSurface.SetCanonical(
                    iNum1,
                    iNum2,
                    aCVs,
                    eForm,
                    aMults1,
                    aMults2,
                    aKnots1,
                    aKnots2,
                    eKnotType,
                    aWeightsVals);

                // Now update the rails to be coincident with the iso boundaries
                // of the surface. Note: That we delete the UV pcurves now.
                IwCurve[] apBoundaries = new IwCurve[2];
                // After the surface is changed, the rails are rebuilt from its iso boundaries so
                // they match it exactly.
                pFilletSurface.CreateIsoBoundaries(
                    IwSrfParamType.VDirection, 1.0E-12, out apBoundaries[0], out apBoundaries[1]);

                pRail1 = apBoundaries[0];
                pRail2 = apBoundaries[1];

                for (int i = 0; i < 2; i++)
                {
                    IwFilletEdge pRailEdge = pFilletGeom.GetRail(i);

                    // Replace the 3-D curve of the edges.
                    pRailEdge.Replace3DCurve(apBoundaries[i]);

                    // Delete the intersections pcurves as they no longer
                    // match the rails.
                    IwFilletEdgeuse pEdgeUse1 =
                        (IwFilletEdgeuse)pRailEdge.PrimaryEdgeuse;

                    IwFilletEdgeuse pEdgeUse2 =
                        (IwFilletEdgeuse)pEdgeUse1.Mate;

                    // The mate's UV trim curve no longer lies on the new rail, so it is disposed
                    // and its reference cleared.
                    if (pEdgeUse2.UVTrimCurvePointer != null)
                    {
                        pEdgeUse2.UVTrimCurvePointer.Dispose();
                        pEdgeUse2.CurveUV = null;
                    }
                }
            }
        }

        //****************
        /// <summary>Finds the fillet tsect point given surfaces and a trace dir.
        /// </summary>
        /// <remarks>
        /// This one find the tset point given the parent surfaces of the
        /// fillet to be made, a point on one of the surfaces, and the trace
        /// direction of the fillet.
        /// </remarks>
        /// <version>   Ilxa 7.1.3    </version>
        public static void my_find_fillet_tsect_pnt(
            IwFilletSolver pFilSolver,
            IwSurface cpSurf1,
            IwSurface cpSurf2,
            IwVector3d rPntToDrop,
            IwVector3d rTraceDir,
            IwTsectPnt rNewTsectPnt)
        {
            double dApproximationTol = pFilSolver.ApproximationTol;

            IwExtent2d cSrfDomain1 = cpSurf1.NaturalUVDomain;
            IwExtent2d cSrfDomain2 = cpSurf2.NaturalUVDomain;

            IwSurfaceCacheRef pCache1 =
                IwSurface.GetSurfaceCacheRef(cpSurf1);
            IwAssert.NotNull(pCache1);
            IwSurfaceCacheRef pCache2 =
                IwSurface.GetSurfaceCacheRef(cpSurf2);
            IwAssert.NotNull(pCache2);

            // Both caches stay checked out until the finally block, which restores their flags and
            // checks them back in even when a solve fails.
            IwCacheMgr.CheckOutCache(pCache1);
            IwCacheMgr.CheckOutCache(pCache2);

            bool bPointTestEnabled = pCache1.PointTestEnabled;
            // Point testing is turned off and boundary curves are processed, so the solves below
            // run on the whole natural domain.
            pCache1.PointTestEnabled = false;
            bool bBoundaryCurvesFlag = pCache1.ProcessBoundaryCurvesFlag;
            pCache1.ProcessBoundaryCurvesFlag = true;
            bool bPointTestEnabled2 = pCache2.PointTestEnabled;
            pCache2.PointTestEnabled = false;
            bool bBoundaryCurvesFlag2 = pCache2.ProcessBoundaryCurvesFlag;
            pCache2.ProcessBoundaryCurvesFlag = true;

            try
            {
                IwSolutionArray aSolutions = new IwSolutionArray(8);

                // Get the exact parameters on the first surface.
                cpSurf1.GlobalPointSolve(
                    cSrfDomain1,
                    IwSolverOperationType.Minimize,
                    rPntToDrop,
                    dApproximationTol,
                    null,
                    IwSolutionRequestedType.All,
                    aSolutions);

                if (aSolutions.Size < 1)
                {
                    IwAssert.Fails();
                }

                // The first solution is used as the UV point; if there are several, the others are
                // ignored.
                IwVector2d cUV1 =
                    new IwVector2d(aSolutions[0].m_vStart[0], aSolutions[0].m_vStart[1]);

                // Get the exact parameters on the second surface.
                cpSurf2.GlobalPointSolve(
                    cSrfDomain2,
                    IwSolverOperationType.Minimize,
                    rPntToDrop,
                    dApproximationTol,
                    null,
                    IwSolutionRequestedType.All,
                    aSolutions);

                if (aSolutions.Size < 1)
                {
                    IwAssert.Fails();
                }

                IwVector2d cUV2 =
                    new IwVector2d(aSolutions[0].m_vStart[0], aSolutions[0].m_vStart[1]);

                // Compute the tsect point by intersecting these points/curves.
                bool bStatus;
                pFilSolver.PointOnPlaneSolve(
                    rPntToDrop,
                    rTraceDir,
                    cSrfDomain1,
                    cSrfDomain2,
                    cUV1,
                    cUV2,
                    out bStatus,
                    rNewTsectPnt);

                // No fillet cross section lies in the plane (e.g. the radius does not fit the
                // surfaces): there is no point to give.
                if (bStatus == false)
                {
                    IwAssert.Throw(IwThrowExceptions.ComputationError);
                }

                // The curve direction of the tsect point is overwritten with the given trace
                // direction, whatever the plane solve returned.
                rNewTsectPnt.m_v3DCurvePV[1] = rTraceDir;
            }
            finally
            {
                // Restore old values back on these caches.
                pCache1.PointTestEnabled = bPointTestEnabled;
                pCache1.ProcessBoundaryCurvesFlag = bBoundaryCurvesFlag;
                pCache2.PointTestEnabled = bPointTestEnabled2;
                pCache2.ProcessBoundaryCurvesFlag = bBoundaryCurvesFlag2;

                IwCacheMgr.CheckInCache(pCache1);
                IwCacheMgr.CheckInCache(pCache2);
            }
        }

        //****************
        /// <summary>Check if the surface is all analytic.
        /// </summary>
        /// <remarks>
        /// This routine tests if the given surface is convertible to an
        /// analytic surface or not.
        /// <p>
        /// It individually looks for Planes and Cones
        /// embedded in the NURBS Surface.
        /// </p>
        /// </remarks>
        /// <version>   Ilxa 7.1.3    </version>
        static bool my_nursrf_all_analytic(
            IwBSplineSurface pSrf)
        {
            // Only the exact plane type is matched here, while cone subclasses also count.
            if (pSrf.GetType() == typeof(IwBSPlane) ||
                pSrf is IwBSCone)
                return true;

            IwBSPlane pPlane = null;
            // The check uses a fixed tolerance of 1.0 and does not use the returned plane or cone.
            if (IwBSPlane.IsNurbSurfacePlane(pSrf, out pPlane, 1.0))
                return true;

            IwBSCone pCone = null;
            if (IwBSCone.IsNurbSurfaceCone(pSrf, out pCone, 1.0))
                return true;

            return false;
        }

        //****************
        /// <summary>Trim a fillet rail edge to the given parametric interval.
        /// </summary>
		/// <remarks>
		/// This will also trim out the UV trim curves of the current side and
        /// those suggested by the mates.
        /// <p>
        /// You can use this function only to shorten an already built fillet
        /// rail, not to lengthen it.
        /// </p>
        /// </remarks>
        /// <version>   Ilxa 7.1.3    </version>
        public static void my_trim_rail(
            IwFilletEdge pRail,
            IwExtent1d crTrimInterval)
        {
            IwFilletEdgeuse pFirstFeu =
                (IwFilletEdgeuse)pRail.PrimaryEdgeuse;
            IwFilletEdgeuse pSecondFeu =
                (IwFilletEdgeuse)pFirstFeu.Mate;

            IwBSplineCurve pCurve = (IwBSplineCurve)pRail.Curve;
            IwAssert.NotNull(pCurve);
            IwCurve pFirstFeuUVCrv = pFirstFeu.UVTrimCurve;
            IwAssert.NotNull(pFirstFeuUVCrv);
            IwCurve pSecondFeuUVCrv = pSecondFeu.UVTrimCurve;
            IwAssert.NotNull(pSecondFeuUVCrv);

            // All three curves are trimmed with the same interval, so the UV trim curves must
            // share the rail's parameterization.
            IwExtent1d cTrimInterval = crTrimInterval;

            // Trim the rail curves.
            pCurve.Trim(ref cTrimInterval);
            pFirstFeuUVCrv.Trim(ref cTrimInterval);
            pSecondFeuUVCrv.Trim(ref cTrimInterval);
        }

        //****************
        /// <summary>Test if a manifold tangent edge has positive or negative
        ///          alignment.
        /// </summary>
		/// <remarks>
		/// none.
        /// </remarks>
        /// <version>   Ilxa 7.1.3    </version>
        public static bool my_test_manifold_tangent_edge(
            IwEdge pE,
            out bool rbOppositeNormals,
            double dTolerance)
        {
            rbOppositeNormals = false;

            if (!pE.IsManifold())
                return false;

            IwEdgeuse pEu0 = pE.PrimaryEdgeuse;
            // The edge is sampled at one interior point, 0.34 of the way along its interval, and
            // not at its ends.
            double dP = pE.Interval.Evaluate(0.34);

            IwVector3d vPos0 = new IwVector3d();
            IwVector3d vPos1 = new IwVector3d();
            IwVector3d vTang0 = new IwVector3d();
            IwVector3d vTang1 = new IwVector3d();
            IwVector3d vNorm0 = new IwVector3d();
            IwVector3d vNorm1 = new IwVector3d();
            IwVector3d vSubNorm = new IwVector3d();

            pEu0.EvaluateBinormal(dP, false, out vPos0, out vTang0, out vSubNorm, out vNorm0);

            // The normals are flipped for oppositely oriented faceuses so both describe the faces
            // as used.
            if (pEu0.Faceuse.Orientation == IwOrientationType.OppositeOrientation)
                vNorm0 = -vNorm0;

            IwEdgeuse pEu1 = pEu0.Radial.Mate;
            pEu1.EvaluateBinormal(dP, false,
                out vPos1, out vTang1, out vSubNorm, out vNorm1);

            if (pEu1.Faceuse.Orientation == IwOrientationType.OppositeOrientation)
                vNorm1 = -vNorm1;

            // For the edge to be considered tangent, the tangent of the
            // mate must be perpendicular to the first normal.
            if (Math.Abs(vTang1.Dot(vNorm0)) > dTolerance)
                return false;

            // Alert the caller if the normals are opposite each other
            // but still count the edge as tangent.
            rbOppositeNormals = false;
            if (vNorm0.Dot(vNorm1) < 0.0)
            {
                rbOppositeNormals = true;
            }

            return true;
        }

        //****************
        /// <summary>Find the next interval that does not correspond to a
        ///          second over dip in the curve.
        /// </summary>
		/// <remarks>
		/// none.
        /// </remarks>
        /// <version>   Ilxa 7.1.3    </version>
        public static void my_find_next_good_interval(
            IwCurveClass pCC,
            int lStartSearch,
            out bool rbFound,
            out int rlFoundIndex)
        {
            rbFound = false;
            rlFoundIndex = 0;

            int lS = lStartSearch;
            // Intervals are scanned from lStartSearch upward; if none has its midpoint on a face
            // or an edge, rbFound stays false and the index stays 0.
            while (lS < pCC.Size)
            {
                IwCurveInterval pInterval = pCC[lS];
                if (pInterval.MidPointClass.PointClass == IwPointClassType.Face ||
                    pInterval.MidPointClass.PointClass == IwPointClassType.Edge)
                {
                    rbFound = true;
                    rlFoundIndex = lS;
                    return;
                }

                lS++;
            }
        }
    }
}
