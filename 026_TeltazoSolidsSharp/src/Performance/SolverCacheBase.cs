using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// The spatial tree of a graphics cache with the data its primitives read: the shared point
    /// array that face primitives index, and the per-element attribute flags (indexed by the
    /// primitives' MeshID; HiddenAttribute marks a hidden element).
    /// </summary>
    public class SolverCacheBase : IDisposable
    {
        /// <summary>
        /// The attribute value of a hidden element.
        /// </summary>
        public const uint HiddenAttribute = 0x7fffffff;

        /// <summary>
        /// The cache that owns this tree (a graphics cache mesh), or null.
        /// </summary>
        public object graphicsCacheOwner;

        public IwTree<IwAObject> tree;

        public IwVector3f[] points;

        public uint[] cacheAttributes;

        public SolverCacheBase(object owner)
        {
            graphicsCacheOwner = owner;
        }

        /// <summary>
        /// False only when the element has an attribute and it is HiddenAttribute.
        /// </summary>
        public bool IsElementVisible(int lMeshId)
        {
            uint[] attributes = cacheAttributes;
            return attributes == null || lMeshId < 0 || lMeshId >= attributes.Length || attributes[lMeshId] != HiddenAttribute;
        }

        /// <summary>
        /// Disposes the tree and lets go of the points and attributes.
        /// </summary>
        public void Dispose()
        {
            tree?.Dispose();
            tree = null;
            points = null;
            cacheAttributes = null;
            GC.SuppressFinalize(this);
        }
    }
}
