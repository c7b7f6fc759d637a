using System.Collections;
using System.Collections.Generic;


namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Provides the base enumerator functions used by the array enumerator, this was kept in as the list
    /// does need these functions exported into a module MS .Net seems to do this maybe.
    /// </summary>
    sealed partial class ListEnumerator : IEnumerator
    {
        /// <summary>
        /// Walks the ring once from the head, ending when the next node wraps back to it.
        /// </summary>
        private IwListNode m_pHead;
        private IwListNode m_pCurrent;
        private IwListNode m_pElements;
        private bool m_bDone;

        /// <summary>
		/// Provides an easy to use list enumeration mechanism.
		/// </summary>
		/// <param name="pParent">The parent list the enumerator needs to walk.</param>
        internal ListEnumerator(IwListOwner pParent)
        {
            Initialize(pParent);
        }
        /// <summary>
        /// Starts the walk at the parent's list head; a null parent or an empty list yields nothing.
        /// </summary>
        private void Initialize(IwListOwner pParent)
        {
            m_pHead = pParent?.ListHead;
            m_pElements = m_pHead;
            m_pCurrent = null;
            m_bDone = false;
        }
        /// <summary>
        /// Moves to the next element in the enumerator.
        /// </summary>
		/// <returns>Returns true if the get is successful.</returns>
        public bool MoveNext()
        {
            // An empty list, or one not yet initialised, yields nothing.
            if (m_pElements == null)
            {
                return false;
            }
            m_pCurrent = m_pElements;  //pull back one
            m_pElements = m_pElements.NextListNode;  //get next
            // The step after the last node moves m_pCurrent before returning false, so Current
            // changes even when iteration ends.
            if (m_bDone)
            {
                return false;
            }
            if (m_pElements == m_pHead)
            {
                m_bDone = true;
            }
            return true;
        }
        public object Current
        {
            get
            {
                return m_pCurrent;
            }
        }
        /// <summary>
        /// Only clears Current; m_bDone and the position are kept, so a finished enumerator cannot
        /// be restarted.
        /// </summary>
        public void Reset()
        {
            m_pCurrent = null;
        }
    }
}
