using System;
using System.Collections;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Bounding-volume tree over mesh faces. Faces are first gathered in the top node, then
    /// BuildTreeWithSAH splits nodes until each leaf holds fewer than 20 objects or cannot be
    /// split. Every node has either no children or both children, and only leaves keep an object
    /// list.
    /// </summary>
    public class IwBVHTree : IDisposable
    {
        protected bool disposed = false;
        private int m_maxElementsPerNode = 10;
        private double m_minSizeRatio = 100;
        private double m_nodeReduction = 0.4545;
        private IwBVHTreeNode m_topNode;
        private IwBVHTreeNode m_startTraversalNode = null;
        private IwTArray<IwBVHObject> objectListBuff = new IwTArray<IwBVHObject>();
        private object m_owner;
        /// <summary>
        /// Only this constructor sets Owner, and it leaves TopNode null. GetFirstLeafNode returns
        /// null for such a tree.
        /// </summary>
        public IwBVHTree(object pOwner)
        {
            m_owner = pOwner;
        }
        public IwBVHTree()
        {
            m_topNode = new IwBVHTreeNode();
            m_topNode.m_tree = this;
            IwBVHTreeNode top = m_topNode;
            top.m_bBox = new IwExtent3d();
            top.m_bBox.Init();
            m_topNode = top;
        }
        public IwBVHTree(IwMesh mesh)
        {
            m_topNode = new IwBVHTreeNode();
            m_topNode.m_tree = this;
            IwBVHTreeNode top = m_topNode;
            top.m_bBox = new IwExtent3d();
            top.m_bBox.Init();

            IwExtent3d aFaceBox = new IwExtent3d();
            // Running offset into the flattened FaceVertexIndicies. Each face consumes as many
            // entries as its vertex count.
            int vertexIndex = 0;
            for (int f = 0; f < mesh.FaceVertexCounts.Size; f++)
            {
                int nFaceVertexCount = mesh.FaceVertexCounts[f];
                if (nFaceVertexCount == 3)
                {
                    // getting the three points that makeup face f of the model
                    IwVector3d tri1 = mesh.VertexPoints[mesh.FaceVertexIndicies[vertexIndex]];
                    IwVector3d tri2 = mesh.VertexPoints[mesh.FaceVertexIndicies[vertexIndex + 1]];
                    IwVector3d tri3 = mesh.VertexPoints[mesh.FaceVertexIndicies[vertexIndex + 2]];
                    vertexIndex += 3;

                    // creating the triangle bounding box
                    aFaceBox.Init();
                    aFaceBox.AddPoint3d(tri1);
                    aFaceBox.AddPoint3d(tri2);
                    aFaceBox.AddPoint3d(tri3);
                    // Stores the face index f, so query results refer to the mesh's own face
                    // numbering.
                    AddToSpatialTree(aFaceBox, f, IwNodeGeometryType.Polygon);
                }
                else if (nFaceVertexCount == 4)
                {
                    // getting the four points that makeup face f of the model
                    IwVector3d quad1 = mesh.VertexPoints[mesh.FaceVertexIndicies[vertexIndex]];
                    IwVector3d quad2 = mesh.VertexPoints[mesh.FaceVertexIndicies[vertexIndex + 1]];
                    IwVector3d quad3 = mesh.VertexPoints[mesh.FaceVertexIndicies[vertexIndex + 2]];
                    IwVector3d quad4 = mesh.VertexPoints[mesh.FaceVertexIndicies[vertexIndex + 3]];
                    vertexIndex += 4;

                    // creating the bounding box for the face
                    aFaceBox.Init();
                    aFaceBox.AddPoint3d(quad1);
                    aFaceBox.AddPoint3d(quad2);
                    aFaceBox.AddPoint3d(quad3);
                    aFaceBox.AddPoint3d(quad4);
                    AddToSpatialTree(aFaceBox, f, IwNodeGeometryType.Polygon);
                }
                else
                {
                    // skip BVH for polys other than tris and quads for now
                    vertexIndex += nFaceVertexCount;
                }
            }

            // Runs once, after every face sits in the top node, because splitting reads the
            // complete object list.
            BuildTreeWithSAH();
        }

        /// <summary>
        /// Gets the root node of the bounding volume tree.
        /// </summary>
        public IwBVHTreeNode TopNode
        {
            get
            {
                return m_topNode;
            }
            set
            {
                m_topNode = value;
            }
        }

        public int MaxElementsPerNode
        {
            set
            {
                m_maxElementsPerNode = value;
            }
        }

        public double MinSizeRatio
        {
            set
            {
                m_minSizeRatio = value;
            }
        }

        public double NodeReduction
        {
            set
            {
                m_nodeReduction = value;
            }
        }

        ///<summary>
        ///Start traversal node used when doing a search.  This let's you
        ///restrict BV hierarchy traversal to a subpart of the tree.
        ///</summary>
        public IwBVHTreeNode StartTraversalNode
        {
            get
            {
                // Falls back to the top node while unset. Assigning null restores whole-tree
                // searches.
                if (m_startTraversalNode != null)
                {
                    return m_startTraversalNode;
                }
                return m_topNode;
            }
            set
            {
                m_startTraversalNode = value;
            }
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. Nodes are reached from TopNode, so
        /// nodes detached from the tree are not disposed.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    //Free other state (managed objects).
                    if (m_topNode != null)
                    foreach (IwBVHTreeNode node in GetAllTreeNodes())
                    {
                        node.Dispose();
                    }
                }
                // Indicate that the instance has been disposed.
                this.disposed = true;
            }
        }
        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

 
        public object Owner
        {
            get
            {
                return m_owner;
            }
        }

        ///<summary>
        ///Fast traversal of the entire tree.
        ///</summary>
        public void GetAllTreeNodes(IwTArray<IwBVHTreeNode> rNodes)
        {
            // Clears the caller's array first, so the result holds only this traversal.
            rNodes.ReSet();
            Stack<IwBVHTreeNode> nextNodes = new Stack<IwBVHTreeNode>();
            nextNodes.Push(TopNode);
            while (nextNodes.Count > 0)
            {
                IwBVHTreeNode node = nextNodes.Pop();
                rNodes.Add(node);
                if (node.m_child1 != null)
                {
                    // Pushes child1 before child2, so child2's subtree is visited first. The order
                    // is depth-first pre-order, not spatial.
                    nextNodes.Push(node.m_child1);
                    nextNodes.Push(node.m_child2);
                }
            }
        }

        ///<summary>
        ///Fast traversal of the entire tree.
        ///</summary>
        public ArrayList GetAllTreeNodes()
        {
            ArrayList nodes = new ArrayList();
            Stack<IwBVHTreeNode> nextNodes = new Stack<IwBVHTreeNode>();
            nextNodes.Push(TopNode);
            while (nextNodes.Count > 0)
            {
                IwBVHTreeNode node = nextNodes.Pop();
                int index = nodes.Add(node);
                if (node.m_child1 != null)
                {
                    nextNodes.Push(node.m_child1);
                    nextNodes.Push(node.m_child2);
                }
            }
            return nodes;
        }
    
        /// <summary>
        /// Tests only the top node's box. A true result means the box overlaps the tree's overall
        /// extent, not that any face overlaps it.
        /// </summary>
        public bool IntersectsBox(IwExtent3d cr3DBox)
        {
            if(m_topNode.m_bBox.AreDisjoint(cr3DBox))
            {
                return false;
            }
            return true;
        }

        public IwBVHTreeNode FindNode(IwExtent3d crBox, IwBVHTreeNode startSearchNode = null)
        {
            // Starts at the top even when the top box does not contain crBox. In that case the top
            // node, or a child that contains crBox, is returned.
            IwBVHTreeNode found = m_topNode;

            // startSearchNode is used only when it fully contains crBox. Otherwise the search
            // restarts from the top.
            if (startSearchNode != null)
            {
                if (crBox.IsContainedBy(startSearchNode.m_bBox))
                {
                    found = startSearchNode;
                }
            }

            // find lowest level containing node
            while (true)
            {
                if (found.m_child1 == null)
                {
                    return found;
                }

                // if one child is a full containing box, then check children of it, otherwise we've found the deepest
                // node that contains crBox
                if (crBox.IsContainedBy(found.m_child1.m_bBox))
                {
                    found = found.m_child1;
                }
                else if (crBox.IsContainedBy(found.m_child2.m_bBox))
                {
                    found = found.m_child2;
                }
                else
                {
                    break;
                }
            }
            return found;
        }

        ///<summary>
        ///Adds object to the spatial tree at the most appropriate node that can contain the object.
        ///</summary>
        public void AddToSpatialTree(IwExtent3d crObjectExtent, int meshFaceIndex, IwNodeGeometryType geomType)
        {
            // Objects always go into the top node. BuildTreeWithSAH later moves them down into
            // leaves.
            IwBVHTreeNode foundNode = m_topNode; 
            IwBVHObject objInNode = new IwBVHObject();
            objInNode.m_bBox = crObjectExtent;
            objInNode.m_bBox.ComputeSphereBound(out objInNode.m_center, out objInNode.m_radius);
            objInNode.m_meshFace = meshFaceIndex;
            if (foundNode.m_objectsInNode == null)
            {
                foundNode.m_objectsInNode = new IwTArray<IwBVHObject>();
            }

            foundNode.m_objectsInNode.Add(objInNode);

            // extent the found box at the node to include the new object
            foundNode.m_bBox.Union(crObjectExtent, ref foundNode.m_bBox);
        }

        ///<summary>
        ///Finds the best axis to split the node on.
        ///See Surface-Area Heuristic (SAH) - https://courses.cs.washington.edu/courses/cse558/09sp/final/0413.pdf .
        ///</summary>
        public bool FindBestSplit(IwBVHTreeNode nodeToSplit, out int splitingAxisChosen, ref IwExtent3d leftChildBox, ref IwExtent3d rightChildBox, out IwTArray<IwBVHObject> leftNodes, out IwTArray<IwBVHObject> rightNodes )
        {
            splitingAxisChosen = -1;
            leftNodes = null;
            rightNodes = null; 

            // Returns false with null lists for a node without objects, which covers every node
            // that has already been split.
            if (nodeToSplit.m_objectsInNode == null)
            {
                return false;
            }

            IwTArray<IwBVHObject> parentsObjectsInNode = nodeToSplit.m_objectsInNode;
            IwBVHObject[] objectListArray = parentsObjectsInNode.DataArray;
            if (parentsObjectsInNode== null || parentsObjectsInNode.Size == 0)
            {
                return false;
            }

            // compute the bounding box of the parent box which contains all the center points of the BVH bounding boxes within it
            IwExtent3d centerBox = new IwExtent3d();
            centerBox.Init();
            int numObjs = parentsObjectsInNode.Size;
            // Nodes with fewer than 20 objects stay leaves.
            if (numObjs < 20) // minimum recommended to split a BVH node - determined by paper mentioned below
            {
                return false;
            }

            for (int i = 0; i < numObjs; i++)
            {
                IwExtent3d childBox = objectListArray[i].m_bBox;
                IwVector3d childCenter = childBox.Center();
                centerBox.AddPoint3d(childCenter);
            }

            // Use simple binning to efficiently approximate the SAH for each candidate split.
            // See Fast parallel construction of high quality bounding volume hierarchy - Published in: High Performance Graphics (HPG), 2013
            int K = Math.Min(16, numObjs / 10); // page 9, for small counts 16 buckets is better than 12
            K = Math.Max(2,K); // small to large nodes need a different approach
            int[] countL = new int[K]; // number of objects in a bucket divided by box to the left of candidacy thing
            int[] countR = new int[K]; // number of objects in a bucket divided by box to the right of candidacy thing
            IwExtent3d[] boxAllL = new IwExtent3d[K]; // the bounding box of everything to the left of candidacy thing
            IwExtent3d[] boxAllR = new IwExtent3d[K]; // the bounding box of everything to the right of candidacy thing
            IwTArray<IwBVHObject>[] objectsInBucket = new IwTArray<IwBVHObject>[K]; // points to the bounding boxes (child) that are in each bucket i
            for (int i = 0; i < K; i++)
            {
                objectsInBucket[i]= new IwTArray<IwBVHObject>();
            }

            // diagonal length of bounding box that contains all the boxes
            IwVector3d diag = centerBox.DiagonalVector;

            // axis x = 0 (diag.x)
            // axis y = 1 (diag.y)
            // axis z = 2 (diag.z)
            int axis = 0;
            // Splits along the axis where the centre points spread furthest. On ties x is
            // preferred over y and z, and y is preferred over z.
            if((diag.y > diag.x) && (diag.y >= diag.z))
            {
                axis = 1;
            }
            else if((diag.z > diag.x) && ((diag.z >= diag.y) ) )
            {
                axis = 2;
            }

            // the minimal point along the axis of parent box that contains all the boxes
            double kMin = centerBox.Min[axis];
            // the maximal point along the axis of parent box that contains all the boxes
            double kMax = centerBox.Max[axis];
            // full length along the optimal axis found
            double kDiff = kMax - kMin;

            // initialize
            for (int k = 0; k < K; k++)
            {
                countL[k] = 0;
                boxAllL[k].Init();
            }

            // group bounding boxes into the bins... one by one for each box
            // this is a NON-Uniform Bin distribution
            // https://ars.els-cdn.com/content/image/1-s2.0-S0898122105001059-gr1.jpg
            for (int i = 0; i < numObjs; i++)
            {
                IwBVHObject bvhObj = objectListArray[i];
                IwExtent3d childBox = bvhObj.m_bBox;
                double aPoint = childBox.Center()[axis];
                
                int dim = 0;
                // The end tolerances keep centres on or near the bounds inside bins 0 and K-1, so
                // the index never reaches K. If kDiff is zero, every centre lands in bin 0 here,
                // which avoids dividing by zero.
                if (aPoint <= (kMin + 0.000000000001))
                {
                    dim = 0;
                }
                else if (aPoint >= (kMax - 0.000000000001))
                {
                    dim = K - 1;
                }
                else
                {
                    // Equal-width bins over the centre range. For example, kMin 0, kMax 10 and K 5
                    // put a centre at 7 into bin 3.
                    dim = (int)((aPoint - kMin) / kDiff * K);
                }

                // for each bucket already sorted, they are getting added one by one no matter where they are within bucket k or not
                countL[dim]++;
                boxAllL[dim].AddExtent3d(childBox);
                objectsInBucket[dim].Add(bvhObj);
            }

            // sets the FIRST allBoxes bucket equal to the last bucket in the set of (all) boxes
            boxAllR[K-1] = boxAllL[K-1];
            // whats the LAST bucket that is used?
            countR[K - 1] = countL[K - 1];
            // going up one BACKWARDS, adding the previous boxes BACKWARDS to the BACK of the last bucket and so on, and so forth
            // gets the number of objects used for the current bucket j
            for (int j = K - 2; j >= 0; j--)
            {
                // adding all the next boxes to combine into only one box (starting with the first box in bucket j+1)
                boxAllR[j + 1].Union(boxAllL[j], ref boxAllR[j]);
                // gets the number of objects used for the current bucket j = the objects in the current bucket j + the number of objects used for the sizes before/after bucket j
                countR[j] = (countR[j + 1] + countL[j]);
            }

            // After this loop, boxAllL[j] and countL[j] cover buckets 0 to j. For example, bucket
            // counts 3,5,4,8 become 3,8,12,20.
            for (int j = 1; j < K; j++)
            {
                // adding all the next boxes to combine into only one box using the same j to combine
                boxAllL[j - 1].Union(boxAllL[j], ref boxAllL[j]);
                // get the total number of objects used up to bucket j by starting with the first bucket to = count j -1 + count j
                countL[j] = (countL[j] + countL[j - 1]);
            }
            // for the object inside, check every bucket between 0 and K-1 whether they are closest the 50.% mark
            int half = numObjs / 2;
            int mind = 0;
            int minvalue = 99999999;

            // Picks the bucket boundary whose left count is nearest half the objects, with the
            // first boundary winning ties. With prefix counts 3,8,12,20 and half 10, the
            // differences are 7,2,2, so mind is 2. mind always ends between 1 and K-1, so mind-1
            // is a valid index.
            for (int j = 0; j < (K-1); j++)
            {
                int diff = Math.Abs(half - countL[j]);
                if (diff < minvalue)
                {
                    minvalue = diff;
                    mind = j+1;
                }
            }

            // split point and axis chosen
            splitingAxisChosen = axis;
            // the total number of boxes in bucket 1 to bucket mind (everything thats BEFORE the first split point) is the left child,
            // but it is possible that its the max box
            leftChildBox = boxAllL[mind - 1];
            // [mind] is the FIRST box that is AFTER the split point
            rightChildBox = boxAllR[mind];
            leftNodes = new IwTArray<IwBVHObject>();

            // iterate through all left buckets
            for (int j = 0; j <= (mind - 1); j++)
            {
                int objectsAppended = leftNodes.Append(objectsInBucket[j]);
            }

            rightNodes = new IwTArray<IwBVHObject>();

            for (int j = mind; j < K; j++)
            {
                int objectsAppended = rightNodes.Append(objectsInBucket[j]);
            }

            // clean up
            for(int i = 0; i < K; i++)
            {
                objectsInBucket[i].Dispose();
            }

            // When every centre falls on one side, for example coincident centres, the node stays
            // a leaf. Both lists are disposed, so a false result leaves nothing the caller may
            // use.
            if (leftNodes.Size == 0 || rightNodes.Size == 0)
            {
                leftNodes.Dispose();
                rightNodes.Dispose();
                return false;
            }

            return true;
        }
        ///<summary>
        ///Create the spatial tree of bounding boxes around all the data in m_objectsInNode.
        ///It uses a surface area heuristic to select the best axis alignment, see
        ///   http://ep.liu.se/ecp/073/009/ecp1273009.pdf
        ///</summary>
        public void BuildTreeWithSAH() // not Dispose pattern save
        {
            IwTArray<IwBVHTreeNode> splitableNodes = new IwTArray<IwBVHTreeNode>();
            Stack<IwBVHTreeNode> nextNodes = new Stack<IwBVHTreeNode>();
            nextNodes.Push(TopNode);
            // Children get their sphere bounds in SplitNode. Only the top node needs its own here.
            TopNode.m_bBox.ComputeSphereBound(out TopNode.m_center, out TopNode.m_radius);
            while (nextNodes.Count > 0)
            {
                splitableNodes.ReSet();
                // Takes at most 200 nodes per batch. Children pushed during a batch are split in a
                // later pass.
                while(splitableNodes.Size < 200 && nextNodes.Count > 0)
                {
                    IwBVHTreeNode bvh = nextNodes.Pop();
                    splitableNodes.Add(bvh);
                }
                int removeQueueSize = splitableNodes.Size;
                // Parallel.For returns only after every iteration finishes, so pops outside the
                // loop never run alongside the pushes inside it. Each iteration writes only its
                // own node and that node's new children.
                ParallelLoopResult result = Parallel.For(0, removeQueueSize, i =>
                {
                    // determining axis and splitting
                    int splitingAxisChosen;
                    IwExtent3d leftChildBox = new IwExtent3d();
                    IwExtent3d rightChildBox = new IwExtent3d();
                    IwBVHTreeNode nodeToSplit = splitableNodes[i];
                    IwTArray<IwBVHObject> leftNodes, rightNodes;

                    if (FindBestSplit(nodeToSplit, out splitingAxisChosen, ref leftChildBox, ref rightChildBox, out leftNodes, out rightNodes))
                    {
                        if ((leftNodes.Size > 0) && (rightNodes.Size > 0))
                        {
                            SplitNode(nodeToSplit, splitingAxisChosen, leftChildBox, rightChildBox, leftNodes, rightNodes);
                            // Stack<T> is not safe for concurrent pushes, so the iterations
                            // serialize their pushes on the stack itself.
                            lock (nextNodes)
                            {
                                nextNodes.Push(nodeToSplit.m_child1);
                                nextNodes.Push(nodeToSplit.m_child2);
                            }
                        }
                    }
                }
                );
            }
        }

        private void SplitNode(IwBVHTreeNode parentNode, int splitAxis, IwExtent3d childBox1, IwExtent3d childBox2, IwTArray<IwBVHObject> leftNodes, IwTArray<IwBVHObject> rightNodes)
        {
            IwBVHTreeNode newLeftNode = new IwBVHTreeNode();
            IwBVHTreeNode newRightNode = new IwBVHTreeNode();
            parentNode.m_child1 = newLeftNode;
            newLeftNode.m_parent = parentNode;
            newLeftNode.m_tree = parentNode.m_tree;
            newLeftNode.m_bBox = childBox1;
            newLeftNode.m_bBox.ComputeSphereBound(out newLeftNode.m_center, out newLeftNode.m_radius);

            parentNode.m_child2 = newRightNode;
            newRightNode.m_parent = parentNode;
            newRightNode.m_tree = parentNode.m_tree;
            newRightNode.m_bBox = childBox2;
            newRightNode.m_bBox.ComputeSphereBound(out newRightNode.m_center, out newRightNode.m_radius);
            // The parent gives up its objects to the children. Inner nodes hold none, which keeps
            // each object in exactly one leaf.
            parentNode.m_objectsInNode.Dispose();
            parentNode.m_objectsInNode = null;

            newLeftNode.m_objectsInNode = leftNodes;
            newRightNode.m_objectsInNode = rightNodes;

            IwVector3d childDiagVector1 = newLeftNode.m_bBox.DiagonalVector;
            IwVector3d childDiagVector2 = newRightNode.m_bBox.DiagonalVector;

            if ((childDiagVector1.x < 0) || (childDiagVector2.x < 0))
            {
                IwAssert.Fails();
            }

            // Records the axis of greatest separation between the child centres.
            // m_firstNodeToTraverse is 0 when child2 lies on the positive side of child1 along
            // that axis, otherwise 1. For example, a difference of (1,-5,2) gives axis 1 and first
            // node 1. On ties x wins, and z wins over y.
            IwVector3d c2MinusC1 = newRightNode.m_center - newLeftNode.m_center;
            if ((Math.Abs(c2MinusC1.x) >= Math.Abs(c2MinusC1.y)) && (Math.Abs(c2MinusC1.x) >= Math.Abs(c2MinusC1.z)))
            {
                parentNode.m_maxDiffAxis = 0;
                parentNode.m_firstNodeToTraverse = 0;
                if (c2MinusC1.x < 0)
                {
                    parentNode.m_firstNodeToTraverse = 1;
                }
            }
            else if ((Math.Abs(c2MinusC1.y) > Math.Abs(c2MinusC1.z)))    // must be Y
            {
                parentNode.m_maxDiffAxis = 1;
                parentNode.m_firstNodeToTraverse = 0;
                if (c2MinusC1.y < 0)
                {
                    parentNode.m_firstNodeToTraverse = 1;
                }
            }
            else
            {
                parentNode.m_maxDiffAxis = 2;
                parentNode.m_firstNodeToTraverse = 0;
                if (c2MinusC1.z < 0)
                {
                    parentNode.m_firstNodeToTraverse = 1;
                }
            }
        }

        ///<summary>
        /// Collects all the objects in the current spatial tree bounded by the supplied box.
        ///</summary>
        public void GetObjectsInBox(IwExtent3d crBBox, IwTArray<IwBVHObject> objectsInBox)
        {
            GetObjectListInBox(crBBox, objectsInBox);
        }

        ///<summary>
        /// Collects all the objects in the current spatial tree bounded by the supplied box.
        ///</summary>
        public void GetObjectListInBox(IwExtent3d crBBox, IwTArray<IwBVHObject> objectsInBox)
        {
            // The output array is cleared first. Result order follows the stack traversal, not
            // position.
            objectsInBox.ReSet();
            Stack<IwBVHTreeNode> nextNodes = new Stack<IwBVHTreeNode>();
            nextNodes.Push(StartTraversalNode);
            while (nextNodes.Count > 0)
            {
                IwBVHTreeNode node = nextNodes.Pop();
                // A disjoint node box prunes its whole subtree, because child and object boxes lie
                // inside the node box.
                if (!node.m_bBox.AreDisjoint(crBBox))
                {
                    IwTArray<IwBVHObject> objList = node.m_objectsInNode;
                    if (objList != null)
                    {
                        int sz = objList.Size;
                        IwBVHObject[] objectListArray = objList.DataArray;
                        for (int i = 0; i < sz; i++)
                        {
                            IwBVHObject spatialChild = objectListArray[i];
                            if (!spatialChild.m_bBox.AreDisjoint(crBBox))
                            {
                                objectsInBox.Add(spatialChild);
                            }
                        }
                    }

                    if (node.m_child1 != null)
                    {
                        nextNodes.Push(node.m_child1);
                        nextNodes.Push(node.m_child2);
                    }
                }
            }
        }

        ///<summary>
        ///Get the leftmost leaf node in the tree.  Use this in conjunction
        ///with GetNextLeafNode to iterate forward through the leaf nodes.
        ///Note:  do not assume that the nodes are in any geometric or numeric sorting.
        ///</summary>
        public IwBVHTreeNode GetFirstLeafNode()
        {
            if (m_topNode == null)
            {
                return null;
            }
            IwBVHTreeNode currNode = m_topNode;
            while (currNode.m_child1 != null)
            {
                currNode = currNode.m_child1;
            }
            return currNode;
        }

        ///<summary>
        ///Get the next leftmost leaf node in the tree.
        ///Note:  do not assume that the nodes are in any geometric or numeric sorting.
        ///</summary>
        public IwBVHTreeNode GetNextLeafNode(IwBVHTreeNode pCurrentLeafNode)
        {
            if (pCurrentLeafNode == null)
            {
                return null;
            }

            IwBVHTreeNode nextNode = null;
            IwBVHTreeNode currNode = pCurrentLeafNode;
            // Climbs until the current node is a child1. Its sibling child2 then roots the next
            // subtree to visit.
            while (currNode.m_parent != null)
            {
                IwBVHTreeNode parentNode = currNode.m_parent;
                if (parentNode.m_child1 == currNode)
                {
                    currNode = parentNode.m_child2;
                    break;
                }
                else
                {
                    currNode = parentNode;
                }
            }

            // Reaching the root means the leaf was the last one, or the tree is a single leaf, so
            // iteration ends with null.
            if (currNode.m_parent == null)
            {
                return null;
            }
            nextNode = currNode;

            // Descends to the leftmost leaf of the sibling subtree. This matches the child1-first
            // order of GetFirstLeafNode.
            while (nextNode.m_child1 != null)
            {
                nextNode = nextNode.m_child1;
            }

            return nextNode;
        }

        public void Draw()
        {
            IwBVHTreeNode leafNode = GetFirstLeafNode();
            while (leafNode != null)
            {
                // Switches colour for each leaf, so neighbouring leaf boxes are drawn in different
                // colours.
                Gfx.ChangeCurrentColor();
                IwExtent3d box = leafNode.m_bBox;
                box.ExpandRelative(-0.03);
                box.Draw();
                leafNode = GetNextLeafNode(leafNode);
            }
        }
    }
}
