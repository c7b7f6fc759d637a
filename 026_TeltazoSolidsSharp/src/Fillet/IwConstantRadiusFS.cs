using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// Constant-radius blend solver: each face surface is offset by its radius toward the blend
    /// side, and the solver drives the two offset points together so the meeting point is the
    /// centre of the rolling ball.
    /// </summary>
    public class IwConstantRadiusFS : IwFilletSolver
    {
        // stored
        public double[] m_dFilletRadii = new double[2];

        // constructor for face-face fillets, or glossed fillets. Inputs are the tolerances, the radius
        // of the fillet, optionally a second radius for variable fillets, and the edgeuse for which the fillet
        // is being asked to be computed.
        // If the input edgeuse is the return edgeuse of a face-face ribbon intersection, then
        // the fillet to be computed is the one that is unglossed.
        // If the input edgeuse is one side of the logical edge resulting from a face-face ribbon intersection,
        // then the fillet to be computed is the gloss.
        public IwConstantRadiusFS(double dApproximationTol, double dAngleTolerance, double dTangencyTolerance, double dFilletRadius,
                                    IwEdgeuse pEdgeuse, double? pdOptSecondRadius)
            : base(dApproximationTol, dAngleTolerance, dTangencyTolerance)
        {
            // null is bad
            if (pEdgeuse == null) { IwAssert.Message(Locale.GetText("pEdgeuse==NULL")); return; }

            // set up internal surfaces and orientations
            m_dFilletRadii[0] = dFilletRadius;
            // Both radii default to the first one, so without a second radius the blend is
            // symmetric.
            m_dFilletRadii[1] = dFilletRadius;
            if (pdOptSecondRadius.HasValue)
            {
                m_dFilletRadii[1] = pdOptSecondRadius.Value;
            }
            m_pEdgeuses[0] = pEdgeuse;
            // Slot 1 is the radial partner, so the two slots always hold the two faces that share
            // this edge.
            m_pEdgeuses[1] = pEdgeuse.Radial;

            // compute normals and binormal tangents for these two edgeuses
            IwVector3d vNormalFace0, vNormalFace1, vBinormal0, vBinormal1, vBinormalFace0, vBinormalFace1, vTangent;
            vNormalFace0 = new IwVector3d();
            vNormalFace1 = new IwVector3d();
            vBinormal0 = new IwVector3d();
            vBinormal1 = new IwVector3d();
            vBinormalFace0 = new IwVector3d();
            vBinormalFace1 = new IwVector3d();
            vTangent = new IwVector3d();

            IwEdge pEdge = m_pEdgeuses[0].Edge;
            // Both edgeuses are evaluated at the parameter midpoint of the shared edge, so the
            // orientation test uses a single representative point.
            m_pEdgeuses[0].EvaluateBinormal(pEdge.Interval.Evaluate(0.5), false, out vNormalFace0, out vBinormalFace0, out vTangent, out vBinormal0);
            m_pEdgeuses[1].EvaluateBinormal(pEdge.Interval.Evaluate(0.5), false, out vNormalFace1, out vBinormalFace1, out vTangent, out vBinormal1);
            // A reversed faceuse flips its binormal so that it agrees with the face's material
            // side before the dot products below.
            if (m_pEdgeuses[0].Loopuse.Faceuse.Orientation == IwOrientationType.OppositeOrientation)
            {
                vBinormal0 = -vBinormal0;
            }
            if (m_pEdgeuses[1].Loopuse.Faceuse.Orientation == IwOrientationType.OppositeOrientation)
            {
                vBinormal1 = -vBinormal1;
            }

            // orientation defaults
            m_dOrientations[0] = 1.0;
            m_dOrientations[1] = 1.0;

            // compare the binormals of the internally facing faces, since that's how the "in" from
            // FindNextTangentJac is computed...
            double dDotOrientation0 = vBinormalFace1.Dot(vBinormal0);
            // Each side's binormal is compared with the other face's in-face binormal. A near-zero
            // dot product means the faces are tangent there, and the offset would fall back onto
            // the original surface, so both edgeuses are cleared and no blend is set up.
            if (Math.Abs(dDotOrientation0) < 1e-6)
            {
                // In this case, the new offsetted surface would lie on top of the original surface, which
                // is nonsensical.  So we terminate with no submodels.
                m_pEdgeuses[0] = null;
                m_pEdgeuses[1] = null;
                IwAssert.Message(Locale.GetText("pEdgeuse==NULL")); return;
            }
            else if (dDotOrientation0 < 0)
            {
                // A negative dot product means the blend side lies against this face's normal, so
                // its offset direction is reversed.
                m_dOrientations[0] = -1.0;
            }
            double dDotOrientation1 = vBinormalFace0.Dot(vBinormal1);
            if (Math.Abs(dDotOrientation1) < 1e-6)
            {
                m_pEdgeuses[0] = null;
                m_pEdgeuses[1] = null;
                IwAssert.Message(Locale.GetText("pEdgeuse==NULL")); return;
            }
            else if (dDotOrientation1 < 0)
            {
                m_dOrientations[1] = -1.0;
            }

            // set up the offset surface for each side
            IwSurface crSurface1 = m_pEdgeuses[0].Loopuse.Faceuse.Face.Surface;
            IwSurface crSurface2 = m_pEdgeuses[1].Loopuse.Faceuse.Face.Surface;
            // The signed offset distance is radius times orientation. For example, radius 2 with
            // orientation -1 offsets by -2, that is, against the normal.
            m_pSurfaces[0] = new IwOffsetSurface(m_dFilletRadii[0] * m_dOrientations[0], crSurface1, false);
            m_pSurfaces[1] = new IwOffsetSurface(m_dFilletRadii[1] * m_dOrientations[1], crSurface2, false);
            // Extension is allowed so the solver may step a little past the face's natural domain
            // near its boundaries.
            m_pSurfaces[0].SetAllowExtension(true);
            m_pSurfaces[1].SetAllowExtension(true);
        }

        // constructor for sphere ribbons
        public IwConstantRadiusFS(double dApproximationTol, double dAngleTolerance, double dTangencyTolerance,
                                    double dOffsetRadiusSurface1, double dOffsetRadiusSurface2, IwSurface crSurface1, IwSurface crSurface2,
                                    bool bOrientationSurface1, bool bOrientationSurface2)
       : base(dApproximationTol, dAngleTolerance, dTangencyTolerance)
        {
            // set up internal surfaces and orientations
            m_dFilletRadii[0] = dOffsetRadiusSurface1;
            m_dFilletRadii[1] = dOffsetRadiusSurface2;
            m_dOrientations[0] = 1.0;
            // Here a false flag means offsetting against the surface normal.
            if (!bOrientationSurface1) m_dOrientations[0] = -1.0;
            m_dOrientations[1] = 1.0;
            if (!bOrientationSurface2) m_dOrientations[1] = -1.0;
            m_pSurfaces[0] = new IwOffsetSurface(m_dFilletRadii[0] * m_dOrientations[0], crSurface1, false);
            m_pSurfaces[1] = new IwOffsetSurface(m_dFilletRadii[1] * m_dOrientations[1], crSurface2, false);
            m_pSurfaces[0].SetAllowExtension(true);
            m_pSurfaces[1].SetAllowExtension(true);
        }

        // stateful methods...

        // analytic flag
        public override bool CanMakeAnalyticFlag { get => true; }

        // jacobian size
        public override int GetJacobianSize()
        {
            // Two uv parameters on each of the two offset surfaces.
            return (2 + 2);
        }

        // return name
        public override void GetName(string pcMyName)
        {
            // Only the local copy of the parameter is assigned, so the caller's string is left
            // unchanged.
            pcMyName = Locale.GetText("IwConstantRadiusFS");
        }

        // return fillet radius
        public double GetFilletRadius(int lIndex)
        {
            return m_dFilletRadii[lIndex];
        }

        // return type
        public override IwFilletSolverType SolverType { get => IwFilletSolverType.ConstantRadius; }

        // load jacobian
        public override void LoadJacobian(ref int rlNumEquations, ref int rlNumParameters, int lRailIndex,
                                          IwSurface rpSurface1, ref int rlSurf1Offset, IwSurface rpSurface2, ref int rlSurf2Offset,
                                          IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            // we don't even try...
            rbFoundAnswer = false;

            // set the correct surface patches for this situation
            m_pSurfaces[0].SetOffsetDistance(m_dFilletRadii[0] * m_dOrientations[0]);
            // The offset distances are reset on every call because they can change between calls,
            // for example in SetupOffsetValues.
            m_pSurfaces[1].SetOffsetDistance(m_dFilletRadii[1] * m_dOrientations[1]);

            // get the surface patch parameters
            int lLoadStart = rlNumParameters;
            // By default this side's uv pair takes two new unknowns at the end of the parameter
            // vector. If the rail's surface already has columns, those are reused and the count is
            // taken back.
            rlNumParameters += 2;
            if (lRailIndex == 0)
            {
                if (rpSurface1 != null)
                {
                    // Surfaces match on their base surface, not on the offset object, so a shared
                    // face never gets two separate uv pairs.
                    if (((IwOffsetSurface)rpSurface1).BaseSurface == m_pSurfaces[0].BaseSurface)
                    {
                        lLoadStart = rlSurf1Offset;
                        rlNumParameters -= 2;
                    }
                }
            }
            else if (lRailIndex == 1 && rpSurface2 != null)
            {
                if (((IwOffsetSurface)rpSurface2).BaseSurface == m_pSurfaces[0].BaseSurface)
                {
                    lLoadStart = rlSurf2Offset;
                    rlNumParameters -= 2;
                }
            }
            IwVector3d vPoint1, vDu1, vDv1;
            vPoint1 = new IwVector3d();
            vDu1 = new IwVector3d();
            vDv1 = new IwVector3d();
            IwVector2d vUV1 = new IwVector2d(crX[lLoadStart], crX[lLoadStart + 1]);
            m_pSurfaces[0].Evaluate1stDerivatives(vUV1, true, true, out vPoint1, out vDu1, out vDv1);

            // The second surface's uv pair follows the same reuse-or-append rule, with the rail
            // roles swapped.
            int lOtherLoadStart = rlNumParameters;
            rlNumParameters += 2;
            if (lRailIndex == 1)
            {
                // it's possible the start of the jacobian has already been set
                if (rpSurface1 != null)
                {
                    if (((IwOffsetSurface)rpSurface1).BaseSurface == m_pSurfaces[1].BaseSurface)
                    {
                        lOtherLoadStart = rlSurf1Offset;
                        rlNumParameters -= 2;
                    }
                }
            }
            else if (lRailIndex == 0 && rpSurface2 != null)
            {
                if (((IwOffsetSurface)rpSurface2).BaseSurface == m_pSurfaces[1].BaseSurface)
                {
                    lOtherLoadStart = rlSurf2Offset;
                    rlNumParameters -= 2;
                }
            }

            // reset these variables if they weren't already set by this point
            if (lRailIndex == 0 && rpSurface1 == null)
            {
                rlSurf1Offset = lLoadStart;
            }
            if (lRailIndex == 0 && rpSurface2 == null)
            {
                rlSurf2Offset = lOtherLoadStart;
            }
            if (lRailIndex == 1 && rpSurface1 == null)
            {
                rlSurf2Offset = lLoadStart;
            }
            if (lRailIndex == 1 && rpSurface2 == null)
            {
                rlSurf1Offset = lOtherLoadStart;
            }

            // look at the second point...
            IwVector3d vPoint2, vDu2, vDv2;
            vPoint2 = new IwVector3d();
            vDu2 = new IwVector3d();
            vDv2 = new IwVector3d();
            IwVector2d vUV2 = new IwVector2d(crX[lOtherLoadStart], crX[lOtherLoadStart + 1]);
            m_pSurfaces[1].Evaluate1stDerivatives(vUV2, true, true, out vPoint2, out vDu2, out vDv2);

            // check magnitudes
            double dMagDU1 = vDu1.LengthSquared(), dMagDV1 = vDv1.LengthSquared();
            double dMagDU2 = vDu2.LengthSquared(), dMagDV2 = vDv2.LengthSquared();

            // this can happen when normals are compared when one of the points is at a pole
            if (dMagDU1 < 1e-24 ||
                dMagDV1 < 1e-24 ||
                dMagDU2 < 1e-24 ||
                dMagDV2 < 1e-24)
            {
                IwAssert.Message(Locale.GetText("Prof - Derivative of point far out too small"));
            }

            // There are three equations: the x, y and z parts of P1(u1,v1) - P2(u2,v2) = 0. Their
            // rows are dP1 in the first pair of columns and -dP2 in the second.
            IwVector3d vDiff = vPoint1 - vPoint2;
            if (pOptJacobian != null)
            {
                int lCurRow = rlNumEquations;
                pOptJacobian[lCurRow, lLoadStart] = vDu1.x; pOptJacobian[lCurRow, lLoadStart + 1] = vDv1.x;
                pOptJacobian[lCurRow, lOtherLoadStart] = -vDu2.x; pOptJacobian[lCurRow, lOtherLoadStart + 1] = -vDv2.x;
                lCurRow++;

                pOptJacobian[lCurRow, lLoadStart] = vDu1.y; pOptJacobian[lCurRow, lLoadStart + 1] = vDv1.y;
                pOptJacobian[lCurRow, lOtherLoadStart] = -vDu2.y; pOptJacobian[lCurRow, lOtherLoadStart + 1] = -vDv2.y;
                lCurRow++;

                pOptJacobian[lCurRow, lLoadStart] = vDu1.z; pOptJacobian[lCurRow, lLoadStart + 1] = vDv1.z;
                pOptJacobian[lCurRow, lOtherLoadStart] = -vDu2.z; pOptJacobian[lCurRow, lOtherLoadStart + 1] = -vDv2.z;
            }
            rF[rlNumEquations++] = vDiff.x;
            rF[rlNumEquations++] = vDiff.y;
            rF[rlNumEquations++] = vDiff.z;
            // The tolerance grows with the point's size. For example, a largest coordinate of 999
            // gives a tolerance of 1000 times ConversionTol.
            double dTol = ConversionTol * (1.0 + vPoint1.MaxDimension);
            if (Math.Abs(vDiff.x) < dTol)
            {
                if (Math.Abs(vDiff.y) < dTol)
                {
                    if (Math.Abs(vDiff.z) < dTol)
                    {
                        rbFoundAnswer = true;
                    }
                }
            }
        }

        // load initial values
        public override void LoadInitialValues(int rlNumVariables, int lRailIndex, IwSurface crSurface1, int lSurface1Index,
                                       ref IwSurface rpSurface2, ref int rlSurface2Index,
                                       IwExtentNd rIntervals, IwTArray<bool> rPeriodicities, IwTArray<double> rGuessT)
        {
            // if a surface has already been loaded, we can't do any better
            if (rpSurface2 != null) return;

            // compute parameter on surface1 that's closest to the trimcurve, or if not, the guess...
            IwVector3d vPoint = new IwVector3d();
            IwVector2d vUV = new IwVector2d();
            vUV[0] = rGuessT[lSurface1Index];
            vUV[1] = rGuessT[lSurface1Index + 1];
            crSurface1.EvaluatePoint(vUV, out vPoint);

            // The co-surface is the other side from the rail: rail 0 loads surface 1, and rail 1
            // loads surface 0.
            int lSurf2Loading = 1 - lRailIndex;
            rpSurface2 = m_pSurfaces[lSurf2Loading];

            IwVector3d vGuessPoint = new IwVector3d();
            // try for a good first guess
            IwSolutionArray pAllSolutions = new IwSolutionArray(16);
            bool bGotGuess = false;
            if (m_pEdgeuses[lSurf2Loading] != null)
            {
                if (m_pEdgeuses[lSurf2Loading].UVTrimCurve != null)
                {
                    IwCurve pCurve = m_pEdgeuses[lSurf2Loading].Edge.Curve;
                    IwExtent1d pInterval = m_pEdgeuses[lSurf2Loading].Edge.Interval;
                    // get solutions
                    pCurve.GlobalPointSolve(pInterval, IwSolverOperationType.Minimize, vPoint, m_dApproximationTol,
                            null, null, IwSolutionRequestedType.Single, pAllSolutions);
                    if (pAllSolutions.Size != 1) { IwAssert.Fails(); }

                    // record it, and if pertinent record its uv value
                    IwSolution pSolution = pAllSolutions[0];
                    double dKnot = pSolution.m_vStart[0];
                    // On a closed curve the nearest point can sit on the seam, so it is dropped
                    // along the inward vector of surface 1 to pick the right side.
                    if (pCurve.IsClosed(pInterval))
                    {
                        IwVector3d vBase = new IwVector3d();
                        pCurve.EvaluatePoint(dKnot, out vBase);
                        IwVector3d vIn = new IwVector3d();
                        crSurface1.ComputeInwardVector(vUV, out vIn);
                        double dUT = 0.0, dKnotOut = 0.0;
                        bool bOut;
                        pCurve.DropPoint(pInterval, vBase, vIn, m_dApproximationTol, null, out bOut, out dKnotOut, out dUT);
                        if (bOut) dKnot = dKnotOut;
                    }

                    m_pEdgeuses[lSurf2Loading].UVTrimCurve.EvaluatePoint(dKnot, out vGuessPoint);
                    bGotGuess = true;
                }
            }

            IwSurface pBaseSurface = ((IwOffsetSurface)rpSurface2).BaseSurface;
            if (bGotGuess)
            {
                IwVector3d d01 = new IwVector3d(); IwVector3d d10 = new IwVector3d();
                IwVector3d[,] ppDerivatives = new IwVector3d[2,2];
                // The trim curve's x and y are taken as base-surface u and v.
                IwVector2d vBaseGuess = new IwVector2d(vGuessPoint.x, vGuessPoint.y);
                pBaseSurface.Evaluate(vBaseGuess, 1, 1,
                                      true, true, true, ppDerivatives);
                { d10 = ppDerivatives[1,0]; d01 = ppDerivatives[0,1]; };
                double dAngleR;
                d10.AngleBetweenInRadians(d01, out dAngleR);
                double dAngle = IwMath.RadiansToDegrees(dAngleR);
                // hard coded nono's
                if (dAngle < 5.0 || dAngle > 175.0) bGotGuess = false;
                if (d10.MaxDimension > 10000.0 * d01.MaxDimension ||
                    d01.MaxDimension > 10000.0 * d10.MaxDimension) bGotGuess = false;
            }

            // if hell or high water hasn't broken loose yet, let's try yet another way to find a good starting point
            if (!bGotGuess)
            {
                // Fallback: the global closest point on the offset co-surface over its whole
                // natural domain.
                rpSurface2.GlobalPointSolve(rpSurface2.NaturalUVDomain, IwSolverOperationType.Minimize, vPoint, 1e-24, null,
                                            IwSolutionRequestedType.Single, pAllSolutions);

                // make sure we got the answer
                if (pAllSolutions.Size != 1) { IwAssert.Fails(); }

                // save the solution's u-value as a possible guess at the cosurface u
                IwSolution pSolution = pAllSolutions[0];
                vGuessPoint.x = pSolution.m_vStart[0];
                pSolution = pAllSolutions[0];
                vGuessPoint.y = pSolution.m_vStart[1];
            }

            // setup interval. This really only happens for A-B surface fillets where
            //   maybe part of the intersection didn't sweep the entire natural domain, so
            //   expansion is done of the domain
            IwExtent2d pVisitedDomain = pBaseSurface.NaturalUVDomain;
            IwVector2d vDiagonal = pVisitedDomain.DiagonalVector;
            vDiagonal = m_dSurfaceExtensionFactor * vDiagonal;

            // The co-surface's uv bounds are the base domain grown on each side by
            // m_dSurfaceExtensionFactor times its diagonal. They go into the slots right after the
            // current guesses, where this pair is about to be appended.
            rIntervals[rGuessT.Size] = new IwExtent1d(pVisitedDomain.Min.x - vDiagonal.x, pVisitedDomain.Max.x + vDiagonal.x);
            rIntervals[rGuessT.Size + 1] = new IwExtent1d(pVisitedDomain.Min.y - vDiagonal.y, pVisitedDomain.Max.y + vDiagonal.y);
            rPeriodicities.Add(false);
            rPeriodicities.Add(false);

            // local solve
            rlSurface2Index = rGuessT.Size;
            IwSolution vLocalSolution = new IwSolution();
            IwVector2d vLocalGuess = new IwVector2d(vGuessPoint.x, vGuessPoint.y);
            bool bResult;

            // solve the local problem
            rpSurface2.LocalPointSolve(pVisitedDomain, IwSolverOperationType.Minimize, vPoint, vLocalGuess, out bResult, ref vLocalSolution);
            if (bResult)
            {
                // if it looks like it's working... go with it
                if (vLocalSolution.m_vStart.m_dSolutionValue < Math.Abs(m_dFilletRadii[0]) + Math.Abs(m_dFilletRadii[1]))
                {
                    vGuessPoint.x = vLocalSolution.m_vStart[0];
                    vGuessPoint.y = vLocalSolution.m_vStart[1];
                }
            }
            else
            {
                // try the global solver on the base surface instead
                pBaseSurface.GlobalPointSolve(pBaseSurface.NaturalUVDomain, IwSolverOperationType.Minimize, vPoint, 1e-24, null,
                                              IwSolutionRequestedType.Single, pAllSolutions);

                // save the solution's u-value as a possible guess at the cosurface u
                if (pAllSolutions.Size == 1)
                {
                    IwSolution pSolution = pAllSolutions[0];
                    vGuessPoint.x = pSolution.m_vStart[0];
                    pSolution = pAllSolutions[0];
                    vGuessPoint.y = pSolution.m_vStart[1];
                }
            }

            // Exactly two values are appended, and they match rlSurface2Index and the two
            // intervals added above.
            rGuessT.Add(vGuessPoint.x);
            rGuessT.Add(vGuessPoint.y);
        }

        // see if offset radii can change
        public override bool OffsetRadiiCanChange() { return false; }

        public override void SetupOffsetValues(IwTsectPnt rTsectPnt, out double pOffsetDist)
        {
            // Only the first radius is reported as the offset distance.
            pOffsetDist = m_dFilletRadii[0];
            m_pSurfaces[0].SetOffsetDistance(m_dFilletRadii[0] * m_dOrientations[0]);
            m_pSurfaces[1].SetOffsetDistance(m_dFilletRadii[1] * m_dOrientations[1]);
        }

        //can surface offsets change
        public override bool SurfaceOffsetsCanChange() { return false; }
    }
}
