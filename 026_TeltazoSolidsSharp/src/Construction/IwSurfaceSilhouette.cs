using System;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// Trace a silhouette on a surface.
    /// 
    /// A silhouette is defined by surface points whose surface normal is perpendicular to the
    /// vector defined from the surface point to an arbitrary point in 3-D.
    /// 
    /// Given a surface KS(u,v), a set of points pSil defines a silhouette such that:
    /// dot(KSnormal[ pSil], pSil - pEye) == 0.
    /// </summary>
    public class IwSurfaceSilhouette : IwSurfaceTracer
    {
        /// <summary>
        /// Constructor for silhouette computation on a surface.
        /// </summary>
        /// <param name="cpSurface">surface on which to trace a silhouette</param>
        /// <param name="crUVDomain">initial 'trimming' of rectangular region of surface to trace.  This area will be ignored during the tracing process</param>
        /// <param name="bPerspective">true if silhouette projects from a 3D point, false if the point is assumed to be an infinite distance away</param>
        /// <param name="crEye">3D point used when computed silhouettes.  In the orthographic case, which is when bPerspective is false, the parameter defines a vector</param>
        public IwSurfaceSilhouette(IwSurface cpSurface, IwExtent2d crUVDomain, bool bPerspective, IwVector3d crEye)
            : base(cpSurface, crUVDomain)
        {
            m_bPerspective = bPerspective;
            m_vEye = crEye;
            if (!bPerspective)
            {
                // Orthographic mode uses the eye vector as a direction, so it must be non-zero
                // before unitizing; a point eye in perspective mode is kept as given because it is
                // a position, not a direction.
                IwAssert.IsTrue(m_vEye.LengthSquared() > 1e-24);
                m_vEye.Unitize();
            }
        }

        /// <summary>
        /// Computes all the parameters at a trace surface point.
        /// </summary>
        /// <param name="crUV">surface parameter location</param>
        /// <param name="rCurrPnt">current trace point which stores surface and curve point and derivative information</param>
        /// <param name="pPrevPnt">previous trace point which stores surface and curve point and derivative information</param>
        /// <param name="pdStepSize">optional step size; not used by the silhouette trace</param>
        /// <returns>ok or error</returns>
        public override int ComputePointValues(IwVector2d crUV, IwTracePnt rCurrPnt, IwTracePnt pPrevPnt, double? pdStepSize)
        {
            m_cpSurface.Evaluate(
                crUV,
                2,
                2,
                true,
                true,
                true,
                rCurrPnt.m_vSurfacePV);

            // The operator * on two vectors is used here as a cross product, so this is Su x Sv,
            // the unnormalized surface normal; it vanishes where a partial is zero or both
            // partials are parallel.
            IwVector3d vDU = rCurrPnt.m_vSurfacePV[1, 0] * rCurrPnt.m_vSurfacePV[0, 1];
            if (vDU.LengthSquared() < 1e-24)
            {
                // Slower approach to get normal.
                // Both partials may be needed
                m_cpSurface.EvaluateNormal(crUV, true, true, out vDU);
                if (vDU.LengthSquared() < 1e-24)
                {
                    IwAssert.Fails();
                }

                if (rCurrPnt.m_vSurfacePV[1, 0].LengthSquared() < 1e-24)
                {
                    // With Su zero, Sv x N gives a vector perpendicular to both the normal and Sv,
                    // which stands in for the u partial.
                    rCurrPnt.m_vSurfacePV[1, 0] = rCurrPnt.m_vSurfacePV[0, 1] * vDU;
                }

                if (rCurrPnt.m_vSurfacePV[0, 1].LengthSquared() < 1e-24)
                {
                    // With Sv zero, N x Su gives a vector perpendicular to both the normal and Su,
                    // which stands in for the v partial.
                    rCurrPnt.m_vSurfacePV[0, 1] = vDU * rCurrPnt.m_vSurfacePV[1, 0];
                }
            }

            vDU.Unitize();

            // Slot [2,2] of the surface derivative array holds the unit normal here rather than a
            // mixed derivative, so the array is not a pure derivative table after this step.
            rCurrPnt.m_vSurfacePV[2, 2] = vDU;

            rCurrPnt.m_v3DCurvePV[0] = rCurrPnt.m_vSurfacePV[0, 0];

            // In orthographic mode the silhouette vector is the same unit eye direction at every
            // point; in perspective mode it runs from the eye to the surface point and changes
            // with it.
            IwVector3d vSilVec = m_vEye;
            if (m_bPerspective)
            {
                vSilVec = rCurrPnt.m_vSurfacePV[0, 0] - m_vEye;
            }

            // A near-zero silhouette vector means the surface point coincides with the eye, where
            // the silhouette condition has no meaning.
            if (vSilVec.LengthSquared() < 1e-12)
            {
                IwAssert.Fails();
            }

            IwVector3d vSU = rCurrPnt.m_vSurfacePV[1, 0];
            IwVector3d vSUU = rCurrPnt.m_vSurfacePV[2, 0];
            IwVector3d vSV = rCurrPnt.m_vSurfacePV[0, 1];
            IwVector3d vSVV = rCurrPnt.m_vSurfacePV[0, 2];
            IwVector3d vSUV = rCurrPnt.m_vSurfacePV[1, 1];

            double dNormU, dNormV, dNormUU, dNormUV;
            IwVector3d vDirU = new IwVector3d();
            IwVector3d vDirV = new IwVector3d();
            IwVector3d vNU = new IwVector3d();
            IwVector3d vNV = new IwVector3d();
            IwSurface.iwsurf_EvaluateGeometric(rCurrPnt.m_vSurfacePV, out dNormU, out dNormV, out dNormUU, out dNormUV, out vDirU, out vDirV, out vNU, out vNV);

            double dUAngle, dVAngle;
            vSilVec.AngleBetweenInRadians(vNU, out dUAngle);
            vSilVec.AngleBetweenInRadians(vNV, out dVAngle);
            // Angles are folded into the range 0 to pi/2 so that a vector and its negative count
            // as the same line; only closeness to parallel matters.
            if (dUAngle > Math.PI / 2)
            {
                dUAngle = Math.PI - dUAngle;
            }
            if (dVAngle > Math.PI / 2)
            {
                dVAngle = Math.PI - dVAngle;
            }

            #region local singularity check code
            // When the silhouette vector is nearly parallel to a normal-derivative direction, the
            // tangent formula below can degenerate, so a local singularity between the previous
            // and current point is searched for first.
            double dMinAngle = 4 * m_dAngleTolRadians;
            // can miss tangency or silhouette if the 'previous point' is a local singularity.
            if (dUAngle < dMinAngle || dVAngle < dMinAngle)
            {
                if (null != pPrevPnt)
                {
                    double dPrevUNUV, dPrevVNUV, dPrevUUNUV, dPrevUVNUV;
                    IwVector3d vPrevDirU = new IwVector3d();
                    IwVector3d vPrevDirV = new IwVector3d();
                    IwVector3d vPrevNU = new IwVector3d();
                    IwVector3d vPrevNV = new IwVector3d();
                    IwSurface.iwsurf_EvaluateGeometric(pPrevPnt.m_vSurfacePV, out dPrevUNUV, out dPrevVNUV, out dPrevUUNUV, out dPrevUVNUV, out vPrevDirU, out vPrevDirV, out vPrevNU, out vPrevNV);

                    if (Math.Abs(dNormU) > 1e-6)
                    {
                        // A sign change of the u normal-curvature term between the previous and
                        // current point, with both clearly non-zero, means the trace has stepped
                        // across a point where that term passes through zero.
                        if ((Math.Abs(dPrevUNUV) > 1e-6) && (dNormU * dPrevUNUV < 0))
                        {
                            // The crossing is only treated as a V singularity when the direction
                            // that is closer to the silhouette vector also dominates the previous
                            // point's curvature terms.
                            if ((dUAngle < dVAngle && Math.Abs(dPrevUUNUV) < Math.Abs(dPrevUVNUV)) || (dUAngle > dVAngle && Math.Abs(dPrevUUNUV) > Math.Abs(dPrevUVNUV)))
                            {
                                // We've crossed a V singularity.

                                // Find a parameter value that is close to crossing the singularity 
                                // so we can find a direction toward/away from the singularity.

                                IwFindSilSingEFO SilSingFindEFO = new IwFindSilSingEFO(m_cpSurface, pPrevPnt.m_vUVCurvePV[0], crUV, true, m_bPerspective, m_vEye);
                                IwExtent1d interval = new IwExtent1d(0, 1);
                                IwLocalSolve1d SilSingLocal = new IwLocalSolve1d(SilSingFindEFO, interval, false);

                                bool bFoundAnswer;
                                double dFoundAnswer;
                                // The search variable runs from 0 at the previous point to 1 at
                                // the current point along the straight UV segment, starting at the
                                // midpoint with a tolerance of 1e-8.
                                IwStatus elocret = SilSingLocal.SolveIt(0.5, 1e-08, out bFoundAnswer, out dFoundAnswer);
                                if (elocret != IwStatus.Success) { bFoundAnswer = false; }
                                // Without a root in the segment the singularity handling is
                                // skipped and the ordinary tangent is computed.
                                if (!bFoundAnswer) { goto computetangent; }

                                IwVector2d vSingGuessUV = pPrevPnt.m_vUVCurvePV[0] + dFoundAnswer * (crUV - pPrevPnt.m_vUVCurvePV[0]);

                                m_cpSurface.EvaluateGeometric(vSingGuessUV, true, true, out dNormU, out dNormV, out dNormUU, out dNormUV, out vDirU, out vDirV, out vNU, out vNV);

                                IwVector3d vCompareSilVec = vSilVec;

                                if (m_bPerspective)
                                {
                                    IwVector3d vPoint;
                                    m_cpSurface.EvaluatePoint(vSingGuessUV, out vPoint);
                                    vCompareSilVec = vPoint - m_vEye;
                                }

                                double dCompUAngle, dCompVAngle;
                                vCompareSilVec.AngleBetweenInRadians(vNU, out dCompUAngle);
                                vCompareSilVec.AngleBetweenInRadians(vNV, out dCompVAngle);

                                if (dCompUAngle > Math.PI / 2)
                                {
                                    dCompUAngle = Math.PI - dCompUAngle;
                                }

                                if (dCompVAngle > Math.PI / 2)
                                {
                                    dCompVAngle = Math.PI - dCompVAngle;
                                }

                                // Only a guess that is much closer to perpendicular than the
                                // tracing tolerance, one hundredth of it, is accepted as the
                                // singular point.
                                if (dCompUAngle < m_dAngleTolRadians / 100 || dCompVAngle < m_dAngleTolRadians / 100)
                                {
                                    // we have crossed the singularity
                                    rCurrPnt.m_v3DCurvePV[1] = pPrevPnt.m_v3DCurvePV[1];
                                    rCurrPnt.m_ePointType = IwTracePointType.IW_TP_SINGULARITY;
                                    // Passing a null previous point makes the recursion skip this
                                    // singularity block, so it cannot recurse again; the direction
                                    // copied from the previous point is kept because the type is
                                    // singular.
                                    int iret = ComputePointValues(vSingGuessUV, rCurrPnt, null, null);
                                    return 0;
                                }
                            }
                        }
                    }

                    if (Math.Abs(dNormU) < 1e-6)
                    {
                        // Near pi/2 the silhouette vector is almost perpendicular to a
                        // normal-derivative direction, so a sign change of the dot product is
                        // tested instead.
                        if (Math.Abs(Math.PI / 2 - dUAngle) < m_dAngleTolRadians * 4 || Math.Abs(Math.PI / 2 - dVAngle) < m_dAngleTolRadians * 4)
                        {
                            // we're (more or less) perpendicular, so try detecting cross at the current point

                            // determine which direction is pending
                            double dDot = vSilVec.Dot(vNU);
                            // The normal-derivative direction more nearly perpendicular to the
                            // previous trace direction is chosen, for both the current and
                            // previous point, so the two dot products compare like with like.
                            if (Math.Abs(vNV.Dot(pPrevPnt.m_v3DCurvePV[1])) < Math.Abs(vNU.Dot(pPrevPnt.m_v3DCurvePV[1])))
                            {
                                dDot = vSilVec.Dot(vNV);
                            }

                            // take the dot product of the prev normal
                            IwVector3d vCompareSilVec = m_vEye;
                            if (m_bPerspective)
                            {
                                vCompareSilVec = pPrevPnt.m_vSurfacePV[0, 0] - m_vEye;
                            }

                            double dPrevDot = vCompareSilVec.Dot(vPrevNU);
                            if (Math.Abs(vPrevNV.Dot(pPrevPnt.m_v3DCurvePV[1])) < Math.Abs(vPrevNU.Dot(pPrevPnt.m_v3DCurvePV[1])))
                            {
                                dPrevDot = vCompareSilVec.Dot(vPrevNV);
                            }

                            // A vanishing dot product means the current point itself is the
                            // singularity, so it is marked singular and recomputed without a
                            // previous point.
                            if (Math.Abs(dDot) < 1e-12)
                            {
                                // we are sitting exactly on the UV singularity.
                                // set previous point singularity, this one normal, and recurse

                                IwVector2d vMidGuessUV = crUV;
                                rCurrPnt.m_ePointType = IwTracePointType.IW_TP_SINGULARITY;
                                rCurrPnt.m_v3DCurvePV[1] = pPrevPnt.m_v3DCurvePV[1];
                                int iret = ComputePointValues(vMidGuessUV, rCurrPnt, null, null);
                                return 0;
                            }

                            if (dDot * dPrevDot < 0)
                            {
                                // A previous dot product of about zero would make the sign test
                                // meaningless, so no search is started.
                                if (Math.Abs(dPrevDot) > 1e-12)
                                {
                                    // find a guess point that is quite certainly just on the curve side

                                    IwFindSilSingEFO SilSingFindEFO = new IwFindSilSingEFO(m_cpSurface, pPrevPnt.m_vUVCurvePV[0], crUV, false, m_bPerspective, m_vEye);
                                    IwExtent1d interval = new IwExtent1d(0.0, 1.0);
                                    IwLocalSolve1d SilSingLocal = new IwLocalSolve1d(SilSingFindEFO, interval, false);
                                    bool bFoundAnswer;
                                    double dFoundAnswer;
                                    IwStatus elocret = SilSingLocal.SolveIt(0.5, 1e-8, out bFoundAnswer, out dFoundAnswer);
                                    if (elocret != IwStatus.Success) { bFoundAnswer = false; }
                                    if (bFoundAnswer)
                                    {
                                        // When the solver converged only loosely, accuracy above
                                        // 1e-6, the current point is used instead of the found
                                        // parameter, and the point is reset to normal after the
                                        // recursion.
                                        if (Math.Abs(SilSingLocal.m_dFoundAccuracy) > 1e-6)
                                        {
                                            IwVector2d vCurrGuessUV = crUV;
                                            rCurrPnt.m_ePointType = IwTracePointType.IW_TP_SINGULARITY;
                                            rCurrPnt.m_v3DCurvePV[1] = pPrevPnt.m_v3DCurvePV[1];
                                            int iret = ComputePointValues(vCurrGuessUV, rCurrPnt, null, null);
                                            rCurrPnt.m_ePointType = IwTracePointType.IW_TP_NORMAL;
                                            return 0;
                                        }
                                        else
                                        {
                                            IwVector2d vGuessUV = pPrevPnt.m_vUVCurvePV[0] + dFoundAnswer * (crUV - pPrevPnt.m_vUVCurvePV[0]);
                                            rCurrPnt.m_ePointType = IwTracePointType.IW_TP_SINGULARITY;
                                            rCurrPnt.m_v3DCurvePV[1] = pPrevPnt.m_v3DCurvePV[1];
                                            int iret = ComputePointValues(vGuessUV, rCurrPnt, null, null);
                                        }
                                        return 0;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            #endregion

            // The tangent of the silhouette curve in UV is perpendicular to the gradient of
            // dot(N_unnormalized, silVec); vNormVU and vNormUV are the u and v derivatives of Su x
            // Sv.
            computetangent:

            IwVector3d vNormVU = vSUU * vSV + vSU * vSUV;
            IwVector3d vNormUV = vSUV * vSV + vSU * vSVV;

            IwVector2d vUVDeriv = new IwVector2d();
            // Rotating the gradient (gu, gv) to (gv, -gu) gives the UV direction along which the
            // silhouette function stays constant.
            vUVDeriv.x = vSilVec.Dot(vNormUV);
            vUVDeriv.y = -vSilVec.Dot(vNormVU);

            IwVector3d vCurveDir = vSU * vUVDeriv.x + vSV * vUVDeriv.y;

            vCurveDir *= m_dCurveTraceDirection;

            if (null != pPrevPnt)
            {
                // The tangent sign is ambiguous, so it is flipped to agree with the previous
                // direction; this keeps the trace from reversing.
                if (vCurveDir.Dot(pPrevPnt.m_v3DCurvePV[1]) < 0)
                {
                    vCurveDir = -vCurveDir;
                }
            }

            // A singular point keeps the direction copied from its neighbour rather than the
            // degenerate tangent computed here.
            if (vCurveDir.LengthSquared() > 1e-24 && rCurrPnt.m_ePointType != IwTracePointType.IW_TP_SINGULARITY)
            {
                rCurrPnt.m_v3DCurvePV[1] = vCurveDir;
                rCurrPnt.m_v3DCurvePV[1].Unitize();
            }
            else
            {
                if (rCurrPnt.m_ePointType != IwTracePointType.IW_TP_SINGULARITY)
                {
                    if (null != pPrevPnt)
                    {
                        // just propagate the last direction since we cannot build one here.
                        rCurrPnt.m_v3DCurvePV[1] = pPrevPnt.m_v3DCurvePV[1];
                    }
                    else
                    {
                        double dLen = vCurveDir.Length();
                        if (dLen > 1e-24)
                        {
                            vCurveDir /= dLen;
                            vCurveDir.Unitize();
                            rCurrPnt.m_v3DCurvePV[1] = vCurveDir;
                        }
                        else
                        {
                            IwAssert.Fails();
                            // we cannot estimate a 3d curve direction because we are on a singularity
                        }
                    }
                }
            }

            rCurrPnt.m_vUVCurvePV[0] = crUV;
            // The unit 3D tangent is expressed in the surface partials to give the UV tangent of
            // the curve.
            IwSurface.iwsurf_DropVector(rCurrPnt.m_vSurfacePV[1, 0], rCurrPnt.m_vSurfacePV[0, 1], rCurrPnt.m_v3DCurvePV[1], ref rCurrPnt.m_vUVCurvePV[1]);

            return 0;
        }


        /// <summary>
        /// Performs a "Newton" like iteration to find a silhouette point near the guess parameter.
        /// 
        /// At the exit of the function, rbFoundAnswer is set to true is the answer is considered to be "good".  The dot product between
        /// the surface normal and vSilVec will be close to zero.
        /// </summary>
        /// <param name="crCurrPnt">current trace point which stores surface and curve point and derivative information</param>
        /// <param name="crGuessUV">initial parameter guess</param>
        /// <param name="crNextPnt">next trace point which stores surface and curve point and derivative information</param>
        /// <param name="rbFoundAnswer">true if an answer was found, i.e. the surface normal and silhouette vector are nearly perpendicular</param>
        /// <param name="rUVFound">found answer surface parameter</param>
        public override void LocalPointSolve(
            IwTracePnt crCurrPnt,
            IwVector2d crGuessUV,
            IwTracePnt crNextPnt,
            out bool rbFoundAnswer,
            ref IwVector2d rUVFound)
        {
            rbFoundAnswer = false;

            // try to handle the problems at surface boundaries.
            bool bParamUBoundary = false;
            bool bParamVBoundary = false;

            // determine if were are at the boundary of the surface in either the u or v direction.

            if (IwMath.AreSame(crGuessUV.x, m_vUVDomain.Min.x) ||
                IwMath.AreSame(crGuessUV.x, m_vUVDomain.Max.x))
            {
                bParamUBoundary = true;
            }

            if (IwMath.AreSame(crGuessUV.y, m_vUVDomain.Min.y) ||
                IwMath.AreSame(crGuessUV.y, m_vUVDomain.Max.y))
            {
                bParamVBoundary = true;
            }

            // On a corner the guess is moved 1/1000 of the domain inward in u, then in v, and the
            // solve is retried; if neither move leaves the edge the solve fails.
            if (bParamUBoundary && bParamVBoundary)
            {
                // we may be at a u/v singularity, so check to see if the perpindicular direction gives us a better option

                // set the guess uv within the surface by 1/1000th so we will get as robust an evaluation as possible

                IwVector2d vNewGuessUV = crGuessUV;
                if (IwMath.AreSame(crGuessUV.x, m_vUVDomain.Min.x))
                {
                    vNewGuessUV.x = m_vUVDomain.Evaluate(0.001, 0.0).x;
                }
                else
                {
                    vNewGuessUV.x = m_vUVDomain.Evaluate(0.999, 0.0).x;
                }

                if (!(IwMath.AreSame(vNewGuessUV.x, m_vUVDomain.Min.x) ||
                      IwMath.AreSame(vNewGuessUV.x, m_vUVDomain.Max.x)))
                {
                    // the surface is u/v singular so check the 'perpindicular' parameterization
                    IwTracePnt vTemp = new IwTracePnt();
                    LocalPointSolve(crCurrPnt, vNewGuessUV, vTemp, out rbFoundAnswer, ref rUVFound);
                    if (rbFoundAnswer)
                    {
                        return;
                    }
                    else
                    {
                        // we might possibly be at a corner.
                        vNewGuessUV = crGuessUV;
                        if (IwMath.AreSame(crGuessUV.y, m_vUVDomain.Min.y))
                        {
                            vNewGuessUV.y = m_vUVDomain.Evaluate(0.0, 0.001).y;
                        }
                        else
                        {
                            vNewGuessUV.y = m_vUVDomain.Evaluate(0.0, 0.999).y;
                        }

                        if (!(IwMath.AreSame(vNewGuessUV.y, m_vUVDomain.Min.y) ||
                              IwMath.AreSame(vNewGuessUV.y, m_vUVDomain.Max.y)))
                        {
                            LocalPointSolve(crCurrPnt, vNewGuessUV, vTemp, out rbFoundAnswer, ref rUVFound);
                        }
                    }
                    return;
                }
                return;
            }

            // Ok, we are post singularity and in the region.

            IwVector2d vGuessUV = crGuessUV;

            // compute n, dndu, dndv
            IwVector3d[,] avPvD = new IwVector3d[3, 3];
            m_cpSurface.Evaluate(vGuessUV, 2, 2, true, true, true, avPvD);

            IwVector3d vDU = avPvD[1, 0] * avPvD[0, 1];
            if (vDU.LengthSquared() < 1e-24)
            {
                // Slower approach to get normal.
                // Both partials may be needed
                m_cpSurface.EvaluateNormal(vGuessUV, true, true, out vDU);
                if (vDU.LengthSquared() < 1e-24)
                {
                    IwAssert.Fails();
                }

                if (avPvD[1, 0].LengthSquared() < 1e-24)
                {
                    avPvD[1, 0] = avPvD[0, 1] * vDU;
                }

                if (avPvD[0, 1].LengthSquared() < 1e-24)
                {
                    avPvD[0, 1] = vDU * avPvD[1, 0];
                }
            }
            else
            {
                vDU.Unitize();
            }


            IwVector3d vSilVec = m_vEye;
            if (m_bPerspective)
            {
                vSilVec = avPvD[0, 0] - m_vEye;
            }

            IwVector3d vSU = avPvD[1, 0];
            IwVector3d vSUU = avPvD[2, 0];
            IwVector3d vSV = avPvD[0, 1];
            IwVector3d vSVV = avPvD[0, 2];
            IwVector3d vSUV = avPvD[1, 1];

            // compute dP/ds along n x Sv
            IwVector3d vNV = vSUU * vSV + vSU * vSUV;
            IwVector3d vVV = vSUV * vSV + vSU * vSVV;

            IwVector2d vDeltaUVDir;
            vDeltaUVDir.x = vSilVec.Dot(vVV);
            vDeltaUVDir.y = -vSilVec.Dot(vNV);

            // check the dependence on the eye vector on n
            // we can verify that we have a local u/v region and we are facing the normal
            // then we just march on in n up to the boundary
            if (Math.Abs(vDU.Dot(vSilVec)) < 1e-10)
            {
                if (vDeltaUVDir.LengthSquared() > 1e-20)
                {
                    rbFoundAnswer = true;
                    rUVFound = vGuessUV;
                    return;
                }
            }

            // The UV adjustment is the gradient of the silhouette function mapped to 3D through
            // the partials.
            IwVector3d vAdjustVector = vSU * vDeltaUVDir.x + vSV * vDeltaUVDir.y;
            if (vAdjustVector.LengthSquared() < 1e-20)
            {
                rbFoundAnswer = false;
                return;
            }

            IwVector3d Pt = new IwVector3d();
            Pt = avPvD[0, 0];

            // Limit the adjust vector to the approximation tol
            IwVector3d vTmp = vAdjustVector * vDU;
            IwVector3d vDuDertmp = new IwVector3d();
            double dNorm;
            // The surface is approximated by its osculating circle in the normal section along
            // vTmp; the silhouette points of that circle give the step length.
            m_cpSurface.EvaluateNormalSection(vGuessUV, true, true, vTmp, out vDuDertmp, out dNorm, out vDU);

            // A near-zero section curvature means the surface is flat along vTmp, so no circle
            // exists and the solve gives up with no answer.
            if (Math.Abs(dNorm) < 1e-12)
            {
                return;
            }

            IwVector3d vCenter = Pt + vDU / dNorm;
            double dRadius = Math.Abs(1.0 / dNorm);

            // adjust the normal vector so that it is at the surface.
            IwVector3d vX = vDuDertmp * vDU;
            IwVector3d vS;
            IwVector3d vS1;

            bool bFound;

            IwGeometryUtilities.CircleFindSilhouettePoints(vCenter, vX, dRadius, m_bPerspective, m_vEye, out bFound, out vS, out vS1);
            if (!bFound)
            {
                rbFoundAnswer = false;
                return;
            }

            IwVector3d vS3 = vS;
            // Of the two circle silhouette points, the one closer to the current point is taken.
            if (Pt.DistanceBetweenSquared(vS) > Pt.DistanceBetweenSquared(vS1))
            {
                vS3 = vS1;
            }

            IwVector3d vDif = vS3 - Pt;
            vTmp.Unitize();
            vDif = vTmp * vDif.Length();

            IwVector2d vDiffUV = new IwVector2d();

            double dVectorSquaredLength = vDif.LengthSquared();
            // A step below one ten-thousandth of the approximation tolerance means the guess is
            // already on the silhouette.
            if (dVectorSquaredLength < (m_d3DApproximationTol / 10000.0) * (m_d3DApproximationTol / 10000.0))
            {
                rbFoundAnswer = true;
                rUVFound = vGuessUV;
                return;
            }

            // A step longer than the approximation tolerance is cut back to that length, since the
            // circle model is only trusted locally.
            if (dVectorSquaredLength > m_d3DApproximationTol * m_d3DApproximationTol)
            {
                vDif.Unitize();
                vDif *= m_d3DApproximationTol;
            }

            m_cpSurface.DropVector(vGuessUV, true, true, vDif, out vDiffUV);

            // On an edge the step across that edge is zeroed so the guess stays on the boundary.
            if (bParamUBoundary)
            {
                vDiffUV.x = 0;
            }

            if (bParamVBoundary)
            {
                vDiffUV.y = 0;
            }

            IwVector2d vDomainRange = m_vUVDomain.DiagonalVector;

            // Each UV component is limited to 1% of the domain size, scaling the whole step to
            // keep its direction; for a u range of 2 the u step is at most 0.02.
            if (Math.Abs(vDiffUV.x) > vDomainRange.x / 100)
            {
                vDiffUV = vDiffUV * (vDomainRange.x / 100) / Math.Abs(vDiffUV.x);
            }

            if (Math.Abs(vDiffUV.y) > vDomainRange.y / 100)
            {
                vDiffUV = vDiffUV * (vDomainRange.y / 100) / Math.Abs(vDiffUV.y);
            }
            // Did not find an answer.
            // Conduct a 'piecewise' secant solve in t along the line = vGuessUV + td * vDiffUV.

            double dTStart = 0.0, dTEnd = 1.0, dTNew = 2.0;
            double dFStart = vSilVec.Dot(vDU);

            IwVector2d vUV2 = vGuessUV + vDiffUV;
            IwVector2d vUV3 = vGuessUV + vDiffUV * 2.0;
            IwVector3d vF1 = new IwVector3d();
            IwVector3d vF2 = new IwVector3d();

            // vUV2 and vUV3 may be past the domain limits, so clip them to the domain limit
            // and scale them accordingly so that we get a value that is within the surface domain.
            if (!m_vUVDomain.ContainsPoint2d(vUV2, 1e-12))
            {
                // When the first sample falls outside the domain, the third is placed on the
                // boundary and the second halfway, keeping the samples ordered.
                dTNew = m_vUVDomain.ClipLine2d(vGuessUV, vDiffUV, 1.0);
                vUV3 = vGuessUV + vDiffUV * dTNew;
                dTEnd = dTNew / 2.0;
                vUV2 = vGuessUV + vDiffUV * dTEnd;
            }
            else if (!m_vUVDomain.ContainsPoint2d(vUV3, 1e-12))
            {
                dTNew = m_vUVDomain.ClipLine2d(vGuessUV, vDiffUV, 2.0);
                vUV3 = vGuessUV + vDiffUV * dTNew;
            }

            // clamp the new test corners of the domain.
            vUV2 = m_vUVDomain.ClampPoint2d(vUV2);
            vUV3 = m_vUVDomain.ClampPoint2d(vUV3);

            m_cpSurface.EvaluateNormal(vUV2, true, true, out vF1);
            double dF1 = vSilVec.Dot(vF1);

            m_cpSurface.EvaluateNormal(vUV3, true, true, out vF2);
            double dF2 = vSilVec.Dot(vF2);

            if (Math.Abs(dF1) < 1e-12)
            {
                rbFoundAnswer = true;
                rUVFound = vUV2;
                return;
            }

            if (Math.Abs(dFStart) < 1e-12)
            {
                rbFoundAnswer = true;
                rUVFound = vGuessUV;
                return;
            }

            if (Math.Abs(dF2) < 1e-12)
            {
                rbFoundAnswer = true;
                rUVFound = vUV3;
                return;
            }

            int iTemp = 0;
            while (true)
            {
                ++iTemp;
                double dTDiff21 = dF1 / dF2;
                double dTDiff2S = dF1 / dFStart;
                double dTDiffS1 = dFStart / dF2;

                // Inverse quadratic interpolation through the three (t, F) pairs; the estimate is
                // dTEnd plus dAux over dDen.
                double dAux = dTDiff2S * (dTDiffS1 * (dTDiff21 - dTDiffS1) * (dTNew - dTEnd) - (1.0 - dTDiff21) * (dTEnd - dTStart));
                double dDen = (dTDiffS1 - 1.0) * (dTDiff21 - 1.0) * (dTDiff2S - 1.0);

                // Equal function values or a zero denominator leave no interpolation; the last
                // sample is accepted only if it is within 1e-6.
                if (dDen == 0 || Math.Abs(dF1 - dF2) < 1e-24)
                {
                    if (Math.Abs(dF2) < 1e-6)
                    {
                        rbFoundAnswer = true;
                        rUVFound = vGuessUV + vDiffUV * dTNew;
                        return;
                    }
                    break;
                }

                double dTGuess = dTEnd + dAux / dDen;

                IwVector2d vDomainRange2 = m_vUVDomain.DiagonalVector;

                if (vDiffUV.x > vDomainRange2.x / 30)
                {
                    vDiffUV *= vDomainRange2.x / 30 / vDiffUV.x;
                }

                if (vDiffUV.y > vDomainRange2.y / 30)
                {
                    vDiffUV *= vDomainRange2.y / 30 / vDiffUV.y;
                }

                IwVector2d vUVGuess = vGuessUV + vDiffUV * dTGuess;

                if (!m_vUVDomain.ContainsPoint2d(vUVGuess, 1e-12))
                {
                    dTGuess = m_vUVDomain.ClipLine2d(vGuessUV, vDiffUV, 1.0);
                    vUVGuess = vGuessUV + vDiffUV * dTGuess;
                }

                vUVGuess = m_vUVDomain.ClampPoint2d(vUVGuess);

                IwVector3d vGuess = new IwVector3d();
                m_cpSurface.EvaluateNormal(vUVGuess, true, true, out vGuess);

                if (m_bPerspective)
                {
                    IwVector3d vPt = new IwVector3d();
                    m_cpSurface.EvaluatePoint(vUVGuess, out vPt);
                    vSilVec = vPt - m_vEye;
                }

                double dFGuess = vSilVec.Dot(vGuess);

                if (Math.Abs(dFGuess) < 1e-12)
                {
                    rbFoundAnswer = true;
                    rUVFound = vUVGuess;
                    return;
                }

                // After 100 iterations, or when the samples collapse together, the latest guess is
                // accepted only if its residual is within 1e-6.
                if (iTemp > 100 || Math.Abs(dTEnd - dTNew) < 1e-12)
                {
                    if (Math.Abs(dFGuess) < 1e-6)
                    {
                        rbFoundAnswer = true;
                        rUVFound = vUVGuess;
                        return;
                    }
                    break;
                }

                // The oldest sample is discarded and the new guess becomes the third, so the three
                // samples always move forward together.
                dTStart = dTEnd;
                dTEnd = dTNew;
                dTNew = dTGuess;
                dFStart = dF1;
                dF1 = dF2;
                dF2 = dFGuess;
            }

            rbFoundAnswer = false;
            return;
        }

        /// <summary>
        /// Computes a silhouette curve's intersection with a boundary curve.
        /// </summary>
        /// <param name="crBoundaryCurve">boundary curve, 2D in surface parameter space.</param>
        /// <param name="crInterval">interval on boundary curve to search</param>
        /// <param name="lSide">values, -1, 0, 1, coded into the solution information to track which surface boundary was intersected.</param>
        /// <param name="eSurfParam">Coded into solution information identifying which boundary curve was intersected with the silhouette curve</param>
        /// <param name="rSolutions">Array of found answers stored as solution array</param>
        public override void FindSolutionsOnBoundaryCurve(
            IwCurve crBoundaryCurve,
            IwExtent1d crInterval,
            int lSide,
            IwSrfParamType eSurfParam,
            IwSolutionArray rSolutions)
        {
            IwCurvePropertyType eType = IwCurvePropertyType.SilhouetteVector;
            if (m_bPerspective)
            {
                eType = IwCurvePropertyType.SilhouettePoint;
            }

            // Boundary crossings are found by the curve's own property analysis, as a point
            // property in perspective mode and a vector property otherwise.
            crBoundaryCurve.GlobalPropertyAnalysis(crInterval, eType, 0.0, m_vEye, m_d3DApproximationTol, rSolutions);
        }

        public override bool BranchMayContainAnswers(int tree0Node, int tree1Node, int tree2Node)
        {
            int cNode = tree0Node;

            if (m_apTrees[0].GetNodeAuxDataType(cNode) == IwAuxDataType.BezierSurface)
            {
                IwSurfaceCacheRef surf_cache = m_apTrees[0].OwningTree as IwSurfaceCacheRef;
                IwPatchRef patch = surf_cache.GetNodePatch(cNode);
                IwAssert.NotNull(patch);

                IwPolarBox box;
                if (!m_bPerspective)
                {
                    box = patch.GetPolarBox(cNode, surf_cache);

                    // In orthographic mode a patch can hold a silhouette only if its range of
                    // normals contains a direction perpendicular to the eye vector.
                    if (box.HasPerpendicularToVector(m_vEye))
                    {
                        return true;
                    }

                    return false;
                }
                else
                {
                    IwVector3d[] aVecs = new IwVector3d[8];
                    // In perspective mode the eye-to-patch directions are bounded from the eight
                    // corners of the patch box, skipping corners at the eye.
                    patch.GetPseudoBox(cNode, surf_cache).CalcCorners(aVecs);

                    IwPolarBox pbEye = new IwPolarBox();
                    for (int i = 0; i < 8; ++i)
                    {
                        IwVector3d vDiff = m_vEye - aVecs[i];
                        if (vDiff.LengthSquared() > 1e-12)
                        {
                            pbEye.AddVector3d(vDiff);
                        }
                    }

                    IwPolarBox pbCross = new IwPolarBox();
                    IwPolarBox pbTmp = new IwPolarBox();

                    box = patch.GetPolarBox(cNode, surf_cache);
                    box.Cross(pbEye, ref pbCross);
                    pbCross.Cross(patch.GetPolarBox(cNode, surf_cache), ref pbTmp);
                    // If the combined normal and eye-direction cone is disjoint from the eye cone,
                    // no normal in the patch can be perpendicular to its sightline, so the branch
                    // is pruned.
                    if (pbTmp.AreDisjoint(pbEye))
                    {
                        return false;
                    }

                    return true;
                }
            }

            // Nodes that are not Bezier patches are always kept, since they cannot be tested.
            return true;
        }

        public override bool DoesPointLieOnCurve(IwVector2d rUV, bool bRefinePoint)
        {

            IwVector3d vSVXvSUNormal = new IwVector3d();
            m_cpSurface.EvaluateNormal(rUV, true, true, out vSVXvSUNormal);

            IwVector3d vEye = new IwVector3d();
            IwTracePnt SurfInitialTracePoint, SurfNewPoint;
            bool bFound;
            IwVector2d vNewUV;
            if (m_bPerspective)
            {
                IwVector3d vPt = new IwVector3d();
                m_cpSurface.EvaluatePoint(rUV, out vPt);
                vEye = vPt - m_vEye;
                vEye.Unitize();
            }
            else
            {
                vEye = m_vEye;
            }

            if (!bRefinePoint)
            {
                // Without refinement the point passes when the unit sightline and the normal are
                // within 1e-6 of perpendicular.
                if (Math.Abs(vEye.Dot(vSVXvSUNormal)) < 1e-06)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            SurfInitialTracePoint = new IwTracePnt();
            SurfNewPoint = new IwTracePnt();
            bFound = false;
            vNewUV = new IwVector2d();

            IwSurfaceSilhouette siltracer = this;

            siltracer.LocalPointSolve(SurfInitialTracePoint, rUV, SurfNewPoint,
                out bFound, ref vNewUV);
            if (bFound == true)
            {
                IwVector3d vSVXvSUNormalAtSol = new IwVector3d();
                m_cpSurface.EvaluateNormal(vNewUV, true, true, out vSVXvSUNormalAtSol);

                if (m_bPerspective)
                {
                    IwVector3d vPt = new IwVector3d();
                    m_cpSurface.EvaluatePoint(vNewUV, out vPt);
                    // The refined parameter replaces the input only when its residual is smaller;
                    // the result is true whenever the local solve succeeds, even if rUV is kept.
                    if (Math.Abs((vPt - m_vEye).Dot(vSVXvSUNormalAtSol)) < Math.Abs(vEye.Dot(vSVXvSUNormal)))
                    {
                        rUV = vNewUV;
                    }
                }
                else
                {
                    if (Math.Abs(vEye.Dot(vSVXvSUNormalAtSol)) < Math.Abs(vEye.Dot(vSVXvSUNormal)))
                    {
                        rUV = vNewUV;
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        // Members
        bool m_bPerspective;
        IwVector3d m_vEye;
    }
}
