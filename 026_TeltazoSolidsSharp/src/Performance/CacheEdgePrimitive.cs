using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// A line segment of the graphics cache (an edge polyline piece), stored in its spatial tree.
    /// </summary>
    public class CacheEdgePrimitive : CachePrimitive
    {
        public IwVector3d Start { get; }

        public IwVector3d End { get; }

        public CacheEdgePrimitive(SolverCacheBase pSolverBase, IwVector3d sStart, IwVector3d sEnd, int lMeshId)
            : base(pSolverBase, lMeshId)
        {
            Start = sStart;
            End = sEnd;
        }

        public override void CalculateBoundingBox(ref IwExtent3d rBox)
        {
            rBox.Init();
            rBox.AddPoint3d(Start);
            rBox.AddPoint3d(End);
        }
    }
}
