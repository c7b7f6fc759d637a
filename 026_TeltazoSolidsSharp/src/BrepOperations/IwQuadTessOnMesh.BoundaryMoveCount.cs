namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessOnMesh : IwQuadTessellator
    {
        /// <summary>Calls of TryBoundaryMoveVertex since the last reset; capped at 1000.</summary>
        private int m_iBoundaryMoveCallCount;
    }
}
