using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessHardSurface : IwQuadTessellatorCommon
    {
        /// <summary>Calls of ConvertFacesTopologyRecursively since ConvertFaceToQuads last reset it; capped at 1000.</summary>
        private int m_iConvertCallCount;

        /// <summary>True if the points are at least Minimum3DEdgeLength apart.</summary>
        private bool NotCloseProximity(IwVector3d p1, IwVector3d p2)
        {
            return !IsCoplanarDefinedEdgeWithMinLength(p1, p2);
        }
    }
}
