using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// Variable-radius blend solver: the radius is a law over a base curve (the filleted edge's curve, or a
    /// given centre curve). Besides the uv pair on each surface the solver has the base-curve parameter t as a
    /// variable; the equations ask the two surface points offset by r(t) along their oriented normals to meet,
    /// and the meeting point to lie in the plane through the base point C(t) spanned by the two normals.
    /// The law is evaluated as m_rLaw.Evaluate(t, m_vLawInterval, m_bLawOrientation, ...), with
    /// m_vLawInterval the base curve's interval.
    /// </summary>
    public class IwVariableRadiusFS : IwFilletSolver
    {
        protected IwLawCurve m_rLaw;
        protected IwExtent1d m_vLawInterval;
        protected bool m_bLawOrientation;
        protected double m_dRadiusScale = 1.0;
        protected IwCurve m_pBaseCurve;

        /// <summary>Blend along the edge of pEdgeuse and its radial partner; the radius is dRadiusScale times
        /// the law over the edge's interval.</summary>
        public IwVariableRadiusFS(double dApproximationTol, double dAngleTolerance, double dTangencyTolerance, double dRadiusScale,
            IwEdgeuse pEdgeuse, IwLawCurve rFilletLaw, bool bLawOrientation)
            : base(dApproximationTol, dAngleTolerance, dTangencyTolerance)
        {
            if (pEdgeuse == null) { IwAssert.Message(Locale.GetText("pEdgeuse==NULL")); return; }
            m_rLaw = rFilletLaw;
            m_bLawOrientation = bLawOrientation;
            m_dRadiusScale = dRadiusScale;
            m_pEdgeuses[0] = pEdgeuse;
            m_pEdgeuses[1] = pEdgeuse.Radial;
            IwEdge pEdge = pEdgeuse.Edge;
            m_pBaseCurve = pEdge.Curve;
            m_vLawInterval = pEdge.Interval;

            // The blend side of each face, as for IwConstantRadiusFS: each edgeuse's binormal (turned with a
            // reversed faceuse) against the other face's in-face binormal at the middle of the edge.
            double dMid = pEdge.Interval.Evaluate(0.5);
            m_pEdgeuses[0].EvaluateBinormal(dMid, false, out IwVector3d vNormalFace0, out IwVector3d vBinormalFace0, out IwVector3d vTangent, out IwVector3d vBinormal0);
            m_pEdgeuses[1].EvaluateBinormal(dMid, false, out IwVector3d vNormalFace1, out IwVector3d vBinormalFace1, out vTangent, out IwVector3d vBinormal1);
            if (m_pEdgeuses[0].Loopuse.Faceuse.Orientation == IwOrientationType.OppositeOrientation)
                vBinormal0 = -vBinormal0;
            if (m_pEdgeuses[1].Loopuse.Faceuse.Orientation == IwOrientationType.OppositeOrientation)
                vBinormal1 = -vBinormal1;
            double dDot0 = vBinormalFace1.Dot(vBinormal0);
            double dDot1 = vBinormalFace0.Dot(vBinormal1);
            if (Math.Abs(dDot0) < 1e-6 || Math.Abs(dDot1) < 1e-6)
            {
                // Tangent faces: the offsets would lie on the surfaces themselves, so no blend is set up.
                m_pEdgeuses[0] = null;
                m_pEdgeuses[1] = null;
                IwAssert.Message(Locale.GetText("pEdgeuse==NULL")); return;
            }
            m_dOrientations[0] = dDot0 < 0 ? -1.0 : 1.0;
            m_dOrientations[1] = dDot1 < 0 ? -1.0 : 1.0;
            double dRadius = GetFilletRadius(dMid);
            m_pSurfaces[0] = new IwOffsetSurface(dRadius * m_dOrientations[0], m_pEdgeuses[0].Loopuse.Faceuse.Face.Surface, false);
            m_pSurfaces[1] = new IwOffsetSurface(dRadius * m_dOrientations[1], m_pEdgeuses[1].Loopuse.Faceuse.Face.Surface, false);
            m_pSurfaces[0].SetAllowExtension(true);
            m_pSurfaces[1].SetAllowExtension(true);
        }

        /// <summary>Blend between two surfaces around the centre curve pCenterCurve; dOffsetOrientation(2) give the
        /// side of each surface (negative: against its normal), and the law runs over the centre curve's interval.</summary>
        public IwVariableRadiusFS(double dApproximationTol, double dAngleTolerance, double dTangencyTolerance, IwSurface pSurface, IwSurface pSurface2,
            double dOffsetOrientation, double dOffsetOrientation2, IwCurve pCenterCurve, IwLawCurve rFilletLaw, bool bLawOrientation)
            : base(dApproximationTol, dAngleTolerance, dTangencyTolerance)
        {
            m_rLaw = rFilletLaw;
            m_bLawOrientation = bLawOrientation;
            m_pBaseCurve = pCenterCurve;
            m_vLawInterval = pCenterCurve.NaturalInterval;
            m_dOrientations[0] = dOffsetOrientation < 0 ? -1.0 : 1.0;
            m_dOrientations[1] = dOffsetOrientation2 < 0 ? -1.0 : 1.0;
            double dRadius = GetFilletRadius(m_vLawInterval.Evaluate(0.5));
            m_pSurfaces[0] = new IwOffsetSurface(dRadius * m_dOrientations[0], pSurface, false);
            m_pSurfaces[1] = new IwOffsetSurface(dRadius * m_dOrientations[1], pSurface2, false);
            m_pSurfaces[0].SetAllowExtension(true);
            m_pSurfaces[1].SetAllowExtension(true);
        }

        /// <summary>The radius at the base-curve parameter dT.</summary>
        public double GetFilletRadius(double dT)
        {
            double[] adValues = new double[3];
            m_rLaw.Evaluate(dT, m_vLawInterval, m_bLawOrientation, adValues);
            return m_dRadiusScale * adValues[0];
        }

        /// <summary>Point and the first lNumDerivs derivatives of the base curve at dT into aValues.</summary>
        protected void EvaluateBaseCurve(double dT, int lNumDerivs, IwVector3d[] aValues)
        {
            m_pBaseCurve.Evaluate(dT, lNumDerivs, true, aValues);
        }

        public override int GetJacobianSize()
        {
            // Two uv pairs and the base-curve parameter.
            return 2 + 2 + 1;
        }

        public override void GetName(string pcMyName)
        {
            pcMyName = Locale.GetText("IwVariableRadiusFS");
        }

        public override IwFilletSolverType SolverType => IwFilletSolverType.VariableRadius;

        public override void LoadJacobian(ref int rlNumEquations, ref int rlNumParameters, int lRailIndex,
            IwSurface rpSurface1, ref int rlSurf1Offset, IwSurface rpSurface2, ref int rlSurf2Offset,
            IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            rbFoundAnswer = false;
            // A surface already loaded by the caller (same base surface) shares its uv columns.
            int lS1 = rlNumParameters;
            rlNumParameters += 2;
            IwSurface pShared1 = lRailIndex == 0 ? rpSurface1 : rpSurface2;
            if (pShared1 != null && ((IwOffsetSurface)pShared1).BaseSurface == m_pSurfaces[0].BaseSurface)
            {
                lS1 = lRailIndex == 0 ? rlSurf1Offset : rlSurf2Offset;
                rlNumParameters -= 2;
            }
            int lS2 = rlNumParameters;
            rlNumParameters += 2;
            IwSurface pShared2 = lRailIndex == 0 ? rpSurface2 : rpSurface1;
            if (pShared2 != null && ((IwOffsetSurface)pShared2).BaseSurface == m_pSurfaces[1].BaseSurface)
            {
                lS2 = lRailIndex == 0 ? rlSurf2Offset : rlSurf1Offset;
                rlNumParameters -= 2;
            }
            if (lRailIndex == 0 && rpSurface1 == null) rlSurf1Offset = lS1;
            if (lRailIndex == 0 && rpSurface2 == null) rlSurf2Offset = lS2;
            if (lRailIndex == 1 && rpSurface1 == null) rlSurf2Offset = lS1;
            if (lRailIndex == 1 && rpSurface2 == null) rlSurf1Offset = lS2;

            int lT = rlNumParameters++;
            double dT = crX[lT];
            double[] adLaw = new double[3];
            m_rLaw.Evaluate(dT, m_vLawInterval, m_bLawOrientation, adLaw);
            double dR = m_dRadiusScale * adLaw[0];
            double dRDeriv = m_dRadiusScale * adLaw[1];

            // Base-surface points, derivatives and oriented unit normals with their uv derivatives.
            IwVector3d[] aP = new IwVector3d[2], aDu = new IwVector3d[2], aDv = new IwVector3d[2];
            IwVector3d[] aN = new IwVector3d[2], aNu = new IwVector3d[2], aNv = new IwVector3d[2], aCross = new IwVector3d[2];
            IwVector3d[] aCrossU = new IwVector3d[2], aCrossV = new IwVector3d[2];
            int[] alStart = { lS1, lS2 };
            for (int i = 0; i < 2; i++)
            {
                m_pSurfaces[i].SetOffsetDistance(0);
                m_pSurfaces[i].Evaluate2ndDerivatives(new IwVector2d(crX[alStart[i]], crX[alStart[i] + 1]), true, true,
                    out aP[i], out aDu[i], out aDv[i], out IwVector3d vUV, out IwVector3d vUU, out IwVector3d vVV);
                aCross[i] = aDu[i] * aDv[i];
                if (aCross[i].LengthSquared() < 1.0E-24)
                    IwAssert.Fails();
                aCrossU[i] = aDu[i].DerivativeOfCrossProduct(aDv[i], vUU, vUV);
                aCrossV[i] = aDu[i].DerivativeOfCrossProduct(aDv[i], vUV, vVV);
                aNu[i] = m_dOrientations[i] * aCross[i].UnitizedDerivative(aCrossU[i]);
                aNv[i] = m_dOrientations[i] * aCross[i].UnitizedDerivative(aCrossV[i]);
                aN[i] = aCross[i] * m_dOrientations[i];
                aN[i].Unitize();
            }

            // Negative residuals: the offset points meet, and the first one lies in the section plane.
            IwVector3d vDelta = aP[0] - aP[1] + dR * (aN[0] - aN[1]);
            IwVector3d[] aC = new IwVector3d[3];
            EvaluateBaseCurve(dT, 2, aC);
            IwVector3d vDs = aCross[0] * aCross[1];
            IwVector3d vDeltaPos = aP[0] - aC[0];

            if (pOptJacobian != null)
            {
                int lRow = rlNumEquations;
                for (int k = 0; k < 3; k++, lRow++)
                {
                    pOptJacobian[lRow, lS1] = aDu[0][k] + dR * aNu[0][k];
                    pOptJacobian[lRow, lS1 + 1] = aDv[0][k] + dR * aNv[0][k];
                    pOptJacobian[lRow, lS2] = -aDu[1][k] - dR * aNu[1][k];
                    pOptJacobian[lRow, lS2 + 1] = -aDv[1][k] - dR * aNv[1][k];
                    pOptJacobian[lRow, lT] = dRDeriv * (aN[0][k] - aN[1][k]);
                }
                pOptJacobian[lRow, lS1] = (aCrossU[0] * aCross[1]).Dot(vDeltaPos) + vDs.Dot(aDu[0]);
                pOptJacobian[lRow, lS1 + 1] = (aCrossV[0] * aCross[1]).Dot(vDeltaPos) + vDs.Dot(aDv[0]);
                pOptJacobian[lRow, lS2] = (aCross[0] * aCrossU[1]).Dot(vDeltaPos);
                pOptJacobian[lRow, lS2 + 1] = (aCross[0] * aCrossV[1]).Dot(vDeltaPos);
                pOptJacobian[lRow, lT] = vDs.Dot(-aC[1]);
            }
            rF[rlNumEquations++] = vDelta.x;
            rF[rlNumEquations++] = vDelta.y;
            rF[rlNumEquations++] = vDelta.z;
            rF[rlNumEquations++] = vDs.Dot(vDeltaPos);

            m_pSurfaces[0].SetOffsetDistance(dR * m_dOrientations[0]);
            m_pSurfaces[1].SetOffsetDistance(dR * m_dOrientations[1]);
            double dTol = ConversionTol * (1.0 + aP[0].MaxDimension);
            if (Math.Abs(vDelta.x) < dTol && Math.Abs(vDelta.y) < dTol && Math.Abs(vDelta.z) < dTol && Math.Abs(rF[rlNumEquations - 1]) < dTol)
                rbFoundAnswer = true;
        }

        /// <summary>
        /// Adds the guesses for the other surface (the closest point to the first surface's guess point) and for
        /// the base-curve parameter (the guess point dropped onto the base curve, else the middle of its interval).
        /// </summary>
        public override void LoadInitialValues(int rlNumVariables, int lRailIndex, IwSurface crSurface1, int lSurface1Index,
            ref IwSurface rpSurface2, ref int rlSurface2Index, IwExtentNd rIntervals, IwTArray<bool> rPeriodicities, IwTArray<double> rGuessT)
        {
            if (rpSurface2 != null) return;
            IwVector2d vUV = new IwVector2d(rGuessT[lSurface1Index], rGuessT[lSurface1Index + 1]);
            crSurface1.EvaluatePoint(vUV, out IwVector3d vPoint);

            rpSurface2 = m_pSurfaces[1 - lRailIndex];
            IwSurface pBaseSurface = ((IwOffsetSurface)rpSurface2).BaseSurface;
            IwSolutionArray pAllSolutions = new IwSolutionArray(16);
            pBaseSurface.GlobalPointSolve(pBaseSurface.NaturalUVDomain, IwSolverOperationType.Minimize, vPoint, 1e-24, null,
                IwSolutionRequestedType.Single, pAllSolutions);
            if (pAllSolutions.Size != 1) { IwAssert.Fails(); }
            IwExtent2d pDomain = pBaseSurface.NaturalUVDomain;
            IwVector2d vGuess = pAllSolutions.Size > 0 ? new IwVector2d(pAllSolutions[0].m_vStart[0], pAllSolutions[0].m_vStart[1]) : pDomain.Evaluate(0.5, 0.5);
            IwVector2d vDiagonal = m_dSurfaceExtensionFactor * pDomain.DiagonalVector;
            rIntervals[rGuessT.Size] = new IwExtent1d(pDomain.Min.x - vDiagonal.x, pDomain.Max.x + vDiagonal.x);
            rIntervals[rGuessT.Size + 1] = new IwExtent1d(pDomain.Min.y - vDiagonal.y, pDomain.Max.y + vDiagonal.y);
            rPeriodicities.Add(false);
            rPeriodicities.Add(false);
            rlSurface2Index = rGuessT.Size;
            rGuessT.Add(vGuess.x);
            rGuessT.Add(vGuess.y);

            m_pBaseCurve.DropPoint(vPoint, m_dApproximationTol, out bool bDropped, out double dT, out double dDistance);
            if (!bDropped)
                dT = m_vLawInterval.Evaluate(0.5);
            rIntervals[rGuessT.Size] = m_vLawInterval;
            rPeriodicities.Add(false);
            rGuessT.Add(dT);
        }

        public override bool OffsetRadiiCanChange() { return true; }

        public override void SetupOffsetValues(IwTsectPnt rTsectPnt, out double pOffsetDist)
        {
            // The offsets last set by LoadJacobian hold the radius at the current point.
            pOffsetDist = Math.Abs(m_pSurfaces[0].OffsetDistance);
        }

        public override bool SurfaceOffsetsCanChange() { return true; }
    }
}
