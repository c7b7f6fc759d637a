using System;
using System.Collections;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Provides the bass class of an object that needs to be in a linked list
    /// data structure, by default it supports a single establishment in a list,
    /// so it may not live within more than one list at a time.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.solidsharp.core.iwlistnode", 1)]
    public class IwListNode : IwAObject
    {
        #region Properties and Methods
        /// <summary>
        /// The list object owner for this node.
        /// </summary>
        public IwListOwner ListOwner
        {
            get
            {
                return m_pListOwner;
            }
            set
            {
                m_pListOwner = value;
            }
        }
        /// <summary>
        /// The next node on the list after this node.
        /// </summary>
        public IwListNode NextListNode
        {
            get
            {
                return m_pNext;
            }
            set
            {
                m_pNext = value;
            }
        }
        /// <summary>
        /// The previous node on the list before this node.
        /// </summary>
        public IwListNode PreviousListNode
        {
            get
            {
                return m_pLast;
            }
            set
            {
                m_pLast = value;
            }
        }
        /// <summary>
        /// Initializes this object to a default starting state, this state
        /// is also used as after a destructive clean up. No daughter classes
        /// will call this method and thus should clean themselves up before
        /// completing their cleanup process.
        /// </summary>
        public override void Initialize()
        {
            // Resets links, mark and flags without unlinking from an owner, so an owner's list is
            // not updated by this.
            ListOwner = null;
            m_pNext = null;
            m_pLast = null;
            m_lMark = 0;
            m_lFlags = ListNodeBitFlags.NoBits;
            base.Initialize();
        }
        /// <summary>
        /// If set this indicates the object should be considered visible
        /// in the application.
        /// </summary>
        public bool IsVisible 
        {
            get
            {
                // Stored inverted as a hide bit, so cleared flags mean visible.
                return !TestFlag(ListNodeBitFlags.HideBitFlag);
            }
            set
            {
                SetFlag(ListNodeBitFlags.HideBitFlag, !value);
            }
            
        }
        /// <summary>
        /// This indicates if the node is on any of the symmetry planes.
        /// </summary>
        public bool IsOnAnySymmetryPlane
        {
            get
            {
                // True if any one of the X, Y or Z plane bits is set.
                return (TestFlag(ListNodeBitFlags.OnSymmetryPlaneXBitFlag) ||
                        TestFlag(ListNodeBitFlags.OnSymmetryPlaneYBitFlag) ||
                        TestFlag(ListNodeBitFlags.OnSymmetryPlaneZBitFlag));
            }
        }
        /// <summary>
        /// Returns true if the node was involved in a mirror operation as the task
        /// process ran on the node (used often in merge).
        /// </summary>
        public bool IsMirrored
        {
            get
            {
                return TestFlag(ListNodeBitFlags.IsMirroredFlag);
            }
            set
            {
                SetFlag(ListNodeBitFlags.IsMirroredFlag, value); 
            }
        }
        /// <summary>
        /// If set, the node is on the Z symmetry plane.
        /// </summary>
        public bool IsOnSymmetryZPlane
        {
            get
            {
                return TestFlag(ListNodeBitFlags.OnSymmetryPlaneZBitFlag);
            }
            set
            {
                SetFlag(ListNodeBitFlags.OnSymmetryPlaneZBitFlag, value);
            }
        }
        /// <summary>
        /// If set, the node is on the X symmetry plane.
        /// </summary>
        public bool IsOnSymmetryXPlane
        {
            get
            {
                return TestFlag(ListNodeBitFlags.OnSymmetryPlaneXBitFlag);
            }
            set
            {
                SetFlag(ListNodeBitFlags.OnSymmetryPlaneXBitFlag, value);
            }
        }
        /// <summary>
        /// If set, the node is on the Y symmetry plane.
        /// </summary>
        public bool IsOnSymmetryYPlane
        {
            get
            {
                return TestFlag(ListNodeBitFlags.OnSymmetryPlaneYBitFlag);
            }
            set
            {
                SetFlag(ListNodeBitFlags.OnSymmetryPlaneYBitFlag, value); 
            }
        }
        /// <summary>
        /// If set, the part is selectable.
        /// </summary>
        public bool IsSelectable
        {
            get
            {
                // Stored inverted, so a node with no flags is selectable.
                return !TestFlag(ListNodeBitFlags.NotSelectableBitFlag);
            }
            set
            {
                SetFlag(ListNodeBitFlags.NotSelectableBitFlag, !value); 
            }
        }
        /// <summary>
        /// Determines if this node is an SubD border corner or not.
        /// </summary>
        public bool IsSubDCorner
        {
            get
            {
                return TestFlag(ListNodeBitFlags.SubDCornerBitFlag);
            }
            set
            {
                SetFlag(ListNodeBitFlags.SubDCornerBitFlag, value);
            }
        }
        /// <summary>
        /// Determines if this node is frozen (this is not being used yet, and 
        /// not placed onto the db yet).
        /// </summary>
        public bool IsFrozen
        {
            get
            {
                return TestFlag(ListNodeBitFlags.FrozenBitFlag);
            }
            set
            {
                SetFlag(ListNodeBitFlags.FrozenBitFlag, value);
            }
        }
        /// <summary>
        /// Determines if the DB object has been modified or not.
        /// </summary>
        public bool IsModified
        {
            get
            {
                return TestFlag(ListNodeBitFlags.WasModifiedBitFlag);
            }
            set
            {
                SetFlag(ListNodeBitFlags.WasModifiedBitFlag, value);
            }
        }
        /// <summary>
        /// Determines if this object is attached to the reference model or not.
        /// </summary>
        public bool IsConstrainedToReference
        {
            get
            {
                return TestFlag(ListNodeBitFlags.ConstrainedToReferenceBitFlag);
            }
            set
            {
                SetFlag(ListNodeBitFlags.ConstrainedToReferenceBitFlag, value);
            }
        }
        /// <summary>
        /// Determines if this object is constrained to an open mesh edge or not.
        /// </summary>
        public bool IsConstraintToOpenMeshEdge
        {
            get
            {
                return TestFlag(ListNodeBitFlags.ConstrainedToOpenMeshEdgeBitFlag);
            }
            set
            {
                SetFlag(ListNodeBitFlags.ConstrainedToOpenMeshEdgeBitFlag, value);
            }
        }
        /// <summary>
		/// Deconstructor to destroy ownerships.
		/// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                //if we are being disposed from the garbage collector everything we are 
                //dealing with is being thrown away anyway so cleaning everything up does
                //nothing for us and actually consumes more resources than just tossing it.
                if (disposing)
                {
                    if (ListOwner != null)
                    {
                        // Unlinks from the owner first, so the owner's count and head stay correct
                        // before the links are cleared.
                        ListOwner.Remove(this);
                        ListOwner = null;
                    }
                    m_pNext = null;
                    m_pLast = null;
                }
                base.Dispose(disposing);
                // Set after base disposal, so a repeated Dispose call does nothing.
                IsDisposed = true;
            }
        }
        /// <summary>
        /// Validates the integrity of the linkage, should be called after each native boolean operation call
        /// to verify kernel operation has not created recursive nodes.
        /// </summary>
        public virtual bool IsValid()
        {
            // Checks only the two neighbouring links, not the whole ring; IwListOwner.IsValid
            // walks all of it.
            if (IsDisposed)
            {
                return false;
            }
            //check forward link
            if (m_pNext != null)
            {
                if (m_pNext.m_pLast != this)
                {
                    //broken link
                    return false;
                }
            }
            //check backward link
            if (m_pLast != null)
            {
                if (m_pLast.m_pNext != this)
                {
                    //broken link
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Convert the object to string for debugging
        /// </summary>
		/// <returns>Returns the string representation.</returns>
        public override String ToString()
        {
            return String.Format("<{0}> Node number:{1}", GetType().ToString(), NodeNumber);
        }
		#region Marking
        //static useful to reset
        [NonSerialized]
        static protected bool m_throwSerializationCheckingException = true;

        /// <summary>
        /// The mark counter is per thread, so marks set on one thread are not seen as current on
        /// another.
        /// </summary>
        [ThreadStatic]
		/// <summary>
		/// The static mark value that will always be used to test mark.
		/// </summary>
        static int m_lCurrentMark = 0;
        /// <summary>
        /// Gets the current marl value.
        /// </summary>
		/// <returns>The integer value of the current mark.</returns>
        public static int GetCurrentMark()
        {
            // Zero is never used as the current mark, because nodes start at m_lMark 0; the first
            // live mark is 2, so fresh nodes never count as marked.
            if (m_lCurrentMark == 0)
                m_lCurrentMark = 2;

            return m_lCurrentMark;
        }
        /// <summary>
        /// Sets the new current mark value.
        /// </summary>
        /// <param name="newCurrentMark">The new value to use as the current mark.</param>
        public static void SetCurrentMark(int newCurrentMark)
        {
            m_lCurrentMark = newCurrentMark;
        }
        /// <summary>
        /// Create a new mark and returns it to the calling process.]
        /// </summary>
        /// <returns>The new mark value.</returns>
        public int NewMark()
        {
            // Advances the per-thread counter, which invalidates every earlier mark at once
            // without touching nodes, e.g. 2 becomes 3 and every node still at 2 is unmarked.
            if (m_lCurrentMark == 0)
                m_lCurrentMark = 2;
            m_lCurrentMark++;
            return m_lCurrentMark;
        }
        /// <summary>
        /// Determines if the node is currently marked or not. This can be called at any time,
        /// for instance after the mark value has been cleared to 0. In that case, IsMarked() returns false
        /// because the mark value in the node itself will differ from the one static value currently in the
        /// linked list presumably.
        /// </summary>
        public bool IsMarked()
        {
            // A node mark above the current mark means the counter was reset lower without
            // clearing nodes.
            if (m_lMark > GetCurrentMark())
            {
                IwAssert.Fails();
            }
            if (m_lMark == GetCurrentMark())
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Marks the node with the current mark value.
        /// </summary>
        public void Mark()
        {
            if (m_lMark > GetCurrentMark())
            {
                IwAssert.Fails();
            }
            m_lMark = GetCurrentMark();
        }
        /// <summary>
        /// Directly sets the mark value for the given node.
        /// </summary>
        /// <param name="markValue">The new mark value to use.</param>
        public void SetMark(int markValue)
        {
            // Bypasses the check in Mark. A value above the current mark makes later IsMarked and
            // Mark calls assert.
            m_lMark = markValue;
        }
        #endregion Marking
        #region Bit flags general methods
        /// <summary>
        /// Gets all the flags of the given node.
        /// </summary>
        /// <returns>Returns all the flags of the node.</returns>
        public ListNodeBitFlags GetAllFlags()
        {
            return m_lFlags;
        }
        /// <summary>
        /// Sets all the node's flags to the given bits.
        /// </summary>
        /// <param name="lFlags">New set of flags of all bits.</param>
        public void SetAllFlags(ListNodeBitFlags lFlags)
        {
            m_lFlags = lFlags;
        }
        /// <summary>
        /// Clears all node's flags.
        /// </summary>
        public void ClearAllFlags()
        {
            m_lFlags = ListNodeBitFlags.NoBits;
        }
        /// <summary>
        /// Sets the given mask of flags. 
        /// </summary>
        /// <param name="mask">The bit or mask to set.</param>
        public void SetFlag(ListNodeBitFlags mask)
        {
            m_lFlags |= mask;
        }
        /// <summary>
        /// Sets or clears the mask, depending on the boolean flag for the given flag.
        /// </summary>
        /// <param name="mask">The mask value.</param>
        /// <param name="bBool">true if need to set and false if to clear.</param>
        public void SetFlag(ListNodeBitFlags mask, Boolean bBool)
        {
            if (bBool)
            {
                SetFlag(mask);
            }
            else
            {
                ClearFlag(mask);
            }
        }
        /// <summary>
        /// Clears the nodes flags for the given mask.
        /// </summary>
        /// <param name="mask">The mask value to test.</param>
        public void ClearFlag(ListNodeBitFlags mask)
        {
            m_lFlags = m_lFlags & ~mask;
        }
        /// <summary>
        /// Tests the nodes flags for the given mask.
        /// </summary>
        /// <param name="mask">The mask value to test.</param>
        /// <returns>Returns true if the flags are set.</returns>
        public Boolean TestFlag(ListNodeBitFlags mask)
        {
            if ((m_lFlags & mask) > 0)
            {
                return true;
            }
            return false;
        }
        #endregion Bit flags general methods
        #region Construct
        /// <summary>
		/// Default constructor.
		/// </summary>
		public IwListNode()
        {

        }
        #endregion
        #endregion

        // The list links are rebuilt by the owner's reader, marks are per pass, and the flags
        // are written by the subclasses' own writers (IwDataBaseObject.WriteToDB).
        [PersistedIgnore]
        private IwListOwner m_pListOwner;
        [PersistedIgnore]
        private IwListNode m_pNext;
        [PersistedIgnore]
        private IwListNode m_pLast;
        [PersistedIgnore]
        protected int m_lMark;
        [PersistedIgnore]
        private ListNodeBitFlags m_lFlags;
    }
    /// <summary>
    /// Provides the bass class of an object that can own a linked IwListNode instance,
    /// and thus defines the methods necessary to manipulate or modify the list, and
    /// clear it out if required.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.solidsharp.core.iwlistowner", 1)]
    public class IwListOwner : IwListNode
    {
        #region Properties and Methods
        /// <summary>
        /// Indicates the number of nodes in the list.
        /// </summary>
        public int ListCount 
        {
            // A cached count that can drift from the real ring; GetListObjects and UpdateList
            // correct it.
            get
            {
                return m_lListCount;
            }
            set
            {
                m_lListCount = value;
            }
        }
        /// <summary>
        /// This is pointer to the head (or firs) object in the list.
        /// </summary>
        public virtual IwListNode ListHead
        {
            get
            {
                return m_pListHead;
            }
            set
            {
                m_pListHead = value;
            }
        }
        /// <summary>
        /// This gets all the object list in an object array refernece that can be hashed over more
        /// efficiently for some tasks that need to visit multiple sites in the list.
        /// </summary>
        /// <param name="objectArray">The TArray of all the objects in the list.</param>
        public void GetListObjects<TYPE>(IwTArray<TYPE> objectArray) where TYPE : IwListNode
        {
            int lMaxSize;
            int lChecks;
            // ReSet clears the count but keeps capacity, so the array is filled in place when it
            // is already big enough.
            objectArray.ReSet();  //this may not be as optimal, but
                                  //ensures would not grow needlessly.
            int lTotalSize = objectArray.DataSize;
            lMaxSize = m_lListCount;
            if (lMaxSize > lTotalSize)
            { //size it
                objectArray.SetSize(lMaxSize);  //shrinks if too small
            }
            //a lChecks must be used, because sometimes the list count
            //says its bigger than it actually is, either way
            //prevent going into bad memory.
            lChecks = 0;
            // Fast path: writes straight into the backing array up to the cached count, then falls
            // back to Add for extra nodes.
            TYPE[] pArray = objectArray.DataArray;
            IwListNode pListNode = m_pListHead;
            if (pListNode != null)
            {
                do
                {
                    TYPE pSetData = (TYPE)pListNode;
                    if (lChecks >= lMaxSize)
                    {
                        //just continue doing it the slow way.  This should never happen
                        objectArray.Add(pSetData);
                        lChecks++;  //to protect again infinite
                        // Guard for a ring that never returns to the head.
                        if (lChecks > 99999999)
                        { //more than that, we should have exited the do-while (design error = bug)
                            IwAssert.Fails("Design error in iwobject");
                            objectArray.ReSet();
                            return;
                        }
                    }
                    else
                    {
                        pArray[lChecks++] = pSetData;
                    }
                    pListNode = pListNode.NextListNode;
                } while (pListNode != m_pListHead);
            }
            // Rewrites the cached count with the true number of nodes walked.
            if (lChecks != lMaxSize)
            {
                //we have a recalculation needed
                m_lListCount = lChecks;
                //but do not return here
            }
            // Trims trailing slots when the ring was shorter than the cached count.
            objectArray.SetSize(lChecks); //shrinks to the right size
        }
        /// <summary>
		/// This adds the item to the front of the list.
		/// </summary>
		/// <param name="listItem">The item to add.</param>
        public void AddObjectListItem(IwListNode listItem)
        {
            // Splices in before the head and makes the new item the head. It does not set
            // ListOwner, unlike PreInsert.
            if (m_pListHead != null)
            {
                IwListNode pLast = m_pListHead.PreviousListNode;
                listItem.NextListNode = m_pListHead;
                m_pListHead.PreviousListNode = listItem;
                pLast.NextListNode = listItem;
                listItem.PreviousListNode = pLast;
            }
            else
            {
                // A lone node points at itself in both directions, keeping the ring closed.
                listItem.NextListNode = listItem;
                listItem.PreviousListNode = listItem;
            }
            m_pListHead = listItem;
            m_lListCount++;
        }
        /// <summary>
        /// This clears out the existing list, this is a call to unlink
        /// tightly packed arrays of data from the list before shutting
        /// down to prevent destructor calls of deleted data into the list.
        /// </summary>
        public void ClearList()
        {
            // Only drops the head reference; nodes keep their links and owner, so they are not
            // unlinked or disposed.
            m_pListHead = null;
            m_lListCount = 0;
        }
        /// <summary>
        /// Deconstructor to destroy ownerships.
		/// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    //if we are being disposed from the garbage collector everything we are 
                    //dealing with is being thrown away anyway so cleaning everything up does
                    //nothing for us and actually consumes more resources than just tossing it.

                    if (m_lListCount > 0)
                    {
                        //create a temporary array to permit GetListObjects() to make
                        //simple array element traversals instead of expensive list operations.
                        IwTArray<IwListNode> pObjectArray = new IwTArray<IwListNode>();
                        try
                        {
                            // Snapshot first, because each node's Dispose calls Remove, which
                            // changes the ring while it is walked.
                            GetListObjects<IwListNode>(pObjectArray);

                            int lListCount = pObjectArray.Size;
                            for (int i = 0; i < lListCount; i++)
                            {
                                // Guards against disposal of a node shrinking the snapshot array.
                                if (i >= pObjectArray.Size) //recursive array change 
                                {
                                    IwAssert.Fails();
                                }
                                pObjectArray[i].Dispose();
                            }
                            m_pListHead = null;//release bookkeeping
                            m_lListCount = 0;
                        }
                        finally
                        {
                            //always release the temporary data
                            pObjectArray.Dispose();
                        }
                    }
                }
                base.Dispose(disposing);
            }
        }
        /// <summary>
		/// This copies the entire list into a System.Collections.ArrayList
		/// </summary>
        public ArrayList GetObjectList()
        {
            ArrayList objectArray = new ArrayList();
            IwListNode pListNode = m_pListHead;
            if (pListNode != null)
            { //check against nil linkage
                // Walks the ring once; with an empty list it returns an empty ArrayList.
                do
                {
                    int i = objectArray.Add(pListNode); //copy down
                    pListNode = pListNode.NextListNode;
                } while (pListNode != m_pListHead);
            }
            //return it
            return objectArray;
        }
        /// <summary>
		/// This provides C-Sharp array hashing methods, but is much less
		/// efficient than the GetListObjects, so it may only be used in
		/// high resource situations where 2N scalability not a requirement.
		/// </summary>
        public IEnumerator GetEnumerator()
        {
            return new ListEnumerator(this);
        }

        /// <summary>
        /// This method will insert the given pointer object into the existing list after the given
        /// pObjectCurrently on list in the system. Both of the objects must be valid.
        /// </summary>
        /// <param name="pObjectToInsert">The object currently not on list to put.</param>
        /// <param name="pObjectCurrentlyOnList">The object currently on the list.</param>
        public void InsertAfter(IwListNode pObjectToInsert, IwListNode pObjectCurrentlyOnList)
        {
            //check for valid linkages
            if (pObjectCurrentlyOnList == null || pObjectCurrentlyOnList.NextListNode == null || pObjectToInsert == null)
            {
                // With a null argument or a node not linked into a ring, nothing changes.
                IwAssert.IsTrue(false);
                return;
            }
            //setup the node 
            pObjectToInsert.NextListNode = pObjectCurrentlyOnList.NextListNode;
            // Order matters: the old successor is relinked before the current node's next is
            // overwritten.
            pObjectToInsert.NextListNode.PreviousListNode = pObjectToInsert;
            pObjectToInsert.PreviousListNode = pObjectCurrentlyOnList;
            pObjectCurrentlyOnList.NextListNode = pObjectToInsert;
            // Copies the neighbour's owner, not this; the count here rises even if that owner is
            // another list.
            pObjectToInsert.ListOwner = pObjectCurrentlyOnList.ListOwner;
            //increment the listcount by one see PreInsert and explaination why ListCount just changes by default
            m_lListCount++;
        }
        /// <summary>
        /// This method puts the given object onto the list before the current first element on the list.
        /// </summary>
        /// <param name="pObjectToInsert">The object to put onto the list.</param>
        public virtual void PreInsert(IwListNode pObjectToInsert)
        {
            // The head still moves to the new node, so the item becomes first.
            if (m_pListHead == null)
            {
                pObjectToInsert.NextListNode = pObjectToInsert;
                pObjectToInsert.PreviousListNode = pObjectToInsert;
            }
            else
            {
                IwAssert.IsTrue(m_pListHead.PreviousListNode != null);
                pObjectToInsert.NextListNode = m_pListHead;
                // The tail is head.Previous; the new node goes between the tail and the head.
                IwListNode pObjectBefore = m_pListHead.PreviousListNode;
                pObjectToInsert.PreviousListNode = pObjectBefore;
                pObjectBefore.NextListNode = pObjectToInsert;
                m_pListHead.PreviousListNode = pObjectToInsert;
            }
            pObjectToInsert.ListOwner = this;
            m_pListHead = pObjectToInsert;
            //increment the counter, there used to be an option to change this, but after internal code inspection, not sure no one was using it's previous daughter class overrides, so lets not change it.
            m_lListCount++;
        }
        /// <summary>
        /// This method puts the given object onto the list after the current last element on the list.
        /// </summary>
        /// <param name="pObjectToInsert">The object to put onto the list.</param>
        public virtual void PostInsert(IwListNode pObjectToInsert)
        {
            // Same splice as PreInsert, but the head is unchanged, so the node ends up last.
            if (m_pListHead == null)
            {
                pObjectToInsert.NextListNode = pObjectToInsert;
                pObjectToInsert.PreviousListNode = pObjectToInsert;
                m_pListHead = pObjectToInsert;
            }
            else
            {
                IwAssert.IsTrue(m_pListHead.PreviousListNode != null);
                pObjectToInsert.NextListNode = m_pListHead;
                IwListNode pObjectBeforeTail = m_pListHead.PreviousListNode;
                pObjectToInsert.PreviousListNode = pObjectBeforeTail;
                pObjectBeforeTail.NextListNode = pObjectToInsert;
                m_pListHead.PreviousListNode = pObjectToInsert;
            }
            pObjectToInsert.ListOwner = this;
            //increment the counter
            m_lListCount++;
        }
        /// <summary>
        /// This removes the given object from the given list, the object must exist on that list.
        /// The object will be unlinked (nexts and prevs), invalidated (list owner = NULL), and deleted (refs--).
        /// </summary>
        /// <param name="pObjectToRemove">The object to remove.</param>
        public virtual void Remove(IwListNode pObjectToRemove)
        {
            // A node already unlinked, or never linked, is ignored, so removing twice does not
            // change the count.
            if (pObjectToRemove.NextListNode == null || pObjectToRemove.PreviousListNode == null ||
                pObjectToRemove.ListOwner == null)
            {
                return; //there is a duplicate removal somewhere, but this does not hurt anything I would not think.
            }

            // The last node points to itself; removing it empties the list.
            if (pObjectToRemove.NextListNode == pObjectToRemove)
            {	//the only one on the list
                m_pListHead = null;
                pObjectToRemove.ListOwner = null;
                pObjectToRemove.NextListNode = pObjectToRemove.PreviousListNode = null;
                m_lListCount--;
                return;
            }
            // Moves the head forward before the links are cut, so the head never points at a
            // removed node.
            if (m_pListHead == pObjectToRemove)
            {
                m_pListHead = pObjectToRemove.NextListNode; //head denotes first on the list
            }
            //this would occur if you tried to remove something that had already been removed
            if (pObjectToRemove.NextListNode != null)
            {
                //use a test to make sure the pObjectToRemove do not try to fix duplicates
                if (pObjectToRemove.PreviousListNode != null)
                {
                    pObjectToRemove.NextListNode.PreviousListNode = pObjectToRemove.PreviousListNode;
                    pObjectToRemove.PreviousListNode.NextListNode = pObjectToRemove.NextListNode;
                }
            }
            //better safe than sorry (invalidate everything!)
            pObjectToRemove.NextListNode = pObjectToRemove.PreviousListNode = pObjectToRemove.ListOwner = null;
            //lastly, decrement the counter
            m_lListCount--;
        }
        /// <summary>
        /// This method updates the entire list with the given start node as the new
        /// head, and a given list count.  This method fixes all back pointers in the
        /// list.  This is useful when a group of nodes have been unlinked from one 
        /// list and now need to be put into the list. Note this uses the next pointers,
        /// and if that is broke, then it will behave badly here.
        /// </summary>
        /// <param name="pListStart">The new head to start the list with.</param>
        /// <param name="newListCount">The new count (if unknown 0), then this method
        /// will just recalulate it.</param>
        public void UpdateList(IwListNode pListStart, int newListCount = 0)
        {
            m_pListHead = pListStart;
            // A non-zero count is trusted as given: owners are not reset and back links are not
            // fixed then.
            if (newListCount != 0)
            {
                m_lListCount = newListCount;
            }
            else
            {
                //we need to fix the list ourselves, (cycle through it).
                m_lListCount = 0;
                if (m_pListHead != null)
                {
                    IwListNode pCurrent = m_pListHead;
                    do
                    {
                        // ListOwner, the next node's previous link and the count are updated here.
                        pCurrent.ListOwner = this;
                        pCurrent.NextListNode.PreviousListNode = pCurrent;
                        pCurrent = pCurrent.NextListNode;
                        m_lListCount++;

                        // Throws for a ring that never closes instead of looping forever.
                        if (m_lListCount > 99999999 || m_lListCount < 0)
                        {
                            IwAssert.Throw(IwThrowExceptions.InvalidData);
                        }
                    } while (pCurrent != m_pListHead);
                }
            }
        }
        /// <summary>
		/// Called any time validations are to be done, this method will ensure the data integrity
        /// of the IwListOwner list to verify the data linkage.
		/// </summary>
        public override bool IsValid()
        {
            if (m_pListHead != null)
            {
                IwListNode pIterator = m_pListHead;
                do
                {
                    if (!pIterator.IsValid())
                    {
                        return false;
                    }
                    if (pIterator.ListOwner != this)
                    {
                        //broken link
                        return false;
                    }
                    // Checks both directions for every node of the ring, plus the owner
                    // back-reference.
                    if (pIterator.NextListNode.PreviousListNode != pIterator)
                    {
                        //broken link
                        return false;
                    }
                    if (pIterator.PreviousListNode.NextListNode != pIterator)
                    {
                        //broken link
                        return false;
                    }
                    pIterator = pIterator.NextListNode;
                } while (pIterator != m_pListHead);
            }
            return base.IsValid();
        }
        #endregion

        // The list is rebuilt by the owner's reader as its nodes are read.
        [PersistedIgnore]
        private IwListNode m_pListHead;
        [PersistedIgnore]
        private int m_lListCount;
    }
}
