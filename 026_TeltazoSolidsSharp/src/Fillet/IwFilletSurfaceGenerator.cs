using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SolidsSharp.Fillet
{
    //*******
    /// <summary>
    /// This is an abstract base for objects that build such cross-section
    /// curves.
    /// </summary>
    public abstract class IwFilletSurfaceGenerator : IwAObject
    {
        /// <summary>
        /// Rail usage starts at 1 and is passed on to the blend construction.
        /// </summary>
        public IwFilletSurfaceGenerator()
        {
            m_lRailUsage = 1;
        }

        public int m_lRailUsage;

        public void SetRailUsage(int lRailUsage)
        {
            m_lRailUsage = lRailUsage;
        }

        //*******
        /// <summary>
        /// Computes the cross-section curve shape used to build the fillet
        /// surface.
        /// </summary>
        /// <remarks>
        /// This abstract routine finds the cross-section plane shape used to
        /// build the fillet surface.
        /// </remarks>
        /// <version>   Ilxa 7.1.3    </version>
        public abstract void CreateCrossSection(
            IwSurface pSurf1, IwSurface pSurf2,
            IwVector2d? pUV1, IwVector2d? pUV2,
            IwVector3d sCenter,
            IwVector3d sP1, IwVector3d sP2,
            double dApproximationTol,
            out IwCurve rpCrossSectionCurve);

        //*******
        /// <summary>
        /// Computes the fillet surface given the rail (spine) curves and
        /// cross-section curves.
        /// </summary>
        /// <remarks>
        /// The routine aligns the cross-section curve with the rail
        /// curves and builds a surface from these aligned curves.
        /// </remarks>
        /// <version>   Ilxa 7.1.3    </version>
        public abstract void CreateSurface(IwFilletSolver rFilletSolver,
            IwBSplineCurve pCenterLine,
            IwBSplineCurve pRail1Curve,
            IwBSplineCurve pRail2Curve,
            IwTArray<IwTsectPnt> crFilletPoints,
            IwSurface pSurf1, IwCurve pUV1,
            IwSurface pSurf2, IwCurve pUV2,
            out IwBSplineSurface rpFilletSurface);

        public abstract IwFilletSurfaceGeneratorType FilletSurfaceGeneratorType { get; }
    }

    //****************
    /// <summary>
    /// Builds a standard linear cross-section surface fillet.
    /// </summary>
    /// <remarks>
    /// none.
    ///
    /// </remarks>
    /// <version>   Ilxa 7.1.3    </version>
    /// 
    public class IwLinearCrossSectionFSG : IwFilletSurfaceGenerator
    {
        public IwLinearCrossSectionFSG()
        {
            // Empty.
        }

        public override void CreateCrossSection(
            IwSurface pSurf1, IwSurface pSurf2,
            IwVector2d? pUV1, IwVector2d? pUV2,
            IwVector3d sCenter,
            IwVector3d sP1, IwVector3d sP2,
            double dApproximationTol,
            out IwCurve rpCrossSectionCurve)
        {
            // The straight cross-section only joins the two contact points; the center and the
            // surfaces are not used.
            IwCurve.CreateLineSegment(
                3, false,
                sP1,
                sP2,
                out rpCrossSectionCurve);
        }

        public override void CreateSurface(IwFilletSolver rFilletSolver,
            IwBSplineCurve pCenterLine,
            IwBSplineCurve pRail1Curve,
            IwBSplineCurve pRail2Curve,
            IwTArray<IwTsectPnt> crFilletPoints,
            IwSurface pSurf1, IwCurve pUV1,
            IwSurface pSurf2, IwCurve pUV2,
            out IwBSplineSurface rpFilletSurface)
        {
            // The linear fillet is a ruled surface between the two rails; the cross-section curves
            // and fillet points are not used.
            IwBSplineSurface.CreateRuledSurface(
                pRail1Curve,
                pRail2Curve,
                IwSrfParamType.VDirection,
                out rpFilletSurface);
        }

        public override IwFilletSurfaceGeneratorType FilletSurfaceGeneratorType
        {
            get { return IwFilletSurfaceGeneratorType.Linear; }
        }
    }

    //*****************************************************************
    public class IwCircularCrossSectionFSG : IwFilletSurfaceGenerator
    {
        private bool m_bApproximateArcs;
        private double m_dTolPercentRadius;
        private bool m_bMirrored;
        private bool m_bComplement;

        public IwCircularCrossSectionFSG(
            bool bApproximateArcs,
            double dTolPercentRadius,
            bool bMirror,
            bool bComplement)
        {
			// Arc approximation is always off here, whatever bApproximateArcs says, so exact
			// circle segments are built.
			m_bApproximateArcs = false;
			m_dTolPercentRadius = dTolPercentRadius;
			m_bMirrored = bMirror;
			m_bComplement = bComplement;
        }

        public double GetTolPercentRadius()
        {
            return m_dTolPercentRadius;
        }
        public bool GetApproximateArcs()
        {
            return m_bApproximateArcs;
        }

        //*******
        /// <summary>
        /// Create a cross-section object class instance.
        /// </summary>
        /// <remarks>
        /// This method is called with the points of intersection that were
        /// found during the stepping of the fillet solver. If the fillet solver
        /// figured out any of these points needed to snap to surfaces then it
        /// would have been done by this time - you should not attempt to
        /// compute any more hard intersections here (or else Injurious hangs
        /// may result).
        /// </remarks>
        /// <version>   Ilxa 7.1.3    </version>
        public override void CreateCrossSection(
            IwSurface pSurf1, IwSurface pSurf2,
            IwVector2d? pUV1, IwVector2d? pUV2,
            IwVector3d sCenter,
            IwVector3d sP1, IwVector3d sP2,
            double dApproximationTol,
            out IwCurve rpCrossSectionCurve)
        {
            IwVector3d sVec1 = sP1 - sCenter;
            IwVector3d sVec2 = sP2 - sCenter;

            IwBSplineCurve pXSecCurve = null;

            double dDist1 = (sVec1).Length();
            double dDist2 = (sVec2).Length();

            // A contact point on the center makes a zero radius, and radii differing by more than
            // a tenth of the first are rejected.
            if (dDist1 < 1e-12 || dDist2 < 1e-12)
            {
                IwAssert.Fails();
            }
            else if (Math.Abs(dDist1 - dDist2) > dDist1 / 10.0)
            {
                IwAssert.Fails();
            }

            sVec1.Unitize();
            sVec2.Unitize();

            double dSweptAngle;
            // The cross product gives the normal of the arc plane; parallel vectors would make it
            // zero.
            IwVector3d sNorm = sVec1 * sVec2;
            sNorm.Unitize();
            sNorm.CCWAngleBetweenInRadians(sVec1, sVec2, out dSweptAngle);

            if (Math.Abs(dSweptAngle) < 1e-06)
                IwAssert.Fails();

            if (Math.Abs(dSweptAngle) > 3.141591653589793)
                IwAssert.Fails();

            // The normal is flipped when the angle is negative, so the second measure is positive
            // and sweeps from sP1 to sP2.
            if (dSweptAngle < 0)
                sNorm = -sNorm;

            sNorm.CCWAngleBetweenInRadians(sVec1, sVec2, out dSweptAngle);

            // Don't think it can happen, cheap to check.
            if (dSweptAngle < 1e-12)
                IwAssert.Fails();

            IwAxis2Placement sCirPlc = new IwAxis2Placement(false);
            IwVector3d sXVec = sNorm * sVec1;
            IwVector3d sZVec = sXVec * sNorm;

            // The complement takes the other side of the circle, so the sweep becomes 2π minus the
            // angle, for example 90° becomes 270°.
            if (m_bComplement)
            {
                sXVec = -sXVec;
                dSweptAngle = 2.0 * Math.PI - dSweptAngle;
            }

            sZVec.Unitize();
            sXVec.Unitize();

            sCirPlc.SetCanonical(sCenter, sZVec, sXVec);

            // dDist1 is used as the radius, which is why the two distances must agree to within a
            // tenth.
            if (m_bApproximateArcs == true)
                IwBSplineCurve.ApproximateArc(
                    3,
                    null,
                    sCirPlc,
                    dDist1,
                    0.0,
                    dSweptAngle * 180.0 / Math.PI,
                    m_dTolPercentRadius,
                    out pXSecCurve);
            else
                IwBSplineCurve.CreateCircleSegment(
                    3,
                    sCirPlc,
                    dDist1,
                    0.0,
                    dSweptAngle * 180.0 / Math.PI,
                    IwNurbCircleParam.Quadric,
                    out pXSecCurve);

            rpCrossSectionCurve = pXSecCurve;
        }

        public override void CreateSurface(IwFilletSolver rFilletSolver,
            IwBSplineCurve pCenterLine,
            IwBSplineCurve pRail1Curve,
            IwBSplineCurve pRail2Curve,
            IwTArray<IwTsectPnt> crFilletPoints,
            IwSurface pSurf1, IwCurve pUV1,
            IwSurface pSurf2, IwCurve pUV2,
            out IwBSplineSurface rpFilletSurface)
        {
            double dApproximationTol = rFilletSolver.ApproximationTol;
            bool bNeedG1Continuity = false;

            IwFilletSolverType eOutterType = rFilletSolver.SolverType;

            // G1 continuity is not requested here; the solver type read above is not used.
            CreateSurfaceFromCurves(
                pCenterLine,
                pRail1Curve,
                pRail2Curve,
                dApproximationTol,
                bNeedG1Continuity, // this should only be used for constant radius fillets
                pSurf1, pUV1,
                pSurf2, pUV2,
                out rpFilletSurface);
        }

        public void CreateSurfaceFromCurves(
            IwBSplineCurve rCenterLine,
            IwBSplineCurve rRail1Curve,
            IwBSplineCurve rRail2Curve,
            double dApproximationTol,
            bool bNeedG1Continuity,
            IwSurface pSurf1, IwCurve pUV1,
            IwSurface pSurf2, IwCurve pUV2,
            out IwBSplineSurface rpFilletSurface)
        {
            rpFilletSurface = null;
            IwStatus sts = IwBlendSurface.CreateCircularFilletFromCurves(
                rCenterLine,
                rRail1Curve,
                rRail2Curve,
                dApproximationTol,
                m_lRailUsage,
                bNeedG1Continuity,
                m_bApproximateArcs,
                m_bComplement,
                m_bMirrored,
                m_dTolPercentRadius,
                out rpFilletSurface);
        }

        //*******
        /// <summary>
        /// Builds a fillet from the curves but also returns new rail curves
        /// that were used in the surface definition.
        /// </summary>
        /// <remarks>
        /// none.
        /// </remarks>
        /// <version>   Ilxa 7.1.3    </version>
        public IwStatus CreateSurfaceFromCurvesWithNewRailCrvs(
            IwBSplineCurve rCenterLine,
            IwBSplineCurve rRail1Curve,
            IwBSplineCurve rRail2Curve,
            double dApproximationTol,
            bool bNeedG1Continuity,
            IwSurface pSurf1, IwBSplineCurve pUV1,
            IwSurface pSurf2, IwBSplineCurve pUV2,
            out IwBSplineSurface rpFilletSurface,
            IwTArray<IwBSplineCurve> optNewRailCrvs = null)
      {
            IwStatus sts;

            // The status of the blend call is returned to the caller.
            sts = IwBlendSurface.CreateCircularFilletFromCurves(
                rCenterLine,
                rRail1Curve,
                rRail2Curve,
                dApproximationTol,
                m_lRailUsage,
                bNeedG1Continuity,
                m_bApproximateArcs,
                m_bComplement,
                m_bMirrored,
                m_dTolPercentRadius,
                out rpFilletSurface,
                optNewRailCrvs);

            return sts;
        }

        public override IwFilletSurfaceGeneratorType FilletSurfaceGeneratorType
        {
            get { return IwFilletSurfaceGeneratorType.Circular; }
        }
    }
}
