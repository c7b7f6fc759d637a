using A;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// Patch referencing a NURBS surface that has been divided by a tree of patches
    /// </summary>
    public class IwSubDividedPatchRef : IwPatchRef
    {
        /// <summary>
        /// The tree and aux indices are fixed at construction and identify this patch's node and
        /// surface in m_pSurfaceCache.
        /// </summary>
        public int                  m_lTreeIndex;
        public int                  m_lAuxIndex;
        
        /// <summary>
        /// The surface cache contains the surface that is owned by this patch as
        /// well as an array of pointers to surfaces and list of points and curves
        /// that are used in the process of subdividing the surface.  Since these
        /// surfaces may have leftovers or bits and pieces at different levels of
        /// refinement and different split dirs than the surface, points and curves lists
        /// used to refine the surface, the patches do not own these surfaces, lists points and
        /// curves.  No one should attempt to take control of this surface cache.
        /// this association eliminates travel through tree/patch data structures when
        /// performing geometric questions.
        /// </summary>
        public IwSurfaceCacheRef    m_pSurfaceCache;

        public IwSubDividedPatchRef(IwSurfaceCacheRef surfaceCache, int treeNodeIndex, int auxIndex)
        {
            m_pSurfaceCache = surfaceCache;
            m_lTreeIndex = treeNodeIndex;
            m_lAuxIndex = auxIndex;
        }

        /// <summary>
        /// sBBox is never written here; only the pseudo box receives the result.
        /// </summary>
        public void CalculateBoundingBox(ref IwExtent3d sBBox, ref IwPseudoBox sPseudoBox)
        {
            IwSurface pSurface = m_pSurfaceCache.GetAuxSurface(m_lAuxIndex);

            // The aux surface's whole natural domain is bounded, because the aux surface already
            // is the split-off piece.
            IwExtent2d sUVDomain = pSurface.NaturalUVDomain;
            pSurface.CalculateBoundingBox(sUVDomain, ref sPseudoBox);
        }

        public void CalculateBoundingBox(ref IwExtent3d sBBox)
        {
            IwSurface pSurface = m_pSurfaceCache.GetAuxSurface(m_lAuxIndex);
            IwExtent2d sUVDomain = pSurface.NaturalUVDomain;
            pSurface.CalculateBoundingBox(sUVDomain, ref sBBox);
        }

        /// <summary>
        /// pNode and surfaceCache are ignored; the patch's own cache and aux index decide the
        /// result.
        /// </summary>
        public override IwPseudoBox GetPseudoBox(int pNode, IwSurfaceCacheRef surfaceCache)
        {
            if (IsPseudoBoxComputed)
            {
                return m_sPseudoBox;
            }
            IwSurface pSurface = m_pSurfaceCache.GetAuxSurface(m_lAuxIndex);
            IwExtent2d sUVDomain = pSurface.NaturalUVDomain;
            pSurface.CalculateBoundingBox(sUVDomain, ref m_sPseudoBox);
            IsPseudoBoxComputed = true;
            return m_sPseudoBox;
        }

        public override IwPolarBox GetPolarBox(int iNode, IwSurfaceCacheRef surfaceCache)
        {
            // The surfaceCache argument supplies the tree and child boxes, while the leaf surface
            // comes from m_pSurfaceCache.
            IwTreeRef<int> pTree = surfaceCache.Tree;
            if (IsPolarBoxComputed)
            {
                return m_sPolarBox;
            }
            IwAuxDataType eType = pTree.GetNodeAuxDataType(iNode);
            IwTreeNodeRef<int> pTreeNode = pTree.m_pNodes[iNode];

            // if the node's Auxtype is AuxData, we're at a leaf and there should be a surface present at that node
            if (eType == IwAuxDataType.AuxData)
            {
                // A leaf with a null aux surface falls through to the child test, which then
                // reaches the assert because a leaf has no children.
                if (m_pSurfaceCache.GetAuxSurface(m_lAuxIndex) != null)
                {
                    IwSurface pNodeSurface = m_pSurfaceCache.GetAuxSurface(m_lAuxIndex);

                    pNodeSurface.CalculateBoundingBox(pNodeSurface.NaturalUVDomain, ref m_sPolarBox);
                    IsPolarBoxComputed = true;
                    return m_sPolarBox;
                }
            }
            // An index of -1 means no first child; a node that has one is assumed to have a second
            // as well.
            if (pTree.GetChild1OfNode(iNode) != -1)
            {
                int iChild1Index = pTree.GetChild1OfNode(iNode);
                int iChild2Index = pTree.GetChild2OfNode(iNode);

                // Child boxes come from the cache and may in turn be built recursively from their
                // own children.
                IwPolarBox child1Box = surfaceCache.GetNodePolarBox(iChild1Index);
                IwPolarBox child2Box = surfaceCache.GetNodePolarBox(iChild2Index);
                // The parent box is the union of both child boxes, so it encloses every descendant
                // patch.
                child1Box.Union(child2Box, ref m_sPolarBox);

                IsPolarBoxComputed = true;
            }
            else
            {
                // With no surface and no children the box stays uncomputed and is returned as it
                // stands; the next call will try again.
                IwAssert.Message(ac.ij(1922));
            }
            return m_sPolarBox;
        }

        /// <summary>
        /// Unlike GetSurface, the domain comes from the node's data in the tree passed in, not from
        /// m_lAuxIndex.
        /// </summary>
        public override IwExtent2d GetUVDomain(int iNode, IwSurfaceCacheRef surfaceCache)
        {
            int lAuxDataIndex = surfaceCache.Tree.GetNodeData(iNode);
            return surfaceCache.GetAuxUVDomain(lAuxDataIndex);
        }

        public override IwSurface GetSurface(IwSurfaceCacheRef surfaceCache)
        {
            return m_pSurfaceCache.GetAuxSurface(m_lAuxIndex);
        }
    }
}
