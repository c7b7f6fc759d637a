using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>Class that associates an input surface side with another surface side surface side.</summary>
    /// <remarks>
    ///  <para>  
    ///  IwBlendingSurface has or inherits from this class to associate it with isoparameter 
    ///  sides of input surfaces that have a surface side match with sides of other input 
    ///  surfaces.
    ///  </para>
    /// </remarks>
    public class IwSideStepOff : IwAObject
    {
        // member variables ==============================================
        /// <summary>An isoparameter boundary of a surface.</summary>
        public IwSurfaceIsoBoundary m_vBoundary;

        /// <summary>Parameter to use to draw a 'step off' curve.</summary>
        public double m_dUVStepOffParameter;

        /// <summary>Pointer to the surface that this side belongs to.</summary>
        public IwBlendingSurface m_pOwningBlend;

        /// <summary>Pointer to the blend definition that this side is part of.</summary>
        public IwBlendDefinition m_pBlendDef;

        /// <summary>Initializing constructor.</summary>
        /// <param name="pOwningBlend">owning surface</param>
        /// <param name="pBlendDef">blend definition to add this side to</param>
        /// <param name="crBoundary">isoparameter boundary</param>
        public IwSideStepOff(IwBlendingSurface pOwningBlend, IwBlendDefinition pBlendDef,
            IwSurfaceIsoBoundary crBoundary)
        {
            m_pOwningBlend = pOwningBlend;
            m_pBlendDef = pBlendDef;
            m_vBoundary = crBoundary;

            // The side adds itself to its owning surface and, if given, to its definition; callers
            // that discard a side must take it out of those lists again.
            m_pOwningBlend.m_vSides.Add(this);

            if (m_pBlendDef != null)
            {
                m_pBlendDef.m_vSides.Add(this);
            }
        }

        /// <summary>Create blend section from input surface side.</summary>
        /// <remarks>Surface sides may be trimmed or otherwise approximate.  
        ///  This method constructs an exact approximation for the boundary.</remarks>
        /// <param name="bOutwardTangentField">direction to build the blend from the boundary</param>
        /// <returns>new blend section</returns>
        public IwBlendSection CreateBlendSection(bool bOutwardTangentField)
        {
            // Once trimming has run, the trimmed copy is used so the cross section follows the
            // trimmed edge.
            IwSurface pWorkingSurface = m_pOwningBlend.m_pTrimmedSurface;
            if (pWorkingSurface == null)
            {
                pWorkingSurface = m_pOwningBlend.Surface;
            }

            IwAssert.NotNull(pWorkingSurface);

            IwSurfaceBlendExec pExec = m_pOwningBlend.m_pExec;

            IwCurve pIsoCurve = m_vBoundary.CreateIsoCurve();

            // inflation direction
            IwVector2d vInward = m_vBoundary.GetUVBinormal(); // inward is to the right
            // The binormal points into the surface, so it is flipped when the field has to point
            // outward.
            if (bOutwardTangentField)
            {
                vInward = -vInward;
            }

            // determine appropriate inflation magnitude from the curve information
            double dCurveLength = pIsoCurve.ApproximateLength(pIsoCurve.NaturalInterval, 5);
            // The tangent length grows with edge length; for example, a 20-unit edge gives 1 + 20
            // / 5 = 5.
            double dInflationMag = 1.0 + dCurveLength / 5.0;

            // create an offset cross section surface
            IwDerivSurfDefinition pDerivResult = new IwDerivSurfDefinition();


            IwDerivMorph vMorph = new IwDerivMorph();
            vMorph.m_dParameter = 0.0;
            vMorph.m_dTanLength = dInflationMag;
            vMorph.m_dRotationAroundCurveDeg = 0.0;
            vMorph.m_dRotationAlongCurveDeg = 0.0;
            vMorph.m_dRadiusOfCurvature = 0.0;

            pDerivResult.m_vMorphs.Add(vMorph);

            // Three samples per knot plus three; for example, 4 natural knots give 15 samples.
            pDerivResult.m_lNumSamples = pIsoCurve.NumberNaturalKnots * 3 + 3;
            pDerivResult.m_eCurvatureType = IwCurvatureType.G3FromSurface;

            Teltazo.SolidsSharp.Surface.IwBSplineSurface pOutputSurface = null;
            pDerivResult.CreateIsoDerivativeSurface(pIsoCurve, null, pWorkingSurface, vInward,
                pExec.m_dTolerance, pOutputSurface);

            return new IwBlendSection(pIsoCurve, pOutputSurface, IwSrfParamType.VDirection, true);
        }

        /// <summary>Evaluate 3-D space position of a point on a surface side, parameterized 
        /// from 0 to 1.0 along the side.</summary>
        /// <param name="dParameter">normalized parameter along the side</param>
        /// <param name="rPoint">output point</param>
        public void NormalizedEvaluatePoint(double dParameter, out IwVector3d rPoint)
        {
            // pSurface is not used; the point comes only from the boundary.
            IwSurface pSurface = m_pOwningBlend.Surface;

            IwVector3d dummyPointDeriv1 = new IwVector3d(); // dummy
            IwVector2d dummyParam = new IwVector2d(); // dummy

            rPoint = new IwVector3d();

            m_vBoundary.NormalizedEvaluate(dParameter, out rPoint, out dummyPointDeriv1, out dummyParam);
        }

        /// <summary>Check if this surface comes into contact with another wihout a slope or curvature discontinuity.</summary>
        /// <param name="pOther">surface side to compare with</param>
        /// <param name="lNumTestPoints">number of sample points</param>
        /// <returns>true if smooth, false if not</returns>
        public bool IsSmoothTransition(IwSideStepOff pOther, int lNumTestPoints)
        {
            IwSurface pMySurface = m_pOwningBlend.Surface;
            IwSurface pOtherSurface = pOther.m_pOwningBlend.Surface;

            IwVector3d vNorm1 = new IwVector3d();
            IwVector3d vNorm2 = new IwVector3d();
            IwVector2d vDeriv1 = new IwVector2d();
            IwVector2d vDeriv2 = new IwVector2d();

            IwVector3d vLeft1 = new IwVector3d();
            IwVector3d vLeft2 = new IwVector3d();

            for (int i = 0; i < lNumTestPoints; i++)
            {
                // Samples are spread evenly from 0 to 1 inclusive; for example, 5 points give 0,
                // 0.25, 0.5, 0.75, 1. A count of 1 divides by zero.
                double dParameter = i * 1.0 / (lNumTestPoints - 1);
                m_vBoundary.NormalizedEvaluate(dParameter, out vLeft1, out vNorm1, out vDeriv1);
                pOther.m_vBoundary.NormalizedEvaluate(dParameter, out vLeft2, out vNorm2, out vDeriv2);

                // verify the directions are opposite within one degree
                double dAngle;
                vNorm1.AngleBetweenInRadians(vNorm2, out dAngle);
                // Normals must be within one degree of opposite at every sample; the smallest
                // accepted angle is pi minus pi/180 radians.
                if (dAngle < System.Math.PI - System.Math.PI / 180.0)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
