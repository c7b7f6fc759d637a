using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// This grid is used to speed up 
    /// building tessellations by speeding up the
    /// search to locate all of the nodes overlapping
    /// an edgeuse or parameter domain.
    /// </summary>
	public class TessGrid : Grid2D<int> 
	{
		/// <summary>
		/// Use init id
		/// </summary>
		int m_iInitId = 0;
		/// <summary>
		/// Long array of indices
		/// </summary>
		internal IwTArray<IndexStruct> m_longArray = new IwTArray<IndexStruct>();
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="crGridBBox">Grid's 2d domain</param>
		/// <param name="numberXElements">Number of elements in x-direciton</param>
		/// <param name="numberYElements">Number of elements in y-direction</param>
		public TessGrid(IwExtent2d crGridBBox, int numberXElements, int numberYElements)
			: base(crGridBBox, numberXElements, numberYElements)
		{
			// Every voxel starts at -1, meaning empty. A value of zero or more is a single node
			// index, and a value below -1 encodes the position p in m_longArray of the newest link
			// as -(p + 2), so position 0 is stored as -2.
			for (int nI = 0; nI < numberXElements; nI++)
                for (int nJ = 0; nJ < numberYElements; nJ++)
                    m_voxels[nI, nJ] = -1;
		}

		/// <summary>
        /// This function is used to add a tessellation  node (sphere)
        /// to the grid's voxels in 2d.
        /// </summary>
        /// <param name="nodeIndex">Node in tessellation</param>
        /// <param name="domainOfNode">Node's 2D Domain</param>
		public void InsertNode(int nodeIndex, IwExtent2d domainOfNode)
		{
            // The extent is shrunk by a relative 1e-5 so that a node domain ending exactly on a
            // voxel boundary is not also entered into the neighbouring voxel.
            IwExtent2d dLocalExtent2d = domainOfNode;
			dLocalExtent2d.ExpandRelative(-1.0e-5);
			// Get the position in the voxel array to insert the node.
			IwIntVector2d addressMin =
				GetVoxelAddress(dLocalExtent2d.Min);
			IwIntVector2d addressMax =
				GetVoxelAddress(dLocalExtent2d.Max);
			// Insert the node into each voxel needed.
			for (int nI = addressMin.x; nI <= addressMax.x; nI++)
				for (int nJ = addressMin.y; nJ <= addressMax.y; nJ++)
				{
					// Each voxel holds a singly linked list that runs from newest to oldest. It is
					// threaded through m_longArray by previousLink and ends at -1.
					int temp = m_voxels[nI, nJ];
					if (temp == -1)
					{
						// There were no nodes in this voxel.
						m_voxels[nI, nJ] = nodeIndex;
					}
					else if (temp < -1)
					{
						// There were already nodes in this voxel.
                        int previousIndex = -temp - 2;
                        // The new link points back to the voxel's current head, and the voxel is
                        // then re-pointed at the slot this link is about to fill. For example,
                        // with Size 5 the voxel becomes -7, which decodes to position 5.
                        IndexStruct indLink;
                        indLink = new IndexStruct();
                        indLink.previousLink = previousIndex;
                        indLink.lNodeIndex = nodeIndex;
                        // This must be computed before Add, because Size is the index the new link
                        // will take.
                        m_voxels[nI, nJ] = (-m_longArray.Size - 2);
                        m_longArray.Add(indLink);
					}
					else
					{
						// There was a single node in this voxel.
                        IndexStruct indLink1;
                        // The single stored node is moved into a terminal link (previousLink -1)
                        // at position Size. The new node's link goes at Size + 1 and points back
                        // to it.
                        IndexStruct indLink2;
                        indLink1 = new IndexStruct();
                        indLink1.previousLink = -1;
                        indLink1.lNodeIndex = temp;
                        indLink2 = new IndexStruct();
                        // This reads Size before either Add, so it names the slot that indLink1
                        // will occupy.
                        indLink2.previousLink = m_longArray.Size;
                        indLink2.lNodeIndex = nodeIndex;

                        m_longArray.Add(indLink1);
                        // This is computed between the two Adds, so it encodes indLink2's slot.
                        m_voxels[nI, nJ] = (-m_longArray.Size - 2);
                        m_longArray.Add(indLink2);
					}
				}
		}

		/// <summary>
        /// This function traverses the grid to find and return a list of the
        /// nodes in the tessellation that overlaps the given domain.
        /// </summary>
        /// <param name="cache">Surface tessellation cache</param>
        /// <param name="domainToTest">Domain to test for overlap</param>
        /// <param name="nodes">Output list of overlapping nodes</param>
		public void GetNodesInDomain(IwTessSrfCache cache, 
									IwExtent2d domainToTest, IwTArray<int> nodes)
		{
			// Clear out the old list of nodes in the vicinity of the input domain.
            nodes.ReSet();
			// Expand the input domain to test slightly for safety.
            IwExtent2d dLocalDomain = domainToTest;
            // Unlike insertion, the query domain is grown, so boundary voxels are visited. The
            // exact overlap test below still uses the unexpanded domainToTest.
            dLocalDomain.ExpandRelative(1.0e-5);
			// Get the voxel indices that this domain overlaps.
			IwIntVector2d addressMin = GetVoxelAddress(dLocalDomain.Min);
			IwIntVector2d addressMax = GetVoxelAddress(dLocalDomain.Max);
			//
			// Set up arrays for quick access to parts of the algorithm.
			//
			IwTreeLightRef<int> tree = cache.Tree;
			// Get the array of tree nodes.
            IwTreeLightNodeRef<int>[] nodeArray = tree.GetNodeArray();
			// Get the long byte array in the traverse.
			IndexStruct[] longArray = m_longArray.DataArray;
			// Get the auxiliary list of  data for the tree.
            IwAuxDataRef[] auxArray = cache.GetAuxArray();

			// Used for storing the leaf child of an implicit node.
			IwTArray<int> leafNodes =  new IwTArray<int>();
			// Set up a use init, so we can quickly pass over leaf nodes we've
			// already checked.
			m_iInitId++;
			//
			// Do the traverse:
			//
			int numOfNodesInList = nodes.Size;
			// m_iInitId was bumped above, so any aux entry whose m_lUserInt differs has not been
			// seen during this call. This prevents duplicates when a node spans several voxels.
			int voxel, index;

			for (int nI = addressMin.x; nI <= addressMax.x; nI++)
			{
				for (int nJ = addressMin.y; nJ <= addressMax.y; nJ++)
				{
					voxel = m_voxels[nI, nJ];
					if (voxel == -1)
					{
						// There are no nodes in this voxel.
						continue;
					}
					else if (voxel < -1)
					{
						// There are possibly several nodes in this voxel.
						index = -voxel - 2;
						int nodeIndex, leafAtIndex;
						IwExtent2d uvdomain;
						// While we haven't reached the last index in the voxel.
						do
						{
                            IndexStruct pTArrIndexLink = longArray[index];
                            nodeIndex = pTArrIndexLink.lNodeIndex;

							// Only the most recent output is compared. Other repeats are caught by
							// the m_lUserInt stamp.
							if (numOfNodesInList > 0 && nodeIndex == nodes.LastElement)
							{
								// This is a simple optimization.  If a lot of
								// nodes are close together, it is quicker
								// to skip the ones we just added.
								index = pTArrIndexLink.previousLink;
								// In a do-while, continue jumps to the while test, so index must
								// be advanced first or the loop would never end.
								continue;
							}
							// Get the aux index of the node.
							leafAtIndex = nodeArray[nodeIndex].m_pData;

							// If we haven't already looked at this node
							if (auxArray[leafAtIndex].m_lUserInt != m_iInitId)
							{
								// The node is stamped before the overlap test, so a disjoint node
								// is also skipped in later voxels.
								auxArray[leafAtIndex].m_lUserInt = m_iInitId;
								// See if there is overlap
								uvdomain = cache.GetAuxUVDomain(leafAtIndex);

								// Skip the node if there is no overlap
								if (uvdomain.AreDisjoint(domainToTest))
								{
									index = pTArrIndexLink.previousLink;
									continue;
								}
								// Is this an implicit block or a node with children
                                if (cache.IsAuxImplicitBlock(leafAtIndex) || 
                                    tree.GetChild1OfNode(nodeIndex) != -1)
								{
									// Get the leaf nodes in this tree node
									// and append these node to the output list.
									cache.GetNodeLeafNodes(nodeIndex, leafNodes);
									// Interior nodes and implicit blocks are expanded into their
									// leaves, and each leaf is tested on its own.
									foreach(int node in leafNodes)
									{
										// Only add node if the leaf nodes overlaps.
										int auxIndex = nodeArray[node].m_pData;
										// See if there is overlap
										IwExtent2d uvLeafDomain = cache.GetAuxUVDomain(auxIndex);
										if (!uvLeafDomain.AreDisjoint(domainToTest))
										{
											nodes.Add(node);
											numOfNodesInList++;
										}       
									}
								}
								else
								{
									// We've found one leaf node to add.
									nodes.Add(nodeIndex);
									numOfNodesInList++;
								}
							}
							index = pTArrIndexLink.previousLink;
						} while (index != -1);
					}
					else
					{
						// A single node is here if there are any possibilities of
						// overlap.
						index = voxel;
						int nodeIndex, leafAtIndex;
						// This branch checks nodes.Size directly instead of numOfNodesInList.
						if (nodes.Size > 0)
						{
							// This is a simple optimization.  If a lot of
							// nodes are close together, it is quicker
							// to skip the ones we just added.
							if (index == nodes.LastElement)
								continue;
						}
						nodeIndex = index;
						// Get the index in the aux array.
						leafAtIndex = nodeArray[nodeIndex].m_pData;
						// If we haven't already looked at this node.
						if(auxArray[leafAtIndex].m_lUserInt != m_iInitId)
						{
							// See if there is overlap
							IwExtent2d uvdomain = cache.GetAuxUVDomain(leafAtIndex);
							// The node is marked as visited even when it turns out to be disjoint,
							// matching the multi-node branch.
							cache.SetAuxUserInt(leafAtIndex, m_iInitId);
							if (uvdomain.AreDisjoint(domainToTest))
								continue;
							// If this is an implicit block or a node with children
							// add its overlapping leaf nodes, else just add this single node.
                            if (cache.IsAuxImplicitBlock(leafAtIndex) ||
                                tree.GetChild1OfNode(nodeIndex) != -1)
							{
								cache.GetNodeLeafNodes(nodeIndex, leafNodes);
								foreach(int node in leafNodes)
								{
									int auxIndex = nodeArray[node].m_pData;
									if (!cache.GetAuxUVDomain(auxIndex).AreDisjoint(
										domainToTest))
										nodes.Add(node);  
								}
							}
							else
								nodes.Add(nodeIndex);
						}
					}
				}
			}
		}
	}

}
