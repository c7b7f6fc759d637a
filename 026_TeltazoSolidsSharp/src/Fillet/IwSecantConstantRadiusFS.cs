/*
 * Sets up a constant-radius fillet solve in which the fillet meets the two surfaces at a secant
 * angle instead of tangentially. LoadInitialValues supplies starting UV pairs on both offset
 * surfaces, their solve intervals and periodicity flags, and appends the second surface's
 * parameters to the guess vector. LoadJacobian then evaluates three residual equations, and
 * optionally their derivatives, over the same parameter slots. Both methods work on the offset
 * surfaces, radii and orientations held by the base class. LoadJacobian leaves each offset
 * distance at radius × orientation, after briefly setting it to zero to read base points.
 */
namespace Teltazo.SolidsSharp.Fillet {
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
public class IwSecantConstantRadiusFS : IwConstantRadiusAssistedFS
    {
        /// <summary>
        /// Angle in radians between the fillet and the surface; it enters the residual through its
        /// cosine and the start guess through its sine.
        /// </summary>
        private double m_dSecantAngle;
        /// <summary>
        /// The one radius is passed twice to the base, so both m_dFilletRadii entries hold the same
        /// value.
        /// </summary>
        public IwSecantConstantRadiusFS(double dApproximationTol, double dAngleTolerance, double dTangencyTolerance, double dFilletRadius, double dSecantAngle, IwEdgeuse pEdgeuse)
            : base(dApproximationTol, dAngleTolerance, dTangencyTolerance, dFilletRadius, dFilletRadius, pEdgeuse)
        {
            this.m_dSecantAngle = dSecantAngle;
        }
        public override void GetName(string pcMyName)
        {
            pcMyName = A.ac.ij(2600);
        }
        /// <summary>
        /// Adds three equations at row rlNumEquations and reserves two parameter columns per
        /// surface. A column pair is reused instead of reserved when the rail's incoming surface
        /// shares a base surface with the offset surface. rbFoundAnswer is set only by the final
        /// component check.
        /// </summary>
        public override void LoadJacobian(ref int rlNumEquations, ref int rlNumParameters, int lRailIndex, IwSurface rpSurface1, ref int rlSurf1Offset, IwSurface rpSurface2, ref int rlSurf2Offset, IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
        {
            rbFoundAnswer = false;
            IwOffsetSurface iwOffsetSurface = this.m_pSurfaces[0];
            iwOffsetSurface.SetOffsetDistance(this.m_dFilletRadii[0] * this.m_dOrientations[0]);
            IwOffsetSurface iwOffsetSurface2 = this.m_pSurfaces[1];
            iwOffsetSurface2.SetOffsetDistance(this.m_dFilletRadii[1] * this.m_dOrientations[1]);
            // Reserve uv1's two columns, then give them back if rail 0's first surface (or rail
            // 1's second) already owns this base surface's UV slots.
            int lUV1Offset = rlNumParameters;
            rlNumParameters += 2;
            if (lRailIndex == 0 && rpSurface1 != null && (rpSurface1 as IwOffsetSurface).BaseSurface == iwOffsetSurface.BaseSurface)
            {
                lUV1Offset = rlSurf1Offset;
                rlNumParameters -= 2;
            }
            if (lRailIndex == 1 && rpSurface2 != null && (rpSurface2 as IwOffsetSurface).BaseSurface == iwOffsetSurface.BaseSurface)
            {
                lUV1Offset = rlSurf2Offset;
                rlNumParameters -= 2;
            }
            IwVector3d basePoint1 = default(IwVector3d);
            IwVector3d baseDU1 = default(IwVector3d);
            IwVector3d baseDV1 = default(IwVector3d);
            IwVector2d uV = new IwVector2d(crX[lUV1Offset], crX[lUV1Offset + 1]);
            // The offset is set to zero to get the true base point, derivatives and normal, then
            // restored to radius × orientation for the offset evaluation that follows.
            iwOffsetSurface.SetOffsetDistance(0.0);
            iwOffsetSurface.Evaluate1stDerivatives(uV, true, true, out basePoint1, out baseDU1, out baseDV1);
            IwVector3d vNormal1 = baseDU1 * baseDV1;
            if (vNormal1.LengthSquared() < 1E-24)
            {
                IwAssert.Fails();
            }
            // Unit base normal flipped by the orientation sign, so it points to the fillet side.
            vNormal1.Unitize();
            vNormal1 *= this.m_dOrientations[0];
            IwVector3d offsetPoint1 = default(IwVector3d);
            IwVector3d derivativeU = default(IwVector3d);
            IwVector3d derivativeV = default(IwVector3d);
            iwOffsetSurface.SetOffsetDistance(this.m_dFilletRadii[0] * this.m_dOrientations[0]);
            iwOffsetSurface.Evaluate1stDerivatives(uV, true, true, out offsetPoint1, out derivativeU, out derivativeV);
            int lUV2Offset = rlNumParameters;
            rlNumParameters += 2;
            if (lRailIndex == 1 && rpSurface1 != null && (rpSurface1 as IwOffsetSurface).BaseSurface == iwOffsetSurface2.BaseSurface)
            {
                lUV2Offset = rlSurf1Offset;
                rlNumParameters -= 2;
            }
            if (lRailIndex == 0 && rpSurface2 != null && (rpSurface2 as IwOffsetSurface).BaseSurface == iwOffsetSurface2.BaseSurface)
            {
                lUV2Offset = rlSurf2Offset;
                rlNumParameters -= 2;
            }
            IwVector3d basePoint2 = default(IwVector3d);
            IwVector3d baseDU2 = default(IwVector3d);
            IwVector3d baseDV2 = default(IwVector3d);
            IwVector2d uV2 = new IwVector2d(crX[lUV2Offset], crX[lUV2Offset + 1]);
            // Surface 2 is evaluated only at zero offset. basePoint2 and its derivatives feed the
            // residual, and its offset distance is restored afterwards.
            iwOffsetSurface2.SetOffsetDistance(0.0);
            iwOffsetSurface2.Evaluate1stDerivatives(uV2, true, true, out basePoint2, out baseDU2, out baseDV2);
            IwVector3d vNormal2 = baseDU2 * baseDV2;
            if (vNormal2.LengthSquared() < 1E-24)
            {
                IwAssert.Fails();
            }
            vNormal2.Unitize();
            vNormal2 *= this.m_dOrientations[1];
            iwOffsetSurface2.SetOffsetDistance(this.m_dFilletRadii[1] * this.m_dOrientations[1]);
            double dDU1Sq = derivativeU.LengthSquared();
            double dDV1Sq = derivativeV.LengthSquared();
            double dDU2Sq = baseDU2.LengthSquared();
            double dDV2Sq = baseDV2.LengthSquared();
            if (dDU1Sq < 1E-24 || dDV1Sq < 1E-24 || dDU2Sq < 1E-24 || dDV2Sq < 1E-24)
            {
                IwAssert.Fails();
            }
            // d = offset point on surface 1 − base point on surface 2.
            IwVector3d vDiff = offsetPoint1 - basePoint2;
            IwVector3d vNormalCross = vNormal1 * vNormal2;
            // Rows 2 and 3 treat n2 and n1 × n2 as constant and differentiate only the points.
            // Each uv2 term is negative because d subtracts the surface-2 point.
            if (pOptJacobian != null)
            {
                int lRow = rlNumEquations;
                pOptJacobian[lRow, lUV1Offset] = 2.0 * vDiff.Dot(derivativeU);
                pOptJacobian[lRow, lUV1Offset + 1] = 2.0 * vDiff.Dot(derivativeV);
                pOptJacobian[lRow, lUV2Offset] = -2.0 * vDiff.Dot(baseDU2);
                pOptJacobian[lRow, lUV2Offset + 1] = -2.0 * vDiff.Dot(baseDV2);
                lRow++;
                pOptJacobian[lRow, lUV1Offset] = derivativeU.Dot(vNormal2);
                pOptJacobian[lRow, lUV1Offset + 1] = derivativeV.Dot(vNormal2);
                pOptJacobian[lRow, lUV2Offset] = -baseDU2.Dot(vNormal2);
                pOptJacobian[lRow, lUV2Offset + 1] = -baseDV2.Dot(vNormal2);
                lRow++;
                pOptJacobian[lRow, lUV1Offset] = derivativeU.Dot(vNormalCross);
                pOptJacobian[lRow, lUV1Offset + 1] = derivativeV.Dot(vNormalCross);
                pOptJacobian[lRow, lUV2Offset] = -baseDU2.Dot(vNormalCross);
                pOptJacobian[lRow, lUV2Offset + 1] = -baseDV2.Dot(vNormalCross);
            }
            // Residuals: |d|² = r0·r1; d·n2 = r1·cos(secant angle); d ⊥ n1 × n2 keeps d in the
            // plane of both normals. With r0 = r1 = 2 and angle 0, d must have length 2 and lie
            // along n2; with angle π/3, d·n2 = 1, so d is 60° from n2.
            rF[rlNumEquations++] = vDiff.Dot(vDiff) - this.m_dFilletRadii[0] * this.m_dFilletRadii[1];
            rF[rlNumEquations++] = vDiff.Dot(vNormal2) - this.m_dFilletRadii[1] * System.Math.Cos(this.m_dSecantAngle);
            rF[rlNumEquations++] = vDiff.Dot(vNormalCross);
            // Tolerance scales with the size of the offset point's coordinates; for ConversionTol
            // 1e-9 and a largest coordinate of 100, dTol is about 1.01e-7.
            double dTol = this.ConversionTol * (1.0 + offsetPoint1.MaxDimension);
            if (System.Math.Abs(vDiff.x) < dTol && System.Math.Abs(vDiff.y) < dTol && System.Math.Abs(vDiff.z) < dTol)
            {
                rbFoundAnswer = true;
            }
        }
        /// <summary>
        /// Runs only when no second surface has been chosen yet. It then takes the other rail's
        /// offset surface, finds a start uv2 near surface 1's guess point, and refines both uv
        /// pairs with a plane solve. The second surface's two parameters, intervals and periodicity
        /// flags are appended at the end of the arrays.
        /// </summary>
        public override void LoadInitialValues(int rlNumVariables, int lRailIndex, IwSurface crSurface1, int lSurface1Index, ref IwSurface rpSurface2, ref int rlSurface2Index, IwExtentNd rIntervals, IwTArray<bool> rPeriodicities, IwTArray<double> rGuessT)
        {
            if (rpSurface2 != null)
            {
                return;
            }
            int lOtherRail = 1 - lRailIndex;
            rpSurface2 = this.m_pSurfaces[lOtherRail];
            IwVector2d uv1 = new IwVector2d(rGuessT[lSurface1Index], rGuessT[lSurface1Index + 1]);
            IwVector2d uv2 = default(IwVector2d);
            IwVector3d point1 = default(IwVector3d);
            crSurface1.EvaluatePoint(uv1, out point1);
            IwSurface baseSurface = (crSurface1 as IwOffsetSurface).BaseSurface;
            IwSurface baseSurface2 = (rpSurface2 as IwOffsetSurface).BaseSurface;
            IwExtent2d naturalUVDomain = crSurface1.NaturalUVDomain;
            IwExtent2d naturalUVDomain2 = rpSurface2.NaturalUVDomain;
            IwSolutionArray iwSolutionArray = new IwSolutionArray(16);
            IwCurve edgeCurve = null;
            double dEdgeParam = 0.0;
            // If the other rail has a trimmed edgeuse, the start uv2 comes from the trim curve at
            // the edge parameter closest to point1.
            if (this.m_pEdgeuses[lOtherRail] != null && this.m_pEdgeuses[lOtherRail].UVTrimCurve != null)
            {
                edgeCurve = this.m_pEdgeuses[lOtherRail].Edge.Curve;
                IwExtent1d interval = this.m_pEdgeuses[lOtherRail].Edge.Interval;
                edgeCurve.GlobalPointSolve(interval, IwSolverOperationType.Minimize, point1, this.m_dApproximationTol, null, null, IwSolutionRequestedType.Single, iwSolutionArray);
                if (iwSolutionArray.Size != 1)
                {
                    IwAssert.Fails();
                }
                IwSolution iwSolution = iwSolutionArray[0];
                dEdgeParam = iwSolution.m_vStart[0];
                // On a closed edge the closest parameter can land on either side of the seam.
                // Dropping the edge point along surface 1's inward vector picks a parameter, and
                // that one replaces the first when the drop succeeds.
                if (edgeCurve.IsClosed(interval))
                {
                    IwVector3d edgePoint = default(IwVector3d);
                    edgeCurve.EvaluatePoint(dEdgeParam, out edgePoint);
                    IwVector3d result = default(IwVector3d);
                    crSurface1.ComputeInwardVector(uv1, out result);
                    double dDistance;
                    double dDroppedParam;
                    bool bDropped;
                    edgeCurve.DropPoint(interval, edgePoint, result, this.m_dApproximationTol, null, out bDropped, out dDroppedParam, out dDistance);
                    if (bDropped)
                    {
                        dEdgeParam = dDroppedParam;
                    }
                }
                IwCurve uVTrimCurve = this.m_pEdgeuses[lOtherRail].UVTrimCurve;
                IwVector3d trimPoint = default(IwVector3d);
                uVTrimCurve.EvaluatePoint(dEdgeParam, out trimPoint);
                uv2.x = trimPoint.x;
                uv2.y = trimPoint.y;
                IwSolution localSolution = default(IwSolution);
                bool solutionFound;
                rpSurface2.LocalPointSolve(naturalUVDomain2, IwSolverOperationType.Minimize, point1, uv2, out solutionFound, ref localSolution);
                // The local solve result is kept only if its distance is below |r0| + |r1|;
                // otherwise the trim-curve uv stays.
                if (solutionFound && localSolution.m_vStart.m_dSolutionValue < System.Math.Abs(this.m_dFilletRadii[0]) + System.Math.Abs(this.m_dFilletRadii[1]))
                {
                    uv2.x = localSolution.m_vStart[0];
                    uv2.y = localSolution.m_vStart[1];
                }
            }
            else
            {
                // Without an edge, uv2 is the global closest point on the other base surface to
                // point1.
                baseSurface2.GlobalPointSolve(baseSurface2.NaturalUVDomain, IwSolverOperationType.Minimize, point1, 1E-24, null, IwSolutionRequestedType.Single, iwSolutionArray);
                if (iwSolutionArray.Size != 1)
                {
                    IwAssert.Fails();
                }
                IwSolution iwSolution = iwSolutionArray[0];
                uv2.x = iwSolution.m_vStart[0];
                iwSolution = iwSolutionArray[0];
                uv2.y = iwSolution.m_vStart[1];
            }
            IwVector3d vNormal1 = default(IwVector3d);
            IwVector3d vNormal2 = default(IwVector3d);
            baseSurface.EvaluateNormal(uv1, true, true, out vNormal1);
            baseSurface2.EvaluateNormal(uv2, true, true, out vNormal2);
            vNormal1.Unitize();
            vNormal2.Unitize();
            IwVector3d planeNormal = default(IwVector3d);
            IwVector3d planeOrigin;
            // The guess plane passes through the edge point with the edge tangent as normal, or,
            // without an edge, through point1 with n1 × n2 as normal.
            if (edgeCurve != null)
            {
                IwVector3d[] edgeDerivs = new IwVector3d[2];
                edgeCurve.Evaluate(dEdgeParam, 1, true, edgeDerivs);
                planeOrigin = edgeDerivs[0];
                planeNormal = edgeDerivs[1];
            }
            else
            {
                planeOrigin = point1;
                planeNormal = vNormal1 * vNormal2;
            }
            IwVector2d uvMin = default(IwVector2d);
            IwVector2d uvMax = default(IwVector2d);
            uvMin.x = rIntervals[lSurface1Index].Min;
            uvMin.y = rIntervals[lSurface1Index + 1].Min;
            uvMax.x = rIntervals[lSurface1Index].Max;
            uvMax.y = rIntervals[lSurface1Index + 1].Max;
            // Surface 1 is limited to its current solve intervals. Surface 2's domain grows on
            // every side by its diagonal times the extension factor; [0,1]×[0,2] with factor 0.1
            // becomes [−0.1,1.1]×[−0.2,2.2].
            naturalUVDomain.SetMinMax(uvMin, uvMax);
            IwVector2d diagonalVector = naturalUVDomain2.DiagonalVector;
            diagonalVector *= this.m_dSurfaceExtensionFactor;
            uvMin.x = naturalUVDomain2.Min.x - diagonalVector.x;
            uvMin.y = naturalUVDomain2.Min.y - diagonalVector.y;
            uvMax.x = naturalUVDomain2.Max.x + diagonalVector.x;
            uvMax.y = naturalUVDomain2.Max.y + diagonalVector.y;
            naturalUVDomain2.SetMinMax(uvMin, uvMax);
            bool success = false;
            IwTsectPnt tsectPnt = new IwTsectPnt();
            // GuessPointOnPlaneSolve takes the active rail's surface first, so the tsectPnt
            // indices for uv1 and uv2 swap between rails.
            if (lRailIndex == 0)
            {
                this.GuessPointOnPlaneSolve(planeOrigin, planeNormal, naturalUVDomain, naturalUVDomain2, uv1, uv2, success, tsectPnt);
                if (!success)
                {
                    IwAssert.Fails();
                }
                uv1.x = tsectPnt.m_vUVCurvePV[0, 0].x;
                uv1.y = tsectPnt.m_vUVCurvePV[0, 0].y;
                uv2.x = tsectPnt.m_vUVCurvePV[1, 0].x;
                uv2.y = tsectPnt.m_vUVCurvePV[1, 0].y;
                // The other surface's uv is moved by twice the UV projection of
                // −orientation·radius·sin(angle)·normal; at angle 0 the sine is 0 and nothing
                // moves.
                IwVector3d pV = -this.m_dOrientations[1] * this.m_dFilletRadii[1] * System.Math.Sin(this.m_dSecantAngle) * vNormal1;
                IwVector2d proj;
                baseSurface2.DropVector(uv2, true, true, pV, out proj);
                uv2 += proj * 2.0;
            }
            else
            {
                this.GuessPointOnPlaneSolve(planeOrigin, planeNormal, naturalUVDomain2, naturalUVDomain, uv2, uv1, success, tsectPnt);
                if (!success)
                {
                    IwAssert.Fails();
                }
                uv1.x = tsectPnt.m_vUVCurvePV[1, 0].x;
                uv1.y = tsectPnt.m_vUVCurvePV[1, 0].y;
                uv2.x = tsectPnt.m_vUVCurvePV[0, 0].x;
                uv2.y = tsectPnt.m_vUVCurvePV[0, 0].y;
                IwVector3d pV2 = -this.m_dOrientations[0] * this.m_dFilletRadii[0] * System.Math.Sin(this.m_dSecantAngle) * vNormal2;
                IwVector2d proj2;
                baseSurface.DropVector(uv1, true, true, pV2, out proj2);
                uv1 += proj2 * 2.0;
            }
            // The new intervals are written at rGuessT.Size before uv2 is appended, so they line
            // up with the two slots that uv2 then fills; rlSurface2Index points at the same slots.
            rIntervals[rGuessT.Size] = new IwExtent1d(naturalUVDomain2.Min.x, naturalUVDomain2.Max.x);
            rIntervals[rGuessT.Size + 1] = new IwExtent1d(naturalUVDomain2.Min.y, naturalUVDomain2.Max.y);
            rPeriodicities.Add(false);
            rPeriodicities.Add(false);
            rlSurface2Index = rGuessT.Size;
            rGuessT[lSurface1Index] = uv1.x;
            rGuessT[lSurface1Index + 1] = uv1.y;
            rGuessT.Add(uv2.x);
            rGuessT.Add(uv2.y);
        }
    }
}
