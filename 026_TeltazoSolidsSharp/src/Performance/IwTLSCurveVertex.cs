/*
 * Solves curve-vertex, curve-curve and curve-face queries for a topology solver. Each has an
 * edge-driven variant that expands a curve into the brep edges using it and keeps the edges
 * SolveForThisTopology accepts. Edge variants load the edge's curve, interval and owner into
 * inherited fields and then call the base SolveIt, so the layers stack. The curve-curve and
 * curve-face solvers run global solves, put each result's owners and parameters into caller order,
 * undo the sign used for swapped signed operations, and add the results to the topology solver's
 * sorted list. Pooled solution arrays are returned in finally blocks.
 */
#nullable disable
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Solves a curve against a vertex by handing the vertex point and the curve to a point-curve
    /// solver. The curve, its interval and any owning edge must already be in the inherited fields.
    /// </summary>
    internal class IwTLSCurveVertex : IwTLSCurve
    {
        internal IwTLSCurveVertex(IwTopologySolver rTopologySolver,
            bool swapOrder) : base(rTopologySolver, swapOrder)
        {
        }

        /// <summary>
        /// pObj1 is not read here; only pObj2 is cast to IwVertex. Callers must therefore put the
        /// vertex in the second argument whatever m_swapOrder is, as IwTLSEdgeVertex does by
        /// passing the vertex twice.
        /// </summary>
        internal override void SolveIt(IwAObject pObj1,
            IwAObject pObj2)
        {
            IwTLSPointCurve tlsPointCurve = new IwTLSPointCurve(m_topologySolver,
                m_swapOrder);
            // The flag is inverted for the point-curve solver, whose order is point then curve. A
            // curve-then-vertex request here (false) becomes its swapped case (true), and the
            // reverse, so results keep the caller's object order.
            if (m_swapOrder)
            {
                tlsPointCurve.m_swapOrder = false;
            }
            else
            {
                tlsPointCurve.m_swapOrder = true;
            }
            // When an edge owns the curve, the edge's interval is used and the edge is recorded as
            // the curve's owner. Otherwise the interval already set on this solver is passed on.
            if (m_curveEdge != null)
            {
                tlsPointCurve.m_curveOwner = m_curveEdge;
                tlsPointCurve.m_interval = m_curveEdge.Interval;
            }
            else
            {
                tlsPointCurve.m_interval = m_interval;
            }
            tlsPointCurve.m_pointVertex = (IwVertex)pObj2;
            tlsPointCurve.m_point = tlsPointCurve.m_pointVertex.Point;
            // The curve is passed in both slots. The vertex reaches the point-curve solver only
            // through m_pointVertex and m_point, set above.
            tlsPointCurve.SolveIt(m_curve, m_curve);
        }
    }

    /// <summary>
    /// Expands the curve argument into every brep edge that uses it and runs the curve-vertex solve
    /// once for each edge the topology solver accepts.
    /// </summary>
    internal class IwTLSEdgeVertex : IwTLSCurveVertex
    {
        internal IwTLSEdgeVertex(IwTopologySolver rTopologySolver,
            bool swapOrder) : base(rTopologySolver, swapOrder)
        {
        }

        internal override void SolveIt(IwAObject pObj1,
            IwAObject pObj2)
        {
            // The vertex takes whichever slot the curve does not. With m_swapOrder false, the
            // curve is first and the vertex second.
            IwAssert.IsTrue(pObj1 != null && pObj2 != null);
            IwVertex vertex;
            if (!m_swapOrder)
            {
                IwAssert.IsTrue(pObj1 is IwCurve);
                IwAssert.IsTrue(pObj2 is IwVertex);
                vertex = (IwVertex)pObj2;
            }
            else
            {
                IwAssert.IsTrue(pObj1 is IwVertex);
                IwAssert.IsTrue(pObj2 is IwCurve);
                vertex = (IwVertex)pObj1;
            }
            // This reads the slot the asserts above give to the curve.
            IwCurve curve;
            if (!m_swapOrder)
            {
                curve = (IwCurve)pObj1;
            }
            else
            {
                curve = (IwCurve)pObj2;
            }
            // The 16 is only an initial capacity; GetEdgesOfCurve fills the list. An empty list
            // means no solve runs and nothing is added.
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>(16);
            IwBrep.GetEdgesOfCurve(curve, edges);
            for (int i = 0; i < edges.Size; ++i)
            {
                IwEdge edge = edges[i];
                // SolveForThisTopology filters the edges. For example, a curve shared by three
                // edges of which two are accepted gives two curve-vertex solves.
                if (m_topologySolver.SolveForThisTopology(edge))
                {
                    // These inherited fields are overwritten for each accepted edge, so after the
                    // loop they hold the last accepted edge.
                    m_curveEdge = edge;
                    m_interval = m_curveEdge.Interval;
                    m_curve = m_curveEdge.Curve;
                    // The vertex goes in both slots because IwTLSCurveVertex.SolveIt reads only
                    // the second argument as the vertex.
                    base.SolveIt(vertex, vertex);
                }
            }
        }
    }

    /// <summary>
    /// Solves between two curves whose owners are held in fields rather than taken from the
    /// arguments; subclasses fill those fields from brep edges or faces.
    /// </summary>
    internal class IwTLSCurveCurve : IwTLSCurve
    {
        /// <summary>
        /// Second-slot counterparts of the inherited m_curve, m_interval, m_curveEdge, m_curveFace
        /// and m_surfaceCurve. An edge takes precedence over a face. When m_curveFace2 is used,
        /// m_surfaceCurve2 maps the second curve's parameter to two face parameters.
        /// </summary>
        internal IwCurve m_curve2;
        internal IwExtent1d m_interval2;
        internal IwEdge m_curveEdge2;
        internal IwFace m_curveFace2;
        internal IwCurve m_surfaceCurve2;

        internal IwTLSCurveCurve(IwTopologySolver rTopologySolver,
            bool swapOrder) : base(rTopologySolver, swapOrder)
        {
        }

        /// <summary>
        /// Builds the owner list in caller order and runs one global curve-curve intersect or
        /// solve. It then rewrites each result's variables so that a face-owned curve contributes a
        /// (u, v) pair instead of its curve parameter.
        /// </summary>
        internal override void SolveIt(IwAObject pObj1,
            IwAObject pObj2)
        {
            IwSolution solution = default(IwSolution);
            solution.Objects[1] = null;
            IwCurve surface = null;
            IwCurve surface2 = null;
            int numObjects = 0;
            // Each slot records the most specific owner available: the edge, else the face (also
            // taking its parameter-space curve), else the bare curve. When swapped, the second
            // curve's owner goes first and surface is taken from m_surfaceCurve2, so surface
            // always belongs to slot 0.
            if (!m_swapOrder)
            {
                if (m_curveEdge != null)
                {
                    solution.Objects[numObjects++] = m_curveEdge;
                }
                else if (m_curveFace != null)
                {
                    solution.Objects[numObjects++] = m_curveFace;
                    surface = m_surfaceCurve;
                }
                else
                {
                    solution.Objects[numObjects++] = m_curve;
                }
                if (m_curveEdge2 != null)
                {
                    solution.Objects[numObjects++] = m_curveEdge2;
                }
                else if (m_curveFace2 != null)
                {
                    solution.Objects[numObjects++] = m_curveFace2;
                    surface2 = m_surfaceCurve2;
                }
                else
                {
                    solution.Objects[numObjects++] = m_curve2;
                }
            }
            else
            {
                if (m_curveEdge2 != null)
                {
                    solution.Objects[numObjects++] = m_curveEdge2;
                }
                else if (m_curveFace2 != null)
                {
                    solution.Objects[numObjects++] = m_curveFace2;
                    surface = m_surfaceCurve2;
                }
                else
                {
                    solution.Objects[numObjects++] = m_curve2;
                }
                if (m_curveEdge != null)
                {
                    solution.Objects[numObjects++] = m_curveEdge;
                }
                else if (m_curveFace != null)
                {
                    solution.Objects[numObjects++] = m_curveFace;
                    surface2 = m_surfaceCurve;
                }
                else
                {
                    solution.Objects[numObjects++] = m_curve;
                }
            }
            // Large starting value; GetBestAnswerSoFar writes the bound to use into bestSolution
            // through its out parameter.
            double bestSolution = 1.7976931348623158E+307;
            m_topologySolver.GetBestAnswerSoFar(bestSolution,
                out bestSolution);
            // For signed operations with swapped order the sign is reversed. A bound of 2.5 is
            // passed as -2.5, and each solution value found is multiplied by -1 again before it is
            // stored.
            double signFactor = 1.0;
            if (m_swapOrder && m_topologySolver.m_eOperationCategory ==
                IwOperationCategory.OperationSigned)
            {
                signFactor = -1.0 * signFactor;
            }
            bestSolution *= signFactor;
            // Taken from a recycle pool; the finally block returns it even when a solve throws.
            IwSolutionArray solutions = 
                IwSolutionArray.RecycleSolution();
            try
            {
                // The curve in slot 0 is always the one called on, which is why the loop below
                // reads StartValues[0] as slot 0's parameter and StartValues[1] as slot 1's.
                if (!m_swapOrder)
                {
                    if (m_topologySolver.m_eSolverOperation ==
                        IwSolverOperationType.Intersect)
                    {
                        m_curve.GlobalCurveIntersect(m_interval,
                            m_curve2, m_interval2,
                            m_topologySolver.m_d3dTolerance,
                            solutions);
                    }
                    else
                    {
                        // Operations other than intersect also pass the bound, the solver's
                        // optimization vectors and a request for all solutions.
                        m_curve.GlobalCurveSolve(m_interval,
                            m_curve2, m_interval2,
                            m_topologySolver.m_eSolverOperation,
                            m_topologySolver.m_d3dTolerance,
                            bestSolution,
                            m_topologySolver.m_cpOptVectors,
                            IwSolutionRequestedType.All,
                            solutions);
                    }
                }
                else if (m_topologySolver.m_eSolverOperation ==
                    IwSolverOperationType.Intersect)
                {
                    m_curve2.GlobalCurveIntersect(m_interval2,
                        m_curve, m_interval,
                        m_topologySolver.m_d3dTolerance,
                        solutions);
                }
                else
                {
                    m_curve2.GlobalCurveSolve(m_interval2,
                        m_curve, m_interval,
                        m_topologySolver.m_eSolverOperation,
                        m_topologySolver.m_d3dTolerance,
                        bestSolution, m_topologySolver.m_cpOptVectors,
                        IwSolutionRequestedType.All, solutions);
                }
                for (int i = 0; i < solutions.Size; ++i)
                {
                    IwSolution solution2 = solutions[i];
                    // Both curve parameters are read before the array is rewritten. The writes
                    // below reuse indexes 0 and 1 and would overwrite the second parameter when
                    // slot 0 expands to two values.
                    double startValue = solution2.StartValues[0];
                    double startValue2 = solution2.StartValues[1];
                    solution2.Objects[0] = solution.Objects[0];
                    solution2.Objects[1] = solution.Objects[1];
                    solution2.NumObjects = numObjects;
                    // Variables are rebuilt from zero. A plain curve parameter stays one variable,
                    // and a face-owned one becomes the x and y of its parameter-space curve.
                    // Example: a face in slot 0 and an edge in slot 1 give [u, v, t2] with
                    // NumVariables 3; two faces give 4.
                    solution2.NumVariables = 0;
                    if (surface != null)
                    {
                        IwVector3d point;
                        surface.EvaluatePoint(startValue, out point);
                        solution2.StartValues[solution2.NumVariables++] = point.x;
                        solution2.StartValues[solution2.NumVariables++] = point.y;
                    }
                    else
                    {
                        solution2.StartValues[solution2.NumVariables++] = startValue;
                    }
                    if (surface2 != null)
                    {
                        IwVector3d point;
                        surface2.EvaluatePoint(startValue2, out point);
                        solution2.StartValues[solution2.NumVariables++] = point.x;
                        solution2.StartValues[solution2.NumVariables++] = point.y;
                    }
                    else
                    {
                        solution2.StartValues[solution2.NumVariables++] = startValue2;
                    }
                    // End values only count for a range result, so the sign is applied to them
                    // only in that case.
                    solution2.StartValues.SolutionValue =
                        signFactor * solution2.StartValues.SolutionValue;
                    if (solution2.SolutionType ==
                        IwSolutionType.RangeOfValues)
                    {
                        solution2.EndValues.SolutionValue = signFactor *
                            solution2.EndValues.SolutionValue;
                    }
                    // Results go to the topology solver's list sorted by solution value; this
                    // object keeps none of them.
                    m_topologySolver.AddSortedSolution(solution2,
                        IwSortKeyType.BySolutionValue);
                }
            }
            finally
            {
                IwSolutionArray.RecycleSolution(solutions);
            }
        }
    }

    /// <summary>
    /// Adds the edge layer for the second curve. For each accepted edge using that curve, it loads
    /// the edge's curve, interval and owner into the second-slot fields and runs the curve-curve
    /// solve.
    /// </summary>
    internal class IwTLSCurveEdge : IwTLSCurveCurve
    {
        internal IwTLSCurveEdge(IwTopologySolver rTopologySolver,
            bool swapOrder) : base(rTopologySolver, swapOrder)
        {
        }

        internal override void SolveIt(IwAObject pObj1,
            IwAObject pObj2)
        {
            // The second curve is pObj2 normally and pObj1 when swapped. There are no type asserts
            // here, so a non-curve argument fails at the cast.
            IwCurve curve2;
            if (!m_swapOrder)
            {
                curve2 = (IwCurve)pObj2;
            }
            else
            {
                curve2 = ((IwCurve)pObj1);
            }
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>(16);
            IwBrep.GetEdgesOfCurve(curve2, edges);
            for (int i = 0; i < edges.Size; ++i)
            {
                IwEdge edge = edges[i];
                if (m_topologySolver.SolveForThisTopology(edge))
                {
                    this.m_curve2 = edge.Curve;
                    this.m_interval2 = edge.Interval;
                    this.m_curveEdge2 = edge;
                    // The arguments are passed through unchanged; the curve-curve solve reads only
                    // the slot fields.
                    base.SolveIt(pObj1, pObj2);
                }
            }
        }
    }

    /// <summary>
    /// Adds the edge layer for the first curve too. Each accepted edge of the first curve calls
    /// IwTLSCurveEdge.SolveIt, which loops over the second curve's edges, so every accepted pair is
    /// solved. For example, 2 accepted edges on one curve and 3 on the other give 6 curve-curve
    /// solves.
    /// </summary>
    internal class IwTLSEdgeEdge : IwTLSCurveEdge
    {
        internal IwTLSEdgeEdge(IwTopologySolver rTopologySolver,
            bool swapOrder) : base(rTopologySolver, swapOrder)
        {
        }

        internal override void SolveIt(IwAObject pObj1,
            IwAObject pObj2)
        {
            IwAssert.IsTrue(pObj1 != null && pObj2 != null);
            IwAssert.IsTrue(pObj1 is IwCurve);
            IwAssert.IsTrue(pObj2 is IwCurve);
            IwCurve curve;
            // The first curve sits in pObj1 normally and in pObj2 when swapped, which is the
            // opposite slot to the one IwTLSCurveEdge reads.
            if (!m_swapOrder)
            {
                curve = (IwCurve)pObj1;
            }
            else
            {
                curve = (IwCurve)pObj2;
            }
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>(16);
            IwBrep.GetEdgesOfCurve(curve, edges);
            for (int i = 0; i < edges.Size; ++i)
            {
                IwEdge edge = edges[i];
                if (m_topologySolver.SolveForThisTopology(edge))
                {
                    // These are set before the base call because the curve-curve solve reads
                    // m_curveEdge, m_interval and m_curve for slot 0.
                    this.m_curveEdge = edge;
                    this.m_interval = this.m_curveEdge.Interval;
                    this.m_curve = this.m_curveEdge.Curve;
                    base.SolveIt(pObj1, pObj2);
                }
            }
        }
    }

    /// <summary>
    /// Solves a curve against each face built on a surface. It works either directly on the surface
    /// or, for projected operations, against the face's silhouette curves.
    /// </summary>
    internal class IwTLSCurveFace: IwTLSCurve
    {
        internal IwTLSCurveFace(IwTopologySolver rTopologySolver,
            bool swapOrder) : base(rTopologySolver, swapOrder)
        {
        }

        internal override void SolveIt(IwAObject pObj1,
            IwAObject pObj2)
        {
            IwSolution solution = default(IwSolution);
            solution.Objects[1] = null;
            int numObjects = 0;
            IwSurface surface;
            // The surface goes in the caller's slot and the curve's most specific owner (edge,
            // face or bare curve) in the other. Each result later replaces the surface with the
            // face it was found on.
            if (!m_swapOrder)
            {
                surface = pObj2 as IwSurface;
                IwAssert.NotNull(surface);
                if (m_curveEdge != null)
                {
                    solution.Objects[numObjects++] = m_curveEdge;
                }
                else if (m_curveFace != null)
                {
                    solution.Objects[numObjects++] = m_curveFace;
                }
                else
                {
                    solution.Objects[numObjects++] = m_curve;
                }
                solution.Objects[numObjects++] = surface;
            }
            else
            {
                surface = pObj1 as IwSurface;
                IwAssert.NotNull(surface);
                solution.Objects[numObjects++] = surface;
                if (m_curveEdge != null)
                {
                    solution.Objects[numObjects++] = m_curveEdge;
                }
                else if (m_curveFace != null)
                {
                    solution.Objects[numObjects++] = m_curveFace;
                }
                else
                {
                    solution.Objects[numObjects++] = m_curve;
                }
            }
            // All faces using the surface are solved in turn; with no faces nothing is added.
            IwTArray<IwFace> faces = new IwTArray<IwFace>(16);
            IwBrep.GetFacesOfSurface(surface, faces);
            for (int i = 0; i < faces.Size; ++i)
            {
                IwFace iwFace = faces[i];
                // The face's brep must not be open for editing; the assertion fails when it is.
                if (iwFace.Brep.EditingEnabled)
                {
                    IwAssert.Fails();
                }
                // Projected operations never call the surface solve. Each silhouette of the face
                // is paired with the curve in a fresh curve-curve solver, and then the loop moves
                // to the next face.
                if (m_topologySolver.m_bProjectedOperation)
                {
                    IwTArray<IwCurve> silhouetteCurves = 
                        new IwTArray<IwCurve>();
                    IwTArray<IwCurve> uvsilhouetteCurves = 
                        new IwTArray<IwCurve>();
                    IwTopologySolver.my_get_face_silhouettes(iwFace,
                        m_topologySolver.m_cpOptVectors,
                        m_topologySolver.m_d3dTolerance,
                        silhouetteCurves, uvsilhouetteCurves);
                    for (int j = 0; j < silhouetteCurves.Size; ++j)
                    {
                        // A new solver per silhouette copies the first-slot fields and the swap
                        // flag, leaving this solver's own fields untouched.
                        IwTLSCurveCurve curveCurveSolver = new IwTLSCurveCurve(this.m_topologySolver,
                            this.m_swapOrder)
                        {
                            m_curve = this.m_curve,
                            m_curveEdge = this.m_curveEdge,
                            m_curveFace = this.m_curveFace,
                            m_interval = this.m_interval,
                            m_surfaceCurve = this.m_surfaceCurve
                        };
                        IwCurve curve = silhouetteCurves[j];
                        curveCurveSolver.m_curve2 = curve;
                        // The silhouette is recorded with the face as its owner and its
                        // parameter-space twin as m_surfaceCurve2. Each result therefore reports
                        // the face with (u, v) values rather than a silhouette parameter.
                        curveCurveSolver.m_curveEdge2 = null;
                        curveCurveSolver.m_interval2 = curve.
                        NaturalInterval;
                        curveCurveSolver.m_curveFace2 = iwFace;
                        curveCurveSolver.m_surfaceCurve2 = 
                            uvsilhouetteCurves[j];
                        // The silhouette is passed in both slots; IwTLSCurveCurve.SolveIt reads
                        // only its fields.
                        curveCurveSolver.SolveIt(curve, curve);
                    }
                    continue;
                }
                // Same bound and sign handling as IwTLSCurveCurve.SolveIt, recomputed per face so
                // each face starts from the bound the topology solver holds at that moment.
                double bestSolution = 1.7976931348623158E+307;
                m_topologySolver.GetBestAnswerSoFar(bestSolution,
                    out bestSolution);
                double signFactor = 1.0;
                if (m_swapOrder && m_topologySolver.m_eOperationCategory ==
                    IwOperationCategory.OperationSigned)
                {
                    signFactor = -1.0 * signFactor;
                }
                bestSolution *= signFactor;
                IwSolutionArray solutions = IwSolutionArray.
                    RecycleSolution();
                // iwSolutionArray2 receives the curve-surface results, and solutions receives the
                // point solves for overlap ends. Both go back to the pool in the finally block.
                IwSolutionArray iwSolutionArray2 =
                    IwSolutionArray.RecycleSolution();
                IwSurfaceCacheRef surfaceCacheRef = IwSurface.
                    GetSurfaceCacheRef(iwFace.Surface);
                IwAssert.NotNull(surfaceCacheRef);
                // Point testing on the face surface's cache is switched off for the solve and
                // restored to its earlier value in the finally block.
                bool pointTestEnabled = surfaceCacheRef.PointTestEnabled;
                surfaceCacheRef.PointTestEnabled = false;
                try
                {
                    if (m_topologySolver.m_eSolverOperation ==
                        IwSolverOperationType.Intersect)
                    {
                        // The solver tolerance is widened by the face's own tolerance, and the
                        // search is limited to the face's UV domain.
                        iwFace.Surface.GlobalCurveIntersect(iwFace.UVDomain,
                            m_curve, m_interval, m_topologySolver.
                            m_d3dTolerance + iwFace.Tolerance,
                            iwSolutionArray2, false);
                    }
                    else
                    {
                        IwVector3d[] optVectors = m_topologySolver.
                            m_cpOptVectors;
                        IwVector3d[] swappedOptVectors = new IwVector3d[4];
                        // For a signed directed minimize with the surface first, the first
                        // optimization vector is negated into a new array, leaving m_cpOptVectors
                        // unchanged.
                        if (m_topologySolver.m_eSolverOperation ==
                            IwSolverOperationType.
                            SignedDirectedMinimize3D && m_swapOrder)
                        {
                            swappedOptVectors[0] = -m_topologySolver.m_cpOptVectors[0];
                            optVectors = swappedOptVectors;
                        }
                        iwFace.Surface.GlobalCurveSolve(iwFace.UVDomain, m_curve,
                            m_interval, m_topologySolver.
                            m_eSolverOperation,
                            m_topologySolver.m_d3dTolerance +
                            iwFace.Tolerance,
                            bestSolution, optVectors,
                            IwSolutionRequestedType.All,
                            iwSolutionArray2);
                    }
                    // Each result is read as [t, u, v]: the curve parameter first, then the two
                    // surface parameters.
                    for (int j = 0; j < iwSolutionArray2.Size; ++j)
                    {
                        IwSolution solution2 = iwSolutionArray2[j];
                        if (m_topologySolver.m_eSolverOperation ==
                            IwSolverOperationType.Intersect)
                        {
                            // An overlap of nonzero length is split by the face's trimming. The
                            // curve span is classified against the face, and each piece whose
                            // midpoint lies on the face becomes its own result. Spans whose two
                            // ends are the same value fall through to the point path.
                            if (solution2.SolutionType ==
                                IwSolutionType.RangeOfValues &&
                                !IwMath.AreSame(solution2.StartValues[0],
                                    solution2.EndValues[0]))
                            {
                                IwExtent1d interval = new IwExtent1d(solution2.
                                StartValues[0], solution2.
                                EndValues[0]);
                                IwCurveClass curveClass =
                                new IwCurveClass(m_curve,
                                    interval,
                                    null,
                                    m_topologySolver.
                                    m_d3dTolerance);
                                // Fills curveClass with sub-intervals of the span, each carrying
                                // the class of its midpoint.
                                iwFace.CurveOnClassify(bDoPointClassify:
                                true, curveClass, false,
                                default(IwSurface));
                                for (int k = 0; k <
                                    curveClass.Size; ++k)
                                {
                                    IwCurveInterval iwCurveInterval =
                                    curveClass[k];
                                    if (iwCurveInterval.MidPointClass.
                                        PointClass ==
                                        IwPointClassType.Face)
                                    {
                                        // The range is narrowed to this piece before its ends are
                                        // located on the surface.
                                        solution2.StartValues[0] =
                                            iwCurveInterval.Interval.Min;
                                        solution2.EndValues[0] =
                                            iwCurveInterval.Interval.Max;
                                        IwVector3d point;
                                        point = new IwVector3d();
                                        IwVector3d point2;
                                        point2 = new IwVector3d();
                                        // The 3D points at both ends of the piece are solved back
                                        // onto the surface for their (u, v), using twice the
                                        // combined tolerance.
                                        m_curve.EvaluatePoint(iwCurveInterval.Interval.
                                            Min, out point);
                                        m_curve.EvaluatePoint(iwCurveInterval.Interval.
                                            Max, out point2);
                                        IwSurfaceCacheRef surfaceCacheRef2 = IwSurface.
                                            GetSurfaceCacheRef(surface);
                                        IwAssert.NotNull(surfaceCacheRef);
                                        IwCacheMgr.
                                            CheckOutCache(surfaceCacheRef2);
                                        bool pointTestEnabled2 = surfaceCacheRef2.
                                            PointTestEnabled;
                                            surfaceCacheRef2.
                                            PointTestEnabled = false;
                                        try
                                        {
                                            surface.GlobalPointSolve(iwFace.UVDomain,
                                                IwSolverOperationType.Intersect,
                                                point,
                                                2.0 *
                                                (m_topologySolver.
                                                m_d3dTolerance +
                                                iwFace.Tolerance),
                                                default(double?),
                                                IwSolutionRequestedType.All,
                                                solutions);
                                            if (solutions.Size == 0)
                                            {
                                                // This continue ends only the current piece, and the
                                                // finally block still restores the cache. A piece
                                                // whose start point misses the surface adds no
                                                // result.
                                                continue;
                                            }
                                            IwSolution solution3 =
                                                solutions[0];
                                            // The start point's (u, v) fills StartValues[1] and
                                            // [2]. The end point's solve then reuses the solutions
                                            // array, replacing these results.
                                            solution2.StartValues[1] =
                                                solution3.StartValues[0];
                                            solution2.StartValues[2] =
                                                solution3.StartValues[1];
                                            surface.GlobalPointSolve(iwFace.UVDomain,
                                                IwSolverOperationType.Intersect,
                                                point2,
                                                2.0 *
                                                (m_topologySolver.
                                                m_d3dTolerance +
                                                iwFace.Tolerance),
                                                default(double?),
                                                IwSolutionRequestedType.All,
                                                solutions);
                                        }
                                        finally
                                        {
                                            surfaceCacheRef2.
                                            PointTestEnabled =
                                            pointTestEnabled2;
                                            IwCacheMgr.
                                            CheckInCache(surfaceCacheRef2);
                                        }
                                        // A piece is recorded only when its end point also lands
                                        // on the surface; it takes the face as owner and three
                                        // variables.
                                        if (solutions.Size != 0)
                                        {
                                            IwSolution solution4 =
                                            solutions[0];
                                            solution2.EndValues[1] =
                                            solution4.StartValues[0];
                                            solution2.EndValues[2] =
                                            solution4.StartValues[1];
                                            solution2.Objects[0] =
                                            solution.Objects[0];
                                            solution2.Objects[1] =
                                            solution.Objects[1];
                                            if (solution.
                                                Objects[0] ==
                                                surface)
                                            {
                                                solution2.
                                                Objects[0] = iwFace;
                                            }
                                            if (solution.
                                                Objects[1] ==
                                                surface)
                                            {
                                                solution2.
                                                Objects[1] = iwFace;
                                            }
                                            solution2.NumObjects =
                                            numObjects;
                                            solution2.NumVariables = 3;
                                            // Same rotation as in the point path below: [t, u, v]
                                            // becomes [u, v, t] for both ends.
                                            if (m_swapOrder)
                                            {
                                                double savedCurveParam =
                                                solution2.
                                                StartValues[0];
                                                solution2.
                                                StartValues[0] =
                                                solution2.
                                                StartValues[1];
                                                solution2.
                                                StartValues[1] =
                                                solution2.
                                                StartValues[2];
                                                solution2.
                                                StartValues[2] =
                                                savedCurveParam;
                                                if (solution2.
                                                    SolutionType ==
                                                    IwSolutionType.
                                                    RangeOfValues)
                                                {
                                                    double savedEndCurveParam =
                                                        solution2.
                                                        EndValues[
                                                        0];
                                                    solution2.
                                                        EndValues[0]
                                                        = solution2.
                                                        EndValues[
                                                        1];
                                                    solution2.
                                                        EndValues[1]
                                                        = solution2.
                                                        EndValues[
                                                        2];
                                                    solution2.
                                                        EndValues[2]
                                                        = savedEndCurveParam;
                                                }
                                            }
                                            m_topologySolver.AddSortedSolution(solution2,
                                            IwSortKeyType.
                                            BySolutionValue);
                                        }
                                    }
                                }
                                // The overlap has been handled piece by piece, so the original
                                // range result is not added.
                                continue;
                            }
                            // A point result is classified by its (u, v) against the face, and
                            // only a class of Unknown drops it.
                            IwVector2d param = new IwVector2d(solution2.
                            StartValues[1], solution2.
                            StartValues[2]);
                            IwPointClass thisPointClass =
                            default(IwPointClass);
                            iwFace.PointClassify(param, 
                            false,
                            false, ref thisPointClass);
                            if (thisPointClass.PointClass ==
                                IwPointClassType.Unknown)
                            {
                                continue;
                            }
                        }
                        // Results of operations other than intersect skip the classification and
                        // come straight here.
                        solution2.Objects[0] = solution.Objects[0];
                        solution2.Objects[1] = solution.Objects[1];
                        // The surface only marked the slot; the face this result came from takes
                        // its place.
                        if (solution.Objects[0] == surface)
                        {
                            solution2.Objects[0] = iwFace;
                        }
                        if (solution.Objects[1] == surface)
                        {
                            solution2.Objects[1] = iwFace;
                        }
                        solution2.NumObjects = numObjects;
                        solution2.NumVariables = 3;
                        // When the surface came first, the variables are rotated so the surface
                        // parameters lead. For example, [0.4, 1.2, 3.0] becomes [1.2, 3.0, 0.4],
                        // and the end values rotate the same way for a range.
                        if (m_swapOrder)
                        {
                            double savedCurveParam = solution2.StartValues[0];
                            solution2.StartValues[0] = solution2.
                            StartValues[1];
                            solution2.StartValues[1] = solution2.
                            StartValues[2];
                            solution2.StartValues[2] = savedCurveParam;
                            if (solution2.SolutionType ==
                                IwSolutionType.RangeOfValues)
                            {
                                double savedEndCurveParam = solution2.EndValues[0];
                                solution2.EndValues[0] = solution2.
                                EndValues[1];
                                solution2.EndValues[1] = solution2.
                                EndValues[2];
                                solution2.EndValues[2] = savedEndCurveParam;
                            }
                        }
                        // Undoes the sign applied to the bound, as in the curve-curve case.
                        solution2.StartValues.SolutionValue =
                            signFactor *
                            solution2.StartValues.SolutionValue;
                        if (solution2.SolutionType ==
                            IwSolutionType.RangeOfValues)
                        {
                            solution2.EndValues.SolutionValue = signFactor *
                                solution2.EndValues.SolutionValue;
                        }
                        m_topologySolver.AddSortedSolution(solution2,
                            IwSortKeyType.BySolutionValue);
                    }
                }
                finally
                {
                    // Runs even when a solve throws, so the surface cache's point test is restored
                    // and both arrays go back to the pool.
                    surfaceCacheRef.PointTestEnabled = pointTestEnabled;
                    IwSolutionArray.RecycleSolution(iwSolutionArray2);
                    IwSolutionArray.RecycleSolution(solutions);
                }
            }
        }
    }

    /// <summary>
    /// Expands the curve into its accepted brep edges and runs the curve-face solve once per edge,
    /// each time with that edge as the curve's owner.
    /// </summary>
    internal class IwTLSEdgeFace : IwTLSCurveFace
    {
        internal IwTLSEdgeFace(IwTopologySolver rTopologySolver,
            bool swapOrder) : base(rTopologySolver, swapOrder)
        {
        }

        internal override void SolveIt(IwAObject pObj1,
            IwAObject pObj2)
        {
            // The curve is pObj1 unless the order is swapped; the asserts check that the surface
            // takes the other slot.
            IwAssert.IsTrue(pObj1 != null && pObj2 != null);
            IwCurve curve;
            if (!m_swapOrder)
            {
                IwAssert.IsTrue(pObj1 is IwCurve);
                IwAssert.IsTrue(pObj2 is IwSurface);
                curve = (IwCurve)pObj1;
            }
            else
            {
                IwAssert.IsTrue(pObj1 is IwSurface);
                IwAssert.IsTrue(pObj2 is IwCurve);
                curve = (IwCurve)pObj2;
            }
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>(16);
            IwBrep.GetEdgesOfCurve(curve, edges);
            for (int i = 0; i < edges.Size; ++i)
            {
                IwEdge edge = edges[i];
                if (m_topologySolver.SolveForThisTopology(edge))
                {
                    // After the loop these fields hold the last accepted edge.
                    this.m_curveEdge = edge;
                    this.m_interval = this.m_curveEdge.Interval;
                    this.m_curve = this.m_curveEdge.Curve;
                    base.SolveIt(pObj1, pObj2);
                }
            }
        }
    }
}
