/*
 * Finds where a polygon edge crosses a polygon face for the poly solver and records the crossing
 * as a solution. Solve receives an edge and a face in the order set by the swap flag. The edge is
 * treated as a segment from its start point to its end point and intersected with the plane
 * through the face's first outer-loop vertex. A hit is kept only if it lies strictly inside the
 * segment and within the face polygon. Only the Intersect, Minimize and SignedDirectedMinimize3D
 * operations can yield a solution, which is passed to AddSortedSolution with the same point stored
 * for both objects.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
	/// IwPolygonLocalSolverEdgeFace
    /// </summary>
    public class IwPLSEdgeFace : IwPolyLocalSolver
    {
        /// <summary>
		/// Construct edge/face solver
        /// </summary>
        public IwPLSEdgeFace(IwPolySolver rPolySolver, bool bSwapOrder)
            : base(rPolySolver, bSwapOrder)
        {
        }
        /// <summary>
        /// Append to solution list.
        /// </summary>
        internal override void Solve (IwAObject pFirst, IwAObject pSecond)
        {
            IwSolution Solution = new IwSolution();
            Solution.m_apObjects[0] = null;
            Solution.m_apObjects[1] = null;

            IwPolyEdge pEdge;
            IwPolyFace pFace;

            // i counts the objects stored in the solution and later becomes m_lNumObjects; in this
            // method it always ends at 2.
            int i = 0;

            // add polyedge and polyface first, or polyface and polyedge
            if (!m_bSwapOrder)
            {
                pEdge = pFirst as IwPolyEdge; IwAssert.NotNull(pEdge);
                pFace = pSecond as IwPolyFace; IwAssert.NotNull(pFace);

                Solution.m_apObjects[i++] = pEdge;
                Solution.m_apObjects[i++] = pFace;
            }
            else
            {
                pFace = pFirst as IwPolyFace; IwAssert.NotNull(pFace);
                pEdge = pSecond as IwPolyEdge; IwAssert.NotNull(pEdge);

                Solution.m_apObjects[i++] = pFace;
                Solution.m_apObjects[i++] = pEdge;
            }

            double dDistanceSq = 0.0;
            IwVector3d vPoint = new IwVector3d();

            switch (m_rPolySolver.m_eSolverOperation)
            {
                case IwSolverOperationType.Intersect:
                case IwSolverOperationType.Minimize:
                case IwSolverOperationType.SignedDirectedMinimize3D:
                    {
                        IwVector3d vEdgeStart = pEdge.StartPoint;
                        // The direction is left unnormalized, so the line parameter is a fraction
                        // of the edge: 0 is the start, 1 is the end and 0.5 is the midpoint.
                        IwVector3d vEdgeDir = pEdge.EndPoint - vEdgeStart;
                        IwVector3d vFaceNormal = new IwVector3d();

                        pFace.GetNormal(false, false, out vFaceNormal);

                        // The face plane is anchored at the start of the first edge of the outer
                        // loop, so the face needs an outer loop with at least one edge.
                        IwVector3d vFacePoint = pFace.OuterLoop.FirstPolyEdge.StartPoint;

                        double dLineParam;
                        bool bParallel;

                        // find intersection of this edge and this plane
                        if (IwGeometryUtilities.LinePlaneIntersect(vEdgeStart, vEdgeDir,
                           vFacePoint, vFaceNormal, out dLineParam, out bParallel))
                        {
                            // check for the weird improbable impossible error
                            if (bParallel)
                            {
                                // we already checked for parallel in the function
                                // that identifies potential solutions
                                IwAssert.Fails();
                            }
                            else
                            {
                                // check that the parameter is between zero and one
                                if (dLineParam < 1e-12 ||
                                   dLineParam > 0.999999999999)
                                {
                                    // Hits within 1e-12 of either end, or beyond them, are
                                    // dropped. An edge that touches the face only at an endpoint
                                    // therefore gives no solution here.
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // When LinePlaneIntersect reports no intersection, no solution is
                            // added.
                            return;
                        }

                        vPoint = vEdgeStart + dLineParam * vEdgeDir;

                        // is the resulting point within the polygon?
                        bool bWithin = false;
                        bool bInclOnFullEdge = true;

                        pFace.PointInPolygon(
                            vPoint, out bWithin, bInclOnFullEdge);

                        // A point on the plane but outside the face polygon is rejected.
                        if (!bWithin)
                        {
                            return;
                        }
                    }
                    break;

                case IwSolverOperationType.Maximize:
                case IwSolverOperationType.SignedDirectedMinimize:
                case IwSolverOperationType.DirectedMinimize:
                case IwSolverOperationType.DirectedMaximize:
                case IwSolverOperationType.ProjectedMinimize:
                case IwSolverOperationType.ProjectedMaximize:
                    {
                        // These operations never produce an edge/face solution.
                        return;
                    }

                case IwSolverOperationType.Normalize:
                case IwSolverOperationType.AtGivenDistance:
                    {
                        return;
                    }

                default:
                    IwAssert.Fails();
                    break;
            }

            // j selects the half of the six-entry start vector that belongs to the first object: 0
            // when unswapped and 3 when swapped. Here both halves receive the same crossing point.
            int j = 0;
            if (m_bSwapOrder)
            {
                j = 3;
            }

            Solution.m_vStart[j] = vPoint.x;
            Solution.m_vStart[j + 1] = vPoint.y;
            Solution.m_vStart[j + 2] = vPoint.z;

            Solution.m_vStart[3 - j] = vPoint.x;
            Solution.m_vStart[4 - j] = vPoint.y;
            Solution.m_vStart[5 - j] = vPoint.z;

            Solution.m_lNumVariables = 6;
            Solution.m_lNumObjects = i;

            // dDistanceSq is never changed from 0.0 in this method, so every edge/face solution
            // has a value of 0.
            Solution.m_vStart.m_dSolutionValue = IwMath.Sqrt(dDistanceSq);

            m_rPolySolver.AddSortedSolution(Solution,
                IwSortKeyType.BySolutionValue);
        }
    }
}
