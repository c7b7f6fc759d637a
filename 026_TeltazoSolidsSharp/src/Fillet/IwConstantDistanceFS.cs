/*
 * Solves for a constant-distance fillet between two faces, where the two contact points must lie a
 * fixed chord length apart. Each face is wrapped in an offset surface. The normal orientation
 * signs come either from both faces' binormals along an edge or from two caller flags.
 * LoadInitialValues appends a UV guess for the second surface and a travel-distance unknown, and
 * LoadJacobian evaluates four residuals and their derivatives in those unknowns. The offset
 * distance on m_pSurfaces is shared mutable state that LoadJacobian, LoadInitialValues and
 * SetupOffsetValues each overwrite.
 */
using System;
using System.Linq;

using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Fillet;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.Fillet
{
	/// <summary>
	/// IwConstantDistanceFS initial approximation of constant distance fillet.
	/// </summary>
	public class IwConstantDistanceFS : IwFilletSolver
	{
		/// <summary>
		/// Required chord length between the two contact points; it also scales the initial travel
		/// guess, the travel bound and the divergence test.
		/// </summary>
		private double m_dDistance;

		/// <summary>
		/// Builds the solver from an edge: slot 0 holds the given edgeuse and slot 1 its radial
		/// partner on the adjacent face. The sign for face 0 is the sign of face 1's fillet normal
		/// dotted with face 0's binormal, and likewise the other way round. If either dot product
		/// is nearly zero the faces count as tangent: both edgeuses are cleared and no offset
		/// surfaces are created.
		/// </summary>
		public IwConstantDistanceFS(double dApproximationTol, double dAngleTolerance, double dTangencyTolerance, double dDistance, IwEdgeuse pEdgeuse): 
	     base(dApproximationTol,dAngleTolerance,dTangencyTolerance) 
	    {
		    m_dDistance = dDistance;

		    IwAssert.IsTrue(pEdgeuse != null);
    
		    m_pEdgeuses[0] = pEdgeuse;
		    m_pEdgeuses[1] = pEdgeuse.Radial;

		    IwVector3d aFace1AbsNormal = new  IwVector3d();
		    IwVector3d aFace1FilletNormal = new  IwVector3d();
		    IwVector3d bFace2AbsNormal = new  IwVector3d();
		    IwVector3d bFace2FilletNormal = new  IwVector3d();
		    IwVector3d dTangent = new  IwVector3d();
		    IwVector3d dFace1Binormal = new  IwVector3d();
		    IwVector3d dFace2Binormal = new  IwVector3d();

		    IwEdge pEdge = m_pEdgeuses[0].Edge;
		    // Both edgeuses are evaluated at the same edge parameter, so the two binormals
		    // describe the faces at one point; dTangent is overwritten by the second call.
		    m_pEdgeuses[0].EvaluateBinormal(pEdge.Interval.Evaluate(0.5), false, 
			    out aFace1AbsNormal, out aFace1FilletNormal, out dTangent, out dFace1Binormal);
		    m_pEdgeuses[1].EvaluateBinormal(pEdge.Interval.Evaluate(0.5), false, 
			    out bFace2AbsNormal, out bFace2FilletNormal, out dTangent, out dFace2Binormal);

		    // A binormal is negated for a face used opposite to its surface, so the dot-product
		    // tests below see it relative to the face rather than the raw surface.
		    if (m_pEdgeuses[0].Loopuse.Faceuse.Orientation == IwOrientationType.OppositeOrientation)
			    dFace1Binormal = -dFace1Binormal;

		    if (m_pEdgeuses[1].Loopuse.Faceuse.Orientation == IwOrientationType.OppositeOrientation)
			    dFace2Binormal = -dFace2Binormal;

		    m_dOrientations[0] = 1.0;
		    m_dOrientations[1] = 1.0;

		    // Below 1.0e-6 the binormal lies almost in the other face's fillet-normal-free plane,
		    // which is treated as tangent faces and abandons construction.
		    double dCross = bFace2FilletNormal.Dot(dFace1Binormal);
		    if (System.Math.Abs(dCross) < 1.0e-6)
		    {
			    m_pEdgeuses[0] = null;
			    m_pEdgeuses[1] = null;

                IwAssert.Message("Error : IwConstantDistanceFS::IwConstantDistanceFS() - Faces are Tangent");
			    return;
		    }
		    else if (dCross < 0)
		    {
			    m_dOrientations[0] = -1.0;
		    }

		    dCross = aFace1FilletNormal.Dot(dFace2Binormal);
		    if (System.Math.Abs(dCross) < 1.0e-6)
		    {
			    m_pEdgeuses[0] = null;
			    m_pEdgeuses[1] = null;

                IwAssert.Message("Error : IwConstantDistanceFS::IwConstantDistanceFS() - Faces are Tangent");
			    return;
		    }
		    else if (dCross < 0)
		    {
			    m_dOrientations[1] = -1.0;
		    }

		    IwSurface pSurface1 = m_pEdgeuses[0].Loopuse.Faceuse.Face.Surface;
		    IwSurface pSurface2 = m_pEdgeuses[1].Loopuse.Faceuse.Face.Surface;

		    // We choose the travel distance to be equal in both directions.
		    double dTravel1 = m_dDistance * IwMath.Sqrt(2.0) / 2.0;

		    // Example of the √2/2 travel: d = 2 gives travel ≈ 1.414. For two perpendicular
		    // planes, contact points 1.414 from the corner line on each face are 1.414·√2 = 2
		    // apart.
		    m_pSurfaces[0] = new IwOffsetSurface(dTravel1 * m_dOrientations[0], pSurface1, false);
		    m_pSurfaces[1] = new IwOffsetSurface(dTravel1 * m_dOrientations[1], pSurface2, false);

			// Extension is enabled because LoadInitialValues lets the UV search run past the
			// natural domain by m_dSurfaceExtensionFactor times its diagonal.
			m_pSurfaces[0].SetAllowExtension(true);
			m_pSurfaces[1].SetAllowExtension(true);
	    }
		
		/// <summary>
		/// Builds the solver from two bare surfaces with no edgeuses assigned here; a false flag
		/// reverses that surface's normal. The initial offset is the full distance rather than the
		/// d·√2/2 used by the edgeuse constructor, and LoadInitialValues resets it either way.
		/// </summary>
		public IwConstantDistanceFS(double dApproximationTol, double dAngleTolerance, double dTangencyTolerance, double dDistance, IwSurface crSurface1, IwSurface crSurface2, bool bOrientationSurface1, bool bOrientationSurface2) :
			base(dApproximationTol, dAngleTolerance, dTangencyTolerance) 
	    {
		    m_dDistance = dDistance;

		    m_dOrientations[0] = 1.0;
		    if (!bOrientationSurface1)
			    m_dOrientations[0] = -1.0;

		    m_dOrientations[1] = 1.0;
		    if (!bOrientationSurface2)
			    m_dOrientations[1] = -1.0;

		    m_pSurfaces[0] = new IwOffsetSurface((dDistance * m_dOrientations[0]), crSurface1, false);
		    m_pSurfaces[1] = new IwOffsetSurface(dDistance * m_dOrientations[1], crSurface2, false);

			m_pSurfaces[0].SetAllowExtension(true);
			m_pSurfaces[1].SetAllowExtension(true);
    	}

        public override bool CanMakeAnalyticFlag
        {
            get
            {
                return true;
            }
        }
        public double Distance
        {
            get
            {
                return m_dDistance;
            }
        }

        /// <summary>
        /// GetJacobianSize
        /// </summary>
        /// <returns></returns>
        public override int GetJacobianSize()
        {
            // 2 * 2 for the 'u' and 'v' of each surface,	 + 1 for the travel distance.
            return 5;
        }

        /// <summary>
        /// GetName
        /// </summary>
        /// <param name="pcMyName"></param>
        public override void GetName(string pcMyName) { pcMyName = "Fillet Solver: Const Dis";  }

        public override IwFilletSolverType SolverType
        {
            get
            {
                return IwFilletSolverType.ConstantDistance;
            }
        }

		/// <summary>
		/// LoadJacobian the core of the equations.
		/// </summary>
		/// <param name="rlNumEquations"></param>
		/// <param name="rlNumParameters"></param>
		/// <param name="lRailIndex"></param>
		/// <param name="rpSurface1"></param>
		/// <param name="rlSurf1Offset"></param>
		/// <param name="rpSurface2"></param>
		/// <param name="rlSurf2Offset"></param>
		/// <param name="crX"></param>
		/// <param name="rF"></param>
		/// <param name="pOptJacobian"></param>
		/// <param name="rbFoundAnswer"></param>
        public override void LoadJacobian(ref int rlNumEquations, ref int rlNumParameters, int lRailIndex, 
        IwSurface rpSurface1, ref int rlSurf1Offset, IwSurface rpSurface2, ref int rlSurf2Offset, 
           IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            rbFoundAnswer = false;

            // When the rail's current surface shares a base surface with m_pSurfaces[0], its
            // existing UV slots in crX are reused; otherwise two new slots are taken at
            // rlNumParameters. Example: rlNumParameters = 2, rail 0, rpSurface1 matching at offset
            // 0 and rpSurface2 matching nothing gives surface-1 slots 0–1 and surface-2 slots 2–3.
            // The travel is then read from crX[4], and rlNumParameters ends at 5.
            int lSurf1UIndex = rlNumParameters;
            if (lRailIndex == 0 && rpSurface1 != null && ((IwOffsetSurface)rpSurface1).BaseSurface == m_pSurfaces[0].BaseSurface)
                lSurf1UIndex = rlSurf1Offset;
            else if (lRailIndex == 1 && rpSurface2 != null && ((IwOffsetSurface)rpSurface2).BaseSurface == m_pSurfaces[0].BaseSurface)
                lSurf1UIndex = rlSurf2Offset;
            else
                rlNumParameters += 2;

            int lSurf2UIndex = rlNumParameters;
            // Same slot choice for surface 2, with the roles of rpSurface1 and rpSurface2 swapped
            // by rail index.
            if (lRailIndex == 1 && rpSurface1 != null && ((IwOffsetSurface)rpSurface1).BaseSurface == m_pSurfaces[1].BaseSurface)
                lSurf2UIndex = rlSurf1Offset;
            else if (lRailIndex == 0 && rpSurface2 != null && ((IwOffsetSurface)rpSurface2).BaseSurface == m_pSurfaces[1].BaseSurface)
                lSurf2UIndex = rlSurf2Offset;
            else
                rlNumParameters += 2;

            IwVector3d aPnt0, aPnt0TauU, aPnt0TauV, aPnt0TauUU, aPnt0TauUV, aPnt0TauVV;
            IwVector2d vUV1 = new IwVector2d(crX[lSurf1UIndex], crX[lSurf1UIndex + 1]);
			// The offset is zeroed so the evaluation yields the base surface point with its first
			// and second partials; the travel offset is reapplied near the end.
			m_pSurfaces[0].SetOffsetDistance(0.0);
            m_pSurfaces[0].Evaluate2ndDerivatives(vUV1, true, true,
                out aPnt0, out aPnt0TauU, out aPnt0TauV, out aPnt0TauUU, out aPnt0TauUV, out aPnt0TauVV);

            IwVector3d bPnt0, bPnt0TauU, bPnt0TauV, bPnt0TauUU, bPnt0TauUV, bPnt0TauVV;
            IwVector2d vUV2 = new IwVector2d(crX[lSurf2UIndex], crX[lSurf2UIndex + 1]);
			m_pSurfaces[1].SetOffsetDistance(0.0);
            m_pSurfaces[1].Evaluate2ndDerivatives(vUV2, true, true,
                out bPnt0, out bPnt0TauU, out bPnt0TauV, out bPnt0TauUU, out bPnt0TauUV, out bPnt0TauVV);

            // The travel unknown always follows the UV slots; incrementing rlNumParameters
            // consumes it, and lMax below points back at it.
            double dTravelDistance = crX[rlNumParameters];
            rlNumParameters++;

            double dLenSqAu = aPnt0TauU.LengthSquared();
            double dLenSqAv = aPnt0TauV.LengthSquared();
            double dLenSqBu = bPnt0TauU.LengthSquared();
            double dLenSqBv = bPnt0TauV.LengthSquared();

            // Partials with a squared length under 1.0e-24, or parallel partials, leave no defined
            // normal; these are asserted against, but evaluation continues.
            if (dLenSqAu < 1.0e-24 || dLenSqAv < 1.0e-24 ||
                dLenSqBu < 1.0e-24 || dLenSqBv < 1.0e-24)
            {
                IwAssert.Fails();
            }

            IwVector3d aTans = (aPnt0TauU * aPnt0TauV);
            IwVector3d bTans = (bPnt0TauU * bPnt0TauV);

            if (aTans.LengthSquared() < 1.0e-24)
                IwAssert.Fails();

            if (bTans.LengthSquared() < 1.0e-24)
                IwAssert.Fails();


            // These cross-product derivatives are passed to UnitizedDerivative to form the
            // derivatives of each unit normal that appear in the Jacobian's UV columns.
            IwVector3d aS0 = aPnt0TauU.DerivativeOfCrossProduct(aPnt0TauV, aPnt0TauUV, aPnt0TauUU);
            IwVector3d bS0 = aPnt0TauU.DerivativeOfCrossProduct(aPnt0TauV, aPnt0TauUU, aPnt0TauVV);

            IwVector3d aS1 = bPnt0TauU.DerivativeOfCrossProduct(bPnt0TauV, bPnt0TauUV, bPnt0TauUU);
            IwVector3d bS1 = bPnt0TauU.DerivativeOfCrossProduct(bPnt0TauV, bPnt0TauUU, bPnt0TauVV);

            // Each normal derivative carries its surface's orientation sign so it matches the
            // oriented unit normals computed just below.
            IwVector3d avNormal0 = m_dOrientations[0] * aTans.UnitizedDerivative(aS0);
            IwVector3d avNormal1 = m_dOrientations[0] * aTans.UnitizedDerivative(bS0);
            IwVector3d bvNormal0 = m_dOrientations[1] * bTans.UnitizedDerivative(aS1);
            IwVector3d bvNormal1 = m_dOrientations[1] * bTans.UnitizedDerivative(bS1);

            aTans *= m_dOrientations[0];
            aTans.Unitize();
            bTans *= m_dOrientations[1];
            bTans.Unitize();

            // The residual is base point A minus base point B, plus travel times the difference of
            // the oriented unit normals. It is zero exactly when moving each point by the travel
            // along its own normal reaches one common point.
            IwVector3d vDiff = aPnt0 - bPnt0;
            IwVector3d vF = vDiff + dTravelDistance * (aTans - bTans);

            double dTestX, dFst2;

            if (pOptJacobian != null)
            {
                // Take the derivative to get the jacobian.
                // Notice the convention of flipping the sign on the second object.
                int lIndex = rlNumEquations;
                // The travel-distance column is the index its parameter was read from.
                int lMax = rlNumParameters - 1;
                // Rows 0–2 are the x, y and z of that residual. Surface-1 columns take the partial
                // plus travel times the normal derivative, surface-2 columns take the negated
                // same, and the travel column is the normal difference.
                pOptJacobian[lIndex, lSurf1UIndex] = aPnt0TauU.x + dTravelDistance * avNormal0.x;
                pOptJacobian[lIndex, lSurf1UIndex + 1] = aPnt0TauV.x + dTravelDistance * avNormal1.x;
                pOptJacobian[lIndex, lSurf2UIndex] = -bPnt0TauU.x - dTravelDistance * bvNormal0.x;
                pOptJacobian[lIndex, lSurf2UIndex + 1] = -bPnt0TauV.x - dTravelDistance * bvNormal1.x;
                pOptJacobian[lIndex, lMax] = aTans.x - bTans.x;

                lIndex++;

                pOptJacobian[lIndex, lSurf1UIndex] = aPnt0TauU.y + dTravelDistance * avNormal0.y;
                pOptJacobian[lIndex, lSurf1UIndex + 1] = aPnt0TauV.y + dTravelDistance * avNormal1.y;
                pOptJacobian[lIndex, lSurf2UIndex] = -bPnt0TauU.y - dTravelDistance * bvNormal0.y;
                pOptJacobian[lIndex, lSurf2UIndex + 1] = -bPnt0TauV.y - dTravelDistance * bvNormal1.y;
                pOptJacobian[lIndex, lMax] = aTans.y - bTans.y;

                lIndex++;

                pOptJacobian[lIndex, lSurf1UIndex] = aPnt0TauU.z + dTravelDistance * avNormal0.z;
                pOptJacobian[lIndex, lSurf1UIndex + 1] = aPnt0TauV.z + dTravelDistance * avNormal1.z;
                pOptJacobian[lIndex, lSurf2UIndex] = -bPnt0TauU.z - dTravelDistance * bvNormal0.z;
                pOptJacobian[lIndex, lSurf2UIndex + 1] = -bPnt0TauV.z - dTravelDistance * bvNormal1.z;
                pOptJacobian[lIndex, lMax] = aTans.z - bTans.z;

                lIndex++;

                // Row 3 differentiates |A − B|² − d²; it has no travel term, so its travel column
                // is zero.
                pOptJacobian[lIndex, lSurf1UIndex] = 2.0 * vDiff.Dot(aPnt0TauU);
                pOptJacobian[lIndex, lSurf1UIndex + 1] = 2.0 * vDiff.Dot(aPnt0TauV);
                pOptJacobian[lIndex, lSurf2UIndex] = -2.0 * vDiff.Dot(bPnt0TauU);
                pOptJacobian[lIndex, lSurf2UIndex + 1] = -2.0 * vDiff.Dot(bPnt0TauV);
                pOptJacobian[lIndex, lMax] = 0.0;
            }

            rF[rlNumEquations++] = vF.x;
            rF[rlNumEquations++] = vF.y;
            rF[rlNumEquations++] = vF.z;

            // The fourth residual is the squared chord minus the squared target. Example: d = 1
            // with |A − B| = 1.2 gives 1.44 − 1 = 0.44.
            dTestX = vDiff.Dot(vDiff) - m_dDistance * m_dDistance;
            rF[rlNumEquations++] = dTestX;

            // Divergence guard: with d = 1, a squared chord of 102 gives dTestX = 101, and √101 ≈
            // 10.05 > 10. The method then returns with the residuals written but the offsets still
            // at the zero set above.
            if (IwMath.Sqrt(System.Math.Abs(dTestX)) > 10.0 * m_dDistance)
            {
                rbFoundAnswer = false;
                return;
            }

            // Move the surfaces by the update distance.
            m_pSurfaces[0].SetOffsetDistance(dTravelDistance * m_dOrientations[0]);
            m_pSurfaces[1].SetOffsetDistance(dTravelDistance * m_dOrientations[1]);

            // The acceptance bound grows with the magnitude of aPnt0's coordinates, so all four
            // residuals are judged relative to model size rather than absolutely.
            dFst2 = ConversionTol * (1.0 + aPnt0.MaxDimension);

            // Really close to the true value.
            if (System.Math.Abs(vF.x) < dFst2)
            if (System.Math.Abs(vF.y) < dFst2)
                if (System.Math.Abs(vF.z) < dFst2)
                    if (System.Math.Abs(dTestX) < dFst2)
                    {
                        rbFoundAnswer = true;
                    }
        }

        /// <summary>
        /// LoadInitialValues prepare for variable extensions.
        /// </summary>
        /// <param name="rlNumVariables"></param>
        /// <param name="lRailIndex"></param>
        /// <param name="crSurface1"></param>
        /// <param name="lSurface1Index"></param>
        /// <param name="rpSurface2"></param>
        /// <param name="rlSurface2Index"></param>
        /// <param name="rIntervals"></param>
        /// <param name="rPeriodicities"></param>
        /// <param name="rGuessT"></param>
        public override void LoadInitialValues(int rlNumVariables, int lRailIndex, IwSurface crSurface1,
            int lSurface1Index, ref IwSurface rpSurface2, ref int rlSurface2Index, IwExtentNd rIntervals,
            IwTArray<bool> rPeriodicities, IwTArray<double> rGuessT)
        {
            // Figure out 2nd surface.
            if (rpSurface2 == null)
            {
                // Surface 1 is evaluated at its guessed UV; the resulting 3D point is what the
                // other surface's UV guess is fitted to.
                IwVector3d vPnt0 = new IwVector3d();	// moved here for opt purposes.
                IwVector2d vUVOnSurface1 = new IwVector2d(rGuessT[lSurface1Index], rGuessT[lSurface1Index + 1]);
                crSurface1.EvaluatePoint(vUVOnSurface1, out vPnt0);

                // The surface to seed is the one not on this rail: rail 0 seeds surface 1, and
                // rail 1 seeds surface 0.
                int lSurfIndex = (1 - lRailIndex);
                rpSurface2 = m_pSurfaces[lSurfIndex];

                IwVector3d vTmp = new IwVector3d();
                IwSolutionArray aTestedPts = new IwSolutionArray(16);

                // Only do this if its already a constant distance fillet. Else skip.
                IwSurface pOffSurface = ((IwOffsetSurface)rpSurface2).BaseSurface;
                bool bFoundAnswer = false;

                // The edge-based guess needs that face's edgeuse and its UV trim curve. The 3D
                // point is projected onto the edge curve, and the curve parameter is mapped
                // through the trim curve into the face's UV.
                if (m_pEdgeuses[lSurfIndex] != null)
                {
                    if (m_pEdgeuses[lSurfIndex].UVTrimCurve != null)
                    {
                        IwCurve pCurve = m_pEdgeuses[lSurfIndex].Edge.Curve;
                        IwExtent1d irCurveInterval = m_pEdgeuses[lSurfIndex].Edge.Interval;
                        pCurve.GlobalPointSolve(irCurveInterval, IwSolverOperationType.Minimize,
						    vPnt0, m_dApproximationTol, null, null, IwSolutionRequestedType.Single,
						    aTestedPts);

                        // A single minimum is requested, so any other count is asserted against;
                        // element 0 is read regardless.
                        if (aTestedPts.Size != 1)
                            IwAssert.Fails();
                        IwSolution rSoln = aTestedPts[0];
                        double dCrvT = rSoln.m_vStart[0];

                        // Make sure the point is inside the curve domain..

                        if (pCurve.IsClosed(irCurveInterval))
                        {
                            // For a closed curve, the found point is dropped back onto the curve
                            // along surface 1's inward vector at the guess. The new parameter
                            // replaces the old one only if that drop succeeds.
                            IwVector3d vPnt1 = new IwVector3d();
                            pCurve.EvaluatePoint(dCrvT, out vPnt1);
                            IwVector3d vInwardNormal1 = new IwVector3d();

                            crSurface1.ComputeInwardVector(vUVOnSurface1, out vInwardNormal1);

                            double dDistSq1;
                            double dNewT;
                            bool bFoundPnt1;
                            pCurve.DropPoint(irCurveInterval, vPnt1, vInwardNormal1, m_dApproximationTol,
                                null, out bFoundPnt1, out dNewT, out dDistSq1);

                            if (bFoundPnt1)
                                dCrvT = dNewT;
                        }

                        m_pEdgeuses[lSurfIndex].UVTrimCurve.EvaluatePoint(dCrvT, out vTmp);

                        // This is set before the 2D refinement, so the trim-curve UV stands even
                        // if the refinement below fails.
                        bFoundAnswer = true;

                        // Solve 2d problem.

                        IwSolution rNormSoln = new IwSolution();
                        IwVector2d pUVGuess = new IwVector2d(vTmp.x, vTmp.y);
                        bool bFoundPoint;

                        // Local distance minimization over rpSurface2 starts from the trim-curve
                        // UV. Its result replaces the guess only when a point is found and its
                        // solution value is below 2·d.
                        rpSurface2.LocalPointSolve(rpSurface2.NaturalUVDomain, IwSolverOperationType.Minimize,
                            vPnt0, pUVGuess, out bFoundPoint, ref rNormSoln);

                        if (bFoundPoint && (rNormSoln.m_vStart.m_dSolutionValue < 2.0 * m_dDistance))
                        {
                            vTmp.x = rNormSoln.m_vStart[0];
                            vTmp.y = rNormSoln.m_vStart[1];
                        }
                    }
                }

                // Check for bad 'tannage'.

                if (bFoundAnswer)
                {
                    // The guess is rejected, which routes it to the 3D solve below, when the base
                    // surface's u and v partials are within 30° of parallel or differ in size by
                    // more than a factor of 10000.
                    IwVector3d aPnt0Tu, aPnt0Tv;
                    IwVector3d[,] vTmpPntOfSurf = new IwVector3d[2, 2];
                    IwVector2d v2d1 = new IwVector2d(vTmp.x, vTmp.y);
                    pOffSurface.Evaluate(v2d1, 1, 1, true, true, true, vTmpPntOfSurf);

                    // In the grid filled by Evaluate, index [1,0] holds the u partial and [0,1]
                    // the v partial.
                    aPnt0Tu = vTmpPntOfSurf[1, 0];
                    aPnt0Tv = vTmpPntOfSurf[0, 1];

                    double dAngle;
                    aPnt0Tu.AngleBetweenInRadians(aPnt0Tv, out dAngle);
                    dAngle = IwMath.RadiansToDegrees(dAngle);

                    if (dAngle < 30.0 || dAngle > 150.0)
                        bFoundAnswer = false;

                    if (aPnt0Tu.MaxDimension > 10000.0 * aPnt0Tv.MaxDimension || aPnt0Tv.MaxDimension > 10000.0 * aPnt0Tu.MaxDimension)
                        bFoundAnswer = false;
                }

                // Fall back onto 3d solve.
                if (!bFoundAnswer)
                {
                    // Global distance minimization over rpSurface2's natural domain is the
                    // fallback when there is no edgeuse or trim curve, or when the edge guess
                    // failed the checks above.
                    rpSurface2.GlobalPointSolve(rpSurface2.NaturalUVDomain, IwSolverOperationType.Minimize, 
					    vPnt0, 1.0e-24, null, IwSolutionRequestedType.Single,
					    aTestedPts);

                    if (aTestedPts.Size != 1)
                        IwAssert.Fails();

                    IwSolution rSoln = aTestedPts[0];
                    vTmp.x = rSoln.m_vStart[0];

                    rSoln = aTestedPts[0];
                    vTmp.y = rSoln.m_vStart[1];

                }

                // Compute the values
                IwExtent2d rUVDomain = m_pSurfaces[lSurfIndex].BaseSurface.NaturalUVDomain;
                // The new UV pair's search interval is the base domain widened on each side by
                // m_dSurfaceExtensionFactor times its diagonal. Example: domain [0,1]×[0,2] with
                // factor 0.1 gives [−0.1,1.1]×[−0.2,2.2].
                IwVector2d vDiag = rUVDomain.DiagonalVector;
                vDiag = m_dSurfaceExtensionFactor * vDiag;

                // Interval slots are indexed by rGuessT.Size before the guesses are appended,
                // which keeps intervals, periodicities and guesses aligned slot for slot;
                // rlSurface2Index records where the pair starts.
                rIntervals[rGuessT.Size] = new IwExtent1d((rUVDomain.Min.x - vDiag.x), (rUVDomain.Max.x + vDiag.x));
                rIntervals[rGuessT.Size + 1] = new IwExtent1d((rUVDomain.Min.y - vDiag.y), (rUVDomain.Max.y + vDiag.y));

                rPeriodicities.Add(false);
                rPeriodicities.Add(false);
                rlSurface2Index = rGuessT.Size;

                rGuessT.Add(vTmp.x);
                rGuessT.Add(vTmp.y);

            }

            // Add the travel distance.
            rIntervals[rGuessT.Size] = new IwExtent1d(0.0, m_dDistance * 10.0);
            // Travel is bounded to [0, 10·d] and is never periodic; for example, d = 2 allows
            // travel from 0 to 20.
            rPeriodicities.Add(false);

            // We choose the travel distance to be equal in both directions.
            double dTravelDis = m_dDistance * IwMath.Sqrt(2.0) / 2.0;

            // Offsets are set to the initial travel so both surfaces agree with the guess appended
            // next; d = 2 puts each surface ≈ 1.414 away.
            m_pSurfaces[0].SetOffsetDistance(dTravelDis * m_dOrientations[0]);
            m_pSurfaces[1].SetOffsetDistance(dTravelDis * m_dOrientations[1]);

            rGuessT.Add(dTravelDis);
        }

        /// <summary>
        /// SetupOffsetValues if its already a constant distance fillet, turn it back on.
        /// </summary>
        /// <param name="rTsectPnt"></param>
        /// <param name="pOffsetDist"></param>
        public override void SetupOffsetValues(IwTsectPnt rTsectPnt, out double pOffsetDist)
        {
            // The first user double holds the solved travel. Both offsets are reapplied so the
            // surfaces sit where the solution was found, and the caller also receives that travel.
            double dTravelDist = rTsectPnt.m_adUserDoubles[0];
            pOffsetDist = dTravelDist;

            m_pSurfaces[0].SetOffsetDistance(dTravelDist * m_dOrientations[0]);
            m_pSurfaces[1].SetOffsetDistance(dTravelDist * m_dOrientations[1]);
        }
    }
}
