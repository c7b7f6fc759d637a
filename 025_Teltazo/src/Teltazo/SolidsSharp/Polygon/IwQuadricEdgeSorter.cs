/*
 * Keeps quadric edge attributes in a TreeBag ordered by their error. Add raises a duplicate error
 * until the bag no longer reports it as contained. The remaining members pass straight through to
 * the bag.
 */
namespace Teltazo.SolidsSharp.Polygon
{
    using System.Linq;
    using AdvancedSorting;
    using Core;

    /// <summary>
    /// Sorted set of <see cref="IwQuadricEdgeAttr"/>.
    /// Supports retrieving by:
    /// By min error.
    /// By out of order sort
    /// </summary>
    internal class IwQuadricEdgeSorter : IwAObject
    {
        internal void Add(IwQuadricEdgeAttr edgeAttr)
        {
            while (m_treeSort.Contains(edgeAttr))
            {
                // The step grows with size: an error of 0.5 rises by 1e-12 per pass, and an error
                // of 1000 by 1e-9.
                edgeAttr.Error += System.Math.Max(1, edgeAttr.Error) * 1e-12;
            }
            m_treeSort.Add(edgeAttr);
        }
        internal void Remove(IwQuadricEdgeAttr loopForFace)
        {
            m_treeSort.Remove(loopForFace);
        }
        internal int Count => m_treeSort.Count;

        internal IwQuadricEdgeAttr Last()
        {
            return m_treeSort.Last();
        }
        internal IwQuadricEdgeAttr First()
        {
            return m_treeSort.First();
        }
        internal bool Contains(IwQuadricEdgeAttr loopForFace)
        {
            return m_treeSort.Contains(loopForFace);
        }
        internal TreeBag<IwQuadricEdgeAttr> m_treeSort = new TreeBag<IwQuadricEdgeAttr>();
    }

}
