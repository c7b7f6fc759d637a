using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Linq;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// 
    /// A class which contains the parameters for making a freeform surface.   

    /// </summary>
    public class IwAdvancedSurfacing
    {
        /// <summary>
        /// Fields are public and may be set directly; the Set methods only assign and do no range
        /// checks.
        /// </summary>
        public IwSurfaceInterpolationType m_eSurfaceInterpolation;
        public int m_lNumberRailSteps;
        public int m_lNumberProfileSteps;
        public double m_d3DTolerance;
        public double m_dG2RadialTolerance;
        public double m_dG3VectorTolerance;
        public int m_lMaxSubdivisionLevel;
        public int m_lBlendDegree;
        public int m_lRailUsage;
        public int m_lSyncronizeDivisions;
        public bool m_bAutoOrientCurves;
        public bool m_bAutoOrientTangents;
        public int m_lContinuity;
        public bool m_bDivideAtBreaks;
        /// <summary>
        /// Field initialisers run before every constructor body, so this 15 degree default holds
        /// for all three constructors, none of which assign it.
        /// </summary>
        public double m_dCurveAngleToleranceDeg = 15.0;
        /// <summary>
        /// The initialiser value of 2.0 never survives construction: every constructor body
        /// overwrites it.
        /// </summary>
        public double m_dG1AngleToleranceDeg = 2.0;

        /// <summary>
        /// 
        /// Constructor which sets it to sensible defaults.
        /// </summary>
        /// <param name="d3DTolerance">The 3D geometric tolerance to use.</param> 
        /// <param name="dG1AngleToleranceDeg">The angle tolerance in degrees to use for G1 continuity between the non-open ends of the profile curves.</param> 
        /// <param name="dG2RadialTolerance">The radial tolerance to use for G2 continuity between the non-open ends of the profile curves.</param>
        /// <param name="dG3VectorTolerance">The curvature vector tolerance to use for G3 continuity between the non-open ends of the profile curves.</param>
        public IwAdvancedSurfacing(double d3DTolerance, double dG1AngleToleranceDeg, double dG2RadialTolerance, double dG3VectorTolerance)
        {

            // The tolerances are stored as given, with no check for negative or zero values.
            m_d3DTolerance = d3DTolerance;
            m_dG1AngleToleranceDeg = dG1AngleToleranceDeg;
            m_dG2RadialTolerance = dG2RadialTolerance;
            m_dG3VectorTolerance = dG3VectorTolerance;
            // Zero rail and profile steps is the default; per the setter docs the surface then has
            // 0 + 2 steps, the profile curves themselves.
            m_lNumberRailSteps = 0;
            m_lNumberProfileSteps = 0;
            m_eSurfaceInterpolation = IwSurfaceInterpolationType.Addaptive;
            // With adaptive fitting, level 6 caps spacing at (space between points)/2^6, i.e. one
            // sixty-fourth of the point spacing.
            m_lMaxSubdivisionLevel = 6;
            m_lBlendDegree = 1;
            m_lRailUsage = 0;
            m_lSyncronizeDivisions = 0;

        }


        /// <summary>
        /// 
        /// Copy constructor for IwAdvancedSurfacing.
        /// </summary>
        /// <param name="crSource">The object to copy.</param>
        public IwAdvancedSurfacing(IwAdvancedSurfacing crSource)
        {

            // This copies every field, including m_dCurveAngleToleranceDeg, so a copy keeps a
            // changed curve angle tolerance.
            m_eSurfaceInterpolation = crSource.m_eSurfaceInterpolation;
            m_lNumberRailSteps = crSource.m_lNumberRailSteps;
            m_lNumberProfileSteps = crSource.m_lNumberProfileSteps;
            m_d3DTolerance = crSource.m_d3DTolerance;
            m_dG1AngleToleranceDeg = crSource.m_dG1AngleToleranceDeg;
            m_dG2RadialTolerance = crSource.m_dG2RadialTolerance;
            m_dG3VectorTolerance = crSource.m_dG3VectorTolerance;
            m_lMaxSubdivisionLevel = crSource.m_lMaxSubdivisionLevel;
            m_lBlendDegree = crSource.m_lBlendDegree;
            m_lRailUsage = crSource.m_lRailUsage;
            m_lSyncronizeDivisions = crSource.m_lSyncronizeDivisions;
            m_bAutoOrientCurves = crSource.m_bAutoOrientCurves;
            m_bAutoOrientTangents = crSource.m_bAutoOrientTangents;
            m_lContinuity = crSource.m_lContinuity;
            m_bDivideAtBreaks = crSource.m_bDivideAtBreaks;
            m_dCurveAngleToleranceDeg = crSource.m_dCurveAngleToleranceDeg;
        }

        /// <summary>
        /// Single-tolerance constructor: G1 tolerance becomes 1.0 degree and the G2 and G3
        /// tolerances become zero; the other defaults match the four-argument constructor.
        /// </summary>
        public IwAdvancedSurfacing(double d3DTolerance)
        {
            m_d3DTolerance = d3DTolerance;
            m_dG1AngleToleranceDeg = 1.0;
            m_dG2RadialTolerance = 0.0;
            m_dG3VectorTolerance = 0.0;
            m_lNumberRailSteps = 0;
            m_lNumberProfileSteps = 0;
            m_eSurfaceInterpolation = IwSurfaceInterpolationType.Addaptive;
            m_lMaxSubdivisionLevel = 6;
            m_lBlendDegree = 1;
            m_lRailUsage = 0;
            m_lSyncronizeDivisions = 0;
        }

        /// <summary>
        /// 
        /// Static method that fixes the CP mesh of one surface to match field continuity of another.
        /// This is used for broken surfaces which do not have a partner that is fixed among other situations.
        /// </summary>
        /// <param name="cpSurface">The source surface from which to copy the CP mesh.</param>
        /// <param name="pSurfaceToFix">The surface with CP's to modify.</param>
        /// <param name="eContinuity">The continuity to enforce.</param>
        /// <param name="dPntToPntTol">The tolerance to use to determine if the surfaces are adjacent.</param>
        public static void MatchContinuityBetweenTwoSurfaces(IwBSplineSurface cpSurface, IwBSplineSurface pSurfaceToFix, IwCrossBoundaryType eContinuity, double dPntToPntTol)
        {
            // Only G0, G1 and G2 are handled; any other value asserts but execution still
            // continues below.
            if (eContinuity != IwCrossBoundaryType.GeometricContinuity1 &&
                eContinuity != IwCrossBoundaryType.GeometricContinuity2 &&
                eContinuity != IwCrossBoundaryType.GeometricContinuity0)

            {
                IwAssert.Fails();
            }
            else if (eContinuity == IwCrossBoundaryType.GeometricContinuity0 &&
                cpSurface.IsRational() != pSurfaceToFix.IsRational())
            {
                IwAssert.Fails();
            }

            // Control points are counted in both directions for each surface to find which edges
            // can share a row of equal length.
            int lNumberUControlPoints = cpSurface.GetNumberControlPoints(IwSrfParamType.UDirection);
            int lNumberVControlPoints = cpSurface.GetNumberControlPoints(IwSrfParamType.VDirection);

            int lNumberUControlPointsPntToFix = pSurfaceToFix.GetNumberControlPoints(IwSrfParamType.UDirection);
            int lNumberVControlPointsPntToFix = pSurfaceToFix.GetNumberControlPoints(IwSrfParamType.VDirection);
            // At least one count of the source must equal one count of the surface to fix,
            // otherwise no edge row can match point for point.
            if (lNumberUControlPoints != lNumberUControlPointsPntToFix && lNumberUControlPoints != lNumberVControlPointsPntToFix &&
                lNumberVControlPoints != lNumberUControlPointsPntToFix && lNumberVControlPoints != lNumberVControlPointsPntToFix)
            {
                IwAssert.Fails();
            }

            int lUOrder, lVOrder;
            IwTArray<IwVector3d> a3dControlPoints = new IwTArray<IwVector3d>();
            IwTArray<double> adWeights = new IwTArray<double>();
            IwTArray<double> adUKnots = new IwTArray<double>();
            IwTArray<double> adVKnots = new IwTArray<double>();
            IwTArray<int> alUMults = new IwTArray<int>();
            IwTArray<int> alVMults = new IwTArray<int>();
            IwKnotType eType;
            IwBSplineSurfaceForm eSrfForm;

            // GetCanonical fills the arrays; the control point array is laid out u-major, index =
            // u * VNum + v, as GetRow and SetRow assume.
            cpSurface.GetCanonical(out lUOrder, out lVOrder, a3dControlPoints, out eSrfForm, alUMults, alVMults, adUKnots, adVKnots, out eType, adWeights);

            int lUOrderTf, lVOrderTf;
            IwTArray<IwVector3d> a3dControlPointsTf = new IwTArray<IwVector3d>();
            IwTArray<double> adWeightsTf = new IwTArray<double>();
            IwTArray<double> adUKnotsTf = new IwTArray<double>();
            IwTArray<double> adVKnotsTf = new IwTArray<double>();
            IwTArray<int> alUMultsTf = new IwTArray<int>();
            IwTArray<int> alVMultsTf = new IwTArray<int>();
            IwKnotType eTypeTf;
            IwBSplineSurfaceForm eSrfFormTf;

            pSurfaceToFix.GetCanonical(out lUOrderTf, out lVOrderTf, a3dControlPointsTf, out eSrfFormTf, alUMultsTf, alVMultsTf, adUKnotsTf, adVKnotsTf, out eTypeTf, adWeightsTf);

            // Source weights are passed only when the source is rational, fix weights also when
            // the fix surface is rational; null weight arrays make the helpers treat every weight as 1.0.
            IwTArray<double> adWeightsSource = null;
            IwTArray<double> adWeightsToFix = pSurfaceToFix.IsRational() ? adWeightsTf : null;
            if (cpSurface.IsRational())
            {
                adWeightsSource = adWeights;
                adWeightsToFix = adWeightsTf;
            }

            // Each candidate pairing is tried in turn and the first one whose rows coincide within
            // dPntToPntTol wins; later pairings are skipped once bCanModify is set.
            bool bCanModify = false;
            int lUApproachIndex;
            int lUFixIndex;
            // Source U rows against fix U rows: all four combinations of first and last row on
            // each surface are tried.
            if (lNumberUControlPoints == lNumberUControlPointsPntToFix)
            {
                lUApproachIndex = 0;
                lUFixIndex = 0;
                if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.UDirection, lUApproachIndex,
                    a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.UDirection, lUFixIndex, dPntToPntTol))
                {

                    bCanModify = true;
                }

                if (!bCanModify)
                {
                    lUApproachIndex = 0;
                    // The fix index is a row index along V, hence the last index is VNum - 1.
                    lUFixIndex = lNumberVControlPointsPntToFix - 1;
                    if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.UDirection, lUApproachIndex,
                        a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.UDirection, lUFixIndex, dPntToPntTol))
                    {
                        bCanModify = true;
                    }
                }

                if (!bCanModify)
                {
                    lUApproachIndex = lNumberVControlPoints - 1;
                    lUFixIndex = 0;
                    if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.UDirection, lUApproachIndex,
                        a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.UDirection, lUFixIndex, dPntToPntTol))
                    {
                        bCanModify = true;
                    }
                }

                if (!bCanModify)
                {
                    lUApproachIndex = lNumberVControlPoints - 1;
                    lUFixIndex = lNumberVControlPointsPntToFix - 1;
                    if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.UDirection, lUApproachIndex,
                        a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.UDirection, lUFixIndex, dPntToPntTol))
                    {
                        bCanModify = true;
                    }
                }
            }

            // Source U rows paired with fix V rows, which have UNum points, so the last fix index
            // is UNum - 1.
            if (!bCanModify && lNumberUControlPoints == lNumberVControlPointsPntToFix)
            {
                lUApproachIndex = 0;
                lUFixIndex = 0;
                if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.UDirection, lUApproachIndex,
                    a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.VDirection, lUFixIndex, dPntToPntTol))
                {

                    bCanModify = true;
                }

                if (!bCanModify)
                {
                    lUApproachIndex = 0;
                    lUFixIndex = lNumberUControlPointsPntToFix - 1;
                    if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.UDirection, lUApproachIndex,
                        a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.VDirection, lUFixIndex, dPntToPntTol))
                    {
                        bCanModify = true;
                    }
                }

                if (!bCanModify)
                {
                    lUApproachIndex = lNumberVControlPoints - 1;
                    lUFixIndex = 0;
                    if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.UDirection, lUApproachIndex,
                        a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.VDirection, lUFixIndex, dPntToPntTol))
                    {
                        bCanModify = true;
                    }
                }

                if (!bCanModify)
                {
                    lUApproachIndex = lNumberVControlPoints - 1;
                    lUFixIndex = lNumberUControlPointsPntToFix - 1;
                    if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.UDirection, lUApproachIndex,
                        a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.VDirection, lUFixIndex, dPntToPntTol))
                    {
                        bCanModify = true;
                    }
                }
            }

            // Source V rows paired with fix U rows; a V row index runs along U, so the last source
            // index is UNum - 1.
            if (!bCanModify && lNumberVControlPoints == lNumberUControlPointsPntToFix)
            {
                lUApproachIndex = 0;
                lUFixIndex = 0;
                if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.VDirection, lUApproachIndex,
                    a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.UDirection, lUFixIndex, dPntToPntTol))
                {

                    bCanModify = true;
                }

                if (!bCanModify)
                {
                    lUApproachIndex = 0;
                    lUFixIndex = lNumberVControlPointsPntToFix - 1;
                    if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.VDirection, lUApproachIndex,
                        a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.UDirection, lUFixIndex, dPntToPntTol))
                    {
                        bCanModify = true;
                    }
                }

                if (!bCanModify)
                {
                    lUApproachIndex = lNumberUControlPoints - 1;
                    lUFixIndex = 0;
                    if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.VDirection, lUApproachIndex,
                        a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.UDirection, lUFixIndex, dPntToPntTol))
                    {
                        bCanModify = true;
                    }
                }

                if (!bCanModify)
                {
                    lUApproachIndex = lNumberUControlPoints - 1;
                    lUFixIndex = lNumberVControlPointsPntToFix - 1;
                    if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.VDirection, lUApproachIndex,
                        a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.UDirection, lUFixIndex, dPntToPntTol))
                    {
                        bCanModify = true;
                    }
                }
            }

            // Source V rows paired with fix V rows, the last resort before failing.
            if (!bCanModify && lNumberVControlPoints == lNumberVControlPointsPntToFix)
            {
                lUApproachIndex = 0;
                lUFixIndex = 0;
                if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.VDirection, lUApproachIndex,
                    a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.VDirection, lUFixIndex, dPntToPntTol))
                {

                    bCanModify = true;
                }

                if (!bCanModify)
                {
                    lUApproachIndex = 0;
                    lUFixIndex = lNumberUControlPointsPntToFix - 1;
                    if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.VDirection, lUApproachIndex,
                        a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.VDirection, lUFixIndex, dPntToPntTol))
                    {
                        bCanModify = true;
                    }
                }

                if (!bCanModify)
                {
                    lUApproachIndex = lNumberUControlPoints - 1;
                    lUFixIndex = 0;
                    if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.VDirection, lUApproachIndex,
                        a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.VDirection, lUFixIndex, dPntToPntTol))
                    {
                        bCanModify = true;
                    }
                }

                if (!bCanModify)
                {
                    lUApproachIndex = lNumberUControlPoints - 1;
                    lUFixIndex = lNumberUControlPointsPntToFix - 1;
                    if (FixSourceToMatchTargetCps(eContinuity, a3dControlPoints, adWeightsSource, lNumberUControlPoints, lNumberVControlPoints, IwSrfParamType.VDirection, lUApproachIndex,
                        a3dControlPointsTf, adWeightsToFix, lNumberUControlPointsPntToFix, lNumberVControlPointsPntToFix, IwSrfParamType.VDirection, lUFixIndex, dPntToPntTol))
                    {
                        bCanModify = true;
                    }
                }
            }

            // No edge of the two surfaces coincided within tolerance; the assert fires but
            // SetCanonical still runs with whatever was already written.
            if (!bCanModify)
            {
                IwAssert.Fails();
            }

            // The fix surface is rebuilt from its own order, knots and form with the modified
            // control points, so only its control points can change.
            pSurfaceToFix.SetCanonical(lUOrderTf, lVOrderTf, a3dControlPointsTf, eSrfFormTf, alUMultsTf, alVMultsTf, adUKnotsTf, adVKnotsTf, eTypeTf, adWeightsToFix);
        }

        /// <summary>
        /// 
        /// Method which allows the user to set the number of steps in the rail (v direction) direction.
        /// </summary>
        /// <param name="lNumSteps">The number of steps to use to generate the discrete set of points along the rail direction.
        /// The profile curves themselves will be included, so the final surface will have lNumSteps + 2 steps along the length of the rail sweep.</param>
        public void SetNumberRailSteps(int lNumSteps)
        {

            m_lNumberRailSteps = lNumSteps;
        }

        /// <summary>
        /// 
        /// Method which allows the user to set the number of steps in the profile (u direction) direction.
        /// </summary>
        /// <param name="lNumSteps">The number of steps to use to generate the discrete set of points along the profile curve direction.
        /// The profile curves themselves will be included, so the final surface will have lNumSteps + 2 steps along the width of the surface.</param>
        public void SetNumberProfileSteps(int lNumSteps)
        {

            m_lNumberProfileSteps = lNumSteps;
        }

        /// <summary>
        /// 
        /// Method which allows the user to set the polynominal surface form.
        /// </summary>
        /// <param name="eSIType">The algorithm to use to interpolate the surface form.</param>
        public void SetSurfaceInterpolation(IwSurfaceInterpolationType eSIType)
        {

            m_eSurfaceInterpolation = eSIType;
        }

        /// <summary>
        /// 
        /// Method which allows the user to set the blending degree of the tensor surface.  The tensor surface can can lose shape when the final surface order is lower the blending degree.  This can occur when maximum rail usage is enabled and the input curves are high order.  Increasing the blending degree will raise the order of the surface to help preserve shape. Use in conjunction with m_eSurfaceInterpolation set to PolynomialWithBlending.  If a lower order surface is desired, then m_eSurfaceInterpolation should be set to PolynomialWithDegreeReduction.
        /// </summary>
        /// <param name="lBlendDegree">Blending degree to use.</param>
        public void SetBlendDegree(int lBlendDegree)
        {

            m_lBlendDegree = lBlendDegree;
        }

        /// <summary>
        /// 
        /// Method which allows the user to set the auto orient curves flag.
        /// </summary>
        /// <param name="bAutoOrient">The with which to set the field.</param>
        public void SetAutoOrientCurves(bool bAutoOrient)
        {

            m_bAutoOrientCurves = bAutoOrient;
        }

        /// <summary>
        /// 
        /// Method which allows the user to set the auto orient tangents flag.
        /// </summary>
        /// <param name="bAutoOrient">The with which to set the field.</param>
        public void SetAutoOrientTangents(bool bAutoOrient)
        {

            m_bAutoOrientTangents = bAutoOrient;
        }

        /// <summary>
        /// 
        /// Method which allows the user to set the rail usage enum.
        /// </summary>
        /// <param name="lRailUsage">The value to use for the rail usage enum.</param>
        public void SetRailUsage(int lRailUsage)
        {
            m_lRailUsage = lRailUsage;
        }

        /// <summary>
        /// 
        /// Method which allows the user to set the synchronize divisions enum.
        /// </summary>
        /// <param name="lDivisions">The value with which to set the synchronize divisions enum.</param>
        public void SetSyncronizeDivisions(int lDivisions)
        {
            m_lSyncronizeDivisions = lDivisions;

        }

        /// <summary>
        /// 
        /// Method which allows the user to set the continuity enum.
        /// </summary>
        /// <param name="lContinuity">The value with which to set the continuity enum.</param>
        public void SetContinuity(int lContinuity)
        {

            m_lContinuity = lContinuity;
        }

        /// <summary>
        /// 
        /// Method which allows the user to set the divide at breaks boolean.
        /// </summary>
        /// <param name="bDivideAtBreaks">The with which to set the divide at breaks boolean.</param>
        public void SetDivideAtBreaks(bool bDivideAtBreaks)
        {
            m_bDivideAtBreaks = bDivideAtBreaks;

        }

        /// <summary>
        /// 
        /// Method which allows the user to set the curve tangent angle tolerance which allows curves which are within this angle tolerance to be oriented in the same direction instead of using a shortest path calculation to orient on from end to end of the profile curves. The default value for this field is 15 degrees.
        /// </summary>
        /// <param name="dCurveAngleTolDeg">The with which to set the curve angle tolerance.</param>
        public void SetCurveAngleTolerance(double dCurveAngleTolDeg)
        {

            m_dCurveAngleToleranceDeg = dCurveAngleTolDeg;
        }

        /// <summary>
        /// 
        /// Method which allows the user to set the maximum adaptive surface fitting subdivision level which in turn sets the maximum distance between divisions to ((space between points)/(2^level)) or unlimited if the user sets the value to less than or equal to zero. This parameter does not turn on the IwSurfaceInterpolationType::Addaptive flag for m_eSurfaceInterpolation if it has not been already done with IwAdvancedSurfacing::SetSurfaceInterpolation().
        /// </summary>
        /// <param name="lMaxSubDiv">The with which to set the maximum adaptive surface fitting subdivision level.</param>
        public void SetMaxSubdivisionLevel(int lMaxSubDiv)
        {
            m_lMaxSubdivisionLevel = lMaxSubDiv;
        }

        /// <summary>
        /// Extracts one row of the grid. A U-direction row holds fixed v = lRowIndex and runs over
        /// all u, giving lUNum points; a V-direction row holds fixed u and gives lVNum points.
        /// </summary>
        private static void GetRow(IwTArray<IwVector3d> a3dControlPoints, int lUNum, int lVNum, IwSrfParamType eDirection, int lRowIndex, IwTArray<IwVector3d> a3dResult, IwTArray<double> adWeight, IwTArray<double> adResultWeight)
        {
            // The result is cleared first, but the weight result is only appended to, so callers
            // must pass an empty weight array.
            a3dResult.ReSet();
            if (eDirection == IwSrfParamType.UDirection)
            {
                for (int i = 0; i < lUNum; i++)
                {
                    // With UNum 4 and VNum 3, row 2 in U picks indices 2, 5, 8 and 11.
                    int lIndex = i * lVNum + lRowIndex;
                    a3dResult.Add(a3dControlPoints[lIndex]);
                    if (adWeight != null && adResultWeight != null)
                    {
                        adResultWeight.Add(adWeight.GetAt(lIndex));
                    }

                }

            }
            else
            {
                for (int j = 0; j < lVNum; j++)
                {
                    int lIndex = lRowIndex * lVNum + j;
                    a3dResult.Add(a3dControlPoints[lIndex]);
                    if (adWeight != null && adResultWeight != null)
                    {
                        adResultWeight.Add(adWeight.GetAt(lIndex));
                    }
                }
            }
        }

        /// <summary>
        /// Writes a row back using the same indexing as GetRow; a3dNewCps must hold at least as
        /// many points as the row.
        /// </summary>
        private static void SetRow(IwTArray<IwVector3d> a3dControlPoints, int lUNum, int lVNum, IwSrfParamType eDirection, int lRowIndex, IwTArray<IwVector3d> a3dNewCps)
        {
            if (eDirection == IwSrfParamType.UDirection)
            {
                for (int i = 0; i < lUNum; i++)
                {
                    int lIndex = i * lVNum + lRowIndex;
                    a3dControlPoints[lIndex] = a3dNewCps[i];
                }
            }
            else
            {
                for (int j = 0; j < lVNum; j++)
                {
                    int lIndex = lRowIndex * lVNum + j;
                    a3dControlPoints[lIndex] = a3dNewCps[j];
                }
            }
        }

        /// <summary>
        /// Plane normal from the first, middle and last points of a row, as the cross product of
        /// their differences; it needs at least three points that are not collinear.
        /// </summary>
        private static void GetAverageNormal(IwTArray<IwVector3d> a3dList, int lNumberPoints, ref IwVector3d v3Normal)
        {
            // With 5 points the middle index is 2; with 4 points it is also 2.
            int iIndex = lNumberPoints / 2;
            IwVector3d v3Diff = (a3dList[0] - a3dList[iIndex]);
            IwVector3d v3DiffMinusOne = (a3dList[lNumberPoints - 1] - a3dList[iIndex]);
            v3Normal = v3Diff * v3DiffMinusOne;
            v3Normal.Unitize();
        }

        /// <summary>
        /// Moves the fix surface's next-to-edge row so it lies in the plane of the current target
        /// row, with the approach direction depending on the iteration pass.
        /// </summary>
        private static void FixFirstRow(IwTArray<IwVector3d> a3dSortedCps, IwTArray<IwVector3d> a3dTargetCps, IwTArray<IwVector3d> a3dTargetRow, int lNumberCpsPerProfile, int iApproachFlag)
        {
            IwVector3d v3Normal = new IwVector3d();
            GetAverageNormal(a3dTargetRow, lNumberCpsPerProfile, ref v3Normal);

            // increment down each profile
            for (int i = 0; i < lNumberCpsPerProfile; i++)
            {
                IwVector3d v3TargetCurvePnt = a3dSortedCps[i];
                IwVector3d v3TargetSurfaceCurvePnt = a3dTargetCps[i];
                IwVector3d v3TargetRowPnt = a3dTargetRow[i];
                IwVector3d v3NewCurvePnt = v3TargetRowPnt;

                // The first three and last two points keep the target row point unchanged; only
                // interior points are projected onto the plane.
                if (i > 2 && i < lNumberCpsPerProfile - 2)
                {
                    // get proposed direction
                    IwVector3d v3ProposDirect = v3TargetRowPnt - v3TargetCurvePnt;
                    // The first two passes (flags 0 and 1) aim from the source point toward the
                    // fix surface's point rather than toward the target row.
                    if (iApproachFlag < 2)
                    {
                        v3ProposDirect = v3TargetSurfaceCurvePnt - v3TargetCurvePnt;
                    }
                    v3ProposDirect.Unitize();

                    double dNewDist;
                    bool bParallel;

                    // Points whose line misses the plane keep their current values: continue skips
                    // the writes below.
                    if (!IwGeometryUtilities.LinePlaneIntersect(v3TargetSurfaceCurvePnt, v3ProposDirect, v3TargetRowPnt, v3Normal, out dNewDist, out bParallel))
                    {
                        continue;
                    }

                    if (bParallel)
                    {
                        // error
                        IwAssert.Fails();
                        // A parallel line has no single intersection; the loop stops and the
                        // remaining points keep their values.
                        break;
                    }

                    v3NewCurvePnt = v3TargetSurfaceCurvePnt + (v3ProposDirect * dNewDist);
                }

                // Pass 0 replaces the source working row with the fix surface's points; later
                // passes use the target row points.
                a3dSortedCps[i] = v3TargetRowPnt;
                if (iApproachFlag == 0)
                {
                    a3dSortedCps[i] = v3TargetSurfaceCurvePnt;
                }
                a3dTargetCps[i] = v3NewCurvePnt;
            }
        }

        /// <summary>
        /// Returns false without changing anything if the two rows do not coincide point for point;
        /// otherwise copies the source edge row into the fix surface and, for G1 and G2, adjusts
        /// the neighbouring rows.
        /// </summary>
        private static bool FixSourceToMatchTargetCps(IwCrossBoundaryType eContinuity, IwTArray<IwVector3d> a3dCps, IwTArray<double> adWeight, int lUNum, int lVNum, IwSrfParamType eApproachRowType, int lApproachIndex, 
            IwTArray<IwVector3d> a3dCpsFix, IwTArray<double> adWeightFix, int lUNumFix, int lVNumFix, IwSrfParamType eFixRowType, int lFixIndex, double dPntToPntTol)
        {

            IwTArray<IwVector3d> a3dTargetRow = new IwTArray<IwVector3d>( );
            IwTArray<IwVector3d> a3dSourceRow = new IwTArray<IwVector3d>( );
            IwTArray<double> adWeightTargetRow = new IwTArray<double>();
            IwTArray<double> adWeightSourceRow = new IwTArray<double>();

            GetRow(a3dCpsFix, lUNumFix, lVNumFix, eFixRowType, lFixIndex, a3dTargetRow, adWeightFix, adWeightTargetRow);
            GetRow(a3dCps, lUNum, lVNum, eApproachRowType, lApproachIndex, a3dSourceRow, adWeight, adWeightSourceRow);
            bool bReverse = false;
            // Both rows are assumed to have the same length; the caller guarantees this only
            // through the count checks above.
            int lNumberCpsPerProfile = a3dTargetRow.Size;
            for (int i = 0; i < lNumberCpsPerProfile; i++)
            {
                IwVector3d v3Target = a3dTargetRow[i];
                IwVector3d v3SourceAtBeg = a3dSourceRow[i];
                IwVector3d v3SourceAtEnd = a3dSourceRow[lNumberCpsPerProfile - 1 - i];
                double dSourceWeight = 1.0;
                double dTargetWeightBeg = 1.0;
                double dTargetWeightEndInv = 1.0;
                if (adWeight != null )
                {
                    dSourceWeight = adWeightSourceRow[i];
                }
                if (adWeightFix != null)
                {
                    dTargetWeightBeg = adWeightTargetRow[i];
                    dTargetWeightEndInv = adWeightTargetRow[lNumberCpsPerProfile - 1 - i];
                }



                // This loop is trying to determine orientation of source and target profiles.
                if (i == 0)
                {
                    if (v3Target.DistanceBetween(v3SourceAtEnd) < dPntToPntTol)
                    {
                        bReverse = true;
                    }
                }

                if (!bReverse)
                {
                    // Weights must agree within one thousandth of the point tolerance; with a
                    // tolerance of 0.01 that is 0.00001.
                    if (v3Target.DistanceBetween(v3SourceAtBeg) > dPntToPntTol ||
                        Math.Abs(dSourceWeight - dTargetWeightBeg) > dPntToPntTol / 1000.0)

                    {
                        return false;
                    }
                    continue;
                }
                if (v3Target.DistanceBetween(v3SourceAtEnd) > dPntToPntTol ||
                        Math.Abs(dSourceWeight - dTargetWeightEndInv) > dPntToPntTol / 1000.0)
                {
                    return false;
                }
            }

            // The fix edge takes the source points exactly, in matching order, so the shared
            // boundary becomes identical.
            for (int i = 0; i < lNumberCpsPerProfile; i++)
            {
                if (!bReverse)
                {
                    a3dTargetRow[i] = a3dSourceRow[i];
                    continue;
                }
                a3dTargetRow[i] = a3dSourceRow[lNumberCpsPerProfile - 1 - i];
            }

            SetRow(a3dCpsFix, lUNumFix, lVNumFix, eFixRowType, lFixIndex, a3dTargetRow);

            // G0 needs only the shared edge row; the inner rows stay untouched.
            if (eContinuity == IwCrossBoundaryType.GeometricContinuity0)
            {
                return true;  // we've sufficiently modified the CP's
            }

            // The source row next to the edge is index 1, or count minus 2 when the edge is the
            // last row, giving the tangent direction on the source side.
            int lPrev = 1;
            if (eApproachRowType == IwSrfParamType.VDirection && lApproachIndex == lUNum - 1)
            {
                lPrev = lUNum - 2;
            }
            else if (eApproachRowType == IwSrfParamType.UDirection && lApproachIndex == lVNum - 1)
            {
                lPrev = lVNum - 2;
            }

            IwTArray<IwVector3d> a3dPrevRow = new IwTArray<IwVector3d>();
            GetRow(a3dCps, lUNum, lVNum, eApproachRowType, lPrev, a3dPrevRow, null, null);
            if (bReverse)
            {
                // Reversed with the edge so that point i still lines up across the two surfaces.
                a3dPrevRow.ReverseArray(0, lNumberCpsPerProfile);
            }

            IwVector3d v3NormalPrev = new IwVector3d();
            GetAverageNormal(a3dPrevRow, lNumberCpsPerProfile, ref v3NormalPrev);
            IwVector3d v3MergeNormal = new IwVector3d();
            GetAverageNormal(a3dTargetRow, lNumberCpsPerProfile, ref v3MergeNormal);
            bool bParallel = false;
            // If the source's inner row and the shared edge lie in nearly parallel planes (0.1
            // tolerance), further rows are also adjusted; otherwise one pass is enough.
            if (v3MergeNormal.IsParallelTo(v3NormalPrev, 0.1))
            {
                bParallel = true;
            }

            // try to match 2nd rows
            int lPrevPrev = 1;
            int lPrevPrevIncrement = 1;
            if (eFixRowType == IwSrfParamType.VDirection && lFixIndex == lUNumFix - 1)
            {
                lPrevPrev = lUNumFix - 2;
                lPrevPrevIncrement = -1;
            }
            else if (eFixRowType == IwSrfParamType.UDirection && lFixIndex == lVNumFix - 1)
            {
                lPrevPrev = lVNumFix - 2;
                lPrevPrevIncrement = -1;
            }

            IwTArray<IwVector3d> a3dTargetPrevRow = new IwTArray<IwVector3d>( );
            a3dTargetPrevRow.SetDataSize(lNumberCpsPerProfile);

            int iIterFlag = 0;
            int lFixRowCount = eFixRowType == IwSrfParamType.UDirection ? lVNumFix : lUNumFix;
            // At most seven passes, each moving one row further inward; later passes stop before
            // reaching the opposite edge row.
            while (iIterFlag < 7 && (iIterFlag == 0 || (lPrevPrev > 0 && lPrevPrev < lFixRowCount - 1)))
            {
                a3dTargetPrevRow.ReSet();
                GetRow(a3dCpsFix, lUNumFix, lVNumFix, eFixRowType, lPrevPrev, a3dTargetPrevRow, null, null);

                // a3dTargetRow is overwritten by FixFirstRow, so it now holds the new inner row
                // written below instead of the edge.
                FixFirstRow(a3dPrevRow, a3dTargetRow, a3dTargetPrevRow, lNumberCpsPerProfile, iIterFlag);
                iIterFlag++;
                SetRow(a3dCpsFix, lUNumFix, lVNumFix, eFixRowType, lPrevPrev, a3dTargetRow);
                lPrevPrev = lPrevPrev + lPrevPrevIncrement;
                // For non-parallel planes only the first inner row, the one that sets tangency, is
                // changed.
                if (!bParallel)
                {
                    // if these are not parallel, no need to continue to create G2, G3
                    break;
                }
            }
            return true;
        }
    }
}
