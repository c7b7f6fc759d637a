/*
 * Lofts a B-spline surface through an ordered list of blend sections. InterpolateCurves first sets
 * up rails from the first and last section curves and picks normalized cross-section parameters.
 * For each parameter it places one blend point per section, builds a profile curve through them
 * and slots it into m_vProfileCurves. It then builds a trial surface from adKnot3D, and in the
 * adaptive modes repeats with extra parameters until the sections fit. InterpolateLoops regroups
 * sections from several loops and runs InterpolateCurves per group. The setters only store values,
 * so they must be called before InterpolateCurves reads them.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    public partial class IwBlendSurface: IwAdvancedSurfacing, IDisposable
    {
        // The four boundary sections of a four-sided blend: u runs along m_pSection and m_pTopSection, v along m_pRail1 and m_pRail2.
        private IwBlendSection m_pSection;
        private IwBlendSection m_pTopSection;
        private IwBlendSection m_pRail1;
        private IwBlendSection m_pRail2;
        /// <summary>
        /// Optional spine; when set, every cross section is matched at the plane through the spine
        /// point normal to the spine tangent, instead of at the raw parameter.
        /// </summary>
        private IwBSplineCurve m_pSpineCurve;
        /// <summary>
        /// Handed to each IwBlendCurve through SetProportionalBlending.
        /// </summary>
        private bool m_bProportionalBlending;
        private bool m_bUseArcLength;
        /// <summary>
        /// Handed to each IwBlendCurve through SetPreventInflection.
        /// </summary>
        private bool m_bPreventInflection;
        /// <summary>
        /// Profile curves built by InterpolateCurves, kept in rising rail-parameter order; they are
        /// cleared by Dispose, not by InterpolateCurves.
        /// </summary>
        private IwTArray<IwBSplineCurve> m_vProfileCurves = new IwTArray<IwBSplineCurve>();
        /// <summary>
        /// Rail curves made compatible in InterpolateCurves; reset at the start of each call and
        /// filled only when lRailUsage is nonzero.
        /// </summary>
        private IwTArray<IwBSplineCurve> m_vRailCurves = new IwTArray<IwBSplineCurve>();
        /// <summary>
        /// Only the values 3 and 4 change anything; they override the blend curve type chosen from
        /// the sections.
        /// </summary>
        private int m_lBlendType;
        private bool m_bTwoSidedBlend;
        /// <summary>
        /// Bulge and sizes apply to every profile curve when m_bTwoSidedBlend is set; the start and
        /// end sizes also feed the fade-out resolution.
        /// </summary>
        private double m_dTwoSidedMiddleBulge;
        /// <summary>
        /// Given to even-indexed sections; m_dTwoSidedEndSize goes to odd-indexed ones.
        /// </summary>
        private double m_dTwoSidedStartSize;
        private double m_dTwoSidedEndSize;
        /// <summary>
        /// Fade-out works only together with m_bTwoSidedBlend; it averages the two-sided and
        /// one-sided profile curves.
        /// </summary>
        private bool m_bFadeOutTwoSided;
        private bool m_bReverseFadeOut;
        /// <summary>
        /// Start and end biases go to IwCurve.ComputeBlend with each cross-section parameter to
        /// weight the fade-out average.
        /// </summary>
        private double m_dStartTwoSidedBias;
        private double m_dEndTwoSidedBias;
        // m_bScaleToMate: the rail sections give their cross tangents the length of the chord to the opposite
        // section (IwBlendSection.ComputeCrossConstraints); set with SetScaleToMate. yb is copied with the
        // settings and read nowhere in the tree.
        private bool m_bScaleToMate;
        private bool yb;

        /// <summary>
        /// Only passes the four tolerances on to the base class; all blend settings keep their
        /// default values.
        /// </summary>
        public IwBlendSurface(double d3DTolerance, double dG1AngleToleranceDeg, double dG2RadialTolerance, double dG3VectorTolerance)
            : base(d3DTolerance, dG1AngleToleranceDeg, dG2RadialTolerance, dG3VectorTolerance)
        {
        }

        /// <summary>
        /// Uses a G1 angle tolerance of 2 degrees, with zero G2 and G3 tolerances.
        /// </summary>
        public IwBlendSurface(double d3DTolerance)
            : this(d3DTolerance, 2.0, 0.0, 0.0)
        {
        }

        /// <summary>A four-sided blend: the two rails (m_pRail1, m_pRail2), the section (m_pSection) and the top section (m_pTopSection).</summary>
        public IwBlendSurface(IwBlendSection pRail1, IwBlendSection pRail2, IwBlendSection pSection, IwBlendSection pTopSection,
            double d3DTolerance, double dG1AngleToleranceDeg)
            : this(d3DTolerance, dG1AngleToleranceDeg, 0.0, 0.0)
        {
            m_pRail1 = pRail1;
            m_pRail2 = pRail2;
            m_pSection = pSection;
            m_pTopSection = pTopSection;
        }

        /// <summary>A copy of the settings and sections of crOther; the curves it built are not copied.</summary>
        public IwBlendSurface(IwBlendSurface crOther)
            : this(crOther.m_d3DTolerance, crOther.m_dG1AngleToleranceDeg, crOther.m_dG2RadialTolerance, crOther.m_dG3VectorTolerance)
        {
            // Interpolation, subdivision, orientation and continuity settings from the base class
            // are copied as well, so the copy runs the same loft as crOther.
            m_eSurfaceInterpolation = crOther.m_eSurfaceInterpolation;
            m_lNumberRailSteps = crOther.m_lNumberRailSteps;
            m_lNumberProfileSteps = crOther.m_lNumberProfileSteps;
            m_lMaxSubdivisionLevel = crOther.m_lMaxSubdivisionLevel;
            m_lBlendDegree = crOther.m_lBlendDegree;
            m_lRailUsage = crOther.m_lRailUsage;
            m_lSyncronizeDivisions = crOther.m_lSyncronizeDivisions;
            m_bAutoOrientCurves = crOther.m_bAutoOrientCurves;
            m_bAutoOrientTangents = crOther.m_bAutoOrientTangents;
            m_lContinuity = crOther.m_lContinuity;
            m_bDivideAtBreaks = crOther.m_bDivideAtBreaks;
            m_dCurveAngleToleranceDeg = crOther.m_dCurveAngleToleranceDeg;
            m_pSection = crOther.m_pSection;
            m_pTopSection = crOther.m_pTopSection;
            m_pRail1 = crOther.m_pRail1;
            m_pRail2 = crOther.m_pRail2;
            m_pSpineCurve = crOther.m_pSpineCurve;
            m_bProportionalBlending = crOther.m_bProportionalBlending;
            m_bUseArcLength = crOther.m_bUseArcLength;
            m_bPreventInflection = crOther.m_bPreventInflection;
            m_lBlendType = crOther.m_lBlendType;
            m_bTwoSidedBlend = crOther.m_bTwoSidedBlend;
            m_dTwoSidedMiddleBulge = crOther.m_dTwoSidedMiddleBulge;
            m_dTwoSidedStartSize = crOther.m_dTwoSidedStartSize;
            m_dTwoSidedEndSize = crOther.m_dTwoSidedEndSize;
            m_bFadeOutTwoSided = crOther.m_bFadeOutTwoSided;
            m_bReverseFadeOut = crOther.m_bReverseFadeOut;
            m_dStartTwoSidedBias = crOther.m_dStartTwoSidedBias;
            m_dEndTwoSidedBias = crOther.m_dEndTwoSidedBias;
            m_bScaleToMate = crOther.m_bScaleToMate;
            yb = crOther.yb;
        }

        /// <summary>Drops the working profile and rail curves; the sections belong to the caller.</summary>
        public void Dispose()
        {
            m_vProfileCurves.ReSet();
            m_vRailCurves.ReSet();
        }

        //! Creates a surface which interpolates a set of curves in 3D.
        /*!
            \param crBlendSections      The sections used for lofting.
            \param lRailUsage           Rail usage: 0 none, 2 approximates the rail curves before making them compatible.
    
            \see ::m_bAutoOrientCurves
            \see ::m_bAutoOrientTangents
    
            \brief Lofts a surface through 3D B-Spline curves.
        */
        public void InterpolateCurves( IwTArray<IwBlendSection> crBlendSections, int lCrossSectionParameterization, int lRailUsage, bool bFairBlend, double dGlobalTangentStrength, out IwBSplineSurface rpBlendingSurface )
        {
            // Stays null if the refinement loop ends without returning, which includes the case
            // where m_lMaxSubdivisionLevel is 0 or less.
            rpBlendingSurface = null;
    
            // Either flag runs AutoOrientCurves, and m_bAutoOrientTangents is passed through as
            // its second argument.
            if(this.m_bAutoOrientCurves || this.m_bAutoOrientTangents)
            {
                // This code will adjust the direction of the passed in curves so they all go the same way.
                this.AutoOrientCurves( crBlendSections, this.m_bAutoOrientTangents );
            }
    
            // Needs at least one section, since the first and last entries are read straight away;
            // InterpolateLoops passes at least two.
            int numberOfSections = crBlendSections.Size;
            this.m_lRailUsage = lRailUsage;
    
            // Reset here so rails left from an earlier call are not made compatible together with
            // the new ones.
            this.m_vRailCurves.ReSet();
    
            IwCurve pNewRailCurve1 = null;
            IwCurve pNewRailCurve2 = null;
            // The first and last section curves act as the two rails; the first also supplies the
            // rail parameters of the profile curves.
            IwCurve p3DCurve1 = crBlendSections[0].m_p3DCurve;
            IwCurve p3DCurve2 = crBlendSections[numberOfSections-1].m_p3DCurve;
    
            // Maximum distance between the first and the last section.
            double dMaxDistance = Math.Max(p3DCurve1.ApproximateLength(p3DCurve1.NaturalInterval, 10), p3DCurve2.ApproximateLength(p3DCurve2.NaturalInterval, 10)) / 10000.0;
            // Samples both end curves at 31 matching fractions, 0, 1/30 up to 1, and keeps the
            // largest gap between them if it exceeds a thousandth of a percent of the longer
            // curve. For example, lengths 50 and 80 give a floor of 0.008, and a largest gap of 12
            // wins.
            for (int k = 0; k <= 30; ++k)
            {
                double dPercent = k * 1.0 / 30.0;
                IwVector3d point1 = new IwVector3d();
                IwVector3d point2 = new IwVector3d();
                p3DCurve1.EvaluatePoint( p3DCurve1.NaturalInterval.Evaluate( dPercent ), out point1 );
                p3DCurve2.EvaluatePoint( p3DCurve2.NaturalInterval.Evaluate( dPercent ), out point2 );
                double dDist = point1.DistanceBetween( point2 );
                if( dDist > dMaxDistance ) dMaxDistance = dDist;
            }
            // Spread over the gaps between sections: a gap of 12 across 4 sections gives 4, which
            // is handed to every CreateBlendCurve call.
            dMaxDistance /= numberOfSections - 1.0;

            // Copies are used unless lRailUsage is 2, so the caller's section curves are never the
            // ones made compatible or queried for knots.
            p3DCurve1.Copy(out pNewRailCurve1);
            p3DCurve2.Copy(out pNewRailCurve2);

            // Create compatible representations of the rail curves.
            if (lRailUsage != 0 )
            {
                // Mode 2 replaces each copy with a Hermite approximation fitted at a quarter of
                // the 3D tolerance, using only the curve's end parameters as given break points.
                if (this.m_lRailUsage == 2)
                {
                    var z1 = new IwTArray<double>();
                    var z1ni1 = p3DCurve1.NaturalInterval;
                    z1.Add( z1ni1.Min );
                    z1.Add( z1ni1.Max );

                    double dFitStat;
                    p3DCurve1.ApproximateCurve( IwApproxAlgorithmType.Hermite, z1, this.m_d3DTolerance / 4.0, out dFitStat, out IwBSplineCurve p3DNewCurvestack1, false );
                    pNewRailCurve1 = p3DNewCurvestack1;

                    var z1ni2 = p3DCurve2.NaturalInterval;
                    z1.ReSet();
                    z1.Add( z1ni2.Min );
                    z1.Add( z1ni2.Max );

                    p3DCurve2.ApproximateCurve( IwApproxAlgorithmType.Hermite, z1, this.m_d3DTolerance/4.0, out dFitStat, out IwBSplineCurve  p3DNewCurvestack2, false );
                    pNewRailCurve2 = p3DNewCurvestack2;
                }

                // Adjust knots between curves to make all knot multiplicities the same
                m_vRailCurves.Add(pNewRailCurve1 as IwBSplineCurve);
                m_vRailCurves.Add(pNewRailCurve2 as IwBSplineCurve);
                // The knot tolerance is a millionth of the longer parameter interval; an interval
                // of length 10 gives 1e-5.
                IwExtent1d initInter1 = p3DCurve1.NaturalInterval;
                IwExtent1d initInter2 = p3DCurve2.NaturalInterval;
                double dDistTemp = initInter1.Length > initInter2.Length ? initInter1.Length : initInter2.Length;
                double kdist = dDistTemp * 0.000001;// Knot tolerance.
                IwBSplineCurve.MakeCurvesCompatible(m_vRailCurves, kdist );
            }

            // Normalized parameters in [0,1] at which the next pass builds cross sections; they
            // are mapped onto each section's own interval later.
            var adKnots = new IwTArray<double>();
            // Determine where to calculate cross sections.
            switch (this.m_eSurfaceInterpolation)
            {
                // Adaptive modes start with four evenly spaced profiles and let the refinement
                // loop add more.
                case IwSurfaceInterpolationType.Addaptive:
                case IwSurfaceInterpolationType.UniformAddaptive:
                {
                    adKnots.Add( 0.0 );
                    adKnots.Add( 0.3333333333333333 );
                    adKnots.Add( 0.6666666666666666 );
                    adKnots.Add( 1.0 );
                    break;
                }

                case IwSurfaceInterpolationType.NumberCurves:
                {
                    // Raises the stored step count to 3 when it is smaller, so the setting itself
                    // changes. With 4 steps, the parameters are 0, 0.25, 0.5, 0.75 and 1.
                    if (this.m_lNumberRailSteps < 3) this.m_lNumberRailSteps = 3;
                    for ( int i = 0; i <= this.m_lNumberRailSteps; ++i)
                    {
                        var d = 1.0 * i / this.m_lNumberRailSteps;
                        adKnots.Add( d );
                    }
                    break;
                }

                case IwSurfaceInterpolationType.Knots:
                case IwSurfaceInterpolationType.KnotsAddaptive:
                {
                    // Knot modes take the knots of the first rail, which is the Hermite
                    // approximation when lRailUsage is 2.
                    pNewRailCurve1.GetKnots( adKnots );
                    IwExtent1d testExt = pNewRailCurve1.NaturalInterval;
                    for (int i = 0; i < adKnots.Size; i++){
                        // Convert the knot into a normalized parameter.
                        testExt.Inversion(adKnots[i], out double dParam);
                        adKnots[i] = dParam;
                    }

                    // Pads short knot lists to four parameters. Two knots gain 1/3 and 2/3. Three
                    // knots such as 0, 0.5, 1 gain the midpoint of the first two, giving 0, 0.25,
                    // 0.5, 1.
                    if (adKnots.Size == 2) {
                        adKnots.InsertAt(1, 0.3333333333333333, 1);
                        adKnots.InsertAt(2, 0.6666666666666666, 1);
                    }
                    if (adKnots.Size == 3) { 
                        adKnots.InsertAt(1, (adKnots[0] + adKnots[1]) / 2.0, 1);
                    }
                    break;
                }
            }

            // Offsets of the new knots within the already created curves.
            var aiKnotSegments = new IwTArray<int>();
            // On the first pass every offset is 0, so iIndex1 equals i and the profiles are simply
            // appended in order.
            for (int i = 0; i < adKnots.Size; ++i) 
            {
                aiKnotSegments.Add( 0 );
            }

            // Create arrays to be used for lofting in 3D.
            var adKnot3D = new IwTArray<double>();
            var adCurveKnots = new IwTArray<double>();

            // Once set, this stays true: later passes skip the tolerance checks, and only
            // UniformAddaptive segment splitting can still add profiles.
            bool bFoundDegenerateLift = false;
            int iteration = 0;
            // Shared solution buffer that is reused for plane intersections and for both global
            // point solves below.
            var bulgeGuide = new IwSolutionArray(8);
            // Each pass builds only the profiles for the new parameters, then rebuilds the trial
            // surface from all profiles made so far.
            while (iteration < this.m_lMaxSubdivisionLevel)
            {
                ++iteration;
                int iKnots = adKnots.Size;
                // adKnot3D and the m_vProfileCurves array grow by the number of new parameters on each pass, so
                // earlier cross sections stay where they are and the new ones are slotted in
                // between them.
                int iTotalKnots = adKnot3D.Size + iKnots;
                adKnot3D.SetDataSize( iTotalKnots );
                this.m_vProfileCurves.SetDataSize( iTotalKnots );

                for (int i = 0; i < iKnots; ++i)
                {
                    double dKnot = adKnots[i];

                    var RASTVAR_d3SplineCurveStartTangent = new IwVector3d();
                    var RASTVAR_d3SplineCurveEndTangent = new IwVector3d();
                    double RASTVAR_dDot = 0.0;

                    // With a spine, ends[0] is used as the spine point and the unitized ends[1] as
                    // the plane normal. The names stand swapped: the "StartTangent" variable holds
                    // the normal, and the "EndTangent" variable holds the point.
                    if ( this.m_pSpineCurve != null)
                    {
                        var ends = new IwVector3d[2];
                        this.m_pSpineCurve.Evaluate(this.m_pSpineCurve.NaturalInterval.Evaluate(dKnot), 1, true, ends);

                        RASTVAR_d3SplineCurveStartTangent = ends[1];
                        RASTVAR_d3SplineCurveEndTangent = ends[0];
                        RASTVAR_d3SplineCurveStartTangent.Unitize();
                        // Plane constant d in n·x + d = 0, so the section's plane intersection
                        // below is cut by the plane through the spine point.
                        RASTVAR_dDot = -RASTVAR_d3SplineCurveStartTangent.Dot(ends[0]);
                    }

                    int iIndex = i;
                    // Offsets count the profiles inserted earlier in this pass. With 0, 1/3, 2/3,
                    // 1 and new parameters in segments 1 and 3, the inserts go to 1 and then
                    // 3+1=4, giving 0, 1/6, 1/3, 2/3, 5/6, 1.
                    int iIndex1 = aiKnotSegments[i] + iIndex;

                    var blendPoints = new IwTArray<IwBlendPoint>();

                    // Starts as interpolating; any section with a Line or G0 boundary switches the
                    // whole profile to line segments.
                    IwBlendCurveType nBlendType = IwBlendCurveType.InterpolatingBlend;
                    int nDegree = 0;
                    bool bAllSectionsHit = true;

                    // Collects one blend point per section in section order; the profile curve
                    // runs through them from the first section to the last.
                    for (int j = 0; j < numberOfSections; ++j)
                    {
                        IwBlendPoint pBlendPoint = null;

                        IwBlendSection pBlendSection = crBlendSections[j];
                        IwCurve pC = pBlendSection.m_p3DCurve;
                        IwExtent1d extC = pC.NaturalInterval;
                        // Match tolerance grows with section length: a curve about 99 long gets
                        // 1e-4 × 100 = 0.01.
                        double dBlendMaxDist_C_Instance = 9.999999999999999E-05 * (1.0 + pC.ApproximateLength(extC, 5));

                        // Without a spine, the point on each section sits at the same normalized
                        // fraction of its own interval.
                        double dMatchedParam_C = extC.Evaluate(dKnot);

                        double dSplProjDist = 1.7976931348623158E+307;

                        if (this.m_pSpineCurve != null)
                        {
                            // Intersect the section with the spine plane.
                            pC.GlobalPropertyAnalysis(extC, IwCurvePropertyType.PlaneIntersection, RASTVAR_dDot, RASTVAR_d3SplineCurveStartTangent, this.m_d3DTolerance / 100, bulgeGuide);

                            // A section that misses the spine plane abandons this profile: no
                            // curve is inserted for this parameter. adKnot3D and adCurveKnots
                            // still get their entries if the first section was already handled.
                            if (bulgeGuide.Size < 1)
                            {
                                bAllSectionsHit = false;
                                break;
                            }
                            else
                            {
                                // Several intersections are possible; the one closest to the spine
                                // point wins.
                                for (int splIndex = 0; splIndex < bulgeGuide.Size; ++splIndex)
                                {
                                    IwSolution BulgeGuide_1D_Solution = bulgeGuide[splIndex];
                                    double dSolnVal = BulgeGuide_1D_Solution.m_vStart[0];
                                    var SolnVal = new IwVector3d();
                                    pC.EvaluatePoint(dSolnVal, out SolnVal);

                                    double dSplDistFromStart = SolnVal.DistanceBetween( RASTVAR_d3SplineCurveEndTangent );

                                    if (dSplDistFromStart < dSplProjDist)
                                    {
                                        dSplProjDist = dSplDistFromStart;
                                        dMatchedParam_C = dSolnVal;
                                    }
                                }
                            }
                        }

                        // Sections carrying a surface attach the profile tangentially to that
                        // surface at the matched point; others give a plain positional point.
                        IwSurface pS = pBlendSection.m_pSurface;
                        if (pS != null)
                        {
                            // Attaching to a surface.
                            IwSrfParamType nSurfParam = pBlendSection.m_eSurfParam;

                            var uv = new IwVector2d( dMatchedParam_C, 0.0 );
                            var fixed_param_srf_guide = new IwVector2d( 0.0, 1.0 );
                            IwVector3d pt_on_startpt_crv;
                            pC.EvaluatePoint( dMatchedParam_C, out pt_on_startpt_crv );

                            // The fixed-parameter guide runs across the surface parameter named by
                            // m_eSurfParam: for U it is (1,0), otherwise (0,1).
                            if ( nSurfParam == IwSrfParamType.U )
                            {
                                uv = new IwVector2d( 0.0, dMatchedParam_C );
                                fixed_param_srf_guide = new IwVector2d( 1.0, 0.0 );
                            }

                            // A UV curve gives the surface parameters directly; otherwise the 3D
                            // point is dropped onto the surface.
                            if ( pBlendSection.m_pUVCurve != null )
                            {
                                var tuple2d = new IwVector3d();
                                pBlendSection.m_pUVCurve.EvaluatePoint( dMatchedParam_C, out tuple2d );
                                uv.x = tuple2d.x;
                                uv.y = tuple2d.y;
                            }
                            else // Drop pt onto srf.
                            {
                                pS.DropPoint( pt_on_startpt_crv, out uv );
                            }

                            IwVector3d curve_and_surface_point_near;
                            pS.EvaluatePoint( uv, out curve_and_surface_point_near );

                            // Only when the surface point misses the curve point by more than the
                            // match tolerance are the solvers run. If neither finds a point within
                            // tolerance, uv keeps its earlier value.
                            if ( pt_on_startpt_crv.DistanceBetween( curve_and_surface_point_near ) > dBlendMaxDist_C_Instance )
                            {
                                IwSolution tempSolution = default(IwSolution);
                                bool bLocalResult;
                                // Local solve first, starting from the current uv; the global
                                // minimize runs only if that fails or lands out of tolerance.
                                pS.LocalPointSolve(pS.NaturalUVDomain, IwSolverOperationType.Intersect, pt_on_startpt_crv, uv, out bLocalResult, ref tempSolution);
                                if ( bLocalResult && tempSolution.m_vStart.m_dSolutionValue < dBlendMaxDist_C_Instance ) 
                                {
                                    uv.x = tempSolution.m_vStart[0];
                                    uv.y = tempSolution.m_vStart[1];
                                }
                                else 
                                {
                                    // If we didn't find a local solution, see if one exists.
                                    pS.GlobalPointSolve(pS.NaturalUVDomain, IwSolverOperationType.Minimize, pt_on_startpt_crv, dBlendMaxDist_C_Instance, 0.0, IwSolutionRequestedType.Single, bulgeGuide);
                                    if (bulgeGuide.Size > 0) {
                                        IwSolution solution = bulgeGuide[0];
                                        if (solution.m_vStart.m_dSolutionValue < dBlendMaxDist_C_Instance)
                                        {
                                            uv.x = solution.m_vStart[0];
                                            uv.y = solution.m_vStart[1];
                                        }
                                    }
                                }
                            }

                            // Reverses the cross direction so the profile leaves the surface on
                            // the other side.
                            if ( pBlendSection.m_bFlipSurfaceTangentDirection )
                            {
                                fixed_param_srf_guide = -fixed_param_srf_guide;
                            }
    
                            // Blend curve information
                            double dBlend1 = 1.0;
                            // Tangent strength is the global strength times the section scale, for
                            // example 1.5 × 0.8 = 1.2. A fair blend uses 1.0 here and passes the
                            // global strength through SetBlendScale instead.
                            dBlend1 *= dGlobalTangentStrength;
                            dBlend1 *= pBlendSection.m_dTangentScale;
    
                            if ( bFairBlend )
                                dBlend1 = 1.0;
    
                            int nSectionDegree = 0;
                            // Maps the boundary type to a continuity order; only Line and G0 also
                            // change the blend curve type.
                            switch ( pBlendSection.m_eCrossBoundaryType )
                            {
                                case IwCrossBoundaryType.Line:
                                case IwCrossBoundaryType.GeometricContinuity0:
                                    nBlendType = IwBlendCurveType.LineSegmentBlend;
                                    nSectionDegree = 0; //G0
                                    break;
    
                                case IwCrossBoundaryType.GeometricContinuity1:
                                    nSectionDegree = 1; //G1
                                    break;
    
                                case IwCrossBoundaryType.GeometricContinuity2:
                                    nSectionDegree = 2; //G2
                                    break;
    
                                default:
                                    nSectionDegree = 3; //G3
                                    break;
                            }
    
                            if ( nDegree < nSectionDegree )
                                nDegree = nSectionDegree;

                            // The raw cross-boundary type is passed as the continuity code, and
                            // the curve point, not the surface point, is set as the position.
                            pBlendPoint = new IwBlendPoint( pS, uv, fixed_param_srf_guide, (int) pBlendSection.m_eCrossBoundaryType, dBlend1, 0.0, 0.0 );
                            pBlendPoint.SetPoint( pt_on_startpt_crv );
                        }
                        else
                        {
                            // Attaching to a curve.
                            var vector = new IwVector3d();
                            pC.EvaluatePoint( dMatchedParam_C, out vector );
                            pBlendPoint = new IwBlendPoint( vector );
                        }
    
                        // Alternates extension sizes by section index: with three sections, 0 and
                        // 2 get the start size and 1 gets the end size.
                        if (j % 2 == 0)
                        {
                            pBlendPoint.SetTwoSidedBlendExtension(this.m_dTwoSidedStartSize);
                        }
                        else
                        {
                            pBlendPoint.SetTwoSidedBlendExtension(this.m_dTwoSidedEndSize);
                        }

                        blendPoints.Add(pBlendPoint);

                        if ( j == 0 ) // If this is the first section, insert this param into the array.
                        {
                            // adCurveKnots keeps the normalized parameter, and adKnot3D the first
                            // rail's parameter at the matched point. Both go in at iIndex1 so they
                            // stay index-aligned with m_vProfileCurves.
                            adCurveKnots.InsertAt( iIndex1, dKnot );
                            IwVector3d pWire_c_point = new IwVector3d();
                            pC.EvaluatePoint( dMatchedParam_C, out pWire_c_point );
                            // The drop result is used whether or not the drop succeeded.
                            pNewRailCurve1.DropPoint(pNewRailCurve1.NaturalInterval, pWire_c_point, null, dBlendMaxDist_C_Instance, null, out bool dropped, out double dResultInterval, out double dResultDistance);
                            if (!dropped) { IwAssert.Fails(); }

                            adKnot3D.InsertAt( iIndex1, dResultInterval );
                        }
                    }

                    // Profiles are built only when every section produced a point.
                    if (bAllSectionsHit)
                    {
                        if (this.m_lBlendType == 3) nBlendType = IwBlendCurveType.LineSegmentBlend;
                        if (this.m_lBlendType == 4) nBlendType = IwBlendCurveType.ConicBlend;

                        // Continuity comes from m_lContinuity, and the accuracy is tightened to
                        // half the 3D tolerance below.
                        IwBlendCurve pBlendCurve = new IwBlendCurve( nBlendType, blendPoints, this.m_lContinuity, 1.0, 3, this.m_d3DTolerance, 0, false, false );

                        // 0, 1 and 2 select uniform, chord-length and centripetal
                        // parameterization; any other value leaves the curve's own default.
                        if (lCrossSectionParameterization == 0)
                        {
                            pBlendCurve.SetParameterization(IwCurveParameterizationType.Uniform);
                        }

                        if (lCrossSectionParameterization == 1)
                        {
                            pBlendCurve.SetParameterization(IwCurveParameterizationType.ChordLength);
                        }

                        if (lCrossSectionParameterization == 2)
                        {
                            pBlendCurve.SetParameterization(IwCurveParameterizationType.Centripetal);
                        }

                        pBlendCurve.SetInternalContinuity(this.m_lContinuity);
                        pBlendCurve.SetAccuracy(this.m_d3DTolerance / 2.0);
                        IwBSplineCurve new_p3DCurve = null;

                        pBlendCurve.SetFairBlend(bFairBlend);
                        pBlendCurve.SetPreventInflection(m_bPreventInflection);
                        pBlendCurve.SetTwoSidedBlend(m_bTwoSidedBlend);
                        pBlendCurve.SetTwoSidedMiddleBulge(m_dTwoSidedMiddleBulge);
                        pBlendCurve.SetProportionalBlending(m_bProportionalBlending);

                        if ( bFairBlend )
                            pBlendCurve.SetBlendScale(dGlobalTangentStrength);

                        // Gives the blend curve the same plane that was used to match the
                        // sections.
                        if ( this.m_pSpineCurve != null )
                        {
                            pBlendCurve.SetSpinePlaneNormal(RASTVAR_d3SplineCurveStartTangent);
                            pBlendCurve.SetSpinePlanePoint(RASTVAR_d3SplineCurveEndTangent);
                        }

                        pBlendCurve.CreateBlendCurve(dMaxDistance, out new_p3DCurve);

                        if ( m_bTwoSidedBlend && m_bFadeOutTwoSided )
                        {
                            // Resolution is a hundredth of the smaller size, and the point count
                            // is 3 divided by it. Sizes 2 and 5 give 0.02, 150 points and 450
                            // reconstruction samples.
                            double dRes_truncBlendL = Math.Min(m_dTwoSidedStartSize, m_dTwoSidedEndSize) / 100.0;
                            int TB_L_divBy001 = (int)(3.0 / dRes_truncBlendL);
                            int RES_strand_division_power_of_3 = TB_L_divBy001 * 3;
                            // The bias depends on where the profile sits along the rails, so the
                            // fade varies from the first profile to the last.
                            double truncated_bias_based_on_knot = IwCurve.ComputeBlend(dKnot, 3, m_dStartTwoSidedBias, m_dEndTwoSidedBias);

                            // If we are fading the blend out then reverse the order.
                            if (m_bReverseFadeOut)
                            {
                                // Mirrors the bias, so the fade runs in the opposite direction
                                // along the rails.
                                truncated_bias_based_on_knot = 1.0 - truncated_bias_based_on_knot;
                            }

                            // Create the one sided blend curve.
                            pBlendCurve.SetTwoSidedBlend(false);
                            // Turns two-sided off on this local blend curve only, then builds the
                            // one-sided version from the same points.
                            IwBSplineCurve new_p3DCurve_autob;
                            pBlendCurve.CreateBlendCurve(dMaxDistance, out new_p3DCurve_autob);

                            IwBSplineCurve strand_curve, strand_curve_ab, avg_curve;

                            // Both curves are rebuilt with the same point count, so the weighted
                            // average pairs matching points. A degenerate curve becomes a point
                            // curve of that count instead.
                            if (new_p3DCurve.IsDegenerate())
                            {
                                IwVector3d start, end;
                                new_p3DCurve.GetEnds(out start, out end);
                                IwBSplineCurve.CreatePointCurve( start, TB_L_divBy001, out strand_curve );
                            } 
                            else 
                            {
                                new_p3DCurve.CurveReconstruction(IwCurveReconstructionType.ApproximatePoints, 2, false, RES_strand_division_power_of_3, 0.000001, 2.0, 1.0, 3, TB_L_divBy001, IwCurveParameterizationType.Uniform, out strand_curve); 
                            }

                            if (new_p3DCurve_autob.IsDegenerate())
                            {
                                IwVector3d start, end;
                                new_p3DCurve_autob.GetEnds(out start, out end);
                                IwBSplineCurve.CreatePointCurve( start, TB_L_divBy001, out strand_curve_ab );
                            } 
                            else
                            {
                                new_p3DCurve_autob.CurveReconstruction(IwCurveReconstructionType.ApproximatePoints, 2, false, RES_strand_division_power_of_3, 0.000001, 2.0, 1.0, 3, TB_L_divBy001, IwCurveParameterizationType.Uniform, out strand_curve_ab); 
                            }

                            // Average the two sided and the one sided curves.
                            strand_curve.CreateByWeightedAverage( strand_curve_ab, truncated_bias_based_on_knot, out avg_curve );
                            // Only the averaged curve survives; the intermediate curves are
                            // disposed.
                            strand_curve.Dispose();
                            strand_curve_ab.Dispose();
                            new_p3DCurve_autob.Dispose();
                            new_p3DCurve.Dispose();
                            new_p3DCurve = avg_curve;
                        }

                        // Goes into the slot matching adKnot3D and adCurveKnots for this
                        // parameter.
                        this.m_vProfileCurves.InsertAt(iIndex1, new_p3DCurve);
                    }
                }

                // The end entries are pinned to the rail's interval limits, so the surface spans
                // the whole rail even when the dropped parameters fall slightly inside it.
                IwBSplineSurface tempSurface = null;
                // Initialize min and max values for surface.
                adKnot3D[0] = pNewRailCurve1.NaturalInterval.Min;
                adKnot3D[adKnot3D.Size - 1] = pNewRailCurve1.NaturalInterval.Max;
                // Rebuilt from every profile so far on each pass; earlier trial surfaces are
                // simply replaced.
                this.CreateSurface( adKnot3D, out tempSurface );

                // These two modes build a single pass with no refinement; KnotsAddaptive falls
                // through to the refinement checks.
                if ( m_eSurfaceInterpolation == IwSurfaceInterpolationType.NumberCurves || m_eSurfaceInterpolation == IwSurfaceInterpolationType.Knots )
                {
                    rpBlendingSurface = tempSurface;
                    return;
                }

                // Both lists are cleared and refilled with only the parameters for the next pass,
                // together with the segment each one goes into.
                aiKnotSegments.ReSet();
                adKnots.ReSet();
                bool bAddedGuide = false;
                // One pass before the limit, the tolerance checks stop, so the last pass can only
                // add profiles through uniform splitting.
                if (iteration == m_lMaxSubdivisionLevel - 1) 
                {
                    bFoundDegenerateLift = true;
                }

                if (!bFoundDegenerateLift) {

                    // Check whether the sections are within tolerance of the surface.
                    int numberOfLocationsToCheck = 4;
                    IwExtent2d domain = tempSurface.NaturalUVDomain;

                    // Checks each span between neighbouring profiles; each span gets at most one
                    // new parameter, at its midpoint.
                    for ( int i = 1; i < iTotalKnots; ++i )
                    {
                        bool bGuideAdded_at_target_param = false;
                        var showme = new IwExtent1d( adCurveKnots[i - 1], adCurveKnots[i] );
                        // A nonzero curve angle tolerance first compares each section's tangent
                        // direction at the two ends of the span. For example, a 15 degree turn
                        // against a 10 degree tolerance between 0.25 and 0.5 adds 0.375, and the
                        // distance check is skipped.
                        if ( this.m_dCurveAngleToleranceDeg != 0.0 )
                        {
                            bool out_bGuideAdded = false;
                            for ( int n_iNs = 0; n_iNs < numberOfSections; ++n_iNs )
                            {
                                var c_curve_q = (crBlendSections[n_iNs].m_p3DCurve);
                                var c_curve_q_d = c_curve_q.NaturalInterval;

                                var minnn = c_curve_q_d.Evaluate(showme.Min);                   
                                var maxxx = c_curve_q_d.Evaluate(showme.Max);

                                var minnn_q = new IwVector3d[2];
                                var maxxx_q = new IwVector3d[2];
                                c_curve_q.Evaluate(minnn, 1, true, minnn_q);
                                c_curve_q.Evaluate(maxxx, 1, true, maxxx_q);

                                minnn_q[1].AngleBetweenInRadians( maxxx_q[1], out double anget_between_in_radians);

                                if (IwMath.RadiansToDegrees( anget_between_in_radians ) > this.m_dCurveAngleToleranceDeg)
                                {
                                    out_bGuideAdded = true;
                                    adKnots.Add( showme.Evaluate(0.5) );
                                    aiKnotSegments.Add( i );
                                    bAddedGuide = true;
                                    bGuideAdded_at_target_param = true;
                                    break;
                                }
                            }

                            if (out_bGuideAdded) continue;
                        }

                        // Otherwise samples each section at 1/4, 1/2 and 3/4 of the span and
                        // measures how far the trial surface is from each point.
                        for ( int j = 1; j < numberOfLocationsToCheck; ++j )
                        {
                            double fraction = 1.0 * j / numberOfLocationsToCheck;
                            double t_fraction_pt = showme.Evaluate(fraction);
                            for (int n_iNs = 0; n_iNs < numberOfSections; ++n_iNs)
                            {
                                IwBlendSection crBlendSection = crBlendSections[n_iNs];
                                IwCurve curve = crBlendSection.m_p3DCurve;

                                var minmax = curve.NaturalInterval;
                                double ttfp = minmax.Evaluate(t_fraction_pt);

                                var t_point_of_curve_fraction = new IwVector3d();
                                curve.EvaluatePoint( ttfp, out t_point_of_curve_fraction );

                                // Find the closest point on the surface.
                                tempSurface.GlobalPointSolve(domain, IwSolverOperationType.Minimize, t_point_of_curve_fraction, m_d3DTolerance, null, IwSolutionRequestedType.All, bulgeGuide);
                                if (bulgeGuide.Size < 1)
                                {
                                    IwAssert.Fails();
                                }

                                // Check To see if the curve exceeds acceptable tolerance represented by m_d3DTolerance.
                                if ( Math.Abs( bulgeGuide[0].m_vStart.m_dSolutionValue ) > (this.m_d3DTolerance / 10) )
                                {
                                    // The fit limit is a tenth of the 3D tolerance, which is
                                    // stricter than the solve tolerance passed above.
                                    adKnots.Add( showme.Evaluate( 0.5 ) );
                                    aiKnotSegments.Add( i );
                                    bAddedGuide = true;
                                    bGuideAdded_at_target_param = true;
                                    // Ends both sample loops for this span once a midpoint is
                                    // queued.
                                    j = numberOfLocationsToCheck;
                                    break;
                                }
                            }
                            
                            if (bGuideAdded_at_target_param) 
                            {
                                break;
                            }
                        }
                    }
                }                

                // If all of the curves fit fine then just break out.
                if (!bAddedGuide)
                {
                    bFoundDegenerateLift = true;
                }

                // Split segments that are much longer than their neighbours.
                if (!bAddedGuide && m_eSurfaceInterpolation == IwSurfaceInterpolationType.UniformAddaptive) 
                {
                    // Runs only when every span already fits. Any span more than twice as long as
                    // a neighbour is halved: with 0, 0.1, 0.5, 1, the span 0.1–0.5 is 4 times its
                    // predecessor, so 0.3 is added.
                    double RASTVAR_dMigLen = 2.0;
                    for (int i = 0; i < adCurveKnots.Size - 1; ++i) 
                    {
                        double dcl = adCurveKnots[i + 1] - adCurveKnots[i];
                        // Skips spans that already have a new parameter queued.
                        if (!aiKnotSegments.FindElement( i + 1, out int iLocation)) 
                        {
                            bool RASTVAR_bMig_This_Segment = false;
                            double RASTVAR_dCS;
                            // The first span has no predecessor and the last has no successor, so
                            // each end is compared with one side only.
                            if ( i > 0 ) // Compare with the previous segment.
                            {
                                RASTVAR_dCS = adCurveKnots[i] - adCurveKnots[i - 1];
                                if (dcl / RASTVAR_dCS > RASTVAR_dMigLen)
                                {
                                    RASTVAR_bMig_This_Segment = true;
                                }
                            }

                            if (RASTVAR_bMig_This_Segment == false)
                            {
                                if (i < adCurveKnots.Size - 2)// Compare with the next segment.
                                {
                                    var dns = adCurveKnots[i + 2] - adCurveKnots[i + 1];
                                    if (dcl / dns > RASTVAR_dMigLen)
                                    {
                                        RASTVAR_bMig_This_Segment = true;
                                    }
                                }
                            }

                            if (RASTVAR_bMig_This_Segment)// Insert the new knot in order of the segments.
                            {
                                var neww = (adCurveKnots[i + 1] + adCurveKnots[i]) / 2.0;
                                // Finds the first queued segment past this one so that
                                // aiKnotSegments stays in ascending order, which the offset
                                // arithmetic in the next pass depends on.
                                int iPositionOfDnotBeingFound = aiKnotSegments.Size;
                                for (int ii = 0; ii < aiKnotSegments.Size; ++ii)
                                {
                                    if (aiKnotSegments[ii] > (i + 1))
                                    {
                                        iPositionOfDnotBeingFound = ii;
                                        break;
                                    }
                                }
                                adKnots.InsertAt(iPositionOfDnotBeingFound, neww);
                                aiKnotSegments.InsertAt(iPositionOfDnotBeingFound, i + 1);
                                bAddedGuide = true;
                            }
                        }

                    }
                }
                
                 // Returns the first trial surface for which no parameter was queued; otherwise
                 // the next pass inserts the queued profiles.
                 if ( !bAddedGuide ) 
                 {
                     rpBlendingSurface = tempSurface;
                     return;
                 }

            }
        }

    
        //! Creates surfaces which interpolate loops of curves in 3D.
        /*!
            \param crBlendSections          The sections used for lofting.
            \param crSectionLoops           The number of sections in each loop.
            \param crGuideCurves            Curves used to align the sections.
            \param lCrossSectionParameterization
            \param lRailUsage
            \param bFairBlend
            \param dGlobalTangentStrength   Curve tangent strength.
            \param rpBlendingSurfaces       The resulting surfaces.
    
            \brief Lofts surfaces through loops of 3D B-Spline curves.
        */
        public void InterpolateLoops( IwTArray<IwBlendSection> crBlendSections, IwTArray<int> crSectionLoops, IwTArray<IwCurve> crGuideCurves, int lCrossSectionParameterization, int lRailUsage, bool bFairBlend, double dGlobalTangentStrength, IwTArray<IwBSplineSurface> rpBlendingSurfaces )
        {
            // The list is cleared first, so a call that returns early leaves it empty.
            rpBlendingSurfaces.ReSet();
    
            // With fewer than two sections nothing is lofted.
            if ( crBlendSections.Size < 2 )
            {
                return;
            }
    
            bool bAllClosed = true;
            bool bNoClosed = true;
    
            // Check the number of sections in each loop.
            int siz1 = crSectionLoops[0];
            // crSectionLoops holds the section count of each loop and must not be empty.
            // bAllClosed means that every count equals the first; bNoClosed means every count is
            // 1.
            for (int i = 0; i < crSectionLoops.Size; ++i) 
            {
                int curr_scs = crSectionLoops[i];
                if (curr_scs != siz1)
                {
                    bAllClosed = false;
                }
                
                if (curr_scs != 1)
                {
                    bNoClosed = false;
                }
            }
    
            // Loops of one section each form a single loft, aligned along the guide curves first;
            // it adds exactly one surface.
            if ( bNoClosed )
            {
                this.AlignBlendSections( crBlendSections, crGuideCurves );
                this.InterpolateCurves( crBlendSections, lCrossSectionParameterization, lRailUsage, bFairBlend, dGlobalTangentStrength, out var tempBlendSurf );
                rpBlendingSurfaces.Add( tempBlendSurf );
                return;
            }
    
            // Equal counts N lay the sections out loop by loop, and one surface is lofted per
            // position within a loop. Unequal counts fit neither branch, so no surface is added.
            if ( bAllClosed ) 
            {
                IwTArray<IwBlendSection> tempList = new IwTArray<IwBlendSection>();
                int RASTVAR_iCN = crSectionLoops[0];

                for ( int A = 0; A < RASTVAR_iCN; A++ )
                {
                    tempList.ReSet();
                    int Q = A;
        
                    for ( int s_i= 0; s_i < crSectionLoops.Size; ++s_i)
                    {
                        // Takes the A-th section of every loop: with 3 loops of 4, A = 1 takes
                        // sections 1, 5 and 9.
                        tempList.Add( crBlendSections[s_i * RASTVAR_iCN + Q] );
                    }                    
            
                    // The sub-blender receives only the settings assigned below; the spine, the
                    // two-sided settings, continuity and the curve angle tolerance keep their
                    // defaults.
                    var subsurface1 = new IwBlendSurface(m_d3DTolerance, m_dG1AngleToleranceDeg, m_dG2RadialTolerance, m_dG3VectorTolerance);
                    subsurface1.m_bAutoOrientCurves = this.m_bAutoOrientCurves;
                    subsurface1.m_bAutoOrientTangents = this.m_bAutoOrientTangents;
                    subsurface1.yb = this.yb;
                    subsurface1.m_bScaleToMate = this.m_bScaleToMate;
                    subsurface1.m_eSurfaceInterpolation = this.m_eSurfaceInterpolation;
                    subsurface1.m_lBlendDegree = m_lBlendDegree;
                    subsurface1.m_lMaxSubdivisionLevel = m_lMaxSubdivisionLevel;
                    subsurface1.m_lNumberProfileSteps = m_lNumberProfileSteps;
                    subsurface1.m_lNumberRailSteps = m_lNumberRailSteps;
                    subsurface1.m_lSyncronizeDivisions = m_lSyncronizeDivisions;
                    subsurface1.m_lBlendType = m_lBlendType;
                    // A position is skipped when every section curve there is degenerate within
                    // the 3D tolerance, so fewer surfaces than N can come back.
                    var bAllDegenerate = true;
                    for ( int r_j = 0; r_j < tempList.Size; ++r_j ) {
                        if (!tempList[r_j].Curve3D.IsDegenerate( this.m_d3DTolerance ))
                        {
                            bAllDegenerate = false;
                        }
                    }
            
                    if ( !bAllDegenerate )
                    {
                        subsurface1.InterpolateCurves( tempList, lCrossSectionParameterization, lRailUsage, bFairBlend, dGlobalTangentStrength, out var temps1 );
                        rpBlendingSurfaces.Add(temps1);
                    }
                }
            }
        }
        
        /*! \brief Sets the blend type (generalized sections).
            \param lBlendType           3 forces line segment blends, 4 conic blends.
        */
        public void SetBlendType(int lBlendType)
        {
            // InterpolateCurves reads only 3, which forces line segment profiles, and 4, which
            // forces conic profiles. Any other value keeps the type chosen from the section
            // boundaries.
            this.m_lBlendType = lBlendType;
        }
    
        /*! \brief Sets proportional blending (length sensitive blend widths).
            \param bProportional        Use proportional blending.
        */
        public void SetProportionalBlending(bool bProportional)
        {
            this.m_bProportionalBlending = bProportional;
        }
    
        /*! \brief Sets a spine curve for use when lofting bisector surfaces.
            \param pSpine               The spine curve.
        */
        public void SetSpineCurve(IwBSplineCurve pSpine)
        {
            // Setting null switches back to matching sections by normalized parameter.
            this.m_pSpineCurve = pSpine;
        }
    
        /*! \brief Sets if we should use arc length parameterization on the rail curve.
            \param bUseArcLength        Use arc length parameterization.
        */
        public void SetUseArcLength(bool bUseArcLength)
        {
            this.m_bUseArcLength = bUseArcLength;
        }

        /*! \brief Sets the blend to be 2 sided.
            \param bTwoSidedBlend       Should the blend be two sided?
        */
        public void SetTwoSidedBlend(bool bTwoSidedBlend)
        {
            // Passed to every blend curve; it also gates the fade-out averaging.
            this.m_bTwoSidedBlend = bTwoSidedBlend;
        }
    
        /*! \brief Sets the middle bulge distance from the spine, if the blend is two sided.
            \param dBulge               The value of the distance that the blendsurface is bulged by.
        */
        public void SetTwoSidedMiddleBulge(double dBulge)
        {
            this.m_dTwoSidedMiddleBulge = dBulge;
        }
    
        /*! \brief Sets the start size for the two sided blend.
            \param dSize                The start size.
        */
        public void SetTwoSidedStartSize(double dSize)
        {
            // Also bounds the fade-out resolution together with the end size, so it should be
            // nonzero when fade-out is used.
            this.m_dTwoSidedStartSize = dSize;
        }
    
        /*! \brief Sets the end size for the two sided blend.
            \param dSize                The end size.
        */
        public void SetTwoSidedEndSize(double dSize)
        {
            // Applied to the blend points of odd-indexed sections.
            this.m_dTwoSidedEndSize = dSize;
        }
    
        /*! \brief Sets the blend to fade out from the guide curves.
            \param bFadeOut             Should the blend fade out?
        */
        public void SetFadeOutTwoSided(bool bFadeOut)
        {
            // Has effect only while the two-sided blend is enabled.
            this.m_bFadeOutTwoSided = bFadeOut;
        }

        /*! \brief Sets the two sided blend to reverse the sizing for the fade out.
            \param bReverse             Should the blend reverse.
        */
        public void SetReverseFadeOut(bool bReverse)
        {
            // Replaces each profile's bias b with 1 − b.
            this.m_bReverseFadeOut = bReverse;
        }
    
        /*! \brief: Sets the bias at the start point of the blend.
            \param dBias                How much does the bulge effect the end conditions.
        */
        public void SetStartTwoSidedBias(double dBias)
        {
            // Combined with the end bias and the profile's normalized parameter in
            // IwCurve.ComputeBlend.
            this.m_dStartTwoSidedBias = dBias;
        }
    
        /*! \brief: Sets the bias at the end point of the blend.
            \param dBias                How much does the bulge effect the end conditions.
        */
        public void SetEndTwoSidedBias(double dBias)
        {
            this.m_dEndTwoSidedBias = dBias;
        }

        /*! \brief Sets whether cross tangents take the length of the chord to the opposite section.
            \param bScaleToMate         Scale the cross tangents to the chord.
        */
        public void SetScaleToMate(bool bScaleToMate)
        {
            // Copied into sub-blenders by InterpolateLoops.
            this.m_bScaleToMate = bScaleToMate;
        }
    }
}
