using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    ///   <para> Constructs a circle fillet through two input surfaces. For each radius
    ///   location, there is a corresponding center position on a center curve. The circle 
    ///   may have a variable radius along the center path. Tangencies to the input surfaces 
    ///   are defined by pairs of surface UV parameters. 
    /// </para>
    ///   <para> The interval of the v parameter in the law-curve must match the
    ///   interval of the center curve (i.e. law.GetInterval (v)). That is, the v
    ///   values of the law are used as the t values of the center curve.
    /// </para>
    /// </summary>
    public class IwVariableRadiusSurfaceSurfaceFS : IwVariableRadiusFS
    {

        /// <summary> Constructor </summary>
        public IwVariableRadiusSurfaceSurfaceFS(double dApproximationTol, double dAngleTolerance, double dTangencyTolerance, IwSurface pSurface, IwSurface pSurface2, double dOffsetOrientation, double dOffsetOrientation2, IwCurve pCenterCurve, IwLawCurve rFilletLaw, bool bLawOrientation)
            : base(dApproximationTol, dAngleTolerance, dTangencyTolerance, pSurface, pSurface2, dOffsetOrientation, dOffsetOrientation2, pCenterCurve, rFilletLaw, bLawOrientation) { }

        /// <summary> Gets the name of the type </summary>
        public override void GetName(string pcMyName)
        {
            pcMyName = "Variable Radius Surface-Surface";
        }
        /// <summary> Determines the derived type </summary>
        public override IwFilletSolverType SolverType => IwFilletSolverType.VariableRadiusSurfaceSurface;

        /// <summary> 
        ///   Loads the Jacobian and evaluate the vector function for the fillet solver
        ///   For the format of the Jacobian matrix and the vector function see the class:
        ///   <see cref="IwFilletSolver"/>. A different Jacobian exists for each type of fillet.
        /// </summary>
        public override void LoadJacobian(
          ref int rlNumEquations,             // In:  Current number of equations,
                                              // Out: Number of equations being solved for 
          ref int rlNumParameters,            // In:  Number of columns in the DxDy Jacobian,
                                              // Out: Number of parameters actually used
          int lRailIndex,                     // In:  New surface to load into pArray
          IwSurface rpSurface1,                 // In:  Surface used to hold SSI
          ref int rlSurf1Offset,              // In:  Offset to surface used to hold SSI
          IwSurface rpSurface2,                 // In:  Surface used to hold SSI
          ref int rlSurf2Offset,              // In:  Offset to surface used to hold SSI
          IwTArray<double> crX,                   // Current positions on SSIs and center curves 
          IwTArray<double> rF,                    // Out: Vector of negative residuals
          IwMatrix pOptJacobian,              // Out: NULL if DxDy should not be written out
          out bool rbFoundAnswer               // Out: True if desired answer confirmed
        )
        {
            rbFoundAnswer = false;

            int lSurf1UOffset = rlNumParameters;
            rlNumParameters += 2;

            if (lRailIndex == 0)
            {
                if (rpSurface1 != null)
                {
                    if (((IwOffsetSurface)rpSurface1).BaseSurface == m_pSurfaces[0].BaseSurface)
                    {
                        lSurf1UOffset = rlSurf1Offset;
                        rlNumParameters -= 2;
                    }
                }
            }

            if (lRailIndex == 1)
            {
                if (rpSurface2 != null)
                {
                    if (((IwOffsetSurface)rpSurface2).BaseSurface == m_pSurfaces[0].BaseSurface)
                    {
                        lSurf1UOffset = rlSurf2Offset;
                        rlNumParameters -= 2;
                    }
                }
            }

            int lSurf2UOffset = rlNumParameters;
            rlNumParameters += 2;
            if (lRailIndex == 1)
            {
                if (rpSurface1 != null)
                {
                    if (((IwOffsetSurface)rpSurface1).BaseSurface == m_pSurfaces[1].BaseSurface)
                    {
                        lSurf2UOffset = rlSurf1Offset;
                        rlNumParameters -= 2;
                    }
                }
            }

            if (lRailIndex == 0)
            {
                if (rpSurface2 != null)
                {
                    if (((IwOffsetSurface)rpSurface2).BaseSurface == m_pSurfaces[1].BaseSurface)
                    {
                        lSurf2UOffset = rlSurf2Offset;
                        rlNumParameters -= 2;
                    }
                }
            }

            double dScalarOffsetOffset = crX[rlNumParameters];
            rlNumParameters++;

            double[] adScalarOffsetDerivs = new double[3];
            m_rLaw.Evaluate(dScalarOffsetOffset, m_vLawInterval, m_bLawOrientation, adScalarOffsetDerivs);

            double dScalarOffset = adScalarOffsetDerivs[0];
            double dScalarOffsetDeriv = adScalarOffsetDerivs[1];

            IwVector3d vS1Point, vS1UDeriv, vS1VDeriv, vS1UVDeriv, vS1UUDeriv, vS1VVDeriv;
            IwVector2d vS1Pos = new IwVector2d(crX[lSurf1UOffset], crX[lSurf1UOffset + 1]);
            m_pSurfaces[0].SetOffsetDistance(0);
            m_pSurfaces[0].Evaluate2ndDerivatives(vS1Pos, true, true,
                                out vS1Point, out vS1UDeriv, out vS1VDeriv,
                        out vS1UVDeriv, out vS1UUDeriv, out vS1VVDeriv);

            IwVector3d vS2Point, vS2UDeriv, vS2VDeriv, vS2UVDeriv, vS2UUDeriv, vS2VVDeriv;
            IwVector2d vS2Pos = new IwVector2d(crX[lSurf2UOffset], crX[lSurf2UOffset + 1]);
            m_pSurfaces[1].SetOffsetDistance(0);
            m_pSurfaces[1].Evaluate2ndDerivatives(vS2Pos, true, true,
                                            out vS2Point, out vS2UDeriv, out vS2VDeriv,
                                    out vS2UVDeriv, out vS2UUDeriv, out vS2VVDeriv);

            double dS1UDeriv2 = vS1UDeriv.LengthSquared();
            double dS1VDeriv2 = vS1VDeriv.LengthSquared();
            double dS2UDeriv2 = vS2UDeriv.LengthSquared();
            double dS2VDeriv2 = vS2VDeriv.LengthSquared();

            if (dS1UDeriv2 < 1.0E-24 || dS1VDeriv2 < 1.0E-24 || dS2UDeriv2 < 1.0E-24 || dS2VDeriv2 < 1.0E-24)
            {
                IwAssert.Fails();
            }

            IwVector3d vS1U1 = vS1UDeriv * vS1VDeriv;
            IwVector3d vS2U1 = vS2UDeriv * vS2VDeriv;

            if (vS1U1.LengthSquared() < 1.0E-24)
            {
                IwAssert.Fails();
            }
            if (vS2U1.LengthSquared() < 1.0E-24)
            {
                IwAssert.Fails();
            }
            IwVector3d vDS1UDu = vS1UDeriv.DerivativeOfCrossProduct(vS1VDeriv, vS1UUDeriv, vS1UVDeriv);
            IwVector3d vDS1UDv = vS1UDeriv.DerivativeOfCrossProduct(vS1VDeriv, vS1UVDeriv, vS1VVDeriv);

            IwVector3d vDS2UDu = vS2UDeriv.DerivativeOfCrossProduct(vS2VDeriv, vS2UUDeriv, vS2UVDeriv);
            IwVector3d vDS2UDv = vS2UDeriv.DerivativeOfCrossProduct(vS2VDeriv, vS2UVDeriv, vS2VVDeriv);

            IwVector3d vDs = vS1U1 * vS2U1; // Unnormalized Tangent                          
            IwVector3d vDSUD0 = vDS1UDu * vS2U1;
            IwVector3d vDSUD1 = vDS1UDv * vS2U1;

            IwVector3d vDSVD0 = vS1U1 * vDS2UDu;
            IwVector3d vDSVD1 = vS1U1 * vDS2UDv;

            IwVector3d vNS1UDeriv = m_dOrientations[0] * vS1U1.UnitizedDerivative(vDS1UDu);
            IwVector3d vNS1VDeriv = m_dOrientations[0] * vS1U1.UnitizedDerivative(vDS1UDv);

            IwVector3d vNS2UDeriv = m_dOrientations[1] * vS2U1.UnitizedDerivative(vDS2UDu);
            IwVector3d vNS2VDeriv = m_dOrientations[1] * vS2U1.UnitizedDerivative(vDS2UDv);

            vS1U1 *= m_dOrientations[0];
            vS1U1.Unitize();
            vS2U1 = vS2U1 * m_dOrientations[1];
            vS2U1.Unitize();

            IwVector3d vDelta = vS1Point - vS2Point + dScalarOffset * (vS1U1 - vS2U1);       // Negative residuals!

            IwVector3d[] avCenterPosDerivs = new IwVector3d[3];
            EvaluateBaseCurve(dScalarOffsetOffset, 2, avCenterPosDerivs);
            IwVector3d vCenterPos = avCenterPosDerivs[0];
            IwVector3d vCenterTangent = avCenterPosDerivs[1];

            IwVector3d vDeltaPos = vS1Point - vCenterPos;

            int lTotalOffsetDeriv = rlNumParameters - 1;

            if (pOptJacobian != null)
            {
                int rlRowOffset = rlNumEquations;

                pOptJacobian[rlRowOffset, lSurf1UOffset] = vS1UDeriv.x + dScalarOffset * vNS1UDeriv.x;
                pOptJacobian[rlRowOffset, lSurf1UOffset + 1] = vS1VDeriv.x + dScalarOffset * vNS1VDeriv.x;

                pOptJacobian[rlRowOffset, lSurf2UOffset] = -vS2UDeriv.x - dScalarOffset * vNS2UDeriv.x;
                pOptJacobian[rlRowOffset, lSurf2UOffset + 1] = -vS2VDeriv.x - dScalarOffset * vNS2VDeriv.x;

                pOptJacobian[rlRowOffset, lTotalOffsetDeriv] = dScalarOffsetDeriv * (vS1U1.x - vS2U1.x);

                rlRowOffset++;

                pOptJacobian[rlRowOffset, lSurf1UOffset] = vS1UDeriv.y + dScalarOffset * vNS1UDeriv.y;
                pOptJacobian[rlRowOffset, lSurf1UOffset + 1] = vS1VDeriv.y + dScalarOffset * vNS1VDeriv.y;

                pOptJacobian[rlRowOffset, lSurf2UOffset] = -vS2UDeriv.y - dScalarOffset * vNS2UDeriv.y;
                pOptJacobian[rlRowOffset, lSurf2UOffset + 1] = -vS2VDeriv.y - dScalarOffset * vNS2VDeriv.y;

                pOptJacobian[rlRowOffset, lTotalOffsetDeriv] = dScalarOffsetDeriv * (vS1U1.y - vS2U1.y);

                rlRowOffset++;

                pOptJacobian[rlRowOffset, lSurf1UOffset] = vS1UDeriv.z + dScalarOffset * vNS1UDeriv.z;
                pOptJacobian[rlRowOffset, lSurf1UOffset + 1] = vS1VDeriv.z + dScalarOffset * vNS1VDeriv.z;

                pOptJacobian[rlRowOffset, lSurf2UOffset] = -vS2UDeriv.z - dScalarOffset * vNS2UDeriv.z;
                pOptJacobian[rlRowOffset, lSurf2UOffset + 1] = -vS2VDeriv.z - dScalarOffset * vNS2VDeriv.z;

                pOptJacobian[rlRowOffset, lTotalOffsetDeriv] = dScalarOffsetDeriv * (vS1U1.z - vS2U1.z);

                rlRowOffset++;

                pOptJacobian[rlRowOffset, lSurf1UOffset] = vDSUD0.Dot(vDeltaPos) + vDs.Dot(vS1UDeriv);
                pOptJacobian[rlRowOffset, lSurf1UOffset + 1] = vDSUD1.Dot(vDeltaPos) + vDs.Dot(vS1VDeriv);

                pOptJacobian[rlRowOffset, lSurf2UOffset] = vDSVD0.Dot(vDeltaPos);
                pOptJacobian[rlRowOffset, lSurf2UOffset + 1] = vDSVD1.Dot(vDeltaPos);

                pOptJacobian[rlRowOffset, lTotalOffsetDeriv] = vDs.Dot(-vCenterTangent);
            }

            rF[rlNumEquations++] = vDelta.x;
            rF[rlNumEquations++] = vDelta.y;
            rF[rlNumEquations++] = vDelta.z;

            rF[rlNumEquations++] = vDs.Dot(vDeltaPos);

            m_pSurfaces[0].SetOffsetDistance(dScalarOffset * m_dOrientations[0]);
            m_pSurfaces[1].SetOffsetDistance(dScalarOffset * m_dOrientations[1]);

            double dConversionToler = ConversionTol * (1.0 + vS1Point.MaxDimension);
            if (Math.Abs(vDelta.x) < dConversionToler && Math.Abs(vDelta.y) < dConversionToler && Math.Abs(vDelta.z) < dConversionToler
                && Math.Abs(rF[rlNumEquations - 1]) < dConversionToler)
            {
                rbFoundAnswer = true;
            }
        }
    }

}
