/*
 * Answers box, UV-domain and surface queries for a tree node backed by the cache's analytic
 * surface. Each box getter first asserts that the node's aux type is AnalyticSurface. On the first
 * call it bounds the surface over the node's aux UV domain, stores the result in the base-class
 * field and sets its flag. Later calls return that stored box without reading the node again.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Surface
{
    // Patch referencing an analytic surface
    public class IwAnalyticPatchRef : IwPatchRef
    {
        public IwAnalyticPatchRef()
        {
        }

        public override IwPseudoBox GetPseudoBox(int pNode, IwSurfaceCacheRef surfaceCache)
        {
            IwTreeRef<int> sTree =surfaceCache.Tree;

            IwAssert.IsTrue(sTree.GetNodeAuxDataType(pNode) == IwAuxDataType.AnalyticSurface);

            if (IsPseudoBoxComputed)
            {
                return m_sPseudoBox;
            }
            IwTreeNodeRef<int> pTreeNode = sTree.m_pNodes[pNode];
            int iAuxIndex = pTreeNode.m_pData;
            // The node's data value is the aux index, so the box covers only that node's UV
            // domain.
            surfaceCache.Surface.CalculateBoundingBox(surfaceCache.GetAuxUVDomain(iAuxIndex), ref m_sPseudoBox);
            IsPseudoBoxComputed = true;
            return m_sPseudoBox;
        }

        public override IwPolarBox GetPolarBox(int pNode, IwSurfaceCacheRef surfaceCache)
        {
            IwTreeRef<int> sTree = surfaceCache.Tree;

            IwAssert.IsTrue(sTree.GetNodeAuxDataType(pNode) == IwAuxDataType.AnalyticSurface);

            if (IsPolarBoxComputed)
            {
                return m_sPolarBox;
            }
            IwTreeNodeRef<int> pTreeNode = sTree.m_pNodes[pNode];
            int iAuxIndex = pTreeNode.m_pData;
            // Fills the polar box with the same surface call used for the pseudo box.
            surfaceCache.Surface.CalculateBoundingBox(surfaceCache.GetAuxUVDomain(iAuxIndex), ref m_sPolarBox);
            IsPolarBoxComputed = true;
            return m_sPolarBox;
        }

        public override IwExtent2d GetUVDomain(int iNode, IwSurfaceCacheRef surfaceCache)
        {
            int lData = surfaceCache.Tree.GetNodeData(iNode);
            return surfaceCache.GetAuxUVDomain(lData);
        }

        public override IwSurface GetSurface(IwSurfaceCacheRef surfaceCache)
        {
            return surfaceCache.Surface;
        }
    }
}
