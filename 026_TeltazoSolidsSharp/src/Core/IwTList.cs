namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// A doubly linked list of nodes; a node is on at most one list at a time.
    /// </summary>
    public class IwTList<T> where T : IwTListNode
    {
        private T m_pFirst;

        private T m_pLast;

        /// <summary>
        /// The first node, or null when the list is empty.
        /// </summary>
        public T FirstNodeInList
        {
            get { return m_pFirst; }
        }

        /// <summary>
        /// The last node, or null when the list is empty.
        /// </summary>
        public T LastNodeInList
        {
            get { return m_pLast; }
        }

        /// <summary>
        /// Empties the list; the nodes are unlinked, not disposed.
        /// </summary>
        public void Init()
        {
            for (IwTListNode pNode = m_pFirst; pNode != null;)
            {
                IwTListNode pNext = pNode.m_pNext;
                pNode.m_pNext = pNode.m_pPrev = null;
                pNode = pNext;
            }
            m_pFirst = m_pLast = null;
        }

        public void Append(T pNode)
        {
            pNode.m_pPrev = m_pLast;
            pNode.m_pNext = null;
            if (m_pLast != null)
            {
                m_pLast.m_pNext = pNode;
            }
            else
            {
                m_pFirst = pNode;
            }
            m_pLast = pNode;
        }

        public void Prepend(T pNode)
        {
            pNode.m_pNext = m_pFirst;
            pNode.m_pPrev = null;
            if (m_pFirst != null)
            {
                m_pFirst.m_pPrev = pNode;
            }
            else
            {
                m_pLast = pNode;
            }
            m_pFirst = pNode;
        }

        /// <summary>
        /// Unlinks a node that is on this list.
        /// </summary>
        public void Remove(T pNode)
        {
            if (pNode.m_pPrev != null)
            {
                pNode.m_pPrev.m_pNext = pNode.m_pNext;
            }
            else
            {
                m_pFirst = (T)pNode.m_pNext;
            }
            if (pNode.m_pNext != null)
            {
                pNode.m_pNext.m_pPrev = pNode.m_pPrev;
            }
            else
            {
                m_pLast = (T)pNode.m_pPrev;
            }
            pNode.m_pNext = pNode.m_pPrev = null;
        }

        /// <summary>
        /// Unlinks the last node, if any.
        /// </summary>
        public void RemoveLast()
        {
            if (m_pLast != null)
            {
                Remove(m_pLast);
            }
        }

        /// <summary>
        /// The node before pNode, or null for the first.
        /// </summary>
        public T GetPrevNode(T pNode)
        {
            return (T)pNode.m_pPrev;
        }

        /// <summary>
        /// Refills rNodes with the nodes in list order.
        /// </summary>
        public void GetAllNodes(IwTArray<T> rNodes)
        {
            rNodes.ReSet();
            for (IwTListNode pNode = m_pFirst; pNode != null; pNode = pNode.m_pNext)
            {
                rNodes.Add((T)pNode);
            }
        }
    }
}
