/*
 * Stores objects by their 3D boxes in a binary tree of overlapping box nodes and answers
 * box-overlap queries against it. Each insert finds the deepest node whose box fully contains the
 * object's box and appends the object to that node's circular object list. A leaf is then split in
 * two along its longest axis once it holds enough objects and is not too small relative to the
 * root. An object that does not fit inside the root causes a larger root to be built and every
 * stored object to be reinserted. Queries walk the tree with an explicit stack, pruning nodes
 * whose boxes are disjoint from the query box, while GetFirstLeafNode and GetNextLeafNode step
 * through leaves using parent links.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.Core
{
    // This is a hierarchal tree structure defined by treenodes that are defined by 
    // 3D bounding box.
    // This tree is not meant to be general purpose, but is intended to efficiently solve 
    // problems associated with graphics representation - trimming, solid modelling, point
    // cloud processing, etc...
    public class IwTree<TYPE> : IDisposable
    {

        #region Tree Setup/Initialization

        /// <summary>
        /// Set once by Dispose(bool), so the nodes are disposed through this tree at most once.
        /// </summary>
        protected bool disposed = false;
        /// <summary>
        /// A leaf holding fewer objects than this never splits; with 10, the tenth object placed in
        /// a leaf is the first that can trigger a split.
        /// </summary>
        private int m_nMaxElementsPerNode = 10;
        /// <summary>
        /// Limits depth: a node splits only while the root diagonal is no more than the node
        /// diagonal times this ratio. With 100 and a root diagonal of 1000, nodes with a diagonal
        /// under 10 stop splitting.
        /// </summary>
        private double m_dMinSizeRatio = 100.0;
        /// <summary>
        /// Fraction of the parent's longest side cut from each child's far end. With 0.4545 and a
        /// side of 0..100, child1 spans 0..54.55 and child2 spans 45.45..100, so the children
        /// overlap across the middle 9.1.
        /// </summary>
        private double m_dNodeReduction = 0.4545;
        private IwTreeNode<TYPE> m_pTopNode = null;
        /// <summary>
        /// Optional start node for box queries; null means queries begin at the top node.
        /// </summary>
        private IwTreeNode<TYPE> m_pStartTraversalNode = null;
        private object m_pOwner;

        /// <summary>
        /// Per-thread buffer reused by GetObjectsInBox and shared by every tree of the same TYPE on
        /// that thread. A ThreadStatic initializer would not run for each thread, so the buffer is
        /// created lazily when it is null.
        /// </summary>
        [ThreadStatic]
        private static IwTArray<IwBoxedNode<TYPE>> s_aBoxedNodes;
        [ThreadStatic]
        private static IwTArray<object> s_aTraversalNodes;

        /// <summary>
        /// Records the owner only; the top node stays null, so TopNode must be assigned before
        /// inserting or querying.
        /// </summary>
        public IwTree(object pOwner)
        {
            m_pOwner = pOwner;
        }

        /// <summary>
        /// The root box is the point grown by dPointSize, and pObj is then inserted with that same
        /// box.
        /// </summary>
        public IwTree(IwVector3d crPoint, double dPointSize, TYPE pObj)
        {
            IwTreeNode<TYPE> pNewNode = new IwTreeNode<TYPE>();
            pNewNode.m_eAuxDataType = IwAuxDataType.ObjectList;
            pNewNode.m_pTree = this;
            pNewNode.m_pChild1 = pNewNode.m_pChild2 = null;
            pNewNode.m_pParent = null;
            pNewNode.m_sBBox.Init();
            pNewNode.m_sBBox.AddPoint3d(crPoint);
            pNewNode.m_sBBox.ExpandAbsolute(dPointSize);
            m_pTopNode = pNewNode;
            AddToSpatialTree(pNewNode.m_sBBox, pObj);
        }

        /// <summary>
        /// Creates an empty tree whose root covers crSpatialBox; a later insert outside that box
        /// rebuilds the tree around a larger root.
        /// </summary>
        public IwTree(IwExtent3d crSpatialBox)
        {
            IwTreeNode<TYPE> pRootNode = new IwTreeNode<TYPE>();
            m_pTopNode = pRootNode;
            pRootNode.m_eAuxDataType = IwAuxDataType.ObjectList;
            pRootNode.m_pTree = this;
            pRootNode.m_sBBox = crSpatialBox;
            m_pTopNode = pRootNode;
        }


        /// <summary>
        /// The setter replaces the root without touching parent links or the objects already
        /// stored.
        /// </summary>
        public IwTreeNode<TYPE> TopNode
        {
            set
            {
                m_pTopNode = value;
            }
            get
            {
                return m_pTopNode;
            }
        }

        /// <summary>
        /// Write-only tuning value; a change affects only split decisions made afterwards and does
        /// not restructure existing nodes.
        /// </summary>
        public int MaxElementsPerNode
        {
            set
            {
                m_nMaxElementsPerNode = value;
            }
        }

        public double MinSizeRatio
        {
            set
            {
                m_dMinSizeRatio = value;
            }
        }

        public double NodeReduction
        {
            set
            {
                m_dNodeReduction = value;
            }
        }

        /// <summary>
        /// Falls back to the top node, so queries always have a start. After a subnode is set,
        /// GetObjectListInBox never sees objects stored in that node's ancestors or in nodes
        /// outside its subtree.
        /// </summary>
        public IwTreeNode<TYPE> StartTraversalNode
        {
            set
            {
                m_pStartTraversalNode = value;
            }
            get
            {
                if (m_pStartTraversalNode != null)
                    return (m_pStartTraversalNode);
                return (m_pTopNode);
            }
        }

        /// <summary>
        /// When disposing is true, disposes every node reachable from TopNode. The flag makes
        /// repeated calls do nothing, and false only marks the tree as disposed.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    foreach (IwTreeNode<TYPE> cTreeNode in GetAllTreeNodes())
                        cTreeNode.Dispose();
                }
                this.disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);

            System.GC.SuppressFinalize(this);
        }

        public object Owner
        {
            get
            {
                return m_pOwner;
            }
        }

        #endregion

        #region Fundamental Calls

        /// <summary>
        /// Depth-first walk that resets rNodes and then adds every node. Only m_pChild1 is tested
        /// because a split always sets both children. child2 is pushed last, so its subtree is
        /// visited before child1's. TopNode must be non-null.
        /// </summary>
        public void GetAllTreeNodes(IwTArray<IwTreeNode<TYPE>> rNodes)
        {
            rNodes.ReSet();
            Stack<IwTreeNode<TYPE>> stack = new Stack<IwTreeNode<TYPE>>();
            stack.Push(this.TopNode);

            while (stack.Count > 0)
            {
                // Pop off a current item.
                IwTreeNode<TYPE> cur = stack.Pop();
                rNodes.Add(cur);

                if (cur.m_pChild1 != null)
                {
                    stack.Push(cur.m_pChild1);
                    stack.Push(cur.m_pChild2);
                }
            }
        }

        /// <summary>
        /// Same walk as the overload above, returned as an ArrayList; Dispose, GetObjectList and
        /// removeObject all rely on it.
        /// </summary>
        public ArrayList GetAllTreeNodes()
        {
            ArrayList aNodes = new ArrayList();
            Stack<IwTreeNode<TYPE>> stack = new Stack<IwTreeNode<TYPE>>();
            stack.Push(this.TopNode);

            while (stack.Count > 0)
            {
                // Pop off a current item.
                IwTreeNode<TYPE> cur = stack.Pop();
                int index = aNodes.Add(cur);

                if (cur.m_pChild1 != null)
                {
                    stack.Push(cur.m_pChild1);
                    stack.Push(cur.m_pChild2);
                }
            }

            return aNodes;
        }

        /// <summary>
        /// Gathers the stored list items themselves, not copies, from every node. Each node's ring
        /// is walked from its head until the walk returns to the head, and nodes with a null head
        /// are skipped.
        /// </summary>
        public ArrayList GetObjectList()
        {
            ArrayList aObjList = new ArrayList();
            foreach (IwTreeNode<TYPE> pTreeNode in GetAllTreeNodes())
            {
                IwAssert.IsTrue(pTreeNode.m_eAuxDataType == IwAuxDataType.ObjectList);

                IwListNode pIniNode = pTreeNode.ListHead;
                IwListNode pNode = pIniNode;
                if (pIniNode == null)
                    continue;
                do
                {
                    // Adds the list node itself; callers cast each entry to IwBoxedNode<TYPE>.
                    int index = aObjList.Add(pIniNode);
                    pIniNode = pIniNode.NextListNode;

                } while (pIniNode != pNode);
            }

            return aObjList;
        }

        /// <summary>
        /// Tests only the root box, not the objects: true means the query box can reach the tree's
        /// volume, not that any object overlaps it.
        /// </summary>
        public bool IntersectsBox(IwExtent3d cr3DBox)
        {
            if (m_pTopNode.m_sBBox.AreDisjoint(cr3DBox))
                return (false);
            return (true);
        }

        /// <summary>
        /// Each object here queries otherTree with its own box, and action runs for every returned
        /// candidate that passes predicate. The result is true if action ran at least once.
        /// Candidates are objects whose boxes are not disjoint from this object's box.
        /// </summary>
        public bool Intersect(IwTree<TYPE> otherTree,
                                    Func<TYPE, TYPE, bool> predicate,
                                    Action<TYPE, TYPE> action)
        {
            bool result = false;
            foreach (IwBoxedNode<TYPE> thisBoxedNode in GetObjectList())
            {
                TYPE thisObj = thisBoxedNode.m_pObject;
                // A fresh array on each pass receives a copy out of the shared per-thread buffer,
                // so predicate or action can run further box queries without altering these
                // candidates.
                IwTArray<TYPE> objsInBox = new IwTArray<TYPE>();
                otherTree.GetObjectsInBox(thisBoxedNode.m_sBBox, objsInBox);

                foreach (TYPE otherObj in objsInBox)
                {
                    if (predicate(thisObj, otherObj))
                    {
                        action(thisObj, otherObj);
                        result = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Descends while one child fully contains crBox, trying child1 first, and returns the
        /// deepest such node. For a parent spanning x 0..100, a box at 50..52 fits both children
        /// and goes to child1, while a box at 40..60 fits neither and stays in the parent. The
        /// start hint is used only if it contains crBox; otherwise the search starts at the root.
        /// </summary>
        public IwTreeNode<TYPE> FindNode(IwExtent3d crBox, IwTreeNode<TYPE> startSearchNode = null)
        {
            IwTreeNode<TYPE> pNode = m_pTopNode;

            if (startSearchNode != null)
            {
                if (crBox.IsContainedBy(startSearchNode.m_sBBox))
                {
                    pNode = startSearchNode;
                }
            }

            while (true)
            {
                if (pNode.m_pChild1 == null)
                    return (pNode);
                if (crBox.IsContainedBy(pNode.m_pChild1.m_sBBox))
                    pNode = pNode.m_pChild1;
                else if (crBox.IsContainedBy(pNode.m_pChild2.m_sBBox))
                    pNode = pNode.m_pChild2;
                else
                    break;
            }
            return (pNode);
        }

        #endregion

        #region Add To Tree

        /// <summary>
        /// Same placement and split as the overload without a hint, but the search starts from
        /// lastNode and the receiving node is passed back through it. Consecutive inserts near each
        /// other can therefore skip the descent from the root.
        /// </summary>
        public void AddToSpatialTree(IwExtent3d crObjectExtent, TYPE pObject, IwNodeGeometryType geomType, ref IwTreeNode<TYPE> lastNode)
        {
            IwTreeNode<TYPE> topNode = m_pTopNode;

            if (!crObjectExtent.IsContainedBy(topNode.m_sBBox))
            {
                IwExtent3d rNewExtent = crObjectExtent;

                // The objects and boxes are copied into parallel lists before the root is
                // replaced, because GetObjectList reads whatever tree m_pTopNode currently points
                // to.
                ArrayList aInitialObjTree = GetObjectList();
                List<TYPE> pObjList = new List<TYPE>();
                List<IwExtent3d> pBoxList = new List<IwExtent3d>();
                foreach (IwBoxedNode<TYPE> pBoxedNode in aInitialObjTree)
                {
                    pObjList.Add(pBoxedNode.m_pObject);
                    pBoxList.Add(pBoxedNode.m_sBBox);

                    rNewExtent.Union(pBoxedNode.m_sBBox, ref rNewExtent);
                }

                // The diagonal is taken before growth: a union spanning 0..10 on each axis becomes
                // roughly -5..15, twice as wide about the same center, leaving a margin around all
                // current objects.
                IwVector3d vBoxDiag = rNewExtent.DiagonalVector;
                double dExpansion = 1e-24 * vBoxDiag.MaxDimension;
                rNewExtent.ExpandAbsolute(dExpansion);
                rNewExtent.AddPoint3d(rNewExtent.Max + 0.5 * vBoxDiag);
                rNewExtent.AddPoint3d(rNewExtent.Min - 0.5 * vBoxDiag);

                // Clean node to allocate all of the children
                IwTreeNode<TYPE> pRootNode = new IwTreeNode<TYPE>();
                m_pTopNode = pRootNode;
                pRootNode.m_eAuxDataType = IwAuxDataType.ObjectList;
                pRootNode.m_sBBox = rNewExtent;

                // The hint belongs to the discarded tree; FindNode would otherwise descend into
                // nodes the new root cannot reach.
                lastNode = null;
                // Only the previously stored objects are reinserted here; the new object is placed
                // by the code below.
                for (int i = 0; i < pObjList.Count; ++i)
                    AddToSpatialTree(pBoxList[i], pObjList[i], geomType);
            }

            IwTreeNode<TYPE> pNode = this.FindNode(crObjectExtent, lastNode);
            // Passing the receiving node back lets the caller feed it into the next insert.
            lastNode = pNode;

            IwBoxedNode<TYPE> boxedObject = new IwBoxedNode<TYPE>();
            boxedObject.m_sBBox = crObjectExtent;
            boxedObject.m_pObject = pObject;
            pNode.AddObjectListItem(boxedObject);

            int nNodePts = pNode.ListCount;

            bool bContinueSplitting = true;
            // No split if the node already has children (the object straddles them) or holds fewer
            // than the maximum; otherwise the size-ratio test decides, as in doSplit.
            if ((pNode.m_pChild1 != null) || (nNodePts < m_nMaxElementsPerNode))
            {
                bContinueSplitting = false;
            }
            else
            {
                double dTopNodeLength = m_pTopNode.m_sBBox.Max.DistanceBetween(m_pTopNode.m_sBBox.Min);
                double dCurrentNodeLength = pNode.m_sBBox.Max.DistanceBetween(pNode.m_sBBox.Min);
                if (dTopNodeLength > dCurrentNodeLength * m_dMinSizeRatio)
                {
                    bContinueSplitting = false;
                }
                else
                {
                    bContinueSplitting = true;
                }
            }

            if (bContinueSplitting)
            {
                IwExtent3d newExt = pNode.m_sBBox;
                IwTreeNode<TYPE> pNode1 = new IwTreeNode<TYPE>();
                IwTreeNode<TYPE> pNode2 = new IwTreeNode<TYPE>();

                pNode.m_pChild1 = pNode1;
                pNode1.m_pParent = pNode;
                pNode1.m_pTree = pNode.m_pTree;
                pNode1.m_eAuxDataType = IwAuxDataType.ObjectList;
                pNode1.m_pTree = pNode.m_pTree;

                pNode.m_pChild2 = pNode2;
                pNode2.m_pParent = pNode;
                pNode2.m_pTree = pNode.m_pTree;
                pNode2.m_eAuxDataType = IwAuxDataType.ObjectList;
                pNode2.m_pTree = pNode.m_pTree;

                // Analyze the extent box and shrink it in the middle by a parameter
                IwVector3d vec = newExt.Max - newExt.Min;
                // Same longest-axis cut as splitTreeNode; see that method for the worked numbers.
                IwVector3d box1Max = newExt.Min, box2Min = newExt.Max;
                if ((vec.x >= vec.y) && (vec.x >= vec.z))
                {
                    box2Min.x -= vec.x * m_dNodeReduction;
                    box1Max.x += vec.x * m_dNodeReduction;
                }
                else if ((vec.y >= vec.x) && (vec.y >= vec.z))
                {
                    box2Min.y -= vec.y * m_dNodeReduction;
                    box1Max.y += vec.y * m_dNodeReduction;
                }
                else
                {
                    box2Min.z -= vec.z * m_dNodeReduction;
                    box1Max.z += vec.z * m_dNodeReduction;
                }
                pNode1.m_sBBox.SetMinMax(newExt.Min, box2Min);
                pNode2.m_sBBox.SetMinMax(box1Max, newExt.Max);

                // The ring's head is captured before ClearList so the former items can still be
                // walked and redistributed.
                IwListNode pIniNode = pNode.ListHead;
                IwListNode pNodeEnd = pIniNode;

                pNode.ClearList();

                if (pIniNode != null)
                {
                    do
                    {
                        IwBoxedNode<TYPE> pIniBoxedNode = (IwBoxedNode<TYPE>)pIniNode;
                        // The next link is read before the item is re-added, since adding it to
                        // another list may relink it.
                        pIniNode = pIniNode.NextListNode;
                        // Every item was contained by pNode, so the search starting at pNode moves
                        // it into a child that contains it or keeps it in pNode.
                        IwTreeNode<TYPE> pSearchNode = this.FindNode(pIniBoxedNode.m_sBBox, pNode);
                        pSearchNode.AddObjectListItem(pIniBoxedNode);
                    } while (pIniNode != pNodeEnd);
                }
            }
        }

        /// <summary>
        /// Same algorithm as the hinted overload, but each placement searches from the root.
        /// </summary>
        public void AddToSpatialTree(IwExtent3d crObjectExtent, TYPE pObject, IwNodeGeometryType geomType)
        {
            IwTreeNode<TYPE> topNode = m_pTopNode;

            if (!crObjectExtent.IsContainedBy(topNode.m_sBBox))
            {
                IwExtent3d rNewExtent = crObjectExtent;

                ArrayList aInitialObjTree = GetObjectList();
                List<TYPE> pObjList = new List<TYPE>();
                List<IwExtent3d> pBoxList = new List<IwExtent3d>();
                foreach (IwBoxedNode<TYPE> pBoxedNode in aInitialObjTree)
                {
                    pObjList.Add(pBoxedNode.m_pObject);
                    pBoxList.Add(pBoxedNode.m_sBBox);

                    rNewExtent.Union(pBoxedNode.m_sBBox, ref rNewExtent);
                }

                IwVector3d vBoxDiag = rNewExtent.DiagonalVector;
                double dExpansion = 1e-24 * vBoxDiag.MaxDimension;
                rNewExtent.ExpandAbsolute(dExpansion);
                rNewExtent.AddPoint3d(rNewExtent.Max + 0.5 * vBoxDiag);
                rNewExtent.AddPoint3d(rNewExtent.Min - 0.5 * vBoxDiag);

                // Clean node to allocate all of the children
                IwTreeNode<TYPE> pRootNode = new IwTreeNode<TYPE>();
                m_pTopNode = pRootNode;
                pRootNode.m_eAuxDataType = IwAuxDataType.ObjectList;
                pRootNode.m_sBBox = rNewExtent;

                // Reinsertion can split the new root again, so the rebuilt tree is shaped by the
                // current tuning values.
                for (int i = 0; i < pObjList.Count; ++i)
                    AddToSpatialTree(pBoxList[i], pObjList[i], geomType);
            }

            IwTreeNode<TYPE> pNode = this.FindNode(crObjectExtent, null);

            IwBoxedNode<TYPE> boxedObject = new IwBoxedNode<TYPE>();
            boxedObject.m_sBBox = crObjectExtent;
            boxedObject.m_pObject = pObject;
            pNode.AddObjectListItem(boxedObject);

            int nNodePts = pNode.ListCount;

            bool bContinueSplitting = true;
            if ((pNode.m_pChild1 != null) || (nNodePts < m_nMaxElementsPerNode))
            {
                bContinueSplitting = false;
            }
            else
            {
                double dTopNodeLength = m_pTopNode.m_sBBox.Max.DistanceBetween(m_pTopNode.m_sBBox.Min);
                double dCurrentNodeLength = pNode.m_sBBox.Max.DistanceBetween(pNode.m_sBBox.Min);
                if (dTopNodeLength > dCurrentNodeLength * m_dMinSizeRatio)
                {
                    bContinueSplitting = false;
                }
                else
                {
                    bContinueSplitting = true;
                }
            }

            if (bContinueSplitting)
            {
                IwExtent3d newExt = pNode.m_sBBox;
                IwTreeNode<TYPE> pNode1 = new IwTreeNode<TYPE>();
                IwTreeNode<TYPE> pNode2 = new IwTreeNode<TYPE>();

                pNode.m_pChild1 = pNode1;
                pNode1.m_pParent = pNode;
                pNode1.m_pTree = pNode.m_pTree;
                pNode1.m_eAuxDataType = IwAuxDataType.ObjectList;
                pNode1.m_pTree = pNode.m_pTree;

                pNode.m_pChild2 = pNode2;
                pNode2.m_pParent = pNode;
                pNode2.m_pTree = pNode.m_pTree;
                pNode2.m_eAuxDataType = IwAuxDataType.ObjectList;
                pNode2.m_pTree = pNode.m_pTree;

                // Analyze the extent box and shrink it in the middle by a parameter
                IwVector3d vec = newExt.Max - newExt.Min;
                IwVector3d box1Max = newExt.Min, box2Min = newExt.Max;
                if ((vec.x >= vec.y) && (vec.x >= vec.z))
                {
                    box2Min.x -= vec.x * m_dNodeReduction;
                    box1Max.x += vec.x * m_dNodeReduction;
                }
                else if ((vec.y >= vec.x) && (vec.y >= vec.z))
                {
                    box2Min.y -= vec.y * m_dNodeReduction;
                    box1Max.y += vec.y * m_dNodeReduction;
                }
                else
                {
                    box2Min.z -= vec.z * m_dNodeReduction;
                    box1Max.z += vec.z * m_dNodeReduction;
                }
                pNode1.m_sBBox.SetMinMax(newExt.Min, box2Min);
                pNode2.m_sBBox.SetMinMax(box1Max, newExt.Max);

                IwListNode pIniNode = pNode.ListHead;
                IwListNode pNodeEnd = pIniNode;

                pNode.ClearList();

                if (pIniNode != null)
                {
                    do
                    {
                        IwBoxedNode<TYPE> pIniBoxedNode = (IwBoxedNode<TYPE>)pIniNode;
                        pIniNode = pIniNode.NextListNode;
                        IwTreeNode<TYPE> pSearchNode = this.FindNode(pIniBoxedNode.m_sBBox, pNode);
                        pSearchNode.AddObjectListItem(pIniBoxedNode);
                    } while (pIniNode != pNodeEnd);
                }
            }
        }

        #region Methods for optimized instantiation

        /// <summary>
        /// Removes the object wherever it is stored and inserts it again with the new box, which
        /// may rebuild the root if the box leaves it.
        /// </summary>
        public void UpdateObject(TYPE pObject, IwExtent3d crNewExtent)
        {
            removeObject(pObject);
            AddToSpatialTree(crNewExtent, pObject);
        }

        /// <summary>
        /// Scans every node, comparing stored objects with Equals; a null stored reference throws
        /// NullReferenceException. At most the first match per node is removed, and the break stops
        /// iterating that node's list once it has changed.
        /// </summary>
        private void removeObject(TYPE objToRemove)
        {
            foreach (IwTreeNode<TYPE> node in GetAllTreeNodes())
            {
                foreach (IwBoxedNode<TYPE> boxedObj in node.GetObjectList())
                {
                    if (boxedObj.m_pObject.Equals(objToRemove))
                    {
                        node.Remove(boxedObj);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Main insert: grow the root if needed, place the object at the deepest node containing
        /// its box, record that node as the list owner, then split only that node if doSplit
        /// allows.
        /// </summary>
        public void AddToSpatialTree(IwExtent3d crObjectExtent, TYPE pObject)
        {
            // special case if new object is not contained in the tree
            IwTreeNode<TYPE> topNode = m_pTopNode;
            if (!crObjectExtent.IsContainedBy(topNode.m_sBBox))
            {
                // Replaces the whole tree, so the search below runs against the new root.
                AddCrossBoundingObject(crObjectExtent);
            }

            IwTreeNode<TYPE> pNode = this.FindNode(crObjectExtent, null);

            IwBoxedNode<TYPE> boxedObject = new IwBoxedNode<TYPE>();
            boxedObject.m_sBBox = crObjectExtent;
            boxedObject.m_pObject = pObject;
            boxedObject.ListOwner = pNode;
            pNode.AddObjectListItem(boxedObject);

            if (doSplit(pNode))
                splitTreeNode(pNode);
        }

        /// <summary>
        /// Builds the new root box from the union of the new extent and every stored object's box,
        /// then doubles it about its center. For example, 0..10 becomes about -5..15.
        /// </summary>
        private void AddCrossBoundingObject(IwExtent3d crObjectExtent)
        {
            IwExtent3d rNewExtent = crObjectExtent;

            // union the extents of the contained tree objects to get 
            // initial extent for the new top node of spatial tree
            foreach (IwBoxedNode<TYPE> obj in GetObjectList())
            {
                rNewExtent.Union(obj.m_sBBox, ref rNewExtent);
            }

            // expand slightly the new top node of the spatial tree
            IwVector3d vBoxDiag = rNewExtent.DiagonalVector;
            double dExpansion = 1e-24 * vBoxDiag.MaxDimension;
            rNewExtent.ExpandAbsolute(dExpansion);
            rNewExtent.AddPoint3d(rNewExtent.Max + 0.5 * vBoxDiag);
            rNewExtent.AddPoint3d(rNewExtent.Min - 0.5 * vBoxDiag);

            // Clean node to allocate all of the children
            rebuildTreeStructure(rNewExtent);
        }

        /// <summary>
        /// GetObjectList must run before m_pTopNode is replaced, or it would read the empty new
        /// root. Stored objects keep their boxes but get new boxed nodes through AddToSpatialTree,
        /// which may split nodes again.
        /// </summary>
        private void rebuildTreeStructure(IwExtent3d rNewExtent)
        {
            ArrayList objTree = GetObjectList();

            // Clean node to allocate all of the children
            IwTreeNode<TYPE> pRootNode = new IwTreeNode<TYPE>();
            m_pTopNode = pRootNode;
            pRootNode.m_eAuxDataType = IwAuxDataType.ObjectList;
            pRootNode.m_sBBox = rNewExtent;

            foreach (IwBoxedNode<TYPE> obj in objTree)
                AddToSpatialTree(obj.m_sBBox, obj.m_pObject);
        }

        /// <summary>
        /// Turns a leaf into a parent of two overlapping children, then moves each of its items
        /// into a child that fully contains it. Items spanning the overlap's edges stay in pNode.
        /// Children are leaves, so redistribution goes at most one level down, and a child holding
        /// many items splits only when a later insert reaches it.
        /// </summary>
        private void splitTreeNode(IwTreeNode<TYPE> pNode)
        {
            IwExtent3d pExtent = pNode.m_sBBox;
            IwTreeNode<TYPE> pNode1 = new IwTreeNode<TYPE>();
            IwTreeNode<TYPE> pNode2 = new IwTreeNode<TYPE>();

            pNode.m_pChild1 = pNode1;
            pNode1.m_pParent = pNode;
            pNode1.m_pTree = pNode.m_pTree;
            pNode1.m_eAuxDataType = IwAuxDataType.ObjectList;
            pNode1.m_pTree = pNode.m_pTree;

            pNode.m_pChild2 = pNode2;
            pNode2.m_pParent = pNode;
            pNode2.m_pTree = pNode.m_pTree;
            pNode2.m_eAuxDataType = IwAuxDataType.ObjectList;
            pNode2.m_pTree = pNode.m_pTree;

            // Analyze the extent box and shrink it in the middle by a parameter
            IwVector3d vec = pExtent.Max - pExtent.Min;
            IwVector3d box1Max = pExtent.Min;
            IwVector3d box2Min = pExtent.Max;
            // On ties x wins over y, and y over z, so a cube is cut along x.
            if ((vec.x >= vec.y) && (vec.x >= vec.z))
            {
                box2Min.x -= vec.x * m_dNodeReduction;
                box1Max.x += vec.x * m_dNodeReduction;
            }
            else if ((vec.y >= vec.x) && (vec.y >= vec.z))
            {
                box2Min.y -= vec.y * m_dNodeReduction;
                box1Max.y += vec.y * m_dNodeReduction;
            }
            else
            {
                box2Min.z -= vec.z * m_dNodeReduction;
                box1Max.z += vec.z * m_dNodeReduction;
            }
            pNode1.m_sBBox.SetMinMax(pExtent.Min, box2Min);
            pNode2.m_sBBox.SetMinMax(box1Max, pExtent.Max);

            // The ring is captured before ClearList, and each next link is read before its item is
            // re-added elsewhere.
            IwListNode pIniNode = pNode.ListHead;
            IwListNode pNodeEnd = pIniNode;
            pNode.ClearList();

            if (pIniNode != null)
            {
                do
                {
                    IwBoxedNode<TYPE> pIniBoxedNode = (IwBoxedNode<TYPE>)pIniNode;
                    pIniNode = pIniNode.NextListNode;
                    IwTreeNode<TYPE> pSearchNode = this.FindNode(pIniBoxedNode.m_sBBox, pNode);
                    pSearchNode.AddObjectListItem(pIniBoxedNode);
                } while (pIniNode != pNodeEnd);
            }
        }

        /// <summary>
        /// Example: a node holding 10 items with a root diagonal of 1000 splits if its own diagonal
        /// is 20 (1000 ≤ 2000) but not if it is 5 (1000 &gt; 500).
        /// </summary>
        private bool doSplit(IwTreeNode<TYPE> pNode)
        {
            int nNodePts = pNode.ListCount;

            bool result;
            if ((pNode.m_pChild1 != null) || (nNodePts < m_nMaxElementsPerNode))
            {
                result = false;
            }
            else
            {
                double dTopNodeLength = m_pTopNode.m_sBBox.Max.DistanceBetween(m_pTopNode.m_sBBox.Min);
                double dCurrentNodeLength = pNode.m_sBBox.Max.DistanceBetween(pNode.m_sBBox.Min);
                if (dTopNodeLength > dCurrentNodeLength * m_dMinSizeRatio)
                {
                    result = false;
                }
                else
                {
                    result = true;
                }
            }

            return result;
        }

        #endregion Methods for optimized instantiation

        #endregion

        #region Extracting Data From Tree

        /// <summary>
        /// Fills the shared per-thread buffer and copies the objects out. The buffer is overwritten
        /// by the next query on the same thread, so results must be taken before querying again.
        /// </summary>
        public void GetObjectsInBox(IwExtent3d crBBox, IwTArray<TYPE> objectsInBox)
        {
            if (s_aBoxedNodes == null)
                s_aBoxedNodes = new IwTArray<IwBoxedNode<TYPE>>();
            GetObjectListInBox(crBBox, s_aBoxedNodes);

            // objectsInBox is sized to the match count and filled by index.
            objectsInBox.SetSize(s_aBoxedNodes.Size);
            for (int nObj = 0; nObj < s_aBoxedNodes.Size; nObj++)
            {
                IwBoxedNode<TYPE> objNode = s_aBoxedNodes[nObj];
                IwAssert.NotNull(objNode);
                objectsInBox[nObj] = objNode.m_pObject;
            }
        }

        /// <summary>
        /// Resets the output and walks from StartTraversalNode with a local stack, skipping
        /// subtrees whose node box is disjoint from crBBox. Interior nodes can hold straddling
        /// objects, so every visited node's list is tested, not only leaves. Each object box is
        /// tested separately because an overlapping node box does not imply an overlapping object.
        /// </summary>
        public void GetObjectListInBox(IwExtent3d crBBox, IwTArray<IwBoxedNode<TYPE>> objectsInBox)
        {
            objectsInBox.ReSet();
            // Traverse the tree to find elements in the bounding box. Store these elements
            // in the passed array.
            if (s_aTraversalNodes == null)
                s_aTraversalNodes = new IwTArray<object>();
            IwTArray<object> inspectNodes = new IwTArray<object>();
            inspectNodes.Add(StartTraversalNode);
            while (inspectNodes.Size > 0)
            {
                // Popping from the end makes this a depth-first walk; entries are stored as object
                // and cast back.
                IwTreeNode<TYPE> pNode = inspectNodes.LastElement as IwTreeNode<TYPE>;
                inspectNodes.RemoveLast();

                // if this node does not intersect
                if (pNode.m_sBBox.AreDisjoint(crBBox))
                    continue;

                // Cycle through all of the objects in the node and gather the objects
                // which intersect the box
                IwListNode pIniNode = pNode.ListHead;
                IwListNode pNodeEnd = pIniNode;
                if (pIniNode != null)
                {
                    do
                    {
                        IwBoxedNode<TYPE> pIniBoxedObjNode = (IwBoxedNode<TYPE>)pIniNode;
                        if (!pIniBoxedObjNode.m_sBBox.AreDisjoint(crBBox))
                        {
                            objectsInBox.Add(pIniBoxedObjNode);
                        }
                        pIniNode = pIniNode.NextListNode;
                    } while (pIniNode != pNodeEnd);
                }
                if (pNode.m_pChild1 != null)
                {
                    inspectNodes.Add(pNode.m_pChild1);
                    inspectNodes.Add(pNode.m_pChild2);
                }
            }
        }

        #endregion

        #region Iterate Through Tree

        /// <summary>
        /// Follows child1 links to the first leaf; returns null when there is no root.
        /// </summary>
        public IwTreeNode<TYPE> GetFirstLeafNode()
        {
            if (m_pTopNode == null)
                return null;
            IwTreeNode<TYPE> pNode = m_pTopNode;
            while (pNode.m_pChild1 != null)
            {
                pNode = pNode.m_pChild1;
            }
            return (pNode);
        }

        /// <summary>
        /// Climbs until arriving from a child1, steps to that parent's child2, then follows child1
        /// links down. Leaves therefore come in child1-before-child2 order. The method relies on
        /// parent links, with the root being the only node whose parent is null.
        /// </summary>
        public IwTreeNode<TYPE> GetNextLeafNode(IwTreeNode<TYPE> pCurrentLeafNode)
        {
            if (pCurrentLeafNode == null)
                return null;

            IwTreeNode<TYPE> pNode = null;

            IwTreeNode<TYPE> pSrcNode = pCurrentLeafNode;
            while (pSrcNode.m_pParent != null)
            {
                IwTreeNode<TYPE> pHigherNode = pSrcNode.m_pParent;
                if (pHigherNode.m_pChild1 == pSrcNode)
                {
                    pSrcNode = pHigherNode.m_pChild2;
                    break;
                }
                else
                    pSrcNode = pHigherNode;
            }

            // Reaching the root means the climb never came up from a child1, so the current leaf
            // was the last one; a single-node tree also ends here.
            if (pSrcNode.m_pParent == null)
                return null;

            pNode = pSrcNode;
            while (pNode.m_pChild1 != null)
            {
                pNode = pNode.m_pChild1;
            }
            return (pNode);
        }

        #endregion

        #region Debug
        /// <summary>
        /// Draws each leaf box in leaf order, calling Gfx.ChangeCurrentColor before each box.
        /// </summary>
        public void Draw()
        {
            IwTreeNode<TYPE> pTreeNode = GetFirstLeafNode();

            while (pTreeNode != null)
            {
                Gfx.ChangeCurrentColor();
                pTreeNode.m_sBBox.Draw();
                pTreeNode = GetNextLeafNode(pTreeNode);
            }
        }
        #endregion
    }
}
