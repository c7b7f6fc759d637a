using System;
using System.Diagnostics;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
  /// \defgroup Performance Business Modeling Modules
  /// This section defines the various classes and functions that can be used to optimize
  /// bodies using performance considerations. Many of the classes in this section manage
  /// and/or store extra memory in order to save on access time. They are similar to 
  /// database indexing in purpose, if not in implementation.

///
/// This class provides a parent-pointing, binary tree.
///
  //##ModelId=3DF10375007F
  public class IwTreeLightRef<TYPE> : IDisposable
  {

    //##ModelId=3DF1038802AF
    protected int m_pTopNode;

    //##ModelId=3DF10388035E
    private int m_startTraversalNode;

    //For backpointers
    //##ModelId=3DF10388030C
    private object m_pOwner;

    //##ModelId=3DF1038802E1
    public IwTArray<IwTreeLightNodeRef<TYPE>> m_pNodes;

    //##ModelId=3DF103880254
    private int m_nMaxGeomsPerNode;

    //##ModelId=3DF1038802D0
    private double m_dMinSizeRatio;

    //##ModelId=3DF1038902BC
    private double m_dNetworkReductionRatio;

    /// Sets the parameters which control node density.
    //##ModelId=3DE273E90152
    public int MaxElementsPerNode
    {
      set
      {
        m_nMaxGeomsPerNode = value;
      }

    }

    //##ModelId=3DE273E901B7
    public double MinSizeRatio
    {
      set
      {
        m_dMinSizeRatio = value;
      }

    }

    //##ModelId=3DE273E9025E
    public double NodeReduction
    {
      set
      {
        m_dNetworkReductionRatio = value;
      }

    }

    //##ModelId=3DF10389008A
    public int TopNode
    {
      get
      {
        return m_pTopNode;
      }
      set
      {
        m_pTopNode = value;
      }
    }
    public int StartTraversalNode
    {
      /// Returns StartTraversalNode if set, else returns TopNode.
      //##ModelId=3DF103890298
      get
      {
        // Setting this back to -1 clears the override and returns reads to TopNode.
        if (m_startTraversalNode != -1) return m_startTraversalNode;
        return m_pTopNode;
      }

      /// Set start attraversal node.
      //##ModelId=3DF1038903A8
      set
      {
        m_startTraversalNode = value;
      }

    }

    /// Constructor.
    //##ModelId=3DF1038A0099
    public IwTreeLightRef(object pOwner)
    {
      m_nMaxGeomsPerNode = 10;
      m_dMinSizeRatio = 100.0;
      m_dNetworkReductionRatio = 0.4545;
      // -1 marks an empty tree with no top node; GetLeafNodes returns at once in that case.
      m_pTopNode = -1;
      // -1 means no explicit start node, so StartTraversalNode falls back to TopNode.
      m_startTraversalNode = -1;
      m_pOwner = pOwner;
      m_pNodes = new IwTArray<IwTreeLightNodeRef<TYPE>>();
    }

    /// Initializes the tree using a construction Tree node.
    //##ModelId=3DF1038A016D
    public IwTreeLightRef(IwExtent3d crSpatialBox)
    {

      IwTreeLightNodeRef<TYPE> cBoundTreeNode = new IwTreeLightNodeRef<TYPE>();
      cBoundTreeNode.Init();

      // These defaults match the owner constructor and should stay in step with it.
      m_nMaxGeomsPerNode = 10;
      m_dMinSizeRatio = 100.0;
      m_dNetworkReductionRatio = 0.4545;
      // Index 0 is the bound node added below, so this tree is never empty. No owner is set here,
      // so GetOwner returns null.
      m_pTopNode = 0;
      m_startTraversalNode = -1;

      m_pNodes = new IwTArray<IwTreeLightNodeRef<TYPE>>();
      m_pNodes.Add(cBoundTreeNode);
    }

    // Accessors

    /// Sets the topmost node to start searching from in this tree.
    //##ModelId=3DF1038A0214
    public void SetTopNode(int pTop)
    {
      m_pTopNode = pTop;
    }

    /// Returns the internal tree array - internal use only!
    //##ModelId=3DF1038A02A5
    public IwTreeLightNodeRef<TYPE>[] GetNodeArray()
    {
      return m_pNodes.DataArray;
    }

    /// Returns the owner of this tree.
    //##ModelId=3DF1038A0308
    public object GetOwner()
    {
      return m_pOwner;
    }

    /// Returns the left child of the tree node at the specified index.
    //##ModelId=3DF1038A0366
    public int GetChild1OfNode(int lNode)
    {
      return m_pNodes.m_pData[lNode].m_lChild1;
    }

    /// Sets the left child of the tree node at the specified index.
    //##ModelId=3DF1038B01B7
    public void SetChild1OfNode(int lNode, int lChild1)
    {
      m_pNodes.m_pData[lNode].m_lChild1 = lChild1;
    }

    /// Returns the right child of the tree node at the specified index.
    //##ModelId=3DF1038B0215
    public int GetChild2OfNode(int lNode)
    {
      return m_pNodes.m_pData[lNode].m_lChild2;
    }

    /// Sets the right child of the tree node at the specified index.
    //##ModelId=3DF1038B0273
    public void SetChild2OfNode(int lNode, int lChild2)
    {
      m_pNodes.m_pData[lNode].m_lChild2 = lChild2;
    }

    /// Sets the parent of the tree node at the specified index.
    //##ModelId=3DF1038B02C1
    public void SetParentOfNode(int lNode, int lParent)
    {
      m_pNodes.m_pData[lNode].m_lParent = lParent;
    }

    /// Returns the parent of the tree node at the specified index.
    //##ModelId=3DF1038B030F
    public int GetParentOfNode(int lNode)
    {
      // This check runs only in debug builds. The other accessors have no check.
      Debug.Assert((lNode >= 0) && (lNode < m_pNodes.Size));
      return m_pNodes.m_pData[lNode].m_lParent;
    }

    /// Returns the tree node at the specified index. 
    //##ModelId=3DF1038B036D
    public IwTreeLightNodeRef<TYPE> GetTreeNode(int lNodeIndex)
    {
      Debug.Assert((lNodeIndex >= 0) && (lNodeIndex < m_pNodes.Size));
      return m_pNodes.m_pData[lNodeIndex];
    }

    /// Returns the AuxDataType of the tree node at the specified index.
    //##ModelId=3DF1038C0030
    public IwAuxDataType GetNodeAuxDataType(int node)
    {
      // The node index is ignored, and every node reports AuxData.
      IwAuxDataType dataType = IwAuxDataType.AuxData;
      return dataType;
    }

    /// Returns the data of the tree node at the specified index.
    //##ModelId=3DF1038C007E
    public TYPE GetNodeData(int lNodeIndex)
    {
      IwTreeLightNodeRef<TYPE> pData = m_pNodes[lNodeIndex];
      return pData.m_pData;
    }

    /// Create an array of all leaf nodes in the tree.
    //##ModelId=3E0FCC610290
    public void GetLeafNodes(IwTArray<int> leafNodes)
    {
      using (IwTArray<int> nodeStack = new IwTArray<int>())
      {
        // The caller's array is cleared first, so it holds only this call's leaves, and an empty
        // tree leaves it empty.
        leafNodes.ReSet();
        if (m_pTopNode == -1)
        {
          return;
        }

        // The walk always starts at the top node and ignores StartTraversalNode.
        nodeStack.Add(m_pTopNode);
        while (nodeStack.Size > 0)
        {
          int current_node = nodeStack.LastElement; nodeStack.RemoveLast();

          int child1 = GetChild1OfNode(current_node);
          int child2 = GetChild2OfNode(current_node);

          // A node is a leaf only when both children are -1. A node with one child is interior.
          if (child1 == -1 && child2 == -1)
          {
            leafNodes.Add(current_node);
          }
          else
          {
            if (child1 != -1)
            {
              nodeStack.Add(child1);
            }
            // Child2 is pushed after child1, so it is popped first. For top 0 with leaf children 1
            // and 2, leafNodes becomes [2, 1].
            if (child2 != -1)
            {
              nodeStack.Add(child2);
            }
          }
        }
      }

    }

    //##ModelId=3DF1038C0136
    protected bool disposed = false;

    //##ModelId=3DF1038C022A
    //##ModelId=3DF1038D00D7
    protected virtual void Dispose(bool disposing)
    {
      if (!this.disposed)
      {
        if (disposing)
        {
          // The node array is disposed only on an explicit Dispose. When a finalizer calls in,
          // managed members are left alone.
          m_pNodes.Dispose();
        }
      }
      // Once set, later Dispose calls do nothing.
      this.disposed = true;
    }

    //##ModelId=3DF1038D00D5
    public void Dispose()
    {
      // Call the private Dispose(bool) helper and indicate 
      // that we are explicitly disposing
      this.Dispose(true);

      // Tell the garbage collector that the object doesn't require any
      // cleanup when collected since Dispose was called explicitly.
      GC.SuppressFinalize(this);
    }


  };
}; // namespace
