using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations
{
	/// <summary>
	/// Best-first search over IwDecisionNode leaves; the leaf list is kept in descending total
	/// value, so the last element is always the lowest-valued leaf.
	/// </summary>
	public class IwDecisionTree : IwAObject
	{
		protected IwDecisionNode m_topNode;
		// a sorted list, sorted by total value for each node. Used to iteratively add new node to decision tree analysis
		protected IwTArray<IwDecisionNode> m_sortedLeafNodes = new IwTArray<IwDecisionNode>();
		
		public IwDecisionTree() { }

		public void SetTopNode(IwDecisionNode node) {
			m_topNode = node;
		}
		public IwDecisionNode GetTopNode() {
			return m_topNode;
		}

		// sorts NodesToInsert using a Max to min sort into the sortedLeafNodes array.
		public void MaxToMinSort(IwTArray<IwDecisionNode> nodesToInsert, int maxHeight, int numNodesToCheck)
		{
			for (int i = 0; i < nodesToInsert.Size; i++)
			{
				IwDecisionNode node = nodesToInsert[i];

				// wipe the m_sortedLeafNodes array and allow a restart whenever it reaches a multiple of maxheight
				if (node.GetHeight() % maxHeight == 0)
					m_sortedLeafNodes = GetSortedList(numNodesToCheck);

				// insert first member of the list and continue
				if (m_sortedLeafNodes.Size == 0)
					m_sortedLeafNodes.Add(node);
				else
					for (int j = 0; j < m_sortedLeafNodes.Size; j++)
					{
						// insert node when its TotalValue is greater than current node OR
						// append it when pos is end of list
						double childDiff = node.GetTotalValue();
						// Equal values do not insert here, so a new node lands after existing
						// nodes of the same value.
						double sortListDiff = m_sortedLeafNodes[j].GetTotalValue();

						if (childDiff > sortListDiff)
						{
							m_sortedLeafNodes.InsertAt(j, node);
							break;
						}
						// Reaching the last slot without a larger value appends, keeping the list
						// in descending order.
						if (j == m_sortedLeafNodes.Size - 1)
						{
							m_sortedLeafNodes.Add(node);
							break;
						}
					}
			}
		}

		public void AddToSortedLeafNodes(IwDecisionNode node)
		{
			m_sortedLeafNodes.Add(node);
		}

		// Returns a pruned list from the sortedLeafNodes list, holding at most numNodesToCheck nodes
		// ordered by total value.
		private IwTArray<IwDecisionNode> GetSortedList(int numNodesToCheck)
		{
			IwTArray<IwDecisionNode> localList = new IwTArray<IwDecisionNode>();
			int localListSize = 0;
			// first find the ratios

			IwTArray<double> ratios = new IwTArray<double>();
			for (int i = 0; i < m_sortedLeafNodes.Size; i++)
			{
				IwDecisionNode node = m_sortedLeafNodes[i];
				// These ratios are computed but never read; ordering below uses total value only.
				ratios.Add(node.GetTotalValue() / node.GetHeight());
			}

			// insert into the local list 
			for (int i = 0; i < ratios.Size; i++)
			{
				IwDecisionNode node = m_sortedLeafNodes[i];
				double ratio = ratios[i];
				localList.Add(node);
				localListSize++;

				// The list is resorted ascending after every addition, so the cost is cubic in the
				// leaf count.
				for (int j = 0; j < localList.Size; j++)
					for (int k = j + 1; k < localList.Size; k++)
					{
						double m1 = localList[j].GetTotalValue();
						double m2 = localList[k].GetTotalValue();
						if (m1 > m2)
						{
							IwDecisionNode temp = localList[j];
							localList[j] = localList[k];
							localList[k] = temp;
						}
					}

				// Only one node is dropped per pass, which keeps the list at numNodesToCheck,
				// trimming the largest values.
				if (localList.Size > numNodesToCheck)
					localList.RemoveLast();
			}

			// Reversed to descending so the lowest value sits last, as Solve expects.
			localList.ReverseArray();
			
			return localList;
		}

		/// <summary>
		/// The leaf list must already hold the start node (via AddToSortedLeafNodes) or LastElement
		/// fails.
		/// </summary>
		public IwTArray<IwDecisionNode> Solve(int maxHeight =10, int numNodesToCheck = 5) 
		{
			bool terminalNodeReached = false;
			IwTArray<IwDecisionNode> subNodes = new IwTArray<IwDecisionNode>();
			while (!terminalNodeReached) 
			{
				// get arg min
				IwDecisionNode minNode = m_sortedLeafNodes.LastElement;

				// check if this is a valid terminal node
				if (minNode.IsTerminalNode())
					terminalNodeReached = true;
				else
				{
					m_sortedLeafNodes.RemoveLast();
					subNodes = minNode.SubdivideNode();
				}

				// On the terminal pass subNodes still holds the previous expansion, so those nodes
				// are not inserted again.
				if (!terminalNodeReached)
					MaxToMinSort(subNodes, maxHeight, numNodesToCheck);
			}

			IwTArray<IwDecisionNode> solution = new IwTArray<IwDecisionNode>();
			// go up the tree and add all parent nodes to the array
			IwDecisionNode argMin = m_sortedLeafNodes.LastElement;
			
				// The root is never added, and the path is ordered leaf first, root last.
				while (argMin.GetParent() != null)
			{
				solution.Add(argMin);
				argMin = argMin.GetParent();
			}

			return solution;
		}
	}

}
