namespace Teltazo.SolidsSharp.Fillet {
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
public class IwSecantConstantRadiusFS : IwConstantRadiusAssistedFS
    {
        private double m_dSecantAngle;
        public IwSecantConstantRadiusFS(double dApproximationTol, double dAngleTolerance, double dTangencyTolerance, double dFilletRadius, double dSecantAngle, IwEdgeuse pEdgeuse)
            : base(dApproximationTol, dAngleTolerance, dTangencyTolerance, dFilletRadius, dFilletRadius, pEdgeuse)
        {
            this.m_dSecantAngle = dSecantAngle;
        }
        public override void GetName(string pcMyName)
        {
            pcMyName = A.ac.ij(2600);
        }
        public override void LoadJacobian(ref int rlNumEquations, ref int rlNumParameters, int lRailIndex, IwSurface rpSurface1, ref int rlSurf1Offset, IwSurface rpSurface2, ref int rlSurf2Offset, IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            rbFoundAnswer = false;
            IwOffsetSurface iwOffsetSurface = this.m_pSurfaces[0];
            iwOffsetSurface.SetOffsetDistance(this.m_dFilletRadii[0] * this.m_dOrientations[0]);
            IwOffsetSurface iwOffsetSurface2 = this.m_pSurfaces[1];
            iwOffsetSurface2.SetOffsetDistance(this.m_dFilletRadii[1] * this.m_dOrientations[1]);
            int num = rlNumParameters;
            rlNumParameters += 2;
            if (lRailIndex == 0 && rpSurface1 != null && (rpSurface1 as IwOffsetSurface).BaseSurface == iwOffsetSurface.BaseSurface)
            {
                num = rlSurf1Offset;
                rlNumParameters -= 2;
            }
            if (lRailIndex == 1 && rpSurface2 != null && (rpSurface2 as IwOffsetSurface).BaseSurface == iwOffsetSurface.BaseSurface)
            {
                num = rlSurf2Offset;
                rlNumParameters -= 2;
            }
            IwVector3d iwVector3d = default(IwVector3d);
            IwVector3d iwVector3d2 = default(IwVector3d);
            IwVector3d normal = default(IwVector3d);
            IwVector2d uV = new IwVector2d(crX[num], crX[num + 1]);
            iwOffsetSurface.SetOffsetDistance(0.0);
            iwOffsetSurface.Evaluate1stDerivatives(uV, true, true, out iwVector3d, out iwVector3d2, out normal);
            IwVector3d iwVector3d3 = iwVector3d2 * normal;
            if (iwVector3d3.LengthSquared() < 1E-24)
            {
                IwAssert.Fails();
            }
            iwVector3d3.Unitize();
            iwVector3d3 *= this.m_dOrientations[0];
            IwVector3d iwVector3d4 = default(IwVector3d);
            IwVector3d derivativeU = default(IwVector3d);
            IwVector3d derivativeV = default(IwVector3d);
            iwOffsetSurface.SetOffsetDistance(this.m_dFilletRadii[0] * this.m_dOrientations[0]);
            iwOffsetSurface.Evaluate1stDerivatives(uV, true, true, out iwVector3d4, out derivativeU, out derivativeV);
            int num2 = rlNumParameters;
            rlNumParameters += 2;
            if (lRailIndex == 1 && rpSurface1 != null && (rpSurface1 as IwOffsetSurface).BaseSurface == iwOffsetSurface2.BaseSurface)
            {
                num2 = rlSurf1Offset;
                rlNumParameters -= 2;
            }
            if (lRailIndex == 0 && rpSurface2 != null && (rpSurface2 as IwOffsetSurface).BaseSurface == iwOffsetSurface2.BaseSurface)
            {
                num2 = rlSurf2Offset;
                rlNumParameters -= 2;
            }
            IwVector3d iwVector3d5 = default(IwVector3d);
            IwVector3d iwVector3d6 = default(IwVector3d);
            IwVector3d normal2 = default(IwVector3d);
            IwVector2d uV2 = new IwVector2d(crX[num2], crX[num2 + 1]);
            iwOffsetSurface2.SetOffsetDistance(0.0);
            iwOffsetSurface2.Evaluate1stDerivatives(uV2, true, true, out iwVector3d5, out iwVector3d6, out normal2);
            IwVector3d iwVector3d7 = iwVector3d6 * normal2;
            if (iwVector3d7.LengthSquared() < 1E-24)
            {
                IwAssert.Fails();
            }
            iwVector3d7.Unitize();
            iwVector3d7 *= this.m_dOrientations[1];
            iwOffsetSurface2.SetOffsetDistance(this.m_dFilletRadii[1] * this.m_dOrientations[1]);
            double num3 = derivativeU.LengthSquared();
            double num4 = derivativeV.LengthSquared();
            double num5 = iwVector3d6.LengthSquared();
            double num6 = normal2.LengthSquared();
            if (num3 < 1E-24 || num4 < 1E-24 || num5 < 1E-24 || num6 < 1E-24)
            {
                IwAssert.Fails();
            }
            IwVector3d iwVector3d8 = iwVector3d4 - iwVector3d5;
            IwVector3d iwVector3d9 = iwVector3d3 * iwVector3d7;
            if (pOptJacobian != null)
            {
                int num7 = rlNumEquations;
                pOptJacobian[num7, num] = 2.0 * iwVector3d8.Dot(derivativeU);
                pOptJacobian[num7, num + 1] = 2.0 * iwVector3d8.Dot(derivativeV);
                pOptJacobian[num7, num2] = -2.0 * iwVector3d8.Dot(iwVector3d6);
                pOptJacobian[num7, num2 + 1] = -2.0 * iwVector3d8.Dot(normal2);
                num7++;
                pOptJacobian[num7, num] = derivativeU.Dot(iwVector3d7);
                pOptJacobian[num7, num + 1] = derivativeV.Dot(iwVector3d7);
                pOptJacobian[num7, num2] = -iwVector3d6.Dot(iwVector3d7);
                pOptJacobian[num7, num2 + 1] = -normal2.Dot(iwVector3d7);
                num7++;
                pOptJacobian[num7, num] = derivativeU.Dot(iwVector3d9);
                pOptJacobian[num7, num + 1] = derivativeV.Dot(iwVector3d9);
                pOptJacobian[num7, num2] = -iwVector3d6.Dot(iwVector3d9);
                pOptJacobian[num7, num2 + 1] = -normal2.Dot(iwVector3d9);
            }
            rF[rlNumEquations++] = iwVector3d8.Dot(iwVector3d8) - this.m_dFilletRadii[0] * this.m_dFilletRadii[1];
            rF[rlNumEquations++] = iwVector3d8.Dot(iwVector3d7) - this.m_dFilletRadii[1] * System.Math.Cos(this.m_dSecantAngle);
            rF[rlNumEquations++] = iwVector3d8.Dot(iwVector3d9);
            double num8 = this.ConversionTol * (1.0 + iwVector3d4.MaxDimension);
            if (System.Math.Abs(iwVector3d8.x) < num8 && System.Math.Abs(iwVector3d8.y) < num8 && System.Math.Abs(iwVector3d8.z) < num8)
            {
                rbFoundAnswer = true;
            }
        }
        public override void LoadInitialValues(int rlNumVariables, int lRailIndex, IwSurface crSurface1, int lSurface1Index, ref IwSurface rpSurface2, ref int rlSurface2Index, IwExtentNd rIntervals, IwTArray<bool> rPeriodicities, IwTArray<double> rGuessT)
        {
            if (rpSurface2 != null)
            {
                return;
            }
            int num = 1 - lRailIndex;
            rpSurface2 = this.m_pSurfaces[num];
            IwVector2d iwVector2d = new IwVector2d(rGuessT[lSurface1Index], rGuessT[lSurface1Index + 1]);
            IwVector2d iwVector2d2 = default(IwVector2d);
            IwVector3d iwVector3d = default(IwVector3d);
            crSurface1.EvaluatePoint(iwVector2d, out iwVector3d);
            IwSurface baseSurface = (crSurface1 as IwOffsetSurface).BaseSurface;
            IwSurface baseSurface2 = (rpSurface2 as IwOffsetSurface).BaseSurface;
            IwExtent2d naturalUVDomain = crSurface1.NaturalUVDomain;
            IwExtent2d naturalUVDomain2 = rpSurface2.NaturalUVDomain;
            IwSolutionArray iwSolutionArray = new IwSolutionArray(16);
            IwCurve iwCurve = null;
            double num2 = 0.0;
            if (this.m_pEdgeuses[num] != null && this.m_pEdgeuses[num].UVTrimCurve != null)
            {
                iwCurve = this.m_pEdgeuses[num].Edge.Curve;
                IwExtent1d interval = this.m_pEdgeuses[num].Edge.Interval;
                iwCurve.GlobalPointSolve(interval, IwSolverOperationType.Minimize, iwVector3d, this.m_dApproximationTol, null, null, IwSolutionRequestedType.Single, iwSolutionArray);
                if (iwSolutionArray.Size != 1)
                {
                    IwAssert.Fails();
                }
                IwSolution iwSolution = iwSolutionArray[0];
                num2 = iwSolution.m_vStart[0];
                if (iwCurve.IsClosed(interval))
                {
                    IwVector3d iwVector3d2 = default(IwVector3d);
                    iwCurve.EvaluatePoint(num2, out iwVector3d2);
                    IwVector3d result = default(IwVector3d);
                    crSurface1.ComputeInwardVector(iwVector2d, out result);
                    double num4;
                    double num3;
                    bool flag;
                    iwCurve.DropPoint(interval, iwVector3d2, result, this.m_dApproximationTol, null, out flag, out num3, out num4);
                    if (flag)
                    {
                        num2 = num3;
                    }
                }
                IwCurve uVTrimCurve = this.m_pEdgeuses[num].UVTrimCurve;
                IwVector3d iwVector3d3 = default(IwVector3d);
                uVTrimCurve.EvaluatePoint(num2, out iwVector3d3);
                iwVector2d2.x = iwVector3d3.x;
                iwVector2d2.y = iwVector3d3.y;
                IwSolution iwSolution2 = default(IwSolution);
                bool solutionFound;
                rpSurface2.LocalPointSolve(naturalUVDomain2, IwSolverOperationType.Minimize, iwVector3d, iwVector2d2, out solutionFound, ref iwSolution2);
                if (solutionFound && iwSolution2.m_vStart.m_dSolutionValue < System.Math.Abs(this.m_dFilletRadii[0]) + System.Math.Abs(this.m_dFilletRadii[1]))
                {
                    iwVector2d2.x = iwSolution2.m_vStart[0];
                    iwVector2d2.y = iwSolution2.m_vStart[1];
                }
            }
            else
            {
                baseSurface2.GlobalPointSolve(baseSurface2.NaturalUVDomain, IwSolverOperationType.Minimize, iwVector3d, 1E-24, null, IwSolutionRequestedType.Single, iwSolutionArray);
                if (iwSolutionArray.Size != 1)
                {
                    IwAssert.Fails();
                }
                IwSolution iwSolution = iwSolutionArray[0];
                iwVector2d2.x = iwSolution.m_vStart[0];
                iwSolution = iwSolutionArray[0];
                iwVector2d2.y = iwSolution.m_vStart[1];
            }
            IwVector3d iwVector3d4 = default(IwVector3d);
            IwVector3d iwVector3d5 = default(IwVector3d);
            baseSurface.EvaluateNormal(iwVector2d, true, true, out iwVector3d4);
            baseSurface2.EvaluateNormal(iwVector2d2, true, true, out iwVector3d5);
            iwVector3d4.Unitize();
            iwVector3d5.Unitize();
            IwVector3d asVector = default(IwVector3d);
            IwVector3d asVector2;
            if (iwCurve != null)
            {
                IwVector3d[] array = new IwVector3d[2];
                iwCurve.Evaluate(num2, 1, true, array);
                asVector2 = array[0];
                asVector = array[1];
            }
            else
            {
                asVector2 = iwVector3d;
                asVector = iwVector3d4 * iwVector3d5;
            }
            IwVector2d iwVector2d3 = default(IwVector2d);
            IwVector2d iwVector2d4 = default(IwVector2d);
            iwVector2d3.x = rIntervals[lSurface1Index].Min;
            iwVector2d3.y = rIntervals[lSurface1Index + 1].Min;
            iwVector2d4.x = rIntervals[lSurface1Index].Max;
            iwVector2d4.y = rIntervals[lSurface1Index + 1].Max;
            naturalUVDomain.SetMinMax(iwVector2d3, iwVector2d4);
            IwVector2d diagonalVector = naturalUVDomain2.DiagonalVector;
            diagonalVector *= this.m_dSurfaceExtensionFactor;
            iwVector2d3.x = naturalUVDomain2.Min.x - diagonalVector.x;
            iwVector2d3.y = naturalUVDomain2.Min.y - diagonalVector.y;
            iwVector2d4.x = naturalUVDomain2.Max.x + diagonalVector.x;
            iwVector2d4.y = naturalUVDomain2.Max.y + diagonalVector.y;
            naturalUVDomain2.SetMinMax(iwVector2d3, iwVector2d4);
            bool success = false;
            IwTsectPnt tsectPnt = new IwTsectPnt();
            if (lRailIndex == 0)
            {
                this.GuessPointOnPlaneSolve(asVector2, asVector, naturalUVDomain, naturalUVDomain2, iwVector2d, iwVector2d2, success, tsectPnt);
                if (!success)
                {
                    IwAssert.Fails();
                }
                iwVector2d.x = tsectPnt.m_vUVCurvePV[0, 0].x;
                iwVector2d.y = tsectPnt.m_vUVCurvePV[0, 0].y;
                iwVector2d2.x = tsectPnt.m_vUVCurvePV[1, 0].x;
                iwVector2d2.y = tsectPnt.m_vUVCurvePV[1, 0].y;
                IwVector3d pV = -this.m_dOrientations[1] * this.m_dFilletRadii[1] * System.Math.Sin(this.m_dSecantAngle) * iwVector3d4;
                IwVector2d proj;
                baseSurface2.DropVector(iwVector2d2, true, true, pV, out proj);
                iwVector2d2 += proj * 2.0;
            }
            else
            {
                this.GuessPointOnPlaneSolve(asVector2, asVector, naturalUVDomain2, naturalUVDomain, iwVector2d2, iwVector2d, success, tsectPnt);
                if (!success)
                {
                    IwAssert.Fails();
                }
                iwVector2d.x = tsectPnt.m_vUVCurvePV[1, 0].x;
                iwVector2d.y = tsectPnt.m_vUVCurvePV[1, 0].y;
                iwVector2d2.x = tsectPnt.m_vUVCurvePV[0, 0].x;
                iwVector2d2.y = tsectPnt.m_vUVCurvePV[0, 0].y;
                IwVector3d pV2 = -this.m_dOrientations[0] * this.m_dFilletRadii[0] * System.Math.Sin(this.m_dSecantAngle) * iwVector3d5;
                IwVector2d proj2;
                baseSurface.DropVector(iwVector2d, true, true, pV2, out proj2);
                iwVector2d += proj2 * 2.0;
            }
            rIntervals[rGuessT.Size] = new IwExtent1d(naturalUVDomain2.Min.x, naturalUVDomain2.Max.x);
            rIntervals[rGuessT.Size + 1] = new IwExtent1d(naturalUVDomain2.Min.y, naturalUVDomain2.Max.y);
            rPeriodicities.Add(false);
            rPeriodicities.Add(false);
            rlSurface2Index = rGuessT.Size;
            rGuessT[lSurface1Index] = iwVector2d.x;
            rGuessT[lSurface1Index + 1] = iwVector2d.y;
            rGuessT.Add(iwVector2d2.x);
            rGuessT.Add(iwVector2d2.y);
        }
    }
}
