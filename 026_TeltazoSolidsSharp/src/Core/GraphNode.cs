using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
    #region GraphNode Declaration

    /// <summary>
    /// The <c>GraphNode</c> class is a base class representing a single 
    /// node in graph. <c>GraphNodes</c> can be connected via a network.
    /// </summary>
    /// <remarks>
    /// Each <c>GraphNode</c> can be parented and have children. In addition, a <c>GraphNode</c>
    /// may have an arbitrary number of inputs and output connections to other graphNodes.
    /// <para>
    /// A graph node is owned by a container, 
    /// acts as a container for other obejcts.  Each <c>GraphNode</c>
    /// may have any number of child objects added to the <c>GraphNode</c>.
    /// </para><para>
    /// <c>GraphNodes</c> have a parent indicating the higher level of party that created 
    /// the child.  For example, a Face class can have a set of Loops as its children 
    /// while the loops themselves have the face as their parent.
    /// </para>
    /// <para>
    /// Parents are defined and automatically set by AddChild(), 
    /// InsertChild(), InsertChildBefore() and InsertChildAfter().
    /// </para>
    /// </remarks>
    [Serializable]
    [PersistedCustomData(1)]
    [PersistedContract("psiw.solidsharp.core.graphnode", 1)]
    [CLSCompliant(true)]
    public partial class GraphNode : CommandWithParameters
    {
        /// <summary>
        /// The minimum number of nodes needed to make a Guid map
        /// </summary>
        public const int MakeGuidMapMinSize = 20;

        #region Member Fields

        [PersistedField(1)]
        private string m_name = null; // local name for a node if should NOT be presented at the top level 
        [field: PersistedField(2)]
        public int IndexForSerialization { get; set; } //used for deserialized reference matching
        [field: PersistedField(3)]
        public bool DisableContainerNotifications { get; set; } = false;
        [PersistedField(4)]
        private Guid m_guid = Guid.NewGuid();                 //a unique Id
        [PersistedField(5)]
        IwExtent1d m_validRange;//validity range for polysegments, ruledsegments etc. that may have it.
        [PersistedField(6)]
        protected ValidationTypes m_validityFlags;   // flags indicating validity of object
        [PersistedField(7)]
        private Guid m_activeChildID = Guid.Empty;
        [PersistedField(8)]
        private ListNodeBitFlags2 m_lFlags2 = ListNodeBitFlags2.NoBits; // display and tree-state bits
        [NonSerialized]
        private Dictionary<Guid,GraphNode> m_guidMap = null;
        [NonSerialized]
        private GraphNode m_parent = null;           // parent of this object
        [NonSerialized]
        private IwTArray<GraphNode> m_children = null;        // children of this object
        [NonSerialized]
        private IwTArray<IwRelationHalf> m_relationships = null;    // list of all IwRelationHalf's
        #endregion Member Fields

        #region Quick Property Value replacements


        /// <summary>
        /// The unqiueGuid that identifies this node uniquly, can be at the project or body level. Thread SAFE.
        /// </summary>
        public Guid UniqueGUID { get => m_guid; set => m_guid = value; }

        protected virtual Dictionary<Guid, GraphNode> GuidMap {
            get => m_guidMap;
            set => m_guidMap = value;
        }

        /// <summary>
        /// Gets or sets the active child.
        /// If the stored ID no longer matches a child, it is cleared and null is returned.
        /// </summary>
        public GraphNode ActiveChild {
            // An empty stored ID means no active child and skips the search below.
            get {
                if (m_activeChildID == Guid.Empty)
                    return null;
                // The lookup is recursive, so the active child may be found in a grandchild even
                // though RemoveChild only clears it for direct children.
                GraphNode child = GetChildByGuid(m_activeChildID);
                if (child == null)
                    m_activeChildID = Guid.Empty;
                return child;
            }
            set {
                if (value == null) {
                    m_activeChildID = Guid.Empty;
                }
                else {
                    // Only the GUID is stored, not the node, so the active child survives save,
                    // load and undo as long as the GUID is kept.
                    m_activeChildID = value.UniqueGUID;
                }
            }
        }

        /// <summary>
        /// True when any bit of the mask is set.
        /// </summary>
        public bool TestFlag2(ListNodeBitFlags2 mask) => (m_lFlags2 & mask) != 0;

        /// <summary>
        /// Sets (bValue true) or clears the bits of the mask.
        /// </summary>
        public virtual void SetFlag2(ListNodeBitFlags2 mask, bool bValue) {
            if (bValue)
                m_lFlags2 |= mask;
            else
                m_lFlags2 &= ~mask;
        }

        public bool IsCollapsedInTree {
            get => TestFlag2(ListNodeBitFlags2.IsCollapsedInTree);
            set => SetFlag2(ListNodeBitFlags2.IsCollapsedInTree, value);
        }

        public virtual bool IsNodeVisible {
            get => !TestFlag2(ListNodeBitFlags2.HideNodeBitFlag);
            set {
                // The early return avoids writing the flag when nothing changes, so overrides of
                // the flag setters see only real changes.
                if (IsNodeVisible == value)
                    return;
                SetFlag2(ListNodeBitFlags2.HideNodeBitFlag, !value);
            }
        }

        /// <summary>
        /// Is the node Name editable in the tree?
        /// </summary>
        public virtual bool IsNodeNameEditable {
            get => !TestFlag2(ListNodeBitFlags2.EditableNameBitFlag);
            set => SetFlag2(ListNodeBitFlags2.EditableNameBitFlag, !value);
        }

        /// <summary>
        /// To set if a node is selectable from the tree view.
        /// </summary>
        public virtual bool IsNodeSelectable {
            get => !TestFlag2(ListNodeBitFlags2.NotSelectableNodeBitFlag);
            set => SetFlag2(ListNodeBitFlags2.NotSelectableNodeBitFlag, !value);
        }

        /// <summary>
        /// Is the node suppressed (won't compute/outputted)
        /// </summary>
        public bool IsNodeSuppressed {
            get => TestFlag2(ListNodeBitFlags2.SuppressedNodeBitFlag);
            set => SetFlag2(ListNodeBitFlags2.SuppressedNodeBitFlag, value);
        }

        private IwTArray<IwRelationHalf> Relationships { get => m_relationships; set => m_relationships = value; }

        /// <summary>
        /// Get/Set the name of the node.
        /// </summary>
        public virtual string Name { get => m_name; set => m_name = value; }
        /// <summary>
        /// Gets an array containing all inputs to this graph node.
        /// </summary>
        public IwTArray<GraphNode> Inputs => GetInputs();

        /// <summary>
        ///	Gets and sets the valid range of the graphNode.
        /// </summary>
        public IwExtent1d ValidRange {
            get => m_validRange;
            set => m_validRange = value;
        }

        /// <summary>
        /// This counter is static and unsynchronized, so it counts hierarchy changes over the whole
        /// process, not per document.
        /// </summary>
        public static long HierarchyRevision { get; private set; } = 0;

        public GraphNode Parent {
            get => m_parent;
            set {
                // The revision counter is shared across every node and only moves when the parent
                // really changes; setting the same parent again does not bump it.
                if (m_parent != value) {
                    HierarchyRevision++;
                }

                m_parent = value;
            }
        }

        public virtual bool ShouldEditOnSelection() => true;

        public virtual bool ShouldShowChildrenInViewer() => false;

        public virtual void InitializeGraphRecursive() {
            if (Children != null) {
                // Children are initialized depth first, before any work an override does after
                // calling base.
                foreach (var child in Children) {
                    child.InitializeGraphRecursive();
                }
            }
        }

        public virtual IwTArray<GraphNode> Children {
            get => m_children;
            private set => m_children = value;
        }


        /// <summary>
        /// Gets an array containing all outputs from this graph node.
        /// </summary>
        public IwTArray<GraphNode> Outputs => GetOutputs();
        #endregion

        #region Constructors


        /// <summary>
        /// Creates a GraphNode without a parent.
        /// </summary>
        public GraphNode(): base(null, CopyConstructorFlags.None) { 
            Parent = null;
        }

        /// <summary>
        /// Passing a parent adds this node through AddChild, which sets Parent and raises
        /// ContainerChanged on the parent.
        /// </summary>
        public GraphNode(GraphNode parent) : base(null, CopyConstructorFlags.None) {
            if (parent != null) {
                parent.AddChild(this);
            }
        }


        #endregion

        #region  Virtual Functions

        /// <summary>
        /// Placeholder function for subclasses to indicate beginning of edit.
        /// </summary>
        /// <remarks>
        /// Subclasses that have input edit boxes or additional editing functions
        /// that must be handled for a node override this function.
        /// </remarks>
        public virtual void StartEditing() {
            // The base class asserts here; a subclass that supports editing must override this and
            // not call base.
            IwAssert.Fails();
        }

        /// <summary>
        /// Cancels the editing in progress.
        /// </summary>
        /// <remarks>
        /// This function undoes any editing modifications done since StartEditing
        /// and cleans up from the edit operation.
        /// </remarks>
        public virtual void CancelEditing() {
            IwAssert.Fails();
        }

        /// <summary>
        /// Accept the editing in progress.
        /// </summary>
        /// <remarks>
        /// This function accepts the editing modifications done since StartEditing
        /// and cleans up from the edit operation.
        /// </remarks>
        public virtual void AcceptEditing() {
            IwAssert.Fails();
        }

        /// <summary>
        /// Notification that the node has been selected.
        /// </summary>
        /// <remarks>
        /// Subclasses that have coordinated highlighting actions can override this function
        /// to implement the highlighting they need.
        /// </remarks>
        /// <param name="action">the select action being taken</param>
        public virtual void SelectionOn(SelectAction action) {
            IwAssert.Fails();
        }

        /// <summary>
        /// Notification that the node has been unselected.
        /// </summary>
        /// <remarks>
        /// Subclasses that have coordinated highlighting actions can override this function
        /// to implement the code to remove any highlighting they set.
        /// </remarks>
        public virtual void SelectionOff() {
            IwAssert.Fails();
        }


        /// <summary>
        /// Remove the attribute from this GraphNode
        /// </summary>
        /// <param name="half"></param>
        public void RemoveRelationshipHalf(IwRelationHalf half) {

            // Halves are matched by FindElement within this node's own list; a half held by
            // another node is not found and reaches the assert below.
            if (Relationships != null && Relationships.FindElement(half, out int index)) {
                Relationships.RemoveAt(index, 1);
                return;
            }
            IwAssert.Fails();
        }

        /// <summary>
        /// Subclasses need to ovveride and return true;
        /// </summary>
        /// <returns></returns>
        public override bool HasBackPointerConstructor() { return true; }

        /// <summary>
        /// This is here to accomodate old win10 profiles. returns false for things
        /// that need to appear under the Old Model Node
        /// </summary>
        /// <returns></returns>
        public virtual bool IsTopLevelObjectOnly()
        {
            return false;
        }
        /// <summary>
        /// This is havin nodes on the tree that can not be edited or reordered
        /// </summary>
        /// <returns></returns>
        public virtual bool HideIfNotTopLevel() { return false; }

        //Creates a GraphNode as a copy of source.
        public GraphNode(GraphNode source, CopyConstructorFlags flags)
                 : base(null, CopyConstructorFlags.None)
        {
            // Persisted data is copied before the fields below, so those fields overwrite any
            // copied values. Graph links, children, parent and the GUID are not copied: the new
            // node keeps its own fresh GUID.
            PersistedDatabaseContracts.CopyPreservedData(source, this);
            if (source != null) { 
                m_name = source.m_name;
                m_validRange = source.m_validRange;
                m_validityFlags = source.m_validityFlags;                
            }

            // Only a plain copy is supported; any other flag is reported after the copy has
            // already been made.
            if (flags != CopyConstructorFlags.None)
                IwAssert.Fails();
        }


        public ValidationTypes ValidityFlags => m_validityFlags;
        /// <summary>
        /// This copies all graph node attribuets from this to another node, 
        /// useful if you are changing the type of the object but keeping out other stuff ie str tool template
        /// </summary>
        /// <param name="destination"></param>
        public void CopyAttributesTo(GraphNode destination) {
            // Only validity, name and range are copied; GUID, children and relationships stay with
            // this node.
            destination.m_validityFlags = m_validityFlags;
            destination.m_name = m_name;
            destination.m_validRange = m_validRange;
        }


        /// <summary>
        /// Invalidates an item by turning the appropriate flags off.
        /// The function is virtual, so may be overridden by GraphNode subclasses.
        /// </summary>
        /// <param name="flagsToInvalidate">flags to invaliate</param>
        public virtual void Invalidate(ValidationTypes flagsToInvalidate) {
            // Bits are cleared, so invalidating flags that are already clear does nothing.
            // Example: flags 0b111 with 0b010 invalidated gives 0b101.
            m_validityFlags &= ~flagsToInvalidate;
        }

        /// <summary>
        /// Validates the <c>GraphNode</c> by ORing the appropriate
        /// flags on.
        /// </summary>
        /// <remarks>
        /// The function is virtual, so may be overridden by GraphNode subclasses.
        /// </remarks>
        /// <param name="flagsToValidate">ValidationTypes to validate on this GraphNode</param>
        public virtual void Validate(ValidationTypes flagsToValidate) {
            m_validityFlags |= flagsToValidate;
        }

        /// <summary>
        /// Test the bits to see if the node is valid up to the point of the flagsToText passed in.
        /// </summary>
        /// <param name="flagsToTest">the bit to test</param>
        /// <returns>true if valid</returns>
        public virtual bool IsValid(ValidationTypes flagsToTest) {
            // Every requested bit must be set. Example: flags 0b101 tested against 0b100 pass,
            // against 0b110 fail. Testing with no bits always returns true.
            if ((m_validityFlags & flagsToTest) == flagsToTest)
                return true;

            return false;
        }

        public virtual void UpdateNode() {
            // Update all children
            var children = GetChildren();
            foreach (var child in children) {
                child?.UpdateNode();
            }

            // Children are brought up to date before this node is checked, and inputs are updated
            // before Evaluate, so Evaluate always sees current child and input geometry. Geometry
            // is marked valid only after Evaluate returns, so an exception in Evaluate leaves the
            // node invalid and it is evaluated again on the next update.
            if (!IsValid(ValidationTypes.Geometry)) {
                //If we have valid inputs then evalaute this node.
                if (Inputs != null) {
                    foreach (GraphNode input in Inputs) {
                        if (input == null)
                            continue;
                        input.UpdateNode();
                    }
                }
                Evaluate();
                Validate(ValidationTypes.Geometry);
            }
        }

        /// <summary>
        /// Updates the current node and then updates the graphics cache of
        /// its children in parallel.
        /// </summary>
        public virtual void UpdateNodeGraphicsCache() {
            // This node and its whole subtree are updated serially first; the parallel pass below
            // then runs on children whose geometry is already valid, so their own UpdateNode calls
            // normally do no evaluation.
            UpdateNode();  
            // A snapshot copy is iterated so the parallel bodies do not enumerate m_children while
            // it might be changed.
            var children = GetChildren();
            IwParallelWorkBudget.For(children.Size, childIndex => {
                children[childIndex]?.UpdateNodeGraphicsCache();
            });
        }


        public virtual bool Pick (int screenX, int screenY, IwSubObjectFilterType pickingFilter) {
            bool didPick = false;
            if (Children != null) {
                // Every child is asked even after one picks, so all hits in the subtree get their
                // picking side effects.
                foreach (GraphNode graphNode in Children) {
                    if (graphNode.Pick(screenX, screenY, pickingFilter))
                        didPick = true;
                }
            }
            return didPick;

        }

        /// <summary>
        /// Invalidate this node and all output nodes from this node until either
        /// the chain has been exhausted or a loop in the chain is detected.
        /// </summary>
        /// <remarks>
        /// A graph that has this node as part of a loop can generate infinite loops
        /// during invalidation when using this function.
        /// </remarks>
        /// <param name="invalidateType">the bits of validation to invalidate</param>
        public virtual void InvalidateForward(ValidationTypes invalidateType) {
            // Outputs returns a new array and is never null, so an empty output list simply skips
            // the loop.
            if (Outputs == null) {
                return;
            }
            foreach (GraphNode output in Outputs) {
                if (output != null) {
                    // Only a direct self-output is caught here, and it returns for the whole
                    // method, skipping any outputs after it. Longer cycles (A to B to A) are not
                    // detected and recurse until the stack overflows, as the remarks warn.
                    if (output == this) {
                        return;
                    }
                    output.Invalidate(invalidateType);
                    // Invalidation is depth first: each output is cleared and then its own
                    // outputs, before the next sibling output is visited. A node reachable by two
                    // paths is invalidated twice, which is harmless because clearing bits is
                    // idempotent.
                    output.InvalidateForward(invalidateType);
                }
            }
        }

        /// <summary>
        /// Ends editing of the node's attributes, and sets a flag 
        /// indicating if the node should be discarded, due to a cancel,
        /// or if the node is valid <br/>
        /// </summary>
        /// <param name="cancelAndRemoveEdits">Remove the edits that have been applied</param>
        /// <param name="deleteObject">Whether to remove the object afterwards</param>
        public virtual void EndEditing(bool cancelAndRemoveEdits, out bool deleteObject) {
            deleteObject = false;
        }

        public virtual void Edit(EditOptionsFlags options = EditOptionsFlags.None) {
            return;
        }

        /// <summary>
        /// Traverse the child hierarchy and collect the nodes into the <c>IwHashArray</c><br/>
        /// Children whose types are not serializable are skipped.
        /// </summary>
        public void TraverseGraphCollectNodes (IwHashArray<GraphNode> allNodes) {
            // Each node may appear once; meeting it again means it sits under two parents or in a
            // loop, which is reported and the branch is skipped.
            if (allNodes.Contains(this)) {
                IwAssert.Fails("Duplicate Found");
                return;
            }
            allNodes.AddUnique(this);
            // recurse down the list of children
            if (Children == null) {
                return;
            }
            foreach (var child in Children) {
                // A child that is not serializable is skipped along with its entire subtree,
                // matching WriteToDB, which skips the same children.
                if (!child.GetType().IsSerializable) {
                    IwAssert.Message(child.GetType().ToString() + " Not Serializable");
                    continue; //Skip this branch.
                }
                child.TraverseGraphCollectNodes(allNodes);
            }
        }


        /// <summary>
        /// User override to implement model evaluation actions
        /// </summary>
        public virtual void Evaluate() {
        }


        /// <summary>
        /// Notify event handlers that the container has changed.
        /// </summary>
        /// <remarks>
        /// The flag being passed has no meaning at this point.  All of the events
        /// are treated as though they are of type 'true'.  The recipients of the
        /// event must be prepared to deal with both true and false signals.
        /// </remarks>
        [field: NonSerialized()]
        public event Action<bool> ContainerChanged;

        /// <summary>
        /// Notify listeners that the contents of this container has changed.<br/>
        /// </summary>
        /// <remarks>
        /// Call to manually fire this notification.   Checks the 
        /// DisableContainerNotification flag and the event handler to see
        /// if they are null before invokeing.
        /// </remarks>
        public void NotifyContainerChange() {
            // Nothing is raised while DisableContainerNotifications is set; those changes are not
            // queued for later.
            if (ContainerChanged != null && !DisableContainerNotifications) {
                ContainerChanged(true);
            }
        }


        /// <summary>
        /// Add a child to this graph node.<br/>
        /// </summary>
        /// <param name="child">the node to add as a child to this node</param>
        public virtual void AddChild (GraphNode child) {
            IwAssert.NotNull(child);
            if (child == null) {
                return;
            }

            // A child can have only one parent; it must be removed from its old parent before
            // adding it here.
            if (child.Parent != null) {
                IwAssert.Message("  Child is already owned by a parent! ");
                IwAssert.Throw(IwThrowExceptions.InvalidData);
            }

            if (Children != null && Children.DoesContainElement(child)) {
                IwAssert.Throw(IwThrowExceptions.InvalidData);
            }

            // The parent is set before the child is stored, and the GUID map is updated after, so
            // a child with a duplicate GUID throws from Dictionary.Add only after being added to
            // the list.
            child.Parent = this;
            if (m_children == null) {
                m_children = new IwTArray<GraphNode>();
            }
            m_children.Add(child);
            // The map exists only once it has been built by RefreshAllGuidMaps or GetChildByGuid;
            // while it is null, adding a child costs nothing extra.
            GuidMap?.Add(child.UniqueGUID, child);
            // Listeners are told after the list and map are both updated, so a handler sees the
            // finished state.
            NotifyContainerChange();
          }


        /// <summary>
        /// Adds a half relation, creating the relationship list if it doesn't exist
        /// </summary>
        /// <param name="half"></param>
        public void AddRelationshipHalf(IwRelationHalf half) {
            if (Relationships == null)
                Relationships = new IwTArray<IwRelationHalf>();
            Relationships.Add(half);
        }


        /// <summary>
        /// Refresh method to recurse and refresh after an undo
        /// </summary>
        public virtual void RefreshAllGuidMaps() {
            // The map is cleared first so nodes removed by undo do not linger.
            if (GuidMap != null)
                GuidMap.Clear();
            if (Children != null) { 
                // A map is only created for more than 20 children; a node whose map already exists
                // keeps it even if its child count drops below that.
                if(Children.Size > MakeGuidMapMinSize && GuidMap == null) { 
                    GuidMap = new Dictionary<Guid, GraphNode>();
                }

                foreach (GraphNode child in Children) { 
                    if (GuidMap != null)
                        GuidMap.Add(child.UniqueGUID, child);
                    child.RefreshAllGuidMaps();
                }
            }
        }

        /// <summary>
        /// Returns false if a cycle is created.     <br/>
        /// Use this to check if its ok to add an input to this node, 
        /// Usefull in situations that perform this across the entire document 
        /// </summary>
        /// <param name="testNode"></param>
        /// <returns></returns>
        public virtual bool CanAddAsInputDependancyCheck(GraphNode testNode) {
            // Adding testNode as an input of this node is refused if testNode is this node or is
            // reachable forward from it through outputs, since that edge would close a cycle.
            // Example: with A outputting to B, B may not take A's downstream B... rather, A may
            // not take B as an input.
            if (this == testNode)
                return false;

            // The forward walk visits every path, so a node reached by several paths is checked
            // once per path. The walk assumes the graph is already acyclic; an existing cycle
            // downstream would make it recurse without end.
            foreach (var node in GetOutputs()) {
                if (node == testNode)
                    return false;
                if (!node.CanAddAsInputDependancyCheck(testNode))
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Insert a child node into this graphNode before an existing child node
        /// </summary>
        /// <remarks>
        /// Raises an IwException if either node isn't found in this object.
        /// </remarks>
        /// <param name="child">Node to insert as a child of this</param>
        /// <param name="beforeChild">Existing child to insert the new node before</param>
        public virtual void InsertChildBefore(GraphNode child, GraphNode beforeChild) {
            IwAssert.NotNull(child);
            if (child == null) {
                return;
            }
            // A null beforeChild leaves index 0, so the new child goes to the front, the same as
            // InsertChildAfter with a null afterChild.
            int index = 0;
            if (beforeChild != null) {
                if (Children == null || !Children.FindElement(beforeChild, out index)) {
                    IwAssert.Message("Before child not found in children list");
                    IwAssert.Throw(IwThrowExceptions.InvalidData);
                    return;
                }
            }            
            InsertChild(child, index);
        }

        /// <summary>
        /// Place a child directly after an existing child in this node.
        /// </summary>
        /// <remarks>
        /// Raises an IwException if either node isn't found in this object.
        /// </remarks>
        /// <param name="child">Node to insert as a child of this</param>
        /// <param name="afterChild">Existing child to insert the new node after.  If
        /// null, insert before the first child of the node.</param>
        public virtual void InsertChildAfter(GraphNode child, GraphNode afterChild) {
            IwAssert.NotNull(child);
            if (child == null) {
                return;
            }

            int index = 0;
            if (afterChild != null) {
                if (Children == null || !Children.FindElement(afterChild, out index)) {
                    IwAssert.Message("After child not found in children list");
                    IwAssert.Throw(IwThrowExceptions.InvalidData);
                    return;
                }
                // Inserting after the last child gives index equal to Size, which InsertChild
                // accepts as an append. Example: with 3 children and afterChild at index 2, the
                // new child goes to index 3.
                index = index + 1;
            }
            InsertChild(child, index);
        }


        /// <summary>
        /// Insert a child node into this graphNode at the specified position, force inserts
        /// </summary>
        /// <param name="child">Node to insert as a child of this</param>
        /// <param name="index">Position in children list to use for insert.  
        /// Anything greater than the number of items in the list is rejected.</param>
        public virtual void InsertChild(GraphNode child, int index) {

            IwAssert.NotNull(child);
            if (child == null) {
                return;
            }

            // Unlike AddChild, this does not refuse a child that already has another parent; the
            // child is re-parented here and may still be in the old parent's list.
            if (Children != null && Children.DoesContainElement(child)) {
                IwAssert.Throw(IwThrowExceptions.InvalidData);
            }

            // The parent is set before the index is checked, so an out-of-range index leaves the
            // child pointing at this node without being in its list.
            child.Parent = this;
            if (m_children == null) {
                m_children = new IwTArray<GraphNode>();
            }
            // Index may equal Size for an append; anything larger is rejected. Negative indexes
            // are not checked here.
            if (index <= m_children.Size) { 
                m_children.InsertAt(index, child);
                // Add guid to map
                if (GuidMap != null) {
                    // An existing entry is replaced rather than rejected, so reinserting a node
                    // with the same GUID does not throw, unlike AddChild.
                    if (GuidMap.ContainsKey(child.UniqueGUID))
                        GuidMap.Remove(child.UniqueGUID);
                    GuidMap.Add(child.UniqueGUID, child);
                }
            } else {
                IwAssert.Fails();
            }
            NotifyContainerChange();                   
        }


        


        /// <summary>
        /// Move the outputs of this node to the passed in node
        /// </summary>
        /// <param name="result"></param>
        public void TransferOutputsTo(GraphNode result) {
            // All outputs are captured before any are removed because removal changes the
            // relationship list that GetOutputs reads. Removing first and adding second also means
            // result never holds this node's links and its own at once for the same output.
            IwTArray<GraphNode> myOutputs = GetOutputs();
            foreach (GraphNode output in myOutputs) {
                RemoveOutput(output);
            }
            foreach (GraphNode output in myOutputs) {
                result.AddOutput(output);
            }
        }

        /// <summary>
        /// Adds the specified input to the list of inputs for this node.
        /// If it is already an input to this node, it is not added.
        /// </summary>
        /// <param name="input">the input being added</param>
        public void AddInputUnique(GraphNode input) {
            // Inputs are compared by reference, so two distinct node objects with equal data both
            // get added.
            foreach (GraphNode existing in GetInputs()) {
                if (existing == input)
                    return;
            }
            AddInput(input);
        }

        /// <summary>
        /// Adds the specified input to the list of inputs for this node.
        /// If it is already an input to this node, it is not added.
        /// </summary>
        /// <param name="input">the input being added</param>
        public void AddNamedInputUnique(GraphNode input, string name) {
            // Uniqueness is per name: the same node may be added once under each of several names.
            foreach (GraphNode existing in GetNamedInputs(name)) {
                if (existing == input)
                    return;
            }
            AddNamedInput(input, name);
        }

        public void AddNamedInput(GraphNode input, string name) {
            IwAssert.NotNull(input);
            if (input == null) {
                return;
            }
            // check for a duplicate
            foreach (GraphNode other in GetNamedInputs(name)) {
                if (other == input) {
                    IwAssert.Throw(IwThrowExceptions.InvalidData);
                    return;
                }
            }

            // The cycle check runs after the duplicate check, so adding the same named input twice
            // reports the duplicate rather than a cycle.
            if (!CanAddAsInputDependancyCheck(input)) {
                IwAssert.Throw(IwThrowExceptions.InvalidData);
                return;
            }

            // The relation half is not stored here; its constructor is what links it to both
            // nodes, so the object created on this line is kept alive by those lists rather than
            // by a local.
            new IwRelationHalf(this, input, IwRelationDirection.Input, name);
            NotifyContainerChange();

        }

        /// <summary>
        /// Adds the specified input to the list of inputs for this node.
        /// </summary>
        /// <remarks>
        /// The method checks for duplicate inputs and for cycle-inducing inputs.
        /// </remarks>
        /// <param name="input">the input being added</param>
        public void AddInput(GraphNode input) {
            IwAssert.NotNull(input);
            if (input == null) {
                return;
            }

            // Unlike AddNamedInput, both checks in AddInput fall through without returning, so
            // after a failed assert or throw that does not stop execution the relation is still
            // created.
            if (!CanAddAsInputDependancyCheck(input)) {
                IwAssert.Throw(IwThrowExceptions.InvalidData);
            }

            if (GetInputs().Contains(input)) {
                IwAssert.Fails();
            }

            // An unnamed input is recorded with a null name, so GetNamedInputs(null) returns
            // unnamed inputs.
            new IwRelationHalf(this, input, IwRelationDirection.Input, null);
            NotifyContainerChange();
        }

        /// <summary>
        /// Add the specified output to the list of outputs for this node.
        /// </summary>
        /// <param name="output">the output being added</param>
        public void AddOutput(GraphNode output) {
            IwAssert.NotNull(output);
            // Only the direct self-link is refused here; no wider cycle check runs for outputs,
            // unlike AddInput.
            if (this == output) {
                IwAssert.Throw(IwThrowExceptions.InvalidData);
            }

            //add the other half of the relation
            new IwRelationHalf(this, output, IwRelationDirection.Output, null);
            NotifyContainerChange();
        }

        /// <summary>
        /// Add the specified output to the list of outputs for this node with an explicit Name.
        /// </summary>
        /// <param name="input">the output being added</param>
        public void AddNamedOutput(GraphNode input, string name) {
            IwAssert.NotNull(input);
            if (input == null) {
                return;
            }
            if (this == input) {
                IwAssert.Throw(IwThrowExceptions.InvalidData);
            }

            //add the other half of the relation
            new IwRelationHalf(this, input, IwRelationDirection.Output, name);
            NotifyContainerChange();
        }

        /// <summary>
        /// Dump this node to console output
        /// </summary>
        public override void Dump() {
            Console.Write(ToStringDetailed(2));
        }


        /// <summary>
        /// Return a detailed string about the node
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public override string ToStringDetailed(int mode) {
            return ToString();
        }

        /// <summary>
        /// This string is used almost exclusively for reporting in .Net languages.  It is not
        /// intended to be human readable strings to be displayed other than for debugging and 
        /// testing.
        /// </summary>
        /// <returns>The built string in English localization</returns>
        public override string ToString() {
            IFormatProvider provider = null;
            // A named node returns only its name; the formatted fallback runs only when the name
            // is null, so its name slot is always empty.
            if (m_name != null) {
                return m_name;
            }
            else {
                return string.Format(provider, "{0}  Node - {1} - {2}", GetType().ToString(), m_name, NodeNumber);
            }
        }

        /// <summary>
        /// Dispose anything this owns or references.  The node is removed from the graph
        /// and its parent, and its children are disposed.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing) {
            // IsDisposed guards against running twice, since disposing children also removes them
            // from this node through RemoveFromGraph.
            if (!IsDisposed) {
                if (disposing) {
                    // remove every relationship in the graph
                    RemoveFromGraph();
                    // delete the relationship attribute.
                    if (Relationships != null) {
                        Relationships.DisposeContents<IwRelationHalf>();
                        Relationships.Dispose();
                    }

                    // delete the children
                    if (m_children != null) {
                        // A copy of the child list is iterated because each child's Dispose calls
                        // RemoveFromGraph, which removes it from m_children during the loop.
                        foreach (GraphNode child in new IwTArray<GraphNode>(m_children))
                        {
                            if (child != null) {
                                child.Dispose();
                            }
                            else {
                                IwAssert.Fails();
                            }
                        }
                        // The child list is dropped only after every child is disposed; each child
                        // has already removed itself, so the list is empty by now.
                        m_children = null;

                        // Clear out the guid map if its been created
                        if (GuidMap != null) {
                            GuidMap.Clear();
                            GuidMap = null;
                        }
                    }
                }
                // The base class is disposed even when disposing is false, and IsDisposed is set
                // last so a second call does nothing.
                base.Dispose(disposing);
                IsDisposed = true;
            }
        }

        /// <summary>
        /// Used for verifying GUIDs post open/save/undo etc, used in beginfileio
        /// </summary>
        public void ValidateGuidsInHierarchy() {
            if (Children != null) {
                foreach (GraphNode child in Children) {
                    // A missing map is not a failure; only nodes that have a map are checked
                    // against it. The first missing GUID stops the walk.
                    if (GuidMap != null && !GuidMap.ContainsKey(child.UniqueGUID)) {
                        IwAssert.Fails("****GUID FAILS****");
                        return;
                    }
                    if(child != null)
                        child.ValidateGuidsInHierarchy();
                }
            }
        }

        /// <summary>
        /// Put the children nodes of this node into myChildrenArray.
        /// </summary>
        /// <param name="myChildrenArray">The array to be loaded with the children of this node</param>
        public void GetArrayOfChildren(IwTArray<GraphNode> myChildrenArray) {
            if (myChildrenArray == null) {
                return;
            }
            myChildrenArray.ReSet();
            if (m_children != null) {
                foreach (GraphNode child in m_children) {
                    myChildrenArray.Add(child);
                }
            }
        }
        /// <summary>
        /// Get the children of this node in a newly minted array <br/>
        /// </summary>
        /// <returns></returns>
        public IwTArray<GraphNode> GetChildren() {
            IwTArray<GraphNode> result = new IwTArray<GraphNode>();
            if (m_children != null) {
                foreach (GraphNode child in m_children) {
                    result.Add(child);
                }
            }
            return result;
        }
        /// <summary>
        /// Scan the relation list and find all the input relationship halves that are
        /// a given type.
        /// </summary>
        /// <returns>Returns an array of the inputs found</returns>
        public IwTArray<T> GetInputs<T>() where T : GraphNode {
            IwTArray<T> inputs = new IwTArray<T>();

            // no inputs in this case
            if (Relationships == null) {
                // This returns a fresh empty array; the one built above is left unused in this
                // case.
                return new IwTArray<T>();
            }

            foreach (IwRelationHalf half in Relationships) {
                if (half.Direction == IwRelationDirection.Input) {
                    T castedInput = half.MatesGraphNode as T;
                    if (castedInput != null) {
                        inputs.Add(castedInput);
                    }

                }
            }

            return inputs;
        }

        /// <summary>
        /// Retrieves the first input matching the explict type.  Asserts if more than
        /// 1 input of this type is found.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetSingleInput<T>() where T: GraphNode {
            T foundMaybe = default(T);
            // no inputs in this case
            if (Relationships == null) {
                return default(T);
            }

            foreach (IwRelationHalf half in Relationships) {
                if (half.Direction == IwRelationDirection.Input) {
                    T castedInput = half.MatesGraphNode as T;
                    if (castedInput != null) {
                        // The first matching input is returned even when more match; the extra
                        // matches are only reported.
                        if (foundMaybe == null) {
                            foundMaybe = castedInput;
                        }
                        else {
                            IwAssert.Fails();
                        }
                    }
                }
            }
            return foundMaybe;
        }

        /// <summary>
        /// Retrieves the first output matching the explict type.  Asserts if more than
        /// 1 output of this type is found.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetSingleOutput<T>() where T : GraphNode {
            T foundMaybe = default(T);
            // no outputs in this case
            if (Relationships == null) {
                return default(T);
            }

            foreach (IwRelationHalf half in Relationships) {
                if (half.Direction == IwRelationDirection.Output) {
                    T castedInput = half.MatesGraphNode as T;
                    if (castedInput != null) {
                        // The first matching output is returned even when more match; the extra
                        // matches are only reported.
                        if (foundMaybe == null) {
                            foundMaybe = castedInput;
                        }
                        else {
                            IwAssert.Fails();
                        }
                    }
                }
            }
            return foundMaybe;
        }

        

        /// <summary>
        /// Get the named input of this object via the graph directly
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public GraphNode GetNamedInput(string name) {
            var namedInputs = GetNamedInputs(name);
            if (namedInputs.Size == 0) {
                return null;
            }
            // Several inputs under one name are reported, and the first is still returned.
            if(namedInputs.Size > 1) {
                IwAssert.Fails();
            }
            return namedInputs[0];
        }

        /// <summary>
        /// Get an array of named inputs that have the same name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public IwTArray<GraphNode> GetNamedInputs(string name) {
            IwTArray<GraphNode> result = new IwTArray<GraphNode>();
            GetNamedInputs(name, result);
            return result;
        }

        /// <summary>
        /// Remove all the input nodes with a given name
        /// </summary>
        /// <param name="relationName"></param>
        public void RemoveNamedInputs(string relationName) {

            // The relationship halves are collected first and removed afterwards, because removal
            // edits the list being scanned. Only this node's half is removed here; the mate's half
            // on the other node stays.
            var nodes = GetNamedInputsRelationships(relationName);
            foreach (IwRelationHalf relation in nodes) {
                RemoveRelationshipHalf(relation);
            }
        }
        /// <summary>
        /// Remove all the output nodes with a given name
        /// </summary>
        /// <param name="relationName"></param>
        public void RemoveNamedOutputs(string relationName) {
            var nodes = GetNamedOutputRelationships(relationName);
            foreach (IwRelationHalf relation in nodes) {
                RemoveRelationshipHalf(relation);
            }
        }


        /// <summary>
        /// Scan the relations list and find all the input relationship halves.  <br/>
        /// This will return a newly allocated list.
        /// </summary>
        /// <returns>An array containing the inputs</returns>
        public IwTArray<GraphNode> GetInputs() {
            IwTArray<GraphNode> result = new IwTArray<GraphNode>();
            GetInputs(result);
            return result;
        }

        /// <summary>
        /// Travel back toward the inputs of the model from this node, building a composite
        /// list of all inputs.
        /// </summary>
        /// <returns>an IwTArray of the Nodes that are behind this Node</returns>
        public IwTArray<GraphNode> GetInputTreeNodes() {
            IwTArray<GraphNode> result = new IwTArray<GraphNode>();
            IwTArray<GraphNode> myInputs = GetInputs();

            // The walk is breadth first level by level. Nodes reached by more than one path are
            // added more than once, and an input cycle keeps the loop running forever.
            while (myInputs.Size > 0) {
                // The single-input case reuses a cheaper path without an extra array; it gives the
                // same order as the general case below.
                if (myInputs.Size == 1) {
                    GraphNode input = myInputs[0];
                    myInputs.ReSet();
                    result.Add(input);
                    myInputs = input.GetInputs();
                }
                else {
                    IwTArray<GraphNode> subInputs = new IwTArray<GraphNode>();
                    foreach (GraphNode input in myInputs) {
                        result.Add(input);
                        IwTArray<GraphNode> move = input.GetInputs();
                        subInputs.Append(move);
                    }
                    myInputs = subInputs;
                }
            }
            return result;
        }

        /// <summary>
        /// Work in the outputs of the model, processing forward from this node.
        /// </summary>
        /// <returns></returns>
        public IwTArray<GraphNode> GetOutputTreeNodes() {
            IwTArray<GraphNode> result = new IwTArray<GraphNode>();
            IwTArray<GraphNode> myOutputs = GetOutputs();

            // Same level-by-level walk forward through outputs, with the same duplicate and cycle
            // behaviour as GetInputTreeNodes.
            while (myOutputs.Size > 0) {
                if (myOutputs.Size == 1) {
                    GraphNode output = myOutputs[0];
                    myOutputs.ReSet();
                    result.Add(output);
                    myOutputs = output.GetOutputs();
                }
                else {
                    IwTArray<GraphNode> subOutputs = new IwTArray<GraphNode>();
                    foreach (GraphNode output in myOutputs) {
                        result.Add(output);
                        IwTArray<GraphNode> move = output.GetOutputs();
                        subOutputs.Append(move);
                    }
                    myOutputs = subOutputs;
                }
            }
            return result;
        }

        /// <summary>
        /// This will give you a array of nodes that are forward and backward of the
        /// current node.  User must dispose of the newly minted array.
        /// </summary>
        /// <returns></returns>
        public IwTArray<GraphNode> GetEntireInputOutputTree() {

            IwTArray<GraphNode> inputsOfFlowDecoration = GetInputTreeNodes();
            IwTArray<GraphNode> outputsOfFlowDecoration = GetOutputTreeNodes();
            // The result is ordered inputs first, then this node, then outputs. The input list is
            // nearest input first, so it reads backwards from the data flow on that side.
            inputsOfFlowDecoration.Add(this);
            inputsOfFlowDecoration.Append(outputsOfFlowDecoration);
            // The output array's contents were appended into the input array, so only the
            // temporary container is disposed; the nodes themselves stay live.
            outputsOfFlowDecoration.Dispose();
            return inputsOfFlowDecoration;
        }

        /// <summary>
        /// Scan the relation list and find all the input relationship halves.
        /// </summary>
        /// <param name="myInputs">An IwTArray that will be loaded with the results.
        /// Any previous contents will be lost.</param>
        public void GetInputs(IwTArray<GraphNode> myInputs) {
            // The array is cleared first, so any earlier contents are lost even when there are no
            // relationships.
            myInputs.ReSet();
            // no inputs in this case
            if (Relationships == null) {
                return;
            }

            foreach (IwRelationHalf half in Relationships) {
                if (half.Direction == IwRelationDirection.Input) {
                    // AddUnique collapses a node that is an input under several names into one
                    // entry, so GetInputs can be shorter than GetInputsRelationships.
                    // GetNamedInputs and GetOutputs use Add and keep duplicates.
                    myInputs.AddUnique(half.MatesGraphNode);
                }
            }
        }

        /// <summary>
        /// Returns the relationships, not the graph nodes, for the inputs
        /// </summary>
        /// <returns></returns>
        public IwTArray<IwRelationHalf> GetInputsRelationships() {
            IwTArray<IwRelationHalf> inputs = new IwTArray<IwRelationHalf>();
            if (Relationships == null) {
                return inputs;
            }
            foreach (IwRelationHalf half in Relationships) {
                if (half.Direction == IwRelationDirection.Input) {
                    inputs.Add(half);
                }
            }
            return inputs;
        }


        /// <summary>
        /// Returns the relationships, not the graph nodes, for the inputs, with a matching NAME
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public IwTArray<IwRelationHalf> GetNamedInputsRelationships(string name) {
            IwTArray<IwRelationHalf> inputs = new IwTArray<IwRelationHalf>();
            if (Relationships == null) {
                return inputs;
            }
            foreach (IwRelationHalf half in Relationships) {
                if (half.Direction == IwRelationDirection.Input && half.Name == name) {
                    inputs.Add(half);
                }
            }
            return inputs;
        }

        /// <summary>
        /// Returns the relationships, not the graph nodes, for the outputs, with a matching NAME
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public IwTArray<IwRelationHalf> GetNamedOutputRelationships(string name) {
            IwTArray<IwRelationHalf> inputs = new IwTArray<IwRelationHalf>();
            if (Relationships == null) {
                return inputs;
            }
            foreach (IwRelationHalf half in Relationships) {
                if (half.Direction == IwRelationDirection.Output && half.Name == name) {
                    inputs.Add(half);
                }
            }
            return inputs;
        }


        /// <summary>
        /// Scan the relation list and find all the input relationship halves that have 
        /// a particular name.
        /// </summary>
        /// <param name="name">The name of the relationship being searched for.</param>
        /// <param name="myInputs">An array that will be loaded with the results.
        /// Any previous contents will be lost.</param>
        public void GetNamedInputs(string name, IwTArray<GraphNode> myInputs) {
            myInputs.ReSet();
            // no inputs in this case
            if (Relationships == null) {
                return;
            }

            foreach (IwRelationHalf half in Relationships) {
                // Names are compared with string equality, so a null name matches only unnamed
                // inputs.
                if (half.Direction == IwRelationDirection.Input && half.Name == name) {
                    myInputs.Add(half.MatesGraphNode);
                }
            }
        }


        /// <summary>
        /// Scan the relation list and find all the input relationship halves.
        /// </summary>
        /// <param name="names">An array that will be loaded with the names of the inputs.</param>
        /// <returns>Returns an array containig all the inputs</returns>
        public IwTArray<GraphNode> GetInputsWithNames(out IwTArray<string> names) {
            IwTArray<GraphNode> result = new IwTArray<GraphNode>();
            names = new IwTArray<string> ();
            // no inputs in this case
            if (Relationships == null) {
                return result;
            }

            foreach (IwRelationHalf half in Relationships) {
                if (half.Direction == IwRelationDirection.Input) {
                    // Names are filled in the same order as nodes, so names[i] is the relation
                    // name for result[i], null for an unnamed link.
                    result.Add(half.MatesGraphNode);
                    names.Add(half.Name);
                }
            }
            return result;
        }

        /// <summary>
        /// Scan the relation list and find all the output relationship halves.
        /// </summary>
        /// <param name="names">An array that will be loaded with the names of the outputs.</param>
        /// <returns>Returns an array containing all the outputs</returns>
        public IwTArray<GraphNode> GetOutputsWithNames(out IwTArray<string> names) {
            IwTArray<GraphNode> result = new IwTArray<GraphNode>();
            names = new IwTArray<string>();

            // no outputs in this case
            if (Relationships == null) {
                return result;
            }
            foreach (IwRelationHalf half in Relationships) {
                if (half.Direction == IwRelationDirection.Output) {
                    result.Add(half.MatesGraphNode);
                    names.Add(half.Name);
                }
            }
            return result;
        }

        
        /// <summary>
        /// Does this GraphNode have a relationship defined with the input element. <br/>
        /// </summary>
        /// <param name="otherNode">the node to test for in the relationship</param>
        /// <param name="direction">the direction you are searching</param>
        /// <param name="optFoundRelations">An optional argument that isn't used if its null, otherwise it is filled in with the found relations</param>
        public bool HasExistingRelation(GraphNode otherNode, IwRelationDirection direction, IwTArray<IwRelationHalf> optFoundRelations) {
            bool foundOne = false;
            // zero the found relations
            if (optFoundRelations != null) {
                optFoundRelations.ReSet();
            }

            // no relations in this case
            if (Relationships == null) {
                return false;
            }

            foreach (IwRelationHalf half in Relationships) {
                // All matches both directions, so one call can find every link between the two
                // nodes.
                if (direction == IwRelationDirection.All || direction == half.Direction) {
                    // A relation half without a mate is reported and skipped, so a half-built
                    // relation never counts as a match.
                    if (half.Mate != null) {
                        if (half.Mate.GraphNode == otherNode) {
                            foundOne = true;
                            if (optFoundRelations != null) {
                                optFoundRelations.Add(half);
                            }
                        }
                    }
                    else {
                        IwAssert.Fails();
                    }
                }
            }
            return foundOne;
        }

        /// <summary>
        /// Get the ordered list of relations from this node 
        /// </summary>
        /// <param name="orderedRelationHalfs"></param>
        public void GetOrderedRelations(IwTArray<IwRelationHalf> orderedRelationHalfs) {
            orderedRelationHalfs.ReSet();
            if (Relationships == null) {
                return;
            }

            foreach (IwRelationHalf relationHalf in Relationships) {
                orderedRelationHalfs.Add(relationHalf);
            }
        }
        /// <summary>
        /// Same as GetNamedOutputs but returns the output only if exactly one is found
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public GraphNode GetNamedOutput(string name) {
            var nodes = GetNamedOutputs(name);
            // Unlike GetNamedInput, zero or several matches both give null here.
            if (nodes.Size == 1) {
                return nodes[0];
            }
            return null;
        }

        /// <summary>
        /// Scan the relation list and find all the output relationship halves that have 
        /// a particular name. <br/>
        /// This function allocates a new region of memory for the newly minted array.
        /// </summary>
        /// <param name="name">The name of the relationship being searched for.</param>
        /// <returns>an array of nodes that will be loaded with the results</returns>
        public IwTArray<GraphNode> GetNamedOutputs(string name) {
            IwTArray<GraphNode> result = new IwTArray<GraphNode>();
            GetNamedOutputs(name,  result);
            return result;
        }

        /// <summary>
        /// Scan the relation list and find all the output relationship halves that have 
        /// a particular name.
        /// </summary>
        /// <param name="name">The name of the relationship being searched for.</param>
        /// <param name="myOutputs">An array that will be loaded with the results.
        /// Any previous contents will be lost.</param>
        public void GetNamedOutputs(string name, IwTArray<GraphNode> myOutputs) {
            myOutputs.ReSet();

            // no outputs in this case
            if (Relationships == null) {
                return;
            }
            foreach (IwRelationHalf half in Relationships) {
                if (half.Direction == IwRelationDirection.Output && half.Name == name) {
                    myOutputs.Add(half.MatesGraphNode);
                }
            }
        }


        /// <summary>
        /// Scan the relation list and find all the output relationship halves.  <br/>
        /// The function returns a newly minted array that must be disposed by called
        /// </summary>
        /// <returns>An IwTArray that will be loaded with the results.</returns>
        public IwTArray<GraphNode> GetOutputs() {
            IwTArray<GraphNode> myOutputs = new IwTArray<GraphNode>();
            GetOutputs(myOutputs);
            return myOutputs;
        }

        /// <summary>
        /// Scan the relation list and find all the output relationship halves.
        /// </summary>
        /// <param name="myOutputs">An array that will be loaded with the results.
        /// Any previous contents will be lost.</param>
        public void GetOutputs(IwTArray<GraphNode> myOutputs) {
            myOutputs.ReSet();
            // no outputs in this case
            if (Relationships == null) {
                return;
            }

            foreach (IwRelationHalf half in Relationships) {
                if (half.Direction == IwRelationDirection.Output) {
                    myOutputs.Add(half.MatesGraphNode);
                }
            }
        }

        /// <summary>
        /// Remove a child from its parent.<br/>
        /// </summary>
        /// <param name="child"></param>
        public virtual void RemoveChild(GraphNode child) {
            if (child == null) {
                return;
            }

            if (Children == null || !Children.FindElement(child, out int position)) {
                throw new InvalidOperationException("The node is not a child of this parent.");
            }
            // The active child is cleared before removal so ActiveChild never returns a node that
            // is no longer a child.
            if (ActiveChild == child) {
                ActiveChild = null;
            }
            if (GuidMap != null) {
                GuidMap.Remove(child.UniqueGUID);
            }
            // The position from FindElement is used directly; the map and list must both drop the
            // child before the parent link is cleared.
            m_children.RemoveAt(position, 1);

            // Clearing Parent raises HierarchyRevision, so any cache keyed on that revision sees
            // the change.
            child.Parent = null;
            NotifyContainerChange();
        }

        /// <summary>
        /// This is used to run other relations like BodyWithProducer to find the node associated with whatever reference.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetSingleChild<T>() where T : GraphNode {
            T result = default(T);
            if (Children == null) {
                return result;
            }

            foreach (GraphNode child in Children) {
                T subType = (child as T);
                // When several children match, the first one is kept and later ones are only
                // reported.
                if (subType != null) {
                    if (result == null)
                        result = subType;
                    else
                        IwAssert.Message("Multiple Children Found");
                }
            }
            return result;
        }


        /// <summary>
        /// Scan this nodes children for an item that can be cast to the T type.
        /// This will not recursively go down.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public IwTArray<T> GetChildren<T>() where T: GraphNode {
            IwTArray<T> result = new IwTArray<T>();
            if (Children == null) {
                return result;
            }

            foreach (GraphNode child in Children) {
                T subType = (child as T);
                if (subType != null) {
                    result.Add(subType);
                }
            }
            return result;
        }

        /// <summary>
        /// Scan this nodes children for an item that can be cast to the T type.
        /// This will recursively soak up the children that are non-matching and
        /// eventually find what you are looking for.  <br/>
        /// This can be used to find deep objects.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns>The found nodes</returns>
        public IwTArray<T> GetChildrenRecursive<T>() where T : GraphNode {
            IwTArray<T> result = new IwTArray<T>();
            if (Children == null) {
                return result;
            }

            foreach (GraphNode child in Children) {
                //Get the children on this level of the tree
                var localChildren = child.GetChildrenRecursive<T>();
                // Descendants are added before the child itself, so deeper matches come first in
                // the result.
                result.Append(localChildren);
                T castedChild = child as T;
                if (castedChild != null) {
                    result.Add(castedChild);
                }
            }
            return result;
        }

        public GraphNode GetChildByGuid(Guid uniqueId) {
            // An empty GUID never names a node, so it is rejected before any search.
            if (uniqueId == Guid.Empty) {
                IwAssert.Fails();
                return null;
            }
            // Without a map, small child lists are searched directly. A list longer than
            // MakeGuidMapMinSize (more than 20 children) builds the map first, then falls through
            // to the map lookup below.
            if (GuidMap == null) { 
                if (Children == null) { 
                    return null;
                }
                if (Children.Size > MakeGuidMapMinSize) { 
                    GuidMap = new Dictionary<Guid, GraphNode>();
                    foreach (GraphNode child in Children) { 
                        // Dictionary.Add throws if two children share a GUID, so building the map
                        // requires unique child GUIDs.
                        GuidMap.Add(child.UniqueGUID,child);
                    }
                }
                else { 
                    foreach (GraphNode child in Children) {
                        if (child.UniqueGUID == uniqueId) { 
                            // The search is depth first: a child is tested, then its whole
                            // subtree, before its next sibling.
                            return child;                    }
                        GraphNode childReturn = child.GetChildByGuid(uniqueId);
                        if (childReturn != null) { 
                            return childReturn;
                        }
                    }

                    return null;
                }
            }

            //Look it up using the guid map
            if (GuidMap.ContainsKey(uniqueId)) {
                return GuidMap[uniqueId];
            }
            if (Children == null) { 
                return null;
            }
            foreach (GraphNode child in Children) {
                if (child.UniqueGUID == uniqueId) { 
                    return child;
                }
                GraphNode childReturn = child.GetChildByGuid(uniqueId);
                if (childReturn != null) { 
                    return childReturn;
                }
            }

            return null;
        }

        /// <summary>
        /// Delete all the children of this graphnode
        /// </summary>
        public virtual void DeleteAllChildren() {
            // A snapshot is used because each child's Dispose removes it from this node's children
            // while the loop runs.
            IwTArray<GraphNode> childList = GetChildren();
            for (int i = 0; i < childList.Size; i++) {
                GraphNode child = childList[i];
                if (child != null) {

                    child.Dispose();
                }
            }

            // The map is only cleared, not removed, so later lookups still use it and will miss
            // until children are added again.
            if (GuidMap != null)
                GuidMap.Clear();
        }

        /// <summary>
        /// Pass a notification event down to all children of this node.
        /// </summary>
        /// <param name="theEvent">enumerated event type to describe the event being sent</param>
        /// <param name="object1">a pointer to an event specific piece of data</param>
        /// <param name="object2">a pointer to an event specific piece of data</param>
        public virtual void NotifyDownTree(NotificationEvent theEvent, object object1, object object2) {
            if (Children != null) {
                foreach (GraphNode node in Children) {
                    // Children are notified depth first, each subtree before the next sibling.
                    node.NotifyDownTree(theEvent, object1, object2);
                }
            }
        }
        public void NotifyForward(Notification notification = Notification.InvalidateAll) {
            if (Outputs != null) {
                foreach (GraphNode node in Outputs) {
                    // Every output is fully invalidated and the notice passed on. Like
                    // InvalidateForward, a cycle among outputs recurses without end, and a node
                    // reached by two paths is visited twice.
                    node.Invalidate(ValidationTypes.All);
                    node.NotifyForward(notification);
                }
            }
        }


        /// <summary>
        /// Remove the specifed output from the list hanging from this node.
        /// </summary>
        /// <param name="outputOfThis">the node being tested as an output of this node</param>
        public void RemoveOutput(GraphNode outputOfThis) {
            if (outputOfThis == null) {
                throw new IwException("Output of this is null");
            }

            IwTArray<IwRelationHalf> deleteMe = new IwTArray<IwRelationHalf>();
            // The matching halves are gathered into a separate array before any is disposed
            // because disposing a half takes it out of Relationships, which would break iteration
            // over that list.
            if (HasExistingRelation(outputOfThis, IwRelationDirection.Output, deleteMe)) {
                foreach (IwRelationHalf half in deleteMe) {
                    // Every relation to this output is removed, including several with different
                    // names.
                    half.Dispose();
                }
            }
        }

        /// <summary>
        /// Remove the specifed input from the list hanging at this node.
        /// </summary>
        /// <param name="input">the node being removed as an input to this node</param>
        public void RemoveInput(GraphNode input) {
            if (input == null) {
                throw new IwException("Input of this is null");
            }

            IwTArray<IwRelationHalf> deleteMe = new IwTArray<IwRelationHalf>();
            if (HasExistingRelation(input, IwRelationDirection.Input, deleteMe)) {
                foreach (IwRelationHalf half in deleteMe) {
                    half.Dispose();
                }

            }
            else {
                // A missing input is only reported, not thrown, while a null input throws; callers
                // can remove an absent input without failing.
                IwAssert.Message("Input of this not in list");
            }
        }

        /// <summary>
        /// Remove all of the inputs to this node
        /// </summary>
        public void RemoveAllInputs() {
            // GetInputs returns a snapshot, so removing inputs inside the loop does not disturb
            // the enumeration.
            foreach (GraphNode input in GetInputs()) {
                RemoveInput(input);
            }
        }


        /// <summary>
        /// Remove all of the outputs from this node
        /// </summary>
        public void RemoveAllOutputs() {
            foreach (GraphNode output in GetOutputs()) {
                RemoveOutput(output);
            }
        }

        /// <summary>
        /// Removes this graphnode from an other graphNode and returns inputs/outputs to match.
        /// </summary>
        /// <remarks>
        /// This method will remove all inputs to this node as well as all outputs still connected.
        /// This function will also remove the node from the parent list. 
        /// </remarks>
        public void RemoveFromGraph() {
            bool dirty = false;
            if (Parent != null) {
                // The parent link is removed first, so the node leaves the tree even if it has no
                // graph links.
                Parent.RemoveChild(this);
                dirty = true;
            }
            // Inputs and Outputs always return arrays, so these null tests never skip the removal.
            if (Inputs != null) {
                // Each input removes its output link to this node from its side; the snapshot from
                // GetInputs is used because those removals change this node's relationships too.
                foreach (GraphNode input in GetInputs()) {
                    input.RemoveOutput(this);
                    dirty = true;
                }
            }
            if (Outputs != null) {
                foreach (GraphNode output in GetOutputs()) {
                    RemoveOutput(output);
                    dirty = true;
                }
            }
            // RemoveChild has already notified the parent; this notifies this node's own
            // listeners, and only when something changed.
            if (dirty) {
                NotifyContainerChange();
            }
        }


        /// <summary>
        /// Write the contents of this object to the database file.<br/>
        /// This should be overridden by subclasses that have more data to write.
        /// </summary>
        /// <param name="db">the database to be written to</param>
        public override void WriteToDB(IwDatabaseIO db) {
            base.WriteToDB(db);

            // The order of fields written here (has-children flag, count, then each child) is the
            // exact order ReadFromDB consumes; changing one side without the other corrupts every
            // later read.
            db.SavePosition();
            if (Children == null) {
                db.WriteBoolean(false);
            }
            else {
                db.WriteBoolean(true);

                // Non-serializable children are filtered first so the count written below matches
                // the number of objects that follow. Writing Children.Size would make the reader
                // expect objects that were never written.
                IwTArray<GraphNode> serializableChildren = new IwTArray<GraphNode>();

                for (int j = 0; j < Children.Size; j++) {
                    GraphNode child = Children[j];
                    if (child.GetType().IsSerializable) {
                        serializableChildren.Add(child);
                    }
                    else {
                        IwAssert.Message(child.GetType().Name + " is not serializable, cannot save to DB.");
                    }
                }

                // The count written is of serializable children only. With 5 children of which 1
                // is not serializable, 4 is written and 4 objects follow.
                db.WriteInt(serializableChildren.Size);
                for (int i = 0; i < serializableChildren.Size; i++) {
                    IwAObject.WriteObjectToDB(serializableChildren[i], db);
                }
            }
            db.SavePosition();
        }

        /// <summary>
        /// Read the GraphNode data from the database. <br/>
        /// This does not and can not read parents or inputs which are read
        /// by the IwDatabase class.
        /// </summary>
        /// <param name="db">the database to read from</param>
        /// <param name="topObj">the database object being read</param>
        /// <param name="relationIndicesDictionary">Dictionary to populate with indices for inputs objects.</param>
        /// <param name="attributeIndexArray">Array to populate with attribute indices.</param>
        public override void ReadFromDB(IwDatabaseIO db, object topObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray) {
            base.ReadFromDB(db, topObj, relationIndicesDictionary, attributeIndexArray);

            // The position checks here must pair with the two SavePosition calls in WriteToDB, in
            // the same order, or reading drifts out of step with the stream.
            db.ValidatePosition();
            db.ReadBoolean(out bool hasChildren);
            if (!hasChildren) {
                // Reading back a false flag leaves Children null rather than empty, matching what
                // WriteToDB saw; callers throughout the class treat null Children as "no
                // children", so the two states must round-trip unchanged.
                Children = null;
            }
            else {
                db.ReadInt(out int numChildren);
                // The loop never adds to this array itself. Each child is read while the back
                // pointer names this node, so the child's back-pointer construction is what
                // attaches it here; the count only drives how many objects are read.
                Children = new IwTArray<GraphNode>();
                for (int i = 0; i < numChildren; i++) {
                    // The previous back pointer is saved and restored in a finally block so nested
                    // reads of grandchildren, or an exception part way through, leave the database
                    // pointing at the right parent for the next sibling and for the caller.
                    object backPointer = db.BackPointer;
                    try {
                        db.BackPointer = this;
                        IwAObject.ReadObjectFromDB(db);
                    }
                    finally {
                        db.BackPointer = backPointer;
                    }
                }
            }
            db.ValidatePosition();
        }
        #endregion default functions and virtual functions
    }
    #endregion GraphNode Declaration
}
