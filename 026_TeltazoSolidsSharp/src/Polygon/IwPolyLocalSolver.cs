/*
 * Runs per-pair geometric tests for a polygon solver. Each class takes two mesh objects: a point
 * or vertex against a vertex, a point or vertex against an edge, or two edges. It measures the
 * pair according to the owning solver's operation type and, if the value passes that solver's
 * filters, adds a six-variable solution through AddSortedSolution. The owning solver supplies the
 * operation, tolerances, optimisation vectors and best answer so far, and the local solvers keep
 * no results of their own. The vertex variants copy a vertex into the point fields of their base
 * class and then call its Solve, so those fields must be set before the base Solve runs.
 * m_bSwapOrder flips the order of stored objects, which half of the solution vector holds which
 * coordinates, and the sign of several signed values.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary> 
    ///  Defines a local polygon solver used by the IwPolySolver 
    /// </summary>
    public abstract class IwPolyLocalSolver
    {

        /// <summary>
        /// Solver whose operation type, tolerances, optimisation vectors and best answer so far
        /// drive every Solve call, and which receives each accepted solution through
        /// AddSortedSolution.
        /// </summary>
        public IwPolySolver m_rPolySolver; //< Owning IwPolySolver */
        /// <summary>
        /// When true, the roles of the two Solve arguments trade places: the stored object order is
        /// reversed, the point's coordinates go to slots 3 to 5 instead of 0 to 2, and several
        /// signed values are negated.
        /// </summary>
        public bool m_bSwapOrder; //< Whether IwPolyObjects order should be swapped */

        // I'm using this hack to make the subclasses of this class internal
        // but still virtual in this namespace
        internal abstract void Solve(IwAObject pA, IwAObject pB);

        /// <summary> Constructor. </summary>
        public IwPolyLocalSolver(IwPolySolver rPolySolver, bool bSwapOrder)
        {
            m_rPolySolver = rPolySolver;
            m_bSwapOrder = bSwapOrder;
        }
    };

    /// <summary> Defines a point local solver used by the IwPolySolver </summary>
    public abstract class IwPLSPoint : IwPolyLocalSolver
    {

        /// <summary>
        /// Point measured against the other object; the vertex subclasses overwrite it with their
        /// vertex's position inside Solve, while the point subclasses rely on SetPoint having been
        /// called first.
        /// </summary>
        public IwVector3d m_vPoint; //<  point to compare */
        /// <summary>
        /// When non-null it is recorded as an extra object in each solution, so a solution lists
        /// one object for a bare point and two when the point came from a vertex.
        /// </summary>
        public IwPolyVertex m_pPointVertex;  //< vertex associated with the point, if any */

        /// <summary> Constructor. </summary>
        public IwPLSPoint(IwPolySolver rPolySolver, bool bSwapOrder) : base(rPolySolver, bSwapOrder) { }

        /// <summary> Sets the point. </summary>
        public void SetPoint(IwVector3d crPoint)
        {
            m_vPoint = crPoint;
        }

        /// <summary> Sets the point vertex. </summary>
        public void SetPointVertex(IwPolyVertex pPointVertex)
        {
            m_pPointVertex = pPointVertex;
        }
    };

    /// <summary> Defines a vertex/point solver used by the IwPolySolver </summary>
    public class IwPLSPointVertex : IwPLSPoint
    {

        /// <summary> Constructor. </summary>
        public IwPLSPointVertex(IwPolySolver rPolySolver, bool bSwapOrder) : base(rPolySolver, bSwapOrder) { }

        /// <summary>
        /// Measures m_vPoint against a vertex taken from pB, or from pA when swapped, filters the
        /// result by the solver's operation type and hands any survivor to the solver. The stored
        /// value is a length derived from the operation, signed for the signed operations.
        /// Candidates worse than the best answer so far by more than m_d3dTolerance are dropped
        /// before they reach the solver.
        /// </summary>
        internal override void Solve(IwAObject pA, IwAObject pB)
        {
            IwSolution hSoln = new IwSolution();

            hSoln.m_apObjects[0] = null;
            hSoln.m_apObjects[1] = null;

            IwPolyVertex pVertex;
            int lObjectIndex = 0;
            // The vertex argument and the object order both follow m_bSwapOrder; lObjectIndex ends
            // at 1 or 2 and becomes m_lNumObjects.
            if (!m_bSwapOrder)
            {
                pVertex = (pB as IwPolyVertex);
                IwAssert.NotNull(pVertex);
                if (m_pPointVertex != null)
                    hSoln.m_apObjects[lObjectIndex++] = m_pPointVertex;
                hSoln.m_apObjects[lObjectIndex++] = pVertex;
            }
            else
            {
                pVertex = (pA as IwPolyVertex);
                IwAssert.NotNull(pVertex);
                hSoln.m_apObjects[lObjectIndex++] = pVertex;
                if (m_pPointVertex != null)
                    hSoln.m_apObjects[lObjectIndex++] = m_pPointVertex;
            }

            // An unselectable vertex produces no solution, and the solution filled in so far is
            // discarded.
            if (!pVertex.IsSelectable)
                return;

            IwVector3d vPoint = pVertex.Point;

            // The default measure is the squared Euclidean distance from the point to the vertex;
            // the projected step and several cases below replace it.
            IwVector3d vDir = m_vPoint - pVertex.Point;
            double dSolnValueSq = vDir.LengthSquared();
            double dSolutionSign = 1.0;

            // Projected operations replace the plain distance with the length of vOptVector * vDir
            // * vOptVector, built from m_cpOptVectors[0]; they need the optimisation vectors to
            // exist.
            if (m_rPolySolver.m_bProjectedOperation)
            {
                if (m_rPolySolver.m_cpOptVectors == null)
                    IwAssert.Fails();

                IwVector3d vOptVector;
                IwVector3d vOptVectorLC;
                // For the three directed operations, the product must also pass IsParallelTo
                // against m_cpOptVectors[1] with the argument 2.0; otherwise the pair gives
                // nothing.
                if (m_rPolySolver.m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize ||
                    m_rPolySolver.m_eSolverOperation == IwSolverOperationType.DirectedMinimize ||
                    m_rPolySolver.m_eSolverOperation == IwSolverOperationType.DirectedMaximize)
                {
                    vOptVector = m_rPolySolver.m_cpOptVectors[0];
                    vOptVectorLC = vOptVector * vDir * vOptVector;
                    if (!vOptVectorLC.IsParallelTo(m_rPolySolver.m_cpOptVectors[1], 2.0))
                        return;
                }
                else
                {
                    vOptVector = m_rPolySolver.m_cpOptVectors[0];
                    vOptVectorLC = vOptVector * vDir * vOptVector;
                }

                dSolnValueSq = vOptVectorLC.LengthSquared();

                // Only SignedDirectedMinimize takes a sign at this step, negative when the product
                // has a negative dot product with m_cpOptVectors[1].
                if (m_rPolySolver.m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize &&
                    vOptVectorLC.Dot(m_rPolySolver.m_cpOptVectors[1]) < 0.0)
                {
                    dSolutionSign = -1.0;
                };
            }

            // For signed operation categories, a swapped pair reverses whatever sign was found,
            // matching the reversed roles of the arguments.
            if (m_bSwapOrder && m_rPolySolver.m_eOperationCategory == IwOperationCategory.OperationSigned)
                dSolutionSign = -1.0 * dSolutionSign;

            double tolerance;
            switch (m_rPolySolver.m_eSolverOperation)
            {
                // Finds the closest point to the vertex on the line through m_vPoint along
                // m_cpOptVectors[0]. The vertex counts only within the summed solver and vertex
                // tolerances of that line. The value is the line parameter, negated when not
                // swapped, and its sign replaces any sign found above.
                case IwSolverOperationType.SignedDirectedMinimize3D:
                    IwVector3d vOptVector3DSMD = m_rPolySolver.m_cpOptVectors[0];
                    IwGeometryUtilities.LineClosestPoint(m_vPoint, vOptVector3DSMD, pVertex.Point, out double dLineParValue);
                    double d3DSMDTol = m_rPolySolver.m_d3dTolerance + pVertex.Tolerance;
                    IwVector3d vProjPoint = m_vPoint + dLineParValue * vOptVector3DSMD;
                    if (vProjPoint.DistanceBetween(pVertex.Point) > d3DSMDTol)
                        return;
                    if (!m_bSwapOrder)
                        dLineParValue = -dLineParValue;
                    dSolnValueSq = dLineParValue * dLineParValue;
                    dSolutionSign = 1.0;
                    if (dLineParValue < 0.0)
                        dSolutionSign = -1.0;
                    // Values are compared as signed squares. Example: best so far -4 (signed
                    // distance -2), tolerance 0.01. A parameter of 1 gives 1 > -4; the tolerance
                    // threshold becomes -2, and 1 - 0.01 > -2, so it is dropped. A signed distance
                    // of -1.995 gives -3.98 > -4, but -2.005 is not above -2, so it is kept.
                    if (dSolutionSign * dSolnValueSq > m_rPolySolver.m_dBestAnswerSoFarSq)
                    {
                        tolerance = IwMath.Sqrt(Math.Abs(m_rPolySolver.m_dBestAnswerSoFarSq));
                        if (m_rPolySolver.m_dBestAnswerSoFarSq < 0.0) tolerance = -tolerance;
                        if (dSolutionSign * IwMath.Sqrt(dSolnValueSq) - m_rPolySolver.m_d3dTolerance > tolerance)
                            return;
                    }
                    break;
                // Uses the value and sign left by the steps above and rejects candidates with the
                // same signed rule as the 3D case.
                case IwSolverOperationType.SignedDirectedMinimize:
                    if (dSolutionSign * dSolnValueSq > m_rPolySolver.m_dBestAnswerSoFarSq)
                    {
                        tolerance = IwMath.Sqrt(Math.Abs(m_rPolySolver.m_dBestAnswerSoFarSq));
                        if (m_rPolySolver.m_dBestAnswerSoFarSq < 0.0) tolerance = -tolerance;
                        if (dSolutionSign * IwMath.Sqrt(dSolnValueSq) - m_rPolySolver.m_d3dTolerance > tolerance)
                            return;
                    }
                    break;
                // Drops a candidate only when it exceeds the best answer by more than
                // m_d3dTolerance, so near-ties survive. Example: best squared 4, tolerance 0.01,
                // candidate squared 4.0009. Its root 2.000225 minus 0.01 is 1.990225, which is not
                // above 2, so it is kept.
                case IwSolverOperationType.Minimize:
                case IwSolverOperationType.DirectedMinimize:
                case IwSolverOperationType.ProjectedMinimize:
                    if (dSolnValueSq > m_rPolySolver.m_dBestAnswerSoFarSq)
                        if (IwMath.Sqrt(dSolnValueSq) - m_rPolySolver.m_d3dTolerance > IwMath.Sqrt(m_rPolySolver.m_dBestAnswerSoFarSq))
                            return;
                    break;
                // Mirror of the minimize test: a candidate is dropped only when it falls short of
                // the best answer by more than m_d3dTolerance.
                case IwSolverOperationType.Maximize:
                case IwSolverOperationType.DirectedMaximize:
                case IwSolverOperationType.ProjectedMaximize:
                    if (dSolnValueSq < m_rPolySolver.m_dBestAnswerSoFarSq)
                        if (IwMath.Sqrt(dSolnValueSq) + m_rPolySolver.m_d3dTolerance < IwMath.Sqrt(m_rPolySolver.m_dBestAnswerSoFarSq))
                            return;
                    break;

                // Keeps the pair only when its distance lies within m_d3dTolerance of
                // sqrt(m_dAtDistanceSq) on either side; with a target of 5 and a tolerance of 0.1,
                // distances from 4.9 to 5.1 are accepted.
                case IwSolverOperationType.AtGivenDistance:
                    if (dSolnValueSq < m_rPolySolver.m_dAtDistanceSq)
                        if (IwMath.Sqrt(dSolnValueSq) + m_rPolySolver.m_d3dTolerance < IwMath.Sqrt(m_rPolySolver.m_dAtDistanceSq))
                            return;
                    if (dSolnValueSq > m_rPolySolver.m_dAtDistanceSq)
                        if (IwMath.Sqrt(dSolnValueSq) - m_rPolySolver.m_d3dTolerance > IwMath.Sqrt(m_rPolySolver.m_dAtDistanceSq))
                            return;
                    break;

                // Kept only when the point and the vertex are no more than m_d3dTolerance apart.
                case IwSolverOperationType.Intersect:
                    if (IwMath.Sqrt(dSolnValueSq) > m_rPolySolver.m_d3dTolerance)
                        return;
                    break;

                // Casts a ray from m_vPoint along m_cpOptVectors[0]. The closest parameter is
                // clamped to 0, so a vertex behind the start is tested against m_vPoint itself. A
                // vertex that passes the summed tolerance gets the squared parameter as its value.
                case IwSolverOperationType.RayFire:
                    IwVector3d vRay = m_rPolySolver.m_cpOptVectors[0];
                    IwGeometryUtilities.LineClosestPoint(m_vPoint, vRay, pVertex.Point, out double dRayParValue);
                    double d3DRFTol = m_rPolySolver.m_d3dTolerance + pVertex.Tolerance;
                    if (dRayParValue < 0.0)
                        dRayParValue = 0.0;
                    IwVector3d vFireProjPoint = m_vPoint + dRayParValue * vRay;
                    if (vFireProjPoint.DistanceBetween(pVertex.Point) > d3DRFTol)
                        return;
                    dSolnValueSq = dRayParValue * dRayParValue;
                    break;

                // These operations yield no point/vertex solution.
                case IwSolverOperationType.Normalize:
                case IwSolverOperationType.FindSomething:
                    return;

                default:
                    IwAssert.Fails();
                    break;
            }

            // Six variables hold the point's coordinates and the vertex's. With i = 0 the point
            // fills slots 0 to 2 and the vertex slots 3 to 5; with i = 3 the two halves trade
            // places.
            int i = 0;
            if (m_bSwapOrder)
                i = 3;

            hSoln.m_vStart[i + 0] = m_vPoint.x;
            hSoln.m_vStart[i + 1] = m_vPoint.y;
            hSoln.m_vStart[i + 2] = m_vPoint.z;
            hSoln.m_vStart[3 - i + 0] = vPoint.x;
            hSoln.m_vStart[3 - i + 1] = vPoint.y;
            hSoln.m_vStart[3 - i + 2] = vPoint.z;
            hSoln.m_eSolutionType = IwSolutionType.SingleValue;

            hSoln.m_lNumVariables = 2 * 3;

            // The stored value is the signed root of the squared measure, and the solver files the
            // solution by that value.
            hSoln.m_vStart.m_dSolutionValue = dSolutionSign * IwMath.Sqrt(dSolnValueSq);
            hSoln.m_lNumObjects = lObjectIndex;
            m_rPolySolver.AddSortedSolution(hSoln, IwSortKeyType.BySolutionValue);
        }
    };

    /// <summary> Defines a vertex/vertex solver used by the IwPolySolver </summary>
    public class IwPLSVertexVertex : IwPLSPointVertex
    {

        /// <summary> Constructor. </summary>
        public IwPLSVertexVertex(IwPolySolver rPolySolver, bool bSwapOrder) : base(rPolySolver, bSwapOrder) { }

        /// <summary>
        /// Turns one vertex into the point and reuses the point/vertex solver. The arguments are
        /// passed reversed so that the base picks the other vertex. Unswapped, the point comes from
        /// pB, and the base reads its vertex from its second argument, here pA. Swapped, the point
        /// comes from pA, and the base reads its first argument, here pB. Passing them in order
        /// would compare a vertex with itself.
        /// </summary>
        internal override void Solve(IwAObject pA, IwAObject pB)
        {
            IwAssert.IsTrue(pA != null && pB != null);
            IwAssert.IsTrue(pA is IwPolyVertex);
            IwAssert.IsTrue(pB is IwPolyVertex);
            if (!m_bSwapOrder)
            {
                m_pPointVertex = (pB as IwPolyVertex);
            }
            else
            {
                m_pPointVertex = (pA as IwPolyVertex);
            }

            // Must be set before base.Solve, which reads m_vPoint and m_pPointVertex.
            m_vPoint = m_pPointVertex.Point;

            base.Solve(pB, pA);
        }
    };

    /// <summary> Defines a point/edge local solver used by the IwPolySolver </summary>
    public class IwPLSPointEdge : IwPLSPoint
    {

        /// <summary> Constructor. </summary>
        public IwPLSPointEdge(IwPolySolver rPolySolver, bool bSwapOrder) : base(rPolySolver, bSwapOrder) { }

        /// <summary>
        /// Measures m_vPoint against an edge taken from pB, or from pA when swapped. Degenerate and
        /// unselectable edges are skipped. Most operations count only closest points strictly
        /// inside the edge, with a parameter between 1e-12 and 1 - 1e-12, so a match at an edge end
        /// gives no solution here.
        /// </summary>
        internal override void Solve(IwAObject pA, IwAObject pB)
        {
            IwSolution hSoln = new IwSolution();

            hSoln.m_apObjects[0] = null;
            hSoln.m_apObjects[1] = null;

            IwPolyEdge pEdge;
            int lObjectIndex = 0;
            if (!m_bSwapOrder)
            {
                pEdge = (pB as IwPolyEdge);
                IwAssert.NotNull(pEdge);
                if (m_pPointVertex != null)
                    hSoln.m_apObjects[lObjectIndex++] = m_pPointVertex;
                hSoln.m_apObjects[lObjectIndex++] = pEdge;
            }
            else
            {
                pEdge = (pA as IwPolyEdge);
                IwAssert.NotNull(pEdge);
                hSoln.m_apObjects[lObjectIndex++] = pEdge;
                if (m_pPointVertex != null)
                    hSoln.m_apObjects[lObjectIndex++] = m_pPointVertex;
            }

            if (!pEdge.IsSelectable)
                return;

            // Working copies that projection may change; the stored solution still uses the
            // unprojected m_vPoint.
            IwVector3d vPoint = m_vPoint;
            IwVector3d vStart = pEdge.StartPoint;
            IwVector3d vEnd = pEdge.EndPoint;
            double tLine;
            double dSolnValueSq;
            double dSolutionSign = 1.0;
            double tolerance;
            // Projected operations flatten both edge ends and the point with ProjectToPlane using
            // m_cpOptVectors[0] before any measuring.
            if (m_rPolySolver.m_bProjectedOperation)
            {
                IwVector3d vOptVector = m_rPolySolver.m_cpOptVectors[0];
                vStart = vStart.ProjectToPlane(vOptVector);
                vEnd = vEnd.ProjectToPlane(vOptVector);
                vPoint = vPoint.ProjectToPlane(vOptVector);
            }

            // A squared length under 1e-24 means the edge, after any projection, is shorter than
            // 1e-12 and has no usable direction.
            if (vStart.DistanceBetweenSquared(vEnd) < 1e-24)
                return;

            // Defaults for cases that do not set them; Intersect leaves dSolnValueSq at 0, so its
            // solutions record a value of 0.
            tLine = 0.0;
            dSolnValueSq = 0.0;
            dSolutionSign = 1.0;
            switch (m_rPolySolver.m_eSolverOperation)
            {
                // Uses the distance from the point to the segment, counts only interior
                // parameters, and prunes against the best answer like the point/vertex minimize
                // test.
                case IwSolverOperationType.Minimize:
                case IwSolverOperationType.ProjectedMinimize:
                    IwGeometryUtilities.SegmentPointDistance(vStart, vEnd, vPoint, out double dDistance, out tLine);
                    if (tLine < 1e-12 || tLine > 0.999999999999)
                        return;

                    dSolnValueSq = dDistance * dDistance;
                    if (dSolnValueSq > m_rPolySolver.m_dBestAnswerSoFarSq)
                        if (dDistance - m_rPolySolver.m_d3dTolerance > IwMath.Sqrt(m_rPolySolver.m_dBestAnswerSoFarSq))
                            return;
                    break;

                // Casts a line from the point along m_cpOptVectors[0] for the 3D variant and along
                // m_cpOptVectors[1] otherwise, and finds its closest approach to the edge's line.
                // The pair counts only when that approach is interior to the edge and the two
                // lines pass within the summed solver and edge tolerances. The value is the
                // parameter along the cast line.
                case IwSolverOperationType.SignedDirectedMinimize3D:
                case IwSolverOperationType.SignedDirectedMinimize:
                case IwSolverOperationType.DirectedMinimize:
                case IwSolverOperationType.DirectedMaximize:
                    IwVector3d vSMDDir;
                    if (m_rPolySolver.m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
                        vSMDDir = m_rPolySolver.m_cpOptVectors[0];
                    else
                        vSMDDir = m_rPolySolver.m_cpOptVectors[1];
                    IwVector3d vSMDEdgeDir = vEnd - vStart;
                    if (!IwGeometryUtilities.LineLineClosestPoint(vPoint, vSMDDir, vStart, vSMDEdgeDir, out double dLineParValue, out tLine) ||
                        tLine < 1e-12 || tLine > 0.999999999999)
                        return;
                    IwVector3d vSMDSolnPointP = vPoint + dLineParValue * vSMDDir;
                    IwVector3d vSMDSolnPointE = vStart + tLine * vSMDEdgeDir;
                    double dSMDDist = vSMDSolnPointP.DistanceBetween(vSMDSolnPointE);
                    double dSMDTol = m_rPolySolver.m_d3dTolerance + pEdge.Tolerance;
                    if (dSMDDist > dSMDTol)
                        return;

                    // Swapping negates the parameter, so its sign refers to the other argument
                    // order.
                    if (m_bSwapOrder)
                        dLineParValue = -dLineParValue;

                    dSolnValueSq = dLineParValue * dLineParValue;

                    // Only signed operation categories record a negative sign; for the rest the
                    // value stays a magnitude.
                    if (m_rPolySolver.m_eOperationCategory == IwOperationCategory.OperationSigned && dLineParValue < 0.0)
                        dSolutionSign = -1.0;

                    // DirectedMaximize prunes values that fall short of the best answer; the other
                    // directed operations use the signed minimize rule traced for point/vertex
                    // pairs.
                    if (m_rPolySolver.m_eSolverOperation == IwSolverOperationType.DirectedMaximize)
                    {
                        if (dSolnValueSq < m_rPolySolver.m_dBestAnswerSoFarSq)
                            if (IwMath.Sqrt(dSolnValueSq) + m_rPolySolver.m_d3dTolerance < IwMath.Sqrt(m_rPolySolver.m_dBestAnswerSoFarSq))
                                return;
                    }
                    else
                    {
                        if (dSolutionSign * dSolnValueSq > m_rPolySolver.m_dBestAnswerSoFarSq)
                        {
                            tolerance = IwMath.Sqrt(Math.Abs(m_rPolySolver.m_dBestAnswerSoFarSq));
                            if (m_rPolySolver.m_dBestAnswerSoFarSq < 0.0) tolerance = -tolerance;
                            if (dSolutionSign * IwMath.Sqrt(dSolnValueSq) - m_rPolySolver.m_d3dTolerance > tolerance)
                                return;
                        }
                    }
                    break;

                // Only the distance is tested here; tLine gets no interior check in this case.
                case IwSolverOperationType.Intersect:
                    IwGeometryUtilities.SegmentPointDistance(vStart, vEnd, vPoint, out double dIntDist, out tLine);
                    if (dIntDist > m_rPolySolver.m_d3dTolerance)
                        return;
                    break;

                // Point/edge pairs supply no maximum, so these operations add nothing.
                case IwSolverOperationType.Maximize:
                case IwSolverOperationType.ProjectedMaximize:
                    return;

                // Uses the same tolerance band around sqrt(m_dAtDistanceSq) as the vertex case,
                // applied only to interior closest points.
                case IwSolverOperationType.AtGivenDistance:
                    if (vStart.DistanceBetweenSquared(vEnd) < 1e-24)
                        return;
                    IwGeometryUtilities.SegmentPointDistance(vStart, vEnd, vPoint, out double dADistance, out tLine);
                    if (tLine < 1e-12 || tLine > 0.999999999999)
                        return;
                    dSolnValueSq = dADistance * dADistance;
                    if (dSolnValueSq < m_rPolySolver.m_dAtDistanceSq)
                        if (dADistance + m_rPolySolver.m_d3dTolerance < IwMath.Sqrt(m_rPolySolver.m_dAtDistanceSq))
                            return;
                    if (dSolnValueSq > m_rPolySolver.m_dAtDistanceSq)
                        if (dADistance - m_rPolySolver.m_d3dTolerance > IwMath.Sqrt(m_rPolySolver.m_dAtDistanceSq))
                            return;
                    break;

                // Intersects the ray from the point along m_cpOptVectors[0] with the segment and
                // needs exactly one hit. The hit parameter is clamped to 0, and the resulting ray
                // point is rechecked against the segment for an interior foot and m_d3dTolerance.
                // The value recorded is that point's squared distance to the edge, not its
                // distance along the ray.
                case IwSolverOperationType.RayFire:
                    IwVector3d vRFStart = m_rPolySolver.m_cpOptVectors[0];
                    double[] adInts = new double[2];
                    IwGeometryUtilities.LineSegmentIntersect(vPoint, vRFStart, vStart, vEnd, m_rPolySolver.m_d3dTolerance, out int lNumInt, adInts);
                    if (lNumInt != 1)
                        return;
                    double dRFLineParValue = adInts[0];
                    if (dRFLineParValue < 0.0)
                        dRFLineParValue = 0.0;
                    IwVector3d vRFP = vPoint + dRFLineParValue * vRFStart;
                    double dRFDist;
                    IwGeometryUtilities.SegmentPointDistance(vStart, vEnd, vRFP, out dRFDist, out tLine);
                    if (tLine < 1e-12 || tLine > 0.999999999999)
                        return;
                    if (dRFDist > m_rPolySolver.m_d3dTolerance)
                        return;
                    dSolnValueSq = dRFDist * dRFDist;
                    dSolutionSign = 1.0;
                    break;

                default:
                    IwAssert.Fails();
                    break;
            }

            // The edge point comes from pEdge itself at tLine, not from the projected copies, so
            // the stored coordinates are unprojected.
            IwVector3d vEvalPt = new IwVector3d();
            pEdge.EvaluatePoint(tLine, out vEvalPt);

            // The layout matches the point/vertex solver: the point fills slots 0 to 2 and the
            // edge point slots 3 to 5, unless the pair is swapped.
            int i = 0;
            if (m_bSwapOrder)
                i = 3;
            hSoln.m_vStart[i + 0] = m_vPoint.x;
            hSoln.m_vStart[i + 1] = m_vPoint.y;
            hSoln.m_vStart[i + 2] = m_vPoint.z;
            hSoln.m_vStart[3 - i + 0] = vEvalPt.x;
            hSoln.m_vStart[3 - i + 1] = vEvalPt.y;
            hSoln.m_vStart[3 - i + 2] = vEvalPt.z;

            hSoln.m_lNumVariables = 2 * 3;
            hSoln.m_lNumObjects = lObjectIndex;

            hSoln.m_vStart.m_dSolutionValue = dSolutionSign * IwMath.Sqrt(dSolnValueSq);
            m_rPolySolver.AddSortedSolution(hSoln, IwSortKeyType.BySolutionValue);
        }
    };

    /// <summary> Defines a vertex/edge local solver used by the IwPolySolver </summary>
    public class IwPLSVertexEdge : IwPLSPointEdge
    {
        /// <summary> Constructor. </summary>
        public IwPLSVertexEdge(IwPolySolver rPolySolver, bool bSwapOrder) : base(rPolySolver, bSwapOrder) { }

        /// <summary>
        /// Checks that the vertex and the edge arrive in the positions m_bSwapOrder implies and
        /// copies the vertex into the point fields. The arguments are passed on unchanged, because
        /// the base already reads the edge from pB, or from pA when swapped.
        /// </summary>
        internal override void Solve(IwAObject pA, IwAObject pB)
        {
            IwAssert.IsTrue(pA != null && pB != null);
            if (!m_bSwapOrder)
            {
                IwAssert.IsTrue(pA is IwPolyVertex);
                IwAssert.IsTrue(pB is IwPolyEdge);
                m_pPointVertex = (pA as IwPolyVertex);
            }
            else
            {
                IwAssert.IsTrue(pA is IwPolyEdge);
                IwAssert.IsTrue(pB is IwPolyVertex);
                m_pPointVertex = (pB as IwPolyVertex);
            }

            m_vPoint = m_pPointVertex.Point;

            base.Solve(pA, pB);
        }
    };

    /// <summary> Defines an edge/edge local solver used by the IwPolySolver </summary>
    public class IwPLSEdgeEdge : IwPolyLocalSolver
    {

        /// <summary> Constructor. </summary>
        public IwPLSEdgeEdge(IwPolySolver rPolySolver, bool bSwapOrder) : base(rPolySolver, bSwapOrder) { }

        /// <summary>
        /// Finds one point on each edge, according to the operation, and stores both. pA is always
        /// edge 1 and pB edge 2. m_bSwapOrder changes only the object order, the direction of the
        /// difference vector and the slot layout.
        /// </summary>
        internal override void Solve(IwAObject pA, IwAObject pB)
        {
            IwAssert.IsTrue(pA != null && pB != null);
            IwPolyEdge pEdge1 = (pA as IwPolyEdge);
            IwAssert.NotNull(pEdge1);
            IwPolyEdge pEdge2 = (pB as IwPolyEdge);
            IwAssert.NotNull(pEdge2);

            IwSolution hSoln = new IwSolution();
            hSoln.m_apObjects[0] = null;
            hSoln.m_apObjects[1] = null;

            int lObjectIndex = 0;
            if (!m_bSwapOrder)
            {
                hSoln.m_apObjects[lObjectIndex++] = pEdge1;
                hSoln.m_apObjects[lObjectIndex++] = pEdge2;
            }
            else
            {
                hSoln.m_apObjects[lObjectIndex++] = pEdge2;
                hSoln.m_apObjects[lObjectIndex++] = pEdge1;
            }

            m_rPolySolver.GetBestAnswerSoFar(out double dMaxBestAnswerSoFarSq, out double dMinBestAnswerSoFarSq);

            IwVector3d vStart1 = pEdge1.StartPoint;
            IwVector3d vEnd1 = pEdge1.EndPoint;
            IwVector3d vStart2 = pEdge2.StartPoint;
            IwVector3d vEnd2 = pEdge2.EndPoint;

            // Projected operations flatten all four edge ends with ProjectToPlane using
            // m_cpOptVectors[0].
            if (m_rPolySolver.m_bProjectedOperation)
            {
                IwVector3d vOptVector = m_rPolySolver.m_cpOptVectors[0];
                vStart1 = vStart1.ProjectToPlane(vOptVector);
                vEnd1 = vEnd1.ProjectToPlane(vOptVector);
                vStart2 = vStart2.ProjectToPlane(vOptVector);
                vEnd2 = vEnd2.ProjectToPlane(vOptVector);
            }

            IwVector3d vDir1 = vEnd1 - vStart1;
            IwVector3d vDir2 = vEnd2 - vStart2;
            // Either edge shorter than 1e-12, measured as a squared length under 1e-24, ends the
            // test.
            if (vDir1.LengthSquared() < 1e-24 || vDir2.LengthSquared() < 1e-24)
                return;

            IwVector3d vSoln1 = new IwVector3d();
            IwVector3d vSoln2 = new IwVector3d();

            double dSolnValueSq = 0.0;
            double dSolutionSign = 1.0;

            switch (m_rPolySolver.m_eSolverOperation)
            {
                case IwSolverOperationType.Intersect:
                case IwSolverOperationType.Minimize:
                case IwSolverOperationType.SignedDirectedMinimize3D:

                    // If the edges are planar, there is an intersection point on each edge, otherwise there is only
                    // one intersection point as the edges have different planes
                    IwVector3d vEdgeEdgeDir = new IwVector3d();
                    // The 3D variant measures along m_cpOptVectors[0]; the others build the
                    // direction from vDir1 * vDir2. A squared length under 1e-24 stops the test.
                    if (m_rPolySolver.m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
                    {
                        vEdgeEdgeDir = m_rPolySolver.m_cpOptVectors[0];
                    }
                    else
                    {
                        vEdgeEdgeDir = vDir1 * vDir2;
                    }
                    if (vEdgeEdgeDir.LengthSquared() < 1e-24)
                        return;
                    // Plane normals: each is vEdgeEdgeDir * that edge's direction, unitized.
                    IwVector3d vCrossDir1 = vEdgeEdgeDir * vDir1;
                    IwVector3d vCrossDir2 = vEdgeEdgeDir * vDir2;
                    vCrossDir1.Unitize();
                    vCrossDir2.Unitize();
                    double dParUoE1, dParUoE2;
                    bool bParallel;

                    // Edge 1's line meets the plane through vStart2 with normal vCrossDir2, giving
                    // dParUoE1; edge 2's line meets the plane through vStart1 with normal
                    // vCrossDir1, giving dParUoE2. Either parameter outside 1e-12 to 1 - 1e-12
                    // ends the test. If the first line meets no plane, the pair gives nothing.
                    if (IwGeometryUtilities.LinePlaneIntersect(vStart1, vDir1, vStart2, vCrossDir2, out dParUoE1, out bParallel))
                    {
                        if (bParallel)
                            IwAssert.Fails();
                        if (dParUoE1 < 1e-12 || dParUoE1 > 0.999999999999)
                            return;
                        if (!IwGeometryUtilities.LinePlaneIntersect(vStart2, vDir2, vStart1, vCrossDir1, out dParUoE2, out bParallel))
                            IwAssert.Fails();
                        if (dParUoE2 < 1e-12 || dParUoE2 > 0.999999999999)
                            return;
                        if (bParallel)
                            IwAssert.Fails();
                    }
                    else
                        return;

                    vSoln1 = vStart1 + dParUoE1 * vDir1;
                    vSoln2 = vStart2 + dParUoE2 * vDir2;
                    // Difference from edge 1's point to edge 2's point, negated when swapped; its
                    // squared length is the measure.
                    IwVector3d vSolnDiff = vSoln2 - vSoln1;
                    if (m_bSwapOrder)
                        vSolnDiff = -vSolnDiff;
                    dSolnValueSq = vSolnDiff.LengthSquared();
                    // Intersect needs the two points within m_d3dTolerance; the 3D variant signs
                    // the value negative when the difference has a negative dot product with
                    // m_cpOptVectors[0].
                    switch (m_rPolySolver.m_eSolverOperation)
                    {
                        case IwSolverOperationType.Intersect:
                            if (IwMath.Sqrt(dSolnValueSq) > m_rPolySolver.m_d3dTolerance)
                                return;
                            break;

                        case IwSolverOperationType.SignedDirectedMinimize3D:
                            if (vSolnDiff.Dot(m_rPolySolver.m_cpOptVectors[0]) < 0.0)
                                dSolutionSign = -1.0;
                            break;
                    }

                    // Every operation here except Intersect uses the signed pruning rule traced
                    // for point/vertex pairs.
                    if (m_rPolySolver.m_eSolverOperation != IwSolverOperationType.Intersect &&
                        dSolutionSign * dSolnValueSq > m_rPolySolver.m_dBestAnswerSoFarSq)
                    {
                        double tolerance = IwMath.Sqrt(Math.Abs(m_rPolySolver.m_dBestAnswerSoFarSq));
                        if (m_rPolySolver.m_dBestAnswerSoFarSq < 0.0) tolerance = -tolerance;
                        if (dSolutionSign * IwMath.Sqrt(dSolnValueSq) - m_rPolySolver.m_d3dTolerance > tolerance)
                            return;
                    };
                    break;

                // These operations call SegmentSegmentIntersect with m_d3dTolerance and store its
                // first point for both edges. dSolnValueSq stays 0, so the recorded value is 0
                // with sign 1.
                case IwSolverOperationType.SignedDirectedMinimize:
                case IwSolverOperationType.DirectedMinimize:
                case IwSolverOperationType.ProjectedMinimize:
                    IwTArray<IwVector3d> cSolnPoints = new IwTArray<IwVector3d>();
                    IwGeometryUtilities.SegmentSegmentIntersect(vStart1, vEnd1, vStart2, vEnd2,
                        m_rPolySolver.m_d3dTolerance, cSolnPoints);
                    if (cSolnPoints.Size == 0)
                        return;
                    vSoln1 = cSolnPoints[0];
                    vSoln2 = cSolnPoints[0];
                    break;

                // Edge pairs supply no maximum.
                case IwSolverOperationType.Maximize:
                case IwSolverOperationType.DirectedMaximize:
                case IwSolverOperationType.ProjectedMaximize:
                    return;

                // Builds the pair of points the same way Minimize does, using vDir1 * vDir2, but a
                // failed second plane intersection returns quietly. The pair is kept only within
                // m_d3dTolerance of sqrt(m_dAtDistanceSq).
                case IwSolverOperationType.AtGivenDistance:
                    IwVector3d vADir = vDir1 * vDir2;
                    if (vADir.LengthSquared() < 1e-24)
                        return;
                    IwVector3d vADirT1 = vADir * vDir1;
                    IwVector3d vADirT2 = vADir * vDir2;
                    vADirT1.Unitize();
                    vADirT2.Unitize();
                    if (IwGeometryUtilities.LinePlaneIntersect(vStart1, vDir1, vStart2, vADirT2, out dParUoE1, out bParallel))
                    {
                        if (bParallel)
                            IwAssert.Fails();
                        else if (dParUoE1 < 1e-12 || dParUoE1 > 0.999999999999)
                            return;
                        if (!IwGeometryUtilities.LinePlaneIntersect(vStart2, vDir2, vStart1, vADirT1, out dParUoE2, out bParallel))
                            return;
                        if (bParallel)
                            IwAssert.Fails();
                        else if (dParUoE2 < 1e-12 || dParUoE2 > 0.999999999999)
                            return;
                    }
                    else
                        return;

                    vSoln1 = vStart1 + dParUoE1 * vDir1;
                    vSoln2 = vStart2 + dParUoE2 * vDir2;
                    IwVector3d vADiff = vSoln2 - vSoln1;
                    if (m_bSwapOrder)
                        vADiff = -vADiff;
                    dSolnValueSq = vADiff.LengthSquared();
                    if (dSolnValueSq < m_rPolySolver.m_dAtDistanceSq)
                        if (IwMath.Sqrt(dSolnValueSq) + m_rPolySolver.m_d3dTolerance < IwMath.Sqrt(m_rPolySolver.m_dAtDistanceSq))
                            return;
                    if (dSolnValueSq > m_rPolySolver.m_dAtDistanceSq)
                        if (IwMath.Sqrt(dSolnValueSq) - m_rPolySolver.m_d3dTolerance > IwMath.Sqrt(m_rPolySolver.m_dAtDistanceSq))
                            return;
                    break;

                // Normalize yields no edge/edge solution.
                case IwSolverOperationType.Normalize:
                    return;

                default:
                    IwAssert.Fails();
                    break;
            }

            // Slots 0 to 2 hold the point on the first stored edge, so swapping moves pA's point to slots 3 to 5.
            int i = m_bSwapOrder ? 3 : 0;
            hSoln.m_vStart[i + 0] = vSoln1.x;
            hSoln.m_vStart[i + 1] = vSoln1.y;
            hSoln.m_vStart[i + 2] = vSoln1.z;
            hSoln.m_vStart[3 - i + 0] = vSoln2.x;
            hSoln.m_vStart[3 - i + 1] = vSoln2.y;
            hSoln.m_vStart[3 - i + 2] = vSoln2.z;

            hSoln.m_lNumVariables = 2 * 3;
            hSoln.m_lNumObjects = lObjectIndex;

            // The stored value is the signed root of the measure; both branches above store two
            // objects, so m_lNumObjects is 2 for every edge pair.
            hSoln.m_vStart.m_dSolutionValue = dSolutionSign * IwMath.Sqrt(dSolnValueSq);
            m_rPolySolver.AddSortedSolution(hSoln, IwSortKeyType.BySolutionValue);
        }
    };
}
