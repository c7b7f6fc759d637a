/*
 * Computes the candidate solution between a single point and a polygon face for the poly solver,
 * for each supported solver operation. m_vPoint, and optionally m_pPointVertex, must be set before
 * Solve runs. Solve orders the vertex and face in the solution as the swap flag dictates and
 * builds the face plane from its first outer-loop vertex and its normal. It then finds a point on
 * that plane, either by perpendicular projection or along a line in the solver's first option
 * vector. That point must lie within the face polygon and pass operation-specific distance tests
 * against solver state, and accepted pairs go to AddSortedSolution keyed by solution value.
 */
using System;
using System.Linq;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// IwPolygonLocalSolverPointFace solves the minimization, maximization,
    /// etc., for a polypoint (polyvertex) and a polyface.
    /// </summary>
    public class IwPLSPointFace : IwPLSPoint
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public IwPLSPointFace(IwPolySolver rPolySolver, bool bSwapOrder)
            : base(rPolySolver, bSwapOrder)
        {
        }
        /// <summary>
        /// Dope it.
        /// Given a solution, jam the vectors into the neighborhood array.
        /// </summary>
        internal override void Solve(IwAObject pFirst, IwAObject pSecond)
        {
            IwSolution Solution = new IwSolution();
            Solution.m_apObjects[0] = null;
            Solution.m_apObjects[1] = null;

            IwPolyFace pFace;
            // i counts the stored objects. It ends at 1 when no vertex is set, because a bare
            // point adds only the face.
            int i = 0;

            // add polyvertex and polyface first, or polyface and polyvertex
            if (!m_bSwapOrder)
            {
                pFace = pSecond as IwPolyFace; IwAssert.NotNull(pFace);
                if (this.m_pPointVertex != null)
                {
                    Solution.m_apObjects[i++] = this.m_pPointVertex;
                }
                Solution.m_apObjects[i++] = pFace;
            }
            else
            {
                pFace = pFirst as IwPolyFace; IwAssert.NotNull(pFace);
                Solution.m_apObjects[i++] = pFace;
                if (this.m_pPointVertex != null)
                {
                    Solution.m_apObjects[i++] = this.m_pPointVertex;
                }
            }
            // The objects are stored before this check, but a non-selectable face returns without
            // adding a solution.
            if (!pFace.IsSelectable)
                return;

            IwPolyLoop pOuterLoop = pFace.OuterLoop;
            if (pOuterLoop == null)
                return;

            IwVector3d vFacePoint = pOuterLoop.FirstPolyEdge.StartPoint;
            IwVector3d vNormal = new IwVector3d();
            pFace.GetNormal(false, false, out vNormal);

            // dMultiplier stays 1 except in SignedDirectedMinimize3D, where it carries the sign of
            // the signed distance into the solution value.
            double dMultiplier = 1.0;

            double dDistanceSq = 0.0;
            IwVector3d vPolyPoint = new IwVector3d();

            switch (m_rPolySolver.m_eSolverOperation)
            {
                case IwSolverOperationType.Minimize:
                    {
                        IwGeometryUtilities.PointProjectToPlane(
                            m_vPoint, vFacePoint, vNormal, out vPolyPoint);

                        dDistanceSq = m_vPoint.DistanceBetweenSquared(vPolyPoint);

                        // A candidate farther than the best answer so far is dropped only if it
                        // exceeds it by more than the 3D tolerance. With a best of 2.0 and a
                        // tolerance of 0.01, a distance of 2.005 is kept and 2.02 is dropped.
                        if (dDistanceSq > m_rPolySolver.m_dBestAnswerSoFarSq)
                        {
                            if ((IwMath.Sqrt(dDistanceSq) - 
                                m_rPolySolver.m_d3dTolerance) >
                                IwMath.Sqrt(m_rPolySolver.m_dBestAnswerSoFarSq))
                            {
                                return;
                            }
                        }

                        // is the resulting point within the polygon?
                        bool bWithin = false;
                        bool bInclOnFullEdge = true;

                        pFace.PointInPolygon(
                            vPolyPoint, out bWithin, bInclOnFullEdge);

                        // then that polyface isn't within range
                        if (!bWithin)
                        {
                            return;
                        }

                    }
                    break;

                case IwSolverOperationType.SignedDirectedMinimize3D:
                case IwSolverOperationType.DirectedMinimize:
                case IwSolverOperationType.ProjectedMinimize:
                    {
                        // The line runs from the point along the solver's first option vector, not
                        // along the face normal.
                        IwVector3d vLineDir = m_rPolySolver.m_cpOptVectors[0];
                        double dLineParam;
                        bool bParallel;

                        // find intersection of this vertex and this plane
                        // find its distance
                        if (IwGeometryUtilities.LinePlaneIntersect(
                            m_vPoint, vLineDir, vFacePoint, vNormal,
                            out dLineParam, out bParallel))
                        {
                            // check for the weird improbable impossible error
                            if (bParallel)
                            {
                                // we already checked for parallel in the function
                                // that identifies potential solutions
                                IwAssert.Fails();
                                return;
                            }
                        }
                        else
                        {
                            // When LinePlaneIntersect reports no intersection, no solution is
                            // added.
                            return;
                        }

                        vPolyPoint = m_vPoint + dLineParam * vLineDir;

                        // is the resulting point within the polygon?
                        bool bWithin = false;
                        bool bInclOnFullEdge = true;
                        pFace.PointInPolygon(vPolyPoint, out bWithin, bInclOnFullEdge);

                        if (!bWithin)
                        {
                            return;
                        }

                        // For DirectedMinimize and ProjectedMinimize the distance stays 0, so
                        // their solution value is 0. Only SignedDirectedMinimize3D sets it from
                        // the line parameter.
                        dDistanceSq = 0.0;

                        if (m_rPolySolver.m_eSolverOperation ==
                            IwSolverOperationType.SignedDirectedMinimize3D)
                        {
                            if (m_bSwapOrder)
                            {
                                // Negating the parameter when swapped makes its sign follow the
                                // object order of the solution.
                                dLineParam = -dLineParam;
                            }

                            dDistanceSq = dLineParam * dLineParam;

                            if (dLineParam < 0)
                            {
                                dMultiplier = -1.0;
                            }

                            // The comparison uses a signed squared value. For example, a parameter
                            // of -2 gives dDistanceSq 4, a multiplier of -1 and a signed value of
                            // -4.
                            if ((dMultiplier * dDistanceSq) > m_rPolySolver.m_dBestAnswerSoFarSq)
                            {
                                double d3dTolerance = m_rPolySolver.m_d3dTolerance;

                                // dTemp is the signed square root of the best answer, so a best of
                                // -9 gives -3. With a candidate of -2 and a tolerance of 0.01, -4
                                // > -9 holds and then -2.01 > -3 holds, so the candidate is
                                // dropped.
                                double dTemp = IwMath.Sqrt(Math.Abs(m_rPolySolver.m_dBestAnswerSoFarSq));
                                if (m_rPolySolver.m_dBestAnswerSoFarSq < 0)
                                {
                                    dTemp = -dTemp;
                                }

                                if (((dMultiplier * IwMath.Sqrt(dDistanceSq)) -
                                    d3dTolerance) > dTemp)
                                {
                                    return;
                                }
                            }

                        }
                    }
                    break;

                case IwSolverOperationType.Maximize:
                case IwSolverOperationType.SignedDirectedMinimize:
                case IwSolverOperationType.DirectedMaximize:
                case IwSolverOperationType.ProjectedMaximize:
                    {
                        // These operations never produce a point/face solution.
                        return;
                    }

                case IwSolverOperationType.AtGivenDistance:
                    {
                        // Find the closest point.
                        // If the distance to the face from the point is within
                        // tolerance of the at-given-distance distance, then add a solution.
                        IwGeometryUtilities.PointProjectToPlane(
                            m_vPoint, vFacePoint, vNormal, out vPolyPoint);

                        dDistanceSq = m_vPoint.DistanceBetweenSquared(vPolyPoint);

                        // The two checks together keep the pair only when the distance is within
                        // the 3D tolerance of the requested distance. With a requested distance of
                        // 5 and a tolerance of 0.01, distances of 4.995 and 5.008 pass while 4.98
                        // fails.
                        if (dDistanceSq < m_rPolySolver.m_dAtDistanceSq)
                        {
                            double d3dTolerance = m_rPolySolver.m_d3dTolerance;
                            if ((IwMath.Sqrt(dDistanceSq) + d3dTolerance) <
                                IwMath.Sqrt(m_rPolySolver.m_dAtDistanceSq))
                            {
                                return;
                            }
                        }

                        if (dDistanceSq > m_rPolySolver.m_dAtDistanceSq)
                        {
                            double d3dTolerance = m_rPolySolver.m_d3dTolerance;
                            if ((IwMath.Sqrt(dDistanceSq) - d3dTolerance)  >
                                IwMath.Sqrt(m_rPolySolver.m_dAtDistanceSq))
                            {
                                return;
                            }
                        }

                        // is the resulting point within the polygon?
                        bool bWithin = false;
                        bool bInclOnFullEdge = true;
                        pFace.PointInPolygon(
                            vPolyPoint, out bWithin, bInclOnFullEdge);

                        // then that polyface isn't within range
                        if (!bWithin)
                        {
                            return;
                        }
                    }
                    break;

                case IwSolverOperationType.Intersect:
                    {
                        // Find the closest point.
                        // If the distance to the face from the point is within
                        // tolerance,
                        // then add a solution.
                        IwGeometryUtilities.PointProjectToPlane(
                            m_vPoint, vFacePoint, vNormal, out vPolyPoint);

                        dDistanceSq = m_vPoint.DistanceBetweenSquared(vPolyPoint);

                        // Intersect accepts only a point whose perpendicular distance to the plane
                        // is at most the 3D tolerance.
                        if ((IwMath.Sqrt(dDistanceSq) - m_rPolySolver.m_d3dTolerance) > 0.0)
                        {
                            return;
                        }

                        // is the resulting point within the polygon?
                        bool bWithin = false;
                        bool bInclOnFullEdge = true;
                        pFace.PointInPolygon(
                            vPolyPoint, out bWithin, bInclOnFullEdge);

                        // then that polyface isn't within range
                        if (!bWithin)
                        {
                            return;
                        }
                    }
                    break;

                case IwSolverOperationType.Normalize:
                    {
                        return;
                    }

                case IwSolverOperationType.RayFire:
                    {
                        // LinePlaneIntersect writes this as an out argument, so the preset value
                        // is replaced on every call.
                        double dLineParam = 1.7976931348623158e+307;
                        bool bParallel;

                        // find intersection of this vertex and this plane
                        // find its distance
                        if (!IwGeometryUtilities.LinePlaneIntersect(
                            m_vPoint, m_rPolySolver.m_cpOptVectors[0],
                            vFacePoint, vNormal, out dLineParam, out bParallel))
                        {
                            // A failed intersection is treated like a parallel ray, so both cases
                            // share the rejection below.
                            bParallel = true;
                        }

                        // Negative parameters lie behind the point, opposite to the ray direction,
                        // and do not count as hits.
                        if (bParallel || dLineParam < 0)
                        {
                            return;
                        }

                        vPolyPoint = m_vPoint +
                            m_rPolySolver.m_cpOptVectors[0] * dLineParam;

                        // is the resulting point within the polygon?
                        bool bWithin = false;
                        bool bInclOnFullEdge = true;
                        pFace.PointInPolygon(
                            vPolyPoint, out bWithin, bInclOnFullEdge);

                        if (!bWithin)
                        {
                            return;
                        }

                        // The parameter is non-negative at this point, so the solution value
                        // becomes the line parameter itself.
                        dDistanceSq = dLineParam * dLineParam;
                    }
                    break;

                default:
                    IwAssert.Fails();
                    break;
            }

            // The start vector holds the first object's point in entries 0 to 2. Unswapped,
            // entries 0 to 2 get the point and 3 to 5 the face point; swapped, entries 0 to 2 get
            // the face point and 3 to 5 the point.
            int j = 0;
            if (m_bSwapOrder)
            {
                j = 3;
            }

            Solution.m_vStart[j] = m_vPoint.x;
            Solution.m_vStart[j + 1] = m_vPoint.y;
            Solution.m_vStart[j + 2] = m_vPoint.z;

            Solution.m_vStart[3 - j] = vPolyPoint.x;
            Solution.m_vStart[4 - j] = vPolyPoint.y;
            Solution.m_vStart[5 - j] = vPolyPoint.z;

            Solution.m_lNumVariables = 6;
            Solution.m_lNumObjects = i;

            // This value is a signed distance, or the line parameter for RayFire, and
            // AddSortedSolution sorts on it.
            Solution.m_vStart.m_dSolutionValue = dMultiplier *
                IwMath.Sqrt(dDistanceSq);

            m_rPolySolver.AddSortedSolution(
                Solution, IwSortKeyType.BySolutionValue);
        }
    }
}
