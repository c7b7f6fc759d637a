using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessOnSculptedMesh : IwQuadTessellatorCommon
    {
        /// <summary>Calls of CutFace since the last reset; capped at 1000.</summary>
        private int m_iCutFaceCallCount;

        /// <summary>True if the points are at least Minimum3DEdgeLength apart.</summary>
        private bool NotCloseProximity(IwVector3d p1, IwVector3d p2)
        {
            return p1.DistanceBetween(p2) >= Minimum3DEdgeLength;
        }

        /// <summary>The closest mesh point within the radius; false if there is none.</summary>
        private bool GetClosestPointOnMesh(IwVector3d point, double radius, double tolerance, out IwVector3d closestPoint)
        {
            return Mesh.CanGetClosestPointOnMeshWithRadius(point, radius, tolerance, out closestPoint, out IwVector3d normal);
        }
    }
}
