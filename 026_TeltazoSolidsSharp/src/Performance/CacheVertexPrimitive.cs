using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// A point of the graphics cache (a model vertex), stored in its spatial tree; also used
    /// standalone (no cache) as the query point of a solve.
    /// </summary>
    public class CacheVertexPrimitive : CachePrimitive
    {
        public IwVector3d Point { get; }

        public CacheVertexPrimitive(SolverCacheBase pSolverBase, IwVector3d sPoint, int lMeshId)
            : base(pSolverBase, lMeshId)
        {
            Point = sPoint;
        }

        public override void CalculateBoundingBox(ref IwExtent3d rBox)
        {
            rBox.Init();
            rBox.AddPoint3d(Point);
        }
    }
}
