/*
 * Computes the per-point data used to trace a fillet rail across two offset surfaces. It also
 * builds the side patch for a cliff roll-over and exposes the solver's tolerances, surfaces and
 * geometry. ComputePointValues first calls ComputeSurfaceValues to evaluate both surfaces at a UV
 * pair. It then takes the curve tangent from the cross product of the two normals, switching to a
 * stepping search through StepSolve when radii can change or the normals are nearly parallel. It
 * finishes with ComputeUVVectors, which projects that tangent into each surface's parameter space.
 * These methods share m_pSurfaces, m_dApproximationTol and m_vFilletGeoms, and they expect the
 * point and partials to be filled before any tangent or UV vector is derived from them.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

using System;



namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// For two surfaces &amp; offsets, finds the rail and the cross-section curves.
    /// </summary>
    public abstract partial class IwFilletSolver : IwAObject
    {
        /// <summary>
        /// Fills rTsectPnt for surface 0 and surface 1 at aUVValues[i]. Slot [0,0] holds the point,
        /// [1,0] and [0,1] the u and v partials, [2,2] the unit normal, and m_vUVCurvePV[i,0] the
        /// UV itself. It then sets the 3D point and the angle between the two tangent planes.
        /// </summary>
        public void ComputeSurfaceValues(IwVector2d[] aUVValues,
                                  IwTsectPnt rTsectPnt)
        {
            double dOffsetDist;
            // SetupOffsetValues runs before any surface is evaluated, so the offset values it sets
            // on rTsectPnt are in place for the evaluations below.
            SetupOffsetValues(rTsectPnt, out dOffsetDist);

            for (int i = 0; i < 2; i++)
            {
                m_pSurfaces[i].Evaluate1stDerivatives(aUVValues[i], true, true,
                                                       out rTsectPnt.m_vSurfacePV[i][0, 0],
                                                       out rTsectPnt.m_vSurfacePV[i][1, 0],
                                                       out rTsectPnt.m_vSurfacePV[i][0, 1]);

                // The normal is the cross product of the u and v partials. A squared length below
                // 1e-24 means a length below 1e-12, which happens where a partial vanishes, such
                // as at a degenerate surface edge.
                IwVector3d vNormal = rTsectPnt.m_vSurfacePV[i][1, 0] * rTsectPnt.m_vSurfacePV[i][0, 1];
                if (vNormal.LengthSquared() < 1e-24)
                {
                    // Falls back to the surface's own normal evaluator for the degenerate case,
                    // and asserts if that normal is also near zero.
                    m_pSurfaces[i].EvaluateNormal(aUVValues[i], true, true, out vNormal);
                    if (vNormal.LengthSquared() < 1e-24)
                        IwAssert.Fails();
                }
                vNormal.Unitize();
                // The normal is stored unitized, so the angle and cross products computed from
                // these normals depend only on direction.
                rTsectPnt.m_vSurfacePV[i][2, 2] = vNormal;
                rTsectPnt.m_vUVCurvePV[i, 0] = aUVValues[i];
            }

            //
            // determine the 3D point...
            //
            rTsectPnt.m_v3DCurvePV[0] = rTsectPnt.m_vSurfacePV[0][0, 0];
            // The 3D point is taken from surface 0 alone. The angle between the two unit normals
            // is measured here and then folded into [0, π/2], so normals facing opposite ways
            // count as aligned: 170° becomes 10°.
            rTsectPnt.m_vSurfacePV[0][2, 2].AngleBetweenInRadians(rTsectPnt.m_vSurfacePV[1][2, 2], out rTsectPnt.m_dTangentPlaneAngleRad);

            // Deal with sharp angles
            if (rTsectPnt.m_dTangentPlaneAngleRad > Math.PI / 2.0)
                rTsectPnt.m_dTangentPlaneAngleRad = Math.PI - rTsectPnt.m_dTangentPlaneAngleRad;
        }


        /// <summary>
        /// Derives the rail tangent at rTsectPnt and its UV tangents on both surfaces. The loop
        /// runs a second pass (i == 1) only when the step solve lands where the normals are still
        /// parallel. On that pass the tangent is reversed at the end. On success the point type is
        /// reset to crossing, except in the early return that reuses the previous tangent.
        /// </summary>
        public IwStatus ComputePointValues (
            IwVector2d[]  aUVValues,
            IwExtent2d    crUVDomain1,
            IwExtent2d    crUVDomain2,
            double        dCurveTraceDirection,
            IwTsectPnt    rTsectPnt,
            IwTsectPnt    pOptPreviousPnt
            )
        {
            // The points, partials and unit normals must be in place before the tangent below can
            // be formed from the normals.
            ComputeSurfaceValues(aUVValues, rTsectPnt);

            for (int i = 0; i < 2; i++)
            {
                // The analytic tangent is the cross product of the two unit normals, scaled by
                // dCurveTraceDirection (±1) to set the direction of travel.
                rTsectPnt.m_v3DCurvePV[1] = rTsectPnt.m_vSurfacePV[0][2, 2] * rTsectPnt.m_vSurfacePV[1][2, 2] * dCurveTraceDirection;

                // A near-zero cross product means the surfaces are tangent here. The cutoff is a
                // hundredth of the approximation tolerance: with a tolerance of 1e-3, any length
                // under 1e-5 counts as tangent.
                if (rTsectPnt.m_v3DCurvePV[1].Length() < (m_dApproximationTol / 100.0))
                {
                    //
                    // Mark tangent points...
                    //
                    if (pOptPreviousPnt != null && pOptPreviousPnt.m_ePointType != IwIntersectionPointType.IW_IP_UNKNOWN && rTsectPnt.m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_POINT)
                    {
                        // When this point is already marked tangent and the previous point has a
                        // known type, the previous tangent is reused as is. The method returns
                        // here without stepping and keeps the tangent-point type.
                        rTsectPnt.m_v3DCurvePV[1] = pOptPreviousPnt.m_v3DCurvePV[1];
                        rTsectPnt.m_v3DCurvePV[1].Unitize();
                        ComputeUVVectors(rTsectPnt);
                        return IwStatus.Success;
                    }

                    // Marks the point as tangent and borrows the previous tangent as a starting
                    // direction, reversed on the second pass. Without a previous point no
                    // direction can be inferred, so the call fails.
                    rTsectPnt.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_POINT;
                    if (pOptPreviousPnt != null)
                    {
                        rTsectPnt.m_v3DCurvePV[1] = pOptPreviousPnt.m_v3DCurvePV[1];
                        if (i == 1)
                            rTsectPnt.m_v3DCurvePV[1] = -rTsectPnt.m_v3DCurvePV[1];
                    }
                    else
                        return IwStatus.Error;
                }

                // The tangent is unitized here, whether it came from the cross product or from the
                // previous point.
                rTsectPnt.m_v3DCurvePV[1].Unitize();
                IwVector3d vp1, vp2;

                // The numerical path runs when the offset radii can change (the base class always
                // says they can) or at a tangent point. Otherwise the normalized cross product
                // stands as the tangent.
                if (OffsetRadiiCanChange() || rTsectPnt.m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_POINT)
                {
                    // The UV tangents are refreshed from the current tangent estimate before
                    // StepSolve is called with rTsectPnt.
                    ComputeUVVectors(rTsectPnt);

                    IwTsectPnt pResultTsectPnt = new IwTsectPnt();

                    // The step scales with the size of the point. If MaxDimension is 100, dStep is
                    // 1e-6 × 101 = 1.01e-4, and at a tangent point it becomes 2.02e-3.
                    double dStep = 1e-6 * (1 + rTsectPnt.m_v3DCurvePV[0].MaxDimension);
                    //If it's tangent point try moving more
                    if (rTsectPnt.m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_POINT)
                        dStep *= 20.0;

                    bool bFoundSolution = false;
                    bool bUDomainFailed, bVDomainFailed;
                    int j = 0;

                    // Each of up to four rounds tries +dStep, then −dStep, then restores the sign
                    // and grows the step tenfold. Unless StepSolve changes dStep through the ref,
                    // the trials are s, −s, 10s, −10s, 100s, −100s, 1000s and −1000s.
                    while (j < 4)
                    {
                        j++;
                        StepSolve(rTsectPnt, ref dStep, crUVDomain1, crUVDomain2,
                                    out bFoundSolution, out bUDomainFailed, out bVDomainFailed, pResultTsectPnt);

                        if (bFoundSolution)
                        {
                            //
                            // Ensure the proposed pnt is on the correct side of the previous pnt.
                            // Reject dud points.
                            //
                            if (pOptPreviousPnt != null)
                            {
                                IwVector3d vPt1, vPt2, vDir;
                                m_pSurfaces[0].EvaluatePoint(pResultTsectPnt.m_vUVCurvePV[0, 0], out vPt1);
                                m_pSurfaces[1].EvaluatePoint(pResultTsectPnt.m_vUVCurvePV[1, 0], out vPt2);
                                vDir = 0.5 * (vPt1 + vPt2) - rTsectPnt.m_v3DCurvePV[0];
                                vDir.Unitize();
                                if (vDir.Dot(pOptPreviousPnt.m_v3DCurvePV[1]) < 0.0)
                                    bFoundSolution = false;
                            }

                            if (bFoundSolution)
                                break;
                        }

                        //
                        // Try other direction
                        //
                        dStep = -dStep;

                        StepSolve(rTsectPnt, ref dStep, crUVDomain1, crUVDomain2,
                                    out bFoundSolution, out bUDomainFailed, out bVDomainFailed, pResultTsectPnt);
                        if (bFoundSolution)
                            break;

                        //
                        // try again with a lot bigger step
                        //
                        dStep = -dStep;
                        dStep *= 10;
                    }

                    if (!bFoundSolution)
                    {
                        // Once every step size has been tried without a solution, the method
                        // reports the failure and returns an error.
                        IwAssert.Message("STEP_SOLVE: cannot find solution");
                        return IwStatus.Error;
                    }

                    m_pSurfaces[0].EvaluatePoint(pResultTsectPnt.m_vUVCurvePV[0, 0], out vp1);
                    m_pSurfaces[1].EvaluatePoint(pResultTsectPnt.m_vUVCurvePV[1, 0], out vp2);

                    //
                    // Assign the new V vector...
                    //
                    IwVector3d vPointDif = 0.5 * (vp1 + vp2) - rTsectPnt.m_v3DCurvePV[0];
                    // The tangent is the secant from the current point to the candidate midpoint,
                    // divided by dStep. This makes a negative step flip the difference back into
                    // the forward sense: a midpoint found behind with step −s still gives a
                    // forward tangent.
                    rTsectPnt.m_v3DCurvePV[1] = vPointDif / dStep;
                    rTsectPnt.m_v3DCurvePV[1].Unitize();

                    // At a tangent point the secant's sign is checked against the normals' cross
                    // product at the nearby solved point, scaled by the trace direction. The
                    // secant is reversed if it points against that product.
                    if (rTsectPnt.m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_POINT)
                    {
                        IwVector3d p2ndCross;
                        m_pSurfaces[0].EvaluateNormal(pResultTsectPnt.m_vUVCurvePV[0, 0], true, true, out p2ndCross);
                        IwVector3d p2ndCross2;
                        m_pSurfaces[1].EvaluateNormal(pResultTsectPnt.m_vUVCurvePV[1, 0], true, true, out p2ndCross2);

                        IwVector3d vProdCross = p2ndCross * p2ndCross2;
                        // If the normals are still parallel at the solved point, the first pass
                        // moves on to a second pass (i == 1). On the second pass this throws a
                        // computation error.
                        if (vProdCross.LengthSquared() < 1e-24)
                        {
                            if (i == 0)
                                continue;
                            else
                                IwAssert.Throw(IwThrowExceptions.ComputationError);
                        }
                        vProdCross *= dCurveTraceDirection;

                        if (vProdCross.Dot(rTsectPnt.m_v3DCurvePV[1]) < 0.0)
                            rTsectPnt.m_v3DCurvePV[1] = -rTsectPnt.m_v3DCurvePV[1];
                    }
                }

                // On the second pass the final tangent is reversed, matching the reversed start
                // taken from the previous point.
                if (i == 1)
                    rTsectPnt.m_v3DCurvePV[1] = -rTsectPnt.m_v3DCurvePV[1];

                break;
            }

            //
            // Reset Type
            //
            rTsectPnt.m_ePointType = IwIntersectionPointType.IW_IP_CROSSING;

            // The UV tangents are recomputed from the final 3D tangent, because the stepping may
            // have changed it since the last projection.
            ComputeUVVectors(rTsectPnt);

            return IwStatus.Success;
        }

        /// <summary>
        /// For each surface, iwsurf_DropVector expresses the 3D tangent m_v3DCurvePV[1] in terms of
        /// that surface's u and v partials and writes the result to m_vUVCurvePV[i,1]. The partials
        /// and the tangent must already be set.
        /// </summary>
        public void ComputeUVVectors (IwTsectPnt rTsectPnt)
        {
            for (int i = 0; i < 2; i++)
            {
                IwSurface.iwsurf_DropVector(rTsectPnt.m_vSurfacePV[i][1, 0], rTsectPnt.m_vSurfacePV[i][0, 1],
                                            rTsectPnt.m_v3DCurvePV[1], ref rTsectPnt.m_vUVCurvePV[i, 1]);
            }
        }

        /// <summary>
        /// Builds the side of a cliff fillet. It chooses the side surface, moves the rail's corner
        /// vertex onto that surface, and trims the old cross-section curve to match. When
        /// extending, it also creates a split-face edge by intersecting the side surface with a
        /// plane, then creates a cliff side-patch geometry with two rails. The patch is built only
        /// when bTrimSideFaces is false.
        /// </summary>
        public void CreateCliffRollOverSideFG (IwFilletEdge pRailOnCliff, IwEdge pSideEdge,
            IwFace pSideFace, bool bTrimSideFaces, double dExtensionDist, IwFilletGeom rpSideFG)
        {
            IwFilletVertex pRailVtx1, pRailVtx2;
            IwFilletVertex pCommonRailVtx;
            IwVertex pSideVtx1, pSideVtx2;
            IwFilletBrep pPseudoBrep = this.FilletExecutive.PseudoBrep;
            IwBSplineSurface pSideFilSurf = null;
            IwBSplineSurface pSideSurf = (IwBSplineSurface)pSideFace.Surface;

            pRailVtx1 = (IwFilletVertex)pRailOnCliff.Vertex;
            pRailVtx2 = (IwFilletVertex)pRailOnCliff.GetOtherVertex(pRailVtx1);

            // When trimming, the side face's own surface is used and the rail records that face.
            // Otherwise the surface is extended by dExtensionDist with G1 continuity and copied
            // with its analytics, and the rail's original face is cleared.
            if (bTrimSideFaces)
            {
                pSideFilSurf = pSideSurf;
                pRailOnCliff.SetOriginalFace(pSideFace);
            }
            else
            {
                IwAssert.NotNull(pSideSurf);

                pSideSurf.CreateExtendedSurface(dExtensionDist, IwContinuityType.GeometricContinuity1, out IwBSplineSurface pTempSurface);

                pTempSurface.CopyAndAddAnalytics(out IwSurface pResultSurface);
                pSideFilSurf = (IwBSplineSurface)pResultSurface;
                pRailOnCliff.SetOriginalFace(null);
            }

            //
            // Get the common vertex if there...
            //
            pCommonRailVtx = null;
            // The corner vertex is the first rail vertex that has a fillet corner, so vertex 1
            // wins if both have one. With no corner, the relocation block is skipped entirely.
            if (pRailVtx1.FilletCorner != null)
                pCommonRailVtx = pRailVtx1;
            else if (pRailVtx2.FilletCorner != null)
                pCommonRailVtx = pRailVtx2;

            if (pCommonRailVtx != null)
            {
                var aTmpEdges = new IwTArray<IwEdge>();
                pCommonRailVtx.GetEdges(aTmpEdges);

                //
                // Get Split Face and other existing split curve...
                //
                IwFilletEdge pRollOverSFEdge, pOldCrossSectionRollOverCurve;

                pRollOverSFEdge = null;
                pOldCrossSectionRollOverCurve = null;

                // If several edges at the corner share a type, the last cross-section edge and the
                // last split-face edge found are the ones kept.
                for (int i = 0; i < aTmpEdges.Size; i++)
                {
                    IwFilletEdge pFilEdge = (IwFilletEdge)aTmpEdges[i];

                    if (pFilEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_CROSS_SECTION)
                        pOldCrossSectionRollOverCurve = pFilEdge;
                    else if (pFilEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_SPLIT_FACE)
                        pRollOverSFEdge = pFilEdge;
                }

                IwAssert.NotNull(pOldCrossSectionRollOverCurve);

                //
                // We want to move this vertex...
                //
                IwCurve pCurve = pOldCrossSectionRollOverCurve.Curve;
                IwAssert.NotNull(pCurve);

                IwExtent1d oInterval = pCurve.NaturalInterval;

                IwSolutionArray vSols = new IwSolutionArray(10);
                // Intersects the side surface (over its whole natural domain) with the old
                // cross-section curve. Only the first solution's curve parameter is used, and an
                // empty result asserts.
                pSideFilSurf.GlobalCurveIntersect(pSideFilSurf.NaturalUVDomain, pCurve, oInterval, m_dApproximationTol,
                    vSols, false);
                if (vSols.Size < 1)
                    IwAssert.Fails();

                var pStSol = vSols[0];
                double dEval = pStSol.m_vStart[0];
                IwVector3d vWorldPt = default(IwVector3d);
                pCurve.EvaluatePoint(dEval, out vWorldPt);

                // The corner vertex moves to the point where the cross-section curve meets the
                // side surface.
                pCommonRailVtx.Point = vWorldPt;

                // Now because this can change we may need to trim the curve
                IwVertex pVtxToUse = pOldCrossSectionRollOverCurve.GetOtherVertex(pCommonRailVtx);

                // Finds the parameter of the cross-section's other vertex on the curve. If found,
                // the curve is cut to the span between that parameter and the intersection,
                // ordered low to high: dEval 0.8 and oParamOne 0.2 give [0.2, 0.8].
                pCurve.DropPoint(oInterval, pVtxToUse.Point, null,
                                    m_dApproximationTol,
                                    null, out bool bDidDrop,
                                    out double oParamOne, out double oParamTwo);

                if (bDidDrop)
                {
                    if (dEval > oParamOne)
                        oInterval.SetMinMax(oParamOne, dEval);
                    else
                        oInterval.SetMinMax(dEval, oParamOne);

                    // The 3D curve and the UV trim curves on the primary edgeuse and its mate are
                    // all trimmed with this same interval. A missing UV curve is skipped.
                    pCurve.Trim(ref oInterval);

                    IwEdgeuse pEU1 = pOldCrossSectionRollOverCurve.PrimaryEdgeuse;

                    IwCurve pUVCurve1 = pEU1.UVTrimCurvePointer;
                    if (pUVCurve1 != null)
                        pUVCurve1.Trim(ref oInterval);

                    IwCurve pUVCurve2 = pEU1.Mate.UVTrimCurvePointer;
                    if (pUVCurve2 != null)
                        pUVCurve2.Trim(ref oInterval);
                }

                // Only in the extending case, and only when no split-face edge already meets the
                // corner, a new vertex and a split-face edge joining it to the corner vertex are
                // created.
                if (!bTrimSideFaces && pRollOverSFEdge == null)
                {
                    //
                    // If we are extending then we need to define the split curve.
                    //
                    IwFilletVertex pSplSFVtx = new IwFilletVertex(pPseudoBrep, null);
                    IwFilletEdge.MakeFilletEdge(pPseudoBrep, pSplSFVtx, pCommonRailVtx, out pRollOverSFEdge, null);
                    pRollOverSFEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_SPLIT_FACE);

                    IwCurve pSideCurve = pSideEdge.Curve;
                    IwAssert.NotNull(pSideCurve);

                    // Finds the point on the side edge closest to the moved corner point
                    // (tolerance 1e-6, single solution) and evaluates the position and first
                    // derivative there.
                    pSideCurve.GlobalPointSolve(pSideEdge.Interval, IwSolverOperationType.Minimize, vWorldPt,
                        1e-6, null, null, IwSolutionRequestedType.Single, vSols);

                    if (vSols.Size == 0)
                        IwAssert.Fails();

                    IwVector3d[] aVals = new IwVector3d[2];

                    pStSol = vSols[0];
                    pSideCurve.Evaluate(pStSol.m_vStart[0], 1, true, aVals);

                    IwVector3d vPtOnSideEdge = aVals[0];

                    //
                    // Set the point...
                    //
                    pSplSFVtx.Point = vPtOnSideEdge;
                    // The new split vertex is placed on the side edge and marked processed.
                    pSplSFVtx.StatusOfVertex = IwFilStatus.Processed;

                    IwVector3d vDif = vWorldPt - vPtOnSideEdge;
                    // (tangent × vDif) × vDif is perpendicular to vDif and lies in the plane of
                    // the edge tangent and vDif. The cutting plane therefore contains vDif and
                    // passes through both the edge point and the corner point.
                    IwVector3d vCross = aVals[1] * vDif * vDif;
                    vCross.Unitize();

                    IwBSPlane pBSP = new IwBSPlane(vPtOnSideEdge, vCross);
                    IwAssert.NotNull(pBSP);

                    // The plane is converted to NURBS form before it is intersected with the side
                    // surface.
                    pBSP.MakeNurb();

                    IwCurve pCrvCrv1 = null, pCrvCrv2 = null, pCrvCrv3 = null;

                    // Intersects the side surface with that plane between the split vertex and the
                    // corner vertex, using an angle of π/6. Only the first resulting curve becomes
                    // the split edge's geometry, owned by that edge.
                    IwFilletEdge.my_srf_srf_intersection(pSplSFVtx, pCommonRailVtx, vDif, pSideFilSurf, pBSP,
                        m_dApproximationTol,
                        Math.PI / 6.0, out pCrvCrv1,
                        out pCrvCrv2, out pCrvCrv3,
                        false);

                    pRollOverSFEdge.Curve = pCrvCrv1;
                    pCrvCrv1.SetOwner(pRollOverSFEdge);
                }
            }

            //
            // We are only doing this for the "extended" side of this cliff...
            //
            if (bTrimSideFaces)
                return;

            // From here on the code runs only in the extending case. The new cliff side-patch
            // geometry is registered in m_vFilletGeoms, so FirstFilletGeom and LastFilletGeom can
            // reach it.
            rpSideFG = new IwFilletGeom(this, IwFilletGeomType.IW_FG_CLIFF_SIDE_PATCH);
            m_vFilletGeoms.Add(rpSideFG);

            IwFilletEdgeuse pFarFilEU = (IwFilletEdgeuse)pRailOnCliff.PrimaryEdgeuse;

            //
            // Make sure it is pointing toward end...
            //
            if (pFarFilEU.Vertexuse.Vertex != pRailVtx1)
                pFarFilEU = (IwFilletEdgeuse)pFarFilEU.Mate;

            // The rail edgeuse whose vertexuse sits at pRailVtx1 is tagged with the new geometry.
            // The primary edgeuse is used when it sits there, and its mate otherwise.
            pFarFilEU.FilletGeom = rpSideFG;

            rpSideFG.SetFilletSurface(pSideFilSurf);

            // Rail 0 of the patch is the cliff rail, and rail 1 is a new edge built below from two
            // edgeuses and their vertexuses.
            rpSideFG.SetRail(0, pRailOnCliff);

            //
            // Make the edge for the side extension...
            //
            IwFilletEdge pRail2 =
                new IwFilletEdge(pPseudoBrep, null);

            rpSideFG.SetRail(1, pRail2);
            pRail2.SetFilletEdgeType(IwFilletEdgeType.IW_FE_RAIL);

            IwFilletEdgeuse pEU;
            IwFilletEdgeuse pMateEU;

            pEU = new IwFilletEdgeuse(pPseudoBrep);
            pMateEU = new IwFilletEdgeuse(pPseudoBrep);

            // The two edgeuses are inserted on the new rail edge, and each gets its own vertexuse.
            // Those vertexuses are later attached at the two side vertices.
            pRail2.PreInsert(pEU);
            pRail2.PostInsert(pMateEU);

            IwFilletVertexuse pSideVtxUse1 = new IwFilletVertexuse();
            IwFilletVertexuse pSideVtxUse2 = new IwFilletVertexuse();

            pSideVtxUse1.SetProperty(pEU);
            pSideVtxUse2.SetProperty(pMateEU);

            pEU.FilletVertexuse = pSideVtxUse1;
            pMateEU.FilletVertexuse = pSideVtxUse2;

            IwTArray <IwEdge> aXSideEdges = new IwTArray<IwEdge>();

            //
            // find first xsection on far vert...
            //
            pSideVtx1 = pRailVtx1;
            // At rail vertex 1, the first edge typed on-extend-edge or split-face supplies the
            // side vertex (its far end) and a side edgeuse. The side edgeuse is the primary one,
            // or its mate if the primary already has a geometry. If no such edge exists, the side
            // vertex stays the rail vertex itself.
            pRailVtx1.GetEdges(aXSideEdges);

            for (int i = 0; i < aXSideEdges.Size; i++)
            {
                IwFilletEdgeuse pCrsEU;
                IwFilletEdge pTestEdge;

                pTestEdge = (IwFilletEdge)aXSideEdges[i];

                if (pTestEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_ON_EXTEND_EDGE ||
                    pTestEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_SPLIT_FACE)
                {
                    pSideVtx1 = pTestEdge.GetOtherVertex(pRailVtx1);
                    pCrsEU = (IwFilletEdgeuse)pTestEdge.PrimaryEdgeuse;

                    //
                    // Make sure we are pointing toward vertex...
                    //
                    if (pCrsEU.FilletGeom != null)
                        pCrsEU = (IwFilletEdgeuse)pCrsEU.Mate;

                    rpSideFG.AddSideFilletEdgeuse(pCrsEU);

                    pCrsEU.FilletGeom = rpSideFG;

                    break;
                }
            }

            // Attaching the vertexuse here makes the new rail start at the side vertex found
            // above.
            pSideVtx1.PostInsert(pSideVtxUse1);

            //
            // find first xsection on close vert...
            //
            pSideVtx2 = pRailVtx2;
            // This repeats the same search at rail vertex 2 to find the other end of the new rail.
            pRailVtx2.GetEdges(aXSideEdges);

            for (int i = 0; i < aXSideEdges.Size; i++)
            {
                IwFilletEdgeuse pCrsEU;
                IwFilletEdge pTestEdge;

                pTestEdge = (IwFilletEdge)aXSideEdges[i];

                if (pTestEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_ON_EXTEND_EDGE ||
                    pTestEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_SPLIT_FACE)
                {
                    pSideVtx2 = pTestEdge.GetOtherVertex(pRailVtx2);
                    pCrsEU = (IwFilletEdgeuse)pTestEdge.PrimaryEdgeuse;

                    if (pCrsEU.FilletGeom != null)
                        pCrsEU = (IwFilletEdgeuse)pCrsEU.Mate;

                    rpSideFG.AddSideFilletEdgeuse(pCrsEU);

                    pCrsEU.FilletGeom = rpSideFG;

                    break;
                }
            }

            pSideVtx2.PostInsert(pSideVtxUse2);

            // The new rail is tied to the original side edge and face before CalcEdgeOnEdge is run
            // on it.
            pRail2.SetOriginalEdge(pSideEdge);
            pRail2.SetOriginalFace(pSideFace);

            pRail2.CalcEdgeOnEdge();
        }


        /// <summary>
        /// Returns which rail (0 or 1) has an edgeuse on pOrigFace. If both do, 1 is returned, and
        /// if neither does, the sentinel 99999999 is returned. Null edgeuses are reported and
        /// skipped.
        /// </summary>
        public int FindIndexOfRailOnFace (IwFace pOrigFace )
        {
            int lFaceOneIndex = 99999999;
            for (int i = 0; i < 2; i++)
            {
                IwEdgeuse pEU = GetEdgeuse(i);
                if (pEU == null)
                {
                    IwAssert.Message("Null edgeuse in FindIndexOfRailOnFace");
                    continue;
                }
                if (pEU.Loopuse.Faceuse.Face == pOrigFace)
                    lFaceOneIndex = i;
            }

            return lFaceOneIndex;
        }


        /// <summary>
        /// Returns the index (0 or 1) of the 'first' cross section edgeuse on the check rail side
        /// the index can be used to get the correct rail vertex.
        /// </summary>
        /// <param name="pSideEU"></param>
        /// <returns></returns>
        public int FindIndexOfRailXSideEdgeuse(IwEdgeuse pSideEU)
        {
            // The index defaults to 0 and becomes 1 only when one of the tests below matches.
            int lSideVertIndex = 0;
            IwEdgeuse pOrigRailEU = GetEdgeuse(0);

            // For a closed side edge, the answer depends on which way the side edgeuse meets rail
            // edgeuse 0's vertex: clockwise when it starts there, counter-clockwise (through the
            // mate) otherwise. For an open edge, the answer is 1 only when the side edgeuse lies
            // on a different face from rail 0.
            if (pSideEU.Edge.IsClosed())
            {
                IwVertex pRailWhatever = pOrigRailEU.Vertexuse.Vertex;

                if (pSideEU.Vertexuse.Vertex == pRailWhatever)
                {
                    if (pOrigRailEU.CWEdgeuse == pSideEU)
                        lSideVertIndex = 1;
                }
                else if (pOrigRailEU.CCWEdgeuse.Mate == pSideEU)
                    lSideVertIndex = 1;
            }
            else // Open edge case
            {
                if (GetEdgeuse(0).Face != pSideEU.Face)
                    lSideVertIndex = 1;
            }

            return lSideVertIndex;
        }


        /// <summary>
        /// Get the filleting executive.
        /// </summary>
        /// <returns> the filleting executive </returns>
        public IwFilletExecutive FilletExecutive
        {
            get
            {
                return m_pExecutive;
            }
        }


        public void GetAdjacentFillet (int lRailIndex, int lWhichEnd,
                                        IwFilletSolver rpAdjacentFillet,
                                        int rAdjacentRailIndex, int rAdjacentRailEnd)
        {
        }

        /// <summary>
        /// Returns the indexed edgeuse (0 or 1) on the specified rails.
        /// </summary>
        /// <param name="lIndex"></param>
        /// <returns></returns>
        public IwEdgeuse GetEdgeuse(int lIndex)
        {
            return m_pEdgeuses[lIndex];
        }

        /// <summary>
        /// Returns the indexed rail vertex (0 or 1) on the specified rails.
        /// </summary>
        /// <param name="lIndex"></param>
        /// <returns></returns>
        public IwVertex GetVertex(int lIndex)
        {
            IwEdgeuse pEdgeuse = GetEdgeuse(0);
            if (pEdgeuse == null)
                return null;

            IwEdge pEdge = pEdgeuse.Edge;
            if (pEdge == null)
            {
                IwAssert.Message("Null edge in GetVertex");
                return null;
            }

            IwVertex pStartVtx = pEdge.StartVertex;
            if (lIndex == 0)
                return pStartVtx;

            return pEdge.GetOtherVertex(pStartVtx);
        }
        /// <summary>
        /// Get the filleting executive's filleting surface generator.
        /// </summary>
        /// <returns> the filleting executive's filleting surface generator </returns>
        public IwFilletSurfaceGenerator FilletSurfaceGenerator
        {
            get
            {
                return m_pFSG;
            }
        }


        public IwOffsetSurface GetSurface(int lRailIndex)
        {
            // Indexed by rail, 0 or 1, matching the order used in ComputeSurfaceValues.
            return m_pSurfaces[lRailIndex];
        }

        public double ApproximationTol
        {
            get
            {
                return m_dApproximationTol;
            }
        }

        public double AngleTolerance
        {
            get
            {
                return m_dAngleTolerance;
            }
        }

        public double ConversionTol
        {
            get
            {
                return m_dConversionTol;
            }
        }

        public double TangencyTolerance
        {
            get
            {
                return m_dTangencyTolRadians;
            }
        }

        /// <summary>
        /// Gets the first fillet geom from this solver.
        /// </summary>
        /// <returns> the fillet geom </returns>
        public IwFilletGeom FirstFilletGeom
        {
            get
            {
                return m_vFilletGeoms[0];
            }
        }

        public IwFilletGeom LastFilletGeom
        {
            get
            {
                return m_vFilletGeoms.LastElement;
            }
        }

        /// <summary>
        /// Clears the caller's array first, then appends every stored geometry; the index Append
        /// returns is not used.
        /// </summary>
        public void GetFilletGeoms(IwTArray<IwFilletGeom> rFilletGeoms)
        {
            rFilletGeoms.ReSet();
            int i = rFilletGeoms.Append(m_vFilletGeoms);
        }

        /// <summary>
        /// Get the reverse trim flag.
        /// </summary>
        /// <returns> the reverse trim flag </returns>
        public bool ReverseTrimFlag
        {
            get
            {
                return m_bReverseTrim;
            }
        }

        public IwSelfIntersectionHandler SelfIntersectionHandler
        {
            get
            {
                // Reads the handler from the executive, so it reflects whatever the executive
                // currently holds.
                return m_pExecutive.m_pSelfIntersectionHandler;
            }
        }


        /// <summary>
        /// Gets the offsets data for the fillet solver.
        /// </summary>
        /// <param name="rOffsetsData"></param>
        public virtual void GetOffsetsData(IwFilletSolverOffsetsData rOffsetsData)
        {
            // Copies the orientation and surface reference for both rails into the caller's
            // object.
            for (int i = 0; i < 2; i++)
            {
                rOffsetsData.m_dOrientations[i] = m_dOrientations[i];
                rOffsetsData.m_pSurfaces[i] = m_pSurfaces[i];
            }
        }

        /// <summary>
        /// Get the offset orientation.
        /// </summary>
        /// <returns> the offset orientation at the specified rail index </returns>
        public double GetOrientation(int lRailIndex)
        {
            return m_dOrientations[lRailIndex];
        }


        /// <summary>
        /// Returning true here makes ComputePointValues always take the stepping path unless a
        /// subclass overrides this.
        /// </summary>
        public virtual bool OffsetRadiiCanChange()
        {
            return true;
        }


        /// <summary>
        /// Solves for a UV pair on each surface whose fillet point lies on the plane through
        /// crPlaneOrig with normal crPlaneNormal. The four base unknowns (u1, v1, u2, v2) are
        /// bounded by the two UV domains and start from rUV1 and rUV2.
        /// </summary>
        public virtual void PointOnPlaneSolve(IwVector3d crPlaneOrig, IwVector3d crPlaneNormal,
                                        IwExtent2d crUVDomain1,
                                        IwExtent2d crUVDomain2,
                                        IwVector2d rUV1, IwVector2d rUV2,
                                        out bool rbFoundSolution, IwTsectPnt rTsectPnt)
        {
            // The extents are sized to GetJacobianSize. Only the first four are filled here;
            // LoadInitialValues receives the extents, periods and guesses along with the rail and
            // surface indices.
            IwExtentNd oExtents = new IwExtentNd(GetJacobianSize());
            oExtents[0] = new IwExtent1d(crUVDomain1.Min.x, crUVDomain1.Max.x);
            oExtents[1] = new IwExtent1d(crUVDomain1.Min.y, crUVDomain1.Max.y);
            oExtents[2] = new IwExtent1d(crUVDomain2.Min.x, crUVDomain2.Max.x);
            oExtents[3] = new IwExtent1d(crUVDomain2.Min.y, crUVDomain2.Max.y);

            // None of the four UV variables is treated as periodic.
            var aPeriods = new IwTArray<bool>(16);
            aPeriods.Add(false);
            aPeriods.Add(false);
            aPeriods.Add(false);
            aPeriods.Add(false);

            var aGuesses = new IwTArray<double>(16);
            aGuesses.Add(rUV1.x);
            aGuesses.Add(rUV1.y);
            aGuesses.Add(rUV2.x);
            aGuesses.Add(rUV2.y);

            IwSurface pNextFilSurf = m_pSurfaces[0];
            IwSurface pSurf = m_pSurfaces[1];

            int lVariables, lRailIndex, lSurfaceIndex, lNextRailIndex;
            lVariables = 4;
            lSurfaceIndex = 0;
            lNextRailIndex = 2;
            lRailIndex = 0;

            // lNextRailIndex is passed by ref and starts at 2. Whatever value LoadInitialValues
            // leaves in it picks where surface 1's UV is read from the solution.
            LoadInitialValues(lVariables, lRailIndex, pNextFilSurf, lSurfaceIndex, ref pSurf, ref lNextRailIndex, oExtents, aPeriods, aGuesses);

            var aSolves = new IwTArray<double>(16);

            // Writes the plane as n·x + d = 0 with d = −(orig·n). For an origin of (0,0,5) and a
            // normal of (0,0,1), d is −5.
            double dPlaneConst = -(crPlaneOrig.Dot(crPlaneNormal));

            IwFilletSphereSolveENFO pSphereENFO = new IwFilletSphereSolveENFO(crPlaneNormal, dPlaneConst, this);
            IwLocalSolveNd pSolveObjPV = new IwLocalSolveNd(pSphereENFO, oExtents, aPeriods);

            // The solver is given a desired accuracy of 1e-24, a boundary handler that allows 8
            // total boundary hits, and a limit of 30 iterations.
            pSolveObjPV.SetDesiredAccuracy(1e-24);
            pSolveObjPV.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 8);
            pSolveObjPV.SetMaximumItterations(30);

            pSolveObjPV.SolveIt(aGuesses, m_dApproximationTol, out rbFoundSolution, aSolves);

            if (!rbFoundSolution)
            {
                // On failure, the same solve is retried from the same guesses with the ENFO's
                // plane adjusts turned on.
                pSphereENFO.SetPlaneAdjusts(true);
                pSolveObjPV.SolveIt(aGuesses, m_dApproximationTol, out rbFoundSolution, aSolves);
            }

            if (rbFoundSolution)
            {
                // Surface 0's UV is read from positions lRailIndex and lRailIndex+1, and surface
                // 1's UV from lNextRailIndex onward. Any values past the first four are copied
                // into m_adUserDoubles in order.
                rTsectPnt.m_vUVCurvePV[0, 0].x = aSolves[lRailIndex];
                rTsectPnt.m_vUVCurvePV[0, 0].y = aSolves[lRailIndex + 1];

                rTsectPnt.m_vUVCurvePV[1, 0].x = aSolves[lNextRailIndex];
                rTsectPnt.m_vUVCurvePV[1, 0].y = aSolves[lNextRailIndex + 1];

                for (int i = 4; i < aSolves.Size; i++)
                    rTsectPnt.m_adUserDoubles[i - 4] = aSolves[i];
            }
        }
    }
}
