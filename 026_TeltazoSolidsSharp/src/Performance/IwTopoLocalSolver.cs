/*
 * Finds candidate answers between a point (or vertex) and a vertex, an edge's curve or a face's
 * surface, for a shared IwTopologySolver. That solver supplies the operation type, 3D tolerance,
 * option vectors and best answer so far, and each candidate found is passed back through
 * AddSortedSolution with the by-solution-value key. m_swapOrder tells a solver which argument is
 * the point side, and it sets the object order in results and the sign of signed results. Vertex
 * variants load m_pointVertex and m_point from their vertex argument and then defer to the
 * matching point variant. Edge and face variants run one curve or surface solve per owning edge or
 * face that the solver accepts, limited to that edge's interval or that face's UV domain.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance;

/// <summary>
/// Base for the pairwise solvers: subclasses implement SolveIt for one pair of objects and report
/// through m_topologySolver.
/// </summary>
internal abstract class IwTopoLocalSolver
{
    /// <summary>
    /// Shared solver: the source of operation settings, and the sink for every solution produced.
    /// </summary>
    public IwTopologySolver m_topologySolver;
    /// <summary>
    /// When false, pObj1 is the point side and pObj2 the geometry; when true the roles swap, and
    /// both the object order in results and the sign of signed answers follow this.
    /// </summary>
    public bool m_swapOrder;

    /// <summary>
    /// Takes the pair in the caller's order; implementations pick out their roles using
    /// m_swapOrder.
    /// </summary>
    internal abstract void SolveIt(IwAObject pObj1, IwAObject pObj2);

    internal IwTopoLocalSolver(IwTopologySolver rTopologySolver, bool swapOrder)
    {
        m_topologySolver = rTopologySolver;
        m_swapOrder = swapOrder;
    }
}

/// <summary>
/// Point-side state: m_point is the query location, and m_pointVertex, when set, is reported as a
/// result object next to the geometry.
/// </summary>
internal abstract class IwTLSPoint : IwTopoLocalSolver
{
    public IwVector3d m_point;
    /// <summary>
    /// Starts null, so a bare point adds no object of its own to solutions.
    /// </summary>
    public IwVertex m_pointVertex;

    internal IwTLSPoint(IwTopologySolver rTopologySolver, bool swapOrder)
        : base(rTopologySolver, swapOrder)
    {
        m_pointVertex = null;
    }

    internal void SetPoint(IwVector3d point)
    {
        m_point = point;
    }

    internal void SetPointVertex(IwVertex pPointVertex)
    {
        m_pointVertex = pPointVertex;
    }
}

internal class IwTLSPointVertex : IwTLSPoint
{
    internal IwTLSPointVertex(IwTopologySolver rTopologySolver, bool swapOrder)
        : base(rTopologySolver, swapOrder)
    { }

    /// <summary>
    /// Makes at most one candidate: the distance from m_point to the vertex, changed by projection
    /// or direction rules. The candidate is dropped whenever it cannot beat the best answer so far
    /// or misses the operation's condition.
    /// </summary>
    internal override void SolveIt(IwAObject pObj1, IwAObject pObj2)
    {
        IwSolution newSolution = new();
        // Slot 1 stays null when no point vertex is set, because only one object is then written.
        newSolution.Objects[1] = null;

        IwVertex pVertex;
        int obj1Idx = 0;

        // Keeps result objects in argument order: the point vertex first when not swapped, and
        // last when swapped. obj1Idx ends as the object count, either 1 or 2.
        if (!m_swapOrder)
        {
            pVertex = (IwVertex)pObj2;
            IwAssert.NotNull(pVertex);
            if (m_pointVertex != null)
            {
                newSolution.Objects[obj1Idx++] = m_pointVertex;
            }
            newSolution.Objects[obj1Idx++] = pVertex;
        }
        else
        {
            pVertex = (IwVertex)pObj1;
            IwAssert.NotNull(pVertex);
            newSolution.Objects[obj1Idx++] = pVertex;
            if (m_pointVertex != null)
            {
                newSolution.Objects[obj1Idx++] = m_pointVertex;
            }
        }

        // The default measure is the squared straight-line distance; the projected and switch
        // branches below may replace it.
        IwVector3d d = m_point - pVertex.Point;
        double dFunctionArgSq = d.LengthSquared();
        double dSignMult = 1.0;

        // Projected operations measure only the offset across the first option vector, not along
        // it.
        if (m_topologySolver.m_bProjectedOperation)
        {
            IwVector3d direction;
            IwVector3d vectorCPProjected;

            if (m_topologySolver.m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize ||
                m_topologySolver.m_eSolverOperation == IwSolverOperationType.DirectedMinimize ||
                m_topologySolver.m_eSolverOperation == IwSolverOperationType.DirectedMaximize)
            {
                direction = m_topologySolver.m_cpOptVectors[0];
                // Vector * here is the cross product, so (dir x d) x dir leaves the part of d
                // across a unit dir. For example dir (0,0,1) and d (3,4,5) give (3,4,0), a
                // distance of 5 instead of the full sqrt(50).
                vectorCPProjected = direction * d * direction;
                // Directed operations also need the cross offset to be parallel to the second
                // option vector (within the 2.0 passed); otherwise this vertex gives no candidate
                // at all.
                if (!vectorCPProjected.IsParallelTo(m_topologySolver.m_cpOptVectors[1], 2.0))
                {
                    return;
                }
            }
            else
            {
                direction = m_topologySolver.m_cpOptVectors[0];
                vectorCPProjected = direction * d * direction;
            }

            dFunctionArgSq = vectorCPProjected.LengthSquared();

            // Signed directed minimize gives a negative sign when the offset points against the
            // second option vector.
            if (m_topologySolver.m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize &&
                vectorCPProjected.Dot(m_topologySolver.m_cpOptVectors[1]) < 0)
            {
                dSignMult = -1.0;
            }
        }

        // With a swapped pair in a signed category the sign flips, so the value stays measured
        // from the first object to the second.
        if (m_swapOrder && m_topologySolver.m_eOperationCategory == IwOperationCategory.OperationSigned)
        {
            dSignMult = -1.0 * dSignMult;
        }

        switch (m_topologySolver.m_eSolverOperation)
        {
            case IwSolverOperationType.RayFire:
                {
                    double dLineParam;
                    // Ray fire projects the vertex onto the ray from m_point along the first
                    // option vector, and the parameter returned scales that vector.
                    IwGeometryUtilities.LineClosestPoint(m_point, m_topologySolver.m_cpOptVectors[0], pVertex.Point, out dLineParam);
                    double toler = m_topologySolver.m_d3dTolerance + pVertex.Tolerance;
                    double maxDim = m_point.MaxDimension;
                    // The rejection cutoff grows with the point's size: with MaxDimension 1000, a
                    // parameter of -1e-10 is clamped to 0 and kept, while -1e-6 is behind the ray
                    // start and rejected.
                    if (dLineParam < -1.0e-12 * maxDim)
                    {
                        return;
                    }
                    else if (dLineParam < 0.0)
                    {
                        dLineParam = 0.0;
                    }
                    IwVector3d onLinePoint = m_point + dLineParam * m_topologySolver.m_cpOptVectors[0];
                    // A hit needs the vertex within the solver tolerance plus the vertex's own
                    // tolerance of the ray; the answer is then the ray parameter, not the distance
                    // off the ray.
                    if (onLinePoint.DistanceBetween(pVertex.Point) > toler)
                    {
                        return;
                    }
                    else
                    {
                        dFunctionArgSq = dLineParam * dLineParam;
                    }
                    break;
                }
            case IwSolverOperationType.SignedDirectedMinimize3D:
                {
                    double dLineParam;
                    // Like ray fire, but with no behind-the-start rejection: the sign of the line
                    // parameter becomes the sign of the answer.
                    IwGeometryUtilities.LineClosestPoint(m_point, m_topologySolver.m_cpOptVectors[0], pVertex.Point, out dLineParam);
                    double toler = m_topologySolver.m_d3dTolerance + pVertex.Tolerance;
                    IwVector3d onLinePoint = m_point + dLineParam * m_topologySolver.m_cpOptVectors[0];
                    if (onLinePoint.DistanceBetween(pVertex.Point) > toler)
                    {
                        return;
                    }
                    else
                    {
                        // Swapping the pair reverses the direction of travel, so the parameter is
                        // negated before its sign is taken.
                        if (m_swapOrder)
                        {
                            dLineParam = -dLineParam;
                        }
                        dFunctionArgSq = dLineParam * dLineParam;
                        // The sign is reset here, which overrides any sign set by the projection
                        // or swap steps above.
                        dSignMult = 1.0;
                        if (dLineParam < 0.0)
                        {
                            dSignMult = -1.0;
                        }
                    }
                    break;
                }
            case IwSolverOperationType.Minimize:
            case IwSolverOperationType.DirectedMinimize:
            case IwSolverOperationType.ProjectedMinimize:
                {
                    // Prune only when clearly worse: the quick squared test comes first, then a
                    // tolerance test on real distances. With best 2 (sq 4) and tolerance 0.01, a
                    // candidate of 2.005 is kept and 2.5 is dropped.
                    if (dFunctionArgSq > m_topologySolver.m_dBestAnswerSoFarSq && 
                        IwMath.Sqrt(dFunctionArgSq) - m_topologySolver.m_d3dTolerance > IwMath.Sqrt(m_topologySolver.m_dBestAnswerSoFarSq))
                    {
                        return;
                    }
                    break;
                }
            case IwSolverOperationType.SignedDirectedMinimize:
                {
                    // The best answer is stored as a signed square, so it can be negative. With
                    // best sq -4 (best -2), a candidate of -1 gives -1 > -4, and -1 - tol > -2, so
                    // it is dropped; a candidate of -3 gives -9 and is kept.
                    if (dSignMult * dFunctionArgSq > m_topologySolver.m_dBestAnswerSoFarSq)
                    {
                        // Rebuilds the signed best distance from the signed square, so the
                        // tolerance test works on distances.
                        double dTemp = IwMath.Sqrt(Math.Abs(m_topologySolver.m_dBestAnswerSoFarSq));
                        if (m_topologySolver.m_dBestAnswerSoFarSq < 0.0)
                        {
                            dTemp = -dTemp;
                        }

                        if (dSignMult * IwMath.Sqrt(dFunctionArgSq) - m_topologySolver.m_d3dTolerance > dTemp)
                        {
                            return;
                        }
                    }
                    break;
                }
            case IwSolverOperationType.Maximize:
            case IwSolverOperationType.DirectedMaximize:
            case IwSolverOperationType.ProjectedMaximize:
                {
                    // Mirror of the minimize test: a candidate is dropped only when it is shorter
                    // than the best by more than the tolerance.
                    if (dFunctionArgSq < m_topologySolver.m_dBestAnswerSoFarSq &&
                        IwMath.Sqrt(dFunctionArgSq) + m_topologySolver.m_d3dTolerance < IwMath.Sqrt(m_topologySolver.m_dBestAnswerSoFarSq))
                    {
                        return;
                    }
                    break;
                }
            case IwSolverOperationType.AtGivenDistance:
                {
                    // Keeps only distances within tolerance of the target. With a target of 3 (sq
                    // 9) and tolerance 0.01, 2.995 is kept, while 2.9 and 3.2 are dropped.
                    if (dFunctionArgSq < m_topologySolver.m_dAtDistanceSq &&
                        IwMath.Sqrt(dFunctionArgSq) + m_topologySolver.m_d3dTolerance < IwMath.Sqrt(m_topologySolver.m_dAtDistanceSq))
                    {
                        return;
                    }
                    else if (dFunctionArgSq > m_topologySolver.m_dAtDistanceSq &&
                        IwMath.Sqrt(dFunctionArgSq) - m_topologySolver.m_d3dTolerance > IwMath.Sqrt(m_topologySolver.m_dAtDistanceSq))
                    {
                        return;
                    }
                    break;
                }
            // These operations take every vertex candidate without filtering.
            case IwSolverOperationType.Intersect:
                break;
            case IwSolverOperationType.Normalize:
                break;
            case IwSolverOperationType.FindSomething:
                break;
            default:
                IwAssert.Fails();
                break;
        }

        // Produce a result
        newSolution.SolutionType = IwSolutionType.SingleValue;
        // A vertex has no parameters, so the solution carries only a value and its objects.
        newSolution.NumVariables = 0;
        // The stored value is the signed distance, or for ray fire and the signed 3D case, the
        // signed line parameter.
        newSolution.StartValues.SolutionValue = dSignMult * IwMath.Sqrt(dFunctionArgSq);
        newSolution.NumObjects = obj1Idx;
        m_topologySolver.AddSortedSolution(newSolution, IwSortKeyType.BySolutionValue);
    }
}

internal class IwTLSVertexVertex : IwTLSPointVertex
{
    internal IwTLSVertexVertex(IwTopologySolver rTopologySolver, bool swapOrder)
        : base(rTopologySolver, swapOrder)
    { }

    /// <summary>
    /// Vertex-to-vertex: the point-side vertex supplies m_point, and the point-vertex logic then
    /// reads the other vertex from the other argument.
    /// </summary>
    internal override void SolveIt(IwAObject pObj1, IwAObject pObj2)
    {
        IwAssert.IsTrue(pObj1 != null && pObj2 != null);
        IwAssert.IsTrue(pObj1 is IwVertex);
        IwAssert.IsTrue(pObj2 is IwVertex);

        if (!m_swapOrder)
        {
            m_pointVertex = (IwVertex)pObj1;
        }
        else
        {
            m_pointVertex = (IwVertex)pObj2;
        }
        m_point = m_pointVertex.Point;
        base.SolveIt(pObj1, pObj2);
    }
}

/// <summary>
/// Point-to-curve solver: runs a global point solve on the curve over m_interval and converts each
/// result into a topology solution.
/// </summary>
internal class IwTLSPointCurve : IwTLSPoint
{
    /// <summary>
    /// Reported in place of the curve when set, for example the edge or face that owns it.
    /// </summary>
    internal IwAObject m_curveOwner;
    internal IwExtent1d m_interval;
    /// <summary>
    /// When set, maps curve parameters to surface UV, which is how face silhouette results come out
    /// in face parameters.
    /// </summary>
    internal IwCurve m_surfaceCurve;

    internal IwTLSPointCurve(IwTopologySolver rTopologySolver, bool swapOrder)
        : base(rTopologySolver, swapOrder)
    {
        m_curveOwner = null;
        m_surfaceCurve = null;
    }

    /// <summary>
    /// Works as build object list, find best bound, solve on curve, then fix each result's objects,
    /// variables and sign before reporting it.
    /// </summary>
    internal override void SolveIt(IwAObject pObj1, IwAObject pObj2)
    {
        IwSolution newSolution = new();
        newSolution.Objects[0] = null;
        newSolution.Objects[1] = null;

        IwCurve pCurve;
        int obj1Idx = 0;

        if (!m_swapOrder)
        {
            pCurve = pObj2 as IwCurve;
            if (m_pointVertex != null)
            {
                newSolution.Objects[obj1Idx++] = m_pointVertex;
            }
            if (m_curveOwner != null)
            {
                newSolution.Objects[obj1Idx++] = m_curveOwner;
            }
            else
            {
                newSolution.Objects[obj1Idx++] = pCurve;
            }
        }
        else
        {
            pCurve = pObj1 as IwCurve;
            if (m_curveOwner != null)
            {
                newSolution.Objects[obj1Idx++] = m_curveOwner;
            }
            else
            {
                newSolution.Objects[obj1Idx++] = pCurve;
            }
            if (m_pointVertex != null)
            {
                newSolution.Objects[obj1Idx++] = m_pointVertex;
            }
        }

        // Fetches the current best answer, so the curve solver can skip regions that cannot beat
        // it.
        double bestSoFar = 1.7976931348623158e+307;
        m_topologySolver.GetBestAnswerSoFar(bestSoFar, out bestSoFar);

        double dSignMult = 1.0;
        IwVector3d[] optVectors = m_topologySolver.m_cpOptVectors;
        IwVector3d[] vectors = new IwVector3d[4];
        // For swapped signed-3D solves, the direction is negated in a separate array rather than
        // flipping the sign, so the shared option vectors are left unchanged.
        if (m_swapOrder && m_topologySolver.m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
        {
            vectors[0] = -m_topologySolver.m_cpOptVectors[0];
            optVectors = vectors;
        }
        else if (m_swapOrder && m_topologySolver.m_eOperationCategory == IwOperationCategory.OperationSigned)
        {
            // Other signed solves flip the sign instead: the bound goes in negated and every
            // returned value is negated back.
            dSignMult = -1.0 * dSignMult;
        }

        bestSoFar = dSignMult * bestSoFar;

        // The pooled array is handed back in the finally block, even if the solve throws.
        IwSolutionArray interimSolutionArray = IwSolutionArray.RecycleSolution();
        try
        {
            pCurve.GlobalPointSolve(m_interval,
                                    m_topologySolver.m_eSolverOperation,
                                    m_point,
                                    m_topologySolver.m_d3dTolerance,
                                    bestSoFar,
                                    optVectors,
                                    IwSolutionRequestedType.All,
                                    interimSolutionArray);

            for (int ii = 0; ii < interimSolutionArray.Size; ii++)
            {
                IwSolution interimSolution = interimSolutionArray[ii];
                // One variable, the curve parameter, unless it is changed to surface UV below.
                interimSolution.NumVariables = 1;

                // Convert the curve parameter solution to a surface
                // parameter solution when a surface curve is given.
                if (m_surfaceCurve != null)
                {
                    IwVector3d point;
                    // The surface curve's x and y at that parameter are used as the UV pair, so
                    // the solution gets two variables.
                    m_surfaceCurve.EvaluatePoint(interimSolution.StartValues[0], out point);
                    interimSolution.StartValues[0] = point.x;
                    interimSolution.StartValues[1] = point.y;
                    interimSolution.NumVariables = 2;
                }

                // Each result reuses the object list built above, with the owner standing in for
                // the curve when one is set.
                interimSolution.Objects[0] = newSolution.Objects[0];
                interimSolution.Objects[1] = newSolution.Objects[1];
                interimSolution.NumObjects = obj1Idx;
                // Undoes the sign flip, putting values back in the caller's orientation; range
                // results get their end value corrected too.
                interimSolution.StartValues.SolutionValue = dSignMult * interimSolution.StartValues.SolutionValue;

                if (interimSolution.SolutionType == IwSolutionType.RangeOfValues)
                {
                    interimSolution.EndValues.SolutionValue = dSignMult * interimSolution.EndValues.SolutionValue;
                }
                m_topologySolver.AddSortedSolution(interimSolution, IwSortKeyType.BySolutionValue);
            }
        }
        finally
        {
            IwSolutionArray.RecycleSolution(interimSolutionArray);
        }
    }
}

/// <summary>
/// Point-to-edge: solves once for each edge built on the argument curve, and tags results with the
/// edge.
/// </summary>
internal class IwTLSPointEdge : IwTLSPointCurve
{
    /// <summary>
    /// One list per thread, reused across calls to avoid allocating a new list each time.
    /// </summary>
    [ThreadStatic]
    private static IwTArray<IwEdge> s_solveIt_Edges;

    internal IwTLSPointEdge(IwTopologySolver rTopologySolver, bool swapOrder)
        : base(rTopologySolver, swapOrder)
    {
    }

    internal override void SolveIt(IwAObject pObj1, IwAObject pObj2)
    {
        // The edge work will use the curve information only...
        if (s_solveIt_Edges == null)
            s_solveIt_Edges = new IwTArray<IwEdge>();
        var pEdges = s_solveIt_Edges;

        IwCurve pCurve;
        if (!m_swapOrder)
        {
            pCurve = pObj2 as IwCurve;
        }
        else
        {
            pCurve = (IwCurve)pObj1;
        }

        IwBrep.GetEdgesOfCurve(pCurve, pEdges);
        for (int ii = 0; ii < pEdges.Size; ii++)
        {
            IwEdge pEdge = pEdges[ii];
            // Only edges the solver accepts are solved, and each one limits the search to its own
            // interval.
            if (m_topologySolver.SolveForThisTopology(pEdge))
            {
                m_curveOwner = pEdge;
                m_interval = pEdge.Interval;
                // The curve is passed as both arguments, so the base finds it whichever way
                // m_swapOrder points.
                base.SolveIt(pCurve, pCurve);
            }
        }
    }
}

internal class IwTLSVertexEdge : IwTLSPointEdge
{
    internal IwTLSVertexEdge(IwTopologySolver rTopologySolver, bool swapOrder)
        : base(rTopologySolver, swapOrder)
    { }

    /// <summary>
    /// Vertex-to-edge: checks the argument types for the current order and uses the vertex's point
    /// as the query point.
    /// </summary>
    internal override void SolveIt(IwAObject pObj1, IwAObject pObj2)
    {
        IwAssert.IsTrue(pObj1 != null && pObj2 != null);
        if (!m_swapOrder)
        {
            IwAssert.IsTrue(pObj1 is IwVertex);
            IwAssert.IsTrue(pObj2 is IwCurve);
            m_pointVertex = (IwVertex)pObj1;
        }
        else
        {
            IwAssert.IsTrue(pObj1 is IwCurve);
            IwAssert.IsTrue(pObj2 is IwVertex);
            m_pointVertex = (IwVertex)pObj2;
        }
        m_point = m_pointVertex.Point;
        base.SolveIt(pObj1, pObj2);
    }
}

/// <summary>
/// Point-to-face solver: works on each face built on the argument surface, by line intersection, by
/// silhouette curves, or by a global point solve, depending on the operation.
/// </summary>
internal class IwTLSPointFace : IwTLSPoint
{
    [ThreadStatic]
    private static IwTArray<IwFace> s_SolveIt_Faces;
    /// <summary>
    /// Passed to the face classifier; it defaults to true in the two-argument constructor.
    /// </summary>
    public bool m_intersectFaceBoundary;

    internal IwTLSPointFace(IwTopologySolver rTopologySolver, bool swapOrder)
        : base(rTopologySolver, swapOrder)
    {
        m_intersectFaceBoundary = true;
    }

    internal IwTLSPointFace(IwTopologySolver rTopologySolver, bool swapOrder, bool intersectFaceBoundary)
        : base(rTopologySolver, swapOrder)
    {
        m_intersectFaceBoundary = intersectFaceBoundary;
    }

    /// <summary>
    /// Builds the object list with the surface, and replaces the surface with each face as its
    /// results are reported.
    /// </summary>
    internal override void SolveIt(IwAObject pObj1, IwAObject pObj2)
    {
        IwSolution newSolution = new();
        newSolution.Objects[1] = null;

        IwSurface pSurface;
        int obj1Idx = 0;

        if (!m_swapOrder)
        {
            pSurface = (IwSurface)pObj2;
            IwAssert.NotNull(pSurface);
            if (m_pointVertex != null)
            {
                newSolution.Objects[obj1Idx++] = m_pointVertex;
            }
            newSolution.Objects[obj1Idx++] = pSurface;
        }
        else
        {
            pSurface = (IwSurface)pObj1;
            IwAssert.NotNull(pSurface);
            newSolution.Objects[obj1Idx++] = pSurface;
            if (m_pointVertex != null)
            {
                newSolution.Objects[obj1Idx++] = m_pointVertex;
            }
        }

        if (s_SolveIt_Faces == null)
            s_SolveIt_Faces = new IwTArray<IwFace>();
        var pFaces = s_SolveIt_Faces;
        IwSolutionArray interimSolutionArray = new(5);

        IwBrep.GetFacesOfSurface(pSurface, pFaces);
        for (int ii = 0; ii < pFaces.Size; ii++)
        {
            IwFace pFace = pFaces[ii];

            // Ray fire and signed 3D intersect the line from m_point with the face surface,
            // instead of finding distances.
            if (m_topologySolver.m_eSolverOperation is IwSolverOperationType.RayFire or IwSolverOperationType.SignedDirectedMinimize3D)
            {
                double bestSoFar = 1.7976931348623158e+307;

                m_topologySolver.GetBestAnswerSoFar(bestSoFar, out bestSoFar);

                IwVector3d optVector = m_topologySolver.m_cpOptVectors[0];
                bool bUnsigned = true;
                // Signed 3D works in signed mode, and a swapped pair fires the line the other way.
                if (m_topologySolver.m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
                {
                    bUnsigned = false;
                    if (m_swapOrder)
                    {
                        optVector = -optVector;
                    }
                }

                // The search is limited to the face's UV domain, with the solver tolerance widened
                // by the face tolerance.
                pFace.Surface.GlobalLineIntersect(pFace.UVDomain,
                    m_point,
                    optVector,
                    null,
                    bUnsigned,
                    m_topologySolver.m_d3dTolerance + pFace.Tolerance,
                    interimSolutionArray);

                for (int jj = 0; jj < interimSolutionArray.Size; jj++)
                {
                    IwSolution interimSolution = interimSolutionArray[jj];
                    double maxDim = m_point.MaxDimension;

                    // Ray fire drops hits behind the line start, using the same size-scaled cutoff
                    // as the vertex case.
                    if (m_topologySolver.m_eSolverOperation == IwSolverOperationType.RayFire &&
                        interimSolution.StartValues[0] < -1.0e-12 * maxDim)
                    {
                        continue;
                    }
                    // The first start value is the line parameter, which gives the 3D hit point to
                    // classify.
                    IwVector3d solutionPoint = m_point + interimSolution.StartValues[0] * m_topologySolver.m_cpOptVectors[0];
                    IwPointClass pointClass = new();
                    // If classification throws, it is tried once more with 100 times the
                    // tolerance; if that throws too, the hit is skipped.
                    try
                    {
                        pFace.Point3DClassify(solutionPoint, m_topologySolver.m_d3dTolerance, m_intersectFaceBoundary, ref pointClass);
                    }
                    catch
                    {
                        try
                        {
                            pFace.Point3DClassify(solutionPoint, m_topologySolver.m_d3dTolerance * 100.0, m_intersectFaceBoundary, ref pointClass);
                        }
                        catch
                        {
                            continue;
                        }
                    }

                    // Only hits inside the face or on its boundary count; hits outside the face's
                    // trimmed region are dropped.
                    if (pointClass.PointClass == IwPointClassType.Face ||
                        pointClass.PointClass == IwPointClassType.Edge)
                    {
                        interimSolution.Objects[0] = newSolution.Objects[0];
                        interimSolution.Objects[1] = newSolution.Objects[1];
                        // The face is reported in whichever slot holds the surface.
                        if (newSolution.Objects[0] == pSurface)
                        {
                            interimSolution.Objects[0] = pFace;
                        }
                        if (newSolution.Objects[1] == pSurface)
                        {
                            interimSolution.Objects[1] = pFace;
                        }
                        interimSolution.NumObjects = obj1Idx;
                        interimSolution.NumVariables = 2;
                        // The line parameter becomes the answer, and the next two start values
                        // move down into the two variable slots, giving (t, a, b) as value t with
                        // variables (a, b).
                        interimSolution.StartValues.SolutionValue = interimSolution.StartValues[0];
                        interimSolution.StartValues[0] = interimSolution.StartValues[1];
                        interimSolution.StartValues[1] = interimSolution.StartValues[2];
                        m_topologySolver.AddSortedSolution(interimSolution, IwSortKeyType.BySolutionValue);
                    }
                }
            }
            else if (m_topologySolver.m_bProjectedOperation)
            {
                IwTArray<IwCurve> projectedCurves = new IwTArray<IwCurve>();
                IwTArray<IwCurve> surfaceCurves = new IwTArray<IwCurve>();

                // Projected operations solve against the face's silhouette curves. projectedCurves
                // and surfaceCurves are read in pairs by the same index.
                IwTopologySolver.my_get_face_silhouettes(pFace, m_topologySolver.m_cpOptVectors, m_topologySolver.m_d3dTolerance, projectedCurves, surfaceCurves);
                for (int ii2 = 0; ii2 < projectedCurves.Size; ii2++)
                {
                    IwCurve pCurve = projectedCurves[ii2];
                    // A child curve solver shares this pair's order, point and vertex, and reports
                    // the face as owner with UV values from the matching surface curve.
                    IwTLSPointCurve solver = new IwTLSPointCurve( m_topologySolver, m_swapOrder );
                    solver.m_curveOwner = pFace;
                    solver.m_interval = pCurve.NaturalInterval;
                    solver.m_surfaceCurve = surfaceCurves[ii2];
                    solver.m_point = m_point;
                    solver.m_pointVertex = m_pointVertex;
                    solver.SolveIt( pCurve, pCurve );
                }
            }
            else
            {
                // Default path: a bounded global point solve on the face surface, with the same
                // sign flip and restore as the curve solver.
                double bestSoFar = 1.7976931348623158e+307;
                m_topologySolver.GetBestAnswerSoFar(bestSoFar, out bestSoFar);

                double dSignMult = 1.0;
                if (m_swapOrder && m_topologySolver.m_eOperationCategory == IwOperationCategory.OperationSigned)
                {
                    dSignMult = -1.0 * dSignMult;
                }

                bestSoFar = dSignMult * bestSoFar;

                pFace.Surface.GlobalPointSolve(pFace.UVDomain,
                                                m_topologySolver.m_eSolverOperation,
                                                m_point,
                                                m_topologySolver.m_d3dTolerance + pFace.Tolerance,
                                                bestSoFar,
                                                IwSolutionRequestedType.All,
                                                interimSolutionArray);

                for (int ii2 = 0; ii2 < interimSolutionArray.Size; ii2++)
                {
                    IwSolution interimSolution = interimSolutionArray[ii2];
                    // Objects come from the list above with the face in place of the surface, and
                    // the solution has two UV variables.
                    interimSolution.Objects[0] = newSolution.Objects[0];
                    interimSolution.Objects[1] = newSolution.Objects[1];
                    if (newSolution.Objects[0] == pSurface)
                    {
                        interimSolution.Objects[0] = pFace;
                    }
                    if (newSolution.Objects[1] == pSurface)
                    {
                        interimSolution.Objects[1] = pFace;
                    }
                    interimSolution.NumObjects = obj1Idx;
                    interimSolution.NumVariables = 2;
                    interimSolution.StartValues.SolutionValue = dSignMult * interimSolution.StartValues.SolutionValue;
                    if (interimSolution.SolutionType == IwSolutionType.RangeOfValues)
                    {
                        interimSolution.EndValues.SolutionValue = dSignMult * interimSolution.EndValues.SolutionValue;
                    }

                    m_topologySolver.AddSortedSolution(interimSolution, IwSortKeyType.BySolutionValue);
                }
            }
        }
    }
}

internal class IwTLSVertexFace : IwTLSPointFace
{
    internal IwTLSVertexFace(IwTopologySolver rTopologySolver, bool swapOrder)
       : base(rTopologySolver, swapOrder)
    { }

    /// <summary>
    /// Vertex-to-face: checks the argument types for the current order and uses the vertex's point
    /// as the query point.
    /// </summary>
    internal override void SolveIt(IwAObject pObj1, IwAObject pObj2)
    {
        IwAssert.IsTrue(pObj1 != null && pObj2 != null);
        if (!m_swapOrder)
        {
            IwAssert.IsTrue(pObj1 is IwVertex);
            IwAssert.IsTrue(pObj2 is IwSurface);
            m_pointVertex = (IwVertex)pObj1;
        }
        else
        {
            IwAssert.IsTrue(pObj1 is IwSurface);
            IwAssert.IsTrue(pObj2 is IwVertex);
            m_pointVertex = (IwVertex)pObj2;
        }
        m_point = m_pointVertex.Point;
        base.SolveIt(pObj1, pObj2);
    }
}

/// <summary>
/// Base for solvers whose first geometry is a curve, holding the curve, its parameter interval and
/// the edge it belongs to.
/// </summary>
internal abstract class IwTLSCurve : IwTopoLocalSolver
{
    internal IwCurve m_curve;
    internal IwExtent1d m_interval;
    internal IwEdge m_curveEdge;
    internal IwFace m_curveFace;
    internal IwCurve m_surfaceCurve;

    internal IwTLSCurve(IwTopologySolver rTopologySolver, bool swapOrder)
        : base(rTopologySolver, swapOrder)
    { }

    /// <summary>
    /// Sets the curve and the parameter range to work on together.
    /// </summary>
    internal void SetCurve(IwCurve curve, IwExtent1d interval)
    {
        m_curve = curve;
        m_interval = interval;
    }

    internal void SetCurveEdge(IwEdge pCurveEdge)
    {
        m_curveEdge = pCurveEdge;
    }
}
