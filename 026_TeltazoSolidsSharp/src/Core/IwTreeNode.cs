using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// A node of an IwTree: a bounding box, two children (both null at a leaf, both set when the
    /// node is split) and the list of IwBoxedNode objects held at the node.
    /// </summary>
    public class IwTreeNode<TYPE> : IwListOwner
    {
        /// <summary>
        /// The tree this node belongs to.
        /// </summary>
        public IwTree<TYPE> m_pTree;

        public IwTreeNode<TYPE> m_pParent;

        public IwTreeNode<TYPE> m_pChild1;

        public IwTreeNode<TYPE> m_pChild2;

        /// <summary>
        /// The box of the node; every object held at the node lies inside it.
        /// </summary>
        public IwExtent3d m_sBBox;

        /// <summary>
        /// What the node holds (ObjectList for the nodes of an IwTree).
        /// </summary>
        public IwAuxDataType m_eAuxDataType;

        public IwNodeGeometryType m_eGeometryType;

        /// <summary>
        /// Refills rObjects with the boxed nodes held at this node (not its children).
        /// </summary>
        public void GetObjectsInNode(IwTArray<IwBoxedNode<TYPE>> rObjects)
        {
            rObjects.ReSet();
            IwListNode pHead = ListHead;
            if (pHead == null)
            {
                return;
            }
            IwListNode pNode = pHead;
            do
            {
                rObjects.Add((IwBoxedNode<TYPE>)pNode);
                pNode = pNode.NextListNode;
            } while (pNode != pHead && pNode != null);
        }
    }
}
