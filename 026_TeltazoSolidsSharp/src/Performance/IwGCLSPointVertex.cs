/*
 * Solves one point against one cached vertex primitive. For plane classification it adds the
 * vertex to VerticesAbovePlane when the vertex is Inside the plane through the point. For ray fire
 * it adds a sorted solution when the vertex lies within the solver's 3D tolerance of the ray.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwGCLSPointVertex : IwGCLSPoint
    {
        public IwGCLSPointVertex(IwGraphicsCacheSolver rGCSolver, bool bSwapOrder) : base(rGCSolver, bSwapOrder)
        {
        }

        internal override void SolveLocal(IwAObject a, IwAObject b)
        {
            CacheVertexPrimitive cgcvpPrim = null;
            // Unlike the face solver, this code looks for the vertex only in the slot chosen by
            // m_bSwapOrder. The other argument is never tried, and the flag is never toggled.
            if (m_bSwapOrder == false)
            {
                cgcvpPrim = b as CacheVertexPrimitive;
                IwAssert.NotNull(cgcvpPrim);
            }
            else
            {
                cgcvpPrim = a as CacheVertexPrimitive;
                IwAssert.NotNull(cgcvpPrim);
            }

            if (cgcvpPrim.IsVisible() == false)
            {
                return;
            }

            IwVector3d vPoint = cgcvpPrim.Point;
            if (m_rGCSolver.m_eSolverOperation == IwSolverOperationType.PlaneClassify)
            {
                IwVector3d vVector = m_rGCSolver.m_cpOptVectors[0];
                // The plane tolerance scales with the point's MaxDimension in the same way as for
                // faces. Only Inside vertices are recorded, and all others are ignored.
                double dPlaneEpsilon = 0.000000000001 * (1.0 + m_vPoint.MaxDimension);
                if (IwGeometryUtilities.PlaneClassifyPoint(m_vPoint, vVector, vPoint, dPlaneEpsilon) == IwPointClassification.Inside)
                {
                    m_rGCSolver.VerticesAbovePlane.Add(cgcvpPrim);
                }
            }

            if (m_rGCSolver.m_eSolverOperation == IwSolverOperationType.RayFire)
            {
                IwVector3d vDiff = m_vPoint - vPoint;
                vDiff.LengthSquared();
                IwVector3d vVector = m_rGCSolver.m_cpOptVectors[0];

                // Find the closest point on the ray 
                double dParam;
                IwGeometryUtilities.LineClosestPoint(m_vPoint, vVector, vPoint, out dParam);

                // Compare the distance between the ray and closest-point with the
                // sampling tolerance 
                double dTol = m_rGCSolver.m_d3dTolerance;
                // Clamping to zero turns the line into a ray. A vertex behind the start is
                // measured against m_vPoint itself; for example, a dParam of -2 becomes 0.
                if (dParam < 0.0)
                {
                    dParam = 0.0;
                }
                IwVector3d vRayPoint = m_vPoint + dParam * vVector;
                // Vertices farther than m_d3dTolerance from the nearest ray point are dropped.
                if (vRayPoint.DistanceBetween(vPoint) > dTol)
                    return;


                int iOffset = 0;
                if (m_bSwapOrder)
                {
                    iOffset = 3;
                }

                IwSolution solution = new IwSolution();
                solution.m_apObjects[0] = cgcvpPrim;
                solution.m_vStart[iOffset] = m_vPoint.x;
                solution.m_vStart[iOffset + 1] = m_vPoint.y;
                solution.m_vStart[iOffset + 2] = m_vPoint.z;
                solution.m_vStart[3 - iOffset] = vPoint.x;
                solution.m_vStart[4 - iOffset] = vPoint.y;
                solution.m_vStart[5 - iOffset] = vPoint.z;
                solution.m_eSolutionType = IwSolutionType.SingleValue;
                solution.m_lNumVariables = 6;
                // The solution value is the clamped ray parameter, so vertices nearer the ray
                // start sort first. The point takes slots 0-2 unless the order is swapped.
                solution.m_vStart.m_dSolutionValue = dParam;
                solution.m_lNumObjects = 1;
                m_rGCSolver.AddSortedSolution(solution, IwSortKeyType.BySolutionValue);
            }
        }
    }
}
