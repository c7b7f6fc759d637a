using System.Collections;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Enumerates the nodes of the circular list held by a list owner.
	/// </summary>
	internal class IwObjectListEnumerator : IEnumerator
	{
		// The head of the list being enumerated.
		private IwListNode m_listHead;

		// The node returned by Current.
		private IwListNode m_currentNode;

		// The node that the next call to MoveNext moves to.
		private IwListNode m_nextNode;

		// Set once the last node before the head has been reached.
		private bool m_done;

		/// <summary>
		/// Starts the enumeration at the head of the owner's list.
		/// </summary>
		internal void Init(IwListOwner listOwner)
		{
			// Both start at the head, so the first MoveNext returns the head itself; a null head
			// leaves nothing to enumerate.
			m_listHead = listOwner.ListHead;
			m_nextNode = listOwner.ListHead;
		}

		internal IwObjectListEnumerator(IwListOwner listOwner)
		{
			Init(listOwner);
		}

		/// <summary>
		/// Moves to the next node of the list.
		/// </summary>
		public bool MoveNext()
		{
			// An empty list has a null head, so enumeration ends at once.
			if (m_nextNode == null)
				return false;

			m_currentNode = m_nextNode;
			m_nextNode = m_nextNode.NextListNode;

			// m_done is checked after advancing, so the node just before the head is still
			// returned and the head is not visited twice.
			if (m_done)
				return false;

			// Reaching the head again marks the last node; a list of one node ends after yielding
			// that node.
			if (m_nextNode == m_listHead)
				m_done = true;

			return true;
		}

		/// <summary>
		/// Gets the current node.
		/// </summary>
		public object Current
		{
			get
			{
				return m_currentNode;
			}
		}

		public void Reset()
		{
			// Only Current is cleared; the next node and the done flag keep their values.
			m_currentNode = null;
		}
	}
}
