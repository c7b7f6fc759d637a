/*
 * Builds a variational surface fit through a fixed call sequence, and every later call depends on
 * the first step. First, CreateSurfaceAdvanced2, CreateSurfaceAdvanced2_PointsOnly or
 * CreateSurfaceStandard2 must construct m_varSurface around a given surface. That step also sets
 * the penalties, stiffness weights and the adaptive-knot flag. Next, the Add* methods project or
 * map points, normals, blend sections and curves onto it as constraints. Finally,
 * GenerateSurfaceFromConstraints2 solves and returns the surface.
 * FitExistingSurfaceToPointsAndNormals also relies on m_varSurface having been created.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    public class IwSurfaceMorphing : IwAdvancedSurfacing
    {
        /// <summary>
        /// Set to false in the constructor and not read in this class.
        /// </summary>
        public bool m_bMorphing;
        /// <summary>
        /// Every create method here forces this to 3 except CreateSurfaceStandard2, which uses the
        /// current value.
        /// </summary>
        public Int32 m_lUDegree;
        public Int32 m_lVDegree;
        /// <summary>
        /// CreateSurfaceStandard2 passes this count for both of the constructor's count arguments.
        /// </summary>
        public Int32 m_lNumUKnots;
        public Int32 m_lNumVKnots;
        /// <summary>
        /// x becomes stretching stiffness and y bending stiffness in CreateSurfaceStandard2.
        /// </summary>
        public IwVector3d m_vEnergy;
        /// <summary>
        /// Multiplied by PenaltyValue in CreateSurfaceAdvanced2 to give the curve penalty.
        /// </summary>
        public double m_curvePenaltyScale;
        /// <summary>
        /// Multiplied by PenaltyValue in CreateSurfaceAdvanced2 to give the point penalty.
        /// </summary>
        public double m_pointPenaltyScale;
        public double m_pointTolerance;
        public double m_curveTolerance;

        public IwVariationalSurface m_varSurface;
        /// <summary>
        /// Chosen by the create method and passed to the solve in GenerateSurfaceFromConstraints2.
        /// </summary>
        public bool m_bAddaptiveKnots;

        /// <summary>
        /// Copied into MaximumSubdivisionLevel by the Advanced create methods; it is 0 unless set
        /// before those calls.
        /// </summary>
        public int SubdLevel { get; set; }
        /// <summary>
        /// Base multiplier for all scale factors, e.g. pointPenaltyScale 0.01 with the default
        /// 100000 gives a point penalty of 1000.
        /// </summary>
        public double PenaltyValue { get; set; }
        public bool CheckPointAccuracy { get; set; }
        /// <summary>
        /// Passed to the variational surface only by CreateSurfaceAdvanced2.
        /// </summary>
        public double MaxSurfKnotSpacing { get; set; }

        /// <summary>
        /// Multiplied by PenaltyValue to give the special-point penalty in CreateSurfaceAdvanced2.
        /// </summary>
        public double m_specialPenaltyScale;

        /// <summary>
        /// curveTolerance and the three continuity tolerances also go to the base class; settings
        /// here only take effect once a create method copies them into m_varSurface.
        /// </summary>
        public IwSurfaceMorphing
        (

           /// Allowed deviation for point projection
           double pointTolerance,

           /// Allowed deviation from curve cord
           double curveTolerance,

           /// zero cost for perfect projection, /// any error added will be proportional to this cost
           /// in case of bending, points might diverge. 
           /// this factor takes care of this
           double pointPenaltyScale,

           /// similar process as localPoint penalty but due to curve constraintsss
           double curvePenaltyScale,

           double specialPenaltyScale,

           /// tangent angular limit for G1
           double dG1AngleToleranceDeg,

           /// distance between two curves should be within this limit
           double dG2RadialTolerance,

           /// defining the G2 requirements between sides and other curves
           double dG3VectorTolerance,

           /// to allow gap between two curve constraints on boundry
           bool bFixGaps,

           double dMaxGapSize
       ) : base(curveTolerance, dG1AngleToleranceDeg, dG2RadialTolerance, dG3VectorTolerance)
        {

            this.m_pointTolerance = pointTolerance;
            this.m_curveTolerance = curveTolerance;
            this.m_pointPenaltyScale = pointPenaltyScale;
            this.m_curvePenaltyScale = curvePenaltyScale;
            m_bMorphing = false;

            // Defaults are cubic with 20 knots per direction; the Advanced methods override the
            // degree.
            m_lVDegree = 3;
            m_lUDegree = 3;
            m_lNumUKnots = 20;
            m_lNumVKnots = 20;
            m_vEnergy = new IwVector3d(0.0, 0.8, 0.2);

            this.PenaltyValue = 100000.0;
            this.CheckPointAccuracy = true;
            // One tenth of double.MaxValue, so knot spacing is effectively unlimited unless the
            // caller lowers it.
            this.MaxSurfKnotSpacing = 1.7976931348623158e+307;
            m_specialPenaltyScale = specialPenaltyScale;
        }

        public int CreateSurfaceAdvanced2_PointsOnly(IwSurface pSurface, double d3DTolerance)
        {
            m_lUDegree = 3;
            // The count arguments are degree+1 = 4, the smallest cubic layout; with adaptive knots
            // enabled, GenerateSurfaceFromConstraints2 requests adaptive knots from the solver.
            m_varSurface = new IwVariationalSurface(
                m_lUDegree,
                1,
                m_lUDegree + 1,
                m_lUDegree + 1,
                pSurface, d3DTolerance, false);

            // use low value of local point and curve scale error values
            m_varSurface.m_curvePenaltyValue = 1000.0;
            // Fixed at 1000 here, ignoring PenaltyValue and the penalty scales.
            m_varSurface.m_pointPenaltyValue = 1000.0;
            m_varSurface.NumQuadraturePoints = 3;
            m_varSurface.CurveApproxTolerance = d3DTolerance;

            //  set a minimum bias to the required derivative.
            m_varSurface.m_alphaStreatchingStiffness = 0.0;
            m_varSurface.m_betaBendingStiffness = 1.0;
            // omit the g-bias to get first order unconstrained solution.
            m_varSurface.m_gammaChangeInBend = 0.0;
            m_varSurface.MaximumSubdivisionLevel = this.SubdLevel;

            // Returns 0 in every case; the result is the configured m_varSurface, not the return
            // value.
            m_bAddaptiveKnots = true;

            return 0;
        }

        public int CreateSurfaceAdvanced2(

            IwSurface pSurface,
            double curveApproxTol,
            double pointApproxTol,
            double angleToleranceDeg
        )
        {
            m_lUDegree = 3;

            m_varSurface = new IwVariationalSurface(
                m_lUDegree,
                1,
                m_lUDegree + 1,
                m_lUDegree + 1,
                pSurface, curveApproxTol, false);

            // Unlike the points-only variant, the angle tolerance and point tolerance are set and
            // the penalties come from the scale factors.
            m_varSurface.AngleToleranceDeg = angleToleranceDeg;
            m_varSurface.NumQuadraturePoints = 3;

            // use low value of local point and curve scale error values
            // when the surface should tightly follow the constraints

            m_varSurface.m_curvePenaltyValue = this.m_curvePenaltyScale * PenaltyValue;
            // For example, PenaltyValue 100000 with m_pointPenaltyScale 0.5 gives 50000.
            m_varSurface.m_pointPenaltyValue = this.m_pointPenaltyScale * PenaltyValue;

            m_varSurface.MaximumSubdivisionLevel = this.SubdLevel;
            m_varSurface.CurveApproxTolerance = curveApproxTol;
            m_varSurface.PointApproxTolerance = pointApproxTol;

            /// set a minimum bias to the required derivative.
            m_varSurface.m_alphaStreatchingStiffness = 0.0;
            m_varSurface.m_betaBendingStiffness = 1.0;

            m_varSurface.m_gammaChangeInBend = 0.0;

            m_bAddaptiveKnots = true;

            // Copied now, so changing these properties after this call does not affect
            // m_varSurface.
            m_varSurface.CheckPointAccuracy = CheckPointAccuracy;
            m_varSurface.MaxSurfKnotSpace = this.MaxSurfKnotSpacing;

            m_varSurface.m_specialPenaltyValue = m_specialPenaltyScale * PenaltyValue;

            return 0;
        }

        public int CreateSurfaceStandard2(IwSurface pSurface)
        {
            // Uses the tolerance held by the base class and m_lNumUKnots for both count arguments,
            // so m_lNumVKnots has no effect here.
            m_varSurface = new IwVariationalSurface(
                m_lUDegree,
                1,
                m_lNumUKnots,
                m_lNumUKnots,
                pSurface, m_d3DTolerance, false);

            //  set a minimum bias to the required derivative.
            m_varSurface.m_alphaStreatchingStiffness = m_vEnergy.x;
            m_varSurface.m_betaBendingStiffness = m_vEnergy.y;

            // Penalties are not set here, and this knot layout stays fixed during the solve.
            m_bAddaptiveKnots = false;

            return 0;
        }

        public int AddPointConstraints2(
            IwTArray<IwVector3d> r3DPoints,
            IwTArray<IwVector3d> rPointNormals, 
            bool useNormalConstraints,
            bool filterWithNormals,
            double pointWeight,
            double normalWeight,
            IwTArray<double> normalAngles,
            bool AddToSpecialPointConstraints = false
        )
        {
            // Cleared first; afterwards it holds one angle per kept point that had a nonzero
            // normal, so its entries need not line up with r3DPoints indices.
            normalAngles.ReSet();
            IwSolutionArray sols = new IwSolutionArray(6);
            double tol = m_varSurface.CurveApproxTolerance;
            // Points are projected onto the variational surface's projection surface with the
            // curve approximation tolerance.
            IwSurface projSurface = m_varSurface.ProjectionSurface;

            for (int i = 0; i < r3DPoints.Size; i++)
            {
                IwVector3d pnt = r3DPoints[i];
                IwVector3d norm = new IwVector3d(0, 0, 0);
                if (rPointNormals != null)
                {
                    if (rPointNormals.Size > i)
                    {
                        norm = rPointNormals[i];
                    }
                }

                bool zeroNorm = false;
                // A missing normal, or one shorter than 1e-12, counts as no normal; such points
                // are never filtered by normal.
                if (norm.LengthSquared() < 1e-24)
                {
                    zeroNorm = true;
                }

                projSurface.GlobalPointSolve(
                    projSurface.NaturalUVDomain,
                    IwSolverOperationType.Minimize,
                    pnt, tol, 1.7976931348623158e+307,
                    IwSolutionRequestedType.Single, sols);

                // A point with no projection solution is skipped without any constraint.
                if (sols.Size != 0)
                {
                    IwSolution sol = sols[0];
                    // The first two components of the solution's start vector are the foot point's
                    // UV on the projection surface.
                    IwVector2d start = new IwVector2d(sol.m_vStart[0], sol.m_vStart[1]);
                    IwVector3d normOnSurface;
                    projSurface.EvaluateNormal(start, true, true, out normOnSurface);

                    if (filterWithNormals && zeroNorm == false)
                    {
                        // With filtering, a point whose normal points against the surface normal
                        // is dropped.
                        if (normOnSurface.Dot(norm) < 0.0)
                        {
                            // the normals are in opposite direction dont use them
                            continue;
                        }
                    }

                    if(zeroNorm == false)
                    {
                        double angle = normOnSurface.AngleBetweenInDegrees(norm);
                        // With filtering, a point whose normal differs from the surface normal by
                        // more than 70 degrees is dropped before its angle is recorded.
                        if (filterWithNormals && angle > 70.0)
                        {                            
                            continue;
                        }
                        normalAngles.Add(angle);
                    }

                    if (useNormalConstraints && zeroNorm == false)
                    {
                        m_varSurface.AddPointWithOptionalNormalConstraint(
                            pnt, start, pointWeight,
                            norm, normalWeight, AddToSpecialPointConstraints);
                    }
                    else
                    {
                        // Without a usable normal, a position-only constraint is added;
                        // pointWeight fills the normal weight argument.
                        m_varSurface.AddPointWithOptionalNormalConstraint(
                            pnt, start, pointWeight,
                            null, pointWeight, AddToSpecialPointConstraints);
                    }
                }
            }

            return 0;
        }


        /// <summary>
        /// The caller supplies the UV of each point, so no projection happens; points and normals
        /// must have at least uvs.Size entries.
        /// </summary>
        public IwBSplineSurface FitExistingSurfaceToPointsAndNormals(
            IwBSplineSurface projectionSurface,
            IwTArray<IwVector2d> uvs, IwTArray<IwVector3d> points, IwTArray<IwVector3d> normals,
            double pointWeight, double normalWeight)
        {

            m_varSurface.ProjectionSurface = projectionSurface;

            double max, min, ave, rms;

            for (int i = 0; i < uvs.Size; i++)
            {
                IwVector2d uv = uvs[i];
                IwVector3d point = points[i];
                IwVector3d normal = normals[i];
                m_varSurface.AddPointWithOptionalNormalConstraint(point, uv, pointWeight, normal, normalWeight, false);
            }

            // Solves with fixed knots and returns the fitted surface; the deviation statistics are
            // discarded.
            return m_varSurface.CreateVariationalSurface(false, out max, out min, out ave, out rms);
        }

        public int AddBlendSectionConstraintsWithUV2(

            IwTArray<IwBlendSection> rCurveConstraints,
            IwTArray<IwBSplineCurve> rUVCurves,
            IwTArray<IwContinuityType> rBlendSectionContinuities,
            IwExtent1d? optVectorFieldInterval = null

        )
        {

            // All three lists must have the same length; otherwise nothing is added and the method
            // still returns 0.
            if (rCurveConstraints.Size !=
                rUVCurves.Size
                || rCurveConstraints.Size !=
                rBlendSectionContinuities.Size)
            {
                IwAssert.Message("Curve constraints and profile lines not matching");
                return 0;
            }

            for (int i = 0; i < rCurveConstraints.Size; i++)
            {

                IwBlendSection blend = rCurveConstraints[i];

                IwCurve uvCurve = rUVCurves[i];

                // Each blend section is tied to the UV curve and continuity at the same index,
                // always with weight 1.0.
                m_varSurface.AddBlendSectionConstraint(
                    uvCurve, 1.0, rCurveConstraints[i], rBlendSectionContinuities[i],
                    0.1, optVectorFieldInterval
                    );
            }

            return 0;
        }

        public IwSurface GenerateSurfaceFromConstraints2()
        {
            double max, min, ave, rms;

            // The adaptive-knot choice comes from whichever create method ran last; the error
            // statistics are discarded.
            IwSurface resSurface = m_varSurface.CreateVariationalSurface(this.m_bAddaptiveKnots, out max, out min, out ave, out rms);

            return resSurface;
        }

        public int AddCurvePositionConstraints2(
            IwTArray<IwCurve> r3DCurves
            )
        {
            for (int i = 0; i < r3DCurves.Size; i++)
            {
                // Each curve is a position-only constraint with weight 1.0.
                m_varSurface.AddCurveWithOptionalNormalConstraint(
                    r3DCurves[i], 1.0, null, 1.0);
            }

            return 0;
        }
    }
}
