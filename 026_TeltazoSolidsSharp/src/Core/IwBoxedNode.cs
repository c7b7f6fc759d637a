using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// An object stored in an IwTree together with its bounding box. The boxed nodes of a tree
    /// node form that node's (circular) list.
    /// </summary>
    public class IwBoxedNode<TYPE> : IwListNode
    {
        /// <summary>
        /// The bounding box of the object.
        /// </summary>
        public IwExtent3d m_sBBox;

        /// <summary>
        /// The object in the tree.
        /// </summary>
        public TYPE m_pObject;
    }
}
