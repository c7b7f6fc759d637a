using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// An element (face triangle, edge segment or point) of a graphics cache, stored in the
    /// cache's spatial tree. MeshID is the element's index in the cache (or the id the cache's
    /// builder gave it); its visibility is read from the cache's attributes.
    /// </summary>
    public abstract class CachePrimitive : IwAObject
    {
        /// <summary>
        /// The cache this primitive belongs to; null for a standalone primitive (a query point).
        /// </summary>
        public SolverCacheBase SolverBase { get; }

        public int MeshID { get; }

        /// <summary>
        /// The id of the model element this primitive was made for: the MeshID.
        /// </summary>
        public int UniqueID
        {
            get { return MeshID; }
        }

        protected CachePrimitive(SolverCacheBase pSolverBase, int lMeshId)
        {
            SolverBase = pSolverBase;
            MeshID = lMeshId;
        }

        public bool IsVisible()
        {
            return SolverBase == null || SolverBase.IsElementVisible(MeshID);
        }

        /// <summary>
        /// Sets rBox to the box of the primitive's points.
        /// </summary>
        public abstract void CalculateBoundingBox(ref IwExtent3d rBox);
    }
}
