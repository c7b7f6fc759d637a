namespace Teltazo.SolidsSharp.Tessellation
{
    /// <summary>
    /// The builder a QuadMeshLoopResult holds for its result mesh. The loop code in the tree only
    /// creates it; it has no members of its own.
    /// </summary>
    internal sealed class QuadMeshLoopResultBuilder
    {
    }
}
