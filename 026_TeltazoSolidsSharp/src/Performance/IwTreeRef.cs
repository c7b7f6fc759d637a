/*
 * Stores a binary spatial tree in a flat array of IwTreeNodeRef records linked by integer indices,
 * where -1 means no top node, parent or child. The box constructor seeds one root at index 0 with
 * the ObjectList aux type, while the owner constructor leaves the array empty and the top node at
 * -1. Most accessors read and write record fields in place through m_pData and do no bounds checks
 * of their own, so passing -1 or a stale index fails on the array. Leaves are walked left to right
 * by following first children down and parents up, with no recursion or extra storage; FindNode
 * descends to the deepest node whose child contains a box.
 */
using System;
using Teltazo.SolidsSharp.Core;
namespace Teltazo.SolidsSharp.Performance
{
    public class IwTreeRef<TYPE> : IDisposable
    {
        protected bool disposed = false;
        public IwTArray<IwTreeNodeRef<TYPE>> m_pNodes;
        /// <summary>
        /// -1 until a root exists; the traversal and lookup methods start here.
        /// </summary>
        protected int m_pTopNode = -1;
        private int m_maxElementsPerNode = 10;
        private double m_minSizeRatio = 100;
        private double m_nodeReduction = 0.4545;
        /// <summary>
        /// -1 means unset, and StartTraversalNode then reports the top node instead.
        /// </summary>
        private int m_startTraversalNode = -1;
        /// <summary>
        /// Kept only to be handed back through OwningTree.
        /// </summary>
        private Object m_owningTree;

        public IwTreeRef(Object pOwner)
        {
            this.m_owningTree = pOwner;
            this.m_pNodes = new IwTArray<IwTreeNodeRef<TYPE>>();
        }

        /// <summary>
        /// Init runs before the fields are set so the root starts from its initial values, then
        /// gets the given box and a back reference to this tree.
        /// </summary>
        public IwTreeRef(IwExtent3d crSpatialBox)
        {
            IwTreeNodeRef<TYPE> sNodeRef = new IwTreeNodeRef<TYPE>();
            sNodeRef.Init();
            sNodeRef.m_eAuxDataType = IwAuxDataType.ObjectList;
            sNodeRef.m_pTree = this;
            sNodeRef.m_sBBox = crSpatialBox;
            this.m_pTopNode = 0;
            this.m_pNodes = new IwTArray<IwTreeNodeRef<TYPE>>();
            this.m_pNodes.Add(sNodeRef);
        }

        public int TopNode
        {
            get { return this.m_pTopNode; }
            set { this.m_pTopNode = value; }
        }

        public int MaxElementsPerNode
        {
            set { this.m_maxElementsPerNode = value; }
        }

        public double MinSizeRatio
        {
            set { this.m_minSizeRatio = value; }
        }

        public double NodeReduction
        {
            set { this.m_nodeReduction = value; }
        }

        /// <summary>
        /// Returns the explicitly set start node, or the top node while none is set; setting -1
        /// restores the fallback.
        /// </summary>
        public int StartTraversalNode
        {
            get
            {
                if (this.m_startTraversalNode != -1)
                {
                    return this.m_startTraversalNode;
                }
                return this.m_pTopNode;
            }
            set
            {
                this.m_startTraversalNode = value;
            }
        }

        public IwTreeNodeRef<TYPE>[] GetNodeArray()
        {
            return this.m_pNodes.DataArray;
        }

        public TYPE GetNodeData(int lNodeIndex)
        {
            IwTreeNodeRef<TYPE> sNodeRef = this.m_pNodes[lNodeIndex];
            return sNodeRef.m_pData;
        }

        /// <summary>
        /// Reads the record, changes its box and stores it back, so the array holds the new box.
        /// </summary>
        public void SetNodeBBox(int lNodeIndex, IwExtent3d sBBox)
        {
            IwTreeNodeRef<TYPE> sNodeRef = this.m_pNodes[lNodeIndex];
            sNodeRef.m_sBBox = sBBox;
            this.m_pNodes[lNodeIndex] = sNodeRef;
        }

        /// <summary>
        /// The disposed flag makes repeated calls harmless; only the managed path releases the node
        /// array.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    m_pNodes.Dispose();
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public object OwningTree
        {
            get
            {
                return m_owningTree;
            }
        }
        public int GetChild1OfNode(int lNode)
        {
            return this.m_pNodes.m_pData[lNode].m_lChild1;
        }
        public void SetChild1OfNode(int lNode, int lChild1)
        {
            this.m_pNodes.m_pData[lNode].m_lChild1 = lChild1;
        }
        public int GetChild2OfNode(int lNode)
        {
            return this.m_pNodes.m_pData[lNode].m_lChild2;
        }
        public void SetChild2OfNode(int lNode, int lChild2)
        {
            this.m_pNodes.m_pData[lNode].m_lChild2 = lChild2;
        }
        public void SetParentOfNode(int lNode, int lParent)
        {
            this.m_pNodes.m_pData[lNode].m_lParent = lParent;
        }
        public int GetParentOfNode(int lNode)
        {
            return this.m_pNodes.m_pData[lNode].m_lParent;
        }
        public IwTreeNodeRef<TYPE> GetTreeNode(int lNodeIndex)
        {
            return this.m_pNodes.m_pData[lNodeIndex];
        }
        public IwAuxDataType GetNodeAuxDataType(int node)
        {
            return this.m_pNodes.m_pData[node].m_eAuxDataType;
        }
        public void SetNodeAuxDataType(int node, IwAuxDataType auxDataType)
        {
            this.m_pNodes.m_pData[node].m_eAuxDataType = auxDataType;
        }
        /// <summary>
        /// Requires the node to have a first child; with -1 the second lookup indexes the array at
        /// -1.
        /// </summary>
        public IwExtent3d GetChild1BBox(int node)
        {
            int lChild1 = this.m_pNodes.m_pData[node].m_lChild1;
            return this.m_pNodes.m_pData[lChild1].m_sBBox;
        }
        public IwExtent3d GetChild2BBox(int node)
        {
            int lChild2 = this.m_pNodes.m_pData[node].m_lChild2;
            return this.m_pNodes.m_pData[lChild2].m_sBBox;
        }
        public IwExtent3d GetNodeBBox(int lNode)
        {
            return this.m_pNodes.m_pData[lNode].m_sBBox;
        }
        /// <summary>
        /// Caches the box's bounding sphere on the record, using a radius of 0 to mean not yet
        /// computed. A box whose sphere really has radius 0, such as a single point, is therefore
        /// recomputed on every call.
        /// </summary>
        public void GetSphereBound(int node,
                                         out double sphereRadius,
                                         out IwVector3d sphereCenter)
        {
            if (this.m_pNodes.m_pData[node].m_dSphereRadius == 0)
            {
                this.m_pNodes.m_pData[node].m_sBBox.ComputeSphereBound(out sphereCenter, out sphereRadius);
                this.m_pNodes.m_pData[node].m_dSphereRadius = sphereRadius;
                this.m_pNodes.m_pData[node].m_sSphereCenter = sphereCenter;
            }
            else
            {
                sphereRadius = this.m_pNodes.m_pData[node].m_dSphereRadius;
                sphereCenter = this.m_pNodes.m_pData[node].m_sSphereCenter;
            }
        }
        /// <summary>
        /// The other tree must be an IwTreeRef of int; the nodes count as intersecting unless their
        /// boxes are disjoint by more than the tolerance.
        /// </summary>
        public bool NodesIntersect(int node1,
                                          IwTreeRef<int> tree2,
                                          int node2,
                                          double dTolerance)
        {
            if (this.m_pNodes.m_pData[node1].m_sBBox.AreDisjointBy(ref tree2.m_pNodes.m_pData[node2].m_sBBox,
                                          dTolerance))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Tests only the top node's box, so true means the box overlaps the whole tree's extent,
        /// not any particular leaf.
        /// </summary>
        public bool IntersectsBox(IwExtent3d cr3DBox)
        {
            IwTreeNodeRef<TYPE> sNodeRef = this.m_pNodes[m_pTopNode];
            if (sNodeRef.m_sBBox.AreDisjoint(cr3DBox))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts at the top, moves into the first child whose box contains crBox (child 1 is tried
        /// first), and returns the leaf it reaches. The root's own box is never tested.
        /// </summary>
        public int FindNode(IwExtent3d crBox)
        {
            int lCurNodeID = this.m_pTopNode;
            for (;;)
            {
                IwTreeNodeRef<TYPE> cr2CurNode = this.m_pNodes[lCurNodeID];
                // no children? 
                if (cr2CurNode.m_lChild1 == -1)
                {
                    return lCurNodeID;
                }
                IwTreeNodeRef<TYPE> cr2CurNode0 = this.m_pNodes[lCurNodeID];
                int lChild1ID = cr2CurNode0.m_lChild1;
                IwTreeNodeRef<TYPE> cr2CurNode1 = this.m_pNodes[lCurNodeID];
                int lChild2ID = cr2CurNode1.m_lChild2;
                IwTreeNodeRef<TYPE> cr2Child1 = this.m_pNodes[lChild1ID];
                if (crBox.IsContainedBy(cr2Child1.m_sBBox))
                {
                    lCurNodeID = lChild1ID;
                    continue;
                }
                IwTreeNodeRef<TYPE> cr2Child2 = this.m_pNodes[lChild2ID];
                if (crBox.IsContainedBy(cr2Child2.m_sBBox))
                {
                    lCurNodeID = lChild2ID;
                    continue;
                }
                // Neither child contains the box, for example when it straddles the split between
                // them, so -1 is returned even though the current node may contain it.
                break;
            }
            return -1;
        }

        /// <summary>
        /// Clears the list first, then fills it in traversal order; an empty tree leaves it empty.
        /// </summary>
        public void GetLeafNodes(IwTArray<int> leafNodes)
        {
            leafNodes.ReSet();
            int leafNode = this.GetFirstLeafNode();
            while (leafNode != -1)
            {
                leafNodes.Add(leafNode);
                leafNode = this.GetNextLeafNode(leafNode);
            }
        }


        /// <summary>
        /// Following first children from the top reaches the leftmost leaf; with no top node this
        /// returns -1.
        /// </summary>
        public int GetFirstLeafNode()
        {
            if (this.m_pTopNode == -1)
            {
                return -1;
            }
            int currentChildNode = this.m_pTopNode;
            while (this.GetChild1OfNode(currentChildNode) != -1)
            {
                currentChildNode = this.GetChild1OfNode(currentChildNode);
            }
            return currentChildNode;
        }
        /// <summary>
        /// Climbs while the current node is its parent's second child; at the first node that is a
        /// first child it moves to that parent's second child and descends through first children.
        /// Example with root 0 over 1 and 2, and 1 over 3 and 4: from 3 it returns 4, from 4 it
        /// climbs to 1 and returns 2, and from 2 it climbs to 0 and returns -1.
        /// </summary>
        public int GetNextLeafNode(int pCurrentLeafNode)
        {
            if (pCurrentLeafNode == -1)
            {
                return -1;
            }
            int siblingNode = -1;
            int currentChildNode = pCurrentLeafNode;
            while (this.GetParentOfNode(currentChildNode) != -1)
            {
                int currentParentNode = this.GetParentOfNode(currentChildNode);
                if (this.GetChild1OfNode(currentParentNode) == currentChildNode)
                {
                    currentChildNode = this.GetChild2OfNode(currentParentNode);
                    break;
                }
                currentChildNode = currentParentNode;
            }
            // Reaching the root means every ancestor was a second child, so there is no next leaf.
            if (this.GetParentOfNode(currentChildNode) == -1)
            {
                return -1;
            }
            siblingNode = currentChildNode;
            // Assumes the children are set in pairs, so any node with a first child also has a
            // valid second child for later steps.
            while (this.GetChild1OfNode(siblingNode) != -1)
            {
                siblingNode = this.GetChild1OfNode(siblingNode);
            }
            return siblingNode;
        }

        /// <summary>
        /// Draws each leaf with its own color as the box between its parameters 0.1 and 0.9, so
        /// neighboring leaves do not share edges on screen.
        /// </summary>
        public void Draw()
        {
            int leafNode = this.GetFirstLeafNode();
            while (leafNode != -1)
            {
                Gfx.ChangeCurrentColor();
                IwTreeNodeRef<TYPE> cr2LeaveNode = this.m_pNodes[leafNode];
                IwExtent3d leavesBBox = cr2LeaveNode.m_sBBox;
                IwExtent3d box = new IwExtent3d(leavesBBox.Evaluate(0.1, 0.1, 0.1),
                                                leavesBBox.Evaluate(0.9, 0.9, 0.9));
                box.Draw();
                leafNode = this.GetNextLeafNode(leafNode);
            }
        }
    }
}
