using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// A node of an IwTreeLightRef: parent and child links are indices into the tree's node
    /// array (-1 for none), and the node carries one data value.
    /// </summary>
    public struct IwTreeLightNodeRef<TYPE>
    {
        public int m_lParent;

        public int m_lChild1;

        public int m_lChild2;

        public TYPE m_pData;

        /// <summary>
        /// Clears the links (to -1); the data stays.
        /// </summary>
        public void Init()
        {
            m_lParent = -1;
            m_lChild1 = -1;
            m_lChild2 = -1;
        }
    }
}
