/*
 * Handles one point-versus-edge pairing for a graphics cache solver, taking the edge from
 * whichever registered object the swap flag selects and ignoring edges that are not visible. The
 * solver's current operation picks the work. Plane classification files the edge into the solver's
 * above-plane or on-plane list. Ray fire and minimize each build a solution from the point, a
 * point on the edge and a sort value, then add it to the solver's sorted solutions. The solver's
 * first optional vector serves as the plane vector or as the ray direction.
 */
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Evaluates a point against a CacheEdgePrimitive for the graphics cache solver.
    /// Depending on the solver operation, the edge is classified against a plane,
    /// intersected with a ray, or measured for its closest point.
    /// </summary>
    public class IwGCLSPointEdge : IwGCLSPoint
    {
        public IwGCLSPointEdge(
            IwGraphicsCacheSolver rGCSolver,
            bool bSwapOrder)
            : base(rGCSolver, bSwapOrder)
        {
        }

        internal override void SolveLocal(
            IwAObject pRegObject1,
            IwAObject pRegObject2)
        {
            CacheEdgePrimitive pRegObject;
            // Without swap the edge is the second object; with swap it is the first. Either way
            // the assertion demands that the selected object really is a CacheEdgePrimitive.
            if (!m_bSwapOrder)
            {
                pRegObject = pRegObject2 as CacheEdgePrimitive;
                IwAssert.NotNull(pRegObject);
            }
            else
            {
                pRegObject = pRegObject1 as CacheEdgePrimitive;
                IwAssert.NotNull(pRegObject);
            }

            if (!pRegObject.IsVisible())
                return;

            IwVector3d vSegStart = pRegObject.Start;
            IwVector3d vSegEnd = pRegObject.End;

            if (m_rGCSolver.m_eSolverOperation == IwSolverOperationType.PlaneClassify)
            {
                // Determine whether the Edge is above the plane, below the plane or on 
                // the plane, and process accordingly.
                IwVector3d vPlane = m_rGCSolver.m_cpOptVectors[0];
                // The classification tolerance grows with the point's MaxDimension: for a
                // MaxDimension of 1000 it is 1e-12 * 1001, about 1.001e-9.
                double dPeps = 1e-12 * (1.0 + m_vPoint.MaxDimension);

                // An endpoint counts as above only when classified Inside; every other result
                // counts as not above.
                bool bStartAbovePlane = (IwGeometryUtilities.PlaneClassifyPoint(m_vPoint, vPlane, vSegStart, dPeps)
                                      == IwPointClassification.Inside);
                bool bEndAbovePlane = (IwGeometryUtilities.PlaneClassifyPoint(m_vPoint, vPlane, vSegEnd, dPeps)
                                      == IwPointClassification.Inside);

                // Both ends above adds the edge to EdgesAbovePlane. Both ends not above drops it.
                // Mixed ends add it to EdgesOnPlane.
                if (bStartAbovePlane && bEndAbovePlane)
                {
                    m_rGCSolver.EdgesAbovePlane.Add(pRegObject);
                }
                else if (!bStartAbovePlane && !bEndAbovePlane)
                {
                    // Do nothing, it's below the plane.
                }
                else
                {
                    m_rGCSolver.EdgesOnPlane.Add(pRegObject);
                }
            }

            // handle IwSolverOperation.RayFire.
            else if (m_rGCSolver.m_eSolverOperation == IwSolverOperationType.RayFire)
            {
                IwVector3d dVector;

                // Extremely short edges are skipped.
                if (vSegStart.DistanceBetweenSquared(vSegEnd) < 1e-12 * 1e-12)
                    return;

                // find the direction.
                dVector = m_rGCSolver.m_cpOptVectors[0];

                int nIntersections;
                double[] param = new double[2];
                // Only the intersection count is consulted here; a zero count ends the test before
                // any closest points are computed.
                IwGeometryUtilities.LineSegmentIntersect(m_vPoint, dVector, vSegStart, vSegEnd, m_rGCSolver.m_d3dTolerance, out nIntersections, param);

                if (0 == nIntersections)
                    return;

                double dSegParam;
                double dOtherParam;
                double dTotalParam;
                // Finds the closest approach between the segment and the ray line. dTotalParam
                // locates the point along the ray from m_vPoint, and dOtherParam is then used as
                // the fraction along the segment.
                IwGeometryUtilities.SegmentLineClosestPoint(vSegStart,
                                                            vSegEnd,
                                                            m_vPoint,
                                                            dVector,
                                                            out dSegParam,
                                                            out dOtherParam,
                                                            out dTotalParam);

                // Example: point (0,0,0), direction (1,0,0) and dTotalParam 2 give (2,0,0).
                IwVector3d dOtherPoint = m_vPoint + (dVector * dTotalParam);
                // Example: start (0,0,0), end (0,4,0) and dOtherParam 0.25 give (0,1,0).
                IwVector3d dSegPoint = vSegStart + dOtherParam * (vSegEnd - vSegStart);
                double dDistance = dOtherPoint.DistanceBetween(dSegPoint);

                // A gap larger than the solver's 3D tolerance means the ray misses the edge within
                // tolerance.
                if (m_rGCSolver.m_d3dTolerance < dDistance)
                    return;

                // Without swap the ray point fills slots 0-2 and the edge point slots 3-5; with
                // swap the two triples trade places, keeping the solution in object order.
                int nOffsetIndex = 0;
                if (m_bSwapOrder)
                    nOffsetIndex = 3;

                // Fill in solution object.
                IwSolution dSolution = new IwSolution();
                dSolution.m_apObjects[0] = pRegObject;

                dSolution.m_vStart[nOffsetIndex + 0] = dOtherPoint.x;
                dSolution.m_vStart[nOffsetIndex + 1] = dOtherPoint.y;
                dSolution.m_vStart[nOffsetIndex + 2] = dOtherPoint.z;

                dSolution.m_vStart[3 - nOffsetIndex + 0] = dSegPoint.x;
                dSolution.m_vStart[3 - nOffsetIndex + 1] = dSegPoint.y;
                dSolution.m_vStart[3 - nOffsetIndex + 2] = dSegPoint.z;

                // Slot 6 holds the gap distance, which is why seven variables are declared.
                dSolution.m_vStart[6] = dDistance;

                dSolution.m_lNumVariables = 7;
                dSolution.m_lNumObjects = 1;
                // Sorting by solution value orders the hits by their parameter along the ray.
                dSolution.m_vStart.m_dSolutionValue = dTotalParam;

                m_rGCSolver.AddSortedSolution(dSolution, IwSortKeyType.BySolutionValue);
            }

            // handle IwSolverOperation.Minimize.
            else if (m_rGCSolver.m_eSolverOperation == IwSolverOperationType.Minimize)
            {
                // Peform minimize calculation here.
                IwVector3d vStart = pRegObject.Start;
                IwVector3d vEnd = pRegObject.End;
                double dSegParam, dPointParam;
                // The segment point is built from dPointParam, the second output, as a linear
                // blend of start and end.
                IwGeometryUtilities.SegmentPointDistance(vStart, vEnd, m_vPoint, out dSegParam, out dPointParam);
                IwVector3d dSegPoint = vStart + dPointParam * (vEnd - vStart);
                // The distance is kept squared here, and its square root becomes the solution
                // value further down.
                double dDistance = m_vPoint.DistanceBetweenSquared(dSegPoint);

                int nOffsetIndex = 0;
                if (m_bSwapOrder)
                    nOffsetIndex = 3;

                IwSolution dSolution = new IwSolution();
                dSolution.m_apObjects[0] = pRegObject;
                dSolution.m_apObjects[1] = null;
                dSolution.m_vStart[nOffsetIndex + 0] = m_vPoint.x;
                dSolution.m_vStart[nOffsetIndex + 1] = m_vPoint.y;
                dSolution.m_vStart[nOffsetIndex + 2] = m_vPoint.z;
                dSolution.m_vStart[3 - nOffsetIndex + 0] = dSegPoint.x;
                dSolution.m_vStart[3 - nOffsetIndex + 1] = dSegPoint.y;
                dSolution.m_vStart[3 - nOffsetIndex + 2] = dSegPoint.z;
                // Only the two coordinate triples are stored, so six variables are declared and no
                // distance slot is used, unlike ray fire.
                dSolution.m_lNumVariables = 6;
                dSolution.m_lNumObjects = 1;
                // Sorting by this value orders the edges by their actual distance from the point.
                dSolution.m_vStart.m_dSolutionValue = Math.Sqrt(dDistance);
                m_rGCSolver.AddSortedSolution(dSolution, IwSortKeyType.BySolutionValue);
            }
        }
    }
}
