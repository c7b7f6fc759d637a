using System;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Mesh
{
    /// <summary>
    /// The IwMCLSPoint class is for local solve operations between a point and a MeshPrimitive. This class is intended
    /// to function as a base for all classes that do MeshPrimitive to point local solving.
    /// </summary>
    public abstract class IwMCLSPoint : IwMeshLocalSolver
    {
        /// <summary>point used in the local solve</summary>
        public IwVector3d m_vPoint;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rGCSolver">GENESys solver this local solver is associated with</param>
        /// <param name="bSwapOrder">order of geometry to solve against </param>
        public IwMCLSPoint(IwMeshSolver rGCSolver, bool bSwapOrder) : base(rGCSolver, bSwapOrder)
        {
        }

        /// <summary>
        /// Set internal point with input value
        /// </summary>
        /// <param name="crPoint"></param>
        public void SetPoint(IwVector3d crPoint)
        {
            // SolveObjects reads this point, so it must be set before a solve runs.
            m_vPoint = crPoint;
        }
    }

    /// <summary>
    /// The IwMCLSPointFace class performs local solving between a given point to a MeshPrimitive.
    /// </summary>
    public class IwMCLSPointFace : IwMCLSPoint
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rGCSolver">GENESys solver this local solver is associated with</param>
        /// <param name="bSwapOrder">order of geometry to solve against </param>
        public IwMCLSPointFace(IwMeshSolver rGCSolver, bool bSwapOrder) : base(rGCSolver, bSwapOrder)
        {
        }

        /// <summary>
        /// Perform a local registration. This includes measuring and possibly clamping. The solver family will
        /// enforce the tolerances and determine action. The local solver should simply fill a solution in with the
        /// minimum value.
        /// </summary>
        /// <param name="a">First object to be solved against</param>
        /// <param name="b">Second object to be solved against</param>
        internal override void SolveObjects(object a, object b)
        {
            MeshFacePrimitive oFace;

            // Unswapped calls pass the face as b; swapped calls pass it as a.
            if (!m_bSwapOrder)
            {
                oFace = b as MeshFacePrimitive;
                IwAssert.NotNull(oFace);
            }
            else
            {
                oFace = a as MeshFacePrimitive;
                IwAssert.NotNull(oFace);
            }
            // do not solve agains invisible faces

            if (oFace.m_mesh.IsFaceVisible(oFace.m_faceIndex) == false)
            {
                // This return also skips setting checkBothSides, so a hidden face leaves that flag
                // untouched.
                return;
            }

            // Only a minimize solve records a candidate; other operations only set checkBothSides.
            if (m_rGCSolver.m_eSolverOperation == IwSolverOperationType.Minimize)
            {
                bool bIsVertexFound;
                double dClosestDistanceSquared;
                IwVector3d vClosestPoint;
                IwExtent3d oFaceExtent;

                oFaceExtent = new IwExtent3d();
                oFaceExtent.Init();
                IwAssert.Message(TopologySolver.Adapters.StringTable.GetString(23254));

                oFace.m_mesh.ClosestPointToFace(oFace.m_faceIndex, oFaceExtent, m_vPoint, out bIsVertexFound,
                    out dClosestDistanceSquared, out vClosestPoint);

                IwVector3d faceNormal = oFace.m_mesh.ComputeFaceNormal(oFace.m_faceIndex);

                double distanceSquared = m_vPoint.DistanceBetweenSquared(vClosestPoint);
                // Point and closest point share slots 0-5 by argument order. Unswapped puts the
                // point in 0-2 and the face point in 3-5. Swapped (offset 3) puts the point in 3-5
                // and the face point in 0-2.
                int objectOffset = 0;
                if (m_bSwapOrder)
                {
                    objectOffset = 3;
                }

                IwSolution oUserSolution;
                oUserSolution = new IwSolution();
                // The face always goes in slot 0 whatever the argument order, matching
                // m_lNumObjects of 1.
                oUserSolution.m_apObjects[0] = oFace;
                // we do not solve against the second object
                oUserSolution.m_apObjects[1] = null;

                oUserSolution.m_vStart[objectOffset] = m_vPoint.x;
                oUserSolution.m_vStart[objectOffset + 1] = m_vPoint.y;
                oUserSolution.m_vStart[objectOffset + 2] = m_vPoint.z;
                oUserSolution.m_vStart[3 - objectOffset] = vClosestPoint.x;
                oUserSolution.m_vStart[4 - objectOffset] = vClosestPoint.y;
                oUserSolution.m_vStart[5 - objectOffset] = vClosestPoint.z;

                // set the optional normal
                oUserSolution.m_vStart[6] = faceNormal.x;
                oUserSolution.m_vStart[7] = faceNormal.y;
                oUserSolution.m_vStart[8] = faceNormal.z;

                oUserSolution.m_lNumVariables = 6; // x y z u v t
                oUserSolution.m_lNumObjects = 1;

                // The ranking value is the plain distance; the square root keeps the order of the
                // squared distance while giving a value in coordinate units.
                oUserSolution.m_vStart.m_dSolutionValue = Math.Sqrt(distanceSquared);

                m_rGCSolver.AddSortedSolution(oUserSolution, IwSortKeyType.BySolutionValue);
            }

            // so we look at both sides of the face in case the technician entered points for both side 
            // of the surface
            m_rGCSolver.checkBothSides = true;
        }
    }


}
