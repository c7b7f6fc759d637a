/*
 * Fits a B-spline surface to points, normals and curves by minimizing a quadratic bending energy
 * plus weighted penalty terms. The ProjectionSurface setter builds the shared state: uniform break
 * lists, the u and v knot vectors from them, and starting control points taken from the projection
 * surface at the Greville abscissae. The Add methods only store constraints; curve constraints are
 * turned into point samples on each pass of CreateVariationalSurface. Each pass builds the sparse
 * energy matrix K when needed, adds the penalties in Solve, and runs a Jacobi-preconditioned
 * conjugate gradient. When refinement is adaptive, marked spans are halved and the grid is seeded
 * again from the last result.
 */
namespace Teltazo.SolidsSharp.Construction
{
    using System;
    using System.Collections.Generic;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SolidsSharp.Surface;

    /// <summary>
    /// Penalty-based surface fit, the surface sibling of IwVariationalCurve. A non-rational
    /// B-spline surface of one degree in u and v minimizes the energy
    /// alpha*(Su^2+Sv^2) + beta*(Suu^2+2Suv^2+Svv^2) + gamma*(third derivatives) over its domain
    /// plus penalty terms for point, normal, curve and blend-section constraints. With adaptive
    /// knots the spans holding constraints that miss their tolerance are halved and the fit is
    /// repeated, up to MaximumSubdivisionLevel times.
    /// </summary>
    public class IwVariationalSurface : IwAObject
    {
        /// <summary>
        /// Energy weights that CalculateKMatrix reads. Changing them after K exists has no effect
        /// until K is rebuilt, because CreateVariationalSurface rebuilds K only when it is null or
        /// its size no longer matches the control grid.
        /// </summary>
        public double m_alphaStreatchingStiffness;
        public double m_betaBendingStiffness;
        public double m_gammaChangeInBend;
        /// <summary>
        /// In Solve these penalties scale each constraint's own weight. Point constraints use
        /// m_pointPenaltyValue, or m_specialPenaltyValue when flagged special. Every curve sample,
        /// whether a position or a normal, uses m_curvePenaltyValue.
        /// </summary>
        public double m_pointPenaltyValue;
        public double m_curvePenaltyValue;
        public double m_specialPenaltyValue;
        /// <summary>The surface of the last CreateVariationalSurface call.</summary>
        public IwBSplineSurface newSolvingSurface;

        /// <summary>
        /// A single degree serves both u and v, so every basis evaluation, knot vector and Greville
        /// abscissa uses it.
        /// </summary>
        private int m_lDegree;
        /// <summary>
        /// Only SampleCurveConstraint reads this, to set how many samples a curve gets relative to
        /// the number of break points.
        /// </summary>
        private int m_lSamplesPerSpan;
        private int m_lNumUIntervals;
        private int m_lNumVIntervals;
        private bool m_bDoUnClamp;
        private IwSurface m_pProjectionSurface;
        /// <summary>
        /// Surface built from m_initialControlPoints, which is the starting guess and not the fit.
        /// The solved result goes to newSolvingSurface.
        /// </summary>
        private IwBSplineSurface m_pSolvingSurface;
        private IwExtent2d m_sDomain;
        /// <summary>
        /// Distinct break values, ends included, in increasing order. Refine inserts midpoints
        /// here, and SetupKnots derives the full knot vectors from these lists.
        /// </summary>
        private List<double> m_uBreaks;
        private List<double> m_vBreaks;
        private double[] m_uKnots;
        private double[] m_vKnots;
        /// <summary>
        /// Starting guess for the conjugate gradient and target of its small regularizing pull.
        /// Entry [i, j] is unknown number i * NumV + j in Solve and CalculateKMatrix.
        /// </summary>
        private IwVector3d[,] m_initialControlPoints;
        /// <summary>
        /// Sparse symmetric energy matrix with one dictionary per control point, mapping column to
        /// value. Only nonzero entries are stored.
        /// </summary>
        private Dictionary<int, double>[] m_K;
        private readonly List<IwVSPointConstraint> m_pointConstraints = new List<IwVSPointConstraint>();
        /// <summary>
        /// Kept parallel to m_pointConstraints: every Add to one list is matched by an Add to the
        /// other, so index i refers to the same constraint in both.
        /// </summary>
        private readonly List<bool> m_pointIsSpecial = new List<bool>();
        private readonly List<IwVSCurveConstraint> m_curveConstraints = new List<IwVSCurveConstraint>();

        /// <summary>
        /// lDegree is the degree in u and v; lSamplesPerSpan sets how densely curve constraints are
        /// sampled (per knot span); the domain, split into the given numbers of uniform intervals, is
        /// that of pProjectionSurface (the unit square without one). Points given without uv are
        /// projected onto pProjectionSurface. bDoUnClamp uses unclamped uniform end knots.
        /// </summary>
        public IwVariationalSurface(int lDegree, int lSamplesPerSpan, int lNumUIntervals, int lNumVIntervals,
                                    IwSurface pProjectionSurface, double dTolerance, bool bDoUnClamp)
        {
            // Counts below 1 are raised to 1. For example, degree 0 becomes 1 and zero intervals
            // become one span per direction.
            m_lDegree = Math.Max(1, lDegree);
            m_lSamplesPerSpan = Math.Max(1, lSamplesPerSpan);
            m_lNumUIntervals = Math.Max(1, lNumUIntervals);
            m_lNumVIntervals = Math.Max(1, lNumVIntervals);
            m_bDoUnClamp = bDoUnClamp;
            m_alphaStreatchingStiffness = 0.0;
            m_betaBendingStiffness = 1.0;
            m_gammaChangeInBend = 0.0;
            m_pointPenaltyValue = 1e5;
            m_curvePenaltyValue = 1e5;
            m_specialPenaltyValue = 1e5;
            NumQuadraturePoints = 3;
            // A level of 0 means an adaptive call still returns after the first solve, so
            // refinement needs this raised explicitly.
            MaximumSubdivisionLevel = 0;
            CurveApproxTolerance = dTolerance;
            PointApproxTolerance = dTolerance;
            AngleToleranceDeg = 1.0;
            CheckPointAccuracy = true;
            MaxSurfKnotSpace = double.MaxValue;
            // This must be set last, because the setter reads the degree, interval counts and
            // unclamp flag assigned above to build the knots, seed points and starting surface.
            ProjectionSurface = pProjectionSurface;
        }

        /// <summary>
        /// Returns the starting surface of the current grid, not the solved one. After a refinement
        /// it is the previous result re-expressed on the finer knots.
        /// </summary>
        public IwBSplineSurface SolvingSurface => m_pSolvingSurface;
        public int MaximumSubdivisionLevel { get; set; }
        /// <summary>Gauss points per span and direction for the energy integral (1 to 5).</summary>
        public int NumQuadraturePoints { get; set; }
        public double CurveApproxTolerance { get; set; }
        public double PointApproxTolerance { get; set; }
        /// <summary>Allowed angle between a surface normal and its normal constraint, in degrees.</summary>
        public double AngleToleranceDeg { get; set; }
        /// <summary>When false, point constraints missing PointApproxTolerance do not cause refinement.</summary>
        public bool CheckPointAccuracy { get; set; }
        /// <summary>Adaptive refinement also halves every span longer than this.</summary>
        public double MaxSurfKnotSpace { get; set; }

        /// <summary>
        /// The surface giving the domain and the uv of points added without one. Setting it restarts
        /// the knot grid on its domain.
        /// </summary>
        public IwSurface ProjectionSurface
        {
            get { return m_pProjectionSurface; }
            set
            {
                m_pProjectionSurface = value;
                // Without a projection surface the domain is the unit square, and points are later
                // projected by dropping their z.
                m_sDomain = value != null ? value.NaturalUVDomain
                                          : new IwExtent2d(new IwVector2d(0, 0), new IwVector2d(1, 1));
                // Setting the surface always resets the breaks to uniform ones, so any earlier
                // adaptive refinement is discarded.
                m_uBreaks = UniformBreaks(m_sDomain.Min.x, m_sDomain.Max.x, m_lNumUIntervals);
                m_vBreaks = UniformBreaks(m_sDomain.Min.y, m_sDomain.Max.y, m_lNumVIntervals);
                SetupKnots();
                // Seeds one control point per basis pair by evaluating the projection surface, or
                // the flat map (u, v, 0), at the Greville abscissae.
                m_initialControlPoints = new IwVector3d[NumU, NumV];
                for (var i = 0; i < NumU; i++)
                {
                    for (var j = 0; j < NumV; j++)
                    {
                        // Example with clamped degree 3 and breaks 0, 0.5, 1: the knots are
                        // 0,0,0,0,0.5,1,1,1,1, so Greville(1) = (0+0+0.5)/3 ≈ 0.167.
                        var uv = new IwVector2d(Greville(m_uKnots, m_lDegree, i), Greville(m_vKnots, m_lDegree, j));
                        if (value != null)
                            value.EvaluatePoint(uv, out m_initialControlPoints[i, j]);
                        else
                            m_initialControlPoints[i, j] = new IwVector3d(uv.x, uv.y, 0);
                    }
                }
                // The starting surface reuses the same knots, so it stays consistent with the grid
                // that K and Solve use.
                m_pSolvingSurface = BuildSurface(m_initialControlPoints);
            }
        }

        /// <summary>
        /// The control point count per direction is intervals + degree whether clamped or not. For
        /// example, 4 intervals at degree 3 give 11 knots and 7 control points.
        /// </summary>
        private int NumU => m_uKnots.Length - m_lDegree - 1;
        private int NumV => m_vKnots.Length - m_lDegree - 1;

        public void AddPointConstraints(IwTArray<IwVector3d> points, IwTArray<double> weights)
        {
            // weights is indexed in step with points, so it must hold at least points.Size
            // entries. No normals are added here.
            for (var i = 0; i < points.Size; i++)
                AddPointWithOptionalNormalConstraint(points[i], null, weights[i], null, 0.0);
        }

        /// <summary>
        /// Adds a position constraint at uv (projected onto the projection surface when null) and,
        /// when normal is given, a constraint making the surface tangents perpendicular to it there.
        /// Special points use m_specialPenaltyValue instead of m_pointPenaltyValue.
        /// </summary>
        public void AddPointWithOptionalNormalConstraint(IwVector3d point, IwVector2d? uv, double pointWeight,
                                                         IwVector3d? normal, double normalWeight, bool bSpecial = false)
        {
            // A missing uv is found by projecting onto the projection surface once, when the
            // constraint is added. Later changes to that surface do not move it.
            var uvPoint = uv ?? ProjectPoint(m_pProjectionSurface, point);
            m_pointConstraints.Add(new IwVSPointConstraint(uvPoint, point, pointWeight));
            m_pointIsSpecial.Add(bSpecial);
            // A null or zero-length normal adds nothing. Otherwise the unit normal becomes a
            // second constraint at the same uv, with its own weight and the same special flag.
            if (normal.HasValue && normal.Value.Length() > 0.0)
            {
                var n = normal.Value;
                n.Unitize();
                m_pointConstraints.Add(new IwVSPointConstraint(uvPoint, IwPointConstraintType.SurfaceNormal, n, normalWeight));
                m_pointIsSpecial.Add(bSpecial);
            }
        }

        /// <summary>
        /// The surface passes along the 3D curve (each sample projected onto the projection surface)
        /// and, with a normal surface, takes that surface's normals along it.
        /// </summary>
        public void AddCurveWithOptionalNormalConstraint(IwCurve curve, double weight, IwSurface normalSurface, double normalWeight)
        {
            // Stored unsampled. SampleCurveConstraint projects its samples on every solve pass,
            // using the projection surface current at that time.
            m_curveConstraints.Add(new IwVSCurveConstraint(null, curve, weight, normalSurface, normalWeight));
        }

        /// <summary>
        /// The surface along uvCurve follows the section's 3D curve and, for tangent continuity, the
        /// normals of the section's surface. optVectorFieldInterval is the part of uvCurve's interval
        /// that maps onto the whole section.
        /// </summary>
        public void AddBlendSectionConstraint(IwCurve uvCurve, double positionWeight, IwBlendSection section,
                                              IwContinuityType continuity, double vectorFieldWeight,
                                              IwExtent1d? optVectorFieldInterval)
        {
            // The section's evaluation parameter is derived from uvCurve's parameter through
            // VectorFieldInterval, which is overwritten only when an interval is passed.
            var constraint = new IwVSCurveConstraint(section, uvCurve, positionWeight, continuity, vectorFieldWeight);
            if (optVectorFieldInterval.HasValue)
                constraint.VectorFieldInterval = optVectorFieldInterval.Value;
            m_curveConstraints.Add(constraint);
        }

        /// <summary>
        /// A plane through the average of points, normal to the average of planeVectors, covering the
        /// curves and points projected onto it with a 5% margin.
        /// </summary>
        public static IwSurface CreatePlaneProjectionSurface(IwTArray<IwCurve> curves, IwTArray<IwVector3d> points,
                                                             IwTArray<IwVector3d> planeVectors)
        {
            // The origin averages only the points, not the curve samples. With no points it stays
            // at the world origin.
            var origin = new IwVector3d(0, 0, 0);
            var normal = new IwVector3d(0, 0, 0);
            for (var i = 0; i < points.Size; i++)
                origin = origin + points[i];
            if (points.Size > 0)
                origin = origin * (1.0 / points.Size);
            for (var i = 0; i < planeVectors.Size; i++)
                normal = normal + planeVectors[i];
            // If the plane vectors sum to nearly zero, for example a vector and its opposite, the
            // normal falls back to +z.
            if (normal.Length() < 1e-12)
                normal = new IwVector3d(0, 0, 1);
            normal.Unitize();
            // The helper axis is chosen to be far from parallel to the normal, so the cross
            // product below cannot vanish.
            var helper = Math.Abs(normal.x) < 0.9 ? new IwVector3d(1, 0, 0) : new IwVector3d(0, 1, 0);
            // xAxis, yAxis and normal form a right-handed orthonormal frame. Samples are measured
            // in the first two axes.
            var xAxis = IwVector3d.Cross(helper, normal);
            xAxis.Unitize();
            var yAxis = IwVector3d.Cross(normal, xAxis);

            var samples = new List<IwVector3d>();
            for (var i = 0; i < points.Size; i++)
                samples.Add(points[i]);
            for (var c = 0; c < curves.Size; c++)
            {
                var ivl = curves[c].NaturalInterval;
                // Each curve contributes 33 evenly spaced samples over its natural interval, k /
                // 32 for k = 0 to 32.
                for (var k = 0; k <= 32; k++)
                {
                    curves[c].EvaluatePoint(ivl.Evaluate(k / 32.0), out IwVector3d p);
                    samples.Add(p);
                }
            }
            // The first sample seeds all four bounds. With no samples the bounds stay 0, and the
            // margin uses its 1e-6 floor.
            double xMin = 0, xMax = 0, yMin = 0, yMax = 0;
            for (var k = 0; k < samples.Count; k++)
            {
                var d = samples[k] - origin;
                double x = d.Dot(xAxis), y = d.Dot(yAxis);
                xMin = k == 0 ? x : Math.Min(xMin, x);
                xMax = k == 0 ? x : Math.Max(xMax, x);
                yMin = k == 0 ? y : Math.Min(yMin, y);
                yMax = k == 0 ? y : Math.Max(yMax, y);
            }
            // For extents of 10 by 4 the margin is 0.05 * 10 = 0.5 on every side, so the plane
            // spans 11 by 5.
            var margin = 0.05 * Math.Max(Math.Max(xMax - xMin, yMax - yMin), 1e-6);
            xMin -= margin; xMax += margin; yMin -= margin; yMax += margin;
            // The corners are passed in the order (min, min), (max, min), (min, max), (max, max)
            // in plane coordinates.
            IwBSplineSurface.CreateBilinearSurface(origin + xMin * xAxis + yMin * yAxis, origin + xMax * xAxis + yMin * yAxis,
                                                   origin + xMin * xAxis + yMax * yAxis, origin + xMax * xAxis + yMax * yAxis,
                                                   out IwBSplineSurface plane);
            return plane;
        }

        /// <summary>
        /// Builds K, the energy matrix of the current knot grid (one row per control point, shared
        /// by x, y and z). CreateVariationalSurface calls it whenever the grid changes.
        /// </summary>
        public void CalculateKMatrix()
        {
            // A single n by n matrix serves x, y and z, because the energy treats each coordinate
            // independently. Solve later copies it into three diagonal blocks.
            int numV = NumV, p = m_lDegree, n = NumU * numV;
            m_K = new Dictionary<int, double>[n];
            for (var i = 0; i < n; i++)
                m_K[i] = new Dictionary<int, double>();
            // Rule of 1 to 5 points on [-1, 1]. Values outside that range are clamped in
            // GaussLegendre, so NumQuadraturePoints = 7 integrates with 5 points.
            GaussLegendre(NumQuadraturePoints, out double[] nodes, out double[] weights);
            // (u order, v order, coefficient) of the energy terms
            var terms = new[]
            {
                (1, 0, m_alphaStreatchingStiffness), (0, 1, m_alphaStreatchingStiffness),
                (2, 0, m_betaBendingStiffness), (1, 1, 2.0 * m_betaBendingStiffness), (0, 2, m_betaBendingStiffness),
                (3, 0, m_gammaChangeInBend), (2, 1, 3.0 * m_gammaChangeInBend), (1, 2, 3.0 * m_gammaChangeInBend),
                (0, 3, m_gammaChangeInBend)
            };
            // The energy is integrated span by span over the break grid, where the basis functions
            // are polynomial, so Gauss quadrature stays accurate.
            for (var su = 0; su + 1 < m_uBreaks.Count; su++)
            {
                for (var sv = 0; sv + 1 < m_vBreaks.Count; sv++)
                {
                    double u0 = m_uBreaks[su], u1 = m_uBreaks[su + 1], v0 = m_vBreaks[sv], v1 = m_vBreaks[sv + 1];
                    // Mapping [-1, 1]² onto the span scales area by ((u1-u0)/2)·((v1-v0)/2). For a
                    // 0.25 by 0.5 span that is 0.03125.
                    var jacobian = (u1 - u0) * (v1 - v0) / 4.0;
                    for (var gu = 0; gu < nodes.Length; gu++)
                    {
                        // This maps node x in [-1, 1] to u0 + (u1-u0)(x+1)/2; for example, node 0
                        // lands at the span midpoint.
                        var u = 0.5 * (u0 + u1) + 0.5 * (u1 - u0) * nodes[gu];
                        // Always asks for up to third derivatives. Rows above the degree stay
                        // zero, and the term filter below skips them anyway.
                        var bu = BasisDerivatives(m_uKnots, p, u, 3, out int uStart);
                        for (var gv = 0; gv < nodes.Length; gv++)
                        {
                            var v = 0.5 * (v0 + v1) + 0.5 * (v1 - v0) * nodes[gv];
                            var bv = BasisDerivatives(m_vKnots, p, v, 3, out int vStart);
                            var w = weights[gu] * weights[gv] * jacobian;
                            for (var a = 0; a < (p + 1) * (p + 1); a++)
                            {
                                int ai = a / (p + 1), aj = a % (p + 1);
                                // The flattened index of control point (uStart+ai, vStart+aj) is
                                // u-major, matching m_initialControlPoints and Solve's unknown
                                // order.
                                var row = (uStart + ai) * numV + vStart + aj;
                                for (var b = 0; b < (p + 1) * (p + 1); b++)
                                {
                                    int bi = b / (p + 1), bj = b % (p + 1);
                                    var value = 0.0;
                                    foreach (var (du, dv, coeff) in terms)
                                    {
                                        // Each term adds coeff · ∂B_a · ∂B_b for the same
                                        // derivative order. Terms with zero weight, or with an
                                        // order above the degree, are skipped; for example, degree
                                        // 2 ignores all gamma terms.
                                        if (coeff != 0.0 && du <= p && dv <= p)
                                            value += coeff * bu[du, ai] * bv[dv, aj] * bu[du, bi] * bv[dv, bj];
                                    }
                                    // Storing only nonzero sums keeps K sparse. With the default
                                    // alpha = gamma = 0, only the beta terms fill it.
                                    if (value != 0.0)
                                        AddTo(m_K[row], (uStart + bi) * numV + vStart + bj, w * value);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Solves for the surface; with bAdaptiveKnots the spans holding missed constraints (and
        /// spans longer than MaxSurfKnotSpace) are halved and the fit repeated, at most
        /// MaximumSubdivisionLevel times. The outs are the maximum, minimum, average and RMS
        /// distance of the position constraints (points and curve samples) from the result.
        /// </summary>
        public IwBSplineSurface CreateVariationalSurface(bool bAdaptiveKnots, out double maxDeviation, out double minDeviation,
                                                         out double averageDeviation, out double rmsDeviation)
        {
            // Counts completed refinements and is compared against MaximumSubdivisionLevel before
            // each new subdivision.
            var level = 0;
            while (true)
            {
                // The size check catches a grid that changed without K being cleared. Refinement
                // below also clears K explicitly.
                if (m_K == null || m_K.Length != NumU * NumV)
                    CalculateKMatrix();
                // Rebuilt every pass, because the curve sample count depends on the current number
                // of break points.
                var constraints = new List<(IwVSPointConstraint c, double penalty, double tol)>();
                // With CheckPointAccuracy off, point constraints get tolerance MaxValue. That
                // means they are never marked bad, and their normals are never checked.
                for (var i = 0; i < m_pointConstraints.Count; i++)
                    constraints.Add((m_pointConstraints[i], m_pointIsSpecial[i] ? m_specialPenaltyValue : m_pointPenaltyValue,
                                     CheckPointAccuracy ? PointApproxTolerance : double.MaxValue));
                foreach (var curve in m_curveConstraints)
                    SampleCurveConstraint(curve, constraints);

                // Solve starts from m_initialControlPoints, so after a refinement it begins at the
                // previous result on the finer grid.
                var controlPoints = Solve(constraints);
                newSolvingSurface = BuildSurface(controlPoints);

                // The statistics are reset on each pass, so the outs describe only the pass that
                // returns.
                maxDeviation = 0.0; minDeviation = double.MaxValue; averageDeviation = 0.0; rmsDeviation = 0.0;
                var count = 0;
                var refineU = new HashSet<int>();
                var refineV = new HashSet<int>();
                // An angle tolerance of 1° gives cosTol ≈ 0.99985. A normal constraint fails when
                // the surface normal is more than 1° off it.
                var cosTol = Math.Cos(AngleToleranceDeg * Math.PI / 180.0);
                foreach (var (c, penalty, tol) in constraints)
                {
                    var bad = false;
                    if (c.constraintType == IwPointConstraintType.PositionIn3D)
                    {
                        // The distance is evaluated from the solved control points through this
                        // class's own basis, not through the built surface.
                        var dist = (EvaluateDerivative(controlPoints, c.pointUV, 0, 0) - c.constraint).Length();
                        maxDeviation = Math.Max(maxDeviation, dist);
                        minDeviation = Math.Min(minDeviation, dist);
                        averageDeviation += dist;
                        rmsDeviation += dist * dist;
                        count++;
                        // A position miss counts toward refinement only when its distance exceeds
                        // the tolerance. Distances still enter the statistics either way.
                        bad = dist > tol;
                    }
                    else if (tol != double.MaxValue)
                    {
                        // Normal constraints are checked only with a finite tolerance: point
                        // normals only when CheckPointAccuracy is on, curve-sample normals always.
                        var n = IwVector3d.Cross(EvaluateDerivative(controlPoints, c.pointUV, 1, 0),
                                                 EvaluateDerivative(controlPoints, c.pointUV, 0, 1));
                        var len = n.Length();
                        // The absolute value lets a reversed normal count as matching. A
                        // degenerate point where Su × Sv vanishes is never marked bad.
                        bad = len > 0.0 && Math.Abs(n.Dot(c.constraint)) / len < cosTol;
                    }
                    if (bad)
                    {
                        // A miss marks both its u span and its v span, so the whole column and row
                        // of spans through it get halved.
                        refineU.Add(SpanIndex(m_uBreaks, c.pointUV.x));
                        refineV.Add(SpanIndex(m_vBreaks, c.pointUV.y));
                    }
                }
                // Without any position constraints, average and RMS stay 0 and the minimum is
                // reported as 0 instead of MaxValue.
                if (count > 0)
                {
                    averageDeviation /= count;
                    rmsDeviation = Math.Sqrt(rmsDeviation / count);
                }
                else
                    minDeviation = 0.0;

                // This is separate from constraint misses: any span wider than MaxSurfKnotSpace is
                // halved too. That happens only when refinement goes ahead, since the exit test
                // comes next.
                for (var s = 0; s + 1 < m_uBreaks.Count; s++)
                    if (m_uBreaks[s + 1] - m_uBreaks[s] > MaxSurfKnotSpace) refineU.Add(s);
                for (var s = 0; s + 1 < m_vBreaks.Count; s++)
                    if (m_vBreaks[s + 1] - m_vBreaks[s] > MaxSurfKnotSpace) refineV.Add(s);
                // The loop stops when refinement is off, the level limit is reached, or nothing is
                // marked. The last solved surface is returned.
                if (!bAdaptiveKnots || level >= MaximumSubdivisionLevel || (refineU.Count == 0 && refineV.Count == 0))
                    return newSolvingSurface;

                // halve the marked spans, then restart from the previous solution on the finer grid
                Refine(m_uBreaks, refineU);
                // Refine inserts each marked span's midpoint, leaving unmarked spans as they were.
                // Span indices refer to the lists before halving.
                Refine(m_vBreaks, refineV);
                // The previous fit is kept so that its shape can seed the finer grid.
                var oldSurface = newSolvingSurface;
                SetupKnots();
                m_initialControlPoints = new IwVector3d[NumU, NumV];
                // The new control points are the old fit evaluated at the new Greville abscissae.
                // They become both the CG starting point and the regularizing target.
                for (var i = 0; i < NumU; i++)
                    for (var j = 0; j < NumV; j++)
                        oldSurface.EvaluatePoint(new IwVector2d(Greville(m_uKnots, m_lDegree, i), Greville(m_vKnots, m_lDegree, j)),
                                                 out m_initialControlPoints[i, j]);
                m_pSolvingSurface = BuildSurface(m_initialControlPoints);
                // Clearing K forces CalculateKMatrix on the next pass, since the knot grid has
                // changed.
                m_K = null;
                level++;
            }
        }

        private void SampleCurveConstraint(IwVSCurveConstraint curve, List<(IwVSPointConstraint, double, double)> constraints)
        {
            // The count grows with the larger break count. For example, 4 samples per span and 5
            // breaks give max(16, 2·4·5) = 40 steps, which is 41 samples.
            var numSamples = Math.Max(16, 2 * m_lSamplesPerSpan * Math.Max(m_uBreaks.Count, m_vBreaks.Count));
            var penalty = m_curvePenaltyValue;
            // Normals are sampled only when the curve's type flags ask for a normal, tangency or
            // curvature field.
            var wantsField = (curve.constraintType & (IwCurveConstraintType.SurfaceNormal | IwCurveConstraintType.SurfaceTangencyField |
                                                      IwCurveConstraintType.SurfaceTangencyAndCurvatureField)) != 0;
            var derivatives = new IwTArray<IwVector3d>();
            var crossDerivatives = new IwTArray<IwVector3d>();
            for (var k = 0; k <= numSamples; k++)
            {
                var t = k / (double)numSamples;
                IwVector2d uv;
                IwVector3d point;
                IwVector3d? normal = null;
                if (curve.blendSection != null)
                {
                    // For a blend section, uv comes straight from uvCurve's x and y, so no
                    // projection is needed.
                    var ivl = curve.uvCurve.NaturalInterval;
                    var param = ivl.Evaluate(t);
                    curve.uvCurve.EvaluatePoint(param, out IwVector3d uvPoint);
                    uv = new IwVector2d(uvPoint.x, uvPoint.y);
                    var field = curve.VectorFieldInterval;
                    // The parameter is mapped into the vector-field interval. For an interval 0.2
                    // to 0.6 and param 0.4, s = 0.5. An empty interval falls back to the uniform
                    // fraction t.
                    var s = field.Length > 0.0 ? (param - field.Min) / field.Length : t;
                    // Samples of uvCurve outside the vector-field interval are skipped entirely,
                    // position included.
                    if (s < -1e-12 || s > 1.0 + 1e-12)
                        continue;
                    s = Math.Min(1.0, Math.Max(0.0, s));
                    // A reversed section is read from its other end, so s = 0.2 becomes 0.8.
                    if (curve.blendSection.m_bReverseSectionOrder)
                        s = 1.0 - s;
                    curve.blendSection.Evaluate(s, 1, out point, derivatives);
                    if (wantsField && curve.blendSection.Surface != null)
                    {
                        // The normal is the cross product of the first entries of the section's
                        // derivatives and its derivative-surface derivatives, and is unitized
                        // below.
                        curve.blendSection.EvaluateDerivSurface(s, 1, out IwVector3d surfacePoint, crossDerivatives);
                        if (derivatives.Size > 0 && crossDerivatives.Size > 0)
                            normal = IwVector3d.Cross(derivatives[0], crossDerivatives[0]);
                    }
                }
                else
                {
                    // A plain curve sample gets its uv by projecting onto the projection surface,
                    // and with none, by taking the point's x and y.
                    curve.positionCurve.EvaluatePoint(curve.positionCurve.NaturalInterval.Evaluate(t), out point);
                    uv = ProjectPoint(m_pProjectionSurface, point);
                    if (wantsField && curve.vectorField != null)
                    {
                        // The target normal comes from the normal surface at the sample's own
                        // projection onto that surface.
                        curve.vectorField.EvaluateNormal(ProjectPoint(curve.vectorField, point), true, true,
                                                         out IwVector3d fieldPoint, out IwVector3d fieldNormal);
                        normal = fieldNormal;
                    }
                }
                // Every sample uses CurveApproxTolerance, so curve misses always drive refinement,
                // unlike points with CheckPointAccuracy off.
                constraints.Add((new IwVSPointConstraint(uv, point, curve.positionWeight), penalty, CurveApproxTolerance));
                // Normals shorter than 1e-12 are dropped, leaving only the position sample.
                if (normal.HasValue && normal.Value.Length() > 1e-12)
                {
                    var n = normal.Value;
                    n.Unitize();
                    constraints.Add((new IwVSPointConstraint(uv, IwPointConstraintType.SurfaceNormal, n, curve.vectorFieldWeight),
                                     penalty, CurveApproxTolerance));
                }
            }
        }

        /// <summary>
        /// Minimizes energy + penalties: one symmetric system over x, y and z (normal constraints
        /// couple them), solved by Jacobi-preconditioned conjugate gradients from the current
        /// control points. A tiny pull towards them keeps unconstrained directions fixed.
        /// </summary>
        private IwVector3d[,] Solve(List<(IwVSPointConstraint c, double penalty, double tol)> constraints)
        {
            // The unknowns are three blocks of n: all x coordinates, then all y, then all z. Index
            // k·n + r is coordinate k of control point r.
            int numU = NumU, numV = NumV, n = numU * numV, p = m_lDegree;
            var rows = new Dictionary<int, double>[3 * n];
            var rhs = new double[3 * n];
            var x0 = new double[3 * n];
            var maxDiag = 0.0;
            for (var r = 0; r < n; r++)
            {
                // K is copied unchanged into the three diagonal blocks, because the energy does
                // not couple coordinates.
                foreach (var entry in m_K[r])
                    for (var c = 0; c < 3; c++)
                    {
                        if (rows[c * n + r] == null) rows[c * n + r] = new Dictionary<int, double>();
                        rows[c * n + r][c * n + entry.Key] = entry.Value;
                    }
                // The largest diagonal entry of K sets the size of the regularizing epsilon below.
                if (m_K[r].TryGetValue(r, out double d))
                    maxDiag = Math.Max(maxDiag, d);
                var cp = m_initialControlPoints[r / numV, r % numV];
                x0[r] = cp.x; x0[n + r] = cp.y; x0[2 * n + r] = cp.z;
            }
            // Rows with no K entries and no constraint still need a dictionary, so the diagonal
            // epsilon can be added.
            for (var r = 0; r < 3 * n; r++)
                if (rows[r] == null) rows[r] = new Dictionary<int, double>();

            foreach (var (c, penalty, tol) in constraints)
            {
                // The effective weight is penalty times constraint weight. Zero-weight constraints
                // are skipped.
                var w = penalty * c.constraintWeight;
                if (w == 0.0)
                    continue;
                // First derivatives are needed only for normal constraints, but are cheap to get
                // with the values.
                var bu = BasisDerivatives(m_uKnots, p, c.pointUV.x, 1, out int uStart);
                var bv = BasisDerivatives(m_vKnots, p, c.pointUV.y, 1, out int vStart);
                for (var a = 0; a < (p + 1) * (p + 1); a++)
                {
                    int ai = a / (p + 1), aj = a % (p + 1), ka = (uStart + ai) * numV + vStart + aj;
                    for (var b = 0; b < (p + 1) * (p + 1); b++)
                    {
                        int bi = b / (p + 1), bj = b % (p + 1), kb = (uStart + bi) * numV + vStart + bj;
                        // A position constraint adds w·(S(uv) − target)² for each coordinate
                        // separately, so it fills only the diagonal blocks.
                        if (c.constraintType == IwPointConstraintType.PositionIn3D)
                        {
                            var value = w * bu[0, ai] * bv[0, aj] * bu[0, bi] * bv[0, bj];
                            for (var k = 0; k < 3; k++)
                                AddTo(rows[k * n + ka], k * n + kb, value);
                        }
                        else
                        {
                            // (n.Su)^2 + (n.Sv)^2: the tangents lie in the plane normal to n
                            var value = w * (bu[1, ai] * bv[0, aj] * bu[1, bi] * bv[0, bj] + bu[0, ai] * bv[1, aj] * bu[0, bi] * bv[1, bj]);
                            // Minimizing (n·Su)² + (n·Sv)² couples coordinates k and l through
                            // n_k·n_l. Its right-hand side is zero, since the target is a dot
                            // product of 0.
                            for (var k = 0; k < 3; k++)
                                for (var l = 0; l < 3; l++)
                                    AddTo(rows[k * n + ka], l * n + kb, value * Coord(c.constraint, k) * Coord(c.constraint, l));
                        }
                    }
                    // Only position constraints contribute to the right-hand side, as w · basis
                    // value · target coordinate.
                    if (c.constraintType == IwPointConstraintType.PositionIn3D)
                    {
                        var basis = bu[0, ai] * bv[0, aj];
                        for (var k = 0; k < 3; k++)
                            rhs[k * n + ka] += w * basis * Coord(c.constraint, k);
                    }
                }
            }
            // For example, maxDiag = 200 gives epsilon = 2e-7. With all stiffness weights zero,
            // maxDiag is 0 and epsilon is 1e-9.
            var epsilon = 1e-9 * Math.Max(maxDiag, 1.0);
            for (var r = 0; r < 3 * n; r++)
            {
                AddTo(rows[r], r, epsilon);
                rhs[r] += epsilon * x0[r];
            }

            // The solution vector is split back into points, point r taking entries r, n+r and
            // 2n+r.
            var x = ConjugateGradient(rows, rhs, x0);
            var result = new IwVector3d[numU, numV];
            for (var r = 0; r < n; r++)
                result[r / numV, r % numV] = new IwVector3d(x[r], x[n + r], x[2 * n + r]);
            return result;
        }

        /// <summary>
        /// Preconditioned conjugate gradient on a sparse symmetric system, starting from x0 and
        /// returning the last iterate even when the iteration limit is reached.
        /// </summary>
        private static double[] ConjugateGradient(Dictionary<int, double>[] rows, double[] b, double[] x0)
        {
            var n = b.Length;
            var x = (double[])x0.Clone();
            var r = new double[n];
            var z = new double[n];
            var dir = new double[n];
            var ad = new double[n];
            var inverseDiagonal = new double[n];
            double bNorm = 0.0, rz = 0.0;
            // the rows as flat arrays, entries in the same order: the product runs once a step
            var rowStart = new int[n + 1];
            // Prefix sums of the row sizes. Rows with 3, 2 and 4 entries give rowStart 0, 3, 5, 9.
            for (var i = 0; i < n; i++)
                rowStart[i + 1] = rowStart[i] + rows[i].Count;
            var columns = new int[rowStart[n]];
            var values = new double[rowStart[n]];
            for (var i = 0; i < n; i++)
            {
                var k = rowStart[i];
                foreach (var entry in rows[i])
                {
                    columns[k] = entry.Key;
                    values[k++] = entry.Value;
                }
            }
            // The initial residual b − A·x0 is zero when x0 already solves the system, and the
            // loop then stops at once.
            Multiply(rowStart, columns, values, x, ad);
            for (var i = 0; i < n; i++)
            {
                rows[i].TryGetValue(i, out double d);
                // A nonpositive or missing diagonal entry gets a preconditioner weight of 1
                // instead of a division.
                inverseDiagonal[i] = d > 0.0 ? 1.0 / d : 1.0;
                r[i] = b[i] - ad[i];
                z[i] = inverseDiagonal[i] * r[i];
                dir[i] = z[i];
                rz += r[i] * z[i];
                bNorm += b[i] * b[i];
            }
            // The tolerance is relative to |b|. The 1e-300 floor keeps a zero right-hand side from
            // giving a zero tolerance.
            var tolerance = 1e-12 * Math.Max(Math.Sqrt(bNorm), 1e-300);
            // The iteration cap of 10n + 100 bounds the work if the relative tolerance is not
            // reached.
            for (var iteration = 0; iteration < 10 * n + 100; iteration++)
            {
                var rNorm = 0.0;
                for (var i = 0; i < n; i++)
                    rNorm += r[i] * r[i];
                if (Math.Sqrt(rNorm) <= tolerance)
                    break;
                Multiply(rowStart, columns, values, dir, ad);
                var dAd = 0.0;
                for (var i = 0; i < n; i++)
                    dAd += dir[i] * ad[i];
                // A nonpositive curvature dir·A·dir means the step is undefined, so the current
                // iterate is returned.
                if (dAd <= 0.0)
                    break;
                // The step length minimizes the quadratic along dir: alpha = (r·z) / (dir·A·dir).
                var alpha = rz / dAd;
                var rzNew = 0.0;
                for (var i = 0; i < n; i++)
                {
                    x[i] += alpha * dir[i];
                    r[i] -= alpha * ad[i];
                    z[i] = inverseDiagonal[i] * r[i];
                    rzNew += r[i] * z[i];
                }
                // Fletcher–Reeves style ratio of new to old r·z. It keeps the search directions
                // conjugate with respect to A.
                var beta = rzNew / rz;
                rz = rzNew;
                for (var i = 0; i < n; i++)
                    dir[i] = z[i] + beta * dir[i];
            }
            return x;
        }

        private static void Multiply(int[] rowStart, int[] columns, double[] values, double[] v, double[] result)
        {
            // Sparse matrix–vector product over the flat row arrays. result is overwritten row by
            // row.
            for (var i = 0; i + 1 < rowStart.Length; i++)
            {
                var sum = 0.0;
                for (var k = rowStart[i]; k < rowStart[i + 1]; k++)
                    sum += values[k] * v[columns[k]];
                result[i] = sum;
            }
        }

        /// <summary>
        /// Missing entries count as 0, so repeated contributions to one column accumulate.
        /// </summary>
        private static void AddTo(Dictionary<int, double> row, int column, double value)
        {
            row.TryGetValue(column, out double old);
            row[column] = old + value;
        }

        /// <summary>
        /// Maps coordinate index 0, 1, 2 to x, y, z, matching the block order in Solve.
        /// </summary>
        private static double Coord(IwVector3d v, int k) => k == 0 ? v.x : (k == 1 ? v.y : v.z);

        /// <summary>
        /// Sums the p+1 by p+1 nonzero basis products times control points, using the given points
        /// instead of a built surface.
        /// </summary>
        private IwVector3d EvaluateDerivative(IwVector3d[,] controlPoints, IwVector2d uv, int du, int dv)
        {
            var p = m_lDegree;
            var bu = BasisDerivatives(m_uKnots, p, uv.x, du, out int uStart);
            var bv = BasisDerivatives(m_vKnots, p, uv.y, dv, out int vStart);
            var result = new IwVector3d(0, 0, 0);
            for (var i = 0; i <= p; i++)
                for (var j = 0; j <= p; j++)
                    result = result + (bu[du, i] * bv[dv, j]) * controlPoints[uStart + i, vStart + j];
            return result;
        }

        /// <summary>
        /// Values and derivatives up to order (rows) of the p+1 basis functions nonzero at t
        /// (columns), the first being function number start (The NURBS Book, A2.2/A2.3).
        /// </summary>
        private static double[,] BasisDerivatives(double[] knots, int p, double t, int order, out int start)
        {
            // n is the index of the last control point, so knots[n+1] is the end of the domain.
            var n = knots.Length - p - 2;
            // Parameters outside the domain are clamped to its ends, so evaluation there uses the
            // end span.
            t = Math.Min(Math.Max(t, knots[p]), knots[n + 1]);
            var span = p;
            // A linear search for the span holding t. At t equal to the domain end it stops at
            // span n, the last nonempty span.
            while (span < n && t >= knots[span + 1])
                span++;
            start = span - p;
            // ndu holds basis values in its upper triangle and knot differences in its lower one,
            // which the derivative pass reuses.
            var ndu = new double[p + 1, p + 1];
            var left = new double[p + 1];
            var right = new double[p + 1];
            ndu[0, 0] = 1.0;
            for (var j = 1; j <= p; j++)
            {
                left[j] = t - knots[span + 1 - j];
                right[j] = knots[span + j] - t;
                var saved = 0.0;
                for (var r = 0; r < j; r++)
                {
                    ndu[j, r] = right[r + 1] + left[j - r];
                    var temp = ndu[r, j - 1] / ndu[j, r];
                    ndu[r, j] = saved + right[r + 1] * temp;
                    saved = left[j - r] * temp;
                }
                ndu[j, j] = saved;
            }
            // Row k holds the k-th derivatives. Rows above the degree stay zero.
            var ders = new double[order + 1, p + 1];
            for (var j = 0; j <= p; j++)
                ders[0, j] = ndu[j, p];
            var a = new double[2, p + 1];
            for (var r = 0; r <= p; r++)
            {
                int s1 = 0, s2 = 1;
                a[0, 0] = 1.0;
                // Derivatives of order above p are zero for a degree p polynomial, so the loop
                // stops at min(order, p).
                for (var k = 1; k <= Math.Min(order, p); k++)
                {
                    var d = 0.0;
                    int rk = r - k, pk = p - k;
                    if (r >= k)
                    {
                        a[s2, 0] = a[s1, 0] / ndu[pk + 1, rk];
                        d = a[s2, 0] * ndu[rk, pk];
                    }
                    // j1 and j2 limit the sum to the a coefficients that exist for this r and k.
                    var j1 = rk >= -1 ? 1 : -rk;
                    var j2 = r - 1 <= pk ? k - 1 : p - r;
                    for (var j = j1; j <= j2; j++)
                    {
                        a[s2, j] = (a[s1, j] - a[s1, j - 1]) / ndu[pk + 1, rk + j];
                        d += a[s2, j] * ndu[rk + j, pk];
                    }
                    if (r <= pk)
                    {
                        a[s2, k] = -a[s1, k - 1] / ndu[pk + 1, r];
                        d += a[s2, k] * ndu[r, pk];
                    }
                    ders[k, r] = d;
                    var swap = s1; s1 = s2; s2 = swap;
                }
            }
            // The derivative rows are scaled by p!/(p−k)!. For p = 3 the factors are 3, 6 and 6
            // for k = 1, 2 and 3.
            var factor = (double)p;
            for (var k = 1; k <= Math.Min(order, p); k++)
            {
                for (var j = 0; j <= p; j++)
                    ders[k, j] *= factor;
                factor *= p - k;
            }
            return ders;
        }

        private static void GaussLegendre(int count, out double[] nodes, out double[] weights)
        {
            // Requests below 1 or above 5 are clamped to that range.
            switch (Math.Min(Math.Max(count, 1), 5))
            {
                case 1: nodes = new[] { 0.0 }; weights = new[] { 2.0 }; break;
                case 2: nodes = new[] { -Math.Sqrt(1.0 / 3.0), Math.Sqrt(1.0 / 3.0) }; weights = new[] { 1.0, 1.0 }; break;
                case 3: nodes = new[] { -Math.Sqrt(0.6), 0.0, Math.Sqrt(0.6) }; weights = new[] { 5.0 / 9.0, 8.0 / 9.0, 5.0 / 9.0 }; break;
                case 4:
                    nodes = new[] { -0.8611363115940526, -0.3399810435848563, 0.3399810435848563, 0.8611363115940526 };
                    weights = new[] { 0.3478548451374538, 0.6521451548625461, 0.6521451548625461, 0.3478548451374538 };
                    break;
                default:
                    nodes = new[] { -0.9061798459386640, -0.5384693101056831, 0.0, 0.5384693101056831, 0.9061798459386640 };
                    weights = new[] { 0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891 };
                    break;
            }
        }

        /// <summary>
        /// For example, 0 to 1 in 4 intervals gives 0, 0.25, 0.5, 0.75, 1.
        /// </summary>
        private static List<double> UniformBreaks(double min, double max, int intervals)
        {
            var breaks = new List<double>();
            for (var i = 0; i <= intervals; i++)
                breaks.Add(min + (max - min) * i / intervals);
            return breaks;
        }

        /// <summary>
        /// Breaks 0, 0.5, 1 with span 1 marked become 0, 0.5, 0.75, 1. Unmarked spans keep their
        /// ends only.
        /// </summary>
        private static void Refine(List<double> breaks, HashSet<int> spans)
        {
            var refined = new List<double> { breaks[0] };
            for (var s = 0; s + 1 < breaks.Count; s++)
            {
                if (spans.Contains(s))
                    refined.Add(0.5 * (breaks[s] + breaks[s + 1]));
                refined.Add(breaks[s + 1]);
            }
            breaks.Clear();
            breaks.AddRange(refined);
        }

        /// <summary>
        /// Returns the span holding t, with t at or past the last inner break giving the last span.
        /// For breaks 0, 0.5, 1: t = 0.7 gives 1, t = 1 also 1.
        /// </summary>
        private static int SpanIndex(List<double> breaks, double t)
        {
            var s = 0;
            while (s + 2 < breaks.Count && t >= breaks[s + 1])
                s++;
            return s;
        }

        /// <summary>Greville abscissa of control point i: the average of its p inner knots.</summary>
        private static double Greville(double[] knots, int p, int i)
        {
            // With clamped degree 2 knots 0,0,0,0.5,1,1,1, Greville(2) = (0+0.5)/2 = 0.25.
            var sum = 0.0;
            for (var k = 1; k <= p; k++)
                sum += knots[i + k];
            return sum / p;
        }

        /// <summary>Full knot vectors from the break points: clamped ends, or uniformly extended ones.</summary>
        private void SetupKnots()
        {
            // Both directions use the same degree and unclamp flag, each with its own breaks.
            m_uKnots = KnotVector(m_uBreaks, m_lDegree, m_bDoUnClamp);
            m_vKnots = KnotVector(m_vBreaks, m_lDegree, m_bDoUnClamp);
        }

        private static double[] KnotVector(List<double> breaks, int p, bool bUnClamp)
        {
            var knots = new List<double>();
            // The widths of the first and last spans, used to extend an unclamped vector with
            // equal spacing.
            double first = breaks[1] - breaks[0], last = breaks[breaks.Count - 1] - breaks[breaks.Count - 2];
            // Degree 2 with breaks 0, 0.5, 1 gives −1, −0.5, 0, 0.5, 1, 1.5, 2 when unclamped, and
            // 0, 0, 0, 0.5, 1, 1, 1 when clamped.
            for (var k = p; k > 0; k--)
                knots.Add(bUnClamp ? breaks[0] - k * first : breaks[0]);
            knots.AddRange(breaks);
            for (var k = 1; k <= p; k++)
                knots.Add(bUnClamp ? breaks[breaks.Count - 1] + k * last : breaks[breaks.Count - 1]);
            return knots.ToArray();
        }

        private IwBSplineSurface BuildSurface(IwVector3d[,] controlPoints)
        {
            var uKnots = new IwTArray<double>();
            var vKnots = new IwTArray<double>();
            var uMults = new IwTArray<int>();
            var vMults = new IwTArray<int>();
            // The surface factory takes distinct knot values with multiplicities, not the full
            // vector.
            Compress(m_uKnots, uKnots, uMults);
            Compress(m_vKnots, vKnots, vMults);
            // The domain argument is passed only for unclamped knots, whose knot vector reaches
            // beyond the break range.
            IwBSplineSurface.CreateCanonical(m_lDegree, m_lDegree, controlPoints, IwBSplineSurfaceForm.Unspecified, uMults, vMults,
                                             uKnots, vKnots, IwKnotType.NurbsKnots, null,
                                             m_bDoUnClamp ? m_sDomain : null, out IwBSplineSurface surface);
            return surface;
        }

        private static void Compress(double[] knots, IwTArray<double> values, IwTArray<int> multiplicities)
        {
            for (var i = 0; i < knots.Length; i++)
            {
                // Equal values are merged by exact comparison. Clamped 0,0,0,0,0.25 becomes values
                // 0, 0.25 with multiplicities 4, 1.
                if (values.Size > 0 && knots[i] == values[values.Size - 1])
                    multiplicities[multiplicities.Size - 1] = multiplicities[multiplicities.Size - 1] + 1;
                else
                {
                    values.Add(knots[i]);
                    multiplicities.Add(1);
                }
            }
        }

        /// <summary>The uv of the point of surface nearest to point (the point's x and y without a surface).</summary>
        private static IwVector2d ProjectPoint(IwSurface surface, IwVector3d point)
        {
            // Without a surface the projection simply takes the point's x and y as uv.
            if (surface == null)
                return new IwVector2d(point.x, point.y);
            var solutions = new IwSolutionArray(6);
            // Searches the whole natural domain for a single minimum of the distance to point.
            surface.GlobalPointSolve(surface.NaturalUVDomain, IwSolverOperationType.Minimize, point, 1e-9,
                                     double.MaxValue, IwSolutionRequestedType.Single, solutions);
            // If the solver finds nothing, the domain centre is used, so the constraint still gets
            // a uv.
            if (solutions.Size == 0)
                return surface.NaturalUVDomain.Evaluate(0.5, 0.5);
            // The first two entries of the solution's start vector are read as u and v.
            return new IwVector2d(solutions[0].m_vStart[0], solutions[0].m_vStart[1]);
        }
    }
}
